/*
 * A Revit dialog that lists saved busbar projects and their lines in a tree, shows details for
 * whatever is selected, and lets the user save unsaved model lines into the active project, insert
 * saved lines into the model, or delete lines and projects. On load and on refresh it reads the
 * active project from ActiveProjectContext and builds one tree node per cached project, fetching
 * that project's lines through ApiService. It then marks as unsaved every supplied model line
 * whose name is missing from the active project's saved names. Two guard flags, _suppressSelect
 * and _updatingFilters, stop selection and checkbox changes made in code from re-entering their
 * own handlers. Insertion is passed to an external event and closes the window, while saves and
 * deletes rebuild the tree from the server.
 */
using Autodesk.Revit.UI;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Control = System.Windows.Controls.Control;
using TextBox = System.Windows.Controls.TextBox;

namespace BusbarPluginV2_R27.UI
{
    public partial class SavedProjectsForm : Window
    {
        /// <summary>
        /// Single service instance used for every fetch, save and delete the window makes.
        /// </summary>
        private readonly ApiService _api = new ApiService();
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Model lines keyed by line name, with the line's JSON content as value; never null after
        /// construction, because a missing argument is replaced by an empty dictionary.
        /// </summary>
        private readonly Dictionary<string, string> _modelLines;

        /// <summary>
        /// Copied from ActiveProjectContext by LoadActiveProjectInfo; null means no project is
        /// active, which leaves the unsaved-line list empty and blocks saving.
        /// </summary>
        private int? _activeProjectId;
        /// <summary>
        /// Set while code changes the newLinesList selection, so that list's SelectionChanged
        /// handler does not overwrite the detail panel the tree has just filled.
        /// </summary>
        private bool _suppressSelect;
        /// <summary>
        /// Shared re-entrancy guard: it silences the project filter handler while the combo is
        /// rebuilt, and the checkbox handlers while checkbox states are set in code.
        /// </summary>
        private bool _updatingFilters;

        // Active project's saved line names (to find truly unsaved lines).
        private readonly HashSet<string> _activeSavedLineNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Multi-select state for the unsaved (model) lines — no list checkboxes in XAML.
        private readonly HashSet<string> _checkedNewLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Node tags are plain typed data (no anonymous-type property access in events).
        public class ProjectNodeData
        {
            /// <summary>
            /// Project id kept as text; delete parses it back with int.TryParse, and the filter
            /// combo compares it with its string tags.
            /// </summary>
            public string ProjectId { get; set; }
            public string ProjectName { get; set; }
            public string ProjectNumber { get; set; }
            public string Description { get; set; }
            public string CreatedDate { get; set; }
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// Data behind a saved line node or an unsaved list row; unsaved rows carry an empty LineId
        /// and IsUnsaved set to true.
        /// </summary>
        public class LineNodeData
        {
            public string LineId { get; set; }
            public string LineName { get; set; }
            /// <summary>
            /// Raw JSON of the line, rendered by PopulateContent and passed unchanged to insertion.
            /// </summary>
            public string Content { get; set; }
            public string CreatedDate { get; set; }
            public bool IsUnsaved { get; set; }
        }

        public SavedProjectsForm(UIApplication uiApp, Dictionary<string, string> modelLines = null)
        {
            _uiApp = uiApp;
            _modelLines = modelLines ?? new Dictionary<string, string>();
            InitializeComponent();
            // Loading waits for the Loaded event, so the XAML controls exist before any data is
            // put into them.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// async void because it is an event handler, so any loading exception has no caller to
        /// reach; it is caught here and shown in an error dialog.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadActiveProjectInfo();
                // Must finish before ShowNewLines, because it fills _activeSavedLineNames, which
                // decides which model lines count as unsaved.
                await LoadAllProjectsAsync();
                ShowNewLines();   // Start on unsaved lines (nothing selected).
            }
            catch (Exception ex)
            { VELVERENDialog.ShowError("Could not load saved projects:\n" + ex.Message, "Saved Projects"); }
        }

