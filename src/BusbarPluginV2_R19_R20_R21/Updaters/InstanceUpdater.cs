/*
 * Watches for newly added family instances in project documents and, while a route session is
 * active, passes their ids to DuctUpdater.CaptureRouteElements so they join that session. Execute
 * returns early during document transitions and during the plugin's own synchronizing writes.
 * Register must run once to create the updater and attach its addition-only trigger, and
 * Unregister removes it by the shared static id. Any exception in Execute is logged and kept from
 * reaching Revit.
 */
#nullable enable
using System;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Updaters
{
    /// <summary>
    /// IUpdater. Family instances placed inside the Revit UI are detected here and, while a
    /// route session is active, folded into that session.
    /// </summary>
    public class InstanceUpdater : IUpdater
    {
        /// <summary>
        /// Static and shared by every instance: each constructor call overwrites it, and Unregister
        /// reads it without needing an instance.
        /// </summary>
        private static UpdaterId? _updaterId;

        public InstanceUpdater(AddInId addInId)
        {
            _updaterId = new UpdaterId(addInId, new Guid("39166bc1-4c0c-4833-aa86-8ee7350c8053"));
        }

        public void Execute(UpdaterData data)
        {
            try
            {
                var doc = data.GetDocument();
                if (!Core.AppState.IsProjectDocument(doc)) return;    // only in project file
                if (Core.AppState.IsDocumentTransitioning) return; // don't catch UI re-entry during transitions
                if (Core.AppState.IsSynchronizing) return; // plugin's own modifications, skip

                // Logged on every qualifying addition, including when no route is active.
                Core.CrashLog.Write("InstanceUpdater.Execute",
                    $"RouteActive={Core.RouteSession.IsActive}  " +
                    $"DocTitle={doc?.Title}");

                if (Core.RouteSession.IsActive)
                {
                    // Fold new elements into the route session
                    DuctUpdater.CaptureRouteElements(doc, data.GetAddedElementIds(), true);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so one failed capture
                // never escapes the updater.
                Core.CrashLog.Write("InstanceUpdater.Execute ERROR", ex.Message);
            }
        }

        public UpdaterId GetUpdaterId() => _updaterId!;

        public ChangePriority GetChangePriority() => (ChangePriority)2;

        public string GetUpdaterName() => "VELVEREN Busbar Plugin V2 Instance Updater";

        public string GetAdditionalInformation() => "Updates newly created VELVEREN Busbar instances and fittings.";

        public static void Register(AddInId addInId)
        {
            // RegisterUpdater must run before AddTrigger, which needs an already registered id.
            var updater = new InstanceUpdater(addInId);
            UpdaterRegistry.RegisterUpdater(updater);

            var filter = new ElementClassFilter(typeof(FamilyInstance));
            // Only element additions fire; edits and deletions of family instances do not reach
            // Execute.
            UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeElementAddition());
        }

        public static void Unregister()
        {
            // Does nothing when Register never ran; an ArgumentException from a concurrent
            // unregister is ignored.
            if (_updaterId != null && UpdaterRegistry.IsUpdaterRegistered(_updaterId))
            {
                try { UpdaterRegistry.UnregisterUpdater(_updaterId); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            }
        }
    }
}
