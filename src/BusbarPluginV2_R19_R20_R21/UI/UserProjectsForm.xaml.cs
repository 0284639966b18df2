/*
 * Shows the current user's plugin projects in a grid, with a side form that switches between
 * viewing a selection, editing it and adding a new project. On load it asks ApiService to make
 * sure city data is present, fills the sector and country combos from PluginDataStore, builds the
 * grid and enters View mode. SetMode is the single switch for the mode. It makes the fields
 * editable or read-only and then lets UpdateViewState choose which panels and buttons are visible.
 * Saves and deletes go through ApiService, then ReloadProjectsAsync, then a grid rebuild from
 * PluginDataStore. Select and Close stores the chosen row in ActiveProjectContext and closes the
 * window.
 */
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class UserProjectsForm : Window
    {
        /// <summary>Tabular row shown in the Control Panel grid (display properties only).</summary>
        private class ProjectRow
        {
            /// <summary>
            /// Id links a row back to its PluginProject in PluginDataStore.PluginProjects, where
            /// the form, Edit, Delete and Select look up the full record.
            /// </summary>
            public int    Id                 { get; set; }
            public string ProjectName        { get; set; }
            public int    ProjectNumber      { get; set; }
            public string ProjectCoordinator { get; set; }
            public string SectorName         { get; set; }
            public string CountryName        { get; set; }
            public string CityName           { get; set; }
            public string ProjectDescription { get; set; }
            /// <summary>
            /// Preformatted as yyyy-MM-dd, so the text order of this column matches date order.
            /// </summary>
            public string CreatedAt          { get; set; }
        }
        /// <summary>
        /// View shows the list with a read-only form; Edit and AddNew hide the list and unlock the
        /// fields.
        /// </summary>
        private enum FormMode { View, Edit, AddNew }
        private FormMode _mode;
        /// <summary>
        /// -1 means no stored project is being edited. EditBtn_Click sets it and AddNewBtn_Click
        /// resets it, and SaveBtn_Click reads it only in Edit mode.
        /// </summary>
        private int _editingProjectId = -1;

        public UserProjectsForm()
        {
            InitializeComponent();
            // Loading is deferred to Loaded because it awaits a network call.
            Loaded += OnLoaded;
        }

        #region Load

        /// <summary>
        /// Any exception from the city load is swallowed, so the form still opens; the city lists
        /// and grid city names are then built from whatever cities the store already holds.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await new ApiService().EnsureProjectCitiesLoadedAsync();
            }
            catch { }

            FillComboBoxes();
            RefreshGrid();
            // The combos are filled before the grid and mode are set, so a selected row can be
            // matched to combo items by name.
            SetMode(FormMode.View);
        }

        /// <summary>
        /// The combos hold plain name strings, not objects. Later code maps a name back to its
        /// record with FirstOrDefault, so if two entries share a name, the first one wins.
        /// </summary>
        private void FillComboBoxes()
        {
            projectSectorCombo.Items.Clear();
            foreach (var s in PluginDataStore.ProjectSectors.OrderBy(x => x.SectorName))
                projectSectorCombo.Items.Add(s.SectorName);

            projectCountryCombo.Items.Clear();
            foreach (var c in PluginDataStore.ProjectCountries.OrderBy(x => x.Name))
                projectCountryCombo.Items.Add(c.Name);
        }

        /// <summary>
        /// Rebuilds the city list for the chosen country, which drops any earlier city choice. If
        /// the country is cleared or unknown, the city list stays empty.
        /// </summary>
        private void ProjectCountryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedCountryName = projectCountryCombo.SelectedItem?.ToString();
            var country = PluginDataStore.ProjectCountries.FirstOrDefault(c => c.Name == selectedCountryName);
            projectCityCombo.Items.Clear();
            if (country == null) return;

            foreach (var city in PluginDataStore.ProjectCities
                .Where(c => c.CountryId == country.Id)
                .OrderBy(c => c.Name))
                projectCityCombo.Items.Add(city.Name);
        }

        #endregion

        #region Grid

        /// <summary>
        /// Matches items by their ToString text. An empty name, or a name with no matching item,
        /// leaves the combo's current selection as it is.
        /// </summary>
        private void SelectComboByName(ComboBox combo, string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            for (int i = 0; i < combo.Items.Count; i++)
                if (combo.Items[i]?.ToString() == name) { combo.SelectedIndex = i; return; }
        }

        /// <summary>
        /// Rebuilds every row from the store, newest first. Sector, country and city ids become
        /// names, and an id with no match shows as an empty string.
        /// </summary>
        private void RefreshGrid()
        {
            var rows = PluginDataStore.PluginProjects
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new ProjectRow
                {
                    Id                 = p.Id,
                    ProjectName        = p.ProjectName,
                    ProjectNumber      = p.ProjectNumber,
                    ProjectCoordinator = p.ProjectCoordinator,
                    SectorName         = PluginDataStore.ProjectSectors.FirstOrDefault(s => s.Id == p.ProjectSectorId)?.SectorName ?? "",
                    CountryName        = PluginDataStore.ProjectCountries.FirstOrDefault(c => c.Id == p.ProjectCountryId)?.Name ?? "",
                    CityName           = PluginDataStore.ProjectCities.FirstOrDefault(c => c.Id == p.ProjectCityId)?.Name ?? "",
                    ProjectDescription = p.ProjectDescription,
                    CreatedAt          = p.CreatedAt.ToString("yyyy-MM-dd")
                })
                .ToList();
            // Assigning a new list clears the grid's current selection.
            projectDataGrid.ItemsSource = rows;
        }

        #endregion

        #region Grid / form wiring

        // Deselect whenever a click lands outside any row or cell.
        private void ListGridArea_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignore clicks on an actual row or cell.
            for (DependencyObject d = e.OriginalSource as DependencyObject; d != null; d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : null)
                if (d is DataGridRow || d is DataGridCell) return;
            // The check avoids raising SelectionChanged when nothing is selected.
            if (projectDataGrid.SelectedItem != null) projectDataGrid.SelectedItem = null;
        }

        /// <summary>
        /// The buttons follow the selection in every mode, but the form only follows it in View.
        /// This keeps an edit in progress from being overwritten when the selection changes.
        /// </summary>
        private void ProjectDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectionDependentButtons();
            if (_mode != FormMode.View) return;
            PopulateFormFromSelectedRow();
        }

        private void UpdateSelectionDependentButtons()
        {
            // Edit and Delete appear only in View mode and only while a row is selected.
            bool hasSelection = _mode != FormMode.Edit && _mode != FormMode.AddNew && projectDataGrid.SelectedItem != null;
            EditBtn.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            DeleteBtn.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the full record rather than the row, because the history line needs UpdatedAt,
        /// which ProjectRow does not carry.
        /// </summary>
        private void PopulateFormFromSelectedRow()
        {
            if (!(projectDataGrid.SelectedItem is ProjectRow row)) return;
            var p = PluginDataStore.PluginProjects.FirstOrDefault(x => x.Id == row.Id);
            if (p == null) return;

            projectNameTxt.Text        = p.ProjectName;
            projectNumberTxt.Text      = p.ProjectNumber.ToString();
            projectCoordinatorTxt.Text = p.ProjectCoordinator;
            projectDescriptionTxt.Text = p.ProjectDescription;
            projectHistoryTxt.Text     = $"Created Time: {p.CreatedAt:yyyy-MM-dd HH:mm}   |   Updated: {p.UpdatedAt:yyyy-MM-dd HH:mm}";

            var sectorName  = PluginDataStore.ProjectSectors.FirstOrDefault(s => s.Id == p.ProjectSectorId)?.SectorName ?? "";
            var countryName = PluginDataStore.ProjectCountries.FirstOrDefault(c => c.Id == p.ProjectCountryId)?.Name ?? "";
            var cityName    = PluginDataStore.ProjectCities.FirstOrDefault(c => c.Id == p.ProjectCityId)?.Name ?? "";
            // The sector is blanked first, so a project with no matching sector shows an empty
            // sector instead of the previous one. Country and city keep their old selection when
            // their names are not found.
            projectSectorCombo.SelectedIndex = -1;
            SelectComboByName(projectSectorCombo, sectorName);
            // The country goes before the city because the city combo only holds that country's
            // cities once ProjectCountryCombo_SelectionChanged has run.
            SelectComboByName(projectCountryCombo, countryName);
            SelectComboByName(projectCityCombo, cityName);
        }

        /// <summary>
        /// The mode is stored first, because SetFormFieldsEnabled and UpdateViewState both depend
        /// on it.
        /// </summary>
        private void SetMode(FormMode mode)
        {
            _mode = mode;
            SetFormFieldsEnabled(mode == FormMode.Edit || mode == FormMode.AddNew);
            UpdateViewState();
        }

        /// <summary>
        /// Guards against a null list as well as an empty one.
        /// </summary>
        private bool HasProjects => PluginDataStore.PluginProjects != null && PluginDataStore.PluginProjects.Count > 0;

        private void UpdateViewState()
        {
            bool editing = (_mode == FormMode.Edit || _mode == FormMode.AddNew);

            projectFormHeading.Text = _mode == FormMode.Edit ? "Edit Project Form" : "Create Project Form";
            // The top margins collapse to 0 only while the list is showing; in the edit and empty
            // states they become 24 and 16.
            columnHeaderBar.Margin = new Thickness(24, (!editing && HasProjects) ? 0 : 24, 24, 0);
            projectBody.Margin     = new Thickness(24, (!editing && HasProjects) ? 0 : 16, 24, 24);
            // With the list hidden, the scrollbar padding that ProjectGrid_ScrollChanged sets is
            // removed. In the list state it is left to that handler.
            if (editing || !HasProjects)
                columnHeaderBar.Padding = new Thickness(0);

            formPanel.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;

            if (editing)
            {
                emptyStatePanel.Visibility  = Visibility.Collapsed;
                listGridArea.Visibility     = Visibility.Collapsed;
                listToolbarRow.Visibility   = Visibility.Collapsed;
                bottomBarRow.Visibility     = Visibility.Collapsed;
            }
            else if (HasProjects)
            {
                emptyStatePanel.Visibility  = Visibility.Collapsed;
                listGridArea.Visibility     = Visibility.Visible;
                listToolbarRow.Visibility   = Visibility.Visible;
                bottomBarRow.Visibility     = Visibility.Visible;
            }
            else
            {
                emptyStatePanel.Visibility  = Visibility.Visible;
                listGridArea.Visibility     = Visibility.Collapsed;
                listToolbarRow.Visibility   = Visibility.Collapsed;
                bottomBarRow.Visibility     = Visibility.Collapsed;
            }

            // A project cannot be picked while the form is being edited.
            SelectAndCloseBtn.IsEnabled = !editing;
            UpdateSelectionDependentButtons();
        }

        /// <summary>
        /// Copies each header column's width onto the matching DataGrid column, so the header grid
        /// needs at least as many ColumnDefinitions as the DataGrid has columns. The null check
        /// covers the event firing before the grid field is assigned, and nothing is copied while
        /// the header is 65 px wide or narrower.
        /// </summary>
        private void ProjectColumns_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (projectDataGrid == null || projectColumnHeaders.ActualWidth <= 65) return;
            for (int i = 0; i < projectDataGrid.Columns.Count; i++)
                projectDataGrid.Columns[i].Width = new DataGridLength(projectColumnHeaders.ColumnDefinitions[i].ActualWidth);
        }

        // Stretch out the leftover vertical-scrollbar width on the header bar so its
        // background ends flush with the card's right border, like the table does.
        private void ProjectGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scroll events bubble up from nested elements, so only a ScrollViewer source counts.
            if (!(e.OriginalSource is ScrollViewer sv) || projectDataGrid.Visibility != Visibility.Visible) return;
            columnHeaderBar.Padding = new Thickness(0, 0,
                sv.ComputedVerticalScrollBarVisibility == Visibility.Visible ? System.Windows.SystemParameters.VerticalScrollBarWidth : 0, 0);
        }

        /// <summary>
        /// Text boxes are made read-only rather than disabled, so their text stays selectable; the
        /// combos are disabled.
        /// </summary>
        private void SetFormFieldsEnabled(bool enabled)
        {
            projectNameTxt.IsReadOnly        = !enabled;
            projectNumberTxt.IsReadOnly      = !enabled;
            projectCoordinatorTxt.IsReadOnly = !enabled;
            projectDescriptionTxt.IsReadOnly = !enabled;
            projectSectorCombo.IsEnabled     = enabled;
            projectCountryCombo.IsEnabled    = enabled;
            projectCityCombo.IsEnabled       = enabled;
        }

        private void ClearForm()
        {
            projectNameTxt.Text        = "";
            projectNumberTxt.Text      = "";
            projectCoordinatorTxt.Text = "";
            projectDescriptionTxt.Text = "";
            projectHistoryTxt.Text     = "";
            projectSectorCombo.SelectedIndex = -1;
            projectCountryCombo.SelectedIndex = -1;
            projectCityCombo.SelectedIndex = -1;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Resetting the id to -1 means a later save in this mode creates a new project.
        /// </summary>
        private void AddNewBtn_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
            _editingProjectId = -1;
            SetMode(FormMode.AddNew);
        }

        /// <summary>
        /// The form is filled again from the selection before the fields unlock, so editing starts
        /// from the stored values.
        /// </summary>
        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(projectDataGrid.SelectedItem is ProjectRow row))
            {
                VELVERENDialog.ShowWarning("Please select a project to edit.", "No Selection");
                return;
            }
            _editingProjectId = row.Id;
            PopulateFormFromSelectedRow();
            SetMode(FormMode.Edit);
        }

        /// <summary>
        /// After the user confirms, the project is deleted on the server. On success the list is
        /// reloaded and rebuilt and the form is cleared. UpdateViewState then runs, so deleting the
        /// last project switches to the empty state.
        /// </summary>
        private async void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(projectDataGrid.SelectedItem is ProjectRow row))
            {
                VELVERENDialog.ShowWarning("Please select a project to delete.", "No Selection");
                return;
            }

            var confirm = VELVERENDialog.ShowQuestion(
                $"Delete project '{row.ProjectName}'?\nThis action cannot be undone.",
                "Confirm Delete", "");
            if (confirm != VELVERENDialog.DialogResult.Yes) return;

            var api = new ApiService();
            try
            {
                if (await api.DeletePluginProjectAsync(row.Id))
                {
                    await ReloadProjectsAsync();
                    RefreshGrid();
                    ClearForm();
                    UpdateViewState();
                    // Uses the captured row's Id, so the check still works after the reload has
                    // replaced the grid rows.
                    if (ActiveProjectContext.ActiveProjectId == row.Id)
                        ActiveProjectContext.ClearActiveProject();
                }
                else
                {
                    // A false return and a thrown exception are reported separately, both with the
                    // same report code.
                    VELVERENDialog.ShowErrorWithReport(
                        new Exception("DeletePluginProjectAsync returned false."),
                        "Failed to delete the project. Please try again.",
                        "Error", "DeleteBtn_Click", null, "BBP-NET-003");
                }
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(
                    ex, $"Delete failed:\n\n{ex.Message}",
                    "Error", "DeleteBtn_Click", null, "BBP-NET-003");
            }
        }

        private void SelectAndCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!(projectDataGrid.SelectedItem is ProjectRow row))
            {
                VELVERENDialog.ShowWarning("Please select a project first.", "No Selection");
                return;
            }
            // Stores the selected row as the active project and closes the window without further
            // confirmation.
            ActiveProjectContext.SetActiveProject(row.Id, row.ProjectName);
            Close();
        }

        /// <summary>
        /// Cancel discards typed changes by refilling from the selected row. After AddNew with no
        /// selection, the typed text stays but the form is hidden.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            SetMode(FormMode.View);
            PopulateFormFromSelectedRow();
        }

        /// <summary>
        /// Name, country and city are required. Sector and number are optional, and a number that
        /// fails to parse saves as 0, so an empty field gives 0.
        /// </summary>
        private async void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(projectNameTxt.Text))
            {
                VELVERENDialog.ShowWarning("Project Name is required.", "Validation");
                return;
            }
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

            var sector  = PluginDataStore.ProjectSectors.FirstOrDefault(s => s.SectorName == projectSectorCombo.SelectedItem?.ToString());
            var country = PluginDataStore.ProjectCountries.FirstOrDefault(c => c.Name == projectCountryCombo.SelectedItem?.ToString());
            // The city is matched on both country id and name, because two countries can have
            // cities with the same name.
            var city    = PluginDataStore.ProjectCities.FirstOrDefault(c => c.CountryId == country?.Id && c.Name == projectCityCombo.SelectedItem?.ToString());
            int.TryParse(projectNumberTxt.Text, out int projNumber);

            var api = new ApiService();
            if (_mode == FormMode.AddNew)
            {
                // The plugin id is held as a string; if it is missing or not numeric, PluginId
                // becomes 0.
                int.TryParse(PluginDataStore.CurrentPluginInfo?.Id, out int pgId);
                var newProject = new PluginProject
                {
                    ProjectName         = projectNameTxt.Text.Trim(),
                    ProjectNumber       = projNumber,
                    ProjectCoordinator  = projectCoordinatorTxt.Text.Trim(),
                    ProjectDescription  = projectDescriptionTxt.Text.Trim(),
                    ProjectSectorId     = sector?.Id ?? 0,
                    ProjectCountryId    = country?.Id ?? 0,
                    ProjectCityId       = city?.Id ?? 0,
                    BimUserId           = PluginDataStore.PluginUserInfo?.Id ?? 0,
                    PluginId            = pgId
                };
                // A null result is the failure signal here. The method returns early, so the form
                // stays in AddNew with the typed values intact.
                var created = await api.AddPluginProjectAsync(newProject);
                if (created == null)
                {
                    VELVERENDialog.ShowErrorWithReport(
                        new Exception("AddPluginProjectAsync returned null."),
                        "Failed to save the project. Please try again.",
                        "Error", "SaveOrUpdateProjectAsync - Add", null, "BBP-NET-003");
                    return;
                }
            }
            else if (_mode == FormMode.Edit)
            {
                // Edits are written onto the cached PluginProject itself, which is then sent to
                // UpdatePluginProjectAsync. If the id is not found, nothing is saved and the form
                // stays open.
                var existing = PluginDataStore.PluginProjects.FirstOrDefault(p => p.Id == _editingProjectId);
                if (existing == null) return;
                existing.ProjectName        = projectNameTxt.Text.Trim();
                existing.ProjectNumber      = projNumber;
                existing.ProjectCoordinator = projectCoordinatorTxt.Text.Trim();
                existing.ProjectDescription = projectDescriptionTxt.Text.Trim();
                // When a name no longer matches a record, the project keeps its previous id
                // instead of becoming 0.
                existing.ProjectSectorId    = sector?.Id ?? existing.ProjectSectorId;
                existing.ProjectCountryId   = country?.Id ?? existing.ProjectCountryId;
                existing.ProjectCityId      = city?.Id ?? existing.ProjectCityId;

                if (!await api.UpdatePluginProjectAsync(existing))
                {
                    VELVERENDialog.ShowErrorWithReport(
                        new Exception("UpdatePluginProjectAsync returned false."),
                        "Failed to update the project. Please try again.",
                        "Error", "SaveOrUpdateProjectAsync - Update", null, "BBP-NET-003");
                    return;
                }

                // Keeps the active project's stored name in step with a rename.
                if (ActiveProjectContext.ActiveProjectId == existing.Id)
                    ActiveProjectContext.SetActiveProject(existing.Id, existing.ProjectName);
            }

            // A reload failure after a successful save only warns. The grid is still rebuilt from
            // whatever the store holds, and the form returns to View.
            try { await ReloadProjectsAsync(); }
            catch (Exception ex) { VELVERENDialog.ShowWarning("Project saved but failed to reload list:\n\n" + ex.Message, "Reload Error"); }
            RefreshGrid();
            SetMode(FormMode.View);
        }

        /// <summary>
        /// Does nothing when no user is loaded. The plugin id falls back to 0 when plugin info is
        /// missing or its id is not numeric.
        /// </summary>
        private async Task ReloadProjectsAsync()
        {
            if (PluginDataStore.PluginUserInfo == null) return;
            int pgId = 0;
            if (PluginDataStore.CurrentPluginInfo != null)
                int.TryParse(PluginDataStore.CurrentPluginInfo.Id, out pgId);
            await new ApiService().LoadPluginProjectsAsync(PluginDataStore.PluginUserInfo.Id, pgId);
        }

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the reload finishes, which prevents overlapping
            // reloads; finally re-enables it even after an error.
            RefreshBtn.IsEnabled = false;
            try
            {
                await ReloadProjectsAsync();
                RefreshGrid();
                // The project count may have changed, so the empty or list state is recomputed.
                UpdateViewState();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(
                    ex, $"Failed to load projects:\n\n{ex.Message}",
                    "Refresh Error", "RefreshBtn_Click", null, "BBP-NET-001");
            }
            finally { RefreshBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Blocks any typed text that is not all digits; for example, 7 is accepted while a minus
        /// sign or a letter is rejected.
        /// </summary>
        private void ProjectNumberTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Regex.IsMatch(e.Text, "^\\d+$");
        }

        /// <summary>
        /// A paste must be entirely digits, so 123 is accepted and 12 3 is cancelled. Pasted data
        /// that has no string form is cancelled too.
        /// </summary>
        private void ProjectNumberTxt_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                if (!Regex.IsMatch(text, "^\\d+$")) e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }

        #endregion
    }
}
