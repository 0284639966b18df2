/*
 * Pairs a parameter name with an action and a set of rule keys. FindForField returns the first
 * config whose keys contain "Mapping." plus the field key, so "UZUNLUK" matches "Mapping.UZUNLUK",
 * or null if none match; the default empty key array never matches.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    public class ParameterConfig
    {
        public string ParameterName { get; set; }
        public Action<Element, object, double, ElementJsonDatas, Document> Action { get; set; }
        public static ParameterConfig FindForField(IEnumerable<ParameterConfig> configurations, string fieldKey)
            => configurations.FirstOrDefault(x => x.MappingRuleKeys.Contains($"Mapping.{fieldKey}"));
        public string[] MappingRuleKeys { get; set; } = new string[0];
    }
}
