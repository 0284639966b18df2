using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using BusbarPluginV2_R19_R20_R21.UI;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.Core;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.Globalization;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    public class BusbarProductPlaceHandler : IExternalEventHandler
    {
        /// <summary>
        /// There is one shared handler. Its placement state is static, so all callers share one
        /// chain.
        /// </summary>
        public static readonly BusbarProductPlaceHandler Instance = new BusbarProductPlaceHandler();
        public static ExternalEvent Event { get; set; }

        // ── Modular-placement timing ──
        // _modularTimer runs while placements are happening and is flushed on ResetChain.
        // _modularGroupName remembers which product group is being timed so the group-switch
        // hook can credit the right group with the time spent before the toggle.
        private static readonly System.Net.Http.HttpClient _downloadClient = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(60) };

        private static readonly System.Diagnostics.Stopwatch _modularTimer = new System.Diagnostics.Stopwatch();
        private static string _modularGroupName;

        // Face areas (internal units) used to tell current-carrying and neutral faces apart.
        private const double CurrentFaceArea    = 0.001217206821997;
        /// <summary>
        /// Both neutral areas are treated as neutral faces, with a tolerance of 1e-6 when compared.
        /// </summary>
        private const double NeutralFaceArea    = 0.000845282515275903;
        private const double NeutralFaceAreaAlt = 0.000717594027780672;


        public BusbarPluginProduct SelectedProduct { get; set; }
        public BusbarPluginProductsDockablePaneModulCodes SelectedModulCode { get; set; }

        // Placement mode flags — both default to the "normal" behavior.
        public bool SkipCombinationParameters { get; set; } = false;
        public bool IsStandalonePlacement { get; set; } = false;

        /// <summary>
        /// InvalidElementId resolves to no level in Execute, so the module is placed at the picked
        /// point as is.
        /// </summary>
        public Autodesk.Revit.DB.ElementId StandaloneLevelId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public double StandaloneElevationMm { get; set; }

        /// <summary>
        /// The anchor is static and survives between runs until ResetChain or a new anchor replaces
        /// it.
        /// </summary>
        public static Element LastPlacedElement { get; private set; }
        public static Connector LastOpenConnector { get; private set; }

        public static void ResetChain()
        {
            // Flush any running draw timer BEFORE clearing the group name.
            try
            {
                // The elapsed time is logged with the group name captured at the start, so it must
                // be read before the name is cleared.
                if (_modularTimer.IsRunning)
                {
                    _modularTimer.Stop();
                    UsageLogService.LogDrawTime(_modularTimer.Elapsed, _modularGroupName, null);
                }
            }
            catch { }
            _modularTimer.Reset();
            _modularGroupName = null;

            // Clear highlight from previous element
            if (_highlightedElementId != null &&
                RevitContext.ActiveDoc != null)
            {
                try
                {
                    // Resetting the colour changes the document, so it needs its own transaction.
                    // Failures are swallowed and the id is dropped anyway.
                    using (Transaction t = new Transaction(RevitContext.ActiveDoc, "VELVEREN - Clear Highlight"))
                    {
                        t.Start();
                        Element prev = RevitContext.ActiveDoc.GetElement(_highlightedElementId);
                        if (prev != null)
                            RevitHelper.ResetElementColor(RevitContext.ActiveDoc, prev);
                        t.Commit();
                    }
                }
                catch { }
                _highlightedElementId = null;
            }

            LastPlacedElement = null;
            LastOpenConnector = null;
            _currentLineId = null;
            _currentLineName = null;
            // Numbering restarts at 1 for the next chain.
            _currentPartNumber = 1;
            _referenceNumberCounter = 1;
            _assignedFingerprints.Clear();

            // The start modules are enabled again, since with no anchor the next PLACE starts a
            // new chain.
            try { UI.BusbarRoutingPane.Instance.SetStartModulesEnabled(true); } catch { }
        }

        /// <summary>
        /// Seeds LastPlacedElement + LastOpenConnector from an externally-created or
        /// externally-selected element so subsequent PLACE calls continue automatically.
        /// Re-syncs numbering from the element's chain and disables the start modules.
        /// </summary>
        public static void SetChain(Document doc, Element element, Connector connector)
        {
            LastPlacedElement = element;
            LastOpenConnector = connector;
            // The counters continue from the chain's highest PCn and Reference Number, unlike
            // SetChainForInsert.
            SyncNumberingFromExistingChain(doc, element);
            try { UI.BusbarRoutingPane.Instance.SetStartModulesEnabled(false); } catch { }
        }

        /// <summary>
        /// Sets the chain anchor WITHOUT rescanning the placed chain's numbering,
        /// so the running counters keep going and each inserted module gets its own number.
        /// </summary>
        internal static void SetChainForInsert(Element element, Connector connector)
        {
            LastPlacedElement = element;
            LastOpenConnector = connector;
            try { UI.BusbarRoutingPane.Instance.SetStartModulesEnabled(false); } catch { }
        }

        /// <summary>
        /// Sequentially re-numbers PCn / Reference Number / Position across a component's entire
        /// connected chain, then rebuilds the in-memory counters from the result.
        /// </summary>
        internal static void RenumberEntireChain(Document doc, FamilyInstance anyElement)
        {
            if (anyElement == null || doc == null) return;

            var all = RevitHelper.GetAllConnectedElements(anyElement, false)
                .OfType<FamilyInstance>()
                .ToList();
            if (!all.Any()) return;

            // ── Find an anchor — prefer a Start module ──
            var startModulNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var startCatIds = new HashSet<int>(
                PluginDataStore.DockablePaneCategories
                    .Where(c => c.CategoryName?.IndexOf("Start", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(c => c.Id));
            foreach (var m in PluginDataStore.DockablePaneModulCodes
                .Where(m => m.DockablePaneCategoryId.HasValue
                         && startCatIds.Contains(m.DockablePaneCategoryId.Value)
                         && !string.IsNullOrWhiteSpace(m.ModulName)))
            {
                startModulNames.Add(m.ModulName);
            }

            // A Start module is found by its REF value matching a modul name from a category whose
            // name contains "Start", compared case-insensitively.
            FamilyInstance anchor = all.FirstOrDefault(fi =>
            {
                string r = fi.Get(BusbarParameter.Ref)?.AsString();
                return r != null && startModulNames.Contains(r);
            });
            if (anchor == null)
            {
                // Without a Start module the walk begins at the lowest PCn. Elements without a
                // readable PCn sort last as int.MaxValue.
                anchor = all
                    .OrderBy(fi =>
                    {
                        var p = fi.Get(BusbarParameter.VelverenPcn);
                        if (p == null) return int.MaxValue;
                        // PCn may be stored as text or as an integer, so both are read through the
                        // same string parse.
                        if (!int.TryParse(p.StorageType == StorageType.String ? p.AsString() : p.AsInteger().ToString(), out int v))
                            return int.MaxValue;
                        return v;
                    })
                    .FirstOrDefault();
            }
            if (anchor == null) return;

            // The walk follows one unvisited neighbour at a time from the anchor, so the numbering
            // order is the path order. Elements off that path follow in connection order.
            var ordered = TraverseChainOrdered(anchor);
            ordered.AddRange(all.Where(fi => !ordered.Any(o => o.Id == fi.Id)).ToList());

            using (Transaction t = new Transaction(doc, "VELVEREN - Renumber Chain"))
            {
                t.Start();

                // A Reference Number goes to each new fingerprint in walk order, and repeats reuse
                // it. Example: fingerprints A, B, A, C get 1, 2, 1, 3.
                var refToNumber = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int pcn = 1;
                int groupCounter = 1;
                foreach (var fi in ordered)
                {
                    // PCn is written for every element, including those whose fingerprint is
                    // skipped below, so PCn always runs 1..N over the walked chain.
                    SetParam(fi, BusbarParameter.VelverenPcn.ApiName(), pcn.ToString());
                    pcn++;

                    string fp = BuildReferenceFingerprint(fi);
                    if (string.IsNullOrEmpty(fp)) continue;

                    int num;
                    if (!refToNumber.TryGetValue(fp, out num))
                    {
                        num = groupCounter++;
                        refToNumber[fp] = num;
                    }

                    SetParam(fi, BusbarParameter.ReferenceNumber.ApiName(), num.ToString());
                    SetParam(fi, BusbarParameter.Position.ApiName(), num.ToString());
                }

                t.Commit();
            }

            // The next PCn continues after the walked chain. Example: 5 elements renumbered, so
            // the next placement gets PCn 6.
            _currentPartNumber = ordered.Count + 1;

            // The counters are rebuilt with the same walk and first-seen rule as the transaction
            // above, so the in-memory map matches what was written.
            var rebuildMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int nextGroup = 1;
            foreach (var fi in ordered)
            {
                string fp = BuildReferenceFingerprint(fi);
                if (string.IsNullOrEmpty(fp)) continue;
                if (!rebuildMap.ContainsKey(fp)) rebuildMap[fp] = nextGroup++;
            }

            _referenceNumberCounter = 1;
            _assignedFingerprints.Clear();
            foreach (var kv in rebuildMap)
                _assignedFingerprints[kv.Key] = kv.Value;
            // Example: fingerprints A, B, A, C leave the counter at 4, so the next new combination
            // gets Reference Number 4.
            _referenceNumberCounter = nextGroup;
        }

        /// <summary>Walks the chain from a given start element, following the first unvisited connected module.</summary>
        private static List<FamilyInstance> TraverseChainOrdered(FamilyInstance start)
        {
            var visited = new List<FamilyInstance>();
            var visitedIds = new HashSet<ElementId>();
            var current = start;

            // The visited set ends the walk on loops. The walk also stops at the first element
            // with no unvisited connected neighbour.
            while (current != null && !visitedIds.Contains(current.Id))
            {
                visited.Add(current);
                visitedIds.Add(current.Id);

                FamilyInstance next = null;
                foreach (Connector conn in RevitHelper.GetConnectors(current))
                {
                    if (!conn.IsConnected) continue;
                    Connector other = RevitHelper.GetConnectedConnector(conn);
                    // Only family instances are followed, and the first unvisited one found on the
                    // connector list wins.
                    if (other?.Owner is FamilyInstance fi && !visitedIds.Contains(fi.Id))
                    {
                        next = fi;
                        break;
                    }
                }
                current = next;
            }
            return visited;
        }

        // User's live customization draft for this placement — set before Raise()
        // and consumed once inside Execute. null when the user cancelled or when
        // the handler is invoked from an internal chain continuation.
        internal ModularParameterDraft PendingCustomization { get; set; }
        public System.Collections.Generic.Dictionary<int, string> ParameterValues { get; set; } = new System.Collections.Generic.Dictionary<int, string>();

        private ModularParameterDraft _activeCustomization;
        private bool _placementCommitted;

        private BusbarProductPlaceHandler() { }

        /// <summary>
        /// Which REF the busbar should have. Without an active customization, or when the
        /// base REF is neither "STD" nor "X", the module's base REF is used; otherwise the
        /// length REF is resolved from the placed instance's live "Special edition A" parameter.
        /// </summary>
        private string GetExpectedRefForInstance(FamilyInstance instance)
        {
            string baseRef = GetExpectedRef();

            if (_activeCustomization == null ||
                (!string.Equals(baseRef, "STD", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(baseRef, "X", StringComparison.OrdinalIgnoreCase)))
                return baseRef;

            // Read the placed instance, not the catalog copy — the live parameter
            // reflects what was set for this placement.
            var live = instance.GetOrderedParameters()
                              .FirstOrDefault(p => string.Equals(p.Definition.Name,
                                  "Special edition A", StringComparison.OrdinalIgnoreCase));
            string refParam = instance.Get(BusbarParameter.Ref)?.AsString();

            // The final flag passed to ResolveLengthRef is true only when "Special edition A"
            // exists as an integer parameter set to 1.
            return ModularParameterRules.ResolveLengthRef(baseRef, refParam, true,
                live != null &&
                live.StorageType == StorageType.Integer &&
                live.AsInteger() == 1);
        }

        private string GetExpectedRef()
        {
            // RefValue wins when it has text, trimmed. Otherwise the modul name is used, and ""
            // when no module code is selected.
            return !string.IsNullOrWhiteSpace(SelectedModulCode?.RefValue) ? SelectedModulCode.RefValue.Trim() : (SelectedModulCode?.ModulName ?? "");
        }

        /// <summary>
        /// If an VELVEREN busbar element with an open connector is currently selected in the Revit
        /// viewport, silently anchors LastPlacedElement / LastOpenConnector to it. PLACE then
        /// continues naturally from that element. No-op when nothing fills the criteria.
        /// </summary>
        private static void TryAutoAnchorFromSelection(UIDocument uidoc, Document doc)
        {
            try
            {
                ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
                // Only a single selected element can anchor. Zero or several leave the chain
                // unchanged.
                if (ids.Count != 1) return;

                Element selected = doc.GetElement(ids.First());
                if (!(selected is FamilyInstance fi)) return;

                // Must be an VELVEREN busbar family (has VELVEREN_PCN).
                if (fi.Get(BusbarParameter.VelverenPcn) == null) return;

                // Don't anchor on the element we just placed — user is likely still in the flow.
                if (LastPlacedElement != null && selected.Id == LastPlacedElement.Id) return;

                // Must have at least one open connector — if it's fully closed, let user decide.
                var openConns = RevitHelper.GetOpenConnectors(fi);
                if (openConns.Count == 0) return;

                // Start/End modules with an active connection can only be continued once.
                if (IsConnectedStartOrEndModule(fi)) return;

                // Resolve which connector to continue from.
                // Branch case (3+ connectors): can't auto-pick — stay null and let SelectContinuationConnector
                // fire a selection dialog so the user can choose the only open one (or more than one open).
                // Non-branch with 1 open: unambiguous.
                // Non-branch with multiple (e.g. start-end with both open): closest to the last placed connector.
                Connector chosenConn = RequiresBranchSelection(fi, openConns)
                    ? null
                    : openConns.Count == 1
                        ? openConns[0]
                        : LastOpenConnector != null
                            ? openConns.OrderBy(c => c.Origin.DistanceTo(LastOpenConnector.Origin)).First()
                            : openConns.First();

                SetChain(doc, fi, chosenConn);
                HighlightActiveElement(doc, fi);
            }
            catch { }
        }

        /// <summary>
        /// Called on SelectionChanged by FlowControlExternalEvent to auto-highlight
        /// the selected element and switch PLACE mode to Continue.
        /// </summary>
        public static void TryAutoHighlightFromSelection(UIDocument uidoc)
        {
            if (uidoc == null || _isPickingBranch) return;

            Document doc;
            // Reading the document can throw, and that is treated as nothing to do.
            try { doc = uidoc.Document; } catch { return; }
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument) return;

            ICollection<ElementId> ids;
            try { ids = uidoc.Selection.GetElementIds(); } catch { return; }
            if (ids.Count != 1) return;

            ElementId id = ids.First();

            if (LastPlacedElement != null && id == LastPlacedElement.Id) return;

            Element el = doc.GetElement(id);
            if (!(el is FamilyInstance fi)) return;

            // Must be an VELVEREN busbar element.
            if (fi.Get(BusbarParameter.VelverenPcn) == null) return;

            var openConns = RevitHelper.GetOpenConnectors(fi);
            if (openConns.Count == 0) return;

            if (IsConnectedStartOrEndModule(fi)) return;

            // With an active chain, only elements connected to it can take over the highlight and
            // anchor.
            if (LastPlacedElement != null &&
                !RevitHelper.GetAllConnectedElementIds(LastPlacedElement).Contains(id)) return;

            bool pickBranch = RequiresBranchSelection(fi, openConns);
            Connector chosenConn = pickBranch
                ? null
                : openConns.Count == 1
                    ? openConns[0]
                    : LastOpenConnector != null
                        ? openConns.OrderBy(c => c.Origin.DistanceTo(LastOpenConnector.Origin)).First()
                        : openConns.First();

            SetChain(doc, fi, chosenConn);
            HighlightActiveElement(doc, fi);

            if (pickBranch)
                BusbarSwitchBranchHandler.RequestAutomaticSelection(doc, fi.Id);
        }

        public void Execute(UIApplication app)
        {
            // Detach the draft now and clear it on EVERY exit path below — a
            // stale customization left on the handler would silently alter a
            // later placement (context-menu Place, chain continuation).
            ModularParameterDraft customization = PendingCustomization;
            PendingCustomization = null;
            _placementCommitted = false;

            if (SelectedProduct == null) return;

            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) return;
            Document doc = uidoc.Document;
            if (doc == null || doc.IsFamilyDocument) return;

            bool standalone = IsStandalonePlacement;
            bool skipParams = SkipCombinationParameters;
            // The standalone settings are copied and reset together, so they apply to this run
            // only. Later runs default to chained placement on no level.
            ElementId standaloneLevel = StandaloneLevelId ?? ElementId.InvalidElementId;
            double standaloneElevation = StandaloneElevationMm;
            IsStandalonePlacement = false;
            SkipCombinationParameters = false;
            StandaloneLevelId = ElementId.InvalidElementId;
            StandaloneElevationMm = 0;

            // The view is refreshed before any pick, so the prompt works on the current model
            // state.
            uidoc.RefreshActiveView();

            try
            {
                FamilySymbol symbol = LoadOrGetSymbol(doc, false);
                if (symbol == null)
                {
                    VELVERENDialog.ShowWarning($"Family could not be loaded:\n{SelectedProduct.ProductName}", "VELVEREN Busbar");
                    return;
                }

                // Reconcile the customization draft with the loaded symbol before placing.
                ModularParametersHandler.CheckContext(customization, doc, SelectedProduct, symbol);
                // Static helpers such as ApplyCustomizeParameters read the draft through this
                // field, so it has to be set before placement starts.
                _activeCustomization = customization;

                if (standalone)
                {
                    PlaceStandalone(uidoc, doc, symbol, skipParams,
                                    doc.GetElement(standaloneLevel) as Level,
                                    standaloneElevation);
                    return;
                }

                // Auto-anchor to an existing VELVEREN busbar element selected in the viewport (if any).
                // Falls through silently when no qualifying element is selected — normal flow continues.
                TryAutoAnchorFromSelection(uidoc, doc);

                // A stored anchor that has been deleted from the document counts as no chain, so
                // placement starts fresh.
                bool hasChain = LastPlacedElement != null && IsElementValid(doc, LastPlacedElement);

                // Block placement if the current anchor is a Start or End module that already has a connection.
                if (hasChain && LastPlacedElement is FamilyInstance anchorFi && IsConnectedStartOrEndModule(anchorFi))
                {
                    VELVERENDialog.ShowWarning("Cannot place: the current anchor is a Start or End module that already has a connection.", "VELVEREN Busbar");
                    return;
                }

                if (hasChain)
                    PlaceContinue(uidoc, doc, symbol);
                else
                    PlaceFirst(uidoc, doc, symbol);

                // Switch to Continue mode immediately after the first element is placed.
                if (LastPlacedElement != null)
                    try { UI.BusbarRoutingPane.Instance.SetStartModulesEnabled(false); } catch { }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User cancelled pick — normal
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, $"Placement error:\n{ex.Message}", "VELVEREN Busbar", "BusbarProductPlaceHandler.Execute", errorCode: "BBP-RVT-003");
            }
            finally
            {
                // One draft serves the entire placement — a continuation click
                // re-runs Execute, but only the placement that follows a raised
                // line dialog is customized.
                _activeCustomization = null;
                // Refresh the Parameters tab only once a placement transaction has committed.
                if (_placementCommitted)
                    BusbarPluginV2_R19_R20_R21.UI.BusbarRoutingPane.Instance.RefreshParametersAfterPlacement(customization);
            }
        }

        // ── Family download ──────────────────────────────────────────────

        /// <summary>
        /// Downloads the family RFA for a product from the stored <see cref="BusbarPluginProduct.FileUrl"/>.
        /// Shows a manual file-picker fallback when that fails (the user can point at a RFA on disk).
        /// </summary>
        internal static bool TryDownloadFamily(BusbarPluginProduct product, string rfaPath, bool silent = false)
        {
            // The target folder is created first, so both the extract and the manual copy can
            // write rfaPath.
            Directory.CreateDirectory(Path.GetDirectoryName(rfaPath));

            // ── Attempt 1: stored FileUrl (a .zip) — direct download ─
            if (!string.IsNullOrWhiteSpace(product.FileUrl))
            {
                // The temp zip name gets a 6-hex random suffix. Example: FileUrl ".../X.zip" gives
                // "X_1a2b3c.zip" in the temp folder, so leftovers never clash.
                string currentZip = Path.Combine(Path.GetTempPath(),
                    Path.GetFileNameWithoutExtension(product.FileUrl) + "_" +
                    Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
                try
                {
                    // POST first; fall back to GET when the POST is not successful.
                    var postContent = new System.Net.Http.FormUrlEncodedContent(new[]
                    {
                        new System.Collections.Generic.KeyValuePair<string, string>("key", "YOUR_DOWNLOAD_KEY")
                    });
                    // The request blocks until done, so the family file is on disk before loading
                    // continues. With the 60 s timeout, POST plus the fallback GET can wait up to
                    // about 120 s.
                    var response = _downloadClient.PostAsync(product.FileUrl, postContent).GetAwaiter().GetResult();
                    // GET is tried only when POST returns a non-success status. An exception from
                    // POST goes straight to the manual picker.
                    if (!response.IsSuccessStatusCode)
                        response = _downloadClient.GetAsync(product.FileUrl).GetAwaiter().GetResult();

                    if (response.IsSuccessStatusCode)
                    {
                        // Server's Last-Modified is kept so FamilyFileResolver detects staleness.
                        var serverTime = response.Content.Headers.LastModified;
                        var data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        File.WriteAllBytes(currentZip, data);

                        string rfaName = Path.GetFileName(rfaPath);
                        using (var archive = ZipFile.OpenRead(currentZip))
                        {
                            // Entries are matched by Name, not full path, so folders inside the
                            // zip do not matter. An exact file-name match wins; otherwise the
                            // first .rfa entry is taken.
                            var entry = archive.Entries.FirstOrDefault(
                                    e => e.Name.Equals(rfaName, StringComparison.OrdinalIgnoreCase))
                                ?? archive.Entries.FirstOrDefault(
                                    e => e.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));

                            // A zip without any .rfa entry falls through to the picker like a
                            // failed download.
                            if (entry != null)
                            {
                                // An existing local RFA is overwritten, including a stale copy.
                                entry.ExtractToFile(rfaPath, overwrite: true);
                                // The stamp is written only on the download path. A file copied
                                // through the picker below carries no server time.
                                FamilyFileResolver.StampLastModified(rfaPath, serverTime);
                                return true;
                            }
                        }
                    }
                }
                catch { /* fall through to the manual picker */ }
                finally
                {
                    // The temp zip is deleted whether extraction worked or not. A failed delete is
                    // ignored.
                    try { if (File.Exists(currentZip)) File.Delete(currentZip); } catch { }
                }
            }

            // ── Attempt 2: manual file picker ────────────────────────────
            if (silent) return false;

            string expectedFileName = Path.GetFileName(rfaPath);
            var answer = VELVERENDialog.ShowQuestion(
                $"The family file for '{product.ProductName}' could not be downloaded automatically.\n\n" +
                $"Would you like to locate the RFA file manually?\n\n" +
                $"Expected file name:  {expectedFileName}\n" +
                $"Target folder:  {Path.GetDirectoryName(rfaPath)}",
                "Manual Family Selection");

            if (answer != VELVERENDialog.DialogResult.Yes) return false;

            var dlg = new OpenFileDialog
            {
                Title    = $"Select RFA file for '{product.ProductName}'",
                Filter   = "Revit Family (*.rfa)|*.rfa",
                FileName = expectedFileName
            };
            if (dlg.ShowDialog() != true) return false;

            try
            {
                // The chosen file is copied under the expected name, replacing any existing file,
                // so later loads find it at rfaPath.
                File.Copy(dlg.FileName, rfaPath, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "Could not copy the selected file:\n" + ex.Message,
                    "VELVEREN Busbar", "PromptForFamilyFile - File.Copy", errorCode: "BBP-IO-003");
                return false;
            }
        }

        /// <summary>
        /// When <paramref name="silent"/> is true (used for internal placements such as
        /// ADD-DOCK-and-continue), skips all dialog prompts and returns null when the
        /// family cannot be found or downloaded. Visible placements always prompt.
        /// </summary>
        internal FamilySymbol LoadOrGetSymbol(Document doc, bool silent = false)
        {
            // The family name comes from the download file name without extension. Example:
            // FileUrl ".../Elbow-90.zip" gives family "Elbow-90" and local file "Elbow-90.rfa".
            // ProductName is used only when no file name is found.
            string familyName = Path.GetFileNameWithoutExtension(SelectedProduct.FileUrl ?? "");
            if (string.IsNullOrWhiteSpace(familyName))
                familyName = SelectedProduct.ProductName ?? "";

            // The type name "Standard" is used when the product gives none.
            string symbolName = string.IsNullOrWhiteSpace(SelectedProduct.ProductSymbolName)
                ? "Standard"
                : SelectedProduct.ProductSymbolName;

            // Loaded families are matched by name case-insensitively, so a family already in the
            // project is reused and not loaded again.
            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));

            // ── Path check ───────────────────────────────────────────────────
            string groupName = PluginDataStore.MainProductGroups
                                  .FirstOrDefault(g => g.Id == SelectedProduct.ProductsGroupId)?
                                  .ProductGroupName ?? "Unknown";

            // Families are cached per Revit version and product group under the common application
            // data folder.
            string rfaPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version,
                "VELVEREN Busbar V2", groupName, "Families", familyName + ".rfa");

            bool fileExists = File.Exists(rfaPath);

            // Download (or re-download when the local file is stale vs the server) BEFORE loading,
            // so a fresh file is what actually gets opened. Skipped in silent mode when the
            // family is already loaded.
            if (!silent || existing == null)
            {
                if (!fileExists || FamilyFileResolver.IsStale(rfaPath, SelectedProduct))
                {
                    TryDownloadFamily(SelectedProduct, rfaPath, silent: silent);
                    fileExists = File.Exists(rfaPath);
                }
            }

            // ── Load family if not yet loaded ─────────────────────────────
            if (existing == null)
            {
                // Without a file on disk nothing can be loaded. Execute shows a warning for this.
                if (!fileExists)
                    return null;

                // The load has its own committed transaction, so the family stays in the project
                // even if the following placement is cancelled.
                using (Transaction t = new Transaction(doc, "VELVEREN - Load Family"))
                {
                    t.Start();
                    doc.LoadFamily(rfaPath, new SilentFamilyLoadOptions(), out existing);
                    t.Commit();
                }
            }

            // existing stays null when the load produced no family.
            if (existing == null) return null;

            // Try to find the exact named symbol
            foreach (ElementId symId in existing.GetFamilySymbolIds())
            {
                var sym = doc.GetElement(symId) as FamilySymbol;
                if (sym != null && string.Equals(sym.Name, symbolName, StringComparison.OrdinalIgnoreCase))
                    return sym;
            }

            // Fall back to first available type
            foreach (ElementId symId in existing.GetFamilySymbolIds())
            {
                if (doc.GetElement(symId) is FamilySymbol fs)
                    return fs;
            }

            return null;
        }

        // ── Placement scenarios ───────────────────────────────────────────

        // ── Standalone mode ───────────────────────────────────────────────
        // Each placed module is its own independent copy. No connector logic,
        // no chain tracking — the handler exits after one pick.

        /// <summary>
        /// Standalone placement honoring the chosen level + elevation. When a level
        /// is given and the active view is a 3D view, the view's SketchPlane is temporarily
        /// swapped to a horizontal plane at the requested Z so a 3D pick on any
        /// XY area follows the elevation. After pick, the SketchPlane is restored.
        /// Otherwise the level+elevation Z is used directly.
        /// </summary>
        private void PlaceStandalone(UIDocument uidoc, Document doc, FamilySymbol symbol, bool skipParams, Level level = null, double elevationMm = 0)
        {
            // The temporary work plane is used only with a level in a 3D view. Every other case
            // places directly through PlaceStandaloneCore.
            View3D workPlaneView = (level != null) ? uidoc.ActiveView as View3D : null;

            if (workPlaneView == null)
            {
                PlaceStandaloneCore(uidoc, doc, symbol, skipParams, level, elevationMm);
                return;
            }

            // Wrap the elevation setup + placement in a TransactionGroup so a
            // user-cancel rolls back the temporary SketchPlane together with
            // the placement. On success we restore the original SketchPlane and
            // delete the temp one.
            using (TransactionGroup tg = new TransactionGroup(doc, "VELVEREN - Place Module"))
            {
                tg.Start();

                ElementId originalSketchPlaneId = workPlaneView.SketchPlane?.Id;
                ElementId tempSketchPlaneId = null;

                // Sub-transaction A: set up the temporary horizontal SketchPlane
                // at the requested elevation so a 3D pick on any XY area maps to it.
                try
                {
                    using (Transaction t = new Transaction(doc, "VELVEREN - Placement Work Plane"))
                    {
                        t.Start();

                        // Target Z is the level elevation plus the offset. Example: level at 3000
                        // mm and offset 2500 mm give 5500 mm, about 18.04 ft internally.
                        double levelElevationInternal = level.ProjectElevation
                            + UnitUtils.ConvertToInternalUnits(elevationMm, DisplayUnitType.DUT_MILLIMETERS);

                        var pickPlane = Plane.CreateByNormalAndOrigin(
                            XYZ.BasisZ,
                            new XYZ(0, 0, levelElevationInternal));
                        SketchPlane tempSketchPlane = SketchPlane.Create(doc, pickPlane);
                        tempSketchPlaneId = tempSketchPlane.Id;

                        workPlaneView.SketchPlane = tempSketchPlane;
                        t.Commit();
                    }

                    PlaceStandaloneCore(uidoc, doc, symbol, skipParams, level, elevationMm);
                }
                finally
                {
                    // Restore the user's original SketchPlane + remove the temp
                    // one — only when placement actually committed. On rollback
                    // (cancelled pick or failed insert) the temp state is already
                    // gone for free.
                    if (_placementCommitted && tempSketchPlaneId != null)
                    {
                        try
                        {
                            using (Transaction t2 = new Transaction(doc, "VELVEREN - Restore Work Plane"))
                            {
                                t2.Start();
                                if (originalSketchPlaneId != null)
                                {
                                    Element original = doc.GetElement(originalSketchPlaneId);
                                    if (original is SketchPlane sp)
                                        workPlaneView.SketchPlane = sp;
                                }
                                // The temporary plane is deleted even when the view had no
                                // original plane to restore.
                                doc.Delete(tempSketchPlaneId);
                                t2.Commit();
                            }
                        }
                        catch { /* best effort — never throw during cleanup */ }
                    }
                }

                if (_placementCommitted)
                    tg.Assimilate();
                else
                    tg.RollBack();
            }
        }

        private void PlaceStandaloneCore(UIDocument uidoc, Document doc, FamilySymbol symbol, bool skipParams, Level level, double elevationMm)
        {
            XYZ pt;
            try
            {
                // The prompt shows the level and offset with up to two decimals, e.g. "+ 2500 mm".
                string prompt = (level != null)
                    ? $"Pick placement point for the module (on {level.Name} + {elevationMm:0.##} mm)"
                    : "Pick placement point for the module";

                pt = uidoc.Selection.PickPoint(Autodesk.Revit.UI.Selection.ObjectSnapTypes.Endpoints |
                                               Autodesk.Revit.UI.Selection.ObjectSnapTypes.Midpoints |
                                               Autodesk.Revit.UI.Selection.ObjectSnapTypes.Intersections,
                                               prompt);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancelled pick returns before any transaction is opened, so
                // _placementCommitted stays false and the caller's group rolls back.
                return;
            }

            using (Transaction t = new Transaction(doc, "VELVEREN - Place Module"))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                // Failures go through ConnectivityFailureHandler first. With forced modal handling
                // off, the outcome comes back as the Commit status checked below.
                fho.SetFailuresPreprocessor(new ConnectivityFailureHandler());
                fho.SetForcedModalHandling(false);
                t.SetFailureHandlingOptions(fho);

                t.Start();

                // An inactive symbol is activated before creating an instance of it.
                if (!symbol.IsActive) symbol.Activate();

                FamilyInstance instance = (level != null)
                    ? PlaceOnLevel(doc, symbol, pt, level, elevationMm)
                    : doc.Create.NewFamilyInstance(pt, symbol, StructuralType.NonStructural);

                // Regenerate before writing parameters, so the new instance's parameters and
                // geometry are current.
                doc.Regenerate();

                // Usage log — wrapped in its own try/catch so a logging outage
                // never blocks the transaction commit.
                try { BusbarPluginV2_R19_R20_R21.Services.UsageLogService.LogInsert(SelectedProduct); } catch { }

                if (!skipParams)
                    ApplyCombinationParameters(instance, doc);
                // Customization runs after the combination values, so the draft wins where both
                // write the same parameter, even when skipParams skips the combination.
                ApplyCustomizeParameters(instance, doc);
                doc.Regenerate();

                // Reconcile REF after electric direction is set
                if (!skipParams)
                {
                    // REF is reconciled only with combination parameters applied, since it depends
                    // on the direction values they set.
                    ReconcileRef(doc, instance, GetExpectedRefForInstance(instance));
                    doc.Regenerate();
                }

                ModularParametersHandler.ValidateApplied(instance, _activeCustomization);

                // Keep the placement + the entire new element inside the active section box.
                ExpandSectionBoxToInclude(uidoc.ActiveView as View3D, instance);

                TransactionStatus status = t.Commit();
                if (status != TransactionStatus.Committed) return;
                // This flag is the only signal PlaceStandalone uses to restore the work plane and
                // assimilate the group.
                _placementCommitted = true;   // placement is confirmed — enable plane cleanup + UI refresh

                // Select the placed module so the Properties panel opens already showing it.
                try { uidoc.Selection.SetElementIds(new List<ElementId> { instance.Id }); }
                catch { /* selection is cosmetic — never fail a committed placement over it */ }

                // Focus the placed element so the user sees it immediately
                // without having to manually navigate.
                RevitHelper.FocusOnElements(uidoc, new List<Element> { instance }, 5000);
            }
        }

        /// <summary>
        /// Places a family instance at <paramref name="pt"/> but ensures its final
        /// origin Z matches <paramref name="level"/>.ProjectElevation + <paramref name="elevationMm"/>.
        /// If the family ends up at a different Z, the element is moved by the
        /// vertical delta between its origin and the target elevation.
        /// </summary>
        private static FamilyInstance PlaceOnLevel(Document doc, FamilySymbol symbol, XYZ pt, Level level, double elevationMm)
        {
            double targetZInternal = level.ProjectElevation
                + UnitUtils.ConvertToInternalUnits(elevationMm, DisplayUnitType.DUT_MILLIMETERS);
            // Only Z is replaced; X and Y stay as picked.
            XYZ adjusted = new XYZ(pt.X, pt.Y, targetZInternal);

            FamilyInstance instance;
            try
            {
                instance = doc.Create.NewFamilyInstance(adjusted, symbol, level,
                    StructuralType.NonStructural);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // When the level-based overload rejects the symbol with an ArgumentException, the
                // instance is placed without a level at the same point.
                instance = doc.Create.NewFamilyInstance(adjusted, symbol,
                    StructuralType.NonStructural);
            }
            doc.Regenerate();

            // Post-correct: some families snap their origin onto nearest neighbour geometry
            // despite the explicit Z. Measure the residual and move the family so its origin
            // lands exactly on the requested level+elevation.
            LocationPoint lp = instance.Location as LocationPoint;
            if (lp != null)
            {
                double actualZ = lp.Point.Z;
                double delta = targetZInternal - actualZ;
                // Moves below 1e-6 ft are skipped, so an already correct instance is left
                // untouched.
                if (Math.Abs(delta) > 0.000001)
                {
                    ElementTransformUtils.MoveElement(doc, instance.Id, new XYZ(0, 0, delta));
                    doc.Regenerate();
                }
            }

            return instance;
        }

        /// <summary>
        /// If the view has an active section box, expands its Min/Max so the
        /// newly-placed element stays inside the box and remains visible.
        /// No-op when no section box is active on the view. All XYZ math is done in
        /// the box's local coordinate frame so rotated section boxes work correctly.
        /// </summary>
        private static void ExpandSectionBoxToInclude(View3D view, Element element)
        {
            try
            {
                if (view == null || !view.IsSectionBoxActive || element == null) return;

                BoundingBoxXYZ elBB = element.get_BoundingBox(null);
                BoundingBoxXYZ sb = view.GetSectionBox();
                if (elBB == null || sb == null) return;

                // Element corners are brought into the section box's local frame, so Min and Max
                // compare on the box's own axes even when the box is rotated.
                Transform inv = sb.Transform.Inverse;

                // 500 mm margin so the element never lands exactly on the edge.
                double pad = UnitUtils.ConvertToInternalUnits(500, DisplayUnitType.DUT_MILLIMETERS);

                XYZ newMin = sb.Min;
                XYZ newMax = sb.Max;
                bool expanded = false;

                double[] xs = { elBB.Min.X, elBB.Max.X };
                double[] ys = { elBB.Min.Y, elBB.Max.Y };
                double[] zs = { elBB.Min.Z, elBB.Max.Z };

                // All 8 corners of the world-aligned element box are tested, since in a rotated
                // frame any corner can be the extreme one.
                foreach (double x in xs)
                    foreach (double y in ys)
                        foreach (double z in zs)
                        {
                            XYZ local = inv.OfPoint(new XYZ(x, y, z));
                            // Once a side has grown, later corners are compared against the padded
                            // edge, so one padding covers all corners on that side. Example: local
                            // max X 10 ft and a corner at 11 ft give a new max of about 12.64 ft.
                            if (local.X < newMin.X) { newMin = new XYZ(local.X - pad, newMin.Y, newMin.Z); expanded = true; }
                            if (local.Y < newMin.Y) { newMin = new XYZ(newMin.X, local.Y - pad, newMin.Z); expanded = true; }
                            if (local.Z < newMin.Z) { newMin = new XYZ(newMin.X, newMin.Y, local.Z - pad); expanded = true; }
                            if (local.X > newMax.X) { newMax = new XYZ(local.X + pad, newMax.Y, newMax.Z); expanded = true; }
                            if (local.Y > newMax.Y) { newMax = new XYZ(newMax.X, local.Y + pad, newMax.Z); expanded = true; }
                            if (local.Z > newMax.Z) { newMax = new XYZ(newMax.X, newMax.Y, local.Z + pad); expanded = true; }
                        }

                // The box is written back only when it actually grew.
                if (!expanded) return;

                sb.Min = newMin;
                sb.Max = newMax;
                view.SetSectionBox(sb);
            }
            catch
            {
                // Section box is a cosmetic convenience — never fail a placement because of it.
            }
        }

        private void PlaceFirst(UIDocument uidoc, Document doc, FamilySymbol symbol)
        {
            // Line id, name and counters are reset first. On the "Yes" path,
            // SyncNumberingFromExistingChain then replaces the counters with the chain's values.
            InitLineSession();

            // Ask if they want to continue from an existing VELVEREN element or place a new one
            var choice = VELVERENDialog.ShowQuestion(
                "Do you want to continue from an existing VELVEREN busbar element?\n\n" +
                "Yes  → Select an existing VELVEREN element with an open connector\n" +
                "No   → Place at a free point",
                "Start Mode",
                "Decide Design Start Option");

            if (choice == VELVERENDialog.DialogResult.Yes)
            {
                Element existing = PickExistingVELVERENElement(uidoc, doc);
                if (existing == null) return;

                var openConns = RevitHelper.GetOpenConnectors(existing);
                if (openConns.Count == 0)
                {
                    VELVERENDialog.ShowInfo("The selected element has no open connectors.", "VELVEREN Busbar");
                    return;
                }

                // Set anchor BEFORE branch selection so SelectContinuationConnector can use
                // LastOpenConnector for proximity when there is only one open connector.
                LastPlacedElement = existing;
                LastOpenConnector = SelectContinuationConnector(uidoc, existing);

                if (LastOpenConnector == null) return;

                // Sync part/ref numbering from the existing chain so new elements don't collide.
                SyncNumberingFromExistingChain(doc, existing);

                PlaceContinue(uidoc, doc, symbol);
                return;
            }

            // Place at a free point
            XYZ pt = uidoc.Selection.PickPoint(
                Autodesk.Revit.UI.Selection.ObjectSnapTypes.Endpoints |
                Autodesk.Revit.UI.Selection.ObjectSnapTypes.Midpoints |
                Autodesk.Revit.UI.Selection.ObjectSnapTypes.Intersections,
                "Pick placement point");

            using (Transaction t = new Transaction(doc, "VELVEREN Busbar - First Placement"))
            {
                t.Start();

                if (!symbol.IsActive) symbol.Activate();

                FamilyInstance instance = doc.Create.NewFamilyInstance(
                    pt, symbol, StructuralType.NonStructural);
                doc.Regenerate();

                // Usage log — wrapped in its own try/catch so logging outages
                // never fail the placement transaction.
                try { BusbarPluginV2_R19_R20_R21.Services.UsageLogService.LogInsert(SelectedProduct); } catch { }

                // Start the modular-placement draw timer on the first placement of the session.
                try
                {
                    // The timer starts only if it is not already running. Later placements in the
                    // same chain add to the same measured span until ResetChain stops it.
                    if (!_modularTimer.IsRunning)
                    {
                        _modularTimer.Restart();
                        _modularGroupName = BusbarPluginV2_R19_R20_R21.Core.ActiveProductGroupContext.ActiveGroupName;
                    }
                }
                catch { }

                ApplyCombinationParameters(instance, doc);
                ApplyCustomizeParameters(instance, doc);
                doc.Regenerate();

                // Reconcile REF after electric direction is set
                ReconcileRef(doc, instance, GetExpectedRefForInstance(instance));
                doc.Regenerate();

                // Sequential PCn + Reference Number + Position
                AssignSequentialNumbers(doc, instance);

                ModularParametersHandler.ValidateApplied(instance, _activeCustomization);

                TransactionStatus status = t.Commit();
                if (status != TransactionStatus.Committed) return;
                _placementCommitted = true;

                LastPlacedElement = instance;

                // If more than 2 connectors, ask the user which is the output/continuation direction
                var allConns = RevitHelper.GetOpenConnectors(instance);
                // An element with three or more connectors and more than one open asks the user.
                // Otherwise the output is chosen by face direction, and null means the element has
                // no open connector.
                LastOpenConnector = RequiresBranchSelection(instance, allConns)
                    ? SelectContinuationConnector(uidoc, instance)
                    : (allConns.Count > 0 ? SelectOutputConnector(instance, allConns) : null);

                // Highlight the freshly placed (now active) element
                HighlightActiveElement(doc, instance);

                // Select it in the viewport before focus-zoom so the user immediately
                // sees which module is active.
                try { uidoc.Selection.SetElementIds(new List<ElementId> { instance.Id }); } catch { }
                // Focus covers the whole connected set, not only the new element.
                RevitHelper.FocusOnElements(uidoc, RevitHelper.GetAllConnectedElements(instance, false), 5000);
            }
        }

        internal void PlaceContinue(UIDocument uidoc, Document doc, FamilySymbol symbol)
        {
            // If the chain anchor was deleted from the model, clear it before picking a target.
            if (LastPlacedElement != null && !IsElementValid(doc, LastPlacedElement))
                ResetChain();

            Connector target = ResolveTargetConnector(uidoc);
            if (target == null)
            {
                // Only reset when there are genuinely no open connectors left to continue from.
                if (LastPlacedElement != null &&
                    RevitHelper.GetOpenConnectors(LastPlacedElement).Count > 0)
                    return; // connector exists but resolve was cancelled — not a real dead-end
                VELVERENDialog.ShowInfo(
                    "The previous element has no open connectors left.\nPress PLACE again to start a new placement chain.",
                    "VELVEREN Busbar");
                ResetChain();
                return;
            }

            using (Transaction t = new Transaction(doc, "VELVEREN Busbar - Continue"))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new ConnectivityFailureHandler());
                fho.SetForcedModalHandling(false);
                t.SetFailureHandlingOptions(fho);
                t.Start();

                if (!symbol.IsActive) symbol.Activate();

                // Temporary placement away from connector to avoid unwanted snapping
                XYZ tempPt = target.Origin + new XYZ(0, 0, 50.0);
                FamilyInstance instance = doc.Create.NewFamilyInstance(
                    tempPt, symbol, StructuralType.NonStructural);
                doc.Regenerate();

                // Usage log — wrapped in its own try/catch so logging outages
                // never fail the placement transaction.
                try { BusbarPluginV2_R19_R20_R21.Services.UsageLogService.LogInsert(SelectedProduct); } catch { }

                // Apply combination parameters directly — never rely on combo.Selected which may
                // have been cleared by the Load button.
                ApplyCombinationParameters(instance, doc);
                ApplyCustomizeParameters(instance, doc);

                // Reconcile REF for METAL elbows and T-modules BEFORE the initial connector select
                // so SelectBestEntryConnector sees the correct geometry and can pick the
                // right entry connector.
                string expectedRef = GetExpectedRefForInstance(instance);
                ReconcileRef(doc, instance, expectedRef);
                doc.Regenerate();

                // Entry selection reads face geometry, so it has to run after ReconcileRef has
                // settled width, height and NeutralInside.
                Connector entry = SelectBestEntryConnector(doc, instance, target);
                entry = AlignGeometryToTarget(doc, instance, target, entry, expectedRef);
                doc.Regenerate();

                // Metal elbow: verify the output-connector turning direction and swap turn angle if wrong.
                // Only applies to groups in SharedElbowTurnDirectionOverrideGroups (e.g. E-LINE KD).
                if (BusbarModuleTypes.Elbow.Contains(expectedRef))
                {
                    // The group name matched against SharedElbowTurnDirectionOverrideGroups is the
                    // selected product's group, "" when not found.
                    string groupName = PluginDataStore.MainProductGroups?
                        .FirstOrDefault(g => g.Id == SelectedProduct.ProductsGroupId)?.ProductGroupName ?? "";
                    VerifyAndCorrectElbowTurnDirection(doc, instance, target, entry, expectedRef, groupName);
                    doc.Regenerate();
                }

                ApplyEcdAlignment(doc, instance, expectedRef, target, entry);
                doc.Regenerate();

                // The rotations above may have brought a different connector to the target.
                // Re-resolve BEFORE entry.ConnectTo so the connected connector is the
                // closest one to the target.
                entry = GetClosestConnector(instance, target.Origin);
                if (entry != null)
                {
                    // A failed ConnectTo does not abort the placement; the instance stays
                    // positioned at the target and the transaction still commits.
                    try { entry.ConnectTo(target); }
                    catch { }
                    doc.Regenerate();
                }

                // Numbering runs after all geometry and REF changes, because the fingerprint reads
                // those final parameter values.
                AssignSequentialNumbers(doc, instance);

                ModularParametersHandler.ValidateApplied(instance, _activeCustomization);

                var status = t.Commit();
                if (status == TransactionStatus.Committed)
                {
                    _placementCommitted = true;
                    HighlightActiveElement(doc, instance);
                    LastPlacedElement = instance;
                    var newConns = RevitHelper.GetOpenConnectors(instance);

                    LastOpenConnector = null;
                    if (RequiresBranchSelection(instance, newConns))
                    {
                        // >1 open connectors — ask user which branch to continue from
                        LastOpenConnector = SelectContinuationConnector(uidoc, instance);
                    }
                    else
                    {
                        // The open connector farthest from the target becomes the next anchor.
                        // Example: a straight piece whose ConnectTo did not take still has both
                        // ends open, and this picks the end away from the parent.
                        LastOpenConnector = newConns.Count == 0 ? null
                            : newConns.OrderByDescending(c => c.Origin.DistanceTo(target.Origin)).First();
                    }

                    // Select + focus the placed element so the user always sees it.
                    try { uidoc.Selection.SetElementIds(new List<ElementId> { instance.Id }); } catch { }
                    RevitHelper.FocusOnElements(uidoc, RevitHelper.GetAllConnectedElements(instance, false), 5000);
                }
                else
                {
                    // On a failed commit the chain anchor and connector are left as they were, so
                    // the next PLACE continues from the same point.
                    uidoc.RefreshActiveView();
                }
            }
        }

        // ── Connector helpers ─────────────────────────────────────────────

        /// <summary>
        /// Returns true when the element has more than one open connector and at least 3
        /// connectors in total, meaning the user must explicitly choose which branch to continue from.
        /// </summary>
        internal static bool RequiresBranchSelection(
            Element element, ICollection<Connector> openConnectors)
        {
            // Example: a T with 3 connectors and 2 open needs a choice, while a straight piece
            // with both ends open does not (only 2 connectors).
            return openConnectors.Count > 1 && RevitHelper.GetConnectors(element).Count >= 3;
        }

        /// <summary>
        /// Returns the connector the user wants to continue chaining from.
        /// A single open connector is auto-picked. Non-branch elements with several open
        /// connectors use a proximity click; branch elements use the guide-line picker.
        /// </summary>
        internal static Connector SelectContinuationConnector(UIDocument uidoc, Element element)
        {
            List<Connector> openConns = RevitHelper.GetOpenConnectors(element);
            if (openConns.Count == 0) return null;
            // A single open connector is returned without any prompt.
            if (openConns.Count == 1) return openConns[0];

            if (!RequiresBranchSelection(element, openConns))
                return SelectConnectorByProximity(uidoc, openConns);

            return SelectBranchConnector(uidoc, uidoc.Document, openConns);
        }

        /// <summary>
        /// Temporarily places 1200 mm guide lines at each open connector origin along
        /// the connector's outward (BasisZ) direction. The user clicks the line for the
        /// branch they intend the busbar to route along; all guide lines are then deleted.
        /// </summary>
        private static Connector SelectBranchConnector(
            UIDocument uidoc, Document doc, List<Connector> openConnectors)
        {
            // The flag blocks a second guide-line pick while one is in progress.
            // TryAutoHighlightFromSelection also returns early while it is set.
            if (_isPickingBranch) return null;
            _isPickingBranch = true;
            var tempIds = new List<ElementId>();
            var lineMap = new Dictionary<ElementId, Connector>();

            try
            {
                using (Transaction tx = new Transaction(doc, "VELVEREN - Branch Guide Lines"))
                {
                    tx.Start();

                    // 1200 mm is about 3.94 ft of guide line per connector.
                    double lineLen = UnitUtils.ConvertToInternalUnits(1200, DisplayUnitType.DUT_MILLIMETERS);

                    View view = uidoc.ActiveGraphicalView ?? uidoc.ActiveView;
                    foreach (Connector conn in openConnectors)
                    {
                        XYZ origin  = conn.Origin;
                        XYZ up      = conn.CoordinateSystem.BasisZ.Normalize();

                        // Pick any perpendicular axis for the plane normal
                        XYZ planeNormal = up.CrossProduct(XYZ.BasisZ);
                        if (planeNormal.IsAlmostEqualTo(XYZ.Zero, 1e-6))
                            planeNormal = up.CrossProduct(XYZ.BasisX);

                        Plane plane           = Plane.CreateByNormalAndOrigin(planeNormal.Normalize(), origin);
                        SketchPlane sp        = SketchPlane.Create(doc, plane);
                        // The sketch plane id is added before the curve id, so cleanup can delete
                        // in reverse order.
                        tempIds.Add(sp.Id);

                        // BasisZ is the outward direction — draw the line that way
                        Line line = Line.CreateBound(origin, origin + up * lineLen);
                        ModelCurve mc = doc.Create.NewModelCurve(line, sp);
                        tempIds.Add(mc.Id);

                        // Highlight in red (weight 7) so the guide lines stand out
                        var ogs = new OverrideGraphicSettings();
                        ogs.SetProjectionLineColor(new Autodesk.Revit.DB.Color(255, 0, 0));
                        ogs.SetProjectionLineWeight(7);
                        // With no graphical view, the lines are still created, only without the
                        // red override.
                        view?.SetElementOverrides(mc.Id, ogs);

                        lineMap.Add(mc.Id, conn);
                    }

                    // A failed commit returns null, and the finally block still deletes whatever
                    // ids were recorded.
                    if (tx.Commit() != TransactionStatus.Committed) return null;
                }

                uidoc.RefreshActiveView();

                var filter = new GuideLineSelectionFilter(new HashSet<ElementId>(lineMap.Keys));
                Reference picked = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    filter,
                    "Click a guide line to choose the branch direction to continue routing");

                // The picked connector must still be open, since a connection made during the pick
                // would otherwise be reused.
                if (picked != null &&
                    lineMap.TryGetValue(picked.ElementId, out Connector chosen) &&
                    !chosen.IsConnected)
                    return chosen;

                return null;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "Could not select a branch. Try again from a suitable view.",
                    "VELVEREN Busbar", "Modular branch selection", errorCode: "BBP-RVT-003");
                return null;
            }
            finally
            {
                try
                {
                    if (tempIds.Count > 0)
                    {
                        using (Transaction tx = new Transaction(doc, "VELVEREN - Remove Branch Guide Lines"))
                        {
                            tx.Start();
                            // Deleting in reverse removes each model curve before its sketch
                            // plane. Ids that are already gone are skipped.
                            foreach (ElementId id in tempIds.AsEnumerable().Reverse())
                            {
                                if (doc.GetElement(id) != null) doc.Delete(id);
                            }
                            tx.Commit();
                        }
                    }
                }
                finally
                {
                    // The nested finally clears the flag even when the cleanup transaction throws,
                    // so later picks are never blocked.
                    _isPickingBranch = false;
                }
            }
        }

        /// <summary>
        /// Moves and rotates the instance so that 'entry' sits exactly on 'target'.
        /// Handles the connector rotation for the anti-parallel requirement.
        /// </summary>
        private static Connector AlignGeometryToTarget(
            Document doc, FamilyInstance instance, Connector target, Connector entry, string expectedRef)
        {
            FaceSync(doc, instance, target, entry);
            doc.Regenerate();

            // After FaceSync, check the connector at the target — it may be a different connector
            // than the original entry if the element was rotated.
            Connector connAtTarget = GetClosestConnector(instance, target.Origin);

            // Rotate 180° about the connector's X axis when both connectors face the same way
            if (connAtTarget != null &&
                target.CoordinateSystem.BasisZ.IsAlmostEqualTo(connAtTarget.CoordinateSystem.BasisZ))
            {
                ElementTransformUtils.RotateElement(doc, instance.Id,
                    Line.CreateBound(connAtTarget.Origin, connAtTarget.Origin + connAtTarget.CoordinateSystem.BasisX),
                    Math.PI);
                doc.Regenerate();
            }

            // ── Neutral geometry check (parent vs current instance) ───────
            connAtTarget = GetClosestConnector(instance, target.Origin);
            if (connAtTarget != null && LastPlacedElement != null)
            {
                var (pNeutral, iNeutral, _, _) = GetNeutralAndDirectionVectors(
                    LastPlacedElement as FamilyInstance, instance);

                if (pNeutral != XYZ.Zero && iNeutral != XYZ.Zero && !pNeutral.IsAlmostEqualTo(iNeutral))
                {
                    RotateElementIfNecessary(doc, instance, pNeutral, iNeutral, connAtTarget);
                    doc.Regenerate();
                }
            }

            // ── REF reconciliation — rotate 180° if direction parameters are wrong ──
            connAtTarget = GetClosestConnector(instance, target.Origin);
            bool refMismatch = false;
            if (connAtTarget != null && LastPlacedElement != null)
            {
                var (pNeutral, iNeutral, pDir, iDir) = GetNeutralAndDirectionVectors(
                    LastPlacedElement as FamilyInstance, instance);

                Parameter currentRefParam = instance.Get(BusbarParameter.Ref);
                bool refMismatchFlag = currentRefParam != null &&
                    !string.Equals(currentRefParam.AsString(), expectedRef, StringComparison.OrdinalIgnoreCase);

                // Neutral and current faces both already agree with the parent, yet REF is still
                // wrong. Turning about the connector axis is then the only change that keeps the
                // joint in place.
                bool bothCaseDetected = pNeutral != XYZ.Zero && iNeutral != XYZ.Zero &&
                                        pDir != XYZ.Zero && iDir != XYZ.Zero &&
                                        pNeutral.IsAlmostEqualTo(iNeutral) && pDir.IsAlmostEqualTo(iDir);

                if (refMismatchFlag && bothCaseDetected)
                {
                    XYZ elementUpVec = connAtTarget.CoordinateSystem.BasisZ.Normalize();
                    // Rotating 180° about the connector's own BasisZ through its origin swaps the
                    // module's sides while leaving the connector on the target.
                    ElementTransformUtils.RotateElement(doc, instance.Id,
                        Line.CreateUnbound(connAtTarget.Origin, elementUpVec),
                        Math.PI);
                    doc.Regenerate();
                    refMismatch = true;
                }
            }

            if (refMismatch)
            {
                // The connector is looked up again after the REF rotation, before any
                // NeutralInside flip.
                connAtTarget = GetClosestConnector(instance, target.Origin);

                // Ni-flip fallback: flip NeutralInside when the neutral faces still disagree
                var (pNeutral, iNeutral, _, _) = GetNeutralAndDirectionVectors(
                    LastPlacedElement as FamilyInstance, instance);

                // NeutralInside is flipped only after a REF rotation, and only when the neutral
                // faces still disagree.
                if (pNeutral != XYZ.Zero && iNeutral != XYZ.Zero && !pNeutral.IsAlmostEqualTo(iNeutral))
                {
                    Parameter niParamLocal = instance.Get(BusbarParameter.NeutralInside);
                    if (niParamLocal != null && !niParamLocal.IsReadOnly)
                    {
                        niParamLocal.Set(niParamLocal.AsInteger() == 1 ? 0 : 1);
                        doc.Regenerate();
                    }
                }
            }

            return GetClosestConnector(instance, target.Origin);
        }

        /// <summary>
        /// Compares the current-carrying face direction of the parent (at the target connector)
        /// with the new element's (at the entry connector). On mismatch, flips
        /// Electric_Current_Direction; if the faces still disagree the flip is undone,
        /// otherwise the REF is reconciled via Neutral_Inside.
        /// Elbows and T-modules are skipped.
        /// </summary>
        private static void ApplyEcdAlignment(Document doc, FamilyInstance instance, string expectedRef, Connector target, Connector entry)
        {
            if (LastPlacedElement == null) return;
            // Elbows and T-modules get their direction from VerifyAndCorrectElbowTurnDirection or
            // ReconcileRef instead, so the face-based ECD flip would undo that.
            if (BusbarModuleTypes.Elbow.Contains(expectedRef)) return;
            if (BusbarModuleTypes.TModules.Contains(expectedRef))   return;

            Parameter ecdParam = instance.Get(BusbarParameter.ElectricCurrentDirection);
            if (ecdParam == null || ecdParam.IsReadOnly) return;

            // Use target/entry parameters so we measure the connector that is actually
            // connected to target (not merely the closest one — they can differ after rotations)
            XYZ parentWingDir = RevitHelper.GetFaceDirectionByArea(LastPlacedElement, CurrentFaceArea, null, target);
            XYZ newWingDir     = RevitHelper.GetFaceDirectionByArea(instance, CurrentFaceArea, null, entry);

            if (parentWingDir == XYZ.Zero || newWingDir == XYZ.Zero) return;
            // Rounding to 4 decimals treats directions that differ only by rotation noise as
            // equal, so no ECD flip is made for them.
            if (RoundXYZ(parentWingDir).IsAlmostEqualTo(RoundXYZ(newWingDir))) return;

            // Mismatch → flip ECD
            ecdParam.Set(ecdParam.AsInteger() == 0 ? 1 : 0);
            doc.Regenerate();

            // Re-measure: if mismatch persists flip ECD back
            newWingDir = RevitHelper.GetFaceDirectionByArea(instance, CurrentFaceArea, null, entry);
            if (!RoundXYZ(parentWingDir).IsAlmostEqualTo(RoundXYZ(newWingDir)))
            {
                // The second flip restores the original ECD value, so a flip that did not help
                // leaves nothing behind.
                ecdParam.Set(ecdParam.AsInteger() == 0 ? 1 : 0);
                doc.Regenerate();
                return;
            }

            // ECD matched but REF may have been left wrong by the earlier neutral-based swap
            ReconcileRefNiOnly(doc, instance, expectedRef);
            doc.Regenerate();
        }

        /// <summary>
        /// Ensures the metal elbow's output connector (non-entry connector) is turning in the correct
        /// direction. Applies only to product groups listed in SharedElbowTurnDirectionOverrideGroups.
        /// Convention: L-type output cross.Z must be > 0 (CCW turn seen from above);
        /// R-type output cross.Z must be <= 0 (CW turn seen from above).
        /// </summary>
        private static readonly HashSet<string> SharedElbowTurnDirectionOverrideGroups =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "E-LINE KD" };

        private static void VerifyAndCorrectElbowTurnDirection(
            Document doc, FamilyInstance instance, Connector target, Connector entry,
            string expectedRef, string groupName)
        {
            if (!SharedElbowTurnDirectionOverrideGroups.Contains(groupName)) return;
            if (entry == null) return;

            bool isR = string.Equals(expectedRef, "R", StringComparison.OrdinalIgnoreCase);
            bool isL = string.Equals(expectedRef, "L", StringComparison.OrdinalIgnoreCase);
            if (!isR && !isL) return;

            // Output connector = the non-entry connector
            Connector output = RevitHelper.GetConnectors(instance)
                .FirstOrDefault(c => c.Id != entry.Id);
            if (output == null) return;

            XYZ inBasisZ  = target.CoordinateSystem.BasisZ;
            XYZ outBasisZ = output.CoordinateSystem.BasisZ;
            // The Z of the cross product of the incoming and outgoing directions gives the turn
            // sense seen from above. Example: in (1,0,0) and out (0,1,0) give cross Z = 1, a CCW
            // turn that suits L.
            bool currentCCW = inBasisZ.CrossProduct(outBasisZ).Z > 0;

            // L-type needs CCW (cross.Z > 0); R-type needs CW
            bool needsRotation = !((isL && currentCCW) || (isR && !currentCCW));
            if (needsRotation)
            {
                XYZ connOrigin = target.Origin;
                XYZ rotAxis    = target.CoordinateSystem.BasisZ;
                var rotLine    = Line.CreateBound(connOrigin, connOrigin + rotAxis);
                // A half turn about the incoming axis mirrors the output across it. Example: out
                // (0,1,0) becomes (0,-1,0), and cross Z goes from 1 to -1.
                ElementTransformUtils.RotateElement(doc, instance.Id, rotLine, Math.PI);
                doc.Regenerate();
            }

            // ── ECD reconciliation using neutral geometry ────────────────
            // After the turn fix, the neutral face geometry should align with the parent.
            // Re-read neutral vectors; flip ECD when they disagree.
            if (LastPlacedElement != null)
            {
                var (pNeut2, nNeut2, _, _) = GetNeutralAndDirectionVectors(
                    LastPlacedElement as FamilyInstance, instance);

                // Vectors are rounded to 4 decimals before comparing, so float noise from the
                // rotation does not trigger an ECD flip.
                if (pNeut2 != XYZ.Zero && nNeut2 != XYZ.Zero &&
                    !RoundXYZ(pNeut2).IsAlmostEqualTo(RoundXYZ(nNeut2)))
                {
                    Parameter ecdRef = instance.Get(BusbarParameter.ElectricCurrentDirection);
                    if (ecdRef != null && !ecdRef.IsReadOnly)
                    {
                        ecdRef.Set(ecdRef.AsInteger() == 0 ? 1 : 0);
                        doc.Regenerate();
                    }
                }
            }
        }

        private static XYZ RoundXYZ(XYZ v) =>
            new XYZ(Math.Round(v.X, 4), Math.Round(v.Y, 4), Math.Round(v.Z, 4));

        /// <summary>
        /// When the element has 2+ connectors, picks the one whose outward face direction
        /// is most anti-parallel to its connector direction (best connection entry).
        /// Falls back to closest-to-target when no face matches.
        /// </summary>
        private static Connector SelectBestEntryConnector(
            Document doc, FamilyInstance instance, Connector target)
        {
            List<Connector> conns = RevitHelper.GetConnectors(instance);
            if (conns.Count == 1) return conns[0];

            Connector best = null;
            double bestDot = double.MaxValue;

            foreach (Connector conn in conns)
            {
                // Measured on the current-carrying face nearest to the connector.
                XYZ faceDir = RevitHelper.GetFaceDirectionByArea(instance, CurrentFaceArea, null, conn);
                if (faceDir == XYZ.Zero) continue;

                // A lower dot means the current face points more against the connector's BasisZ.
                // The entry is the connector with the smallest value, -1 being fully opposite.
                double dot = conn.CoordinateSystem.BasisZ.Normalize()
                                 .DotProduct(faceDir.Normalize());
                if (dot < bestDot) { bestDot = dot; best = conn; }
            }

            // This fallback applies only when no connector has a current-carrying face near it,
            // and then the connector nearest the target is used.
            return best ?? conns.OrderBy(c => c.Origin.DistanceTo(target.Origin)).First();
        }

        /// <summary>
        /// For 2+ connector elements, picks the one whose outward face direction is most
        /// aligned with its connector BasisZ (the true exit/output direction).
        /// Used when the user picks a new element without a prior selection / LastOpenConnector.
        /// </summary>
        private static Connector SelectOutputConnector(
            FamilyInstance instance, List<Connector> openConnectors)
        {
            if (openConnectors.Count == 1) return openConnectors[0];

            Connector best = null;
            double bestDot = double.MinValue;

            foreach (Connector conn in openConnectors)
            {
                XYZ faceDir = RevitHelper.GetFaceDirectionByArea(instance, CurrentFaceArea, null, conn);
                if (faceDir == XYZ.Zero) continue;

                double dot = conn.CoordinateSystem.BasisZ.Normalize()
                                 .DotProduct(faceDir.Normalize());
                // This is the mirror of SelectBestEntryConnector: the largest dot wins, so the
                // face pointing most along BasisZ marks the output.
                if (dot > bestDot) { bestDot = dot; best = conn; }
            }

            // With no matching face on any open connector, the first open one is returned.
            return best ?? openConnectors.First();
        }

        /// <summary>
        /// Rotates so that BasisZ directions are anti-parallel, then moves so that
        /// connector origins are co-located.
        /// </summary>
        private static void FaceSync(Document doc, FamilyInstance instance,
            Connector parentConnector, Connector nextConnector)
        {
            XYZ parentDir = parentConnector.CoordinateSystem.BasisZ;
            XYZ nextDir   = nextConnector.CoordinateSystem.BasisZ;

            // The angle is measured against the reversed entry direction, so connectors that
            // already face each other give 0 and need no turn. Example: parent BasisZ (1,0,0) and
            // entry BasisZ (0,1,0) give 90°.
            double angle   = parentDir.AngleTo(nextDir.Negate());
            // When the two directions are parallel, in either sense, this cross product is zero
            // and the rotation is skipped. The same-direction case is then turned 180° in
            // AlignGeometryToTarget.
            XYZ rotationAxis = parentDir.CrossProduct(nextDir).Normalize();

            if (!rotationAxis.IsZeroLength() && Math.Abs(angle) > 1e-9)
            {
                XYZ anchor = parentConnector.Origin;
                var rotLine = Line.CreateBound(anchor, anchor + rotationAxis);
                ElementTransformUtils.RotateElement(doc, instance.Id, rotLine, angle);
                // Regenerate before measuring moveVec, so the entry origin it uses is the one
                // after the rotation.
                doc.Regenerate();
            }

            // The move comes after the rotation because the rotation pivots on the parent origin
            // and can shift the entry connector.
            XYZ moveVec = parentConnector.Origin - nextConnector.Origin;
            if (moveVec.GetLength() > 1e-9)
                ElementTransformUtils.MoveElement(doc, instance.Id, moveVec);
        }

        /// <summary>
        /// If parent and new element have different neutral-face normals, rotates the
        /// new element by the angle between them (180° about the connector BasisZ when opposite).
        /// </summary>
        private static void RotateElementIfNecessary(Document doc, FamilyInstance instance,
            XYZ parentFace, XYZ instanceFace, Connector connector)
        {
            parentFace   = parentFace.Normalize();
            instanceFace = instanceFace.Normalize();

            // A rotation about instanceFace × parentFace by their angle carries the instance
            // normal onto the parent normal.
            XYZ rotAxis = instanceFace.CrossProduct(parentFace).Normalize();
            double angle = instanceFace.AngleTo(parentFace);

            // Opposite normals → 180° rotation about connector Z
            if (Math.Abs(angle - Math.PI) < 1e-6)
            {
                rotAxis = connector.CoordinateSystem.BasisZ;
                angle   = Math.PI;
            }

            // Zero-length axis or almost no angle means the normals already match within 1e-6 rad.
            if (rotAxis.IsZeroLength() || Math.Abs(angle) < 1e-6) return;

            var rotLine = Line.CreateBound(connector.Origin, connector.Origin + rotAxis);
            ElementTransformUtils.RotateElement(doc, instance.Id, rotLine, angle);
        }

        /// <summary>
        /// Returns (parentNeutralDir, instNeutralDir, parentCurDir, instCurDir) for
        /// REF reconciliation after connection.
        /// </summary>
        private static (XYZ pN, XYZ iN, XYZ pC, XYZ iC) GetNeutralAndDirectionVectors(
            FamilyInstance parent, FamilyInstance instance)
        {
            if (parent == null || instance == null)
                return (XYZ.Zero, XYZ.Zero, XYZ.Zero, XYZ.Zero);

            List<FaceData> parentFaces = CollectFaceData(parent);
            List<FaceData> instFaces   = CollectFaceData(instance);

            XYZ pNeutral = XYZ.Zero, iNeutral = XYZ.Zero;
            XYZ pCurrent = XYZ.Zero, iCurrent = XYZ.Zero;
            double minNeutralDist = double.MaxValue;
            double minCurrentDist = double.MaxValue;

            foreach (FaceData pf in parentFaces)
                foreach (FaceData cf in instFaces)
                {
                    // Only faces of the same kind are paired, and the closest pair by centre
                    // distance is taken as the faces that meet at the joint.
                    if (pf.IsNeutral != cf.IsNeutral) continue;

                    double dist = pf.Origin.DistanceTo(cf.Origin);
                    // Neutral and current pairs keep separate minimums, so a close neutral pair
                    // never hides the closest current pair.
                    if (pf.IsNeutral && dist < minNeutralDist)
                    {
                        minNeutralDist = dist;
                        pNeutral = pf.Normal;
                        iNeutral = cf.Normal;
                    }
                    else if (!pf.IsNeutral && dist < minCurrentDist)
                    {
                        minCurrentDist = dist;
                        pCurrent = pf.Normal;
                        iCurrent = cf.Normal;
                    }
                }

            // A vector stays XYZ.Zero when no face of that kind was found on either element.
            // Callers treat that as "cannot tell" and skip.
            return (pNeutral, iNeutral, pCurrent, iCurrent);
        }

        private struct FaceData
        {
            public XYZ Normal;
            public XYZ Origin;
            public bool IsNeutral;
        }

        private static List<FaceData> CollectFaceData(Element element)
        {
            var result = new List<FaceData>();
            if (element == null) return result;

            Options opt = new Options { ComputeReferences = false, IncludeNonVisibleObjects = true };
            GeometryElement geomElem = element.get_Geometry(opt);
            if (geomElem == null) return result;

            foreach (Solid solid in RevitHelper.ExtractSolids(geomElem))
                foreach (Face face in solid.Faces)
                {
                    double a = face.Area;
                    // Faces are told apart only by area, with a 1e-6 tolerance in internal units.
                    // Either neutral area counts as neutral.
                    bool isNeutral = Math.Abs(a - NeutralFaceArea) < 1e-6 || Math.Abs(a - NeutralFaceAreaAlt) < 1e-6;
                    bool isCurrent = Math.Abs(a - CurrentFaceArea) < 1e-6;
                    // Faces that match none of the three areas are left out, so an element without
                    // such faces yields an empty list.
                    if (!isNeutral && !isCurrent) continue;

                    result.Add(new FaceData
                    {
                        Normal   = RevitHelper.FaceNormal(face).Normalize(),
                        Origin   = RevitHelper.FaceCenter(face),
                        IsNeutral = isNeutral
                    });
                }

            return result;
        }

        // ── Parameter application ─────────────────────────────────────────

        // Writes the draft built by the modular dialog to the placed instance.
        private static void ApplyCustomizeParameters(FamilyInstance instance, Document doc)
        {
            // The draft is read from the singleton, so this works only while Execute has
            // _activeCustomization set.
            ModularParametersHandler.Apply(instance, Instance._activeCustomization);
        }

        internal static void ApplyCombinationParameters(FamilyInstance instance, Document doc)
        {
            // The product and module come from the shared singleton, so callers outside Execute
            // write the same selection.
            var handler = BusbarProductPlaceHandler.Instance;
            CombinationEntry combo = CombinationSession.LastSelected;
            BusbarPluginProduct selProduct = handler.SelectedProduct;
            BusbarPluginProductsDockablePaneModulCodes selMod = handler.SelectedModulCode;

            // Without a selected combination nothing is written, including line id, line name and
            // dimensions.
            if (instance == null || combo == null) return;

            // RAL paint
            if (!string.IsNullOrEmpty(combo.RalDescription))
                Services.RalParameterService.Write(instance, combo.RalDescription);

            // Combination form parameters — driven by BusbarPluginProductListFormParameter table
            var comboParams = PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1 && !string.IsNullOrEmpty(p.ParameterName))
                .ToList();
            foreach (var fp in comboParams)
            {
                string raw = ResolveComboField(combo, fp.ColumnName);
                if (raw == null) continue;
                ApplyFormParam(instance, doc, fp.ParameterName, fp.ColumnName, raw, combo.ProductGroupName);
            }

            // Code parameter
            if (selProduct != null)
            {
                SetParam(instance, BusbarParameter.GProductName.ApiName(), selProduct.ProductName ?? "");
                SetParam(instance, BusbarParameter.VelverenLookup.ApiName(), selMod?.ModulName ?? "");
            }

            // Line ID + Name
            if (!string.IsNullOrEmpty(_currentLineId))
                SetParam(instance, BusbarParameter.LineId.ApiName(), _currentLineId);
            if (!string.IsNullOrEmpty(_currentLineName))
                SetParam(instance, BusbarParameter.LineName.ApiName(), _currentLineName);

            // ElBar_Count ← Conductor; always stored as int
            int conductorCode = ResolveConductorCode(combo.ProductGroupName, combo.Conductor);
            if (conductorCode >= 0)
                SetParam(instance, BusbarParameter.ElBarCount.ApiName(), conductorCode);
            // A null Painted counts as painted, so only an explicit false writes 0.
            SetParam(instance, "Painted", combo.Painted != false ? 1 : 0);

            // BUSBAR_WIDTH "800-900" → width 800, height 900 unless BUSBAR_HEIGHT is given.
            // Modules listed in HeightWidthSwap take the values the other way round.
            string firstW = null;
            string firstH = null;
            if (!string.IsNullOrWhiteSpace(combo.Width))
            {
                // "800-900" gives width 800 and height 900. Anything after a second "-" is
                // ignored, and a separate Height value replaces the height part.
                var parts = combo.Width.Split('-');
                firstW = parts[0].Trim();
                if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
                    firstH = parts[1].Trim();
            }
            if (!string.IsNullOrWhiteSpace(combo.Height))
                firstH = combo.Height.Split('-')[0].Trim();

            string modulName = selMod?.ModulName ?? "";
            if (!string.IsNullOrEmpty(firstW) || !string.IsNullOrEmpty(firstH))
            {
                // Modules listed in HeightWidthSwap take the width value into the height
                // parameters and the reverse.
                if (BusbarModuleTypes.HeightWidthSwap.Contains(modulName))
                {
                    if (!string.IsNullOrEmpty(firstW))
                        SetMmParamAny(instance, doc, firstW,
                            BusbarParameter.DHeight.ApiName(), BusbarParameter.BusductHeight.ApiName());
                    if (!string.IsNullOrEmpty(firstH))
                        SetMmParamAny(instance, doc, firstH,
                            BusbarParameter.DWidth.ApiName(), BusbarParameter.BusductWidth.ApiName());
                }
                else
                {
                    if (!string.IsNullOrEmpty(firstW))
                        SetMmParamAny(instance, doc, firstW,
                            BusbarParameter.DWidth.ApiName(), BusbarParameter.BusductWidth.ApiName());
                    if (!string.IsNullOrEmpty(firstH))
                        SetMmParamAny(instance, doc, firstH,
                            BusbarParameter.DHeight.ApiName(), BusbarParameter.BusductHeight.ApiName());
                }
                // Regenerate only when a dimension was present, so dependent geometry and REF
                // update before the next step.
                doc.Regenerate();
            }
        }

        // ── REF reconciliation ────────────────────────────────────────────

        /// <summary>
        /// After all parameters are applied, ensures the placed element has the right
        /// Ref value. Rotating a metal elbow changes which face is neutral, which
        /// causes the family parameter engine to recalculate Ref from geometry — so
        /// we explicitly flip Neutral_Inside when the applied ref doesn't match.
        /// </summary>
        private static void ReconcileRef(Document doc, FamilyInstance instance, string expectedRef)
        {
            if (string.IsNullOrWhiteSpace(expectedRef)) return;

            Parameter refParam = instance.Get(BusbarParameter.Ref);
            if (refParam == null) return;

            string currentRef = refParam.AsString();
            if (string.Equals(currentRef, expectedRef, StringComparison.OrdinalIgnoreCase)) return;

            Parameter niParam  = instance.Get(BusbarParameter.NeutralInside);
            Parameter ecdParam = instance.Get(BusbarParameter.ElectricCurrentDirection);

            // ── Metal elbow path ──
            // Swap DWidth/DHeight and try Ni values directly, verifying each step with
            // doc.Regenerate(), then fall back to the Ni/ECD combinations.
            if (BusbarModuleTypes.Elbow.Contains(expectedRef))
            {
                // Each dimension uses the D_ parameter when present, otherwise the Busduct one.
                Parameter dW = instance.Get(BusbarParameter.DWidth)  ?? instance.Get(BusbarParameter.BusductWidth);
                Parameter dH = instance.Get(BusbarParameter.DHeight) ?? instance.Get(BusbarParameter.BusductHeight);
                int niInitial = niParam?.AsInteger() ?? 0;

                if (dW != null && dH != null && !dW.IsReadOnly && !dH.IsReadOnly)
                {
                    // Swap width and height.
                    double w = dW.AsDouble();
                    double h = dH.AsDouble();
                    // The raw internal values are exchanged, so no unit conversion is involved.
                    dW.Set(h);
                    dH.Set(w);
                    doc.Regenerate();
                    // The family recomputes REF from geometry on regenerate, so each attempt is
                    // checked by reading REF back.
                    if (string.Equals(refParam.AsString(), expectedRef, StringComparison.OrdinalIgnoreCase))
                        return;

                    // Ni flip with swap in place as an alternative target.
                    if (niParam != null && !niParam.IsReadOnly)
                    {
                        // The attempts run in this order: swap, swap with Ni flipped, native size
                        // with Ni flipped, then Ni restored. The first one that gives the expected
                        // REF stops the search.
                        niParam.Set(niInitial == 0 ? 1 : 0);
                        doc.Regenerate();
                        if (string.Equals(refParam.AsString(), expectedRef, StringComparison.OrdinalIgnoreCase))
                            return;
                    }

                    // Undo swap, Ni flipped — try the native arrangement.
                    dW.Set(w);
                    dH.Set(h);
                    doc.Regenerate();
                    if (string.Equals(refParam.AsString(), expectedRef, StringComparison.OrdinalIgnoreCase))
                        return;

                    // Last resort: restore initial Ni.
                    if (niParam != null && !niParam.IsReadOnly)
                    {
                        // Width and height are back to their original values here; only Ni is
                        // returned to its starting value before the Ni/ECD search.
                        niParam.Set(niInitial);
                        doc.Regenerate();
                    }
                }
                else if (niParam != null && !niParam.IsReadOnly)
                {
                    // Fallback when DW/DH parameters aren't accessible — Ni flip only.
                    niParam.Set(niInitial == 0 ? 1 : 0);
                    doc.Regenerate();
                    if (string.Equals(refParam.AsString(), expectedRef, StringComparison.OrdinalIgnoreCase))
                        return;
                    niParam.Set(niInitial);
                    doc.Regenerate();
                }
                // Whatever the elbow attempts left behind, the four Ni/ECD combinations are still
                // tried afterwards.
                TryNiEcdCombos(doc, refParam, niParam, ecdParam, expectedRef);
                return;
            }

            // ── T-module hard-set path ────────────────────────────────────────
            // Set Electric_Current_Direction and Elbow_Current_Direction directly:
            //   TO      → ECD=0, Elbow ECD=1
            //   TYR     → ECD=1 when Ni is 1, else 0; Elbow ECD=0
            //   others  → ECD=1 when Ni is 0, else 0; Elbow ECD=0
            if (BusbarModuleTypes.TModules.Contains(expectedRef))
            {
                Parameter elbowEcd = instance.Get(BusbarParameter.ElbowCurrentDirection);

                int curNi  = niParam?.AsInteger()   ?? 0;

                int ecdValue, elbowEcdValue;
                // The switch compares upper-case, so "to" and "TO" take the same branch. Ni is
                // read as it stands and never changed here.
                switch (expectedRef.ToUpperInvariant())
                {
                    case "TO":
                        ecdValue  = 0; elbowEcdValue = 1;
                        break;

                    case "TYR":
                        ecdValue  = curNi == 1 ? 1 : 0; elbowEcdValue = 0;
                        break;

                    default:
                        ecdValue  = curNi == 0 ? 1 : 0; elbowEcdValue = 0;
                        break;
                }

                // Values are written without reading REF back, and read-only or missing parameters
                // are skipped.
                if (ecdParam     != null && !ecdParam.IsReadOnly)     ecdParam.Set(ecdValue);
                if (elbowEcd     != null && !elbowEcd.IsReadOnly)     elbowEcd.Set(elbowEcdValue);

                doc.Regenerate();
                return;
            }

            // Other families → try Ni, ECD, and (ECD, Ni) combos.
            TryNiEcdCombos(doc, refParam, niParam, ecdParam, expectedRef);
        }

        private static bool TryNiEcdCombos(Document doc, Parameter refParam, Parameter niParam, Parameter ecdParam, string expectedRef)
        {
            // Combinations run in the order (Ni 0, ECD 0), (0, 1), (1, 0), (1, 1), and the first
            // match stops. With no match, Ni 1 and ECD 1 stay written.
            for (int ni = 0; ni <= 1; ni++)
            {
                for (int ecd = 0; ecd <= 1; ecd++)
                {
                    // A missing or read-only parameter is left as is while the other one still
                    // changes, so the same state can be tried twice.
                    if (niParam  != null && !niParam.IsReadOnly)  niParam.Set(ni);
                    if (ecdParam != null && !ecdParam.IsReadOnly) ecdParam.Set(ecd);
                    doc.Regenerate();
                    if (string.Equals(refParam.AsString(), expectedRef, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flips Neutral_Inside if the applied ref doesn't match expected.
        /// Used after FaceSync/rotation for non-elbow, non-T families.
        /// </summary>
        private static void ReconcileRefNiOnly(Document doc, FamilyInstance instance, string expectedRef)
        {
            if (string.IsNullOrWhiteSpace(expectedRef)) return;

            Parameter refParam = instance.Get(BusbarParameter.Ref);
            if (refParam == null) return;

            string currentRef = refParam.AsString();
            if (string.Equals(currentRef, expectedRef, StringComparison.OrdinalIgnoreCase)) return;

            Parameter niParam = instance.Get(BusbarParameter.NeutralInside);
            if (niParam == null || niParam.IsReadOnly) return;

            // Ni is a 0/1 switch, and it is restored when flipping does not give the expected REF.
            int current = niParam.AsInteger();
            niParam.Set(current == 0 ? 1 : 0);
            doc.Regenerate();

            // If still wrong, restore original
            if (!string.Equals(refParam.AsString(), expectedRef, StringComparison.OrdinalIgnoreCase))
            {
                niParam.Set(current);
                doc.Regenerate();
            }
        }

        /// <summary>
        /// Maps a user-configured ProductListFormParameters.ColumnName to its canonical
        /// upper-case column name.
        /// </summary>
        private static string NormalizeComboColumn(string columnName)
        {
            switch (columnName?.Trim().ToUpperInvariant())
            {
                // Aliases map to one canonical name. Any other value is just trimmed and
                // upper-cased, and null stays null.
                case "PRODUCTGROUP": return "PRODUCTGROUPNAME";
                case "IPRATE":       return "PROTECTIONDEGREE";
                case "BARCOUNT":     return "CONDUCTOR";
                case "BUSBAR_WIDTH": return "WIDTH";
                case "BUSBAR_HEIGHT": return "HEIGHT";
                default:             return columnName?.Trim().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Returns the CombinationEntry field value for a column name. Unknown column
        /// names return null so the caller can skip them.
        /// </summary>
        private static string ResolveComboField(CombinationEntry combo, string columnName)
        {
            switch (NormalizeComboColumn(columnName))
            {
                case "LINENAME":          return combo.LineName;
                case "PRODUCTGROUPNAME":  return combo.ProductGroupName;
                case "MATERIAL":          return combo.Material;
                case "AMPER":             return combo.Amper;
                case "BUSBARCODE":        return combo.BusbarCode;
                case "CONDUCTOR":         return combo.Conductor;
                case "PROTECTIONDEGREE":  return combo.ProtectionDegree;
                case "WIDTH":             return combo.Width;
                case "HEIGHT":            return combo.Height;
                // Unknown columns return null, and callers skip them without writing.
                default:                  return null;
            }
        }

        /// <summary>
        /// Writes one combination field onto the instance using a type conversion
        /// that matches the canonical column name (Material → code, IP → int,
        /// BarCount/Conductor → int, dimensions → mm, everything else → string).
        /// </summary>
        private static void ApplyFormParam(FamilyInstance instance, Document doc,
            string paramName, string columnName, string rawValue, string productGroupName = null)
        {
            switch (NormalizeComboColumn(columnName))
            {
                case "MATERIAL":
                    // The two SetParam overloads differ: this one writes through RevitHelper,
                    // while the one with doc writes every parameter of that name with unit
                    // conversion.
                    SetParam(instance, paramName, MaterialToCode(rawValue));
                    break;
                case "PROTECTIONDEGREE":
                    int ip = ParseIpRate(rawValue);
                    if (ip >= 0) SetParam(instance, paramName, ip);
                    break;
                case "CONDUCTOR":
                    int cndCode = ResolveConductorCode(productGroupName, rawValue);
                    if (cndCode >= 0) SetParam(instance, paramName, cndCode);
                    break;
                case "WIDTH":
                case "HEIGHT":
                    SetMmParam(instance, doc, paramName, rawValue);
                    break;
                default:
                    SetParam(instance, doc, paramName, rawValue);
                    break;
            }
        }

        /// <summary>Applies combo parameters to an element. BUSBAR_WIDTH / BUSBAR_HEIGHT are strings like "400-500"; electrical params (CONDUCTOR, MATERIAL, IP, color, paint) are forced.</summary>
        /// <param name="skipDimensions">True when width/height are computed per placement —
        /// the combo's value must then neither overwrite nor wipe them.</param>
        public static void ApplyComboParams(Element el, Document doc, CombinationEntry combo,
            bool skipDimensions = false, bool applyRal = true)
        {
            if (el == null || doc == null || combo == null) return;
            if (applyRal && !string.IsNullOrEmpty(combo.RalDescription))
                Services.RalParameterService.Write(el, combo.RalDescription);

            // Table-driven form parameters (same as ApplyCombinationParameters)
            var comboParams = PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1 && !string.IsNullOrEmpty(p.ParameterName))
                .ToList();
            foreach (var fp in comboParams)
            {
                string raw = ResolveComboField(combo, fp.ColumnName);
                if (raw == null) continue;

                var normalized = NormalizeComboColumn(fp.ColumnName);
                // With skipDimensions, width and height from the table are skipped as well as the
                // split values below.
                if (skipDimensions && (normalized == "WIDTH" || normalized == "HEIGHT")) continue;

                switch (normalized)
                {
                    case "MATERIAL":
                        SetParam(el, fp.ParameterName, MaterialToCode(raw));
                        break;
                    case "PROTECTIONDEGREE":
                        int ip = ParseIpRate(raw);
                        if (ip >= 0) SetParam(el, fp.ParameterName, ip);
                        break;
                    case "CONDUCTOR":
                        int cndCode = ResolveConductorCode(combo.ProductGroupName, raw);
                        if (cndCode >= 0) SetParam(el, fp.ParameterName, cndCode);
                        break;
                    case "WIDTH":
                    case "HEIGHT":
                        SetMmParam(el, doc, fp.ParameterName, raw);
                        break;
                    default:
                        SetParam(el, doc, fp.ParameterName, raw);
                        break;
                }
            }

            // ElBar_Count ← Conductor ("2bar"→2, "4bar"→4); always stored as int
            int conductorCode = ResolveConductorCode(combo.ProductGroupName, combo.Conductor);
            if (conductorCode >= 0)
                SetParam(el, BusbarParameter.ElBarCount.ApiName(), conductorCode);
            SetParam(el, "Painted", combo.Painted != false ? 1 : 0);

            // BUSBAR_WIDTH "800-900" → D_Width/BusductWidth = 800 (1st number); BUSBAR_HEIGHT "150-200" → D_Height/BusductHeight = 150 (1st number).
            // "not yet determined" combos leave both null/empty — Revit param untouched.
            if (!skipDimensions)
            {
                string firstW = null;
                string firstH = null;
                if (!string.IsNullOrWhiteSpace(combo.Width))
                {
                    var parts = combo.Width.Split('-');
                    firstW = parts[0].Trim();
                    if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
                        firstH = parts[1].Trim();
                }
                if (!string.IsNullOrWhiteSpace(combo.Height))
                    firstH = combo.Height.Split('-')[0].Trim();
                if (!string.IsNullOrEmpty(firstW))
                    SetMmParamAny(el, doc, firstW,
                        BusbarParameter.DWidth.ApiName(), BusbarParameter.BusductWidth.ApiName());
                if (!string.IsNullOrEmpty(firstH))
                    SetMmParamAny(el, doc, firstH,
                        BusbarParameter.DHeight.ApiName(), BusbarParameter.BusductHeight.ApiName());
            }

        }

        /// <summary>
        /// Writes the RAL paint and the combination fields except width/height — Material,
        /// IP, Conductor and the other string fields, ElBar_Count, Painted, plus the
        /// per-dialog LineId / LineName. Width and height stay empty for run-time input.
        /// </summary>
        public static void ApplyElectricalOnlyParams(Element el, Document doc,
            CombinationEntry combo, string lineId, string lineName)
        {
            if (el == null || doc == null || combo == null) return;
            if (!string.IsNullOrEmpty(combo.RalDescription))
                Services.RalParameterService.Write(el, combo.RalDescription);

            var comboParams = PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1 && !string.IsNullOrEmpty(p.ParameterName))
                .ToList();

            foreach (var fp in comboParams)
            {
                string col = NormalizeComboColumn(fp.ColumnName);
                // Width and height are skipped before resolving the field, so the parameters stay
                // as they are.
                if (col == "WIDTH" || col == "HEIGHT") continue;

                string raw = ResolveComboField(combo, fp.ColumnName);
                if (raw == null) continue;

                switch (col)
                {
                    case "MATERIAL":
                        SetParam(el, fp.ParameterName, MaterialToCode(raw));
                        break;
                    case "PROTECTIONDEGREE":
                        int ip = ParseIpRate(raw);
                        if (ip >= 0) SetParam(el, fp.ParameterName, ip);
                        break;
                    case "CONDUCTOR":
                        int cndCode = ResolveConductorCode(combo.ProductGroupName, raw);
                        if (cndCode >= 0) SetParam(el, fp.ParameterName, cndCode);
                        break;
                    default:
                        SetParam(el, doc, fp.ParameterName, raw);
                        break;
                }
            }

            int conductorCode = ResolveConductorCode(combo.ProductGroupName, combo.Conductor);
            if (conductorCode >= 0)
                SetParam(el, BusbarParameter.ElBarCount.ApiName(), conductorCode);
            SetParam(el, "Painted", combo.Painted != false ? 1 : 0);

            // LineId and LineName come from the caller rather than the session fields.
            if (!string.IsNullOrEmpty(lineId))   el.Write(BusbarParameter.LineId,   lineId);
            if (!string.IsNullOrEmpty(lineName)) el.Write(BusbarParameter.LineName, lineName);
        }

        private static void SetParam(Element elem, string name, object value)
        {
            // A null value writes nothing and leaves the parameter as it was.
            if (value == null) return;
            RevitHelper.SetParameterValue(elem, name, value);
        }

        /// <summary>
        /// Catalog-driven write: writes to every parameter of the element with the
        /// given name (instance + any type-level family variant).
        /// </summary>
        private static void SetParam(Element elem, Document doc, string name, object value)
        {
            if (value == null) return;
            // Every parameter with this name is written, so instance and type variants of the same
            // name all get the value.
            foreach (Parameter p in elem.GetAllParametersByName(name))
                SetCatalogValue(p, value);
        }

        private static void SetCatalogValue(Parameter p, object value)
        {
            if (p == null || p.IsReadOnly) return;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        p.Set(value.ToString());
                        break;
                    case StorageType.Integer:
                        // Integer parameters accept an int or any text that parses as an int.
                        // Anything else is left unchanged.
                        if (value is int iv) p.Set(iv);
                        else if (int.TryParse(value.ToString(), out int indirect)) p.Set(indirect);
                        break;
                    case StorageType.Double:
                        double dbl;
                        if (value is double dv) dbl = dv;
                        else if (!double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out dbl)) break;
                        switch (p.Definition.ParameterType)
                        {
                            case ParameterType.Length:
                                // Length catalog values are in millimetres. Example: "2500"
                                // becomes about 8.2021 ft internally.
                                dbl = UnitUtils.ConvertToInternalUnits(dbl, DisplayUnitType.DUT_MILLIMETERS);
                                break;
                            case ParameterType.ElectricalCurrent:
                                dbl = UnitUtils.ConvertToInternalUnits(dbl, DisplayUnitType.DUT_AMPERES);
                                break;
                            case ParameterType.Number:
                                break;
                            default: // other unit types are left untouched
                                // Other unit types return without writing, so an unconverted value
                                // is never stored in them.
                                return;
                        }
                        p.Set(dbl);
                        break;
                }
            }
            catch
            {
                // A bad catalog entry shouldn't fail the whole placement — this one
                // parameter is simply left as it was.
            }
        }

        private static void SetMmParam(Element elem, Document doc, string name, string mmString)
        {
            if (string.IsNullOrWhiteSpace(mmString)) return;
            // A comma is first turned into a point, so "1,5" reads as 1.5 mm.
            if (!double.TryParse(mmString.Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out double mm)) return;
            // Zero, negative and unparseable values leave the parameter untouched.
            if (mm <= 0) return; // never write literal zeros
            Parameter p = elem.LookupParameter(name)
                       ?? SharedParameterAliases.Lookup(elem, name);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
            try
            {
                // Example: 400 mm becomes about 1.3123 ft.
                double internalUnits = UnitUtils.ConvertToInternalUnits(mm, DisplayUnitType.DUT_MILLIMETERS);
                p.Set(internalUnits);
            }
            catch { }
        }

        /// <summary>Tries each candidate parameter name in order; first existing writable Double param wins. Returns true if any was set.</summary>
        private static bool SetMmParamAny(Element elem, Document doc, string mmString, params string[] names)
        {
            if (string.IsNullOrWhiteSpace(mmString)) return false;
            if (!double.TryParse(mmString.Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out double mm)) return false;
            if (mm <= 0) return false; // never write literal zeros
            foreach (var n in names)
            {
                Parameter p = elem.LookupParameter(n)
                           ?? SharedParameterAliases.Lookup(elem, n);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                // A write that throws moves on to the next candidate name rather than giving up.
                try { p.Set(UnitUtils.ConvertToInternalUnits(mm, DisplayUnitType.DUT_MILLIMETERS)); return true; }
                catch { continue; }
            }
            return false;
        }

        private static int ResolveConductorCode(string productGroupName, string conductor)
        {
            if (string.IsNullOrWhiteSpace(conductor) || string.IsNullOrWhiteSpace(productGroupName))
                return -1;

            var group = PluginDataStore.MainProductGroups?
                .FirstOrDefault(g => string.Equals(g.ProductGroupName, productGroupName, StringComparison.OrdinalIgnoreCase));
            if (group == null) return -1;

            // Configurations and ConductorCodes are parallel comma lists matched by position.
            // Example: "2bar,4bar" with "2,4" maps "4bar" to 4.
            string[] configs = (group.Configurations ?? "").Split(',');
            string[] codes   = (group.ConductorCodes ?? "").Split(',');

            for (int i = 0; i < configs.Length; i++)
            {
                if (!string.Equals(configs[i].Trim(), conductor.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // A configuration without a usable code at the same position keeps searching. When
                // nothing matches, -1 is returned and callers skip the write.
                if (i < codes.Length && int.TryParse(codes[i].Trim(), out int code)) return code;
            }
            return -1;
        }

        /// <summary>Copper → 2, Aluminium/Aluminum/"wrapped aluminium" → 1. Unknown → 1 (aluminium default).</summary>
        private static int MaterialToCode(string material)
        {
            // A blank material gives 1.
            if (string.IsNullOrWhiteSpace(material)) return 1;
            string t = material.Trim().ToLowerInvariant();
            if (t.Contains("copper") || t.Contains("cu")) return 2;
            return 1; // aluminium or unknown → 1
        }

        /// <summary>"IP55" → 55, "IP65" → 65, etc. Strips the "IP" prefix. Returns -1 if unparseable.</summary>
        private static int ParseIpRate(string protectionDegree)
        {
            if (string.IsNullOrWhiteSpace(protectionDegree)) return -1;
            // Keep only the numeric suffix of a codes entry like "IP55" / "ip55" / "55".
            string digits = new string(protectionDegree.SkipWhile(c => !char.IsDigit(c)).ToArray());
            return int.TryParse(digits, out int val) ? val : -1;
        }

        /// <summary>
        /// PCn increments for EVERY placed element in the session, regardless of Ref.
        /// Reference Number (and Position, which shares its value) advances only when the
        /// placed element's combination fingerprint (Ref + GMark + dimension/angle params)
        /// is new in the session; repeats share the existing number.
        /// </summary>
        private static void AssignSequentialNumbers(Document doc, FamilyInstance instance)
        {
            if (instance == null) return;

            // PCn: always increments so every piece physically placed in the model
            // has a unique index (1..N across the session).
            SetParam(instance, BusbarParameter.VelverenPcn.ApiName(),
                     _currentPartNumber.ToString());
            _currentPartNumber++;

            // Reference Number: fingerprint-based, monotonic within the session.
            string fp = BuildReferenceFingerprint(instance);
            int refNumber;
            // The fingerprint map and counter are static, so repeats are recognised across every
            // placement until InitLineSession, ResetChain or a resync clears them. Example: three
            // identical straights get PCn 1, 2, 3 and Reference Number 1, 1, 1.
            if (!_assignedFingerprints.TryGetValue(fp, out refNumber))
            {
                refNumber = _referenceNumberCounter++;
                _assignedFingerprints[fp] = refNumber;
            }
            SetParam(instance, BusbarParameter.ReferenceNumber.ApiName(),
                     refNumber.ToString());
            // Position always mirrors the Reference Number.
            SetParam(instance, BusbarParameter.Position.ApiName(),
                     refNumber.ToString());
        }

        /// <summary>
        /// Reads the maximum PCn and Reference Number on the anchor's chain plus the
        /// fingerprint → number map, then sets the counters to continue from there rather
        /// than starting from 1. Prevents collisions when the user anchors a new element
        /// to a chain that was already numbered.
        /// </summary>
        private static void SyncNumberingFromExistingChain(Document doc, Element anchor)
        {
            if (anchor == null) return;

            var connected = RevitHelper.GetAllConnectedElements(anchor, false);

            int maxPcn = 0;
            int maxGroup = 0;
            var fpToGroup = new Dictionary<string, int>();

            foreach (Element el in connected)
            {
                if (!(el is FamilyInstance fi)) continue;

                Parameter pcnParam = fi.Get(BusbarParameter.VelverenPcn);
                if (pcnParam != null)
                {
                    int v;
                    // PCn and Reference Number are each parsed whether stored as text or integer.
                    // Values that do not parse are ignored for the maximum.
                    if (int.TryParse(pcnParam.StorageType == StorageType.String
                            ? pcnParam.AsString()
                            : pcnParam.AsInteger().ToString(), out v))
                        if (v > maxPcn) maxPcn = v;
                }

                // Reference Number group sync — rebuild the fingerprint map too so
                // new elements placed on top of an existing chain reuse the
                // already-used group number instead of handing out a duplicate.
                Parameter refParam = fi.Get(BusbarParameter.ReferenceNumber);
                if (refParam != null)
                {
                    int v;
                    if (int.TryParse(refParam.StorageType == StorageType.String
                            ? refParam.AsString()
                            : refParam.AsInteger().ToString(), out v))
                    {
                        if (v > maxGroup) maxGroup = v;
                        string fp = BuildReferenceFingerprint(fi);
                        // When two elements share a fingerprint but carry different numbers, the
                        // first one met in GetAllConnectedElements order wins.
                        if (!string.IsNullOrEmpty(fp) && !fpToGroup.ContainsKey(fp))
                            fpToGroup[fp] = v;
                    }
                }
            }

            // Counters continue after the largest values found on the chain. Example: PCn up to 7
            // and Reference Number up to 4 give next PCn 8 and next Reference Number 5.
            _currentPartNumber = maxPcn + 1;
            _referenceNumberCounter = maxGroup + 1;

            _assignedFingerprints.Clear();
            foreach (var kv in fpToGroup)
                _assignedFingerprints[kv.Key] = kv.Value;
        }

        private static string BuildReferenceFingerprint(FamilyInstance instance)
        {
            // Two modules are treated as the same combination — and therefore share
            // a Reference Number — iff all their identity parameters read back equal:
            //   Ref + GMark + A + A1 + B + B1 + C + H + ODimen + CDimen + DRotationAngle.
            string Str(string name)
            {
                Parameter p = instance.LookupParameter(name);
                // A parameter that is absent or not text reads as "".
                return p?.AsString() ?? "";
            }
            double Num(string name)
            {
                Parameter p = instance.LookupParameter(name);
                if (p == null || p.StorageType != StorageType.Double) return 0.0;
                // Rounding to 4 decimals of a foot is about 0.03 mm, so lengths that differ only
                // by floating error give the same fingerprint.
                return Math.Round(p.AsDouble(), 4); // round to 1e-4 ft to avoid float noise
            }

            // A missing text parameter adds an empty segment and a missing or non-double numeric
            // one adds 0, so the key always has 11 "|"-separated parts.
            return string.Join("|",
                Str(BusbarParameter.Ref.ApiName()),
                Str(BusbarParameter.GMark.ApiName()),
                Num(BusbarParameter.A.ApiName()),
                Num(BusbarParameter.A1.ApiName()),
                Num(BusbarParameter.B.ApiName()),
                Num(BusbarParameter.B1.ApiName()),
                Num(BusbarParameter.C.ApiName()),
                Num(BusbarParameter.H.ApiName()),
                Num(BusbarParameter.ODimen.ApiName()),
                Num(BusbarParameter.CDimen.ApiName()),
                Num(BusbarParameter.DRotationAngle.ApiName()));
        }

        private static Connector ResolveTargetConnector(UIDocument uidoc)
        {
            if (LastPlacedElement == null) return null;

            var openConns = RevitHelper.GetOpenConnectors(LastPlacedElement);

            // Prefer the stored connector as long as it is still open on the element —
            // the user no longer has to select a connector each placement.
            if (LastOpenConnector != null)
            {
                try
                {
                    // The stored connector is matched by connector id plus owner id, since the
                    // list is fetched fresh each time.
                    var match = openConns.FirstOrDefault(c =>
                        c.Id == LastOpenConnector.Id && c.Owner.Id == LastOpenConnector.Owner.Id);
                    if (match != null) return match;
                }
                catch { }
            }

            // Stored connector missing (deleted / rotated): user picks from the open set.
            LastOpenConnector = SelectContinuationConnector(uidoc, LastPlacedElement);
            return LastOpenConnector; // null = user cancelled
        }

        private static Connector SelectConnectorByProximity(
            UIDocument uidoc, List<Connector> connectors)
        {
            try
            {
                XYZ clickPt = uidoc.Selection.PickPoint(
                    Autodesk.Revit.UI.Selection.ObjectSnapTypes.None,
                    "Which connector do you want to continue from? Click near it.");

                return connectors
                    .OrderBy(c => c.Origin.DistanceTo(clickPt))
                    .First();
            }
            catch
            {
                // Any failure or cancel returns the first connector instead of null, so the caller
                // always gets one.
                return connectors.First();
            }
        }

        private static Connector GetClosestConnector(Element element, XYZ pt) =>
            RevitHelper.GetConnectors(element).Any()
                ? RevitHelper.GetConnectors(element)
                             .OrderBy(c => c.Origin.DistanceTo(pt))
                             .First()
                : null;

        private static Element PickExistingVELVERENElement(UIDocument uidoc, Document doc)
        {
            try
            {
                Reference selection = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new VELVERENElementSelectionFilter(),
                    "Select an VELVEREN busbar element with an open connector");

                return doc.GetElement(selection);
            }
            catch
            {
                // A cancel or any other failure returns null, which PlaceFirst treats as a stop.
                return null;
            }
        }

        private static string _currentLineId;
        private static string _currentLineName;
        private static int    _lineCounter;
        private static ElementId _highlightedElementId;  // Track highlighted element for cleanup

        private static int _currentPartNumber = 1;
        private static int _referenceNumberCounter = 1;
        private static readonly Dictionary<string, int> _assignedFingerprints = new Dictionary<string, int>();

        private static void InitLineSession()
        {
            // Every new line gets a fresh GUID as its id, even when the name repeats.
            _currentLineId = Guid.NewGuid().ToString();

            // Use LineName entered by user; fall back to "Line N" if empty
            var combo = Data.CombinationSession.LastSelected;
            if (combo != null && !string.IsNullOrWhiteSpace(combo.LineName))
            {
                _currentLineName = combo.LineName.Trim();
            }
            else
            {
                _currentLineName = $"Line {++_lineCounter}";
            }

            // Reset part & reference number counters for new line (chain-scoped)
            _currentPartNumber = 1;
            _referenceNumberCounter = 1;

            _assignedFingerprints.Clear();
        }

        // ── Start/End module connection check ────────────────────────────

        /// <summary>Cached set of modul names that belong to any Start* or End* category.</summary>
        private static HashSet<string> _startEndModulNames;

        private static HashSet<string> GetStartEndModulNames()
        {
            // The set is built once and kept for the process, so later changes to category data
            // are not picked up.
            if (_startEndModulNames != null) return _startEndModulNames;
            _startEndModulNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var startEndCatIds = new HashSet<int>(
                    PluginDataStore.DockablePaneCategories
                        .Where(c => c.CategoryName != null && (
                            c.CategoryName.IndexOf("Start", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            c.CategoryName.IndexOf("End", StringComparison.OrdinalIgnoreCase) >= 0))
                        .Select(c => c.Id));
                // An empty result is cached too, so no module is then treated as Start or End.
                if (startEndCatIds.Count == 0) return _startEndModulNames;
                foreach (var m in PluginDataStore.DockablePaneModulCodes
                    .Where(m => m.DockablePaneCategoryId.HasValue
                             && startEndCatIds.Contains(m.DockablePaneCategoryId.Value)
                             && !string.IsNullOrWhiteSpace(m.ModulName)))
                {
                    _startEndModulNames.Add(m.ModulName);
                }
            }
            catch { }
            return _startEndModulNames;
        }

        private static bool _isPickingBranch;  // Prevents reentrancy during SelectBranchConnector

        /// <summary>True when fi is a Start/End module (from DB category) that is already connected at some connector.</summary>
        internal static bool IsConnectedStartOrEndModule(FamilyInstance fi)
        {
            // A module is identified by its REF value matching a modul name. Elements without a
            // REF never count.
            string refVal = fi.Get(BusbarParameter.Ref)?.AsString();
            if (string.IsNullOrWhiteSpace(refVal)) return false;
            if (!GetStartEndModulNames().Contains(refVal)) return false;
            // Any connected connector counts, so a Start or End module is locked after its first
            // connection.
            return RevitHelper.GetConnectors(fi).Any(c => c.IsConnected);
        }

        /// <summary>
        /// Restores previous element's color to default and highlights the new element.
        /// Always cleans up the old highlight, even if the new element is already valid.
        /// </summary>
        internal static void HighlightActiveElement(Document doc, Element newElement)
        {
            try
            {
                // The colour change needs its own transaction. Any failure is swallowed, so
                // highlighting never blocks a placement.
                using (Transaction t = new Transaction(doc, "VELVEREN - Update Highlight"))
                {
                    t.Start();
                    
                    // STEP 1: Restore previous element's color (cleanup)
                    if (_highlightedElementId != null)
                    {
                        Element prevElement = doc.GetElement(_highlightedElementId);
                        if (prevElement != null)
                        {
                            RevitHelper.ResetElementColor(doc, prevElement);
                        }
                    }
                    
                    // STEP 2: Set new element's color
                    RevitHelper.SetElementColor(doc, newElement, new Color(0, 210, 180));
                    
                    // STEP 3: Track new element
                    _highlightedElementId = newElement.Id;
                    
                    t.Commit();
                }
            }
            catch { }
        }

        private static bool IsElementValid(Document doc, Element element)
        {
            if (element == null) return false;
            try
            {
                // A deleted element, or one whose id cannot be read, counts as invalid.
                return doc.GetElement(element.Id) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Guide-line ID allowlist for SelectBranchConnector. Only the temporary guide
        /// model lines we explicitly placed qualify — every other element is rejected.
        /// AllowReference returns false to also block face/point picks.
        /// </summary>
        private class GuideLineSelectionFilter : ISelectionFilter
        {
            private readonly HashSet<ElementId> _allowed;
            public GuideLineSelectionFilter(HashSet<ElementId> allowed) => _allowed = allowed;

            public bool AllowElement(Element elem) => _allowed.Contains(elem.Id);
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        public string GetName() => "BusbarProductPlace";
    }
}
