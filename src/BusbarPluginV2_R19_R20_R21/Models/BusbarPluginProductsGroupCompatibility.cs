/*
 * Holds one compatibility row read from JSON, pairing a ProductId with a MainGroupId; only Status
 * is nullable.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginProductsGroupCompatibility
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("ProductId")] public int ProductId { get; set; }
        [JsonProperty("MainGroupId")] public int MainGroupId { get; set; }
        [JsonProperty("Status")] public sbyte? Status { get; set; }
    }

}
