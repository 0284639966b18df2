/*
 * Message addressed through optional user and plugin ids, with a subject, body and creation time.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginUserMessage
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// Both ids are nullable, so a message need not be tied to a single user or plugin.
        /// </summary>
        [JsonProperty("BimUserId")]
        public int? BimUserId { get; set; }

        [JsonProperty("PluginId")]
        public int? PluginId { get; set; }

        [JsonProperty("Subject")]
        public string Subject { get; set; } = default!;

        [JsonProperty("Message")]
        public string Message { get; set; } = default!;

        [JsonProperty("CreatedAt")]
        public DateTime CreatedAt { get; set; }
    }
}
