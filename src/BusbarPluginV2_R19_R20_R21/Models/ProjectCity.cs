/*
 * City entry with an id, its country id and a name.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class ProjectCity
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("CountryId")]
        public int CountryId { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; } = default!;
    }
}
