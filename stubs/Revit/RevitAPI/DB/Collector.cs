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
        /// <summary>
        /// Empty here; in Revit, Dispose releases the filter's native object.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class ElementQuickFilter : ElementFilter { protected ElementQuickFilter(bool inverted = false) : base(inverted) { } }
    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> Filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { Filters = filters.ToList(); }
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
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { CategoryId = categoryId; }
        public ElementId CategoryId { get; }
        internal override bool Test(Element e) => e.CategoryValue != BuiltInCategory.INVALID && (int)e.CategoryValue == CategoryId.IntegerValue;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        readonly HashSet<int> _ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { _ids = new HashSet<int>(categories.Select(c => (int)c)); }
        internal override bool Test(Element e) => e.CategoryValue != BuiltInCategory.INVALID && _ids.Contains((int)e.CategoryValue);
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        internal override bool Test(Element e) => Filters.Any(f => f.PassesFilter(e));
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
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);

        /// <summary>
        /// The results here, and the enumerator below, work on a collector that has no filter
        /// applied and return every element it started with. Revit throws an
        /// InvalidOperationException when an unfiltered collector is read.
        /// </summary>
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public Element FirstElement() => _items.FirstOrDefault();
        public ElementId FirstElementId() => _items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
