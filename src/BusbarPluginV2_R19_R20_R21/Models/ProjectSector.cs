/*
 * Sector entry with an id, a name, an optional status and a creation time.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class ProjectSector
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("SectorName")]
        public string SectorName { get; set; } = default!;

        /// <summary>
        /// Nullable, so a sector can have an unknown status besides true or false.
        /// </summary>
        [JsonProperty("Status")]
        public bool? Status { get; set; }

        [JsonProperty("CreatedAt")]
        public DateTime CreatedAt { get; set; }

    }
}
