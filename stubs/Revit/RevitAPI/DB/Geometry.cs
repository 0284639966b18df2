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
        public XYZ get_Basis(int i) => i == 0 ? BasisX : i == 1 ? BasisY : BasisZ;
        public double Scale => BasisX.GetLength();
        public bool IsIdentity => IsAlmostEqualTo(Identity);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;
        public bool IsConformal => Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9;

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var bx = Rotate(XYZ.BasisX, axis, angle); var by = Rotate(XYZ.BasisY, axis, angle); var bz = Rotate(XYZ.BasisZ, axis, angle);
            var t = new Transform(XYZ.Zero, bx, by, bz);
            t.Origin = origin - t.OfVector(origin);
            return t;
        }
        public static Transform CreateReflection(Plane plane)
        {
            var n = plane.Normal.Normalize();
            XYZ R(XYZ v) => v - n * (2 * v.DotProduct(n));
            var t = new Transform(XYZ.Zero, R(XYZ.BasisX), R(XYZ.BasisY), R(XYZ.BasisZ));
            t.Origin = n * (2 * plane.Origin.DotProduct(n));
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
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        public Transform ScaleBasis(double s) => new Transform(Origin, BasisX * s, BasisY * s, BasisZ * s);
        public Transform ScaleBasisAndOrigin(double s) => new Transform(Origin * s, BasisX * s, BasisY * s, BasisZ * s);
        public bool AlmostEqual(Transform o) => IsAlmostEqualTo(o);
        public bool IsAlmostEqualTo(Transform o) =>
            Origin.IsAlmostEqualTo(o.Origin) && BasisX.IsAlmostEqualTo(o.BasisX) && BasisY.IsAlmostEqualTo(o.BasisY) && BasisZ.IsAlmostEqualTo(o.BasisZ);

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
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ bx, XYZ by) => new Plane(bx.CrossProduct(by), origin, bx);
        public static Plane CreateByThreePoints(XYZ a, XYZ b, XYZ c) => new Plane((b - a).CrossProduct(c - a), a, b - a);
        public void Project(XYZ p, out UV uv, out double distance)
        {
            var d = p - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = Math.Abs(d.DotProduct(Normal));
        }
    }

    public class Frame
    {
        public Frame() : this(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ) { }
        public Frame(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
        public bool IsElementGeometry => true;
        public int Id { get; internal set; }
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public bool IsBound { get; protected set; } = true;
        public virtual double ApproximateLength => Length;
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform t);
        public virtual Curve CreateReversed() => null;
        public abstract IntersectionResult Project(XYZ point);
        public double Distance(XYZ point) => Project(point).Distance;
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        public Curve Clone() => CreateTransformed(Transform.Identity);
        public virtual double GetEndParameter(int index) => index == 0 ? 0 : Length;
        public virtual void MakeBound(double start, double end) { }
        public virtual void MakeUnbound() { }
        public virtual Transform ComputeDerivatives(double parameter, bool normalized) => Transform.Identity;
        public Reference Reference => null;
        public Reference GetEndPointReference(int index) => null;
    }

    public class Line : Curve
    {
        XYZ _origin, _dir; double _t0, _t1;
        Line(XYZ origin, XYZ dir, double t0, double t1, bool bound) { _origin = origin; _dir = dir; _t0 = t0; _t1 = t1; IsBound = bound; }

        public static Line CreateBound(XYZ p0, XYZ p1)
        {
            var d = p1 - p0; var len = d.GetLength();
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
        public override double GetEndParameter(int index) => index == 0 ? _t0 : _t1;
        public override XYZ Evaluate(double parameter, bool normalized) =>
            _origin + _dir * (normalized ? _t0 + parameter * (_t1 - _t0) : parameter);
        public override Curve CreateTransformed(Transform t)
        {
            if (!IsBound) return CreateUnbound(t.OfPoint(_origin), t.OfVector(_dir));
            return CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1)));
        }
        public override Curve CreateReversed() => IsBound ? CreateBound(GetEndPoint(1), GetEndPoint(0)) : CreateUnbound(_origin, -_dir);
        public override IntersectionResult Project(XYZ point)
        {
            var t = (point - _origin).DotProduct(_dir);
            if (IsBound) t = Math.Max(_t0, Math.Min(_t1, t));
            var p = _origin + _dir * t;
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }
        public override void MakeBound(double start, double end) { _t0 = start; _t1 = end; IsBound = true; }
        public override void MakeUnbound() { IsBound = false; }
        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var p = Evaluate(parameter, normalized);
            return new Transform(p, _dir * (normalized ? Length : 1), XYZ.Zero, XYZ.Zero);
        }

        public SetComparisonResult Intersect(Curve other, out IntersectionResultArray results)
        {
            results = null;
            if (!(other is Line l)) return SetComparisonResult.Disjoint;
            var n = _dir.CrossProduct(l._dir);
            var w = l._origin - _origin;
            if (n.GetLength() < 1e-9) return w.CrossProduct(_dir).GetLength() < 1e-9 ? SetComparisonResult.Equal : SetComparisonResult.Disjoint;
            if (Math.Abs(w.DotProduct(n)) > 1e-6) return SetComparisonResult.Disjoint;
            var t = w.CrossProduct(l._dir).DotProduct(n) / n.DotProduct(n);
            var p = _origin + _dir * t;
            if (IsBound && (t < _t0 - 1e-9 || t > _t1 + 1e-9)) return SetComparisonResult.Disjoint;
            var pr = l.Project(p);
            if (l.IsBound && pr.Distance > 1e-6) return SetComparisonResult.Disjoint;
            results = new IntersectionResultArray();
            results.Append(new IntersectionResult { XYZPoint = p, Parameter = t });
            return SetComparisonResult.Overlap;
        }
        public SetComparisonResult Intersect(Curve other) => Intersect(other, out _);
    }

    public enum SetComparisonResult { Disjoint = 2, Overlap = 4, Subset = 8, Superset = 16, Equal = 64 }

    public class IntersectionResultArray : IEnumerable
    {
        readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        internal IntersectionResult Get(int i) => _items[i];
        public IntersectionResult this[int i] => _items[i];
        public void Append(IntersectionResult r) => _items.Add(r);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Arc : Curve
    {
        Arc(XYZ center, double radius, double a0, double a1, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; _a0 = a0; _a1 = a1; XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize();
        }
        readonly double _a0, _a1;
        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            new Arc(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // circumcentre of the three points
            var a = end0; var b = pointOnArc; var c = end1;
            var ab = b - a; var ac = c - a; var n = ab.CrossProduct(ac);
            var center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            var r = center.DistanceTo(a);
            var x = (a - center).Normalize(); var y = n.Normalize().CrossProduct(x);
            double Ang(XYZ p) { var v = p - center; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            return new Arc(center, r, 0, Ang(c), x, y);
        }

        public override double Length => Radius * (_a1 - _a0);
        XYZ At(double ang) => Center + XDirection * (Radius * Math.Cos(ang)) + YDirection * (Radius * Math.Sin(ang));
        public override XYZ GetEndPoint(int index) => At(index == 0 ? _a0 : _a1);
        public override double GetEndParameter(int index) => index == 0 ? _a0 : _a1;
        public override XYZ Evaluate(double parameter, bool normalized) => At(normalized ? _a0 + parameter * (_a1 - _a0) : parameter);
        public override Curve CreateTransformed(Transform t) =>
            new Arc(t.OfPoint(Center), Radius * t.Scale, _a0, _a1, t.OfVector(XDirection), t.OfVector(YDirection));
        public override IntersectionResult Project(XYZ point)
        {
            var v = point - Center;
            var ang = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            if (ang < _a0) ang += 2 * Math.PI;
            ang = Math.Max(_a0, Math.Min(_a1, ang));
            var p = At(ang);
            return new IntersectionResult { XYZPoint = p, Parameter = ang, Distance = p.DistanceTo(point) };
        }
        public override IList<XYZ> Tessellate()
        {
            var pts = new List<XYZ>(); int n = 16;
            for (int i = 0; i <= n; i++) pts.Add(At(_a0 + (_a1 - _a0) * i / n));
            return pts;
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> _curves = new List<Curve>();
        public CurveLoop() { }
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); foreach (var c in curves) l.Append(c); return l; }
        public void Append(Curve c) => _curves.Add(c);
        public int NumberOfCurves() => _curves.Count;
        public double GetExactLength() => _curves.Sum(c => c.Length);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _curves.GetEnumerator();
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        public bool get_MinEnabled(int dim) => true;
        public bool get_MaxEnabled(int dim) => true;
        public void set_MinEnabled(int dim, bool v) { }
        public void set_MaxEnabled(int dim, bool v) { }
        public bool get_BoundEnabled(int bound, int dim) => true;
        public XYZ get_Bounds(int i) => i == 0 ? Min : Max;
        public void set_Bounds(int i, XYZ v) { if (i == 0) Min = v; else Max = v; }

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
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
        public bool Contains(XYZ p, double tolerance) =>
            p.X >= MinimumPoint.X - tolerance && p.X <= MaximumPoint.X + tolerance && p.Y >= MinimumPoint.Y - tolerance
            && p.Y <= MaximumPoint.Y + tolerance && p.Z >= MinimumPoint.Z - tolerance && p.Z <= MaximumPoint.Z + tolerance;
        public bool Intersects(Outline o, double tolerance) =>
            MinimumPoint.X <= o.MaximumPoint.X + tolerance && o.MinimumPoint.X <= MaximumPoint.X + tolerance
            && MinimumPoint.Y <= o.MaximumPoint.Y + tolerance && o.MinimumPoint.Y <= MaximumPoint.Y + tolerance
            && MinimumPoint.Z <= o.MaximumPoint.Z + tolerance && o.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
        public double GetDiagonalLength() => MinimumPoint.DistanceTo(MaximumPoint);
    }

    public class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IsValidObject => true;
        public void Dispose() { }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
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
        public GeometryElement GetSymbolGeometry(Transform t) => _symbolGeometry.GetTransformed(t);
        public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform t) => _symbolGeometry.GetTransformed(t.Multiply(Transform));
    }

    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Face> faces) { foreach (var f in faces) Faces.Append(f); }
        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();
        // Volume of the declared faces (divergence theorem over planar faces: sum area * (origin . normal) / 3).
        public double Volume => Math.Abs(Faces.Cast<Face>().OfType<PlanarFace>().Sum(f => f.Area * f.Origin.DotProduct(f.FaceNormal)) / 3);
        public double SurfaceArea => Faces.Cast<Face>().Sum(f => f.Area);
        public XYZ ComputeCentroid() { var pts = Faces.Cast<Face>().OfType<PlanarFace>().Select(f => f.Origin).ToList(); return pts.Count == 0 ? XYZ.Zero : pts.Aggregate(XYZ.Zero, (a, b) => a + b) / pts.Count; }
        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Of(GeometryTransform.Points(this));
    }

    public class FaceArray : IEnumerable
    {
        readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        internal Face Get(int i) => _items[i];
        public Face this[int i] => _items[i];
        public void Append(Face f) => _items.Add(f);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Edge : GeometryObject
    {
        public Curve AsCurve() => null;
    }

    public class EdgeArray : IEnumerable
    {
        readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public abstract XYZ ComputeNormal(UV point);
        public abstract XYZ Evaluate(UV point);
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract IntersectionResult Project(XYZ point);
        public Reference Reference { get; internal set; }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public bool IsTwoSided => false;
        public Mesh Triangulate() => Triangulate(0.5);
        public virtual Mesh Triangulate(double levelOfDetail) => new Mesh();
        public bool IsInside(UV point) { var b = GetBoundingBox(); return point.U >= b.Min.U && point.U <= b.Max.U && point.V >= b.Min.V && point.V <= b.Max.V; }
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
        public XYZ Normal => FaceNormal;
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area => _area;
        internal double HalfSide => Math.Sqrt(Math.Max(0, _area)) / 2;
        public override XYZ ComputeNormal(UV point) => FaceNormal;
        public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;
        public override BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(-HalfSide, -HalfSide, HalfSide, HalfSide);
        public override IntersectionResult Project(XYZ point)
        {
            var d = point - Origin;
            var u = Math.Max(-HalfSide, Math.Min(HalfSide, d.DotProduct(XVector)));
            var v = Math.Max(-HalfSide, Math.Min(HalfSide, d.DotProduct(YVector)));
            var p = Evaluate(new UV(u, v));
            return new IntersectionResult { XYZPoint = p, UVPoint = new UV(u, v), Distance = p.DistanceTo(point) };
        }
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
                default: return Enumerable.Empty<XYZ>();
            }
        }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform t) => (Solid)GeometryTransform.Apply(solid, t);
        public static Solid Clone(Solid solid) => CreateTransformed(solid, Transform.Identity);
        public static bool IsValidForTessellation(Solid solid) => true;
    }

    public class SketchPlane : Element
    {
        internal SketchPlane() { }
        Plane _plane;
        public static SketchPlane Create(Document doc, Plane plane) => doc.Register(new SketchPlane { _plane = plane });
        public static SketchPlane Create(Document doc, ElementId datumId) => doc.Register(new SketchPlane { _plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero) });
        public Plane GetPlane() => _plane;
    }
}
