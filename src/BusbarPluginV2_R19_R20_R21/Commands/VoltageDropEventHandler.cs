using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>External Event handler for Voltage Drop. Runs on the Revit UI thread —
    /// the only thread where Document modifications and selection APIs are allowed.</summary>
    public class VoltageDropEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// There is a single shared handler, so all static pending state is shared across forms.
        /// </summary>
        public static VoltageDropEventHandler Instance { get; } = new VoltageDropEventHandler();

        public static ExternalEvent Event { get; set; }

        /// <summary>The op the next Raise will dispatch. Set by the form's handlers before
        /// Raise; the Execute method switches on this.</summary>
        public static Op PendingOp { get; set; } = Op.None;

        /// <summary>Element to select before a SelectInView dispatch. Set before Raise.</summary>
        public static ElementId PendingSelectId { get; set; }

        /// <summary>The currently-open form (used to push data into form controls).</summary>
        public static VoltageDropForm ActiveForm { get; set; }

        public enum Op
        {
            None = 0,
            SelectLine,
            SelectInView,
            Calculate
        }

        // ============== External Event flow ==============

        public void Execute(UIApplication app)
        {
            // Clear the pending op before dispatching so a later Raise never re-runs it. The op is
            // already cleared even if the handler throws.
            var op = PendingOp;
            PendingOp = Op.None;

            switch (op)
            {
                case Op.SelectLine:      HandleSelectLine(app);     break;
                case Op.SelectInView:    HandleSelectInView(app);   break;
                case Op.Calculate:       HandleCalculate(app);      break;
                default:                 return;
            }
        }

        public string GetName() => "VELVEREN Voltage Drop Event";

        // ============== Op: SelectLine — picks an element, discovers the chain ==============

        private static void HandleSelectLine(UIApplication app)
        {
            if (ActiveForm == null) return;

            UIDocument uidoc = app?.ActiveUIDocument;
            Document    doc   = uidoc?.Document;
            if (uidoc == null || doc == null) return;

            Reference pickRef;
            try
            {
                pickRef = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new BusbarOnlyFilter(),
                    "Voltage Drop: pick any element on the busbar line.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            catch { return; }

            Element seed = doc.GetElement(pickRef);
            if (seed == null) return;

            List<Element> chain = VoltageDropManager.GetLineElementsInBfsOrder(seed);

            // Build the row list for the form, carrying any load values already stored
            // on the elements.
            var rows = new List<VoltageDropForm.LineRowData>();
            foreach (Element el in chain)
            {
                // Chain entries that are null or have no Id produce no row.
                if (el?.Id == null) continue;

                string familyName = null;
                try { familyName = (el as FamilyInstance)?.Symbol?.FamilyName; }
                catch { /* ignore */ }

                double existingP   = ReadDouble(el, "EL_LoadPower");
                double existingCos = ReadDouble(el, "EL_LoadCosPhi");

                rows.Add(new VoltageDropForm.LineRowData
                {
                    ElementId        = el.Id,
                    FamilyName       = familyName ?? "(unnamed family)",
                    ExistingPowerKw  = existingP,
                    ExistingCosPhi   = existingCos
                });
            }

            // Marshal the form update back to the UI thread (we're already on it via
            // External Event, but routing through Dispatcher keeps the pattern consistent
            // with the other commands and is safe).
            ElementId seedId = seed.Id;
            TryDispatch(() => ActiveForm.LoadLineElements(seedId, rows));
        }

        // ============== Op: SelectInView — ⊙ button ==============

        private static void HandleSelectInView(UIApplication app)
        {
            ElementId id = PendingSelectId;
            // Consume the id so it is used for one dispatch only.
            PendingSelectId = null;
            if (id == null) return;

            UIDocument uidoc = app?.ActiveUIDocument;
            if (uidoc == null) return;

            try { uidoc.Selection.SetElementIds(new List<ElementId> { id }); }
            catch { /* swallow — user feedback already comes from form */ }
        }

        // ============== Op: Calculate ==============

        private static void HandleCalculate(UIApplication app)
        {
            if (ActiveForm == null) return;

            UIDocument uidoc = app?.ActiveUIDocument;
            Document    doc   = uidoc?.Document;
            if (uidoc == null || doc == null) return;

            // Snapshot the form inputs through the form's dispatcher. If the form is gone,
            // the snapshot stays null and nothing happens.
            VoltageDropForm.CalcInput input = null;
            // Dispatcher.Invoke is synchronous, so input is assigned before the null check below
            // reads it.
            TryDispatch(() => { input = ActiveForm.SnapshotInput(); });

            // If the form has closed, ActiveForm is null, TryDispatch does nothing and input stays
            // null.
            if (input == null || input.SeedElementId == null) return;

            // Validate before changing the Revit DB.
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

            // The seed may have been deleted between picking the line and pressing Calculate.
            Element seed = doc.GetElement(input.SeedElementId);
            if (seed == null)
            {
                TryDispatch(() => VELVERENDialog.ShowWarning(
                    "The line's seed element is no longer in the project. Re-select the line and try again.",
                    "Voltage Drop"));
                return;
            }

            // Per-tap-off current from power, source voltage and cos φ.
            var currentByElementId = new Dictionary<long, double>();
            foreach (var t in input.TapOffs)
            {
                // Rows without positive power get no current entry and count as unloaded.
                if (t.PowerKw <= 0) continue;
                // A cos φ of zero or below falls back to 0.95, so the divisor is never zero or
                // negative.
                double pf = t.CosPhi > 0 ? t.CosPhi : 0.95;
                // Three-phase current I = P / (√3 · U · cos φ). For example, 10 kW at 400 V and
                // cos φ 0.95 gives 10000 / (1.732 · 400 · 0.95) ≈ 15.19 A.
                double i  = (t.PowerKw * 1000.0) / (Math.Sqrt(3.0) * input.SourceVoltageV * pf);
                // If an element appears twice, the last snapshot's current wins here.
                currentByElementId[t.ElementId.IntegerValue] = i;
            }

            // Defaults: cos φ = 0.95, R = 0.31 Ω/km.
            VoltageDropManager.CalculationResult result =
                VoltageDropManager.Calculate(doc, seed,
                                             input.SourceVoltageV,
                                             currentByElementId,
                                             0.95,
                                             0.31);

            // On failure nothing has been written to the document yet.
            if (!result.Success)
            {
                TryDispatch(() => VELVERENDialog.ShowWarning(
                    string.IsNullOrEmpty(result.Error) ? "The calculation could not be completed." : result.Error,
                    "Voltage Drop"));
                return;
            }

            // Bind the parameters before the write transaction opens. Any parameter still missing
            // on an element is silently skipped by TrySetDouble.
            SharedParameterService.EnsureVoltageDropParametersBound(app, doc);

            // Write per-element results + the user's power/cosφ fields.
            WriteValuesToElements(doc, result, input.TapOffs);

            TryDispatch(() => ShowSummary(result));
        }

        private static void WriteValuesToElements(Document doc,
                                                  VoltageDropManager.CalculationResult result,
                                                  IList<VoltageDropForm.TapOffSnapshot> tapOffs)
        {
            if (doc == null || result == null || result.Rows == null) return;

            // Map element id → the corresponding user-entered tap-off, so we can
            // write EL_LoadPower / EL_LoadCosPhi only on the tap-off elements with a load.
            Dictionary<long, VoltageDropForm.TapOffSnapshot> tapByElementId =
                (tapOffs ?? new List<VoltageDropForm.TapOffSnapshot>())
                    .Where(t => t?.ElementId != null && t.PowerKw > 0)
                    .GroupBy(t => (long)t.ElementId.IntegerValue)
                    .ToDictionary(g => g.Key, g => g.First());

            // All element writes share one transaction, so an exception rolls back every element's
            // values together.
            using (Transaction tx = new Transaction(doc, "VELVEREN - Voltage Drop Values"))
            {
                tx.Start();
                try
                {
                    foreach (var row in result.Rows)
                    {
                        if (row?.Id == null) continue;
                        Element el = doc.GetElement(row.Id);
                        if (el == null) continue;

                        TrySetDouble(el, "EL_InputVoltage",   row.InputVoltageV);
                        TrySetDouble(el, "EL_OutputVoltage",  row.EndVoltageV);
                        TrySetDouble(el, "EL_DroppedVoltage", row.DropV);

                        // Write user inputs to EL_LoadPower / EL_LoadCosPhi at any element that
                        // has a loaded tap-off in our list.
                        if (tapByElementId.TryGetValue(row.Id.IntegerValue, out var tap))
                        {
                            TrySetDouble(el, "EL_LoadPower",  tap.PowerKw);
                            // This is the cos φ as entered, not the 0.95 fallback used for the
                            // current.
                            TrySetDouble(el, "EL_LoadCosPhi", tap.CosPhi);
                        }
                    }
                    tx.Commit();
                }
                catch
                {
                    if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.Committed)
                        tx.RollBack();
                }
            }
        }

        private static void ShowSummary(VoltageDropManager.CalculationResult r)
        {
            var sb = new System.Text.StringBuilder();

            if (!string.IsNullOrEmpty(r.LineName))
                sb.AppendLine("Line: " + r.LineName).AppendLine();

            sb.AppendLine("Source voltage    : " + r.SourceVoltageV.ToString("0.##") + " V");
            sb.AppendLine("Worst end voltage : " + r.EndVoltageV.ToString("0.##")    + " V");
            sb.AppendLine("Total drop        : " + r.TotalDropV.ToString("0.###") + " V   (" + r.TotalDropPercent.ToString("0.##") + " %)");

            sb.AppendLine();
            sb.AppendLine("Total line length : " + r.TotalLineLengthM.ToString("0.##") + " m");
            sb.AppendLine("Elements          : " + r.ElementCount);

            if (r.HasComplexTopology)
            {
                sb.AppendLine();
                sb.AppendLine("Note: the line contains a T-module branch. Each branch's voltage is computed independently from the tap junction; \"Worst end voltage\" is the lowest across all branches.");
            }

            string title = "Voltage Drop";
            // Above a 5 % drop, surface a warning style.
            if (r.TotalDropPercent > 5.0)
                VELVERENDialog.ShowWarning(sb.ToString(), title + " — High");
            else
                VELVERENDialog.ShowSuccess(sb.ToString(), title);
        }

        // ============== Helpers ==============

        private static double ReadDouble(Element e, string paramName)
        {
            try
            {
                Parameter p = e.LookupParameter(paramName);
                if (p == null) return 0;
                // A missing or non-double parameter reads as 0, the same as "no stored value".
                if (p.StorageType == StorageType.Double) return p.AsDouble();
            }
            catch { /* ignore */ }
            return 0;
        }

        private static void TrySetDouble(Element element, string paramName, double value)
        {
            try
            {
                Parameter p = element.LookupParameter(paramName);
                // Read-only and non-double parameters are skipped without any error.
                if (p == null || p.IsReadOnly) return;
                if (p.StorageType == StorageType.Double) p.Set(value);
            }
            catch { /* ignore */ }
        }

        private static void TryDispatch(Action a)
        {
            // Exceptions thrown by the action itself, including dialog errors, are swallowed here
            // as well.
            try { ActiveForm?.Dispatcher.Invoke(a); }
            catch { /* form gone or dispatcher unavailable — skip */ }
        }

        /// <summary>Selection filter for the wire/junction/busbar pick — same as
        /// LoadOptimization's filter.</summary>
        private class BusbarOnlyFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                // An element whose check throws is treated as not pickable.
                try { return Helpers.RevitHelper.IsElementOurs(elem); }
                catch { return false; }
            }

            /// <summary>
            /// Only whole elements can be picked, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
