// Stand-in for Autodesk Revit's RevitAPI.dll (ElementType, Family, FamilySymbol, FamilyInstance, Level, Location,
// ElementTransformUtils): own code written from the add-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        internal ElementType() { }
        public virtual string FamilyName => GetType().Name;
        /// <summary>
        /// This base version does not check whether the name is already in use, unlike Revit's
        /// ElementType.Duplicate, which throws an ArgumentException for a name that is taken;
        /// FamilySymbol overrides it with that check.
        /// </summary>
        public virtual ElementType Duplicate(string name)
        {
            var copy = (ElementType)MemberwiseCloneForDuplicate();
            copy.Name = name;
            return copy;
        }
        internal virtual Element MemberwiseCloneForDuplicate()
        {
            var copy = (ElementType)Activator.CreateInstance(GetType(), true);
            copy.CategoryValue = CategoryValue;
            Document.Register(copy);
            foreach (var p in ParameterList.Where(p => p.Getter == null))
            {
                var q = copy.AddParameter(p.Definition, p.StorageType, p.RawValue, p.IsReadOnly);
                q.GUIDValue = p.GUIDValue;
            }
            return copy;
        }
    }

    public class Family : Element
    {
        internal FamilyData Data;
        internal Family() { }
        // A Family element itself has no category (collectors by category find its symbols and instances).
        public Category FamilyCategory => Data == null ? null : Document?.Settings.Categories.get_Item(Data.Category);
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        bool _active;
        internal FamilySymbol() { }
        internal FamilyTypeData TypeData;
        public Family Family { get; internal set; }
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => _active;
        public void Activate() { if (!_active) { _active = true; Document?.Touch(this, () => _active = false); } }
        public override ElementType Duplicate(string name)
        {
            if (Document.OfType<FamilySymbol>().Any(s => s.Family == Family && s.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use for this family.");
            var copy = Document.CreateSymbol(Family, new FamilyTypeData { Name = name });
            foreach (var p in ParameterList.Where(p => p.Getter == null))
                copy.ParameterList.FirstOrDefault(q => q.Definition.Name == p.Definition.Name)?.SetRawCopy(p.RawValue);
            return copy;
        }
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(FamilyData.Solids(Family?.Data, Transform.Identity));
        public override BoundingBoxXYZ get_BoundingBox(View view) => get_Geometry(null).GetBoundingBox();
    }

    public class Instance : Element
    {
        internal Instance() { }
        internal Transform TransformValue = Transform.Identity;
        public Transform GetTransform() => new Transform(TransformValue);
    }

    public class FamilyInstance : Instance
    {
        internal FamilyInstance() { Location = new LocationPoint(this); }
        public FamilySymbol Symbol
        {
            get => Document?.GetElement(TypeIdValue) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }
        public StructuralType StructuralType { get; internal set; }
        public Element Host { get; internal set; }
        public FamilyInstance SuperComponent { get; internal set; }
        public MEPModel MEPModel { get; internal set; }
        public override string Name { get => Symbol?.Name ?? ""; set { } }

        internal void SetTransform(Transform t)
        {
            var old = TransformValue; TransformValue = t;
            Document?.Touch(this, () => TransformValue = old);
        }

        public override GeometryElement get_Geometry(Options options)
        {
            var sym = Symbol;
            var symbolGeometry = new GeometryElement(FamilyData.Solids(sym?.Family?.Data, Transform.Identity, this));
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(symbolGeometry, GetTransform(), sym) });
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var pts = get_Geometry(null).SelectMany(GeometryTransform.Points).ToList();
            if (MEPModel?.ConnectorManager != null) pts.AddRange(MEPModel.ConnectorManager.Connectors.Cast<Connector>().Select(c => c.Origin));
            pts.Add(TransformValue.Origin);
            return BoundingBoxXYZ.Of(pts);
        }

        internal override void OnDeleted()
        {
            foreach (var c in MEPModel?.ConnectorManager?.Connectors.Cast<Connector>() ?? Enumerable.Empty<Connector>())
                c.DisconnectAll();
        }
    }

    public class Level : Element
    {
        internal Level() { }
        double _elevation;
        public double Elevation
        {
            get => _elevation;
            set { var old = _elevation; _elevation = value; Document?.Touch(this, () => _elevation = old); }
        }
        /// <summary>
        /// Equal to Elevation in this stub, whereas Revit measures ProjectElevation from the
        /// project base point, so the two can differ.
        /// </summary>
        public double ProjectElevation => _elevation;
        public static Level Create(Document doc, double elevation)
        {
            var lvl = doc.Register(new Level { _elevation = elevation, CategoryValue = BuiltInCategory.OST_Levels });
            lvl.Name = "Level " + (doc.OfType<Level>().Count());
            lvl.AddComputed(BuiltInParameter.LEVEL_ELEV, "Elevation", StorageType.Double, () => lvl.Elevation, v => lvl._elevation = (double)v);
            return lvl;
        }
    }

    public class Group : Element
    {
        internal Group() { }
        internal readonly List<ElementId> Members = new List<ElementId>();
        public GroupType GroupType => Document?.GetElement(TypeIdValue) as GroupType;
    }

    public class GroupType : ElementType { internal GroupType() { } }

    public class FreeFormElement : GenericForm { internal FreeFormElement() { } }
    public class DirectShape : Element { internal DirectShape() { } }

    // ---- locations ----
    public class Location
    {
        public virtual bool Move(XYZ translation) => false;
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public class LocationPoint : Location
    {
        readonly FamilyInstance _owner;
        XYZ _point = XYZ.Zero;
        internal LocationPoint(FamilyInstance owner) { _owner = owner; }

        public XYZ Point
        {
            get => _owner != null ? _owner.TransformValue.Origin : _point;
            set
            {
                if (_owner == null) { _point = value; return; }
                var t = _owner.GetTransform(); t.Origin = value; _owner.SetTransform(t);
            }
        }

        public override bool Move(XYZ translation) { Point = Point + translation; return true; }
        public override bool Rotate(Line axis, double angle)
        {
            if (_owner == null) return false;
            var origin = axis.IsBound ? axis.GetEndPoint(0) : axis.Origin;
            var r = Transform.CreateRotationAtPoint(axis.Direction, angle, origin);
            _owner.SetTransform(r.Multiply(_owner.TransformValue));
            return true;
        }
    }

    public class LocationCurve : Location
    {
        readonly Element _owner;
        Curve _curve;
        internal LocationCurve(Element owner, Curve curve) { _owner = owner; _curve = curve; }
        public Curve Curve
        {
            get => _curve;
            set { var old = _curve; _curve = value; _owner?.Document?.Touch(_owner, () => _curve = old); }
        }
        public override bool Move(XYZ translation) { Curve = _curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
        public override bool Rotate(Line axis, double angle)
        {
            var origin = axis.IsBound ? axis.GetEndPoint(0) : axis.Origin;
            var rotation = Transform.CreateRotationAtPoint(axis.Direction, angle, origin);
            (_owner as MEPCurve)?.TurnSection(rotation);
            Curve = _curve.CreateTransformed(rotation);
            return true;
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ translation)
        {
            var e = doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("elementToMove is not an element of the document.");
            if (e.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is pinned and cannot be moved.");
            e.Location?.Move(translation);
        }
        public static void MoveElements(Document doc, ICollection<ElementId> ids, XYZ translation)
        {
            foreach (var id in ids) MoveElement(doc, id, translation);
        }
        public static void RotateElement(Document doc, ElementId id, Line axis, double angle)
        {
            var e = doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("elementToRotate is not an element of the document.");
            e.Location?.Rotate(axis, angle);
        }
        public static ICollection<ElementId> CopyElement(Document doc, ElementId id, XYZ translation) =>
            CopyElements(doc, new List<ElementId> { id }, translation);
        /// <summary>
        /// Only family instances and ducts are copied here; any other element, or an id that is not
        /// in the document, is left out of the result without an error, whereas Revit copies
        /// elements of any copyable kind.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document doc, ICollection<ElementId> ids, XYZ translation)
        {
            var result = new List<ElementId>();
            foreach (var id in ids)
            {
                var e = doc.GetElement(id);
                Element copy = null;
                if (e is FamilyInstance fi)
                {
                    var t = fi.GetTransform(); t.Origin = t.Origin + translation;
                    copy = doc.Create.PlaceInstance(fi.Symbol, t, fi.StructuralType, doc.GetElement(fi.LevelId) as Level);
                    foreach (var p in fi.ParameterList.Where(p => p.Getter == null))
                        ((FamilyInstance)copy).LookupParameter(p.Definition.Name)?.SetRawCopy(p.RawValue);
                }
                else if (e is Autodesk.Revit.DB.Mechanical.Duct d)
                {
                    var c = ((LocationCurve)d.Location).Curve;
                    copy = Autodesk.Revit.DB.Mechanical.Duct.Create(doc, d.MEPSystemTypeId, d.GetTypeId(), d.LevelId, c.GetEndPoint(0) + translation, c.GetEndPoint(1) + translation);
                }
                if (copy != null) result.Add(copy.Id);
            }
            return result;
        }
    }
}
