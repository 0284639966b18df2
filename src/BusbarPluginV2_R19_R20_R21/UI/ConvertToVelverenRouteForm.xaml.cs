/*
 * Converts a set of elements picked in Revit into a converted route, driven from a modeless WPF
 * window. The user picks reference elements, and the window lists their distinct types as mapping
 * rows and the route's free ends as end-module slots. Each row is then mapped to a product group
 * or module, and the route's parameters are chosen in a chain: target group, then material, amper,
 * busbar code, conductor and protection degree. Work that needs the Revit API goes through two
 * external events. The shared event handler receives a delegate for picking and converting. The
 * window's own ReferenceSelectionHandler selects and frames elements for a row or an end.
 * Re-entrancy flags keep the cascading combo-box refreshes from calling back into one another.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class ConvertToVelverenRouteForm : Window
    {
        #region Fields

        /// <summary>
        /// Kept for the window's lifetime; the constructor rejects null, so later code never checks
        /// it.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// One row per distinct reference type; bound to rowsGrid in OnLoaded and rebuilt after
        /// every successful pick or scope change.
        /// </summary>
        private readonly ObservableCollection<RefTypeRow> _rows = new ObservableCollection<RefTypeRow>();
        /// <summary>
        /// Free ends of the captured route, bound to endsGrid; each carries its own option list and
        /// selected end module.
        /// </summary>
        private readonly ObservableCollection<RouteEnd> _ends = new ObservableCollection<RouteEnd>();

        // All element ids currently captured for conversion + the ones the user
        // actually picked (to re-derive the other list after scope changes).
        private List<ElementId> _allElementIds = new List<ElementId>();
        /// <summary>
        /// Becomes the source for ScopeCombo_SelectionChanged; while it is empty, a scope change
        /// does nothing.
        /// </summary>
        private List<ElementId> _pickedElementIds = new List<ElementId>();

        // Parallel to the conductor names shown in conductorCombo.
        private readonly List<string> _conductorCodes = new List<string>();

        /// <summary>
        /// Filled with a document, ids and an optional focus point just before _selectionEvent is
        /// raised. Execute reads these fields and clears them, so each raise acts once.
        /// </summary>
        private readonly ReferenceSelectionHandler _selectionHandler = new ReferenceSelectionHandler();
        /// <summary>
        /// Created in the constructor and disposed when the window closes;
        /// RowsGrid_SelectionChanged and EndShowBtn_Click raise it.
        /// </summary>
        private readonly ExternalEvent _selectionEvent;
        /// <summary>
        /// Cancelled when the window closes, so a RAL fetch still in flight neither updates the
        /// closed window nor overwrites the shared store.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _ralCancellation = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Re-entrancy guard for RefreshEndOptions, which assigns each end's Selected and may
        /// trigger the end combos' change handler.
        /// </summary>
        private bool _refreshingEnds;
        /// <summary>
        /// Scope index (0 or 1) that the current rows were built with; restored into scopeCombo
        /// when a reload fails.
        /// </summary>
        private int _loadedScope;
        /// <summary>
        /// Set while the scope combo is reset programmatically, so ScopeCombo_SelectionChanged does
        /// not start another reload.
        /// </summary>
        private bool _restoringScope;
        /// <summary>
        /// Guard held while RefreshFittingOptions rebuilds row options and the target group combo;
        /// the combo change handlers return early while it is set.
        /// </summary>
        private bool _refreshingMappingOptions;
        /// <summary>
        /// Ensures the remote RAL list is requested only once, even if Loaded is raised again.
        /// </summary>
        private bool _ralOptionsStarted;

        /// <summary>
        /// Document the current ids were resolved in; set only after a successful build. It is
        /// compared with the active document before a reload without picking, before conversion and
        /// before highlighting.
        /// </summary>
        private Document _referenceDocument;

        #endregion

        #region Constructor

        /// <summary>
        /// The window is only constructed here; rows, ends and RAL options are filled from OnLoaded
        /// and later user actions.
        /// </summary>
        public ConvertToVelverenRouteForm(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            InitializeComponent();
            // One ExternalEvent per window, reused for every highlight request.
            _selectionEvent = ExternalEvent.Create(_selectionHandler);
            // Teardown order matters: cancelling stops the RAL continuation, and the Closed flag
            // plus null Ids make any highlight request already queued do nothing. After that the
            // event can be disposed.
            Closed += (sender, args) =>
            {
                _ralCancellation.Cancel();
                _selectionHandler.Closed = true;
                _selectionHandler.Ids = null;
                _selectionEvent.Dispose();
            };
            Loaded += OnLoaded;
        }

        #endregion

        #region Loading / reference selection

        /// <summary>
        /// Loaded can be raised more than once in a window's life. Grid bindings and the button
        /// state are reapplied every time, but the RAL fetch starts only the first time.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            rowsGrid.ItemsSource = _rows;
            endsGrid.ItemsSource = _ends;
            UpdateConvertButton();

            if (_ralOptionsStarted)
            {
                return;
            }
            _ralOptionsStarted = true;
            // Fills the combo at once from whatever the shared store already holds, so the user is
            // not blocked while the fresh list downloads.
            SetRalOptions(PluginDataStore.ProductRalCodes, null);
            LoadRalOptionsAsync();
        }

        /// <summary>
        /// Builds the RAL combo list with a leading entry whose Description is empty, meaning no
        /// RAL. After it come active entries with a non-blank description, ordered by SortOrder,
        /// then Id. When the current choice is absent from the new list, it is appended at the end
        /// so a reload never silently drops it. Example: with codes sorted as Ids 4, 2 and a
        /// selected Id 9 not among them, the list is blank, 4, 2, 9, and 9 stays selected.
        /// </summary>
        private void SetRalOptions(IEnumerable<ProductRalCode> options, ProductRalCode selected)
        {
            var source = new List<ProductRalCode> { new ProductRalCode { Description = string.Empty } };
            source.AddRange((options ?? Enumerable.Empty<ProductRalCode>())
                .Where(p => p != null && p.Status && !string.IsNullOrWhiteSpace(p.Description))
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.Id));

            // Identity is Id plus an ordinal Description match; a selection with an empty
            // description is treated as no selection.
            if (selected != null && !string.IsNullOrEmpty(selected.Description)
                && !source.Any(p => p.Id == selected.Id
                    && string.Equals(p.Description, selected.Description, StringComparison.Ordinal)))
            {
                source.Add(selected);
            }

            ralCombo.ItemsSource = source;
            // With no previous choice, or one that cannot be matched, the blank no-RAL entry is
            // selected.
            ralCombo.SelectedItem = selected == null
                ? source[0]
                : source.FirstOrDefault(p => p.Id == selected.Id
                    && string.Equals(p.Description, selected.Description, StringComparison.Ordinal)) ?? source[0];
        }

        /// <summary>
        /// async void, so every exception must be handled inside; a fault here would otherwise
        /// escape to the dispatcher.
        /// </summary>
        private async void LoadRalOptionsAsync()
        {
            try
            {
                var codes = await new ApiService().GetProductRalCodesAsync(_ralCancellation.Token);
                // The token may have been cancelled while the await completed normally; the closed
                // window must not be touched then.
                if (_ralCancellation.IsCancellationRequested)
                {
                    return;
                }
                // Stores the fresh list so later reads of PluginDataStore.ProductRalCodes get it,
                // then rebuilds the combo while keeping the user's current pick.
                PluginDataStore.ProductRalCodes = codes;
                SetRalOptions(codes, ralCombo.SelectedItem as ProductRalCode);
            }
            catch (OperationCanceledException) when (_ralCancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // A failure after the window closed is ignored; otherwise the list already shown
                // stays usable and the message only explains that it may be stale.
                if (_ralCancellation.IsCancellationRequested)
                {
                    return;
                }
                ralLoadMessage.Text = "RAL list could not be loaded. You can use the available list or continue without RAL.";
                ralLoadMessage.Visibility = Visibility.Visible;
            }
        }

        private void SelectRefBtn_Click(object sender, RoutedEventArgs e)
        {
            // Always asks Revit for a new pick; the current scope decides whether connected
            // elements are added.
            LoadReferenceSelection(pickAgain: true);
        }

        // Changing the scope re-derives the distinct-type list from the
        // elements the user already picked, without asking them to pick again.
        private void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the change raised while the XAML loads, the programmatic reset after a
            // failed reload, and any change made before anything was picked.
            if (!IsLoaded || _restoringScope || _pickedElementIds.Count == 0)
            {
                return;
            }
            LoadReferenceSelection(pickAgain: false);
        }

        // Hides the window and, in Revit's API context, optionally asks the
        // user to pick elements first; otherwise it recomputes rows/ends from
        // _pickedElementIds using the current scope. Either way the window is
        // shown again and its lists are refreshed.
        private void LoadReferenceSelection(bool pickAgain)
        {
            // Index 1 of the scope combo means connected elements are pulled in as well; any other
            // index means only the picked elements are used.
            bool includeConnected = scopeCombo.SelectedIndex == 1;
            // Remember what was already mapped by reference type so a scope change
            // (re-deriving the rows from the same picked elements) keeps the mapping.
            var previousMappings = _rows.ToDictionary(
                r => (r.Kind, r.TypeId.IntegerValue),
                r => r.SelectedOption);

            // Cancels any pending highlight, so it cannot select elements while the user is
            // picking.
            _selectionHandler.Ids = null;
            // The window is hidden so the user can pick in the Revit view; every path of the
            // delegate shows it again.
            Hide();
            // The delegate only runs when the shared handler executes after Event is raised.
            // Results are collected in locals and applied to the window in one Dispatcher.Invoke
            // at the end.
            ConvertToVelverenRouteEventHandler.Instance.Operation = uiApp =>
            {
                List<RefTypeRow> newRows = null;
                List<RouteEnd> newEnds = null;
                List<ElementId> allIds = null;
                List<ElementId> pickedIds = null;
                string error = null;
                try
                {
                    var uidoc = uiApp.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
                    var doc = uidoc.Document;

                    IList<Reference> picked = null;
                    try
                    {
                        // Without pickAgain, picked stays null and the earlier picked ids are
                        // reused instead.
                        if (pickAgain)
                        {
                            picked = uidoc.Selection.PickObjects(
                                ObjectType.Element,
                                "Pick one or more elements on the representative route, then click Finish.");
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Pressing Escape during the pick is not an error; picked stays null, so
                        // nothing is rebuilt and the window returns unchanged.
                        picked = null;
                    }

                    // A cancelled pick changes nothing.
                    if (!pickAgain || (picked != null && picked.Count > 0))
                    {
                        // A fresh pick replaces the saved ids; a scope change reuses a copy of
                        // them. Picking the same element twice yields one id.
                        pickedIds = pickAgain
                            ? picked.Select(r => r.ElementId).Distinct().ToList()
                            : _pickedElementIds.ToList();
                        // Ids kept from an earlier pick belong to the document they were picked in.
                        if (!pickAgain && (_referenceDocument == null || !_referenceDocument.IsValidObject
                            || !doc.Equals(_referenceDocument)))
                        {
                            // Thrown into the outer catch, which shows the message and restores
                            // the previous scope in the combo.
                            throw new InvalidOperationException(
                                "The active document is not the one the reference elements were picked in. Switch back to it or pick again.");
                        }

                        // Drop anything no longer resolvable (e.g. deleted since
                        // the last pick).
                        var resolved = pickedIds
                            .Select(id => doc.GetElement(id))
                            .Where(el => el != null)
                            .ToList();
                        // The ids kept are the resolved elements' own ids, so later scope changes
                        // start from elements that still exist.
                        pickedIds = resolved.Select(el => el.Id).Distinct().ToList();

                        // allIds receives every element to convert, which is more than the picked
                        // ones when includeConnected is true; the rows group these elements by
                        // type.
                        newRows = ConvertToVelverenRouteManager.BuildDistinctTypeRows(doc, resolved, out allIds, includeConnected);

                        // Recorded before the ends are found, so the document is remembered
                        // whenever rows were built; the UI lists are only replaced if this whole
                        // block succeeds.
                        _referenceDocument = doc;
                        // Free ends are searched across all captured ids, not just the picked
                        // ones.
                        newEnds = ConvertToVelverenRouteManager.FindRouteEnds(doc, allIds);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // Refresh the window's state back on its own (UI) thread.
                Dispatcher.Invoke(() =>
                {
                    // Shown first on every outcome, including a cancelled pick and a failure.
                    Show();
                    if (error != null)
                    {
                        // Puts the scope combo back to the scope the current rows belong to, under
                        // the guard so the reset does not trigger another reload.
                        _restoringScope = true;
                        try
                        {
                            scopeCombo.SelectedIndex = _loadedScope;
                        }
                        finally
                        {
                            _restoringScope = false;
                        }
                        VELVERENDialog.ShowError("Pick failed:\n\n" + error, "Convert to VELVEREN Route");
                        return;
                    }
                    // Null rows mean the pick was cancelled, so the window keeps its previous
                    // rows, ends and ids.
                    if (newRows == null)
                    {
                        return;
                    }

                    // Fields are replaced only here, on the window's thread, after a complete
                    // successful build.
                    _allElementIds = allIds ?? new List<ElementId>();
                    _pickedElementIds = pickedIds ?? new List<ElementId>();
                    // Records the scope these rows were built with, so a later failed reload can
                    // restore it.
                    _loadedScope = includeConnected ? 1 : 0;

                    _rows.Clear();
                    foreach (var r in newRows)
                    {
                        // Straight-run rows are offered only product groups whose Status is "1",
                        // sorted by name without regard to case; fitting rows get their options
                        // later from RefreshFittingOptions.
                        if (r.Kind == RefElementKind.StraightRun)
                        {
                            r.AvailableOptions = new ObservableCollection<MappingOption>(
                                PluginDataStore.MainProductGroups
                                    .Where(g => string.Equals(g.Status, "1", StringComparison.Ordinal))
                                    .OrderBy(g => g.ProductGroupName, StringComparer.OrdinalIgnoreCase)
                                    .Select(g => new MappingOption
                                    {
                                        Id = g.Id,
                                        DisplayName = g.ProductGroupName,
                                        IsProductGroup = true
                                    }));
                            // Restores an earlier mapping for the same kind and type only when an
                            // equal option exists in the new list; otherwise the row starts
                            // unmapped.
                            if (previousMappings.TryGetValue((r.Kind, r.TypeId.IntegerValue), out var selectedMapping))
                            {
                                r.SelectedOption = r.AvailableOptions.FirstOrDefault(o => o.Equals(selectedMapping));
                            }
                        }
                        _rows.Add(r);
                    }

                    // Must run after all straight-run rows are in place, because fitting options
                    // include modules of the groups chosen on those rows.
                    RefreshFittingOptions();
                    // Restored after the refresh, since RefreshFittingOptions replaces each
                    // fitting row's option list and only keeps selections that are already set.
                    foreach (var r in _rows.Where(r => r.Kind == RefElementKind.Fitting))
                    {
                        if (previousMappings.TryGetValue((r.Kind, r.TypeId.IntegerValue), out var selectedMapping))
                        {
                            r.SelectedOption = r.AvailableOptions.FirstOrDefault(o => o.Equals(selectedMapping));
                        }
                    }

                    _ends.Clear();
                    foreach (var end in newEnds ?? new List<RouteEnd>())
                    {
                        _ends.Add(end);
                    }
                    // Runs after the rows' mappings are restored, because whether a transformer is
                    // offered depends on what fitting rows map to.
                    RefreshEndOptions();

                    UpdateSummary();
                    UpdateConvertButton();
                });
            };
            ConvertToVelverenRouteEventHandler.Event?.Raise();
        }

        /// <summary>
        /// Example: 3 picked elements that expand to 10 in the connected scope over 4 types, one of
        /// which is 2 unclassified elements, give "3 picked · 10 to convert", "4 distinct type(s)."
        /// and a warning for 2 elements.
        /// </summary>
        private void UpdateSummary()
        {
            if (_rows.Count == 0)
            {
                refSummaryLabel.Text = "No reference elements selected yet.";
                return;
            }

            // Sums element counts, not rows, so an unclassified type holding several elements adds
            // all of them.
            int unclassified = _rows
                .Where(r => r.Kind == RefElementKind.Unclassified)
                .Sum(r => r.Count);

            string warning = unclassified > 0
                ? $"  ⚠ {unclassified} element(s) could not be classified."
                : "";

            refSummaryLabel.Text =
                $"{_pickedElementIds.Count} picked · {_allElementIds.Count} to convert\n" +
                $"{_rows.Count} distinct type(s)." + warning;
        }

        #endregion

        #region Mapping rows

        // Picking a reference type row selects and frames its elements in the
        // active view.
        private void RowsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Uses the last newly selected row. It does nothing while the window is hidden during
            // a pick or before any document is known.
            if (!(e.AddedItems.OfType<RefTypeRow>().LastOrDefault() is RefTypeRow row)
                || !IsVisible || _referenceDocument == null)
            {
                return;
            }
            // Execute checks that this is still the active document before selecting anything.
            _selectionHandler.Document = _referenceDocument;
            // A copy is handed over, so the row's own list is not shared with the handler.
            _selectionHandler.Ids = row.ElementIds.ToList();
            _selectionEvent?.Raise();
        }

        // Rebuilds every fitting row's available mappings: the active product
        // groups (only for fittings that can map to a duct) followed by the
        // modules of the groups chosen on the other rows - or, in a
        // fitting-only selection, of the chosen target group. A row keeps its
        // previous mapping when that is still offered.
        private void RefreshFittingOptions()
        {
            // Setting row options and the target group combo raises change handlers that would
            // call back in here; the guard stops that loop.
            if (_refreshingMappingOptions)
            {
                return;
            }
            _refreshingMappingOptions = true;
            try
            {
                // Groups chosen on any row count, including fitting rows mapped straight to a
                // group.
                var selectedGroupIds = _rows
                    .Where(r => r.SelectedOption?.IsProductGroup == true)
                    .Select(r => r.SelectedOption.Id)
                    .Distinct()
                    .ToList();

                bool fittingOnly = IsFittingOnlySelection;
                // Refreshed first, because in a fitting-only selection its chosen group is the
                // only source of module options.
                RefreshTargetGroupCombo(selectedGroupIds, fittingOnly);
                // Example: a fitting-only selection with target group 7 gives selectedGroupIds =
                // [7], so every fitting row is offered group 7's modules.
                if (fittingOnly && paramGroupCombo.SelectedItem is MappingOption target)
                {
                    selectedGroupIds.Add(target.Id);
                }

                // Hint texts follow the same fitting-only test, so the instructions always match
                // the options being built.
                mappingHint.Text = fittingOnly
                    ? "Straight two-port families can map to a product group (duct). For module targets, choose Target Group below."
                    : "Select product groups for straight references, including straight fitting families; select modules for bends and branches.";
                targetGroupHint.Text = fittingOnly
                    ? "Choose the VELVEREN product group for these modules. Its products will appear in the VELVEREN Equivalent lists above."
                    : "Only the groups selected on straight-run rows are offered here. Choose which group's parameters apply to the route.";

                // Modules of the selected groups, shared by every fitting row.
                var allFittingProductOptions = selectedGroupIds
                    .SelectMany(id => ConvertToVelverenRouteManager.GetModulesForGroup(id))
                    .GroupBy(p => p.Id)
                    .Select(g => g.First())
                    .OrderBy(p => p.ProductName, StringComparer.OrdinalIgnoreCase)
                    .Select(p => new MappingOption
                    {
                        Id = p.Id,
                        DisplayName = p.ProductName
                    })
                    .ToList();

                foreach (var row in _rows.Where(r => r.Kind == RefElementKind.Fitting))
                {
                    var previousMapping = row.SelectedOption;
                    var options = new List<MappingOption>();
                    // Only fittings flagged CanMapToDuct get product groups, and these come before
                    // the modules in their list.
                    if (row.CanMapToDuct)
                    {
                        options.AddRange(PluginDataStore.MainProductGroups
                            .Where(g => g.Status == "1")
                            .OrderBy(g => g.ProductGroupName)
                            .Select(g => new MappingOption
                            {
                                Id = g.Id,
                                DisplayName = g.ProductGroupName,
                                IsProductGroup = true
                            }));
                    }
                    options.AddRange(allFittingProductOptions);

                    // Each row gets its own collection, so a later change to one row's options
                    // does not alter another's.
                    row.AvailableOptions = new ObservableCollection<MappingOption>(options);
                    // An earlier mapping survives only if an equal option is still offered;
                    // otherwise the row becomes unmapped and Convert is disabled.
                    row.SelectedOption = options.FirstOrDefault(o => o.Equals(previousMapping));
                }
            }
            finally
            {
                _refreshingMappingOptions = false;
            }

            // Called after the guard is cleared, so the button reflects the final state of all
            // rows.
            UpdateConvertButton();
        }

        // Pure-fitting selections (fittings, no straight runs) have no
        // straight-run group to take the route's parameters from, so the user
        // chooses a target product group instead.
        private bool IsFittingOnlySelection
        {
            get
            {
                // Unclassified rows do not affect this test: fittings plus unclassified rows still
                // count as fitting-only.
                return _rows.Any(r => r.Kind == RefElementKind.Fitting)
                    && !_rows.Any(r => r.Kind == RefElementKind.StraightRun);
            }
        }

        private void MappingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshingMappingOptions)
            {
                return;
            }
            // Only a row's mapping combo can change the modules offered to fittings; other senders
            // skip straight to the end options.
            if ((sender as FrameworkElement)?.DataContext is RefTypeRow)
            {
                RefreshFittingOptions();
            }
            // End options are refreshed on every mapping change, since a fitting mapped to a
            // transformer module removes transformers from the ends.
            RefreshEndOptions();
            UpdateConvertButton();
        }

        // In fitting-only selections every active product group is offered;
        // otherwise only the groups chosen on the rows. A previously picked
        // group is kept when it is still offered.
        private void RefreshTargetGroupCombo(List<int> chosenGroupIds, bool fittingOnly)
        {
            // Non-fitting-only selections offer exactly the groups chosen on the rows, so a group
            // unused on every row cannot be the target.
            var options = PluginDataStore.MainProductGroups
                .Where(g => fittingOnly ? g.Status == "1" : chosenGroupIds.Contains(g.Id))
                .OrderBy(g => g.ProductGroupName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new MappingOption
                {
                    Id = g.Id,
                    DisplayName = g.ProductGroupName,
                    IsProductGroup = true
                })
                .ToList();

            int? prevSelectedId = (paramGroupCombo.SelectedItem as MappingOption)?.Id;
            paramGroupCombo.ItemsSource = options;
            // In a fitting-only selection nothing is preselected and the user must choose.
            // Otherwise the first offered group is taken when the old choice is gone.
            paramGroupCombo.SelectedItem = options.FirstOrDefault(o => prevSelectedId.HasValue && o.Id == prevSelectedId.Value)
                ?? (fittingOnly ? null : options.FirstOrDefault());
            // Called directly, because the target combo's change handler returns early while
            // RefreshFittingOptions holds its guard.
            PopulateMaterialCombo();
            PopulateConductorAndDegreeCombos();
        }

        private void ParamGroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshingMappingOptions)
            {
                return;
            }
            // Ends depend on the target group's end-module catalog, so they are refreshed before
            // anything else.
            RefreshEndOptions();
            if (IsFittingOnlySelection)
            {
                // In a fitting-only selection the target group also decides fitting modules;
                // RefreshFittingOptions rebuilds those and calls RefreshTargetGroupCombo, which
                // fills the parameter combos.
                RefreshFittingOptions();
                return;
            }
            PopulateMaterialCombo();
            PopulateConductorAndDegreeCombos();
            UpdateConvertButton();
        }

        private void PopulateMaterialCombo()
        {
            // Dependent combos are cleared first, so a group without specifications leaves nothing
            // stale behind.
            materialCombo.ItemsSource = null;
            amperCombo.ItemsSource = null;
            busbarCodeCombo.ItemsSource = null;

            string groupName = (paramGroupCombo.SelectedItem as MappingOption)?.DisplayName;
            if (string.IsNullOrEmpty(groupName))
            {
                return;
            }

            // Groups are matched by display name, not by id. Distinct is case-sensitive while
            // sorting ignores case, so materials differing only in case are listed separately.
            var materials = PluginDataStore.Specifications
                .Where(s => string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Material)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct()
                .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
                .ToList();
            materialCombo.ItemsSource = materials;
            if (materials.Count > 0)
            {
                materialCombo.SelectedIndex = 0;
            }
        }

        // Conductor configurations and protection degrees are fixed per product
        // group and read from the loaded group list; each defaults to its first
        // option. Conductor codes pair with the configurations by position.
        private void PopulateConductorAndDegreeCombos()
        {
            // Both lists are cleared together, keeping _conductorCodes aligned by index with the
            // combo's items.
            conductorCombo.ItemsSource = null;
            _conductorCodes.Clear();
            degreeCombo.ItemsSource = null;

            int? groupId = (paramGroupCombo.SelectedItem as MappingOption)?.Id;
            // With no group chosen, groupId is null and no group matches, so both combos stay
            // empty.
            var group = PluginDataStore.MainProductGroups.FirstOrDefault(g => g.Id == groupId);
            if (group is null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(group.Configurations))
            {
                var conductorNames = group.Configurations.Split(',');
                // Codes are paired by position and missing codes become empty strings. Example:
                // Configurations "A, B, C" with ConductorCodes "1,2" gives names A, B, C and codes
                // "1", "2", "".
                var conductorCodeArray = (group.ConductorCodes ?? string.Empty).Split(',');
                var names = new List<string>();
                for (int i = 0; i < conductorNames.Length; i++)
                {
                    names.Add(conductorNames[i].Trim());
                    // Blank names are kept, unlike degrees, so positions in both lists stay
                    // aligned.
                    _conductorCodes.Add(i < conductorCodeArray.Length ? conductorCodeArray[i].Trim() : string.Empty);
                }

                conductorCombo.ItemsSource = names;
                if (names.Count > 0)
                {
                    conductorCombo.SelectedIndex = 0;
                }
            }

            if (!string.IsNullOrWhiteSpace(group.ProtectionDegree))
            {
                // Empty pieces are dropped. Example: "IP55,,IP65 " becomes IP55, IP65.
                var degrees = group.ProtectionDegree.Split(',')
                    .Select(d => d.Trim())
                    .Where(d => d.Length > 0)
                    .ToList();

                degreeCombo.ItemsSource = degrees;
                if (degrees.Count > 0)
                {
                    degreeCombo.SelectedIndex = 0;
                }
            }
        }

        private void MaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Amper and busbar code depend on the material, so they are cleared before being
            // rebuilt.
            amperCombo.ItemsSource = null;
            busbarCodeCombo.ItemsSource = null;

            string groupName = (paramGroupCombo.SelectedItem as MappingOption)?.DisplayName;
            string material = materialCombo.SelectedItem as string;
            if (!string.IsNullOrEmpty(groupName) && !string.IsNullOrEmpty(material))
            {
                // Ampers sort by numeric value, read with the invariant culture; text that does
                // not parse goes last. Example: "1000", "630", "n/a" sort as 630, 1000, n/a.
                var amperValues = PluginDataStore.Specifications
                    .Where(s => string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(s.Material, material, StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.Amper)
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .Distinct()
                    .OrderBy(a => double.TryParse(a, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : double.MaxValue)
                    .ToList();
                amperCombo.ItemsSource = amperValues;
                if (amperValues.Count > 0)
                {
                    amperCombo.SelectedIndex = 0;
                }
            }

            UpdateConvertButton();
        }

        private void AmperCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each amper change rebuilds the busbar codes, which are keyed by group, material and
            // amper together.
            PopulateBusbarCodeCombo();
            UpdateConvertButton();
        }

        private void PopulateBusbarCodeCombo()
        {
            busbarCodeCombo.ItemsSource = null;

            string groupName = (paramGroupCombo.SelectedItem as MappingOption)?.DisplayName;
            string material = materialCombo.SelectedItem as string;
            string amper = amperCombo.SelectedItem as string;
            // All three keys are needed; while any is missing the busbar code list stays empty and
            // Convert stays disabled.
            if (string.IsNullOrEmpty(groupName) || string.IsNullOrEmpty(material) || string.IsNullOrEmpty(amper))
            {
                return;
            }

            // Same name-based matching as the other specification lookups, ignoring case on all
            // three keys.
            var codes = PluginDataStore.Specifications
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
            {
                busbarCodeCombo.SelectedIndex = 0;
            }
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

        private void UpdateConvertButton()
        {
            // Every classified row needs a mapping (unclassified rows are left untouched) and all
            // six parameter combos need a value. RAL is optional.
            bool allMapped = _rows.Count > 0
                && _rows.Where(r => r.Kind != RefElementKind.Unclassified).All(r => r.SelectedOption != null);
            bool paramsPicked = paramGroupCombo.SelectedItem != null
                && materialCombo.SelectedItem != null
                && amperCombo.SelectedItem != null
                && busbarCodeCombo.SelectedItem != null
                && conductorCombo.SelectedItem != null
                && degreeCombo.SelectedItem != null;
            // Example: two mapped rows and one unmapped unclassified row, with all six parameter
            // combos filled, enable Convert. With no rows at all it stays disabled.
            convertBtn.IsEnabled = allMapped && paramsPicked;
        }

        // Offers each free end the end modules of the chosen target group.
        private void RefreshEndOptions()
        {
            // Assigning Selected below can raise EndModuleCombo_SelectionChanged, which queues
            // another refresh; the flag makes nested calls return at once.
            if (_refreshingEnds)
            {
                return;
            }
            _refreshingEnds = true;
            try
            {
                var chosenGroup = paramGroupCombo.SelectedItem as MappingOption;
                // With no target group, the catalog is empty and each end offers only the None
                // entry.
                var catalog = chosenGroup == null
                    ? new List<BusbarPluginProduct>()
                    : ConvertToVelverenRouteManager.GetEndModulesForGroup(chosenGroup.Id);

                // A transformer is offered only while no fitting row maps to one
                // and no other end has one selected.
                bool hasTransformerRow = _rows.Any(r => r.Kind == RefElementKind.Fitting
                    && r.SelectedOption != null
                    && !r.SelectedOption.IsProductGroup
                    && ConvertToVelverenRouteManager.ClassifyEndModule(
                        PluginDataStore.Products.FirstOrDefault(p => p.Id == r.SelectedOption.Id))
                    == EndModuleKind.Transformer);

                // 'None' leaves a free end open.
                foreach (var end in _ends)
                {
                    // Another end holding a transformer hides transformers from this end, but not
                    // from the end that holds one, so that end keeps its choice. Example: ends A
                    // and B with A on a transformer: B's list has no transformers while A's still
                    // does.
                    bool transformerTaken = hasTransformerRow
                        || _ends.Any(other => !ReferenceEquals(other, end)
                            && other.Selected?.Kind == EndModuleKind.Transformer);
                    // The None entry has no ProductId and is always first, so options[0] is always
                    // a valid fallback.
                    var options = new ObservableCollection<EndModuleOption>
                    {
                        new EndModuleOption { DisplayName = "— None —" }
                    };
                    foreach (var product in catalog)
                    {
                        // Each entry is prefixed by its classified kind: Panel, Transformer, or
                        // End for anything else.
                        var kind = ConvertToVelverenRouteManager.ClassifyEndModule(product);
                        if (kind == EndModuleKind.Transformer && transformerTaken)
                        {
                            continue;
                        }
                        options.Add(new EndModuleOption
                        {
                            ProductId = product.Id,
                            Kind = kind,
                            DisplayName = (kind == EndModuleKind.Panel ? "Panel · "
                                : kind == EndModuleKind.Transformer ? "Transformer · "
                                : "End · ") + product.ProductName
                        });
                    }
                    // A None choice keeps a null ProductId, which matches the new None entry; a
                    // product that is no longer offered also falls back to None.
                    var keep = end.Selected?.ProductId;
                    end.Options = options;
                    end.Selected = options.FirstOrDefault(o => o.ProductId == keep) ?? options[0];
                }

                // The empty text says why there are no ends: nothing picked yet, or a route
                // without free ends.
                endsEmptyText.Visibility = _ends.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                endsEmptyText.Text = _rows.Count == 0
                    ? "Select reference elements to list the route's free ends."
                    : "The selected route has no free ends.";
            }
            finally
            {
                _refreshingEnds = false;
            }
        }

        // Deferred so the cell's binding has committed the new choice before
        // the other ends' options are re-evaluated.
        private void EndModuleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshingEnds)
            {
                return;
            }
            // Queued on the dispatcher instead of run at once, which the comment above explains.
            Dispatcher.BeginInvoke((Action)RefreshEndOptions);
        }

        private void EndShowBtn_Click(object sender, RoutedEventArgs e)
        {
            // The RouteEnd comes from the button's DataContext, that is the grid row it sits in.
            if (!(sender is FrameworkElement fe) || !(fe.DataContext is RouteEnd end)
                || _referenceDocument == null)
            {
                return;
            }
            _selectionHandler.Document = _referenceDocument;
            // The focus point makes Execute zoom to the end after selecting its element.
            _selectionHandler.Focus = end.Point;
            _selectionHandler.Ids = new List<ElementId> { end.ElementId };
            _selectionEvent?.Raise();
        }

        #endregion

        #region Progress

        // Updates run on the window's thread and flush the dispatcher so the
        // progress is drawn while Revit is busy converting.
        private void ShowProgress(double percent, string stage)
        {
            // Calls from another thread are marshalled to the window's dispatcher and re-enter
            // this method there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowProgress(percent, stage));
                return;
            }
            progressPanel.Visibility = Visibility.Visible;
            convertProgress.Value = percent;
            progressPercent.Text = $"{percent:0}%";
            progressStage.Text = stage;
            // Invoke at Background priority returns only after the dispatcher has handled queued
            // work of higher priority, such as layout and rendering.
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        /// <summary>
        /// While converting, picking, closing and converting again are disabled. Afterwards the
        /// progress panel is hidden and Convert is re-evaluated rather than simply enabled.
        /// </summary>
        private void SetConverting(bool converting)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetConverting(converting));
                return;
            }
            selectRefBtn.IsEnabled = !converting;
            closeBtn.IsEnabled = !converting;
            if (converting)
            {
                convertBtn.IsEnabled = false;
            }
            else
            {
                progressPanel.Visibility = Visibility.Collapsed;
                UpdateConvertButton();
            }
        }

        #endregion

        #region Convert

        private void ConvertBtn_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here even though UpdateConvertButton disables the button in the same
            // case.
            if (_rows.Any(r => r.Kind != RefElementKind.Unclassified && r.SelectedOption == null))
            {
                VELVERENDialog.ShowWarning("Every row needs an VELVEREN equivalent selected before converting.", "Convert to VELVEREN Route");
                return;
            }

            // The group's display name is what the specification and height tables are keyed by.
            string groupName = (paramGroupCombo.SelectedItem as MappingOption)?.DisplayName;
            string material = materialCombo.SelectedItem as string;
            string amper = amperCombo.SelectedItem as string;
            string busbarCode = busbarCodeCombo.SelectedItem as string;
            string conductor = conductorCombo.SelectedItem as string;
            string degree = degreeCombo.SelectedItem as string;
            if (paramGroupCombo.SelectedItem == null || material == null || amper == null
                || busbarCode == null || conductor == null || degree == null)
            {
                VELVERENDialog.ShowWarning("Pick the target group, material, amper, busbar code, conductor count and protection degree before converting.", "Convert to VELVEREN Route");
                return;
            }

            // Width comes from the matching specification (group + material +
            // amper + busbar code), Height from the product height of the group
            // and the chosen conductor code; both stay blank without a match.
            var spec = PluginDataStore.Specifications.FirstOrDefault(s =>
                string.Equals(s.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Material, material, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Amper, amper, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.BusbarCode, busbarCode, StringComparison.OrdinalIgnoreCase));
            // The conductor code is taken by the combo's index from the parallel list; a missing
            // or out-of-range index gives an empty code, so no height matches.
            int ci = conductorCombo.SelectedIndex;
            string conductorCode = ci >= 0 && ci < _conductorCodes.Count ? _conductorCodes[ci] : string.Empty;
            var productHeight = PluginDataStore.ProductHeights.FirstOrDefault(h =>
                string.Equals(h.ProductGroupName, groupName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(h.Conductor, conductorCode, StringComparison.OrdinalIgnoreCase));

            // The line name ends with the time of day: converting at 14:05:09 gives "Converted
            // Route 140509". Painted is always false here; RAL is the chosen description, empty
            // for the blank entry and null without a selection.
            var combo = new CombinationEntry
            {
                LineName = "Converted Route " + DateTime.Now.ToString("HHmmss"),
                ProductGroupName = groupName,
                Material = material,
                Amper = amper,
                BusbarCode = busbarCode,
                Conductor = conductor,
                ProtectionDegree = degree,
                Width = spec?.Width ?? string.Empty,
                Height = productHeight?.BusbarHeight ?? string.Empty,
                Painted = false,
                RalDescription = (ralCombo.SelectedItem as ProductRalCode)?.Description
            };

            // Counts every row mapped to a group, straight runs and duct-capable fittings alike,
            // by element count.
            int plainElements = _rows.Where(r => r.SelectedOption?.IsProductGroup == true).Sum(r => r.Count);
            // Only fittings mapped to a module count here, so no row is counted in both totals.
            // Example: 6 straight elements plus 2 fittings on a group and 3 on modules give 8 and
            // 3, and the dialog reports 11 deletions.
            int fittings = _rows.Where(r => r.Kind == RefElementKind.Fitting && r.SelectedOption?.IsProductGroup == false)
                .Sum(r => r.Count);
            int unclassified = _rows.Where(r => r.Kind == RefElementKind.Unclassified).Sum(r => r.Count);
            // Ends left on None have no ProductId and are not counted.
            int endModules = _ends.Count(end => end.Selected?.ProductId != null);

            var answer = VELVERENDialog.ShowChoice(
                $"This deletes {plainElements + fittings} placeholder element(s) and creates the real VELVEREN equivalents in their place " +
                $"({plainElements} straight run(s), {fittings} fitting(s))." +
                (!string.IsNullOrEmpty(combo.RalDescription) ? $"\n\nRAL: {combo.RalDescription}" : "") +
                (unclassified > 0 ? $"\n\n{unclassified} unclassified element(s) will be left untouched." : "") +
                (endModules > 0 ? $"\n\n{endModules} module(s) will be placed at the route's free ends." : "") +
                "\n\nThis cannot be undone except via Revit's own Undo. Continue?",
                "Convert to VELVEREN Route",
                "Convert",
                "Cancel",
                "",
                VELVERENDialog.DialogType.Question);
            // Anything other than the Convert choice leaves the model and the window unchanged.
            if (answer != VELVERENDialog.DialogResult.Yes)
            {
                return;
            }

            // Drops any pending highlight, so it cannot run during the conversion.
            _selectionHandler.Ids = null;

            // Snapshots are taken here, so later edits in the window do not change what the queued
            // operation converts.
            var rowsSnapshot = _rows.ToList();
            // Each request is the end element's id as a long, its port id and the chosen product
            // id.
            var endRequests = _ends
                .Where(end => end.Selected?.ProductId != null)
                .Select(end => ((long)end.ElementId.IntegerValue, end.PortId, end.Selected.ProductId.Value))
                .ToList();

            // Runs when the shared handler executes. Every early exit calls SetConverting(false),
            // since the buttons were disabled before Event was raised.
            ConvertToVelverenRouteEventHandler.Instance.Operation = uiApp =>
            {
                // Without an active document the run ends quietly, with no message.
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    SetConverting(false);
                    return;
                }
                // The captured ids belong to the document the reference elements were picked in.
                if (_referenceDocument == null || !_referenceDocument.IsValidObject
                    || !doc.Equals(_referenceDocument))
                {
                    // The captured ids and the end element ids are only valid in the document they
                    // came from.
                    SetConverting(false);
                    VELVERENDialog.ShowError(
                        "The active document is not the one the reference elements were picked in. Switch back to it and convert again.",
                        "Convert to VELVEREN Route");
                    return;
                }

                // Progress reports from the conversion go to ShowProgress, which marshals to the
                // window's thread when needed.
                var result = new ConversionResult { Progress = ShowProgress };
                result.EndModuleRequests.AddRange(endRequests);
                result.Report(1, "Preparing");

                try
                {
                    // Built before any transaction starts. When there are reductions, the user
                    // must confirm them in a modal dialog owned by this window; cancelling ends
                    // the run without touching the model.
                    result.ReductionPlan = ConvertedRouteReductionPlan.Build(
                        doc, rowsSnapshot, combo);
                    if (result.ReductionPlan.Reductions.Count > 0
                        && new ConvertedRouteReductionForm(result.ReductionPlan)
                        {
                            Owner = this
                        }.ShowDialog() != true)
                    {
                        SetConverting(false);
                        return;
                    }
                }
                catch (Exception configurationEx)
                {
                    // An error while building the reduction plan stops the run before any
                    // transaction opens, so nothing has been changed.
                    SetConverting(false);
                    VELVERENDialog.ShowError(configurationEx.Message,
                        "Convert to VELVEREN — Reduction configuration");
                    return;
                }

                // Runs before the transaction group, so it is not part of the undo step and its
                // effects stay even if the conversion is rolled back.
                ConvertToVelverenRouteManager.RegisterModuleFamilies(
                    uiApp.Application, rowsSnapshot, combo, result);

                string error = null;
                // Stays empty when conversion fails; otherwise it maps each verified RAL value to
                // the number of elements it was verified on.
                var verifiedRalCounts = new Dictionary<string, int>();

                // The conversion transaction and its verification run inside one
                // transaction group, assimilated so Undo shows a single step.
                using (var group = new TransactionGroup(doc, "VELVEREN - Verified Route Conversion"))
                {
                    group.Start();
                    using (var transaction = new Transaction(doc, "VELVEREN - Convert to Route"))
                    {
                        transaction.Start();
                        var failureOptions = transaction.GetFailureHandlingOptions();
                        // A failures preprocessor is attached to the conversion transaction, so
                        // model failures raised while it commits go through
                        // ConvertVelverenFailureLogger.
                        failureOptions.SetFailuresPreprocessor(new ConvertVelverenFailureLogger());
                        transaction.SetFailureHandlingOptions(failureOptions);
                        try
                        {
                            // The returned result replaces the local one; it keeps the progress
                            // callback and end requests that were added earlier.
                            result = ConvertToVelverenRouteManager.ConvertRoute(
                                doc, rowsSnapshot, combo, result);
                            result.Report(95, "Saving to the model");

                            // Commit can return a status other than Committed instead of throwing;
                            // that case is turned into an error, so the group is rolled back.
                            var status = transaction.Commit();
                            if (status != TransactionStatus.Committed)
                            {
                                throw new InvalidOperationException(
                                    "Conversion transaction was not committed: " + status);
                            }

                            // Verification runs after the commit but still inside the group, so an
                            // exception here rolls back the group and undoes the committed
                            // conversion.
                            result.ConnectionVerifier.Verify(doc);
                            verifiedRalCounts = ConvertToVelverenRouteManager.VerifyRalParameters(
                                doc, result, combo);
                            result.Report(99, "Final checks");
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            // After a successful commit the transaction has ended, so this
                            // rollback applies only to failures before the commit.
                            if (transaction.HasStarted() && !transaction.HasEnded())
                            {
                                transaction.RollBack();
                            }
                        }
                    }

                    if (error == null)
                    {
                        try
                        {
                            // Assimilate merges the group's transactions into one undo step; a
                            // status other than Committed is treated as failure.
                            var groupStatus = group.Assimilate();
                            if (groupStatus != TransactionStatus.Committed)
                            {
                                throw new InvalidOperationException(
                                    "Conversion group was not committed: " + groupStatus);
                            }
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            if (group.GetStatus() == TransactionStatus.Started)
                            {
                                group.RollBack();
                            }
                        }
                    }
                    else if (group.GetStatus() == TransactionStatus.Started)
                    {
                        // Any failure rolls back the whole group, so the model goes back to its
                        // state before the conversion.
                        group.RollBack();
                    }

                    if (error == null)
                    {
                        try
                        {
                            // A failed redraw does not undo a committed conversion; it is only
                            // reported as a warning.
                            uiApp.ActiveUIDocument.RefreshActiveView();
                        }
                        catch (Exception)
                        {
                            result.Warnings.Add(
                                "Conversion completed, but the active view could not be refreshed. Reopen the view to redraw the converted route.");
                        }
                    }
                }

                // Both outcomes are reported on the window's thread. On failure the window stays
                // open with its choices intact.
                Dispatcher.Invoke(() =>
                {
                    if (error != null)
                    {
                        SetConverting(false);
                        VELVERENDialog.ShowError("Conversion failed:\n\n" + error, "Convert to VELVEREN Route");
                        return;
                    }

                    // The window closes before the summary is shown; the summary dialog does not
                    // depend on it.
                    ShowProgress(100, "Done");
                    Close();
                    var sb = new StringBuilder();
                    sb.AppendLine($"Created {result.DuctsCreated} straight run element(s) and {result.FittingsCreated} fitting(s).");
                    if (result.ShortConnectorsBridged > 0)
                    {
                        sb.AppendLine($"Replaced {result.ShortConnectorsBridged} short connector(s) with verified direct connections.");
                    }
                    // The RAL lines are sorted by value with ordinal comparison, so the order does
                    // not depend on the culture.
                    sb.AppendLine($"Deleted {result.ElementsDeleted} placeholder element(s).");
                    // One line per verified RAL value with its own count.
                    foreach (var kv in verifiedRalCounts.OrderBy(r => r.Key, StringComparer.Ordinal))
                    {
                        sb.AppendLine($"{kv.Key}: verified on {kv.Value} converted element(s).");
                    }
                    // Each summary line after this is added only when its count is non-zero.
                    sb.AppendLine($"Verified connections within converted selection: {result.ConnectionsVerified} / {result.ConnectionsExpected}.");
                    if (result.BoundariesReconnected + result.BoundariesLeftOpen > 0)
                    {
                        sb.AppendLine($"Connections to unselected neighbors: {result.BoundariesReconnected} reconnected, {result.BoundariesLeftOpen} left open.");
                    }
                    if (result.BranchesAligned > 0)
                    {
                        sb.AppendLine($"Aligned {result.BranchesAligned} detached branch(es) to fitting junctions; branch endpoints moved with their branch.");
                    }
                    if (result.Skipped > 0)
                    {
                        sb.AppendLine($"Skipped {result.Skipped} element(s) — see details below.");
                    }
                    if (result.Warnings.Count > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine("Details:");
                        foreach (var w in result.Warnings) sb.AppendLine("  • " + w);
                    }

                    // Any warning, including a failed view refresh, makes the summary show as a
                    // warning instead of a success.
                    if (result.Warnings.Count > 0)
                    {
                        VELVERENDialog.ShowWarning(sb.ToString(), "Convert to VELVEREN Route — Completed with Warnings");
                    }
                    else
                    {
                        VELVERENDialog.ShowSuccess(sb.ToString(), "Convert to VELVEREN Route — Done");
                    }
                });
            };
            // The buttons are disabled and progress starts at 0 before the event is raised, so the
            // window already shows the wait while Revit picks up the request.
            SetConverting(true);
            ShowProgress(0, "Waiting for Revit");
            ConvertToVelverenRouteEventHandler.Event?.Raise();
        }

        #endregion

        #region Misc

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Helpers

        // Selects and frames the elements of a row or route end in the active
        // view; raised through the window's own ExternalEvent.
        private sealed class ReferenceSelectionHandler : IExternalEventHandler
        {
            /// <summary>
            /// Plain fields set from the window and read when Execute runs; no lock guards them.
            /// </summary>
            public Autodesk.Revit.DB.Document Document;
            public List<ElementId> Ids;
            /// <summary>
            /// Set when the window closes, so a request raised earlier does nothing.
            /// </summary>
            public bool Closed;
            public XYZ Focus;

            public void Execute(UIApplication app)
            {
                // Local copies are taken and the fields cleared first, so a request is used once
                // even if the event is raised again.
                var ids = Ids;
                var focus = Focus;
                Ids = null;
                Focus = null;

                // Nothing is selected unless the handler's document is still valid and is the
                // active one.
                var uidoc = app.ActiveUIDocument;
                if (Closed || ids == null || uidoc == null || Document == null
                    || !Document.IsValidObject || !uidoc.Document.Equals(Document))
                {
                    return;
                }

                // Ids of deleted elements are dropped and duplicates removed; an empty result
                // clears Revit's selection.
                var valid = ids.Where(id => Document.GetElement(id) != null).Distinct().ToList();
                uidoc.Selection.SetElementIds(valid);
                if (valid.Count > 0)
                {
                    // Errors from ShowElements are ignored, so selecting still works when framing
                    // fails.
                    try { uidoc.ShowElements(valid); } catch { }
                }

                // When a point is requested, zoom and center the active view
                // closely around it.
                if (focus != null)
                {
                    try
                    {
                        var view = uidoc.GetOpenUIViews()
                            .FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
                        // Revit's internal length unit is the foot, so this frames a box 4 feet
                        // across on each axis, centered on the point.
                        var half = new XYZ(2, 2, 2);
                        view?.ZoomAndCenterRectangle(focus - half, focus + half);
                    }
                    catch { }
                }
                // Redraws even when no point was given, so the new selection shows at once.
                uidoc.RefreshActiveView();
            }

            public string GetName() => "VELVEREN Convert reference row selection";
        }

        #endregion
    }
}
