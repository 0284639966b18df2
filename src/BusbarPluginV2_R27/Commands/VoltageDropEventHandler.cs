using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R27.Managers;
using BusbarPluginV2_R27.Services;
using BusbarPluginV2_R27.UI;

namespace BusbarPluginV2_R27.Commands
{
    /// <summary>
    /// External-event handler dispatched from the modeless Voltage Drop form's buttons.
    /// Three operations:
    ///   • SelectLine  (Select Line button)   → pick a bus-bar element, walk the connector
    ///     graph, populate the form's table with one row per element found.
    ///   • SelectInView (table row click) → select the corresponding element in the
    ///     active Revit view so the user can see it on-screen.
    ///   • Calculate   (Calculate All button) → build power+cosφ maps from the form state,
    ///     write per-element voltages back to the model inside a Revit transaction and
    ///     show a summary.
    /// </summary>
    public class VoltageDropEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// One shared instance. The form sets PendingOp, plus PendingSelectId for SelectInView, and
        /// then raises Event.
        /// </summary>
        public static VoltageDropEventHandler Instance { get; } = new VoltageDropEventHandler();
        public static ExternalEvent?           Event          { get; set; }
        public static Op                       PendingOp      { get; set; } = Op.None;

        /// <summary>
        /// Element id the form wants selected in the active view. Read by
        /// HandleSelectInView.
        /// </summary>
        public static ElementId?               PendingSelectId { get; set; }

        /// <summary>Form window — held so the handler can dispatch results back to the dialog.</summary>
        public static VoltageDropForm?         ActiveForm     { get; set; }

        public enum Op
        {
            None,
            SelectLine,
            SelectInView,
            Calculate
        }

        // -------------------- IExternalEventHandler ---------------------------

        public void Execute(UIApplication app)
        {
            // Read and cleared before dispatch, so each raise runs at most one operation and a
            // raise with no new op does nothing. Only one op is held: setting another before
            // Execute runs replaces the first.
            var op = PendingOp;
            PendingOp = Op.None;

            switch (op)
            {
                case Op.SelectLine:
                    HandleSelectLine(app);
                    break;

                case Op.SelectInView:
                    HandleSelectInView(app);
                    break;

                case Op.Calculate:
                    HandleCalculate(app);
                    break;
            }
        }

        public string GetName() => "VELVEREN Voltage Drop Event";

        // -------------------- Operations --------------------------------------

        private static void HandleSelectLine(UIApplication app)
        {
            // Without an open form there is nowhere to show rows, so no pick is started.
            if (ActiveForm == null) return;

            var uidoc = app?.ActiveUIDocument;
            var doc   = uidoc?.Document;
            if (uidoc == null || doc == null) return;

            Reference pick;
            try
            {
                // Blocks until the user picks or cancels, and the filter admits only busbar
                // elements.
                pick = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new BusbarOnlyFilter(),
                    "Voltage Drop: pick any element on the busbar line.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return;                                 // user pressed Esc — nothing to do
            }
            catch
            {
                // Any other pick failure also leaves the form's table unchanged.
                return;
            }

            var pickedElement = doc.GetElement(pick);
            if (pickedElement == null) return;

            // Build the ordered element list using the manager's BFS walker.
            var lineElements = VoltageDropManager.GetLineElementsInBfsOrder(pickedElement);

            // Convert into the form's DTO list. Family name comes from a safe
            // cascade; existing power/cosPhi parameters pre-fill the "Existing"
            // columns so the user sees what's already in the model.
            var rows = new List<VoltageDropForm.LineRowData>();
            foreach (var el in lineElements)
            {
                if (el?.Id == null) continue;

                // Stays null for elements that are not family instances or whose symbol cannot be
                // read, and then shows as "(unnamed family)".
                string familyName = null!;
                try { familyName = (el as FamilyInstance)?.Symbol?.FamilyName; }
                catch { /* fall through */ }

                // A missing or non-double parameter reads as 0, the same as a stored zero.
                double existingPower = ReadDouble(el, "EL_LoadPower");
                double existingCos   = ReadDouble(el, "EL_LoadCosPhi");

                rows.Add(new VoltageDropForm.LineRowData
                {
                    ElementId        = el.Id,
                    FamilyName       = familyName ?? "(unnamed family)",
                    ExistingPowerKw  = existingPower,
                    ExistingCosPhi   = existingCos
                });
            }

            // The picked element, not the first element of the walk, is handed to the form as the
            // seed.
            var seedId = pickedElement.Id;
            TryDispatch(() => ActiveForm.LoadLineElements(seedId, rows));
        }

