/*
 * A WPF window that lists tap-off box products for the active product group as a type → using area
 * → product tree, filters it by search text and, when a product is picked, gets its family type
 * names so one can be chosen. Names come from the per-product cache `_familyTypes` or from
 * `LoadFamilyTypes`, which is handed to `EnqueueRevitOperation`. The tree pick is held in
 * `_selectedCatalogProduct`, and the product bound to the chosen type name is held in
 * `_selectedProduct`. `_updatingFamilyTypes` mutes combo events while code rewrites the picker.
 * `Live` points at the open instance, so results that arrive late can be ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;

namespace BusbarPluginV2_R27.UI
{
    public partial class TapOfBoxForm : Window
    {
        /// <summary>
        /// Set in the constructor and cleared on close only while it still refers to this instance,
        /// so closing an older window never clears a newer one; `ShowFamilyTypes` compares against
        /// it to drop results for a closed window.
        /// </summary>
        public static TapOfBoxForm Live { get; private set; }

        private readonly UIApplication _uiApp;
        private readonly Document _document;
        /// <summary>
        /// Family type names keyed by product Id; a hit in `TobTree_SelectedItemChanged` shows the
        /// names at once without queuing a Revit operation.
        /// </summary>
        private readonly Dictionary<int, List<string>> _familyTypes =
            new Dictionary<int, List<string>>();

        private BusbarMainProductGroup _activeGroup;
        /// <summary>
        /// Null until a family type name is chosen; it is the catalog product with that name
        /// applied through `WithSymbolName`.
        /// </summary>
        private BusbarPluginProduct _selectedProduct;
        /// <summary>
        /// The raw product stored in the selected tree node's `Tag`, or null when a type or area
        /// header is selected.
        /// </summary>
        private BusbarPluginProduct _selectedCatalogProduct;
        /// <summary>
        /// While true, `FamilyTypeCombo_SelectionChanged` returns at once, so programmatic changes
        /// to `ItemsSource` or `SelectedItem` do not re-run `ApplySelectedFamilyType` midway.
        /// </summary>
        private bool _updatingFamilyTypes;
        private List<BoxSlot> _boxSlots = new List<BoxSlot>();
        private Element _selectedFeeder;
        private BoxSlot _activeSlot;
        private double _feederTotalLengthFt;
        private bool _feederHasSideOverride;
        private bool _feederRightSideOverride;
        private bool _isSymmetricFeeder;
        private readonly Dictionary<string, BusbarPluginProduct> _pendingBindings =
            new Dictionary<string, BusbarPluginProduct>(StringComparer.OrdinalIgnoreCase);
        private List<DistanceParam> _distanceParams = new List<DistanceParam>();

        private BoxSlot _draggingSlot;
        private DistanceParam _draggingGap;
        private double _dragMouseStartX;
        private double _dragOriginalGapFt;
        private Canvas _dragCanvas;
        private List<BusbarPluginProductPicture> _currentPictures =
            new List<BusbarPluginProductPicture>();
        private int _picIndex;
        private int _imageRequest;
        /// <summary>
        /// Keyed by `ProductTypeKey`, so the same product Id with different symbol names gets
        /// separate entries.
        /// </summary>
        private readonly Dictionary<Tuple<int, string>, TobDimensions> _tobDimsCache =
            new Dictionary<Tuple<int, string>, TobDimensions>();

        private bool _revitOperationInProgress;
        /// <summary>
        /// Work that needs the `UIApplication`; the queue is emptied on close, so operations still
        /// waiting are dropped.
        /// </summary>
        private readonly Queue<Action<UIApplication>> _revitOperations =
            new Queue<Action<UIApplication>>();

        /// <summary>
        /// Pairs Id with symbol name, mapping a null name to empty, e.g. Id 12 with no symbol gives
        /// (12, ""); a null product yields a null key, which callers must not use as a dictionary
        /// key.
        /// </summary>
        private static Tuple<int, string> ProductTypeKey(BusbarPluginProduct product)
        {
            return product == null
                ? null
                : Tuple.Create(product.Id, product.ProductSymbolName ?? string.Empty);
        }

        public TapOfBoxForm(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException("uiApp");
            // May be null when Revit has no active UI document.
            _document = uiApp.ActiveUIDocument?.Document;
            InitializeComponent();
            // The zoom helper is created only for its wiring to these controls; no reference to it
            // is kept.
            new InlineImageZoom(productImageViewport, productImage,
                productZoomInBtn, productZoomOutBtn, productFitBtn);
            Live = this;
            Loaded += OnLoaded;
            Closed += (s, _) =>
            {
                // Bumped on close, so the request counter no longer matches any value captured
                // before closing.
                _imageRequest++;
                _revitOperations.Clear();
                if (ReferenceEquals(Live, this)) Live = null;
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            productInfoTab.IsChecked = true;
            // Must run before `BuildProductTree`, which returns early with an empty tree when
            // `_activeGroup` is null.
            ResolveActiveGroup();
            BuildProductTree();
            manualRadio.IsChecked = true;
            UpdateCreateButton();
        }

        private void ResolveActiveGroup()
        {
            // Prefers the shared context group; otherwise takes the lowest `SortIndex` group whose
            // `Status` is "1", or null when there is none or the store list is null.
            _activeGroup = ActiveProductGroupContext.ActiveGroup
                ?? PluginDataStore.MainProductGroups?
                    .Where(g => g.Status == "1")
                    .OrderBy(g => g.SortIndex)
                    .FirstOrDefault();
            activeGroupLabel.Text =
                "Product Group: " + (_activeGroup?.ProductGroupName ?? "(no active group)");
        }

        private void BuildProductTree()
        {
            // Tolerates being called before the named controls exist.
            if (tobTree == null) return;
            tobTree.Items.Clear();
            if (modeFilterLabel != null) modeFilterLabel.Text = string.Empty;
            if (_activeGroup == null) return;

            // In feeder mode only property rows marked `IsPluginOnly` are kept, and the label
            // explains why other products are missing.
            var feederMode = feederRadio?.IsChecked == true;
            if (feederMode && modeFilterLabel != null)
                modeFilterLabel.Text = "(Plug-in only — feeder slots reject Bolt-on)";

            var props =
                (PluginDataStore.TapofboxProductsProperties ??
                 new List<BusbarPluginTapofboxProductsProperty>())
                .Where(p => p.ProductGroupId == _activeGroup.Id)
                .ToList();

            if (!props.Any())
            {
                tobTree.Items.Add(new TreeViewItem
                {
                    Header = "No TOB products defined for this group",
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(138, 141, 143)),
                    IsEnabled = false,
                    FontStyle = FontStyles.Italic,
                });
                return;
            }

            // Only enabled rows are indexed. `ToDictionary` throws on a repeated Id for types and
            // areas, while products are grouped first, so a repeated product Id keeps its first
            // row.
            var typesById = (PluginDataStore.TapofboxProductsTypes ??
                             new List<BusbarPluginTapofboxProductsType>())
                .Where(t => t.IsEnabled).ToDictionary(t => t.Id);
            var areasById = (PluginDataStore.TapofboxProductsUsingAreas ??
                             new List<BusbarPluginTapofboxProductsUsingArea>())
                .Where(a => a.IsEnabled).ToDictionary(a => a.Id);
            var productsById = (PluginDataStore.Products ??
                                new List<BusbarPluginProduct>())
                .Where(p => p.IsEnabled)
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // Rows whose type is disabled or unknown are dropped, and type nodes are sorted by
            // name ignoring case.
            foreach (var typeGroup in props
                         .Where(p => typesById.ContainsKey(p.ProductTypeId))
                         .Where(p => !feederMode || p.IsPluginOnly)
                         .GroupBy(p => p.ProductTypeId)
                         .OrderBy(g => typesById[g.Key].Name, StringComparer.OrdinalIgnoreCase))
            {
                var typeNode = new TreeViewItem
                {
                    Header = typesById[typeGroup.Key].Name,
                    FontWeight = FontWeights.SemiBold,
                };
                foreach (var areaGroup in typeGroup
                             .Where(p => areasById.ContainsKey(p.ProductUsingAreaId))
                             .GroupBy(p => p.ProductUsingAreaId)
                             .OrderBy(g => areasById[g.Key].Name, StringComparer.OrdinalIgnoreCase))
                {
                    var areaNode = new TreeViewItem
                    {
                        Header = areasById[areaGroup.Key].Name,
                        FontWeight = FontWeights.Normal,
                    };
                    // Deduplicated again because several property rows in one area can point at
                    // the same product.
                    foreach (var product in areaGroup
                                 .Select(p => p.ProductId)
                                 .Where(productsById.ContainsKey)
                                 .Select(id => productsById[id])
                                 .GroupBy(p => p.Id)
                                 .Select(g => g.First())
                                 .OrderBy(p => p.ProductName, StringComparer.OrdinalIgnoreCase))
                    {
                        areaNode.Items.Add(new TreeViewItem {
                            Header = product.ProductName,
                            Tag = product,
                            FontWeight = FontWeights.Normal,
                            ToolTip = $"Product: {product.ProductName}\nSymbol: {product.ProductSymbolName}\nClick to view image and description."
                        });
                    }
                    // Empty area and type nodes are left out, so a type whose areas were all
                    // filtered away does not appear.
                    if (areaNode.Items.Count > 0) typeNode.Items.Add(areaNode);
                }
                if (typeNode.Items.Count > 0) tobTree.Items.Add(typeNode);
            }

            // Reapplies any search text already typed, because the rebuild recreated every node as
            // visible.
            FilterProductTree();
        }

        private void ProductSearch_TextChanged(object sender, TextChangedEventArgs e) => FilterProductTree();

        private void FilterProductTree()
        {
            if (tobTree == null) return;
            // With an empty term `IndexOf` returns 0, so every item is shown; "box" matches
            // "Tap-off Box 250A" in any case.
            var term = productSearchBox?.Text?.Trim() ?? string.Empty;
            foreach (TreeViewItem typeNode in tobTree.Items.OfType<TreeViewItem>())
            {
                // Skips childless nodes such as the disabled placeholder, which would otherwise be
                // collapsed.
                if (typeNode.Items.Count == 0) continue;
                foreach (TreeViewItem areaNode in typeNode.Items.OfType<TreeViewItem>())
                {
                    foreach (TreeViewItem item in areaNode.Items.OfType<TreeViewItem>())
                        item.Visibility = (item.Header?.ToString() ?? "")
                            .IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                            ? Visibility.Visible : Visibility.Collapsed;
                    areaNode.Visibility = areaNode.Items.OfType<TreeViewItem>()
                        .Any(i => i.Visibility == Visibility.Visible)
                        ? Visibility.Visible : Visibility.Collapsed;
                    // Expands only on a non-empty term; clearing the search leaves nodes expanded.
                    if (term.Length > 0) areaNode.IsExpanded = true;
                }
                typeNode.Visibility = typeNode.Items.OfType<TreeViewItem>()
                    .Any(i => i.Visibility == Visibility.Visible)
                    ? Visibility.Visible : Visibility.Collapsed;
                if (term.Length > 0) typeNode.IsExpanded = true;
            }
        }

        private void DetailTab_Checked(object sender, RoutedEventArgs e)
        {
            if (productInfoPanel == null || slotsTabPanel == null) return;
            // The slots panel is shown only when its tab is both checked and enabled; otherwise
            // product info is shown.
            var slots = feederSlotsTab.IsChecked == true && feederSlotsTab.IsEnabled;
            productInfoPanel.Visibility = slots ? Visibility.Collapsed : Visibility.Visible;
            slotsTabPanel.Visibility = slots ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TobTree_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            _selectedCatalogProduct =
                (e.NewValue as TreeViewItem)?.Tag as BusbarPluginProduct;
            // Cleared before rendering and refreshing the buttons, so they see no bound family
            // type until one is applied again.
            _selectedProduct = null;
            RenderSelectedProduct();
            UpdateCreateButton();
            UpdateFixButton();
            ResetFamilyTypePicker();

            var product = _selectedCatalogProduct;
            if (product == null) return;

            // A cached list is shown synchronously with an empty status, and the queued load is
            // skipped.
            if (_familyTypes.TryGetValue(product.Id, out var cached))
            {
                ShowFamilyTypes(product, cached, string.Empty);
                return;
            }

            EnqueueRevitOperation(app => LoadFamilyTypes(app, product));
        }

        private void ResetFamilyTypePicker()
        {
            if (familyTypeCombo == null) return;

            _updatingFamilyTypes = true;
            familyTypeCombo.ItemsSource = null;
            familyTypeCombo.IsEnabled = false;
            // The status text depends on whether a product is selected, so a header selection
            // shows a hint instead of "Loading".
            familyTypeStatus.Text = _selectedCatalogProduct == null
                ? "Select a product to view its family types."
                : "Loading family types...";
            _updatingFamilyTypes = false;
        }

        private void ShowFamilyTypes(BusbarPluginProduct product,
            List<string> names, string status)
        {
            // Drops a stale result when the window is no longer `Live` or the user has since
            // selected a different product.
            if (!ReferenceEquals(Live, this) ||
                _selectedCatalogProduct?.Id != product.Id) return;

            _updatingFamilyTypes = true;
            familyTypeCombo.ItemsSource = names;
            familyTypeCombo.IsEnabled = names.Count > 0;
            // Preselects the product's own symbol name when listed, else the only entry, else
            // nothing: with ["A","B"] and symbol "B", "B" is chosen; with ["C"] and symbol "X",
            // "C" is chosen.
            familyTypeCombo.SelectedItem = names.FirstOrDefault(n =>
                n == product.ProductSymbolName) ?? (names.Count == 1 ? names[0] : null);
            // The "Select a family type." prompt appears only when the caller gave no status,
            // nothing is selected and names exist.
            familyTypeStatus.Text = string.IsNullOrEmpty(status) &&
                familyTypeCombo.SelectedItem == null && names.Count > 0
                    ? "Select a family type." : status;
            _updatingFamilyTypes = false;

            // Called directly because the selection change above was muted by
            // `_updatingFamilyTypes`.
            ApplySelectedFamilyType();
        }

        private void FamilyTypeCombo_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (_updatingFamilyTypes) return;
            ApplySelectedFamilyType();
        }

        private void ApplySelectedFamilyType()
        {
            var symbolName = familyTypeCombo.SelectedItem as string;
            _selectedProduct = string.IsNullOrWhiteSpace(symbolName)
                ? null : _selectedCatalogProduct?.WithSymbolName(symbolName);

            // Clears only the prompt text, so any other status message stays visible.
            if (_selectedProduct != null &&
                familyTypeStatus.Text == "Select a family type.")
                familyTypeStatus.Text = string.Empty;

            // Runs even when `_selectedProduct` is null, before the label and buttons are
            // refreshed.
            EnsureTobDimensionsLoaded(_selectedProduct);
            UpdateDimsLabel();
            UpdateCreateButton();
            UpdateFixButton();
        }
    }
}
