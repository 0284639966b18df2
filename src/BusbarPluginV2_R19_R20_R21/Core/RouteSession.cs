using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Data;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// Explicit technical contract of the one route a user draws in one session.
    ///
    /// WHAT
    /// When a route starts, the doc's existing elements are snapshotted. From then
    /// on an element is "the route's own" only if it's a duct of the stub duct's
    /// type or a duct fitting, carries no other line's tag, and wasn't there
    /// before — and this is checked at registration time.
    ///
    /// RULES: exactly one route per drawing session;
    /// capture is per document;
    /// completion is retry-safe—Reset only after the completion handler succeeds;
    /// a pre-existing element or a different line's stamp is never adopted.
    /// </summary>
    public static class RouteSession
    {
        /// <summary>
        /// Snapshot taken at Start of every non-type element id in the document, not only ducts.
        /// Anything listed here is never captured.
        /// </summary>
        private static readonly HashSet<ElementId> _existing = new HashSet<ElementId>();
        private static readonly HashSet<ElementId> _elements = new HashSet<ElementId>();
        private static ElementId _ductTypeId;
        public static ElementId StubDuctId { get; private set; } = ElementId.InvalidElementId;
        public static bool IsActive { get; private set; }
        public static string LineId { get; private set; }
        public static string LineName { get; private set; }
        private static int _lineCounter = 0;

        public static CombinationEntry Combo { get; private set; }
        public static Document Document { get; private set; }
        public static bool IsFinalizing { get; private set; }
        public static bool CompletionPending { get; private set; }
        public static string CompletionError { get; private set; }
        public static bool CompletionCanRetryAutomatically { get; private set; }
        /// <summary>Route-own elements captured so far. Owned copy,
        /// safe for the caller to enumerate while a handler is mid-stream.</summary>
        public static ICollection<ElementId> ElementIds => _elements.ToList();

        // Duct fittings category (OST_DuctFitting).
        private static bool IsRouteElement(Element element) =>
            element is Duct || (element is FamilyInstance && element.Category?.Id.IntegerValue == -2008010);

        private static IEnumerable<Element> RouteElements(Document doc) =>
            new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(new LogicalOrFilter(
                    new ElementClassFilter(typeof(Duct)),
                    new ElementClassFilter(typeof(FamilyInstance))))
                .Where(IsRouteElement);

        /// <summary>All duct + duct-fitting ElementIds currently in the doc,
        /// WITHOUT registering them as route-owned.</summary>
        public static HashSet<ElementId> SnapshotElementIds(Document doc) =>
            new HashSet<ElementId>(RouteElements(doc).Select(el => el.Id));

        public static bool IsCurrentDocument(Document doc) =>
            IsActive && doc != null && Document != null && Document.IsValidObject && Document.Equals(doc);

        public static bool Owns(Element el) =>
            el != null && el.IsValidObject && _elements.Contains(el.Id) && CanCapture(el);

        private static bool CanCapture(Element el) => CaptureRejection(el) == null;

        /// <summary>
        /// Returns the reason for rejecting an element, or null when it may be captured.
        /// </summary>
        private static string CaptureRejection(Element el)
        {
            if (el == null || !el.IsValidObject) return "missing/invalid element";
            if (!IsCurrentDocument(el.Document)) return "different/inactive document";
            if (el.Id == StubDuctId) return "setup stub";
            if (_existing.Contains(el.Id)) return "pre-existing element";
            Duct duc = el as Duct;
            bool typeMatch = duc != null ? duc.GetTypeId() == _ductTypeId
                : el is FamilyInstance fi && fi.Category?.Id.IntegerValue == -2008010;
            if (!typeMatch) return "different duct type or non-fitting category";
            // All parameters with the LineId name are checked, and blank values count as
            // unstamped. Any non-blank value that differs ordinally from this session's LineId
            // rejects the element.
            bool foreignLine = el.GetParameters(BusbarParameter.LineId.ApiName()).Any(p =>
                p.StorageType == StorageType.String &&
                !string.IsNullOrWhiteSpace(p.AsString()) &&
                !string.Equals(p.AsString(), LineId, StringComparison.Ordinal));
            return foreignLine ? "foreign LineId" : null;
        }

        /// <summary>Register newly-created elements as route-owned if they pass the
        /// type + LineId guards. With allowNew=false only elements that are
        /// already tracked are accepted; ownership is never adopted.</summary>
        public static void Capture(Document doc, IEnumerable<ElementId> ids, bool allowNew = true)
        {
            // While a failed completion is pending, captures are ignored until the retry. Only
            // finalization itself may still add elements.
            if (!IsCurrentDocument(doc) || (CompletionPending && !IsFinalizing)) return;
            foreach (var id in ids)
            {
                string rejection = CaptureRejection(doc.GetElement(id));
                // When allowNew is false, an element not already tracked is refused, even if it
                // passes every other check.
                if (rejection == null && !allowNew && !_elements.Contains(id)) rejection = "modified-only element (not tracked)";
                if (rejection == null) _elements.Add(id);
            }
        }

        /// <summary>Re-sweep the doc for newly created elements as a completeness
        /// safety net. Must NEVER capture a duct that existed before the route.</summary>
        public static void Rescan()
        {
            // Relies on Document being set by Start, so call this only while a session is active.
            foreach (var el in RouteElements(Document))
                if (!_existing.Contains(el.Id))
                    Capture(Document, new[] { el.Id });
        }

        public static TimeSpan Elapsed { get; private set; } = TimeSpan.Zero;
        private static readonly System.Diagnostics.Stopwatch _drawTimer = new System.Diagnostics.Stopwatch();

        public static void Start(Document doc, ElementId stubDuctId, CombinationEntry combo)
        {
            // Discards any previous session first, including a completion that is still pending.
            Reset();
            Document = doc;
            // stubDuctId must resolve to an element in doc. Its type is the only duct type the
            // route accepts.
            _ductTypeId = doc.GetElement(stubDuctId).GetTypeId();
            _existing.UnionWith(new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds());
            IsActive = true;
            StubDuctId = stubDuctId;
            Combo = new CombinationEntry
            {
                LineName = combo.LineName, ProductGroupName = combo.ProductGroupName,
                Material = combo.Material, Amper = combo.Amper, BusbarCode = combo.BusbarCode,
                Conductor = combo.Conductor, ProtectionDegree = combo.ProtectionDegree,
                Width = combo.Width, Height = combo.Height, Painted = combo.Painted, RalDescription = combo.RalDescription
            };
            // A fresh GUID per session is what marks elements as belonging to this line.
            LineId = Guid.NewGuid().ToString();
            LineName = string.IsNullOrWhiteSpace(combo?.LineName) ? $"Line {++_lineCounter}" : combo.LineName.Trim();
            Elapsed = TimeSpan.Zero;
            _drawTimer.Restart();
        }

        public static bool FinalizeRoute(Document doc)
        {
            // Exit can be invoked more than once; an inactive session has already
            // been reset, so report success while the caller still exits plugin mode.
            if (!IsActive) return true;
            // A re-entrant call made while the completion handler is running reports failure.
            if (IsFinalizing) return false;
            CompletionCanRetryAutomatically = false;
            // Refuses to complete inside an open transaction (IsModifiable), on a read-only
            // document, or on another document. Only this case is flagged as retryable
            // automatically.
            if (!IsCurrentDocument(doc) || doc.IsReadOnly || doc.IsModifiable)
            {
                CompletionError = "Return to the route's project and retry Draw Route when the document is editable.";
                CompletionCanRetryAutomatically = true;
                return false;
            }
            // On a retry the timer is already stopped, so Elapsed keeps the first attempt's value.
            _drawTimer.Stop();
            Elapsed = _drawTimer.Elapsed;
            IsFinalizing = true;
            try
            {
                // The rescan runs only on the first attempt. A retry completes with the elements
                // captured so far.
                if (!CompletionPending) Rescan();
                // Set before the handler runs, so edits made outside finalization are no longer
                // captured from here on.
                CompletionPending = true;
                // A missing handler counts as a failed completion, and the session is kept for a
                // retry.
                if (OnBeforeReset == null) throw new InvalidOperationException("Route completion handler is unavailable.");
                OnBeforeReset(doc);
                // Reset happens only after the handler succeeds, so a failure leaves LineId and
                // the elements intact.
                Reset();
                return true;
            }
            catch (Exception ex)
            {
                CompletionPending = true;
                CompletionError = ex.Message;
                CrashLog.Write("Route completion failed", ex.ToString());
                // Failures while writing the journal comment are ignored so the original error is
                // what gets reported.
                try { doc.Application.WriteJournalComment("VELVEREN RouteEnd FAILED: " + ex, false); } catch { }
                return false;
            }
            finally { IsFinalizing = false; }
        }

        /// <summary>
        /// Leaves Elapsed, _lineCounter and OnBeforeReset untouched, so the last draw time stays
        /// readable after completion.
        /// </summary>
        public static void Reset()
        {
            IsActive = false;
            StubDuctId = ElementId.InvalidElementId;
            LineId = null;
            LineName = null;
            Combo = null;
            Document = null;
            _existing.Clear();
            _elements.Clear();
            _ductTypeId = null;
            CompletionPending = false;
            IsFinalizing = false;
            CompletionError = null;
            CompletionCanRetryAutomatically = false;
            _drawTimer.Reset();
        }

        /// <summary>
        /// Single completion handler. It runs before Reset, while LineId, Combo and ElementIds
        /// still describe the route.
        /// </summary>
        public static Action<Document> OnBeforeReset;
    }
}
