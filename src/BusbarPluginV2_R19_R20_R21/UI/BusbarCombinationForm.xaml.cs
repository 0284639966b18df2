/*
 * Runs the WPF dialog in which the user builds a busbar combination by picking a product group's
 * material, ampere rate, busbar code, conductor, protection degree, RAL, painted flag and line
 * name from the PluginDataStore catalogs. OnLoaded resolves the group, fills the combos and
 * optionally prefills them from a saved entry; after that, selection handlers rebuild each
 * downstream list in the chain material, ampere rate, busbar code. Segmented mode adds an output
 * card whose ampere rates and codes come from reduction-table rows keyed by the input side's
 * picks. RAL options are shown from the cache first and then refreshed by an async fetch that is
 * cancelled when the window closes. CreateBtn_Click validates the picks and builds the entry or
 * the input/output pair, then registers it and reveals the ribbon unless SelectionOnly is set, and
 * closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class BusbarCombinationForm : Window
    {
        /// <summary>
        /// Group whose catalog rows drive every list. OnLoaded sets it and ApplyProductGroup
        /// reassigns it. While it is null the lists stay empty and CreateBtn_Click refuses to save.
        /// </summary>
        private BusbarMainProductGroup _selectedGroup;
        /// <summary>
        /// Holds conductor codes that are parallel by index to conductorCombo.Items.
        /// PopulateGroupDependentCombos rebuilds both together, and CreateBtn_Click and
        /// SelectConductor look codes up by combo index.
        /// </summary>
        private List<string> _conductorCodes = new List<string>();
        /// <summary>
        /// Output-side counterpart of _conductorCodes, kept parallel to outputConductorCombo.Items
        /// by PopulateOutputConductors.
        /// </summary>
        private List<string> _outputConductorCodes = new List<string>();
        /// <summary>
        /// Timer returned by GifAnimationHelper.Animate. It is stopped on a group change, on Create
        /// and when the window closes.
        /// </summary>
        private DispatcherTimer _gifTimer;
        /// <summary>
        /// Cancelled from the Closed handler so that a RAL fetch finishing after the window has
        /// closed does not update the cache or the combo.
        /// </summary>
        private readonly CancellationTokenSource _ralCancellation = new CancellationTokenSource();
        /// <summary>
        /// True only while SetRalOptions swaps the RAL items, so that the selection changes this
        /// raises are not taken as user picks.
        /// </summary>
        private bool _updatingRal;
        /// <summary>
        /// Set by a user RAL pick or by restoring a previous design. In segmented mode it decides
        /// whether the output entry copies the input RAL or keeps the RAL of _outputPrePopulate.
        /// </summary>
        private bool _ralSelectionChanged;
        /// <summary>
        /// Entry being edited. When it is non-null, the group comes from this entry's own
        /// ProductGroupName and the button reads Edit Combination.
        /// </summary>
        private CombinationEntry _prePopulate;
        /// <summary>
        /// Saved output-side entry. It is set only by the two-argument constructor and read for the
        /// output prefill and the fallback output RAL.
        /// </summary>
        private CombinationEntry _outputPrePopulate;
        /// <summary>
        /// Set only by the two-argument constructor. It makes the material, ampere and code lists
        /// come from ReductionTable instead of Specifications, shows the output card and locks the
        /// output conductor, degree and material to the input side.
        /// </summary>
        private bool _segmentedMode;
        /// <summary>
        /// Collects "label: value" texts for saved values that PrefillCombo or SelectConductor
        /// could not match. ShowPrefillIssues shows them all in one validation message.
        /// </summary>
        private readonly List<string> _prefillIssues = new List<string>();
        /// <summary>
        /// Guard that is held true while one line-name box is written from code, so that the mirror
        /// in LineNameTxt_TextChanged does not run again on its own write.
        /// </summary>
        private bool _lineNameSyncing;

        /// <summary>
        /// In segmented mode (2+ obstacles) both sides are returned here, input side first,
        /// then the output side. Not set in single-side mode.
        /// </summary>
        public List<CombinationEntry> SegmentedCombinations { get; private set; }

        /// <summary>
        /// Set only in CreateBtn_Click, right before the dialog closes with DialogResult true. In
        /// segmented mode it is the same object as the first item of SegmentedCombinations.
        /// </summary>
        public CombinationEntry SelectedCombination { get; private set; }

        /// <summary>
        /// Selection-only mode: the chosen combination is returned via SelectedCombination
        /// without changing the active product group, registering it in the session, or
        /// showing ribbon panels and buttons.
        /// </summary>
        internal bool SelectionOnly { get; set; }

        /// <summary>
        /// New-combination dialog with no prefill. OnLoaded defaults to the active ribbon group, or
        /// else to the first active group.
        /// </summary>
        public BusbarCombinationForm()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Edit dialog. OnLoaded resolves the entry's own product group and blocks editing if that
        /// group is not in the catalog.
        /// </summary>
        public BusbarCombinationForm(CombinationEntry prePopulate)
        {
            InitializeComponent();
            _prePopulate = prePopulate;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Segmented mode (2+ obstacles). Pre-populates BOTH the input (just-opened, origin
        /// side) and the output (reduced, side two) editors from a consecutive pair of saved
        /// combinations, with the output card enabled — so the user can configure both sides
        /// in this one window and save them as a pair.
        /// </summary>
        /// <param name="input">Pre-populated input-side combination (origin side).</param>
        /// <param name="output">Pre-populated output-side combination (reduced side).</param>
        public BusbarCombinationForm(CombinationEntry input, CombinationEntry output)
        {
            InitializeComponent();
            _prePopulate = input;
            _outputPrePopulate = output;
            _segmentedMode = true;
            // The larger window leaves room for the output card columns that OnLoaded opens in
            // segmented mode.
            Width = 1280;
            Height = 765;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// The order of steps matters here. The group is resolved and applied before any prefill,
        /// because PrePopulateFromEntry matches the saved values against the lists that
        /// ApplyProductGroup builds. Likewise the output lists are built only after the input side
        /// is filled, since they are keyed by the input picks.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // This handler is attached before the early return below, so cancellation and timer
            // cleanup still happen when editing is blocked.
            Closed += (s, args) => { _ralCancellation.Cancel(); _gifTimer?.Stop(); };

            // Fills the combo at once from the cached codes so it is usable before the fetch
            // returns. A stored description that is missing from the cache is appended so it stays
            // selected.
            SetRalOptions(PluginDataStore.ProductRalCodes, _prePopulate?.RalDescription);
            // Fire-and-forget. The method returns at its first await and finishes later on the UI
            // thread.
            LoadRalOptionsAsync();

            // For an edit, pre-select the combination's OWN product group from the catalog —
            // never the active ribbon group. Falls back rather than silently switching groups.
            if (_prePopulate != null && !string.IsNullOrEmpty(_prePopulate.ProductGroupName))
            {
                // The names are trimmed and compared case-insensitively, so " e-line koii "
                // resolves to a catalog group named "E-LINE KOII". A null MainProductGroups leaves
                // the result null.
                _selectedGroup = PluginDataStore.MainProductGroups?
                    .FirstOrDefault(g => g != null && !string.IsNullOrEmpty(g.ProductGroupName) &&
                        string.Equals(g.ProductGroupName.Trim(), _prePopulate.ProductGroupName.Trim(),
                                      StringComparison.OrdinalIgnoreCase));
            }

            // Reaching this point with a prefill but no group means the entry's group is missing
            // from the catalog. The method returns before any list is built, so all combos stay
            // empty and Create stays disabled.
            if (_prePopulate != null && _selectedGroup == null)
            {
                // The route names a product group that is not in this user's catalog.
                // Do NOT fall back to the active ribbon group; block editing instead.
                createBtn.IsEnabled = false;
                ShowValidation("The selected route's product group could not be resolved. "
                    + "Check G_ProductGroup before editing.");
                return;
            }

            // Select the ribbon-selected group as default, falling back to first group
            if (_selectedGroup == null)
                _selectedGroup = ActiveProductGroupContext.ActiveGroup;

            // Last fallback: the active group (Status "1") with the lowest SortIndex.
            if (_selectedGroup == null)
                _selectedGroup = PluginDataStore.MainProductGroups
                    .Where(g => g.Status == "1")
                    .OrderBy(g => g.SortIndex)
                    .FirstOrDefault();

            // If no group resolves, every combo stays empty and CreateBtn_Click reports the
            // missing group.
            if (_selectedGroup != null)
                ApplyProductGroup(_selectedGroup);

            // Runs after the group is known so the history list is filtered to that group.
            PopulatePreviousDesigns();

            // Pre-populate if editing an existing combination
            if (_prePopulate != null)
            {
                // Matches the saved values against the freshly built lists. Any mismatches go to
                // _prefillIssues and are shown at the end of OnLoaded.
                PrePopulateFromEntry(_prePopulate);
                createBtn.Content = "Edit Combination";
            }

            // Segmented mode: show the input badge + the output card side-by-side
            if (_segmentedMode)
            {
                inputSegmentBadge.Visibility = Visibility.Visible;
                outputCard.Visibility = Visibility.Visible;
                outputGapColumn.Width = new GridLength(24);
                outputColumn.Width = new GridLength(340);

                // Both sides belong to the same continuous line: seed the output side's
                // Line Name from the input's; later input edits are mirrored by
                // LineNameTxt_TextChanged.
                _lineNameSyncing = true;
                // Copies the line name that PrePopulateFromEntry has just set on the input side,
                // inside the same guard that LineNameTxt_TextChanged checks.
                try { outputLineNameTxt.Text = lineNameTxt.Text ?? string.Empty; }
                finally { _lineNameSyncing = false; }
                Title = "Edit Combination — Reduction Input & Output";

                // Populate output side dropdowns from same product group
                if (_selectedGroup != null)
                {
                    // Built after the input prefill so that the output lists reflect the restored
                    // input material, ampere rate and code.
                    PopulateOutputMaterials(_selectedGroup.ProductGroupName);
                    PopulateOutputConductors(_selectedGroup);
                    PopulateOutputDegrees(_selectedGroup);
                }

                // Rebuilds the output ampere rates and codes from the input picks. It has to come
                // before PrePopulateOutputFromEntry, which matches the saved output values against
                // these lists.
                RefreshOutputFromInput();

                if (_outputPrePopulate != null)
                {
                    // A non-blank saved output line name replaces the copy seeded from the input
                    // above.
                    PrePopulateOutputFromEntry(_outputPrePopulate);
                }

                // Default output conductor + degree to match the input side
                SetComboByText(outputConductorCombo, conductorCombo.SelectedItem?.ToString());
                SetComboByText(outputDegreeCombo, degreeCombo.SelectedItem?.ToString());
            }

            // Shows the issues collected by both prefill passes together in one message. When
            // there are none, nothing is shown.
            ShowPrefillIssues();
        }

        #region RAL

        /// <summary>
        /// Null when nothing is selected. The blank first item yields an empty string, which
        /// CreateBtn_Click stores as the RAL.
        /// </summary>
        private string SelectedRalDescription =>
            (ralCombo.SelectedItem as ProductRalCode)?.Description;

        /// <summary>
        /// Repopulates the compact RAL selector. The blank item preserves a valid empty
        /// state; an existing stored value that is catalog-disabled or absent remains visible.
        /// </summary>
        private void SetRalOptions(IEnumerable<ProductRalCode> options, string selectedDescription)
        {
            // The blank item is always at index 0, so "no RAL" can be selected and serves as the
            // fallback selection.
            var values = new List<ProductRalCode> { new ProductRalCode { Description = string.Empty } };
            // Keeps only active entries with a non-blank description, ordered by SortOrder and
            // then by Id.
            values.AddRange((options ?? Enumerable.Empty<ProductRalCode>())
                .Where(p => p != null && p.Status && !string.IsNullOrWhiteSpace(p.Description))
                .OrderBy(p => p.SortOrder).ThenBy(p => p.Id));

            // Uses an exact ordinal match. A stored description that is disabled or absent in the
            // catalog is appended at the end, so editing an old entry does not silently drop its
            // RAL.
            if (!string.IsNullOrEmpty(selectedDescription) &&
                !values.Any(p => string.Equals(p.Description, selectedDescription, StringComparison.Ordinal)))
                values.Add(new ProductRalCode { Description = selectedDescription });

            // Swapping ItemsSource and SelectedItem raises SelectionChanged. This flag keeps those
            // programmatic changes from marking _ralSelectionChanged.
            _updatingRal = true;
            try
            {
                ralCombo.ItemsSource = values;
                // Falls back to the blank item when there is no match. A null description
                // therefore selects the blank item too.
                ralCombo.SelectedItem = values.FirstOrDefault(
                    p => string.Equals(p.Description, selectedDescription, StringComparison.Ordinal))
                    ?? values[0];
            }
            finally { _updatingRal = false; }
        }

        /// <summary>
        /// Exceptions are handled inside because an async void method would otherwise raise them on
        /// the dispatcher.
        /// </summary>
        private async void LoadRalOptionsAsync()
        {
            try
            {
                var ralCodes = await new ApiService().GetProductRalCodesAsync(_ralCancellation.Token);
                // The window may have closed during the await. In that case neither the shared
                // cache nor the closed window's combo is touched.
                if (_ralCancellation.IsCancellationRequested) return;
                // Updates the process-wide cache, so later dialogs start from this list.
                PluginDataStore.ProductRalCodes = ralCodes;
                // Passes the current selection so that a user's pick, or a stored value, survives
                // the refresh.
                SetRalOptions(ralCodes, SelectedRalDescription);
            }
            catch (OperationCanceledException) when (_ralCancellation.IsCancellationRequested) { }
            catch (Exception)
            {
                // Any failure other than a cancellation caused by closing lands here. The cached
                // options and the current selection are left as they are.
                if (_ralCancellation.IsCancellationRequested) return;
                // Keep the saved value selectable; do not erase persisted data on a transient RAL fetch error.
                ralLoadMessage.Text =
                    "RAL list could not be loaded. Existing values are kept; you can use the available list or continue without RAL.";
                ralLoadMessage.Visibility = Visibility.Visible;
            }
        }

        private void RalCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user picks count. Programmatic changes inside SetRalOptions are filtered out by
            // _updatingRal.
            if (!_updatingRal) _ralSelectionChanged = true;
        }

        #endregion

        #region Product Group

        /// <summary>
        /// Applies the selected product group to update header, GIF, and enable dropdowns.
        /// </summary>
        private void ApplyProductGroup(BusbarMainProductGroup group)
        {
            _selectedGroup = group;

            productGroupTitle.Text = group.ProductGroupName;
            // MinLength and MaxLength are shown as-is, with no formatting.
            productGroupSubtitle.Text = $"Min: {group.MinLength} mm  |  Max: {group.MaxLength} mm";

            // Painted panel: only for E-LINE KOII
            bool isKoii = (group.ProductGroupName ?? "").Trim().Equals(
                "E-LINE KOII", StringComparison.OrdinalIgnoreCase);
            // Any other group resets the painted combo to index 0. CreateBtn_Click stores Painted
            // only when this panel is visible and index 1 is selected.
            paintedPanel.Visibility = isKoii ? Visibility.Visible : Visibility.Collapsed;
            if (!isKoii) paintedCombo.SelectedIndex = 0;

            // Conductor and degree lists come from the group's own comma lists. Materials start
            // the material, ampere, code cascade.
            PopulateGroupDependentCombos(group);
            PopulateMaterials(group.ProductGroupName);
            StartGifAnimation(group.ProductGroupName);
        }

        /// <summary>
        /// Starts the animated GIF for the product group (see
        /// <see cref="ActiveProductGroupContext.GetProductGifUri"/>); the placeholder is
        /// hidden while a GIF plays and shown for groups without one.
        /// </summary>
        private void StartGifAnimation(string productGroupName)
        {
            // Stops the previous timer first so that two animations never write to productImage.
            _gifTimer?.Stop();
            _gifTimer = null;
            productImage.Source = null; // clear any leftover between-group GIF before starting.

            // An empty or null URI means the group has no GIF, so the placeholder is shown
            // instead.
            string gifUri = ActiveProductGroupContext.GetProductGifUri(productGroupName);
            if (string.IsNullOrEmpty(gifUri))
            {
                imagePlaceholder.Visibility = Visibility.Visible; // reset for GIF-less groups.
                return;
            }

            imagePlaceholder.Visibility = Visibility.Collapsed;
            _gifTimer = GifAnimationHelper.Animate(productImage, gifUri, 80);
        }

        #endregion

        #region PopulatePreviousDesigns

        /// <summary>
        /// The entries follow a placeholder at index 0 and are filtered by exact, case-sensitive
        /// group name. PreviousDesignsCombo_SelectionChanged repeats the same filter, so that
        /// SelectedIndex - 1 points at the same history entry.
        /// </summary>
        private void PopulatePreviousDesigns()
        {
            previousDesignsCombo.Items.Clear();
            previousDesignsCombo.Items.Add("— Select a previous design —");

            foreach (var entry in (_selectedGroup != null
                ? CombinationSession.History.Where(e => e.ProductGroupName == _selectedGroup.ProductGroupName)
                : CombinationSession.History.AsEnumerable()))
                previousDesignsCombo.Items.Add(entry.ToString());

            previousDesignsCombo.SelectedIndex = 0;
        }

        #endregion

        #region Dropdown Cascade

        /// <summary>
        /// Clears the ampere and code combos too, so that no stale lower-level values remain when
        /// the material list changes.
        /// </summary>
        private void PopulateMaterials(string productGroupName)
        {
            materialCombo.Items.Clear();
            amperRateCombo.Items.Clear();
            busbarCodeCombo.Items.Clear();

            // Segmented mode offers only materials that have active (Status 1) reduction-table
            // rows for the selected group's Id.
            if (_segmentedMode)
            {
                // Only materials that have active reduction-table rows for this group.
                var matIds = (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                    .Where(r => r != null && r.Status == 1 &&
                                r.MainProductGroupId.HasValue && r.MaterialId.HasValue &&
                                r.MainProductGroupId.Value == (_selectedGroup?.Id ?? -1))
                    .Select(r => r.MaterialId.Value)
                    .Distinct()
                    .ToList();
                // Material ids are mapped to the names of active material types. Ids with no
                // active type or a blank name are dropped, and names are deduplicated and sorted
                // case-insensitively.
                var materialTypes = PluginDataStore.ProductMaterialTypes ?? new List<BusbarPluginProductMaterialType>();
                var names = matIds
                    .Select(id => materialTypes.FirstOrDefault(m => m != null && m.Status == 1 && m.Id == id)?.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var n in names) materialCombo.Items.Add(n);
            }
            else
            {
                // Single-side mode takes the distinct materials of the specifications whose group
                // matches, in default string order.
                var materials = PluginDataStore.Specifications
                    .Where(s => CombinationValueMatcher.Matches(s.ProductGroupName, productGroupName))
                    .Select(s => s.Material)
                    .Distinct()
                    .OrderBy(m => m)
                    .ToList();
                foreach (var m in materials) materialCombo.Items.Add(m);
            }

            // Selecting the first item raises SelectionChanged, so MaterialCombo_SelectionChanged
            // goes on to fill the ampere rates.
            if (materialCombo.Items.Count > 0) materialCombo.SelectedIndex = 0;
        }

        private void PopulateAmperRates(string productGroupName, string material)
        {
            amperRateCombo.Items.Clear();
            busbarCodeCombo.Items.Clear();

            if (_segmentedMode)
            {
                // Unknown or blank material names give no id, and the list then stays empty.
                int? matId = GetMaterialIdByName(material);
                if (_selectedGroup == null || !matId.HasValue) return;
                // Distinct InputAmperRate values, sorted numerically ascending. They are written
                // in invariant culture so that PopulateBusbarCodes can parse them back with
                // int.TryParse.
                var rates = (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                    .Where(r => r != null && r.Status == 1 &&
                                r.MainProductGroupId.HasValue && r.MainProductGroupId.Value == _selectedGroup.Id &&
                                r.MaterialId == matId.Value)
                    .Select(r => r.InputAmperRate)
                    .Distinct()
                    .OrderBy(a => a)
                    .ToList();
                foreach (var a in rates) amperRateCombo.Items.Add(a.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                var rates = PluginDataStore.Specifications
                    .Where(s => CombinationValueMatcher.Matches(s.ProductGroupName, productGroupName)
                        && CombinationValueMatcher.Matches(s.Material, material))
                    // Order by NUMERIC ampere value, not string order — a lexical "OrderBy" puts
                    // "1000" before "250"/"400". The displayed string itself is unchanged.
                    .Select(s => s.Amper)
                    .Distinct()
                    .OrderBy(a => { double.TryParse(a, out var v); return v; })
                    .ToList();
                foreach (var a in rates) amperRateCombo.Items.Add(a);
            }

            // Picking the first rate cascades to the busbar codes through
            // AmperRateCombo_SelectionChanged.
            if (amperRateCombo.Items.Count > 0) amperRateCombo.SelectedIndex = 0;
        }

        private void PopulateBusbarCodes(string productGroupName, string material, string amper)
        {
            busbarCodeCombo.Items.Clear();

            if (_segmentedMode)
            {
                int? matId = GetMaterialIdByName(material);
                // The ampere string must parse to a positive integer. For example "400" matches
                // rows with InputAmperRate 400, and "" or "0" leaves the list empty.
                if (_selectedGroup == null || !matId.HasValue || !int.TryParse(amper, out int amperInt) || amperInt <= 0) return;
                var codes = (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                    .Where(r => r != null && r.Status == 1 &&
                                r.MainProductGroupId.HasValue && r.MainProductGroupId.Value == _selectedGroup.Id &&
                                r.MaterialId == matId.Value && r.InputAmperRate == amperInt)
                    .Select(r => r.InputAmperCode)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();
                foreach (var c in codes) busbarCodeCombo.Items.Add(c.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                // Single-side codes come from specification rows that match the group, material
                // and ampere string.
                var codes = PluginDataStore.Specifications
                    .Where(s => CombinationValueMatcher.Matches(s.ProductGroupName, productGroupName)
                        && CombinationValueMatcher.Matches(s.Material, material)
                        && CombinationValueMatcher.Matches(s.Amper, amper))
                    .Select(s => s.BusbarCode)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();
                foreach (var c in codes) busbarCodeCombo.Items.Add(c);
            }

            if (busbarCodeCombo.Items.Count > 0) busbarCodeCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the Id of the first active material type whose name matches, or null for a blank
        /// or unknown name. A null id makes the segmented populate methods return with empty lists.
        /// </summary>
        private static int? GetMaterialIdByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return (PluginDataStore.ProductMaterialTypes ?? new List<BusbarPluginProductMaterialType>())
                .FirstOrDefault(x => x != null && x.Status == 1 &&
                                     CombinationValueMatcher.Matches(x.Name, name))?.Id;
        }

        private void PopulateGroupDependentCombos(BusbarMainProductGroup group)
        {
            // Conductor options zip the comma-separated Configurations with the parallel
            // ConductorCodes list; a configuration without a matching code gets an empty code.
            conductorCombo.Items.Clear();
            _conductorCodes.Clear();
            if (!string.IsNullOrEmpty(group.Configurations))
            {
                var configs = group.Configurations.Split(',');
                var codes = (group.ConductorCodes ?? string.Empty).Split(',');
                for (int i = 0; i < configs.Length; i++)
                {
                    // For example, Configurations "A,B,C" with ConductorCodes "1,2" gives the
                    // codes 1, 2 and an empty code for C.
                    string code = i < codes.Length ? codes[i].Trim() : string.Empty;
                    conductorCombo.Items.Add(new ConductorOption(configs[i].Trim(), code));
                    _conductorCodes.Add(code);
                }
            }
            if (conductorCombo.Items.Count > 0) conductorCombo.SelectedIndex = 0;

            degreeCombo.Items.Clear();
            // Degrees are the trimmed parts of the group's comma-separated ProtectionDegree. There
            // are no degrees when it is null or empty.
            if (!string.IsNullOrEmpty(group.ProtectionDegree))
                foreach (var d in group.ProtectionDegree.Split(','))
                    degreeCombo.Items.Add(d.Trim());
            if (degreeCombo.Items.Count > 0) degreeCombo.SelectedIndex = 0;
        }

        #endregion

        #region Output Side (Step 6/7)

        private void PopulateOutputMaterials(string productGroupName)
        {
            outputMaterialCombo.Items.Clear();

            // Uses the same filtering as PopulateMaterials, so the output material list holds the
            // same names as the input list.
            if (_segmentedMode)
            {
                // Only materials that have active reduction-table rows for this group.
                var matIds = (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                    .Where(r => r != null && r.Status == 1 &&
                                r.MainProductGroupId.HasValue && r.MaterialId.HasValue &&
                                r.MainProductGroupId.Value == (_selectedGroup?.Id ?? -1))
                    .Select(r => r.MaterialId.Value)
                    .Distinct()
                    .ToList();
                var materialTypes = PluginDataStore.ProductMaterialTypes ?? new List<BusbarPluginProductMaterialType>();
                var names = matIds
                    .Select(id => materialTypes.FirstOrDefault(m => m != null && m.Status == 1 && m.Id == id)?.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var n in names) outputMaterialCombo.Items.Add(n);
            }
            else
            {
                var materials = PluginDataStore.Specifications
                    .Where(s => CombinationValueMatcher.Matches(s.ProductGroupName, productGroupName))
                    .Select(s => s.Material)
                    .Distinct()
                    .OrderBy(m => m)
                    .ToList();
                foreach (var m in materials) outputMaterialCombo.Items.Add(m);
            }
            if (outputMaterialCombo.Items.Count > 0) outputMaterialCombo.SelectedIndex = 0;
            // Disabled in both branches. RefreshOutputFromInput sets the value by text from the
            // input pick.
            outputMaterialCombo.IsEnabled = false; // in-place reduction — material never differs.
        }

        private void RefreshOutputFromInput()
        {
            // In single-side mode the output card is not used, so the input handlers skip this
            // work.
            if (!_segmentedMode) return;
            // The output material follows the input side's current pick (in-place reduction).
            string mat = materialCombo.SelectedItem?.ToString();
            // If the input material is not in the output list, SetComboByText leaves the output
            // material unselected.
            if (!string.IsNullOrEmpty(mat)) SetComboByText(outputMaterialCombo, mat);
            PopulateOutputAmperRates();
        }

        /// <summary>
        /// Output amp rates, scoped by the reduction table: for the (input material, input
        /// amp, input code) the user just picked, only output rates that have a reduction-table
        /// row are shown, in descending order.
        /// </summary>
        private void PopulateOutputAmperRates()
        {
            outputAmperRateCombo.Items.Clear();
            outputBusbarCodeCombo.Items.Clear();

            int? matId = GetMaterialIdByName(materialCombo.SelectedItem?.ToString());
            int.TryParse(amperRateCombo.SelectedItem?.ToString(), out int inputRate);
            int.TryParse(busbarCodeCombo.SelectedItem?.ToString(), out int inputCode);
            // Returns with both output lists cleared when no group is set, the material is
            // unknown, or either input value is not positive.
            if (_selectedGroup == null || !matId.HasValue || inputRate <= 0 || inputCode <= 0) return;

            // Descending order.
            var rates = (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                .Where(r => r != null && r.Status == 1 &&
                            r.MainProductGroupId.HasValue && r.MainProductGroupId.Value == _selectedGroup.Id &&
                            r.MaterialId == matId.Value &&
                            r.InputAmperRate == inputRate && r.InputAmperCode == inputCode)
                .Select(r => r.OutputAmperRate)
                .Distinct()
                .OrderByDescending(a => a)
                .ToList();
            foreach (var a in rates) outputAmperRateCombo.Items.Add(a.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Descending order means the largest reachable output rate is preselected.
            if (outputAmperRateCombo.Items.Count > 0) outputAmperRateCombo.SelectedIndex = 0;

            // The code list is rebuilt here as well, because it depends on the output rate that
            // was just chosen.
            PopulateOutputBusbarCodes();
        }

        /// <summary>
        /// Narrows the reduction-table rows to the full input key plus the chosen output rate. Only
        /// this method fills outputBusbarCodeCombo.
        /// </summary>
        private void PopulateOutputBusbarCodes()
        {
            outputBusbarCodeCombo.Items.Clear();

            int? matId = GetMaterialIdByName(materialCombo.SelectedItem?.ToString());
            int.TryParse(amperRateCombo.SelectedItem?.ToString(), out int inputRate);
            int.TryParse(busbarCodeCombo.SelectedItem?.ToString(), out int inputCode);
            int.TryParse(outputAmperRateCombo.SelectedItem?.ToString(), out int outputRate);
            // Returns with an empty code list if any of the four parsed values is not positive.
            if (_selectedGroup == null || !matId.HasValue || inputRate <= 0 || inputCode <= 0 || outputRate <= 0) return;

            var codes = (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                .Where(r => r != null && r.Status == 1 &&
                            r.MainProductGroupId.HasValue && r.MainProductGroupId.Value == _selectedGroup.Id &&
                            r.MaterialId == matId.Value &&
                            r.InputAmperRate == inputRate && r.InputAmperCode == inputCode &&
                            r.OutputAmperRate == outputRate)
                .Select(r => r.OutputAmperCode)
                .Distinct()
                .OrderBy(c => c)
                .ToList();
            foreach (var c in codes) outputBusbarCodeCombo.Items.Add(c.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (outputBusbarCodeCombo.Items.Count > 0) outputBusbarCodeCombo.SelectedIndex = 0;
        }

        private void PopulateOutputConductors(BusbarMainProductGroup group)
        {
            outputConductorCombo.Items.Clear();
            _outputConductorCodes.Clear();
            if (!string.IsNullOrEmpty(group.Configurations))
            {
                var configs = group.Configurations.Split(',');
                var codes = (group.ConductorCodes ?? string.Empty).Split(',');
                for (int i = 0; i < configs.Length; i++)
                {
                    // Same pairing rule as the input conductors, so each output combo index maps
                    // to the code at the same index.
                    string code = i < codes.Length ? codes[i].Trim() : string.Empty;
                    outputConductorCombo.Items.Add(new ConductorOption(configs[i].Trim(), code));
                    _outputConductorCodes.Add(code);
                }
            }
            if (outputConductorCombo.Items.Count > 0) outputConductorCombo.SelectedIndex = 0;
            // Locked in segmented mode, where ConductorCombo_SelectionChanged mirrors the input
            // pick into it.
            outputConductorCombo.IsEnabled = !_segmentedMode;
        }

        private void PopulateOutputDegrees(BusbarMainProductGroup group)
        {
            outputDegreeCombo.Items.Clear();
            if (!string.IsNullOrEmpty(group.ProtectionDegree))
                foreach (var d in group.ProtectionDegree.Split(','))
                    outputDegreeCombo.Items.Add(d.Trim());
            if (outputDegreeCombo.Items.Count > 0) outputDegreeCombo.SelectedIndex = 0;
            // Locked in segmented mode, where DegreeCombo_SelectionChanged mirrors the input pick
            // into it.
            outputDegreeCombo.IsEnabled = !_segmentedMode;
        }

        /// <summary>
        /// Pre-fills the output (side two) selections from a previously saved combination.
        /// Values that cannot be matched to the catalog are reported as prefill issues.
        /// </summary>
        private void PrePopulateOutputFromEntry(CombinationEntry entry)
        {
            if (entry == null) return;
            // A blank saved line name keeps the value seeded from the input side.
            if (!string.IsNullOrEmpty(entry.LineName)) outputLineNameTxt.Text = entry.LineName;
            // The output material and ampere lists already follow the input picks. A saved value
            // that is not reachable from them is reported instead of forced.
            PrefillCombo(outputMaterialCombo, entry.Material, "Output material");
            PrefillCombo(outputAmperRateCombo, entry.Amper, "Output ampere rate");
            PrefillCombo(outputBusbarCodeCombo, entry.BusbarCode, "Output busbar code");
            // In segmented mode the conductor and degree are set afterwards from the input side,
            // so the saved output values are skipped here.
            if (!_segmentedMode)
            {
                SelectConductor(outputConductorCombo, _outputConductorCodes, entry.Conductor);
                SetComboByText(outputDegreeCombo, entry.ProtectionDegree);
            }
        }

        private void OutputMaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OutputAmperRateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_segmentedMode) return;
            // The output codes depend on the chosen output rate, so they are rebuilt on every
            // change.
            PopulateOutputBusbarCodes();
        }

        /// <summary>
        /// Segmented mode keeps the two obstacles on one continuous line — mirror each
        /// edit of the input side's Line Name into the output side so the user only has to
        /// type it once.
        /// </summary>
        private void LineNameTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // One-way: only input edits reach the output box. The null check returns early if the
            // output box is not yet connected when the event fires.
            if (_lineNameSyncing || !_segmentedMode || outputLineNameTxt == null) return;
            _lineNameSyncing = true;
            try { outputLineNameTxt.Text = lineNameTxt.Text; }
            finally { _lineNameSyncing = false; }
        }

        #endregion

        #region Selection Changed Handlers

        private void MaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any change to an input pick makes an earlier message or summary stale, so both are
            // hidden.
            HideValidation();
            summaryPanel.Visibility = Visibility.Collapsed;

            var material = materialCombo.SelectedItem?.ToString();
            // Without a group or material, the lower lists are cleared rather than left with
            // values for the old material.
            if (_selectedGroup == null || string.IsNullOrEmpty(material))
            {
                amperRateCombo.Items.Clear();
                busbarCodeCombo.Items.Clear();
                return;
            }
            PopulateAmperRates(_selectedGroup.ProductGroupName, material);
            // Keeps the output card consistent with the new input material. This is a no-op
            // outside segmented mode.
            RefreshOutputFromInput();
        }

        private void AmperRateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HideValidation();
            summaryPanel.Visibility = Visibility.Collapsed;

            var material = materialCombo.SelectedItem?.ToString();
            var amper = amperRateCombo.SelectedItem?.ToString();
            // Any missing upstream pick clears the code list.
            if (_selectedGroup == null || string.IsNullOrEmpty(material) || string.IsNullOrEmpty(amper))
            {
                busbarCodeCombo.Items.Clear();
                return;
            }
            PopulateBusbarCodes(_selectedGroup.ProductGroupName, material, amper);
            RefreshOutputFromInput();
        }

        private void BusbarCodeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In single-side mode nothing depends on the busbar code until Create, so the handler
            // does nothing.
            if (!_segmentedMode) return;
            HideValidation();
            summaryPanel.Visibility = Visibility.Collapsed;
            RefreshOutputFromInput();
        }

        private void ConductorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_segmentedMode) return;
            // Keeps the locked output conductor equal to the input pick, matched by display text.
            SetComboByText(outputConductorCombo, conductorCombo.SelectedItem?.ToString());
        }

        private void DegreeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_segmentedMode) return;
            // The degree match uses numeric identity because SetComboByText treats both degree
            // combos that way.
            SetComboByText(outputDegreeCombo, degreeCombo.SelectedItem?.ToString());
        }

        /// <summary>
        /// Restores the dialog state of a selected previous design. RAL is resolved by
        /// exact description; values that cannot be matched are reported as prefill issues.
        /// </summary>
        private void PreviousDesignsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the placeholder, and -1 means nothing is selected. Both do nothing.
            if (previousDesignsCombo.SelectedIndex <= 0) return; // index 0 = placeholder
            // For example, SelectedIndex 3 maps to the third history entry that passes the same
            // group filter as PopulatePreviousDesigns.
            int idx = previousDesignsCombo.SelectedIndex - 1;
            var filtered = CombinationSession.History
                .Where(x => _selectedGroup == null || x.ProductGroupName == _selectedGroup.ProductGroupName)
                .ToList();
            // Guards against the history having changed since the list was built.
            if (idx >= filtered.Count) return;

            // Reset the issue list so issues from an earlier pick are not reported again.
            _prefillIssues.Clear();
            PrePopulateFromEntry(filtered[idx]);
            // Marks RAL as changed so that, in segmented mode, the output entry takes the restored
            // input RAL instead of its old one.
            _ralSelectionChanged = true;
            ShowPrefillIssues();
        }

        #endregion

        #region Create Button

        /// <summary>
        /// Validates the input fields in a fixed order and reports only the first one missing. It
        /// then builds the entry, plus the output entry in segmented mode, publishes the result,
        /// reveals the ribbon unless SelectionOnly is set, and closes.
        /// </summary>
        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            // 1. Validate
            HideValidation();
            if (_selectedGroup == null)
            {
                ShowValidation("No active product group. Please select a product group from the ribbon first.");
                return;
            }
            if (materialCombo.SelectedIndex < 0)
            {
                ShowValidation("Please select a material.");
                return;
            }
            if (amperRateCombo.SelectedIndex < 0)
            {
                ShowValidation("Please select an ampere rate.");
                return;
            }
            if (busbarCodeCombo.SelectedIndex < 0)
            {
                ShowValidation("Please select a busbar code.");
                return;
            }
            if (conductorCombo.SelectedIndex < 0)
            {
                ShowValidation("Please select a conductor configuration.");
                return;
            }
            if (degreeCombo.SelectedIndex < 0)
            {
                ShowValidation("Please select a protection degree.");
                return;
            }

            // Selection-only flows must not re-point the ribbon-wide active product group.
            if (!SelectionOnly)
                ActiveProductGroupContext.SetActiveGroup(_selectedGroup);

            // SelectedItem is non-null here because every index was checked above. ToString gives
            // the display text, including for ConductorOption items.
            var groupName = _selectedGroup.ProductGroupName;
            var material = materialCombo.SelectedItem.ToString();
            var amper = amperRateCombo.SelectedItem.ToString();
            var busbarCode = busbarCodeCombo.SelectedItem.ToString();
            var conductor = conductorCombo.SelectedItem.ToString();
            var degree = degreeCombo.SelectedItem.ToString();

            // Look up width only — height is resolved per-conductor when loading dimensions
            var spec = PluginDataStore.Specifications.FirstOrDefault(s =>
                CombinationValueMatcher.Matches(s.ProductGroupName, groupName) &&
                CombinationValueMatcher.Matches(s.Material, material) &&
                CombinationValueMatcher.Matches(s.Amper, amper) &&
                CombinationValueMatcher.Matches(s.BusbarCode, busbarCode));

            // Height is per conductor. Use only rows for this busbar's exact conductor; if the
            // catalog lacks that conductor, leave stored data unset rather than inventing a value.
            string conductorCode = conductorCombo.SelectedIndex < _conductorCodes.Count
                ? _conductorCodes[conductorCombo.SelectedIndex] : string.Empty;
            // Uses an exact, case-sensitive match on the group name and conductor code. With no
            // row, Height is stored empty.
            var heightRow = PluginDataStore.ProductHeights.FirstOrDefault(h =>
                h.ProductGroupName == groupName && h.Conductor == conductorCode);

            // Width comes from the first specification row that matches all four values, or is
            // empty when there is none. Painted is true only for a visible painted panel with
            // index 1 selected.
            var entry = new CombinationEntry
            {
                // Whatever the user enters (blank included) is what gets persisted.
                LineName = lineNameTxt.Text.Trim(),
                ProductGroupName = groupName,
                Material = material,
                Amper = amper,
                BusbarCode = busbarCode,
                Conductor = conductor,
                ProtectionDegree = degree,
                Width = spec?.Width ?? string.Empty,
                Height = heightRow?.BusbarHeight ?? string.Empty,
                RalDescription = SelectedRalDescription,
                Painted = paintedPanel.Visibility == Visibility.Visible
                    && paintedCombo.SelectedIndex == 1
            };

            // 2. Segmented mode — build the output (reduced) side and enforce the pair
            //    invariants BEFORE anything is registered or recorded in History.
            if (_segmentedMode)
            {
                // Output fields are checked in the same order as the input fields. An early return
                // leaves SelectedCombination and SegmentedCombinations unset.
                if (outputMaterialCombo.SelectedIndex < 0)
                { ShowValidation("Please select a material for the output side."); return; }
                if (outputAmperRateCombo.SelectedIndex < 0)
                { ShowValidation("Please select an ampere rate for the output side."); return; }
                if (outputBusbarCodeCombo.SelectedIndex < 0)
                { ShowValidation("Please select a busbar code for the output side."); return; }
                if (outputConductorCombo.SelectedIndex < 0)
                { ShowValidation("Please select a conductor configuration for the output side."); return; }
                if (outputDegreeCombo.SelectedIndex < 0)
                { ShowValidation("Please select a protection degree for the output side."); return; }

                var outMaterial = outputMaterialCombo.SelectedItem.ToString();
                var outAmper = outputAmperRateCombo.SelectedItem.ToString();
                var outBusbarCode = outputBusbarCodeCombo.SelectedItem.ToString();
                var outConductor = outputConductorCombo.SelectedItem.ToString();
                var outDegree = outputDegreeCombo.SelectedItem.ToString();

                var outSpec = PluginDataStore.Specifications.FirstOrDefault(s =>
                    CombinationValueMatcher.Matches(s.ProductGroupName, groupName) &&
                    CombinationValueMatcher.Matches(s.Material, outMaterial) &&
                    CombinationValueMatcher.Matches(s.Amper, outAmper) &&
                    CombinationValueMatcher.Matches(s.BusbarCode, outBusbarCode));

                // Maps the output combo index to its code through the parallel list. An index past
                // the list gives an empty code and so no height row.
                string outConductorCode = outputConductorCombo.SelectedIndex < _outputConductorCodes.Count
                    ? _outputConductorCodes[outputConductorCombo.SelectedIndex] : string.Empty;
                var outHeightRow = PluginDataStore.ProductHeights.FirstOrDefault(h =>
                    h.ProductGroupName == groupName && h.Conductor == outConductorCode);

                // The output side's own Line Name is used verbatim; a blank one falls back
                // to the input side's.
                string outLineName = (outputLineNameTxt.Text ?? string.Empty).Trim();
                // For example, a blank output box with input "L1" stores "L1" on both entries.
                if (string.IsNullOrEmpty(outLineName)) outLineName = entry.LineName;

                // The output RAL is the input's when the user changed RAL or restored a design.
                // Otherwise it is the saved output RAL, or null when there was no output prefill.
                // Painted is not set on this entry.
                var outEntry = new CombinationEntry
                {
                    LineName = outLineName,
                    ProductGroupName = groupName,
                    Material = outMaterial,
                    Amper = outAmper,
                    BusbarCode = outBusbarCode,
                    Conductor = outConductor,
                    ProtectionDegree = outDegree,
                    Width = outSpec?.Width ?? string.Empty,
                    Height = outHeightRow?.BusbarHeight ?? string.Empty,
                    RalDescription = _ralSelectionChanged ? entry.RalDescription : _outputPrePopulate?.RalDescription
                };

                // Input side first, then output, as the property documents.
                SegmentedCombinations = new List<CombinationEntry> { entry, outEntry };
            }

            // 3. Store result directly — the placement command reads SelectedCombination.
            // Selection-only mode does not register the entry in the session.
            SelectedCombination = entry;
            // Only the input entry is passed to the session, even in segmented mode.
            if (!SelectionOnly)
                CombinationSession.RegisterAndSelect(entry);

            // 4. Show summary panel
            summaryPanel.Visibility = Visibility.Visible;
            // The Width, Height and RAL parts appear only when non-empty. Height is appended to
            // the Width line, or to the Conductor line when Width is empty.
            summaryText.Text =
                $"Group: {entry.ProductGroupName}\n" +
                $"Material: {entry.Material}   |   {entry.Amper} A   |   Code: {entry.BusbarCode}\n" +
                $"Conductor: {entry.Conductor}   |   {entry.ProtectionDegree}" +
                (!string.IsNullOrEmpty(entry.Width) ? $"\nWidth: {entry.Width} mm" : "") +
                (!string.IsNullOrEmpty(entry.Height) ? $"   Height: {entry.Height} mm" : "") +
                (!string.IsNullOrEmpty(entry.RalDescription) ? $"\nRAL: {entry.RalDescription}" : "");

            // 5. Show the hidden ribbon panels and root-level buttons.
            //    Skipped in selection-only mode.
            if (!SelectionOnly)
            {
                // Only panels currently hidden are switched on. Visible ones are left untouched.
                foreach (var panel in PluginDataStore.InterfacePanels)
                {
                    if (!panel.Visible)
                        UIContext.SetPanelVisible(panel, true);
                }

                // Show root-level buttons (those without a parent) that are currently hidden.
                foreach (var btn in PluginDataStore.InterfaceButtons)
                {
                    // Buttons with a parent id are skipped. Only hidden root-level buttons are
                    // shown.
                    if (!btn.ButtonsParentId.HasValue && btn.Visible == false)
                        UIContext.SetButtonVisible(btn, true);
                }
            }

            _gifTimer?.Stop();
            // Setting DialogResult requires the window to have been opened with ShowDialog. The
            // caller then reads SelectedCombination, or SegmentedCombinations.
            DialogResult = true;
            Close();
        }

        #endregion

        #region Pre-population from History

        /// <summary>
        /// Prefills the input side in cascade order. Setting the material raises the handler that
        /// rebuilds the ampere list, which the ampere prefill then matches against, and the same
        /// holds for the codes.
        /// </summary>
        private void PrePopulateFromEntry(CombinationEntry entry)
        {
            if (entry == null) return;

            // Clear the dependent lists first so they are rebuilt even when the saved
            // material matches the one already selected.
            SetRalOptions(PluginDataStore.ProductRalCodes, entry.RalDescription);
            amperRateCombo.Items.Clear();
            busbarCodeCombo.Items.Clear();

            PrefillCombo(materialCombo, entry.Material, "Material");
            PrefillCombo(amperRateCombo, entry.Amper, "Ampere rate");
            PrefillCombo(busbarCodeCombo, entry.BusbarCode, "Busbar code");
            // Resolve by catalog code rather than by parallel-array position.
            if (!SelectConductor(conductorCombo, _conductorCodes, entry.Conductor))
                _prefillIssues.Add("Conductor: " + (entry.Conductor ?? "(missing)"));
            PrefillCombo(degreeCombo, entry.ProtectionDegree, "Protection degree");
            // A null Painted counts as painted. For example, null or true selects index 1, and
            // only false selects index 0.
            paintedCombo.SelectedIndex = entry.Painted != false ? 1 : 0;
            lineNameTxt.Text = entry.LineName ?? string.Empty;
        }

        private bool SelectConductor(ComboBox combo, List<string> codes, string value)
        {
            // The loop is bounded by both counts, so a combo and a code list of different lengths
            // cannot index past either one.
            for (int i = 0; i < combo.Items.Count && i < codes.Count; i++)
            {
                if (CombinationValueMatcher.Matches(codes[i], value))
                {
                    combo.SelectedIndex = i;
                    return true;
                }
            }
            // Entry stored a display name rather than the catalog code; match by text.
            return SetComboByText(combo, value);
        }

        /// <summary>
        /// Clearing the selection first means a failed match leaves nothing selected. Reselecting
        /// the same value raises SelectionChanged again, which rebuilds dependent lists.
        /// </summary>
        private bool SetComboByText(ComboBox combo, string text)
        {
            combo.SelectedIndex = -1;

            var options = combo.Items.Cast<object>().Select(x => x?.ToString()).ToList();
            // Only the two protection-degree combos ask FindIndex for numeric identity. All other
            // combos use its default matching.
            bool useNumericIdentity = ReferenceEquals(combo, degreeCombo)
                || ReferenceEquals(combo, outputDegreeCombo);
            int index = CombinationValueMatcher.FindIndex(options, text, useNumericIdentity);
            combo.SelectedIndex = index;
            return index >= 0;
        }

        private void PrefillCombo(ComboBox combo, string value, string label)
        {
            if (SetComboByText(combo, value)) return;
            // For example, a null busbar code records "Busbar code: (missing)", and an unmatched
            // material records "Material: " followed by its value.
            _prefillIssues.Add($"{label}: " + (string.IsNullOrWhiteSpace(value) ? "(missing)" : value));
        }

        private void ShowPrefillIssues()
        {
            // Issues accumulate across prefill passes until PreviousDesignsCombo_SelectionChanged
            // clears them.
            if (_prefillIssues.Count == 0) return;
            // The issues are joined with "; " into one line after the fixed prompt.
            ShowValidation("Some route values could not be matched to the catalog. "
                + "Select these fields before saving: " + string.Join("; ", _prefillIssues));
        }

        #endregion

        #region Inline Validation (replaces MessageBox.Show for in-form errors)

        private void ShowValidation(string message)
        {
            validationText.Text = message;
            validationPanel.Visibility = Visibility.Visible;
            // The summary is hidden whenever an error is shown, so the two panels are never
            // visible together from this path.
            summaryPanel.Visibility = Visibility.Collapsed;
        }

        private void HideValidation()
        {
            // Only the panel is hidden. The old text stays until the next ShowValidation replaces
            // it.
            validationPanel.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
