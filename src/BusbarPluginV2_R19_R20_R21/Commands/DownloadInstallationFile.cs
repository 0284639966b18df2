/*
 * Opens the Update Version window as a modal dialog owned by Revit's main window, after an access
 * check and a click log. A refused access check returns Cancelled before anything is logged or
 * shown. Any exception while building or showing the window goes to the error report dialog and
 * returns Failed.
 */
namespace BusbarPluginV2_R19_R20_R21.Commands
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using System.Linq;
    using BusbarPluginV2_R19_R20_R21.UI;
    using BusbarPluginV2_R19_R20_R21.Services;
    using Autodesk.Revit.Attributes;
    using BusbarPluginV2_R19_R20_R21.Core;
    using BusbarPluginV2_R19_R20_R21.Data;
    using BusbarPluginV2_R19_R20_R21.Models;

    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    /// <summary>
    /// Used in: (Unmapped)
    /// Purpose: Opens the installation-files / update window.
    /// Trigger: "Update Version" button on the Options panel.
    /// </summary>
    public class DownloadInstallationFile : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!EmailAccessPolicy.EnsureCommandAllowed()) return Result.Cancelled;
            try
            {
                // The button record is matched on ButtonCs; with no match FirstOrDefault passes
                // null, and a logging error is swallowed so it cannot stop the window from
                // opening.
                UsageLogService.LogClick(PluginDataStore.InterfaceButtons?.FirstOrDefault(b => b.ButtonCs == "DownloadInstallationFile"));
            }
            catch { }

            try
            {
                var dlgForm = new UpdateVersionForm();
                // If setting the owner fails the error is ignored and the dialog still opens.
                try { new System.Windows.Interop.WindowInteropHelper(dlgForm).Owner = commandData.Application.MainWindowHandle; } catch { }
                dlgForm.ShowDialog();

                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, $"The Update Version window could not be opened.\n\nError detail:\n{ex.Message}", "Update Version Error",
                    "User clicked the Options > Update Version button", null, "BBP-UI-002");
                return Result.Failed;
            }
        }
    }
}
