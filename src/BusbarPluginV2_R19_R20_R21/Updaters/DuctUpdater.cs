/*
 * Feeds newly added duct ids to RouteSession through a Revit dynamic updater, and finishes a route
 * by removing the transition-angle fittings it contains. ForceEndIfPending requires the route's
 * document. It gathers the session-owned elements reachable through connectors and picks out
 * transition angles by family name or size string. It swaps width and height along the segments
 * those angles bound, deletes them and the stub duct, and rejoins the freed connectors, all in one
 * transaction. After a successful commit it captures any element ids that did not exist before.
 * Register must run before Revit calls Execute. The updater id is static and shared with
 * Unregister.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using BusbarPluginV2_R19_R20_R21.Core;

namespace BusbarPluginV2_R19_R20_R21.Updaters
{
    /// <summary>
    /// Captures elements added to a verified VELVEREN route. A route belongs to
    /// exactly one Revit document.
    /// </summary>
    public class DuctUpdater : IUpdater
    {
        /// <summary>
        /// Static, so the id built by the most recent constructor is the one GetUpdaterId returns
        /// and Unregister removes.
        /// </summary>
        private static UpdaterId _updaterId;
        /// <summary>
        /// Revit identifies an updater by this add-in id plus GUID pair, so the GUID has to stay
        /// fixed.
        /// </summary>
        public DuctUpdater(AddInId addInId) { _updaterId = new UpdaterId(addInId, new Guid("FBFBF6B2-4C06-42d4-97C1-D1B4EB593EFD")); }
        public void Execute(UpdaterData data)
        {
            // Any exception is written to the crash log rather than escaping Execute.
            try { CaptureRouteElements(data.GetDocument(), data.GetAddedElementIds()); }
            catch (Exception ex) { Core.CrashLog.Write("DuctUpdater capture", ex.Message); }
        }

        /// <summary>
        /// Passes its arguments straight to RouteSession.Capture; allowNew defaults to true when
        /// the updater calls it.
        /// </summary>
        internal static void CaptureRouteElements(
            Document doc, ICollection<ElementId> ids, bool allowNew = true)
            => RouteSession.Capture(doc, ids, allowNew);

        /// <summary>
        /// Public and static, so one switch controls every Dbg call in the process.
        /// </summary>
        public static bool DebugMode = false;
        private static void Dbg(string stage, string detail = "")
        {
            // With the flag off, Dbg returns before building the message or opening a dialog.
            if (!DebugMode) return;
            // An empty detail shows the stage alone; otherwise a blank line separates stage and
            // detail, e.g. "Swap (2-TA)" then the element label.
            var msg = string.IsNullOrEmpty(detail) ? stage : stage + "\n\n" + detail;
            BusbarPluginV2_R19_R20_R21.UI.VELVERENDialog.ShowInfo(msg, "DuctUpdater Debug");
        }

        /// <summary>
        /// Finalizes geometry in the same operation that cleanup succeeds, reports
        /// Revit failures, and only then records accepted additions for the route.
        /// </summary>
        public static void ForceEndIfPending(Document doc)
        {
            // CollectConnectedElements reads RouteSession.Document, not doc, so this check keeps
            // the gathered elements and the transaction in the same document.
            if (!RouteSession.IsCurrentDocument(doc))
                throw new System.InvalidOperationException("The route belongs to another document.");
            // Only elements reached from session ids through connectors are candidates, so
            // transition angles elsewhere in the model are left alone.
            var allElements = CollectConnectedElements();
            var realTAs = new System.Collections.Generic.List<FamilyInstance>();
            foreach (var el in allElements)
                if (el is FamilyInstance fi && IsTransitionAngle(fi)) realTAs.Add(fi);

            // GetElement yields null once the stub has been deleted, so a second call finds no
            // stub.
            bool stubExists = doc.GetElement(RouteSession.StubDuctId) != null;
            // With neither angles nor stub there is nothing to finish: no transaction is opened
            // and nothing is captured.
            if (realTAs.Count == 0 && !stubExists) return;

            // Taken before any edit, so after the commit the new ids can be found by difference.
            var existingIds = RouteSession.SnapshotElementIds(doc);

            using (var t = new Transaction(doc, "VELVEREN - Complete Route Geometry"))
            {
                t.Start();
                // Failure handling is set up on the transaction before any change, so
                // failures.Details can describe a rolled-back commit below.
                var failures = RouteParameterFinalizer.ConfigureFailures(t);
                // Regenerating first makes connector and parameter reads inside
                // FixTransitionAngles reflect the current model.
                doc.Regenerate();

                // Swaps sizes, deletes the angles and rejoins their neighbours; a reconnect
                // failure throws out of the using block.
                if (realTAs.Count > 0)
                    FixTransitionAngles(realTAs, doc);

                if (stubExists)
                    doc.Delete(RouteSession.StubDuctId);

                // A transition angle counts as removed once IsValidObject is false. Throwing here
                // leaves the started transaction uncommitted, and disposing it rolls every change
                // back.
                doc.Regenerate();
                foreach (var transitionAngle in realTAs)
                    if (transitionAngle.IsValidObject)
                        throw new System.InvalidOperationException(
                            "TransitionAngle cleanup is incomplete; geometry was not committed.");
                // Commit can return a status other than Committed when failure processing rejects
                // the changes; that case is raised with the collected details.
                var status = t.Commit();
                if (status != TransactionStatus.Committed)
                    throw new System.InvalidOperationException(
                        "Route geometry transaction " + status + ".\n"
                        + failures.Details);
            }

            // Runs only after a successful commit. Ids present now but absent from the earlier
            // snapshot are new. Example: before {1,2,3}, after {1,2,5} gives accepted {5}.
            var accepted = new System.Collections.Generic.List<ElementId>();
            foreach (ElementId id in RouteSession.SnapshotElementIds(doc))
                if (!existingIds.Contains(id)) accepted.Add(id);
            RouteSession.Capture(doc, accepted);
        }

        /// <summary>Szeroki spacer — zbiera kanały i kształtki trasy połączone z elementami sesji.</summary>
        private static List<Element> CollectConnectedElements()
        {
            // Breadth-first search. visited is shared by seeds and neighbours, so each element is
            // added to result once.
            var result  = new List<Element>();
            var visited = new HashSet<ElementId>();
            var queue   = new Queue<Element>();
            foreach (var id in RouteSession.ElementIds)
            {
                var owned = RouteSession.Document.GetElement(id);
                // Seeds are session ids whose element RouteSession.Owns accepts; a duplicate id
                // fails visited.Add and is skipped.
                if (RouteSession.Owns(owned) && visited.Add(owned.Id))
                {
                    result.Add(owned); queue.Enqueue(owned);
                }
            }
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                var mgr = GetConnectorManager(cur);
                if (mgr == null) continue;
                foreach (Connector conn in mgr.Connectors)
                {
                    // AllRefs of an unconnected connector is not walked, so open ends add nothing.
                    if (!conn.IsConnected) continue;
                    var iter = conn.AllRefs.ForwardIterator();
                    while (iter.MoveNext())
                    {
                        var neighbour = ((Connector)iter.Current).Owner;
                        // Elements outside the session stop the search, so the graph never spreads
                        // into unrelated systems.
                        if (!RouteSession.Owns(neighbour)) continue;
                        // A neighbour is marked visited before the type test, so a non-duct,
                        // non-family element is recorded once and never queued.
                        if (!visited.Add(neighbour.Id)) continue;
                        if (neighbour is Duct || neighbour is FamilyInstance)
                        { result.Add(neighbour); queue.Enqueue(neighbour); }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Draws three colored model lines at an element's local frame: the instance transform for
        /// family instances, or a frame built on the curve for ducts and other MEP curves.
        /// </summary>
        private static void DrawElementAxes(Document doc, Element el, double length, View view)
        {
            XYZ origin, bx, by, bz;

            if (el is FamilyInstance fi)
            {
                var tr = fi.GetTransform();
                origin = tr.Origin;
                bx = tr.BasisX;
                by = tr.BasisY;
                bz = tr.BasisZ;
            }
            else if (el is MEPCurve mep)
            {
                var lc = mep.Location as LocationCurve;
                if (lc?.Curve == null) return;
                // Normalized parameter 0.5 puts the origin at the curve's midpoint.
                origin = lc.Curve.Evaluate(0.5, true);
                bx = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                // A zero-length curve has no direction, so nothing is drawn.
                if (bx.GetLength() < 1e-6) return;
                bx = bx.Normalize();
                // Crossing with world Z gives a side axis unless the curve is nearly vertical (|Z|
                // of 0.9 or more), where world X is used so the cross product does not vanish.
                var tempY = (Math.Abs(bx.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(bx).Normalize();
                by = tempY;
                // bz completes a right-handed frame from the curve axis and the side axis.
                bz = bx.CrossProduct(by).Normalize();
            }
            else return;

            // Red, green and blue mark X, Y and Z, matching the labels in GetElementDebugInfo.
            DrawAxisLine(doc, origin, bx, length, new Color(255, 0, 0), view);
            DrawAxisLine(doc, origin, by, length, new Color(0, 200, 0), view);
            DrawAxisLine(doc, origin, bz, length, new Color(0, 0, 255), view);
        }

        /// <summary>
        /// Creates one model curve from start along dir and, when a view is given, colors it there
        /// with a heavy line weight.
        /// </summary>
        private static void DrawAxisLine(
            Document doc, XYZ start, XYZ dir, double length, Color color, View view)
        {
            try
            {
                // Line.CreateBound rejects degenerate lines, so zero or near-zero directions and
                // lengths return early.
                if (dir.GetLength() < 1e-6) return;
                var end = start + dir.Normalize() * length;
                if (start.DistanceTo(end) < 1e-6) return;
                var line = Line.CreateBound(start, end);

                // The plane normal is perpendicular to dir, so the line lies in the sketch plane
                // as NewModelCurve requires; the helper axis is picked as in DrawElementAxes.
                var normal = dir.CrossProduct(Math.Abs(dir.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).Normalize();
                var plane = Plane.CreateByNormalAndOrigin(normal, start);
                var sketchPlane = SketchPlane.Create(doc, plane);

                // Always create ModelCurve; colored in the given view
                var mline = doc.Create.NewModelCurve(line, sketchPlane);
                // Without a view the curve keeps its default graphics.
                if (mline == null || view == null) return;

                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(color);
                ogs.SetProjectionLineWeight(7);
                // The override only applies in the given view; other views show the curve
                // normally.
                view.SetElementOverrides(mline.Id, ogs);
            }
            catch { }
        }

        /// <summary>
        /// Draws each connector's coordinate system at its origin, using the same color scheme as
        /// the element axes.
        /// </summary>
        private static void DrawConnectorAxes(Document doc, Element el, View view)
        {
            // Draw model lines at each connector origin so Connector CoordinateSystem axes are visible
            var mgr = GetConnectorManager(el);
            if (mgr == null) return;
            foreach (Connector conn in mgr.Connectors)
            {
                try
                {
                    var cs  = conn.CoordinateSystem;
                    var orig = cs.Origin;
                    // 150.0 / 304.8 converts 150 mm to Revit's internal feet, about 0.492 ft.
                    DrawAxisLine(doc, orig, cs.BasisX, 150.0 / 304.8, new Color(255, 0, 0),   view);
                    DrawAxisLine(doc, orig, cs.BasisY, 150.0 / 304.8, new Color(0, 200, 0),   view);
                    DrawAxisLine(doc, orig, cs.BasisZ, 150.0 / 304.8, new Color(0, 0, 255),   view);
                }
                catch { }
            }
        }

        private static string GetElementLabel(Element el)
        {
            // Family instances are labeled by family name, falling back to a fixed text when there
            // is no symbol; other elements use their .NET type name.
            if (el is FamilyInstance fi)
                return fi.Symbol?.FamilyName ?? "FamilyInstance";
            return el.GetType().Name;
        }

        private static string GetElementDebugInfo(Element el)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Id: {el.Id.IntegerValue}");

            if (el is FamilyInstance fi)
            {
                var tr = fi.GetTransform();
                sb.AppendLine($"Origin : {FmtV(tr.Origin)}");
                sb.AppendLine($"BasisX : {FmtV(tr.BasisX)}  ← Red");
                sb.AppendLine($"BasisY : {FmtV(tr.BasisY)}  ← Green");
                sb.AppendLine($"BasisZ : {FmtV(tr.BasisZ)}  ← Blue");

                // The built-in size parameter is tried first, then a parameter looked up by name.
                var sizeParam = fi.get_Parameter(CommonParameters.SizeId)
                                ?? fi.LookupParameter(CommonParameters.Size);
                if (sizeParam != null) sb.AppendLine($"Size   : {sizeParam.AsString()}");

                var dW = fi.Get(BusbarParameter.DWidth);
                var dH = fi.Get(BusbarParameter.DHeight);
                // Lengths are stored in feet; ×304.8 gives mm, and F0 rounds, e.g. 0.5 ft is 152.4
                // mm and prints as 152.
                if (dW != null) sb.AppendLine($"D_Width : {dW.AsDouble() * 304.8:F0} mm");
                if (dH != null) sb.AppendLine($"D_Height: {dH.AsDouble() * 304.8:F0} mm");
            }
            else if (el is MEPCurve mep)
            {
                var lc = mep.Location as LocationCurve;
                if (lc?.Curve != null)
                {
                    var start = lc.Curve.GetEndPoint(0);
                    var end   = lc.Curve.GetEndPoint(1);
                    var dir   = (end - start).Normalize();
                    sb.AppendLine($"Start : {FmtV(start)}");
                    sb.AppendLine($"End   : {FmtV(end)}");
                    sb.AppendLine($"Dir   : {FmtV(dir)}  ← Red (BasisX)");
                }

                var wp = el.LookupParameter(CommonParameters.Width);
                var hp = el.LookupParameter(CommonParameters.Height);
                if (wp != null) sb.AppendLine($"Width : {wp.AsDouble() * 304.8:F0} mm");
                if (hp != null) sb.AppendLine($"Height: {hp.AsDouble() * 304.8:F0} mm");
            }

            // Connector CoordinateSystems
            var mgr = GetConnectorManager(el);
            if (mgr != null)
            {
                // ci goes up even when a connector throws, so the printed indices follow
                // enumeration order.
                int ci = 0;
                foreach (Connector conn in mgr.Connectors)
                {
                    try
                    {
                        var cs = conn.CoordinateSystem;
                        sb.AppendLine($"--- Connector[{ci}] ---");
                        sb.AppendLine($"  Origin : {FmtV(cs.Origin)}");
                        sb.AppendLine($"  BasisX : {FmtV(cs.BasisX)}  ← Red");
                        sb.AppendLine($"  BasisY : {FmtV(cs.BasisY)}  ← Green");
                        sb.AppendLine($"  BasisZ : {FmtV(cs.BasisZ)}  ← Blue");
                    }
                    catch { }
                    ci++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Three decimals in feet; a null vector prints as null instead of throwing.
        /// </summary>
        private static string FmtV(XYZ v) =>
            v != null ? $"({v.X:F3}, {v.Y:F3}, {v.Z:F3})" : "null";

        /// <summary>
        /// Swaps width and height on a family instance. The D width and height parameters are
        /// preferred, with the busduct ones as fallback. Example: 0.8 × 0.4 ft becomes 0.4 × 0.8
        /// ft.
        /// </summary>
        private static void ChangeSize(FamilyInstance fi)
        {
            try
            {
                var wp = fi.Get(BusbarParameter.DWidth) ?? fi.Get(BusbarParameter.BusductWidth);
                var hp = fi.Get(BusbarParameter.DHeight) ?? fi.Get(BusbarParameter.BusductHeight);
                // A missing or read-only parameter leaves the instance unchanged.
                if (wp == null || hp == null || wp.IsReadOnly || hp.IsReadOnly) return;
                double wVal = wp.AsDouble(), hVal = hp.AsDouble();
                wp.Set(hVal); hp.Set(wVal);
            }
            catch { }
        }

        /// <summary>
        /// FixTransitionAngles calls with a statically typed Element, so overload resolution always
        /// lands here; the runtime check sends family instances to the other overload.
        /// </summary>
        private static void ChangeSize(Element element)
        {
            if (element is FamilyInstance fi) { ChangeSize(fi); return; }
            try
            {
                var wp = element.LookupParameter(CommonParameters.Width);
                var hp = element.LookupParameter(CommonParameters.Height);
                // Ducts and other non-family elements use the named Width and Height parameters,
                // with no read-only check before Set.
                if (wp == null || hp == null) return;
                double wVal = wp.AsDouble(), hVal = hp.AsDouble();
                wp.Set(hVal); hp.Set(wVal);
            }
            catch { }
        }

        /// <summary>
        /// True only for family instances in the duct fitting category whose family name contains a
        /// fixed marker string; any exception counts as false.
        /// </summary>
        private static bool IsVelverenDuctFitting(Element e)
        {
            try
            {
                return e is FamilyInstance fi
                    && fi.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_DuctFitting
                    && fi.Symbol.FamilyName.Contains("VELVEREN");
            }
            catch { return false; }
        }

        /// <summary>
        /// Only ducts and family instances with an MEP model yield a manager. Every walker treats
        /// null as a dead end.
        /// </summary>
        private static ConnectorManager GetConnectorManager(Element el)
        {
            if (el is Duct duct) return duct.ConnectorManager;
            if (el is FamilyInstance fi2) return fi2.MEPModel?.ConnectorManager;
            return null;
        }

        // ── End block: swap sizes, remove TransitionAngle, reconnect ──
        /// <summary>
        /// Finds all transition angles, removes them in TJ-segment-aware manner.
        /// Treats consecutive segments between TransitionAngles as continuous route for size swap.
        /// Handles both pure TJ and mixed TJ+Cross topologies correctly.
        /// </summary>
        private static void FixTransitionAngles(
            List<FamilyInstance> allTAs,
            Document doc)
        {
            if (allTAs.Count == 0) return;

            // ── Step 0: Capture TransitionAngle connection pairs BEFORE deleting ──
            // Essential for Cross parallel branches with multiple TAs.
            // After deleting TA, WalkUntilTA on remaining TA returns null — breaking connect.
            var taConnectPairs = new System.Collections.Generic.List<(Connector A, Connector B)>();
            // Each pair holds the neighbour connectors facing one angle. Angles with fewer than
            // two connected neighbours, or whose facing connectors are not found, get no pair and
            // are not rejoined in Phase C.
            foreach (var ta in allTAs)
            {
                GetTwoSides(ta, out var sideA, out var sideB);
                if (sideA == null || sideB == null) continue;
                var connA = FindConnectorConnectedTo(sideA, ta.Id);
                var connB = FindConnectorConnectedTo(sideB, ta.Id);
                if (connA != null && connB != null)
                    taConnectPairs.Add((connA, connB));
            }

            // ── Phase A: Swap sizes ────────────────────────────────────────

            var taHandled = new HashSet<ElementId>();
            // taHandled ensures each angle drives at most one swap, whether it starts the walk or
            // is the far end of another angle's walk.
            foreach (var currentTA in allTAs)
            {
                if (taHandled.Contains(currentTA.Id)) continue;
                taHandled.Add(currentTA.Id);

                GetTwoSides(currentTA, out var sideA, out var sideB);

                // Walk from sideA until we hit a TA
                FamilyInstance otherTA = null;
                System.Collections.Generic.List<Element> chainFromA = null;

                if (sideA != null)
                {
                    // An angle already handled is not a valid partner; discarding it lets the
                    // search try sideB.
                    chainFromA = WalkUntilTA(sideA, currentTA.Id, out otherTA);
                    if (otherTA != null && taHandled.Contains(otherTA.Id))
                        otherTA = null;
                }

                // If sideA didn't hit a TA, try sideB
                if (otherTA == null && sideB != null)
                {
                    // Replaces the sideA chain. A chain is kept only when it ends at an unhandled
                    // angle; otherwise otherTA stays null and the single-angle branch runs.
                    chainFromA = WalkUntilTA(sideB, currentTA.Id, out otherTA);
                    if (otherTA != null && taHandled.Contains(otherTA.Id))
                        otherTA = null;
                }

                // Two angles bounding one run. Example: TA1–duct–elbow–duct–TA2: the walk from TA1
                // returns [duct, elbow, duct], all three are swapped, and TA2 is marked handled so
                // the run is not swapped back.
                if (otherTA != null)
                {
                    taHandled.Add(otherTA.Id);

                    // Swap size ONLY on chain between {A, B}
                    if (chainFromA != null)
                    {
                        foreach (var el in chainFromA)
                        {
                            ChangeSize(el);
                            Dbg("Swap (2-TA)", $"{GetElementLabel(el)} Id={el.Id.IntegerValue}");
                        }
                    }
                    continue;
                }

                // End-TA or segment between cross-parallel branches
                Element startEl = null;
                // Junction status counts the angle's own connection, since nothing has been
                // deleted yet.
                if (sideA != null && sideB != null)
                {
                    var aIsComponent = sideA is FamilyInstance za && IsJunctionFitting(za);
                    var bIsComponent = sideB is FamilyInstance zb && IsJunctionFitting(zb);
                    // When only one side is a junction (3+ connections), the other side is the run
                    // that gets swapped.
                    if (aIsComponent && !bIsComponent) startEl = sideB;
                    else if (!aIsComponent && bIsComponent) startEl = sideA;
                    else
                    {
                        // When both or neither side is a junction, the side whose width is smaller
                        // than its height is swapped; if both or neither is, sideA is used.
                        var aWrong = IsWrongOrientation(sideA);
                        var bWrong = IsWrongOrientation(sideB);
                        if (aWrong && !bWrong) startEl = sideA;
                        else if (!aWrong && bWrong) startEl = sideB;
                        else startEl = sideA;
                    }
                }
                else startEl = sideA ?? sideB;

                if (startEl != null)
                {
                    // An invalid target id matches no element, so the walk stops at any angle or
                    // junction and the hit flag is ignored.
                    foreach (var el in WalkChain(startEl, currentTA.Id,
                        ElementId.InvalidElementId, out _))
                    {
                        ChangeSize(el);
                        Dbg("Swap (1-TA)", $"{GetElementLabel(el)} Id={el.Id.IntegerValue}");
                    }
                }
            }

            // ── Phase B: Delete ALL TAs ────────────────────────────────────

            foreach (var ta in allTAs)
                if (doc.GetElement(ta.Id) != null)
                {
                    // Deleted only after every walk is finished, because the walks and junction
                    // counts depend on the angles still being connected.
                    doc.Delete(ta.Id);
                }

            // ── Phase C: Reconnect using captured TA connection pairs ─────

            foreach (var (connA, connB) in taConnectPairs)
            {
                try
                {
                    // Both connectors were freed by the deletions; a pair where either end is
                    // already connected is left as it is.
                    if (!connA.IsConnected && !connB.IsConnected)
                    {
                        // The connection is made from the duct side when connA belongs to a duct,
                        // otherwise from connB.
                        if (connA.Owner is Duct) connA.ConnectTo(connB);
                        else connB.ConnectTo(connA);
                    }
                }
                catch (Exception ex)
                {
                    // Rethrowing leaves the caller's transaction uncommitted, so the deletions and
                    // swaps roll back with it.
                    throw new System.InvalidOperationException(
                        "Could not reconnect the route after TransitionAngle cleanup.", ex);
                }
            }

            // Regenerates so the caller's validity checks and commit see the updated connections.
            doc.Regenerate();
        }

        /// <summary>
        /// Walks from start element along the chain, stopping when it hits a TransitionAngle.
        /// Treats Cross/TJ components as segment boundaries.
        /// </summary>
        private static System.Collections.Generic.List<Element> WalkUntilTA(
            Element start,
            ElementId prevId,
            out FamilyInstance foundTA)
        {
            // Follows one path, taking the first unvisited duct or family instance at each step,
            // and collects the elements up to the first angle, which is reported through foundTA.
            var result = new System.Collections.Generic.List<Element>();
            var visited = new HashSet<ElementId>();
            foundTA = null;
            // Seeding the previous id stops the walk from stepping straight back into the angle it
            // started from.
            if (prevId != null) visited.Add(prevId);

            Element cur = start;
            while (cur != null)
            {
                // An element outside the session ends the walk with foundTA null.
                if (!RouteSession.Owns(cur)) break;
                // A repeated id means a loop; the walk ends there.
                if (!visited.Add(cur.Id)) break;

                // TA = stop
                if (cur is FamilyInstance ta && IsTransitionAngle(ta))
                {
                    // The angle itself is not added to the result.
                    foundTA = ta;
                    break;
                }

                // TJ/Cross = stop — segment boundary
                if (cur is FamilyInstance fi2 && IsJunctionFitting(fi2))
                {
                    // A junction also ends the walk, with foundTA null, so swaps never cross a
                    // branch point.
                    break;
                }

                result.Add(cur);

                Element next = null;
                var mgr = GetConnectorManager(cur);
                if (mgr == null) break;
                foreach (Connector conn in mgr.Connectors)
                {
                    if (!conn.IsConnected) continue;
                    var iter = conn.AllRefs.ForwardIterator();
                    while (iter.MoveNext())
                    {
                        var neighbour = ((Connector)iter.Current).Owner;
                        if (visited.Contains(neighbour.Id)) continue;
                        if (!(neighbour is Duct) && !(neighbour is FamilyInstance)) continue;

                        // Only the first match in connector order is followed; other branches are
                        // ignored.
                        next = neighbour;
                        break;
                    }
                    if (next != null) break;
                }

                cur = next;
            }

            return result;
        }

        /// <summary>
        /// Returns the first two neighbour elements in connector order, skipping references to the
        /// angle itself. With fewer than two connected neighbours, sideB (or both sides) stays
        /// null.
        /// </summary>
        private static void GetTwoSides(FamilyInstance ta, out Element sideA, out Element sideB)
        {
            sideA = null; sideB = null;
            var mgr = ta.MEPModel?.ConnectorManager;
            if (mgr == null) return;

            foreach (Connector conn in mgr.Connectors)
            {
                if (!conn.IsConnected) continue;
                var iter = conn.AllRefs.ForwardIterator();
                while (iter.MoveNext())
                {
                    var neighbour = ((Connector)iter.Current).Owner;
                    if (neighbour.Id == ta.Id) continue;
                    if (sideA == null) sideA = neighbour;
                    else if (sideB == null) { sideB = neighbour; return; }
                }
            }
        }

        /// <summary>
        /// Finds the connector on el that is connected to target element by ElementId.
        /// </summary>
        private static Connector FindConnectorConnectedTo(Element el, ElementId targetId)
        {
            // Returns the first connector on el with a reference owned by targetId; null when el
            // has no manager or no such link.
            var mgr = GetConnectorManager(el);
            if (mgr == null) return null;
            foreach (Connector conn in mgr.Connectors)
            {
                if (!conn.IsConnected) continue;
                var iter = conn.AllRefs.ForwardIterator();
                while (iter.MoveNext())
                {
                    if (((Connector)iter.Current).Owner.Id == targetId) return conn;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks from start following connectors, stopping at a TransitionAngle or at
        /// a Cross/TJ node (which is not traversed). Does NOT add the stop element to result.
        /// </summary>
        private static System.Collections.Generic.List<Element> WalkChain(
            Element start,
            ElementId prevId,
            ElementId targetTAId,
            out bool hitTargetTA)
        {
            // Same path rule as WalkUntilTA. hitTargetTA is true only when the stopping angle has
            // targetTAId; no angle is ever added to the result.
            var result = new System.Collections.Generic.List<Element>();
            var visited = new HashSet<ElementId>();
            hitTargetTA = false;
            if (prevId != null) visited.Add(prevId);

            Element cur = start;

            while (cur != null)
            {
                if (!RouteSession.Owns(cur)) break;
                if (!visited.Add(cur.Id)) break;

                // Hit a TransitionAngle?
                if (cur is FamilyInstance ta && IsTransitionAngle(ta))
                {
                    // The target angle and any other angle both end the walk; only the flag
                    // differs.
                    if (targetTAId != null && cur.Id == targetTAId)
                    {
                        hitTargetTA = true;
                        break; // stop — don't traverse beyond target TA
                    }
                    // Other TA: stop here
                    break;
                }

                // Hit a Cross/TJ node? Stop — segment boundary
                if (cur is FamilyInstance fi2 && IsJunctionFitting(fi2))
                {
                    break; // Don't traverse through Cross/TJ; separate segments
                }

                result.Add(cur);

                Element next = null;
                var mgr = GetConnectorManager(cur);
                if (mgr == null) break;
                foreach (Connector conn in mgr.Connectors)
                {
                    if (!conn.IsConnected) continue;
                    var iter = conn.AllRefs.ForwardIterator();
                    while (iter.MoveNext())
                    {
                        var neighbour = ((Connector)iter.Current).Owner;
                        if (visited.Contains(neighbour.Id)) continue;
                        if (!(neighbour is Duct) && !(neighbour is FamilyInstance)) continue;
                        next = neighbour;
                        break;
                    }
                    if (next != null) break;
                }

                cur = next;
            }

            return result;
        }

        /// <summary>
        /// True when width is below height by more than 1e-6, e.g. 0.3 × 0.6 ft. Equal sizes,
        /// missing parameters or any exception give false.
        /// </summary>
        private static bool IsWrongOrientation(Element el)
        {
            try
            {
                double w, h;
                if (el is FamilyInstance ff)
                {
                    // Family instances use the same parameter preference as ChangeSize, so the
                    // test matches what a swap would change.
                    var wp = ff.Get(BusbarParameter.DWidth) ?? ff.Get(BusbarParameter.BusductWidth);
                    var hp = ff.Get(BusbarParameter.DHeight) ?? ff.Get(BusbarParameter.BusductHeight);
                    if (wp == null || hp == null) return false;
                    w = wp.AsDouble(); h = hp.AsDouble();
                }
                else
                {
                    var wp = el.LookupParameter(CommonParameters.Width);
                    var hp = el.LookupParameter(CommonParameters.Height);
                    if (wp == null || hp == null) return false;
                    w = wp.AsDouble(); h = hp.AsDouble();
                }
                return w < h - 1e-6;
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches either family-name spelling, case-insensitively, before trying the size-string
        /// test.
        /// </summary>
        internal static bool IsTransitionAngle(FamilyInstance fi)
        {
            try
            {
                var familyName = fi.Symbol?.FamilyName ?? "";
                if (familyName.IndexOf("TransitionAngle", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (familyName.IndexOf("Transition Angle", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                string dbg;
                if (IsSizeTrans(fi, out dbg)) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true if the element is a Cross or TJ junction fitting (3+ connections).
        /// </summary>
        private static bool IsJunctionFitting(FamilyInstance fi)
        {
            // Counts connected connectors: a tee or cross reaches three, while an elbow or
            // straight transition has at most two.
            try
            {
                var mgr = fi.MEPModel?.ConnectorManager;
                if (mgr == null) return false;

                int connectedCount = 0;
                foreach (var obj in mgr.Connectors)
                {
                    var conn = (Connector)obj;
                    if (conn.IsConnected) connectedCount++;
                }
                return connectedCount >= 3;
            }
            catch { return false; }
        }

        /// <summary>
        /// Fills log with the parsing trace; the result depends only on the parsed sizes.
        /// </summary>
        private static bool IsSizeTrans(FamilyInstance fi, out string log)
        {
            log = "";
            try
            {
                var sizeParam = fi.get_Parameter(CommonParameters.SizeId)
                                ?? fi.LookupParameter(CommonParameters.Size);

                if (sizeParam == null || sizeParam.StorageType != StorageType.String)
                {
                    log = "Size parameter not found or wrong type.";
                    return false;
                }

                var raw = sizeParam.AsString();
                log = $"Raw Size: \"{raw}\"";

                if (string.IsNullOrWhiteSpace(raw)) return false;

                // Exactly one hyphen is required; a size with more or no hyphens is not a
                // transition.
                var parts = raw.Split('-');
                if (parts.Length != 2)
                {
                    log += $"\nSplit on '-' gave {parts.Length} parts (expected 2).";
                    return false;
                }

                if (!TryParseWH(parts[0], out var w1, out var h1))
                {
                    log += $"\nCould not parse first half: \"{parts[0]}\"";
                    return false;
                }

                if (!TryParseWH(parts[1], out var w2, out var h2))
                {
                    log += $"\nCould not parse second half: \"{parts[1]}\"";
                    return false;
                }

                log += $"\nParsed: [{w1} x {h1}]  —  [{w2} x {h2}]";

                // Both halves must be the same rectangle turned 90°, within 1 unit, and not
                // square. Example "400x200-200x400" is true; "300x300-300x300" and
                // "400x200-400x200" are false.
                var isTrans = Math.Abs(w1 - h2) < 1 && Math.Abs(h1 - w2) < 1 && Math.Abs(w1 - h1) >= 1;
                log += $"\nisTrans = {isTrans}";
                return isTrans;
            }
            catch (Exception ex)
            {
                log = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Splits at the first separator in list order found in the trimmed text, then parses a
        /// leading number from each side.
        /// </summary>
        private static bool TryParseWH(string part, out double w, out double h)
        {
            w = h = 0;
            part = part.Trim();
            string[] sizeParts = null;
            foreach (var sep in new[] { " x ", " X ", "mmx", "MMX", "x", "X", "×" })
            {
                // Case-insensitive search makes the upper- and lower-case separators match alike.
                // Example "400mmx200mm": "mmx" at index 3 gives "400" and "200mm", parsed as 400
                // and 200.
                var idx = part.IndexOf(sep, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    sizeParts = new[] { part.Substring(0, idx), part.Substring(idx + sep.Length) };
                    break;
                }
            }
            // No separator means the text is not a width-by-height pair.
            if (sizeParts == null || sizeParts.Length != 2) return false;
            return TryParseNumeric(sizeParts[0], out w) && TryParseNumeric(sizeParts[1], out h);
        }

        private static bool TryParseNumeric(string s, out double value)
        {
            value = 0;
            // Takes only leading digits with an optional '.' or ',' fraction, so trailing units
            // are ignored and a leading sign fails, e.g. "12,5 mm" gives 12.5.
            var m = System.Text.RegularExpressions.Regex.Match(s.Trim(), @"^[\d]+([.,][\d]+)?");
            if (!m.Success) return false;
            // The comma becomes a dot, so the invariant culture reads both decimal styles the same
            // way.
            return double.TryParse(
                m.Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        public UpdaterId GetUpdaterId()              => _updaterId;
        /// <summary>
        /// Revit orders updater execution by this priority group.
        /// </summary>
        public ChangePriority GetChangePriority()    => ChangePriority.MEPSystems;
        public string GetUpdaterName()               => "VELVEREN Busbar Plugin V2 Duct Updater";
        public string GetAdditionalInformation()     => "Collects route elements for verified route completion.";

        public static void Register(AddInId addInId)
        {
            var ductUpdater = new DuctUpdater(addInId);
            UpdaterRegistry.RegisterUpdater(ductUpdater);
            // Only duct additions trigger the updater; new family instances do not call Execute.
            var filter = new ElementClassFilter(typeof(Duct));
            UpdaterRegistry.AddTrigger(ductUpdater.GetUpdaterId(), filter,
                Element.GetChangeTypeElementAddition());
        }

        public static void Unregister()
        {
            // Skipped when Register never ran or the updater is no longer registered; an
            // ArgumentException from Revit is swallowed.
            if (_updaterId != null && UpdaterRegistry.IsUpdaterRegistered(_updaterId))
            {
                try { UpdaterRegistry.UnregisterUpdater(_updaterId); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            }
        }
    }
}
