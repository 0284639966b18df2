/*
 * Rebuilds the connections of a selected Revit duct route between the elements that replaced it,
 * then checks the whole model against snapshots taken beforehand. The constructor must run before
 * anything changes. It records every End connector of each selected element and splits each
 * connection into an internal edge (both owners selected) or a boundary (neighbor unselected),
 * also freezing the neighbors' ports. Connect runs after result.Replacements exists. It bridges
 * short connectors, maps each reference port to a converted port, and moves branches and stretches
 * ducts so mapped ports meet. It then connects each edge in its own SubTransaction and reconnects
 * boundaries whose sections fit. Verify compares everything with the stored frames and throws on
 * any drift, and is called again inside Connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Captures the connection topology of the selected reference route and rebuilds it between
    /// the converted elements, verifying every connection and every unselected neighbor.
    /// </summary>
    internal sealed class ConvertedRouteConnections
    {
        /// <summary>
        /// Distance tolerance in Revit internal feet; with the 304.8 feet-to-mm factor used in
        /// SectionSize it is 0.1 mm. It is also the tolerance for width/height equality and for
        /// off-axis cross-product checks.
        /// </summary>
        private const double PositionTolerance = 0.00032808398950131233;
        /// <summary>
        /// Minimum segment length in feet (0.008333 × 304.8 ≈ 2.54 mm). It defines which reference
        /// straights count as short connectors, and together with the application's
        /// ShortCurveTolerance it sets the minimum length for trimmed or fitted ducts.
        /// </summary>
        private const double ShortSegmentLength = 0.008333333333333333;

        /// <summary>
        /// Shared with the caller. This class reads replacements, splits, shifts and plans from it
        /// and writes counters, warnings, edge counts and, in the overlapping-elbow case, removes a
        /// replacement.
        /// </summary>
        private readonly ConversionResult result;
        /// <summary>
        /// Every FamilyInstance id that existed at construction; Verify treats any later instance
        /// not in this set, not created and not nested in a created one as an unexpected fitting.
        /// </summary>
        private readonly HashSet<long> originalFamilyIds;
        /// <summary>
        /// Ids of the selected reference elements. Verify lets ports of these owners move but
        /// requires every other owner's mapped ports to stay put.
        /// </summary>
        private readonly HashSet<long> referenceIds;
        /// <summary>
        /// Internal connections as (port, port) snapshots whose owners are both selected. The
        /// constructor orders them by a walk through the route, and BridgeShortConnectors and
        /// FitDuctsBetweenModules later replace pairs of them with one direct edge.
        /// </summary>
        private readonly List<(Port, Port)> edges = new List<(Port, Port)>();
        /// <summary>
        /// Connections leaving the selection: Item1 is always the selected element's port, Item2
        /// the unselected neighbor's port.
        /// </summary>
        private readonly List<(Port, Port)> boundaries = new List<(Port, Port)>();
        /// <summary>
        /// Boundaries that ReconnectCompatibleBoundaries joined directly; Verify re-checks each as
        /// a direct connection.
        /// </summary>
        private readonly List<(Port, Port)> connectedBoundaries = new List<(Port, Port)>();
        /// <summary>
        /// Boundaries left unconnected with a warning; Verify throws if any of their converted
        /// ports becomes connected later.
        /// </summary>
        private readonly List<(Port, Port)> openBoundaries = new List<(Port, Port)>();
        /// <summary>
        /// Maps an "owner:id" key to the snapshot of the port that now plays its role. Reference
        /// ports map to converted ports once Connect has run. Unselected boundary neighbors map to
        /// themselves from construction on, so Verify's loop over this dictionary also checks that
        /// they did not move.
        /// </summary>
        private readonly Dictionary<string, Port> mapped = new Dictionary<string, Port>();
        /// <summary>
        /// The spare port of each terminal replacement (one reference port replaced by a two-port
        /// element); it must remain unconnected.
        /// </summary>
        private readonly List<Port> terminalOpenPorts = new List<Port>();
        /// <summary>
        /// Pre-conversion snapshot of every End port of every selected element, connected or not.
        /// FitDuctsBetweenModules uses it to find a duct's two reference ports and Verify uses it
        /// as the original direction and roll.
        /// </summary>
        private readonly Dictionary<string, Port> referenceFrames = new Dictionary<string, Port>();
        /// <summary>
        /// Snapshot of every End port of each unselected neighbor at a boundary; Verify requires
        /// position, direction, size and roll to be unchanged.
        /// </summary>
        private readonly Dictionary<string, Port> boundaryFrames = new Dictionary<string, Port>();
        /// <summary>
        /// Reference ids whose converted duct runs opposite to its reference; Verify compares their
        /// port directions by absolute dot product.
        /// </summary>
        private readonly HashSet<long> reversedDucts = new HashSet<long>();
        /// <summary>
        /// Reference ids whose converted duct was turned 90° about its axis to match its modules;
        /// Verify skips the section-roll check for them.
        /// </summary>
        private readonly HashSet<long> rolledDucts = new HashSet<long>();

        /// <summary>
        /// Builds all snapshots from the model as it is now, so it has to be constructed before any
        /// reference element is moved, disconnected or deleted.
        /// </summary>
        public ConvertedRouteConnections(Document doc, IEnumerable<ElementId> referenceIds, ConversionResult result)
        {
            this.result = result;
            originalFamilyIds = FittingIds(doc);
            // Ids are widened to long once here; every later lookup narrows them back with a
            // checked int cast when building an ElementId.
            var selected = new HashSet<long>(referenceIds.Select(x => (long)x.IntegerValue));
            this.referenceIds = selected;
            var seen = new HashSet<string>();
            // Visiting owners in ascending id order makes edge discovery, and so the later edge
            // order and error messages, deterministic.
            foreach (long id in selected.OrderBy(x => x))
            {
                foreach (Connector connector in Ports(doc.GetElement(new ElementId(checked((int)id)))))
                {
                    // The frame is recorded for every End port, including free ones, because
                    // FitDuctsBetweenModules needs both ends of a duct even when one is open.
                    Port frame = Snapshot(connector);
                    referenceFrames[frame.Key] = frame;
                    foreach (Connector other in connector.AllRefs)
                    {
                        // Skips references back to the same element, non-End connectors and listed
                        // references that are not actually connected.
                        if (other.Owner.Id == connector.Owner.Id || other.ConnectorType != ConnectorType.End || !connector.IsConnectedTo(other))
                            continue;
                        Port from = Snapshot(connector);
                        Port to = Snapshot(other);
                        // Builds an order-independent key so a connection between two selected
                        // elements, found once from each side, is kept only once. For example,
                        // ports 5:1 and 9:2 give "5:1/9:2" from either direction, because
                        // CompareOrdinal puts the smaller key first.
                        string pair = string.CompareOrdinal(from.Key, to.Key) < 0 ? from.Key + "/" + to.Key : to.Key + "/" + from.Key;
                        if (!seen.Add(pair))
                            continue;
                        // A neighbor outside the selection makes this a boundary; the neighbor
                        // itself is never converted.
                        if (!selected.Contains(to.Owner))
                        {
                            // The neighbor key maps to its own snapshot; Verify then finds no
                            // reference frame for it and checks its position against this snapshot
                            // because its owner is not selected.
                            mapped[to.Key] = to;
                            // All End ports of the neighbor are frozen, not only the one touching
                            // the selection, so Verify can tell if any part of it changed.
                            foreach (Connector neighborPort in Ports(other.Owner))
                            {
                                Port neighborFrame = Snapshot(neighborPort);
                                boundaryFrames[neighborFrame.Key] = neighborFrame;
                            }
                            // The selected side is stored first, which later code relies on when
                            // it resolves boundary.Item1 through mapped.
                            boundaries.Add((from, to));
                        }
                        else
                        {
                            // Both owners are selected, so this connection must be rebuilt between
                            // the converted elements.
                            edges.Add((from, to));
                        }
                    }
                }
            }

            // Order the internal connections by walking the route outward from its first owner.
            var ordered = new List<(Port, Port)>();
            // Orders edges breadth-first. Starting from the first pending edge's Item1 owner,
            // every pending edge touching a dequeued owner is taken and its other owner enqueued.
            // The outer loop restarts for disconnected parts of the selection. Example: edges
            // discovered as A-B, C-D, B-C come out as A-B, B-C, C-D.
            var pending = new List<(Port, Port)>(edges);
            while (pending.Count > 0)
            {
                var queue = new Queue<long>();
                queue.Enqueue(pending[0].Item1.Owner);
                while (queue.Count > 0)
                {
                    long owner = queue.Dequeue();
                    // The matches are copied with ToList so pending can be modified inside the
                    // loop; an owner enqueued twice finds no edges the second time.
                    foreach (var edge in pending.Where(e => e.Item1.Owner == owner || e.Item2.Owner == owner).ToList())
                    {
                        pending.Remove(edge);
                        ordered.Add(edge);
                        queue.Enqueue(edge.Item1.Owner == owner ? edge.Item2.Owner : edge.Item1.Owner);
                    }
                }
            }
            edges.Clear();
            edges.AddRange(ordered);
            // Provisional count; BridgeShortConnectors and the overlapping-elbow case in
            // FitDuctsBetweenModules reset it after they rewrite edges.
            result.ConnectionsExpected = edges.Count;
        }

        /// <summary>
        /// Returns the reference owners that would have to move together if port (referenceId,
        /// portId) changed position, as computed by RoutePortAssignment.BranchWithoutEdge from the
        /// port's one neighbor. An empty set means the port has no internal connection. Null means
        /// the branch cannot be shifted: the port is a boundary, it has several edges, the branch
        /// is null or loops back to the element, or it touches a boundary or a planned reduction.
        /// </summary>
        internal HashSet<long> ShiftableBranch(long referenceId, int portId)
        {
            // Same "owner:id" format as Port.Key, so it compares directly with snapshot keys.
            string key = referenceId + ":" + portId;
            // A boundary port would drag an unselected neighbor, which Verify forbids.
            if (boundaries.Any(e => e.Item1.Key == key))
                return null;
            List<(Port, Port)> linked = edges.Where(e => e.Item1.Key == key || e.Item2.Key == key).ToList();
            if (linked.Count == 0)
                return new HashSet<long>();
            if (linked.Count != 1)
                return null;
            Port neighbor = linked[0].Item1.Key == key ? linked[0].Item2 : linked[0].Item1;
            HashSet<long> branch = RoutePortAssignment.BranchWithoutEdge(
                edges.Select(e => (e.Item1.Owner, e.Item2.Owner)).ToList(), neighbor.Owner, referenceId);
            if (branch == null || branch.Contains(referenceId))
                return null;
            // Boundaries store the selected side in Item1, so this rejects any branch that
            // contains an element still joined to an unselected neighbor.
            if (boundaries.Any(e => branch.Contains(e.Item1.Owner)))
                return null;
            // Elements with a planned reduction are excluded from shifts; AlignReductionBranches
            // positions the branches around them instead.
            if (branch.Any(id => result.ReductionPlan?.Reductions.ContainsKey(id) ?? false))
                return null;
            return branch;
        }

        /// <summary>
        /// Looks up the live connector now standing for a reference port, or null when the key is
        /// not mapped. Before Connect only boundary neighbor keys are present; Resolve throws if
        /// the mapped element or port no longer exists.
        /// </summary>
        internal Connector NewPortFor(Document doc, long referenceId, int portId)
        {
            if (!mapped.TryGetValue(referenceId + ":" + portId, out Port port))
                return null;
            return Resolve(doc, port);
        }

        /// <summary>
        /// Applies each planned shift in result.BranchShifts. Item1 labels the shift, Item2 lists
        /// reference ids and Item3 is the translation. Each shift moves all new elements of those
        /// references rigidly and checks that every port moved by exactly that vector. It runs
        /// before any connection is made, so the new elements are still free.
        /// </summary>
        private void ShiftBranches(Document doc)
        {
            foreach (var shift in result.BranchShifts)
            {
                // Regenerates first so connector origins include the previous shift.
                doc.Regenerate();
                // Short connector references are skipped because they were bridged and have no
                // replacement; any other reference without a replacement is a hard error, since
                // moving only part of a branch would tear it apart.
                List<ElementId> ids = shift.Item2
                    .Where(id => !result.ShortConnectorReferences.Contains(id))
                    .SelectMany(id =>
                    {
                        if (!result.Replacements.ContainsKey(id))
                            throw new InvalidOperationException($"Route shift for {shift.Item1}: selected element {id} was not converted.");
                        return result.NewIds(id);
                    })
                    .Select(n => new ElementId(checked((int)n)))
                    .ToList();
                // A shift whose references are all short connectors has nothing to move.
                if (ids.Count == 0)
                    continue;
                // The rigid-move check assumes these elements move alone; pinned or
                // already-connected elements are rejected before moving.
                if (ids.Any(id => doc.GetElement(id).Pinned || Ports(doc.GetElement(id)).Any(c => c.IsConnected)))
                    throw new InvalidOperationException($"Route shift for {shift.Item1} requires unpinned, unconnected new elements.");
                // Snapshots are taken before the move so each port can be compared with its old
                // point plus the shift vector within PositionTolerance.
                List<Port> before = ids.SelectMany(id => Ports(doc.GetElement(id))).Select(Snapshot).ToList();
                ElementTransformUtils.MoveElements(doc, ids, shift.Item3);
                doc.Regenerate();
                if (before.Any(p => Resolve(doc, p).Origin.DistanceTo(p.Point + shift.Item3) > PositionTolerance))
                    throw new InvalidOperationException($"Route shift for {shift.Item1} did not move rigidly.");
                result.BranchesAligned++;
            }
        }

        /// <summary>
        /// Returns only End connectors, in the helper's order; a null element yields an empty list,
        /// so Resolve reports a deleted element as a missing connector.
        /// </summary>
        private static List<Connector> Ports(Element e)
        {
            if (e != null)
                return RevitHelper.GetConnectors(e).Where(c => c.ConnectorType == ConnectorType.End).ToList();
            return new List<Connector>();
        }

        /// <summary>
        /// Captures a connector at one moment: owner, id, origin and normalized BasisZ. Width and
        /// height are kept for rectangular sections and are 0 otherwise, so Verify's size
        /// comparisons pass for round ports. Square is true when width and height differ by at most
        /// PositionTolerance, because a 90° roll of a square section is not detectable. Major is
        /// BasisY when Height exceeds Width and otherwise BasisX; for example width 0.5, height 1.0
        /// gives BasisY. Verify uses it to detect a roll of the section about its axis.
        /// </summary>
        private static Port Snapshot(Connector c)
        {
            bool rectangular = c.Shape == ConnectorProfileType.Rectangular;
            return new Port
            {
                Owner = c.Owner.Id.IntegerValue,
                Id = c.Id,
                Point = c.Origin,
                Direction = c.CoordinateSystem.BasisZ.Normalize(),
                Rectangular = rectangular,
                Square = rectangular && Math.Abs(c.Width - c.Height) <= PositionTolerance,
                Width = rectangular ? c.Width : 0.0,
                Height = rectangular ? c.Height : 0.0,
                Major = (rectangular && c.Height > c.Width ? c.CoordinateSystem.BasisY : c.CoordinateSystem.BasisX).Normalize()
            };
        }

        /// <summary>
        /// Label used in mapping error messages. A FamilyInstance shows family and type names, any
        /// other element only its name, and a null element gives "type=''".
        /// </summary>
        private static string ElementLabel(Element e)
        {
            if (!(e is FamilyInstance instance))
                return "type='" + e?.Name + "'";
            return "family='" + instance.Symbol.FamilyName + "' type='" + instance.Symbol.Name + "'";
        }

        /// <summary>
        /// Re-reads the live connector for a snapshot by owner and connector id, so every check
        /// sees the model as it is after the latest regeneration. A deleted element or port gives
        /// an InvalidOperationException with the key; SingleOrDefault also throws if two End ports
        /// share the id.
        /// </summary>
        private static Connector Resolve(Document doc, Port port)
        {
            return Ports(doc.GetElement(new ElementId(checked((int)port.Owner))))
                .SingleOrDefault(c => c.Id == port.Id)
                ?? throw new InvalidOperationException("Connector no longer exists: " + port.Key);
        }

        /// <summary>
        /// Removes each short connector reference from the route. Its two internal edges are
        /// replaced by one edge joining its two neighbors, so the converted neighbors later connect
        /// to each other directly. It validates the short element's geometry, the neighbors'
        /// collinearity and sections, and that at least one neighbor became a duct, because only a
        /// duct can be trimmed to close the gap in Connect.
        /// </summary>
        private void BridgeShortConnectors(Document doc)
        {
            // Ascending id order keeps edge indices and messages deterministic across runs.
            foreach (long id in result.ShortConnectorReferences.OrderBy(x => x))
            {
                // Both neighbors have to be internal edges so that the bridge edge can be rebuilt
                // between converted elements.
                if (boundaries.Any(e => e.Item1.Owner == id || e.Item2.Owner == id))
                    throw new InvalidOperationException($"Short connector {id}: both neighbors must be included in the conversion selection.");
                Element element = doc.GetElement(new ElementId(checked((int)id)));
                // The element must still be a family straight shorter than ShortSegmentLength, as
                // when it was classified.
                if (!(element is FamilyInstance)
                    || !ConvertToVelverenRouteManager.TryResolveFamilyStraight(element, out XYZ start, out XYZ end)
                    || start.DistanceTo(end) >= ShortSegmentLength)
                    throw new InvalidOperationException("Short connector geometry changed: " + id);

                // Returns two indices into edges, the two connections at this short connector,
                // computed from the owner pairs.
                var bridge = RoutePortAssignment.ShortConnectorBridge(
                    edges.Select(e => (e.Item1.Owner, e.Item2.Owner)).ToList(), id);
                var firstEdge = edges[bridge.Item1];
                var secondEdge = edges[bridge.Item2];
                Port firstOwn = firstEdge.Item1.Owner == id ? firstEdge.Item1 : firstEdge.Item2;
                Port secondOwn = secondEdge.Item1.Owner == id ? secondEdge.Item1 : secondEdge.Item2;
                Port firstNeighbor = firstEdge.Item1.Owner == id ? firstEdge.Item2 : firstEdge.Item1;
                Port secondNeighbor = secondEdge.Item1.Owner == id ? secondEdge.Item2 : secondEdge.Item1;
                // Two edges on the same own port, or a neighbor without a replacement (for
                // instance another short connector), cannot be bridged.
                if (firstOwn.Id == secondOwn.Id
                    || !result.Replacements.TryGetValue(firstNeighbor.Owner, out long firstReplacement)
                    || !result.Replacements.TryGetValue(secondNeighbor.Owner, out long secondReplacement))
                    throw new InvalidOperationException($"Short connector {id}: each port must lead to a distinct converted neighbor; consecutive short connectors are not supported.");

                // These are the reference neighbors' ports, read before any mapping, so the check
                // is on the original geometry around the short element.
                Connector first = Resolve(doc, firstNeighbor);
                Connector second = Resolve(doc, secondNeighbor);
                XYZ span = second.Origin - first.Origin;
                // Requires equal domains, mating sections, opposite directions (dot at most
                // -0.9999) and a gap lying on the first port's axis. Example: first at (0,0,0)
                // facing +X and second at (0.005,0,0) facing -X give span × axis = 0, so they
                // pass.
                if (first.Domain != second.Domain
                    || !ConvertedRouteOrientation.SectionsMate(first, second)
                    || first.CoordinateSystem.BasisZ.Normalize().DotProduct(second.CoordinateSystem.BasisZ.Normalize()) > -0.9999
                    || span.CrossProduct(first.CoordinateSystem.BasisZ.Normalize()).GetLength() > PositionTolerance)
                    throw new InvalidOperationException("Short connector neighbors are not collinear with matching sections: " + id);
                // Connect can only close this gap by trimming a converted straight, so at least
                // one side has to be a Duct.
                if (!(doc.GetElement(new ElementId(checked((int)firstReplacement))) is Duct)
                    && !(doc.GetElement(new ElementId(checked((int)secondReplacement))) is Duct))
                    throw new InvalidOperationException("Short connector requires at least one converted straight duct neighbor: " + id);

                // The higher index is removed first so the lower index still points at the right
                // edge; for indices 3 and 7, 7 is removed and then 3.
                edges.RemoveAt(Math.Max(bridge.Item1, bridge.Item2));
                edges.RemoveAt(Math.Min(bridge.Item1, bridge.Item2));
                // The new edge joins the two neighbor ports directly; their mappings are filled in
                // by Connect.
                edges.Add((firstNeighbor, secondNeighbor));
            }
            // One fewer edge per bridged short connector.
            result.ConnectionsExpected = edges.Count;
        }

        /// <summary>
        /// Runs the conversion in a fixed order. It bridges short connectors, maps every reference
        /// port and collects all mapping problems before touching geometry. Then it moves and fits
        /// geometry while the new elements are still unconnected, releases the boundary neighbors,
        /// connects each edge in its own SubTransaction, and verifies before and after reconnecting
        /// boundaries. Any failure is reported as an InvalidOperationException.
        /// </summary>
        public void Connect(Document doc)
        {
            // Bridging must come first so short connectors are gone from edges before the check
            // that every connected reference has a replacement.
            BridgeShortConnectors(doc);
            doc.Regenerate();
            var issues = new List<string>();
            // Ordered by reference id so mapping issues are listed deterministically.
            foreach (KeyValuePair<long, long> replacement in result.Replacements.OrderBy(p => p.Key))
            {
                Element reference = doc.GetElement(new ElementId(checked((int)replacement.Key)));
                Element converted = doc.GetElement(new ElementId(checked((int)replacement.Value)));
                // Both port lists are sorted by connector id so cost-matrix rows and columns are
                // stable.
                List<Connector> referencePorts = Ports(reference).OrderBy(c => c.Id).ToList();
                List<Connector> convertedPorts = Ports(converted).OrderBy(c => c.Id).ToList();
                // Each replacement is handled separately so one bad mapping is recorded and the
                // others are still checked.
                try
                {
                    // An offset split replaces the reference with several parts. Each reference
                    // port maps straight to the listed outer elbow port, and cost matching is
                    // skipped.
                    if (result.OffsetSplits.TryGetValue(replacement.Key, out OffsetSplit split))
                    {
                        foreach (Connector source in referencePorts)
                        {
                            if (!split.OuterPorts.TryGetValue(source.Id, out var elbowPort))
                                throw new InvalidOperationException($"Offset split has no elbow port for reference port {source.Id}.");
                            Port sourceFrame = Snapshot(source);
                            Port elbowFrame = Snapshot(Resolve(doc, new Port { Owner = elbowPort.Item1, Id = elbowPort.Item2 }));
                            mapped[sourceFrame.Key] = elbowFrame;
                        }
                        continue;
                    }
                    // Terminal case: a one-port reference replaced by a two-port element, where
                    // the configured port takes the reference's place and the other stays open.
                    bool terminal = result.TerminalRoutingPorts.TryGetValue(replacement.Key, out int terminalPort)
                        && referencePorts.Count == 1 && convertedPorts.Count == 2;
                    if (referencePorts.Count != convertedPorts.Count && !terminal)
                        throw new InvalidOperationException($"Routing port count {referencePorts.Count} -> {convertedPorts.Count}. Choose an VELVEREN module with {referencePorts.Count} routing ports (a three-port tee cannot be replaced by a two-port bend).");

                    // Cost matrix for the port assignment. A cell is the distance between the two
                    // ports when they can stand for each other and +infinity otherwise. They can
                    // when the domain maps, shapes match, both face the same way (dot at least
                    // 0.9999) and the section direction is preserved. In the terminal case only
                    // the configured port is allowed.
                    var costs = new double[referencePorts.Count, convertedPorts.Count];
                    for (int row = 0; row < referencePorts.Count; row++)
                    {
                        for (int column = 0; column < convertedPorts.Count; column++)
                        {
                            Connector source = referencePorts[row];
                            Connector target = convertedPorts[column];
                            // The converted port replaces the reference port in place, so the
                            // directions must agree, not oppose.
                            double alignment = source.CoordinateSystem.BasisZ.Normalize().DotProduct(target.CoordinateSystem.BasisZ.Normalize());
                            costs[row, column] = (!terminal || target.Id == terminalPort)
                                && ConvertedRouteOrientation.CanMapReferenceDomain(reference, source.Domain, target.Domain)
                                && source.Shape == target.Shape
                                && alignment >= 0.9999
                                && ConvertedRouteOrientation.PreservesSectionDirection(source, target)
                                ? source.Origin.DistanceTo(target.Origin)
                                : double.PositiveInfinity;
                        }
                    }
                    // RoutePortAssignment.Solve returns, for each reference row, the chosen
                    // converted column, using 1e-07 as its numeric tolerance and the terminal flag
                    // for the one-row, two-column case.
                    int[] assignment = RoutePortAssignment.Solve(costs, 1e-07, terminal);
                    // A terminal replacement has exactly two ports, so the one that is not the
                    // configured port is the spare that Verify keeps open.
                    if (terminal)
                        terminalOpenPorts.Add(Snapshot(convertedPorts.Single(c => c.Id != terminalPort)));
                    for (int row = 0; row < referencePorts.Count; row++)
                    {
                        Port sourceFrame = Snapshot(referencePorts[row]);
                        Port targetFrame = Snapshot(convertedPorts[assignment[row]]);
                        mapped[sourceFrame.Key] = targetFrame;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    issues.Add(string.Format("Reference {0} {1} -> {2} {3}: {4}",
                        replacement.Key, ElementLabel(reference), replacement.Value, ElementLabel(converted), ex.Message));
                }
            }
            // Every selected owner still in an edge or boundary needs a replacement; boundary
            // neighbors are unselected and pass this check.
            foreach (Port port in edges.Concat(boundaries).SelectMany(e => new[] { e.Item1, e.Item2 }))
            {
                if (referenceIds.Contains(port.Owner) && !result.Replacements.ContainsKey(port.Owner))
                    issues.Add("No replacement for connected reference " + port.Owner);
            }
            // Throwing here leaves geometry and connections untouched, which the message states.
            if (issues.Count > 0)
                throw new InvalidOperationException($"{issues.Count} mapping issue(s). No connection was attempted.\n" + string.Join("\n", issues));

            // All moves and duct fits run before any connection is made, because each of them
            // requires the new elements to be unpinned and unconnected.
            ShiftBranches(doc);
            AlignReductionBranches(doc);
            AlignFittingBranches(doc);
            FitDuctsBetweenModules(doc);
            // Offset split parts are joined only after the moves, since joined parts would fail
            // the unconnected check of the branch moves.
            ConnectOffsetSplits(doc);
            // Each reference port is released from its unselected neighbor so the neighbor's port
            // is free when ReconnectCompatibleBoundaries offers it to the converted element.
            foreach (var boundary in boundaries)
            {
                Connector inner = Resolve(doc, boundary.Item1);
                Connector outer = Resolve(doc, boundary.Item2);
                if (inner.IsConnectedTo(outer))
                    inner.DisconnectFrom(outer);
                doc.Regenerate();
            }

            var failures = new List<string>();
            int index = 0;
            foreach (var edge in edges)
            {
                // Progress runs from 72 to 90 percent. index++ is evaluated in the first argument,
                // so the percentage uses the 0-based index and the label the 1-based count; for 10
                // edges the fifth call reports 80 and "(5/10)".
                result.Report(72.0 + 18.0 * index++ / Math.Max(1, edges.Count), $"Connecting the new route ({index}/{edges.Count})");
                // A SubTransaction per edge lets a failed edge roll back only its own trim or
                // connection while the remaining edges are still tried.
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    try
                    {
                        doc.Regenerate();
                        Connector first = Resolve(doc, mapped[edge.Item1.Key]);
                        Connector second = Resolve(doc, mapped[edge.Item2.Key]);
                        // An edge that is already connected skips straight to the final check
                        // below.
                        if (!first.IsConnectedTo(second))
                        {
                            // A port connected to some other element cannot be used without
                            // breaking that connection.
                            if (first.IsConnected || second.IsConnected)
                                throw new InvalidOperationException("Port already connected to another owner.");
                            // A gap is closed only by trimming a converted straight: the first
                            // port's owner if it is one, otherwise the second's. A gap between two
                            // fittings is an error, since AlignFittingBranches should already have
                            // closed it.
                            if (first.Origin.DistanceTo(second.Origin) > PositionTolerance)
                            {
                                if (doc.GetElement(first.Owner.Id) is MEPCurve && result.Replacements.ContainsValue(first.Owner.Id.IntegerValue))
                                    Trim(doc, first, second.Origin);
                                else if (doc.GetElement(second.Owner.Id) is MEPCurve && result.Replacements.ContainsValue(second.Owner.Id.IntegerValue))
                                    Trim(doc, second, first.Origin);
                                else
                                    throw new InvalidOperationException("Fitting-to-fitting gap requires geometry alignment; no arbitrary move performed.");
                                // Trim changes the curve, so both connectors are re-read after
                                // regeneration.
                                doc.Regenerate();
                                first = Resolve(doc, mapped[edge.Item1.Key]);
                                second = Resolve(doc, mapped[edge.Item2.Key]);
                            }
                            // Ports must now share domain and shape, coincide within
                            // PositionTolerance and face each other (dot at most -0.9999).
                            if (first.Domain != second.Domain || first.Shape != second.Shape
                                || first.Origin.DistanceTo(second.Origin) > PositionTolerance
                                || first.CoordinateSystem.BasisZ.Normalize().DotProduct(second.CoordinateSystem.BasisZ.Normalize()) > -0.9999)
                                throw new InvalidOperationException("Incompatible domain, shape, position or opposing direction.");
                            if (!ConvertedRouteOrientation.SectionsMate(first, second))
                                throw new InvalidOperationException("Cross-section dimensions or rotation differ between converted elements; direct connection rejected.");
                            // Revit can insert a fitting while connecting, so the FamilyInstance
                            // ids before and after are compared and any new one fails the edge.
                            HashSet<long> fittingsBefore = FittingIds(doc);
                            first.ConnectTo(second);
                            doc.Regenerate();
                            if (FittingIds(doc).Except(fittingsBefore).ToList().Count > 0)
                                throw new InvalidOperationException("Connection created an additional fitting (transition/angle/union).");
                        }
                        // Re-read after connecting; the check also runs for edges that were
                        // already connected.
                        first = Resolve(doc, mapped[edge.Item1.Key]);
                        second = Resolve(doc, mapped[edge.Item2.Key]);
                        if (!first.IsConnectedTo(second)
                            || first.Origin.DistanceTo(second.Origin) > PositionTolerance
                            || !ConvertedRouteOrientation.SectionsMate(first, second)
                            || first.CoordinateSystem.BasisZ.DotProduct(second.CoordinateSystem.BasisZ) > -0.9999)
                            throw new InvalidOperationException("Direct connection verification failed.");
                        if (sub.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Connection subtransaction did not commit.");
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                    {
                        // A regeneration failure is rethrown rather than recorded as a per-edge
                        // failure, so it aborts Connect entirely.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Roll back only while still started; after a failed or finished commit
                        // the status is no longer Started.
                        if (sub.GetStatus() == TransactionStatus.Started)
                            sub.RollBack();
                        failures.Add(edge.Item1.Key + " <-> " + edge.Item2.Key + ": " + ex.Message);
                    }
                }
            }
            // All edge failures are reported together, one line per edge keyed by the reference
            // port keys.
            if (failures.Count > 0)
                throw new InvalidOperationException(failures.Count + " connection(s) could not be verified. Conversion rolled back; reference route retained.\n\n" + string.Join("\n", failures));

            // The first Verify checks the internal route before any boundary is touched. The
            // second runs after boundaries are settled and sets the final boundary counters.
            Verify(doc);
            ReconnectCompatibleBoundaries(doc);
            Verify(doc);
        }

        /// <summary>
        /// Gives each boundary one chance to connect the converted port directly to the unchanged
        /// neighbor, without moving anything. Sections and domain must mate, the ports must
        /// coincide and oppose, and both must be free. Otherwise, or if the attempt fails, the
        /// boundary is left open with a warning. Each attempt runs Verify inside its own
        /// SubTransaction, so a reconnection that disturbs any other check is rolled back.
        /// </summary>
        private void ReconnectCompatibleBoundaries(Document doc)
        {
            foreach (var boundary in boundaries)
            {
                // Item1 is the reference port and resolves through mapped to its converted port;
                // Item2 is the neighbor itself.
                Connector converted = Resolve(doc, mapped[boundary.Item1.Key]);
                Connector neighbor = Resolve(doc, boundary.Item2);
                string reason = null;
                if (converted.Domain != neighbor.Domain || !ConvertedRouteOrientation.SectionsMate(converted, neighbor))
                {
                    // SectionSize shows both sides in mm so the warning states the mismatch.
                    reason = "incompatible sections: new " + SectionSize(converted) + ", unchanged " + SectionSize(neighbor) + " (dimensions, rotation or domain)";
                }
                else if (converted.Origin.DistanceTo(neighbor.Origin) > PositionTolerance
                    || converted.CoordinateSystem.BasisZ.DotProduct(neighbor.CoordinateSystem.BasisZ) > -0.9999)
                {
                    reason = "the converted endpoint does not meet the unchanged neighbor's position/direction";
                }
                else if (converted.IsConnected || neighbor.IsConnected)
                {
                    reason = "an endpoint is already connected";
                }
                else
                {
                    using (var sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            // Detects a fitting Revit may insert while connecting, as in the edge
                            // loop of Connect.
                            HashSet<long> fittingsBefore = FittingIds(doc);
                            converted.ConnectTo(neighbor);
                            doc.Regenerate();
                            converted = Resolve(doc, mapped[boundary.Item1.Key]);
                            neighbor = Resolve(doc, boundary.Item2);
                            if (FittingIds(doc).Except(fittingsBefore).Any())
                                throw new InvalidOperationException("reconnection created an additional fitting");
                            if (!IsDirectConnection(converted, neighbor))
                                throw new InvalidOperationException("direct boundary connection could not be verified");
                            // Full Verify before commit; boundaries added so far are included, and
                            // a failure here rolls this boundary back.
                            Verify(doc);
                            if (sub.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("boundary subtransaction did not commit");
                            // Added only after a successful commit, so later Verify calls check it
                            // as a direct connection.
                            connectedBoundaries.Add(boundary);
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            if (sub.GetStatus() == TransactionStatus.Started)
                                sub.RollBack();
                            reason = ex.Message;
                        }
                    }
                }
                if (reason != null)
                {
                    // Open boundaries are recorded so Verify can make sure nothing connects them
                    // later.
                    openBoundaries.Add(boundary);
                    result.Warnings.Add(string.Format("Boundary left open: selected element {0} / unselected neighbor {1}; {2}. Only selected elements were converted; the neighbor was retained.",
                        boundary.Item1.Owner, boundary.Item2.Owner, reason));
                }
            }
        }

        /// <summary>
        /// True when the two connectors are connected, share a domain, coincide within
        /// PositionTolerance, have mating sections and face each other with a dot product of at
        /// most -0.9999.
        /// </summary>
        private static bool IsDirectConnection(Connector a, Connector b)
        {
            return a.IsConnectedTo(b)
                && a.Domain == b.Domain
                && a.Origin.DistanceTo(b.Origin) <= PositionTolerance
                && ConvertedRouteOrientation.SectionsMate(a, b)
                && a.CoordinateSystem.BasisZ.DotProduct(b.CoordinateSystem.BasisZ) <= -0.9999;
        }

        /// <summary>
        /// Formats a section for warnings in mm (feet × 304.8), larger side first. For example, 0.5
        /// × 1.0 ft gives "304.8 x 152.4 mm"; round sections show the diameter and other shapes
        /// their enum name.
        /// </summary>
        private static string SectionSize(Connector connector)
        {
            if (connector.Shape == ConnectorProfileType.Rectangular)
                return FormattableString.Invariant($"{Math.Max(connector.Width, connector.Height) * 304.8:0.#} x {Math.Min(connector.Width, connector.Height) * 304.8:0.#} mm");
            if (connector.Shape == ConnectorProfileType.Round)
                return FormattableString.Invariant($"diameter {connector.Radius * 2.0 * 304.8:0.#} mm");
            return connector.Shape.ToString();
        }

        /// <summary>
        /// Closes gaps between two converted family instances that meet at an internal edge, since
        /// no straight lies between them to trim. It moves one side's branch, as computed by
        /// RoutePortAssignment.BranchWithoutEdge, along the common axis. The side whose element has
        /// fewer ports moves, and on a tie the smaller branch. It then checks that the move was
        /// rigid, that the fixed port stayed and that the two ports now coincide.
        /// </summary>
        private void AlignFittingBranches(Document doc)
        {
            foreach (var edge in edges)
            {
                // Regenerated each pass because an earlier move changes later origins.
                doc.Regenerate();
                Connector first = Resolve(doc, mapped[edge.Item1.Key]);
                Connector second = Resolve(doc, mapped[edge.Item2.Key]);
                // Only junctions between two family instances that do not already coincide are
                // handled; a duct on either side is left to FitDuctsBetweenModules.
                if (!(first.Owner is FamilyInstance) || !(second.Owner is FamilyInstance) || first.Origin.DistanceTo(second.Origin) <= PositionTolerance)
                    continue;
                if (first.Domain != second.Domain || first.Shape != second.Shape
                    || first.CoordinateSystem.BasisZ.Normalize().DotProduct(second.CoordinateSystem.BasisZ.Normalize()) > -0.9999)
                    throw new InvalidOperationException("Fitting junction has incompatible port directions/domain: " + edge.Item1.Key + " / " + edge.Item2.Key);
                // The gap must lie on the port axis. Example: ports at (1,0,0) and (0.9,0,0)
                // facing along X give gap (0.1,0,0) with zero cross product.
                XYZ gap = first.Origin - second.Origin;
                if (gap.CrossProduct(first.CoordinateSystem.BasisZ.Normalize()).GetLength() > PositionTolerance)
                    throw new InvalidOperationException("Fitting junction gap is off-axis: " + edge.Item1.Key + " / " + edge.Item2.Key);

                var ownerEdges = edges.Select(e => (e.Item1.Owner, e.Item2.Owner)).ToList();
                HashSet<long> firstBranch = RoutePortAssignment.BranchWithoutEdge(ownerEdges, edge.Item1.Owner, edge.Item2.Owner);
                if (firstBranch == null)
                    throw new InvalidOperationException("Fitting junction belongs to a closed loop; cannot shift an independent branch: " + edge.Item1.Key + " / " + edge.Item2.Key);
                HashSet<long> secondBranch = RoutePortAssignment.BranchWithoutEdge(ownerEdges, edge.Item2.Owner, edge.Item1.Owner);
                int firstPortCount = Ports(first.Owner).Count;
                int secondPortCount = Ports(second.Owner).Count;
                // For example, an elbow (2 ports) against a tee (3 ports) moves the elbow's
                // branch. Moving first by -gap places it exactly on second.
                bool moveFirst = firstPortCount < secondPortCount || firstPortCount == secondPortCount && firstBranch.Count < secondBranch.Count;
                HashSet<long> branch = moveFirst ? firstBranch : secondBranch;
                XYZ offset = moveFirst ? -gap : gap;
                // The moved ids are the new elements of every reference in the branch, so an
                // unconverted reference inside it is an error.
                List<ElementId> ids = branch.SelectMany(id =>
                {
                    if (!result.Replacements.ContainsKey(id))
                        throw new InvalidOperationException("Detached branch contains an unconverted reference: " + id);
                    return result.NewIds(id).Select(n => new ElementId(checked((int)n)));
                }).ToList();
                // The rigid-move check assumes these elements move alone and carry no connections
                // yet.
                foreach (ElementId id in ids)
                {
                    Element element = doc.GetElement(id);
                    if (element.Pinned || Ports(element).Any(c => c.IsConnected))
                        throw new InvalidOperationException("Branch alignment requires unpinned, unconnected new elements: " + id.IntegerValue);
                }
                List<Port> before = ids.SelectMany(id => Ports(doc.GetElement(id))).Select(Snapshot).ToList();
                Port fixedPort = Snapshot(moveFirst ? second : first);
                ElementTransformUtils.MoveElements(doc, ids, offset);
                doc.Regenerate();
                foreach (Port port in before)
                {
                    if (Resolve(doc, port).Origin.DistanceTo(port.Point + offset) > PositionTolerance)
                        throw new InvalidOperationException("Branch did not move rigidly; connector " + port.Key + " changed unexpectedly.");
                }
                // The port on the other side must not move, or the gap would not close.
                if (Resolve(doc, fixedPort).Origin.DistanceTo(fixedPort.Point) > PositionTolerance)
                    throw new InvalidOperationException("The fixed fitting moved unexpectedly during branch alignment.");
                first = Resolve(doc, mapped[edge.Item1.Key]);
                second = Resolve(doc, mapped[edge.Item2.Key]);
                if (first.Origin.DistanceTo(second.Origin) > PositionTolerance)
                    throw new InvalidOperationException("Detached branch did not align after regeneration.");
                result.BranchesAligned++;
            }
        }

        /// <summary>
        /// Keeps each planned reduction fixed and moves the branch beyond its output port so the
        /// neighbor's converted port lands on the reduction output. The branch is found by
        /// RoutePortAssignment.BranchWithoutEdge from that neighbor, excluding the reduction.
        /// Outputs without an internal edge, or already coincident, are skipped. More than one edge
        /// or a null branch is an error.
        /// </summary>
        private void AlignReductionBranches(Document doc)
        {
            if (result.ReductionPlan == null)
                return;
            foreach (ConvertedRouteReductionPlan.Reduction reduction in result.ReductionPlan.Reductions.Values)
            {
                // The output port is identified by the reduction's reference id and configured
                // port id.
                string outputKey = reduction.Id + ":" + reduction.OutputPort;
                List<(Port, Port)> linked = edges.Where(e => e.Item1.Key == outputKey || e.Item2.Key == outputKey).ToList();
                if (linked.Count == 0)
                    continue;
                if (linked.Count != 1)
                    throw new InvalidOperationException("Ambiguous reduction output: " + outputKey);
                var edge = linked[0];
                Port neighbor = edge.Item1.Key == outputKey ? edge.Item2 : edge.Item1;
                HashSet<long> branch = RoutePortAssignment.BranchWithoutEdge(
                    edges.Select(e => (e.Item1.Owner, e.Item2.Owner)).ToList(), neighbor.Owner, reduction.Id);
                if (branch == null)
                    throw new InvalidOperationException("Reduction output belongs to a closed loop: " + outputKey);
                Connector output = Resolve(doc, mapped[outputKey]);
                Connector target = Resolve(doc, mapped[neighbor.Key]);
                // Sections, domain and opposite direction must already match; only position is
                // corrected here.
                if (!ConvertedRouteOrientation.SectionsMate(output, target) || output.Domain != target.Domain
                    || output.CoordinateSystem.BasisZ.DotProduct(target.CoordinateSystem.BasisZ) > -0.9999)
                    throw new InvalidOperationException("Reduction output does not match its configured section: " + outputKey);
                // Example: output at (10,0,0) and target at (10.2,0,0) give offset (-0.2,0,0),
                // moving the branch onto the output.
                XYZ offset = output.Origin - target.Origin;
                if (offset.GetLength() <= PositionTolerance)
                    continue;
                // Every reference in the branch is expected to have new ids, which NewIds
                // supplies.
                List<ElementId> ids = branch.SelectMany(id => result.NewIds(id)).Select(n => new ElementId(checked((int)n))).ToList();
                if (ids.Any(id => doc.GetElement(id).Pinned || Ports(doc.GetElement(id)).Any(c => c.IsConnected)))
                    throw new InvalidOperationException("Reduction branch must be unpinned and unconnected before alignment.");
                List<Port> before = ids.SelectMany(id => Ports(doc.GetElement(id))).Select(Snapshot).ToList();
                Port fixedPort = Snapshot(output);
                ElementTransformUtils.MoveElements(doc, ids, offset);
                doc.Regenerate();
                if (before.Any(p => Resolve(doc, p).Origin.DistanceTo(p.Point + offset) > PositionTolerance)
                    || Resolve(doc, fixedPort).Origin.DistanceTo(fixedPort.Point) > PositionTolerance)
                    throw new InvalidOperationException("Reduction output branch did not move rigidly.");
                result.BranchesAligned++;
            }
        }

        /// <summary>
        /// Fits each converted straight duct whose reference had two ports, each linked by exactly
        /// one edge to a converted family instance. It may first turn the duct 90° about its axis
        /// to match the modules' sections. It then checks both ends are coaxial and moves a branch
        /// if the modules leave too little room. Finally it stretches the duct between the module
        /// ports, or deletes it and joins the modules directly when they overlap. Ducts that do not
        /// meet these conditions go to FitRouteEndDuct.
        /// </summary>
        private void FitDuctsBetweenModules(Document doc)
        {
            // The replacements are copied with ToList because the overlapping-elbow case removes
            // an entry inside the loop.
            foreach (KeyValuePair<long, long> replacement in result.Replacements.OrderBy(p => p.Key).ToList())
            {
                // Owner pairs are rebuilt each pass since an earlier pass may have rewritten
                // edges.
                var ownerEdges = edges.Select(e => (e.Item1.Owner, e.Item2.Owner)).ToList();
                doc.Regenerate();
                var duct = doc.GetElement(new ElementId(checked((int)replacement.Value))) as Duct;
                if (duct == null)
                    continue;
                List<Port> sourcePorts = referenceFrames.Values.Where(p => p.Owner == replacement.Key).OrderBy(p => p.Id).ToList();
                // Only reference straights with exactly two End ports are fitted here.
                if (sourcePorts.Count != 2)
                    continue;

                var moduleTargets = new List<Port>();
                foreach (Port port in sourcePorts)
                {
                    List<(Port, Port)> linked = edges.Where(e => e.Item1.Key == port.Key || e.Item2.Key == port.Key).ToList();
                    // A break leaves fewer than two targets, which sends the duct to
                    // FitRouteEndDuct.
                    if (linked.Count != 1)
                        break;
                    var edge = linked[0];
                    Port neighbor = edge.Item1.Key == port.Key ? edge.Item2 : edge.Item1;
                    if (!(Resolve(doc, mapped[neighbor.Key]).Owner is FamilyInstance))
                        break;
                    moduleTargets.Add(neighbor);
                }
                if (moduleTargets.Count != 2)
                {
                    FitRouteEndDuct(doc, replacement.Key, duct, sourcePorts);
                    continue;
                }

                Connector ductStart = Resolve(doc, mapped[sourcePorts[0].Key]);
                Connector ductEnd = Resolve(doc, mapped[sourcePorts[1].Key]);
                Connector moduleStart = Resolve(doc, mapped[moduleTargets[0].Key]);
                Connector moduleEnd = Resolve(doc, mapped[moduleTargets[1].Key]);
                // The axis runs from the converted duct's start port to its end port.
                XYZ axis = (ductEnd.Origin - ductStart.Origin).Normalize();
                // Reversed when the start module's port points against that axis; the axis is then
                // flipped to follow the start module, and each end is later expected to face the
                // same way as its module rather than oppose it.
                bool reversed = moduleStart.CoordinateSystem.BasisZ.Normalize().DotProduct(axis) < 0.0;
                if (reversed)
                    axis = axis.Negate();

                // The 90° roll is tried only when neither end mates, and kept only if both ends
                // mate afterwards; otherwise it is undone by rotating back.
                if (!duct.Pinned && !ConvertedRouteOrientation.SectionsMate(ductStart, moduleStart) && !ConvertedRouteOrientation.SectionsMate(ductEnd, moduleEnd))
                {
                    // The roll axis passes through the duct's start port along the route axis, so
                    // the duct turns in place.
                    Line rollAxis = Line.CreateUnbound(ductStart.Origin, axis);
                    ElementTransformUtils.RotateElement(doc, duct.Id, rollAxis, Math.PI / 2.0);
                    doc.Regenerate();
                    ductStart = Resolve(doc, mapped[sourcePorts[0].Key]);
                    ductEnd = Resolve(doc, mapped[sourcePorts[1].Key]);
                    moduleStart = Resolve(doc, mapped[moduleTargets[0].Key]);
                    moduleEnd = Resolve(doc, mapped[moduleTargets[1].Key]);
                    if (ConvertedRouteOrientation.SectionsMate(ductStart, moduleStart) && ConvertedRouteOrientation.SectionsMate(ductEnd, moduleEnd))
                    {
                        rolledDucts.Add(replacement.Key);
                        result.Warnings.Add($"Reference straight {replacement.Key} was rotated 90° against its fittings; the VELVEREN straight was turned to match the VELVEREN modules.");
                    }
                    else
                    {
                        ElementTransformUtils.RotateElement(doc, duct.Id, rollAxis, -Math.PI / 2.0);
                        doc.Regenerate();
                        ductStart = Resolve(doc, mapped[sourcePorts[0].Key]);
                        ductEnd = Resolve(doc, mapped[sourcePorts[1].Key]);
                        moduleStart = Resolve(doc, mapped[moduleTargets[0].Key]);
                        moduleEnd = Resolve(doc, mapped[moduleTargets[1].Key]);
                    }
                }

                // Each end must share the domain, mate in section, face correctly for the reversed
                // state and have its module port on the duct axis within PositionTolerance.
                foreach (var (ductPort, modulePort) in new[] { (ductStart, moduleStart), (ductEnd, moduleEnd) })
                {
                    double alignment = ductPort.CoordinateSystem.BasisZ.Normalize().DotProduct(modulePort.CoordinateSystem.BasisZ.Normalize());
                    if (ductPort.Domain == modulePort.Domain && ConvertedRouteOrientation.SectionsMate(ductPort, modulePort)
                        && (reversed ? alignment >= 0.9999 : alignment <= -0.9999)
                        && (modulePort.Origin - ductPort.Origin).CrossProduct(axis).GetLength() <= PositionTolerance)
                        continue;
                    throw new InvalidOperationException("Duct targets have incompatible axes or sections: " + replacement.Key);
                }

                // Clearance is measured as the projection of the module-to-module vector on the
                // axis. The minimum is the larger of ShortSegmentLength and ShortCurveTolerance
                // plus PositionTolerance; with a smaller ShortCurveTolerance that is about 0.00866
                // ft.
                double gap = (moduleEnd.Origin - moduleStart.Origin).DotProduct(axis);
                double minimum = Math.Max(ShortSegmentLength, doc.Application.ShortCurveTolerance) + PositionTolerance;
                if (gap < minimum)
                {
                    HashSet<long> startBranch = RoutePortAssignment.BranchWithoutEdge(ownerEdges, moduleTargets[0].Owner, replacement.Key);
                    HashSet<long> endBranch = RoutePortAssignment.BranchWithoutEdge(ownerEdges, moduleTargets[1].Owner, replacement.Key);
                    bool startMovable = IsMovableBranch(doc, startBranch);
                    bool endMovable = IsMovableBranch(doc, endBranch);
                    if (!startMovable && !endMovable)
                        throw new InvalidOperationException($"Duct {replacement.Key} has insufficient space between VELVEREN modules; no movable selected branch (cycle, boundary, reduction, pinned or connected element).");
                    // The start branch moves when it is the only movable one or is strictly
                    // smaller; otherwise the end branch moves.
                    bool moveStart = startMovable && (!endMovable || startBranch.Count < endBranch.Count);
                    HashSet<long> branch = moveStart ? startBranch : endBranch;
                    // The target length is the reference duct's length, at least the minimum, or 0
                    // when reversed so the modules are brought together. Example: gap 0.5,
                    // reference length 2.0, moving the end gives offset axis × 1.5, and the gap
                    // becomes 2.0.
                    double length = reversed ? 0.0 : Math.Max(sourcePorts[0].Point.DistanceTo(sourcePorts[1].Point), minimum);
                    XYZ offset = axis * (length - gap) * (moveStart ? -1 : 1);
                    List<ElementId> ids = branch.SelectMany(id => result.NewIds(id)).Select(n => new ElementId(checked((int)n))).ToList();
                    List<Port> before = ids.SelectMany(id => Ports(doc.GetElement(id))).Select(Snapshot).ToList();
                    // The module on the unmoved side is checked to have stayed in place.
                    Port fixedPort = Snapshot(moveStart ? moduleEnd : moduleStart);
                    ElementTransformUtils.MoveElements(doc, ids, offset);
                    doc.Regenerate();
                    if (before.Any(p => Resolve(doc, p).Origin.DistanceTo(p.Point + offset) > PositionTolerance)
                        || Resolve(doc, fixedPort).Origin.DistanceTo(fixedPort.Point) > PositionTolerance)
                        throw new InvalidOperationException("Clearance branch did not move rigidly: " + replacement.Key);
                    result.BranchesAligned++;
                }

                ductStart = Resolve(doc, mapped[sourcePorts[0].Key]);
                moduleStart = Resolve(doc, mapped[moduleTargets[0].Key]);
                moduleEnd = Resolve(doc, mapped[moduleTargets[1].Key]);
                // A reversed duct that still has less than the minimum means the reference duct
                // lay between overlapping elbows. If the modules coincide, the duct's two edges
                // are replaced by one module-to-module edge. Its mappings and replacement are
                // removed so later steps and Verify ignore it, and the duct is deleted.
                if (reversed && (moduleEnd.Origin - moduleStart.Origin).DotProduct(axis) < minimum - 1e-09)
                {
                    if (moduleStart.Origin.DistanceTo(moduleEnd.Origin) > PositionTolerance)
                        throw new InvalidOperationException("Overlapping reference elbows could not be brought together: " + replacement.Key);
                    var startEdge = edges.Single(e => e.Item1.Key == sourcePorts[0].Key || e.Item2.Key == sourcePorts[0].Key);
                    var endEdge = edges.Single(e => e.Item1.Key == sourcePorts[1].Key || e.Item2.Key == sourcePorts[1].Key);
                    edges.Remove(startEdge);
                    edges.Remove(endEdge);
                    edges.Add((moduleTargets[0], moduleTargets[1]));
                    result.ConnectionsExpected = edges.Count;
                    mapped.Remove(sourcePorts[0].Key);
                    mapped.Remove(sourcePorts[1].Key);
                    result.Replacements.Remove(replacement.Key);
                    result.DuctsCreated--;
                    doc.Delete(duct.Id);
                    doc.Regenerate();
                    result.Warnings.Add($"Reference duct {replacement.Key} lay inside overlapping elbows; the VELVEREN elbows on both sides were joined directly instead.");
                }
                else
                {
                    // Recorded so Verify accepts the duct's ports pointing opposite to their
                    // reference frames.
                    if (reversed)
                        reversedDucts.Add(replacement.Key);
                    if ((moduleEnd.Origin - moduleStart.Origin).DotProduct(axis) < minimum - 1e-09)
                        throw new InvalidOperationException("Insufficient duct clearance after branch adjustment: " + replacement.Key);
                    var location = duct.Location as LocationCurve;
                    var line = location?.Curve as Line;
                    if (line == null)
                        throw new InvalidOperationException("Expected a straight duct.");
                    // The new line keeps the original endpoint order so each duct connector stays
                    // at the end it was mapped to; the check after regeneration confirms this.
                    bool startsAtFirstEnd = ductStart.Origin.DistanceTo(line.GetEndPoint(0)) < ductStart.Origin.DistanceTo(line.GetEndPoint(1));
                    XYZ from = moduleStart.Origin;
                    XYZ to = moduleEnd.Origin;
                    location.Curve = startsAtFirstEnd ? Line.CreateBound(from, to) : Line.CreateBound(to, from);
                    doc.Regenerate();
                    if (Resolve(doc, mapped[sourcePorts[0].Key]).Origin.DistanceTo(from) > PositionTolerance
                        || Resolve(doc, mapped[sourcePorts[1].Key]).Origin.DistanceTo(to) > PositionTolerance)
                        throw new InvalidOperationException("Duct endpoints did not match both modules after regeneration: " + replacement.Key);
                }
            }
        }

        /// <summary>
        /// A branch can move only if it exists, touches no boundary and holds no planned reduction.
        /// Every reference in it must also be converted, with every new element present, unpinned
        /// and free of connections.
        /// </summary>
        private bool IsMovableBranch(Document doc, HashSet<long> candidate)
        {
            if (candidate == null || boundaries.Any(e => candidate.Contains(e.Item1.Owner) || candidate.Contains(e.Item2.Owner)))
                return false;
            if (candidate.Any(id => result.ReductionPlan?.Reductions.ContainsKey(id) ?? false))
                return false;
            return candidate.All(id => result.Replacements.ContainsKey(id) && result.NewIds(id).All(target =>
            {
                Element element = doc.GetElement(new ElementId(checked((int)target)));
                return element != null && !element.Pinned && !Ports(element).Any(c => c.IsConnected);
            }));
        }

        /// <summary>
        /// Handles a duct at an open route end: one port linked to a converted module, the other
        /// free. When the module reaches so far into the duct that less than the minimum remains,
        /// the duct is redrawn from the module port with the reference length, pushing the free end
        /// outward. Any mismatch returns silently and leaves the duct as it is.
        /// </summary>
        private void FitRouteEndDuct(Document doc, long referenceId, Duct duct, List<Port> sourcePorts)
        {
            Port linkedPort = null;
            Port freePort = null;
            Port modulePort = null;
            foreach (Port port in sourcePorts)
            {
                // A boundary port would move an element still joined to an unselected neighbor.
                if (boundaries.Any(e => e.Item1.Key == port.Key || e.Item2.Key == port.Key))
                    return;
                List<(Port, Port)> linked = edges.Where(e => e.Item1.Key == port.Key || e.Item2.Key == port.Key).ToList();
                if (linked.Count == 0)
                {
                    // A second free port means the duct is not a route end, so nothing is fitted.
                    if (freePort != null)
                        return;
                    freePort = port;
                }
                else
                {
                    if (linked.Count != 1 || linkedPort != null)
                        return;
                    linkedPort = port;
                    modulePort = linked[0].Item1.Key == port.Key ? linked[0].Item2 : linked[0].Item1;
                }
            }
            if (linkedPort == null || freePort == null)
                return;

            Connector module = Resolve(doc, mapped[modulePort.Key]);
            if (!(module.Owner is FamilyInstance))
                return;
            Connector linkedEnd = Resolve(doc, mapped[linkedPort.Key]);
            Connector freeEnd = Resolve(doc, mapped[freePort.Key]);
            if (duct.Pinned || linkedEnd.IsConnected || freeEnd.IsConnected)
                return;
            XYZ direction = (freeEnd.Origin - linkedEnd.Origin).Normalize();
            // The module port must share the domain, mate in section, point along the duct toward
            // the free end and lie on the duct axis.
            if (module.Domain != linkedEnd.Domain
                || !ConvertedRouteOrientation.SectionsMate(linkedEnd, module)
                || module.CoordinateSystem.BasisZ.Normalize().DotProduct(direction) < 0.9999
                || (module.Origin - linkedEnd.Origin).CrossProduct(direction).GetLength() > PositionTolerance)
                return;
            double minimum = Math.Max(ShortSegmentLength, doc.Application.ShortCurveTolerance) + PositionTolerance;
            // Remaining length from the module port to the free end. Example: reference length 1.0
            // and remaining 0.005 give a new duct of 1.0 from the module, so the end moves out by
            // 0.995, the value the warning reports.
            double remaining = (freeEnd.Origin - module.Origin).DotProduct(direction);
            if (remaining >= minimum)
                return;
            var location = duct.Location as LocationCurve;
            var line = location?.Curve as Line;
            if (line == null)
                return;

            double length = Math.Max(linkedPort.Point.DistanceTo(freePort.Point), minimum);
            XYZ start = module.Origin;
            XYZ end = module.Origin + direction * length;
            // Keeps the original endpoint order so the linked connector stays at the module end.
            bool startsAtFirstEnd = linkedEnd.Origin.DistanceTo(line.GetEndPoint(0)) < linkedEnd.Origin.DistanceTo(line.GetEndPoint(1));
            location.Curve = startsAtFirstEnd ? Line.CreateBound(start, end) : Line.CreateBound(end, start);
            doc.Regenerate();
            if (Resolve(doc, mapped[linkedPort.Key]).Origin.DistanceTo(start) > PositionTolerance
                || Resolve(doc, mapped[freePort.Key]).Origin.DistanceTo(end) > PositionTolerance)
                throw new InvalidOperationException("Route end duct did not follow its module after regeneration: " + referenceId);
            double moved = length - remaining;
            result.Warnings.Add($"Route end {referenceId}: the VELVEREN module is longer than the reference fitting; the end straight kept its {ConvertVelverenLog.Mm(length)} mm length and the route end moved {ConvertVelverenLog.Mm(moved)} mm outward.");
        }

        /// <summary>
        /// Joins the parts of each offset split at their listed joints, after all moves. Each joint
        /// must coincide, oppose and mate, and connecting it must not add a FamilyInstance. Any
        /// failure throws immediately, with no per-joint rollback.
        /// </summary>
        private void ConnectOffsetSplits(Document doc)
        {
            foreach (KeyValuePair<long, OffsetSplit> split in result.OffsetSplits.OrderBy(p => p.Key))
            {
                foreach (var joint in split.Value.Joints)
                {
                    doc.Regenerate();
                    Connector first = Resolve(doc, new Port { Owner = joint.Item1.Item1, Id = joint.Item1.Item2 });
                    Connector second = Resolve(doc, new Port { Owner = joint.Item2.Item1, Id = joint.Item2.Item2 });
                    if (first.Domain != second.Domain
                        || first.Origin.DistanceTo(second.Origin) > PositionTolerance
                        || first.CoordinateSystem.BasisZ.Normalize().DotProduct(second.CoordinateSystem.BasisZ.Normalize()) > -0.9999
                        || !ConvertedRouteOrientation.SectionsMate(first, second))
                        throw new InvalidOperationException($"Offset split of {split.Key}: elbow and straight do not meet ({ConvertVelverenLog.Connector(first)} / {ConvertVelverenLog.Connector(second)}).");
                    HashSet<long> fittingsBefore = FittingIds(doc);
                    first.ConnectTo(second);
                    doc.Regenerate();
                    if (FittingIds(doc).Except(fittingsBefore).Any())
                        throw new InvalidOperationException($"Offset split of {split.Key}: connecting its parts created an additional fitting.");
                }
            }
        }

        /// <summary>
        /// Moves the curve end nearest the given connector onto target and keeps the other end as
        /// anchor; the target can lie inside or beyond the current end. The target must be on the
        /// anchor-to-endpoint axis and farther than the short-curve minimum in that direction.
        /// Example: line (0,0,0)-(10,0,0), endpoint at the end, target (9.9,0,0) gives
        /// (0,0,0)-(9.9,0,0).
        /// </summary>
        private void Trim(Document doc, Connector endpoint, XYZ target)
        {
            var location = (doc.GetElement(endpoint.Owner.Id) as MEPCurve)?.Location as LocationCurve;
            var line = location?.Curve as Line;
            if (line == null)
                throw new InvalidOperationException("Only straight segments can be trimmed.");
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            int trimmedEnd = endpoint.Origin.DistanceTo(start) < endpoint.Origin.DistanceTo(end) ? 0 : 1;
            XYZ anchor = trimmedEnd == 0 ? end : start;
            XYZ direction = (endpoint.Origin - anchor).Normalize();
            XYZ span = target - anchor;
            if (span.CrossProduct(direction).GetLength() > PositionTolerance
                || span.DotProduct(direction) <= Math.Max(doc.Application.ShortCurveTolerance, ShortSegmentLength))
                throw new InvalidOperationException("Fitting port is off the straight-run axis or would reverse/collapse the segment.");
            location.Curve = trimmedEnd == 0 ? Line.CreateBound(target, end) : Line.CreateBound(start, target);
        }

        /// <summary>
        /// Collects every FamilyInstance id in the document, not only duct fittings, so any new
        /// instance of any family counts as additional.
        /// </summary>
        private static HashSet<long> FittingIds(Document doc)
        {
            return new HashSet<long>(new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType()
                .ToElementIds()
                .Select(id => (long)id.IntegerValue));
        }

        /// <summary>
        /// Throws on the first difference from the stored snapshots and expected connections,
        /// otherwise updates the result counters. It checks the reduction plan, the spare terminal
        /// ports, the unselected neighbors, the direction and roll of every mapped port, and
        /// unexpected family instances. It then checks end modules, offset split joints, every
        /// internal edge and both kinds of boundary. It is safe to call repeatedly.
        /// </summary>
        public void Verify(Document doc)
        {
            result.ReductionPlan?.Verify(doc, result);
            foreach (Port port in terminalOpenPorts)
            {
                if (Resolve(doc, port).IsConnected)
                    throw new InvalidOperationException("The spare P10/P11 terminal port was connected unexpectedly: " + port.Key);
            }
            foreach (Port before in boundaryFrames.Values)
            {
                Port now = Snapshot(Resolve(doc, before));
                // Direction must agree within dot 0.9999 and size within PositionTolerance; the
                // roll check applies only to non-square rectangular sections.
                if (before.Point.DistanceTo(now.Point) > PositionTolerance
                    || before.Direction.DotProduct(now.Direction) < 0.9999
                    || Math.Abs(before.Width - now.Width) > PositionTolerance
                    || Math.Abs(before.Height - now.Height) > PositionTolerance
                    || before.Rectangular && !before.Square && Math.Abs(before.Major.DotProduct(now.Major)) < 0.9999)
                    throw new InvalidOperationException("An unselected neighbor changed during conversion: " + before.Key);
            }
            foreach (KeyValuePair<string, Port> pair in mapped)
            {
                Port now = Snapshot(Resolve(doc, pair.Value));
                // Reference ports compare the converted port with the original reference frame;
                // neighbor entries have no reference frame and compare with their own snapshot.
                Port before = referenceFrames.TryGetValue(pair.Key, out Port frame) ? frame : pair.Value;
                double alignment = before.Direction.DotProduct(now.Direction);
                if (reversedDucts.Contains(before.Owner))
                    alignment = Math.Abs(alignment);
                if (alignment < 0.9999
                    || before.Rectangular && !before.Square && !rolledDucts.Contains(before.Owner) && Math.Abs(before.Major.DotProduct(now.Major)) < 0.9999)
                    throw new InvalidOperationException("Reference port direction/section roll changed after connection: " + pair.Key);
                // Only unselected owners are required to keep their position; converted ports were
                // expected to move.
                if (!referenceIds.Contains(before.Owner) && before.Point.DistanceTo(now.Point) > PositionTolerance)
                    throw new InvalidOperationException("An unselected boundary moved during conversion: " + before.Key);
            }

            // Instances that are sub-components of created elements, found by IsNestedInCreated,
            // are allowed.
            var created = new HashSet<long>(result.AllNewIds());
            List<long> unexpected = FittingIds(doc)
                .Except(originalFamilyIds)
                .Except(created)
                .Where(id => !IsNestedInCreated(doc, id, created))
                .ToList();
            if (unexpected.Count > 0)
                throw new InvalidOperationException("Unexpected additional fitting(s) exist after conversion: " + string.Join(", ", unexpected));

            // Each end module entry gives the module id, the route port as (owner, port id) and
            // the module's port id; the two must be directly connected.
            foreach (var endModule in result.EndModules)
            {
                Connector routePort = Resolve(doc, new Port { Owner = endModule.Item2.Item1, Id = endModule.Item2.Item2 });
                Connector modulePort = Resolve(doc, new Port { Owner = endModule.Item1, Id = endModule.Item3 });
                if (!IsDirectConnection(routePort, modulePort))
                    throw new InvalidOperationException($"Route end module {endModule.Item1}: connection check failed.");
            }
            foreach (KeyValuePair<long, OffsetSplit> split in result.OffsetSplits)
            {
                foreach (var joint in split.Value.Joints)
                {
                    Connector first = Resolve(doc, new Port { Owner = joint.Item1.Item1, Id = joint.Item1.Item2 });
                    Connector second = Resolve(doc, new Port { Owner = joint.Item2.Item1, Id = joint.Item2.Item2 });
                    if (!IsDirectConnection(first, second))
                        throw new InvalidOperationException($"Offset split of {split.Key}: internal connection check failed ({joint.Item1.Item1} / {joint.Item2.Item1}).");
                }
            }

            // ConnectionsVerified equals the edge count only when every edge passes, because a
            // failure throws first.
            int verified = 0;
            foreach (var edge in edges)
            {
                Connector first = Resolve(doc, mapped[edge.Item1.Key]);
                Connector second = Resolve(doc, mapped[edge.Item2.Key]);
                if (!first.IsConnectedTo(second)
                    || first.Origin.DistanceTo(second.Origin) > PositionTolerance
                    || !ConvertedRouteOrientation.SectionsMate(first, second)
                    || first.CoordinateSystem.BasisZ.DotProduct(second.CoordinateSystem.BasisZ) > -0.9999)
                    throw new InvalidOperationException("Final connectivity check failed: " + first.Owner.Id + " / " + second.Owner.Id);
                verified++;
            }
            result.ConnectionsVerified = verified;

            foreach (var boundary in connectedBoundaries)
            {
                if (!IsDirectConnection(Resolve(doc, mapped[boundary.Item1.Key]), Resolve(doc, boundary.Item2)))
                    throw new InvalidOperationException("Reconnected boundary verification failed: " + boundary.Item1.Key + "/" + boundary.Item2.Key);
            }
            // An open boundary's converted port must have no connection at all, not only none to
            // its neighbor.
            foreach (var boundary in openBoundaries)
            {
                Connector converted = Resolve(doc, mapped[boundary.Item1.Key]);
                Connector neighbor = Resolve(doc, boundary.Item2);
                if (converted.IsConnected || converted.IsConnectedTo(neighbor))
                    throw new InvalidOperationException("A boundary intended to remain open was reconnected unexpectedly: " + boundary.Item1.Key);
            }
            result.BoundariesReconnected = connectedBoundaries.Count;
            result.BoundariesLeftOpen = openBoundaries.Count;
            // Counts the short references, each of which was bridged by BridgeShortConnectors or
            // made Connect fail.
            result.ShortConnectorsBridged = result.ShortConnectorReferences.Count;
        }

        /// <summary>
        /// Walks up to 10 levels of SuperComponent parents and returns true as soon as one is a
        /// created element.
        /// </summary>
        private static bool IsNestedInCreated(Document doc, long id, HashSet<long> created)
        {
            Element parent = (doc.GetElement(new ElementId(checked((int)id))) as FamilyInstance)?.SuperComponent;
            for (int depth = 0; parent != null && depth < 10; depth++)
            {
                if (created.Contains(parent.Id.IntegerValue))
                    return true;
                parent = (parent as FamilyInstance)?.SuperComponent;
            }
            return false;
        }

        /// <summary>
        /// A plain value snapshot of one connector at one moment; live geometry is always read
        /// again through Resolve.
        /// </summary>
        private sealed class Port
        {
            public long Owner;
            public int Id;
            public XYZ Point;
            public XYZ Direction;
            public XYZ Major;
            public bool Rectangular;
            public bool Square;
            public double Width;
            public double Height;

            /// <summary>
            /// "owner:id", for example "12345:2", identifies the same connector across
            /// regenerations and serves as the key of mapped and of both frame dictionaries.
            /// </summary>
            public string Key => Owner + ":" + Id;
        }
    }
}
