/*
 * Holds two JSON-bound records that describe ribbon content: buttons in BusbarInterface and panels
 * in BusbarInterfacePanel. A button carries a nullable PanelId and ButtonsParentId, and a panel a
 * nullable TabId, as plain integers. Nothing in these classes resolves those ids to objects.
 * ButtonConstructor is the enum UI_RibbonItemType, which Newtonsoft reads from either its integer
 * value or its member name. Panel banner settings start with defaults that stay in place when
 * their keys are absent.
 */
using BusbarPluginV2_R19_R20_R21.Models.Enums;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarInterface
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("PanelId")] public int? PanelId { get; set; }
        [JsonProperty("ButtonName")] public string ButtonName { get; set; }
        [JsonProperty("ButtonText")] public string ButtonText { get; set; }
        [JsonProperty("ButtonTextClear")] public string ButtonTextClear { get; set; }
        [JsonProperty("ToolTip")] public string ToolTip { get; set; }
        [JsonProperty("TooltipVideoPath")] public string TooltipVideoPath { get; set; }
        [JsonProperty("LongDescription")] public string LongDescription { get; set; }
        [JsonProperty("ContextualHelpUrl")] public string ContextualHelpUrl { get; set; }
        [JsonProperty("ButtonPicture")] public string ButtonPicture { get; set; }
        [JsonProperty("TooltipPicture")] public string TooltipPicture { get; set; }
        [JsonProperty("ButtonCs")] public string ButtonCs { get; set; }
        /// <summary>
        /// An integer or a name that does not match a UI_RibbonItemType member fails
        /// deserialization of the enum.
        /// </summary>
        [JsonProperty("ButtonConstructor")] public UI_RibbonItemType ButtonConstructor { get; set; }
        [JsonProperty("SortIndex")] public int SortIndex { get; set; }
        [JsonProperty("ButtonUrl")] public string ButtonUrl { get; set; }
        [JsonProperty("ButtonsParentId")] public int? ButtonsParentId { get; set; }
        /// <summary>
        /// HasSeperatorAfter and IsStackedItem are strings, not bool. Callers must interpret their
        /// text themselves.
        /// </summary>
        [JsonProperty("HasSeperatorAfter")] public string HasSeperatorAfter { get; set; }
        [JsonProperty("IsStackedItem")] public string IsStackedItem { get; set; }
        /// <summary>
        /// IconOnly and Visible are nullable bool, so an absent key gives null and not false.
        /// </summary>
        [JsonProperty("IconOnly")] public bool? IconOnly { get; set; }
        [JsonProperty("ShortcutKey")] public string ShortcutKey { get; set; }
        [JsonProperty("Visible")] public bool? Visible { get; set; }
        /// <summary>
        /// Enable and Status are int and default to 0 when absent.
        /// </summary>
        [JsonProperty("Enable")] public int Enable { get; set; }
        [JsonProperty("Status")] public int Status { get; set; }
    }

    public class BusbarInterfacePanel
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("Name")] public string Name { get; set; }
        [JsonProperty("TabId")] public int? TabId { get; set; }
        [JsonProperty("SortIndex")] public int SortIndex { get; set; }
        /// <summary>
        /// Panel Visible and Enabled are plain bool, so missing keys read as false.
        /// </summary>
        [JsonProperty("Visible")] public bool Visible { get; set; }
        [JsonProperty("Enabled")] public bool Enabled { get; set; }
        /// <summary>
        /// The colour channels are plain int. Nothing here limits them to the 0 to 255 range.
        /// </summary>
        [JsonProperty("ColorR")] public int ColorR { get; set; }
        [JsonProperty("ColorG")] public int ColorG { get; set; }
        [JsonProperty("ColorB")] public int ColorB { get; set; }
        /// <summary>
        /// The dark-mode channels are nullable, so absent keys stay null, separately from the light
        /// channels.
        /// </summary>
        [JsonProperty("DarkModeColorR")] public int? DarkModeColorR { get; set; }
        [JsonProperty("DarkModeColorG")] public int? DarkModeColorG { get; set; }
        [JsonProperty("DarkModeColorB")] public int? DarkModeColorB { get; set; }
        [JsonProperty("Status")] public int Status { get; set; }
        [JsonProperty("BannerImageUrl")] public string BannerImageUrl { get; set; }
        /// <summary>
        /// BannerWidthDip is a nullable decimal and stays null when absent.
        /// </summary>
        [JsonProperty("BannerWidthDip")] public decimal? BannerWidthDip { get; set; }
        /// <summary>
        /// These defaults ("Uniform", 4.00m, "Center", "Center") hold when a key is missing,
        /// because Newtonsoft leaves unlisted properties untouched. A JSON null replaces a string
        /// default with null.
        /// </summary>
        [JsonProperty("BannerStretch")] public string BannerStretch { get; set; } = "Uniform";
        [JsonProperty("BannerPaddingDip")] public decimal BannerPaddingDip { get; set; } = 4.00m;
        [JsonProperty("BannerHorizontalAlignment")] public string BannerHorizontalAlignment { get; set; } = "Center";
        [JsonProperty("BannerVerticalAlignment")] public string BannerVerticalAlignment { get; set; } = "Center";
    }
}
