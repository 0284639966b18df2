/*
 * Places support family instances at even spacing along each straight segment of a connected
 * busbar route, using one support choice for horizontal segments and another for vertical ones.
 * PlaceAlongRoute gathers the route from a seed element and resolves both choices to a family
 * symbol plus offsets through ResolveSymbol. It then hands each two-connector straight segment to
 * PlaceAlongSegment, which creates or copies instances and orients, moves and (for horizontal
 * runs) lifts them onto the host. Created ids and counts build up in one PlacementResult, and
 * after a regenerate they can be gathered into a single group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public class BusbarSupportPlacementManager
    {
        /// <summary>
        /// Holds a resolved support choice; a null Symbol means nothing is placed for that
        /// orientation, and SourceInstanceId with ReferenceDirection are only set when an existing
        /// model instance is to be copied.
        /// </summary>
        private readonly struct ResolvedSupport
        {
            public ResolvedSupport(
                FamilySymbol symbol,
                double liftOffsetFt,
                double? rightOffsetFt,
                ElementId sourceInstanceId,
                XYZ referenceDirection)
            {
                Symbol = symbol;
                LiftOffsetFt = liftOffsetFt;
                RightOffsetFt = rightOffsetFt;
                SourceInstanceId = sourceInstanceId;
                ReferenceDirection = referenceDirection;
            }

            public FamilySymbol Symbol { get; }
            public double LiftOffsetFt { get; }
            public double? RightOffsetFt { get; }
            public ElementId SourceInstanceId { get; }
            public XYZ ReferenceDirection { get; }
        }

        private const double HorizontalLiftFt = 0.0;
        private const double PerpendicularOffsetRadians = Math.PI / 2.0;

        private readonly Document _doc;
        private readonly RevitUnitType _unit;

        public BusbarSupportPlacementManager(Document doc)
        {
            _doc = doc;
            _unit = new RevitUnitType(doc);
        }

        public PlacementResult PlaceAlongRoute(
            Element routeSeed,
            UI.PlaceSupportsForm.SupportSelection horizontalChoice,
            double horizontalSpacingMm,
            UI.PlaceSupportsForm.SupportSelection verticalChoice,
            double verticalSpacingMm,
            bool groupSupports = true)
        {
            var result = new PlacementResult();
            if (routeSeed == null) return result;

            // includeNonBusbar is false, so only busbar elements reached through connections from
            // the seed are processed.
            var routeElements = RevitHelper.GetAllConnectedElements(routeSeed, includeNonBusbar: false);
            if (routeElements.Count == 0) return result;

            // The first non-blank product group found on any route element guides family loading;
            // an empty string is passed when none has one.
            var productGroupName = routeElements
                .Select(e => SafeRead(e, BusbarParameter.GProductGroup))
                .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty;

            var horizontalSupport = ResolveSymbol(horizontalChoice, productGroupName, result);
            var verticalSupport = ResolveSymbol(verticalChoice, productGroupName, result);

            foreach (var element in routeElements)
            {
                if (!IsStraightTwoConnectorSegment(element, out var start, out var end))
                    continue;

                // Segments whose end heights differ by 0.01 ft or more count as vertical; a 0.005
                // ft rise still counts as horizontal.
                bool isVertical = !AlmostEqualFt(start.Z, end.Z);
                var support = isVertical ? verticalSupport : horizontalSupport;
                FamilySymbol symbol = support.Symbol;
                double spacing = isVertical ? verticalSpacingMm : horizontalSpacingMm;
                if (symbol == null || spacing <= 0) continue;
                // An inactive symbol is activated before use, including when the support is later
                // made by copying a model instance.
                if (!symbol.IsActive) symbol.Activate();

                var created = PlaceAlongSegment(
                    element,
                    start,
                    end,
                    symbol,
                    spacing,
                    isVertical,
                    support.LiftOffsetFt,
                    support.RightOffsetFt,
                    support.SourceInstanceId,
                    support.ReferenceDirection);
                result.CreatedIds.AddRange(created);
                if (isVertical) result.VerticalCount += created.Count;
                else result.HorizontalCount += created.Count;
            }

            // Regenerating here brings all moved and rotated instances up to date before they are
            // grouped.
            _doc.Regenerate();

            if (groupSupports)
                GroupCreatedSupports(result, routeElements);

            return result;
        }

        /// <summary>
        /// Checks a model-picked symbol first, then a catalog product, and returns a null symbol
        /// when the choice is missing or has neither.
        /// </summary>
        private ResolvedSupport ResolveSymbol(
            UI.PlaceSupportsForm.SupportSelection choice,
            string productGroupName,
            PlacementResult result)
        {
            if (choice == null)
                return new ResolvedSupport(null, HorizontalLiftFt, null, null, null);

            if (choice.ModelFamilySymbol != null)
                return new ResolvedSupport(
                    choice.ModelFamilySymbol,
                    choice.ModelZOffsetFt ?? 0.0,
                    choice.ModelRightOffsetFt,
                    choice.ModelSourceInstanceId,
                    choice.ModelHostDirection);

            if (choice.CatalogProduct != null)
            {
                // A blank resolved family name falls back to the product name, and a blank symbol
                // name falls back to "Standard".
                var familyName = Helpers.FamilyFileResolver.ResolveFamilyName(choice.CatalogProduct);
                if (string.IsNullOrWhiteSpace(familyName))
                    familyName = choice.CatalogProduct.ProductName;
                var symbolName = string.IsNullOrWhiteSpace(choice.CatalogProduct.ProductSymbolName)
                    ? "Standard"
                    : choice.CatalogProduct.ProductSymbolName;
                var symbol = RevitHelper.LoadFamilySymbol(_doc, familyName, symbolName, productGroupName);
                // A load failure only adds a warning; the null symbol makes PlaceAlongRoute skip
                // every segment of that orientation.
                if (symbol == null)
                    result.Warnings.Add($"Could not load support family '{familyName} : {symbolName}'.");
                return new ResolvedSupport(symbol, HorizontalLiftFt, null, null, null);
            }

            return new ResolvedSupport(null, HorizontalLiftFt, null, null, null);
        }

        /// <summary>
        /// Accepts only family instances with exactly two connectors whose offsets from the
        /// instance origin point the same or opposite way, so the connectors lie on a line through
        /// the origin; connectors at the origin itself are rejected.
        /// </summary>
        private static bool IsStraightTwoConnectorSegment(
            Element element,
            out XYZ start,
            out XYZ end)
        {
            start = end = null;
            var connectors = RevitHelper.GetConnectors(element);
            if (connectors.Count != 2) return false;

            if (!(element is FamilyInstance fi))
                return false;

            var transformOrigin = fi.GetTransform().Origin;
            var offset1 = connectors[0].Origin - transformOrigin;
            var offset2 = connectors[1].Origin - transformOrigin;
            if (offset1.GetLength() < 1e-9 || offset2.GetLength() < 1e-9)
                return false;

            var dir1 = offset1.Normalize();
            var dir2 = offset2.Normalize();
            if (!dir1.IsAlmostEqualTo(dir2) && !dir1.IsAlmostEqualTo(-dir2))
                return false;

            start = connectors[0].Origin;
            end = connectors[1].Origin;
            return true;
        }

        private static bool AlmostEqualFt(double a, double b)
        {
            const double eps = 0.01;
            return Math.Abs(a - b) < eps;
        }

        /// <summary>
        /// Flips a direction so its first component beyond 1e-9, in X, Y, Z order, is positive;
        /// (-1,0,0) becomes (1,0,0), so a segment gives the same axis whichever connector comes
        /// first.
        /// </summary>
        private static XYZ Canonicalize(XYZ dir)
        {
            const double eps = 1e-9;
            if (dir.X > eps) return dir;
            if (dir.X < -eps) return -dir;
            if (dir.Y > eps) return dir;
            if (dir.Y < -eps) return -dir;
            if (dir.Z > eps) return dir;
            return -dir;
        }

        /// <summary>
        /// Any exception while reading the parameter yields null, which the callers' blank checks
        /// then skip over.
        /// </summary>
        private static string SafeRead(Element element, BusbarParameter parameter)
        {
            try
            {
                return element.Read<string>(parameter);
            }
            catch
            {
                return null;
            }
        }

        private List<ElementId> PlaceAlongSegment(
            Element host,
            XYZ start,
            XYZ end,
            FamilySymbol symbol,
            double spacingMm,
            bool isVertical,
            double liftOffsetFt,
            double? rightOffsetFt,
            ElementId sourceInstanceId,
            XYZ referenceDirection)
        {
            var created = new List<ElementId>();
            // The spacing is divided by the document unit factor to get internal length units.
            double spacingInternal = spacingMm / _unit.UnitFactor;

            // The support count is the truncated ratio of segment length to spacing, so a segment
            // shorter than one spacing gets no supports.
            int count = (int)(start.DistanceTo(end) / spacingInternal);
            if (count <= 0) return created;

            XYZ center = RevitHelper.MidPoint(host);
            XYZ along = Canonicalize((end - start).Normalize());
            XYZ rightOffset = XYZ.Zero;
            // The sideways offset lies horizontally at right angles to the route; for a vertical
            // route the cross product with Z is near zero, so no offset is used.
            if (rightOffsetFt.HasValue)
            {
                var horizontal = along.CrossProduct(XYZ.BasisZ);
                if (horizontal.GetLength() > 1e-6)
                    rightOffset = horizontal.Normalize() * rightOffsetFt.Value;
            }

            // Supports are centred on the host midpoint: with a length of 10 and a spacing of 3,
            // count is 3, the first offset is -(2*3)/2 = -3, and the offsets are -3, 0 and 3.
            double halfStep = -((count - 1) * spacingInternal) / 2.0;
            for (int i = 0; i < count; i++)
            {
                double offset = halfStep + i * spacingInternal;
                var placement = center + along * offset + rightOffset;

                FamilyInstance instance;
                try
                {
                    if (sourceInstanceId != null)
                    {
                        // A copy of the model instance starts at the source's own place and is
                        // moved to the placement point afterwards.
                        var copied = ElementTransformUtils.CopyElement(_doc, sourceInstanceId, XYZ.Zero);
                        instance = _doc.GetElement(copied.First()) as FamilyInstance;
                    }
                    else
                    {
                        instance = _doc.Create.NewFamilyInstance(
                            placement, symbol, StructuralType.NonStructural);
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                if (instance == null) continue;
                // The id is recorded before orienting, so an instance still counts if a later
                // rotate, move or snap throws.
                created.Add(instance.Id);

                try
                {
                    if (sourceInstanceId != null)
                        RotateCopyByDelta(instance, referenceDirection, along);
                    else
                        RotateToDirection(instance, along);

                    MoveToPoint(instance, placement);
                    if (!isVertical)
                        SnapToHostTop(instance, host, liftOffsetFt);
                }
                catch (Exception)
                {
                }
            }

            return created;
        }

        /// <summary>
        /// Measures the signed angle about Z from the instance's X axis to the route direction,
        /// then adds a quarter turn so the family X axis ends up at right angles to the route.
        /// </summary>
        private void RotateToDirection(FamilyInstance instance, XYZ direction)
        {
            var currentTransform = instance.GetTransform();
            var current = currentTransform.BasisX.Normalize();
            var target = direction.Normalize();
            var up = XYZ.BasisZ;
            double angle = current.AngleTo(target);
            double cross = up.DotProduct(current.CrossProduct(target));
            if (cross < 0) angle = -angle;
            angle += PerpendicularOffsetRadians;

            if (Math.Abs(angle) < 1e-9) return;

            var axis = Line.CreateUnbound(currentTransform.Origin, up);
            ElementTransformUtils.RotateElement(_doc, instance.Id, axis, angle);
        }

        /// <summary>
        /// Rotates a copied instance about a vertical axis through its origin by the plan angle
        /// from the source's reference direction to this segment's direction; without a reference
        /// direction it keeps the source's orientation.
        /// </summary>
        private void RotateCopyByDelta(FamilyInstance instance, XYZ referenceDirection, XYZ targetDirection)
        {
            if (referenceDirection == null) return;

            double angle = SignedAngleAroundZ(referenceDirection, targetDirection);
            if (Math.Abs(angle) < 1e-9) return;

            var transform = instance.GetTransform();
            var axis = Line.CreateUnbound(transform.Origin, XYZ.BasisZ);
            ElementTransformUtils.RotateElement(_doc, instance.Id, axis, angle);
        }

        /// <summary>
        /// Works only on the XY parts, giving a value in (-π, π]; from (1,0,0) to (0,1,0) it
        /// returns π/2.
        /// </summary>
        private static double SignedAngleAroundZ(XYZ from, XYZ to)
        {
            double dot = from.X * to.X + from.Y * to.Y;
            double cross = from.X * to.Y - from.Y * to.X;
            return Math.Atan2(cross, dot);
        }

        private void MoveToPoint(FamilyInstance instance, XYZ targetPoint)
        {
            XYZ currentOrigin = instance.GetTransform().Origin;
            XYZ delta = targetPoint - currentOrigin;
            if (delta.GetLength() < 1e-9) return;
            ElementTransformUtils.MoveElement(_doc, instance.Id, delta);
        }

        /// <summary>
        /// Lifts or lowers the instance so its origin sits at the top of the host's bounding box
        /// plus the lift offset; with a top of 10.5, an origin at 10.0 and no lift, it moves up by
        /// 0.5.
        /// </summary>
        private void SnapToHostTop(FamilyInstance instance, Element host, double liftOffsetFt)
        {
            var bb = host.get_BoundingBox(null);
            if (bb == null) return;

            double hostTop = bb.Max.Z;
            double instanceOriginZ = instance.GetTransform().Origin.Z;
            double deltaZ = hostTop - instanceOriginZ + liftOffsetFt;
            if (Math.Abs(deltaZ) < 1e-9) return;

            ElementTransformUtils.MoveElement(
                _doc,
                instance.Id,
                new XYZ(0, 0, deltaZ));
        }

        /// <summary>
        /// The group type name uses the first non-blank line name, or "Route" if there is none,
        /// plus the time of day; any exception leaves the supports ungrouped while the result keeps
        /// its ids and counts.
        /// </summary>
        private void GroupCreatedSupports(PlacementResult result, List<Element> routeElements)
        {
            if (result.CreatedIds.Count == 0) return;
            try
            {
                var routeName = routeElements
                    .Select(e => SafeRead(e, BusbarParameter.LineName))
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Route";
                var group = _doc.Create.NewGroup(result.CreatedIds);
                group.GroupType.Name = $"VELVEREN_Support_Group_{routeName}_{DateTime.Now:HHmmss}";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counts split created supports by segment orientation, and CreatedIds lists every
        /// instance added, including ones whose later positioning failed.
        /// </summary>
        public class PlacementResult
        {
            public int HorizontalCount { get; set; }
            public int VerticalCount { get; set; }
            public List<string> Warnings { get; } = new List<string>();
            public List<ElementId> CreatedIds { get; } = new List<ElementId>();
        }
    }
}
