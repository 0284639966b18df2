/*
 * Reads and applies the customisable parameters of a modular busbar family in a Revit project.
 * `Read` places a preview instance inside a transaction that it rolls back, and it does this with
 * three updaters paused and the place handler's product and module swapped in for the duration.
 * From that preview it builds the rows and constraint text the user edits. `Apply` writes a
 * draft's requested values onto an instance, and `ValidateApplied` then re-reads the instance to
 * confirm Revit kept those values and that they satisfy SAP ranges and the family's min/max
 * parameters. A draft records its document, product id, symbol UniqueId and combination JSON, so
 * later calls can reject a draft that no longer matches.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// External event handler whose `Execute` runs whatever action was queued in `Work` on Revit's
    /// API thread, through the shared `Event`.
    /// </summary>
    internal sealed class ModularParametersHandler : IExternalEventHandler
    {
        internal static readonly ModularParametersHandler Instance = new ModularParametersHandler();
        internal static ExternalEvent Event;
        /// <summary>
        /// One-shot callback: set it, then raise `Event`; `Execute` consumes it.
        /// </summary>
        internal Action<UIApplication> Work;
        public string GetName() => "VELVEREN - Read modular family parameters";
        /// <summary>
        /// `Work` is cleared before the action is invoked, so each queued action runs at most once,
        /// and an action queued from inside the callback stays for the next raise.
        /// </summary>
        public void Execute(UIApplication app) { var a = this.Work; this.Work = null; a?.Invoke(app); }

        /// <summary>
        /// The JSON text of the current combination selection; drafts compare this string for
        /// equality to detect that the combination changed since they were read.
        /// </summary>
        internal static string CombinationKey() => JsonConvert.SerializeObject(CombinationSession.LastSelected);

        /// <summary>
        /// Builds a fresh draft from a rolled-back preview instance. When `previous` is given, the
        /// new draft must match its document, product, combination and family type. The returned
        /// `Values` hold the normalised values Revit read back, not the raw input text.
        /// </summary>
        internal static ModularParameterDraft Read(UIApplication app, Document expectedDocument, BusbarPluginProduct product, BusbarPluginProductsDockablePaneModulCodes module,
            ModularParameterDraft previous, Dictionary<string, string> values, bool applyCombinationParameters = true)
        {
            Document doc = app.ActiveUIDocument?.Document;
            // The document must not already be modifiable, because this method starts and rolls
            // back its own transaction.
            if (doc is null || doc.IsFamilyDocument || doc.IsReadOnly || doc.IsModifiable || expectedDocument is not null && !doc.Equals(expectedDocument))
                throw new InvalidOperationException("Return to the project where the module was selected and reopen Parameters.");
            if (RouteSession.IsActive) throw new InvalidOperationException("Finish route drawing before editing module parameters.");
            if (previous is not null && (!doc.Equals(previous.Document) || previous.ProductId != product.Id || previous.Combination != CombinationKey()))
                throw new InvalidOperationException("The project or combination changed. Reselect the module and reopen Parameters.");

            // `LoadOrGetSymbol` reads the handler's selected product and module, so they are
            // overwritten temporarily below and restored in the outer finally.
            BusbarProductPlaceHandler h = BusbarProductPlaceHandler.Instance;
            BusbarPluginProduct oldProduct = h.SelectedProduct;
            BusbarPluginProductsDockablePaneModulCodes oldModule = h.SelectedModulCode;
            List<UpdaterId> disabled = new();
            try
            {
                // Only updaters that were registered and enabled are disabled and recorded, so the
                // finally re-enables exactly those and leaves the rest untouched.
                foreach (IUpdater u in new IUpdater[] { new Updaters.DuctUpdater(RevitContext.AddInId), new Updaters.InstanceUpdater(RevitContext.AddInId), new Updaters.RouteUpdater(RevitContext.AddInId) })
                {
                    UpdaterId id = u.GetUpdaterId();
                    if (UpdaterRegistry.IsUpdaterRegistered(id) && UpdaterRegistry.IsUpdaterEnabled(id)) { UpdaterRegistry.DisableUpdater(id); disabled.Add(id); }
                }
                h.SelectedProduct = product;
                h.SelectedModulCode = module;
                FamilySymbol symbol = h.LoadOrGetSymbol(doc, true);
                // Throwing here still runs the outer finally, which restores the selection and the
                // updaters.
                if (symbol is null) throw new InvalidOperationException("The family could not be downloaded or loaded. Try opening Parameters again.");
                if (previous is not null && previous.SymbolId != symbol.UniqueId)
                    throw new InvalidOperationException("The family type changed. Reselect the module and reopen Parameters.");

                // SAP limits carry over from the previous draft, and `values` is copied so the
                // caller's dictionary is never rewritten.
                var draft = new ModularParameterDraft { Document = doc, ProductId = product.Id, SymbolId = symbol.UniqueId, SapLimits = previous?.SapLimits ?? new(), Combination = CombinationKey(), Values = new(values) };
                // This transaction is never committed: the finally rolls it back on success or
                // failure, so the preview instance and any duplicated type never persist.
                using (var tx = new Transaction(doc, "VELVEREN - Preview module parameters"))
                {
                    tx.Start();
                    try
                    {
                        if (!symbol.IsActive) symbol.Activate();
                        FamilyInstance preview = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        // Regenerates so the new instance's parameters are settled before the
                        // combination parameters, and later the draft values, are written.
                        doc.Regenerate();
                        if (applyCombinationParameters) BusbarProductPlaceHandler.ApplyCombinationParameters(preview, doc);
                        doc.Regenerate();
                        // Invalid requested values throw from here; the rollback then discards the
                        // preview.
                        Apply(preview, draft);
                        draft.Rows = Rows(preview, SharedDescriptions(app));
                        // Each constraint becomes text such as "Width: 100 – 400 mm", and a
                        // missing bound shows as an infinity sign; duplicate lines are removed.
                        draft.Constraints = Bounds(preview).Select(r => r.Name + ": " + (r.Min?.ToString(CultureInfo.InvariantCulture) ?? "−∞") + " – " + (r.Max?.ToString(CultureInfo.InvariantCulture) ?? "+∞") + " " + r.Unit).Distinct().ToList();
                        // Each requested key must still map to an editable row, and its value is
                        // replaced by what Revit holds after applying. For example, input "1,5" is
                        // stored back as "1.5".
                        foreach (string key in draft.Values.Keys.ToList())
                        {
                            ModularParameterRow r = draft.Rows.SingleOrDefault(x => x.Key == key);
                            if (r is null || r.IsReadOnly) throw new InvalidOperationException("A customized parameter is no longer editable. Reselect the module.");
                            draft.Values[key] = r.Value;
                        }
                    }
                    finally { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); }
                }
                return draft;
            }
            finally
            {
                // Restores the place handler's selection even if loading or applying failed.
                h.SelectedProduct = oldProduct;
                h.SelectedModulCode = oldModule;
                foreach (UpdaterId id in disabled) UpdaterRegistry.EnableUpdater(id);
            }
        }

        /// <summary>
        /// A null draft passes; otherwise the document, product, family type UniqueId and
        /// combination JSON must all still match.
        /// </summary>
        internal static void CheckContext(ModularParameterDraft draft, Document doc, BusbarPluginProduct product, FamilySymbol symbol)
        {
            if (draft is not null && (!doc.Equals(draft.Document) || draft.ProductId != product.Id || draft.SymbolId != symbol.UniqueId || draft.Combination != CombinationKey()))
                throw new InvalidOperationException("The project, family type or combination changed. Reselect the module and reopen Parameters.");
        }

        /// <summary>
        /// The row key is "I:" or "T:" plus the parameter's id. That id is the parameter
        /// definition's id, not the element's, so the same key finds the parameter on a duplicated
        /// type.
        /// </summary>
        private static string Key(Parameter p, bool type) => (type ? "T:" : "I:") + p.Id.IntegerValue;
        private static string Normal(string name) => ModularParameterRules.Normalize(name);
        /// <summary>
        /// A limit parameter sits in the Constraints group and its name ends in a space or
        /// underscore, then "min" or "max", with an optional dot. For example, "Length min" and
        /// "Width_Max." match, but "Lengthmin" does not.
        /// </summary>
        private static bool IsLimit(Parameter p) => (int)p.Definition.ParameterGroup == (int)BuiltInParameterGroup.PG_CONSTRAINTS &&
            System.Text.RegularExpressions.Regex.IsMatch(p.Definition.Name, @"(?:\s|_)(?:min|max)\.?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static IEnumerable<Parameter> Parameters(Element element) => element.GetOrderedParameters().Where(p => p.Definition is not null);

        /// <summary>
        /// Shared parameters also need `UserModifiable`; limit parameters and parameters with no
        /// storage are never editable.
        /// </summary>
        private static bool Editable(Parameter p) => !p.IsReadOnly && (!p.IsShared || p.UserModifiable) && !IsLimit(p) && p.StorageType != StorageType.None;

        /// <summary>
        /// Lengths are always shown in millimetres and angles in decimal degrees, whatever the
        /// project units; every other type uses the parameter's own display unit.
        /// </summary>
        private static DisplayUnitType Unit(Parameter p)
        {
            if (p.Definition.ParameterType == ParameterType.Length) return DisplayUnitType.DUT_MILLIMETERS;
            if (p.Definition.ParameterType == ParameterType.Angle) return DisplayUnitType.DUT_DECIMAL_DEGREES;
            return p.DisplayUnitType;
        }

        /// <summary>
        /// Integers are returned as stored, and plain Number parameters need no conversion. Other
        /// doubles go from internal units to `Unit`; for example, an internal length of 1.0 ft
        /// becomes 304.8 mm.
        /// </summary>
        private static double Number(Parameter p)
        {
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            double value = p.AsDouble();
            return p.Definition.ParameterType == ParameterType.Number ? value : UnitUtils.ConvertFromInternalUnits(value, Unit(p));
        }

        /// <summary>
        /// Builds the canonical text used for row values and comparisons. Yes/No becomes
        /// "Yes"/"No", element ids become their integer text, and numbers use G15 invariant
        /// formatting so they parse back to the same double.
        /// </summary>
        private static string Value(Parameter p)
        {
            if (p.StorageType == StorageType.String) return p.AsString() ?? "";
            if (p.StorageType == StorageType.ElementId) return p.AsElementId().IntegerValue.ToString(CultureInfo.InvariantCulture);
            if (p.StorageType == StorageType.Integer && p.Definition.ParameterType == ParameterType.YesNo) return p.AsInteger() == 1 ? "Yes" : "No";
            return Number(p).ToString("G15", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists the selectable values for ElementId parameters as (id text, label) pairs, sorted
        /// by name and excluding the owning element itself.
        /// </summary>
        private static List<KeyValuePair<string, string>> Choices(Parameter p)
        {
            if (p.StorageType != StorageType.ElementId) return null;
            Document doc = p.Element.Document;
            Element current = doc.GetElement(p.AsElementId());
            IEnumerable<Element> elements;
            // Materials offer every material, and family types offer symbols of the current
            // value's category. Any other reference offers elements of the current value's exact
            // runtime type and element-type kind; with no current element, no candidates are
            // offered.
            if (p.Definition.ParameterType == ParameterType.Material) elements = new FilteredElementCollector(doc).OfClass(typeof(Material));
            else if (p.Definition.ParameterType == ParameterType.FamilyType)
            {
                elements = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol));
                if (current?.Category is not null) elements = elements.Where(e => e.Category?.Id == current.Category.Id);
            }
            else if (current is not null)
            {
                var collector = new FilteredElementCollector(doc);
                if (current is ElementType) collector.WhereElementIsElementType();
                else collector.WhereElementIsNotElementType();
                elements = collector.Where(e => e.GetType() == current.GetType());
            }
            else elements = Enumerable.Empty<Element>();
            var values = elements.Where(e => e.Id != p.Element.Id).OrderBy(e => e.Name).Select(e =>
            {
                string id = e.Id.IntegerValue.ToString(CultureInfo.InvariantCulture);
                return new KeyValuePair<string, string>(id, e is FamilySymbol f ? f.FamilyName + ": " + f.Name : e.Name);
            }).ToList();
            string key = Value(p);
            // The current value is always offered: if no candidate has its id, it is inserted
            // first, labelled by its value string or "None".
            if (values.All(v => v.Key != key)) values.Insert(0, new KeyValuePair<string, string>(key, p.AsValueString() ?? "None"));
            return values;
        }

        /// <summary>
        /// Finds the family's limit for a parameter among instance and type parameters in the
        /// Constraints group. For example, "Length" with suffix "min" normalises to "lengthmin",
        /// matching "Length min" or "Length_Min.". No match gives null; several matches, or a
        /// non-numeric match, throw.
        /// </summary>
        private static double? Limit(FamilyInstance instance, Parameter parameter, string suffix)
        {
            string name = Normal(parameter.Definition.Name) + suffix;
            List<Parameter> matches = Parameters(instance).Concat(Parameters(instance.Symbol))
                .Where(p => (int)p.Definition.ParameterGroup == (int)BuiltInParameterGroup.PG_CONSTRAINTS && Normal(p.Definition.Name) == name).ToList();
            if (matches.Count == 0) return null;
            if (matches.Count != 1) throw new InvalidOperationException("Ambiguous family limit: " + parameter.Definition.Name + " " + suffix);
            Parameter p = matches[0];
            if (p.StorageType != StorageType.Double && p.StorageType != StorageType.Integer) throw new InvalidOperationException("The family limit must be numeric: " + p.Definition.Name);
            return Number(p);
        }

        /// <summary>
        /// Maps shared-parameter GUIDs to their descriptions from the shared parameter file. Any
        /// exception while reading is swallowed, keeping whatever entries were collected before it.
        /// </summary>
        private static Dictionary<Guid, string> SharedDescriptions(UIApplication app)
        {
            var result = new Dictionary<Guid, string>();
            try
            {
                if (app.Application.OpenSharedParameterFile() is DefinitionFile d)
                    foreach (DefinitionGroup g in d.Groups)
                        foreach (ExternalDefinition e in g.Definitions)
                            if (!string.IsNullOrWhiteSpace(e.Description)) result[e.GUID] = e.Description;
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Builds instance rows first, then type rows. Instance parameters appear only if editable,
        /// while type parameters also appear read-only when they have storage and are not limits.
        /// Each row's min/max comes from `Limit`, which can throw on ambiguous limits.
        /// </summary>
        private static List<ModularParameterRow> Rows(FamilyInstance instance, Dictionary<Guid, string> descriptions = null)
        {
            var rows = new List<ModularParameterRow>();
            foreach (bool type in new[] { false, true })
                foreach (Parameter p in Parameters(type ? instance.Symbol : (Element)instance).Where(p => Editable(p) || type && p.StorageType != StorageType.None && !IsLimit(p)))
                {
                    // A unit label is shown only for doubles that go through unit conversion;
                    // integers and plain numbers get none.
                    string unit = p.StorageType == StorageType.Double && p.Definition.ParameterType != ParameterType.Number ? LabelUtils.GetLabelFor(Unit(p)) : "";
                    rows.Add(new ModularParameterRow { Key = Key(p, type), Name = p.Definition.Name, IsType = type, IsReadOnly = !Editable(p),
                        Description = descriptions is not null && p.IsShared && descriptions.TryGetValue(p.GUID, out string d) ? d : null,
                        Group = LabelUtils.GetLabelFor(p.Definition.ParameterGroup), Value = Value(p), Unit = unit, IsYesNo = p.Definition.ParameterType == ParameterType.YesNo,
                        Min = Limit(instance, p, "min"), Max = Limit(instance, p, "max"), Choices = Choices(p) });
                }
            return rows;
        }

        /// <summary>
        /// Lazily yields one row for each numeric, non-limit parameter of the instance or its type
        /// that has at least one min or max limit.
        /// </summary>
        private static IEnumerable<ModularParameterRow> Bounds(FamilyInstance instance)
        {
            foreach (Parameter p in Parameters(instance).Concat(Parameters(instance.Symbol)))
            {
                if (IsLimit(p) || (p.StorageType != StorageType.Double && p.StorageType != StorageType.Integer)) continue;
                double? min = Limit(instance, p, "min"), max = Limit(instance, p, "max");
                if (!min.HasValue && !max.HasValue) continue;
                yield return new ModularParameterRow { Name = p.Definition.Name, Min = min, Max = max, Value = Value(p), Unit = p.Definition.ParameterType == ParameterType.Length ? "mm" : p.Definition.ParameterType == ParameterType.Angle ? "°" : "" };
            }
        }

        /// <summary>
        /// Writes a draft's requested values to the instance. Unchanged values are skipped, values
        /// are parsed by storage type, and the instance is regenerated and validated at the end. An
        /// empty or null draft returns without touching the document.
        /// </summary>
        internal static void Apply(FamilyInstance instance, ModularParameterDraft draft)
        {
            if (draft is null || draft.Values.Count == 0) return;
            Document doc = instance.Document;
            // Any type key makes the instance switch to a duplicate of its type, named with an
            // 8-hex random suffix, so type edits do not reach other instances of the original
            // type.
            if (draft.Values.Keys.Any(k => k.StartsWith("T:")))
                instance.Symbol = (FamilySymbol)instance.Symbol.Duplicate(instance.Symbol.Name + " - Custom " + Guid.NewGuid().ToString("N").Substring(0, 8));
            foreach (KeyValuePair<string, string> pair in draft.Values)
            {
                bool type = pair.Key.StartsWith("T:");
                Parameter p = Parameters(type ? instance.Symbol : (Element)instance).SingleOrDefault(v => Key(v, type) == pair.Key);
                if (p is null || !Editable(p)) throw new InvalidOperationException("A customized parameter is missing or read-only: " + pair.Key);
                if (Value(p) == pair.Value) continue;
                double original; double requested = 0;
                // Numerically equal text such as "300" and "300.0" counts as unchanged and is not
                // written.
                if ((p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer) && ModularParameterRules.TryNumber(Value(p), out original) && ModularParameterRules.TryNumber(pair.Value, out requested) && original == requested) continue;
                bool ok;
                if (p.StorageType == StorageType.String) ok = p.Set(pair.Value ?? "");
                else if (p.StorageType == StorageType.ElementId)
                {
                    // An element id is accepted only if it appears in the parameter's current
                    // choices.
                    if (!int.TryParse(pair.Value, out int id) || Choices(p).All(c => c.Key != pair.Value)) throw new InvalidOperationException(p.Definition.Name + ": choose an available value.");
                    ok = p.Set(new ElementId(id));
                }
                else if (p.Definition.ParameterType == ParameterType.YesNo)
                {
                    if (!new[] { "Yes", "No" }.Contains(pair.Value)) throw new InvalidOperationException(p.Definition.Name + ": choose Yes or No.");
                    ok = p.Set(pair.Value == "Yes" ? 1 : 0);
                }
                else if (!ModularParameterRules.TryNumber(pair.Value, out double n)) throw new InvalidOperationException(p.Definition.Name + ": enter a valid number.");
                else if (p.StorageType == StorageType.Integer)
                {
                    // Integer parameters reject fractions and values outside the int range; for
                    // example, 2.5 is refused.
                    if (n != Math.Truncate(n) || n < int.MinValue || n > int.MaxValue) throw new InvalidOperationException(p.Definition.Name + ": enter a whole number.");
                    ok = p.Set((int)n);
                }
                else
                {
                    // Converts the display value back to internal units; for example, 304.8 mm
                    // becomes 1.0 ft.
                    ok = p.Set(p.Definition.ParameterType == ParameterType.Number ? n : UnitUtils.ConvertToInternalUnits(n, Unit(p)));
                }
                if (!ok) throw new InvalidOperationException("Revit could not apply " + p.Definition.Name + ".");
            }
            doc.Regenerate();
            ValidateApplied(instance, draft);
        }

        /// <summary>
        /// Confirms after regeneration that Revit and the family kept each requested value. It then
        /// checks the SAP ranges and every min/max bound, and throws on the first failure.
        /// </summary>
        internal static void ValidateApplied(FamilyInstance instance, ModularParameterDraft draft)
        {
            if (draft is null || draft.Values.Count == 0) return;
            instance.Document.Regenerate();
            // Read only parameters that remain editable and unlocked after Revit/family rules were applied.
            List<ModularParameterRow> editableRows = Rows(instance);
            // Every requested key must still exist as an editable row after regeneration; formulas
            // or locks may have made it read-only.
            if (draft.Values.Keys.Any(key => editableRows.All(r => r.Key != key || r.IsReadOnly)))
                throw new InvalidOperationException("A customized parameter became unavailable. The operation was cancelled.");
            foreach (ModularParameterRow row in editableRows)
            {
                if (!draft.Values.TryGetValue(row.Key, out string requested)) continue;
                double expected = 0;
                bool bothNumeric = ModularParameterRules.TryNumber(row.Value, out double actual) && ModularParameterRules.TryNumber(requested, out expected);
                // Numbers match within a relative tolerance of 1e-7 × max(1, |actual|); for
                // example, an actual value of 3000 allows a difference of up to 0.0003. Other text
                // must match exactly.
                bool accepted = bothNumeric ? Math.Abs(actual - expected) <= 1e-7 * Math.Max(1, Math.Abs(actual)) : row.Value == requested;
                if (!accepted) throw new InvalidOperationException(row.Name + ": the family or routing rules changed the requested value. The operation was cancelled.");
            }
            ModularSapLimits.Validate(draft, editableRows);
            foreach (ModularParameterRow row in Bounds(instance))
            {
                // Bounds are inclusive, and an unparsable value fails just as an out-of-range one
                // does.
                if (!ModularParameterRules.TryNumber(row.Value, out double value) || !ModularParameterRules.Within(value, row.Min, row.Max))
                    throw new InvalidOperationException(row.Name + ": value must be within " + (row.Min?.ToString(CultureInfo.InvariantCulture) ?? "−∞") + " – " + (row.Max?.ToString(CultureInfo.InvariantCulture) ?? "+∞") + " " + row.Unit + ".");
            }
        }
    }

    /// <summary>
    /// One SAP-side limit, with one or more allowed ranges in millimetres.
    /// </summary>
    internal sealed class ModularSapLimit
    {
        internal string Key;
        internal string Name;
        internal string Characteristic;
        internal string GateKey;
        /// <summary>
        /// Each tuple is (min, max), and a null side is open.
        /// </summary>
        internal List<Tuple<double?, double?>> Ranges = new();
        /// <summary>
        /// Accepts a finite number inside any one range; an empty `Ranges` list rejects every
        /// value.
        /// </summary>
        internal bool Accepts(string text)
        {
            if (!ModularParameterRules.TryNumber(text, out double v) || double.IsNaN(v) || double.IsInfinity(v)) return false;
            return Ranges.Any(r => ModularParameterRules.Within(v, r.Item1, r.Item2));
        }
        /// <summary>
        /// Joins the ranges with " or " and shows a missing bound as "—", for example "Min: 100 mm
        /// / Max: 400 mm or Min: 600 mm / Max: — mm".
        /// </summary>
        internal string Display => string.Join(" or ", Ranges.Select(r => "Min: " + (r.Item1?.ToString(CultureInfo.InvariantCulture) ?? "—") + " mm / Max: " + (r.Item2?.ToString(CultureInfo.InvariantCulture) ?? "—") + " mm"));
    }

    /// <summary>
    /// Number, range and name rules shared by the customisation handlers.
    /// </summary>
    internal static class ModularParameterRules
    {
        /// <summary>
        /// Same reading as the combination matcher: invariant culture, comma as dot, no NaN or
        /// infinity.
        /// </summary>
        internal static bool TryNumber(string text, out double value) => Helpers.CombinationValueMatcher.TryNumber(text, out value);

        /// <summary>
        /// Inclusive range; a missing bound is open.
        /// </summary>
        internal static bool Within(double value, double? min, double? max) => (!min.HasValue || value >= min.Value) && (!max.HasValue || value <= max.Value);

        /// <summary>
        /// Lower case with every character that is not a letter or digit removed, so "Electric
        /// current direction" and "Electric_Current-Direction" compare equal.
        /// </summary>
        internal static string Normalize(string name) => new string((name ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>
        /// The REF a customised STD/X busbar must carry: a custom length ("Special edition A" = 1)
        /// makes it an "X"; otherwise the module keeps its base REF.
        /// </summary>
        internal static string ResolveLengthRef(string baseRef, string liveRef, bool customized, bool specialEditionA)
        {
            // An uncustomised module keeps its base REF even when `specialEditionA` is set.
            if (!customized) return baseRef;
            return specialEditionA ? "X" : baseRef;
        }
    }

    /// <summary>
    /// The pending customisation of a modular family: which document, product and type it was
    /// read for, the requested values and the rows shown to the user.
    /// </summary>
    internal sealed class ModularParameterDraft
    {
        /// <summary>
        /// Compared with `Equals` by `Read` and `CheckContext` to confirm the draft belongs to the
        /// active project.
        /// </summary>
        public Document Document { get; set; }
        public int ProductId { get; set; }
        /// <summary>UniqueId of the family symbol the rows were read from.</summary>
        public string SymbolId { get; set; }
        /// <summary>
        /// `Read` carries these over from the previous draft; `ValidateApplied` checks them through
        /// `ModularSapLimits.Validate`.
        /// </summary>
        public List<ModularSapLimit> SapLimits { get; set; } = new List<ModularSapLimit>();
        /// <summary>JSON snapshot of the combination (ModularParametersHandler.CombinationKey).</summary>
        public string Combination { get; set; }
        /// <summary>Requested values by row key ("I:id" instance, "T:id" type).</summary>
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Filled only by `Read`, from the preview instance.
        /// </summary>
        public List<ModularParameterRow> Rows { get; set; } = new List<ModularParameterRow>();
        /// <summary>
        /// Display lines of the form "name: min – max unit", without duplicates.
        /// </summary>
        public List<string> Constraints { get; set; } = new List<string>();
    }

    /// <summary>
    /// One family parameter as read from the preview instance.
    /// </summary>
    internal sealed class ModularParameterRow
    {
        /// <summary>
        /// "I:" or "T:" plus the parameter id, matching the keys of `ModularParameterDraft.Values`.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public bool IsType { get; set; }
        /// <summary>
        /// True for type parameters that are listed but not editable.
        /// </summary>
        public bool IsReadOnly { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        /// <summary>
        /// Canonical text from `Value`; lengths are in millimetres and angles in degrees.
        /// </summary>
        public string Value { get; set; }
        public string Unit { get; set; }
        public bool IsYesNo { get; set; }
        /// <summary>
        /// Min and Max are in the same display units as `Value`, read from the family's limit
        /// parameters; null means unbounded.
        /// </summary>
        public double? Min { get; set; }
        public double? Max { get; set; }
        /// <summary>Element id text and label, for ElementId parameters; null otherwise.</summary>
        public List<KeyValuePair<string, string>> Choices { get; set; }
    }
}
