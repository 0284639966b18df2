/*
 * Fits created catalog modules (Revit family instances) so that their end connectors reproduce the
 * connectors of a reference element, by setting switch, size, angle and offset parameters and then
 * rotating and moving the instance. Read turns connectors into Frame snapshots. AlignFitting is
 * the core step: it probes every width/height swap and switch combination in a rolled-back
 * SubTransaction, tries a set of candidate rotations for each, assigns module ports to reference
 * ports, fits a translation onto the reference port lines, and keeps the lowest-error state, which
 * it then applies for real. FitAngle and FitOffset tune the elbow angle and the offset height by
 * secant steps. AlignOffsetSplit, AlignEndModule, AlignStraight and RollStraight build on these
 * pieces, and findings go into the shared ConversionResult. Most methods call doc.Regenerate
 * before reading connectors, because connector positions only follow parameter or transform
 * changes after regeneration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Holds no mutable state: data passes only through arguments and the ConversionResult the
    /// callers supply.
    /// </summary>
    internal static class ConvertedRouteOrientation
    {
        // Cosine of the largest port-axis deviation still treated as aligned (about 0.8°).
        private const double AxisTolerance = 0.9999;

        // 0.1 mm, 0.5 mm and 1 mm in feet.
        private const double FeetTolerance = 0.00032808398950131233;
        private const double HalfMillimeter = 0.0016404199475065617;
        private const double Millimeter = 0.0032808398950131233;

        /// <summary>
        /// Only End connectors count as routing ports. Sorting by Id keeps the index order stable
        /// between calls, so targets[0] and targets[1] in FitAngle, FitOffset and the offset split
        /// always name the same reference ports.
        /// </summary>
        internal static List<Connector> Ports(Element element)
        {
            return RevitHelper.GetConnectors(element).Where(c => c.ConnectorType == ConnectorType.End).OrderBy(c => c.Id).ToList();
        }

        internal static bool CanMapReferenceDomain(Element source, Domain reference, Domain replacement)
        {
            // Equal domains always map. A null source cannot throw here, because the category test
            // uses null-conditional access and the type test is simply false.
            if (reference == replacement) return true;

            // Cable tray references (cable tray / conduit domain) are matched
            // by module connectors of the HVAC domain.
            return (source is Autodesk.Revit.DB.Electrical.CableTray ||
                    source?.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_CableTrayFitting) &&
                reference == Domain.DomainCableTrayConduit && replacement == Domain.DomainHvac;
        }

        /// <summary>
        /// Mutable snapshot of one connector's geometry. It is mutable so that UseConnectedDuctAxes
        /// can overwrite Point, Normal and Major in place. AlignFitting builds a new Frame when it
        /// shifts a port, so the shared targets list is never changed by a probe.
        /// </summary>
        private sealed class Frame
        {
            internal int Id;
            /// <summary>
            /// Width times height for rectangular ports and zero otherwise. It is used only to pick
            /// the larger port as the reduction input and to reject equal-area reduction states.
            /// </summary>
            internal double Area;
            internal XYZ Point;
            /// <summary>
            /// Connector BasisZ, i.e. the port's outward axis, normalized.
            /// </summary>
            internal XYZ Normal;
            // Long axis of the cross-section.
            internal XYZ Major;
            internal Domain Domain;
            internal ConnectorProfileType Shape;
            /// <summary>
            /// True when width and height differ by less than 0.1 mm. A square section has no long
            /// axis, so every Major comparison is skipped for it.
            /// </summary>
            internal bool Square;
        }

        private static Frame Read(Connector c)
        {
            // Major takes BasisY when a rectangular section is taller than it is wide, and BasisX
            // otherwise. For example, 200 wide by 400 high gives BasisY, and 400 by 200 gives
            // BasisX; round and other shapes always use BasisX.
            return new Frame
            {
                Id = c.Id, Area = c.Shape == ConnectorProfileType.Rectangular ? c.Width * c.Height : 0,
                Point = c.Origin, Normal = c.CoordinateSystem.BasisZ.Normalize(),
                Major = (c.Shape == ConnectorProfileType.Rectangular && c.Height > c.Width ? c.CoordinateSystem.BasisY : c.CoordinateSystem.BasisX).Normalize(),
                Square = c.Shape == ConnectorProfileType.Rectangular && Math.Abs(c.Width - c.Height) < FeetTolerance,
                Domain = c.Domain, Shape = c.Shape
            };
        }

        /// <summary>
        /// Succeeds for non-rectangular or square references; otherwise the two long axes must be
        /// parallel or antiparallel within AxisTolerance. The created connector's shape is not
        /// checked here.
        /// </summary>
        internal static bool PreservesSectionDirection(Connector source, Connector created)
        {
            Frame reference = Read(source), actual = Read(created);
            return reference.Shape != ConnectorProfileType.Rectangular || reference.Square ||
                   Math.Abs(reference.Major.DotProduct(actual.Major)) >= AxisTolerance;
        }

        /// <summary>
        /// Shapes must be equal. Round radii must agree within 0.1 mm, and shapes other than round
        /// and rectangular never mate.
        /// </summary>
        internal static bool SectionsMate(Connector a, Connector b)
        {
            if (a.Shape != b.Shape) return false;
            if (a.Shape == ConnectorProfileType.Round) return Math.Abs(a.Radius - b.Radius) <= FeetTolerance;
            if (a.Shape != ConnectorProfileType.Rectangular) return false;
            Transform ta = a.CoordinateSystem, tb = b.CoordinateSystem;
            // The rectangular test receives both sizes plus the four dot products between the two
            // connectors' X and Y axes.
            return RoutePortAssignment.RectangularSectionsMatch(
                a.Width, a.Height, b.Width, b.Height,
                ta.BasisX.DotProduct(tb.BasisX), ta.BasisX.DotProduct(tb.BasisY), ta.BasisY.DotProduct(tb.BasisX), ta.BasisY.DotProduct(tb.BasisY),
                FeetTolerance);
        }

        /// <summary>
        /// Rolls a created straight about its port axis so that its long side follows the
        /// reference's first port, then checks the result.
        /// </summary>
        internal static void AlignStraight(Document doc, Element source, Element created)
        {
            // Regenerate first so that connector origins reflect any earlier moves of the created
            // element.
            doc.Regenerate();
            Connector original = Ports(source).FirstOrDefault();
            // Nothing to align when the reference has no port or is not rectangular.
            if (original == null || original.Shape != ConnectorProfileType.Rectangular) return;
            // Uses the created port nearest the reference port, so the roll axis passes through
            // the end that must match.
            Connector created1 = Ports(created).OrderBy(c => c.Origin.DistanceTo(original.Origin)).First();
            Frame reference = Read(original), actual = Read(created1);
            if (reference.Square) return;
            // Taking the sign of the desired axis that lies within 90° of the current one keeps
            // the roll at no more than 90°, since a long axis has no direction.
            XYZ desiredMajor = reference.Major.DotProduct(actual.Major) < 0 ? reference.Major.Negate() : reference.Major;
            // Signed angle about the port normal: atan2(normal·(a×b), a·b). For example, with
            // actual Major X, desired Y and normal Z, the cross product is Z, its dot with the
            // normal is 1 and a·b is 0, giving +π/2.
            double angle = Math.Atan2(actual.Normal.DotProduct(actual.Major.CrossProduct(desiredMajor)), actual.Major.DotProduct(desiredMajor));
            if (Math.Abs(angle) > 1e-8)
            {
                // The unbound axis runs through the port origin along its normal, so the port
                // stays in place while the element rolls.
                ElementTransformUtils.RotateElement(doc, created.Id, Line.CreateUnbound(actual.Point, actual.Normal), angle);
                doc.Regenerate();
            }
            // Connectors are looked up again after the rotation and regeneration rather than
            // reusing the earlier objects.
            created1 = Ports(created).OrderBy(c => c.Origin.DistanceTo(reference.Point)).First();
            if (!PreservesSectionDirection(original, created1))
                throw new InvalidOperationException("Cannot preserve reference straight cross-section direction: " + source.Id.IntegerValue);
        }

        /// <summary>
        /// Entry point for real reference fittings: with no override, targets come from the
        /// reference ports, and the reduction plan, connected duct axes, offset range exception and
        /// terminal port check all apply.
        /// </summary>
        internal static void AlignFitting(Document doc, FamilyInstance source, FamilyInstance created, int productId, ConversionResult result)
        {
            AlignFitting(doc, source, created, productId, result, null);
        }

        /// <summary>
        /// targetsOverride supplies synthetic reference frames (offset split, route end module).
        /// With it, the reduction lookup, connected duct axes, OffsetOutOfRangeException and
        /// terminal port validation are all skipped. requiredPort forces target 0 onto that module
        /// port.
        /// </summary>
        private static void AlignFitting(Document doc, Element source, FamilyInstance created, int productId, ConversionResult result, List<Frame> targetsOverride, int? requiredPort = null)
        {
            doc.Regenerate();
            var targets = (targetsOverride ?? Ports(source).Select(Read).ToList());
            ConvertedRouteReductionPlan.Reduction reduction = null;
            // Reductions are looked up only for real references, keyed by reference element id.
            if (targetsOverride == null)
                result.ReductionPlan?.Reductions.TryGetValue(source.Id.IntegerValue, out reduction);
            if (reduction == null && targetsOverride == null)
                UseConnectedDuctAxes((FamilyInstance)source, targets, result);
            // -1 when there is no reduction. Otherwise it is the index of the reduction's input
            // port among the targets.
            int inputIndex = reduction == null ? -1 : targets.FindIndex(p => p.Id == reduction.InputPort);
            // Checked after UseConnectedDuctAxes, which only changes frames and never adds or
            // removes them.
            if (targets.Count == 0)
                throw new InvalidOperationException("Reference fitting has no routing connectors: " + source.Id.IntegerValue);
            // Every reference port needs a module port of a compatible domain.
            var initialPorts = Ports(created).Select(Read).ToList();
            // On failure, the message lists the distinct domains on both sides.
            if (targets.Any(a => !initialPorts.Any(b => CanMapReferenceDomain(source, a.Domain, b.Domain))))
                throw new InvalidOperationException(string.Format(
                    "Unsupported reference-to-VELVEREN connector domain mapping for reference {0}: {1} -> {2}.",
                    source.Id.IntegerValue,
                    string.Join(",", targets.Select(p => p.Domain).Distinct()),
                    string.Join(",", initialPorts.Select(p => p.Domain).Distinct())));
            // Ref values accepted for this product: the RefValue, or the module
            // name when no RefValue is set.
            HashSet<string> sameModules = new HashSet<string>(
                PluginDataStore.DockablePaneModulCodes.Where(m => m.ProductId == productId).Select(m => string.IsNullOrWhiteSpace(m.RefValue) ? m.ModulName : m.RefValue)
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);

            // The DWidth/DHeight pair is preferred over the Busduct pair. A pair is used only when
            // both parameters are writable doubles.
            var (widthParam, heightParam) = SectionParams(created);
            Parameter bmp = widthParam == null ? null : created.Get(widthParam.Value), hp = heightParam == null ? null : created.Get(heightParam.Value);
            // The width/height swap is probed only when both size parameters exist.
            bool swappable = bmp != null && hp != null;
            // Every probe sets sizes from these originals, so states never build on each other.
            double origW = bmp?.AsDouble() ?? 0, origH = hp?.AsDouble() ?? 0;

            // Writable integer switches among the three parameters. SetState flips each one as 1 -
            // initial, so each is treated as a 0/1 toggle.
            var disc = new[] { BusbarParameter.NeutralInside, BusbarParameter.ElectricCurrentDirection, BusbarParameter.ElbowCurrentDirection }
                .Where(p => { var q = created.Get(p); return q != null && !q.IsReadOnly && q.StorageType == StorageType.Integer; }).ToArray();
            // Captured before any probe, so bit k of a mask always means "flipped from the
            // starting value".
            int[] initial = disc.Select(p => created.Get(p).AsInteger()).ToArray();
            // Starts at infinity, so any finite state becomes the first best.
            double bestError = double.PositiveInfinity;
            Transform best = null;
            int bestMask = 0, bestSwap = 0;
            XYZ bestShift = null;
            int? bestTerminalPort = null;
            // The note from the latest angle or offset failure, appended to the final error so the
            // user sees why no state fit.
            string excuse = null;
            // Set when any state needed an offset height above the module maximum.
            bool anyOffsetOutOfRange = false;
            // The side ChooseShiftSide found for this instance's first state
            // that needed a move, reused for the other states.
            (int Side, HashSet<long> Verified)? shiftSide = null;
            // Probe every width/height swap and switch combination of the
            // family in a SubTransaction that is always rolled back.
            for (int swap = 0; swap <= (swappable ? 1 : 0); swap++)
            for (int mask = 0; mask < 1 << disc.Length; mask++)
            using (SubTransaction sub = new SubTransaction(doc))
            {
                // There are (1 or 2) × 2^switches states: at most 2 × 8 = 16.
                sub.Start();
                try
                {
                    // Applies the state before regeneration so that Ref and the connector geometry
                    // below reflect it.
                    SetState(created, disc, initial, mask, swap, origW, origH);
                    doc.Regenerate();
                    // Ref is read after regeneration, so the value matches the probed state.
                    string ref1 = created.Get(BusbarParameter.Ref)?.AsString()?.Trim();
                    if (reduction != null)
                    {
                        // For a reduction, any existing Ref other than a "Not Found" value is
                        // accepted.
                        if (string.IsNullOrWhiteSpace(ref1) || ref1.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;
                    }
                    else
                    {
                        // Otherwise Ref must be one of the product's accepted values. An empty
                        // accepted set lets every Ref through.
                        if (sameModules.Count > 0 && !sameModules.Contains(ref1 ?? "")) continue;
                    }
                    string angleNote;
                    // The fit happens inside the SubTransaction, so it is rolled back with the
                    // state and repeated after the loop.
                    bool angleOk = FitAngle(doc, created, targets, out angleNote);
                    if (!angleOk) excuse = angleNote;
                    string offsetNote;
                    bool offsetOutOfRange;
                    double shortfall;
                    // shortfall > 0 means that even the module's minimum H leaves the port lines
                    // farther apart than the reference.
                    bool offsetOk = FitOffset(doc, created, targets, ref1, out offsetNote, out offsetOutOfRange, out shortfall);
                    anyOffsetOutOfRange |= offsetOutOfRange;
                    if (!offsetOk) excuse = offsetNote;
                    // Aliases targets unless a shift is needed; the shifted case builds a separate
                    // list below.
                    var stateTargets = targets;
                    var shift = (XYZ)null;
                    if (shortfall > 0)
                    {
                        // Computed once per call and reused by later states.
                        if (shiftSide == null)
                            shiftSide = ChooseShiftSide(source, targets, result);
                        if (shiftSide.Value.Side < 0)
                        {
                            excuse = offsetNote + "; neither side of the route can move (unselected neighbor, reduction or closed loop)";
                            continue;
                        }
                        // The shortfall is applied along the away direction. For example, a
                        // reference gap of 80 mm against a module minimum that gives 100 mm yields
                        // a shortfall of 20 mm, so the moving port's point moves 20 mm farther
                        // from the other port.
                        shift = ShiftAway(stateTargets, shiftSide.Value.Side) * shortfall;
                        // The list is copied and the frame replaced, so targets, which the other
                        // states and the final FitAngle/FitOffset reuse, stays unshifted.
                        stateTargets = targets.Select(t => t).ToList();
                        var moved = targets[shiftSide.Value.Side];
                        stateTargets[shiftSide.Value.Side] = new Frame { Id = moved.Id, Area = moved.Area, Point = moved.Point + shift, Normal = moved.Normal, Major = moved.Major, Domain = moved.Domain, Shape = moved.Shape, Square = moved.Square };
                    }
                    var ports = Ports(created).Select(Read).ToList();
                    // A single reference port against a two-port module with an accepted Ref,
                    // outside reductions.
                    bool singleExceptionalPort = reduction == null && stateTargets.Count == 1 && ports.Count == 2 && sameModules.Contains(ref1 ?? "");
                    // Forced terminal mapping: a family name containing P10_P11 with Ref P10 or
                    // P11, or a port given by the caller.
                    bool requiredModulePort = singleExceptionalPort &&
                        ((created.Symbol.FamilyName.IndexOf("P10_P11", StringComparison.OrdinalIgnoreCase) >= 0 &&
                          (string.Equals(ref1, "P10", StringComparison.OrdinalIgnoreCase) || string.Equals(ref1, "P11", StringComparison.OrdinalIgnoreCase))) ||
                         requiredPort.HasValue);
                    // Otherwise a non-square target and exactly one non-square module port
                    // restrict the target to that port (see the check below).
                    bool boundedRectPort = singleExceptionalPort && !requiredModulePort && !stateTargets[0].Square && ports.Count(p => !p.Square) == 1;
                    // Partial states let the assignment leave module ports unmatched.
                    bool partialState = requiredModulePort || boundedRectPort;
                    // Without a partial state, every module port must pair with a reference port.
                    if (ports.Count != stateTargets.Count && !partialState)
                        continue;
                    // The module's input is its largest-area port; on a tie, FindIndex returns the
                    // first one.
                    int reducedInput = reduction == null ? -1 : ports.FindIndex(
                        p => p.Area == ports.Max(c => c.Area));
                    // Equal-area ports give no way to identify the input, so such reduction states
                    // are skipped.
                    if (reduction != null && Math.Abs(ports[0].Area - ports[1].Area) < 1e-8)
                        continue;
                    var current = created.GetTransform();
                    // Besides the identity, each candidate maps one module port's frame (normal,
                    // major) onto target 0's frame. Both signs of the major are tried, so n ports
                    // give 1 + 2n rotations.
                    var candidates = new List<Transform> { Transform.Identity };
                    foreach (var actual in ports)
                        foreach (var sign in new[] { 1, -1 })
                            candidates.Add(Basis(stateTargets[0].Normal, stateTargets[0].Major * sign).Multiply(Basis(actual.Normal, actual.Major).Inverse));
                    foreach (var rotation in candidates)
                    {
                        // Cost matrix: rows are targets and columns are module ports. Disallowed
                        // pairs cost infinity.
                        var ftarget = new double[stateTargets.Count, ports.Count];
                        for (int t = 0; t < stateTargets.Count; t++)
                            for (int p = 0; p < ports.Count; p++)
                            {
                                var tp = stateTargets[t]; var ap = ports[p];
                                var transformedNormal = rotation.OfVector(ap.Normal);
                                var transformedMajor = rotation.OfVector(ap.Major);
                                // Apply the candidate rotation about the instance
                                // origin, not about the model origin.
                                var actualWorld = current.Origin + rotation.OfVector(ap.Point - current.Origin);
                                // Shapes must match exactly.
                                bool typeOk = CanMapReferenceDomain(source, tp.Domain, ap.Domain) && tp.Shape == ap.Shape;
                                // Normals must point the same way within about 0.8°. && binds
                                // before ||, so the boundedRectPort clause alone rejects a
                                // non-square target on a square port.
                                if (typeOk && (boundedRectPort && !tp.Square && ap.Square || tp.Normal.DotProduct(transformedNormal) < AxisTolerance))
                                    typeOk = false;
                                // Non-square ducts have a definite long cross-section axis.
                                if (typeOk && tp.Shape == ConnectorProfileType.Rectangular && !tp.Square)
                                    typeOk = Math.Abs(tp.Major.DotProduct(transformedMajor)) >= AxisTolerance;
                                bool portOk = typeOk;
                                if (reduction != null)
                                    portOk &= t == inputIndex == (p == reducedInput);
                                if (requiredPort.HasValue && t == 0) portOk &= ap.Id == requiredPort.Value;
                                var delta = (actualWorld - tp.Point);
                                // The cost is the distance after rotation but before translation,
                                // which only guides the assignment; the true error is computed
                                // below.
                                ftarget[t, p] = portOk ? delta.GetLength() : double.PositiveInfinity;
                            }
                        int[] assignment;
                        // Solve receives the partial flag so it may leave ports unmatched. If it
                        // throws, this rotation is skipped. assignment[i] is the module port index
                        // for target i.
                        try { assignment = RoutePortAssignment.Solve(ftarget, 1e-7, partialState); }
                        catch (InvalidOperationException) { continue; }
                        // Rotated world positions of all module ports, around the instance origin.
                        var points = ports.Select(p => current.Origin + rotation.OfVector(p.Point - current.Origin)).ToList();
                        // Reductions pin the input port exactly onto its target point. Other
                        // fittings only fit across each port normal, so sliding along a port line
                        // costs nothing.
                        var offset = reduction == null ? LineOffset(stateTargets, points, assignment) : stateTargets[inputIndex].Point - points[assignment[inputIndex]];
                        // Ports assigned to each other must be coaxial after the line
                        // translation: their axes must mate, not just sit near each other.
                        if (!Enumerable.Range(0, stateTargets.Count).All(i => reduction != null && i != inputIndex ||
                            (points[assignment[i]] + offset - stateTargets[i].Point).CrossProduct(stateTargets[i].Normal).GetLength() <= FeetTolerance)) continue;
                        // Sum of the distances from the translated ports to their targets.
                        double error = Enumerable.Range(0, stateTargets.Count).Sum(i => (points[assignment[i]] + offset).DistanceTo(stateTargets[i].Point));
                        // Tie-break: smaller translations win, at 1e-6 per foot.
                        error += offset.GetLength() * 1e-6;
                        // Further tie-breaks: fewer flipped switches and no swap (1e-8 each), then
                        // rotations nearer the identity. The trace deficit is 0 for the identity
                        // and 2 for a 90° turn.
                        error += (mask + swap) * 1e-8 + (3 - rotation.BasisX.X - rotation.BasisY.Y - rotation.BasisZ.Z) * 1e-9;
                        // A state that needs to move a branch is used only when
                        // no other state fits.
                        if (shift != null) error += 1000 * (1 + shift.GetLength());
                        // A strict comparison keeps the earliest state among exact ties.
                        if (error >= bestError) continue;
                        bestError = error; bestMask = mask; bestSwap = swap; bestShift = shift;
                        // For partial states, remembers the module port assigned to reference port
                        // 0.
                        bestTerminalPort = partialState ? ports[assignment[0]].Id : (int?)null;
                        // The rotation acts on the current transform. The origin is then set
                        // explicitly, because the rotation was taken about the instance origin.
                        best = rotation.Multiply(current);
                        best.Origin = current.Origin + offset;
                    }
                    // continue still runs the finally block, so the probe is rolled back.
                    continue;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Exception)
                {
                    // Any other failure in a state, including LineOffset or ShiftAway throwing,
                    // abandons only that state.
                    continue;
                }
                finally
                {
                    // Every probe is rolled back, so after the loop the instance is back at its
                    // starting parameters and transform.
                    if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                }
            }
            if (best == null)
            {
                string where = string.Format(
                    "No catalog Ref/rotation preserves all port directions and rectangular section axes for reference {0}, VELVEREN {1}.",
                    source.Id.IntegerValue, created.Symbol.FamilyName);
                where += excuse == null ? "" : " The module cannot match this reference: " + excuse + ".";
                // OffsetOutOfRangeException is raised only for real references, so callers can
                // tell that H would have to exceed the module maximum.
                if (anyOffsetOutOfRange && targetsOverride == null) throw new OffsetOutOfRangeException(where);
                throw new InvalidOperationException(where);
            }
            // The winning parameters are reapplied outside any SubTransaction, so they persist.
            SetState(created, disc, initial, bestMask, bestSwap, origW, origH);
            doc.Regenerate();
            string elbowNote;
            // Re-fitted against the unshifted targets. A successful fit that changed the angle
            // leaves a note, which becomes a warning.
            if (FitAngle(doc, created, targets, out elbowNote) && elbowNote != null)
                result.Warnings.Add(string.Format("Reference {0}: {1} — {2} (non-standard elbow angle, check with the catalog).", source.Id.IntegerValue, created.Symbol.FamilyName, elbowNote));
            string offsetSizing;
            bool unusedOffsetOutOfRange;
            double unusedOffsetShortfall;
            // With a shortfall, this again leaves H at its minimum.
            if (FitOffset(doc, created, targets, created.Get(BusbarParameter.Ref)?.AsString()?.Trim(), out offsetSizing, out unusedOffsetOutOfRange, out unusedOffsetShortfall))
                doc.Regenerate();
            // The transform is applied only now, because it was measured with the ports in this
            // parameter state.
            ConvertToVelverenRouteManager.AlignInstanceTransform(doc, created, best);
            doc.Regenerate();
            if (bestShift != null)
            {
                // The shift vector is recorded with the set of branch elements that
                // ChooseShiftSide verified as movable.
                result.BranchShifts.Add((source.Id.IntegerValue, shiftSide.Value.Verified, bestShift));
                result.Warnings.Add(string.Format("Reference {0}: its offset ({1} mm) is below the ", source.Id.IntegerValue, ConvertVelverenLog.Mm(PortLineGap(targets[0], targets[1]))) +
                    string.Format("{0} minimum, so the module uses its minimum and {1} selected element(s) on one side ", created.Symbol.FamilyName, shiftSide.Value.Verified.Count) +
                    "were moved " + ConvertVelverenLog.Mm(bestShift.GetLength()) + " mm. Check the new position.");
            }
            // Terminal check: the module must have exactly two unconnected ports, and the chosen
            // one must match the single reference port in domain, shape, axis and section
            // direction. Single throws if the reference has more than one port.
            if (bestTerminalPort.HasValue && targetsOverride == null)
            {
                var createdPorts = Ports(created).ToList();
                var chosen = createdPorts.Single(c => c.Id == bestTerminalPort.Value);
                var reference = Ports(source).Single();
                if (createdPorts.Count != 2 || createdPorts.Any(c => c.IsConnected) ||
                    !CanMapReferenceDomain(source, reference.Domain, chosen.Domain) ||
                    reference.Shape != chosen.Shape ||
                    reference.CoordinateSystem.BasisZ.Normalize().DotProduct(chosen.CoordinateSystem.BasisZ.Normalize()) < AxisTolerance ||
                    !PreservesSectionDirection(reference, chosen))
                    throw new InvalidOperationException("Terminal module port validation failed for reference " + source.Id.IntegerValue);
                result.TerminalRoutingPorts[source.Id.IntegerValue] = chosen.Id;
            }
        }

        // Where a reference port is connected to a reference duct, take the
        // port position and axis from that duct's end.
        private static void UseConnectedDuctAxes(FamilyInstance source, List<Frame> targets, ConversionResult result)
        {
            foreach (var port in Ports(source))
            {
                // Neighbor End connectors on other elements that this port is actually connected
                // to.
                var connected = port.AllRefs.Cast<Connector>().Where(c => c.Owner.Id != source.Id && c.ConnectorType == ConnectorType.End && port.IsConnectedTo(c)).ToList();
                if (connected.Count == 0) continue;
                // A port linked to several neighbors cannot choose one axis, so this is an error.
                if (connected.Count != 1) throw new InvalidOperationException(string.Format("Reference {0} port {1} has ambiguous connected neighbors.", source.Id, port.Id));
                var other = connected[0];
                // Only neighbors listed as duct references in the result are trusted for axes.
                if (!result.DuctReferenceIds.Contains(other.Owner.Id.IntegerValue)) continue;
                var neighbor = other.Owner as MEPCurve;
                // Only ducts whose location is a straight line give a usable axis.
                var curve = neighbor?.Location is LocationCurve lc ? lc.Curve as Line : null;
                if (curve == null) continue;
                // The neighbor is used only if it has the same domain, a mating section, port axes
                // opposite within about 0.8°, and a duct line parallel to its end's axis.
                if (port.Domain != other.Domain || !SectionsMate(port, other) ||
                    port.CoordinateSystem.BasisZ.Normalize().DotProduct(other.CoordinateSystem.BasisZ.Normalize()) > -AxisTolerance ||
                    Math.Abs(curve.Direction.Normalize().DotProduct(other.CoordinateSystem.BasisZ.Normalize())) < AxisTolerance)
                {
                    // For three-port references, an unusable neighbor is an error. Other
                    // references keep the fitting's own frame for that port.
                    if (targets.Count == 3) throw new InvalidOperationException(string.Format("Reference {0} port {1}: connected duct direction/section is incompatible.", source.Id, port.Id));
                    continue;
                }
                // The frame is changed in place, so the caller's targets list sees the duct end.
                var frame = targets.Single(p => p.Id == port.Id);
                frame.Point = other.Origin;
                var direction = curve.Direction.Normalize();
                // The duct direction is signed to agree with the old normal, so the port still
                // points outward.
                frame.Normal = direction.DotProduct(frame.Normal) < 0 ? direction.Negate() : direction;
                // The old long axis is projected onto the new cross-section plane. A degenerate
                // projection keeps the old axis.
                var major = frame.Major - frame.Normal * frame.Major.DotProduct(frame.Normal);
                if (major.GetLength() > 1e-9) frame.Major = major.Normalize();
            }
        }

        /// <summary>
        /// Callers pass unit, perpendicular vectors, so the result is a rotation with X = x and Z =
        /// z; Y is z × x, which keeps it right-handed.
        /// </summary>
        private static Transform Basis(XYZ z, XYZ x)
        {
            Transform t = Transform.Identity;
            t.BasisX = x; t.BasisY = z.CrossProduct(x).Normalize(); t.BasisZ = z;
            return t;
        }

        // Translation that puts every matched port on its reference port line:
        // only the components across each port normal are fitted. When all
        // normals are parallel the mean of those components is used; otherwise
        // the summed projections form a 3x3 system.
        private static XYZ LineOffset(List<Frame> targets, List<XYZ> points, int[] assignment)
        {
            // Solves M·o = b, where M = Σ(I − n nᵀ) and b sums the residuals' parts across each
            // normal.
            var b = XYZ.Zero;
            // Columns of the sum of the projections across each normal.
            var cx = XYZ.Zero; var cy = XYZ.Zero; var cz = XYZ.Zero;
            for (int i = 0; i < targets.Count; i++)
            {
                var n = targets[i].Normal;
                var d = targets[i].Point - points[assignment[i]];
                b += d - n * d.DotProduct(n);
                cx += XYZ.BasisX - n * n.X;
                cy += XYZ.BasisY - n * n.Y;
                cz += XYZ.BasisZ - n * n.Z;
            }
            // When all normals share one line, M is singular. Averaging then works: for example,
            // normals ±Z with residuals (2,0,5) and (4,0,−1) have across-normal parts (2,0,0) and
            // (4,0,0), giving (3,0,0).
            if (targets.All(p => Math.Abs(p.Normal.DotProduct(targets[0].Normal)) >= AxisTolerance))
                return b / targets.Count;
            // Determinant as the triple product of the columns.
            double det = cx.DotProduct(cy.CrossProduct(cz));
            // An unstable system throws. AlignFitting catches it and abandons the whole state, not
            // just this rotation.
            if (Math.Abs(det) < 1e-12)
                throw new InvalidOperationException("Reference port lines do not determine a stable fitting translation.");
            // Cramer's rule for the symmetric system.
            return new XYZ(
                b.DotProduct(cy.CrossProduct(cz)),
                b.DotProduct(cz.CrossProduct(cx)),
                b.DotProduct(cx.CrossProduct(cy))) / det;
        }

        private static (BusbarParameter? W, BusbarParameter? H) SectionParams(FamilyInstance instance)
        {
            // A size parameter must exist, be writable and store a double.
            bool Writable(BusbarParameter p) { var q = instance.Get(p); return q != null && !q.IsReadOnly && q.StorageType == StorageType.Double; }
            // Both parameters of a pair must qualify; a single writable size is not used.
            if (Writable(BusbarParameter.DWidth) && Writable(BusbarParameter.DHeight)) return (BusbarParameter.DWidth, BusbarParameter.DHeight);
            if (Writable(BusbarParameter.BusductWidth) && Writable(BusbarParameter.BusductHeight))
                return (BusbarParameter.BusductWidth, BusbarParameter.BusductHeight);
            return (null, null);
        }

        // Sets the elbow angle parameter so that the module's two ports make
        // the reference angle. When no value fits, the original value is
        // restored and the reason is returned in note.
        private static bool FitAngle(Document doc, FamilyInstance instance, List<Frame> targets, out string note)
        {
            // A null note on success means nothing was changed.
            note = null;
            // Only two-port targets have an angle to fit.
            if (targets.Count != 2) return true;
            // Without a usable angle parameter, the module's angle is accepted as it stands.
            var angleParam = instance.LookupParameter("D_RotationAngle") ?? SharedParameterAliases.Lookup(instance, "D_RotationAngle");
            if (angleParam == null || angleParam.IsReadOnly || angleParam.StorageType != StorageType.Double) return true;
            // Clamped to [−1, 1] so rounding cannot make Acos return NaN.
            double And(double value) => Math.Acos(Math.Max(-1, Math.Min(1, value)));
            double Between(Frame a, Frame b) => And(a.Normal.DotProduct(b.Normal));
            // 0.05°, 5° and 175° in radians.
            const double AngleTolerance = 0.0008726646259971648;
            const double MinimumAngle = 0.08726646259971647;
            const double MaximumAngle = 3.0543261909900767;
            // Angle between the reference port normals; for example, normals along X and Y give
            // π/2.
            double sourceAngle = Between(targets[0], targets[1]);
            // Opposite ports need no elbow angle.
            if (Math.PI - sourceAngle <= AngleTolerance) return true;
            // Kept so that Restore can undo failed attempts.
            double original = angleParam.AsDouble();
            double Current()
            {
                // NaN unless the module has exactly two ports.
                var ports = Ports(instance).Select(Read).ToList();
                return ports.Count == 2 ? Between(ports[0], ports[1]) : double.NaN;
            }
            string Restore(string reason)
            {
                // Errors while restoring are swallowed, so the failure reason is still returned.
                try { angleParam.Set(original); doc.Regenerate(); } catch { }
                return reason;
            }
            double current = original;
            double measured = Current();
            // Within about 0.8° already: nothing is set and the note stays null.
            if (double.IsNaN(measured) || Math.Cos(Math.Abs(measured - sourceAngle)) >= AxisTolerance) return true;
            // The first guess assumes the port angle moves one-for-one with the parameter. If it
            // actually moves the other way, the extended sweep below tries current − derivative
            // instead.
            double derivative = sourceAngle - measured;
            double candidate = current + derivative;
            bool extendedSweep = false;
            // At most six attempts. Candidates outside 5°–175° are never written.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                bool setOk = candidate >= MinimumAngle && candidate <= MaximumAngle;
                double measuredCandidate = double.NaN;
                if (setOk)
                {
                    try { angleParam.Set(candidate); doc.Regenerate(); measuredCandidate = Current(); }
                    catch (Exception ex)
                    {
                        // A set failure after the sweep ends the fit. Before the sweep, it only
                        // triggers the opposite direction.
                        if (extendedSweep) { note = Restore("elbow angle " + (candidate / (Math.PI / 180)).ToString("0.##") + "° could not be applied: " + ex.Message); return false; }
                        setOk = false;
                    }
                }
                // A fit within 0.05° leaves the parameter set and reports the angles in degrees.
                if (setOk && Math.Abs(measuredCandidate - sourceAngle) <= AngleTolerance)
                {
                    note = "elbow angle parameter set to " + (candidate / (Math.PI / 180)).ToString("0.##") + "° (angle between ports " + (sourceAngle / (Math.PI / 180)).ToString("0.##") + "°)";
                    return true;
                }
                // When the first guess does not bring the ports closer to the
                // reference angle, try the opposite direction once.
                if (!extendedSweep && (!setOk || double.IsNaN(measuredCandidate) ||
                    Math.Abs(measuredCandidate - sourceAngle) >= Math.Abs(measured - sourceAngle) - AngleTolerance))
                {
                    extendedSweep = true;
                    candidate = current - derivative;
                    continue;
                }
                // With no measurable candidate, the secant method cannot continue.
                if (!setOk || double.IsNaN(measuredCandidate)) break;
                // Secant slope between the last two measurements.
                double slope = (measuredCandidate - measured) / (candidate - current);
                if (double.IsNaN(slope) || double.IsInfinity(slope) || Math.Abs(slope) < 1e-3) break;
                current = candidate; measured = measuredCandidate;
                // For example, at parameter 60 the ports measure 120 and at 70 they measure 110,
                // so the slope is −1; with a reference of 100, the next candidate is 70 + (100 −
                // 110)/−1 = 80.
                candidate += (sourceAngle - measuredCandidate) / slope;
            }
            // All attempts failed: the original value is restored.
            note = Restore("could not fit the elbow angle to " + (sourceAngle / (Math.PI / 180)).ToString("0.##") + "° between ports (last " + (measured / (Math.PI / 180)).ToString("0.##") + "°)");
            return false;
        }

        // The reference side whose branch can be moved with the fewest
        // elements, or -1 when neither side can move.
        private static (int Side, HashSet<long> Verified) ChooseShiftSide(Element source, List<Frame> targets, ConversionResult result)
        {
            // Asks the connection verifier, per reference port, which branch can move. Null
            // answers, including a missing verifier, drop that side. The smallest set wins;
            // OrderBy is stable, so ties go to the lower index.
            var sides = Enumerable.Range(0, targets.Count)
                .Select(i => (Side: i, Verified: result.ConnectionVerifier?.ShiftableBranch(source.Id.IntegerValue, targets[i].Id)))
                .Where(c => c.Verified != null)
                .OrderBy(c => c.Verified.Count)
                .ToList();
            if (sides.Count != 0) return sides[0];
            // The caller treats −1 as "neither side can move" and skips the state.
            return (-1, null);
        }

        // Unit direction that moves the port at index away from the other port
        // across their port lines.
        private static XYZ ShiftAway(List<Frame> targets, int index)
        {
            // Assumes exactly two targets: index 0 moves away from 1, or 1 from 0.
            Frame moving = targets[index], fixedPort = targets[1 - index];
            var d = moving.Point - fixedPort.Point;
            var cross = fixedPort.Normal.CrossProduct(moving.Normal);
            // For parallel normals, the direction is the offset across the fixed normal. Otherwise
            // it is the common perpendicular, signed toward the moving port.
            var away = cross.GetLength() < ParallelSine
                ? d - fixedPort.Normal * d.DotProduct(fixedPort.Normal)
                : cross.Normalize() * Math.Sign(d.DotProduct(cross));
            // Ports on the same line have no direction to widen. AlignFitting catches the throw
            // and abandons the state.
            if (away.GetLength() < 1e-9)
                throw new InvalidOperationException("The reference ports have no offset direction to widen.");
            return away.Normalize();
        }

        // Distance between the two port lines: across the normal for parallel
        // ports, along their common perpendicular otherwise.
        private static double PortLineGap(Frame a, Frame b)
        {
            // For parallel ports, this is the distance across a's normal; otherwise it is the
            // distance along the common perpendicular of the two lines.
            var d = b.Point - a.Point;
            var cross = a.Normal.CrossProduct(b.Normal);
            return cross.GetLength() < ParallelSine
                ? (d - a.Normal * d.DotProduct(a.Normal)).GetLength()
                : Math.Abs(d.DotProduct(cross.Normalize()));
        }

        /// <summary>
        /// The sine that matches the AxisTolerance cosine, about 0.0141.
        /// </summary>
        private static readonly double ParallelSine = Math.Sqrt(1 - AxisTolerance * AxisTolerance);
        /// <summary>
        /// Ref values for which FitOffset adjusts the offset height; for any other Ref, it returns
        /// true at once.
        /// </summary>
        private static readonly HashSet<string> OffsetRefs = new HashSet<string>(new[] { "UV", "DV", "RH", "LH", "KLD", "KRU", "KUL", "KDR", "KUR", "KLU", "KRD", "KDL" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sets "Special edition H" to 1 and "H custom" to a height so that the gap between the two
        /// port lines equals the reference's gap. It reports, through out values, an H above the
        /// module maximum, or the shortfall left at the minimum.
        /// </summary>
        private static bool FitOffset(Document doc, FamilyInstance instance, List<Frame> targets, string actualRef, out string note, out bool outOfRange, out double shortfall)
        {
            note = null; outOfRange = false; shortfall = 0;
            if (targets.Count != 2 || !OffsetRefs.Contains(actualRef ?? "")) return true;
            int originalSpecial;
            double originalCustom;
            // Looked up by name; missing parameters leave the module as it is.
            Parameter special = instance.LookupParameter("Special edition H"), custom = instance.LookupParameter("H custom");
            double Gap()
            {
                var ports = Ports(instance).Select(Read).ToList();
                return ports.Count == 2 ? PortLineGap(ports[0], ports[1]) : double.NaN;
            }
            string Restore(string reason)
            {
                try { special.Set(originalSpecial); custom.Set(originalCustom); doc.Regenerate(); } catch { }
                return reason;
            }
            Parameter height = instance.LookupParameter("H");
            // H itself only has to be readable, because it is set through "H custom".
            if (special == null || custom == null || height == null || special.IsReadOnly || custom.IsReadOnly) return true;
            double desired = PortLineGap(targets[0], targets[1]);
            double currentHeight = height.AsDouble(), currentGap = Gap();
            // Already within 0.1 mm: nothing is changed.
            if (double.IsNaN(currentGap) || Math.Abs(currentGap - desired) <= FeetTolerance) return true;
            // Without these limits, the minimum defaults to 0 and there is no maximum.
            double minH = instance.LookupParameter("H min")?.AsDouble() ?? 0, maxH = instance.LookupParameter("H max")?.AsDouble() ?? double.MaxValue;
            // The originals are captured only here, before the first write that Restore might need
            // to undo.
            originalSpecial = special.AsInteger(); originalCustom = custom.AsDouble();
            // The first guess assumes the gap grows one-for-one with H; for example, H 100 mm with
            // a gap of 100 mm and a target of 150 mm gives 150 mm.
            double candidate = currentHeight + (desired - currentGap), measuredGap = currentGap;
            for (int iteration = 0; iteration < 3; iteration++)
            {
                // Half a millimetre of slack below the minimum is tolerated.
                if (candidate < minH - HalfMillimeter)
                {
                    // Below the module minimum: use the minimum and report the
                    // shortfall, so that the caller can move one side of the route.
                    try { special.Set(1); custom.Set(minH); doc.Regenerate(); }
                    catch (Exception ex) { note = Restore("offset H " + ConvertVelverenLog.Mm(minH) + "mm could not be applied: " + ex.Message); return false; }
                    double reached = Gap();
                    // If the gap at the minimum is not above the target, a shift cannot help
                    // either.
                    if (double.IsNaN(reached) || reached <= desired + FeetTolerance) { note = Restore("could not fit offset H at its minimum " + ConvertVelverenLog.Mm(minH) + "mm"); return false; }
                    // For example, a 60 mm target against 80 mm at the minimum gives 20 mm. H
                    // stays at its minimum and the fit counts as a success.
                    shortfall = reached - desired;
                    note = "reference port-line gap " + ConvertVelverenLog.Mm(desired) + "mm is below the module minimum; H set to its minimum " + ConvertVelverenLog.Mm(minH) + "mm, one side of the route has to move " + ConvertVelverenLog.Mm(shortfall) + "mm";
                    return true;
                }
                if (candidate > maxH + HalfMillimeter)
                {
                    // The caller can turn this flag into an OffsetOutOfRangeException.
                    outOfRange = true;
                    note = Restore("reference port-line gap " + ConvertVelverenLog.Mm(desired) + "mm needs H=" + ConvertVelverenLog.Mm(candidate) + "mm, outside the module range " + ConvertVelverenLog.Mm(minH) + "-" + ConvertVelverenLog.Mm(maxH) + "mm");
                    return false;
                }
                // The custom height only applies with the special edition switch set to 1.
                try { special.Set(1); custom.Set(candidate); doc.Regenerate(); }
                catch (Exception ex) { note = Restore("offset H " + ConvertVelverenLog.Mm(candidate) + "mm could not be applied: " + ex.Message); return false; }
                double before = currentHeight, beforeGap = measuredGap;
                currentHeight = candidate; measuredGap = Gap();
                if (Math.Abs(measuredGap - desired) <= FeetTolerance) { note = "offset module H set to " + ConvertVelverenLog.Mm(candidate) + "mm (port-line gap " + ConvertVelverenLog.Mm(desired) + "mm, range " + ConvertVelverenLog.Mm(minH) + "-" + ConvertVelverenLog.Mm(maxH) + "mm)"; return true; }
                // Secant step as in FitAngle, limited to three iterations.
                double slope = (measuredGap - beforeGap) / (candidate - before);
                if (double.IsNaN(slope) || double.IsInfinity(slope) || Math.Abs(slope) < 1e-3) break;
                candidate += (desired - measuredGap) / slope;
            }
            // No convergence: both parameters are restored.
            note = Restore("could not fit offset H: port-line gap " + ConvertVelverenLog.Mm(measuredGap) + "mm at H=" + ConvertVelverenLog.Mm(currentHeight) + "mm, reference " + ConvertVelverenLog.Mm(desired) + "mm");
            return false;
        }

        // Reproduces a two-port offset reference with two elbows: the first
        // takes port A and turns across the offset, the second turns back onto
        // port B. Returns, by reference port id, the module id and its port id,
        // plus the two inner ports that face each other across the offset.
        internal static (Dictionary<int, (long, int)> Map, Connector StubRouting, Connector BranchRouting) AlignOffsetSplit(
            Document doc, FamilyInstance source, FamilyInstance first, FamilyInstance second, int elbowProductId, ConversionResult result)
        {
            // The section data (domain, shape, square, area) is copied from the given frame; only
            // the line geometry is new.
            Frame PortLine(int id, XYZ point, XYZ normal, XYZ major, Frame like)
                => new Frame { Id = id, Point = point, Normal = normal, Major = major, Domain = like.Domain, Shape = like.Shape, Square = like.Square, Area = like.Area };
            // Returns the elbow port whose axis is closest to the given direction, and throws when
            // it still misses by more than about 0.8°.
            Connector Facing(FamilyInstance elbow, XYZ normal)
            {
                var port = Ports(elbow).OrderByDescending(y => y.CoordinateSystem.BasisZ.Normalize().DotProduct(normal)).First();
                if (port.CoordinateSystem.BasisZ.Normalize().DotProduct(normal) < AxisTolerance)
                    throw new InvalidOperationException(string.Format("Offset split of {0}: elbow {1} has no port facing {2}.",
                        source.Id.IntegerValue, elbow.Id.IntegerValue, ConvertVelverenLog.Dir(normal)));
                return port;
            }

            doc.Regenerate();
            var targets = Ports(source).Select(Read).ToList();
            if (targets.Count != 2) throw new InvalidOperationException(string.Format("Offset reference {0} must have two routing ports to be split into elbows.", source.Id.IntegerValue));
            // The split points come from the connected duct ends when those are usable.
            UseConnectedDuctAxes(source, targets, result);

            var A = targets[0]; var B = targets[1];
            var normal1 = A.Normal.Negate(); // the route enters through port A along this direction
            var d2 = B.Point - A.Point;
            XYZ jOut, offsetVector, jIn;
            double offset;
            // Straight-through offset. For example, A at the origin with normal −X and B at
            // (10,0,3) with normal +X give ju = 10, an offset of 3 along +Z, jOut at (5,0,0) and
            // jIn at (5,0,3).
            if (A.Normal.DotProduct(B.Normal) <= -AxisTolerance)
            {
                var ju = d2.DotProduct(normal1);
                var perp = d2 - normal1 * ju;
                offset = perp.GetLength();
                // The offset must be at least 1 mm, and B must lie ahead of A along the route.
                if (offset < Millimeter || ju <= 0)
                    throw new InvalidOperationException(string.Format("Offset reference {0} has no usable offset to split.", source.Id.IntegerValue));
                offsetVector = perp / offset;
                jOut = A.Point + normal1 * (ju / 2);
            }
            else if (Math.Abs(A.Normal.DotProduct(B.Normal)) < ParallelSine)
            {
                var side = A.Normal.CrossProduct(B.Normal).Normalize();
                var projected = d2.DotProduct(side);
                offset = Math.Abs(projected);
                if (offset < Millimeter)
                    throw new InvalidOperationException(string.Format("Offset reference {0} has no usable offset to split.", source.Id.IntegerValue));
                offsetVector = side * Math.Sign(projected);
                jOut = A.Point + A.Normal * d2.DotProduct(A.Normal);
                // Both turns must lie in front of their own ports.
                if ((jOut - A.Point).DotProduct(normal1) < 0 || (jOut + offsetVector * offset - B.Point).DotProduct(B.Normal.Negate()) < 0)
                    throw new InvalidOperationException(string.Format("Offset reference {0}: its turns lie outside its own ports; it cannot be split into two elbows.", source.Id.IntegerValue));
            }
            else throw new InvalidOperationException(string.Format("Reference {0} is neither a straight-through nor a right-angle offset; it cannot be split into two elbows.", source.Id.IntegerValue));
            jIn = jOut + offsetVector * offset;
            var outRight = normal1.CrossProduct(offsetVector).Normalize();
            var portAMajor = A.Major;
            // A's long axis turned 90° about outRight, the same turn that takes normal1 onto
            // offsetVector: normal1 goes to offsetVector, offsetVector goes to −normal1, and
            // outRight is kept.
            var innerMajor = (offsetVector * portAMajor.DotProduct(normal1) - normal1 * portAMajor.DotProduct(offsetVector) + outRight * portAMajor.DotProduct(outRight)).Normalize();
            // The first elbow takes A's real port plus a synthetic port at jOut facing along the
            // offset, both with A's section.
            AlignFitting(doc, source, first, elbowProductId, result, new List<Frame>
            {
                PortLine(A.Id, A.Point, A.Normal, portAMajor, A),
                PortLine(B.Id, jOut, offsetVector, innerMajor, A)
            });
            // The second elbow takes a synthetic port at jIn facing back across the offset plus
            // B's real port, both with B's section.
            AlignFitting(doc, source, second, elbowProductId, result, new List<Frame>
            {
                PortLine(A.Id, jIn, offsetVector.Negate(), innerMajor, B),
                PortLine(B.Id, B.Point, B.Normal, B.Major, B)
            });
            doc.Regenerate();
            // Each elbow must have a port facing its reference port and one
            // facing the other elbow, and the inner ports must sit apart on
            // the offset axis.
            var aToA1 = Facing(first, A.Normal);
            var aToJ2 = Facing(first, offsetVector);
            var bToB2 = Facing(second, B.Normal);
            var flippedJ2 = Facing(second, offsetVector.Negate());
            var across = flippedJ2.Origin - aToJ2.Origin;
            // The larger of 1/120 ft (2.54 mm) and the application's short curve tolerance.
            var minGap = Math.Max(1.0 / 120, doc.Application.ShortCurveTolerance);
            // The inner ports must be at least minGap apart along the offset axis and on one line
            // with it.
            if (across.DotProduct(offsetVector) < minGap || across.CrossProduct(offsetVector).GetLength() > FeetTolerance)
                throw new InvalidOperationException(string.Format("Offset reference {0} has a {1} mm offset: below the offset module's minimum, ", source.Id.IntegerValue, ConvertVelverenLog.Mm(offset)) +
                    "and two elbows need at least " + ConvertVelverenLog.Mm(offset - across.DotProduct(offsetVector) + minGap) + " mm. No catalog combination fits; adjust the reference route at this point and convert again.");
            // The reference port ids map to the elbow whose port replaced them.
            return (new Dictionary<int, (long, int)>
            {
                [A.Id] = (first.Id.IntegerValue, aToA1.Id),
                [B.Id] = (second.Id.IntegerValue, bToB2.Id)
            }, aToJ2, flippedJ2);
        }

        // Rolls the created element about the axis of its first port so that
        // its long cross-section side follows desiredMajor.
        internal static void RollStraight(Document doc, Element created, XYZ desiredMajor)
        {
            // Unlike AlignStraight, the target axis is arbitrary and the result is not verified
            // afterwards.
            doc.Regenerate();
            var created1 = Read(Ports(created).First());
            // The desired axis is projected onto the port's cross-section plane.
            var major = desiredMajor - created1.Normal * desiredMajor.DotProduct(created1.Normal);
            // Square sections, or a desired axis along the port axis, need no roll.
            if (created1.Square || major.GetLength() < 1e-9) return;
            major = major.Normalize();
            // Flipping the target keeps the roll within 90°.
            if (created1.Major.DotProduct(major) < 0) major = major.Negate();
            double angle = Math.Atan2(created1.Normal.DotProduct(created1.Major.CrossProduct(major)), created1.Major.DotProduct(major));
            if (Math.Abs(angle) > 1e-8)
            {
                ElementTransformUtils.RotateElement(doc, created.Id, Line.CreateUnbound(created1.Point, created1.Normal), angle);
                doc.Regenerate();
            }
        }

        /// <summary>
        /// Same long-axis rule as Read, for callers outside this class.
        /// </summary>
        internal static XYZ SectionMajor(Connector c)
        {
            return Read(c).Major;
        }

        // Places a catalog module on an open route end: it is aligned to face
        // the route port, then moved so that its matching port sits on the
        // route end. Returns the module port that is now at the route end.
        internal static int AlignEndModule(Document doc, Connector routePort, FamilyInstance module, int productId, ConversionResult result)
        {
            // The route's own port is used as a reference with its normal reversed.
            var open = Read(routePort);
            var routeElement = routePort.Owner;
            // The module faces the route: its port normal is opposite to the
            // route's outward port normal.
            var source = new Frame { Id = routePort.Id, Area = open.Area, Point = open.Point, Normal = open.Normal.Negate(), Major = open.Major, Domain = open.Domain, Shape = open.Shape, Square = open.Square };
            // For panel and transformer connection modules, this port must land on the route end.
            int? busbarSide = TerminalBusbarPort(module);
            // AlignFitting orients the module, but it only fits the translation across the port
            // normal, so the module can still sit off the route end along the axis.
            AlignFitting(doc, routeElement, module, productId, result,
                new List<Frame> { source }, busbarSide);
            doc.Regenerate();
            // Re-read after regeneration so the section comparison uses current geometry.
            var current = Ports(routeElement).Single(c => c.Id == open.Id);
            // Candidates face against the route normal and lie on its axis. Mating sections come
            // first, then the port closest to the route end.
            var port = Ports(module)
                .Where(c => !busbarSide.HasValue || c.Id == busbarSide.Value)
                .Where(c => c.CoordinateSystem.BasisZ.Normalize().DotProduct(open.Normal) <= -AxisTolerance &&
                    (c.Origin - open.Point).CrossProduct(open.Normal).GetLength() <= FeetTolerance)
                .OrderByDescending(c => SectionsMate(current, c))
                .ThenBy(c => c.Origin.DistanceTo(open.Point))
                .FirstOrDefault() ?? throw new InvalidOperationException(string.Format("Route end module {0} has no port on the axis of route end {1}:{2}.",
                    module.Id.IntegerValue, routeElement.Id.IntegerValue, routePort.Id));
            if (!SectionsMate(current, port)) throw new InvalidOperationException(string.Format("Route end module {0}: its port section does not match the route end.", module.Id.IntegerValue));
            int portId = port.Id;
            var translation = open.Point - port.Origin;
            // Closes the remaining gap along the axis so the port lands on the route end.
            if (translation.GetLength() > 1e-9) { ElementTransformUtils.MoveElement(doc, module.Id, translation); doc.Regenerate(); }
            // Checked again within 0.1 mm after the move.
            if (Ports(module).Single(c => c.Id == portId).Origin.DistanceTo(open.Point) > FeetTolerance)
                throw new InvalidOperationException(string.Format("Route end module {0} could not be placed on route end {1}:{2}.",
                    module.Id.IntegerValue, routeElement.Id.IntegerValue, routePort.Id));
            return portId;
        }

        // Panel and transformer connection modules: the port that has to be
        // placed on the route end. Null for other modules.
        private static int? TerminalBusbarPort(FamilyInstance module)
        {
            // The family name decides whether this is a panel or transformer connection module;
            // for others, no port is forced.
            string ef = module.Symbol.FamilyName;
            if (ef.IndexOf("Panel Connection", StringComparison.OrdinalIgnoreCase) < 0 &&
                ef.IndexOf("Panel_Connection", StringComparison.OrdinalIgnoreCase) < 0 &&
                ef.IndexOf("Transformer Connection", StringComparison.OrdinalIgnoreCase) < 0) return null;
            var ports = Ports(module).ToList();
            // Needs exactly two ports and a point location to choose between them.
            if (ports.Count != 2 || !(module.Location is LocationPoint loc)) return null;
            var frames = ports.Select(Read).ToList();
            // A single non-square port is the busbar side.
            if (frames.Count(f => !f.Square) == 1) return frames.Single(f => !f.Square).Id;
            double d0 = ports[0].Origin.DistanceTo(loc.Point), d1 = ports[1].Origin.DistanceTo(loc.Point);
            // Otherwise it is the port farther from the insertion point when the distances differ
            // by more than 1 mm, else the lower id.
            return Math.Abs(d0 - d1) > Millimeter ? (d0 > d1 ? ports[0] : ports[1]).Id : ports.Min(c => c.Id);
        }

        private static void SetState(FamilyInstance instance, BusbarParameter[] switches, int[] initial, int mask, int swap, double w, double h)
        {
            // Only called with swap set when both size parameters exist. It writes the original
            // height into width and the original width into height.
            if (swap != 0)
            {
                var (wp, hp) = SectionParams(instance);
                instance.Get(wp.Value).Set(h);
                instance.Get(hp.Value).Set(w);
            }
            // Bit k of mask flips switch k; for example, mask 5 (binary 101) flips switches 0 and
            // 2, and a clear bit writes the initial value.
            for (int k = 0; k < switches.Length; k++)
                instance.Get(switches[k]).Set((mask & (1 << k)) == 0 ? initial[k] : 1 - initial[k]);
        }
    }
}
