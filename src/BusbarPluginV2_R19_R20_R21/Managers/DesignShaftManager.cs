using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>Outcome of <see cref="DesignShaftManager.Run"/>, surfaced to the UI.</summary>
    public class DesignShaftResult
    {
        public string ErrorMessage { get; set; }
        public int RowsCreated { get; set; }
        public int CreatedElementCount { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();
        /// <summary>
        /// Success depends only on ErrorMessage, so a run where every row failed with a warning
        /// still reports success.
        /// </summary>
        public bool Success => string.IsNullOrEmpty(ErrorMessage);
    }

    /// <summary>
    /// Places one or more vertical shafts (risers) using the same product as
    /// the currently-selected busbar combination.
    ///
    /// At each level boundary a "Vertical Expansion" module is placed with its
    /// top <see cref="DdtClearanceBelowFloorMm"/> below the floor. The vertical
    /// gap left between each module and the next boundary is filled by the
    /// combination's own busbar product — split into standard-length
    /// (MaxLength) pieces per <see cref="ShaftSegmentSplitter.SplitGapIntoSegments"/>,
    /// with Dimension A used for any custom-length piece.
    /// </summary>
    public static class DesignShaftManager
    {
        /// <summary>
        /// Revit stores lengths in feet, and one foot is exactly 304.8 mm.
        /// </summary>
        private const double MmPerFoot = 304.8;
        private const bool EnableAutoDirectionCorrection = true;
        /// <summary>
        /// 200 mm is about 0.656 ft.
        /// </summary>
        private const double DdtClearanceBelowFloorMm = 200;

        // Maximum span between vertical riser supports, used for the note shown to the user.
        private const double MaxSupportSpanMm = 1500;

        private static double MmToFt(double mm) => mm / MmPerFoot;
        private static double FtToMm(double ft) => ft * MmPerFoot;

        /// <summary>
        /// Each row gets its own transaction, so this must be called with no transaction open. A
        /// failed row does not roll back rows already committed. A rowCount of 0 or less places
        /// nothing and still reports success.
        /// </summary>
        public static DesignShaftResult Run(Document doc, UIDocument uidoc,
            XYZ basePoint, List<ShaftLevelRow> levelRows, int rowCount, double rowSpacingMm)
        {
            var result = new DesignShaftResult();

            var combo = CombinationSession.LastSelected;
            var group = ActiveProductGroupContext.ActiveGroup;
            if (combo == null || group == null)
            {
                result.ErrorMessage = "No busbar combination selected. Create a combination first, then reopen this form.";
                return result;
            }

            // A missing, zero or negative std_id is rejected before the catalog lookup.
            if (!group.StdId.HasValue || group.StdId.Value <= 0)
            {
                result.ErrorMessage = $"No standard busbar product (std_id) configured for product group '{group.ProductGroupName}'.";
                return result;
            }

            var busbarProduct = (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .FirstOrDefault(p => p != null && p.Id == group.StdId.Value);
            if (busbarProduct == null)
            {
                result.ErrorMessage = $"Could not find the standard busbar product (id {group.StdId.Value}) for product group '{group.ProductGroupName}' in the catalog.";
                return result;
            }

            var placeHandler = BusbarProductPlaceHandler.Instance;
            // MaxLength is a string parsed with the invariant culture, so "3000.5" parses but
            // "3000,5" does not.
            if (!double.TryParse(group.MaxLength, NumberStyles.Float, CultureInfo.InvariantCulture, out double standardLengthMm) || standardLengthMm <= 0)
            {
                result.ErrorMessage = $"Could not determine the standard segment length for product group '{group.ProductGroupName}'.";
                return result;
            }

            // "Vertical Expansion" module — matched by nickname within the
            // same product group as the combination's own busbar product.
            var veProduct = (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .FirstOrDefault(p => p != null && p.Status == 1
                    && p.ProductsGroupId == group.Id
                    && string.Equals((p.ProductNickname ?? "").Trim(), "Vertical Expansion", StringComparison.OrdinalIgnoreCase));
            if (veProduct == null)
            {
                result.ErrorMessage = $"No 'Vertical Expansion' product found for product group '{group.ProductGroupName}'.";
                return result;
            }

            // A single level is accepted: no modules are placed and only the final leg up to its
            // top is filled.
            if (levelRows == null || levelRows.Count == 0)
            {
                result.ErrorMessage = "Add at least one level before creating.";
                return result;
            }

            // LoadOrGetSymbol resolves its family/type from placeHandler.SelectedProduct,
            // so temporarily point it at each product in turn (restored in finally{}).
            // Types are resolved once, up front, before any per-row transaction starts.
            var previousSelectedProduct = placeHandler.SelectedProduct;
            FamilySymbol busbarSymbol;
            FamilySymbol veSymbol;
            try
            {
                placeHandler.SelectedProduct = busbarProduct;
                busbarSymbol = placeHandler.LoadOrGetSymbol(doc, false);

                placeHandler.SelectedProduct = veProduct;
                veSymbol = placeHandler.LoadOrGetSymbol(doc, false);
            }
            finally
            {
                // Restored even if a load throws, so the handler's selection is never left
                // pointing at the VE product.
                placeHandler.SelectedProduct = previousSelectedProduct;
            }

            if (busbarSymbol == null)
            {
                result.ErrorMessage = $"Could not load the family for product '{busbarProduct.ProductName}'.";
                return result;
            }
            if (veSymbol == null)
            {
                result.ErrorMessage = $"Could not load the 'Vertical Expansion' family for product group '{group.ProductGroupName}'.";
                return result;
            }

            // Lowest level first, regardless of the order the user added/picked rows in:
            // the layout below is built strictly bottom-up from basePoint.
            var orderedLevels = levelRows.OrderBy(r => r.BottomMm).ToList();

            // Each row is its own standalone riser, offset along X by the row
            // spacing; every row shares the same base Z.
            double spacingFt = MmToFt(rowSpacingMm);

            // Rows differ only in X. For example, a 500 mm spacing puts row 2 about 1.640 ft from
            // row 1.
            for (int row = 0; row < rowCount; row++)
            {
                var rowBasePoint = new XYZ(
                    basePoint.X + row * spacingFt,
                    basePoint.Y,
                    basePoint.Z);

                string rowLineName = rowCount > 1
                    ? $"{combo.LineName} (Row {row + 1})"
                    : combo.LineName;

                // Each row of a shaft is its own independent electrical line
                // (its own LineId).
                string lineId = Guid.NewGuid().ToString();

                List<ElementId> createdInRow;
                try
                {
                    using (var trans = new Transaction(doc, "VELVEREN - Design Shaft Busbar (Placement)"))
                    {
                        trans.Start();
                        var failureOptions = trans.GetFailureHandlingOptions();
                        // Failures raised during commit are routed through
                        // ConnectivityFailureHandler, with forced modal handling turned off.
                        failureOptions.SetFailuresPreprocessor(new ConnectivityFailureHandler());
                        failureOptions.SetForcedModalHandling(false);
                        trans.SetFailureHandlingOptions(failureOptions);

                        createdInRow = PlaceOneRow(doc, rowBasePoint, orderedLevels, combo,
                            busbarSymbol, veSymbol, standardLengthMm, lineId, rowLineName);

                        var transStatus = trans.Commit();
                        // A row that does not commit is not counted, and it gets no direction
                        // correction.
                        if (transStatus != TransactionStatus.Committed)
                        {
                            result.Warnings.Add($"Row {row + 1} failed during placement (transaction {transStatus}) — Revit could not build the geometry for this row's combination of dimensions/lengths.");
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Leaving the using block without a commit disposes the started transaction,
                    // which rolls back that row's placements.
                    result.Warnings.Add($"Row {row + 1} failed during placement: {ex.Message}");
                    continue;
                }

                // Rows that placed nothing are skipped for counting and direction correction.
                if (createdInRow.Count == 0) continue;
                result.CreatedElementCount += createdInRow.Count;
                result.RowsCreated++;

                // Auto-correct the default electrical/neutral direction so every
                // new segment is pointing the right way, starting from the lowest one.
                if (EnableAutoDirectionCorrection)
                {
                    // This runs after the placement transaction has committed. Elements without
                    // connectors sort as Z 0 here.
                    try
                    {
                        var lowestSegment = createdInRow
                            .Select(id => doc.GetElement(id))
                            .Where(el => el != null)
                            .OrderBy(el => GetExtremeConnectorZ(el, false))
                            .FirstOrDefault();
                        if (lowestSegment != null)
                        {
                            // Electrical direction is corrected before neutral, both starting from
                            // the lowest segment.
                            new BusbarDirectionManager(doc, uidoc, DirectionModifyWorkingFor.Electrical_Direction, lowestSegment, true).ChangeDirection();
                            new BusbarDirectionManager(doc, uidoc, DirectionModifyWorkingFor.Neutral_Direction, lowestSegment, true).ChangeDirection();
                        }
                    }
                    catch
                    {
                        // A failed correction only adds a warning; the placed elements stay.
                        result.Warnings.Add($"Could not auto-correct electrical/neutral direction for '{rowLineName}'.");
                    }
                }
            }

            if (result.RowsCreated > 0)
            {
                // Every row shares orderedLevels, so this height is the same for all rows. For
                // example, a 9000 mm riser gives ceil(9000/1500)+1 = 7 supports, and a 10000 mm
                // riser gives 8.
                double tallestRiserMm = orderedLevels[orderedLevels.Count - 1].UpMm - orderedLevels[0].BottomMm;
                int supportPoints = (int)Math.Ceiling(tallestRiserMm / MaxSupportSpanMm) + 1;
                string rowLabel = result.RowsCreated > 1
                    ? $"each of the {result.RowsCreated} rows"
                    : "this riser";
                result.Notes.Add(
                    $"Per the VELVEREN E-LINE KX catalog, vertical riser supports (KX Vertical Riser Fixing Unit, mounted front + rear at every floor) must be spaced no more than {MaxSupportSpanMm:F0}mm apart — {rowLabel} ({tallestRiserMm:F0}mm tall) needs at least {supportPoints} support points. This tool does not place support/hanger elements yet.");
            }

            return result;
        }

        /// <summary>
        /// Places one row's full level stack starting at <paramref name="rowBasePoint"/>.
        /// The ground-floor level's BottomMm defines the start of the first busbar
        /// run, then each subsequent level adds its own expansion module and a gap
        /// filled with properly-split busbar segments. Returns every element created, in order.
        /// </summary>
        private static List<ElementId> PlaceOneRow(Document doc, XYZ rowBasePoint,
            List<ShaftLevelRow> rows, CombinationEntry combo,
            FamilySymbol busbarSymbol, FamilySymbol veSymbol,
            double standardLengthMm, string lineId, string lineName)
        {
            // Ids are collected in placement order, bottom to top.
            var createdIds = new List<ElementId>();

            double x = rowBasePoint.X;
            double y = rowBasePoint.Y;
            // The run starts at the lowest level's BottomMm, converted to feet.
            double currentZft = MmToFt(rows[0].BottomMm);
            FamilyInstance previousInstance = null;
            bool isFirstElementOfRow = true;

            // The loop starts at 1 because the lowest level gets no module under it; three levels
            // give two modules.
            for (int i = 1; i < rows.Count; i++)
            {
                // Expansion module: its top sits DdtClearanceBelowFloorMm below
                // the upcoming floor.
                double ddtBottomZft = MmToFt(rows[i].BottomMm - DdtClearanceBelowFloorMm);
                FamilyInstance ddt;
                try
                {
                    // Revit requires a family symbol to be active before instances of it are
                    // placed.
                    if (!veSymbol.IsActive) veSymbol.Activate();
                    ddt = doc.Create.NewFamilyInstance(
                        new XYZ(x, y, ddtBottomZft),
                        veSymbol,
                        Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    doc.Regenerate();
                    createdIds.Add(ddt.Id);

                    ApplyShaftParameters(doc, ddt, combo, lineId, lineName);
                    doc.Regenerate();
                    // Rotation turns about the insertion point and shifts the connectors, so XY
                    // centering and top correction must come after it.
                    RotateVerticalLikeLegacy(doc, ddt);
                    doc.Regenerate();
                    CenterInstanceXYTo(doc, ddt, x, y);
                    CorrectInstanceTopTo(doc, ddt, ddtBottomZft);
                }
                catch (Exception ex)
                {
                    // The exception propagates to Run, which rolls back the whole row.
                    throw new InvalidOperationException(
                        $"Failed to place the DDT/Vertical Expansion module entering level '{rows[i].Name}': {ex.Message}", ex);
                }

                // The gap is measured to the module's actual lowest connector after all
                // corrections, not to a nominal value.
                double ddtBottomActualZft = GetExtremeConnectorZ(ddt, false);
                double gapMm = FtToMm(ddtBottomActualZft - currentZft);
                previousInstance = FillGapWithBusbarSegments(doc, x, y, currentZft, gapMm,
                    standardLengthMm, busbarSymbol, previousInstance, combo, lineId, lineName,
                    createdIds, ref isFirstElementOfRow, rowStartZ: rows[0].BottomMm);

                // previousInstance is still null when the first gap was 1 mm or less, so the first
                // module is then not joined below.
                if (previousInstance != null)
                    ConnectTopToBottom(previousInstance, ddt);

                previousInstance = ddt;

                // The next gap starts at this module's top.
                currentZft = GetExtremeConnectorZ(ddt, true);
                // After the first module is placed, later gaps never re-pin their bottom to
                // rowStartZ.
                isFirstElementOfRow = false;
            }

            // Final leg: from the last module's top up to this row's last level's own top.
            double remainingGapMm = FtToMm(MmToFt(rows[rows.Count - 1].UpMm) - currentZft);
            FillGapWithBusbarSegments(doc, x, y, currentZft, remainingGapMm,
                standardLengthMm, busbarSymbol, previousInstance, combo, lineId, lineName,
                createdIds, ref isFirstElementOfRow, rowStartZ: rows[0].BottomMm);

            return createdIds;
        }

        /// <summary>
        /// Fills a vertical gap starting at <paramref name="bottomZft"/> with
        /// standard-length busbar segments + a custom segment for any remainder —
        /// see <see cref="ShaftSegmentSplitter.SplitGapIntoSegments"/> for how the
        /// gap is split, including the 350mm stub-merging rule.
        /// Each new segment is connected to <paramref name="previous"/>'s own top
        /// connector (if any) and to the next segment in turn.
        /// </summary>
        private static FamilyInstance FillGapWithBusbarSegments(Document doc,
            double xFt, double yFt, double bottomZft, double gapMm, double standardLengthMm,
            FamilySymbol busbarSymbol, FamilyInstance previous,
            CombinationEntry combo, string lineId, string lineName,
            List<ElementId> createdIds, ref bool isFirstElementOfRow, double rowStartZ)
        {
            // Gaps of 1 mm or less, including negative ones, add nothing and hand back previous
            // unchanged.
            if (gapMm <= 1) return previous;

            var segmentLengthsMm = ShaftSegmentSplitter.SplitGapIntoSegments(gapMm, standardLengthMm);

            double currentBottomZft = bottomZft;
            foreach (double segmentMm in segmentLengthsMm)
            {
                double segmentFt = MmToFt(segmentMm);
                // Later segments keep this center-based Z; only the first segment's bottom is
                // corrected.
                double segmentCenterZft = currentBottomZft + segmentFt / 2.0;
                // A piece within 0.5 mm of the standard length counts as standard. Remainders and
                // merged pieces are custom.
                bool isStandardLength = Math.Abs(segmentMm - standardLengthMm) < 0.5;

                try
                {
                    if (!busbarSymbol.IsActive) busbarSymbol.Activate();
                    var instance = doc.Create.NewFamilyInstance(
                        new XYZ(xFt, yFt, segmentCenterZft),
                        busbarSymbol,
                        Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    doc.Regenerate();
                    createdIds.Add(instance.Id);

                    ApplyShaftParameters(doc, instance, combo, lineId, lineName);

                    // Custom-length segments take their length from Dimension A.
                    instance.Write(BusbarParameter.SpecialEditionA, isStandardLength ? 0 : 1);
                    // ACustom is written in feet, not mm.
                    if (!isStandardLength) instance.Write(BusbarParameter.ACustom, segmentFt);
                    doc.Regenerate();

                    RotateVerticalLikeLegacy(doc, instance);
                    doc.Regenerate();
                    CenterInstanceXYTo(doc, instance, xFt, yFt);

                    // zCorrection is added to the running bottom so the following segments stack
                    // on the corrected position.
                    if (isFirstElementOfRow && previous == null)
                    {
                        // The first segment has nothing before it to connect to, so
                        // pin its own bottom directly against the intended start
                        // instead of relying on the (rotation-perturbed) center Z.
                        double zCorrection = CorrectInstanceBottomTo(doc, instance, MmToFt(rowStartZ));
                        currentBottomZft += zCorrection;
                        isFirstElementOfRow = false;
                    }
                    else if (previous != null)
                    {
                        ConnectTopToBottom(previous, instance);
                    }

                    previous = instance;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to place a busbar segment (length={segmentMm:F0}mm, {(isStandardLength ? "standard" : "custom")}, Z={segmentCenterZft:F2}ft): {ex.Message}", ex);
                }

                // The running bottom advances by the nominal length, not by measured connector
                // positions.
                currentBottomZft += segmentFt;
            }

            // Returns the last placed segment, or the incoming previous if nothing was placed.
            return previous;
        }

        private static void ApplyShaftParameters(Document doc, Element el, CombinationEntry combo, string lineId, string lineName)
        {
            BusbarProductPlaceHandler.ApplyComboParams(el, doc, combo, false, true);
            // Written after ApplyComboParams, so these values are the ones that remain on the
            // element.
            el.Write(BusbarParameter.Straight, 1);
            el.Write(BusbarParameter.LineId, lineId);
            el.Write(BusbarParameter.LineName, lineName);
        }

        #region Orientation & connectivity helpers

        /// <summary>
        /// Rotates the instance about an axis through its insertion point so that
        /// its own X axis lines up with the global up direction.
        /// </summary>
        private static void RotateVerticalLikeLegacy(Document doc, Element instance)
        {
            // Any failure is swallowed, leaving the instance as placed.
            try
            {
                var transform = (instance as Instance)?.GetTransform();
                if (transform == null) return;

                // The family's X axis is treated as the piece's long axis.
                XYZ instanceUp = transform.BasisX;
                XYZ columnUp = XYZ.BasisZ;
                XYZ axisDir = instanceUp.CrossProduct(columnUp);
                if (axisDir.GetLength() < 0.000000001) return; // already aligned (or antiparallel)

                XYZ pivot = transform.Origin;
                Line axis = Line.CreateBound(pivot, pivot + axisDir);
                // AngleTo gives 0..π, and rotating about instanceUp × up by that angle brings X
                // onto up.
                double angle = columnUp.AngleTo(instanceUp);
                ElementTransformUtils.RotateElement(doc, instance.Id, axis, angle);
                doc.Regenerate();
            }
            catch { }
        }

        /// <summary>
        /// Returns the highest (or lowest) connector Z of the element, or 0 if it has no connectors.
        /// </summary>
        private static double GetExtremeConnectorZ(Element el, bool wantMax)
        {
            var connectors = RevitHelper.GetConnectors(el);
            // Callers read 0 as Z = 0 ft, so an element without connectors pulls gaps and sorting
            // toward zero.
            if (connectors.Count == 0) return 0;

            return wantMax
                ? connectors.Max(c => c.Origin.Z)
                : connectors.Min(c => c.Origin.Z);
        }

        /// <summary>
        /// Moves the instance vertically so its true topmost connector is exactly
        /// at <paramref name="targetTopFt"/>.
        /// </summary>
        private static void CorrectInstanceTopTo(Document doc, Element instance, double targetTopFt)
        {
            double actualTopFt = GetExtremeConnectorZ(instance, true);
            double deltaFt = targetTopFt - actualTopFt;
            if (Math.Abs(deltaFt) < 0.000001) return;

            ElementTransformUtils.MoveElement(doc, instance.Id, new XYZ(0, 0, deltaFt));
            doc.Regenerate();
        }

        /// <summary>
        /// Moves the instance horizontally so its first connector lies on
        /// (targetXft, targetYft).
        /// </summary>
        private static void CenterInstanceXYTo(Document doc, Element instance, double targetXft, double targetYft)
        {
            var connectors = RevitHelper.GetConnectors(instance);
            if (connectors.Count == 0) return;

            // Only the first connector is measured, so it is this connector that lands exactly on
            // the target XY.
            XYZ elementCenterXY = connectors[0].Origin;
            double deltaX = targetXft - elementCenterXY.X;
            double deltaY = targetYft - elementCenterXY.Y;
            if (Math.Abs(deltaX) < 0.000001 && Math.Abs(deltaY) < 0.000001) return;

            ElementTransformUtils.MoveElement(doc, instance.Id, new XYZ(deltaX, deltaY, 0));
            doc.Regenerate();
        }

        /// <summary>
        /// Same idea as <see cref="CorrectInstanceTopTo"/>, but for an instance's
        /// bottom. Returns the Z delta applied, so the caller can keep track of
        /// where the next segment above it must start.
        /// </summary>
        private static double CorrectInstanceBottomTo(Document doc, Element instance, double targetBottomFt)
        {
            double actualBottomFt = GetExtremeConnectorZ(instance, false);
            double deltaFt = targetBottomFt - actualBottomFt;
            if (Math.Abs(deltaFt) < 0.000001) return 0;

            ElementTransformUtils.MoveElement(doc, instance.Id, new XYZ(0, 0, deltaFt));
            doc.Regenerate();
            return deltaFt;
        }

        /// <summary>Connects <paramref name="lower"/>'s own top connector directly to <paramref name="upper"/>'s own bottom.</summary>
        private static void ConnectTopToBottom(Element lower, Element upper)
        {
            try
            {
                var lowerConnectors = RevitHelper.GetConnectors(lower);
                var upperConnectors = RevitHelper.GetConnectors(upper);
                if (lowerConnectors.Count == 0 || upperConnectors.Count == 0) return;

                // The highest connector of the lower element is joined to the lowest connector of
                // the upper element. On ties, the first found is used.
                var topOfLower = lowerConnectors.OrderByDescending(c => c.Origin.Z).First();
                var bottomOfUpper = upperConnectors.OrderBy(c => c.Origin.Z).First();

                // An existing link is kept as is; any failure is swallowed and leaves the pair
                // unconnected.
                if (!topOfLower.IsConnectedTo(bottomOfUpper))
                    topOfLower.ConnectTo(bottomOfUpper);
            }
            catch { }
        }

        #endregion
    }
}
