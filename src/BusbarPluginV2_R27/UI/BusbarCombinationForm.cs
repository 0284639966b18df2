/*
 * Runs a WPF dialog that builds a busbar route combination from cascading catalog choices: product
 * group, material, ampere rate and busbar code, plus conductor, protection degree, RAL colour and
 * line name. Choosing a material refills the ampere rates, and choosing a rate refills the busbar
 * codes. Each handler runs off the SelectionChanged event that programmatic selection also raises.
 * In segmented mode, opened through the two-entry constructor, input options come from the
 * reduction table. An output column mirrors the input's material, conductor, degree and line name,
 * and derives its own rate and code from the input's. The create button checks both sides, builds
 * the entries and exposes them through the public properties. Unless SelectionOnly is set, it also
 * switches the active group, registers the entry and unhides the interface.
 */
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;

namespace BusbarPluginV2_R27.UI
{
    public partial class BusbarCombinationForm : Window
    {
        /// <summary>
        /// Group whose catalog feeds every combo; resolved in OnLoaded and then passed to
        /// ApplyProductGroup.
        /// </summary>
        private BusbarMainProductGroup    _selectedGroup;
        /// <summary>
        /// Conductor codes kept index-for-index with conductorCombo items, so a selected index maps
        /// straight to its code.
        /// </summary>
        private List<string>              _conductorCodes = new List<string>();
        /// <summary>
        /// Timer returned by the GIF helper; kept so it can be stopped on group change, on create
        /// and on close.
        /// </summary>
        private DispatcherTimer           _gifTimer;
        /// <summary>
        /// Raised while SetRalOptions rebuilds the RAL list, so that rebuild is not counted as a
        /// user choice.
        /// </summary>
        private bool                      _updatingRal;
        /// <summary>
        /// True once the user or a previous-design pick changes the RAL; decides whether the output
        /// entry takes the input's RAL or keeps its own.
        /// </summary>
        private bool                      _ralSelectionChanged;
        /// <summary>
        /// Cancelled when the window closes, ending the background RAL request and suppressing its
        /// UI updates.
        /// </summary>
        private readonly CancellationTokenSource _ralCancellation = new CancellationTokenSource();
        /// <summary>
        /// Entry being edited; null for a fresh combination.
        /// </summary>
        private CombinationEntry          _prePopulate;
        /// <summary>
        /// Saved output segment; only set by the two-entry constructor.
        /// </summary>
        private CombinationEntry          _outputPrePopulate;
        private bool                      _segmentedMode;
        /// <summary>
        /// Re-entry guard for copying the input line name into the output box.
        /// </summary>
        private bool                      _lineNameSyncing;
        /// <summary>
        /// Output-side counterpart of _conductorCodes, aligned with outputConductorCombo items.
        /// </summary>
        private List<string>              _outputConductorCodes = new List<string>();
        /// <summary>
        /// Values from a pre-populated entry that no combo item matched; shown as one message by
        /// ShowPrefillIssues.
        /// </summary>
        private readonly List<string>     _prefillIssues = new List<string>();

        // Set by CreateBtn_Click. Caller reads these after DialogResult = true.
        public List<CombinationEntry>     SegmentedCombinations { get; private set; }
        /// <summary>
        /// In segmented mode this is the input entry, which is also the first item of
        /// SegmentedCombinations.
        /// </summary>
        public CombinationEntry           SelectedCombination   { get; private set; }

        // When true, the dialog just picks a combination and returns one —
        // no active group switch, no session registration and no panel
        // unlocking.
        internal bool                     SelectionOnly { get; set; }

        /// <summary>
        /// Fresh combination: OnLoaded falls back to the active group or the first enabled group.
        /// </summary>
        public BusbarCombinationForm()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        // Constructor: edit an existing combination (pre-populate fields)
        public BusbarCombinationForm(CombinationEntry prePopulate)
        {
            // Edit mode: OnLoaded resolves the group from the entry's ProductGroupName instead of
            // the active group.
            InitializeComponent();
            _prePopulate = prePopulate;
            Loaded += OnLoaded;
        }

