/*
 * Provides Revit commands and external-event handlers that insert saved busbar lines and connect,
 * disconnect or switch busbar elements. SavedProjectsInsertHandler takes a queued batch of line
 * contents and sends JSON-looking entries to the file importer. It places the items of every other
 * entry in one transaction, reconnects them in a second, then selects and zooms to everything it
 * placed. CreateBusbarFilterEventHandler runs a single queued action on the API thread.
 * ConnectModule, DisconnectModule and SwitchBusbarModule ask the user for picks or a mode and wrap
 * the manager calls in a transaction that commits on success and rolls back otherwise. Both
 * handlers share state through static Instance and Event members, and the insert handler keeps a
 * pair set across calls that is cleared at the end of each Execute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.UI;
using BusbarPluginV2_R19_R20_R21.Updaters;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    // ══════════════════════════════════════════════════════════════════════
    //  Saved Projects — Insert into active project
    // ══════════════════════════════════════════════════════════════════════
    /// <summary>
    /// External-event handler that inserts one or more saved lines into the
    /// user's active Revit project. Each saved line is placed as its own new
    /// line and its elements are reconnected to one another. Contents that
    /// are legacy JSON go through the file importer instead.
    /// </summary>
    public class SavedProjectsInsertHandler : IExternalEventHandler
    {
        /// <summary>
        /// Batch to insert, set before the event is raised. Execute reads it once and clears it. An
        /// entry whose first non-whitespace character is '{' is treated as legacy JSON; any other
        /// non-blank entry is handed to BusbarLineSerializer.
        /// </summary>
        public List<string> LineContentsJson { get; set; }

        public void Execute(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc     = uidoc?.Document;

            // The batch is copied to a local and the property is cleared, so a repeated raise with
            // no new content finds null and returns at the guard below.
            var lineContents = LineContentsJson;
            LineContentsJson = null;

            if (doc == null || lineContents == null || lineContents.Count == 0) return;

            // ── Legacy lines inside the batch → old import path ─────────────
            var legacyJsons  = new List<string>();
            // Entries are classified by their first non-whitespace character and blank entries are
            // dropped; for example "  {\"x\":1}" goes to legacyJsons and any other text goes to
            // projectLists.
            var projectLists = new List<string>();
            foreach (var content in lineContents)
            {
                if (string.IsNullOrWhiteSpace(content)) continue;
                if (content.TrimStart().StartsWith("{")) legacyJsons.Add(content);
                else projectLists.Add(content);
            }

            foreach (var json in legacyJsons)
            {
                // Each legacy import has its own try, so a failing entry shows an error and the
                // remaining entries are still imported.
                try
                {
                    var importer = new ImportEasyBusbarFile();
                    importer.RunImportFromJson(app, json);
                }
                catch (Exception ex)
                {
                    VELVERENDialog.ShowError("Failed to insert the saved line(s):\n" + ex.Message, "Saved Projects");
                }
            }

            // A batch of only legacy entries returns here, before the updaters are touched.
            if (projectLists.Count == 0) return;

            var placed = new List<ElementId>();

            // The factor divides saved double parameter values in SetInstanceParameters; 304.8 is
            // used when the unit type can't be read.
            double unitFactor;
            try     { unitFactor = new RevitUnitType(doc).UnitFactor; }
            catch   { unitFactor = 304.8; }

            // Suspend the instance and duct updaters for the whole insert.
            // They are re-registered in the finally block below once the
            // transactions are committed.
            try { InstanceUpdater.Unregister(); } catch { }
            // Each unregister has its own try, so a failure in one still lets the other run.
            try { DuctUpdater.Unregister();     } catch { }

            // The finally of this try re-registers the updaters even when an exception escapes the
            // insert.
            try
            {
                // Each serialized line gets its own placement and connect transactions, while
                // placed collects ids across all lines for the single focus call at the end.
                foreach (var pJson in projectLists)
                {
                    var rawItems = BusbarLineSerializer.Deserialize(pJson);
                    // A line that deserializes to no items creates no transactions.
                    if (rawItems.Count == 0) continue;

                    // Holds only this line's instances, so Reconnect matches saved ids within one
                    // line and never across lines.
                    var created = new List<CreatedElementData>();

                    // Transaction 1 - placement.
                    using (var tx = new Transaction(doc, "VELVEREN - Insert Saved Line"))
                    {
                        tx.Start();
                        foreach (var item in rawItems)
                        {
                            // Failures are caught per item, so a bad item is just left unplaced
                            // and the transaction still commits the others.
                            try
                            {
                                if (item.Position == null) continue;

                                // The saved G_ProductGroup value chooses the group folder
                                // LoadSymbol looks in; without it LoadSymbol derives the group
                                // from the catalog.
                                string productGroup = (item.Parameters != null &&
                                    item.Parameters.TryGetValue("G_ProductGroup", out var pg))
                                    ? pg : null;

                                FamilySymbol symbol = LoadSymbol(doc, item.ProductName, productGroup);
                                if (symbol == null) continue;

                                FamilyInstance inst = PlaceInstance(doc, symbol, item);
                                if (inst == null) continue;

                                // The instance is recorded before rotation and parameter setting,
                                // so it is still connected and focused if either of those throws.
                                created.Add(new CreatedElementData { FamilyInstance = inst, Data = item });
                                placed.Add(inst.Id);

                                // Rotation runs before parameters are written, and
                                // RotateToMatchBasis also moves the instance back onto the saved
                                // position.
                                RotateToMatchBasis(doc, inst, item);
                                SetInstanceParameters(inst, item, unitFactor);
                            }
                            catch { }
                        }
                        tx.Commit();
                    }

                    // Transaction 2 - connect. Runs after the placement transaction committed,
                    // so every instance is finalized before connectors are queried.
                    using (var tx = new Transaction(doc, "VELVEREN - Connect Saved Line"))
                    {
                        // Reconnect only links instances recorded in created during this line's
                        // placement pass.
                        tx.Start();
                        Reconnect(doc, created);
                        tx.Commit();
                    }
                }

                // Runs once after all lines are committed, outside any transaction, and selects
                // every instance placed in the batch.
                FocusOn(uidoc, placed);
            }
            catch (Exception ex)
            {
                // An exception here stops the remaining lines, but lines already committed in
                // earlier iterations stay in the project.
                VELVERENDialog.ShowError("Failed to insert the saved line(s):\n" + ex.Message, "Saved Projects");
            }
            finally
            {
                // Clear connections remembered by Reconnect so a later
                // connection pass on unrelated elements isn't skipped.
                _alreadyConnected.Clear();
                // The updaters are re-registered under the active add-in id whether the insert
                // succeeded or not.
                try { InstanceUpdater.Register(app.ActiveAddInId); } catch { }
                try { DuctUpdater.Register(app.ActiveAddInId);     } catch { }
            }
        }

        public string GetName() => "VELVEREN - Insert Saved Lines";

        // ── helpers ──────────────────────────────────────────────────────────

        /// <summary>
        /// Selects + zooms to the given elements. Called after the insert
        /// transactions have committed.
        /// </summary>
        private static void FocusOn(UIDocument uidoc, List<ElementId> ids)
        {
            // Nothing is selected or zoomed when nothing was placed.
            if (uidoc == null || ids == null || ids.Count == 0) return;
            try
            {
                uidoc.Selection.SetElementIds(ids);
                uidoc.ShowElements(ids);
                uidoc.RefreshActiveView();
                // ZoomToFit is applied to the open UI view whose ViewId matches the active view;
                // if none matches, the selection and ShowElements still take effect.
                var view = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
                view?.ZoomToFit();
            }
            catch { }
        }

        /// <summary>
        /// Loads a family by name if it isn't already in the document. The
        /// .rfa lives in the add-in's per-group "Families" folder under the
        /// common application data folder; it is downloaded when missing or
        /// stale.
        /// </summary>
        private static FamilySymbol LoadSymbol(Document doc, string familyName, string groupName)
        {
            // A blank family name yields no symbol, so the item is skipped.
            if (string.IsNullOrWhiteSpace(familyName)) return null;

            // Looks for a family already in the document by case-insensitive name.
            var family = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));

            // Matches a catalog product by the file name of its FileUrl or by ProductName, both
            // case-insensitive; for example FileUrl ".../Tap_Box.rfa" matches familyName
            // "tap_box".
            var product = PluginDataStore.Products?.FirstOrDefault(p =>
                string.Equals(Path.GetFileNameWithoutExtension(p.FileUrl ?? ""), familyName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.ProductName, familyName, StringComparison.OrdinalIgnoreCase));

            // Not loaded AND not a catalog product → nothing to place
            if (family == null && product == null) return null;

            // An explicit group wins; otherwise the group whose Id equals the product's
            // ProductsGroupId is used, and "Unknown" when there is no such group or no product.
            string resolvedGroup = string.IsNullOrWhiteSpace(groupName)
                ? PluginDataStore.MainProductGroups?.FirstOrDefault(g => g.Id == product?.ProductsGroupId)?.ProductGroupName ?? "Unknown"
                : groupName;
            // The .rfa is expected under the common application data folder, in a
            // per-Revit-version add-in folder, then the resolved group's Families folder.
            string familyPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version, "VELVEREN Busbar V2",
                resolvedGroup, "Families", familyName + ".rfa");

            bool existing = File.Exists(familyPath);
            // Only catalog products are downloaded, and only when the file is missing or
            // FamilyFileResolver reports it stale.
            if (product != null &&
                (!existing || FamilyFileResolver.IsStale(familyPath, product)))
            {
                BusbarProductPlaceHandler.TryDownloadFamily(product, familyPath, false);
                // Existence is checked again because the download may leave no file.
                existing = File.Exists(familyPath);
            }

            // A family already in the document is reused as is; the file is loaded only when the
            // family is absent.
            if (family == null)
            {
                if (!existing) return null;
                doc.LoadFamily(familyPath, out family);
            }
            // LoadFamily can leave family null, in which case no symbol is returned.
            if (family == null) return null;

            // Only the first symbol of the family is used.
            ElementId symId = family.GetFamilySymbolIds().FirstOrDefault();
            if (symId == null || symId == ElementId.InvalidElementId) return null;

            var sym = doc.GetElement(symId) as FamilySymbol;
            // An inactive symbol is activated and the document regenerated, since Revit requires
            // an active symbol before NewFamilyInstance.
            if (sym != null && !sym.IsActive)
            {
                sym.Activate();
                doc.Regenerate();
            }

            return sym;
        }

        /// <summary>
        /// Places an instance at the saved position, constrained to the saved
        /// level when that level exists in the project. Falls back to an
        /// unhosted placement when the level can't be found.
        /// </summary>
        private static FamilyInstance PlaceInstance(Document doc, FamilySymbol sym, ProjectSaverElementData item)
        {
            Level level = null;
            // A LevelId of zero or less means no level; an id that isn't a Level also falls
            // through to the unhosted placement.
            if (item.LevelId > 0)
                level = doc.GetElement(new ElementId(item.LevelId)) as Level;

            return level != null
                ? doc.Create.NewFamilyInstance(item.Position, sym, level, StructuralType.NonStructural)
                : doc.Create.NewFamilyInstance(item.Position, sym, StructuralType.NonStructural);
        }

        /// <summary>
        /// Aligns the placed instance's transform to the saved basis vectors.
        /// NewFamilyInstance places with an identity rotation; the saved
        /// BasisX/Y/Z reconstruct whatever rotation the source element had.
        /// </summary>
        private static void RotateToMatchBasis(Document doc, FamilyInstance instance, ProjectSaverElementData item)
        {
            // Without all three saved basis vectors the instance keeps its placement orientation.
            if (item.BasisX == null || item.BasisY == null || item.BasisZ == null) return;

            try
            {
                // The rotation still needed is taken as the target rotation times the inverse of
                // the current one, then split into an axis and an angle.
                var currentTransform = instance.GetTransform();
                var currentRotation  = Quaternion.FromRotationMatrix(currentTransform.BasisX, currentTransform.BasisY, currentTransform.BasisZ);
                var targetRotation   = Quaternion.FromRotationMatrix(item.BasisX, item.BasisY, item.BasisZ);

                Quaternion.QuaternionToAxisAngle(targetRotation * currentRotation.Inverse(),
                    out var axis, out double angle);

                // A zero axis or an angle of 0.001 or less counts as already aligned and returns
                // without the position correction; the angle is passed to RotateElement, which
                // takes radians.
                if (!axis.IsZeroLength() && Math.Abs(angle) > 0.001)
                {
                    // The rotation axis runs through the instance's current origin along the
                    // computed direction.
                    var axisLine = Line.CreateBound(currentTransform.Origin, currentTransform.Origin + axis);
                    ElementTransformUtils.RotateElement(doc, instance.Id, axisLine, angle);
                    doc.Regenerate();
                }
                else return;

                // After rotating, the instance is moved by the gap between the saved position and
                // its actual origin; for an origin at (1,0,0) and a saved position at (0,0,0), it
                // moves by (-1,0,0).
                if (item.Position != null)
                {
                    XYZ actualOrigin = instance.GetTransform().Origin;
                    ElementTransformUtils.MoveElement(doc, instance.Id, item.Position - actualOrigin);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes each saved parameter by name, converting the string value to the parameter's
        /// storage type; each value has its own try, so one failing write leaves the others
        /// untouched.
        /// </summary>
        private static void SetInstanceParameters(FamilyInstance instance, ProjectSaverElementData item, double unitFactor)
        {
            if (item.Parameters == null) return;

            foreach (var kv in item.Parameters)
            {
                Parameter param = instance.LookupParameter(kv.Key);
                // Parameters missing on the family or read-only are skipped silently.
                if (param == null || param.IsReadOnly) continue;

                try
                {
                    switch (param.StorageType)
                    {
                        case StorageType.Double:
                            // Doubles are parsed with the invariant culture and divided by the
                            // unit factor; with factor 304.8, "1000" sets about 3.2808.
                            if (double.TryParse(kv.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double dVal))
                                param.Set(dVal / unitFactor);
                            break;
                        case StorageType.Integer:
                            // Integers are parsed with the current culture; unparsable text leaves
                            // the parameter unchanged.
                            if (int.TryParse(kv.Value, out int iVal))
                                param.Set(iVal);
                            break;
                        case StorageType.String:
                            // A null value is written as an empty string.
                            param.Set(kv.Value ?? string.Empty);
                            break;
                        case StorageType.ElementId:
                            // ElementId values are built from the saved integer as is.
                            if (int.TryParse(kv.Value, out int idVal))
                                param.Set(new ElementId(idVal));
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Walks each instance's saved ConnectedElements ids, finds the created instance whose
        /// saved Id matches, and connects the two; a link saved on both sides is attempted twice,
        /// and the pair key in ConnectElements stops the second attempt.
        /// </summary>
        private void Reconnect(Document doc, List<CreatedElementData> created)
        {
            foreach (var item in created)
            {
                if (item.Data?.ConnectedElements == null) continue;

                foreach (int connectedId in item.Data.ConnectedElements)
                {
                    // Each element connects to the element it was saved as
                    // connected to, mirroring the saved network.
                    var connectedItem = created.FirstOrDefault(c => c.Data.Id == connectedId);
                    if (connectedItem == null) continue;

                    ConnectElements(doc, item.FamilyInstance, connectedItem.FamilyInstance);
                }
            }
        }

        /// <summary>
        /// Keys of pairs connected during the current Execute. The handler is a singleton, so this
        /// set survives between calls until Execute's finally clears it.
        /// </summary>
        private readonly HashSet<string> _alreadyConnected = new HashSet<string>();
        /// <summary>
        /// Maximum distance between connector origins for a pair to be joined, in Revit internal
        /// length units.
        /// </summary>
        private const double ConnectTolFt = 0.0001;

        private void ConnectElements(Document doc, Element first, Element second)
        {
            if (first == null || second == null) return;

            string a = first.Id.ToString();
            string b = second.Id.ToString();
            // The key puts the ordinally smaller id string first, so both directions share one
            // key; ids "512" and "1024" give "1024|512" because '1' sorts before '5'.
            string key = string.CompareOrdinal(a, b) < 0 ? $"{a}|{b}" : $"{b}|{a}";
            if (_alreadyConnected.Contains(key)) return;

            ConnectorSet setA = RevitHelper.GetConnectorSet(first);
            ConnectorSet setB = RevitHelper.GetConnectorSet(second);
            if (setA == null || setB == null) return;

            // The key is added only after ConnectTo succeeds, so a failed attempt can be retried
            // for the same pair.
            if (TryPickFreeCompatiblePair(setA, setB, out Connector ca, out Connector cb))
            {
                try
                {
                    ca.ConnectTo(cb);
                    _alreadyConnected.Add(key);
                    // Only the owner of the first element's connector is recolored.
                    RevitHelper.ResetElementColor(doc, ca.Owner);
                }
                catch { }
            }
        }

        /// <summary>
        /// Picks the closest pair of unconnected End connectors with equal Domain and Shape, and
        /// succeeds only if that closest distance is within ConnectTolFt; distances of 0.00005 and
        /// 0.5 pick the first and succeed, a nearest distance of 0.01 fails.
        /// </summary>
        private static bool TryPickFreeCompatiblePair(ConnectorSet setA, ConnectorSet setB,
                                                      out Connector ca, out Connector cb)
        {
            ca = cb = null;
            double best = double.MaxValue;
            foreach (Connector c1 in setA)
            {
                if (c1.ConnectorType != ConnectorType.End || c1.IsConnected) continue;
                foreach (Connector c2 in setB)
                {
                    if (c2.ConnectorType != ConnectorType.End || c2.IsConnected) continue;
                    if (c1.Domain != c2.Domain || c1.Shape != c2.Shape) continue;
                    double d = c1.Origin.DistanceTo(c2.Origin);
                    if (d < best) { best = d; ca = c1; cb = c2; }
                }
            }
            return ca != null && cb != null && best <= ConnectTolFt;
        }

        // ── singleton ────────────────────────────────────────────────────────
        public static readonly SavedProjectsInsertHandler Instance = new SavedProjectsInsertHandler();
        /// <summary>
        /// ExternalEvent used to run Instance.Execute on the Revit API thread; it stays null until
        /// assigned.
        /// </summary>
        public static ExternalEvent Event;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Catalog → Create Busbar Filter
    // ══════════════════════════════════════════════════════════════════════
    /// <summary>
    /// Generic external-event handler that runs a queued UIApplication action
    /// on the Revit API thread.
    /// </summary>
    public class CreateBusbarFilterEventHandler : IExternalEventHandler
    {
        public static CreateBusbarFilterEventHandler Instance { get; } = new CreateBusbarFilterEventHandler();
        public static ExternalEvent Event { get; set; }
        /// <summary>
        /// One-shot action, cleared before it runs, so each raise executes at most one queued
        /// action; exceptions from it are swallowed.
        /// </summary>
        public System.Action<UIApplication> Operation;

        public void Execute(UIApplication app)
        {
            var op = Operation;
            Operation = null;
            try { op?.Invoke(app); } catch { }
        }

        public string GetName() => "VELVEREN Busbar Filter Event";
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class ConnectModule : ExternalCommandBase
    {
        /// <summary>
        /// The Yes button maps to Single Connect and No to Multi Connect; any other result does
        /// nothing and still returns Succeeded.
        /// </summary>
        protected override Result OnExecute(ExternalCommandData commandData,
                                            ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                var doc   = uidoc.Document;

                var choice = VELVERENDialog.ShowChoice(
                    "How would you like to connect elements?\n\n" +
                    "• Single Connect — pick two elements to connect them and sync their LineId.\n" +
                    "• Multi Connect — repeats Single Connect: pick two elements, they are connected, then pick the next pair. Press ESC to finish.",
                    "Connect Elements",
                    "Single Connect", "Multi Connect", "");

                if      (choice == VELVERENDialog.DialogResult.Yes) SingleConnect(doc, uidoc);
                else if (choice == VELVERENDialog.DialogResult.No)  MultiConnect(doc, uidoc);
                // Cancel → do nothing
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Exceptions rethrown by ConnectPair end here and are reported with this context.
                VELVERENDialog.ShowErrorWithReport(ex,
                    "An error occurred while connecting busbar elements.",
                    "Connect Module Error",
                    "User clicked Connect Module button");
                return Result.Failed;
            }
        }

        private void SingleConnect(Document doc, UIDocument uidoc)
        {
            // Single mode doesn't re-prompt, so an invalid pick or ESC at either step ends the
            // command with nothing changed.
            var first = TryPickValidElement(uidoc, "Select the FIRST element", repromptOnInvalid: false);
            if (first == null) return;

            var second = TryPickValidElement(uidoc, "Select the SECOND element", repromptOnInvalid: false);
            if (second == null) return;

            ConnectPair(doc, first, second, "VELVEREN - Single Connect");
        }

        private void MultiConnect(Document doc, UIDocument uidoc)
        {
            // Each pair is committed in its own transaction, so pairs connected before ESC stay
            // connected.
            while (true)
            {
                var first = TryPickValidElement(uidoc, "Select the FIRST element (ESC to finish)",
                                                repromptOnInvalid: true);
                if (first == null) break;

                var second = TryPickValidElement(uidoc, "Select the SECOND element (ESC to finish)",
                                                 repromptOnInvalid: true);
                if (second == null) break;

                // Picking the same element twice shows a message and restarts with a new first
                // pick.
                if (second.Id == first.Id)
                {
                    VELVERENDialog.ShowInfo("Please select two different elements.", "Connect Elements");
                    continue;
                }

                ConnectPair(doc, first, second, "VELVEREN - Multi Connect Step");
            }
        }

        // ── shared connect + LineId sync with rollback safety ─────────────────
        private static bool ConnectPair(Document doc, Element first, Element second, string transactionName)
        {
            // Connect, LineId sync and the move run in one transaction; it commits only when
            // Connect reports success, otherwise it rolls back and warns. Exceptions roll back and
            // are rethrown to OnExecute.
            using (Transaction tx = new Transaction(doc, transactionName))
            {
                tx.Start();
                try
                {
                    if (BusbarElementConnectionManager.Connect(doc, first, second))
                    {
                        // LineId is synced starting from the first picked element.
                        BusbarElementConnectionManager.SyncLineId(doc, first);

                        RevitHelper.MoveForwardAndBack(doc, first);

                        tx.Commit();
                        return true;
                    }

                    tx.RollBack();
                    VELVERENDialog.ShowWarning(
                        "These elements could not be connected. Make sure they have free connectors and are facing each other.",
                        "Connect Elements");
                    return false;
                }
                catch
                {
                    // Rollback is attempted only when the transaction started and hasn't already
                    // rolled back.
                    if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                        tx.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null on ESC, on a pick that resolves to no element, or on an invalid element
        /// when re-prompting is off; with re-prompting on, the user picks again until the pick is
        /// valid or cancelled.
        /// </summary>
        private static Element TryPickValidElement(UIDocument uidoc, string statusBarPrompt,
                                                   bool repromptOnInvalid = false)
        {
            while (true)
            {
                try
                {
                    var picked = uidoc.Selection.PickObject(ObjectType.Element, statusBarPrompt);
                    Element el = uidoc.Document.GetElement(picked);
                    if (el == null) return null;

                    if (!RevitHelper.IsValidElement(el))
                    {
                        VELVERENDialog.ShowInfo(
                            "Please select an element created by the VELVEREN Busbar Plug-In.",
                            "Connect Elements");
                        if (repromptOnInvalid) continue;   // re-prompt using the standard pick dialog
                        return null;
                    }
                    return el;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return null;
                }
            }
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Disconnect_Module
    // ══════════════════════════════════════════════════════════════════════
    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class DisconnectModule : ExternalCommandBase
    {
        protected override Result OnExecute(ExternalCommandData commandData,
                                            ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                var doc   = uidoc.Document;

                var choice = VELVERENDialog.ShowChoice(
                    "How would you like to disconnect elements?\n\n" +
                    "• Single Disconnect — disconnect one element from its directly-connected neighbors.\n" +
                    "• Multi Disconnect — pick multiple elements at once and disconnect them all from their neighbors.",
                    "Disconnect Elements",
                    "Single Disconnect", "Multi Disconnect", "");

                if      (choice == VELVERENDialog.DialogResult.Yes) SingleDisconnect(doc, uidoc);
                else if (choice == VELVERENDialog.DialogResult.No)  MultiDisconnect(doc, uidoc);
                // Cancel → do nothing
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex,
                    "An error occurred while disconnecting busbar elements.",
                    "Disconnect Module Error",
                    "User clicked Disconnect Module button");
                return Result.Failed;
            }
        }

        private void SingleDisconnect(Document doc, UIDocument uidoc)
        {
            Element element;
            // ESC at the pick ends the command quietly.
            try { element = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, "Select the element to disconnect")); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            if (element == null) return;

            if (!RevitHelper.IsValidElement(element))
            {
                VELVERENDialog.ShowInfo("Please select an element created by the VELVEREN Busbar Plug-In.",
                                   "Disconnect Elements");
                return;
            }

            // All neighbor disconnections for the element commit together or roll back together.
            using (Transaction tx = new Transaction(doc, "VELVEREN - Disconnect Element"))
            {
                tx.Start();
                try
                {
                    BusbarElementConnectionManager.DisconnectAllNeighbors(element);
                    tx.Commit();
                }
                catch
                {
                    if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                        tx.RollBack();
                    throw;
                }
            }
        }

        private void MultiDisconnect(Document doc, UIDocument uidoc)
        {
            IList<Reference> picked;
            try { picked = uidoc.Selection.PickObjects(ObjectType.Element,
                                                       "Select elements to disconnect, then click Finish"); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }

            // An empty or cancelled selection makes no changes.
            if (picked == null || picked.Count == 0) return;

            using (Transaction tx = new Transaction(doc, "VELVEREN - Multi Disconnect"))
            {
                tx.Start();
                try
                {
                    // Counts only non-plug-in elements; references that resolve to no element are
                    // skipped without being counted.
                    int skipped = 0;
                    foreach (Reference r in picked)
                    {
                        Element el = doc.GetElement(r);
                        if (el == null) continue;
                        if (!RevitHelper.IsValidElement(el)) { skipped++; continue; }

                        BusbarElementConnectionManager.DisconnectAllNeighbors(el);
                    }

                    // The skipped-element notice appears only after the commit, so it reports a
                    // finished change.
                    tx.Commit();
                    if (skipped > 0)
                        VELVERENDialog.ShowInfo(
                            $"Skipped {skipped} element(s) that were not created by the VELVEREN Busbar Plug-In.",
                            "Disconnect Elements");
                }
                catch
                {
                    if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                        tx.RollBack();
                    throw;
                }
            }
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  SwitchBusbarModule
    // ══════════════════════════════════════════════════════════════════════
    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class SwitchBusbarModule : ExternalCommandBase
    {
        /// <summary>
        /// The transaction commits only when Switch returns true and rolls back otherwise; the
        /// command returns Succeeded in both cases, and only exceptions give Failed.
        /// </summary>
        protected override Result OnExecute(ExternalCommandData commandData,
                                            ref string message, ElementSet elements)
        {
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                var doc   = uidoc.Document;

                using (Transaction tx = new Transaction(doc, "VELVEREN - Switch Busbar Modules"))
                {
                    tx.Start();
                    try
                    {
                        var switcher = new BusbarElementSwitchManager(doc, uidoc);
                        if (switcher.Switch())
                        {
                            tx.Commit();
                        }
                        else
                        {
                            tx.RollBack();
                        }
                    }
                    catch
                    {
                        if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                            tx.RollBack();
                        throw;
                    }
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex,
                    "An error occurred while switching busbar modules.",
                    "Switch Busbar Module Error",
                    "User clicked Switch Busbar Module button");
                return Result.Failed;
            }
        }
    }
}
