using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BusbarPluginV2_R27;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Helpers.Tooltips;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Plugin.UI;

namespace BusbarPluginV2_R27.UI
{
    public partial class TapOfBoxForm : Window
    {
        private void GripDrag_MouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingSlot == null || _draggingGap == null || _dragCanvas == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!_draggingGap.IsCustomizable) return;

            double width = _dragCanvas.ActualWidth;
            // ActualWidth is 0 before the canvas is laid out. Both guards keep pxPerFt finite.
            if (width <= 0 || _feederTotalLengthFt <= 0) return;

            // Mirror LayoutCanvasSlots' scale logic.
            double maxStack = _boxSlots.Max(s => s.PositionFromLeftFt);
            // Worked example: feeder 10 ft, furthest slot at 12 ft, canvas 630 px. scaleTotal =
            // max(10, 12.6) = 12.6, so pxPerFt = 50, and a 25 px drag becomes 0.5 ft.
            double scaleTotal = Math.Max(_feederTotalLengthFt, maxStack * 1.05);
            double pxPerFt = width / scaleTotal;

            double currentMouseX = e.GetPosition(_dragCanvas).X;
            double deltaPx = currentMouseX - _dragMouseStartX;
            double deltaFt = deltaPx / pxPerFt;

            // The delta is applied to the value captured at mouse-down, not the last move.
            // Rounding therefore never accumulates across move events.
            double newValueFt = _dragOriginalGapFt + deltaFt;
            if (newValueFt < 0) newValueFt = 0; // Physically impossible distances are a hard constraint.

            // Skip unchanged values to avoid redundant redraws.
            if (Math.Abs(newValueFt - _draggingGap.CurrentValueFt) < 1e-9) return;

            _draggingGap.CurrentValueFt = newValueFt;

            // Mirror the change to the opposite-strip DistanceParam for the same underlying
            // family value (FRONT↔BACK) so both sides stay in sync.
            DistanceParam? mirror = _distanceParams.FirstOrDefault(d =>
                !object.ReferenceEquals(d, _draggingGap) &&
                d.Letter == _draggingGap.Letter &&
                d.IsBack != _draggingGap.IsBack &&
                SharesUnderlyingParam(d, _draggingGap));
            // Only the dragged param is later flagged IsDirty. The mirror gets the value without
            // the flag.
            if (mirror != null) mirror.CurrentValueFt = newValueFt;

            ApplyDistanceParamsToSlots();

            // The side is taken from the slot's row on the canvas, not from slot.IsBack. This
            // keeps it consistent with how the rows were drawn.
            bool dragIsBack = !IsTopRow(_draggingSlot);
            PartitionSlots(out var topSlots, out var bottomSlots);
            var siblings = dragIsBack ? bottomSlots : topSlots;
            LayoutCanvasSlots(_dragCanvas, siblings, dragIsBack);

