/*
 * Lists ribbon item kinds, each named like its Revit API data class.
 */
namespace BusbarPluginV2_R19_R20_R21.Models.Enums
{
    public enum UI_RibbonItemType
    {
        PushButtonData,
        PulldownButtonData,
        SplitButtonData,
        ComboBoxData,
        ComboBoxMemberData,
        TextBoxData
    }
}