        private void LoadActiveProjectInfo()
        {
            _activeProjectId = ActiveProjectContext.ActiveProjectId;
            string name = ActiveProjectContext.ActiveProjectName;
            // Example: name "Plant A" with id 12 shows "Plant A  ·  Id 12"; a blank name shows
            // "(none selected)" even when an id is set.
            activeProjectText.Text = string.IsNullOrWhiteSpace(name)
                ? "(none selected)"
                : name + (_activeProjectId.HasValue ? $"  ·  Id {_activeProjectId}" : "");
        }

        /// <summary>Loads all saved projects (active one first, auto-expanded) + its lines.</summary>
        private async Task LoadAllProjectsAsync()
        {
            projectsTree.Items.Clear();
            HideAllActions();
            detailList.Items.Clear();
            ShowEmptyHint();
            // Cleared before refilling, so names from a previous load or from a deleted line do
            // not hide model lines that are now unsaved.
            _activeSavedLineNames.Clear();

            // Projects come from the local cache in PluginDataStore, not from the API, so a
            // refresh must first reload that cache through ReloadProjectsCacheAsync; only each
            // project's lines are fetched here.
            var projects = PluginDataStore.PluginProjects;
            if (projects == null || projects.Count == 0)
            { RebuildProjectFilter(); return; }

            // Active project first so it is the default view.
            var ordered = projects.Where(p => p != null)
                                  .OrderByDescending(p => _activeProjectId.HasValue && p.Id == _activeProjectId.Value)
                                  .ToList();

            // The ordering above sorts on a bool in descending order, so the active project (true)
            // comes first and the rest keep their cache order, because LINQ ordering is stable.
            foreach (var p in ordered)
            {
                bool isActive = _activeProjectId.HasValue && p.Id == _activeProjectId.Value;
                var projectNode = MakeProjectNode(ToProjectNodeData(p, isActive));
                projectNode.IsExpanded = isActive;

                // Each project's lines are awaited in turn, so load time grows with the number of
                // projects; an exception here ends the whole load and reaches the caller's catch.
                var lines = await _api.GetProjectContentsAsync(p.Id);
                foreach (var c in lines)
                {
                    projectNode.Items.Add(MakeLineNode(ToLineNodeData(c)));
                    // Names are trimmed before they are stored, and the set ignores case, so a
                    // saved "L1 " or "l1" both hide model line "L1".
                    if (isActive && !string.IsNullOrWhiteSpace(c.LineName))
                        _activeSavedLineNames.Add(c.LineName.Trim());
                }

                projectsTree.Items.Add(projectNode);
            }

            // Rebuilt after the tree so the combo lists exactly the projects now shown; the
            // empty-cache path above rebuilds it too, leaving only "All Projects".
            RebuildProjectFilter();
        }

        /// <summary>
        /// Shows model lines of the active project that are not yet saved.
        /// Lines already saved in the active project are left out.
        /// Builds multiple checkboxes for batch-save (one save button pushes all checked).
        /// </summary>
        private void ShowNewLines()
        {
            // Rows and checked names are cleared on every call, so check marks do not survive a
            // reload or a save.
            newLinesList.Items.Clear();
            _checkedNewLines.Clear();
            // Guard set so that resetting the select-all box does not run
            // SelectAllNewLines_Changed.
            _updatingFilters = true;
            selectAllNewLines.IsChecked = false;
            selectAllNewLines.IsEnabled = false;
            _updatingFilters = false;

            saveNewLinesBtn.IsEnabled = false;
            saveNewLinesBtn.Visibility = Visibility.Collapsed;
            newBadge.Visibility = Visibility.Collapsed;

            // Nothing selected state.
            if (!_activeProjectId.HasValue || _modelLines == null || _modelLines.Count == 0)
            {
                unsavedHeader.Text = "Unsaved Lines in Model";
                return;
            }

            // Same test that SaveNewLinesBtn_Click applies: the key must be non-blank and its
            // trimmed name must not be saved in the active project.
            var unsaved = _modelLines
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key)
                             && !_activeSavedLineNames.Contains(kv.Key.Trim()))
                .ToList();

            unsavedHeader.Text = unsaved.Count == 0 ? "Unsaved Lines in Model — none" : "Unsaved Lines in Model";

            if (unsaved.Count == 0)
                return;

