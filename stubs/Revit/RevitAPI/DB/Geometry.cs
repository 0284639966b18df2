// Stand-in for Autodesk Revit's RevitAPI.dll (Transform, curves, planes, boxes, geometry objects):
// own code written from the add-in's callers. Real math; faces are planar rectangles-by-area.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        internal Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var bx = Rotate(XYZ.BasisX, axis, angle); var by = Rotate(XYZ.BasisY, axis, angle); var bz = Rotate(XYZ.BasisZ, axis, angle);
            var t = new Transform(XYZ.Zero, bx, by, bz);
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        // Rodrigues rotation of v about a unit axis.
        internal static XYZ Rotate(XYZ v, XYZ axis, double angle)
        {
            var k = axis.Normalize(); var c = Math.Cos(angle); var s = Math.Sin(angle);
            return v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
        }

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public Transform Inverse
        {
            get
            {
                // inverse of the 3x3 via cofactors (columns BasisX/Y/Z), then -R^-1 * origin
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                var det = a.DotProduct(b.CrossProduct(c));
                var r0 = b.CrossProduct(c) / det; var r1 = c.CrossProduct(a) / det; var r2 = a.CrossProduct(b) / det;
                var ix = new XYZ(r0.X, r1.X, r2.X); var iy = new XYZ(r0.Y, r1.Y, r2.Y); var iz = new XYZ(r0.Z, r1.Z, r2.Z);
                var inv = new Transform(XYZ.Zero, ix, iy, iz);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
    }

    public class Plane : GeometryObject
    {
        internal Plane(XYZ normal, XYZ origin, XYZ xVec)
        {
            Normal = normal.Normalize(); Origin = origin;
            XVec = (xVec ?? AnyPerpendicular(Normal)).Normalize();
            YVec = Normal.CrossProduct(XVec).Normalize();
        }
        internal static XYZ AnyPerpendicular(XYZ n) =>
            Math.Abs(n.Z) > 0.9 ? XYZ.BasisY.CrossProduct(n).Normalize() : XYZ.BasisZ.CrossProduct(n).Normalize();
        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin, null);
    }

    public abstract class GeometryObject
    {
        public int Id { get; internal set; }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public bool IsBound { get; protected set; } = true;
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform t);
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }

    public class Line : Curve
    {
        XYZ _origin, _dir; double _t0, _t1;
        Line(XYZ origin, XYZ dir, double t0, double t1, bool bound) { _origin = origin; _dir = dir; _t0 = t0; _t1 = t1; IsBound = bound; }

        public static Line CreateBound(XYZ p0, XYZ p1)
        {
            var d = p1 - p0; var len = d.GetLength();
            // The stub rejects only lines shorter than 1e-9 feet. Revit rejects any line shorter
            // than Application.ShortCurveTolerance, which is far larger, so lines that Revit would
            // refuse can be built here.
            if (len < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(p0, d / len, 0, len, true);
        }
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, 0, false);

        public XYZ Origin => _origin + _dir * _t0;
        public XYZ Direction => _dir;
        public override double Length => IsBound ? _t1 - _t0 : double.PositiveInfinity;
        public override XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return _origin + _dir * (index == 0 ? _t0 : _t1);
        }
        public override XYZ Evaluate(double parameter, bool normalized) =>
            _origin + _dir * (normalized ? _t0 + parameter * (_t1 - _t0) : parameter);
        public override Curve CreateTransformed(Transform t)
        {
            if (!IsBound) return CreateUnbound(t.OfPoint(_origin), t.OfVector(_dir));
            return CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1)));
        }
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;

        internal static BoundingBoxXYZ Of(IEnumerable<XYZ> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(l.Min(p => p.X), l.Min(p => p.Y), l.Min(p => p.Z)),
                Max = new XYZ(l.Max(p => p.X), l.Max(p => p.Y), l.Max(p => p.Z)),
            };
        }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
        public bool Intersects(Outline o, double tolerance) =>
            MinimumPoint.X <= o.MaximumPoint.X + tolerance && o.MinimumPoint.X <= MaximumPoint.X + tolerance
            && MinimumPoint.Y <= o.MaximumPoint.Y + tolerance && o.MinimumPoint.Y <= MaximumPoint.Y + tolerance
            && MinimumPoint.Z <= o.MaximumPoint.Z + tolerance && o.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
    }

    public class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public void Dispose() { }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal readonly List<GeometryObject> Items = new List<GeometryObject>();
        internal GeometryElement(IEnumerable<GeometryObject> items) { Items.AddRange(items); }
        public GeometryElement GetTransformed(Transform t) => new GeometryElement(Items.Select(o => GeometryTransform.Apply(o, t)));
        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Of(Items.SelectMany(GeometryTransform.Points));
        public IEnumerator<GeometryObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement _symbolGeometry;
        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform, Element symbol)
        {
            _symbolGeometry = symbolGeometry; Transform = transform; Symbol = symbol;
        }
        public Transform Transform { get; }
        public Element Symbol { get; }
        public GeometryElement SymbolGeometry => _symbolGeometry;
        public GeometryElement GetSymbolGeometry() => _symbolGeometry;
        public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(Transform);
    }

    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Face> faces) { foreach (var f in faces) Faces.Append(f); }
        public FaceArray Faces { get; } = new FaceArray();
        // Volume of the declared faces (divergence theorem over planar faces: sum area * (origin . normal) / 3).
        public double Volume => Math.Abs(Faces.Cast<Face>().OfType<PlanarFace>().Sum(f => f.Area * f.Origin.DotProduct(f.FaceNormal)) / 3);
        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Of(GeometryTransform.Points(this));
    }

    public class FaceArray : IEnumerable
    {
        readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public void Append(Face f) => _items.Add(f);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public abstract XYZ ComputeNormal(UV point);
        public abstract XYZ Evaluate(UV point);
        public abstract BoundingBoxUV GetBoundingBox();
        public Reference Reference { get; internal set; }
        public Mesh Triangulate() => Triangulate(0.5);
        /// <summary>
        /// Faces other than PlanarFace give an empty Mesh here, whereas Revit's Face.Triangulate
        /// returns a triangulation of any face.
        /// </summary>
        public virtual Mesh Triangulate(double levelOfDetail) => new Mesh();
    }

    // A planar face given by origin, normal and area; modelled as a square of that area centred on the origin.
    public class PlanarFace : Face
    {
        readonly double _area;
        internal PlanarFace(XYZ origin, XYZ normal, double area, XYZ xVector = null)
        {
            Origin = origin; FaceNormal = normal.Normalize(); _area = area;
            XVector = (xVector ?? Plane.AnyPerpendicular(FaceNormal)).Normalize();
            YVector = FaceNormal.CrossProduct(XVector).Normalize();
        }
        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area => _area;
        internal double HalfSide => Math.Sqrt(Math.Max(0, _area)) / 2;
        public override XYZ ComputeNormal(UV point) => FaceNormal;
        public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;
        public override BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(-HalfSide, -HalfSide, HalfSide, HalfSide);
        internal PlanarFace Transformed(Transform t) => new PlanarFace(t.OfPoint(Origin), t.OfVector(FaceNormal), _area, t.OfVector(XVector)) { Reference = Reference };
        // Two triangles over the face's square.
        public override Mesh Triangulate(double levelOfDetail)
        {
            var c = Corners().ToList();
            var m = new Mesh();
            m.VerticesList.AddRange(c);
            m.Triangles.Add(new MeshTriangle(c[0], c[1], c[2]));
            m.Triangles.Add(new MeshTriangle(c[0], c[2], c[3]));
            return m;
        }

        internal IEnumerable<XYZ> Corners()
        {
            var h = HalfSide;
            yield return Evaluate(new UV(-h, -h)); yield return Evaluate(new UV(h, -h));
            yield return Evaluate(new UV(h, h)); yield return Evaluate(new UV(-h, h));
        }
    }

    public class Mesh : GeometryObject
    {
        internal readonly List<XYZ> VerticesList = new List<XYZ>();
        internal readonly List<MeshTriangle> Triangles = new List<MeshTriangle>();
        public IList<XYZ> Vertices => VerticesList;
        public int NumTriangles => Triangles.Count;
        public MeshTriangle get_Triangle(int index) => Triangles[index];
    }

    public class MeshTriangle
    {
        readonly XYZ[] _v;
        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { _v = new[] { a, b, c }; }
        public XYZ get_Vertex(int i) => _v[i];
    }

    public class Point : GeometryObject
    {
        Point(XYZ c) { Coord = c; }
        public XYZ Coord { get; }
        public static Point Create(XYZ c) => new Point(c);
    }

    internal static class GeometryTransform
    {
        internal static GeometryObject Apply(GeometryObject o, Transform t)
        {
            switch (o)
            {
                case Solid s: return new Solid(s.Faces.Cast<Face>().Select(f => f is PlanarFace pf ? pf.Transformed(t) : f));
                case Curve c: return c.CreateTransformed(t);
                case GeometryInstance gi: return new GeometryInstance(gi.SymbolGeometry, t.Multiply(gi.Transform), gi.Symbol);
                case Point p: return Point.Create(t.OfPoint(p.Coord));
                // Meshes and any other object not handled above pass through untransformed in this
                // stub, whereas Revit's GeometryElement.GetTransformed transforms every geometry
                // object. Inside a Solid, faces that are not PlanarFace are also kept as they
                // were.
                default: return o;
            }
        }
        internal static IEnumerable<XYZ> Points(GeometryObject o)
        {
            switch (o)
            {
                case Solid s: return s.Faces.Cast<Face>().OfType<PlanarFace>().SelectMany(f => f.Corners());
                case Curve c: return c.IsBound ? c.Tessellate() : Enumerable.Empty<XYZ>();
                case GeometryInstance gi: return gi.GetInstanceGeometry().SelectMany(Points);
                case Point p: return new[] { p.Coord };
                // Meshes and other unhandled objects add no points here, so the stub's bounding
                // boxes ignore them, unlike Revit's, which cover all the geometry.
                default: return Enumerable.Empty<XYZ>();
            }
        }
    }

    public class SketchPlane : Element
    {
        internal SketchPlane() { }
        Plane _plane;
        public static SketchPlane Create(Document doc, Plane plane) => doc.Register(new SketchPlane { _plane = plane });
    }
}
