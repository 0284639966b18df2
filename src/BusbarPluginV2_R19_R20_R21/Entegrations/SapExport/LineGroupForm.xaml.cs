using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using BusbarPluginV2_R19_R20_R21.UI;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    /// <summary>
    /// Organizes extracted lines into quotation groups. The Lines grid carries each row's
    /// current group number in an editable "Group No." column; the Group Numbers grid has one
    /// row per group (quotation number + a "Range" of positions, e.g. "1-10" or "1,3,5", which
    /// auto-assigns lines).
    /// </summary>
    public partial class LineGroupForm : Window
    {
        public List<string>                                  OrderedLineIds      { get; private set; }
        public Dictionary<string, string>                    CustomLineNames     { get; private set; }
        public List<QuotationGroup>                          QuotationGroups     { get; private set; }
        /// <summary>
        /// Per-line element-ID overrides from a project filter or view. A line absent from this
        /// dict falls back to its full model group.
        /// </summary>
        public Dictionary<string, List<ElementId>>           LineElementOverrides { get; private set; }

        private readonly ObservableCollection<LineRow>  _lines  = new ObservableCollection<LineRow>();
        private readonly ObservableCollection<GroupRow> _groups = new ObservableCollection<GroupRow>();
        private readonly Document                       _doc;
        private readonly Dictionary<string, List<ElementId>> _lineElementIds;

        /// <summary>
        /// <paramref name="doc"/> / <paramref name="lineElementIds"/> are optional: when a document
        /// is supplied the dialog gets a "View" dropdown (restricts matching to elements actually
        /// visible in a chosen view) and a "Filter" section on the Export Options side populated
        /// with the model's <see cref="ParameterFilterElement"/>s (visibility/override settings
        /// live on the View, not the filter — filters here are used for element matching only).
        /// </summary>
        public LineGroupForm(Dictionary<string, int>                     lineGroups,
                             Dictionary<string, string>                  lineDisplayNames,
                             Document                                    doc = null,
                             Dictionary<string, List<ElementId>>        lineElementIds = null)
        {
            InitializeComponent();
            // Both fields must be assigned before the block below, which reads them through
            // PopulateFilters and GetCandidateParameterNames.
            _doc            = doc;
            _lineElementIds = lineElementIds;

            _originalDisplayNames = lineDisplayNames != null
                ? new Dictionary<string, string>(lineDisplayNames)
                : new Dictionary<string, string>();

            if (_doc != null)
            {
                // "All Views" first (the default — every project filter),
                // then every non-template view in the document, sorted by name.
                var viewOptions = new List<ViewOption>
                {
                    new ViewOption { DisplayName = "— All Views (every project filter) —", View = null }
                };
                viewOptions.AddRange(new FilteredElementCollector(_doc)
                    .OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(v => new ViewOption { DisplayName = v.Name, View = v }));
                cmbViews.ItemsSource       = viewOptions;
                cmbViews.DisplayMemberPath = "DisplayName";
                cmbViews.SelectionChanged += (s, e) =>
                    PopulateFilters((cmbViews.SelectedItem as ViewOption)?.View);
                cmbViews.SelectedIndex = 0;   // "All Views" (also fires PopulateFilters → full list)

                // Label parameter dropdown: sentinel first, then any candidate parameter name
                // found on the extracted lines (built by GetCandidateParameterNames below).
                var paramOptions = new List<string> { LineNameSentinel };
                paramOptions.AddRange(GetCandidateParameterNames());
                cmbLabelParam.ItemsSource   = paramOptions;
                // Setting this fires CmbLabelParam_SelectionChanged, but _lines is still empty
                // here, so no label changes.
                cmbLabelParam.SelectedIndex = 0;   // Line Name (sentinel) — restoring defaults
            }
            else
            {
                // Without a document the Export Options content is hidden. The Label, View and
                // Filter handlers also return early when _doc or _lineElementIds is null.
                filterBar.Visibility = Visibility.Collapsed;
            }

            // Initial Order follows display name, case-insensitive, numbered from 1. A line
            // without a display name sorts and shows by its id. Each lineGroups value becomes the
            // row's element count.
            int orderCounter = 1;
            foreach (var kvp in lineGroups
                .Select(kvp => new { LineId = kvp.Key, Count = kvp.Value,
                    DisplayName = _originalDisplayNames.ContainsKey(kvp.Key) ? _originalDisplayNames[kvp.Key] : kvp.Key })
                .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                AddLine(new LineRow
                {
                    Order        = orderCounter++,
                    LineId       = kvp.LineId,
                    LineName     = kvp.DisplayName,
                    ElementCount = kvp.Count,
                    GroupNo      = 1          // Group 1 exists by default in the Group Numbers grid
                });
            }

            dgLines.ItemsSource   = _lines;
            dgGroups.ItemsSource  = _groups;
            RebuildGroups(groupCount: 1, existingNums: new List<string>(), existingRanges: new List<string>());
        }

        // --- line management ------------------------------------------------------------

        private void AddLine(LineRow row)
        {
            row.PropertyChanged += LineRow_PropertyChanged;
            _lines.Add(row);
        }

        // Keep the summary label and both grids' counts live as rows are re-checked or
        // re-assigned to a different group from the Lines grid.
        private void LineRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Order and LineName changes don't affect counts, so only these two properties trigger
            // a recount.
            if (e.PropertyName == "IsIncluded" || e.PropertyName == "GroupNo")
                UpdateGroupLineCounts();
        }

        private void CommitGrids()
        {
            // Pushes any cell still being edited into its row object, so handlers read what the
            // user typed rather than the value from before the edit.
            dgGroups.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, exitEditingMode: true);
            dgLines.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, exitEditingMode: true);
        }

        // --- Group Numbers grid + auto-group ---------------------------------------------

        /// <summary>
        /// (Re)builds the Group Numbers grid to <paramref name="groupCount"/> rows, preserving
        /// any existing quotation number / range text by position (rows beyond the preserved
        /// list start empty, except Group 1's number, which defaults to
        /// <see cref="AppConfiguration.FormDefaults.DefaultQuotationNumber"/>). Immediately
        /// recomputes per-group line counts from each line's current GroupNo.
        /// </summary>
        private void RebuildGroups(int groupCount, List<string> existingNums, List<string> existingRanges)
        {
            _groups.Clear();
            for (int i = 0; i < groupCount; i++)
            {
                string num = i < existingNums.Count ? existingNums[i] : "";
                // Only the first group falls back to the default quotation number. Other blank
                // rows stay empty and fail validation at Confirm.
                if (string.IsNullOrEmpty(num) && i == 0)
                    num = AppConfiguration.FormDefaults.DefaultQuotationNumber;
                string range = (existingRanges != null && i < existingRanges.Count)
                    ? existingRanges[i] : "";
                _groups.Add(new GroupRow { GroupIndex = i + 1, QuotationNumber = num, Range = range, LineCount = 0 });
            }
            UpdateGroupLineCounts();
        }

        /// <summary>Recomputes each group's included-line count from the Lines grid's current GroupNo assignments.</summary>
        private void UpdateGroupLineCounts()
        {
            var counts = new Dictionary<int, int>();
            // Only checked lines are counted. The total includes every checked line, even one
            // whose GroupNo matches no group row, so it can exceed the sum of the Lines column.
            foreach (LineRow row in _lines)
                if (row.IsIncluded) counts[row.GroupNo] = counts.TryGetValue(row.GroupNo, out int c) ? c + 1 : 1;
            foreach (GroupRow group in _groups)
                group.LineCount = counts.TryGetValue(group.GroupIndex, out int c) ? c : 0;
            int total = counts.Values.Sum();
            lblLinesSummary.Text = $"{total} / {_lines.Count} lines to export";
        }

        private void BtnCreateGroups_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            if (!int.TryParse(txtGroupCount.Text?.Trim(), out int n) || n < 1) n = 1;
            // With no lines the count stays 1.
            n = Math.Min(n, Math.Max(1, _lines.Count));   // can't have more groups than lines

            // Preserve typed quotation numbers + ranges, then auto-distribute lines.
            var existingNums   = _groups.Select(g => g.QuotationNumber ?? "").ToList();
            var existingRanges = _groups.Select(g => g.Range ?? "").ToList();

            // Round-robin in grid order: with 5 lines and 3 groups the lines get 1,2,3,1,2. Typed
            // ranges are kept but not applied here.
            for (int i = 0; i < _lines.Count; i++)
                _lines[i].GroupNo = (i % n) + 1;

            // Rows beyond the new count lose their typed number and range, and new rows start
            // empty. This runs after the GroupNo reassignment so the recount sees the new groups.
            RebuildGroups(n, existingNums, existingRanges);
        }

        private void BtnApplyRanges_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            int count = _lines.Count;
            // With no lines there are no positions, so ranges are neither checked nor reported.
            if (count == 0) return;

            var assignment = new Dictionary<int, int>();                 // line position -> group index
            var errors     = new List<string>();
            int filled     = 0;
            for (int gi = 0; gi < _groups.Count; gi++)
            {
                string rangeStr = _groups[gi].Range;
                if (string.IsNullOrWhiteSpace(rangeStr)) continue;
                filled++;
                int groupIndex = gi + 1;
                var positions = ParseRange(rangeStr, count, out string err);
                if (err != null) { errors.Add($"Group {groupIndex} ('{rangeStr}'): {err}"); continue; }
                foreach (int p in positions)
                {
                    // A position claimed by two groups is an error. The same position repeated
                    // inside one group's range was already collapsed by ParseRange.
                    if (assignment.TryGetValue(p, out int existing))
                        errors.Add($"Line at position {p} is assigned to both Group {existing} and Group {groupIndex}.");
                    else
                        assignment[p] = groupIndex;
                }
            }

            if (filled == 0)
            {
                VELVERENDialog.ShowInfo("No ranges have been entered. Fill the 'Range' column for at least one group (e.g., '1-20').",
                                   "Apply Ranges");
                return;
            }
            if (errors.Count > 0)
            {
                VELVERENDialog.ShowWarning("Please fix the following range errors:\n\n" + string.Join("\n", errors),
                                      "Range Error");
                return;
            }

            // Positions are matched against each row's Order, which Renumber keeps equal to its
            // 1-based grid position. Lines that no range covers keep their current group. Nothing
            // is assigned unless every range parsed and no position was claimed twice.
            foreach (LineRow row in _lines)
                if (assignment.TryGetValue(row.Order, out int groupIndex))
                    row.GroupNo = groupIndex;
            UpdateGroupLineCounts();
        }

        // "1-10" -> 1..10; "1,3,5" -> those; "1-5,8,10-12" -> combined. Returns null + `error` on bad input/out-of-range.
        private List<int> ParseRange(string rangeStr, int max, out string error)
        {
            error = null;
            var result  = new List<int>();
            var seen    = new HashSet<int>();
            foreach (string token in rangeStr.Split(','))
            {
                string t = token.Trim();
                if (t.Length == 0) continue;
                if (t.Contains("-"))
                {
                    var parts = t.Split('-');
                    if (parts.Length != 2 || !int.TryParse(parts[0].Trim(), out int a) || !int.TryParse(parts[1].Trim(), out int b))
                    { error = "invalid range token '" + t + "'"; return null; }
                    // Reversed bounds are accepted, so "10-5" means 5..10. A token like "-3" or
                    // "1-2-3" doesn't split into exactly two numbers and fails as invalid.
                    if (a > b) { int swap = a; a = b; b = swap; }
                    if (a < 1 || b > max) { error = $"'{t}' out of bounds (allowed: 1-{max})"; return null; }
                    // seen keeps only the first occurrence, so "1-3,2" yields 1,2,3. Any bad token
                    // aborts the whole range with null. Empty tokens, as in "1,,3", are skipped.
                    for (int i = a; i <= b; i++) if (seen.Add(i)) result.Add(i);
                }
                else
                {
                    if (!int.TryParse(t, out int a)) { error = "invalid number '" + t + "'"; return null; }
                    if (a < 1 || a > max) { error = $"'{a}' out of bounds (allowed: 1-{max})"; return null; }
                    if (seen.Add(a)) result.Add(a);
                }
            }
            return result;
        }

        // --- Lines grid manual ordering ---------------------------------------------------

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            int idx = dgLines.SelectedIndex;
            if (idx <= 0) return;
            _lines.Move(idx, idx - 1);
            // Renumbering after every move keeps Order equal to grid position, which Apply Ranges
            // and Apply Order rely on.
            Renumber();
            dgLines.SelectedIndex = idx - 1;
            UpdateGroupLineCounts();
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            int idx = dgLines.SelectedIndex;
            if (idx < 0 || idx >= _lines.Count - 1) return;
            _lines.Move(idx, idx + 1);
            Renumber();
            dgLines.SelectedIndex = idx + 1;
            UpdateGroupLineCounts();
        }

        private void BtnApplyOrder_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            int count = _lines.Count;
            var items        = _lines.ToList();
            var changed      = new List<(LineRow Row, int Target)>();
            var unchanged    = new List<LineRow>();
            for (int i = 0; i < items.Count; i++)
            {
                // A typed Order is clamped into 1..count, so 0 or a negative value moves a row to
                // the top and anything above count moves it to the bottom. A row whose clamped
                // target equals its current position counts as unchanged.
                int target = Math.Max(1, Math.Min(items[i].Order, count));
                if (target != i + 1) changed.Add((items[i], target));
                else unchanged.Add(items[i]);
            }
            if (changed.Count == 0) return;

            // Rebuild by inserting moved rows into the rows that kept their slot, lowest target
            // first, clamping each index to the current length. Example: rows A,B,C,D with D's
            // Order typed as 1 gives unchanged [A,B,C], then D inserted at 0, so [D,A,B,C],
            // renumbered 1-4. Rows with the same target keep their grid order, since OrderBy is
            // stable.
            var newOrder = new List<LineRow>(unchanged);
            foreach (var (row, target) in changed.OrderBy(m => m.Target))
                newOrder.Insert(Math.Max(0, Math.Min(target - 1, newOrder.Count)), row);

            ResetLines(newOrder);
        }

        private void BtnSortAZ_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            var sorted = _lines.OrderBy(x => x.LineName, StringComparer.OrdinalIgnoreCase).ToList();
            ResetLines(sorted);
        }

        private void BtnCheckSelected_Click(object sender, RoutedEventArgs e)    => SetIncludedForSelection(true);
        private void BtnUncheckSelected_Click(object sender, RoutedEventArgs e)  => SetIncludedForSelection(false);

        private void SetIncludedForSelection(bool included)
        {
            CommitGrids();
            var selected = dgLines.SelectedItems.Cast<LineRow>().ToList();
            if (selected.Count == 0)
            {
                VELVERENDialog.ShowInfo("Select one or more lines first (click a row, then Ctrl/Shift+click to select more).",
                                   "No Lines Selected");
                return;
            }
            foreach (LineRow row in selected) row.IsIncluded = included;
            UpdateGroupLineCounts();
        }

        // --- View / Filter (optional Export Options) --------------------------------------

        private sealed class ViewOption
        {
            public string DisplayName { get; set; }
            public View   View        { get; set; }   // null = "All Views" (every project filter in the model)
        }

        /// <summary>
        /// Rebuilds the filter dropdown to the filters applied to <paramref name="scopeView"/>,
        /// or every model-wide <see cref="ParameterFilterElement"/> when
        /// <paramref name="scopeView"/> is null ("All Views"). Both lists are sorted by name.
        /// GetFilters() returns ids only, so this resolves each one.
        /// </summary>
        private void PopulateFilters(View scopeView)
        {
            // Ids from GetFilters that don't resolve to a ParameterFilterElement are dropped.
            var filters = scopeView != null
                ? scopeView.GetFilters()
                    .Select(id => _doc.GetElement(id) as ParameterFilterElement)
                    .Where(f => f != null)
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement))
                    .Cast<ParameterFilterElement>().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            cmbFilters.ItemsSource       = filters;
            cmbFilters.DisplayMemberPath = "Name";
            // With no filters nothing is selected, and Apply Filter then asks the user to select
            // one.
            cmbFilters.SelectedIndex     = filters.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Filters each line to the elements that satisfy the selected parameter filter's criteria
        /// (document-wide, not view-scoped — visibility/override settings live on a View, not on
        /// the ParameterFilterElement), then re-checks the Send box per line purely from that match
        /// count (matched > 0 → check, else uncheck).
        /// </summary>
        private void BtnApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _lineElementIds == null) return;
            if (!(cmbFilters.SelectedItem is ParameterFilterElement filter))
            {
                VELVERENDialog.ShowInfo("Select a filter first.", "Apply Filter");
                return;
            }
            CommitGrids();

            ElementFilter elementFilter = filter.GetElementFilter();
            int includedLineCount = 0;
            foreach (LineRow row in _lines)
            {
                List<ElementId> matched = new List<ElementId>();
                // A line with no ids in _lineElementIds gets an empty match and ends up unchecked.
                if (_lineElementIds.TryGetValue(row.LineId, out var ids) && ids.Count > 0)
                {
                    // The collector is limited to this line's own ids, so only those are tested
                    // against the filter. If the filter can't be evaluated for the line, the line
                    // is treated as matching nothing.
                    try { matched = new FilteredElementCollector(_doc, ids).WherePasses(elementFilter).ToElementIds().ToList(); }
                    catch { matched = new List<ElementId>(); }
                }
                // Each apply replaces the row's previous match from either button. A view match
                // and a filter match never combine, since both start from the full _lineElementIds
                // list. Every Send box is rewritten, discarding manual checks.
                row.MatchedElementIds = matched;        // null = "no filter applied"; [] = applied but nothing matched
                row.MatchedCount      = matched.Count;
                bool include = matched.Count > 0;
                row.IsIncluded        = include;
                if (include) includedLineCount++;
            }

            UpdateGroupLineCounts();
            if (includedLineCount == 0)
                VELVERENDialog.ShowInfo($"No line has an element matching filter \"{filter.Name}\" — every line was unchecked.",
                                   "Apply Filter");
        }

        /// <summary>
        /// Companion to <see cref="BtnApplyFilter_Click"/> — restricts each line to the element IDs
        /// actually visible in a chosen view, then re-checks per line the same way (visible
        /// count > 0 → check, else uncheck). "All Views" (View == null) is not a valid input here —
        /// it has no notion of one visible set.
        /// </summary>
        private void BtnApplyView_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _lineElementIds == null) return;
            var option = cmbViews.SelectedItem as ViewOption;
            if (option?.View == null)
            {
                VELVERENDialog.ShowInfo("Select a specific view first (not \"All Views\").", "Apply View");
                return;
            }
            CommitGrids();
            View view = option.View;

            HashSet<ElementId> visibleIds;
            // Collecting with the view id yields the elements visible in that view, with element
            // types excluded. If this fails, no row has been changed yet.
            try { visibleIds = new HashSet<ElementId>(new FilteredElementCollector(_doc, view.Id).WhereElementIsNotElementType().ToElementIds()); }
            catch
            {
                VELVERENDialog.ShowWarning($"Could not read visible elements for view \"{view.Name}\".", "Apply View");
                return;
            }

            int includedLineCount = 0;
            foreach (LineRow row in _lines)
            {
                List<ElementId> matched = new List<ElementId>();
                if (_lineElementIds.TryGetValue(row.LineId, out var ids) && ids.Count > 0)
                    matched = ids.Where(id => visibleIds.Contains(id)).ToList();
                row.MatchedElementIds = matched;
                row.MatchedCount      = matched.Count;
                bool include = matched.Count > 0;
                row.IsIncluded        = include;
                if (include) includedLineCount++;
            }

            UpdateGroupLineCounts();
            if (includedLineCount == 0)
                VELVERENDialog.ShowInfo($"No line has an element visible in view \"{view.Name}\" — every line was unchecked.",
                                   "Apply View");
        }

        /// <summary>
        /// Candidate parameter names for the label dropdown — union of parameter names across
        /// the first 40 element IDs of the extracted lines (bounded so a huge extraction can't
        /// make the dialog open slowly). Sorted alphabetically, case-insensitive, de-duplicated.
        /// </summary>
        private List<string> GetCandidateParameterNames()
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_lineElementIds == null || _doc == null) return names.ToList();

            const int sampleCap = 40;
            // Takes the first 40 ids in dictionary enumeration order across all lines. When the
            // first lines are large, the names may come from only one or two of them.
            foreach (ElementId id in _lineElementIds.Values.SelectMany(v => v).Take(sampleCap))
            {
                Element element;
                try { element = _doc.GetElement(id); }
                catch { continue; }
                if (element == null) continue;
                foreach (Parameter param in element.Parameters)
                {
                    string name = param?.Definition?.Name;
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
            }
            return names.ToList();
        }

        // Sentinel item in cmbLabelParam for restoring each line's original display name.
        private const string LineNameSentinel = "— Line Name (default) —";
        private readonly Dictionary<string, string> _originalDisplayNames;

        /// <summary>
        /// Relabels each LineRow's LineName from the chosen element parameter — the first element
        /// in the line's element list that has a non-empty value wins; falls back to the line's
        /// original display name when no element in the line has that parameter set. Purely a
        /// display change here: the stable LineId stays untouched.
        /// </summary>
        private void CmbLabelParam_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_doc == null || _lineElementIds == null) return;
            string paramName = cmbLabelParam.SelectedItem as string;
            if (string.IsNullOrEmpty(paramName)) return;

            if (paramName == LineNameSentinel)
            {
                foreach (LineRow row in _lines)
                    if (_originalDisplayNames.TryGetValue(row.LineId, out string orig)) row.LineName = orig;
                return;
            }

            foreach (LineRow row in _lines)
            {
                string resolved = null;
                if (_lineElementIds.TryGetValue(row.LineId, out var ids))
                {
                    foreach (ElementId id in ids)
                    {
                        Element element;
                        try { element = _doc.GetElement(id); }
                        catch { continue; }
                        Parameter param = element?.LookupParameter(paramName);
                        if (param == null) continue;
                        // String parameters give their raw text; other storage types give their
                        // formatted display value.
                        string val = param.StorageType == StorageType.String
                            ? param.AsString() : param.AsValueString();
                        if (!string.IsNullOrWhiteSpace(val)) { resolved = val; break; }
                    }
                }
                // Fallback order is the parameter value, then the original display name, then the
                // label the row already shows.
                row.LineName = !string.IsNullOrWhiteSpace(resolved)
                    ? resolved
                    : (_originalDisplayNames.TryGetValue(row.LineId, out string fallback) ? fallback : row.LineName);
            }
        }

        /// <summary>
        /// Clearing and re-adding keeps the same LineRow objects and their PropertyChanged
        /// subscriptions; only Order is rewritten.
        /// </summary>
        private void ResetLines(List<LineRow> ordered)
        {
            _lines.Clear();
            foreach (LineRow row in ordered) _lines.Add(row);
            Renumber();
            UpdateGroupLineCounts();
        }

        /// <summary>
        /// Column sorting is disabled in the grid, so collection order is the order the user sees.
        /// </summary>
        private void Renumber()
        {
            for (int i = 0; i < _lines.Count; i++) _lines[i].Order = i + 1;
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();   // read the DataGrid edits (quotation numbers/ranges/group nos/order) BEFORE validating
            UpdateGroupLineCounts();

            List<LineRow> included = _lines.Where(x => x.IsIncluded).ToList();
            if (included.Count == 0)
            {
                VELVERENDialog.ShowWarning("At least one line must be included in the SAP export. " +
                                      "Re-check 'Send' for the lines you want to send.", "Validation Error");
                return;
            }

            // The group count comes from the Group Numbers grid only; txtGroupCount is not read
            // here.
            int numberOfGroups = _groups.Count;
            var errors        = new List<string>();
            var quotationNums = new List<string>();
            for (int i = 0; i < _groups.Count; i++)
            {
                string qNum = _groups[i].QuotationNumber?.Trim() ?? "";
                if (string.IsNullOrEmpty(qNum))
                    errors.Add($"Group {i + 1}: Quotation number cannot be empty.");
                quotationNums.Add(qNum);
            }

            // Only checked lines must have GroupNo in 1..group count; unchecked lines are not
            // validated.
            foreach (LineRow row in included)
                if (row.GroupNo < 1 || row.GroupNo > numberOfGroups)
                    errors.Add($"Line \"{row.LineName}\": Group No. is invalid (must be 1–{numberOfGroups}).");

            var quotationGroups = new List<QuotationGroup>();
            for (int i = 0; i < _groups.Count; i++)
                quotationGroups.Add(new QuotationGroup { GroupIndex = i + 1, QuotationNumber = quotationNums[i], LineIds = new List<string>() });
            // Lines with an out-of-range GroupNo are left out here, and the error added above
            // stops the confirm anyway.
            foreach (LineRow row in included)
                if (row.GroupNo >= 1 && row.GroupNo <= numberOfGroups)
                    quotationGroups[row.GroupNo - 1].LineIds.Add(row.LineId);

            // Every group needs at least one checked line, so more groups than checked lines
            // always fails here.
            for (int i = 0; i < quotationGroups.Count; i++)
                if (quotationGroups[i].LineIds.Count == 0)
                    errors.Add($"Group {i + 1} ('{quotationNums[i]}') has no included lines — assign at least one line, or reduce the group count.");

            if (errors.Count > 0)
            {
                VELVERENDialog.ShowWarning("Please fix the following errors:\n\n" + string.Join("\n", errors), "Validation Error");
                return;
            }

            // OrderedLineIds follows grid order and holds only checked lines. CustomLineNames
            // carries the label currently shown, which may come from a parameter.
            OrderedLineIds   = included.Select(x => x.LineId).ToList();
            CustomLineNames  = included.ToDictionary(x => x.LineId, x => x.LineName);
            QuotationGroups  = quotationGroups;
            // Filter-derived per-line element lists — only lines a filter was actually applied to
            // get an entry; any line absent here falls back to its full model group at export time.
            LineElementOverrides = included
                .Where(x => x.MatchedElementIds != null)
                .ToDictionary(x => x.LineId, x => x.MatchedElementIds, StringComparer.OrdinalIgnoreCase);
            // The result properties are set only on a successful confirm; after Cancel they stay
            // null.
            DialogResult     = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private sealed class LineRow : INotifyPropertyChanged
        {
            private int    _order;
            private string _lineName;
            private int    _groupNo;
            private int?   _matchedCount;

            public int    Order        { get => _order;    set => Set(ref _order,    value); }
            public string LineId       { get; set; }
            public string LineName     { get => _lineName; set => Set(ref _lineName, value); }
            public int    ElementCount { get; set; }
            public int    GroupNo      { get => _groupNo;  set => Set(ref _groupNo,  value); }
            public bool   IsIncluded   { get => _isIncluded; set => Set(ref _isIncluded, value); }
            /// <summary>null = no filter applied (every line defaults to included);
            /// non-null = the selected filter's matched-element count for this line.</summary>
            public int?   MatchedCount { get => _matchedCount; set => Set(ref _matchedCount, value); }
            /// <summary>The exact element IDs that satisfied the selected filter. Only set when a
            /// filter/view was actually applied — null means "no filter for this line", i.e. fall
            /// back to the line's full model group at export time.</summary>
            public List<ElementId> MatchedElementIds { get; set; }

            private bool _isIncluded = true;

            public event PropertyChangedEventHandler PropertyChanged;
            private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
            {
                // Assigning a property its current value raises nothing, so setting the same
                // GroupNo again triggers no recount.
                if (Equals(field, value)) return;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private sealed class GroupRow : INotifyPropertyChanged
        {
            private string _quotationNumber;
            private string _range;
            private int    _lineCount;

            /// <summary>
            /// Equals the row's position + 1 as built by RebuildGroups. Apply Ranges and Confirm
            /// both treat _groups[i] as group i+1.
            /// </summary>
            public int    GroupIndex       { get; set; }              // 1-based, fixed per row
            public string QuotationNumber  { get => _quotationNumber; set => Set(ref _quotationNumber, value); }
            public string Range            { get => _range;           set => Set(ref _range, value); }
            public int    LineCount        { get => _lineCount;       set => Set(ref _lineCount, value); }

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