            // Header: Select‑All  +  One checkbox per unsaved model line.
            foreach (var kv in unsaved)
            {
                // Each row's Content is its checkbox, and its Tag holds the line data that
                // NewLinesList_SelectionChanged and SelectAllNewLines_Changed read.
                var li = new ListBoxItem
                {
                    Content = CreateNewLineCheckbox(kv.Key),
                    Tag = new LineNodeData { LineId = "", LineName = kv.Key, Content = kv.Value, IsUnsaved = true }
                };
                newLinesList.Items.Add(li);
            }

            selectAllNewLines.IsEnabled = true;
            // Badge shows unsaved count.
            newCountText.Text = unsaved.Count + " unsaved line" + (unsaved.Count == 1 ? "" : "s");
            newBadge.Visibility = Visibility.Visible;
            // The save button becomes visible but stays disabled until a box is checked.
            saveNewLinesBtn.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A blank name falls back to "Project " plus the id; a default CreatedAt becomes an empty
        /// date, which later hides the Created row.
        /// </summary>
        private static ProjectNodeData ToProjectNodeData(PluginProject p, bool isActive)
        {
            return new ProjectNodeData
            {
                ProjectId = p.Id.ToString(),
                ProjectName = string.IsNullOrWhiteSpace(p.ProjectName) ? "Project " + p.Id : p.ProjectName,
                ProjectNumber = p.ProjectNumber.ToString(),
                Description = p.ProjectDescription,
                CreatedDate = p.CreatedAt == default(DateTime) ? "" : p.CreatedAt.ToString("yyyy-MM-dd"),
                IsActive = isActive,
            };
        }

        private static LineNodeData ToLineNodeData(ProjectContent c)
        {
            return new LineNodeData
            {
                LineId = c.Id.ToString(),
                LineName = c.LineName,
                Content = c.LineContent,
                CreatedDate = c.CreatedAt == default(DateTime) ? "" : c.CreatedAt.ToString("yyyy-MM-dd"),
            };
        }

        // ------------------------------------------------------------------
        // Filter by project
        // ------------------------------------------------------------------
        private void RebuildProjectFilter()
        {
            // Remembers the current filter's tag so the same project stays selected after the
            // rebuild; if that project is gone, the fallback below picks "All Projects".
            string selected = (projectFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string;

            _updatingFilters = true;
            try
            {
                projectFilterCombo.Items.Clear();
                // An empty tag means no filter.
                projectFilterCombo.Items.Add(new ComboBoxItem { Content = "All Projects", Tag = "" });

                foreach (TreeViewItem node in projectsTree.Items)
                {
                    if (node.Tag is ProjectNodeData proj)
                        projectFilterCombo.Items.Add(new ComboBoxItem { Content = proj.ProjectName, Tag = proj.ProjectId });
                }

                projectFilterCombo.SelectedItem =
                    projectFilterCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == selected)
                    ?? projectFilterCombo.Items[0];
            }
            finally
            {
                _updatingFilters = false;
            }

            // Called directly because the handler was suppressed during the rebuild; this applies
            // the restored filter to the tree once.
            ProjectFilterCombo_SelectionChanged(null, null);
        }

        private void ProjectFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also returns when the tree field is not yet connected, for example if the combo
            // raises the event while the XAML is still being loaded.
            if (_updatingFilters || projectsTree == null)
                return;

            string filter = (projectFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string;

            foreach (TreeViewItem node in projectsTree.Items)
            {
                var data = node.Tag as ProjectNodeData;
                // A blank filter shows every project; otherwise only the node whose id equals the
                // tag stays visible.
                node.Visibility = string.IsNullOrEmpty(filter) || data?.ProjectId == filter
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // Expand + select the filtered project so its contents show immediately.
                if (!string.IsNullOrEmpty(filter) && data?.ProjectId == filter)
                {
                    node.IsExpanded = true;
                    // Selecting the node raises ProjectsTree_SelectedItemChanged, which fills the
                    // detail panel with that project.
                    node.IsSelected = true;
                }
            }
        }

