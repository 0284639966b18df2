/*
 * Request body for changing one stored line, addressed by the line's own Id rather than a project
 * id.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class UpdateProjectContentDto
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("LineName")]
        public string LineName { get; set; } = default!;

        [JsonProperty("LineContent")]
        public string LineContent { get; set; } = default!;
    }
}
