/*
 * Holds request and response shapes exchanged with the Data API: a login request and response, a
 * user message request and an error report request. Only AddPluginUserMessageRequest uses
 * JsonProperty attributes. The other three are matched by property name.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    // Šie ir modeļi, kurus mēs nosūtām un saņemam no Data API
    public class LoginRequest
    {
        /// <summary>
        /// Email and Password start as empty strings rather than null, and PluginId is 1 unless the
        /// caller sets it.
        /// </summary>
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public int PluginId { get; set; } = 1;
    }

    public class AddPluginUserMessageRequest
    {
        /// <summary>
        /// All four fields have no default, so the two ids stay null unless assigned.
        /// </summary>
        [JsonProperty("UserId")] public int? UserId { get; set; }
        [JsonProperty("PluginId")] public int? PluginId { get; set; }
        [JsonProperty("Subject")] public string Subject { get; set; }
        [JsonProperty("Message")] public string Message { get; set; }
    }

    public class PluginErrorReportRequest
    {
        /// <summary>
        /// Every field is nullable and has no default, so a report carries only what the caller
        /// fills in.
        /// </summary>
        public int? UserId { get; set; }
        public int? BimUserId { get; set; }
        public int? PluginId { get; set; }
        public string ErrorType { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string MethodName { get; set; }
        public int? LineNumber { get; set; }
        public string SourceFile { get; set; }
        public string PluginVersion { get; set; }
        public string RevitVersion { get; set; }
        public System.DateTime? Timestamp { get; set; }
        public string UserEmail { get; set; }
        public string AdditionalInfo { get; set; }
        public string IpAddress { get; set; }
    }

    public class LoginResponse
    {
        /// <summary>
        /// Status starts as an empty string, so it is not null even when the response omits it. The
        /// contact fields stay null.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public string Name { get; set; }
        public string Company { get; set; }
        public string Tel { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string Country { get; set; }
    }
}
