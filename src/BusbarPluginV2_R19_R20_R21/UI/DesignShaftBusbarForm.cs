/*
 * Collects a vertical stack of shaft level rows and a side-by-side repeat count and spacing. It
 * then hides itself while the user picks a plan point in Revit, and passes snapshots of those
 * values to DesignShaftManager.Run. Rows start as one per project level, and the user can insert,
 * move or delete virtual rows between them. Every change to a row's elevation or thickness
 * re-chains the computed bottom and top of all rows. Work that touches the Revit document goes
 * through RaiseRevitOperation, and its UI follow-up comes back through Dispatcher.Invoke. The
 * minimum row spacing comes from the active combination's width and gates the pick button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using TextBox = System.Windows.Controls.TextBox;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class DesignShaftBusbarForm : Window
    {
        /// <summary>
        /// Matches digits with at most one dot, and also the empty string, so partial entries such
        /// as "12." or a cleared box stay typeable while a minus sign or a second dot is refused.
        /// </summary>
        private static readonly Regex DecimalPattern = new Regex(@"^[0-9]*\.?[0-9]*$");
        /// <summary>
        /// Digits only; the empty string matches so the box can be cleared before retyping.
        /// </summary>
        private static readonly Regex IntegerPattern = new Regex(@"^[0-9]*$");

        /// <summary>
        /// List order is the stacking order: RecomputeLevelRows walks it from first to last, and
        /// each virtual row starts where the previous row ends.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<Models.ShaftLevelRow> _levelRows
            = new System.Collections.ObjectModel.ObservableCollection<Models.ShaftLevelRow>();
        /// <summary>
        /// Set while RecomputeLevelRows writes computed properties, so change notifications raised
        /// by those writes do not start a nested recompute.
        /// </summary>
        private bool _isRecomputing;
        /// <summary>
        /// Number of side-by-side repeat rows; SetRowCount keeps it at 1 or more.
        /// </summary>
        private int _rowCount = 1;
        /// <summary>
        /// Zero means no minimum is known; UpdateMinRowSpacing derives it from the active
        /// combination width.
        /// </summary>
        private double _minRowSpacingMm;
        /// <summary>
        /// Only increments, so virtual level names stay unique for the form's lifetime even after
        /// rows are deleted.
        /// </summary>
        private int _virtualLevelCounter = 1;

        public DesignShaftBusbarForm(UIApplication uiApp)
        {
            InitializeComponent();
            // The grid binds to the collection itself, so Insert, Move and Remove show up without
            // a manual refresh.
            levelsGrid.ItemsSource = _levelRows;
            Loaded += OnLoaded;
        }

        // ----------------------------------------------------------------
        // Init
        // ----------------------------------------------------------------
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Selection info runs first because it sets the minimum spacing and hint; the combo
            // then holds only the Bottom entry until the levels arrive.
            UpdateActiveSelectionInfo();
            RefreshInsertAfterCombo();
            SetRowCount(_rowCount);
            // The overlay stays up until the queued Revit operation reads the levels and hides it.
            ShowLoading("Reading project levels…");
            RaiseRevitOperation(app =>
            {
                var realLevels = Helpers.RevitHelper.GetSortedLevels(app.ActiveUIDocument.Document);
                var rows = BuildRealLevelRows(realLevels);
                // The UI changes go through the window's dispatcher whatever context the Revit
                // handler calls this delegate from.
                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    foreach (var r in rows) AddRowInternal(r);
                    // New rows carry only elevation and thickness, so the recompute fills their
                    // bottom, top and floor height before the combo lists their names.
                    RecomputeLevelRows();
                    RefreshInsertAfterCombo();
                });
            });
        }

        // ----------------------------------------------------------------
        // Level row computation (Revit Level -> ShaftLevelRow)
        // ----------------------------------------------------------------
        private static List<Models.ShaftLevelRow> BuildRealLevelRows(List<Autodesk.Revit.DB.Level> levels)
        {
            var rows = new List<Models.ShaftLevelRow>();
            for (int i = 0; i < levels.Count; i++)
            {
                // Revit elevations are in feet, and 304.8 converts to mm; each row's height is the
                // gap to the next level, e.g. levels at 0 ft and 10 ft give 3048 mm. The topmost
                // level has no next level and gets 3000 mm.
                double elevMm = i < levels.Count - 1
                    ? (levels[i + 1].Elevation - levels[i].Elevation) * 304.8
                    : 3000.0;
                // Real rows keep their Revit Level so the recompute can anchor them; thickness
                // starts at 200 mm.
                rows.Add(new Models.ShaftLevelRow(true, levels[i], levels[i].Name, elevMm, 200.0));
            }
            return rows;
        }

        private void AddRowInternal(Models.ShaftLevelRow row)
        {
            // The handler is attached before the row joins the list; DeleteLevelRow detaches it
            // again.
            row.PropertyChanged += LevelRow_PropertyChanged;
            _levelRows.Add(row);
        }

        private void LevelRow_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_isRecomputing) return;
            // Only user-editable inputs trigger a recompute; the computed properties it writes are
            // ignored here even when the flag is clear.
            if (e.PropertyName == "ElevationMm" || e.PropertyName == "ThicknessMm")
                RecomputeLevelRows();
        }

        /// <summary>
        /// Real rows anchor their bottom to their own level elevation, and virtual rows start at
        /// the previous row's top, or at 0 when first. For example, a real level at 0 ft with
        /// elevation 3048 and thickness 200 gives Bottom 0, Up 3048 and FloorHeight 2848. A virtual
        /// row of 3000 after it gives Bottom 3048 and Up 6048. The chain restarts at each real row.
        /// </summary>
        private void RecomputeLevelRows()
        {
            _isRecomputing = true;
            try
            {
                double currentBottom = 0.0;
                foreach (var row in _levelRows)
                {
                    double bottomMm = row.IsReal
                        ? row.SourceLevel.Elevation * 304.8
                        : currentBottom;
                    row.BottomMm = bottomMm;
                    row.UpMm = bottomMm + row.ElevationMm;
                    row.FloorHeightMm = row.ElevationMm - row.ThicknessMm;

                    currentBottom = row.UpMm;
                }
            }
            finally
            {
                // The finally block clears the flag even if a row setter throws, so later edits
                // still recompute.
                _isRecomputing = false;
            }
        }

        /// <summary>
        /// Index 0 is the Bottom sentinel and index k stands for "after row k-1", so SelectedIndex
        /// equals the insert position in _levelRows. The default selection of the last entry
        /// appends at the top.
        /// </summary>
        private void RefreshInsertAfterCombo()
        {
            insertAfterCombo.Items.Clear();
            insertAfterCombo.Items.Add("⟨ Bottom (start) ⟩");
            foreach (var row in _levelRows) insertAfterCombo.Items.Add(row.Name);
            insertAfterCombo.SelectedIndex = insertAfterCombo.Items.Count - 1;
        }

        private void LevelsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var row = e.Row?.Item as Models.ShaftLevelRow;
            if (row == null) return;
            // The column is matched by its header text, so this guard stops working if the header
            // is renamed.
            var header = e.Column?.Header as string;
            // Real rows: the elevation is tied to the Revit level.
            if (row.IsReal && header == "Elevation (mm)")
                e.Cancel = true;
        }

        private void ToggleVirtualLevelPanel_Click(object sender, RoutedEventArgs e)
        {
            virtualLevelPanel.Visibility = virtualLevelPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            addVirtualLevelToggle.Content = virtualLevelPanel.Visibility == Visibility.Visible
                ? "Add Virtual Level  −" : "Add Virtual Level  +";
        }

        /// <summary>
        /// Validation runs before any row is created. All three values must parse and be positive,
        /// and thickness must be under half the elevation. With an elevation of 3000, a thickness
        /// of 1500 is rejected and 1499 is accepted. Decimals parse with the invariant culture, so
        /// a comma is not a decimal separator.
        /// </summary>
        private void AddVirtualLevelBtn_Click(object sender, RoutedEventArgs e)
        {
            double elev, thick;
            int floorCount;
            if (!double.TryParse(virtualElevationTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out elev) || elev <= 0
                || !double.TryParse(virtualThicknessTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out thick) || thick <= 0
                || !int.TryParse(virtualFloorCountTxt.Text, out floorCount) || floorCount <= 0)
            {
                VELVERENDialog.ShowWarning("Please enter values first.", "Design Shaft Busbar");
                return;
            }
            if (thick >= elev / 2.0)
            {
                VELVERENDialog.ShowWarning("Floor Thickness value must be smaller than half of Elevation.", "Design Shaft Busbar");
                return;
            }

            int insertAfterIdx = insertAfterCombo.SelectedIndex; // 0 = bottom, k = after level row k-1
            // With rows [L1, L2], selecting "L1" (index 1) inserts the new rows at position 1,
            // between L1 and L2; no selection (-1) appends.
            int insertPos = insertAfterIdx >= 0 ? insertAfterIdx : _levelRows.Count;

            // The floorCount rows go in consecutively, all with the same elevation and thickness,
            // so they stack in order.
            for (int i = 0; i < floorCount; i++)
            {
                var row = new Models.ShaftLevelRow(false, null,
                    $"Virtual Level {_virtualLevelCounter++}", elev, thick);
                row.PropertyChanged += LevelRow_PropertyChanged;
                _levelRows.Insert(insertPos + i, row);
            }

            // The bottoms depend on list position, so the recompute must follow the inserts, and
            // the combo must be rebuilt to show the new names.
            RecomputeLevelRows();
            RefreshInsertAfterCombo();

            virtualElevationTxt.Text = string.Empty;
            virtualThicknessTxt.Text = string.Empty;
            // The inputs are cleared so the next add needs fresh values; the floor count returns
            // to 1.
            virtualFloorCountTxt.Text = "1";
        }

        private void MoveLevelRowUp_Click(object sender, MouseButtonEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as Models.ShaftLevelRow;
            // Only virtual rows move, but a virtual row can step past a real row, which changes
            // which rows its bottom chains from.
            if (row == null || row.IsReal) return;
            int idx = _levelRows.IndexOf(row);
            // Index 0 is already the bottom, so there is nothing to move.
            if (idx <= 0) return;
            _levelRows.Move(idx, idx - 1);
            RecomputeLevelRows();
            RefreshInsertAfterCombo();
        }

        private void MoveLevelRowDown_Click(object sender, MouseButtonEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as Models.ShaftLevelRow;
            if (row == null || row.IsReal) return;
            int idx = _levelRows.IndexOf(row);
            // A negative index means the row is not in the list; the last index cannot move
            // further up the stack.
            if (idx < 0 || idx >= _levelRows.Count - 1) return;
            _levelRows.Move(idx, idx + 1);
            RecomputeLevelRows();
            RefreshInsertAfterCombo();
        }

        private void DeleteLevelRow_Click(object sender, MouseButtonEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as Models.ShaftLevelRow;
            if (row == null || row.IsReal) return;
            // Detaching keeps the removed row from triggering recomputes of the remaining list.
            row.PropertyChanged -= LevelRow_PropertyChanged;
            _levelRows.Remove(row);
            RecomputeLevelRows();
            RefreshInsertAfterCombo();
        }

        // ----------------------------------------------------------------
        // Repeat count / spacing / row preview
        // ----------------------------------------------------------------
        private void RowCountMinusBtn_Click(object sender, MouseButtonEventArgs e)
        {
            // SetRowCount clamps to 1, so pressing minus at 1 leaves the count at 1.
            SetRowCount(_rowCount - 1);
        }

        private void RowCountPlusBtn_Click(object sender, MouseButtonEventArgs e)
        {
            SetRowCount(_rowCount + 1);
        }

        private void RowCountTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            int v;
            // Empty or non-numeric text falls back to 1, and negative or zero values are clamped
            // by SetRowCount.
            if (!int.TryParse(rowCountTxt.Text, out v)) v = 1;
            SetRowCount(v);
        }

        /// <summary>
        /// Spacing counts as valid when it parses, is finite, is positive and is not below the
        /// minimum; with no known minimum (0), only positivity applies. With a minimum of 400,
        /// "350" fails and "400" passes.
        /// </summary>
        private bool TryGetRowSpacing(out double spacingMm)
        {
            return double.TryParse(rowSpacingTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out spacingMm)
                && !double.IsNaN(spacingMm) && !double.IsInfinity(spacingMm)
                && spacingMm > 0 && spacingMm >= _minRowSpacingMm;
        }

        private void RowSpacingTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before these later-declared
            // controls exist.
            if (pickPointBtn == null || rowSpacingHintTxt == null) return;
            UpdateRowSpacingValidation();
        }

        private void UpdateRowSpacingValidation()
        {
            bool valid = TryGetRowSpacing(out _);
            // The pick button depends on valid spacing even when only one row is requested.
            pickPointBtn.IsEnabled = valid;
            rowSpacingHintTxt.Foreground = valid
                ? (System.Windows.Media.Brush)FindResource("VELVERENTextLightBrush")
                : System.Windows.Media.Brushes.Red;
            rowSpacingHintTxt.Text = _minRowSpacingMm > 0
                ? $"{(valid ? "Minimum:" : "Enter at least")} {_minRowSpacingMm:F0} mm (busbar width + 100mm clearance)"
                : (valid ? "Minimum spacing unknown — no active combination width found." : "Enter a positive row spacing in mm.");
        }

        private void RowSpacingTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            // Snapping back happens only when a minimum is known; otherwise an invalid value is
            // left for the user to correct.
            if (_minRowSpacingMm <= 0) return;
            double v;
            if (!TryGetRowSpacing(out v))
                rowSpacingTxt.Text = _minRowSpacingMm.ToString("F0", CultureInfo.InvariantCulture);
        }

        private void SetRowCount(int count)
        {
            // There is no upper bound; each count adds one preview column.
            _rowCount = Math.Max(1, count);
            rowCountTxt.Text = _rowCount.ToString();
            RebuildRowsPreview();
        }

        private void RebuildRowsPreview()
        {
            // The preview is rebuilt from scratch each time, one numbered 22×138 column per repeat
            // row; the empty hint stays collapsed because the count is at least 1.
            rowsPreviewPanel.Children.Clear();
            rowsPreviewEmptyHint.Visibility = Visibility.Collapsed;
            var pageBg = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(212, 212, 213));
            var midText = (System.Windows.Media.Brush)FindResource("VELVERENTextMidBrush");
            for (int i = 0; i < _rowCount; i++)
            {
                var col = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(4, 0, 6, 0)
                };
                col.Children.Add(new Border
                {
                    Width = 22,
                    Height = 138,
                    CornerRadius = new CornerRadius(5, 5, 0, 0),
                    Background = pageBg,
                    Child = new TextBlock
                    {
                        Text = (i + 1).ToString(),
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                        FontSize = 10,
                        Foreground = midText,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 9, 0, 0)
                    }
                });
                rowsPreviewPanel.Children.Add(col);
            }
        }

        // ----------------------------------------------------------------
        // Busbar combination / product group context
        // ----------------------------------------------------------------
        private void UpdateActiveSelectionInfo()
        {
            var combo = Data.CombinationSession.LastSelected;
            var activeGroup = Core.ActiveProductGroupContext.ActiveGroup;
            string productGroupName = null;
            // A missing or non-positive StdId, or no product with that Id, leaves the product
            // shown as "None".
            if (activeGroup?.StdId != null && activeGroup.StdId > 0)
                productGroupName = Data.PluginDataStore.Products
                    ?.FirstOrDefault(p => p != null && p.Id == activeGroup.StdId.Value)?.ProductName;

            activeCombinationText.Text = "Active Combination: | " + (combo?.ToString() ?? "None");
            activeProductText.Text = productGroupName ?? "None";
            activeSelectionWarning.Visibility = combo == null ? Visibility.Visible : Visibility.Collapsed;

            UpdateMinRowSpacing(combo);
        }

        private void UpdateMinRowSpacing(Data.CombinationEntry combo)
        {
            _minRowSpacingMm = 0.0;
            double busbarWidth;
            // Width strings can be a range, e.g. "100 - 200". Use the lower bound.
            if (combo != null && !string.IsNullOrWhiteSpace(combo.Width) &&
                double.TryParse(combo.Width.Split('-')[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out busbarWidth) &&
                busbarWidth > 0)
            {
                // Ceiling rounds the minimum up to a whole mm, e.g. a width of "85.5" gives 186
                // and "100 - 200" gives 200.
                _minRowSpacingMm = Math.Ceiling(busbarWidth + 100.0);
            }
            rowSpacingHintTxt.Text = _minRowSpacingMm > 0
                ? $"Minimum: {_minRowSpacingMm:F0} mm (busbar width + 100mm clearance)"
                : "Minimum spacing unknown — no active combination width found.";
            if (_minRowSpacingMm > 0)
            {
                double current;
                // An empty value or one below the new minimum is replaced, so switching to a wider
                // combination never leaves an overlapping spacing in the box.
                if (!double.TryParse(rowSpacingTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out current) || current < _minRowSpacingMm)
                    rowSpacingTxt.Text = _minRowSpacingMm.ToString("F0", CultureInfo.InvariantCulture);
            }
            UpdateRowSpacingValidation();
        }

        // ----------------------------------------------------------------
        // Pick point
        // ----------------------------------------------------------------
        private void PickPointBtn_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: valid spacing, at least one row, then each row's thickness
            // rule, with the first failure stopping the pick.
            if (!TryGetRowSpacing(out double _))
            {
                UpdateRowSpacingValidation();
                rowSpacingTxt.Focus();
                return;
            }

            if (_levelRows.Count == 0)
            {
                VELVERENDialog.ShowWarning("Add at least one level before creating.", "Design Shaft Busbar");
                return;
            }

            foreach (var r in _levelRows)
            {
                if (r.ElevationMm <= 0 || r.ThicknessMm <= 0 || r.ThicknessMm >= r.ElevationMm / 2.0)
                {
                    VELVERENDialog.ShowWarning(
                        $"Row '{r.Name}': Floor Thickness must be smaller than half of Elevation, and both must be greater than zero.",
                        "Design Shaft Busbar");
                    return;
                }
            }

            // Spacing stays 0 for a single row; a spacing is only parsed and checked against the
            // minimum when there are two or more rows.
            double spacingMm = 0.0;
            if (_rowCount > 1)
            {
                if (!double.TryParse(rowSpacingTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out spacingMm) || spacingMm <= 0)
                {
                    VELVERENDialog.ShowWarning("Enter a row spacing in mm.", "Design Shaft Busbar");
                    return;
                }
                if (_minRowSpacingMm > 0 && spacingMm < _minRowSpacingMm)
                {
                    VELVERENDialog.ShowWarning(
                        $"Row Spacing must be at least {_minRowSpacingMm:F0} mm (the active combination's busbar width + 100mm clearance), or adjacent rows will overlap.",
                        "Design Shaft Busbar");
                    return;
                }
            }

            // ToList fixes the row list and its order for the queued operation; the row objects
            // themselves are shared, not copied.
            var rowsSnapshot = _levelRows.ToList();
            int rowCount = _rowCount;

            // Hide form for point picking
            Hide();
            RaiseRevitOperation(app =>
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Autodesk.Revit.DB.Document doc = uidoc.Document;
                Autodesk.Revit.DB.XYZ origin = null;
                try
                {
                    // Escape and an unsuitable view both leave origin null, which reshows the form
                    // without running the design.
                    origin = uidoc.Selection.PickPoint("Pick the shaft's plan location.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // user pressed Escape – handled below
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // The active view cannot pick points; origin stays null and the form is reshown below.
                }

                if (origin == null)
                {
                    Dispatcher.Invoke(() => { Show(); Activate(); });
                    return;
                }

                // DesignShaftManager.Run receives the snapshot, count and spacing. A failure
                // reshows the form with its error message so the user can adjust and pick again,
                // and success closes the form.
                Managers.DesignShaftResult result = Managers.DesignShaftManager.Run(
                    doc, uidoc, origin, rowsSnapshot, rowCount, spacingMm);

                Dispatcher.Invoke(() =>
                {
                    if (!result.Success)
                    {
                        Show(); Activate();
                        VELVERENDialog.ShowWarning(result.ErrorMessage, "Design Shaft Busbar");
                    }
                    else
                    {
                        Close();
                    }
                });
            });
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        // ----------------------------------------------------------------
        // Loading overlay
        // ----------------------------------------------------------------
        private void ShowLoading(string message)
        {
            // A null message falls back to a generic label.
            loadingText.Text = message ?? "Working…";
            loadingOverlay.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            loadingOverlay.Visibility = Visibility.Collapsed;
        }

        // ----------------------------------------------------------------
        // Revit operation queue
        // ----------------------------------------------------------------
        private void RaiseRevitOperation(Action<UIApplication> op)
        {
            // Operation is a single property, so each call overwrites whatever delegate was stored
            // before the event is raised.
            var handler = Commands.DesignShaftEventHandler.Instance;
            handler.Operation = op;
            Commands.DesignShaftEventHandler.Event?.Raise();
        }

        // ----------------------------------------------------------------
        // Input validation (numeric guards)
        // ----------------------------------------------------------------
        private static string ProposedText(TextBox tb, string incoming)
        {
            // Builds the text that would result if the current selection were replaced by the
            // incoming text. For example, typing "." with the caret after "12" in "123" gives
            // "12.3", which is allowed, while typing "." after "1.5" gives "1.5.", which is
            // refused.
            return tb.Text.Substring(0, tb.SelectionStart) + incoming
                   + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);
        }

        private void DecimalTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled blocks the keystroke when the resulting text would not match.
            e.Handled = !DecimalPattern.IsMatch(ProposedText((TextBox)sender, e.Text));
        }

        private void IntegerTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IntegerPattern.IsMatch(ProposedText((TextBox)sender, e.Text));
        }

        private void DecimalTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data is refused outright, and text such as "-5" fails the pattern once
            // combined with the current contents.
            if (!e.DataObject.GetDataPresent(typeof(string)) ||
                !DecimalPattern.IsMatch(ProposedText((TextBox)sender, (string)e.DataObject.GetData(typeof(string)))))
            {
                e.CancelCommand();
            }
        }

        private void IntegerTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // The same rule as decimal paste, with the digits-only pattern, so a pasted "2.5" is
            // refused.
            if (!e.DataObject.GetDataPresent(typeof(string)) ||
                !IntegerPattern.IsMatch(ProposedText((TextBox)sender, (string)e.DataObject.GetData(typeof(string)))))
            {
                e.CancelCommand();
            }
        }
    }
}
