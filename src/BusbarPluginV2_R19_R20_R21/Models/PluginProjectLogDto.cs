/*
 * Summary log for a whole project run: user and plugin, project name, line and product totals,
 * duration in whole seconds, error count and status. The project payload, error details, Revit
 * version and plugin version travel as plain strings.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class PluginProjectLogDto
    {
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("BimUserId")]
        public int? BimUserId { get; set; }

        [JsonProperty("PluginId")]
        public int PluginId { get; set; }

        [JsonProperty("ProjectName")]
        public string ProjectName { get; set; } = default!;

        [JsonProperty("TotalLineCount")]
        public int TotalLineCount { get; set; }

        [JsonProperty("TotalProductCount")]
        public int TotalProductCount { get; set; }

        /// <summary>
        /// Whole seconds only; a run of 2.7 seconds must be rounded or truncated to 2 or 3 before
        /// it is stored here.
        /// </summary>
        [JsonProperty("DurationSeconds")]
        public int DurationSeconds { get; set; }

        /// <summary>
        /// ProjectData and ErrorData are free strings, so any structure inside them is up to the
        /// code that builds and reads them.
        /// </summary>
        [JsonProperty("ProjectData")]
        public string ProjectData { get; set; } = default!;

        [JsonProperty("ErrorCount")]
        public int ErrorCount { get; set; }

        [JsonProperty("ErrorData")]
        public string ErrorData { get; set; } = default!;

        [JsonProperty("RevitVersion")]
        public string RevitVersion { get; set; } = default!;

        [JsonProperty("PluginVersion")]
        public string PluginVersion { get; set; } = default!;

        [JsonProperty("Status")]
        public bool Status { get; set; }
    }
}
