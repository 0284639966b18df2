// Stand-in for Autodesk Revit's RevitAPI.dll (FilteredElementCollector and element filters):
// own code written from the add-in's callers. Filters really test the document's elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted = false) { Inverted = inverted; }
        public bool Inverted { get; }
        internal abstract bool Test(Element e);
        public bool PassesFilter(Element e) => e != null && Test(e) != Inverted;
        public bool PassesFilter(Document doc, ElementId id) => PassesFilter(doc.GetElement(id));
        public bool IsValidObject => true;
        public void Dispose() { }
    }

    public abstract class ElementQuickFilter : ElementFilter { protected ElementQuickFilter(bool inverted = false) : base(inverted) { } }
    public abstract class ElementSlowFilter : ElementFilter { protected ElementSlowFilter(bool inverted = false) : base(inverted) { } }
    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> Filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { Filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() => Filters.ToList();
    }

    public class ElementClassFilter : ElementQuickFilter
    {
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted) { ElementClass = type; }
        public Type ElementClass { get; }
        internal override bool Test(Element e) => ElementClass.IsInstanceOfType(e);
    }

    public class ElementMulticlassFilter : ElementQuickFilter
    {
        readonly List<Type> _types;
        public ElementMulticlassFilter(IList<Type> types) : this(types, false) { }
        public ElementMulticlassFilter(IList<Type> types, bool inverted) : base(inverted) { _types = types.ToList(); }
        internal override bool Test(Element e) => _types.Any(t => t.IsInstanceOfType(e));
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { CategoryId = categoryId; }
        public ElementId CategoryId { get; }
        internal override bool Test(Element e) => e.CategoryValue != BuiltInCategory.INVALID && (int)e.CategoryValue == CategoryId.IntegerValue;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        readonly HashSet<int> _ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { _ids = new HashSet<int>(categories.Select(c => (int)c)); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted) { _ids = new HashSet<int>(categoryIds.Select(c => c.IntegerValue)); }
        public ICollection<BuiltInCategory> GetCategories() => _ids.Select(i => (BuiltInCategory)i).ToList();
        internal override bool Test(Element e) => e.CategoryValue != BuiltInCategory.INVALID && _ids.Contains((int)e.CategoryValue);
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() : base(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        internal override bool Test(Element e) => e is ElementType;
    }

    public class ElementOwnerViewFilter : ElementQuickFilter
    {
        readonly ElementId _view;
        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) : base(inverted) { _view = viewId; }
        internal override bool Test(Element e) => e.OwnerViewId == _view;
    }

    public class ElementLevelFilter : ElementQuickFilter
    {
        readonly ElementId _level;
        public ElementLevelFilter(ElementId levelId) : this(levelId, false) { }
        public ElementLevelFilter(ElementId levelId, bool inverted) : base(inverted) { _level = levelId; }
        internal override bool Test(Element e) => e.LevelId == _level;
    }

    public class FamilySymbolFilter : ElementQuickFilter
    {
        readonly ElementId _family;
        public FamilySymbolFilter(ElementId familyId) : base(false) { _family = familyId; }
        internal override bool Test(Element e) => e is FamilySymbol s && s.Family?.Id == _family;
    }

    public class FamilyInstanceFilter : ElementSlowFilter
    {
        readonly ElementId _symbol;
        public FamilyInstanceFilter(Document doc, ElementId familySymbolId) : base(false) { _symbol = familySymbolId; }
        internal override bool Test(Element e) => e is FamilyInstance fi && fi.TypeIdValue == _symbol;
    }

    public class ElementIdSetFilter : ElementQuickFilter
    {
        readonly HashSet<ElementId> _ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) : base(false) { _ids = new HashSet<ElementId>(ids); }
        internal override bool Test(Element e) => _ids.Contains(e.Id);
    }

    public class ExclusionFilter : ElementQuickFilter
    {
        readonly HashSet<ElementId> _ids;
        public ExclusionFilter(ICollection<ElementId> ids) : base(false) { _ids = new HashSet<ElementId>(ids); }
        internal override bool Test(Element e) => !_ids.Contains(e.Id);
    }

    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        readonly Outline _o; readonly double _tol;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { _o = outline; _tol = tolerance; }
        internal override bool Test(Element e)
        {
            var bb = e.get_BoundingBox(null);
            return bb != null && _o.Intersects(new Outline(bb.Min, bb.Max), _tol);
        }
    }

    public class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        readonly Outline _o; readonly double _tol;
        public BoundingBoxIsInsideFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIsInsideFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIsInsideFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { _o = outline; _tol = tolerance; }
        internal override bool Test(Element e)
        {
            var bb = e.get_BoundingBox(null);
            return bb != null && _o.Contains(bb.Min, _tol) && _o.Contains(bb.Max, _tol);
        }
    }

    public class BoundingBoxContainsPointFilter : ElementQuickFilter
    {
        readonly XYZ _p; readonly double _tol;
        public BoundingBoxContainsPointFilter(XYZ point) : this(point, 0, false) { }
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance, bool inverted) : base(inverted) { _p = point; _tol = tolerance; }
        internal override bool Test(Element e)
        {
            var bb = e.get_BoundingBox(null);
            return bb != null && new Outline(bb.Min, bb.Max).Contains(_p, _tol);
        }
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Test(Element e) => Filters.Any(f => f.PassesFilter(e));
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Test(Element e) => Filters.All(f => f.PassesFilter(e));
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        readonly Document _doc;
        IEnumerable<Element> _items;

        public FilteredElementCollector(Document document)
        {
            _doc = document;
            _items = document.Elements.Values.ToList();
        }
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _doc = document;
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            // the view decides: hidden/isolated elements, hidden categories, section box, its own annotations
            _items = document.Elements.Values.Where(e => !(e is ElementType) && !(e is View) && !e.IsHidden(view) && view.Shows(e)).ToList();
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _doc = document;
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The input element id set is empty.");
            var set = new HashSet<ElementId>(elementIds);
            _items = document.Elements.Values.Where(e => set.Contains(e.Id)).ToList();
        }

        FilteredElementCollector Where(Func<Element, bool> f) { _items = _items.Where(f).ToList(); return this; }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => WherePasses(new ElementCategoryFilter(categoryId));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => e.OwnerViewId == ElementId.InvalidElementId);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The input set of ElementIds is empty.");
            var set = new HashSet<ElementId>(ids); return Where(e => !set.Contains(e.Id));
        }
        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var ids = new HashSet<ElementId>(_items.Select(e => e.Id));
            _items = _items.Concat(other._items.Where(e => !ids.Contains(e.Id))).OrderBy(e => e.Id.IntegerValue).ToList();
            return this;
        }
        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            var ids = new HashSet<ElementId>(other._items.Select(e => e.Id)); return Where(e => ids.Contains(e.Id));
        }

        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public Element FirstElement() => _items.FirstOrDefault();
        public ElementId FirstElementId() => _items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
