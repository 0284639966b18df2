/*
 * Shows the signed-in user's hanger designs from the support-design service as a list of
 * selectable cards, next to an embedded WebView2 browser that opens the service's site. On the
 * first Loaded event the form starts `LoadHangersAsync` and builds the browser at the same time.
 * `LoadHangersAsync` fetches the designs by the user's e-mail and renders one card per design into
 * `hangerPanel`; `_cards` and `_selected` track those cards. The Insert button turns the selected
 * design's Revit JSON into a `HangerRevitDto`, stores it in `PendingInsert` and hides the form.
 * The caller then reads that value once through `TakePendingInsert`.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.Hanger;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class SupportDesignForm : Window
    {
        /// <summary>
        /// Posted by the Insert Hanger button: the chosen design's revit DTO.
        /// The caller shows the placement UI after the form closes with Yes.
        /// </summary>
        public HangerRevitDto PendingInsert { get; private set; }

        /// <summary>Returns the pending DTO and clears it.</summary>
        public HangerRevitDto TakePendingInsert()
        {
            // This is a read-and-clear: a second call returns null, so a re-shown form does not
            // hand back the same design twice.
            var dto = PendingInsert;
            PendingInsert = null;
            return dto;
        }

        /// <summary>
        /// The value is read once, when the class is first used, and shared by every instance. The
        /// second argument is the default passed to `ServiceUrls.Get`.
        /// </summary>
        private static readonly string SupportUrl = Services.ServiceUrls.Get("SUPPORT_DESIGN_URL", "https://supportdesign.example/");

        /// <summary>
        /// Stays null until `OnLoaded` builds it, and is set back to null if browser start-up
        /// throws.
        /// </summary>
        private WebView2 _webView;
        /// <summary>
        /// May be null, because the constructor parameter is optional. Without a document, the
        /// Insert button stays disabled and the click handler refuses to insert.
        /// </summary>
        private readonly Document _doc;

        private readonly SupportDesignApiService _supportDesignApi = new SupportDesignApiService();
        /// <summary>
        /// Holds the last response from `GetDesignsAsync`; it is null when the service returned no
        /// account for the e-mail.
        /// </summary>
        private SupportDesignsResponse _designs;
        /// <summary>
        /// Re-entrancy guard: a call to `LoadHangersAsync` while one is still awaiting the service
        /// returns at once instead of rendering twice.
        /// </summary>
        private bool _isLoadingHangers;
        /// <summary>
        /// One entry per card in `hangerPanel`, in the same order. `SelectCard` walks this list to
        /// restyle every card, and `ClearCards` empties it together with the panel.
        /// </summary>
        private readonly System.Collections.Generic.List<CardEntry> _cards =
            new System.Collections.Generic.List<CardEntry>();
        /// <summary>
        /// Null whenever no card is chosen; `ClearCards` resets it each time the list is rebuilt.
        /// </summary>
        private CardEntry _selected;

        public SupportDesignForm(Document doc = null)
        {
            _doc = doc;
            InitializeComponent();
            // The _initialized guard in OnLoaded keeps the embedded browser from
            // being recreated (and reloaded) when the form is shown again.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Set on the first Loaded event and never cleared, so the load-and-browser setup runs once
        /// per form instance.
        /// </summary>
        private bool _initialized;

        // ── Collections sidebar collapse/expand ───────────────────
        private void CollectionsToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Checked/Unchecked can fire while `InitializeComponent` is still building the tree,
            // before these named elements are assigned.
            if (collectionsColumn == null || collectionsBorder == null) return;
            bool collapsed = collapseCollectionsToggle.IsChecked == true;
            // A width of 0 hides the sidebar column, and 280 restores it; the border is collapsed
            // as well so nothing is drawn in the zero-width column.
            collectionsColumn.Width = new GridLength(collapsed ? 0 : 280);
            collectionsBorder.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        }

        // ── Refresh collections ────────────────────────────────────
        private async void RefreshHangersBtn_Click(object sender, RoutedEventArgs e)
        {
            // `LoadHangersAsync` catches its own service errors and shows them in the list, so
            // this async void handler does not let them escape.
            await LoadHangersAsync();
        }

        // ── Insert the selected design into the model ──────────────
        private void InsertHangerBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both guards repeat the checks `SelectCard` uses to enable the button, so the handler
            // also holds if it is reached another way.
            if (_doc == null)
            {
                VELVERENDialog.ShowWarning("Open a Revit document before inserting a hanger design.", "No Document");
                return;
            }
            if (_selected?.Design?.Revit == null)
            {
                VELVERENDialog.ShowWarning("Select a hanger design from the list first.", "No Selection");
                return;
            }
            try
            {
                // `Revit` holds raw JSON from the service and is mapped onto the DTO here. A
                // failed cast or JSON mapping error lands in the catch below and is shown as an
                // error dialog.
                var dto = ((JToken)_selected.Design.Revit).ToObject<HangerRevitDto>();
                // A design without a profile is rejected before `PendingInsert` is set, so the
                // caller never receives an unplaceable DTO.
                if (dto?.Profile == null)
                {
                    VELVERENDialog.ShowWarning("The selected design has no placeable data (profile is missing).", "Insert");
                    return;
                }
                PendingInsert = dto;
                Hide(); // keep the form object alive so PendingInsert survives
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("The hanger design could not be prepared.\n\n" + ex.Message, "Insert Error");
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the hidden form is shown.
            if (_initialized) return;   // don't recreate WebView2 on re-open
            _initialized = true;

            // Hanger design collections — load immediately alongside the browser.
            _ = LoadHangersAsync();

            try
            {
                // Place the WebView2 cache under LocalAppData so the plugin doesn't
                // depend on the host process' CWD (which Revit sometimes leaves as
                // the Revit install root, where write access is restricted).
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VELVEREN Busbar Plugin",
                    "WebView2Cache");
                // `CreateDirectory` does nothing when the folder already exists, so repeated
                // start-ups reuse the same cache.
                Directory.CreateDirectory(userDataFolder);

                // A null executable folder makes WebView2 use the installed runtime. A missing
                // runtime surfaces as an exception here and reaches the catch.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder:          userDataFolder);

                _webView = new WebView2();
                webViewHost.Child = _webView;

                // `CoreWebView2` is only available after this await completes with the custom
                // environment, so `Navigate` must come after it.
                await _webView.EnsureCoreWebView2Async(env);
                _webView.CoreWebView2.Navigate(SupportUrl);
            }
            catch (Exception ex)
            {
                // Drops the half-built control so the host area stays empty rather than showing a
                // blank browser.
                webViewHost.Child = null;
                _webView = null;

                VELVERENDialog.ShowWarning(
                    "The embedded browser could not be initialized.\n\n" +
                    "Make sure the Microsoft Edge WebView2 Runtime is installed on this machine.\n\n" +
                    "Error: " + ex.Message,
                    "Browser Error");
            }
        }

        // ==========================================================
        // Hanger design collections
        // ==========================================================
        private async Task LoadHangersAsync()
        {
            // This check and the flag set below run before the first await, on the UI thread, so
            // two clicks cannot both pass it.
            if (_isLoadingHangers) return;

            // The e-mail is the key for the service lookup; without a login the list only shows a
            // prompt.
            string email = UserContext.IsLoggedIn ? UserContext.Email : null;
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowHangerStatus("Please log in to the plug-in to see your hanger collections.");
                return;
            }

            _isLoadingHangers = true;
            SetHangerBusy(true);
            ShowHangerStatus("Loading hanger collections…");

            try
            {
                // A null result means the service has no account for this e-mail, not a failure.
                // The early return still runs the finally block, so the refresh buttons are
                // re-enabled.
                _designs = await _supportDesignApi.GetDesignsAsync(email);
                if (_designs == null)
                {
                    ShowHangerStatus("No Support Design account was found for " + email +
                                     ".\n\nRegister on the Support Design website with the same e-mail to see your designs here.");
                    return;
                }

                RenderDesigns(_designs);
            }
            catch (Exception ex)
            {
                ShowHangerStatus("Hanger collections could not be loaded.\n\nMake sure the Support Design service is reachable.\n\n" + ex.Message);
            }
            finally
            {
                // Runs on success, no account and error alike, so a later refresh is always
                // possible.
                _isLoadingHangers = false;
                SetHangerBusy(false);
            }
        }

        private void SetHangerBusy(bool busy)
        {
            refreshHangersBtn.IsEnabled = !busy;
            refreshHangersBottomBtn.IsEnabled = !busy;
        }

        private void ShowHangerStatus(string message)
        {
            // Clearing first makes the message replace any cards, and it also disables Insert
            // because the selection is dropped.
            ClearCards();
            hangerPanel.Children.Add(new TextBlock
            {
                Text         = message,
                FontFamily   = new FontFamily("Segoe UI"),
                FontSize     = 11,
                Foreground   = (Brush)FindResource("VELVERENTextLightBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(4, 6, 4, 0)
            });
        }

        /// <summary>
        /// Leaves the form with no selection and Insert disabled; every rebuild of the list starts
        /// from here.
        /// </summary>
        private void ClearCards()
        {
            hangerPanel.Children.Clear();
            _cards.Clear();
            _selected = null;
            insertHangerBtn.IsEnabled = false;
        }

        /// <summary>
        /// The active design, when present, is listed first and in bold, then the saved designs in
        /// the order the service returns them.
        /// </summary>
        private void RenderDesigns(SupportDesignsResponse designs)
        {
            ClearCards();

            if (designs.Active != null)
                AddDesignCard("Active Design", "Current design in the configurator", designs.Active, true);

            if (designs.Saved != null)
            {
                foreach (var saved in designs.Saved)
                {
                    // Uses the update time when present, otherwise the creation time, formatted as
                    // day.month.year hours:minutes. With a description "Plant room", the subtitle
                    // becomes "Plant room  •  " followed by that time.
                    string subtitle = (saved.UpdatedAt ?? saved.CreatedAt).ToString("dd.MM.yyyy HH:mm");
                    if (!string.IsNullOrWhiteSpace(saved.Description))
                        subtitle = saved.Description + "  •  " + subtitle;
                    AddDesignCard(saved.Name, subtitle, saved, false);
                }
            }

            // Covers a response whose Active is null and whose Saved is null or empty.
            if (hangerPanel.Children.Count == 0)
                ShowHangerStatus("No hanger collections available.");
        }

        private void AddDesignCard(string title, string subtitle, SupportDesign design, bool isActive)
        {
            var row = new System.Windows.Controls.Grid();
            // 66 px fits the 54 px thumbnail plus its 12 px right margin; the text takes the
            // remaining width.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(textPanel, 1);
            row.Children.Add(textPanel);

            // Thumbnail — the design preview image from imageUrl.
            var thumb = new Border
            {
                Height = 54,
                Width = 54,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 244, 246)),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 12, 0),
                ClipToBounds = true
            };
            BitmapImage thumbImage = null;
            // Only URL parsing and bitmap setup errors are caught here; any failure falls back to
            // the "No preview" text.
            if (!string.IsNullOrEmpty(design?.ImageUrl))
            {
                try
                {
                    thumbImage = new BitmapImage();
                    thumbImage.BeginInit();
                    thumbImage.UriSource = new Uri(design.ImageUrl, UriKind.Absolute);
                    thumbImage.CacheOption = BitmapCacheOption.OnLoad;
                    thumbImage.EndInit();
                }
                catch { thumbImage = null; }
            }
            if (thumbImage != null)
                thumb.Child = new Image { Source = thumbImage, Stretch = Stretch.Uniform };
            else
                thumb.Child = new TextBlock
                {
                    Text                = "No preview",
                    FontFamily          = new FontFamily("Segoe UI"),
                    FontSize            = 10,
                    Foreground          = (Brush)FindResource("VELVERENTextLightBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                };
            row.Children.Add(thumb);

            textPanel.Children.Add(new TextBlock
            {
                Text              = title,
                FontFamily        = new FontFamily("Segoe UI"),
                FontSize          = 12,
                FontWeight        = isActive ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground        = (Brush)FindResource("VELVERENTextDarkBrush"),
                TextTrimming      = TextTrimming.CharacterEllipsis
            });

            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                textPanel.Children.Add(new TextBlock
                {
                    Text         = subtitle,
                    FontFamily   = new FontFamily("Segoe UI"),
                    FontSize     = 10,
                    Foreground   = (Brush)FindResource("VELVERENTextLightBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin       = new Thickness(0, 2, 0, 0)
                });
            }

            var card = new Border
            {
                Background      = System.Windows.Media.Brushes.White,
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(10),
                ToolTip         = title + "\n" + subtitle,
                Margin          = new Thickness(0, 0, 0, 8),
                Cursor          = Cursors.Hand,
                Child           = row
            };

            var entry = new CardEntry { Card = card, Design = design, IsActive = isActive };
            // New cards start unselected; the active card still gets the highlight border from
            // `ApplyCardStyle`.
            ApplyCardStyle(entry, false);

            // The lambda captures this card's entry, so a click selects exactly the design it was
            // built for.
            card.MouseLeftButtonUp += (s, e) => SelectCard(entry);
            _cards.Add(entry);
            hangerPanel.Children.Add(card);
        }

        private void SelectCard(CardEntry entry)
        {
            _selected = entry;
            foreach (var c in _cards)
                ApplyCardStyle(c, c == _selected);

            // Insert is enabled only when there is a document and the chosen design carries Revit
            // data, matching the checks in the click handler.
            insertHangerBtn.IsEnabled = _doc != null
                                        && _selected?.Design?.Revit != null;
        }

        private void ApplyCardStyle(CardEntry entry, bool selected)
        {
            if (selected)
            {
                // The selected card gets a red border and a tinted background.
                entry.Card.BorderBrush = (Brush)FindResource("VELVERENRedBrush");
                entry.Card.BorderThickness = new Thickness(1);
                entry.Card.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 245, 245));
            }
            else
            {
                // The active card keeps its red border even when it is not selected; other cards
                // fall back to the neutral border brush.
                entry.Card.BorderBrush = (Brush)FindResource(entry.IsActive ? "VELVERENRedBrush" : "VELVERENBorderBrush");
                entry.Card.BorderThickness = new Thickness(1);
                entry.Card.Background = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Pairs a card's visual with the design it shows and whether it is the active design, so
        /// selection and restyling need no lookup by control.
        /// </summary>
        private class CardEntry
        {
            public Border Card;
            public SupportDesign Design;
            public bool IsActive;
        }
    }
}