        private static void HandleSelectInView(UIApplication app)
        {
            // Cleared on read so a later raise cannot reselect a stale id.
            var id = PendingSelectId;
            PendingSelectId = null;
            if (id == null) return;

            var uidoc = app?.ActiveUIDocument;
            if (uidoc == null) return;

            try
            {
                uidoc.Selection.SetElementIds(new List<ElementId> { id });
            }
            catch
            {
                // selection refusal — non-fatal
            }
        }

        private static void HandleCalculate(UIApplication app)
        {
            if (ActiveForm == null) return;

            var uidoc = app?.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (uidoc == null || doc == null) return;

            VoltageDropForm.CalcInput? input = null;
            // Form state is read on the form's thread. If the dispatch fails, input stays null and
            // the calculation stops without a message.
            TryDispatch(() => input = ActiveForm.SnapshotInput());

            if (input == null || input.SeedElementId == null) return;

            if (input.TapOffs == null || input.TapOffs.Count == 0)
            {
                TryDispatch(() => VELVERENDialog.ShowWarning(
                    "Add load power to at least one row before calculating.",
                    "Voltage Drop"));
                return;
            }

            if (input.SourceVoltageV <= 0)
            {
                TryDispatch(() => VELVERENDialog.ShowWarning(
                    "Source voltage must be a positive number.",
                    "Voltage Drop"));
                return;
            }

            var seedElement = doc.GetElement(input.SeedElementId);
            if (seedElement == null)
            {
                TryDispatch(() => VELVERENDialog.ShowWarning(
                    "The line's seed element is no longer in the project. Re-select the line and try again.",
                    "Voltage Drop"));
                return;
            }

            // Convert each tap-off's kW + cosφ → amps using the source voltage as
            // approximation.
            var powerMapA = new Dictionary<long, double>();
            foreach (var s in input.TapOffs)
            {
                if (s.PowerKw <= 0) continue;
                // A cosφ of zero or less falls back to 0.95. For example, 10 kW at 400 V and 0.95
                // gives 10000 / (1.732 × 400 × 0.95) ≈ 15.19 A.
                double cos = s.CosPhi > 0 ? s.CosPhi : 0.95;
                double amps = (s.PowerKw * 1000.0) / (System.Math.Sqrt(3.0) * input.SourceVoltageV * cos);
                // Keyed by the id number; if two rows share an element, the later row wins.
                powerMapA[s.ElementId.Value] = amps;
            }

            // The manager gets a fixed 0.95 power factor; row cosφ values act only through the
            // amps computed above.
            var result = VoltageDropManager.Calculate(
                document:                 doc,
                seedElement:              seedElement,
                sourceVoltageV:           input.SourceVoltageV,
                perElementLoadAmps:       powerMapA,
                powerFactor:              0.95,
                specificResistanceOhmMm2: 0.31);            // Cu default

            if (!result.Success)
            {
                TryDispatch(() => VELVERENDialog.ShowWarning(
                    string.IsNullOrEmpty(result.Error) ? "The calculation could not be completed." : result.Error,
                    "Voltage Drop"));
                return;
            }

            // Make sure the voltage-drop parameters are bound to the bus bar
            // category so we can read AND write them on the elements.
            SharedParameterService.EnsureVoltageDropParametersBound(app!, doc);

            WriteValuesToElements(doc, result, input.TapOffs);

            TryDispatch(() => ShowSummary(result));
        }

        // -------------------- Helpers -----------------------------------------

