/*
 * Collects the outcome of one conversion run: counters, warnings, UI progress reporting, and the
 * maps from original element ids to the ids that replace them. OffsetSplit describes an element
 * replaced by three parts, an elbow, a straight and another elbow. NewIds and AllNewIds read these
 * maps to resolve original ids into the new elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    // ---------------------------------------------------------------
    // Result of a conversion run
    // ---------------------------------------------------------------
    public class ConversionResult
    {
        private int _progressDone;

        public int ShortConnectorsBridged { get; set; }

        internal Managers.ConvertedRouteConnections ConnectionVerifier { get; set; }
        internal Managers.ConvertedRouteReductionPlan ReductionPlan { get; set; }
        public int ConnectionsExpected { get; set; }
        public int BranchesAligned { get; set; }
        public int ConnectionsVerified { get; set; }
        public int BoundariesReconnected { get; set; }
        public int BoundariesLeftOpen { get; set; }
        public int DuctsCreated { get; set; }
        public int FittingsCreated { get; set; }
        public int ElementsDeleted { get; set; }
        public int Skipped { get; set; }

        // Optional UI progress callback (percent 0-100, stage text). Null for headless runs.
        internal Action<double, string> Progress { get; set; }
        internal int ProgressTotal { get; set; }

        /// <summary>
        /// Clamps the percent to 0–100 and swallows any exception from the callback, so a failing
        /// progress display cannot abort the conversion.
        /// </summary>
        internal void Report(double percent, string stage)
        {
            try { Progress?.Invoke(Math.Max(0, Math.Min(100, percent)), stage); } catch { }
        }

        /// <summary>
        /// Maps element progress onto the 10–70% band. With ProgressTotal 4, the first call reports
        /// 10 and the fourth reports 10 + 60·3/4 = 55. Math.Max(1, …) prevents division by zero
        /// when no total was set, and the label's denominator never drops below the count done.
        /// </summary>
        internal void ElementStarted()
        {
            _progressDone++;
            Report(10.0 + 60.0 * (_progressDone - 1) / Math.Max(1, ProgressTotal),
                $"Converting elements ({_progressDone}/{Math.Max(_progressDone, ProgressTotal)})");
        }

        /// <summary>
        /// One-to-one map from an original element id to its single new element id.
        /// </summary>
        internal Dictionary<long, long> Replacements { get; } = new Dictionary<long, long>();
        internal System.Collections.Generic.HashSet<long> ShortConnectorReferences { get; } = new System.Collections.Generic.HashSet<long>();
        internal System.Collections.Generic.HashSet<long> DuctReferenceIds { get; } = new System.Collections.Generic.HashSet<long>();
        internal Dictionary<long, int> TerminalRoutingPorts { get; } = new Dictionary<long, int>();
        internal Dictionary<long, OffsetSplit> OffsetSplits { get; } = new Dictionary<long, OffsetSplit>();
        internal List<(long Reference, System.Collections.Generic.HashSet<long> Components, XYZ Delta)> BranchShifts { get; } = new List<(long, System.Collections.Generic.HashSet<long>, XYZ)>();
        internal List<(long Slot, int PortId, int ProductId)> EndModuleRequests { get; } = new List<(long, int, int)>();
        internal List<(long Module, (long Owner, int Side) End, int Port)> EndModules { get; } = new List<(long, (long, int), int)>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// A three-part offset split takes precedence over a plain replacement. An id found in
        /// neither map yields an empty sequence.
        /// </summary>
        internal IEnumerable<long> NewIds(long referenceId)
        {
            OffsetSplit split;
            if (OffsetSplits.TryGetValue(referenceId, out split)) return split.Parts;
            long replacement;
            return Replacements.TryGetValue(referenceId, out replacement) ? new[] { replacement } : new long[0];
        }
        /// <summary>
        /// Iterates only the Replacements keys, then appends every end module id.
        /// </summary>
        internal IEnumerable<long> AllNewIds() => Replacements.Keys.SelectMany(NewIds).Concat(EndModules.Select(m => m.Module));
    }

    internal sealed class OffsetSplit
    {
        internal Dictionary<int, (long Id, int Port)> OuterPorts { get; } = new Dictionary<int, (long, int)>();
        internal List<((long Id, int Port) A, (long Id, int Port) B)> Joints { get; } = new List<((long, int), (long, int))>();

        internal long FirstElbow, Straight, SecondElbow;
        /// <summary>
        /// Builds a fresh array on each access, ordered first elbow, straight, second elbow.
        /// </summary>
        internal long[] Parts => new[] { FirstElbow, Straight, SecondElbow };
    }
}
