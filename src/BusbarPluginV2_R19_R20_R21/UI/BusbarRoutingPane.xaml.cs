/*
 * Drives a dockable Revit pane that lists the busbar modules available for the active product
 * combination, shows one selected module's details, pictures, family parameters and 3D preview,
 * and starts placement. LoadProducts builds the module tree from PluginDataStore. Selecting a
 * module node sets _selectedProduct and _selectedModulCode and fills the detail panel; HideDetail
 * clears both. Family parameters are read and re-read through ModularParametersHandler's external
 * event, and the _parameterGeneration counter discards any read or SAP limit load that belongs to
 * an earlier selection. Placement hands the selection and the confirmed parameter draft to
 * BusbarProductPlaceHandler, but only after CanPlaceFamilyDraft passes.
 */
namespace BusbarPluginV2_R19_R20_R21.UI
{
    using Autodesk.Revit.UI;
    using BusbarPluginV2_R19_R20_R21.Commands;
    using BusbarPluginV2_R19_R20_R21.Core;
    using BusbarPluginV2_R19_R20_R21.Data;
    using BusbarPluginV2_R19_R20_R21.Entegrations;
    using BusbarPluginV2_R19_R20_R21.Helpers;
    using BusbarPluginV2_R19_R20_R21.Models;
    using BusbarPluginV2_R19_R20_R21.Services;
    using Microsoft.Web.WebView2.Core;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using ComboBox = System.Windows.Controls.ComboBox;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public partial class BusbarRoutingPane : UserControl
    {
        /// <summary>
        /// Identifier Revit uses to register and look up this dockable pane; it wraps a fixed Guid,
        /// so every place that addresses the pane gets the same id.
        /// </summary>
        public static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("6f3a8e2b-1c4d-4f7a-9b5e-2d8c3f1a7e9b"));

        /// <summary>
        /// The constructor is private, so this single instance is the only pane, and every caller
        /// shares its selection, draft and tree state.
        /// </summary>
        public static BusbarRoutingPane Instance { get; } = new BusbarRoutingPane();

        /// <summary>
        /// Parameter draft last read from Revit for the selected module. It is null until a read
        /// succeeds and again after ResetFamilyParameters. RefreshParametersAfterPlacement compares
        /// it by reference, not by content.
        /// </summary>
        private ModularParameterDraft _familyDraft;
        /// <summary>
        /// Bumped by each reset. Queued work and async SAP loads capture it and drop their results
        /// if it has changed; for example, a read started at generation 3 that finishes after the
        /// user picks another module (generation 4) is ignored.
        /// </summary>
        private int _parameterGeneration;
        /// <summary>
        /// _parametersBusy is true while a read is queued or running and blocks a second one.
        /// _parametersRequested stays true after the first request, so CanPlaceFamilyDraft can tell
        /// a failed load from one that was never started.
        /// </summary>
        private bool _parametersBusy, _parametersRequested;
        /// <summary>
        /// Cancellation source of the SAP load in flight. A new load cancels it, and a reset
        /// cancels and clears it.
        /// </summary>
        private CancellationTokenSource _familySapCancellation;
        private bool _familySapLoading;
        private string _familySapError;
        /// <summary>
        /// Status line at the top of paramsPanel. RenderFamilyParameters recreates it and
        /// ResetFamilyParameters nulls it, so UpdateFamilySapDisplay does nothing before the first
        /// render.
        /// </summary>
        private TextBlock _familySapStatus;
        private BusbarPluginProduct _selectedProduct;
        private BusbarPluginProductsDockablePaneModulCodes _selectedModulCode;
        /// <summary>
        /// Active pictures of the selected product, in display order. _detailPicIndex points into
        /// this list.
        /// </summary>
        private List<BusbarPluginProductPicture> _detailPictures = new List<BusbarPluginProductPicture>();
        private int _detailPicIndex;
        /// <summary>
        /// Incremented by every ShowDetailPicture and HideDetail. A download finishing with an
        /// older number does not touch the image.
        /// </summary>
        private int _detailImageRequest;
        /// <summary>
        /// Set once the WebView2 core has been created on the first visit to the 3D tab. Until then
        /// CoreWebView2 is not usable, so tab switches skip navigating it.
        /// </summary>
        private bool _webView3dReady;
        /// <summary>
        /// Viewer page address read from ServiceUrls under this key, with a built-in default when
        /// the key is not configured.
        /// </summary>
        private static readonly string GlbViewerPageUrl = Services.ServiceUrls.Get("GLB_VIEWER_URL", "https://eaebim.com/busbar/structures/families/glb_models/glb_viewer.html");
        private string _catalogUrl;
        /// <summary>
        /// What the tree currently shows. SynchronizeRibbonSelection compares these three fields to
        /// skip rebuilding, which would lose expansion and selection.
        /// </summary>
        private CombinationEntry _displayedCombination;
        private string _displayedGroupName;
        private bool _hasLoadedProducts;

        /// <summary>
        /// Category header nodes by name, compared case-insensitively, so SetStartModulesEnabled
        /// can find its category. Two categories with the same name leave only the later node here.
        /// </summary>
        private readonly Dictionary<string, TreeViewItem> _categoryNodes = new Dictionary<string, TreeViewItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Expanded state per parameter group key, kept across re-renders of the same selection and
        /// cleared on reset. A key that is missing means expanded.
        /// </summary>
        private readonly Dictionary<string, bool> _parameterGroups = new Dictionary<string, bool>();
        /// <summary>
        /// Reader for each rendered row's editor, keyed by parameter key. Validation, pending-edit
        /// capture and CanPlaceFamilyDraft use it to get the live value without knowing the control
        /// type.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _familyEditors = new Dictionary<string, Func<string>>();
        /// <summary>
        /// Writer for each rendered row's editor, used to put unconfirmed edits back after a reload
        /// re-renders the panel.
        /// </summary>
        private readonly Dictionary<string, Action<string>> _familySetters = new Dictionary<string, Action<string>>();
        /// <summary>
        /// The editor control of each row, used by validation to colour invalid fields and to skip
        /// disabled ones.
        /// </summary>
        private readonly Dictionary<string, Control> _familyInputs = new Dictionary<string, Control>();
        private readonly Dictionary<string, TextBlock> _familySapLabels = new Dictionary<string, TextBlock>();
        /// <summary>
        /// OK buttons of all rows. Validation enables or disables them together, so no edit can be
        /// confirmed while any field is invalid.
        /// </summary>
        private readonly List<Button> _familyConfirmButtons = new List<Button>();
        /// <summary>
        /// Built once and frozen, so every module node's badge can share the same geometry
        /// instance.
        /// </summary>
        private static readonly Geometry PlusCircleGeometry = CreatePlusCircleGeometry();
        private static readonly SolidColorBrush TabActiveBrush = new SolidColorBrush(Color.FromRgb(227, 6, 19));
        private static readonly SolidColorBrush TabInactiveBrush = new SolidColorBrush(Color.FromRgb(138, 141, 143));

        private BusbarRoutingPane()
        {
            // Must run before any named element below is touched.
            InitializeComponent();
            // The zoom helper is created for its wiring of the viewport, image and three buttons;
            // no reference to it is kept here.
            new InlineImageZoom(detailImageViewport, detailImage, detailZoomInBtn, detailZoomOutBtn, detailFitBtn);
            // Lets mouse clicks inside the parameter list focus an input without the list jumping.
            paramsScrollViewer.RequestBringIntoView += Parameters_RequestBringIntoView;
        }

