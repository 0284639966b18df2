/*
 * Turns one Revit element's parameters into a list of named characteristic values, driven by a
 * SAP–Revit mapping. ExtractCharacteristics first gathers per-element facts once (special-module
 * status, current direction, window counts) into an ElementInfo. It then runs three passes in a
 * fixed order: fire-barrier rules, special-module direction rules, and finally all normal rules.
 * The order matters because the normal pass skips parameters owned by the first two passes and any
 * characteristic name already added, so earlier passes win. Double values are scaled by the unit
 * factor and rounded to whole numbers before being written as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    public class ParameterProcessor
    {
        private readonly SimplifiedSapRevitMapping _mapping;
        /// <summary>
        /// Multiplier applied to every double parameter before rounding. The angle rule is the
        /// exception: it converts to degrees instead.
        /// </summary>
        private readonly double _unitFactor;

        public ParameterProcessor(SimplifiedSapRevitMapping mapping, double unitFactor)
        {
            _mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
            _unitFactor = unitFactor;
        }

        public List<CharacteristicValue> ExtractCharacteristics(Element element)
        {
            var characteristics = new List<CharacteristicValue>();
            var elementInfo = GatherElementInfo(element);

            ProcessFireBarrierParameters(element, characteristics);
            ProcessSpecialModuleParameters(element, characteristics, elementInfo);
            ProcessNormalParameters(element, characteristics, elementInfo);

            return characteristics;
        }

        private ElementInfo GatherElementInfo(Element element)
        {
            var info = new ElementInfo();

            info.GMarkValue = GetParameterValue(element, ParameterNames.GMarkParameter);
            // An element counts as a special module when its GMark text contains any configured
            // module name, using an ordinal, case-sensitive match.
            info.IsSpecialModule = !string.IsNullOrEmpty(info.GMarkValue) &&
                                  AppConfiguration.SpecialModuleNames.Any(moduleName =>
                                      info.GMarkValue.Contains(moduleName));

            string productGroupRaw = GetParameterValue(element, ParameterNames.ProductGroup);
            info.ProductGroup = ExtractProductGroup(productGroupRaw);

            info.ModuleCode = ExtractModuleCode(element, info.GMarkValue);

            // The direction is read only for special modules. For every other element it stays 0,
            // which DirectionRule would map to the DirectionZero keys.
            if (info.IsSpecialModule)
            {
                var directionParam = element.LookupParameter(ParameterNames.ElectricCurrentDirection);
                if (directionParam != null && directionParam.HasValue)
                {
                    info.ElectricCurrentDirection = directionParam.AsInteger();
                }
            }

            info.WindowInfo = GetWindowParameterInfo(element);

            return info;
        }

        private void ProcessFireBarrierParameters(Element element, List<CharacteristicValue> characteristics)
        {

            // Nothing is emitted for fire barriers, not even the side, unless the Present
            // parameter exists and has a value.
            var fireBarrierPresentRule = _mapping.GetRule("FireBarrier.Present");
            var fireBarrierPresentParam = element.LookupParameter(fireBarrierPresentRule.RevitParameterName);
            if (fireBarrierPresentParam == null || !fireBarrierPresentParam.HasValue) return;

            characteristics.Add(new CharacteristicValue
            {
                Name = fireBarrierPresentRule.ExternalParameterName,
                Value = fireBarrierPresentRule.FixedValue
            });

            var crescentRule = _mapping.GetRule("FireBarrier.SideCrescent");
            var roundRule = _mapping.GetRule("FireBarrier.SideRound");
            var crescentParam = element.LookupParameter(crescentRule.RevitParameterName);
            var roundParam = element.LookupParameter(roundRule.RevitParameterName);

            // Crescent wins when its parameter equals 1. Otherwise the round rule is used when its
            // parameter has any value other than 1, so crescent 0 with round 0 selects round. When
            // neither applies, no side is added.
            var firstMapping = crescentParam != null && crescentParam.HasValue && crescentParam.AsInteger() == 1
                ? crescentRule
                : roundParam != null && roundParam.HasValue && roundParam.AsInteger() != 1
                    ? roundRule
                    : null;

            if (firstMapping != null)
            {
                characteristics.Add(new CharacteristicValue
                {
                    Name = firstMapping.ExternalParameterName,
                    Value = firstMapping.FixedValue
                });
            }
        }

        /// <summary>
        /// Builds a rule key such as "SpecialModule.AO.DirectionZero" for direction 0 and
        /// "SpecialModule.AO.DirectionOther" for any other value.
        /// </summary>
        private string DirectionRule(string parameter, ElementInfo info) =>
            "SpecialModule." + parameter + (info.ElectricCurrentDirection == 0 ? ".DirectionZero" : ".DirectionOther");

        private void ProcessSpecialModuleParameters(Element element, List<CharacteristicValue> characteristics,
            ElementInfo elementInfo)
        {
            if (!elementInfo.IsSpecialModule) return;

            // Each key uses only the rule for the element's current direction, so this pass adds
            // at most two characteristics.
            foreach (var key in new[] { "AO", "AC" })
            {
                var rule = _mapping.GetRule(DirectionRule(key, elementInfo));
                var param = element.LookupParameter(rule.RevitParameterName);
                if (param == null || !param.HasValue) continue;
                if (!ShouldIncludeParameter(element, rule.RevitParameterName, elementInfo.WindowInfo)) continue;
                var value = GetParameterValueForSap(param, rule.RuleKey);
                if (!string.IsNullOrEmpty(value))
                    characteristics.Add(new CharacteristicValue { Name = rule.ExternalParameterName, Value = value });
            }
        }

        private void ProcessNormalParameters(Element element, List<CharacteristicValue> characteristics,
            ElementInfo elementInfo)
        {
            foreach (var rule in _mapping.NormalRules)
            {
                var revitParameterName = rule.RevitParameterName;
                // Takes the first parameter of that name that has a value, treating an empty
                // string as no value, so a same-named parameter with content is still found.
                var param = element.GetParameters(revitParameterName)
                    .FirstOrDefault(x => x.HasValue && (x.StorageType != StorageType.String || !string.IsNullOrEmpty(x.AsString())));
                if (param == null) continue;
                if (!SapExportRules.IsEnabled(element, rule.RuleKey)) continue;
                if (ShouldSkipParameter(revitParameterName)) continue;

                // Parameters bound to fire-barrier rules are always left to the fire-barrier pass,
                // even when that pass added nothing for this element.
                var coveredByFireBarrier = new[] { "FireBarrier.Present", "FireBarrier.SideCrescent", "FireBarrier.SideRound" }
                    .Any(key => _mapping.GetRule(key).RevitParameterName == revitParameterName);
                if (coveredByFireBarrier) continue;

                // In the same way, a special module's direction parameters for its current
                // direction belong to the special-module pass.
                if (elementInfo.IsSpecialModule &&
                    new[] { "AO", "AC" }.Any(key => _mapping.GetRule(DirectionRule(key, elementInfo)).RevitParameterName == revitParameterName)
                ) continue;
                
                string sapParameterName = rule.ExternalParameterName;
                if (string.IsNullOrEmpty(sapParameterName)) continue;
                // The first characteristic with a given name wins, including ones added by the
                // earlier passes.
                if (characteristics.Any(c => c.Name == sapParameterName)) continue;

                if (!ShouldIncludeParameter(element, revitParameterName, elementInfo.WindowInfo, rule.RuleKey)) continue;



                var value = GetParameterValueForSap(param, rule.RuleKey);
                if (!string.IsNullOrEmpty(value))
                    characteristics.Add(new CharacteristicValue { Name = sapParameterName, Value = value });
            }
        }


        private bool ShouldSkipParameter(string parameterName)
        {
            if (parameterName == AppConfiguration.SapParameters.MaterialNumberParameter)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false only to drop window-related parameters that go beyond the element's window
        /// counts; everything else is included. Filtering happens only when the front window-count
        /// parameter was found.
        /// </summary>
        private bool ShouldIncludeParameter(Element element, string revitParameterName, WindowParameterInfo windowInfo, string ruleKey = null)
        {
            // Keys of the form Mapping.PENCERE_OLCUSU_<letter> or ..._<letter>_ARKA map the
            // letters A–E to positions 1–5. For example, ..._C_ARKA gives position 3 and is
            // included only when the back count is 3, 4 or 5, with a missing back count treated as
            // 0. A count above 5 excludes every letter, and keys with any other suffix fall
            // through to the name-based filter below.
            if (windowInfo.HasWindowParameters && ruleKey != null && ruleKey.StartsWith("Mapping.PENCERE_OLCUSU_", StringComparison.Ordinal))
            {
                var suffix = ruleKey.Substring("Mapping.PENCERE_OLCUSU_".Length);
                var isBack = suffix.EndsWith("_ARKA", StringComparison.Ordinal);
                var letter = isBack ? suffix.Substring(0, suffix.Length - "_ARKA".Length) : suffix;
                var index = letter.Length == 1 ? "ABCDE".IndexOf(letter, StringComparison.Ordinal) + 1 : 0;
                if (index > 0)
                {
                    var windowCount = isBack ? (windowInfo.WindowBackCount ?? 0) : windowInfo.WindowCount;
                    return windowCount >= index && windowCount <= 5;
                }
            }

            if (windowInfo.HasWindowParameters && WindowParameterFilter.IsActualWindowParameter(revitParameterName))
            {
                if (!WindowParameterFilter.ShouldIncludeWindowParameter(
                    revitParameterName,
                    windowInfo.WindowCount,
                    windowInfo.WindowBackCount))
                {
                    return false;
                }
            }

            return true;
        }

        private WindowParameterInfo GetWindowParameterInfo(Element element)
        {
            var info = new WindowParameterInfo();

            // The Revit names come from the mapping; a rule with no Revit name is treated as an
            // absent parameter.
            var windowCountParameterName = _mapping.GetRevitNameByRule("Mapping.PENCERE_SAYISI");
            var windowCountParam = windowCountParameterName == null ? null : element.LookupParameter(windowCountParameterName);
            if (windowCountParam != null && windowCountParam.HasValue)
            {
                info.WindowCount = windowCountParam.AsInteger();
                // HasWindowParameters depends only on the front count, and it alone decides
                // whether ShouldIncludeParameter filters at all.
                info.HasWindowParameters = true;
            }

            var windowBackCountParameterName = _mapping.GetRevitNameByRule("Mapping.PENCERE_SAYISI_ARKA");
            var windowBackCountParam = windowBackCountParameterName == null ? null : element.LookupParameter(windowBackCountParameterName);
            if (windowBackCountParam != null && windowBackCountParam.HasValue)
            {
                info.WindowBackCount = windowBackCountParam.AsInteger();
                info.HasBackWindowParameter = true;
            }

            return info;
        }

        /// <summary>
        /// Produces the text sent for a parameter. An empty result makes the callers skip the
        /// characteristic, and any exception while reading also yields an empty result.
        /// </summary>
        private string GetParameterValueForSap(Parameter param, string ruleKey)
        {
            if (!param.HasValue) return "";

            try
            {
                if (ruleKey == "Mapping.ACI")
                {
                    // The angle rule converts radians to whole degrees with invariant formatting,
                    // e.g. 0.7854 × 57.2958 ≈ 45.0, which gives "45".
                    double roundDeg = Math.Round(param.AsDouble() * (180 / Math.PI), MidpointRounding.AwayFromZero);
                    return roundDeg.ToString(CultureInfo.InvariantCulture);
                }

                switch (param.StorageType)
                {
                    case StorageType.Double:
                        // Doubles are scaled by the unit factor and rounded away from zero to an
                        // integer, e.g. 1.5 with a factor of 304.8 is 457.2, which gives "457".
                        int scaledValue = (int)Math.Round(param.AsDouble() * _unitFactor, MidpointRounding.AwayFromZero);
                        return scaledValue.ToString();
                    case StorageType.Integer:
                        return param.AsInteger().ToString();
                    case StorageType.String:
                        return param.AsString() ?? "";
                    case StorageType.ElementId:
                        return param.AsElementId().IntegerValue.ToString();
                    default:
                        return param.AsValueString() ?? "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads a parameter as text for internal checks and returns null when it is missing.
        /// Unlike GetParameterValueForSap, doubles are not scaled.
        /// </summary>
        private string GetParameterValue(Element element, string parameterName)
        {
            var param = element.LookupParameter(parameterName);
            if (param != null && param.HasValue)
            {
                switch (param.StorageType)
                {
                    case StorageType.String:
                        return param.AsString();
                    case StorageType.Integer:
                        return param.AsInteger().ToString();
                    case StorageType.Double:
                        return param.AsDouble().ToString();
                    default:
                        return param.AsValueString();
                }
            }
            return null;
        }

        private string ExtractProductGroup(string productGroupRaw)
        {
            if (string.IsNullOrEmpty(productGroupRaw)) return null;
            var trimmed = productGroupRaw.Trim();

            // Keeps the last space-separated word of the trimmed text, e.g. "Group X 12" gives
            // "12". Text without a space is returned whole.
            int lastSpaceIndex = trimmed.LastIndexOf(' ');
            if (lastSpaceIndex >= 0 && lastSpaceIndex < trimmed.Length - 1)
            {
                return trimmed.Substring(lastSpaceIndex + 1);
            }

            return trimmed;
        }

        /// <summary>
        /// Looks for a module code in the Ref parameter first, then only for TR codes in the GMark
        /// text, and returns null when nothing matches.
        /// </summary>
        private string ExtractModuleCode(Element element, string gMarkValue)
        {
            string refValue = GetParameterValue(element, ParameterNames.Ref);
            if (!string.IsNullOrEmpty(refValue))
            {
                var knownCodes = new[] { "TR31", "TR41", "TR61", "TR71", "STD", "X", "L", "R", "U", "D" };

                // Codes are tested in array order and the first hit wins, so TR codes are found
                // before the single letters they contain: "XTR41" gives "TR41". Equality ignores
                // case but Contains does not, so "std" matches "STD" while "xstd" matches no code
                // from Ref.
                foreach (var code in knownCodes)
                {
                    if (refValue.Equals(code, StringComparison.OrdinalIgnoreCase) ||
                        refValue.Contains(code))
                    {
                        return code;
                    }
                }
            }

            if (!string.IsNullOrEmpty(gMarkValue))
            {
                var trCodesinGmark = new[] { "TR31", "TR41", "TR61", "TR71" };

                foreach (var code in trCodesinGmark)
                {
                    if (gMarkValue.Contains(code))
                    {
                        return code;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Per-element facts gathered once by GatherElementInfo and shared by the three passes.
    /// </summary>
    public class ElementInfo
    {
        public string GMarkValue { get; set; }
        public bool IsSpecialModule { get; set; }
        public int ElectricCurrentDirection { get; set; }
        public WindowParameterInfo WindowInfo { get; set; }
        public string ProductGroup { get; set; }
        public string ModuleCode { get; set; }
    }
}
