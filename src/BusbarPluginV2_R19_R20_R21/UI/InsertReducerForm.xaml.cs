/*
 * A WPF window for choosing a reducer from the reduction-table rows of one main product group. The
 * user narrows the choice through five chained combo boxes: material, input amperage, input code,
 * output amperage and output code. The constructor resolves the group and its reduction product,
 * keeps the active table rows for that group, and takes IP and conductor values from the last
 * combination when it belongs to the same group. It then fills the materials, which cascades down
 * the chain. Each Populate method refills its combo with `_suppressCascade` set and then calls the
 * next one. The place button validates the selections, stores them in the static pending fields of
 * `InsertReducerEventHandler`, raises its event and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class InsertReducerForm : Window
    {
        /// <summary>
        /// Values read from the combos at one moment. Amperages are 0 when nothing is selected or
        /// the text does not parse (see `ParseInt`), and codes are "" when nothing is selected.
        /// </summary>
        public class ReducerInput
        {
            public int? MaterialId { get; set; }
            public string MaterialName { get; set; }
            public int InputAmpere { get; set; }
            public int OutputAmpere { get; set; }
            public string InputCode { get; set; }
            public string OutputCode { get; set; }
            public int? ProtectionDegree { get; set; }
            public int? ConductorCode { get; set; }
        }

        private readonly BusbarMainProductGroup _activeGroup;
        /// <summary>
        /// Stays null unless the last combination is for the same group and yields a positive IP
        /// number.
        /// </summary>
        private readonly int? _protectionDegree;
        private readonly int? _conductorCode;
        private readonly BusbarPluginProduct _reductionProduct;
        /// <summary>
        /// Only assigned after the group and reduction product checks pass, so it stays null
        /// whenever actions are disabled; `PopulateMaterials` is never reached in that case.
        /// </summary>
        private List<BusbarPluginReductionTable> _rowsForActiveGroup;
        /// <summary>
        /// While true, the `SelectionChanged` handlers return early. Clearing items or setting
        /// `SelectedIndex` inside a Populate method therefore does not start a second cascade, and
        /// each method calls the next step itself exactly once.
        /// </summary>
        private bool _suppressCascade = false;

        public InsertReducerForm()
        {
            InitializeComponent();

            // Besides returning a group, this may set `ActiveProductGroupContext`'s active group
            // when it falls back to history.
            _activeGroup = ResolveActiveOrLastUsedGroup();
            productGroupText.Text = "Product Group: " + (_activeGroup?.ProductGroupName ?? "—");

            // Looked up before the null check because the readonly field must be assigned here;
            // `FindReductionProductFor` returns null for a null group.
            var red = FindReductionProductFor(_activeGroup);
            _reductionProduct = red;
            if (_activeGroup == null)
            {
                DisableActions("No active product group. Pick a main product group from the ribbon (E-LINE KX, KD, CCR …) and try again.");
                return;
            }
            if (red == null)
            {
                DisableActions("No reducer product is registered for \"" + _activeGroup.ProductGroupName + "\". Nothing to insert.");
                return;
            }

            // A null data store is treated as an empty list, which ends in the "no rows" message
            // below.
            var allActiveRows = PluginDataStore.ReductionTable ?? new List<BusbarPluginReductionTable>();
            _rowsForActiveGroup = allActiveRows
                .Where(r => r != null && r.Status == 1 && r.MainProductGroupId.HasValue && r.MainProductGroupId.Value == _activeGroup.Id)
                .ToList();

            if (_rowsForActiveGroup.Count == 0)
            {
                DisableActions("Reduction table has no rows registered for \"" + _activeGroup.ProductGroupName + "\". Nothing to insert.");
                return;
            }

            // The last combination is only reused when its group name matches the active group,
            // ignoring case.
            var last = CombinationSession.LastSelected;
            if (last != null
                && string.Equals(last.ProductGroupName, _activeGroup.ProductGroupName, StringComparison.OrdinalIgnoreCase))
            {
                // Keeps only the digits, so "IP55" becomes "55" and then 55. An empty or
                // digit-free value gives "", which fails `TryParse` and leaves the field null; 0
                // is rejected too.
                string ipDigits = new string((last.ProtectionDegree ?? "").Where(char.IsDigit).ToArray());
                int ip;
                if (int.TryParse(ipDigits, out ip) && ip > 0) _protectionDegree = ip;
                // Resolved independently of the IP, so either value can be set without the other.
                _conductorCode = ResolveConductorCode(last.Conductor, _activeGroup);
            }
            // The "taken from the active combination" text appears only when both values resolved;
            // otherwise the defaults message is appended.
            hintText.Text += (_protectionDegree.HasValue && _conductorCode.HasValue)
                ? " IP" + _protectionDegree.Value + " and conductor configuration are taken from the active combination."
                : " Missing IP/conductor settings retain the family's defaults.";

            PopulateMaterials();
        }

        /// <summary>
        /// Reads the combos at call time. `ValidateBeforeDispatch` and `PlaceFreeBtn_Click` each
        /// take their own snapshot.
        /// </summary>
        public ReducerInput SnapshotInput()
        {
            var maInput = materialCombo.SelectedItem as MaterialItem;
            return new ReducerInput
            {
                ProtectionDegree  = _protectionDegree,
                ConductorCode     = _conductorCode,
                MaterialId        = maInput?.Id,
                MaterialName      = maInput?.Name ?? "",
                InputAmpere       = ParseInt(inputAmpereCombo.SelectedItem  as string),
                OutputAmpere      = ParseInt(outputAmpereCombo.SelectedItem as string),
                InputCode         = inputCodeCombo.SelectedItem  as string ?? "",
                OutputCode        = outputCodeCombo.SelectedItem as string ?? "",
            };
        }

        /// <summary>
        /// `Configurations` and `ConductorCodes` are parallel comma lists paired by index. The
        /// conductor text may equal either the code or the configuration name at the same index,
        /// and the first entry whose code parses as a positive integer returns that code. Example:
        /// configurations "A,B", codes "5,4", conductor "b" gives i=1, which matches "B" and
        /// returns 4. Entries whose code is not a positive integer are skipped even if their name
        /// matches.
        /// </summary>
        private static int? ResolveConductorCode(string conductor, BusbarMainProductGroup group)
        {
            if (string.IsNullOrWhiteSpace(conductor) || group == null) return null;
            var cfgs  = (group.Configurations ?? "").Split(',');
            var codes = (group.ConductorCodes  ?? "").Split(',');
            for (int i = 0; i < codes.Length; i++)
            {
                int c;
                if (int.TryParse(codes[i].Trim(), out c) && c > 0)
                {
                    if (string.Equals(conductor.Trim(), codes[i].Trim(), StringComparison.OrdinalIgnoreCase)
                        || (i < cfgs.Length && string.Equals(conductor.Trim(), cfgs[i].Trim(), StringComparison.OrdinalIgnoreCase)))
                        return c;
                }
            }
            return null;
        }

        public BusbarPluginProduct ReductionProduct { get { return _reductionProduct; } }
        public BusbarMainProductGroup ActiveGroup { get { return _activeGroup; } }

        public void SetStatus(string message)
        {
            if (statusText != null) statusText.Text = message ?? "";
        }

        /// <summary>
        /// Builds one item per distinct material id in the group's rows. It is named from an active
        /// (`Status` 1) `ProductMaterialTypes` entry, or "#" plus the id when none exists, and
        /// items are sorted by name, ignoring case.
        /// </summary>
        private void PopulateMaterials()
        {
            _suppressCascade = true;
            try
            {
                materialCombo.Items.Clear();
                var materialTypes = PluginDataStore.ProductMaterialTypes ?? new List<BusbarPluginProductMaterialType>();
                foreach (var m in _rowsForActiveGroup
                    .Where(r => r.MaterialId.HasValue)
                    .Select(r => r.MaterialId.Value)
                    .Distinct()
                    .Select(id => new MaterialItem
                    {
                        Id   = id,
                        Name = materialTypes.FirstOrDefault(x => x != null && x.Status == 1 && x.Id == id)?.Name ?? ("#" + id)
                    })
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList())
                {
                    materialCombo.Items.Add(m);
                }

                // Preselects the material whose name matches the last combination's material,
                // ignoring case; otherwise index 0 is chosen.
                string wanted = CombinationSession.LastSelected?.Material;
                int pick = 0;
                if (!string.IsNullOrEmpty(wanted))
                {
                    for (int i = 0; i < materialCombo.Items.Count; i++)
                    {
                        var mi = materialCombo.Items[i] as MaterialItem;
                        if (mi != null && string.Equals(mi.Name, wanted, StringComparison.OrdinalIgnoreCase)) { pick = i; break; }
                    }
                }
                if (materialCombo.Items.Count > 0) materialCombo.SelectedIndex = pick;
            }
            finally { _suppressCascade = false; }

            // Runs after the flag is cleared so the next step sees the new material selection.
            PopulateInputAmperages();
        }

        /// <summary>
        /// Amperages are listed ascending and the last one, the largest, is selected. For rows with
        /// 400, 630 and 630, the items are "400" and "630", and "630" is selected.
        /// </summary>
        private void PopulateInputAmperages()
        {
            _suppressCascade = true;
            try
            {
                inputAmpereCombo.Items.Clear();
                int? matId = (materialCombo.SelectedItem as MaterialItem)?.Id;
                if (matId.HasValue)
                {
                    // Comparing the nullable `MaterialId` with a value is false for rows without a
                    // material, so those rows never contribute.
                    foreach (var a in _rowsForActiveGroup
                        .Where(r => r.MaterialId == matId.Value)
                        .Select(r => r.InputAmperRate)
                        .Distinct()
                        .OrderBy(a => a))
                    {
                        inputAmpereCombo.Items.Add(a.ToString(CultureInfo.InvariantCulture));
                    }
                }
                if (inputAmpereCombo.Items.Count > 0)
                    inputAmpereCombo.SelectedIndex = inputAmpereCombo.Items.Count - 1;
            }
            finally { _suppressCascade = false; }

            PopulateInputCodes();
        }

        /// <summary>
        /// When no amperage is selected, `ParseInt` gives 0, the condition fails and the list stays
        /// empty, which also empties every later combo.
        /// </summary>
        private void PopulateInputCodes()
        {
            _suppressCascade = true;
            try
            {
                inputCodeCombo.Items.Clear();
                int? matId = (materialCombo.SelectedItem as MaterialItem)?.Id;
                int inputRate = ParseInt(inputAmpereCombo.SelectedItem as string);
                if (matId.HasValue && inputRate > 0)
                {
                    foreach (var c in _rowsForActiveGroup
                        .Where(r => r.MaterialId == matId.Value && r.InputAmperRate == inputRate)
                        .Select(r => r.InputAmperCode)
                        .Distinct()
                        .OrderBy(c => c))
                    {
                        // Codes are stored as invariant-culture strings and parsed back with
                        // `ParseInt` by the later steps and `SnapshotInput`.
                        inputCodeCombo.Items.Add(c.ToString(CultureInfo.InvariantCulture));
                    }
                }
                if (inputCodeCombo.Items.Count > 0) inputCodeCombo.SelectedIndex = 0;
            }
            finally { _suppressCascade = false; }

            PopulateOutputAmperages();
        }

        /// <summary>
        /// Unlike the input amperages, this list is sorted descending and index 0 is selected, so
        /// the largest output amperage is still the default.
        /// </summary>
        private void PopulateOutputAmperages()
        {
            _suppressCascade = true;
            try
            {
                outputAmpereCombo.Items.Clear();
                int? matId      = (materialCombo.SelectedItem as MaterialItem)?.Id;
                int inputRate   = ParseInt(inputAmpereCombo.SelectedItem as string);
                int inputCode   = ParseInt(inputCodeCombo.SelectedItem   as string);
                if (matId.HasValue && inputRate > 0 && inputCode > 0)
                {
                    foreach (var a in _rowsForActiveGroup
                        .Where(r => r.MaterialId == matId.Value && r.InputAmperRate == inputRate && r.InputAmperCode == inputCode)
                        .Select(r => r.OutputAmperRate)
                        .Distinct()
                        .OrderByDescending(a => a))
                    {
                        outputAmpereCombo.Items.Add(a.ToString(CultureInfo.InvariantCulture));
                    }
                }
                if (outputAmpereCombo.Items.Count > 0) outputAmpereCombo.SelectedIndex = 0;
            }
            finally { _suppressCascade = false; }

            PopulateOutputCodes();
        }

        /// <summary>
        /// End of the chain; it calls no further Populate method.
        /// </summary>
        private void PopulateOutputCodes()
        {
            _suppressCascade = true;
            try
            {
                outputCodeCombo.Items.Clear();
                int? matId      = (materialCombo.SelectedItem as MaterialItem)?.Id;
                int inputRate   = ParseInt(inputAmpereCombo.SelectedItem  as string);
                int inputCode   = ParseInt(inputCodeCombo.SelectedItem    as string);
                int outputRate  = ParseInt(outputAmpereCombo.SelectedItem as string);
                if (matId.HasValue && inputRate > 0 && inputCode > 0 && outputRate > 0)
                {
                    foreach (var c in _rowsForActiveGroup
                        .Where(r => r.MaterialId == matId.Value
                                 && r.InputAmperRate == inputRate
                                 && r.InputAmperCode == inputCode
                                 && r.OutputAmperRate == outputRate)
                        .Select(r => r.OutputAmperCode)
                        .Distinct()
                        .OrderBy(c => c))
                    {
                        outputCodeCombo.Items.Add(c.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // With one or more matching codes, the smallest becomes the default.
                if (outputCodeCombo.Items.Count > 0) outputCodeCombo.SelectedIndex = 0;
            }
            finally { _suppressCascade = false; }
        }

        /// <summary>
        /// A user change repopulates only the combos after this one; earlier selections are kept.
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
        /// The static pending fields are all set before `Raise` is called. If `Event` is null or
        /// `Raise` throws, nothing is raised, the exception is discarded, and the window still
        /// closes.
        /// </summary>
        private void PlaceFreeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateBeforeDispatch()) return;
            InsertReducerEventHandler.PendingOp        = InsertReducerEventHandler.Op.PlaceFreely;
            InsertReducerEventHandler.PendingInput     = SnapshotInput();
            InsertReducerEventHandler.PendingProduct   = _reductionProduct;
            InsertReducerEventHandler.PendingGroup     = _activeGroup;
            try { InsertReducerEventHandler.Event?.Raise(); } catch { }
            this.Close();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) { this.Close(); }

        /// <summary>
        /// Only the place button is disabled; closing the window stays possible.
        /// </summary>
        private void DisableActions(string reason)
        {
            if (PlaceFreeBtn != null) PlaceFreeBtn.IsEnabled = false;
            SetStatus(reason);
        }

        /// <summary>
        /// Checks run in cascade order and the first missing value sets its status message.
        /// Amperages must be positive and codes non-blank. On success the status tells the user to
        /// click in the viewport.
        /// </summary>
        private bool ValidateBeforeDispatch()
        {
            if (_activeGroup == null || _reductionProduct == null) return false;
            var input = SnapshotInput();
            if (!input.MaterialId.HasValue) { SetStatus("Select a material."); return false; }
            if (input.InputAmpere <= 0) { SetStatus("Select an input amperage."); return false; }
            if (string.IsNullOrWhiteSpace(input.InputCode)) { SetStatus("Select an input busbar code."); return false; }
            if (input.OutputAmpere <= 0) { SetStatus("Select an output amperage."); return false; }
            if (string.IsNullOrWhiteSpace(input.OutputCode)) { SetStatus("Select an output busbar code."); return false; }
            SetStatus("Switch to the Revit viewport and click to place the reducer.");
            return true;
        }

        /// <summary>
        /// Returns the context's active group if one is set. Otherwise it uses the group name of
        /// the last selected combination, or failing that of the last history entry, and looks it
        /// up in `MainProductGroups`, ignoring case. A match is also made the active group in the
        /// context.
        /// </summary>
        private static BusbarMainProductGroup ResolveActiveOrLastUsedGroup()
        {
            var active = ActiveProductGroupContext.ActiveGroup;
            if (active != null) return active;

            string lastGroupName = CombinationSession.LastSelected?.ProductGroupName;
            if (string.IsNullOrEmpty(lastGroupName))
                lastGroupName = CombinationSession.History?.LastOrDefault()?.ProductGroupName;
            if (string.IsNullOrEmpty(lastGroupName)) return null;

            var match = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                .FirstOrDefault(g => g != null && string.Equals(g.ProductGroupName, lastGroupName, StringComparison.OrdinalIgnoreCase));
            if (match != null) ActiveProductGroupContext.SetActiveGroup(match);
            return match;
        }

        /// <summary>
        /// Matches products with `Status` 1 in this group whose trimmed description is "Reduction",
        /// ignoring case. If several match, the one with the lowest `Id` is returned.
        /// </summary>
        private static BusbarPluginProduct FindReductionProductFor(BusbarMainProductGroup group)
        {
            if (group == null) return null;
            return (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .Where(p => p != null
                         && p.Status == 1
                         && p.ProductsGroupId == group.Id
                         && !string.IsNullOrWhiteSpace(p.ProductDescription)
                         && string.Equals(p.ProductDescription.Trim(), "Reduction", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns 0 for null, blank or non-numeric text, so every caller treats 0 as "no
        /// selection". Invariant culture keeps parsing consistent with the strings written by the
        /// Populate methods.
        /// </summary>
        private static int ParseInt(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private sealed class MaterialItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// The combo shows this text for each material item.
            /// </summary>
            public override string ToString() { return Name ?? ""; }
        }
    }
}
