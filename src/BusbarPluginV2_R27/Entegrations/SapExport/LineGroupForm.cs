using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Entegrations.SapExport.Models;
using BusbarPluginV2_R27.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// Lets the user arrange the lines reported in one SAP export: split them into
    /// groups (each group gets its own quotation number) by assigning each line's
    /// "Group No." in this grid, choose which lines to send, and fine-tune the order
    /// with the Up/Down arrows, typed positions or an A→Z sort.
    ///   Load:    every line starts in Group No. 1, with a single group.
    ///   Create:  splits the lines round-robin into the chosen number of groups.
    ///   Ranges:  optionally, bulk-assign by position — e.g. group 1 = lines 1–7,
    ///            group 2 = lines 8–12. Unspecified positions keep their Group No.
    /// </summary>
    public partial class LineGroupForm : Window
    {
        /// <summary>
        /// These outputs are assigned only on a validated Confirm. After Cancel or closing the
        /// window they stay null.
        /// </summary>
        public List<string> OrderedLineIds { get; private set; }
        public Dictionary<string, string> CustomLineNames { get; private set; }
        public List<QuotationGroup> QuotationGroups { get; private set; }

        /// <summary>When a filter/view is applied, the replacement set of material element
        /// ids per line (lineId → elements). The caller uses it to overwrite the line's
        /// element list for that line. Key present only for matched lines.</summary>
        public Dictionary<string, List<ElementId>> LineElementOverrides { get; private set; }

        private readonly Document _doc;
        private readonly Dictionary<string, List<ElementId>> _lineElementIds;
        private readonly Dictionary<string, string> _originalDisplayNames;
        private const string LineNameSentinel = "— Line Name (default) —";

        private readonly ObservableCollection<LineRow> _lines = new ObservableCollection<LineRow>();
        private readonly ObservableCollection<GroupRow> _groups = new ObservableCollection<GroupRow>();

        /// <summary>
        /// lineGroups maps a line id to its element count (the Elements column), not to a group.
        /// Its keys are unique, so LineId is unique across rows. Without doc or lineElementIds, the
        /// filter, view and label actions do nothing.
        /// </summary>
        public LineGroupForm(Dictionary<string, int> lineGroups,
                             Dictionary<string, string> lineDisplayNames,
                             Document doc = null,
                             Dictionary<string, List<ElementId>> lineElementIds = null)
        {
            InitializeComponent();
            _doc = doc;
            _lineElementIds = lineElementIds;
            // Snapshot of the captured line names, so the label comboboxes can restore a
            // line's original name ("— Line Name (default) —").
            _originalDisplayNames = lineDisplayNames != null
                ? new Dictionary<string, string>(lineDisplayNames) : new Dictionary<string, string>();

            if (_doc != null) {
                // Scope list: one entry per project VIEW (not a flat per-filter list) — the
                // first entry is the no-scope fallback (every filter across the project).
                var viewOptions = new List<ViewOption> {
                    new ViewOption { DisplayName = "— All Views (every project filter) —", View = null }
                };
                viewOptions.AddRange(new FilteredElementCollector(_doc)
                    .OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(v => new ViewOption { DisplayName = v.Name, View = v }));
                cmbViews.ItemsSource = viewOptions;
                cmbViews.DisplayMemberPath = nameof(ViewOption.DisplayName);
                // The handler is attached before SelectedIndex is set below, so selecting All
                // Views on open fills the filter combo with every project filter.
                cmbViews.SelectionChanged += (s, e) =>
                    PopulateFilters((cmbViews.SelectedItem as ViewOption)?.View);

                cmbViews.SelectedIndex = 0;   // All Views: the unfiltered filter list loads once
                // The sentinel goes first so that index 0 always means the original names.
                var labelOptions = new List<string> { LineNameSentinel };
                labelOptions.AddRange(GetCandidateParameterNames());
                cmbLabelParam.ItemsSource = labelOptions;
                // This already runs CmbLabelParam_SelectionChanged with the sentinel, but no rows
                // exist yet, so nothing is renamed.
                cmbLabelParam.SelectedIndex = 0;
            } else {
                filterBar.Visibility = Visibility.Collapsed;   // no document → no filter coloring
            }

            // Rows are numbered 1..N in case-insensitive name order, all checked and in Group No.
            // 1. For example, "b","A","c" become 1 A, 2 b, 3 c.
            int order = 1;
            foreach (var item in lineGroups
                         .Select(kvp => new {
                             kvp.Key,
                             Count = kvp.Value,
                             DisplayName = lineDisplayNames != null && lineDisplayNames.ContainsKey(kvp.Key) ? lineDisplayNames[kvp.Key] : kvp.Key
                         })
                         .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)) {
                AddLine(new LineRow {
                    Order = order++,
                    LineId = item.Key,
                    LineName = item.DisplayName,
                    ElementCount = item.Count,
                    GroupNo = 1,
                    IsIncluded = true
                });
            }

            dgLines.ItemsSource = _lines;
            dgGroups.ItemsSource = _groups;
            // This creates a single group, whose quotation number falls back to the configured
            // default. It also fills the lines summary.
            RebuildGroups(1, new List<string>(), new List<string>());
        }

        private void AddLine(LineRow row)
        {
            // Each row is subscribed once, here. ResetLines re-adds the same row objects with
            // _lines.Add, so they are not subscribed twice.
            row.PropertyChanged += LineRow_PropertyChanged;
            _lines.Add(row);
        }

        private void LineRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Order and name changes don't affect the counts, so only these two properties trigger
            // a recount.
            if (e.PropertyName == nameof(LineRow.IsIncluded) || e.PropertyName == nameof(LineRow.GroupNo))
                UpdateGroupLineCounts();
        }

        /// <summary>
        /// Forces every in-cell DataGrid edit buffer (Group No per line, Range per group) into
        /// the bound rows before any action that reads or reassigns them — Create, Ranges,
        /// order edits, filter/view import, Confirm. Without this, a value typed right before
        /// clicking the button could be lost or read stale.
        /// </summary>
        private void CommitGrids()
        {
            dgGroups.CommitEdit(DataGridEditingUnit.Cell, true);
            dgLines.CommitEdit(DataGridEditingUnit.Cell, true);
        }

        // ── Groups ──────────────────────────────────────────────────────

        /// <summary>
        /// (Re)creates the group table with <paramref name="groupCount"/> rows, carrying over
        /// the quotation number and range text per group position from the previous split.
        /// Group 1 falls back to AppConfiguration.FormDefaults.DefaultQuotationNumber when it
        /// has no quotation number.
        /// <paramref name="existingNums"/> / <paramref name="existingRanges"/> are the
        /// carried-over texts from the previous split (empty on a fresh load).
        /// </summary>
        private void RebuildGroups(int groupCount, List<string> existingNums, List<string> existingRanges)
        {
            // Rows are recreated, not resized, and group i takes the i-th carried text. Shrinking
            // from 3 to 2 groups drops group 3's number and range, and growing to 5 leaves groups
            // 4 and 5 blank.
            _groups.Clear();
            for (int i = 1; i <= groupCount; i++) {
                string num = i <= existingNums.Count ? existingNums[i - 1] : "";
                // Only group 1 gets the configured default, and only when its carried number is
                // null or empty.
                if (string.IsNullOrEmpty(num) && i == 1)
                    num = AppConfiguration.FormDefaults.DefaultQuotationNumber;
                string range = existingRanges != null && i <= existingRanges.Count ? existingRanges[i - 1] : "";
                _groups.Add(new GroupRow { GroupIndex = i, QuotationNumber = num, Range = range, LineCount = 0 });
            }
            UpdateGroupLineCounts();
        }

        private void UpdateGroupLineCounts()
        {
            var counts = new Dictionary<int, int>();
            // Only checked lines count. A checked line whose Group No. matches no group row still
            // counts in the summary total but in no group's Lines cell. Example: 10 lines with 7
            // checked gives "7 / 10 lines to export".
            foreach (var l in _lines)
                if (l.IsIncluded)
                    counts[l.GroupNo] = counts.TryGetValue(l.GroupNo, out int c) ? c + 1 : 1;

            foreach (var g in _groups)
                g.LineCount = counts.TryGetValue(g.GroupIndex, out int n) ? n : 0;

            var included = counts.Values.Sum();
            lblLinesSummary.Text = $"{included} / {_lines.Count} lines to export";
        }

        // ── Create: even split into N groups ────────────────────────────

        private void BtnCreateGroups_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            // Non-numeric, zero or negative input becomes 1, and n is then capped at the line
            // count. For example, 10 requested for 4 lines gives 4, and with no lines n stays 1.
            if (!int.TryParse(txtGroupCount.Text?.Trim(), out int n) || n < 1)
                n = 1;
            n = Math.Min(n, Math.Max(1, _lines.Count));   // never more groups than lines

            // The texts are read before RebuildGroups clears the rows, so each group position
            // keeps its quotation number and range.
            var existingNums = _groups.Select(g => g.QuotationNumber ?? "").ToList();
            var existingRanges = _groups.Select(g => g.Range ?? "").ToList();
            // Every line is reassigned by grid position, checked or not: 5 lines into 2 groups
            // gives 1,2,1,2,1. Any earlier range or manual assignment is overwritten.
            for (int i = 0; i < _lines.Count; i++)
                _lines[i].GroupNo = (i % n) + 1;       // round-robin split
            RebuildGroups(n, existingNums, existingRanges);
        }

        // ── Ranges: bulk-assign by position ("Apply ranges") ────────────

        private void BtnApplyRanges_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            int total = _lines.Count;
            if (total == 0) return;

            var lineGroup = new Dictionary<int, int>();   // position → group
            var errors = new List<string>();
            int assigned = 0;
            // The group number is the row index + 1, which matches GroupIndex because
            // RebuildGroups numbers the rows that way. Groups with a blank Range are skipped and
            // claim no lines.
            for (int i = 0; i < _groups.Count; i++) {
                string rangeStr = _groups[i].Range;
                if (string.IsNullOrWhiteSpace(rangeStr)) continue;
                assigned++;
                int groupNo = i + 1;

                // ParseRange removes repeats within one group's text; overlap between groups is
                // caught below.
                var positions = ParseRange(rangeStr, total, out string error);
                if (error != null) {
                    errors.Add($"Group {groupNo} ('{rangeStr}'): {error}");
                    continue;
                }
                foreach (int pos in positions) {
                    if (lineGroup.TryGetValue(pos, out int existing))
                        errors.Add($"Line at position {pos} is assigned to both Group {existing} and Group {groupNo}.");
                    else
                        lineGroup[pos] = groupNo;
                }
            }

            if (assigned == 0) {
                VELVERENDialog.ShowInfo(
                    "No ranges have been entered. Fill the 'Range' column for at least one group (e.g., '1-20').",
                    "Apply Ranges");
                return;
            }
            // All-or-nothing: any parse error or overlap leaves every line's Group No. untouched.
            if (errors.Count > 0) {
                VELVERENDialog.ShowWarning("Please fix the following range errors:\n\n" + string.Join("\n", errors), "Range Error");
                return;
            }

            // Positions are matched against each row's Order value, so a typed but not yet applied
            // Order counts as the line's position. Lines at unlisted positions keep their Group
            // No.
            foreach (var l in _lines)
                if (lineGroup.TryGetValue(l.Order, out int g))
                    l.GroupNo = g;
            UpdateGroupLineCounts();
        }

        /// <summary>Parses comma-separated single positions and/or ranges (1-based, inclusive) up to max.</summary>
        private List<int> ParseRange(string rangeStr, int max, out string error)
        {
            error = null;
            var result = new List<int>();
            var seen = new HashSet<int>();
            // Example with max 5: "3, 1-2, 5-4" yields 3,1,2,4,5. Positions keep their first
            // appearance, repeats are dropped and reversed bounds are swapped. Empty tokens are
            // skipped, so a blank or "," string yields an empty list with no error. On error the
            // result is null, so callers check error first.
            foreach (var part in rangeStr.Split(',')) {
                string token = part.Trim();
                if (token.Length == 0) continue;

                // Any hyphen makes the token a range. "-3" splits into an empty part and "3" and
                // is rejected as an invalid token, as is "1-2-3".
                if (token.Contains("-")) {
                    var bounds = token.Split('-');
                    if (bounds.Length != 2 || !int.TryParse(bounds[0].Trim(), out int start) || !int.TryParse(bounds[1].Trim(), out int end)) {
                        error = $"invalid range token '{token}'";
                        return null;
                    }
                    if (start > end) { var tmp = start; start = end; end = tmp; }
                    if (start < 1 || end > max) {
                        error = $"'{token}' out of bounds (allowed: 1-{max})";
                        return null;
                    }
                    for (int p = start; p <= end; p++)
                        if (seen.Add(p)) result.Add(p);
                }
                else {
                    if (!int.TryParse(token, out int pos)) {
                        error = $"invalid number '{token}'";
                        return null;
                    }
                    if (pos < 1 || pos > max) {
                        error = $"'{pos}' out of bounds (allowed: 1-{max})";
                        return null;
                    }
                    if (seen.Add(pos)) result.Add(pos);
                }
            }
            return result;
        }

        // ── Order: fine-tune (Up/Down) ──────────────────────────────────

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            int i = dgLines.SelectedIndex;
            // i is -1 with no selection, and 0 is already the top row.
            if (i <= 0) return;
            _lines.Move(i, i - 1);
            // Order is the display position, so it is rewritten after each move. This also
            // discards any typed Order not yet applied.
            Renumber();
            dgLines.SelectedIndex = i - 1;
            UpdateGroupLineCounts();
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            int i = dgLines.SelectedIndex;
            if (i < 0 || i >= _lines.Count - 1) return;
            _lines.Move(i, i + 1);
            Renumber();
            dgLines.SelectedIndex = i + 1;
            UpdateGroupLineCounts();
        }

        // ── Reordering (Apply Order / Sort A→Z) ─────────────────────────

        /// <summary>
        /// Moves every line whose position differs from its typed target to that target,
        /// keeping the relative order of lines that didn't need moving. A target past the
        /// end sends the line to the bottom.
        /// </summary>
        private void BtnApplyOrder_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            int total = _lines.Count;
            var ordered = _lines.ToList();

            var moved = new List<(LineRow line, int target)>();
            var stayed = new List<LineRow>();
            for (int i = 0; i < ordered.Count; i++) {
                // Typed targets are clamped to 1..total, so 0 moves a line to the top and 99 to
                // the bottom.
                int target = Math.Max(1, Math.Min(ordered[i].Order, total));
                if (target != i + 1)
                    moved.Add((ordered[i], target));
                else
                    stayed.Add(ordered[i]);
            }
            if (moved.Count == 0) return;

            // Example: A,B,C,D with A typed as 3 leaves B, C and D in place and inserts A at index
            // 2, giving B,C,A,D. Moved lines are inserted in ascending target order. With equal
            // targets, the later line in the grid lands ahead of the earlier one.
            var result = new List<LineRow>(stayed);
            foreach (var m in moved.OrderBy(m => m.target))
                result.Insert(Math.Max(0, Math.Min(m.target - 1, result.Count)), m.line);

            ResetLines(result);
        }

        /// <summary>Alphabetical (A→Z) ordering by line name.</summary>
        private void BtnSortAZ_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            // Sorts by the displayed name, which may be a parameter-derived label rather than the
            // original name.
            var ordered = _lines.OrderBy(x => x.LineName, StringComparer.OrdinalIgnoreCase).ToList();
            ResetLines(ordered);
        }

        private void BtnCheckSelected_Click(object sender, RoutedEventArgs e) => SetIncludedForSelection(true);
        private void BtnUncheckSelected_Click(object sender, RoutedEventArgs e) => SetIncludedForSelection(false);

        private void SetIncludedForSelection(bool included)
        {
            CommitGrids();
            var selectedRows = dgLines.SelectedItems.Cast<LineRow>().ToList();
            if (selectedRows.Count == 0) {
                VELVERENDialog.ShowInfo("Select one or more lines first (click a row, then Ctrl/Shift+click to select more).",
                                   "No Lines Selected");
                return;
            }
            foreach (var row in selectedRows)
                row.IsIncluded = included;
            UpdateGroupLineCounts();
        }

        // ── Filter / view quick-check ──────────────────────────────────

        /// <summary>Fills the filter combo: the project filters applied to the chosen view, or
        /// every project filter when scope is null.</summary>
        private void PopulateFilters(View scopeView)
        {
            List<ParameterFilterElement> filters;
            if (scopeView != null) {
                // Ids that aren't parameter filters resolve to null and are dropped.
                filters = scopeView.GetFilters()
                    .Select(id => _doc.GetElement(id) as ParameterFilterElement)
                    .Where(f => f != null)
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            } else {
                filters = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            cmbFilters.ItemsSource = filters;
            cmbFilters.DisplayMemberPath = nameof(ParameterFilterElement.Name);
            // -1 leaves no selection when the scope has no filters, and Apply Filter then asks for
            // one.
            cmbFilters.SelectedIndex = filters.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Applies a project filter as a quick-check: each line gets its matching elements
        /// stored (and their count shown in the grid). Lines with a match are checked for
        /// sending, lines with no match are unchecked.
        /// </summary>
        private void BtnApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _lineElementIds == null) return;
            if (cmbFilters.SelectedItem is not ParameterFilterElement filter) {
                VELVERENDialog.ShowInfo("Select a filter first.", "Apply Filter");
                return;
            }

            CommitGrids();
            var elementFilter = filter.GetElementFilter();
            int matchedLines = 0;
            // Every line is re-checked or unchecked from the match, overriding manual Send
            // choices. A later filter or view replaces the previous match.
            foreach (var row in _lines) {
                var matched = new List<ElementId>();
                // The guard keeps an empty id collection out of the collector constructor, which
                // rejects it. Lines without element ids get an empty match and are unchecked.
                if (_lineElementIds.TryGetValue(row.LineId, out var lineIds) && lineIds.Count > 0) {
                    // A failing collector counts as no match for that line rather than aborting
                    // the whole pass.
                    try {
                        matched = new FilteredElementCollector(_doc, lineIds)
                            .WherePasses(elementFilter)
                            .ToElementIds()
                            .ToList();
                    } catch {
                        matched = new List<ElementId>();
                    }
                }
                row.MatchedElementIds = matched;
                row.MatchedCount = matched.Count;
                bool include = matched.Count > 0;
                row.IsIncluded = include;
                if (include) matchedLines++;
            }
            UpdateGroupLineCounts();

            if (matchedLines == 0)
                VELVERENDialog.ShowInfo(
                    $"No line has an element matching filter \"{filter.Name}\" — every line was unchecked.",
                    "Apply Filter");
        }

        /// <summary>
        /// Keeps only the lines whose elements are visible in the selected view, and stores
        /// the matching elements (their count shown in the grid). Lines with nothing visible
        /// there are unchecked — "which lines do I send from this view?".
        /// </summary>
        private void BtnApplyView_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _lineElementIds == null) return;
            if (cmbViews.SelectedItem is not ViewOption opt || opt.View == null) {
                VELVERENDialog.ShowInfo("Select a specific view first (not \"All Views\").", "Apply View");
                return;
            }

            CommitGrids();
            View view = opt.View;
            HashSet<ElementId> visibleIds;
            // Collects the non-type elements visible in the view. If the collector fails, no row
            // is changed.
            try {
                visibleIds = new HashSet<ElementId>(new FilteredElementCollector(_doc, view.Id)
                    .WhereElementIsNotElementType().ToElementIds());
            } catch {
                VELVERENDialog.ShowWarning($"Could not read visible elements for view \"{view.Name}\".", "Apply View");
                return;
            }

            int matchedLines = 0;
            foreach (var row in _lines) {
                var matched = new List<ElementId>();
                if (_lineElementIds.TryGetValue(row.LineId, out var lineIds) && lineIds.Count > 0)
                    matched = lineIds.Where(id => visibleIds.Contains(id)).ToList();
                row.MatchedElementIds = matched;
                row.MatchedCount = matched.Count;
                bool include = matched.Count > 0;
                row.IsIncluded = include;
                if (include) matchedLines++;
            }
            UpdateGroupLineCounts();

            if (matchedLines == 0)
                VELVERENDialog.ShowInfo(
                    $"No line has an element visible in view \"{view.Name}\" — every line was unchecked.",
                    "Apply View");
        }

        private sealed class ViewOption
        {
            public string DisplayName { get; set; }
            public View View { get; set; }   // null → All Views (no scoping)
        }

        // ── Label from element parameter ────────────────────────────────

        /// <summary>
        /// Union of the parameter names found on the lines' elements, sorted alphabetically
        /// for easier scanning by the user.
        /// </summary>
        private List<string> GetCandidateParameterNames()
        {
            // Names differing only in case collapse into one entry. The 40-element cap counts
            // across all lines in map order, so parameters found only on elements past it are not
            // offered.
            var unionNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Without a document or element map, only the sentinel is offered.
            if (_lineElementIds == null || _doc == null) return unionNames.ToList();

            // Cap the scan so a model with many elements doesn't make the combobox
            // population slow on form open.
            foreach (var elemId in _lineElementIds.Values.SelectMany(v => v).Take(40)) {
                Element e;
                try { e = _doc.GetElement(elemId); }
                catch { continue; }
                if (e == null) continue;

                foreach (Parameter p in e.Parameters) {
                    string name = p?.Definition?.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    unionNames.Add(name);
                }
            }
            return unionNames.ToList();
        }

        private void CmbLabelParam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_doc == null || _lineElementIds == null) return;
            if (cmbLabelParam.SelectedItem is not string selected || string.IsNullOrEmpty(selected)) return;

            // "— Line Name (default) —": restore each line's original name.
            if (selected == LineNameSentinel) {
                foreach (var row in _lines)
                    if (_originalDisplayNames.TryGetValue(row.LineId, out var original))
                        row.LineName = original;
                return;
            }

            // Applies to every line regardless of checked state; the first element with a
            // non-empty value names the line, otherwise the original name is kept.
            foreach (var row in _lines) {
                string resolved = null;
                if (_lineElementIds.TryGetValue(row.LineId, out var ids)) {
                    foreach (var elemId in ids) {
                        Element el;
                        try { el = _doc.GetElement(elemId); }
                        catch { continue; }
                        var p = el?.LookupParameter(selected);
                        if (p == null) continue;
                        // String parameters give their raw text; other storage types give Revit's
                        // formatted display string, e.g. with units.
                        string val = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                        if (!string.IsNullOrWhiteSpace(val)) { resolved = val; break; }
                    }
                }
                // A line with no value reverts to its original name, discarding any name typed in
                // the grid.
                row.LineName = !string.IsNullOrWhiteSpace(resolved)
                    ? resolved
                    : (_originalDisplayNames.TryGetValue(row.LineId, out var original) ? original : row.LineName);
            }
        }

        private void ResetLines(List<LineRow> ordered)
        {
            // The same row objects are cleared and re-added, so subscriptions stay and Order is
            // rebuilt from the new sequence.
            _lines.Clear();
            foreach (var l in ordered) _lines.Add(l);
            Renumber();
            UpdateGroupLineCounts();
        }

        private void Renumber()
        {
            for (int i = 0; i < _lines.Count; i++) _lines[i].Order = i + 1;
        }

        // ── Confirm ─────────────────────────────────────────────────────

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            UpdateGroupLineCounts();   // re-read IsIncluded after the committed edits
            var included = _lines.Where(x => x.IsIncluded).ToList();
            if (included.Count == 0) {
                VELVERENDialog.ShowWarning("At least one line must be included in the SAP export. Re-check 'Send' for the lines you want to send.", "Validation Error");
                return;
            }

            int n = _groups.Count;
            var errors = new List<string>();

            // All problems are collected and shown together, and nothing is reported back unless
            // the list ends up empty.
            var nums = new List<string>();
            for (int i = 0; i < _groups.Count; i++) {
                // Numbers are trimmed both for the emptiness check and in the result.
                string num = _groups[i].QuotationNumber?.Trim() ?? "";
                if (string.IsNullOrEmpty(num))
                    errors.Add($"Group {i + 1}: Quotation number cannot be empty.");
                nums.Add(num);
            }

            // Only checked lines are validated; an unchecked line may carry any Group No.
            foreach (var l in included)
                if (l.GroupNo < 1 || l.GroupNo > n)
                    errors.Add($"Line \"{l.LineName}\": Group No. is invalid (must be 1–{n}).");

            // Build the groups (quotation number + ordered member lines per group), but only
            // report them back if the form actually validated — errors block submission.
            var result = new List<QuotationGroup>();
            for (int i = 0; i < _groups.Count; i++)
                result.Add(new QuotationGroup { GroupIndex = i + 1, QuotationNumber = nums[i], LineIds = new List<string>() });
            // Lines keep grid order within their group.
            foreach (var l in included)
                if (l.GroupNo >= 1 && l.GroupNo <= n)
                    result[l.GroupNo - 1].LineIds.Add(l.LineId);

            // Every group needs at least one checked line, so unchecking group 2's only line
            // blocks Confirm.
            for (int i = 0; i < result.Count; i++)
                if (result[i].LineIds.Count == 0)
                    errors.Add($"Group {i + 1} ('{nums[i]}') has no included lines — assign at least one line, or reduce the group count.");

            if (errors.Count > 0) {
                VELVERENDialog.ShowWarning("Please fix the following errors:\n\n" + string.Join("\n", errors), "Validation Error");
                return;
            }

            // OrderedLineIds follows grid order. CustomLineNames carries the displayed name,
            // whether typed or parameter-derived.
            OrderedLineIds = included.Select(x => x.LineId).ToList();
            CustomLineNames = included.ToDictionary(x => x.LineId, x => x.LineName);
            QuotationGroups = result;
            // Only lines touched by Apply Filter or Apply View have a non-null match list, so
            // untouched lines keep their full element set.
            LineElementOverrides = included
                .Where(x => x.MatchedElementIds != null)
                .ToDictionary(x => x.LineId, x => x.MatchedElementIds, StringComparer.OrdinalIgnoreCase);
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ── Row models ──────────────────────────────────────────────────

        private class LineRow : INotifyPropertyChanged
        {
            private int _order;
            private string _lineName;
            private int _groupNo;
            private bool _isIncluded = true;   // new lines are checked by default

            /// <summary>
            /// Display position, kept as a field so a user-typed value survives until the
            /// Apply Order button uses it.
            /// </summary>
            public int Order { get => _order; set => Set(ref _order, value); }
            public string LineId { get; set; }
            public string LineName { get => _lineName; set => Set(ref _lineName, value); }
            /// <summary>
            /// ElementCount doesn't notify; it is fixed at load.
            /// </summary>
            public int ElementCount { get; set; }
            public int GroupNo { get => _groupNo; set => Set(ref _groupNo, value); }
            public bool IsIncluded { get => _isIncluded; set => Set(ref _isIncluded, value); }

            /// <summary>How many of the line's elements passed the applied filter or view;
            /// <see langword="null"/> when none is applied.</summary>
            private int? _matchedCount;
            public int? MatchedCount { get => _matchedCount; set => Set(ref _matchedCount, value); }

            /// <summary>The line's elements that passed the filter; becomes the line's
            /// element set on Confirm. <see langword="null"/> when no filter is applied.</summary>
            public List<ElementId> MatchedElementIds { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
            {
                // PropertyChanged is raised only on a real change, so writing the same Group No.
                // or Send value doesn't trigger a recount.
                if (Equals(field, value)) return;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private class GroupRow : INotifyPropertyChanged
        {
            private string _quotationNumber;
            private string _range;
            private int _lineCount;

            /// <summary>
            /// GroupIndex is set once by RebuildGroups and is read-only in the grid.
            /// </summary>
            public int GroupIndex { get; set; }
            public string QuotationNumber { get => _quotationNumber; set => Set(ref _quotationNumber, value); }
            public string Range { get => _range; set => Set(ref _range, value); }
            public int LineCount { get => _lineCount; set => Set(ref _lineCount, value); }

            public event PropertyChangedEventHandler PropertyChanged;
            private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
            {
                if (Equals(field, value)) return;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
