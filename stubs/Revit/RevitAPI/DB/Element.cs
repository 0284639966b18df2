// Stand-in for Autodesk Revit's RevitAPI.dll (Element, Reference): own code written from the add-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        internal readonly List<Parameter> ParameterList = new List<Parameter>();
        string _name = "";
        Location _location;
        bool _pinned;
        internal ElementId TypeIdValue = ElementId.InvalidElementId;
        internal BuiltInCategory CategoryValue = BuiltInCategory.INVALID;
        internal Guid UniqueGuid = Guid.NewGuid();
        internal bool Deleted;

        internal Element() { Id = ElementId.InvalidElementId; }

        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public bool IsValidObject => !Deleted && Document != null;
        public string UniqueId => UniqueGuid.ToString() + "-" + Id.IntegerValue.ToString("x8");

        public virtual string Name
        {
            get => _name;
            set { var old = _name; _name = value; Document?.Touch(this, () => _name = old); }
        }

        public Category Category => CategoryValue == BuiltInCategory.INVALID || Document == null ? null : Document.Settings.Categories.get_Item(CategoryValue);

        public virtual Location Location { get => _location; internal set => _location = value; }

        public bool Pinned
        {
            get => _pinned;
            set { var old = _pinned; _pinned = value; Document?.Touch(this, () => _pinned = old); }
        }

        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; internal set; } = WorksetId.InvalidWorksetId;

        public virtual ElementId GetTypeId() => TypeIdValue;
        public virtual Element ChangeTypeId(ElementId typeId)
        {
            var old = TypeIdValue; TypeIdValue = typeId; Document?.Touch(this, () => TypeIdValue = old);
            return this;
        }

        // ---- parameters ----
        public ParameterSet Parameters
        {
            get { var s = new ParameterSet(); foreach (var p in AllParameters()) s.Insert(p); return s; }
        }
        public IList<Parameter> GetOrderedParameters() => AllParameters().ToList();
        public IList<Parameter> GetParameters(string name) => AllParameters().Where(p => p.Definition.Name == name).ToList();
        public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter bip) => AllParameters().FirstOrDefault(p => p.BuiltIn == bip && bip != BuiltInParameter.INVALID);
        public Parameter get_Parameter(Guid guid) => AllParameters().FirstOrDefault(p => p.IsShared && p.GUID == guid);

        // Own parameters plus the ones bound to this element's category through Document.ParameterBindings.
        internal IEnumerable<Parameter> AllParameters()
        {
            foreach (var p in ParameterList) yield return p;
            if (Document != null)
                foreach (var p in Document.BoundParameters(this)) yield return p;
        }

        // stand-in only: adds (or returns) a parameter on this element.
        internal Parameter AddParameter(Definition definition, StorageType storage, object value = null, bool readOnly = false)
        {
            var p = new Parameter(this, definition, storage, readOnly);
            if (value != null) p.RawValue = value;
            ParameterList.Add(p);
            return p;
        }
        internal Parameter AddBuiltIn(BuiltInParameter bip, string name, StorageType storage, object value = null, bool readOnly = false)
            => AddParameter(new InternalDefinition(name, bip, storage), storage, value, readOnly);
        internal Parameter AddComputed(BuiltInParameter bip, string name, StorageType storage, Func<object> getter, Action<object> setter = null)
        {
            var p = AddBuiltIn(bip, name, storage, null, setter == null);
            p.Getter = getter; p.Setter = setter;
            return p;
        }

        // ---- geometry ----
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;
        public virtual GeometryElement get_Geometry(Options options) => null;

        /// <summary>
        /// Always true and the view is ignored, whereas Revit returns false for an element that
        /// cannot be hidden in the given view.
        /// </summary>
        public bool CanBeHidden(View view) => true;
        public virtual bool IsHidden(View view) => view != null && view.HiddenElementIds.Contains(Id);

        // stand-in hooks for subclasses
        internal virtual void OnDeleted() { }
        internal virtual void OnParameterChanged(Parameter p) { }

        public void Dispose() { }
        public override string ToString() => GetType().FullName;
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_SURFACE }

    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element.Id; ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_NONE;
        }
        // stand-in only: a reference to an element with a picked point / face.
        public Reference(ElementId id, XYZ globalPoint = null, GeometryObject geometryObject = null)
        {
            ElementId = id; GlobalPoint = globalPoint; GeometryObjectValue = geometryObject;
            ElementReferenceType = geometryObject is Face ? ElementReferenceType.REFERENCE_TYPE_SURFACE : ElementReferenceType.REFERENCE_TYPE_NONE;
        }
        internal GeometryObject GeometryObjectValue;
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; internal set; }
        public ElementReferenceType ElementReferenceType { get; }
    }

    public class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public override bool Equals(object obj) => obj is WorksetId w && w.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }
}
