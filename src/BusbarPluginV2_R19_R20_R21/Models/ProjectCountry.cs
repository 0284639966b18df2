/*
 * Country entry with an id, a name and two short code strings, Shortcode2 and Shortcode3.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class ProjectCountry
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; } = default!;

        [JsonProperty("Shortcode2")]
        public string Shortcode2 { get; set; } = default!;

        [JsonProperty("Shortcode3")]
        public string Shortcode3 { get; set; } = default!;
    }
}
