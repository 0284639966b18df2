/*
 * Holds three JSON-bound records: a lookup parameter, a built-in parameter group and a data type.
 * The parameter record carries BuiltinParameterGroupId and DataTypeId integers next to the Id
 * fields of the other two records. The parameter can also read its customization flag from a
 * second key spelling.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginLookupParameter
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Guid")]
        public string Guid { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("DataTypeId")]
        public int DataTypeId { get; set; }
        [JsonProperty("Category")]
        public string Category { get; set; }

        /// <summary>
        /// Unlike the other ids in this file, CategoryId is a string.
        /// </summary>
        [JsonProperty("CategoryId")]
        public string CategoryId { get; set; }

        [JsonProperty("BuiltinParameterGroupId")]
        public int BuiltinParameterGroupId { get; set; }
        [JsonProperty("DefaultValue")]
        public string DefaultValue { get; set; }
        /// <summary>
        /// This flag is a nullable sbyte and not a bool, so it binds from a JSON integer and stays
        /// null when absent.
        /// </summary>
        [JsonProperty("IsStartupParameter")]
        public sbyte? IsStartupParameter { get; set; }
        [JsonProperty("UsuableForCustomization")]
        public bool? UsuableForCustomization { get; set; }
        /// <summary>
        /// JsonProperty exposes this private, set-only property to Newtonsoft, so the snake_case
        /// key is also read and copied into UsuableForCustomization. If both keys appear, the one
        /// read last wins. The property has no getter, so it is never written when serializing.
        /// </summary>
        [JsonProperty("usuable_for_customization")]
        private bool? UsuableForCustomizationDatabaseName { set => UsuableForCustomization = value; }
        [JsonProperty("Enable")]
        public int Enable { get; set; }
        
        [JsonProperty("Description")]
        public string Description { get; set; }
    }

    public class BusbarPluginLookupParametersBuiltinParameterGroup
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("ParameterGroupId")]
        public int ParameterGroupId { get; set; }
    }

    public class BusbarPluginLookupParametersDataType
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }
    }
}
