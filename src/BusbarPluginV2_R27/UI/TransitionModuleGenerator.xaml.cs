/*
 * Drives a window in which the user picks both halves of a busbar transition module from catalog
 * data held in PluginDataStore. The window has two control groups, high and low. Whichever one is
 * currently the "source" is filled from the active conversion rows, and the other ("target") is
 * narrowed from the rows that match the source selection. Each Populate method fills one combo and
 * then calls the next step itself. _suppressCascade keeps those fills from re-entering the shared
 * SelectionChanged handler. Swapping re-points Source and Target, stashes the current picks in
 * _preferred, and reruns the cascade. Insert copies the selections into a TransitionInput,
 * validates it and hands it to the external command handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using WPFControl = System.Windows.Controls.ComboBox;

namespace BusbarPluginV2_R27.UI
{
    public partial class TransitionModuleGenerator : Window
    {
        /// <summary>
        /// While true, SideCombo_SelectionChanged ignores events. The Items.Clear and SelectedIndex
        /// changes made inside Fill therefore do not start a second cascade, and the Populate
        /// methods drive the next step explicitly instead.
        /// </summary>
        private bool _suppressCascade;

        // Active conversion rows from the catalog.
        private List<BusbarPluginTransitionModuleConvertCode> _rows;

        // After a swap, the displayed INPUT is re-anchored on the output group and conductor.
        private bool _sidesSwapped;

        // Selections to restore on the next Fill of each combo.
        private readonly Dictionary<WPFControl, string> _preferred = new Dictionary<WPFControl, string>();

        /// <summary>
        /// One triple-cascade selector set, pointed at whichever control group is
        /// currently the data-driven INPUT.
        /// </summary>
        private sealed class Side
        {
            /// <summary>
            /// These four combos are the ones SwapSidesBtn_Click stashes into _preferred before a
            /// swap.
            /// </summary>
            public WPFControl              Group;
            public WPFControl              Amperage;
            public WPFControl              Conductor;
            public WPFControl              Code;
            /// <summary>
            /// Only the source side's combo is visible and filled. The target side shows
            /// MaterialText instead.
            /// </summary>
            public WPFControl              MaterialCombo;
            public TextBox                 MaterialText;
            /// <summary>
            /// Read the matching half of a conversion row (input or output group id, input or
            /// output code). This lets the same cascade code run whichever side is the source.
            /// </summary>
            public Func<BusbarPluginTransitionModuleConvertCode, int>    RowGroupId;
            public Func<BusbarPluginTransitionModuleConvertCode, string> RowCode;
        }

        private Side _high;   // the high-side control group
        private Side _low;    // the low-side control group

        /// <summary>
        /// Snapshot passed to the command handler through its PendingInput property. Input* fields
        /// are always read from the high-side controls and Output* from the low-side ones, whatever
        /// the swap state. LowToHigh records the swap.
        /// </summary>
        public class TransitionInput
        {
            public int InputGroupId { get; set; }
            public string InputGroupName { get; set; }
            public int OutputGroupId { get; set; }
            public string OutputGroupName { get; set; }
            public int MaterialId { get; set; }
            public string MaterialName { get; set; }
            public int InputAmpere { get; set; }
            public string InputCode { get; set; }
            public int OutputAmpere { get; set; }
            public string OutputCode { get; set; }
            public string InputConductor { get; set; }
            public string OutputConductor { get; set; }
            public int InputBarCount { get; set; }
            public int OutputBarCount { get; set; }
            public bool LowToHigh { get; set; }
        }

        /// <summary>
        /// ToString returns Name. That string is what the combo displays and what SelectPreferred
        /// compares against the stashed selection.
        /// </summary>
        private sealed class IdItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public override string ToString() => Name ?? "";
        }

        /// <summary>
        /// Builds the window. If no active row exists it disables Insert and returns before
        /// BuildSides, so _high stays null, and both the selection handler and the swap button
        /// check for that.
        /// </summary>
        public TransitionModuleGenerator()
        {
            InitializeComponent();
            // Only non-null rows with Status equal to 1 are kept. A null catalog list is treated
            // as empty.
            _rows = (PluginDataStore.TransitionModuleConvertCodes ??
                     new List<BusbarPluginTransitionModuleConvertCode>())
                    .Where(r => r != null && r.Status == 1).ToList();
            if (_rows.Count == 0)
            {
                DisableActions(
                    "No transition-module conversion rows registered in the catalog. Nothing to insert.");
                return;
            }
            // Sides must exist before the first Populate call, because Source and Target
            // dereference them.
            BuildSides();
            PopulateSourceGroups();
        }

        /// <summary>
        /// Bind the two control groups to the input and output halves of a
        /// conversion row. Called once from the constructor.
        /// </summary>
        private void BuildSides()
        {
            // The high side reads the input half of each conversion row.
            _high = new Side
            {
                Group = inputProductGroupCombo, Amperage = inputAmpereCombo,
                Conductor = inputConductorCombo, Code = inputCodeCombo,
                MaterialCombo = inputMaterialCombo, MaterialText = highMaterialText,
                RowGroupId = r => r.InputProductGroupId,
                RowCode    = r => r.InputProductCode,
            };
            // The low side reads the output half of each conversion row.
            _low = new Side
            {
                Group = outputProductGroupCombo, Amperage = outputAmpereCombo,
                Conductor = outputConductorCombo, Code = outputCodeCombo,
                MaterialCombo = lowMaterialCombo, MaterialText = outputMaterialText,
                RowGroupId = r => r.OutputProductGroupId,
                RowCode    = r => r.OutputBusbarCode,
            };
        }

        // The side that currently holds the data-driven INPUT.
        private Side Source => _sidesSwapped ? _low : _high;

        // The side the output is derived on.
        private Side Target => _sidesSwapped ? _high : _low;

        /// <summary>
        /// Select the remembered item for this combo if it is still listed,
        /// otherwise the first item.
        /// </summary>
        private void SelectPreferred(WPFControl combo)
        {
            // An empty combo gets no selection and keeps any stashed preference, which stays until
            // a later fill or the post-swap Clear.
            if (combo.Items.Count == 0) return;
            int target = 0;
            // The stashed value is compared by display text, ignoring case, and then removed, so
            // it applies to one fill only. If it is no longer listed, index 0 is chosen.
            if (_preferred.TryGetValue(combo, out var want))
            {
                for (int i = 0; i < combo.Items.Count; i++)
                    if (string.Equals(combo.Items[i]?.ToString(), want,
                        StringComparison.OrdinalIgnoreCase)) { target = i; break; }
                _preferred.Remove(combo);
            }
            combo.SelectedIndex = target;
        }

        /// <summary>
        /// Replaces a combo's items and selects the preferred or first entry. The flag is reset in
        /// finally so an exception cannot leave the cascade permanently muted.
        /// </summary>
        private void Fill(WPFControl combo, IEnumerable<object> items)
        {
            _suppressCascade = true;
            try
            {
                combo.Items.Clear();
                foreach (var i in items) combo.Items.Add(i);
                SelectPreferred(combo);
            }
            finally { _suppressCascade = false; }
        }

        /// <summary>
        /// Null becomes an empty string, so callers can test Length without a null check.
        /// </summary>
        private static string Trimmed(string s) => s?.Trim() ?? "";

        /// <summary>
        /// Lazily maps group ids to items in first-seen order. Duplicate ids are skipped, and ids
        /// with no matching product group are dropped.
        /// </summary>
        private IEnumerable<object> GroupItems(IEnumerable<int> ids)
        {
            var groups = PluginDataStore.MainProductGroups ??
                         new List<BusbarMainProductGroup>();
            foreach (var id in ids.Distinct())
            {
                var g = groups.FirstOrDefault(x => x != null && x.Id == id);
                if (g != null) yield return new IdItem { Id = g.Id, Name = g.ProductGroupName };
            }
        }

        /// <summary>
        /// Distinct amperages for a (group, material) class, restricted to
        /// specifications whose code is one this transition links.
        /// </summary>
        private static IEnumerable<int> SpecAmperages(string groupName,
            string materialName, ICollection<string> codes)
        {
            // A specification counts only if its group and material names match ignoring case, its
            // trimmed code is in codes, and Amper parses as an invariant integer. For example,
            // specs with Amper "630", "800", "630" yield 630 and 800.
            return (PluginDataStore.Specifications ?? new List<BusbarSpecification>())
                   .Where(s => s != null &&
                               string.Equals(s.ProductGroupName, groupName,
                                   StringComparison.OrdinalIgnoreCase) &&
                               string.Equals(s.Material, materialName,
                                   StringComparison.OrdinalIgnoreCase) &&
                               !string.IsNullOrWhiteSpace(s.BusbarCode) &&
                               codes.Contains(s.BusbarCode.Trim(),
                                   StringComparer.OrdinalIgnoreCase) &&
                               int.TryParse(s.Amper, NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out _))
                   .Select(s => int.Parse(s.Amper, CultureInfo.InvariantCulture)).Distinct();
        }

        /// <summary>
        /// Codes of specifications whose group, material and parsed amperage match and whose code
        /// is in codes. They are trimmed, de-duplicated ignoring case and sorted ignoring case.
        /// </summary>
        private static IEnumerable<string> SpecCodes(string groupName, string materialName,
            ICollection<string> codes, int amper)
        {
            return (PluginDataStore.Specifications ?? new List<BusbarSpecification>())
                   .Where(s => s != null &&
                               string.Equals(s.ProductGroupName, groupName,
                                   StringComparison.OrdinalIgnoreCase) &&
                               string.Equals(s.Material, materialName,
                                   StringComparison.OrdinalIgnoreCase) &&
                               int.TryParse(s.Amper, NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out var a) && a == amper &&
                               !string.IsNullOrWhiteSpace(s.BusbarCode) &&
                               codes.Contains(s.BusbarCode.Trim(),
                                   StringComparer.OrdinalIgnoreCase))
                   .Select(s => s.BusbarCode.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                   .OrderBy(c => c, StringComparer.OrdinalIgnoreCase);
        }

        // Rows that involve the current source class. When the source is the
        // output (a swap), a conversion row's output half supplies the rating.
        private IEnumerable<BusbarPluginTransitionModuleConvertCode> SourceRows(bool byCode)
        {
            // Group and material are compared by catalog id, and the code by trimmed text ignoring
            // case. With byCode false, every code of the selected group and material qualifies.
            var src = Source;
            var grp = src.Group.SelectedItem as IdItem;
            var mat = src.MaterialCombo.SelectedItem as IdItem;
            var code = src.Code.SelectedItem as string;
            // Missing group or material, or a missing code when byCode is set, yields no rows,
            // which empties every combo downstream.
            if (grp == null || mat == null || (byCode && string.IsNullOrWhiteSpace(code)))
                return Enumerable.Empty<BusbarPluginTransitionModuleConvertCode>();
            return _rows.Where(r => src.RowGroupId(r) == grp.Id &&
                                    r.MaterialTypeId == mat.Id &&
                                    (!byCode || string.Equals(Trimmed(src.RowCode(r)), code,
                                        StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// All non-empty codes the source side carries for the selected group and material. They
        /// limit which specifications feed the source amperage list.
        /// </summary>
        private List<string> SourceCodes()
        {
            var src = Source;
            return SourceRows(false).Select(r => Trimmed(src.RowCode(r)))
                .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Entry point of the whole cascade. It lists every group that appears on the source half
        /// of any active row, then continues to materials.
        /// </summary>
        private void PopulateSourceGroups()
        {
            Fill(Source.Group, GroupItems(_rows.Select(Source.RowGroupId)));
            PopulateSourceMaterials();
        }

        /// <summary>
        /// Material items come only from rows of the selected group, and only from active material
        /// types. After filling, it refreshes amperages (and through them codes and the target
        /// side), then conductors and the target material text.
        /// </summary>
        private void PopulateSourceMaterials()
        {
            var src = Source;
            var items = new List<object>();
            if (src.Group.SelectedItem is IdItem grp)
            {
                var mats = PluginDataStore.ProductMaterialTypes ??
                           new List<BusbarPluginProductMaterialType>();
                foreach (var id in _rows.Where(r => src.RowGroupId(r) == grp.Id)
                                        .Select(r => r.MaterialTypeId).Distinct())
                {
                    // Material types whose Status is not 1, or whose id has no record, are left
                    // out.
                    var mt = mats.FirstOrDefault(x => x != null && x.Status == 1 && x.Id == id);
                    if (mt != null) items.Add(new IdItem { Id = mt.Id, Name = mt.Name });
                }
            }
            Fill(src.MaterialCombo, items);
            PopulateSourceAmperages();
            PopulateSourceConductors();
            UpdateTargetMaterial();
        }

        /// <summary>
        /// Source amperages are listed ascending. Their items are invariant-culture strings, which
        /// PopulateSourceCodes parses back with ParseInt.
        /// </summary>
        private void PopulateSourceAmperages()
        {
            var src = Source;
            var items = new List<object>();
            if (src.Group.SelectedItem is IdItem grp &&
                src.MaterialCombo.SelectedItem is IdItem mat)
            {
                items.AddRange(SpecAmperages(grp.Name, mat.Name, SourceCodes())
                               .OrderBy(a => a).Select(a => a.ToString(CultureInfo.InvariantCulture)));
            }
            Fill(src.Amperage, items);
            PopulateSourceCodes();
        }

        private void PopulateSourceCodes()
        {
            var src = Source;
            var items = new List<object>();
            // An empty or unparsable amperage becomes 0, which leaves the code list empty.
            int amp = ParseInt(src.Amperage.SelectedItem as string);
            if (src.Group.SelectedItem is IdItem grp &&
                src.MaterialCombo.SelectedItem is IdItem mat && amp > 0)
            {
                items.AddRange(SpecCodes(grp.Name, mat.Name, SourceCodes(), amp));
            }
            Fill(src.Code, items);
            // The target group list depends on the selected source code, so the target side is
            // rebuilt after every source code fill.
            PopulateTargetGroups();
        }

        /// <summary>
        /// Source conductors: the conductor configurations listed on the selected
        /// product group.
        /// </summary>
        private void PopulateSourceConductors()
        {
            // Source conductors depend only on the selected group, not on material or amperage.
            // The material branch of the selection handler therefore does not refill them.
            var src = Source;
            var items = new List<object>();
            if (src.Group.SelectedItem is IdItem grp)
            {
                var group = (PluginDataStore.MainProductGroups ??
                             new List<BusbarMainProductGroup>())
                            .FirstOrDefault(g => g != null && g.Id == grp.Id);
                if (group != null && !string.IsNullOrWhiteSpace(group.Configurations))
                {
                    // Configurations is a comma-separated list. Blank entries are dropped and the
                    // rest trimmed.
                    items.AddRange(group.Configurations.Split(new[] { ',' })
                                        .Where(c => !string.IsNullOrWhiteSpace(c))
                                        .Select(c => (object)c.Trim()));
                }
            }
            Fill(src.Conductor, items);
            // Target conductors are derived from the source conductor, so they are rebuilt each
            // time the source conductor list changes.
            PopulateTargetConductors();
        }

        private void PopulateTargetGroups()
        {
            // Target groups are those on the target half of rows matching the source group,
            // material and code.
            Fill(Target.Group, GroupItems(SourceRows(true).Select(Target.RowGroupId)));
            PopulateTargetAmperages();
            PopulateTargetConductors();
        }

        // The codes the matching rows carry on the target side for the selected
        // target group.
        private List<string> TargetCodes()
        {
            // With no target group selected, the list is empty, and so are the target amperages
            // and codes.
            var tgt = Target;
            if (!(tgt.Group.SelectedItem is IdItem tg)) return new List<string>();
            return SourceRows(true).Where(r => tgt.RowGroupId(r) == tg.Id)
                .Select(r => Trimmed(tgt.RowCode(r))).Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The target side reuses the source material, because the target shows only a text mirror
        /// of it. Amperages are listed descending, so index 0 is the highest rating.
        /// </summary>
        private void PopulateTargetAmperages()
        {
            var tgt = Target;
            var items = new List<object>();
            if (tgt.Group.SelectedItem is IdItem grp &&
                Source.MaterialCombo.SelectedItem is IdItem mat)
            {
                items.AddRange(SpecAmperages(grp.Name, mat.Name, TargetCodes())
                               .OrderByDescending(a => a)
                               .Select(a => a.ToString(CultureInfo.InvariantCulture)));
            }
            Fill(tgt.Amperage, items);
            PopulateTargetCodes();
        }

        private void PopulateTargetCodes()
        {
            var tgt = Target;
            var items = new List<object>();
            // Same rule as on the source side: amperage 0 means no code list.
            int amp = ParseInt(tgt.Amperage.SelectedItem as string);
            if (tgt.Group.SelectedItem is IdItem grp &&
                Source.MaterialCombo.SelectedItem is IdItem mat && amp > 0)
            {
                items.AddRange(SpecCodes(grp.Name, mat.Name, TargetCodes(), amp));
            }
            Fill(tgt.Code, items);
        }

        /// <summary>
        /// Output conductors: the source conductor's code is mapped to the
        /// compatible target codes, which are resolved to configurations of the
        /// selected target group.
        /// </summary>
        private void PopulateTargetConductors()
        {
            var src = Source;
            var tgt = Target;
            var items = new List<object>();
            var grp = src.Group.SelectedItem as IdItem;
            if (grp != null && tgt.Group.SelectedItem is IdItem tg &&
                src.Conductor.SelectedItem is string cond)
            {
                // The selected source conductor's configuration is first turned into its integer
                // conductor code within the source group.
                int inCode = GetConductorCode(grp.Name, cond);
                int[] outCodes;
                // Which code table applies depends on swap direction. Without a swap, source code
                // 9 looks up target codes 5 and 9, and 8 looks up 7 and 8. After a swap, 7 and 8
                // both map to 8, and 5 and 9 both map to 9. Codes 3 and 4 map to themselves, and
                // any other code gives an empty list.
                if (!_sidesSwapped)
                    outCodes = inCode switch { 9 => new[] { 5, 9 }, 8 => new[] { 7, 8 },
                                               4 => new[] { 4 },   3 => new[] { 3 }, _ => new int[0] };
                else
                    outCodes = inCode switch { 7 => new[] { 8 },   8 => new[] { 8 },
                                               4 => new[] { 4 },   3 => new[] { 3 },
                                               5 => new[] { 9 },   9 => new[] { 9 }, _ => new int[0] };
                // Each target code is resolved to the target group's configuration string. Codes
                // the group lacks are skipped, and repeated strings are added once.
                foreach (int outCode in outCodes)
                {
                    var c = GetConductorConfiguration(tg.Name, outCode);
                    if (!string.IsNullOrEmpty(c) && !items.Contains(c)) items.Add(c);
                }
            }
            Fill(tgt.Conductor, items);
        }

        /// <summary>
        /// Keeps the target side's material text equal to the source material's name, or empty when
        /// none is selected.
        /// </summary>
        private void UpdateTargetMaterial()
        {
            // A transition has one material, so the target reading mirrors the source.
            Target.MaterialText.Text = (Source.MaterialCombo.SelectedItem as IdItem)?.Name ?? "";
        }

        /// <summary>
        /// Shared SelectionChanged handler for the cascading combos. The sender is matched against
        /// the current Source and Target, so the same physical combo routes differently after a
        /// swap. Target code and conductor changes have no branch because nothing depends on them.
        /// </summary>
        private void SideCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events raised while Fill is running, and any raised before the sides are
            // built.
            if (_suppressCascade || _high == null) return;
            var src = Source;
            var tgt = Target;

            // Each branch restarts the cascade at the step below the combo that changed. For
            // example, a new source amperage refills source codes, which in turn rebuilds the
            // whole target side.
            if (sender == src.Group)            PopulateSourceMaterials();
            else if (sender == src.MaterialCombo) { PopulateSourceAmperages(); UpdateTargetMaterial(); }
            else if (sender == src.Amperage)    PopulateSourceCodes();
            else if (sender == src.Code)        PopulateTargetGroups();
            else if (sender == src.Conductor)   PopulateTargetConductors();
            else if (sender == tgt.Group)       { PopulateTargetAmperages(); PopulateTargetConductors(); }
            else if (sender == tgt.Amperage)    PopulateTargetCodes();
        }

        /// <summary>
        /// Snapshots and validates. Only on success does it store the input for the command
        /// handler, raise its event and close the window.
        /// </summary>
        private void InsertBtn_Click(object sender, RoutedEventArgs e)
        {
            var input = SnapshotInput();
            if (!ValidateBeforeDispatch(input)) return;
            BusbarPluginV2_R27.Commands.TransitionModuleEventHandler.PendingInput = input;
            // Raise runs inside a try whose catch discards any exception, so the window still
            // closes.
            try { BusbarPluginV2_R27.Commands.TransitionModuleEventHandler.Event?.Raise(); } catch { }
            Close();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Swap which half is the input. The cascade logic is side-agnostic, so the
        /// only real work is re-pointing the two control groups and rewiring the
        /// materials so the class-scoped one is again the input.
        /// </summary>
        private void SwapSidesBtn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while the sides are unbuilt.
            if (_high == null) return;   // early activation
            // Stash each side's current picks BEFORE the reassignment, so a swap
            // restores them rather than falling through to the first item.
            _preferred.Clear();
            // Every side's group, amperage, conductor and code selection is stashed by display
            // text, keyed by the combo instance.
            foreach (var side in new[] { _high, _low })
                foreach (var c in new[] { side.Group, side.Amperage,
                                          side.Conductor, side.Code })
                    if (c.SelectedItem != null) _preferred[c] = c.SelectedItem.ToString();

            // Capture the material name before the swap so the user's material choice
            // (always on the current INPUT combo) is not silently lost.
            var materialChoice = (Source.MaterialCombo.SelectedItem as IdItem)?.Name;

            // Flipping the flag is what re-points Source and Target. Everything after this line
            // sees the new assignment.
            _sidesSwapped = !_sidesSwapped;
            // The material pick is stashed on the new source material combo, which is the one that
            // was hidden until now.
            if (materialChoice != null) _preferred[Source.MaterialCombo] = materialChoice;
            Source.MaterialCombo.Visibility = Visibility.Visible;
            Source.MaterialText.Visibility = Visibility.Collapsed;
            Target.MaterialCombo.Visibility = Visibility.Collapsed;
            Target.MaterialText.Visibility = Visibility.Visible;

            // Swap visual positions: xaml names stay; only panel layout and wording swap.
            Grid.SetColumn(highSidePanel, _sidesSwapped ? 2 : 0);
            Grid.SetColumn(lowSidePanel, _sidesSwapped ? 0 : 2);
            string upper = _sidesSwapped ? "OUTPUT" : "INPUT";
            string lower = _sidesSwapped ? "INPUT"  : "OUTPUT";
            highSideTitle.Text = upper + " (high side)";
            lowSideTitle.Text  = lower + " (low side)";
            highSideSubtitle.Text = $"Determine the {upper.ToLowerInvariant()} of the transition.";
            lowSideSubtitle.Text  = $"Determine the {lower.ToLowerInvariant()} of the transition.";
            hintText.Text = _sidesSwapped
                ? "Current flows from the low side to the high side. " +
                  "Input material always matches output. " +
                  "Input conductor options follow the VELVEREN compatibility map for the chosen output conductor."
                : "Current flows from the high side to the low side. " +
                  "Output material always matches input. " +
                  "Output conductor options follow the VELVEREN compatibility map for the chosen input conductor.";
            // A swapped state uses the VELVERENRedBrush window resource. Otherwise the button gets
            // a fixed RGB brush.
            swapSidesBtn.Foreground = _sidesSwapped
                ? (System.Windows.Media.Brush)FindResource("VELVERENRedBrush")
                : new System.Windows.Media.SolidColorBrush(
                      System.Windows.Media.Color.FromRgb(0x50,0x57,0x59));

            // Re-run the cascade; SelectPreferred() restores the stashed picks
            // rather than landing on index 0.
            PopulateSourceGroups();
            // Drops any stash entries the cascade did not consume, so they cannot affect a later,
            // unrelated fill.
            _preferred.Clear();
        }

        /// <summary>
        /// Null checks guard against use before the controls exist. It only disables Insert and
        /// shows the reason.
        /// </summary>
        private void DisableActions(string reason)
        {
            if (InsertBtn != null) InsertBtn.IsEnabled = false;
            SetStatus(reason);
        }

        /// <summary>
        /// Reads the high-side (input*) and low-side (output*) controls by name regardless of swap.
        /// Material comes from the current source combo, since the target shows only text. Missing
        /// picks become 0 or an empty string.
        /// </summary>
        public TransitionInput SnapshotInput()
        {
            var icGroup = inputProductGroupCombo.SelectedItem as IdItem;
            var ocGroup = outputProductGroupCombo.SelectedItem as IdItem;
            var mat = Source.MaterialCombo.SelectedItem as IdItem;
            int icAmp = ParseInt(inputAmpereCombo.SelectedItem as string);
            int ocAmp = ParseInt(outputAmpereCombo.SelectedItem as string);
            string icCode = inputCodeCombo.SelectedItem as string ?? "";
            string ocCode = outputCodeCombo.SelectedItem as string ?? "";
            string inCond = inputConductorCombo.SelectedItem as string ?? "";
            string outCond = outputConductorCombo.SelectedItem as string ?? "";

            return new TransitionInput
            {
                InputGroupId = icGroup?.Id ?? 0, InputGroupName = icGroup?.Name ?? "",
                OutputGroupId = ocGroup?.Id ?? 0, OutputGroupName = ocGroup?.Name ?? "",
                MaterialId = mat?.Id ?? 0, MaterialName = mat?.Name ?? "",
                InputAmpere = icAmp, InputCode = icCode,
                OutputAmpere = ocAmp, OutputCode = ocCode,
                InputConductor = inCond, OutputConductor = outCond,
                InputBarCount = GetConductorCode(icGroup?.Name, inCond),
                OutputBarCount = GetConductorCode(ocGroup?.Name, outCond),
                LowToHigh = _sidesSwapped,
            };
        }

        public void SetStatus(string message)
        {
            if (statusText != null) statusText.Text = message ?? "";
        }

        /// <summary>
        /// The first missing field sets the status message and stops. Input* fields always describe
        /// the high side, so after a swap the labels read "output" for them and "input" for the low
        /// side.
        /// </summary>
        private bool ValidateBeforeDispatch(TransitionInput i)
        {
            string inputLbl  = _sidesSwapped ? "output" : "input";
            string outputLbl = _sidesSwapped ? "input"  : "output";
            if (i.InputGroupId == 0)  { SetStatus($"Select an {inputLbl} product group."); return false; }
            if (i.MaterialId == 0)    { SetStatus("Select a material."); return false; }
            if (i.InputAmpere == 0)   { SetStatus($"Select an {inputLbl} amperage."); return false; }
            if (string.IsNullOrWhiteSpace(i.InputCode)) { SetStatus($"Select an {inputLbl} busbar code."); return false; }
            if (string.IsNullOrWhiteSpace(i.InputConductor)) { SetStatus($"Select an {inputLbl} conductor."); return false; }
            if (i.OutputGroupId == 0) { SetStatus($"Select an {outputLbl} product group."); return false; }
            if (i.OutputAmpere == 0)  { SetStatus($"Select an {outputLbl} amperage."); return false; }
            if (string.IsNullOrWhiteSpace(i.OutputCode)) { SetStatus($"Select an {outputLbl} busbar code."); return false; }
            // An empty output conductor is reported as a mapping failure, because that list is
            // filled only from the conductor mapping of the other side.
            if (string.IsNullOrWhiteSpace(i.OutputConductor)) { SetStatus($"The {outputLbl} conductor mapping has no compatible target for the chosen {inputLbl} conductor."); return false; }
            SetStatus("Switch to the Revit viewport and click to place the transition module.");
            return true;
        }

        /// <summary>
        /// Finds the product group by name, ignoring case, and pairs Configurations and
        /// ConductorCodes by position. For example, configurations "A,B,C" and codes "3,4,9" give
        /// configuration "b" the code 4. Extra entries on the longer list are ignored, and a code
        /// that fails to parse at the matching position gives 0.
        /// </summary>
        private static int GetConductorCode(string groupName, string configuration)
        {
            if (string.IsNullOrWhiteSpace(groupName) || string.IsNullOrWhiteSpace(configuration)) return 0;
            var group = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                        .FirstOrDefault(x => x != null &&
                                             string.Equals(x.ProductGroupName, groupName,
                                                 StringComparison.OrdinalIgnoreCase));
            if (group == null || string.IsNullOrWhiteSpace(group.Configurations) ||
                string.IsNullOrWhiteSpace(group.ConductorCodes)) return 0;
            var configs = group.Configurations.Split(',').Select(c => c?.Trim()).ToList();
            var codes = group.ConductorCodes.Split(',').Select(c => c?.Trim()).ToList();
            for (int i = 0; i < configs.Count && i < codes.Count; i++)
            {
                if (string.Equals(configs[i], configuration, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(codes[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    return value;
            }
            return 0;
        }

        // Reverse lookup - the configuration string that carries a given
        // conductor code under this product group.
        private static string GetConductorConfiguration(string groupName, int code)
        {
            // Reverse of GetConductorCode. It returns the configuration at the first position
            // whose code parses to the requested value, or null if none does or the code is not
            // positive.
            if (string.IsNullOrWhiteSpace(groupName) || code <= 0) return null;
            var group = (PluginDataStore.MainProductGroups ?? new List<BusbarMainProductGroup>())
                        .FirstOrDefault(x => x != null &&
                                             string.Equals(x.ProductGroupName, groupName,
                                                 StringComparison.OrdinalIgnoreCase));
            if (group == null || string.IsNullOrWhiteSpace(group.Configurations) ||
                string.IsNullOrWhiteSpace(group.ConductorCodes)) return null;
            var configs = group.Configurations.Split(',').Select(c => c?.Trim()).ToList();
            var codes = group.ConductorCodes.Split(',').Select(c => c?.Trim()).ToList();
            for (int i = 0; i < configs.Count && i < codes.Count; i++)
            {
                if (int.TryParse(codes[i], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                 out int value) && value == code)
                    return configs[i];
            }
            return null;
        }

        /// <summary>
        /// Null, blank or non-integer text gives 0. Callers treat 0 as "nothing selected".
        /// </summary>
        private static int ParseInt(string s) =>
            string.IsNullOrWhiteSpace(s) ? 0 :
            (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0);
    }
}
