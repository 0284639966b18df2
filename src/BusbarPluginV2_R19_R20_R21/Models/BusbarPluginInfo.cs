/*
 * Holds one plugin information record read from JSON, with each property bound to a key of the
 * same name.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginInfo
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("TabName")]
        public string TabName { get; set; }

        [JsonProperty("PanelName")]
        public string PanelName { get; set; }

        [JsonProperty("Description")]
        public string Description { get; set; }

        [JsonProperty("AssemblyVersion")]
        public string AssemblyVersion { get; set; }

        [JsonProperty("InstallationFilePath")]
        public string InstallationFilePath { get; set; }

        [JsonProperty("RegistrationUrl")]
        public string RegistrationUrl { get; set; }

        [JsonProperty("ForgotPasswordUrl")]
        public string ForgotPasswordUrl { get; set; }

        /// <summary>
        /// ShowUpdateInfo and Status are plain bool and not nullable. If their keys are missing,
        /// they stay false.
        /// </summary>
        [JsonProperty("ShowUpdateInfo")]
        public bool ShowUpdateInfo { get; set; }

        [JsonProperty("Status")]
        public bool Status { get; set; }
    }
}
