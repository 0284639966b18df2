/*
 * This window lets a logged-in user browse the hanger designs that a support design service
 * returns for their e-mail, and it shows the service's website in an embedded browser. When the
 * window loads, it starts fetching designs without waiting for them and then sets up WebView2. The
 * fetched designs become clickable cards in hangerPanel. _cards and _selected track those cards,
 * and ClearCards resets both and disables Insert. Insert converts the selected design's Revit
 * payload to a HangerRevitDto, stores it in PendingInsert and hides the window. The caller then
 * reads it through TakePendingInsert, which clears it so each pick is used once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Hanger;
using BusbarPluginV2_R27.Services;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace BusbarPluginV2_R27.UI
{
    public partial class SupportDesignForm : Window
    {
        /// <summary>
        /// Address the embedded browser navigates to once its core is ready.
        /// </summary>
        private const string SupportUrl = "https://supportdesign.example/";

        /// <summary>
        /// Created only in OnLoaded after the browser environment exists, and set back to null if
        /// setup throws.
        /// </summary>
        private Microsoft.Web.WebView2.Wpf.WebView2 _webView;
        private readonly Document _doc;
        private readonly SupportDesignApiService _supportDesignApi = new SupportDesignApiService();
        /// <summary>
        /// Cards in display order. RenderDesigns rebuilds this list and ClearCards empties it.
        /// </summary>
        private readonly List<CardEntry> _cards = new List<CardEntry>();
        /// <summary>
        /// Last fetched response. It is assigned before the null check, so it also holds null when
        /// no account was found.
        /// </summary>
        private SupportDesignsResponse _designs;
        /// <summary>
        /// Stops overlapping fetches when refresh is clicked while a load is still running.
        /// </summary>
        private bool _isLoadingHangers;
        /// <summary>
        /// Card whose design Insert uses. Any clear of the list resets it to null.
        /// </summary>
        private CardEntry _selected;
        private bool _initialized;

        /// <summary>
        /// Set by a successful Insert for the caller to place once the window is hidden. It is null
        /// until then.
        /// </summary>
        public HangerRevitDto PendingInsert { get; private set; }

        /// <summary>
        /// A second call returns null until the next successful Insert.
        /// </summary>
        public HangerRevitDto TakePendingInsert()
        {
            var pending = this.PendingInsert;
            this.PendingInsert = null;
            return pending;
        }

        /// <summary>
        /// doc may be null. The list and browser still work, but Insert refuses and its button
        /// stays disabled.
        /// </summary>
        public SupportDesignForm(Document doc = null)
        {
            _doc = doc;
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        private void CollectionsToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early while the named elements are still unset, as happens when the toggle
            // raises this event during XAML loading.
            if (collectionsColumn == null || collectionsBorder == null) return;
            bool collapsed = collapseCollectionsToggle.IsChecked == true;
            // Collapsed gives a width of 0, otherwise the column gets a fixed 280.
            collectionsColumn.Width = new GridLength(collapsed ? 0 : 280);
            collectionsBorder.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void RefreshHangersBtn_Click(object sender, RoutedEventArgs e)
        {
            // LoadHangersAsync catches its own failures, so nothing escapes this async void
            // handler.
            await LoadHangersAsync();
        }

        private void InsertHangerBtn_Click(object sender, RoutedEventArgs e)
        {
            // The document is checked before the selection, so without a document the user sees
            // that warning even when a card is selected.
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
                // A payload that cannot be converted throws here and is reported by the catch
                // below.
                HangerRevitDto dto = _selected.Design.Revit.ToObject<HangerRevitDto>();
                if (dto?.Profile == null)
                {
                    VELVERENDialog.ShowWarning("The selected design has no placeable data (profile is missing).", "Insert");
                    return;
                }

                // The window is hidden, not closed, so the caller can read PendingInsert and show
                // the same window again with its list and browser intact.
                this.PendingInsert = dto;
                this.Hide();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("The hanger design could not be prepared.\n\n" + ex.Message, "Insert Error");
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Makes the setup below run only once even if Loaded is raised again.
            if (_initialized) return;
            _initialized = true;

            // The task is discarded on purpose so the fetch runs alongside browser setup. Its
            // exceptions are handled inside LoadHangersAsync.
            _ = LoadHangersAsync();

            // WebView2 initialization: the user data folder must be writable.
            try
            {
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VELVEREN Busbar Plugin", "WebView2Cache");
                Directory.CreateDirectory(userDataFolder);

                // A null browser folder makes WebView2 use the installed runtime. It keeps its
                // cache in the folder created above.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                _webView = new Microsoft.Web.WebView2.Wpf.WebView2();
                webViewHost.Child = _webView;
                // CoreWebView2 is null until this completes, so Navigate must come after it.
                await _webView.EnsureCoreWebView2Async(env);
                _webView.CoreWebView2.Navigate(SupportUrl);
            }
            catch (Exception ex)
            {
                // Removes a half-built control so the host is left empty instead of broken.
                webViewHost.Child = null;
                _webView = null;
                VELVERENDialog.ShowWarning(
                    "The embedded browser could not be initialized.\n\n" +
                    "Make sure the Microsoft Edge WebView2 Runtime is installed on this machine.\n\n" +
                    "Error: " + ex.Message,
                    "Browser Error");
            }
        }

        // ───────────────────────── Hanger Collections ─────────────────────────

        private async Task LoadHangersAsync()
        {
            // A call during a running load returns silently and leaves the current status as it
            // is.
            if (_isLoadingHangers) return;

            // Checked before the busy flag is set, so a logged-out user never disables the refresh
            // buttons.
            if (!UserContext.IsLoggedIn || string.IsNullOrWhiteSpace(UserContext.Email))
            {
                ShowHangerStatus("Please log in to the plug-in to see your hanger collections.");
                return;
            }

            _isLoadingHangers = true;
            SetHangerBusy(true);
            ShowHangerStatus("Loading hanger collections…");

            try
            {
                var designs = await _supportDesignApi.GetDesignsAsync(UserContext.Email);
                _designs = designs;

                // A null result means no account exists for the e-mail. An account with no designs
                // falls through to RenderDesigns instead.
                if (designs == null)
                {
                    ShowHangerStatus(
                        $"No Support Design account was found for {UserContext.Email}.\n\n" +
                        "Register on the Support Design website with the same e-mail to see your designs here.");
                    return;
                }

                RenderDesigns(designs);
            }
            catch (Exception ex)
            {
                // Any failure, network errors included, replaces the list with this message and
                // the exception text.
                ShowHangerStatus(
                    "Hanger collections could not be loaded.\n\n" +
                    "Make sure the Support Design service is reachable.\n\n" + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early return for a null result, so refresh
                // becomes available again.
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
            // A status message replaces every card, so it also drops the selection and disables
            // Insert.
            ClearCards();
            hangerPanel.Children.Add(new TextBlock
            {
                Text = message,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                Foreground = (Brush)FindResource("VELVERENTextLightBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 6, 4, 0)
            });
        }

        private void ClearCards()
        {
            hangerPanel.Children.Clear();
            _cards.Clear();
            _selected = null;
            insertHangerBtn.IsEnabled = false;
        }

        private void RenderDesigns(SupportDesignsResponse designs)
        {
            ClearCards();

            // The active design comes first, followed by the saved designs in response order.
            if (designs.Active != null)
                AddDesignCard("Active Design", "Current design in the configurator", designs.Active, true);

            if (designs.Saved != null)
            {
                foreach (var design in designs.Saved)
                {
                    // Uses UpdatedAt and falls back to CreatedAt, formatted as day.month.year with
                    // 24-hour hours and minutes.
                    string date = (design.UpdatedAt ?? design.CreatedAt).ToString("dd.MM.yyyy HH:mm");
                    // For example, a description of "Wall bracket" gives "Wall bracket  •  "
                    // followed by the date, and an empty description gives the date alone.
                    string subtitle = string.IsNullOrWhiteSpace(design.Description)
                        ? date
                        : design.Description + "  •  " + date;
                    AddDesignCard(design.Name, subtitle, design, false);
                }
            }

            // The panel is only empty when there is no active design and no saved entry.
            if (hangerPanel.Children.Count == 0)
                ShowHangerStatus("No hanger collections available.");
        }

        private void AddDesignCard(string title, string subtitle, SupportDesign design, bool isActive)
        {
            var grid = new Grid();
            // 66 fits the 54-wide thumbnail plus its 12 right margin.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            var imageBox = new Border
            {
                Height = 54,
                Width = 54,
                Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 12, 0),
                ClipToBounds = true
            };

            BitmapImage thumb = null;
            // A relative or malformed URL throws in the Uri constructor. The throw is caught and
            // the placeholder text is shown instead.
            if (!string.IsNullOrEmpty(design?.ImageUrl))
            {
                try
                {
                    thumb = new BitmapImage();
                    thumb.BeginInit();
                    thumb.UriSource = new Uri(design.ImageUrl, UriKind.Absolute);
                    thumb.CacheOption = BitmapCacheOption.OnLoad;
                    thumb.EndInit();
                }
                catch { thumb = null; }
            }

            if (thumb != null)
            {
                imageBox.Child = new Image
                {
                    Source = thumb,
                    Stretch = System.Windows.Media.Stretch.UniformToFill
                };
            }
            else
            {
                imageBox.Child = new TextBlock
                {
                    Text = "No preview",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 10,
                    Foreground = (Brush)FindResource("VELVERENTextLightBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            // No column is set, so the thumbnail goes into column 0.
            grid.Children.Add(imageBox);

            textStack.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = (Brush)FindResource("VELVERENTextDarkBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 10,
                    Foreground = (Brush)FindResource("VELVERENTextLightBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                ToolTip = title + "\n" + subtitle,
                Child = grid,
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var entry = new CardEntry { Card = card, Design = design, IsActive = isActive };
            // Cards start unselected, and the active design is marked by its red border alone.
            ApplyCardStyle(entry, selected: false);

            // The lambda captures this entry, so a click selects exactly the card it belongs to.
            card.MouseLeftButtonUp += (s, e) => SelectCard(entry);

            _cards.Add(entry);
            hangerPanel.Children.Add(card);
        }

        private void SelectCard(CardEntry entry)
        {
            _selected = entry;
            // Restyles every card, which clears the highlight from the card selected before.
            foreach (var c in _cards)
                ApplyCardStyle(c, c == _selected);

            // Matches the checks Insert makes on document and payload. A missing profile is only
            // caught when Insert is clicked.
            insertHangerBtn.IsEnabled = (_doc != null) && (_selected?.Design?.Revit != null);
        }

        private void ApplyCardStyle(CardEntry entry, bool selected)
        {
            // Both branches keep a thickness of 1 so selecting a card does not shift its layout. A
            // selected card also gets a tinted background.
            if (selected)
            {
                entry.Card.BorderBrush = (Brush)FindResource("VELVERENRedBrush");
                entry.Card.BorderThickness = new Thickness(1);
                entry.Card.Background = new SolidColorBrush(Color.FromRgb(255, 245, 245));
            }
            else
            {
                entry.Card.BorderBrush = (Brush)FindResource(entry.IsActive ? "VELVERENRedBrush" : "VELVERENBorderBrush");
                entry.Card.BorderThickness = new Thickness(1);
                entry.Card.Background = Brushes.White;
            }
        }

        /// <summary>
        /// Links a card's border to its design and its active flag, which styling and Insert both
        /// read.
        /// </summary>
        private class CardEntry
        {
            public Border Card;
            public SupportDesign Design;
            public bool IsActive;
        }
    }
}
