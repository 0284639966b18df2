/*
 * Holds configuration classes with no JsonProperty attributes, so any serializer matches them by
 * property name. The root IntegrationConfiguration carries a schema number, a version string and
 * lists of catalog parameters, bindings, mappings and family mappings. Three further records for
 * tap-off box products come after them and do use JsonProperty attributes.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class IntegrationConfiguration
    {
        public int SchemaVersion { get; set; }
        public string ConfigurationVersion { get; set; }
        /// <summary>
        /// The list properties have no initializer, so they are null unless assigned or filled from
        /// input. Callers must check for null before iterating.
        /// </summary>
        public List<IntegrationCatalogParameter> Parameters { get; set; }
        public List<IntegrationParameterBinding> Bindings { get; set; }
        public List<IntegrationParameterMapping> Mappings { get; set; }
        public List<IntegrationFamilyMapping> FamilyMappings { get; set; }
    }

    public class IntegrationFamilyMapping
    {
        public int Id { get; set; }
        public string ProductGroupName { get; set; }
        /// <summary>
        /// MatchPattern is stored as given. Nothing in this class checks it or applies it to
        /// ProductGroupName or FamilyName.
        /// </summary>
        public string MatchPattern { get; set; }
        public string FamilyName { get; set; }
        public int SortOrder { get; set; }
    }
    
    public class IntegrationCatalogParameter
    {
        public int Id { get; set; }
        public int ParameterDomain { get; set; }
        public string ParameterName { get; set; }
    }

    public class IntegrationParameterBinding
    {

        /// <summary>
        /// Pairs a BindingKey with a ParameterId. Nothing here checks that the id exists among the
        /// catalog parameters' Id values.
        /// </summary>
        public string BindingKey { get; set; }
        public int ParameterId { get; set; }
    }
    public class BusbarPluginTapofboxProductsType
    {
        /// <summary>
        /// The attribute is written with its full namespace because this file imports only
        /// System.Collections.Generic.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Id")]
        public int Id { get; set; }

        [Newtonsoft.Json.JsonProperty("Name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("Status")]
        public bool Status { get; set; }
    }
    public class BusbarPluginTapofboxProductsUsingArea
    {
        [Newtonsoft.Json.JsonProperty("Id")]
        public int Id { get; set; }

        [Newtonsoft.Json.JsonProperty("Name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("Status")]
        public bool Status { get; set; }
    }
    public class BusbarPluginTapofboxProductsProperty
    {
        [Newtonsoft.Json.JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// All four link ids are nullable and stay null when absent. Status is plain bool and falls
        /// back to false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("MainProductGroupId")]
        public int? MainProductGroupId { get; set; }

        [Newtonsoft.Json.JsonProperty("ProductId")]
        public int? ProductId { get; set; }

        [Newtonsoft.Json.JsonProperty("TypeId")]
        public int? TypeId { get; set; }

        [Newtonsoft.Json.JsonProperty("UsingAreaId")]
        public int? UsingAreaId { get; set; }

        [Newtonsoft.Json.JsonProperty("Status")]
        public bool Status { get; set; }
    }
}
