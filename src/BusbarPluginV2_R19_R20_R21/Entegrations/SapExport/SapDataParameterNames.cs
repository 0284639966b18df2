/*
 * Resolves SAP technical parameter names, indexes SAP-to-Revit mapping rows, and filters custom
 * window parameters by window count. SapDataParameterNames turns each member into a lookup key and
 * reads the name from PluginDataStore.IntegrationMappings. SimplifiedSapRevitMapping filters a
 * snapshot of mapping rows once, at construction, into two dictionaries: one keyed by rule key and
 * one keyed by SAP name. WindowParameterFilter is stateless: it translates a custom window name to
 * its special-edition name, then checks it against the cumulative list for the given front or back
 * count. The three classes share no state apart from the PluginDataStore they read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    /// <summary>
    /// SAP Data için parametre isimleri (SAP'den gelen teknik isimler)
    /// </summary>
    public static class SapDataParameterNames
    {
        /// <summary>
        /// Each property is expression-bodied, so every read calls Resolve again with the key
        /// "SapDataParameterNames." plus the member name; nothing is cached here, and the value is
        /// whatever the mapping store returns at that moment.
        /// </summary>
        public static string A => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.A");
        public static string H => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.H");
        public static string AO => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.AO");
        public static string AC => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.AC");
        public static string Angle1 => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.Angle1");
        public static string Start => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.Start");
        public static string L1_N => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.L1_N");
        public static string L2_L1 => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.L2_L1");
        public static string L3_L2 => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.L3_L2");
        public static string PE_L3 => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PE_L3");
        public static string Finish => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.Finish");
        public static string PhaseSequence => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PhaseSequence");
        public static string ThroatLength => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.ThroatLength");
        public static string AxisDimensionG => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.AxisDimensionG");
        public static string AB_Length => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.AB_Length");
        public static string BC_Length => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.BC_Length");
        public static string CD_Length => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.CD_Length");
        public static string DE_Length => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.DE_Length");
        public static string FlangeHeight => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.FlangeHeight");
        public static string FlangeWidth => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.FlangeWidth");
        public static string LegLength => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.LegLength");
        public static string LegBetween => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.LegBetween");
        public static string AT => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.AT");
        public static string BT => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.BT");
        public static string CT => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.CT");
        public static string PA => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PA");
        public static string PB => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PB");
        public static string PC => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PC");
        public static string PD => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PD");
        public static string PE => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PE");
        public static string PA_Back => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PA_Back");
        public static string PB_Back => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PB_Back");
        public static string PC_Back => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PC_Back");
        public static string PD_Back => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PD_Back");
        public static string PE_Back => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.PE_Back");
        public static string KXDirection => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.KXDirection");
        public static string NumberOfWindow => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.NumberOfWindow");
        public static string NumberOfWindow_Back => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.NumberOfWindow_Back");
        public static string FireBarrierStart => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.FireBarrierStart");
        public static string FireBarrierDim => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.FireBarrierDim");
        public static string FireBarrierSide => PluginDataStore.IntegrationMappings.Resolve("SapDataParameterNames.FireBarrierSide");
    }

    /// <summary>
    /// Indexes active mapping rows in two ways: by RuleKey for lookups by rule, and by
    /// ExternalParameterName for rows whose MappingKind is 1, which GetRevitName and
    /// GetAllSapParameters read.
    /// </summary>
    public class SimplifiedSapRevitMapping
    {
        /// <summary>
        /// Keyed by RuleKey with ordinal, case-sensitive comparison; holds every active row whose
        /// IntegrationType is 2.
        /// </summary>
        private readonly Dictionary<string, IntegrationParameterMapping> rules;
        /// <summary>
        /// Holds the subset of rules whose MappingKind is 1, keyed by ExternalParameterName, also
        /// with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string, IntegrationParameterMapping> bySap;

        /// <summary>
        /// Takes the store's snapshot for integration type 2, the same value the main constructor's
        /// filter keeps.
        /// </summary>
        public SimplifiedSapRevitMapping()
            : this(PluginDataStore.IntegrationMappings.GetSnapshot(2))
        {
        }

        public SimplifiedSapRevitMapping(IEnumerable<IntegrationParameterMapping> mappings)
        {
            // Keeps a row only when IntegrationType is 2 and IsActive is 1; ToList materializes
            // the rows so that both dictionaries are built from a single enumeration.
            List<IntegrationParameterMapping> activeRows = mappings
                .Where(x => x.IntegrationType == 2 && x.IsActive == 1)
                .ToList();
            // ToDictionary throws ArgumentException when two active rows share a RuleKey and
            // ArgumentNullException when a RuleKey is null, so a bad snapshot fails at
            // construction rather than at lookup time.
            rules = activeRows.ToDictionary(x => x.RuleKey, StringComparer.Ordinal);
            // The same duplicate and null rules apply to ExternalParameterName, but only among
            // rows whose MappingKind is 1.
            bySap = activeRows
                .Where(x => x.MappingKind == 1)
                .ToDictionary(x => x.ExternalParameterName, StringComparer.Ordinal);
        }

        /// <summary>
        /// Strict lookup: a missing key throws InvalidOperationException naming the key, whereas
        /// GetRevitNameByRule returns null for the same case.
        /// </summary>
        public IntegrationParameterMapping GetRule(string key)
        {
            if (!rules.TryGetValue(key, out IntegrationParameterMapping rule))
                throw new InvalidOperationException("Missing SAP mapping rule: " + key);

            return rule;
        }

        /// <summary>
        /// Filters rules.Values again on every enumeration; it yields the same rows that bySap
        /// holds, but it reaches them through the rule-key table.
        /// </summary>
        public IEnumerable<IntegrationParameterMapping> NormalRules =>
            rules.Values.Where(x => x.MappingKind == 1);

        /// <summary>
        /// Lenient lookup by rule key that returns null when the key is absent; a null key still
        /// throws ArgumentNullException from TryGetValue.
        /// </summary>
        public string GetRevitNameByRule(string key)
        {
            return rules.TryGetValue(key, out IntegrationParameterMapping rule)
                ? rule.RevitParameterName
                : null;
        }

        /// <summary>
        /// Maps a SAP technical name to its Revit parameter name through bySap; matching is
        /// case-sensitive, so a name that differs only in casing returns null.
        /// </summary>
        public string GetRevitName(string sapName)
        {
            return bySap.TryGetValue(sapName, out IntegrationParameterMapping rule)
                ? rule.RevitParameterName
                : null;
        }

        /// <summary>
        /// Returns the live key collection of bySap, not a copy.
        /// </summary>
        public IEnumerable<string> GetAllSapParameters()
        {
            return bySap.Keys;
        }

        public IEnumerable<string> GetAllRevitParameters()
        {
            // Several SAP names can point to the same Revit parameter; Distinct with ordinal
            // comparison returns each Revit name only once.
            return NormalRules.Select(x => x.RevitParameterName).Distinct(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Decides whether a front or back custom window parameter is shown for a given window count.
    /// Count N admits positions 1 through N, because each table entry lists the first N
    /// special-edition names in order.
    /// </summary>
    public class WindowParameterFilter
    {
        // Özel Düzenlenen parametrelerden hangisinin hangi window sayısında gösterileceği
        private static Dictionary<string, int> ParameterOrder => new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            // Window sayısına göre ayrılmış parametreler
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPA, 1},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPB, 2},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPC, 3},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPD, 4},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPE, 5},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPABack, 1},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPBBack, 2},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPCBack, 3},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPDBack, 4},
            {EasyBusbarEntegration.ParameterNames.SpecialEditionPEBack, 5},
        };

        // Window sayısıyla Özel Düzenlenen parametreleri zincirleme birleştirme mapping'i
        private static Dictionary<int, List<string>> WindowToParameterMapping => new Dictionary<int, List<string>>
        {
            { 1, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPA } },
            { 2, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPA, EasyBusbarEntegration.ParameterNames.SpecialEditionPB } },
            { 3, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPA, EasyBusbarEntegration.ParameterNames.SpecialEditionPB, EasyBusbarEntegration.ParameterNames.SpecialEditionPC } },
            { 4, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPA, EasyBusbarEntegration.ParameterNames.SpecialEditionPB, EasyBusbarEntegration.ParameterNames.SpecialEditionPC, EasyBusbarEntegration.ParameterNames.SpecialEditionPD } },
            { 5, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPA, EasyBusbarEntegration.ParameterNames.SpecialEditionPB, EasyBusbarEntegration.ParameterNames.SpecialEditionPC, EasyBusbarEntegration.ParameterNames.SpecialEditionPD, EasyBusbarEntegration.ParameterNames.SpecialEditionPE } },
        };

        /// <summary>
        /// Back-window counterpart of the front table, with keys 1 to 5 only. Like every table in
        /// this class it is an expression-bodied property, so each access builds a new dictionary,
        /// and IsParameterInRange reads it twice per back check.
        /// </summary>
        private static Dictionary<int, List<string>> WindowBackToParameterMapping => new Dictionary<int, List<string>>
        {
            { 1, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPABack } },
            { 2, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPABack, EasyBusbarEntegration.ParameterNames.SpecialEditionPBBack } },
            { 3, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPABack, EasyBusbarEntegration.ParameterNames.SpecialEditionPBBack, EasyBusbarEntegration.ParameterNames.SpecialEditionPCBack } },
            { 4, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPABack, EasyBusbarEntegration.ParameterNames.SpecialEditionPBBack, EasyBusbarEntegration.ParameterNames.SpecialEditionPCBack, EasyBusbarEntegration.ParameterNames.SpecialEditionPDBack } },
            { 5, new List<string> { EasyBusbarEntegration.ParameterNames.SpecialEditionPABack, EasyBusbarEntegration.ParameterNames.SpecialEditionPBBack, EasyBusbarEntegration.ParameterNames.SpecialEditionPCBack, EasyBusbarEntegration.ParameterNames.SpecialEditionPDBack, EasyBusbarEntegration.ParameterNames.SpecialEditionPEBack } },
        };

        /// <summary>
        /// Check if parameter should be included based on window count
        /// İlgili penceredeki pozisyon ve aşağıdakiler (maksimum 5 window)
        /// </summary>
        /// <param name="parameterName">Parameter name to check</param>
        /// <param name="windowCount">Number of windows (1-5)</param>
        /// <param name="windowBackCount">Number of back windows (1-5)</param>
        /// <returns>True if parameter should be included</returns>
        public static bool ShouldIncludeWindowParameter(string parameterName, int windowCount, int? windowBackCount = null)
        {
            // Any name outside the nine custom window names passes through, so this filter only
            // ever drops custom window parameters.
            if (!IsActualWindowParameter(parameterName))
            {
                return true; // Non-window parameters always included
            }

            // When no special-edition name is found, the parameter is kept rather than dropped.
            string specialEditionParam = GetSpecialEditionParameter(parameterName);
            if (string.IsNullOrEmpty(specialEditionParam))
            {
                return true; // Unknown parameter - include by default
            }

            // Front or back is decided by a case-sensitive search for "Back" in the resolved
            // special-edition name, so the routing depends on the text of those names.
            bool isBackWindow = specialEditionParam.Contains("Back");

            // For normal windows
            if (!isBackWindow && IsParameterInRange(specialEditionParam, windowCount, false))
            {
                // Example: PBCustom with windowCount 3 resolves to SpecialEditionPB, which is in
                // the count-3 list (PA, PB, PC), so it is kept; PDCustom with the same count is
                // not in that list and falls through to false.
                return true;
            }

            // For back windows - only if they have a value
            if (isBackWindow && windowBackCount.HasValue && IsParameterInRange(specialEditionParam, windowBackCount.Value, true))
            {
                // A back parameter is kept only when windowBackCount has a value and the matching
                // list contains it; with a null windowBackCount every back window parameter is
                // dropped.
                return true;
            }

            // Also reached for counts outside 1 to 5, since the tables have no such keys; for
            // example, windowCount 0 drops every front window parameter.
            return false;
        }

        /// <summary>
        /// Check if parameter is one of the custom window parameters
        /// </summary>
        public static bool IsActualWindowParameter(string parameterName)
        {
            // Nine names are recognized: five front custom names and four back ones.
            string[] windowParams = new[]
            {
                EasyBusbarEntegration.ParameterNames.PACustom,
                EasyBusbarEntegration.ParameterNames.PBCustom,
                EasyBusbarEntegration.ParameterNames.PCCustom,
                EasyBusbarEntegration.ParameterNames.PDCustom,
                EasyBusbarEntegration.ParameterNames.PECustom,
                EasyBusbarEntegration.ParameterNames.PABackCustom,
                EasyBusbarEntegration.ParameterNames.PBBackCustom,
                EasyBusbarEntegration.ParameterNames.PCBackCustom,
                EasyBusbarEntegration.ParameterNames.PDBackCustom,
            };

            // Enumerable.Contains uses the default, case-sensitive string comparison, unlike the
            // case-insensitive dictionaries in this class, so only exact-case names go on to
            // translation and filtering.
            return windowParams.Contains(parameterName);
        }

        /// <summary>
        /// Map custom parameter name to Special Edition parameter name
        /// PA_Custom bir alt parametredeki ismini (PA) döndürür, düzenlenen PA parametresi bu olmadığı için
        /// </summary>
        private static Dictionary<string, string> CustomToSpecialEditionMapping => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { EasyBusbarEntegration.ParameterNames.PACustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPA },
            { EasyBusbarEntegration.ParameterNames.PBCustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPB },
            { EasyBusbarEntegration.ParameterNames.PCCustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPC },
            { EasyBusbarEntegration.ParameterNames.PDCustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPD },
            { EasyBusbarEntegration.ParameterNames.PECustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPE },
            { EasyBusbarEntegration.ParameterNames.PABackCustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPABack },
            { EasyBusbarEntegration.ParameterNames.PBBackCustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPBBack },
            { EasyBusbarEntegration.ParameterNames.PCBackCustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPCBack },
            { EasyBusbarEntegration.ParameterNames.PDBackCustom, EasyBusbarEntegration.ParameterNames.SpecialEditionPDBack },
            { EasyBusbarEntegration.ParameterNames.SpecialEditionPEBack, EasyBusbarEntegration.ParameterNames.SpecialEditionPEBack }
        };

        /// <summary>
        /// Custom window parameter'ı Special Edition parameter name'ine çevirir
        /// </summary>
        private static string GetSpecialEditionParameter(string parameterName)
        {
            // A null or empty name returns null, which ShouldIncludeWindowParameter treats as
            // keep; checking it first also avoids the ArgumentNullException that a null key would
            // raise in the dictionary lookups.
            if (string.IsNullOrEmpty(parameterName))
                return null;

            // Check direct mapping first (custom -> special edition)
            if (CustomToSpecialEditionMapping.ContainsKey(parameterName))
                return CustomToSpecialEditionMapping[parameterName];

            // If it's already a special edition parameter, return as-is
            if (ParameterOrder.ContainsKey(parameterName))
                return parameterName;

            // The name is neither a custom name nor a special-edition name; each lookup above also
            // rebuilt its dictionary, because these tables are expression-bodied properties.
            return null;
        }

        /// <summary>
        /// Check if Özel Düzenlenen parametre belirtilen window sayısındaki range'de
        /// PA-PE,PA_Back-PE_Back parametreleri window sayısında gösterilsin mi kontrol edilir
        /// </summary>
        private static bool IsParameterInRange(string specialEditionParam, int windowCount, bool isBack)
        {
            // Only the keys of ParameterOrder are consulted here; the cumulative lists below, not
            // its position numbers, decide the range.
            if (!ParameterOrder.ContainsKey(specialEditionParam))
                return false;

            // ShouldIncludeWindowParameter passes true only for names containing "Back", so a
            // front name is never checked against the back lists.
            if (isBack)
            {
                // For back windows, check WindowBackToParameterMapping
                if (!WindowBackToParameterMapping.ContainsKey(windowCount))
                    return false;

                // Case-insensitive match against the first windowCount back names; for example,
                // count 2 admits only the SpecialEditionPABack and SpecialEditionPBBack entries.
                return WindowBackToParameterMapping[windowCount].Any(p => string.Equals(p, specialEditionParam, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // For normal windows, check WindowToParameterMapping
                if (!WindowToParameterMapping.ContainsKey(windowCount))
                    return false;

                // Same check against the front lists; for example, windowCount 5 admits
                // SpecialEditionPA through SpecialEditionPE, while windowCount 1 admits only
                // SpecialEditionPA.
                return WindowToParameterMapping[windowCount].Any(p => string.Equals(p, specialEditionParam, StringComparison.OrdinalIgnoreCase));
            }
        }

    }
}
