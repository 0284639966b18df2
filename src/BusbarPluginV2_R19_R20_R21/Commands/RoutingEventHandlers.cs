using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// Starts "Draw Route": places a stub duct of the current combination's type and size, starts
    /// the route session on it and hands over to Revit's duct tool. The updaters capture what the
    /// user draws; the exit event completes the route and deletes the stub.
    /// </summary>
    public class DrawRouteHandler : IExternalEventHandler
    {
        public static DrawRouteHandler Instance { get; } = new DrawRouteHandler();
        public static ExternalEvent Event { get; set; }

        /// <summary>Length of the stub duct, in feet.</summary>
        private const double StubLength = 1.0;

        public void Execute(UIApplication app)
        {
            // A family editor or read-only document leaves no safe document to draw in.
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly) return;

            CombinationEntry combo = CombinationSession.LastSelected;
            if (combo == null)
            {
                try { ShowWarning("Select a busbar combination before drawing a route."); } catch { }
                return;
            }

            try
            {
                // A route still open or pending is completed first (App's RouteSession.OnBeforeReset):
                // Start would discard it. Draw Route is the retry that CompletionError asks for.
                if (RouteSession.IsActive && RouteSession.Document.IsValidObject && !RouteSession.FinalizeRoute(doc)) { ShowCompletionError(); return; }
                ElementId stubId = PlaceStub(doc, combo, uidoc.ActiveView);
                RouteSession.Start(doc, stubId, combo);
                RoutingModeManager.EnterRoutingMode();

                // "Create Similar" on the selected stub opens the duct tool with the stub's type
                // and size, so every duct the user draws belongs to the route.
                try
                {
                    uidoc.Selection.SetElementIds(new List<ElementId> { stubId });
                    app.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CreateSimilar));
                }
                catch { }
            }
            catch (Exception ex)
            {
                CrashLog.Write("DrawRouteHandler", ex.ToString());
                try { ShowError(ex); } catch { }
            }
        }

        /// <summary>
        /// The duct type is named after the product group (as the conversion creates it) and
        /// carries the combination's width and height.
        /// </summary>
        internal static ElementId PlaceStub(Document doc, CombinationEntry combo, View view)
        {
            string typeName = combo.ProductGroupName?.Trim();
            if (string.IsNullOrEmpty(typeName))
                throw new InvalidOperationException("The combination has no product group.");

            using (Transaction t = new Transaction(doc, "VELVEREN - Start Route"))
            {
                t.Start();
                List<DuctType> types = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().ToList();
                DuctType type = types.FirstOrDefault(dt => string.Equals(dt.Name, typeName, StringComparison.OrdinalIgnoreCase));
                if (type == null)
                {
                    DuctType baseType = types.FirstOrDefault(dt => dt.Shape == ConnectorProfileType.Rectangular)
                        ?? throw new InvalidOperationException("The project has no rectangular duct type to draw the route with.");
                    type = (DuctType)baseType.Duplicate(typeName);
                }
                if (type.Shape != ConnectorProfileType.Rectangular)
                    throw new InvalidOperationException("The duct type '" + typeName + "' is not rectangular.");

                ElementId systemTypeId = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).FirstElementId();
                Level level = (view as ViewPlan)?.GenLevel
                    ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => Math.Abs(l.Elevation)).FirstOrDefault()
                    ?? throw new InvalidOperationException("The project has no level to draw the route on.");

                XYZ start = new XYZ(0, 0, level.Elevation);
                Duct stub = Duct.Create(doc, systemTypeId, type.Id, level.Id, start, start + new XYZ(StubLength, 0, 0));

                // "400-120" in Width holds both sizes; a separate Height wins.
                string[] parts = (combo.Width ?? "").Split('-');
                double width = Millimetres(parts[0]);
                double height = Millimetres(!string.IsNullOrWhiteSpace(combo.Height) ? combo.Height.Split('-')[0] : parts.Length > 1 ? parts[1] : null);
                if (width > 0) stub.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.Set(width);
                if (height > 0) stub.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.Set(height);

                t.Commit();
                return stub.Id;
            }
        }

        private static double Millimetres(string text)
        {
            return ModularParameterRules.TryNumber(text, out double mm) && mm > 0
                ? UnitUtils.ConvertToInternalUnits(mm, DisplayUnitType.DUT_MILLIMETERS) : 0;
        }

        /// <summary>
        /// Tells the user why the route could not be completed; the session stays pending for a
        /// retry.
        /// </summary>
        public static void ShowCompletionError()
        {
            string reason = RouteSession.CompletionError ?? "The route could not be completed.";
            try { ShowWarning("The route was not completed.\n\n" + reason); } catch { }
        }

        // Dialogs stay in methods of their own; callers catch, so the work runs without WPF too.
        private static void ShowWarning(string message) => VELVERENDialog.ShowWarning(message, "Draw Route");

        private static void ShowError(Exception ex) =>
            VELVERENDialog.ShowErrorWithReport(ex, "The route could not be started.\n\n" + ex.Message, "Draw Route", "DrawRouteHandler.Execute", null, "BBP-RVT-003");

        public string GetName() => "VELVEREN - Draw Route";
    }

    /// <summary>
    /// Lets the user choose which open branch of an element the chain continues from.
    /// Automatic: the element is known (the one the selection anchored to). Manual: the user
    /// picks the element first ("Continue from").
    /// </summary>
    public class BusbarSwitchBranchHandler : IExternalEventHandler
    {
        public static BusbarSwitchBranchHandler Instance { get; } = new BusbarSwitchBranchHandler();
        public static ExternalEvent Event { get; set; }

        private ElementId _elementId;

        public static void RequestAutomaticSelection(Document doc, ElementId elementId)
        {
            Instance._elementId = elementId;
            Event?.Raise();
        }

        public static void RequestManualSelection()
        {
            Instance._elementId = null;
            Event?.Raise();
        }

        public void Execute(UIApplication app)
        {
            ElementId requested = _elementId;
            _elementId = null;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null || doc.IsFamilyDocument) return;

            try
            {
                Element element = requested != null
                    ? doc.GetElement(requested)
                    : doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new VELVERENElementSelectionFilter(),
                        "Select the VELVEREN busbar element to continue from"));
                if (element == null) return;

                Connector connector = BusbarProductPlaceHandler.SelectContinuationConnector(uidoc, element);
                if (connector == null) return;
                BusbarProductPlaceHandler.SetChain(doc, element, connector);
                BusbarProductPlaceHandler.HighlightActiveElement(doc, element);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { CrashLog.Write("BusbarSwitchBranchHandler", ex.ToString()); }
        }

        public string GetName() => "VELVEREN - Switch Branch";
    }

    /// <summary>
    /// Inserts the pane's selected module into an existing line: the user picks a module and
    /// clicks near the joint; the joint is opened, the new module is placed on it with the
    /// chained placement code, and the rest of the line is moved along to close it again.
    /// </summary>
    public class BusbarInsertModuleHandler : IExternalEventHandler
    {
        public static BusbarInsertModuleHandler Instance { get; } = new BusbarInsertModuleHandler();
        public static ExternalEvent Event { get; set; }

        public BusbarPluginProduct SelectedProduct { get; set; }
        public BusbarPluginProductsDockablePaneModulCodes SelectedModulCode { get; set; }
        public Dictionary<int, string> ParameterValues { get; set; } = new Dictionary<int, string>();

        public void Execute(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (SelectedProduct == null || doc == null || doc.IsFamilyDocument) return;

            BusbarProductPlaceHandler h = BusbarProductPlaceHandler.Instance;
            BusbarPluginProduct oldProduct = h.SelectedProduct;
            BusbarPluginProductsDockablePaneModulCodes oldModule = h.SelectedModulCode;
            Dictionary<int, string> oldValues = h.ParameterValues;
            try
            {
                h.SelectedProduct = SelectedProduct;
                h.SelectedModulCode = SelectedModulCode;
                h.ParameterValues = ParameterValues ?? new Dictionary<int, string>();
                FamilySymbol symbol = h.LoadOrGetSymbol(doc, false);
                if (symbol == null) return;

                Element host = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new BusbarModuleFilter(),
                    "Select the busbar module to insert after"));
                XYZ near = uidoc.Selection.PickPoint(ObjectSnapTypes.None, "Click near the joint to insert at");
                Insert(uidoc, doc, symbol, host, near);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                CrashLog.Write("BusbarInsertModuleHandler", ex.ToString());
                try { ShowError(ex); } catch { }
            }
            finally
            {
                h.SelectedProduct = oldProduct;
                h.SelectedModulCode = oldModule;
                h.ParameterValues = oldValues;
            }
        }

        internal static void Insert(UIDocument uidoc, Document doc, FamilySymbol symbol, Element host, XYZ near)
        {
            Connector joint = RevitHelper.GetConnectors(host).OrderBy(c => c.Origin.DistanceTo(near)).FirstOrDefault();
            if (joint == null) return;

            // The module that follows the joint, if any, and everything connected beyond it.
            Connector next = null;
            if (joint.IsConnected)
                foreach (Connector c in joint.AllRefs)
                    if (c.Owner.Id != host.Id && c.Owner is FamilyInstance) { next = c; break; }

            List<ElementId> downstream = new List<ElementId>();
            if (next != null)
            {
                using (Transaction t = new Transaction(doc, "VELVEREN Busbar - Open Joint"))
                {
                    t.Start();
                    joint.DisconnectFrom(next);
                    t.Commit();
                }
                downstream = RevitHelper.GetAllConnectedElements(next.Owner, false).Select(e => e.Id).ToList();
                if (!downstream.Contains(next.Owner.Id)) downstream.Add(next.Owner.Id);
            }

            // SetChain re-reads the line's counters, so the new module numbers on from the line's last.
            BusbarProductPlaceHandler.SetChain(doc, host, joint);
            BusbarProductPlaceHandler.Instance.PlaceContinue(uidoc, doc, symbol);
            Element inserted = BusbarProductPlaceHandler.LastPlacedElement;
            if (inserted == null || inserted.Id == host.Id) return;
            JoinLine(doc, host, inserted, next, downstream);
        }

        /// <summary>
        /// The placed module joins the host's line: the rest of the line (downstream of the opened
        /// joint <paramref name="next"/>) moves by the module's length, the joint is closed on the
        /// module's free end, the module takes the host's LineId and Line Name and the line is
        /// numbered again from its start.
        /// </summary>
        internal static void JoinLine(Document doc, Element host, Element inserted, Connector next, List<ElementId> downstream)
        {
            Connector free = next == null ? null : RevitHelper.GetOpenConnectors(inserted).OrderBy(c => c.Origin.DistanceTo(next.Origin)).FirstOrDefault();
            using (Transaction t = new Transaction(doc, "VELVEREN Busbar - Close Joint"))
            {
                t.Start();
                if (free != null)
                {
                    ElementTransformUtils.MoveElements(doc, downstream, free.Origin - next.Origin);
                    doc.Regenerate();
                    free.ConnectTo(next);
                }
                RevitHelper.SetParameterValue(inserted, BusbarParameter.LineId.ApiName(), host.Get(BusbarParameter.LineId)?.AsString());
                RevitHelper.SetParameterValue(inserted, BusbarParameter.LineName.ApiName(), host.Get(BusbarParameter.LineName)?.AsString());
                t.Commit();
            }
            BusbarProductPlaceHandler.RenumberEntireChain(doc, inserted as FamilyInstance);
        }

        private static void ShowError(Exception ex) =>
            VELVERENDialog.ShowErrorWithReport(ex, "The module could not be inserted.\n\n" + ex.Message, "Insert Module", "BusbarInsertModuleHandler.Execute", null, "BBP-RVT-003");

        public string GetName() => "VELVEREN - Insert Module";
    }

    /// <summary>
    /// Any of our busbar modules, connected or not (the open-connector filter would refuse a
    /// module inside a line). Whole elements only.
    /// </summary>
    internal class BusbarModuleFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            try { return elem is FamilyInstance && RevitHelper.IsElementOurs(elem); }
            catch { return false; }
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
