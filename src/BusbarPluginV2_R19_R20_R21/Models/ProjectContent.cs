/*
 * Stored content of one line in a project, identified by its own Id and its ProjectId, with line
 * name, content text and creation and update times.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class ProjectContent
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProjectId")]
        public int ProjectId { get; set; }

        [JsonProperty("LineName")]
        public string LineName { get; set; } = default!;

        /// <summary>
        /// LineContent is an opaque string; its format is set by whoever writes it.
        /// </summary>
        [JsonProperty("LineContent")]
        public string LineContent { get; set; } = default!;

        [JsonProperty("CreatedAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("UpdatedAt")]
        public DateTime UpdatedAt { get; set; }
    }
}
