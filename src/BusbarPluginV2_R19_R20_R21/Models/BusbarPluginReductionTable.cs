/*
 * One reduction row pairing an input amper rate and code with an output amper rate and code.
 * MainProductGroupId and MaterialId are nullable, so a row need not be tied to a product group or
 * material.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginReductionTable
    {
        [JsonProperty("Id")]
        public int Id { get; set; }
        [JsonProperty("MainProductGroupId")]
        public int? MainProductGroupId { get; set; }
        [JsonProperty("MaterialId")]
        public int? MaterialId { get; set; }
        /// <summary>
        /// Rate and code are separate integers on each side, so a lookup can match by either one.
        /// </summary>
        [JsonProperty("InputAmperRate")]
        public int InputAmperRate { get; set; }
        [JsonProperty("InputAmperCode")]
        public int InputAmperCode { get; set; }
        [JsonProperty("OutputAmperRate")]
        public int OutputAmperRate { get; set; }
        [JsonProperty("OutputAmperCode")]
        public int OutputAmperCode { get; set; }
        [JsonProperty("Status")]
        public int  Status { get; set; }

    }
}
