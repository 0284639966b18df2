using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Entegrations.SapDataManagerAPI;
using ProductModel = BusbarPluginV2_R27.Models.BusbarPluginProduct;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace BusbarPluginV2_R27.UI
{
    public partial class InsertModulesForm : Window
    {
        /// <summary>
        /// Null when the parameterless constructor is used; LoadPlacementLevels then shows no level
        /// choices, and CustomizeBtn_Click returns at once.
        /// </summary>
        private readonly UIApplication _application;
        /// <summary>
        /// When no group resolves, OnLoaded stops before building categories, and
        /// ComputeModulesForCategory would use -1 as the group id.
        /// </summary>
        private BusbarMainProductGroup _activeGroup;
        /// <summary>
        /// Index into _currentPictures of the picture on screen; ShowPicture clamps it to the list
        /// bounds.
        /// </summary>
        private int _picIndex = 0;
        /// <summary>
        /// Generation number for picture loads. ShowPicture, ClearProductInfo and window close
        /// increment it, and a download applies its bitmap only if the number it captured is still
        /// current.
        /// </summary>
        private int _imageRequest;
        /// <summary>
        /// Static, so the value survives between dialog instances. An empty string means "Picked
        /// point" was chosen last, and null means no choice has been made yet.
        /// </summary>
        private static string _lastLevelUniqueId;
        /// <summary>
        /// Static offset reused as the initial elevation text; it starts at 0 until an insert with
        /// a real level stores a value.
        /// </summary>
        private static double _lastElevationMm;
        /// <summary>
        /// Generation number for limits lookups; CancelSapLookup increments it so any lookup still
        /// running drops its result.
        /// </summary>
        private int _sapRequest;
        /// <summary>
        /// Result of the latest completed lookup. It stays null while loading, after an error, or
        /// after the selection is cleared.
        /// </summary>
        private Product _sapProduct;
        private string _sapError;
        /// <summary>
        /// JSON of the combination the last lookup was started for; CustomizeBtn_Click compares it
        /// to the current combination to decide whether to look up again.
        /// </summary>
        private string _sapCombination;
        private bool _sapLoading;
        /// <summary>
        /// Cancellation source of the running lookup, or null when none is running; only the lookup
        /// that owns it resets it.
        /// </summary>
        private System.Threading.CancellationTokenSource _sapCancellation;

        private HashSet<int> _groupProductIds = new HashSet<int>();
        /// <summary>
        /// Unfiltered modules of the selected category, sorted by SortIndex; ApplyFilter always
        /// filters from this list.
        /// </summary>
        private List<BusbarPluginProductsDockablePaneModulCodes> _currentModulCodes = new List<BusbarPluginProductsDockablePaneModulCodes>();
        /// <summary>
        /// Subset of _currentModulCodes that matches the search term; this is what the tree shows.
        /// </summary>
        private List<BusbarPluginProductsDockablePaneModulCodes> _filteredModulCodes = new List<BusbarPluginProductsDockablePaneModulCodes>();
        /// <summary>
        /// Subcategory keys whose group is collapsed. The key type is int? so that the null key of
        /// the ungrouped "Modules" group can also be stored.
        /// </summary>
        private HashSet<int?> _collapsedSubCats = new HashSet<int?>();
        private List<BusbarPluginProductPicture> _currentPictures = new List<BusbarPluginProductPicture>();

        // Accepts optional decimal mm input, e.g. "250." is a valid transient input.
        private static readonly System.Text.RegularExpressions.Regex ElevationPattern =
            new System.Text.RegularExpressions.Regex(@"^-?[0-9]*([.,][0-9]*)?$");

        // Parsed elevation state
        public ElementId PlacementLevelId { get; private set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Both placement properties are set only by InsertBtn_Click when a real level is chosen.
        /// With "Picked point" or no placement panel, the level id stays InvalidElementId and the
        /// elevation stays 0.
        /// </summary>
        public double PlacementElevationMm { get; private set; }

        /// <summary>
        /// Passing no application leaves the placement panel hidden and Customize disabled.
        /// </summary>
        public InsertModulesForm() : this(null) { }

        public InsertModulesForm(UIApplication application)
        {
            _application = application;
            // Parse XAML first so category selection can immediately load the first accordion.
            InitializeComponent();

            // Connects the zoom in, zoom out and fit buttons and the viewport to the product
            // image.
            new InlineImageZoom(productImageViewport, productImage, productZoomInBtn, productZoomOutBtn, productFitBtn);
            // Calculate host-specific dialog geometry when the window exists.
            Loaded += OnLoaded;
            // On close, incrementing _imageRequest discards pending picture downloads,
            // CancelSapLookup stops the limits lookup, and CloseCustomization detaches the editor.
            Closed += (sender, args) => { _imageRequest++; CancelSapLookup(); CloseCustomization(); };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The documented default can be taller than a 125% desktop work area.
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);
            Width = Math.Min(Width, SystemParameters.WorkArea.Width);
            // Levels load before the group check, so the placement panel can appear even when no
            // product group is found.
            LoadPlacementLevels();

            // Uses the shared context's group if one is set; otherwise it takes the group with the
            // lowest SortIndex whose Status is the string "1". Product Status, by contrast, is
            // compared as an integer.
            _activeGroup = ActiveProductGroupContext.ActiveGroup ??
                PluginDataStore.MainProductGroups
                    .Where(g => g.Status == "1")
                    .OrderBy(g => g.SortIndex)
                    .FirstOrDefault();

            // Without a group no category buttons are built, so the module tree stays empty.
            if (_activeGroup == null)
            {
                activeGroupLabel.Text = "No active product group";
                return;
            }

            activeGroupLabel.Text = "Product Group:  " + _activeGroup.ProductGroupName;

            // Pre-compute the set of product IDs for the active group
            _groupProductIds = PluginDataStore.Products
                .Where(p => p.ProductsGroupId == _activeGroup.Id && p.Status == 1)
                .Select(p => p.Id)
                .ToHashSet();

            // Builds the buttons and loads the first category, which fills the module tree.
            BuildCategoryButtons();
        }

        /// <summary>
        /// Combo entry for a placement choice. A null UniqueId marks the "Picked point" entry, and
        /// ToString supplies the text the combo shows.
        /// </summary>
        private sealed class LevelOption
        {
            public string Name { get; set; }
            public string UniqueId { get; set; }
            public ElementId Id { get; set; }
            public override string ToString() => Name;
        }

        /// <summary>
        /// Leaves the placement panel untouched, and so not made visible here, when there is no
        /// application or document, when the document is a family, or when it has no levels.
        /// </summary>
        private void LoadPlacementLevels()
        {
            // Level and click-selected elevations only apply to model documents.
            Document document;
            View view;
            // Reading the active document or view can throw; any failure skips level placement
            // entirely.
            try
            {
                document = _application?.ActiveUIDocument?.Document;
                view = _application?.ActiveUIDocument?.ActiveView;
            }
            catch { return; }
            if (document == null || document.IsFamilyDocument) return;
            // Sorted by ProjectElevation, so the combo lists levels from lowest to highest after
            // the "Picked point" entry.
            List<Level> levels = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.ProjectElevation)
                .ToList();
            if (levels.Count == 0) return;

            // Prefer the last used level, then the active view level, then the level nearest zero.
            List<LevelOption> options = new List<LevelOption>
            {
                new LevelOption { Name = "Picked point", Id = ElementId.InvalidElementId }
            };
            options.AddRange(levels.Select(l => new LevelOption
            {
                Name = l.Name,
                UniqueId = l.UniqueId,
                Id = l.Id
            }));
            levelCombo.ItemsSource = options;
            string viewLevelId = null;
            // Views without an associated level give a null GenLevel; exceptions here are ignored,
            // and the choice falls through to the nearest-zero level.
            try { viewLevelId = view?.GenLevel?.UniqueId; } catch { }
            // For levels at -3000, 0 and 4000 this picks the 0 level. For -500 and 500 both
            // distances are 500, and the stable OrderBy keeps the list order, so -500 wins.
            string nearestZero = levels.OrderBy(l => Math.Abs(l.ProjectElevation)).First().UniqueId;
            // Order of choice: an empty last id selects "Picked point"; otherwise the last used
            // level if it still exists, then the view's level, then the level nearest zero. A null
            // last id matches no option because of the UniqueId != null checks.
            levelCombo.SelectedItem = _lastLevelUniqueId == string.Empty ? options[0] :
                options.FirstOrDefault(o => o.UniqueId != null && o.UniqueId == _lastLevelUniqueId) ??
                options.FirstOrDefault(o => o.UniqueId != null && o.UniqueId == viewLevelId) ??
                options.First(o => o.UniqueId == nearestZero);
            // Invariant culture keeps a dot as the decimal sign and "0.##" keeps at most two
            // decimals, so 250.456 shows as "250.46" and 0 shows as "0".
            elevationBox.Text = _lastElevationMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            placementPanel.Visibility = Visibility.Visible;
		}

        private void LevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The offset can only be edited for a real level. Re-running the text check afterwards
            // clears the Invalid mark when the box becomes disabled.
            elevationBox.IsEnabled = (levelCombo.SelectedItem as LevelOption)?.UniqueId != null;
            // Passing null event args is fine because the handler never reads them.
            ElevationBox_TextChanged(elevationBox, null);
        }

        private static bool TryParseMm(string text, out double mm)
        {
            // Comma becomes dot, so "250,5" parses as 250.5. Lone "-", "." or empty text, which
            // the input pattern still allows, fail here and are marked invalid.
            string t = (text ?? "").Trim().Replace(',', '.');
            return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mm)
                   && !double.IsNaN(mm) && !double.IsInfinity(mm);
        }

        /// <summary>
        /// Builds the text as it would be after the incoming text replaces the selection. For
        /// example, "3000" with selection start 1, length 2 and incoming "5" gives "3" + "5" + "0"
        /// = "350".
        /// </summary>
        private static string ProposedText(TextBox tb, string incoming) =>
            tb.Text.Substring(0, tb.SelectionStart) + incoming + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);

        /// <summary>
        /// Rejects a keystroke when the resulting whole text would break the elevation pattern, so
        /// "3a" or a second minus sign never reach the box.
        /// </summary>
        private void ElevationBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e) =>
            e.Handled = !ElevationPattern.IsMatch(ProposedText((TextBox)sender, e.Text));

        private void ElevationBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) =>
            e.Handled = e.Key == System.Windows.Input.Key.Space;

        /// <summary>
        /// Cancels pastes that carry no string, or whose trimmed text would make the box content
        /// break the pattern.
        /// </summary>
        private void ElevationBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string)) ||
                !ElevationPattern.IsMatch(ProposedText((TextBox)sender, ((string)e.DataObject.GetData(typeof(string))).Trim())))
                e.CancelCommand();
        }

        private void ElevationBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guards calls made before the elevationBox field is assigned.
            if (elevationBox == null) return;

            // A disabled box (Picked point) is never flagged, whatever its text holds.
            bool invalid = elevationBox.IsEnabled && !TryParseMm(elevationBox.Text, out _);
            elevationBox.Tag = invalid ? "Invalid" : null;
            elevationBox.ToolTip = invalid ? "Enter a number in millimetres, e.g. 3000 or -250.5" : "Offset from the selected level, in millimetres. Numbers only.";
        }

        private void BuildCategoryButtons()
        {
            // Looked up by name; if the panel is missing, no categories are built and no modules
            // load.
            StackPanel panel = FindName("categoryPanel") as StackPanel;
            if (panel == null) return;
            panel.Children.Clear();

            // Skip the Tap of Box category and categories without modules.
            List<BusbarPluginProductCategorization> cats = PluginDataStore.ProductCategorizations
                .Where(c => c.Status == 1 &&
                            !string.Equals(c.Name, "Tap of Box", StringComparison.OrdinalIgnoreCase) &&
                            ComputeModulesForCategory(c.Id).Count > 0)
                .OrderBy(c => c.Id)
                .ToList();

            if (cats.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text       = "No categories available",
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize   = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(138, 141, 143))
                });
                return;
            }

            bool first = true;
            foreach (BusbarPluginProductCategorization cat in cats)
            {
                // IsChecked is set before the Checked handler is attached, so checking the first
                // button does not load anything; the explicit LoadModulesForCategory call after
                // the loop does that.
                RadioButton rb = new RadioButton
                {
                    Content    = cat.Name,
                    Tag        = cat.Id,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize   = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                    Margin     = new Thickness(0, 0, 0, 4),
                    IsChecked  = first
                };
                rb.Checked += CategoryRadioButton_Checked;
                panel.Children.Add(rb);
                first = false;
            }

            LoadModulesForCategory(cats[0].Id);
        }

        private void CategoryRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Tag holds the boxed category Id set when the button was built.
            if (sender is RadioButton rb && rb.Tag is int id) LoadModulesForCategory(id);
        }

        private void LoadModulesForCategory(int categorizationId)
        {
            moduleListBox.Items.Clear();
            // Drops any selection, pictures, lookup and customization from the previous category.
            ClearProductInfo();

            _currentModulCodes = ComputeModulesForCategory(categorizationId);

            // Every subcategory starts collapsed.
            _collapsedSubCats = _currentModulCodes
                .Where(m => m.SubCategoryNameId.HasValue)
                .Select(m => m.SubCategoryNameId)
                .Distinct()
                .ToHashSet();

            // Emptying a non-empty search box raises ModuleSearchBox_TextChanged, which already
            // filters. The explicit ApplyFilter below covers a box that was already empty.
            TextBox searchBox = FindName("moduleSearchBox") as TextBox;
            if (searchBox != null)
                searchBox.Text = string.Empty; // Clearing the term shows the category all over again.

            TextBlock placeholder = FindName("moduleSearchPlaceholder") as TextBlock;
            if (placeholder != null)
                placeholder.Visibility = Visibility.Visible;
            // Render the freshly loaded category through the shared tile path.
            ApplyFilter(string.Empty);
        }

        /// <summary>
        /// Computes the modules for a given categorization ID without touching the UI.
        /// </summary>
        private List<BusbarPluginProductsDockablePaneModulCodes> ComputeModulesForCategory(int categorizationId)
        {
            // Determine access mode
            BusbarPluginProductCategorization cat = PluginDataStore.ProductCategorizations.FirstOrDefault(c => c.Id == categorizationId);
            // Group filtering applies to the category named "Busbar Module" (any letter case) or
            // to any category flagged FilterByProductGroup = 1. Other categories list every active
            // product in the category.
            bool filterByGroup = string.Equals(cat?.Name ?? string.Empty, "Busbar Module", StringComparison.OrdinalIgnoreCase) ||
                cat?.FilterByProductGroup == 1;

            // -1 stands in for "no active group" in the id comparisons below.
            int activeGroupId = _activeGroup?.Id ?? -1;

            // Filter products (Status = 1 required in both modes)
            HashSet<int> productIdsToShow = filterByGroup
                ? PluginDataStore.Products
                    .Where(p => p.Status == 1
                                && p.ProductCategorizationId == categorizationId
                                && (p.ProductsGroupId == activeGroupId
                                    || PluginDataStore.ProductsGroupCompatibility
                                        .Any(c => c.Status == 1
                                                  && c.ProductId == p.Id
                                                  && c.MainGroupId == activeGroupId)))
                    .Select(p => p.Id)
                    .ToHashSet()
                : PluginDataStore.Products
                    .Where(p => p.Status == 1 && p.ProductCategorizationId == categorizationId)
                    .Select(p => p.Id)
                    .ToHashSet();

            // Filter module codes: Visible=1, Status=1, ProductId in matching set
            List<BusbarPluginProductsDockablePaneModulCodes> modules = PluginDataStore.DockablePaneModulCodes
                .Where(m =>
                    m.Visible   == 1 &&
                    m.Status    == 1 &&
                    m.ProductId.HasValue &&
                    productIdsToShow.Contains(m.ProductId.Value))
                .ToList();

            // Merge recommended support entries for the active group.
            // Skip any product already in DockablePaneModulCodes to avoid duplicates.
            HashSet<int> alreadyListedProductIds = new HashSet<int>(
                modules.Select(m => m.ProductId.Value));

            // Turns recommended supports of the active group into module rows. They are kept only
            // for active products of this category that are not already listed. These rows carry
            // no SubCategoryNameId, so ApplyFilter places them in the "Modules" group.
            IEnumerable<BusbarPluginProductsDockablePaneModulCodes> recommendedAsModules =
                PluginDataStore.MainProductRecommendedSupports
                    .Where(r =>
                        r.Visible                == 1  &&
                        r.Status                 == 1  &&
                        r.MainProductGroupId     == activeGroupId &&
                        !alreadyListedProductIds.Contains(r.ProductId))
                    .Select(r => new { Recommendation = r,
                                       Product = PluginDataStore.Products.FirstOrDefault(p => p.Id == r.ProductId) })
                    .Where(x => x.Product != null &&
                                x.Product.Status == 1 &&
                                x.Product.ProductCategorizationId == categorizationId)
                    .Select(x => new BusbarPluginProductsDockablePaneModulCodes
                    {
                        // Synthetic ID to distinguish from real DockablePaneModulCodes rows
                        Id             = -x.Recommendation.Id,
                        ProductId      = x.Recommendation.ProductId,
                        ModulName      = x.Product.ProductSymbolName,
                        RefValue       = x.Product.ProductSymbolName,
                        SortIndex      = x.Recommendation.SortIndex,
                        Visible        = 1,
                        Status         = 1,
                    });

            // OrderBy is stable, so when SortIndex values tie, real module rows stay ahead of
            // recommendation rows.
            return modules
                .Concat(recommendedAsModules)
                .OrderBy(m => m.SortIndex)
                .ToList();
        }

        private void ModuleSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string term = (sender as TextBox)?.Text ?? string.Empty;

            TextBlock placeholder = FindName("moduleSearchPlaceholder") as TextBlock;
            // A whitespace-only term hides the placeholder, yet ApplyFilter still treats it as no
            // filter and shows every module.
            if (placeholder != null)
                placeholder.Visibility = string.IsNullOrEmpty(term) ? Visibility.Visible : Visibility.Collapsed;

            ApplyFilter(term);
        }

        private void ApplyFilter(string term)
        {
            // Matching is a case-insensitive substring search on ModulName; "tap" matches "End Tap
            // Box". A null name counts as empty and matches only the unfiltered view.
            _filteredModulCodes = string.IsNullOrWhiteSpace(term)
                ? new List<BusbarPluginProductsDockablePaneModulCodes>(_currentModulCodes)
                : _currentModulCodes
                    .Where(m => (m.ModulName ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

            // Remember the selected module so it can be reselected after the rebuild.
            BusbarPluginProductsDockablePaneModulCodes previous =
                (moduleListBox.SelectedItem as TreeViewItem)?.Tag as BusbarPluginProductsDockablePaneModulCodes;

            // The previous selection was captured above, because clearing the items also clears
            // SelectedItem.
            moduleListBox.Items.Clear();
            ClearProductInfo(); // Any current detail belongs to the previous filter.

            // Keyed by subcategory Id; duplicate Ids in the store would make ToDictionary throw.
            Dictionary<int, BusbarPluginProductsDockablePaneModulesSubCategory> categories =
                PluginDataStore.DockablePaneModulesSubCategories.ToDictionary(c => c.Id);

            // Build one tree item per subcategory, ordered by the subcategory sort index.
            TreeViewItem toReselect = null;

            // Groups follow the subcategory SortIndex. Unknown subcategories, a null SortIndex and
            // the null key sort last as int.MaxValue; sort indexes 2, null and 1 give the order 1,
            // 2, then null, with ties kept in order of first appearance.
            foreach (IGrouping<int?, BusbarPluginProductsDockablePaneModulCodes> group in _filteredModulCodes
                .GroupBy(m => m.SubCategoryNameId)
                .OrderBy(g => g.Key.HasValue && categories.ContainsKey(g.Key.Value)
                    ? (categories[g.Key.Value].SortIndex ?? int.MaxValue)
                    : int.MaxValue))
            {
                string groupName = group.Key.HasValue && categories.ContainsKey(group.Key.Value)
                    ? categories[group.Key.Value].Name
                    : "Modules";

                // Tag holds the boxed group key; for the null key the Tag is null, which
                // AccordionHeader_Click reads back as a null int?.
                TreeViewItem groupItem = new TreeViewItem
                {
                    Header = groupName,
                    Tag = group.Key,
                    Style = (Style)moduleListBox.Resources["SubCategoryItemStyle"],
                    IsExpanded = !string.IsNullOrWhiteSpace(term) || !_collapsedSubCats.Contains(group.Key)
                };

                foreach (BusbarPluginProductsDockablePaneModulCodes module in group)
                {
                    TreeViewItem item = CreateModuleTile(module);
                    groupItem.Items.Add(item);

                    // Matching by Id finds the same row again after the rebuild. The negative ids
                    // of recommendation rows keep them distinct from real rows.
                    if (previous != null && module.Id == previous.Id)
                        toReselect = item;
                }

                moduleListBox.Items.Add(groupItem);
            }

            // Selecting after the rebuild raises SelectionChanged, which reloads the details that
            // ClearProductInfo removed above.
            if (toReselect != null)
                toReselect.IsSelected = true;

            if (_filteredModulCodes.Count == 0)
            {
                // This disabled row has no Tag, so even if it were selected it would resolve to no
                // module.
                moduleListBox.Items.Add(new TreeViewItem
                {
                    Header    = "No matching modules",
                    IsEnabled = false
                });
            }
        }

        private TreeViewItem CreateModuleTile(BusbarPluginProductsDockablePaneModulCodes module)
        {
            // Build each tile directly so every row has the same two-column shape.
            TreeViewItem item = new TreeViewItem
            {
                Tag = module,
                ToolTip = module.ModulName,
                Style = (Style)moduleListBox.Resources["ModuleItemStyle"]
            };

            // The first column takes the remaining width for the trimmed name, and the second
            // sizes to the insert button.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock name = new TextBlock
            {
                Text = module.ModulName ?? "(unnamed)",
                FontSize = 11,
                Margin = new Thickness(8, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            grid.Children.Add(name);

            // A circled plus marks the insert target.
            System.Windows.Shapes.Path icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(
                    "M 13,7 A 6,6 0 1 1 1,7 A 6,6 0 1 1 13,7 " +
                    "M 4,7 L 10,7 M 7,4 L 7,10"),
                Stroke = Brushes.DimGray,
                StrokeThickness = 1,
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // A transparent border gives the small icon a wider clickable area.
            Border insertButton = new Border
            {
                Child = icon,
                Width = 24,
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Insert this module"
            };
            Grid.SetColumn(insertButton, 1);
            grid.Children.Add(insertButton);
            item.Header = grid;
            // The icon switches to a red brush from the window resources while the row is
            // selected, and returns to gray when deselected.
            item.Selected += (sender, e) => icon.Stroke = (Brush)FindResource("VELVERENRedBrush");
            item.Unselected += (sender, e) => icon.Stroke = Brushes.DimGray;
            // Marking the press handled stops the TreeView from handling the click itself.
            // Selecting the row first matters because InsertBtn_Click reads the module from
            // SelectedItem; selecting also raises SelectionChanged, which loads this row's
            // product.
            insertButton.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                // Inserting from the plus selects this row and inserts its module.
                e.Handled = true;
                item.IsSelected = true;
                InsertBtn_Click(sender, e);
            };
            return item;
        }

        private void AccordionHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Toggle subcategory expansion
            DependencyObject element = sender as DependencyObject;
            // Walks up the visual tree from the clicked header element to the nearest
            // TreeViewItem, which is the subcategory group.
            while (element != null && !(element is TreeViewItem))
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);

            TreeViewItem item = element as TreeViewItem;
            if (item != null)
            {
                item.IsExpanded = !item.IsExpanded;
                // Tag is now the SubCategoryNameId (int?) set in ApplyFilter
                int? key = item.Tag as int?;
                if (item.IsExpanded)
                    _collapsedSubCats.Remove(key);
                else
                    _collapsedSubCats.Add(key);
                // Handling the click stops the TreeView from also toggling or selecting the group
                // item.
                e.Handled = true;
            }
        }

        private void ModuleListBox_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Load product information when a module is selected
            TreeViewItem selectedItem = moduleListBox.SelectedItem as TreeViewItem;
            BusbarPluginProductsDockablePaneModulCodes module = selectedItem?.Tag as BusbarPluginProductsDockablePaneModulCodes;

            // Group headers and the "No matching modules" row carry no module, so they land here.
            if (module == null)
            {
                ClearProductInfo(); // A deselected or removed row leaves no stale insertion target.
                return;
            }

            // Lookup product information
            ProductModel product = module.ProductId.HasValue
                ? PluginDataStore.Products.FirstOrDefault(p => p.Id == module.ProductId.Value)
                : null;

            // Show product details and enable insert button
            ShowProductInfo(module, product);
            InsertBtn.IsEnabled = (product != null);
            CustomizeBtn.IsEnabled = product != null && _application?.ActiveUIDocument != null; // Lookup and element access gate editing.
            // The lookup starts only when customizing is possible and the module needs limits, so
            // the editor can receive them before or after it opens.
            if (CustomizeBtn.IsEnabled && ModularSapLimits.Required(module))
                BeginSapLookup(module); // Keep the tool responsive while the web call finishes in the background.
        }

        private void CancelSapLookup()
        {
            // A lookup that captured the old number now ignores its result. _sapLoading is not
            // reset here; the caller or the newer lookup sets it.
            _sapRequest++;
            _sapCancellation?.Cancel();
            _sapCancellation = null;
        }

        /// <summary>
        /// async void, so every failure has to be caught inside. Each call replaces any earlier
        /// lookup and publishes its result only if it is still the newest.
        /// </summary>
        private async void BeginSapLookup(BusbarPluginProductsDockablePaneModulCodes module)
        {
            // Let only the newest selected item update field choices and labels.
            CancelSapLookup();
            // Captured after CancelSapLookup has incremented the counter, so this value identifies
            // this lookup alone.
            int requestId = _sapRequest;
            var cancellation = new System.Threading.CancellationTokenSource();
            _sapCancellation = cancellation;
            _sapProduct = null;
            _sapError = null;
            _sapLoading = true;
            // Shows the loading state in an open editor before the first await.
            UpdateSapDisplay();
            try
            {
                // Remember the combination this lookup was made for.
                _sapCombination = Newtonsoft.Json.JsonConvert.SerializeObject(CombinationSession.LastSelected);
                ModularSapLimits.Trace(new
                {
                    Stage = "selection",
                    module.ProductId,
                    module.ModulName,
                    module.RefValue,
                    Selected = CombinationSession.LastSelected
                });
                // If the user changes selection during this await, CancelSapLookup increments the
                // counter and cancels the token.
                Product loaded = await ModularSapLimits.LoadAsync(ModularSapLimits.Request(module, CombinationSession.LastSelected), cancellation.Token);
                // Returning still runs the finally block, which disposes the token but leaves the
                // loading state to the newer lookup.
                if (requestId != _sapRequest) return; // Ignore a response for a module the user already left.
                // A response without characteristics is thrown into the general catch, so it is
                // reported like any other lookup error.
                if (loaded?.Characteristics == null || loaded.Characteristics.Count == 0)
                    throw new InvalidOperationException("SAP returned no limits for this combination.");
                _sapProduct = loaded;
                // An open dialog updates its editors after the awaited SAP mapping.
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                if (requestId != _sapRequest) return;
                _sapError = error.Message;
                ModularSapLimits.Trace(new { Stage = "lookup-error", error.Message });
            }
            finally
            {
                // A newer lookup may already own the field, so it is cleared only if it still
                // points to this source.
                if (_sapCancellation == cancellation) _sapCancellation = null;
                cancellation.Dispose();
                // Only the current lookup ends the loading state and refreshes the display.
                if (requestId == _sapRequest) { _sapLoading = false; UpdateSapDisplay(); }
            }
        }

        private void UpdateSapDisplay()
        {
            // Keep loading/success/error text and enabled controls accurate after response timing changes.
            (CustomizationHost.Child as InsertModuleCustomizationForm)?.UpdateSapLimits(_sapProduct, _sapLoading, _sapError);
            if (Customization != null && _sapProduct != null) // Keep an applied customization in step with the latest limits.
            {
                // Maps the latest limits onto the rows of the applied customization. If the
                // mapping throws, the previous SapLimits stay.
                try { Customization.SapLimits = ModularSapLimits.Map(_sapProduct, Customization.Rows); }
                catch { /* The editor remains usable with the arrived limits. */ }
            }
        }

        private void ShowProductInfo(BusbarPluginProductsDockablePaneModulCodes modulCode, ProductModel product)
        {
            // Resets every per-selection field, including the lookup and customization, before new
            // details are shown.
            ClearProductInfo();
            detailHint.Visibility = Visibility.Collapsed;

            // Pictures load before the info panel is looked up, so they appear even if the panel
            // cannot be found.
            LoadPictures(product);

            StackPanel panel = FindName("productInfoPanel") as StackPanel;

            void AddRow(string label, string value)
            {
                // Render metadata values one per row, skipping empty fields.
                if (string.IsNullOrEmpty(value)) return;
                Grid row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                TextBlock lbl = new TextBlock
                {
                    Text       = label + ":",
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize   = 11,
                    FontStyle  = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(162, 166, 168)),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(lbl, 0);

                TextBlock val = new TextBlock
                {
                    Text         = value,
                    FontStyle    = FontStyles.Italic,
                    FontFamily   = new FontFamily("Roboto, Segoe UI"),
                    FontSize     = 12,
                    Foreground   = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(val, 1);

                row.Children.Add(lbl);
                row.Children.Add(val);
                panel.Children.Add(row);
            }

            // AddRow is only a local function defined above; nothing is added until after this
            // null check.
            if (panel == null) return;

            // AddRow skips empty values.
            AddRow("Module Name",  modulCode.ModulName);
            AddRow("Product Name", product?.ProductName);
            AddRow("Product No.",  product?.ProductNumber);
            AddRow("Nickname",     product?.ProductNickname);
            AddRow("Symbol",       product?.ProductSymbolName);
            AddRow("Description",  product?.ProductDescription);
        }

        private void ClearProductInfo()
        {
            // This also runs on every filter rebuild and category change, not only on deselection.
            CancelSapLookup(); // A cleared row must not apply or preserve limits fetched for the previous item.
            _sapProduct = null;
            _sapError = null;
            _sapLoading = false;
            CustomizeBtn.ToolTip = "Edit the selected family parameters before insertion";
            CloseCustomization();
            // Cleared after the editor closes, so a customization made for one module never
            // carries over to another.
            Customization = null;
            CustomizeBtn.IsEnabled = false;
            CustomizeBtn.Content = "Customize";
            CustomizeBtn.ClearValue(Control.ForegroundProperty);
            CustomizeBtn.FontWeight = FontWeights.Normal;

            // The counter change alone is enough to make a pending download drop its bitmap.
            _imageRequest++; // Late downloads from a previous row must not replace the cleared image.
            _currentPictures.Clear();
            _picIndex  = 0;
            productImage.Source = null;
            productImage.Visibility = Visibility.Collapsed;
            imagePlaceholder.Text = string.Empty;
            detailHint.Visibility       = Visibility.Visible;
            imagePlaceholder.Visibility = Visibility.Visible;
            imageNavPanel.Visibility    = Visibility.Collapsed;

            if (FindName("productInfoPanel") is StackPanel panel)
                panel.Children.Clear();
            InsertBtn.IsEnabled = false;
        }

        private void LoadPictures(ProductModel product)
        {
            _picIndex = 0;
            if (product != null)
            {
                // Primary images first, then by SortIndex
                _currentPictures = (PluginDataStore.ProductPictures ?? new List<BusbarPluginProductPicture>())
                    .Where(p => p.ProductId == product.Id && p.Status)
                    .OrderByDescending(p => p.IsMain)
                    .ThenBy(p => p.SortIndex)
                    .ToList();
            }
            else
            {
                _currentPictures = new List<BusbarPluginProductPicture>();
            }

            // Fallback: use the product's ProductPictureUrl when it has no pictures
            if (_currentPictures.Count == 0)
            {
                // With no picture rows, a non-empty ProductPictureUrl becomes a single main
                // picture; otherwise the list stays empty and ShowPicture shows the no-image text.
                if (!string.IsNullOrEmpty(product?.ProductPictureUrl))
                    _currentPictures = new List<BusbarPluginProductPicture>
                    {
                        new BusbarPluginProductPicture
                        {
                            ProductId  = product.Id,
                            PictureUrl = product.ProductPictureUrl,
                            SortIndex  = 0,
                            IsMain     = true,
                            Status     = true
                        }
                    };
            }

            imageNavPanel.Visibility = _currentPictures.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed;

            ShowPicture(0);
        }

        private void ShowPicture(int index)
        {
            // Every call, including the empty and failure paths, takes a new number, so any
            // earlier download becomes obsolete.
            int request = ++_imageRequest; // A newer request makes any pending download obsolete.

            // Reset image state so an unavailable image cannot keep the previous bitmap.
            productImage.Source = null;
            // Prev and Next are disabled at the ends of the list; with 3 pictures and index 0,
            // only Next is enabled.
            imgPrevBtn.IsEnabled = _currentPictures.Count > 0 && index > 0;
            imgNextBtn.IsEnabled = _currentPictures.Count > 0 && index < _currentPictures.Count - 1;

            if (_currentPictures.Count == 0)
            {
                productImage.Source          = null;
                productImage.Visibility      = Visibility.Collapsed;
                imagePlaceholder.Text        = "No image available";
                imagePlaceholder.Visibility  = Visibility.Visible;
                return;
            }

            // Clamps to the list bounds: index 5 with 3 pictures shows picture 3, and index -1
            // shows picture 1.
            _picIndex = Math.Max(0, Math.Min(index, _currentPictures.Count - 1));
            imgCounter.Text = $"{_picIndex + 1}/{_currentPictures.Count}";

            BusbarPluginProductPicture pic = _currentPictures[_picIndex];
            // Embedded Base64 data takes precedence over the URL.
            if (!string.IsNullOrWhiteSpace(pic.Base64))
            {
                try
                {
                    // Invalid Base64 or undecodable image data throws inside BitmapFromBase64 and
                    // lands in the catch below.
                    productImage.Source      = BitmapFromBase64(pic.Base64);
                    productImage.Visibility  = Visibility.Visible;
                    imagePlaceholder.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    productImage.Visibility     = Visibility.Collapsed;
                    imagePlaceholder.Text       = "Image could not be loaded";
                    imagePlaceholder.Visibility = Visibility.Visible;
                }
            }
            else if (!string.IsNullOrWhiteSpace(pic.PictureUrl))
            {
                productImage.Source         = null;
                productImage.Visibility     = Visibility.Collapsed;
                imagePlaceholder.Text       = "Loading...";
                imagePlaceholder.Visibility = Visibility.Visible;
                // Not awaited; the request number lets the download tell later whether it is still
                // current.
                LoadImageFromUrlAsync(pic.PictureUrl, request);
            }
            else
            {
                productImage.Source          = null;
                productImage.Visibility      = Visibility.Collapsed;
                imagePlaceholder.Text        = "No image available";
                imagePlaceholder.Visibility  = Visibility.Visible;
            }
        }

        private void ImgPrevBtn_Click(object sender, RoutedEventArgs e) => ShowPicture(_picIndex - 1);
        private void ImgNextBtn_Click(object sender, RoutedEventArgs e) => ShowPicture(_picIndex + 1);

        /// <summary>
        /// Uses a new HttpClient per call with a 10 second timeout. Network, timeout and decode
        /// failures all end in the catch, which shows an error only if the request is still
        /// current.
        /// </summary>
        private async System.Threading.Tasks.Task LoadImageFromUrlAsync(string url, int request)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    // ConfigureAwait(false) lets the rest run off the UI thread, so the bitmap is
                    // frozen and UI updates go through Dispatcher.Invoke.
                    byte[] data = await client.GetByteArrayAsync(url).ConfigureAwait(false);
                    using (var ms = new MemoryStream(data))
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                        // disposed when the using block ends.
                        bmp.CacheOption   = BitmapCacheOption.OnLoad;
                        bmp.StreamSource  = ms;
                        bmp.EndInit();
                        // Freezing makes the bitmap usable on the UI thread, even though it was
                        // created on another thread.
                        bmp.Freeze();
                        Dispatcher.Invoke(() =>
                        {
                            if (request != _imageRequest) return; // This image arrived too late for the visible row.
                            productImage.Source     = bmp;
                            productImage.Visibility = Visibility.Visible;
                            imagePlaceholder.Visibility = Visibility.Collapsed;
                        });
                    }
                }
            }
            catch
            {
                Dispatcher.Invoke(() =>
                {
                    if (request != _imageRequest) return;
                    productImage.Visibility     = Visibility.Collapsed;
                    imagePlaceholder.Text       = "Image could not be loaded";
                    imagePlaceholder.Visibility = Visibility.Visible;
                });
            }
        }

        /// <summary>
        /// OnLoad decoding plus Freeze returns a bitmap that no longer needs the disposed stream.
        /// </summary>
        private static BitmapImage BitmapFromBase64(string base64)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption  = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }

        private void CustomizeBtn_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem tile = moduleListBox.SelectedItem as TreeViewItem;
            BusbarPluginProductsDockablePaneModulCodes module = tile?.Tag as BusbarPluginProductsDockablePaneModulCodes;
            // Comparing int with the nullable ProductId means a module with no ProductId matches
            // no product.
            ProductModel product = module == null ? null :
                PluginDataStore.Products.FirstOrDefault(p => p.Id == module.ProductId);
            if (product == null || _application == null) return; // Selection lookup and active document were checked above.
            // Nothing is restarted while a lookup is still running. Otherwise a lookup starts
            // again when there is no result or when the combination changed since the last lookup.
            if (ModularSapLimits.Required(module) && !_sapLoading)
            {
                // Retry only when no result exists or limits changed after the last lookup.
                string current = Newtonsoft.Json.JsonConvert.SerializeObject(CombinationSession.LastSelected);
                // The lookup is not awaited; the editor opens right away and receives the limits
                // later through UpdateSapDisplay.
                if (_sapProduct == null || _sapCombination != current) BeginSapLookup(module);
            }

            try
            {
                // Builds the draft from the active document and product, using the applied
                // customization and its allowed values as the starting point. The final flag is
                // the negation of IsUniversalProduct.
                ModularParameterDraft draft = ModularParametersHandler.Read(
                    _application, _application.ActiveUIDocument?.Document, product, module, Customization,
                    InsertModuleCustomizationForm.AllowedValues(Customization), !OpenBusbarModulesForm.IsUniversalProduct(product));
                // The callback lets the editor rebuild the draft from the user's current values,
                // using the draft's own document.
                InsertModuleCustomizationForm editor = new InsertModuleCustomizationForm(draft, values =>
                    // Re-read the parameters with the user's current choices.
                    ModularParametersHandler.Read(
                        _application, draft.Document, product, module, draft, values,
                        !OpenBusbarModulesForm.IsUniversalProduct(product)));
                // Keep the edited values only when the editor applies them.
                editor.Applied += () =>
                {
                    // Only Applied replaces Customization; cancelling keeps whatever was applied
                    // before.
                    Customization = editor.Result;
                    CustomizeBtn.Content = "✓ Customized";
                    CustomizeBtn.Foreground = Brushes.ForestGreen;
                    CustomizeBtn.FontWeight = FontWeights.Bold;
                    CustomizeBtn.ToolTip = "Customization applied. Click to review or edit.";
                    CloseCustomization();
                };
                editor.Cancelled += CloseCustomization;
                // The editor is hosted in this window and takes the place of the information panel
                // until CloseCustomization runs.
                CustomizationHost.Child = editor;
                if (ModularSapLimits.Required(module)) UpdateSapDisplay(); // Opening during an active lookup shows that in-progress state.
                InformationPanel.Visibility = Visibility.Collapsed;
                CustomizationHost.Visibility = Visibility.Visible;
                if (ModularSapLimits.Required(module))
                    editor.LoadDimensionImages(product, module, CombinationSession.LastSelected);
                // Slide the editor in from the left.
                var slide = new System.Windows.Media.TranslateTransform();
                editor.RenderTransform = slide;
                // Animates the editor's X offset from -40 to 0 pixels over 180 ms.
                slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(-40, 0, TimeSpan.FromMilliseconds(180)));
            }
            catch (Exception error) { VELVERENDialog.ShowError(error.Message, "Customize Module"); }
        }

        private void CloseCustomization()
        {
            // Guards calls made while the host element does not exist.
            if (CustomizationHost == null) return;
            (CustomizationHost.Child as InsertModuleCustomizationForm)?.CancelImages();
            CustomizationHost.Child = null;
            CustomizationHost.Visibility = Visibility.Collapsed;
            InformationPanel.Visibility = Visibility.Visible; // The panel is collapsed, but not destroyed, while editing.
        }

        private void InsertBtn_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem treeItem = moduleListBox.SelectedItem as TreeViewItem;
            BusbarPluginProductsDockablePaneModulCodes selectedModuleCode =
                treeItem?.Tag as BusbarPluginProductsDockablePaneModulCodes;

            // Clicking with a group header or no row selected does nothing.
            if (selectedModuleCode == null) return;

            // Look up product using ProductId from the module code
            ProductModel selectedProduct = selectedModuleCode.ProductId.HasValue
                ? PluginDataStore.Products.FirstOrDefault(p => p.Id == selectedModuleCode.ProductId.Value)
                : null;

            if (selectedProduct == null)
            {
                VELVERENDialog.ShowWarning("Could not resolve the product for the selected module.", "VELVEREN Busbar Plugin");
                return;
            }

            // Capture the optional level and offset; remember the choice for the next dialog.
            if (placementPanel.Visibility == Visibility.Visible &&
                levelCombo.SelectedItem is LevelOption option && option.UniqueId != null)
            {
                if (!TryParseMm(elevationBox.Text, out double parsedMm))
                {
                    VELVERENDialog.ShowWarning("Enter a valid elevation in millimetres (e.g. 3000 or -250.5).",
                        "Insert Modules");
                    elevationBox.Focus();
                    return;
                }
                PlacementLevelId    = option.Id;
                PlacementElevationMm = parsedMm;
                _lastLevelUniqueId  = option.UniqueId;
                _lastElevationMm    = parsedMm;
            }
            else if (placementPanel.Visibility == Visibility.Visible)
            {
                // Records the "Picked point" choice as an empty string, so the next dialog
                // preselects that entry.
                _lastLevelUniqueId = string.Empty;
            }

            // Callers read these properties after the dialog closes with DialogResult true.
            SelectedModulCode = selectedModuleCode;
            SelectedProduct   = selectedProduct;

            DialogResult = true;
            Close();
        }

        // Holds the module row the user chose to insert.
        public BusbarPluginProductsDockablePaneModulCodes SelectedModulCode { get; private set; }

        // Holds the product the user chose to insert.
        public BusbarPluginProduct SelectedProduct { get; private set; }

        // The final modular values chosen in the secondary screen; null/empty when customization was not used.
        internal ModularParameterDraft Customization { get; private set; }
    }
}
