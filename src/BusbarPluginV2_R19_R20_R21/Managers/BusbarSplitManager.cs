/*
 * Splits a picked busbar route into standard feeder modules inside one Revit transaction group,
 * then rebuilds end closers, paint, comments, workset and direction on the new route. Split runs
 * SplitCore, a fixed chain of steps that each check and may clear the shared canProcessContinue
 * flag, so a failed check shows its message and every later step returns early; the group is
 * assimilated only if the flag is still set at the end. Earlier steps fill shared state that later
 * steps read: the product group name, the controlled line parameters, the line's elements and
 * fittings, the custom family and maximum length, and the captured paint, comments and workset.
 * The element and instance updaters are unregistered at the start and registered again on each
 * stop path and at the end of a completed run. Straight parts shorter than the group's minimum
 * length are closed where possible by lengthening an AO or AC leg of a neighbouring fitting,
 * instead of placing a short feeder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Updaters;
using WindowForm = BusbarPluginV2_R19_R20_R21.UI.VELVERENDialog;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Fields are filled during a run and never cleared, so each instance serves one split run.
    /// </summary>
    public class BusbarSplitManager
    {
        #region Dependencys
        private Document document;
        private UIDocument uidoc;
        /// <summary>
        /// Shared gate for the whole run: set true once a valid element is picked and cleared by
        /// any failed check; nearly every step returns early when it is false, and Split
        /// assimilates the transaction group only when it is still true.
        /// </summary>
        bool canProcessContinue = false;
        private Element chosenElement;
        private string productGroupName;
        /// <summary>
        /// Integer values of the Straight parameter, as strings, for each line element where that
        /// parameter has a non-empty display value; filled in GenerateControlParameters.
        /// </summary>
        private List<string> elementStraightParameters = new List<string>();
        /// <summary>
        /// Line parameters the new route must carry; built in GenerateControlParameters, each value
        /// taken from the first line element that yields one, then handed to the feeder generators
        /// and the end closer manager.
        /// </summary>
        private List<ParameterStructure> controlledParameters;
        /// <summary>
        /// Every element connected to the picked element, fittings first and then ducts;
        /// SplitMethod reads the rectangular ducts from this list.
        /// </summary>
        private List<Element> busbarLineElements = new List<Element>();
        /// <summary>
        /// Snapshot of each rectangular duct taken before the ducts are deleted; entries whose
        /// short gap was closed are removed, and one feeder generator runs for each entry left.
        /// </summary>
        private List<RectangularDuctInformation> systemDuctsOfLine = new List<RectangularDuctInformation>();
        /// <summary>
        /// Fittings of the line (FamilyInstances that are not rectangular ducts), made distinct by
        /// id; its first entry seeds the end closer, direction and paint steps.
        /// </summary>
        private List<FamilyInstance> busbarLineInstances = new List<FamilyInstance>();
        /// <summary>
        /// Rounded lengths of short straight parts whose gap no leg could close; they are listed to
        /// the user after the split commits.
        /// </summary>
        private readonly List<double> unclosedShortDucts = new List<double>(); // mm

        /// <summary>
        /// A gap between two straight parts, kept together with the two modules it hangs between
        /// before the part in it was deleted.
        /// </summary>
        private sealed class ShortDuctGap
        {
            public RectangularDuctInformation Info;   // copy of the part that was deleted
            public ElementId FittingA, FittingB;      // the modules the gap was between
            /// <summary>
            /// Connector ids on FittingA and FittingB that faced the deleted part; the connectors
            /// are looked up again by these ids because extending legs moves them.
            /// </summary>
            public int ConnectorA;
            public int ConnectorB;
        }
#pragma warning disable CS0169, CS0414
        /// <summary>
        /// Feeder symbol placed along each duct, loaded in SplitMethod from STD_FeederName with the
        /// custom family's symbol name or "Standard".
        /// </summary>
        private FamilySymbol STD_FeederSymbol;
        /// <summary>
        /// Family name of the feeder: the group's std product, replaced by the custom family when
        /// one was chosen.
        /// </summary>
        private string STD_FeederName = null;
        /// <summary>
        /// Set by ElementIsRectangularDuct whenever it sees a rectangular duct;
        /// DoesLineHasNotSplittedProduct stops the run when none was seen.
        /// </summary>
        bool lineHasDuct = false;
        /// <summary>
        /// True when the pick is a duct with no fitting anywhere on its line and the group came
        /// from the duct name or the remembered combination; it changes validation, LineId and
        /// LineName, paint detection and combination parameters.
        /// </summary>
        bool isVirginDuct = false;
        #endregion
        #region Constructor
        /// <summary>
        /// Only keeps the document and UI document; nothing is read from the model until Split
        /// runs.
        /// </summary>
        public BusbarSplitManager(Document document, UIDocument uIDocument)
        {
            this.document = document;
            uidoc = uIDocument;
        }
        #endregion
        #region Shared Variables
        /// <summary>
        /// Static, so it counts across every instance in the session: the first unnamed line
        /// becomes "Line1", the next "Line2".
        /// </summary>
        static int _lineCount = 0;
        /// <summary>
        /// Maximum feeder length in mm from the custom split form; null unless the user chose
        /// custom. A value also turns on fitting replacement and marks the end closers as a
        /// tolerance-cover split.
        /// </summary>
        private double? _customMaxLengthMm;
        /// <summary>
        /// Family picked on the custom split form; when set, its name replaces the group's std
        /// feeder.
        /// </summary>
        private BusbarPluginProduct _customFamily;
        /// <summary>
        /// Paint state to write on the new route; null means unknown, and ApplyPaintedToRoute then
        /// writes nothing.
        /// </summary>
        private bool? _routePainted;

        // Comments + workset of the source line, captured before the route is deleted.
        // New fittings inherit these values at the end.
        private string _sourceCommentsValue;
        /// <summary>
        /// Stays null when the model is not workshared, which makes the workset part of
        /// ApplyCommentsAndWorksetToNewFittings skip.
        /// </summary>
        private WorksetId _sourceWorksetId;
        /// <summary>
        /// Read from Document.IsWorkshared in CaptureSourceCommentsAndWorkset.
        /// </summary>
        private bool _worksharingEnabled;

        // Family instances that already existed in the model before Split() started.
        // The comments/workset pass afterwards should only touch the newly created fittings,
        // not fittings that never belonged to this route.
        private HashSet<ElementId> _preSplitInstanceIds;

        /// <summary>
        /// Used for every position check of the leg extension: alignment, landing on the far port
        /// and unwanted movement.
        /// </summary>
        private const double ShortGapTolerance = 0.0016404199475065617; // 0.5 mm in feet
        /// <summary>
        /// Rank for a fitting whose matched catalog sub categories have no priority; as
        /// int.MaxValue it sorts after every family-name rank (1 to 7).
        /// </summary>
        private const int UnprioritizedRank = int.MaxValue;
        #endregion

        #region Split
        /// <summary>
        /// Runs SplitCore inside one transaction group, so the many inner transactions become one
        /// undo step, or are all undone when the run stops.
        /// </summary>
        public void Split()
        {
            using (TransactionGroup transGroup = new TransactionGroup(document, "VELVEREN - Split Busbar Route"))
            {
                transGroup.Start();

                try
                {
                    SplitCore();

                    // A step that cleared the flag has already shown its message; rolling back
                    // undoes the inner transactions committed before it, such as the Check
                    // Parameters transaction.
                    if (canProcessContinue)
                    {
                        transGroup.Assimilate();
                    }
                    else
                    {
                        transGroup.RollBack();
                    }
                }
                catch (BusbarPluginV2_R19_R20_R21.Services.RalPreservationException ex)
                {
                    // Raised when the split transaction fails to commit, or passed on from fitting
                    // replacement; the whole group is undone before the warning.
                    transGroup.RollBack();
                    WindowForm.ShowWarning(ex.Message, "RAL — Split cancelled");
                }
            }
        }

        /// <summary>
        /// Step order matters: checks run before anything is written, the custom gate before
        /// parameter collection, the comments snapshot before the route is deleted, and the
        /// pre-split id snapshot after fitting replacement, so replaced fittings count as
        /// pre-existing.
        /// </summary>
        private void SplitCore()
        {
            try
            {
                // Unregisters the updaters and resolves the pick; every following step checks
                // canProcessContinue itself.
                InitializeProcess();
                ElementControlProcesses();
                MainProductGroupControl();
                ActiveGroupMatchControl();
                // Custom split gate — must run before GenerateControlParameters because it sets
                // _customMaxLengthMm which is used in SplitMethod.
                CustomSplitGate();

                // Progress values rise from 2 to 100 as steps finish, and are reported only while
                // the run is still valid.
                if (canProcessContinue) BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(2);

                GenerateControlParameters();
                CaptureSourceCommentsAndWorkset();
                // Relies on lineHasDuct, which GenerateControlParameters set while classifying
                // elements.
                DoesLineHasNotSplittedProduct();
                LineParameterValuesControl();
                DetectPaintedRoute();

                if (canProcessContinue) BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(6);

                // Replace fittings that have a catalog-authorised counterpart, once, before the split.
                ReplaceReferencedFittingsForToleranceCover();

                // Snapshot the pre-existing fittings right before SplitMethod deletes the route,
                // so later steps only touch fittings created by this Split() call.
                _preSplitInstanceIds = new HashSet<ElementId>(
                    busbarLineInstances.Where(fi => fi != null).Select(fi => fi.Id));

                if (canProcessContinue) BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(8);

                // Deletes the ducts, closes short gaps and generates feeders in one transaction; a
                // failed commit throws and ends the run.
                SplitMethod();
                ApplyCombinationToNewFeeders();
                ParameterControl();

                if (canProcessContinue) BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(84);

                // The end closer manager starts from the first known fitting of the line and uses
                // the same controlled parameters.
                EndCloserManager endCloserManager = new EndCloserManager(
                    document, uidoc,
                    busbarLineInstances.FirstOrDefault(),
                    controlledParameters);
                // A set maximum length marks this as a tolerance-cover split for the end closers.
                endCloserManager.IsToleranceCoverSplit = _customMaxLengthMm.HasValue;
                endCloserManager.Create();

                if (canProcessContinue) BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(90);

                // Takes the end closer manager so the end closers it created also get the comments
                // and workset.
                ApplyCommentsAndWorksetToNewFittings(endCloserManager);
                ApplyPaintedToRoute();

                if (canProcessContinue) BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(93);

                // Runs last so directions are corrected on the finished route.
                DirectionCorrectionProcess();

                if (canProcessContinue) BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(100);
            }
            finally
            {
                // Re-register updaters only when the process completed successfully
                if (canProcessContinue)
                {
                    // Stop paths register the updaters where they stop, so only a run that reached
                    // the end registers them here.
                    SafeRegisterUpdaters();
                }
            }
        }

        /// <summary>
        /// Swallows any failure of Register, which lets it be called more than once in a run, on
        /// stop paths and in the final block.
        /// </summary>
        private void SafeRegisterUpdaters()
        {
            try { DuctUpdater.Register(Core.RevitContext.AddInId); } catch { }
            try { InstanceUpdater.Register(Core.RevitContext.AddInId); } catch { }
        }
        #region Methods
        /// <summary>
        /// Resolves the product group in this order: the pick's own G_Product_Group; for a duct,
        /// its first directly connected fitting; for a duct with no fitting on its line, the duct
        /// name, then the remembered combination (marking it virgin); then the first accepted group
        /// value on any connected element, the element name, and last the remembered combination.
        /// </summary>
        private void InitializeProcess()
        {
            // The updaters stay off until a stop path or the end of the run registers them again.
            DuctUpdater.Unregister();
            InstanceUpdater.Unregister();
            // PickObject throws when the pick is cancelled; chosenElement then stays null and
            // ElementControlProcesses stops the run.
            try { chosenElement = document.GetElement(this.uidoc.Selection.PickObject(ObjectType.Element)); }
            catch { }
            if (chosenElement != null)
            {
                // A missing parameter gives null through ?. and leaves the name empty for the
                // fallbacks below.
                productGroupName = chosenElement.Get(BusbarParameter.GProductGroup)?.AsString();
                if (string.IsNullOrEmpty(productGroupName) && chosenElement is Duct)
                {
                    Element connectedFitting = RevitHelper.GetDirectlyConnectedElements(chosenElement, true)
                        .FirstOrDefault(e => e is FamilyInstance);
                    if (connectedFitting != null)
                        productGroupName = connectedFitting.Get(BusbarParameter.GProductGroup)?.AsString();
                }

                // A virgin (unsplit) duct with no fittings on its line: take the group from the
                // duct's own name first, otherwise from the remembered combination.
                if (string.IsNullOrEmpty(productGroupName) && chosenElement is Duct)
                {
                    // Walks the whole connected line, not only direct neighbours, so a duct counts
                    // as virgin only when no fitting is found anywhere on it.
                    bool hasInstalled = RevitHelper.GetAllConnectedElements(chosenElement, true)
                        .Any(e => e is FamilyInstance);

                    if (!hasInstalled)
                    {
                        string ductName = (chosenElement as Autodesk.Revit.DB.Mechanical.Duct).Name;
                        if (RevitHelper.IsProductGroupOurs(ductName))
                        {
                            productGroupName = ductName;
                            isVirginDuct = true;
                        }
                        else if (Data.CombinationSession.LastSelected != null &&
                                 RevitHelper.IsProductGroupOurs(Data.CombinationSession.LastSelected.ProductGroupName))
                        {
                            productGroupName = Data.CombinationSession.LastSelected.ProductGroupName;
                            isVirginDuct = true;
                        }
                    }
                }

                // Fallback: look for the G_Product_Group value on any element connected to the line,
                // then the chosen element's name, then the remembered combination.
                if (string.IsNullOrEmpty(productGroupName))
                {
                    // Only values that IsProductGroupOurs accepts are taken; the first such value
                    // found on the line wins.
                    string foundGroup = RevitHelper.GetAllConnectedElements(chosenElement, true)
                        .Select(e => e.Get(BusbarParameter.GProductGroup)?.AsString())
                        .FirstOrDefault(s => RevitHelper.IsProductGroupOurs(s));
                    if (!string.IsNullOrEmpty(foundGroup))
                        productGroupName = foundGroup;
                    if (string.IsNullOrEmpty(productGroupName) &&
                        RevitHelper.IsProductGroupOurs(chosenElement.Name))
                        productGroupName = chosenElement.Name;
                    if (string.IsNullOrEmpty(productGroupName) &&
                        Data.CombinationSession.LastSelected != null &&
                        RevitHelper.IsProductGroupOurs(Data.CombinationSession.LastSelected.ProductGroupName))
                        productGroupName = Data.CombinationSession.LastSelected.ProductGroupName;
                }
            }
        }

        /// <summary>
        /// Sets the gate from the pick: no pick stops quietly, and a pick that IsValidElement
        /// rejects stops with a message.
        /// </summary>
        private void ElementControlProcesses()
        {
            if (chosenElement != null) canProcessContinue = true;
            else
            {
                canProcessContinue = false;
                // A cancelled pick shows no message; only the updaters are registered again.
                SafeRegisterUpdaters();
            }
            if (canProcessContinue)
            {
                if (RevitHelper.IsValidElement(chosenElement))
                {
                    canProcessContinue = true;
                }
                else
                {
                    canProcessContinue = false;
                    WindowForm.ShowInfo("Please Select a Line which created by the VELVEREN Bubar PlugIn!", "Information");
                    DuctUpdater.Register(Core.RevitContext.AddInId);
                    InstanceUpdater.Register(Core.RevitContext.AddInId);
                }
            }
        }

        /// <summary>
        /// For a non-virgin line the check is made on the picked element, or for a picked duct on
        /// its first directly connected fitting when it has one.
        /// </summary>
        private void MainProductGroupControl()
        {
            if (canProcessContinue)
            {
                // A virgin (unsplit) duct carries no fittings, so its resolved product group
                // name is validated instead of a connected fitting.
                if (isVirginDuct)
                {
                    if (!RevitHelper.IsProductGroupOurs(productGroupName))
                    {
                        canProcessContinue = false;
                        WindowForm.ShowInfo("Please select the correct Main Product and then split the Busbar line !", "Information");
                        DuctUpdater.Register(Core.RevitContext.AddInId);
                        InstanceUpdater.Register(Core.RevitContext.AddInId);
                        return;
                    }

                    canProcessContinue = true;
                    return;
                }

                Element element = chosenElement;
                if (chosenElement is Autodesk.Revit.DB.Mechanical.Duct)
                {
                    Element connectedFitting = RevitHelper.GetDirectlyConnectedElements(chosenElement, true)
                        .FirstOrDefault(e => e is FamilyInstance);
                    if (connectedFitting != null) element = connectedFitting;
                }

                if (!RevitHelper.IsElementOurs(element))
                {
                    canProcessContinue = false;
                    WindowForm.ShowInfo("Please select the correct Main Product and then split the Busbar line !", "Information");
                    DuctUpdater.Register(Core.RevitContext.AddInId);
                    InstanceUpdater.Register(Core.RevitContext.AddInId);
                }
                else
                    canProcessContinue = true;
            }
        }

        /// <summary>
        /// Removes hyphens and spaces and trims, so spellings compare equal: "KX III - 1" becomes
        /// "KXIII1"; null becomes empty.
        /// </summary>
        private static string NormalizeGroupName(string name)
        {
            return (name ?? string.Empty).Replace("-", "").Replace(" ", "").Trim();
        }

        // The line's product group must match the product group that is active in the plugin.
        private void ActiveGroupMatchControl()
        {
            // Runs only while the gate is open; when either name is blank below, the check is
            // skipped and the run goes on.
            if (!canProcessContinue) return;

            string activeGroup = Core.ActiveProductGroupContext.ActiveGroupName;
            string lineGroup = productGroupName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(activeGroup) || string.IsNullOrWhiteSpace(lineGroup)) return;

            // Case-insensitive compare of normalised names: "kx iii-1" and "KX III 1" both give
            // "KXIII1" and match.
            if (!NormalizeGroupName(activeGroup).Equals(NormalizeGroupName(lineGroup), StringComparison.OrdinalIgnoreCase))
            {
                canProcessContinue = false;
                WindowForm.ShowInfo("This busbar line belongs to the \"" + lineGroup + "\" product group, but the active product group is \"" + activeGroup + "\".\n\nPlease switch to \"" + lineGroup + "\" from the Product Group selector and split again.", "Wrong Product Group");
                SafeRegisterUpdaters();
            }
        }

        // Users with split authority on a KXIII group that has authorised families choose
        // a family and an optional maximum length before the split.
        private void CustomSplitGate()
        {
            // Returns without change, letting the split go on as normal, when the user has no
            // split authority, the group is unknown, its name lacks KXIII, or it has no active
            // product with an authorised family.
            if (!canProcessContinue) return;

            PluginUser user = Data.PluginDataStore.PluginUserInfo;
            if (user == null || user.KX3SplitAuthority <= 0) return;

            BusbarMainProductGroup group = Data.PluginDataStore.MainProductGroups
                .FirstOrDefault(g => g != null && !string.IsNullOrEmpty(g.ProductGroupName) &&
                                     NormalizeGroupName(g.ProductGroupName).Equals(NormalizeGroupName(productGroupName), StringComparison.OrdinalIgnoreCase));
            if (group == null) return;

            // The KXIII test uses the normalised name, so a group written "KX III" also qualifies.
            if (NormalizeGroupName(group.ProductGroupName).IndexOf("KXIII", StringComparison.OrdinalIgnoreCase) < 0) return;

            // A null Products list is treated as empty, which ends the gate here.
            bool hasAuthorisedFamily = (Data.PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                .Any(p => p != null && p.Status == 1 && p.ProductsGroupId == group.Id &&
                          p.AuthorisedFamily.HasValue && p.AuthorisedFamily.Value > 0);
            if (!hasAuthorisedFamily) return;

            UI.CustomSplitForm form = new UI.CustomSplitForm(group.Id, group.ProductGroupName);
            // Closing or cancelling the form stops the whole run and registers the updaters.
            if (!form.ShowDialog().GetValueOrDefault())
            {
                canProcessContinue = false;
                SafeRegisterUpdaters();
                return;
            }

            // A family is taken only when its product name is not blank.
            if (form.SelectedFamily != null && !string.IsNullOrWhiteSpace(form.SelectedFamily.ProductName))
                _customFamily = form.SelectedFamily;

            // Without UseCustom the maximum length stays null, so no fitting is replaced and the
            // end closers are not marked as a tolerance-cover split; the chosen family still
            // applies.
            if (form.UseCustom)
                _customMaxLengthMm = form.MaxLengthMm;
        }

        // Ranking by family name when the catalog gives no priority.
        // Lower rank = higher priority.
        private static int CustomizationRankFromFamilyName(string familyName)
        {
            // Underscores and hyphens become spaces before matching, so "Combined_Offset" reads as
            // "COMBINED OFFSET".
            string name = (familyName ?? string.Empty)
                .Replace('_', ' ').Replace('-', ' ').ToUpperInvariant();

            if (name.Contains("TRANSFORMER CONNECTION")) return 6;
            if (name.Contains("PANEL CONNECTION")) return 5;
            // Checked before the plain OFFSET test, which would also match it: a combined offset
            // ranks 3, a plain offset 2.
            if (name.Contains("COMBINED OFFSET")) return 3;
            if (name.Contains("OFFSET"))
                return 2;
            if (name.Contains("ELBOW")) return 1;
            // T pieces are matched as whole words only, so "BUSBAR T" ranks 4 while a name that
            // merely contains the letter T falls through to 7.
            if (name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(t => t == "T" || t == "TYR" || t == "TYL"))
                return 4;
            return 7;
        }

        /// <summary>
        /// Short straight parts that lie between two different fittings and are shorter than
        /// the product group's minimum length.
        /// </summary>
        private List<ShortDuctGap> CollectShortDuctGaps()
        {
            // Reads the ducts' connectors, so SplitMethod calls it while the ducts still exist.
            var gaps = new List<ShortDuctGap>();

            // The group is matched on its trimmed name without removing hyphens or spaces; when it
            // is missing or its MinLength is not a positive number, no gaps are returned and every
            // duct gets feeders.
            BusbarMainProductGroup group = Data.PluginDataStore.MainProductGroups
                .FirstOrDefault(g => g != null && !string.IsNullOrEmpty(g.ProductGroupName) &&
                                     g.ProductGroupName.Trim().Equals((productGroupName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (group == null ||
                !double.TryParse(group.MinLength, NumberStyles.Float, CultureInfo.InvariantCulture, out double minLengthMm) ||
                minLengthMm <= 0.0)
                return gaps;

            // Millimetres to feet: a MinLength of 300 gives about 0.984 ft.
            double minLength = minLengthMm / 304.8;
            foreach (RectangularDuctInformation duct in systemDuctsOfLine)
            {
                try
                {
                    // A part shorter than the minimum by more than 1e-9 ft counts as short; one
                    // exactly at the minimum does not.
                    bool isShort = duct.StartPoint.DistanceTo(duct.EndPoint) < minLength - 1e-9;
                    List<Connector> ends = RevitHelper.GetConnectors(document.GetElement(duct.Id))
                        .Where(c => c.ConnectorType == ConnectorType.End)
                        .ToList();

                    var fittingPorts = new List<Connector>();
                    foreach (Connector end in ends)
                    {
                        Connector fittingPort = null;
                        // The first End connector of a FamilyInstance joined to this duct end is
                        // taken as that side's fitting port; an end joined to nothing or only to
                        // ducts gives no port.
                        foreach (Connector other in end.AllRefs)
                        {
                            if (other.Owner.Id == duct.Id) continue;
                            if (other.ConnectorType == ConnectorType.End && other.Owner is FamilyInstance && fittingPort == null)
                                fittingPort = other;
                        }
                        if (fittingPort != null) fittingPorts.Add(fittingPort);
                    }

                    // Only a short part with exactly two ends, each joined to a fitting,
                    // qualifies.
                    if (!isShort || ends.Count != 2 || fittingPorts.Count != 2) continue;
                    // A part whose both ends lead into the same fitting is skipped; a gap needs
                    // two different fittings.
                    if (fittingPorts[0].Owner.Id == fittingPorts[1].Owner.Id) continue;

                    gaps.Add(new ShortDuctGap
                    {
                        Info = duct,
                        FittingA = fittingPorts[0].Owner.Id,
                        ConnectorA = fittingPorts[0].Id,
                        FittingB = fittingPorts[1].Owner.Id,
                        ConnectorB = fittingPorts[1].Id
                    });
                }
                catch (Exception) { }
            }
            return gaps;
        }

        /// <summary>
        /// Picks the next gap to close: gaps next to a fitting with a special leg first, then
        /// those whose fittings have the fewest other open gaps.
        /// </summary>
        private ShortDuctGap NextShortDuctGap(List<ShortDuctGap> openGaps)
        {
            // Gaps touching a fitting that already has a special AO or AC leg come first (true
            // sorts before false when descending); among equals, the gap whose less busy fitting
            // has fewer open gaps wins, e.g. fittings with 3 and 1 open gaps score 1 and come
            // before a score of 2. First() needs a non-empty list, which the caller's loop
            // guarantees.
            return openGaps
                .OrderByDescending(g => HasSpecialLeg(g.FittingA) || HasSpecialLeg(g.FittingB))
                .ThenBy(g => Math.Min(
                    OpenGapCount(g.FittingA, openGaps),
                    OpenGapCount(g.FittingB, openGaps)))
                .First();
        }

        /// <summary>
        /// Re-measure and close ONE gap at its final connectors. Nothing is remembered from an
        /// earlier pass: the later shortening can hand this gap the connectors an earlier pass
        /// left open.
        /// </summary>
        private bool CloseShortDuctGap(ShortDuctGap gap, List<ShortDuctGap> remainingGaps)
        {
            // The fittings are fetched again by id because an earlier pass may have changed them;
            // a fitting that no longer exists means the gap cannot be closed.
            FamilyInstance fittingA = document.GetElement(gap.FittingA) as FamilyInstance;
            FamilyInstance fittingB = document.GetElement(gap.FittingB) as FamilyInstance;
            if (fittingA == null || fittingB == null)
                return false;

            // Sides with a special leg first, then the side with more remaining gaps,
            // then the lower customization rank.
            var sides = new[]
            {
                (fitting: fittingA, port: gap.ConnectorA, far: fittingB, farPort: gap.ConnectorB),
                (fitting: fittingB, port: gap.ConnectorB, far: fittingA, farPort: gap.ConnectorA)
            }.OrderByDescending(c =>
                    IsSpecialLeg(c.fitting, "AO") || IsSpecialLeg(c.fitting, "AC"))
                .ThenByDescending(c => OpenGapCount(c.fitting.Id, remainingGaps))
                .ThenBy(c => CustomizationRank(c.fitting))
                .ToList();

            // For each side, a leg not yet set to special is tried before one already special
            // (false sorts first); the first successful extension ends the search.
            foreach (var candidate in sides)
                foreach (string leg in new[] { "AO", "AC" }.OrderBy(l => IsSpecialLeg(candidate.fitting, l)).ToList())
                    if (TryExtendLeg(candidate.fitting, candidate.port, candidate.far, candidate.farPort, leg))
                        return true;

            // False makes SplitMethod keep the duct's info so a short feeder is generated for it,
            // and records its length for the warning.
            return false;
        }
        #endregion
        #region Parameter Methods
        /// <summary>
        /// Reads the line inside a transaction that commits even when a transition stops the run.
        /// </summary>
        private void GenerateControlParameters()
        {
            if (canProcessContinue)
            {
                // Seven parameters with their storage types; each Value starts empty and is taken
                // from the first line element that yields one.
                controlledParameters = new List<ParameterStructure>() {
                    new ParameterStructure(){Name = BusbarParameter.LineId.ApiName() ,StorageType = StorageType.String},
                    new ParameterStructure(){Name = BusbarParameter.ElNominalCurrentCode.ApiName(),StorageType = StorageType.Integer},
                    new ParameterStructure(){Name = BusbarParameter.ElBusbarMaterial.ApiName(),StorageType = StorageType.Integer},
                    new ParameterStructure(){Name = BusbarParameter.ElIpRate.ApiName(),StorageType = StorageType.Integer},
                    new ParameterStructure(){Name = BusbarParameter.ElNominalCurrent.ApiName(),StorageType = StorageType.Double},
                    new ParameterStructure(){Name = BusbarParameter.ElBarCount.ApiName(),StorageType = StorageType.Double},
                    new ParameterStructure() { Name = BusbarParameter.LineName.ApiName(), StorageType = StorageType.String} };
                Transaction tr = new Transaction(document, "Check Parameters");
                tr.Start();
                document.Regenerate();
                bool transitionFound = false;
                string computedParams = "";
                var connectedAll = RevitHelper.GetAllConnectedElements(chosenElement, true);
                // Fittings are read before ducts, so a fitting's value wins over a duct's; the
                // ElementIsRectangularDuct calls here also set lineHasDuct.
                var fittingsSource = connectedAll.Where(e => e is FamilyInstance && !ElementIsRectangularDuct(e)).ToList();
                var ductsSource = connectedAll.Where(e => !(e is FamilyInstance) || ElementIsRectangularDuct(e)).ToList();

                // Parameter collection with fallbacks
                var parameterSources = fittingsSource.Concat(ductsSource).ToList();
                for (int i = 0; i < parameterSources.Count; i++)
                {
                    Element collectedParams = parameterSources[i];

                    // A Transition family anywhere in the line stops the scan at once; elements
                    // after it are not collected.
                    if (collectedParams.GetType().Name == "FamilyInstance" &&
                        (collectedParams as FamilyInstance).Symbol.FamilyName.Contains("Transition"))
                    {
                        transitionFound = true;
                        break;
                    }

                    foreach (ParameterStructure param in controlledParameters)
                    {
                        // Values already filled are kept; an empty string counts as not filled.
                        if (param.Value == null || (param.Value is string ss && ss.Length == 0))
                        {
                            Type paramType = RevitHelper.GetTypeByStorageType(param.StorageType);

                            if (paramType == typeof(double))
                                param.Value = RevitHelper.GetParameterValue<double>(document, collectedParams, param.Name);
                            else if (paramType == typeof(int))
                                param.Value = RevitHelper.GetParameterValue<int>(document, collectedParams, param.Name);
                            else if (paramType == typeof(string))
                                param.Value = RevitHelper.GetParameterValue<string>(document, collectedParams, param.Name);

                            // Extra diagnostic fallbacks
                            try
                            {
                                // A null or integer zero falls back to the parameter's display
                                // string, so a zero still counts as a value when the element shows
                                // one.
                                if (param.Value == null || (param.Value is int i2 && i2 == 0))
                                {
                                    param.Value = collectedParams.LookupParameter(param.Name)?.AsValueString();

                                    if (string.IsNullOrEmpty(param.Value?.ToString()))
                                    {
                                        // Left empty so a later element of the line can supply
                                        // the value.
                                        param.Value = null;
                                    }
                                }
                            }
                            catch { }

                            computedParams += $"{param.Name} = {param.Value} (from {collectedParams.Name})\n";
                        }
                    }

                    // Rectangular ducts go only into busbarLineElements; other FamilyInstances
                    // also go into busbarLineInstances.
                    if (!ElementIsRectangularDuct(collectedParams))
                    {
                        if (collectedParams is FamilyInstance fi)
                        {
                            busbarLineInstances.Add(fi);
                        }
                    }
                    busbarLineElements.Add(collectedParams);

                    // The Straight value is recorded only when some parameter of that name has a
                    // non-empty display string.
                    if (collectedParams.GetParameters(BusbarParameter.Straight.ApiName()).Any(param => !string.IsNullOrEmpty(param.AsValueString())))
                    {
                        string straightParameterValue = collectedParams.Get(BusbarParameter.Straight).AsInteger().ToString();
                        elementStraightParameters.Add(straightParameterValue);
                    }
                }

                // Fallback for the line name
                var lineNameParam = controlledParameters.FirstOrDefault(p => p.Name == "Line Name");
                // Looked up by the literal name "Line Name"; an empty value gets the next
                // session-wide name such as "Line1".
                if (lineNameParam != null)
                {
                    if (string.IsNullOrEmpty(lineNameParam.Value?.ToString()))
                    {
                        _lineCount++;
                        lineNameParam.Value = "Line" + _lineCount;
                    }
                }

                // The flag is cleared after the loop, and the transaction below still commits.
                if (transitionFound)
                {
                    canProcessContinue = false;
                    WindowForm.ShowInfo("The Transition Angle product is located within the busbar line." + Environment.NewLine + "Please check the parameters of the element connected to this product!", "Information");
                    DuctUpdater.Register(Core.RevitContext.AddInId);
                    InstanceUpdater.Register(Core.RevitContext.AddInId);
                }
                else
                {
                    // Instances are made distinct by id, keeping the first occurrence.
                    busbarLineInstances = busbarLineInstances
                         .Where(fi => fi != null)
                         .GroupBy(fi => fi.Id)
                         .Select(group => group.First())
                         .ToList();
                }

                // A virgin (unsplit) duct has no fittings to supply a LineId or a LineName:
                // use a new LineId and the remembered combination's line name.
                if (isVirginDuct && Data.CombinationSession.LastSelected != null)
                {
                    // A virgin line always gets a fresh LineId, overwriting anything read, and its
                    // line name from the combination or "Line".
                    var combo = Data.CombinationSession.LastSelected;

                    var lineIdParam = controlledParameters.FirstOrDefault(p => p.Name == "LineId");
                    if (lineIdParam != null)
                        lineIdParam.Value = Guid.NewGuid().ToString();

                    var lineNameParamForVirgin = controlledParameters.FirstOrDefault(p => p.Name == "Line Name");
                    if (lineNameParamForVirgin != null)
                        lineNameParamForVirgin.Value = !string.IsNullOrEmpty(combo.LineName) ? combo.LineName : "Line";
                }

                // Commits whether or not a transition was found.
                tr.Commit();
            }
        }
        #endregion
        /// <summary>
        /// A line on which no rectangular duct was seen during GenerateControlParameters is treated
        /// as already split and stops the run.
        /// </summary>
        private void DoesLineHasNotSplittedProduct()
        {
            if (canProcessContinue)
            {
                if (lineHasDuct)
                {
                    canProcessContinue = true;
                }
                else
                {
                    canProcessContinue = false;
                    WindowForm.ShowInfo("This line has already splitted!\nPlease select not splitted line!", "Information");
                    SafeRegisterUpdaters();
                }
            }
        }
        private void LineParameterValuesControl()
        {
            if (canProcessContinue)
            {
                // Any controlled parameter still null or empty stops the run and names the first
                // one found in list order.
                var missingParam = controlledParameters.FirstOrDefault(x => x.Value == null || string.IsNullOrEmpty(x.Value.ToString()));
                if (missingParam != null)
                {
                    canProcessContinue = false;
                    WindowForm.ShowInfo($"The following parameter is empty: {missingParam.Name}. Please check it first!", "Information");
                    SafeRegisterUpdaters();
                }
                else canProcessContinue = true;
            }
        }

        /// <summary>
        /// Runs on the route's first known fitting, with progress mapped to 93–100.
        /// </summary>
        private void DirectionCorrectionProcess()
        {
            if (canProcessContinue)
            {
                BusbarDirectionManager directionManager = new BusbarDirectionManager(
                    document, uidoc, DirectionModifyWorkingFor.Split_Method,
                    busbarLineInstances.FirstOrDefault());
                directionManager.SetProgressRange(93, 100);
                directionManager.ChangeDirection();
            }
        }

        /// <summary>
        /// Only active groups (Status "1") count. When the group has no std id an error report is
        /// shown and the name is left null; SplitMethod may still replace it with the custom family
        /// afterwards.
        /// </summary>
        private void Get_STD_FeederName()
        {
            BusbarMainProductGroup group = Data.PluginDataStore.MainProductGroups
                .FirstOrDefault(g => g != null && g.Status == "1" && !string.IsNullOrEmpty(g.ProductGroupName) &&
                                     NormalizeGroupName(g.ProductGroupName).Equals(NormalizeGroupName(productGroupName), StringComparison.OrdinalIgnoreCase));
            if (group == null)
            {
                STD_FeederName = null;
                return;
            }

            if (group.StdId.HasValue && group.StdId.Value > 0)
            {
                // A std id with no matching product also leaves the name null, without a report.
                BusbarPluginProduct stdProduct = Data.PluginDataStore.Products.FirstOrDefault(p => p.Id == group.StdId.Value);
                STD_FeederName = stdProduct?.ProductName;
                return;
            }

            Exception ex = new Exception("std_id is empty or 0 for product group '" + productGroupName + "'.");
            string message = "ISSUE: The 'std_id' value for product group '" + productGroupName + "' is empty or 0 in the database!";
            WindowForm.ShowErrorWithReport(ex, message, "Database Issue", "Get_STD_FeederName", null, "BBP-NULL-001");
            STD_FeederName = null;
        }

        /// <summary>
        /// Side effect: every positive answer sets lineHasDuct, which later tells whether the line
        /// still has ducts to split.
        /// </summary>
        private bool ElementIsRectangularDuct(Element element)
        {
            if (element is Duct duct && duct.DuctType.Shape == ConnectorProfileType.Rectangular)
            {
                lineHasDuct = true;
                return true;
            }
            return false;
        }
        // When a custom length is selected on the gate, fittings that have a catalog-authorised
        // counterpart are replaced by it before the split.
        private void ReplaceReferencedFittingsForToleranceCover()
        {
            // Runs only for a custom-length split.
            if (!canProcessContinue) return;
            if (!_customMaxLengthMm.HasValue) return;

            var products = BusbarPluginV2_R19_R20_R21.Data.PluginDataStore.Products ?? new List<BusbarPluginProduct>();

            // A fitting is replaced only when the catalog authorises the replacement
            // (usuable_authorised_split_method = 1) and references the fitting's product.
            var ductFittingCatId = document.Settings.Categories.get_Item(BuiltInCategory.OST_DuctFitting).Id;
            // Only instances of the duct fitting category on this line are candidates.
            var busbarFittings = busbarLineInstances
                .Where(fi => fi != null && fi.Category != null && fi.Category.Id == ductFittingCatId)
                .ToList();
            if (busbarFittings.Count == 0) return;

            foreach (var fi in busbarFittings)
            {
                try
                {
                    string famName = fi.Symbol?.FamilyName;
                    if (string.IsNullOrWhiteSpace(famName)) continue;

                    // The fitting's product is found by comparing its family name with
                    // ProductName, trimmed and case-insensitive.
                    var current = products.FirstOrDefault(p =>
                        p != null && string.Equals((p.ProductName ?? "").Trim(), famName.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (current == null) continue;

                    // The replacement is the first active product that allows the authorised split
                    // method and whose CustomSplitKxIiiReferenceProductId is the current product's
                    // id.
                    var referenced = products.FirstOrDefault(p =>
                        p != null &&
                        p.Status == 1 &&
                        p.UsuableAuthorisedSplitMethod == 1 &&
                        p.CustomSplitKxIiiReferenceProductId == current.Id);

                    if (referenced == null || string.IsNullOrWhiteSpace(referenced.ProductName)) continue;
                    // A replacement with the same family name as the fitting is skipped.
                    if (string.Equals(referenced.ProductName.Trim(), famName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                    // An RalPreservationException from here is rethrown so Split undoes the whole
                    // group; any other failure only skips this fitting.
                    ReplaceFittingInPlace(fi, referenced);
                }
                catch (BusbarPluginV2_R19_R20_R21.Services.RalPreservationException) { throw; }
                catch { }
            }
        }

        /// <summary>
        /// Replaces a fitting with its counterpart in place (same connection points, connected
        /// to the same neighbours), carrying over its instance parameters and RAL.
        /// </summary>
        private void ReplaceFittingInPlace(FamilyInstance oldFitting, BusbarPluginProduct replacement)
        {
            // Everything needed from the old fitting is read before the transaction, because the
            // fitting is deleted inside it.
            ElementId oldId = oldFitting.Id;

            // RAL is read now, while the old fitting still exists, and written verbatim onto
            // the replacement.
            string ralToPreserve = BusbarPluginV2_R19_R20_R21.Services.RalParameterService.Read(oldFitting);
            // Origin and basis vectors let the new instance be placed and turned to the old pose.
            Transform oldTransform = oldFitting.GetTransform();
            XYZ origin = oldTransform.Origin;
            XYZ basisX = oldTransform.BasisX;
            XYZ basisY = oldTransform.BasisY;
            XYZ basisZ = oldTransform.BasisZ;
            ElementId levelId = oldFitting.LevelId;

            // Old fitting's end connectors and everything they were connected to.
            var oldEnds = new List<KeyValuePair<int, XYZ>>();
            // Owners of every connector joined to the old fitting, excluding itself, made distinct
            // below; these are reconnected after placement.
            var neighboursToReconnect = new List<ElementId>();
            var oldSet = RevitHelper.GetConnectorSet(oldFitting);
            if (oldSet != null)
            {
                foreach (Connector c in oldSet)
                {
                    if (c.ConnectorType == ConnectorType.End)
                        oldEnds.Add(new KeyValuePair<int, XYZ>(c.Id, c.Origin));
                    if (c.IsConnected)
                    {
                        var refs = c.AllRefs.ForwardIterator();
                        while (refs.MoveNext())
                        {
                            if (refs.Current is Connector other && other.Owner != null && other.Owner.Id != oldId)
                                neighboursToReconnect.Add(other.Owner.Id);
                        }
                    }
                }
            }
            neighboursToReconnect = neighboursToReconnect.Distinct().ToList();

            // Positions in the line lists, so later references use the new instance.
            int lineElementIndex = busbarLineElements.FindIndex(e => e != null && e.Id == oldId);
            // Positions are found now and written after commit, so busbarLineElements and
            // busbarLineInstances point at the new instance.
            int lineInstanceIndex = busbarLineInstances.FindIndex(f => f != null && f.Id == oldId);

            // Snapshot instance parameters before the old fitting disappears with it.
            var paramSnapshots = new List<ParameterSnapshot>();
            foreach (Parameter p in oldFitting.Parameters)
            {
                string pname = p?.Definition?.Name;
                if (string.IsNullOrEmpty(pname)) continue;
                // Read-only parameters and the three family/type identity parameters are not
                // copied; values are kept per storage type.
                if (p.IsReadOnly) continue;
                if (pname == "Family and Type" || pname == "Family" || pname == "Type") continue;
                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Double:
                            paramSnapshots.Add(new ParameterSnapshot { Name = pname, Storage = StorageType.Double, D = p.AsDouble() });
                            break;
                        case StorageType.Integer:
                            paramSnapshots.Add(new ParameterSnapshot { Name = pname, Storage = StorageType.Integer, I = p.AsInteger() });
                            break;
                        case StorageType.String:
                            paramSnapshots.Add(new ParameterSnapshot { Name = pname, Storage = StorageType.String, S = p.AsString() });
                            break;
                        case StorageType.ElementId:
                            paramSnapshots.Add(new ParameterSnapshot { Name = pname, Storage = StorageType.ElementId, E = p.AsElementId() });
                            break;
                    }
                }
                catch { }
            }

            // One single transaction: delete, place the replacement, sync it to the old fitting's
            // placement, then reconnect. Deleting first frees the connectors for the new fitting.
            using (Transaction tr = new Transaction(document, "VELVEREN - Replace Fitting (Tolerance Cover)"))
            {
                tr.Start();

                // Same symbol rule as the feeder: the product's symbol name, or "Standard".
                string symbolName = !string.IsNullOrWhiteSpace(replacement.ProductSymbolName)
                    ? replacement.ProductSymbolName
                    : "Standard";
                FamilySymbol newSymbol = RevitHelper.LoadFamilySymbol(document, replacement.ProductName, symbolName, productGroupName);
                // If the symbol cannot be loaded the transaction rolls back and the old fitting
                // stays in place.
                if (newSymbol == null)
                {
                    tr.RollBack();
                    return;
                }
                if (!newSymbol.IsActive)
                {
                    newSymbol.Activate();
                    document.Regenerate();
                }

                // Deleting first frees the neighbours' connectors so the new fitting can take
                // them.
                document.Delete(oldId);
                document.Regenerate();

                FamilyInstance newFitting;
                // Placed on the old level when that id names a Level, otherwise without one.
                if (document.GetElement(levelId) is Level lvl)
                    newFitting = document.Create.NewFamilyInstance(origin, newSymbol, lvl, StructuralType.NonStructural);
                else
                    newFitting = document.Create.NewFamilyInstance(origin, newSymbol, StructuralType.NonStructural);

                document.Regenerate();
                Services.RalParameterService.Write(newFitting, ralToPreserve);

                // Rotate the new fitting to the old fitting's orientation.
                Transform newTr = newFitting.GetTransform();
                // target × current⁻¹ is the rotation that turns the new pose onto the old one; it
                // is applied about an axis through the new origin, and angles of 0.001 rad or less
                // are ignored.
                Helpers.Quaternion targetRot = Helpers.Quaternion.FromRotationMatrix(basisX, basisY, basisZ);
                Helpers.Quaternion currentRot = Helpers.Quaternion.FromRotationMatrix(newTr.BasisX, newTr.BasisY, newTr.BasisZ);
                Helpers.Quaternion.QuaternionToAxisAngle(targetRot * currentRot.Inverse(), out XYZ axis, out double angle);

                if (!axis.IsZeroLength() && Math.Abs(angle) > 0.001)
                {
                    Line axisLine = Line.CreateBound(newTr.Origin, newTr.Origin + axis);
                    ElementTransformUtils.RotateElement(document, newFitting.Id, axisLine, angle);
                    document.Regenerate();
                }

                // Restore instance parameters (lengths etc.) onto the new fitting.
                foreach (var snap in paramSnapshots)
                {
                    try
                    {
                        Parameter np = newFitting.LookupParameter(snap.Name);
                        // A value is restored only onto a writable parameter with the same name
                        // and storage type; a null ElementId is skipped.
                        if (np == null || np.IsReadOnly || np.StorageType != snap.Storage) continue;
                        switch (snap.Storage)
                        {
                            case StorageType.Double: np.Set(snap.D); break;
                            case StorageType.Integer: np.Set(snap.I); break;
                            case StorageType.String: np.Set(snap.S ?? string.Empty); break;
                            case StorageType.ElementId:
                                if (snap.E != null) np.Set(snap.E);
                                break;
                        }
                    }
                    catch { }
                }
                // Regenerates so restored lengths move the connectors before they are measured.
                document.Regenerate();

                // Translate so one of the new fitting's ends sits on one of the old ends.
                List<KeyValuePair<int, XYZ>> newEnds = EndConnectors(newFitting);
                XYZ delta = null;
                double best = double.MaxValue;
                // Every pairing of a new end with an old end gives a candidate shift, scored by
                // the sum over new ends of the distance to the nearest old end after shifting; a
                // two-end fitting whose ends both land on old ends scores 0 and wins.
                foreach (var n in newEnds)
                    foreach (var o in oldEnds)
                    {
                        XYZ d = o.Value - n.Value;
                        // Score: sum of min distances from new ends to old ends (alignment quality)
                        double score = newEnds.Sum(n2 => oldEnds.Min(o2 => (n2.Value + d).DistanceTo(o2.Value)));
                        if (score < best) { best = score; delta = d; }
                    }
                // With no end connectors on either fitting, the new origin is moved onto the old
                // origin instead.
                if (delta == null)
                    delta = origin - newFitting.GetTransform().Origin;
                // Shifts of 1e-9 ft or less are not applied.
                if (delta.GetLength() > 1e-9)
                    ElementTransformUtils.MoveElement(document, newFitting.Id, delta);
                document.Regenerate();

                // Each former neighbour is joined by its nearest free end connector pair within 5
                // mm.
                foreach (ElementId nid in neighboursToReconnect)
                {
                    Element neighbour = document.GetElement(nid);
                    if (neighbour != null)
                        ConnectNearestFreePair(newFitting, neighbour);
                }

                document.Regenerate();
                tr.Commit();

                // The line lists are updated only after commit; SplitMethod later reads
                // busbarLineElements for ducts, and later steps read the fittings list.
                if (lineElementIndex >= 0) busbarLineElements[lineElementIndex] = newFitting;
                if (lineInstanceIndex >= 0) busbarLineInstances[lineInstanceIndex] = newFitting;
            }
        }

        /// <summary>
        /// Holds one instance parameter's value; only the field matching Storage is used.
        /// </summary>
        private sealed class ParameterSnapshot
        {
            public string Name;
            public StorageType Storage;
            public double D;
            public int I;
            public string S;
            public ElementId E;
        }

        /// <summary>
        /// Returns id and position of each End connector; an error ends the list early and returns
        /// what was found.
        /// </summary>
        private static List<KeyValuePair<int, XYZ>> EndConnectors(Element e)
        {
            var result = new List<KeyValuePair<int, XYZ>>();
            try
            {
                var set = RevitHelper.GetConnectorSet(e);
                if (set == null) return result;
                foreach (Connector c in set)
                    if (c.ConnectorType == ConnectorType.End)
                        result.Add(new KeyValuePair<int, XYZ>(c.Id, c.Origin));
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Connects the closest pair of unconnected End connectors of the same domain, only when
        /// they are at most 5 mm apart; any failure is swallowed and leaves them unconnected.
        /// </summary>
        private static void ConnectNearestFreePair(Element first, Element second)
        {
            try
            {
                var setA = RevitHelper.GetConnectorSet(first);
                var setB = RevitHelper.GetConnectorSet(second);
                if (setA == null || setB == null) return;

                Connector best1 = null, best2 = null;
                double bestDist = double.MaxValue;

                foreach (Connector c1 in setA)
                {
                    if (c1.ConnectorType != ConnectorType.End || c1.IsConnected) continue;
                    foreach (Connector c2 in setB)
                    {
                        if (c2.ConnectorType != ConnectorType.End || c2.IsConnected) continue;
                        if (c1.Domain != c2.Domain) continue;
                        double d = c1.Origin.DistanceTo(c2.Origin);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best1 = c1;
                            best2 = c2;
                        }
                    }
                }

                if (best1 != null && best2 != null && bestDist <= 0.016404199475065617) // 5 mm in feet
                    best1.ConnectTo(best2);
            }
            catch { }
        }

        /// <summary>
        /// Feet to millimetres with up to two decimals in invariant culture: 0.5 ft gives "152.4".
        /// </summary>
        private static string LogMm(double feet)
        {
            return (feet * 304.8).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True only when "Special edition AO" or "Special edition AC" is an integer parameter
        /// equal to 1.
        /// </summary>
        static bool IsSpecialLeg(FamilyInstance fitting, string leg)
        {
            Parameter param = fitting?.LookupParameter("Special edition " + leg);
            return param != null && param.StorageType == StorageType.Integer && param.AsInteger() == 1;
        }

        /// <summary>
        /// Same rank, without the text naming its source.
        /// </summary>
        static int CustomizationRank(FamilyInstance fitting) => CustomizationRank(fitting, out _);

        /// <summary>
        /// Customization priority of a fitting from the catalog sub category of its product;
        /// falls back to the family name when the catalog gives no priority.
        /// Lower rank = higher priority.
        /// </summary>
        static int CustomizationRank(FamilyInstance fitting, out string source)
        {
            // When any sub category has a priority, product ids whose name equals the family name
            // are mapped through module codes to sub category ids, and the smallest priority among
            // those sub categories is the rank.
            string familyName = (fitting?.Symbol?.FamilyName ?? "").Trim();
            try
            {
                var subCats = BusbarPluginV2_R19_R20_R21.Data.PluginDataStore.DockablePaneModulesSubCategories
                              ?? new List<BusbarPluginProductsDockablePaneModulesSubCategory>();

                if (familyName.Length > 0 && subCats.Any(s => s != null && s.CustomizationPriority.HasValue))
                {
                    var productIds = new HashSet<int>((BusbarPluginV2_R19_R20_R21.Data.PluginDataStore.Products ?? new List<BusbarPluginProduct>()) .Where(p => p != null && string.Equals((p.ProductName ?? "").Trim(), familyName, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id));
                    var subCategoryIds = new HashSet<int>((BusbarPluginV2_R19_R20_R21.Data.PluginDataStore.DockablePaneModulCodes ?? new List<BusbarPluginProductsDockablePaneModulCodes>()) .Where(m => m != null && m.ProductId.HasValue && productIds.Contains(m.ProductId.Value) && m.SubCategoryNameId.HasValue).Select(m => m.SubCategoryNameId.Value));
                    // Sub categories linked to the fitting's products; when none carries a
                    // priority the rank is UnprioritizedRank.
                    var rank = subCats.Where(s => s != null && subCategoryIds.Contains(s.Id)).ToList();
                    if (rank.Count > 0)
                    {
                        var anchor = rank.Where(s => s.CustomizationPriority.HasValue)
                                          .OrderBy(s => s.CustomizationPriority.Value).FirstOrDefault();
                        source = "catalog sub category '" + (anchor ?? rank[0]).Name + "'"
                                 + (anchor == null ? " (no priority)" : "");
                        return anchor == null
                                   ? UnprioritizedRank
                                   : anchor.CustomizationPriority.Value;
                    }
                }
            }
            catch { }
            // No matched sub category, no priority anywhere in the catalog, an empty family name
            // or an exception all fall back to the family-name rank.
            source = "family name (catalog priority not available)";
            return CustomizationRankFromFamilyName(familyName);
        }
        #endregion

        #region Split Method
        /// <summary>
        /// One transaction: load the feeder symbol, snapshot the ducts and their RAL, collect short
        /// gaps, delete the ducts, close what gaps it can, then generate feeders for the remaining
        /// ducts and connect them.
        /// </summary>
        private void SplitMethod()
        {
            if (!canProcessContinue) return;

            if (busbarLineElements == null)
            {
                canProcessContinue = false;
                WindowForm.ShowInfo("There isnt any element inside line!", "Information");
                DuctUpdater.Register(Core.RevitContext.AddInId);
                InstanceUpdater.Register(Core.RevitContext.AddInId);
                return;
            }

            // The custom family, when chosen, overrides the std feeder name.
            Get_STD_FeederName();
            if (_customFamily != null && !string.IsNullOrWhiteSpace(_customFamily.ProductName))
                STD_FeederName = _customFamily.ProductName;

            if (string.IsNullOrEmpty(STD_FeederName))
            {
                canProcessContinue = false;
                WindowForm.ShowInfo("Cant found feeder name!\nProcess canceled.", "Information");
                DuctUpdater.Register(Core.RevitContext.AddInId);
                InstanceUpdater.Register(Core.RevitContext.AddInId);
                return;
            }

            using (Transaction tr = new Transaction(document, "Split Method"))
            {
                tr.Start();

                string symbolName = !string.IsNullOrWhiteSpace(_customFamily?.ProductSymbolName)
                    ? _customFamily.ProductSymbolName
                    : "Standard";
                STD_FeederSymbol = RevitHelper.LoadFamilySymbol(document, STD_FeederName, symbolName, productGroupName);
                // A symbol that cannot be loaded rolls back this transaction, stops the run and
                // registers the updaters.
                if (STD_FeederSymbol == null)
                {
                    tr.RollBack();
                    canProcessContinue = false;
                    DuctUpdater.Register(Core.RevitContext.AddInId);
                    InstanceUpdater.Register(Core.RevitContext.AddInId);
                    WindowForm.ShowInfo("The STD feeder family '" + STD_FeederName + "' for product group '" + productGroupName + "' could not be loaded (file missing on disk and could not be downloaded). Process canceled.", "Split Busbar Route");
                    return;
                }

                Core.CursorBadge.Report(10);

                // Reads busbarLineElements after any fitting replacement; each rectangular duct is
                // recorded before deletion.
                for (int i = 0; i < busbarLineElements.Count; i++)
                {
                    if (ElementIsRectangularDuct(busbarLineElements[i]))
                    {
                        RectangularDuctInformationCollector collector = new RectangularDuctInformationCollector(document, busbarLineElements[i]);
                        systemDuctsOfLine.Add(collector.GetInformationOfDuct());
                    }
                }

                // RAL of every duct, read before the ducts are deleted.
                Dictionary<ElementId, string> ralByDuct = systemDuctsOfLine.ToDictionary(
                    source => source.Id,
                    source => Services.RalParameterService.Read(document.GetElement(source.Id)));

                // Collected while the ducts still exist, since it reads their connectors.
                List<ShortDuctGap> shortDuctGaps = CollectShortDuctGaps();

                // Ducts are deleted before gaps are closed, so the fitting ports are free for the
                // connection checks in TryExtendLeg.
                foreach (RectangularDuctInformation duct in systemDuctsOfLine)
                    document.Delete(duct.Id);
                document.Regenerate();

                Core.CursorBadge.Report(12);

                var pendingGaps = new List<ShortDuctGap>(shortDuctGaps);
                while (pendingGaps.Count > 0)
                {
                    // The gap is removed from the pending list before closing, so OpenGapCount
                    // inside CloseShortDuctGap counts only the other open gaps.
                    ShortDuctGap gap = NextShortDuctGap(pendingGaps);
                    pendingGaps.Remove(gap);
                    // A closed gap's duct info is dropped so no feeder is made for it; an unclosed
                    // one is recorded in whole mm, e.g. 0.5 ft gives 152.
                    if (CloseShortDuctGap(gap, pendingGaps))
                        systemDuctsOfLine.Remove(gap.Info);
                    else
                        unclosedShortDucts.Add(Math.Round(gap.Info.StartPoint.DistanceTo(gap.Info.EndPoint) * 304.8));
                }

                Core.CursorBadge.Report(15);

                // When every duct was a closed gap, a generator without a duct is created only to
                // connect the existing fittings.
                if (systemDuctsOfLine.Count == 0)
                {
                    new STDFeederGenerator(document, STD_FeederSymbol, null, controlledParameters, busbarLineInstances, null, null)
                    {
                        Progress = f => Core.CursorBadge.Report(15, 78, f)
                    }.ConnectInstances();
                }

                // Progress follows length, not count: with ducts of 10, 20 and 30 ft, halfway
                // through the second the fraction (10 + 20 × 0.5) / 60 ≈ 0.33 is reported within
                // the 15–65 range.
                double totalLength = systemDuctsOfLine.Sum(d => d.StartPoint.DistanceTo(d.EndPoint));
                double generatedLength = 0.0;
                for (int i = 0; i < systemDuctsOfLine.Count; i++)
                {
                    double ductLength = systemDuctsOfLine[i].StartPoint.DistanceTo(systemDuctsOfLine[i].EndPoint);
                    // Copied to a local so each progress lambda keeps its own start value.
                    double lengthBefore = generatedLength;
                    // Each generator gets the duct's RAL and the custom maximum length, which is
                    // null for a normal split.
                    STDFeederGenerator generator = new STDFeederGenerator(document, STD_FeederSymbol, systemDuctsOfLine[i],
                        controlledParameters, busbarLineInstances, _customMaxLengthMm, ralByDuct[systemDuctsOfLine[i].Id]);
                    if (totalLength > 0.0)
                        generator.Progress = f => Core.CursorBadge.Report(15, 65, (lengthBefore + ductLength * f) / totalLength);
                    generator.Generate();
                    generatedLength += ductLength;

                    // Only the last generator connects the instances, once all feeders exist.
                    if (i == systemDuctsOfLine.Count - 1)
                    {
                        generator.Progress = f => Core.CursorBadge.Report(65, 78, f);
                        generator.ConnectInstances();
                    }
                }

                document.Regenerate();
                DuctUpdater.Register(Core.RevitContext.AddInId);
                InstanceUpdater.Register(Core.RevitContext.AddInId);

                // A commit that does not reach Committed throws, and Split then rolls back the
                // whole group.
                if (tr.Commit() != TransactionStatus.Committed)
                    throw new BusbarPluginV2_R19_R20_R21.Services.RalPreservationException("Split was not committed. No changes were saved.");

                Core.CursorBadge.Report(80);
            }

            // The warning is shown after commit and lists each unclosed length.
            if (unclosedShortDucts.Count > 0)
            {
                WindowForm.ShowInfo(
                    string.Format("{0} straight part(s) are shorter than the minimum length of '{1}' ", unclosedShortDucts.Count, productGroupName)
                    + "(" + string.Join(", ", unclosedShortDucts.Select(l => l + " mm")) + ") and no neighbouring module leg (AO/AC) could be extended to replace them.\nThey were split as short straight feeders. Please check them.",
                    "Split Busbar Route");
            }
        }

        /// <summary>
        /// False when the id no longer names a FamilyInstance.
        /// </summary>
        bool HasSpecialLeg(ElementId fittingId)
        {
            FamilyInstance fitting = document.GetElement(fittingId) as FamilyInstance;
            return IsSpecialLeg(fitting, "AO") || IsSpecialLeg(fitting, "AC");
        }

        static int OpenGapCount(ElementId fittingId, List<ShortDuctGap> openGaps)
        {
            // Counts gaps on either side of the fitting; used both for ordering gaps and for
            // choosing a side.
            return openGaps.Count(g => g.FittingA == fittingId || g.FittingB == fittingId);
        }

        /// <summary>
        /// Tries to close the gap by extending one leg (AO / AC) of the fitting up to the far
        /// connector. The fitting's port and the far port must be free, face each other and lie
        /// on one axis. The change runs in a sub-transaction and is rolled back when the port
        /// does not land on the far port, another connector moves, or the leg's maximum is exceeded.
        /// </summary>
        private bool TryExtendLeg(FamilyInstance fitting, int portId, FamilyInstance far, int farPortId, string leg)
        {
            // Connectors are fetched again by id after each regenerate because their positions
            // change.
            Connector Port(FamilyInstance owner, int id) =>
                RevitHelper.GetConnectors(owner).FirstOrDefault(c => c.Id == id);

            // Length parameter of the fitting in feet, 0 when missing or not a length.
            double LegValue(string name)
            {
                // Reads a Double parameter in feet; a missing parameter or another storage type
                // gives 0, which the callers treat as absent.
                Parameter lengthParam = fitting.LookupParameter(name);
                if (lengthParam == null || lengthParam.StorageType != StorageType.Double) return 0.0;
                return lengthParam.AsDouble();
            }

            Parameter special = fitting.LookupParameter("Special edition " + leg);
            Parameter custom = fitting.LookupParameter(leg + " custom");
            // The leg needs a writable integer switch and a writable length parameter, otherwise
            // it cannot be driven.
            if (special == null || custom == null || special.IsReadOnly || custom.IsReadOnly
                || special.StorageType != StorageType.Integer || custom.StorageType != StorageType.Double)
                return false;

            // All trial changes run in a sub transaction; any failed check rolls it back and
            // leaves the fitting as it was.
            using (SubTransaction trial = new SubTransaction(document))
            {
                trial.Start();
                try
                {
                    Connector fitPort = Port(fitting, portId);
                    Connector farPort = Port(far, farPortId);
                    // Both ports must be free; a port already connected to something is not
                    // reused.
                    if (fitPort == null || farPort == null || fitPort.IsConnected || farPort.IsConnected)
                    { trial.RollBack(); return false; }

                    XYZ normal = fitPort.CoordinateSystem.BasisZ.Normalize();
                    XYZ position = fitPort.Origin;
                    XYZ otherPoint = farPort.Origin;
                    // Projection is how far the far port lies ahead along the port's direction,
                    // lateral its offset from that axis, facing the cosine between the two port
                    // directions; the far port must be ahead by more than 0.5 mm, off the axis by
                    // at most 0.5 mm, and point back (cosine at most −0.9999).
                    double projection = (otherPoint - position).DotProduct(normal);
                    double lateral = (otherPoint - position).CrossProduct(normal).GetLength();
                    double facing = normal.DotProduct(farPort.CoordinateSystem.BasisZ.Normalize());
                    if (projection <= ShortGapTolerance ||
                        lateral > ShortGapTolerance || facing > -0.9999)
                    { trial.RollBack(); return false; }

                    Dictionary<int, XYZ> otherPorts = RevitHelper.GetConnectors(fitting)
                        .Where(c => c.Id != portId).ToDictionary(c => c.Id, c => c.Origin);
                    // Start length: the current custom value of a special leg, otherwise the
                    // leg's own value, its minimum, or any positive custom value.
                    double baseLength = special.AsInteger() == 1 ? custom.AsDouble() : LegValue(leg);
                    // Fallback chain: the leg's own value, then "<leg> min", then the custom
                    // value; no positive length means the leg cannot be extended.
                    if (baseLength <= 0.0) baseLength = LegValue(leg + " min");
                    if (baseLength <= 0.0) baseLength = custom.AsDouble(); // any positive length
                    if (baseLength <= 0.0) { trial.RollBack(); return false; }

                    // Switching the leg to special may move the port, so its position is measured
                    // again after regenerating.
                    special.Set(1);
                    custom.Set(baseLength);
                    document.Regenerate();
                    XYZ baselinePoint = Port(fitting, portId).Origin;

                    // Probe: the port must move along its own direction by exactly the added length.
                    double probe = 0.32808398950131235; // 100 mm in feet
                    // A 100 mm probe checks that the custom length moves the port along its own
                    // normal by the same amount, within 0.5 mm; otherwise the required length
                    // cannot be computed linearly.
                    custom.Set(baseLength + probe);
                    document.Regenerate();
                    XYZ probedPoint = Port(fitting, portId).Origin;
                    if (Math.Abs((probedPoint - baselinePoint).DotProduct(normal) - probe) > ShortGapTolerance)
                    { trial.RollBack(); return false; }

                    // Required length = base + gap − how far the port already moved: base 200 mm,
                    // far port 80 mm ahead and port moved 10 mm when switched gives 270 mm.
                    double required = baseLength + projection - (baselinePoint - position).DotProduct(normal);

                    // The leg's own maximum, when the fitting defines one.
                    double limit = LegValue(leg + " max");
                    // A positive "<leg> max" is enforced with the 0.5 mm tolerance.
                    if (limit > 0.0 && required > limit + ShortGapTolerance)
                    { trial.RollBack(); return false; }

                    custom.Set(required);
                    document.Regenerate();
                    Connector currentFit = Port(fitting, portId);
                    Connector currentFar = Port(far, farPortId);
                    // Other connectors of the fitting must stay within 0.5 mm of where they were;
                    // the texts are built only to be counted.
                    var moved = RevitHelper.GetConnectors(fitting)
                        .Where(c => otherPorts.TryGetValue(c.Id, out XYZ other) &&
                                    c.Origin.DistanceTo(other) > ShortGapTolerance)
                        .Select(c => string.Format("connector {0} moved {1} mm",
                            c.Id, LogMm(c.Origin.DistanceTo(otherPorts[c.Id]))))
                        .ToList();
                    // Rejects the result when the port missed the far port, the far port moved, or
                    // another connector moved.
                    if (currentFit.Origin.DistanceTo(otherPoint) > ShortGapTolerance
                        || currentFar.Origin.DistanceTo(otherPoint) > ShortGapTolerance
                        || moved.Count > 0)
                    { trial.RollBack(); return false; }

                    // Connects the two ports unless already joined, then commits the sub
                    // transaction so the extension stays.
                    if (!currentFit.IsConnectedTo(currentFar)) currentFit.ConnectTo(currentFar);
                    document.Regenerate();

                    trial.Commit();
                    return true;
                }
                catch (Exception)
                {
                    // A failure after start rolls back the trial, leaving the fitting unchanged.
                    if (trial.GetStatus() == TransactionStatus.Started) trial.RollBack();
                    return false;
                }
            }
        }
        #endregion

        private void ParameterControl()
        {
        }

        // Captures whether this route was painted, so the new fittings inherit it at the end.
        // A virgin duct takes the remembered combination's value; otherwise the majority of
        // the line's fittings decides.
        private void DetectPaintedRoute()
        {
            // Reset first so a stopped run leaves no value from before.
            _routePainted = null;

            if (!canProcessContinue) return;

            if (isVirginDuct)
            {
                var combo = Data.CombinationSession.LastSelected;
                if (combo != null) _routePainted = combo.Painted;
                return;
            }

            int paintedCount = 0, unpaintedCount = 0;

            // Majority of fittings with an integer "Painted" parameter: 3 painted and 2 not gives
            // true, a tie gives false, and none counted leaves null.
            foreach (FamilyInstance fi in busbarLineInstances)
            {
                try
                {
                    Parameter p = fi?.LookupParameter("Painted");
                    if (p == null || p.StorageType != StorageType.Integer) continue;

                    if (p.AsInteger() == 1) paintedCount++;
                    else unpaintedCount++;
                }
                catch { }
            }

            if (paintedCount + unpaintedCount > 0)
                _routePainted = paintedCount > unpaintedCount;
        }

        // Writes the captured paint state onto every fitting of the physical route created by
        // this split, by walking the connected duct/fitting graph from the route's first fitting.
        private void ApplyPaintedToRoute()
        {
            if (!canProcessContinue || !_routePainted.HasValue) return;

            int paintedValue = _routePainted.Value ? 1 : 0;

            // Walks from the first fitting of the line; the seed is added when the walk does not
            // return it.
            FamilyInstance seed = busbarLineInstances.FirstOrDefault(fi => fi != null);
            if (seed == null) return;
            try
            {
                using (Transaction tr = new Transaction(document, "VELVEREN - Apply Painted To Route"))
                {
                    tr.Start();
                    // The walk includes non-busbar elements and treats a null result as empty.
                    var connected = RevitHelper.GetAllConnectedElements(seed, includeNonBusbar: true) ?? Enumerable.Empty<Element>();
                    var route = connected.ToList();
                    if (route.All(e => e == null || e.Id != seed.Id))
                    {
                        route.Add(seed);
                    }
                    foreach (FamilyInstance fi in route.OfType<FamilyInstance>())
                    {
                        try
                        {
                            Parameter p = fi?.LookupParameter("Painted");
                            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Integer) continue;
                            // Only values that differ are written, so unchanged fittings are not
                            // touched.
                            if (p.AsInteger() != paintedValue) p.Set(paintedValue);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
        }
        // Capture comments + workset from the source line (before it is deleted),
        // so the new fittings inherit both values.
        private void CaptureSourceCommentsAndWorkset()
        {
            // Comments come from the first line fitting, or from the first duct when there are no
            // fittings; null comments are not written later.
            if (!canProcessContinue) return;

            Element source = busbarLineInstances.FirstOrDefault() as Element ?? busbarLineElements.FirstOrDefault(e => e is Duct);
            if (source == null) return;

            _sourceCommentsValue = source.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();

            _worksharingEnabled = document.IsWorkshared;
            if (_worksharingEnabled)
            {
                // The workset id is kept only for a workshared model.
                _sourceWorksetId = source.WorksetId;
            }
        }

        // Apply captured comments/workset onto the fittings and end closers created by this
        // split. Skipped for fittings that already existed in the model before Split() started.
        private void ApplyCommentsAndWorksetToNewFittings(EndCloserManager endCloserManager)
        {
            if (!canProcessContinue)
            {
                return;
            }

            // Returns when neither a comment nor a workset id was captured.
            if (_sourceCommentsValue == null && _sourceWorksetId == null)
            {
                return;
            }

            // New fittings are the line instances missing from the pre-split snapshot plus the end
            // closers, made distinct by id; replaced fittings were in the snapshot, so they are
            // left out.
            List<Element> newFittings = busbarLineInstances
                .Where(fi => fi != null && (_preSplitInstanceIds == null || !_preSplitInstanceIds.Contains(fi.Id)))
                .Cast<Element>()
                .Concat(endCloserManager.CreatedEndClosers.Where(e => e != null))
                .GroupBy(e => e.Id)
                .Select(g => g.First())
                .ToList();

            if (newFittings.Count == 0) return;

            Transaction tr = new Transaction(document, "Apply Comments/Workset to New Fittings");
            tr.Start();

            foreach (Element fittingElement in newFittings)
            {
                if (_sourceCommentsValue != null)
                {
                    Parameter commentParam = fittingElement.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (commentParam != null && !commentParam.IsReadOnly)
                    {
                        commentParam.Set(_sourceCommentsValue);
                    }
                }

                if (_worksharingEnabled && _sourceWorksetId != null)
                {
                    Parameter worksetParam = fittingElement.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (worksetParam != null && !worksetParam.IsReadOnly)
                    {
                        // The workset is written through ELEM_PARTITION_PARAM as its integer id.
                        worksetParam.Set(_sourceWorksetId.IntegerValue);
                    }
                }
            }

            tr.Commit();
        }

        /// <summary>
        /// Only for a virgin line: applies the remembered combination's parameters to every
        /// instance in busbarLineInstances, in one transaction.
        /// </summary>
        private void ApplyCombinationToNewFeeders()
        {
            if (!isVirginDuct || !canProcessContinue) return;

            if (Data.CombinationSession.LastSelected == null) return;

            if (busbarLineInstances == null || busbarLineInstances.Count == 0) return;

            Transaction tr = new Transaction(document, "Apply Combination Parameters to New Feeders");
            tr.Start();
            foreach (FamilyInstance fi in busbarLineInstances)
            {
                if (fi == null) continue;
                Commands.BusbarProductPlaceHandler.ApplyComboParams(fi, document, Data.CombinationSession.LastSelected);
            }
            tr.Commit();
        }
    }
}
