// Stand-in for Autodesk Revit's RevitAPIUI.dll (external events): own code written from the add-in's callers.
// Raise queues the event; the host's idle step (stand-in-only ExternalEvent.RunPending) runs the queue in order.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2 }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent : IDisposable
    {
        static readonly Queue<ExternalEvent> Queue = new Queue<ExternalEvent>();
        readonly IExternalEventHandler _handler;
        bool _disposed;

        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler");
            return new ExternalEvent(handler);
        }

        public bool IsPending { get; private set; }

        public ExternalEventRequest Raise()
        {
            lock (Queue)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (IsPending) return ExternalEventRequest.Pending;
                IsPending = true;
                Queue.Enqueue(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Queue) { _disposed = true; }
        }

        // stand-in only: runs the raised events in the order raised (events raised meanwhile run too),
        // as Revit does when it next idles; returns how many ran. A handler's exception is swallowed, as Revit does.
        public static int RunPending(UIApplication application)
        {
            int ran = 0;
            while (true)
            {
                ExternalEvent next;
                lock (Queue)
                {
                    if (Queue.Count == 0) return ran;
                    next = Queue.Dequeue();
                    next.IsPending = false;
                    if (next._disposed) continue;
                }
                try { next._handler.Execute(application); }
                catch (Exception) { }
                ran++;
            }
        }
    }
}
