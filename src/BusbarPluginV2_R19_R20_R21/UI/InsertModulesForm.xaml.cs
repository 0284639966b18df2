/*
 * Lets the user pick a busbar module from the active product group's catalog, shows its details
 * and pictures, optionally customizes its family parameters, and hands back the choice plus a
 * placement level and elevation when the dialog closes with a true result. OnLoaded resolves the
 * active group, fills the level picker and builds one radio button per category. Choosing a
 * category computes its module list, which ApplyFilter groups into collapsible subcategory tree
 * items. Selecting a module runs ClearProductInfo and then ShowProductInfo, and may start an
 * asynchronous limits lookup whose result feeds the hosted customization editor. The counters
 * _imageRequest and _sapRequest tag each asynchronous request so that late results from an earlier
 * selection are dropped, and static fields keep the last level and elevation from one form
 * instance to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using Autodesk.Revit.DB;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI;
using Newtonsoft.Json;
using TextBox = System.Windows.Controls.TextBox;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class InsertModulesForm : Window
    {
        /// <summary>
        /// Null when the form is built with the parameterless constructor; every use goes through
        /// null-conditional access, so without it no levels are listed and Customize is never
        /// enabled.
        /// </summary>
        private readonly UIApplication _application;
        /// <summary>
        /// Resolved once in OnLoaded. Its Id scopes universal categories and recommended supports,
        /// and ComputeModulesForCategory uses -1 in its place when it is null.
        /// </summary>
        private BusbarMainProductGroup _activeGroup;
        private HashSet<int> _groupProductIds = new HashSet<int>();

        /// <summary>
        /// Unfiltered modules of the selected category; ApplyFilter derives _filteredModulCodes
        /// from it again on every search change, and the tree is always built from the filtered
        /// list.
        /// </summary>
        private List<BusbarPluginProductsDockablePaneModulCodes> _currentModulCodes = new List<BusbarPluginProductsDockablePaneModulCodes>();
        private List<BusbarPluginProductsDockablePaneModulCodes> _filteredModulCodes = new List<BusbarPluginProductsDockablePaneModulCodes>();
        /// <summary>
        /// Subcategory keys whose tree headers are collapsed. LoadModulesForCategory refills it for
        /// each category and AccordionHeader_Click updates it, so the state survives rebuilds
        /// caused by searching but not a category change.
        /// </summary>
        private HashSet<int?> _collapsedSubCats = new HashSet<int?>();

        // ── Images state ──────────────────────────────────────────────
        private List<BusbarPluginProductPicture> _currentPictures = new List<BusbarPluginProductPicture>();
        /// <summary>
        /// Position in _currentPictures of the picture on screen; ShowPicture clamps it into range
        /// and the arrow buttons step it by one.
        /// </summary>
        private int _picIndex = 0;
        /// <summary>
        /// Bumped by every ShowPicture, every ClearProductInfo and by closing the window; a URL
        /// download applies its bitmap only if the number it captured still matches.
        /// </summary>
        private int _imageRequest;
        /// <summary>
        /// Static, so it outlives the form. Null means nothing has been remembered yet, an empty
        /// string means the last insert used the picked-point entry, and any other value is the
        /// UniqueId of the last chosen level.
        /// </summary>
        private static string _lastLevelUniqueId;
        /// <summary>
        /// Last accepted elevation offset in millimetres; LoadPlacementLevels puts it back into the
        /// box the next time the form opens, and it starts at 0.
        /// </summary>
        private static double _lastElevationMm;
        // ─────────────────────────────────────────────────────────────

        private int _sapRequest;
        /// <summary>
        /// Together with _sapRequest above, these hold the latest limits lookup: the product it
        /// returned, its error message, the combination serialized when it began (compared in
        /// CustomizeBtn_Click to spot a change) and whether it is still running.
        /// </summary>
        private Product _sapProduct;
        private string _sapError;
        private string _sapCombination;
        private bool _sapLoading;
        /// <summary>
        /// Token source of the running lookup; CancelSapLookup cancels it and BeginSapLookup's
        /// finally block disposes it.
        /// </summary>
        private System.Threading.CancellationTokenSource _sapCancellation;

        /// <summary>
        /// Parameter draft accepted in the customization editor. ClearProductInfo discards it, so
        /// any change of selection loses an applied customization.
        /// </summary>
        internal ModularParameterDraft Customization { get; private set; }

        /// <summary>
        /// Results for the caller, set only in InsertBtn_Click just before the dialog closes with a
        /// true result.
        /// </summary>
        public BusbarPluginProductsDockablePaneModulCodes SelectedModulCode { get; private set; }
        public BusbarPluginProduct SelectedProduct { get; private set; }
        /// <summary>
        /// Stays InvalidElementId, with PlacementElevationMm left at 0, when the picked-point entry
        /// is used or the level picker was never shown.
        /// </summary>
        public ElementId PlacementLevelId { get; private set; } = ElementId.InvalidElementId;
        public double PlacementElevationMm { get; private set; }

        /// <summary>
        /// Without an application the form still lists modules, but the level picker stays hidden
        /// and customizing is never enabled.
        /// </summary>
        public InsertModulesForm()
            : this(null)
        {
        }

        public InsertModulesForm(UIApplication application)
        {
            _application = application;
            InitializeComponent();
            // The zoom helper receives the image viewport, the image and its three buttons; the
            // returned instance is not kept in a field.
            _ = new InlineImageZoom(productImageViewport, productImage,
                productZoomInBtn, productZoomOutBtn, productFitBtn);

            Loaded += OnLoaded;
            // Closing bumps the picture counter, cancels any limits lookup and detaches the
            // editor, so downloads or lookups that finish later find their request stale and
            // change nothing.
            Closed += (s, args) =>
            {
                _imageRequest++;
                CancelSapLookup();
                CloseCustomization();
            };
        }

        // ── Load ──────────────────────────────────────────────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Shrinks the designed size to the screen's work area so the window fits on small
            // displays; it never enlarges it.
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);
            Width = Math.Min(Width, SystemParameters.WorkArea.Width);
            LoadPlacementLevels();
            // When the shared context has no group, the active group with Status "1" and the
            // lowest SortIndex is used.
            _activeGroup = ActiveProductGroupContext.ActiveGroup ??
                PluginDataStore.MainProductGroups
                    .Where(g => g.Status == "1")
                    .OrderBy(g => g.SortIndex)
                    .FirstOrDefault();

            // Without a group no category buttons are built, so the module tree stays empty and
            // nothing can be inserted.
            if (_activeGroup == null)
            {
                activeGroupLabel.Text = "No active product group";
                return;
            }

            activeGroupLabel.Text = $"Product Group:  {_activeGroup.ProductGroupName}";

            _groupProductIds = PluginDataStore.Products
                .Where(p => p.ProductsGroupId == _activeGroup.Id && p.Status == 1)
                .Select(p => p.Id)
                .ToHashSet();

            BuildCategoryButtons();
        }

        /// <summary>
        /// Fills the level picker for a project document: a picked-point entry first, then every
        /// level by ascending elevation. It returns early, leaving placementPanel as it was, when
        /// no document can be reached, the document is a family, or it has no levels.
        /// </summary>
        private void LoadPlacementLevels()
        {
            Document document;
            View view;
            // Reading the active document or view may throw; any failure just skips the level
            // picker.
            try
            {
                document = _application?.ActiveUIDocument?.Document;
                view = _application?.ActiveUIDocument?.ActiveView;
            }
            catch { return; }
            if (document == null || document.IsFamilyDocument) return;

            var levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation)
                .ToList();
            if (levels.Count == 0) return;

            var options = new List<LevelOption>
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
            try { viewLevelId = view?.GenLevel?.UniqueId; } catch { }
            // Last-resort choice is the level whose elevation is closest to zero; levels at -3000,
            // 0 and 4000 give the one at 0. levels is non-empty here, so the First call below
            // always finds its option.
            string nearestZero = levels.OrderBy(l => Math.Abs(l.ProjectElevation)).First().UniqueId;

            // Selection order: the picked-point entry if it was used last time, else the
            // remembered level, else the active view's level, else the level nearest zero. A
            // remembered UniqueId that is not in this document falls through to the next choice.
            levelCombo.SelectedItem = _lastLevelUniqueId == string.Empty ? options[0] : null;
            if (levelCombo.SelectedItem == null)
                levelCombo.SelectedItem = options.FirstOrDefault(o => o.UniqueId != null && o.UniqueId == _lastLevelUniqueId)
                    ?? options.FirstOrDefault(o => o.UniqueId != null && o.UniqueId == viewLevelId)
                    ?? options.First(o => o.UniqueId == nearestZero);
            // The "0.##" format drops trailing zeros and keeps at most two decimals, so 3000 shows
            // as "3000" and 250.456 as "250.46".
            elevationBox.Text = _lastElevationMm.ToString("0.##", CultureInfo.InvariantCulture);
            placementPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only a real level takes an offset, so the box is disabled for the picked-point entry.
        /// Validation is rerun at once because a disabled box never counts as invalid, which clears
        /// any red state left from before.
        /// </summary>
        private void LevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            elevationBox.IsEnabled = (levelCombo.SelectedItem as LevelOption)?.UniqueId != null;
            ElevationBox_TextChanged(elevationBox, null);
        }

        // Elevation: numbers only, e.g. 3000 or -250.5.
        private static readonly Regex ElevationPattern = new Regex(@"^-?[0-9]*([.,][0-9]*)?$");

        /// <summary>
        /// Final test of an elevation. It trims the text, treats a comma as the decimal point
        /// ("-250,5" gives -250.5) and rejects NaN and infinities; empty text and a lone "-" fail.
        /// </summary>
        private static bool TryParseMm(string text, out double mm) =>
            double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out mm) &&
            !double.IsNaN(mm) && !double.IsInfinity(mm);

        /// <summary>
        /// Builds the text as it would read after the incoming string replaces the current
        /// selection. For "3000" with the middle "00" selected, typing "5" gives "3" + "5" + "0" =
        /// "350".
        /// </summary>
        private static string ProposedText(TextBox tb, string incoming) =>
            tb.Text.Substring(0, tb.SelectionStart) + incoming + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);

        /// <summary>
        /// Rejects a keystroke when the resulting text would break ElevationPattern. The pattern
        /// also accepts partial entries such as "", "-" or "12." so a number can be typed one
        /// character at a time, leaving TryParseMm to judge the finished value.
        /// </summary>
        private void ElevationBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e) =>
            e.Handled = !ElevationPattern.IsMatch(ProposedText((TextBox)sender, e.Text));

        /// <summary>
        /// Space is blocked here because a WPF text box does not report it through
        /// PreviewTextInput, so the pattern check would never see it.
        /// </summary>
        private void ElevationBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) =>
            e.Handled = e.Key == System.Windows.Input.Key.Space;

        /// <summary>
        /// Cancels a paste that carries no text, or whose text (trimmed for the check) would make
        /// the box's content fail ElevationPattern.
        /// </summary>
        private void ElevationBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string)) ||
                !ElevationPattern.IsMatch(ProposedText((TextBox)sender, ((string)e.DataObject.GetData(typeof(string))).Trim())))
                e.CancelCommand();
        }

        // Live validation: highlight the elevation box (red border/glow) until the value is valid.
        private void ElevationBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guards calls made before the elevationBox field has been connected.
            if (elevationBox == null) return;
            // A disabled box, used for the picked-point entry, is never flagged, whatever text it
            // holds.
            bool invalid = elevationBox.IsEnabled && !TryParseMm(elevationBox.Text, out _);
            elevationBox.Tag = invalid ? "Invalid" : null;
            elevationBox.ToolTip = invalid
                ? "Enter a number in millimetres, e.g. 3000 or -250.5"
                : "Offset from the selected level, in millimetres. Numbers only.";
        }

        // ── Module Class buttons ──────────────────────────────────────

        private void BuildCategoryButtons()
        {
            // Lists only active categories other than "Tap of Box" that give at least one module
            // for the active group, ordered by Id; each candidate runs the full
            // ComputeModulesForCategory query once here.
            if (!(FindName("categoryPanel") is StackPanel sp)) return;
            sp.Children.Clear();

            var categories = PluginDataStore.ProductCategorizations
                .Where(c => c.Status == 1 &&
                            !string.Equals(c.Name, "Tap of Box", StringComparison.OrdinalIgnoreCase) &&
                            ComputeModulesForCategory(c.Id).Count > 0)
                .OrderBy(c => c.Id)
                .ToList();

            if (categories.Count == 0)
            {
                sp.Children.Add(new TextBlock
                {
                    Text = "No categories available",
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8D, 0x8F))
                });
                return;
            }

            // The first button starts checked, but that is set in its initializer before the
            // Checked handler is attached, so no event fires; this is why the first category is
            // loaded explicitly after the loop.
            bool first = true;
            foreach (var cat in categories)
            {
                var rb = new RadioButton
                {
                    Content = cat.Name,
                    Tag = cat.Id,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
                    Margin = new Thickness(0, 0, 0, 4),
                    IsChecked = first
                };
                rb.Checked += CategoryRadioButton_Checked;
                sp.Children.Add(rb);
                first = false;
            }

            LoadModulesForCategory(categories[0].Id);
        }

        private void CategoryRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The category Id travels in the button's Tag.
            if (sender is RadioButton rb && rb.Tag is int catId)
                LoadModulesForCategory(catId);
        }

        /// <summary>
        /// Replaces the tree with the given category's modules, clearing the detail panel and the
        /// search box first.
        /// </summary>
        private void LoadModulesForCategory(int categorizationId)
        {
            moduleListBox.Items.Clear();
            ClearProductInfo();

            _currentModulCodes = ComputeModulesForCategory(categorizationId);
            // Every named subcategory starts collapsed. The ungrouped "Modules" section has a null
            // key, is not in the set, and so starts expanded.
            _collapsedSubCats = _currentModulCodes.Where(m => m.SubCategoryNameId.HasValue)
                .Select(m => m.SubCategoryNameId).Distinct().ToHashSet<int?>();

            // Clearing the box can itself trigger ApplyFilter through its TextChanged handler; the
            // explicit call below still rebuilds the tree when the text was already empty.
            if (FindName("moduleSearchBox") is TextBox searchBox) searchBox.Text = string.Empty;
            if (FindName("moduleSearchPlaceholder") is TextBlock searchPlaceholder)
                searchPlaceholder.Visibility = Visibility.Visible;
            ApplyFilter(string.Empty);
        }

        /// <summary>
        /// Returns the visible, active catalog rows whose product belongs to the category, plus the
        /// active group's recommended supports for that category, merged and ordered by SortIndex.
        /// </summary>
        private List<BusbarPluginProductsDockablePaneModulCodes> ComputeModulesForCategory(int categorizationId)
        {
            var category = PluginDataStore.ProductCategorizations.FirstOrDefault(c => c.Id == categorizationId);
            // A category is universal if it is named "Busbar Module" or flagged with
            // FilterByProductGroup. There a product qualifies only if it belongs to the active
            // group or has an active compatibility row for it; in every other category each active
            // product of the category qualifies.
            bool isUniversal = string.Equals(category?.Name ?? string.Empty, "Busbar Module", StringComparison.OrdinalIgnoreCase) ||
                (category?.FilterByProductGroup ?? 0) == 1;

            int activeGroupId = _activeGroup?.Id ?? -1;
            HashSet<int> productIdsToShow = isUniversal
                ? PluginDataStore.Products.Where(p => p.Status == 1 && p.ProductCategorizationId == categorizationId &&
                        (p.ProductsGroupId == activeGroupId || PluginDataStore.ProductsGroupCompatibility.Any(c =>
                            c.Status == 1 && c.ProductId == p.Id && c.MainGroupId == activeGroupId)))
                    .Select(p => p.Id).ToHashSet()
                : PluginDataStore.Products.Where(p => p.Status == 1 && p.ProductCategorizationId == categorizationId).Select(p => p.Id).ToHashSet();
            var catalog = PluginDataStore.DockablePaneModulCodes
                .Where(m => m.Visible == 1 && m.Status == 1 && m.ProductId != null && productIdsToShow.Contains(m.ProductId.Value))
                .ToList();
            // Products already in the catalog list are skipped below, so a recommendation never
            // duplicates a catalog row.
            var alreadyListedProductIds = new HashSet<int>(catalog.Select(m => m.ProductId.Value));
            // Each remaining recommendation whose product is active and in this category becomes a
            // synthetic row named after the product's symbol. Its Id is the negated recommendation
            // Id (12 becomes -12), and its SubCategoryNameId is left unset, so it lands in the
            // "Modules" section.
            var recommendedModules = PluginDataStore.MainProductRecommendedSupports
                .Where(r => r.Visible == 1 && r.Status == 1 && r.MainProductGroupId == activeGroupId && !alreadyListedProductIds.Contains(r.ProductId))
                .Select(r => new { Recommendation = r, Product = PluginDataStore.Products.FirstOrDefault(p => p.Id == r.ProductId) })
                .Where(x => x.Product != null && x.Product.Status == 1 && x.Product.ProductCategorizationId == categorizationId)
                .Select(x => new BusbarPluginProductsDockablePaneModulCodes
                {
                    Id = -x.Recommendation.Id,
                    ProductId = x.Recommendation.ProductId,
                    ModulName = x.Product.ProductSymbolName,
                    RefValue = x.Product.ProductSymbolName,
                    SortIndex = x.Recommendation.SortIndex,
                    Visible = 1,
                    Status = 1
                });

            return catalog.Concat(recommendedModules).OrderBy(m => m.SortIndex).ToList();
        }

        private void ModuleSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the search text is empty.
            string textValue = (sender as TextBox)?.Text ?? string.Empty;
            if (FindName("moduleSearchPlaceholder") is TextBlock placeholder)
                placeholder.Visibility = string.IsNullOrEmpty(textValue) ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter(textValue);
        }

        /// <summary>
        /// Rebuilds the tree from _currentModulCodes, keeping rows whose ModulName contains the
        /// term regardless of case; a blank or whitespace term keeps them all.
        /// </summary>
        private void ApplyFilter(string term)
        {
            _filteredModulCodes = string.IsNullOrWhiteSpace(term)
                ? new List<BusbarPluginProductsDockablePaneModulCodes>(_currentModulCodes)
                : _currentModulCodes.Where(m => (m.ModulName ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // The selected module is captured before the tree is cleared so the row with the same
            // Id can be selected again afterwards.
            var selectedModule = (moduleListBox.SelectedItem as TreeViewItem)?.Tag as BusbarPluginProductsDockablePaneModulCodes;
            moduleListBox.Items.Clear();
            // Clearing the items drops the selection, so the detail panel is reset here; selecting
            // the restored row below shows it again through ModuleListBox_SelectionChanged.
            ClearProductInfo();

            var categories = PluginDataStore.DockablePaneModulesSubCategories.ToDictionary(c => c.Id);
            TreeViewItem restore = null;

            // Groups follow their subcategory's SortIndex, and a null key, an unknown Id or a null
            // SortIndex sorts last as int.MaxValue; SortIndex 5, ungrouped and 2 come out as 2, 5,
            // ungrouped.
            foreach (var group in _filteredModulCodes
                         .GroupBy(m => m.SubCategoryNameId)
                         .OrderBy(g => g.Key.HasValue && categories.ContainsKey(g.Key.Value)
                             ? categories[g.Key.Value].SortIndex ?? int.MaxValue : int.MaxValue))
            {
                // Rows with no known subcategory share the "Modules" header.
                string categoryName = group.Key.HasValue && categories.ContainsKey(group.Key.Value)
                    ? categories[group.Key.Value].Name : "Modules";

                // The header's Tag holds the key AccordionHeader_Click records. While a search
                // term is entered every group opens so matches are visible; otherwise the
                // remembered collapsed state applies.
                var header = new TreeViewItem
                {
                    Header = categoryName,
                    Tag = group.Key,
                    Style = (Style)moduleListBox.Resources["SubCategoryItemStyle"],
                    IsExpanded = !string.IsNullOrWhiteSpace(term) || !_collapsedSubCats.Contains(group.Key)
                };

                foreach (var codeModule in group)
                {
                    var child = CreateModuleTile(codeModule);
                    header.Items.Add(child);
                    if (selectedModule != null && codeModule.Id == selectedModule.Id) restore = child;
                }

                moduleListBox.Items.Add(header);
            }

            if (restore != null) restore.IsSelected = true;
            // The placeholder row is disabled so it cannot be selected or inserted.
            if (_filteredModulCodes.Count == 0)
            {
                moduleListBox.Items.Add(new TreeViewItem { Header = "No matching modules", IsEnabled = false });
            }
        }

        /// <summary>
        /// Builds one tree row: the module name on the left, cut with an ellipsis when too long,
        /// and on the right a plus icon that inserts the module directly.
        /// </summary>
        private TreeViewItem CreateModuleTile(BusbarPluginProductsDockablePaneModulCodes module)
        {
            var item = new TreeViewItem
            {
                Tag = module,
                ToolTip = module.ModulName,
                Style = (Style)moduleListBox.Resources["ModuleItemStyle"]
            };

            var contentGrid = new Grid();
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition());
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            contentGrid.Children.Add(new TextBlock
            {
                Text = module.ModulName ?? "(unnamed)",
                FontSize = 11,
                Margin = new Thickness(8, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // The path draws a circle of radius 6 centred on (7,7) with a plus inside it, filling
            // the 14 by 14 box.
            var icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 13,7 A 6,6 0 1 1 1,7 A 6,6 0 1 1 13,7 M 4,7 L 10,7 M 7,4 L 7,10"),
                Stroke = Brushes.DimGray,
                StrokeThickness = 1,
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var iconButton = new Border
            {
                Child = icon,
                Width = 24,
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Insert this module"
            };
            Grid.SetColumn(iconButton, 1);
            contentGrid.Children.Add(iconButton);
            item.Header = contentGrid;
            // The icon takes the window's red resource brush while its row is selected and turns
            // gray again otherwise.
            item.Selected += (sender, e) => { icon.Stroke = (Brush)FindResource("VELVERENRedBrush"); };
            item.Unselected += (sender, e) => { icon.Stroke = Brushes.DimGray; };

            // The press is marked handled so the tree does not process it as a normal click. The
            // row is selected first because InsertBtn_Click reads the module from
            // moduleListBox.SelectedItem.
            iconButton.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                e.Handled = true;
                item.IsSelected = true;
                InsertBtn_Click(sender, e);
            };

            return item;
        }

        /// <summary>
        /// Toggles a subcategory header clicked anywhere in its content and remembers the new state
        /// under its key.
        /// </summary>
        private void AccordionHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject source = sender as DependencyObject;
            // Climbs the visual tree from the clicked element to the TreeViewItem that contains
            // it.
            while (source != null && !(source is TreeViewItem))
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);

            if (source is TreeViewItem item)
            {
                item.IsExpanded = !item.IsExpanded;
                // The key is null for the ungrouped section; HashSet<int?> stores null like any
                // other key, so that section's state is kept as well.
                var key = item.Tag as int?;
                if (item.IsExpanded) _collapsedSubCats.Remove(key);
                else _collapsedSubCats.Add(key);
                // Marks the press handled so it travels no further along its route.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the selected module's details and enables its buttons; selecting a header, whose
        /// Tag is not a module, or nothing at all clears the panel.
        /// </summary>
        private void ModuleListBox_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            BusbarPluginProductsDockablePaneModulCodes module =
                (moduleListBox.SelectedItem as TreeViewItem)?.Tag as BusbarPluginProductsDockablePaneModulCodes;
            if (module == null)
            {
                ClearProductInfo();
                return;
            }
            BusbarPluginProduct product = module.ProductId.HasValue
            ? PluginDataStore.Products.FirstOrDefault(p => p.Id == module.ProductId.Value) : null;
            // ShowProductInfo runs ClearProductInfo, which cancels lookups and disables both
            // buttons, so the buttons are set and the lookup started only after it returns.
            ShowProductInfo(module, product);
            InsertBtn.IsEnabled = product != null;
            // Customizing also needs an open document in the Revit session.
            CustomizeBtn.IsEnabled = product != null && _application?.ActiveUIDocument != null;
            // The lookup starts in the background as soon as the module is selected, if it can be
            // customized and ModularSapLimits.Required accepts it.
            if (CustomizeBtn.IsEnabled && ModularSapLimits.Required(module))
                BeginSapLookup(module);
        }

        /// <summary>
        /// Invalidates any running lookup by bumping _sapRequest and cancels its token; disposing
        /// the token source is left to that lookup's own finally block.
        /// </summary>
        private void CancelSapLookup()
        {
            _sapRequest++;
            _sapCancellation?.Cancel();
            _sapCancellation = null;
        }

        /// <summary>
        /// Fetches limits for the module and the combination in CombinationSession.LastSelected.
        /// Only the latest call may publish: each captures _sapRequest after cancelling the
        /// previous lookup and compares it after the await and again before touching shared state.
        /// </summary>
        private async void BeginSapLookup(BusbarPluginProductsDockablePaneModulCodes module)
        {
            CancelSapLookup();
            int requestId = _sapRequest;
            var cancellation = new System.Threading.CancellationTokenSource();
            _sapCancellation = cancellation;
            _sapProduct = null;
            _sapError = null;
            _sapLoading = true;
            UpdateSapDisplay();
            try
            {
                // Stored as JSON so CustomizeBtn_Click can later tell whether the combination
                // changed since this lookup began.
                _sapCombination = JsonConvert.SerializeObject(CombinationSession.LastSelected);
                ModularSapLimits.Trace(new
                {
                    stage = "selection",
                    module.ProductId,
                    module.ModulName,
                    module.RefValue,
                    combination = CombinationSession.LastSelected
                });
                var product = await ModularSapLimits.LoadAsync(ModularSapLimits.Request(module, CombinationSession.LastSelected), cancellation.Token);
                if (requestId != _sapRequest) return;
                // An empty result is turned into an error so the editor shows a message rather
                // than blank limits.
                if (product?.Characteristics == null || product.Characteristics.Count == 0)
                    throw new InvalidOperationException("SAP returned no limits for this combination.");
                _sapProduct = product;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Reached for ordinary failures and for cancellation exceptions whose token was
                // not cancelled; cancellation of this lookup's own token is filtered out above and
                // ends quietly.
                if (requestId != _sapRequest) return;
                _sapError = ex.Message;
                ModularSapLimits.Trace(new { stage = "lookup-error", error = ex.Message });
            }
            finally
            {
                // A newer lookup may already own the field, so it is cleared only if it still
                // holds this call's source; the source is disposed in either case.
                if (ReferenceEquals(_sapCancellation, cancellation)) _sapCancellation = null;
                cancellation.Dispose();
                // Only the current request ends the loading state and refreshes the display; a
                // superseded one leaves that to its successor.
                if (requestId == _sapRequest)
                {
                    _sapLoading = false;
                    UpdateSapDisplay();
                }
            }
        }

        /// <summary>
        /// Pushes the lookup state into the hosted editor, if there is one, and maps the limits
        /// onto the draft's rows; if mapping throws, the draft keeps its previous SapLimits.
        /// </summary>
        private void UpdateSapDisplay()
        {
            (CustomizationHost.Child as InsertModuleCustomizationForm)?.UpdateSapLimits(_sapProduct, _sapLoading, _sapError);
            if (Customization != null && _sapProduct != null)
            {
                try { Customization.SapLimits = ModularSapLimits.Map(_sapProduct, Customization.Rows); }
                catch { }
            }
        }

        /// <summary>
        /// Refills the detail side for a module: pictures are loaded first, then label and value
        /// rows.
        /// </summary>
        private void ShowProductInfo(BusbarPluginProductsDockablePaneModulCodes modulCode, BusbarPluginProduct product)
        {
            ClearProductInfo();
            detailHint.Visibility = Visibility.Collapsed;
            LoadPictures(product);

            var panel = FindName("productInfoPanel") as StackPanel;

            // Local helper that appends a row with a 130 px label column and a wrapping value
            // column; a null or empty value adds no row.
            void AddRow(string label, string value)
            {
                if (string.IsNullOrEmpty(value)) return;

                var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lbl = new TextBlock
                {
                    Text = label + ":",
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xA2, 0xA6, 0xA8)),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(lbl, 0);

                var val = new TextBlock
                {
                    Text = value,
                    FontStyle = FontStyles.Italic,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(val, 1);

                grid.Children.Add(lbl);
                grid.Children.Add(val);
                panel.Children.Add(grid);
            }

            // Pictures have already loaded by this point; only the rows are skipped when the panel
            // cannot be found.
            if (panel == null) return;
            AddRow("Module Name", modulCode.ModulName);
            AddRow("Product Name", product?.ProductName);
            AddRow("Product No.", product?.ProductNumber);
            AddRow("Nickname", product?.ProductNickname);
            AddRow("Symbol", product?.ProductSymbolName);
            AddRow("Description", product?.ProductDescription);
        }

        /// <summary>
        /// Resets the detail side to its empty state: cancels any lookup, drops the customization
        /// draft and its editor, restores the Customize button's look, invalidates pending picture
        /// downloads and disables both buttons. Callers enable buttons again afterwards as they
        /// need.
        /// </summary>
        private void ClearProductInfo()
        {
            CancelSapLookup();
            _sapProduct = null;
            _sapError = null;
            _sapLoading = false;
            CustomizeBtn.ToolTip = "Edit the selected family parameters before insertion";
            CloseCustomization();
            Customization = null;
            CustomizeBtn.IsEnabled = false;
            CustomizeBtn.Content = "Customize";
            // ClearValue removes the green set by an applied customization so the styled
            // foreground shows again.
            CustomizeBtn.ClearValue(Control.ForegroundProperty);
            CustomizeBtn.FontWeight = FontWeights.Normal;
            _imageRequest++;
            _currentPictures.Clear();
            _picIndex = 0;
            productImage.Source = null;
            productImage.Visibility = Visibility.Collapsed;
            imagePlaceholder.Text = string.Empty;
            detailHint.Visibility = Visibility.Visible;
            imagePlaceholder.Visibility = Visibility.Visible;
            imageNavPanel.Visibility = Visibility.Collapsed;

            var panel = FindName("productInfoPanel") as StackPanel;
            panel?.Children.Clear();

            InsertBtn.IsEnabled = false;
        }

        // ── Image loading ─────────────────────────────────────────────

        private void LoadPictures(BusbarPluginProduct product)
        {
            // Collects the product's active pictures and shows the first one; a null product gives
            // an empty list and the "No image available" state.
            _picIndex = 0;

            // Main picture first, then by SortIndex.
            _currentPictures = product == null
                ? new List<BusbarPluginProductPicture>()
                : (PluginDataStore.ProductPictures ?? new List<BusbarPluginProductPicture>())
                    .Where(p => p.ProductId == product.Id && p.Status)
                    .OrderByDescending(p => p.IsMain)
                    .ThenBy(p => p.SortIndex)
                    .ToList();

            // Fall back to the product's own picture line if nothing is linked.
            if (_currentPictures.Count == 0 && !string.IsNullOrEmpty(product?.ProductPictureUrl))
                _currentPictures = new List<BusbarPluginProductPicture>
                {
                    new BusbarPluginProductPicture
                    {
                        ProductId = product.Id,
                        PictureUrl = product.ProductPictureUrl,
                        SortIndex = 0, IsMain = true, Status = true
                    }
                };

            // The arrows and counter appear only when there is more than one picture.
            imageNavPanel.Visibility = _currentPictures.Count > 1
                ? Visibility.Visible : Visibility.Collapsed;

            ShowPicture(0);
        }

        /// <summary>
        /// Shows the picture at index, clamped into range. Inline Base64 data is decoded at once;
        /// otherwise a URL is downloaded in the background under this call's request number.
        /// </summary>
        private void ShowPicture(int index)
        {
            // Each call takes a new number, so a download started for an earlier picture or
            // product is ignored when it finishes.
            int request = ++_imageRequest;
            productImage.Source = null;
            // With three pictures, index 0 disables the previous button and index 2 disables the
            // next button.
            imgPrevBtn.IsEnabled = _currentPictures.Count > 0 && index > 0;
            imgNextBtn.IsEnabled = _currentPictures.Count > 0 && index < _currentPictures.Count - 1;

            if (_currentPictures.Count == 0)
            {
                productImage.Source = null;
                productImage.Visibility = Visibility.Collapsed;
                imagePlaceholder.Text = "No image available";
                imagePlaceholder.Visibility = Visibility.Visible;
                return;
            }

            _picIndex = Math.Max(0, Math.Min(index, _currentPictures.Count - 1));
            imgCounter.Text = $"{_picIndex + 1}/{_currentPictures.Count}";

            var pic = _currentPictures[_picIndex];
            // Base64 data is preferred over a URL when a picture has both.
            if (!string.IsNullOrWhiteSpace(pic.Base64))
            {
                try
                {
                    // A malformed string makes the Base64 decode or the bitmap decoder throw,
                    // which shows the error text instead.
                    productImage.Source = BitmapFromBase64(pic.Base64);
                    productImage.Visibility = Visibility.Visible;
                    imagePlaceholder.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    productImage.Visibility = Visibility.Collapsed;
                    imagePlaceholder.Text = "Image could not be loaded";
                    imagePlaceholder.Visibility = Visibility.Visible;
                }
                return;
            }

            if (!string.IsNullOrWhiteSpace(pic.PictureUrl))
            {
                productImage.Source = null;
                productImage.Visibility = Visibility.Collapsed;
                imagePlaceholder.Text = "Loading...";
                imagePlaceholder.Visibility = Visibility.Visible;
                // Started without awaiting; the result arrives through the dispatcher once the
                // download ends.
                _ = LoadImageFromUrlAsync(pic.PictureUrl, request);
                return;
            }

            productImage.Source = null;
            productImage.Visibility = Visibility.Collapsed;
            imagePlaceholder.Text = "No image available";
            imagePlaceholder.Visibility = Visibility.Visible;
        }

        private void ImgPrevBtn_Click(object sender, RoutedEventArgs e) => ShowPicture(_picIndex - 1);
        private void ImgNextBtn_Click(object sender, RoutedEventArgs e) => ShowPicture(_picIndex + 1);

        /// <summary>
        /// Downloads and decodes a picture away from the UI thread, then applies it only if request
        /// still equals _imageRequest.
        /// </summary>
        private async System.Threading.Tasks.Task LoadImageFromUrlAsync(string url, int request)
        {
            try
            {
                // A new client is created for each picture with a 10 second limit; a timeout lands
                // in the catch like any other failure.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    // ConfigureAwait(false) lets the decoding continue on a pool thread, which is
                    // why the bitmap is frozen and the UI update goes through Dispatcher.Invoke.
                    var bytes = await client.GetByteArrayAsync(url).ConfigureAwait(false);
                    using (var ms = new System.IO.MemoryStream(bytes))
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the bitmap stays valid
                        // after the MemoryStream is disposed.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        // Freezing lets the UI thread use a bitmap created on another thread.
                        bmp.Freeze();
                        Dispatcher.Invoke(() =>
                        {
                            if (request != _imageRequest) return;
                            productImage.Source = bmp;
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
                    productImage.Visibility = Visibility.Collapsed;
                    imagePlaceholder.Text = "Image could not be loaded";
                    imagePlaceholder.Visibility = Visibility.Visible;
                });
            }
        }

        /// <summary>
        /// Decodes a Base64 picture synchronously; invalid input throws, and ShowPicture catches
        /// it.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage BitmapFromBase64(string base64)
        {
            var bytes = Convert.FromBase64String(base64);
            using (var ms = new System.IO.MemoryStream(bytes))
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }

        /// <summary>
        /// Opens the parameter editor for the selected module in place of the information panel.
        /// </summary>
        private void CustomizeBtn_Click(object sender, RoutedEventArgs e)
        {
            var module = (moduleListBox.SelectedItem as TreeViewItem)?.Tag as BusbarPluginProductsDockablePaneModulCodes;
            var product = PluginDataStore.Products.FirstOrDefault(p => p.Id == module?.ProductId);
            if (product == null || _application == null) return;
            // Starts a new lookup when ModularSapLimits.Required accepts the module, none is
            // running, and either there is no result yet or the combination differs from the one
            // serialized when the last lookup began.
            if (ModularSapLimits.Required(module) && !_sapLoading &&
                (_sapProduct == null || _sapCombination != JsonConvert.SerializeObject(CombinationSession.LastSelected)))
                BeginSapLookup(module);
            try
            {
                // Reads a draft from the document, reusing the previous Customization and the
                // values it allows; the last argument is true for products that are not universal.
                var draft = ModularParametersHandler.Read(_application, _application.ActiveUIDocument?.Document, product, module, Customization,
                    InsertModuleCustomizationForm.AllowedValues(Customization), !OpenBusbarModulesForm.IsUniversalProduct(product));
                // The editor gets a callback that rereads the draft through the same handler with
                // values the editor supplies.
                var editor = new InsertModuleCustomizationForm(draft, values => ModularParametersHandler.Read(
                    _application, draft.Document, product, module, draft, values, !OpenBusbarModulesForm.IsUniversalProduct(product)));
                // Applying keeps the editor's result as Customization, marks the button green and
                // bold, and returns to the information panel; cancelling closes the editor without
                // changing Customization.
                editor.Applied += () =>
                {
                    Customization = editor.Result;
                    CustomizeBtn.Content = "✓ Customized";
                    CustomizeBtn.Foreground = System.Windows.Media.Brushes.ForestGreen;
                    CustomizeBtn.FontWeight = System.Windows.FontWeights.Bold;
                    CustomizeBtn.ToolTip = "Customization applied. Click to review or edit.";
                    CloseCustomization();
                };
                editor.Cancelled += CloseCustomization;
                CustomizationHost.Child = editor;
                // Called after the editor is hosted so it receives the lookup state that already
                // exists.
                if (ModularSapLimits.Required(module)) UpdateSapDisplay();
                InformationPanel.Visibility = Visibility.Collapsed;
                CustomizationHost.Visibility = Visibility.Visible;
                if (ModularSapLimits.Required(module))
                    editor.LoadDimensionImages(product, module, CombinationSession.LastSelected);

                // Subtle entrance animation when the customize panel opens.
                var slide = new System.Windows.Media.TranslateTransform();
                // The editor slides in from 40 px to the left over 180 ms.
                editor.RenderTransform = slide;
                slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(-40, 0, TimeSpan.FromMilliseconds(180)));
            }
            catch (Exception ex) { VELVERENDialog.ShowError(ex.Message, "Customize Module"); }
        }

        /// <summary>
        /// Stops the editor's image loading before detaching it and shows the information panel
        /// again; when nothing is hosted the null-conditional call does nothing and only the panels
        /// are switched.
        /// </summary>
        private void CloseCustomization()
        {
            if (CustomizationHost == null) return;
            (CustomizationHost.Child as InsertModuleCustomizationForm)?.CancelImages();
            CustomizationHost.Child = null;
            CustomizationHost.Visibility = Visibility.Collapsed;
            InformationPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Confirms the selection: resolves the product, checks and stores the placement when a
        /// level is chosen, records the results and closes with a true result.
        /// </summary>
        private void InsertBtn_Click(object sender, RoutedEventArgs e)
        {
            var modulCode = (moduleListBox.SelectedItem as TreeViewItem)?.Tag as BusbarPluginProductsDockablePaneModulCodes;
            if (modulCode == null) return;

            var product = modulCode.ProductId.HasValue
                ? PluginDataStore.Products.FirstOrDefault(p => p.Id == modulCode.ProductId.Value)
                : null;

            if (product == null)
            {
                VELVERENDialog.ShowWarning("Could not resolve the product for the selected module.",
                    "VELVEREN Busbar Plugin");
                return;
            }

            // A real level, one with a UniqueId, needs a valid elevation. The level and value
            // become the results and are kept in the static fields for the next form.
            if (placementPanel.Visibility == Visibility.Visible &&
                levelCombo.SelectedItem is LevelOption option && option.UniqueId != null)
            {
                if (!TryParseMm(elevationBox.Text, out double elevation))
                {
                    VELVERENDialog.ShowWarning("Enter a valid elevation in millimetres (e.g. 3000 or -250.5).",
                        "Insert Modules");
                    elevationBox.Focus();
                    return;
                }
                PlacementLevelId = option.Id;
                PlacementElevationMm = elevation;
                _lastLevelUniqueId = option.UniqueId;
                _lastElevationMm = elevation;
            }
            else if (placementPanel.Visibility == Visibility.Visible)
                _lastLevelUniqueId = string.Empty;

            SelectedModulCode = modulCode;
            SelectedProduct = product;
            // A true DialogResult is what tells the caller that SelectedModulCode and
            // SelectedProduct were set.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Combo entry for one level; a null UniqueId marks the picked-point entry, and ToString
        /// returns Name so the entry reads as its level name when shown as text.
        /// </summary>
        private sealed class LevelOption
        {
            public string Name { get; set; }
            public string UniqueId { get; set; }
            public ElementId Id { get; set; }
            public override string ToString() => Name;
        }
    }
}
