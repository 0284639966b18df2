namespace BusbarPluginV2_R19_R20_R21.Commands
{
    using System;
    using Autodesk.Revit.UI;

    /// <summary>
    /// Runs work from the modeless Site Measurement dialog on Revit's thread.
    /// The dialog sets Operation and raises Event; Execute runs the operation
    /// once and clears it.
    /// </summary>
    public class SiteMeasurementEventHandler : IExternalEventHandler
    {
        public static SiteMeasurementEventHandler Instance { get; } = new SiteMeasurementEventHandler();

        public static ExternalEvent Event { get; set; }

        public Action<UIApplication> Operation;

        public void Execute(UIApplication app)
        {
            // The operation is taken and cleared before it runs, so it executes once even if it
            // throws. Exceptions are swallowed so the event stays usable. Only the last Operation
            // set before Raise runs.
            Action<UIApplication> op = this.Operation;
            this.Operation = null;    // each click re-registers its own operation
            try { op?.Invoke(app); } catch { }
        }

        public string GetName() => "VELVEREN Site Measurement Event";
    }
}
