/*
 * Shows a dialog where the user picks an active tag family from the plugin data store, can give it
 * an optional new name, and builds an ordered list of label specs, each bound to a lookup
 * parameter. OnLoaded loads and sorts the families and parameters, the search box narrows the
 * family list, and picking a family enables the editing controls. The shared state is _rows: each
 * row's controls write straight into their TagLabelSpec, and each edit re-renders the text
 * preview. Adding or removing a row rebuilds every row's controls. Create checks the name, drops
 * rows without a parameter, publishes the results and closes with DialogResult true, while Cancel
 * closes with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;

namespace BusbarPluginV2_R27.UI
{
    public partial class BusbarTagCreatorForm : Window
    {
        /// <summary>
        /// Categorization value that marks a product as a tag family. OnLoaded keeps only products
        /// whose ProductCategorizationId equals it, reading a null id as 0, so such products are
        /// excluded.
        /// </summary>
        private const int TagCategorizationId = 4;
        /// <summary>
        /// When true, FamilySearchBox_TextChanged returns at once without touching the placeholder
        /// or refiltering.
        /// </summary>
        private bool          _suppressEvents;
        /// <summary>
        /// Full list of tag families, loaded in OnLoaded and sorted by name. Filtering always
        /// starts from this list and builds a new list instead of changing it.
        /// </summary>
        private List<BusbarPluginProduct>           _allTagFamilies       = new List<BusbarPluginProduct>();
        /// <summary>
        /// The subset currently shown in familyListBox, replaced on every filter pass.
        /// </summary>
        private List<BusbarPluginProduct>           _filteredFamilies     = new List<BusbarPluginProduct>();
        /// <summary>
        /// Label rows in display and output order. Each row's controls keep a reference to their
        /// TagLabelSpec, so edits land in this list with no copy-back step.
        /// </summary>
        private readonly List<TagLabelSpec>         _rows                 = new List<TagLabelSpec>();
        /// <summary>
        /// Enabled lookup parameters with a non-blank GUID, sorted by name. Every label row's
        /// dropdown is filled from this list.
        /// </summary>
        private List<BusbarPluginLookupParameter>   _availableParams      = new List<BusbarPluginLookupParameter>();

        /// <summary>
        /// Follows the list selection and stays null while nothing real is selected, which keeps
        /// Create disabled.
        /// </summary>
        public BusbarPluginProduct SelectedTagProduct { get; private set; }
        public string              NewFamilyName      { get; private set; }
        /// <summary>
        /// Starts as an empty list, so a caller reading it after a cancelled dialog gets no labels
        /// rather than null.
        /// </summary>
        public List<TagLabelSpec>  Labels             { get; private set; } = new List<TagLabelSpec>();

        public BusbarTagCreatorForm()
        {
            InitializeComponent();
            // Loading data and setting the initial control state wait until the window's Loaded
            // event.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Keeps only non-null products with Status 1 and the tag categorization, sorted by
            // ProductName.
            _allTagFamilies = BusbarPluginV2_R27.Data.PluginDataStore.Products
                .Where(p => p != null
                         && p.Status == 1
                         && (p.ProductCategorizationId ?? 0) == TagCategorizationId)
                .OrderBy(p => p.ProductName)
                .ToList();

            // A null LookupParameters collection becomes an empty list, which leaves every row
            // dropdown empty. Parameters without a GUID are skipped because rows are matched and
            // kept by GUID.
            _availableParams = (BusbarPluginV2_R27.Data.PluginDataStore.LookupParameters
                                ?? new List<BusbarPluginLookupParameter>())
                               .Where(lp => lp != null && lp.Enable == 1 && !string.IsNullOrWhiteSpace(lp.Guid))
                               .OrderBy(lp => lp.Name)
                               .ToList();

            // An empty term shows every family. The calls after it show "(no labels yet)", lock
            // editing until a family is picked and set the Create hint.
            ApplyFamilyFilter(string.Empty);
            UpdatePreview();
            SetEditEnabled(false);
            UpdateCreateEnabled();
        }

        /// <summary>
        /// Locks or unlocks the name box, the add button and the label rows together. It is called
        /// with false at load and then with whether a family is selected.
        /// </summary>
        private void SetEditEnabled(bool enabled)
        {
            newNameBox.IsEnabled      = enabled;
            AddLabelBtn.IsEnabled     = enabled;
            labelsPanel.IsEnabled     = enabled;
        }

        private void FamilySearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents) return;

            // The placeholder checks for an empty string, but ApplyFamilyFilter checks for
            // whitespace. A term of only spaces therefore hides the placeholder while still
            // listing every family.
            string term = (sender as TextBox)?.Text ?? string.Empty;
            familySearchPlaceholder.Visibility = string.IsNullOrEmpty(term)
                ? Visibility.Visible
                : Visibility.Collapsed;

            ApplyFamilyFilter(term);
        }

        private void ApplyFamilyFilter(string term)
        {
            // Case-insensitive substring match on name, symbol name or nickname. For example, the
            // term "pan" matches a family named "Panel Tag". A blank term copies the full list.
            _filteredFamilies = string.IsNullOrWhiteSpace(term)
                ? new List<BusbarPluginProduct>(_allTagFamilies)
                : _allTagFamilies.Where(p =>
                      Contains(p.ProductName, term)
                      || Contains(p.ProductSymbolName, term)
                      || Contains(p.ProductNickname, term)
                  ).ToList();

            // Items are rebuilt from scratch, which also removes the selected item, so changing
            // the search term drops any family the user had picked.
            familyListBox.Items.Clear();

            foreach (var p in _filteredFamilies)
            {
                // Tag carries the product, so the selection handler reads it straight back from
                // the item without mapping indexes.
                var item = new ListBoxItem
                {
                    Content = BuildFamilyLabel(p),
                    Tag     = p,
                    ToolTip = BuildFamilyTooltip(p)
                };
                familyListBox.Items.Add(item);
            }

            // The placeholder entry is disabled and has no Tag, so it can never become
            // SelectedTagProduct.
            if (_filteredFamilies.Count == 0)
            {
                familyListBox.Items.Add(new ListBoxItem
                {
                    Content = new TextBlock
                    {
                        Text       = "No matching tag families",
                        FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
                        FontSize   = 11,
                        Foreground = new System.Windows.Media.SolidColorBrush(
                                        System.Windows.Media.Color.FromRgb(0x8A, 0x8D, 0x8F))
                    },
                    IsEnabled = false,
                    Focusable = false,
                    ToolTip   = "Filter returned no results."
                });
            }
        }

        /// <summary>
        /// A null or empty field never matches. The term itself is only ever non-blank here because
        /// blank terms skip matching entirely.
        /// </summary>
        private static bool Contains(string s, string term)
        {
            return !string.IsNullOrEmpty(s)
                && s.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds a two-line entry: the name (or "(unnamed)"), then the nickname, falling back to
        /// the symbol name. The second line is left out when both are empty.
        /// </summary>
        private static StackPanel BuildFamilyLabel(BusbarPluginProduct p)
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            panel.Children.Add(new TextBlock
            {
                Text         = p.ProductName ?? "(unnamed)",
                FontFamily   = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
                FontSize     = 12,
                Foreground   = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A))
            });

            string sub = !string.IsNullOrEmpty(p.ProductNickname)
                       ? p.ProductNickname
                       : p.ProductSymbolName;

            if (!string.IsNullOrEmpty(sub))
            {
                panel.Children.Add(new TextBlock
                {
                    Text       = sub,
                    FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
                    FontSize   = 10,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(0x8A, 0x8D, 0x8F)),
                    Margin     = new Thickness(0, 1, 0, 0)
                });
            }

            return panel;
        }

        /// <summary>
        /// Tooltip text: name, symbol (or "(default)"), a blank line, then the description (or "(no
        /// description)").
        /// </summary>
        private static string BuildFamilyTooltip(BusbarPluginProduct p)
        {
            string sym  = !string.IsNullOrEmpty(p.ProductSymbolName) ? p.ProductSymbolName : "(default)";
            string desc = !string.IsNullOrEmpty(p.ProductDescription) ? p.ProductDescription : "(no description)";
            return $"{p.ProductName}\nSymbol: {sym}\n\n{desc}";
        }

        private void NewNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Checks that the placeholder element is already assigned before setting its
            // visibility, since the event may fire before that.
            if (newNamePlaceholder != null)
                newNamePlaceholder.Visibility = string.IsNullOrEmpty(newNameBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void FamilyListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A placeholder or non-ListBoxItem selection yields null, which locks editing and
            // disables Create.
            SelectedTagProduct = (familyListBox.SelectedItem as ListBoxItem)?.Tag as BusbarPluginProduct;
            SetEditEnabled(SelectedTagProduct != null);
            UpdateCreateEnabled();
        }

        private void AddLabelBtn_Click(object sender, RoutedEventArgs e)
        {
            // A new row starts unbound with one space. It stays in _rows, but CreateBtn_Click
            // drops it unless a parameter is picked.
            _rows.Add(new TagLabelSpec
            {
                ParameterName = null,
                ParameterGuid = null,
                Prefix        = string.Empty,
                Suffix        = string.Empty,
                Spaces        = 1,
                BreakAfter    = false
            });

            // A full rebuild rather than an append, so row numbers and stripes are recomputed from
            // the list.
            RebuildLabelRows();
            UpdatePreview();
        }

        /// <summary>
        /// Recreates the controls for every row from _rows, giving each row its current position as
        /// its index.
        /// </summary>
        private void RebuildLabelRows()
        {
            labelsPanel.Children.Clear();

            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                int rowIndex = i;

                labelsPanel.Children.Add(BuildLabelRow(rowIndex, row));
            }

            // An empty list gets a hint line instead of rows.
            if (_rows.Count == 0)
            {
                labelsPanel.Children.Add(new TextBlock
                {
                    Text       = "No labels yet. Click \"+ Add Label\" to add one.",
                    FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
                    FontSize   = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(0x8A, 0x8D, 0x8F)),
                    Margin     = new Thickness(14, 12, 14, 12)
                });
            }
        }

        /// <summary>
        /// Builds one editable row on a seven-column grid. Every control writes directly into row
        /// and then calls UpdatePreview, so there is no separate save step.
        /// </summary>
        private System.Windows.Controls.Border BuildLabelRow(int index, TagLabelSpec row)
        {
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(14, 6, 14, 6) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(24) });  // #
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // Parameter
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(60) });  // Spaces
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(100) }); // Prefix
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(100) }); // Suffix
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(56) });  // Break
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(36) });  // X

            // Row number
            var numText = new TextBlock
            {
                Text       = (index + 1).ToString(),
                FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(0x50, 0x57, 0x59)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            System.Windows.Controls.Grid.SetColumn(numText, 0);
            grid.Children.Add(numText);

            // Parameter dropdown
            var paramCombo = new ComboBox
            {
                Margin               = new Thickness(0, 0, 6, 0),
                FontFamily           = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize             = 12,
                VerticalAlignment    = VerticalAlignment.Center,
                IsEditable           = false,
                IsTextSearchEnabled  = true,
                ToolTip              = "Shared parameter whose value this label will display."
            };
            // Each row builds its own ComboBoxItems, because a WPF item element can belong to only
            // one parent control.
            foreach (var lp in _availableParams)
            {
                var item = new ComboBoxItem
                {
                    Content = lp.Name,
                    Tag     = lp,
                    ToolTip = lp.Name + "\nGUID: " + lp.Guid
                };
                paramCombo.Items.Add(item);
            }

            // On a rebuild, restores the row's earlier pick by a case-insensitive GUID match. This
            // runs before the SelectionChanged handler is attached, so it does not write back to
            // row.
            if (!string.IsNullOrEmpty(row.ParameterGuid))
            {
                foreach (ComboBoxItem it in paramCombo.Items)
                {
                    var lp = it.Tag as BusbarPluginLookupParameter;
                    if (lp != null && string.Equals(lp.Guid, row.ParameterGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        paramCombo.SelectedItem = it;
                        break;
                    }
                }
            }

            // Only a selection that carries a lookup parameter updates the row. A cleared
            // selection leaves the earlier binding in place.
            paramCombo.SelectionChanged += (s, ev) =>
            {
                var sel = paramCombo.SelectedItem as ComboBoxItem;
                if (sel != null)
                {
                    var lp = sel.Tag as BusbarPluginLookupParameter;
                    if (lp != null)
                    {
                        row.ParameterName = lp.Name;
                        row.ParameterGuid = lp.Guid;
                        UpdatePreview();
                    }
                }
            };
            System.Windows.Controls.Grid.SetColumn(paramCombo, 1);
            grid.Children.Add(paramCombo);

            // Spaces
            var spacesBox = new TextBox
            {
                Text              = row.Spaces.ToString(),
                FontFamily        = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize          = 12,
                Padding           = new Thickness(4, 3, 4, 3),
                Margin            = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                ToolTip           = "Number of spaces inserted before this label's value."
            };
            // Empty, non-numeric or negative text sets Spaces to 0 while the box still shows what
            // was typed. For example, "-3" gives 0 and "2" gives 2.
            spacesBox.TextChanged += (s, ev) =>
            {
                int n;
                if (int.TryParse(spacesBox.Text, out n) && n >= 0)
                    row.Spaces = n;
                else
                    row.Spaces = 0;
                UpdatePreview();
            };
            System.Windows.Controls.Grid.SetColumn(spacesBox, 2);
            grid.Children.Add(spacesBox);

            // Prefix
            var prefixBox = new TextBox
            {
                Text              = row.Prefix ?? string.Empty,
                FontFamily        = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize          = 12,
                Padding           = new Thickness(4, 3, 4, 3),
                Margin            = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip           = "Static text shown before the parameter value (e.g. 'Line: ')."
            };
            // The row's Prefix tracks every keystroke and refreshes the preview.
            prefixBox.TextChanged += (s, ev) =>
            {
                row.Prefix = prefixBox.Text ?? string.Empty;
                UpdatePreview();
            };
            System.Windows.Controls.Grid.SetColumn(prefixBox, 3);
            grid.Children.Add(prefixBox);

            // Suffix
            var suffixBox = new TextBox
            {
                Text              = row.Suffix ?? string.Empty,
                FontFamily        = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize          = 12,
                Padding           = new Thickness(4, 3, 4, 3),
                Margin            = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip           = "Static text shown after the parameter value (e.g. ' A')."
            };
            // The row's Suffix tracks every keystroke and refreshes the preview.
            suffixBox.TextChanged += (s, ev) =>
            {
                row.Suffix = suffixBox.Text ?? string.Empty;
                UpdatePreview();
            };
            System.Windows.Controls.Grid.SetColumn(suffixBox, 4);
            grid.Children.Add(suffixBox);

            // Break flag (newline)
            var breakCheck = new CheckBox
            {
                IsChecked          = row.BreakAfter,
                Margin             = new Thickness(0, 0, 6, 0),
                VerticalAlignment  = VerticalAlignment.Center,
                HorizontalAlignment= System.Windows.HorizontalAlignment.Center,
                ToolTip            = "If checked, the next label starts on a new line."
            };
            // Separate Checked and Unchecked handlers keep BreakAfter in step with the box.
            breakCheck.Checked   += (s, ev) => { row.BreakAfter = true;  UpdatePreview(); };
            breakCheck.Unchecked += (s, ev) => { row.BreakAfter = false; UpdatePreview(); };
            System.Windows.Controls.Grid.SetColumn(breakCheck, 5);
            grid.Children.Add(breakCheck);

            // Remove X
            var removeBtn = new Button
            {
                Content            = "✕",
                Width              = 28,
                Height             = 24,
                Padding            = new Thickness(0),
                VerticalAlignment  = VerticalAlignment.Center,
                Background         = System.Windows.Media.Brushes.Transparent,
                BorderThickness    = new Thickness(0),
                FontSize           = 12,
                Foreground         = new System.Windows.Media.SolidColorBrush(
                                        System.Windows.Media.Color.FromRgb(0x8A, 0x8D, 0x8F)),
                Cursor             = System.Windows.Input.Cursors.Hand,
                ToolTip            = "Remove this label row."
            };
            // Removes the row by its captured index. This works because every removal rebuilds all
            // rows, giving the remaining ones indexes that match their new positions.
            removeBtn.Click += (s, ev) =>
            {
                _rows.RemoveAt(index);
                RebuildLabelRows();
                UpdatePreview();
            };
            System.Windows.Controls.Grid.SetColumn(removeBtn, 6);
            grid.Children.Add(removeBtn);

            // Alternates row backgrounds by index, with a bottom border between rows.
            var outer = new System.Windows.Controls.Border
            {
                Background     = (index % 2 == 0)
                                   ? System.Windows.Media.Brushes.White
                                   : new System.Windows.Media.SolidColorBrush(
                                       System.Windows.Media.Color.FromRgb(0xFA, 0xFA, 0xFA)),
                BorderBrush    = new System.Windows.Media.SolidColorBrush(
                                   System.Windows.Media.Color.FromRgb(0xEE, 0xEE, 0xEE)),
                BorderThickness= new Thickness(0, 0, 0, 1),
                Child          = grid
            };

            return outer;
        }

        private void UpdatePreview()
        {
            if (_rows.Count == 0)
            {
                previewBlock.Text = "(no labels yet)";
                return;
            }

            var sb = new StringBuilder();
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                string paramPh = string.IsNullOrEmpty(r.ParameterName) ? "<parameter>" : r.ParameterName;
                // Math.Max keeps the count at zero or above for the string constructor, which
                // rejects negative counts.
                string spaces  = new string(' ', Math.Max(0, r.Spaces));

                sb.Append(r.Prefix ?? string.Empty);
                sb.Append(spaces);
                sb.Append(paramPh);
                sb.Append(r.Suffix ?? string.Empty);

                // A break on the last row is ignored, so the preview never ends with a trailing
                // newline.
                if (r.BreakAfter && i < _rows.Count - 1)
                    sb.AppendLine();
            }

            previewBlock.Text = sb.ToString();
        }

        /// <summary>
        /// Create depends only on a family being selected, since labels are optional. The hint text
        /// tells the user which of the three states applies.
        /// </summary>
        private void UpdateCreateEnabled()
        {
            CreateBtn.IsEnabled = SelectedTagProduct != null;

            if (SelectedTagProduct == null)
            {
                hintBlock.Text = "Pick a base family on the left to enable the action.";
                return;
            }

            if (_rows.Count == 0)
            {
                hintBlock.Text = $"Base family: {SelectedTagProduct.ProductName}. Labels are optional.";
                return;
            }

            hintBlock.Text = $"Base family: {SelectedTagProduct.ProductName}.  {_rows.Count} label(s) configured.";
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Signals a cancel to the code that opened the dialog.
            DialogResult = false;
            Close();
        }

        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Guard for a click that happens without a family selected.
            if (SelectedTagProduct == null) return;

            // The name is trimmed first, so a name of only spaces counts as no new name and leaves
            // NewFamilyName null.
            string newName = (newNameBox.Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(newName))
            {
                // basic file-name sanity check
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    // Any character from the platform's invalid file-name set shows a warning and
                    // keeps the dialog open with nothing published.
                    if (newName.IndexOf(c) >= 0)
                    {
                        VELVERENDialog.ShowWarning("The new family name contains characters that are not allowed in a file name.",
                            "Busbar Tag Creator");
                        return;
                    }
                }
            }

            // Drop rows that are totally empty (no parameter)
            var cleaned = _rows.Where(r => !string.IsNullOrWhiteSpace(r.ParameterGuid)).ToList();

            // Results are published only after validation passes, so a rejected name leaves the
            // earlier values untouched.
            NewFamilyName = string.IsNullOrEmpty(newName) ? null : newName;
            Labels        = cleaned;

            // Signals success to the code that opened the dialog.
            DialogResult = true;
            Close();
        }
    }
}