        /// <summary>
        /// Writes a voltage drop calculation result back to each element's parameters
        /// inside a Revit transaction. Called from the calc External Event handler.
        /// If anything goes wrong mid-write the transaction is rolled back.
        /// </summary>
        private static void WriteValuesToElements(
            Document doc,
            VoltageDropManager.CalculationResult result,
            IList<VoltageDropForm.TapOffSnapshot> tapOffs)
        {
            if (doc == null || result == null || result.Rows == null) return;

            // Lookup tap-off kW + cos φ by element id for the EL_LoadPower /
            // EL_LoadCosPhi write-back. Built fresh per call so repeated calcs
            // don't accumulate stale state.
            var tapOffByElementId = (tapOffs ?? new List<VoltageDropForm.TapOffSnapshot>())
                .Where(t => t?.ElementId != null && t.PowerKw > 0)
                .GroupBy(t => t.ElementId.Value)
                .ToDictionary(g => g.Key, g => g.First());

            // All values go into one transaction and are committed or rolled back together.
            using var tx = new Transaction(doc, "VELVEREN - Voltage Drop Values");
            tx.Start();

            try
            {
                foreach (var row in result.Rows)
                {
                    if (row?.Id == null) continue;
                    var e = doc.GetElement(row.Id);
                    if (e == null) continue;

                    // TrySetDouble skips missing, read-only or non-double parameters and swallows
                    // failed sets, so one bad parameter never rolls back the rest.
                    TrySetDouble(e, "EL_InputVoltage",    row.InputVoltageV);
                    TrySetDouble(e, "EL_OutputVoltage",   row.EndVoltageV);
                    TrySetDouble(e, "EL_DroppedVoltage",  row.DropV);

                    // Load power and cosφ are written back only for rows with positive power.
                    if (tapOffByElementId.TryGetValue(row.Id.Value, out var tap))
                    {
                        TrySetDouble(e, "EL_LoadPower",  tap.PowerKw);
                        TrySetDouble(e, "EL_LoadCosPhi", tap.CosPhi);
                    }
                }

                tx.Commit();
            }
            catch
            {
                // A rollback shows no message, and the summary dialog still follows.
                if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                    tx.RollBack();
            }
        }

        private static void ShowSummary(VoltageDropManager.CalculationResult r)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(r.LineName))
            {
                sb.AppendLine("Line: " + r.LineName);
                sb.AppendLine();
            }
            sb.AppendLine($"Source voltage    : {r.SourceVoltageV:0.##} V");
            sb.AppendLine($"Worst end voltage : {r.EndVoltageV:0.##} V");
            sb.AppendLine($"Total drop        : {r.TotalDropV:0.###} V   ({r.TotalDropPercent:0.##} %)");
            sb.AppendLine();
            sb.AppendLine($"Total line length : {r.TotalLineLengthM:0.##} m");
            sb.AppendLine($"Elements          : {r.ElementCount}");
            if (r.HasComplexTopology)
            {
                sb.AppendLine();
                sb.AppendLine("Note: the line contains a T-module branch. Each branch's voltage is " +
                              "computed independently from the tap junction; \"Worst end voltage\" " +
                              "is the lowest across all branches.");
            }

            string title = "Voltage Drop";
            // Above 5 % the summary opens as a warning; for example, a 22 V drop on a 400 V source
            // is 5.5 %.
            if (r.TotalDropPercent > 5.0)
                VELVERENDialog.ShowWarning(sb.ToString(), title + " — High");
            else
                VELVERENDialog.ShowSuccess(sb.ToString(), title);
        }

        private static double ReadDouble(Element e, string paramName)
        {
            try
            {
                var p = e.LookupParameter(paramName);
                if (p == null) return 0.0;
                if (p.StorageType == StorageType.Double) return p.AsDouble();
            }
            catch { }
            return 0.0;
        }

        private static void TrySetDouble(Element element, string paramName, double value)
        {
            try
            {
                var p = element.LookupParameter(paramName);
                if (p == null || p.IsReadOnly) return;
                if (p.StorageType == StorageType.Double) p.Set(value);
            }
            catch { }
        }

        /// <summary>
        /// Marshal a UI thread action onto the active form's dispatcher. Used by
        /// the calc handler to surface dialogs from the ExternalEvent thread
        /// (Revit's main thread) safely.
        /// </summary>
        private static void TryDispatch(Action a)
        {
            // Invoke runs synchronously, so a value assigned inside the action is set when this
            // returns. With no form nothing runs, and any exception is swallowed.
            try { ActiveForm?.Dispatcher.Invoke(a); }
            catch { }
        }

        // -------------------- Selection filter ---------------------------------

        /// <summary>
        /// Selection filter accepting only the plugin's bus-bar elements
        /// (uses RevitHelper.IsElementOurs).
        /// </summary>
        private class BusbarOnlyFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                try { return BusbarPluginV2_R27.Helpers.RevitHelper.IsElementOurs(elem); }
                catch { return false; }
            }

            /// <summary>
            /// Reference picks are always refused.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
