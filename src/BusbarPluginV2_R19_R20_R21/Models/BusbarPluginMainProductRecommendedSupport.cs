/*
 * Holds one recommended support row read from JSON, tying a ProductId to a MainProductGroupId and
 * a DockablePaneCategoryId, with SortIndex, Visible and Status.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginMainProductRecommendedSupport
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProductId")]
        public int ProductId { get; set; }

        [JsonProperty("MainProductGroupId")]
        public int MainProductGroupId { get; set; }

        [JsonProperty("DockablePaneCategoryId")]
        public int DockablePaneCategoryId { get; set; }

        /// <summary>
        /// IsWallMounted is the only nullable field here, so it is null when absent. Visible and
        /// Status fall back to 0.
        /// </summary>
        [JsonProperty("IsWallMounted")]
        public sbyte? IsWallMounted { get; set; }

        [JsonProperty("SortIndex")]
        public int SortIndex { get; set; }

        [JsonProperty("Visible")]
        public sbyte Visible { get; set; }

        [JsonProperty("Status")]
        public sbyte Status { get; set; }
    }
}
