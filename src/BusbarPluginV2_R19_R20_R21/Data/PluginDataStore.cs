/*
 * Holds process-wide static state for the plugin: ribbon tab, panel and button records, product
 * and lookup tables, the current user, project reference lists and an integration mapping store.
 * Every member is static, so all callers share one copy for the life of the add-in; the ribbon
 * code reads tab records by Id and button records by PanelId from here. Each list starts empty
 * rather than null, the two bool flags start false, and the two single-object properties start
 * null.
 */
using System.Collections.Generic;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;

namespace BusbarPluginV2_R19_R20_R21.Data
{


	#region Summary
	// Centralized static storage for plugin metadata and UI configuration models.
	// Acts as a shared in-memory cache allowing global access
	// to ribbon configuration, product data, and lookup tables throughout the plugin lifecycle.
	#endregion Summary
	#region Functions
	public static class PluginDataStore
	{
		/// <summary>
		/// No initializer, so this stays null until a loader assigns it, and any reader must handle
		/// null.
		/// </summary>
		public static BusbarPluginInfo CurrentPluginInfo { get; set; }
		/// <summary>
		/// Ribbon code matches these records to panels by PanelId, treating Status == 1 as an
		/// active command, and to live buttons by ButtonName. Assigning a new list replaces it only
		/// for later readers; code already holding the old list keeps seeing the old one.
		/// </summary>
		public static List<BusbarInterface> InterfaceButtons { get; set; } = new List<BusbarInterface>();
		public static List<BusbarInterfacePanel> InterfacePanels { get; set; } = new List<BusbarInterfacePanel>();
		/// <summary>
		/// Panel records point here through TabId, and the matching record's Name is compared with
		/// live ribbon tab names; a panel whose TabId has no record or whose tab name is empty is
		/// skipped by the ribbon code.
		/// </summary>
		public static List<BusbarPluginInterfaceTabInfo> InterfaceTabInfos { get; set; } = new List<BusbarPluginInterfaceTabInfo>();
		public static List<BusbarMainProductGroup> MainProductGroups { get; set; } = new List<BusbarMainProductGroup>();
		public static List<BusbarPluginProduct> Products { get; set; } = new List<BusbarPluginProduct>();
		public static List<ProductRalCode> ProductRalCodes { get; set; } = new List<ProductRalCode>();
		public static List<BusbarPluginProductCategorization> ProductCategorizations { get; set; } = new List<BusbarPluginProductCategorization>();
		public static List<BusbarPluginProductsDockablePaneCategory> DockablePaneCategories { get; set; } = new List<BusbarPluginProductsDockablePaneCategory>();
		public static List<BusbarPluginProductsDockablePaneModulesSubCategory> DockablePaneModulesSubCategories { get; set; } = new List<BusbarPluginProductsDockablePaneModulesSubCategory>();
		public static List<BusbarPluginProductPicture> ProductPictures { get; set; } = new List<BusbarPluginProductPicture>();
		public static List<BusbarPluginProductsDockablePaneModulCodes> DockablePaneModulCodes { get; set; } = new List<BusbarPluginProductsDockablePaneModulCodes>();
		public static List<BusbarPluginProductsGroupCompatibility> ProductsGroupCompatibility { get; set; } = new List<BusbarPluginProductsGroupCompatibility>();
		public static List<BusbarPluginMainProductRecommendedSupport> MainProductRecommendedSupports { get; set; } = new List<BusbarPluginMainProductRecommendedSupport>();
		public static List<BusbarProductHeight> ProductHeights { get; set; } = new List<BusbarProductHeight>();
		public static List<BusbarSpecification> Specifications { get; set; } = new List<BusbarSpecification>();
		public static List<BusbarPluginLookupParameter> LookupParameters { get; set; } = new List<BusbarPluginLookupParameter>();
		public static List<BusbarPluginLookupParametersBuiltinParameterGroup> BuiltinParameterGroups { get; set; } = new List<BusbarPluginLookupParametersBuiltinParameterGroup>();
		public static List<BusbarPluginLookupParametersDataType> LookupDataTypes { get; set; } = new List<BusbarPluginLookupParametersDataType>();
		public static List<BusbarPluginLookupParametersElementParameterValue> ElementParameterValues { get; set; } = new List<BusbarPluginLookupParametersElementParameterValue>();
		public static List<BusbarPluginProductListFormParameter> ProductListFormParameters { get; set; } = new List<BusbarPluginProductListFormParameter>();
		public static List<BusbarPluginProductMaterialType> ProductMaterialTypes { get; set; } = new List<BusbarPluginProductMaterialType>();
		public static List<BusbarPluginWebPageLink> WebPageLinks { get; set; } = new List<BusbarPluginWebPageLink>();
		public static List<BusbarPluginUserMessage> UserMessages { get; set; } = new List<BusbarPluginUserMessage>();
		public static List<BusbarPluginTransitionModuleConvertCode> TransitionModuleConvertCodes { get; set; } = new List<BusbarPluginTransitionModuleConvertCode>();
		public static List<BusbarPluginSplitLength> SplitLengths { get; set; } = new List<BusbarPluginSplitLength>();
		public static List<BusbarPluginReductionTable> ReductionTable { get; set; } = new List<BusbarPluginReductionTable>();
		public static List<BusbarPluginTapofboxProductsType> TapofboxProductsTypes { get; set; } = new List<BusbarPluginTapofboxProductsType>();
		public static List<BusbarPluginTapofboxProductsUsingArea> TapofboxProductsUsingAreas { get; set; } = new List<BusbarPluginTapofboxProductsUsingArea>();
		public static List<BusbarPluginTapofboxProductsProperty> TapofboxProductsProperties { get; set; } = new List<BusbarPluginTapofboxProductsProperty>();
		/// <summary>
		/// Null until assigned, like CurrentPluginInfo.
		/// </summary>
		public static PluginUser PluginUserInfo { get; set; }
		public static List<ProjectCity> ProjectCities { get; set; } = new List<ProjectCity>();
		/// <summary>
		/// Kept apart from the list so an empty ProjectCities can be told from one not yet filled;
		/// nothing in this class sets it, so the loader must.
		/// </summary>
		public static bool ProjectCitiesLoaded { get; set; } = false;
		public static List<ProjectCountry> ProjectCountries { get; set; } = new List<ProjectCountry>();
		public static List<ProjectSector> ProjectSectors { get; set; } = new List<ProjectSector>();
		public static List<PluginProject> PluginProjects { get; set; } = new List<PluginProject>();
		/// <summary>
		/// Starts false and is never changed by this class; whichever code fills the tables above
		/// has to raise it.
		/// </summary>
		public static bool IsDataLoaded { get; set; } = false;
		/// <summary>
		/// Get-only and created once when the class initializes, so callers can change its contents
		/// but never swap the instance.
		/// </summary>
		public static IntegrationMappingStore IntegrationMappings { get; } = new IntegrationMappingStore();
	}
	#endregion Functions
}
