/*
 * A WPF modal where the user picks one product group with radio buttons and checks products of
 * that group, then either confirms a sync selection or asks for an override; results are read from
 * the public properties after the dialog closes. Loading builds the radios, loads the first group,
 * then applies the search filter and rebuilds the list rows. Every checkbox handler changes
 * _checkedProductIds, the one record of what is checked. RefreshCheckboxStates and
 * SyncSelectAllCheckboxState then copy that set back into the UI while _suppressEvents is raised.
 * UsedProductIds and ProjectRevisionByProductId are read when the window loads and rows are built,
 * so the caller sets them before showing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Sync Busbar Parameters modal — product group radios with a multi-select product list.
    /// Returns either the picked products or an explicit Override request.
    /// </summary>
    public partial class SyncBusbarParametersForm : Window
    {
        /// <summary>
        /// Set to the active group by both the Sync and the Override buttons; stays null when the
        /// dialog is cancelled.
        /// </summary>
        public BusbarMainProductGroup SelectedGroup { get; private set; }
        public List<BusbarPluginProduct> SelectedProducts { get; private set; } = new List<BusbarPluginProduct>();
        /// <summary>
        /// Only the Override button sets this to true; after Sync or Cancel it stays false.
        /// </summary>
        public bool OverrideRequested { get; private set; }
        /// <summary>Filled when Override: the checked products of the active group that are used in the project.</summary>
        public List<BusbarPluginProduct> OverrideProducts { get; private set; } = new List<BusbarPluginProduct>();
        /// <summary>Ids of products currently used by busbars in the project (from document scan).</summary>
        public ISet<int> UsedProductIds { get; set; } = new HashSet<int>();
        /// <summary>Project revision currently on any specimen of each product (from document scan).</summary>
        public Dictionary<int, string> ProjectRevisionByProductId { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Active-status products of the active group, sorted by name and unaffected by the search
        /// box; both result lists are drawn from here, so checked products hidden by a search still
        /// count.
        /// </summary>
        private List<BusbarPluginProduct> _currentProducts = new List<BusbarPluginProduct>();
        /// <summary>
        /// Checked ids survive search changes, because rows are rebuilt from this set, but are
        /// cleared whenever another group is loaded.
        /// </summary>
        private readonly HashSet<int> _checkedProductIds = new HashSet<int>();
        /// <summary>
        /// The rows currently shown; the three bulk checkboxes act only on these products.
        /// </summary>
        private List<BusbarPluginProduct> _filteredProducts = new List<BusbarPluginProduct>();
        private BusbarMainProductGroup _activeGroup;
        /// <summary>
        /// Raised while code writes IsChecked or the search text, so the Checked, Unchecked and
        /// TextChanged handlers do not treat those writes as user input and feed back into the set.
        /// </summary>
        private bool _suppressEvents;

        public SyncBusbarParametersForm()
        {
            InitializeComponent();
            // Never exceed the visible screen.
            MaxHeight = SystemParameters.WorkArea.Height;
            MaxWidth = SystemParameters.WorkArea.Width;
            // Building happens on Loaded rather than in the constructor, so properties the caller
            // assigns after construction are already in place.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The in-project bulk checkbox is usable only when the document scan found at least
            // one used product.
            selectInProjectCheckbox.IsEnabled = UsedProductIds != null && UsedProductIds.Count > 0;
            BuildProductGroupRadios();
        }

        private void BuildProductGroupRadios()
        {
            groupPanel.Children.Clear();

            // Groups compare Status as the string "1", while products compare it as the integer 1;
            // groups without a SortIndex sort after all indexed ones, and ties sort by name.
            var groups = PluginDataStore.MainProductGroups
                .Where(g => g.Status == "1")
                .OrderBy(g => g.SortIndex ?? int.MaxValue)
                .ThenBy(g => g.ProductGroupName)
                .ToList();

            // With no active groups a note is shown instead, no group is loaded and _activeGroup
            // stays null.
            if (groups.Count == 0)
            {
                groupPanel.Children.Add(new TextBlock
                {
                    Text = "No product groups available",
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8D, 0x8F))
                });
                return;
            }

            bool first = true;
            foreach (var group in groups)
            {
                // IsChecked is set in the initializer before the Checked handler is attached, so
                // checking the first radio raises no event here.
                var rb = new RadioButton
                {
                    Content = group.ProductGroupName,
                    Tag = group,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 13,
                    Style = (Style)FindResource("SyncRadio"),
                    Margin = new Thickness(0, 0, 0, 6),
                    IsChecked = first
                };
                rb.Checked += GroupRadio_Checked;
                groupPanel.Children.Add(rb);
                first = false;
            }

            // The first group is loaded explicitly because its radio was checked before its
            // handler existed.
            if (groups.Count > 0) LoadProductsForGroup(groups[0]);
        }

        private void GroupRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Only Checked is handled; radios sharing the panel are mutually exclusive, so each
            // switch raises Checked once on the newly chosen group.
            if (!(sender is RadioButton rb)) return;
            if (!(rb.Tag is BusbarMainProductGroup group)) return;
            LoadProductsForGroup(group);
        }

        private void LoadProductsForGroup(BusbarMainProductGroup group)
        {
            _activeGroup = group;
            // Switching groups drops the whole selection, including products checked in the
            // previous group.
            _checkedProductIds.Clear();

            _currentProducts = PluginDataStore.Products
                .Where(p => p.ProductsGroupId == group.Id && p.Status == 1)
                .OrderBy(p => p.ProductName)
                .ToList();

            // Clearing the box raises TextChanged only if it held text, so the filter is also
            // applied directly to cover a box that was already empty.
            productSearchBox.Text = string.Empty;
            ApplyFilter(string.Empty);
            UpdateSyncEnabled();
        }

        // --- Search --------------------------------------------------------

        private void ProductSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            string term = (sender as TextBox)?.Text ?? string.Empty;
            // The placeholder overlay shows only while the box is empty.
            productSearchPlaceholder.Visibility = string.IsNullOrEmpty(term)
                ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter(term);
        }

        private void ApplyFilter(string term)
        {
            // A blank or whitespace-only term shows a copy of all group products; otherwise the
            // products that match the term.
            _filteredProducts = string.IsNullOrWhiteSpace(term)
                ? new List<BusbarPluginProduct>(_currentProducts)
                : _currentProducts.Where(p => MatchesTerm(p, term)).ToList();

            RebuildProductList();
            SyncSelectAllCheckboxState();
        }

        private static bool MatchesTerm(BusbarPluginProduct p, string term)
        {
            // Case-insensitive substring test on one field; a null or empty field never matches,
            // so a term such as "bar" matches a name like "Busbar 100".
            bool C(string s) => !string.IsNullOrEmpty(s) && s.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
            if (string.IsNullOrEmpty(term)) return true;
            return C(p.ProductName) || C(p.ProductSymbolName)
                || C(p.ProductNickname) || C(p.ProductNumber);
        }

        private void RebuildProductList()
        {
            productListBox.Items.Clear();
            foreach (var product in _filteredProducts)
            {
                // IsChecked is set before the handlers are attached, so rebuilding rows fires no
                // toggles and leaves the checked set untouched.
                var cb = new CheckBox
                {
                    Tag = product,
                    Style = (Style)FindResource("SyncCheck"),
                    IsChecked = _checkedProductIds.Contains(product.Id),
                    Content = BuildProductLabel(product),
                    VerticalAlignment = VerticalAlignment.Top
                };
                cb.Checked += ProductCheckbox_Toggled;
                cb.Unchecked += ProductCheckbox_Toggled;

                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The version badge gets a fixed 310-pixel column and the checkbox label takes the
                // remaining width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
                row.Children.Add(cb);

                var versionLabel = BuildVersionLabel(product);
                Grid.SetColumn(versionLabel, 1);
                row.Children.Add(versionLabel);

                // The row's Tag holds its checkbox, so RefreshCheckboxStates can reach each
                // checkbox without walking the visual tree.
                productListBox.Items.Add(new ListBoxItem { Content = row, Tag = cb, Focusable = false });
            }

            productListTitle.Text = $"Products ({_filteredProducts.Count})";
            // The outdated bulk checkbox is enabled only if some visible product is both used in
            // the project and outdated.
            selectOutdatedCheckbox.IsEnabled =
                _filteredProducts.Any(p => UsedProductIds != null
                    && UsedProductIds.Contains(p.Id) && IsOutdated(p));
        }

        private static StackPanel BuildProductLabel(BusbarPluginProduct p)
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical };
            panel.Children.Add(new TextBlock
            {
                Text = p.ProductName ?? "(unnamed)",
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A))
            });
            // The italic second line prefers the nickname, falls back to the symbol name, and is
            // left out when both are empty.
            string sub = !string.IsNullOrEmpty(p.ProductNickname) ? p.ProductNickname : p.ProductSymbolName;
            if (!string.IsNullOrEmpty(sub))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontStyle = FontStyles.Italic,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8D, 0x8F)),
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }
            return panel;
        }

        // --- Checkbox events -----------------------------------------------

        private void ProductCheckbox_Toggled(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            if (!(sender is CheckBox cb)) return;
            if (!(cb.Tag is BusbarPluginProduct p)) return;

            // Any value other than true, including the indeterminate null, counts as unchecked.
            if (cb.IsChecked == true) _checkedProductIds.Add(p.Id);
            else _checkedProductIds.Remove(p.Id);

            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        private void SelectAllCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            // Only visible products are added; for example, with 8 products of which a search
            // shows 3, checking Select all marks just those 3 and the other 5 keep their state.
            foreach (var p in _filteredProducts) _checkedProductIds.Add(p.Id);
            RefreshCheckboxStates();
            UpdateSyncEnabled();
        }

        private void SelectAllCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            // Unchecking removes only the visible products, so hidden checked products stay
            // checked.
            foreach (var p in _filteredProducts) _checkedProductIds.Remove(p.Id);
            RefreshCheckboxStates();
            UpdateSyncEnabled();
        }

        private void SelectInProjectCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            // Without scan data there is nothing to select, and the checkbox is disabled anyway
            // from loading.
            if (UsedProductIds == null || UsedProductIds.Count == 0) return;
            foreach (var p in _filteredProducts)
                if (UsedProductIds.Contains(p.Id)) _checkedProductIds.Add(p.Id);
            RefreshCheckboxStates();
            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        private void SelectInProjectCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            if (UsedProductIds == null || UsedProductIds.Count == 0) return;
            foreach (var p in _filteredProducts)
                if (UsedProductIds.Contains(p.Id)) _checkedProductIds.Remove(p.Id);
            RefreshCheckboxStates();
            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        private void RefreshCheckboxStates()
        {
            // Writing IsChecked below would otherwise raise ProductCheckbox_Toggled for each row.
            _suppressEvents = true;
            try
            {
                foreach (var item in productListBox.Items)
                {
                    if (!(item is ListBoxItem lbi)) continue;
                    if (!(lbi.Tag is CheckBox cb)) continue;
                    if (cb.Tag is BusbarPluginProduct p)
                        cb.IsChecked = _checkedProductIds.Contains(p.Id);
                }
            }
            finally { _suppressEvents = false; }
        }

        private void SyncSelectAllCheckboxState()
        {
            _suppressEvents = true;
            try
            {
                int total = _filteredProducts.Count;
                int checkedCount = _filteredProducts.Count(p => _checkedProductIds.Contains(p.Id));
                // Three-state summary of the visible rows: none checked or nothing shown gives
                // false, all checked gives true, and some checked gives null (indeterminate), for
                // example 3 of 5.
                selectAllCheckbox.IsChecked = total == 0 ? false
                    : checkedCount == 0 ? false
                    : checkedCount == total ? true
                    : (bool?)null;

                var inProject = _filteredProducts
                    .Where(p => UsedProductIds != null && UsedProductIds.Contains(p.Id)).ToList();
                var outdated = inProject.Where(IsOutdated).ToList();
                // An empty group, such as no visible product in the project, gives false because
                // SelectionState counts zero checked.
                selectInProjectCheckbox.IsChecked = SelectionState(inProject);
                selectOutdatedCheckbox.IsChecked = SelectionState(outdated);
            }
            finally { _suppressEvents = false; }
        }

        private bool? SelectionState(List<BusbarPluginProduct> products)
        {
            int checkedCount = products.Count(p => _checkedProductIds.Contains(p.Id));
            if (checkedCount == 0) return false;
            // Same rule as Select all: all checked gives true and a partial selection gives null.
            return checkedCount == products.Count ? true : (bool?)null;
        }

        // --- Version badge --------------------------------------------------

        /// <summary>Project revision for a product (from the document scan), or null when none is known.</summary>
        private string ProjectRevisionOf(BusbarPluginProduct p)
        {
            // Null when no scan data was supplied or the product has no recorded revision.
            return ProjectRevisionByProductId != null && ProjectRevisionByProductId.TryGetValue(p.Id, out var rev)
                            ? rev
                            : null;
        }

        /// <summary>True when the project revision is older than the catalog version.</summary>
        private bool IsOutdated(BusbarPluginProduct p)
        {
            // A product counts as outdated only when VersionHelper rates its project revision
            // against the catalog version as UpdateRequired.
            return VersionHelper.GetStatus(ProjectRevisionOf(p), p.Version)
                == VersionHelper.FamilyVersionStatus.UpdateRequired;
        }

        /// <summary>Project revision (families in document) compared against the catalog version.</summary>
        private StackPanel BuildVersionLabel(BusbarPluginProduct p)
        {
            string projectRevision = ProjectRevisionOf(p);   // null = no revision known
            string dbVersion = p.Version;
            var status = VersionHelper.GetStatus(projectRevision, dbVersion);

            string text;
            Color color;
            // Each comparison status picks the badge text and color; the project and catalog
            // versions are shown where the status uses them.
            switch (status)
            {
                case VersionHelper.FamilyVersionStatus.UpdateRequired:
                    text = $"Update required   {projectRevision} → {dbVersion}";
                    color = Color.FromRgb(0xDA, 0x29, 0x1C);
                    break;
                case VersionHelper.FamilyVersionStatus.UpToDate:
                    text = $"Up to date   ({projectRevision})";
                    color = Color.FromRgb(0x2E, 0x7D, 0x32);
                    break;
                case VersionHelper.FamilyVersionStatus.NewerThanDatabase:
                    text = $"Newer than catalog   ({projectRevision} > {dbVersion})";
                    color = Color.FromRgb(0xE6, 0x8A, 0x00);
                    break;
                // Every other status, including no known project revision, gets a grey note that
                // depends on whether the catalog has a version.
                default:
                    text = string.IsNullOrWhiteSpace(dbVersion)
                        ? "No version in catalog"
                        : $"No revision on instances   (catalog: {dbVersion})";
                    color = Color.FromRgb(0x8A, 0x8D, 0x8F);
                    break;
            }

            // Products not used in the project are labelled as such, whatever their version status.
            if (UsedProductIds == null || !UsedProductIds.Contains(p.Id))
            {
                text = "Not used in project";
                color = Color.FromRgb(0x8A, 0x8D, 0x8F);
            }

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
            stack.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Right,
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 13,
                FontWeight = status == VersionHelper.FamilyVersionStatus.UpdateRequired
                    ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(color),
                Margin = new Thickness(0, 1, 0, 0)
            });
            return stack;
        }

        private void SelectOutdatedCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            // Uses the same test as the row badges and the enabled state of this checkbox: used in
            // the project and rated UpdateRequired.
            foreach (var p in _filteredProducts)
                if (UsedProductIds != null && UsedProductIds.Contains(p.Id) && IsOutdated(p))
                    _checkedProductIds.Add(p.Id);
            RefreshCheckboxStates();
            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        private void SelectOutdatedCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            // Unchecking removes only visible outdated products and leaves any other checks in
            // place.
            foreach (var p in _filteredProducts)
                if (UsedProductIds != null && UsedProductIds.Contains(p.Id) && IsOutdated(p))
                    _checkedProductIds.Remove(p.Id);
            RefreshCheckboxStates();
            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        // --- Buttons --------------------------------------------------------

        private void UpdateOverrideEnabled()
        {
            // Override needs at least one checked product of the active group that is also used in
            // the project, whether or not it is visible.
            OverrideBtn.IsEnabled = _currentProducts.Any(p =>
                _checkedProductIds.Contains(p.Id) && UsedProductIds != null && UsedProductIds.Contains(p.Id));
        }

        private void OverrideBtn_Click(object sender, RoutedEventArgs e)
        {
            SelectedGroup = _activeGroup;
            OverrideRequested = true;
            // Only checked products that are used in the project are kept; SelectedProducts is
            // left as it was.
            OverrideProducts = _currentProducts
                .Where(p => _checkedProductIds.Contains(p.Id) && UsedProductIds != null && UsedProductIds.Contains(p.Id))
                .ToList();
            // Setting DialogResult is what ShowDialog returns to the caller; WPF allows it only on
            // a window opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void UpdateSyncEnabled()
        {
            UpdateOverrideEnabled();
            SyncSelectAllCheckboxState();
            // The count includes checked products hidden by the current search, so the counter can
            // exceed the visible rows.
            int c = _checkedProductIds.Count;
            SyncBtn.IsEnabled = c > 0;
            selectionCounter.Text = c > 0 ? $"{c} selected" : string.Empty;
        }

        private void SyncBtn_Click(object sender, RoutedEventArgs e)
        {
            SelectedGroup = _activeGroup;
            // Built from the full group list, so checked products hidden by a search are included,
            // in product-name order.
            SelectedProducts = _currentProducts
                .Where(p => _checkedProductIds.Contains(p.Id))
                .ToList();
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // A false result leaves every result property unchanged.
            DialogResult = false;
            Close();
        }
    }
}
