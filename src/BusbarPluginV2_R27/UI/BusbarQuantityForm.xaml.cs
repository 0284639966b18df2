/*
 * Lists busbar elements from the Revit document as grouped product rows and per-line route rows in
 * a WPF window. From there the user can add columns, sort, search, export to CSV, build a Revit
 * schedule, and write edited property values back to the model. Every Revit call goes through
 * RaiseRevitOperation, which enqueues a callback on BusbarQuantityEventHandler.Instance, checks
 * that the active document is still the one the window opened on, and reports failures; results
 * return to the controls through Dispatcher.Invoke. _loadedElementUids holds the UniqueIds that
 * product, route and extra-column data are rebuilt from. _productRowsUnsorted keeps the top-level
 * rows in collector order, and _productRows is the sorted, flattened copy bound to the grid.
 * _columnKeys maps grid columns to row value keys, and sorting, CSV export and schedule creation
 * all read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Managers;
using BusbarPluginV2_R27.Models;
using Microsoft.Win32;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// Modeless live bill-of-quantities dialog (VELVEREN theme). Add Single Line / Add All Lines create the list,
    /// Refresh re-reads it. Selecting a row selects the corresponding line(s) in the Revit model and fills
    /// the Properties tab with its values.
    /// </summary>
    public partial class BusbarQuantityForm : Window
    {
        /// <summary>
        /// Swaps the whole contents with one Reset notification instead of one Add per item.
        /// Writing to the protected Items list raises no events, so the grid redraws once however
        /// many rows arrive.
        /// </summary>
        private sealed class BatchCollection<T> : ObservableCollection<T>
        {
            public void ReplaceAll(IEnumerable<T>? values)
            {
                Items.Clear();
                if (values != null)
                {
                    foreach (var value in values) Items.Add(value);
                }

                // Count and "Item[]" are the property names ObservableCollection raises for
                // ordinary edits. Raising them here keeps bindings on the count or the indexer
                // current after the silent refill.
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                    System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Rows bound to productsGrid: the sorted top-level rows, with each expanded group's
        /// children inserted right after it. Replaced wholesale through ReplaceAll, or edited in
        /// place by ExpandProductRow and CollapseProductRow.
        /// </summary>
        private readonly BatchCollection<BusbarQuantityRow> _productRows = new();
        private readonly ObservableCollection<BusbarPropertyEntry> _propertyRows = new();
        /// <summary>
        /// Route tab rows. They are built lazily from _loadedElementUids and stay empty until the
        /// route tab is shown or a command builds them directly.
        /// </summary>
        private readonly BatchCollection<BusbarQuantityRow> _routeRows = new();
        /// <summary>
        /// UniqueIds of every element in the current list. Reloads, route rows and the template
        /// switch re-resolve elements from this list. An empty list means nothing is loaded.
        /// </summary>
        private List<string> _loadedElementUids = new();
        /// <summary>
        /// Step name put in front of error dialogs and journal lines. ShowLoading, MeasureStage and
        /// each queued operation overwrite it, so a failure names the step that was running.
        /// </summary>
        private string _operationStage = "BOM operation";
        /// <summary>
        /// Null while the default columns are used. Otherwise it holds the active schedule's
        /// columns in that schedule's field order.
        /// </summary>
        private List<TemplateColumn>? _templateColumns;
        /// <summary>
        /// Keys of template columns that matched a configured plugin column. They are passed to
        /// BuildProductRows as the included columns and restrict schedule grouping. Null means no
        /// template is active.
        /// </summary>
        private HashSet<string>? _templateConfigColumns;
        private BomScheduleTemplateOption? _activeTemplate;

        /// <summary>
        /// Combo entry whose null Id stands for "use the list's own columns". UpdateScheduleHint
        /// and the itemize checkbox treat a null Id as this choice.
        /// </summary>
        private static readonly BomScheduleTemplateOption ListColumnsOption = new()
        {
            Id = null,
            Label = "Same as this list"
        };

        /// <summary>
        /// RouteKeys and RouteHeaders are parallel arrays. Index i of one pairs with index i of the
        /// other for the grid columns and the route CSV, so both must keep the same length and
        /// order.
        /// </summary>
        private static readonly string[] RouteKeys =
        {
            "LineName", "MainProductGroup", "Material", "Amper", "BusbarCode", "Conductor", "IPDegree", "RalCode", "TotalLength"
        };

        private static readonly string[] RouteHeaders =
        {
            "Line Name", "Main Product Group", "Material", "Amper", "Busbar Code", "Conductor", "IP Degree", "RAL Color", "Total Length (m)"
        };

        /// <summary>
        /// Brushes for the Review and Properties tab headers: red for the active tab, dark grey for
        /// the inactive one.
        /// </summary>
        private static readonly SolidColorBrush TabActiveBrush = new(System.Windows.Media.Color.FromRgb(218, 41, 28));
        private static readonly SolidColorBrush TabInactiveBrush = new(System.Windows.Media.Color.FromRgb(43, 47, 48));

        /// <summary>
        /// One template field resolved for the list. Key is a configured ColumnName when
        /// IsConfigured is true; otherwise it is the raw parameter name, which becomes an extra
        /// column.
        /// </summary>
        private sealed class TemplateColumn
        {
            public string Key { get; set; } = string.Empty;
            public string Header { get; set; } = string.Empty;
            /// <summary>Whether this column matches a Busbar Plugin Parameter setting.</summary>
            public bool IsConfigured { get; set; }
        }

        private class ColumnPickerItem
        {
            public string ParameterName { get; set; } = string.Empty;
        }

        private class ExtraColumnListItem
        {
            public string ParameterName { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
        }

        /// <summary>
        /// One active sort key and direction. The order of _productSortLevels is the sort priority.
        /// </summary>
        private sealed class SortLevel
        {
            public string Key = string.Empty;
            public ListSortDirection Direction;
        }

        /// <summary>
        /// Editable row in the sort popup. DirectionIndex 0 is ascending and 1 is descending,
        /// matching Directions. A null Key means nothing was picked, and ApplySort_Click skips it.
        /// </summary>
        private sealed class SortLevelItem
        {
            public string Label { get; set; } = string.Empty;
            public List<SortColumnOption> Options { get; set; } = new();
            public string? Key { get; set; }
            public int DirectionIndex { get; set; }
            public string[] Directions => new[] { "Ascending", "Descending" };
        }

        private sealed class SortColumnOption
        {
            public string Key { get; set; } = string.Empty;
            public string Header { get; set; } = string.Empty;
            public override string ToString() => Header;
        }

        /// <summary>
        /// Extra column names in the order they were added. The three lookups below are keyed
        /// case-insensitively, so "Foo" and "foo" count as the same column.
        /// </summary>
        private readonly List<string> _extraColumnNames = new();
        private readonly Dictionary<string, string> _extraColumnLabels = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DataGridColumn> _extraColumnGridColumns = new(StringComparer.OrdinalIgnoreCase);
        private readonly ObservableCollection<ColumnPickerItem> _columnPickerItems = new();
        private readonly ObservableCollection<ExtraColumnListItem> _currentExtraColumnItems = new();
        private List<string> _columnPickerCandidateNames = new();
        /// <summary>
        /// Parameter chosen in the browse panel, waiting for the config panel's Add button.
        /// </summary>
        private string? _columnPickerPendingParameterName;
        /// <summary>
        /// One picked element per traced line. Refresh re-traces every line from these seeds.
        /// </summary>
        private readonly List<string> _singleLineSeedUids = new();
        private enum LastMode { None, SingleLine, AllLines }
        /// <summary>
        /// Records which command built the list, which decides what Refresh redoes.
        /// </summary>
        private LastMode _lastMode = LastMode.None;
        /// <summary>
        /// Maps each data column to the key it binds in row Values. The expander column is never
        /// added here, so it is left out of sorting, export and schedule columns.
        /// </summary>
        private readonly Dictionary<DataGridColumn, string> _columnKeys = new();
        /// <summary>
        /// Groups that the current search expanded on its own. They are collapsed again on the next
        /// query; a group the user toggles is taken out of this set.
        /// </summary>
        private readonly HashSet<BusbarQuantityRow> _searchExpandedRows = new();
        private readonly List<SortLevel> _productSortLevels = new();   // 0 = primary (click), 1+ = ties
        private List<BusbarQuantityRow> _productRowsUnsorted = new();   // top-level rows in collector order
        private List<SortLevelItem> _sortLevelItems = new();
        /// <summary>
        /// Document that was active when the window was created. Every queued operation refuses to
        /// run against any other document.
        /// </summary>
        private readonly Document _sourceDocument;
        /// <summary>
        /// True when elements are loaded but their route rows have not been built yet.
        /// EnsureRouteRows builds them on demand and clears the flag.
        /// </summary>
        private bool _routesDirty;
        private bool _closed;
        /// <summary>
        /// Set while rows are swapped in code, so the SelectionChanged handlers do not push the
        /// reset selection into Revit.
        /// </summary>
        private bool _replacingRows;
        private bool _showRoutes;
        /// <summary>
        /// Set while LoadProperties fills the list, so entries being attached do not trigger a
        /// model write.
        /// </summary>
        private bool _suppressPropertyWriteBack;

        // ---------------- Excel Busbar Quantity ----------------

        public BusbarQuantityForm(UIApplication uiApp)
        {
            // Column building waits for Loaded. The Closed handler sets _closed, which makes
            // queued callbacks and new operations return without touching the window.
            _sourceDocument = uiApp.ActiveUIDocument.Document;
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += (_, __) => _closed = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Product columns are built before ItemsSource is set, so the grid binds against the
            // configured columns from the start.
            BuildProductColumns();
            productsGrid.ItemsSource = _productRows;
            routesGrid.ItemsSource = _routeRows;
            routesGrid.Columns.Clear();
            // Route columns bind through the indexer path Values[key]. RalCode gets a template
            // cell and an explicit SortMemberPath, because a template column has no Binding to
            // sort by.
            for (var i = 0; i < RouteKeys.Length; i++)
            {
                if (RouteKeys[i] == "RalCode")
                {
                    routesGrid.Columns.Add(new DataGridTemplateColumn
                    {
                        Header = RouteHeaders[i],
                        CellTemplate = (DataTemplate)FindResource("RouteRalCellTemplate"),
                        SortMemberPath = $"Values[{RouteKeys[i]}]",
                        MinWidth = 120,
                        Width = DataGridLength.Auto
                    });
                    continue;
                }

                routesGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = RouteHeaders[i],
                    Binding = new System.Windows.Data.Binding($"Values[{RouteKeys[i]}]"),
                    MinWidth = 90,
                    Width = DataGridLength.Auto,
                    ElementStyle = (Style)FindResource("VELVERENCellTextStyle")
                });
            }
            RebuildPropertyGroups();
            // Subscribed after setup, so later row changes, including the Reset from ReplaceAll,
            // keep the empty-state overlays in step.
            _productRows.CollectionChanged += OnGridCollectionChanged;
            searchTxt.TextChanged += (_, __) => UpdateSearchPlaceholder();
            UpdateEmptyStates();
            UpdateSearchPlaceholder();
            ActivateReviewTab();
        }

        private void OnGridCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateEmptyStates();
        }

        /// <summary>
        /// Toggles the two empty-state messages — they overlay an empty list instead of the whole panel
        /// getting replaced.
        /// </summary>
        private void UpdateEmptyStates()
        {
            var hasRows = _productRows.Count > 0;
            productsEmpty.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            routesEmpty.Visibility = _routeRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            productDetailsCard.Visibility = hasRows && !_showRoutes ? Visibility.Visible : Visibility.Collapsed;

            // Export is per mode (it exports whatever the active tab shows), but every button that
            // acts on a whole list is useless with no rows — disabled rather than erroring on click.
            exportBtn.IsEnabled = _showRoutes ? _routeRows.Count > 0 : hasRows;
            createScheduleBtn.IsEnabled = hasRows;
            clearListBtn.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateSearchPlaceholder()
        {
            searchPlaceholder.Visibility = string.IsNullOrEmpty(searchTxt.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BuildProductColumns()
        {
            // _columnKeys is cleared together with the grid columns so no stale mapping survives.
            // Extra columns also vanish from the grid here, and callers must reset or re-add them.
            productsGrid.Columns.Clear();
            _columnKeys.Clear();
            // Derived from the grid's own cell style, with zero padding so the expander button
            // fills its narrow cell.
            var cellStyle = new Style(typeof(DataGridCell), productsGrid.CellStyle);
            cellStyle.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(0)));
            productsGrid.Columns.Add(new DataGridTemplateColumn
            {
                CellTemplate = (DataTemplate)FindResource("ProductExpanderCellTemplate"),
                CellStyle = cellStyle,
                Width = 34,
                CanUserResize = false,
                CanUserSort = false,
                CanUserReorder = false
            });
            // Keeps the expander column in place during horizontal scrolling.
            productsGrid.FrozenColumnCount = 1;
            // Only entries with Status 1 become columns, ordered by ColumnIndex. Visible decides
            // the initial visibility, so a hidden configured column still exists and is still
            // keyed.
            var productColumns = PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1)
                .OrderBy(p => p.ColumnIndex)
                .ToList();
            foreach (var c in productColumns)
            {
                var binding = new System.Windows.Data.Binding($"Values[{c.ColumnName}]");
                var col = new DataGridTextColumn
                {
                    Header = string.IsNullOrEmpty(c.ColumnText) ? c.ColumnName : c.ColumnText,
                    Binding = binding,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                    MinWidth = 90,
                    Visibility = c.Visible == 1 ? Visibility.Visible : Visibility.Collapsed,
                    ElementStyle = (Style)(Resources["VELVERENCellTextStyle"] ?? FindResource("VELVERENCellTextStyle"))
                };
                productsGrid.Columns.Add(col);
                _columnKeys[col] = c.ColumnName;
            }
        }

        // ---------------- add column from shared parameters ----------------

        /// <summary>
        /// Opens the column picker popup with a browse list: all shared parameters across the loaded
        /// elements, minus names already configured as list columns or already added via this picker.
        /// The list is read through the Revit external event.
        /// </summary>
        private void ColumnPickerHeader_Click(object sender, MouseButtonEventArgs e)
        {
            // Candidate parameters are read from elements already in the list, so an empty list
            // has nothing to probe.
            if (_productRows.Count == 0)
            {
                VELVERENDialog.ShowInfo(
                    "Add some lines to the list first — columns are built from the shared parameters found on the loaded elements.",
                    "Add Column");
                return;
            }

            var placementTarget = (FrameworkElement)sender;
            // One element per row is used as a probe, its first source element. Rows without
            // source elements give null and are dropped.
            var probeUids = _productRows
                .Select(r => r.SourceElementIds.FirstOrDefault())
                .Where(u => u != null)
                .ToList();

            ShowLoading("Reading available parameters…");
            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(doc);
                var probes = probeUids.Select(uid => doc.GetElement(uid!)).Where(el => el != null).ToList()!;
                var names = collector.GetAvailableSharedParameterNames(probes!);
                // Configured parameter names are removed case-insensitively here. Already-added
                // extra columns are filtered later in RefreshColumnPickerBrowseList, so removing
                // an extra column makes it browsable again without re-reading the model.
                var configuredNames = PluginDataStore.ProductListFormParameters
                    .Where(c => c.Status == 1 && !string.IsNullOrEmpty(c.ParameterName))
                    .Select(c => c.ParameterName)
                    .ToList();
                var candidates = names
                    .Except(configuredNames, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // All popup and list updates run on the dispatcher, because this callback runs
                // inside the queued Revit operation.
                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    _columnPickerCandidateNames = candidates;
                    RebuildCurrentExtraColumnsList();
                    RefreshColumnPickerBrowseList();
                    ShowColumnPickerBrowsePanel();

                    columnPickerPopup.PlacementTarget = placementTarget;
                    columnPickerPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    columnPickerPopup.IsOpen = true;
                });
            });
        }

        private void RebuildCurrentExtraColumnsList()
        {
            // Rebuilt from _extraColumnNames each time, so the "current columns" section always
            // matches what was added, with the label falling back to the parameter name.
            _currentExtraColumnItems.Clear();
            foreach (var parameterName in _extraColumnNames)
            {
                _currentExtraColumnItems.Add(new ExtraColumnListItem
                {
                    ParameterName = parameterName,
                    Label = _extraColumnLabels.TryGetValue(parameterName, out var label) ? label : parameterName
                });
            }

            columnPickerCurrentList.ItemsSource = _currentExtraColumnItems;
            columnPickerCurrentSection.Visibility = _extraColumnNames.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void RefreshColumnPickerBrowseList()
        {
            // For example, candidates A, B and C with extra column "b" leave A and C to browse,
            // because the comparison ignores case.
            var available = _columnPickerCandidateNames
                .Where(n => !_extraColumnNames.Contains(n, StringComparer.OrdinalIgnoreCase))
                .ToList();
            _columnPickerItems.Clear();
            foreach (var name in available) _columnPickerItems.Add(new ColumnPickerItem { ParameterName = name });
            columnPickerList.ItemsSource = _columnPickerItems;
            columnPickerEmptyHint.Visibility = available.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyColumnPickerSearchFilter();
        }

        private void ShowColumnPickerBrowsePanel()
        {
            columnPickerBrowsePanel.Visibility = Visibility.Visible;
            columnPickerConfigPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowColumnPickerConfigPanel()
        {
            columnPickerBrowsePanel.Visibility = Visibility.Collapsed;
            columnPickerConfigPanel.Visibility = Visibility.Visible;
        }

        private void ColumnPickerSearchTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            columnPickerSearchPlaceholder.Visibility = string.IsNullOrEmpty(columnPickerSearchTxt.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            ApplyColumnPickerSearchFilter();
        }

        private void ApplyColumnPickerSearchFilter()
        {
            // The filter sits on the default view of _columnPickerItems, so a null filter shows
            // every candidate again.
            var q = columnPickerSearchTxt.Text?.Trim() ?? string.Empty;
            var view = CollectionViewSource.GetDefaultView(_columnPickerItems);
            if (view == null) return;
            view.Filter = string.IsNullOrEmpty(q)
                ? null
                : o => ((ColumnPickerItem)o).ParameterName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ColumnPickerItem_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ColumnPickerItem item) return;
            _columnPickerPendingParameterName = item.ParameterName;
            columnPickerConfigTitle.Text = $"ADD COLUMN — {item.ParameterName}";
            columnPickerNameTxt.Text = item.ParameterName;

            // Position list: "First column" plus every column header of the grid.
            columnPickerPositionCombo.Items.Clear();
            // Index 0 means "before every column"; each later entry is a grid column header.
            // Columns whose Header is not a non-empty string, such as the expander, are left out.
            columnPickerPositionCombo.Items.Add("⟨ First column ⟩");
            foreach (var col in productsGrid.Columns)
            {
                if (col.Header is string header && !string.IsNullOrEmpty(header))
                {
                    columnPickerPositionCombo.Items.Add(header);
                }
            }
            // Selecting the last entry puts the new column after the last listed header.
            columnPickerPositionCombo.SelectedIndex = columnPickerPositionCombo.Items.Count - 1; // default: at the end

            ShowColumnPickerConfigPanel();
        }

        private void ColumnPickerBack_Click(object sender, RoutedEventArgs e)
        {
            ShowColumnPickerBrowsePanel();
        }

        private void ColumnPickerAdd_Click(object sender, RoutedEventArgs e)
        {
            var parameterName = _columnPickerPendingParameterName;
            if (string.IsNullOrEmpty(parameterName)) return;
            var displayName = columnPickerNameTxt.Text?.Trim();
            if (string.IsNullOrEmpty(displayName)) displayName = parameterName;

            // For example, with the entries First, A, B and grid columns expander, A, B: choosing
            // A (index 1) inserts at grid index 2, right after A. Choosing First (index 0) inserts
            // at grid index 1, right after the expander.
            var posIndex = columnPickerPositionCombo.SelectedIndex;
            // Grid column 0 is the row expander, so position i goes to grid index i + 1.
            var insertIndex = posIndex >= 0 ? posIndex + 1 : productsGrid.Columns.Count;

            AddExtraColumn(parameterName, displayName, insertIndex, populate: true);
            RebuildCurrentExtraColumnsList();
            RefreshColumnPickerBrowseList();
            // After adding, the picker returns to the browse list, where the new parameter no
            // longer appears.
            ShowColumnPickerBrowsePanel();
        }

        private void RemoveExtraColumnEntry_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ExtraColumnListItem entry) return;
            RemoveExtraColumn(entry.ParameterName);
            RebuildCurrentExtraColumnsList();
            RefreshColumnPickerBrowseList();
        }

        private void AddExtraColumn(string parameterName, string label, int insertIndex, bool populate = true)
        {
            // A parameter already added, in any letter case, is ignored, so the first label and
            // position stay.
            if (_extraColumnNames.Contains(parameterName, StringComparer.OrdinalIgnoreCase)) return;

            _extraColumnNames.Add(parameterName);
            _extraColumnLabels[parameterName] = label;
            var column = new DataGridTextColumn
            {
                Header = label,
                Binding = new System.Windows.Data.Binding($"Values[{parameterName}]"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 90,
                ElementStyle = (Style)(Resources["VELVERENCellTextStyle"] ?? FindResource("VELVERENCellTextStyle"))
            };
            // Clamping keeps the expander first and the index in range. For example, 0 becomes 1,
            // and 99 with six columns becomes 6.
            var clamped = Math.Max(1, Math.Min(insertIndex, productsGrid.Columns.Count));
            productsGrid.Columns.Insert(clamped, column);
            _extraColumnGridColumns[parameterName] = column;
            _columnKeys[column] = parameterName;
            // ApplyTemplateColumnLayout passes populate false, because a full row rebuild follows
            // that reads the values anyway.
            if (populate) PopulateExtraColumnValues(parameterName);
        }

        private void RemoveExtraColumn(string parameterName)
        {
            // Every map is cleared for the name, and any sort level on it is dropped and the rows
            // re-sorted, so ordering never depends on a column that is gone.
            _extraColumnNames.RemoveAll(n => string.Equals(n, parameterName, StringComparison.OrdinalIgnoreCase));
            _extraColumnLabels.Remove(parameterName);
            if (_extraColumnGridColumns.TryGetValue(parameterName, out var col))
            {
                productsGrid.Columns.Remove(col);
                _extraColumnGridColumns.Remove(parameterName);
                _columnKeys.Remove(col);
            }
            if (_productSortLevels.RemoveAll(l => string.Equals(l.Key, parameterName, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                ApplyProductSort();
            }
        }

        /// <summary>
        /// Fills one extra column from the loaded element list: each row shows its first element's value;
        /// for per-element parameters, group rows show the value only when every child agrees.
        /// </summary>
        private void PopulateExtraColumnValues(string parameterName)
        {
            if (_productRows.Count == 0) return;
            // Every top-level row is followed by all of its children, expanded or not. This keeps
            // uids, values and rows aligned index by index.
            var rows = TopLevelProductRows()
                .SelectMany(r => new[] { r }.Concat(r.Children))
                .ToList();
            var uids = rows.Select(r => r.SourceElementIds.FirstOrDefault()).ToList();
            ShowLoading("Loading column values…");
            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(doc);
                var values = new List<string>(uids.Count);
                foreach (var uid in uids)
                {
                    var el = uid != null ? doc.GetElement(uid) : null;
                    // Elements no longer in the document get an empty value, which keeps the list
                    // the same length as rows.
                    values.Add(el != null ? collector.FormatParameterValue(el, parameterName) : string.Empty);
                }
                Dispatcher.Invoke(() =>
                {
                    for (var i = 0; i < rows.Count && i < values.Count; i++)
                        rows[i].Values[parameterName] = values[i];
                    // Per-element parameters behave like per-element quantities: every folded child
                    // kept the value, so each group row shows it too when the children agree.
                    if (BusbarQuantityCollector.IsPerElementParameter(parameterName))
                    {
                        foreach (var group in rows.Where(r => r.HasChildren))
                        {
                            var children = group.Children;
                            // Take(2) stops after a second distinct value. For example, children
                            // "A", "a" and "A" give one value, "A", shown on the group; "A" and
                            // "B" leave the group cell empty.
                            var distinct = children
                                .Select(c => c.Get(parameterName))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Take(2)
                                .ToList();
                            group.Values[parameterName] = distinct.Count == 1 ? distinct[0] : string.Empty;
                        }
                    }
                    HideLoading();
                    // Items.Refresh re-reads every cell binding so the written values appear.
                    productsGrid.Items.Refresh();
                });
            });
        }

        private void AddMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's ContextMenu below it on a normal left click.
            var button = (Button)sender;
            var menu = button.ContextMenu;
            if (menu == null) return;
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        // ---------------- building the list ----------------

        private void AddSingleLineBtn_Click(object sender, RoutedEventArgs e)
        {
            // The window is hidden so the user can pick in the Revit view. Column lists and loaded
            // uids are copied first, so the queued work uses the state at click time.
            Hide();
            var extraColumnsSnapshot = _extraColumnNames.ToList();
            var includedColumnsSnapshot = _templateConfigColumns?.ToList();
            var existingUidsSnapshot = _loadedElementUids.ToList();

            RaiseRevitOperation(app =>
            {
                Element? seed = null;
                string? error = null;
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    // Cancelling the pick is caught and leaves seed null, so the window reappears
                    // with nothing changed. Any other exception becomes an error dialog.
                    var picked = uidoc.Selection.PickObject(
                        Autodesk.Revit.UI.Selection.ObjectType.Element,
                        "Pick a busbar element — the whole connected line will be added.");
                    if (picked != null) seed = uidoc.Document.GetElement(picked);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                List<BusbarQuantityRow>? products = null;
                List<BusbarQuantityRow>? routes = null;
                var elementUids = new List<string>();
                var lineUids = new HashSet<string>();
                var doc = app.ActiveUIDocument.Document;
                if (seed != null)
                {
                    Dispatcher.Invoke(() => ShowLoading("Collecting line elements…"));
                    var collector = new BusbarQuantityCollector(doc);
                    var lineElements = MeasureStage(doc, "Collect single line", () => collector.GetLineElements(seed));
                    lineUids = new HashSet<string>(lineElements.Select(el => el.UniqueId));

                    // Elements already in the list stay; the picked line is added once.
                    var mergedElements = existingUidsSnapshot
                        .Where(uid => !lineUids.Contains(uid))
                        .Select(uid => doc.GetElement(uid))
                        .Where(el => el != null)
                        .Concat(lineElements)
                        .GroupBy(el => el.UniqueId)
                        .Select(g => g.First())
                        .ToList();
                    elementUids = mergedElements.Select(el => el.UniqueId).ToList();
                    products = MeasureStage(doc, "Group products",
                        () => collector.BuildProductRows(mergedElements, extraColumnsSnapshot, includedColumnsSnapshot));
                    // Route rows are only built when the route tab is showing. Otherwise
                    // PublishLoadedRows marks them dirty for later.
                    if (_showRoutes)
                    {
                        routes = MeasureStage(doc, "Route properties", () => collector.BuildRouteRows(mergedElements));
                    }
                }

                Dispatcher.Invoke(() =>
                {
                    // The window comes back before any error, cancel or result is handled, so each
                    // path leaves it visible.
                    Show();
                    Activate();
                    HideLoading();
                    if (error != null)
                    {
                        VELVERENDialog.ShowError("Pick failed:\n" + error, "Busbar Quantity List");
                        return;
                    }
                    if (seed == null) return;
                    // A list built from all lines stays in that mode, so Refresh still re-collects
                    // everything. Otherwise any earlier seed on the picked line is replaced by
                    // this pick, keeping one seed per line.
                    if (_lastMode != LastMode.AllLines)
                    {
                        _lastMode = LastMode.SingleLine;
                        _singleLineSeedUids.RemoveAll(uid => lineUids.Contains(uid));
                        _singleLineSeedUids.Add(seed.UniqueId);
                    }
                    PublishLoadedRows(elementUids, products, routes);
                });
            });
        }

        private void AddAllLinesBtn_Click(object sender, RoutedEventArgs e)
        {
            // The window stays visible here, since no pick is needed; the overlay covers it until
            // the queued work finishes.
            ShowLoading("Collecting every busbar element in the document…");
            var extraColumnsSnapshot = _extraColumnNames.ToList();
            var includedColumnsSnapshot = _templateConfigColumns?.ToList();

            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(doc);
                var all = MeasureStage(doc, "Collect all lines", () => collector.GetAllBusbarElements());
                var elementUids = all.Select(el => el.UniqueId).ToList();
                var products = MeasureStage(doc, "Group products",
                    () => collector.BuildProductRows(all, extraColumnsSnapshot, includedColumnsSnapshot));
                var routes = _showRoutes
                    ? MeasureStage(doc, "Route properties", () => collector.BuildRouteRows(all))
                    : null;

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    // Seeds are cleared because Refresh in this mode re-collects the whole
                    // document rather than tracing lines.
                    _lastMode = LastMode.AllLines;
                    _singleLineSeedUids.Clear();
                    // Publishing is timed too, so the journal shows how long the grid took to take
                    // the rows.
                    MeasureStage(doc, "Display rows", () =>
                    {
                        PublishLoadedRows(elementUids, products, routes);
                        return products.Count;
                    });
                });
            });
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Refresh repeats the command that built the list. With no mode set, or no seeds,
            // there is nothing to repeat.
            if (_lastMode == LastMode.AllLines)
            {
                AddAllLinesBtn_Click(sender, e);
                return;
            }
            if (_lastMode != LastMode.SingleLine || _singleLineSeedUids.Count == 0) return;

            ShowLoading("Refreshing lines…");
            var seedUids = _singleLineSeedUids.ToList();
            var extraColumnsSnapshot = _extraColumnNames.ToList();
            var includedColumnsSnapshot = _templateConfigColumns?.ToList();

            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                // Seeds deleted from the model are dropped. The warning only appears when none of
                // them are left.
                var seeds = seedUids.Select(uid => doc.GetElement(uid)).Where(el => el != null).ToList();
                if (seeds.Count == 0)
                {
                    Dispatcher.Invoke(() =>
                    {
                        HideLoading();
                        VELVERENDialog.ShowWarning(
                            "The original busbar elements no longer exist in the model. Pick a new line with Add Single Line.",
                            "Busbar Quantity List");
                    });
                    return;
                }

                var collector = new BusbarQuantityCollector(doc);
                // Lines from several seeds are merged, and elements shared between them appear
                // once.
                var lineElements = MeasureStage(doc, "Collect single lines", () => seeds
                    .SelectMany(seed => collector.GetLineElements(seed))
                    .GroupBy(el => el.UniqueId)
                    .Select(g => g.First())
                    .ToList());
                var elementUids = lineElements.Select(el => el.UniqueId).ToList();
                var products = MeasureStage(doc, "Group products",
                    () => collector.BuildProductRows(lineElements, extraColumnsSnapshot, includedColumnsSnapshot));
                var routes = _showRoutes
                    ? MeasureStage(doc, "Route properties", () => collector.BuildRouteRows(lineElements))
                    : null;

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    PublishLoadedRows(elementUids, products, routes);
                });
            });
        }

        // ---------------- create Revit schedule ----------------

        private void CreateScheduleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Schedule options are read from the project each time the popup opens, so newly added
            // schedules show up.
            if (_productRows.Count == 0) return;
            var button = (FrameworkElement)sender;
            ShowLoading("Reading project schedules…");
            RaiseRevitOperation(app =>
            {
                var templates = BusbarBomScheduleCreator.GetTemplateOptions(app.ActiveUIDocument.Document);
                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    var options = new List<BomScheduleTemplateOption> { ListColumnsOption };
                    options.AddRange(templates);
                    scheduleColumnsCombo.ItemsSource = options;
                    var activeIndex = _activeTemplate != null
                        ? options.FindIndex(o => o.Id != null && o.Id == _activeTemplate.Id)
                        : -1;
                    // Falls back to index 0, the list-columns option, when no template is active
                    // or it is no longer in the project (FindIndex returns -1).
                    scheduleColumnsCombo.SelectedIndex = activeIndex > 0 ? activeIndex : 0;
                    // The timestamp uses hyphens for the time part, giving names such as "...
                    // 2024-05-01 14-30".
                    scheduleNameTxt.Text = "VELVEREN Busbar BOM - " + DateTime.Now.ToString("yyyy-MM-dd HH-mm");
                    scheduleItemizeChk.IsChecked = false;
                    UpdateScheduleHint();
                    schedulePopup.PlacementTarget = button;
                    schedulePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    schedulePopup.IsOpen = true;
                    scheduleNameTxt.Focus();
                    scheduleNameTxt.SelectAll();
                });
            });
        }

        private void ScheduleColumnsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateScheduleHint();
        }

        private void UpdateScheduleHint()
        {
            var option = scheduleColumnsCombo.SelectedItem as BomScheduleTemplateOption;
            // Itemize only applies to the list-columns option. The count adds up source elements,
            // not rows: two rows with 3 and 1 elements give 4.
            var listColumns = option == null || option.Id == null;
            scheduleItemizeChk.IsEnabled = listColumns;
            var count = _productRowsUnsorted.Sum(r => r.SourceElementIds.Count);
            scheduleHintTxt.Text = listColumns
                ? $"Lists exactly the {count} elements in this list, with its visible columns, sort levels and grouping. "
                  + "Values stay linked to the model — create it again with the same name to refresh it after adding lines."
                : $"Copies \"{option!.Name}\" (fields, filters, sorting, formatting) and limits it to the {count} elements in this list. "
                  + "Its own grouping / itemize setting is kept.";
        }

        private void ScheduleCancel_Click(object sender, RoutedEventArgs e)
        {
            schedulePopup.IsOpen = false;
        }

        private void ScheduleCreate_Click(object sender, RoutedEventArgs e)
        {
            // The name is passed through SanitizeName, while the empty check looks at the raw text
            // box.
            var name = BusbarBomScheduleCreator.SanitizeName((scheduleNameTxt.Text ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(scheduleNameTxt.Text))
            {
                VELVERENDialog.ShowInfo("Enter a name for the schedule.", "Create Schedule");
                return;
            }

            var template = scheduleColumnsCombo.SelectedItem as BomScheduleTemplateOption;
            // The request is built on the UI thread before queuing, because it reads grid columns,
            // sort levels and rows.
            var request = BuildScheduleRequest(name, template?.Id, scheduleItemizeChk.IsChecked == true);
            schedulePopup.IsOpen = false;
            ShowLoading("Creating Revit schedule…");
            RaiseRevitOperation(app =>
            {
                var uidoc = app.ActiveUIDocument;
                if (BusbarBomScheduleCreator.FindScheduleByName(uidoc.Document, name) != null)
                {
                    // The question runs on the dispatcher and its answer comes back through
                    // Dispatcher.Invoke. Only Yes replaces; cancelling returns, and
                    // RaiseRevitOperation hides the overlay afterwards.
                    var replace = Dispatcher.Invoke(() => VELVERENDialog.ShowChoice(
                        "A schedule named \"" + name + "\" already exists.\n\nReplace it with the current list? It keeps its place on any sheets.",
                        "Create Schedule", "Replace", "Cancel", "", VELVERENDialog.DialogType.Question) == VELVERENDialog.DialogResult.Yes);
                    if (!replace) return;
                    request.ReplaceExisting = true;
                }

                var result = BusbarBomScheduleCreator.Create(app, request);
                // Opening the new schedule is best effort; failing to switch views does not stop
                // the result message.
                try { uidoc.ActiveView = result.Schedule; } catch { /* the schedule may not be openable */ }
                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    ShowScheduleResult(name, result);
                });
            });
        }

        /// <summary>
        /// Describes the current list for the schedule creator: visible columns in display order, the sort
        /// levels, and a group key per element so the schedule groups exactly like the list.
        /// </summary>
        private BomScheduleRequest BuildScheduleRequest(string name, ElementId? templateId, bool itemize)
        {
            // The count column is the first configured column named or titled "Count". It is
            // flagged as IsCount so the creator can treat it apart from value columns.
            var configured = PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1)
                .OrderBy(p => p.ColumnIndex)
                .ToList();
            var countColumn = configured.FirstOrDefault(IsCountColumn);
            var request = new BomScheduleRequest { Name = name, TemplateId = templateId, Itemize = itemize };

            // Visible keyed columns are taken in DisplayIndex order, so columns the user dragged
            // keep their on-screen order in the schedule.
            var visibleColumns = productsGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible && _columnKeys.ContainsKey(c))
                .OrderBy(c => c.DisplayIndex);
            foreach (var column in visibleColumns)
            {
                var key = _columnKeys[column];
                var parameter = configured.FirstOrDefault(p => string.Equals(p.ColumnName, key, StringComparison.OrdinalIgnoreCase));
                // Configured columns offer their ParameterName, ColumnText and ColumnName as
                // candidates; an extra column offers only its own key.
                request.Columns.Add(new BomScheduleColumn
                {
                    Key = key,
                    Header = column.Header as string ?? key,
                    IsCount = parameter != null && parameter == countColumn,
                    CandidateParameterNames = parameter == null
                        ? new List<string> { key }
                        : new List<string> { parameter.ParameterName, parameter.ColumnText, parameter.ColumnName }
                });
            }

            foreach (var level in _productSortLevels)
            {
                // Each level is sent as its key plus a flag that is true for descending.
                request.SortLevels.Add(new KeyValuePair<string, bool>(level.Key, level.Direction == ListSortDirection.Descending));
            }

            // Grouping uses every configured column except the count, whether visible or not,
            // limited to template columns when a template is active, plus the extra columns sorted
            // by name. Per-element parameters are left out, and duplicates are dropped
            // case-insensitively.
            var groupColumns = configured
                .Where(p => p != countColumn)
                .Where(p => _templateConfigColumns == null || _templateConfigColumns.Contains(p.ColumnName))
                .Select(p => p.ColumnName)
                .Concat(_extraColumnNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                .Where(n => !BusbarQuantityCollector.IsPerElementParameter(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var row in _productRowsUnsorted)
            {
                // Every element of a top-level row gets the same key. For example, Material "Cu"
                // and Amper "800" give "Cu | 800", so the schedule groups exactly like the list
                // rows.
                var groupKey = string.Join(" | ", groupColumns.Select(n => row.Get(n) ?? string.Empty));
                foreach (var uid in row.SourceElementIds)
                {
                    request.GroupKeyByUid[uid] = groupKey;
                }
            }
            return request;
        }

        private static bool IsCountColumn(BusbarPluginProductListFormParameter p)
        {
            // A column counts as the count column if either its name or its display text is
            // "Count", ignoring case.
            return string.Equals(p.ColumnName, "Count", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.ColumnText, "Count", StringComparison.OrdinalIgnoreCase);
        }

        private static void ShowScheduleResult(string name, BomScheduleResult result)
        {
            var sb = new StringBuilder();
            // Each problem the creator reports adds its own paragraph. Any paragraph at all turns
            // the success message into a warning.
            if (result.SkippedColumns.Count > 0)
            {
                sb.Append("\n\nColumns with no matching Revit parameter (left out):\n• "
                    + string.Join("\n• ", result.SkippedColumns));
            }
            if (result.SkippedSortLevels.Count > 0)
            {
                sb.Append("\n\nSort levels not applied (Revit allows 4 per schedule, one is used for grouping):\n• "
                    + string.Join("\n• ", result.SkippedSortLevels));
            }
            if (result.ElementsOutsideCategory > 0)
            {
                sb.Append($"\n\n{result.ElementsOutsideCategory} listed elements are not {result.TemplateCategoryName} "
                    + "and don't appear in this schedule. Use a Multi-Category schedule to list them all.");
            }
            if (result.ElementsWithoutKey > 0)
            {
                sb.Append($"\n\n{result.ElementsWithoutKey} listed elements belong to a category the schedule can't be "
                    + "limited to, and were left out.");
            }

            var message = $"Schedule \"{result.Schedule?.Name ?? name}\" was created with {result.ListedElementCount} elements." + sb;
            if (sb.Length > 0)
            {
                VELVERENDialog.ShowWarning(message, "Create Schedule");
            }
            else
            {
                VELVERENDialog.ShowSuccess(message, "Create Schedule");
            }
        }

        // ---------------- busbar schedule template columns ----------------

        private void TemplateHeaderBtn_Click(object sender, MouseButtonEventArgs e)
        {
            // The menu is built fresh from the project's schedules on every click, with "Default
            // columns" first.
            var target = (FrameworkElement)sender;
            ShowLoading("Reading project schedules…");
            RaiseRevitOperation(app =>
            {
                var options = BusbarBomScheduleCreator.GetTemplateOptions(app.ActiveUIDocument.Document);
                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    var style = FindResource("AddMenuItemStyle") as Style;
                    var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

                    menu.Items.Add(MakeTemplateMenuItem("Default columns", null, style));
                    menu.Items.Add(new System.Windows.Controls.Separator());
                    // With no schedules, a disabled item explains why the list under the separator
                    // is empty.
                    if (options.Count == 0)
                    {
                        menu.Items.Add(new System.Windows.Controls.MenuItem
                        {
                            Header = "No busbar schedules or schedule templates in this project",
                            IsEnabled = false,
                            Style = style
                        });
                    }
                    foreach (var option in options)
                    {
                        menu.Items.Add(MakeTemplateMenuItem(option.Label, option, style));
                    }

                    menu.IsOpen = true;
                });
            });
        }

        private System.Windows.Controls.MenuItem MakeTemplateMenuItem(string label, BomScheduleTemplateOption? option, Style? style)
        {
            // The check mark goes on "Default columns" when no template is active, and otherwise
            // on the entry whose Id equals the active template's Id.
            var selected = option == null
                ? _activeTemplate == null
                : _activeTemplate != null && _activeTemplate.Id == option.Id;
            var item = new System.Windows.Controls.MenuItem
            {
                Header = (selected ? "✓  " : "     ") + label,
                Style = style
            };
            item.Click += (_, _) => ApplyListTemplate(option);
            return item;
        }

        /// <summary>
        /// Makes the list use the column layout of the chosen project schedule (or back to the standard
        /// columns when <paramref name="option"/> is null). Re-selecting the same schedule refreshes its
        /// column layout.
        /// </summary>
        private void ApplyListTemplate(BomScheduleTemplateOption? option)
        {
            // Choosing the defaults again while already on them does nothing; otherwise all
            // template state is cleared before the layout is rebuilt.
            if (option == null)
            {
                if (_activeTemplate == null) return;
                _activeTemplate = null;
                _templateColumns = null;
                _templateConfigColumns = null;
                OnListTemplateChanged(null);
                return;
            }

            ShowLoading("Reading template columns…");
            RaiseRevitOperation(app =>
            {
                var skipped = new List<string>();
                // skipped is filled by GetTemplateFields and later shown by OnListTemplateChanged
                // as template columns the list cannot display.
                var fields = BusbarBomScheduleCreator.GetTemplateFields(app.ActiveUIDocument.Document, option.Id, skipped);

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    var templateColumns = ResolveTemplateColumns(fields);
                    // A template with no usable columns leaves the current layout and template
                    // untouched.
                    if (templateColumns.Count == 0)
                    {
                        VELVERENDialog.ShowWarning(
                            $"\"{option.Name}\" has no columns the list can show."
                            + (option.IsViewTemplate
                                ? "\n\nA schedule view template doesn't always carry its fields — pick the schedule itself instead."
                                : string.Empty),
                            "Schedule Template");
                        return;
                    }

                    // The active template is set only after its columns resolved, and the
                    // configured keys are stored separately for row building.
                    _activeTemplate = option;
                    _templateColumns = templateColumns;
                    _templateConfigColumns = new HashSet<string>(
                        templateColumns.Where(c => c.IsConfigured).Select(c => c.Key),
                        StringComparer.OrdinalIgnoreCase);
                    OnListTemplateChanged(skipped);
                });
            });
        }

        /// <summary>
        /// Maps template fields onto list columns (plugin-parameter column keys), in the template's own
        /// order. Fields whose parameter has no configured column become extra columns; count fields map
        /// to the configured count column, and duplicates are dropped.
        /// </summary>
        private static List<TemplateColumn> ResolveTemplateColumns(List<BomTemplateField> fields)
        {
            // Count fields map to the configured count column or are dropped. Other fields match a
            // non-count configured column by normalized ParameterName, ColumnName or ColumnText,
            // with the first match in ColumnIndex order winning; an unmatched field becomes an
            // extra column keyed by its parameter name.
            var configured = PluginDataStore.ProductListFormParameters
                .Where(c => c.Status == 1)
                .OrderBy(c => c.ColumnIndex)
                .ToList();
            var countColumn = configured.FirstOrDefault(IsCountColumn);

            var result = new List<TemplateColumn>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in fields)
            {
                TemplateColumn column;
                if (field.IsCount)
                {
                    if (countColumn == null) continue; // no count column configured
                    column = new TemplateColumn { Key = countColumn.ColumnName, IsConfigured = true };
                }
                else
                {
                    var wanted = NormalizeColumnName(field.ParameterName);
                    var existing = configured.FirstOrDefault(p => p != countColumn
                        && (NormalizeColumnName(p.ParameterName) == wanted
                            || NormalizeColumnName(p.ColumnName) == wanted
                            || NormalizeColumnName(p.ColumnText) == wanted));
                    column = existing != null
                        ? new TemplateColumn { Key = existing.ColumnName, IsConfigured = true }
                        : new TemplateColumn { Key = field.ParameterName, IsConfigured = false };
                }
                // seen drops later fields that resolve to a key already taken. For example, two
                // fields that both match the "Amper" column keep only the first.
                if (!seen.Add(column.Key)) continue;
                column.Header = string.IsNullOrWhiteSpace(field.Header) ? field.ParameterName : field.Header;
                result.Add(column);
            }
            return result;
        }

        /// <summary>Spaces / underscores / hyphens ignored, case-insensitive.</summary>
        private static string NormalizeColumnName(string? name)
        {
            // For example, "Busbar_Code", "busbar code" and "Busbar-Code" all become "busbarcode".
            // Null or empty input gives an empty string.
            return string.IsNullOrEmpty(name)
                ? string.Empty
                : new string(name!.Where(ch => ch != ' ' && ch != '_' && ch != '-').ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Re-arranges the list to the selected template (or the default columns), clears the sort and
        /// re-reads the loaded elements so the template's fields are included.
        /// </summary>
        private void OnListTemplateChanged(List<string>? skippedColumns)
        {
            // Popups are closed and the sort cleared because the column set is about to change
            // under them.
            columnPickerPopup.IsOpen = false;
            sortPopup.IsOpen = false;
            _productSortLevels.Clear();

            ApplyTemplateColumnLayout();
            templateHeaderText.Text = _activeTemplate == null ? "Template" : "Template: " + Shorten(_activeTemplate.Name, 32);
            templateHeaderBtn.ToolTip = _activeTemplate == null
                ? "Use a schedule from this Revit project as the list's format (its columns, order and headings)."
                : "The list uses the columns of \"" + _activeTemplate.Name + "\". Click to pick another schedule or go back to the default columns.";

            // With elements loaded, the rows are regrouped so the template's fields are read.
            // Without elements, a re-sort only refreshes the sort indicators on the new columns.
            if (_loadedElementUids.Count > 0) ReloadRowsFromLoadedElements();
            else ApplyProductSort();

            if (skippedColumns != null && skippedColumns.Count > 0)
            {
                VELVERENDialog.ShowInfo(
                    "These template columns are calculated by the schedule itself (formulas, percentages, "
                    + "room / project information…) and can't be shown in the list. Create Schedule with this "
                    + "template still shows them:\n• " + string.Join("\n• ", skippedColumns.Distinct()),
                    "Schedule Template");
            }
        }

        /// <summary>
        /// Shows exactly the active template's columns — nothing more. Parameter-settings columns the
        /// template doesn't list are hidden; template columns resolve against the settings (or become
        /// extra columns). Without a template the standard columns are rebuilt.
        /// </summary>
        private void ApplyTemplateColumnLayout()
        {
            // Rebuilding the default columns removes every extra column from the grid, so the
            // extra-column maps are cleared to match. Switching templates therefore drops columns
            // the user added.
            BuildProductColumns();
            _extraColumnNames.Clear();
            _extraColumnLabels.Clear();
            _extraColumnGridColumns.Clear();
            if (_templateColumns == null) return;

            var ordered = new List<DataGridColumn>();
            foreach (var tc in _templateColumns)
            {
                DataGridColumn? column;
                // Configured template columns are found through _columnKeys and made visible.
                // Unmatched ones are added at the end as extra columns without reading values,
                // since the following row reload fills them.
                if (tc.IsConfigured)
                {
                    column = _columnKeys.FirstOrDefault(kv => string.Equals(kv.Value, tc.Key, StringComparison.OrdinalIgnoreCase)).Key;
                    if (column == null) continue;
                    column.Visibility = Visibility.Visible;
                }
                else
                {
                    AddExtraColumn(tc.Key, tc.Header, productsGrid.Columns.Count, false);
                    if (!_extraColumnGridColumns.TryGetValue(tc.Key, out column)) continue;
                }
                // The template's heading replaces the configured heading.
                column.Header = tc.Header;
                ordered.Add(column);
            }

            // Everything not in the template hides; the template's columns come first, in its order.
            foreach (var c in _columnKeys.Keys.Where(c => !ordered.Contains(c))) c.Visibility = Visibility.Collapsed;
            // DisplayIndex starts at 1 because the expander keeps index 0. For example, three
            // template columns get 1, 2 and 3.
            for (var i = 0; i < ordered.Count; i++) ordered[i].DisplayIndex = i + 1;
        }

        /// <summary>
        /// Re-runs grouping for the already-collected elements with the current extra columns and the
        /// template's configured fields included.
        /// </summary>
        private void ReloadRowsFromLoadedElements()
        {
            // Elements deleted since the last load drop out here, and PublishLoadedRows then
            // narrows _loadedElementUids to what still exists.
            var uids = _loadedElementUids.ToList();
            var extraColumnsSnapshot = _extraColumnNames.ToList();
            var includedColumnsSnapshot = _templateConfigColumns?.ToList();
            ShowLoading("Rebuilding the list…");

            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(doc);
                var elements = uids.Select(uid => doc.GetElement(uid)).Where(el => el != null).ToList()!;
                var products = MeasureStage(doc, "Group products",
                    () => collector.BuildProductRows(elements!, extraColumnsSnapshot, includedColumnsSnapshot));

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    // Passing null routes makes PublishLoadedRows mark route rows dirty, so they
                    // are rebuilt with the new state when the route tab opens.
                    PublishLoadedRows(elements.Select(el => el.UniqueId).ToList(), products, null);
                });
            });
        }

        private static string Shorten(string? text, int max)
        {
            // For example, with max 32 a 40-character name becomes its first 31 characters plus an
            // ellipsis, 32 in all. Shorter or empty text is returned as is.
            return !string.IsNullOrEmpty(text) && text!.Length > max ? text.Substring(0, max - 1) + "…" : text!;
        }

        // ---------------- route/wiring toggle ----------------

        private void QuantityTab_Click(object sender, RoutedEventArgs e)
        {
            SetMainTab(false);
        }

        private void RouteTab_Click(object sender, RoutedEventArgs e)
        {
            SetMainTab(true);
        }

        private void SetMainTab(bool routes)
        {
            // The Add Column, Template, Sort and Create Schedule header buttons apply only to
            // products, so they hide together on the route tab.
            _showRoutes = routes;
            quantityPanel.Visibility = routes ? Visibility.Collapsed : Visibility.Visible;
            routePanel.Visibility = routes ? Visibility.Visible : Visibility.Collapsed;
            addColumnHeaderBtn.Visibility = routes ? Visibility.Collapsed : Visibility.Visible;
            templateHeaderBtn.Visibility = addColumnHeaderBtn.Visibility;
            sortHeaderBtn.Visibility = addColumnHeaderBtn.Visibility;
            createScheduleBtn.Visibility = addColumnHeaderBtn.Visibility;
            // Every popup is closed because each one belongs to the product tab.
            columnPickerPopup.IsOpen = false;
            sortPopup.IsOpen = false;
            schedulePopup.IsOpen = false;
            quantityTabBtn.BorderBrush = routes ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Red;
            quantityTabBtn.Foreground = routes ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Red;
            routeTabBtn.BorderBrush = routes ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Gray;
            routeTabBtn.Foreground = routes ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Gray;
            searchPlaceholder.Text = routes ? "Search routes" : "Search products";
            UpdateEmptyStates();
            // Opening the route tab builds route rows only if they are dirty; the flag check is
            // inside EnsureRouteRows.
            if (routes) EnsureRouteRows();
        }

        private void ReplaceRouteRows(List<BusbarQuantityRow>? rows)
        {
            // The selection is cleared under _replacingRows, so RoutesGrid_SelectionChanged does
            // not send an empty selection to Revit.
            _replacingRows = true;
            try
            {
                routesGrid.SelectedItem = null;
                _routeRows.ReplaceAll(rows);
            }
            finally
            {
                _replacingRows = false;
            }

            // Dirty is cleared even when rows is null; PublishLoadedRows and the property write
            // set it again afterwards where needed.
            _routesDirty = false;
            UpdateEmptyStates();
        }

        /// <summary>
        /// Tab content sync point. Product rows come from the last list-building command; route
        /// rows are built here, on demand, from the *loaded* elements and then kept until a new
        /// list is loaded or a property is edited.
        /// </summary>
        private void EnsureRouteRows()
        {
            // Nothing is built when rows are already current or nothing is loaded.
            if (!_routesDirty || _loadedElementUids.Count == 0) return;
            var uids = _loadedElementUids.ToList();
            ShowLoading("Calculating route properties…");
            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(doc);
                // Elements deleted since loading are skipped.
                var elements = uids.Select(uid => doc.GetElement(uid)).Where(el => el != null).ToList()!;
                var routes = MeasureStage(doc, "Route properties", () => collector.BuildRouteRows(elements!));
                Dispatcher.Invoke(() =>
                {
                    ReplaceRouteRows(routes);
                });
            });
        }

        private void PublishLoadedRows(List<string> elementUids,
            List<BusbarQuantityRow>? products, List<BusbarQuantityRow>? routes)
        {
            // The order matters: ReplaceRouteRows clears the dirty flag, and it is set afterwards.
            // For example, loading 120 elements with the route tab hidden leaves routes null and
            // dirty true.
            _loadedElementUids = elementUids;
            ReplaceProductRows(products);
            ReplaceRouteRows(routes);
            _routesDirty = routes == null && elementUids.Count > 0;
        }

        private void ClearListBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clears every list and resets the mode, so Refresh does nothing until a new list is
            // built. No Revit call is made.
            _productRows.Clear();
            _productRowsUnsorted.Clear();
            _searchExpandedRows.Clear();
            _routeRows.Clear();
            _loadedElementUids.Clear();
            _routesDirty = false;
            UpdateEmptyStates();
            _lastMode = LastMode.None;
            _singleLineSeedUids.Clear();
            ClearPreview();
            ClearProperties();
        }

        private void SearchTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearchFilter();
        }

        private void ApplySearchFilter()
        {
            // Route rows have no groups, so they are just filtered.
            var q = searchTxt.Text?.Trim() ?? string.Empty;

            var routeView = CollectionViewSource.GetDefaultView(_routeRows);
            if (routeView != null)
                routeView.Filter = string.IsNullOrEmpty(q) ? null : item => RowMatches((BusbarQuantityRow)item, q);

            var productView = CollectionViewSource.GetDefaultView(_productRows);
            // Restore the previous search's guess-expansions; user expansions stay.
            foreach (var group in _searchExpandedRows.ToList()) CollapseProductRow(group);
            _searchExpandedRows.Clear();
            if (string.IsNullOrEmpty(q))
            {
                if (productView != null) productView.Filter = null;
                return;
            }

            // Guess: expand groups which only match through a child, so the matching lines are
            // visible — put back on the next query change. A matching group shows all its children
            // as filtering intent.
            foreach (var group in TopLevelProductRows().ToList())
            {
                // Groups already expanded by the user are left alone. A group that matches itself
                // is not expanded, since its own row is already visible.
                if (!group.HasChildren || group.IsExpanded) continue;
                if (RowMatches(group, q)) continue;
                if (group.Children.Any(c => RowMatches(c, q)))
                {
                    ExpandProductRow(group);
                    _searchExpandedRows.Add(group);
                }
            }

            // A top-level row stays when it or any child matches. A visible child stays when it or
            // its parent matches, so a matching group shows all its children. For example, with
            // "800", a group "Al 630" whose only matching child has "800" is expanded and shows
            // just that child.
            if (productView != null)
                productView.Filter = item =>
                {
                    if (item is not BusbarQuantityRow row) return false;
                    if (RowMatches(row, q)) return true;
                    if (!row.IsChild) return row.HasChildren && row.Children.Any(c => RowMatches(c, q));
                    return RowMatches(row.Parent!, q);
                };
        }

        private static bool RowMatches(BusbarQuantityRow row, string q)
        {
            // Substring match on any value, ignoring case. Values of hidden columns count too.
            return row.Values.Values.Any(v => !string.IsNullOrEmpty(v) && v.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private IEnumerable<BusbarQuantityRow> TopLevelProductRows() => _productRows.Where(r => !r.IsChild);

        // ---------------- row group expand/collapse ----------------

        private void ProductExpander_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not BusbarQuantityRow row || !row.HasChildren) return;
            // A group the user toggles is no longer treated as a search expansion, so the next
            // query leaves it as the user set it.
            _searchExpandedRows.Remove(row);
            if (row.IsExpanded) CollapseProductRow(row);
            else ExpandProductRow(row);
        }

        private void ExpandProductRow(BusbarQuantityRow row)
        {
            if (row.IsExpanded || !row.HasChildren) return;
            // Children go right after the group, in the current sort order. A group not currently
            // in the list (index -1) is left unexpanded.
            var index = _productRows.IndexOf(row);
            if (index < 0) return;
            row.IsExpanded = true;
            foreach (var child in OrderProductRows(row.Children)) _productRows.Insert(++index, child);
        }

        private void CollapseProductRow(BusbarQuantityRow row)
        {
            if (!row.IsExpanded) return;
            row.IsExpanded = false;
            // If a child of this group was selected, the selection moves to the group, because the
            // child row is about to leave the list.
            var wasSelected = (productsGrid.SelectedItem as BusbarQuantityRow)?.Parent == row;
            foreach (var child in row.Children) _productRows.Remove(child);
            if (wasSelected) productsGrid.SelectedItem = row;
        }

        // ---------------- sorting (click columns / Sort header) ----------------

        private void ProductsGrid_Sorting(object? sender, DataGridSortingEventArgs e)
        {
            e.Handled = true; // the grid itself never re-sorts the ItemsSource
            if (!_columnKeys.TryGetValue(e.Column, out var key)) return;

            var existing = _productSortLevels.FirstOrDefault(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));
            // A column sorted ascending flips to descending; one that is descending or not sorted
            // yet becomes ascending.
            var dir = existing != null && existing.Direction == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            // Ctrl+click adds a tie-breaker (flips itself with repeat clicks); plain click starts over.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // With Ctrl held, an existing level flips in place and keeps its priority; a new
                // key is appended as the next tie-breaker.
                if (existing != null) existing.Direction = dir;
                else _productSortLevels.Add(new SortLevel { Key = key, Direction = dir });
            }
            else
            {
                _productSortLevels.Clear();
                _productSortLevels.Add(new SortLevel { Key = key, Direction = dir });
            }

            ApplyProductSort();
        }

        private void ApplyProductSort()
        {
            // Rows are rebuilt from the unsorted top-level list. IsExpanded on each row is kept,
            // so expanded groups stay open, and the previous selection is put back without syncing
            // to Revit.
            var selected = productsGrid.SelectedItem;
            _replacingRows = true;
            try
            {
                _productRows.ReplaceAll(FlattenProductRows(_productRowsUnsorted));
                productsGrid.SelectedItem = selected;
            }
            finally { _replacingRows = false; }
            UpdateSortIndicators();
        }

        private void UpdateSortIndicators()
        {
            foreach (var col in productsGrid.Columns)
            {
                // Only columns that have a sort level show an arrow. All others get null, which
                // clears an old arrow.
                col.SortDirection = _columnKeys.TryGetValue(col, out var key)
                    ? _productSortLevels.FirstOrDefault(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase))?.Direction
                    : null;
            }
            // The header shows how many sort levels are active, such as "Sort (2)".
            sortHeaderText.Text = _productSortLevels.Count == 0 ? "Sort" : $"Sort ({_productSortLevels.Count})";
        }

        /// <summary>Rows ordered by the active sort levels using natural string comparison.</summary>
        private IEnumerable<BusbarQuantityRow> OrderProductRows(IEnumerable<BusbarQuantityRow> rows)
        {
            if (_productSortLevels.Count == 0) return rows;
            var levels = _productSortLevels.ToList();
            // Levels are compared in priority order, and the first difference decides. OrderBy is
            // stable, so rows equal on every level keep collector order.
            return rows.OrderBy(r => r, Comparer<BusbarQuantityRow>.Create((a, b) =>
            {
                foreach (var level in levels)
                {
                    var cmp = CompareSortValues(a.Get(level.Key), b.Get(level.Key), level.Direction);
                    if (cmp != 0) return cmp;
                }
                return 0;
            }));
        }

        private static int CompareSortValues(string? x, string? y, ListSortDirection direction)
        {
            // Empty cells always last, regardless of direction.
            var xEmpty = string.IsNullOrEmpty(x);
            var yEmpty = string.IsNullOrEmpty(y);
            // Descending only negates the comparison after the empty check. For example, sorting
            // "", "B" and "A" descending gives B, A and then the empty cell.
            if (xEmpty || yEmpty) return xEmpty == yEmpty ? 0 : (xEmpty ? 1 : -1);
            var cmp = BusbarPluginV2_R27.Managers.BusbarQuantityCollector.NaturalStringComparer.Instance.Compare(x, y);
            return direction == ListSortDirection.Ascending ? cmp : -cmp;
        }

        private void SortHeaderBtn_Click(object sender, MouseButtonEventArgs e)
        {
            // The popup edits copies of the levels; nothing changes until Apply is clicked. With
            // no active levels, one blank row is offered.
            _sortLevelItems = _productSortLevels.Select(l => new SortLevelItem
            {
                Key = l.Key, DirectionIndex = l.Direction == ListSortDirection.Descending ? 1 : 0
            }).ToList();
            if (_sortLevelItems.Count == 0) _sortLevelItems.Add(new SortLevelItem());
            RefreshSortLevelsList();
            sortPopup.PlacementTarget = (FrameworkElement)sender;
            sortPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            sortPopup.IsOpen = true;
        }

        private void RefreshSortLevelsList()
        {
            // Only visible keyed columns can be chosen. ItemsSource is set to null first so the
            // plain List is rebound and label or option changes show.
            var options = productsGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible && _columnKeys.ContainsKey(c))
                .Select(c => new SortColumnOption { Key = _columnKeys[c], Header = c.Header as string ?? _columnKeys[c] })
                .ToList();
            for (var i = 0; i < _sortLevelItems.Count; i++)
            {
                _sortLevelItems[i].Label = i == 0 ? "Sort by" : "Then by";
                _sortLevelItems[i].Options = options;
            }
            sortLevelsList.ItemsSource = null;
            sortLevelsList.ItemsSource = _sortLevelItems;
        }

        private void AddSortLevel_Click(object sender, MouseButtonEventArgs e)
        {
            _sortLevelItems.Add(new SortLevelItem());
            RefreshSortLevelsList();
        }

        private void RemoveSortLevel_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SortLevelItem item) return;
            _sortLevelItems.Remove(item);
            // At least one row is always kept, so the popup never shows an empty list.
            if (_sortLevelItems.Count == 0) _sortLevelItems.Add(new SortLevelItem());
            RefreshSortLevelsList();
        }

        private void ApplySort_Click(object sender, RoutedEventArgs e)
        {
            _productSortLevels.Clear();
            // Blank rows are skipped, and a key chosen twice keeps only its first, higher-priority
            // occurrence.
            foreach (var item in _sortLevelItems.Where(i => !string.IsNullOrEmpty(i.Key)))
            {
                if (_productSortLevels.Any(l => string.Equals(l.Key, item.Key, StringComparison.OrdinalIgnoreCase))) continue;
                _productSortLevels.Add(new SortLevel
                {
                    Key = item.Key!,
                    Direction = item.DirectionIndex == 1 ? ListSortDirection.Descending : ListSortDirection.Ascending
                });
            }
            sortPopup.IsOpen = false;
            ApplyProductSort();
        }

        private void ClearSort_Click(object sender, RoutedEventArgs e)
        {
            _productSortLevels.Clear();
            sortPopup.IsOpen = false;
            ApplyProductSort();
        }

        /// <summary>Sorted product rows with the children of expanded rows right after them.</summary>
        private List<BusbarQuantityRow> FlattenProductRows(IEnumerable<BusbarQuantityRow> topLevel)
        {
            var flattened = new List<BusbarQuantityRow>();
            foreach (var row in OrderProductRows(topLevel))
            {
                flattened.Add(row);
                // Only expanded groups contribute their children, each group's children sorted by
                // the same levels.
                if (row.IsExpanded) flattened.AddRange(OrderProductRows(row.Children));
            }
            return flattened;
        }

        // ---------------- export ----------------

        private void ExportBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is exported from an empty tab; a message explains why.
            if (_showRoutes ? _routeRows.Count == 0 : _productRows.Count == 0)
            {
                VELVERENDialog.ShowInfo(_showRoutes ? "No route rows to export yet." : "No product rows to export yet.", "Export");
                return;
            }
            var exportMoreproductCount = false;
            // One-vs-many only applies to product exports — Count>1 rows always mean several elements.
            if (!_showRoutes)
            {
                var hasGrouped = TopLevelProductRows().Any(r => r.HasChildren);
                // The question is only asked when at least one group has children. Yes writes one
                // line per element, No writes grouped rows, and Cancel stops the export.
                if (hasGrouped)
                {
                    var choice = VELVERENDialog.ShowChoice(
                        "Some rows group several identical elements (Count > 1).\n\n" +
                        "Export one row per element instead (each with its own VELVEREN_PCN and Count = 1)? " +
                        "Grouped rows are then left out of the file.",
                        "Export", "One row per element", "Grouped rows only", "", VELVERENDialog.DialogType.Question);
                    if (choice == VELVERENDialog.DialogResult.Cancel) return;
                    exportMoreproductCount = choice == VELVERENDialog.DialogResult.Yes;
                }
            }

            var defaultName = (_showRoutes ? "Busbar_Routes_" : "Busbar_Products_") + DateTime.Now.ToString("yyyyMMdd_HHmm");
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultName,
                DefaultExt = ".csv",
                Filter = "CSV files (Excel-compatible)|*.csv|All files|*.*"
            };
            if (saveFileDialog.ShowDialog() != true) return;

            try
            {
                if (_showRoutes)
                {
                    var sb = new StringBuilder();
                    // Semicolon-separated with a UTF-8 byte order mark. Rows come from the
                    // collection itself, not the filtered view, so the search box does not limit
                    // the export.
                    sb.AppendLine(string.Join(";", RouteHeaders.Select(CsvEscape)));
                    foreach (var row in _routeRows)
                    {
                        sb.AppendLine(string.Join(";", RouteKeys.Select(k => CsvEscape(row.Get(k)))));
                    }
                    File.WriteAllText(saveFileDialog.FileName, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                }
                else
                {
                    WriteProductsCsv(saveFileDialog.FileName, exportMoreproductCount);
                }
                VELVERENDialog.ShowSuccess("Saved:\n" + saveFileDialog.FileName, "Export Complete");
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Failed to write file:\n" + ex.Message, "Export Failed");
            }
        }

        /// <summary>
        /// Exports only the visible list columns — same idea as the route export, which writes just the
        /// 9 route columns. Headers are the column display names.
        /// When <paramref name="includeElements"/> is true, each group row is replaced by one line per element.
        /// </summary>
        private void WriteProductsCsv(string path, bool includeElements)
        {
            // Columns are taken in the order of the Columns collection, visible and keyed only.
            // Headers fall back to the key when a header is not a string.
            var columns = productsGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .Select(c => new { Header = c.Header as string, Key = _columnKeys.TryGetValue(c, out var k) ? k : null })
                .Where(c => c.Key != null)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", columns.Select(c => CsvEscape(c.Header ?? c.Key!))));
            // Top-level rows come from _productRows, so the current sort applies whether or not a
            // group is expanded.
            foreach (var row in TopLevelProductRows()) // export order = current sort
            {
                // In per-element mode a group is replaced by its sorted children; rows without
                // children are written as themselves in either mode.
                var exportRows = includeElements && row.HasChildren ? OrderProductRows(row.Children) : new[] { row };
                foreach (var rowToExport in exportRows)
                {
                    sb.AppendLine(string.Join(";", columns.Select(c => CsvEscape(rowToExport.Get(c.Key!)))));
                }
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        private static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Only values containing a semicolon, a quote or a line break are quoted, with inner
            // quotes doubled. For example, a"b;c becomes "a""b;c".
            if (!value.Contains(";") && !value.Contains("\"") && !value.Contains("\n") && !value.Contains("\r")) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        // ---------------- loading overlay ----------------

        private void ShowLoading(string message)
        {
            // The message also becomes the operation stage, so a failure dialog names what the
            // overlay was showing.
            _operationStage = message ?? "BOM operation";
            loadingText.Text = message ?? "Working…";
            loadingOverlay.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            loadingOverlay.Visibility = Visibility.Collapsed;
        }

        // ---------------- model selection sync ----------------

        private void RoutesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Code-driven row swaps are ignored. A user selection selects the row's elements in
            // Revit and tries to zoom to them.
            if (_replacingRows) return;
            if (routesGrid.SelectedItem is not BusbarQuantityRow row) return;
            var sourceIds = row.SourceElementIds.ToList();
            RaiseRevitOperation(app =>
            {
                var uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;
                var ids = sourceIds
                    .Select(uid => uidoc.Document.GetElement(uid))
                    .Where(element => element != null)
                    .Select(element => element!.Id)
                    .Distinct()
                    .ToList();
                uidoc.Selection.SetElementIds(ids);
                if (ids.Count > 0)
                {
                    // Zoom failures are ignored; the selection set just before still stands.
                    try { uidoc.ShowElements(ids); } catch { /* the view may not allow zooming to hidden elements */ }
                }
            });
        }

        private void ProductsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_replacingRows) return;
            // A cleared selection empties the preview and properties. Otherwise the labels update
            // at once, and the Revit part fills in later.
            if (productsGrid.SelectedItem is not BusbarQuantityRow row)
            {
                ClearPreview();
                ClearProperties();
                return;
            }
            UpdateInfoLabels(row);
            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var ids = new List<ElementId>();
                Element? first = null;
                // Deleted elements are skipped. The first one still present drives the preview
                // image and the property list.
                foreach (var uid in row.SourceElementIds)
                {
                    var element = doc.GetElement(uid);
                    if (element == null) continue;
                    ids.Add(element.Id);
                    first ??= element;
                }
                string? previewPath = null;
                if (first != null)
                {
                    // A failed export only means no preview; the placeholder stays.
                    try { previewPath = BusbarElementPreviewExporter.ExportElement(doc, first.Id, 1000); } catch { previewPath = null; }
                }
                var properties = first != null ? BusbarElementPropertyService.ReadProperties(doc, first) : new List<BusbarPropertyEntry>();
                Dispatcher.Invoke(() =>
                {
                    if (ids.Count > 0)
                    {
                        // The Revit selection covers every element of the row, so a group selects
                        // all of its elements.
                        app.ActiveUIDocument.Selection.SetElementIds(ids);
                        try { app.ActiveUIDocument.ShowElements(ids); } catch { /* e.g. element belongs to a different view */ }
                    }
                    LoadPreviewImage(previewPath);
                    LoadProperties(properties);
                });
            });
        }

        // ---------------- properties tab ----------------

        private void LoadProperties(List<BusbarPropertyEntry>? entries)
        {
            // Handlers are moved from the old entries to the new ones, and the suppress flag stops
            // attaching entries from writing to the model.
            _suppressPropertyWriteBack = true;
            try
            {
                foreach (var row in _propertyRows) row.ValueChanged -= OnPropertyValueChanged;
                _propertyRows.Clear();
                if (entries != null)
                {
                    foreach (var entry in entries)
                    {
                        entry.ValueChanged += OnPropertyValueChanged;
                        _propertyRows.Add(entry);
                    }
                }
            }
            finally
            {
                _suppressPropertyWriteBack = false;
            }
            RebuildPropertyGroups();
        }

        private void ClearProperties()
        {
            foreach (var row in _propertyRows) row.ValueChanged -= OnPropertyValueChanged;
            _propertyRows.Clear();
            RebuildPropertyGroups();
        }

        private void RebuildPropertyGroups()
        {
            // Groups follow the order in which GroupName first appears, and every group starts
            // expanded.
            propertiesGroupsList.ItemsSource = _propertyRows
                .GroupBy(p => p.GroupName)
                .Select(g => new PropertyGroupViewModel { Name = g.Key, Items = new ObservableCollection<BusbarPropertyEntry>(g), IsExpanded = true })
                .ToList();
        }

        private sealed class PropertyGroupViewModel
        {
            public string Name { get; set; } = string.Empty;
            public ObservableCollection<BusbarPropertyEntry> Items { get; set; } = new();
            public bool IsExpanded { get; set; }
        }

        private void PropertyGroupHeader_Click(object sender, MouseButtonEventArgs e)
        {
            // The header element sits inside the Expander's template, so a click on it toggles
            // that Expander.
            if (sender is FrameworkElement frameworkElement && frameworkElement.TemplatedParent is Expander expander)
                expander.IsExpanded = !expander.IsExpanded;
        }

        private void ActivateReviewTab()
        {
            reviewTabBtn.BorderBrush = TabActiveBrush;
            reviewTabText.Foreground = TabActiveBrush;
            propertiesTabBtn.BorderBrush = System.Windows.Media.Brushes.Transparent;
            propertiesTabText.Foreground = TabInactiveBrush;
            reviewPanel.Visibility = Visibility.Visible;
            propertiesPanel.Visibility = Visibility.Collapsed;
        }

        private void ActivatePropertiesTab()
        {
            propertiesTabBtn.BorderBrush = TabActiveBrush;
            propertiesTabText.Foreground = TabActiveBrush;
            reviewTabBtn.BorderBrush = System.Windows.Media.Brushes.Transparent;
            reviewTabText.Foreground = TabInactiveBrush;
            reviewPanel.Visibility = Visibility.Collapsed;
            propertiesPanel.Visibility = Visibility.Visible;
        }

        private void ReviewTabBtn_Click(object sender, RoutedEventArgs e)
        {
            ActivateReviewTab();
        }

        private void PropertiesTabBtn_Click(object sender, RoutedEventArgs e)
        {
            ActivatePropertiesTab();
        }

        private void CommitPropertyBtn_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not BusbarPropertyEntry entry) return;
            // Commit and Revert are handled by the entry; a resulting value change reaches
            // OnPropertyValueChanged through ValueChanged.
            entry.Commit();
        }

        private void RevertPropertyBtn_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not BusbarPropertyEntry entry) return;
            entry.Revert();
        }

        private void OnPropertyValueChanged(BusbarPropertyEntry entry, string? oldValue)
        {
            if (_suppressPropertyWriteBack) return;
            // Read-only entries and edits with no selected product row are never written.
            if (entry == null || entry.IsReadOnly) return;
            if (productsGrid.SelectedItem is not BusbarQuantityRow row) return;

            var sourceIds = row.SourceElementIds.ToList();
            var extraColumnsSnapshot = _extraColumnNames.ToList();
            var includedColumnsSnapshot = _templateConfigColumns?.ToList();

            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                // The value is written to every source element of the selected row in one
                // transaction, named after the parameter so it appears as one undo step.
                using (var tx = new Transaction(doc, "VELVEREN - Edit '" + entry.ParameterName + "'"))
                {
                    tx.Start();
                    try
                    {
                        var elements = sourceIds.Select(uid => doc.GetElement(uid)).Where(el => el != null).ToList();
                        BusbarElementPropertyService.WriteValue(doc, elements!, entry);
                        tx.Commit();
                    }
                    catch
                    {
                        // Rollback runs only if the transaction started and is not already rolled
                        // back; the rethrow sends the error to RaiseRevitOperation's reporting.
                        if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                        {
                            tx.RollBack();
                        }
                        throw;
                    }
                }

                Dispatcher.Invoke(() =>
                {
                    // Route rows are dropped and marked dirty, since the edited value may change
                    // route data.
                    ReplaceRouteRows(null);
                    _routesDirty = _loadedElementUids.Count > 0;
                });

                var collector = new BusbarQuantityCollector(doc);
                // Only the edited row's elements are regrouped, so the rest of the list is
                // untouched.
                var refreshed = collector.BuildProductRows(
                    sourceIds.Select(uid => doc.GetElement(uid)).Where(el => el != null),
                    extraColumnsSnapshot, includedColumnsSnapshot);

                Dispatcher.Invoke(() =>
                {
                    if (refreshed.Count > 0)
                    {
                        // The first refreshed row's values are copied onto the selected row.
                        // Children are matched by their first source UniqueId, and a child without
                        // a match keeps its old values.
                        foreach (var kv in refreshed[0].Values) row.Values[kv.Key] = kv.Value;
                        var byUid = refreshed.SelectMany(r => r.Children)
                            .GroupBy(c => c.SourceElementIds[0])
                            .ToDictionary(g => g.Key, g => g.First().Values);
                        foreach (var child in row.Children)
                            if (byUid.TryGetValue(child.SourceElementIds[0], out var v)) child.Values = v;
                        productsGrid.Items.Refresh();
                    }
                    UpdateInfoLabels(row);
                });
            });
        }

        // ---------------- preview ----------------

        private void LoadPreviewImage(string? pngPath)
        {
            // The placeholder is shown first, so any early return or failure leaves it visible.
            previewImage.Source = null;
            previewPlaceholder.Visibility = Visibility.Visible;
            if (string.IsNullOrEmpty(pngPath) || !File.Exists(pngPath)) return;
            try
            {
                using (var stream = new FileStream(pngPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole image before the using block closes the file.
                    // Freeze makes the bitmap usable outside the thread that made it.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    previewImage.Source = bitmap;
                    previewPlaceholder.Visibility = Visibility.Collapsed;
                }
            }
            catch { /* keep placeholder */ }
        }

        private void UpdateInfoLabels(BusbarQuantityRow? row)
        {
            // LineId is skipped. For example, values Name "l1", Material "Cu" and Amper "800" give
            // the title "L1" and the subtitle "Cu   800", following the order in which Values
            // enumerates. Empty values among the next two are dropped rather than replaced.
            var entries = row?.Values.Where(kv => !string.Equals(kv.Key, "LineId", StringComparison.OrdinalIgnoreCase)).ToList()
                ?? new List<KeyValuePair<string, string>>();
            reviewTitle.Text = entries.Count > 0 ? entries[0].Value?.ToUpperInvariant() : string.Empty;
            reviewSubtitle.Text = string.Join("   ", entries.Skip(1).Take(2).Select(c => c.Value).Where(v => !string.IsNullOrEmpty(v)));
        }

        private void ClearPreview()
        {
            previewImage.Source = null;
            previewPlaceholder.Visibility = Visibility.Visible;
            reviewTitle.Text = string.Empty;
            reviewSubtitle.Text = string.Empty;
        }

        private void ReplaceProductRows(List<BusbarQuantityRow>? rows)
        {
            _replacingRows = true;
            try
            {
                // The selection reset and row swap run under _replacingRows, so the Revit
                // selection is not cleared as a side effect.
                productsGrid.SelectedItem = null;
                _searchExpandedRows.Clear();
                // A copy of the incoming list is kept as the unsorted base that every later
                // re-sort starts from.
                _productRowsUnsorted = rows?.ToList() ?? new List<BusbarQuantityRow>();
                _productRows.ReplaceAll(FlattenProductRows(_productRowsUnsorted));
            }
            finally
            {
                _replacingRows = false;
            }
            UpdateSortIndicators();
            ClearPreview();
            ClearProperties();
            UpdateEmptyStates();
            // The current search query is re-applied to the new rows; a null list has nothing to
            // filter.
            if (rows != null) ApplySearchFilter();
        }

        private T MeasureStage<T>(Autodesk.Revit.DB.Document doc, string stage, Func<T> action)
        {
            // The stage name is set first, so a failure inside the action is reported under this
            // stage.
            _operationStage = stage;
            var stopwatch = Stopwatch.StartNew();
            var success = false;
            int? count = null;
            try
            {
                var result = action();
                // Collections report their Count. For example, a journal line reads "Group
                // products; ms=42; success=True; count=17"; a failure logs success=False and no
                // count.
                count = (result as System.Collections.ICollection)?.Count;
                success = true;
                return result;
            }
            finally
            {
                WriteBomJournal(doc, stage + "; ms=" + stopwatch.ElapsedMilliseconds + "; success=" + success + (count.HasValue ? "; count=" + count.Value : ""));
            }
        }

        private static void WriteBomJournal(Document doc, string message)
        {
            try
            {
                // Journal writes are best effort; any exception is swallowed.
                doc.Application.WriteJournalComment("VELVEREN BOM: " + message, false);
            }
            catch
            {
                // Diagnostics must not change BOM behaviour.
            }
        }

        private void ReportOperationError(Exception ex)
        {
            // A closed window shows no dialogs. A window hidden for a pick is shown again so the
            // error is not lost.
            if (_closed) return;
            HideLoading();
            if (!IsVisible) Show();
            VELVERENDialog.ShowError(_operationStage + " failed:\n\n" + ex.Message, "Busbar Quantity List");
        }

        /// <summary>Runs work that needs the Revit API (selection, values, etc.) in the External Event handler.</summary>
        private void RaiseRevitOperation(Action<UIApplication> op)
        {
            if (_closed) return;
            // If the overlay is up, its text becomes the stage name for this operation; otherwise
            // a generic name is used.
            var initialStage = loadingOverlay.Visibility == Visibility.Visible
                ? loadingText.Text
                : "BOM operation";
            try
            {
                // Always marshal through the external event queue.
                BusbarQuantityEventHandler.Instance.Enqueue(app =>
                {
                    // _closed is checked again when the queued callback runs, because the window
                    // may have closed after queuing.
                    if (_closed) return;
                    _operationStage = initialStage;
                    var operationTimer = Stopwatch.StartNew();
                    try
                    {
                        // The operation runs only while the original document is valid and is
                        // still the active one; otherwise the thrown message tells the user to
                        // return to it.
                        if (!_sourceDocument.IsValidObject
                            || app.ActiveUIDocument == null
                            || !app.ActiveUIDocument.Document.Equals(_sourceDocument))
                        {
                            throw new System.InvalidOperationException(
                                "Return to the project where this BOM list was opened, or close and reopen the list in the current project.");
                        }
                        op(app);
                    }
                    catch (Exception ex)
                    {
                        // The full exception goes to the journal, while the user sees only its
                        // message with the stage name.
                        WriteBomJournal(_sourceDocument, _operationStage + " FAILED: " + ex);
                        Dispatcher.Invoke(() => ReportOperationError(ex));
                    }
                    finally
                    {
                        WriteBomJournal(_sourceDocument, "Operation finished; ms=" + operationTimer.ElapsedMilliseconds);
                        // The overlay is hidden after every operation, successful or not, so a
                        // step that forgets to hide it cannot leave the window blocked.
                        if (!_closed) Dispatcher.Invoke(HideLoading);
                    }
                });
            }
            catch (Exception ex)
            {
                // A failure to queue the callback is reported directly, on the calling thread.
                ReportOperationError(ex);
            }
        }
    }
}