        private CheckBox CreateNewLineCheckbox(string name)
        {
            var cb = new CheckBox
            {
                Content = name,
                Tag = name,
                Margin = new Thickness(0, 2, 0, 2),
            };
            // Checking and unchecking both go to one handler, which reads IsChecked to tell them
            // apart.
            cb.Checked += NewLineCheckbox_Changed;
            cb.Unchecked += NewLineCheckbox_Changed;
            return cb;
        }

        private void NewLineCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            // Skips changes made in code by SelectAllNewLines_Changed, which maintains the set
            // itself.
            if (_updatingFilters) return;

            var cb = sender as CheckBox;
            // The line name is read from the checkbox Tag set in CreateNewLineCheckbox.
            var name = cb?.Tag as string;
            if (name == null) return;

            if (cb.IsChecked == true)
                _checkedNewLines.Add(name);
            else
                _checkedNewLines.Remove(name);

            // Keep the header checkbox in sync without re-entrancy.
            _updatingFilters = true;
            try
            {
                // Three-state header: none checked gives false, all rows checked gives true, and a
                // partial set gives null. Example: 2 of 5 checked shows the dash.
                selectAllNewLines.IsChecked = _checkedNewLines.Count == 0
                    ? false
                    : _checkedNewLines.Count == newLinesList.Items.Count
                        ? true
                        : (bool?)null;   // indeterminate shows a dash
            }
            finally
            {
                _updatingFilters = false;
            }

            // Save button enabled when something is checked.
            saveNewLinesBtn.IsEnabled = _checkedNewLines.Count > 0;

