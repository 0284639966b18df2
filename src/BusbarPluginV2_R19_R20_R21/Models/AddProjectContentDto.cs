/*
 * Request body pairing a project id with one line's name and content, serialized by
 * Newtonsoft.Json under its C# property names.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class AddProjectContentDto
    {
        [JsonProperty("ProjectId")]
        public int ProjectId { get; set; }

        [JsonProperty("LineName")]
        public string LineName { get; set; } = default!;

        [JsonProperty("LineContent")]
        public string LineContent { get; set; } = default!;
    }
}
