/*
 * Builds the WPF pieces of the tap-of-box window that show and edit window gap distances: a badge
 * for the total feeder length A, editor rows of gap text boxes with Change/OK buttons, and one
 * canvas per row holding slot rectangles and gap labels. Gap values live in `_distanceParams` in
 * feet and are shown in whole millimetres (1 ft = 304.8 mm). `ApplyDistanceParamsToSlots` turns
 * the gaps into cumulative slot positions in `_boxSlots`. An edit runs from
 * `DistanceToggleBtn_Click` or the Enter key into `CommitDistanceEdit`, which validates the typed
 * millimetres against `_feederTotalLengthFt`, stores the new feet value and then calls
 * `RenderBoxSlotList` and `UpdateCreateButton`. `PartitionSlots` splits the slots into the top and
 * bottom lists that `BuildSlotCanvas` draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BusbarPluginV2_R27.UI
{
    public partial class TapOfBoxForm : Window
    {
        // -----------------------------------------------------------------------
        // TOTAL-LENGTH (A) WIDGET
        // -----------------------------------------------------------------------
        private UIElement? BuildTotalLengthWidget()
        {
            // Without a positive feeder length there is no widget and the caller gets null; for
            // example 10 ft becomes 3048 mm and the text "3048".
            if (_feederTotalLengthFt <= 0) return null;
            double mm = _feederTotalLengthFt * 304.8;
            string txt = mm.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

            var grid = new Grid
            {
                Margin = new Thickness(0, 4, 0, 0),
                Background = Brushes.Transparent
            };
            // The star, auto and star columns keep the badge centred while the two tick bars share
            // the remaining width equally.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Both tick bars use this single brush instance.
            var tickBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xA0, 0xDA, 0x29, 0x1C));

            var leftTick = new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                Fill = tickBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(leftTick, 0);
            grid.Children.Add(leftTick);

            var badge = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0xF3, 0xF6)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCF, 0xD4, 0xDA)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 2, 8, 2),
                ToolTip = $"A = {txt} mm. Total feeder length, read from the family's \"A\" / \"AX\" parameter."
            };
            badge.Child = new TextBlock
            {
                Text = $"A = {txt} mm",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1F, 0x2A, 0x44)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 1);
            grid.Children.Add(badge);

            var rightTick = new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                Fill = tickBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(rightTick, 2);
            grid.Children.Add(rightTick);

            return grid;
        }

        // -----------------------------------------------------------------------
        // DRIVE LEADER PARAMETERS FROM CURRENT SLOT LAYOUT
        // -----------------------------------------------------------------------
        private void ApplyDistanceParamsToSlots()
        {
            // With no gaps, the slots keep whatever positions they already had.
            if (_distanceParams.Count == 0) return;

            // Front gaps are applied before back gaps, and `idx` carries on across both loops, so
            // back gaps fill the slots that follow the front ones in `_boxSlots`. Gaps beyond the
            // slot count are ignored, and slots beyond the gap count are left untouched.
            var openFront = _distanceParams.Where(d => !d.IsBack).ToList();
            var openBack = _distanceParams.Where(d => d.IsBack).ToList();

            int idx = 0;

            // OPEN FRONT: P_A from the LEFT (cumulative), unless symmetric in which case from the RIGHT.
            double acc = 0;
            for (int k = 0; k < openFront.Count && idx < _boxSlots.Count; k++, idx++)
            {
                // Positions are running sums: front gaps of 1.0 and 2.0 ft give 1.0 and 3.0. On a
                // symmetric feeder with a total of 10 ft they become 9.0 and 7.0. When the total
                // is not positive, the left-based sum is used even for symmetric feeders.
                acc += openFront[k].CurrentValueFt;
                _boxSlots[idx].PositionFromLeftFt =
                    (_isSymmetricFeeder && _feederTotalLengthFt > 0)
                        ? (_feederTotalLengthFt - acc)
                        : acc;
                _boxSlots[idx].IsBack = false;
            }

            // OPEN BACK: always P_A_Back from the LEFT.
            acc = 0;
            // `acc` is reset before this loop, so back positions are measured from the left edge
            // on their own, independent of the front sum.
            for (int k = 0; k < openBack.Count && idx < _boxSlots.Count; k++, idx++)
            {
                acc += openBack[k].CurrentValueFt;
                _boxSlots[idx].PositionFromLeftFt = acc;
                _boxSlots[idx].IsBack = true;
            }
        }

        // -----------------------------------------------------------------------
        // RE-RENDER THE TWO DISTANCE TEXT BOXES (after a TaperOffset toggle)
        // -----------------------------------------------------------------------
        private void RenderDistanceEditors()
        {
            // This method only hides the host and detaches its child; no editor row is attached
            // here, so the host is left empty and collapsed after every call.
            if (distanceEditorHost == null) return;
            distanceEditorHost.Visibility = Visibility.Collapsed;
            distanceEditorHost.Child = null;
        }

        /// <summary>
        /// Each row holds a fixed-width side label, then one cell per gap made of a label, a
        /// millimetre text box, a unit label and a toggle button. The box's Tag holds the gap, and
        /// the button's Tag pairs the gap with its box so the click handler can reach both.
        /// </summary>
        private UIElement BuildEditorRow(List<DistanceParam> gaps, string sideLabel)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };

            row.Children.Add(new TextBlock
            {
                Text = sideLabel,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x50, 0x57, 0x59)),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Width = 44
            });

            foreach (var g in gaps)
            {
                var cell = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The tooltip derives window numbers from the letter: for "C", 'C' - 'A' gives 2,
                // so it reads "between window 2 and window 3"; letter "A" gets the left-edge text
                // instead.
                cell.Children.Add(new TextBlock
                {
                    Text = "P" + g.Letter,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1F, 0x2A, 0x44)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                    ToolTip = "Window gap P" + g.Letter + (g.IsBack ? " Back" : "") + ". " +
                              (g.Letter == "A"
                                  ? "Distance from the left edge to window 1."
                                  : $"Distance between window {g.Letter[0] - 'A'} and window {g.Letter[0] - 'A' + 1}.")
                });
                
                // The displayed value is rounded to whole millimetres, for example 0.5 ft becomes
                // 152.4 and shows "152". The box is read-only unless this gap is in edit mode.
                var box = new TextBox
                {
                    Text = (g.CurrentValueFt * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                    Width = 56,
                    Height = 22,
                    FontSize = 11,
                    TextAlignment = TextAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = g,
                    IsReadOnly = !g.IsEditing,
                    Background = g.IsEditing
                        ? new SolidColorBrush(Colors.White)
                        : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF3, 0xF4, 0xF6)),
                    ToolTip = "Override value in millimetres. Press Change to edit, then OK to commit. The committed value is written to the feeder on CREATE alongside the Special Edition toggle."
                };
                // Enter commits only while the gap is editing, and it marks the key as handled
                // once the commit has run.
                box.KeyDown += (s, ke) => { if (ke.Key == Key.Return && g.IsEditing) { CommitDistanceEdit(box, g); ke.Handled = true; } };
                cell.Children.Add(box);

                cell.Children.Add(new TextBlock
                {
                    Text = "mm",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9A, 0xA0, 0xA6)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 6, 0)
                });
                
                // The caption, width and colour follow the edit state, so the same button acts as
                // "Change" to unlock and "OK" to commit.
                var toggleBtn = new Button
                {
                    Content = g.IsEditing ? "OK" : "Change",
                    Width = g.IsEditing ? 36 : 56,
                    Height = 22,
                    FontSize = 10,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = new ToggleCellContext { Param = g, Box = box },
                    Background = g.IsEditing
                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x84, 0x49))
                        : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1F, 0x2A, 0x44)),
                    Foreground = new SolidColorBrush(Colors.White),
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    ToolTip = g.IsEditing
                        ? "Commit the value typed above. Slots will reposition and the value will be staged for CREATE."
                        : "Unlock the value above for editing. Only one cell can be in edit mode at a time."
                };
                toggleBtn.Click += DistanceToggleBtn_Click;
                cell.Children.Add(toggleBtn);
                
                row.Children.Add(cell);
            }

            return row;
        }

        private void DistanceToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            if (!(btn.Tag is ToggleCellContext ctx)) return;

            var g = ctx.Param;
            // Entering edit mode sets IsEditing on this gap and clears it on every other gap,
            // front and back alike, which leaves at most one editing gap.
            if (!g.IsEditing)
            {
                // Enter edit mode — exclusive: clear edit flag from every other cell.
                // This guarantees at most one cell can be in edit mode at any time.
                foreach (var other in _distanceParams)
                {
                    other.IsEditing = ReferenceEquals(other, g);
                }
                RenderDistanceEditors();
                // Focus and select-all are queued on the dispatcher so they run after the current
                // click has finished; they act on the box stored in the button's context.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ctx.Box != null)
                    {
                        ctx.Box.Focus();
                        ctx.Box.SelectAll();
                    }
                }), System.Array.Empty<object>());
            }
            else
            {
                // A second press while editing goes through the same commit path as the Enter key.
                CommitDistanceEdit(ctx.Box, g);
            }
        }

        private void CommitDistanceEdit(TextBox tb, DistanceParam g)
        {
            // A null box or gap makes the commit do nothing, so the cell stays as it is.
            if (g == null || tb == null) return;

            // Parsing uses the invariant culture and Float style without thousands separators, so
            // "1,5" fails and takes the revert path. The revert restores the last stored value and
            // leaves edit mode.
            if (!double.TryParse(tb.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double inMm))
            {
                // Malformed input — revert to last known value.
                tb.Text = (g.CurrentValueFt * 304.8)
                    .ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                g.IsEditing = false;
                RenderDistanceEditors();
                return;
            }

            // Zero, negative or non-finite input keeps the cell in edit mode, marks the border and
            // replaces the tooltip; no stored value changes.
            if (double.IsNaN(inMm) || double.IsInfinity(inMm) || inMm <= 0)
            {
                tb.BorderBrush = System.Windows.Media.Brushes.Red;
                tb.ToolTip = "Enter a finite distance greater than zero.";
                return;
            }

            double newFt = inMm / 304.8;
            // Every gap that is this one or shares its underlying custom parameter is treated as
            // taking the new value in the overflow check below.
            var affected = _distanceParams.Where(d =>
                ReferenceEquals(d, g) || SharesUnderlyingParam(d, g)).ToList();
            // For each side, the sum substitutes the new value for the affected gaps and flags
            // overflow when it reaches or exceeds the total. For example, with a total of 10 ft
            // and front gaps of 3 and 4, changing the 4 to 7 sums to 10 and is rejected.
            bool sideOverflow = _distanceParams.GroupBy(d => d.IsBack).Any(side =>
                side.Sum(d => affected.Contains(d) ? newFt : d.CurrentValueFt) >= _feederTotalLengthFt);

            // A value is valid only if every window gap in the same side of the
            // feeder keeps the next window inside the total length.
            if (_feederTotalLengthFt > 0 && sideOverflow)
            {
                tb.BorderBrush = System.Windows.Media.Brushes.Red;
                tb.ToolTip = "The cumulative window positions must remain inside the feeder length.";
                return;
            }

            // Edit mode is cleared before the no-change check, so committing an unchanged value
            // still leaves edit mode.
            g.IsEditing = false;
            // The tolerance is 1e-6 ft, so values that round to the same typed millimetres within
            // it count as unchanged.
            if (Math.Abs(newFt - g.CurrentValueFt) < 1e-6)
            {
                // No change — just re-render to refresh borders and read-only state.
                RenderDistanceEditors();
                return;
            }

            g.CurrentValueFt = newFt;
            g.IsDirty = true;
            // Only the first gap with the same letter on the opposite side that shares the
            // underlying parameter is mirrored, and it is also marked dirty.
            var counterpart = _distanceParams.FirstOrDefault(d =>
                !ReferenceEquals(d, g) && d.Letter == g.Letter &&
                d.IsBack != g.IsBack && SharesUnderlyingParam(d, g));
            if (counterpart != null) { counterpart.CurrentValueFt = newFt; counterpart.IsDirty = true; }

            // The slot list and the create button are refreshed only when a stored value actually
            // changed.
            RenderBoxSlotList();
            UpdateCreateButton();
        }
        /// <summary>
        /// Returns true only when both gaps have a custom parameter whose Ids are both non-null and
        /// compare equal with ==. Any exception while reading them counts as not shared.
        /// </summary>
        private static bool SharesUnderlyingParam(DistanceParam a, DistanceParam b)
        {
            if (a?.CustomValueParam == null || b?.CustomValueParam == null) return false;
            try
            {
                return a.CustomValueParam.Id != null &&
                       b.CustomValueParam.Id != null &&
                       a.CustomValueParam.Id == b.CustomValueParam.Id;
            }
            catch { return false; }
        }
        // -----------------------------------------------------------------------
        // PARTITION SLOTS INTO TOP & BOTTOM ROWS
        // -----------------------------------------------------------------------
        private void PartitionSlots(out List<BoxSlot> top, out List<BoxSlot> bottom)
        {
            // Both lists start empty, so every return path assigns the out parameters.
            top = new List<BoxSlot>();
            bottom = new List<BoxSlot>();

            // PRIMARY: split by IsTopRow().
            if (_feederTotalLengthFt > 0)
            {
                top = _boxSlots.Where(IsTopRow).ToList();
                bottom = _boxSlots.Where(s => !IsTopRow(s)).ToList();
                if (_isSymmetricFeeder)
                    bottom = bottom.OrderBy(s => s.PositionFromLeftFt).ToList();
                return;
            }

            // This branch splits the slots exactly as the one above, covering layouts that have
            // back slots but no known total length.
            if (_boxSlots.Any(s => s.IsBack))
            {
                top = _boxSlots.Where(IsTopRow).ToList();
                bottom = _boxSlots.Where(s => !IsTopRow(s)).ToList();
                if (_isSymmetricFeeder)
                    bottom = bottom.OrderBy(s => s.PositionFromLeftFt).ToList();
                return;
            }

            // FALLBACK for generic families without P_ composition.
            // Keep the slots named Right/Left in their rows and assign the
            // remaining neutral slots by count.
            var top_names_known = new List<BoxSlot>();
            // A name containing "Right" (in any case) is checked first and goes to the top row, so
            // a name containing both words lands on top. A null name counts as empty and becomes
            // neutral.
            var bot_names_known = new List<BoxSlot>();
            var neutral = new List<BoxSlot>();

            foreach (var s in _boxSlots)
            {
                string n = s.ParameterName ?? string.Empty;
                if (n.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0)
                { top_names_known.Add(s); continue; }
                if (n.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0)
                { bot_names_known.Add(s); continue; }

                neutral.Add(s);
            }

            if (top_names_known.Count == 0 && bot_names_known.Count == 0)
            {
                // No named L/R params — split the neutral slots evenly.
                int split = (neutral.Count + 1) / 2;
                top = neutral.Take(split).ToList();
                bottom = neutral.Skip(split).ToList();
                return;
            }

            // Mixed: preserve named ones as-is, drop neutrals into the smaller row.
            top = new List<BoxSlot>(top_names_known);
            bottom = new List<BoxSlot>(bot_names_known);
            // Each neutral slot goes to the currently smaller row, and ties go to the top. For
            // example, with 1 named top, 2 named bottom and 2 neutrals, the first neutral makes it
            // 2 and 2, and the tie sends the second to the top.
            foreach (var s in neutral)
            {
                if (top.Count <= bottom.Count) top.Add(s);
                else bottom.Add(s);
            }
        }

        // -----------------------------------------------------------------------
        // CANVAS-BASED BOX SLOT ROW
        // One Canvas per row.  All slot rectangles + distance labels live inside
        // it.  Positions are laid out on SizeChanged/Loaded.
        // -----------------------------------------------------------------------
        private UIElement BuildSlotCanvas(List<BoxSlot> slots, bool isBottomRow)
        {
            var canvas = new Canvas
            {
                Background = Brushes.Transparent,
                ClipToBounds = false
            };

            // Slot borders are added before the gap labels, so the labels come later among the
            // canvas children.
            foreach (var slot in slots)
                canvas.Children.Add(BuildSlotBorder(slot));

            // A gap belongs to this canvas when `IsTopRowGap` matches the row. On a symmetric
            // feeder the bottom gaps are reversed to match that row's order.
            var gaps = _distanceParams
                .Where(g => IsTopRowGap(g) == !isBottomRow)
                .ToList();
            if (_isSymmetricFeeder && isBottomRow) gaps.Reverse();
            foreach (var g in gaps)
                canvas.Children.Add(BuildDistanceLabelWidget(g));

            // Layout runs on both SizeChanged and Loaded, using the canvas and slot list captured
            // here.
            canvas.SizeChanged += (_, __) => LayoutCanvasSlots(canvas, slots, isBottomRow);
            canvas.Loaded += (_, __) => LayoutCanvasSlots(canvas, slots, isBottomRow);

            return canvas;
        }

        // Distance label widget (centred inline between two slots).
        private UIElement BuildDistanceLabelWidget(DistanceParam g)
        {
            // The grid's Tag holds the gap this widget displays.
            var grid = new Grid
            {
                Tag = g,
                Background = Brushes.Transparent
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var tick1 = new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xA0, 0xDA, 0x29, 0x1C)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                IsHitTestVisible = false
            };
            Grid.SetColumn(tick1, 0);
            grid.Children.Add(tick1);

            // A text box appears only when the gap is both editing and customizable; otherwise a
            // read-only label is shown. The tick bars ignore hit testing, so clicks reach the
            // centre control.
            FrameworkElement centerCtrl = g.IsEditing && g.IsCustomizable
                ? (FrameworkElement)BuildDistanceEditTextBox(g)
                : BuildDistanceReadLabel(g);
            Grid.SetColumn(centerCtrl, 1);
            grid.Children.Add(centerCtrl);

            var tick2 = new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xA0, 0xDA, 0x29, 0x1C)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                IsHitTestVisible = false
            };
            Grid.SetColumn(tick2, 2);
            grid.Children.Add(tick2);

            return grid;
        }
    }
}
