// Stand-in for Autodesk Revit's RevitAPIUI.dll (Autodesk.Revit.UI.Selection): own code written from the add-in's callers.
// There is no mouse: picks come from the stand-in-only queue Selection.Picks that a host or a test fills.
// An empty queue means the user pressed Esc, and Revit then throws OperationCanceledException.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1 }

    [System.Flags]
    public enum ObjectSnapTypes
    {
        None = 0, Endpoints = 1, Midpoints = 2, Intersections = 16
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        readonly Document _doc;
        List<ElementId> _selected = new List<ElementId>();

        internal Selection(Document document) { _doc = document; }

        // stand-in only: what the "user" picks next: a Reference or an ElementId (PickObject), an XYZ (PickPoint),
        // or a list of References / ElementIds (PickObjects).
        public Queue<object> Picks { get; } = new Queue<object>();

        public ICollection<ElementId> GetElementIds() => _selected.Where(id => _doc.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            _selected = elementIds.Distinct().ToList();
        }

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, null);
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
            => Accept(ToReference(Next()), selectionFilter);

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            var next = Next();
            var items = next is IEnumerable list && !(next is string) ? list.Cast<object>() : new[] { next };
            return items.Select(o => Accept(ToReference(o), selectionFilter)).ToList();
        }

        public XYZ PickPoint(string statusPrompt) => PickPoint(ObjectSnapTypes.None, statusPrompt);
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
        {
            if (Next() is XYZ point) return point;
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The pick is not a point.");
        }

        object Next()
        {
            if (Picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return Picks.Dequeue();
        }

        Reference ToReference(object pick)
        {
            if (pick is Reference r) return r;
            if (pick is ElementId id && _doc.GetElement(id) is Element e) return new Reference(e);
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The pick is not an element of the document.");
        }

        // A filter that refuses the element leaves nothing to pick: the user can only press Esc.
        Reference Accept(Reference reference, ISelectionFilter filter)
        {
            if (filter != null && !filter.AllowElement(_doc.GetElement(reference.ElementId)))
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The filter does not allow this element.");
            return reference;
        }
    }
}
