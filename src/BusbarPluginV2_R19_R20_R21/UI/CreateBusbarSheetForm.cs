/*
 * Collects options for a busbar sheet in a WPF window and hands them, as a BusbarSheetOptions, to
 * BusbarSheetCreationManager. Every model read or write is set as the Operation delegate of
 * CreateBusbarSheetEventHandler.Instance and started by raising its event. The delegate receives
 * the Revit UIApplication and posts its results back through the window's Dispatcher. Picking an
 * element fills the line fields that the parameter list, the create button and the preview all
 * read. The preview canvas draws one draggable block per chosen view, schedule or project item,
 * and each drag stores the block's centre as a sheet-feet position. The purpose radio switches
 * between a line sheet and a single-element production sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class CreateBusbarSheetForm : System.Windows.Window
    {
        private readonly UIApplication m_uiApp;
        /// <summary>
        /// True when the production radio is ticked. A production sheet uses one picked element,
        /// only the top and bottom views, no schedule and no project items. It is set only in
        /// PurposeRadio_Checked.
        /// </summary>
        private bool _isProductionMode;
        /// <summary>
        /// Ids of the picked line's elements. An empty list means nothing is picked: the create
        /// button then stays off and the preview draws only project items. The list is replaced
        /// wholesale after a pick and reset by ClearPickedLine.
        /// </summary>
        private List<ElementId> m_lineElementIds = new List<ElementId>();
        private string m_lineId;
        private string m_lineName;
        /// <summary>
        /// Names of every parameter the picked elements carry. RenderParameterList merges them with
        /// _categoryParameterNames to build the BOM rows that are not the plug-in's own.
        /// </summary>
        private List<string> m_revitParameterNames = new List<string>();
        /// <summary>
        /// Schedulable Duct Fittings field names read by the probe schedule in LoadProjectItems.
        /// Unlike the per-line names, they are kept across picks and mode changes.
        /// </summary>
        private List<string> _categoryParameterNames = new List<string>();
        /// <summary>
        /// Overall bounding-box extents of the picked elements in feet, along model X, Y and Z.
        /// UpdatePreview replaces any value of 0.1 ft or less with a default.
        /// </summary>
        private double _lineSizeXFt;
        private double _lineSizeYFt;
        private double _lineSizeZFt;

        /// <summary>
        /// Views, legends and schedules offered for placement, sorted by Kind then Name. Preview
        /// blocks find their item by index into this list, and the list is only replaced wholesale,
        /// when the project is read.
        /// </summary>
        private readonly List<ExtraItem> _projectItems = new List<ExtraItem>();
        /// <summary>
        /// One row per BOM list entry: the plug-in's own rows first, then the merged and sorted
        /// field names. Names are unique under a case-insensitive comparison.
        /// </summary>
        private readonly List<ParamRow> _paramRows = new List<ParamRow>();

        /// <summary>
        /// A sheet dimension in feet times this constant gives canvas pixels, so 0.1 ft draws as 20
        /// px.
        /// </summary>
        private const double PreviewPxPerFt = 200.0;
        /// <summary>
        /// Paper and title-strip sizes in feet, used both for drawing and for the clamps that keep
        /// blocks left of the strip. 2.8 - 0.32 leaves 2.48 ft, or 496 px, of usable width.
        /// </summary>
        private const double PaperWFt = 2.8;
        private const double PaperHFt = 1.98;
        private const double TitleStripWFt = 0.32;
        /// <summary>
        /// Default centres of the built-in blocks in sheet feet. X runs from the paper's left edge
        /// and Y up from its bottom edge. A drag on the preview overwrites these, and they are sent
        /// unchanged as the position values of the options.
        /// </summary>
        private System.Windows.Point _topPosFt = new System.Windows.Point(0.4, 1.5);
        private System.Windows.Point _frontPosFt = new System.Windows.Point(0.4, 0.7);
        private System.Windows.Point _leftPosFt = new System.Windows.Point(2.15, 0.7);
        private System.Windows.Point _rightPosFt = new System.Windows.Point(2.45, 0.7);
        private System.Windows.Point _isoPosFt = new System.Windows.Point(1.7, 1.4);
        private System.Windows.Point _schedPosFt = new System.Windows.Point(1.2, 0.45);

        /// <summary>
        /// State of the single drag in progress: the block, its key, the mouse position and the
        /// block's canvas position at mouse-down. _dragBlock is null whenever no drag is active.
        /// </summary>
        private Border _dragBlock;
        private string _dragKey;
        private System.Windows.Point _dragMouseStart;
        private double _dragBlockStartLeft;
        private double _dragBlockStartTop;
        /// <summary>
        /// Re-entrancy guard shared by the all-views box and the select-all-parameters box. While
        /// it is true, both of their change handlers return early, so syncing one box from code
        /// does not push its value back onto the individual boxes.
        /// </summary>
        private bool _suppressAllViewsSync;

        /// <summary>
        /// The constructor only stores the application and builds the XAML controls; filling
        /// combos, lists and the preview waits for OnLoaded.
        /// </summary>
        public CreateBusbarSheetForm(UIApplication uiApp)
        {
            m_uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// The scale combos are filled before anything that reads them through ReadScale. The
        /// parameter list is drawn first with only the plug-in rows, if there are any.
        /// LoadProjectItems comes last: it queues the Revit read that later refills the parameter
        /// list, the template combo and the title-block combo.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            PopulateScaleCombo(isoScaleCombo, 50);
            PopulateScaleCombo(topScaleCombo, 100);
            PopulateScaleCombo(frontScaleCombo, 100);
            PopulateScaleCombo(leftScaleCombo, 100);
            PopulateScaleCombo(rightScaleCombo, 100);
            RenderParameterList();
            ApplySheetPurposeUi();
            UpdateScaleComboVisibility();
            UpdateScheduleSectionEnabled();
            UpdateCreateButton();
            UpdatePreview();
            LoadProjectItems();
        }

        // --- Sheet purpose (the Visibility transition) ---

        private void PurposeRadio_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The mode is read from productionRadio itself rather than from sender, and a null
            // productionRadio counts as line mode.
            _isProductionMode = productionRadio != null && productionRadio.IsChecked == true;
            if (sheetPurposeHintLabel != null)
            {
                sheetPurposeHintLabel.Text = _isProductionMode
                    ? "Top + bottom view of a single element, on your production title block."
                    : "Isometric / Top / Front views + BOM schedule for an entire busbar line.";
            }

            // A picked line is dropped on every mode change because the pick means something
            // different in each mode: a whole connected line in one, a single element in the
            // other.
            ClearPickedLine();
            ApplySheetPurposeUi();
        }

        /// <summary>
        /// Resets every field a pick fills and redraws the parameter list, so the line's own
        /// parameters drop out while earlier ticks on the remaining names survive. It returns
        /// untouched while elementCountLabel is null. The create button and preview are refreshed
        /// by ApplySheetPurposeUi, which PurposeRadio_Checked calls next.
        /// </summary>
        private void ClearPickedLine()
        {
            if (elementCountLabel == null)
            {
                return;
            }

            m_lineElementIds = new List<ElementId>();
            m_lineId = null;
            m_lineName = null;
            m_revitParameterNames = new List<string>();
            _lineSizeXFt = _lineSizeYFt = _lineSizeZFt = 0;
            elementCountLabel.Text = "—";
            lineNameLabel.Text = "—";
            lineIdLabel.Text = "—";
            pickInfoLabel.Text = string.Empty;
            RenderParameterList();
        }

        private void BomSchedulePanelHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The toggle's IsChecked holds the collapsed state. When collapsed, the row shrinks to
            // Auto height; when expanded, it gets 3 star units.
            bool collapsed = !(bomScheduleCollapseToggle.IsChecked == true);
            bomScheduleCollapseToggle.IsChecked = collapsed;
            bomScheduleBody.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            bomScheduleRow.Height = collapsed ? GridLength.Auto : new GridLength(3, GridUnitType.Star);
        }

        private void AddFromProjectPanelHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same pattern as the BOM panel, but the expanded row gets 2 star units.
            bool collapsed = !(addFromProjectCollapseToggle.IsChecked == true);
            addFromProjectCollapseToggle.IsChecked = collapsed;
            addFromProjectBody.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            addFromProjectRow.Height = collapsed ? GridLength.Auto : new GridLength(2, GridUnitType.Star);
        }

        private void ApplySheetPurposeUi()
        {
            // Returns early while lineCardTitle is null.
            if (lineCardTitle == null)
            {
                return;
            }

            // Scale combo visibility is recalculated first. The production branch then collapses
            // the iso, left and right combos for good. In line mode the iso box is ticked again,
            // but left and right stay unticked, so their combos remain Hidden.
            UpdateScaleComboVisibility();

            if (_isProductionMode)
            {
                lineCardTitle.Text = "Busbar Element";
                elementCountCaption.Text = "Selected element";

                // A production sheet shows only the top view and the bottom view (front slot).
                isoViewCheck.IsChecked = false;
                isoViewCheck.Visibility = Visibility.Collapsed;
                isoScaleCombo.Visibility = Visibility.Collapsed;
                isoTextCheck.Visibility = Visibility.Collapsed;
                frontViewCheck.Content = "Bottom view";
                leftViewCheck.IsChecked = false;
                leftViewCheck.Visibility = Visibility.Collapsed;
                leftScaleCombo.Visibility = Visibility.Collapsed;
                rightViewCheck.IsChecked = false;
                rightViewCheck.Visibility = Visibility.Collapsed;
                rightScaleCombo.Visibility = Visibility.Collapsed;
                allViewsCheck.Visibility = Visibility.Collapsed;

                // No BOM schedule and no project items on a production sheet.
                createScheduleCheck.IsChecked = false;
                bomScheduleBorder.Visibility = Visibility.Collapsed;
                addFromProjectBorder.Visibility = Visibility.Collapsed;

                // Hide the middle column and deselect any project item already ticked.
                middleColWidth.Width = new GridLength(0);
                lineColWidth.Width = new GridLength(420);
                middleGapWidth.Width = new GridLength(0);
                // Any project item ticked in line mode is unticked here, so switching back does
                // not restore it. The list is redrawn only when something actually changed.
                bool any = false;
                foreach (ExtraItem item in _projectItems)
                {
                    if (item.Selected)
                    {
                        item.Selected = false;
                        any = true;
                    }
                }
                if (any)
                {
                    RenderProjectItemList();
                }
            }
            else
            {
                lineCardTitle.Text = "Busbar Line";
                elementCountCaption.Text = "Connected elements";

                isoViewCheck.IsChecked = true;
                isoViewCheck.Visibility = Visibility.Visible;
                isoScaleCombo.Visibility = Visibility.Visible;
                isoTextCheck.Visibility = Visibility.Visible;
                frontViewCheck.Content = "Front view";
                leftViewCheck.Visibility = Visibility.Visible;
                rightViewCheck.Visibility = Visibility.Visible;
                allViewsCheck.Visibility = Visibility.Visible;

                bomScheduleBorder.Visibility = Visibility.Visible;
                addFromProjectBorder.Visibility = Visibility.Visible;

                // Restores the three-column layout widths that the production branch zeroes.
                middleColWidth.Width = new GridLength(340);
                lineColWidth.Width = new GridLength(300);
                middleGapWidth.Width = new GridLength(10);
            }

            UpdateCreateButton();
            UpdatePreview();
        }

        // --- Add From Project (independent existing Views / Legends / Schedules) ---

        private void LoadProjectItems()
        {
            // Everything Revit-related is first collected into local lists, and the window is
            // touched only in the Dispatcher.Invoke at the end. The probe read and the title-block
            // read each have their own catch, so a failure in either leaves the rest of the read
            // running. Whatever was collected before any failure is still posted to the window.
            CreateBusbarSheetEventHandler.Instance.Operation = app =>
            {
                var items = new List<ExtraItem>();
                var catParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var templates = new List<KeyValuePair<ElementId, string>>();
                var titleBlocks = new List<KeyValuePair<ElementId, string>>();
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc != null)
                    {
                        // Read the schedulable Duct Fittings fields from a throwaway schedule that
                        // is rolled back once the field list has been read.
                        try
                        {
                            // CreateSchedule needs an open transaction, and the rollback removes
                            // the probe again. Field names are trimmed and merged
                            // case-insensitively, and a field whose name cannot be read is
                            // skipped.
                            using (Transaction probeTx = new Transaction(doc, "VELVEREN - Probe Schedulable Fields"))
                            {
                                probeTx.Start();
                                ViewSchedule probe = ViewSchedule.CreateSchedule(
                                    doc,
                                    new ElementId(BuiltInCategory.OST_DuctFitting));
                                foreach (SchedulableField schedulableField in probe.Definition.GetSchedulableFields())
                                {
                                    try
                                    {
                                        string fieldName = schedulableField.GetName(doc);
                                        if (!string.IsNullOrWhiteSpace(fieldName))
                                        {
                                            catParams.Add(fieldName.Trim());
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                probeTx.RollBack();
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            // Title block types are listed as 'Family - Type', sorted
                            // case-insensitively. They fill titleBlockCombo after its default
                            // entry.
                            foreach (KeyValuePair<ElementId, string> titleBlock in new FilteredElementCollector(doc)
                                         .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                         .WhereElementIsElementType()
                                         .OfType<FamilySymbol>()
                                         .Select(fs => new KeyValuePair<ElementId, string>(
                                             fs.Id,
                                             fs.FamilyName + " - " + fs.Name))
                                         .OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase))
                            {
                                titleBlocks.Add(titleBlock);
                            }
                        }
                        catch
                        {
                        }

                        // Every view already hosted by a viewport on some sheet. The loop below
                        // uses this set to leave such model and drafting views out of the list.
                        var viewsOnSheets = new HashSet<ElementId>(new FilteredElementCollector(doc)
                            .OfClass(typeof(Viewport))
                            .Cast<Viewport>()
                            .Select(vp => vp.ViewId));

                        foreach (View view in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                        {
                            // View templates are never placed; schedule templates feed the template combo.
                            if (view.IsTemplate)
                            {
                                if (view is ViewSchedule && !string.IsNullOrWhiteSpace(view.Name))
                                {
                                    templates.Add(new KeyValuePair<ElementId, string>(view.Id, view.Name));
                                }

                                continue;
                            }

                            // Legends are offered whether or not they already sit on a sheet. A
                            // scale that cannot be read is stored as 0, which later hides the
                            // scale label and the scale picker for that item.
                            if (view.ViewType == ViewType.Legend)
                            {
                                int legendScale;
                                try
                                {
                                    legendScale = view.Scale;
                                }
                                catch
                                {
                                    legendScale = 0;
                                }

                                items.Add(new ExtraItem
                                {
                                    Id = view.Id,
                                    Name = view.Name,
                                    Kind = "Legend",
                                    OriginalScale = legendScale,
                                    Scale = legendScale,
                                });
                                continue;
                            }

                            // A schedule can appear on any number of sheets, so the
                            // already-on-a-sheet filter below doesn't apply to it.
                            if (view is ViewSchedule schedule)
                            {
                                string scheduleName = schedule.Name ?? string.Empty;
                                if (scheduleName.StartsWith("<"))
                                {
                                    // Revit's internal schedules (names in angle brackets) are not offered.
                                    continue;
                                }

                                items.Add(new ExtraItem
                                {
                                    Id = view.Id,
                                    Name = view.Name,
                                    Kind = "Schedule",
                                });
                                continue;
                            }

                            // Only these seven view types are offered. Any other type, such as
                            // sheets themselves, is skipped.
                            bool placeableViewType = view.ViewType == ViewType.FloorPlan
                                || view.ViewType == ViewType.CeilingPlan
                                || view.ViewType == ViewType.ThreeD
                                || view.ViewType == ViewType.Section
                                || view.ViewType == ViewType.Elevation
                                || view.ViewType == ViewType.DraftingView
                                || view.ViewType == ViewType.Detail;
                            if (!placeableViewType)
                            {
                                continue;
                            }

                            if (viewsOnSheets.Contains(view.Id))
                            {
                                continue;
                            }

                            // Same 0 fallback as for legends. OriginalScale and Scale start equal,
                            // so an item whose scale is never touched reports no scale change.
                            int viewScale;
                            try
                            {
                                viewScale = view.Scale;
                            }
                            catch
                            {
                                viewScale = 0;
                            }

                            items.Add(new ExtraItem
                            {
                                Id = view.Id,
                                Name = view.Name,
                                Kind = "View",
                                OriginalScale = viewScale,
                                Scale = viewScale,
                            });
                        }
                    }
                }
                catch
                {
                }

                // Sorting by Kind puts the Legend, Schedule and View groups in that order.
                // RenderProjectItemList depends on this, because it writes a group header each
                // time Kind differs from the previous item.
                Dispatcher.Invoke(() =>
                {
                    _projectItems.Clear();
                    _projectItems.AddRange(items
                        .OrderBy(i => i.Kind, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase));
                    RenderProjectItemList();

                    // Replaces the category field names and rebuilds the BOM rows. Ticks made
                    // before this list arrived survive, because RenderParameterList carries them
                    // over by name.
                    _categoryParameterNames = catParams
                        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    RenderParameterList();

                    if (scheduleTemplateCombo != null)
                    {
                        scheduleTemplateCombo.Items.Clear();
                        // The '(None)' entry carries a null Tag. IsScheduleTemplateChosen treats
                        // it as no template, because null never matches an ElementId pattern. Each
                        // rebuild of the combo resets the selection to this entry.
                        var defaultItem = new ComboBoxItem
                        {
                            Content = "(None)",
                            Tag = (ElementId)null,
                            ToolTip = "Keep the plug-in's default schedule formatting — no template applied.",
                        };
                        scheduleTemplateCombo.Items.Add(defaultItem);
                        foreach (var template in templates.OrderBy(t => t.Value, StringComparer.OrdinalIgnoreCase))
                        {
                            scheduleTemplateCombo.Items.Add(new ComboBoxItem
                            {
                                Content = template.Value,
                                Tag = template.Key,
                                ToolTip = "Apply the schedule template '" + template.Value + "' to the generated BOM.",
                            });
                        }
                        scheduleTemplateCombo.SelectedItem = defaultItem;
                    }

                    if (titleBlockCombo != null)
                    {
                        titleBlockCombo.Items.Clear();
                        // A null Tag here yields a null TitleBlockTypeId in the options.
                        var defaultTb = new ComboBoxItem
                        {
                            Content = "(Default — VELVEREN_Sheet, auto-loaded)",
                            Tag = (ElementId)null,
                            ToolTip = "Use VELVEREN's own VELVEREN_Sheet title block, auto-loaded/downloaded if it isn't in the project yet — today's default behavior.",
                        };
                        titleBlockCombo.Items.Add(defaultTb);
                        foreach (KeyValuePair<ElementId, string> titleBlock in titleBlocks)
                        {
                            titleBlockCombo.Items.Add(new ComboBoxItem
                            {
                                Content = titleBlock.Value,
                                Tag = titleBlock.Key,
                                ToolTip = "Use the '" + titleBlock.Value + "' title block already loaded in this project.",
                            });
                        }
                        titleBlockCombo.SelectedItem = defaultTb;
                    }
                });
            };
            CreateBusbarSheetEventHandler.Event?.Raise();
        }

        /// <summary>
        /// The file dialog runs before anything is queued, and only the chosen path is captured for
        /// the operation that loads the family.
        /// </summary>
        private void BrowseTitleBlockBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select a Title Block Family",
                Filter = "Revit Family (*.rfa)|*.rfa",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string path = dialog.FileName;
            CreateBusbarSheetEventHandler.Instance.Operation = app =>
            {
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    return;
                }

                Family loadedFamily = null;
                try
                {
                    using (Transaction tx = new Transaction(doc, "VELVEREN - Load Title Block Family"))
                    {
                        tx.Start();
                        // The transaction is committed only when LoadFamily reports success;
                        // otherwise it is rolled back. The null check below then handles a family
                        // that was not returned.
                        if (doc.LoadFamily(path, out loadedFamily))
                        {
                            tx.Commit();
                        }
                        else
                        {
                            tx.RollBack();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => VELVERENDialog.ShowError(
                        "Could not load the family:\n\n" + ex.Message,
                        "Browse for Family"));
                    return;
                }

                if (loadedFamily == null)
                {
                    Dispatcher.Invoke(() => VELVERENDialog.ShowWarning(
                        "The selected file could not be loaded — it may not be a valid Revit family, or it was already loaded and unchanged.",
                        "Browse for Family"));
                    return;
                }

                // A family of another category stays loaded in the project; it is just not added
                // to the combo.
                if (loadedFamily.FamilyCategory == null
                    || loadedFamily.FamilyCategory.Id != new ElementId(BuiltInCategory.OST_TitleBlocks))
                {
                    Dispatcher.Invoke(() => VELVERENDialog.ShowWarning(
                        "'" + loadedFamily.Name + "' was loaded into the project, but it is not a Title Block family — it can't be used as a sheet's title block.",
                        "Browse for Family"));
                    return;
                }

                // Every type of the loaded family is collected with its 'Family - Type' label and
                // sorted. The types are appended after the existing entries, which are kept, and
                // the first new entry is selected.
                var newTypes = loadedFamily.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol)
                    .Where(fs => fs != null)
                    .Select(fs => new KeyValuePair<ElementId, string>(fs.Id, fs.FamilyName + " - " + fs.Name))
                    .OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                Dispatcher.Invoke(() =>
                {
                    ComboBoxItem firstNew = null;
                    foreach (KeyValuePair<ElementId, string> t in newTypes)
                    {
                        var item = new ComboBoxItem
                        {
                            Content = t.Value,
                            Tag = t.Key,
                            ToolTip = "Use the '" + t.Value + "' title block just loaded from disk.",
                        };
                        titleBlockCombo.Items.Add(item);
                        if (firstNew == null)
                        {
                            firstNew = item;
                        }
                    }

                    if (firstNew != null)
                    {
                        titleBlockCombo.SelectedItem = firstNew;
                    }
                });
            };
            CreateBusbarSheetEventHandler.Event?.Raise();
        }

        /// <summary>
        /// Rebuilds the checkbox list from _projectItems on every call. Ticks live on each
        /// ExtraItem, so a search that hides an item does not untick it. Filtering is a
        /// case-insensitive substring match on Name.
        /// </summary>
        private void RenderProjectItemList()
        {
            if (projectItemListHost == null)
            {
                return;
            }

            projectItemListHost.Children.Clear();
            string filter = projectItemSearchTxt?.Text?.Trim() ?? string.Empty;
            List<ExtraItem> filtered = _projectItems
                .Where(i => filter.Length == 0 || i.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // The message tells an empty project list apart from a search with no match.
            if (filtered.Count == 0)
            {
                projectItemListHost.Children.Add(new TextBlock
                {
                    Text = _projectItems.Count == 0 ? "No placeable views, legends or schedules found in this project." : "No item matches the search text.",
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 160, 166)),
                    TextWrapping = TextWrapping.Wrap,
                    ToolTip = "Views already hosted by another sheet are not offered — Revit allows a view on a single sheet only.",
                });
                return;
            }

            // Because the list is sorted by Kind, each Kind forms one contiguous run and gets one
            // header. The header pluralises the Kind, except View, which has its own wording.
            string lastKind = null;
            foreach (ExtraItem item in filtered)
            {
                if (!string.Equals(lastKind, item.Kind, StringComparison.Ordinal))
                {
                    lastKind = item.Kind;
                    string groupTooltip;
                    switch (item.Kind)
                    {
                        case "Legend":
                            groupTooltip = "Legend views — can sit on any number of sheets.";
                            break;
                        case "Schedule":
                            groupTooltip = "Schedules — can sit on any number of sheets.";
                            break;
                        default:
                            groupTooltip = "Model / drafting views not yet hosted by a sheet.";
                            break;
                    }

                    projectItemListHost.Children.Add(new TextBlock
                    {
                        Text = item.Kind == "View" ? "Views (not on any sheet)" : item.Kind + "s",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 42, 68)),
                        Margin = new Thickness(0, 6, 0, 4),
                        ToolTip = groupTooltip,
                    });
                }

                var row = new CheckBox
                {
                    Content = item.Name,
                    Tag = item,
                    IsChecked = item.Selected,
                    FontSize = 11,
                    Margin = new Thickness(4, 2, 0, 2),
                    ToolTip = item.Kind + ": " + item.Name + ". Tick to place it on the new sheet — drag its block in the preview to position it.",
                };
                // Both events share one handler, which reads IsChecked to tell them apart.
                row.Checked += ProjectItem_Toggled;
                row.Unchecked += ProjectItem_Toggled;
                projectItemListHost.Children.Add(row);
            }
        }

        private void ProjectItem_Toggled(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ignores senders that are not checkboxes tagged with an ExtraItem.
            if (!((sender as CheckBox)?.Tag is ExtraItem item))
            {
                return;
            }

            item.Selected = ((CheckBox)sender).IsChecked == true;

            // Stagger a freshly ticked item's position down the page (steps of TitleStripWFt,
            // no lower than 0.25 ft) instead of every such item sharing one spot.
            if (item.Selected && item.PosFt.X <= 0 && item.PosFt.Y <= 0)
            {
                int otherCount = _projectItems.Count(i => i.Selected) - 1;
                item.PosFt = new System.Windows.Point(2.15, Math.Max(0.25, 1.75 - (TitleStripWFt * otherCount)));
            }

            UpdateCreateButton();
            UpdatePreview();
        }

        private void ProjectItemSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the search box is empty; the list is then filtered
            // again.
            if (projectItemSearchPlaceholder != null)
            {
                projectItemSearchPlaceholder.Visibility = string.IsNullOrEmpty(projectItemSearchTxt?.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            RenderProjectItemList();
        }

        // --- Scale combos (only matter when their view is ticked) ---

        private void UpdateScaleComboVisibility()
        {
            // Hidden is used rather than Collapsed, so an unticked view's combo keeps its space
            // and the rows do not shift.
            if (isoScaleCombo != null)
            {
                isoScaleCombo.Visibility = isoViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            }

            if (topScaleCombo != null)
            {
                topScaleCombo.Visibility = topViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            }

            if (frontScaleCombo != null)
            {
                frontScaleCombo.Visibility = frontViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            }

            if (leftScaleCombo != null)
            {
                leftScaleCombo.Visibility = leftViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            }

            if (rightScaleCombo != null)
            {
                rightScaleCombo.Visibility = rightViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            }
        }

        // --- Sheet preview ---

        private void UpdatePreview()
        {
            // Every block keeps a 0.12 ft floor on width/height so none collapses unreadably small.
            double MinFt(double v) => Math.Max(0.12, v);

            // The whole canvas is rebuilt on every call; no block is updated in place. Every
            // option change, scale change and pick calls this method.
            if (previewCanvas == null)
            {
                return;
            }

            previewCanvas.Children.Clear();

            // Title-block strip on the right edge (a fixed-size reference block, not draggable).
            // The canvas is 560 × 396 px, which is PaperWFt × PaperHFt at 200 px/ft. This 64 px
            // strip therefore starts at 496 px, the same right edge that DrawPreviewBlock and the
            // drag clamp keep blocks to the left of.
            double titleStripPx = TitleStripWFt * PreviewPxPerFt;
            var titleStrip = new System.Windows.Shapes.Rectangle
            {
                Width = titleStripPx,
                Height = previewCanvas.Height,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 231, 235)),
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(182, 188, 196)),
                StrokeThickness = 1,
                ToolTip = "Title block area — sheet number, line name and the Drawn By / Designed By fields land here on the real sheet.",
            };
            Canvas.SetLeft(titleStrip, previewCanvas.Width - titleStripPx);
            Canvas.SetTop(titleStrip, 0);
            previewCanvas.Children.Add(titleStrip);

            // Without a picked line only the project-item blocks are drawn, since every line-based
            // block size needs the line's extents.
            bool hasLine = m_lineElementIds.Count > 0;
            if (sheetPreviewHintLabel != null)
            {
                sheetPreviewHintLabel.Text = hasLine
                    ? m_lineName
                    : "Pick a busbar line to preview the sheet layout.";
            }

            if (!hasLine)
            {
                DrawExtraItemBlocks();
                return;
            }

            // Extents of 0.1 ft or less fall back to a 10 × 1 × 1 ft line so the blocks still get
            // a sensible size. This includes the 0 left when no element had a bounding box.
            double lineLengthFt = _lineSizeXFt > 0.1 ? _lineSizeXFt : 10.0;
            double lineWidthFt = _lineSizeYFt > 0.1 ? _lineSizeYFt : 1.0;
            double lineHeightFt = _lineSizeZFt > 0.1 ? _lineSizeZFt : 1.0;

            // These fallbacks match the defaults that PopulateScaleCombo selects.
            int isoScale = ReadScale(isoScaleCombo, 50);
            int topScale = ReadScale(topScaleCombo, 100);
            int frontScale = ReadScale(frontScaleCombo, 100);
            int leftScale = ReadScale(leftScaleCombo, 100);
            int rightScale = ReadScale(rightScaleCombo, 100);

            // Top view: the line's own footprint at its chosen scale, plus a 15% margin so it
            // doesn't crowd its own block's edge.
            if (topViewCheck?.IsChecked == true)
            {
                DrawPreviewBlock("top", _topPosFt, MinFt(lineLengthFt * 1.15 / topScale), MinFt(lineWidthFt * 1.15 / topScale),
                    $"Top  1:{topScale}", System.Windows.Media.Color.FromRgb(230, 238, 251), System.Windows.Media.Color.FromRgb(31, 111, 235),
                    "Top view — plan look at the line. Drag to reposition; click to change its scale.");
            }

            // The front block uses the line's length against its height. The left and right blocks
            // below use width against height, as seen from the line's ends.
            if (frontViewCheck?.IsChecked == true)
            {
                DrawPreviewBlock("front", _frontPosFt, MinFt(lineLengthFt * 1.15 / frontScale), MinFt(lineHeightFt * 1.15 / frontScale),
                    $"Front  1:{frontScale}", System.Windows.Media.Color.FromRgb(230, 244, 234), System.Windows.Media.Color.FromRgb(30, 132, 73),
                    "Front view — elevation look at the line. Drag to reposition; click to change its scale.");
            }

            if (leftViewCheck?.IsChecked == true)
            {
                DrawPreviewBlock("left", _leftPosFt, MinFt(lineWidthFt * 1.15 / leftScale), MinFt(lineHeightFt * 1.15 / leftScale),
                    $"Left  1:{leftScale}", System.Windows.Media.Color.FromRgb(251, 240, 227), System.Windows.Media.Color.FromRgb(184, 92, 0),
                    "Left view — elevation look at the line from the left side. Drag to reposition; click to change its scale.");
            }

            if (rightViewCheck?.IsChecked == true)
            {
                DrawPreviewBlock("right", _rightPosFt, MinFt(lineWidthFt * 1.15 / rightScale), MinFt(lineHeightFt * 1.15 / rightScale),
                    $"Right  1:{rightScale}", System.Windows.Media.Color.FromRgb(239, 230, 247), System.Windows.Media.Color.FromRgb(106, 27, 154),
                    "Right view — elevation look at the line from the right side. Drag to reposition; click to change its scale.");
            }

            if (isoViewCheck?.IsChecked == true)
            {
                // The isometric footprint is an estimate. Width is 0.75 × (length + width); height
                // is height + 0.35 × (length + width); both get the 15% margin. Example: 20 × 1 ×
                // 1 ft at 1:50 gives 21 × 0.75 × 1.15 / 50 ≈ 0.362 ft wide and (1 + 7.35) × 1.15 /
                // 50 ≈ 0.192 ft tall.
                DrawPreviewBlock("iso", _isoPosFt, MinFt((lineLengthFt + lineWidthFt) * 0.75 * 1.15 / isoScale), MinFt((lineHeightFt + ((lineLengthFt + lineWidthFt) * 0.35)) * 1.15 / isoScale),
                    $"Isometric  1:{isoScale}", System.Windows.Media.Color.FromRgb(253, 236, 234), System.Windows.Media.Color.FromRgb(218, 41, 28),
                    "Isometric 3D view of the line. Drag to reposition; click to change its scale.");
            }

            if (createScheduleCheck?.IsChecked == true)
            {
                string schedLabel;
                double schedW;
                // With a template the column count is unknown here, so a fixed 0.9 ft block is
                // drawn, labelled with the template's name.
                if (IsScheduleTemplateChosen())
                {
                    string templateName = (scheduleTemplateCombo.SelectedItem as ComboBoxItem)?.Content as string;
                    schedLabel = "BOM — " + templateName;
                    schedW = 0.9;
                }
                else
                {
                    // Width grows by 0.055 ft per ticked column from 0.35 ft and stops at 1.4 ft.
                    // Example: 10 columns give 0.9 ft, while 20 would give 1.45 ft and are capped.
                    // Ticked rows hidden by the search still count.
                    int selectedCount = _paramRows.Count(r => r.Selected);
                    schedLabel = selectedCount > 0 ? $"BOM  ({selectedCount} col)" : "BOM";
                    schedW = Math.Min(1.4, 0.35 + (selectedCount * 0.055));
                }

                DrawPreviewBlock("sched", _schedPosFt, schedW, 0.45,
                    schedLabel, System.Windows.Media.Color.FromRgb(243, 244, 246), System.Windows.Media.Color.FromRgb(80, 87, 89),
                    "BOM schedule for the line. Drag to reposition on the sheet. With a template chosen, the template defines the columns and formatting.");
            }

            DrawExtraItemBlocks();
        }

        /// <summary>
        /// Draws the ticked project items with a fixed placeholder size per Kind. Each block's key
        /// is 'extra:' plus the item's list index, which is how the mouse handlers find the item
        /// again.
        /// </summary>
        private void DrawExtraItemBlocks()
        {
            for (int i = 0; i < _projectItems.Count; i++)
            {
                ExtraItem item = _projectItems[i];
                if (!item.Selected)
                {
                    continue;
                }

                double placeholderW;
                double placeholderH;
                System.Windows.Media.Color fill;
                System.Windows.Media.Color stroke;
                switch (item.Kind)
                {
                    case "Legend":
                        placeholderW = 0.5;
                        placeholderH = TitleStripWFt;
                        fill = System.Windows.Media.Color.FromRgb(243, 229, 245);
                        stroke = System.Windows.Media.Color.FromRgb(106, 27, 154);
                        break;
                    case "Schedule":
                        placeholderW = 0.9;
                        placeholderH = 0.38;
                        fill = System.Windows.Media.Color.FromRgb(224, 242, 241);
                        stroke = System.Windows.Media.Color.FromRgb(0, 121, 107);
                        break;
                    default:
                        placeholderW = 0.65;
                        placeholderH = 0.5;
                        fill = System.Windows.Media.Color.FromRgb(255, 243, 224);
                        stroke = System.Windows.Media.Color.FromRgb(184, 92, 0);
                        break;
                }

                string blockLabel = item.Name;
                string tooltip = item.Kind + " '" + item.Name + "' from the project. Drag to choose its position on the sheet; untick it in Add From Project to remove.";
                // Schedules, and items whose scale could not be read, keep their plain name and
                // their fixed size.
                if (item.Kind != "Schedule" && item.Scale > 0)
                {
                    blockLabel = $"{item.Name}  1:{item.Scale}";
                    tooltip = $"{item.Kind} '{item.Name}' from the project, currently 1:{item.Scale}. Drag to reposition; click to change its scale — the new scale is written onto the view when the sheet is created.";

                    // Preview-only: size the placeholder block by how much the chosen scale
                    // changes the view's original zoom.
                    if (item.OriginalScale > 0)
                    {
                        // Example: a view at 1:100 set to 1:50 gives factor 2, so the default 0.65
                        // × 0.5 ft block grows to 1.3 × 1.0 ft. Set to 1:500, the factor 0.2 is
                        // raised to 0.3, giving 0.195 × 0.15 ft.
                        double factor = Math.Max(0.3, Math.Min(3.0, (double)item.OriginalScale / item.Scale));
                        placeholderW = Math.Max(0.15, Math.Min(1.4, placeholderW * factor));
                        placeholderH = Math.Max(0.12, Math.Min(1.0, placeholderH * factor));
                    }
                }

                DrawPreviewBlock("extra:" + i, item.PosFt, placeholderW, placeholderH,
                    blockLabel, fill, stroke, tooltip);
            }
        }

        // Drawn from page-size feet times the px/ft constant, positioned from the block's center
        // and clamped inside the paper's area left of the title strip.
        private void DrawPreviewBlock(string key, System.Windows.Point centerFt, double wFt, double hFt, string label,
            System.Windows.Media.Color fill, System.Windows.Media.Color stroke, string tooltip)
        {
            // Keep a block wider or taller than the paper (e.g. a BOM with many columns) inside it.
            const double paperInnerW = PaperWFt - TitleStripWFt;
            // Blocks are capped 0.05 ft short of the usable area. A 3 ft BOM therefore draws 2.43
            // ft wide, and 1.93 ft is the tallest possible block.
            wFt = Math.Min(wFt, paperInnerW - 0.05);
            hFt = Math.Min(hFt, PaperHFt - 0.05);

            // Clamp the block so its edges stay inside the printable area.
            double x0 = centerFt.X - (wFt / 2.0);
            double y0 = (PaperHFt - centerFt.Y) - (hFt / 2.0); // model +Y is up, canvas Y is down
            // The four clamps keep a 0.02 ft (4 px) gap from every edge; they change only where
            // the block is drawn, not the stored centre. Example: the top block centred at (0.4,
            // 1.5), 0.23 × 0.12 ft, gets x0 = 0.285 and y0 = (1.98 - 1.5) - 0.06 = 0.42, so it is
            // drawn at 57, 84 px. A 1 ft front block centred at X 0.4 would start at -0.1 and is
            // pushed to 0.02.
            if (x0 < 0.02)
            {
                x0 = 0.02;
            }

            if (y0 < 0.02)
            {
                y0 = 0.02;
            }

            // The right clamp runs after the left one. The width cap above keeps the two from both
            // binding at once.
            if (x0 + wFt > paperInnerW - 0.02)
            {
                x0 = paperInnerW - 0.02 - wFt;
            }

            if (y0 + hFt > PaperHFt - 0.02)
            {
                y0 = PaperHFt - 0.02 - hFt;
            }

            // The fill is drawn at alpha 176 of 255, so overlapping blocks stay visible through
            // each other. Tag carries the key that the mouse handlers switch on.
            var block = new Border
            {
                Width = wFt * PreviewPxPerFt,
                Height = hFt * PreviewPxPerFt,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(176, fill.R, fill.G, fill.B)),
                BorderBrush = new SolidColorBrush(stroke),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = key,
                ToolTip = tooltip,
            };
            block.Child = new TextBlock
            {
                Text = label,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(stroke),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Every block gets all three handlers; whether the user dragged or clicked is decided
            // on mouse-up.
            block.MouseLeftButtonDown += PreviewBlock_MouseDown;
            block.MouseMove += PreviewBlock_MouseMove;
            block.MouseLeftButtonUp += PreviewBlock_MouseUp;

            Canvas.SetLeft(block, x0 * PreviewPxPerFt);
            Canvas.SetTop(block, y0 * PreviewPxPerFt);
            previewCanvas.Children.Add(block);
        }

        private void PreviewBlock_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Records the start mouse position and the block position in canvas pixels. The mouse
            // is captured so that moves and the release still reach this block when the pointer
            // leaves it, and Handled stops the press from routing further.
            if (!(sender is Border block) || !(block.Tag is string key))
            {
                return;
            }

            _dragBlock = block;
            _dragKey = key;
            _dragMouseStart = e.GetPosition(previewCanvas);
            _dragBlockStartLeft = Canvas.GetLeft(block);
            _dragBlockStartTop = Canvas.GetTop(block);
            block.CaptureMouse();
            e.Handled = true;
        }

        private void PreviewBlock_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The block moves only while a drag started here is active and the left button is
            // still down. Its position is the start position plus the mouse offset, clamped to a 4
            // px margin inside the area left of the title strip. Example: a 46 px block can reach
            // at most 496 - 46 - 4 = 446 px from the left.
            if (_dragBlock == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                return;
            }

            System.Windows.Point pos = e.GetPosition(previewCanvas);
            double newLeft = _dragBlockStartLeft + (pos.X - _dragMouseStart.X);
            double newTop = _dragBlockStartTop + (pos.Y - _dragMouseStart.Y);

            double maxLeft = (PaperWFt - TitleStripWFt) * PreviewPxPerFt - _dragBlock.Width - 4;
            double maxTop = PaperHFt * PreviewPxPerFt - _dragBlock.Height - 4;
            newLeft = Math.Max(4, Math.Min(maxLeft, newLeft));
            newTop = Math.Max(4, Math.Min(maxTop, newTop));

            Canvas.SetLeft(_dragBlock, newLeft);
            Canvas.SetTop(_dragBlock, newTop);
        }

        private void PreviewBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_dragBlock == null)
            {
                return;
            }

            // Key and block are copied before the drag fields are cleared, because the rest of the
            // method still needs them.
            Border block = _dragBlock;
            string key = _dragKey;
            try
            {
                block.ReleaseMouseCapture();
            }
            catch
            {
                // nothing more to release
            }

            System.Windows.Point pos = e.GetPosition(previewCanvas);
            // Movement of more than 3 px on either axis counts as a drag; anything less is treated
            // as a click.
            bool moved = Math.Abs(pos.X - _dragMouseStart.X) > 3 || Math.Abs(pos.Y - _dragMouseStart.Y) > 3;
            _dragBlock = null;
            _dragKey = null;
            e.Handled = true;

            if (!moved)
            {
                // A plain click (no drag) on a view block opens a scale picker for that view;
                // project views and legends get their own scale picker, schedules stay drag-only.
                if (key == "iso" || key == "top" || key == "front" || key == "left" || key == "right")
                {
                    ShowScaleMenu(block, key);
                    return;
                }

                // The index after 'extra:' is parsed and range-checked before use. Only views and
                // legends with a known scale open a picker, so a click on a schedule block does
                // nothing.
                if (key?.StartsWith("extra:", StringComparison.Ordinal) == true
                    && int.TryParse(key.Substring("extra:".Length), out int scaleItemIndex)
                    && scaleItemIndex >= 0 && scaleItemIndex < _projectItems.Count)
                {
                    ExtraItem item = _projectItems[scaleItemIndex];
                    if (item.Kind != "Schedule" && item.Scale > 0)
                    {
                        ShowExtraScaleMenu(block, item);
                    }
                }

                return;
            }

            // Converts the block's final canvas position back to its centre in sheet feet, undoing
            // the conversion in DrawPreviewBlock. Example: left 57 px and width 46 px give X = (57
            // + 23) / 200 = 0.4. Top 84 px and height 24 px give Y = 1.98 - 96 / 200 = 1.5.
            // Because the drag clamp matches the draw clamp, the stored point redraws the block
            // where it was dropped.
            double newPxLeft = Canvas.GetLeft(block);
            double newPxTop = Canvas.GetTop(block);
            double centerXft = (newPxLeft + (block.Width / 2.0)) / PreviewPxPerFt;
            double centerYft = PaperHFt - ((newPxTop + (block.Height / 2.0)) / PreviewPxPerFt);

            System.Windows.Point posFt = new System.Windows.Point(centerXft, centerYft);
            // The fixed keys update their own position fields. An 'extra:' key updates the
            // matching project item, and an unknown key is ignored. No redraw is needed, because
            // the block already sits where it was dropped.
            switch (key)
            {
                case "top":
                    _topPosFt = posFt;
                    break;
                case "front":
                    _frontPosFt = posFt;
                    break;
                case "left":
                    _leftPosFt = posFt;
                    break;
                case "right":
                    _rightPosFt = posFt;
                    break;
                case "iso":
                    _isoPosFt = posFt;
                    break;
                case "sched":
                    _schedPosFt = posFt;
                    break;
                default:
                    if (key != null && key.StartsWith("extra:", StringComparison.Ordinal)
                        && int.TryParse(key.Substring("extra:".Length), out int itemIndex)
                        && itemIndex >= 0 && itemIndex < _projectItems.Count)
                    {
                        _projectItems[itemIndex].PosFt = posFt;
                    }
                    break;
            }
        }

        // A plain click on a project view or legend block opens a scale picker for that view.
        private void ShowExtraScaleMenu(Border block, ExtraItem item)
        {
            // Offers the fixed scale list plus the view's own scale when it is not already in it,
            // kept sorted. Example: a view at 1:75 gets 1:75 inserted between 1:50 and 1:100,
            // marked current. The tick follows the chosen Scale, which may differ from the current
            // one.
            var menu = new ContextMenu();
            var scales = new List<int> { 10, 20, 25, 50, 100, 200, 500 };
            if (item.OriginalScale > 0 && !scales.Contains(item.OriginalScale))
            {
                scales.Add(item.OriginalScale);
                scales.Sort();
            }

            foreach (int denominator in scales)
            {
                var menuItem = new MenuItem
                {
                    Header = denominator == item.OriginalScale
                        ? $"1 : {denominator}  (current)"
                        : $"1 : {denominator}",
                    IsCheckable = true,
                    IsChecked = denominator == item.Scale,
                    Tag = denominator,
                    ToolTip = denominator == item.OriginalScale
                        ? $"Keep the view's current scale 1:{denominator}."
                        : $"Change this view's scale to 1:{denominator} when the sheet is created.",
                };
                // Each click writes the new denominator onto the shared ExtraItem and redraws,
                // which resizes the block through the factor in DrawExtraItemBlocks. The view
                // itself changes only when the sheet is created, through the Scale of its
                // placement.
                menuItem.Click += (s, args) =>
                {
                    if ((s as MenuItem)?.Tag is int scale)
                    {
                        item.Scale = scale;
                        UpdatePreview();
                    }
                };
                menu.Items.Add(menuItem);
            }

            menu.PlacementTarget = block;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            menu.IsOpen = true;
        }

        private void ShowScaleMenu(Border block, string key)
        {
            // Any key other than iso, top, left or right maps to the front combo.
            ComboBox combo = key == "iso" ? isoScaleCombo
                : key == "top" ? topScaleCombo
                : key == "left" ? leftScaleCombo
                : key == "right" ? rightScaleCombo
                : frontScaleCombo;
            if (combo == null)
            {
                return;
            }

            // A fallback of 0 ticks no entry when the combo has nothing selected. The menu mirrors
            // the combo's items and skips any whose Tag is not an int.
            int currentDenominator = ReadScale(combo, 0);
            var menu = new ContextMenu();
            foreach (object raw in combo.Items)
            {
                if (!(raw is ComboBoxItem comboItem) || !(comboItem.Tag is int denominator))
                {
                    continue;
                }

                var menuItem = new MenuItem
                {
                    Header = $"1 : {denominator}",
                    IsCheckable = true,
                    IsChecked = denominator == currentDenominator,
                    Tag = comboItem,
                    ToolTip = $"Set this view's scale to 1:{denominator} — the preview block resizes immediately.",
                };
                // A click only changes the combo's selection and calls no redraw here, so the
                // block's resize depends on the combo's selection-changed handling.
                menuItem.Click += (s, args) =>
                {
                    combo.SelectedItem = (s as MenuItem)?.Tag as ComboBoxItem;
                };
                menu.Items.Add(menuItem);
            }

            menu.PlacementTarget = block;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            menu.IsOpen = true;
        }

        // --- Scale combos ---

        private static void PopulateScaleCombo(ComboBox combo, int defaultDenominator)
        {
            // Fills the combo with the same seven scales used elsewhere, each Tag holding the
            // denominator that ReadScale returns. If the default is not among them, the first
            // entry, 1:10, is selected.
            if (combo == null)
            {
                return;
            }

            combo.Items.Clear();
            int[] scales = { 10, 20, 25, 50, 100, 200, 500 };
            foreach (int denominator in scales)
            {
                var item = new ComboBoxItem { Content = $"1 : {denominator}", Tag = denominator, ToolTip = $"Sets the view scale to 1:{denominator}." };
                combo.Items.Add(item);
                if (denominator == defaultDenominator)
                {
                    combo.SelectedItem = item;
                }
            }

            if (combo.SelectedItem == null && combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns the selected item's int Tag, or the fallback when the combo is null, has nothing
        /// selected, or holds a Tag that is not an int.
        /// </summary>
        private static int ReadScale(ComboBox combo, int fallback)
            => (combo?.SelectedItem as ComboBoxItem)?.Tag is int value ? value : fallback;

        // --- Pick line ---

        private void PickElementBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The window is hidden so the user can pick in the model. Every path of the queued
            // operation reaches the Dispatcher.Invoke that shows it again, because all exceptions
            // are caught into error.
            Hide();

            CreateBusbarSheetEventHandler.Instance.Operation = app =>
            {
                string error = null;
                List<ElementId> ids = null;
                string lineId = null;
                string lineName = null;
                List<string> revitParams = null;
                double sizeX = 0, sizeY = 0, sizeZ = 0;

                try
                {
                    UIDocument uidoc = app.ActiveUIDocument;
                    Document doc = uidoc.Document;

                    Element picked = null;
                    // Pressing Esc leaves picked null, so ids and error both stay null, and the
                    // window reappears with the previous line unchanged.
                    try
                    {
                        Reference reference = uidoc.Selection.PickObject(
                            ObjectType.Element,
                            _isProductionMode
                                ? "Pick the single busbar element you want a production sheet for."
                                : "Pick any element on the busbar line you want a sheet for.");
                        picked = doc.GetElement(reference);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // user pressed Esc
                    }

                    // Only family instances are accepted. The LineId read here is just a first
                    // check; it is replaced below by the majority value when there is one.
                    if (picked is FamilyInstance)
                    {
                        lineId = picked.Read<string>(BusbarParameter.LineId);
                        lineName = picked.Read<string>(BusbarParameter.LineName);

                        if (string.IsNullOrWhiteSpace(lineId))
                        {
                            error = "Picked element has no LineId — pick an element on a routed busbar line (LineId is stamped automatically when the line is created).";
                        }
                        else
                        {
                            // Production mode keeps only the picked element; otherwise
                            // RevitHelper.GetAllConnectedElements gathers the connected elements.
                            List<Element> lineElements = _isProductionMode
                                ? new List<Element> { picked }
                                : RevitHelper.GetAllConnectedElements(picked, false);
                            ids = lineElements.Select(element => element.Id).ToList();

                            // Use the LineId most of the line's own elements agree on.
                            string majorityLineId = lineElements
                                .Select(element => element.Read<string>(BusbarParameter.LineId))
                                .Where(value => !string.IsNullOrWhiteSpace(value))
                                .GroupBy(value => value, StringComparer.Ordinal)
                                .OrderByDescending(group => group.Count())
                                .Select(group => group.Key)
                                .FirstOrDefault();
                            // Elements without a LineId take no part in the vote.
                            // OrderByDescending is stable, so on a tie the value met first among
                            // the elements wins. Example: A, B, A gives A, and A, B also gives A.
                            if (!string.IsNullOrWhiteSpace(majorityLineId))
                            {
                                lineId = majorityLineId;
                            }

                            // Names are trimmed and de-duplicated case-insensitively across all
                            // the elements.
                            var paramNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (Element ev in lineElements)
                            {
                                foreach (Parameter p in ev.Parameters)
                                {
                                    string n = p?.Definition?.Name;
                                    if (!string.IsNullOrWhiteSpace(n))
                                    {
                                        paramNames.Add(n.Trim());
                                    }
                                }
                            }

                            // Every parameter the line's own elements carry (see RenderParameterList).
                            revitParams = paramNames
                                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // Merges the elements' model bounding boxes into one; elements whose
                            // box is null or throws are skipped. Example: boxes spanning X 0–5 and
                            // 4–12 give sizeX 12. If no element has a box, the sizes stay 0 and
                            // the preview uses its default extents.
                            XYZ minPt = null, maxPt = null;
                            foreach (Element ev in lineElements)
                            {
                                BoundingBoxXYZ bb;
                                try
                                {
                                    bb = ev.get_BoundingBox(null);
                                }
                                catch
                                {
                                    bb = null;
                                }

                                if (bb == null)
                                {
                                    continue;
                                }

                                if (minPt == null)
                                {
                                    minPt = bb.Min;
                                    maxPt = bb.Max;
                                }
                                else
                                {
                                    minPt = new XYZ(
                                        Math.Min(minPt.X, bb.Min.X),
                                        Math.Min(minPt.Y, bb.Min.Y),
                                        Math.Min(minPt.Z, bb.Min.Z));
                                    maxPt = new XYZ(
                                        Math.Max(maxPt.X, bb.Max.X),
                                        Math.Max(maxPt.Y, bb.Max.Y),
                                        Math.Max(maxPt.Z, bb.Max.Z));
                                }
                            }

                            if (minPt != null)
                            {
                                sizeX = maxPt.X - minPt.X;
                                sizeY = maxPt.Y - minPt.Y;
                                sizeZ = maxPt.Z - minPt.Z;
                            }
                        }
                    }
                    else if (picked != null)
                    {
                        error = "Picked element is not a busbar family instance — pick an element of a routed busbar line.";
                    }
                }
                catch (Exception ex)
                {
                    error = "Pick failed: " + ex.Message;
                }

                Dispatcher.Invoke(() =>
                {
                    // The line fields change only when ids is set, which happens only after a
                    // successful pick. A failure shows its message but keeps the earlier line. The
                    // refresh calls below run either way.
                    if (ids != null)
                    {
                        m_lineElementIds = ids;
                        m_lineId = lineId;
                        m_lineName = lineName;
                        m_revitParameterNames = revitParams ?? new List<string>();
                        _lineSizeXFt = sizeX;
                        _lineSizeYFt = sizeY;
                        _lineSizeZFt = sizeZ;
                        elementCountLabel.Text = ids.Count.ToString();
                        lineNameLabel.Text = string.IsNullOrWhiteSpace(lineName) ? "(unnamed)" : lineName;
                        lineIdLabel.Text = lineId;
                        pickInfoLabel.Text = string.Empty;
                        RenderParameterList();
                    }
                    else if (error != null)
                    {
                        pickInfoLabel.Text = error;
                    }

                    UpdateScheduleSectionEnabled();
                    UpdateCreateButton();
                    UpdatePreview();

                    Show();
                    Activate();
                });
            };
            CreateBusbarSheetEventHandler.Event?.Raise();
        }

        // --- Parameters ---

        // VELVEREN's own BOM parameters come first (pre-ticked, each marked with an "VELVEREN" badge),
        // followed by every schedulable Duct Fittings field and every parameter the picked line's
        // elements carry. The search box only filters what is displayed — a ticked parameter stays
        // selected even when filtered out of view.
        private void RenderParameterList()
        {
            // Snapshots the existing rows by name, case-insensitively, so ticks survive the
            // rebuild. Names in _paramRows are unique under that comparer, so ToDictionary never
            // meets a duplicate key.
            var priorSelectionState = _paramRows.ToDictionary(
                r => r.Name,
                r => r,
                StringComparer.OrdinalIgnoreCase);

            _paramRows.Clear();
            var velverenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only entries with Status 1 and Visible 1 are used, in ColumnIndex order; a null
            // store gives an empty list.
            var velverenRows = PluginDataStore.ProductListFormParameters?
                .Where(p => p != null && p.Status == 1 && p.Visible == 1)
                .OrderBy(p => p.ColumnIndex)
                .ToList()
                ?? new List<BusbarPluginProductListFormParameter>();
            foreach (BusbarPluginProductListFormParameter p in velverenRows)
            {
                // The row name falls back from ParameterName to ColumnText to ColumnName, trimmed.
                // Entries with no name, or a name already used, are skipped. The display adds
                // ColumnText in brackets when it differs: a name L with column text Length shows
                // as 'L  (Length)'.
                string name = !string.IsNullOrWhiteSpace(p.ParameterName) ? p.ParameterName.Trim()
                    : !string.IsNullOrWhiteSpace(p.ColumnText) ? p.ColumnText.Trim() : p.ColumnName?.Trim();
                if (!string.IsNullOrWhiteSpace(name) && velverenNames.Add(name))
                {
                    string display = !string.IsNullOrWhiteSpace(p.ColumnText)
                        && !string.Equals(p.ColumnText, name, StringComparison.OrdinalIgnoreCase)
                        ? name + "  (" + p.ColumnText + ")"
                        : name;
                    // New plug-in rows start ticked for the BOM, and only G_ProductName starts
                    // ticked for the isometric text label. Rows that existed before keep both of
                    // their earlier ticks.
                    bool has = priorSelectionState.TryGetValue(name, out ParamRow priorRow);
                    _paramRows.Add(new ParamRow
                    {
                        Name = name,
                        Display = display,
                        IsVelveren = true,
                        Selected = has ? priorRow.Selected : true,
                        LabelSelected = has ? priorRow.LabelSelected : string.Equals(name, "G_ProductName", StringComparison.OrdinalIgnoreCase),
                    });
                }
            }

            // The category fields and the line's parameters are merged into one case-insensitive
            // sorted set, so a name found in both appears once. Names already used by plug-in rows
            // are left out. These rows start unticked unless they were ticked before.
            var ordered = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string paramName in _categoryParameterNames)
            {
                ordered.Add(paramName);
            }

            foreach (string paramName in m_revitParameterNames)
            {
                ordered.Add(paramName);
            }

            foreach (string name in ordered.Where(n => !velverenNames.Contains(n)))
            {
                bool hadPrior = priorSelectionState.TryGetValue(name, out ParamRow priorRow);
                _paramRows.Add(new ParamRow
                {
                    Name = name,
                    Display = name,
                    IsVelveren = false,
                    Selected = hadPrior && priorRow.Selected,
                    LabelSelected = hadPrior && priorRow.LabelSelected,
                });
            }

            RenderParameterListItems();
        }

        private void RenderParameterListItems()
        {
            // Only redraws the list: the row objects and their ticks are untouched, so hidden rows
            // stay selected. The filter matches either Display or Name.
            if (parameterListHost == null)
            {
                return;
            }

            parameterListHost.Children.Clear();
            string filter = bomSearchTxt?.Text?.Trim() ?? string.Empty;
            List<ParamRow> shown = _paramRows
                .Where(r => filter.Length == 0
                    || r.Display.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                    || r.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            if (shown.Count == 0)
            {
                // With no rows at all, the list is still waiting for LoadProjectItems, hence the
                // loading text.
                parameterListHost.Children.Add(new TextBlock
                {
                    Text = _paramRows.Count == 0
                        ? "Loading the Duct Fittings parameter list..."
                        : "No parameter matches the search text.",
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 160, 166)),
                    TextWrapping = TextWrapping.Wrap,
                    ToolTip = "Every schedulable field of the Duct Fittings category is listed here; VELVEREN-owned ones are pre-ticked and badged. Ticked parameters stay selected even when filtered out of view.",
                });
                return;
            }

            foreach (ParamRow row in shown)
            {
                AddParameterCheck(row);
            }
        }

        private void AddParameterCheck(ParamRow row)
        {
            // The BOM box is greyed out and disabled while the schedule is off or while a template
            // supplies the columns. The T toggle stays usable in both cases. Both flags are fixed
            // when the row is built, so any change to them needs a redraw.
            bool labelDisabled = createScheduleCheck?.IsChecked != true || IsScheduleTemplateChosen();
            bool isoTextOn = isoViewCheck?.IsChecked == true && isoTextCheck?.IsChecked == true;

            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = row.Display,
                FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });

            if (row.IsVelveren)
            {
                var badge = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(218, 41, 28)),
                    CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(4, 0, 4, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    ToolTip = "VELVEREN parameter — part of the plug-in's standard BOM column set.",
                };
                badge.Child = new TextBlock
                {
                    Text = "VELVEREN",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Colors.White),
                };
                content.Children.Add(badge);
            }

            var bomPick = new CheckBox
            {
                Content = content,
                Tag = row,
                IsChecked = row.Selected,
                IsEnabled = !labelDisabled,
                Opacity = labelDisabled ? 0.55 : 1,
                FontSize = 11,
                Margin = new Thickness(4, 2, 0, 2),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = row.IsVelveren
                    ? "VELVEREN parameter '" + row.Name + "' — a standard column of the VELVEREN BOM. Pre-ticked; untick to drop it from this sheet's schedule."
                    : "Schedulable Duct Fittings field '" + row.Name + "'. Tick to include it as a BOM column.",
            };
            // The handlers write straight to the captured row, re-sync the select-all box and
            // redraw, so the width of the BOM block follows the tick count.
            bomPick.Checked += (s, e) =>
            {
                row.Selected = true;
                SyncSelectAllParamsCheck();
                UpdatePreview();
            };
            bomPick.Unchecked += (s, e) =>
            {
                row.Selected = false;
                SyncSelectAllParamsCheck();
                UpdatePreview();
            };

            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(bomPick, 0);
            rowGrid.Children.Add(bomPick);

            // The T toggle sits in the auto-width column and appears only while the isometric view
            // and its text labels are both on.
            if (isoTextOn)
            {
                var labelPick = new CheckBox
                {
                    IsChecked = row.LabelSelected,
                    Margin = new Thickness(0, 2, 6, 2),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    ToolTip = "Include '" + row.Name + "' in the per-element text label stamped on the isometric view. Independent of the BOM column tick on the left.",
                };
                var toggleBadge = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 111, 235)),
                    CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(4, 0, 4, 1),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                toggleBadge.Child = new TextBlock
                {
                    Text = "T",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Colors.White),
                };
                labelPick.Content = toggleBadge;
                // The T toggle only stores LabelSelected; no redraw is needed, because the preview
                // does not show labels.
                labelPick.Checked += (s, e) => row.LabelSelected = true;
                labelPick.Unchecked += (s, e) => row.LabelSelected = false;
                Grid.SetColumn(labelPick, 1);
                rowGrid.Children.Add(labelPick);
            }

            parameterListHost.Children.Add(rowGrid);
        }

        private void BomSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (bomSearchPlaceholder != null)
            {
                bomSearchPlaceholder.Visibility = string.IsNullOrEmpty(bomSearchTxt?.Text) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Filtering only redraws the items; it never rebuilds rows from their sources.
            RenderParameterListItems();
        }

        // --- Schedule + visibility interactions ---

        private void CreateScheduleCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Schedule state changes which rows are enabled, whether the button can turn on, and
            // whether the BOM block is drawn.
            UpdateScheduleSectionEnabled();
            UpdateCreateButton();
            UpdatePreview();
        }

        private void AnyOption_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateScaleComboVisibility();

            // The text-label box is usable only while the isometric view is ticked. Its checked
            // state is kept when disabled, but CreateIsoTextLabels also requires the iso box.
            if (isoTextCheck != null)
            {
                bool isoOn = isoViewCheck?.IsChecked == true;
                isoTextCheck.IsEnabled = isoOn;
                isoTextCheck.Opacity = isoOn ? 1.0 : 0.55;
            }

            // allViewsCheck is ticked only when all five views are ticked. The flag is raised
            // around the assignment, so AllViewsCheck_Changed, if this assignment raises it,
            // returns early instead of pushing the new value back onto the five view boxes.
            if (!_suppressAllViewsSync && allViewsCheck != null)
            {
                _suppressAllViewsSync = true;
                bool allNow = isoViewCheck?.IsChecked == true && topViewCheck?.IsChecked == true
                    && frontViewCheck?.IsChecked == true && leftViewCheck?.IsChecked == true
                    && rightViewCheck?.IsChecked == true;
                allViewsCheck.IsChecked = allNow;
                _suppressAllViewsSync = false;
            }

            UpdateScheduleSectionEnabled();
            UpdateCreateButton();
            UpdatePreview();
        }

        private void ScaleCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void AllViewsCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_suppressAllViewsSync)
            {
                return;
            }

            // The flag is raised while the five boxes are set, so their change handling skips the
            // all-views sync. One AnyOption_Changed call afterwards then refreshes everything
            // once.
            bool on = allViewsCheck.IsChecked == true;
            _suppressAllViewsSync = true;
            isoViewCheck.IsChecked = on;
            topViewCheck.IsChecked = on;
            frontViewCheck.IsChecked = on;
            leftViewCheck.IsChecked = on;
            rightViewCheck.IsChecked = on;
            _suppressAllViewsSync = false;

            AnyOption_Changed(sender, e);
        }

        private void SelectAllParamsCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Returns early while SyncSelectAllParamsCheck is setting the box, so mirroring the
            // rows' state never overwrites them. Otherwise every row takes the new value,
            // including rows hidden by the search.
            if (_suppressAllViewsSync)
            {
                return;
            }

            bool on = selectAllParamsCheck.IsChecked == true;
            foreach (ParamRow row in _paramRows)
            {
                row.Selected = on;
            }

            RenderParameterListItems();
            UpdatePreview();
        }

        private void SyncSelectAllParamsCheck()
        {
            // The select-all box is ticked only when every row is ticked; the sync is skipped when
            // there are no rows.
            if (selectAllParamsCheck == null || _paramRows.Count == 0)
            {
                return;
            }

            _suppressAllViewsSync = true;
            selectAllParamsCheck.IsChecked = _paramRows.All(r => r.Selected);
            _suppressAllViewsSync = false;
        }

        /// <summary>
        /// True only when the selected template entry's Tag is an ElementId. '(None)' carries null
        /// and counts as no template.
        /// </summary>
        private bool IsScheduleTemplateChosen() => (scheduleTemplateCombo?.SelectedItem as ComboBoxItem)?.Tag is ElementId;

        private void UpdateScheduleSectionEnabled()
        {
            bool scheduleOn = createScheduleCheck?.IsChecked == true;
            bool templateChosen = IsScheduleTemplateChosen();
            bool paramListEnabled = scheduleOn && !templateChosen;

            bool isoTextOn = isoViewCheck?.IsChecked == true && isoTextCheck?.IsChecked == true;
            // The parameter list is redrawn first, because a row's enabled state and its T toggle
            // are fixed when the row is built.
            RenderParameterListItems(); // the rows' enabled state and T toggles depend on these flags

            if (bomSearchTxt != null)
            {
                // The search box stays usable while either the BOM boxes or the T toggles can be
                // used. The template combo follows the schedule box alone.
                bool canFilter = paramListEnabled || isoTextOn;
                bomSearchTxt.IsEnabled = canFilter;
                bomSearchTxt.Opacity = canFilter ? 1.0 : 0.55;
            }

            if (scheduleTemplateCombo != null)
            {
                scheduleTemplateCombo.IsEnabled = scheduleOn;
                scheduleTemplateCombo.Opacity = scheduleOn ? 1.0 : 0.55;
            }
        }

        private void IsoTextCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateScheduleSectionEnabled();
        }

        private void ScheduleTemplateCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateScheduleSectionEnabled();
            UpdatePreview();
        }

        // --- Create ---

        private void UpdateCreateButton()
        {
            if (createSheetBtn == null)
            {
                return;
            }

            // The button needs a picked line plus something to place: a view, or, in line mode
            // only, a schedule or a ticked project item.
            bool haveLine = m_lineElementIds.Count > 0;
            bool haveAnyView = isoViewCheck?.IsChecked == true || topViewCheck?.IsChecked == true
                || frontViewCheck?.IsChecked == true || leftViewCheck?.IsChecked == true
                || rightViewCheck?.IsChecked == true;
            bool haveSchedule = !_isProductionMode && createScheduleCheck?.IsChecked == true;
            bool haveProjectItem = !_isProductionMode && _projectItems.Any(i => i.Selected);
            createSheetBtn.IsEnabled = haveLine && (haveAnyView || haveSchedule || haveProjectItem);
        }

        private void CreateSheetBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Returns when nothing is picked, the same condition the button's enabled rule checks.
            if (m_lineElementIds.Count == 0)
            {
                return;
            }

            // The options are a snapshot of the window's state at this moment; later changes in
            // the window do not reach the queued operation. Left, right, schedule and project
            // items are forced off in production mode. ScheduleParameterNames is empty when a
            // template defines the columns. A placement's Scale is 0 unless a known scale was
            // changed: a view at 1:100 set to 1:50 sends 50, and one left at 1:100 sends 0.
            var options = new BusbarSheetOptions
            {
                IsProductionSheet = _isProductionMode,
                LineElementIds = m_lineElementIds.ToList(),
                LineId = m_lineId,
                LineName = m_lineName,

                CreateIsometricView = isoViewCheck.IsChecked == true,
                CreateTopView = topViewCheck.IsChecked == true,
                CreateFrontView = frontViewCheck.IsChecked == true,
                CreateLeftView = !_isProductionMode && leftViewCheck.IsChecked == true,
                CreateRightView = !_isProductionMode && rightViewCheck.IsChecked == true,
                CreateIsoTextLabels = isoViewCheck.IsChecked == true && isoTextCheck.IsChecked == true,
                TextLabelParameterNames = _paramRows.Where(r => r.LabelSelected).Select(r => r.Name).ToList(),

                IsometricScale = ReadScale(isoScaleCombo, 50),
                TopScale = ReadScale(topScaleCombo, 100),
                FrontScale = ReadScale(frontScaleCombo, 100),
                LeftScale = ReadScale(leftScaleCombo, 100),
                RightScale = ReadScale(rightScaleCombo, 100),

                IsoPosX = _isoPosFt.X,
                IsoPosY = _isoPosFt.Y,
                TopPosX = _topPosFt.X,
                TopPosY = _topPosFt.Y,
                FrontPosX = _frontPosFt.X,
                FrontPosY = _frontPosFt.Y,
                LeftPosX = _leftPosFt.X,
                LeftPosY = _leftPosFt.Y,
                RightPosX = _rightPosFt.X,
                RightPosY = _rightPosFt.Y,
                SchedPosX = _schedPosFt.X,
                SchedPosY = _schedPosFt.Y,

                TitleBlockTypeId = (titleBlockCombo?.SelectedItem as ComboBoxItem)?.Tag as ElementId,

                CreateSchedule = !_isProductionMode && createScheduleCheck.IsChecked == true,
                ScheduleTemplateId = (scheduleTemplateCombo?.SelectedItem as ComboBoxItem)?.Tag as ElementId,
                ScheduleParameterNames = IsScheduleTemplateChosen()
                    ? new List<string>()
                    : _paramRows.Where(r => r.Selected).Select(r => r.Name).ToList(),

                ExtraPlacements = _isProductionMode
                    ? new List<BusbarSheetExtraPlacement>()
                    : _projectItems.Where(i => i.Selected)
                        .Select(i => new BusbarSheetExtraPlacement
                        {
                            ViewId = i.Id,
                            Name = i.Name,
                            PosX = i.PosFt.X,
                            PosY = i.PosFt.Y,
                            Scale = i.Scale > 0 && i.Scale != i.OriginalScale ? i.Scale : 0,
                        })
                        .ToList(),
            };

            // Both checks run before the window hides, so the user can change the choice in place.
            // The template test in the first check is needed because a chosen template always
            // sends an empty name list.
            if (options.CreateSchedule && options.ScheduleParameterNames.Count == 0 && !IsScheduleTemplateChosen())
            {
                VELVERENDialog.ShowWarning("BOM schedule is enabled but no parameter is ticked — tick at least one column, pick a schedule template, or disable the schedule.", "Create Busbar Sheet");
                return;
            }

            if (options.CreateIsoTextLabels && options.TextLabelParameterNames.Count == 0)
            {
                VELVERENDialog.ShowWarning("Product text labels are enabled but no parameter is marked with the T toggle — mark at least one parameter in the BOM Schedule list, or untick Product text labels.", "Create Busbar Sheet");
                return;
            }

            // The window stays hidden while Revit works. It is closed on success and shown again
            // after an error.
            Hide();
            CreateBusbarSheetEventHandler.Instance.Operation = app =>
            {
                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        return;
                    }

                    // Shared parameter binding runs before the sheet transaction opens, and only
                    // when a schedule is requested.
                    if (options.CreateSchedule)
                    {
                        SharedParameterService.EnsureScheduleParametersBound(app, doc);
                        SharedParameterService.EnsureTakeoffKeyBound(app, doc);
                    }

                    BusbarSheetResult result;
                    // All sheet creation runs in one transaction. On any exception it is rolled
                    // back, unless already rolled back, and the exception is rethrown to the outer
                    // catch, which shows the error report and the window again.
                    using (Transaction transaction = new Transaction(doc, "VELVEREN - Create Busbar Sheet"))
                    {
                        transaction.Start();
                        try
                        {
                            result = BusbarSheetCreationManager.Create(doc, options);
                            transaction.Commit();
                        }
                        catch
                        {
                            if (transaction.HasStarted() && transaction.GetStatus() != TransactionStatus.RolledBack)
                            {
                                transaction.RollBack();
                            }

                            throw;
                        }
                    }

                    try
                    {
                        // Switching to the new sheet is tried only after the commit, and any
                        // failure there is ignored.
                        if (result.Sheet != null)
                        {
                            app.ActiveUIDocument.ActiveView = result.Sheet;
                        }
                    }
                    catch
                    {
                        // selecting the new sheet is a convenience — the sheet already exists
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // At most eight warnings are listed; eleven warnings, for example, give
                        // eight lines and a trailing '...'.
                        if (result.Warnings.Count > 0)
                        {
                            VELVERENDialog.ShowWarning(
                                "Sheet created with warnings:\n - " + string.Join("\n - ", result.Warnings.Take(8)) + (result.Warnings.Count > 8 ? "\n - ..." : string.Empty),
                                "Create Busbar Sheet");
                        }

                        Close();
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while creating the busbar sheet.", "Create Busbar Sheet Error", "CreateSheetBtn_Click path", null, "BBP-UI-002");
                        Show();
                    });
                }
            };
            CreateBusbarSheetEventHandler.Event?.Raise();
        }

        private void CloseBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// One project view, legend or schedule offered for placement. Kind is 'View', 'Legend' or
        /// 'Schedule'. PosFt is the block's centre in sheet feet and stays (0,0) until the item is
        /// first placed. OriginalScale is the scale read from the project and Scale the chosen one.
        /// A value of 0 means the scale is unknown, and schedules always keep 0.
        /// </summary>
        private class ExtraItem
        {
            public ElementId Id { get; set; }

            public string Name { get; set; }

            public string Kind { get; set; }

            public bool Selected { get; set; }

            public System.Windows.Point PosFt { get; set; }

            public int OriginalScale { get; set; }

            public int Scale { get; set; }
        }

        /// <summary>
        /// One entry of the BOM list. Name is the parameter name sent to sheet creation, and
        /// Display is the text shown. Selected marks a BOM column and LabelSelected an isometric
        /// text-label entry; the two are independent. The remaining flag marks rows from the
        /// plug-in's own parameter set, which are badged and start ticked.
        /// </summary>
        private class ParamRow
        {
            public string Name { get; set; }

            public string Display { get; set; }

            public bool IsVelveren { get; set; }

            public bool Selected { get; set; }

            public bool LabelSelected { get; set; }
        }
    }
}
