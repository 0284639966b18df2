using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace BusbarPluginV2_R27.UI
{
    public partial class UserProjectsForm : Window
    {
        // Tracks what the Add/Edit Project panel is currently showing.
        // View   = panel hidden, grid visible  → initial state
        // AddNew = panel visible in "new project" mode (fields cleared)
        // Edit   = panel visible with selected row's values loaded
        private enum FormMode { View, AddNew, Edit }
        private FormMode _mode = FormMode.View;

        // Tracks which project Id is being edited (-1 = not editing).
        private int _editingProjectId = -1;

        public UserProjectsForm()
        {
            InitializeComponent();
            // The store is loaded asynchronously, so it runs on Loaded, where it can be awaited
            // without blocking window construction.
            Loaded += OnLoaded;
        }

        // ── INITIALISATION ────────────────────────────────────────────────────

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Ensure city data is loaded (in case user opened NewProject from here)
            try { await new ApiService().EnsureProjectCitiesLoadedAsync(); } catch { }

            // Populate the combo boxes with reference data
            FillComboBoxes();

            // Load the grid from the already-populated static store
            RefreshGrid();

            // Start in View mode: panel hidden, grid visible
            SetMode(FormMode.View);
        }

        // Fills the sector and country dropdown lists from their reference data.
        // When a country is selected the city list is rebuilt to match it.
        private void FillComboBoxes()
        {
            projectSectorCombo.Items.Clear();
            foreach (var s in PluginDataStore.ProjectSectors.OrderBy(x => x.SectorName))
                projectSectorCombo.Items.Add(s.SectorName);

            projectCountryCombo.Items.Clear();
            foreach (var c in PluginDataStore.ProjectCountries.OrderBy(x => x.Name))
                projectCountryCombo.Items.Add(c.Name);
        }

        // Rebuilds project city combo whenever the user picks a country.
        private void ProjectCountryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selectedCountryName = projectCountryCombo.SelectedItem?.ToString();
            var country = PluginDataStore.ProjectCountries.FirstOrDefault(c => c.Name == selectedCountryName);

            // The list is emptied before the null check, so a cleared or unknown country leaves no
            // cities. That also drops the city selection, and Save then asks for a city again.
            projectCityCombo.Items.Clear();
            if (country == null) return;

            foreach (var city in PluginDataStore.ProjectCities
                                                .Where(c => c.CountryId == country.Id)
                                                .OrderBy(c => c.Name))
                projectCityCombo.Items.Add(city.Name);
        }

        // Finds an item in a ComboBox by name and selects it (no-op if not found).
        private void SelectComboByName(ComboBox combo, string name)
        {
            // A null or empty name returns before touching the combo, so any earlier selection
            // stays.
            if (string.IsNullOrEmpty(name)) return;
            for (int i = 0; i < combo.Items.Count; i++)
                if (combo.Items[i]?.ToString() == name)
                {
                    // With duplicate names, the first matching item is selected.
                    combo.SelectedIndex = i;
                    return;
                }
        }

        // ── GRID ──────────────────────────────────────────────────────────────

        // Rebuilds the DataGrid from the already-populated static store,
        // newest projects first.
        private void RefreshGrid()
        {
            // The sort uses the DateTime. The grid column holds "yyyy-MM-dd" text, which sorts the
            // same way when the user sorts that column, e.g. "2024-02-01" before "2024-11-30".
            var list = PluginDataStore.PluginProjects
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new ProjectRow
                {
                    Id = p.Id,
                    ProjectName = p.ProjectName,
                    ProjectNumber = p.ProjectNumber,
                    ProjectCoordinator = p.ProjectCoordinator,

                    // Resolve readable names for the reference Ids
                    SectorName = PluginDataStore.ProjectSectors.FirstOrDefault(s => s.Id == p.ProjectSectorId)?.SectorName ?? "",
                    CountryName = PluginDataStore.ProjectCountries.FirstOrDefault(c => c.Id == p.ProjectCountryId)?.Name ?? "",
                    CityName = PluginDataStore.ProjectCities.FirstOrDefault(cy => cy.Id == p.ProjectCityId)?.Name ?? "",

                    ProjectDescription = p.ProjectDescription,
                    CreatedAt = p.CreatedAt.ToString("yyyy-MM-dd")
                })
                .ToList();

            // A new list replaces ItemsSource, which clears the current row selection.
            projectDataGrid.ItemsSource = list;
        }

        private void ListGridArea_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var src = e.OriginalSource as System.Windows.DependencyObject;
            while (src != null)
            {
                // Reaching a row or cell means the click was on data, so the selection is kept.
                if (src is System.Windows.Controls.DataGridRow || src is System.Windows.Controls.DataGridCell) return;
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Any other element
                // ends the walk, and the click then counts as outside the rows.
                src = (src is System.Windows.Media.Visual || src is System.Windows.Media.Media3D.Visual3D)
                        ? System.Windows.Media.VisualTreeHelper.GetParent(src) : null;
            }
            // Clearing the selection raises SelectionChanged, which hides Edit/Delete. The
            // read-only form keeps its last values because PopulateFormFromSelectedRow returns on
            // no selection.
            if (projectDataGrid.SelectedItem != null) projectDataGrid.SelectedItem = null;
        }

        private void ProjectDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The buttons are updated in every mode. Only the form refill is limited to View.
            UpdateSelectionDependentButtons();

            // Populate form only in View mode so the field values reflect the selected row
            if (_mode != FormMode.View) return;

            PopulateFormFromSelectedRow();
        }

        // Edit/Delete are offered only in View mode and only while a row is selected.
        private void UpdateSelectionDependentButtons()
        {
            // Edit and AddNew hide both buttons even when a row is still selected.
            bool hasSelection = _mode != FormMode.Edit && _mode != FormMode.AddNew
                                && projectDataGrid.SelectedItem != null;

            EditBtn.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            DeleteBtn.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── SELECTION + FORM PRE-FILL ─────────────────────────────────────────

        // Fills the form with the values of the selected row's project
        private void PopulateFormFromSelectedRow()
        {
            var row = projectDataGrid.SelectedItem as ProjectRow;
            if (row == null) return;

            // The grid row holds display strings only, so values are read from the store by Id. A
            // project missing from the store leaves the form unchanged.
            var project = PluginDataStore.PluginProjects.FirstOrDefault(p => p.Id == row.Id);
            if (project == null) return;

            // Fill form controls from the selected project
            projectNameTxt.Text = project.ProjectName;
            // A stored 0 shows as "0", not as an empty field.
            projectNumberTxt.Text = project.ProjectNumber.ToString();
            projectCoordinatorTxt.Text = project.ProjectCoordinator;
            projectDescriptionTxt.Text = project.ProjectDescription;

            // Show Created/Updated timestamps as a read-only history line
            projectHistoryTxt.Text = $"Created Time: {project.CreatedAt:yyyy-MM-dd HH:mm}   |   Updated: {project.UpdatedAt:yyyy-MM-dd HH:mm}";

            // Resolve readable names from the store and pre-select the combos
            string sectorName = PluginDataStore.ProjectSectors.FirstOrDefault(s => s.Id == project.ProjectSectorId)?.SectorName ?? "";
            string countryName = PluginDataStore.ProjectCountries.FirstOrDefault(c => c.Id == project.ProjectCountryId)?.Name ?? "";
            string cityName = PluginDataStore.ProjectCities.FirstOrDefault(c => c.Id == project.ProjectCityId)?.Name ?? "";

            projectSectorCombo.SelectedIndex = -1;
            SelectComboByName(projectSectorCombo, sectorName);
            // If the country name is already selected, SelectionChanged does not fire and the city
            // list is left as it was.
            SelectComboByName(projectCountryCombo, countryName);
            // City must come after country. Selecting a different country rebuilds the city list,
            // which would drop a city picked earlier.
            SelectComboByName(projectCityCombo, cityName);
        }

        // ── MODE TOGGLING ─────────────────────────────────────────────────────

        private void SetMode(FormMode mode)
        {
            _mode = mode;

            // Toggle form fields readonly/enabled based on mode
            bool isEditable = mode == FormMode.Edit || mode == FormMode.AddNew;
            SetFormFieldsEnabled(isEditable);

            UpdateViewState();
        }

        /// <summary>
        /// A null or empty list both lead to the empty-state layout.
        /// </summary>
        private bool HasProjects =>
            PluginDataStore.PluginProjects != null && PluginDataStore.PluginProjects.Count > 0;

        // Single source of truth for which panel is showing:
        //   – View     → table, toolbar and footer
        //   – Add/Edit → project details form headed "Create Project Form"
        //                / "Edit Project Form", and no table, toolbar or footer
        //   – Empty    → nothing but the centred "New project" button
        private void UpdateViewState()
        {
            bool editing = _mode == FormMode.Edit || _mode == FormMode.AddNew;

            projectFormHeading.Text = _mode == FormMode.Edit ? "Edit Project Form" : "Create Project Form";

            // With the table showing, the header and body sit flush under the toolbar;
            // otherwise they take their own top spacing.
            columnHeaderBar.Margin = new Thickness(24, !editing && HasProjects ? 0 : 24, 24, 0);

            projectBody.Margin = new Thickness(24, !editing && HasProjects ? 0 : 16, 24, 24);

            // In table mode the padding is owned by ProjectGrid_ScrollChanged, so it is reset only
            // when the table is hidden.
            if (editing || !HasProjects)
                columnHeaderBar.Padding = new Thickness(0);

            formPanel.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;

            if (editing)
            {
                emptyStatePanel.Visibility = Visibility.Collapsed;
                listGridArea.Visibility = Visibility.Collapsed;
                listToolbarRow.Visibility = Visibility.Collapsed;
                bottomBarRow.Visibility = Visibility.Collapsed;
            }
            else if (HasProjects)
            {
                emptyStatePanel.Visibility = Visibility.Collapsed;
                listGridArea.Visibility = Visibility.Visible;
                listToolbarRow.Visibility = Visibility.Visible;
                bottomBarRow.Visibility = Visibility.Visible;
            }
            else
            {
                // No projects → only the "New project" button, nothing else
                emptyStatePanel.Visibility = Visibility.Visible;
                listGridArea.Visibility = Visibility.Collapsed;
                listToolbarRow.Visibility = Visibility.Collapsed;
                bottomBarRow.Visibility = Visibility.Collapsed;
            }

            // OK would select from a hidden grid while a form is open, so it is disabled.
            SelectAndCloseBtn.IsEnabled = !editing;

            UpdateSelectionDependentButtons();
        }

        // Resizes the grid's own columns to match the header column widths exactly.
        // Skipped until the header has been laid out.
        private void ProjectColumns_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (projectDataGrid == null || projectColumnHeaders.ActualWidth <= 65) return;

            // Grid column i takes the width of header column i. Both must keep the same count and
            // order; four each here.
            for (int i = 0; i < projectDataGrid.Columns.Count; i++)
            {
                projectDataGrid.Columns[i].Width =
                    new DataGridLength(projectColumnHeaders.ColumnDefinitions[i].ActualWidth);
            }
        }

        // Pads the header by the vertical scrollbar width while one is showing, so the
        // header columns line up with rows that are inset by that same strip.
        private void ProjectGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = e.OriginalSource as ScrollViewer;
            // A hidden grid still raises scroll events, and those must not move the header
            // padding.
            if (scrollViewer == null || projectDataGrid.Visibility != Visibility.Visible) return;

            columnHeaderBar.Padding = new Thickness(
                0, 0,
                scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible
                    ? SystemParameters.VerticalScrollBarWidth : 0,
                0);
        }

        // Locks / unlocks all form inputs (text boxes + combos)
        private void SetFormFieldsEnabled(bool enabled)
        {
            projectNameTxt.IsReadOnly = !enabled;
            projectNumberTxt.IsReadOnly = !enabled;
            projectCoordinatorTxt.IsReadOnly = !enabled;
            projectDescriptionTxt.IsReadOnly = !enabled;

            projectSectorCombo.IsEnabled = enabled;
            projectCountryCombo.IsEnabled = enabled;
            projectCityCombo.IsEnabled = enabled;
        }

        // Clears all form controls back to blank state
        private void ClearForm()
        {
            projectNameTxt.Text = "";
            projectNumberTxt.Text = "";
            projectCoordinatorTxt.Text = "";
            projectDescriptionTxt.Text = "";
            projectHistoryTxt.Text = "";

            projectSectorCombo.SelectedIndex = -1;
            projectCountryCombo.SelectedIndex = -1;
            projectCityCombo.SelectedIndex = -1;
        }

        // ── ADD NEW ───────────────────────────────────────────────────────────
        // Opens the form panel in a blank state for entering a new project

        private void AddNewBtn_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
            // -1 means no existing project is being edited.
            _editingProjectId = -1;
            SetMode(FormMode.AddNew);
        }

        // ── EDIT ──────────────────────────────────────────────────────────────
        // Opens the form panel prefilled with the selected row

        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            var row = projectDataGrid.SelectedItem as ProjectRow;
            if (row == null)
            {
                VELVERENDialog.ShowWarning("Please select a project to edit.", "No Selection");
                return;
            }

            // The Id is stored so that Save targets this project even if the grid selection
            // changes meanwhile.
            _editingProjectId = row.Id;
            PopulateFormFromSelectedRow();
            SetMode(FormMode.Edit);
        }

        // ── DELETE ────────────────────────────────────────────────────────────
        // Confirms then calls the API to delete the selected project

        private async void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            var row = projectDataGrid.SelectedItem as ProjectRow;
            if (row == null)
            {
                VELVERENDialog.ShowWarning("Please select a project to delete.", "No Selection");
                return;
            }

            // Confirm before deleting
            var confirm = VELVERENDialog.ShowQuestion(
                "Delete project '" + row.ProjectName + "'?\nThis action cannot be undone.",
                "Confirm Delete");

            if (confirm != VELVERENDialog.DialogResult.Yes) return;

            var api = new ApiService();
            try
            {
                bool ok = await api.DeletePluginProjectAsync(row.Id);
                if (ok)
                {
                    // Re-sync the grid with the server
                    await ReloadProjectsAsync();

                    // Order matters: reload the store first, then rebuild the grid from it.
                    RefreshGrid();
                    ClearForm();
                    // This is needed after deleting the last project. HasProjects turns false and
                    // only the empty-state button should remain.
                    UpdateViewState();

                    // row.Id was captured before the reload, so it still names the deleted
                    // project.
                    if (ActiveProjectContext.ActiveProjectId == row.Id)
                        ActiveProjectContext.ClearActiveProject();
                }
                else
                {
                    VELVERENDialog.ShowErrorWithReport(
                        new Exception("DeletePluginProjectAsync returned false."),
                        "Failed to delete the project. Please try again.",
                        "Error",
                        "DeleteBtn_Click",
                        null,
                        "BBP-NET-003");
                }
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(
                    ex,
                    "Delete failed:\n\n" + ex.Message,
                    "Error",
                    "DeleteBtn_Click",
                    null,
                    "BBP-NET-003");
            }
        }

        // ── SELECT THIS PROJECT ───────────────────────────────────────────────
        // Links the selected row as the active project for this Revit session

        private void SelectAndCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            var row = projectDataGrid.SelectedItem as ProjectRow;
            if (row == null)
            {
                VELVERENDialog.ShowWarning("Please select a project first.", "No Selection");
                return;
            }

            // The display name comes from the grid row, which matches the store as of the last
            // RefreshGrid.
            ActiveProjectContext.SetActiveProject(row.Id, row.ProjectName);
            Close();
        }

        // ── CANCEL ────────────────────────────────────────────────────────────
        // Restores the read-only preview form to the selected row's values.

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Cancel from Add with no row selected leaves the typed text in place, now read-only,
            // since the refill finds no row.
            SetMode(FormMode.View);
            PopulateFormFromSelectedRow();
        }

        // ── SAVE (Add or Edit) ────────────────────────────────────────────────
        // Reads form values and calls the matching API method, then refreshes grid.

        private async void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // ── Validation ──
            if (string.IsNullOrWhiteSpace(projectNameTxt.Text))
            {
                VELVERENDialog.ShowWarning("Project Name is required.", "Validation");
                return;
            }
            // Only name, country and city are checked here. Sector, number and coordinator may be
            // left empty.
            if (projectCountryCombo.SelectedItem == null)
            {
                VELVERENDialog.ShowWarning("Country is required.", "Validation");
                return;
            }
            if (projectCityCombo.SelectedItem == null)
            {
                VELVERENDialog.ShowWarning("City is required.", "Validation");
                return;
            }

            // Resolve selected sector/country/city IDs from the static store
            var sector = PluginDataStore.ProjectSectors
                .FirstOrDefault(s => s.SectorName == projectSectorCombo.SelectedItem?.ToString());
            var country = PluginDataStore.ProjectCountries
                .FirstOrDefault(c => c.Name == projectCountryCombo.SelectedItem?.ToString());
            // The city is matched by name within the selected country. The first store entry with
            // that name supplies the Id.
            var city = PluginDataStore.ProjectCities
                .FirstOrDefault(c => c.Name == projectCityCombo.SelectedItem?.ToString() && c.CountryId == country?.Id);

            // A failed parse leaves 0. Examples: an empty field, or "3000000000", which is above
            // int.MaxValue (2147483647).
            int.TryParse(projectNumberTxt.Text, out int projectNumber);

            var api = new ApiService();

            if (_mode == FormMode.AddNew)
            {
                // ── ADD NEW PROJECT ──
                int.TryParse(PluginDataStore.CurrentPluginInfo?.Id, out int pluginId);

                var newProject = new PluginProject
                {
                    ProjectName = projectNameTxt.Text.Trim(),
                    ProjectNumber = projectNumber,
                    ProjectCoordinator = projectCoordinatorTxt.Text.Trim(),
                    ProjectDescription = projectDescriptionTxt.Text.Trim(),
                    ProjectSectorId = sector?.Id ?? 0,
                    ProjectCountryId = country?.Id ?? 0,
                    ProjectCityId = city?.Id ?? 0,
                    BimUserId = PluginDataStore.PluginUserInfo?.Id ?? 0,
                    PluginId = pluginId
                };

                PluginProject saved = await api.AddPluginProjectAsync(newProject);
                if (saved == null)
                {
                    VELVERENDialog.ShowErrorWithReport(
                        new Exception("AddPluginProjectAsync returned null."),
                        "Failed to save the project. Please try again.",
                        "Error",
                        "SaveOrUpdateProjectAsync - Add",
                        null,
                        "BBP-NET-003");
                    return;
                }
            }
            else if (_mode == FormMode.Edit)
            {
                // ── UPDATE EXISTING PROJECT ──
                var existing = PluginDataStore.PluginProjects.FirstOrDefault(p => p.Id == _editingProjectId);
                // The project was dropped from the store by a reload, so there is nothing to
                // update. It returns without a message.
                if (existing == null) return;

                existing.ProjectName = projectNameTxt.Text.Trim();
                existing.ProjectNumber = projectNumber;
                existing.ProjectCoordinator = projectCoordinatorTxt.Text.Trim();
                existing.ProjectDescription = projectDescriptionTxt.Text.Trim();
                // In Edit, a failed lookup keeps the stored Id rather than writing 0.
                existing.ProjectSectorId = sector?.Id ?? existing.ProjectSectorId;
                existing.ProjectCountryId = country?.Id ?? existing.ProjectCountryId;
                existing.ProjectCityId = city?.Id ?? existing.ProjectCityId;

                bool ok = await api.UpdatePluginProjectAsync(existing);
                if (!ok)
                {
                    VELVERENDialog.ShowErrorWithReport(
                        new Exception("UpdatePluginProjectAsync returned false."),
                        "Failed to update the project. Please try again.",
                        "Error",
                        "SaveOrUpdateProjectAsync - Update",
                        null,
                        "BBP-NET-003");
                    return;
                }

                // If editing the active project, refresh its display name too
                if (ActiveProjectContext.ActiveProjectId == existing.Id)
                    ActiveProjectContext.SetActiveProject(existing.Id, existing.ProjectName);
            }

            // ── RELOAD FROM SERVER + REFRESH ──
            // The save already succeeded server-side, so a reload failure must not be
            // reported as a save failure.
            try
            {
                await ReloadProjectsAsync();
            }
            catch (Exception refreshEx)
            {
                VELVERENDialog.ShowWarning(
                    "Project saved but failed to reload list:\n\n" + refreshEx.Message,
                    "Reload Error");
            }

            // This runs even if the reload failed, so the grid then shows the store as it stood
            // before the save.
            RefreshGrid();
            // RefreshGrid runs while still in Add/Edit mode. The selection change it causes
            // therefore does not refill the form before View is restored.
            SetMode(FormMode.View);
        }

        // Re-queries the server for this user's plugin projects (user Id + the
        // plugin's numeric Id) and refreshes the store from that list.
        private async System.Threading.Tasks.Task ReloadProjectsAsync()
        {
            // Without a signed-in user, nothing is reloaded and the store keeps its current list.
            if (PluginDataStore.PluginUserInfo == null) return;

            // A missing or non-numeric plugin Id queries with 0.
            int pluginId = 0;
            if (PluginDataStore.CurrentPluginInfo != null)
                int.TryParse(PluginDataStore.CurrentPluginInfo.Id, out pluginId);

            var api = new ApiService();
            await api.LoadPluginProjectsAsync(PluginDataStore.PluginUserInfo.Id, pluginId);
        }

        // ── REFRESH DATA ──────────────────────────────────────────────────────

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the call so repeated clicks cannot start overlapping reloads. The
            // finally block re-enables it even after a failure.
            RefreshBtn.IsEnabled = false;
            try
            {
                // Re-fetch from API then rebuild the grid from the updated store
                await ReloadProjectsAsync();
                RefreshGrid();
                UpdateViewState();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(
                    ex,
                    "Failed to load projects:\n\n" + ex.Message,
                    "Refresh Error",
                    "RefreshBtn_Click",
                    null,
                    "BBP-NET-001");
            }
            finally
            {
                RefreshBtn.IsEnabled = true;
            }
        }

        // ── INPUT VALIDATION ──────────────────────────────────────────────────

        private void ProjectNumberTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk must be one or more digits. .NET's \d also matches non-ASCII
            // digits, which int.TryParse then rejects, so they save as 0.
            e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");
        }

        private void ProjectNumberTxt_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                // ^\d+$ needs at least one digit, so an empty string is refused. Non-text data is
                // refused in the else branch.
                if (!Regex.IsMatch(text, @"^\d+$"))
                    e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }
    }
}
