/*
 * Shows a modal dialog for choosing a base tag family from the local data store and building an
 * ordered list of label rows. On load it reads the active tag products and enabled lookup
 * parameters once, then the search box refilters the family list and a selection unlocks the label
 * editor. Each label row's controls write straight into a shared row object in _rows, and every
 * edit refreshes a plain-text preview. Create checks the optional new name against file-name
 * rules, drops rows without a parameter, fills the public result properties and closes with
 * DialogResult true; Cancel closes with false.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Modal dialog for creating a custom busbar tag family variant.
    /// Lists existing tag families from the local data store and lets the
    /// user build a multi-label tag definition (one row per parameter, with
    /// independent prefix/suffix text and a "break after" line-break flag).
    /// </summary>
    public partial class BusbarTagCreatorForm : Window
    {
        /// <summary>
        /// Products must carry this categorization id to be listed as tag families; it is compared
        /// directly against ProductCategorizationId.
        /// </summary>
        private const int TagCategorizationId = 4;

        /// <summary>
        /// Result property set whenever the list selection changes; the caller reads it after the
        /// dialog returns true.
        /// </summary>
        public BusbarPluginProduct SelectedTagProduct { get; private set; }
        /// <summary>
        /// Null when the user left the name box empty or whitespace, otherwise the trimmed name.
        /// </summary>
        public string NewFamilyName { get; private set; }
        /// <summary>
        /// Starts empty and is replaced on Create with only the rows that have a parameter GUID, in
        /// their on-screen order.
        /// </summary>
        public List<TagLabelSpec> Labels { get; private set; } = new List<TagLabelSpec>();

        /// <summary>
        /// Only read by the search handler, where true stops typing from refiltering the list.
        /// </summary>
        private bool _suppressEvents;
        /// <summary>
        /// Full sorted family list loaded once in OnLoaded; the search filter always starts from
        /// this list, never from the previous filtered result.
        /// </summary>
        private List<BusbarPluginProduct> _allTagFamilies = new List<BusbarPluginProduct>();
        private List<BusbarPluginProduct> _filteredFamilies = new List<BusbarPluginProduct>();
        /// <summary>
        /// Working list of label rows that the row editor, preview and Create all read; row
        /// controls hold references to these same objects.
        /// </summary>
        private readonly List<TagLabelSpec> _rows = new List<TagLabelSpec>();
        /// <summary>
        /// Loaded once, so every label row's combo box offers the same parameter list.
        /// </summary>
        private List<BusbarPluginLookupParameter> _availableParams = new List<BusbarPluginLookupParameter>();

        public BusbarTagCreatorForm()
        {
            InitializeComponent();
            // Data loading waits for Loaded so the named controls created by InitializeComponent
            // exist when the lists are filled.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Keeps only non-null products with Status equal to 1 and the tag categorization id,
            // sorted by ProductName.
            _allTagFamilies = PluginDataStore.Products
                .Where(p => p != null && p.Status == 1 && p.ProductCategorizationId == TagCategorizationId)
                .OrderBy(p => p.ProductName)
                .ToList();

            // A null LookupParameters collection becomes an empty list; parameters without a GUID
            // are dropped because rows are matched and saved by GUID.
            _availableParams = (PluginDataStore.LookupParameters ?? new List<BusbarPluginLookupParameter>())
                .Where(lp => lp != null && lp.Enable == 1 && !string.IsNullOrWhiteSpace(lp.Guid))
                .OrderBy(lp => lp.Name)
                .ToList();

            // An empty term lists every family; then the preview shows its empty text, editing
            // stays locked until a family is picked, and the footer shows the pick hint.
            ApplyFamilyFilter(string.Empty);
            UpdatePreview();
            SetEditEnabled(false);
            UpdateCreateEnabled();
        }

        /// <summary>
        /// Locks the name box, add button and label rows together so no labels can be edited before
        /// a base family is chosen.
        /// </summary>
        private void SetEditEnabled(bool enabled)
        {
            newNameBox.IsEnabled = enabled;
            AddLabelBtn.IsEnabled = enabled;
            labelsPanel.IsEnabled = enabled;
        }

        private void FamilySearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            // A sender that is not a TextBox, or has null text, is treated as an empty search.
            string term = (sender as System.Windows.Controls.TextBox)?.Text ?? string.Empty;
            // The placeholder shows only when the box is truly empty; a single space hides it yet
            // still lists every family, because the filter checks for whitespace.
            familySearchPlaceholder.Visibility = string.IsNullOrEmpty(term)
                ? Visibility.Visible : Visibility.Collapsed;
            ApplyFamilyFilter(term);
        }

        private void ApplyFamilyFilter(string term)
        {
            // Matches the term case-insensitively in name, symbol name or nickname; for example
            // "bus" matches a product named "Busbar Tag".
            _filteredFamilies = string.IsNullOrWhiteSpace(term)
                ? new List<BusbarPluginProduct>(_allTagFamilies)
                : _allTagFamilies.Where(p =>
                    Contains(p.ProductName, term) ||
                    Contains(p.ProductSymbolName, term) ||
                    Contains(p.ProductNickname, term)).ToList();

            // The list is rebuilt from scratch, so any previous selection is lost and
            // SelectionChanged fires with no family selected.
            familyListBox.Items.Clear();
            foreach (var p in _filteredFamilies)
            {
                var item = new System.Windows.Controls.ListBoxItem
                {
                    Content = BuildFamilyLabel(p),
                    Tag = p,
                    ToolTip = BuildFamilyTooltip(p)
                };
                familyListBox.Items.Add(item);
            }

            // The no-results entry is disabled, not focusable and has no Tag, so it can never
            // become SelectedTagProduct.
            if (_filteredFamilies.Count == 0)
            {
                familyListBox.Items.Add(new System.Windows.Controls.ListBoxItem
                {
                    Content = new TextBlock
                    {
                        Text = "No matching tag families",
                        FontFamily = new FontFamily("Roboto, Segoe UI"),
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(138, 141, 143))
                    },
                    IsEnabled = false,
                    Focusable = false,
                    ToolTip = "Filter returned no results."
                });
            }
        }

        /// <summary>
        /// Returns false for a null or empty field; with an empty term IndexOf returns 0, but
        /// ApplyFamilyFilter never calls this with a blank term.
        /// </summary>
        private static bool Contains(string s, string term)
            => !string.IsNullOrEmpty(s) && s.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Two-line label: the product name, or "(unnamed)", over a smaller grey subtitle.
        /// </summary>
        private static StackPanel BuildFamilyLabel(BusbarPluginProduct p)
        {
            var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            stack.Children.Add(new TextBlock
            {
                Text = p.ProductName ?? "(unnamed)",
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26))
            });
            // Nickname wins over symbol name; if both are empty no subtitle line is added.
            string sub = !string.IsNullOrEmpty(p.ProductNickname) ? p.ProductNickname : p.ProductSymbolName;
            if (!string.IsNullOrEmpty(sub))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(138, 141, 143)),
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }
            return stack;
        }

        private static string BuildFamilyTooltip(BusbarPluginProduct p)
        {
            string symbol = !string.IsNullOrEmpty(p.ProductSymbolName) ? p.ProductSymbolName : "(default)";
            string desc = !string.IsNullOrEmpty(p.ProductDescription) ? p.ProductDescription : "(no description)";
            // Product name, a symbol line, a blank line, then the description; missing fields show
            // "(default)" or "(no description)".
            return $"{p.ProductName}\nSymbol: {symbol}\n\n{desc}";
        }

        private void NewNameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Guards against the placeholder field not yet being set when this handler runs.
            if (newNamePlaceholder != null)
            {
                newNamePlaceholder.Visibility = string.IsNullOrEmpty(newNameBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void FamilyListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var li = familyListBox.SelectedItem as System.Windows.Controls.ListBoxItem;
            // Selecting the no-results entry or clearing the selection yields null, which locks
            // editing and disables Create.
            SelectedTagProduct = li?.Tag as BusbarPluginProduct;
            SetEditEnabled(SelectedTagProduct != null);
            UpdateCreateEnabled();
        }

        // ---- Label row editor ----

        private void AddLabelBtn_Click(object sender, RoutedEventArgs e)
        {
            _rows.Add(new TagLabelSpec
            {
                ParameterName = null,
                ParameterGuid = null,
                Prefix = string.Empty,
                Suffix = string.Empty,
                Spaces = 1,
                BreakAfter = false
            });
            RebuildLabelRows();
            UpdatePreview();
        }

        /// <summary>
        /// Recreates every row control from _rows, so each row's captured index again matches its
        /// position after an add or remove.
        /// </summary>
        private void RebuildLabelRows()
        {
            labelsPanel.Children.Clear();
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                int idx = i;
                labelsPanel.Children.Add(BuildLabelRow(idx, row));
            }

            // With no rows the panel shows a hint instead of an empty area.
            if (_rows.Count == 0)
            {
                labelsPanel.Children.Add(new TextBlock
                {
                    Text = "No labels yet. Click \"+ Add Label\" to add one.",
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(138, 141, 143)),
                    Margin = new Thickness(14, 12, 14, 12)
                });
            }
        }

        /// <summary>
        /// Builds one editable row whose handlers write directly into the given row object and
        /// refresh the preview; index is used for numbering, striping and removal.
        /// </summary>
        private Border BuildLabelRow(int index, TagLabelSpec row)
        {
            var grid = new Grid { Margin = new Thickness(14, 6, 14, 6) };
            // Columns: number, parameter (fills remaining width), spaces, prefix, suffix,
            // break-after and remove.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

            // #
            var idxBlock = new TextBlock
            {
                Text = (index + 1).ToString(),
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(80, 87, 89)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(idxBlock, 0);
            grid.Children.Add(idxBlock);

            // Parameter ComboBox
            var paramCombo = new ComboBox
            {
                Margin = new Thickness(0, 0, 6, 0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Shared parameter whose value this label will display.",
                IsEditable = false,
                IsTextSearchEnabled = true
            };
            foreach (var lp in _availableParams)
            {
                var item = new ComboBoxItem
                {
                    Content = lp.Name,
                    Tag = lp,
                    ToolTip = $"{lp.Name}\nGUID: {lp.Guid}"
                };
                paramCombo.Items.Add(item);
            }
            // Restores the chosen parameter after a rebuild by matching GUIDs case-insensitively;
            // a GUID not in the list leaves the combo empty.
            if (!string.IsNullOrEmpty(row.ParameterGuid))
            {
                foreach (var c in paramCombo.Items)
                {
                    if (c is ComboBoxItem cbi && cbi.Tag is BusbarPluginLookupParameter lp &&
                        string.Equals(lp.Guid, row.ParameterGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        paramCombo.SelectedItem = cbi;
                        break;
                    }
                }
            }
            // Only a real parameter item updates the row, so the name and GUID always come from
            // the same lookup parameter.
            paramCombo.SelectionChanged += (s, ev) =>
            {
                if (paramCombo.SelectedItem is ComboBoxItem cbi && cbi.Tag is BusbarPluginLookupParameter lp)
                {
                    row.ParameterName = lp.Name;
                    row.ParameterGuid = lp.Guid;
                    UpdatePreview();
                }
            };
            Grid.SetColumn(paramCombo, 1);
            grid.Children.Add(paramCombo);

            // Spaces
            var spacesBox = new System.Windows.Controls.TextBox
            {
                Text = row.Spaces.ToString(),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Padding = new Thickness(4, 3, 4, 3),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                ToolTip = "Number of spaces inserted before this label's value."
            };
            spacesBox.TextChanged += (s, ev) =>
            {
                // Text that is not a whole number or is negative sets Spaces to 0 while the box
                // keeps the typed text; for example "abc" or "-2" both give 0.
                if (int.TryParse(spacesBox.Text, out int v) && v >= 0)
                    row.Spaces = v;
                else
                    row.Spaces = 0;
                UpdatePreview();
            };
            Grid.SetColumn(spacesBox, 2);
            grid.Children.Add(spacesBox);

            // Prefix
            var prefixBox = new System.Windows.Controls.TextBox
            {
                Text = row.Prefix ?? string.Empty,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Padding = new Thickness(4, 3, 4, 3),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Static text shown before the parameter value (e.g. 'Line: ')."
            };
            // Prefix and suffix are stored as typed, including leading or trailing spaces.
            prefixBox.TextChanged += (s, ev) =>
            {
                row.Prefix = prefixBox.Text ?? string.Empty;
                UpdatePreview();
            };
            Grid.SetColumn(prefixBox, 3);
            grid.Children.Add(prefixBox);

            // Suffix
            var suffixBox = new System.Windows.Controls.TextBox
            {
                Text = row.Suffix ?? string.Empty,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Padding = new Thickness(4, 3, 4, 3),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Static text shown after the parameter value (e.g. ' A')."
            };
            suffixBox.TextChanged += (s, ev) =>
            {
                row.Suffix = suffixBox.Text ?? string.Empty;
                UpdatePreview();
            };
            Grid.SetColumn(suffixBox, 4);
            grid.Children.Add(suffixBox);

            // Break after
            var breakChk = new CheckBox
            {
                IsChecked = row.BreakAfter,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = "If checked, the next label starts on a new line."
            };
            // Separate Checked and Unchecked handlers keep BreakAfter in step with the box.
            breakChk.Checked += (s, ev) => { row.BreakAfter = true; UpdatePreview(); };
            breakChk.Unchecked += (s, ev) => { row.BreakAfter = false; UpdatePreview(); };
            Grid.SetColumn(breakChk, 5);
            grid.Children.Add(breakChk);

            // Remove
            var removeBtn = new Button
            {
                Content = "✕",
                Width = 28,
                Height = 24,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(138, 141, 143)),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Remove this label row."
            };
            // Removes by the index captured when this row was built; the full rebuild right after
            // renumbers all rows so later removals stay correct.
            removeBtn.Click += (s, ev) =>
            {
                _rows.RemoveAt(index);
                RebuildLabelRows();
                UpdatePreview();
            };
            Grid.SetColumn(removeBtn, 6);
            grid.Children.Add(removeBtn);

            // Even-indexed rows are white and odd ones light grey, giving alternating stripes.
            return new Border
            {
                Background = index % 2 == 0 ? Brushes.White : new SolidColorBrush(Color.FromRgb(250, 250, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(238, 238, 238)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid
            };
        }

        /// <summary>
        /// Shows each row as prefix, spaces, parameter name, suffix; for example prefix "Line: ", 1
        /// space, "Current", suffix " A" gives "Line:  Current A".
        /// </summary>
        private void UpdatePreview()
        {
            if (_rows.Count == 0)
            {
                previewBlock.Text = "(no labels yet)";
                return;
            }
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                string name = string.IsNullOrEmpty(row.ParameterName) ? "<parameter>" : row.ParameterName;
                // Math.Max keeps the space count non-negative before building the padding string.
                string spaceStr = new string(' ', Math.Max(0, row.Spaces));
                sb.Append(row.Prefix ?? string.Empty);
                sb.Append(spaceStr);
                sb.Append(name);
                sb.Append(row.Suffix ?? string.Empty);
                // A break on the last row adds nothing, so the preview never ends with an empty
                // line.
                if (row.BreakAfter && i < _rows.Count - 1)
                    sb.AppendLine();
            }
            previewBlock.Text = sb.ToString();
        }

        // ---- Footer ----

        private void UpdateCreateEnabled()
        {
            // Create depends only on a selected family; labels and a new name are both optional.
            CreateBtn.IsEnabled = SelectedTagProduct != null;
            if (SelectedTagProduct == null)
            {
                hintBlock.Text = "Pick a base family on the left to enable the action.";
                return;
            }
            if (_rows.Count == 0)
                hintBlock.Text = $"Base family: {SelectedTagProduct.ProductName}. Labels are optional.";
            else
                hintBlock.Text = $"Base family: {SelectedTagProduct.ProductName}.  {_rows.Count} label(s) configured.";
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog and returns false to the
            // caller.
            DialogResult = false;
            Close();
        }

        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTagProduct == null)
                return;

            // The name is trimmed first, so an all-space entry counts as no name.
            string name = (newNameBox.Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(name))
            {
                // Any character from the platform's invalid file-name set, such as '/' in "Tag/A",
                // rejects the name; the dialog then stays open with nothing returned.
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    if (name.IndexOf(c) >= 0)
                    {
                        VELVERENDialog.ShowWarning("The new family name contains characters that are not allowed in a file name.",
                            "Busbar Tag Creator");
                        return;
                    }
                }
            }

            // Strip empty parameter rows
            var cleanedRows = _rows.Where(r => !string.IsNullOrWhiteSpace(r.ParameterGuid)).ToList();
            // An empty name becomes null rather than an empty string.
            NewFamilyName = string.IsNullOrEmpty(name) ? null : name;
            Labels = cleanedRows;
            DialogResult = true;
            Close();
        }
    }
}
