/*
 * Named web link whose EnumName is read into the WebPageLinkType enum, so Newtonsoft.Json must
 * find a matching enum value for each entry.
 */
using BusbarPluginV2_R19_R20_R21.Models.Enums;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginWebPageLink
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("EnumName")]
        public WebPageLinkType EnumName { get; set; }   // enum in Models.Enums

        /// <summary>
        /// Name and Url have no initializers and stay null when the JSON omits them.
        /// </summary>
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Url")]
        public string Url { get; set; }
    }
}
