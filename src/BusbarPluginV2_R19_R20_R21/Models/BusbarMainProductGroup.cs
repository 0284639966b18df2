/*
 * Holds one main product group record deserialized with Newtonsoft.Json. Each property is bound
 * through JsonProperty to the JSON key of the same name, so renaming a property in C# leaves the
 * key it reads unchanged.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarMainProductGroup
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProductGroupName")]
        public string ProductGroupName { get; set; }

        [JsonProperty("Configurations")]
        public string Configurations { get; set; }

        [JsonProperty("ConductorCodes")]
        public string ConductorCodes { get; set; }

        [JsonProperty("ProtectionDegree")]
        public string ProtectionDegree { get; set; }

        /// <summary>
        /// StdId, ElbowId, JunctionId, TransitionId and UnionId are nullable. Each one stays null
        /// when its key is missing or its JSON value is null.
        /// </summary>
        [JsonProperty("StdId")]
        public int? StdId { get; set; }

        [JsonProperty("ElbowId")]
        public int? ElbowId { get; set; }

        [JsonProperty("JunctionId")]
        public int? JunctionId { get; set; }

        [JsonProperty("TransitionId")]
        public int? TransitionId { get; set; }

        [JsonProperty("UnionId")]
        public int? UnionId { get; set; }

        /// <summary>
        /// MinLength and MaxLength are strings and not numbers, so a caller must parse them before
        /// comparing lengths.
        /// </summary>
        [JsonProperty("MinLength")]
        public string MinLength { get; set; }

        [JsonProperty("MaxLength")]
        public string MaxLength { get; set; }

        [JsonProperty("SortIndex")]
        public int? SortIndex { get; set; }

        /// <summary>
        /// Both flags are nullable sbyte and not bool, so JSON integers such as 0 or 1 bind to
        /// them.
        /// </summary>
        [JsonProperty("CanUsuableModularDraw")]
        public sbyte? CanUsuableModularDraw { get; set; }

        [JsonProperty("CanUsuableRouteDraw")]
        public sbyte? CanUsuableRouteDraw { get; set; }

        [JsonProperty("Status")]
        public string Status { get; set; }
    }
}
