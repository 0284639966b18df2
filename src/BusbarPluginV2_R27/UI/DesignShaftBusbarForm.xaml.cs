/*
 * Collects the inputs for a shaft busbar design and then hands them to Revit. The inputs are an
 * ordered list of level rows (project levels plus user-inserted virtual levels), a count of
 * parallel busbar rows and a row spacing. Every Revit API call is wrapped in a delegate and passed
 * to RaiseRevitOperation, which gives it to DesignShaftEventHandler and raises that handler's
 * event; results come back to the window through Dispatcher.Invoke. The shared list _levelRows
 * drives the grid, the "insert after" combo and the recomputed bottom/top heights. The minimum row
 * spacing comes from the active combination's width and decides whether the pick button is
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Managers;
using BusbarPluginV2_R27.Models;
using Color = System.Windows.Media.Color;
using TextBox = System.Windows.Controls.TextBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace BusbarPluginV2_R27.UI
{
    public partial class DesignShaftBusbarForm : Window
    {
        /// <summary>
        /// Accepts digits with at most one dot, and also the empty string and a lone "."; "12.5"
        /// matches, "1.2.3" does not, and no minus sign can be typed.
        /// </summary>
        private static readonly Regex DecimalPattern = new Regex(@"^[0-9]*\.?[0-9]*$");
        /// <summary>
        /// Digits only, empty allowed, so text boxes using it can be cleared while typing.
        /// </summary>
        private static readonly Regex IntegerPattern = new Regex(@"^[0-9]*$");

        /// <summary>
        /// Rows run from bottom to top; every row placed here has LevelRow_PropertyChanged
        /// attached, and removal detaches it.
        /// </summary>
        private readonly ObservableCollection<ShaftLevelRow> _levelRows = new ObservableCollection<ShaftLevelRow>();
        /// <summary>
        /// Re-entrancy guard: RecomputeLevelRows writes row properties that raise PropertyChanged,
        /// which would otherwise call it again.
        /// </summary>
        private bool _isRecomputing;
        private int _rowCount = 1;
        /// <summary>
        /// Only ever incremented, so deleting a virtual level never frees its number for reuse.
        /// </summary>
        private int _virtualLevelCounter = 1;
        /// <summary>
        /// Zero means no minimum is known; UpdateMinRowSpacing sets it from the active combination.
        /// </summary>
        private double _minRowSpacingMm = 0;

        /// <summary>
        /// Binds the grid to the shared row collection; project levels are read later, once the
        /// window has loaded.
        /// </summary>
        public DesignShaftBusbarForm(UIApplication uiApp)
        {
            InitializeComponent();
            levelsGrid.ItemsSource = _levelRows;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Selection info runs first so the minimum spacing and its hint are set before anything
        /// else; the combo starts with only the bottom entry until the levels arrive.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateActiveSelectionInfo();
            RefreshInsertAfterCombo();
            SetRowCount(_rowCount);

            ShowLoading("Reading project levels…");
            // Reading the levels is done inside the queued Revit operation, and the overlay stays
            // visible until the delegate has run.
            RaiseRevitOperation(app =>
            {
                Document doc = app.ActiveUIDocument.Document;
                List<Level> levels = RevitHelper.GetSortedLevels(doc);
                List<ShaftLevelRow> rows = BuildRealLevelRows(levels);

                // Rows are added, recomputed and listed in the combo in one pass through the
                // window's Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    foreach (ShaftLevelRow row in rows)
                        AddRowInternal(row);
                    RecomputeLevelRows();
                    RefreshInsertAfterCombo();
                });
            });
        }

        /// <summary>
        /// Each project level's row height is the gap to the next level, converted from feet to mm;
        /// levels 0 ft and 10 ft apart give 3048 mm. The top level has no level above it and gets
        /// 3000 mm. Every row gets a 200 mm thickness.
        /// </summary>
        private static List<ShaftLevelRow> BuildRealLevelRows(List<Level> levels)
        {
            var rows = new List<ShaftLevelRow>();
            for (int i = 0; i < levels.Count; i++)
            {
                double elevMm = i < levels.Count - 1
                    ? (levels[i + 1].Elevation - levels[i].Elevation) * 304.8
                    : 3000;
                rows.Add(new ShaftLevelRow(isReal: true, level: levels[i], name: levels[i].Name, elevMm: elevMm, thickMm: 200));
            }
            return rows;
        }

        /// <summary>
        /// Subscribes before adding, so later edits to the row recompute the stack.
        /// </summary>
        private void AddRowInternal(ShaftLevelRow row)
        {
            row.PropertyChanged += LevelRow_PropertyChanged;
            _levelRows.Add(row);
        }

        /// <summary>
        /// Only elevation and thickness edits affect the derived heights, so other property changes
        /// are ignored.
        /// </summary>
        private void LevelRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_isRecomputing)
                return;
            if (e.PropertyName == nameof(ShaftLevelRow.ElevationMm) ||
                e.PropertyName == nameof(ShaftLevelRow.ThicknessMm))
            {
                RecomputeLevelRows();
            }
        }

        /// <summary>
        /// Project rows are anchored at their own Revit elevation, while virtual rows sit on the
        /// top of the row before them; a virtual row first in the list starts at 0. Example: a
        /// project row at 0 mm with 3000 mm elevation spans 0 to 3000, and a virtual row after it
        /// with 2800 mm spans 3000 to 5800, with floor height 2800 minus its thickness. A project
        /// row after virtual rows ignores their running top.
        /// </summary>
        private void RecomputeLevelRows()
        {
            _isRecomputing = true;
            try
            {
                double cumulativeUp = 0;
                foreach (ShaftLevelRow row in _levelRows)
                {
                    double bottom = row.IsReal ? row.SourceLevel.Elevation * 304.8 : cumulativeUp;
                    row.BottomMm = bottom;
                    row.UpMm = bottom + row.ElevationMm;
                    row.FloorHeightMm = row.ElevationMm - row.ThicknessMm;
                    cumulativeUp = row.UpMm;
                }
            }
            finally
            {
                // Reset in finally so a throw mid-loop cannot leave edits permanently ignored.
                _isRecomputing = false;
            }
        }

        /// <summary>
        /// Index 0 means "before every row" and index k means "after row k-1", so SelectedIndex
        /// equals the insert position in _levelRows. Selecting the last entry by default appends at
        /// the top.
        /// </summary>
        private void RefreshInsertAfterCombo()
        {
            insertAfterCombo.Items.Clear();
            insertAfterCombo.Items.Add("⟨ Bottom (start) ⟩");
            foreach (ShaftLevelRow row in _levelRows)
                insertAfterCombo.Items.Add(row.Name);
            insertAfterCombo.SelectedIndex = insertAfterCombo.Items.Count - 1;
        }

        private void LevelsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (!(e.Row?.Item is ShaftLevelRow row)) return;
            // Matching is by header text, so this string must match the grid column header
            // exactly.
            string header = e.Column?.Header as string;
            // Real project levels' elevation is derived from Revit — not editable.
            if (row.IsReal && header == "Elevation (mm)")
                e.Cancel = true;
        }

        private void ToggleVirtualLevelPanel_Click(object sender, RoutedEventArgs e)
        {
            bool showPanel = virtualLevelPanel.Visibility != Visibility.Visible;
            virtualLevelPanel.Visibility = showPanel ? Visibility.Visible : Visibility.Collapsed;
            addVirtualLevelToggle.Content = showPanel ? "Add Virtual Level  −" : "Add Virtual Level  +";
        }

        /// <summary>
        /// Elevation and thickness must be positive and thickness under half the elevation; at 3000
        /// mm elevation the thickness must be under 1500 mm. The floor count uses the current
        /// culture while the decimals use the invariant one.
        /// </summary>
        private void AddVirtualLevelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!double.TryParse(virtualElevationTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double elevMm) || elevMm <= 0
                || !double.TryParse(virtualThicknessTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double thickMm) || thickMm <= 0
                || !int.TryParse(virtualFloorCountTxt.Text, out int count) || count <= 0)
            {
                VELVERENDialog.ShowWarning("Please enter values first.", "Design Shaft Busbar");
                return;
            }
            if (thickMm >= elevMm / 2)
            {
                VELVERENDialog.ShowWarning(
                    "Floor Thickness value must be smaller than half of Elevation.",
                    "Design Shaft Busbar");
                return;
            }

            int afterIndex = insertAfterCombo.SelectedIndex;
            // With no combo selection (-1), the rows are appended at the top.
            int insertIndex = afterIndex >= 0 ? afterIndex : _levelRows.Count;

            // Offsetting each insert by i keeps the new rows in order, and each one takes the next
            // counter number.
            for (int i = 0; i < count; i++)
            {
                var row = new ShaftLevelRow(
                    isReal: false, level: null,
                    name: $"Virtual Level {_virtualLevelCounter++}",
                    elevMm: elevMm, thickMm: thickMm);
                row.PropertyChanged += LevelRow_PropertyChanged;
                _levelRows.Insert(insertIndex + i, row);
            }

            RecomputeLevelRows();
            RefreshInsertAfterCombo();

            // Inputs are cleared only after a successful add, and the count goes back to 1.
            virtualElevationTxt.Text = string.Empty;
            virtualThicknessTxt.Text = string.Empty;
            virtualFloorCountTxt.Text = "1";
        }

        /// <summary>
        /// Only virtual rows move, but they can pass project rows; heights are recomputed because a
        /// virtual row's base depends on its neighbour.
        /// </summary>
        private void MoveLevelRowUp_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(((FrameworkElement)sender).DataContext is ShaftLevelRow row)) return;
            if (row.IsReal) return;
            int idx = _levelRows.IndexOf(row);
            if (idx <= 0) return;
            _levelRows.Move(idx, idx - 1);
            RecomputeLevelRows();
            RefreshInsertAfterCombo();
        }

        private void MoveLevelRowDown_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(((FrameworkElement)sender).DataContext is ShaftLevelRow row)) return;
            if (row.IsReal) return;
            int idx = _levelRows.IndexOf(row);
            // Stops at the last row, since Move would throw past the end.
            if (idx < 0 || idx >= _levelRows.Count - 1) return;
            _levelRows.Move(idx, idx + 1);
            RecomputeLevelRows();
            RefreshInsertAfterCombo();
        }

        private void DeleteLevelRow_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(((FrameworkElement)sender).DataContext is ShaftLevelRow row)) return;
            if (row.IsReal) return;
            // Detached first so a removed row's later changes cannot trigger recomputation.
            row.PropertyChanged -= LevelRow_PropertyChanged;
            _levelRows.Remove(row);
            RecomputeLevelRows();
            RefreshInsertAfterCombo();
        }

        private void RowCountMinusBtn_Click(object sender, MouseButtonEventArgs e) => SetRowCount(_rowCount - 1);
        private void RowCountPlusBtn_Click(object sender, MouseButtonEventArgs e) => SetRowCount(_rowCount + 1);

        /// <summary>
        /// Unparsable text falls back to 1; SetRowCount also clamps zero and negatives to 1.
        /// </summary>
        private void RowCountTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(rowCountTxt.Text, out int parsed)) parsed = 1;
            SetRowCount(parsed);
        }

        /// <summary>
        /// Valid means a finite positive number not below the minimum; while the minimum is 0, any
        /// positive value passes.
        /// </summary>
        private bool TryGetRowSpacing(out double spacingMm)
        {
            bool valid = double.TryParse(rowSpacingTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out spacingMm)
                         && !double.IsNaN(spacingMm) && !double.IsInfinity(spacingMm)
                         && spacingMm > 0 && spacingMm >= _minRowSpacingMm;
            return valid;
        }

        private void RowSpacingTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire before these named controls are assigned, for example while the
            // XAML sets the initial text.
            if (pickPointBtn == null || rowSpacingHintTxt == null) return;
            UpdateRowSpacingValidation();
        }

        /// <summary>
        /// Keeps the pick button and the hint in step with the current text; the hint turns red and
        /// asks for the minimum when the value is invalid.
        /// </summary>
        private void UpdateRowSpacingValidation()
        {
            bool valid = TryGetRowSpacing(out _);
            pickPointBtn.IsEnabled = valid;
            rowSpacingHintTxt.Foreground = valid
                ? (Brush)FindResource("VELVERENTextLightBrush")
                : Brushes.Red;
            rowSpacingHintTxt.Text = _minRowSpacingMm > 0
                ? $"{(valid ? "Minimum:" : "Enter at least")} {_minRowSpacingMm:F0} mm (busbar width + 100mm clearance)"
                : (valid
                    ? "Minimum spacing unknown — no active combination width found."
                    : "Enter a positive row spacing in mm.");
        }

        /// <summary>
        /// Invalid text is replaced by the minimum only when a minimum is known; otherwise it is
        /// left for the user to correct.
        /// </summary>
        private void RowSpacingTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_minRowSpacingMm <= 0) return;
            if (!TryGetRowSpacing(out double _))
                rowSpacingTxt.Text = _minRowSpacingMm.ToString("F0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every path that changes the row count comes through here, so the text box and the
        /// preview stay consistent.
        /// </summary>
        private void SetRowCount(int count)
        {
            _rowCount = Math.Max(1, count);
            rowCountTxt.Text = _rowCount.ToString();
            RebuildRowsPreview();
        }

        /// <summary>
        /// Draws one numbered bar per busbar row, numbered from 1; the empty hint is always hidden
        /// because the count is at least 1.
        /// </summary>
        private void RebuildRowsPreview()
        {
            rowsPreviewPanel.Children.Clear();
            rowsPreviewEmptyHint.Visibility = Visibility.Collapsed;

            var barBackground = new SolidColorBrush(Color.FromRgb(212, 212, 213));
            Brush textBrush = (Brush)FindResource("VELVERENTextMidBrush");
            for (int n = 0; n < _rowCount; n++)
            {
                var col = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Margin = new Thickness(4, 0, 6, 0)
                };

                var bar = new Border
                {
                    Width = 22,
                    Height = 138,
                    CornerRadius = new CornerRadius(5, 5, 0, 0),
                    Background = barBackground,
                    Child = new TextBlock
                    {
                        Text = (n + 1).ToString(),
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 10,
                        Foreground = textBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 9, 0, 0)
                    }
                };
                col.Children.Add(bar);
                rowsPreviewPanel.Children.Add(col);
            }
        }

        private void UpdateActiveSelectionInfo()
        {
            CombinationEntry entry = CombinationSession.LastSelected;
            // The product name is looked up only when the active group has a positive StdId;
            // otherwise "None" is shown.
            string mainProduct = ActiveProductGroupContext.ActiveGroup != null
                && ActiveProductGroupContext.ActiveGroup.StdId.HasValue
                && ActiveProductGroupContext.ActiveGroup.StdId.Value > 0
                    ? PluginDataStore.Products?.FirstOrDefault(p => p != null && p.Id == ActiveProductGroupContext.ActiveGroup.StdId.Value)?.ProductName
                    : null;

            activeCombinationText.Text = "Active Combination: | " + (entry?.ToString() ?? "None");
            activeProductText.Text = mainProduct ?? "None";
            // The warning shows whenever there is no last-selected combination, and the minimum
            // spacing then resets to unknown.
            activeSelectionWarning.Visibility = entry == null ? Visibility.Visible : Visibility.Collapsed;

            UpdateMinRowSpacing(entry);
        }

        /// <summary>
        /// Takes the part of Width before the first '-': "150-200" gives 150, so the minimum is 250
        /// mm; Ceiling turns 152.4 into 253. Current text that is missing or below the minimum is
        /// raised to it.
        /// </summary>
        private void UpdateMinRowSpacing(CombinationEntry combo)
        {
            _minRowSpacingMm = 0;
            if (combo != null && !string.IsNullOrWhiteSpace(combo.Width))
            {
                string first = combo.Width.Split('-')[0].Trim();
                if (double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out double widthMm) && widthMm > 0)
                    _minRowSpacingMm = Math.Ceiling(widthMm + 100);
            }
            rowSpacingHintTxt.Text = _minRowSpacingMm > 0
                ? $"Minimum: {_minRowSpacingMm:F0} mm (busbar width + 100mm clearance)"
                : "Minimum spacing unknown — no active combination width found.";
            if (_minRowSpacingMm > 0 &&
                (!double.TryParse(rowSpacingTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double cur)
                 || cur < _minRowSpacingMm))
            {
                rowSpacingTxt.Text = _minRowSpacingMm.ToString("F0", CultureInfo.InvariantCulture);
            }
            UpdateRowSpacingValidation();
        }

        /// <summary>
        /// Spacing must pass validation even for a single row, but it is only parsed and passed on
        /// when there are several rows; otherwise 0 is sent.
        /// </summary>
        private void PickPointBtn_Click(object sender, RoutedEventArgs e)
        {
            double rowSpacingMm = 0;

            if (!TryGetRowSpacing(out _))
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
            foreach (ShaftLevelRow row in _levelRows)
            {
                // Each row is checked again because grid edits bypass the checks applied when
                // virtual levels are added.
                if (row.ElevationMm <= 0 || row.ThicknessMm <= 0 || row.ThicknessMm >= row.ElevationMm / 2)
                {
                    VELVERENDialog.ShowWarning(
                        $"Row '{row.Name}': Floor Thickness must be smaller than half of Elevation, and both must be greater than zero.",
                        "Design Shaft Busbar");
                    return;
                }
            }
            if (_rowCount > 1)
            {
                if (!double.TryParse(rowSpacingTxt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out rowSpacingMm) || rowSpacingMm <= 0)
                {
                    VELVERENDialog.ShowWarning("Enter a row spacing in mm.", "Design Shaft Busbar");
                    return;
                }
                if (_minRowSpacingMm > 0 && rowSpacingMm < _minRowSpacingMm)
                {
                    VELVERENDialog.ShowWarning(
                        $"Row Spacing must be at least {_minRowSpacingMm:F0} mm (the active combination's busbar width + 100mm clearance), or adjacent rows will overlap.",
                        "Design Shaft Busbar");
                    return;
                }
            }

            // Copies the list, so reordering or deleting rows in the window cannot change the list
            // passed to Run.
            var rowsSnapshot = _levelRows.ToList();
            int rowCount = _rowCount;

            // The window is hidden so the user can pick in the Revit view; every path below either
            // shows it again or closes it.
            Hide();

            RaiseRevitOperation(app =>
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc.Document;

                // Stays null when the pick is cancelled or fails for lack of a work plane, and the
                // window is shown again with nothing created.
                XYZ pickedPoint = null;
                try
                {
                    pickedPoint = uidoc.Selection.PickPoint("Pick the shaft's plan location.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                // The active view has no work plane to pick on.
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }

                if (pickedPoint == null)
                {
                    Dispatcher.Invoke(() => { Show(); Activate(); });
                    return;
                }

                // The run happens inside the queued operation; on failure the window comes back
                // with the manager's message, and on success it closes.
                DesignShaftResult result = DesignShaftManager.Run(doc, uidoc, pickedPoint, rowsSnapshot, rowCount, rowSpacingMm);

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

        private void ShowLoading(string message)
        {
            loadingText.Text = message ?? "Working…";
            loadingOverlay.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            loadingOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// When Event is null, Raise is skipped and nothing is requested.
        /// </summary>
        private void RaiseRevitOperation(Action<UIApplication> op)
        {
            DesignShaftEventHandler.Instance.Operation = op;
            DesignShaftEventHandler.Event?.Raise();
        }

        /// <summary>
        /// Builds the text as it would be after the incoming text replaces the selection; with
        /// "12", the caret at 1 and "." typed, this gives "1.2".
        /// </summary>
        private static string ProposedText(TextBox tb, string incoming)
        {
            return tb.Text.Substring(0, tb.SelectionStart)
                   + incoming
                   + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);
        }

        /// <summary>
        /// Setting Handled blocks keystrokes that would make the whole text stop matching, not just
        /// ones that are invalid on their own.
        /// </summary>
        private void DecimalTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !DecimalPattern.IsMatch(ProposedText((TextBox)sender, e.Text));
        }

        private void IntegerTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IntegerPattern.IsMatch(ProposedText((TextBox)sender, e.Text));
        }

        /// <summary>
        /// Non-text clipboard data is refused outright, and pasted text gets the same whole-text
        /// check as typing.
        /// </summary>
        private void DecimalTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string))
                || !DecimalPattern.IsMatch(ProposedText((TextBox)sender, (string)e.DataObject.GetData(typeof(string)))))
            {
                e.CancelCommand();
            }
        }

        private void IntegerTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string))
                || !IntegerPattern.IsMatch(ProposedText((TextBox)sender, (string)e.DataObject.GetData(typeof(string)))))
            {
                e.CancelCommand();
            }
        }
    }
}
