/*
 * Drives a two-sided parameter form for transition modules, one column of combo boxes for the high
 * side and one for the low side. Active conversion rows are filtered by the source side's group,
 * material and busbar code, and busbar specifications narrow the amperage and code lists. Each
 * Populate method refills one combo and then calls the levels below it, so the lists on the target
 * side always follow the current source selection. Swapping only flips which side counts as the
 * source and replays the cascade, restoring earlier selections by their text. Insert takes a
 * snapshot, validates it, hands it to TransitionModuleEventHandler and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Parameter window for the transition-module generator.
    /// Two orientation-independent sides: HIGH (incoming busbar / riser) and LOW (main busbar).
    /// Current flows high to low; after a swap it flows low to high, and the swap button turns red.
    /// Records the chosen input, then raises TransitionModuleEventHandler so the document is
    /// modified outside the window's own event.
    /// </summary>
    public partial class TransitionModuleGenerator : Window
    {
        /// <summary>Immutable snapshot of a generation request.</summary>
        public class TransitionInput
        {
            /// <summary>Input (HIGH-side) product group identifier.</summary>
            public int InputGroupId { get; set; }

            /// <summary>Input (HIGH-side) product group name.</summary>
            public string InputGroupName { get; set; }

            /// <summary>Output (LOW-side) product group identifier.</summary>
            public int OutputGroupId { get; set; }

            /// <summary>Output (LOW-side) product group name.</summary>
            public string OutputGroupName { get; set; }

            /// <summary>Material type identifier.</summary>
            public int MaterialId { get; set; }

            /// <summary>Material name.</summary>
            public string MaterialName { get; set; }

            /// <summary>Input (HIGH-side) rated amperage.</summary>
            public int InputAmpere { get; set; }

            /// <summary>Input (HIGH-side) busbar code.</summary>
            public string InputCode { get; set; }

            /// <summary>Output (LOW-side) rated amperage.</summary>
            public int OutputAmpere { get; set; }

            /// <summary>Output (LOW-side) busbar code (the data-matched path).</summary>
            public string OutputCode { get; set; }

            /// <summary>Input (HIGH-side) conductor configuration string.</summary>
            public string InputConductor { get; set; }

            /// <summary>Output (LOW-side) conductor configuration string.</summary>
            public string OutputConductor { get; set; }

            /// <summary>Input (HIGH-side) conductor code.</summary>
            public int InputBarCount { get; set; }

            /// <summary>Output (LOW-side) conductor code.</summary>
            public int OutputBarCount { get; set; }

            /// <summary>True when current flows low to high (transition already swapped).</summary>
            public bool LowToHigh { get; set; }
        }

        /// <summary>
        /// Display wrapper for a catalog entry. ToString returns Name, so the combo shows the name
        /// and SelectPreferred matches on it.
        /// </summary>
        sealed class IdItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name ?? ""; }
        }

        /// <summary>
        /// Bundles one side's controls with selectors that read that side's columns of a conversion
        /// row, so the same cascade code can run against either side.
        /// </summary>
        sealed class Side
        {
            public ComboBox Group;
            public ComboBox Amperage;
            public ComboBox Conductor;
            public ComboBox Code;
            public ComboBox MaterialCombo;
            public TextBox MaterialText;
            /// <summary>
            /// Selectors fixed in BuildSides: the high side reads the row's input columns and the
            /// low side reads its output columns.
            /// </summary>
            public Func<BusbarPluginTransitionModuleConvertCode, int> RowGroupId;
            public Func<BusbarPluginTransitionModuleConvertCode, string> RowCode;
        }

        /// <summary>
        /// Set while Fill rewrites a combo, so that the selection changes it causes
        /// programmatically do not re-enter SideCombo_SelectionChanged; the Populate methods drive
        /// the cascade explicitly instead.
        /// </summary>
        bool _suppressCascade;
        /// <summary>
        /// Conversion rows with Status 1, loaded once in the constructor; every list in the window
        /// is derived from these rows.
        /// </summary>
        List<BusbarPluginTransitionModuleConvertCode> _rows;
        Side _high;
        Side _low;
        /// <summary>
        /// False means current flows high to low. It decides which Side the Source and Target
        /// properties return.
        /// </summary>
        bool _sidesSwapped;
        /// <summary>
        /// Text of a selection to restore, keyed by combo. SelectPreferred consumes each entry
        /// once.
        /// </summary>
        readonly Dictionary<ComboBox, string> _preferred = new Dictionary<ComboBox, string>();

        /// <summary>Binds the reference data; disables generation when nothing is registered.</summary>
        public TransitionModuleGenerator()
        {
            InitializeComponent();

            // A null store is treated as empty, and inactive or null rows are dropped.
            _rows = (PluginDataStore.TransitionModuleConvertCodes ?? new List<BusbarPluginTransitionModuleConvertCode>())
                .Where(r => r != null && r.Status == 1).ToList();

            // On this path BuildSides never runs, so _high stays null; the selection handler and
            // the swap button both check for that and return.
            if (_rows.Count == 0)
            {
                DisableActions("No transition-module conversion rows registered in the catalog. Nothing to insert.");
                return;
            }

            // BuildSides must come first, because Source, which every Populate method reads,
            // returns _high or _low.
            BuildSides();
            PopulateSourceGroups();
        }

        /// <summary>
        /// Reads the high-side combos as the input fields and the low-side combos as the output
        /// fields, whatever the swap state, but takes the material from whichever side is currently
        /// the source. A missing selection becomes 0 or an empty string.
        /// </summary>
        public TransitionInput SnapshotInput()
        {
            var g = inputProductGroupCombo.SelectedItem as IdItem;
            var og = outputProductGroupCombo.SelectedItem as IdItem;
            var m = Source.MaterialCombo.SelectedItem as IdItem;
            // ParseInt returns 0 both when nothing is selected and when the text is not an
            // integer, so validation treats both cases as unselected.
            int amp = ParseInt(inputAmpereCombo.SelectedItem as string);
            int outAmp = ParseInt(outputAmpereCombo.SelectedItem as string);
            string code = inputCodeCombo.SelectedItem as string ?? "";
            string outCode = outputCodeCombo.SelectedItem as string ?? "";
            string cfg = inputConductorCombo.SelectedItem as string ?? "";
            string outCfg = outputConductorCombo.SelectedItem as string ?? "";

            // The bar counts are conductor codes looked up from each group's configuration list,
            // and LowToHigh records the swap state.
            return new TransitionInput
            {
                InputGroupId = g?.Id ?? 0,
                InputGroupName = g?.Name ?? "",
                OutputGroupId = og?.Id ?? 0,
                OutputGroupName = og?.Name ?? "",
                MaterialId = m?.Id ?? 0,
                MaterialName = m?.Name ?? "",
                InputAmpere = amp,
                InputCode = code,
                OutputAmpere = outAmp,
                OutputCode = outCode,
                InputConductor = cfg,
                OutputConductor = outCfg,
                InputBarCount = GetConductorCode(g?.Name, cfg),
                OutputBarCount = GetConductorCode(og?.Name, outCfg),
                LowToHigh = _sidesSwapped
            };
        }

        /// <summary>Updates the status strip with progress or failure messages.</summary>
        public void SetStatus(string message)
        {
            // The null check lets the constructor report an empty catalog even if the status
            // control is absent.
            if (statusText != null) statusText.Text = message ?? "";
        }

        /// <summary>The HIGH side while unswapped, the LOW side once swapped (current flows source to target).</summary>
        Side Source { get { return _sidesSwapped ? _low : _high; } }
        /// <summary>The output (receiver) side.</summary>
        Side Target { get { return _sidesSwapped ? _high : _low; } }

        /// <summary>
        /// Only the Source/Target mapping changes on a swap; these high and low bundles stay fixed.
        /// </summary>
        void BuildSides()
        {
            _high = new Side
            {
                Group = inputProductGroupCombo, Amperage = inputAmpereCombo, Conductor = inputConductorCombo,
                Code = inputCodeCombo, MaterialCombo = inputMaterialCombo, MaterialText = highMaterialText,
                RowGroupId = r => r.InputProductGroupId, RowCode = r => r.InputProductCode
            };
            _low = new Side
            {
                Group = outputProductGroupCombo, Amperage = outputAmpereCombo, Conductor = outputConductorCombo,
                Code = outputCodeCombo, MaterialCombo = lowMaterialCombo, MaterialText = outputMaterialText,
                RowGroupId = r => r.OutputProductGroupId, RowCode = r => r.OutputBusbarCode
            };
        }

        /// <summary>
        /// Selects the first item whose text equals the remembered value, ignoring case, and
        /// otherwise selects index 0. For example, a remembered "1000" with items "800" and "1000"
        /// selects index 1. The entry is then removed, so it applies once only.
        /// </summary>
        void SelectPreferred(ComboBox combo)
        {
            // An empty combo is left with no selection, so the next level reads null and produces
            // an empty list.
            if (combo.Items.Count == 0) return;

            int index = 0;
            string wanted;
            if (_preferred.TryGetValue(combo, out wanted))
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    if (string.Equals(combo.Items[i]?.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
                    { index = i; break; }
                }
                _preferred.Remove(combo);
            }
            combo.SelectedIndex = index;
        }

        /// <summary>
        /// Replaces the items and selects one while the cascade is suppressed; the finally block
        /// restores the flag even if adding items throws. Callers then trigger the dependent level
        /// themselves.
        /// </summary>
        void Fill(ComboBox combo, IEnumerable<object> items)
        {
            _suppressCascade = true;
            try
            {
                combo.Items.Clear();
                foreach (var item in items) combo.Items.Add(item);
                SelectPreferred(combo);
            }
            finally { _suppressCascade = false; }
        }

        /// <summary>
        /// Null becomes "" so that row codes can be length-checked and compared without null
        /// guards.
        /// </summary>
        static string Trimmed(string s) { return s == null ? "" : s.Trim(); }

        /// <summary>
        /// Maps group ids to main product groups in order of first appearance. Duplicate ids are
        /// removed, and ids that are not in the catalog are skipped.
        /// </summary>
        IEnumerable<object> GroupItems(IEnumerable<int> ids)
        {
            var groups = PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>();
            foreach (int id in ids.Distinct())
            {
                var mg = groups.FirstOrDefault(x => x != null && x.Id == id);
                if (mg != null) yield return new IdItem { Id = mg.Id, Name = mg.ProductGroupName };
            }
        }

        /// <summary>
        /// Amperages from the specifications that match the group name and material name (ignoring
        /// case) and whose trimmed busbar code is in the allowed set. An Amper value that is not an
        /// integer is dropped before parsing, so int.Parse cannot fail here.
        /// </summary>
        static IEnumerable<int> SpecAmperages(string groupName, string materialName, ICollection<string> codes)
        {
            return (PluginDataStore.Specifications ?? new List<BusbarSpecification>())
                .Where(s => s != null
                    && string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s.Material, materialName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(s.BusbarCode)
                    && codes.Contains(s.BusbarCode.Trim(), StringComparer.OrdinalIgnoreCase)
                    && int.TryParse(s.Amper, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                .Select(s => int.Parse(s.Amper, CultureInfo.InvariantCulture))
                .Distinct();
        }

        /// <summary>
        /// Same filter as SpecAmperages, but restricted to one amperage and returning trimmed
        /// codes, de-duplicated and sorted without regard to case.
        /// </summary>
        static IEnumerable<string> SpecCodes(string groupName, string materialName, ICollection<string> codes, int amper)
        {
            return (PluginDataStore.Specifications ?? new List<BusbarSpecification>())
                .Where(s => s != null
                    && string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s.Material, materialName, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(s.Amper, NumberStyles.Integer, CultureInfo.InvariantCulture, out int a) && a == amper
                    && !string.IsNullOrWhiteSpace(s.BusbarCode)
                    && codes.Contains(s.BusbarCode.Trim(), StringComparer.OrdinalIgnoreCase))
                .Select(s => s.BusbarCode.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Candidate map rows for the orientation-independent form: either the chosen source group /
        /// material / code, or (byCode) the full cascade once the matching code is fixed.
        /// </summary>
        IEnumerable<BusbarPluginTransitionModuleConvertCode> SourceRows(bool byCode)
        {
            // Returns nothing when the source group or material is missing, or when byCode is set
            // and no code is selected, so every list on the target side empties.
            var src = Source;
            var grp = src.Group.SelectedItem as IdItem;
            var mat = src.MaterialCombo.SelectedItem as IdItem;
            var code = src.Code.SelectedItem as string;
            if (grp == null || mat == null || (byCode && string.IsNullOrWhiteSpace(code)))
                return Enumerable.Empty<BusbarPluginTransitionModuleConvertCode>();

            // The selected code comes from SpecCodes already trimmed, so only the row side needs
            // trimming before the case-insensitive comparison.
            return _rows.Where(r => src.RowGroupId(r) == grp.Id
                && r.MaterialTypeId == mat.Id
                && (!byCode || string.Equals(Trimmed(src.RowCode(r)), code, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Codes that appear on the source side of matching rows. They restrict the specification
        /// lookups so that only convertible codes are offered.
        /// </summary>
        List<string> SourceCodes()
        {
            return SourceRows(false)
                .Select(r => Trimmed(Source.RowCode(r)))
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Top of the cascade: it offers every group that appears on the source side of any active
        /// row.
        /// </summary>
        void PopulateSourceGroups()
        {
            Fill(Source.Group, GroupItems(_rows.Select(Source.RowGroupId)));
            PopulateSourceMaterials();
        }

        /// <summary>
        /// Offers the materials used by rows of the selected group, kept only when the material
        /// type itself has Status 1. It then refreshes amperages, conductors and the target's
        /// read-only material text.
        /// </summary>
        void PopulateSourceMaterials()
        {
            var src = Source;
            var items = new List<object>();
            if (src.Group.SelectedItem is IdItem grp)
            {
                var types = PluginDataStore.ProductMaterialTypes ?? new List<BusbarPluginProductMaterialType>();
                foreach (int id in _rows.Where(r => src.RowGroupId(r) == grp.Id).Select(r => r.MaterialTypeId).Distinct())
                {
                    var m = types.FirstOrDefault(x => x != null && x.Status == 1 && x.Id == id);
                    if (m != null) items.Add(new IdItem { Id = m.Id, Name = m.Name });
                }
            }
            Fill(src.MaterialCombo, items);
            PopulateSourceAmperages();
            PopulateSourceConductors();
            UpdateTargetMaterial();
        }

        /// <summary>
        /// Source amperages are listed in ascending order, so the smallest is selected by default
        /// unless a preferred value matches.
        /// </summary>
        void PopulateSourceAmperages()
        {
            var src = Source;
            var items = new List<object>();
            if (src.Group.SelectedItem is IdItem grp && src.MaterialCombo.SelectedItem is IdItem mat)
                items.AddRange(SpecAmperages(grp.Name, mat.Name, SourceCodes())
                    .OrderBy(a => a).Select(a => (object)a.ToString(CultureInfo.InvariantCulture)));
            Fill(src.Amperage, items);
            PopulateSourceCodes();
        }

        /// <summary>
        /// An amperage of 0 means none is selected; the code list then stays empty, and so does
        /// every list on the target side.
        /// </summary>
        void PopulateSourceCodes()
        {
            var src = Source;
            var codes = new List<object>();
            int amper = ParseInt(src.Amperage.SelectedItem as string);
            if (src.Group.SelectedItem is IdItem grp && src.MaterialCombo.SelectedItem is IdItem mat && amper > 0)
                codes.AddRange(SpecCodes(grp.Name, mat.Name, SourceCodes(), amper));
            Fill(src.Code, codes);
            // Target groups depend on the exact source code through SourceRows(true), so they are
            // rebuilt whenever the codes are refilled.
            PopulateTargetGroups();
        }

        /// <summary>
        /// Conductors come from the group's comma-separated Configurations field rather than from
        /// the conversion rows; blank entries are skipped and the rest are trimmed.
        /// </summary>
        void PopulateSourceConductors()
        {
            var src = Source;
            var configs = new List<object>();
            if (src.Group.SelectedItem is IdItem grp)
            {
                var mg = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                    .FirstOrDefault(x => x != null && x.Id == grp.Id);
                if (mg != null && !string.IsNullOrWhiteSpace(mg.Configurations))
                    configs.AddRange(mg.Configurations.Split(',')
                        .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => (object)c.Trim()));
            }
            Fill(src.Conductor, configs);
            // The target conductor list depends on the source conductor, so it is refreshed after
            // every refill.
            PopulateTargetConductors();
        }

        /// <summary>
        /// Offers only the groups found on the target side of rows that match the source group,
        /// material and code.
        /// </summary>
        void PopulateTargetGroups()
        {
            Fill(Target.Group, GroupItems(SourceRows(true).Select(Target.RowGroupId)));
            PopulateTargetAmperages();
            PopulateTargetConductors();
        }

        /// <summary>
        /// Target-side codes from the matching rows, further restricted to the selected target
        /// group.
        /// </summary>
        List<string> TargetCodes()
        {
            var tgt = Target;
            if (!(tgt.Group.SelectedItem is IdItem tg)) return new List<string>();
            return SourceRows(true)
                .Where(r => tgt.RowGroupId(r) == tg.Id)
                .Select(r => Trimmed(tgt.RowCode(r)))
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Uses the source material, because both sides share one material. Amperages are listed in
        /// descending order, so with specifications at 630 and 800 the list reads "800", "630" and
        /// 800 is selected by default.
        /// </summary>
        void PopulateTargetAmperages()
        {
            var tgt = Target;
            var items = new List<object>();
            if (tgt.Group.SelectedItem is IdItem grp && Source.MaterialCombo.SelectedItem is IdItem mat)
                items.AddRange(SpecAmperages(grp.Name, mat.Name, TargetCodes())
                    .OrderByDescending(a => a).Select(a => (object)a.ToString(CultureInfo.InvariantCulture)));
            Fill(tgt.Amperage, items);
            PopulateTargetCodes();
        }

        void PopulateTargetCodes()
        {
            var tgt = Target;
            var codes = new List<object>();
            int amper = ParseInt(tgt.Amperage.SelectedItem as string);
            if (tgt.Group.SelectedItem is IdItem grp && Source.MaterialCombo.SelectedItem is IdItem mat && amper > 0)
                codes.AddRange(SpecCodes(grp.Name, mat.Name, TargetCodes(), amper));
            Fill(tgt.Code, codes);
        }

        /// <summary>VELVEREN conductor-ladder map: output configurations compatible with the input.</summary>
        void PopulateTargetConductors()
        {
            var tgt = Target;
            var configs = new List<object>();
            if (Source.Group.SelectedItem is IdItem srcGrp && tgt.Group.SelectedItem is IdItem dstGrp
                && Source.Conductor.SelectedItem is string inputConfig)
            {
                int inputCode = GetConductorCode(srcGrp.Name, inputConfig);
                int[] allowed;
                if (!_sidesSwapped)
                {
                    // forward: 9 -> 5 or 9 / 8 -> 7 or 8 / 4 -> 4 / 3 -> 3
                    switch (inputCode)
                    {
                        case 9: allowed = new[] { 5, 9 }; break;
                        case 8: allowed = new[] { 7, 8 }; break;
                        case 4: allowed = new[] { 4 }; break;
                        case 3: allowed = new[] { 3 }; break;
                        // An unmapped code yields an empty list, which ValidateBeforeDispatch then
                        // reports as having no compatible conductor.
                        default: allowed = new int[0]; break;
                    }
                }
                else
                {
                    // reversed: 7 or 8 -> 8 / 5 or 9 -> 9 / 4 -> 4 / 3 -> 3
                    switch (inputCode)
                    {
                        // The reversed map collapses each pair onto one code, for example 7 or 8
                        // both give 8.
                        case 7: case 8: allowed = new[] { 8 }; break;
                        case 5: case 9: allowed = new[] { 9 }; break;
                        case 4: allowed = new[] { 4 }; break;
                        case 3: allowed = new[] { 3 }; break;
                        default: allowed = new int[0]; break;
                    }
                }
                foreach (int a in allowed)
                {
                    var cfg = GetConductorConfiguration(dstGrp.Name, a);
                    if (!string.IsNullOrEmpty(cfg) && !configs.Contains(cfg)) configs.Add(cfg);
                }
            }
            Fill(tgt.Conductor, configs);
        }

        /// <summary>
        /// Only the source side has a material combo in view; the target side mirrors the chosen
        /// material as text.
        /// </summary>
        void UpdateTargetMaterial()
        {
            Target.MaterialText.Text = (Source.MaterialCombo.SelectedItem as IdItem)?.Name ?? "";
        }

        /// <summary>
        /// One handler for all side combos. It compares the sender with the current Source and
        /// Target, so the same control plays a different role after a swap. The target code and
        /// target conductor end the cascade and have no branch here.
        /// </summary>
        void SideCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCascade || _high == null) return;

            var src = Source;
            var tgt = Target;

            if (sender == src.Group)       { PopulateSourceMaterials(); return; }
            // A material change leaves the conductors alone, since they depend only on the group.
            if (sender == src.MaterialCombo){ PopulateSourceAmperages(); UpdateTargetMaterial(); return; }
            if (sender == src.Amperage)    { PopulateSourceCodes(); return; }
            if (sender == src.Code)        { PopulateTargetGroups(); return; }
            if (sender == src.Conductor)   { PopulateTargetConductors(); return; }
            if (sender == tgt.Group)       { PopulateTargetAmperages(); PopulateTargetConductors(); return; }
            if (sender == tgt.Amperage)    { PopulateTargetCodes(); return; }
        }

        /// <summary>
        /// PendingInput is set before Raise so the handler can find the request when it runs. Any
        /// exception from Raise is ignored, and the window closes once validation has passed.
        /// </summary>
        void InsertBtn_Click(object sender, RoutedEventArgs e)
        {
            var input = SnapshotInput();
            if (!ValidateBeforeDispatch(input)) return;

            TransitionModuleEventHandler.PendingInput = input;
            try { TransitionModuleEventHandler.Event?.Raise(); } catch { }
            Close();
        }

        void CloseBtn_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Records the text of every side selection, flips the direction, then replays the cascade
        /// from the groups so that values still offered are reselected.
        /// </summary>
        void SwapSidesBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_high == null) return;

            // Remember the current selections so they are re-selected where still offered after the swap.
            _preferred.Clear();
            // Keys are combo instances, so a value is restored onto the same physical control,
            // which now plays the opposite role.
            foreach (var s in new[] { _high, _low })
                foreach (var cb in new[] { s.Group, s.Amperage, s.Conductor, s.Code })
                    if (cb.SelectedItem != null) _preferred[cb] = cb.SelectedItem.ToString();

            // The material is read before the flip, because afterwards Source points at the other
            // side's combo.
            string wantMaterial = (Source.MaterialCombo.SelectedItem as IdItem)?.Name;
            _sidesSwapped = !_sidesSwapped;
            // Stored under the new source combo, since only that side's material combo is filled
            // during the cascade.
            if (wantMaterial != null) _preferred[Source.MaterialCombo] = wantMaterial;

            // Input material always matches output material, so only the current source side chooses.
            Source.MaterialCombo.Visibility = Visibility.Visible;
            Source.MaterialText.Visibility = Visibility.Collapsed;
            Target.MaterialCombo.Visibility = Visibility.Collapsed;
            Target.MaterialText.Visibility = Visibility.Visible;

            // Swaps the panels between columns 0 and 2, so the source side always sits on the
            // left.
            Grid.SetColumn(highSidePanel, _sidesSwapped ? 2 : 0);
            Grid.SetColumn(lowSidePanel, _sidesSwapped ? 0 : 2);

            string srcName = _sidesSwapped ? "OUTPUT" : "INPUT";
            string tgtName = _sidesSwapped ? "INPUT" : "OUTPUT";
            highSideTitle.Text = srcName + " (high side)";
            lowSideTitle.Text = tgtName + " (low side)";
            highSideSubtitle.Text = "Determine the " + srcName.ToLowerInvariant() + " of the transition.";
            lowSideSubtitle.Text = "Determine the " + tgtName.ToLowerInvariant() + " of the transition.";
            hintText.Text = _sidesSwapped
                ? "Current flows from the low side to the high side. Input material always matches " +
                  "output. Input conductor options follow the VELVEREN compatibility map for the chosen " +
                  "output conductor."
                : "Current flows from the high side to the low side. Output material always matches " +
                  "input. Output conductor options follow the VELVEREN compatibility map for the chosen " +
                  "input conductor.";

            // Red marks the swapped state; otherwise a fixed grey is used.
            swapSidesBtn.Foreground = _sidesSwapped
                ? (Brush)FindResource("VELVERENRedBrush")
                : new SolidColorBrush(Color.FromRgb(80, 87, 89));

            // Rebuilds every level, both sides included, from the new source groups downward.
            PopulateSourceGroups();
            // Clears entries that no Fill consumed, so they cannot affect later selections.
            _preferred.Clear();
        }

        /// <summary>
        /// Used when the catalog is empty; SetStatus shows the reason.
        /// </summary>
        void DisableActions(string reason)
        {
            if (InsertBtn != null) InsertBtn.IsEnabled = false;
            SetStatus(reason);
        }

        /// <summary>
        /// Checks the fields in order and reports only the first one missing. The wording switches
        /// between input and output to match the swap state. On success it sets the placement
        /// prompt.
        /// </summary>
        bool ValidateBeforeDispatch(TransitionInput i)
        {
            string src = _sidesSwapped ? "output" : "input", tgt = _sidesSwapped ? "input" : "output";

            if (i.InputGroupId == 0)   { SetStatus("Select an " + src + " product group."); return false; }
            if (i.MaterialId == 0)     { SetStatus("Select a material."); return false; }
            if (i.InputAmpere == 0)    { SetStatus("Select an " + src + " amperage."); return false; }
            if (string.IsNullOrWhiteSpace(i.InputCode))     { SetStatus("Select an " + src + " busbar code."); return false; }
            if (string.IsNullOrWhiteSpace(i.InputConductor)) { SetStatus("Select an " + src + " conductor."); return false; }
            if (i.OutputGroupId == 0)  { SetStatus("Select an " + tgt + " product group."); return false; }
            if (i.OutputAmpere == 0)   { SetStatus("Select an " + tgt + " amperage."); return false; }
            if (string.IsNullOrWhiteSpace(i.OutputCode))     { SetStatus("Select an " + tgt + " busbar code."); return false; }
            // An empty output conductor means the compatibility map produced no option, so the
            // message blames the mapping.
            if (string.IsNullOrWhiteSpace(i.OutputConductor)) { SetStatus("The " + tgt + " conductor mapping has no compatible target for the chosen " + src + " conductor."); return false; }

            SetStatus("Switch to the Revit viewport and click to place the transition module.");
            return true;
        }

        /// <summary>
        /// Configurations and ConductorCodes are parallel comma lists paired by position, and the
        /// loop stops at the shorter one. For example, with "A,B" and "3,4", configuration "B"
        /// returns 4. It returns 0 when there is no group, no match, or the paired code is not an
        /// integer.
        /// </summary>
        static int GetConductorCode(string groupName, string configuration)
        {
            if (string.IsNullOrWhiteSpace(groupName) || string.IsNullOrWhiteSpace(configuration)) return 0;

            var mg = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                .FirstOrDefault(x => x != null && string.Equals(x.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase));
            if (mg == null || string.IsNullOrWhiteSpace(mg.Configurations) || string.IsNullOrWhiteSpace(mg.ConductorCodes)) return 0;

            var cfgs = mg.Configurations.Split(',').Select(c => c == null ? null : c.Trim()).ToList();
            var codes = mg.ConductorCodes.Split(',').Select(c => c == null ? null : c.Trim()).ToList();
            for (int i = 0; i < cfgs.Count && i < codes.Count; i++)
                if (string.Equals(cfgs[i], configuration, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(codes[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)) return code;
            return 0;
        }

        /// <summary>
        /// The inverse of GetConductorCode: it returns the configuration at the first position
        /// whose code parses to the requested value. It returns null when the code is 0 or
        /// negative, or when nothing matches.
        /// </summary>
        static string GetConductorConfiguration(string groupName, int code)
        {
            if (string.IsNullOrWhiteSpace(groupName) || code <= 0) return null;

            var mg = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                .FirstOrDefault(x => x != null && string.Equals(x.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase));
            if (mg == null || string.IsNullOrWhiteSpace(mg.Configurations) || string.IsNullOrWhiteSpace(mg.ConductorCodes)) return null;

            var cfgs = mg.Configurations.Split(',').Select(c => c == null ? null : c.Trim()).ToList();
            var codes = mg.ConductorCodes.Split(',').Select(c => c == null ? null : c.Trim()).ToList();
            for (int i = 0; i < cfgs.Count && i < codes.Count; i++)
                if (int.TryParse(codes[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cc) && cc == code)
                    return cfgs[i];
            return null;
        }

        /// <summary>
        /// Missing or non-numeric text yields 0, which the callers treat as no selection.
        /// </summary>
        static int ParseInt(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}
