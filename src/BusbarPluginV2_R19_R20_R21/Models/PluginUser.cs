/*
 * User profile with contact details, per-plugin membership flags and authority levels, read
 * through Newtonsoft.Json. The authority levels are sbyte codes, with the meanings listed in their
 * summaries. ConvertVELVERENAuthority carries NullValueHandling.Ignore, so a JSON null for it is
 * skipped and the property keeps 0 instead of failing to convert null into a non-nullable sbyte.
 * The other non-nullable flags and levels have no such setting, so a null for them fails
 * deserialization.
 */
using Newtonsoft.Json;
using System;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class PluginUser
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Email")]
        public string Email { get; set; } = default!;

        [JsonProperty("Name")]
        public string Name { get; set; } = default!;

        [JsonProperty("Company")]
        public string Company { get; set; } = default!;

        [JsonProperty("City")]
        public string City { get; set; } = default!;

        [JsonProperty("Country")]
        public string Country { get; set; } = default!;

        [JsonProperty("AllowMessages")]
        public bool AllowMessages { get; set; }

        /// <summary>
        /// The JSON key must match this spelling exactly; correcting it in the attribute alone
        /// would stop the value from being read.
        /// </summary>
        [JsonProperty("RegistretedAt")]
        public DateTime RegistretedAt { get; set; }

        /// <summary>
        /// The only nullable plugin flag, so it alone can be absent or null and still deserialize,
        /// leaving three states: true, false or unknown.
        /// </summary>
        [JsonProperty("BusbarPluginUser")]
        public bool? BusbarPluginUser { get; set; }

        [JsonProperty("CabletrayPluginUser")]
        public bool CabletrayPluginUser { get; set; }

        [JsonProperty("ElektroteknikPluginUser")]
        public bool ElektroteknikPluginUser { get; set; }

        [JsonProperty("FitOutSolutionsPluginUser")]
        public bool FitOutSolutionsPluginUser { get; set; }

        [JsonProperty("SupportPluginUser")]
        public bool SupportPluginUser { get; set; }

        [JsonProperty("LightingPluginUser")]
        public bool LightingPluginUser { get; set; }

        [JsonProperty("HasEasyBusbarAuthority")]
        public bool HasEasyBusbarAuthority { get; set; }

        /// <summary>
        /// The authority codes below fit in an sbyte, from -128 to 127.
        /// </summary>
        [JsonProperty("SapAuthority")]
        public bool SapAuthority { get; set; }

        /// <summary>
        /// 1: Only See Own Project
        /// 2: Display All Projects
        /// 3: All Authority
        /// </summary>
        [JsonProperty("HasSupportAppAuthority")]
        public sbyte HasSupportAppAuthority { get; set; }

        /// <summary>
        /// 3: All Authority
        /// 4: Local Save Authority
        /// 5: Family Download Authority
        /// </summary>
        [JsonProperty("HasFamilyManagerAuthority")]
        public sbyte HasFamilyManagerAuthority { get; set; }

        /// <summary>
        /// 1: Only Article(Ürün) 
        /// 2: Show All(Hepsiniüretebilir)
        /// </summary>
        [JsonProperty("KX3SplitAuthority")]
        public sbyte KX3SplitAuthority { get; set; }

        /// <summary>
        /// 1: No Authorised
        /// 2: Authorised
        /// 5: BusbarModulConvert
        /// </summary>
        [JsonProperty("ConvertVELVERENAuthority", NullValueHandling = NullValueHandling.Ignore)]
        public sbyte ConvertVELVERENAuthority { get; set; }

        /// <summary>
        /// Deserialization leaves this false when the key is missing.
        /// </summary>
        [JsonProperty("Status")]
        public bool Status { get; set; }
    }
}
