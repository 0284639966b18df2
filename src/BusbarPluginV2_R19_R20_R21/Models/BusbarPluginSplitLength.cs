/*
 * Split length entry for a product group, giving the length both in feet and in millimetres, plus
 * a sort index, a default-segmentation flag and status; every field but Id is nullable.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginSplitLength
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProductsGroupId")]
        public int? ProductsGroupId { get; set; }

        [JsonProperty("LengthFt")]
        public float? LengthFt { get; set; }

        [JsonProperty("LengthMm")]
        public float? LengthMm { get; set; }

        [JsonProperty("SortIndex")]
        public int? SortIndex { get; set; }

        [JsonProperty("IsDefaultSegmentation")]
        public sbyte? IsDefaultSegmentation { get; set; }

        [JsonProperty("Status")]
        public bool? Status { get; set; }
    }
}
