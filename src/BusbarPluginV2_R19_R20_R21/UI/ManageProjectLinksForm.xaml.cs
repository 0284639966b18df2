/*
 * Lists the host model's Revit links and its non-template views, and lets the user edit, for one
 * chosen link at a time, whether that link is visible and halftoned in each view. Choosing a link
 * reads each view's current state into a baseline and a working copy, both keyed by the view's
 * integer id. The checkboxes edit only the working copy. On Apply, every view where the two differ
 * becomes a LinkViewSettingsChange, and the caller reads these from PendingChanges after the
 * dialog closes. Search boxes and bulk buttons act only on the rows currently shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Autodesk.Revit.DB;

using BusbarPluginV2_R19_R20_R21.Commands;

using Grid = System.Windows.Controls.Grid;
using Visibility = System.Windows.Visibility;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Two-column modal for managing linked-model display in this project. The left
    /// column lists every RevitLinkInstance in the host model; the right column lists
    /// the non-template views of the supported view types. Selecting a link populates
    /// the right column with a per-view Visible / Halftone toggle pair so the user can
    /// silence a link in only some of the views without touching anything in any other
    /// view. Pending changes accumulate in memory and are only handed back when the
    /// user clicks Apply — the dialog itself never writes to the model.
    /// </summary>
    public partial class ManageProjectLinksForm : Window
    {
        // ── Internal row-container types ──────────────────────────────────────
        private class LinkRow
        {
            public ElementId Id { get; set; }
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// Keeps the View object with its id so that ReadCurrentState can query the view directly,
        /// without looking it up again for each link selection.
        /// </summary>
        private class ViewRow
        {
            public ElementId Id { get; set; }
            public View View { get; set; }
            public string Name { get; set; }
            public string TypeText { get; set; }
        }

        /// <summary>
        /// A mutable pair of flags. The checkbox handlers edit the instance stored in _desiredState
        /// in place, so no write-back step is needed.
        /// </summary>
        private class ViewState
        {
            public bool Visible;
            public bool Halftone;

            /// <summary>
            /// Gives the working copy its own object; sharing the baseline instance would make
            /// every edit change the baseline too, and CountPending would then always find zero.
            /// </summary>
            public ViewState Clone()
                => new ViewState { Visible = Visible, Halftone = Halftone };
        }

        // ── Public outcome ────────────────────────────────────────────────────
        /// <summary>
        /// Pending per-view changes accumulated during the session. Empty until the
        /// user has both toggled something AND clicked Apply — Cancel sets
        /// DialogResult to false and leaves the list empty.
        /// </summary>
        public List<LinkViewSettingsChange> PendingChanges { get; private set; }
            = new List<LinkViewSettingsChange>();

        // ── State ─────────────────────────────────────────────────────────────
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Filled once in OnLoaded and never changed afterwards. The search boxes filter views of
        /// these lists instead of querying the model again.
        /// </summary>
        private List<LinkRow> _allLinks = new List<LinkRow>();
        private List<ViewRow> _allViews = new List<ViewRow>();

        // Active link + per-view baseline (read from Revit at link-selection time)
        // and the user's working copy. Compared at Apply time to emit only the diffs.
        private LinkRow _activeLink;
        /// <summary>
        /// Keyed by ElementId.IntegerValue. ApplyBtn_Click rebuilds an ElementId from the key, so
        /// the key must stay the view's integer id.
        /// </summary>
        private readonly Dictionary<int, ViewState> _initialState = new Dictionary<int, ViewState>();
        private readonly Dictionary<int, ViewState> _desiredState = new Dictionary<int, ViewState>();

        // Suppress cascade events while we rebuild list contents programmatically.
        private bool _renderingLinks;

        // ── Constructor ───────────────────────────────────────────────────────
        public ManageProjectLinksForm(Autodesk.Revit.DB.Document doc)
        {
            // Rejects a null document at once, before any collector that depends on it is built.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));

            InitializeComponent();
            // Defers collecting and rendering until the window is loaded, by which point every
            // named control created by InitializeComponent exists.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Both collections must be filled before rendering, because the render methods read
            // only _allLinks and _allViews.
            CollectLinks();
            CollectViews();
            RenderLinkList(string.Empty);
            UpdateLinkCountLabel();
            RenderViewList(string.Empty);
        }

        // ── Data collection ───────────────────────────────────────────────────
        private void CollectLinks()
        {
            // Sorts links by name, ignoring case, so "b.rvt" comes before "C.rvt".
            var links = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Select(li => new LinkRow
                {
                    Id = li.Id,
                    DisplayName = ResolveLinkDisplayName(li)
                })
                .OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _allLinks = links;
        }

        /// <summary>
        /// Never throws. It tries the instance name first, then the linked document's title, and
        /// otherwise returns a fixed placeholder.
        /// </summary>
        private string ResolveLinkDisplayName(RevitLinkInstance li)
        {
            try
            {
                var instanceName = li?.Name;
                // A blank or whitespace-only instance name is treated as missing, and the code
                // falls through to the document title.
                if (!string.IsNullOrWhiteSpace(instanceName)) return instanceName;
            }
            catch { }

            // GetLinkDocument returns null when the link is not loaded, and the null-conditional
            // chain then reaches the placeholder instead of throwing.
            try
            {
                // Fall back to the linked document's title.
                return li?.GetLinkDocument()?.Title ?? "(unnamed link)";
            }
            catch
            {
                return "(unnamed link)";
            }
        }

        private void CollectViews()
        {
            // Templates are left out because they are not views a user works in. Rows are grouped
            // by view type text and then by name.
            var views = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v != null && !v.IsTemplate && IsManageableViewType(v.ViewType))
                .Select(v => new ViewRow
                {
                    Id = v.Id,
                    View = v,
                    Name = SafeViewName(v),
                    TypeText = v.ViewType.ToString()
                })
                .OrderBy(r => r.TypeText, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _allViews = views;
        }

        // Only show view types where a link can meaningfully hold visibility.
        private static bool IsManageableViewType(ViewType t)
        {
            // Any view type not listed here, such as schedules or sheets, never appears in the
            // right column.
            switch (t)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.Elevation:
                case ViewType.ThreeD:
                case ViewType.DraftingView:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Detail:
                case ViewType.Walkthrough:
                case ViewType.Rendering:
                    return true;
                default:
                    return false;
            }
        }

        private static string SafeViewName(View v)
        {
            // Covers both a null view and a Name getter that throws, so one broken view cannot
            // stop the list from being built.
            try { return v?.Name ?? "(unnamed view)"; } catch { return "(unnamed view)"; }
        }

        // ── Rendering ─────────────────────────────────────────────────────────
        private void RenderLinkList(string filterTerm)
        {
            // Clearing Items and setting SelectedItem both raise SelectionChanged. The flag makes
            // the handler ignore these events, so the active link's baseline and edits are not
            // wiped.
            _renderingLinks = true;
            linkListBox.Items.Clear();

            var term = filterTerm;
            // Matching is a case-insensitive substring test, so "arch" matches
            // "Site_Architecture".
            var links = string.IsNullOrWhiteSpace(term)
                ? _allLinks
                : _allLinks.Where(r => (r.DisplayName ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            foreach (var link in links)
            {
                // The Tag holds the LinkRow object itself, and the reselection below depends on
                // that same reference.
                linkListBox.Items.Add(new ListBoxItem
                {
                    Content = new TextBlock
                    {
                        Text = link.DisplayName,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    Tag = link,
                    Padding = new Thickness(12, 6, 12, 6),
                    ToolTip = $"Link: {link.DisplayName}\nClick to manage per-view visibility and halftone."
                });
            }

            // Keep the active link selected if it survived the filter.
            linkListBox.SelectedItem = linkListBox.Items.Cast<ListBoxItem>().FirstOrDefault(i => i.Tag == _activeLink);
            // If the active link was filtered out, the selection becomes empty while the flag is
            // set. _activeLink and its edits therefore remain in place.
            _renderingLinks = false;
        }

        private void UpdateLinkCountLabel()
        {
            var total = _allLinks?.Count ?? 0;
            // Uses the singular form only when the count is exactly 1; zero gives "0 links".
            linkCountLabel.Text = total == 1 ? "1 link" : $"{total} links";
        }

        private void LinkListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised by RenderLinkList's own rebuild, so only a real user selection
            // resets the state.
            if (_renderingLinks) return;

            // The selection is null when the user clears it. Both dictionaries are then left empty
            // and the view pane shows no rows.
            var item = linkListBox.SelectedItem as ListBoxItem;
            _activeLink = item?.Tag as LinkRow;

            // Drop per-view state from the previous link selection — the new link has
            // its own visibility/halftone baseline and user edits start from zero.
            _initialState.Clear();
            _desiredState.Clear();

            if (_activeLink == null)
            {
                selectedLinkLabel.Text = "(no link selected)";
                selectedLinkLabel.Foreground = (System.Windows.Media.Brush)FindResource("VELVERENTextLightBrush");
                RenderViewList(string.Empty);
                UpdatePendingLabel();
                UpdateViewCountLabel(0, 0);
                return;
            }

            selectedLinkLabel.Text = _activeLink.DisplayName;
            selectedLinkLabel.Foreground = (System.Windows.Media.Brush)FindResource("VELVERENTextDarkBrush");

            // Read the current per-view visibility/halftone for the active link before
            // the user starts editing — the diff at Apply-time is computed against
            // these baselines, so capture them now.
            foreach (var view in _allViews)
            {
                // Reads every view, not just the filtered ones, so views hidden by the search
                // still get a baseline and can be shown later.
                var current = ReadCurrentState(view.View, _activeLink.Id);
                var key = view.Id.IntegerValue;
                _initialState[key] = current;
                // The initial and desired states start out equal, so a new selection shows zero
                // pending changes.
                _desiredState[key] = current.Clone();
            }

            RenderViewList(viewSearchBox.Text ?? string.Empty);
            UpdatePendingLabel();
        }

        private ViewState ReadCurrentState(View view, ElementId linkId)
        {
            // These defaults are kept whenever a read fails. A view whose state cannot be read
            // therefore shows as visible and not halftoned.
            var state = new ViewState { Visible = true, Halftone = false };

            // Visible: if the link element can't be resolved, treat it as visible.
            try
            {
                var linkEl = _doc.GetElement(linkId);
                // IsHidden reports the element's hidden state in the given view; the stored
                // Visible value is its inverse.
                if (linkEl != null) state.Visible = !linkEl.IsHidden(view);
            }
            catch { }

            // Halftone is a per-view override, not a global link property — read it
            // out of the view's ElementOverrides for the link id.
            try
            {
                var overrides = view.GetElementOverrides(linkId);
                if (overrides != null) state.Halftone = overrides.Halftone;
            }
            catch { }

            return state;
        }

        // ── View list rendering and interaction ───────────────────────────────
        private void RenderViewList(string filterTerm)
        {
            // Clearing first means rows are always rebuilt from _desiredState, so edits made to
            // rows that a search hid are shown again when those rows come back.
            viewListBox.Items.Clear();

            var term = filterTerm;
            var views = string.IsNullOrWhiteSpace(term)
                ? _allViews
                : _allViews.Where(r =>
                        (r.Name  ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (r.TypeText ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

            // With no active link, the pane stays empty and the labels and bulk buttons are reset.
            if (_activeLink == null)
            {
                UpdateViewCountLabel(0, 0);
                UpdateBulkControls();
                return;
            }

            var visibleCount = 0;
            // Rows are displayed by name first, which differs from the type-first order in
            // _allViews.
            foreach (var v in views.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                                   .ThenBy(r => r.TypeText))
            {
                var key = v.Id.IntegerValue;
                // A view missing from _desiredState gets a default state whose Visible flag is
                // false. Because its checkbox handlers find no entry, edits to that row are
                // dropped.
                var desired = _desiredState.TryGetValue(key, out var s) ? s : new ViewState();

                if (desired.Visible) visibleCount++;

                viewListBox.Items.Add(BuildViewRowItem(v, desired));
            }

            UpdateViewCountLabel(views.Count, visibleCount);
            UpdateBulkControls();
        }

        private ListBoxItem BuildViewRowItem(ViewRow row, ViewState desired)
        {
            var grid = new Grid { Margin = new Thickness(8, 5, 8, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Both checkboxes carry the ViewRow in Tag, and the handlers use it to find the entry
            // in _desiredState.
            var visibleCb = new CheckBox
            {
                IsChecked       = desired.Visible,
                Tag             = row,
                VerticalAlignment = VerticalAlignment.Center,
                Margin          = new Thickness(0, 0, 10, 0),
                ToolTip         = "Tick → link visible in this view. " +
                                  "Untick → link hidden in this view (View » Hide Elements)."
            };
            // Handlers are attached after IsChecked is set in the initializer, so building a row
            // does not fire them.
            visibleCb.Checked   += VisibleCb_Changed;
            visibleCb.Unchecked += VisibleCb_Changed;
            Grid.SetColumn(visibleCb, 0);
            grid.Children.Add(visibleCb);

            var namePanel = new TextBlock
            {
                Text              = $"{row.Name} ({row.TypeText})",
                FontSize          = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = TextTrimming.CharacterEllipsis,
                ToolTip           = $"View: {row.Name}\nType: {row.TypeText}"
            };
            Grid.SetColumn(namePanel, 1);
            grid.Children.Add(namePanel);

            var halftoneCb = new CheckBox
            {
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x85, 0x88, 0x8B)),
                Content    = "Halftone",
                IsChecked  = desired.Halftone,
                Tag        = row,
                FontSize   = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(12, 0, 0, 0),
                ToolTip    = "Draw the link with the per-view halftone effect — equivalent to " +
                             "the Halftone column in Revit's Visibility/Graphics Overrides dialog."
            };
            halftoneCb.Checked   += HalftoneCb_Changed;
            halftoneCb.Unchecked += HalftoneCb_Changed;
            Grid.SetColumn(halftoneCb, 2);
            grid.Children.Add(halftoneCb);

            // The visibility checkbox must stay the first child of the grid, because
            // VisibleCheckboxes and ApplyToRowVisibleCheckbox find it by index 0.
            return new ListBoxItem
            {
                Content                = grid,
                Padding                = new Thickness(0),
                Focusable              = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
        }

        private void VisibleCb_Changed(object sender, RoutedEventArgs e)
        {
            // Writes straight into the shared ViewState instance. Bulk buttons reach this handler
            // too, because each checkbox whose value changes raises Checked or Unchecked.
            if (!(sender is CheckBox cb) || !(cb.Tag is ViewRow row)) return;
            var key = row.Id.IntegerValue;
            if (!_desiredState.TryGetValue(key, out var s)) return;
            s.Visible = cb.IsChecked.GetValueOrDefault();
            RefreshAggregates();
        }

        private void HalftoneCb_Changed(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.Tag is ViewRow row)) return;
            var key = row.Id.IntegerValue;
            if (!_desiredState.TryGetValue(key, out var s)) return;
            s.Halftone = cb.IsChecked.GetValueOrDefault();
            RefreshAggregates();
        }

        /// <summary>
        /// Counts only the rows currently shown, so the label reports the filtered subset, while
        /// the pending count covers every view of the link.
        /// </summary>
        private void RefreshAggregates()
        {
            var checkboxes = VisibleCheckboxes().ToList();
            var visible = checkboxes.Count(cb => cb.IsChecked.GetValueOrDefault());
            UpdateViewCountLabel(checkboxes.Count, visible);
            UpdatePendingLabel();
            UpdateBulkControls();
        }

        /// <summary>
        /// Relies on the child order set in BuildViewRowItem; rows without a grid, or whose first
        /// child is not a checkbox, are skipped.
        /// </summary>
        private IEnumerable<CheckBox> VisibleCheckboxes()
        {
            // The visibility CheckBox is the first child of the Grid in each ListBoxItem.
            return viewListBox.Items.Cast<ListBoxItem>()
                .Select(item => item.Content as Grid)
                .Where(grid => grid != null && grid.Children.Count > 0)
                .Select(grid => grid.Children[0])
                .OfType<CheckBox>();
        }

        /// <summary>
        /// The bulk buttons are enabled only when a link is selected and at least one row is shown.
        /// </summary>
        private void UpdateBulkControls()
        {
            var checkboxes = VisibleCheckboxes().ToList();
            var hasLink    = _activeLink != null && checkboxes.Count > 0;

            selectAllBtn.IsEnabled   =
            selectNoneBtn.IsEnabled  =
            invertBtn.IsEnabled      = hasLink;

            // Header tri-state mirrors the right-pane semantics: visible-on, mixed, off.
            var visibleCount = checkboxes.Count(cb => cb.IsChecked.GetValueOrDefault());
            // Three-way header state: 5 of 5 checked gives true, 3 of 5 gives null
            // (indeterminate), and 0 of 5 gives false.
            selectAllBtn.IsChecked = hasLink && visibleCount > 0
                ? (visibleCount == checkboxes.Count ? true : (bool?)null)
                : false;
        }

        private void UpdateViewCountLabel(int total, int visible)
        {
            // The label is empty while no link is selected, whatever counts are passed in.
            viewCountLabel.Text = _activeLink == null
                ? string.Empty
                : $"{visible} visible / {total} view(s) shown";
        }

        private void UpdatePendingLabel()
        {
            var pending = CountPending();
            pendingLabel.Text = pending == 0
                ? string.Empty
                : $"{pending} pending change{(pending == 1 ? "" : "s")}";
            // Apply stays disabled until at least one flag differs from its baseline.
            applyBtn.IsEnabled = pending > 0;
        }

        /// <summary>
        /// Counts changed flags, not changed views: a view whose visibility and halftone both
        /// changed counts as 2, although Apply emits one change for it.
        /// </summary>
        private int CountPending()
        {
            var changed = 0;
            foreach (var kv in _desiredState)
            {
                if (!_initialState.TryGetValue(kv.Key, out var initial)) continue;
                // Setting a flag back to its original value removes it from the count, because the
                // comparison is always against the baseline.
                if (initial.Visible   != kv.Value.Visible)   changed++;
                if (initial.Halftone  != kv.Value.Halftone)  changed++;
            }
            return changed;
        }

        // ── Search handlers ───────────────────────────────────────────────────
        private void LinkSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only when the text is empty; whitespace hides the placeholder
            // but does not filter the list.
            var text = (sender as TextBox)?.Text ?? string.Empty;
            linkSearchPlaceholder.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Visible : Visibility.Collapsed;
            RenderLinkList(text);
        }

        private void ViewSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = (sender as TextBox)?.Text ?? string.Empty;
            viewSearchPlaceholder.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Visible : Visibility.Collapsed;
            RenderViewList(text);
        }

        // ── Bulk buttons (operate on the currently filtered subset) ───────────
        private void SelectAllBtn_Click(object sender, RoutedEventArgs e) =>
            BulkSetVisibility(selectAllBtn.IsChecked.GetValueOrDefault());

        private void SelectNoneBtn_Click(object sender, RoutedEventArgs e) =>
            BulkSetVisibility(false);

        /// <summary>
        /// Each shown row's visibility checkbox is flipped, and its Checked or Unchecked handler
        /// updates _desiredState and the labels.
        /// </summary>
        private void InvertBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_activeLink == null) return;

            foreach (var item in viewListBox.Items)
            {
                ApplyToRowVisibleCheckbox(item, cb =>
                {
                    cb.IsChecked = !cb.IsChecked.GetValueOrDefault();
                });
            }
        }

        /// <summary>
        /// Acts only on the rendered rows, so views hidden by the view search keep their current
        /// desired visibility.
        /// </summary>
        private void BulkSetVisibility(bool target)
        {
            if (_activeLink == null) return;

            foreach (var item in viewListBox.Items)
            {
                ApplyToRowVisibleCheckbox(item, cb => cb.IsChecked = target);
            }
        }

        /// <summary>
        /// Skips any item that does not have the expected item, grid and checkbox structure,
        /// instead of throwing.
        /// </summary>
        private static void ApplyToRowVisibleCheckbox(object item, Action<CheckBox> action)
        {
            if (!(item is ListBoxItem lbi)) return;
            if (!(lbi.Content is Grid grid)) return;
            if (grid.Children.Count == 0) return;
            if (grid.Children[0] is CheckBox cb) action(cb);
        }

        // ── Apply / Cancel ────────────────────────────────────────────────────
        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt on every Apply, so only the diffs of the currently active link are returned;
            // edits to a previously selected link were cleared when the selection changed.
            PendingChanges = new List<LinkViewSettingsChange>();

            if (_activeLink != null)
            {
                // Emit only the diffs against the baseline.
                foreach (var kv in _desiredState)
                {
                    if (!_initialState.TryGetValue(kv.Key, out var initial)) continue;

                    var desired       = kv.Value;
                    var visibleChanged   = initial.Visible  != desired.Visible;
                    var halftoneChanged  = initial.Halftone != desired.Halftone;
                    if (!visibleChanged && !halftoneChanged) continue;

                    // Null means "leave as is". For example, a baseline of visible and not
                    // halftoned, with halftone ticked, gives Visible = null and Halftone = true.
                    PendingChanges.Add(new LinkViewSettingsChange
                    {
                        LinkId    = _activeLink.Id,
                        ViewId    = new ElementId(kv.Key),
                        Visible   = visibleChanged   ? (bool?)desired.Visible  : null,
                        Halftone  = halftoneChanged  ? (bool?)desired.Halftone : null
                    });
                }
            }

            // Setting DialogResult is how a caller that used ShowDialog learns that Apply, not
            // Cancel, closed the window.
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // PendingChanges is left as it was, which is empty because only Apply fills it.
            DialogResult = false;
            Close();
        }
    }
}
