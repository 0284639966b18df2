/*
 * Holds one interface tab record read from JSON; Enabled is a plain sbyte that stays 0 when the
 * key is absent.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginInterfaceTabInfo
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Enabled")]
        public sbyte Enabled { get; set; }
    }
}
