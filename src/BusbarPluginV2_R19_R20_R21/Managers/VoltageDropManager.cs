/*
 * Estimates the voltage drop along a routed busbar line from one picked element. Calculate gathers
 * every connected element and picks a source: a transformer, else a panel, else an element with a
 * free connector, else the first. It then walks the line breadth-first from that source, recording
 * each element's parent. Section currents come either from caller-supplied tap-off loads summed
 * toward the source or from each element's own nominal current, and resistance and reactance are
 * matched from fixed tables by nearest current. Each element's drop is subtracted from its
 * parent's end voltage, giving per-element rows and totals based on the lowest end voltage found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public static class VoltageDropManager
    {
        /// <summary>
        /// Three parallel tables indexed together: LookupRX finds the index whose KxAmperes entry
        /// is nearest a current and reads R and X at that same index, so all three must keep the
        /// same length and order.
        /// </summary>
        private static readonly int[]    KxAmperes = { 550, 650, 800, 1000, 1250, 1350, 1600, 2000, 2500, 3200, 3600, 4000, 5000, 6300 };
        private static readonly double[] RValues   = { 0.162, 0.137, 0.097, 0.071, 0.057, 0.050, 0.044, 0.033, 0.021, 0.019, 0.016, 0.015, 0.010, 0.006 };
        private static readonly double[] XValues   = { 0.044, 0.034, 0.028, 0.023, 0.019, 0.016, 0.015, 0.010, 0.008, 0.007, 0.006, 0.005, 0.004, 0.003 };

        public const double DefaultSourceVoltageV = 400.0;
        public const double DefaultCosAlpha        = 0.95;
        /// <summary>
        /// 0.31 is close to sqrt(1 − 0.95²) ≈ 0.312; Calculate uses cosAlpha and sinAlpha as
        /// passed, without checking that they agree.
        /// </summary>
        public const double DefaultSinAlpha        = 0.31;

        /// <summary>
        /// Revit reports lengths and distances in feet; multiplying by this gives metres, e.g. 10
        /// ft → 3.048 m.
        /// </summary>
        private const double FeetToMetres = 0.3048;

        /// <summary>
        /// Bad input or a failed gather never throws; it returns a result with Success false and
        /// Error set. tapOffCurrentsA maps element ids to load amps, and when it is null each
        /// element is loaded with its own nominal current.
        /// </summary>
        public static CalculationResult Calculate(
            Document          doc,
            Element           seedElement,
            double            sourceVoltageV        = DefaultSourceVoltageV,
            IDictionary<long, double> tapOffCurrentsA = null,
            double            cosAlpha               = DefaultCosAlpha,
            double            sinAlpha               = DefaultSinAlpha)
        {
            var res = new CalculationResult { SourceVoltageV = sourceVoltageV };

            if (doc == null || seedElement == null) { res.Error = "Invalid input."; return res; }

            List<Element> all;
            try   { all = RevitHelper.GetAllConnectedElements(seedElement, false); }
            catch (Exception ex) { res.Error = "Could not gather line elements: " + ex.Message; return res; }

            if (all == null || all.Count == 0)
            {
                res.Error = "The selected element is not part of a routed busbar line. Pick an element that belongs to a line split by the plug-in.";
                return res;
            }

            // A missing or unreadable line name is swallowed here and becomes an empty string
            // below.
            try { res.LineName = seedElement.Read<string>(BusbarParameter.LineName); } catch { }
            var source = FindSourceElement(all) ?? seedElement;
            res.LineName = res.LineName ?? string.Empty;

            // Index line elements by id
            var allIds      = new HashSet<long>(all.Where(e => e?.Id != null).Select(e => (long)e.Id.IntegerValue));
            var elemById    = all.Where(e => e?.Id != null).GroupBy(e => (long)e.Id.IntegerValue).ToDictionary(g => g.Key, g => g.First());

            // BFS from source
            var bfsOrder   = new List<long>();
            var parentOf   = new Dictionary<long, long>();
            // The source is marked visited before the loop so neighbours can't re-enqueue it.
            // Neighbours outside the gathered set are ignored, and an element reachable twice
            // keeps the parent that found it first, so parentOf forms a tree even if the line
            // loops.
            var visited    = new HashSet<long> { source.Id.IntegerValue };
            var queue      = new Queue<Element>();
            queue.Enqueue(source);

            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                long curId = cur.Id.IntegerValue;
                bfsOrder.Add(curId);

                foreach (var nb in GetDirectlyConnected(cur))
                {
                    if (nb?.Id == null) continue;
                    long nbId = nb.Id.IntegerValue;
                    if (!allIds.Contains(nbId) || !visited.Add(nbId)) continue;
                    parentOf[nbId] = curId;
                    queue.Enqueue(nb);
                }
            }

            // Compute subtree currents
            var subtreeCurrent = new Dictionary<long, double>();
            // Each tap's amps are added to the tap and to every ancestor up to the source. For
            // example, taps A (100 A) and C (50 A) under B under source S give A=100, C=50, B=150
            // and S=150. Non-positive amps and ids not on the line are skipped, and a tap the walk
            // never reached has no parent, so only that tap is charged.
            if (tapOffCurrentsA != null)
            {
                foreach (var kv in tapOffCurrentsA)
                {
                    long tapId = kv.Key;
                    double amps = kv.Value;
                    if (amps <= 0 || !allIds.Contains(tapId)) continue;

                    long walker = tapId;
                    while (true)
                    {
                        subtreeCurrent.TryGetValue(walker, out double existing);
                        subtreeCurrent[walker] = existing + amps;
                        if (!parentOf.TryGetValue(walker, out long p)) break;
                        walker = p;
                    }
                }
            }
            else
            {
                // Without tap loads each element carries only its own nominal current; nothing is
                // summed toward the source.
                foreach (var id in bfsOrder)
                    if (elemById.TryGetValue(id, out var e))
                        subtreeCurrent[id] = GetNominalCurrentAmps(e);
            }

            // Compute voltage drop
            var endVoltageMap = new Dictionary<long, double>();
            double totalLength       = 0;
            double globalMinEndV     = sourceVoltageV;
            bool   globalComplexTopo = false;

            // Breadth-first order puts every parent before its children, so the parent's end
            // voltage is already in endVoltageMap when a child is processed. The source has no
            // parent and starts at sourceVoltageV.
            foreach (long id in bfsOrder)
            {
                if (!elemById.TryGetValue(id, out var e)) continue;

                double inputV = parentOf.TryGetValue(id, out long p) && endVoltageMap.TryGetValue(p, out double pv)
                                ? pv : sourceVoltageV;
                double nominalI = GetNominalCurrentAmps(e);
                double sectionI = subtreeCurrent.TryGetValue(id, out double si) ? si : 0;
                double lengthM  = GetElementLengthMeters(e);
                // The table lookup uses the element's rating when it has one and falls back to the
                // current it carries.
                LookupRX(nominalI > 0 ? nominalI : sectionI, out double R, out double X);

                // Example: 10 m carrying 1000 A with a 1000 A rating (R 0.071, X 0.023) and the
                // default factors gives 1.732 × 10 × 1000 × (0.06745 + 0.00713) / 1000 ≈ 1.29 V,
                // so a 400 V input leaves about 398.71 V.
                double drop  = Math.Sqrt(3) * lengthM * sectionI * (R * cosAlpha + X * sinAlpha) / 1000.0;
                double endV  = inputV - drop;
                endVoltageMap[id] = endV;
                totalLength += lengthM;
                if (endV < globalMinEndV) globalMinEndV = endV;
                // Any element with more than two connectors marks the line as branched; the flag
                // is only reported and doesn't change the calculation.
                if (HasMoreThanTwoConnectors(e)) globalComplexTopo = true;

                res.Rows.Add(new ElementVoltageRow
                {
                    Id               = e.Id,
                    FamilyName       = (e as FamilyInstance)?.Symbol?.FamilyName ?? string.Empty,
                    LengthM          = lengthM,
                    NominalCurrentA  = nominalI,
                    SectionCurrentA  = sectionI,
                    InputVoltageV    = inputV,
                    DropV            = drop,
                    EndVoltageV      = endV
                });
            }

            res.Success           = true;
            // The reported end voltage is the lowest over all elements, not the voltage at one
            // particular end. On a branched line TotalDropV is therefore the drop to the worst
            // point, while TotalLineLengthM sums every branch.
            res.EndVoltageV       = globalMinEndV;
            res.TotalDropV        = sourceVoltageV - globalMinEndV;
            res.TotalDropPercent  = sourceVoltageV > 0 ? (res.TotalDropV / sourceVoltageV) * 100.0 : 0;
            res.TotalLineLengthM  = totalLength;
            res.ElementCount      = res.Rows.Count;
            res.HasComplexTopology = globalComplexTopo;
            return res;
        }

        /// <summary>
        /// Repeats Calculate's gathering, source choice and breadth-first walk, returning elements
        /// in visit order with the source first. A failure or an empty line yields an empty list
        /// rather than an error.
        /// </summary>
        public static List<Element> GetLineElementsInBfsOrder(Element seedElement)
        {
            if (seedElement == null) return new List<Element>();
            List<Element> all;
            try   { all = RevitHelper.GetAllConnectedElements(seedElement, false); }
            catch { return new List<Element>(); }
            if (all == null || all.Count == 0) return new List<Element>();

            var source   = FindSourceElement(all) ?? seedElement;
            var allIds   = new HashSet<long>(all.Where(e => e?.Id != null).Select(e => (long)e.Id.IntegerValue));
            var visited  = new HashSet<long> { source.Id.IntegerValue };
            var queue    = new Queue<Element>();
            var result   = new List<Element>();
            queue.Enqueue(source);

            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                result.Add(cur);
                foreach (var nb in GetDirectlyConnected(cur))
                {
                    if (nb?.Id == null) continue;
                    long nbId = nb.Id.IntegerValue;
                    if (allIds.Contains(nbId) && visited.Add(nbId)) queue.Enqueue(nb);
                }
            }
            return result;
        }

        public class ElementVoltageRow
        {
            public ElementId  Id              { get; set; }
            public string     FamilyName      { get; set; }
            public double     LengthM         { get; set; }
            public double     NominalCurrentA { get; set; }
            public double     SectionCurrentA { get; set; }
            public double     InputVoltageV   { get; set; }
            public double     DropV           { get; set; }
            public double     EndVoltageV     { get; set; }
        }

        /// <summary>
        /// EndVoltageV holds the minimum end voltage across Rows. ElementCount equals Rows.Count,
        /// so elements not reached from the source are neither counted nor listed.
        /// </summary>
        public class CalculationResult
        {
            public bool   Success          { get; set; }
            public string Error            { get; set; }
            public string LineName         { get; set; }
            public double SourceVoltageV   { get; set; }
            public double EndVoltageV      { get; set; }
            public double TotalDropV       { get; set; }
            public double TotalDropPercent { get; set; }
            public double TotalLineLengthM { get; set; }
            public int    ElementCount     { get; set; }
            public bool   HasComplexTopology { get; set; }
            public List<ElementVoltageRow> Rows { get; set; } = new List<ElementVoltageRow>();
        }

        /// <summary>
        /// Picks the first element whose family name contains "Transformer" in any case, failing
        /// that the first containing "Panel", then the first with an unconnected connector, and
        /// finally all[0].
        /// </summary>
        private static Element FindSourceElement(List<Element> all)
        {
            if (all == null || all.Count == 0) return null;
            Element transformer = null, panel = null, anyOpen = null;
            foreach (var e in all)
            {
                if (e == null) continue;
                string fam = null;
                try { fam = (e as FamilyInstance)?.Symbol?.FamilyName; } catch { }

                if (transformer == null && !string.IsNullOrEmpty(fam) &&
                    fam.IndexOf("Transformer", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    transformer = e;
                }
                else
                {
                    if (panel == null && !string.IsNullOrEmpty(fam) &&
                        fam.IndexOf("Panel", StringComparison.OrdinalIgnoreCase) >= 0)
                        panel = e;

                    if (anyOpen == null && HasAnyOpenConnector(e))
                        anyOpen = e;
                }
            }
            return transformer ?? panel ?? anyOpen ?? all[0];
        }

        /// <summary>
        /// Returns true as soon as one connector reports it is not connected; non-family instances
        /// and connectors whose state can't be read count as closed.
        /// </summary>
        private static bool HasAnyOpenConnector(Element e)
        {
            var fi = e as FamilyInstance;
            if (fi == null) return false;
            try
            {
                var cs = fi.MEPModel?.ConnectorManager?.Connectors;
                if (cs == null) return false;
                foreach (Connector c in cs)
                {
                    if (c == null) continue;
                    try { if (!c.IsConnected) return true; } catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Collects the owners of every connector joined to this element's connected connectors.
        /// The seen set starts with the element's own id, so the element itself never appears and
        /// owners reached through several connectors appear once. Non-family instances have no
        /// neighbours, so the walk stops at them.
        /// </summary>
        private static List<Element> GetDirectlyConnected(Element e)
        {
            var result = new List<Element>();
            var fi = e as FamilyInstance;
            if (fi == null) return result;

            ConnectorSet cs = null;
            try { cs = fi.MEPModel?.ConnectorManager?.Connectors; } catch { }
            if (cs == null) return result;

            var seen = new HashSet<long> { e.Id.IntegerValue };
            foreach (Connector c in cs)
            {
                if (c == null) continue;
                bool isConn;
                try { isConn = c.IsConnected; } catch { continue; }
                if (!isConn) continue;

                ConnectorSet refs = null;
                try { refs = c.AllRefs; } catch { }
                if (refs == null) continue;
                foreach (Connector r in refs)
                {
                    if (r?.Owner?.Id == null) continue;
                    long rid = r.Owner.Id.IntegerValue;
                    if (seen.Add(rid)) result.Add(r.Owner);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads EL_NominalCurrent in whatever storage it has: a double is returned as stored with
        /// no unit conversion, an integer is widened, and text is parsed with the current culture.
        /// A missing parameter, unparsable text or an exception gives 0.
        /// </summary>
        private static double GetNominalCurrentAmps(Element e)
        {
            try
            {
                var p = e.LookupParameter("EL_NominalCurrent");
                if (p == null) return 0;
                switch (p.StorageType)
                {
                    case StorageType.Double:  return p.AsDouble();
                    case StorageType.Integer: return p.AsInteger();
                    case StorageType.String:  return double.TryParse(p.AsString(), out double v) ? v : 0;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Curve-based elements use their curve length. Other family instances use the summed
        /// distances from the instance origin to each connector, e.g. connectors 1.5 ft either side
        /// of the origin give 3 ft ≈ 0.914 m. Anything else, or a failure, gives 0.
        /// </summary>
        private static double GetElementLengthMeters(Element e)
        {
            if (e == null) return 0;
            try
            {
                var lc = e.Location as LocationCurve;
                if (lc?.Curve != null) return lc.Curve.Length * FeetToMetres;

                var fi = e as FamilyInstance;
                if (fi != null)
                {
                    var cs = fi.MEPModel?.ConnectorManager?.Connectors;
                    if (cs == null) return 0;

                    XYZ origin = null;
                    try { origin = fi.GetTransform()?.Origin; } catch { }
                    if (origin == null) return 0;

                    double sum = 0;
                    foreach (Connector c in cs)
                    {
                        if (c == null) continue;
                        XYZ co = null;
                        try { co = c.Origin; } catch { }
                        if (co != null) sum += origin.DistanceTo(co);
                    }
                    return sum * FeetToMetres;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Counts every connector, connected or not; non-family instances and read failures count
        /// as not branched.
        /// </summary>
        private static bool HasMoreThanTwoConnectors(Element e)
        {
            var fi = e as FamilyInstance;
            if (fi == null) return false;
            try
            {
                var cs = fi.MEPModel?.ConnectorManager?.Connectors;
                if (cs == null) return false;
                int n = 0;
                foreach (var _ in cs) n++;
                return n > 2;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the nearest KxAmperes entry: 1100 A lies 100 from 1000 and 150 from 1250, so index
        /// 3 is used. On a tie the strict less-than keeps the lower entry (1300 A → 1250). Anything
        /// above 6300 A takes the last entry, and zero or negative current takes the first.
        /// </summary>
        private static void LookupRX(double currentA, out double R, out double X)
        {
            if (currentA <= 0) { R = RValues[0]; X = XValues[0]; return; }
            int best = 0; double bestDiff = double.MaxValue;
            for (int i = 0; i < KxAmperes.Length; i++)
            {
                double diff = Math.Abs(KxAmperes[i] - currentA);
                if (diff < bestDiff) { bestDiff = diff; best = i; }
            }
            R = RValues[best]; X = XValues[best];
        }
    }
}
