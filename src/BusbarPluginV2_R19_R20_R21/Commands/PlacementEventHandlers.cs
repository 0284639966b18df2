/*
 * Contains three Revit external-event handlers and one small data class. For the reducer and the
 * transition module, a form fills static Pending properties and raises the event. Execute
 * snapshots the request, clears it and calls Place. Place loads the family type, lets the user
 * pick a point, then places, stamps and verifies the instance inside one transaction. The
 * transition handler reuses the reducer's loader, StampParameter, VerifyParameter and CheckRef.
 * The properties handler keeps picking elements while LiveMode is on and pushes each element's
 * rows to the open form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// Places the reducer chosen in the modeless Insert Reducer form at a picked point, stamps its
    /// input/output ratings and checks that the family found a catalogue entry for them.
    /// </summary>
    public class InsertReducerEventHandler : IExternalEventHandler
    {
        public enum Op { PlaceFreely }

        /// <summary>
        /// The single shared handler object; the forms and the event meet through these static
        /// properties rather than through references to each other.
        /// </summary>
        public static InsertReducerEventHandler Instance { get; } = new InsertReducerEventHandler();
        public static ExternalEvent Event { get; set; }
        public static InsertReducerForm ActiveForm { get; set; }

        // Filled by the form right before Raise; read once by Execute.
        public static Op PendingOp { get; set; }
        /// <summary>
        /// Execute clears PendingInput but not PendingProduct or PendingGroup, so those two keep
        /// their values until the form sets them again.
        /// </summary>
        public static InsertReducerForm.ReducerInput PendingInput { get; set; }
        public static BusbarPluginProduct PendingProduct { get; set; }
        public static BusbarMainProductGroup PendingGroup { get; set; }

        public void Execute(UIApplication app)
        {
            // Everything is read before PendingInput is cleared, so a form that sets new values
            // during placement cannot change this run.
            BusbarPluginProduct product = PendingProduct;
            BusbarMainProductGroup group = PendingGroup;
            Dictionary<string, string> values = PendingInput == null ? null : Values(PendingInput, group);
            // Cleared before the early return, so a second Raise without fresh input finds values
            // null and does nothing.
            PendingInput = null;
            if (product == null || values == null || app.ActiveUIDocument == null) return;
            try
            {
                Place(app.ActiveUIDocument, product, values);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                // The log is written first so the record survives even if the dialog throws; the
                // inner catch keeps a dialog failure from escaping Execute.
                CrashLog.Write("InsertReducerEventHandler", ex.ToString());
                try { ShowError(ex); } catch { }
            }
        }

        /// <summary>
        /// The family parameters the form's choice stands for. IP and conductor are written only
        /// when the active combination gave them; otherwise the family keeps its defaults.
        /// </summary>
        private static Dictionary<string, string> Values(InsertReducerForm.ReducerInput input, BusbarMainProductGroup group)
        {
            // A null MaterialId or group leaves a null value, which StampParameter skips, so the
            // family keeps its default there; an InputAmpere of 800 becomes the text "800".
            var values = new Dictionary<string, string>
            {
                ["EL_BusbarMaterial"] = input.MaterialId?.ToString(CultureInfo.InvariantCulture),
                ["EL_NominalCurrent"] = input.InputAmpere.ToString(CultureInfo.InvariantCulture),
                ["EL_NominalCurrentCode"] = input.InputCode,
                ["NominalCurrent_Output"] = input.OutputAmpere.ToString(CultureInfo.InvariantCulture),
                ["NominalCurrentCode_Output"] = input.OutputCode,
                ["G_ProductGroup"] = group?.ProductGroupName
            };
            if (input.ProtectionDegree.HasValue) values["EL_IPRate"] = input.ProtectionDegree.Value.ToString(CultureInfo.InvariantCulture);
            if (input.ConductorCode.HasValue) values["EL_BarCount"] = input.ConductorCode.Value.ToString(CultureInfo.InvariantCulture);
            return values;
        }

        /// <summary>
        /// Picks the point, places and stamps the reducer in one transaction, and commits only
        /// when the ratings read back and the family's Ref are valid.
        /// </summary>
        internal static FamilyInstance Place(UIDocument uidoc, BusbarPluginProduct product, IDictionary<string, string> values)
        {
            Document doc = uidoc.Document;
            // The family is loaded before the pick, so a missing family fails before the user is
            // asked to click.
            FamilySymbol symbol = LoadProductSymbol(doc, product)
                ?? throw new InvalidOperationException("The reducer family could not be loaded: " + product.ProductName);
            // Esc here throws OperationCanceledException before the transaction starts; Execute
            // swallows it, so nothing is created.
            XYZ point = uidoc.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints, "Click to place the reducer");

            // Any exception below leaves the transaction uncommitted; disposing it rolls back, so
            // a failed write or check removes the new instance as well.
            using (Transaction t = new Transaction(doc, "VELVEREN - Insert Reducer"))
            {
                t.Start();
                // Revit requires a family type to be active before an instance of it can be
                // created.
                if (!symbol.IsActive) symbol.Activate();
                FamilyInstance instance = doc.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural);
                // The first regeneration lets the new instance's parameters settle before they are
                // written. The second one re-evaluates formula- or lookup-driven values such as
                // Ref before they are read back.
                doc.Regenerate();
                foreach (var pair in values) StampParameter(instance, pair.Key, pair.Value);
                doc.Regenerate();
                // Both amperes and both codes are parsed as whole numbers, so the codes must be
                // integer text; a null or non-numeric code throws and rolls the placement back. An
                // OutputCode of "630" must read back as 630.
                foreach (string name in new[] { "EL_NominalCurrent", "EL_NominalCurrentCode", "NominalCurrent_Output", "NominalCurrentCode_Output" })
                    VerifyParameter(instance, name, int.Parse(values[name], CultureInfo.InvariantCulture));
                // Ref is checked last, after the regeneration, because it depends on the ratings
                // just verified.
                CheckRef(instance);
                t.Commit();
                return instance;
            }
        }

        /// <summary>
        /// Loads (or finds) a product's family type through the placement handler's loader, which
        /// reads the product from its SelectedProduct; the handler's selection is restored.
        /// </summary>
        internal static FamilySymbol LoadProductSymbol(Document doc, BusbarPluginProduct product)
        {
            // The placement handler's loader reads the product from its own SelectedProduct, so
            // the product is swapped in briefly.
            BusbarProductPlaceHandler h = BusbarProductPlaceHandler.Instance;
            BusbarPluginProduct previous = h.SelectedProduct;
            try
            {
                // The finally restores the previous selection even when loading throws, so the
                // pane's own placement is not left pointing at the reducer.
                h.SelectedProduct = product;
                return h.LoadOrGetSymbol(doc, true);
            }
            finally { h.SelectedProduct = previous; }
        }

        /// <summary>
        /// An empty Ref, or one containing "Not Found", means the family has no catalogue entry
        /// for the stamped ratings.
        /// </summary>
        internal static void CheckRef(FamilyInstance instance)
        {
            // A missing Ref parameter gives null and is rejected like an empty one; "not found" in
            // any letter case also fails.
            string refValue = instance.LookupParameter("Ref")?.AsString();
            if (string.IsNullOrWhiteSpace(refValue) || refValue.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidOperationException("The family found no catalogue entry for these ratings (Ref='" + refValue + "').");
        }

        /// <summary>
        /// Writes a text value to every writable parameter of that name, in its storage type.
        /// Lengths are millimetres, currents amperes. Blank values and missing or read-only
        /// parameters are skipped; text that does not fit a numeric parameter throws.
        /// </summary>
        public static void StampParameter(FamilyInstance instance, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Several parameters can share a name, and each writable one gets the value. When none
            // exists, the loop does nothing and the write is silently skipped.
            foreach (Parameter p in instance.GetParameters(name))
            {
                if (p == null || p.IsReadOnly) continue;
                bool ok;
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // Set returns false when Revit refuses the value, which turns into the
                        // exception below.
                        ok = p.Set(value);
                        break;
                    case StorageType.Integer:
                        // The text is trimmed and read in invariant culture: " 4 " writes 4, while
                        // "4.0" fails and throws.
                        ok = int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && p.Set(i);
                        break;
                    case StorageType.Double:
                        // ToInternal converts millimetres to Revit's internal feet, so "400" on a
                        // length parameter is stored as about 1.3123.
                        ok = ModularParameterRules.TryNumber(value, out double d) && p.Set(ToInternal(p, d));
                        break;
                    case StorageType.ElementId:
                        // The text is taken as the integer value of an element id.
                        ok = int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && p.Set(new ElementId(id));
                        break;
                    default:
                        ok = false;
                        break;
                }
                // In Place the exception rolls back the whole transaction, including writes that
                // already succeeded in this loop.
                if (!ok) throw new InvalidOperationException("Could not write " + name + " = '" + value + "'.");
            }
        }

        /// <summary>
        /// Throws unless the parameter exists and reads back as the expected whole number.
        /// </summary>
        public static void VerifyParameter(Element element, string name, int expected)
        {
            // LookupParameter returns only the first parameter of that name, whereas
            // StampParameter writes to all of them.
            Parameter p = element.LookupParameter(name)
                ?? throw new InvalidOperationException("The family has no parameter " + name + ".");
            double actual;
            switch (p.StorageType)
            {
                case StorageType.Integer: actual = p.AsInteger(); break;
                // Double values are converted back to millimetres or amperes, so the comparison is
                // made in the same units as the form's numbers.
                case StorageType.Double: actual = FromInternal(p, p.AsDouble()); break;
                case StorageType.String:
                    // A text parameter must parse as a number; otherwise the message shows the
                    // text it holds.
                    if (!ModularParameterRules.TryNumber(p.AsString(), out actual))
                        throw new InvalidOperationException(name + " reads '" + p.AsString() + "', expected " + expected + ".");
                    break;
                default: throw new InvalidOperationException(name + " is not a number.");
            }
            // The tolerance absorbs rounding from the unit round trip, for example 400 mm stored
            // in feet and read back as 399.9999999.
            if (Math.Abs(actual - expected) > 1e-6)
                throw new InvalidOperationException(name + " reads " + actual.ToString(CultureInfo.InvariantCulture) + ", expected " + expected + ".");
        }

        private static double ToInternal(Parameter p, double value)
        {
            // Only length and electrical current are converted; any other double is passed through
            // unchanged, and FromInternal mirrors this.
            if (p.Definition.UnitType == UnitType.UT_Length) return UnitUtils.ConvertToInternalUnits(value, DisplayUnitType.DUT_MILLIMETERS);
            if (p.Definition.UnitType == UnitType.UT_Electrical_Current) return UnitUtils.ConvertToInternalUnits(value, DisplayUnitType.DUT_AMPERES);
            return value;
        }

        private static double FromInternal(Parameter p, double value)
        {
            if (p.Definition.UnitType == UnitType.UT_Length) return UnitUtils.ConvertFromInternalUnits(value, DisplayUnitType.DUT_MILLIMETERS);
            if (p.Definition.UnitType == UnitType.UT_Electrical_Current) return UnitUtils.ConvertFromInternalUnits(value, DisplayUnitType.DUT_AMPERES);
            return value;
        }

        private static void ShowError(Exception ex) =>
            VELVERENDialog.ShowErrorWithReport(ex, "The reducer could not be placed.\n\n" + ex.Message, "Insert Reducer", "InsertReducerEventHandler.Execute", null, "BBP-RVT-003");

        public string GetName() => "VELVEREN - Insert Reducer";
    }

    /// <summary>
    /// Places the transition module described by the Transition Module form: the HIGH side is the
    /// form's input group, the LOW side its output group. The pair must be a registered
    /// transition convert code; the family is the transition product of the HIGH-side group
    /// (or, failing that, of the LOW-side group).
    /// </summary>
    public class TransitionModuleEventHandler : IExternalEventHandler
    {
        public static TransitionModuleEventHandler Instance { get; } = new TransitionModuleEventHandler();
        public static ExternalEvent Event { get; set; }
        /// <summary>
        /// Cleared by Execute, so each Raise places at most one module.
        /// </summary>
        public static TransitionModuleGenerator.TransitionInput PendingInput { get; set; }

        /// <summary>The form's input without the form's types.</summary>
        internal sealed class Request
        {
            public int HighGroupId, LowGroupId, MaterialId, HighAmpere, LowAmpere, HighBarCount, LowBarCount;
            public string HighCode, LowCode;
            public bool LowToHigh;
        }

        public void Execute(UIApplication app)
        {
            // The request is built before PendingInput is cleared, and Execute returns when there
            // is no input.
            Request request = PendingInput == null ? null : FromInput(PendingInput);
            PendingInput = null;
            if (request == null || app.ActiveUIDocument == null) return;
            try
            {
                Place(app.ActiveUIDocument, request);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                CrashLog.Write("TransitionModuleEventHandler", ex.ToString());
                try { ShowError(ex); } catch { }
            }
        }

        /// <summary>
        /// The form's input side becomes HIGH and its output side LOW.
        /// </summary>
        private static Request FromInput(TransitionModuleGenerator.TransitionInput i) => new Request
        {
            HighGroupId = i.InputGroupId, LowGroupId = i.OutputGroupId, MaterialId = i.MaterialId,
            HighAmpere = i.InputAmpere, HighCode = i.InputCode, LowAmpere = i.OutputAmpere, LowCode = i.OutputCode,
            HighBarCount = i.InputBarCount, LowBarCount = i.OutputBarCount, LowToHigh = i.LowToHigh
        };

        /// <summary>
        /// The family product: the transition product of the HIGH-side group, else of the
        /// LOW-side group. Throws when the pair is not a registered convert code.
        /// </summary>
        internal static BusbarPluginProduct ResolveProduct(Request r)
        {
            // A match needs Status 1, both group ids and the material to be equal, and both codes
            // to be equal after trimming, ignoring case. A missing convert-code list counts as
            // empty, so nothing is registered.
            bool registered = (PluginDataStore.TransitionModuleConvertCodes ?? new List<BusbarPluginTransitionModuleConvertCode>()).Any(c =>
                c != null && c.Status == 1 && c.InputProductGroupId == r.HighGroupId && c.OutputProductGroupId == r.LowGroupId
                && c.MaterialTypeId == r.MaterialId
                && string.Equals(c.InputProductCode?.Trim(), r.HighCode?.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.OutputBusbarCode?.Trim(), r.LowCode?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!registered)
                throw new InvalidOperationException("This transition (" + r.HighCode + " -> " + r.LowCode + ") is not registered in the catalogue.");

            var groups = PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>();
            // The HIGH-side group is tried first; the LOW side is used only when the HIGH group is
            // missing, has no TransitionId or points to no product.
            foreach (int groupId in new[] { r.HighGroupId, r.LowGroupId })
            {
                int? productId = groups.FirstOrDefault(g => g != null && g.Id == groupId)?.TransitionId;
                BusbarPluginProduct product = productId.HasValue ? PluginDataStore.Products?.FirstOrDefault(p => p != null && p.Id == productId.Value) : null;
                if (product != null) return product;
            }
            throw new InvalidOperationException("No transition module product is registered for the chosen product groups.");
        }

        /// <summary>
        /// Family parameters: ratings as on a reducer (HIGH side as input, LOW side as output),
        /// bar counts of both sides and the current direction (1 when current flows low to high).
        /// </summary>
        internal static Dictionary<string, string> Values(Request r)
        {
            // The product group name comes from the HIGH-side group only.
            string groupName = PluginDataStore.MainProductGroups?.FirstOrDefault(g => g != null && g.Id == r.HighGroupId)?.ProductGroupName;
            return new Dictionary<string, string>
            {
                ["EL_BusbarMaterial"] = r.MaterialId.ToString(CultureInfo.InvariantCulture),
                ["EL_NominalCurrent"] = r.HighAmpere.ToString(CultureInfo.InvariantCulture),
                ["EL_NominalCurrentCode"] = r.HighCode,
                ["NominalCurrent_Output"] = r.LowAmpere.ToString(CultureInfo.InvariantCulture),
                ["NominalCurrentCode_Output"] = r.LowCode,
                ["EL_BarCount"] = r.HighBarCount > 0 ? r.HighBarCount.ToString(CultureInfo.InvariantCulture) : null,
                ["BarCount_Output"] = r.LowBarCount > 0 ? r.LowBarCount.ToString(CultureInfo.InvariantCulture) : null,
                [BusbarParameter.ElectricCurrentDirection.ApiName()] = r.LowToHigh ? "1" : "0",
                ["G_ProductGroup"] = groupName
            };
        }

        internal static FamilyInstance Place(UIDocument uidoc, Request request)
        {
            // The catalogue check and the values run before loading and picking, so an
            // unregistered pair fails before the user clicks.
            BusbarPluginProduct product = ResolveProduct(request);
            Dictionary<string, string> values = Values(request);
            Document doc = uidoc.Document;
            FamilySymbol symbol = InsertReducerEventHandler.LoadProductSymbol(doc, product)
                ?? throw new InvalidOperationException("The transition module family could not be loaded: " + product.ProductName);
            XYZ point = uidoc.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints, "Click to place the transition module");

            using (Transaction t = new Transaction(doc, "VELVEREN - Insert Transition Module"))
            {
                t.Start();
                if (!symbol.IsActive) symbol.Activate();
                FamilyInstance instance = doc.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural);
                doc.Regenerate();
                foreach (var pair in values) InsertReducerEventHandler.StampParameter(instance, pair.Key, pair.Value);
                doc.Regenerate();
                // Only the two amperes are checked here; the codes are stamped but not read back.
                InsertReducerEventHandler.VerifyParameter(instance, "EL_NominalCurrent", request.HighAmpere);
                InsertReducerEventHandler.VerifyParameter(instance, "NominalCurrent_Output", request.LowAmpere);
                InsertReducerEventHandler.CheckRef(instance);
                t.Commit();
                return instance;
            }
        }

        private static void ShowError(Exception ex) =>
            VELVERENDialog.ShowErrorWithReport(ex, "The transition module could not be placed.\n\n" + ex.Message, "Transition Module", "TransitionModuleEventHandler.Execute", null, "BBP-RVT-003");

        public string GetName() => "VELVEREN - Insert Transition Module";
    }

    /// <summary>
    /// Live property view: while LiveMode is on, each picked busbar element's parameters are
    /// shown in the open Busbar Properties form; Esc ends the loop.
    /// </summary>
    public class ShowBusbarPropertiesEventHandler : IExternalEventHandler
    {
        public static ShowBusbarPropertiesEventHandler Instance { get; } = new ShowBusbarPropertiesEventHandler();
        public static ExternalEvent Event { get; set; }
        public static bool LiveMode { get; set; }
        public static BusbarPropertiesForm ActiveForm { get; set; }

        public void Execute(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null) return;

            // The loop stays inside one Execute, so Revit remains in pick mode from one pick to
            // the next until a pick throws or LiveMode goes false.
            while (LiveMode)
            {
                Element element;
                try
                {
                    element = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new BusbarModuleFilter(),
                        "Busbar Properties: pick a busbar element (Esc to stop)."));
                }
                catch
                {
                    // Any pick failure, Esc included, ends live mode and returns the form to its
                    // idle state with a null message.
                    LiveMode = false;
                    try { ShowIdle(null); } catch { }
                    return;
                }
                if (element == null) continue;

                List<BusbarPropertyEntry> entries = BusbarElementPropertyService.ReadProperties(doc, element);
                // The family name is preferred and the element name is the fallback, giving a
                // headline like "Family name  [#1234]".
                string headline = (element as FamilyInstance)?.Symbol?.FamilyName ?? element.Name;
                // A display failure ends the loop at the next check of LiveMode.
                try { ShowProperties(headline + "  [#" + element.Id.IntegerValue + "]", entries); }
                catch { LiveMode = false; }
            }
        }

        private static void ShowProperties(string headline, List<BusbarPropertyEntry> entries)
        {
            // With no open form nothing is shown, but the loop keeps running; a row without a
            // DisplayName shows its ParameterName.
            ActiveForm?.ShowElementProperties(headline, entries.Select(e => new BusbarPropertiesForm.PropertyRow
            {
                Name = e.DisplayName ?? e.ParameterName,
                Value = e.Value,
                Scope = e.GroupName
            }).ToList());
        }

        private static void ShowIdle(string message) => ActiveForm?.SetIdleState(message);

        public string GetName() => "VELVEREN - Busbar Properties";
    }

    /// <summary>
    /// One link-visibility edit from the Manage Project Links form; null means unchanged.
    /// </summary>
    public class LinkViewSettingsChange
    {
        public ElementId LinkId { get; set; }
        public ElementId ViewId { get; set; }
        public bool? Visible { get; set; }
        public bool? Halftone { get; set; }
    }
}
