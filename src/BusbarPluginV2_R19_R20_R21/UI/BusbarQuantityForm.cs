/*
 * Drives a Revit window that lists busbar elements as grouped product rows and as per-line route
 * rows. It also lets the user edit element parameters, export either list to CSV and turn the list
 * into a Revit schedule. Model work always goes through RaiseRevitOperation, which queues a
 * delegate for the Revit API context. That delegate marshals its results back with
 * Dispatcher.Invoke, and they are published through ReplaceProductRows / ReplaceRouteRows into
 * collections bound once to the grids. Product display order comes from _productRowsUnsorted,
 * flattened by the sort levels and each group's IsExpanded flag. The search filter, column picker,
 * template layout and schedule request all read the same _columnKeys map from grid column to row
 * value key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class BusbarQuantityForm : Window
    {
        /// <summary>
        /// Parallel to RouteHeaders: index i of each array names the same column, so both must keep
        /// the same length and order. The keys bind to row Values and feed the route CSV export.
        /// </summary>
        private static readonly string[] RouteKeys =
            { "LineName", "MainProductGroup", "Material", "Amper", "BusbarCode", "Conductor", "IPDegree", "RalCode", "TotalLength" };
        /// <summary>
        /// Display headings for the route grid and the first line of the route CSV, in the same
        /// order as RouteKeys.
        /// </summary>
        private static readonly string[] RouteHeaders =
            { "Line Name", "Main Product Group", "Material", "Amper", "Busbar Code", "Conductor", "IP Degree", "RAL Color", "Total Length (m)" };

        /// <summary>
        /// Colours for the Review/Properties tab pair; the active tab gets the red border and text,
        /// the inactive one a dark text colour with a transparent border.
        /// </summary>
        private static readonly SolidColorBrush TabActiveBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(218, 41, 28));   // #DA291C
        private static readonly SolidColorBrush TabInactiveBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 47, 48));   // #2B2F30

        /// <summary>
        /// First entry of the schedule-columns combo; its null Id is how UpdateScheduleHint and the
        /// schedule request tell "use this list's columns" apart from a real template.
        /// </summary>
        private static readonly BomScheduleTemplateOption ListColumnsOption = new BomScheduleTemplateOption { Id = null, Label = "Same as this list" };

        /// <summary>
        /// The project the window was opened on; RaiseRevitOperation refuses to run any queued
        /// operation once the active document differs from it or it is no longer valid.
        /// </summary>
        private readonly Document _sourceDocument;

        // Rows live in collections bound once to the grids: refreshes clear and re-fill them
        // without re-assigning ItemsSource.
        private readonly BatchCollection<BusbarQuantityRow> _productRows = new BatchCollection<BusbarQuantityRow>();
        /// <summary>
        /// Property entries of the first element of the selected product row; each entry is
        /// subscribed to OnPropertyValueChanged while it sits here.
        /// </summary>
        private readonly ObservableCollection<BusbarPropertyEntry> _propertyRows = new ObservableCollection<BusbarPropertyEntry>();
        /// <summary>
        /// Route rows are built lazily; _routesDirty marks that the loaded elements changed and
        /// EnsureRouteRows must rebuild them before the route tab is useful.
        /// </summary>
        private readonly BatchCollection<BusbarQuantityRow> _routeRows = new BatchCollection<BusbarQuantityRow>();
        /// <summary>
        /// Set when loaded elements exist but route rows were not built; cleared by
        /// ReplaceRouteRows, so callers that pass null rows must set it again afterwards.
        /// </summary>
        private bool _routesDirty;
        /// <summary>
        /// Set once the window closes; queued operations and error reporting check it so nothing
        /// touches a closed window.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// True while rows are swapped in bulk, so the grids' SelectionChanged handlers skip the
        /// Revit selection and preview round-trip.
        /// </summary>
        private bool _replacingRows;
        /// <summary>
        /// True while LoadProperties fills the property list, so entries raising ValueChanged
        /// during setup are not written back to the model.
        /// </summary>
        private bool _suppressPropertyWriteBack;

        /// <summary>Which list the user last loaded; a refresh reloads the same list.</summary>
        private enum LastMode { None, SingleLine, AllLines }
        /// <summary>
        /// None makes Refresh do nothing; SingleLine re-walks the remembered seeds; AllLines
        /// recollects the whole document.
        /// </summary>
        private LastMode _lastMode = LastMode.None;
        /// <summary>
        /// UniqueIds of every element currently behind the lists; rebuilds of routes, templates and
        /// refreshes start from this list.
        /// </summary>
        private List<string> _loadedElementUids = new List<string>();
        /// <summary>
        /// One seed element UniqueId per picked line; Refresh re-walks each seed to pick up edits
        /// made to its line since.
        /// </summary>
        private readonly List<string> _singleLineSeedUids = new List<string>();
        /// <summary>
        /// True while the route tab is shown; load operations build route rows eagerly only in that
        /// case.
        /// </summary>
        private bool _showRoutes;

        // Names the stage currently running, for error messages and the journal.
        private string _operationStage = "BOM operation";

        // ---------------------------------------------------------------- "add column" picker
        // The user can append more parameter columns to the product list on top of the
        // configured ones. Each extra column is filled for every displayed row and stays
        // empty where a parameter has no value.
        private readonly List<string> _extraColumnNames = new List<string>();              // added, in display order: parameter name
        /// <summary>
        /// Case-insensitive keys, so "Length" and "length" count as the same extra column.
        /// </summary>
        private readonly Dictionary<string, string> _extraColumnLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // parameter name -> column header
        private readonly Dictionary<string, DataGridColumn> _extraColumnGridColumns = new Dictionary<string, DataGridColumn>(StringComparer.OrdinalIgnoreCase); // parameter name -> DataGrid column
        // Browse list = shared parameters found across the loaded elements that are not
        // already behind a column; "current columns" = the extra columns already added.
        private readonly ObservableCollection<ColumnPickerItem> _columnPickerItems = new ObservableCollection<ColumnPickerItem>();
        /// <summary>
        /// Items shown in the popup's "current columns" section, each with a remove action.
        /// </summary>
        private readonly ObservableCollection<ExtraColumnListItem> _currentExtraColumnItems = new ObservableCollection<ExtraColumnListItem>();
        /// <summary>
        /// Shared parameter names read from the loaded elements when the popup opened, minus the
        /// configured list parameters.
        /// </summary>
        private List<string> _columnPickerCandidateNames = new List<string>();
        /// <summary>
        /// Parameter chosen in the browse panel, held until the configure panel's Add button uses
        /// it.
        /// </summary>
        private string _columnPickerPendingParameterName;

        // Grid column -> row value key, for sorting, export and schedules.
        private readonly Dictionary<DataGridColumn, string> _columnKeys = new Dictionary<DataGridColumn, string>();

        // ---------------------------------------------------------------- "search" field
        // Filters the shown rows (route or product). While a search string is active, a
        // collapsed product group whose children match is expanded so the matching child
        // stays visible; those groups are collapsed again on the next filter pass.
        private readonly HashSet<BusbarQuantityRow> _searchExpandedRows = new HashSet<BusbarQuantityRow>();

        // ---------------------------------------------------------------- "sort" header icon
        // Multi-level sort for the product list (click a column header to sort by that column;
        // Shift+click adds another level that only breaks ties of the previous levels).
        // Top-level rows and each group's children are sorted separately, so expansions are kept.
        private readonly List<SortLevel> _productSortLevels = new List<SortLevel>();
        /// <summary>
        /// Top-level rows in the order the collector returned them; every re-sort and flatten
        /// starts from this list rather than from the grid's current order.
        /// </summary>
        private List<BusbarQuantityRow> _productRowsUnsorted = new List<BusbarQuantityRow>();
        /// <summary>
        /// Working copy edited in the sort popup; only ApplySort_Click copies it into
        /// _productSortLevels.
        /// </summary>
        private List<SortLevelItem> _sortLevelItems = new List<SortLevelItem>();

        // ---------------------------------------------------------------- schedule template
        private BomScheduleTemplateOption _activeTemplate;
        /// <summary>
        /// Resolved columns of the active template in template order; null when the configured
        /// default layout is used.
        /// </summary>
        private List<TemplateColumn> _templateColumns;
        /// <summary>
        /// Configured column names the active template keeps; null means no template, and the
        /// collector and grouping then include every configured column.
        /// </summary>
        private HashSet<string> _templateConfigColumns;

        /// <summary>
        /// Captures the active document at construction, before any model operation is queued, so
        /// later operations can be pinned to it.
        /// </summary>
        public BusbarQuantityForm(UIApplication uiApp)
        {
            _sourceDocument = uiApp.ActiveUIDocument.Document;
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += (_, __) => _closed = true;
        }

        /// <summary>
        /// Grid setup runs on Loaded, after the XAML resources used by FindResource are reachable.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BuildProductColumns();
            productsGrid.ItemsSource = _productRows;
            routesGrid.ItemsSource = _routeRows;

            // Route columns are rebuilt from RouteKeys/RouteHeaders each time, so the grid always
            // shows exactly those nine columns in that order.
            routesGrid.Columns.Clear();
            for (int i = 0; i < RouteKeys.Length; i++)
            {
                // The RAL colour column uses a cell template from resources; SortMemberPath keeps
                // it sortable by the raw Values entry even though the cell is not a text binding.
                if (RouteKeys[i] == "RalCode")
                {
                    routesGrid.Columns.Add(new DataGridTemplateColumn
                    {
                        Header = RouteHeaders[i],
                        CellTemplate = (DataTemplate)FindResource("RouteRalCellTemplate"),
                        SortMemberPath = "Values[RalCode]",
                        MinWidth = 120,
                        Width = DataGridLength.Auto
                    });
                }
                else
                {
                    routesGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = RouteHeaders[i],
                        Binding = new System.Windows.Data.Binding("Values[" + RouteKeys[i] + "]"),
                        MinWidth = 90,
                        Width = DataGridLength.Auto,
                        ElementStyle = (Style)FindResource("VELVERENCellTextStyle")
                    });
                }
            }

            // Run once with the empty property list so the properties panel starts bound to an
            // empty group list.
            RebuildPropertyGroups();
            // Subscribed after binding; only the product collection drives empty states this way,
            // while route changes call UpdateEmptyStates from ReplaceRouteRows.
            _productRows.CollectionChanged += OnGridCollectionChanged;
            searchTxt.TextChanged += (_, __) => UpdateSearchPlaceholder();
            UpdateEmptyStates();
            UpdateSearchPlaceholder();
            ActivateReviewTab();
        }

        private void OnGridCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateEmptyStates();
        }

        /// <summary>
        /// Recomputes every empty-state and button state from the current row counts and tab;
        /// called after any change to either collection or the tab.
        /// </summary>
        private void UpdateEmptyStates()
        {
            var hasProducts = _productRows.Count > 0;
            productsEmpty.Visibility = hasProducts ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            routesEmpty.Visibility = _routeRows.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The details card only makes sense on the product tab with rows loaded.
            productDetailsCard.Visibility = hasProducts && !_showRoutes ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Export follows the visible tab: on the route tab it needs route rows, otherwise
            // product rows.
            exportBtn.IsEnabled = _showRoutes ? _routeRows.Count > 0 : hasProducts;
            createScheduleBtn.IsEnabled = hasProducts;
            clearListBtn.Visibility = hasProducts ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the "Search …" hint only while the search box is empty.
        /// </summary>
        private void UpdateSearchPlaceholder()
        {
            searchPlaceholder.Visibility = string.IsNullOrEmpty(searchTxt.Text)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Switches the side panel to the preview/review view and restyles the two tab headers to
        /// match.
        /// </summary>
        private void ActivateReviewTab()
        {
            reviewTabBtn.BorderBrush = TabActiveBrush;
            reviewTabText.Foreground = TabActiveBrush;
            propertiesTabBtn.BorderBrush = Brushes.Transparent;
            propertiesTabText.Foreground = TabInactiveBrush;
            reviewPanel.Visibility = System.Windows.Visibility.Visible;
            propertiesPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Mirror of ActivateReviewTab for the properties panel.
        /// </summary>
        private void ActivatePropertiesTab()
        {
            propertiesTabBtn.BorderBrush = TabActiveBrush;
            propertiesTabText.Foreground = TabActiveBrush;
            reviewTabBtn.BorderBrush = Brushes.Transparent;
            reviewTabText.Foreground = TabInactiveBrush;
            reviewPanel.Visibility = System.Windows.Visibility.Collapsed;
            propertiesPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void ReviewTabBtn_Click(object sender, RoutedEventArgs e) => ActivateReviewTab();
        private void PropertiesTabBtn_Click(object sender, RoutedEventArgs e) => ActivatePropertiesTab();

        /// <summary>
        /// Both main-tab buttons route through SetMainTab so panel visibility, header buttons and
        /// search hint stay in step.
        /// </summary>
        private void QuantityTab_Click(object sender, RoutedEventArgs e)
        {
            SetMainTab(routes: false);
        }

        private void RouteTab_Click(object sender, RoutedEventArgs e)
        {
            SetMainTab(routes: true);
        }

        /// <summary>
        /// Switches between the product list and the route list; the column, template, sort and
        /// schedule header buttons only apply to products and are hidden on the route tab.
        /// </summary>
        private void SetMainTab(bool routes)
        {
            _showRoutes = routes;
            quantityPanel.Visibility = routes ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            routePanel.Visibility = routes ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            addColumnHeaderBtn.Visibility = routes ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            templateHeaderBtn.Visibility = addColumnHeaderBtn.Visibility;
            sortHeaderBtn.Visibility = addColumnHeaderBtn.Visibility;
            createScheduleBtn.Visibility = addColumnHeaderBtn.Visibility;
            // Popups anchored to product-only buttons are closed so none stays open over the route
            // list.
            columnPickerPopup.IsOpen = false;
            sortPopup.IsOpen = false;
            schedulePopup.IsOpen = false;

            quantityTabBtn.Foreground = routes ? Brushes.Gray : Brushes.Red;
            quantityTabBtn.BorderBrush = routes ? Brushes.Gray : Brushes.Red;
            routeTabBtn.Foreground = routes ? Brushes.Red : Brushes.Gray;
            routeTabBtn.BorderBrush = routes ? Brushes.Red : Brushes.Gray;
            searchPlaceholder.Text = routes ? "Search routes" : "Search products";
            UpdateEmptyStates();

            // Route rows are only calculated when the route tab is opened and the data is stale.
            if (routes)
                EnsureRouteRows();
        }

        /// <summary>Swaps route rows inside a silent window and republishes once.</summary>
        private void ReplaceRouteRows(List<BusbarQuantityRow> rows)
        {
            // Clearing the selection inside the silent window keeps RoutesGrid_SelectionChanged
            // from selecting elements in Revit while rows are swapped.
            _replacingRows = true;
            try
            {
                routesGrid.SelectedItem = null;
                _routeRows.ReplaceAll(rows);
            }
            finally { _replacingRows = false; }
            // Any replacement, including a null one, counts as up to date here; callers that want
            // a later rebuild set the flag again after this call.
            _routesDirty = false;
            UpdateEmptyStates();
        }

        /// <summary>
        /// Rebuilds route rows from the loaded elements when they are stale; does nothing when
        /// routes are current or nothing is loaded.
        /// </summary>
        private void EnsureRouteRows()
        {
            // The UID list is copied before queuing so the Revit-side delegate works on a fixed
            // snapshot.
            if (!_routesDirty || _loadedElementUids.Count == 0) return;
            var uids = _loadedElementUids.ToList();
            ShowLoading("Calculating route properties…");

            // Elements deleted since loading are skipped by the null filter before the collector
            // builds the route rows.
            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(doc);
                var routes = MeasureStage(doc, "Route properties",
                    () => collector.BuildRouteRows(uids.Select(uid => doc.GetElement(uid)).Where(el => el != null)));

                Dispatcher.Invoke(() =>
                {
                    ReplaceRouteRows(routes);
                });
            });
        }

        /// <summary>Publishes rows from a completed Revit operation; route rows left null are built when the route tab is shown.</summary>
        private void PublishLoadedRows(List<string> elementUids, List<BusbarQuantityRow> products, List<BusbarQuantityRow> routes)
        {
            // Order matters: ReplaceRouteRows resets _routesDirty, so the flag is recomputed only
            // after both replacements.
            _loadedElementUids = elementUids;
            ReplaceProductRows(products);
            ReplaceRouteRows(routes);
            // Example: 120 UIDs with routes null leaves routes dirty; an empty UID list never
            // marks them dirty.
            _routesDirty = routes == null && elementUids.Count > 0;
        }

        // ================================================================ product list

        /// <summary>
        /// Rebuilds the product-list columns from the configured list parameters. Only columns
        /// with Status = 1 are built; the Visible flag decides whether a built column starts hidden.
        /// </summary>
        private void BuildProductColumns()
        {
            // Clearing both the grid columns and _columnKeys together drops any extra columns as
            // well; ApplyTemplateColumnLayout clears its extra-column bookkeeping right after for
            // that reason.
            productsGrid.Columns.Clear();
            _columnKeys.Clear();

            // Expander cell: padding removed so the toggle anchors to the cell's left.
            var expanderCellStyle = new Style(typeof(DataGridCell), productsGrid.CellStyle);
            // The style derives from the grid's own CellStyle, so only the padding differs from
            // the other cells.
            expanderCellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            productsGrid.Columns.Add(new DataGridTemplateColumn
            {
                CellTemplate = (DataTemplate)FindResource("ProductExpanderCellTemplate"),
                CellStyle = expanderCellStyle,
                Width = new DataGridLength(34),
                CanUserResize = false,
                CanUserSort = false,
                CanUserReorder = false
            });
            // Freezing one column keeps the expander visible during horizontal scrolling.
            productsGrid.FrozenColumnCount = 1;

            // Columns appear in ColumnIndex order; a header falls back to ColumnName when
            // ColumnText is empty.
            var builtColumns = PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1)
                .OrderBy(p => p.ColumnIndex);
            // Each built column is keyed by ColumnName in _columnKeys; sorting, export, schedules
            // and templates find it by that key.
            foreach (var cfg in builtColumns.ToList())
            {
                var binding = new System.Windows.Data.Binding("Values[" + cfg.ColumnName + "]");
                var column = new DataGridTextColumn
                {
                    Header = string.IsNullOrEmpty(cfg.ColumnText) ? cfg.ColumnName : cfg.ColumnText,
                    Binding = binding,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                    MinWidth = 90,
                    Visibility = cfg.Visible == 1 ? Visibility.Visible : Visibility.Collapsed,
                    ElementStyle = Resources["VELVERENCellTextStyle"] as Style ?? FindResource("VELVERENCellTextStyle") as Style
                };
                productsGrid.Columns.Add(column);
                // Hidden columns are keyed too, so a template can later make them visible by key.
                _columnKeys[column] = cfg.ColumnName;
            }
        }

        // ================================================================ parameter column picker

        // Clicking the "+" (Add Column) header opens a two-panel popup anchored to it:
        //   1. a browse list of the shared parameters found on the loaded elements that aren't
        //      already behind a column; click one to open
        //   2. "Configure column parameter" — name it and pick where it lands; Add appends it
        // plus a "current columns" list of the already-added extra columns, each with a remove icon.
        private void ColumnPickerHeader_Click(object sender, MouseButtonEventArgs e)
        {
            // Parameters are read from the loaded elements, so without rows there is nothing to
            // offer.
            if (_productRows.Count == 0)
            {
                VELVERENDialog.ShowInfo("Add some lines to the list first — columns are built from the shared parameters found on the loaded elements.", "Add Column");
                return;
            }

            var target = (FrameworkElement)sender;
            // One representative element per displayed row.
            var uids = _productRows.Select(r => r.SourceElementIds.FirstOrDefault()).Where(u => u != null).ToList();
            ShowLoading("Reading available parameters…");

            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(doc);
                var sourceElements = uids.Select(uid => doc.GetElement(uid)).Where(el => el != null).ToList();

                var allShared = collector.GetAvailableSharedParameterNames(sourceElements);
                var alreadyColumnedOrWanted = PluginDataStore.ProductListFormParameters
                    .Where(c => c.Status == 1 && !string.IsNullOrEmpty(c.ParameterName))
                    .Select(c => c.ParameterName);
                var candidates = allShared
                    .Except(alreadyColumnedOrWanted, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    _columnPickerCandidateNames = candidates;
                    RebuildCurrentExtraColumnsList();
                    RefreshColumnPickerBrowseList();
                    ShowColumnPickerBrowsePanel();

                    columnPickerPopup.PlacementTarget = target;
                    columnPickerPopup.Placement = PlacementMode.Bottom;
                    columnPickerPopup.IsOpen = true;
                });
            });
        }

        /// <summary>Refreshes the "current columns" submenu from the added extra columns.</summary>
        private void RebuildCurrentExtraColumnsList()
        {
            // Labels fall back to the parameter name when no custom label was stored.
            _currentExtraColumnItems.Clear();
            foreach (var name in _extraColumnNames)
            {
                string label;
                _currentExtraColumnItems.Add(new ExtraColumnListItem
                {
                    ParameterName = name,
                    Label = _extraColumnLabels.TryGetValue(name, out label) ? label : name
                });
            }
            columnPickerCurrentList.ItemsSource = _currentExtraColumnItems;
            // The section is hidden entirely when no extra column has been added.
            columnPickerCurrentSection.Visibility = _extraColumnNames.Count > 0
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Lists candidates not yet added as extra columns; the comparison is case-insensitive,
        /// matching how AddExtraColumn rejects duplicates.
        /// </summary>
        private void RefreshColumnPickerBrowseList()
        {
            var source = _columnPickerCandidateNames.Where(n => !_extraColumnNames.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
            _columnPickerItems.Clear();
            foreach (var name in source)
                _columnPickerItems.Add(new ColumnPickerItem { ParameterName = name });

            columnPickerList.ItemsSource = _columnPickerItems;
            // The empty hint shows when every candidate is already a column or none was found.
            columnPickerEmptyHint.Visibility = source.Count == 0
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            // Reapplied so the current search text keeps filtering the refilled list.
            ApplyColumnPickerSearchFilter();
        }

        /// <summary>
        /// The popup shows one panel at a time: browse the candidates, or configure one chosen
        /// parameter.
        /// </summary>
        private void ShowColumnPickerBrowsePanel()
        {
            columnPickerBrowsePanel.Visibility = System.Windows.Visibility.Visible;
            columnPickerConfigPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void ShowColumnPickerConfigPanel()
        {
            columnPickerBrowsePanel.Visibility = System.Windows.Visibility.Collapsed;
            columnPickerConfigPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Keeps the hint in step with the text and refilters on every keystroke.
        /// </summary>
        private void ColumnPickerSearchTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            columnPickerSearchPlaceholder.Visibility = string.IsNullOrEmpty(columnPickerSearchTxt.Text)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            ApplyColumnPickerSearchFilter();
        }

        /// <summary>
        /// Filters the browse list through its default collection view with a case-insensitive
        /// substring match; an empty or blank query removes the filter.
        /// </summary>
        private void ApplyColumnPickerSearchFilter()
        {
            var q = columnPickerSearchTxt.Text?.Trim() ?? string.Empty;
            var view = CollectionViewSource.GetDefaultView(_columnPickerItems);
            if (view == null) return;
            view.Filter = string.IsNullOrEmpty(q)
                ? (Predicate<object>)null
                : o => ((ColumnPickerItem)o).ParameterName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The clicked item's DataContext is the ColumnPickerItem; its name becomes the pending
        /// parameter and the default label.
        /// </summary>
        private void ColumnPickerItem_Click(object sender, MouseButtonEventArgs e)
        {
            var parameterName = (sender as FrameworkElement)?.DataContext as ColumnPickerItem;
            if (parameterName == null) return;

            _columnPickerPendingParameterName = parameterName.ParameterName;
            columnPickerConfigTitle.Text = "ADD COLUMN — " + parameterName.ParameterName;
            columnPickerNameTxt.Text = parameterName.ParameterName;

            // The position list is rebuilt each time: "First column", then every grid column with
            // a string header in Columns collection order; the header-less expander column is not
            // listed.
            columnPickerPositionCombo.Items.Clear();
            columnPickerPositionCombo.Items.Add("⟨ First column ⟩");
            foreach (var column in productsGrid.Columns)
            {
                var title = column.Header as string;
                if (!string.IsNullOrEmpty(title))
                    columnPickerPositionCombo.Items.Add(title);
            }
            // Defaults to the last entry, placing the new column after the last titled column.
            columnPickerPositionCombo.SelectedIndex = columnPickerPositionCombo.Items.Count - 1;

            ShowColumnPickerConfigPanel();
        }

        private void ColumnPickerBack_Click(object sender, RoutedEventArgs e) => ShowColumnPickerBrowsePanel();

        /// <summary>
        /// An empty or blank label falls back to the parameter name.
        /// </summary>
        private void ColumnPickerAdd_Click(object sender, RoutedEventArgs e)
        {
            var parameterName = _columnPickerPendingParameterName;
            if (string.IsNullOrEmpty(parameterName)) return;

            var label = columnPickerNameTxt.Text?.Trim();
            if (string.IsNullOrEmpty(label)) label = parameterName;

            // Example: SelectedIndex 0 ("First column") gives insertIndex 1, right after the
            // expander; SelectedIndex 3 gives 4. With nothing selected (-1) the column is appended
            // at the end.
            var positionOption = columnPickerPositionCombo.SelectedIndex;
            var insertIndex = positionOption >= 0
                ? positionOption + 1
                : productsGrid.Columns.Count;   // +1 keeps grid index 0 for the expander button

            AddExtraColumn(parameterName, label, insertIndex);
            RebuildCurrentExtraColumnsList();
            RefreshColumnPickerBrowseList();
            ShowColumnPickerBrowsePanel();
        }

        /// <summary>
        /// Removing a column also refreshes both popup lists, so the parameter reappears in the
        /// browse list.
        /// </summary>
        private void RemoveExtraColumnEntry_Click(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as ExtraColumnListItem;
            if (item == null) return;
            RemoveExtraColumn(item.ParameterName);
            RebuildCurrentExtraColumnsList();
            RefreshColumnPickerBrowseList();
        }

        /// <summary>
        /// Adds a bound text column for a parameter and registers it in all three extra-column maps
        /// and _columnKeys. populate=false lets template layout defer filling values to the
        /// following row rebuild.
        /// </summary>
        private void AddExtraColumn(string parameterName, string label, int insertIndex, bool populate = true)
        {
            // A parameter already added (ignoring case) is left alone, so repeated adds are
            // harmless.
            if (_extraColumnNames.Contains(parameterName, StringComparer.OrdinalIgnoreCase)) return;

            _extraColumnNames.Add(parameterName);
            _extraColumnLabels[parameterName] = label;

            var column = new DataGridTextColumn
            {
                Header = label,
                Binding = new System.Windows.Data.Binding("Values[" + parameterName + "]"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                MinWidth = 90,
                ElementStyle = Resources["VELVERENCellTextStyle"] as Style ?? FindResource("VELVERENCellTextStyle") as Style
            };
            // 0 is reserved for the expander button column — never displace it.
            productsGrid.Columns.Insert(Math.Max(1, Math.Min(insertIndex, productsGrid.Columns.Count)), column);
            // Example of the clamp: with 8 columns, insertIndex 50 becomes 8 (appended) and
            // insertIndex 0 becomes 1.
            _extraColumnGridColumns[parameterName] = column;
            _columnKeys[column] = parameterName;

            if (populate) PopulateExtraColumnValues(parameterName);
        }

        /// <summary>
        /// Undoes AddExtraColumn; any sort level on that parameter is dropped and the list
        /// re-sorted so no level points at a missing column.
        /// </summary>
        private void RemoveExtraColumn(string parameterName)
        {
            _extraColumnNames.RemoveAll(n => string.Equals(n, parameterName, StringComparison.OrdinalIgnoreCase));
            _extraColumnLabels.Remove(parameterName);
            DataGridColumn column;
            if (_extraColumnGridColumns.TryGetValue(parameterName, out column))
            {
                productsGrid.Columns.Remove(column);
                _extraColumnGridColumns.Remove(parameterName);
                _columnKeys.Remove(column);
            }
            // RemoveAll returns the number removed, so the re-sort runs only when a level actually
            // used this column.
            if (_productSortLevels.RemoveAll(l => string.Equals(l.Key, parameterName, StringComparison.OrdinalIgnoreCase)) > 0)
                ApplyProductSort();
        }

        /// <summary>Queries the added parameter value for every displayed row's first element and fills the new column. Rows are never repositioned — blanks stay blank.</summary>
        private void PopulateExtraColumnValues(string parameterName)
        {
            // With nothing loaded there is nothing to fill, and no Revit operation is queued.
            if (_productRows.Count == 0) return;

            // Covers every top-level row and all its children, including children of collapsed
            // groups. The rows list and the uids list share indexes, so values[i] belongs to
            // rows[i].
            var rows = TopLevelProductRows().SelectMany(r => new[] { r }.Concat(r.Children)).ToList();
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
                    values.Add(el != null ? collector.FormatParameterValue(el, parameterName) : string.Empty);
                }

                Dispatcher.Invoke(() =>
                {
                    // The bounds check on both lists tolerates a shorter value list; rows whose
                    // first element was missing get an empty string.
                    for (int i = 0; i < rows.Count && i < values.Count; i++)
                        rows[i].Values[parameterName] = values[i];

                    // For per-element parameters a group shows a value only when all its
                    // elements agree; otherwise it stays blank.
                    if (BusbarQuantityCollector.IsPerElementParameter(parameterName))
                    {
                        // Example: children "A" and "a" collapse to one distinct value
                        // (case-insensitive), so the group shows "A". Children "A" and "B" leave
                        // it blank; Take(2) stops once a second distinct value appears.
                        foreach (var group in rows.Where(r => r.HasChildren))
                        {
                            var distinct = group.Children
                                .Select(c => c.Get(parameterName))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Take(2).ToList();
                            // The group keeps the first distinct value found when all children
                            // agree.
                            group.Values[parameterName] = distinct.Count == 1 ? distinct[0] : string.Empty;
                        }
                    }

                    HideLoading();
                    productsGrid.Items.Refresh();
                });
            });
        }

        // ================================================================ add line picker

        private void AddMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu under it on a left click, not only on a right click.
            var btn = (Button)sender;
            var menu = btn.ContextMenu;
            if (menu == null) return;
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// The window is hidden so the user can click in the model; it is shown again in the UI
        /// callback whether the pick succeeded, failed or was cancelled.
        /// </summary>
        private void AddSingleLineBtn_Click(object sender, RoutedEventArgs e)
        {
            // Hide the window while the user picks in the model.
            Hide();
            // Snapshots are taken on the UI thread before queuing, so the Revit-side work does not
            // read form state that may change meanwhile.
            var extraColumnsSnapshot = _extraColumnNames.ToList();
            var includedColumnsSnapshot = _templateConfigColumns?.ToList();
            var existingUidsSnapshot = _loadedElementUids.ToList();

            RaiseRevitOperation(app =>
            {
                // PickObject throws OperationCanceledException when the user presses Esc; that
                // leaves seed null and is treated as a quiet cancel.
                Element seed = null;
                string error = null;
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    var refs = uidoc.Selection.PickObject(ObjectType.Element, "Pick a busbar element — the whole connected line will be added.");
                    if (refs != null) seed = uidoc.Document.GetElement(refs);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* nothing picked */ }
                catch (Exception ex) { error = ex.Message; }

                // Both stay null when nothing was picked; the UI callback returns before
                // publishing in that case.
                List<BusbarQuantityRow> products = null;
                List<BusbarQuantityRow> routes = null;
                var elementUids = new List<string>();
                var lineUids = new HashSet<string>();
                var docForUI = app.ActiveUIDocument.Document;

                // Merges the new line into what is already listed, so successive picks accumulate
                // lines.
                if (seed != null)
                {
                    Dispatcher.Invoke(() => ShowLoading("Collecting line elements…"));
                    var collector = new BusbarQuantityCollector(docForUI);
                    var lineElements = MeasureStage(docForUI, "Collect single line", () => collector.GetLineElements(seed));
                    lineUids = new HashSet<string>(lineElements.Select(el => el.UniqueId));
                    // Existing elements that belong to the picked line are taken from lineElements
                    // instead. Grouping by UniqueId then drops any remaining duplicates, keeping
                    // the first occurrence. Example: existing [a,b] plus a line of [b,c] gives
                    // [a,b,c].
                    var mergedElements = existingUidsSnapshot.Where(uid => !lineUids.Contains(uid)).Select(uid => docForUI.GetElement(uid)).Where(el => el != null)
                        .Concat(lineElements)
                        .GroupBy(el => el.UniqueId)
                        .Select(g => g.First())
                        .ToList();
                    elementUids = mergedElements.Select(el => el.UniqueId).ToList();
                    products = MeasureStage(docForUI, "Group products", () => collector.BuildProductRows(mergedElements, extraColumnsSnapshot, includedColumnsSnapshot));
                    // Routes are built now only when the route tab is visible; otherwise
                    // PublishLoadedRows marks them dirty.
                    if (_showRoutes)
                        routes = MeasureStage(docForUI, "Route properties", () => collector.BuildRouteRows(mergedElements));
                }

                Dispatcher.Invoke(() =>
                {
                    Show();
                    Activate();
                    HideLoading();
                    if (error != null)
                    {
                        VELVERENDialog.ShowError("Pick failed:\n" + error, "Busbar Quantity List");
                        return;
                    }
                    if (seed == null) return; // user cancelled the pick

                    // A list built from all lines stays in AllLines mode, since Refresh then
                    // recollects everything anyway.
                    if (_lastMode != LastMode.AllLines)
                    {
                        _lastMode = LastMode.SingleLine;
                        // Seeds lying on the newly picked line are replaced by the new seed, so
                        // picking the same line twice keeps a single seed.
                        _singleLineSeedUids.RemoveAll(uid => lineUids.Contains(uid));
                        _singleLineSeedUids.Add(seed.UniqueId);
                    }
                    PublishLoadedRows(elementUids, products, routes);
                });
            });
        }

        /// <summary>
        /// Replaces the list with every busbar element in the document and switches Refresh to the
        /// all-lines mode.
        /// </summary>
        private void AddAllLinesBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowLoading("Collecting every busbar element in the document…");
            var extraColumnsSnapshot = _extraColumnNames.ToList();
            var includedColumnsSnapshot = _templateConfigColumns?.ToList();

            RaiseRevitOperation(app =>
            {
                var docForUI = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(docForUI);
                var all = MeasureStage(docForUI, "Collect all lines", collector.GetAllBusbarElements);
                var elementUids = all.Select(el => el.UniqueId).ToList();
                var products = MeasureStage(docForUI, "Group products", () => collector.BuildProductRows(all, extraColumnsSnapshot, includedColumnsSnapshot));
                // Same lazy route rule as a single pick: built only while the route tab is shown.
                var routes = _showRoutes
                    ? MeasureStage(docForUI, "Route properties", () => collector.BuildRouteRows(all))
                    : null;

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    _lastMode = LastMode.AllLines;
                    _singleLineSeedUids.Clear();
                    // Publishing is also timed and journaled, with the product row count recorded
                    // as the stage count.
                    MeasureStage(docForUI, "Display rows", () =>
                    {
                        PublishLoadedRows(elementUids, products, routes);
                        return products.Count;
                    });
                });
            });
        }

        /// <summary>
        /// Reloads the list the way it was last built; in None mode, or SingleLine without seeds,
        /// the click does nothing.
        /// </summary>
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            switch (_lastMode)
            {
                // Unlike a new pick, this rebuilds only from the seeds' lines, so the list becomes
                // exactly the union of those lines as they are now.
                case LastMode.SingleLine when _singleLineSeedUids.Count > 0:
                    ShowLoading("Refreshing lines…");
                    var seedUids = _singleLineSeedUids.ToList();
                    var refreshExtraColumnsSnapshot = _extraColumnNames.ToList();
                    var refreshIncludedSnapshot = _templateConfigColumns?.ToList();
                    RaiseRevitOperation(app =>
                    {
                        var doc = app.ActiveUIDocument.Document;
                        // Re-walk each remembered seed — lines may have been edited/extended since
                        // the list was built. Seeds removed meanwhile are silently skipped.
                        var seeds = seedUids.Select(uid => doc.GetElement(uid)).Where(el => el != null).ToList();
                        if (seeds.Count == 0)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                HideLoading();
                                VELVERENDialog.ShowWarning("The original busbar elements no longer exist in the model. Pick a new line with Add Single Line.", "Busbar Quantity List");
                            });
                            return;
                        }
                        var collector = new BusbarQuantityCollector(doc);
                        // Seeds on the same line yield the same elements; grouping by UniqueId
                        // keeps one copy of each.
                        var lineElements = MeasureStage(doc, "Collect single lines", () => seeds
                            .SelectMany(collector.GetLineElements)
                            .GroupBy(el => el.UniqueId)
                            .Select(g => g.First())
                            .ToList());
                        var elementUids = lineElements.Select(el => el.UniqueId).ToList();
                        var products = MeasureStage(doc, "Group products", () => collector.BuildProductRows(lineElements, refreshExtraColumnsSnapshot, refreshIncludedSnapshot));
                        var routes = _showRoutes
                            ? MeasureStage(doc, "Route properties", () => collector.BuildRouteRows(lineElements))
                            : null;

                        Dispatcher.Invoke(() =>
                        {
                            HideLoading();
                            PublishLoadedRows(elementUids, products, routes);
                        });
                    });
                    break;

                // Delegates to the all-lines handler, which recollects the document with the
                // current snapshots.
                case LastMode.AllLines:
                    AddAllLinesBtn_Click(sender, e);
                    break;
            }
        }

        /// <summary>
        /// Resets every piece of list state to empty, including refresh mode and seeds, so Refresh
        /// does nothing until a new list is loaded.
        /// </summary>
        private void ClearListBtn_Click(object sender, RoutedEventArgs e)
        {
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

        /// <summary>
        /// Refilters both lists on every keystroke.
        /// </summary>
        private void SearchTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearchFilter();
        }

        /// <summary>
        /// Case-insensitive substring filter over the shown rows: a row is visible if any of its
        /// cell values contains the text. A product row with children keeps showing when only
        /// one of its child elements matches, so searching for a single piece still reveals it
        /// inside a collapsed group.
        /// </summary>
        private void ApplySearchFilter()
        {
            // Surrounding spaces are ignored; a blank query removes both filters.
            var q = searchTxt.Text?.Trim() ?? string.Empty;

            // Routes are filtered flat: a route row shows only if one of its own values matches.
            var routeView = CollectionViewSource.GetDefaultView(_routeRows);
            if (routeView != null)
                routeView.Filter = string.IsNullOrEmpty(q)
                    ? (Predicate<object>)null
                    : item => RowMatches((BusbarQuantityRow)item, q);

            // Collapse the groups this filter expanded on the previous pass.
            foreach (var row in _searchExpandedRows.ToList())
                CollapseProductRow(row);
            _searchExpandedRows.Clear();

            // With no query the product filter is removed; groups auto-expanded earlier were
            // already collapsed above.
            if (string.IsNullOrEmpty(q))
            {
                var productView = CollectionViewSource.GetDefaultView(_productRows);
                if (productView != null)
                    productView.Filter = null;
                return;
            }

            // Only collapsed groups whose own values don't match but that have a matching child
            // are expanded, and they are remembered so the next pass can collapse them again.
            foreach (var row in TopLevelProductRows().ToList())
            {
                // The list is materialised first because ExpandProductRow inserts into
                // _productRows during the loop.
                if (!row.HasChildren || row.IsExpanded || RowMatches(row, q)) continue;
                if (row.Children.Any(c => RowMatches(c, q)))
                {
                    ExpandProductRow(row);
                    _searchExpandedRows.Add(row);
                }
            }

            // Visibility rules: any row matching itself shows. A top-level group also shows when a
            // child matches. A child shows when its parent matches, so a matching group keeps all
            // its expanded children visible.
            var productFilterView = CollectionViewSource.GetDefaultView(_productRows);
            if (productFilterView != null)
                productFilterView.Filter = item =>
                {
                    var row = item as BusbarQuantityRow;
                    if (row == null) return false;
                    if (RowMatches(row, q)) return true;
                    if (!row.IsChild) return row.HasChildren && row.Children.Any(c => RowMatches(c, q));
                    return RowMatches(row.Parent, q);
                };
        }

        /// <summary>
        /// True when any non-empty cell value contains q, ignoring case; a row with only empty
        /// values never matches.
        /// </summary>
        private static bool RowMatches(BusbarQuantityRow row, string q)
        {
            return row.Values.Values.Any(v => !string.IsNullOrEmpty(v) && v.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Children inserted by expansion sit in the same collection; this returns only the group
        /// and single rows.
        /// </summary>
        private IEnumerable<BusbarQuantityRow> TopLevelProductRows()
        {
            return _productRows.Where(r => !r.IsChild);
        }

        /// <summary>
        /// A manual toggle takes the row out of the search-expanded set, so the next filter pass
        /// won't undo the user's choice.
        /// </summary>
        private void ProductExpander_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as BusbarQuantityRow;
            if (row == null || !row.HasChildren) return;
            _searchExpandedRows.Remove(row);
            if (row.IsExpanded)
                CollapseProductRow(row);
            else
                ExpandProductRow(row);
        }

        /// <summary>
        /// Inserts the children, in the current sort order, directly after the parent; does nothing
        /// if already expanded, childless or not in the list.
        /// </summary>
        private void ExpandProductRow(BusbarQuantityRow row)
        {
            if (row.IsExpanded || !row.HasChildren) return;
            // The pre-increment in the loop places the first child at parentIndex + 1 and each
            // next one after it.
            var parentIndex = _productRows.IndexOf(row);
            if (parentIndex < 0) return;

            row.IsExpanded = true;
            foreach (var child in OrderProductRows(row.Children))
                _productRows.Insert(++parentIndex, child);
        }

        /// <summary>
        /// Removes the group's children from the shown list; IsExpanded is cleared first so a later
        /// flatten leaves them out as well.
        /// </summary>
        private void CollapseProductRow(BusbarQuantityRow row)
        {
            if (!row.IsExpanded) return;
            row.IsExpanded = false;
            // Checked before removal: if a child was selected, the selection moves to its parent
            // instead of disappearing.
            var selectionInside = (productsGrid.SelectedItem as BusbarQuantityRow)?.Parent == row;
            foreach (var child in row.Children)
                _productRows.Remove(child);
            if (selectionInside)
                productsGrid.SelectedItem = row;
        }

        /// <summary>
        /// Replaces the grid's built-in sorting with the multi-level sort over
        /// _productRowsUnsorted.
        /// </summary>
        private void ProductsGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Handled stops the DataGrid from sorting the collection itself, which would mix
            // children into the top-level order.
            e.Handled = true;
            string sortKey;
            if (!_columnKeys.TryGetValue(e.Column, out sortKey)) return;

            var existing = _productSortLevels.FirstOrDefault(l => string.Equals(l.Key, sortKey, StringComparison.OrdinalIgnoreCase));
            // Clicking a column already sorted ascending turns it descending; any other click
            // sorts ascending. Example: clicking Material twice gives ascending, then descending.
            var newDirection = existing != null && existing.Direction == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            // Shift+click toggles an existing level in place or appends a new one; a plain click
            // makes this column the only level and keeps the toggled direction.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                if (existing != null) existing.Direction = newDirection;
                else _productSortLevels.Add(new SortLevel { Key = sortKey, Direction = newDirection });
            }
            else
            {
                _productSortLevels.Clear();
                _productSortLevels.Add(new SortLevel { Key = sortKey, Direction = newDirection });
            }

            ApplyProductSort();
        }

        /// <summary>
        /// Rebuilds the shown rows from the unsorted top-level list, keeping expansions, and
        /// restores the previous selection without triggering the Revit selection handler.
        /// </summary>
        private void ApplyProductSort()
        {
            // Reselecting the same object works because ReplaceAll keeps the same row instances.
            var previouslySelected = productsGrid.SelectedItem;
            _replacingRows = true;
            try
            {
                _productRows.ReplaceAll(FlattenProductRows(_productRowsUnsorted));
                productsGrid.SelectedItem = previouslySelected;
            }
            finally { _replacingRows = false; }
            UpdateSortIndicators();
        }

        /// <summary>
        /// Shows the sort arrow on every keyed column that has a level and clears it elsewhere; the
        /// sort button text shows the level count, e.g. "Sort (2)".
        /// </summary>
        private void UpdateSortIndicators()
        {
            foreach (var column in productsGrid.Columns)
            {
                string key;
                if (!_columnKeys.TryGetValue(column, out key))
                {
                    column.SortDirection = null;
                    continue;
                }
                var level = _productSortLevels.FirstOrDefault(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));
                column.SortDirection = level != null ? (ListSortDirection?)level.Direction : null;
            }

            sortHeaderText.Text = _productSortLevels.Count == 0 ? "Sort" : string.Format("Sort ({0})", _productSortLevels.Count);
        }

        /// <summary>
        /// Orders rows by the levels in turn; a later level only decides when all earlier ones
        /// compare equal. OrderBy is stable, so fully tied rows keep the collector's order.
        /// </summary>
        private IEnumerable<BusbarQuantityRow> OrderProductRows(IEnumerable<BusbarQuantityRow> rows)
        {
            if (_productSortLevels.Count == 0) return rows;
            var levels = _productSortLevels.ToList();
            // The levels are copied so the comparer works on a fixed set while it runs.
            return rows.OrderBy(r => r, Comparer<BusbarQuantityRow>.Create((a, b) =>
            {
                foreach (var level in levels)
                {
                    int cmp = CompareSortValues(a.Get(level.Key), b.Get(level.Key), level.Direction);
                    if (cmp != 0) return cmp;
                }
                return 0;
            }));
        }

        /// <summary>
        /// Blank values go last in both directions; otherwise the natural comparer orders e.g. "L2"
        /// before "L10", and descending simply negates its result.
        /// </summary>
        private static int CompareSortValues(string x, string y, ListSortDirection direction)
        {
            bool xEmpty = string.IsNullOrEmpty(x);
            bool yEmpty = string.IsNullOrEmpty(y);
            if (xEmpty || yEmpty)
            {
                if (xEmpty == yEmpty) return 0;
                return xEmpty ? 1 : -1;   // blank values always sink to the bottom (both directions)
            }
            int cmp = BusbarQuantityCollector.NaturalStringComparer.Instance.Compare(x, y);
            return direction == ListSortDirection.Ascending ? cmp : -cmp;
        }

        /// <summary>
        /// The popup edits _sortLevelItems; the real levels change only on Apply or Clear.
        /// </summary>
        private void SortHeaderBtn_Click(object sender, MouseButtonEventArgs e)
        {
            // Seed the editor from the current sort levels every time it opens.
            _sortLevelItems = _productSortLevels
                .Select(l => new SortLevelItem { Key = l.Key, DirectionIndex = l.Direction == ListSortDirection.Ascending ? 0 : 1 })
                .ToList();
            // An empty sort still gets one blank "Sort by" row, so the editor is never empty.
            if (_sortLevelItems.Count == 0) _sortLevelItems.Add(new SortLevelItem());
            RefreshSortLevelsList();

            sortPopup.PlacementTarget = (FrameworkElement)sender;
            sortPopup.Placement = PlacementMode.Bottom;
            sortPopup.IsOpen = true;
        }

        /// <summary>
        /// Choices are the visible keyed columns, so hidden and expander columns cannot be sorted
        /// from the popup; the first row is labelled "Sort by" and the rest "Then by".
        /// </summary>
        private void RefreshSortLevelsList()
        {
            var options = productsGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible && _columnKeys.ContainsKey(c))
                .Select(c => new SortColumnOption { Key = _columnKeys[c], Header = c.Header as string ?? _columnKeys[c] })
                .ToList();

            for (var i = 0; i < _sortLevelItems.Count; i++)
            {
                _sortLevelItems[i].Label = i == 0 ? "Sort by" : "Then by";
                _sortLevelItems[i].Options = options;
            }

            // The list is a plain List, so ItemsSource is reset to null first to force the
            // ItemsControl to show the changed items.
            sortLevelsList.ItemsSource = null;
            sortLevelsList.ItemsSource = _sortLevelItems;
        }

        /// <summary>
        /// Adds a blank level that Apply ignores until a column is chosen.
        /// </summary>
        private void AddSortLevel_Click(object sender, MouseButtonEventArgs e)
        {
            _sortLevelItems.Add(new SortLevelItem());
            RefreshSortLevelsList();
        }

        /// <summary>
        /// Removing the last level puts a blank one back, matching the editor's opening state.
        /// </summary>
        private void RemoveSortLevel_Click(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as SortLevelItem;
            if (item == null) return;
            _sortLevelItems.Remove(item);
            if (_sortLevelItems.Count == 0) _sortLevelItems.Add(new SortLevelItem());
            RefreshSortLevelsList();
        }

        /// <summary>
        /// Rows without a column are skipped; a column chosen twice keeps only its first row, so
        /// each key is one level.
        /// </summary>
        private void ApplySort_Click(object sender, RoutedEventArgs e)
        {
            _productSortLevels.Clear();
            // Preserves the editor's row order as the level order.
            foreach (var item in _sortLevelItems.Where(i => !string.IsNullOrEmpty(i.Key)))
            {
                // Case-insensitive duplicate check, consistent with the other key lookups.
                if (_productSortLevels.Any(l => string.Equals(l.Key, item.Key, StringComparison.OrdinalIgnoreCase))) continue;
                _productSortLevels.Add(new SortLevel
                {
                    Key = item.Key,
                    Direction = item.DirectionIndex == 1 ? ListSortDirection.Descending : ListSortDirection.Ascending
                });
            }

            sortPopup.IsOpen = false;
            ApplyProductSort();
        }

        /// <summary>
        /// Clearing drops all levels; ApplyProductSort then restores collector order and removes
        /// the header arrows.
        /// </summary>
        private void ClearSort_Click(object sender, RoutedEventArgs e)
        {
            _productSortLevels.Clear();
            sortPopup.IsOpen = false;
            ApplyProductSort();
        }

        /// <summary>
        /// Produces the shown order: each top-level row, sorted, followed by its sorted children
        /// only when it is expanded.
        /// </summary>
        private List<BusbarQuantityRow> FlattenProductRows(IEnumerable<BusbarQuantityRow> topLevel)
        {
            var result = new List<BusbarQuantityRow>();
            foreach (var r in OrderProductRows(topLevel))
            {
                result.Add(r);
                if (r.IsExpanded)
                    result.AddRange(OrderProductRows(r.Children));
            }
            return result;
        }

        // ================================================================ export

        private void ExportBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to export on the visible tab produces an info message instead of an empty
            // file.
            if (_showRoutes ? _routeRows.Count == 0 : _productRows.Count == 0)
            {
                VELVERENDialog.ShowInfo(_showRoutes
                    ? "No route rows to export yet."
                    : "No product rows to export yet.", "Export");
                return;
            }

            // Only products can be flattened, and only when some group has children.
            var flattenChildren = false;
            // The question is asked only when there is something to flatten.
            if (!_showRoutes && TopLevelProductRows().Any(r => r.HasChildren))
            {
                var choice = VELVERENDialog.ShowChoice(
                    "Some rows group several identical elements (Count > 1).\n\nExport one row per element instead (each with its own VELVEREN_PCN and Count = 1)? Grouped rows are then left out of the file.",
                    "Export",
                    "One row per element",
                    "Grouped rows only",
                    "",
                    VELVERENDialog.DialogType.Question);
                // None means the dialog was dismissed, which cancels the export; Yes selects one
                // row per element.
                if (choice == VELVERENDialog.DialogResult.None) return;
                flattenChildren = choice == VELVERENDialog.DialogResult.Yes;
            }

            // Example of the suggested name: Busbar_Products_20240131_0915 (the current local
            // time, down to minutes).
            var suggested = (_showRoutes ? "Busbar_Routes_" : "Busbar_Products_") + DateTime.Now.ToString("yyyyMMdd_HHmm");
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = suggested,
                DefaultExt = ".csv",
                Filter = "CSV files (Excel-compatible)|*.csv|All files|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Route export writes RouteHeaders and RouteKeys, semicolon-separated, with every
                // route row in collection order; the search filter does not limit it.
                if (_showRoutes)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(string.Join(";", RouteHeaders.Select(CsvEscape)));
                    // Missing values become empty cells via CsvEscape.
                    foreach (var r in _routeRows)
                        sb.AppendLine(string.Join(";", RouteKeys.Select(k => CsvEscape(r.Get(k)))));
                    // UTF8Encoding(true) writes a byte-order mark, which lets Excel recognise the
                    // file as UTF-8.
                    File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                }
                else
                {
                    WriteProductsCsv(dlg.FileName, flattenChildren);
                }
                VELVERENDialog.ShowSuccess("Saved:\n" + dlg.FileName, "Export Complete");
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Failed to write file:\n" + ex.Message, "Export Failed");
            }
        }

        /// <summary>
        /// With includeElements, each group with children is replaced by all of its children,
        /// sorted, whether the group is expanded or not. Otherwise each top-level row is written
        /// once. Search filtering does not affect either mode.
        /// </summary>
        private void WriteProductsCsv(string path, bool includeElements)
        {
            // Columns = every visible grid column with a value key, in column order,
            // with their on-screen headers.
            var cols = productsGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .Select(c => { string key; return new { Header = c.Header as string, Key = _columnKeys.TryGetValue(c, out key) ? key : null }; })
                .Where(c => c.Key != null)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", cols.Select(c => CsvEscape(c.Header ?? c.Key))));

            // Rows follow the current sort order of the shown list.
            foreach (var group in TopLevelProductRows())
            {
                var rowsToExport = includeElements && group.HasChildren
                    ? (IEnumerable<BusbarQuantityRow>)OrderProductRows(group.Children)
                    : new[] { group };
                foreach (var r in rowsToExport)
                    sb.AppendLine(string.Join(";", cols.Select(c => CsvEscape(r.Get(c.Key)))));
            }

            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Quotes a value that contains the separator, a quote or a line break, doubling inner
        /// quotes. Examples: a;b becomes "a;b", and 5" becomes "5""". Null and empty both give an
        /// empty cell.
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            if (value.Contains(";") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        // ================================================================ busy overlay

        private void ShowLoading(string message)
        {
            // The message doubles as the stage name, so an error raised during this operation
            // names what was being done.
            _operationStage = message ?? "BOM operation";
            loadingText.Text = message ?? "Working…";
            loadingOverlay.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Only hides the overlay; _operationStage keeps its last value.
        /// </summary>
        private void HideLoading()
        {
            loadingOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        // ================================================================ selection -> model
        // Clicking a row selects the element(s) in the Revit model and shows them in the view.

        private void RoutesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Bulk replacements set _replacingRows, so rebuilding the list never moves the Revit
            // selection.
            if (_replacingRows) return;
            var row = routesGrid.SelectedItem as BusbarQuantityRow;
            if (row == null) return;
            var sourceIds = row.SourceElementIds.ToList();

            RaiseRevitOperation(app =>
            {
                var uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;
                // Rows may point at elements deleted since loading; those are skipped, and
                // Distinct avoids duplicate ids.
                var ids = sourceIds.Select(uid => uidoc.Document.GetElement(uid))
                    .Where(element => element != null)
                    .Select(element => element.Id)
                    .Distinct()
                    .ToList();
                uidoc.Selection.SetElementIds(ids);
                if (ids.Count > 0)
                {
                    // ShowElements can throw, for example when no view can show the elements; the
                    // selection is kept and the error ignored.
                    try { uidoc.ShowElements(ids); }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Selecting a product row selects its elements in Revit and loads the preview image and
        /// property list from its first existing element.
        /// </summary>
        private void ProductsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes caused by bulk replacement are ignored.
            if (_replacingRows) return;
            var row = productsGrid.SelectedItem as BusbarQuantityRow;
            // Deselecting clears the preview and the property list rather than leaving stale
            // details.
            if (row == null) { ClearPreview(); ClearProperties(); return; }
            UpdateInfoLabels(row);

            // The labels above are updated at once from the row; the model reads happen later in
            // the Revit context.
            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var ids = new List<ElementId>();
                Element firstElement = null;
                foreach (var uid in row.SourceElementIds)
                {
                    var el = doc.GetElement(uid);
                    if (el != null)
                    {
                        ids.Add(el.Id);
                        if (firstElement == null) firstElement = el;
                    }
                }
                string previewPath = null;
                if (firstElement != null)
                {
                    // Preview export failures only leave the placeholder showing; they do not
                    // abort the selection.
                    try { previewPath = BusbarElementPreviewExporter.ExportElement(doc, firstElement.Id, 1000); }
                    catch { previewPath = null; }
                }
                var properties = firstElement != null
                    ? BusbarElementPropertyService.ReadProperties(doc, firstElement)
                    : new List<BusbarPropertyEntry>();

                // Selection, zoom and panel updates happen together on the UI thread once the
                // Revit reads are done.
                Dispatcher.Invoke(() =>
                {
                    if (ids.Count > 0)
                    {
                        app.ActiveUIDocument.Selection.SetElementIds(ids);
                        try { app.ActiveUIDocument.ShowElements(ids); }
                        catch { }
                    }
                    LoadPreviewImage(previewPath);
                    LoadProperties(properties);
                });
            });
        }

        /// <summary>
        /// Swaps the property list, moving the ValueChanged subscription from the old entries to
        /// the new ones so edits to discarded entries are never written back.
        /// </summary>
        private void LoadProperties(List<BusbarPropertyEntry> entries)
        {
            // Suppresses write-back while entries are attached, in case adding them raises
            // ValueChanged.
            _suppressPropertyWriteBack = true;
            try
            {
                // Old entries are unsubscribed before the list is cleared.
                foreach (var existing in _propertyRows) existing.ValueChanged -= OnPropertyValueChanged;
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
            finally { _suppressPropertyWriteBack = false; }
            RebuildPropertyGroups();
        }

        /// <summary>
        /// Same unsubscribe step as LoadProperties, ending with an empty panel.
        /// </summary>
        private void ClearProperties()
        {
            foreach (var existing in _propertyRows) existing.ValueChanged -= OnPropertyValueChanged;
            _propertyRows.Clear();
            RebuildPropertyGroups();
        }

        /// <summary>
        /// Groups keep the order in which each GroupName first appears among the entries; every
        /// group starts expanded.
        /// </summary>
        private void RebuildPropertyGroups()
        {
            propertiesGroupsList.ItemsSource = _propertyRows
                .GroupBy(p => p.GroupName)
                .Select(g => new PropertyGroupViewModel
                {
                    Name = g.Key,
                    Items = new ObservableCollection<BusbarPropertyEntry>(g),
                    IsExpanded = true   // open-by-default
                })
                .ToList();
        }

        /// <summary>
        /// The clickable header sits inside the Expander's template, so TemplatedParent reaches the
        /// Expander to toggle it.
        /// </summary>
        private void PropertyGroupHeader_Click(object sender, MouseButtonEventArgs e)
        {
            var header = sender as FrameworkElement;
            if (header == null) return;
            var expander = header.TemplatedParent as Expander;
            if (expander != null) expander.IsExpanded = !expander.IsExpanded;
        }

        /// <summary>
        /// Commit and Revert are left to the entry itself; a committed change reaches the model
        /// through OnPropertyValueChanged.
        /// </summary>
        private void CommitPropertyBtn_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as BusbarPropertyEntry)?.Commit();
        }

        private void RevertPropertyBtn_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as BusbarPropertyEntry)?.Revert();
        }

        /// <summary>
        /// Writes a changed property value back to the model for every element the selected
        /// row represents (the row may cover several identical elements), then rebuilds the
        /// row's values from the model.
        /// </summary>
        private void OnPropertyValueChanged(BusbarPropertyEntry entry, string oldValue)
        {
            // Ignored during LoadProperties and for read-only entries, and when no product row is
            // selected to say which elements to edit.
            if (_suppressPropertyWriteBack) return;
            if (entry == null || entry.IsReadOnly) return;
            var row = productsGrid.SelectedItem as BusbarQuantityRow;
            if (row == null) return;

            // Snapshots taken on the UI thread; the same element set is used for the write and for
            // the refresh that follows.
            var sourceIds = row.SourceElementIds.ToList();
            var extraColumnsSnapshot = _extraColumnNames.ToList();
            var includedColumnsSnapshot = _templateConfigColumns?.ToList();

            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                // One transaction covers all elements of the row, so the edit appears as a single
                // undo step named after the parameter.
                using (var tx = new Transaction(doc, "VELVEREN - Edit '" + entry.ParameterName + "'"))
                {
                    tx.Start();
                    try
                    {
                        var elements = sourceIds.Select(uid => doc.GetElement(uid)).Where(el => el != null).ToList();
                        BusbarElementPropertyService.WriteValue(doc, elements, entry);
                        tx.Commit();
                    }
                    catch
                    {
                        // Rolls back a transaction that is still open, then rethrows so
                        // RaiseRevitOperation journals the error and shows it to the user.
                        if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                            tx.RollBack();
                        throw;
                    }
                }

                // The edit may change route rows — rebuild them the next time the route tab is shown.
                Dispatcher.Invoke(() =>
                {
                    // Route rows may depend on the edited value; they are cleared and marked for
                    // rebuild, with the dirty flag set after ReplaceRouteRows resets it.
                    ReplaceRouteRows(null);
                    _routesDirty = _loadedElementUids.Count > 0;
                });

                // Only the edited row's elements are regrouped, not the whole list.
                var collector = new BusbarQuantityCollector(doc);
                var refreshed = collector.BuildProductRows(
                    sourceIds.Select(uid => doc.GetElement(uid)).Where(el => el != null),
                    extraColumnsSnapshot,
                    includedColumnsSnapshot);
                Dispatcher.Invoke(() =>
                {
                    if (refreshed.Count > 0)
                    {
                        // Values of the first refreshed group overwrite the selected row's values
                        // key by key; keys absent from the refreshed row keep their old values.
                        foreach (var kv in refreshed[0].Values)
                            row.Values[kv.Key] = kv.Value;
                        // Refresh per-element child values too, matched by each child's element.
                        var childValues = refreshed
                            .SelectMany(r => r.Children)
                            .GroupBy(c => c.SourceElementIds[0])
                            .ToDictionary(g => g.Key, g => g.First().Values);
                        // Children are matched by their first element UniqueId; a child with no
                        // match keeps its old values.
                        foreach (var child in row.Children)
                        {
                            Dictionary<string, string> values;
                            if (childValues.TryGetValue(child.SourceElementIds[0], out values))
                                child.Values = values;
                        }
                        productsGrid.Items.Refresh();
                    }
                    UpdateInfoLabels(row);
                });
            });
        }

        /// <summary>
        /// Always resets to the placeholder first, so a missing or unreadable file never leaves the
        /// previous element's image showing.
        /// </summary>
        private void LoadPreviewImage(string pngPath)
        {
            previewImage.Source = null;
            previewPlaceholder.Visibility = System.Windows.Visibility.Visible;
            if (string.IsNullOrEmpty(pngPath) || !File.Exists(pngPath)) return;
            try
            {
                // Read the file through its own stream so the file isn't kept locked.
                using (var fs = new FileStream(pngPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the bitmap stays valid after
                    // the stream is disposed.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = fs;
                    bitmap.EndInit();
                    // A frozen bitmap is read-only and can be used from any thread.
                    bitmap.Freeze();
                    previewImage.Source = bitmap;
                    previewPlaceholder.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch
            {
                // Unreadable image — leave the placeholder visible.
            }
        }

        /// <summary>
        /// Shows the row's first non-LineId value, uppercased, as the title, and the next two
        /// non-empty values joined by three spaces as the subtitle. All come in the order the row's
        /// Values enumerates them.
        /// </summary>
        private void UpdateInfoLabels(BusbarQuantityRow row)
        {
            // A null row gives empty entries, so both labels are cleared.
            var entries = row != null ? row.Values.Where(kv => !string.Equals(kv.Key, "LineId", StringComparison.OrdinalIgnoreCase)).ToList() : new List<KeyValuePair<string, string>>();
            // Example: values Line Name "l1", Material "Cu", Amper "1000" give title "L1" and
            // subtitle "Cu   1000".
            reviewTitle.Text = entries.Count > 0 ? entries[0].Value?.ToUpperInvariant() : string.Empty;
            reviewSubtitle.Text = string.Join("   ", entries.Skip(1).Take(2).Select(c => c.Value).Where(v => !string.IsNullOrEmpty(v)));
        }

        /// <summary>
        /// Resets the image and both labels; called on deselection, clearing and every product
        /// reload.
        /// </summary>
        private void ClearPreview()
        {
            previewImage.Source = null;
            previewPlaceholder.Visibility = System.Windows.Visibility.Visible;
            reviewTitle.Text = string.Empty;
            reviewSubtitle.Text = string.Empty;
        }

        /// <summary>Swaps product rows inside a silent window and republishes once.</summary>
        private void ReplaceProductRows(List<BusbarQuantityRow> rows)
        {
            // Selection is cleared and the flag set, so replacing rows never triggers a Revit
            // selection or preview round-trip.
            _replacingRows = true;
            try
            {
                productsGrid.SelectedItem = null;
                _searchExpandedRows.Clear();
                // A null list clears the grid. The copy is kept as the unsorted source for all
                // later sorts and flattens, and the current sort levels are applied straight away.
                _productRowsUnsorted = rows != null ? rows.ToList() : new List<BusbarQuantityRow>();
                _productRows.ReplaceAll(FlattenProductRows(_productRowsUnsorted));
            }
            finally { _replacingRows = false; }

            UpdateSortIndicators();
            ClearPreview();
            ClearProperties();
            UpdateEmptyStates();
            // Reapplies the search text so a reload keeps the current filter and auto-expansion; a
            // null replacement skips it.
            if (rows != null) ApplySearchFilter();
        }

        /// <summary>
        /// Runs one stage and always writes a journal line with its duration and outcome. Example:
        /// "Group products; ms=120; success=True; count=42". count appears only when the result is
        /// a collection, and success stays False when action throws.
        /// </summary>
        private T MeasureStage<T>(Document doc, string stage, Func<T> action)
        {
            _operationStage = stage;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var success = false;
            int? count = null;
            try
            {
                var result = action();
                // Non-collection results such as a single element give no count.
                count = (result as System.Collections.ICollection)?.Count;
                success = true;
                return result;
            }
            finally
            {
                // Runs in finally, so a failed stage is journaled before the exception propagates.
                WriteBomJournal(doc, stage + "; ms=" + sw.ElapsedMilliseconds + "; success=" + success + (count.HasValue ? "; count=" + count.Value : ""));
            }
        }

        /// <summary>
        /// Journal comments are best-effort; a failure to write one never disturbs the operation
        /// being logged.
        /// </summary>
        private static void WriteBomJournal(Document doc, string message)
        {
            try { doc.Application.WriteJournalComment("VELVEREN BOM: " + message, false); }
            catch { }
        }

        /// <summary>
        /// Does nothing once closed; shows the window again if it was hidden for a pick, so the
        /// error dialog has a visible owner.
        /// </summary>
        private void ReportOperationError(Exception ex)
        {
            if (_closed) return;
            HideLoading();
            // Only the hidden-window case needs Show; a visible window is left as is.
            if (!IsVisible) Show();
            VELVERENDialog.ShowError(_operationStage + " failed:\n\n" + ex.Message, "Busbar Quantity List");
        }

        /// <summary>Queues an operation to run in the Revit API context.</summary>
        private void RaiseRevitOperation(Action<UIApplication> op)
        {
            // After closing, nothing more is queued.
            if (_closed) return;
            // Operations only run in the project where this list was opened.
            var initialStage = loadingOverlay.Visibility == System.Windows.Visibility.Visible
                ? loadingText.Text
                : "BOM operation";
            // The stage is captured now, while the overlay text still names this operation.
            try
            {
                // The delegate runs later in the Revit API context, not on the WPF thread; UI work
                // inside it must go through Dispatcher.Invoke.
                BusbarQuantityEventHandler.Instance.Enqueue(app =>
                {
                    if (_closed) return;
                    // Resets the stage for this run; MeasureStage calls inside op then refine it.
                    _operationStage = initialStage;
                    var opSw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // Checked before running op, so no operation reads or edits a different
                        // project than _sourceDocument.
                        if (!_sourceDocument.IsValidObject || app.ActiveUIDocument == null || !app.ActiveUIDocument.Document.Equals(_sourceDocument))
                            throw new InvalidOperationException("Return to the project where this BOM list was opened, or close and reopen the list in the current project.");
                        op(app);
                    }
                    catch (Exception ex)
                    {
                        // The full exception goes to the journal; the user sees only the stage and
                        // message.
                        WriteBomJournal(_sourceDocument, _operationStage + " FAILED: " + ex);
                        Dispatcher.Invoke(() => ReportOperationError(ex));
                    }
                    finally
                    {
                        // The overlay is hidden after every run, whether it succeeded, failed or
                        // returned early, unless the window has closed meanwhile.
                        WriteBomJournal(_sourceDocument, "Operation finished; ms=" + opSw.ElapsedMilliseconds);
                        if (!_closed) Dispatcher.Invoke(HideLoading);
                    }
                });
            }
            catch (Exception ex) { ReportOperationError(ex); }
        }

        /// <summary>
        /// Opens the schedule popup after reading the project's schedule templates; does nothing
        /// without product rows.
        /// </summary>
        private void CreateScheduleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_productRows.Count == 0) return;
            var button = (FrameworkElement)sender;
            ShowLoading("Reading project schedules…");
            RaiseRevitOperation(app =>
            {
                var templates = BusbarBomScheduleCreator.GetTemplateOptions(app.ActiveUIDocument.Document);
                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    // "Same as this list" is always option 0, ahead of the project's templates.
                    var options = new List<BomScheduleTemplateOption> { ListColumnsOption };
                    options.AddRange(templates);
                    scheduleColumnsCombo.ItemsSource = options;
                    // Default: the template the list currently uses, else plain list columns.
                    var previous = _activeTemplate != null
                        ? options.FindIndex(o => o.Id != null && o.Id == _activeTemplate.Id)
                        : -1;
                    // FindIndex skips option 0 because its Id is null, so any result above 0 is
                    // the active template; otherwise the plain list columns are preselected.
                    scheduleColumnsCombo.SelectedIndex = previous > 0 ? previous : 0;
                    // The timestamped default name, e.g. "VELVEREN Busbar BOM - 2024-01-31 09-15",
                    // avoids clashing with an earlier schedule.
                    scheduleNameTxt.Text = "VELVEREN Busbar BOM - " + DateTime.Now.ToString("yyyy-MM-dd HH-mm");
                    scheduleItemizeChk.IsChecked = false;
                    UpdateScheduleHint();
                    schedulePopup.PlacementTarget = button;
                    schedulePopup.Placement = PlacementMode.Bottom;
                    schedulePopup.IsOpen = true;
                    scheduleNameTxt.Focus();
                    scheduleNameTxt.SelectAll();
                });
            });
        }

        /// <summary>
        /// Each combo change updates the itemize checkbox and the explanatory hint.
        /// </summary>
        private void ScheduleColumnsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateScheduleHint();
        }

        /// <summary>The itemize option applies to plain list columns only; a template keeps its own setting.</summary>
        private void UpdateScheduleHint()
        {
            // No selection is treated like the plain-list option.
            var template = scheduleColumnsCombo.SelectedItem as BomScheduleTemplateOption;
            var fromList = template == null || template.Id == null;
            scheduleItemizeChk.IsEnabled = fromList;
            // Counts elements, not rows: a group row of 5 identical elements adds 5.
            var elements = _productRowsUnsorted.Sum(r => r.SourceElementIds.Count);
            scheduleHintTxt.Text = fromList
                ? string.Format("Lists exactly the {0} elements in this list, with its visible columns, sort levels and grouping. ", elements)
                  + "Values stay linked to the model — create it again with the same name to refresh it after adding lines."
                : string.Format("Copies \"{0}\" (fields, filters, sorting, formatting) and limits it to the {1} elements in this list. ", template.Name, elements)
                  + "Its own grouping / itemize setting is kept.";
        }

        /// <summary>
        /// Closes the popup without creating anything.
        /// </summary>
        private void ScheduleCancel_Click(object sender, RoutedEventArgs e)
        {
            schedulePopup.IsOpen = false;
        }

        /// <summary>
        /// Validates the name, snapshots the grid into a request on the UI thread, then creates the
        /// schedule in the Revit context.
        /// </summary>
        private void ScheduleCreate_Click(object sender, RoutedEventArgs e)
        {
            // The name is sanitized through BusbarBomScheduleCreator.SanitizeName before it is
            // used for lookup and creation.
            var name = BusbarBomScheduleCreator.SanitizeName((scheduleNameTxt.Text ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(scheduleNameTxt.Text))
            {
                VELVERENDialog.ShowInfo("Enter a name for the schedule.", "Create Schedule");
                return;
            }
            // A null Id means the list's own columns rather than a template.
            var templateId = (scheduleColumnsCombo.SelectedItem as BomScheduleTemplateOption)?.Id;
            var request = BuildScheduleRequest(name, templateId, scheduleItemizeChk.IsChecked == true);
            schedulePopup.IsOpen = false;
            ShowLoading("Creating Revit schedule…");

            RaiseRevitOperation(app =>
            {
                var uidoc = app.ActiveUIDocument;
                // A same-named schedule is replaced only after the user confirms; otherwise the
                // operation ends without changes.
                var existing = BusbarBomScheduleCreator.FindScheduleByName(uidoc.Document, name);
                if (existing != null)
                {
                    // The question runs on the UI thread while the Revit-side delegate waits for
                    // the answer.
                    var replace = Dispatcher.Invoke(() => VELVERENDialog.ShowChoice(
                        "A schedule named \"" + name + "\" already exists.\n\nReplace it with the current list? It keeps its place on any sheets.",
                        "Create Schedule", "Replace", "Cancel", "", VELVERENDialog.DialogType.Question) == VELVERENDialog.DialogResult.Yes);
                    if (!replace) return;
                    request.ReplaceExisting = true;
                }

                // The request was built before queuing, so it reflects the grid as it was when
                // Create was clicked.
                var result = BusbarBomScheduleCreator.Create(app, request);
                // Opening the new schedule is best-effort; failing to switch views does not hide
                // the result message.
                try { uidoc.ActiveView = result.Schedule; } catch { }

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    ShowScheduleResult(name, result);
                });
            });
        }

        /// <summary>Snapshots the current grid (columns, order, fallback headings) and product-level sort into a request.</summary>
        private BomScheduleRequest BuildScheduleRequest(string name, ElementId templateId, bool itemize)
        {
            // Status-1 parameters in ColumnIndex order, the same set BuildProductColumns turns
            // into columns.
            var configs = PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1)
                .OrderBy(p => p.ColumnIndex)
                .ToList();
            // The first config named or headed "Count" is the count column; it gets no grouping
            // key and is flagged IsCount.
            var countColumn = configs.FirstOrDefault(IsCountColumn);

            var request = new BomScheduleRequest
            {
                Name = name,
                TemplateId = templateId,
                Itemize = itemize
            };

            // Columns go in on-screen DisplayIndex order, so a reordered or template-arranged grid
            // keeps its order in the schedule.
            foreach (var column in productsGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible && _columnKeys.ContainsKey(c))
                .OrderBy(c => c.DisplayIndex))
            {
                var key = _columnKeys[column];
                var cfg = configs.FirstOrDefault(p => string.Equals(p.ColumnName, key, StringComparison.OrdinalIgnoreCase));
                request.Columns.Add(new BomScheduleColumn
                {
                    Key = key,
                    Header = column.Header as string ?? key,
                    IsCount = cfg != null && ReferenceEquals(cfg, countColumn),
                    // parameter name first, then the column's own heading, then its key
                    CandidateParameterNames = cfg != null
                        ? new List<string> { cfg.ParameterName, cfg.ColumnText, cfg.ColumnName }
                        : new List<string> { key }
                });
            }

            // Each level becomes (key, descending?), e.g. Material descending gives ("Material",
            // true).
            foreach (var level in _productSortLevels)
                request.SortLevels.Add(new KeyValuePair<string, bool>(level.Key, level.Direction == ListSortDirection.Descending));

            // Group key per element: the row's values in the grouping columns.
            var groupKeys = configs.Where(p => !ReferenceEquals(p, countColumn))
                .Where(p => _templateConfigColumns == null || _templateConfigColumns.Contains(p.ColumnName))
                .Select(p => p.ColumnName)
                .Concat(_extraColumnNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                .Where(n => !BusbarQuantityCollector.IsPerElementParameter(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Every element of a row gets the same key, built from the row's values in the
            // grouping columns. Example: keys [Material, Amper] with values Cu and 1000 give "Cu |
            // 1000". Per-element parameters are left out, so they don't split a group.
            foreach (var row in _productRowsUnsorted)
            {
                // Missing values join as empty strings, keeping the key's positions stable.
                var key = string.Join(" | ", groupKeys.Select(n => row.Get(n) ?? string.Empty));
                foreach (var uid in row.SourceElementIds)
                    request.GroupKeyByUid[uid] = key;
            }

            return request;
        }

        /// <summary>
        /// A config counts as the count column when its name or heading is "Count", ignoring case.
        /// </summary>
        private static bool IsCountColumn(BusbarPluginV2_R19_R20_R21.Models.BusbarPluginProductListFormParameter p)
        {
            return string.Equals(p.ColumnName, "Count", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.ColumnText, "Count", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists everything the schedule could not include; any such note turns the success message
        /// into a warning.
        /// </summary>
        private static void ShowScheduleResult(string name, BomScheduleResult result)
        {
            var notes = new StringBuilder();
            // Each skipped column or sort level is listed as a bullet line.
            if (result.SkippedColumns.Count > 0)
                notes.Append("\n\nColumns with no matching Revit parameter (left out):\n• " + string.Join("\n• ", result.SkippedColumns));
            if (result.SkippedSortLevels.Count > 0)
                notes.Append("\n\nSort levels not applied (Revit allows 4 per schedule, one is used for grouping):\n• " + string.Join("\n• ", result.SkippedSortLevels));
            if (result.ElementsOutsideCategory > 0)
                notes.Append(string.Format(
                    "\n\n{0} listed elements are not {1} ", result.ElementsOutsideCategory, result.TemplateCategoryName) +
                    "and don't appear in this schedule. Use a Multi-Category schedule to list them all.");
            if (result.ElementsWithoutKey > 0)
                notes.Append(string.Format(
                    "\n\n{0} listed elements belong to a category the schedule can't be ", result.ElementsWithoutKey) +
                    "limited to, and were left out.");

            var message = string.Format("Schedule \"{0}\" was created with {1} elements.",
                result.Schedule?.Name ?? name, result.ListedElementCount) + notes;
            // No notes means nothing was left out.
            if (notes.Length > 0)
                VELVERENDialog.ShowWarning(message, "Create Schedule");
            else
                VELVERENDialog.ShowSuccess(message, "Create Schedule");
        }

        // ================================================================ template header button

        private void TemplateHeaderBtn_Click(object sender, MouseButtonEventArgs e)
        {
            // Builds a fresh menu each time from the templates found in the project, so newly
            // added schedules show up.
            var target = (FrameworkElement)sender;
            ShowLoading("Reading project schedules…");
            RaiseRevitOperation(app =>
            {
                var templates = BusbarBomScheduleCreator.GetTemplateOptions(app.ActiveUIDocument.Document);
                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    var itemStyle = FindResource("AddMenuItemStyle") as Style;
                    // The menu is created in code and anchored below the clicked header.
                    var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
                    // "Default columns" carries a null option, which ApplyListTemplate treats as
                    // going back to the configured layout.
                    menu.Items.Add(MakeTemplateMenuItem("Default columns", null, itemStyle));
                    menu.Items.Add(new Separator());
                    if (templates.Count == 0)
                        menu.Items.Add(new MenuItem { Header = "No busbar schedules or schedule templates in this project", IsEnabled = false, Style = itemStyle });
                    foreach (var template in templates)
                        menu.Items.Add(MakeTemplateMenuItem(template.Label, template, itemStyle));
                    menu.IsOpen = true;
                });
            });
        }

        /// <summary>
        /// Prefixes a check mark on the template in use, or on "Default columns" when none is
        /// active; the click applies that option.
        /// </summary>
        private MenuItem MakeTemplateMenuItem(string label, BomScheduleTemplateOption option, Style style)
        {
            // A null option is current when no template is active; otherwise the Ids must match.
            var current = option == null
                ? _activeTemplate == null
                : _activeTemplate != null && _activeTemplate.Id == option.Id;
            var item = new MenuItem { Header = (current ? "✓  " : "     ") + label, Style = style };
            item.Click += (s, ev) => ApplyListTemplate(option);
            return item;
        }

        /// <summary>Uses a project schedule's visible fields as the product list's columns and headings; null restores the configured defaults.</summary>
        private void ApplyListTemplate(BomScheduleTemplateOption option)
        {
            // Choosing defaults while already on defaults does nothing; otherwise all template
            // state is dropped and the grid rebuilt.
            if (option == null)
            {
                if (_activeTemplate == null) return;
                _activeTemplate = null;
                _templateColumns = null;
                _templateConfigColumns = null;
                OnListTemplateChanged(null);
                return;
            }

            // Fields are read in the Revit context; columns are resolved on the UI thread.
            ShowLoading("Reading template columns…");
            RaiseRevitOperation(app =>
            {
                var skipped = new List<string>();
                var fields = BusbarBomScheduleCreator.GetTemplateFields(app.ActiveUIDocument.Document, option.Id, skipped);

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    // Fields that match no configured column become extra parameter columns, so
                    // this is empty only when there were no usable fields.
                    var columns = ResolveTemplateColumns(fields);
                    // A template with no usable columns leaves the current layout untouched and
                    // explains why.
                    if (columns.Count == 0)
                    {
                        VELVERENDialog.ShowWarning("\"" + option.Name + "\" has no columns the list can show." +
                            (option.IsViewTemplate ? "\n\nA schedule view template doesn't always carry its fields — pick the schedule itself instead." : string.Empty),
                            "Schedule Template");
                        return;
                    }

                    // State is set before OnListTemplateChanged, which reads all three fields.
                    _activeTemplate = option;
                    _templateColumns = columns;
                    // Only the template columns that match configured list columns.
                    _templateConfigColumns = new HashSet<string>(columns.Where(c => c.IsConfigured).Select(c => c.Key), StringComparer.OrdinalIgnoreCase);
                    OnListTemplateChanged(skipped);
                });
            });
        }

        /// <summary>
        /// Maps each template field to a list column key. Count fields map to the count column.
        /// Other fields match a configured column by normalized parameter name, column name or
        /// heading; anything unmatched becomes an extra column keyed by the parameter name.
        /// </summary>
        private static List<TemplateColumn> ResolveTemplateColumns(List<BomTemplateField> fields)
        {
            var configs = PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1)
                .OrderBy(p => p.ColumnIndex)
                .ToList();
            // The same count-column rule as BuildScheduleRequest, so both sides agree on which
            // column counts.
            var countColumn = configs.FirstOrDefault(IsCountColumn);

            var result = new List<TemplateColumn>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var field in fields)
            {
                TemplateColumn column;
                // Example: a template "Count" field maps to the configured "Count" column and
                // takes the template's heading.
                if (field.IsCount)
                {
                    // A count field maps to the list's count column; skipped when there is none.
                    if (countColumn == null) continue;
                    column = new TemplateColumn { Key = countColumn.ColumnName, IsConfigured = true };
                }
                else
                {
                    // Normalizing lets "Busbar_Code", "Busbar Code" and "busbar-code" all match
                    // the same configured column.
                    var wanted = NormalizeColumnName(field.ParameterName);
                    var match = configs.FirstOrDefault(p => !ReferenceEquals(p, countColumn)
                        && (NormalizeColumnName(p.ParameterName) == wanted
                            || NormalizeColumnName(p.ColumnName) == wanted
                            || NormalizeColumnName(p.ColumnText) == wanted));
                    // The first configured match in ColumnIndex order wins.
                    column = match != null
                        ? new TemplateColumn { Key = match.ColumnName, IsConfigured = true }
                        : new TemplateColumn { Key = field.ParameterName, IsConfigured = false }; // an extra parameter column
                }
                // Two fields resolving to one key keep only the first, so no column appears twice.
                if (!seen.Add(column.Key)) continue;
                // The schedule's own heading, else the parameter name.
                column.Header = string.IsNullOrWhiteSpace(field.Header) ? field.ParameterName : field.Header;
                result.Add(column);
            }
            return result;
        }

        /// <summary>
        /// Lower-cases and strips spaces, underscores and hyphens, e.g. "IP-Degree" becomes
        /// "ipdegree". Null or empty gives an empty string, which matches other empty names.
        /// </summary>
        private static string NormalizeColumnName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return new string(name.Where(ch => ch != ' ' && ch != '_' && ch != '-').ToArray()).ToLowerInvariant();
        }

        /// <summary>Arranges the grid for the current template (or back to defaults) and republishes the rows.</summary>
        private void OnListTemplateChanged(List<string> skippedColumns)
        {
            // Open popups may list the old columns, so they are closed.
            columnPickerPopup.IsOpen = false;
            sortPopup.IsOpen = false;
            // Sort levels refer to columns that may no longer exist, so they are dropped.
            _productSortLevels.Clear();

            ApplyTemplateColumnLayout();
            templateHeaderText.Text = _activeTemplate == null ? "Template" : "Template: " + Shorten(_activeTemplate.Name, 32);
            templateHeaderBtn.ToolTip = _activeTemplate == null
                ? "Use a schedule from this Revit project as the list's format (its columns, order and headings)."
                : "The list uses the columns of \"" + _activeTemplate.Name + "\". Click to pick another schedule or go back to the default columns.";

            // Loaded rows are rebuilt so configured and extra template columns get their values;
            // with nothing loaded, only the empty display is refreshed.
            if (_loadedElementUids.Count > 0)
                ReloadRowsFromLoadedElements();
            else
                ApplyProductSort();

            if (skippedColumns != null && skippedColumns.Count > 0)
                VELVERENDialog.ShowInfo("These template columns are calculated by the schedule itself (formulas, percentages, room / project information…) and can't be shown in the list. Create Schedule with this template still shows them:\n• " + string.Join("\n• ", skippedColumns.Distinct()),
                    "Schedule Template");
        }

        /// <summary>Shows the grid in template order when a template is active — reusing configured columns by key — or the plain configured layout otherwise.</summary>
        private void ApplyTemplateColumnLayout()
        {
            // Starts from the configured columns; clearing the extra-column maps matches
            // BuildProductColumns having just removed those grid columns.
            BuildProductColumns();
            // User-added extra columns are dropped on every template change, and the template's
            // own extras are re-added below.
            _extraColumnNames.Clear();
            _extraColumnLabels.Clear();
            _extraColumnGridColumns.Clear();
            // Without a template the configured layout, including each column's Visible flag, is
            // final.
            if (_templateColumns == null) return;

            var ordered = new List<DataGridColumn>();
            foreach (var tc in _templateColumns)
            {
                DataGridColumn column;
                if (tc.IsConfigured)
                {
                    // Configured columns are reused by key and forced visible even if their
                    // Visible flag would hide them.
                    column = _columnKeys.FirstOrDefault(kv => string.Equals(kv.Value, tc.Key, StringComparison.OrdinalIgnoreCase)).Key;
                    if (column == null) continue;
                    column.Visibility = Visibility.Visible;
                }
                else
                {
                    // Template-only parameters become extra columns without values; the reload
                    // that follows fills them through BuildProductRows.
                    AddExtraColumn(tc.Key, tc.Header, productsGrid.Columns.Count, populate: false);
                    if (!_extraColumnGridColumns.TryGetValue(tc.Key, out column)) continue;
                }
                // Headers are overwritten after the lookup, so the match still used the configured
                // key.
                column.Header = tc.Header; // the template's own wording wins
                ordered.Add(column);
            }

            // Columns the template doesn't have are hidden, not removed.
            foreach (var hidden in _columnKeys.Keys.Where(c => !ordered.Contains(c)))
                hidden.Visibility = Visibility.Collapsed;

            // Display order follows the template from position 1 onward.
            for (int i = 0; i < ordered.Count; i++)
                ordered[i].DisplayIndex = i + 1; // position 0 stays pinned on the expander button
        }

        /// <summary>Rebuilds the loaded rows from their elements with the current column setup (e.g. after a template is applied).</summary>
        private void ReloadRowsFromLoadedElements()
        {
            // Snapshots taken on the UI thread for the queued rebuild.
            var uids = _loadedElementUids.ToList();
            var extras = _extraColumnNames.ToList();
            var included = _templateConfigColumns?.ToList();
            ShowLoading("Rebuilding the list…");

            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument.Document;
                var collector = new BusbarQuantityCollector(doc);
                // Elements deleted since loading drop out here, and the published UID list shrinks
                // to match.
                var elements = uids.Select(uid => doc.GetElement(uid)).Where(el => el != null).ToList();
                var products = MeasureStage(doc, "Group products", () => collector.BuildProductRows(elements, extras, included));

                Dispatcher.Invoke(() =>
                {
                    HideLoading();
                    // Routes are passed as null, so PublishLoadedRows marks them for rebuild when
                    // the route tab is shown.
                    PublishLoadedRows(elements.Select(el => el.UniqueId).ToList(), products, null);
                });
            });
        }

        /// <summary>
        /// Truncates to at most max characters including the ellipsis. Example: a 40-character name
        /// with max 32 becomes its first 31 characters plus "…". Null or short text is returned
        /// unchanged.
        /// </summary>
        private static string Shorten(string text, int max)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= max) return text;
            // Assumes max is at least 1; max - 1 characters are kept.
            return text.Substring(0, max - 1) + "…";
        }

        // ================================================================ nested types

        private class ColumnPickerItem
        {
            /// <summary>
            /// Bound by the browse list and read by the search filter.
            /// </summary>
            public string ParameterName { get; set; }
        }

        private class ExtraColumnListItem
        {
            public string ParameterName { get; set; }
            public string Label { get; set; }
        }

        /// <summary>
        /// One applied sort level; Key is a row value key from _columnKeys.
        /// </summary>
        private sealed class SortLevel
        {
            public string Key;
            public ListSortDirection Direction;
        }

        /// <summary>
        /// Row of the sort editor popup; Options is shared by all rows and rebuilt by
        /// RefreshSortLevelsList.
        /// </summary>
        private sealed class SortLevelItem
        {
            public string Label { get; set; }
            public List<SortColumnOption> Options { get; set; }
            public string Key { get; set; }
            /// <summary>
            /// 0 means Ascending and 1 Descending, the indexes into Directions.
            /// </summary>
            public int DirectionIndex { get; set; }
            /// <summary>
            /// A new array on each read; it only feeds the direction combo.
            /// </summary>
            public string[] Directions => new[] { "Ascending", "Descending" };
        }

        /// <summary>
        /// ToString returns Header, so a combo showing these objects displays the column heading.
        /// </summary>
        private sealed class SortColumnOption
        {
            public string Key { get; set; }
            public string Header { get; set; }
            public override string ToString() => Header;
        }

        /// <summary>
        /// One named, expandable group of entries in the properties panel.
        /// </summary>
        private class PropertyGroupViewModel
        {
            public string Name { get; set; }
            public ObservableCollection<BusbarPropertyEntry> Items { get; set; }
            public bool IsExpanded { get; set; }
        }

        /// <summary>
        /// A template column resolved to a list key; IsConfigured tells whether it reuses a
        /// configured column or needs an extra parameter column.
        /// </summary>
        private sealed class TemplateColumn
        {
            public string Key { get; set; }
            public string Header { get; set; }
            public bool IsConfigured { get; set; }
        }

        /// <summary>
        /// ObservableCollection whose bulk replace raises ONE reset notification instead of a
        /// per-item storm.
        /// </summary>
        private sealed class BatchCollection<T> : ObservableCollection<T>
        {
            /// <summary>
            /// Writes through the protected Items list, which raises no per-item events, then
            /// announces the whole change once with a Reset. A null sequence just empties the
            /// collection.
            /// </summary>
            public void ReplaceAll(IEnumerable<T> values)
            {
                // Clearing Items directly skips ObservableCollection's own Clear notification, so
                // the grid sees only the single Reset below.
                Items.Clear();
                if (values != null)
                    foreach (var value in values) Items.Add(value);
                // "Count" and "Item[]" are the property names ObservableCollection itself raises,
                // so bindings to the count or indexer update as well.
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                    System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
