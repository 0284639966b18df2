/*
 * Supports placement of modular busbar parts by checking custom dimensions against SAP limits. It
 * also holds sets of module type codes and two Revit callbacks that let transactions and family
 * loads finish without prompts. The usual SAP path is: Required decides whether a module needs
 * limits, Request builds the search from the module and the chosen combination, LoadAsync fetches
 * the product, Map ties its characteristics to the family's editable parameter rows, and Validate
 * checks a draft against the stored limits. Every SAP step reports a problem by throwing
 * InvalidOperationException with a user-readable message. Trace appends JSON-line diagnostics
 * beside this flow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    internal static class ModularSapLimits
    {
        /// <summary>
        /// Serializes the directory creation and file append in Trace, so concurrent callers in
        /// this process do not interleave lines in the day's file.
        /// </summary>
        private static readonly object DiagnosticLock = new object();

        /// <summary>
        /// Writes one JSON line holding a timestamp and the given object to a file named by the
        /// local date, so each day gets its own file. The catch swallows every exception, so a
        /// failed write never reaches the caller.
        /// </summary>
        internal static void Trace(object details)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVEREN Busbar V2", "Diagnostics");
                lock (DiagnosticLock) { Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "sap-customization-" + DateTime.Now.ToString("yyyyMMdd") + ".jsonl"), Newtonsoft.Json.JsonConvert.SerializeObject(new { timestamp = DateTimeOffset.Now, details }) + Environment.NewLine); }
            }
            catch { }
        }
        /// <summary>
        /// Removes a trailing parenthesized note that contains "mm", "min." or "max." before
        /// normalizing. For example, "Leg Length (min. 50)" becomes "Leg Length", so a row still
        /// matches its alias when the family adds unit or range hints to the name.
        /// </summary>
        private static string Normal(string value) { return ModularParameterRules.Normalize(System.Text.RegularExpressions.Regex.Replace(value ?? "", @"\s*\([^)]*(?:mm|min\.|max\.)[^)]*\)\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)); }
        /// <summary>
        /// Returns false for a null module. Because &amp;&amp; binds tighter than ||, the result is
        /// true when the subcategory name contains "connection" plus "panel" or "transform", or
        /// when the code is one of the listed prefixes followed by a digit: "PL3" matches, "PLX"
        /// does not. An unknown subcategory gives an empty name, so only the code test can pass.
        /// </summary>
        internal static bool Required(BusbarPluginProductsDockablePaneModulCodes module)
        {
            if (module == null) return false;
            var group = Data.PluginDataStore.DockablePaneModulesSubCategories.FirstOrDefault(c => c.Id == module.SubCategoryNameId)?.Name ?? "";
            var code = module.RefValue ?? module.ModulName ?? "";
            return group.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (group.IndexOf("panel", StringComparison.OrdinalIgnoreCase) >= 0 || group.IndexOf("transform", StringComparison.OrdinalIgnoreCase) >= 0)
                || Regex.IsMatch(code, @"^(P|PL|PR|PU|PD|TR|TU|TD|TL|TS)\d", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Checks each input in turn and throws at the first gap, so a request is only built when
        /// every SAP field can be filled.
        /// </summary>
        internal static BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI.ProductSearchRequest Request(
            BusbarPluginProductsDockablePaneModulCodes module, CombinationEntry combo)
        {
            if (combo == null) throw new InvalidOperationException("Select a busbar combination before requesting SAP limits.");
            if (PluginDataStore.Products.FirstOrDefault(p => p.Id == module?.ProductId) == null)
                throw new InvalidOperationException("The selected module is not linked to a product in the catalog.");
            string moduleCode = (module.ModulName ?? "").Trim();
            // The trimmed module name must be letters followed by digits only: "PL12" passes,
            // while "PL-12", "PL 12" and "12" are rejected.
            if (!Regex.IsMatch(moduleCode, @"^[A-Za-z]+\d+$"))
                throw new InvalidOperationException("The selected module has no unambiguous SAP module code.");

            var group = PluginDataStore.MainProductGroups.FirstOrDefault(g =>
                string.Equals(g.ProductGroupName?.Trim(), combo.ProductGroupName?.Trim(), StringComparison.OrdinalIgnoreCase));
            // The catalog's spelling is preferred, with the combination's name as fallback. A
            // leading "E-LINE " is stripped and the rest upper-cased, so "E-Line kx" becomes "KX".
            string mainGroup = Regex.Replace((group?.ProductGroupName ?? combo.ProductGroupName ?? "").Trim(),
                @"^E-LINE\s+", "", RegexOptions.IgnoreCase).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(mainGroup))
                throw new InvalidOperationException("Select a main product group before requesting SAP limits.");

            // Configurations and ConductorCodes are parallel comma lists: the position of the
            // combination's conductor in the first picks its code in the second. For example,
            // "3P,4P" with "3,4" and conductor "4P" gives index 1, code 4, and later "04".
            var conductors = (group?.Configurations ?? "").Split(',');
            var conductorCodes = (group?.ConductorCodes ?? "").Split(',');
            int index = Array.FindIndex(conductors, c => c.Trim().Equals(combo.Conductor?.Trim(), StringComparison.OrdinalIgnoreCase));
            // Fails if the conductor is absent, the code list is shorter, either code is not an
            // integer, or the current is not a positive number.
            if (index < 0 || index >= conductorCodes.Length || !int.TryParse(conductorCodes[index].Trim(), out int countCode)
                || !int.TryParse(combo.BusbarCode, out int currentCode) || !ModularParameterRules.TryNumber(combo.Amper, out double currentValue) || currentValue <= 0)
                throw new InvalidOperationException("The combination is missing valid SAP current/conductor codes.");

            string material = (combo.Material ?? "").Trim().ToLowerInvariant();
            // Accepts English or Turkish spellings. If both words appear, aluminum wins because it
            // is tested first in the ternary below.
            bool aluminum = material.Contains("alum") || material.Contains("alüm"), copper = material.Contains("copper") || material.Contains("bakır");
            if (!aluminum && !copper)
                throw new InvalidOperationException("The combination material cannot be mapped to SAP.");

            // Numbers are formatted with the invariant culture: a current of 1600 becomes "1600
            // A", and codes are zero-padded to two digits, so 5 becomes "05".
            return new BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI.ProductSearchRequest
            {
                ModulKodu = moduleCode,
                IletkenCinsi = aluminum ? "Alüminyum" : "Bakır",
                AnaUrunGrubu = mainGroup,
                AkimTanimi = currentValue.ToString("G15", CultureInfo.InvariantCulture) + " A",
                AnmaAkimi = currentCode.ToString("D2", CultureInfo.InvariantCulture),
                IletkenSayisi = countCode.ToString("D2", CultureInfo.InvariantCulture)
            };
        }
        /// <summary>
        /// Creates and disposes a client per call with no timeout, so only the cancellation token
        /// can end a request that never answers.
        /// </summary>
        internal static async System.Threading.Tasks.Task<BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI.Product> LoadAsync(
            BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI.ProductSearchRequest request,
            System.Threading.CancellationToken cancellationToken)
        {
            using (var client = new System.Net.Http.HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
                return await new BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI.Service.ApiClient(client)
                    .SearchProductAsync(request, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// A blank bound means that side is open and returns null. Text that is present but not
        /// numeric throws instead of being dropped, so a bad limit cannot silently widen a range.
        /// </summary>
        private static double? Bound(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (!ModularParameterRules.TryNumber(value, out double parsed)) throw new InvalidOperationException("SAP returned an invalid numeric limit: " + value);
            return parsed;
        }
        /// <summary>
        /// Turns SAP characteristics into limits keyed by family rows. Each ATNAM is looked up in
        /// the alias table, whose names are tried in order; the first name that matches any
        /// writable, non-Yes/No row wins, and it must match exactly one row. Characteristics
        /// without an alias, a matching row or any bounded constraint are skipped. The method
        /// throws when the product has no characteristics or when nothing matches at all.
        /// </summary>
        internal static List<ModularSapLimit> Map(
            BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI.Product product, List<ModularParameterRow> rows)
        {
            if (product?.Characteristics == null || product.Characteristics.Count == 0)
                throw new InvalidOperationException("SAP returned no product characteristics. Customization cannot be validated.");

            var aliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["FLANS_ENI"] = new[] { "Flange Width Custom", "Flange Width" },
                ["FLANS_BOYU"] = new[] { "Flange Height Custom", "Flange Height" },
                ["BACAK_ARASI"] = new[] { "Leg Between Custom", "Leg Between" },
                ["BACAK_BOYU"] = new[] { "Leg Length Custom", "Leg Length" },
                ["UZUNLUK"] = new[] { "A custom" },
                ["YUVARLAK"] = new[] { "AO custom" },
                ["AY"] = new[] { "AC custom" },
                ["BASLANGIC"] = new[] { "Start custom", "L1" },
                ["BITIS"] = new[] { "Finish custom" },
                ["L1_N"] = new[] { "L1-N custom" },
                ["L2_L1"] = new[] { "L2-L1 custom" },
                ["L3_L2"] = new[] { "L3-L2 custom" },
                ["PE_L3"] = new[] { "PE-L3 custom" },
                ["A_B"] = new[] { "A-B custom" },
                ["B_C"] = new[] { "B-C custom" },
                ["C_D"] = new[] { "C-D custom" },
                ["D_E"] = new[] { "D-E custom" },
                ["EKSEN_OLCUSU"] = new[] { "Axis Dimension custom" },
                ["BOGAZ_BOYU"] = new[] { "Throat Length custom" }
            };

            // Records which flag classes the product declares; circular is YUVARLAK and angular is
            // AY.
            bool hasCircular = product.Characteristics.Any(c => string.Equals(c.ATNAM?.Trim(), "YUVARLAK", StringComparison.OrdinalIgnoreCase));
            bool hasAngular = product.Characteristics.Any(c => string.Equals(c.ATNAM?.Trim(), "AY", StringComparison.OrdinalIgnoreCase));
            bool hasFlag = product.Characteristics.Any(c => string.Equals(c.ATNAM?.Trim(), "BAYRAK OLCUSU", StringComparison.OrdinalIgnoreCase));

            // Some exported SAP products expose both or neither class codes while
            // representing one explicit flag class. Only the owning family's
            // unambiguous connection-direction gate resolves product direction;
            // SAP does not receive the family value.
            if (hasFlag && hasCircular == hasAngular)
            {
                // SingleOrDefault throws if two Yes/No rows normalize to this name, so a
                // duplicated direction parameter also stops mapping.
                var connection = rows.SingleOrDefault(r => r.IsYesNo && Normal(r.Name) == "electriccurrentdirection");
                if (connection == null)
                    throw new InvalidOperationException("SAP flag limits require an unambiguous family connection direction.");
                // Only the exact value "No" selects circular; any other value, including an empty
                // one, selects angular.
                hasCircular = connection.Value == "No";
                hasAngular = !hasCircular;
            }

            // The flag size is added only when exactly one class is active. Circular maps it to
            // "AC custom" and angular to "AO custom"; otherwise BAYRAK OLCUSU has no alias and is
            // skipped below.
            if (hasCircular != hasAngular)
                aliases["BAYRAK OLCUSU"] = new[] { hasCircular ? "AC custom" : "AO custom" };

            var result = new List<ModularSapLimit>();
            foreach (var c in product.Characteristics)
            {
                // Do not retain or validate an inactive flag class. Family dependency writes will
                // independently clear its Length.
                if (hasFlag && ((hasCircular && string.Equals(c.ATNAM?.Trim(), "AY", StringComparison.OrdinalIgnoreCase))
                    || (hasAngular && string.Equals(c.ATNAM?.Trim(), "YUVARLAK", StringComparison.OrdinalIgnoreCase)))) continue;
                if (!aliases.TryGetValue(c.ATNAM?.Trim() ?? "", out string[] aliasNames)) continue;
                // Select is lazy, so later alias names are searched only when the earlier ones
                // found no row.
                var matches = aliasNames.Select(name => rows.Where(r => !r.IsReadOnly && !r.IsYesNo && Normal(r.Name) == Normal(name)).ToList()).FirstOrDefault(list => list.Count > 0);
                if (matches == null) continue;
                if (matches.Count != 1)
                    throw new InvalidOperationException("Ambiguous SAP parameter mapping: " + c.ATNAM);
                var row = matches[0];
                    var limit = new ModularSapLimit { Key = row.Key, Name = row.Name, Characteristic = c.ATNAM };
                    // The gate is a writable Yes/No row whose normalized name, with
                    // "specialedition" removed, equals this row's name without "custom". There are
                    // two extra cases: stem "legbetween" also accepts
                    // "specialeditionlegbetweenlength", and "l1" accepts "startspecialedition".
                    string stem = Normal(row.Name).Replace("custom", "");
                    var gates = rows.Where(r => r.IsYesNo && !r.IsReadOnly && (
                        Normal(r.Name).Replace("specialedition", "") == stem
                        || (stem == "legbetween" && Normal(r.Name) == "specialeditionlegbetweenlength")
                        || (stem == "l1" && Normal(r.Name) == "startspecialedition"))).ToList();
                // If there are zero or several candidates, GateKey stays null and Validate treats
                // the limit as ungated.
                if (gates.Count == 1) limit.GateKey = gates[0].Key;
                // A null constraint list counts as empty, and each constraint with at least one
                // bound becomes one range. Min above max throws, while min equal to max is
                // allowed.
                foreach (var con in c.Constraints ?? new List<BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI.Constraint>())
                {
                    double? min = Bound(con.MIN_D), max = Bound(con.MAX_D);
                    if (min == null && max == null) continue;
                    if (min != null && max != null && min > max) throw new InvalidOperationException("SAP returned an inverted range for " + c.ATNAM);
                    limit.Ranges.Add(new Tuple<double?, double?>(min, max));
                }
                if (limit.Ranges.Count == 0) continue;
                // Two characteristics resolving to one row throw. The inactive-class skip above
                // stops this case: with circular active, AY is dropped, so only BAYRAK OLCUSU maps
                // to "AC custom".
                if (result.Any(l => l.Key == limit.Key)) throw new InvalidOperationException("SAP returned duplicate limits for " + row.Name);
                result.Add(limit);
            }
            if (result.Count == 0) throw new InvalidOperationException("No SAP limits could be matched to this family's editable dimensions.");
            return result;
        }
        /// <summary>
        /// Checks only limits that matter for this edit. A gate whose value is not "Yes" skips its
        /// limit, and a limit is checked only if the draft changed its value or its gate. A GateKey
        /// with no matching row is treated as ungated. The first failure throws a message showing
        /// the permitted ranges; a missing value row also fails.
        /// </summary>
        internal static void Validate(ModularParameterDraft draft, List<ModularParameterRow> rows)
        {
            foreach (var limit in draft.SapLimits)
            {
                var gate = limit.GateKey == null ? null : rows.SingleOrDefault(r => r.Key == limit.GateKey);
                // Disabled flag parameters are ignored by the family and must not block placement.
                if (gate != null && gate.Value != "Yes") continue;
                if (!draft.Values.ContainsKey(limit.Key) && (gate == null || !draft.Values.ContainsKey(gate.Key))) continue;
                var row = rows.SingleOrDefault(r => r.Key == limit.Key);
                if (row == null || !limit.Accepts(row.Value))
                    throw new InvalidOperationException(limit.Name + ": SAP permits " + limit.Display + ".");
            }
        }
    }

    /// <summary>
    /// Case-insensitive module code sets. Elbow holds exactly the codes of both swap sets, so a
    /// code added to one swap set is not treated as an elbow unless it is also added here.
    /// </summary>
    internal static class BusbarModuleTypes
    {
        public static readonly HashSet<string> HeightWidthSwap = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "U", "D", "KDR", "KUR", "KUL", "KDL", "UV", "DV"
        };

        public static readonly HashSet<string> WidthHeightSwap = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "L", "R", "KRD", "KRU", "KLU", "KLD", "LH", "RH"
        };

        public static readonly HashSet<string> Elbow = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "U", "D", "L", "R", "KDR", "KUR", "KUL", "KDL", "UV", "DV", "KRD", "KRU", "KLU", "KLD", "LH", "RH"
        };

        public static readonly HashSet<string> TModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TO", "TYR", "TYL"
        };
    }

    /// <summary>
    /// Failure preprocessor that silently deletes all warnings and tries a fixed list of resolutions for errors,
    /// so the operation completes without a blocking modal dialog. Rolls back if an error cannot be resolved.
    /// </summary>
    internal class ConnectivityFailureHandler : IFailuresPreprocessor
    {
        /// <summary>
        /// Handles failures in the order returned. Warnings are deleted, and each error takes the
        /// first resolution it offers from the list, which tries SetValue before DeleteElements. An
        /// error offering none of them stops the loop and rolls back the whole transaction.
        /// Failures of any other severity are left as they are, and the result is Continue.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                FailureSeverity severity = failure.GetSeverity();
                if (severity == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(failure);
                    continue;
                }

                if (severity == FailureSeverity.Error)
                {
                    FailureResolutionType[] preferredResolutions =
                    {
                        FailureResolutionType.SetValue,
                        FailureResolutionType.FixElements,
                        FailureResolutionType.DetachElements,
                        FailureResolutionType.UnlockConstraints,
                        FailureResolutionType.QuitEditMode,
                        FailureResolutionType.DeleteElements,
                        FailureResolutionType.Others
                    };

                    bool resolved = false;
                    foreach (FailureResolutionType resolution in preferredResolutions)
                    {
                        if (!failure.HasResolutionOfType(resolution)) continue;
                        failure.SetCurrentResolutionType(resolution);
                        accessor.ResolveFailure(failure);
                        resolved = true;
                        break;
                    }

                    if (!resolved) return FailureProcessingResult.ProceedWithRollBack;
                    continue;
                }
            }
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Load options that always accept loading the busbar family over whatever copy may already live in the project,
    /// without prompting the user.
    /// </summary>
    internal class SilentFamilyLoadOptions : IFamilyLoadOptions
    {
        /// <summary>
        /// Returning true lets the load proceed even when the family is in use. Passing false for
        /// overwriteParameterValues keeps the parameter values already in the project.
        /// </summary>
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = false;
            return true;
        }

        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse, out FamilySource source,
            out bool overwriteParameterValues)
        {
            // For a shared nested family, the copy inside the loaded family file replaces the one
            // in the project.
            source = FamilySource.Family;
            overwriteParameterValues = false;
            return true;
        }
    }
}
