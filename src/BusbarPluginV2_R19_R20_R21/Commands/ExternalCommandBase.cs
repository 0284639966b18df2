using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// Common Execute of the ribbon commands: the access check, the click log, Validate and
    /// OnExecute, the same steps ChangeUITheme and OpenHelpPdf do by hand.
    /// </summary>
    public abstract class ExternalCommandBase : IExternalCommand
    {
        /// <summary>
        /// The ribbon entry whose ButtonCs is this command's class name; null when the store has
        /// none.
        /// </summary>
        protected BusbarInterface ActiveButton { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A refused user causes no click log, dialog or document change.
            if (!EmailAccessPolicy.EnsureCommandAllowed())
                return Result.Cancelled;

            // Click logging is best-effort and never blocks the command.
            try
            {
                ActiveButton = PluginDataStore.InterfaceButtons?.FirstOrDefault(b => b.ButtonCs == GetType().Name);
                UsageLogService.LogClick(ActiveButton);
            }
            catch { }

            try
            {
                // A message from Validate is shown as a warning and the command is cancelled.
                string problem = Validate(commandData);
                if (problem != null)
                {
                    try { ShowValidationWarning(problem); } catch { }
                    return Result.Cancelled;
                }

                return OnExecute(commandData, ref message, elements);
            }
            catch (Exception ex)
            {
                try { ReportError(ex); } catch { }
                return Result.Failed;
            }
        }

        /// <summary>
        /// Null means the command may run; otherwise the text tells the user why it cannot.
        /// </summary>
        protected virtual string Validate(ExternalCommandData commandData) => null;

        protected abstract Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements);

        // The dialogs stay in methods of their own, and their callers catch, so a host without
        // WPF still gets the command's result.
        private void ShowValidationWarning(string problem)
        {
            VELVERENDialog.ShowWarning(problem, ActiveButton?.ButtonText ?? "VELVEREN Busbar Plugin");
        }

        private void ReportError(Exception ex)
        {
            VELVERENDialog.ShowErrorWithReport(ex, $"An error occurred while running {GetType().Name}.", "VELVEREN Busbar Plugin",
                $"User clicked the {GetType().Name} button", null, "BBP-RVT-003");
        }
    }

    /// <summary>
    /// The ribbon's placeholder for a button with an empty ButtonCs.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
    public class NoOpCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => Result.Succeeded;
    }
}
