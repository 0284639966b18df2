/*
 * Re-orients converted route elements (straights, fittings, route-end modules) so their end
 * connectors line up with the connectors of the reference element they replace. Straights are
 * rolled about their own axis. Fittings are searched: every combination of a width/height swap and
 * writable integer toggle parameters is tried inside a rolled-back sub-transaction, candidate
 * rotations are scored through a target-to-port assignment, and the cheapest state and transform
 * are applied again at the end. Elbow angle and offset height are fitted by secant-style probing
 * of family parameters, with the originals restored on failure. Findings, warnings, branch shifts
 * and terminal port ids are written into the shared ConversionResult.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusbarPluginV2_R27.Managers;

internal static class ConvertedRouteOrientation
{
    /// <summary>
    /// Cosine threshold used for every "parallel" test: two unit vectors count as aligned when
    /// their dot product is at least 0.9999, which is about 0.81°.
    /// </summary>
    private const double AxisTolerance = 0.9999;
    /// <summary>
    /// Matching sine, sqrt(1 - 0.9999²) ≈ 0.01414, so that cross-product length tests for
    /// near-parallel axes use the same angle as the dot-product tests.
    /// </summary>
    private static readonly double ParallelSine = Math.Sqrt(1.0 - AxisTolerance * AxisTolerance);
    /// <summary>
    /// Ref values for which FitOffset tries to fit the H parameter; membership ignores case.
    /// </summary>
    private static readonly HashSet<string> OffsetRefs = new(new[] { "UV", "DV", "RH", "LH", "KLD", "KRU", "KUL", "KDR", "KUR", "KLU", "KRD", "KDL" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Connector snapshot taken once by Read. Its fields are mutable, so UseConnectedDuctAxes
    /// rewrites Point, Normal and Major in place, while shifted targets are built as new copies
    /// field by field.
    /// </summary>
    private sealed class Frame
    {
        internal int Id;
        /// <summary>
        /// Nonzero only for rectangular sections; a reduction's input port is identified as the
        /// port with the largest Area.
        /// </summary>
        internal double Area;
        internal XYZ Point;
        internal XYZ Normal;
        /// <summary>
        /// Unit direction of the longer side of a rectangular section (BasisY when Height &gt;
        /// Width, otherwise BasisX); for other shapes it is simply BasisX.
        /// </summary>
        internal XYZ Major;
        internal Domain Domain;
        internal ConnectorProfileType Shape;
        /// <summary>
        /// True when width and height differ by less than 1/3048, in which case the major axis
        /// carries no meaning and direction checks skip it.
        /// </summary>
        internal bool Square;
    }

    /// <summary>
    /// Keeps only End connectors and sorts them by Id, so index positions such as ports[0] or
    /// targets[0] refer to the same connector on every call.
    /// </summary>
    internal static List<Connector> Ports(Element element)
    {
        return RevitHelper.GetConnectors(element)
            .Where(c => c.ConnectorType == ConnectorType.End)
            .OrderBy(c => c.Id)
            .ToList();
    }

    /// <summary>
    /// Equal domains always map. A cable tray or cable tray fitting reference may also map its
    /// cable tray/conduit connectors onto HVAC connectors of the created element. A null source or
    /// category makes the second branch false.
    /// </summary>
    internal static bool CanMapReferenceDomain(Element source, Domain reference, Domain replacement)
    {
        return reference == replacement ||
            ((source is CableTray || source?.Category?.Id.Value == (long)BuiltInCategory.OST_CableTrayFitting) &&
             reference == Domain.DomainCableTrayConduit &&
             replacement == Domain.DomainHvac);
    }

    private static Frame Read(Connector c)
    {
        return new Frame
        {
            Id = c.Id,
            Area = c.Shape == ConnectorProfileType.Rectangular ? c.Width * c.Height : 0.0,
            Point = c.Origin,
            Normal = c.CoordinateSystem.BasisZ.Normalize(),
            Major = (c.Shape == ConnectorProfileType.Rectangular && c.Height > c.Width ? c.CoordinateSystem.BasisY : c.CoordinateSystem.BasisX).Normalize(),
            Square = c.Shape == ConnectorProfileType.Rectangular && Math.Abs(c.Width - c.Height) < 1.0 / 3048.0,
            Domain = c.Domain,
            Shape = c.Shape
        };
    }

    /// <summary>
    /// Reads shape and squareness from the source only: round or square sources always pass, and
    /// rectangular ones need major axes parallel or anti-parallel within AxisTolerance.
    /// </summary>
    internal static bool PreservesSectionDirection(Connector source, Connector created)
    {
        Frame both = Read(source);
        Frame mate = Read(created);
        return both.Shape != ConnectorProfileType.Rectangular || both.Square ||
            Math.Abs(both.Major.DotProduct(mate.Major)) >= AxisTolerance;
    }

    /// <summary>
    /// Shapes must match. Round sections compare radii within 1/3048, and shapes other than round
    /// and rectangular never mate. Rectangles hand their sizes and the four X/Y basis dot products
    /// to RoutePortAssignment.RectangularSectionsMatch, which does the comparison.
    /// </summary>
    internal static bool SectionsMate(Connector a, Connector b)
    {
        if (a.Shape != b.Shape) return false;
        if (a.Shape == ConnectorProfileType.Round) return Math.Abs(a.Radius - b.Radius) <= 1.0 / 3048.0;
        if (a.Shape != ConnectorProfileType.Rectangular) return false;
        Transform ta = a.CoordinateSystem, tb = b.CoordinateSystem;
        return RoutePortAssignment.RectangularSectionsMatch(
            a.Width, a.Height, b.Width, b.Height,
            ta.BasisX.DotProduct(tb.BasisX), ta.BasisX.DotProduct(tb.BasisY),
            ta.BasisY.DotProduct(tb.BasisX), ta.BasisY.DotProduct(tb.BasisY),
            1.0 / 3048.0);
    }

    internal static void AlignStraight(Document doc, Element source, Element created)
    {
        // Regenerate first so the connector origins and bases read below reflect any pending
        // changes.
        doc.Regenerate();
        Connector original = Ports(source).FirstOrDefault();
        if (original == null || original.Shape != ConnectorProfileType.Rectangular) return;
        // The created port nearest to the reference's first port is the one whose frame is
        // compared and rotated about.
        Connector after = Ports(created).OrderBy(c => c.Origin.DistanceTo(original.Origin)).First();
        Frame oldFrame = Read(original);
        Frame newFrame = Read(after);
        if (oldFrame.Square) return;
        // A section looks the same after a half turn, so the reference major is flipped into the
        // same half-space as the new major, keeping the roll within ±90°. For example, a dot
        // product of -0.3 uses the negated reference major.
        XYZ major = oldFrame.Major.DotProduct(newFrame.Major) < 0 ? -oldFrame.Major : oldFrame.Major;
        // Signed angle about the port normal: atan2(n·(a×b), a·b). With new major X, target major
        // Y and normal Z this gives atan2(1, 0) = +90°.
        double angle = Math.Atan2(newFrame.Normal.DotProduct(newFrame.Major.CrossProduct(major)), newFrame.Major.DotProduct(major));
        if (Math.Abs(angle) > 1e-8)
        {
            // The axis is an unbound line through the port origin along its normal, so the port
            // stays in place while the section turns.
            ElementTransformUtils.RotateElement(doc, created.Id, Line.CreateUnbound(newFrame.Point, newFrame.Normal), angle);
            doc.Regenerate();
        }
        // The port is selected again after rotation, nearest to the old point, and checked; a
        // mismatch throws instead of leaving a wrongly turned straight.
        after = Ports(created).OrderBy(c => c.Origin.DistanceTo(oldFrame.Point)).First();
        if (!PreservesSectionDirection(original, after))
            throw new InvalidOperationException("Cannot preserve reference straight cross-section direction: " + source.Id.Value);
    }

    /// <summary>
    /// Entry point for ordinary fittings: no target override and no required port, so the targets
    /// come from the source's own connectors, reduction plan and connected ducts.
    /// </summary>
    internal static void AlignFitting(Document doc, FamilyInstance source, FamilyInstance created, int productId, ConversionResult result)
    {
        AlignFitting(doc, source, created, productId, result, null);
    }

    /// <summary>
    /// Search over parameter states and rotations for the placement that lands each created port on
    /// a target port line with matching direction and section axis. targetsOverride is supplied by
    /// the offset split and the route-end code, which bypass the reduction plan and duct-axis
    /// adjustment. requiredPort forces which created port takes target 0.
    /// </summary>
    private static void AlignFitting(Document doc, Element source, FamilyInstance created, int productId,
        ConversionResult result, List<Frame> targetsOverride, int? requiredPort = null)
    {
        doc.Regenerate();
        // Without an override, the targets are the reference's ports in Id order.
        List<Frame> targets = targetsOverride ?? Ports(source).Select(Read).ToList();
        ConvertedRouteReductionPlan.Reduction reduction = null;
        // Reductions are keyed by the reference element id; a missing plan or entry leaves
        // reduction null.
        if (targetsOverride == null)
            result.ReductionPlan?.Reductions.TryGetValue(source.Id.Value, out reduction);
        // The cast only runs on the public path, whose source is always a FamilyInstance; override
        // callers skip it.
        if (reduction == null && targetsOverride == null)
            UseConnectedDuctAxes((FamilyInstance)source, targets, result);
        // Position of the reduction's input port among the targets, or -1 without a reduction.
        int inputIndex = reduction == null ? -1 : targets.FindIndex(p => p.Id == reduction.InputPort);
        if (targets.Count == 0) throw new InvalidOperationException("Reference fitting has no routing connectors: " + source.Id.Value);
        List<Frame> initialPorts = Ports(created).Select(Read).ToList();
        // Every target domain must map onto at least one created port domain, otherwise no
        // assignment could exist; the message lists the distinct domains on both sides.
        if (targets.Any(a => !initialPorts.Any(b => CanMapReferenceDomain(source, a.Domain, b.Domain))))
            throw new InvalidOperationException($"Unsupported reference-to-VELVEREN connector domain mapping for reference {source.Id.Value}: {string.Join(",", targets.Select(p => p.Domain).Distinct())} -> {string.Join(",", initialPorts.Select(p => p.Domain).Distinct())}.");
        // Allowed Ref values for this product: RefValue, or ModulName when RefValue is blank,
        // trimmed and compared without case. An empty set turns off the Ref filter for
        // non-reduction fittings.
        HashSet<string> allowedRefs = new(PluginDataStore.DockablePaneModulCodes.Where(m => m.ProductId == productId).Select(m => string.IsNullOrWhiteSpace(m.RefValue) ? m.ModulName : m.RefValue).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
        // The width/height swap is only tried when both section parameters are writable doubles.
        var (directionParameter, sizeParameter) = SectionParams(created);
        Parameter dir = directionParameter == null ? null : created.Get(directionParameter.Value);
        Parameter size = sizeParameter == null ? null : created.Get(sizeParameter.Value);
        bool writable = dir != null && size != null;
        // The original width and height are captured once; SetState writes them back exchanged
        // when swap is 1.
        double originalDirection = dir?.AsDouble() ?? 0.0;
        double originalSize = size?.AsDouble() ?? 0.0;
        // Only writable integer toggles take part; bit i of the mask flips switch i, so n switches
        // give 2^n states.
        BusbarParameter[] switches = new[] { BusbarParameter.NeutralInside, BusbarParameter.ElectricCurrentDirection, BusbarParameter.ElbowCurrentDirection }
            .Where(p => { Parameter q = created.Get(p); return q != null && !q.IsReadOnly && q.StorageType == StorageType.Integer; }).ToArray();
        // Initial toggle values are kept so each mask is applied relative to them and not to the
        // previous trial.
        int[] initialStates = switches.Select(p => created.Get(p).AsInteger()).ToArray();
        // Lowest score found so far; every candidate state and rotation competes against it.
        double best = double.PositiveInfinity;
        Transform bestT = null;
        int bestMask = 0, bestSwap = 0;
        int? bestTerminalPort = null;
        string lastAngleProblem = null;
        bool sawFittableOffset = false;
        (int Index, HashSet<long> Protected)? sideOptions = null;
        XYZ bestShift = null;

        // Up to 2 × 2³ = 16 states are visited, each in its own sub-transaction.
        for (int swap = 0; swap <= (writable ? 1 : 0); swap++)
        for (int mask = 0; mask < (1 << switches.Length); mask++)
        {
            // The sub-transaction is never committed: the finally block rolls back every trial,
            // and the winner is applied again after the loops.
            using var st = new SubTransaction(doc);
            st.Start();
            string state = $"swap={swap} mask={mask}";
            int fittingAttemptsInState = 0;
            double bestGapInState = double.PositiveInfinity;
            try
            {
                SetState(created, switches, initialStates, mask, swap, originalDirection, originalSize);
                doc.Regenerate();
                // The Ref is read after regeneration so it reflects the state just set.
                string actualRef = created.Get(BusbarParameter.Ref)?.AsString()?.Trim();
                state += " Ref='" + actualRef + "'";
                // With a reduction, a state is rejected when its Ref is blank or contains "Not
                // Found". Otherwise it is rejected only when an allowed set exists and does not
                // contain the Ref.
                if (reduction != null ? (string.IsNullOrWhiteSpace(actualRef) || actualRef.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0) : (allowedRefs.Count > 0 && !allowedRefs.Contains(actualRef ?? ""))) continue;

                string angleProblem;
                // A failed angle fit does not reject the state; it only records the reason for the
                // final error message.
                if (!FitAngle(doc, created, targets, out angleProblem)) lastAngleProblem = angleProblem;
                string offsetProblem;
                bool offsetOut;
                double shortfall;
                // offsetOut records that some state needed an H above its maximum, which later
                // selects OffsetOutOfRangeException.
                bool offsetOk = FitOffset(doc, created, targets, actualRef, out offsetProblem, out offsetOut, out shortfall);
                sawFittableOffset |= offsetOut;
                if (!offsetOk) lastAngleProblem = offsetProblem;
                // Below the module's minimum offset, one side of the route is shifted by the shortfall.
                List<Frame> stateTargets = targets;
                XYZ shiftVector = null;
                // A positive shortfall only comes back when FitOffset clamped H to its minimum
                // with exactly two targets.
                if (shortfall > 0)
                {
                    // The side to move is chosen once with ??= and reused by later states.
                    sideOptions ??= ChooseShiftSide(source, targets, result);
                    if (sideOptions.Value.Index < 0)
                    {
                        lastAngleProblem = offsetProblem + "; neither side of the route can move (unselected neighbor, reduction or closed loop)";
                        continue;
                    }
                    // ShiftAway reads targets[1 - index], which is valid because a shortfall
                    // implies exactly two targets.
                    shiftVector = ShiftAway(stateTargets, sideOptions.Value.Index) * shortfall;
                    // A copied list with a new Frame for the moved port keeps the shared targets
                    // unchanged for the other states and for the final angle and offset fit.
                    stateTargets = targets.Select(t => t).ToList();
                    Frame moved = targets[sideOptions.Value.Index];
                    stateTargets[sideOptions.Value.Index] = new Frame { Id = moved.Id, Area = moved.Area, Point = moved.Point + shiftVector, Normal = moved.Normal, Major = moved.Major, Domain = moved.Domain, Shape = moved.Shape, Square = moved.Square };
                }
                // Ports are read after the toggles, angle and offset of this state have taken
                // effect.
                List<Frame> ports = Ports(created).Select(Read).ToList();
                // Terminal case: no reduction, a single target, a two-port module and an allowed
                // Ref; here fewer targets than ports is accepted.
                bool isFamilyTerminalPort = reduction == null && stateTargets.Count == 1 && ports.Count == 2 && allowedRefs.Contains(actualRef ?? "");
                // The terminal port is taken as given by the route end when the family name and
                // Ref match these texts or a required port is supplied.
                bool portFromRouteEnd = isFamilyTerminalPort && (((ElementType)created.Symbol).FamilyName.IndexOf("P10_P11", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (string.Equals(actualRef, "P10", StringComparison.OrdinalIgnoreCase) || string.Equals(actualRef, "P11", StringComparison.OrdinalIgnoreCase)) || requiredPort != null);
                // Otherwise a non-square target can still be matched when exactly one module port
                // is non-square, which then takes it.
                bool collapsedFitsTarget = isFamilyTerminalPort && !portFromRouteEnd && !stateTargets[0].Square &&
                    ports.Count(p => !p.Square) == 1;
                bool terminalMatch = portFromRouteEnd || collapsedFitsTarget;
                // Outside the terminal case, the numbers of targets and module ports must be
                // equal.
                if (ports.Count != stateTargets.Count && !terminalMatch) continue;
                // The largest-area port is the module's input; on ties FindIndex returns the
                // first.
                int inputPortIndex = reduction == null ? -1 :
                    ports.FindIndex(p => p.Area == ports.Max(c => c.Area));
                // With a reduction, equal areas on the first two ports leave the input port
                // undetermined, so the state is skipped.
                if (reduction != null && Math.Abs(ports[0].Area - ports[1].Area) < 1e-8) continue;
                Transform current = created.GetTransform();
                // Candidate rotations: identity, plus for each module port and each sign of the
                // target major the rotation taking that port's frame onto target 0's frame. Three
                // ports give 1 + 3 × 2 = 7 candidates.
                List<Transform> orientations = new() { Transform.Identity };
                foreach (Frame open in ports)
                    foreach (int major in new[] { 1, -1 })
                        orientations.Add(Basis(stateTargets[0].Normal, stateTargets[0].Major * major)
                            .Multiply(Basis(open.Normal, open.Major).Inverse));
                foreach (Transform rotation in orientations)
                {
                    // Cost matrix of targets by ports; PositiveInfinity marks a pair that may not
                    // be assigned.
                    double[,] cost = new double[stateTargets.Count, ports.Count];
                    for (int ti = 0; ti < stateTargets.Count; ti++)
                        for (int pi = 0; pi < ports.Count; pi++)
                        {
                            Frame target = stateTargets[ti];
                            Frame open = ports[pi];
                            XYZ n = rotation.OfVector(open.Normal);
                            XYZ major = rotation.OfVector(open.Major);
                            // Port points are rotated about the instance origin, the same pivot
                            // used when the winning transform is built.
                            XYZ afterRotation = current.Origin + rotation.OfVector(open.Point - current.Origin);
                            // A pair is compatible when domains map, shapes agree, the collapsed
                            // case does not put a square port on a non-square target, normals
                            // agree within AxisTolerance, and rectangular non-square majors are
                            // parallel or anti-parallel.
                            bool compatible = CanMapReferenceDomain(source, target.Domain, open.Domain) && target.Shape == open.Shape &&
                                (!collapsedFitsTarget || target.Square || !open.Square) &&
                                target.Normal.DotProduct(n) >= AxisTolerance &&
                                (target.Shape != ConnectorProfileType.Rectangular || target.Square ||
                                 Math.Abs(target.Major.DotProduct(major)) >= AxisTolerance);
                            // With a reduction, the input target must pair with the input port and
                            // every other target with a non-input port.
                            if (reduction != null) compatible = compatible && (ti == inputIndex) == (pi == inputPortIndex);
                            // A required port may only take target 0.
                            if (requiredPort != null && ti == 0) compatible = compatible && open.Id == requiredPort.Value;
                            XYZ delta = afterRotation - target.Point;
                            // The cost is the distance before translation, so the assignment
                            // prefers ports already near their targets under this rotation.
                            cost[ti, pi] = compatible ? delta.GetLength() : double.PositiveInfinity;
                        }
                    int[] assignment;
                    // The solver returns the port index for each target; an
                    // InvalidOperationException means no finite assignment, and that rotation is
                    // dropped.
                    try { assignment = RoutePortAssignment.Solve(cost, 1e-7, terminalMatch); }
                    catch (InvalidOperationException) { continue; }
                    fittingAttemptsInState++;
                    var points = ports.Select(p => current.Origin + rotation.OfVector(p.Point - current.Origin)).ToList();
                    // Without a reduction, the translation is the least-squares fit of all port
                    // lines; with one, the input port is moved exactly onto the input target.
                    XYZ offset = reduction == null ? LineOffset(stateTargets, points, assignment) : stateTargets[inputIndex].Point - points[assignment[inputIndex]];
                    // Distance of a translated port from its target line is |(p - t) × n| with
                    // unit n; with a reduction only the input port counts.
                    double currentGap = Enumerable.Range(0, stateTargets.Count).Where(i => reduction == null || i == inputIndex).Max(i => (points[assignment[i]] + offset - stateTargets[i].Point).CrossProduct(stateTargets[i].Normal).GetLength());
                    if (currentGap < bestGapInState) bestGapInState = currentGap;
                    // Any port more than 1/3048 off its target line rejects this rotation.
                    if (Enumerable.Range(0, stateTargets.Count).Any(i => (reduction == null || i == inputIndex) &&
                        (points[assignment[i]] + offset - stateTargets[i].Point).CrossProduct(stateTargets[i].Normal).GetLength() > 1.0 / 3048.0)) continue;
                    // Score: summed distance from each translated port to its target point, plus a
                    // tiny term for the translation length.
                    double movement = Enumerable.Range(0, stateTargets.Count).Sum(i => (points[assignment[i]] + offset).DistanceTo(stateTargets[i].Point)) + offset.GetLength() * 1e-6;
                    // Tie-breakers: fewer flipped toggles or swap first, then rotations nearer
                    // identity, since 3 minus the trace is 0 for identity and 4 for a half turn.
                    movement += (swap + mask) * 1e-8 + (3 - rotation.BasisX.X - rotation.BasisY.Y - rotation.BasisZ.Z) * 1e-9;
                    // A shifted state costs at least 1000 more, so any fit without moving
                    // neighbors wins; among shifted fits, the smaller shift wins.
                    if (shiftVector != null) movement += 1000.0 * (1.0 + shiftVector.GetLength());
                    if (movement < best)
                    {
                        best = movement;
                        bestMask = mask;
                        bestSwap = swap;
                        bestShift = shiftVector;
                        bestTerminalPort = terminalMatch ? ports[assignment[0]].Id : (int?)null;
                        // Rotation is applied to the current transform and the origin replaced by
                        // the translated one, matching how the port points were moved above.
                        bestT = rotation.Multiply(current);
                        bestT.Origin = current.Origin + offset;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (Exception)
            {
                continue;
            }
            finally
            {
                // Still started here in every case, because nothing commits the trial.
                if (st.GetStatus() == TransactionStatus.Started) st.RollBack();
            }
        }
        if (bestT == null)
        {
            string cause = lastAngleProblem == null ? "" : " The module cannot match this reference: " + lastAngleProblem + ".";
            string message = "No catalog Ref/rotation preserves all port directions and rectangular section axes for reference " + source.Id.Value + ", VELVEREN " + ((ElementType)created.Symbol).FamilyName + "." + cause;
            // The out-of-range exception is used only on the ordinary path, when some state needed
            // H above its maximum.
            if (sawFittableOffset && targetsOverride == null)
                throw new OffsetOutOfRangeException(message);
            throw new InvalidOperationException(message);
        }
        // Apply the winning state; every trial above was rolled back.
        SetState(created, switches, initialStates, bestMask, bestSwap, originalDirection, originalSize);
        // Regenerate so the angle and offset fits below measure the ports of the chosen state.
        doc.Regenerate();
        // Elbow angle parameter D_RotationAngle: if the module's turn point can be opened to the reference turn angle, do so.
        string angleNote;
        // The rollback undid the trial angle fit, so it is repeated. A warning is added only when
        // a parameter was actually changed, which is signalled by a true result with a note.
        if (FitAngle(doc, created, targets, out angleNote) && angleNote != null)
            result.Warnings.Add("Reference " + source.Id.Value + ": " + ((ElementType)created.Symbol).FamilyName + " — " + angleNote + " (non-standard elbow angle, check with the catalog).");
        // The offset H is fitted after the angle.
        string actualRefAfter = created.Get(BusbarParameter.Ref)?.AsString()?.Trim();
        string offsetNote;
        double shortfallAfter;
        // The offset is fitted again for the same reason; its shortfall is ignored because the
        // chosen shift is already held in bestShift.
        if (FitOffset(doc, created, targets, actualRefAfter, out offsetNote, out _, out shortfallAfter))
            doc.Regenerate();
        // The transform was found with the fitted parameters in place, so it is applied only after
        // they are restored.
        ConvertToVelverenRouteManager.AlignInstanceTransform(doc, created, bestT);
        doc.Regenerate();
        if (bestShift != null)
        {
            // The protected ids and the shift vector are recorded for this reference together with
            // a warning giving the reference gap and the move.
            result.BranchShifts.Add((source.Id.Value, sideOptions.Value.Protected, bestShift));
            result.Warnings.Add("Reference " + source.Id.Value + ": its offset (" + ConvertVelverenLog.Mm(PortLineGap(targets[0], targets[1])) + " mm) is below the " + ((ElementType)created.Symbol).FamilyName + " minimum, so the module uses its minimum and " + sideOptions.Value.Protected.Count + " selected element(s) on one side " +
                "were moved " + ConvertVelverenLog.Mm(bestShift.GetLength()) + " mm. Check the new position.");
        }
        if (bestTerminalPort != null && targetsOverride == null)
        {
            List<Connector> portsAfter = Ports(created);
            Connector chosenPort = portsAfter.Single(c => c.Id == bestTerminalPort.Value);
            // Single requires the reference to have exactly one routing connector in the terminal
            // case.
            Connector openAppPort = Ports(source).Single();
            // The chosen port is checked again after placement: a two-port module, nothing
            // connected, a mappable domain, the same shape, the same facing and a preserved
            // section direction.
            if (portsAfter.Count != 2 || portsAfter.Any(c => c.IsConnected) ||
                !CanMapReferenceDomain(source, openAppPort.Domain, chosenPort.Domain) ||
                openAppPort.Shape != chosenPort.Shape ||
                openAppPort.CoordinateSystem.BasisZ.Normalize().DotProduct(chosenPort.CoordinateSystem.BasisZ.Normalize()) < AxisTolerance ||
                !PreservesSectionDirection(openAppPort, chosenPort))
            {
                throw new InvalidOperationException("Terminal module port validation failed for reference " + source.Id.Value);
            }
            // Stores the chosen module port per reference id in the result.
            result.TerminalRoutingPorts[source.Id.Value] = chosenPort.Id;
        }
    }

    private static void UseConnectedDuctAxes(FamilyInstance source, List<Frame> targets, ConversionResult result)
    {
        // A port connected to a reference duct takes that duct's end point and axis.
        foreach (Connector port in Ports(source))
        {
            // Only End connectors of other elements that are actually connected count as
            // neighbors.
            List<Connector> neighbors = port.AllRefs.Cast<Connector>()
                .Where(c => c.Owner.Id != source.Id && c.ConnectorType == ConnectorType.End && port.IsConnectedTo(c)).ToList();
            if (neighbors.Count == 0) continue;
            // More than one connected neighbor makes the port line ambiguous, so it throws.
            if (neighbors.Count != 1) throw new InvalidOperationException($"Reference {source.Id} port {port.Id} has ambiguous connected neighbors.");
            Connector neighbor = neighbors[0];
            // Only ducts listed as references and located by a straight line can supply an axis.
            if (!result.DuctReferenceIds.Contains(neighbor.Owner.Id.Value) || !(neighbor.Owner is MEPCurve curve) ||
                !(curve.Location is LocationCurve location) || !(location.Curve is Line line)) continue;
            // The duct must share the domain and section, face the port within AxisTolerance, and
            // run along the neighbor's normal. Otherwise a three-port fitting throws and other
            // fittings keep their own frame.
            if (port.Domain != neighbor.Domain || !SectionsMate(port, neighbor) ||
                port.CoordinateSystem.BasisZ.Normalize().DotProduct(neighbor.CoordinateSystem.BasisZ.Normalize()) > -AxisTolerance ||
                Math.Abs(line.Direction.Normalize().DotProduct(neighbor.CoordinateSystem.BasisZ.Normalize())) < AxisTolerance)
            {
                if (targets.Count == 3) throw new InvalidOperationException($"Reference {source.Id} port {port.Id}: connected duct direction/section is incompatible.");
                continue;
            }
            Frame target = targets.Single(p => p.Id == port.Id);
            // The target moves to the duct's connector point, and its normal takes the duct
            // direction, signed to keep the port's own facing.
            target.Point = neighbor.Origin;
            XYZ axis = line.Direction.Normalize();
            target.Normal = axis.DotProduct(target.Normal) < 0 ? axis.Negate() : axis;
            // The major axis is projected into the plane of the new normal. For example, (1, 0,
            // 0.02) against normal (0, 0, 1) becomes (1, 0, 0); a zero projection keeps the old
            // major.
            XYZ major = target.Major - target.Normal * target.Major.DotProduct(target.Normal);
            if (major.GetLength() > 1e-9) target.Major = major.Normalize();
        }
    }

    /// <summary>
    /// Transform at the zero origin with X = x, Z = z and Y = z × x. Callers pass unit vectors that
    /// are perpendicular, so the result is a rotation.
    /// </summary>
    private static Transform Basis(XYZ z, XYZ x)
    {
        Transform t = Transform.Identity;
        t.BasisX = x;
        t.BasisY = z.CrossProduct(x).Normalize();
        t.BasisZ = z;
        return t;
    }

    /// <summary>
    /// Least-squares translation t minimising the squared perpendicular distances of each port from
    /// its target line. Each target adds the projector P = I - nnᵀ: tx, ty and tz are the columns
    /// of ΣP, and b = ΣP·delta.
    /// </summary>
    private static XYZ LineOffset(List<Frame> targets, List<XYZ> points, int[] assignment)
    {
        // Fit the reference/VELVEREN port lines, never the connector sections.
        XYZ b = XYZ.Zero, tx = XYZ.Zero, ty = XYZ.Zero, tz = XYZ.Zero;
        for (int i = 0; i < targets.Count; i++)
        {
            XYZ n = targets[i].Normal;
            XYZ delta = targets[i].Point - points[assignment[i]];
            b += delta - n * delta.DotProduct(n);
            tx += XYZ.BasisX - n * n.X;
            ty += XYZ.BasisY - n * n.Y;
            tz += XYZ.BasisZ - n * n.Z;
        }
        // With all normals parallel, ΣP is singular along the shared axis, so the average
        // perpendicular correction is returned and nothing moves along the axis.
        if (targets.All(p => Math.Abs(p.Normal.DotProduct(targets[0].Normal)) >= AxisTolerance))
            return b / targets.Count;
        // The determinant of ΣP is the triple product of its columns; a near-zero value means the
        // lines fix no unique translation.
        double determinant = tx.DotProduct(ty.CrossProduct(tz));
        if (Math.Abs(determinant) < 1e-12) throw new InvalidOperationException("Reference port lines do not determine a stable fitting translation.");
        // Cramer's rule written with cross products; this works because ΣP is symmetric, so its
        // columns are also its rows.
        return new XYZ(b.DotProduct(ty.CrossProduct(tz)), b.DotProduct(tz.CrossProduct(tx)), b.DotProduct(tx.CrossProduct(ty))) / determinant;
    }

    /// <summary>
    /// The first pair of writable double parameters wins (DWidth/DHeight before
    /// BusductWidth/BusductHeight); neither pair gives (null, null).
    /// </summary>
    private static (BusbarParameter? Direction, BusbarParameter? Size) SectionParams(FamilyInstance instance)
    {
        bool Writable(BusbarParameter p) { var q = instance.Get(p); return q != null && !q.IsReadOnly && q.StorageType == StorageType.Double; }
        if (Writable(BusbarParameter.DWidth) && Writable(BusbarParameter.DHeight)) return (BusbarParameter.DWidth, BusbarParameter.DHeight);
        if (Writable(BusbarParameter.BusductWidth) && Writable(BusbarParameter.BusductHeight)) return (BusbarParameter.BusductWidth, BusbarParameter.BusductHeight);
        return (null, null);
    }

    /// <summary>
    /// Sets the elbow angle parameter so the angle between the module's two ports matches the reference.
    /// </summary>
    private static bool FitAngle(Document doc, FamilyInstance instance, List<Frame> targets, out string note)
    {
        // Angle between port normals, with the dot product clamped so rounding just past ±1 cannot
        // make Acos return NaN.
        double Between(Frame a, Frame b) => Math.Acos(Math.Max(-1.0, Math.Min(1.0, a.Normal.DotProduct(b.Normal))));
        note = null;
        // Only two-port fits have an elbow angle; everything else counts as fitted.
        if (targets.Count != 2) return true;
        Parameter angleParam = instance.LookupParameter("D_RotationAngle") ?? SharedParameterAliases.Lookup(instance, "D_RotationAngle");
        if (angleParam == null || angleParam.IsReadOnly || angleParam.StorageType != StorageType.Double) return true;
        double refAngle = Between(targets[0], targets[1]);
        // Within 0.05° of 180°.
        if (Math.PI - refAngle <= Math.PI / 3600.0) return true; // straight-through: the module angle is irrelevant
        double original = angleParam.AsDouble();
        double Current()
        {
            var p = Ports(instance).Select(Read).ToList();
            return p.Count == 2 ? Between(p[0], p[1]) : double.NaN;
        }
        string Restore(string reason)
        {
            try { angleParam.Set(original); doc.Regenerate(); } catch { }
            return reason;
        }
        double value = original;
        double cur = Current();
        // Already within AxisTolerance (about 0.81°), or not measurable: nothing to change.
        if (double.IsNaN(cur) || Math.Cos(Math.Abs(cur - refAngle)) >= AxisTolerance) return true;
        // The first probe assumes the parameter and the measured port angle change one to one.
        double step = refAngle - cur;
        double probe = value + step;
        bool scanning = false;
        // At most six probes: the first step, a single try in the opposite direction if it does
        // not help, then secant steps.
        for (int i = 0; i < 6; i++)
        {
            // Probes outside 5° to 175° are not written.
            bool inRange = probe >= Math.PI / 36.0 && probe <= Math.PI - Math.PI / 36.0;
            double measured = double.NaN;
            if (inRange)
                try { angleParam.Set(probe); doc.Regenerate(); measured = Current(); }
                catch (Exception ex)
                {
                    // A failed write before scanning counts as out of range and turns the search
                    // around; a failure while scanning restores the original and fails.
                    if (scanning)
                    {
                        note = Restore("elbow angle " + (probe / (Math.PI / 180.0)).ToString("0.##") + "° could not be applied: " + ex.Message);
                        return false;
                    }
                    inRange = false;
                }
            // Success needs the measured angle within 0.05° of the reference.
            if (inRange && Math.Abs(measured - refAngle) <= Math.PI / 3600.0)
            {
                note = "elbow angle parameter set to " + (probe / (Math.PI / 180.0)).ToString("0.##") + "° (angle between ports " + (refAngle / (Math.PI / 180.0)).ToString("0.##") + "°)";
                return true;
            }
            // A first probe that is out of range, unmeasurable or not better by at least 0.05°
            // sends the search once to the other side of the original value.
            if (!scanning && (!inRange || double.IsNaN(measured) || Math.Abs(measured - refAngle) >= Math.Abs(cur - refAngle) - Math.PI / 3600.0))
            {
                scanning = true;
                probe = value - step;
                continue;
            }
            if (!inRange || double.IsNaN(measured)) break;
            // Secant slope from the last accepted point. Example: value 90°, cur 90°, reference
            // 60°: probe 60° measures 70°, the slope is (70-90)/(60-90) ≈ 0.667, and the next
            // probe is 60 + (60-70)/0.667 = 45°.
            double derivative = (measured - cur) / (probe - value);
            // Stops when the slope is unusable or nearly flat, because the next step would
            // explode.
            if (double.IsNaN(derivative) || double.IsInfinity(derivative) || Math.Abs(derivative) < 1e-3) break;
            value = probe;
            cur = measured;
            probe += (refAngle - measured) / derivative;
        }
        // Never leave an untargeted angle change hidden in the converted module.
        note = Restore("could not fit the elbow angle to " + (refAngle / (Math.PI / 180.0)).ToString("0.##") + "° between ports (last " + (cur / (Math.PI / 180.0)).ToString("0.##") + "°)");
        return false;
    }

    /// <summary>
    /// Picks the port whose movable branch is smallest; returns index -1 when no side can be moved.
    /// </summary>
    private static (int Index, HashSet<long> Protected) ChooseShiftSide(Element source, List<Frame> targets, ConversionResult result)
    {
        // Each port is offered to the connection verifier; ports whose branch it can shift come
        // back with the ids to move, and the smallest such set wins.
        var options = Enumerable.Range(0, targets.Count)
            .Select(i => (Index: i, Protected: result.ConnectionVerifier?.ShiftableBranch(source.Id.Value, targets[i].Id)))
            .Where(c => c.Protected != null).OrderBy(c => c.Protected.Count).ToList();
        if (options.Count != 0) return options[0];
        return (-1, null);
    }

    /// <summary>
    /// Unit direction that moves targets[index] away from the other port. Parallel normals use the
    /// part of the offset across the other axis; crossing normals use their common perpendicular,
    /// signed toward this port.
    /// </summary>
    private static XYZ ShiftAway(List<Frame> targets, int index)
    {
        Frame a = targets[index];
        Frame other = targets[1 - index];
        XYZ delta = a.Point - other.Point;
        XYZ crossing = other.Normal.CrossProduct(a.Normal);
        XYZ shiftDirection = crossing.GetLength() < ParallelSine
            ? delta - other.Normal * delta.DotProduct(other.Normal)
            : crossing.Normalize() * Math.Sign(delta.DotProduct(crossing));
        if (shiftDirection.GetLength() < 1e-9)
            throw new InvalidOperationException("The reference ports have no offset direction to widen.");
        return shiftDirection.Normalize();
    }

    /// <summary>
    /// Distance between the two port lines. Parallel lines use the perpendicular part of delta;
    /// otherwise delta is projected on the unit common normal. Example: origin with normal X
    /// against (0, 0, 0.5) with normal Y gives 0.5.
    /// </summary>
    private static double PortLineGap(Frame a, Frame b)
    {
        XYZ delta = b.Point - a.Point;
        XYZ crossing = a.Normal.CrossProduct(b.Normal);
        if (crossing.GetLength() < ParallelSine)
            return (delta - a.Normal * delta.DotProduct(a.Normal)).GetLength();
        return Math.Abs(delta.DotProduct(crossing.Normalize()));
    }

    private static bool FitOffset(Document doc, FamilyInstance instance, List<Frame> targets, string actualRef, out string note, out bool outOfRange, out double shortfall)
    {
        note = null;
        outOfRange = false;
        shortfall = 0.0;
        // Only two-port modules whose Ref is listed in OffsetRefs are fitted; the rest pass
        // unchanged.
        if (targets.Count != 2 || !OffsetRefs.Contains(actualRef ?? "")) return true;
        Parameter special = instance.LookupParameter("Special edition H");
        Parameter custom = instance.LookupParameter("H custom");
        int originalSpecial = 0;
        double originalCustom = 0.0;
        double Gap()
        {
            var p = Ports(instance).Select(Read).ToList();
            return p.Count != 2 ? double.NaN : PortLineGap(p[0], p[1]);
        }
        string Restore(string reason)
        {
            // Writes back the saved switch and custom value; errors while restoring are swallowed
            // so the reason is still returned.
            try { special.Set(originalSpecial); custom.Set(originalCustom); doc.Regenerate(); } catch { }
            return reason;
        }
        Parameter normal = instance.LookupParameter("H");
        // All three parameters must exist and the two written ones must be writable; otherwise the
        // module is accepted as it is.
        if (special == null || custom == null || normal == null || special.IsReadOnly || custom.IsReadOnly) return true;
        double requiredGap = PortLineGap(targets[0], targets[1]);
        // Probing starts from H, while changes are written to H custom with Special edition H set
        // to 1.
        double value = normal.AsDouble();
        double gap = Gap();
        if (double.IsNaN(gap) || Math.Abs(gap - requiredGap) <= 1.0 / 3048.0) return true;
        // A missing H min or H max means no bound on that side.
        double minValue = instance.LookupParameter("H min")?.AsDouble() ?? 0.0;
        double maxValue = instance.LookupParameter("H max")?.AsDouble() ?? double.MaxValue;
        // Originals are saved only after the early returns, before the first write that Restore
        // may undo.
        originalSpecial = special.AsInteger();
        originalCustom = custom.AsDouble();
        // The first probe assumes the gap follows H one to one. Example: H 300, gap 280, required
        // 250 gives probe 270.
        double probe = value + (requiredGap - gap);
        double measuredGap = gap;
        for (int i = 0; i < 3; i++)
        {
            // A probe more than 0.5/304.8 below the minimum clamps H to the minimum. The remaining
            // excess gap becomes the shortfall and the result is true, so the caller shifts one
            // side; if the minimum does not exceed the required gap, the fit fails.
            if (probe < minValue - 0.5 / 304.8)
            {
                try { special.Set(1); custom.Set(minValue); doc.Regenerate(); }
                catch (Exception ex) { note = Restore("offset H " + ConvertVelverenLog.Mm(minValue) + "mm could not be applied: " + ex.Message); return false; }
                double atMin = Gap();
                if (double.IsNaN(atMin) || atMin <= requiredGap + 1.0 / 3048.0) { note = Restore("could not fit offset H at its minimum " + ConvertVelverenLog.Mm(minValue) + "mm"); return false; }
                shortfall = atMin - requiredGap;
                note = "reference port-line gap " + ConvertVelverenLog.Mm(requiredGap) + "mm is below the module minimum; H set to its minimum " + ConvertVelverenLog.Mm(minValue) + "mm, " +
                    "one side of the route has to move " + ConvertVelverenLog.Mm(shortfall) + "mm";
                return true;
            }
            // A probe above the maximum marks outOfRange, restores and fails.
            if (probe > maxValue + 0.5 / 304.8)
            {
                outOfRange = true;
                note = Restore("reference port-line gap " + ConvertVelverenLog.Mm(requiredGap) + "mm needs H=" + ConvertVelverenLog.Mm(probe) + "mm, outside the module range " + ConvertVelverenLog.Mm(minValue) + "-" + ConvertVelverenLog.Mm(maxValue) + "mm");
                return false;
            }
            try { special.Set(1); custom.Set(probe); doc.Regenerate(); }
            catch (Exception ex) { note = Restore("offset H " + ConvertVelverenLog.Mm(probe) + "mm could not be applied: " + ex.Message); return false; }
            // Secant step from the previous probe and gap; the first step compares against the
            // starting H and gap.
            double previousProbe = value, previousMeasured = measuredGap;
            value = probe;
            measuredGap = Gap();
            if (Math.Abs(measuredGap - requiredGap) <= 1.0 / 3048.0)
            {
                note = "offset module H set to " + ConvertVelverenLog.Mm(probe) + "mm (port-line gap " + ConvertVelverenLog.Mm(requiredGap) + "mm, range " + ConvertVelverenLog.Mm(minValue) + "-" + ConvertVelverenLog.Mm(maxValue) + "mm)";
                return true;
            }
            double derivative = (measuredGap - previousMeasured) / (value - previousProbe);
            if (double.IsNaN(derivative) || double.IsInfinity(derivative) || Math.Abs(derivative) < 1e-3) break;
            probe += (requiredGap - measuredGap) / derivative;
        }
        note = Restore("could not fit offset H: port-line gap " + ConvertVelverenLog.Mm(measuredGap) + "mm at H=" + ConvertVelverenLog.Mm(value) + "mm, reference " + ConvertVelverenLog.Mm(requiredGap) + "mm");
        return false;
    }

    /// <summary>
    /// Aligns two elbows that together replace an offset reference: each elbow takes one of the reference's ports, and the two meet across the offset.
    /// </summary>
    internal static (Dictionary<int, (long Owner, int Port)> Ports, Connector RoutingOnFirst, Connector RoutingOnSecond) AlignOffsetSplit(
        Document doc, FamilyInstance source, FamilyInstance first, FamilyInstance second, int elbowProductId, ConversionResult result)
    {
        // Builds a target frame at the given point and axes, taking domain, shape, squareness and
        // area from the given frame.
        Frame PortLine(int id, XYZ point, XYZ normal, XYZ major, Frame like) => new Frame
        {
            Id = id, Point = point, Normal = normal, Major = major,
            Domain = like.Domain, Shape = like.Shape, Square = like.Square, Area = like.Area
        };
        // The elbow port whose normal best matches the given direction; it must agree within
        // AxisTolerance.
        Connector Facing(FamilyInstance elbow, XYZ normal)
        {
            var route = Ports(elbow).OrderByDescending(w => w.CoordinateSystem.BasisZ.Normalize().DotProduct(normal)).First();
            if (route.CoordinateSystem.BasisZ.Normalize().DotProduct(normal) < AxisTolerance)
                throw new InvalidOperationException($"Offset split of {source.Id.Value}: elbow {elbow.Id.Value} has no port facing {ConvertVelverenLog.Dir(normal)}.");
            return route;
        }
        doc.Regenerate();
        var open = Ports(source).Select(Read).ToList();
        if (open.Count != 2) throw new InvalidOperationException($"Offset reference {source.Id.Value} must have two routing ports to be split into elbows.");
        // Connected ducts refine both port frames before the split is computed.
        UseConnectedDuctAxes(source, open, result);
        Frame p0 = open[0], p1 = open[1];
        XYZ p0Out = p0.Normal.Negate();
        XYZ delta = p1.Point - p0.Point;
        XYZ gapAxis, firstPoint;
        double gap;
        // Opposite normals: a straight-through offset. Example: p0 at the origin with p0Out = X
        // and p1 at (2, 0.5, 0) give along 2 and gap 0.5; the turns are placed at (1, 0, 0) and
        // (1, 0.5, 0).
        if (p0.Normal.DotProduct(p1.Normal) <= -AxisTolerance)
        {
            double along = delta.DotProduct(p0Out);
            XYZ lateral = delta - p0Out * along;
            gap = lateral.GetLength();
            if (gap < 1.0 / 304.8 || along <= 0) throw new InvalidOperationException($"Offset reference {source.Id.Value} has no usable offset to split.");
            gapAxis = lateral / gap;
            firstPoint = p0.Point + p0Out * (along / 2.0);
        }
        else if (Math.Abs(p0.Normal.DotProduct(p1.Normal)) < ParallelSine)
        {
            XYZ commonPlane = p0.Normal.CrossProduct(p1.Normal).Normalize();
            double along = delta.DotProduct(commonPlane);
            gap = Math.Abs(along);
            if (gap < 1.0 / 304.8) throw new InvalidOperationException($"Offset reference {source.Id.Value} has no usable offset to split.");
            gapAxis = commonPlane * Math.Sign(along);
            firstPoint = p0.Point + p0.Normal * delta.DotProduct(p0.Normal);
            // Both turns must lie ahead of their own ports; otherwise the elbows would point back
            // past the reference ends.
            if ((firstPoint - p0.Point).DotProduct(p0Out) < 0 || (firstPoint + gapAxis * gap - p1.Point).DotProduct(p1.Normal.Negate()) < 0)
                throw new InvalidOperationException($"Offset reference {source.Id.Value}: its turns lie outside its own ports; it cannot be split into two elbows.");
        }
        else throw new InvalidOperationException($"Reference {source.Id.Value} is neither a straight-through nor a right-angle offset; it cannot be split into two elbows.");
        XYZ secondPoint = firstPoint + gapAxis * gap;
        // Unit vector perpendicular to both the run and the gap direction.
        XYZ gapNormal2 = p0Out.CrossProduct(gapAxis).Normalize();
        XYZ refMajor = p0.Major;
        // Turns the reference major by 90° within the run–gap plane: a component along p0Out
        // becomes gapAxis, one along gapAxis becomes -p0Out, and the perpendicular part stays.
        // This is the section direction carried through the first elbow.
        XYZ modMainDir = (gapAxis * refMajor.DotProduct(p0Out) - p0Out * refMajor.DotProduct(gapAxis) + gapNormal2 * refMajor.DotProduct(gapNormal2)).Normalize();

        // The first elbow takes p0 unchanged and turns into the gap at firstPoint; the reference
        // port ids are reused as target ids.
        AlignFitting(doc, source, first, elbowProductId, result,
            new List<Frame>
            {
                PortLine(p0.Id, p0.Point, p0.Normal, p0.Major, p0),
                PortLine(p1.Id, firstPoint, gapAxis, modMainDir, p0)
            });
        // The second elbow comes out of the gap at secondPoint and ends on p1 unchanged.
        AlignFitting(doc, source, second, elbowProductId, result,
            new List<Frame>
            {
                PortLine(p0.Id, secondPoint, gapAxis.Negate(), modMainDir, p1),
                PortLine(p1.Id, p1.Point, p1.Normal, p1.Major, p1)
            });
        doc.Regenerate();
        // Ports are found by facing after placement, since elbow port ids say nothing about which
        // end is which.
        Connector firstOpen = Facing(first, p0.Normal);
        Connector firstRoute = Facing(first, gapAxis);
        Connector secondOpen = Facing(second, p1.Normal);
        Connector secondRoute = Facing(second, gapAxis.Negate());

        // The two inner ports must lie on one gap line within 1/3048 and be separated along
        // gapAxis by at least minTurn, the larger of 1/120 and the application's short curve
        // tolerance.
        XYZ separation = secondRoute.Origin - firstRoute.Origin;
        double minTurn = Math.Max(1.0 / 120.0, doc.Application.ShortCurveTolerance);
        if (separation.DotProduct(gapAxis) < minTurn || separation.CrossProduct(gapAxis).GetLength() > 1.0 / 3048.0)
            throw new InvalidOperationException($"Offset reference {source.Id.Value} has a {ConvertVelverenLog.Mm(gap)} mm offset: below the offset module's minimum, " +
                $"and two elbows need at least {ConvertVelverenLog.Mm(gap - separation.DotProduct(gapAxis) + minTurn)} mm. No catalog combination fits; adjust the reference route at this point and convert again.");

        // Maps each reference port id to the elbow id and elbow port replacing it, and returns the
        // two inner ports for the caller.
        return (new Dictionary<int, (long Owner, int Port)> { [p0.Id] = (first.Id.Value, firstOpen.Id), [p1.Id] = (second.Id.Value, secondOpen.Id) }, firstRoute, secondRoute);
    }

    /// <summary>Rolls a straight about its first port's axis so the section's major axis follows the desired direction.</summary>
    internal static void RollStraight(Document doc, Element created, XYZ desiredMajor)
    {
        doc.Regenerate();
        Frame open = Read(Ports(created).First());
        // The desired major is projected into the section plane; a square section, or a desired
        // direction along the axis, leaves nothing to roll.
        XYZ targetMajor = desiredMajor - open.Normal * desiredMajor.DotProduct(open.Normal);
        if (open.Square || targetMajor.GetLength() < 1e-9) return;
        targetMajor = targetMajor.Normalize();
        // Flipped into the current major's half-space so the roll stays within ±90°, as in
        // AlignStraight.
        if (open.Major.DotProduct(targetMajor) < 0) targetMajor = targetMajor.Negate();
        double angle = Math.Atan2(open.Normal.DotProduct(open.Major.CrossProduct(targetMajor)), open.Major.DotProduct(targetMajor));
        if (Math.Abs(angle) > 1e-8)
        {
            ElementTransformUtils.RotateElement(doc, created.Id, Line.CreateUnbound(open.Point, open.Normal), angle);
            doc.Regenerate();
        }
    }

    /// <summary>
    /// Exposes Read's major-axis rule to callers outside this class.
    /// </summary>
    internal static XYZ SectionMajor(Connector c) => Read(c).Major;

    /// <summary>
    /// Aligns a module at a route end so one of its ports mates with the route port; returns that module port's id.
    /// </summary>
    internal static int AlignEndModule(Document doc, Connector routePort, FamilyInstance module, int productId, ConversionResult result)
    {
        // The module must match the route port from the other side, so the target reverses the
        // port normal but keeps its point and section.
        Frame open = Read(routePort);
        Element routeElement = routePort.Owner;
        // The module's global port fits the route's mating port, on the opposite facing.
        Frame target = new Frame
        {
            Id = routePort.Id, Area = open.Area, Point = open.Point,
            Normal = open.Normal.Negate(), Major = open.Major,
            Domain = open.Domain, Shape = open.Shape, Square = open.Square
        };
        int? busbarSide = TerminalBusbarPort(module);
        // A single target with an override, so no reduction or duct logic applies; busbarSide,
        // when known, must take that target.
        AlignFitting(doc, routeElement, module, productId, result, new List<Frame> { target }, busbarSide);
        doc.Regenerate();
        // The route port is read again after regeneration so its section is compared in its
        // current state.
        Connector current = Ports(routeElement).Single(c => c.Id == routePort.Id);
        // Candidates face the route port within AxisTolerance and lie on its axis within 1/3048;
        // mating sections come first, then the nearest.
        Connector endPort = Ports(module).Where(c => busbarSide == null || c.Id == busbarSide.Value)
            .Where(c => c.CoordinateSystem.BasisZ.Normalize().DotProduct(open.Normal) <= -AxisTolerance &&
                        (c.Origin - open.Point).CrossProduct(open.Normal).GetLength() <= 1.0 / 3048.0)
            .OrderByDescending(c => SectionsMate(current, c))
            .ThenBy(c => c.Origin.DistanceTo(open.Point))
            .FirstOrDefault() ?? throw new InvalidOperationException($"Route end module {module.Id.Value} has no port on the axis of route end {routeElement.Id.Value}:{routePort.Id}.");
        if (!SectionsMate(current, endPort)) throw new InvalidOperationException($"Route end module {module.Id.Value}: its port section does not match the route end.");
        int portId = endPort.Id;
        // The fit only bounds the distance from the axis, so a final move puts the chosen port
        // exactly on the route point.
        XYZ move = open.Point - endPort.Origin;
        if (move.GetLength() > 1e-9) { ElementTransformUtils.MoveElement(doc, module.Id, move); doc.Regenerate(); }
        // Checked again after the move, because regeneration may change the module's geometry.
        if (Ports(module).Single(c => c.Id == portId).Origin.DistanceTo(open.Point) > 1.0 / 3048.0)
            throw new InvalidOperationException($"Route end module {module.Id.Value} could not be placed on route end {routeElement.Id.Value}:{routePort.Id}.");
        return portId;
    }

    /// <summary>
    /// Returns a required port only for the connection families matched by name below; other
    /// families return null and any port may take the route.
    /// </summary>
    private static int? TerminalBusbarPort(FamilyInstance module)
    {
        string family = module.Symbol.FamilyName;
        bool terminalProduct = family.IndexOf("Panel Connection", StringComparison.OrdinalIgnoreCase) >= 0 ||
            family.IndexOf("Panel_Connection", StringComparison.OrdinalIgnoreCase) >= 0 ||
            family.IndexOf("Transformer Connection", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!terminalProduct) return null;
        var ports = Ports(module);
        // Needs exactly two ports and a point location to compare distances.
        if (ports.Count != 2 || !(module.Location is LocationPoint placement)) return null;
        var frames = ports.Select(Read).ToList();
        // The only non-square port is the busbar side; otherwise the port farther from the insertion point, or the lower id.
        int busSide;
        if (frames.Count(f => !f.Square) == 1) busSide = frames.Single(f => !f.Square).Id;
        else
        {
            // For example, distances 0.9 and 0.2 pick ports[0]; a difference of at most 1/304.8
            // falls back to the lower id.
            double firstDistance = ports[0].Origin.DistanceTo(placement.Point);
            double secondDistance = ports[1].Origin.DistanceTo(placement.Point);
            busSide = Math.Abs(firstDistance - secondDistance) > 1.0 / 304.8 ? (firstDistance > secondDistance ? ports[0] : ports[1]).Id :
                ports.Min(c => c.Id);
        }
        return busSide;
    }

    /// <summary>
    /// Swap exchanges the two section values captured before the loop. Swap 0 writes nothing,
    /// relying on the trial rollback or on the untouched originals.
    /// </summary>
    private static void SetState(FamilyInstance instance, BusbarParameter[] switches, int[] initial,
        int mask, int swap, double w, double h)
    {
        if (swap != 0)
        {
            var (directionParameter, sizeParameter) = SectionParams(instance);
            instance.Get(directionParameter.Value).Set(h);
            instance.Get(sizeParameter.Value).Set(w);
        }
        // Bit i flips switch i; for example, mask 5 (binary 101) flips switches 0 and 2. The 1 -
        // initial form treats each switch as a 0/1 toggle.
        for (int i = 0; i < switches.Length; i++) instance.Get(switches[i]).Set(((mask >> i) & 1) == 0 ? initial[i] : 1 - initial[i]);
    }
}
