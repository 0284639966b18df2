/*
 * Log entry recording the insertion of one product, by id and name, for a user, plugin, project
 * and current product group.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class PluginInsertLogDto
    {
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("BimUserId")]
        public int? BimUserId { get; set; }

        [JsonProperty("PluginId")]
        public int PluginId { get; set; }

        [JsonProperty("ProjectId")]
        public int ProjectId { get; set; }

        [JsonProperty("ProductId")]
        public int ProductId { get; set; }

        [JsonProperty("ProductName")]
        public string ProductName { get; set; } = default!;

        [JsonProperty("CurrentProductGroupName")]
        public string CurrentProductGroupName { get; set; } = default!;

        /// <summary>
        /// Nullable, so an insert can be logged when no main product group is known.
        /// </summary>
        [JsonProperty("MainProductGroupId")]
        public int? MainProductGroupId { get; set; }
    }
}
