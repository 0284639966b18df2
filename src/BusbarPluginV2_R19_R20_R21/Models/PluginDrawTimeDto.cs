/*
 * Log entry recording how long a draw took for a user, plugin, project and product group.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class PluginDrawTimeDto
    {
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("BimUserId")]
        public int? BimUserId { get; set; }

        [JsonProperty("PluginId")]
        public int PluginId { get; set; }

        [JsonProperty("ProjectId")]
        public int ProjectId { get; set; }

        [JsonProperty("CurrentProductGroupName")]
        public string CurrentProductGroupName { get; set; } = default!;

        /// <summary>
        /// Not nullable here, unlike in the click and insert logs, so an unset value is written as
        /// 0.
        /// </summary>
        [JsonProperty("MainProductGroupId")]
        public int MainProductGroupId { get; set; }

        /// <summary>
        /// With default Newtonsoft.Json settings a TimeSpan is written as a "hh:mm:ss" string; 90
        /// seconds becomes "00:01:30".
        /// </summary>
        [JsonProperty("DrawTime")]
        public TimeSpan DrawTime { get; set; }
    }
}
