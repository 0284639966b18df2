/*
 * Builds a dialog for choosing a reducer for the active main product group and hands the choice to
 * the Revit-side event handler. The constructor resolves the group and its reducer product, and
 * keeps only the reduction-table rows with status 1 for that group. It then reads the IP degree
 * and conductor code from the last combination and fills the combos. Material, input amperage,
 * input code, output amperage and output code each narrow those rows by every earlier choice. The
 * _suppressCascade flag stops programmatic selection changes from re-entering the chain. On
 * placement, a snapshot of the selections is written into static pending fields on
 * InsertReducerEventHandler, its external event is raised, and the form closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;

namespace BusbarPluginV2_R27.UI
{
    public partial class InsertReducerForm : Window
    {
        /// <summary>
        /// Null when no active or last-used group can be found; the constructor then disables
        /// placement.
        /// </summary>
        private readonly BusbarMainProductGroup _activeGroup;
        private readonly int? _protectionDegree;
        private readonly int? _conductorCode;
        private readonly BusbarPluginProduct _reductionProduct;
        /// <summary>
        /// Stays null if the constructor returns early, and in that case none of the Populate
        /// methods run. Otherwise every later combo query filters this list, never the full table.
        /// </summary>
        private List<BusbarPluginReductionTable> _rowsForActiveGroup;
        /// <summary>
        /// True while a Populate method rewrites its combo, so the SelectionChanged handlers return
        /// at once. Each Populate method calls the next stage itself, after its finally block has
        /// reset the flag.
        /// </summary>
        private bool _suppressCascade;

        public InsertReducerForm()
        {
            InitializeComponent();

            // Resolving the group may also set it as the plugin-wide active group.
            _activeGroup = ResolveActiveOrLastUsedGroup();
            productGroupText.Text = "Product Group: " + (_activeGroup?.ProductGroupName ?? "—");

            // Runs before the null check because it returns null for a null group.
            _reductionProduct = FindReductionProductFor(_activeGroup);

            // The checks run in order: group, reducer product, then rows. Each early return leaves
            // the place button disabled and skips PopulateMaterials, so every combo stays empty.
            if (_activeGroup == null)
            {
                DisableActions("No active product group. Pick a main product group from the ribbon (E-LINE KX, KD, CCR …) and try again.");
                return;
            }
            if (_reductionProduct == null)
            {
                DisableActions("No reducer product is registered for \"" + _activeGroup.ProductGroupName + "\". Nothing to insert.");
                return;
            }

            _rowsForActiveGroup =
                (PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>())
                .Where(r => r != null && r.Status == 1 &&
                            r.MainProductGroupId.HasValue &&
                            r.MainProductGroupId.Value == _activeGroup.Id)
                .ToList();

            if (_rowsForActiveGroup.Count == 0)
            {
                DisableActions("Reduction table has no rows registered for \"" + _activeGroup.ProductGroupName + "\". Nothing to insert.");
                return;
            }

            // IP and conductor are taken only when the last combination belongs to this same
            // group, matched by name ignoring case; otherwise both stay null.
            var lastSel = CombinationSession.LastSelected;
            if (lastSel != null && string.Equals(lastSel.ProductGroupName, _activeGroup.ProductGroupName, StringComparison.OrdinalIgnoreCase))
            {
                // All digits are joined: "IP55" gives 55, and "IP54-2" gives 542. A value with no
                // digits fails TryParse and leaves the degree null.
                var digits = new string((lastSel.ProtectionDegree ?? "").Where(char.IsDigit).ToArray());
                if (int.TryParse(digits, out int p) && p > 0) _protectionDegree = p;
                _conductorCode = ResolveConductorCode(lastSel.Conductor, _activeGroup);
            }

            // This is appended to the hint text already in the markup. The IP message appears only
            // when both the degree and the conductor code were resolved.
            hintText.Text += (_protectionDegree.HasValue && _conductorCode.HasValue)
                ? " IP" + _protectionDegree.Value + " and conductor configuration are taken from the active combination."
                : " Missing IP/conductor settings retain the family's defaults.";

            // Starts the cascade; each stage then fills the next one.
            PopulateMaterials();
        }

        /// <summary>
        /// A plain snapshot of the selections, read by the event handler after the form has closed.
        /// </summary>
        public class ReducerInput
        {
            public int? MaterialId { get; set; }
            public string MaterialName { get; set; }
            public int InputAmpere { get; set; }
            public int OutputAmpere { get; set; }
            public string InputCode { get; set; }
            public string OutputCode { get; set; }
            // IP degree + conductor-configuration code. Either can be null and then
            // stays family-driven.
            public int? ProtectionDegree { get; set; }
            public int? ConductorCode { get; set; }
        }

        /// <summary>
        /// Reads only the current combo selections. A missing material gives a null id, missing
        /// codes give "", and missing amperages give 0 through ParseInt. ValidateBeforeDispatch
        /// checks exactly these defaults.
        /// </summary>
        public ReducerInput SnapshotInput()
        {
            var mat = materialCombo.SelectedItem as MaterialItem;
            return new ReducerInput
            {
                ProtectionDegree = _protectionDegree,
                ConductorCode    = _conductorCode,
                MaterialId   = mat?.Id,
                MaterialName = mat?.Name ?? "",
                InputAmpere  = ParseInt(inputAmpereCombo.SelectedItem as string),
                OutputAmpere = ParseInt(outputAmpereCombo.SelectedItem as string),
                InputCode    = inputCodeCombo.SelectedItem  as string ?? "",
                OutputCode   = outputCodeCombo.SelectedItem as string ?? ""
            };
        }

        private static int? ResolveConductorCode(string conductor, BusbarMainProductGroup group)
        {
            // Null means the conductor configuration is left to the family.
            if (string.IsNullOrWhiteSpace(conductor) || group == null) return null;
            // Configurations and ConductorCodes are comma-separated and index-aligned, so
            // look the conductor name up in the configurations list and take the paired code
            // from the same slot; fall back to a direct code match.
            var configs = (group.Configurations  ?? "").Split(',');
            var codes   = (group.ConductorCodes ?? "").Split(',');
            // Example: with Configurations "A,B" and ConductorCodes "4,5", the conductor "B"
            // matches slot 1 and returns 5, and "5" matches the code directly. A slot whose code
            // is not a positive integer is skipped even if its name matches. A configs list
            // shorter than the codes list is covered by the i < configs.Length test.
            for (int i = 0; i < codes.Length; i++)
            {
                if (!int.TryParse(codes[i].Trim(), out int code) || code <= 0) continue;
                if (string.Equals(conductor.Trim(), codes[i].Trim(), StringComparison.OrdinalIgnoreCase)
                    || (i < configs.Length && string.Equals(conductor.Trim(), configs[i].Trim(), StringComparison.OrdinalIgnoreCase)))
                    return code;
            }
            return null;
        }
        public BusbarPluginProduct ReductionProduct { get { return _reductionProduct; } }
        public BusbarMainProductGroup ActiveGroup   { get { return _activeGroup; } }
        public void SetStatus(string message)
        {
            if (statusText != null) statusText.Text = message ?? "";
        }

        /// <summary>
        /// Lists the distinct material ids found in the group's rows. Each is named from a status-1
        /// material type and sorted by name ignoring case. The last combination's material is
        /// preselected by name when present, otherwise the first item.
        /// </summary>
        private void PopulateMaterials()
        {
            _suppressCascade = true;
            try
            {
                materialCombo.Items.Clear();
                var materialTypes = PluginDataStore.ProductMaterialTypes ?? new List<BusbarPluginProductMaterialType>();
                var matIds = _rowsForActiveGroup
                    .Where(r => r.MaterialId.HasValue)
                    .Select(r => r.MaterialId.Value)
                    .Distinct();
                var items = matIds
                    .Select(id => new MaterialItem
                    {
                        Id   = id,
                        Name = materialTypes.FirstOrDefault(m => m != null && m.Status == 1 && m.Id == id)?.Name ?? ("#" + id)
                    })
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var i in items) materialCombo.Items.Add(i);

                var lastMat = CombinationSession.LastSelected?.Material;
                int selIdx = 0;
                if (!string.IsNullOrEmpty(lastMat))
                {
                    for (int i = 0; i < materialCombo.Items.Count; i++)
                        if (string.Equals((materialCombo.Items[i] as MaterialItem)?.Name, lastMat, StringComparison.OrdinalIgnoreCase)) { selIdx = i; break; }
                }
                // With no rows carrying a material id, the combo stays empty and every later stage
                // ends up empty too.
                if (materialCombo.Items.Count > 0) materialCombo.SelectedIndex = selIdx;
            }
            finally { _suppressCascade = false; }
            // Called after the finally block so the flag is already false when the next stage
            // runs.
            PopulateInputAmperages();
        }

        /// <summary>
        /// Input amperages for the chosen material, sorted ascending.
        /// </summary>
        private void PopulateInputAmperages()
        {
            _suppressCascade = true;
            try
            {
                inputAmpereCombo.Items.Clear();
                var matId = (materialCombo.SelectedItem as MaterialItem)?.Id;
                if (matId.HasValue)
                {
                    var amps = _rowsForActiveGroup
                        .Where(r => r.MaterialId == matId)
                        .Select(r => r.InputAmperRate)
                        .Distinct()
                        .OrderBy(a => a)
                        .ToList();
                    foreach (var a in amps) inputAmpereCombo.Items.Add(a.ToString(CultureInfo.InvariantCulture));
                }
                // Selects the last item, which is the highest rate: from 400, 630 and 800, it
                // picks 800.
                if (inputAmpereCombo.Items.Count > 0) inputAmpereCombo.SelectedIndex = inputAmpereCombo.Items.Count - 1;
            }
            finally { _suppressCascade = false; }
            PopulateInputCodes();
        }

        /// <summary>
        /// Input busbar codes for the chosen material and input rate, sorted ascending; the
        /// smallest is preselected.
        /// </summary>
        private void PopulateInputCodes()
        {
            _suppressCascade = true;
            try
            {
                inputCodeCombo.Items.Clear();
                var matId = (materialCombo.SelectedItem as MaterialItem)?.Id;
                var inputRate = ParseInt(inputAmpereCombo.SelectedItem as string);
                // ParseInt gives 0 when nothing is selected, so an empty earlier stage leaves this
                // combo empty as well.
                if (matId.HasValue && inputRate > 0)
                {
                    var codes = _rowsForActiveGroup
                        .Where(r => r.MaterialId == matId && r.InputAmperRate == inputRate)
                        .Select(r => r.InputAmperCode)
                        .Distinct()
                        .OrderBy(c => c)
                        .ToList();
                    foreach (var c in codes) inputCodeCombo.Items.Add(c.ToString(CultureInfo.InvariantCulture));
                }
                if (inputCodeCombo.Items.Count > 0) inputCodeCombo.SelectedIndex = 0;
            }
            finally { _suppressCascade = false; }
            PopulateOutputAmperages();
        }

        /// <summary>
        /// Output amperages for material, input rate and input code, sorted descending; selecting
        /// index 0 picks the highest.
        /// </summary>
        private void PopulateOutputAmperages()
        {
            _suppressCascade = true;
            try
            {
                outputAmpereCombo.Items.Clear();
                var matId = (materialCombo.SelectedItem as MaterialItem)?.Id;
                var inputRate = ParseInt(inputAmpereCombo.SelectedItem as string);
                var inputCode = ParseInt(inputCodeCombo.SelectedItem  as string);
                // If any earlier stage is empty, this combo is cleared and left empty, and the
                // chain still goes on to clear the output codes.
                if (matId.HasValue && inputRate > 0 && inputCode > 0)
                {
                    var outs = _rowsForActiveGroup
                        .Where(r => r.MaterialId == matId
                                    && r.InputAmperRate == inputRate
                                    && r.InputAmperCode == inputCode)
                        .Select(r => r.OutputAmperRate)
                        .Distinct()
                        .OrderByDescending(a => a)
                        .ToList();
                    foreach (var a in outs) outputAmpereCombo.Items.Add(a.ToString(CultureInfo.InvariantCulture));
                }
                if (outputAmpereCombo.Items.Count > 0) outputAmpereCombo.SelectedIndex = 0;
            }
            finally { _suppressCascade = false; }
            PopulateOutputCodes();
        }

        /// <summary>
        /// The last stage, so it calls no further Populate method.
        /// </summary>
        private void PopulateOutputCodes()
        {
            _suppressCascade = true;
            try
            {
                outputCodeCombo.Items.Clear();
                var matId  = (materialCombo.SelectedItem as MaterialItem)?.Id;
                var inputRate = ParseInt(inputAmpereCombo.SelectedItem  as string);
                var inputCode = ParseInt(inputCodeCombo.SelectedItem    as string);
                var outRate   = ParseInt(outputAmpereCombo.SelectedItem as string);
                if (matId.HasValue && inputRate > 0 && inputCode > 0 && outRate > 0)
                {
                    var codes = _rowsForActiveGroup
                        .Where(r => r.MaterialId == matId
                                    && r.InputAmperRate == inputRate
                                    && r.InputAmperCode == inputCode
                                    && r.OutputAmperRate == outRate)
                        .Select(r => r.OutputAmperCode)
                        .Distinct()
                        .OrderBy(c => c)
                        .ToList();
                    foreach (var c in codes) outputCodeCombo.Items.Add(c.ToString(CultureInfo.InvariantCulture));
                }
                if (outputCodeCombo.Items.Count > 0) outputCodeCombo.SelectedIndex = 0;
            }
            finally { _suppressCascade = false; }
        }

        /// <summary>
        /// A user change refills only the stages after the changed combo. Their selections are
        /// reset to each stage's default, not kept.
        /// </summary>
        private void MaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCascade) return;
            PopulateInputAmperages();
        }
        private void InputAmpereCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCascade) return;
            PopulateInputCodes();
        }
        private void InputCodeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCascade) return;
            PopulateOutputAmperages();
        }
        private void OutputAmpereCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCascade) return;
            PopulateOutputCodes();
        }

        /// <summary>
        /// The pending fields are set before Raise so the handler sees this form's values. An
        /// exception from Raise is swallowed, and the form closes either way.
        /// </summary>
        private void PlaceFreeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateBeforeDispatch()) return;
            InsertReducerEventHandler.PendingOp   = InsertReducerEventHandler.Op.PlaceFreely;
            InsertReducerEventHandler.PendingInput = SnapshotInput();
            InsertReducerEventHandler.PendingProduct = _reductionProduct;
            InsertReducerEventHandler.PendingGroup   = _activeGroup;
            try { InsertReducerEventHandler.Event?.Raise(); } catch { }
            Close();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Used by the constructor's early returns; the reason is shown in the status line.
        /// </summary>
        private void DisableActions(string reason)
        {
            if (PlaceFreeBtn != null) PlaceFreeBtn.IsEnabled = false;
            SetStatus(reason);
        }

        private bool ValidateBeforeDispatch()
        {
            // Returns false with no message, because the constructor has already shown the reason.
            if (_activeGroup == null || _reductionProduct == null) return false;
            var input = SnapshotInput();
            // The checks follow the combo order, and only the first missing value is reported.
            if (!input.MaterialId.HasValue)            { SetStatus("Select a material.");                       return false; }
            if (input.InputAmpere  <= 0)               { SetStatus("Select an input amperage.");                return false; }
            if (string.IsNullOrWhiteSpace(input.InputCode))  { SetStatus("Select an input busbar code.");       return false; }
            if (input.OutputAmpere <= 0)               { SetStatus("Select an output amperage.");               return false; }
            if (string.IsNullOrWhiteSpace(input.OutputCode)) { SetStatus("Select an output busbar code.");      return false; }
            SetStatus("Switch to the Revit viewport and click to place the reducer.");
            return true;
        }

        /// <summary>
        /// Tries the active group context first, then the last selected combination's group name,
        /// then the newest history entry. The name is matched ignoring case against the main
        /// product groups.
        /// </summary>
        private static BusbarMainProductGroup ResolveActiveOrLastUsedGroup()
        {
            var active = ActiveProductGroupContext.ActiveGroup;
            if (active != null) return active;

            string lastGroupName = CombinationSession.LastSelected?.ProductGroupName;
            if (string.IsNullOrEmpty(lastGroupName))
                lastGroupName = CombinationSession.History?.LastOrDefault()?.ProductGroupName;
            if (string.IsNullOrEmpty(lastGroupName)) return null;

            var matched = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                .FirstOrDefault(g => g != null && string.Equals(g.ProductGroupName, lastGroupName, StringComparison.OrdinalIgnoreCase));
            // A group found this way becomes the plugin-wide active group.
            if (matched != null) ActiveProductGroupContext.SetActiveGroup(matched);
            return matched;
        }

        /// <summary>
        /// Among status-1 products in the group whose trimmed description is "Reduction", ignoring
        /// case, the lowest Id wins when several match.
        /// </summary>
        private static BusbarPluginProduct FindReductionProductFor(BusbarMainProductGroup group)
        {
            if (group == null) return null;
            // Match by ProductsGroupId and Description="Reduction".
            return (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .Where(p => p != null && p.Status == 1
                            && p.ProductsGroupId == group.Id
                            && !string.IsNullOrWhiteSpace(p.ProductDescription)
                            && string.Equals(p.ProductDescription.Trim(), "Reduction", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns 0 for null, blank or non-integer text. Callers treat 0 as "nothing selected"
        /// because they compare with &gt; 0.
        /// </summary>
        private static int ParseInt(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
        }

        /// <summary>
        /// ToString supplies the combo display text. PopulateMaterials also compares Name with the
        /// last combination's material to restore the selection.
        /// </summary>
        private sealed class MaterialItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name ?? ""; }
        }
    }
}
