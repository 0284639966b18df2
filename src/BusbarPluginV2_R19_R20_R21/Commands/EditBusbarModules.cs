/*
 * Runs the busbar module editor on the active document. All the editing work is delegated to
 * EditBusbarManager.Edit. Validate rejects the command when no document is open. Any exception
 * from the editor is caught and reported with error code BBP-RVT-003, and the command then returns
 * Failed.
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
    public class EditBusbarModules : ExternalCommandBase
    {
        /// <summary>
        /// Returns a message when there is no active document, and null when the command may go
        /// ahead.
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
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc?.Document;
                // A second null guard ends as Cancelled in case the document is missing even
                // though a UI document exists.
                if (doc == null)
                    return Result.Cancelled;

                new EditBusbarManager(doc, uidoc).Edit();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while editing the busbar line.", "Edit Busbar Modules Error", "User clicked Edit Busbar Modules button", null, "BBP-RVT-003");
                return Result.Failed;
            }
        }
    }
}
