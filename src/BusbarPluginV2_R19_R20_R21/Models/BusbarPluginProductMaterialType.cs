/*
 * Material type record with an id, a display name and an integer status.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginProductMaterialType
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; } = default!;

        [JsonProperty("Status")]
        public int Status { get; set; }
    }
}
