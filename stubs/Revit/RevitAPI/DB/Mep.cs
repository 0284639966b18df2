// Stand-in for Autodesk Revit's RevitAPI.dll (MEPCurve, Duct, Pipe, CableTray and their types, system types,
// StructuralType): own code written from the add-in's callers.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, SupplyHydronic = 7, ReturnHydronic = 8,
        DomesticHotWater = 9, DomesticColdWater = 10, Sanitary = 11, OtherPipe = 16, PowerCircuit = 17, OtherAir = 30,
    }

    public class MEPCurveType : ElementType
    {
        internal MEPCurveType() { }
        public ConnectorProfileType Shape { get; internal set; } = ConnectorProfileType.Rectangular;
        public double Roughness { get; set; }
        public override ElementType Duplicate(string name)
        {
            var copy = (MEPCurveType)base.Duplicate(name);
            copy.Shape = Shape;
            return copy;
        }
    }

    public class MEPSystemType : ElementType
    {
        internal MEPSystemType() { }
        public MEPSystemClassification SystemClassification { get; internal set; }
        public string Abbreviation { get; set; } = "";
        public override ElementType Duplicate(string name)
        {
            var copy = (MEPSystemType)base.Duplicate(name);
            copy.SystemClassification = SystemClassification;
            return copy;
        }
    }

    // A straight run with a LocationCurve and two end connectors (0 at the start, 1 at the end).
    public class MEPCurve : Element
    {
        internal MEPCurve() { }
        double _w = 1.0, _h = 1.0, _d = 1.0;
        XYZ _up;   // height direction of the section; null: world Z (world Y for a vertical run)
        public ConnectorManager ConnectorManager { get; private set; }
        public ElementId MEPSystemTypeId { get; internal set; } = ElementId.InvalidElementId;
        // A curve drawn with a system type belongs to a system of that type (Revit makes one for it).
        public MEPSystem MEPSystem
        {
            get
            {
                if (!(Document?.GetElement(MEPSystemTypeId) is MEPSystemType st)) return null;
                // Pipes and cable trays get a plain MEPSystem here, whereas Revit gives a pipe a
                // PipingSystem. The object is built anew on every read and never registered in the
                // document.
                var system = this is Duct ? new MechanicalSystem() : new MEPSystem();
                system.Document = Document; system.TypeIdValue = st.Id; system.CategoryValue = st.CategoryValue;
                return system;
            }
        }
        public Level ReferenceLevel { get => Document?.GetElement(LevelId) as Level; set => LevelId = value?.Id ?? ElementId.InvalidElementId; }
        internal Curve Curve => ((LocationCurve)Location).Curve;
        internal bool Round => (Document?.GetElement(TypeIdValue) as MEPCurveType)?.Shape == ConnectorProfileType.Round;

        /// <summary>
        /// Width, Height and Diameter read and write whatever the profile here; Revit throws for a
        /// dimension the curve's shape does not have, such as Diameter on a rectangular duct.
        /// </summary>
        public double Width { get => _w; set { var o = _w; _w = value; Document?.Touch(this, () => _w = o); } }
        public double Height { get => _h; set { var o = _h; _h = value; Document?.Touch(this, () => _h = o); } }
        public double Diameter { get => _d; set { var o = _d; _d = value; Document?.Touch(this, () => _d = o); } }

        internal static T Make<T>(T c, Document doc, ElementId systemTypeId, ElementId typeId, ElementId levelId, XYZ start, XYZ end, BuiltInCategory cat) where T : MEPCurve
        {
            if (!(doc.GetElement(typeId) is MEPCurveType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a valid MEP curve type.");
            if (!(doc.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("The level id is not a valid level.");
            if (start.DistanceTo(end) < 1.0 / 256) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points of the curve are too close.");
            c.CategoryValue = cat; c.TypeIdValue = typeId; c.LevelId = levelId; c.MEPSystemTypeId = systemTypeId ?? ElementId.InvalidElementId;
            c.Location = new LocationCurve(c, Line.CreateBound(start, end));
            doc.Register(c);
            c.ConnectorManager = new ConnectorManager(c);
            var shape = c.Round ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular;
            var domain = c is Duct ? Domain.DomainHvac : c is Autodesk.Revit.DB.Plumbing.Pipe ? Domain.DomainPiping : Domain.DomainCableTrayConduit;
            for (int i = 0; i < 2; i++)
            {
                int end_ = i;
                var con = new Connector(c, i, () => c.EndFrame(end_), p => c.MoveEnd(end_, p), shape, domain)
                { WidthGetter = () => c.Width, HeightGetter = () => c.Height, RadiusGetter = () => c.Diameter / 2 };
                c.ConnectorManager.List.Add(con);
            }
            c.AddBuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String);
            c.AddBuiltIn(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String);
            c.AddComputed(BuiltInParameter.CURVE_ELEM_LENGTH, "Length", StorageType.Double, () => c.Curve.Length);
            c.AddComputed(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width", StorageType.Double, () => c._w, v => c._w = (double)v);
            c.AddComputed(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height", StorageType.Double, () => c._h, v => c._h = (double)v);
            c.AddComputed(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter", StorageType.Double, () => c._d, v => c._d = (double)v);
            c.AddComputed(BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level", StorageType.ElementId, () => c.LevelId, v => c.LevelId = (ElementId)v);
            // Size is always built in millimetres (feet times 304.8, rounded), so 1 ft by 0.5 ft
            // gives 304.8 → "305" and 152.4 → "152", i.e. "305x152"; Revit formats this value in
            // the document's units.
            c.AddComputed(BuiltInParameter.RBS_CALCULATED_SIZE, "Size", StorageType.String, () => c.Round
                ? Math.Round(c._d * 304.8).ToString(CultureInfo.InvariantCulture) + "ø"
                : Math.Round(c._w * 304.8).ToString(CultureInfo.InvariantCulture) + "x" + Math.Round(c._h * 304.8).ToString(CultureInfo.InvariantCulture));
            c.AddComputed(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type", StorageType.ElementId, () => c.TypeIdValue, v => c.TypeIdValue = (ElementId)v);
            c.AddComputed(BuiltInParameter.ELEM_TYPE_PARAM, "Type", StorageType.ElementId, () => c.TypeIdValue, v => c.TypeIdValue = (ElementId)v);
            // Pipes and cable trays get this duct system parameter too; Revit gives a pipe
            // RBS_PIPING_SYSTEM_TYPE_PARAM instead.
            c.AddComputed(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId, () => c.MEPSystemTypeId, v => c.MEPSystemTypeId = (ElementId)v);
            return c;
        }

        // As Revit gives a duct's end: BasisZ out of the end, BasisY the height direction, BasisX the width direction.
        Transform EndFrame(int end)
        {
            var crv = Curve;
            var p = crv.GetEndPoint(end);
            var z = (crv.GetEndPoint(1) - crv.GetEndPoint(0)).Normalize();
            var y = SectionUp(z);
            if (end == 0) z = -z;
            return new Transform(p, y.CrossProduct(z), y, z);
        }

        XYZ SectionUp(XYZ axis)
        {
            var up = _up ?? (Math.Abs(axis.Z) > 0.9 ? XYZ.BasisY : XYZ.BasisZ);
            up = up - axis * up.DotProduct(axis);
            return up.GetLength() > 1e-9 ? up.Normalize() : Plane.AnyPerpendicular(axis);
        }

        // A rotation of the run turns its section with it (about its own axis: the section rolls).
        internal void TurnSection(Transform rotation)
        {
            var old = _up;
            _up = rotation.OfVector(SectionUp((Curve.GetEndPoint(1) - Curve.GetEndPoint(0)).Normalize()));
            Document?.Touch(this, () => _up = old);
        }

        void MoveEnd(int end, XYZ p)
        {
            var crv = Curve;
            ((LocationCurve)Location).Curve = end == 0 ? Line.CreateBound(p, crv.GetEndPoint(1)) : Line.CreateBound(crv.GetEndPoint(0), p);
        }

        public override string Name { get => (Document?.GetElement(TypeIdValue) as ElementType)?.Name ?? ""; set { } }

        /// <summary>
        /// The view argument is ignored, and the box is the two end points padded by half the
        /// larger section size on every axis. It therefore reaches that far past each end even
        /// along the run, beyond the element's actual extent that Revit reports.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var crv = Curve; var r = Round ? _d / 2 : Math.Max(_w, _h) / 2;
            var a = crv.GetEndPoint(0); var b = crv.GetEndPoint(1);
            var bb = BoundingBoxXYZ.Of(new[] { a, b });
            bb.Min = bb.Min - new XYZ(r, r, r); bb.Max = bb.Max + new XYZ(r, r, r);
            return bb;
        }

        internal override void OnDeleted() { foreach (var c in ConnectorManager?.List ?? Enumerable.Empty<Connector>().ToList()) c.DisconnectAll(); }
    }

    public class CurveElement : Element
    {
        internal CurveElement() { }
        public Curve GeometryCurve => ((LocationCurve)Location).Curve;
        public SketchPlane SketchPlane { get; internal set; }
    }
    public class ModelCurve : CurveElement { internal ModelCurve() { } }
    public class DetailCurve : CurveElement { internal DetailCurve() { } }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : MEPCurveType { internal DuctType() { } }

    public class Duct : MEPCurve
    {
        internal Duct() { }
        public DuctType DuctType { get => Document?.GetElement(TypeIdValue) as DuctType; set => ChangeTypeId(value.Id); }
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(systemTypeId) is MechanicalSystemType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The systemTypeId is not a valid mechanical system type.");
            return Make(new Duct(), document, systemTypeId, ductTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_DuctCurves);
        }
    }

    public class MechanicalSystemType : MEPSystemType
    {
        internal MechanicalSystemType() { }
        public static MechanicalSystemType Create(Document doc, MEPSystemClassification classification, string name)
        {
            if (doc.OfType<MEPSystemType>().Any(t => t.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            var t = doc.Register(new MechanicalSystemType { SystemClassification = classification, CategoryValue = BuiltInCategory.OST_DuctSystem });
            t.Name = name;
            return t;
        }
    }

    public class MechanicalSystem : MEPSystem { internal MechanicalSystem() { } }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType { internal PipeType() { Shape = ConnectorProfileType.Round; } }

    public class Pipe : MEPCurve
    {
        internal Pipe() { }
        public PipeType PipeType { get => Document?.GetElement(TypeIdValue) as PipeType; set => ChangeTypeId(value.Id); }
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(systemTypeId) is PipingSystemType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The systemTypeId is not a valid piping system type.");
            return Make(new Pipe(), document, systemTypeId, pipeTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_PipeCurves);
        }
    }

    public class PipingSystemType : MEPSystemType { internal PipingSystemType() { } }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTrayType : MEPCurveType { internal CableTrayType() { } }
    public class CableTray : MEPCurve { internal CableTray() { } }
}
