/*
 * Opens the theme chooser as a modal window owned by Revit's main window, after an access check
 * and a best-effort usage log entry. The transaction mode is read-only, so the command cannot
 * change the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class ChangeUITheme : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // When the access policy refuses, the command ends as Cancelled before anything is
            // logged or shown.
            if (!EmailAccessPolicy.EnsureCommandAllowed())
                return Result.Cancelled;

            // Logging has its own empty catch so that a null button list or a logging error never
            // keeps the chooser from opening.
            try
            {
                List<BusbarInterface> buttons = PluginDataStore.InterfaceButtons;
                // button is null when the list is null or has no entry for this command, and it is
                // passed on as is.
                BusbarInterface button = buttons?.FirstOrDefault(b => b.ButtonCs == "ChangeUITheme");
                UsageLogService.LogClick(button);
            }
            catch { }

            try
            {
                var form = new UIThemeForm();
                // If setting the owner fails, the form still opens, only unowned.
                try
                {
                    new WindowInteropHelper(form).Owner = commandData.Application.MainWindowHandle;
                }
                catch { }
                // ShowDialog blocks until the chooser closes, and the command reports Succeeded
                // whatever was chosen.
                form.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while opening the UI theme chooser.", "Change UI Theme Error", "User clicked Change UI Theme button", null, "BBP-RVT-003");
                return Result.Failed;
            }
        }
    }
}
