/*
 * Describes one column of a product list form: its index, header text and column name, the
 * parameter it shows, that parameter's unit type, visibility, status and schedule column width.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginProductListFormParameter
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ColumnIndex")]
        public int ColumnIndex { get; set; }

        [JsonProperty("ColumnText")]
        public string ColumnText { get; set; } = default!;

        [JsonProperty("ColumnName")]
        public string ColumnName { get; set; } = default!;

        [JsonProperty("ParameterName")]
        public string ParameterName { get; set; } = default!;

        /// <summary>
        /// Nullable, so a column may carry a ParameterName without a matching ParameterId.
        /// </summary>
        [JsonProperty("ParameterId")]
        public int? ParameterId { get; set; }

        [JsonProperty("ParameterUnitType")]
        public string ParameterUnitType { get; set; } = default!;

        /// <summary>
        /// Visible and Status are integers rather than booleans, so values beyond 0 and 1 are kept
        /// as received.
        /// </summary>
        [JsonProperty("Visible")]
        public int Visible { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }

        [JsonProperty("ScheduleColumnWidth")]
        public string ScheduleColumnWidth { get; set; } = default!;
    }
}
