/*
 * Shows a dialog that lets the user choose how one busbar line is split. In standard mode the user
 * picks a family, and in maximum-length mode the user picks a family and a length preset. The
 * constructor fills three combo boxes from PluginDataStore, filtered by the product group id.
 * Every mode or family change goes through ActiveFamily into UpdatePreview, which shows either
 * that product's pictures or its GLB model in a WebView2 viewer page. Photo downloads are tagged
 * with _imageRequest so stale results are dropped. The WebView2 control is initialised lazily
 * through one shared task. Apply validates the choice, writes UseCustom, MaxLengthMm and
 * SelectedFamily, and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using WebViewEnvironment = Microsoft.Web.WebView2.Core.CoreWebView2Environment;
using BusbarPluginV2_R27.Services;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>Line segmentation form.
    /// Standard uses the group's standard straight families; the maximum-length mode uses a chosen family and a length preset.</summary>
    public partial class CustomSplitForm : Window
    {
        /// <summary>
        /// Position in _pictures of the photo on screen; ShowPicture keeps it within the list
        /// bounds.
        /// </summary>
        private int _picIndex;
        /// <summary>
        /// Generation counter bumped by every ShowPicture call. An async download captures the
        /// value at its start and applies its result only if the value is unchanged. For example, a
        /// load started at 3 is ignored if the user pressed next (making it 4) before it finished.
        /// </summary>
        private int _imageRequest;
        /// <summary>
        /// Catalog link of the previewed product, set by UpdatePreview and opened by
        /// CatalogBtn_Click.
        /// </summary>
        private string _catalogUrl;
        /// <summary>
        /// Set only after InitWebView2Async has finished, so CoreWebView2 may be used directly.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// In-flight WebView2 initialisation shared by repeated ShowModelMode calls, so the
        /// environment is created once. It is cleared on failure so the next attempt starts over.
        /// </summary>
        private Task _webViewInit;
        private List<BusbarPluginProductPicture> _pictures = new List<BusbarPluginProductPicture>();
        private BusbarPluginProduct _previewProduct;
        private const string GlbViewerPageUrl = "https://viewer.example/busbar/structures/families/glb_models/glb_viewer.html";
        /// <summary>
        /// WebView2 user data goes in a ".webview2" subfolder of the plugin data root, or of the
        /// temp path when that root is null or empty.
        /// </summary>
        private static string WebView2UserDataFolder
        {
            get
            {
                string root = !string.IsNullOrEmpty(StorageService.PluginDataRoot)
                    ? StorageService.PluginDataRoot
                    : Path.GetTempPath();
                return Path.Combine(root, ".webview2");
            }
        }

        /// <summary>
        /// True only when Apply succeeded in maximum-length mode; false after Apply in standard
        /// mode.
        /// </summary>
        public bool UseCustom { get; private set; }
        /// <summary>
        /// Preset length in millimetres, assigned only when Apply succeeds in maximum-length mode.
        /// </summary>
        public double MaxLengthMm { get; private set; }
        /// <summary>The straight segment family the line is broken into.</summary>
        public BusbarPluginProduct SelectedFamily { get; private set; }

        public CustomSplitForm(int productGroupId, string productGroupName)
        {
            InitializeComponent();

            headingText.Text = !string.IsNullOrWhiteSpace(productGroupName) ? productGroupName + " Split" : "Custom Split";
            subtitleText.Text = "Choose how this line is segmented.";

            // Presets must be active, belong to this group and have a length. Presets without
            // SortIndex sort last because they are treated as int.MaxValue.
            var presets = (PluginDataStore.SplitLengths ?? new List<BusbarPluginSplitLength>())
                .Where(s => s != null && s.Status.GetValueOrDefault() && s.ProductsGroupId == productGroupId && s.LengthMm.HasValue)
                .OrderBy(s => s.SortIndex.GetValueOrDefault(int.MaxValue))
                .ToList();
            foreach (var preset in presets)
                lengthCombo.Items.Add(new LengthItem { Preset = preset });
            // The combo items were added in the same order as presets, so the preset's list index
            // is also its combo index. With no default the first item is chosen, or -1 when the
            // list is empty.
            var defaultPreset = presets.FirstOrDefault(p => p.IsDefaultSegmentation.GetValueOrDefault() > 0);
            lengthCombo.SelectedIndex = defaultPreset != null ? presets.IndexOf(defaultPreset) : lengthCombo.Items.Count > 0 ? 0 : -1;

            // Straight-segment families for this product group.
            var groupProducts = (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .Where(p => p != null && p.Status == 1 && p.ProductsGroupId == productGroupId && p.AuthorisedFamily.HasValue && p.AuthorisedFamily.Value > 0)
                .ToList();
            // The group's StdId, when positive, names the product placed first in the standard
            // combo.
            BusbarMainProductGroup grp = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                .FirstOrDefault(g => g != null && g.Id == productGroupId);
            BusbarPluginProduct stdProduct = (grp?.StdId != null && grp.StdId.Value > 0)
                ? (PluginDataStore.Products ?? new List<BusbarPluginProduct>()).FirstOrDefault(p => p != null && p.Id == grp.StdId.Value)
                : null;
            // The standard list holds the group's standard product, then active products in the
            // group whose trimmed description matches the feeder label case-insensitively. Those
            // products must not be authorised families, and the standard product is skipped so it
            // does not appear twice.
            var otherProducts = new List<BusbarPluginProduct>();
            if (stdProduct != null)
                otherProducts.Add(stdProduct);
            otherProducts.AddRange((PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .Where(p => p != null && p.Status == 1 && p.ProductsGroupId == productGroupId
                    && string.Equals((p.ProductDescription ?? "").Trim(), "Plug-In Feeder", StringComparison.OrdinalIgnoreCase)
                    && !(p.AuthorisedFamily != null && p.AuthorisedFamily.Value > 0)
                    && (stdProduct == null || p.Id != stdProduct.Id)));
            foreach (var prod in otherProducts)
                standardFamilyCombo.Items.Add(new FamilyItem { Product = prod });
            // Only products with a positive AuthorisedFamily (collected in groupProducts) are
            // offered in maximum-length mode.
            foreach (var prod in groupProducts)
                toleranceFamilyCombo.Items.Add(new FamilyItem { Product = prod });
            if (standardFamilyCombo.Items.Count > 0)
                ((Selector)standardFamilyCombo).SelectedIndex = 0;
            if (toleranceFamilyCombo.Items.Count > 0)
                ((Selector)toleranceFamilyCombo).SelectedIndex = 0;

            // Without presets the maximum-length mode cannot pass Apply's length check, so its
            // radio button is disabled.
            if (lengthCombo.Items.Count == 0)
            { toleranceRadio.IsEnabled = false; toleranceRadio.ToolTip = "No maximum-segment-length presets are configured for this product group."; }
            UpdatePreview(ActiveFamily());
            // Releases the WebView2 control when the window closes; any exception from Dispose is
            // ignored.
            Closed += (s,e) => { try { previewModel3d.Dispose(); } catch {} };
        }
        /// <summary>
        /// Reads the family combo that matches the current radio state; returns null when nothing
        /// is selected.
        /// </summary>
        private BusbarPluginProduct ActiveFamily()
        {
            var combo = toleranceRadio.IsChecked == true ? toleranceFamilyCombo : standardFamilyCombo;
            return (combo?.SelectedItem as FamilyItem)?.Product;
        }
        /// <summary>
        /// Returns early while the panels are still null, which can happen if the radio raises its
        /// event while the XAML is still loading. It then enables only the panel for the chosen
        /// mode and refreshes the preview.
        /// </summary>
        private void Mode_Changed(object sender, RoutedEventArgs e)
        {
            if (standardPanel == null || tolerancePanel == null) return;
            bool tolerance = toleranceRadio.IsChecked == true;
            standardPanel.IsEnabled = !tolerance; tolerancePanel.IsEnabled = tolerance;
            if (statusText != null) statusText.Text = "";
            UpdatePreview(ActiveFamily());
        }

        private void FamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdatePreview(ActiveFamily()); }

        /// <summary>
        /// A null product resets the preview to its placeholder state and hides the photo, model
        /// and catalog areas.
        /// </summary>
        private void UpdatePreview(BusbarPluginProduct product)
        {
            _previewProduct = product;
            if (product == null)
            {
                previewPlaceholder.Visibility = Visibility.Visible;
                photoStage.Visibility = Visibility.Hidden;
                modelStage.Visibility = Visibility.Hidden;
                previewTitle.Text = "Product preview"; previewNumber.Text = ""; previewDescription.Text = "";
                catalogBar.Visibility = Visibility.Hidden;
                return;
            }
            previewPlaceholder.Visibility = Visibility.Hidden;
            previewTitle.Text = string.IsNullOrWhiteSpace(product.ProductNickname) ? (product.ProductName ?? "Product") : product.ProductNickname;
            previewNumber.Text = !string.IsNullOrWhiteSpace(product.ProductNumber) ? "Product no: " + product.ProductNumber : "";
            previewDescription.Text = product.ProductDescription ?? "";
            _catalogUrl = product.CatalogUrl;
            catalogBar.Visibility = string.IsNullOrWhiteSpace(_catalogUrl) ? Visibility.Hidden : Visibility.Visible;

            LoadPictures(product);
            bool hasModel = !string.IsNullOrWhiteSpace(product.GlbModelUrl);
            // The 3D view opens automatically only when there is no picture but a model URL
            // exists. Otherwise photo mode is shown, even with zero pictures, in which case the
            // no-photo text appears.
            if (_pictures.Count == 0 && hasModel) ShowModelMode(product);
            else ShowPhotoMode();
        }

        /// <summary>
        /// Keeps active pictures of this product that have either Base64 data or an image-like URL,
        /// ordered by SortIndex. If none remain, the product's own picture URL becomes a single
        /// synthetic entry.
        /// </summary>
        private void LoadPictures(BusbarPluginProduct product)
        {
            _picIndex = 0;
            _pictures = (PluginDataStore.ProductPictures ?? new List<BusbarPluginProductPicture>())
                .Where(p => p != null && p.ProductId == product.Id && p.Status &&
                    (!string.IsNullOrWhiteSpace(p.Base64) || IsLikelyImageUrl(p.PictureUrl)))
                .OrderBy(p => p.SortIndex)
                .ToList();
            if (_pictures.Count == 0 && IsLikelyImageUrl(product.ProductPictureUrl))
                _pictures = new List<BusbarPluginProductPicture>
                {
                    new BusbarPluginProductPicture { ProductId = product.Id, PictureUrl = product.ProductPictureUrl, SortIndex = 0, IsMain = true, Status = true }
                };
            // Previous and next buttons are shown only when there is more than one picture.
            photoNavPanel.Visibility = _pictures.Count > 1 ? Visibility.Visible : Visibility.Hidden;
            ShowPicture(0);
        }

        private static bool IsLikelyImageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            string value = url.Trim();
            if (value.EndsWith("/")) return false;
            string path = value.Split(new[] { '?', '#' })[0];
            string fileName = path.Split('/').LastOrDefault() ?? "";
            int dot = fileName.LastIndexOf('.');
            if (dot < 0) return false;
            string ext = fileName.Substring(dot).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp" || ext == ".webp";
        }

        /// <summary>
        /// Clears the image and bumps _imageRequest before anything else, so a pending download for
        /// the previous picture cannot land. The index is clamped: with 3 pictures, index 3 becomes
        /// 2 and -1 becomes 0.
        /// </summary>
        private void ShowPicture(int index)
        {
            previewImage.Source = null;
            _imageRequest++;
            if (_pictures.Count == 0) { noPhotoText.Visibility = Visibility.Visible; photoCounter.Text = ""; return; }
            noPhotoText.Visibility = Visibility.Hidden;
            _picIndex = Math.Max(0, Math.Min(index, _pictures.Count - 1));
            photoCounter.Text = $"{_picIndex + 1}/{_pictures.Count}";

            var pic = _pictures[_picIndex];
            if (!string.IsNullOrWhiteSpace(pic.Base64))
            {
                // Invalid Base64 or undecodable image data falls back to the no-photo text.
                try { previewImage.Source = BitmapFromBase64(pic.Base64); } catch { ShowNoPhoto(); }
            }
            else if (!string.IsNullOrWhiteSpace(pic.PictureUrl))
            {
                // Not awaited; the result is applied later only if _imageRequest still matches.
                LoadImageFromUrlAsync(pic.PictureUrl);
            }
        }

        private void ShowNoPhoto() { previewImage.Source = null; noPhotoText.Visibility = Visibility.Visible; }
        private void PhotoPrevBtn_Click(object sender, RoutedEventArgs e) { ShowPicture(_picIndex - 1); }
        private void PhotoNextBtn_Click(object sender, RoutedEventArgs e) { ShowPicture(_picIndex + 1); }

        /// <summary>
        /// Downloads with a 10-second timeout. ConfigureAwait(false) resumes off the UI thread, so
        /// the bitmap is frozen before it is handed to the dispatcher. OnLoad caching reads the
        /// whole stream during EndInit, so disposing the stream afterwards is harmless.
        /// </summary>
        private async Task LoadImageFromUrlAsync(string url)
        {
            int request = _imageRequest;
            try
            {
                var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using (client)
                {
                    byte[] bytes = await client.GetByteArrayAsync(url).ConfigureAwait(false);
                    using (var ms = new MemoryStream(bytes))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                        Dispatcher.Invoke(() => { if (request == _imageRequest) previewImage.Source = bmp; });
                    }
                }
            }
            catch { Dispatcher.Invoke(() => { if (request == _imageRequest) ShowNoPhoto(); }); }
        }

        /// <summary>
        /// Decodes fully into a frozen bitmap; Convert.FromBase64String throws FormatException on
        /// malformed input, which callers catch.
        /// </summary>
        private static BitmapImage BitmapFromBase64(string base64)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }

        private void PhotoToggle_Click(object sender, RoutedEventArgs e) { ShowPhotoMode(); }
        /// <summary>
        /// Leaving the 3D view navigates a ready WebView2 to a blank page so the viewer page does
        /// not keep running while hidden.
        /// </summary>
        private void ShowPhotoMode()
        {
            photoStage.Visibility = _previewProduct != null ? Visibility.Visible : Visibility.Hidden;
            modelStage.Visibility = Visibility.Hidden;
            SetActiveToggle(photoToggle, modelToggle);
            try { if (_webViewReady) previewModel3d.CoreWebView2.Navigate("about:blank"); } catch { }
        }

        private void ModelToggle_Click(object sender, RoutedEventArgs e) { ShowModelMode(_previewProduct); }
        /// <summary>
        /// Runs as async void from the toggle and from UpdatePreview, so all errors are caught here
        /// and shown in noModelText.
        /// </summary>
        private async void ShowModelMode(BusbarPluginProduct product)
        {
            if (product == null) return;
            photoStage.Visibility = Visibility.Hidden;
            modelStage.Visibility = Visibility.Visible;
            previewPlaceholder.Visibility = Visibility.Hidden;
            SetActiveToggle(modelToggle, photoToggle);

            string glbUrl = product.GlbModelUrl ?? string.Empty;
            if (string.IsNullOrWhiteSpace(glbUrl))
            {
                noModelText.Text = "No 3D model available for this product.";
                noModelText.Visibility = Visibility.Visible;
                previewModel3d.Visibility = Visibility.Hidden;
                return;
            }
            noModelText.Visibility = Visibility.Hidden;
            previewModel3d.Visibility = Visibility.Visible;
            try
            {
                if (!_webViewReady)
                {
                    if (_webViewInit == null)
                        _webViewInit = InitWebView2Async();
                    await _webViewInit;
                }

                string httpsGlb = glbUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? "https://" + glbUrl.Substring(7) : glbUrl;
                string title = product.ProductName ?? "3D Model";
                // Model URL and title are escaped so they travel as single query values to the
                // viewer page.
                string viewerUrl = GlbViewerPageUrl + "?model=" + Uri.EscapeDataString(httpsGlb) + "&title=" + Uri.EscapeDataString(title);
                // Subscribed per navigation and removed inside the handler, so the script
                // injection runs once for each model load.
                previewModel3d.CoreWebView2.NavigationCompleted += OnModelNavigationCompleted;
                previewModel3d.CoreWebView2.Navigate(viewerUrl);
            }
            catch (Exception ex)
            {
                _webViewInit = null;
                noModelText.Text = "3D viewer error: " + ex.GetType().Name + " — " + ex.Message;
                noModelText.Visibility = Visibility.Visible;
                previewModel3d.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// A null browser folder makes CreateAsync use the installed WebView2 runtime; the data
        /// folder comes from WebView2UserDataFolder.
        /// </summary>
        private async Task InitWebView2Async()
        {
            var env = await WebViewEnvironment.CreateAsync(null, WebView2UserDataFolder);
            await previewModel3d.EnsureCoreWebView2Async(env);
            _webViewReady = true;
        }

        private void OnModelNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Unsubscribes first so later navigations, such as the blank page from ShowPhotoMode,
            // do not run the script again.
            previewModel3d.CoreWebView2.NavigationCompleted -= OnModelNavigationCompleted;
            try
            {
                // Adds a style rule that hides every element whose id or class contains "explode",
                // matched case-insensitively.
                string js = "(function(){var s=document.createElement('style');s.textContent='" +
                    "[id*=\"explode\" i],[class*=\"explode\" i]{display:none !important;}" +
                    "';document.head.appendChild(s);})();";
                previewModel3d.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        }

        /// <summary>
        /// Both brushes come from window or application resources; FindResource throws if either
        /// key is missing.
        /// </summary>
        private void SetActiveToggle(Button active, Button inactive)
        {
            var red = (Brush)FindResource("VELVERENRedBrush");
            var muted = (Brush)FindResource("VELVERENTextMidBrush");
            active.Background = Brushes.White; active.Foreground = red;
            inactive.Background = Brushes.Transparent; inactive.Foreground = muted;
        }

        private void CatalogBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_catalogUrl))
            {
                // Opens the link through the shell with its default handler; launch errors are
                // ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_catalogUrl) { UseShellExecute = true }); } catch { }
            }
        }

        /// <summary>
        /// Validation failures leave the dialog open with a message in statusText. SelectedFamily
        /// is assigned before the length check, so it can already hold a value when the length
        /// check fails.
        /// </summary>
        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            bool tolerance = toleranceRadio.IsChecked == true;
            var combo = tolerance ? toleranceFamilyCombo : standardFamilyCombo;
            var famItem = combo.SelectedItem as FamilyItem;
            if (famItem?.Product == null) { statusText.Text = "Select a straight segment family."; return; }
            SelectedFamily = famItem.Product;

            if (tolerance)
            {
                var lengthItem = lengthCombo.SelectedItem as LengthItem;
                if (lengthItem?.Preset?.LengthMm == null) { statusText.Text = "Select a maximum segment length."; return; }
                UseCustom = true;
                MaxLengthMm = lengthItem.Preset.LengthMm.Value;
            }
            else { UseCustom = false; }

            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult false makes the dialog's ShowDialog return false.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Text shown in the length combo. LengthMm 3000 with LengthFt 9.84 gives "9.84 ft  (3000
        /// mm)", and without feet it gives "3000 mm". Invariant culture keeps "." as the decimal
        /// separator.
        /// </summary>
        private sealed class LengthItem
        {
            public BusbarPluginSplitLength Preset { get; set; }
            public override string ToString()
            {
                var inv = CultureInfo.InvariantCulture;
                string mm = Preset?.LengthMm?.ToString("0.##", inv);
                if (Preset?.LengthFt == null) return mm + " mm";
                return Preset.LengthFt.Value.ToString("0.##", inv) + " ft  (" + mm + " mm)";
            }
        }

        private sealed class FamilyItem
        {
            public BusbarPluginProduct Product { get; set; }
            /// <summary>
            /// Shows the nickname, falling back to the product name and then to an empty string.
            /// </summary>
            public override string ToString() => string.IsNullOrWhiteSpace(Product?.ProductNickname) ? (Product?.ProductName ?? "") : Product.ProductNickname;
        }
    }
}
