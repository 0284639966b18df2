/*
 * Drives a window that turns a route of ordinary Revit elements into product elements chosen from
 * the plugin's data store. A pick runs through the shared ConvertToVelverenRouteEventHandler
 * inside Revit's API context. There it expands the picked elements by scope, builds one mapping
 * row per distinct type and finds the free route ends, then hands the results back to the window's
 * dispatcher to rebuild the grids. Row mappings, a target group and a cascade of specification
 * combos (material, amper, busbar code, conductors, protection degree) decide whether Convert is
 * enabled. Convert copies the UI state, raises the same external event and runs ConvertRoute
 * inside one transaction group, sending progress and the final summary back through the
 * dispatcher. A second, private external event selects and zooms to the elements behind a clicked
 * row or end.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Managers;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// Operator front-end for <see cref="ConvertToVelverenRouteManager"/>.
    ///
    /// Flow: the operator builds a representative route out of ordinary Revit elements,
    /// picks one or more elements on it, and every distinct type shows up here as a row. Each row
    /// is assigned the VELVEREN product group or module that takes its place. The route's free ends
    /// appear in a second list (<see cref="ConvertToVelverenRouteManager.FindRouteEnds"/>), each of
    /// which may get an end module. Convert then replaces the placeholders with the real VELVEREN
    /// equivalents in a single Revit transaction group, with verified connections and parameters.
    /// </summary>
    public partial class ConvertToVelverenRouteForm : Window
    {
        private readonly UIApplication _uiApp;

        /// <summary>True while the End list is being rebuilt, so its SelectionChanged is ignored.</summary>
        private bool _refreshingEnds;

        /// <summary>
        /// _rows backs rowsGrid and _ends backs endsGrid, both bound in OnLoaded. Both are cleared
        /// and refilled only on the dispatcher thread, after the external event has produced new
        /// results.
        /// </summary>
        private readonly ObservableCollection<RefTypeRow> _rows = new ObservableCollection<RefTypeRow>();
        private readonly ObservableCollection<RouteEnd> _ends = new ObservableCollection<RouteEnd>();

        /// <summary>
        /// Everything the picked elements expand to under the current scope setting —
        /// the count shown as "to convert".
        /// </summary>
        private List<ElementId> _allElementIds = new List<ElementId>();

        /// <summary>The elements the operator physically clicked — pre-expansion.</summary>
        private List<ElementId> _pickedElementIds = new List<ElementId>();
        /// <summary>
        /// Runs parallel to conductorCombo's items: entry i is the code for conductor configuration
        /// i, or empty when the group lists fewer codes than configurations. ConvertBtn_Click reads
        /// it by the combo's SelectedIndex.
        /// </summary>
        private readonly List<string> _conductorCodes = new List<string>();

        /// <summary>
        /// Carries the ids, document and optional focus point for the next highlight request. The
        /// fields are set on the UI thread, then _selectionEvent is raised so Revit runs Execute in
        /// its API context.
        /// </summary>
        private readonly ReferenceSelectionHandler _selectionHandler = new ReferenceSelectionHandler();
        private readonly ExternalEvent _selectionEvent;
        /// <summary>
        /// Cancelled when the window closes, which stops the RAL request and makes
        /// LoadRalOptionsAsync drop a late result.
        /// </summary>
        private readonly CancellationTokenSource _ralCancellation = new CancellationTokenSource();
        /// <summary>
        /// The document the current rows and ends were built from. Every later Revit operation
        /// compares the active document against it before using any stored id.
        /// </summary>
        private Document _referenceDocument;
        /// <summary>
        /// The scope index (0 picked only, 1 with connected elements) the current rows were built
        /// with, so a failed re-expansion can put the scope combo back.
        /// </summary>
        private int _loadedScope;
        /// <summary>
        /// Set while that put-back runs, so ScopeCombo_SelectionChanged does not start another load
        /// from it.
        /// </summary>
        private bool _restoringScope;

        /// <summary>
        /// True while <see cref="RefreshFittingOptions"/> rebuilds the per-row option lists,
        /// so the cascading <c>SelectionChanged</c> republish of those lists doesn't feed back
        /// into the rebuild. See #518.
        /// </summary>
        private bool _refreshingMappingOptions;
        /// <summary>
        /// Makes OnLoaded start the RAL fill and API request only the first time Loaded is raised.
        /// </summary>
        private bool _ralOptionsStarted;

        public ConvertToVelverenRouteForm(UIApplication uiApp)
        {
            // A null application is rejected before any UI is built.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            InitializeComponent();

            // External event used to select and show a row's elements in Revit.
            _selectionEvent = ExternalEvent.Create(_selectionHandler);
            // On close the pending RAL request is cancelled, the handler is marked closed and its
            // request cleared, and the selection event is disposed. Closed is set because Execute
            // may still run later from a Raise issued before the close.
            Closed += (sender, args) =>
            {
                _ralCancellation.Cancel();
                _selectionHandler.Closed = true;
                _selectionHandler.Ids = null;
                _selectionEvent.Dispose();
            };

            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            rowsGrid.ItemsSource = _rows;
            endsGrid.ItemsSource = _ends;
            // With no rows yet, this leaves Convert disabled.
            UpdateConvertButton();

            if (!_ralOptionsStarted)
            {
                _ralOptionsStarted = true;
                // Fills the combo from the cached store list first so choices exist at once, then
                // starts the API refresh, which replaces the list when it arrives.
                SetRalOptions(PluginDataStore.ProductRalCodes, null);
                LoadRalOptionsAsync();
            }
        }

        /// <summary>
        /// The RAL combo's item set: an empty entry ("no RAL"), then the active entries of the
        /// API/cache list. A selection missing from the list is kept; with no selection the
        /// empty entry is chosen.
        /// </summary>
        private void SetRalOptions(IEnumerable<ProductRalCode> options, ProductRalCode selected)
        {
            // Index 0 is always the blank "no RAL" entry. The rest are active entries with a
            // non-blank description, ordered by SortOrder then Id. Example: cached entries with
            // SortOrder 2, SortOrder 1 and an inactive one become [blank, SortOrder 1, SortOrder
            // 2].
            List<ProductRalCode> sharedOptions = new List<ProductRalCode> { new ProductRalCode { Description = string.Empty } };
            sharedOptions.AddRange((options ?? Enumerable.Empty<ProductRalCode>())
                .Where(p => p != null && p.Status && !string.IsNullOrWhiteSpace(p.Description))
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.Id));

            // A selection matches a listed entry only when both Id and Description match
            // ordinally. An unmatched selection with a non-empty description is appended at the
            // end so it stays selectable.
            if (selected != null && !string.IsNullOrEmpty(selected.Description)
                && !sharedOptions.Any(p => p.Id == selected.Id
                    && string.Equals(p.Description, selected.Description, StringComparison.Ordinal)))
            {
                // A saved line may predate the current list; never silently forget it on open.
                sharedOptions.Add(selected);
            }

            ralCombo.ItemsSource = sharedOptions;
            // No selection, or a selection that matches nothing, falls back to index 0, the blank
            // entry.
            ralCombo.SelectedItem = selected == null
                ? sharedOptions[0]
                : sharedOptions.FirstOrDefault(p => p.Id == selected.Id
                    && string.Equals(p.Description, selected.Description, StringComparison.Ordinal))
                  ?? sharedOptions[0];
        }

        /// <summary>
        /// Refreshes the RAL list from the API. When the request fails the existing dropdown
        /// content stays and a message is shown.
        /// </summary>
        private async void LoadRalOptionsAsync()
        {
            try
            {
                // Because this async void method is started from OnLoaded on the UI thread, the
                // continuation after the await resumes on that thread and can touch ralCombo
                // directly.
                List<ProductRalCode> apiOptions = await new ApiService()
                    .GetProductRalCodesAsync(_ralCancellation.Token);
                // If the window closed while the request was awaited, the result is written
                // neither to the store nor to the combo.
                if (_ralCancellation.IsCancellationRequested)
                    return;

                // The fresh list replaces the shared cache, and the current selection is passed
                // back so SetRalOptions keeps it.
                PluginDataStore.ProductRalCodes = apiOptions;
                SetRalOptions(apiOptions, ralCombo.SelectedItem as ProductRalCode);
            }
            catch (OperationCanceledException) when (_ralCancellation.IsCancellationRequested)
            {
                // The dialog closed while the request was outstanding.
            }
            catch (Exception)
            {
                if (_ralCancellation.IsCancellationRequested)
                    return;

                // The combo keeps whatever SetRalOptions put there from the cache; only the
                // message is added.
                ralLoadMessage.Text = "RAL list could not be loaded. You can use the available list or continue without RAL.";
                ralLoadMessage.Visibility = Visibility.Visible;
            }
        }

        private void SelectRefBtn_Click(object sender, RoutedEventArgs e)
        {
            // A fresh pick replaces both the picked set and its expansion.
            LoadReferenceSelection(pickAgain: true);
        }

        /// <summary>Changing the scope re-expands the already-picked elements.</summary>
        private void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-expands only after the window has loaded, only when the change is not the error
            // path restoring the old index, and only when something has been picked. Otherwise the
            // new scope applies to the next pick.
            if (IsLoaded && !_restoringScope && _pickedElementIds.Count > 0)
                LoadReferenceSelection(pickAgain: false);
        }

        /// <summary>
        /// Hides the form, optionally re-enters Revit selection mode
        /// (<paramref name="pickAgain"/>), then gathers the distinct types behind the picked
        /// elements, rebuilds this form with one row each and shows it again. If the operator
        /// cancels the pick, nothing is changed.
        /// </summary>
        private void LoadReferenceSelection(bool pickAgain)
        {
            // Scope index 1 expands the picked elements with connected ones; any other index uses
            // the picked elements only.
            bool includeConnected = scopeCombo.SelectedIndex == 1;

            // Current choices are keyed by row kind and type id value, so they can be reapplied to
            // rows of the same kind and type after the rebuild.
            var previousMappings = _rows.ToDictionary(
                r => (r.Kind, r.TypeId.Value),
                r => r.SelectedOption);

            // Clearing Ids drops any highlight queued by a row click before the form hides.
            _selectionHandler.Ids = null;
            // The window is hidden so the operator can work in Revit. The dispatcher callback
            // below shows it again in every outcome.
            Hide();

        // The pick and analysis must run in Revit's API context. This lambda is stored on the
        // shared handler and executed when its event is raised at the end of this method.
        ConvertToVelverenRouteEventHandler.Instance.Operation = uiApp =>
        {
            // These locals carry results out of the try block. newRows left null means a cancelled
            // or empty pick, and error holds any failure message.
            List<RefTypeRow> newRows = null;
            List<RouteEnd> newEnds = null;
            List<ElementId> allIds = null;
            List<ElementId> pickedIds = null;
            string error = null;
            try
            {
                UIDocument uidoc = uiApp.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (doc == null)
                    throw new InvalidOperationException("No active Revit document.");

                IList<Reference> picked = null;
                if (pickAgain)
                {
                    try
                    {
                        // PickObjects blocks until Finish or cancel. Cancelling throws Revit's
                        // OperationCanceledException, which is swallowed so picked stays null.
                        picked = uidoc.Selection.PickObjects(
                            ObjectType.Element,
                            "Pick one or more elements on the representative route, then click Finish.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* treated as cancel below */ }
                }

                // Work is done when re-expanding stored ids, or when the pick returned at least
                // one reference. An empty or cancelled pick leaves newRows null.
                if (!pickAgain || (picked != null && picked.Count > 0))
                {
                    // A fresh pick reduces references to distinct element ids, since several
                    // references can point at one element. A re-expansion works on a copy of the
                    // stored list.
                    pickedIds = pickAgain
                        ? picked.Select(r => r.ElementId).Distinct().ToList()
                        : new List<ElementId>(_pickedElementIds);
                    // Stored ids belong to the document they were picked in.
                    if (!pickAgain && (_referenceDocument == null || !_referenceDocument.IsValidObject
                        || !doc.Equals(_referenceDocument)))
                        throw new InvalidOperationException(
                            "The active document is not the one the reference elements were picked in. Switch back to it or pick again.");

                    // Ids whose elements no longer exist in the document are dropped, and
                    // pickedIds is recomputed from the survivors so the summary counts only live
                    // elements.
                    List<Element> pickedElements = pickedIds
                        .Select(id => doc.GetElement(id))
                        .Where(el => el != null)
                        .ToList();

                    pickedIds = pickedElements.Select(el => el.Id).Distinct().ToList();

                    // Expands the picked elements under the scope setting, returning the full id
                    // set through allIds and one row per distinct type.
                    newRows = ConvertToVelverenRouteManager.BuildDistinctTypeRows(
                        doc, pickedElements, out allIds, includeConnected);
                    // Assigned only after a successful build, so later checks compare against the
                    // document these ids came from.
                    _referenceDocument = doc;

                    // Free ends are sought over the expanded set, not just the picked elements.
                    newEnds = ConvertToVelverenRouteManager.FindRouteEnds(doc, allIds);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the document mismatch above, reaches the dispatcher as a
                // message instead of escaping the external event.
                error = ex.Message;
            }

            // Back to the form's thread to rebuild the form and (re)open it.
            Dispatcher.Invoke(() =>
            {
                // The window is shown again before any outcome is handled, so it is back for an
                // error, a cancel or a rebuild.
                Show();

                if (error != null)
                {
                    // On failure the scope combo is reset to the scope of the current rows, and
                    // _restoringScope keeps that reset from starting another load.
                    _restoringScope = true;
                    try { scopeCombo.SelectedIndex = _loadedScope; }
                    finally { _restoringScope = false; }
                    VELVERENDialog.ShowError("Pick failed:\n\n" + error, "Convert to VELVEREN Route");
                    return;
                }

                if (newRows == null)
                    return; // cancelled pick — leave the form as it was

                // State is replaced only on success; null results become empty lists.
                _allElementIds = allIds ?? new List<ElementId>();
                _pickedElementIds = pickedIds ?? new List<ElementId>();
                // Records the scope now in effect, so a later failed re-expansion restores it.
                _loadedScope = includeConnected ? 1 : 0;

                _rows.Clear();
                foreach (RefTypeRow row in newRows)
                {
                    // Every straight-run row offers all product groups with Status "1", sorted
                    // ignoring case. A previous choice is restored only when an equal option
                    // exists in the new list.
                    if (row.Kind == RefElementKind.StraightRun)
                    {
                        row.AvailableOptions = new ObservableCollection<MappingOption>(PluginDataStore.MainProductGroups
                            .Where(g => g.Status == "1")
                            .OrderBy(g => g.ProductGroupName, StringComparer.OrdinalIgnoreCase)
                            .Select(g => new MappingOption { Id = g.Id, DisplayName = g.ProductGroupName, IsProductGroup = true }));
                        if (previousMappings.TryGetValue((row.Kind, row.TypeId.Value), out MappingOption prev))
                            row.SelectedOption = row.AvailableOptions.FirstOrDefault(o => o.Equals(prev));
                    }

                    _rows.Add(row);
                }

                // Fitting rows get their options only now, because their module list depends on
                // the product groups chosen on the straight-run rows restored above.
                RefreshFittingOptions();

                // Restore the previous mappings of the fitting rows once their options exist.
                foreach (RefTypeRow row in _rows.Where(r => r.Kind == RefElementKind.Fitting))
                {
                    // Fitting choices are restored after RefreshFittingOptions because that method
                    // rebuilds AvailableOptions and keeps only choices found in the new list.
                    if (previousMappings.TryGetValue((row.Kind, row.TypeId.Value), out MappingOption prev))
                        row.SelectedOption = row.AvailableOptions.FirstOrDefault(o => o.Equals(prev));
                }

                // Ends are replaced wholesale. Their options are filled next from the target
                // group.
                _ends.Clear();
                foreach (RouteEnd end in newEnds ?? new List<RouteEnd>())
                    _ends.Add(end);

                // Order matters: end options depend on the target group set by
                // RefreshFittingOptions, and the summary and Convert state depend on the rebuilt
                // rows and ends.
                RefreshEndOptions();
                UpdateSummary();
                UpdateConvertButton();
            });
        };
            // Raising queues the stored Operation for Revit to run; control returns here
            // immediately.
            ConvertToVelverenRouteEventHandler.Event?.Raise();
        }

        /// <summary>Picked-element count, total-element count and unclassified warning count (#519).</summary>
        private void UpdateSummary()
        {
            // With no rows the summary shows only the prompt, without counts.
            if (_rows.Count == 0)
            {
                refSummaryLabel.Text = "No reference elements selected yet.";
                return;
            }
            // Unclassified rows are summed by element count, not row count. Example: two
            // unclassified types with 3 and 4 elements give a warning for 7 element(s).
            int unclassifiedElements = _rows
                .Where(r => r.Kind == RefElementKind.Unclassified)
                .Sum(r => r.Count);
            string warning = unclassifiedElements > 0
                ? $"  ⚠ {unclassifiedElements} element(s) could not be classified."
                : "";
            // Example: 2 picked elements expanded to 15 elements of 4 types read "2 picked · 15 to
            // convert" and then "4 distinct type(s)."
            refSummaryLabel.Text = $"{_pickedElementIds.Count} picked · {_allElementIds.Count} to convert\n" +
                                   $"{_rows.Count} distinct type(s).{warning}";
        }

        /// <summary>Clicking a row highlights every element that type represents in Revit.</summary>
        private void RowsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the last added row is used, so a multi-row selection highlights a single type.
            RefTypeRow row = e.AddedItems.OfType<RefTypeRow>().LastOrDefault();
            // Nothing is highlighted while the form is hidden, such as during a pick or rebuild,
            // or before any reference document exists.
            if (!IsVisible || row == null || _referenceDocument == null)
                return;

            // The handler's fields are set before raising. Execute reads and clears Ids, so
            // several clicks before it runs highlight only the latest row.
            _selectionHandler.Document = _referenceDocument;
            _selectionHandler.Ids = new List<ElementId>(row.ElementIds);
            _selectionEvent?.Raise();
        }

        // ------------------------------------------------------------------
        // Mapping target — product group or module (#518 revision).
        // ------------------------------------------------------------------

        /// <summary>
        /// Rebuilds the target-group combo and every fitting row's options: product groups for
        /// rows that can map to a duct, then the modules of every group chosen on the rows (for a
        /// fitting-only selection, also of the chosen target group).
        /// </summary>
        private void RefreshFittingOptions()
        {
            // Setting AvailableOptions, SelectedOption and the target combo below raises
            // SelectionChanged handlers that call back here; this flag turns those calls into
            // no-ops.
            if (_refreshingMappingOptions) return;
            _refreshingMappingOptions = true;
            try
            {
                // Distinct ids of the product groups chosen on any row, whether straight runs or
                // fittings mapped to a duct.
                List<int> chosenGroupIds = _rows
                    .Where(r => r.SelectedOption?.IsProductGroup ?? false)
                    .Select(r => r.SelectedOption.Id)
                    .Distinct()
                    .ToList();

                // In a fitting-only selection the target combo lists every active group, and its
                // choice is added to the groups whose modules are offered.
                bool fittingOnly = IsFittingOnlySelection;
                // The target combo is rebuilt before its selection is read, so the group added
                // below already reflects the new list.
                RefreshTargetGroupCombo(chosenGroupIds, fittingOnly);
                if (fittingOnly && paramGroupCombo.SelectedItem is MappingOption targetGroup)
                    chosenGroupIds.Add(targetGroup.Id);

                mappingHint.Text = fittingOnly
                    ? "Straight two-port families can map to a product group (duct). For module targets, choose Target Group below."
                    : "Select product groups for straight references, including straight fitting families; select modules for bends and branches.";
                targetGroupHint.Text = fittingOnly
                    ? "Choose the VELVEREN product group for these modules. Its products will appear in the VELVEREN Equivalent lists above."
                    : "Only the groups selected on straight-run rows are offered here. Choose which group's parameters apply to the route.";

                // Modules of all chosen groups are merged, a product found under several groups is
                // kept once by Id, and the list is sorted by name ignoring case. Example: groups A
                // and B both holding product 12 yield one option for product 12.
                List<MappingOption> moduleOptions = chosenGroupIds
                    .SelectMany(id => ConvertToVelverenRouteManager.GetModulesForGroup(id))
                    .GroupBy(p => p.Id)
                    .Select(g => g.First())
                    .OrderBy(p => p.ProductName, StringComparer.OrdinalIgnoreCase)
                    .Select(p => new MappingOption { Id = p.Id, DisplayName = p.ProductName })
                    .ToList();

                // Each fitting row's list is rebuilt from scratch: active product groups first
                // when the row can map to a duct, then the shared module list.
                foreach (RefTypeRow row in _rows.Where(r => r.Kind == RefElementKind.Fitting))
                {
                    MappingOption previous = row.SelectedOption;
                    List<MappingOption> options = new List<MappingOption>();
                    if (row.CanMapToDuct)
                    {
                        options.AddRange(PluginDataStore.MainProductGroups
                            .Where(g => g.Status == "1")
                            .OrderBy(g => g.ProductGroupName)
                            .Select(g => new MappingOption { Id = g.Id, DisplayName = g.ProductGroupName, IsProductGroup = true }));
                    }
                    options.AddRange(moduleOptions);
                    row.AvailableOptions = new ObservableCollection<MappingOption>(options);
                    // The previous choice survives only if an equal option is still offered.
                    // Otherwise the row becomes unmapped, and Convert stays disabled until a new
                    // choice is made.
                    row.SelectedOption = options.FirstOrDefault(o => o.Equals(previous));
                }
            }
            finally
            {
                _refreshingMappingOptions = false;
            }

            // Runs after the flag is cleared, so Convert reflects the rebuilt selections.
            UpdateConvertButton();
        }

        /// <summary>True when the selection holds fittings but no straight run.</summary>
        private bool IsFittingOnlySelection
            => _rows.Any(r => r.Kind == RefElementKind.Fitting) && !_rows.Any(r => r.Kind == RefElementKind.StraightRun);

        /// <summary>
        /// Handles a change in any mapping combo. Changes raised while RefreshFittingOptions runs
        /// are ignored by the check below.
        /// </summary>
        private void MappingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshingMappingOptions) return;

            // Fitting mapping choices also scope End modules.
            if ((sender as FrameworkElement)?.DataContext is RefTypeRow)
            {
                // Only a row's own combo, whose DataContext is a RefTypeRow, triggers the full
                // rebuild, since a row's group choice changes the modules every fitting row and
                // the target combo offer.
                RefreshFittingOptions();
            }

            // End options follow, because a fitting mapped to a transformer module removes
            // transformers from every end.
            RefreshEndOptions();
            UpdateConvertButton();
        }

        /// <summary>
        /// Offers every active group for a fitting-only selection, otherwise only the groups
        /// chosen on the rows; keeps the previous choice when it is still offered.
        /// </summary>
        private void RefreshTargetGroupCombo(List<int> chosenGroupIds, bool fittingOnly)
        {
            // A normal selection lists only the groups chosen on rows, whatever their Status. A
            // fitting-only selection lists every group with Status "1".
            List<MappingOption> groups = PluginDataStore.MainProductGroups
                .Where(g => fittingOnly ? g.Status == "1" : chosenGroupIds.Contains(g.Id))
                .OrderBy(g => g.ProductGroupName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new MappingOption { Id = g.Id, DisplayName = g.ProductGroupName, IsProductGroup = true })
                .ToList();

            // The previous selection is matched by Id, because the options are new objects on each
            // rebuild.
            int? prevSelectedId = (paramGroupCombo.SelectedItem as MappingOption)?.Id;
            paramGroupCombo.ItemsSource = groups;
            // Without a match, a normal selection defaults to the first chosen group, while a
            // fitting-only selection stays empty until the operator picks a target group.
            paramGroupCombo.SelectedItem = groups.FirstOrDefault(o => o.Id == prevSelectedId)
                ?? (fittingOnly ? null : groups.FirstOrDefault());

            // The specification cascade is reset for the new target group; this also empties amper
            // and busbar code.
            PopulateMaterialCombo();
            PopulateConductorAndDegreeCombos();
        }

        // ------------------------------------------------------------------
        // Route ends — an empty list is a no-op, never a blocker.
        // ------------------------------------------------------------------

        /// <summary>
        /// Offers each route end the end modules of the chosen target group, plus
        /// <c>— None —</c>. A route gets at most one transformer: once a fitting row maps to a
        /// transformer module or another end holds one, no further end offers a transformer.
        /// Called from every mapping or settings change but deliberately does not rebuild the
        /// fitting-mapping ItemsSources, so it can never re-enter
        /// <see cref="MappingCombo_SelectionChanged"/>.
        /// </summary>
        private void RefreshEndOptions()
        {
            // The guard also absorbs the SelectionChanged raised by end combos whose Options and
            // Selected are replaced below.
            if (_refreshingEnds) return;
            _refreshingEnds = true;
            try
            {
                // End modules are scoped solely by the shared target group.
                MappingOption chosenGroup = paramGroupCombo.SelectedItem as MappingOption;
                // With no target group, each end is offered only the None entry.
                List<BusbarPluginProduct> products = chosenGroup == null
                    ? new List<BusbarPluginProduct>()
                    : ConvertToVelverenRouteManager.GetEndModulesForGroup(chosenGroup.Id);

                // The transformer counts as taken when any fitting row maps to a module, not a
                // product group, that the product store classifies as a transformer. The product
                // is looked up by the option's Id.
                bool transformerTaken = _rows.Any(r =>
                    r.Kind == RefElementKind.Fitting
                    && r.SelectedOption != null && !r.SelectedOption.IsProductGroup
                    && ConvertToVelverenRouteManager.ClassifyEndModule(PluginDataStore.Products.FirstOrDefault(p => p.Id == r.SelectedOption.Id))
                       == EndModuleKind.Transformer);

                // Each end's restriction is checked against the other ends only, so the end
                // already holding a transformer keeps seeing it, unless a fitting has taken the
                // transformer, in which case that end falls back to None.
                foreach (RouteEnd end in _ends)
                {
                    // Another end already holding a transformer rules out a second one here.
                    bool restrictTransformer = transformerTaken
                        || _ends.Any(other => !ReferenceEquals(other, end)
                            && other.Selected?.Kind == EndModuleKind.Transformer);

                    // Index 0 is the None entry, which has no ProductId and is the fallback
                    // selection.
                    var options = new ObservableCollection<EndModuleOption>
                    {
                        new EndModuleOption { DisplayName = "— None —" }
                    };
                    foreach (BusbarPluginProduct product in products)
                    {
                        EndModuleKind kind = ConvertToVelverenRouteManager.ClassifyEndModule(product);
                        // Restricted transformer products are left out entirely, so a stale
                        // transformer choice falls back to None below.
                        if (kind == EndModuleKind.Transformer && restrictTransformer) continue;
                        // Labels are prefixed by kind; any kind other than Panel or Transformer is
                        // labelled as an end module.
                        options.Add(new EndModuleOption
                        {
                            ProductId = product.Id,
                            Kind = kind,
                            DisplayName = (kind == EndModuleKind.Panel ? "Panel · "
                                         : kind == EndModuleKind.Transformer ? "Transformer · " : "End · ")
                                        + product.ProductName
                        });
                    }
                    // The previous choice is kept by ProductId while it is still offered. A None
                    // choice has a null ProductId and matches the None entry again.
                    int? keep = end.Selected?.ProductId;
                    end.Options = options;
                    end.Selected = options.FirstOrDefault(o => o.ProductId == keep) ?? options[0];
                }

                // The empty-list text is visible only when there are no ends.
                endsEmptyText.Visibility = _ends.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Distinguish "nothing picked yet" from "picked, but the route has no free ends" (#558).
                endsEmptyText.Text = _rows.Count == 0
                    ? "Select reference elements to list the route's free ends."
                    : "The selected route has no free ends.";
            }
            finally
            {
                _refreshingEnds = false;
            }
        }

        /// <summary>
        /// Selection-change handler for each row's End-module combo — the authoritative place to
        /// enforce the one-transformer-per-run rule. Re-runs <see cref="RefreshEndOptions"/> once
        /// the combo's current selection change has finished.
        /// </summary>
        private void EndModuleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes caused by RefreshEndOptions replacing Options and Selected.
            if (_refreshingEnds)
                return;
            // Deferred with BeginInvoke so RefreshEndOptions reads the ends' choices after this
            // selection change has completed.
            Dispatcher.BeginInvoke(new Action(RefreshEndOptions));
        }

        /// <summary>Highlights a route end's element in Revit and zooms the active view to it.</summary>
        private void EndShowBtn_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose row is not a RouteEnd, and clicks made before a reference
            // document exists.
            if ((sender as FrameworkElement)?.DataContext is not RouteEnd end || _referenceDocument == null)
                return;

            _selectionHandler.Document = _referenceDocument;
            // A focus point makes Execute zoom to the end as well as select its element.
            _selectionHandler.Focus = end.Point;
            _selectionHandler.Ids = new List<ElementId> { end.ElementId };
            _selectionEvent?.Raise();
        }

        // ------------------------------------------------------------------
        // Existing DB metadata cascade (group, material, amper, busbar code,
        // conductors, protection degree)
        // ------------------------------------------------------------------

        private void ParamGroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Target-group changes made by RefreshTargetGroupCombo during a rebuild are ignored,
            // since that rebuild refills the cascade itself.
            if (_refreshingMappingOptions)
                return;

            // End modules are scoped by the target group, so they are refreshed first.
            RefreshEndOptions();

            // In a fitting-only selection the target group also feeds the fitting rows' module
            // lists, so a full rebuild runs, which refills the cascade and updates Convert.
            if (IsFittingOnlySelection)
            {
                RefreshFittingOptions();
                return;
            }

            // Otherwise only the specification cascade depends on the group.
            PopulateMaterialCombo();
            PopulateConductorAndDegreeCombos();
            UpdateConvertButton();
        }

        private void PopulateMaterialCombo()
        {
            // Dependent combos are emptied first, so values from another group never stay
            // selected.
            materialCombo.ItemsSource = null;
            amperCombo.ItemsSource = null;
            busbarCodeCombo.ItemsSource = null;

            // Specifications are matched by the group's display name, ignoring case, not by group
            // id.
            string groupName = (paramGroupCombo.SelectedItem as MappingOption)?.DisplayName;
            if (string.IsNullOrEmpty(groupName))
                return;

            // Distinct non-blank materials for the group, sorted ignoring case. Selecting the
            // first fires MaterialCombo_SelectionChanged, which fills amper in turn.
            List<string> materials = PluginDataStore.Specifications
                .Where(s => string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Material)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct()
                .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
                .ToList();

            materialCombo.ItemsSource = materials;
            if (materials.Count > 0)
                materialCombo.SelectedIndex = 0;
        }

        private void PopulateConductorAndDegreeCombos()
        {
            conductorCombo.ItemsSource = null;
            // The codes are cleared together with the combo so their indices stay aligned.
            _conductorCodes.Clear();
            degreeCombo.ItemsSource = null;

            int? groupId = (paramGroupCombo.SelectedItem as MappingOption)?.Id;
            // The group is found by the selected option's Id. No selection gives a null id, no
            // match, and empty conductor and degree combos.
            BusbarMainProductGroup group = PluginDataStore.MainProductGroups.FirstOrDefault(g => g.Id == groupId);
            if (group == null)
                return;

            if (!string.IsNullOrEmpty(group.Configurations))
            {
                // Configurations and ConductorCodes are parallel comma lists. Example: "A, B" with
                // codes "1" gives conductors A and B with codes "1" and empty; a null code list
                // behaves like an empty string.
                string[] configurations = group.Configurations.Split(',');
                string[] codes = (group.ConductorCodes ?? string.Empty).Split(',');
                List<string> conductors = new List<string>();
                for (int i = 0; i < configurations.Length; i++)
                {
                    conductors.Add(configurations[i].Trim());
                    _conductorCodes.Add(i < codes.Length ? codes[i].Trim() : string.Empty);
                }

                conductorCombo.ItemsSource = conductors;
                if (conductors.Count > 0)
                    conductorCombo.SelectedIndex = 0;
            }

            // Degrees are split on commas, trimmed, and empty pieces are dropped. A blank
            // ProtectionDegree leaves the combo empty, which keeps Convert disabled.
            if (!string.IsNullOrWhiteSpace(group.ProtectionDegree))
            {
                List<string> degrees = group.ProtectionDegree.Split(',')
                    .Select(d => d.Trim())
                    .Where(d => d.Length > 0)
                    .ToList();

                degreeCombo.ItemsSource = degrees;
                if (degrees.Count > 0)
                    degreeCombo.SelectedIndex = 0;
            }
        }

        private void MaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Amper and busbar code are emptied before being rebuilt for the new material.
            amperCombo.ItemsSource = null;
            busbarCodeCombo.ItemsSource = null;

            string groupName = (paramGroupCombo.SelectedItem as MappingOption)?.DisplayName;
            string material = materialCombo.SelectedItem as string;
            if (!string.IsNullOrEmpty(groupName) && !string.IsNullOrEmpty(material))
            {
                // Ampers sort numerically in the invariant culture, and values that do not parse
                // go last. Example: "630", "1000", "X" sort as 630, 1000, X, where a text sort
                // would put 1000 first.
                List<string> ampers = PluginDataStore.Specifications
                    .Where(s => string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(s.Material, material, StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.Amper)
                    .Where(amp => !string.IsNullOrWhiteSpace(amp))
                    .Distinct()
                    .OrderBy(amp => double.TryParse(amp, NumberStyles.Any, CultureInfo.InvariantCulture, out double value)
                        ? value
                        : double.MaxValue)
                    .ToList();

                // Selecting the first amper fires AmperCombo_SelectionChanged, which fills the
                // busbar codes.
                amperCombo.ItemsSource = ampers;
                if (ampers.Count > 0)
                    amperCombo.SelectedIndex = 0;
            }

            UpdateConvertButton();
        }

        private void AmperCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Busbar codes depend on group, material and amper together.
            PopulateBusbarCodeCombo();
            UpdateConvertButton();
        }

        private void PopulateBusbarCodeCombo()
        {
            busbarCodeCombo.ItemsSource = null;

            string groupName = (paramGroupCombo.SelectedItem as MappingOption)?.DisplayName;
            string material = materialCombo.SelectedItem as string;
            string amper = amperCombo.SelectedItem as string;
            if (string.IsNullOrEmpty(groupName) || string.IsNullOrEmpty(material) || string.IsNullOrEmpty(amper))
                return;

            // Busbar codes matching all three values, distinct, non-blank and sorted ignoring
            // case; the first is preselected.
            List<string> codes = PluginDataStore.Specifications
                .Where(s => string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(s.Material, material, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(s.Amper, amper, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.BusbarCode)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();

            busbarCodeCombo.ItemsSource = codes;
            if (codes.Count > 0)
                busbarCodeCombo.SelectedIndex = 0;
        }

        private void BusbarCodeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConvertButton();
        }

        private void ConductorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConvertButton();
        }

        private void DegreeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConvertButton();
        }

        /// <summary>Convert needs every classified row mapped and every target parameter chosen.</summary>
        private void UpdateConvertButton()
        {
            // With no rows Convert is disabled, even if every parameter is chosen. Unclassified
            // rows are left untouched, so they need no mapping.
            bool rowsMapped = _rows.Count > 0 && _rows
                .Where(r => r.Kind != RefElementKind.Unclassified)
                .All(r => r.SelectedOption != null);
            // All six combos must hold a value. Each is filled only when its source data is
            // non-empty, so a group without conductors or degrees keeps Convert disabled.
            bool parametersChosen = paramGroupCombo.SelectedItem != null
                && materialCombo.SelectedItem != null
                && amperCombo.SelectedItem != null
                && busbarCodeCombo.SelectedItem != null
                && conductorCombo.SelectedItem != null
                && degreeCombo.SelectedItem != null;
            // Both conditions must hold. ConvertBtn_Click checks the same conditions again at
            // click time.
            convertBtn.IsEnabled = rowsMapped && parametersChosen;
        }

        // ------------------------------------------------------------------
        // Progress + conversion
        //
        // Conversion deletes and re-creates many elements. It runs through the
        // external event inside its own transaction group: one Undo step,
        // called "VELVEREN - Verified Route Conversion".
        // ------------------------------------------------------------------

        private void ShowProgress(double percent, string stage)
        {
            // Also serves as the conversion's progress callback, which is called from Revit's
            // thread, so calls from off the UI thread are re-dispatched synchronously.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowProgress(percent, stage));
                return;
            }

            progressPanel.Visibility = Visibility.Visible;
            convertProgress.Value = percent;
            progressPercent.Text = $"{percent:0}%";
            progressStage.Text = stage;
            // An empty Invoke at Background priority lets WPF process pending layout and
            // rendering, so the bar updates while work continues.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Locks / unlocks the form around a conversion. Safe to call from any thread.
        /// </summary>
        private void SetConverting(bool converting)
        {
            // Called both from the UI thread and from the conversion running on Revit's thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetConverting(converting));
                return;
            }

            // Select and Close are disabled during conversion, so the form cannot be rebuilt or
            // closed while the operation runs.
            selectRefBtn.IsEnabled = !converting;
            closeBtn.IsEnabled = !converting;

            if (converting)
            {
                convertBtn.IsEnabled = false;
            }
            else
            {
                // Unlocking hides the progress panel and recomputes Convert from the current state
                // rather than simply re-enabling it.
                progressPanel.Visibility = Visibility.Collapsed;
                UpdateConvertButton();
            }
        }

        private void ConvertBtn_Click(object sender, RoutedEventArgs e)
        {
            // Checks row mappings again at click time; unclassified rows are exempt, as in
            // UpdateConvertButton.
            if (_rows.Any(r => r.Kind != RefElementKind.Unclassified && r.SelectedOption == null))
            {
                VELVERENDialog.ShowWarning("Every row needs an VELVEREN equivalent selected before converting.",
                    "Convert to VELVEREN Route");
                return;
            }

            if (paramGroupCombo.SelectedItem == null
                || materialCombo.SelectedItem == null
                || amperCombo.SelectedItem == null
                || busbarCodeCombo.SelectedItem == null
                || conductorCombo.SelectedItem == null
                || degreeCombo.SelectedItem == null)
            {
                VELVERENDialog.ShowWarning("Pick the target group, material, amper, busbar code, conductor count and protection degree before converting.",
                    "Convert to VELVEREN Route");
                return;
            }

            // The group is read by its display name, which is how specifications and heights are
            // keyed.
            string groupName = (paramGroupCombo.SelectedItem as MappingOption)?.DisplayName;
            string material = materialCombo.SelectedItem as string;
            string amper = amperCombo.SelectedItem as string;
            string busbarCode = busbarCodeCombo.SelectedItem as string;
            string conductor = conductorCombo.SelectedItem as string;
            string degree = degreeCombo.SelectedItem as string;

            // Resolve busbar specification (group/material/amper/busbar code).
            BusbarSpecification spec = PluginDataStore.Specifications.FirstOrDefault(s =>
                string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.Material, material, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.Amper, amper, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.BusbarCode, busbarCode, StringComparison.OrdinalIgnoreCase));
            // The conductor code is taken by position from the parallel list; an out-of-range
            // index gives an empty code.
            int confIdx = conductorCombo.SelectedIndex;
            string conductorCode = confIdx >= 0 && confIdx < _conductorCodes.Count
                ? _conductorCodes[confIdx]
                : string.Empty;
            // Height is looked up by group name and conductor code. With no match Height stays
            // empty, and Width stays empty when no specification matches.
            BusbarProductHeight heightRow = PluginDataStore.ProductHeights.FirstOrDefault(h =>
                string.Equals(h.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(h.Conductor, conductorCode, StringComparison.OrdinalIgnoreCase));

            // LineName ends with the current local time formatted HHmmss: six digits with no
            // separators.
            CombinationEntry combo = new CombinationEntry
            {
                LineName = "Converted Route " + DateTime.Now.ToString("HHmmss"),
                ProductGroupName = groupName,
                Material = material,
                Amper = amper,
                BusbarCode = busbarCode,
                Conductor = conductor,
                ProtectionDegree = degree,
                Width = spec?.Width ?? string.Empty,
                Height = heightRow?.BusbarHeight ?? string.Empty,
                Painted = false,
                RalDescription = (ralCombo.SelectedItem as ProductRalCode)?.Description,
            };

            // Fittings mapped to modules count as fittings. Every row mapped to a product group
            // counts as a straight run, including fitting rows mapped to a duct. All counts are
            // element counts summed over rows.
            int fittingsToMap = _rows.Where(r => r.Kind == RefElementKind.Fitting && r.SelectedOption?.IsProductGroup == false)
                                     .Sum(r => r.Count);
            int straightRunsToMap = _rows.Where(r => r.SelectedOption?.IsProductGroup ?? false)
                                         .Sum(r => r.Count);
            int unclassifiedCount = _rows.Where(r => r.Kind == RefElementKind.Unclassified)
                                         .Sum(r => r.Count);

            // Ends left on None have no ProductId and are not counted.
            int endModulesToPlace = _ends.Count(end => end.Selected != null && end.Selected.ProductId.HasValue);

            // Anything other than an explicit Yes cancels without changing the form.
            if (VELVERENDialog.ShowChoice(
                $"This deletes {straightRunsToMap + fittingsToMap} placeholder element(s) and creates the real VELVEREN equivalents in their place " +
                $"({straightRunsToMap} straight run(s), {fittingsToMap} fitting(s))."
                + (!string.IsNullOrEmpty(combo.RalDescription)
                    ? "\n\nRAL: " + combo.RalDescription
                    : "")
                + (unclassifiedCount > 0
                    ? $"\n\n{unclassifiedCount} unclassified element(s) will be left untouched."
                    : "")
                + (endModulesToPlace > 0
                    ? $"\n\n{endModulesToPlace} module(s) will be placed at the route's free ends."
                    : "")
                + "\n\nThis cannot be undone except via Revit's own Undo. Continue?",
                "Convert to VELVEREN Route",
                "Convert",
                "Cancel",
                "",
                VELVERENDialog.DialogType.Question) != VELVERENDialog.DialogResult.Yes)
            {
                return;
            }

            // Pending highlight requests are dropped, so the selection event does not act on the
            // model while conversion is queued.
            _selectionHandler.Ids = null;

            // Snapshot everything the Revit operation needs from the UI up front.
            List<RefTypeRow> rowsSnapshot = _rows.ToList();
            // Rows and end requests are copied to plain lists, so the operation never reads the
            // observable collections from Revit's thread. Each request pairs the end element's id
            // as a long, its port id and the chosen product id.
            List<(long Anchor, int PortId, int ProductId)> endRequests = _ends
                .Where(end => end.Selected != null && end.Selected.ProductId.HasValue)
                .Select(end => ((long)end.ElementId.Value, end.PortId, end.Selected.ProductId.Value))
                .ToList();

            // Replaces the handler's Operation with the conversion, which runs in Revit's API
            // context when the event is raised at the end of this method.
            ConvertToVelverenRouteEventHandler.Instance.Operation = uiApp =>
            {
                // Without an active document the form is simply unlocked.
                Document doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) { SetConverting(false); return; }
                // The snapshot ids belong to the document the reference elements were picked in.
                if (_referenceDocument == null || !_referenceDocument.IsValidObject || !doc.Equals(_referenceDocument))
                {
                    SetConverting(false);
                    VELVERENDialog.ShowError(
                        "The active document is not the one the reference elements were picked in. Switch back to it and convert again.",
                        "Convert to VELVEREN Route");
                    return;
                }

                // ShowProgress is handed to the result as its Progress callback.
                ConversionResult result = new ConversionResult
                {
                    Progress = ShowProgress,
                };
                // End requests reach the manager inside the result object.
                result.EndModuleRequests.AddRange(endRequests);
                result.Report(1, "Preparing");

                try
                {
                    // The reduction plan is built from the rows and combination before any change
                    // to the model. When it holds reductions, a modal form configures them, and
                    // closing it without confirming cancels the whole conversion.
                    result.ReductionPlan = ConvertedRouteReductionPlan.Build(doc, rowsSnapshot, combo);
                    if (result.ReductionPlan.Reductions.Count > 0)
                    {
                        // Owner keeps the dialog above this window.
                        var reductionForm = new ConvertedRouteReductionForm(result.ReductionPlan) { Owner = this };
                        if (reductionForm.ShowDialog() != true)
                        {
                            SetConverting(false);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    SetConverting(false);
                    VELVERENDialog.ShowError(ex.Message, "Convert to VELVEREN — Reduction configuration");
                    return;
                }

                // Runs before the transaction group starts, with the same rows, combination and
                // result that ConvertRoute receives.
                ConvertToVelverenRouteManager.RegisterModuleFamilies(uiApp.Application, rowsSnapshot, combo, result);

                string error = null;
                Dictionary<string, int> verifiedRalCounts = new Dictionary<string, int>();
                // The group gathers the conversion into one undo step. Assimilate merges it under
                // the group's name on success; any failure rolls back the whole group.
                using (TransactionGroup group = new TransactionGroup(doc, "VELVEREN - Verified Route Conversion"))
                {
                    group.Start();

                    using (Transaction tx = new Transaction(doc, "VELVEREN - Convert to Route"))
                    {
                        tx.Start();
                        var failureOptions = tx.GetFailureHandlingOptions();
                        // Failures raised while this transaction commits are routed to the custom
                        // preprocessor.
                        failureOptions.SetFailuresPreprocessor(new Core.ConvertVelverenFailureLogger());
                        tx.SetFailureHandlingOptions(failureOptions);
                        try
                        {
                            // ConvertRoute receives and returns the result, and the returned
                            // instance replaces the local one, so the summary reads its counts.
                            result = ConvertToVelverenRouteManager.ConvertRoute(doc, rowsSnapshot, combo, result);
                            result.Report(95, "Saving to the model");
                            // A commit returning anything other than Committed becomes an error,
                            // so the group rolls back.
                            TransactionStatus status = tx.Commit();
                            if (status != TransactionStatus.Committed)
                                throw new InvalidOperationException("Conversion transaction was not committed: " + status);
                            // Connection and RAL checks run after the commit but still inside the
                            // group, so a failure in them also rolls back the group.
                            result.ConnectionVerifier.Verify(doc);
                            // Each key maps to the number of converted elements it was verified
                            // on; the summary lists the entries sorted by key.
                            verifiedRalCounts = ConvertToVelverenRouteManager.VerifyRalParameters(doc, result, combo);
                            result.Report(99, "Final checks");
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            // Only a transaction that is still open is rolled back here. After a
                            // commit, a failure is undone by rolling back the group.
                            if (tx.HasStarted() && !tx.HasEnded())
                            {
                                tx.RollBack();
                            }
                        }
                    }

                    if (error == null)
                    {
                        try
                        {
                            // Merges the committed transaction into the group's single undo entry.
                            TransactionStatus status = group.Assimilate();
                            if (status != TransactionStatus.Committed)
                                throw new InvalidOperationException("Conversion group was not committed: " + status);
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            // The group is rolled back only if it is still started after a failed
                            // Assimilate.
                            if (group.GetStatus() == TransactionStatus.Started)
                                group.RollBack();
                        }
                    }
                    else
                    {
                        // Any failure inside the transaction rolls back the whole group, undoing
                        // even a conversion that had already committed.
                        group.RollBack();
                    }

                    if (error == null)
                    {
                        try
                        {
                            // A failed view refresh does not undo the conversion; it becomes a
                            // warning in the summary.
                            uiApp.ActiveUIDocument.RefreshActiveView();
                        }
                        catch (Exception)
                        {
                            result.Warnings.Add("Conversion completed, but the active view could not be refreshed. Reopen the view to redraw the converted route.");
                        }
                    }
                }

                // Results are reported on the form's thread.
                Dispatcher.Invoke(() =>
                {
                    if (error != null)
                    {
                        // On failure the form is unlocked with its rows intact, so the operator
                        // can adjust and retry.
                        SetConverting(false);
                        VELVERENDialog.ShowError("Conversion failed:\n\n" + error, "Convert to VELVEREN Route");
                        return;
                    }

                    ShowProgress(100, "Done");
                    // On success the form closes before the summary appears; closing cancels the
                    // RAL request and disposes the selection event.
                    Close();

                    var sb = new StringBuilder();
                    sb.AppendLine($"Created {result.DuctsCreated} straight run element(s) and "
                                    + $"{result.FittingsCreated} fitting(s).");
                    // Optional lines appear only when their count is non-zero; the
                    // connection-verification line always appears.
                    if (result.ShortConnectorsBridged > 0)
                        sb.AppendLine($"Replaced {result.ShortConnectorsBridged} short connector(s) with verified direct connections.");
                    sb.AppendLine($"Deleted {result.ElementsDeleted} placeholder element(s).");
                    foreach (var item in verifiedRalCounts.OrderBy(r => r.Key, StringComparer.Ordinal))
                        sb.AppendLine($"{item.Key}: verified on {item.Value} converted element(s).");
                    sb.AppendLine($"Verified connections within converted selection: {result.ConnectionsVerified} / {result.ConnectionsExpected}.");
                    if (result.BoundariesReconnected + result.BoundariesLeftOpen > 0)
                        sb.AppendLine($"Connections to unselected neighbors: {result.BoundariesReconnected} reconnected, {result.BoundariesLeftOpen} left open.");
                    if (result.BranchesAligned > 0)
                        sb.AppendLine($"Aligned {result.BranchesAligned} detached branch(es) to fitting junctions; branch endpoints moved with their branch.");
                    if (result.Skipped > 0)
                        sb.AppendLine($"Skipped {result.Skipped} element(s) — see details below.");
                    if (result.Warnings.Count > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine("Details:");
                        foreach (string warn in result.Warnings)
                            sb.AppendLine("  • " + warn);
                    }
                    // Any warning, including a failed view refresh, switches the summary to the
                    // warning dialog.
                    if (result.Warnings.Count > 0)
                        VELVERENDialog.ShowWarning(sb.ToString(), "Convert to VELVEREN Route — Completed with Warnings");
                    else
                        VELVERENDialog.ShowSuccess(sb.ToString(), "Convert to VELVEREN Route — Done");
                });
            };

            // The form is locked and the bar shown before raising, since the operation runs only
            // when Revit next processes the external event.
            SetConverting(true);
            ShowProgress(0, "Waiting for Revit");
            ConvertToVelverenRouteEventHandler.Event?.Raise();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Selects the requested elements in the reference document, shows them and, when a
        /// focus point is given, zooms the active view around it.
        /// </summary>
        private sealed class ReferenceSelectionHandler : IExternalEventHandler
        {
            /// <summary>
            /// These fields are written on the UI thread and read in Execute on Revit's thread.
            /// </summary>
            internal Document Document;
            internal List<ElementId> Ids;
            /// <summary>
            /// Set once the form closes; Execute then ignores any request still queued.
            /// </summary>
            internal bool Closed;
            /// <summary>
            /// Optional point to zoom to; null means select only.
            /// </summary>
            internal XYZ Focus;

            public void Execute(UIApplication app)
            {
                // The request is copied and cleared first, so each raise is handled at most once
                // and an old request cannot replay.
                List<ElementId> ids = Ids;
                XYZ focus = Focus;
                Ids = null;
                Focus = null;

                UIDocument uidoc = app.ActiveUIDocument;
                // Nothing is selected when the form has closed, there is no request, or the active
                // document is not the reference document, since the ids belong to that document.
                if (Closed || ids == null || uidoc == null || Document == null || !Document.IsValidObject
                    || !uidoc.Document.Equals(Document))
                    return;

                // Deleted ids are filtered out before selecting; an empty list clears Revit's
                // selection.
                List<ElementId> existing = ids
                    .Where(id => Document.GetElement(id) != null)
                    .Distinct()
                    .ToList();
                uidoc.Selection.SetElementIds(existing);

                if (existing.Count > 0)
                {
                    try
                    {
                        uidoc.ShowElements(existing);
                    }
                    catch
                    {
                        // Showing the elements is best-effort.
                    }
                }

                if (focus != null)
                {
                    try
                    {
                        // The zoom applies to the open UI view that shows the active view; when
                        // none matches, nothing is zoomed.
                        UIView view = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
                        // The box extends 2 internal units (feet) from the focus point in each
                        // direction, a 4-foot cube around it.
                        XYZ halfSize = new XYZ(2, 2, 2);
                        view?.ZoomAndCenterRectangle(focus - halfSize, focus + halfSize);
                    }
                    catch
                    {
                        // Zooming is best-effort.
                    }
                }

                // The refresh runs even when nothing was shown, so the new selection is redrawn.
                uidoc.RefreshActiveView();
            }

            public string GetName()
            {
                // The name Revit uses for this external event handler.
                return "VELVEREN Convert reference row selection";
            }
        }
    }
}
