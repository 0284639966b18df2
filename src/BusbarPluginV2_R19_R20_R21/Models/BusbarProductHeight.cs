/*
 * Height entry keyed by product group name and conductor, with the busbar height held as text.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarProductHeight
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProductGroupName")]
        public string ProductGroupName { get; set; } = default!;

        [JsonProperty("Conductor")]
        public string Conductor { get; set; } = default!;

        /// <summary>
        /// Stored as a string, so numeric use needs parsing.
        /// </summary>
        [JsonProperty("BusbarHeight")]
        public string BusbarHeight { get; set; } = default!;
    }
}
