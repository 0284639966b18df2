/*
 * Builds an embedded WPF control that lets the user edit the customizable rows of a
 * ModularParameterDraft and then hands the edited values to a caller-supplied validation delegate.
 * Rows are kept only when their normalized name matches a lookup parameter flagged for
 * customization, and each editable row registers a reader closure that returns its current value.
 * ValidateSapInputs checks each bordered input against the draft's SapLimits, and it runs on every
 * edit and again whenever UpdateSapLimits replaces the limits. LoadDimensionImages fetches
 * numbered drawings over HTTP into a side panel, and a newer call cancels an older one. Apply
 * raises Applied with Result set, while Back raises Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI;
using BusbarPluginV2_R19_R20_R21.Models;
using Newtonsoft.Json.Linq;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Embedded module-parameter form.
    /// It does not create a modal dialog window.
    /// </summary>
    internal sealed class InsertModuleCustomizationForm : UserControl
    {
        /// <summary>
        /// Raised only after the validation delegate returns without throwing and Result has been
        /// assigned; Cancelled is raised by the Back button with no checks.
        /// </summary>
        internal event Action Applied;
        internal event Action Cancelled;

        /// <summary>
        /// Shared with the caller. UpdateSapLimits replaces its SapLimits, and validation and Apply
        /// read its Rows, Values and SapLimits.
        /// </summary>
        private readonly ModularParameterDraft _draft;
        /// <summary>
        /// Receives the key-to-value map built in Apply_Click and returns the draft stored in
        /// Result. Any exception it throws is shown as an error dialog.
        /// </summary>
        private readonly Func<Dictionary<string, string>, ModularParameterDraft> _validate;
        /// <summary>
        /// Maps a row key to a closure that reads the live editor value. Read-only rows are
        /// removed, so the count equals the number of editable rows, and Apply stays disabled while
        /// it is zero.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _readers = new Dictionary<string, Func<string>>();
        /// <summary>
        /// One label per non-Yes/No row, read-only rows included, so UpdateSapLimits can rewrite
        /// the limit text in place.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _sapLabels = new Dictionary<string, TextBlock>();
        /// <summary>
        /// Holds only non-Yes/No rows. These are the only inputs that validation colours, whereas
        /// checkboxes can act solely as gates.
        /// </summary>
        private readonly Dictionary<string, Border> _inputBorders = new Dictionary<string, Border>();
        private Button _apply;
        private TextBlock _sapStatus;
        /// <summary>
        /// Token source of the image load in progress, or null when none is running. The load that
        /// created it disposes it.
        /// </summary>
        private CancellationTokenSource _imageCancellation;
        /// <summary>
        /// Frozen bitmaps from the current load; _dimensionIndex points into this list.
        /// </summary>
        private readonly List<BitmapImage> _dimensionImages = new List<BitmapImage>();
        private Image _dimensionImage;
        private TextBlock _dimensionStatus;
        private StackPanel _dimensionPanel;
        private int _dimensionIndex;
        internal ModularParameterDraft Result { get; private set; }

        internal InsertModuleCustomizationForm(
            ModularParameterDraft draft,
            Func<Dictionary<string, string>, ModularParameterDraft> validate)
        {
            _draft = draft; _validate = validate;
            this.FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI");
            // The theme dictionary must be merged before the FindResource calls below for
            // OutlineBtn and RedBtn, because FindResource throws when a key cannot be found.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            { Source = new Uri("/Busbar_1.0.0.1;component/UI/Styles/VELVERENTheme.xaml", UriKind.Relative) });
            // Rows are, in order, the title, the intro and status text, the star-sized parameter
            // area and the buttons. The zoom overlay later spans all four.
            var root = new Grid { Background = Brushes.White };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.Children.Add(new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 12, 0, 12),
                Margin = new Thickness(20, 0, 20, 0),
                Child = new TextBlock
                {
                    Text = "PARAMETERS",
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(227, 0, 15)),
                    FontSize = 13
                }
            });
            var intro = new TextBlock
            {
                Text = "Enable the relevant Special Edition option and edit its custom value. Apply checks the family before insertion. Dimensions are in the units shown; formula-only limits may not be listed.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Gray,
                FontSize = 12,
                Margin = new Thickness(20, 14, 20, 10)
            };
            // Hidden until UpdateSapLimits gives it text.
            _sapStatus = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = Brushes.Blue,
                Margin = new Thickness(20, 0, 20, 10),
                Visibility = Visibility.Collapsed
            };
            var header = new StackPanel();
            header.Children.Add(intro);
            header.Children.Add(_sapStatus);
            Grid.SetRow(header, 1);
            root.Children.Add(header);
            var body = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            var parametersScroll = new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(20, 0, 20, 0)
            };
            // The dimension drawings are supplementary and sit in their own column
            // beside the parameter list.
            var parameterContent = new Grid();
            // The first column takes the remaining width for the scrolling list, and the auto
            // column fits the 220-wide drawing panel.
            parameterContent.ColumnDefinitions.Add(new ColumnDefinition());
            parameterContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            parameterContent.Children.Add(parametersScroll);
            // Stays collapsed until LoadDimensionImages is called, so a form without drawings
            // shows only the list.
            _dimensionPanel = new StackPanel
            {
                Width = 220,
                Margin = new Thickness(0, 10, 20, 0),
                Visibility = Visibility.Collapsed
            };
            _dimensionPanel.Children.Add(new TextBlock
            {
                Text = "DIMENSION REFERENCE",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
            _dimensionImage = new Image { Height = 200, Stretch = System.Windows.Media.Stretch.Uniform };
            _dimensionPanel.Children.Add(new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Child = _dimensionImage
            });
            _dimensionStatus = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 8)
            };
            _dimensionPanel.Children.Add(_dimensionStatus);
            var navigation = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var previous = new Button
            {
                Content = "\uE76B",
                Width = 34, Height = 34,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Padding = new Thickness(0),
                ToolTip = "Previous image",
                Style = (Style)FindResource("OutlineBtn"),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var next = new Button
            {
                Content = "\uE76C",
                Width = 34, Height = 34,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Padding = new Thickness(0),
                ToolTip = "Next image",
                Style = (Style)FindResource("OutlineBtn")
            };
            // Both buttons pass an index that may fall out of range; ShowDimensionImage wraps it,
            // so Previous on the first of three images goes to the third.
            previous.Click += (s, e) => ShowDimensionImage(_dimensionIndex - 1);
            next.Click += (s, e) => ShowDimensionImage(_dimensionIndex + 1);
            navigation.Children.Add(previous);
            navigation.Children.Add(next);
            _dimensionPanel.Children.Add(navigation);
            Grid.SetColumn(_dimensionPanel, 1);
            parameterContent.Children.Add(_dimensionPanel);
            Grid.SetRow(parameterContent, 2);
            root.Children.Add(parameterContent);
            // GroupBy keeps first-occurrence order, so headings appear in draft row order, split
            // by Type or Instance and then by Group.
            List<ModularParameterRow> allowedRows = AllowedRows(draft);
            foreach (var group in allowedRows.GroupBy(r => (r.IsType ? "Type · " : "Instance · ") + r.Group))
            {
                body.Children.Add(new TextBlock
                {
                    Text = group.Key, FontWeight = FontWeights.SemiBold,
                    FontSize = 12, Margin = new Thickness(0, 12, 0, 8)
                });
                foreach (ModularParameterRow row in group)
                {
                    var input = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                    var labelText = new TextBlock
                    {
                        Text = row.Name + (string.IsNullOrEmpty(row.Unit) ? "" : " (" + row.Unit + ")"),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12,
                        Foreground = Brushes.Gray,
                        Margin = new Thickness(0, 0, 0, 4),
                        ToolTip = row.Description
                    };
                    input.Children.Add(labelText);
                    FrameworkElement editor;
                    if (row.IsYesNo)
                    {
                        // Yes/No fields are a single checkbox with its question beside it.
                        input.Children.Remove(labelText);
                        labelText.Margin = new Thickness(6, 0, 0, 0);
                        // Only the exact string "Yes" starts checked; "yes", null or any other
                        // value starts unchecked.
                        bool isEnabled = row.Value == "Yes";
                        var check = new CheckBox
                        {
                            Content = labelText,
                            IsChecked = isEnabled,
                            MinHeight = 24,
                            VerticalContentAlignment = VerticalAlignment.Center
                        };
                        // Returns the same "Yes"/"No" strings that gate checks in
                        // ValidateSapInputs compare against.
                        _readers[row.Key] = () => check.IsChecked == true ? "Yes" : "No";
                        check.Checked += (s, e) => ValidateSapInputs();
                        check.Unchecked += (s, e) => ValidateSapInputs();
                        editor = check;
                    }
                    else if (row.Choices != null)
                    {
                        var combo = new ComboBox
                        {
                            ItemsSource = row.Choices, DisplayMemberPath = "Value",
                            SelectedValuePath = "Key", SelectedValue = row.Value, MinHeight = 26,
                            FontSize = 12
                        };
                        // Falls back to the row's original value when nothing is selected or the
                        // selected key is not a string.
                        _readers[row.Key] = () => combo.SelectedValue as string ?? row.Value;
                        combo.SelectionChanged += (s, e) => ValidateSapInputs();
                        editor = combo;
                    }
                    else
                    {
                        var text = new TextBox
                        {
                            Text = row.Value, MinHeight = 26, BorderThickness = new Thickness(0),
                            Background = Brushes.Transparent, Padding = new Thickness(2), FontSize = 12,
                            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
                        };
                        _readers[row.Key] = () => text.Text;
                        text.TextChanged += (s, e) => ValidateSapInputs();
                        editor = text;
                    }
                    editor.ToolTip = row.Description;
                    // Read-only rows are still shown but disabled. Removing their reader keeps
                    // them out of Apply, the Apply-enable count and range checks, because
                    // validation finds no reader for them.
                    editor.IsEnabled = !row.IsReadOnly;
                    if (row.IsReadOnly) _readers.Remove(row.Key);
                    if (row.IsYesNo)
                    {
                        input.Children.Add(editor);
                    }
                    else
                    {
                        var border = new Border
                        {
                            CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
                            MaxWidth = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                            BorderBrush = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(210, 210, 210)),
                            Background = row.IsReadOnly ? Brushes.WhiteSmoke : Brushes.White,
                            Padding = new Thickness(6, 1, 6, 1), MinHeight = 30, Child = editor
                        };
                        // The border follows the list width but is capped at 240 by MaxWidth.
                        border.SetBinding(FrameworkElement.WidthProperty,
                            new System.Windows.Data.Binding("ActualWidth") { Source = body });
                        input.Children.Add(border);
                        // Registered even for read-only rows, although those never turn red
                        // because they have no reader.
                        _inputBorders[row.Key] = border;
                    }
                    body.Children.Add(input);
                    // Prints whichever bounds exist, so a row with Min 10, no Max and unit mm
                    // shows "Family: 10 –  mm".
                    if (row.Min != null || row.Max != null)
                        body.Children.Add(new TextBlock
                        {
                            Text = "Family: " + row.Min + " – " + row.Max + " " + row.Unit,
                            Foreground = Brushes.Gray, FontSize = 11,
                            Margin = new Thickness(0, 0, 0, 8)
                        });
                    if (!row.IsYesNo)
                    {
                        // Uses the limits the draft already holds at construction. Rows without a
                        // limit get a hidden label until UpdateSapLimits makes every label
                        // visible.
                        var limit = draft.SapLimits.FirstOrDefault(l => l.Key == row.Key);
                        var sapLabel = new TextBlock
                        {
                            Text = limit == null ? "" : "SAP: " + limit.Display,
                            Visibility = limit == null ? Visibility.Collapsed : Visibility.Visible,
                            Foreground = Brushes.Blue,
                            FontWeight = limit != null ? FontWeights.Bold : FontWeights.Normal,
                            FontSize = 11,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 0, 0, 8)
                        };
                        _sapLabels[row.Key] = sapLabel;
                        body.Children.Add(sapLabel);
                    }
                }
            }
            if (allowedRows.Count == 0)
                body.Children.Add(new TextBlock
                {
                    Text = "No parameters are enabled for customization for this module.",
                    TextWrapping = TextWrapping.Wrap
                });
            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(20, 14, 20, 14)
            };
            var ok = new Button
            {
                Content = "Apply", Width = 100, Height = 34,
                Style = (Style)FindResource("RedBtn"),
                IsEnabled = _readers.Count > 0
            };
            // Kept so ValidateSapInputs can toggle it; earlier calls from editor events see null
            // and skip this step.
            _apply = ok;
            ok.Click += Apply_Click;
            buttons.Children.Add(ok);
            var cancel = new Button
            {
                Content = "Back", Width = 90, Height = 34,
                Margin = new Thickness(10, 0, 0, 0),
                Style = (Style)FindResource("OutlineBtn")
            };
            cancel.Click += (s, e) => Cancelled?.Invoke();
            buttons.Children.Add(cancel);
            Grid.SetRow(buttons, 3);
            root.Children.Add(buttons);
            // Added last to the root grid so it draws above the other rows when visible. It covers
            // the whole form while an enlarged drawing is shown.
            var zoom = new Grid
            {
                Background = Brushes.White,
                Visibility = Visibility.Collapsed
            };
            zoom.RowDefinitions.Add(new RowDefinition());
            zoom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zoomImage = new Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(20, 0, 20, 0)
            };
            // Bound rather than copied, so paging while zoomed, or a new load, updates the
            // enlarged view too.
            zoomImage.SetBinding(Image.SourceProperty,
                new System.Windows.Data.Binding("Source") { Source = _dimensionImage });
            zoom.Children.Add(zoomImage);
            var backFromZoom = new Button
            {
                Content = "Back to parameters",
                Width = 150, Height = 34,
                HorizontalAlignment = HorizontalAlignment.Right,
                Style = (Style)FindResource("OutlineBtn"),
                Margin = new Thickness(20, 14, 20, 14)
            };
            backFromZoom.Click += (s, e) => zoom.Visibility = Visibility.Collapsed;
            Grid.SetRow(backFromZoom, 1);
            zoom.Children.Add(backFromZoom);
            Grid.SetRowSpan(zoom, 4);
            root.Children.Add(zoom);
            _dimensionImage.ToolTip = "Click to enlarge";
            _dimensionImage.Cursor = System.Windows.Input.Cursors.Hand;
            _dimensionImage.MouseLeftButtonUp += (s, e) =>
            {
                // Clicking an empty image does nothing, so the overlay never opens blank.
                if (_dimensionImage.Source != null)
                    zoom.Visibility = Visibility.Visible;
            };
            Content = root;
            // Colours the starting values against any limits already on the draft and sets Apply's
            // initial state.
            ValidateSapInputs();
        }

        private static string CatalogName(string name)
        {
            // Trims the name and collapses whitespace runs into one space, so "  Bar   Width "
            // becomes "Bar Width". Null becomes empty.
            return System.Text.RegularExpressions.Regex.Replace((name ?? "").Trim(), @"\s+", " ");
        }

        internal static List<ModularParameterRow> AllowedRows(ModularParameterDraft draft)
        {
            // Only lookup parameters whose flag is exactly true and whose name is not blank count.
            // Matching ignores case, and a null lookup list allows no rows.
            HashSet<string> names = new HashSet<string>((BusbarPluginV2_R19_R20_R21.Data.PluginDataStore.LookupParameters ?? new List<BusbarPluginV2_R19_R20_R21.Models.BusbarPluginLookupParameter>())
                .Where(p => p != null && p.UsuableForCustomization == true && !string.IsNullOrWhiteSpace(p.Name))
                .Select(p => CatalogName(p.Name)), StringComparer.OrdinalIgnoreCase);
            // A null draft yields an empty list rather than an exception.
            return draft == null ? new List<ModularParameterRow>() : draft.Rows
                .Where(r => names.Contains(CatalogName(r.Name))).ToList();
        }

        internal static Dictionary<string, string> AllowedValues(ModularParameterDraft draft)
        {
            // Only editable allowed rows qualify. The result contains only keys already present in
            // the draft's Values, with their stored values.
            HashSet<string> keys = new HashSet<string>(AllowedRows(draft)
                .Where(r => !r.IsReadOnly).Select(r => r.Key));
            return draft == null ? new Dictionary<string, string>() : draft.Values
                .Where(p => keys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        }

        internal void CancelImages()
        {
            // Only signals cancellation; the running load's finally block clears the field and
            // disposes the source.
            _imageCancellation?.Cancel();
        }

        private void ShowDimensionImage(int index)
        {
            if (_dimensionImages.Count == 0)
                return;
            // Adding Count before the modulo lets -1 wrap, so with 3 images index 3 gives 0 and -1
            // gives 2.
            _dimensionIndex = (index + _dimensionImages.Count) % _dimensionImages.Count;
            _dimensionImage.Source = _dimensionImages[_dimensionIndex];
            _dimensionStatus.Text = string.Format("{0} / {1}", _dimensionIndex + 1, _dimensionImages.Count);
        }

        internal static string DimensionImageFolder(BusbarPluginProduct product, string code)
        {
            // An explicit product URL wins, with trailing slashes trimmed because the loader
            // appends its own "/".
            if (!string.IsNullOrWhiteSpace(product.ModuleImagesUrl))
                return product.ModuleImagesUrl.TrimEnd('/');
            string nickname = (product.ProductNickname ?? "").Trim();
            // A nickname is used only when it is letter-then-digit groups joined by hyphens, such
            // as "AB12-CD3"; otherwise the module code is used. Either way it is URL-escaped and
            // appended to the base returned for MODULE_IMAGES_URL.
            if (!Regex.IsMatch(nickname, @"^[A-Za-z]+\d+(-[A-Za-z]+\d+)*$"))
                nickname = code;
            return Services.ServiceUrls.Get("MODULE_IMAGES_URL", "https://images.example/busbar/images/module/") + Uri.EscapeDataString(nickname);
        }

        /// <summary>
        /// The method is async void, so callers cannot await it, and it reports outcomes only
        /// through the status text. A new call cancels the previous load and takes over the shared
        /// list and controls.
        /// </summary>
        internal async void LoadDimensionImages(
            BusbarPluginProduct product,
            BusbarPluginProductsDockablePaneModulCodes module,
            CombinationEntry combo)
        {
            // The old load is cancelled before the field is replaced, so the old load's finally
            // sees a different source and leaves the new one alone.
            CancelImages();
            CancellationTokenSource cancel = new CancellationTokenSource();
            _imageCancellation = cancel;
            _dimensionPanel.Visibility = Visibility.Visible;
            _dimensionImages.Clear();
            _dimensionImage.Source = null;
            _dimensionStatus.Text = "Loading dimension images…";
            try
            {
                ProductSearchRequest lookup = ModularSapLimits.Request(module, combo);
                string folder = DimensionImageFolder(product, lookup.ModulKodu);
                // A non-numeric conductor count throws here. The general catch below handles it
                // and shows the could-not-load message.
                int conductors = int.Parse(lookup.IletkenSayisi, CultureInfo.InvariantCulture);
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    // Tries sequences 1 to 10, and for each one tries the extensions in order. The
                    // first missing sequence ends the search, so the drawings must be numbered
                    // contiguously from 1, for example folder/CODE-4-1.png, then
                    // folder/CODE-4-2.png.
                    for (int sequence = 1; sequence <= 10; sequence++)
                    {
                        BitmapImage bitmap = null;
                        foreach (string extension in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" })
                        {
                            // Checked before every request so a superseded load stops between
                            // attempts.
                            cancel.Token.ThrowIfCancellationRequested();
                            try
                            {
                                string address = folder + "/" + lookup.ModulKodu + "-" +
                                    conductors.ToString() + "-" + sequence.ToString() + extension;
                                using (HttpResponseMessage response = await client.GetAsync(address, cancel.Token))
                                {
                                    // A non-success status means this extension is absent, and the
                                    // loop tries the next one.
                                    if (!response.IsSuccessStatusCode)
                                        continue;
                                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                                    using (MemoryStream stream = new MemoryStream(bytes))
                                    {
                                        bitmap = new BitmapImage();
                                        bitmap.BeginInit();
                                        // OnLoad decodes the image during EndInit so the stream
                                        // can be disposed right after. Freeze makes the bitmap
                                        // read-only and usable across threads.
                                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                        bitmap.StreamSource = stream;
                                        bitmap.EndInit();
                                        bitmap.Freeze();
                                        // Leaves the extension loop once one format succeeds, and
                                        // the using blocks still dispose the stream and response.
                                        break;
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation is passed on, while any other per-attempt failure,
                                // such as a network error or bad image data, is treated as a
                                // missing file.
                                throw;
                            }
                            catch
                            {
                            }
                        }
                        // Stops a superseded load before it adds to the list that the newer load
                        // now owns.
                        cancel.Token.ThrowIfCancellationRequested();
                        if (bitmap == null)
                            break;
                        _dimensionImages.Add(bitmap);
                        // The first image is shown at index 0. Later images keep the current index
                        // but refresh the counter, so it reads "1 / 2", then "1 / 3".
                        ShowDimensionImage(_dimensionImages.Count == 1 ? 0 : _dimensionIndex);
                        bitmap = null;
                    }
                }
                if (_dimensionImages.Count == 0)
                    _dimensionStatus.Text = "No dimension images available.";
            }
            catch (Exception) when (!cancel.IsCancellationRequested)
            {
                // Runs only when this load was not cancelled. Drawings that were already shown
                // stay, and the message appears only if nothing loaded.
                if (_dimensionImages.Count == 0)
                    _dimensionStatus.Text = "Dimension images could not be loaded.";
            }
            catch (OperationCanceledException)
            {
                // A cancelled load exits quietly and leaves the status to the load that replaced
                // it.
                return;
            }
            finally
            {
                // Clears the field only if no newer load has replaced it.
                if (ReferenceEquals(_imageCancellation, cancel))
                    _imageCancellation = null;
                cancel.Dispose();
            }
        }

        private bool ValidateSapInputs()
        {
            bool valid = true;
            foreach (KeyValuePair<string, Border> pair in _inputBorders)
            {
                // A row without a limit is never out of range.
                ModularSapLimit limit = _draft.SapLimits.FirstOrDefault(l => l.Key == pair.Key);
                Func<string> gateReader;
                // Without a GateKey the limit always applies. Otherwise the gate row must read
                // "Yes", taken from its live editor if editable or from its stored draft value if
                // read-only. A gate row that is not found counts as not "Yes", so the limit is
                // skipped.
                bool gateEnabled = limit != null && (limit.GateKey == null ||
                    (_readers.TryGetValue(limit.GateKey, out gateReader) ? gateReader() :
                     _draft.Rows.FirstOrDefault(r => r.Key == limit.GateKey)?.Value) == "Yes");
                Func<string> reader;
                // A row with no reader, meaning a read-only row, is never flagged. Otherwise the
                // limit's Accepts decides on the current text.
                bool out_of_range = gateEnabled && _readers.TryGetValue(pair.Key, out reader) &&
                    !limit.Accepts(reader());
                pair.Value.BorderBrush = out_of_range
                    ? Brushes.Red
                    : new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(210, 210, 210));
                // Highlight the entered value itself as well as the boundary.
                var editor = pair.Value.Child as System.Windows.Controls.Control;
                if (editor != null) editor.Foreground = out_of_range ? Brushes.Red : Brushes.Black;
                // The tooltip on the border shows the violated limit only while the value is out
                // of range.
                pair.Value.ToolTip = out_of_range ? "SAP: " + limit.Display : null;
                valid &= !out_of_range;
            }
            // Apply needs every checked input within range and at least one editable row.
            if (_apply != null) _apply.IsEnabled = valid && _readers.Count > 0;
            return valid;
        }

        internal void UpdateSapLimits(Product product, bool loading, string error)
        {
            // Starts empty, so a null product or a mapping failure clears every limit on the
            // draft.
            List<ModularSapLimit> limits = new List<ModularSapLimit>();
            if (product != null)
            {
                try { limits = ModularSapLimits.Map(product, _draft.Rows); }
                catch (Exception ex)
                {
                    // A mapping failure is turned into the error message, then traced with the row
                    // names to aid diagnosis.
                    error = ex.Message;
                    ModularSapLimits.Trace(new
                    {
                        stage = "mapping-error",
                        error = error,
                        parameters = _draft.Rows.Select(r => r.Name).ToArray()
                    });
                }
            }
            _draft.SapLimits = limits;
            // Loading takes priority over an error. With neither, the text is empty and the status
            // line collapses.
            _sapStatus.Text = loading
                ? "SAP limits are loading in the background. You can edit parameters now; min/max values will appear when ready."
                : string.IsNullOrEmpty(error) ? "" : error + " Family rules remain available.";
            _sapStatus.Visibility = string.IsNullOrEmpty(_sapStatus.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            foreach (KeyValuePair<string, TextBlock> pair in _sapLabels)
            {
                ModularSapLimit limit = limits.FirstOrDefault(l => l.Key == pair.Key);
                // Every label becomes visible here, including those hidden at construction,
                // because each case below has a message.
                pair.Value.Visibility = Visibility.Visible;
                pair.Value.Text = limit != null ? "SAP: " + limit.Display
                    : (loading ? "SAP: loading limits…"
                      : (!string.IsNullOrEmpty(error) ? "SAP: unavailable; see the message above."
                        : "SAP: no matching range; family rules apply."));
                // The tooltip shows the limit's characteristic, or the error when there is no
                // limit.
                pair.Value.ToolTip = limit?.Characteristic ?? error;
                pair.Value.FontWeight = limit != null ? FontWeights.Bold : FontWeights.Normal;
            }
            // Re-checks current values, because the new limits may accept or reject what is
            // already entered.
            ValidateSapInputs();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Validates again instead of relying on the button state, so an out-of-range value
            // never reaches the delegate.
            if (!ValidateSapInputs()) return;
            try
            {
                // Starts from the stored values of editable allowed rows, then overrides only the
                // values the user changed. For example, a row stored as "100" but edited to "120"
                // sends "120", and a changed key missing from Values is added.
                var values = AllowedValues(_draft);
                foreach (var row in AllowedRows(_draft).Where(r => !r.IsReadOnly && _readers.ContainsKey(r.Key)))
                {
                    string v = _readers[row.Key]();
                    if (v != row.Value) values[row.Key] = v;
                }
                // If the delegate throws, the error dialog appears, Result keeps its previous
                // value and Applied is not raised.
                Result = _validate(values);
                Applied?.Invoke();
            }
            catch (Exception ex) { VELVERENDialog.ShowError(ex.Message, "Customize Module"); }
        }
    }
}
