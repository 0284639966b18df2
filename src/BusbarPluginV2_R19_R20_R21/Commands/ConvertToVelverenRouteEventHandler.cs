/*
 * Runs one queued action inside Revit's API context when the shared external event is raised.
 * Whoever raises the event is expected to set Operation first. Each action runs at most once, and
 * permission is checked again at run time.
 */
using System;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    public class ConvertToVelverenRouteEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// This is a one-shot slot. It is read and cleared before running, so raising the event
        /// with nothing set does nothing.
        /// </summary>
        public Action<UIApplication> Operation;

        public static ExternalEvent Event { get; set; }

        public static ConvertToVelverenRouteEventHandler Instance { get; } = new ConvertToVelverenRouteEventHandler();

        public void Execute(UIApplication app)
        {
            Action<UIApplication> operation = Operation;
            Operation = null;
            try
            {
                // Permission is checked again here, when the action actually runs, not only when
                // the form was opened.
                if (!UIContext.CanConvertVelverenRoute)
                {
                    VELVERENDialog.ShowWarning("You do not have permission to use Convert VELVEREN.", "Convert VELVEREN");
                    return;
                }
                operation?.Invoke(app);
            }
            catch (Exception ex)
            {
                // Failures are shown as a warning and not rethrown out of the handler.
                VELVERENDialog.ShowWarning("Convert VELVEREN failed: " + ex.Message, "Convert VELVEREN");
            }
        }

        public string GetName()
        {
            return "VELVEREN Convert to Route Event";
        }
    }
}