        // New-build editor: both line segments are edited before one final save.
        // Input stays the canonical CombinationEntry; output is carried as a
        // paired extension.
        public BusbarCombinationForm(CombinationEntry input, CombinationEntry output)
        {
            // Both segments are edited here; _segmentedMode switches every cascade to the
            // reduction table.
            InitializeComponent();
            _prePopulate = input;
            _outputPrePopulate = output;
            _segmentedMode = true;
            // Wider window to make room for the output column that OnLoaded reveals.
            Width = 1280; Height = 765;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Runs once the controls exist; order matters because each step fills combos that the next
        /// step selects from.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Hooked here rather than in a constructor, so cleanup is tied to a window that
            // actually loaded.
            Closed += (s, args) => { _ralCancellation.Cancel(); _gifTimer?.Stop(); };
            // Shows the cached RAL list at once, keeping the entry's description selectable,
            // before the fresh list arrives.
            SetRalOptions(PluginDataStore.ProductRalCodes, _prePopulate?.RalDescription);
            LoadRalOptionsAsync();
            // Group names are compared trimmed and case-insensitively, so " e-line koii" finds
            // "E-LINE KOII".
            if (_prePopulate != null &&
                !string.IsNullOrEmpty(_prePopulate.ProductGroupName))
                _selectedGroup = PluginDataStore.MainProductGroups?.FirstOrDefault(g => g != null &&
                    !string.IsNullOrEmpty(g.ProductGroupName) &&
                    g.ProductGroupName.Trim().Equals(
                        _prePopulate.ProductGroupName.Trim(), StringComparison.OrdinalIgnoreCase));
            // An edited route whose group cannot be found stops here with every combo empty and
            // create disabled, rather than falling back to another group.
            if (_prePopulate != null && _selectedGroup == null)
            {
                createBtn.IsEnabled = false;
                ShowValidation("The selected route's product group could not be resolved. " +
                               "Check G_ProductGroup before editing.");
                return;
            }
            // Fallback order for a new combination: the active group, then the enabled group
            // (Status "1") with the lowest SortIndex.
            if (_selectedGroup == null)
                _selectedGroup = ActiveProductGroupContext.ActiveGroup;
            if (_selectedGroup == null)
                _selectedGroup = PluginDataStore.MainProductGroups
                                    .Where(g => g.Status == "1")
                                    .OrderBy(g => g.SortIndex)
                                    .FirstOrDefault();
            if (_selectedGroup != null)
                ApplyProductGroup(_selectedGroup);

            // Filled after the group is known because the history list is filtered by its name.
            PopulatePreviousDesigns();

            if (_prePopulate != null)
            {
                // Runs after ApplyProductGroup because it matches the entry's values against the
                // items that group just loaded.
                PrePopulateFromEntry(_prePopulate);
                createBtn.Content = "Edit Combination";
            }
            // Reveals the output column and fills its combos only now that the input side holds
            // its final values.
            if (_segmentedMode)
            {
                inputSegmentBadge.Visibility = Visibility.Visible;
                outputCard.Visibility = Visibility.Visible;
                outputGapColumn.Width = new System.Windows.GridLength(24);
                outputColumn.Width = new System.Windows.GridLength(340);
                _lineNameSyncing = true;
                // Copies the input line name while _lineNameSyncing is raised, the same guard
                // LineNameTxt_TextChanged checks.
                try { outputLineNameTxt.Text = lineNameTxt.Text ?? string.Empty; }
                finally { _lineNameSyncing = false; }
                Title = "Edit Combination — Reduction Input & Output";
                if (_selectedGroup != null)
                {
                    PopulateOutputMaterials(_selectedGroup.ProductGroupName);
                    PopulateOutputConductors(_selectedGroup);
                    PopulateOutputDegrees(_selectedGroup);
                }
                // Needs the output materials filled first, or the material mirror finds no item to
                // select.
                RefreshOutputFromInput();
                // Saved output rate and code override the derived defaults; conductor and degree
                // are skipped here in segmented mode.
                if (_outputPrePopulate != null)
                    PrePopulateOutputFromEntry(_outputPrePopulate);
                // Conductor and degree always follow the input, so they are copied from the input
                // combos last.
                SetComboByText(outputConductorCombo, conductorCombo.SelectedItem?.ToString());
                SetComboByText(outputDegreeCombo, degreeCombo.SelectedItem?.ToString());
            }
            // Shows the mismatches from both pre-populate passes together.
            ShowPrefillIssues();
        }

        /// <summary>
        /// Null when nothing is selected; the leading blank option yields an empty string.
        /// </summary>
        private string SelectedRalDescription
        {
            get { return (ralCombo.SelectedItem as ProductRalCode)?.Description; }
        }

        private void SetRalOptions(IEnumerable<ProductRalCode> options, string selectedDescription)
        {
            // A blank first item lets the user choose no RAL, and it is the selection when nothing
            // else matches.
            var values = new List<ProductRalCode> { new ProductRalCode() { Description = string.Empty } };
            values.AddRange((options ?? Enumerable.Empty<ProductRalCode>())
                .Where(p => p != null && p.Status && !string.IsNullOrWhiteSpace(p.Description))
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.Id));
            // A saved description missing from the catalog (or inactive) is appended, so an edited
            // route keeps its RAL instead of silently losing it.
            if (!string.IsNullOrEmpty(selectedDescription) &&
                !values.Any(p => string.Equals(p.Description, selectedDescription, StringComparison.Ordinal)))
                values.Add(new ProductRalCode { Description = selectedDescription });
            // Replacing ItemsSource and SelectedItem raises SelectionChanged; the flag stops that
            // from marking the RAL as user-changed.
            _updatingRal = true;
            try
            {
                ralCombo.ItemsSource = values;
                // Ordinal, case-sensitive match on the description; falls back to the blank item.
                ralCombo.SelectedItem = values.FirstOrDefault(p =>
                    string.Equals(p.Description, selectedDescription, StringComparison.Ordinal)) ?? values[0];
            }
            finally { _updatingRal = false; }
        }

        /// <summary>
        /// async void fire-and-forget; every failure is handled inside, because nothing awaits it.
        /// </summary>
        private async void LoadRalOptionsAsync()
        {
            try
            {
                var codes = await new ApiService().GetProductRalCodesAsync(_ralCancellation.Token);
                // The window may have closed while the request was in flight, so nothing is
                // touched after cancellation.
                if (_ralCancellation.IsCancellationRequested) return;
                // Updates the shared cache so later dialogs open with the fresh list.
                PluginDataStore.ProductRalCodes = codes;
                // Passes the current selection so a choice made during loading survives, appended
                // if the fresh list lacks it.
                SetRalOptions(codes, SelectedRalDescription);
            }
            catch (OperationCanceledException) when (_ralCancellation.IsCancellationRequested) { }
            catch (Exception)
            {
                // Only non-cancellation failures reach this message; the cached list already in
                // the combo stays usable.
                if (_ralCancellation.IsCancellationRequested) return;
                ralLoadMessage.Text = "RAL list could not be loaded. Existing values are kept; you can use the available list or continue without RAL.";
                ralLoadMessage.Visibility = Visibility.Visible;
            }
        }

