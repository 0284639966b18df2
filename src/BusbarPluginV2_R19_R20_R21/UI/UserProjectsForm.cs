/*
 * Manages the logged-in user's projects through a grid of rows and a detail form that switches
 * among View, Edit and AddNew modes. On load it builds a `UserProjectsViewModel` for the user's
 * UPN, loads projects and lookup lists, fills the grid and the sector/country combos, and shows
 * either the first project or an empty-state panel. Selecting a row copies that project into the
 * form and returns it to View mode. Save validates the fields, calls the view model's create or
 * update, and reloads the grid; Delete asks for confirmation, deletes and reloads. `_mode` drives
 * both `ApplyFormMode` (which fields are editable) and `UpdateBottomBar` (which buttons show).
 * `_isLoading` stops the country handler from resetting cities while fields are filled in code.
 * The window closes with `DialogResult` true or false for its caller.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class UserProjectsForm : Window
    {
        /// <summary>
        /// Created in `OnLoaded`, so it is null until the window has loaded; every handler that
        /// reads it assumes the load has run.
        /// </summary>
        public UserProjectsViewModel VM { get; private set; }

      
        /// <summary>
        /// View means read-only, Edit changes the selected project, and AddNew fills a blank form
        /// for a new one. `SaveBtn_Click` branches on this value.
        /// </summary>
        private FormMode _mode = FormMode.View;
        /// <summary>
        /// True while code assigns form fields, so `ProjectCountryCombo_SelectionChanged` ignores
        /// the changes it raises.
        /// </summary>
        private bool _isLoading = false;

        public UserProjectsForm()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        // ── Startup ──────────────────────────────────────────────
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Without a UPN there is no user to load projects for, so the window closes straight
            // away.
            string upn = UserContext.UPN;
            if (string.IsNullOrEmpty(upn))
            {
                MessageBox.Show("No user logged in.", "Projects");
                Close();
                return;
            }

            VM = new UserProjectsViewModel(upn);

            // On a failed load the error is shown but setup continues, so the grid and combos
            // still reflect whatever the view model holds.
            if (!await VM.LoadAsync())
            {
                MessageBox.Show(VM.ErrorMessage, "Error loading projects");
            }

            LoadProjectGrid();
            // The combos get their item lists before `ShowProjectInForm` picks a selection from
            // them.
            LoadProjectFormCombos();
            // Column widths are seeded by the column-header SizeChanged handler
            // so the data grid columns line up with the header labels exactly.

            if (VM.Projects.Count == 0)
            {
                // Fresh account — show the dedicated empty state.
                ShowEmptyState();
            }
            else
            {
                projectBody.Visibility = Visibility.Visible;
                emptyStatePanel.Visibility = Visibility.Collapsed;
                // Also raises SelectionChanged, which fills the form; the direct call that follows
                // fills it even when the index does not change.
                projectDataGrid.SelectedIndex = 0;
                ShowProjectInForm(VM.Projects[0]);
            }

            UpdateBottomBar();
        }

        // ── Row select ───────────────────────────────────────────
        private void ProjectDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (projectDataGrid.SelectedItem is ProjectRow row)
            {
                // Rows are display copies, so the full project is looked up again by Id.
                var project = VM.Projects.FirstOrDefault(p => p.Id == row.Id);
                if (project != null) ShowProjectInForm(project);
            }
        }

        // ── Edit button ──────────────────────────────────────────
        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            // Edit only makes sense for an existing project; with nothing selected the click does
            // nothing.
            if (VM.SelectedProject == null) return;
            _mode = FormMode.Edit;
            formPanel.IsEnabled = true;
            projectFormHeading.Text = "Edit Project";
            ApplyFormMode();
        }

        // ── Add New button ───────────────────────────────────────
        private void AddNewBtn_Click(object sender, RoutedEventArgs e)
        {
            // Suppresses the country handler while the combos are cleared; the city combo is reset
            // and disabled explicitly instead.
            _isLoading = true;
            VM.ClearForm();

            projectNameTxt.Text = "";
            projectNumberTxt.Text = "";
            projectCoordinatorTxt.Text = "";
            projectSectorCombo.SelectedItem    = null;
            projectCountryCombo.SelectedItem   = null;
            projectCityCombo.SelectedItem      = null;
            projectCityCombo.IsEnabled         = false;
            projectDescriptionTxt.Text         = "";
            projectHistoryTxt.Text             = "";

            _isLoading = false;

            // The mode is set after clearing so `ApplyFormMode` sees AddNew and makes the blank
            // fields editable.
            _mode = FormMode.AddNew;
            formPanel.IsEnabled = true;
            projectFormHeading.Text = "New Project";
            ApplyFormMode();
            projectNameTxt.Focus();
        }

        // ── Save button ──────────────────────────────────────────
        private async void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // ── Validate required fields ──────────────────────
            // Sector is required for both Add New and Edit. Country and City are
            // optional. Reset existing invalid borders first so a previous failed
            // attempt doesn't keep an error indicator on a now-valid field.
            projectNameTxt.ClearValue(Border.BorderBrushProperty);
            // Clearing the local value also drops the border `ApplyFormMode` set, letting the
            // style's brush apply until a check fails.
            projectNumberTxt.ClearValue(Border.BorderBrushProperty);
            projectSectorCombo.ClearValue(Border.BorderBrushProperty);

            var errorBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#dc2626");
            bool valid     = true;

            if (string.IsNullOrWhiteSpace(projectNameTxt.Text))
            {
                projectNameTxt.BorderBrush = errorBrush;
                valid = false;
            }

            // `TryParse` also rejects numbers too large for an int. For example, "99999999999"
            // passes the digits-only input filter but is flagged here; "007" parses as 7.
            if (string.IsNullOrWhiteSpace(projectNumberTxt.Text) ||
                !int.TryParse(projectNumberTxt.Text, out _))
            {
                projectNumberTxt.BorderBrush = errorBrush;
                valid = false;
            }

            if (projectSectorCombo.SelectedItem == null)
            {
                projectSectorCombo.BorderBrush = errorBrush;
                valid = false;
            }

            // Every failed field is marked before returning, so the user sees all errors at once.
            if (!valid) return;

            // ── Collect form values ───────────────────────────
            string   upn              = UserContext.UPN;
            string   name             = projectNameTxt.Text.Trim();
            // Safe to `Parse` here, because validation above already proved the trimmed text is an
            // int.
            int      num              = int.Parse(projectNumberTxt.Text.Trim());
            string   coordinator      = projectCoordinatorTxt.Text.Trim();
            // Sector is guaranteed by validation; country and city become "" when left empty.
            string   sector           = (projectSectorCombo.SelectedItem  as ProjectSector)?.Name  ?? "";
            string   country          = (projectCountryCombo.SelectedItem as ProjectCountry)?.Name ?? "";
            string   city             = (projectCityCombo.SelectedItem    as ProjectCity)?.Name    ?? "";
            string   description      = projectDescriptionTxt.Text.Trim();
            // A new project is stamped with the local time as "yyyy-MM-dd HH:mm:ss". An edit sends
            // back the history field, which `ShowProjectInForm` filled in that same format.
            string   createdAt        = _mode == FormMode.AddNew
                ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                : projectHistoryTxt.Text.Trim();

            // ── Call API ──────────────────────────────────────
            setSaveButtonLoading(true);
            bool ok;
            if (_mode == FormMode.AddNew)
                ok = await VM.CreateAsync(upn, name, num, coordinator,
                                          sector, country, city, description, createdAt);
            else
                ok = await VM.UpdateAsync(upn, name, num, coordinator,
                                          sector, country, city, description, createdAt);
            // The button is disabled while the request is awaited, so a second click cannot send a
            // duplicate save.
            setSaveButtonLoading(false);

            if (!ok)
            {
                MessageBox.Show(VM.ErrorMessage, "Error saving project");
                return;
            }

            // Replacing the grid's items drops the current row selection; the branches below
            // choose the row to show again.
            LoadProjectGrid();

            if (_mode == FormMode.AddNew)
            {
                // The new project is found by its name and number; the last project is the
                // fallback when no match is found.
                var added = VM.Projects.LastOrDefault(p => p.ProjectName == name && p.ProjectNumber == num)
                            ?? VM.Projects.LastOrDefault();
                if (added == null)
                    ShowEmptyState();
                else
                {
                    projectBody.Visibility = Visibility.Visible;
                    emptyStatePanel.Visibility = Visibility.Collapsed;
                    // Index into `VM.Projects` matches the grid row, since `LoadProjectGrid`
                    // builds rows in the same order.
                    projectDataGrid.SelectedIndex = VM.Projects.IndexOf(added);
                    ShowProjectInForm(added);
                    UpdateBottomBar();
                }
            }
            else
            {
                // After an edit, the mode returns to View.
                _mode = FormMode.View;
                UpdateBottomBar();
            }
        }

        private void setSaveButtonLoading(bool loading)
        {
            if (loading)
            {
                SaveBtn.IsEnabled = false;
                SaveBtn.Content = "Saving...";
            }
            else
            {
                SaveBtn.IsEnabled = true;
                SaveBtn.Content = "Save";
            }
        }

        // ── Cancel button ────────────────────────────────────────
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Leaving AddNew goes back to the view model's selected project, or to the empty state
            // when no projects exist.
            if (_mode == FormMode.AddNew)
            {
                // Return to previous selection or empty state
                if (VM.Projects.Count == 0)
                    ShowEmptyState();
                else
                {
                    _mode = FormMode.View;
                    ShowProjectInForm(VM.SelectedProject);
                }
            }
            else
            {
                // Restore form from selected project
                _mode = FormMode.View;
                // In Edit mode this discards unsaved changes by reloading the stored project into
                // the fields.
                if (VM.SelectedProject != null)
                    ShowProjectInForm(VM.SelectedProject);
                else
                    ShowEmptyState();
            }
            UpdateBottomBar();
        }

        // ── Delete button ────────────────────────────────────────
        private async void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (VM.SelectedProject == null) return;

            // Only OK continues; Cancel or closing the box leaves the project in place.
            var result = MessageBox.Show(
                $"Delete project '{VM.SelectedProject.ProjectName}'?",
                "Confirm Delete",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK) return;

            bool ok = await VM.DeleteAsync(
                UserContext.UPN, VM.SelectedProject.Id);

            if (!ok)
            {
                MessageBox.Show(VM.ErrorMessage, "Error deleting project");
                return;
            }

            // After a delete, the first remaining project is shown, or the empty state when none
            // remain.
            LoadProjectGrid();
            if (VM.Projects.Count == 0)
                ShowEmptyState();
            else
            {
                projectDataGrid.SelectedIndex = 0;
                ShowProjectInForm(VM.Projects[0]);
            }
        }

        // ── Cancel (Control Panel) ───────────────────────────────
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Assigning `DialogResult` reports false to a caller that opened the window with
            // `ShowDialog`.
            DialogResult  = false;
            Close();
        }

        // ── Select File and Close ────────────────────────────────
        private void SelectAndCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // True tells the caller a project was chosen; this button is only visible while a
            // project is selected.
            DialogResult = true;
            Close();
        }

        // ── Refresh ──────────────────────────────────────────────
        private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // The result is not checked here; the grid is rebuilt from whatever the view model now
            // holds.
            await VM.LoadAsync();

            // Re-apply the column widths against the current card width for
            // consistency between refreshes.
            projectDataGrid.Measure(new System.Windows.Size(
                projectDataGrid.ActualWidth, double.PositiveInfinity));
            // The measured width is only a fallback; `ApplyProjectColumnWidths` prefers the grid's
            // `ActualWidth` when it is above 0.
            ApplyProjectColumnWidths(projectDataGrid.DesiredSize.Width);
            LoadProjectGrid();

            if (VM.Projects.Count == 0)
                ShowEmptyState();
            else
                projectDataGrid.SelectedIndex = 0;
        }

        // ==========================================================
        // Private helpers
        // ==========================================================
        private void LoadProjectGrid()
        {
            // Each row copies the fields the grid shows. `CreatedAt` is cut to "yyyy-MM-dd", or ""
            // when there is no date.
            var rows = VM.Projects.Select(p => new ProjectRow
            {
                Id                 = p.Id,
                ProjectName        = p.ProjectName,
                ProjectNumber      = p.ProjectNumber,
                ProjectCoordinator = p.ProjectCoordinator,
                SectorName         = p.SectorName,
                CountryName        = p.CountryName,
                CityName           = p.CityName,
                ProjectDescription = p.ProjectDescription,
                CreatedAt          = p.CreatedAt.HasValue
                                        ? p.CreatedAt.Value.ToString("yyyy-MM-dd")
                                        : ""
            }).ToList();

            projectDataGrid.ItemsSource = rows;
        }

        private void LoadProjectFormCombos()
        {
            _isLoading = true;

            // Sectors and countries are sorted by name for display; cities start empty until a
            // country is picked.
            projectSectorCombo.ItemsSource  = VM.Sectors.OrderBy(s => s.Name).ToList();
            projectCountryCombo.ItemsSource = VM.Countries.OrderBy(c => c.Name).ToList();
            projectCityCombo.ItemsSource    = new List<ProjectCity>();

            _isLoading = false;
        }

        private void ShowProjectInForm(PluginProject project)
        {
            // A null project leaves the form and mode unchanged.
            if (project == null) return;
            VM.LoadToForm(project);
            _isLoading = true;

            projectNameTxt.Text        = project.ProjectName;
            projectNumberTxt.Text      = project.ProjectNumber.ToString();
            projectCoordinatorTxt.Text = project.ProjectCoordinator;
            projectDescriptionTxt.Text = project.ProjectDescription;
            projectHistoryTxt.Text     = project.CreatedAt.HasValue
                ? project.CreatedAt.Value.ToString("yyyy-MM-dd HH:mm:ss")
                : "";

            // Sector is matched by Id, but country and city are matched by name, ignoring case.
            projectSectorCombo.SelectedItem =
                VM.Sectors.FirstOrDefault(s => s.Id == project.SectorId);

            var country = VM.Countries.FirstOrDefault(c =>
                c.Name.Equals(project.CountryName,
                             StringComparison.OrdinalIgnoreCase));
            projectCountryCombo.SelectedItem = country;

            if (country != null)
            {
                // The city list is narrowed to the matched country before the city is looked up,
                // so a city name under another country is not selected.
                projectCityCombo.ItemsSource = VM.Cities
                    .Where(ci => ci.CountryId == country.Id)
                    .OrderBy(ci => ci.Name).ToList();

                projectCityCombo.SelectedItem =
                    ((List<ProjectCity>)projectCityCombo.ItemsSource)
                    .FirstOrDefault(ci =>
                        ci.Name.Equals(project.CityName,
                                       StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // With no matching country, the city list is emptied; `ApplyFormMode` then keeps
                // the city combo disabled.
                projectCityCombo.ItemsSource = new List<ProjectCity>();
                projectCityCombo.SelectedItem = null;
            }

            // The guard is lifted only after every field is set, so the country handler never
            // clears the city just chosen.
            _isLoading = false;
            _mode = FormMode.View;
            formPanel.IsEnabled = true;
            projectFormHeading.Text = "View Project";
            ApplyFormMode();
        }

        private void ShowEmptyState()
        {
            _mode = FormMode.View;
            // Disabling the form stops input to the hidden fields.
            formPanel.IsEnabled                 = false;
            projectBody.Visibility              = Visibility.Collapsed;
            emptyStatePanel.Visibility          = Visibility.Visible;
            UpdateBottomBar();
        }

        private void ApplyFormMode()
        {
            // ReadOnly per field type to match panel.html's plugin-edit-input
            // styling. IsReadOnly is what actually blocks editing — Background
            // alone is cosmetic.
            bool editable = _mode == FormMode.Edit || _mode == FormMode.AddNew;
            bool isAdd    = _mode == FormMode.AddNew;

            // Read-only state: transparent background.
            // Edit state: white background so the field reads as an input the
            // user can click into. Both states keep a subtle #e5e7eb border.
            Brush readBg  = System.Windows.Media.Brushes.Transparent;
            // The read and edit border colours are the same value, so only the background marks
            // which state a field is in.
            Brush editBg  = (Brush)new BrushConverter().ConvertFrom("#ffffff");
            Brush readBrd = (Brush)new BrushConverter().ConvertFrom("#e5e7eb");
            Brush editBrd = (Brush)new BrushConverter().ConvertFrom("#e5e7eb");

            projectNameTxt.IsReadOnly      = !editable;
            projectNumberTxt.IsReadOnly    = !editable;
            projectCoordinatorTxt.IsReadOnly = !editable;
            projectDescriptionTxt.IsReadOnly = !editable;

            projectNameTxt.Background          = editable ? editBg : readBg;
            projectNameTxt.BorderBrush         = editable ? editBrd : readBrd;
            projectNumberTxt.Background        = editable ? editBg : readBg;
            projectNumberTxt.BorderBrush       = editable ? editBrd : readBrd;
            projectCoordinatorTxt.Background   = editable ? editBg : readBg;
            projectCoordinatorTxt.BorderBrush  = editable ? editBrd : readBrd;
            projectDescriptionTxt.Background   = editable ? editBg : readBg;
            projectDescriptionTxt.BorderBrush  = editable ? editBrd : readBrd;

            // Closes any open drop-down before the combo is disabled.
            projectSectorCombo.IsDropDownOpen  = false;
            projectSectorCombo.IsEnabled       = editable;
            projectCountryCombo.IsDropDownOpen = false;
            projectCountryCombo.IsEnabled      = editable;
            projectCityCombo.IsDropDownOpen    = false;
            // City stays locked until a country is selected, because its list depends on that
            // country.
            projectCityCombo.IsEnabled         = editable &&
                projectCountryCombo.SelectedItem != null;
        }

        private void UpdateBottomBar()
        {
            // AddNew mode: hide both — they'd act on the (non-existent) selected
            // project, not on the new one being added. CancelBtn handles exit.
            if (_mode == FormMode.AddNew)
            {
                AddNewBtn.Visibility       = Visibility.Collapsed;
                SelectAndCloseBtn.Visibility = Visibility.Collapsed;
                return;
            }

            // `SelectAndCloseBtn` shows only when a project is selected, so `DialogResult` true
            // always refers to a project.
            bool hasSelection  = VM.SelectedProject != null;
            SelectAndCloseBtn.Visibility = hasSelection
                ? Visibility.Visible : Visibility.Collapsed;
            AddNewBtn.Visibility         = Visibility.Visible;
        }

        // ── Field change events ──────────────────────────────────
        private void ProjectNumberTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Digits only.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void ProjectNumberTxt_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes without text are cancelled outright.
            if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }
            string text = (string)e.DataObject.GetData(System.Windows.DataFormats.Text);
            // Any non-digit character cancels the whole paste; an empty string passes, because
            // `All` is true for an empty sequence.
            if (text == null || !text.All(c => char.IsDigit(c)))
                e.CancelCommand();
        }

        private void ProjectCountryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made in code while fields are being filled.
            if (_isLoading) return;
            var country = projectCountryCombo.SelectedItem as ProjectCountry;
            // Clearing the country also empties and locks the city list.
            if (country == null)
            {
                projectCityCombo.ItemsSource   = new List<ProjectCity>();
                projectCityCombo.SelectedItem  = null;
                projectCityCombo.IsEnabled     = false;
                return;
            }

            // Picking a country rebuilds the city list for that country and clears any earlier
            // city choice.
            projectCityCombo.ItemsSource = VM.Cities
                .Where(c => c.CountryId == country.Id)
                .OrderBy(c => c.Name).ToList();
            projectCityCombo.SelectedItem  = null;
            // In View mode the combos are disabled anyway, so the city combo is only enabled while
            // editing or adding.
            projectCityCombo.IsEnabled     = (_mode != FormMode.View);
        }

        // ==========================================================
        // Layout helpers
        // ==========================================================

        /// <summary>
        /// Once the column-header strip knows its own width, re-apply the data
        /// grid's column widths so each column header label sits above its
        /// corresponding data column. Re-fires (and re-aligns) on layout changes.
        /// </summary>
        private void ProjectColumns_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Fires on first layout and on every later resize of the header strip.
            ApplyProjectColumnWidths(e.NewSize.Width);
        }

        /// <summary>
        /// Resolve the data grid's column widths:
        ///   1. Lock the grid to its exact ActualWidth so a long column header
        ///      can't widen it.
        ///   2. Apply proportional widths
        ///      (NAME 24 / NUMBER 5 / COORD 12 / SECTOR 12 / COUNTRY 12 / CITY 8).
        /// </summary>
        private void ApplyProjectColumnWidths(double availableWidth)
        {
            // The grid's own width takes priority; `availableWidth` is used only before the grid
            // has been laid out.
            double total = projectDataGrid.ActualWidth > 0
                ? projectDataGrid.ActualWidth
                : availableWidth;
            // Nothing has been laid out yet, so there is nothing to split.
            if (total <= 0) return;

            // ── 1. Lock the grid to its frame dimensions ────────────────────
            // Mirrors panel.html's `.plugin-grid { overflow: hidden }` —
            //   * Width=ActualWidth stops a long column header from claiming
            //     extra width.
            //   * Height=ActualHeight gives the grid a fixed frame so newly-added
            //     rows can't push the outer Border (the card panel) taller.
            //   * VisibleScrollBars=Disabled hides any residual scroll chrome.
            if (projectDataGrid.ActualWidth > 0) projectDataGrid.Width = projectDataGrid.ActualWidth;
            // An unset `Height` is NaN, which fails the `> 0` test, so no height is fixed until
            // the grid has been measured.
            double gridHeight      = projectDataGrid.ActualHeight > 0
                ? projectDataGrid.ActualHeight
                : projectDataGrid.Height;
            if (gridHeight > 0) projectDataGrid.Height = gridHeight;
            projectDataGrid.VerticalScrollBarVisibility   =
                System.Windows.Controls.ScrollBarVisibility.Disabled;
            projectDataGrid.HorizontalScrollBarVisibility =
                System.Windows.Controls.ScrollBarVisibility.Disabled;

            // Six or more columns are needed for the fixed indexes below.
            if (projectDataGrid.Columns.Count < 6) return;

            // Proportional star widths:
            //   NAME 24% / NUM 5% / COORD 12% / SECTOR 12% / COUNTRY 12% / CITY 8%
            projectDataGrid.Columns[0].Width = new DataGridLength(0.24, DataGridLengthUnitType.Star);
            projectDataGrid.Columns[1].Width = new DataGridLength(0.05, DataGridLengthUnitType.Star);
            projectDataGrid.Columns[2].Width = new DataGridLength(0.12, DataGridLengthUnitType.Star);
            projectDataGrid.Columns[3].Width = new DataGridLength(0.12, DataGridLengthUnitType.Star);
            projectDataGrid.Columns[4].Width = new DataGridLength(0.12, DataGridLengthUnitType.Star);
            projectDataGrid.Columns[5].Width = new DataGridLength(0.08, DataGridLengthUnitType.Star);
        }
    }
}
