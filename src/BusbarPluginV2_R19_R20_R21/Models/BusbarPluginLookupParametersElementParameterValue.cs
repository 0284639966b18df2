/*
 * One row of product parameter settings, linking a product id and parameter id to a default value,
 * minimum and maximum, plus editable and status flags.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginLookupParametersElementParameterValue
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProductId")]
        public int ProductId { get; set; }

        [JsonProperty("ParameterId")]
        public int ParameterId { get; set; }

        /// <summary>
        /// The default, minimum and maximum values are held as strings, so any numeric range check
        /// needs parsing first.
        /// </summary>
        [JsonProperty("DefaultValue")]
        public string DefaultValue { get; set; } = default!;

        [JsonProperty("MinValue")]
        public string MinValue { get; set; } = default!;

        [JsonProperty("MaxValue")]
        public string MaxValue { get; set; } = default!;

        [JsonProperty("IsEditable")]
        public bool IsEditable { get; set; }

        [JsonProperty("Status")]
        public bool Status { get; set; }
    }
}
