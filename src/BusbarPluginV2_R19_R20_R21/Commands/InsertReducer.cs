using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// Opens the modeless Insert Reducer form.
    ///
    /// Architecture: WPF UI thread never touches the Revit API directly. Inserts route through
    /// <see cref="InsertReducerEventHandler"/> (an IExternalEventHandler) so Revit mutations run
    /// on the UI thread, where Document/Selection access is legal.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class InsertReducer : ExternalCommandBase
    {
        private static UI.InsertReducerForm _liveForm;

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Re-activate the existing form if one is open — modeless dialogs must not stack
                // a second window on top of the first (otherwise the user has to close both).
                if (_liveForm != null)
                {
                    try
                    {
                        // Restore a minimized window first so that Activate actually brings it
                        // into view.
                        if (_liveForm.WindowState == System.Windows.WindowState.Minimized)
                            _liveForm.WindowState = System.Windows.WindowState.Normal;
                        _liveForm.Activate();
                        return Result.Succeeded;
                    }
                    catch { _liveForm = null; /* window disposed unexpectedly — fall through to open a fresh one */ }
                }

                UI.InsertReducerForm window = new UI.InsertReducerForm();
                var handle = new System.Windows.Interop.WindowInteropHelper(window);
                // Making Revit's main window the owner keeps the form above Revit and minimizes it
                // along with Revit.
                handle.Owner = commandData.Application.MainWindowHandle;

                // Clearing both references lets the next click open a fresh form and stops the
                // handler from using a closed window.
                window.Closed += (s, _) => { _liveForm = null; InsertReducerEventHandler.ActiveForm = null; };

                _liveForm = window;
                InsertReducerEventHandler.ActiveForm = window;

                // The ExternalEvent is created once and reused by later invocations.
                if (InsertReducerEventHandler.Event == null)
                    InsertReducerEventHandler.Event = ExternalEvent.Create(InsertReducerEventHandler.Instance);

                // Show returns at once, so the command finishes while the form stays open.
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while opening the Insert Reducer form.", "Insert Reducer Error", "User clicked Insert Reducer button", errorCode: "BBP-UI-002");
                return Result.Failed;
            }
        }
    }
}
