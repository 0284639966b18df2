/*
 * Runs a modeless WPF window for placing tap-off boxes, either by hand or by binding box family
 * types to the slots of a picked plug-in feeder. The left tree lists the catalog products of the
 * active product group. Choosing a product loads its family type names and its dimensions through
 * a queue of Revit operations that a shared external event runs one at a time, and each result
 * comes back to the window through Dispatcher.Invoke. In feeder mode the picked element's Box
 * parameters become slots and its window gap parameters become DistanceParam entries; both are
 * drawn on two proportional canvases, where gaps can be dragged or typed. Pending slot bindings
 * and edited gaps stay in memory until CREATE, which writes them in one transaction and rolls it
 * back if any write fails. The static Live reference marks the open window, and callbacks check it
 * to drop work meant for a closed form.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class TapOfBoxForm : Window
    {
        /// <summary>
        /// Kept from construction only. Queued Revit work gets its UIApplication from the
        /// external-event callback instead.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        /// <summary>
        /// The project that was active when the form opened. StartNextRevitOperation compares the
        /// active document with it before every queued operation and closes the form when they
        /// differ. A null value here means every queued operation closes the form.
        /// </summary>
        private readonly Document _document;

        /// <summary>
        /// The product group that scopes the tree and the family file lookups. It is null when
        /// neither the context nor the data store yields a group, and the tree then stays empty.
        /// </summary>
        private BusbarMainProductGroup _activeGroup;
        /// <summary>
        /// The tree product combined with the chosen family type through WithSymbolName. It stays
        /// null until a type is selected, so CREATE in manual mode and FIX TO FEEDER SLOT stay
        /// disabled until then.
        /// </summary>
        private BusbarPluginProduct _selectedProduct;
        /// <summary>
        /// The product behind the selected tree leaf, without a family type. It is null when a type
        /// or area node is selected.
        /// </summary>
        private BusbarPluginProduct _selectedCatalogProduct;
        /// <summary>
        /// Type names per product Id. Entries are added only when the family file itself was read,
        /// so a product whose list came only from the project is read again the next time it is
        /// selected.
        /// </summary>
        private readonly Dictionary<int, List<string>> _familyTypes =
            new Dictionary<int, List<string>>();
        /// <summary>
        /// Set while the combo's source or selection is changed in code.
        /// FamilyTypeCombo_SelectionChanged then skips its work, and ShowFamilyTypes calls
        /// ApplySelectedFamilyType once itself after the change.
        /// </summary>
        private bool _updatingFamilyTypes;
        /// <summary>
        /// The feeder element whose slots are shown. It is reset to null on every rejection path in
        /// ApplyPickedFeeder.
        /// </summary>
        private Element _selectedFeeder;
        /// <summary>
        /// The feeder's slots in assignment order: front windows first, then Back windows.
        /// ResolveFeederGeometry and ApplyDistanceParamsToSlots give positions by index into this
        /// list.
        /// </summary>
        private List<BoxSlot> _boxSlots = new List<BoxSlot>();
        /// <summary>
        /// Maps a slot parameter name to the product type to mount there on CREATE. Names are
        /// compared ignoring case, and fixing a slot again replaces its entry.
        /// </summary>
        private readonly Dictionary<string, BusbarPluginProduct> _pendingBindings =
            new Dictionary<string, BusbarPluginProduct>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The slot selected with a click. FIX TO FEEDER SLOT binds to it and then clears it.
        /// </summary>
        private BoxSlot _activeSlot;
        /// <summary>
        /// Front-row gaps in letter order, then Back-row gaps in letter order.
        /// ApplyDistanceParamsToSlots relies on this order matching the order of _boxSlots.
        /// </summary>
        private List<DistanceParam> _distanceParams = new List<DistanceParam>();
        /// <summary>
        /// Feeder length in feet, read from A or AX. Zero means unknown, and then proportional
        /// layout, dragging and gap validation are all skipped.
        /// </summary>
        private double _feederTotalLengthFt = 0;
        /// <summary>
        /// True only for One Way or Notr feeders whose name signals a single side. Every slot and
        /// gap then goes to one row.
        /// </summary>
        private bool _feederHasSideOverride;
        /// <summary>
        /// When the side override is active, true puts every slot in the top row and false puts
        /// every slot in the bottom row.
        /// </summary>
        private bool _feederRightSideOverride;
        /// <summary>
        /// True when the feeder has Back windows but publishes neither PA Back nor PB Back. The
        /// front row is then measured from the far end and drawn mirrored.
        /// </summary>
        private bool _isSymmetricFeeder;
        /// <summary>
        /// Slot-drag state, set on mouse down and cleared on mouse up. Move handlers do nothing
        /// while _draggingSlot or _draggingGap is null.
        /// </summary>
        private BoxSlot _draggingSlot;
        private DistanceParam _draggingGap;
        /// <summary>
        /// Cursor X on the canvas when the drag began. A move measures from here, not from the
        /// previous move, so rounding does not pile up.
        /// </summary>
        private double _dragMouseStartX;
        /// <summary>
        /// The gap value at drag start. Each move sets the gap to this value plus the whole cursor
        /// offset.
        /// </summary>
        private double _dragOriginalGapFt;
        /// <summary>
        /// The canvas that owns the drag, used for cursor coordinates and its width.
        /// LayoutOtherCanvas finds the other row by comparing canvases with this one.
        /// </summary>
        private Canvas _dragCanvas;
        /// <summary>
        /// Index into _currentPictures. ShowPicture clamps it into range.
        /// </summary>
        private int _picIndex = 0;
        private List<BusbarPluginProductPicture> _currentPictures = new List<BusbarPluginProductPicture>();
        /// <summary>
        /// A token for image loads. Each ShowPicture call and the form's Closed handler increase
        /// it, and an async download applies its bitmap only if the token has not changed since it
        /// started.
        /// </summary>
        private int _imageRequest = 0;
        /// <summary>
        /// True while an operation is queued for, or running in, the external event. CREATE, FIX
        /// and Pick Feeder are disabled meanwhile.
        /// </summary>
        private bool _revitOperationInProgress = false;
        /// <summary>
        /// Dimensions per product type key. An entry with IsLoaded false marks a load in progress,
        /// so a type is queued at most once.
        /// </summary>
        private readonly Dictionary<Tuple<int, string>, TobDimensions> _tobDimsCache =
            new Dictionary<Tuple<int, string>, TobDimensions>();

        /// <summary>
        /// A TOB type has its own family type and physical dimensions, so cache, pending and
        /// selected lookups are keyed by product Id + ProductSymbolName (the family type).
        /// </summary>
        private static Tuple<int, string> ProductTypeKey(BusbarPluginProduct product)
            => product == null
                ? null
                : Tuple.Create(product.Id, product.ProductSymbolName ?? string.Empty);
        /// <summary>
        /// FIFO of pending Revit work. Only the head is handed to the external event, and the next
        /// one starts after it finishes.
        /// </summary>
        private readonly Queue<Action<Autodesk.Revit.UI.UIApplication>> _revitOperations =
            new Queue<Action<Autodesk.Revit.UI.UIApplication>>();

        /// <summary>
        /// The instance currently open. Callbacks that arrive after the form closed, or after a
        /// newer form replaced it, see a different value and return.
        /// </summary>
        public static TapOfBoxForm Live { get; private set; }

        public TapOfBoxForm(Autodesk.Revit.UI.UIApplication uiApp)
        {
            // A null application fails at once. A missing active document does not, and leaves
            // _document null.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _document = uiApp.ActiveUIDocument?.Document;
            // Element names such as productImageViewport exist only after InitializeComponent, so
            // the zoom helper is built after it. No reference to the helper is kept here.
            InitializeComponent();
            new Helpers.InlineImageZoom(productImageViewport, productImage,
                productZoomInBtn, productZoomOutBtn, productFitBtn);
            // A second form opened later takes over Live, so the earlier form's late callbacks
            // stop.
            Live = this;
            Loaded += OnLoaded;
            // Closing invalidates pending downloads through the token, drops queued Revit work,
            // and clears Live only if no newer form has taken it.
            Closed += (s, _) =>
            {
                _imageRequest++;
                _revitOperations.Clear();
                if (ReferenceEquals(Live, this)) Live = null;
            };
        }

        /// <summary>
        /// Runs once the XAML is loaded, so the named controls exist.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            productInfoTab.IsChecked = true;
            // The group must be resolved before BuildProductTree, which filters bindings by
            // _activeGroup.Id.
            ResolveActiveGroup();
            BuildProductTree();
            // Checking the radio raises ManualRadio_Checked, which resets the feeder state and
            // builds the tree again without the feeder filter.
            manualRadio.IsChecked = true;
            UpdateCreateButton();
        }

        private void ResolveActiveGroup()
        {
            // Falls back to the active group (Status "1") with the lowest SortIndex when the
            // context has no group.
            _activeGroup = ActiveProductGroupContext.ActiveGroup
                           ?? PluginDataStore.MainProductGroups?
                               .Where(g => g.Status == "1")
                               .OrderBy(g => g.SortIndex)
                               .FirstOrDefault();
            activeGroupLabel.Text = "Product Group: " +
                (_activeGroup?.ProductGroupName ?? "(no active group)");
        }

        // ============================================================
        // LEFT — PRODUCT TREE
        // ============================================================

        private void BuildProductTree()
        {
            // During XAML initialisation the radio handlers can call this before the tree exists.
            if (tobTree == null) return;
            tobTree.Items.Clear();
            if (modeFilterLabel != null) modeFilterLabel.Text = string.Empty;
            // With no group the tree stays empty, with no placeholder node.
            if (_activeGroup == null) return;

            // Feeder slots accept only Plug-in boxes, so the tree is narrowed in that mode.
            bool feederMode = feederRadio?.IsChecked == true;
            if (feederMode && modeFilterLabel != null)
                modeFilterLabel.Text = "(Plug-in only — feeder slots reject Bolt-on)";

            // A binding row counts only when it is active, belongs to this group, and names a
            // type, a using area and a product.
            var bindings = (PluginDataStore.TapofboxProductsProperties ?? new List<BusbarPluginTapofboxProductsProperty>())
                .Where(p => p.Status
                         && p.MainProductGroupId == _activeGroup.Id
                         && p.TypeId != null && p.UsingAreaId != null && p.ProductId != null)
                .ToList();

            // This placeholder has no children, so FilterProductTree skips it and it stays visible
            // while searching.
            if (bindings.Count == 0)
            {
                tobTree.Items.Add(new TreeViewItem
                {
                    Header = "No TOB products defined for this group",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8a, 0x8d, 0x8f)),
                    IsEnabled = false,
                    FontStyle = FontStyles.Italic
                });
                return;
            }

            // Active type rows need distinct Ids, because ToDictionary throws on a repeated key;
            // the same holds for using areas below.
            var typesById = (PluginDataStore.TapofboxProductsTypes ?? new List<BusbarPluginTapofboxProductsType>())
                .Where(t => t.Status)
                .ToDictionary(t => t.Id);
            var areasById = (PluginDataStore.TapofboxProductsUsingAreas ?? new List<BusbarPluginTapofboxProductsUsingArea>())
                .Where(a => a.Status)
                .ToDictionary(a => a.Id);
            // Products are grouped by Id first, so a repeated Id keeps the first active row
            // instead of throwing.
            var productsById = (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .Where(p => p.Status == 1)
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // Drop bindings whose products no longer exist or got inactivated,
            // and in feeder mode drop Bolt-on type bindings (they can only go into busbar slots).
            var filtered = bindings
                .Where(p => typesById.ContainsKey(p.TypeId.Value)
                         && areasById.ContainsKey(p.UsingAreaId.Value)
                         && productsById.ContainsKey(p.ProductId.Value))
                .Where(p => !feederMode
                         || System.Text.RegularExpressions.Regex
                                .Replace(typesById[p.TypeId.Value].Name ?? string.Empty, @"[\s_-]", "")
                                .IndexOf("Plugin", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // Builds a Type → Using Area → Product tree, each level sorted by name ignoring case.
            foreach (var typeGroup in filtered
                .GroupBy(p => p.TypeId.Value)
                .OrderBy(g => typesById[g.Key].Name, StringComparer.OrdinalIgnoreCase))
            {
                var typeNode = new TreeViewItem
                {
                    Header = typesById[typeGroup.Key].Name,
                    FontWeight = FontWeights.SemiBold
                };
                foreach (var areaGroup in typeGroup
                    .GroupBy(p => p.UsingAreaId.Value)
                    .OrderBy(g => areasById[g.Key].Name, StringComparer.OrdinalIgnoreCase))
                {
                    var areaNode = new TreeViewItem
                    {
                        Header = areasById[areaGroup.Key].Name,
                        FontWeight = FontWeights.Normal
                    };
                    // Several binding rows can name the same product within one area, so products
                    // are de-duplicated by Id here.
                    var products = areaGroup
                        .Select(p => productsById[p.ProductId.Value])
                        .GroupBy(p => p.Id)
                        .Select(g => g.First())
                        .OrderBy(p => p.ProductName, StringComparer.OrdinalIgnoreCase);
                    foreach (var p in products)
                    {
                        // The Tag carries the product that TobTree_SelectedItemChanged reads back.
                        var prod = new TreeViewItem
                        {
                            Header = p.ProductName,
                            Tag = p,
                            FontWeight = FontWeights.Normal,
                            ToolTip = $"Product: {p.ProductName}\nSymbol: {p.ProductSymbolName}\nClick to view image and description."
                        };
                        areaNode.Items.Add(prod);
                    }
                    if (areaNode.Items.Count > 0) typeNode.Items.Add(areaNode);
                }
                if (typeNode.Items.Count > 0) tobTree.Items.Add(typeNode);
            }

            // Reapplies the current search text to the rebuilt nodes.
            FilterProductTree();
        }

        private void ProductSearch_TextChanged(object sender, TextChangedEventArgs e)
            => FilterProductTree();

        /// <summary>
        /// Three-level tree filter: a leaf is shown only when its product name contains the
        /// search term, then an area or type node is kept only if it still has a visible
        /// descendant. An empty term restores every node.
        /// </summary>
        private void FilterProductTree()
        {
            if (tobTree == null) return;
            // Empty text matches every leaf, because IndexOf with an empty string returns 0.
            string term = productSearchBox?.Text?.Trim() ?? string.Empty;
            foreach (TreeViewItem typeNode in tobTree.Items.OfType<TreeViewItem>())
            {
                // Type nodes without children, such as the placeholder, keep their visibility
                // unchanged.
                if (typeNode.Items.Count == 0) continue;
                foreach (TreeViewItem areaNode in typeNode.Items.OfType<TreeViewItem>())
                {
                    // Leaves match when their header contains the term, ignoring case.
                    foreach (TreeViewItem prodNode in areaNode.Items.OfType<TreeViewItem>())
                        prodNode.Visibility = (prodNode.Header?.ToString() ?? "")
                            .IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                    // An area stays visible only while at least one of its leaves is visible.
                    areaNode.Visibility = areaNode.Items.OfType<TreeViewItem>()
                        .Any(i => i.Visibility == Visibility.Visible)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    // Nodes are expanded only while a term is typed; clearing the term does not
                    // collapse them again.
                    if (term.Length > 0) areaNode.IsExpanded = true;
                }
                typeNode.Visibility = typeNode.Items.OfType<TreeViewItem>()
                    .Any(i => i.Visibility == Visibility.Visible)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                if (term.Length > 0) typeNode.IsExpanded = true;
            }
        }

        private void DetailTab_Checked(object sender, RoutedEventArgs e)
        {
            if (productInfoPanel == null || slotsTabPanel == null) return;
            // The slots panel shows only when its tab is both checked and enabled.
            // UpdateCreateButton disables the tab when no feeder with slots is present.
            bool showSlots = feederSlotsTab.IsChecked == true && feederSlotsTab.IsEnabled;
            productInfoPanel.Visibility = showSlots ? Visibility.Collapsed : Visibility.Visible;
            slotsTabPanel.Visibility = showSlots ? Visibility.Visible : Visibility.Collapsed;
        }

        // ============================================================
        // RIGHT — PRODUCT IMAGE AND DESCRIPTION
        // ============================================================

        private void TobTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Type and area nodes carry no Tag, so selecting one clears the catalog product.
            _selectedCatalogProduct = (e.NewValue as TreeViewItem)?.Tag as BusbarPluginProduct;

            // The previous type choice is dropped, so CREATE and FIX stay off until a type of the
            // new product is chosen.
            _selectedProduct = null;
            RenderSelectedProduct();
            UpdateCreateButton();
            UpdateFixButton();

            // Shows "Loading family types..." while a product is selected, before the names
            // arrive.
            ResetFamilyTypePicker();
            var product = _selectedCatalogProduct;
            if (product == null) return;

            // A cached list is shown at once. Otherwise LoadFamilyTypes is queued to run in the
            // Revit API context.
            if (_familyTypes.TryGetValue(product.Id, out var cachedTypes))
            {
                ShowFamilyTypes(product, cachedTypes, string.Empty);
                return;
            }

            // Family files cannot be opened from this UI thread (it would block the window).
            EnqueueRevitOperation(app => LoadFamilyTypes(app, product));
        }

        /// <summary>
        /// Clears and disables the type combo under the update guard, so the clearing does not run
        /// ApplySelectedFamilyType.
        /// </summary>
        private void ResetFamilyTypePicker()
        {
            if (familyTypeCombo == null) return;
            _updatingFamilyTypes = true;
            familyTypeCombo.ItemsSource = null;
            familyTypeCombo.IsEnabled = false;
            // The status wording depends on whether a catalog product is selected.
            familyTypeStatus.Text = _selectedCatalogProduct == null
                ? "Select a product to view its family types."
                : "Loading family types...";
            _updatingFamilyTypes = false;
        }

        private void ShowFamilyTypes(BusbarPluginProduct product, List<string> names, string status)
        {
            // Ignore stale loads from a product selected before the requested one returned.
            if (!ReferenceEquals(Live, this)
                || _selectedCatalogProduct?.Id != product.Id)
                return;

            // Reached only when this form is still Live and the selected product still has the
            // requested Id; lists that come back late for an earlier selection are dropped before
            // this point.
            _updatingFamilyTypes = true;
            familyTypeCombo.ItemsSource = names;
            familyTypeCombo.IsEnabled = names.Count > 0;
            // Chooses the type that matches the product's symbol name, or else the only entry, or
            // else nothing. For example, ["T1","T2"] with symbol "T2" selects "T2"; ["T1"] with
            // symbol "X" selects "T1"; ["T1","T2"] with symbol "X" selects nothing.
            familyTypeCombo.SelectedItem = names.FirstOrDefault(n =>
                    n == product.ProductSymbolName)
                ?? (names.Count == 1 ? names[0] : null);
            // When the caller gives no status, types exist and none is selected, the prompt is
            // shown; otherwise the caller's status is shown.
            familyTypeStatus.Text = string.IsNullOrEmpty(status)
                                    && familyTypeCombo.SelectedItem == null
                                    && names.Count > 0
                ? "Select a family type."
                : status;
            _updatingFamilyTypes = false;
            // The selection above was made under the guard, so the product and dimension updates
            // run once here.
            ApplySelectedFamilyType();
        }

        private void FamilyTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only changes made by the user reach ApplySelectedFamilyType here.
            if (!_updatingFamilyTypes) ApplySelectedFamilyType();
        }

        private void ApplySelectedFamilyType()
        {
            string selected = familyTypeCombo.SelectedItem as string;
            // A blank or missing selection clears the selected product; otherwise the catalog
            // product is paired with the chosen type name.
            _selectedProduct = string.IsNullOrWhiteSpace(selected) ? null
                : _selectedCatalogProduct?.WithSymbolName(selected);

            // Only the "choose a type" prompt is cleared; other status text, such as a fallback
            // warning, stays.
            if (_selectedProduct != null && familyTypeStatus.Text == "Select a family type.")
                familyTypeStatus.Text = string.Empty;
            // Starts the dimension load for this type if it is not cached, then shows the loading
            // or loaded label.
            EnsureTobDimensionsLoaded(_selectedProduct);
            UpdateDimsLabel();
            UpdateCreateButton();
            UpdateFixButton();
        }

        /// <summary>
        /// Reads family types from the Product Group family file without leaving a document open,
        /// then merges families already loaded in the active Revit document.
        /// </summary>
        private void LoadFamilyTypes(Autodesk.Revit.UI.UIApplication app,
            BusbarPluginProduct product)
        {
            // Ordinal set: names coming from the file and from the project merge without
            // duplicates, and names differing only in case stay separate.
            var names = new HashSet<string>(StringComparer.Ordinal);
            bool fileRead = false;
            Document familyDocument = null;
            try
            {
                // Resolves the .rfa path for the product within the group. EnsureOnDisk is then
                // asked to make it available; its error text is not used, and the file check below
                // decides.
                string filePath = Helpers.FamilyFileResolver.ResolveFamilyRfaPath(
                    product, _activeGroup?.ProductGroupName);
                Helpers.FamilyFileResolver.EnsureOnDisk(
                    product, filePath, out string downloadError, false);

                if (!string.IsNullOrWhiteSpace(filePath) && System.IO.File.Exists(filePath))
                {
                    // Opening a document is a Revit API call, which is why this method runs as a
                    // queued operation rather than in the selection handler.
                    familyDocument = app.Application.OpenDocumentFile(filePath);
                    // Only a family document has a FamilyManager with types. Any other document
                    // yields no names and leaves fileRead false.
                    if (familyDocument.IsFamilyDocument)
                    {
                        foreach (FamilyType type in familyDocument.FamilyManager.Types)
                            if (!string.IsNullOrWhiteSpace(type.Name)) names.Add(type.Name);
                        fileRead = true;
                    }
                }
            }
            catch { }
            finally
            {
                // Runs after success or failure alike, closing without saving so no family
                // document stays open; a failed close is ignored.
                try { familyDocument?.Close(false); } catch { }
            }

            // Types already loaded in the project are added even when the file could not be read,
            // so the user still has a list to choose from.
            var projectDocument = app.ActiveUIDocument?.Document;
            if (projectDocument != null)
            {
                // Project symbols match by exact family name against the name resolved for the
                // product.
                string familyName = Helpers.FamilyFileResolver.ResolveFamilyName(product);
                foreach (FamilySymbol symbol in new FilteredElementCollector(projectDocument)
                    .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
                    if (symbol.FamilyName == familyName) names.Add(symbol.Name);
            }

            // Sorted ignoring case for display; the set above still keeps names that differ only
            // in case.
            var sorted = names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            // The combo and the cache belong to the window, so results are handed back to its
            // thread.
            Dispatcher.Invoke(() =>
            {
                // Lists built from the project alone are not cached, so a later selection tries
                // the file again.
                if (fileRead && sorted.Count > 0)
                    _familyTypes[product.Id] = sorted;
                // No names: error. Names from the project only: fallback warning. Names from the
                // file that include the product's symbol, or just one name: no status. Otherwise
                // the user is asked to choose a type.
                string status = sorted.Count == 0
                    ? "Family types could not be read. Check the family file and select the product again."
                    : !fileRead
                        ? "Family file unavailable. Showing types already loaded in this project."
                    : sorted.Contains(product.ProductSymbolName) || sorted.Count == 1
                        ? string.Empty
                        : "Select a family type.";
                ShowFamilyTypes(product, sorted, status);
            });
        }

        private void RenderSelectedProduct()
        {
            // Right after a tree change _selectedProduct is null, so the catalog product's name,
            // description and pictures are shown.
            var p = _selectedProduct ?? _selectedCatalogProduct;
            productNameLabel.Text = p?.ProductName ?? string.Empty;
            productDescriptionBlock.Text = p?.ProductDescription ?? string.Empty;
            UpdateDimsLabel();
            LoadPictures(p);
            if (p == null)
                productImagePlaceholder.Text = "Select a product to view details";
        }

        private void LoadPictures(BusbarPluginProduct product)
        {
            // Every product change starts again at the first picture.
            _picIndex = 0;
            // Only active pictures of this product are kept, main pictures first, then by
            // SortIndex.
            if (product != null)
                _currentPictures = (PluginDataStore.ProductPictures ?? new List<BusbarPluginProductPicture>())
                    .Where(p => p != null && p.ProductId == product.Id && p.Status)
                    .OrderByDescending(p => p.IsMain)
                    .ThenBy(p => p.SortIndex)
                    .ToList();
            else
                _currentPictures = new List<BusbarPluginProductPicture>();

            // Fall back to the product's main image URL
            if (_currentPictures.Count == 0 &&
                !string.IsNullOrWhiteSpace(product?.ProductPictureUrl))
            {
                // Wraps the product's own picture URL as a single main picture when no picture
                // rows exist.
                _currentPictures = new List<BusbarPluginProductPicture>
                {
                    new BusbarPluginProductPicture
                    {
                        ProductId     = product.Id,
                        PictureUrl    = product.ProductPictureUrl,
                        SortIndex     = 0,
                        IsMain        = true,
                        Status        = true
                    }
                };
            }

            // Prev/next controls appear only when there is more than one picture.
            imageNavPanel.Visibility = _currentPictures.Count > 1
                ? Visibility.Visible : Visibility.Collapsed;
            ShowPicture(0);
        }

        private void ShowPicture(int index)
        {
            // Takes a new token, so any download still running for an earlier picture is ignored
            // when it finishes.
            int request = ++_imageRequest;
            productImage.Source = null;
            // Clamps into the list. With an empty list, Min(index, -1) gives -1 and Max(0, -1)
            // gives 0, so the index never goes negative.
            _picIndex = Math.Max(0, Math.Min(index, _currentPictures.Count - 1));
            imgCounter.Text = string.Empty;
            // Prev is enabled from the second picture on; Next is enabled up to the
            // second-to-last.
            imgPrevBtn.IsEnabled = _currentPictures.Count > 0 && _picIndex > 0;
            imgNextBtn.IsEnabled = _currentPictures.Count > 0 && _picIndex < _currentPictures.Count - 1;

            if (_currentPictures.Count == 0)
            {
                productImage.Source = null;
                productImage.Visibility = Visibility.Collapsed;
                productImagePlaceholder.Text = "No image available";
                productImagePlaceholder.Visibility = Visibility.Visible;
                return;
            }

            imgCounter.Text = $"{_picIndex + 1}/{_currentPictures.Count}";
            var pic = _currentPictures[_picIndex];

            // Embedded Base64 data is used before the URL. Bad data is caught here and shows an
            // error text instead of trying the URL.
            if (!string.IsNullOrWhiteSpace(pic.Base64))
            {
                try
                {
                    productImage.Source = BitmapFromBase64(pic.Base64);
                    productImage.Visibility = Visibility.Visible;
                    productImagePlaceholder.Visibility = Visibility.Collapsed;
                    return;
                }
                catch
                {
                    // No URL fallback follows a decode failure; the placeholder takes the image's
                    // place.
                    productImage.Visibility = Visibility.Collapsed;
                    productImagePlaceholder.Text = "Image could not be loaded";
                    productImagePlaceholder.Visibility = Visibility.Visible;
                    return;
                }
            }

            // Images from a URL load asynchronously while the placeholder shows "Loading...".
            if (!string.IsNullOrWhiteSpace(pic.PictureUrl))
            {
                productImage.Source = null;
                productImage.Visibility = Visibility.Collapsed;
                productImagePlaceholder.Text = "Loading...";
                productImagePlaceholder.Visibility = Visibility.Visible;
                // The task is not awaited; LoadImageFromUrlAsync catches its own failures and
                // reports them through the placeholder.
                _ = LoadImageFromUrlAsync(pic.PictureUrl, request);
                return;
            }
            productImage.Source = null;
            productImage.Visibility = Visibility.Collapsed;
            productImagePlaceholder.Text = "No image available";
            productImagePlaceholder.Visibility = Visibility.Visible;
        }

        private void ImgPrevBtn_Click(object sender, RoutedEventArgs e)
            => ShowPicture(_picIndex - 1);

        private void ImgNextBtn_Click(object sender, RoutedEventArgs e)
            => ShowPicture(_picIndex + 1);

        private async System.Threading.Tasks.Task LoadImageFromUrlAsync(string url, int request)
        {
            try
            {
                // ConfigureAwait(false) lets the decode below run off the UI thread, which is why
                // the bitmap is frozen and the result goes back through Dispatcher.Invoke.
                byte[] bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
                using (var stream = new System.IO.MemoryStream(bytes))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap stays valid
                    // after the using block disposes the stream.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = stream;
                    bmp.EndInit();
                    // A frozen bitmap can be used by the UI thread even though it was created on
                    // another thread.
                    bmp.Freeze();
                    Dispatcher.Invoke(() =>
                    {
                        // The image is applied only if no newer picture was requested and this
                        // form is still Live.
                        if (request != _imageRequest || !ReferenceEquals(Live, this))
                            return;
                        productImage.Source = bmp;
                        productImage.Visibility = Visibility.Visible;
                        productImagePlaceholder.Visibility = Visibility.Collapsed;
                    });
                }
            }
            catch
            {
                // Network or decode failures show the error text, under the same staleness check
                // as success.
                Dispatcher.Invoke(() =>
                {
                    if (request != _imageRequest || !ReferenceEquals(Live, this))
                        return;
                    productImage.Source = null;
                    productImage.Visibility = Visibility.Collapsed;
                    productImagePlaceholder.Text = "Image could not be loaded";
                    productImagePlaceholder.Visibility = Visibility.Visible;
                });
            }
        }

        private static BitmapImage BitmapFromBase64(string base64)
        {
            // Invalid Base64 throws here; ShowPicture catches it and shows "Image could not be
            // loaded".
            var bytes = Convert.FromBase64String(base64);
            using (var stream = new System.IO.MemoryStream(bytes))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }

        // ============================================================
        // REVIT OPERATIONS
        // ============================================================

        // One external event serves every Revit operation of this form. Short serialized
        // operations keep the modeless form responsive.
        private class TobDimensions
        {
            /// <summary>
            /// False on the placeholder entry written when a load is queued; UpdateDimsLabel then
            /// shows "Loading...".
            /// </summary>
            public bool IsLoaded;
            /// <summary>
            /// True when the load threw or found none of the three sizes; in that case all three
            /// values stay zero.
            /// </summary>
            public bool LoadFailed;
            public double WidthFt;
            public double HeightFt;
            public double DepthFt;
        }

        /// <summary>
        /// Queues at most one dimension load per product type key. Both the selected product and
        /// the products already mounted on slots go through here.
        /// </summary>
        private void EnsureTobDimensionsLoaded(BusbarPluginProduct product)
        {
            if (product == null) return;
            // A hit includes the in-progress placeholder, so a type whose load is still queued is
            // not queued again.
            if (_tobDimsCache.ContainsKey(ProductTypeKey(product))) { UpdateDimsLabel(); return; }
            // The placeholder is written before queuing, so a second call made before the load
            // finishes returns at the check above.
            _tobDimsCache[ProductTypeKey(product)] = new TobDimensions { IsLoaded = false };
            UpdateDimsLabel();

            // Any exception thrown by the load turns the placeholder into a failed entry, so the
            // label never stays on "Loading...".
            EnqueueRevitOperation(app =>
            {
                try { LoadTobDimensionsOnRevitThread(app, product); }
                catch { MarkDimsFailed(product); }
            });
        }

        /// <summary>
        /// Starts the queue only when idle. While an operation runs, its completion callback starts
        /// the next one.
        /// </summary>
        private void EnqueueRevitOperation(Action<Autodesk.Revit.UI.UIApplication> operation)
        {
            _revitOperations.Enqueue(operation);
            // Without this call, work added to an idle queue would never be handed to the external
            // event.
            if (!_revitOperationInProgress) StartNextRevitOperation();
        }

        /// <summary>
        /// Hands the next queued operation to the shared external event and refreshes the buttons
        /// that depend on the busy state.
        /// </summary>
        private void StartNextRevitOperation()
        {
            // Once the form is closed or replaced, the remaining work is dropped.
            if (!ReferenceEquals(Live, this))
            {
                _revitOperations.Clear();
                return;
            }
            // The busy flag is true whenever anything remains, including the item about to be
            // dequeued below.
            _revitOperationInProgress = _revitOperations.Count > 0;
            UpdateCreateButton();
            UpdateFixButton();
            // Pick Feeder is enabled only when idle and in feeder mode.
            if (pickFeederBtn != null)
                pickFeederBtn.IsEnabled = !_revitOperationInProgress && feederRadio?.IsChecked == true;
            if (!_revitOperationInProgress) return;
            // Exactly one operation leaves the queue per event raise.
            var operation = _revitOperations.Dequeue();
            // The wrapper is stored on the shared handler and runs when Revit processes the raised
            // event, possibly after the form has changed.
            TapOfBoxEventHandler.Instance.Operation = app =>
            {
                try
                {
                    // Checked again at run time, because the form can close between the raise and
                    // the handler running.
                    if (!ReferenceEquals(Live, this))
                        return;
                    // If the project was closed or another project became active, the form warns
                    // and closes instead of touching the wrong document.
                    if (_document == null || !_document.IsValidObject
                        || !object.Equals(app.ActiveUIDocument?.Document, _document))
                    {
                        VELVERENDialog.ShowWarning(
                            "The active project has changed. Reopen Place Tap-Off Box in the intended project.",
                            "Place Tap-Off Box");
                        Close();
                        return;
                    }
                    operation(app);
                }
                finally
                {
                    // Runs even when the operation throws. BeginInvoke queues the next start on
                    // the window thread after the handler has returned, so the chain keeps going.
                    Dispatcher.BeginInvoke((Action)StartNextRevitOperation);
                }
            };
            // The null-conditional means no raise happens when the event has not been created.
            TapOfBoxEventHandler.Event?.Raise();
        }

        /// <summary>
        /// Runs in the Revit API context. It loads the type into the project and reads its W/D/H,
        /// then stores the result in the cache on the UI thread.
        /// </summary>
        private void LoadTobDimensionsOnRevitThread(Autodesk.Revit.UI.UIApplication app,
            BusbarPluginProduct product)
        {
            // Without a document there is nothing to load into, so the type is marked failed.
            var doc = app?.ActiveUIDocument?.Document;
            if (doc == null) { MarkDimsFailed(product); return; }

            string groupName = _activeGroup?.ProductGroupName ?? string.Empty;
            // If no family name is resolved, the product name is used as the family name.
            string familyName = Helpers.FamilyFileResolver.ResolveFamilyName(product) ?? product.ProductName;
            string symbolName = product.ProductSymbolName;

            FamilySymbol symbol = null;
            try
            {
                // Loading and activating a symbol changes the project, so it needs a transaction.
                using (var t = new Transaction(doc, "VELVEREN - Preview TOB Family"))
                {
                    t.Start();
                    try
                    {
                        symbol = RevitHelper.LoadFamilySymbol(doc, familyName, symbolName, groupName);
                        // Inactive symbols are activated, as Revit requires before their
                        // geometry-dependent values are used.
                        if (symbol != null && !symbol.IsActive) symbol.Activate();
                        t.Commit();
                    }
                    catch
                    {
                        // Rolls back a started, not yet rolled-back transaction and rethrows; the
                        // outer catch then marks the type failed.
                        if (t.HasStarted() && t.GetStatus() != TransactionStatus.RolledBack) t.RollBack();
                        throw;
                    }
                }
            }
            catch
            {
                // Load failures are stored as a failed entry rather than surfacing as an error
                // dialog.
                MarkDimsFailed(product);
                return;
            }

            if (symbol == null) { MarkDimsFailed(product); return; }

            // The type parameters are tried first; a missing or non-double parameter reads as 0,
            // which counts as unknown.
            double w = ReadDoubleFromSymbol(symbol, "VELVEREN_TOB_Width");
            double d = ReadDoubleFromSymbol(symbol, "VELVEREN_TOB_Depth");
            double h = ReadDoubleFromSymbol(symbol, "VELVEREN_TOB_Height");

            // If any size is still unknown, the family document is opened and the matching family
            // type's values are read directly.
            if (w <= 0 || d <= 0 || h <= 0)
            {
                Document famDoc = null;
                try
                {
                    // EditFamily opens a separate family document, which the finally block below
                    // closes without saving.
                    famDoc = doc.EditFamily(symbol.Family);
                    if (famDoc != null)
                    {
                        var mgr = famDoc.FamilyManager;
                        // The family type is matched by the exact type name.
                        FamilyType matchType = mgr?.Types
                            .Cast<FamilyType>()
                            .FirstOrDefault(t1 => t1.Name == symbolName);
                        if (matchType != null)
                        {
                            foreach (FamilyParameter p in mgr.Parameters)
                            {
                                string pn = p?.Definition?.Name ?? string.Empty;
                                // Only length-like double parameters are considered, and zero or
                                // missing values are skipped.
                                if (p.StorageType != StorageType.Double) continue;
                                double? val = matchType.AsDouble(p);
                                // AsDouble yields null when the type has no value for this
                                // parameter.
                                if (val == null || val.Value <= 0) continue;
                                // Only sizes still unknown are filled, so a value read from the
                                // symbol is never overwritten.
                                if (pn == "VELVEREN_TOB_Width" && w <= 0) w = val.Value;
                                else if (pn == "VELVEREN_TOB_Depth" && d <= 0) d = val.Value;
                                else if (pn == "VELVEREN_TOB_Height" && h <= 0) h = val.Value;
                            }
                        }
                    }
                }
                catch { }
                finally { try { famDoc?.Close(false); } catch { } }
            }

            // A partial result counts as loaded. For example, width 1.5 ft with depth and height 0
            // gives LoadFailed false, and the label shows "457 × 0 × 0 mm".
            bool anyResolved = w > 0 || d > 0 || h > 0;

            Dispatcher.Invoke(() =>
            {
                // Replaces the placeholder; this runs on the UI thread, which owns the cache.
                _tobDimsCache[ProductTypeKey(product)] = new TobDimensions
                {
                    IsLoaded = true,
                    LoadFailed = !anyResolved,
                    WidthFt = w,
                    DepthFt = d,
                    HeightFt = h
                };

                // The label is refreshed only if this type is still the selected one.
                if (Equals(ProductTypeKey(_selectedProduct), ProductTypeKey(product)))
                    UpdateDimsLabel();

                // Slot widths on the canvases come from cached widths, so the slot view is redrawn
                // when this type is pending or mounted on any slot.
                bool pendingHasProduct = _pendingBindings.Values
                    .Any(p => Equals(ProductTypeKey(p), ProductTypeKey(product)));
                bool existingHasProduct = _boxSlots.Any(s =>
                    Equals(ProductTypeKey(s?.ExistingProduct), ProductTypeKey(product)));
                if ((pendingHasProduct || existingHasProduct) && _selectedFeeder != null)
                    RenderBoxSlotList();
            });
        }

        /// <summary>
        /// Called from the Revit API context, so the cache write goes through the dispatcher.
        /// </summary>
        private void MarkDimsFailed(BusbarPluginProduct product)
        {
            if (product == null) return;
            // A failed entry is also marked loaded, so UpdateDimsLabel shows "unavailable" rather
            // than "loading".
            Dispatcher.Invoke(() =>
            {
                _tobDimsCache[ProductTypeKey(product)] = new TobDimensions
                {
                    IsLoaded = true,
                    LoadFailed = true
                };
                if (Equals(ProductTypeKey(_selectedProduct), ProductTypeKey(product)))
                    UpdateDimsLabel();
            });
        }

        /// <summary>
        /// Returns the value in Revit's internal units, or 0 when the parameter is missing, is not
        /// a double, or throws.
        /// </summary>
        private static double ReadDoubleFromSymbol(FamilySymbol symbol, string paramName)
        {
            try
            {
                var p = symbol?.LookupParameter(paramName);
                // A zero return is read by callers as "unknown".
                if (p == null || p.StorageType != StorageType.Double) return 0;
                return p.AsDouble();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Describes the selected product type's dimension state: empty, loading, unavailable, or W
        /// × D × H in millimetres.
        /// </summary>
        private void UpdateDimsLabel()
        {
            if (productDimensionsLabel == null) return;
            if (_selectedProduct == null)
            {
                productDimensionsLabel.Text = string.Empty;
                return;
            }

            // Converts internal feet to whole millimetres at 304.8 mm per foot; for example 1.5 ft
            // gives "457".
            string Mm(double ft) =>
                (ft * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

            // With no entry, or only the placeholder, the label shows loading.
            if (!_tobDimsCache.TryGetValue(ProductTypeKey(_selectedProduct), out var dims)
                || !dims.IsLoaded)
            {
                productDimensionsLabel.Text = "Loading dimensions from family...";
                return;
            }

            // Failed entries show a fixed message instead of zeros.
            if (dims.LoadFailed)
            {
                productDimensionsLabel.Text = "Dimensions unavailable on this family.";
                return;
            }

            productDimensionsLabel.Text =
                $"W × D × H:  {Mm(dims.WidthFt)} × {Mm(dims.DepthFt)} × {Mm(dims.HeightFt)} mm";
        }

        // ============================================================
        // RADIOBUTTONS
        // ============================================================

        private void ManualRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Manual mode has no feeder, so the slots tab is disabled and the product tab is
            // shown.
            if (feederSlotsTab != null) feederSlotsTab.IsEnabled = false;
            if (productInfoTab != null) productInfoTab.IsChecked = true;
            // Manual mode drops the feeder, its slots, pending bindings, gap edits and the active
            // slot, along with the product selection.
            _distanceParams.Clear();
            _selectedProduct = null;
            _selectedCatalogProduct = null;
            ResetFamilyTypePicker();
            if (pickFeederBtn != null) pickFeederBtn.IsEnabled = false;
            if (feederSlotsCard != null) feederSlotsCard.Visibility = Visibility.Collapsed;
            if (fixToFeederBtn != null) fixToFeederBtn.Visibility = Visibility.Collapsed;
            if (feederInfoLabel != null) feederInfoLabel.Text = string.Empty;
            _selectedFeeder = null;
            _boxSlots.Clear();
            _pendingBindings.Clear();
            _activeSlot = null;
            // Rebuilding without the feeder filter brings Bolt-on types back into the tree.
            BuildProductTree();
            RenderSelectedProduct();
            UpdateFixButton();
            UpdateTreeEnabled();
            UpdateCreateButton();
        }

        /// <summary>
        /// Switches to feeder mode. The product selection is cleared, and the tree is rebuilt with
        /// Plug-in types only.
        /// </summary>
        private void FeederRadio_Checked(object sender, RoutedEventArgs e)
        {
            _selectedProduct = null;
            _selectedCatalogProduct = null;
            ResetFamilyTypePicker();
            RenderSelectedProduct();
            // Picking needs the external event, so the button waits for any running operation.
            if (pickFeederBtn != null) pickFeederBtn.IsEnabled = !_revitOperationInProgress;
            // The FIX button shows only in feeder mode; UpdateFixButton decides whether it is
            // enabled.
            if (fixToFeederBtn != null) fixToFeederBtn.Visibility = Visibility.Visible;
            // The tree is rebuilt so Bolt-on types disappear in feeder mode.
            BuildProductTree();
            UpdateFixButton();
            UpdateTreeEnabled();
            UpdateCreateButton();
        }

        /// <summary>
        /// The window hides so the user can pick in the model. Both the success and the failure
        /// path show it again.
        /// </summary>
        private void PickFeederBtn_Click(object sender, RoutedEventArgs e)
        {
            // Hide the palette so the user can see the model, hand control back to Revit.
            Hide();
            // PickObject is a Revit API call, so it runs as a queued operation.
            EnqueueRevitOperation(app =>
            {
                try
                {
                    var picked = PickFeederElement(app);
                    // The picked element is handled on the window thread. A cancelled pick returns
                    // null and leaves the previous feeder as it was.
                    Dispatcher.Invoke(() =>
                    {
                        if (picked != null) ApplyPickedFeeder(picked);
                        Show();
                        Activate();
                    });
                }
                catch
                {
                    // Any failure still brings the window back.
                    Dispatcher.Invoke(() => { Show(); Activate(); });
                }
            });
        }

        /// <summary>
        /// Returns the picked element, or null when the user presses Esc or the pick fails.
        /// </summary>
        private Element PickFeederElement(Autodesk.Revit.UI.UIApplication app)
        {
            try
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc.Document;
                // Any element can be picked here; ApplyPickedFeeder checks it afterwards.
                var refer = uiDoc.Selection.PickObject(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    "Pick a plug-in feeder element");
                // GetElement resolves the picked reference to its element.
                return doc.GetElement(refer);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            catch { return null; }
        }

        /// <summary>
        /// Strips a leading number followed by whitespace and collapses runs of whitespace. For
        /// example, "12  Two Way   Symmetric" becomes "Two Way Symmetric".
        /// </summary>
        private static string NormalizeFeederName(string name)
        {
            string s = name ?? string.Empty;
            // The number is removed only when whitespace follows it, so "3+3 Window" keeps its
            // digits.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"^\s*\d+\s+", "");
            // After collapsing, the result is trimmed so names compare regardless of padding.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            return s;
        }

        /// <summary>
        /// Accepts a family instance only when an active catalog product matches its family and has
        /// one of the listed windowed-feeder nicknames.
        /// </summary>
        private static bool IsWindowedFeeder(Element element)
        {
            if (!(element is FamilyInstance instance) || instance.Symbol == null) return false;
            // Names on both sides are normalised before comparing, so numbering prefixes and
            // spacing do not matter.
            string family = NormalizeFeederName(instance.Symbol.FamilyName);
            // A product matches by product name or by its resolved family name, ignoring case.
            var feeders = PluginDataStore.Products?
                .Where(p => p != null && p.Status == 1 &&
                    (string.Equals(NormalizeFeederName(p.ProductName), family, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(NormalizeFeederName(FamilyFileResolver.ResolveFamilyName(p)), family, StringComparison.OrdinalIgnoreCase)));
            string[] nicknames =
            {
                "Two Way Symmetric - 3+3 Window",
                "Two Way Symmetric - 2+2 Window",
                "Two Way Symmetric - 1+1 Window",
                "Two Way Asymmetric",
                "One Way Notr Right",
                "One Way Notr Left"
            };
            // False when no product matches or none of the matches has a listed nickname.
            return feeders != null && feeders.Any(p => nicknames.Contains(
                NormalizeFeederName(p.ProductNickname), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// After a feeder has been selected, enumerates its Left/Right box slot params and
        /// loads the box types currently mounted on each.
        /// </summary>
        private void ApplyPickedFeeder(Element el)
        {
            // A rejected pick only sets the message; the previously shown feeder and its slots
            // remain.
            if (el != null && !IsWindowedFeeder(el))
            {
                feederInfoLabel.Text = "Select a windowed plug-in feeder (symmetric, asymmetric or One Way Notr).";
                return;
            }

            // A new feeder discards all slot state, pending bindings and gap edits from the
            // earlier one.
            _selectedFeeder     = el;
            _boxSlots.Clear();
            _pendingBindings.Clear();
            _activeSlot         = null;
            _distanceParams.Clear();
            UpdateFixButton();
            // The side flags are cleared first and then set again by DetectFeederSideOverride.
            _feederHasSideOverride  = false;
            _feederRightSideOverride = false;

            // A null element clears the feeder display.
            if (el == null)
            {
                feederInfoLabel.Text = "No feeder selected.";
                feederSlotsCard.Visibility = Visibility.Collapsed;
                _selectedFeeder = null;
                UpdateCreateButton();
                return;
            }
            // The side must be known before ResolveFeederGeometry and the row layout run.
            DetectFeederSideOverride(el);

            // Rejects a feeder from another product group, but only when both group names are
            // known.
            string pickedGroup = ReadStringParam(el, "G_ProductGroup");
            string activeGroup = _activeGroup?.ProductGroupName ?? string.Empty;
            // If either name is empty, the check is skipped and the feeder is accepted.
            if (!string.IsNullOrWhiteSpace(activeGroup) && !string.IsNullOrWhiteSpace(pickedGroup)
                && !string.Equals(pickedGroup, activeGroup, StringComparison.OrdinalIgnoreCase))
            {
                feederInfoLabel.Text = $"Wrong product group — picked feeder is {pickedGroup}, active is {activeGroup}. Switch the ribbon to {pickedGroup} and re-pick, or pick a feeder from the {activeGroup} family.";
                feederSlotsCard.Visibility = Visibility.Collapsed;
                _selectedFeeder = null;
                UpdateCreateButton();
                return;
            }
            Document doc = el.Document;

            // Enumerate Left/Right box slot parameters. Each stores an ElementId pointing at
            // the box type currently mounted on that slot.
            foreach (Parameter p in el.Parameters)
            {
                // A slot is a writable ElementId parameter whose name contains "Box", ignoring
                // case.
                string name = p?.Definition?.Name ?? string.Empty;
                if (string.IsNullOrEmpty(name)) continue;
                // The name test is a substring test, so any parameter containing "Box" qualifies.
                if (name.IndexOf("Box", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (p.StorageType != StorageType.ElementId) continue;
                if (p.IsReadOnly) continue;

                // The Parameter object is kept so CREATE can write to it directly.
                var slot = new BoxSlot { ParameterName = name, Parameter = p };

                // Try to resolve the currently-loaded family symbol → match catalog product.
                try
                {
                    // An invalid id means the slot is empty; ExistingProduct then stays null.
                    ElementId id = p.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        if (doc.GetElement(id) is FamilySymbol sym)
                        {
                            string fam = sym.FamilyName;
                            // The mounted type's family is matched to the first active product
                            // whose name or resolved family name equals it.
                            var product = PluginDataStore.Products?
                                .FirstOrDefault(prod => prod != null && prod.Status == 1 &&
                                   (string.Equals(prod.ProductName, fam, StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(FamilyFileResolver.ResolveFamilyName(prod), fam, StringComparison.OrdinalIgnoreCase)));
                            // The mounted type's name is attached, so existing slots show and size
                            // by the exact type.
                            slot.ExistingProduct = product?.WithSymbolName(sym.Name);
                        }
                    }
                }
                catch { }

                // Failures while resolving a slot are ignored, and the slot is still added, as
                // empty. The sort that follows pads digit runs to six places, so "Left Box 2"
                // becomes "Left Box 000002" and sorts before "Left Box 10" ("Left Box 000010").
                _boxSlots.Add(slot);
            }

            // Stable natural ordering by parameter name (numbers compared by value).
            _boxSlots = _boxSlots
                .OrderBy(s => Regex.Replace(s.ParameterName, @"\d+",
                                 m => m.Value.PadLeft(6, '0')),
                         StringComparer.OrdinalIgnoreCase)
                .ToList();

            // No Box parameters usually means a busbar segment rather than a feeder was picked.
            if (_boxSlots.Count == 0)
            {
                feederInfoLabel.Text = "Selected VELVEREN product has no Box parameters — pick a plug-in feeder, not a busbar segment.";
                feederSlotsCard.Visibility = Visibility.Collapsed;
                _selectedFeeder = null;
                UpdateCreateButton();
                return;
            }

            // Geometry can trim the slots down to the active window count, down to none.
            ResolveFeederGeometry(el);
            // Zero slots after trimming means both window counts are zero.
            if (_boxSlots.Count == 0)
            {
                feederInfoLabel.Text = "This feeder has no active windows. Set its Number Of Window parameter before selecting it.";
                feederSlotsCard.Visibility = Visibility.Collapsed;
                _selectedFeeder = null;
                UpdateCreateButton();
                return;
            }

            feederInfoLabel.Text = string.Empty;
            RenderBoxSlotList();
            feederSlotsCard.Visibility = Visibility.Visible;

            // Checking the tab raises DetailTab_Checked, which swaps the slots panel in.
            feederSlotsTab.IsEnabled = true;
            feederSlotsTab.IsChecked = true;
            UpdateCreateButton();

            // Starts dimension loads for types already mounted, so their slots can be drawn at
            // true width.
            foreach (var slot in _boxSlots)
                if (slot.ExistingProduct != null)
                    EnsureTobDimensionsLoaded(slot.ExistingProduct);
        }

        /// <summary>
        /// Returns an empty string when the parameter is missing, is not a text parameter, has no
        /// value, or throws.
        /// </summary>
        private static string ReadStringParam(Element el, string name)
        {
            try
            {
                var p = el?.LookupParameter(name);
                if (p == null || p.StorageType != StorageType.String) return string.Empty;
                return p.AsString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Sets the side override for One Way or Notr feeders whose text names exactly one side.
        /// </summary>
        private void DetectFeederSideOverride(Element el)
        {
            _feederHasSideOverride = false;
            _feederRightSideOverride = false;
            if (el == null) return;
            // The direction signal joins the KX Direction(D) value, the family name and the
            // product name.
            string familyName = (el as FamilyInstance)?.Symbol?.FamilyName ?? string.Empty;
            string productName = ReadStringParam(el, "G_ProductName") ?? string.Empty;
            string signal = (ReadStringParam(el, "KX Direction(D)") + " " + familyName + " " + productName).Trim();
            // If all three are empty, the element name is tried instead.
            if (signal.Length == 0) signal = SafeElementName(el);
            // Two-way feeders, whose text contains neither phrase, keep the row split by IsBack.
            if (signal.IndexOf("One Way", StringComparison.OrdinalIgnoreCase) < 0
                && signal.IndexOf("Notr", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            // "Right Box" and "Left Box" are removed first, so slot-style wording does not count
            // as a direction.
            string directional = Regex.Replace(signal, @"(Right|Left)\s+Box", " ", RegexOptions.IgnoreCase);
            bool hasRight = directional.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasLeft = directional.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0;
            // For example, "One Way Notr Right" gives Right only, so every slot goes to the top
            // row. Text naming both sides, or neither, sets no override.
            if (hasRight && !hasLeft) { _feederHasSideOverride = true; _feederRightSideOverride = true; }
            else if (hasLeft && !hasRight) { _feederHasSideOverride = true; _feederRightSideOverride = false; }
        }

        // Two Way: Back slots belong to the top row. One Way Notr: the detected Right/Left
        // direction decides the row for every slot.
        private bool IsTopRow(BoxSlot slot)
            => _feederHasSideOverride ? _feederRightSideOverride : slot.IsBack;

        /// <summary>
        /// Gaps follow the same row rule as slots, so each gap label lands on the canvas of its
        /// slots.
        /// </summary>
        private bool IsTopRowGap(DistanceParam g)
            => _feederHasSideOverride ? _feederRightSideOverride : g.IsBack;

        /// <summary>
        /// Reads the feeder's total length, window counts and per-window P-increments and
        /// derives each slot's cumulative position from the left edge. Positions stay at zero
        /// when the relevant family parameters aren't present.
        /// </summary>
        private void ResolveFeederGeometry(Element el)
        {
            // Reset first, so an early return leaves no values from a previous feeder.
            _feederTotalLengthFt = 0;
            _isSymmetricFeeder   = false;
            _distanceParams.Clear();
            // Defaults first, so the no-geometry paths leave zeroed positions.
            foreach (var s in _boxSlots) { s.PositionFromLeftFt = 0; s.IsBack = false; }

            // The length comes from A, or from AX when A is missing or not positive.
            double total = ReadDoubleParam(el, "A");
            if (total <= 0) total = ReadDoubleParam(el, "AX");
            // The front count is Number Of Window and the Back count is Number Of Window (Back); a
            // missing or non-integer parameter reads as 0.
            int leftCount = ReadIntParam(el, "Number Of Window");
            int rightCount = ReadIntParam(el, "Number Of Window (Back)");
            // With an unknown length, positions stay zero and the slot list is not trimmed.
            if (total <= 0) return;

            // Fallback: when the window counts are not exposed as instance parameters, the
            // Left/Right Box parameters on this selected feeder give the window count.
            if (el.LookupParameter("Number Of Window") == null
                && el.LookupParameter("Number Of Window (Back)") == null)
            {
                // Only when neither count parameter exists are the counts taken from slot names
                // containing Left and Right.
                leftCount = _boxSlots.Count(s => (s.ParameterName ?? string.Empty)
                    .IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0);
                rightCount = _boxSlots.Count(s => (s.ParameterName ?? string.Empty)
                    .IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0);
                if (leftCount == 0 && rightCount == 0)
                {
                    // Names with no side split the slots in half, with the extra one in front; for
                    // example, 5 slots give 3 front and 2 Back.
                    leftCount = (_boxSlots.Count + 1) / 2;
                    rightCount = _boxSlots.Count - leftCount;
                }
            }

            // Trim slots beyond the active window count. Left/Right classification is
            // preferred over plain ordering.
            int expected = leftCount + rightCount;
            // Both counts being zero means no active windows; the caller then reports this.
            if (expected == 0)
            {
                _boxSlots.Clear();
                return;
            }
            else if (expected < _boxSlots.Count)
            {
                // With too many slots, the first leftCount "Left" slots and the first rightCount
                // "Right" slots are kept. For example, counts 2 and 1 keep Left 1, Left 2 and
                // Right 1. If names do not supply enough slots, the first `expected` slots are
                // kept instead.
                var left = _boxSlots.Where(s => (s.ParameterName ?? string.Empty)
                    .IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(leftCount).ToList();
                var right = _boxSlots.Where(s => (s.ParameterName ?? string.Empty)
                    .IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(rightCount).ToList();
                // When the counts exceed the slots, nothing is trimmed and the loops below stop at
                // the end of the list.
                _boxSlots = left.Count + right.Count >= expected
                    ? left.Concat(right).ToList()
                    : _boxSlots.Take(expected).ToList();
            }

            // Increments are read per window: front windows from the front set, Back windows from
            // the Back set.
            double[] topIncs = ReadIncrements(el, leftCount, isBack: false);
            double[] botIncs = ReadIncrements(el, rightCount, isBack: true);

            // Symmetric feeders publish no Back P set; the front row is then measured from the
            // far end, so its positions are `A - Pn`.
            _isSymmetricFeeder = rightCount > 0
                && el.LookupParameter("PA Back") == null
                && el.LookupParameter("PB Back") == null;
            // Front gaps are added before Back gaps; ApplyDistanceParamsToSlots depends on this
            // order.
            for (int i = 0; i < topIncs.Length; i++)
                _distanceParams.Add(BuildDistanceParam(el, i, topIncs[i], isBack: false));
            for (int i = 0; i < botIncs.Length; i++)
                _distanceParams.Add(BuildDistanceParam(el, i, botIncs[i], isBack: true));

            // Converts gaps into distances from the starting edge.
            double[] topPositions = AsCumulative(topIncs);
            double[] botPositions = AsCumulative(botIncs);
            // For example, A = 3000 mm with PA 500 and PB 800 gives cumulative 500 and 1300, which
            // become 2500 and 1700 measured from the left.
            if (_isSymmetricFeeder && total > 0)
                for (int i = 0; i < topPositions.Length; i++) topPositions[i] = total - topPositions[i];

            // Assign positions in slot order: front windows first, then the Back windows.
            int slotIndex = 0;
            // Front positions go to the first slots, so the front-then-Back order of _boxSlots has
            // to match.
            for (int i = 0; i < topPositions.Length && slotIndex < _boxSlots.Count; i++, slotIndex++)
            {
                _boxSlots[slotIndex].PositionFromLeftFt = topPositions[i];
                _boxSlots[slotIndex].IsBack = false;
            }
            // Back positions continue where the front assignment stopped.
            for (int i = 0; i < botPositions.Length && slotIndex < _boxSlots.Count; i++, slotIndex++)
            {
                _boxSlots[slotIndex].PositionFromLeftFt = botPositions[i];
                _boxSlots[slotIndex].IsBack = true;
            }
            // Remaining slots go to the Back row at position zero so they still render.
            while (slotIndex < _boxSlots.Count)
            {
                // Slots beyond both counts go to the Back row at zero, which makes their row fall
                // back to even spacing.
                _boxSlots[slotIndex].IsBack = true;
                _boxSlots[slotIndex].PositionFromLeftFt = 0;
                slotIndex++;
            }

            // The length is stored last, so the early returns leave it at zero.
            _feederTotalLengthFt = total;
        }

        /// <summary>
        /// Reads N increments from PA..P(letter) params, with `" Back"` suffix when on the
        /// back row, falling back to X1../L1.. names. Returns zeros when none are present.
        /// </summary>
        private double[] ReadIncrements(Element el, int count, bool isBack)
        {
            // A count of zero or less yields an empty array, so that row has no gaps.
            if (count <= 0) return Array.Empty<double>();
            // Names run PA, PB, PC and so on, with " Back" appended for the Back row; for example,
            // count 2 on the Back row reads "PA Back" and "PB Back".
            double[] prefixed = TryReadEach(el, count, i => "P" + (char)('A' + i) + (isBack ? " Back" : string.Empty));
            if (prefixed != null) return prefixed;
            string letterPrefix = isBack ? "L" : "X";
            // If no P name has a positive value, X1, X2, … (front) or L1, L2, … (Back) are tried;
            // if those also give nothing, all gaps are zero.
            return TryReadEach(el, count, i => letterPrefix + (i + 1)) ?? new double[count];
        }

        /// <summary>
        /// Reads one value per window using the given naming.
        /// </summary>
        private static double[] TryReadEach(Element el, int count, Func<int, string> nameFor)
        {
            double[] increments = new double[count];
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                double v = ReadDoubleParam(el, nameFor(i));
                if (v > 0) any = true;
                increments[i] = v;
            }
            // Null when no value is positive, so the caller can try the next naming; otherwise
            // zeros are kept as read.
            return any ? increments : null;
        }

        /// <summary>
        /// Running sum; for example [0.5, 0.8, 1.2] becomes [0.5, 1.3, 2.5].
        /// </summary>
        private static double[] AsCumulative(double[] increments)
        {
            double[] cum = new double[increments.Length];
            double run = 0;
            for (int i = 0; i < increments.Length; i++)
            {
                run += increments[i];
                cum[i] = run;
            }
            return cum;
        }

        /// <summary>
        /// Builds one gap entry and finds its Special Edition switch and custom value parameters on
        /// the feeder.
        /// </summary>
        private static DistanceParam BuildDistanceParam(Element el, int i,
            double defaultFt, bool isBack)
        {
            // The letter comes from the index: 0 is A, 1 is B, and so on.
            string letter = ((char)('A' + i)).ToString();
            string baseName = "P" + letter;
            string suffix = isBack ? " Back" : string.Empty;

            // Both capitalisations of the Special Edition switch and both positions of the side
            // suffix in the custom value name occur on feeder families.
            Parameter special = el.LookupParameter("Special Edition " + baseName + suffix)
                ?? el.LookupParameter("Special edition " + baseName + suffix);
            // The custom value is looked up as "PA custom Back" first, then as "PA Back custom".
            Parameter customValue = el.LookupParameter(baseName + " custom" + suffix)
                ?? el.LookupParameter(baseName + suffix + " custom");

            // Families without any Back custom parameter share the unqualified pair with the
            // back row.
            if (isBack && special == null && customValue == null
                && !el.Parameters.Cast<Parameter>().Any(p => (p.Definition?.Name ?? string.Empty)
                    .IndexOf("Back", StringComparison.OrdinalIgnoreCase) >= 0
                    && (p.Definition?.Name ?? string.Empty)
                        .IndexOf("custom", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                special = el.LookupParameter("Special Edition " + baseName)
                    ?? el.LookupParameter("Special edition " + baseName);
                customValue = el.LookupParameter(baseName + " custom");
            }

            // Current starts equal to the value read from the feeder; edits change only the
            // current value.
            return new DistanceParam
            {
                Letter              = letter,
                IsBack              = isBack,
                DefaultValueFt      = defaultFt,
                CurrentValueFt      = defaultFt,
                SpecialEditionParam = special,
                CustomValueParam    = customValue
            };
        }

        private double[] ComputeWindowPositions(Element el, int count, bool isBack)
        {
            if (count <= 0) return Array.Empty<double>();

            // 1) Per-window increments: PA, PB, PC…
            double[] prefixed = TryCumulative(el, count, i =>
                "P" + (char)('A' + i) + (isBack ? " Back" : string.Empty));
            if (prefixed != null) return prefixed;

            // 2) Per-window increments under X1.., X2.. or L1.., L2.. conventions.
            string letterPrefix = isBack ? "L" : "X";
            double[] letter = TryCumulative(el, count, i => letterPrefix + (i + 1));
            if (letter != null) return letter;

            // 3) Fallback: zero positions.
            double[] fallback = new double[count];
            for (int i = 0; i < count; i++) fallback[i] = 0;
            return fallback;
        }

        private static double[] TryCumulative(Element el, int count, Func<int, string> nameFor)
        {
            double[] cum = new double[count];
            double run = 0;
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                double v = ReadDoubleParam(el, nameFor(i));
                if (v > 0) any = true;
                run += v;
                cum[i] = run;
            }
            if (!any || cum[count - 1] <= 0) return null;
            return cum;
        }

        /// <summary>
        /// Returns a double parameter in internal units (feet for lengths), or 0 when it is
        /// missing, is not a double, or throws.
        /// </summary>
        private static double ReadDoubleParam(Element el, string name)
        {
            try
            {
                var p = el?.LookupParameter(name);
                if (p == null) return 0;
                if (p.StorageType != StorageType.Double) return 0;
                // Negative values are returned as read; callers treat values that are not positive
                // as unknown.
                double v = p.AsDouble();
                return v;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns an integer parameter, or 0 when it is missing, is not an integer, or throws.
        /// </summary>
        private static int ReadIntParam(Element el, string name)
        {
            try
            {
                var p = el?.LookupParameter(name);
                if (p == null) return 0;
                if (p.StorageType != StorageType.Integer) return 0;
                return p.AsInteger();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reading Name can throw on some elements, so a fixed placeholder is returned instead.
        /// </summary>
        private static string SafeElementName(Element el)
        {
            try { return el?.Name ?? "(unnamed)"; }
            catch { return "(unnamed)"; }
        }

        /// <summary>
        /// Renders the visual feeder layout: top slot row above, a bar representing the
        /// feeder body in the middle, bottom slot row below. Each slot is positioned
        /// proportionally by its cumulative distance from the left edge.
        /// </summary>
        private void RenderBoxSlotList()
        {
            // The whole layout is rebuilt on every call, so controls from earlier renders,
            // including open editors, are replaced.
            feederLayoutHost.Children.Clear();
            feederLayoutHost.RowDefinitions.Clear();
            feederLayoutHost.ColumnDefinitions.Clear();

            // With no slots, only the count label and the editor host are updated.
            if (_boxSlots.Count == 0)
            {
                UpdateSlotsCountLabel();
                RenderDistanceEditors();
                return;
            }
            // Gap edits are applied to slot positions before partitioning, so rows and positions
            // reflect them.
            ApplyDistanceParamsToSlots();

            // Row 0: top slot row (flexes to share vertical space 50/50 with bottom row)
            feederLayoutHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Row 1: feeder body bar (fixed)
            feederLayoutHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            // Row 2: bottom slot row
            feederLayoutHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Column 0: slots canvas (flexes)
            feederLayoutHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Column 1: side badge
            feederLayoutHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Rows follow IsTopRow: Back or right-side slots go on top and front slots go below.
            PartitionSlots(out var topSlots, out var botSlots);

            // Top slot row
            var topCanvas = BuildSlotCanvas(topSlots, isBottomRow: false);
            Grid.SetRow(topCanvas, 0);
            Grid.SetColumn(topCanvas, 0);
            feederLayoutHost.Children.Add(topCanvas);

            // The top row is labelled Right Side and the bottom row Left Side.
            var topBadge = BuildSideBadge("Right Side",
                tooltip: "Right side of the feeder — the top row of slots maps to this face of the busbar (Right Box_* parameters on the family).");
            Grid.SetRow(topBadge, 0);
            Grid.SetColumn(topBadge, 1);
            feederLayoutHost.Children.Add(topBadge);

            // Feeder body — spans the slots column only
            var feederBar = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(4, 0, 4, 0),
                Height = 22,
                CornerRadius = new CornerRadius(4),
                ToolTip = "Feeder body — visual reference for the busbar segment the box slots are mounted on. Clickable slots are the rectangles directly above and below."
            };
            // O/C bookends — the feeder's two legs.
            //   O  = input end   — printed at the left edge.
            //   C  = opposite end — printed at the right edge.
            string featureLabel = ReadStringParam(_selectedFeeder, "G_ProductName");
            // Placeholder product names fall back to the family name, then to the element name.
            if (string.IsNullOrWhiteSpace(featureLabel)
                || string.Equals(featureLabel, "Not Found.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(featureLabel, "Feeder. Not Found.",
                                 StringComparison.OrdinalIgnoreCase))
                featureLabel = (_selectedFeeder as FamilyInstance)?.Symbol?.FamilyName
                    ?? SafeElementName(_selectedFeeder);
            // Three columns: O on the left, the name centred, C on the right.
            var flangeGrid = new Grid();
            flangeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            flangeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            flangeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            flangeGrid.Children.Add(new TextBlock
            {
                Text = "O",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0xc2, 0x47)),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "O leg (input end). PA / PB / PC distances are measured from this side toward the C leg."
            });
            // Each label is placed in its column right after being added.
            Grid.SetColumn(flangeGrid.Children[flangeGrid.Children.Count - 1], 0);

            // Feeder name centred in the feeder body.
            flangeGrid.Children.Add(new TextBlock
            {
                Text = featureLabel,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "G_ProductName parameter of the selected feeder."
            });
            Grid.SetColumn(flangeGrid.Children[flangeGrid.Children.Count - 1], 1);

            flangeGrid.Children.Add(new TextBlock
            {
                Text = "C",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0xc2, 0x47)),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "C leg (opposite end). Furthest reach of the PA / PB / PC chain measured from the O leg."
            });
            Grid.SetColumn(flangeGrid.Children[flangeGrid.Children.Count - 1], 2);

            // The bar spans only the slots column, so it lines up with both canvases.
            feederBar.Child = flangeGrid;
            Grid.SetRow(feederBar, 1);
            Grid.SetColumn(feederBar, 0);
            feederLayoutHost.Children.Add(feederBar);

            // Bottom slot row
            var botCanvas = BuildSlotCanvas(botSlots, isBottomRow: true);
            Grid.SetRow(botCanvas, 2);
            Grid.SetColumn(botCanvas, 0);
            feederLayoutHost.Children.Add(botCanvas);

            // The bottom badge sits in row 2 next to the bottom canvas.
            var botBadge = BuildSideBadge("Left Side",
                tooltip: "Left side of the feeder — the bottom row of slots maps to this face of the busbar (Left Box_* parameters on the family). Empty on one-way feeders that only mount boxes on the Right side.");
            Grid.SetRow(botBadge, 2);
            Grid.SetColumn(botBadge, 1);
            feederLayoutHost.Children.Add(botBadge);

            // A total-length dimension inside the bottom canvas.
            var totalDim = BuildTotalLengthWidget() as FrameworkElement;
            // BuildTotalLengthWidget returns null when the length is unknown, and then no tag is
            // added.
            if (totalDim != null && botCanvas is Canvas botCv)
            {
                // LayoutCanvasSlots finds the tag by this string and places it along the canvas
                // edge.
                totalDim.Tag = "A_TOTAL_LENGTH";
                botCv.Children.Add(totalDim);
            }

            // The editor host is hidden; gaps are edited on the canvases.
            UpdateSlotsCountLabel();
            RenderDistanceEditors();
        }

        /// <summary>
        /// Small side badge next to a slot row, indicating which face of the busbar the
        /// adjacent slot row maps to.
        /// </summary>
        private UIElement BuildSideBadge(string text, string tooltip)
        {
            // Width and height apply before the -90° LayoutTransform, so the badge takes about 26
            // px of width and 110 px of height in the layout.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xA0, 0xDA, 0x29, 0x1C)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(0),
                Margin = new Thickness(8, 4, 6, 4),
                Width = 110,
                Height = 26,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = tooltip,
                Child = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                },
                // Rotated 90° counter-clockwise so the text reads along the edge of the panel.
                LayoutTransform = new RotateTransform(-90)
            };
        }

        /// <summary>
        /// Renders the total feeder length as a small "A = XXX mm" tag between two lines.
        /// </summary>
        private UIElement BuildTotalLengthWidget()
        {
            // No tag without a known length.
            if (_feederTotalLengthFt <= 0) return null;
            // Feet to millimetres; for example 10 ft gives "3048".
            double lenMm = _feederTotalLengthFt * 304.8;
            string lenStr = lenMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

            var grid = new Grid
            {
                Margin = new Thickness(0, 4, 0, 0),
                Background = Brushes.Transparent
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var redBrush = new SolidColorBrush(Color.FromArgb(0xA0, 0xDA, 0x29, 0x1C));

            var leftLine = new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                Fill = redBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(leftLine, 0);
            grid.Children.Add(leftLine);

            var centerLabel = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xF6)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCF, 0xD4, 0xDA)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 2, 8, 2),
                ToolTip = $"A = {lenStr} mm. Total feeder length, read from the family's \"A\" / \"AX\" parameter."
            };
            centerLabel.Child = new TextBlock
            {
                Text = $"A = {lenStr} mm",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(centerLabel, 1);
            grid.Children.Add(centerLabel);

            var rightLine = new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                Fill = redBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(rightLine, 2);
            grid.Children.Add(rightLine);

            return grid;
        }

        /// <summary>
        /// Mirrors any live distance edits back onto the slot positions. Front gaps come
        /// first in ascending order; the Back row accumulates the Back-suffixed gaps.
        /// </summary>
        private void ApplyDistanceParamsToSlots()
        {
            // Without gaps, the positions set by ResolveFeederGeometry stay as they are.
            if (_distanceParams.Count == 0) return;
            // Front and Back gaps are kept in their stored letter order.
            var top = _distanceParams.Where(d => !d.IsBack).ToList();
            var bottom = _distanceParams.Where(d => d.IsBack).ToList();

            int slotIndex = 0;
            double accTop = 0;
            // Front gaps fill the first slots. For example, on a symmetric feeder with A = 3000 mm
            // and front gaps 500 and 800, the positions are 2500 and 1700.
            for (int i = 0; i < top.Count && slotIndex < _boxSlots.Count; i++, slotIndex++)
            {
                accTop += top[i].CurrentValueFt;
                // On symmetric feeders the front row is measured from the opposite end.
                _boxSlots[slotIndex].PositionFromLeftFt = _isSymmetricFeeder && _feederTotalLengthFt > 0
                    ? _feederTotalLengthFt - accTop : accTop;
                _boxSlots[slotIndex].IsBack = false;
            }
            double accBot = 0;
            // Back gaps continue in slot order, always measured from the left.
            for (int i = 0; i < bottom.Count && slotIndex < _boxSlots.Count; i++, slotIndex++)
            {
                accBot += bottom[i].CurrentValueFt;
                _boxSlots[slotIndex].PositionFromLeftFt = accBot;
                _boxSlots[slotIndex].IsBack = true;
            }
        }

        /// <summary>
        /// Hides the separate distance editor; distances are edited inline on the slot
        /// canvases (see BuildSlotCanvas + BuildDistanceLabelWidget).
        /// </summary>
        private void RenderDistanceEditors()
        {
            // Hides and empties the host; the inline editor on the canvases takes its place.
            if (distanceEditorHost == null) return;
            distanceEditorHost.Visibility = Visibility.Collapsed;
            distanceEditorHost.Child = null;
        }

        private UIElement BuildEditorRow(IEnumerable<DistanceParam> gaps, string sideLabel)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 2)
            };
            panel.Children.Add(new TextBlock
            {
                Text = sideLabel,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x50, 0x57, 0x59)),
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
                cell.Children.Add(new TextBlock
                {
                    Text = $"P{g.Letter}",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                    ToolTip = $"Window gap P{g.Letter}{(g.IsBack ? " Back" : string.Empty)}. " +
                              (g.Letter == "A"
                                  ? "Distance from the left edge to window 1."
                                  : $"Distance between window {g.Letter[0] - 'A'} and window {g.Letter[0] - 'A' + 1}.")
                });

                // TextBox is read-only so the user can't free-type. Editing happens through the
                // Change/OK button which toggles the box into a highlighted edit state.
                var box = new TextBox
                {
                    Text = (g.CurrentValueFt * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                    Width = 56,
                    Height = 22,
                    FontSize = 11,
                    TextAlignment = TextAlignment.Right,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = g,
                    IsReadOnly = !g.IsEditing,
                    Background = g.IsEditing
                        ? new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF))
                        : new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6)),
                    ToolTip = "Override value in millimetres. Press Change to edit, then OK to commit. The committed value is written to the feeder on CREATE alongside the Special Edition toggle."
                };
                box.KeyDown += (s, ke) =>
                {
                    if (ke.Key == System.Windows.Input.Key.Return && g.IsEditing)
                    {
                        CommitDistanceEdit(box, g);
                        ke.Handled = true;
                    }
                };
                cell.Children.Add(box);

                cell.Children.Add(new TextBlock
                {
                    Text = "mm",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9a, 0xa0, 0xa6)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 6, 0)
                });

                var btn = new Button
                {
                    Content = g.IsEditing ? "OK" : "Change",
                    Width = g.IsEditing ? 36 : 56,
                    Height = 22,
                    FontSize = 10,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = new ToggleCellContext { Param = g, Box = box },
                    Background = g.IsEditing
                        ? new SolidColorBrush(Color.FromRgb(0x1e, 0x84, 0x49))
                        : new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44)),
                    Foreground = new SolidColorBrush(Colors.White),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = g.IsEditing
                        ? "Commit the value typed above. Slots will reposition and the value will be staged for CREATE."
                        : "Unlock the value above for editing. Only one cell can be in edit mode at a time."
                };
                btn.Click += DistanceToggleBtn_Click;
                cell.Children.Add(btn);
                panel.Children.Add(cell);
            }
            return panel;
        }

        private class ToggleCellContext
        {
            public DistanceParam Param { get; set; }
            public TextBox Box { get; set; }
        }

        private void DistanceToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is ToggleCellContext ctx)) return;
            var g = ctx.Param;
            if (!g.IsEditing)
            {
                foreach (var other in _distanceParams) other.IsEditing = (other == g);
                RenderDistanceEditors();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ctx.Box != null)
                    {
                        ctx.Box.Focus();
                        ctx.Box.SelectAll();
                    }
                }));
            }
            else
            {
                CommitDistanceEdit(ctx.Box, g);
            }
        }

        /// <summary>
        /// Validates a typed millimetre value and stores it as the gap's current value, marking the
        /// gap dirty for CREATE.
        /// </summary>
        private void CommitDistanceEdit(TextBox tb, DistanceParam g)
        {
            if (g == null || tb == null) return;

            // Text that does not parse with invariant culture is reverted to the current value,
            // and edit mode ends.
            if (!double.TryParse(tb.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double raw))
            {
                tb.Text = (g.CurrentValueFt * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                g.IsEditing = false;
                RenderDistanceEditors();
                return;
            }
            // Zero, negative or non-finite values keep the editor open with a red border.
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0)
            {
                tb.BorderBrush = Brushes.Red;
                tb.ToolTip = "Enter a finite distance greater than zero.";
                return;
            }

            // Millimetres to feet. Gaps that share the same custom parameter take the new value in
            // the check that follows. For example, with A = 3000 mm and front gaps 500, 800 and
            // 1200, changing PB to 1400 sums to 3100 and is rejected, as the check uses ≥ A.
            double newFt = raw / 304.8;

            // Every gap sharing the same underlying custom parameter takes the new value too.
            var affected = _distanceParams
                .Where(d => d == g || SharesUnderlyingParam(d, g))
                .ToList();
            // "Exceeds the feeder" is judged per row, with affected gaps counted at the
            // requested value.
            bool exceedsFeeder = _distanceParams
                .GroupBy(d => d.IsBack)
                .Any(side => side.Sum(d => affected.Contains(d)
                                           ? newFt
                                           : d.CurrentValueFt) >= _feederTotalLengthFt);
            // Only reject when the total length is known.
            if (_feederTotalLengthFt > 0 && exceedsFeeder)
            {
                // The row sum is checked only when the length is known; the editor stays open on
                // rejection.
                tb.BorderBrush = Brushes.Red;
                tb.ToolTip = "The cumulative window positions must remain inside the feeder length.";
                return;
            }

            // The editing flag is cleared before the no-change return.
            g.IsEditing = false;
            // A change under 1e-6 ft leaves the gap clean.
            if (Math.Abs(newFt - g.CurrentValueFt) < 1e-6)
            {
                RenderDistanceEditors();
                return;
            }
            g.CurrentValueFt = newFt;
            // Dirty gaps are written on CREATE and enable the CREATE button.
            g.IsDirty = true;

            // Mirror the opposite-row gap of the same letter when both share one custom
            // parameter, so the pair stays in step.
            var sibling = _distanceParams
                .FirstOrDefault(d => d != g && d.Letter == g.Letter
                                     && d.IsBack != g.IsBack && SharesUnderlyingParam(d, g));
            // The paired gap on the other row is updated too, so both rows show the shared
            // parameter's value.
            if (sibling != null)
            {
                sibling.CurrentValueFt = newFt;
                sibling.IsDirty = true;
            }

            // The rebuild replaces the editor with the read label and moves the slots.
            RenderBoxSlotList();
            UpdateCreateButton();
        }

        /// <summary>
        /// True when both gaps point to the same custom value parameter on the feeder, compared by
        /// parameter Id.
        /// </summary>
        private static bool SharesUnderlyingParam(DistanceParam a, DistanceParam b)
        {
            // Gaps without a custom parameter never count as shared.
            if (a?.CustomValueParam == null || b?.CustomValueParam == null) return false;
            try
            {
                // A failure while reading the Ids counts as not shared.
                return a.CustomValueParam.Id != null
                    && b.CustomValueParam.Id != null
                    && a.CustomValueParam.Id == b.CustomValueParam.Id;
            }
            catch { return false; }
        }

        /// <summary>
        /// Splits slots into the top canvas row and the bottom canvas row.
        ///
        /// When the feeder total length is known, or any slot is already marked Back, the
        /// row follows IsTopRow; on symmetric feeders the bottom row is sorted by position.
        /// Otherwise slot names carrying Right go up, Left go down, and unlabelled slots
        /// are shared between the rows.
        /// </summary>
        private void PartitionSlots(out List<BoxSlot> top, out List<BoxSlot> bottom)
        {
            top = new List<BoxSlot>();
            bottom = new List<BoxSlot>();

            // With a known length, rows follow IsTopRow.
            if (_feederTotalLengthFt > 0)
            {
                top = _boxSlots.Where(IsTopRow).ToList();
                bottom = _boxSlots.Where(s => !IsTopRow(s)).ToList();
                // On symmetric feeders the bottom row is sorted from left to right, to match the
                // reversed gap order in BuildSlotCanvas.
                if (_isSymmetricFeeder)
                    bottom = bottom.OrderBy(s => s.PositionFromLeftFt).ToList();
                return;
            }

            // When the length is unknown but geometry marked some slots as Back, the same split
            // applies.
            if (_boxSlots.Any(s => s.IsBack))
            {
                top = _boxSlots.Where(IsTopRow).ToList();
                bottom = _boxSlots.Where(s => !IsTopRow(s)).ToList();
                if (_isSymmetricFeeder)
                    bottom = bottom.OrderBy(s => s.PositionFromLeftFt).ToList();
                return;
            }

            // Last-resort heuristic: recognise slot names that literally carry Right / Left.
            var ambiguous = new List<BoxSlot>();
            // Names containing Right go on top and Left below; any other name is held for later.
            foreach (var slot in _boxSlots)
            {
                string n = slot.ParameterName ?? string.Empty;
                if (n.IndexOf("Right", System.StringComparison.OrdinalIgnoreCase) >= 0) top.Add(slot);
                else if (n.IndexOf("Left", System.StringComparison.OrdinalIgnoreCase) >= 0) bottom.Add(slot);
                else ambiguous.Add(slot);
            }
            // With no named side at all, unnamed slots are split in half.
            if (top.Count == 0 && bottom.Count == 0)
            {
                // For example, 5 unnamed slots give 3 on top and 2 below.
                int half = (ambiguous.Count + 1) / 2;
                top = ambiguous.Take(half).ToList();
                bottom = ambiguous.Skip(half).ToList();
            }
            else
            {
                // Otherwise each unnamed slot goes to the shorter row, with a tie going to the
                // top.
                foreach (var s in ambiguous)
                    if (top.Count <= bottom.Count) top.Add(s);
                    else bottom.Add(s);
            }
        }

        /// <summary>
        /// Builds a Canvas where each slot is positioned by its distance from the left edge,
        /// scaling that distance onto the canvas width. Updated by SizeChanged so the layout
        /// stretches when the operator resizes the dialog.
        /// </summary>
        private UIElement BuildSlotCanvas(List<BoxSlot> slots, bool isBottomRow)
        {
            // Draws one row: slot borders first, in row order, then the gap labels.
            // LayoutCanvasSlots pairs the i-th slot and the i-th gap by this child order.
            var canvas = new Canvas
            {
                Background = Brushes.Transparent,
                ClipToBounds = false
            };

            // Slot borders are added in partition order, which fixes their index in the layout.
            foreach (var s in slots)
                canvas.Children.Add(BuildSlotBorder(s));

            // Gap labels for this row ride along on the same canvas; LayoutCanvasSlots places
            // each one between its neighbouring slots.
            var rowGaps = _distanceParams
                .Where(g => IsTopRowGap(g) == !isBottomRow)
                .ToList();
            // On symmetric feeders the bottom row's gaps are laid out in reverse order.
            if (_isSymmetricFeeder && isBottomRow) rowGaps.Reverse();
            // On symmetric bottom rows, the reversed order puts the far-end gap PA last.
            foreach (var g in rowGaps)
                canvas.Children.Add(BuildDistanceLabelWidget(g));

            // Layout runs on load and on every resize; the closures keep this row's slot list.
            canvas.SizeChanged += (s, e) => LayoutCanvasSlots(canvas, slots, isBottomRow);
            canvas.Loaded += (s, e) => LayoutCanvasSlots(canvas, slots, isBottomRow);

            return canvas;
        }

        /// <summary>
        /// One gap label: a line on each side of either the read-only value pill or, while
        /// editing, the inline editor.
        /// </summary>
        private UIElement BuildDistanceLabelWidget(DistanceParam g)
        {
            // The Tag lets LayoutCanvasSlots tell gap widgets from slot borders.
            var grid = new Grid { Tag = g, Background = Brushes.Transparent };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var redBrush = new SolidColorBrush(Color.FromArgb(0xA0, 0xDA, 0x29, 0x1C));

            var leftLine = new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                Fill = redBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                IsHitTestVisible = false
            };
            Grid.SetColumn(leftLine, 0);
            grid.Children.Add(leftLine);

            // The editor appears only for the gap in edit mode, and only if its parameters are
            // writable.
            FrameworkElement label = g.IsEditing && g.IsCustomizable
                ? BuildDistanceEditTextBox(g)
                : BuildDistanceReadLabel(g);
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);

            var rightLine = new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                Fill = redBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                IsHitTestVisible = false
            };
            Grid.SetColumn(rightLine, 2);
            grid.Children.Add(rightLine);

            return grid;
        }

        /// <summary>
        /// Inline editor: a millimetre text box with OK and Cancel, built anew on every render.
        /// </summary>
        private FrameworkElement BuildDistanceEditTextBox(DistanceParam g)
        {
            string valueMm = (g.CurrentValueFt * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var tb = new TextBox
            {
                Text = valueMm,
                Width = 60,
                Height = 22,
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x1e, 0x84, 0x49)),
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Colors.White),
                Tag = g,
                ToolTip = $"P{g.Letter} override (mm). Press Enter or click OK to commit; Esc or click Cancel to revert."
            };
            // Enter commits and Escape cancels; both mark the key handled.
            tb.KeyDown += (s, ke) =>
            {
                if (ke.Key == System.Windows.Input.Key.Return)
                {
                    CommitDistanceEdit(tb, g);
                    ke.Handled = true;
                    return;
                }
                if (ke.Key == System.Windows.Input.Key.Escape)
                {
                    CancelDistanceEdit(g);
                    ke.Handled = true;
                }
            };
            // The editor is built anew on each render, so it takes focus and selects its text when
            // loaded.
            tb.Loaded += (s, _) =>
            {
                tb.Focus();
                tb.SelectAll();
            };
            panel.Children.Add(tb);

            var okBtn = new Button
            {
                Content = "OK",
                Width = 30,
                Height = 22,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x84, 0x49)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"Commit the new value for P{g.Letter}. Slots will reposition and the value will be staged for CREATE."
            };
            // OK commits the same way as Enter.
            okBtn.Click += (s, _) => CommitDistanceEdit(tb, g);
            panel.Children.Add(okBtn);

            var cancelEditBtn = new Button
            {
                Content = "Cancel",
                Width = 50,
                Height = 22,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xda, 0x29, 0x1c)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"Cancel editing P{g.Letter} — restores the previous value and exits edit mode without staging any change."
            };
            cancelEditBtn.Click += (s, _) => CancelDistanceEdit(g);
            panel.Children.Add(cancelEditBtn);

            return panel;
        }

        /// <summary>
        /// Leaves edit mode without touching the value; the typed text existed only in the
        /// discarded text box.
        /// </summary>
        private void CancelDistanceEdit(DistanceParam g)
        {
            if (g == null) return;
            // Clearing the flag before the rebuild makes the read label come back.
            g.IsEditing = false;
            RenderDistanceEditors();
            // The rebuild discards the editor.
            RenderBoxSlotList();
        }

        /// <summary>
        /// Read-only pill showing the gap in millimetres. It is clickable only when the gap's
        /// parameters are writable.
        /// </summary>
        private Border BuildDistanceReadLabel(DistanceParam g)
        {
            string valueMm = (g.CurrentValueFt * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            var label = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xF6)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCF, 0xD4, 0xDA)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 6, 2),
                Cursor = g.IsCustomizable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                ToolTip = g.IsCustomizable
                    ? $"P{g.Letter} = {valueMm} mm. Click to edit inline."
                    : $"P{g.Letter} = {valueMm} mm (read-only on this family)."
            };
            label.Child = new TextBlock
            {
                Text = $"P{g.Letter} = {valueMm} mm",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Gaps whose parameters are not writable get no click handler.
            if (g.IsCustomizable)
            {
                label.MouseLeftButtonDown += (s, e) =>
                {
                    // Only the clicked gap enters edit mode; any other open editor closes.
                    foreach (var other in _distanceParams) other.IsEditing = other == g;
                    RenderDistanceEditors();
                    RenderBoxSlotList();
                    // Marked handled so ancestor elements do not also react to the click.
                    e.Handled = true;
                };
            }
            return label;
        }

        /// <summary>
        /// Sizes and positions the slot rectangles, gap labels and the total-length tag on
        /// one row canvas. Slot widths come from the family's width when known.
        /// </summary>
        private void LayoutCanvasSlots(Canvas canvas, List<BoxSlot> slots, bool isBottomRow)
        {
            // Sizes and places this row's slots, its gap labels and, if present, the total-length
            // tag.
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            // Before the first measure the size is zero, and the Loaded or SizeChanged call lays
            // out later.
            if (width <= 0 || height <= 0) return;

            bool hasSlots = slots.Count > 0;
            // Default width is the canvas width split over slots + 2, clamped between 56 and 88
            // px; for example 600 px and 4 slots gives 100, clamped to 88.
            double defaultSlotWidth = hasSlots
                ? Math.Max(56, Math.Min(88, width / (slots.Count + 2.0)))
                : 0;
            // Slot height is the canvas height minus 6, clamped between 32 and 52 px.
            double slotHeight = Math.Min(52, height - 6);
            if (slotHeight < 32) slotHeight = 32;

            // Slot centres: proportional to the position along the feeder when every slot of
            // this row has one, otherwise spread evenly across the canvas.
            double effectiveTotalFt = _feederTotalLengthFt;
            double[] centers;
            if (!hasSlots)
            {
                centers = new double[0];
            }
            else if (_feederTotalLengthFt > 0 && slots.All(s => s.PositionFromLeftFt > 0))
            {
                // Proportional layout applies only when the length is known and every slot in this
                // row has a positive position. The scale includes 5% headroom past the farthest
                // slot across both rows, so a slot at the far end is not drawn flush with the
                // edge.
                double maxPos = _boxSlots
                    .Where(s => s.PositionFromLeftFt > 0)
                    .DefaultIfEmpty(slots[0])
                    .Max(s => s.PositionFromLeftFt);
                // For example, A = 10 ft with the farthest slot at 10 ft gives an effective 10.5
                // ft.
                effectiveTotalFt = Math.Max(_feederTotalLengthFt, maxPos * 1.05);
                centers = slots.Select(s => s.PositionFromLeftFt / effectiveTotalFt * width).ToArray();
            }
            else
            {
                // Even spacing puts centres at (i + 0.5)/n of the width; for example 3 slots on
                // 600 px give 100, 300 and 500.
                centers = Enumerable.Range(0, slots.Count)
                    .Select(i => (i + 0.5) / slots.Count * width)
                    .ToArray();
            }

            // Widths are indexed like centres, in this row's slot order.
            double[] widths = new double[slots.Count];
            for (int i = 0; i < slots.Count; i++)
            {
                BusbarPluginProduct product = null;
                // A pending type wins over the mounted type for sizing.
                if (_pendingBindings.TryGetValue(slots[i].ParameterName, out var pending))
                    product = pending;
                else if (slots[i].ExistingProduct != null)
                    product = slots[i].ExistingProduct;

                // True-to-scale width needs a loaded, non-failed cache entry with a positive width
                // and a known scale.
                if (product != null
                    && _tobDimsCache.TryGetValue(ProductTypeKey(product), out var dims)
                    && dims.IsLoaded && !dims.LoadFailed && dims.WidthFt > 0 && effectiveTotalFt > 0)
                {
                    double scaled = dims.WidthFt / effectiveTotalFt * width;
                    // Scaled widths are clamped between 30 px and 80% of the canvas width.
                    widths[i] = Math.Max(30, Math.Min(width * 0.8, scaled));
                }
                else
                {
                    widths[i] = defaultSlotWidth;
                }
            }

            // Top-row slots sit at the bottom of their canvas and bottom-row slots at the top, so
            // both rows hug the feeder bar.
            double slotTop = isBottomRow ? 0 : Math.Max(0, height - slotHeight);
            int slotIndex = 0;
            foreach (var child in canvas.Children.OfType<FrameworkElement>())
            {
                // Slot borders are matched by the BoxSlot tag, in child order.
                if (!(child is Border border) || !(border.Tag is BoxSlot)) continue;
                if (slotIndex >= centers.Length) break;
                double w = widths[slotIndex];
                border.Width = w;
                border.Height = slotHeight;
                double left = centers[slotIndex] - w / 2;
                // Slots are shifted back inside the canvas when their centre is too near an edge.
                if (left < 0) left = 0;
                else if (left + w > width) left = width - w;
                Canvas.SetLeft(border, left);
                Canvas.SetTop(border, slotTop);
                slotIndex++;
            }

            // Gap labels sit between neighbouring slots, vertically centred on the slot row.
            double labelTop = slotTop + slotHeight / 2 - 11;
            // Symmetric bottom rows measure gaps from the far end: gap i runs from slot i's right
            // edge to the next slot, and the last gap runs to the canvas right edge.
            bool mirrored = _isSymmetricFeeder && isBottomRow;
            int gapIndex = 0;
            foreach (var child in canvas.Children.OfType<FrameworkElement>())
            {
                // Gap widgets are matched by the DistanceParam tag, in child order.
                if (!(child.Tag is DistanceParam)) continue;
                if (!hasSlots) break;
                if (gapIndex >= centers.Length) break;

                double start, end, mid;
                // For example, bottom slots at 300 and 500 px with width 60 on a 600 px canvas
                // give gap 0 from 330 to 470 and gap 1 from 530 to 600.
                if (mirrored)
                {
                    double halfHere = widths[gapIndex] / 2;
                    double halfNext = gapIndex + 1 < centers.Length ? widths[gapIndex + 1] / 2 : 0;
                    start = centers[gapIndex] + halfHere;
                    end = gapIndex + 1 < centers.Length ? centers[gapIndex + 1] - halfNext : width;
                    mid = gapIndex + 1 < centers.Length
                        ? (centers[gapIndex] + centers[gapIndex + 1]) / 2
                        : (centers[gapIndex] + width) / 2;
                }
                else
                {
                    // In normal rows gap i runs from the previous slot's right edge (or 0) to slot
                    // i's left edge.
                    double halfPrev = gapIndex == 0 ? 0 : widths[gapIndex - 1] / 2;
                    double halfHere = widths[gapIndex] / 2;
                    start = gapIndex == 0 ? 0 : centers[gapIndex - 1] + halfPrev;
                    end = centers[gapIndex] - halfHere;
                    mid = ((gapIndex == 0 ? 0 : centers[gapIndex - 1]) + centers[gapIndex]) / 2;
                }
                // Spans under 24 px are widened to 60 px around the midpoint, so the label stays
                // readable.
                if (end - start < 24)
                {
                    start = mid - 30;
                    end = mid + 30;
                }
                // At least 40 px wide; the left edge is clamped at 0.
                child.Width = Math.Max(40, end - start);
                child.Height = 22;
                Canvas.SetLeft(child, Math.Max(0, start));
                Canvas.SetTop(child, labelTop);
                gapIndex++;
            }

            // The length tag goes to the top of the bottom canvas when that row has no slots,
            // otherwise to its bottom edge.
            bool totalAtTop = isBottomRow && !hasSlots;
            foreach (var child in canvas.Children.OfType<FrameworkElement>())
            {
                if (child.Tag as string != "A_TOTAL_LENGTH") continue;
                child.Width = Math.Max(40, width - 8);
                child.Height = 22;
                Canvas.SetLeft(child, 4);
                Canvas.SetTop(child, totalAtTop ? 2 : height - 22 - 2);
                // Only one length tag exists, so layout stops after placing it.
                return;
            }
        }

        /// <summary>
        /// Builds a slot rectangle for one box. The left and right edge handles drag the gap
        /// before and after the slot; the body selects the slot that FIX TO FEEDER SLOT
        /// will bind, and dragging the body moves the gap before it.
        /// </summary>
        private System.Windows.Controls.Border BuildSlotBorder(BoxSlot slot)
        {
            // Builds one slot rectangle. A pending product overrides the mounted one in display
            // and colour.
            _pendingBindings.TryGetValue(slot.ParameterName, out var pendingProduct);
            var displayProduct = pendingProduct ?? slot.ExistingProduct;
            bool isPending = pendingProduct != null;
            // "Existing" means mounted with no pending replacement.
            bool isExisting = pendingProduct == null && slot.ExistingProduct != null;

            // The border colour is chosen in order: active slot, then pending, then existing,
            // otherwise neutral.
            var borderColor = (_activeSlot != null
                               && string.Equals(_activeSlot.ParameterName, slot.ParameterName, StringComparison.OrdinalIgnoreCase))
                               ? Color.FromRgb(0xda, 0x29, 0x1c)
                               : (isPending
                                      ? Color.FromRgb(0x1e, 0x84, 0x49)   // green = pending change
                                      : (isExisting
                                             ? Color.FromRgb(0x1f, 0x6f, 0xeb) // blue = existing
                                             : Color.FromRgb(0xcf, 0xd4, 0xda)));

            // Background and grip colours follow the pending or existing state.
            var bgColor = isPending
                              ? Color.FromRgb(0xe6, 0xf4, 0xea)
                              : (isExisting ? Color.FromRgb(0xe6, 0xee, 0xfb) : Colors.White);

            var gripColor = isPending
                                ? Color.FromRgb(0x1e, 0x84, 0x49)
                                : (isExisting ? Color.FromRgb(0x1f, 0x6f, 0xeb) : Color.FromRgb(0x9a, 0xa0, 0xa6));

            // The tooltip explains the slot's state and what FIX TO FEEDER SLOT will do next.
            string hostTooltip;
            if (isPending)
                hostTooltip = $"Slot: {slot.ParameterName}\nPending → {pendingProduct.ProductName}\nType: {pendingProduct.ProductSymbolName}\nClick to make this the active slot. Pressing FIX TO FEEDER SLOT again replaces the pending product.";
            else if (isExisting)
                hostTooltip = $"Slot: {slot.ParameterName}\nAlready loaded: {slot.ExistingProduct.ProductName}\nType: {slot.ExistingProduct.ProductSymbolName}\nClick to make this the active slot. The next FIX TO FEEDER SLOT replaces the loaded product.";
            else
                hostTooltip = $"Slot: {slot.ParameterName}\nEmpty. Click to select, then pick a Plug-in product on the right and press FIX TO FEEDER SLOT.";

            var host = new Border
            {
                BorderThickness = new Thickness(1.5),
                BorderBrush     = new SolidColorBrush(borderColor),
                Background      = new SolidColorBrush(bgColor),
                CornerRadius    = new CornerRadius(3),
                Cursor          = Cursors.Hand,
                Tag             = slot,
                ToolTip         = hostTooltip
            };
            // Body handlers: a press that moves drags the gap before the slot; a press without
            // movement selects the slot.
            host.MouseLeftButtonDown += SlotDrag_MouseDown;
            host.MouseMove           += SlotDrag_MouseMove;
            host.MouseLeftButtonUp   += SlotDrag_MouseUp;

            var content = new StackPanel
            {
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(new TextBlock
            {
                Text                = slot.ParameterName,
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 10,
                FontWeight          = FontWeights.SemiBold,
                Foreground          = new SolidColorBrush(Color.FromRgb(0x37, 0x47, 0x4f)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming        = TextTrimming.CharacterEllipsis,
                MaxWidth            = 80
            });

            if (displayProduct != null)
            {
                // Small wireframe box icon in the slot's state colour.
                var boxIcon = new System.Windows.Shapes.Path
                {
                    Stroke              = new SolidColorBrush(gripColor),
                    StrokeThickness     = 1.2,
                    StrokeStartLineCap  = PenLineCap.Round,
                    StrokeEndLineCap    = PenLineCap.Round,
                    StrokeLineJoin      = PenLineJoin.Round,
                    Data                = System.Windows.Media.Geometry.Parse(
                                              "M 3,5 L 16,5 L 16,12 L 3,12 Z " +
                                              "M 3,5 L 5,3 L 18,3 L 18,10 L 16,12 " +
                                              "M 16,5 L 18,3"),
                    Width               = 22,
                    Height              = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin              = new Thickness(0, 1, 0, 0),
                    ToolTip             = isPending
                        ? "Pending box — not yet written to the feeder."
                        : "Box currently mounted in this slot."
                };
                content.Children.Add(boxIcon);
            }

            // Product label: the family type name, or the nickname / product name when the
            // type is empty or "Standard".
            string productLabel;
            // Types named blank or "Standard" show the nickname, or the product name when there is
            // no nickname.
            if (displayProduct == null) productLabel = "empty";
            else if (string.IsNullOrWhiteSpace(displayProduct.ProductSymbolName)
                     || string.Equals(displayProduct.ProductSymbolName, "Standard",
                                      System.StringComparison.OrdinalIgnoreCase))
                productLabel = displayProduct.ProductNickname ?? displayProduct.ProductName;
            else productLabel = displayProduct.ProductSymbolName;

            content.Children.Add(new TextBlock
            {
                Text                = productLabel,
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 9,
                FontStyle           = displayProduct == null ? FontStyles.Italic : FontStyles.Normal,
                Foreground          = new SolidColorBrush(gripColor),
                Margin              = new Thickness(0, 1, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming        = TextTrimming.CharacterEllipsis,
                MaxWidth            = 80
            });

            // Pending slots get an extra "(pending)" tag under the label.
            if (isPending)
                content.Children.Add(new TextBlock
                {
                    Text                = "(pending)",
                    FontFamily          = new FontFamily("Segoe UI"),
                    FontSize            = 8,
                    FontStyle           = FontStyles.Italic,
                    Foreground          = new SolidColorBrush(Color.FromRgb(0x1e, 0x84, 0x49)),
                    HorizontalAlignment = HorizontalAlignment.Center
                });

            // Three-column grid: left handle, content center, right handle. The handles are
            // transparent 7-px-wide hit areas on each side.
            var grip = new System.Windows.Controls.Grid();
            // 7-px handle columns at each edge, with the label column between them.
            grip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7) });
            grip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7) });

            // The edges drag the gap value (distance between the two boxes). The left edge
            // picks the gap before this slot; the right edge picks the gap after it.
            var leftHandle = new Border
            {
                Background    = Brushes.Transparent,
                Cursor        = System.Windows.Input.Cursors.SizeWE,
                Tag           = new GripContext { Slot = slot, IsRightEdge = false },
                ToolTip       = "Drag to change the gap before this slot. The slot — and everything after it on this side — slides with the cursor."
            };
            // Handle events bubble to the host border; the handle marks them handled only when it
            // actually starts a gap drag.
            leftHandle.MouseLeftButtonDown += GripDrag_MouseDown;
            leftHandle.MouseMove           += GripDrag_MouseMove;
            leftHandle.MouseLeftButtonUp   += GripDrag_MouseUp;
            Grid.SetColumn(leftHandle, 0);
            grip.Children.Add(leftHandle);

            Grid.SetColumn(content, 1);
            grip.Children.Add(content);

            // The right handle targets the gap after this slot.
            var rightHandle = new Border
            {
                Background    = Brushes.Transparent,
                Cursor        = System.Windows.Input.Cursors.SizeWE,
                Tag           = new GripContext { Slot = slot, IsRightEdge = true },
                ToolTip       = "Drag to change the gap after this slot. The next slot (and beyond) slides with the cursor; this slot stays put."
            };
            rightHandle.MouseLeftButtonDown += GripDrag_MouseDown;
            rightHandle.MouseMove           += GripDrag_MouseMove;
            rightHandle.MouseLeftButtonUp   += GripDrag_MouseUp;
            Grid.SetColumn(rightHandle, 2);
            grip.Children.Add(rightHandle);

            host.Child = grip;

            return host;
        }

        /// <summary>
        /// Identifies the slot and which edge a handle drags.
        /// </summary>
        private class GripContext
        {
            public BoxSlot Slot { get; set; }
            public bool    IsRightEdge { get; set; }
        }

        /// <summary>
        /// Starts a gap drag from an edge handle. If no editable gap exists, the press bubbles to
        /// the host and becomes a body drag or click.
        /// </summary>
        private void GripDrag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Border b) || !(b.Tag is GripContext ctx)) return;

            // Walk up to find the host Canvas (drag coordinates need it for ActualWidth).
            DependencyObject cur = b;
            // Handles sit inside the slot's grid, so the tree is walked up to the owning canvas.
            while (cur != null && !(cur is Canvas))
            {
                cur = LogicalTreeHelper.GetParent(cur) ?? VisualTreeHelper.GetParent(cur);
            }
            _dragCanvas = cur as Canvas;
            if (_dragCanvas == null) return;

            // Pick the gap between this slot and its neighbour on the chosen edge: left
            // handle → gap N, right handle → gap N+1, where N is the slot's index in its row.
            var sameSide       = _boxSlots.Where(s => s.IsBack == ctx.Slot.IsBack)
                                          .OrderBy(s => s.ParameterName, StringComparer.OrdinalIgnoreCase)
                                          .ToList();
            // The slot's index counts same-side slots ordered by parameter name.
            int slotIdxInRow   = sameSide.FindIndex(s => string.Equals(s.ParameterName, ctx.Slot.ParameterName, StringComparison.OrdinalIgnoreCase));
            var sameSideGaps   = _distanceParams.Where(d => d.IsBack == ctx.Slot.IsBack).ToList();
            // Left edge uses gap N and right edge gap N+1. For example, the third slot (N = 2)
            // dragged by its right edge targets gap index 3; if the row has only 3 gaps, nothing
            // is dragged.
            int gapIndex       = ctx.IsRightEdge ? (slotIdxInRow + 1) : slotIdxInRow;

            _draggingGap       = (gapIndex >= 0 && gapIndex < sameSideGaps.Count) ? sameSideGaps[gapIndex] : null;
            // Gaps that are out of range or not editable leave the event unhandled.
            if (_draggingGap == null || !_draggingGap.IsCustomizable) return;
            _draggingSlot      = ctx.Slot;
            _dragMouseStartX   = e.GetPosition(_dragCanvas).X;
            _dragOriginalGapFt = _draggingGap.CurrentValueFt;
            // Capture keeps move events coming while the cursor leaves the 7-px handle.
            b.CaptureMouse();
            e.Handled          = true;
        }

        /// <summary>
        /// Converts cursor movement into a new gap value and re-lays out both rows live.
        /// </summary>
        private void GripDrag_MouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingSlot == null || _draggingGap == null || _dragCanvas == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!_draggingGap.IsCustomizable) return;

            double canvasW = _dragCanvas.ActualWidth;
            // Pixel-to-feet conversion needs the canvas width and the feeder length.
            if (canvasW <= 0 || _feederTotalLengthFt <= 0) return;

            // Same effective scale as LayoutCanvasSlots so the cursor stays with the slot.
            double maxPos = _boxSlots.Max(s => s.PositionFromLeftFt);
            double effectiveTotal = Math.Max(_feederTotalLengthFt, maxPos * 1.05);

            double dxPx       = e.GetPosition(_dragCanvas).X - _dragMouseStartX;
            // For example, a 500 px canvas with an effective 10.5 ft scale maps a 50 px move to
            // +1.05 ft.
            double dxFt       = dxPx * (effectiveTotal / canvasW);
            double newGapFt   = _dragOriginalGapFt + dxFt;
            // Gaps are clamped at zero here; CREATE later requires every dirty gap to be positive.
            if (newGapFt < 0) newGapFt = 0;

            if (Math.Abs(newGapFt - _draggingGap.CurrentValueFt) < 1e-9) return;

            // The gap is not marked dirty here; mouse up marks it once the drag ends.
            _draggingGap.CurrentValueFt = newGapFt;

            // Keep the opposite-row gap that shares the same custom parameter in step.
            var sibling = _distanceParams
                .FirstOrDefault(d => d != _draggingGap && d.Letter == _draggingGap.Letter
                                     && d.IsBack != _draggingGap.IsBack
                                     && SharesUnderlyingParam(d, _draggingGap));
            // The paired gap on the other row follows when both share a custom parameter.
            if (sibling != null) sibling.CurrentValueFt = newGapFt;

            // Positions are recomputed from all gaps before layout.
            ApplyDistanceParamsToSlots();

            bool draggedIsBottom = !IsTopRow(_draggingSlot);
            PartitionSlots(out var topRowSlots, out var botRowSlots);
            var sameRowSlots = draggedIsBottom ? botRowSlots : topRowSlots;
            // Re-laid out in place rather than rebuilt, so the element holding mouse capture stays
            // in the tree.
            LayoutCanvasSlots(_dragCanvas, sameRowSlots, isBottomRow: draggedIsBottom);

            // The other row may hold the paired gap label, so it is re-laid out as well.
            LayoutOtherCanvas();
        }

        /// <summary>
        /// Re-lays out the row canvas that is not being dragged, using the current partition.
        /// </summary>
        private void LayoutOtherCanvas()
        {
            if (_dragCanvas == null || _draggingSlot == null || feederLayoutHost == null) return;
            bool draggedIsTop = IsTopRow(_draggingSlot);
            // The host holds one canvas per row, so the first one that is not the dragged canvas
            // is the other row.
            foreach (var child in feederLayoutHost.Children.OfType<Canvas>())
            {
                if (!ReferenceEquals(child, _dragCanvas))
                {
                    // The other row's slots are the opposite half of the partition.
                    PartitionSlots(out var topRowSlots, out var botRowSlots);
                    var otherSlots = draggedIsTop ? botRowSlots : topRowSlots;
                    LayoutCanvasSlots(child, otherSlots, isBottomRow: draggedIsTop);
                    return;
                }
            }
        }

        /// <summary>
        /// Ends a handle drag: marks the gap dirty after real movement, otherwise selects the slot.
        /// </summary>
        private void GripDrag_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Border b) || !(b.Tag is GripContext ctx)) return;
            // Capture is released first; failures are ignored.
            try { b.ReleaseMouseCapture(); } catch { }

            double upX = _dragCanvas != null ? e.GetPosition(_dragCanvas).X : _dragMouseStartX;
            // Movement over 2 px counts as a drag, and anything less as a click.
            bool wasDragged = _draggingGap != null
                              && Math.Abs(upX - _dragMouseStartX) > 2;  // 2 px click jitter tolerance

            // Drag state is cleared before the rebuild, so move events from the new controls do
            // nothing.
            _draggingSlot    = null;
            _draggingGap     = null;
            _dragCanvas      = null;

            if (wasDragged)
            {
                // Mark the dragged gap by its index in the row.
                var sameSideGaps = _distanceParams.Where(d => d.IsBack == ctx.Slot.IsBack).ToList();
                // The gap index is worked out as in mouse down, since _draggingGap was already
                // cleared.
                int slotIdx = _boxSlots.Where(s => s.IsBack == ctx.Slot.IsBack)
                                       .OrderBy(s => s.ParameterName, StringComparer.OrdinalIgnoreCase)
                                       .ToList()
                                       .FindIndex(s => string.Equals(s.ParameterName,
                                                       ctx.Slot.ParameterName, StringComparison.OrdinalIgnoreCase));
                int i = ctx.IsRightEdge ? slotIdx + 1 : slotIdx;
                if (i >= 0 && i < sameSideGaps.Count)
                {
                    sameSideGaps[i].IsDirty = true;
                }
                // The rebuild shows the new value and the dirty gap enables CREATE.
                RenderBoxSlotList();
                UpdateCreateButton();
            }
            else
            {
                // No movement → treat as a click: select the slot.
                _activeSlot = ctx.Slot;
                RenderBoxSlotList();
                UpdateFixButton();
            }
            e.Handled = true;
        }

        private void Slot_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border b) || !(b.Tag is BoxSlot slot)) return;
            _activeSlot = slot;
            RenderBoxSlotList();
            UpdateFixButton();
        }

        // -------------------------------------------------------------
        // Drag on the slot body: changes the gap before the slot, the
        // row re-flows around it (LayoutCanvasSlots) and the change is
        // staged for commit at CREATE. A click without movement selects
        // the slot.
        // -------------------------------------------------------------

        private void SlotDrag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a body drag on the gap before the slot; editability is checked on move.
            if (!(sender is Border b) || !(b.Tag is BoxSlot slot)) return;
            // Slot borders are direct children of their row canvas.
            _dragCanvas = b.Parent as Canvas;
            if (_dragCanvas == null) return;

            // The slot body drags the gap before it: index N in its row → gap N on the same side.
            var sameSide   = _boxSlots.Where(s => s.IsBack == slot.IsBack)
                                       .OrderBy(s => s.ParameterName, StringComparer.OrdinalIgnoreCase)
                                       .ToList();
            int slotIdxInRow = sameSide.FindIndex(s => string.Equals(s.ParameterName, slot.ParameterName, StringComparison.OrdinalIgnoreCase));
            var sameSideGaps = _distanceParams.Where(d => d.IsBack == slot.IsBack).ToList();
            _draggingSlot    = slot;
            // Gap N is the one before the slot, where N is the slot's index among same-side slots
            // ordered by name; slots past the last gap get no gap.
            _draggingGap     = (slotIdxInRow >= 0 && slotIdxInRow < sameSideGaps.Count) ? sameSideGaps[slotIdxInRow] : null;
            _dragMouseStartX = e.GetPosition(_dragCanvas).X;
            // Zero when no gap was found; moves then do nothing.
            _dragOriginalGapFt = _draggingGap?.CurrentValueFt ?? 0;
            // Captured so that the release arrives here even off the slot.
            b.CaptureMouse();
        }

        private void SlotDrag_MouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingSlot == null || _draggingGap == null || _dragCanvas == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!_draggingGap.IsCustomizable) return;

            double canvasW = _dragCanvas.ActualWidth;
            if (canvasW <= 0 || _feederTotalLengthFt <= 0) return;

            // Same effective-total fallback as LayoutCanvasSlots so drag and re-layout share
            // one px↔ft conversion.
            double maxPos = _boxSlots.Max(s => s.PositionFromLeftFt);
            // Uses the same effective scale as LayoutCanvasSlots, so one pixel maps to the same
            // length in both.
            double effectiveTotal = Math.Max(_feederTotalLengthFt, maxPos * 1.05);

            double dx       = e.GetPosition(_dragCanvas).X - _dragMouseStartX;
            double dFt      = dx * (effectiveTotal / canvasW);
            double newGapFt = _dragOriginalGapFt + dFt;
            if (newGapFt < 0) newGapFt = 0;

            if (Math.Abs(newGapFt - _draggingGap.CurrentValueFt) < 1e-9) return;

            // The value changes live; IsDirty waits for mouse up.
            _draggingGap.CurrentValueFt = newGapFt;

            // Keep the paired gap in step on drag, matching the editor-commit handler above.
            var sibling = _distanceParams
                .FirstOrDefault(d => d != _draggingGap && d.Letter == _draggingGap.Letter
                                     && d.IsBack != _draggingGap.IsBack
                                     && SharesUnderlyingParam(d, _draggingGap));
            if (sibling != null) sibling.CurrentValueFt = newGapFt;

            ApplyDistanceParamsToSlots();

            bool draggedIsBottom = !IsTopRow(_draggingSlot);
            PartitionSlots(out var topRowSlots, out var botRowSlots);
            var sameRowSlots = draggedIsBottom ? botRowSlots : topRowSlots;
            LayoutCanvasSlots(_dragCanvas, sameRowSlots, isBottomRow: draggedIsBottom);

            // Paired label lives on the other row's canvas — re-layout it too.
            LayoutOtherCanvas();
        }

        private void SlotDrag_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border b) || !(b.Tag is BoxSlot slot)) return;
            try { b.ReleaseMouseCapture(); } catch { }

            double upX = _dragCanvas != null ? e.GetPosition(_dragCanvas).X : _dragMouseStartX;

            // Movement over 2 px with a gap marks it dirty and rebuilds.
            if (_draggingGap != null && Math.Abs(upX - _dragMouseStartX) > 2)
            {
                _draggingGap.IsDirty = true;
                _draggingSlot = null; _draggingGap = null; _dragCanvas = null;
                RenderBoxSlotList();
                UpdateCreateButton();
            }
            else
            {
                // Otherwise the press was a click and selects the slot.
                _draggingSlot = null; _draggingGap = null; _dragCanvas = null;
                _activeSlot = slot;
                RenderBoxSlotList();
                UpdateFixButton();
            }
        }

        private void UpdateSlotsCountLabel()
        {
            // Counts bound slots as pending bindings plus mounted slots that have no pending
            // replacement.
            int total = _boxSlots.Count;
            int clicks = _pendingBindings.Count;
            // For example, 6 slots, 2 mounted, with one pending on a mounted slot and one on an
            // empty slot gives 2 pending + 1 existing = "3 bound / 6 slot(s) • 2 pending
            // change(s)".
            int existing = _boxSlots.Count(s => s.ExistingProduct != null && !_pendingBindings.ContainsKey(s.ParameterName));
            int done = clicks + existing;

            // The label is empty when there are no slots.
            slotsCountLabel.Text = total == 0
                ? string.Empty
                : (clicks == 0
                    ? $"{done} bound / {total} slot(s)"
                    : $"{done} bound / {total} slot(s)  •  {clicks} pending change(s)");
        }

        /// <summary>
        /// Enables FIX TO FEEDER SLOT only in feeder mode, with an active slot and a selected
        /// product type, and while no Revit operation is running.
        /// </summary>
        private void UpdateFixButton()
        {
            bool modeFeeder = feederRadio?.IsChecked == true;
            bool hasSlot    = _activeSlot != null;
            bool hasProd    = _selectedProduct != null;
            bool enabled    = !_revitOperationInProgress && modeFeeder && hasSlot && hasProd;
            if (fixToFeederBtn != null) fixToFeederBtn.IsEnabled = enabled;
            UpdateTreeEnabled();
        }

        /// <summary>
        /// Tree is retained for TOB reference-browsing in both modes.
        /// </summary>
        private void UpdateTreeEnabled()
        {
            if (tobTree == null) return;
            tobTree.IsEnabled = true;
            tobTree.Opacity    = tobTree.IsEnabled ? 1.0 : 0.55;
            tobTree.ToolTip    = tobTree.IsEnabled
                ? "Tap-Off Box catalog: Type (e.g. Bolt-on, Plug-in) → Using Area → Product. Click a product leaf to view its image and description."
                : "Pick a feeder box slot on the right first — TOB selection is gated by the active slot in Selection Plug-in Feeder mode.";
        }

        /// <summary>
        /// FIX TO FEEDER SLOT (Selection Plug-in Feeder mode only). Records the highlighted catalog
        /// product against the active slot. The product isn't loaded into Revit until CREATE,
        /// which lets the user change their mind before committing.
        /// </summary>
        private void FixToFeederBtn_Click(object sender, RoutedEventArgs e)
        {
            // Needs both a chosen product type and an active slot.
            if (_selectedProduct == null) return;
            if (_activeSlot == null) return;

            // Replaces any earlier pending product for this slot; nothing reaches Revit until
            // CREATE.
            _pendingBindings[_activeSlot.ParameterName] = _selectedProduct;
            // The active slot is cleared, so the next binding needs a new slot click.
            _activeSlot = null;

            RenderBoxSlotList();
            UpdateFixButton();
            UpdateCreateButton();
        }

        /// <summary>
        /// Sets the CREATE and slots-tab state from the mode, the selections and the busy flag.
        /// </summary>
        private void UpdateCreateButton()
        {
            if (createBtn == null) return;
            // While Revit work is queued, CREATE stays off, and the tab state is left as it is.
            if (_revitOperationInProgress)
            {
                createBtn.IsEnabled = false;
                return;
            }

            // The feeder-slot tab is available only in feeder mode with a selected feeder
            // that exposes at least one slot.
            if (feederSlotsTab != null)
            {
                // The slots tab needs feeder mode, a feeder and at least one slot.
                feederSlotsTab.IsEnabled = feederRadio?.IsChecked == true
                    && _selectedFeeder != null
                    && _boxSlots.Count > 0;
                // A checked but disabled slots tab switches back to the product tab.
                if (!feederSlotsTab.IsEnabled && feederSlotsTab.IsChecked == true)
                    productInfoTab.IsChecked = true;
            }

            if (manualRadio?.IsChecked == true)
            {
                // Manual placement needs a chosen family type.
                createBtn.IsEnabled = _selectedProduct != null;
            }
            else if (feederRadio?.IsChecked == true)
            {
                // Feeder mode needs a feeder, something to write (a binding or a dirty editable
                // gap), and valid positions.
                bool hasDirtyDistances = _distanceParams.Any(d => d.IsDirty && d.IsCustomizable);
                createBtn.IsEnabled = _selectedFeeder != null
                                      && (_pendingBindings.Count > 0 || hasDirtyDistances)
                                      && AreWindowPositionsValid();
            }
            else
            {
                createBtn.IsEnabled = false;
            }
        }

        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Read here again rather than relying on the button state.
            bool manual = manualRadio.IsChecked == true;
            bool feeder = feederRadio.IsChecked == true;

            // Neither or both modes checked does nothing.
            if (manual == feeder) return;

            if (manual)
            {
                if (_selectedProduct == null) return;
                ManualInsert(_selectedProduct);
                return;
            }

            if (feeder)
            {
                if (_selectedFeeder == null) return;
                // Mirrors the CREATE enable rule, so an empty commit is never queued.
                if (_pendingBindings.Count == 0
                    && !_distanceParams.Any(d => d.IsDirty && d.IsCustomizable)) return;
                CommitFeederBindings();
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
            => Close();

        // ============================================================
        // MANUAL INSERT
        // ============================================================

        /// <summary>
        /// Loads the family symbol and asks Revit to enter family-instance placement mode,
        /// letting the user click on the model to position the TOB.
        /// </summary>
        private void ManualInsert(BusbarPluginProduct product)
        {
            // Hides the form while Revit loads the family and starts placement.
            Hide();
            EnqueueRevitOperation(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    // Without a document the operation returns and the form stays hidden.
                    if (doc == null) return;

                    string groupName  = _activeGroup?.ProductGroupName ?? string.Empty;
                    string familyName = FamilyFileResolver.ResolveFamilyName(product) ?? product.ProductName;
                    string symbolName = product.ProductSymbolName;

                    FamilySymbol symbol;
                    // Loading and activating the type in its own transaction, which is committed
                    // before placement is requested.
                    using (var t = new Transaction(doc, "VELVEREN - Load TOB Family")) {
                        t.Start();
                        try {
                            symbol = RevitHelper.LoadFamilySymbol(doc, familyName, symbolName, groupName);
                            if (symbol != null && !symbol.IsActive) symbol.Activate();
                            t.Commit();
                        } catch {
                            if (t.HasStarted() && t.GetStatus() != TransactionStatus.RolledBack) t.RollBack();
                            throw;
                        }
                    }
                    // An unloaded type shows a warning and brings the form back.
                    if (symbol == null)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            VELVERENDialog.ShowWarning(
                                $"Could not load type '{symbolName}' from family '{familyName}'.",
                                "Place Tap-Off Box");
                            Show();
                            Activate();
                        });
                        return;
                    }

                    // Hand the type to Revit's native instance-placement flow.
                    app.ActiveUIDocument.PostRequestForElementTypePlacement(symbol);

                    // PostRequestForElementTypePlacement only posts the request; Revit starts
                    // placement after this handler returns, so the form closes now.
                    Dispatcher.Invoke(() => Close());
                }
                catch (Exception ex)
                {
                    // Errors are reported and the form is shown again for another try.
                    Dispatcher.Invoke(() =>
                    {
                        VELVERENDialog.ShowErrorWithReport(
                            ex,
                            "An error occurred while placing the Tap-Off Box.",
                            "Place Tap-Off Box Error",
                            "ManualInsert path",
                            errorCode: "BBP-UI-002");
                        Show();
                    });
                }
            });
        }

        // ============================================================
        // FEEDER BINDINGS
        // ============================================================

        private bool AreWindowPositionsValid()
        {
            // With no gap edits there is nothing to check, even if the length is unknown.
            if (!_distanceParams.Any(d => d.IsDirty)) return true;
            // Edits cannot be validated without a known length, so they are refused.
            if (_feederTotalLengthFt <= 0) return false;
            // Validate each side separately: every gap must be positive and the cumulative
            // span must stay inside the feeder.
            return _distanceParams
                .GroupBy(d => d.IsBack)
                .All(side => side.All(d => !double.IsNaN(d.CurrentValueFt)
                                           && !double.IsInfinity(d.CurrentValueFt)
                                           && d.CurrentValueFt > 0)
                             && side.Sum(d => d.CurrentValueFt) < _feederTotalLengthFt);
        }

        /// <summary>
        /// Snapshots pending bindings and dirty gaps, then queues one transaction that writes them
        /// all or nothing.
        /// </summary>
        private void CommitFeederBindings()
        {
            // Invalid positions block the commit with a message and leave the form as it is.
            if (!AreWindowPositionsValid())
            {
                feederInfoLabel.Text = "Window positions must remain inside the feeder. Check the PA/PB distances.";
                return;
            }

            // Snapshot the bindings + dirty distances on the UI thread, then queue one short
            // transaction.
            var bindings = _pendingBindings.Select(kv =>
            {
                // Look up by parameter name.
                var slot = _boxSlots.FirstOrDefault(s =>
                    string.Equals(s.ParameterName, kv.Key, StringComparison.OrdinalIgnoreCase));
                // The Parameter found at pick time is used; if the slot is gone, the name is
                // looked up on the feeder inside the transaction.
                return new { SlotName = kv.Key, Product = kv.Value, Param = slot?.Parameter };
            }).ToList();

            // The feeder and group are captured now; the queued lambda does not read the fields
            // later.
            var feeder = _selectedFeeder;
            string groupName = _activeGroup?.ProductGroupName ?? string.Empty;

            // Snapshot every dirty distance param while still on the UI thread; the Revit
            // handler runs later and must not touch the live UI collections.
            var distanceDirty = _distanceParams
                .Where(d => d.IsDirty && d.IsCustomizable)
                .Select(d => new
                {
                    // Include Back-ness in the label so the error report tells which side failed.
                    Label                = "P" + d.Letter + (d.IsBack ? " Back" : string.Empty),
                    NewValueFt           = d.CurrentValueFt,
                    SpecialEditionParam  = d.SpecialEditionParam,
                    CustomValueParam     = d.CustomValueParam
                })
                .ToList();

            // All writes run in the Revit API context inside a single transaction.
            EnqueueRevitOperation(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return;
                    // A deleted feeder, or one in another document, stops the commit with a
                    // message asking for a new pick.
                    if (feeder == null || !feeder.IsValidObject || !feeder.Document.Equals(doc))
                        throw new InvalidOperationException(
                            "The feeder is no longer available in the active document. Select it again.");

                    // Counters feed the failure message; any failure rolls everything back below.
                    int applied = 0, failed = 0;
                    var failures = new List<string>();

                    // One transaction covers gap writes and slot bindings.
                    using (var t = new Transaction(doc, "VELVEREN - Place TOB on Feeder")) {
                        t.Start();
                        try
                        {
                            // 1) Write custom-distance param values + enable flags.
                            foreach (var d in distanceDirty)
                        {
                            try
                            {
                                // The Special Edition switch is set to 1 only if it is writable,
                                // is an integer and is not already 1; a refused Set counts as a
                                // failure.
                                if (d.SpecialEditionParam != null
                                    && !d.SpecialEditionParam.IsReadOnly
                                    && d.SpecialEditionParam.StorageType == StorageType.Integer
                                    && d.SpecialEditionParam.AsInteger() != 1
                                    && !d.SpecialEditionParam.Set(1))
                                    throw new InvalidOperationException("Cannot enable the custom distance.");
                                // The custom value is written only if it is writable, is a double
                                // and differs by more than 1e-9 ft.
                                if (d.CustomValueParam != null
                                    && !d.CustomValueParam.IsReadOnly
                                    && d.CustomValueParam.StorageType == StorageType.Double
                                    && Math.Abs(d.CustomValueParam.AsDouble() - d.NewValueFt) > 1e-9
                                    && !d.CustomValueParam.Set(d.NewValueFt))
                                    throw new InvalidOperationException("Cannot set the custom distance.");
                            }
                            catch (Exception ex)
                            {
                                failures.Add($"{d.Label}: distance write failed ({ex.Message})");
                                failed++;
                            }
                        }

                        // 2) Load the family type requested for each pending slot and assign it
                        //    to the Box parameter on the feeder element.
                            foreach (var b in bindings)
                        {
                            // The family name falls back to the product name, as in ManualInsert.
                            string familyName = FamilyFileResolver.ResolveFamilyName(b.Product) ?? b.Product.ProductName;
                            string symbolName = b.Product.ProductSymbolName;
                            // Types are loaded into the project inside the same transaction, so a
                            // rollback also undoes the load.
                            FamilySymbol symbol = RevitHelper.LoadFamilySymbol(doc, familyName, symbolName, groupName);
                            if (symbol == null)
                            {
                                failures.Add($"{b.SlotName}: type '{symbolName}' in family '{familyName}' could not be loaded");
                                failed++;
                                continue;
                            }
                            if (!symbol.IsActive)
                            {
                                symbol.Activate();
                            }

                            // A slot parameter must be writable and hold an ElementId.
                            Parameter slotParam = b.Param ?? feeder.LookupParameter(b.SlotName);
                            if (slotParam == null || slotParam.IsReadOnly || slotParam.StorageType != StorageType.ElementId)
                            {
                                failures.Add($"{b.SlotName}: parameter unavailable or read-only on feeder");
                                failed++;
                                continue;
                            }

                            // A refused Set throws, which rolls back the transaction and shows the
                            // error report.
                            if (slotParam.AsElementId() != symbol.Id
                                && !slotParam.Set(symbol.Id))
                                throw new InvalidOperationException(
                                    "Cannot bind the selected box type to " + b.SlotName);
                        // Counts slots that now hold the requested type, including those that
                        // already did.
                        applied++;
                        }

                        if (failed > 0)
                            // Abort the entire transaction on any failure so the feeder is
                            // never left half-updated.
                            throw new InvalidOperationException(string.Join("\n", failures));
                        else
                        {
                            // Regenerate so the new box types visibly land on the feeder.
                            doc.Regenerate();
                            // A commit that does not end Committed is treated as an error.
                            if (t.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit could not commit the feeder changes.");
                        }
                        }
                        catch {
                            // The rollback also covers failures thrown before the commit; the
                            // exception is then rethrown to the outer handler.
                            if (t.HasStarted() && t.GetStatus() != TransactionStatus.RolledBack) t.RollBack();
                            throw;
                        }
                    }

                    // On success the form closes; the feeder already shows the new types.
                    Dispatcher.Invoke(() =>
                    {
                        if (failed > 0)
                        {
                            VELVERENDialog.ShowWarning(
                                $"Slot bindings applied: {applied}\nFailed: {failed}\n - " + string.Join("\n - ", failures.Take(8))
                                + (failures.Count > 8 ? "\n - ..." : ""),
                                "Place Tap-Off Box");
                        }
                        Close();
                    });
                }
                catch (Exception ex)
                {
                    // The form stays open with its pending state, so the user can adjust and
                    // retry.
                    Dispatcher.Invoke(() =>
                    {
                        VELVERENDialog.ShowErrorWithReport(
                            ex,
                            "An error occurred while binding Tap-Off Boxes to the feeder.",
                            "Place Tap-Off Box Error",
                            "CommitFeederBindings path",
                            errorCode: "BBP-UI-002");
                    });
                }
            });
        }

        // One shared HttpClient for product image downloads.
        private static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// One window gap, together with the feeder parameters that override it.
        /// </summary>
        private class DistanceParam
        {
            /// <summary>
            /// PA, PB, … in order from the row's starting edge.
            /// </summary>
            public string Letter { get; set; }
            public bool IsBack { get; set; }
            public double DefaultValueFt { get; set; }
            /// <summary>
            /// The live value in feet, changed by inline edits and drags; it starts equal to the
            /// value read from the feeder.
            /// </summary>
            public double CurrentValueFt { get; set; }
            /// <summary>
            /// Set on committed edits and finished drags; dirty editable gaps are written on
            /// CREATE.
            /// </summary>
            public bool IsDirty { get; set; }
            /// <summary>
            /// Integer switch that CREATE sets to 1 so the custom value takes effect.
            /// </summary>
            public Parameter SpecialEditionParam { get; set; }
            /// <summary>
            /// Double parameter that receives CurrentValueFt on CREATE.
            /// </summary>
            public Parameter CustomValueParam { get; set; }

            // A gap can be edited only when both the integer switch and the length value are
            // writable on the feeder.
            public bool IsCustomizable =>
                SpecialEditionParam != null
                && CustomValueParam != null
                && !SpecialEditionParam.IsReadOnly
                && !CustomValueParam.IsReadOnly
                && SpecialEditionParam.StorageType == StorageType.Integer
                && CustomValueParam.StorageType == StorageType.Double;

            /// <summary>
            /// The click handlers set this on one gap at a time.
            /// </summary>
            public bool IsEditing { get; set; }
        }

        /// <summary>
        /// One Box parameter on the picked feeder and its place in the layout.
        /// </summary>
        private class BoxSlot
        {
            /// <summary>
            /// The key for pending bindings, compared ignoring case.
            /// </summary>
            public string ParameterName { get; set; }
            /// <summary>
            /// The parameter from the feeder at pick time; CREATE writes the chosen type's id to
            /// it.
            /// </summary>
            public Parameter Parameter { get; set; }
            /// <summary>
            /// The mounted type matched to a catalog product; null for an empty or unmatched slot.
            /// </summary>
            public BusbarPluginProduct ExistingProduct { get; set; }
            /// <summary>
            /// Distance along the feeder in feet; zero makes its row fall back to even spacing.
            /// </summary>
            public double PositionFromLeftFt { get; set; }
            /// <summary>
            /// Marks the slot as a Back window; without a side override, Back slots go in the top
            /// row.
            /// </summary>
            public bool IsBack { get; set; }
        }
    }
}
