/*
 * Opens the help guide link with the system shell, after an access check and a click log. The link
 * is the Url of the first stored web page link whose trimmed Name equals "Guide", ignoring case. A
 * missing link list, no matching entry or a blank Url shows a warning and returns Cancelled.
 * Errors from the lookup or the launch go to the error report dialog and return Failed.
 */
namespace BusbarPluginV2_R19_R20_R21.Commands
{
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using BusbarPluginV2_R19_R20_R21.Core;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using BusbarPluginV2_R19_R20_R21.Data;
    using BusbarPluginV2_R19_R20_R21.Services;
    using BusbarPluginV2_R19_R20_R21.UI;

    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    /// <summary>
    /// Used in: (Unmapped)
    /// Purpose: Opens the help guide (PDF) link in the default browser.
    /// Trigger: "Pdf Document" button on the Help panel.
    /// </summary>
    public class OpenHelpPdf : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!EmailAccessPolicy.EnsureCommandAllowed()) return Result.Cancelled;
            try
            {
                UsageLogService.LogClick(PluginDataStore.InterfaceButtons?.FirstOrDefault(b => b.ButtonCs == "OpenHelpPdf"));
            }
            catch { }

            try
            {
                // Name?.Trim() makes entries with a null Name simply fail the match. For example,
                // a Name of " guide " still matches.
                string pdfUrl = PluginDataStore.WebPageLinks?.FirstOrDefault(w =>
                    string.Equals(w.Name?.Trim(), "Guide", StringComparison.OrdinalIgnoreCase))?.Url;

                if (string.IsNullOrWhiteSpace(pdfUrl))
                {
                    VELVERENDialog.ShowWarning("The help document link is not available right now.\nPlease try again later or contact VELVEREN support.", "Help Document");
                    return Result.Cancelled;
                }

                // UseShellExecute hands the URL to its default handler, such as the browser,
                // instead of running it as an executable.
                Process.Start(new ProcessStartInfo(pdfUrl) { UseShellExecute = true });
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, $"The help document could not be opened.\n\nError detail:\n{ex.Message}", "Help Document Error",
                    "User clicked the Help > Pdf Document button", null, "BBP-UI-002");
                return Result.Failed;
            }
        }
    }
}
