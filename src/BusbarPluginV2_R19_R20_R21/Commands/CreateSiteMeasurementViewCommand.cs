namespace BusbarPluginV2_R19_R20_R21.Commands
{
    using System.Windows.Interop;
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using BusbarPluginV2_R19_R20_R21.Core;
    using BusbarPluginV2_R19_R20_R21.UI;

    /// <summary>
    /// "Create Site Measurement View" button. Opens the modeless Site
    /// Measurement form; its Revit work runs on the Revit thread through
    /// SiteMeasurementEventHandler.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CreateSiteMeasurementViewCommand : ExternalCommandBase
    {
        // The single live form: a second click brings it forward instead of
        // opening a duplicate window.
        private static SiteMeasurementForm _liveForm;

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Activate can throw on a form that is no longer usable; the reference is then
                // dropped and a new form opens below.
                if (_liveForm != null)
                {
                    try
                    {
                        if (_liveForm.WindowState == System.Windows.WindowState.Minimized)
                            _liveForm.WindowState = System.Windows.WindowState.Normal;
                        _liveForm.Activate();
                        return Result.Succeeded;
                    }
                    catch
                    {
                        _liveForm = null;
                    }
                }

                // Created once and kept in a static so every request the form
                // queues through SiteMeasurementEventHandler.Instance uses it.
                if (SiteMeasurementEventHandler.Event == null)
                    SiteMeasurementEventHandler.Event = ExternalEvent.Create(SiteMeasurementEventHandler.Instance);

                SiteMeasurementForm form = new SiteMeasurementForm(commandData.Application);
                // The owner handle keeps the form above the Revit window and ties it to Revit's
                // minimise and close.
                new WindowInteropHelper(form).Owner = commandData.Application.MainWindowHandle;
                // Clearing the static on close lets the next click open a fresh form.
                form.Closed += (s, _) => _liveForm = null;
                _liveForm = form;
                // Show, not ShowDialog: the command returns while the form stays open, so the
                // form's later Revit work must go through the external event.
                form.Show();
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while opening the Site Measurement form.", "Site Measurement Error",
                    "User clicked Create Site Measurement View button", null, "BBP-UI-002");
                return Result.Failed;
            }
        }
    }
}
