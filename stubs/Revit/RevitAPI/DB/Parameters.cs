// Stand-in for Autodesk Revit's RevitAPI.dll (Parameter, Definition, enums of parameters and units):
// own code written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Parameter keeps its value either in RawValue or behind the Getter/Setter delegates, and the
    /// As* readers return null, 0 or InvalidElementId when the storage type does not match. Every
    /// Set goes through Assign, which throws on a read-only parameter, registers the old value with
    /// the document's Touch so a rollback restores it, and then notifies the owning element.
    /// BindingMap keeps definition and binding entries in insertion order. Insert wraps a
    /// definition that is not an InternalDefinition in a new InternalDefinition backed by a
    /// registered ParameterElement. ParametersFor creates one Parameter per element and entry on
    /// first use and caches it in _values, so later calls return the same object. Units and
    /// UnitUtils convert between internal values, in feet for lengths, and display units.
    /// </summary>
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public class Parameter
    {
        internal object RawValue;
        internal Func<object> Getter;
        internal Action<object> Setter;
        readonly bool _readOnly;

        internal Parameter(Element owner, Definition definition, StorageType storage, bool readOnly)
        {
            Element = owner; Definition = definition; StorageType = storage; _readOnly = readOnly;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly => _readOnly;
        public bool UserModifiable => !_readOnly;
        public bool IsShared => GUIDValue.HasValue;
        internal Guid? GUIDValue;
        public Guid GUID => GUIDValue ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
        public ElementId Id => (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        public bool HasValue => Value != null;
        // Display unit of the project's units for this parameter's unit type.
        public DisplayUnitType DisplayUnitType
        {
            get
            {
                var ut = Definition?.UnitType ?? UnitType.UT_Undefined;
                if (ut == UnitType.UT_Undefined) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter does not have a display unit type.");
                return (Element?.Document?.GetUnits() ?? new Units(UnitSystem.Metric)).GetFormatOptions(ut).DisplayUnits;
            }
        }
        internal BuiltInParameter BuiltIn => (Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;

        internal object Value => Getter != null ? Getter() : RawValue;

        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public int AsInteger() => StorageType == StorageType.Integer && Value is int i ? i : 0;
        public double AsDouble() => StorageType == StorageType.Double && Value is double d ? d : 0.0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (Value as ElementId ?? ElementId.InvalidElementId) : ElementId.InvalidElementId;

        // Formatted as Revit shows it with metric project units (lengths in mm).
        public string AsValueString()
        {
            // The document's Units are ignored here: doubles always go through UnitFormat with
            // fixed metric units, so a length of 3.0 internal feet gives "914" (914.4 rounded).
            // Revit formats the value by the project's unit settings instead.
            var v = Value;
            if (v == null) return StorageType == StorageType.String ? null : null;
            switch (StorageType)
            {
                case StorageType.String: return (string)v;
                case StorageType.Integer:
                    if (Definition?.ParameterType == ParameterType.YesNo) return (int)v != 0 ? "Yes" : "No";
                    return ((int)v).ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var e = Element?.Document?.GetElement((ElementId)v);
                    return e?.Name ?? "<None>";
                case StorageType.Double:
                    return UnitFormat((double)v, Definition?.ParameterType ?? ParameterType.Number);
            }
            return null;
        }

        internal static string UnitFormat(double d, ParameterType type)
        {
            switch (type)
            {
                case ParameterType.Length: return Math.Round(d * 304.8, 0).ToString("0", CultureInfo.InvariantCulture);
                case ParameterType.Angle: return (d * 180 / Math.PI).ToString("0.00", CultureInfo.InvariantCulture) + "°";
                case ParameterType.Area: return (d * 0.09290304).ToString("0.00", CultureInfo.InvariantCulture) + " m²";
                case ParameterType.Volume: return (d * 0.028316846592).ToString("0.00", CultureInfo.InvariantCulture) + " m³";
                case ParameterType.ElectricalCurrent: return d.ToString("0.00", CultureInfo.InvariantCulture) + " A";
                default: return d.ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        public bool Set(string value) => StorageType == StorageType.String && Assign(value);
        public bool Set(int value) => (StorageType == StorageType.Integer && Assign(value)) || (StorageType == StorageType.Double && Assign((double)value));
        public bool Set(double value) => StorageType == StorageType.Double && Assign(value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Assign(value);

        internal void SetRawCopy(object v) { RawValue = v; }

        bool Assign(object value)
        {
            if (_readOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (Setter != null) { var oldS = Value; Setter(value); Element?.Document?.Touch(Element, () => Setter(oldS)); }
            else { var old = RawValue; RawValue = value; Element?.Document?.Touch(Element, () => RawValue = old); }
            Element?.OnParameterChanged(this);
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        readonly List<Parameter> _items = new List<Parameter>();
        public bool Insert(Parameter p) { if (_items.Contains(p)) return false; _items.Add(p); return true; }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class Definition
    {
        public string Name { get; internal set; }
        public ParameterType ParameterType { get; internal set; }
        public BuiltInParameterGroup ParameterGroup { get; internal set; } = BuiltInParameterGroup.INVALID;
        public UnitType UnitType => UnitUtilsStandIn.UnitTypeOf(ParameterType);
    }

    public class InternalDefinition : Definition
    {
        static int _nextParamId = 900000;
        internal InternalDefinition(string name, BuiltInParameter bip, StorageType storage)
        {
            Name = name; BuiltInParameter = bip;
            ParameterType = storage == StorageType.String ? ParameterType.Text : storage == StorageType.Integer ? ParameterType.Integer
                : storage == StorageType.ElementId ? ParameterType.Invalid : ParameterType.Number;
            Id = bip != BuiltInParameter.INVALID ? new ElementId((int)bip) : new ElementId(_nextParamId++);
        }
        internal InternalDefinition(string name, ParameterType type, BuiltInParameterGroup group, ElementId id = null)
        {
            Name = name; ParameterType = type; ParameterGroup = group; BuiltInParameter = BuiltInParameter.INVALID;
            Id = id ?? new ElementId(_nextParamId++);
        }
        public BuiltInParameter BuiltInParameter { get; }
        public ElementId Id { get; }
        internal Guid? SharedGuid;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition() { }
        public Guid GUID { get; internal set; }
        public DefinitionGroup OwnerGroup { get; internal set; }
        public bool Visible { get; internal set; } = true;
        public string Description { get; internal set; } = "";
        public bool UserModifiable { get; internal set; } = true;
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ParameterType type) { Name = name; Type = type; }
        public string Name { get; set; }
        public ParameterType Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = "";
    }

    // ---- parameter bindings ----
    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding() { Categories = new CategorySet(); }
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding { }

    // Document.ParameterBindings: definitions bound to categories; elements of those categories get the parameter.
    public class BindingMap : IEnumerable
    {
        readonly Document _doc;
        internal readonly List<KeyValuePair<InternalDefinition, Binding>> Entries = new List<KeyValuePair<InternalDefinition, Binding>>();
        readonly Dictionary<(int, InternalDefinition), Parameter> _values = new Dictionary<(int, InternalDefinition), Parameter>();
        internal BindingMap(Document doc) { _doc = doc; }

        int IndexOf(Definition def)
        {
            if (def == null) return -1;
            for (int i = 0; i < Entries.Count; i++)
            {
                var k = Entries[i].Key;
                if (k == def) return i;
                if (def is ExternalDefinition ed && k.SharedGuid == ed.GUID) return i;
                if (def is InternalDefinition && k.Name == def.Name && ReferenceEquals(def, k)) return i;
            }
            return -1;
        }

        public bool Contains(Definition def) => IndexOf(def) >= 0;

        public bool Insert(Definition def, Binding binding, BuiltInParameterGroup group)
        {
            if (def == null || binding == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("definition");
            if (Contains(def)) return false;
            // a project parameter of the same name but another definition clashes
            if (Entries.Any(e => e.Key.Name == def.Name)) return false;
            var key = def as InternalDefinition;
            if (key == null)
            {
                // the project keeps a parameter element for it (a SharedParameterElement for a shared definition)
                ParameterElement pe = def is ExternalDefinition ed0 ? new SharedParameterElement { GuidValue = ed0.GUID } : new ParameterElement();
                _doc.Register(pe);
                pe.Name = def.Name;
                key = new InternalDefinition(def.Name, def.ParameterType, group, pe.Id);
                pe.DefinitionValue = key;
                if (def is ExternalDefinition ed) key.SharedGuid = ed.GUID;
            }
            var entry = new KeyValuePair<InternalDefinition, Binding>(key, binding);
            Entries.Add(entry);
            _doc.RecordUndo(() => Entries.Remove(entry));
            _doc.IsModified = true;
            return true;
        }

        public bool ReInsert(Definition def, Binding binding, BuiltInParameterGroup group)
        {
            var i = IndexOf(def);
            if (i < 0) return false;
            var old = Entries[i];
            // The group argument is ignored here, and only the binding is replaced. Revit's
            // ReInsert also applies the given parameter group.
            Entries[i] = new KeyValuePair<InternalDefinition, Binding>(old.Key, binding);
            _doc.RecordUndo(() => { var j = Entries.FindIndex(e => e.Key == old.Key); if (j >= 0) Entries[j] = old; });
            return true;
        }

        public bool Remove(Definition def)
        {
            var i = IndexOf(def);
            if (i < 0) return false;
            var old = Entries[i];
            Entries.RemoveAt(i);
            _doc.RecordUndo(() => Entries.Insert(Math.Min(i, Entries.Count), old));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Entries);
        public IEnumerator GetEnumerator() => Entries.Select(e => e.Value).GetEnumerator();

        // Parameters an element gets from the bindings (instance bindings for instances, type bindings for types).
        internal IEnumerable<Parameter> ParametersFor(Element e)
        {
            if (e.Category == null) yield break;
            foreach (var entry in Entries)
            {
                var eb = entry.Value as ElementBinding;
                if (eb == null) continue;
                bool isType = e is ElementType;
                if ((eb is TypeBinding) != isType) continue;
                if (!eb.Categories.Cast<Category>().Any(c => c.Id == e.Category.Id)) continue;
                var k = (e.Id.IntegerValue, entry.Key);
                if (!_values.TryGetValue(k, out var p))
                {
                    var storage = StorageOf(entry.Key.ParameterType);
                    p = new Parameter(e, entry.Key, storage, false) { GUIDValue = entry.Key.SharedGuid };
                    if (storage == StorageType.Integer) p.RawValue = 0;
                    _values[k] = p;
                }
                yield return p;
            }
        }

        internal static StorageType StorageOf(ParameterType t)
        {
            switch (t)
            {
                case ParameterType.Text: case ParameterType.URL: case ParameterType.MultilineText: return StorageType.String;
                case ParameterType.Integer: case ParameterType.YesNo: return StorageType.Integer;
                case ParameterType.Material: case ParameterType.FamilyType: case ParameterType.Image: return StorageType.ElementId;
                default: return StorageType.Double;
            }
        }
    }

    public class ParameterElement : Element
    {
        internal ParameterElement() { }
        internal InternalDefinition DefinitionValue;
    }

    public class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement() { }
        public Guid GuidValue { get; internal set; }
        public static SharedParameterElement Lookup(Document doc, Guid guid) => doc.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }

    public class DefinitionBindingMapIterator
    {
        readonly List<KeyValuePair<InternalDefinition, Binding>> _items; int _i = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<InternalDefinition, Binding>> items) { _items = items.ToList(); }
        public Definition Key => _i >= 0 && _i < _items.Count ? _items[_i].Key : null;
        public object Current => _i >= 0 && _i < _items.Count ? _items[_i].Value : null;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() { _i = -1; }
    }

    // ---- enums (Revit 2019-2021 shapes; only the members the add-in names plus neighbours) ----
    public enum ParameterType
    {
        Invalid = 0, Text = 1, Integer = 2, Number = 3, Length = 4, Area = 5, Volume = 6, Angle = 7, URL = 8, Material = 9,
        YesNo = 10, Currency = 12, MultilineText = 13, Image = 14, FamilyType = 15,
        ElectricalCurrent = 103, ElectricalPotential = 104, ElectricalPower = 105, HVACAirflow = 120, PipingFlow = 140,
    }

    public enum UnitType { UT_Undefined = -2, UT_Length = 0, UT_Area = 1, UT_Volume = 2, UT_Angle = 3, UT_Number = 4, UT_Electrical_Current = 60, UT_Electrical_Potential = 61 }

    public enum DisplayUnitType
    {
        DUT_METERS = 0, DUT_CENTIMETERS = 1, DUT_MILLIMETERS = 2, DUT_DECIMAL_FEET = 3,
        DUT_FEET_FRACTIONAL_INCHES = 4, DUT_FRACTIONAL_INCHES = 5, DUT_DECIMAL_INCHES = 6, DUT_SQUARE_FEET = 12, DUT_SQUARE_METERS = 13,
        DUT_CUBIC_METERS = 17, DUT_DECIMAL_DEGREES = 28, DUT_RADIANS = 31, DUT_GENERAL = 32, DUT_AMPERES = 73, DUT_VOLTS = 77,
    }

    public enum BuiltInParameterGroup
    {
        INVALID = -1, PG_CONSTRAINTS = -5000119, PG_CONSTRUCTION = -5000103, PG_GRAPHICS = -5000104, PG_GEOMETRY = -5000101,
        PG_IDENTITY_DATA = -5000100, PG_TEXT = -5000123, PG_DATA = -5000175, PG_GENERAL = -5000173, PG_ELECTRICAL = -5000130,
        PG_MECHANICAL = -5000113, PG_MATERIALS = -5000105, PG_PHASING = -5000114, PG_ELECTRICAL_LOADS = -5000125,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_MARK = -1001203, ALL_MODEL_TYPE_COMMENTS = -1010103,
        ALL_MODEL_DESCRIPTION = -1010104, ALL_MODEL_TYPE_MARK = -1001201,
        CURVE_ELEM_LENGTH = -1004005, ELEC_DISCIPLINE = -1140403, ELEM_DISCIPLINE_PARAM = -1140100,
        ELEM_FAMILY_AND_TYPE_PARAM = -1002052, ELEM_FAMILY_PARAM = -1002051, ELEM_TYPE_PARAM = -1002050,
        ELEM_PARTITION_PARAM = -1002051 - 100,
        FAMILY_LEVEL_PARAM = -1001352, INSTANCE_ELEVATION_PARAM = -1001364,
        RBS_CALCULATED_SIZE = -1140153, RBS_CURVE_HEIGHT_PARAM = -1140204, RBS_CURVE_WIDTH_PARAM = -1140205,
        RBS_CURVE_DIAMETER_PARAM = -1140203, RBS_START_LEVEL_PARAM = -1140160, RBS_OFFSET_PARAM = -1140190,
        RBS_SYSTEM_CLASSIFICATION_PARAM = -1140140, RBS_DUCT_SYSTEM_TYPE_PARAM = -1140325,
        SYMBOL_NAME_PARAM = -1002002, SYMBOL_FAMILY_NAME_PARAM = -1002001,
        TEXT_BACKGROUND = -1007701, TEXT_BOX_VISIBILITY = -1007702, TEXT_FONT = -1007703, TEXT_SIZE = -1007704, TEXT_WIDTH_SCALE = -1007705,
        VIEWER_DISCIPLINE = -1007706, VIEW_DISCIPLINE = -1007707, VIEW_NAME = -1005105, VIEW_SCALE = -1005106,
        LEVEL_ELEV = -1007000,
    }

    // ---- units ----
    public enum UnitSystem { Imperial = 0, Metric = 1 }

    public class FormatOptions
    {
        public FormatOptions(DisplayUnitType unit) { DisplayUnits = unit; }
        public DisplayUnitType DisplayUnits { get; set; }
    }

    public class Units
    {
        readonly Dictionary<UnitType, FormatOptions> _fo = new Dictionary<UnitType, FormatOptions>();
        public Units(UnitSystem system)
        {
            _fo[UnitType.UT_Length] = new FormatOptions(system == UnitSystem.Metric ? DisplayUnitType.DUT_MILLIMETERS : DisplayUnitType.DUT_DECIMAL_FEET);
            _fo[UnitType.UT_Angle] = new FormatOptions(DisplayUnitType.DUT_DECIMAL_DEGREES);
            _fo[UnitType.UT_Area] = new FormatOptions(system == UnitSystem.Metric ? DisplayUnitType.DUT_SQUARE_METERS : DisplayUnitType.DUT_SQUARE_FEET);
            _fo[UnitType.UT_Number] = new FormatOptions(DisplayUnitType.DUT_GENERAL);
            _fo[UnitType.UT_Electrical_Current] = new FormatOptions(DisplayUnitType.DUT_AMPERES);
        }
        /// <summary>
        /// Unit types with no entry, volume among them, fall back here to DUT_GENERAL. Revit keeps
        /// format options for each unit type, so a metric volume would report cubic meters there.
        /// </summary>
        public FormatOptions GetFormatOptions(UnitType unitType) => _fo.TryGetValue(unitType, out var f) ? f : new FormatOptions(DisplayUnitType.DUT_GENERAL);
    }

    public static class UnitUtils
    {
        // factor: internal value * factor = display value
        static double Factor(DisplayUnitType u)
        {
            switch (u)
            {
                case DisplayUnitType.DUT_METERS: return 0.3048;
                case DisplayUnitType.DUT_CENTIMETERS: return 30.48;
                case DisplayUnitType.DUT_MILLIMETERS: return 304.8;
                case DisplayUnitType.DUT_DECIMAL_INCHES: case DisplayUnitType.DUT_FRACTIONAL_INCHES: return 12;
                case DisplayUnitType.DUT_SQUARE_METERS: return 0.09290304;
                case DisplayUnitType.DUT_CUBIC_METERS: return 0.028316846592;
                case DisplayUnitType.DUT_DECIMAL_DEGREES: return 180 / Math.PI;
                default: return 1;
            }
        }
        public static double ConvertToInternalUnits(double value, DisplayUnitType unit) => value / Factor(unit);
        public static double ConvertFromInternalUnits(double value, DisplayUnitType unit) => value * Factor(unit);
        public static bool IsValidDisplayUnit(UnitType unitType, DisplayUnitType unit) => GetValidDisplayUnits(unitType).Contains(unit);
        public static IList<DisplayUnitType> GetValidDisplayUnits(UnitType unitType)
        {
            switch (unitType)
            {
                case UnitType.UT_Length: return new[] { DisplayUnitType.DUT_METERS, DisplayUnitType.DUT_CENTIMETERS, DisplayUnitType.DUT_MILLIMETERS, DisplayUnitType.DUT_DECIMAL_FEET, DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES, DisplayUnitType.DUT_FRACTIONAL_INCHES, DisplayUnitType.DUT_DECIMAL_INCHES };
                case UnitType.UT_Angle: return new[] { DisplayUnitType.DUT_DECIMAL_DEGREES, DisplayUnitType.DUT_RADIANS };
                case UnitType.UT_Area: return new[] { DisplayUnitType.DUT_SQUARE_FEET, DisplayUnitType.DUT_SQUARE_METERS };
                case UnitType.UT_Number: return new[] { DisplayUnitType.DUT_GENERAL };
                case UnitType.UT_Electrical_Current: return new[] { DisplayUnitType.DUT_AMPERES };
                case UnitType.UT_Electrical_Potential: return new[] { DisplayUnitType.DUT_VOLTS };
                default: return new DisplayUnitType[0];
            }
        }
    }

    internal static class UnitUtilsStandIn
    {
        internal static UnitType UnitTypeOf(ParameterType t)
        {
            switch (t)
            {
                case ParameterType.Length: return UnitType.UT_Length;
                case ParameterType.Area: return UnitType.UT_Area;
                case ParameterType.Volume: return UnitType.UT_Volume;
                case ParameterType.Angle: return UnitType.UT_Angle;
                case ParameterType.Number: return UnitType.UT_Number;
                case ParameterType.ElectricalCurrent: return UnitType.UT_Electrical_Current;
                case ParameterType.ElectricalPotential: return UnitType.UT_Electrical_Potential;
                default: return UnitType.UT_Undefined;
            }
        }
    }
}
