/*
 * Conversion row linking an input product group and product code to an output product group and
 * busbar code, for one material type id, with an integer status.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginTransitionModuleConvertCode
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("InputProductGroupId")]
        public int InputProductGroupId { get; set; }

        [JsonProperty("OutputProductGroupId")]
        public int OutputProductGroupId { get; set; }

        /// <summary>
        /// Codes are strings, so matching against them is an exact string comparison unless callers
        /// normalize them.
        /// </summary>
        [JsonProperty("InputProductCode")]
        public string InputProductCode { get; set; } = default!;

        [JsonProperty("OutputBusbarCode")]
        public string OutputBusbarCode { get; set; } = default!;

        [JsonProperty("MaterialTypeId")]
        public int MaterialTypeId { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }
    }
}
