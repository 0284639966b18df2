// Stand-in for Autodesk Revit's RevitAPI.dll (ViewSchedule, ScheduleDefinition, ScheduleField, SchedulableField,
// ScheduleFilter, ScheduleSortGroupField, TableData, TableSectionData): own code written from the add-in's callers.
// A schedule keeps its definition (fields in order, filters, sort/group fields, itemizing, grand totals) and
// computes its table from the document's elements of its category: the body's first row holds the column
// headings, then one row per element (itemized) or per group of equal sort/group values, then the grand total.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType
    {
        Instance = 0, ElementType = 1, Count = 2, ViewBased = 3, Formula = 4, Percentage = 5, Room = 6, FromRoom = 7, ToRoom = 8,
        ProjectInfo = 9, Material = 10, MaterialQuantity = 11, RevitLinkInstance = 12, RevitLinkType = 13, StructuralMaterial = 14, Space = 15
    }
    public enum ScheduleFilterType
    {
        Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5, Contains = 6, NotContains = 7,
        BeginsWith = 8, NotBeginsWith = 9, EndsWith = 10, NotEndsWith = 11, HasParameter = 12, HasValue = 13, HasNoValue = 14
    }
    public enum ScheduleFieldDisplayType { Standard = 0, Totals = 1, MinMax = 2, Max = 3, Min = 4 }
    public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public class ScheduleFieldId
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ScheduleFieldId InvalidScheduleFieldId => new ScheduleFieldId(-1);
        public override bool Equals(object obj) => obj is ScheduleFieldId o && o.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public class SchedulableField
    {
        internal string Label = "";
        public SchedulableField() { }
        public SchedulableField(ScheduleFieldType fieldType) { FieldType = fieldType; }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; } = ElementId.InvalidElementId;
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
        public int FieldIndex => Owner?.Fields.IndexOf(this) ?? -1;
        public string GetName() => FieldType == ScheduleFieldType.Count ? "Count" : Label;
        public SchedulableField GetSchedulableField() => new SchedulableField(FieldType, ParameterId) { Label = Label };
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
        public ScheduleFilter() { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _value = value ?? ""; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { _value = value; }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public bool IsStringValue => _value is string;
        public bool IsDoubleValue => _value is double;
        public bool IsIntegerValue => _value is int;
        public bool IsElementIdValue => _value is ElementId;
        public bool IsNullValue => _value == null;
        public string GetStringValue() => _value as string ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not a string.");
        public double GetDoubleValue() => _value is double d ? d : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not a double.");
        public int GetIntegerValue() => _value is int i ? i : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not an integer.");
        public ElementId GetElementIdValue() => _value as ElementId ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not an ElementId.");
        public void SetValue(string value) => _value = value ?? "";
        public void SetValue(double value) => _value = value;
        public void SetValue(int value) => _value = value;
        public void SetValue(ElementId value) => _value = value;
        public void SetNullValue() => _value = null;
        internal object Value => _value;
        internal ScheduleFilter Clone() => (ScheduleFilter)MemberwiseClone();
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField() { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowFooterTitle { get; set; }
        public bool ShowFooterCount { get; set; }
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
        bool _itemized = true, _headers = true, _title = true, _grandTotal, _grandTitle = true, _grandCount;
        string _grandTitleText = "Grand total";

        internal ScheduleDefinition(ViewSchedule owner, ElementId categoryId) { Owner = owner; CategoryId = categoryId; }

        public ElementId CategoryId { get; internal set; }
        public bool IsKeySchedule => false;
        public bool IsMaterialTakeoff => false;
        public bool IsItemized { get => _itemized; set => Change(() => _itemized = value); }
        public bool ShowHeaders { get => _headers; set => Change(() => _headers = value); }
        public bool ShowTitle { get => _title; set => Change(() => _title = value); }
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
            NextFieldId = Math.Max(NextFieldId, o.NextFieldId); _itemized = o._itemized; _headers = o._headers; _title = o._title;
            _grandTotal = o._grandTotal; _grandTitle = o._grandTitle; _grandCount = o._grandCount; _grandTitleText = o._grandTitleText;
        }

        Document Doc => Owner.Document;

        // ---- fields ----
        // Count, then every parameter that elements of the category (or their types) carry or that is bound to it.
        public IList<SchedulableField> GetSchedulableFields()
        {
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
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) => AddField(new SchedulableField(fieldType, parameterId));
        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(new SchedulableField(fieldType));

        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int index) =>
            index >= 0 && index < Fields.Count ? Fields[index] : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public ScheduleField GetField(ScheduleFieldId fieldId) =>
            Fields.FirstOrDefault(f => f.FieldId == fieldId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No field with this id.");
        public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select(f => f.FieldId).ToList();
        public ScheduleFieldId GetFieldId(int index) => GetField(index).FieldId;
        public bool IsValidFieldId(ScheduleFieldId fieldId) => Fields.Any(f => f.FieldId == fieldId);
        public void RemoveField(ScheduleFieldId fieldId)
        {
            var f = GetField(fieldId);
            Change(() => { Fields.Remove(f); Filters.RemoveAll(x => x.FieldId == fieldId); Sorts.RemoveAll(x => x.FieldId == fieldId); });
        }
        public void RemoveField(int index) => RemoveField(GetField(index).FieldId);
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
        public void ClearFilters() => Change(() => Filters.Clear());

        // ---- sorting / grouping ----
        public int GetSortGroupFieldCount() => Sorts.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) =>
            index >= 0 && index < Sorts.Count ? Sorts[index].Clone() : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        public IList<ScheduleSortGroupField> GetSortGroupFields() => Sorts.Select(s => s.Clone()).ToList();
        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (sortGroupField == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sortGroupField");
            if (!IsValidFieldId(sortGroupField.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sort field is not in this schedule.");
            if (Sorts.Count >= 4) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule holds at most 4 sort/group fields.");
            var copy = sortGroupField.Clone();
            Change(() => Sorts.Add(copy));
        }
        public void RemoveSortGroupField(int index) { GetSortGroupField(index); Change(() => Sorts.RemoveAt(index)); }
        public void ClearSortGroupFields() => Change(() => Sorts.Clear());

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

        // Compares two cell texts as numbers when both are numbers, else as text.
        internal static int CompareCells(string a, string b)
        {
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return x.CompareTo(y);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ViewSchedule : View
    {
        internal ViewSchedule() { ViewType = ViewType.Schedule; }

        public ScheduleDefinition Definition { get; internal set; }
        public bool IsTitleblockRevisionSchedule => false;
        public bool IsInternalKeynoteSchedule => false;
        public bool IsHeaderFrozen { get; set; }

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

        // ---- the table ----
        public TableData GetTableData() => new TableData(this);
        public string GetCellText(SectionType sectionType, int row, int column) => GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        internal List<List<string>> BodyRows()
        {
            var def = Definition;
            var shown = def.Fields.Where(f => !f.IsHidden).ToList();
            var rows = new List<List<string>>();
            if (def.ShowHeaders) rows.Add(shown.Select(f => f.ColumnHeading).ToList());

            var elements = ScheduledElements(true).ToList();
            var sorts = def.Sorts.Select(s => (s, def.Fields.FirstOrDefault(f => f.FieldId == s.FieldId))).Where(x => x.Item2 != null).ToList();
            Func<Element, ScheduleField, string> cell = (e, f) => f.FieldType == ScheduleFieldType.Count ? "1" : ScheduleDefinition.Text(def.ParameterOf(e, f));
            elements.Sort((a, b) =>
            {
                foreach (var (s, f) in sorts)
                {
                    int c = ScheduleDefinition.CompareCells(cell(a, f), cell(b, f));
                    if (c != 0) return s.SortOrder == ScheduleSortOrder.Descending ? -c : c;
                }
                return a.Id.IntegerValue.CompareTo(b.Id.IntegerValue);
            });

            // Not itemized: elements with equal sort/group values share one row.
            var groups = new List<List<Element>>();
            foreach (var e in elements)
            {
                var last = groups.LastOrDefault();
                if (!def.IsItemized && last != null && sorts.All(x => string.Equals(cell(last[0], x.Item2), cell(e, x.Item2), StringComparison.OrdinalIgnoreCase)))
                    last.Add(e);
                else groups.Add(new List<Element> { e });
            }
            foreach (var g in groups)
                rows.Add(shown.Select(f => GroupCell(g, f, cell)).ToList());

            if (def.ShowGrandTotal)
            {
                var total = shown.Select(f => f.DisplayType == ScheduleFieldDisplayType.Totals ? GroupCell(elements, f, cell, true) : "").ToList();
                string title = (def.ShowGrandTotalTitle ? def.GrandTotalTitle : "") + (def.ShowGrandTotalCount ? (def.ShowGrandTotalTitle ? ": " : "") + elements.Count : "");
                if (total.Count > 0 && title.Length > 0) total[0] = total[0].Length == 0 ? title : title + " " + total[0];
                rows.Add(total);
            }
            return rows;
        }

        string GroupCell(List<Element> g, ScheduleField f, Func<Element, ScheduleField, string> cell, bool total = false)
        {
            if (f.FieldType == ScheduleFieldType.Count) return g.Count.ToString(CultureInfo.InvariantCulture);
            if (g.Count == 1 && !total) return cell(g[0], f);
            if (f.DisplayType == ScheduleFieldDisplayType.Totals)
            {
                var ps = g.Select(e => Definition.ParameterOf(e, f)).Where(p => p != null && p.HasValue).ToList();
                if (ps.Count > 0 && ps.All(p => p.StorageType == StorageType.Double))
                    return Parameter.UnitFormat(ps.Sum(p => p.AsDouble()), ps[0].Definition.ParameterType);
                if (ps.Count > 0 && ps.All(p => p.StorageType == StorageType.Integer))
                    return ps.Sum(p => p.AsInteger()).ToString(CultureInfo.InvariantCulture);
            }
            if (total) return "";
            var values = g.Select(e => cell(e, f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return values.Count == 1 ? values[0] : "";
        }
    }

    public class TableData
    {
        readonly TableSectionData _header, _body, _empty;
        internal TableData(ViewSchedule s)
        {
            var body = s.BodyRows();
            int cols = s.Definition.Fields.Count(f => !f.IsHidden);
            _body = new TableSectionData(body, cols);
            _header = new TableSectionData(s.Definition.ShowTitle ? new List<List<string>> { new List<string> { s.Name } } : new List<List<string>>(), Math.Max(1, cols));
            _empty = new TableSectionData(new List<List<string>>(), cols);
        }
        public int NumberOfSections => 4;
        public TableSectionData GetSectionData(SectionType sectionType) =>
            sectionType == SectionType.Body ? _body : sectionType == SectionType.Header ? _header : _empty;
        public TableSectionData GetSectionData(int section) => GetSectionData((SectionType)section);
    }

    public class TableSectionData
    {
        readonly List<List<string>> _rows;
        internal TableSectionData(List<List<string>> rows, int columns) { _rows = rows; NumberOfColumns = columns; }
        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns { get; }
        public int FirstRowNumber => 0;
        public int LastRowNumber => _rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
        public bool HideSection => _rows.Count == 0;
        public string GetCellText(int nRow, int nCol)
        {
            if (nRow < 0 || nRow >= _rows.Count || nCol < 0 || nCol >= NumberOfColumns) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("nRow");
            var r = _rows[nRow];
            return nCol < r.Count ? r[nCol] ?? "" : "";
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
