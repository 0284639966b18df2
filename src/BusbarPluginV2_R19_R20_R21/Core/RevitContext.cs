using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// Revit objects the whole add-in reaches without passing them around. App.OnStartup sets
    /// UIControlledApp, Revit_Version and AddInId; App.OnViewActivated sets ActiveUIDoc and
    /// ActiveDoc to the project document that was activated.
    /// </summary>
    public static class RevitContext
    {
        public static UIControlledApplication UIControlledApp { get; set; }

        /// <summary>Revit's version number ("2021"), used in the Addins folder paths.</summary>
        public static string Revit_Version { get; set; }

        public static AddInId AddInId { get; set; }
        public static UIDocument ActiveUIDoc { get; set; }
        public static Document ActiveDoc { get; set; }
    }
}