            // Keep the parent ListBoxItem selected so the surface shows its row as active.
            var li = ItemsControl.ContainerFromElement(newLinesList, cb) as ListBoxItem;
            // Selecting the row raises NewLinesList_SelectionChanged, so checking a line also
            // shows its content.
            if (li != null) li.IsSelected = true;
        }

        private void SelectAllNewLines_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingFilters) return;
            // Anything other than true, including the null partial state, is treated as
            // uncheck-all.
            bool all = selectAllNewLines.IsChecked == true;
            _updatingFilters = true;
            try
            {
                // The set is rebuilt from the rows rather than patched, so afterwards it matches
                // the boxes exactly.
                _checkedNewLines.Clear();
                foreach (ListBoxItem listItem in newLinesList.Items)
                {
                    if (listItem.Content is CheckBox cb)
                    {
                        var data = listItem.Tag as LineNodeData;
                        if (data == null) continue;
                        // Setting IsChecked raises each row's Checked or Unchecked event, which
                        // the guard turns into a no-op.
                        cb.IsChecked = all;
                        if (all) _checkedNewLines.Add(data.LineName);
                    }
                }
            }
            finally
            {
                _updatingFilters = false;
            }
            saveNewLinesBtn.IsEnabled = _checkedNewLines.Count > 0;
        }

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the reload so repeated clicks cannot start overlapping loads; the
            // finally block re-enables it even after a failure.
            refreshBtn.IsEnabled = false;
            try
            {
                // Refreshes the project cache from the server first, since LoadAllProjectsAsync
                // reads projects only from that cache.
                await ReloadProjectsCacheAsync();
                LoadActiveProjectInfo();
                await LoadAllProjectsAsync();
                ShowNewLines();
            }
            catch (Exception ex)
            { VELVERENDialog.ShowError("Could not refresh saved projects:\n" + ex.Message, "Saved Projects"); }
            finally
            { refreshBtn.IsEnabled = true; }
        }

        private static TreeViewItem MakeProjectNode(ProjectNodeData data)
        {
            var node = new TreeViewItem
            {
                Header = data.IsActive ? "★  " + data.ProjectName + "   (active)" : data.ProjectName,
                Tag = data
            };
            // The active project gets bold dark-blue text in addition to the star and "(active)"
            // in its header.
            if (data.IsActive)
            {
                node.FontWeight = FontWeights.SemiBold;
                node.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 58, 95));
            }
            return node;
        }

        private static TreeViewItem MakeLineNode(LineNodeData data)
        {
            return new TreeViewItem { Header = data.LineName, Tag = data };
        }

        // ------------------------------------------------------------------
        // Selection / detail
        // ------------------------------------------------------------------
        private void ProjectsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Ignores events raised while another handler changes selection in code.
            if (_suppressSelect) return;

            HideAllActions();
            detailList.Items.Clear();

            // A null NewValue, as after the tree is cleared, leaves the empty hint showing.
            if (!(e.NewValue is TreeViewItem item))
            { ShowEmptyHint(); return; }

            // Mirror Unsaved-Model-Lines: clear the other list's selection to free space.
            _suppressSelect = true;
            // Clearing the list selection would raise NewLinesList_SelectionChanged; the flag
            // keeps it from replacing the panel this handler is about to fill.
            newLinesList.SelectedIndex = -1;
            _suppressSelect = false;

            emptyHint.Visibility = Visibility.Collapsed;

            if (item.Tag is ProjectNodeData proj)
            {
                detailTitle.Text = proj.ProjectName + (proj.IsActive ? "   (active)" : "");
                // The line count is the node's number of child items, that is, the lines fetched
                // at load.
                detailSubtitle.Text = "Project · " + item.Items.Count + " saved line" + (item.Items.Count == 1 ? "" : "s");
                PopulateProjectProperties(proj, item.Items.Count);
                // Delete is offered only for non-active projects; DeleteSavedProjectBtn_Click
                // checks the same rule again against the live context.
                insertProjectBtn.Visibility = Visibility.Visible;   // insert all lines of this project
                // Active project is never deletable — the Revit Insert button still works.
                if (!proj.IsActive)
                    deleteProjectBtn.Visibility = Visibility.Visible;
            }
            else if (item.Tag is LineNodeData line)
            {
                detailTitle.Text = line.LineName;
                detailSubtitle.Text = "Saved line" + (string.IsNullOrWhiteSpace(line.CreatedDate) ? "" : " · " + line.CreatedDate);
                PopulateContent(line.Content);
                loadLineBtn.Visibility = Visibility.Visible;
                // Load and delete act on the tree's current selection, which these buttons assume
                // is this saved line.
                deleteLineBtn.Visibility = Visibility.Visible;
            }
        }

        private void NewLinesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelect) return;
            // Returns early when the selection is cleared, so the panel keeps whatever the tree
            // selection put there.
            if (!(newLinesList.SelectedItem is ListBoxItem li) || !(li.Tag is LineNodeData data)) return;

            HideAllActions();
            detailList.Items.Clear();
            emptyHint.Visibility = Visibility.Collapsed;

            detailTitle.Text = data.LineName;
            // Unsaved rows get no action buttons because HideAllActions ran above and none is
            // shown again.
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
            // A number of "0" is treated as unset, like a blank one, so no Project Number row
            // appears.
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

        /// <summary>Renders one busbar line: name + module code, then its children; an array lists product name + id per element.</summary>
        private void PopulateContent(string jsonContent)
        {
            // Blank content leaves the panel empty, with no parse attempt.
            detailList.Items.Clear();
            if (string.IsNullOrWhiteSpace(jsonContent)) return;

            try
            {
                JToken root = JToken.Parse(jsonContent);

                // An array is a flat list of elements, each shown with its ProductName and Id; a
                // missing key renders as empty text.
                if (root is JArray arr)
                {
                    for (int j = 0; j < arr.Count; j++)
                        detailList.Items.Add($"Element {j + 1}: {arr[j]["ProductName"]} (ID: {arr[j]["Id"]})");
                }
                else if (root is JObject)
                {
                    // The counter numbers nodes in depth-first order across the whole tree and is
                    // passed by ref, so children continue the parent's count.
                    int counter = 0;
                    AddContentNode(root, 0, ref counter);
                }
            }
            catch { /* keep empty on parse failure */ }
        }

        private void AddContentNode(JToken node, int depth, ref int counter)
        {
            counter++;
            // The name falls back from ProductName to MODUL_KODU to type, and finally to
            // "Element".
            string name = node["ProductName"]?.ToString() ?? node["MODUL_KODU"]?.ToString() ?? node["type"]?.ToString() ?? "Element";
            string code = node["MODUL_KODU"]?.ToString();

            // Three spaces per level. Example: a root with one child prints "1. name" and then "
            // 2. name", with the code added in brackets when present.
            string indent = new string(' ', depth * 3);
            detailList.Items.Add($"{indent}{counter}. {name}" + (string.IsNullOrWhiteSpace(code) ? "" : "   [" + code + "]"));

            if (node["children"] is JArray children)
                foreach (var child in children)
                    AddContentNode(child, depth + 1, ref counter);
        }

        // ------------------------------------------------------------------
        private async void SaveNewLinesBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without an active project there is no id to save into, so nothing is sent.
            if (!_activeProjectId.HasValue)
            {
                VELVERENDialog.ShowWarning("No active project to save the lines into.", "Save Lines");
                return;
            }

            // Checked unsaved lines of the active project (by name, not already saved).
            var toSave = _modelLines
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key)
                             && !_activeSavedLineNames.Contains(kv.Key.Trim())
                             && _checkedNewLines.Contains(kv.Key))
                .ToList();
            // The query above applies the unsaved test as well as the checked set, so a name that
            // became saved after the list was built is not sent again.
            if (toSave.Count == 0)
            { VELVERENDialog.ShowInfo("Select one or more unsaved lines to save.", "Save Lines"); return; }

            // One item per checked line, all sent in a single request to the active project.
            var items = toSave.Select(kv => new AddProjectContentDto
            {
                ProjectId = _activeProjectId.Value,
                LineName = kv.Key,
                LineContent = kv.Value,
            }).ToList();

            try
            {
                saveNewLinesBtn.IsEnabled = false;
                var saved = await _api.AddProjectContentsAsync(items);
                // The count uses the returned list when there is one, and otherwise the number
                // sent.
                VELVERENDialog.ShowSuccess($"{(saved?.Count ?? items.Count)} line(s) saved.", "Save Lines");
                // Reloading and then calling ShowNewLines adds the newly saved names to
                // _activeSavedLineNames, so they drop out of the unsaved list, which also clears
                // the checked set.
                await LoadAllProjectsAsync();
                ShowNewLines();
            }
            catch (Exception ex)
            { VELVERENDialog.ShowError("Failed to save the lines:\n" + ex.Message, "Save Lines"); }
            finally
            { saveNewLinesBtn.IsEnabled = _checkedNewLines.Count > 0; }
        }

        /// <summary>Re-creates the selected saved LINE in the active project (pulls it into the model).</summary>
        private void LoadActiveLineBtn_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when a saved line node is selected; project nodes and blank content are
            // ignored.
            if (!(projectsTree.SelectedItem is TreeViewItem sel) || !(sel.Tag is LineNodeData line)) return;
            if (string.IsNullOrWhiteSpace(line.Content)) return;

            RaiseInsert(new List<string> { line.Content });
        }

        /// <summary>Inserts ALL saved lines of the selected project into the active project.</summary>
        private void InsertSavedProjectBtn_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem projectNode = projectsTree.SelectedItem as TreeViewItem;
            // When a child line is selected, its parent project is used, so the whole project is
            // inserted.
            if (projectNode != null && !(projectNode.Tag is ProjectNodeData))
                projectNode = projectNode.Parent as TreeViewItem;   // selected a child line → use its project
            InsertAllLinesOf(projectNode);
        }

        private void InsertAllLinesOf(TreeViewItem projectNode)
        {
            if (projectNode == null) return;

            // Collects the JSON of each child line node in tree order, skipping blank contents.
            var contents = projectNode.Items.OfType<TreeViewItem>()
                .Select(i => (i.Tag as LineNodeData)?.Content)
                .Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            if (contents.Count == 0)
            { VELVERENDialog.ShowInfo("This project has no saved lines to insert.", "Insert"); return; }

            RaiseInsert(contents);
        }

        /// <summary>Hands a list of JSON line contents to the Revit ExternalEvent (creates them in the project).</summary>
        private void RaiseInsert(List<string> contents)
        {
            // Event is null when no handler was registered; the dialog then stays open.
            if (SavedProjectsInsertHandler.Event == null)
            { VELVERENDialog.ShowWarning("The insert service is not available. Please restart Revit.", "Insert"); return; }

            // Only one event instance exists (singleton), so hand over the single source of truth and raise once.
            SavedProjectsInsertHandler.Instance.LineContentsJson = contents;
            SavedProjectsInsertHandler.Event.Raise();
            // Closing right after Raise does not wait for the insert; the handler runs when Revit
            // processes the event.
            Close();    // let the Revit Insert / Update handler do the actual pull
        }

        // ------------------------------------------------------------------
        // Delete (lines + projects)
        // ------------------------------------------------------------------
        private async void DeleteActiveLineBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(projectsTree.SelectedItem is TreeViewItem sel) || !(sel.Tag is LineNodeData line)) return;
            // LineId is the server id as text; an empty id from an unsaved row fails to parse, so
            // nothing is deleted.
            if (!int.TryParse(line.LineId, out int id)) return;

            if (VELVERENDialog.ShowQuestion("Delete the busbar line \"" + line.LineName + "\"?\nThis cannot be undone.", "Delete Line") != VELVERENDialog.DialogResult.Yes)
                return;

            try
            {
                // A false result and an exception both end in an error dialog, and the tree is
                // left unchanged.
                bool ok = await _api.DeleteProjectContentAsync(id);
                if (ok)
                {
                    // After success the tree is rebuilt from the server and the detail panel is
                    // reset, since the selected node no longer exists.
                    await LoadAllProjectsAsync();
                    ShowNewLines();
                    HideAllActions();
                    ShowEmptyHint();
                    detailList.Items.Clear();
                }
                else VELVERENDialog.ShowError("Failed to delete the line. Please try again.", "Delete Line");
            }
            catch (Exception ex)
            { VELVERENDialog.ShowError("Failed to delete the line:\n" + ex.Message, "Delete Line"); }
        }

        private async void DeleteSavedProjectBtn_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem projectNode = projectsTree.SelectedItem as TreeViewItem;
            // Accepts either a project node or a line node, in which case the line's parent
            // project is used.
            var proj = projectNode?.Tag as ProjectNodeData
                       ?? (projectNode?.Parent as TreeViewItem)?.Tag as ProjectNodeData;
            if (proj == null || !int.TryParse(proj.ProjectId, out int pid)) return;

            // Checks the live active project id, not the node's IsActive flag from load time.
            if (ActiveProjectContext.ActiveProjectId.HasValue && ActiveProjectContext.ActiveProjectId.Value == pid)
            { VELVERENDialog.ShowWarning("Cannot delete the active project. Switch to another project first.", "Delete Project"); return; }

            if (VELVERENDialog.ShowQuestion("Delete the project \"" + proj.ProjectName + "\" and ALL its saved lines?\nThis cannot be undone.", "Delete Project") != VELVERENDialog.DialogResult.Yes)
                return;

            try
            {
                // Lines are deleted first and the project second; only the project deletion's
                // result decides whether an error is shown.
                await _api.DeleteProjectContentsAsync(pid);
                bool ok = await _api.DeletePluginProjectAsync(pid);
                if (!ok) { VELVERENDialog.ShowError("Failed to delete the project. Please try again.", "Delete Project"); return; }

                // The cache is reloaded so the deleted project is gone from PluginDataStore before
                // the tree is rebuilt from it.
                await ReloadProjectsCacheAsync();
                await LoadAllProjectsAsync();
                ShowNewLines();
                HideAllActions();
                ShowEmptyHint();
                detailList.Items.Clear();
            }
            catch (Exception ex)
            { VELVERENDialog.ShowError("Failed to delete the project:\n" + ex.Message, "Delete Project"); }
        }

        /// <summary>Reloads the user's plugin projects into the cache (after delete / refresh).</summary>
        private async Task ReloadProjectsCacheAsync()
        {
            // Errors are swallowed, so a failed reload leaves the previous cache and the caller
            // goes on with it.
            try
            {
                // Without a user id the cache is left as it is.
                int userId = PluginDataStore.PluginUserInfo?.Id ?? 0;
                if (userId == 0) return;
                // The app id is stored as text and must parse as an integer; otherwise no reload
                // happens.
                if (int.TryParse(PluginDataStore.CurrentPluginInfo?.Id, out int appId))
                    await _api.LoadPluginProjectsAsync(userId, appId);
            }
            catch { /* non-fatal */ }
        }
    }
}
