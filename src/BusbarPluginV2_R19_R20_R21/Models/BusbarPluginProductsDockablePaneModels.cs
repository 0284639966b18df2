/*
 * Holds four JSON-bound records for a dockable pane: a category, a product picture, a modules
 * sub-category and a module code row. The records are separate classes and nothing in them links
 * one to another. A module code row carries ProductId, DockablePaneCategoryId and
 * SubCategoryNameId integers beside the Id fields of the other records. Every property is bound to
 * a JSON key of the same name.
 */
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarPluginProductsDockablePaneCategory
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("CategoryName")] public string CategoryName { get; set; }
        /// <summary>
        /// UseInsidePane is a bool, but Status is an sbyte. Both fall back to false or 0 when
        /// absent.
        /// </summary>
        [JsonProperty("UseInsidePane")] public bool UseInsidePane { get; set; }
        [JsonProperty("Status")] public sbyte Status { get; set; }
    }

    public class BusbarPluginProductPicture
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("ProductId")] public int ProductId { get; set; }
        [JsonProperty("PictureUrl")] public string PictureUrl { get; set; }
        /// <summary>
        /// PictureUrl and Base64 are separate strings, and neither is derived from the other in
        /// this class.
        /// </summary>
        [JsonProperty("Base64")] public string Base64 { get; set; }
        [JsonProperty("SortIndex")] public int SortIndex { get; set; }
        /// <summary>
        /// IsMain and Status are plain bool, so a picture with neither key reads as not main and as
        /// false.
        /// </summary>
        [JsonProperty("IsMain")] public bool IsMain { get; set; }
        [JsonProperty("Status")] public bool Status { get; set; }
    }

    public class BusbarPluginProductsDockablePaneModulesSubCategory
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("Name")] public string Name { get; set; }
        /// <summary>
        /// Every field after Name is nullable, so an absent SortIndex or CustomizationPriority
        /// stays null rather than 0.
        /// </summary>
        [JsonProperty("SortIndex")] public int? SortIndex { get; set; }
        [JsonProperty("Status")] public sbyte? Status { get; set; }
        [JsonProperty("CustomizationPriority")] public int? CustomizationPriority { get; set; }
    }

    public class BusbarPluginProductsDockablePaneModulCodes
    {
        [JsonProperty("Id")] public int Id { get; set; }
        /// <summary>
        /// Every property here except Id is nullable, so code reading the links or SortIndex must
        /// handle null.
        /// </summary>
        [JsonProperty("ProductId")] public int? ProductId { get; set; }
        [JsonProperty("DockablePaneCategoryId")] public int? DockablePaneCategoryId { get; set; }
        [JsonProperty("SubCategoryNameId")] public int? SubCategoryNameId { get; set; }
        [JsonProperty("ModulName")] public string ModulName { get; set; }
        [JsonProperty("RefValue")] public string RefValue { get; set; }
        [JsonProperty("SortIndex")] public int? SortIndex { get; set; }
        [JsonProperty("Visible")] public sbyte? Visible { get; set; }
        [JsonProperty("Status")] public sbyte? Status { get; set; }
    }
}
