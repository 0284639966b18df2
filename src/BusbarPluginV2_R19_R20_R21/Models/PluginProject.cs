/*
 * Project record with name, number, coordinator and description, plus sector, city and country
 * held as integer ids rather than nested objects. It also holds the owning plugin id, an optional
 * BIM user id and creation and update times.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class PluginProject
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProjectName")]
        public string ProjectName { get; set; } = default!;

        /// <summary>
        /// ProjectNumber is an int, so a project number with letters or leading zeros cannot be
        /// kept here.
        /// </summary>
        [JsonProperty("ProjectNumber")]
        public int ProjectNumber { get; set; }

        [JsonProperty("ProjectCoordinator")]
        public string ProjectCoordinator { get; set; } = default!;

        [JsonProperty("ProjectSectorId")]
        public int ProjectSectorId { get; set; }

        [JsonProperty("ProjectDescription")]
        public string ProjectDescription { get; set; } = default!;

        [JsonProperty("ProjectCityId")]
        public int ProjectCityId { get; set; }

        [JsonProperty("ProjectCountryId")]
        public int ProjectCountryId { get; set; }

        [JsonProperty("PluginId")]
        public int PluginId { get; set; }

        /// <summary>
        /// Nullable, so a project can exist without a BIM user.
        /// </summary>
        [JsonProperty("BimUserId")]
        public int? BimUserId { get; set; }

        [JsonProperty("CreatedAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("UpdatedAt")]
        public DateTime UpdatedAt { get; set; }
    }
}
