/*
 * Joins, separates and relabels plugin elements through their Revit connectors. Connect
 * brute-forces the closest connector pair between two elements. If that pair is not already close
 * and roughly opposed, it moves and rotates the second element onto the first and checks again
 * with a stricter angle. It then strips the pair's other connections before joining them.
 * AlignElements, CleanupConnector and Sanitize serve Connect. Moves, rotations, connections and
 * parameter writes change the model, so Revit needs an open transaction around these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public static class BusbarElementConnectionManager
    {
        /// <summary>
        /// Revit lengths are in feet, so 0.05 ft is about 15 mm of allowed gap between connector
        /// origins.
        /// </summary>
        private const double DistanceTolerance = 0.05;
        /// <summary>
        /// A dot product of the two connector Z axes below -0.7 means the axes are more than about
        /// 134 degrees apart. This looser test only decides whether alignment can be skipped.
        /// </summary>
        private const double InitialDirectionTolerance = -0.7;
        /// <summary>
        /// Stricter test applied after alignment: below -0.99, or more than about 172 degrees
        /// apart.
        /// </summary>
        private const double FinalDirectionTolerance   = -0.99;

        /// <summary>
        /// Connects two already-placed plugin elements by aligning and
        /// connecting their nearest compatible connectors.
        /// Returns true if a connection was made, false if no valid
        /// connection could be established.
        /// </summary>
        public static bool Connect(Document doc, Element first, Element second)
        {
            if (doc == null || first == null || second == null) return false;
            // An element cannot be connected to itself.
            if (first.Id == second.Id) return false;
            if (!RevitHelper.IsValidElement(first) || !RevitHelper.IsValidElement(second)) return false;

            var connectorsA = RevitHelper.GetConnectors(first);
            var connectorsB = RevitHelper.GetConnectors(second);
            if (connectorsA.Count == 0 || connectorsB.Count == 0) return false;

            // Auto-detect the nearest pair of connectors.
            Connector closestRef = null;
            Connector closestTarget = null;
            double closestDistance = double.MaxValue;

            // Every pair is compared, so the cost is the product of the two connector counts. On
            // equal distances, the first pair found is kept.
            foreach (var ca in connectorsA)
                foreach (var cb in connectorsB)
                {
                    double d = ca.Origin.DistanceTo(cb.Origin);
                    if (d < closestDistance)
                    {
                        closestDistance = d;
                        closestRef = ca;
                        closestTarget = cb;
                    }
                }

            if (closestRef == null || closestTarget == null) return false;

            // Align only if the pair isn't already close and facing opposite.
            bool isWithinDistance = Sanitize(closestDistance) <= DistanceTolerance;
            bool isFacingOpposite =
                closestRef.CoordinateSystem.BasisZ.DotProduct(
                    closestTarget.CoordinateSystem.BasisZ) < InitialDirectionTolerance;

            // Example: a pair 0.02 ft apart with a Z dot product of -0.8 passes both tests and is
            // connected without moving anything. A dot product of -0.5 forces alignment.
            if (!isWithinDistance || !isFacingOpposite)
            {
                // Only the second element is moved; the first stays where it is.
                AlignElements(doc, closestRef, closestTarget, second);

                // Distance and facing are measured again after alignment. If they still fail,
                // nothing is connected, but the moved element stays where alignment left it.
                closestDistance = closestRef.Origin.DistanceTo(closestTarget.Origin);
                isWithinDistance = Sanitize(closestDistance) <= DistanceTolerance;
                isFacingOpposite =
                    closestRef.CoordinateSystem.BasisZ.DotProduct(
                        closestTarget.CoordinateSystem.BasisZ) < FinalDirectionTolerance;
            }

            if (!isWithinDistance || !isFacingOpposite) return false;

            try
            {
                // Each side drops any link to a third element, so the chosen pair ends up only
                // with each other.
                CleanupConnector(closestRef, second.Id);
                CleanupConnector(closestTarget, first.Id);

                closestRef.ConnectTo(closestTarget);
                
                // Reset colors since connection was made
                BusbarPluginV2_R19_R20_R21.Helpers.RevitHelper.ResetElementColor(doc, first);
                BusbarPluginV2_R19_R20_R21.Helpers.RevitHelper.ResetElementColor(doc, second);
                
                return true;
            }
            catch
            {
                // Any failure while disconnecting, connecting or recoloring is reported as false.
                // Work done before the failure is not undone here.
                return false;
            }
        }

        /// <summary>
        /// Disconnects every neighbour directly connected to this element.
        /// </summary>
        public static void DisconnectAllNeighbors(Element element)
        {
            if (element == null) return;

            // Only direct neighbours are collected; their connectors become the candidates to
            // detach.
            var neighbours = RevitHelper.GetDirectlyConnectedElements(element, false);
            var connectorsA = RevitHelper.GetConnectors(element);
            var candidates = new List<Connector>();

            foreach (var n in neighbours)
                candidates.AddRange(RevitHelper.GetConnectors(n));

            foreach (var ca in connectorsA)
                foreach (var cb in candidates)
                {
                    try
                    {
                        // Two connectors count as joined when ModifyPoint gives origins with equal
                        // string forms. Errors are swallowed so that one failed disconnect does
                        // not stop the rest.
                        if (RevitHelper.ModifyPoint(ca.Origin).ToString() ==
                            RevitHelper.ModifyPoint(cb.Origin).ToString())
                        {
                            ca.DisconnectFrom(cb);
                        }
                    }
                    catch { }
                }
        }

        /// <summary>
        /// Stamps one fresh LineId on every element connected to the given root.
        /// </summary>
        public static void SyncLineId(Document doc, Element root)
        {
            if (root == null) return;

            // The id is "Line-" plus the first eight upper-case characters of a new Guid string.
            // Each call makes a new id, which is shared by the whole connected set.
            string lineId = "Line-" + Guid.NewGuid().ToString().ToUpper().Substring(0, 8);

            foreach (var el in RevitHelper.GetAllConnectedElements(root, false))
            {
                try
                {
                    Parameter p = el.Get(BusbarParameter.LineId);
                    // Elements that lack the parameter or have it read-only keep their old value.
                    if (p != null && !p.IsReadOnly) p.Set(lineId);
                }
                catch { }
            }
        }

        // -----------------------------------------------------------------
        // Private Helper Methods (Math & Alignment)
        // -----------------------------------------------------------------

        private static void AlignElements(
            Document doc,
            Connector refConnector,
            Connector targetConnector,
            Element targetElement)
        {
            // Moves the target element so its connector origin lands on the reference connector's
            // origin.
            XYZ translation = refConnector.Origin - targetConnector.Origin;
            ElementTransformUtils.MoveElement(doc, targetElement.Id, translation);
            doc.Regenerate();

            // Elements that are not family instances are only translated, never rotated.
            if (!(targetElement is FamilyInstance)) return;

            XYZ refZ = refConnector.CoordinateSystem.BasisZ;
            XYZ[] axes =
            {
                targetConnector.CoordinateSystem.BasisX,
                targetConnector.CoordinateSystem.BasisY,
                targetConnector.CoordinateSystem.BasisZ
            };

            bool orientationMatched = false;

            // Tries the target connector's X, Y and Z axes in turn as hinges. Around each hinge it
            // rotates one degree per step, up to 360 steps, and stops once its Z axis is opposite
            // the reference Z to within 0.001.
            for (int i = 0; i < axes.Length && !orientationMatched; i++)
            {
                Line rotationAxis = Line.CreateBound(
                    targetConnector.Origin,
                    targetConnector.Origin + axes[i]);

                for (int j = 1; j <= 360; j++)
                {
                    if (Math.Abs(
                        targetConnector.CoordinateSystem.BasisZ.Normalize().DotProduct(refZ) + 1) < 0.001)
                    {
                        orientationMatched = true;
                        break;
                    }

                    ElementTransformUtils.RotateElement(
                        doc,
                        targetElement.Id,
                        rotationAxis,
                        Math.PI / 180.0);

                    doc.Regenerate();
                }
            }

            // Re-position after rotation.
            translation = refConnector.Origin - targetConnector.Origin;
            ElementTransformUtils.MoveElement(doc, targetElement.Id, translation);
            doc.Regenerate();
        }

        /// <summary>
        /// Other connectors of the same element and the intended partner are skipped; every other
        /// link is removed. Failed disconnects are ignored.
        /// </summary>
        private static void CleanupConnector(Connector con, ElementId intendedPartnerId)
        {
            if (con == null || !con.IsConnected) return;

            foreach (Connector existing in con.AllRefs)
            {
                var owner = existing?.Owner;
                if (owner == null) continue;
                if (owner.Id == con.Owner.Id) continue;
                if (owner.Id == intendedPartnerId) continue;

                try { con.DisconnectFrom(existing); }
                catch { }
            }
        }
        /// <summary>
        /// Any value whose default string form uses exponent notation, for example 3E-07, returns
        /// 0. Any value within 0.0001 of zero also returns 0. Everything else passes through
        /// unchanged.
        /// </summary>
        private static double Sanitize(double input)
        {
            if (input.ToString().Contains("E")) return 0.0;
            if (Math.Abs(input) < 0.0001) return 0.0;
            return input;
        }
    }
}
