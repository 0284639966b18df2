using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Helpers;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// Modal form that lets the user pick which Busbar product(s) to sync.
    /// Each product group has its own tab-like radio button; clicking one of
    /// them reloads the product list below with checkboxes. The Sync button
    /// stays disabled until at least one product is checked.
    /// </summary>
    public partial class SyncBusbarParametersForm : Window
    {
        private BusbarMainProductGroup _activeGroup;
        private List<BusbarPluginProduct> _currentProducts = new List<BusbarPluginProduct>();
        private List<BusbarPluginProduct> _filteredProducts = new List<BusbarPluginProduct>();

        // Product ID -> check state for the active group. Rows hidden by the
        // search filter are simply not rendered but their check state survives.
        private readonly HashSet<int> _checkedProductIds = new HashSet<int>();
        /// <summary>
        /// Set only while code writes IsChecked on row or header checkboxes. It stops the handlers
        /// from firing again and changing _checkedProductIds in the middle of an update.
        /// </summary>
        private bool _suppressEvents;

        public BusbarMainProductGroup SelectedGroup { get; private set; }
        public List<BusbarPluginProduct> SelectedProducts { get; private set; } = new List<BusbarPluginProduct>();

        /// <summary>Catalog product IDs that already have at least one instance
        /// in the active project. Used to back the "Select products from group
        /// in project" checkbox. Empty / null when no project document is open.</summary>
        public System.Collections.Generic.ISet<int> UsedProductIds { get; set; } = new System.Collections.Generic.HashSet<int>();

        /// <summary>Catalog product id -> the catalog-comparable version string of the
        /// busbar instances already placed in the project. Missing entry = no usable
        /// version for that product.</summary>
        public System.Collections.Generic.Dictionary<int, string> ProjectRevisionByProductId { get; set; } = new System.Collections.Generic.Dictionary<int, string>();

        /// <summary>Set when the user clicked the OVERRIDE button. Caller checks
        /// this flag together with SelectedProducts to run the overwrite-only flow.</summary>
        public bool OverrideRequested { get; private set; }

        /// <summary>Products checked at the time OVERRIDE was clicked (subset of the
        /// checkbox list, further limited to currently-used ones). Empty unless
        /// OverrideRequested is true.</summary>
        public System.Collections.Generic.List<BusbarPluginProduct> OverrideProducts { get; private set; } = new System.Collections.Generic.List<BusbarPluginProduct>();

        public SyncBusbarParametersForm()
        {
            InitializeComponent();
            // Caps the 900x640 window to the work area so it fits on small screens.
            MaxHeight = SystemParameters.WorkArea.Height;
            MaxWidth = SystemParameters.WorkArea.Width;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The "Select products from group in project" checkbox only makes sense
            // when there's something to select - disable it (and leave unchecked)
            // when no project busbars have been used yet.
            selectInProjectCheckbox.IsEnabled = UsedProductIds != null && UsedProductIds.Count > 0;

            BuildProductGroupRadios();
        }

        /// <summary>
        /// Collect non-decommissioned product groups from the catalog and render
        /// them as mutually-exclusive radio buttons. Selecting one reloads the
        /// product list.
        /// </summary>
        private void BuildProductGroupRadios()
        {
            groupPanel.Children.Clear();

            // Group Status is compared as the string "1", while product Status is the integer 1.
            // Groups with no SortIndex sort last, and ties are ordered by name.
            var groups = PluginDataStore.MainProductGroups
                .Where(g => g.Status == "1")
                .OrderBy(g => g.SortIndex ?? int.MaxValue)
                .ThenBy(g => g.ProductGroupName)
                .ToList();

            if (groups.Count == 0)
            {
                groupPanel.Children.Add(new TextBlock
                {
                    Text = "No product groups available",
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(138, 141, 143))
                });
                return;
            }

            bool first = true;
            foreach (var g in groups)
            {
                var rb = new RadioButton
                {
                    Content = g.ProductGroupName,
                    Tag = g,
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

            // Activate the first (sorted) group's products by default.
            if (groups.Count > 0)
            {
                LoadProductsForGroup(groups[0]);
            }
        }

        private void GroupRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is BusbarMainProductGroup grp)
            {
                LoadProductsForGroup(grp);
            }
        }

        private void LoadProductsForGroup(BusbarMainProductGroup group)
        {
            _activeGroup = group;
            // The counter and the Sync button go by _checkedProductIds.Count, so ids from the
            // previous group must not carry over.
            _checkedProductIds.Clear(); // fresh selection per group

            _currentProducts = PluginDataStore.Products
                .Where(p => p.ProductsGroupId == group.Id && p.Status == 1)
                .OrderBy(p => p.ProductName)
                .ToList();

            productSearchBox.Text = string.Empty;
            ApplyFilter(string.Empty);
            UpdateSyncEnabled();
        }

        private void ProductSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            var text = (sender as TextBox)?.Text ?? string.Empty;
            // The placeholder sits over the TextBox and ignores hit tests, so it only has to be
            // shown or hidden here.
            productSearchPlaceholder.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            ApplyFilter(text);
        }

        /// <summary>
        /// Applies the current search string by filtering on product name /
        /// symbol name / nickname / product number with a case-insensitive
        /// substring match, then re-rendering the list. An empty term shows all
        /// products.
        /// </summary>
        private void ApplyFilter(string term)
        {
            // A whitespace-only term counts as empty, so "  " shows every product instead of
            // searching for spaces.
            _filteredProducts = string.IsNullOrWhiteSpace(term)
                ? new List<BusbarPluginProduct>(_currentProducts)
                : _currentProducts.Where(p => MatchesTerm(p, term)).ToList();

            RebuildProductList();
            SyncSelectAllCheckboxState();
        }

        private static bool MatchesTerm(BusbarPluginProduct p, string term)
        {
            // Null or empty fields never match. Matching is an ordinal, case-insensitive substring
            // test, so "bar" matches "Busbar".
            bool contains(string s) => !string.IsNullOrEmpty(s) && s.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
            if (string.IsNullOrEmpty(term)) return true;
            return contains(p.ProductName)
                || contains(p.ProductSymbolName)
                || contains(p.ProductNickname)
                || contains(p.ProductNumber);
        }

        private void RebuildProductList()
        {
            productListBox.Items.Clear();

            foreach (var p in _filteredProducts)
            {
                // IsChecked is set in the initializer before the Toggled handlers are attached.
                // Rebuilding the list after a filter change therefore restores row state without
                // touching _checkedProductIds.
                var cb = new CheckBox
                {
                    Tag = p,
                    Style = (Style)FindResource("SyncCheck"),
                    IsChecked = _checkedProductIds.Contains(p.Id),
                    Content = BuildProductLabel(p),
                    VerticalAlignment = VerticalAlignment.Top
                };
                cb.Checked += ProductCheckbox_Toggled;
                cb.Unchecked += ProductCheckbox_Toggled;

                // Product checkbox on the left, version status on the right.
                var rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The status column has a fixed width, so the name column takes the rest and
                // wraps.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
                rowGrid.Children.Add(cb);

                var versionPanel = BuildVersionLabel(p);
                Grid.SetColumn(versionPanel, 1);
                rowGrid.Children.Add(versionPanel);

                productListBox.Items.Add(new ListBoxItem
                {
                    Content = rowGrid,
                    Tag = cb,
                    Focusable = false // only the CheckBox inside receives focus
                });
            }

            // Counts visible rows only, not the whole group.
            productListTitle.Text = $"Products ({_filteredProducts.Count})";
            // Recomputed on each rebuild. The header is enabled only while some visible product is
            // both used in the project and needs an update.
            selectOutdatedCheckbox.IsEnabled = _filteredProducts.Any(p =>
                UsedProductIds != null && UsedProductIds.Contains(p.Id) && IsOutdated(p));
        }

        private static StackPanel BuildProductLabel(BusbarPluginProduct p)
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical };

            panel.Children.Add(new TextBlock
            {
                Text = p.ProductName ?? "(unnamed)",
                TextWrapping = TextWrapping.Wrap, // fill the column, no ellipsis
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26))
            });

            // The nickname is preferred over the symbol name. If both are empty, there is no
            // second line.
            var subtitle = !string.IsNullOrEmpty(p.ProductNickname) ? p.ProductNickname : p.ProductSymbolName;
            if (!string.IsNullOrEmpty(subtitle))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontStyle = FontStyles.Italic,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(138, 141, 143)),
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }

            return panel;
        }

        private void ProductCheckbox_Toggled(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            if (!(sender is CheckBox cb) || !(cb.Tag is BusbarPluginProduct p)) return;

            if (cb.IsChecked == true) _checkedProductIds.Add(p.Id);
            else _checkedProductIds.Remove(p.Id);

            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        /// <summary>Master-checkbox click selects (or clears) every visible product,
        /// regardless of in-project status.</summary>
        private void SelectAllCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            // Only visible rows are added or removed. Rows hidden by the search keep their state.
            // With 3 hidden rows ticked and 5 visible, "Select all" gives 8 selected, not 5.
            foreach (var p in _filteredProducts) _checkedProductIds.Add(p.Id);
            // Writes the new state onto the visible rows with events suppressed, so each row's
            // Toggled handler does not run.
            RefreshCheckboxStates();
            UpdateSyncEnabled();
        }

        private void SelectAllCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            foreach (var p in _filteredProducts) _checkedProductIds.Remove(p.Id);
            RefreshCheckboxStates();
            UpdateSyncEnabled();
        }

        /// <summary>Checking "Select products from group in project" ticks every visible
        /// product that already has an instance placed in the open project.
        /// Unchecking clears exactly those, leaving manual selections elsewhere intact.</summary>
        private void SelectInProjectCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            // Also guarded in code because the checkbox is only disabled, and the set may be null.
            if (UsedProductIds == null || UsedProductIds.Count == 0) return;
            foreach (var p in _filteredProducts)
            {
                if (UsedProductIds.Contains(p.Id)) _checkedProductIds.Add(p.Id);
            }
            RefreshCheckboxStates();
            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        private void SelectInProjectCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            if (UsedProductIds == null || UsedProductIds.Count == 0) return;
            foreach (var p in _filteredProducts)
            {
                if (UsedProductIds.Contains(p.Id)) _checkedProductIds.Remove(p.Id);
            }
            RefreshCheckboxStates();
            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        private void RefreshCheckboxStates()
        {
            _suppressEvents = true;
            try
            {
                // Only the visible/filtered set exists as CheckBoxes.
                foreach (ListBoxItem item in productListBox.Items)
                {
                    if (item?.Tag is CheckBox cb && cb.Tag is BusbarPluginProduct p)
                    {
                        cb.IsChecked = _checkedProductIds.Contains(p.Id);
                    }
                }
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>Derives the three header checkboxes' states from the current selection,
        /// scoped to the visible/filtered rows only: unchecked when none are selected,
        /// checked when all are, indeterminate when some are.</summary>
        private void SyncSelectAllCheckboxState()
        {
            // The header checkboxes are set here from code, and their Checked/Unchecked handlers
            // would otherwise run and change the selection. For example, writing false into
            // "Select products from group in project" would clear every visible in-project
            // product. Setting a header to null raises only the Indeterminate event, which has no
            // handler. Clicking a header that shows indeterminate moves it to unchecked, so that
            // click runs the clearing handler.
            _suppressEvents = true;
            try
            {
                int total = _filteredProducts.Count;
                int checkedCount = _filteredProducts.Count(p => _checkedProductIds.Contains(p.Id));
                // With no visible rows, the header shows unchecked, not checked.
                if (total == 0)
                {
                    selectAllCheckbox.IsChecked = false;
                }
                else if (checkedCount == 0)
                {
                    selectAllCheckbox.IsChecked = false;
                }
                else if (checkedCount == total)
                {
                    selectAllCheckbox.IsChecked = true;
                }
                else
                {
                    selectAllCheckbox.IsChecked = null; // tri-state header: some, not all, visible checked
                }

                var projectVisible = _filteredProducts
                    .Where(p => UsedProductIds != null && UsedProductIds.Contains(p.Id))
                    .ToList();
                // Same test as the Checked/Unchecked handlers, so the header state agrees with
                // what clicking it would tick or clear.
                var outdatedVisible = projectVisible.Where(IsOutdated).ToList();

                selectInProjectCheckbox.IsChecked = SelectionState(projectVisible);
                selectOutdatedCheckbox.IsChecked = SelectionState(outdatedVisible);
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>Tri-state of a (possibly empty) target set against the current selection:
        /// none checked (or an empty set) → Unchecked (false); every item checked → Checked
        /// (true); some but not all → Indeterminate (null).</summary>
        private bool? SelectionState(List<BusbarPluginProduct> products)
        {
            int total = products.Count;
            int checkedInSet = products.Count(p => _checkedProductIds.Contains(p.Id));
            // An empty target set yields false, not a vacuous true. A header with nothing to act
            // on therefore shows unchecked.
            if (checkedInSet == 0) return false;
            if (checkedInSet != total) return null;
            return true;
        }

        /// <summary>Normalised catalog-comparable version string for one of the project's
        /// busbar instances, or null when no usable version was found for it.</summary>
        private string ProjectRevisionOf(BusbarPluginProduct p)
        {
            // A null map or a missing entry gives null, which GetStatus receives as the project
            // revision.
            return ProjectRevisionByProductId != null && ProjectRevisionByProductId.TryGetValue(p.Id, out var v) ? v : null;
        }

        private bool IsOutdated(BusbarPluginProduct p)
        {
            // Only UpdateRequired counts as outdated. Newer-than-catalog and unknown versions do
            // not.
            return VersionHelper.GetStatus(ProjectRevisionOf(p), p.Version) == VersionHelper.FamilyVersionStatus.UpdateRequired;
        }

        /// <summary>Renders the current/required version status for a listed product
        /// (green up-to-date, red update required, amber newer-than-database, grey
        /// otherwise).</summary>
        private StackPanel BuildVersionLabel(BusbarPluginProduct p)
        {
            string projectRevision = ProjectRevisionOf(p);
            string catalogVersion = p.Version;
            VersionHelper.FamilyVersionStatus status = VersionHelper.GetStatus(projectRevision, catalogVersion);

            string label;
            Color color;
            switch (status)
            {
                case VersionHelper.FamilyVersionStatus.UpdateRequired:
                    label = "Update required   " + projectRevision + " → " + catalogVersion;
                    color = Color.FromRgb(218, 41, 28);
                    break;
                case VersionHelper.FamilyVersionStatus.UpToDate:
                    label = "Up to date   (" + projectRevision + ")";
                    color = Color.FromRgb(46, 125, 50);
                    break;
                case VersionHelper.FamilyVersionStatus.NewerThanDatabase:
                    label = $"Newer than catalog   ({projectRevision} > {catalogVersion})";
                    color = Color.FromRgb(230, 138, 0);
                    break;
                default:
                    // Covers every status not handled above. The text depends only on whether the
                    // catalog version is blank.
                    label = string.IsNullOrWhiteSpace(catalogVersion) ? "No version in catalog" : "No revision on instances   (catalog: " + catalogVersion + ")";
                    color = Color.FromRgb(138, 141, 143);
                    break;
            }

            // A product with no instance in the project shows this label whatever the version
            // status, so a stray revision entry never shows as a status.
            if (UsedProductIds == null || !UsedProductIds.Contains(p.Id))
            {
                label = "Not used in project";
                color = Color.FromRgb(138, 141, 143);
            }

            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0)
            };
            panel.Children.Add(new TextBlock
            {
                Text = label,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Right,
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 13,
                FontWeight = status == VersionHelper.FamilyVersionStatus.UpdateRequired ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(color),
                Margin = new Thickness(0, 1, 0, 0)
            });
            return panel;
        }

        /// <summary>Like "Select products from group in project": checking it ticks every visible
        /// product used in the project that needs an update; unchecking clears exactly those,
        /// leaving any other ticked rows intact.</summary>
        private void SelectOutdatedCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            foreach (var p in _filteredProducts)
            {
                if (UsedProductIds != null && UsedProductIds.Contains(p.Id) && IsOutdated(p)) _checkedProductIds.Add(p.Id);
            }
            RefreshCheckboxStates();
            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        private void SelectOutdatedCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            foreach (var p in _filteredProducts)
            {
                if (UsedProductIds != null && UsedProductIds.Contains(p.Id) && IsOutdated(p)) _checkedProductIds.Remove(p.Id);
            }
            RefreshCheckboxStates();
            UpdateSyncEnabled();
            SyncSelectAllCheckboxState();
        }

        private void UpdateOverrideEnabled()
        {
            // Only enabled when at least one checked product is already used in the project.
            OverrideBtn.IsEnabled = _currentProducts.Any(p => _checkedProductIds.Contains(p.Id) && UsedProductIds != null && UsedProductIds.Contains(p.Id));
        }

        private void OverrideBtn_Click(object sender, RoutedEventArgs e)
        {
            SelectedGroup = _activeGroup;
            OverrideRequested = true;
            // Only products already placed in this project are overridden.
            OverrideProducts = _currentProducts
                .Where(p => _checkedProductIds.Contains(p.Id) && UsedProductIds != null && UsedProductIds.Contains(p.Id))
                .ToList();
            DialogResult = true;
            Close();
        }

        private void UpdateSyncEnabled()
        {
            // The Override state is refreshed together with Sync on every selection change. That
            // is why every selection path ends here.
            UpdateOverrideEnabled();
            SyncSelectAllCheckboxState();
            // This counts every checked product in the group, hidden rows included. It can exceed
            // the visible checked rows.
            int n = _checkedProductIds.Count;
            // Sync needs any checked product in the group, hidden rows included.
            SyncBtn.IsEnabled = n > 0;
            selectionCounter.Text = n > 0 ? $"{n} selected" : string.Empty;
        }

        private void SyncBtn_Click(object sender, RoutedEventArgs e)
        {
            SelectedGroup = _activeGroup;
            // Built from _currentProducts, not _filteredProducts. Checked rows hidden by the
            // search are synced too, in product-name order.
            SelectedProducts = _currentProducts.Where(p => _checkedProductIds.Contains(p.Id)).ToList();
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // IsCancel also routes Esc through this handler.
            DialogResult = false;
            Close();
        }
    }
}
