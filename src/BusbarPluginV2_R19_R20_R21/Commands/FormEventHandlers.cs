namespace BusbarPluginV2_R19_R20_R21.Commands
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Revit.UI;

    // The modeless forms below hand their Revit work to these handlers. Each form sets Operation
    // (its own transactions live inside it) and raises Event; Execute runs the operation once and
    // clears it, the same shape as SiteMeasurementEventHandler.

    /// <summary>
    /// Runs work from the modeless Place Supports form on Revit's thread.
    /// </summary>
    public class PlaceSupportsEventHandler : IExternalEventHandler
    {
        public static PlaceSupportsEventHandler Instance { get; } = new PlaceSupportsEventHandler();
        public static ExternalEvent Event { get; set; }
        public Action<UIApplication> Operation;

        public void Execute(UIApplication app)
        {
            Action<UIApplication> op = Operation;
            Operation = null;
            try { op?.Invoke(app); } catch { }
        }

        public string GetName() => "VELVEREN Place Supports Event";
    }

    /// <summary>
    /// Runs the queued steps of the modeless Tap-Off Box form on Revit's thread.
    /// </summary>
    public class TapOfBoxEventHandler : IExternalEventHandler
    {
        public static TapOfBoxEventHandler Instance { get; } = new TapOfBoxEventHandler();
        public static ExternalEvent Event { get; set; }
        public Action<UIApplication> Operation;

        public void Execute(UIApplication app)
        {
            Action<UIApplication> op = Operation;
            Operation = null;
            try { op?.Invoke(app); } catch { }
        }

        public string GetName() => "VELVEREN Tap-Off Box Event";
    }

    /// <summary>
    /// Runs work from the modeless Create Busbar Sheet form on Revit's thread.
    /// </summary>
    public class CreateBusbarSheetEventHandler : IExternalEventHandler
    {
        public static CreateBusbarSheetEventHandler Instance { get; } = new CreateBusbarSheetEventHandler();
        public static ExternalEvent Event { get; set; }
        public Action<UIApplication> Operation;

        public void Execute(UIApplication app)
        {
            Action<UIApplication> op = Operation;
            Operation = null;
            try { op?.Invoke(app); } catch { }
        }

        public string GetName() => "VELVEREN Create Busbar Sheet Event";
    }

    /// <summary>
    /// Runs work from the modeless Design Shaft form on Revit's thread.
    /// </summary>
    public class DesignShaftEventHandler : IExternalEventHandler
    {
        public static DesignShaftEventHandler Instance { get; } = new DesignShaftEventHandler();
        public static ExternalEvent Event { get; set; }
        public Action<UIApplication> Operation;

        public void Execute(UIApplication app)
        {
            Action<UIApplication> op = Operation;
            Operation = null;
            try { op?.Invoke(app); } catch { }
        }

        public string GetName() => "VELVEREN Design Shaft Event";
    }

    /// <summary>
    /// FIFO variant for the BOM list: every queued operation runs, in the order queued, unlike the
    /// single-Operation handlers above where a later raise replaces the pending one.
    /// </summary>
    public class BusbarQuantityEventHandler : IExternalEventHandler
    {
        public static BusbarQuantityEventHandler Instance { get; } = new BusbarQuantityEventHandler();
        public static ExternalEvent Event { get; set; }

        private readonly Queue<Action<UIApplication>> _queue = new Queue<Action<UIApplication>>();

        public void Enqueue(Action<UIApplication> operation)
        {
            lock (_queue) _queue.Enqueue(operation);
            Event?.Raise();
        }

        public void Execute(UIApplication app)
        {
            // Drains everything queued so far; an operation queued while this runs is picked up
            // by the same loop.
            while (true)
            {
                Action<UIApplication> op;
                lock (_queue)
                {
                    if (_queue.Count == 0) return;
                    op = _queue.Dequeue();
                }
                try { op?.Invoke(app); } catch { }
            }
        }

        public string GetName() => "VELVEREN Busbar Quantity Event";
    }
}