        private void RalCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores rebuilds done by SetRalOptions; any other change, by the user or by code
            // outside that method, sets the flag.
            if (!_updatingRal) _ralSelectionChanged = true;
        }

        /// <summary>
        /// Order matters: conductors and degrees are filled before materials, whose first selection
        /// starts the ampere-rate and code cascade.
        /// </summary>
        private void ApplyProductGroup(BusbarMainProductGroup group)
        {
            _selectedGroup                   = group;
            productGroupTitle.Text           = group.ProductGroupName;
            productGroupSubtitle.Text        = $"Min: {group.MinLength} mm  |  Max: {group.MaxLength} mm";
            // Only the group named E-LINE KOII (trimmed, any case) offers the painted choice.
            bool isKoii = (group.ProductGroupName ?? "").Trim()
                          .Equals("E-LINE KOII", StringComparison.OrdinalIgnoreCase);
            paintedPanel.Visibility = isKoii ? Visibility.Visible : Visibility.Collapsed;
            // Index 0 is the unpainted option; resetting it keeps a hidden panel from carrying a
            // painted choice from an earlier group.
            if (!isKoii) paintedCombo.SelectedIndex = 0; // hidden => not painted
            PopulateGroupDependentCombos(group);
            PopulateMaterials(group.ProductGroupName);
            StartGifAnimation(group.ProductGroupName);
        }

        // ─── GIF ─────────────────────────────────────────────────────────────
        private void StartGifAnimation(string productGroupName)
        {
            // Stops the previous animation before starting another, so two timers never drive the
            // same image.
            _gifTimer?.Stop();
            _gifTimer = null;
            productImage.Source = null;
            // No GIF for the group shows the placeholder instead of an empty image.
            string uri = ActiveProductGroupContext.GetProductGifUri(productGroupName);
            if (string.IsNullOrEmpty(uri))
            { imagePlaceholder.Visibility = Visibility.Visible; return; }

            imagePlaceholder.Visibility = Visibility.Collapsed;
            // Keeps the timer returned by the helper so the animation can be stopped later.
            _gifTimer = Helpers.GifAnimationHelper.Animate(productImage, uri, 80);
        }

        // ─── Previous designs ─────────────────────────────────────────────────
        private void PopulatePreviousDesigns()
        {
            // Index 0 is a prompt; history entries start at index 1, which
            // PreviousDesignsCombo_SelectionChanged relies on.
            previousDesignsCombo.Items.Clear();
            previousDesignsCombo.Items.Add("— Select a previous design —");
            // Exact, case-sensitive group-name match; with no group every history entry is listed.
            foreach (var entry in CombinationSession.History
                .Where(e => _selectedGroup == null ||
                            e.ProductGroupName == _selectedGroup.ProductGroupName))
                previousDesignsCombo.Items.Add(entry.ToString());
            // Selecting the prompt raises SelectionChanged, which the handler ignores for index 0.
            previousDesignsCombo.SelectedIndex = 0;
        }

        private void PopulateMaterials(string productGroupName)
        {
            // Dependent combos are cleared too, so no rate or code from another group survives an
            // empty material list.
            materialCombo.Items.Clear();
            amperRateCombo.Items.Clear();
            busbarCodeCombo.Items.Clear();

            // Segmented mode lists only materials that have an active reduction row for this
            // group.
            if (_segmentedMode)
            {
                // With no group the ids are compared against -1, so normally nothing is listed.
                var rows = (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                    .Where(r => r != null && r.Status == 1
                        && r.MainProductGroupId.HasValue
                        && r.MainProductGroupId.Value == (_selectedGroup?.Id ?? -1)
                        && r.MaterialId.HasValue)
                    .Select(r => r.MaterialId.Value)
                    .Distinct()
                    .ToList();
                var materialTypes = PluginDataStore.ProductMaterialTypes ?? new List<BusbarPluginProductMaterialType>();
                // Ids with no active material type are dropped; names are de-duplicated and sorted
                // ignoring case.
                foreach (var name in rows
                    .Select(id => materialTypes.FirstOrDefault(m => m != null && m.Status == 1 && m.Id == id)?.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList())
                    materialCombo.Items.Add(name);
            }
            else
            {
                // Outside segmented mode, materials come from the specification table filtered by
                // group name.
                foreach (string mat in PluginDataStore.Specifications
                    .Where(s => CombinationValueMatcher.Matches(s.ProductGroupName, productGroupName, false))
                    .Select(s => s.Material).Distinct().OrderBy(m => m).ToList())
                    materialCombo.Items.Add(mat);
            }

            // Selecting the first material raises MaterialCombo_SelectionChanged, which fills the
            // ampere rates.
            if (materialCombo.Items.Count > 0) materialCombo.SelectedIndex = 0;
        }

        private void PopulateAmperRates(string productGroupName, string material)
        {
            amperRateCombo.Items.Clear();
            busbarCodeCombo.Items.Clear();

            if (_segmentedMode)
            {
                var matId = GetMaterialIdByName(material);
                // A material name with no active material type leaves both the rate and code
                // combos empty.
                if (_selectedGroup == null || !matId.HasValue) return;
                // Distinct input rates, ascending, written with invariant culture so they parse
                // back as integers later.
                foreach (int value in (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                    .Where(r => r != null && r.Status == 1
                        && r.MainProductGroupId.HasValue
                        && r.MainProductGroupId.Value == _selectedGroup.Id
                        && r.MaterialId.HasValue
                        && r.MaterialId.Value == matId.Value)
                    .Select(r => r.InputAmperRate)
                    .Distinct().OrderBy(a => a).ToList())
                    amperRateCombo.Items.Add(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                // Specification rates are strings sorted numerically; text that does not parse
                // sorts as 0, so "abc", "250", "1000" is the order for those three.
                foreach (string amp in PluginDataStore.Specifications
                    .Where(s => CombinationValueMatcher.Matches(s.ProductGroupName, productGroupName, false) &&
                                CombinationValueMatcher.Matches(s.Material, material, false))
                    .Select(s => s.Amper).Distinct()
                    .OrderBy(a => double.TryParse(a, out var v) ? v : 0).ToList())
                    amperRateCombo.Items.Add(amp);
            }

            // Selecting the first rate raises AmperRateCombo_SelectionChanged, which fills the
            // busbar codes.
            if (amperRateCombo.Items.Count > 0) amperRateCombo.SelectedIndex = 0;
        }

        private void PopulateBusbarCodes(string productGroupName, string material, string amper)
        {
            busbarCodeCombo.Items.Clear();

            if (_segmentedMode)
            {
                var matId = GetMaterialIdByName(material);
                // A rate that is not a positive integer yields no codes.
                if (_selectedGroup == null || !matId.HasValue || !int.TryParse(amper, out int amperInt) || amperInt <= 0)
                    return;
                foreach (int value in (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                    .Where(r => r != null && r.Status == 1
                        && r.MainProductGroupId.HasValue
                        && r.MainProductGroupId.Value == _selectedGroup.Id
                        && r.MaterialId.HasValue
                        && r.MaterialId.Value == matId.Value
                        && r.InputAmperRate == amperInt)
                    .Select(r => r.InputAmperCode)
                    .Distinct().OrderBy(b => b).ToList())
                    busbarCodeCombo.Items.Add(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                // Codes must match group, material and rate in the specification table.
                foreach (string code in PluginDataStore.Specifications
                    .Where(s => CombinationValueMatcher.Matches(s.ProductGroupName, productGroupName, false) &&
                                CombinationValueMatcher.Matches(s.Material, material, false) &&
                                CombinationValueMatcher.Matches(s.Amper, amper, false))
                    .Select(s => s.BusbarCode).Distinct().OrderBy(c => c).ToList())
                    busbarCodeCombo.Items.Add(code);
            }

            // In segmented mode this selection also refreshes the output side through
            // BusbarCodeCombo_SelectionChanged.
            if (busbarCodeCombo.Items.Count > 0) busbarCodeCombo.SelectedIndex = 0;
        }

        private static int? GetMaterialIdByName(string name)
        {
            // Returns the id of the first active material type whose name matches; null for a
            // blank name or no match.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var row = (PluginDataStore.ProductMaterialTypes
                       ?? new List<BusbarPluginProductMaterialType>())
                .FirstOrDefault(x => x != null && x.Status == 1 &&
                    CombinationValueMatcher.Matches(x.Name, name, false));
            return row?.Id;
        }

        private void PopulateGroupDependentCombos(BusbarMainProductGroup group)
        {
            conductorCombo.Items.Clear();
            _conductorCodes.Clear();
            // Configurations and conductor codes are parallel comma lists. With "A,B,C" and "1,2",
            // option C gets an empty code and extra codes are ignored.
            if (!string.IsNullOrEmpty(group.Configurations) && !string.IsNullOrEmpty(group.ConductorCodes))
            {
                var configs = group.Configurations.Split(',');
                var codes   = group.ConductorCodes.Split(',');
                for (int i = 0; i < configs.Length; i++)
                {
                    string code = i < codes.Length ? codes[i].Trim() : string.Empty;
                    conductorCombo.Items.Add(new ConductorOption(configs[i].Trim(), code));
                    _conductorCodes.Add(code);
                }
            }
            if (conductorCombo.Items.Count > 0) conductorCombo.SelectedIndex = 0;

            // Protection degrees come from a comma list on the group, each value trimmed.
            degreeCombo.Items.Clear();
            if (!string.IsNullOrEmpty(group.ProtectionDegree))
                foreach (string d in group.ProtectionDegree.Split(','))
                    degreeCombo.Items.Add(d.Trim());
            if (degreeCombo.Items.Count > 0) degreeCombo.SelectedIndex = 0;
        }

        private void PopulateOutputMaterials(string productGroupName)
        {
            outputMaterialCombo.Items.Clear();
            // Same material sources as the input side, so the input's material can always be
            // mirrored when present.
            if (_segmentedMode)
            {
                var rows = (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                    .Where(r => r != null && r.Status == 1
                        && r.MainProductGroupId.HasValue
                        && r.MainProductGroupId.Value == (_selectedGroup?.Id ?? -1)
                        && r.MaterialId.HasValue)
                    .Select(r => r.MaterialId.Value)
                    .Distinct()
                    .ToList();
                var materialTypes = PluginDataStore.ProductMaterialTypes ?? new List<BusbarPluginProductMaterialType>();
                foreach (var name in rows
                    .Select(id => materialTypes.FirstOrDefault(m => m != null && m.Status == 1 && m.Id == id)?.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList())
                    outputMaterialCombo.Items.Add(name);
            }
            else
            {
                foreach (string mat in PluginDataStore.Specifications
                    .Where(s => CombinationValueMatcher.Matches(s.ProductGroupName, productGroupName, false))
                    .Select(s => s.Material).Distinct().OrderBy(m => m).ToList())
                    outputMaterialCombo.Items.Add(mat);
            }
            if (outputMaterialCombo.Items.Count > 0) outputMaterialCombo.SelectedIndex = 0;
            // Disabled because the output always uses the input's material; RefreshOutputFromInput
            // sets it.
            outputMaterialCombo.IsEnabled = false; // single shared system host
        }

        private void RefreshOutputFromInput()
        {
            // Output values derive from the input selection, so this does nothing outside
            // segmented mode.
            if (!_segmentedMode) return;
            var sharedMaterial = materialCombo.SelectedItem?.ToString();
            if (!string.IsNullOrEmpty(sharedMaterial))
                SetComboByText(outputMaterialCombo, sharedMaterial);
            // Rates are rebuilt even when the material is unchanged, because the input rate or
            // code may have changed.
            PopulateOutputAmperRates();
        }

        private void PopulateOutputAmperRates()
        {
            outputAmperRateCombo.Items.Clear();
            outputBusbarCodeCombo.Items.Clear();
            // Keys come from the input combos: the reduction row is found by the input's material,
            // rate and code.
            var matId = GetMaterialIdByName(materialCombo.SelectedItem?.ToString());
            int.TryParse(amperRateCombo.SelectedItem?.ToString(), out int inputRate);
            int.TryParse(busbarCodeCombo.SelectedItem?.ToString(), out int inputCode);
            // Unparsable or non-positive input values leave the output rate and code combos empty.
            if (_selectedGroup == null || !matId.HasValue || inputRate <= 0 || inputCode <= 0) return;
            // Output rates are sorted descending, so rows giving 630 and 400 list 630 first and
            // select it.
            foreach (int value in (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                .Where(r => r != null && r.Status == 1
                    && r.MainProductGroupId.HasValue
                    && r.MainProductGroupId.Value == _selectedGroup.Id
                    && r.MaterialId.HasValue && r.MaterialId.Value == matId.Value
                    && r.InputAmperRate == inputRate
                    && r.InputAmperCode == inputCode)
                .Select(r => r.OutputAmperRate)
                .Distinct().OrderByDescending(a => a).ToList())
                outputAmperRateCombo.Items.Add(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (outputAmperRateCombo.Items.Count > 0) outputAmperRateCombo.SelectedIndex = 0;
            // Output codes depend on the output rate just selected, so they are rebuilt next.
            PopulateOutputBusbarCodes();
        }

        private void PopulateOutputBusbarCodes()
        {
            outputBusbarCodeCombo.Items.Clear();
            var matId = GetMaterialIdByName(materialCombo.SelectedItem?.ToString());
            int.TryParse(amperRateCombo.SelectedItem?.ToString(), out int inputRate);
            int.TryParse(busbarCodeCombo.SelectedItem?.ToString(), out int inputCode);
            int.TryParse(outputAmperRateCombo.SelectedItem?.ToString(), out int outputRate);
            // Needs all four keys; a missing output rate leaves the code list empty.
            if (_selectedGroup == null || !matId.HasValue || inputRate <= 0 || inputCode <= 0 || outputRate <= 0) return;
            foreach (int value in (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                .Where(r => r != null && r.Status == 1
                    && r.MainProductGroupId.HasValue
                    && r.MainProductGroupId.Value == _selectedGroup.Id
                    && r.MaterialId.HasValue && r.MaterialId.Value == matId.Value
                    && r.InputAmperRate == inputRate
                    && r.InputAmperCode == inputCode
                    && r.OutputAmperRate == outputRate)
                .Select(r => r.OutputAmperCode)
                .Distinct().OrderBy(b => b).ToList())
                outputBusbarCodeCombo.Items.Add(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (outputBusbarCodeCombo.Items.Count > 0) outputBusbarCodeCombo.SelectedIndex = 0;
        }

        private void PopulateOutputConductors(BusbarMainProductGroup group)
        {
            // Same parallel-list rule as PopulateGroupDependentCombos, kept in the output's own
            // code list.
            outputConductorCombo.Items.Clear(); _outputConductorCodes.Clear();
            if (!string.IsNullOrEmpty(group.Configurations) && !string.IsNullOrEmpty(group.ConductorCodes))
            {
                var configs = group.Configurations.Split(',');
                var codes = group.ConductorCodes.Split(',');
                for (int i = 0; i < configs.Length; i++)
                {
                    string code = i < codes.Length ? codes[i].Trim() : string.Empty;
                    outputConductorCombo.Items.Add(new ConductorOption(configs[i].Trim(), code));
                    _outputConductorCodes.Add(code);
                }
            }
            if (outputConductorCombo.Items.Count > 0) outputConductorCombo.SelectedIndex = 0;
            // Enabled only outside segmented mode; in segmented mode
            // ConductorCombo_SelectionChanged sets it.
            outputConductorCombo.IsEnabled = !_segmentedMode;
        }

        private void PopulateOutputDegrees(BusbarMainProductGroup group)
        {
            outputDegreeCombo.Items.Clear();
            if (!string.IsNullOrEmpty(group.ProtectionDegree))
                foreach (string d in group.ProtectionDegree.Split(',')) outputDegreeCombo.Items.Add(d.Trim());
            if (outputDegreeCombo.Items.Count > 0) outputDegreeCombo.SelectedIndex = 0;
            // Enabled only outside segmented mode; in segmented mode DegreeCombo_SelectionChanged
            // sets it.
            outputDegreeCombo.IsEnabled = !_segmentedMode;
        }

        private void PrePopulateOutputFromEntry(CombinationEntry entry)
        {
            if (entry == null) return;
            // A blank saved line name keeps the name copied from the input.
            if (!string.IsNullOrEmpty(entry.LineName)) outputLineNameTxt.Text = entry.LineName;
            // Unmatched output values are added to _prefillIssues under labels prefixed "Output".
            PrefillCombo(outputMaterialCombo, entry.Material, "Output material");
            PrefillCombo(outputAmperRateCombo, entry.Amper, "Output ampere rate");
            PrefillCombo(outputBusbarCodeCombo, entry.BusbarCode, "Output busbar code");
            // In segmented mode conductor and degree follow the input, so saved output values for
            // them are not applied.
            if (!_segmentedMode)
            {
                SelectConductor(outputConductorCombo, _outputConductorCodes, entry.Conductor);
                SetComboByText(outputDegreeCombo, entry.ProtectionDegree);
            }
        }
        private void OutputMaterialCombo_SelectionChanged(object s, SelectionChangedEventArgs e) { }
        private void OutputAmperRateCombo_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // Picking another output rate refreshes only the output codes; the input side is
            // untouched.
            if (!_segmentedMode) return;
            PopulateOutputBusbarCodes();
        }
        private void LineNameTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns when the text is being written by the sync itself.
            if (_lineNameSyncing) return;
            // Also returns when the output box is not yet available.
            if (!_segmentedMode || outputLineNameTxt == null) return;
            _lineNameSyncing = true;
            try { outputLineNameTxt.Text = lineNameTxt.Text; }
            finally { _lineNameSyncing = false; }
        }

        private void MaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any change of input clears earlier messages and hides the summary of a previous
            // create.
            HideValidation(); summaryPanel.Visibility = Visibility.Collapsed;
            string sel = materialCombo.SelectedItem?.ToString();
            // A cleared material, for example during Items.Clear, empties the dependent combos
            // instead of filling them.
            if (_selectedGroup == null || string.IsNullOrEmpty(sel))
            { amperRateCombo.Items.Clear(); busbarCodeCombo.Items.Clear(); return; }
            PopulateAmperRates(_selectedGroup.ProductGroupName, sel);
            // The output side follows each input change so its derived rate and code never go
            // stale.
            RefreshOutputFromInput();
        }

        private void AmperRateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same reset as the material handler, for a change of ampere rate.
            HideValidation(); summaryPanel.Visibility = Visibility.Collapsed;
            string mat = materialCombo.SelectedItem?.ToString();
            string amp = amperRateCombo.SelectedItem?.ToString();
            if (_selectedGroup == null || string.IsNullOrEmpty(mat) || string.IsNullOrEmpty(amp))
            { busbarCodeCombo.Items.Clear(); return; }
            PopulateBusbarCodes(_selectedGroup.ProductGroupName, mat, amp);
            // Runs after PopulateBusbarCodes so the output lookup sees the new input code.
            RefreshOutputFromInput();
        }

        private void BusbarCodeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Outside segmented mode a code change needs no follow-up.
            if (!_segmentedMode) return;
            HideValidation(); summaryPanel.Visibility = Visibility.Collapsed;
            RefreshOutputFromInput();
        }
        private void ConductorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The output conductor follows the input by display text.
            if (!_segmentedMode) return;
            SetComboByText(outputConductorCombo, conductorCombo.SelectedItem?.ToString());
        }
        private void DegreeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The output degree follows the input by display text.
            if (!_segmentedMode) return;
            SetComboByText(outputDegreeCombo, degreeCombo.SelectedItem?.ToString());
        }

        private void PreviousDesignsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the prompt, and -1 follows Items.Clear; neither is a design.
            if (previousDesignsCombo.SelectedIndex <= 0) return;
            // Maps the combo index to the history list under the same filter
            // PopulatePreviousDesigns used, so index 3 is the third matching entry.
            int histIndex = previousDesignsCombo.SelectedIndex - 1;
            var group = CombinationSession.History
                .Where(x => _selectedGroup == null || x.ProductGroupName == _selectedGroup.ProductGroupName)
                .ToList();
            // Returns when history has fewer matching entries than the combo offers.
            if (histIndex >= group.Count) return;
            _prefillIssues.Clear(); // each pre-populate is a fresh choice, not cumulative
            // Replaces the current selection with the chosen design, including its RAL, line name
            // and painted choice.
            PrePopulateFromEntry(group[histIndex]);
            // An explicit pick of a previous design must always honour the
            // selected entry, even if the same RAL text is re-selected
            // (no combo change -> no event).
            _ralSelectionChanged = true;
            ShowPrefillIssues();
        }

        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Input checks run first, in field order, and each failure returns before anything is
            // built.
            HideValidation();
            if (_selectedGroup == null)
            { ShowValidation("No active product group. Please select a product group from the ribbon first."); return; }
            if (materialCombo.SelectedIndex < 0)
            { ShowValidation("Please select a material."); return; }
            if (amperRateCombo.SelectedIndex < 0)
            { ShowValidation("Please select an ampere rate."); return; }
            if (busbarCodeCombo.SelectedIndex < 0)
            { ShowValidation("Please select a busbar code."); return; }
            if (conductorCombo.SelectedIndex < 0)
            { ShowValidation("Please select a conductor configuration."); return; }
            if (degreeCombo.SelectedIndex < 0)
            { ShowValidation("Please select a protection degree."); return; }

            // Runs before the output-side checks below, so a later validation return leaves this
            // group already active.
            if (!SelectionOnly)
                ActiveProductGroupContext.SetActiveGroup(_selectedGroup);

            string groupName = _selectedGroup.ProductGroupName;
            string material  = materialCombo.SelectedItem.ToString();
            string amper     = amperRateCombo.SelectedItem.ToString();
            string busbarCode= busbarCodeCombo.SelectedItem.ToString();
            string conductor = conductorCombo.SelectedItem.ToString();
            string protDeg   = degreeCombo.SelectedItem.ToString();

            // Width comes from the first specification matching all four values; no match leaves
            // Width empty.
            var spec      = PluginDataStore.Specifications.FirstOrDefault(s =>
                CombinationValueMatcher.Matches(s.ProductGroupName, groupName, false) &&
                CombinationValueMatcher.Matches(s.Material, material, false) &&
                CombinationValueMatcher.Matches(s.Amper, amper, false) &&
                CombinationValueMatcher.Matches(s.BusbarCode, busbarCode, false));
            // The index is guarded because _conductorCodes can be shorter than the combo items.
            string conductorCode   = conductorCombo.SelectedIndex < _conductorCodes.Count
                                     ? _conductorCodes[conductorCombo.SelectedIndex] : string.Empty;
            // Height uses exact string equality on group name and conductor code, not the catalog
            // matcher.
            var height    = PluginDataStore.ProductHeights.FirstOrDefault(h =>
                h.ProductGroupName == groupName &&
                h.Conductor        == conductorCode);

            // Line name is trimmed, and the RAL may be null or empty when none is chosen.
            var entry = new CombinationEntry
            {
                LineName           = lineNameTxt.Text.Trim(),
                ProductGroupName   = groupName,
                Material           = material,
                Amper              = amper,
                BusbarCode         = busbarCode,
                Conductor          = conductor,
                ProtectionDegree   = protDeg,
                Width              = spec?.Width        ?? string.Empty,
                Height             = height?.BusbarHeight ?? string.Empty,
                RalDescription     = SelectedRalDescription,
                // Only KOII routes show the painted choice; any other route
                // gets Painted == false.
                Painted            = paintedPanel.Visibility == Visibility.Visible
                                     && paintedCombo.SelectedIndex == 1
            };
            // The output entry is built only in segmented mode; SegmentedCombinations stays unset
            // otherwise.
            if (_segmentedMode)
            {
                // Output checks mirror the input ones and return before any property is set.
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
                string outMaterial = outputMaterialCombo.SelectedItem.ToString();
                string outAmper = outputAmperRateCombo.SelectedItem.ToString();
                string outBusbarCode = outputBusbarCodeCombo.SelectedItem.ToString();
                string outConductor = outputConductorCombo.SelectedItem.ToString();
                string outDegree = outputDegreeCombo.SelectedItem.ToString();
                // Output width uses the same group with the output's material, rate and code.
                var outSpec = PluginDataStore.Specifications.FirstOrDefault(s =>
                    CombinationValueMatcher.Matches(s.ProductGroupName, groupName, false) &&
                    CombinationValueMatcher.Matches(s.Material, outMaterial, false) &&
                    CombinationValueMatcher.Matches(s.Amper, outAmper, false) &&
                    CombinationValueMatcher.Matches(s.BusbarCode, outBusbarCode, false));
                // The same bounds guard as the input conductor code.
                string outConductorCode = outputConductorCombo.SelectedIndex < _outputConductorCodes.Count
                                          ? _outputConductorCodes[outputConductorCombo.SelectedIndex] : string.Empty;
                var outHeight = PluginDataStore.ProductHeights.FirstOrDefault(h =>
                    h.ProductGroupName == groupName && h.Conductor == outConductorCode);
                // A blank output line name falls back to the input's trimmed name.
                string outputLineName = (outputLineNameTxt.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(outputLineName)) outputLineName = entry.LineName;
                // RAL rule: after any RAL change the output copies the input's RAL; otherwise it
                // keeps the saved output RAL, which is null when no output entry was passed.
                var outputEntry = new CombinationEntry
                {
                    LineName = outputLineName, ProductGroupName = groupName,
                    Material = outMaterial, Amper = outAmper, BusbarCode = outBusbarCode,
                    Conductor = outConductor, ProtectionDegree = outDegree,
                    Width = outSpec?.Width ?? string.Empty, Height = outHeight?.BusbarHeight ?? string.Empty,
                    RalDescription = _ralSelectionChanged ? entry.RalDescription : _outputPrePopulate?.RalDescription
                };
                // Input first, output second.
                SegmentedCombinations = new List<CombinationEntry> { entry, outputEntry };
            }
            // Set in both modes; the input entry doubles as the single result.
            SelectedCombination   = entry;
            // Only the input entry is registered with the session.
            if (!SelectionOnly)
                CombinationSession.RegisterAndSelect(entry);

            // Fills the summary panel; Width, Height and RAL lines are added only when non-empty.
            summaryPanel.Visibility = Visibility.Visible;
            summaryText.Text =
                $"Group: {entry.ProductGroupName}\n" +
                $"Material: {entry.Material}   |   {entry.Amper} A   |   Code: {entry.BusbarCode}\n" +
                $"Conductor: {entry.Conductor}   |   {entry.ProtectionDegree}" +
                (!string.IsNullOrEmpty(entry.Width)  ? "\nWidth: "  + entry.Width  + " mm" : "") +
                (!string.IsNullOrEmpty(entry.Height) ? "   Height: " + entry.Height + " mm" : "") +
                (!string.IsNullOrEmpty(entry.RalDescription) ? "\nRAL: " + entry.RalDescription : "");

            // The layout is authored hidden; unlock it the moment the
            // designer has something to act on.
            if (!SelectionOnly)
            {
                // Panels whose Visible is false are shown once a combination exists.
                foreach (var panel in PluginDataStore.InterfacePanels)
                    if (!panel.Visible)
                        UIContext.SetPanelVisible(panel, true);
                // Only top-level hidden buttons are shown; buttons with a parent id are left as
                // they are.
                foreach (var button in PluginDataStore.InterfaceButtons)
                    if (!button.ButtonsParentId.HasValue && button.Visible == false)
                        UIContext.SetButtonVisible(button, true);
            }
            // Stopped before closing so the animation does not run on after the dialog returns.
            _gifTimer?.Stop();
            DialogResult = true;
            Close();
        }

        // ─── Pre-populate from existing entry ─────────────────────────────────
        private void PrePopulateFromEntry(CombinationEntry entry)
        {
            if (entry == null) return;
            // Rebuilds the RAL list under _updatingRal, so pre-populating alone never marks the
            // RAL as changed.
            SetRalOptions(PluginDataStore.ProductRalCodes, entry.RalDescription);

            // Clear the dependent combos so the indices below land on the
            // entry's own values regardless of the current selection state.
            amperRateCombo.Items.Clear();
            busbarCodeCombo.Items.Clear();
            // Each match reassigns SelectedIndex and raises the cascade, so the rate list is
            // refilled for this material before the rate is matched.
            PrefillCombo(materialCombo, entry.Material, "Material");
            PrefillCombo(amperRateCombo, entry.Amper, "Ampere rate");
            PrefillCombo(busbarCodeCombo, entry.BusbarCode, "Busbar code");
            // Conductor is matched by code first, and a miss is recorded like the other fields.
            if (!SelectConductor(conductorCombo, _conductorCodes, entry.Conductor))
                _prefillIssues.Add("Conductor: " + (entry.Conductor ?? "(missing)"));
            PrefillCombo(degreeCombo, entry.ProtectionDegree, "Protection degree");
            // Any value other than false selects index 1, the painted option; index 0 is
            // unpainted.
            paintedCombo.SelectedIndex = (entry.Painted != false) ? 1 : 0;
            // In segmented mode this text change also copies the name into the output box.
            lineNameTxt.Text = entry.LineName ?? string.Empty;
        }

        // Select by the already-resolved conductor code FIRST — the index
        // always matches the item being displayed, so two variants sharing
        // a configuration name can never resolve to the wrong entry. The
        // text scan remains only as a fallback.
        private bool SelectConductor(ComboBox combo, List<string> codes, string value)
        {
            // The loop stops at the shorter of the items and the codes, so an unaligned list never
            // overruns.
            for (int i = 0; i < combo.Items.Count && i < codes.Count; i++)
                if (CombinationValueMatcher.Matches(codes[i], value, false))
                {
                    combo.SelectedIndex = i;
                    return true;
                }
            // Text fallback used when no code matches, such as an entry whose conductor holds
            // display text.
            return SetComboByText(combo, value);
        }

        private bool SetComboByText(ComboBox combo, string text)
        {
            // Clearing first means the final assignment always raises SelectionChanged, even when
            // the match is already selected, so dependent combos refill.
            combo.SelectedIndex = -1;
            // Passes true only for the two protection-degree combos.
            int idx = CombinationValueMatcher.FindIndex(
                combo.Items.Cast<object>().Select(x => x?.ToString()).ToList(),
                text, ReferenceEquals(combo, degreeCombo) || ReferenceEquals(combo, outputDegreeCombo));
            combo.SelectedIndex = idx;
            // A miss leaves the combo with no selection and returns false for the caller to
            // record.
            return idx >= 0;
        }

        private void PrefillCombo(ComboBox combo, string value, string label)
        {
            // A blank value is recorded as "(missing)", so a missing material reads "Material:
            // (missing)".
            if (!SetComboByText(combo, value))
                _prefillIssues.Add(label + ": " + (string.IsNullOrWhiteSpace(value) ? "(missing)" : value));
        }
        private void ShowPrefillIssues()
        {
            // Issues are joined with "; "; nothing is shown when every value matched.
            if (_prefillIssues.Count > 0)
                ShowValidation("Some route values could not be matched to the catalog. Select these fields before saving: " +
                               string.Join("; ", _prefillIssues));
        }

        // ─── Validation panel helpers ─────────────────────────────────────────
        private void ShowValidation(string message)
        { validationText.Text = message; validationPanel.Visibility = Visibility.Visible; summaryPanel.Visibility = Visibility.Collapsed; }
        /// <summary>
        /// Leaves the summary panel as it is; only ShowValidation hides it.
        /// </summary>
        private void HideValidation()
        { validationPanel.Visibility = Visibility.Collapsed; }
    }
}
