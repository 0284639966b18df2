// Stand-in for Autodesk Revit's RevitAPIUI.dll (UIDocument, UIView): own code written from the add-in's callers.
// The stand-in has no graphics: views "open" when they become active, zooms are remembered, refreshes do nothing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        // Per-document UI state, shared by every UIDocument made for the same document (as in Revit).
        internal sealed class State
        {
            internal Selection.Selection Selection;
            internal readonly List<ElementId> OpenViews = new List<ElementId>();
            internal readonly Dictionary<int, UIView> UIViews = new Dictionary<int, UIView>();
            internal readonly List<ElementType> PlacementRequests = new List<ElementType>();
        }
        static readonly ConditionalWeakTable<Document, State> States = new ConditionalWeakTable<Document, State>();

        public UIDocument(Document document)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            Document = document;
        }

        public Document Document { get; }
        internal UIApplication App;
        public UIApplication Application => App ?? (App = new UIApplication(Document.Application));

        internal State UiState => States.GetValue(Document, d => new State());

        public Selection.Selection Selection => UiState.Selection ?? (UiState.Selection = new Selection.Selection(Document));

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
                if (value.Document != Document) throw new Autodesk.Revit.Exceptions.ArgumentException("The view does not belong to this document.");
                Document.ActiveView = value;
                if (!UiState.OpenViews.Contains(value.Id)) UiState.OpenViews.Add(value.Id);
            }
        }

        // The active view unless it is a schedule (not a graphical view in Revit).
        public View ActiveGraphicalView => Document.ActiveView is ViewSchedule ? null : Document.ActiveView;

        // One UIView per open view: the active view and every view made active since.
        public IList<UIView> GetOpenUIViews()
        {
            var active = Document.ActiveView;
            if (active != null && !UiState.OpenViews.Contains(active.Id)) UiState.OpenViews.Add(active.Id);
            UiState.OpenViews.RemoveAll(id => Document.GetElement(id) == null);
            return UiState.OpenViews.Select(id =>
            {
                if (!UiState.UIViews.TryGetValue(id.IntegerValue, out var v)) UiState.UIViews[id.IntegerValue] = v = new UIView(id);
                return v;
            }).ToList();
        }

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0 || elementIds.All(id => Document.GetElement(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("None of the elements can be shown.");
        }

        public void RefreshActiveView() { }
        public void UpdateAllOpenViews() { }

        public void PostRequestForElementTypePlacement(ElementType elementType)
        {
            if (elementType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementType");
            UiState.PlacementRequests.Add(elementType);
        }

        // stand-in only: types posted for placement, oldest first.
        public IReadOnlyList<ElementType> PlacementRequests => UiState.PlacementRequests;
    }

    public class UIView
    {
        IList<XYZ> _corners;
        internal UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            if (viewCorner1 == null || viewCorner2 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("viewCorner");
            _corners = new List<XYZ> { viewCorner1, viewCorner2 };
        }

        public void ZoomToFit() { _corners = null; }

        // The last rectangle zoomed to; null after ZoomToFit (the stand-in has no extents to report).
        public IList<XYZ> GetZoomCorners() => _corners;
    }
}
