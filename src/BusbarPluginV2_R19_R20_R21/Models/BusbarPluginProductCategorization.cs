/*
 * Holds one product categorization record read from JSON, with two nullable sbyte flags and an int
 * Status.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginProductCategorization
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Both flags are nullable sbyte and stay null when their keys are absent.
        /// </summary>
        [JsonProperty("FilterByProductGroup")]
        public sbyte? FilterByProductGroup { get; set; }

        [JsonProperty("AppliesCombinationParameters")]
        public sbyte? AppliesCombinationParameters { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }
    }
}
