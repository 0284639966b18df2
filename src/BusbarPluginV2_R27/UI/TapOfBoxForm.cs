/*
 * Shows a selected tap-off box product (name, description, pictures and dimensions in millimetres)
 * and handles the switch between manual placement and fixing to a picked feeder. Family types and
 * box dimensions come from Revit. That work is queued through EnqueueRevitOperation, runs one item
 * at a time through TapOfBoxEventHandler, and sends results back to the window through
 * Dispatcher.Invoke. Counters and caches (_imageRequest, _tobDimsCache, _familyTypes) make sure a
 * late result only updates the screen if it is still current. Work is dropped once this form is no
 * longer the one held in Live.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BusbarPluginV2_R27.UI
{
    public partial class TapOfBoxForm : Window
    {
        /// <summary>
        /// Builds the family type list from two sources: the family file's own types, plus the
        /// loaded FamilySymbols in the active project whose family name matches. The HashSet merges
        /// duplicates, but only on exact ordinal matches.
        /// </summary>
        private void LoadFamilyTypes(UIApplication app, BusbarPluginProduct product)
        {
            var types = new HashSet<string>(StringComparer.Ordinal);
            bool fileRead = false;
            Document familyDocument = null;
            try
            {
                // Any failure while resolving, fetching or opening the file is swallowed, and
                // fileRead stays false so the list falls back to the types loaded in the project.
                string familyPath = FamilyFileResolver.ResolveFamilyRfaPath(product, _activeGroup?.ProductGroupName);
                FamilyFileResolver.EnsureOnDisk(product, familyPath, out _, false);
                if (!string.IsNullOrWhiteSpace(familyPath) && File.Exists(familyPath))
                {
                    familyDocument = app.Application.OpenDocumentFile(familyPath);
                    // fileRead is set only when the opened file is a family document, even if it
                    // has no named types.
                    if (familyDocument.IsFamilyDocument)
                    {
                        foreach (FamilyType type in familyDocument.FamilyManager.Types)
                            if (!string.IsNullOrWhiteSpace(type.Name)) types.Add(type.Name);
                        fileRead = true;
                    }
                }
            }
            catch { /* Loaded family fallback below. */ }
            finally { try { familyDocument?.Close(false); } catch { } }

            var document = app.ActiveUIDocument?.Document;
            if (document != null)
            {
                string familyName = FamilyFileResolver.ResolveFamilyName(product);
                foreach (FamilySymbol symbol in new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
                    if (symbol.FamilyName == familyName) types.Add(symbol.Name);
            }

            // Sorting is case-insensitive for display, while duplicates were removed
            // case-sensitively, so "A1" and "a1" both appear.
            var sorted = types.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            Dispatcher.Invoke(() =>
            {
                // Only lists read from the family file are cached. A fallback list from the
                // project is not cached, so the next selection tries the file again.
                if (fileRead && sorted.Count > 0) _familyTypes[product.Id] = sorted;

                // Warning choice, for example: no types found gives the read error; types only
                // from the project give the fallback note; a file list that contains the product's
                // symbol name, or has exactly one entry, gives no warning; otherwise the user is
                // asked to pick.
                string warning = sorted.Count == 0
                    ? "Family types could not be read. Check the family file and select the product again."
                    : !fileRead ? "Family file unavailable. Showing types already loaded in this project."
                                : sorted.Contains(product.ProductSymbolName) || sorted.Count == 1 ? string.Empty
                                : "Select a family type.";
                ShowFamilyTypes(product, sorted, warning);
            });
        }


        // ════════════════════════════════════════════════════════════════════
        //  RIGHT PANEL – product info + image
        // ════════════════════════════════════════════════════════════════════

        private void RenderSelectedProduct()
        {
            // A product from the tree selection wins over a catalog product. With neither, every
            // field is blanked.
            var info = _selectedProduct ?? _selectedCatalogProduct;
            productNameLabel.Text        = info?.ProductName        ?? string.Empty;
            productDescriptionBlock.Text = info?.ProductDescription ?? string.Empty;
            UpdateDimsLabel();
            LoadPictures(info);
            // Set after LoadPictures, so it replaces the "No image available" text that
            // ShowPicture writes when there is nothing to show.
            if (info == null) productImagePlaceholder.Text = "Select a product to view details";
        }

        /// <summary>
        /// Resets to the first picture and rebuilds _currentPictures for the given product. Only
        /// records with Status true are kept, the main picture comes first, then the rest by
        /// SortIndex.
        /// </summary>
        private void LoadPictures(BusbarPluginProduct product)
        {
            _picIndex = 0;

            if (product != null)
                _currentPictures = (PluginDataStore.ProductPictures ?? new List<BusbarPluginProductPicture>())
                    .Where(p => p != null && p.ProductId == product.Id && p.Status)
                    .OrderByDescending(p => p.IsMain)
                    .ThenBy(p => p.SortIndex)
                    .ToList();
            else
                _currentPictures = new List<BusbarPluginProductPicture>();

            // Fall back to the product's main picture if no records exist
            if (_currentPictures.Count == 0)
                if (!string.IsNullOrWhiteSpace(product?.ProductPictureUrl))
                    _currentPictures = new List<BusbarPluginProductPicture>
                    {
                        new BusbarPluginProductPicture { ProductId = product.Id, PictureUrl = product.ProductPictureUrl, SortIndex = 0, IsMain = true, Status = true }
                    };

            // The prev/next panel appears only when there are at least two pictures to step
            // through.
            imageNavPanel.Visibility = _currentPictures.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            ShowPicture(0);
        }

        /// <summary>
        /// Each call takes a new request number, so an earlier URL download that finishes later
        /// sees a mismatch and leaves the image alone.
        /// </summary>
        private void ShowPicture(int index)
        {
            int request = ++_imageRequest;
            productImage.Source     = null;
            // Clamps the index into range. With 3 pictures, index 5 becomes 2 and index -1 becomes
            // 0. With 0 pictures, Min gives -1 and Max lifts it to 0, which the empty branch below
            // then handles.
            _picIndex            = Math.Max(0, Math.Min(index, _currentPictures.Count - 1));
            imgCounter.Text      = string.Empty;
            imgPrevBtn.IsEnabled = _currentPictures.Count > 0 && _picIndex > 0;
            imgNextBtn.IsEnabled = _currentPictures.Count > 0 && _picIndex < _currentPictures.Count - 1;

            if (_currentPictures.Count == 0)
            {
                productImage.Source      = null;
                productImage.Visibility  = Visibility.Collapsed;
                productImagePlaceholder.Text       = "No image available";
                productImagePlaceholder.Visibility = Visibility.Visible;
                return;
            }

            imgCounter.Text = $"{_picIndex + 1}/{_currentPictures.Count}";
            var pic = _currentPictures[_picIndex];

            // 1. Base64 embedded data – fastest path.
            if (!string.IsNullOrWhiteSpace(pic.Base64))
            {
                try
                {
                    // Decoding runs on the UI thread. A malformed Base64 string throws inside
                    // BitmapFromBase64 and ends up in the catch below.
                    productImage.Source                = BitmapFromBase64(pic.Base64);
                    productImage.Visibility            = Visibility.Visible;
                    productImagePlaceholder.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    productImage.Visibility            = Visibility.Collapsed;
                    productImagePlaceholder.Text       = "Image could not be loaded";
                    productImagePlaceholder.Visibility = Visibility.Visible;
                }
                return;
            }

            // 2. URL – show placeholder then load async so UI thread does not block
            if (!string.IsNullOrWhiteSpace(pic.PictureUrl))
            {
                productImage.Source                = null;
                productImage.Visibility            = Visibility.Collapsed;
                productImagePlaceholder.Text       = "Loading...";
                productImagePlaceholder.Visibility = Visibility.Visible;
                // The task is deliberately not awaited. LoadImageFromUrlAsync reports back through
                // the dispatcher and checks that request is still the latest.
                _ = LoadImageFromUrlAsync(pic.PictureUrl, request);
                return;
            }

            // 3. Nothing available.
            productImage.Source                = null;
            productImage.Visibility            = Visibility.Collapsed;
            productImagePlaceholder.Text       = "No image available";
            productImagePlaceholder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Out-of-range indexes from these buttons are clamped by ShowPicture; the buttons are also
        /// disabled at either end.
        /// </summary>
        private void ImgPrevBtn_Click(object sender, RoutedEventArgs e) => ShowPicture(_picIndex - 1);
        private void ImgNextBtn_Click(object sender, RoutedEventArgs e) => ShowPicture(_picIndex + 1);

        /// <summary>
        /// Downloads the bytes with the shared _http client. After ConfigureAwait(false) the rest
        /// runs off the UI thread, so every change to a control goes through Dispatcher.Invoke.
        /// </summary>
        private async Task LoadImageFromUrlAsync(string url, int request)
        {
            try
            {
                byte[] bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
                using (var ms = new MemoryStream(bytes))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap stays usable
                    // after the MemoryStream is disposed at the end of the using block.
                    bmp.CacheOption   = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();  // Required: make it safe to use on the UI thread.

                    Dispatcher.Invoke(() =>
                    {
                        // Drops the result if the user has moved to another picture or product
                        // since the download started, or if this window has been replaced in Live.
                        if (request != _imageRequest || !ReferenceEquals(Live, this)) return;
                        productImage.Source                = bmp;
                        productImage.Visibility            = Visibility.Visible;
                        productImagePlaceholder.Visibility = Visibility.Collapsed;
                    });
                }
            }
            catch
            {
                // Any failure, whether network, HTTP status or image decoding, shows the error
                // text, with the same staleness check as the success path.
                Dispatcher.Invoke(() =>
                {
                    if (request != _imageRequest || !ReferenceEquals(Live, this)) return;
                    productImage.Source                = null;
                    productImage.Visibility            = Visibility.Collapsed;
                    productImagePlaceholder.Text       = "Image could not be loaded";
                    productImagePlaceholder.Visibility = Visibility.Visible;
                });
            }
        }

        /// <summary>
        /// Throws FormatException on invalid Base64 and lets WPF decoding errors through; the
        /// caller catches both. Freeze lets the bitmap be shared across threads.
        /// </summary>
        private static BitmapImage BitmapFromBase64(string base64)
        {
            byte[] bytes = System.Convert.FromBase64String(base64);
            using (var ms = new MemoryStream(bytes))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption   = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }

        /// <summary>
        /// Loads dimensions at most once per product-type key. The IsLoaded=false placeholder is
        /// stored before queueing, so a repeat call while loading only refreshes the label and
        /// queues nothing.
        /// </summary>
        private void EnsureTobDimensionsLoaded(BusbarPluginProduct product)
        {
            if (product == null) return;
            if (_tobDimsCache.ContainsKey(ProductTypeKey(product))) { UpdateDimsLabel(); return; }
            _tobDimsCache[ProductTypeKey(product)] = new TobDimensions { IsLoaded = false };
            UpdateDimsLabel();
            EnqueueRevitOperation(app =>
            {
                // Any exception from the Revit-side load is turned into a LoadFailed cache entry,
                // so the label does not stay stuck on "Loading".
                try { LoadTobDimensionsOnRevitThread(app, product); }
                catch { MarkDimsFailed(product); }
            });
        }

        /// <summary>
        /// Operations run one at a time in queue order. A new one starts right away only if none is
        /// running; otherwise the running one's completion picks it up.
        /// </summary>
        private void EnqueueRevitOperation(Action<UIApplication> operation)
        {
            _revitOperations.Enqueue(operation);
            if (!_revitOperationInProgress) StartNextRevitOperation();
        }

        private void StartNextRevitOperation()
        {
            // Once this window is no longer the live form, all queued work is dropped and nothing
            // more is raised.
            if (!ReferenceEquals(Live, this)) { _revitOperations.Clear(); return; }
            // The in-progress flag follows the queue. When the queue is empty it turns false and
            // the buttons below become usable again.
            _revitOperationInProgress = _revitOperations.Count > 0;
            UpdateCreateButton();
            UpdateFixButton();
            if (pickFeederBtn != null) pickFeederBtn.IsEnabled = !_revitOperationInProgress && feederRadio?.IsChecked == true;
            if (!_revitOperationInProgress) return;

            var operation = _revitOperations.Dequeue();
            // Only one operation is given to the shared handler at a time; the next is assigned
            // after this one's finally block posts back to the dispatcher.
            TapOfBoxEventHandler.Instance.Operation = app =>
            {
                try
                {
                    if (!ReferenceEquals(Live, this)) return;
                    // Guards against the user switching projects while the window is open. The
                    // operation runs only in the document this window was opened for; otherwise
                    // the window warns and closes.
                    if (_document == null || !_document.IsValidObject
                        || !Equals(app.ActiveUIDocument?.Document, _document))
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
                    // BeginInvoke queues the next step instead of calling it directly, so the
                    // following operation starts only after this one has fully returned to Revit.
                    Dispatcher.BeginInvoke((Action)StartNextRevitOperation);
                }
            };
            TapOfBoxEventHandler.Event?.Raise();
        }

        /// <summary>
        /// Runs in the Revit API context. The family symbol must be loaded and active before its
        /// type parameters can be read, so it is loaded inside a transaction. That commits the
        /// loaded family into the project.
        /// </summary>
        private void LoadTobDimensionsOnRevitThread(UIApplication app, BusbarPluginProduct product)
        {
            var document = app?.ActiveUIDocument?.Document;
            if (document == null) { MarkDimsFailed(product); return; }

            string groupName  = _activeGroup?.ProductGroupName ?? string.Empty;
            // Falls back to the product name when no family name can be resolved.
            string familyName = FamilyFileResolver.ResolveFamilyName(product) ?? product.ProductName;
            string symbolName = product.ProductSymbolName;

            FamilySymbol symbol = null;
            try
            {
                using (var transaction = new Transaction(document, "VELVEREN - Preview TOB Family"))
                {
                    transaction.Start();
                    try
                    {
                        symbol = RevitHelper.LoadFamilySymbol(document, familyName, symbolName, groupName);
                        if (symbol != null && !symbol.IsActive) symbol.Activate();
                        transaction.Commit();
                    }
                    catch
                    {
                        // Rolls back only a started, not-yet-rolled-back transaction, then
                        // rethrows so the outer catch marks the dimensions as failed.
                        if (transaction.HasStarted() && transaction.GetStatus() != TransactionStatus.RolledBack)
                            transaction.RollBack();
                        throw;
                    }
                }
            }
            catch { MarkDimsFailed(product); return; }

            if (symbol == null) { MarkDimsFailed(product); return; }

            // Values are in Revit internal length units (feet). 0 means the parameter is missing,
            // not a double, or unreadable.
            double wFt = ReadDoubleFromSymbol(symbol, "VELVEREN_TOB_Width");
            double dFt = ReadDoubleFromSymbol(symbol, "VELVEREN_TOB_Depth");
            double hFt = ReadDoubleFromSymbol(symbol, "VELVEREN_TOB_Height");

            // Fallback: open the family document directly to look up formula-driven parameters.
            if ((wFt <= 0 || dFt <= 0 || hFt <= 0))
            {
                Document familyDoc = null;
                try
                {
                    familyDoc = document.EditFamily(symbol.Family);
                    if (familyDoc != null)
                    {
                        var fm   = familyDoc.FamilyManager;
                        var type = fm?.Types.Cast<FamilyType>().FirstOrDefault(t => t.Name == symbolName);
                        if (type != null)
                        {
                            foreach (FamilyParameter p in fm.Parameters)
                            {
                                var pName = p?.Definition?.Name ?? string.Empty;
                                if (p.StorageType != StorageType.Double) continue;
                                double? val = type.AsDouble(p);
                                if (!val.HasValue || val.Value <= 0) continue;
                                // Fills only the dimensions still missing. Values already read
                                // from the symbol are kept even if the family holds different
                                // ones.
                                if      (pName == "VELVEREN_TOB_Width"  && wFt <= 0) wFt = val.Value;
                                else if (pName == "VELVEREN_TOB_Depth"  && dFt <= 0) dFt = val.Value;
                                else if (pName == "VELVEREN_TOB_Height" && hFt <= 0) hFt = val.Value;
                            }
                        }
                    }
                }
                catch { /* Dimensions genuinely unresolvable. */ }
                finally { try { familyDoc?.Close(false); } catch { } }
            }

            // One positive dimension is enough to count as loaded. Any missing ones stay 0 and
            // show as "0" mm in the label.
            bool anyResolved = wFt > 0 || dFt > 0 || hFt > 0;
            Dispatcher.Invoke(() =>
            {
                _tobDimsCache[ProductTypeKey(product)] = new TobDimensions { IsLoaded = true, LoadFailed = !anyResolved, WidthFt = wFt, DepthFt = dFt, HeightFt = hFt };
                // The label is refreshed only if the user still has this product type selected.
                if (Equals(ProductTypeKey(_selectedProduct), ProductTypeKey(product))) UpdateDimsLabel();
                // Redraws the slot list only when this product type sits in a pending binding or
                // an existing slot of the chosen feeder, since those rows may show its dimensions.
                bool assignedHere = _pendingBindings.Values.Any(p => Equals(ProductTypeKey(p), ProductTypeKey(product)))
                                    || _boxSlots.Any(s => Equals(ProductTypeKey(s?.ExistingProduct), ProductTypeKey(product)));
                if (assignedHere && _selectedFeeder != null) RenderBoxSlotList();
            });
        }

        /// <summary>
        /// Stores a loaded-but-failed entry so the product is not retried, and the label shows
        /// "unavailable" instead of "Loading".
        /// </summary>
        private void MarkDimsFailed(BusbarPluginProduct product)
        {
            if (product == null) return;
            Dispatcher.Invoke(() =>
            {
                _tobDimsCache[ProductTypeKey(product)] = new TobDimensions { IsLoaded = true, LoadFailed = true };
                if (Equals(ProductTypeKey(_selectedProduct), ProductTypeKey(product))) UpdateDimsLabel();
            });
        }

        private static double ReadDoubleFromSymbol(FamilySymbol symbol, string paramName)
        {
            try
            {
                var param = symbol?.LookupParameter(paramName);
                if (param == null || param.StorageType != StorageType.Double) return 0;
                return param.AsDouble();
            }
            catch { return 0; }
        }

        private void UpdateDimsLabel()
        {
            // Converts feet to whole millimetres at 304.8 mm per foot. For example, 0.5 ft becomes
            // 152.4 and prints as "152".
            string Mm(double ft) => (ft * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            if (productDimensionsLabel == null) return;
            if (_selectedProduct == null) { productDimensionsLabel.Text = string.Empty; return; }
            // No cache entry yet, or the IsLoaded=false placeholder from
            // EnsureTobDimensionsLoaded, both show the loading text.
            if (!_tobDimsCache.TryGetValue(ProductTypeKey(_selectedProduct), out var dims) || !dims.IsLoaded) { productDimensionsLabel.Text = "Loading dimensions from family..."; return; }
            if (dims.LoadFailed) { productDimensionsLabel.Text = "Dimensions unavailable on this family."; return; }
            productDimensionsLabel.Text = $"W × D × H:  {Mm(dims.WidthFt)} × {Mm(dims.DepthFt)} × {Mm(dims.HeightFt)} mm";
        }

        // ════════════════════════════════════════════════════════════════════
        //  MODE TOGGLE
        // ════════════════════════════════════════════════════════════════════

        private void ManualRadio_Checked(object sender, RoutedEventArgs e)
        {
            // The null checks let this handler run before every named control exists, as can
            // happen when a radio's Checked event fires while the XAML is loading.
            if (feederSlotsTab != null) feederSlotsTab.IsEnabled = false;
            if (productInfoTab != null) productInfoTab.IsChecked = true;
            // Manual mode drops all feeder state (feeder, slots, pending bindings, active slot),
            // so nothing picked in feeder mode carries over.
            _distanceParams.Clear();
            _selectedProduct        = null;
            _selectedCatalogProduct = null;
            ResetFamilyTypePicker();
            if (pickFeederBtn != null)      pickFeederBtn.IsEnabled = false;
            if (feederSlotsCard != null)    feederSlotsCard.Visibility = Visibility.Collapsed;
            if (fixToFeederBtn != null)     fixToFeederBtn.Visibility  = Visibility.Collapsed;
            if (feederInfoLabel != null)    feederInfoLabel.Text = string.Empty;
            _selectedFeeder = null;
            _boxSlots.Clear();
            _pendingBindings.Clear();
            _activeSlot = null;
            BuildProductTree();
            RenderSelectedProduct();
            UpdateFixButton();
            UpdateTreeEnabled();
            UpdateCreateButton();
        }

        private void FeederRadio_Checked(object sender, RoutedEventArgs e)
        {
            _selectedProduct        = null;
            _selectedCatalogProduct = null;
            ResetFamilyTypePicker();
            RenderSelectedProduct();
            // Picking stays disabled while a Revit operation is running; StartNextRevitOperation
            // turns it back on afterwards.
            if (pickFeederBtn != null)   pickFeederBtn.IsEnabled = !_revitOperationInProgress;
            if (fixToFeederBtn != null)  fixToFeederBtn.Visibility = Visibility.Visible;
            BuildProductTree();
            UpdateFixButton();
            UpdateTreeEnabled();
            UpdateCreateButton();
        }

        // ════════════════════════════════════════════════════════════════════
        //  FIX TO FEEDER
        // ════════════════════════════════════════════════════════════════════

        private void PickFeederBtn_Click(object sender, RoutedEventArgs e)
        {
            // The window is hidden so the user can click in the model. Every path in the queued
            // operation shows and activates it again, whether the pick succeeded, was cancelled or
            // failed.
            Hide();
            EnqueueRevitOperation(app =>
            {
                try
                {
                    // A cancelled or failed pick gives null, which just brings the window back
                    // without changing the selected feeder.
                    var picked = PickFeederElement(app);
                    Dispatcher.Invoke(() => { if (picked != null) ApplyPickedFeeder(picked); Show(); Activate(); });
                }
                catch { Dispatcher.Invoke(() => { Show(); Activate(); }); }
            });
        }

        private Element PickFeederElement(UIApplication app)
        {
            try
            {
                var uidoc  = app.ActiveUIDocument;
                var doc    = uidoc.Document;
                var pickRef = uidoc.Selection.PickObject(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    "Pick a plug-in feeder element");
                // Returns the element the user clicked in the active document.
                return doc.GetElement(pickRef);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            catch { return null; }
        }

        /// <summary>
        /// Removes a leading number and its following spaces, then collapses inner whitespace. For
        /// example, "  12  Busway   Feeder " becomes "Busway Feeder".
        /// </summary>
        private static string NormalizeFeederName(string name)
        {
            var cleaned = System.Text.RegularExpressions.Regex.Replace(name ?? string.Empty, @"^\s*\d+\s+", "");
            return System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Counts as windowed when the instance's family name, once normalized, matches an active
        /// catalog product (Status 1) by product name or resolved family name, and that product's
        /// normalized nickname is in the fixed list. The nickname comparison ignores case.
        /// </summary>
        private static bool IsWindowedFeeder(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi?.Symbol == null) return false;
            string family = NormalizeFeederName(fi.Symbol.FamilyName);
            // With no product list loaded the sequence is empty, so the result is false.
            return (PluginDataStore.Products?
                        .Where(p => p != null && p.Status == 1 && (
                            string.Equals(NormalizeFeederName(p.ProductName), family, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(NormalizeFeederName(FamilyFileResolver.ResolveFamilyName(p)), family, StringComparison.OrdinalIgnoreCase))) ?? Enumerable.Empty<BusbarPluginProduct>())
                    .Any(p => new[] { "Two Way Symmetric - 3+3 Window", "Two Way Symmetric - 2+2 Window", "Two Way Symmetric - 1+1 Window", "Two Way Asymmetric", "One Way Notr Right", "One Way Notr Left" }
                        .Contains(NormalizeFeederName(p.ProductNickname), StringComparer.OrdinalIgnoreCase));
        }
    }
}
