/*
 * Plain record for one colour entry (RAL code, hex colour, description, variant, SAP
 * characteristic value, sort order, status and timestamps), with Json.NET attributes tying each
 * property to a JSON field of the same name.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class ProductRalCode
    {
        /// <summary>
        /// Id and SortOrder are unsigned, so they cannot hold negative values.
        /// </summary>
        [JsonProperty("Id")] public uint Id { get; set; }
        [JsonProperty("SapCharacteristicValue")] public string SapCharacteristicValue { get; set; }
        [JsonProperty("Description")] public string Description { get; set; }
        [JsonProperty("RalCode")] public string RalCode { get; set; }
        [JsonProperty("HexColor")] public string HexColor { get; set; }
        [JsonProperty("VariantCode")] public string VariantCode { get; set; }
        [JsonProperty("SortOrder")] public uint SortOrder { get; set; }
        [JsonProperty("Status")] public bool Status { get; set; }
        [JsonProperty("CreatedAt")] public DateTime CreatedAt { get; set; }
        [JsonProperty("UpdatedAt")] public DateTime UpdatedAt { get; set; }
    }
}
