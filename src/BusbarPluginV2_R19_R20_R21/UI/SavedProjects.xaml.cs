/*
 * Shows the user's saved busbar projects in a Revit window. On load it reads the active project
 * from the shared context and fetches each cached project's saved lines from the API into a
 * TreeView. It then compares the caller's snapshot of model lines against the active project's
 * saved line names, by trimmed, case-insensitive name, to list what is still unsaved. Selecting a
 * tree node or an unsaved row fills one shared detail panel and shows only the matching action
 * buttons. Ticked unsaved lines are posted to the active project, and insert actions hand line
 * JSON to an external event handler and close the window. Every reload must rebuild the tree
 * before calling ShowNewLines, because ShowNewLines reads the saved-name set that the tree load
 * fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Modeless saved-projects manager.
    ///   ★ the active project is shown at the top of the window.
    ///   ★ "Unsaved Lines in Model" lists model lines not yet saved to the
    ///     active project (empty when there's nothing unsaved).
    ///   ★ the TreeView shows every project (active one highlighted) with its
    ///     saved lines, plus a project dropdown to filter the tree.
    /// </summary>
    public partial class SavedProjectsForm : Window
    {
        private readonly UIApplication _uiApp;
        /// <summary>
        /// One API client per window; every fetch, save and delete in this form goes through it.
        /// </summary>
        private readonly ApiService _api = new ApiService();
        /// <summary>
        /// Name to content JSON snapshot given at construction. It is never null after the
        /// constructor and is never refreshed, so Refresh recomputes unsaved lines against the same
        /// snapshot.
        /// </summary>
        private readonly Dictionary<string, string> _modelLines;
        /// <summary>
        /// Trimmed names of the lines saved to the active project, filled only by
        /// LoadAllProjectsAsync. Because it ignores case, model key "line a " and saved name "Line
        /// A" count as the same line.
        /// </summary>
        private readonly HashSet<string> _activeSavedLineNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names of the unsaved rows the user has ticked, stored untrimmed exactly as the snapshot
        /// keys are, which is what SaveNewLinesBtn_Click matches them against.
        /// </summary>
        private readonly HashSet<string> _checkedNewLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Copied from the shared context by LoadActiveProjectInfo; null hides the unsaved list and
        /// blocks saving.
        /// </summary>
        private int? _activeProjectId;
        private bool _suppressSelect;   // guards panel visibility during programmatic sync
        private bool _updatingFilters; // guards checkbox/filter event chains

        // -- tree item tags -------------------------------------------------

        public class ProjectNodeData
        {
            /// <summary>
            /// Tag payload for top-level tree nodes. The id is kept as text because the filter
            /// combo compares it with string tags and the delete handler parses it back with
            /// int.TryParse.
            /// </summary>
            public string ProjectId { get; set; }
            public string ProjectName { get; set; }
            public string ProjectNumber { get; set; }
            public string Description { get; set; }
            public string CreatedDate { get; set; }
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// Tag payload for saved line nodes and for unsaved list rows; unsaved rows carry an empty
        /// LineId and IsUnsaved set.
        /// </summary>
        public class LineNodeData
        {
            public string LineId { get; set; }
            public string LineName { get; set; }
            /// <summary>
            /// Raw line JSON, rendered by PopulateContent and passed unchanged to the insert
            /// handler.
            /// </summary>
            public string Content { get; set; }
            public string CreatedDate { get; set; }
            public bool IsUnsaved { get; set; }
        }

        // -- ctor / lifecycle ------------------------------------------------

        /// <param name="modelLines">
        /// Optional snapshot of busbar lines currently in the Revit model
        /// (name → content JSON). Any line not already saved to the active
        /// project appears under "Unsaved Lines in Model".
        /// </param>
        public SavedProjectsForm(UIApplication uiApp, Dictionary<string, string> modelLines = null)
        {
            _uiApp = uiApp;
            // A null snapshot becomes an empty dictionary, which simply leaves the unsaved list
            // empty.
            _modelLines = modelLines ?? new Dictionary<string, string>();
            InitializeComponent();
            // Loading waits for Loaded so that the named controls created by InitializeComponent
            // exist before they are filled.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// async void because it is an event handler, so the try/catch here is the only place that
        /// load errors are reported to the user.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Order matters: the active id must be set before the tree load marks the active
                // project and gathers its saved names, and ShowNewLines needs those names.
                LoadActiveProjectInfo();
                await LoadAllProjectsAsync();
                ShowNewLines();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Could not load saved projects:\n" + ex.Message, "Saved Projects");
            }
        }

        private void LoadActiveProjectInfo()
        {
            _activeProjectId = ActiveProjectContext.ActiveProjectId;
            var name = ActiveProjectContext.ActiveProjectName;
            // Example: name "Plant A" with id 12 shows "Plant A  ·  Id 12". A blank name shows
            // "(none selected)" even when an id is set.
            activeProjectText.Text = string.IsNullOrWhiteSpace(name)
                ? "(none selected)"
                : name + (_activeProjectId.HasValue ? $"  ·  Id {_activeProjectId}" : "");
        }

        // -- data load -------------------------------------------------------

        private async Task LoadAllProjectsAsync()
        {
            // Tree, buttons, details and the saved-name set are all reset before refetching, so a
            // reload never keeps nodes or names from a line deleted since the last load.
            projectsTree.Items.Clear();
            HideAllActions();
            detailList.Items.Clear();
            ShowEmptyHint();
            _activeSavedLineNames.Clear();

            // Projects come from the shared cache, not the API; this form refreshes that cache
            // only through ReloadProjectsCacheAsync.
            var projects = PluginDataStore.PluginProjects;
            if (projects == null || projects.Count == 0)
            {
                // Rebuilt even when there are no projects, so the filter falls back to just "All
                // Projects".
                RebuildProjectFilter();
                return;
            }

            // active project first, so it's visible without scrolling
            var ordered = projects.Where(p => p != null)
                                  .OrderByDescending(p => _activeProjectId.HasValue && p.Id == _activeProjectId.Value)
                                  .ToList();

            // OrderByDescending on a bool puts true first and is stable, so the active project
            // leads while the others keep their cache order.
            foreach (var p in ordered)
            {
                bool isActive = _activeProjectId.HasValue && p.Id == _activeProjectId.Value;
                var projNode = MakeProjectNode(ToProjectNodeData(p, isActive));
                projNode.IsExpanded = isActive; // only the active project is open by default

                // Contents are awaited one project at a time. An exception here stops the rest of
                // the load and is reported by the calling handler.
                var contents = await _api.GetProjectContentsAsync(p.Id);
                foreach (var c in contents)
                {
                    projNode.Items.Add(MakeLineNode(ToLineNodeData(c)));
                    // Only the active project's names feed the saved-name set, so a line with the
                    // same name saved in another project still counts as unsaved.
                    if (isActive && !string.IsNullOrWhiteSpace(c.LineName))
                        _activeSavedLineNames.Add(c.LineName.Trim());
                }
                projectsTree.Items.Add(projNode);
            }

            // Rebuilt after the tree so the combo lists exactly the project nodes just added, in
            // the same order.
            RebuildProjectFilter();
        }

        /// <summary>
        /// Rebuilds the unsaved list as the snapshot minus the active project's saved names. It
        /// clears all ticks, so each reload drops the user's selection.
        /// </summary>
        private void ShowNewLines()
        {
            newLinesList.Items.Clear();
            _checkedNewLines.Clear();

            // The flag is raised so that resetting the select-all box is ignored by its change
            // handler.
            _updatingFilters = true;
            selectAllNewLines.IsChecked = false;
            selectAllNewLines.IsEnabled = false;
            _updatingFilters = false;

            saveNewLinesBtn.IsEnabled = false;
            saveNewLinesBtn.Visibility = Visibility.Collapsed;
            newBadge.Visibility = Visibility.Collapsed;

            // Without an active project there is nothing to compare against, so the list stays
            // empty and the badge and save button stay hidden.
            if (!_activeProjectId.HasValue || _modelLines == null || _modelLines.Count == 0)
            {
                unsavedHeader.Text = "Unsaved Lines in Model";
                return;
            }

            // Blank keys are skipped, and keys are trimmed only for the lookup. For example, model
            // key "L1 " against saved name "l1" is a match, so L1 is not listed.
            var unsaved = _modelLines
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key)
                          && !_activeSavedLineNames.Contains(kv.Key.Trim()))
                .ToList();

            unsavedHeader.Text = unsaved.Count == 0
                ? "Unsaved Lines in Model — none"
                : "Unsaved Lines in Model";

            if (unsaved.Count == 0) return;

            foreach (var kv in unsaved)
            {
                // Each row holds a checkbox for ticking and a LineNodeData tag, so that selecting
                // the row can show its content in the detail panel.
                newLinesList.Items.Add(new ListBoxItem
                {
                    Content = CreateNewLineCheckbox(kv.Key),
                    Tag = new LineNodeData
                    {
                        LineId = "",
                        LineName = kv.Key,
                        Content = kv.Value,
                        IsUnsaved = true
                    }
                });
            }

            selectAllNewLines.IsEnabled = true;
            // Example: a count of 1 gives "1 unsaved line" and a count of 3 gives "3 unsaved
            // lines".
            newCountText.Text = $"{unsaved.Count} unsaved line{(unsaved.Count == 1 ? "" : "s")}";
            newBadge.Visibility = Visibility.Visible;
            saveNewLinesBtn.Visibility = Visibility.Visible;
        }

        // -- model → simple data carriers -----------------------------------

        private static ProjectNodeData ToProjectNodeData(PluginProject p, bool isActive) => new ProjectNodeData
        {
            ProjectId = p.Id.ToString(),
            ProjectName = string.IsNullOrWhiteSpace(p.ProjectName) ? "Project " + p.Id : p.ProjectName,
            ProjectNumber = p.ProjectNumber.ToString(),
            Description = p.ProjectDescription,
            CreatedDate = p.CreatedAt == default ? "" : p.CreatedAt.ToString("yyyy-MM-dd"),
            IsActive = isActive
        };

        /// <summary>
        /// Flattens an API content record. A default CreatedAt becomes an empty date, which the
        /// line subtitle then leaves out.
        /// </summary>
        private static LineNodeData ToLineNodeData(ProjectContent c) => new LineNodeData
        {
            LineId = c.Id.ToString(),
            LineName = c.LineName,
            Content = c.LineContent,
            CreatedDate = c.CreatedAt == default ? "" : c.CreatedAt.ToString("yyyy-MM-dd")
        };

        // -- project filter ---------------------------------------------------

        private void RebuildProjectFilter()
        {
            // The previous choice is read before clearing so it can be restored by id. If that
            // project is gone, the combo falls back to "All Projects" at index 0.
            var selected = (projectFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // The flag is raised because Clear and the SelectedItem assignment fire
            // SelectionChanged, which would otherwise filter the tree in the middle of the
            // rebuild.
            _updatingFilters = true;
            try
            {
                projectFilterCombo.Items.Clear();
                projectFilterCombo.Items.Add(new ComboBoxItem { Content = "All Projects", Tag = "" });
                foreach (TreeViewItem node in projectsTree.Items)
                {
                    if (node.Tag is ProjectNodeData p)
                        projectFilterCombo.Items.Add(new ComboBoxItem { Content = p.ProjectName, Tag = p.ProjectId });
                }

                projectFilterCombo.SelectedItem = projectFilterCombo.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(item => (string)item.Tag == selected)
                    ?? projectFilterCombo.Items[0];
            }
            finally
            {
                _updatingFilters = false;
            }

            // The filter is applied once by hand after the flag drops, so the restored selection
            // takes effect on the new nodes.
            ProjectFilterCombo_SelectionChanged(null, null);
        }

        private void ProjectFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while a rebuild is in progress or before the tree field exists.
            if (_updatingFilters || projectsTree == null) return;
            // An empty or missing tag means "All Projects", which shows every node.
            var selected = (projectFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

            foreach (TreeViewItem node in projectsTree.Items)
            {
                var proj = node.Tag as ProjectNodeData;
                node.Visibility = (string.IsNullOrEmpty(selected) || proj?.ProjectId == selected)
                    ? Visibility.Visible : Visibility.Collapsed;

                // Picking a single project also expands and selects its node, which raises the
                // tree's selection change and fills the detail panel.
                if (!string.IsNullOrEmpty(selected) && proj?.ProjectId == selected)
                {
                    node.IsExpanded = true;
                    node.IsSelected = true;
                }
            }
        }

        // -- checkbox helpers ------------------------------------------------

        private CheckBox CreateNewLineCheckbox(string name)
        {
            // The line name doubles as the Tag, so the change handler can update the tick set
            // without reading the row's data.
            var cb = new CheckBox
            {
                Content = name,
                Tag = name,
                Margin = new Thickness(0, 2, 0, 2)
            };
            cb.Checked += NewLineCheckbox_Changed;
            cb.Unchecked += NewLineCheckbox_Changed;
            return cb;
        }

        /// <summary>
        /// Keeps the tick set, the three-state select-all box and the save button in step with a
        /// single row's checkbox.
        /// </summary>
        private void NewLineCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored while SelectAllNewLines_Changed sets the boxes in bulk, because that handler
            // rebuilds the tick set itself.
            if (_updatingFilters) return;

            var cb = sender as CheckBox;
            var name = cb?.Tag as string;
            if (name == null) return;

            if (cb.IsChecked == true)
                _checkedNewLines.Add(name);
            else
                _checkedNewLines.Remove(name);

            _updatingFilters = true;
            try
            {
                // None ticked gives false, all ticked gives true, and anything else gives null
                // (indeterminate). For example, 2 of 5 ticked gives null.
                selectAllNewLines.IsChecked = _checkedNewLines.Count == 0 ? false
                    : _checkedNewLines.Count == newLinesList.Items.Count ? true : (bool?)null;
            }
            finally
            {
                _updatingFilters = false;
            }

            // Saving needs at least one ticked line.
            saveNewLinesBtn.IsEnabled = _checkedNewLines.Count > 0;

            // still show the details panel so the user knows which line they're on
            var item = System.Windows.Controls.ItemsControl.ContainerFromElement(newLinesList, cb) as ListBoxItem;
            // ContainerFromElement walks up from the checkbox to its ListBoxItem. Selecting that
            // item runs NewLinesList_SelectionChanged, which shows that line's content.
            if (item != null) item.IsSelected = true;
        }

        /// <summary>
        /// Applies the select-all box to every row at once, with per-row handlers muted by the
        /// flag.
        /// </summary>
        private void SelectAllNewLines_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingFilters) return;

            // Only a true state ticks the rows; false or indeterminate leaves every row unticked.
            var isChecked = selectAllNewLines.IsChecked == true;

            _updatingFilters = true;
            try
            {
                // The tick set is rebuilt from the rows rather than patched, using each row's tag
                // name, which equals its checkbox Tag.
                _checkedNewLines.Clear();
                foreach (ListBoxItem item in newLinesList.Items)
                {
                    var cb = item.Content as CheckBox;
                    if (cb == null) continue;
                    var data = item.Tag as LineNodeData;
                    if (data == null) continue;

                    cb.IsChecked = isChecked;
                    if (isChecked)
                        _checkedNewLines.Add(data.LineName);
                }
            }
            finally
            {
                _updatingFilters = false;
            }

            // The save button follows the rebuilt set: enabled only if the rows ended up ticked.
            saveNewLinesBtn.IsEnabled = _checkedNewLines.Count > 0;
        }

        // -- actions ----------------------------------------------------------

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while running so a second click cannot start an overlapping reload.
            refreshBtn.IsEnabled = false;
            try
            {
                // The cache is refreshed first so that projects added or removed elsewhere appear.
                // A failed refresh is swallowed inside, and the old cache is used.
                await ReloadProjectsCacheAsync();
                LoadActiveProjectInfo();
                await LoadAllProjectsAsync();
                ShowNewLines();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Could not refresh saved projects:\n" + ex.Message, "Saved Projects");
            }
            finally
            {
                refreshBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Active projects get a star, an "(active)" suffix, semibold weight and their own
        /// foreground. Others show just the name.
        /// </summary>
        private static TreeViewItem MakeProjectNode(ProjectNodeData data)
        {
            var node = new TreeViewItem
            {
                Header = data.IsActive ? $"★  {data.ProjectName}   (active)" : data.ProjectName,
                Tag = data
            };
            if (data.IsActive)
            {
                node.FontWeight = FontWeights.SemiBold;
                node.Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x3A, 0x5F));
            }
            return node;
        }

        /// <summary>
        /// Line nodes are leaves whose header is the line name.
        /// </summary>
        private static TreeViewItem MakeLineNode(LineNodeData data)
            => new TreeViewItem { Header = data.LineName, Tag = data };

        /// <summary>
        /// Rebuilds the detail panel and buttons on each selection change. A null new value, as
        /// when the tree is cleared, shows the empty hint.
        /// </summary>
        private void ProjectsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_suppressSelect) return;
            HideAllActions();
            detailList.Items.Clear();

            var item = e.NewValue as TreeViewItem;
            if (item == null) { ShowEmptyHint(); return; }

            // clear the unsaved-lines selection so only one selection is shown
            _suppressSelect = true;
            // Setting SelectedIndex to -1 raises the list's SelectionChanged, and the flag makes
            // that handler return at once.
            newLinesList.SelectedIndex = -1;
            _suppressSelect = false;
            emptyHint.Visibility = Visibility.Collapsed;

            if (item.Tag is ProjectNodeData proj)
            {
                detailTitle.Text = proj.ProjectName + (proj.IsActive ? "   (active)" : "");
                // The saved-line count is read from the node's children; for example, 1 child
                // gives "1 saved line".
                detailSubtitle.Text = $"Project · {item.Items.Count} saved line" + (item.Items.Count == 1 ? "" : "s");
                PopulateProjectProperties(proj, item.Items.Count);
                insertProjectBtn.Visibility = Visibility.Visible;
                // Delete is not offered for the active project, and the delete handler also
                // refuses it by id.
                if (!proj.IsActive) deleteProjectBtn.Visibility = Visibility.Visible;
            }
            else if (item.Tag is LineNodeData line)
            {
                detailTitle.Text = line.LineName;
                // The date is appended only when one exists, for example "Saved line ·
                // 2020-01-31".
                detailSubtitle.Text = "Saved line" + (string.IsNullOrWhiteSpace(line.CreatedDate) ? "" : $" · {line.CreatedDate}");
                PopulateContent(line.Content);
                loadLineBtn.Visibility = Visibility.Visible;
                deleteLineBtn.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Unsaved lines get no action buttons: HideAllActions runs and none is shown again.
        /// </summary>
        private void NewLinesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns during programmatic deselection, and also when nothing is selected.
            if (_suppressSelect) return;
            var data = (newLinesList.SelectedItem as ListBoxItem)?.Tag as LineNodeData;
            if (data == null) return;

            HideAllActions();
            detailList.Items.Clear();
            emptyHint.Visibility = Visibility.Collapsed;
            detailTitle.Text = data.LineName;
            detailSubtitle.Text = "Unsaved · not yet in the cloud";
            PopulateContent(data.Content);
        }

        private void HideAllActions()
        {
            loadLineBtn.Visibility = Visibility.Collapsed;
            insertProjectBtn.Visibility = Visibility.Collapsed;
            deleteLineBtn.Visibility = Visibility.Collapsed;
            deleteProjectBtn.Visibility = Visibility.Collapsed;
        }

        private void ShowEmptyHint()
        {
            detailTitle.Text = "Select a project or line";
            detailSubtitle.Text = "";
            emptyHint.Visibility = Visibility.Visible;
        }

        private void PopulateProjectProperties(ProjectNodeData proj, int lineCount)
        {
            detailList.Items.Clear();
            detailList.Items.Add("Project Name: " + proj.ProjectName);
            // A project number of "0" is treated as unset and left out.
            if (!string.IsNullOrWhiteSpace(proj.ProjectNumber) && proj.ProjectNumber != "0")
                detailList.Items.Add("Project Number: " + proj.ProjectNumber);
            detailList.Items.Add("Busbar Lines: " + lineCount);
            if (!string.IsNullOrWhiteSpace(proj.Description))
                detailList.Items.Add("Description: " + proj.Description);
            if (!string.IsNullOrWhiteSpace(proj.ProjectId))
                detailList.Items.Add("Project Id: " + proj.ProjectId);
            if (!string.IsNullOrWhiteSpace(proj.CreatedDate))
                detailList.Items.Add("Created: " + proj.CreatedDate);
        }

        /// <summary>
        /// Clears the list first. Parse errors are swallowed, so bad JSON leaves the list empty or
        /// partly filled, and a JSON primitive adds nothing.
        /// </summary>
        private void PopulateContent(string jsonContent)
        {
            detailList.Items.Clear();
            if (string.IsNullOrWhiteSpace(jsonContent)) return;

            try
            {
                var token = JToken.Parse(jsonContent);

                // a flat JSON array of elements, or a single element with nested children
                if (token is JArray arr)
                {
                    // Array form gives one row per element from its ProductName and Id, for
                    // example "Element 1: X (ID: 7)"; a missing key prints as empty text.
                    for (int i = 0; i < arr.Count; i++)
                        detailList.Items.Add($"Element {i + 1}: {arr[i]["ProductName"]} (ID: {arr[i]["Id"]})");
                }
                else if (token is JObject)
                {
                    // The counter numbers every node across the whole tree in depth-first order,
                    // so it is passed by ref.
                    int counter = 0;
                    AddContentNode(token, 0, ref counter);
                }
            }
            catch { /* tolerate unexpected content */ }
        }

        /// <summary>Renders one saved element, then recurses into its children.</summary>
        private void AddContentNode(JToken node, int depth, ref int counter)
        {
            counter++;
            // The name falls back from ProductName to MODUL_KODU to type to "Element". The code is
            // appended whenever present, so a node named by its MODUL_KODU shows it twice.
            string name = node["ProductName"]?.ToString() ?? node["MODUL_KODU"]?.ToString() ?? node["type"]?.ToString() ?? "Element";
            string code = node["MODUL_KODU"]?.ToString();
            // Each level indents by three spaces; for example, a grandchild at depth 2 gets six.
            string indent = new string(' ', depth * 3);
            detailList.Items.Add($"{indent}{counter}. {name}" + (string.IsNullOrWhiteSpace(code) ? "" : $"   [{code}]"));

            // Recursion happens only when "children" is a JSON array; any other value is ignored.
            if (node["children"] is JArray kids)
                foreach (var child in kids)
                    AddContentNode(child, depth + 1, ref counter);
        }

        // -- save / insert / delete ------------------------------------------

        private async void SaveNewLinesBtn_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs an active project id, because every DTO is stamped with it.
            if (!_activeProjectId.HasValue)
            {
                VELVERENDialog.ShowWarning("No active project to save the lines into.", "Save Lines");
                return;
            }

            // Recomputes the unsaved set at click time and keeps only ticked keys. Lines saved
            // since the list was built are excluded, and ticked names match snapshot keys exactly,
            // ignoring case.
            var unsaved = _modelLines
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key)
                          && !_activeSavedLineNames.Contains(kv.Key.Trim())
                          && _checkedNewLines.Contains(kv.Key))
                .ToList();
            if (unsaved.Count == 0)
            {
                VELVERENDialog.ShowInfo("Select one or more unsaved lines to save.", "Save Lines");
                return;
            }

            // One DTO per ticked line, all sent in a single call.
            var items = unsaved.Select(kv => new AddProjectContentDto
            {
                ProjectId = _activeProjectId.Value,
                LineName = kv.Key,
                LineContent = kv.Value
            }).ToList();

            try
            {
                saveNewLinesBtn.IsEnabled = false;
                // Reports the count the API returned, or the requested count when the API returns
                // null.
                var saved = await _api.AddProjectContentsAsync(items);
                VELVERENDialog.ShowSuccess(
                    $"{saved?.Count ?? items.Count} line(s) saved.",
                    "Save Lines");
                // The reload refreshes the saved-name set so the new lines leave the unsaved list,
                // and ShowNewLines also clears the ticks.
                await LoadAllProjectsAsync();
                ShowNewLines();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Failed to save the lines:\n" + ex.Message, "Save Lines");
            }
            finally
            {
                // On success ShowNewLines has already cleared the ticks, so the button ends
                // disabled. On failure the ticks remain and it is enabled again.
                saveNewLinesBtn.IsEnabled = _checkedNewLines.Count > 0;
            }
        }

        private void LoadActiveLineBtn_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when a saved line node with non-blank content is selected; otherwise the
            // click does nothing.
            var data = (projectsTree.SelectedItem as TreeViewItem)?.Tag as LineNodeData;
            if (data != null && !string.IsNullOrWhiteSpace(data.Content))
                RaiseInsert(new List<string> { data.Content });
        }

        private void InsertSavedProjectBtn_Click(object sender, RoutedEventArgs e)
        {
            var node = projectsTree.SelectedItem as TreeViewItem;
            // A selected line node resolves to its parent project node, so Insert works from
            // either level.
            InsertAllLinesOf(node?.Tag is ProjectNodeData ? node : node?.Parent as TreeViewItem);
        }

        /// <summary>
        /// Inserts every saved line of the given project node.
        /// </summary>
        private void InsertAllLinesOf(TreeViewItem projectNode)
        {
            if (projectNode == null) return;

            // Lines with blank content are skipped. If none remain, the user is told instead of an
            // empty insert being raised.
            var contents = projectNode.Items.OfType<TreeViewItem>()
                .Select(i => (i.Tag as LineNodeData)?.Content)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToList();

            if (contents.Count == 0)
            {
                VELVERENDialog.ShowInfo("This project has no saved lines to insert.", "Insert");
                return;
            }

            RaiseInsert(contents);
        }

        /// <summary>Hands the line content(s) to the external event and closes the form.</summary>
        private void RaiseInsert(List<string> contents)
        {
            // Without an external event nothing is raised and the form stays open.
            if (SavedProjectsInsertHandler.Event == null)
            {
                VELVERENDialog.ShowWarning("The insert service is not available. Please restart Revit.", "Insert");
                return;
            }

            // Contents must be set before Raise, because Revit runs the handler later; the form
            // closes right after raising.
            SavedProjectsInsertHandler.Instance.LineContentsJson = contents;
            SavedProjectsInsertHandler.Event.Raise();
            Close();
        }

        private async void DeleteActiveLineBtn_Click(object sender, RoutedEventArgs e)
        {
            var data = (projectsTree.SelectedItem as TreeViewItem)?.Tag as LineNodeData;
            // Returns silently unless a line node with a numeric id is selected.
            if (data == null || !int.TryParse(data.LineId, out int lineId)) return;

            if (VELVERENDialog.ShowQuestion(
                $"Delete the busbar line \"{data.LineName}\"?\nThis cannot be undone.",
                "Delete Line", "") != VELVERENDialog.DialogResult.Yes)
                return;

            try
            {
                // On success the tree is rebuilt and the panel reset, because the deleted node no
                // longer exists. The project cache is left as it is, since only a line went away.
                if (await _api.DeleteProjectContentAsync(lineId))
                {
                    await LoadAllProjectsAsync();
                    ShowNewLines();
                    HideAllActions();
                    ShowEmptyHint();
                    detailList.Items.Clear();
                }
                else
                {
                    VELVERENDialog.ShowError("Failed to delete the line. Please try again.", "Delete Line");
                }
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Failed to delete the line:\n" + ex.Message, "Delete Line");
            }
        }

        private async void DeleteSavedProjectBtn_Click(object sender, RoutedEventArgs e)
        {
            // delete project node directly, or walk up to its parent if a child line is selected
            var item = projectsTree.SelectedItem as TreeViewItem;
            // If a line node is selected, its parent project is the one deleted.
            var data = item?.Tag as ProjectNodeData
                    ?? (item?.Parent as TreeViewItem)?.Tag as ProjectNodeData;
            if (data == null || !int.TryParse(data.ProjectId, out int pid)) return;

            // Checked against the shared context rather than _activeProjectId, so a project made
            // active after this window loaded is also protected.
            if (ActiveProjectContext.ActiveProjectId.HasValue && ActiveProjectContext.ActiveProjectId.Value == pid)
            {
                VELVERENDialog.ShowWarning("Cannot delete the active project. Switch to another project first.", "Delete Project");
                return;
            }

            if (VELVERENDialog.ShowQuestion(
                $"Delete the project \"{data.ProjectName}\" and ALL its saved lines?\nThis cannot be undone.",
                "Delete Project", "") != VELVERENDialog.DialogResult.Yes)
                return;

            try
            {
                // Lines are deleted first, then the project itself; only the result of the project
                // delete decides whether the form reloads.
                await _api.DeleteProjectContentsAsync(pid);
                bool deleted = await _api.DeletePluginProjectAsync(pid);

                if (deleted)
                {
                    // The project list changed, so the shared cache is refreshed before the tree
                    // is rebuilt from it.
                    await ReloadProjectsCacheAsync();
                    await LoadAllProjectsAsync();
                    ShowNewLines();
                    HideAllActions();
                    ShowEmptyHint();
                    detailList.Items.Clear();
                }
                else
                {
                    VELVERENDialog.ShowError("Failed to delete the project. Please try again.", "Delete Project");
                }
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Failed to delete the project:\n" + ex.Message, "Delete Project");
            }
        }

        /// <summary>Re-fetches the user's projects into the global cache so other panels refresh too.</summary>
        private async Task ReloadProjectsCacheAsync()
        {
            try
            {
                // A missing user gives 0 and a non-numeric plugin id fails TryParse; in either
                // case no request is made and the cache is left unchanged.
                int uid = PluginDataStore.PluginUserInfo?.Id ?? 0;
                if (uid == 0) return;
                if (!int.TryParse(PluginDataStore.CurrentPluginInfo?.Id, out int pluginId)) return;
                await _api.LoadPluginProjectsAsync(uid, pluginId);
            }
            catch { /* keep the previous cache on failure */ }
        }
    }
}
