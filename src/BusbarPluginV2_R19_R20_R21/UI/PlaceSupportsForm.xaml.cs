/*
 * Lets the user choose a horizontal and a vertical support type, pick a busbar route element and
 * enter two spacings, then hands everything to BusbarSupportPlacementManager.PlaceAlongRoute
 * inside one transaction. Support types come from the active product group's recommended catalog
 * entries, or from an existing family instance picked in the model, whose height and across-busbar
 * offsets relative to the nearest busbar are recorded. Every Revit call runs through the shared
 * PlaceSupportsEventHandler. Each button hides the window, queues a lambda, and the lambda uses
 * the Dispatcher to reshow the window and update controls. The Place button is enabled only when a
 * route UniqueId is stored and both combos have a selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using ComboBox = System.Windows.Controls.ComboBox;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Modeless dialog to place horizontal and vertical support families along a
    /// picked busbar route.
    /// </summary>
    public partial class PlaceSupportsForm : Window
    {
        /// <summary>
        /// Resolved once on load; its Id is the filter value for recommended supports, and when it
        /// is null the value -1 is used instead.
        /// </summary>
        private BusbarMainProductGroup _activeGroup;
        /// <summary>
        /// Only the UniqueId is kept, and the element is fetched again inside the Revit operation;
        /// while this is null or empty the Place button stays disabled.
        /// </summary>
        private string _routeSeedUniqueId;

        public PlaceSupportsForm()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // When no group is active in the shared context, the group used is the first one with
            // Status "1" in SortIndex order, and it may still be null.
            _activeGroup = ActiveProductGroupContext.ActiveGroup
                ?? PluginDataStore.MainProductGroups
                    .Where(g => g.Status == "1")
                    .OrderBy(g => g.SortIndex).FirstOrDefault();

            activeGroupLabel.Text = _activeGroup != null
                ? "Product Group:  " + _activeGroup.ProductGroupName
                : "No active product group";

            PopulateSupportCombo(horizontalSupportCombo, isWallMounted: false);
            PopulateSupportCombo(verticalSupportCombo, isWallMounted: true);
            UpdatePlaceButtonState();
        }

        /// <summary>
        /// Fills a combo box with the active group's recommended supports of the
        /// requested mounting type (IsWallMounted = 0 floor, 1 wall/vertical).
        /// </summary>
        private void PopulateSupportCombo(ComboBox combo, bool isWallMounted)
        {
            int groupId = _activeGroup?.Id ?? -1;
            // A null IsWallMounted counts as 0, so rows with no mounting flag appear in the
            // horizontal combo.
            sbyte wanted = isWallMounted ? (sbyte)1 : (sbyte)0;

            // Keeps visible, active rows in SortIndex order and maps each to its catalog product
            // by Id. Missing or inactive products are dropped, and GroupBy with First removes
            // duplicates while keeping the first occurrence. Example: rows sorted 1→product 7,
            // 2→product 7, 3→product 9 yield entries for 7 then 9.
            var choices = PluginDataStore.MainProductRecommendedSupports
                .Where(r => r.Visible == 1
                            && r.Status == 1
                            && r.MainProductGroupId == groupId
                            && r.IsWallMounted.GetValueOrDefault() == wanted)
                .OrderBy(r => r.SortIndex)
                .Select(r => PluginDataStore.Products.FirstOrDefault(p => p.Id == r.ProductId))
                .Where(p => p != null && p.Status == 1)
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .Select(p => new SupportSelection
                {
                    DisplayName = p.ProductSymbolName,
                    CatalogProduct = p
                })
                .ToList();

            // The list instance is kept as ItemsSource because PickSupportFromModel later casts it
            // back to List<SupportSelection> and edits it in place.
            combo.ItemsSource = choices;
            combo.DisplayMemberPath = "DisplayName";
            // Selecting the first entry lets the Place button enable without the user touching the
            // combo; an empty list leaves no selection.
            combo.SelectedIndex = choices.Count > 0 ? 0 : -1;
        }

        private void SupportCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePlaceButtonState();
        }

        private void PickHorizontalFromModelBtn_Click(object sender, RoutedEventArgs e)
        {
            PickSupportFromModel(horizontalSupportCombo);
        }

        private void PickVerticalFromModelBtn_Click(object sender, RoutedEventArgs e)
        {
            PickSupportFromModel(verticalSupportCombo);
        }

        /// <summary>
        /// Hides the window so the user can click in Revit, runs the pick in the Revit operation,
        /// and stores the results in locals that are applied to the combo afterwards.
        /// </summary>
        private void PickSupportFromModel(ComboBox targetCombo)
        {
            Hide();
            RaiseRevitOperation(app =>
            {
                FamilySymbol symbol = null;
                ElementId sourceInstanceId = null;
                double? zOffsetFt = null;
                double? rightOffsetFt = null;
                XYZ hostDirection = null;
                string error = null;
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    var reference = uidoc.Selection.PickObject(ObjectType.Element,
                        "Pick an existing support element in the model to use as the support type.");
                    var picked = reference != null ? uidoc.Document.GetElement(reference) : null;
                    // Only a FamilyInstance supplies a FamilySymbol; any other element sets an
                    // error, and a null element is treated like a cancel.
                    if (picked is FamilyInstance pickedInstance)
                    {
                        symbol = pickedInstance.Symbol;
                        sourceInstanceId = pickedInstance.Id;
                        ComputeModelReferenceOffsets(uidoc.Document, pickedInstance,
                            out zOffsetFt, out rightOffsetFt, out hostDirection);
                    }
                    else if (picked != null)
                    {
                        error = "The picked element is not a family instance and cannot be used as a support type.";
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // User cancelled the pick; reopen below.
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // Control updates are sent to the window's dispatcher, so they run on the window's
                // thread whichever thread runs the handler.
                Dispatcher.Invoke(() =>
                {
                    Show();
                    Activate();
                    if (error != null)
                    {
                        VELVERENDialog.ShowError("Pick failed:\n" + error, "Place Supports");
                        return;
                    }

                    // No error and no symbol means the pick was cancelled, so the combo is left
                    // unchanged.
                    if (symbol == null)
                    {
                        // User cancelled the pick.
                        return;
                    }

                    var selection = new SupportSelection
                    {
                        DisplayName = symbol.FamilyName + " : " + symbol.Name + "  (from model)",
                        ModelFamilySymbol = symbol,
                        ModelZOffsetFt = zOffsetFt,
                        ModelRightOffsetFt = rightOffsetFt,
                        ModelSourceInstanceId = sourceInstanceId,
                        ModelHostDirection = hostDirection
                    };

                    // Remove any previous model-picked placeholder before inserting the new one.
                    var existing = targetCombo.ItemsSource as List<SupportSelection> ?? new List<SupportSelection>();
                    // Catalog entries have a null ModelFamilySymbol and are kept, so at most one
                    // model-picked entry exists, always at index 0.
                    existing.RemoveAll(i => i.ModelFamilySymbol != null);
                    existing.Insert(0, selection);

                    // The same List instance was changed in place, so ItemsSource is cleared
                    // first; assigning the same reference again would not refresh the items.
                    targetCombo.ItemsSource = null;
                    targetCombo.ItemsSource = existing;
                    targetCombo.SelectedIndex = 0;
                    UpdatePlaceButtonState();
                });
            });
        }

        /// <summary>
        /// Flips the vector so its first component larger than 1e-9 in magnitude, checked in X, Y,
        /// Z order, is positive. Either connector order then gives the same direction, e.g.
        /// (-1,0,0)→(1,0,0) and (0,-0.6,0.8)→(0,0.6,-0.8).
        /// </summary>
        private static XYZ Canonicalize(XYZ dir)
        {
            if (dir.X > 1e-9) return dir;
            if (dir.X < -1e-9) return -dir;
            if (dir.Y > 1e-9) return dir;
            if (dir.Y < -1e-9) return -dir;
            if (dir.Z > 1e-9) return dir;
            return -dir;
        }

        /// <summary>
        /// Captures the picked support instance's origin relative to the nearest
        /// two-connector busbar host element.
        ///
        /// "Height" is the origin's world Z above the top of the host's bounding box.
        ///
        /// "Right" is the across-busbar offset, measured from the busbar's
        /// connector axis along the busbar direction crossed with world Z, so it
        /// follows the busbar's own direction rather than model X/Y.
        /// </summary>
        private static void ComputeModelReferenceOffsets(Document doc,
            FamilyInstance pickedInstance, out double? zOffsetFt, out double? rightOffsetFt, out XYZ hostDirection)
        {
            // Set first so that an early return or a caught exception leaves all three outputs
            // null.
            zOffsetFt = null;
            rightOffsetFt = null;
            hostDirection = null;
            try
            {
                var pickedOrigin = pickedInstance.GetTransform().Origin;

                // Find the nearest two-connector busbar host element in the document.
                FamilyInstance hostBusbar = null;
                double bestDist = double.MaxValue;
                // Host candidates are family instances in the duct fitting, duct curve and duct
                // accessory categories, excluding the picked support itself.
                var busbarFilter = new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_DuctFitting,
                    BuiltInCategory.OST_DuctCurves,
                    BuiltInCategory.OST_DuctAccessory
                });
                var instances = new FilteredElementCollector(doc)
                    .WherePasses(busbarFilter)
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Where(fi => fi.Id != pickedInstance.Id).ToList();

                // The host is the candidate with exactly two connectors whose bounding-box centre
                // is nearest the support origin; on a tie the first one found wins because the
                // comparison is strict.
                foreach (var fi in instances)
                {
                    int conns;
                    // Candidates whose connectors or bounding box cannot be read are skipped
                    // instead of ending the search.
                    try { conns = RevitHelper.GetConnectors(fi).Count; } catch (Exception) { continue; }
                    if (conns != 2) continue;
                    BoundingBoxXYZ bb;
                    try { bb = fi.get_BoundingBox(null); } catch (Exception) { continue; }
                    if (bb == null) continue;
                    var center = (bb.Min + bb.Max) / 2;
                    double dist = pickedOrigin.DistanceTo(center);
                    if (dist < bestDist) { bestDist = dist; hostBusbar = fi; }
                }
                // When no two-connector candidate exists, all outputs stay null.
                if (hostBusbar == null) return;

                var hostBB = hostBusbar.get_BoundingBox(null);
                if (hostBB != null)
                    zOffsetFt = pickedOrigin.Z - hostBB.Max.Z;  // absolute Z above busbar top face

                // Busbar direction and across-busbar axis from its connector positions.
                var cons = RevitHelper.GetConnectors(hostBusbar);
                if (cons.Count == 2)
                {
                    var c0 = cons[0].Origin;
                    // The direction runs from connector 0 to connector 1 and is then
                    // canonicalized, so it does not depend on connector order.
                    var busDir = Canonicalize((cons[1].Origin - c0).Normalize());
                    hostDirection = busDir;
                    // Right-hand across axis: for busDir (1,0,0) the cross product with Z is
                    // (0,-1,0), which is to the right when looking along the busbar from above.
                    var across = busDir.CrossProduct(XYZ.BasisZ);
                    // For a vertical busbar the cross product is near zero, so hostDirection is
                    // set but rightOffsetFt stays null.
                    if (across.GetLength() > 1e-6)
                    {
                        across = across.Normalize();
                        // Project the support origin onto the busbar's connector axis,
                        // so the across-busbar offset is orthogonal to busDir.
                        double along = (pickedOrigin - c0).DotProduct(busDir);
                        var onAxis   = c0 + busDir * along;
                        // Example: c0 (0,0,0), busDir (1,0,0), origin (4,-1.5,3) give along 4,
                        // onAxis (4,0,0), and (0,-1.5,3)·(0,-1,0) = 1.5 ft.
                        rightOffsetFt = (pickedOrigin - onAxis).DotProduct(across);
                    }
                }
            }
            catch (Exception)
            {
                // Best-effort capture; offsets stay null on failure.
            }
        }

        /// <summary>
        /// Same hide, pick and reshow flow as the support pick, but only the seed's UniqueId and a
        /// status label are kept.
        /// </summary>
        private void PickRouteBtn_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            RaiseRevitOperation(app =>
            {
                Element seed = null;
                string error = null;
                try
                {
                    var uidoc = app.ActiveUIDocument;
                    var reference = uidoc.Selection.PickObject(ObjectType.Element,
                        "Pick a busbar element on the route to place supports along.");
                    if (reference != null)
                        seed = uidoc.Document.GetElement(reference);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // User cancelled the pick; reopen below.
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                Dispatcher.Invoke(() =>
                {
                    Show();
                    Activate();
                    if (error != null)
                    {
                        VELVERENDialog.ShowError("Pick failed:\n" + error, "Place Supports");
                        return;
                    }

                    if (seed == null)
                    {
                        // User cancelled the pick.
                        return;
                    }

                    _routeSeedUniqueId = seed.UniqueId;
                    string label = null;
                    // A failed LineName read is ignored, and the label then falls back to the
                    // element id.
                    try { label = seed.Read<string>(BusbarParameter.LineName); } catch { }
                    routeStatusText.Text = string.IsNullOrWhiteSpace(label)
                        ? $"Route selected — element #{seed.Id.IntegerValue}"
                        : "Route selected — " + label;
                    UpdatePlaceButtonState();
                });
            });
        }

        private void RaiseRevitOperation(Action<UIApplication> op)
        {
            // One shared handler holds a single Operation, so each call replaces whatever lambda
            // was stored before it; with a null Event nothing is raised.
            var handler = PlaceSupportsEventHandler.Instance;
            handler.Operation = op;
            PlaceSupportsEventHandler.Event?.Raise();
        }

        private void UpdatePlaceButtonState()
        {
            PlaceBtn.IsEnabled = !string.IsNullOrEmpty(_routeSeedUniqueId)
                && horizontalSupportCombo.SelectedItem != null
                && verticalSupportCombo.SelectedItem != null;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PlaceBtn_Click(object sender, RoutedEventArgs e)
        {
            // The current culture is tried first and then the invariant culture; group separators
            // are not accepted, so a decimal comma or point is never read as a thousands separator.
            if (!(double.TryParse(horizontalSpacingBox.Text, NumberStyles.Float,
                    CultureInfo.CurrentCulture, out double hSpacing)
                  || double.TryParse(horizontalSpacingBox.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out hSpacing)) || hSpacing <= 0)
            {
                VELVERENDialog.ShowWarning("Enter a valid horizontal spacing greater than zero.", "Place Supports");
                return;
            }
            if (!(double.TryParse(verticalSpacingBox.Text, NumberStyles.Float,
                    CultureInfo.CurrentCulture, out double vSpacing)
                  || double.TryParse(verticalSpacingBox.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out vSpacing)) || vSpacing <= 0)
            {
                VELVERENDialog.ShowWarning("Enter a valid vertical spacing greater than zero.", "Place Supports");
                return;
            }

            // The combo selections, spacings and route id are read on the window thread before
            // hiding, because the lambda runs later in the Revit operation.
            var horizontalChoice = horizontalSupportCombo.SelectedItem as SupportSelection;
            var verticalChoice = verticalSupportCombo.SelectedItem as SupportSelection;
            // An indeterminate check box (null IsChecked) counts as checked.
            bool groupSupports = groupSupportsCheck.IsChecked.GetValueOrDefault(true);
            string routeSeedUniqueId = _routeSeedUniqueId;

            Hide();
            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // The seed is looked up again by UniqueId because it may have been deleted between
                // the pick and this click.
                var seed = doc?.GetElement(routeSeedUniqueId);
                string errorMessage = null;
                if (doc == null || seed == null)
                {
                    errorMessage = "The picked route element could no longer be found in the model.";
                }
                else
                {
                    // The whole placement runs in one transaction, so an exception rolls back
                    // every support placed so far.
                    using (var tx = new Transaction(doc, "VELVEREN - Place Supports"))
                    {
                        tx.Start();
                        try
                        {
                            var manager = new BusbarSupportPlacementManager(doc);
                            manager.PlaceAlongRoute(seed, horizontalChoice, hSpacing,
                                verticalChoice, vSpacing, groupSupports);
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Rollback is attempted only when the transaction started and is not
                            // already rolled back, so it is not rolled back twice.
                            if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                                tx.RollBack();
                            errorMessage = ex.Message;
                        }
                    }
                }

                Dispatcher.Invoke(() =>
                {
                    // On failure the window reappears with its inputs intact and shows the error;
                    // on success it closes.
                    if (errorMessage != null)
                    {
                        Show();
                        Activate();
                        VELVERENDialog.ShowError(errorMessage, "Place Supports");
                    }
                    else
                    {
                        Close();
                    }
                });
            });
        }

        /// <summary>
        /// One entry in a support type combo box — either a catalog product, or a
        /// type picked directly out of the model.
        /// </summary>
        public class SupportSelection
        {
            public string DisplayName { get; set; }

            /// <summary>
            /// Returning DisplayName lets the combo show readable text even where DisplayMemberPath
            /// is not set.
            /// </summary>
            public override string ToString() => DisplayName ?? string.Empty;

            /// <summary>
            /// Set only for catalog entries; model-picked entries use the Model* properties
            /// instead, and a non-null ModelFamilySymbol is what marks an entry as model-picked.
            /// </summary>
            public BusbarPluginProduct CatalogProduct { get; set; }

            public FamilySymbol ModelFamilySymbol { get; set; }
            /// <summary>
            /// Null when no two-connector host was found or the capture failed; ModelRightOffsetFt
            /// is also null for a vertical host.
            /// </summary>
            public double? ModelZOffsetFt { get; set; }
            public double? ModelRightOffsetFt { get; set; }
            public ElementId ModelSourceInstanceId { get; set; }
            public XYZ ModelHostDirection { get; set; }
        }
    }
}
