/*
 * Collects the options for one busbar drawing sheet in a WPF window and hands all Revit work to an
 * external event. Each document read or write is placed in
 * CreateBusbarSheetEventHandler.Instance.Operation, the event is raised, and results come back to
 * the window through Dispatcher.Invoke. Picking an element fills the line state (element ids,
 * LineId, name, parameter names, overall size), which drives the parameter list, the Create button
 * and a scaled layout preview. Dragging a preview block stores its centre in sheet feet, and
 * clicking a block opens a scale menu. Create Sheet copies everything into BusbarSheetOptions,
 * checks it, and runs BusbarSheetCreationManager.Create in one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Managers;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using Point = System.Windows.Point;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// Pick one busbar element -> every element connected to it is gathered (or just the picked
    /// element for a production sheet) -> create one sheet with isometric/top/front/left/right
    /// views plus an optional BOM schedule of user-chosen parameters and extra project views ->
    /// a scaled-rectangle layout preview lets the user drag every block into place.
    /// </summary>
    public partial class CreateBusbarSheetForm : Window
    {
        private readonly UIApplication _uiApp;

        /// <summary>
        /// True while the Production radio is checked. It decides whether a pick gathers the
        /// connected line or only the picked element, which controls are shown, and whether the
        /// schedule and extras are sent.
        /// </summary>
        private bool _isProductionMode;
        /// <summary>
        /// Ids gathered by the last successful pick. An empty list means nothing is picked: it
        /// disables Create Sheet and makes the preview show only project items.
        /// </summary>
        private List<ElementId> _lineElementIds = new();
        private string _lineId;
        private string _lineName;
        /// <summary>
        /// Parameter names read from the picked elements. They are merged with
        /// _categoryParameterNames into the non-VELVEREN rows of the BOM list.
        /// </summary>
        private List<string> _revitParameterNames = new();
        /// <summary>
        /// Schedulable Duct Fittings field names found by LoadProjectItems. The list stays empty
        /// until that external event returns.
        /// </summary>
        private List<string> _categoryParameterNames = new();
        /// <summary>
        /// Views, legends and schedules offered under Add From Project, sorted by Kind then Name.
        /// Preview keys "extra:N" index into this list, so its order must not change between
        /// drawing and dropping a block.
        /// </summary>
        private readonly List<ExtraItem> _projectItems = new();
        /// <summary>
        /// Every BOM parameter row, whether shown or filtered out. Selected and LabelSelected here,
        /// not the checkboxes, are what CreateSheetBtn_Click reads.
        /// </summary>
        private readonly List<ParamRow> _paramRows = new();

        /// <summary>
        /// Extents of the union bounding box of the picked elements, in feet. They stay 0 when no
        /// element has a bounding box, and the preview then uses its default sizes.
        /// </summary>
        private double _lineSizeXFt;
        private double _lineSizeYFt;
        private double _lineSizeZFt;

        // ----------------------------------------------------------------
        // Layout preview geometry: each block is a rectangle sized from the line's
        // bounding box and the chosen scale, placed on the canvas in sheet feet.
        // ----------------------------------------------------------------
        private const double PreviewPxPerFt = 200.0;
        private const double PaperWFt = 2.8;
        /// <summary>
        /// Converts between sheet Y, which grows upward, and canvas Y, which grows downward:
        /// canvasTopFt = PaperHFt - centerY - h/2.
        /// </summary>
        private const double PaperHFt = 1.98;
        /// <summary>
        /// Besides the strip width, this also sets a legend block's height and the vertical step
        /// between newly ticked project items.
        /// </summary>
        private const double TitleStripWFt = 0.32;

        /// <summary>
        /// Drag state, set in PreviewBlock_MouseDown and cleared in PreviewBlock_MouseUp.
        /// _dragBlock is non-null only while a press is in progress.
        /// </summary>
        private System.Windows.Controls.Border _dragBlock;
        private string _dragKey;
        private Point _dragMouseStart;
        private double _dragBlockStartLeft;
        private double _dragBlockStartTop;
        /// <summary>
        /// Re-entrancy guard shared by the All-views checkbox and the select-all-parameters header.
        /// While it is set, handlers that would write back to the other checkbox return early.
        /// </summary>
        private bool _suppressAllViewsSync;

        // Current centers, in sheet feet (origin = sheet's bottom-left corner, +X right, +Y up).
        private Point _topPosFt = new Point(0.4, 1.5);
        private Point _frontPosFt = new Point(0.4, 0.7);
        private Point _leftPosFt = new Point(2.15, 0.7);
        private Point _rightPosFt = new Point(2.45, 0.7);
        private Point _isoPosFt = new Point(1.7, 1.4);
        private Point _schedPosFt = new Point(1.2, 0.45);

        /// <summary>
        /// A view, legend or schedule already in the project that can be placed on the new sheet.
        /// </summary>
        private class ExtraItem
        {
            /// <summary>
            /// Element id of the project view or schedule. It becomes
            /// BusbarSheetExtraPlacement.ViewId.
            /// </summary>
            public ElementId Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// One of "Legend", "Schedule" or "View". It picks the block size, the list group and
            /// whether a scale menu is offered.
            /// </summary>
            public string Kind { get; set; }
            public bool Selected { get; set; }
            /// <summary>
            /// Centre on the sheet in feet. It is (0,0) until the item is first ticked, and
            /// ProjectItem_Toggled treats that value as "not yet placed".
            /// </summary>
            public Point PosFt { get; set; }
            /// <summary>
            /// The view's scale denominator read from the document, or 0 when it is a schedule or
            /// the read threw.
            /// </summary>
            public int OriginalScale { get; set; }
            /// <summary>
            /// Scale denominator chosen in the preview menu. It starts equal to OriginalScale, and
            /// only a different value is sent as an override.
            /// </summary>
            public int Scale { get; set; }
        }

        /// <summary>
        /// One row of the BOM parameter list — VELVEREN parameters (from
        /// PluginDataStore.ProductListFormParameters) and native Revit parameters
        /// sharing this one list.
        /// </summary>
        private class ParamRow
        {
            /// <summary>
            /// Parameter name, also the case-insensitive key used to carry state across rebuilds
            /// and the name sent to the sheet options.
            /// </summary>
            public string Name { get; set; }
            public string Display { get; set; }
            public bool IsVelveren { get; set; }
            /// <summary>
            /// Whether the parameter becomes a BOM column.
            /// </summary>
            public bool Selected { get; set; }
            /// <summary>
            /// Whether the parameter goes into the isometric text labels. It is independent of
            /// Selected.
            /// </summary>
            public bool LabelSelected { get; set; }
        }

        /// <summary>
        /// Throws when uiApp is null. Filling the controls waits for Loaded, when the named XAML
        /// elements exist.
        /// </summary>
        public CreateBusbarSheetForm(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Scale combos are filled first because the Update methods and the preview read them
        /// through ReadScale. LoadProjectItems runs last and finishes later, through the external
        /// event.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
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

        // ----------------------------------------------------------------
        // Sheet purpose: full line sheet or single-element production sheet
        // ----------------------------------------------------------------
        private void PurposeRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Both radio buttons share this handler, so the mode is re-read from productionRadio
            // rather than taken from the sender.
            _isProductionMode = productionRadio?.IsChecked == true;
            if (sheetPurposeHintLabel != null)
            {
                sheetPurposeHintLabel.Text = _isProductionMode
                    ? "Top + bottom view of a single element, on your production title block."
                    : "Isometric / Top / Front views + BOM schedule for an entire busbar line.";
            }
            // A pick made in one mode is the wrong element set for the other (a connected line
            // against a single element), so switching modes discards it.
            ClearPickedLine();
            ApplySheetPurposeUi();
        }

        private void ClearPickedLine()
        {
            // Returns early while the named controls are still null, as when a Checked handler
            // runs during InitializeComponent.
            if (elementCountLabel == null) return;
            _lineElementIds = new List<ElementId>();
            _lineId = null;
            _lineName = null;
            _revitParameterNames = new List<string>();
            _lineSizeXFt = _lineSizeYFt = _lineSizeZFt = 0;
            elementCountLabel.Text = "—";
            lineNameLabel.Text = "—";
            lineIdLabel.Text = "—";
            pickInfoLabel.Text = string.Empty;
            RenderParameterList();
        }

        private void BomSchedulePanelHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The toggle's IsChecked means "collapsed". A collapsed panel sizes its row to Auto,
            // and an expanded one takes a 3-star share of the height.
            bool collapsed = bomScheduleCollapseToggle.IsChecked != true;
            bomScheduleCollapseToggle.IsChecked = collapsed;
            bomScheduleBody.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            bomScheduleRow.Height = collapsed ? GridLength.Auto : new GridLength(3, GridUnitType.Star);
        }

        private void AddFromProjectPanelHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            bool collapsed = addFromProjectCollapseToggle.IsChecked != true;
            addFromProjectCollapseToggle.IsChecked = collapsed;
            addFromProjectBody.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            addFromProjectRow.Height = collapsed ? GridLength.Auto : new GridLength(2, GridUnitType.Star);
        }

        private void ApplySheetPurposeUi()
        {
            // Same guard as ClearPickedLine: nothing is applied until the named controls exist.
            if (lineCardTitle == null) return;
            UpdateScaleComboVisibility();

            if (_isProductionMode)
            {
                lineCardTitle.Text = "Busbar Element";
                elementCountCaption.Text = "Selected element";
                isoViewCheck.IsChecked = false;
                isoViewCheck.Visibility = Visibility.Collapsed;
                isoScaleCombo.Visibility = Visibility.Collapsed;
                isoTextCheck.Visibility = Visibility.Collapsed;
                // In production mode the front checkbox stands for the bottom view, while options
                // still send it as CreateFrontView.
                frontViewCheck.Content = "Bottom view";
                leftViewCheck.IsChecked = false;
                leftViewCheck.Visibility = Visibility.Collapsed;
                leftScaleCombo.Visibility = Visibility.Collapsed;
                rightViewCheck.IsChecked = false;
                rightViewCheck.Visibility = Visibility.Collapsed;
                rightScaleCombo.Visibility = Visibility.Collapsed;
                allViewsCheck.Visibility = Visibility.Collapsed;
                createScheduleCheck.IsChecked = false;
                bomScheduleBorder.Visibility = Visibility.Collapsed;
                addFromProjectBorder.Visibility = Visibility.Collapsed;
                // Zero widths hide the middle column and its gap, and the line card widens to 420
                // px.
                middleColWidth.Width = new GridLength(0);
                lineColWidth.Width = new GridLength(420);
                middleGapWidth.Width = new GridLength(0);

                // Production sheets take no extra project items.
                bool changed = false;
                // Unticks any project item ticked in line mode, and redraws the list only if
                // something changed.
                foreach (ExtraItem item in _projectItems)
                {
                    if (item.Selected)
                    {
                        item.Selected = false;
                        changed = true;
                    }
                }
                if (changed) RenderProjectItemList();
            }
            else
            {
                lineCardTitle.Text = "Busbar Line";
                elementCountCaption.Text = "Connected elements";
                // Returning to line mode re-ticks the isometric view, but the left and right
                // checkboxes stay unticked from production mode until the user ticks them.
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
                middleColWidth.Width = new GridLength(340);
                lineColWidth.Width = new GridLength(300);
                middleGapWidth.Width = new GridLength(10);
            }

            UpdateCreateButton();
            UpdatePreview();
        }

        // ----------------------------------------------------------------
        // Project-level items ("Add From Project"): views/schedules already
        // in the model that this sheet can place beyond its own computed
        // views. LoadProjectItems also fills the title block and schedule
        // template combos and the category parameter list.
        // ----------------------------------------------------------------
        private void LoadProjectItems()
        {
            // The document is read inside the external event; only the results go back to the UI thread.
            CreateBusbarSheetEventHandler.Instance.Operation = app =>
            {
                // Results are gathered into locals inside the Revit operation and copied to form
                // fields only inside Dispatcher.Invoke.
                List<ExtraItem> items = new();
                HashSet<string> catParams = new(StringComparer.OrdinalIgnoreCase);
                List<KeyValuePair<ElementId, string>> templates = new();
                List<KeyValuePair<ElementId, string>> titleBlocks = new();

                try
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc != null)
                    {
                        // Probe a throwaway schedule on Duct Fittings for its schedulable
                        // fields, then roll the probe back.
                        try
                        {
                            using Transaction tx = new(doc, "VELVEREN - Probe Schedulable Fields");
                            tx.Start();
                            // A schedule of the Duct Fittings category is created only to ask it
                            // for its schedulable fields. A field whose name throws is skipped.
                            ViewSchedule probe = ViewSchedule.CreateSchedule(doc,
                                new ElementId(BuiltInCategory.OST_DuctFitting));
                            foreach (SchedulableField f in probe.Definition.GetSchedulableFields())
                            {
                                try
                                {
                                    string n = f.GetName(doc);
                                    if (!string.IsNullOrWhiteSpace(n)) catParams.Add(n.Trim());
                                }
                                catch { }
                            }
                            // Rolling back leaves no probe schedule in the document. Any failure
                            // of the probe just leaves catParams empty.
                            tx.RollBack();
                        }
                        catch { }

                        // Title-block choice for the sheet: loaded Title Block family types.
                        try
                        {
                            titleBlocks.AddRange(new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                .WhereElementIsElementType()
                                .OfType<FamilySymbol>()
                                .Select(fs => new KeyValuePair<ElementId, string>(
                                    fs.Id, $"{fs.FamilyName} - {fs.Name}"))
                                .OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase));
                        }
                        catch { }

                        // Ids of every view placed by some Viewport. Model and drafting views in
                        // this set are not offered.
                        HashSet<ElementId> portedOnSheets = new(
                            new FilteredElementCollector(doc)
                                .OfClass(typeof(Viewport))
                                .Cast<Viewport>()
                                .Select(vp => vp.ViewId));

                        foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                        {
                            // Template views are never offered as items. Only schedule templates
                            // with a name feed the template combo.
                            if (v.IsTemplate)
                            {
                                if (v is ViewSchedule && !string.IsNullOrWhiteSpace(v.Name))
                                    templates.Add(new KeyValuePair<ElementId, string>(v.Id, v.Name));
                            }
                            else if (v.ViewType == ViewType.Legend)
                            {
                                // Legends can sit on any number of sheets.
                                int ls;
                                // Reading Scale can throw for some views. The item is kept with
                                // scale 0, which hides its scale label and scale menu.
                                try { ls = v.Scale; } catch { ls = 0; }
                                items.Add(new ExtraItem
                                {
                                    Id = v.Id,
                                    Name = v.Name,
                                    Kind = "Legend",
                                    OriginalScale = ls,
                                    Scale = ls
                                });
                            }
                            else if (v is ViewSchedule vs)
                            {
                                // Schedules whose name starts with "<" are not offered.
                                if ((vs.Name ?? string.Empty).StartsWith("<")) continue;
                                items.Add(new ExtraItem
                                {
                                    Id = v.Id,
                                    Name = v.Name,
                                    Kind = "Schedule"
                                });
                            }
                            else if (v.ViewType == ViewType.FloorPlan ||
                                     v.ViewType == ViewType.CeilingPlan ||
                                     v.ViewType == ViewType.Elevation ||
                                     v.ViewType == ViewType.ThreeD ||
                                     v.ViewType == ViewType.DraftingView ||
                                     v.ViewType == ViewType.Section ||
                                     v.ViewType == ViewType.Detail)
                            {
                                // Only views no sheet hosts yet: a view can sit on one sheet only.
                                if (portedOnSheets.Contains(v.Id)) continue;
                                int vs2;
                                try { vs2 = v.Scale; } catch { vs2 = 0; }
                                items.Add(new ExtraItem
                                {
                                    Id = v.Id,
                                    Name = v.Name,
                                    Kind = "View",
                                    OriginalScale = vs2,
                                    Scale = vs2
                                });
                            }
                        }
                    }
                }
                catch { }

                // Everything below touches WPF controls, so it runs on the window's dispatcher
                // with the collected results. If the collection threw partway, whatever was
                // gathered is still shown.
                Dispatcher.Invoke(() =>
                {
                    _projectItems.Clear();
                    // Sorting by Kind gives the order Legend, Schedule, View, and groups each kind
                    // together. RenderProjectItemList relies on this to write one header per kind.
                    _projectItems.AddRange(items
                        .OrderBy(i => i.Kind, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase));
                    RenderProjectItemList();
                    // Category fields feed the BOM parameter list, which is rebuilt here.
                    _categoryParameterNames = catParams.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                    RenderParameterList();

                    // Schedule template combo: "(None)" + schedule templates.
                    if (scheduleTemplateCombo != null)
                    {
                        scheduleTemplateCombo.Items.Clear();
                        // A null Tag makes IsScheduleTemplateChosen false and sends
                        // ScheduleTemplateId as null.
                        ComboBoxItem none = new() { Content = "(None)", Tag = null,
                            ToolTip = "Keep the plug-in's default schedule formatting — no template applied." };
                        scheduleTemplateCombo.Items.Add(none);
                        foreach (KeyValuePair<ElementId, string> t in templates
                            .OrderBy(t => t.Value, StringComparer.OrdinalIgnoreCase))
                        {
                            ComboBoxItem item = new()
                            {
                                Content = t.Value,
                                Tag = t.Key,
                                ToolTip = $"Apply the schedule template '{t.Value}' to the generated BOM."
                            };
                            scheduleTemplateCombo.Items.Add(item);
                        }
                        scheduleTemplateCombo.SelectedItem = none;
                    }

                    // Title-block combo: "(Default — VELVEREN_Sheet)" + loaded
                    // Title Block family types.
                    if (titleBlockCombo != null)
                    {
                        titleBlockCombo.Items.Clear();
                        // A null Tag here sends TitleBlockTypeId as null to the sheet options.
                        ComboBoxItem def = new()
                        {
                            Content = "(Default — VELVEREN_Sheet, auto-loaded)",
                            Tag = null,
                            ToolTip = "Use VELVEREN's own VELVEREN_Sheet title block, auto-loaded/downloaded if it "
                                      + "isn't in the project yet — today's default behavior."
                        };
                        titleBlockCombo.Items.Add(def);
                        foreach (KeyValuePair<ElementId, string> tb in titleBlocks)
                        {
                            ComboBoxItem item = new()
                            {
                                Content = tb.Value,
                                Tag = tb.Key,
                                ToolTip = $"Use the '{tb.Value}' title block already loaded in this project."
                            };
                            titleBlockCombo.Items.Add(item);
                        }
                        titleBlockCombo.SelectedItem = def;
                    }
                });
            };
            // If Event is null, no operation runs and the lists keep their placeholder text.
            CreateBusbarSheetEventHandler.Event?.Raise();
        }

        private void BrowseTitleBlockBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new()
            {
                Title = "Select a Title Block Family",
                Filter = "Revit Family (*.rfa)|*.rfa",
                CheckFileExists = true
            };
            // Cancelling the file dialog ends the handler before any Revit operation is queued.
            if (dlg.ShowDialog() != true) return;
            string path = dlg.FileName;

            CreateBusbarSheetEventHandler.Instance.Operation = app =>
            {
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null) return;

                Family family = null;
                try
                {
                    using Transaction tx = new(doc, "VELVEREN - Load Title Block Family");
                    tx.Start();
                    // When LoadFamily returns false, the transaction is rolled back and family
                    // stays null, which leads to the warning below.
                    if (doc.LoadFamily(path, out family)) tx.Commit();
                    else tx.RollBack();
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => VELVERENDialog.ShowError(
                        $"Could not load the family:\n\n{ex.Message}", "Browse for Family"));
                    return;
                }

                // A false return from LoadFamily ends here with a warning, not an error.
                if (family == null)
                {
                    Dispatcher.Invoke(() => VELVERENDialog.ShowWarning(
                        "The selected file could not be loaded — it may not be a valid Revit family, "
                        + "or it was already loaded and unchanged.", "Browse for Family"));
                    return;
                }
                // The family was already committed at this point, so a non-title-block family
                // stays loaded and only the combo update is skipped.
                if (family.FamilyCategory == null ||
                    family.FamilyCategory.Id != new ElementId(BuiltInCategory.OST_TitleBlocks))
                {
                    Dispatcher.Invoke(() => VELVERENDialog.ShowWarning(
                        $"'{family.Name}' was loaded into the project, but it is not a Title Block family "
                        + "— it can't be used as a sheet's title block.", "Browse for Family"));
                    return;
                }

                // Add only the new family's types to the title block combo.
                List<KeyValuePair<ElementId, string>> newTypes = family.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol)
                    .Where(fs => fs != null)
                    .Select(fs => new KeyValuePair<ElementId, string>(fs.Id, $"{fs.FamilyName} - {fs.Name}"))
                    .OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                Dispatcher.Invoke(() =>
                {
                    ComboBoxItem firstNew = null;
                    foreach (KeyValuePair<ElementId, string> tb in newTypes)
                    {
                        ComboBoxItem item = new()
                        {
                            Content = tb.Value,
                            Tag = tb.Key,
                            ToolTip = $"Use the '{tb.Value}' title block just loaded from disk."
                        };
                        titleBlockCombo.Items.Add(item);
                        // The first type added, which is the alphabetically first type of the new
                        // family, becomes the selection.
                        firstNew ??= item;
                    }
                    if (firstNew != null) titleBlockCombo.SelectedItem = firstNew;
                });
            };
            CreateBusbarSheetEventHandler.Event?.Raise();
        }

        private void RenderProjectItemList()
        {
            if (projectItemListHost == null) return;
            projectItemListHost.Children.Clear();

            string filter = projectItemSearchTxt?.Text?.Trim() ?? string.Empty;
            // An empty search shows every item. Otherwise the name is matched as a
            // case-insensitive substring.
            List<ExtraItem> filtered = _projectItems
                .Where(i => filter.Length == 0 || i.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // The message tells apart "project has no items" from "search hides all items".
            if (filtered.Count == 0)
            {
                projectItemListHost.Children.Add(new TextBlock
                {
                    Text = _projectItems.Count == 0
                        ? "No placeable views, legends or schedules found in this project."
                        : "No item matches the search text.",
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6)),
                    TextWrapping = TextWrapping.Wrap,
                    ToolTip =
                        "Views already hosted by another sheet are not offered — Revit allows a view "
                        + "on a single sheet only."
                });
                return;
            }

            string lastKind = null;
            foreach (ExtraItem item in filtered)
            {
                // A header is written whenever Kind changes between consecutive items. This yields
                // one header per kind only because the list is sorted by Kind.
                if (!string.Equals(lastKind, item.Kind, StringComparison.Ordinal))
                {
                    lastKind = item.Kind;
                    string kindTip = item.Kind switch
                    {
                        "Legend" => "Legend views — can sit on any number of sheets.",
                        "Schedule" => "Schedules — can sit on any number of sheets.",
                        _ => "Model / drafting views not yet hosted by a sheet."
                    };
                    projectItemListHost.Children.Add(new TextBlock
                    {
                        Text = item.Kind == "View" ? "Views (not on any sheet)" : $"{item.Kind}s",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44)),
                        Margin = new Thickness(0, 6, 0, 4),
                        ToolTip = kindTip
                    });
                }

                // The item itself rides in Tag, so the toggle handler updates the shared ExtraItem
                // and the ticked state survives list rebuilds.
                CheckBox cb = new()
                {
                    Content = item.Name,
                    Tag = item,
                    IsChecked = item.Selected,
                    FontSize = 11,
                    Margin = new Thickness(4, 2, 0, 2),
                    ToolTip = $"{item.Kind}: {item.Name}. Tick to place it on the new sheet — "
                              + "drag its block in the preview to position it."
                };
                cb.Checked += ProjectItem_Toggled;
                cb.Unchecked += ProjectItem_Toggled;
                projectItemListHost.Children.Add(cb);
            }
        }

        private void ProjectItem_Toggled(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox)?.Tag is not ExtraItem item) return;
            item.Selected = (sender as CheckBox).IsChecked == true;
            // Only an item still at (0,0) gets a default spot. Unticking and re-ticking keeps the
            // position dragged earlier.
            if (item.Selected && item.PosFt.X <= 0 && item.PosFt.Y <= 0)
            {
                // Fresh tick: stack it at the right side, one step lower per already-ticked
                // item, so several ticks don't all pile on the same spot.
                int above = _projectItems.Count(i => i.Selected) - 1;
                // Each step is 0.32 ft below 1.75 ft. With three items ticked, this one included,
                // above = 2 and Y = 1.75 − 0.64 = 1.11. With seven, 1.75 − 1.92 is negative, so
                // the floor 0.25 applies.
                item.PosFt = new Point(2.15, Math.Max(0.25, 1.75 - TitleStripWFt * above));
            }
            UpdateCreateButton();
            UpdatePreview();
        }

        private void ProjectItemSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (projectItemSearchPlaceholder != null)
                projectItemSearchPlaceholder.Visibility = string.IsNullOrEmpty(projectItemSearchTxt?.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            RenderProjectItemList();
        }

        private void UpdateScaleComboVisibility()
        {
            // Hidden, unlike Collapsed, keeps the space, so rows do not shift when a view is
            // unticked.
            if (isoScaleCombo != null)
                isoScaleCombo.Visibility = isoViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            if (topScaleCombo != null)
                topScaleCombo.Visibility = topViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            if (frontScaleCombo != null)
                frontScaleCombo.Visibility = frontViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            if (leftScaleCombo != null)
                leftScaleCombo.Visibility = leftViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            if (rightScaleCombo != null)
                rightScaleCombo.Visibility = rightViewCheck?.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        }

        // ----------------------------------------------------------------
        // Layout preview
        // ----------------------------------------------------------------
        private void UpdatePreview()
        {
            // Enforces a minimum block size of 0.12 ft (24 px) so tiny views stay clickable.
            static double MinFt(double ft) => Math.Max(0.12, ft);

            if (previewCanvas == null) return;
            previewCanvas.Children.Clear();

            // Title strip along the right edge of the sheet.
            double stripPx = 64.0;
            // The strip is drawn at a fixed 64 px along the right edge, independent of the block
            // geometry.
            Rectangle strip = new()
            {
                Width = stripPx,
                Height = previewCanvas.Height,
                Fill = new SolidColorBrush(Color.FromRgb(0xE4, 0xE7, 0xEB)),
                Stroke = new SolidColorBrush(Color.FromRgb(0xB6, 0xBC, 0xC4)),
                StrokeThickness = 1,
                ToolTip = "Title block area — sheet number, line name and the Drawn By / Designed By fields land here on the real sheet."
            };
            Canvas.SetLeft(strip, previewCanvas.Width - stripPx);
            Canvas.SetTop(strip, 0);
            previewCanvas.Children.Add(strip);

            // No pick means no size data, so view and schedule blocks are skipped while ticked
            // project items are still drawn.
            bool hasLine = _lineElementIds.Count > 0;
            if (sheetPreviewHintLabel != null)
                sheetPreviewHintLabel.Text = hasLine ? _lineName : "Pick a busbar line to preview the sheet layout.";
            if (!hasLine)
            {
                DrawExtraItemBlocks();
                return;
            }

            // An extent of 0.1 ft or less falls back to 10 × 1 × 1 ft, which covers a pick where
            // no bounding box was found.
            double sizeX = _lineSizeXFt > 0.1 ? _lineSizeXFt : 10.0;
            double sizeY = _lineSizeYFt > 0.1 ? _lineSizeYFt : 1.0;
            double sizeZ = _lineSizeZFt > 0.1 ? _lineSizeZFt : 1.0;
            int isoScale = ReadScale(isoScaleCombo, 50);
            int topScale = ReadScale(topScaleCombo, 100);
            int frontScale = ReadScale(frontScaleCombo, 100);
            int leftScale = ReadScale(leftScaleCombo, 100);
            int rightScale = ReadScale(rightScaleCombo, 100);

            if (topViewCheck?.IsChecked == true)
            {
                // Block size is the extent × 1.15 ÷ the scale denominator. A 20 ft line at 1:100
                // gives 20 × 1.15 / 100 = 0.23 ft, or 46 px wide.
                DrawPreviewBlock("top", _topPosFt,
                    MinFt(sizeX * 1.15 / topScale), MinFt(sizeY * 1.15 / topScale),
                    $"Top  1:{topScale}",
                    Color.FromRgb(0xE6, 0xEE, 0xFB), Color.FromRgb(0x1F, 0x6F, 0xEB),
                    "Top view — plan look at the line. Drag to reposition; click to change its scale.");
            }
            if (frontViewCheck?.IsChecked == true)
            {
                DrawPreviewBlock("front", _frontPosFt,
                    MinFt(sizeX * 1.15 / frontScale), MinFt(sizeZ * 1.15 / frontScale),
                    $"Front  1:{frontScale}",
                    Color.FromRgb(0xE6, 0xF4, 0xEA), Color.FromRgb(0x1E, 0x84, 0x49),
                    "Front view — elevation look at the line. Drag to reposition; click to change its scale.");
            }
            if (leftViewCheck?.IsChecked == true)
            {
                DrawPreviewBlock("left", _leftPosFt,
                    MinFt(sizeY * 1.15 / leftScale), MinFt(sizeZ * 1.15 / leftScale),
                    $"Left  1:{leftScale}",
                    Color.FromRgb(0xFB, 0xF0, 0xE3), Color.FromRgb(0xB8, 0x5C, 0x00),
                    "Left view — elevation look at the line from the left side. Drag to reposition; click to change its scale.");
            }
            if (rightViewCheck?.IsChecked == true)
            {
                DrawPreviewBlock("right", _rightPosFt,
                    MinFt(sizeY * 1.15 / rightScale), MinFt(sizeZ * 1.15 / rightScale),
                    $"Right  1:{rightScale}",
                    Color.FromRgb(0xEF, 0xE6, 0xF7), Color.FromRgb(0x6A, 0x1B, 0x9A),
                    "Right view — elevation look at the line from the right side. Drag to reposition; click to change its scale.");
            }
            if (isoViewCheck?.IsChecked == true)
            {
                // Approximates the isometric footprint. With X = 20, Y = 1, Z = 1 at 1:50, the
                // width is 21 × 0.75 × 1.15 / 50 ≈ 0.362 ft and the height is (1 + 7.35) × 1.15 /
                // 50 ≈ 0.192 ft.
                DrawPreviewBlock("iso", _isoPosFt,
                    MinFt((sizeX + sizeY) * 0.75 * 1.15 / isoScale),
                    MinFt((sizeZ + (sizeX + sizeY) * 0.35) * 1.15 / isoScale),
                    $"Isometric  1:{isoScale}",
                    Color.FromRgb(0xFD, 0xEC, 0xEA), Color.FromRgb(0xDA, 0x29, 0x1C),
                    "Isometric 3D view of the line. Drag to reposition; click to change its scale.");
            }
            if (createScheduleCheck?.IsChecked == true)
            {
                string label;
                double widthFt;
                // With a template the column count is unknown here, so a fixed 0.9 ft width is
                // drawn.
                if (IsScheduleTemplateChosen())
                {
                    string templateName = (scheduleTemplateCombo.SelectedItem as ComboBoxItem)?.Content as string;
                    label = "BOM — " + templateName;
                    widthFt = 0.9;
                }
                else
                {
                    int columns = _paramRows.Count(r => r.Selected);
                    label = columns > 0 ? $"BOM  ({columns} col)" : "BOM";
                    // Width grows 0.055 ft per ticked column from 0.35 ft. Ten columns give 0.9
                    // ft, and from 20 columns on the width stays at 1.4 ft.
                    widthFt = Math.Min(1.4, 0.35 + columns * 0.055);
                }
                DrawPreviewBlock("sched", _schedPosFt, widthFt, 0.45, label,
                    Color.FromRgb(0xF3, 0xF4, 0xF6), Color.FromRgb(0x50, 0x57, 0x59),
                    "BOM schedule for the line. Drag to reposition on the sheet. With a template chosen, the template defines the columns and formatting.");
            }

            DrawExtraItemBlocks();
        }

        private void DrawExtraItemBlocks()
        {
            // The loop index, not a name, goes into the key, so a drop can find the item by
            // position in _projectItems.
            for (int index = 0; index < _projectItems.Count; index++)
            {
                ExtraItem item = _projectItems[index];
                if (!item.Selected) continue;

                double widthFt, heightFt;
                Color fill, stroke;
                switch (item.Kind)
                {
                    case "Legend":
                        widthFt = 0.5;
                        heightFt = TitleStripWFt;
                        fill = Color.FromRgb(0xF3, 0xE5, 0xF5);
                        stroke = Color.FromRgb(0x6A, 0x1B, 0x9A);
                        break;
                    case "Schedule":
                        widthFt = 0.9;
                        heightFt = 0.38;
                        fill = Color.FromRgb(0xE0, 0xF2, 0xF1);
                        stroke = Color.FromRgb(0x00, 0x79, 0x6B);
                        break;
                    default:
                        widthFt = 0.65;
                        heightFt = 0.5;
                        fill = Color.FromRgb(0xFF, 0xF3, 0xE0);
                        stroke = Color.FromRgb(0xB8, 0x5C, 0x00);
                        break;
                }

                string label = item.Name;
                string tip = $"{item.Kind} '{item.Name}' from the project. Drag to choose its position on the sheet; untick it in Add From Project to remove.";
                // Schedules and items with an unknown scale keep the fixed size and plain label.
                if (item.Kind != "Schedule" && item.Scale > 0)
                {
                    label = $"{item.Name}  1:{item.Scale}";
                    tip = $"{item.Kind} '{item.Name}' from the project, currently 1:{item.Scale}. Drag to reposition; click to change its scale — the new scale is written onto the view when the sheet is created.";
                    if (item.OriginalScale > 0)
                    {
                        // Resize the block relative to the view's own scale.
                        double factor = Math.Max(0.3, Math.Min(3.0, (double)item.OriginalScale / item.Scale));
                        // The factor is OriginalScale / Scale, held to [0.3, 3]. Going from 1:100
                        // to 1:50 gives 2, so a view becomes 1.3 × 1.0 ft (height capped). Going
                        // to 1:500 gives 0.3 after clamping, so 0.195 × 0.15 ft.
                        widthFt = Math.Max(0.15, Math.Min(1.4, widthFt * factor));
                        heightFt = Math.Max(0.12, Math.Min(1.0, heightFt * factor));
                    }
                }

                DrawPreviewBlock($"extra:{index}", item.PosFt, widthFt, heightFt, label, fill, stroke, tip);
            }
        }

        private void DrawPreviewBlock(string key, Point centerFt, double wFt, double hFt, string label,
            Color fill, Color stroke, string tooltip)
        {
            // Placeable width = paper width minus the title strip.
            double usableWFt = 2.48;
            // Width and height are capped first, so the position clamps below can always fit the
            // block inside the page.
            wFt = Math.Min(wFt, usableWFt - 0.05);
            hFt = Math.Min(hFt, 1.93);

            double leftFt = centerFt.X - wFt / 2.0;
            // Example: centre Y 1.5 ft with height 0.2 ft gives a canvas top of 1.98 − 1.5 − 0.1 =
            // 0.38 ft, or 76 px.
            double topFt = PaperHFt - centerFt.Y - hFt / 2.0;
            if (leftFt < 0.02) leftFt = 0.02;
            if (topFt < 0.02) topFt = 0.02;
            // The far-edge clamps run after the near-edge ones, so an oversized block ends flush
            // with the right or bottom limit.
            if (leftFt + wFt > usableWFt - 0.02) leftFt = usableWFt - 0.02 - wFt;
            if (topFt + hFt > 1.96) topFt = 1.96 - hFt;

            // Block size and position become pixels through PreviewPxPerFt. The key in Tag is what
            // the mouse handlers use to find out what was dragged.
            System.Windows.Controls.Border block = new()
            {
                Width = wFt * PreviewPxPerFt,
                Height = hFt * PreviewPxPerFt,
                Background = new SolidColorBrush(Color.FromArgb(0xB0, fill.R, fill.G, fill.B)),
                BorderBrush = new SolidColorBrush(stroke),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = key,
                ToolTip = tooltip
            };
            block.Child = new TextBlock
            {
                Text = label,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(stroke),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // All blocks share the three handlers. They work out which block is meant from the
            // sender and the _drag* fields.
            block.MouseLeftButtonDown += PreviewBlock_MouseDown;
            block.MouseMove += PreviewBlock_MouseMove;
            block.MouseLeftButtonUp += PreviewBlock_MouseUp;

            Canvas.SetLeft(block, leftFt * PreviewPxPerFt);
            Canvas.SetTop(block, topFt * PreviewPxPerFt);
            previewCanvas.Children.Add(block);
        }

        private void PreviewBlock_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only blocks created by DrawPreviewBlock, which carry a string key, start a drag.
            if (sender is not System.Windows.Controls.Border block || block.Tag is not string key) return;

            _dragBlock = block;
            _dragKey = key;
            _dragMouseStart = e.GetPosition(previewCanvas);
            _dragBlockStartLeft = Canvas.GetLeft(block);
            _dragBlockStartTop = Canvas.GetTop(block);
            // Capturing the mouse keeps MouseMove and MouseUp arriving at this block even when the
            // pointer leaves it.
            block.CaptureMouse();
            e.Handled = true;
        }

        private void PreviewBlock_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Movement without a preceding MouseDown, or after the button was released, is
            // ignored.
            if (_dragBlock == null) return;
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;

            Point pos = e.GetPosition(previewCanvas);
            // The block moves by the pointer's offset from where the press started, measured on
            // the canvas, so the grab point stays under the cursor.
            double left = _dragBlockStartLeft + (pos.X - _dragMouseStart.X);
            double top = _dragBlockStartTop + (pos.Y - _dragMouseStart.Y);
            double maxLeft = 496.0 - _dragBlock.Width - 4.0;
            double maxTop = 396.0 - _dragBlock.Height - 4.0;
            // Keeps the block inside a fixed pixel range of the canvas with a 4 px margin.
            left = Math.Max(4.0, Math.Min(maxLeft, left));
            top = Math.Max(4.0, Math.Min(maxTop, top));
            Canvas.SetLeft(_dragBlock, left);
            Canvas.SetTop(_dragBlock, top);
        }

        private void PreviewBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_dragBlock == null) return;

            System.Windows.Controls.Border block = _dragBlock;
            string key = _dragKey;
            // Release failures are swallowed so that the drag state below is cleared regardless.
            try { block.ReleaseMouseCapture(); } catch { }

            Point pos = e.GetPosition(previewCanvas);
            // A move of more than 3 px on either axis counts as a drag. Anything smaller counts as
            // a click.
            bool moved = Math.Abs(pos.X - _dragMouseStart.X) > 3.0 || Math.Abs(pos.Y - _dragMouseStart.Y) > 3.0;
            _dragBlock = null;
            _dragKey = null;
            e.Handled = true;

            if (moved)
            {
                // Store the block's new center in sheet feet.
                double centerX = (Canvas.GetLeft(block) + block.Width / 2.0) / PreviewPxPerFt;
                // Example: a 46 × 40 px block at left 76, top 76 gives X = (76 + 23) / 200 = 0.495
                // ft and Y = 1.98 − 96 / 200 = 1.5 ft.
                double centerY = PaperHFt - (Canvas.GetTop(block) + block.Height / 2.0) / PreviewPxPerFt;
                Point center = new Point(centerX, centerY);
                // No redraw follows. The block stays where MouseMove left it, and the stored
                // centre is used on the next UpdatePreview.
                switch (key)
                {
                    case "top": _topPosFt = center; return;
                    case "front": _frontPosFt = center; return;
                    case "left": _leftPosFt = center; return;
                    case "right": _rightPosFt = center; return;
                    case "iso": _isoPosFt = center; return;
                    case "sched": _schedPosFt = center; return;
                }
                // Keys of the form "extra:N" hold an index into _projectItems. The range check
                // skips a key whose item no longer exists.
                if (key != null && key.StartsWith("extra:", StringComparison.Ordinal)
                    && int.TryParse(key.Substring(6), out int movedIndex)
                    && movedIndex >= 0 && movedIndex < _projectItems.Count)
                {
                    _projectItems[movedIndex].PosFt = center;
                }
                return;
            }

            // A click without a drag opens the scale menu.
            if (key == "iso" || key == "top" || key == "front" || key == "left" || key == "right")
            {
                ShowScaleMenu(block, key);
                return;
            }
            // Project item blocks reach here only on a click. A schedule or a view with scale 0
            // opens no menu.
            if (key != null && key.StartsWith("extra:", StringComparison.Ordinal)
                && int.TryParse(key.Substring(6), out int index)
                && index >= 0 && index < _projectItems.Count)
            {
                ExtraItem item = _projectItems[index];
                if (item.Kind != "Schedule" && item.Scale > 0)
                    ShowExtraScaleMenu(block, item);
            }
        }

        private void ShowExtraScaleMenu(System.Windows.Controls.Border block, ExtraItem item)
        {
            System.Windows.Controls.ContextMenu menu = new();
            // The same denominators as PopulateScaleCombo. A nonstandard current scale such as 75
            // is inserted and sorted, giving 10, 20, 25, 50, 75, 100, 200, 500.
            List<int> denominators = new() { 10, 20, 25, 50, 100, 200, 500 };
            if (item.OriginalScale > 0 && !denominators.Contains(item.OriginalScale))
            {
                denominators.Add(item.OriginalScale);
                denominators.Sort();
            }

            foreach (int denominator in denominators)
            {
                System.Windows.Controls.MenuItem menuItem = new()
                {
                    Header = denominator == item.OriginalScale ? $"1 : {denominator}  (current)" : $"1 : {denominator}",
                    IsCheckable = true,
                    IsChecked = denominator == item.Scale,
                    Tag = denominator,
                    ToolTip = denominator == item.OriginalScale
                        ? $"Keep the view's current scale 1:{denominator}."
                        : $"Change this view's scale to 1:{denominator} when the sheet is created."
                };
                // Choosing an entry updates the shared ExtraItem and redraws, which resizes the
                // block through DrawExtraItemBlocks.
                menuItem.Click += (s, _) =>
                {
                    if ((s as System.Windows.Controls.MenuItem)?.Tag is int chosen)
                    {
                        item.Scale = chosen;
                        UpdatePreview();
                    }
                };
                menu.Items.Add(menuItem);
            }

            menu.PlacementTarget = block;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            menu.IsOpen = true;
        }

        private void ShowScaleMenu(System.Windows.Controls.Border block, string key)
        {
            // Any key that is not iso, top, left or right falls through to the front combo.
            System.Windows.Controls.ComboBox combo = key == "iso" ? isoScaleCombo
                : key == "top" ? topScaleCombo
                : key == "left" ? leftScaleCombo
                : key == "right" ? rightScaleCombo
                : frontScaleCombo;
            if (combo == null) return;

            // Fallback 0 matches no denominator, so no entry is checked when the combo has no
            // selection.
            int current = ReadScale(combo, 0);
            System.Windows.Controls.ContextMenu menu = new();
            foreach (ComboBoxItem comboItem in combo.Items)
            {
                // Only items built by PopulateScaleCombo carry an int Tag. Others are left out of
                // the menu.
                if (comboItem.Tag is not int denominator) continue;
                System.Windows.Controls.MenuItem menuItem = new()
                {
                    Header = $"1 : {denominator}",
                    IsCheckable = true,
                    IsChecked = denominator == current,
                    Tag = comboItem,
                    ToolTip = $"Set this view's scale to 1:{denominator} — the preview block resizes immediately."
                };
                // The menu only sets the combo's selection. The combo stays the single source that
                // ReadScale and CreateSheetBtn_Click read.
                menuItem.Click += (s, _) =>
                    combo.SelectedItem = (s as System.Windows.Controls.MenuItem)?.Tag as ComboBoxItem;
                menu.Items.Add(menuItem);
            }

            menu.PlacementTarget = block;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            menu.IsOpen = true;
        }

        private static void PopulateScaleCombo(System.Windows.Controls.ComboBox combo, int defaultDenominator)
        {
            if (combo == null) return;
            combo.Items.Clear();
            // If defaultDenominator is not in this list, the check after the loop selects the
            // first item, 1:10.
            int[] denominators = { 10, 20, 25, 50, 100, 200, 500 };
            foreach (int denominator in denominators)
            {
                ComboBoxItem item = new()
                {
                    Content = $"1 : {denominator}",
                    Tag = denominator,
                    ToolTip = $"Sets the view scale to 1:{denominator}."
                };
                combo.Items.Add(item);
                if (denominator == defaultDenominator) combo.SelectedItem = item;
            }
            if (combo.SelectedItem == null && combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the int stored in the selected item's Tag, or fallback when nothing is selected
        /// or the Tag is not an int.
        /// </summary>
        private static int ReadScale(System.Windows.Controls.ComboBox combo, int fallback)
            => combo?.SelectedItem is ComboBoxItem { Tag: int denominator } ? denominator : fallback;

        // ----------------------------------------------------------------
        // Line selection
        // ----------------------------------------------------------------
        private void PickElementBtn_Click(object sender, RoutedEventArgs e)
        {
            // The form hides so the user can pick in the Revit view. Every outcome, success, error
            // or cancel, reaches Show and Activate at the end of the operation.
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
                    UIDocument uiDoc = app.ActiveUIDocument;
                    Document doc = uiDoc.Document;

                    Element picked = null;
                    try
                    {
                        // Pressing Escape throws OperationCanceledException, which is caught so
                        // picked stays null. Nothing changes, and no error is shown.
                        Reference pickedRef = uiDoc.Selection.PickObject(ObjectType.Element,
                            _isProductionMode
                                ? "Pick the single busbar element you want a production sheet for."
                                : "Pick any element on the busbar line you want a sheet for.");
                        picked = doc.GetElement(pickedRef);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }

                    if (picked != null)
                    {
                        // On a rejected pick, ids stays null, so the previously picked line stays
                        // loaded and only the error text is shown.
                        if (picked is not FamilyInstance)
                        {
                            error = "Picked element is not a busbar family instance — pick an element of a routed busbar line.";
                        }
                        else
                        {
                            // The picked element's LineId decides whether the pick is accepted.
                            // The name is kept only from the picked element.
                            lineId = picked.Read<string>(BusbarPluginV2_R27.Core.BusbarParameter.LineId);
                            lineName = picked.Read<string>(BusbarPluginV2_R27.Core.BusbarParameter.LineName);

                            if (string.IsNullOrWhiteSpace(lineId))
                            {
                                error = "Picked element has no LineId — pick an element on a routed busbar line (LineId is stamped automatically when the line is created).";
                            }
                            else
                            {
                                // Line mode uses RevitHelper.GetAllConnectedElements on the picked
                                // element.
                                List<Element> related = !_isProductionMode
                                    ? RevitHelper.GetAllConnectedElements(picked, false)
                                    // Production sheet: the picked element only.
                                    : new List<Element> { picked };
                                ids = related.Select(el => el.Id).ToList();

                                // The most frequent non-blank LineId among the gathered elements
                                // wins. GroupBy keeps first-seen order and OrderByDescending is
                                // stable, so a tie goes to the value met first. If no element has
                                // one, the picked element's value stays.
                                lineId = related
                                    .Select(el => el.Read<string>(BusbarPluginV2_R27.Core.BusbarParameter.LineId))
                                    .Where(v => !string.IsNullOrWhiteSpace(v))
                                    .GroupBy(v => v, StringComparer.Ordinal)
                                    .OrderByDescending(g => g.Count())
                                    .Select(g => g.Key)
                                    .FirstOrDefault()
                                    ?? lineId;

                                // Every parameter name found on the gathered elements.
                                HashSet<string> revitParameterNames = new(StringComparer.OrdinalIgnoreCase);
                                foreach (Element el in related)
                                {
                                    foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
                                    {
                                        string name = p?.Definition?.Name;
                                        if (!string.IsNullOrWhiteSpace(name))
                                            revitParameterNames.Add(name.Trim());
                                    }
                                }
                                revitParams = revitParameterNames
                                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                                    .ToList();

                                // Overall size = union bounding box of every element on the line
                                // (model units are feet) — drives the preview block sizes.
                                XYZ bbMin = null, bbMax = null;
                                foreach (Element el in related)
                                {
                                    BoundingBoxXYZ bb;
                                    // Elements whose bounding box is null or throws are left out
                                    // of the union.
                                    try { bb = el.get_BoundingBox(null); } catch { bb = null; }
                                    if (bb == null) continue;
                                    if (bbMin == null)
                                    {
                                        bbMin = bb.Min;
                                        bbMax = bb.Max;
                                    }
                                    else
                                    {
                                        bbMin = new XYZ(Math.Min(bbMin.X, bb.Min.X),
                                                        Math.Min(bbMin.Y, bb.Min.Y),
                                                        Math.Min(bbMin.Z, bb.Min.Z));
                                        bbMax = new XYZ(Math.Max(bbMax.X, bb.Max.X),
                                                        Math.Max(bbMax.Y, bb.Max.Y),
                                                        Math.Max(bbMax.Z, bb.Max.Z));
                                    }
                                }
                                // When no element had a bounding box the sizes stay 0, and
                                // UpdatePreview falls back to its defaults.
                                if (bbMin != null)
                                {
                                    sizeX = bbMax.X - bbMin.X;
                                    sizeY = bbMax.Y - bbMin.Y;
                                    sizeZ = bbMax.Z - bbMin.Z;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, including a null ActiveUIDocument, becomes the text shown
                    // under the pick button.
                    error = $"Pick failed: {ex.Message}";
                }

                Dispatcher.Invoke(() =>
                {
                    // Form state changes only when gathering reached the ids. Warnings go to
                    // pickInfoLabel only.
                    if (ids != null)
                    {
                        _lineElementIds = ids;
                        _lineId = lineId;
                        _lineName = lineName;
                        _revitParameterNames = revitParams ?? new List<string>();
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
                    // Show and Activate run on every path so the hidden form always comes back.
                    Show();
                    Activate();
                });
            };
            CreateBusbarSheetEventHandler.Event?.Raise();
        }

        /// <summary>
        /// Rebuilds _paramRows from the VELVEREN list, the category fields and the picked elements'
        /// parameters. Names stay unique ignoring case, because of velverenNames and the
        /// case-insensitive SortedSet. The ToDictionary call on the next rebuild relies on that and
        /// would throw on a duplicate.
        /// </summary>
        private void RenderParameterList()
        {
            // Carry over checkbox state for parameters that are still in the new
            // list (e.g. re-pick of a sibling line with similar parameters).
            Dictionary<string, ParamRow> previousState = _paramRows
                .ToDictionary(r => r.Name, r => r, StringComparer.OrdinalIgnoreCase);
            // The snapshot above is taken before clearing, so ticks survive a rebuild triggered by
            // a new pick or by the category fields arriving.
            _paramRows.Clear();

            HashSet<string> velverenNames = new(StringComparer.OrdinalIgnoreCase);

            // Only entries with Status 1 and Visible 1 are used, in ColumnIndex order. A null data
            // store yields no VELVEREN rows.
            List<BusbarPluginProductListFormParameter> parameters
                = PluginDataStore.ProductListFormParameters?
                    .Where(p => p != null && p.Status == 1 && p.Visible == 1)
                    .OrderBy(p => p.ColumnIndex)
                    .ToList() ?? new();

            foreach (BusbarPluginProductListFormParameter p in parameters)
            {
                // The row name is ParameterName, else ColumnText, else ColumnName, each trimmed.
                string name = !string.IsNullOrWhiteSpace(p.ParameterName)
                    ? p.ParameterName.Trim()
                    : !string.IsNullOrWhiteSpace(p.ColumnText)
                        ? p.ColumnText.Trim()
                        : p.ColumnName?.Trim();
                // Blank names are dropped, and a name seen before, ignoring case, is dropped as
                // well.
                if (string.IsNullOrWhiteSpace(name) || !velverenNames.Add(name)) continue;

                // A distinct caption is appended: name "G_Length" with ColumnText "Length"
                // displays as "G_Length  (Length)".
                string display = !string.IsNullOrWhiteSpace(p.ColumnText)
                                 && !string.Equals(p.ColumnText, name, StringComparison.OrdinalIgnoreCase)
                    ? $"{name}  ({p.ColumnText})"
                    : name;

                // VELVEREN parameters start ticked; the product name also starts as a text label.
                bool known = previousState.TryGetValue(name, out ParamRow prev);
                // New VELVEREN rows start ticked. Only G_ProductName starts with the text-label
                // toggle on.
                _paramRows.Add(new ParamRow
                {
                    Name = name,
                    Display = display,
                    IsVelveren = true,
                    Selected = known ? prev.Selected : true,
                    LabelSelected = known
                        ? prev.LabelSelected
                        : string.Equals(name, "G_ProductName", StringComparison.OrdinalIgnoreCase)
                });
            }

            // Category-derived names (schedulable Duct Fittings fields from a rolled-back
            // probe schedule) merged with the picked line's own parameters.
            SortedSet<string> all = new(StringComparer.OrdinalIgnoreCase);
            // Category fields and line parameters are merged case-insensitively into one sorted
            // list, so a name found in both appears once.
            foreach (string n in _categoryParameterNames) all.Add(n);
            foreach (string n in _revitParameterNames) all.Add(n);

            // A name that is also a VELVEREN parameter appears only once, as the VELVEREN row.
            // Rows other than VELVEREN ones start unticked unless a previous row of the same name
            // was ticked.
            foreach (string name in all.Where(n => !velverenNames.Contains(n)))
            {
                bool known = previousState.TryGetValue(name, out ParamRow prev);
                _paramRows.Add(new ParamRow
                {
                    Name = name,
                    Display = name,
                    IsVelveren = false,
                    Selected = known && prev.Selected,
                    LabelSelected = known && prev.LabelSelected
                });
            }

            // Only the on-screen list is rebuilt here. The header tick is not resynced.
            RenderParameterListItems();
        }

        private void RenderParameterListItems()
        {
            if (parameterListHost == null) return;
            parameterListHost.Children.Clear();

            string filter = bomSearchTxt?.Text?.Trim() ?? string.Empty;
            // A row matches on either its display text or its name.
            List<ParamRow> filtered = _paramRows
                .Where(r => filter.Length == 0
                            || r.Display.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                            || r.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // With no rows at all, the list is still waiting for LoadProjectItems, so a loading
            // message is shown instead of "no match".
            if (filtered.Count == 0)
            {
                parameterListHost.Children.Add(new TextBlock
                {
                    Text = _paramRows.Count == 0
                        ? "Loading the Duct Fittings parameter list..."
                        : "No parameter matches the search text.",
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6)),
                    TextWrapping = TextWrapping.Wrap,
                    ToolTip = "Every schedulable field of the Duct Fittings category is listed here; "
                              + "VELVEREN-owned ones are pre-ticked and badged. Ticked parameters stay "
                              + "selected even when filtered out of view."
                });
                return;
            }

            foreach (ParamRow row in filtered)
                AddParameterCheck(row);
        }

        private void AddParameterCheck(ParamRow row)
        {
            // Column ticks can be edited only while the schedule is on and no template is chosen,
            // because a template defines its own columns.
            bool enabled = createScheduleCheck?.IsChecked == true && !IsScheduleTemplateChosen();
            // The T toggles appear only while both the isometric view and its text labels are on.
            bool textLabelRowEnabled = isoViewCheck?.IsChecked == true && isoTextCheck?.IsChecked == true;

            StackPanel content = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = row.Display,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            });

            if (row.IsVelveren)
            {
                Border badge = new()
                {
                    Background = new SolidColorBrush(Color.FromRgb(0xDA, 0x29, 0x1C)),
                    CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(4, 0, 4, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "VELVEREN parameter — part of the plug-in's standard BOM column set."
                };
                badge.Child = new TextBlock
                {
                    Text = "VELVEREN",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White)
                };
                content.Children.Add(badge);
            }

            // IsChecked is set in the initializer before the handlers are attached, so building a
            // row raises no Checked event.
            CheckBox check = new()
            {
                Content = content,
                Tag = row,
                IsChecked = row.Selected,
                IsEnabled = enabled,
                Opacity = enabled ? 1.0 : 0.55,
                FontSize = 11,
                Margin = new Thickness(4, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = row.IsVelveren
                    ? $"VELVEREN parameter '{row.Name}' — a standard column of the VELVEREN BOM. "
                      + "Pre-ticked; untick to drop it from this sheet's schedule."
                    : $"Schedulable Duct Fittings field '{row.Name}'. "
                      + "Tick to include it as a BOM column."
            };
            // Each tick writes to the ParamRow, resyncs the header box and redraws, because the
            // schedule block width depends on the column count.
            check.Checked += (s, _) => { row.Selected = true; SyncSelectAllParamsCheck(); UpdatePreview(); };
            check.Unchecked += (s, _) => { row.Selected = false; SyncSelectAllParamsCheck(); UpdatePreview(); };

            // Second, independent checkbox: this parameter also goes into the per-element
            // text label on the isometric view.
            CheckBox labelCheck = null;
            // When text labels are off the T column is simply absent, and LabelSelected keeps its
            // value.
            if (textLabelRowEnabled)
            {
                labelCheck = new CheckBox
                {
                    IsChecked = row.LabelSelected,
                    Margin = new Thickness(0, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = $"Include '{row.Name}' in the per-element text label stamped on the "
                              + "isometric view. Independent of the BOM column tick on the left."
                };
                Border badge = new()
                {
                    Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x6F, 0xEB)),
                    CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(4, 0, 4, 1),
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.Child = new TextBlock
                {
                    Text = "T",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White)
                };
                labelCheck.Content = badge;
                labelCheck.Checked += (s, _) => row.LabelSelected = true;
                labelCheck.Unchecked += (s, _) => row.LabelSelected = false;
            }

            // Star column for the main checkbox and Auto column for the T toggle, so toggles line
            // up on the right.
            Grid rowGrid = new();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(check, 0);
            rowGrid.Children.Add(check);
            if (labelCheck != null)
            {
                Grid.SetColumn(labelCheck, 1);
                rowGrid.Children.Add(labelCheck);
            }
            parameterListHost.Children.Add(rowGrid);
        }

        private void BomSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (bomSearchPlaceholder != null)
                bomSearchPlaceholder.Visibility = string.IsNullOrEmpty(bomSearchTxt?.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            // Filtering only rebuilds the checkboxes; the rows and their ticks stay as they are.
            RenderParameterListItems();
        }

        // ----------------------------------------------------------------
        // Create-Sheet gating + preview refresh
        // ----------------------------------------------------------------
        private void CreateScheduleCheck_Changed(object sender, RoutedEventArgs e)
        {
            // The schedule tick changes which rows are enabled, whether Create is allowed, and
            // whether the BOM block is drawn.
            UpdateScheduleSectionEnabled();
            UpdateCreateButton();
            UpdatePreview();
        }

        private void AnyOption_Changed(object sender, RoutedEventArgs e)
        {
            UpdateScaleComboVisibility();

            // The text-label option is greyed out whenever the isometric view is off.
            if (isoTextCheck != null)
            {
                bool isoView = isoViewCheck?.IsChecked == true;
                isoTextCheck.IsEnabled = isoView;
                isoTextCheck.Opacity = isoView ? 1.0 : 0.55;
            }

            // Keep the "All" checkbox in step with the individual view checkboxes.
            if (!_suppressAllViewsSync && allViewsCheck != null)
            {
                // The guard keeps the write to allViewsCheck from being treated as a user change
                // by AllViewsCheck_Changed.
                _suppressAllViewsSync = true;
                allViewsCheck.IsChecked = isoViewCheck?.IsChecked == true
                    && topViewCheck?.IsChecked == true
                    && frontViewCheck?.IsChecked == true
                    && leftViewCheck?.IsChecked == true
                    && rightViewCheck?.IsChecked == true;
                _suppressAllViewsSync = false;
            }

            UpdateScheduleSectionEnabled();
            UpdateCreateButton();
            UpdatePreview();
        }

        private void ScaleCombo_Changed(object sender, SelectionChangedEventArgs e) => UpdatePreview();

        private void AllViewsCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes made by AnyOption_Changed's own sync.
            if (_suppressAllViewsSync) return;
            // The flag is held while all five boxes are set. If AnyOption_Changed runs for any of
            // them meanwhile, it leaves allViewsCheck alone, and the single call at the end brings
            // everything in line.
            bool v = allViewsCheck.IsChecked == true;
            _suppressAllViewsSync = true;
            if (isoViewCheck != null) isoViewCheck.IsChecked = v;
            if (topViewCheck != null) topViewCheck.IsChecked = v;
            if (frontViewCheck != null) frontViewCheck.IsChecked = v;
            if (leftViewCheck != null) leftViewCheck.IsChecked = v;
            if (rightViewCheck != null) rightViewCheck.IsChecked = v;
            _suppressAllViewsSync = false;
            AnyOption_Changed(sender, e);
        }

        /// <summary>
        /// Header checkbox: check every parameter row (the BOM columns list), or clear them all.
        /// _suppressAllViewsSync guards against this handler firing while
        /// SyncSelectAllParamsCheck updates the header tick.
        /// </summary>
        private void SelectAllParamsCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressAllViewsSync) return;
            bool v = selectAllParamsCheck.IsChecked == true;
            // Every row changes, including rows hidden by the search filter.
            foreach (ParamRow row in _paramRows)
                row.Selected = v;
            // Rebuilding from the rows replaces the checkboxes without firing their per-row
            // Checked handlers.
            RenderParameterListItems();
            UpdatePreview();
        }

        /// <summary>
        /// Row checkbox state changed: keep the header tick in step with the actual rows.
        /// </summary>
        private void SyncSelectAllParamsCheck()
        {
            // An empty list leaves the header as it is.
            if (selectAllParamsCheck == null || _paramRows.Count == 0) return;
            _suppressAllViewsSync = true;
            // The header is ticked only when all rows are selected. The flag stops
            // SelectAllParamsCheck_Changed from pushing that value back onto the rows.
            selectAllParamsCheck.IsChecked = _paramRows.All(r => r.Selected);
            _suppressAllViewsSync = false;
        }

        /// <summary>
        /// Only a combo item whose Tag is an ElementId counts as a template. "(None)" has a null
        /// Tag.
        /// </summary>
        private bool IsScheduleTemplateChosen()
            => scheduleTemplateCombo?.SelectedItem is ComboBoxItem { Tag: ElementId };

        private void UpdateScheduleSectionEnabled()
        {
            bool on = createScheduleCheck?.IsChecked == true;
            bool columnsEnabled = on && !IsScheduleTemplateChosen();
            bool textLabelsEnabled = isoViewCheck?.IsChecked == true && isoTextCheck?.IsChecked == true;

            // Rebuilding the rows applies the new enabled state and the T column visibility.
            RenderParameterListItems();

            // The search box serves both the BOM columns and the text-label toggles.
            if (bomSearchTxt != null)
            {
                bool enabled = columnsEnabled || textLabelsEnabled;
                bomSearchTxt.IsEnabled = enabled;
                bomSearchTxt.Opacity = enabled ? 1.0 : 0.55;
            }
            if (scheduleTemplateCombo != null)
            {
                // The template combo follows only the schedule tick, not the template choice
                // itself.
                scheduleTemplateCombo.IsEnabled = on;
                scheduleTemplateCombo.Opacity = on ? 1.0 : 0.55;
            }
        }

        private void IsoTextCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Toggling text labels adds or removes the T column in the parameter list.
            UpdateScheduleSectionEnabled();
        }
        private void ScheduleTemplateCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateScheduleSectionEnabled();
            UpdatePreview();
        }

        /// <summary>
        /// "Create Sheet" needs a picked line plus at least one view, the schedule or a
        /// project item (the latter two not in Production Sheet mode).
        /// </summary>
        private void UpdateCreateButton()
        {
            if (createSheetBtn == null) return;
            // Without a picked line nothing can be created, whatever else is ticked.
            bool hasLine = _lineElementIds.Count > 0;
            bool anyView = isoViewCheck?.IsChecked == true
                || topViewCheck?.IsChecked == true
                || frontViewCheck?.IsChecked == true
                || leftViewCheck?.IsChecked == true
                || rightViewCheck?.IsChecked == true;
            // In production mode neither the schedule nor project items count toward enabling
            // Create.
            bool scheduleOn = !_isProductionMode && createScheduleCheck?.IsChecked == true;
            bool hasProjectItem = !_isProductionMode && _projectItems.Any(i => i.Selected);
            createSheetBtn.IsEnabled = hasLine && (anyView || scheduleOn || hasProjectItem);
        }

        // ----------------------------------------------------------------
        // Create Sheet
        // ----------------------------------------------------------------
        private void CreateSheetBtn_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a click that arrives while no line is picked.
            if (_lineElementIds.Count == 0) return;
            // All control values are copied here before the form hides, so the Revit operation
            // reads only this snapshot.
            BusbarSheetOptions options = new()
            {
                IsProductionSheet = _isProductionMode,
                LineElementIds = _lineElementIds.ToList(),
                LineId = _lineId,
                LineName = _lineName,
                CreateIsometricView = isoViewCheck?.IsChecked == true,
                CreateTopView = topViewCheck?.IsChecked == true,
                CreateFrontView = frontViewCheck?.IsChecked == true,
                // Left/right views are not offered in Production Sheet mode.
                CreateLeftView = !_isProductionMode && leftViewCheck?.IsChecked == true,
                CreateRightView = !_isProductionMode && rightViewCheck?.IsChecked == true,
                CreateIsoTextLabels = isoViewCheck?.IsChecked == true && isoTextCheck?.IsChecked == true,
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
                CreateSchedule = !_isProductionMode && createScheduleCheck?.IsChecked == true,
                ScheduleTemplateId = (scheduleTemplateCombo?.SelectedItem as ComboBoxItem)?.Tag as ElementId,
                ScheduleParameterNames = IsScheduleTemplateChosen()
                    ? new List<string>()
                    : _paramRows.Where(r => r.Selected).Select(r => r.Name).ToList(),
                // Production Sheet mode offers no extras.
                ExtraPlacements = _isProductionMode
                    ? new List<BusbarSheetExtraPlacement>()
                    : _projectItems.Where(i => i.Selected)
                        .Select(i => new BusbarSheetExtraPlacement
                        {
                            ViewId = i.Id,
                            Name = i.Name,
                            PosX = i.PosFt.X,
                            PosY = i.PosFt.Y,
                            // Only an actual difference from the view's own scale counts as an
                            // override.
                            Scale = i.Scale > 0 && i.Scale != i.OriginalScale ? i.Scale : 0
                        })
                        .ToList()
            };

            // ScheduleParameterNames is empty by design when a template is chosen, so an empty
            // list counts as an error only without a template.
            if (options.CreateSchedule && options.ScheduleParameterNames.Count == 0 && !IsScheduleTemplateChosen())
            {
                VELVERENDialog.ShowWarning(
                    "BOM schedule is enabled but no parameter is ticked — tick at least one column, "
                    + "pick a schedule template, or disable the schedule.",
                    "Create Busbar Sheet");
                return;
            }

            // Labels need at least one parameter marked with the T toggle.
            if (options.CreateIsoTextLabels && options.TextLabelParameterNames.Count == 0)
            {
                VELVERENDialog.ShowWarning(
                    "Product text labels are enabled but no parameter is marked with the T toggle — "
                    + "mark at least one parameter in the BOM Schedule list, or untick Product text labels.",
                    "Create Busbar Sheet");
                return;
            }

            // The form hides while the sheet is built, and comes back only if the operation fails.
            Hide();
            CreateBusbarSheetEventHandler.Instance.Operation = app =>
            {
                try
                {
                    // Without an active document the operation ends silently and the form stays
                    // hidden.
                    Document doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return;

                    // The schedule's shared parameters are bound before the sheet transaction.
                    if (options.CreateSchedule)
                    {
                        SharedParameterService.EnsureScheduleParametersBound(app, doc);
                        SharedParameterService.EnsureTakeoffKeyBound(app, doc);
                    }

                    BusbarSheetResult result;
                    using (Transaction tx = new(doc, "VELVEREN - Create Busbar Sheet"))
                    {
                        // Sheet creation runs in one transaction. The commit happens only if
                        // BusbarSheetCreationManager.Create returns.
                        tx.Start();
                        try
                        {
                            result = BusbarSheetCreationManager.Create(doc, options);
                            tx.Commit();
                        }
                        catch
                        {
                            // Rolls back only a transaction that is still open, then rethrows so
                            // the outer catch reports the error and shows the form again.
                            if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                                tx.RollBack();
                            throw;
                        }
                    }

                    try
                    {
                        // Switching to the new sheet happens after commit, and a failure there
                        // does not undo the created sheet.
                        if (result.Sheet != null) app.ActiveUIDocument.ActiveView = result.Sheet;
                    }
                    catch { }

                    Dispatcher.Invoke(() =>
                    {
                        // At most eight warnings are listed: eleven warnings show eight lines
                        // followed by "...".
                        if (result.Warnings.Count > 0)
                        {
                            VELVERENDialog.ShowWarning(
                                "Sheet created with warnings:\n - "
                                + string.Join("\n - ", result.Warnings.Take(8))
                                + (result.Warnings.Count > 8 ? "\n - ..." : string.Empty),
                                "Create Busbar Sheet");
                        }

                        // The form closes after a successful creation, even when there were
                        // warnings.
                        Close();
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        VELVERENDialog.ShowErrorWithReport(
                            ex,
                            "An error occurred while creating the busbar sheet.",
                            "Create Busbar Sheet Error",
                            "CreateSheetBtn_Click path",
                            null,
                            "BBP-UI-002");
                        // The form returns with all selections intact so the user can adjust and
                        // retry.
                        Show();
                    });
                }
            };
            // The form stays hidden until the queued operation runs.
            CreateBusbarSheetEventHandler.Event?.Raise();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
