// Stand-in for Autodesk Revit's RevitAPI.dll (ViewSchedule, ScheduleDefinition, ScheduleField, SchedulableField,
// ScheduleFilter, ScheduleSortGroupField): own code written from the add-in's callers.
// A schedule keeps its definition (fields in order, filters, sort/group fields, itemizing, grand totals) over
// the document's elements of its category.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A ViewSchedule owns a ScheduleDefinition holding its fields, filters, sort/group fields and
    /// grand-total flags. Every change goes through Change, which clones the definition first and
    /// registers CopyFrom with the document's Touch so a rollback restores the snapshot.
    /// GetSchedulableFields builds the offered fields from the parameters of the scheduled
    /// elements, their types and the category's bindings. AddField accepts only one of those and
    /// gives it the next FieldId. Filters and sort fields refer to fields by id and are stored as
    /// copies. Passes checks each filter against an element's parameter text or number, and
    /// ScheduledElements applies it when asked for filtered elements.
    /// </summary>
    public enum ScheduleFieldType
    {
        Instance = 0, ElementType = 1, Count = 2
    }
    public enum ScheduleFilterType
    {
        Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5, Contains = 6, NotContains = 7,
        BeginsWith = 8, NotBeginsWith = 9, EndsWith = 10, NotEndsWith = 11, HasParameter = 12, HasValue = 13, HasNoValue = 14
    }
    public enum ScheduleFieldDisplayType { Standard = 0, Totals = 1 }
    public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }

    public class ScheduleFieldId
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is ScheduleFieldId o && o.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public class SchedulableField
    {
        internal string Label = "";
        public SchedulableField(ScheduleFieldType fieldType) { FieldType = fieldType; }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// The doc argument is ignored here, so a field built by the caller rather than taken from
        /// GetSchedulableFields has an empty name. Revit looks the parameter's name up in the
        /// document.
        /// </summary>
        public string GetName(Document doc) => FieldType == ScheduleFieldType.Count ? "Count" : Label;
        public override bool Equals(object obj) => obj is SchedulableField o && o.FieldType == FieldType && o.ParameterId == ParameterId;
        public override int GetHashCode() => ((int)FieldType * 397) ^ (ParameterId?.IntegerValue ?? 0);
    }

    public class ScheduleField
    {
        internal ScheduleDefinition Owner;
        internal string Label = "";
        string _heading;
        bool _hidden;
        ScheduleFieldDisplayType _display;
        double _width = 1.0 / 12.0;
        internal ScheduleField() { }

        public ScheduleFieldId FieldId { get; internal set; }
        public ElementId ParameterId { get; internal set; } = ElementId.InvalidElementId;
        public ScheduleFieldType FieldType { get; internal set; }
        public string GetName() => FieldType == ScheduleFieldType.Count ? "Count" : Label;
        public bool CanTotal() => FieldType == ScheduleFieldType.Count || Owner?.IsNumeric(this) == true;

        public string ColumnHeading { get => _heading ?? GetName(); set => Set(() => _heading = value ?? ""); }
        public bool IsHidden { get => _hidden; set => Set(() => _hidden = value); }
        public double SheetColumnWidth
        {
            get => _width;
            set { if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("SheetColumnWidth"); Set(() => _width = value); }
        }
        public ScheduleFieldDisplayType DisplayType
        {
            get => _display;
            set
            {
                if (value != ScheduleFieldDisplayType.Standard && !CanTotal()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This field can't display totals.");
                Set(() => _display = value);
            }
        }
        void Set(Action a) { if (Owner != null) Owner.Change(a); else a(); }
        internal ScheduleField Clone(ScheduleDefinition owner) { var c = (ScheduleField)MemberwiseClone(); c.Owner = owner; return c; }
    }

    public class ScheduleFilter
    {
        object _value;
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _value = value ?? ""; }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public bool IsStringValue => _value is string;
        public string GetStringValue() => _value as string ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not a string.");
        internal object Value => _value;
        internal ScheduleFilter Clone() => (ScheduleFilter)MemberwiseClone();
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }
        internal ScheduleSortGroupField Clone() => (ScheduleSortGroupField)MemberwiseClone();
    }

    public class ScheduleDefinition
    {
        internal ViewSchedule Owner;
        internal List<ScheduleField> Fields = new List<ScheduleField>();
        internal List<ScheduleFilter> Filters = new List<ScheduleFilter>();
        internal List<ScheduleSortGroupField> Sorts = new List<ScheduleSortGroupField>();
        internal int NextFieldId;
        bool _itemized = true, _grandTotal, _grandTitle = true, _grandCount;
        string _grandTitleText = "Grand total";

        internal ScheduleDefinition(ViewSchedule owner, ElementId categoryId) { Owner = owner; CategoryId = categoryId; }

        public ElementId CategoryId { get; internal set; }
        /// <summary>
        /// Both are fixed to false in this stub. Revit reports true for key schedules and material
        /// takeoffs.
        /// </summary>
        public bool IsKeySchedule => false;
        public bool IsMaterialTakeoff => false;
        public bool IsItemized { get => _itemized; set => Change(() => _itemized = value); }
        public bool ShowGrandTotal { get => _grandTotal; set => Change(() => _grandTotal = value); }
        public bool ShowGrandTotalTitle { get => _grandTitle; set => Change(() => _grandTitle = value); }
        public bool ShowGrandTotalCount { get => _grandCount; set => Change(() => _grandCount = value); }
        public string GrandTotalTitle { get => _grandTitleText; set => Change(() => _grandTitleText = value ?? ""); }

        // Records the definition before a change so a rollback restores it.
        internal void Change(Action a)
        {
            var old = Clone(Owner);
            a();
            Owner?.Document?.Touch(Owner, () => CopyFrom(old));
        }
        internal ScheduleDefinition Clone(ViewSchedule owner)
        {
            var c = (ScheduleDefinition)MemberwiseClone();
            c.Owner = owner;
            c.Fields = Fields.Select(f => f.Clone(c)).ToList();
            c.Filters = Filters.Select(f => f.Clone()).ToList();
            c.Sorts = Sorts.Select(s => s.Clone()).ToList();
            return c;
        }
        internal void CopyFrom(ScheduleDefinition o)
        {
            Fields = o.Fields.Select(f => f.Clone(this)).ToList(); Filters = o.Filters.Select(f => f.Clone()).ToList(); Sorts = o.Sorts.Select(s => s.Clone()).ToList();
            NextFieldId = Math.Max(NextFieldId, o.NextFieldId); _itemized = o._itemized;
            _grandTotal = o._grandTotal; _grandTitle = o._grandTitle; _grandCount = o._grandCount; _grandTitleText = o._grandTitleText;
        }

        Document Doc => Owner.Document;

        // ---- fields ----
        // Count, then every parameter that elements of the category (or their types) carry or that is bound to it.
        public IList<SchedulableField> GetSchedulableFields()
        {
            // Fields come only from elements that are present plus bound parameters, so a category
            // with no elements offers just Count and its bindings. Revit lists a category's
            // schedulable fields whether or not any element exists.
            var list = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count) };
            void Add(ScheduleFieldType t, Parameter p)
            {
                if (p?.Definition == null || p.Id == ElementId.InvalidElementId) return;
                // A schedule of several categories shows no family parameter that is not shared (Revit's rule).
                if (CategoryId == ElementId.InvalidElementId && !p.IsShared && p.Definition is InternalDefinition d
                    && d.BuiltInParameter == BuiltInParameter.INVALID && !(Doc.GetElement(p.Id) is ParameterElement)) return;
                var sf = new SchedulableField(t, p.Id) { Label = p.Definition.Name };
                if (!list.Contains(sf)) list.Add(sf);
            }
            foreach (var e in Owner.ScheduledElements(false))
            {
                foreach (var p in e.AllParameters()) Add(ScheduleFieldType.Instance, p);
                if (Doc.GetElement(e.GetTypeId()) is ElementType type)
                    foreach (var p in type.AllParameters()) Add(ScheduleFieldType.ElementType, p);
            }
            foreach (var entry in Doc.ParameterBindings.Entries)
            {
                if (!(entry.Value is ElementBinding eb)) continue;
                bool fits = eb.Categories.Cast<Category>().Any(c => CategoryId == ElementId.InvalidElementId ? c.CategoryType == CategoryType.Model : c.Id == CategoryId);
                if (!fits) continue;
                var sf = new SchedulableField(eb is TypeBinding ? ScheduleFieldType.ElementType : ScheduleFieldType.Instance, entry.Key.Id) { Label = entry.Key.Name };
                if (!list.Contains(sf)) list.Add(sf);
            }
            return list;
        }

        public bool IsValidSchedulableField(SchedulableField field) => field != null && GetSchedulableFields().Contains(field);

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var known = GetSchedulableFields().FirstOrDefault(s => s.Equals(schedulableField))
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field can't be added to this schedule.");
            var f = new ScheduleField { Owner = this, FieldType = known.FieldType, ParameterId = known.ParameterId, Label = known.Label };
            Change(() => { f.FieldId = new ScheduleFieldId(NextFieldId++); Fields.Add(f); });
            return f;
        }

        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int index) =>
            index >= 0 && index < Fields.Count ? Fields[index] : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public ScheduleField GetField(ScheduleFieldId fieldId) =>
            Fields.FirstOrDefault(f => f.FieldId == fieldId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No field with this id.");
        public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select(f => f.FieldId).ToList();
        public bool IsValidFieldId(ScheduleFieldId fieldId) => Fields.Any(f => f.FieldId == fieldId);
        public void ClearFields() => Change(() => { Fields.Clear(); Filters.Clear(); Sorts.Clear(); });

        // ---- filters ----
        public int GetFilterCount() => Filters.Count;
        public ScheduleFilter GetFilter(int index) =>
            index >= 0 && index < Filters.Count ? Filters[index].Clone() : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public IList<ScheduleFilter> GetFilters() => Filters.Select(f => f.Clone()).ToList();
        public void AddFilter(ScheduleFilter filter)
        {
            if (filter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("filter");
            if (!IsValidFieldId(filter.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter's field is not in this schedule.");
            if (Filters.Count >= 8) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule holds at most 8 filters.");
            var copy = filter.Clone();
            Change(() => Filters.Add(copy));
        }
        public void RemoveFilter(int index) { GetFilter(index); Change(() => Filters.RemoveAt(index)); }

        // ---- sorting / grouping ----
        public int GetSortGroupFieldCount() => Sorts.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) =>
            index >= 0 && index < Sorts.Count ? Sorts[index].Clone() : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (sortGroupField == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sortGroupField");
            if (!IsValidFieldId(sortGroupField.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sort field is not in this schedule.");
            if (Sorts.Count >= 4) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule holds at most 4 sort/group fields.");
            var copy = sortGroupField.Clone();
            Change(() => Sorts.Add(copy));
        }
        public void RemoveSortGroupField(int index) { GetSortGroupField(index); Change(() => Sorts.RemoveAt(index)); }

        // ---- evaluation ----
        internal Parameter ParameterOf(Element e, ScheduleField f)
        {
            if (f.FieldType == ScheduleFieldType.ElementType) e = Doc.GetElement(e.GetTypeId());
            return e?.AllParameters().FirstOrDefault(p => p.Id == f.ParameterId);
        }
        internal static string Text(Parameter p) =>
            p == null || !p.HasValue ? "" : (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
        internal bool IsNumeric(ScheduleField f) =>
            Owner.ScheduledElements(false).Select(e => ParameterOf(e, f)).Any(p => p != null && (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer));

        internal bool Passes(Element e) => Filters.All(flt =>
        {
            var field = Fields.FirstOrDefault(f => f.FieldId == flt.FieldId);
            if (field == null) return true;
            var p = ParameterOf(e, field);
            string text = Text(p);
            switch (flt.FilterType)
            {
                case ScheduleFilterType.HasParameter: return p != null;
                case ScheduleFilterType.HasValue: return text.Length > 0;
                case ScheduleFilterType.HasNoValue: return text.Length == 0;
            }
            int cmp;
            var v = flt.Value;
            if (v is double d) cmp = (p?.AsDouble() ?? 0).CompareTo(d);
            else if (v is int i) cmp = (p?.StorageType == StorageType.Double ? (int)Math.Round(p.AsDouble()) : p?.AsInteger() ?? 0).CompareTo(i);
            else if (v is ElementId id) cmp = (p?.AsElementId() ?? ElementId.InvalidElementId) == id ? 0 : 1;
            else
            {
                string s = v as string ?? "";
                switch (flt.FilterType)
                {
                    case ScheduleFilterType.Contains: return text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
                    case ScheduleFilterType.NotContains: return text.IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0;
                    case ScheduleFilterType.BeginsWith: return text.StartsWith(s, StringComparison.OrdinalIgnoreCase);
                    case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(s, StringComparison.OrdinalIgnoreCase);
                    case ScheduleFilterType.EndsWith: return text.EndsWith(s, StringComparison.OrdinalIgnoreCase);
                    case ScheduleFilterType.NotEndsWith: return !text.EndsWith(s, StringComparison.OrdinalIgnoreCase);
                }
                cmp = string.Compare(text, s, StringComparison.OrdinalIgnoreCase);
            }
            switch (flt.FilterType)
            {
                case ScheduleFilterType.Equal: return cmp == 0;
                case ScheduleFilterType.NotEqual: return cmp != 0;
                case ScheduleFilterType.GreaterThan: return cmp > 0;
                case ScheduleFilterType.GreaterThanOrEqual: return cmp >= 0;
                case ScheduleFilterType.LessThan: return cmp < 0;
                case ScheduleFilterType.LessThanOrEqual: return cmp <= 0;
                default: return true;
            }
        });
    }

    public class ViewSchedule : View
    {
        internal ViewSchedule() { ViewType = ViewType.Schedule; }

        public ScheduleDefinition Definition { get; internal set; }
        /// <summary>
        /// Both are fixed to false here. Revit reports true for a title block revision schedule and
        /// a keynote legend.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;
        public bool IsInternalKeynoteSchedule => false;

        // categoryId InvalidElementId makes a multi-category schedule.
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            categoryId = categoryId ?? ElementId.InvalidElementId;
            string name = "Multi-Category Schedule";
            if (categoryId != ElementId.InvalidElementId)
            {
                var cat = Category.GetCategory(document, categoryId);
                if (cat == null || cat.CategoryType != CategoryType.Model)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a category that can be scheduled.");
                name = cat.Name + " Schedule";
            }
            var s = new ViewSchedule();
            s.Definition = new ScheduleDefinition(s, categoryId);
            document.Register(s);
            s.Name = NextName(document, ViewType.Schedule, name, false);
            return s;
        }

        internal override void CopyExtraTo(View copy) => ((ViewSchedule)copy).Definition = Definition.Clone((ViewSchedule)copy);

        // A schedule template also brings its fields, filters and sorting.
        public override void ApplyViewTemplateParameters(View viewTemplate)
        {
            base.ApplyViewTemplateParameters(viewTemplate);
            if (viewTemplate is ViewSchedule t && t.Definition != null)
                Definition.Change(() => Definition.CopyFrom(t.Definition));
        }

        // Model elements (not types) of the schedule's category; filtered when asked.
        internal IEnumerable<Element> ScheduledElements(bool filtered)
        {
            var cat = Definition.CategoryId;
            foreach (var e in Document.OfType<Element>())
            {
                if (e is ElementType || e is View || e.OwnerViewId != ElementId.InvalidElementId || e.Category == null) continue;
                if (cat == ElementId.InvalidElementId ? e.Category.CategoryType != CategoryType.Model : e.Category.Id != cat) continue;
                if (!filtered || Definition.Passes(e)) yield return e;
            }
        }
    }

    public partial class Document
    {
        readonly Dictionary<FamilyParamData, InternalDefinition> _familyDefinitions = new Dictionary<FamilyParamData, InternalDefinition>();

        // stand-in only: one definition per family parameter in this document, so all instances and types share the
        // parameter (schedules and filters see one field); a shared one is backed by the project's
        // SharedParameterElement for its GUID, as Revit adds it when the family loads.
        internal InternalDefinition FamilyDefinition(FamilyParamData p)
        {
            if (p.Guid.HasValue)
            {
                var spe = SharedParameterElement.Lookup(this, p.Guid.Value);
                if (spe == null)
                {
                    spe = Register(new SharedParameterElement { GuidValue = p.Guid.Value });
                    spe.Name = p.Name;
                }
                return spe.DefinitionValue ?? (spe.DefinitionValue = new InternalDefinition(p.Name, p.EffectiveType, BuiltInParameterGroup.PG_DATA, spe.Id) { SharedGuid = p.Guid });
            }
            if (!_familyDefinitions.TryGetValue(p, out var d))
                _familyDefinitions[p] = d = new InternalDefinition(p.Name, p.EffectiveType, BuiltInParameterGroup.PG_DATA);
            return d;
        }
    }
}
