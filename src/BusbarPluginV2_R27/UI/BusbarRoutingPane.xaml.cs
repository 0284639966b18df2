/*
 * Shows a dockable Revit pane for the active busbar combination. The pane lists routing modules in
 * a category tree, and selecting a module opens a detail panel with an information tab (picture
 * gallery), an editable family-parameter tab and a 3D viewer tab. Tree selection sets
 * _selectedProduct and _selectedModulCode and calls ShowDetail, while HideDetail clears them.
 * Parameter editing works as a loop: LoadFamilyParameters queues a read on
 * ModularParametersHandler, the queued work stores a draft and calls RenderFamilyParameters, and
 * ValidateFamilySapInputs checks the editors against SAP limits fetched in the background.
 * PlaceBtn_Click checks CanPlaceFamilyDraft, then hands the draft to BusbarProductPlaceHandler.
 * _parameterGeneration lets any queued or async work discard its result after
 * ResetFamilyParameters has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Services;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using System.Threading;

namespace BusbarPluginV2_R27.UI;

public partial class BusbarRoutingPane : UserControl
{
    /// <summary>
    /// Fixed identifier under which Revit registers and finds this dockable pane; it must stay the
    /// same for the pane to be found again.
    /// </summary>
    public static readonly Autodesk.Revit.UI.DockablePaneId PaneId =
        new Autodesk.Revit.UI.DockablePaneId(new Guid("6f3a8e2b-1c4d-4f7a-9b5e-2d8c3f1a7e9b"));

    /// <summary>
    /// Built once and frozen so every module node's badge can share the same geometry instance.
    /// </summary>
    private static readonly System.Windows.Media.Geometry PlusCircleGeometry = CreatePlusCircleGeometry();
    /// <summary>
    /// Active and inactive tab header brushes, shared by ActivateInfoTab, ActivateParamsTab and
    /// Tab3dBtn_Click.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush TabActiveBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE3, 0x06, 0x13));
    private static readonly System.Windows.Media.SolidColorBrush TabInactiveBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8A, 0x8D, 0x8F));

    /// <summary>
    /// Created eagerly, and the constructor is private, so every caller works with this one pane
    /// and its selection and parameter state.
    /// </summary>
    public static BusbarRoutingPane Instance { get; } = new BusbarRoutingPane();

    /// <summary>
    /// Family parameter draft for the selected module. It is null until a queued read succeeds and
    /// is reset to null by ResetFamilyParameters; RefreshParametersAfterPlacement compares it by
    /// reference.
    /// </summary>
    private ModularParameterDraft _familyDraft;
    /// <summary>
    /// Incremented by ResetFamilyParameters. Queued work and SAP callbacks capture it at start and
    /// drop their results when it has changed since.
    /// </summary>
    private int _parameterGeneration;
    /// <summary>
    /// True while a queued read is outstanding; blocks further loads and placement.
    /// </summary>
    private bool _parametersBusy;
    /// <summary>
    /// True once a load was started for the current selection. CanPlaceFamilyDraft uses it to tell
    /// a failed load apart from parameters never being opened.
    /// </summary>
    private bool _parametersRequested;

    /// <summary>
    /// Expanded state per group header key, kept across re-renders; a key with no entry is shown
    /// expanded.
    /// </summary>
    private readonly Dictionary<string, bool> _parameterGroups = new();
    /// <summary>
    /// Reads the current editor value of each row key as a string; checkboxes read as "Yes" or
    /// "No".
    /// </summary>
    private readonly Dictionary<string, Func<string>> _familyEditors = new();
    /// <summary>
    /// Writes a value into a row's editor; used to re-apply unconfirmed edits after a reload.
    /// </summary>
    private readonly Dictionary<string, Action<string>> _familySetters = new();
    /// <summary>
    /// Editor controls that ValidateFamilySapInputs colours as valid or invalid.
    /// </summary>
    private readonly Dictionary<string, Control> _familyInputs = new();
    /// <summary>
    /// Per-row SAP hint labels, created only for rows that are not yes/no when the module requires
    /// SAP limits.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _familySapLabels = new();
    /// <summary>
    /// Every row's OK button; all of them are enabled or disabled together by
    /// ValidateFamilySapInputs.
    /// </summary>
    private readonly List<Button> _familyConfirmButtons = new();
    /// <summary>
    /// Cancels the in-flight SAP limits request; replaced by each new request and cleared when it
    /// finishes.
    /// </summary>
    private CancellationTokenSource _familySapCancellation;
    private bool _familySapLoading;
    private string _familySapError;
    /// <summary>
    /// Status line at the top of the parameter panel; UpdateFamilySapDisplay does nothing while it
    /// is null.
    /// </summary>
    private TextBlock _familySapStatus;

    /// <summary>
    /// Current tree selection; both stay null while no detail panel is shown.
    /// </summary>
    private BusbarPluginProduct _selectedProduct;
    private BusbarPluginProductsDockablePaneModulCodes _selectedModulCode;

    // ── Detail image gallery ──
    private List<BusbarPluginProductPicture> _detailPictures = new List<BusbarPluginProductPicture>();
    /// <summary>
    /// Index of the picture on display within _detailPictures.
    /// </summary>
    private int _detailPicIndex;
    /// <summary>
    /// Incremented for each picture shown and on HideDetail, so a late download for an earlier
    /// picture or product is ignored.
    /// </summary>
    private int _detailImageRequest;

    // ── 3D tab state ──
    private bool _webView3dReady;
    /// <summary>
    /// Viewer page that Tab3dBtn_Click loads, with the model and title appended as query
    /// parameters.
    /// </summary>
    private const string GlbViewerPageUrl = "https://viewer.example/busbar/structures/families/glb_models/glb_viewer.html";


    // ── Catalog URL ──
    private string _catalogUrl;
    /// <summary>
    /// What LoadProducts last displayed; SynchronizeRibbonSelection compares against these to skip
    /// redundant rebuilds.
    /// </summary>
    private CombinationEntry _displayedCombination;
    private string _displayedGroupName;
    private bool _hasLoadedProducts;

    /// <summary>
    /// Width MeasureOverride substitutes when Revit measures the pane with unlimited width.
    /// </summary>
    internal const double PreferredPaneWidth = 600.0;

    private BusbarRoutingPane()
    {
        InitializeComponent();
        // Hands the detail image viewport, the image and its zoom-in, zoom-out and fit buttons to
        // InlineImageZoom.
        new BusbarPluginV2_R27.Helpers.InlineImageZoom(detailImageViewport, detailImage, detailZoomInBtn, detailZoomOutBtn, detailFitBtn);
        // Registers the handler that ignores wheel-driven bring-into-view requests in the
        // parameter list.
        paramsScrollViewer.RequestBringIntoView += Parameters_RequestBringIntoView;
    }

    private void Parameters_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Mouse-wheel scrolling normally arrives through the inner TextBox/ComboBox first and is
        // passed to this outer ScrollViewer.  WPF requests a bring-into-view for that wheel event,
        // which instantly restores the focused control's original position.  Suppress only that
        // wheel-driven request; Tab/click focus behavior remains unchanged.
        if (InputManager.Current.MostRecentInputDevice is MouseDevice)
            e.Handled = true;
    }

    /// <summary>
    /// Acts only when the placed draft is the one this pane holds and has values; a draft from an
    /// earlier selection is ignored.
    /// </summary>
    internal void RefreshParametersAfterPlacement(ModularParameterDraft placedDraft)
    {
        if (placedDraft == null || placedDraft.Values.Count == 0 || !ReferenceEquals(_familyDraft, placedDraft)) return;
        // After placement the pane starts over, so the next load begins from scratch and shows the
        // loading placeholder.
        ResetFamilyParameters();
        if (paramsScrollViewer.Visibility == System.Windows.Visibility.Visible)
            LoadFamilyParameters();
    }

    /// <summary>
    /// Routes wheel input from anywhere in the pane to the nearest of the three scroll hosts above
    /// the element under the pointer. Each step scrolls by 0.4 × Delta, so one notch of +120 moves
    /// the view up 48 pixels.
    /// </summary>
    private void Pane_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var current = e.OriginalSource as DependencyObject;
        while (current != null)
        {
            // The image viewport and an open ComboBox drop-down keep the wheel for themselves
            // (zooming and list scrolling).
            if (current == detailImageViewport) return;
            if (current is ComboBox combo && combo.IsDropDownOpen) return;
            if (current == paramsScrollViewer || current == informationScrollViewer || current == moduleListScroll)
            {
                var scroller = (ScrollViewer)current;
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset - e.Delta * 0.4);
                e.Handled = true;
                return;
            }
            // Visuals are walked through the visual tree and content elements such as text runs
            // through their logical parent; any other element ends the walk.
            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : (current as FrameworkContentElement)?.Parent;
        }
    }

    // ── Family parameters ─────────────────────────────────────────────────────

    private async void LoadFamilySapLimits()
    {
        // SAP limits are fetched only when a draft exists and ModularSapLimits.Required says this
        // module uses them.
        if (_familyDraft == null || !ModularSapLimits.Required(_selectedModulCode)) return;

        // Captured so a reset during the await can be detected afterwards.
        int generation = _parameterGeneration;
        var cancel = new CancellationTokenSource();
        // Cancels any earlier request before this one becomes current, so only one result can be
        // applied.
        _familySapCancellation?.Cancel();
        _familySapCancellation = cancel;
        _familySapLoading = true;
        _familySapError = null;
        // Shows the loading text right away; editors stay usable while the request runs.
        UpdateFamilySapDisplay();
        try
        {
            var sapProduct = await ModularSapLimits.LoadAsync(
                ModularSapLimits.Request(_selectedModulCode, CombinationSession.LastSelected), cancel.Token);
            // Drops the result if the parameters were reset or this request was cancelled while it
            // ran.
            if (generation != _parameterGeneration || cancel.IsCancellationRequested) return;
            // Maps the fetched SAP product onto the draft's rows; UpdateFamilySapDisplay in the
            // finally block then shows and checks the new limits.
            _familyDraft.SapLimits = ModularSapLimits.Map(sapProduct, _familyDraft.Rows);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors from a stale generation are discarded so they do not appear under a different
            // selection.
            if (generation == _parameterGeneration)
                _familySapError = ex.Message;
        }
        finally
        {
            // A newer request may already own the field, so it is cleared only if it still points
            // at this source.
            if (ReferenceEquals(_familySapCancellation, cancel))
                _familySapCancellation = null;
            cancel.Dispose();
            // For stale generations ResetFamilyParameters has already cleared the loading state,
            // so the UI is left alone.
            if (generation == _parameterGeneration)
            {
                _familySapLoading = false;
                UpdateFamilySapDisplay();
            }
        }
    }

    private void UpdateFamilySapDisplay()
    {
        if (_familySapStatus == null || _familyDraft == null) return;

        // The status line shows one of three things: a loading notice, an error notice, or an
        // empty string, which collapses the line.
        _familySapStatus.Text = _familySapLoading
            ? "SAP limits are loading in the background. You can edit parameters now."
            : string.IsNullOrEmpty(_familySapError) ? "" : "SAP: " + _familySapError + " Family rules remain available.";
        _familySapStatus.Visibility = string.IsNullOrEmpty(_familySapStatus.Text)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        foreach (var pair in _familySapLabels)
        {
            // A row's label text comes from its limit if one matches the key. Without a limit it
            // shows a loading message while loading, or else a note that the family rules apply.
            var limit = _familyDraft.SapLimits.FirstOrDefault(l => l.Key == pair.Key);
            pair.Value.Text = limit != null
                ? "SAP: " + limit.Display
                : _familySapLoading ? "SAP: loading limits…" : "SAP: no matching range; family rules apply.";
            pair.Value.FontWeight = limit != null ? FontWeights.Bold : FontWeights.Normal;
        }
        // Limits may have just arrived or changed, so every input is checked again.
        ValidateFamilySapInputs();
    }

    /// <summary>
    /// Colours each editor and sets all OK buttons from the combined result. A field fails only
    /// when every condition holds: a limit exists for its key, the limit's gate is open, the editor
    /// is enabled, and Accepts rejects the current value. The gate is open when there is no
    /// GateKey, or when the gate reads "Yes" from its editor, falling back to the draft row. For
    /// example, a limit gated on an unchecked checkbox reads "No" and never flags its field. With
    /// no draft, no limit is found and everything passes.
    /// </summary>
    private bool ValidateFamilySapInputs()
    {
        bool valid = true;
        foreach (var pair in _familyInputs)
        {
            var limit = _familyDraft?.SapLimits.FirstOrDefault(l => l.Key == pair.Key);
            bool invalid = limit != null
                && (limit.GateKey == null
                    || (_familyEditors.TryGetValue(limit.GateKey, out var gate)
                        ? gate()
                        : _familyDraft.Rows.FirstOrDefault(r => r.Key == limit.GateKey)?.Value) == "Yes")
                && pair.Value.IsEnabled
                && _familyEditors.TryGetValue(pair.Key, out var read)
                && !limit.Accepts(read());

            if (invalid)
            {
                pair.Value.Foreground = System.Windows.Media.Brushes.Red;
                pair.Value.BorderBrush = System.Windows.Media.Brushes.Red;
            }
            else
            {
                pair.Value.ClearValue(Control.ForegroundProperty);
                pair.Value.ClearValue(Control.BorderBrushProperty);
            }
            // One failing field makes the whole form invalid, and that disables every OK button.
            valid &= !invalid;
        }

        foreach (var button in _familyConfirmButtons)
            button.IsEnabled = valid;
        return valid;
    }

    /// <summary>
    /// Incrementing the generation first makes any queued read or SAP callback still running
    /// discard its result.
    /// </summary>
    private void ResetFamilyParameters()
    {
        _parameterGeneration++;
        _familySapCancellation?.Cancel();
        _familySapCancellation = null;
        _familySapLoading = false;
        _familySapError = null;
        _familySapStatus = null;
        _familyInputs.Clear();
        _familySapLabels.Clear();
        _familyConfirmButtons.Clear();
        // Clearing the stored group states means the next render shows every group expanded again.
        _parameterGroups.Clear();
        _familyDraft = null;
        _parametersBusy = false;
        _parametersRequested = false;
        paramsPanel.IsEnabled = true;
        _familyEditors.Clear();
        _familySetters.Clear();
        paramsPanel.Children.Clear();
    }

    /// <summary>
    /// Reads the family's parameters through the queued handler. With no proposal it re-reads the
    /// previous draft's allowed values; with one, only non-read-only allowed keys from the proposal
    /// are sent. An OK click passes such a proposal.
    /// </summary>
    private void LoadFamilyParameters(Dictionary<string, string> proposed = null)
    {
        // A second call while a read is outstanding, or with nothing selected, is ignored without
        // a message.
        if (_parametersBusy || _selectedProduct == null) return;

        var handler = ModularParametersHandler.Instance;
        // The handler holds one Work item at a time; a non-null Work means another request has not
        // run yet.
        if (ModularParametersHandler.Event == null || handler.Work != null)
        {
            VELVERENDialog.ShowWarning("Another parameter request is pending. Please try again.", "Parameters");
            return;
        }

        // Selection and draft are captured now because the queued work may run after the user has
        // selected something else.
        int generation = _parameterGeneration;
        var product = _selectedProduct;
        var module = _selectedModulCode;
        var previous = _familyDraft;

        // Unconfirmed edits are re-applied after the reload unless the reload proposes them itself.
        var pending = previous?.Rows
            .Where(r => _familyEditors.ContainsKey(r.Key)
                && _familyEditors[r.Key]() != r.Value
                && (proposed == null || !proposed.ContainsKey(r.Key) || proposed[r.Key] != _familyEditors[r.Key]()))
            .ToDictionary(r => r.Key, r => _familyEditors[r.Key]())
            ?? new Dictionary<string, string>();

        // A reload targets the document of the previous draft, even if another document has become
        // active since; a first load uses the active one.
        Autodesk.Revit.DB.Document expectedDocument = previous?.Document ?? RevitContext.ActiveDoc;
        var allowedKeys = new HashSet<string>(InsertModuleCustomizationForm.AllowedRows(previous)
            .Where(r => !r.IsReadOnly)
            .Select(r => r.Key));
        var values = proposed == null
            ? InsertModuleCustomizationForm.AllowedValues(previous)
            : proposed.Where(p => allowedKeys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);

        // Both flags are set and editors disabled before the event is raised, so nothing can
        // change while the read is outstanding.
        _parametersBusy = true;
        _parametersRequested = true;
        paramsPanel.IsEnabled = false;
        // Only a first load replaces the panel with a placeholder; a reload keeps the old editors
        // visible but disabled.
        if (previous == null)
        {
            paramsPanel.Children.Clear();
            paramsPanel.Children.Add(new TextBlock { Text = "Loading family parameters…", Margin = new Thickness(0, 8, 0, 8) });
        }

        // Stored on the handler and run when the raised external event is processed.
        handler.Work = app =>
        {
            try
            {
                // Checked both before and after Read because a reset can happen while the read is
                // in progress.
                if (generation != _parameterGeneration) return;
                var draft = ModularParametersHandler.Read(app, expectedDocument, product, module, previous, values, true);
                if (generation != _parameterGeneration) return;

                _familyDraft = draft;
                RenderFamilyParameters();
                // Pending edits are written back after rendering because rendering rebuilds every
                // editor from the draft's values. The setters fire the change handlers, which
                // reveal the action buttons and revalidate.
                foreach (var edit in pending)
                {
                    if (_familySetters.TryGetValue(edit.Key, out var setter))
                        setter(edit.Value);
                }
                // SAP limits are fetched after the first successful load only, not again after
                // each confirm.
                if (previous == null)
                    LoadFamilySapLimits();
            }
            catch (Exception ex)
            {
                if (generation != _parameterGeneration) return;
                // A failed first load shows its message in the panel; a failed reload shows a
                // dialog and keeps the earlier editors.
                if (previous == null)
                {
                    paramsPanel.Children.Clear();
                    paramsPanel.Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap });
                }
                else
                {
                    VELVERENDialog.ShowWarning(ex.Message, "Parameters");
                }
            }
            finally
            {
                // For a stale generation, ResetFamilyParameters has already cleared the busy state
                // and enabled the panel.
                if (generation == _parameterGeneration)
                {
                    _parametersBusy = false;
                    paramsPanel.IsEnabled = true;
                }
            }
        };

        // If Revit does not accept the request, Work is cleared so a later request is not refused
        // as pending.
        if (ModularParametersHandler.Event.Raise() != Autodesk.Revit.UI.ExternalEventRequest.Accepted)
        {
            handler.Work = null;
            _parametersBusy = false;
            paramsPanel.IsEnabled = true;
            VELVERENDialog.ShowWarning("Revit is busy. Try opening Parameters again after finishing the current command.", "Parameters");
        }
    }

    /// <summary>
    /// Rebuilds the whole parameter panel from _familyDraft: a status line, a hint, then one
    /// expander per group holding one row per parameter. The scroll offset is saved and restored,
    /// so confirming an edit does not jump the list back to the top.
    /// </summary>
    private void RenderFamilyParameters()
    {
        double offset = paramsScrollViewer.VerticalOffset;
        paramsPanel.Children.Clear();
        _familyEditors.Clear();
        _familySetters.Clear();
        _familyInputs.Clear();
        _familySapLabels.Clear();
        _familyConfirmButtons.Clear();

        _familySapStatus = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.Blue,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = System.Windows.Visibility.Collapsed
        };
        paramsPanel.Children.Add(_familySapStatus);
        paramsPanel.Children.Add(new TextBlock
        {
            Text = "Confirm edits with OK before placing. Lengths are in mm; angles are in degrees.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var rows = InsertModuleCustomizationForm.AllowedRows(_familyDraft);
        if (rows.Count == 0)
        {
            paramsPanel.Children.Add(new TextBlock
            {
                Text = "No parameters are enabled for customization for this module.",
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Group keys look like "Type · <group>" or "Instance · <group>"; each key is both the
        // expander header and the key in _parameterGroups.
        foreach (var group in rows.GroupBy(r => (r.IsType ? "Type" : "Instance") + " · " + r.Group))
        {
            var groupPanel = new StackPanel();
            // A group with no stored state opens expanded; one the user collapsed stays collapsed.
            bool expanded = !_parameterGroups.TryGetValue(group.Key, out bool stored) || stored;
            var expander = new Expander
            {
                Header = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEB, 0xEB, 0xEB)),
                    Padding = new Thickness(8, 6, 8, 6),
                    Child = new TextBlock { Text = group.Key, FontSize = 11, TextWrapping = TextWrapping.Wrap }
                },
                IsExpanded = expanded,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Content = groupPanel,
                Margin = new Thickness(0, 0, 0, 8)
            };
            expander.Expanded += (s, e) => _parameterGroups[group.Key] = true;
            expander.Collapsed += (s, e) => _parameterGroups[group.Key] = false;
            paramsPanel.Children.Add(expander);

            foreach (var row in group)
            {
                // Three columns with star widths 2:3 for label and editor, plus a fixed 68-pixel
                // column for the OK and × buttons.
                var layout = new Grid { Margin = new Thickness(8, 5, 8, 5) };
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
                layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // The tooltip adds description, range and read-only lines only when they apply.
                string tip = row.Name + "\n" + group.Key;
                if (!string.IsNullOrWhiteSpace(row.Description))
                    tip += "\n\n" + row.Description;
                if (row.Min.HasValue || row.Max.HasValue)
                    tip += "\n" + BuildRangeHint(row.Min, row.Max);
                if (row.IsReadOnly)
                    tip += "\nRead-only";
                layout.ToolTip = new TextBlock { Text = tip, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
                // Lets read-only rows, whose editor is disabled, still show their tooltip.
                ToolTipService.SetShowOnDisabled(layout, true);

                var label = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                label.Children.Add(new TextBlock
                {
                    Text = row.Name + (string.IsNullOrEmpty(row.Unit) ? "" : " (" + row.Unit + ")"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                    Foreground = System.Windows.Media.Brushes.Gray
                });
                if (row.Min.HasValue || row.Max.HasValue)
                {
                    label.Children.Add(new TextBlock
                    {
                        Text = BuildRangeHint(row.Min, row.Max),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 10,
                        Foreground = System.Windows.Media.Brushes.Gray
                    });
                }

                // Disabling the container disables the editor for read-only rows, and
                // ValidateFamilySapInputs skips disabled editors.
                var container = new StackPanel
                {
                    IsEnabled = !row.IsReadOnly,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Hidden rather than Collapsed, so the actions column keeps its space when the
                // buttons appear.
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Height = 30,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = System.Windows.Visibility.Hidden
                };
                var confirmBtn = new Button
                {
                    Content = "OK",
                    ToolTip = "Confirm pending edits together",
                    Width = 30,
                    Foreground = System.Windows.Media.Brushes.ForestGreen,
                    Margin = new Thickness(4, 0, 0, 0)
                };
                var discardBtn = new Button
                {
                    Content = "×",
                    ToolTip = "Discard edit",
                    Width = 30,
                    Margin = new Thickness(4, 0, 0, 0)
                };
                actions.Children.Add(confirmBtn);
                actions.Children.Add(discardBtn);
                _familyConfirmButtons.Add(confirmBtn);

                Grid.SetColumn(container, 1);
                Grid.SetColumn(actions, 2);
                layout.Children.Add(label);
                layout.Children.Add(container);
                layout.Children.Add(actions);
                // Below 360 pixels the label takes the whole first row and the editor and buttons
                // move to a second row. A 300-pixel row is stacked this way, while a 400-pixel row
                // keeps the three columns.
                layout.SizeChanged += (s, e) =>
                {
                    bool narrow = layout.ActualWidth < 360;
                    layout.ColumnDefinitions[0].Width = narrow ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
                    Grid.SetColumnSpan(label, narrow ? 3 : 1);
                    Grid.SetRow(container, narrow ? 1 : 0);
                    Grid.SetRow(actions, narrow ? 1 : 0);
                    label.Margin = narrow ? new Thickness(0, 0, 0, 4) : new Thickness(0, 0, 8, 0);
                };

                Func<string> read;
                Action reset;
                // The editor type follows the row: a ComboBox for rows with choices (stores Key,
                // shows Value), a CheckBox for yes/no rows, and a TextBox otherwise.
                if (row.Choices != null)
                {
                    var input = new ComboBox
                    {
                        ItemsSource = row.Choices,
                        DisplayMemberPath = "Value",
                        SelectedValuePath = "Key",
                        SelectedValue = row.Value,
                        Height = 34
                    };
                    // An empty selection falls back to the draft value and so counts as unchanged.
                    read = () => input.SelectedValue as string ?? row.Value;
                    reset = () => input.SelectedValue = row.Value;
                    _familySetters[row.Key] = value => input.SelectedValue = value;
                    // The OK and × buttons show only while the editor differs from the draft's
                    // value; changing it back hides them again.
                    input.SelectionChanged += (s, e) => actions.Visibility = read() == row.Value
                        ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                    container.Children.Add(input);
                }
                else if (row.IsYesNo)
                {
                    var input = new CheckBox
                    {
                        IsChecked = row.Value == "Yes",
                        Height = 34,
                        VerticalContentAlignment = VerticalAlignment.Center
                    };
                    read = () => input.IsChecked == true ? "Yes" : "No";
                    reset = () => input.IsChecked = row.Value == "Yes";
                    _familySetters[row.Key] = value => input.IsChecked = value == "Yes";
                    input.Checked += (s, e) => actions.Visibility = read() == row.Value
                        ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                    input.Unchecked += (s, e) => actions.Visibility = read() == row.Value
                        ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                    container.Children.Add(input);
                }
                else
                {
                    var input = new TextBox
                    {
                        Text = row.Value,
                        Style = (Style)FindResource("PaneParameterInput"),
                        Height = 34
                    };
                    read = () => input.Text;
                    reset = () => input.Text = row.Value;
                    _familySetters[row.Key] = value => input.Text = value;
                    input.TextChanged += (s, e) => actions.Visibility = read() == row.Value
                        ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                    container.Children.Add(input);
                }

                _familyEditors[row.Key] = read;
                // The editor is always the container's first child because the SAP label is added
                // after it.
                var editor = (Control)container.Children[0];
                _familyInputs[row.Key] = editor;
                if (editor is TextBox textBox)
                    textBox.TextChanged += (s, e) => ValidateFamilySapInputs();
                if (editor is ComboBox comboBox)
                    comboBox.SelectionChanged += (s, e) => ValidateFamilySapInputs();
                if (editor is CheckBox checkBox)
                {
                    checkBox.Checked += (s, e) => ValidateFamilySapInputs();
                    checkBox.Unchecked += (s, e) => ValidateFamilySapInputs();
                }

                // Yes/no rows get no SAP label; they can only act as gates for other limits.
                if (!row.IsYesNo && ModularSapLimits.Required(_selectedModulCode))
                {
                    var sapLabel = new TextBlock
                    {
                        Foreground = System.Windows.Media.Brushes.Blue,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    container.Children.Add(sapLabel);
                    _familySapLabels[row.Key] = sapLabel;
                }

                // Discard restores only this row's editor to its draft value.
                discardBtn.Click += (s, e) => reset();
                // OK confirms every changed editable row at once: it starts from the draft's
                // allowed values, overrides each changed key, and reloads the family with that
                // proposal.
                confirmBtn.Click += (s, e) =>
                {
                    if (!ValidateFamilySapInputs()) return;
                    var proposedValues = InsertModuleCustomizationForm.AllowedValues(_familyDraft);
                    foreach (var edited in InsertModuleCustomizationForm.AllowedRows(_familyDraft)
                                 .Where(r => !r.IsReadOnly && _familyEditors.ContainsKey(r.Key) && _familyEditors[r.Key]() != r.Value))
                    {
                        proposedValues[edited.Key] = _familyEditors[edited.Key]();
                    }
                    LoadFamilyParameters(proposedValues);
                };

                groupPanel.Children.Add(new Border
                {
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0xEF, 0xEF)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = layout
                });
            }
        }

        // The new content is laid out first so the saved offset has a scroll extent to land in.
        paramsScrollViewer.UpdateLayout();
        paramsScrollViewer.ScrollToVerticalOffset(offset);
        // Applies the current SAP state to the newly created labels and buttons.
        UpdateFamilySapDisplay();
    }

    /// <summary>
    /// Runs the placement checks in order and warns on the first that fails. If Parameters was
    /// never opened for this selection, placement proceeds with no customization.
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
        // A finished request that left no draft means the load failed.
        if (_parametersRequested && _familyDraft == null)
        {
            VELVERENDialog.ShowWarning("Open Parameters again to load the family successfully before placing.", "Parameters");
            return false;
        }
        // Any editor whose value differs from the draft is an unconfirmed edit that placement
        // would ignore.
        if (_familyDraft != null && _familyDraft.Rows.Any(r => _familyEditors.TryGetValue(r.Key, out var read) && read() != r.Value))
        {
            VELVERENDialog.ShowWarning("Confirm or discard the pending parameter edits before placing.", "Parameters");
            return false;
        }
        return true;
    }

    /// <summary>
    /// WebView2 profile folder under the plugin data root, or under the temp folder when no root is
    /// set.
    /// </summary>
    private static string WebView2UserDataFolder =>
        System.IO.Path.Combine(
            !string.IsNullOrEmpty(StorageService.PluginDataRoot) ? StorageService.PluginDataRoot : System.IO.Path.GetTempPath(),
            ".webview2");

    private static System.Windows.Media.Geometry CreatePlusCircleGeometry()
    {
        var geometry = System.Windows.Media.Geometry.Parse("M4.66667 7H9.33333M7 4.66667V9.33333M12.8333 7C12.8333 10.2217 10.2217 12.8333 7 12.8333C3.77834 12.8333 1.16667 10.2217 1.16667 7C1.16667 3.77834 3.77834 1.16667 7 1.16667C10.2217 1.16667 12.8333 3.77834 12.8333 7Z");
        // Frozen geometry is immutable and can be shared by every badge path.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Brings the module tree in line with the current group and combination. It is skipped while
    /// the pane is hidden or while routing or a route session is active.
    /// </summary>
    internal void SynchronizeRibbonSelection()
    {
        if (!IsVisible || RoutingModeManager.IsRoutingActive || RouteSession.IsActive) return;
        string groupName = ActiveProductGroupContext.ActiveGroupName;
        CombinationEntry selected = CombinationSession.LastSelected;
        // When a group is active and the last combination belongs to a different group, the
        // combination is treated as absent.
        if (ActiveProductGroupContext.HasActiveGroup && !string.Equals(groupName, selected?.ProductGroupName, StringComparison.OrdinalIgnoreCase))
            selected = null;
        // Rebuilds only when the combination object or the group name differs from what is already
        // displayed.
        if (_hasLoadedProducts
            && ReferenceEquals(_displayedCombination, selected)
            && string.Equals(_displayedGroupName, groupName, StringComparison.OrdinalIgnoreCase))
            return;
        LoadProducts(selected);
        SetStartModulesEnabled(true);
        // With an active group but no combination, the pane shows the group name and a prompt
        // instead of modules.
        if (selected == null && ActiveProductGroupContext.HasActiveGroup)
        {
            productDetailValue.Text = groupName;
            modulesTree.Items.Add(NoDataNode($"Select or create a busbar combination for {groupName}."));
        }
    }

    /// <summary>
    /// Records what is being displayed, then rebuilds the tree. Modules are grouped by pane
    /// category, then by sub-category ordered by sub-category SortIndex; sub-categories without a
    /// sort index go last.
    /// </summary>
    public void LoadProducts(CombinationEntry combination)
    {
        _displayedCombination = combination;
        _displayedGroupName = ActiveProductGroupContext.ActiveGroupName;
        _hasLoadedProducts = true;
        projectNameValue.Text = ActiveProjectContext.ActiveProjectName ?? string.Empty;
        // Detail strip: Product Group + Amper + code + RAL (no "Product Group", "Amper" labels).
        productDetailValue.Text = combination == null ? string.Empty :
            $"{combination.ProductGroupName}-{combination.Material} {combination.Amper}A-{combination.BusbarCode}" +
            (string.IsNullOrEmpty(combination.RalDescription) ? "" : " | " + combination.RalDescription);

        modulesTree.Items.Clear();
        _categoryNodes.Clear();
        // Hiding the detail panel also resets the family parameters of any previous selection.
        HideDetail();

        if (combination == null) return;

        var activeGroup = BusbarPluginV2_R27.Data.PluginDataStore.MainProductGroups
            .FirstOrDefault(g => g.ProductGroupName == combination.ProductGroupName);

        if (activeGroup == null)
        {
            modulesTree.Items.Add(NoDataNode($"Product group '{combination.ProductGroupName}' not found."));
            return;
        }

        // Filter on visible==1 && status==1
        var allModulCodes = BusbarPluginV2_R27.Data.PluginDataStore.DockablePaneModulCodes
            .Where(m => m.Visible == 1 && m.Status == 1)
            .OrderBy(m => m.DockablePaneCategoryId)
            .ThenBy(m => m.SortIndex)
            .ToList();

        // modulCodes belong to product records that belong to productGroup
        var groupProductIds = BusbarPluginV2_R27.Data.PluginDataStore.Products
            .Where(p => p.ProductsGroupId == activeGroup.Id)
            .Select(p => p.Id)
            .ToHashSet();

        // paneCategorizationId must exist in paneCategorizations
        var paneCategorizationIds = BusbarPluginV2_R27.Data.PluginDataStore.DockablePaneCategories
            .Where(c => c.UseInsidePane)
            .Select(c => c.Id)
            .ToHashSet();

        // Keep only modulCodes whose product belongs to the active group
        // and whose paneCategorizationId exists in paneCategorizations
        var filtered = allModulCodes.Where(m =>
            m.ProductId.HasValue &&
            groupProductIds.Contains(m.ProductId.Value) &&
            m.DockablePaneCategoryId.HasValue &&
            paneCategorizationIds.Contains(m.DockablePaneCategoryId.Value)
        ).ToList();

        if (filtered.Count == 0)
        {
            modulesTree.Items.Add(NoDataNode("No routing products found for this product group."));
            return;
        }

        // Sub-category name lookup for display headers
        var subCategoryNames = BusbarPluginV2_R27.Data.PluginDataStore.DockablePaneModulesSubCategories
            .ToDictionary(s => s.Id, s => s.Name);

        // SubCategory sort map: modulesSubCategories.sortIndex drives display order within each category
        var subCatSortMap = BusbarPluginV2_R27.Data.PluginDataStore.DockablePaneModulesSubCategories
            .ToDictionary(s => s.Id, s => s.SortIndex ?? int.MaxValue);

        // Categories appear in ascending Id order; an Id with no matching category record is
        // labelled "Other".
        foreach (var catGroup in filtered.GroupBy(m => m.DockablePaneCategoryId)
                                         .OrderBy(g => g.Key))
        {
            // Category name from dockablePaneCategorizations
            string categoryName = catGroup.Key.HasValue
                ? (BusbarPluginV2_R27.Data.PluginDataStore.DockablePaneCategories
                    .FirstOrDefault(c => c.Id == catGroup.Key.Value)?.CategoryName ?? "Other")
                : "Other";

            var categoryNode = BuildCategoryNode(categoryName);
            // Keyed by name without regard to case, so a later category with the same name
            // replaces the earlier one in the map; SetStartModulesEnabled looks nodes up here.
            _categoryNodes[categoryName] = categoryNode;

            foreach (var subCatGroup in catGroup.GroupBy(m => m.SubCategoryNameId)
                                               .OrderBy(g => g.Key.HasValue && subCatSortMap.TryGetValue(g.Key.Value, out int sds) ? sds : int.MaxValue))
            {
                // Modules whose sub-category Id is missing or unknown are placed directly under
                // the category.
                if (subCatGroup.Key.HasValue && subCategoryNames.TryGetValue(subCatGroup.Key.Value, out string subCatName))
                {
                    var subCatNode = BuildSubCategoryNode(subCatName);
                    foreach (var mc in subCatGroup)
                    {
                        var prod = BusbarPluginV2_R27.Data.PluginDataStore.Products.FirstOrDefault(p => p.Id == mc.ProductId);
                        if (prod == null) continue;
                        subCatNode.Items.Add(BuildModuleNode(mc, prod));
                    }
                    categoryNode.Items.Add(subCatNode);
                }
                else
                {
                    // No sub-category – put modules directly under category
                    foreach (var mc in subCatGroup)
                    {
                        var prod = BusbarPluginV2_R27.Data.PluginDataStore.Products.FirstOrDefault(p => p.Id == mc.ProductId);
                        if (prod == null) continue;
                        categoryNode.Items.Add(BuildModuleNode(mc, prod));
                    }
                }
            }

            modulesTree.Items.Add(categoryNode);
        }
    }

    /// <summary>
    /// Disabled so the message node cannot be selected or treated as a module.
    /// </summary>
    private TreeViewItem NoDataNode(string text) => new()
    {
        Header = new TextBlock
        {
            Text = text,
            FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
            FontSize = 11,
            Foreground = System.Windows.Media.Brushes.Gray
        },
        IsEnabled = false
    };

    /// <summary>
    /// Category nodes by display name for the current tree; rebuilt by LoadProducts.
    /// </summary>
    private readonly Dictionary<string, TreeViewItem> _categoryNodes = new Dictionary<string, TreeViewItem>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Category and sub-category nodes start collapsed and take their styles from the tree's
    /// resources.
    /// </summary>
    private TreeViewItem BuildCategoryNode(string name)
    {
        var headerBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A));

        var node = new TreeViewItem
        {
            Header = new TextBlock
            {
                Text = name,
                FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = headerBrush
            },
            IsExpanded = false,
            Style = (Style)modulesTree.Resources["CategoryItemStyle"]
        };
        return node;
    }

    private TreeViewItem BuildSubCategoryNode(string name)
    {
        var headerBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A));

        var node = new TreeViewItem
        {
            Header = new TextBlock
            {
                Text = name,
                FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = headerBrush
            },
            IsExpanded = false,
            Style = (Style)modulesTree.Resources["SubCategoryItemStyle"]
        };
        return node;
    }

    /// <summary>
    /// Builds a module row: its name, plus a badge that places the module on click. The Tag holds
    /// (module code, product), which ModulesTree_SelectedItemChanged reads back.
    /// </summary>
    private TreeViewItem BuildModuleNode(BusbarPluginProductsDockablePaneModulCodes mc, BusbarPluginProduct product)
    {
        // Tooltip: symbol + description (if present).
        var nameText = new TextBlock
        {
            Text = mc.ModulName ?? product.ProductName,
            FontFamily = new System.Windows.Media.FontFamily("Roboto, Segoe UI"),
            FontSize = 12,
            FontWeight = FontWeights.Normal,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 4, 0)
        };

        var badgeBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x32, 0x32, 0x33));

        var badge = new System.Windows.Shapes.Path
        {
            Data = PlusCircleGeometry,
            Stroke = badgeBrush,
            StrokeThickness = 1,
            Stretch = System.Windows.Media.Stretch.None,
            Width = 14,
            Height = 14,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var badgeBorder = new Border
        {
            Width = 22,
            Height = 22,
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = "Place this module into your Revit project",
            Child = badge
        };

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(nameText, 0);
        Grid.SetColumn(badgeBorder, 1);
        badgeBorder.Margin = new Thickness(0, 0, 10, 0);
        headerGrid.Children.Add(nameText);
        headerGrid.Children.Add(badgeBorder);

        var item = new TreeViewItem
        {
            Header = headerGrid,
            Tag = Tuple.Create(mc, product),
            Style = (Style)modulesTree.Resources["ModuleItemStyle"],
            ToolTip = BuildTooltip(mc, product)
        };

        // The badge stroke follows selection, switches to a hover brush while the pointer is over
        // it, and on leave returns to the selected or normal brush.
        item.Selected += (s, e) => badge.Stroke = (System.Windows.Media.Brush)FindResource("ButtonPrimaryBrush");
        item.Unselected += (s, e) => badge.Stroke = badgeBrush;

        var badgeHoverBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x99, 0x1A, 0x12));
        badgeBorder.MouseEnter += (s, e) => badge.Stroke = badgeHoverBrush;
        badgeBorder.MouseLeave += (s, e) => badge.Stroke = item.IsSelected
            ? (System.Windows.Media.Brush)FindResource("ButtonPrimaryBrush")
            : badgeBrush;
        // Handled stops the click from reaching the tree. If the item was not yet selected,
        // selecting it runs ShowDetail, which resets the parameters, so placement then proceeds
        // without a customization.
        badgeBorder.MouseLeftButtonUp += (s, e) =>
        {
            e.Handled = true;
            item.IsSelected = true;
            PlaceBtn_Click(s, e);
        };
        return item;
    }

    /// <summary>
    /// The tooltip shows name, symbol and description; symbol and description lines are added only
    /// when present.
    /// </summary>
    private ToolTip BuildTooltip(BusbarPluginProductsDockablePaneModulCodes mc, BusbarPluginProduct product)
    {
        var panel = new StackPanel { Margin = new Thickness(4) };
        panel.Children.Add(new TextBlock
        {
            Text = mc.ModulName ?? product.ProductName,
            FontWeight = FontWeights.Normal,
            FontSize = 12,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A))
        });

        if (!string.IsNullOrEmpty(product.ProductSymbolName))
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"Symbol: {product.ProductSymbolName}",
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
                Foreground = System.Windows.Media.Brushes.Gray,
                MaxWidth = 240,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        return new ToolTip { Content = panel };
    }

    // ── Selection detail panel ────────────────────────────────────────────────

    private void ShowDetail(BusbarPluginProductsDockablePaneModulCodes mc, BusbarPluginProduct product)
    {
        // Fills the detail panel for the chosen module; placeholder dashes mark missing text
        // fields.
        detailModulName.Text = mc.ModulName ?? product.ProductName;

        // Nickname
        detailNickname.Text = product.ProductNickname ?? string.Empty;
        detailNickname.Visibility = string.IsNullOrEmpty(product.ProductNickname)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // Product name (İngilizce Ürün Adı)
        detailProductName.Text = product.ProductName;

        // Sembolleme Almancası
        detailSymbol.Text      = product.ProductSymbolName  ?? "—";

        // Sistem ID — ModulName (not ProductCode)
        detailCode.Text        = mc.ModulName               ?? "—";

        // Revit Ürün Numarası
        detailNumber.Text      = product.ProductNumber      ?? "—";

        // Version
        detailVersion.Text     = product.Version            ?? "—";

        // Description
        detailDescription.Text = product.ProductDescription ?? string.Empty;
        detailDescription.Visibility = string.IsNullOrEmpty(product.ProductDescription)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // Catalog button visibility
        _catalogUrl = product.CatalogUrl;
        openCatalogBtn.Visibility = string.IsNullOrWhiteSpace(product.CatalogUrl)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // Gallery
        LoadDetailPictures(product);

        // Each new selection starts with no parameter draft, on the information tab.
        OpenCustomize(product);

        // detailRoot must be visible before UpdateResponsiveLayout runs, because the layout reads
        // that visibility to decide whether to show the detail column.
        insertModuleBtn.Visibility  = System.Windows.Visibility.Collapsed;
        emptyState.Visibility       = System.Windows.Visibility.Collapsed;
        detailRoot.Visibility       = System.Windows.Visibility.Visible;
        UpdateResponsiveLayout();
        actionBar.Visibility        = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Collects the product's active pictures, main picture first and then by SortIndex; when there
    /// are none, the product's single picture URL is used.
    /// </summary>
    private void LoadDetailPictures(BusbarPluginProduct product)
    {
        _detailPicIndex = 0;
        _detailPictures = (BusbarPluginV2_R27.Data.PluginDataStore.ProductPictures ?? new List<BusbarPluginProductPicture>())
            .Where(p => p.ProductId == product.Id && p.Status)
            .OrderByDescending(p => p.IsMain)
            .ThenBy(p => p.SortIndex)
            .ToList();

        // Fallback: use product.ProductPictureUrl if no picture rows found
        if (_detailPictures.Count == 0 &&
            !string.IsNullOrEmpty(product.ProductPictureUrl))
        {
            _detailPictures = new List<BusbarPluginProductPicture>
            {
                new BusbarPluginProductPicture
                {
                    ProductId   = product.Id,
                    PictureUrl  = product.ProductPictureUrl,
                    SortIndex   = 0,
                    IsMain      = true,
                    Status      = true
                }
            };
        }

        // Previous and next navigation is shown only when there is more than one picture.
        detailImageNavPanel.Visibility = _detailPictures.Count > 1
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        ShowDetailPicture(0);
    }

    /// <summary>
    /// Shows a picture, preferring embedded Base64 data over a URL. Each call takes a new request
    /// number, so a download still running for an earlier picture is ignored.
    /// </summary>
    private void ShowDetailPicture(int index)
    {
        int request = ++_detailImageRequest;
        detailImage.Source = null;
        detailImagePlaceholder.Text = "No image available";
        // The button state uses the requested index. With 3 pictures and index 2, previous is
        // enabled, next is disabled and the counter reads "3/3".
        detailImgPrevBtn.IsEnabled = _detailPictures.Count > 0 && index > 0;
        detailImgNextBtn.IsEnabled = _detailPictures.Count > 0 && index < _detailPictures.Count - 1;

        if (_detailPictures.Count == 0)
            return;

        _detailPicIndex = Math.Max(0, Math.Min(index, _detailPictures.Count - 1));
        detailImgCounter.Text = $"{_detailPicIndex + 1}/{_detailPictures.Count}";

        var pic = _detailPictures[_detailPicIndex];

        if (!string.IsNullOrWhiteSpace(pic.Base64))
        {
            try
            {
                detailImage.Source = DetailBitmapFromBase64(pic.Base64);
                detailImagePlaceholder.Text = string.Empty;
                return;
            }
            catch
            {
                // Decoding errors, such as bad Base64, end here without trying the URL.
                detailImagePlaceholder.Text = "Image could not be loaded";
                return;
            }
        }

        if (!string.IsNullOrWhiteSpace(pic.PictureUrl))
        {
            detailImagePlaceholder.Text = "Loading...";
            // Started without awaiting; the request number decides later whether the result is
            // still wanted.
            _ = LoadDetailImageFromUrlAsync(pic.PictureUrl, request);
        }
    }

    private void DetailImgPrevBtn_Click(object sender, RoutedEventArgs e)
        => ShowDetailPicture(_detailPicIndex - 1);

    private void DetailImgNextBtn_Click(object sender, RoutedEventArgs e)
        => ShowDetailPicture(_detailPicIndex + 1);

    /// <summary>
    /// Downloads with a 10-second timeout and decodes away from the UI thread. The bitmap is frozen
    /// so it can be handed to the dispatcher, which applies it only if no newer picture was
    /// requested.
    /// </summary>
    private async Task LoadDetailImageFromUrlAsync(string url, int request)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            byte[] bytes = await client.GetByteArrayAsync(url).ConfigureAwait(false);
            using var ms = new MemoryStream(bytes);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the stream during EndInit, so the stream can be disposed when the
            // method ends.
            bmp.CacheOption  = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();

            Dispatcher.Invoke(() =>
            {
                if (request != _detailImageRequest) return;
                detailImage.Source = bmp;
                detailImagePlaceholder.Text = string.Empty;
            });
        }
        catch
        {
            Dispatcher.Invoke(() =>
            {
                if (request != _detailImageRequest) return;
                detailImagePlaceholder.Text = "Image could not be loaded";
            });
        }
    }

    /// <summary>
    /// Sizes the image viewport from the smaller of the usable width and height, each at least 100
    /// pixels. A 400×300 viewer gives min(380, 175) = 175.
    /// </summary>
    private void DetailImageArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (detailImageViewport == null) return;

        double available = Math.Min(
            Math.Max(100, informationScrollViewer.ActualWidth - 20),
            Math.Max(100, informationScrollViewer.ActualHeight - 125));
        detailImageViewport.Height = available;
    }

    private static BitmapImage DetailBitmapFromBase64(string base64)
    {
        // FromBase64String throws on malformed input; ShowDetailPicture catches it.
        var bytes = Convert.FromBase64String(base64);

        using var ms = new MemoryStream(bytes);

        var bmp = new BitmapImage();

        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();

        bmp.Freeze();

        return bmp;
    }

    /// <summary>
    /// Passes the selection to the insert handler with empty parameter values, enters routing mode,
    /// and raises its event when one exists.
    /// </summary>
    private void InsertModuleBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProduct == null || _selectedModulCode == null) return;

        var paramValues = new Dictionary<int, string>();

        BusbarInsertModuleHandler.Instance.SelectedProduct = _selectedProduct;
        BusbarInsertModuleHandler.Instance.SelectedModulCode = _selectedModulCode;
        BusbarInsertModuleHandler.Instance.ParameterValues = paramValues;

        RoutingModeManager.EnterRoutingMode();

        BusbarInsertModuleHandler.Event?.Raise();
    }

    private void HideDetail()
    {
        // Invalidates any picture download still running before the detail is hidden.
        _detailImageRequest++;
        detailImage.Source          = null;
        insertModuleBtn.Visibility  = System.Windows.Visibility.Collapsed;
        emptyState.Visibility       = System.Windows.Visibility.Collapsed;
        detailRoot.Visibility       = System.Windows.Visibility.Collapsed;
        UpdateResponsiveLayout();
        actionBar.Visibility        = System.Windows.Visibility.Collapsed;
        _selectedProduct            = null;
        _selectedModulCode          = null;
        _catalogUrl                 = null;
        openCatalogBtn.Visibility   = System.Windows.Visibility.Collapsed;
        // Clears the parameter state so the next selection starts fresh.
        CloseCustomize();
    }

    // ── Inline Info ↔ Params tabs ────────────────────────────────────────────

    private void OpenCustomize(BusbarPluginProduct product)
    {
        // Clears any previous module's parameter draft and pending requests.
        ResetFamilyParameters();
        ActivateInfoTab();
        // Parameters load only when the user asks; selecting a module remains cheap and responsive.
    }

    /// <summary>
    /// Callers pass at least one bound; with neither, max.Value would throw. For min 10 and max 200
    /// the result is "min: 10  ·  max: 200".
    /// </summary>
    private static string BuildRangeHint(double? min, double? max)
    {
        if (min.HasValue && max.HasValue) return $"min: {min.Value:G}  ·  max: {max.Value:G}";
        if (min.HasValue) return $"min: {min.Value:G}";
        return $"max: {max.Value:G}";
    }

    private void CloseCustomize()
    {
        paramsPanel.Children.Clear();
        ResetFamilyParameters();
        ActivateInfoTab();
    }

    /// <summary>
    /// Leaving the 3D tab navigates the viewer to a blank page so the model stops; any error from
    /// the viewer is ignored.
    /// </summary>
    private void ActivateInfoTab()
    {
        tabInfoBtn.BorderBrush    = TabActiveBrush;
        tabInfoText.Foreground    = TabActiveBrush;
        tabParamsBtn.BorderBrush  = System.Windows.Media.Brushes.Transparent;
        tabParamsText.Foreground  = TabInactiveBrush;
        tab3dBtn.BorderBrush      = System.Windows.Media.Brushes.Transparent;
        tab3dText.Foreground      = TabInactiveBrush;
        informationScrollViewer.Visibility  = System.Windows.Visibility.Visible;
        paramsScrollViewer.Visibility       = System.Windows.Visibility.Collapsed;
        view3dPanel.Visibility              = System.Windows.Visibility.Collapsed;
        try { if (_webView3dReady) modelViewer3d.CoreWebView2.Navigate("about:blank"); } catch { }
        modelViewer3d.Visibility            = System.Windows.Visibility.Collapsed;
    }

    private void TabInfoBtn_Click(object sender, RoutedEventArgs e) => ActivateInfoTab();

    private void ActivateParamsTab()
    {
        tabParamsBtn.BorderBrush  = TabActiveBrush;
        tabParamsText.Foreground  = TabActiveBrush;
        tabInfoBtn.BorderBrush    = System.Windows.Media.Brushes.Transparent;
        tabInfoText.Foreground    = TabInactiveBrush;
        tab3dBtn.BorderBrush      = System.Windows.Media.Brushes.Transparent;
        tab3dText.Foreground      = TabInactiveBrush;
        informationScrollViewer.Visibility  = System.Windows.Visibility.Collapsed;
        paramsScrollViewer.Visibility       = System.Windows.Visibility.Visible;
        view3dPanel.Visibility              = System.Windows.Visibility.Collapsed;
        try { if (_webView3dReady) modelViewer3d.CoreWebView2.Navigate("about:blank"); } catch { }
        modelViewer3d.Visibility            = System.Windows.Visibility.Collapsed;
    }

    private void TabParamsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Parameters load only on the first visit to the tab for this selection; later visits keep
        // the existing draft.
        ActivateParamsTab();
        if (_familyDraft == null) LoadFamilyParameters();
    }

    private void OpenCatalogBtn_Click(object sender, RoutedEventArgs e)
    {
        // Opens the catalog through the shell; failures are ignored.
        if (!string.IsNullOrWhiteSpace(_catalogUrl))
            try { System.Diagnostics.Process.Start(new ProcessStartInfo(_catalogUrl) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Shows the 3D tab and loads the product's model into the viewer page. The WebView2
    /// environment is created once, with the plugin's profile folder, and reused afterwards.
    /// </summary>
    private async void Tab3dBtn_Click(object sender, RoutedEventArgs e)
    {
        tab3dBtn.BorderBrush      = TabActiveBrush;
        tab3dText.Foreground      = TabActiveBrush;
        tabInfoBtn.BorderBrush    = System.Windows.Media.Brushes.Transparent;
        tabInfoText.Foreground    = TabInactiveBrush;
        tabParamsBtn.BorderBrush  = System.Windows.Media.Brushes.Transparent;
        tabParamsText.Foreground  = TabInactiveBrush;
        informationScrollViewer.Visibility  = System.Windows.Visibility.Collapsed;
        paramsScrollViewer.Visibility       = System.Windows.Visibility.Collapsed;
        view3dPanel.Visibility              = System.Windows.Visibility.Visible;

        string glbUrl = _selectedProduct?.GlbModelUrl ?? string.Empty;
        if (string.IsNullOrWhiteSpace(glbUrl))
        {
            noGlbText.Text      = "No 3D model available for this product.";
            noGlbText.Visibility = System.Windows.Visibility.Visible;
            modelViewer3d.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        noGlbText.Visibility    = System.Windows.Visibility.Collapsed;
        modelViewer3d.Visibility = System.Windows.Visibility.Visible;

        try
        {
            if (!_webView3dReady)
            {
                // Reached only on the first successful visit; _webView3dReady then skips this on
                // later visits.
                var env = await CoreWebView2Environment.CreateAsync(null, WebView2UserDataFolder, null);
                await modelViewer3d.EnsureCoreWebView2Async(env);
                _webView3dReady = true;
            }

            // Upgrade HTTP model URLs to HTTPS for the viewer.
            string viewerModelUrl = glbUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? "https://" + glbUrl.Substring("http://".Length)
                : glbUrl;

            string productTitle  = _selectedProduct?.ProductName ?? "3D Model";
            // Inject model + title parameters.
            string viewerUrl = GlbViewerPageUrl
                + "?model=" + Uri.EscapeDataString(viewerModelUrl)
                + "&title=" + Uri.EscapeDataString(productTitle);
            modelViewer3d.CoreWebView2.Navigate(viewerUrl);
            // Subscribed for each navigation; the handler removes itself, so the style patch runs
            // once per page load.
            modelViewer3d.CoreWebView2.NavigationCompleted += OnViewer3dNavigationCompleted;
        }
        catch (Exception ex)
        {
            noGlbText.Text       = "3D viewer error: " + ex.GetType().Name + " — " + ex.Message;
            noGlbText.Visibility = System.Windows.Visibility.Visible;
            modelViewer3d.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Adds a style sheet that hides elements whose id or class contains "explode" and restyles the
    /// header. The script's result is not awaited.
    /// </summary>
    private void OnViewer3dNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        modelViewer3d.CoreWebView2.NavigationCompleted -= OnViewer3dNavigationCompleted;
        try
        {
            modelViewer3d.CoreWebView2.ExecuteScriptAsync(@"(function(){
                        var s = document.createElement('style');
                        s.textContent =
                            '[id*=""explode"" i],[class*=""explode"" i]{ display:none !important; } ' +
                            'header{ background:#FBE6E4 !important; border-bottom-color:#E5665C !important; } ' +
                            'header h1{ color:#1A1A1A !important; } ' +
                            'header .hint{ color:#5C6264 !important; }';
                        document.head.appendChild(s);
                    })();");
        }
        catch { /* viewer page structure may vary — style patch is best-effort */ }
    }

    private void ModulesTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only module nodes carry the tuple Tag; selecting a category or sub-category node leaves
        // the detail unchanged.
        if (e.NewValue is TreeViewItem item && item.Tag is Tuple<BusbarPluginProductsDockablePaneModulCodes, BusbarPluginProduct> pair)
        {
            _selectedModulCode = pair.Item1;
            _selectedProduct   = pair.Item2;
            ShowDetail(_selectedModulCode, _selectedProduct);
            CollapseUnrelatedNodes(item);
        }
        else if (e.NewValue == null)
        {
            HideDetail();
        }
    }

    /// <summary>
    /// Keeps the chosen node and its ancestors expanded and collapses every other branch of the
    /// tree.
    /// </summary>
    private void CollapseUnrelatedNodes(TreeViewItem keep)
    {
        // Build a set of ancestors of the kept node so they stay expanded.
        var keepPath = new HashSet<TreeViewItem>();
        DependencyObject current = keep;
        while (current is TreeViewItem tvi)
        {
            keepPath.Add(tvi);
            // Climbs the tree through each container's parent ItemsControl until it reaches the
            // TreeView itself.
            current = ItemsControl.ItemsControlFromItemContainer(tvi) as TreeViewItem;
        }

        foreach (object top in modulesTree.Items)
        {
            if (top is TreeViewItem topItem)
                CollapseIfNotOnPath(topItem, keepPath);
        }
    }

    private static void CollapseIfNotOnPath(TreeViewItem node, HashSet<TreeViewItem> keepPath)
    {
        if (!keepPath.Contains(node))
        {
            node.IsExpanded = false;
            return; // no need to recurse – all descendants will be collapsed implicitly
        }

        foreach (object child in node.Items)
        {
            if (child is TreeViewItem childItem)
                CollapseIfNotOnPath(childItem, keepPath);
        }
    }

    /// <summary>
    /// Hands the selection and the current draft (null if parameters were never loaded) to the
    /// place handler, then enters routing mode and raises its event. Usage logging errors are
    /// ignored.
    /// </summary>
    private void PlaceBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProduct == null) return;
        if (!CanPlaceFamilyDraft()) return;

        BusbarPluginV2_R27.Commands.BusbarProductPlaceHandler.Instance.SelectedProduct = _selectedProduct;
        BusbarPluginV2_R27.Commands.BusbarProductPlaceHandler.Instance.SelectedModulCode = _selectedModulCode;
        BusbarPluginV2_R27.Commands.BusbarProductPlaceHandler.Instance.ParameterValues = new Dictionary<int, string>();
        BusbarPluginV2_R27.Commands.BusbarProductPlaceHandler.Instance.PendingCustomization = _familyDraft;
        try { BusbarPluginV2_R27.Services.UsageLogService.LogClick("Place Module"); } catch { }
        BusbarPluginV2_R27.Core.RoutingModeManager.EnterRoutingMode();

        // The detail closes only when Revit accepts the request; otherwise the selection and draft
        // stay for another try.
        if (BusbarPluginV2_R27.Commands.BusbarProductPlaceHandler.Event?.Raise() == Autodesk.Revit.UI.ExternalEventRequest.Accepted)
        {
            CloseDetailsAfterPlacementRequest();
        }
    }

    private void CloseDetailsAfterPlacementRequest()
    {
        if (modulesTree.SelectedItem is TreeViewItem item)
            item.IsSelected = false;
        HideDetail();
    }

    private void CancelSelectionBtn_Click(object sender, RoutedEventArgs e)
    {
        if (modulesTree.SelectedItem is TreeViewItem item) item.IsSelected = false;
        HideDetail();
    }

    // ── Panel toggle ──────────────────────────────────────────────────────────

    public void ResetModularDrawingView()
    {
        // Shows the module list and closes any open detail.
        modulesView.Visibility          = System.Windows.Visibility.Visible;
        HideDetail();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Revit can measure dockable panes with unlimited width; a fixed preferred width gives the
        // layout a finite size.
        if (double.IsInfinity(availableSize.Width))
            availableSize.Width = PreferredPaneWidth;
        return base.MeasureOverride(availableSize);
    }

    private void Pane_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateResponsiveLayout();
    }

    private void Pane_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout();
    }

    /// <summary>
    /// Arranges the list and the detail panel side by side or stacked, depending on pane size. Side
    /// by side needs a width of at least 820 and at least 1.5 × the height: 900×500 qualifies,
    /// while 900×700 stacks. When stacked, the detail row gets 1.5 times the list's height.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        if (responsiveLayout == null || ActualWidth <= 0 || ActualHeight <= 0) return;
        // The detail column or row is reserved only while a module is selected.
        bool placementMode = detailRoot.Visibility == System.Windows.Visibility.Visible;
        bool sideBySide = ActualWidth >= 820 && ActualWidth >= ActualHeight * 1.5;
        // The gutter is 12 pixels for panes under 400 wide or side-by-side layouts, and 24 pixels
        // otherwise.
        double gutter = ActualWidth < 400 || sideBySide ? 12 : 24;
        responsiveLayout.Margin = new Thickness(gutter, 12, gutter, 12);

        // Without a selected product the details column is collapsed and the module list
        // takes all available space (side-by-side or stacked alike).
        detailLayout.Visibility = placementMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        responsiveLayout.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        responsiveLayout.ColumnDefinitions[1].Width = sideBySide && placementMode ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        responsiveLayout.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
        responsiveLayout.RowDefinitions[1].Height = !sideBySide && placementMode ? new GridLength(1.5, GridUnitType.Star) : new GridLength(0);
        Grid.SetRow(detailLayout, sideBySide ? 0 : 1);
        Grid.SetColumn(detailLayout, sideBySide ? 1 : 0);
        detailLayout.Margin = sideBySide ? new Thickness(16, 0, 0, 0) : new Thickness(0, 12, 0, 0);

        detailRoot.Margin = new Thickness(0);
        detailRoot.Padding = new Thickness(ActualWidth < 400 ? 8 : 16);
        tabInfoText.FontSize = tabParamsText.FontSize = tab3dText.FontSize = ActualWidth < 360 ? 10 : 12;
        informationScrollViewer.MaxHeight = double.PositiveInfinity;
        paramsScrollViewer.MaxHeight = double.PositiveInfinity;

        // Narrow panes move the place button onto its own row below the other actions.
        Grid.SetRow(placeDrawingBtn, ActualWidth < 460 ? 1 : 0);
        // Below 460 pixels the place button spans all four action columns on the second row.
        Grid.SetColumn(placeDrawingBtn, ActualWidth < 460 ? 0 : 3);
        Grid.SetColumnSpan(placeDrawingBtn, ActualWidth < 460 ? 4 : 1);
        placeDrawingBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        placeDrawingBtn.Margin = new Thickness(0, ActualWidth < 460 ? 8 : 0, 0, 0);

        // The 3D viewer follows pane height in side-by-side mode.
        view3dPanel.Height = sideBySide
            ? Math.Max(120, Math.Min(248, ActualHeight - 180))
            : 248;
    }

    /// <summary>
    /// One column per 145 pixels, between 1 and 6; a 600-pixel grid gives 4 columns.
    /// </summary>
    private void ModuleGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.Primitives.UniformGrid grid && grid.ActualWidth > 0)
            grid.Columns = Math.Max(1, Math.Min(6, (int)(grid.ActualWidth / 145.0)));
    }

    private void ToggleModules_Click(object sender, RoutedEventArgs e)
    {
        bool open = modulesTree.Visibility != System.Windows.Visibility.Visible;
        modulesTree.Visibility = open ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The chevron rotates by −90 degrees about its centre point (6,3) while the list is
        // closed.
        modulesChevron.RenderTransform = new System.Windows.Media.RotateTransform(open ? 0 : -90, 6, 3);
    }

    public void ShowModularDrawing(CombinationEntry combo)
    {
        modulesView.Visibility          = System.Windows.Visibility.Visible;
        // Makes the module list visible and rebuilds it for the given combination.
        LoadProducts(combo);
    }

    // MouseLeftButtonUp on accordion header — manual expand/collapse toggle
    private void AccordionHeader_Click(object sender, MouseButtonEventArgs e)
    {
        // The header Border lives in the TreeViewItem template, so its TemplatedParent is the item.
        if (!(sender is FrameworkElement fe) || !(fe.TemplatedParent is TreeViewItem item)) return;

        // Swallow the event so it doesn't bubble to the TreeView and re-select items.
        e.Handled = true;

        // Expanding a header also collapses every other branch, so only one path stays open.
        bool expand = !item.IsExpanded;
        item.IsExpanded = expand;

        if (expand)
            CollapseUnrelatedNodes(item);
    }

    private void EndRoutingBtn_Click(object sender, RoutedEventArgs e)
    {
        try { UsageLogService.LogClick("End Routing"); } catch { }
        // The pane resets before the exit event is raised.
        ResetModularDrawingView();
        RoutingModeManager.ExitEvent?.Raise();
    }

    private void ContinueFromBtn_Click(object sender, RoutedEventArgs e)
    {
        try { UsageLogService.LogClick("Continue From"); } catch { }
        BusbarSwitchBranchHandler.RequestManualSelection();
    }

    // state ⇔ UI mapping.
    // ON  → enabled, expanded, natural colors, [FROM] hidden
    // OFF → disabled, collapsed, dimmed, [FROM] visible
    public void SetStartModulesEnabled(bool enabled)
    {
        // Looks up the "Start Modules" category case-insensitively. If no such category is shown,
        // nothing changes, including the Continue From button.
        if (!_categoryNodes.TryGetValue("Start Modules", out var historyNode)) return;

        historyNode.IsEnabled  = enabled;
        historyNode.IsExpanded = enabled;
        historyNode.Opacity    = enabled ? 1.0 : 0.45;

        if (historyNode.Header is TextBlock tb)
        {
            tb.Foreground = enabled
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xBB, 0xBB, 0xBB));
        }

        continueFromBtn.Visibility = enabled
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }
}
