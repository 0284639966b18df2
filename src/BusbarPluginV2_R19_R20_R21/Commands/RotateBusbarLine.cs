/*
 * Rotates a busbar line in the active document by handing the document and UI document to
 * BusbarRotateManager.Rotate. Validate rejects the command when nothing is open. Exceptions are
 * reported with error code BBP-RVT-003 and end as Failed.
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
    public class RotateBusbarLine : ExternalCommandBase
    {
        /// <summary>
        /// Returns a message when there is no active document, and null otherwise.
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
                // This guard returns Cancelled rather than letting the manager run with a null
                // document.
                if (doc == null)
                    return Result.Cancelled;

                new BusbarRotateManager(doc, uidoc).Rotate();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while rotating the busbar line.", "Rotate Busbar Line Error", "User clicked Rotate Busbar Line button", null, "BBP-RVT-003");
                return Result.Failed;
            }
        }
    }
}
