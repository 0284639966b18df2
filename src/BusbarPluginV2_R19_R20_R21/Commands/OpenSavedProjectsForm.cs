/*
 * Opens the Saved Projects form modally, passing it the busbar lines extracted from the active
 * document. Extraction is best-effort: on any extraction error lines stays null, and the form is
 * still built and shown with null. Failures creating or showing the form go to the error report
 * dialog and return Failed.
 */
namespace BusbarPluginV2_R19_R20_R21.Commands
{
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using BusbarPluginV2_R19_R20_R21.Core;
    using BusbarPluginV2_R19_R20_R21.UI;

    /// <summary>
    /// Used in: (Found in project)
    /// Purpose: Opens the saved projects management form.
    /// Trigger: "Saved Projects" button on the Projects panel.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OpenSavedProjectsForm : ExternalCommandBase
    {
        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                System.Collections.Generic.Dictionary<string, string> lines = null;
                try
                {
                    // The ?. passes null to ExtractLines when there is no active document. Any
                    // exception it throws is swallowed here.
                    lines = BusbarPluginV2_R19_R20_R21.Managers.BusbarLineSerializer.ExtractLines(commandData.Application.ActiveUIDocument?.Document);
                }
                catch { }

                var dlgForm = new SavedProjectsForm(commandData.Application, lines);
                // If setting the owner fails the error is ignored and the dialog still opens.
                try { new System.Windows.Interop.WindowInteropHelper(dlgForm).Owner = commandData.Application.MainWindowHandle; } catch { }
                dlgForm.ShowDialog();

                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, $"The Saved Projects window could not be opened.\n\nError detail:\n{ex.Message}", "Saved Projects Error",
                    "User clicked the Saved Projects button", null, "BBP-UI-002");
                return Result.Failed;
            }
        }
    }
}
