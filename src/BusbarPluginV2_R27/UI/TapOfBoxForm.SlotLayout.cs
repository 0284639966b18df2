/*
 * Builds the WPF pieces of the tap-off box slot editor and arranges them on each row's canvas.
 * Each gap (DistanceParam) appears either as a read-only chip or as an inline editor, and the
 * IsEditing flag chooses which one the form shows. Clicking a customizable chip opens its editor.
 * Enter or OK commits through CommitDistanceEdit, and Escape or Cancel closes it through
 * CancelDistanceEdit. Each of these paths re-renders both the distance editors and the slot list.
 * LayoutCanvasSlots only sizes children that are already on a canvas, and BuildSlotBorder creates
 * the slot cells with drag grips whose mouse-down handler records drag state in form fields for
 * the move and up handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BusbarPluginV2_R27.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BusbarPluginV2_R27.UI
{
    public partial class TapOfBoxForm : Window
    {
        /// <summary>
        /// Returns a horizontal panel holding a textbox prefilled in mm plus OK and Cancel buttons.
        /// The panel keeps no state of its own: every action passes the same DistanceParam to the
        /// form's commit or cancel methods. For example, 2.5 ft shows as 762.
        /// </summary>
        private FrameworkElement BuildDistanceEditTextBox(DistanceParam g)
        {
            // mm = ft × 304.8, INT (so the user always sees a clean integer
            // to modify, e.g. "760" not "760.0002358490566").
            string mmText = (g.CurrentValueFt * 304.8).ToString("0", CultureInfo.InvariantCulture);

            var host = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // TextBox — pre-filled with the current value in mm.
            var tb = new TextBox
            {
                Text = mmText,
                Width = 60,
                Height = 22,
                FontSize = 11,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x84, 0x49)),
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Colors.White),
                Tag = g,
                ToolTip = $"P{g.Letter} override (mm). Press Enter or click OK to commit; Esc or click Cancel to revert."
            };
            // Enter commits and Escape cancels. Marking the key handled stops it from bubbling
            // further up the element tree, and every other key falls through to normal text entry.
            tb.KeyDown += (s, ke) =>
            {
                if (ke.Key == Key.Return) { CommitDistanceEdit(tb, g); ke.Handled = true; }
                else if (ke.Key == Key.Escape) { CancelDistanceEdit(g); ke.Handled = true; }
            };
            // Focus and select-all run on Loaded because the textbox can only take focus once it
            // is in the live tree. Selecting everything lets the first keystroke replace the old
            // value.
            tb.Loaded += (_, __) => { tb.Focus(); tb.SelectAll(); };
            // The panel's children run left to right in the order they are added: textbox, OK,
            // Cancel.
            host.Children.Add(tb);

            // OK button — green.
            var btnOk = new Button
            {
                Content = "OK",
                Width = 30, Height = 22,
                FontSize = 10, FontWeight = FontWeights.SemiBold, Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x84, 0x49)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"Commit the new value for P{g.Letter}. Slots will reposition and the value will be staged for CREATE."
            };
            // OK passes the same textbox and parameter as Enter, so both paths commit the same
            // text.
            btnOk.Click += (_, __) => CommitDistanceEdit(tb, g);
            host.Children.Add(btnOk);

            // Cancel button — explicit, equally discoverable.
            var btnCancel = new Button
            {
                Content = "Cancel",
                Width = 50, Height = 22,
                FontSize = 10, FontWeight = FontWeights.SemiBold, Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xDA, 0x29, 0x1C)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"Cancel editing P{g.Letter} — restores the previous value and exits edit mode without staging any change."
            };
            // Cancel passes only the parameter, so the typed text is dropped and the rebuilt view
            // shows CurrentValueFt again.
            btnCancel.Click += (_, __) => CancelDistanceEdit(g);
            host.Children.Add(btnCancel);

            // No reference to the panel is kept here; the caller places it.
            return host;
        }

        /// <summary>Exit edit mode without committing. Re-renders both the
        /// editor row (so the gap reverts to its read-only chip) and the
        /// unfilled-slot list.</summary>
        private void CancelDistanceEdit(DistanceParam g)
        {
            // A null parameter does nothing, including no re-render.
            if (g == null) return;
            // The flag is cleared before the two re-renders run, so they see this gap as no longer
            // being edited.
            g.IsEditing = false;
            RenderDistanceEditors();
            // The slot list is redrawn as well as the editor row, matching what a chip click does
            // when it opens an editor.
            RenderBoxSlotList();
        }

        /// <summary>
        /// Builds the chip showing "P&lt;letter&gt; = &lt;mm&gt; mm", using the same whole-mm
        /// rounding as the editor. For example, 1.0 ft is 304.8 mm and displays as 305.
        /// </summary>
        private System.Windows.Controls.Border BuildDistanceReadLabel(DistanceParam g)
        {
            string mmText = (g.CurrentValueFt * 304.8).ToString("0", CultureInfo.InvariantCulture);
            var label = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xF6)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCF, 0xD4, 0xDA)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 6, 2),
                Cursor = g.IsCustomizable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                ToolTip = g.IsCustomizable
                    ? $"P{g.Letter} = {mmText} mm. Click to edit inline."
                    : $"P{g.Letter} = {mmText} mm (read-only on this family)."
            };
            var tb = new TextBlock
            {
                Text = $"P{g.Letter} = {mmText} mm",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            label.Child = tb;
            // A chip for a non-customizable parameter gets no click handler, so clicking it does
            // nothing.
            if (g.IsCustomizable)
            {
                // One pass sets IsEditing true for this gap and false for every other gap, so at
                // most one editor stays open. Both views are then redrawn, and marking the press
                // handled keeps it from bubbling to ancestor elements.
                label.MouseLeftButtonDown += (_, e) =>
                {
                    // Only one editor active at a time — close any other open one first
                    foreach (var other in _distanceParams) other.IsEditing = (other == g);
                    RenderDistanceEditors();
                    RenderBoxSlotList();
                    e.Handled = true;
                };
            }
            return label;
        }

        /// <summary>
        /// Sizes and places children that already exist on one row's canvas: Borders tagged with a
        /// BoxSlot, labels tagged with a DistanceParam, and the element tagged "A_TOTAL_LENGTH".
        /// Slot Borders and gap labels are matched to slots[i] by child order, so the caller must
        /// add them in the same order as the list.
        /// </summary>
        private void LayoutCanvasSlots(Canvas canvas, List<BoxSlot> slots, bool isBottomRow)
        {
            double canvasWidth = canvas.ActualWidth;
            double canvasHeight = canvas.ActualHeight;
            // Before the canvas has been measured, its actual size is zero. The method then
            // returns without moving anything, so it must be called again once the canvas has a
            // size.
            if (canvasWidth <= 0 || canvasHeight <= 0) return;

            bool hasSlots = slots.Count > 0;
            // The width is the canvas width divided by the slot count plus two, clamped to 56–88
            // px. For example, 600 px with 4 slots gives 100, which clamps to 88; 300 px with 4
            // slots gives 50, which rises to 56.
            double defaultSlotWidth = hasSlots
                ? System.Math.Max(56, System.Math.Min(88, canvasWidth / (slots.Count + 2)))
                : 0.0;
            // The height is the canvas height minus 6 px, capped at 52 and floored at 32. A 40 px
            // canvas gives 34; a 30 px canvas gives 32, which is taller than the canvas itself.
            double defaultSlotHeight = System.Math.Min(52, canvasHeight - 6);
            if (defaultSlotHeight < 32) defaultSlotHeight = 32;

            double effectiveTotalFt = _feederTotalLengthFt;
            double[] slotCenterX;
            if (!hasSlots)
            {
                slotCenterX = Array.Empty<double>();
            }
            // Scaled mode: when the feeder length is known and every slot has a
            // position, each slot is centred at its position relative to the
            // feeder length (widened to cover the furthest slot). Otherwise the
            // slots are spread uniformly across the canvas.
            else if (_feederTotalLengthFt > 0 && slots.All(s => s.PositionFromLeftFt > 0))
            {
                // The furthest position, in feet, is taken over every entry in _boxSlots with a
                // positive position, not only the slots passed in. If there is none, this row's
                // first slot is used instead.
                double maxBoxSlotPx = _boxSlots
                    .Where(s => s.PositionFromLeftFt > 0)
                    .DefaultIfEmpty(slots[0])
                    .Max(s => s.PositionFromLeftFt);
                // The extra 5% keeps the furthest slot off the right edge. For example, a 10 ft
                // feeder with its furthest slot at 12 ft scales to 12.6 ft, so a slot at 6 ft is
                // centred at about 0.476 of the width.
                effectiveTotalFt = System.Math.Max(_feederTotalLengthFt, maxBoxSlotPx * 1.05);
                slotCenterX = slots.Select(s => (s.PositionFromLeftFt / effectiveTotalFt) * canvasWidth).ToArray();
            }
            else
            {
                // In uniform mode, slot i is centred at (i + 0.5) / n of the width. Four slots on
                // 400 px are centred at 50, 150, 250 and 350.
                slotCenterX = Enumerable.Range(0, slots.Count)
                    .Select(i => ((i + 0.5) / slots.Count) * canvasWidth)
                    .ToArray();
            }

            // Pre-compute widths for each slot from the pending or existing
            // product, before positioning.
            var slotW = new double[slots.Count];
            for (int i = 0; i < slots.Count; i++)
            {
                // A pending binding takes precedence over the product already in the slot, the
                // same order BuildSlotBorder uses.
                BusbarPluginProduct boundProduct = null;
                if (_pendingBindings.TryGetValue(slots[i].ParameterName, out var pending))
                    boundProduct = pending;
                else if (slots[i].ExistingProduct != null)
                    boundProduct = slots[i].ExistingProduct;

                // Width comes from the TOB mount cache when a loaded entry is
                // available; otherwise the default slot width is used.
                if (boundProduct != null
                    && _tobDimsCache.TryGetValue(
                        ProductTypeKey(boundProduct),
                        out var cachedDims)
                    && cachedDims.IsLoaded
                    && !cachedDims.LoadFailed
                    && cachedDims.WidthFt > 0
                    && effectiveTotalFt > 0)
                {
                    // Convert feet → canvas px so slot width reflects the
                    // product's physical size relative to the feeder total.
                    double widthPx = cachedDims.WidthFt / effectiveTotalFt * canvasWidth;
                    // The physical width is clamped to between 30 px and 80% of the canvas. For
                    // example, a 1 ft product on a 20 ft scale across 800 px becomes 40 px.
                    slotW[i] = System.Math.Max(30, System.Math.Min(canvasWidth * 0.8, widthPx));
                }
                else
                {
                    // The default width applies when nothing is bound, the cached dimensions are
                    // missing, not loaded, failed or non-positive, or the feeder length is not
                    // positive.
                    slotW[i] = defaultSlotWidth;
                }
            }

            double slotH = defaultSlotHeight;

            // Compute top-edge Y for this row's slot rectangles. Bottom row
            // pins rectangles to canvas top (Y=0); top row pins them to
            // canvas bottom.
            double slotTopY = isBottomRow ? 0 : System.Math.Max(0, canvasHeight - slotH);

            // Position the slot rectangles in child order; only Borders tagged
            // with a BoxSlot are slots.
            int slotIdx = 0;
            // Children that are not Borders, or Borders without a BoxSlot tag, are skipped without
            // advancing the index. Slot Borders beyond the number of centres are left unchanged.
            foreach (var fe in canvas.Children.OfType<FrameworkElement>())
            {
                if (!(fe is Border sb)) continue;
                if (!(sb.Tag is BoxSlot)) continue;
                if (slotIdx >= slotCenterX.Length) break;
                double w = slotW[slotIdx];
                sb.Width = w; sb.Height = slotH;
                // The rectangle is centred on its x and then clamped to the canvas. For example,
                // centre 20 with width 88 gives a left of -24, which becomes 0.
                double left = slotCenterX[slotIdx] - w / 2;
                if (left < 0) left = 0;
                else if (left + w > canvasWidth) left = canvasWidth - w;
                Canvas.SetLeft(sb, left);
                Canvas.SetTop(sb, slotTopY);
                slotIdx++;
            }

            // Dim texts sit vertically centred on the slot rectangles.
            double dimTextY = isBottomRow ? slotTopY + slotH / 2 - 11 : slotTopY + slotH / 2 - 11;
            // Symmetric feeders measure the bottom-row gaps after each slot;
            // otherwise each gap is measured before its slot.
            bool symmetric = _isSymmetricFeeder && isBottomRow;
            // Gap labels are also paired with slots by child order, counted separately from the
            // slot Borders. The 11 in dimTextY is half the 22 px label height, so with a 52 px
            // slot at top 0 the label sits at 15.
            int dimIdx = 0;
            foreach (var fe in canvas.Children.OfType<FrameworkElement>())
            {
                // The tag test comes before the slot check. With no slots, the loop stops at the
                // first gap label, so gap labels keep their earlier positions.
                if (!(fe.Tag is DistanceParam dgDim)) continue;
                if (!hasSlots) break;
                if (dimIdx >= slotCenterX.Length) break;
                double rectL, rectR, gapCx;
                // Symmetric gap i runs from the right edge of slot i to the left edge of slot i+1.
                // The last gap instead runs to the canvas's right edge.
                if (symmetric)
                {
                    double wHalf = slotW[dimIdx] / 2;
                    double wNext = dimIdx + 1 < slotCenterX.Length ? slotW[dimIdx + 1] / 2 : 0;
                    rectL = slotCenterX[dimIdx] + wHalf;
                    rectR = dimIdx + 1 < slotCenterX.Length
                        ? slotCenterX[dimIdx + 1] - wNext
                        : canvasWidth;
                    gapCx = dimIdx + 1 < slotCenterX.Length
                        ? (slotCenterX[dimIdx] + slotCenterX[dimIdx + 1]) / 2
                        : (slotCenterX[dimIdx] + canvasWidth) / 2;
                }
                else
                {
                    // Gap i runs from the right edge of slot i-1, or from 0 for the first gap, to
                    // the left edge of slot i. For example, centres at 100 and 300 with 80 px
                    // widths give gap 1 from 140 to 260, centred at 200.
                    double wPrev = dimIdx == 0 ? 0 : slotW[dimIdx - 1] / 2;
                    double wThis = slotW[dimIdx] / 2;
                    rectL = dimIdx == 0 ? 0 : slotCenterX[dimIdx - 1] + wPrev;
                    rectR = slotCenterX[dimIdx] - wThis;
                    gapCx = ((dimIdx == 0 ? 0 : slotCenterX[dimIdx - 1]) + slotCenterX[dimIdx]) / 2;
                }
                // A gap narrower than 24 px gets a 60 px span centred on gapCx
                // so the label stays readable.
                if (rectR - rectL < 24) { rectL = gapCx - 30; rectR = gapCx + 30; }
                // A label is at least 40 px wide, even when the computed gap is narrower.
                double dimW = System.Math.Max(40, rectR - rectL);
                fe.Width = dimW; fe.Height = 22;
                // Only the left edge is clamped at 0, so a label near the right can extend past
                // the canvas width.
                Canvas.SetLeft(fe, System.Math.Max(0, rectL));
                Canvas.SetTop(fe, dimTextY);
                dimIdx++;
            }

            // Total-length label: at the top of an empty bottom row, otherwise
            // along the canvas bottom edge.
            bool showTotal = isBottomRow && !hasSlots;
            // Only the first child tagged "A_TOTAL_LENGTH" is placed. It spans the canvas width
            // less a 4 px margin on each side.
            foreach (var fe in canvas.Children.OfType<FrameworkElement>())
            {
                if (!(fe.Tag is string s) || s != "A_TOTAL_LENGTH") continue;
                fe.Width = System.Math.Max(40, canvasWidth - 8);
                fe.Height = 22;
                Canvas.SetLeft(fe, 4);
                // For example, on an 80 px canvas the label's top is 56 when it sits on the bottom
                // edge, or 2 when it is at the top of an empty bottom row.
                Canvas.SetTop(fe, showTotal ? 2 : canvasHeight - 22 - 2);
                break;
            }
        }

        /// <summary>
        /// Builds one slot cell whose colours, text and icon reflect its state: pending binding,
        /// existing product, or empty. A pending binding takes precedence for display. The Tag
        /// holds the slot so LayoutCanvasSlots can recognise the cell.
        /// </summary>
        private Border BuildSlotBorder(BoxSlot slot)
        {
            BusbarPluginProduct inFlightProduct = null;
            if (_pendingBindings.TryGetValue(slot.ParameterName, out var p)) inFlightProduct = p;
            BusbarPluginProduct mountedProduct = inFlightProduct ?? slot.ExistingProduct;

            bool hasPending = inFlightProduct != null;
            bool hasExisting = inFlightProduct == null && slot.ExistingProduct != null;

            // The active slot, matched by ParameterName ignoring case, gets a red border whatever
            // its binding. Otherwise the border is green for pending, blue for existing and grey
            // for empty, and the background and text colours ignore the active state.
            Color borderColor = _activeSlot != null && string.Equals(_activeSlot.ParameterName, slot.ParameterName, StringComparison.OrdinalIgnoreCase)
                ? Color.FromRgb(0xDA, 0x29, 0x1C)
                : hasPending ? Color.FromRgb(0x1E, 0x84, 0x49)
                : hasExisting ? Color.FromRgb(0x1F, 0x6F, 0xEB)
                : Color.FromRgb(0xCF, 0xD4, 0xDA);
            Color bg = hasPending ? Color.FromRgb(0xE6, 0xF4, 0xEA)
                : hasExisting ? Color.FromRgb(0xE6, 0xEE, 0xFB)
                : Colors.White;
            Color textColor = hasPending ? Color.FromRgb(0x1E, 0x84, 0x49)
                : hasExisting ? Color.FromRgb(0x1F, 0x6F, 0xEB)
                : Color.FromRgb(0x9A, 0xA0, 0xA6);

            string toolTip = hasPending
                ? $"Slot: {slot.ParameterName}\nPending → {inFlightProduct.ProductName}\nType: {inFlightProduct.ProductSymbolName}\nClick to make this the active slot. Pressing FIX TO FEEDER SLOT again replaces the pending product."
                : hasExisting
                    ? $"Slot: {slot.ParameterName}\nAlready loaded: {slot.ExistingProduct.ProductName}\nType: {slot.ExistingProduct.ProductSymbolName}\nClick to make this the active slot. The next FIX TO FEEDER SLOT replaces the loaded product."
                    : $"Slot: {slot.ParameterName}\nEmpty. Click to select, then pick a Plug-in product on the right and press FIX TO FEEDER SLOT.";

            var border = new Border
            {
                BorderThickness = new Thickness(1.5),
                BorderBrush = new SolidColorBrush(borderColor),
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(3),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = slot,
                ToolTip = toolTip
            };
            // A grip whose handler starts a drag marks the press handled, so these border
            // handlers, added with +=, do not receive it. Otherwise the press bubbles up to them.
            border.MouseLeftButtonDown += SlotDrag_MouseDown;
            border.MouseMove += SlotDrag_MouseMove;
            border.MouseLeftButtonUp += SlotDrag_MouseUp;

            var text = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            text.Children.Add(new TextBlock
            {
                Text = slot.ParameterName,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x37, 0x47, 0x4F)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 80
            });
            // The box icon appears only when a product is pending or already mounted.
            if (mountedProduct != null)
            {
                // Tiny "box-mounted" icon — a rectangle with a flap on top.
                text.Children.Add(new System.Windows.Shapes.Path
                {
                    Stroke = new SolidColorBrush(textColor),
                    StrokeThickness = 1.2,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    Data = System.Windows.Media.Geometry.Parse("M 3,5 L 16,5 L 16,12 L 3,12 Z M 3,5 L 5,3 L 18,3 L 18,10 L 16,12 M 16,5 L 18,3"),
                    Width = 22, Height = 14,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 1, 0, 0),
                    ToolTip = hasPending
                        ? "Pending box — not yet written to the feeder."
                        : "Box currently mounted in this slot."
                });
            }
            // Shows "empty" when nothing is mounted. Otherwise it shows the symbol name, unless
            // that name is blank or "Standard" (ignoring case), in which case it shows the
            // nickname; a null nickname falls back to the product name, but an empty nickname does
            // not.
            string displayText = mountedProduct == null ? "empty"
                : string.IsNullOrWhiteSpace(mountedProduct.ProductSymbolName)
                  || string.Equals(mountedProduct.ProductSymbolName, "Standard", StringComparison.OrdinalIgnoreCase)
                    ? (mountedProduct.ProductNickname ?? mountedProduct.ProductName)
                    : mountedProduct.ProductSymbolName;
            text.Children.Add(new TextBlock
            {
                Text = displayText,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 9,
                FontStyle = mountedProduct == null ? FontStyles.Italic : FontStyles.Normal,
                Foreground = new SolidColorBrush(textColor),
                Margin = new Thickness(0, 1, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 80
            });
            // A third line marks products that have not yet been written.
            if (hasPending)
            {
                text.Children.Add(new TextBlock
                {
                    Text = "(pending)",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 8,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x84, 0x49)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
            }

            // Three-column layout: a thin drag grip on each edge of the cell
            // (left grip drags the gap before the slot, right grip the gap
            // after it) with the content between them.
            var grid = new Grid();
            // The two grip columns are fixed at 7 px, and the star column in the middle takes the
            // rest of the cell's width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7) });
            // IsRightEdge false marks this as the left grip. The tag is how the shared handler
            // knows which gap to drag.
            var grip = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeWE,
                Tag = new GripContext { Slot = slot, IsRightEdge = false },
                ToolTip = "Drag to change the gap before this slot. The slot — and everything after it on this side — slides with the cursor."
            };
            // Both grips use the same three handlers and are told apart only by their GripContext.
            grip.MouseLeftButtonDown += GripDrag_MouseDown;
            grip.MouseMove += GripDrag_MouseMove;
            grip.MouseLeftButtonUp += GripDrag_MouseUp;
            Grid.SetColumn(grip, 0);
            grid.Children.Add(grip);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            var rightGrip = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeWE,
                Tag = new GripContext { Slot = slot, IsRightEdge = true },
                ToolTip = "Drag to change the gap after this slot. The next slot (and beyond) slides with the cursor; this slot stays put."
            };
            rightGrip.MouseLeftButtonDown += GripDrag_MouseDown;
            rightGrip.MouseMove += GripDrag_MouseMove;
            rightGrip.MouseLeftButtonUp += GripDrag_MouseUp;
            Grid.SetColumn(rightGrip, 2);
            grid.Children.Add(rightGrip);
            // The grid is the border's only child, with the text in its middle column.
            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Works out which gap a grip controls and starts the drag. It stores the canvas, gap,
        /// slot, starting x and original gap value in form fields for the move and up handlers,
        /// then captures the mouse.
        /// </summary>
        private void GripDrag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border borderTag)) return;
            // Tag is the GripContext — carries the slot plus which side's
            // gap (left/right) the user is grabbing.
            if (!(borderTag.Tag is GripContext ctx)) return;

            // Find the parent Canvas by walking up the logical/visual tree.
            DependencyObject parent = borderTag;
            // Walks upward using the logical parent, or the visual parent when there is no logical
            // parent, until it reaches a Canvas. If none is found, no drag starts.
            while (parent != null && !(parent is Canvas))
                parent = LogicalTreeHelper.GetParent(parent) ?? System.Windows.Media.VisualTreeHelper.GetParent(parent);
            _dragCanvas = parent as Canvas;
            if (_dragCanvas == null) return;

            // Find the slot's index in the current side's alpha-sorted slot
            // list, then pick which neighbouring gap to drag.
            int slotIdx = _boxSlots
                .Where(s => s.IsBack == ctx.Slot.IsBack)
                .OrderBy(s => s.ParameterName, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .FindIndex(s => string.Equals(s.ParameterName, ctx.Slot.ParameterName, StringComparison.OrdinalIgnoreCase));
            // This side's gaps keep their order in _distanceParams, with no sorting, and are
            // indexed against the sorted slot list.
            List<DistanceParam> gapsForSide = _distanceParams
                .Where(d => d.IsBack == ctx.Slot.IsBack).ToList();
            // Right edge of slot i is gap[i+1]; left edge of slot i is gap[i].
            int gapIdx = ctx.IsRightEdge ? slotIdx + 1 : slotIdx;
            // For example, the right grip of the third slot (index 2) drags gap 3. If the side has
            // only three gaps, index 3 is out of range and nothing starts.
            _draggingGap = (gapIdx >= 0 && gapIdx < gapsForSide.Count) ? gapsForSide[gapIdx] : null;
            if (_draggingGap == null || !_draggingGap.IsCustomizable) return;

            _draggingSlot = ctx.Slot;
            // The start x is measured in canvas coordinates, and the gap value in feet is saved so
            // the move handler can work from both.
            _dragMouseStartX = e.GetPosition(_dragCanvas).X;
            _dragOriginalGapFt = _draggingGap.CurrentValueFt;
            // Capturing the mouse keeps move and up events coming to this grip after the pointer
            // leaves its 7 px column. Marking the press handled keeps the border's slot-drag
            // handler from also seeing it.
            borderTag.CaptureMouse();
            e.Handled = true;
        }

    }
}
