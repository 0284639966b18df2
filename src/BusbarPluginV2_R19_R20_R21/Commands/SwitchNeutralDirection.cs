/*
 * Flips the neutral direction of busbars with BusbarDirectionManager in neutral mode. Unlike the
 * electrical command, it asks the manager to prompt for the neutral flip choice. The progress
 * range and the prompt flag are both set before ChangeDirection runs. Exceptions are reported with
 * code BBP-RVT-003.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SwitchNeutralDirection : ExternalCommandBase
    {
        /// <summary>
        /// Returns a message when no document is open, and null otherwise.
        /// </summary>
        protected override string Validate(ExternalCommandData commandData)
        {
            if (commandData.Application.ActiveUIDocument == null)
                return "No document is open.";
            return null;
        }

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Document doc = commandData.Application.ActiveUIDocument.Document;
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                // The object initializer sets PromptForNeutralFlipChoice before any call on the
                // manager, so the flag is already in place when ChangeDirection runs.
                var manager = new BusbarDirectionManager(doc, uidoc, DirectionModifyWorkingFor.Neutral_Direction)
                {
                    PromptForNeutralFlipChoice = true
                };
                manager.SetProgressRange(0d, 100d);
                manager.ChangeDirection();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while switching neutral direction.", "Switch Neutral Direction Error", "User clicked Switch Neutral Direction button", null, "BBP-RVT-003");
                return Result.Failed;
            }
        }
    }
}
