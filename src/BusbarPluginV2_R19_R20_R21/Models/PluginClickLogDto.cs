/*
 * Log entry recording a button click: user, optional BIM user, plugin, project, button text and
 * optional id, current product group and optional main group id, and an optional click time.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class PluginClickLogDto
    {
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("BimUserId")]
        public int? BimUserId { get; set; }

        [JsonProperty("PluginId")]
        public int PluginId { get; set; }

        [JsonProperty("ProjectId")]
        public int ProjectId { get; set; }

        [JsonProperty("ButtonText")]
        public string ButtonText { get; set; } = default!;

        /// <summary>
        /// Optional, so a click can be logged by ButtonText alone.
        /// </summary>
        [JsonProperty("ButtonId")]
        public int? ButtonId { get; set; }

        [JsonProperty("CurrentProductGroupName")]
        public string CurrentProductGroupName { get; set; } = default!;

        [JsonProperty("MainProductGroupId")]
        public int? MainProductGroupId { get; set; }

        /// <summary>
        /// Nullable, so the entry can be built without a click time.
        /// </summary>
        [JsonProperty("ClickedAt")]
        public DateTime? ClickedAt { get; set; }
    }
}
