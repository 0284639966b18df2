/*
 * Flips the electrical current direction of busbars by running BusbarDirectionManager in
 * electrical mode on the active document. The progress range is set before ChangeDirection runs.
 * Exceptions are reported with error code BBP-RVT-003 and the command returns Failed.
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
    public class SwitchElectricalCurrentDirection : ExternalCommandBase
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
                // No null check is made here. The code relies on Validate having already refused a
                // missing active document.
                Document doc = commandData.Application.ActiveUIDocument.Document;
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                var manager = new BusbarDirectionManager(doc, uidoc, DirectionModifyWorkingFor.Electrical_Direction);
                // The progress range of 0 to 100 is given before ChangeDirection is called.
                manager.SetProgressRange(0d, 100d);
                manager.ChangeDirection();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while switching electrical current direction.", "Switch Electrical Direction Error", "User clicked Switch Electrical Current Direction button", null, "BBP-RVT-003");
                return Result.Failed;
            }
        }
    }
}
