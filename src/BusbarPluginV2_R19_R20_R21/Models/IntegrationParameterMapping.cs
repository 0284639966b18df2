/*
 * Plain data holder with no logic that pairs a Revit parameter (id and name) with an external
 * parameter (id and name), along with a rule key, a fixed value, and integer kind and order
 * fields.
 */
namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class IntegrationParameterMapping
    {
        public int Id { get; set; }
        public int RevitParameterId { get; set; }
        public int ExternalParameterId { get; set; }
        public int IntegrationType { get; set; }
        public int MappingKind { get; set; }
        public string RuleKey { get; set; }
        public string ExternalParameterName { get; set; }
        public string RevitParameterName { get; set; }
        public string FixedValue { get; set; }
        /// <summary>
        /// Stored as an int rather than a bool; nothing here limits it to 0 or 1.
        /// </summary>
        public int IsActive { get; set; }
        public int SortOrder { get; set; }
    }
}
