/*
 * Opens the Convert to VELVEREN Route form as a single modeless window. A second click brings the
 * open window back instead of creating another one. Because the form stays open after the command
 * returns, any later model work it starts has to be routed through the shared external event
 * created here and handled by ConvertToVelverenRouteEventHandler. The permission check runs before
 * the base class validation.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ConvertToVelverenRoute : ExternalCommandBase
    {
        /// <summary>
        /// Holds the one open form across command runs. The Closed handler clears it, and so does a
        /// failed attempt to activate it.
        /// </summary>
        private static ConvertToVelverenRouteForm _liveForm;

        protected override string Validate(ExternalCommandData commandData)
        {
            // The route permission is checked first, and only a permitted user reaches the base
            // checks.
            if (!UIContext.CanConvertVelverenRoute)
                return "You do not have permission to use Convert VELVEREN.";
            return base.Validate(commandData);
        }

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // An existing form is restored from minimized and focused. If touching it throws,
                // the reference is dropped and a new form is built below.
                if (_liveForm != null)
                {
                    try
                    {
                        if (_liveForm.WindowState == WindowState.Minimized)
                            _liveForm.WindowState = WindowState.Normal;
                        _liveForm.Activate();
                        return Result.Succeeded;
                    }
                    catch
                    {
                        _liveForm = null;
                    }
                }

                // The external event is created once and reused. It is tied to the handler's
                // single static Instance, so every form shares one pending Operation slot.
                if (ConvertToVelverenRouteEventHandler.Event == null)
                    ConvertToVelverenRouteEventHandler.Event = ExternalEvent.Create(ConvertToVelverenRouteEventHandler.Instance);

                var form = new ConvertToVelverenRouteForm(commandData.Application);
                var helper = new WindowInteropHelper(form);
                helper.Owner = commandData.Application.MainWindowHandle;
                // Clearing _liveForm on close lets the next click open a fresh form rather than
                // trying to activate a closed one.
                form.Closed += (s, _) => _liveForm = null;
                _liveForm = form;
                // Show is non-modal, so Succeeded is returned while the form stays open.
                form.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while opening the Convert to VELVEREN Route form.", "Convert to VELVEREN Route Error", "User clicked Convert to VELVEREN Route button", null, "BBP-UI-002");
                return Result.Failed;
            }
        }
    }
}