        private void Parameters_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Clicking a parameter input makes WPF ask the scroll viewer to bring the input into
            // view, which shifts the list under the mouse. Marking the request handled only for
            // mouse input keeps the position, while keyboard navigation such as Tab still scrolls
            // to the focused field.
            if (InputManager.Current.MostRecentInputDevice is MouseDevice)
            {
                e.Handled = true;
            }
        }

        internal void RefreshParametersAfterPlacement(ModularParameterDraft placedDraft)
        {
            // Acts only when the placed draft is the one this pane shows and it carried values. A
            // draft from an earlier selection, or one with no values, leaves the panel unchanged.
            if (placedDraft == null || placedDraft.Values.Count == 0 || !ReferenceEquals(_familyDraft, placedDraft))
            {
                return;
            }

            // The reset bumps the generation and drops the editors, so the next read starts from
            // the family as placed rather than from the old edits.
            ResetFamilyParameters();
            // When the Parameters tab is hidden, the reload is left to TabParamsBtn_Click, which
            // loads on demand because _familyDraft is now null.
            if (paramsScrollViewer.Visibility == Visibility.Visible)
            {
                LoadFamilyParameters();
            }
        }

        /// <summary>
        /// Takes over wheel scrolling inside the pane. It walks up from the element under the mouse
        /// and the first match decides the outcome. The image viewport and an open combo drop-down
        /// keep the wheel for themselves (zoom and list scrolling). One of the three scroll viewers
        /// scrolls by 40% of the delta: a standard notch of 120 moves the offset by 48 units,
        /// upward for a positive delta. Anything else falls through to normal handling.
        /// </summary>
        private void Pane_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Visual and Visual3D elements climb through VisualTreeHelper. Content elements such
            // as text runs, which are not visuals, climb through their logical Parent. Any other
            // object yields null and ends the walk.
            for (DependencyObject current = e.OriginalSource as DependencyObject; current != null;
                 current = current is Visual || current is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : (current as FrameworkContentElement)?.Parent)
            {
                if (ReferenceEquals(current, detailImageViewport))
                {
                    return;
                }

                if (current is ComboBox combo && combo.IsDropDownOpen)
                {
                    return;
                }

                if (ReferenceEquals(current, paramsScrollViewer) || ReferenceEquals(current, informationScrollViewer) || ReferenceEquals(current, moduleListScroll))
                {
                    ScrollViewer scroll = (ScrollViewer)current;
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta * 0.4);
                    e.Handled = true;
                    return;
                }
            }
        }

        private async void LoadFamilySapLimits()
        {
            // SAP is supplementary. A queue/network/authentication problem must not
            // prevent the family rules already loaded in Revit from being used.
            if (_familyDraft == null || !ModularSapLimits.Required(_selectedModulCode))
            {
                return;
            }

            // The generation is captured and the previous load is cancelled before this one
            // replaces it, so at most one load writes its result.
            int generation = _parameterGeneration;
            CancellationTokenSource cancel = new CancellationTokenSource();
            _familySapCancellation?.Cancel();
            _familySapCancellation = cancel;
            _familySapLoading = true;
            _familySapError = null;
            UpdateFamilySapDisplay();

            try
            {
                Entegrations.SapDataManagerAPI.Product product = await ModularSapLimits.LoadAsync(ModularSapLimits.Request(_selectedModulCode, CombinationSession.LastSelected), cancel.Token);
                // After the await, the result is applied only if no reset has happened and no
                // newer load has cancelled this one.
                if (generation != _parameterGeneration || cancel.IsCancellationRequested) return;
                // Map pairs the SAP product's limits with the draft's rows. If loading fails,
                // SapLimits keeps whatever it held before.
                _familyDraft.SapLimits = ModularSapLimits.Map(product, _familyDraft.Rows);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // An error from a stale generation is dropped so it cannot show under a newer
                // module.
                if (generation == _parameterGeneration)
                {
                    _familySapError = ex.Message;
                }
            }
            finally
            {
                // Clears the field only if it still holds this load's source; a newer load may
                // already have replaced it.
                if (ReferenceEquals(_familySapCancellation, cancel))
                {
                    _familySapCancellation = null;
                }

                cancel.Dispose();
                // After a reset, the new generation owns the loading flag and the display, so a
                // stale load leaves them alone.
                if (generation == _parameterGeneration)
                {
                    _familySapLoading = false;
                    UpdateFamilySapDisplay();
                }
            }
        }

        /// <summary>
        /// Shows the overall SAP status and a per-row SAP label, then revalidates, because limits
        /// that arrive late can turn existing values invalid.
        /// </summary>
        private void UpdateFamilySapDisplay()
        {
            if (_familySapStatus == null || _familyDraft == null) return;

            _familySapStatus.Text = _familySapLoading
                ? "SAP limits are loading in the background. You can edit parameters now."
                : string.IsNullOrEmpty(_familySapError) ? "" : "SAP: " + _familySapError + " Family rules remain available.";
            _familySapStatus.Visibility = string.IsNullOrEmpty(_familySapStatus.Text) ? Visibility.Collapsed : Visibility.Visible;

            foreach (KeyValuePair<string, TextBlock> pair in _familySapLabels)
            {
                ModularSapLimit limit = _familyDraft.SapLimits.FirstOrDefault(l => l.Key == pair.Key);
                // A row with a matching limit shows it in bold. Otherwise the label says limits
                // are loading or that only family rules apply.
                pair.Value.Text = limit != null ? "SAP: " + limit.Display : _familySapLoading ? "SAP: loading limits…" : "SAP: no matching range; family rules apply.";
                pair.Value.FontWeight = limit != null ? FontWeights.Bold : FontWeights.Normal;
            }

            ValidateFamilySapInputs();
        }

        /// <summary>
        /// A field is invalid only when a SAP limit exists for its key, the limit's gate (if any)
        /// reads "Yes", the control is enabled, and the limit rejects the editor's current value.
        /// The gate value comes from the live editor when one is rendered, otherwise from the draft
        /// row. For example, a limit gated on a checkbox that is unchecked ("No") never marks its
        /// field red. With no inputs the result is true.
        /// </summary>
        private bool ValidateFamilySapInputs()
        {
            bool valid = true;
            foreach (KeyValuePair<string, Control> pair in _familyInputs)
            {
                ModularSapLimit limit = _familyDraft?.SapLimits.FirstOrDefault(l => l.Key == pair.Key);
                bool gateOpen = limit != null && (limit.GateKey == null
                    || (_familyEditors.TryGetValue(limit.GateKey, out Func<string> gateGetter)
                        ? gateGetter()
                        : _familyDraft.Rows.FirstOrDefault(r => r.Key == limit.GateKey)?.Value) == "Yes");
                // Read-only rows sit in a disabled container, so their editors are never marked
                // invalid.
                bool invalid = gateOpen && pair.Value.IsEnabled && _familyEditors.TryGetValue(pair.Key, out Func<string> getter)
                    && !limit.Accepts(getter());
                if (invalid)
                {
                    pair.Value.Foreground = Brushes.Red;
                    pair.Value.BorderBrush = Brushes.Red;
                }
                else
                {
                    pair.Value.ClearValue(Control.ForegroundProperty);
                    pair.Value.ClearValue(Control.BorderBrushProperty);
                }

                valid &= !invalid;
            }

            // All OK buttons follow the combined result, so one invalid field blocks confirming
            // any edit.
            foreach (Button button in _familyConfirmButtons)
            {
                button.IsEnabled = valid;
            }
            return valid;
        }

        /// <summary>
        /// The generation is bumped first, so any queued read or SAP load sees a mismatch and
        /// discards its result.
        /// </summary>
        private void ResetFamilyParameters()
        {
            // A newly selected module invalidates any pending family request.
            _parameterGeneration++;
            _familySapCancellation?.Cancel();
            _familySapCancellation = null;
            _familySapLoading = false;
            _familySapError = null;
            _familySapStatus = null;
            _familyInputs.Clear();
            _familySapLabels.Clear();
            _familyConfirmButtons.Clear();
            _parameterGroups.Clear();
            _familyDraft = null;
            // The busy flag has to be cleared here, because a stale read's finally block skips
            // that step once the generation has moved on.
            _parametersBusy = false;
            _parametersRequested = false;
            paramsPanel.IsEnabled = true;
            _familyEditors.Clear();
            _familySetters.Clear();
            paramsPanel.Children.Clear();
        }

        /// <summary>
        /// With proposed null it does the initial read, using the values allowed by the previous
        /// draft, or none. With proposed set it re-reads using the values confirmed by OK, filtered
        /// to editable allowed keys. The read itself runs later inside Revit's external event, and
        /// only one request can be queued at a time.
        /// </summary>
        private void LoadFamilyParameters(Dictionary<string, string> proposed = null)
        {
            if (_parametersBusy || _selectedProduct == null)
            {
                return;
            }

            ModularParametersHandler handler = ModularParametersHandler.Instance;
            // A null Event means the handler has not been set up. A non-null Work means another
            // request is still queued.
            if (ModularParametersHandler.Event == null || handler.Work != null)
            {
                VELVERENDialog.ShowWarning("Another parameter request is pending. Please try again.", "Parameters");
                return;
            }

            // Selection, draft and document are captured now, so the queued work uses the state at
            // the time of the request even if the user moves on.
            int generation = _parameterGeneration;
            BusbarPluginProduct product = _selectedProduct;
            BusbarPluginProductsDockablePaneModulCodes module = _selectedModulCode;
            ModularParameterDraft previous = _familyDraft;
            // Collects edits typed into editors that differ from the draft and are not already in
            // proposed with the same value; after the re-render they are put back. For example,
            // row A edited to 5 and sent in proposed as 5 is left out, while row B edited to 7 but
            // not in proposed is set back to 7 after the reload.
            Dictionary<string, string> pending = previous?.Rows.Where(r => _familyEditors.ContainsKey(r.Key) && _familyEditors[r.Key]() != r.Value && (proposed == null || !proposed.ContainsKey(r.Key) || proposed[r.Key] != _familyEditors[r.Key]())).ToDictionary(r => r.Key, r => _familyEditors[r.Key]()) ?? new Dictionary<string, string>();
            // A reload targets the document the previous draft was read from; the first read uses
            // the active document.
            Autodesk.Revit.DB.Document expectedDocument = previous?.Document ?? RevitContext.ActiveDoc;
            var allowedKeys = new HashSet<string>(InsertModuleCustomizationForm.AllowedRows(previous).Where(r => !r.IsReadOnly).Select(r => r.Key));
            Dictionary<string, string> values = proposed == null ? InsertModuleCustomizationForm.AllowedValues(previous) : proposed.Where(p => allowedKeys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            _parametersBusy = true;
            _parametersRequested = true;
            paramsPanel.IsEnabled = false;
            // The first read shows a placeholder. A reload keeps the current editors visible but
            // disabled until it finishes.
            if (previous == null)
            {
                paramsPanel.Children.Clear();
                paramsPanel.Children.Add(new TextBlock { Text = "Loading family parameters…", Margin = new Thickness(0, 8, 0, 8) });
            }

            // Runs when Revit processes the external event. The generation is checked both before
            // and after Read, because the user can change selection while the read is waiting or
            // running.
            handler.Work = app =>
            {
                try
                {
                    if (generation != _parameterGeneration)
                    {
                        return;
                    }

                    ModularParameterDraft draft = ModularParametersHandler.Read(app, expectedDocument, product, module, previous, values, true);
                    if (generation != _parameterGeneration)
                    {
                        return;
                    }

                    _familyDraft = draft;
                    // Re-renders the editors, then reapplies unconfirmed edits. The setters raise
                    // change events, which show the OK/× actions and revalidate those rows.
                    RenderFamilyParameters();
                    foreach (KeyValuePair<string, string> pair in pending)
                    {
                        if (_familySetters.TryGetValue(pair.Key, out Action<string> setter))
                        {
                            setter(pair.Value);
                        }
                    }

                    // Limits are requested only after the first read of a selection; reloads do
                    // not start another SAP request.
                    if (previous == null)
                    {
                        LoadFamilySapLimits();
                    }
                }
                catch (Exception ex)
                {
                    if (generation != _parameterGeneration)
                    {
                        return;
                    }

                    // A failed first read replaces the placeholder with the error. A failed reload
                    // keeps the edited editors and only warns.
                    if (previous == null)
                    {
                        paramsPanel.Children.Clear();
                        paramsPanel.Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap });
                    }
                    else
                    {
                        // Keep the edited family open.
                        VELVERENDialog.ShowWarning(ex.Message, "Parameters");
                    }
                }
                finally
                {
                    // A stale read leaves the busy flag and panel alone, since
                    // ResetFamilyParameters has already restored them.
                    if (generation == _parameterGeneration)
                    {
                        _parametersBusy = false;
                        paramsPanel.IsEnabled = true;
                    }
                }
            };
            // If Revit does not accept the event, the work will never run, so the request is
            // undone here; _parametersRequested stays true.
            if (ModularParametersHandler.Event.Raise() != ExternalEventRequest.Accepted)
            {
                handler.Work = null;
                _parametersBusy = false;
                paramsPanel.IsEnabled = true;
                VELVERENDialog.ShowWarning("Revit is busy. Try opening Parameters again after finishing the current command.", "Parameters");
            }
        }

        /// <summary>
        /// Rebuilds paramsPanel from _familyDraft and keeps the scroll offset. Rows are grouped by
        /// Type/Instance and group name. Each row gets a label, an editor chosen by row kind, and
        /// OK/× actions that appear only while the editor differs from the draft value. Every
        /// rebuild also refills the editor, setter, input, label and button maps.
        /// </summary>
        private void RenderFamilyParameters()
        {
            // Saved before clearing, because clearing the panel resets the scroll extent.
            double scrollOffset = paramsScrollViewer.VerticalOffset;
            paramsPanel.Children.Clear();
            _familyEditors.Clear();
            _familySetters.Clear();
            _familyInputs.Clear();
            _familySapLabels.Clear();
            _familyConfirmButtons.Clear();
            _familySapStatus = new TextBlock { Foreground = Brushes.Blue, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8), Visibility = Visibility.Collapsed };
            paramsPanel.Children.Add(_familySapStatus);
            paramsPanel.Children.Add(new TextBlock { Text = "Confirm edits with OK before placing. Lengths are in mm; angles are in degrees.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) });
            List<ModularParameterRow> customizableRows = InsertModuleCustomizationForm.AllowedRows(_familyDraft);
            if (customizableRows.Count == 0)
            {
                paramsPanel.Children.Add(new TextBlock { Text = "No parameters are enabled for customization for this module.", TextWrapping = TextWrapping.Wrap });
            }
            // The group key has the form "Type · <group>" or "Instance · <group>", so type and
            // instance parameters of the same group get separate expanders.
            foreach (IGrouping<string, ModularParameterRow> group in customizableRows.GroupBy(r => (r.IsType ? "Type" : "Instance") + " · " + r.Group))
            {
                StackPanel groupContent = new StackPanel();
                // A group with no stored state opens expanded; otherwise the last state the user
                // left it in is used.
                bool expanded = !_parameterGroups.TryGetValue(group.Key, out bool stored) || stored;
                Expander expander = new Expander
                {
                    Header = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(235, 235, 235)),
                        Padding = new Thickness(8, 6, 8, 6),
                        Child = new TextBlock { Text = group.Key, FontSize = 11, TextWrapping = TextWrapping.Wrap }
                    },
                    IsExpanded = expanded,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = groupContent,
                    Margin = new Thickness(0,0,0,8)
                };
                // Expand and collapse are recorded, so a reload after OK does not reopen or close
                // groups.
                expander.Expanded += (s,e) => _parameterGroups[group.Key] = true;
                expander.Collapsed += (s,e) => _parameterGroups[group.Key] = false;
                paramsPanel.Children.Add(expander);
                foreach (ModularParameterRow row in group)
                {
                    Func<string> read;
                    Action reset;

                    // One responsive grid prevents label text from being clipped and
                    // keeps the editor and its actions aligned in a narrow pane.
                    Grid layout = new Grid { Margin = new Thickness(8, 5, 8, 5) };
                    // Columns are label 2*, editor 3* and a fixed 68 for the two 30-wide buttons
                    // with their margins. The second row is used only in the narrow layout.
                    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
                    layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    string tooltip = row.Name + "\n" + group.Key;
                    if (!string.IsNullOrWhiteSpace(row.Description))
                    {
                        tooltip += "\n\n" + row.Description;
                    }

                    if (row.Min.HasValue || row.Max.HasValue)
                    {
                        tooltip += "\n" + BuildRangeHint(row.Min, row.Max);
                    }

                    if (row.IsReadOnly)
                    {
                        tooltip += "\nRead-only";
                    }

                    layout.ToolTip = new TextBlock { Text = tooltip, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
                    // Keeps the tooltip working on read-only rows, whose container is disabled.
                    ToolTipService.SetShowOnDisabled(layout, true);

                    StackPanel label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                    label.Children.Add(new TextBlock { Text = row.Name + (string.IsNullOrEmpty(row.Unit) ? "" : " (" + row.Unit + ")"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.Gray });
                    if (row.Min.HasValue || row.Max.HasValue)
                    {
                        label.Children.Add(new TextBlock { Text = BuildRangeHint(row.Min, row.Max), TextWrapping = TextWrapping.Wrap, FontSize = 10, Foreground = Brushes.Gray });
                    }

                    // Read-only rows get a disabled container, which disables the editor inside
                    // it.
                    StackPanel container = new StackPanel { IsEnabled = !row.IsReadOnly, VerticalAlignment = VerticalAlignment.Center };
                    // Hidden rather than Collapsed, so the actions column keeps its space and rows
                    // stay aligned.
                    StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Height = 30, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Hidden };
                    Button ok = new Button { Content = "OK", ToolTip = "Confirm pending edits together", Width = 30, Foreground = Brushes.ForestGreen, Margin = new Thickness(4,0,0,0) };
                    Button cancel = new Button { Content = "×", ToolTip = "Discard edit", Width = 30, Margin = new Thickness(4,0,0,0) };
                    actions.Children.Add(ok); actions.Children.Add(cancel);
                    _familyConfirmButtons.Add(ok);
                    Grid.SetColumn(container, 1);
                    Grid.SetColumn(actions, 2);
                    layout.Children.Add(label);
                    layout.Children.Add(container);
                    layout.Children.Add(actions);
                    // Below 360 the label column drops to zero width, the label spans all three
                    // columns in row 0, and the editor and actions move to row 1. At 300 wide, for
                    // example, the editor fills everything except the fixed 68 actions column.
                    layout.SizeChanged += (sender, e) =>
                    {
                        bool narrow = layout.ActualWidth < 360;
                        layout.ColumnDefinitions[0].Width = narrow ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
                        Grid.SetColumnSpan(label, narrow ? 3 : 1);
                        Grid.SetRow(container, narrow ? 1 : 0);
                        Grid.SetRow(actions, narrow ? 1 : 0);
                        label.Margin = narrow ? new Thickness(0, 0, 0, 4) : new Thickness(0, 0, 8, 0);
                    };
                    // Rows with choices get a combo that stores the choice Key and shows its
                    // Value. Yes/no rows get a checkbox mapped to "Yes"/"No". All other rows get a
                    // text box.
                    if (row.Choices != null)
                    {
                        ComboBox input = new ComboBox { ItemsSource = row.Choices, DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = row.Value, Height = 34 };
                        // With nothing selected, the combo reads as the draft value, so an empty
                        // selection counts as unchanged.
                        read = () => input.SelectedValue as string ?? row.Value;
                        reset = () => input.SelectedValue = row.Value;
                        _familySetters[row.Key] = value => input.SelectedValue = value;
                        input.SelectionChanged += (s,e) => actions.Visibility = read() == row.Value ? Visibility.Hidden : Visibility.Visible;
                        container.Children.Add(input);
                    }
                    else if (row.IsYesNo)
                    {
                        CheckBox input = new CheckBox { IsChecked = row.Value == "Yes", Height = 34, VerticalContentAlignment = VerticalAlignment.Center };
                        read = () => input.IsChecked == true ? "Yes" : "No";
                        reset = () => input.IsChecked = row.Value == "Yes";
                        _familySetters[row.Key] = value => input.IsChecked = value == "Yes";
                        input.Checked += (s,e) => actions.Visibility = read() == row.Value ? Visibility.Hidden : Visibility.Visible;
                        input.Unchecked += (s,e) => actions.Visibility = read() == row.Value ? Visibility.Hidden : Visibility.Visible;
                        container.Children.Add(input);
                    }
                    else
                    {
                        TextBox input = new TextBox { Text = row.Value, Style = (Style)FindResource("PaneParameterInput"), Height = 34 };
                        read = () => input.Text;
                        reset = () => input.Text = row.Value;
                        _familySetters[row.Key] = value => input.Text = value;
                        input.TextChanged += (s,e) => actions.Visibility = read() == row.Value ? Visibility.Hidden : Visibility.Visible;
                        container.Children.Add(input);
                    }
                    _familyEditors[row.Key] = read;

                    // The editor is always the container's first child, since the SAP label is
                    // only added after it.
                    Control inputControl = (Control)container.Children[0];
                    _familyInputs[row.Key] = inputControl;
                    if (inputControl is TextBox textBox)
                    {
                        textBox.TextChanged += (s,e) => ValidateFamilySapInputs();
                    }
                    if (inputControl is ComboBox comboBox)
                    {
                        comboBox.SelectionChanged += (s,e) => ValidateFamilySapInputs();
                    }
                    if (inputControl is CheckBox checkBox)
                    {
                        checkBox.Checked += (s,e) => ValidateFamilySapInputs();
                        checkBox.Unchecked += (s,e) => ValidateFamilySapInputs();
                    }

                    // SAP labels are added only for non-checkbox rows, and only when the module
                    // needs SAP limits at all.
                    if (!row.IsYesNo && ModularSapLimits.Required(_selectedModulCode))
                    {
                        TextBlock sap = new TextBlock { Foreground = Brushes.Blue, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,0) };
                        container.Children.Add(sap);
                        _familySapLabels[row.Key] = sap;
                    }

                    // × puts back the draft value; the editor's change handler then hides the
                    // actions again.
                    cancel.Click += (s,e) => reset();
                    ok.Click += (s,e) =>
                    {
                        // OK confirms every pending family edit, not just this field.
                        if (!ValidateFamilySapInputs()) return;
                        // Starts from all allowed draft values and overlays every editable row
                        // whose editor differs, so OK on any row sends every pending edit in one
                        // reload.
                        Dictionary<string, string> pending = InsertModuleCustomizationForm.AllowedValues(_familyDraft);
                        foreach (ModularParameterRow edited in InsertModuleCustomizationForm.AllowedRows(_familyDraft)
                            .Where(r => !r.IsReadOnly && _familyEditors.ContainsKey(r.Key) && _familyEditors[r.Key]() != r.Value))
                        {
                            pending[edited.Key] = _familyEditors[edited.Key]();
                        }
                        LoadFamilyParameters(pending);
                    };
                    groupContent.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(239,239,239)), BorderThickness = new Thickness(0,0,0,1), Child = layout });
                }
            }
            // Layout runs first so the new content's extent exists; otherwise the restored offset
            // would be clamped to the emptied panel.
            paramsScrollViewer.UpdateLayout();
            paramsScrollViewer.ScrollToVerticalOffset(scrollOffset);
            UpdateFamilySapDisplay();
        }

        /// <summary>
        /// Placement is allowed only if the SAP fields are valid, no read is running, a requested
        /// load did not fail, and no edit is left unconfirmed. If parameters were never opened,
        /// there is no draft and no editors, so every check passes.
        /// </summary>
        private bool CanPlaceFamilyDraft()
        {
            if (!ValidateFamilySapInputs())
            {
                VELVERENDialog.ShowWarning("Correct the red fields to match the SAP limits before placing.", "Parameters");
                return false;
            }

            if (_parametersBusy)
            {
                VELVERENDialog.ShowWarning("Wait for the family parameters to finish loading.", "Parameters");
                return false;
            }

            if (_parametersRequested && _familyDraft == null)
            {
                VELVERENDialog.ShowWarning("Open Parameters again to load the family successfully before placing.", "Parameters");
                return false;
            }

            // Any editor whose value differs from its draft row is an unconfirmed edit.
            if (_familyDraft != null && _familyDraft.Rows.Any(r => _familyEditors.TryGetValue(r.Key, out Func<string> e) && e() != r.Value))
            {
                VELVERENDialog.ShowWarning("Confirm or discard the pending parameter edits before placing.", "Parameters");
                return false;
            }

            return true;
        }

        // WebView2 user data folder under the plugin data root, or the temp folder.
        private static string WebView2UserDataFolder =>
            Path.Combine(
                !string.IsNullOrEmpty(StorageService.PluginDataRoot)
                    ? StorageService.PluginDataRoot
                    : Path.GetTempPath(),
                ".webview2");

        /// <summary>
        /// Parsed once and frozen so the static geometry can be shared by many Path elements.
        /// </summary>
        private static Geometry CreatePlusCircleGeometry()
        {
            Geometry geometry = Geometry.Parse("M4.66667 7H9.33333M7 4.66667V9.33333M12.8333 7C12.8333 10.2217 10.2217 12.8333 7 12.8333C3.77834 12.8333 1.16667 10.2217 1.16667 7C1.16667 3.77834 3.77834 1.16667 7 1.16667C10.2217 1.16667 12.8333 3.77834 12.8333 7Z");
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Rebuilds the tree from the active product group and combination, but only while the pane
        /// is visible and no routing is in progress, and only when they differ from what is
        /// displayed.
        /// </summary>
        internal void SynchronizeRibbonSelection()
        {
            if (!IsVisible || RoutingModeManager.IsRoutingActive || RouteSession.IsActive) return;

            string groupName = ActiveProductGroupContext.ActiveGroupName;
            CombinationEntry activeCombination = CombinationSession.LastSelected;
            // A remembered combination from another product group is treated as none, which leads
            // to the prompt node below.
            if (ActiveProductGroupContext.HasActiveGroup &&
                !string.Equals(groupName, activeCombination?.ProductGroupName, StringComparison.OrdinalIgnoreCase))
                activeCombination = null;  // Ignore a combination from a previously active product group.

            if (_hasLoadedProducts && ReferenceEquals(_displayedCombination, activeCombination) &&
                string.Equals(_displayedGroupName, groupName, StringComparison.OrdinalIgnoreCase))
                return;  // Preserve any expanded/selected panel state.

            LoadProducts(activeCombination);
            // The rebuilt tree has new nodes, so the Start Modules category is unlocked again;
            // this also hides Continue from.
            SetStartModulesEnabled(true);
            if (activeCombination == null && ActiveProductGroupContext.HasActiveGroup)
            {
                productDetailValue.Text = groupName;
                modulesTree.Items.Add(NoDataNode("Select or create a busbar combination for " + groupName + "."));
            }
        }

        // LoadProducts — builds the tree from the dockable pane module codes.
        public void LoadProducts(CombinationEntry combination)
        {
            // Records what is shown for SynchronizeRibbonSelection. HideDetail clears any
            // selection from the previous tree, and a null combination leaves the tree empty.
            _displayedCombination = combination;
            _displayedGroupName = ActiveProductGroupContext.ActiveGroupName;
            _hasLoadedProducts = true;
            projectNameValue.Text = ActiveProjectContext.ActiveProjectName ?? string.Empty;
            productDetailValue.Text = combination != null ? combination.ProductGroupName + "-" + combination.Material + " " + combination.Amper + "A-" + combination.BusbarCode + (string.IsNullOrEmpty(combination.RalDescription) ? "" : " | " + combination.RalDescription) : string.Empty;
            modulesTree.Items.Clear();
            _categoryNodes.Clear();
            HideDetail();
            if (combination == null) return;
            // The group is matched by exact, case-sensitive name.
            BusbarMainProductGroup activeGroup = PluginDataStore.MainProductGroups.FirstOrDefault(g => g.ProductGroupName == combination.ProductGroupName);
            if (activeGroup == null)
            {
                modulesTree.Items.Add(NoDataNode("Product group '" + combination.ProductGroupName + "' not found."));
                return;
            }
            // DockablePaneModulCodes is the expanded product/category relation.
            List<BusbarPluginProductsDockablePaneModulCodes> codes = PluginDataStore.DockablePaneModulCodes
                .Where(m => m.Visible == 1 && m.Status == 1)
                .OrderBy(m => m.DockablePaneCategoryId).ThenBy(m => m.SortIndex)
                .ToList();
            // Module codes qualify only if they are visible and active, their product belongs to
            // the group, and their category is flagged for use inside the pane.
            HashSet<int> groupProductIds = PluginDataStore.Products
                .Where(p => p.ProductsGroupId == activeGroup.Id).Select(p => p.Id).ToHashSet();
            HashSet<int> paneCategorizationIds = PluginDataStore.DockablePaneCategories
                .Where(c => c.UseInsidePane).Select(c => c.Id).ToHashSet();
            List<BusbarPluginProductsDockablePaneModulCodes> codeRows = codes
                .Where(m => m.ProductId.HasValue && groupProductIds.Contains(m.ProductId.Value)
                    && m.DockablePaneCategoryId.HasValue && paneCategorizationIds.Contains(m.DockablePaneCategoryId.Value)).ToList();
            if (codeRows.Count == 0)
            {
                modulesTree.Items.Add(NoDataNode("No routing products found for this product group."));
                return;
            }
            // Sub-category ids must be unique; ToDictionary throws ArgumentException on a
            // duplicate.
            Dictionary<int, string> subCatNames = PluginDataStore.DockablePaneModulesSubCategories.ToDictionary(s => s.Id, s => s.Name);
            // Sub-categories without a sort index are ordered last.
            Dictionary<int, int> subCatSortMap = PluginDataStore.DockablePaneModulesSubCategories.ToDictionary(
                s => s.Id, s => s.SortIndex.GetValueOrDefault(int.MaxValue));

            // Categories appear in ascending id order, not by name.
            foreach (IGrouping<int?, BusbarPluginProductsDockablePaneModulCodes> catGroup in
                codeRows.GroupBy(m => m.DockablePaneCategoryId)
                        .OrderBy(g => g.Key))
            {
                // A category id with no matching record is shown as "Other".
                string catName = catGroup.Key.HasValue
                    ? (PluginDataStore.DockablePaneCategories.FirstOrDefault(c => c.Id == catGroup.Key.Value)?.CategoryName ?? "Other")
                    : "Other";

                TreeViewItem catNode = BuildCategoryNode(catName);
                _categoryNodes[catName] = catNode;

                // Sub-categories with no id or an unknown id sort last. OrderBy is stable, so ties
                // keep the per-category SortIndex order from the earlier sort.
                foreach (IGrouping<int?, BusbarPluginProductsDockablePaneModulCodes> subCatGroup in
                         catGroup.GroupBy(m => m.SubCategoryNameId)
                                 .OrderBy(g => g.Key.HasValue
                                     ? (subCatSortMap.TryGetValue(g.Key.Value, out int s) ? s : int.MaxValue)
                                     : int.MaxValue))
                {
                    // A known sub-category gets its own node. Modules with no sub-category, or an
                    // unknown one, go directly under the category.
                    if (subCatGroup.Key.HasValue && subCatNames.TryGetValue(subCatGroup.Key.Value, out string subCatName))
                    {
                        TreeViewItem subCatNode = BuildSubCategoryNode(subCatName);
                        foreach (BusbarPluginProductsDockablePaneModulCodes mc in subCatGroup)
                        {
                            // Module codes whose product no longer exists are skipped.
                            BusbarPluginProduct product = PluginDataStore.Products.FirstOrDefault(p => p.Id == mc.ProductId);
                            if (product != null)
                                subCatNode.Items.Add(BuildModuleNode(mc, product));
                        }
                        catNode.Items.Add(subCatNode);
                    }
                    else
                    {
                        foreach (BusbarPluginProductsDockablePaneModulCodes mc in subCatGroup)
                        {
                            BusbarPluginProduct product = PluginDataStore.Products.FirstOrDefault(p => p.Id == mc.ProductId);
                            if (product != null)
                                catNode.Items.Add(BuildModuleNode(mc, product));
                        }
                    }
                }

                modulesTree.Items.Add(catNode);
            }
        }

        private TreeViewItem NoDataNode(string text)
        {
            // Disabled, so the message node cannot be selected and never reaches the detail logic.
            return new TreeViewItem
            {
                Header = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 11,
                    Foreground = Brushes.Gray
                },
                IsEnabled = false
            };
        }

        // ── Node builders ────────────────────────────────────────────

        private TreeViewItem BuildCategoryNode(string name)
        {
            // Categories start collapsed; the style comes from the tree's resources.
            return new TreeViewItem
            {
                Header = new TextBlock
                {
                    Text = name,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26))
                },
                IsExpanded = false,
                Style = (Style)modulesTree.Resources["CategoryItemStyle"]
            };
        }

        private TreeViewItem BuildSubCategoryNode(string name)
        {
            return new TreeViewItem
            {
                Header = new TextBlock
                {
                    Text = name,
                    FontFamily = new FontFamily("Roboto, Segoe UI"),
                    FontSize = 12,
                    FontWeight = FontWeights.Normal,
                    Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26))
                },
                IsExpanded = false,
                Style = (Style)modulesTree.Resources["SubCategoryItemStyle"]
            };
        }

        /// <summary>
        /// Each module row shows its name and a plus badge that places the module at once. The Tag
        /// carries the module code and product for selection handling. The badge stroke changes
        /// with selection and mouse hover.
        /// </summary>
        private TreeViewItem BuildModuleNode(BusbarPluginProductsDockablePaneModulCodes mc, BusbarPluginProduct product)
        {
            TextBlock nameText = new TextBlock
            {
                Text = mc.ModulName ?? product.ProductName,
                FontFamily = new FontFamily("Roboto, Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24, 0, 4, 0)
            };

            SolidColorBrush badgeBrush = new SolidColorBrush(Color.FromRgb(50, 50, 51));
            System.Windows.Shapes.Path plusBadge = new System.Windows.Shapes.Path
            {
                Data = PlusCircleGeometry,
                Stroke = badgeBrush,
                StrokeThickness = 1,
                Stretch = System.Windows.Media.Stretch.None,
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            Border plusBtn = new Border
            {
                Width = 22,
                Height = 22,
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Place this module into your Revit project",
                Child = plusBadge
            };

            Grid rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(nameText, 0);
            Grid.SetColumn(plusBtn, 1);
            plusBtn.Margin = new Thickness(0, 0, 10, 0);
            rowGrid.Children.Add(nameText);
            rowGrid.Children.Add(plusBtn);

            // The tuple order must match the pattern ModulesTree_SelectedItemChanged checks for.
            TreeViewItem item = new TreeViewItem
            {
                Header = rowGrid,
                Tag = Tuple.Create(mc, product),
                Style = (Style)modulesTree.Resources["ModuleItemStyle"],
                ToolTip = BuildTooltip(mc, product)
            };

            item.Selected += (s, e) => plusBadge.Stroke = (SolidColorBrush)FindResource("ButtonPrimaryBrush");
            item.Unselected += (s, e) => plusBadge.Stroke = badgeBrush;

            SolidColorBrush badgeHoverBrush = new SolidColorBrush(Color.FromRgb(153, 26, 18));
            plusBtn.MouseEnter += (s, e) => plusBadge.Stroke = badgeHoverBrush;
            // When the mouse leaves, the stroke goes back to the selected or the default colour,
            // depending on the current selection.
            plusBtn.MouseLeave += (s, e) => plusBadge.Stroke = item.IsSelected ? (SolidColorBrush)FindResource("ButtonPrimaryBrush") : badgeBrush;
            // Selecting first fires SelectedItemChanged when the node was not yet selected, which
            // fills the detail and resets parameters, so the placement runs without a draft. If
            // the node was already selected, its current draft and edits are kept and checked by
            // CanPlaceFamilyDraft.
            plusBtn.MouseLeftButtonUp += (s, e) => { e.Handled = true; item.IsSelected = true; PlaceBtn_Click(s, e); };

            return item;
        }

        /// <summary>
        /// Symbol and description lines are added only when the product has them.
        /// </summary>
        private ToolTip BuildTooltip(BusbarPluginProductsDockablePaneModulCodes mc, BusbarPluginProduct product)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(4) };

            panel.Children.Add(new TextBlock
            {
                Text = mc.ModulName ?? product.ProductName,
                FontWeight = FontWeights.Normal,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26))
            });

            if (!string.IsNullOrEmpty(product.ProductSymbolName))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Symbol: " + product.ProductSymbolName,
                    FontSize = 11,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            }

            if (!string.IsNullOrEmpty(product.ProductDescription))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = product.ProductDescription,
                    FontSize = 10,
                    Foreground = Brushes.Gray,
                    MaxWidth = 240,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }

            return new ToolTip { Content = panel };
        }

        /// <summary>
        /// Fills the detail fields, using "—" for missing values, then loads pictures and resets
        /// parameters to the info tab. UpdateResponsiveLayout runs after detailRoot becomes
        /// visible, because it reads that visibility.
        /// </summary>
        private void ShowDetail(BusbarPluginProductsDockablePaneModulCodes mc, BusbarPluginProduct product)
        {
            detailModulName.Text = mc.ModulName ?? product.ProductName;
            detailNickname.Text = product.ProductNickname ?? string.Empty;
            detailNickname.Visibility = string.IsNullOrEmpty(product.ProductNickname) ? Visibility.Collapsed : Visibility.Visible;
            detailProductName.Text = product.ProductName;
            detailSymbol.Text = product.ProductSymbolName ?? "—";
            detailCode.Text = mc.ModulName ?? "—";
            detailNumber.Text = product.ProductNumber ?? "—";
            detailVersion.Text = product.Version ?? "—";
            detailDescription.Text = product.ProductDescription ?? string.Empty;
            detailDescription.Visibility = string.IsNullOrEmpty(product.ProductDescription) ? Visibility.Collapsed : Visibility.Visible;

            _catalogUrl = product.CatalogUrl;
            openCatalogBtn.Visibility = string.IsNullOrWhiteSpace(product.CatalogUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;

            LoadDetailPictures(product);
            OpenCustomize(product);

            insertModuleBtn.Visibility = Visibility.Collapsed;
            emptyState.Visibility = Visibility.Collapsed;
            detailRoot.Visibility = Visibility.Visible;
            UpdateResponsiveLayout();
            actionBar.Visibility = Visibility.Visible;
        }

        private void LoadDetailPictures(BusbarPluginProduct product)
        {
            _detailPicIndex = 0;
            // Active pictures of the product, main picture first, then by sort index.
            _detailPictures = (PluginDataStore.ProductPictures ?? new List<BusbarPluginProductPicture>())
                .Where(p => p.ProductId == product.Id && p.Status)
                .OrderByDescending(p => p.IsMain)
                .ThenBy(p => p.SortIndex)
                .ToList();
            // With no picture records, the product's own picture URL is used as the single
            // picture.
            if (_detailPictures.Count == 0 && !string.IsNullOrEmpty(product.ProductPictureUrl))
                _detailPictures = new List<BusbarPluginProductPicture>
                {
                    new BusbarPluginProductPicture { ProductId = product.Id, PictureUrl = product.ProductPictureUrl, SortIndex = 0, IsMain = true, Status = true }
                };
            // Navigation appears only when there is more than one picture.
            detailImageNavPanel.Visibility = _detailPictures.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            ShowDetailPicture(0);
        }

        /// <summary>
        /// Shows one picture, clamping the index into range. Base64 data is decoded at once; a URL
        /// is downloaded in the background and tagged with the request number. With 3 pictures and
        /// index 2, for example, the counter reads "3/3" and Next is disabled.
        /// </summary>
        private void ShowDetailPicture(int index)
        {
            // The new request number makes any download still running for an older picture drop
            // its result.
            int request = ++_detailImageRequest;
            detailImage.Source = null;
            detailImagePlaceholder.Text = "No image available";
            detailImgPrevBtn.IsEnabled = _detailPictures.Count > 0 && index > 0;
            detailImgNextBtn.IsEnabled = _detailPictures.Count > 0 && index < _detailPictures.Count - 1;
            if (_detailPictures.Count == 0) return;

            _detailPicIndex = Math.Max(0, Math.Min(index, _detailPictures.Count - 1));
            detailImgCounter.Text = string.Format("{0}/{1}", _detailPicIndex + 1, _detailPictures.Count);
            BusbarPluginProductPicture picture = _detailPictures[_detailPicIndex];

            if (!string.IsNullOrWhiteSpace(picture.Base64))
            {
                try
                {
                    detailImage.Source = DetailBitmapFromBase64(picture.Base64);
                    detailImagePlaceholder.Text = string.Empty;
                }
                catch { detailImagePlaceholder.Text = "Image could not be loaded"; }
            }
            else if (!string.IsNullOrWhiteSpace(picture.PictureUrl))
            {
                detailImagePlaceholder.Text = "Loading...";
                // The task is discarded; its own catch reports failures in the placeholder.
                _ = LoadDetailImageFromUrlAsync(picture.PictureUrl, request);
            }
        }

        private void DetailImgPrevBtn_Click(object sender, RoutedEventArgs e) => ShowDetailPicture(_detailPicIndex - 1);
        private void DetailImgNextBtn_Click(object sender, RoutedEventArgs e) => ShowDetailPicture(_detailPicIndex + 1);

        /// <summary>
        /// ConfigureAwait(false) lets the code after the download run off the UI thread. The bitmap
        /// is therefore frozen so it can cross threads, and the UI is touched only through
        /// Dispatcher.Invoke, where a stale request number stops it.
        /// </summary>
        private async Task LoadDetailImageFromUrlAsync(string url, int request)
        {
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                using (MemoryStream stream = new MemoryStream(await client.GetByteArrayAsync(url).ConfigureAwait(false)))
                {
                    BitmapImage bmp = new BitmapImage();
                    // OnLoad reads the whole stream during EndInit, so the image stays valid after
                    // the stream is disposed.
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = stream; bmp.EndInit(); bmp.Freeze();
                    Dispatcher.Invoke(() =>
                    {
                        if (request != _detailImageRequest) return;
                        detailImage.Source = bmp;
                        detailImagePlaceholder.Text = string.Empty;
                    });
                }
            }
            catch { Dispatcher.Invoke(() => { if (request == _detailImageRequest) detailImagePlaceholder.Text = "Image could not be loaded"; }); }
        }

        private void DetailImageArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (detailImageViewport == null) return;

            // The viewport height is the smaller of the width minus 20 and the height minus 125,
            // each at least 100. A 400×300 scroll viewer gives min(380, 175) = 175.
            double available = Math.Min(
                Math.Max(100.0, informationScrollViewer.ActualWidth - 20),
                Math.Max(100.0, informationScrollViewer.ActualHeight - 125));
            detailImageViewport.Height = available;
        }

        private static BitmapImage DetailBitmapFromBase64(string base64)
        {
            // Invalid data throws FormatException here; ShowDetailPicture catches it and shows the
            // error text.
            byte[] bytes = Convert.FromBase64String(base64);
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = stream; bmp.EndInit(); bmp.Freeze();
                return bmp;
            }
        }

        // ── Placement handlers ────────────────────────────────

        private void InsertModuleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both selections are needed. The handler gets empty parameter values, and routing
            // mode is entered before the event is raised.
            if (_selectedProduct == null || _selectedModulCode == null) return;

            Dictionary<int, string> emptyValues = new Dictionary<int, string>();
            BusbarInsertModuleHandler.Instance.SelectedProduct = _selectedProduct;
            BusbarInsertModuleHandler.Instance.SelectedModulCode = _selectedModulCode;
            BusbarInsertModuleHandler.Instance.ParameterValues = emptyValues;
            RoutingModeManager.EnterRoutingMode();
            BusbarInsertModuleHandler.Event?.Raise();
        }

        private void HideDetail()
        {
            // The bumped request number stops pending downloads from filling the emptied image.
            _detailImageRequest++;
            detailImage.Source = null;
            insertModuleBtn.Visibility = Visibility.Collapsed;
            emptyState.Visibility = Visibility.Collapsed;
            detailRoot.Visibility = Visibility.Collapsed;
            // Called after detailRoot collapses, so the layout drops the detail column or row.
            UpdateResponsiveLayout();
            actionBar.Visibility = Visibility.Collapsed;

            _selectedProduct = null;
            _selectedModulCode = null;
            _catalogUrl = null;
            openCatalogBtn.Visibility = Visibility.Collapsed;
            // Also clears the family parameters and switches back to the info tab.
            CloseCustomize();
        }

        private void OpenCustomize(BusbarPluginProduct product)
        {
            // Drops the previous module's parameters; the new ones load only when the Parameters
            // tab is opened.
            ResetFamilyParameters();
            ActivateInfoTab();
        }

        /// <summary>
        /// Callers pass at least one bound. The G format avoids trailing zeros: min 10 and max 250
        /// give "min: 10  ·  max: 250".
        /// </summary>
        private static string BuildRangeHint(double? min, double? max)
        {
            if (min.HasValue && max.HasValue)
                return string.Format("min: {0:G}  ·  max: {1:G}", min.Value, max.Value);
            if (min.HasValue)
                return string.Format("min: {0:G}", min.Value);
            return string.Format("max: {0:G}", max.Value);
        }

        /// <summary>
        /// Clears the panel, resets all parameter state, and makes the info tab active.
        /// </summary>
        private void CloseCustomize()
        {
            paramsPanel.Children.Clear();
            ResetFamilyParameters();
            ActivateInfoTab();
        }

        // ── Tab switching ─────────────────────────────────────

        private void ActivateInfoTab()
        {
            // The active tab gets the active brush on its button border and text; the other two
            // get a transparent border and the inactive text brush.
            tabInfoBtn.BorderBrush = TabActiveBrush;
            tabInfoText.Foreground = TabActiveBrush;
            tabParamsBtn.BorderBrush = Brushes.Transparent;
            tabParamsText.Foreground = TabInactiveBrush;
            tab3dBtn.BorderBrush = Brushes.Transparent;
            tab3dText.Foreground = TabInactiveBrush;

            informationScrollViewer.Visibility = Visibility.Visible;
            paramsScrollViewer.Visibility = Visibility.Collapsed;
            view3dPanel.Visibility = Visibility.Collapsed;
            // Navigating to a blank page unloads the viewer when leaving the 3D tab. It is skipped
            // until the core exists, and any error is ignored.
            try { if (_webView3dReady) modelViewer3d.CoreWebView2.Navigate("about:blank"); } catch { }
            modelViewer3d.Visibility = Visibility.Collapsed;
        }

        private void TabInfoBtn_Click(object sender, RoutedEventArgs e) => ActivateInfoTab();

        private void ActivateParamsTab()
        {
            tabParamsBtn.BorderBrush = TabActiveBrush;
            tabParamsText.Foreground = TabActiveBrush;
            tabInfoBtn.BorderBrush = Brushes.Transparent;
            tabInfoText.Foreground = TabInactiveBrush;
            tab3dBtn.BorderBrush = Brushes.Transparent;
            tab3dText.Foreground = TabInactiveBrush;

            informationScrollViewer.Visibility = Visibility.Collapsed;
            paramsScrollViewer.Visibility = Visibility.Visible;
            view3dPanel.Visibility = Visibility.Collapsed;
            try { if (_webView3dReady) modelViewer3d.CoreWebView2.Navigate("about:blank"); } catch { }
            modelViewer3d.Visibility = Visibility.Collapsed;
        }

        private void TabParamsBtn_Click(object sender, RoutedEventArgs e)
        {
            ActivateParamsTab();
            // Parameters load only on the first visit after a reset; later visits reuse the
            // existing draft and editors.
            if (_familyDraft == null) LoadFamilyParameters();
        }

        private void OpenCatalogBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_catalogUrl))
            {
                // The URL is handed to Process.Start to open; a failure is ignored so the pane
                // keeps working.
                try { System.Diagnostics.Process.Start(_catalogUrl); }
                catch { }
            }
        }

        /// <summary>
        /// Shows the 3D tab. On the first use it creates the WebView2 environment with the plugin's
        /// user data folder, then opens the hosted viewer page with the model URL and title as
        /// escaped query parameters. A product named "A&amp;B", for example, is passed as "A%26B".
        /// </summary>
        private async void Tab3dBtn_Click(object sender, RoutedEventArgs e)
        {
            tab3dBtn.BorderBrush = TabActiveBrush;
            tab3dText.Foreground = TabActiveBrush;
            tabInfoBtn.BorderBrush = Brushes.Transparent;
            tabInfoText.Foreground = TabInactiveBrush;
            tabParamsBtn.BorderBrush = Brushes.Transparent;
            tabParamsText.Foreground = TabInactiveBrush;

            informationScrollViewer.Visibility = Visibility.Collapsed;
            paramsScrollViewer.Visibility = Visibility.Collapsed;
            view3dPanel.Visibility = Visibility.Visible;

            // Without a model URL, a message is shown and no web view is created.
            string glbUrl = _selectedProduct?.GlbModelUrl ?? string.Empty;
            if (string.IsNullOrWhiteSpace(glbUrl))
            {
                noGlbText.Text = "No 3D model available for this product.";
                noGlbText.Visibility = Visibility.Visible;
                modelViewer3d.Visibility = Visibility.Collapsed;
                return;
            }

            noGlbText.Visibility = Visibility.Collapsed;
            modelViewer3d.Visibility = Visibility.Visible;

            try
            {
                if (!_webView3dReady)
                {
                    // A null browser folder selects the installed WebView2 runtime. The user data
                    // folder stays under the plugin data root or the temp folder.
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                        null,
                        WebView2UserDataFolder);
                    await modelViewer3d.EnsureCoreWebView2Async(env);
                    _webView3dReady = true;
                }

                // The viewer page is served over HTTPS, so an http:// model URL would be
                // blocked as mixed content; rewrite http:// → https:// here.
                string glbHttpsUrl = glbUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? "https://" + glbUrl.Substring("http://".Length)
                    : glbUrl;

                // The title falls back to "3D Model" when no product is selected.
                string productName = _selectedProduct?.ProductName ?? "3D Model";

                // Navigate to the hosted glb_viewer.html with the model and title as URL params.
                string navUrl = GlbViewerPageUrl
                                + "?model=" + Uri.EscapeDataString(glbHttpsUrl)
                                + "&title=" + Uri.EscapeDataString(productName);
                modelViewer3d.CoreWebView2.Navigate(navUrl);

                // Apply the theme via injected CSS after navigation.
                modelViewer3d.CoreWebView2.NavigationCompleted += OnViewer3dNavigationCompleted;
            }
            catch (Exception ex)
            {
                // Creation and navigation errors appear in the pane instead of propagating from
                // this async void handler.
                noGlbText.Text = "3D viewer error: " + ex.GetType().Name + " — " + ex.Message;
                noGlbText.Visibility = Visibility.Visible;
                modelViewer3d.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Unsubscribes first, so the script is injected once per navigation. The injected style
        /// hides elements whose id or class contains "explode" and recolours the page header.
        /// Script errors are ignored.
        /// </summary>
        private void OnViewer3dNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            modelViewer3d.CoreWebView2.NavigationCompleted -= OnViewer3dNavigationCompleted;
            try
            {
                // Apply the red theme and hide the explode controls if present.
                modelViewer3d.CoreWebView2.ExecuteScriptAsync(
                    "(function(){" +
                        "var s = document.createElement('style');" +
                        "s.textContent =" +
                            "'[id*=\"explode\" i],[class*=\"explode\" i]{ display:none !important; } ' +" +
                            "'header{ background:#FBE6E4 !important; border-bottom-color:#E5665C !important; } ' +" +
                            "'header h1{ color:#1A1A1A !important; } ' +" +
                            "'header .hint{ color:#5C6264 !important; }';" +
                        "document.head.appendChild(s);" +
                    "})();");
            }
            catch { }
        }

        /// <summary>
        /// Only module nodes carry the tuple Tag, so clicking a category or sub-category leaves the
        /// detail as it is. A cleared selection hides the detail.
        /// </summary>
        private void ModulesTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem selected = e.NewValue as TreeViewItem;
            if (selected != null && selected.Tag is Tuple<BusbarPluginProductsDockablePaneModulCodes, BusbarPluginProduct> pair)
            {
                _selectedModulCode = pair.Item1;
                _selectedProduct = pair.Item2;
                ShowDetail(_selectedModulCode, _selectedProduct);
                CollapseUnrelatedNodes(selected);   // one category/module expanded at a time
            }
            else if (e.NewValue == null)
            {
                HideDetail();
            }
        }

        // Collapse every category/module branch that is not on the path to
        // the newly selected node, so only one is expanded at any time.
        private void CollapseUnrelatedNodes(TreeViewItem keep)
        {
            // ItemsControlFromItemContainer returns the parent TreeViewItem, and at the root the
            // TreeView, which ends the loop. Selecting module M in sub-category S of category C
            // gives the path {M, S, C}: other categories collapse, and so do C's other
            // sub-categories.
            HashSet<TreeViewItem> keepPath = new HashSet<TreeViewItem>();
            for (TreeViewItem n = keep; n != null; n = ItemsControl.ItemsControlFromItemContainer(n) as TreeViewItem)
                keepPath.Add(n);

            foreach (object item in modulesTree.Items)
                if (item is TreeViewItem node)
                    CollapseIfNotOnPath(node, keepPath);
        }

        /// <summary>
        /// Nodes on the path keep their current expansion. Only the off-path node itself is set
        /// collapsed; its descendants keep their own IsExpanded values and are hidden along with
        /// it.
        /// </summary>
        private static void CollapseIfNotOnPath(TreeViewItem node, HashSet<TreeViewItem> keepPath)
        {
            if (keepPath.Contains(node))
            {
                // On the path to the newly selected node: keep this node
                // expanded and check each of its children in turn.
                foreach (object child in node.Items)
                    if (child is TreeViewItem childNode)
                        CollapseIfNotOnPath(childNode, keepPath);
            }
            else
            {
                // Not on the path to the selection – collapse the whole
                // subtree unconditionally.
                node.IsExpanded = false;
            }
        }

        private void PlaceBtn_Click(object sender, RoutedEventArgs e)
        {
            // With no selected product nothing happens; CanPlaceFamilyDraft shows its own warning
            // when it refuses.
            if (_selectedProduct == null) return;
            if (!CanPlaceFamilyDraft()) return;

            // Place directly and start a routing session; confirmed family
            // parameter edits travel with the request.
            BusbarProductPlaceHandler.Instance.SelectedProduct = _selectedProduct;
            // ParameterValues is empty. PendingCustomization is the confirmed draft, or null when
            // parameters were never loaded.
            BusbarProductPlaceHandler.Instance.SelectedModulCode = _selectedModulCode;
            BusbarProductPlaceHandler.Instance.ParameterValues = new Dictionary<int, string>();
            BusbarProductPlaceHandler.Instance.PendingCustomization = _familyDraft;

            // A logging failure is ignored so it cannot block placement.
            try { UsageLogService.LogClick("Place Module"); } catch { }

            // Routing mode is entered before the event is raised. The details close only if Revit
            // accepts the request; a missing event counts as denied and leaves them open.
            RoutingModeManager.EnterRoutingMode();
            ExternalEventRequest request = BusbarProductPlaceHandler.Event?.Raise() ?? ExternalEventRequest.Denied;
            if (request == ExternalEventRequest.Accepted)
            {
                CloseDetailsAfterPlacementRequest();
            }
        }

        // After the placement request has been accepted, deselect the current piece
        // and close its details.
        private void CloseDetailsAfterPlacementRequest()
        {
            // Deselecting fires SelectedItemChanged with no new item, which hides the detail. The
            // direct HideDetail call also covers the case where no tree item was selected.
            if (modulesTree.SelectedItem is TreeViewItem selected)
                selected.IsSelected = false;
            HideDetail();
        }

        private void CancelSelectionBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same as after placement: the node is deselected and the detail and its parameter
            // state are cleared.
            if (modulesTree.SelectedItem is TreeViewItem selected)
                selected.IsSelected = false;
            HideDetail();
        }

        public void ResetModularDrawingView()
        {
            // Shows the module list and clears any open detail.
            modulesView.Visibility = Visibility.Visible;
            HideDetail();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // When the host offers unlimited width, the pane measures as 600 wide, so star columns
            // and text wrapping still get a finite size.
            if (double.IsInfinity(availableSize.Width)) availableSize.Width = PreferredPaneWidth;
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Width used in MeasureOverride when the host gives no width limit.
        /// </summary>
        internal const double PreferredPaneWidth = 600;
        private void Pane_Loaded(object sender, RoutedEventArgs e) => UpdateResponsiveLayout();
        private void Pane_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateResponsiveLayout();

        private void UpdateResponsiveLayout()
        {
            // Named elements can be null before they are connected, and sizes are zero before the
            // first layout; both cases skip the work.
            if (responsiveLayout == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            bool hasDetail = detailRoot.Visibility == Visibility.Visible;
            // Two columns need a width of at least 820 and at least 1.5 times the height. A
            // 900×500 pane qualifies (900 ≥ 750); a 900×700 pane stacks (900 < 1050).
            bool twoColumns = ActualWidth >= 820 && ActualWidth >= ActualHeight * 1.5;
            double horizontalMargin = ActualWidth < 400 || twoColumns ? 12 : 24;
            responsiveLayout.Margin = new Thickness(horizontalMargin, 12, horizontalMargin, 12);
            detailLayout.Visibility = hasDetail ? Visibility.Visible : Visibility.Collapsed;
            responsiveLayout.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            // The detail takes column 1 (two columns) or row 1 at 1.5* (stacked) only while it is
            // visible; otherwise that track has zero size.
            responsiveLayout.ColumnDefinitions[1].Width = twoColumns && hasDetail ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            responsiveLayout.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            responsiveLayout.RowDefinitions[1].Height = !twoColumns && hasDetail ? new GridLength(1.5, GridUnitType.Star) : new GridLength(0);
            Grid.SetRow(detailLayout, twoColumns ? 0 : 1);
            Grid.SetColumn(detailLayout, twoColumns ? 1 : 0);
            detailLayout.Margin = twoColumns ? new Thickness(16,0,0,0) : new Thickness(0,12,0,0);
            detailRoot.Margin = new Thickness(0);
            detailRoot.Padding = new Thickness(ActualWidth < 400 ? 8 : 16);
            // Tab labels shrink to 10 below 360 wide.
            tabInfoText.FontSize = tabParamsText.FontSize = tab3dText.FontSize = ActualWidth < 360 ? 10 : 12;

            informationScrollViewer.MaxHeight = double.PositiveInfinity;
            paramsScrollViewer.MaxHeight = double.PositiveInfinity;

            // Detail actions stay reachable without obscuring content.
            Grid.SetRow(placeDrawingBtn, ActualWidth < 460 ? 1 : 0);
            // Below 460 wide, the place button moves to its own row and spans all four columns,
            // right-aligned.
            Grid.SetColumn(placeDrawingBtn, ActualWidth < 460 ? 0 : 3);
            Grid.SetColumnSpan(placeDrawingBtn, ActualWidth < 460 ? 4 : 1);
            placeDrawingBtn.HorizontalAlignment = HorizontalAlignment.Right;
            placeDrawingBtn.Margin = new Thickness(0, ActualWidth < 460 ? 8 : 0, 0, 0);
            // In two columns the 3D panel is the height minus 180, clamped between 120 and 248; a
            // height of 350 gives 170. Stacked, it stays at 248.
            view3dPanel.Height = twoColumns ? Math.Max(120, Math.Min(248, ActualHeight - 180)) : 248;
        }

        private void ModuleGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // One column per 145 units of width, clamped to 1–6; a width of 600 gives 4.
            if (sender is System.Windows.Controls.Primitives.UniformGrid grid && grid.ActualWidth > 0)
                grid.Columns = Math.Max(1, Math.Min(6, (int)(grid.ActualWidth / 145)));
        }

        private void ToggleModules_Click(object sender, RoutedEventArgs e)
        {
            // The module list toggles between shown and collapsed.
            bool expanded = modulesTree.Visibility == Visibility.Visible;
            modulesTree.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            // The chevron rotates -90 around (6,3) when the list is collapsed and returns to 0
            // when it is shown.
            modulesChevron.RenderTransform = new System.Windows.Media.RotateTransform(expanded ? -90 : 0, 6, 3);
        }

        public void ShowModularDrawing(CombinationEntry combo)
        {
            // Rebuilds the tree every time, unlike SynchronizeRibbonSelection, which skips an
            // unchanged combination.
            modulesView.Visibility = Visibility.Visible;
            LoadProducts(combo);
        }

        // Toggles a category/sub-category node when its header row is clicked.
        private void AccordionHeader_Click(object sender, MouseButtonEventArgs e)
        {
            // The header must sit inside a TreeViewItem template. Clicks from any other element
            // are ignored.
            if (!(sender is FrameworkElement header)) return;
            if (!(header.TemplatedParent is TreeViewItem item)) return;

            // Marked handled so the tree does not also select or toggle the item. Expanding
            // collapses unrelated branches; collapsing changes nothing else.
            e.Handled = true;
            bool expanding = !item.IsExpanded;
            item.IsExpanded = expanding;
            if (expanding) CollapseUnrelatedNodes(item);
        }

        private void EndRoutingBtn_Click(object sender, RoutedEventArgs e)
        {
            // Logging failures are ignored. The view is reset before the exit event is raised, and
            // a missing event simply raises nothing.
            try { UsageLogService.LogClick("End Routing"); } catch { }
            ResetModularDrawingView();
            RoutingModeManager.ExitEvent?.Raise();
        }

        // Lets the user pick the next connector manually without ending routing.
        private void ContinueFromBtn_Click(object sender, RoutedEventArgs e)
        {
            try { UsageLogService.LogClick("Continue From"); } catch { }
            // Routing stays active while the next connector is picked manually.
            BusbarSwitchBranchHandler.RequestManualSelection();
        }

        // Enables or locks the "Start Modules" category.
        public void SetStartModulesEnabled(bool enabled)
        {
            // Works only if the current tree has a category named "Start Modules", matched
            // case-insensitively. Rebuilding the tree creates new nodes, so the call must follow
            // LoadProducts. Without the category, the Continue from button is not touched either.
            if (!_categoryNodes.TryGetValue("Start Modules", out TreeViewItem startNode)) return;

            // A locked category is also collapsed and dimmed to 0.45 opacity, with grey header
            // text.
            startNode.IsEnabled = enabled;
            startNode.IsExpanded = enabled;
            startNode.Opacity = enabled ? 1.0 : 0.45;

            if (startNode.Header is TextBlock headerText)
                headerText.Foreground = enabled
                    ? new SolidColorBrush(Color.FromRgb(26, 26, 26))
                    : new SolidColorBrush(Color.FromRgb(187, 187, 187));

            // Hide the manual "Continue from" button while Start Modules are available.
            continueFromBtn.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
