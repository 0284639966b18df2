/*
 * Busbar specification row: product group name, material, amper rating, busbar code, width and
 * creation date. Amper and Width are strings, and the string properties have no initializers, so
 * missing JSON values leave them null.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarSpecification
    {


        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("ProductGroupName")]
        public string ProductGroupName { get; set; }

        [JsonProperty("Material")]
        public string Material { get; set; } 

        [JsonProperty("Amper")]
        public string Amper { get; set; } 

        [JsonProperty("BusbarCode")]
        public string BusbarCode { get; set; }

        [JsonProperty("Width")]
        public string Width { get; set; }

        [JsonProperty("CreatedDate")]
        public DateTime CreatedDate { get; set; }
    }
}
