/*
 * Lets the user choose how a straight busbar segment is split: standard splitting with a family
 * from the group's standard list, or tolerance splitting with an authorised family and a
 * maximum-length preset. The constructor filters PluginDataStore's split lengths, products and
 * product groups by the given group id to fill three combo boxes. Any change of mode or family
 * refreshes a preview that shows product pictures (embedded Base64 or downloaded from a URL) or,
 * when a product has no pictures but has a model URL, a 3D model in a WebView2-hosted viewer page.
 * Apply validates the choice, writes UseCustom, MaxLengthMm and SelectedFamily, and closes with
 * DialogResult true.
 */
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Choose a splitting method for a straight segment.
    /// - Standard Splitting: segment into the standard straight-segment length using the group's standard family.
    /// - Tolerance Splitting: break any oversized segment down using an authorised family,
    ///   until no segment exceeds <see cref="MaxLengthMm"/>.
    /// </summary>
    public partial class CustomSplitForm : Window
    {
        /// <summary>
        /// Index into _pictures of the picture on screen; ShowPicture clamps it to the list bounds.
        /// </summary>
        private int _picIndex;
        /// <summary>
        /// Incremented by every ShowPicture call; a download keeps the value it started with and
        /// only sets the image if it still matches. For example, a download starts under id 5, the
        /// user clicks next (id 6), and the late result for 5 is dropped.
        /// </summary>
        private int _imageRequestId;
        /// <summary>
        /// Catalog URL of the product currently previewed, read by CatalogBtn_Click.
        /// </summary>
        private string _catalogUrl;
        /// <summary>
        /// Set only after InitWebView2Async finishes, so the viewer's CoreWebView2 is usable once
        /// this is true.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// Pending initialisation shared by overlapping ShowModelMode calls so only one environment
        /// is created; reset to null after a failure so the next attempt starts over.
        /// </summary>
        private Task _webViewInit;
        /// <summary>
        /// Product in the preview; the model toggle reuses it and ShowPhotoMode hides the photo
        /// stage when it is null.
        /// </summary>
        private BusbarPluginProduct _previewProduct;
        /// <summary>
        /// Address of the viewer page, taken from ServiceUrls with a built-in fallback;
        /// ShowModelMode appends the model and title query parameters.
        /// </summary>
        private static readonly string GlbViewerPageUrl = ServiceUrls.Get("SPLIT_GLB_VIEWER_URL",
            "https://viewer.example/busbar/structures/families/glb_models/glb_viewer.html");

        // True when tolerance-based splitting is chosen.
        public bool UseCustom { get; private set; }

        // Maximum individual segment length (mm) when tolerance splitting is chosen.
        public double MaxLengthMm { get; private set; }

        // The family chosen for the selected splitting method.
        public BusbarPluginProduct SelectedFamily { get; private set; }

        // Dedicated WebView2 user-data folder under the plugin data root (or the temp folder).
        private static string WebView2UserDataFolder
        {
            get
            {
                // Falls back to the temp folder when the plugin data root is null or empty.
                string root = !string.IsNullOrEmpty(StorageService.PluginDataRoot)
                    ? StorageService.PluginDataRoot
                    : System.IO.Path.GetTempPath();
                return System.IO.Path.Combine(root, ".webview2");
            }
        }

        /// <summary>
        /// productGroupId filters every list shown; productGroupName only changes the heading text.
        /// </summary>
        public CustomSplitForm(int productGroupId, string productGroupName)
        {
            InitializeComponent();

            // A blank group name gives the plain "Custom Split" heading.
            headingText.Text = string.IsNullOrWhiteSpace(productGroupName)
                ? "Custom Split"
                : productGroupName + " Split";
            subtitleText.Text = "Choose how this line is segmented.";

            // Populate the maximum-segment-length presets defined in the backend for this product group.
            var presets = (PluginDataStore.SplitLengths ?? new List<BusbarPluginSplitLength>())
                .Where(s => s != null && s.Status == true
                         && s.ProductsGroupId == productGroupId
                         && s.LengthMm != null)
                .OrderBy(s => s.SortIndex ?? int.MaxValue)
                .ToList();
            // Presets with no SortIndex sort last (int.MaxValue). Items are added in list order,
            // so a preset's index in presets is also its combo index.
            foreach (var preset in presets)
                lengthCombo.Items.Add(new LengthItem { Preset = preset });

            // Pre-select the preset flagged as default segmentation (IsDefaultSegmentation > 0),
            // falling back to the first preset only when none is flagged as default.
            var defaultPreset = presets.FirstOrDefault(p => p.IsDefaultSegmentation > 0);
            // With presets [A, B] where only B is flagged default, index 1 is selected; with none
            // flagged, index 0; with no presets, -1 (no selection).
            lengthCombo.SelectedIndex = defaultPreset != null
                ? presets.IndexOf(defaultPreset)
                : (lengthCombo.Items.Count > 0 ? 0 : -1);

            // Tolerance-splitting family selection: families that can segment a span down
            // below the maximum segment length
            // (ProductGroupId = productGroupId, AuthorisedFamily > 0, Status = 1).
            var toleranceFamilies = (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .Where(p => p != null && p.Status == 1
                         && p.ProductsGroupId == productGroupId
                         && p.AuthorisedFamily != null && p.AuthorisedFamily.Value > 0)
                .ToList();

            // The product group's standard product, if one is set.
            var group = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                .FirstOrDefault(g => g != null && g.Id == productGroupId);
            // A missing group or a StdId that is null or not positive leaves stdProduct null.
            var stdProduct = group?.StdId > 0
                ? (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                    .FirstOrDefault(p => p != null && p.Id == group.StdId.Value)
                : null;

            // Standard-splitting family selection: the group's standard product plus
            // the non-authorised "Plug-In Feeder" products of the group.
            var standardFamilies = new List<BusbarPluginProduct>();
            // The standard product goes first so that selecting index 0 below picks it.
            if (stdProduct != null) standardFamilies.Add(stdProduct);
            // Feeder products that are authorised, or that are the standard product itself, are
            // left out, so the standard product is not listed twice.
            standardFamilies.AddRange(
                (PluginDataStore.Products ?? new List<BusbarPluginProduct>()).Where(p =>
                    p != null && p.Status == 1 && p.ProductsGroupId == productGroupId
                    && string.Equals((p.ProductDescription ?? "").Trim(), "Plug-In Feeder",
                                     StringComparison.OrdinalIgnoreCase)
                    && !(p.AuthorisedFamily != null && p.AuthorisedFamily.Value > 0)
                    && (stdProduct == null || p.Id != stdProduct.Id)));

            foreach (var f in standardFamilies)
                standardFamilyCombo.Items.Add(new FamilyItem { Product = f });
            foreach (var f in toleranceFamilies)
                toleranceFamilyCombo.Items.Add(new FamilyItem { Product = f });

            // Each family combo starts on its first entry when it has any.
            if (standardFamilyCombo.Items.Count > 0) standardFamilyCombo.SelectedIndex = 0;
            if (toleranceFamilyCombo.Items.Count > 0) toleranceFamilyCombo.SelectedIndex = 0;

            // Tolerance splitting is disabled when no maximum-segment-length presets exist.
            if (lengthCombo.Items.Count == 0)
            {
                // Only an empty length list disables this option; the tolerance family list does
                // not affect it.
                toleranceRadio.IsEnabled = false;
                toleranceRadio.ToolTip = "No maximum-segment-length presets are configured for this product group.";
            }

            // Initial preview for the family of whichever mode is checked.
            UpdatePreview(ActiveFamily());
            // Releases the WebView2 control when the window closes; any error while disposing is
            // ignored.
            Closed += (s, e) => { try { this.previewModel3d.Dispose(); } catch { } };
        }

        /// <summary>
        /// Returns null when the active combo is empty or has no selection.
        /// </summary>
        private BusbarPluginProduct ActiveFamily()
        {
            // Null-conditional access because this can run before InitializeComponent has assigned
            // the named controls.
            var combo = (toleranceRadio?.IsChecked == true) ? toleranceFamilyCombo : standardFamilyCombo;
            return (combo?.SelectedItem as FamilyItem)?.Product;
        }

        private void Mode_Changed(object sender, RoutedEventArgs e)
        {
            // This fires during InitializeComponent before the named fields are assigned,
            // so guard against the early call.
            if (standardPanel == null || tolerancePanel == null) return;
            var tol = toleranceRadio.IsChecked == true;
            standardPanel.IsEnabled = !tol;
            tolerancePanel.IsEnabled = tol;
            // Clears a validation message left by an earlier Apply.
            if (statusText != null) statusText.Text = "";
            UpdatePreview(ActiveFamily());
        }

        /// <summary>
        /// Both family combos share this handler; it re-reads the active mode's family instead of
        /// using sender, so the preview always matches the checked mode.
        /// </summary>
        private void FamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview(ActiveFamily());
        }

        // --- Photo / 3D preview ---

        private void UpdatePreview(BusbarPluginProduct product)
        {
            // Kept for the photo/model toggles, which act on the current product.
            _previewProduct = product;

            // No family selected: only the placeholder remains visible.
            if (product == null)
            {
                previewPlaceholder.Visibility = Visibility.Visible;
                photoStage.Visibility = Visibility.Collapsed;
                modelStage.Visibility = Visibility.Collapsed;
                previewTitle.Text = "Product preview";
                previewNumber.Text = "";
                previewDescription.Text = "";
                catalogBar.Visibility = Visibility.Collapsed;
                return;
            }

            previewPlaceholder.Visibility = Visibility.Collapsed;
            previewTitle.Text = string.IsNullOrWhiteSpace(product.ProductNickname)
                ? (product.ProductName ?? "Product")
                : product.ProductNickname;
            previewNumber.Text = string.IsNullOrWhiteSpace(product.ProductNumber)
                ? ""
                : "Product no: " + product.ProductNumber;
            previewDescription.Text = product.ProductDescription ?? "";

            // The catalog bar shows whenever a URL exists; CatalogBtn_Click checks whether it is a
            // usable http/https address.
            _catalogUrl = product.CatalogUrl;
            catalogBar.Visibility = string.IsNullOrWhiteSpace(_catalogUrl)
                ? Visibility.Collapsed : Visibility.Visible;

            // Pictures available?
            LoadPictures(product);

            // Decide initial mode: show 3D only when there are no pictures but a model exists.
            bool hasPictures = _pictures.Count > 0;
            // Pictures win over the model: 0 pictures plus a model URL opens 3D; pictures with or
            // without a model open photos; neither opens photo mode showing the "no photo" text.
            bool hasModel = !string.IsNullOrWhiteSpace(product.GlbModelUrl);

            if (!hasPictures && hasModel)
                ShowModelMode(product);
            else
                ShowPhotoMode();
        }

        /// <summary>
        /// Replaced per product by LoadPictures; never set to null.
        /// </summary>
        private List<BusbarPluginProductPicture> _pictures = new List<BusbarPluginProductPicture>();

        /// <summary>
        /// Keeps the product's active pictures that have Base64 data or an image-like URL, ordered
        /// by SortIndex, then shows the first.
        /// </summary>
        private void LoadPictures(BusbarPluginProduct product)
        {
            _picIndex = 0;
            _pictures = (PluginDataStore.ProductPictures ?? new List<BusbarPluginProductPicture>())
                .Where(p => p != null && p.ProductId == product.Id && p.Status
                            && (!string.IsNullOrWhiteSpace(p.Base64) || IsLikelyImageUrl(p.PictureUrl)))
                .OrderBy(p => p.SortIndex)
                .ToList();

            // Fall back to the product's picture URL.
            if (_pictures.Count == 0 && IsLikelyImageUrl(product.ProductPictureUrl))
                _pictures = new List<BusbarPluginProductPicture>
                {
                    new BusbarPluginProductPicture
                    {
                        // A synthetic one-picture entry built from the product's own picture URL,
                        // used only when no stored picture qualifies.
                        ProductId = product.Id, PictureUrl = product.ProductPictureUrl,
                        SortIndex = 0, IsMain = true, Status = true
                    }
                };

            // Previous/next buttons appear only when there is more than one picture.
            photoNavPanel.Visibility = _pictures.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            ShowPicture(0);
        }

        /// <summary>
        /// Judges by the file extension of the last path segment after removing the query and
        /// fragment. "img/a.PNG?v=2" gives ".png" and true; "img/" or "img/file" give false.
        /// </summary>
        private static bool IsLikelyImageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            string t = url.Trim();
            if (t.EndsWith("/")) return false;
            string name = t.Split('?', '#')[0].Split('/').LastOrDefault() ?? "";
            int dot = name.LastIndexOf('.');
            if (dot < 0) return false;
            string ext = name.Substring(dot).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg"
                   || ext == ".gif" || ext == ".bmp" || ext == ".webp";
        }

        /// <summary>
        /// Clears the old image and bumps the request id before anything else, so a pending
        /// download for a previous picture can no longer apply.
        /// </summary>
        private void ShowPicture(int index)
        {
            previewImage.Source = null;
            _imageRequestId++;
            if (_pictures.Count == 0)
            {
                noPhotoText.Visibility = Visibility.Visible;
                photoCounter.Text = "";
                return;
            }

            noPhotoText.Visibility = Visibility.Collapsed;
            // Clamps rather than wraps: with 3 pictures, index 3 becomes 2 and index -1 becomes 0;
            // the counter then reads "3/3" or "1/3".
            _picIndex = Math.Max(0, Math.Min(index, _pictures.Count - 1));
            photoCounter.Text = string.Format("{0}/{1}", _picIndex + 1, _pictures.Count);

            var pic = _pictures[_picIndex];
            if (!string.IsNullOrWhiteSpace(pic.Base64))
            {
                // Decoding runs synchronously; malformed Base64 or undecodable image bytes fall
                // back to the "no photo" text.
                try { previewImage.Source = BitmapFromBase64(pic.Base64); }
                catch { ShowNoPhoto(); }
            }
            else if (!string.IsNullOrWhiteSpace(pic.PictureUrl))
            {
                // Not awaited; the method handles its own errors and checks the request id itself.
                _ = LoadImageFromUrlAsync(pic.PictureUrl);
            }
        }

        private void ShowNoPhoto()
        {
            previewImage.Source = null;
            noPhotoText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// With the clamp in ShowPicture, Previous on the first picture and Next on the last just
        /// reload the same picture.
        /// </summary>
        private void PhotoPrevBtn_Click(object sender, RoutedEventArgs e) { ShowPicture(_picIndex - 1); }
        private void PhotoNextBtn_Click(object sender, RoutedEventArgs e) { ShowPicture(_picIndex + 1); }

        /// <summary>
        /// The request id is read before the first await, while still on the UI thread that called
        /// ShowPicture. Any failure (10-second timeout, HTTP error, unreadable image) shows "no
        /// photo" only if the request is still current.
        /// </summary>
        private async Task LoadImageFromUrlAsync(string url)
        {
            int request = _imageRequestId;
            try
            {
                byte[] bytes;
                using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    bytes = await client.GetByteArrayAsync(url).ConfigureAwait(false);
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
                    // afterwards does not affect the image.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    // Freezing makes the bitmap usable from the UI thread even though it was
                    // created on another thread.
                    bmp.Freeze();
                    Dispatcher.Invoke(() => { if (request == _imageRequestId) previewImage.Source = bmp; });
                }
            }
            catch { Dispatcher.Invoke(() => { if (request == _imageRequestId) ShowNoPhoto(); }); }
        }

        /// <summary>
        /// Throws on invalid Base64 or image data; ShowPicture catches this.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage BitmapFromBase64(string base64)
        {
            byte[] bytes = Convert.FromBase64String(base64);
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

        private void PhotoToggle_Click(object sender, RoutedEventArgs e) { ShowPhotoMode(); }

        private void ShowPhotoMode()
        {
            // Photo mode with no product keeps the photo stage hidden.
            photoStage.Visibility = _previewProduct == null ? Visibility.Collapsed : Visibility.Visible;
            modelStage.Visibility = Visibility.Collapsed;
            SetActiveToggle(photoToggle, modelToggle);

            // Release the 3D viewer while it is hidden by navigating it to a blank page.
            try { if (_webViewReady) previewModel3d.CoreWebView2.Navigate("about:blank"); } catch { }
        }

        private void ModelToggle_Click(object sender, RoutedEventArgs e) { ShowModelMode(_previewProduct); }

        /// <summary>
        /// async void because it is started from UpdatePreview and a click handler. Errors after
        /// the model-URL check are caught below, and the viewer is only hidden on failure.
        /// </summary>
        private async void ShowModelMode(BusbarPluginProduct product)
        {
            if (product == null) return;
            photoStage.Visibility = Visibility.Collapsed;
            modelStage.Visibility = Visibility.Visible;
            previewPlaceholder.Visibility = Visibility.Collapsed;
            SetActiveToggle(modelToggle, photoToggle);

            string glbUrl = product.GlbModelUrl ?? string.Empty;
            // Reached from the model toggle when the product has no model URL.
            if (string.IsNullOrWhiteSpace(glbUrl))
            {
                noModelText.Text = "No 3D model available for this product.";
                noModelText.Visibility = Visibility.Visible;
                previewModel3d.Visibility = Visibility.Collapsed;
                return;
            }

            noModelText.Visibility = Visibility.Collapsed;
            previewModel3d.Visibility = Visibility.Visible;

            // Open the hosted viewer page and pass the model URL and title in its query string.
            try
            {
                // The first call starts initialisation; calls made while it is pending await the
                // same task.
                if (!_webViewReady)
                {
                    if (_webViewInit == null)
                        _webViewInit = InitWebView2Async();

                    await _webViewInit;
                }

                string safeUrl = glbUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? "https://" + glbUrl.Substring(7)
                    : glbUrl;
                string title = product.ProductName ?? "3D Model";
                // Escaping keeps any '?' or '&' inside the model URL or title from breaking the
                // viewer's query string.
                string viewerUrl =
                    GlbViewerPageUrl + "?model=" + Uri.EscapeDataString(safeUrl)
                  + "&title=" + Uri.EscapeDataString(title);

                // Subscribed once per navigation; the handler removes itself when it first runs.
                previewModel3d.CoreWebView2.NavigationCompleted += OnModelNavigationCompleted;
                previewModel3d.CoreWebView2.Navigate(viewerUrl);
            }
            catch (Exception ex)
            {
                _webViewInit = null; // allow retry
                noModelText.Text = "3D viewer error: " + ex.GetType().Name + " — " + ex.Message;
                noModelText.Visibility = Visibility.Visible;
                previewModel3d.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Creates an environment with the default browser runtime and options but a dedicated
        /// user-data folder, then binds it to the control. Exceptions pass up to ShowModelMode's
        /// catch, and the ready flag stays false.
        /// </summary>
        private async Task InitWebView2Async()
        {
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, WebView2UserDataFolder, null);
            await previewModel3d.EnsureCoreWebView2Async(env);
            _webViewReady = true;
        }

        private void OnModelNavigationCompleted(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Unsubscribes first so the script is injected once per model navigation.
            previewModel3d.CoreWebView2.NavigationCompleted -= OnModelNavigationCompleted;
            try
            {
                // Injects a style that hides every element whose id or class contains "explode",
                // case-insensitively. The script's task is not awaited, and only synchronous
                // errors are caught.
                previewModel3d.CoreWebView2.ExecuteScriptAsync(
                    "(function(){"
                  + "var s=document.createElement('style');"
                  + "s.textContent='[id*=\"explode\" i],[class*=\"explode\" i]{display:none !important;}';"
                  + "document.head.appendChild(s);"
                  + "})();");
            }
            catch { }
        }

        /// <summary>
        /// FindResource throws if either brush key is missing from the resources.
        /// </summary>
        private void SetActiveToggle(Button active, Button inactive)
        {
            var red = (System.Windows.Media.Brush)FindResource("VELVERENRedBrush");
            var grey = (System.Windows.Media.Brush)FindResource("VELVERENTextMidBrush");
            active.Background = System.Windows.Media.Brushes.White;
            active.Foreground = red;
            inactive.Background = System.Windows.Media.Brushes.Transparent;
            inactive.Foreground = grey;
        }

        private void CatalogBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only absolute http or https addresses are opened; anything else does nothing.
            if (!string.IsNullOrWhiteSpace(_catalogUrl)
                && Uri.TryCreate(_catalogUrl.Trim(), UriKind.Absolute, out Uri catalogUri)
                && (catalogUri.Scheme == Uri.UriSchemeHttp || catalogUri.Scheme == Uri.UriSchemeHttps))
            {
                try { Process.Start(catalogUri.AbsoluteUri); }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Checks the family first, then, in tolerance mode only, the length. SelectedFamily is
        /// assigned before the length check, so a failed length check leaves it set while the
        /// dialog stays open.
        /// </summary>
        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            var tol = toleranceRadio.IsChecked == true;
            var fi = (tol ? toleranceFamilyCombo : standardFamilyCombo).SelectedItem as FamilyItem;
            if (fi?.Product == null)
            {
                statusText.Text = "Select a straight segment family.";
                return;
            }
            SelectedFamily = fi.Product;

            if (tol)
            {
                var li = lengthCombo.SelectedItem as LengthItem;
                if (li?.Preset?.LengthMm == null)
                {
                    statusText.Text = "Select a maximum segment length.";
                    return;
                }
                UseCustom = true;
                MaxLengthMm = li.Preset.LengthMm.Value;
            }
            else
            {
                // MaxLengthMm is left as it was in standard mode.
                UseCustom = false;
            }

            // Result true marks a completed choice; Cancel sets false.
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Combo text for a split-length preset, using invariant culture and up to two decimals.
        /// LengthMm 3000 with LengthFt 9.84 shows "9.84 ft  (3000 mm)"; with no LengthFt, "3000
        /// mm".
        /// </summary>
        private sealed class LengthItem
        {
            public BusbarPluginSplitLength Preset { get; set; }

            public override string ToString()
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                string mm = Preset?.LengthMm?.ToString("0.##", inv);
                if (Preset?.LengthFt == null) return mm + " mm";
                return Preset.LengthFt.Value.ToString("0.##", inv) + " ft  (" + mm + " mm)";
            }
        }

        /// <summary>
        /// Combo text for a family: the nickname when set, otherwise the name, otherwise empty.
        /// </summary>
        private sealed class FamilyItem
        {
            public BusbarPluginProduct Product { get; set; }
            public override string ToString()
                => string.IsNullOrWhiteSpace(Product?.ProductNickname)
                    ? (Product?.ProductName ?? "")
                    : Product.ProductNickname;
        }
    }
}
