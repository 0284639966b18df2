/*
 * Holds two parts. RouteUpdater registers a trigger on added ducts and family instances, but its
 * Execute only runs guard checks and writes nothing. RouteParameterFinalizer.ApplyAndVerify does
 * the route writing in one pass: it builds the expected parameter values from RouteSession.Combo
 * and the catalog in PluginDataStore, refuses to run if any element is no longer owned by the
 * session, writes only differing values inside one transaction, verifies before commit and again
 * after it, and records a journal comment on success. Every failure is collected into a list and
 * thrown as one InvalidOperationException.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using BusbarPluginV2_R19_R20_R21.Core;

namespace BusbarPluginV2_R19_R20_R21.Updaters
{
    /// <summary>
    /// Registered on ducts and fittings added in Route mode; the route parameters themselves
    /// are written once when the route is completed.
    /// </summary>
    public class RouteUpdater : IUpdater
    {
        /// <summary>
        /// Kept separate from InstanceUpdater's id; set by the constructor and read by Unregister.
        /// </summary>
        private static UpdaterId? _updaterId;

        public RouteUpdater(AddInId addInId)
        {
            _updaterId = new UpdaterId(addInId, new Guid("A3C7D9E1-5B2F-4A8C-9D6E-1F3B7C0E4A2D"));
        }

        /// <summary>
        /// Returns after the guards without touching the document; route parameters are written
        /// only through RouteParameterFinalizer.
        /// </summary>
        public void Execute(UpdaterData data)
        {
            try
            {
                var doc = data.GetDocument();
                if (!Core.AppState.IsProjectDocument(doc)) return; // only in project file
                if (Core.AppState.IsDocumentTransitioning) return; // data-writing SetParameter calls produced FailureCollectorBusy crash

                // Complete route work is performed once after routeDone -- never on every element addition.
            }
            catch (Exception ex)
            {
                Core.CrashLog.Write("RouteUpdater.Execute ERROR", ex.Message);
            }
        }

        private static void TrySetString(Element el, string paramName, string value)
        {
            try
            {
                var p = el.LookupParameter(paramName);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
                p.Set(value);
            }
            catch { }
        }

        public UpdaterId GetUpdaterId() => _updaterId!;
        public ChangePriority GetChangePriority() => (ChangePriority)13;
        public string GetUpdaterName() => "VELVEREN Busbar Plugin V2 Route Updater";
        public string GetAdditionalInformation() => "Sets combo parameters and LineId/Line Name on ducts and fittings drawn in Route mode.";

        public static void Register(AddInId addInId)
        {
            var updater = new RouteUpdater(addInId);
            UpdaterRegistry.RegisterUpdater(updater);

            // Fires on additions of either ducts or family instances, so a single
            // duct-plus-fittings draw can trigger it several times.
            var filter = new ElementMulticlassFilter(new List<Type>
            {
                typeof(Duct),
                typeof(FamilyInstance),
            });

            UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeElementAddition());
        }

        public static void Unregister()
        {
            // Does nothing when Register never ran; an ArgumentException during unregistration is
            // ignored.
            if (_updaterId != null && UpdaterRegistry.IsUpdaterRegistered(_updaterId))
            {
                try { UpdaterRegistry.UnregisterUpdater(_updaterId); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            }
        }
    }

    /// <summary>
    /// Must be called outside any open transaction, since ApplyAndVerify starts its own.
    /// </summary>
    internal static class RouteParameterFinalizer
    {
        /// <summary>
        /// Required is true only for entries built by Value; optional entries such as Painted are
        /// skipped on read-only parameters and are never reported as missing.
        /// </summary>
        private sealed class Expected { public string Name = ""; public object Value = null!; public bool Required; }

        internal static void ApplyAndVerify(Document doc)
        {
            // Deleted ids are dropped, and this list is the snapshot later compared against the
            // session to detect elements added during commit.
            var ids = RouteSession.ElementIds.Where(id => doc.GetElement(id) != null).ToList();
            if (ids.Count == 0) return;
            var expected = ExpectedValues();
            var errors = new List<string>();
            // Ownership is checked for every element before any write, so a foreign line's element
            // aborts the whole run with the document unchanged.
            foreach (var id in ids)
                if (!RouteSession.Owns(doc.GetElement(id)))
                    errors.Add($"Element {id}: route ownership changed; another line will not be overwritten.");
            ThrowIfFailed(errors);

            using (var tx = new Transaction(doc, "VELVEREN - Apply and Verify Route Parameters"))
            {
                tx.Start();
                // The collector is attached before any change so a rolled-back commit can report
                // Revit's own failure text.
                var rollBack = ConfigureFailures(tx);
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id);
                    // A transition-angle fitting is only reported, which makes ThrowIfFailed throw
                    // inside the using block; the uncommitted transaction is then disposed and
                    // rolled back.
                    if (el is FamilyInstance fi && DuctUpdater.IsTransitionAngle(fi)) { errors.Add($"Element {id}: TransitionAngle cleanup is incomplete."); continue; }
                    Apply(el, expected, errors);
                }
                // Regenerating first makes Verify read the document after Revit has updated
                // dependent values.
                doc.Regenerate();
                Verify(doc, ids, expected, errors);
                ThrowIfFailed(errors);
                // Commit can return a rolled-back status when RollBackErrors asks for a rollback;
                // Details then explains why.
                var status = tx.Commit();
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException($"Route parameter transaction {status}.\n{rollBack.Details}");
            }
            // Checked again after commit because failure handling during commit can still change
            // parameter values.
            errors.Clear(); Verify(doc, ids, expected, errors);
            // Ids that joined the session during commit were never written, so the run is failed
            // rather than reported as complete.
            if (RouteSession.ElementIds.Any(id => doc.GetElement(id) != null && !ids.Contains(id))) errors.Add("Revit added route elements during commit; completion must run again.");
            ThrowIfFailed(errors);
            doc.Application.WriteJournalComment("VELVEREN RouteEnd VERIFIED: line=" + RouteSession.LineId + "; elements=" + ids.Count, false);
        }

        /// <summary>
        /// Each catalog lookup throws when unresolved. Conductor codes are matched by position:
        /// Configurations "3P,4P" with ConductorCodes "3,4" and conductor "4P" gives index 1 and
        /// phases 4; if the code list is shorter than the matched index, it throws.
        /// </summary>
        private static List<Expected> ExpectedValues()
        {
            var c = RouteSession.Combo;
            var g = Data.PluginDataStore.MainProductGroups.FirstOrDefault(x => string.Equals(x.ProductGroupName?.Trim(), c.ProductGroupName?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("The route's product group is missing from the catalog.");
            var configs = (g.Configurations ?? "").Split(','); var codes = (g.ConductorCodes ?? "").Split(',');
            int idx = Array.FindIndex(configs, x => string.Equals(x.Trim(), c.Conductor?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (idx < 0 || idx >= codes.Length || !int.TryParse(codes[idx].Trim(), out int phases))
                throw new InvalidOperationException("The route's conductor code cannot be resolved for " + c.ProductGroupName + ".");
            var mat = Data.PluginDataStore.ProductMaterialTypes.FirstOrDefault(x => string.Equals(x.Name?.Trim(), c.Material?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("The route's material is missing from the catalog.");
            // "IP 54" and "54" both give 54; "IP5" gives 5 and fails the 10 to 99 range check.
            string raw = (c.ProtectionDegree ?? "").Trim(); if (raw.StartsWith("IP", StringComparison.OrdinalIgnoreCase)) raw = raw.Substring(2).Trim();
            if (!int.TryParse(raw, out int ip) || ip < 10 || ip > 99) throw new InvalidOperationException("Invalid route protection degree: " + c.ProtectionDegree);
            return new List<Expected>
            {
                Value(BusbarParameter.ElIpRate, ip), Value(BusbarParameter.ElNominalCurrentCode, Number(c.BusbarCode)),
                Value(BusbarParameter.ElBusbarMaterial, mat.Id), Value(BusbarParameter.ElBarCount, phases),
                Value(BusbarParameter.ElNominalCurrent, Number(c.Amper)), Value(BusbarParameter.LineId, RouteSession.LineId),
                Value(BusbarParameter.LineName, RouteSession.LineName), new Expected { Name = BusbarParameter.GProductGroup.ApiName(), Value = c.ProductGroupName },
                // "Painted" is written as an integer 0/1 and is optional.
                new Expected { Name = "Painted", Value = c.Painted ? 1 : 0 }
            };
        }

        private static Expected Value(BusbarParameter key, object value) => new Expected { Name = key.ApiName(), Value = value, Required = true };

        /// <summary>
        /// A comma is treated as the decimal point, so "1,5" parses as 1.5, while "1,000.5" becomes
        /// "1.000.5" and throws; NaN and infinity are rejected too.
        /// </summary>
        private static double Number(string text)
        {
            if (!double.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) || double.IsNaN(v) || double.IsInfinity(v))
                throw new InvalidOperationException("Invalid catalog number: " + text);
            return v;
        }

        /// <summary>
        /// Converts a catalog value to the parameter's Revit storage type. Lengths are read
        /// as millimetres; plain numbers are kept as they are; unsupported units throw.
        /// </summary>
        private static object StoredValue(Parameter p, object catalog)
        {
            if (p.StorageType == StorageType.String)
                return Convert.ToString(catalog, System.Globalization.CultureInfo.InvariantCulture);
            double v = Convert.ToDouble(catalog, System.Globalization.CultureInfo.InvariantCulture);
            if (p.StorageType == StorageType.Integer)
            {
                // Allows only floating-point noise: 3.0000000001 becomes 3, while 3.2 throws; the
                // checked cast throws on values outside the int range.
                if (Math.Abs(v - Math.Round(v)) > 1e-9) throw new InvalidOperationException("Non-integral value for an Integer parameter.");
                return checked((int)Math.Round(v));
            }
            if (p.StorageType != StorageType.Double)
                throw new InvalidOperationException("Unsupported storage type.");
            switch (p.Definition.ParameterType)
            {
                // Catalog lengths are millimetres, so 304.8 is stored as 1.0 in Revit's internal
                // feet.
                case ParameterType.Length: return UnitUtils.ConvertToInternalUnits(v, DisplayUnitType.DUT_MILLIMETERS);
                case (ParameterType)119: return UnitUtils.ConvertToInternalUnits(v, (DisplayUnitType)69);
                case ParameterType.Number: return v;
                default:
                    throw new InvalidOperationException("Unsupported catalog unit: " + p.Definition.ParameterType);
            }
        }

        /// <summary>
        /// value always comes from StoredValue, so a value that is neither string nor int is a
        /// double. Doubles match within a relative 1e-9 with an absolute floor of 1e-9: an expected
        /// 1000 allows a difference of 1e-6.
        /// </summary>
        private static bool Matches(Parameter p, object value)
        {
            if (value is string s) return string.Equals(p.AsString(), s, StringComparison.Ordinal);
            if (value is int i) return p.AsInteger() == i;
            return Math.Abs(p.AsDouble() - (double)value) <= Math.Max(1e-9, Math.Abs((double)value) * 1e-9);
        }

        /// <summary>
        /// Every parameter sharing the name is handled, and each failure is collected instead of
        /// thrown, so one pass reports all problems. Parameters already holding the value are left
        /// untouched.
        /// </summary>
        private static void Apply(Element element, IEnumerable<Expected> expected, List<string> errors)
        {
            foreach (var e in expected)
            {
                foreach (Parameter p in element.GetParameters(e.Name))
                {
                    // A read-only required parameter is an error only when its value differs from
                    // the catalog.
                    if (!e.Required && p.IsReadOnly) continue;
                    try
                    {
                        var value = StoredValue(p, e.Value);
                        if (!Matches(p, value))
                        {
                            if (p.IsReadOnly) throw new InvalidOperationException("Parameter is read-only and has a different value.");
                            if (value is string s) p.Set(s); else if (value is int i) p.Set(i); else p.Set((double)value);
                        }
                    }
                    catch (Exception ex) { errors.Add($"Element {element.Id}, {e.Name}: {ex.Message}"); }
                }
            }
        }

        /// <summary>
        /// Works the same way inside and outside the transaction, so it serves as both the
        /// pre-commit and the post-commit check.
        /// </summary>
        private static void Verify(Document doc, IEnumerable<ElementId> ids, IEnumerable<Expected> expected, List<string> errors)
        {
            foreach (var id in ids)
            {
                var el = doc.GetElement(id);
                if (el == null) { errors.Add($"Element {id}: disappeared during completion."); continue; }
                foreach (var e in expected)
                {
                    var ps = el.GetParameters(e.Name);
                    // Ducts may lack family parameters, so a missing required parameter is an
                    // error only on other elements.
                    if (e.Required && ps.Count == 0) { if (el is Duct) continue; errors.Add($"Element {id}, {e.Name}: parameter is missing."); }
                    foreach (Parameter p in ps)
                    {
                        if (!e.Required && p.IsReadOnly) continue;
                        try
                        {
                            var value = StoredValue(p, e.Value);
                            // The read value uses AsValueString for non-string parameters, so the
                            // message shows Revit's display units while the expected value stays
                            // in catalog units.
                            if (!Matches(p, value)) errors.Add($"Element {id}, {e.Name}: expected catalog value {Convert.ToString(e.Value, System.Globalization.CultureInfo.InvariantCulture)}, read {(p.StorageType == StorageType.String ? p.AsString() : p.AsValueString())}.");
                        }
                        catch (Exception ex) { errors.Add($"Element {id}, {e.Name}: {ex.Message}"); }
                    }
                }
            }
        }

        /// <summary>
        /// Duplicates are removed and at most 20 lines are kept, so a long route still yields a
        /// readable message.
        /// </summary>
        private static void ThrowIfFailed(List<string> errors)
        { if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors.Distinct().Take(20))); }

        /// <summary>
        /// These options apply only to this transaction.
        /// </summary>
        internal static RollBackErrors ConfigureFailures(Transaction tx)
        {
            var options = tx.GetFailureHandlingOptions(); var collector = new RollBackErrors();
            // No removal here: failures are only collected so that a roll back
            // carries the exact Revit failure messages.
            options.SetFailuresPreprocessor(collector);
            options.SetClearAfterRollback(true);
            options.SetForcedModalHandling(true);
            tx.SetFailureHandlingOptions(options);
            return collector;
        }

        /// <summary>
        /// Details lists up to 20 failures of any severity, and each call replaces it, so it
        /// reflects the last failure pass. Warnings alone return Continue; any Error or
        /// DocumentCorruption is logged and forces a rollback.
        /// </summary>
        internal sealed class RollBackErrors : IFailuresPreprocessor
        {
            internal string Details { get; private set; } = "No Revit failure details were reported.";
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
            {
                var all = failures.GetFailureMessages().ToList();
                if (all.Count > 0)
                    Details = string.Join(Environment.NewLine, all.Take(20).Select(f =>
                        f.GetSeverity().ToString() + " [elements=" + string.Join(",", f.GetFailingElementIds()) + "]: " + f.GetDescriptionText()));
                var messages = all.Where(f => f.GetSeverity() == FailureSeverity.Error || f.GetSeverity() == FailureSeverity.DocumentCorruption).ToList();
                if (messages.Count == 0) return FailureProcessingResult.Continue;
                foreach (var f in messages) CrashLog.Write("Route transaction error", f.GetDescriptionText());
                return FailureProcessingResult.ProceedWithRollBack;
            }
        }

    }

}
