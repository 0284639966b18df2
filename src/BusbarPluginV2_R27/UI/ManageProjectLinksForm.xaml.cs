/*
 * Lets the user pick one linked model in the current Revit document and stage per-view visibility
 * and halftone settings for it, without changing the document here. On load it collects link
 * instances and qualifying views once. Choosing a link snapshots each view's current state into
 * two dictionaries keyed by the view id's numeric value, and checkbox handlers edit only the
 * desired copy. Search boxes re-render either list from the cached collections, while counts, the
 * pending label and the bulk buttons are recomputed from the rendered checkboxes and the
 * dictionaries. Apply turns the differences into PendingChanges and closes with DialogResult true;
 * Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Commands;
using Grid = System.Windows.Controls.Grid;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// Code-behind for the Manage Project Links form.
    ///
    /// Two-list layout: the left list holds the searchable project links;
    /// selecting one repopulates the right list with every non-template,
    /// manageable view, each row carrying a Visible checkbox (tick → show
    /// in this view, untick → hide) and a Halftone toggle that matches the
    /// in-Revit VisibilityGraphicsOverrides halftone column.
    /// </summary>
    public partial class ManageProjectLinksForm : Window
    {
        private readonly Document _doc;
        private List<LinkRow> _allLinks = new List<LinkRow>();
        private List<ViewRow> _allViews = new List<ViewRow>();
        /// <summary>
        /// The link whose views are shown on the right, or null when nothing is selected; list
        /// rendering and bulk actions do nothing for views while it is null.
        /// </summary>
        private LinkRow? _activeLink;
        /// <summary>
        /// Both dictionaries are keyed by ElementId.Value of a view and are refilled together
        /// whenever the selected link changes, so each key in one also exists in the other.
        /// </summary>
        private readonly Dictionary<long, ViewState> _initialState = new Dictionary<long, ViewState>();
        private readonly Dictionary<long, ViewState> _desiredState = new Dictionary<long, ViewState>();
        /// <summary>
        /// Set while RenderLinkList rebuilds the link list, because clearing items and restoring
        /// the selection raise SelectionChanged, which would otherwise wipe the staged edits of the
        /// active link.
        /// </summary>
        private bool _renderingLinks;

        /// <summary>
        /// Rebuilt only by Apply; stays empty after Cancel or when no link was selected.
        /// </summary>
        public List<LinkViewSettingsChange> PendingChanges { get; private set; } = new List<LinkViewSettingsChange>();

        public ManageProjectLinksForm(Document doc)
        {
            // Fails fast on a null document, since collection, element lookup and state reads all
            // go through it.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));

            InitializeComponent();
            // Collection waits for Loaded so the named controls created by InitializeComponent
            // exist before the lists are filled.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Both caches must be filled before any rendering, because the render methods only
            // filter these lists and never query the document.
            CollectLinks();
            CollectViews();
            RenderLinkList(string.Empty);
            UpdateLinkCountLabel();
            // With no link selected yet this only clears the right list, blanks the count label
            // and disables the bulk buttons.
            RenderViewList(string.Empty);
        }

        private void CollectLinks()
        {
            // Rows are sorted case-insensitively by display name, so two links with the same name
            // stay separate rows distinguished only by Id.
            _allLinks = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Select(li => new LinkRow
                {
                    Id = li.Id,
                    DisplayName = ResolveLinkDisplayName(li),
                })
                .OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private string ResolveLinkDisplayName(RevitLinkInstance li)
        {
            // Tries the instance name first, then the title of the linked document, and falls back
            // to "(unnamed link)" if both are blank, null or throw.
            try
            {
                var name = li?.Name;
                if (!string.IsNullOrWhiteSpace(name)) return name!;
            }
            catch { /* fall through to document title */ }
            try
            {
                // If no linked document is returned, the null-conditional chain ends in the
                // fallback text instead of throwing.
                return li?.GetLinkDocument()?.Title ?? "(unnamed link)";
            }
            catch
            {
                return "(unnamed link)";
            }
        }

        private void CollectViews()
        {
            // Rows are cached sorted by view type then name; RenderViewList re-sorts by name then
            // type for display.
            _allViews = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v != null && !v.IsTemplate && IsManageableViewType(v.ViewType))
                .Select(v => new ViewRow
                {
                    Id = v.Id,
                    View = v,
                    Name = SafeViewName(v),
                    TypeText = v.ViewType.ToString(),
                })
                .OrderBy(r => r.TypeText, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Filter rules:
        ///   • Skip view templates (IsTemplate = true).
        ///   • Accept the standard drawing-view families: structural,
        ///     area plan, plan, elevation, section, detail, 3D, drafting,
        ///     walkthrough, rendering.
        ///   • Reject schedules, sheets, internal views, etc. — those
        ///     wouldn't meaningfully host hide/unhide overrides or wouldn't
        ///     appear in Revit's UI as expected for a link manager.
        /// </summary>
        private static bool IsManageableViewType(ViewType t) =>
            t == ViewType.FloorPlan          ||
            t == ViewType.CeilingPlan        ||
            t == ViewType.EngineeringPlan    ||
            t == ViewType.AreaPlan           ||
            t == ViewType.Elevation          ||
            t == ViewType.Section            ||
            t == ViewType.ThreeD             ||
            t == ViewType.Detail             ||
            t == ViewType.DraftingView       ||
            t == ViewType.Walkthrough        ||
            t == ViewType.Rendering;

        private static string SafeViewName(View v)
        {
            // Reading the name can throw for some views, so any exception turns into the
            // placeholder rather than aborting the whole collection.
            try { return v?.Name ?? "(unnamed view)"; }
            catch { return "(unnamed view)"; }
        }

        private void RenderLinkList(string filterTerm)
        {
            _renderingLinks = true;
            linkListBox.Items.Clear();

            // Matching is a case-insensitive substring test, so "arch" matches "Architecture
            // Model"; a blank or whitespace term shows every link.
            var visible = string.IsNullOrWhiteSpace(filterTerm)
                ? _allLinks
                : _allLinks.Where(r => (r.DisplayName ?? string.Empty).IndexOf(filterTerm, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            foreach (var row in visible)
            {
                var item = new ListBoxItem
                {
                    Content = new TextBlock
                    {
                        Text = row.DisplayName,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    Tag = row,
                    Padding = new Thickness(12, 6, 12, 6),
                    ToolTip = $"Link: {row.DisplayName}\nClick to manage per-view visibility and halftone."
                };
                linkListBox.Items.Add(item);
            }

            // After a filter change, restore selection to the same link if
            // it's still in the visible list — otherwise leave nothing selected.
            if (_activeLink != null && visible.Contains(_activeLink))
            {
                // Matching is by reference to the LinkRow object, which works because rows are
                // created once in CollectLinks and reused across filters.
                linkListBox.SelectedItem = linkListBox.Items
                    .Cast<ListBoxItem>()
                    .FirstOrDefault(i => ReferenceEquals(i.Tag, _activeLink));
            }
            else
            {
                linkListBox.SelectedItem = null;
            }

            _renderingLinks = false;
        }

        private void UpdateLinkCountLabel()
        {
            var n = _allLinks?.Count ?? 0;
            // Counts all collected links, not just those passing the current search filter.
            linkCountLabel.Text = n == 1 ? "1 link" : $"{n} links";
        }

        private void LinkListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_renderingLinks) return;

            // Staged edits belong to the previously selected link only;
            // clear the staging dictionaries and rebuild for the new one.
            _activeLink = (linkListBox.SelectedItem as ListBoxItem)?.Tag as LinkRow;

            // Clearing before the null check means deselecting a link also discards every staged
            // edit and leaves CountPending at zero.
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

            // Snapshot the current per-view visibility + halftone for the
            // active link. This is the initial state — Apply only emits a
            // change where the desired differs.
            foreach (var view in _allViews)
            {
                // One document read per view per link selection, so with 200 views selecting a
                // link performs 200 visibility and 200 override reads.
                var snap = ReadCurrentState(view.View, _activeLink.Id);
                var key = view.Id.Value;
                _initialState[key] = snap;
                // The desired entry is a separate copy, so checkbox edits never change the
                // snapshot that Apply and CountPending compare against.
                _desiredState[key] = snap.Clone();
            }

            // Reapplies the current view search text so switching links keeps the right-hand
            // filter in place.
            RenderViewList(viewSearchBox.Text ?? string.Empty);
            UpdatePendingLabel();
        }

        private ViewState ReadCurrentState(View view, ElementId linkId)
        {
            // Starts from visible and not halftone; each try block overwrites one field only if
            // its read succeeds, so a failed read keeps that default.
            var s = new ViewState { Visible = true, Halftone = false };
            try
            {
                var link = _doc.GetElement(linkId);
                // The link counts as visible unless the instance itself is hidden in this view.
                if (link != null) s.Visible = !link.IsHidden(view);
            }
            catch { /* default visible */ }
            try
            {
                var ogs = view.GetElementOverrides(linkId);
                if (ogs != null) s.Halftone = ogs.Halftone;
            }
            catch { /* default halftone = false */ }
            return s;
        }

        private void RenderViewList(string filterTerm)
        {
            viewListBox.Items.Clear();
            int total = 0;
            int visible = 0;

            // Matches the term against either the view name or its type text, so typing "Section"
            // lists every section view as well as views with that word in their name.
            var filtered = string.IsNullOrWhiteSpace(filterTerm)
                ? _allViews
                : _allViews.Where(r =>
                    (r.Name     ?? string.Empty).IndexOf(filterTerm, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (r.TypeText ?? string.Empty).IndexOf(filterTerm, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            if (_activeLink == null)
            {
                UpdateViewCountLabel(0, 0);
                UpdateBulkControls();
                return;
            }

            // Views hidden by the filter are not rendered but keep their entries in the
            // dictionaries, so their staged edits still count as pending and are still applied.
            foreach (var row in filtered.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(r => r.TypeText))
            {
                var key = row.Id.Value;
                ViewState desired;
                // A fresh ViewState has both flags false, so a view without a snapshot would
                // render unticked.
                if (!_desiredState.TryGetValue(key, out desired)) desired = new ViewState();

                // These counts cover only the rows passing the filter, matching what
                // RefreshAggregates later counts from the rendered checkboxes.
                if (desired.Visible) visible++;
                total++;

                viewListBox.Items.Add(BuildViewRowItem(row, desired));
            }

            UpdateViewCountLabel(total, visible);
            UpdateBulkControls();
        }

        private ListBoxItem BuildViewRowItem(ViewRow row, ViewState desired)
        {
            // [0] ✓ Visible checkbox
            // [1] View name (type tag)
            // [2] Halftone checkbox
            var grid = new Grid { Margin = new Thickness(8, 5, 8, 5) };
            // The Visible checkbox must stay the first child of the grid, since VisibleCheckboxes
            // and ApplyToRowVisibleCheckbox both read Children[0].
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });               // checkbox
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // name
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });               // halftone

            var visibleCb = new CheckBox
            {
                IsChecked = desired.Visible,
                Tag = row,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                ToolTip = "Tick → link visible in this view. Untick → link hidden in this view (View » Hide Elements).",
            };
            // Both Checked and Unchecked go to the same handler, which reads IsChecked to decide
            // the new value.
            visibleCb.Checked += VisibleCb_Changed;
            visibleCb.Unchecked += VisibleCb_Changed;
            Grid.SetColumn(visibleCb, 0);
            grid.Children.Add(visibleCb);

            var nameText = new TextBlock
            {
                Text = row.Name + " (" + row.TypeText + ")",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = $"View: {row.Name}\nType: {row.TypeText}",
            };
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);

            var halftoneCb = new CheckBox
            {
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(133, 136, 139)),  // VELVERENTextLightBrush
                Content = "Halftone",
                IsChecked = desired.Halftone,
                Tag = row,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                ToolTip = "Draw the link with the per-view halftone effect — equivalent to the Halftone column in Revit's Visibility/Graphics Overrides dialog.",
            };
            halftoneCb.Checked += HalftoneCb_Changed;
            halftoneCb.Unchecked += HalftoneCb_Changed;
            Grid.SetColumn(halftoneCb, 2);
            grid.Children.Add(halftoneCb);

            // The row item itself is not focusable, so keyboard focus lands on the checkboxes
            // rather than on the list row.
            return new ListBoxItem
            {
                Content = grid,
                Padding = new Thickness(0),
                Focusable = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
        }

        private void VisibleCb_Changed(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb)) return;
            if (!(cb.Tag is ViewRow row)) return;
            var key = row.Id.Value;
            // Edits are dropped silently if the view has no staged entry, for example after the
            // link was deselected.
            if (!_desiredState.TryGetValue(key, out var desired)) return;
            desired.Visible = cb.IsChecked == true;
            // Bulk actions set many checkboxes in turn, so this recount runs once for each
            // checkbox whose value actually changes.
            RefreshAggregates();
        }

        private void HalftoneCb_Changed(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb)) return;
            if (!(cb.Tag is ViewRow row)) return;
            var key = row.Id.Value;
            if (!_desiredState.TryGetValue(key, out var desired)) return;
            desired.Halftone = cb.IsChecked == true;
            RefreshAggregates();
        }

        private void RefreshAggregates()
        {
            var checkboxes = VisibleCheckboxes().ToList();
            int total = checkboxes.Count;
            // Counts only rendered rows, so with a filter active the label shows, for example, "3
            // visible / 5 view(s) shown" even if more views exist.
            int vis = checkboxes.Count(cb => cb.IsChecked == true);
            UpdateViewCountLabel(total, vis);
            UpdatePendingLabel();
            UpdateBulkControls();
        }

        private IEnumerable<CheckBox> VisibleCheckboxes()
        {
            // Relies on each row's grid holding the Visible checkbox at index 0; rows without that
            // shape are skipped by OfType.
            return viewListBox.Items
                .Cast<ListBoxItem>()
                .Select(item => item.Content as Grid)
                .Where(grid => grid != null && grid.Children.Count > 0)
                .Select(grid => grid.Children[0])
                .OfType<CheckBox>();
        }

        private void UpdateBulkControls()
        {
            var checkboxes = VisibleCheckboxes().ToList();
            int total = checkboxes.Count;
            int vis = checkboxes.Count(cb => cb.IsChecked == true);
            // The bulk buttons are enabled only when a link is active and at least one view row is
            // rendered.
            bool hasActive = _activeLink != null && total > 0;
            selectNoneBtn.IsEnabled = invertBtn.IsEnabled = hasActive;
            selectAllBtn.IsEnabled = hasActive;
            // Three-state summary of the rendered rows: none ticked gives false, all ticked gives
            // true, and a mix such as 3 of 5 gives null, shown as indeterminate.
            selectAllBtn.IsChecked = hasActive
                ? (vis == 0 ? false : (vis == total ? true : (bool?)null))
                : false;
        }

        private void UpdateViewCountLabel(int total, int visible)
        {
            viewCountLabel.Text = _activeLink == null
                ? string.Empty
                : $"{visible} visible / {total} view(s) shown";
        }

        private void UpdatePendingLabel()
        {
            int n = CountPending();
            pendingLabel.Text = n switch
            {
                0 => string.Empty,
                1 => "1 pending change",
                _ => $"{n} pending changes",
            };
            applyBtn.IsEnabled = n > 0;
        }

        private int CountPending()
        {
            // Counts changed flags, not changed views: a view whose visibility and halftone both
            // differ from the snapshot adds 2 here, though Apply emits one change for it.
            int n = 0;
            foreach (var kv in _desiredState)
            {
                // Skips keys without a snapshot, which cannot occur while both dictionaries are
                // filled together.
                if (!_initialState.TryGetValue(kv.Key, out var initial)) continue;
                if (initial.Visible != kv.Value.Visible) n++;
                if (initial.Halftone != kv.Value.Halftone) n++;
            }
            return n;
        }

        private void LinkSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = (sender as TextBox)?.Text ?? string.Empty;
            linkSearchPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            // Re-rendering keeps the current link selected if it still matches, and the staged
            // view edits are untouched.
            RenderLinkList(text);
        }

        private void ViewSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = (sender as TextBox)?.Text ?? string.Empty;
            viewSearchPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            RenderViewList(text);
        }

        private void SelectAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Passes the button's checked state as read in the click handler, so the target
            // follows whatever IsChecked the toggle reports then.
            BulkSetVisibility(selectAllBtn.IsChecked == true);
        }

        private void SelectNoneBtn_Click(object sender, RoutedEventArgs e)
        {
            BulkSetVisibility(false);
        }

        private void InvertBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_activeLink == null) return;
            foreach (var item in viewListBox.Items)
            {
                // A null (unset) checkbox is treated as unticked and so becomes ticked.
                ApplyToRowVisibleCheckbox(item, cb => cb.IsChecked = !(cb.IsChecked ?? false));
            }
        }

        /// <summary>
        /// Only rows currently rendered are touched, so a search filter limits the bulk change to
        /// the matching views.
        /// </summary>
        private void BulkSetVisibility(bool target)
        {
            if (_activeLink == null) return;
            foreach (var item in viewListBox.Items)
            {
                // Setting IsChecked fires VisibleCb_Changed, which updates the desired state, so
                // bulk edits go through the same staging path as clicks.
                ApplyToRowVisibleCheckbox(item, cb => cb.IsChecked = target);
            }
        }

        private static void ApplyToRowVisibleCheckbox(object item, Action<CheckBox> action)
        {
            if (!(item is ListBoxItem li)) return;
            if (!(li.Content is Grid grid)) return;
            if (grid.Children.Count == 0) return;
            if (grid.Children[0] is CheckBox cb) action(cb);
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // A new list each time, so a repeated Apply never accumulates changes from a previous
            // call.
            PendingChanges = new List<LinkViewSettingsChange>();

            if (_activeLink != null)
            {
                foreach (var kv in _desiredState)
                {
                    if (!_initialState.TryGetValue(kv.Key, out var initial)) continue;
                    var desired = kv.Value;

                    bool visChanged  = initial.Visible  != desired.Visible;
                    bool haltChanged = initial.Halftone != desired.Halftone;
                    if (!visChanged && !haltChanged) continue;

                    // Exactly one change per view that differs; an unchanged property is left null
                    // so that only the edited setting is carried.
                    PendingChanges.Add(new LinkViewSettingsChange
                    {
                        LinkId     = _activeLink.Id,
                        ViewId     = new ElementId(kv.Key),
                        Visible    = visChanged  ? (bool?)desired.Visible  : null,
                        Halftone   = haltChanged ? (bool?)desired.Halftone : null,
                    });
                }
            }

            // Apply closes with a true result even when the change list is empty, for example when
            // no link was selected.
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // A false result leaves PendingChanges as it was; the staged edits are discarded with
            // the form.
            DialogResult = false;
            Close();
        }

        /// <summary>Display row for a link instance in the left list.</summary>
        private class LinkRow
        {
            /// <summary>
            /// Set once in CollectLinks; the null-forgiving initializers only satisfy nullable
            /// checks until then.
            /// </summary>
            public ElementId Id { get; set; } = null!;
            public string DisplayName { get; set; } = null!;
        }

        /// <summary>Display row for a view in the right list, plus the
        /// View itself so the link's current visibility and halftone can
        /// be read per view when a link is selected.</summary>
        private class ViewRow
        {
            public ElementId Id { get; set; } = null!;
            /// <summary>
            /// Kept so ReadCurrentState can query this view directly when a link is selected,
            /// without looking it up again.
            /// </summary>
            public View View { get; set; } = null!;
            public string Name { get; set; } = null!;
            public string TypeText { get; set; } = null!;
        }

        /// <summary>Per-view visibility + halftone holder. One entry in
        /// <see cref="_initialState"/> (the snapshot read when the user
        /// selected the link) and one in <see cref="_desiredState"/> (the
        /// current checkbox state). Apply compares the two and emits a
        /// LinkViewSettingsChange only for entries where either boolean
        /// drifted.</summary>
        private class ViewState
        {
            public bool Visible;
            public bool Halftone;
            /// <summary>
            /// Copies both flags into a new instance, so changing the copy leaves the original
            /// snapshot as read.
            /// </summary>
            public ViewState Clone() => new ViewState { Visible = Visible, Halftone = Halftone };
        }
    }
}