            // Refresh the other side's diagram too — it depends on the same shared gap values.
            LayoutOtherCanvas();
        }

        /// <summary>
        /// Refreshes the OPPOSITE side's diagram after a drag. Used by GripDrag_MouseMove /
        /// SlotDrag_MouseMove to keep both halves of the FRONT/BACK design in sync — since
        /// the two sides share the same family distance params, dragging on one side
        /// implicitly changes the other side's drop-line positions.
        /// </summary>
        private void LayoutOtherCanvas()
        {
            // This depends on drag state that the mouse-up handlers clear, so it can only run from
            // the move handlers.
            if (_dragCanvas == null || _draggingSlot == null) return;
            if (feederLayoutHost == null) return;

            bool draggedIsTop = IsTopRow(_draggingSlot);
            // Only the first Canvas other than the dragged one is redrawn.
            foreach (var c in feederLayoutHost.Children.OfType<Canvas>())
            {
                if (object.ReferenceEquals(c, _dragCanvas)) continue;
                PartitionSlots(out var topSlots, out var bottomSlots);
                var otherSlots = draggedIsTop ? bottomSlots : topSlots;
                // The other row is the back row exactly when the dragged row is the top one, so
                // draggedIsTop doubles as its isBack flag.
                LayoutCanvasSlots(c, otherSlots, draggedIsTop);
                break;
            }
        }

        private void GripDrag_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border border)) return;
            if (!(border.Tag is GripContext ctx)) return;

            // Releasing capture is wrapped so a failure here cannot stop the drag state below from
            // being cleared.
            try { border.ReleaseMouseCapture(); } catch { }

            // Capture and CLEAR the drag state BEFORE calling RenderBoxSlotList so the
            // re-render never sees a stale drag.
            double upX = _dragCanvas != null
                ? e.GetPosition(_dragCanvas).X
                : _dragMouseStartX;
            // Movement of 2 px or less, or no resolved gap, counts as a click and selects the slot
            // instead.
            bool wasDrag = _draggingGap != null && Math.Abs(upX - _dragMouseStartX) > 2.0;
            _draggingSlot = null;
            _draggingGap = null;
            _dragCanvas = null;

            if (wasDrag)
            {
                // Mark exactly ONE distance param on the grabbed side as IsDirty: the one
                // matching the dragged boundary (the slot's index, or the next one for a
                // right-edge grip).
                var allParams = _distanceParams.Where(d => d.IsBack == ctx.Slot.IsBack).ToList();
                // Sorting same-side slots by ParameterName, case-insensitively, gives the rank
                // used to index allParams. This only lines up if _distanceParams lists each side's
                // params in that same order, and SlotDrag_MouseDown relies on the same mapping.
                var sideSlots = _boxSlots.Where(s => s.IsBack == ctx.Slot.IsBack)
                    .OrderBy(s => s.ParameterName, StringComparer.OrdinalIgnoreCase).ToList();
                int idx = sideSlots.FindIndex(s =>
                    string.Equals(s.ParameterName, ctx.Slot.ParameterName,
                        StringComparison.OrdinalIgnoreCase));
                int pRightIdx = ctx.IsRightEdge ? (idx + 1) : idx; // = idx of boundary's right side
                // A right-edge grip on the last slot has no param to its right, so nothing is
                // marked. The list is still re-rendered.
                if (pRightIdx >= 0 && pRightIdx < allParams.Count) allParams[pRightIdx].IsDirty = true;
                RenderBoxSlotList();
                UpdateCreateButton();
            }
            else
            {
                // A grip press without movement selects the slot, the same as Slot_Click.
                _activeSlot = ctx.Slot;
                RenderBoxSlotList();
                UpdateFixButton();
            }

            e.Handled = true;
        }

        // ---------------------------------------------------------------------
        // Click-to-select + per-slot Fix button + slot count
        // ---------------------------------------------------------------------

        /// <summary>Click on a slot row/number — sets the active slot for product binding.</summary>
        private void Slot_Click(object sender, MouseButtonEventArgs e)
        {
            // Sets the active slot and updates the Fix Button.
            if (!(sender is System.Windows.Controls.Border border)) return;
            if (!(border.Tag is BoxSlot slot)) return;
            _activeSlot = slot;
            RenderBoxSlotList();
            UpdateFixButton();
        }

        /// <summary>
        /// Drag start — captures the originating slot and the current MouseX so
        /// the move handlers can compute deltas, NOT absolute mouse positions.
        /// We MUST capture mouse: otherwise the cursor leaving the thin Border
        /// would stop the drag mid-gesture.
        /// </summary>
        private void SlotDrag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Border border)) return;
            if (!(border.Tag is BoxSlot slot)) return;

            // Delta conversion needs the slot's parent canvas. Without one the drag never starts
            // and the mouse is not captured.
            _dragCanvas = border.Parent as System.Windows.Controls.Canvas;
            if (_dragCanvas == null) return;

            // The slot's rank among same-side slots (ordered by parameter name) picks
            // the matching distance param on that side.
            int boundaryIndex = _boxSlots.Where(s => s.IsBack == slot.IsBack)
                .OrderBy(s => s.ParameterName, StringComparer.OrdinalIgnoreCase).ToList()
                .FindIndex(s => string.Equals(s.ParameterName, slot.ParameterName,
                    StringComparison.OrdinalIgnoreCase));
            var sideParams = _distanceParams.Where(d => d.IsBack == slot.IsBack).ToList();

            _draggingSlot   = slot;
            _draggingGap    = (boundaryIndex >= 0 && boundaryIndex < sideParams.Count) ? sideParams[boundaryIndex] : null;
            _dragMouseStartX = e.GetPosition(_dragCanvas).X;
            // With no gap the baseline is 0, but the move handlers return early anyway.
            _dragOriginalGapFt = _draggingGap?.CurrentValueFt ?? 0;

            border.CaptureMouse();
        }

        private void SlotDrag_MouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingSlot == null || _draggingGap == null || _dragCanvas == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!_draggingGap.IsCustomizable) return;

            // Convert mouse-X delta back to feet using the SAME scale the canvas
            // used to draw the slots.
            double width = _dragCanvas.ActualWidth;
            if (width <= 0 || _feederTotalLengthFt <= 0) return;
            double maxStack = _boxSlots.Max(s => s.PositionFromLeftFt);
            double scaleTotal = Math.Max(_feederTotalLengthFt, maxStack * 1.05);
            double pxPerFt = width / scaleTotal;

            double currentMouseX = e.GetPosition(_dragCanvas).X;
            double deltaPx = currentMouseX - _dragMouseStartX;
            double deltaFt = deltaPx / pxPerFt;

            double newValueFt = _dragOriginalGapFt + deltaFt;
            if (newValueFt < 0) newValueFt = 0;
            // The 1e-9 ft tolerance treats float noise as no change and avoids a relayout.
            if (Math.Abs(newValueFt - _draggingGap.CurrentValueFt) < 1e-9) return;

            _draggingGap.CurrentValueFt = newValueFt;

            // Mirror to the FRONT↔BACK counterpart so both sides cascade in sync.
            DistanceParam? mirror = _distanceParams.FirstOrDefault(d =>
                !object.ReferenceEquals(d, _draggingGap) &&
                d.Letter == _draggingGap.Letter &&
                d.IsBack != _draggingGap.IsBack &&
                SharesUnderlyingParam(d, _draggingGap));
            if (mirror != null) mirror.CurrentValueFt = newValueFt;

            ApplyDistanceParamsToSlots();

            // Re-render THIS canvas with the new slot positions so the user sees the gap
            // size change live while dragging. IsBack is taken from the dragged slot.
            bool dragIsBack = !IsTopRow(_draggingSlot);
            PartitionSlots(out var topSlots, out var bottomSlots);
            var siblings = dragIsBack ? bottomSlots : topSlots;
            LayoutCanvasSlots(_dragCanvas, siblings, dragIsBack);

            // Keep the opposite-side diagram in sync with the shared gap change.
            LayoutOtherCanvas();
        }

        private void SlotDrag_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Border border)) return;
            if (!(border.Tag is BoxSlot slot)) return;

            try { border.ReleaseMouseCapture(); } catch { }

            // Distinguish drag-vs-click by checking whether the mouse actually moved.
            double upX = _dragCanvas != null ?
                e.GetPosition(_dragCanvas).X :
                _dragMouseStartX;
            bool wasDrag = _draggingGap != null && Math.Abs(upX - _dragMouseStartX) > 2.0;

            if (wasDrag)
            {
                // Drag end — mark the matching DistanceParam as changed.
                _draggingGap.IsDirty = true;
                _draggingSlot = null;
                _draggingGap = null;
                _dragCanvas = null;
                RenderBoxSlotList();
                UpdateCreateButton();
                return;
            }

            _draggingSlot = null;
            _draggingGap = null;
            _dragCanvas = null;

            _activeSlot = slot;
            RenderBoxSlotList();
            UpdateFixButton();
        }

        /// <summary>Updates the "{bound} / {total} slot(s)" indicator in the diagram header.</summary>
        private void UpdateSlotsCountLabel()
        {
            int total = _boxSlots.Count;
            int pending = _pendingBindings.Count;
            // A slot with an existing product and a pending binding counts once, through pending.
            // Example: 5 slots, 2 pending, 3 existing with 1 of them pending gives existing 2 and
            // bound 4.
            int existing = _boxSlots.Count(s => s.ExistingProduct != null && !_pendingBindings.ContainsKey(s.ParameterName));
            int bound = pending + existing;
            slotsCountLabel.Text = total == 0
                ? string.Empty
                : pending == 0
                    ? $"{bound} bound / {total} slot(s)"
                    : $"{bound} bound / {total} slot(s)  •  {pending} pending change(s)";
        }

        /// <summary>
        /// Updates the Fix Button enabled state: enabled only in feeder mode, with an
        /// active slot, a selected product, and no Revit operation in progress.
        /// </summary>
        private void UpdateFixButton()
        {
            bool feederMode = feederRadio?.IsChecked == true;
            bool slotActive = _activeSlot != null;
            bool productPicked = _selectedProduct != null;
            if (fixToFeederBtn != null)
                fixToFeederBtn.IsEnabled = !_revitOperationInProgress && feederMode && slotActive && productPicked;
            UpdateTreeEnabled();
        }

        /// <summary>
        /// TOB-specific tree-enabled state. The tree stays enabled in either mode.
        /// </summary>
        private void UpdateTreeEnabled()
        {
            if (tobTree == null) return;
            tobTree.IsEnabled = true;
            tobTree.Opacity = tobTree.IsEnabled ? 1.0 : 0.55;
            tobTree.ToolTip = tobTree.IsEnabled
                ? "Tap-Off Box catalog: Type (e.g. Bolt-on, Plug-in) → Using Area → Product. Click a product leaf to view its image and description."
                : "Pick a feeder box slot on the right first — TOB selection is gated by the active slot in Selection Plug-in Feeder mode.";
        }

        // ---------------------------------------------------------------------
        // Fix Button (queues a pending binding on the active slot)
        // ---------------------------------------------------------------------

        /// <summary>Fix Button click — binds the last-clicked slot to the catalog product.</summary>
        private void FixToFeederBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProduct == null || _activeSlot == null) return;
            // Keyed by parameter name, so fixing the same slot again replaces its earlier product
            // rather than adding a second binding.
            _pendingBindings[_activeSlot.ParameterName] = _selectedProduct;
            // Reset activeSlot so the user must engage a new slot for the next bind;
            // prevents accidental duplicate queueing while browsing types.
            _activeSlot = null;
            RenderBoxSlotList();
            UpdateFixButton();
            UpdateCreateButton();
        }

        // ---------------------------------------------------------------------
        // Create / Cancel paths
        // ---------------------------------------------------------------------

        /// <summary>
        /// Updates the Create button's enabled state.
        ///
        /// - Manual Selection — a product must be picked.
        /// - Selection Plug-in Feeder — a feeder must be selected, with pending bindings
        ///   or a dirty customizable distance param, and valid positions.
        /// </summary>
        private void UpdateCreateButton()
        {
            if (createBtn is null) return;

            // Button not clickable during a Revit operation.
            if (_revitOperationInProgress)
            {
                createBtn.IsEnabled = false;
                return;
            }

            // Gate the Feeder sub-tab on the mode radio; bounce to Product Info if the
            // user was on the now-disabled sub-tab.
            if (feederSlotsTab != null)
            {
                // The Feeder sub-tab needs feeder mode, a chosen feeder and at least one slot.
                feederSlotsTab.IsEnabled = feederRadio?.IsChecked == true
                    && _selectedFeeder != null
                    && _boxSlots.Count > 0;
                if (!feederSlotsTab.IsEnabled && feederSlotsTab.IsChecked == true)
                    productInfoTab.IsChecked = true;
            }

            // Branch by selected mode.
            if (manualRadio?.IsChecked == true)
            {
                createBtn.IsEnabled = _selectedProduct != null;
            }
            else if (feederRadio?.IsChecked == true)
            {
                bool hasDirtyDistanceParam = _distanceParams.Any(d => d.IsDirty && d.IsCustomizable);
                // Feeder mode needs a feeder, something to commit (a binding or a dirty
                // customizable gap) and positions that pass validation.
                createBtn.IsEnabled = (_selectedFeeder != null && (_pendingBindings.Count > 0 || hasDirtyDistanceParam)) && AreWindowPositionsValid();
            }
            else
            {
                createBtn.IsEnabled = false;
            }
        }

        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            bool manual = manualRadio.IsChecked == true;
            bool feeder = feederRadio.IsChecked == true;
            // Both or neither radio checked means there is no clear mode, so nothing happens.
            if (manual == feeder) return;

            if (manual)
            {
                if (_selectedProduct == null) return;
                ManualInsert(_selectedProduct);
            }
            else if (feeder)
            {
                // Repeats the bind-or-dirty part of the enable condition, so a stale enabled
                // button never commits an empty change.
                if (_selectedFeeder == null || (_pendingBindings.Count == 0
                    && !_distanceParams.Any(d => d.IsDirty && d.IsCustomizable)))
                    return;
                CommitFeederBindings();
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) => Close();

        // ---------------------------------------------------------------------
        // Mode + Catalog helpers
        // ---------------------------------------------------------------------

        /// <summary>
        /// Inserts a TOB family from the catalog into the active Revit document.
        /// Family load and type activation run inside a Transaction; placement is
        /// then requested through PostRequestForElementTypePlacement and the dialog closes.
        /// </summary>
        private void ManualInsert(BusbarPluginProduct product)
        {
            // The dialog stays hidden while the queued operation runs. Each failure path below
            // shows it again, and success closes it.
            Hide();

            EnqueueRevitOperation(app =>
            {
                try
                {
                    Document? doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return;

                    // Product group name passed to the family loader.
                    string side = _activeGroup?.ProductGroupName ?? string.Empty;

                    string familyName = BusbarPluginV2_R27.Helpers.FamilyFileResolver.ResolveFamilyName(product)
                        ?? product.ProductName;
                    string symbolName = product.ProductSymbolName;

                    FamilySymbol? symbol;
                    // Loading a family and activating a symbol both modify the document, so they
                    // need an open transaction. The type must be active before it can be placed.
                    using (var trans = new Transaction(doc, "VELVEREN - Load TOB Family"))
                    {
                        trans.Start();
                        try
                        {
                            symbol = RevitHelper.LoadFamilySymbol(doc, familyName, symbolName, side);
                            if (symbol != null && !symbol.IsActive) symbol.Activate();
                            trans.Commit();
                        }
                        catch
                        {
                            // Roll back only a started, not-yet-rolled-back transaction. The
                            // rethrow then reaches the outer catch, which reports the error.
                            if (trans.HasStarted() && trans.GetStatus() != TransactionStatus.RolledBack)
                                trans.RollBack();
                            throw;
                        }
                    }

                    if (symbol == null)
                    {
                        // Window methods are called through Dispatcher.Invoke so they run on the
                        // dialog's own thread.
                        Dispatcher.Invoke(() =>
                        {
                            VELVERENDialog.ShowWarning(
                                $"Could not load type '{symbolName}' from family '{familyName}'.",
                                "Place Tap-Off Box");
                            // Re-show so the user sees the warning and can retry.
                            Show();
                            Activate();
                        });
                        return;
                    }

                    // Hand off placement to Revit.
                    app.ActiveUIDocument.PostRequestForElementTypePlacement(symbol);

                    // Close on the UI thread; Invoke blocks until Close() completes.
                    Dispatcher.Invoke(() => Close());
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        VELVERENDialog.ShowErrorWithReport(
                            ex,
                            "An error occurred while placing the Tap-Off Box.",
                            "Place Tap-Off Box Error",
                            "ManualInsert path",
                            null,
                            "BBP-UI-002");
                        // Re-present the dialog on error.
                        Show();
                    });
                }
            });
        }

        /// <summary>
        /// Feeder Mode validation gate. If any distance param has been dragged
        /// (IsDirty == true), the values on each strip (front or back) must
        ///   (1) be finite and strictly positive, and
        ///   (2) sum to strictly less than the feeder total length.
        ///
        /// With no dirty params the positions are valid. When `_feederTotalLengthFt`
        /// is not positive and params are dirty, validation fails.
        /// </summary>
        private bool AreWindowPositionsValid()
        {
            // Once any param is dirty, every param on both sides is checked, not just the dragged
            // one.
            if (!_distanceParams.Any(d => d.IsDirty)) return true;
            // A non-positive length cannot hold any dirty layout.
            if (_feederTotalLengthFt <= 0.0) return false;

            var sides = _distanceParams.GroupBy(d => d.IsBack);
            return sides.All(side =>
            {
                var params2 = side.ToList();
                // NaN needs its own test because NaN <= 0 is false. Zero also fails here, so
                // dragging a gap down to its clamped 0 leaves Create disabled.
                if (params2.Any(d => double.IsNaN(d.CurrentValueFt)
                                  || double.IsInfinity(d.CurrentValueFt)
                                  || d.CurrentValueFt <= 0.0)) return false;
                // Each side is summed on its own and must stay strictly below the length. With a
                // 10 ft feeder, front values 3 + 4 + 2.5 = 9.5 pass, but 3 + 4 + 3 = 10 fails.
                return params2.Sum(d => d.CurrentValueFt) < _feederTotalLengthFt;
            });
        }
    }
}
