/*
 * Drives a WPF window that gathers what support placement needs (a horizontal and a vertical
 * support choice, two spacings and one element of a busbar route) and then hands the work to
 * BusbarSupportPlacementManager inside one Revit transaction. Both support combos are filled from
 * the plugin's catalog for the active product group, and either can be overridden by picking a
 * family instance in the model, whose offsets to the nearest two-connector duct-category element
 * are measured and carried in a SupportSelection. Each Revit step runs as a delegate passed to
 * PlaceSupportsEventHandler; the window hides before raising it, and the delegate's Dispatcher
 * block either shows the window again or closes it. The Place button is enabled only once a route
 * and both support selections exist. A small value converter turns "#RRGGBB" text into a brush.
 */
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Managers;
using BusbarPluginV2_R27.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace BusbarPluginV2_R27.UI
{
    public partial class PlaceSupportsForm : Window
    {
        /// <summary>
        /// Entry shown in a support ComboBox: either a catalog product or a support type picked from the model.
        /// </summary>
        public class SupportSelection
        {
            public string DisplayName { get; set; }
            public override string ToString() => DisplayName ?? string.Empty;

            /// <summary>
            /// Set for catalog entries only; model picks leave it null and set ModelFamilySymbol
            /// instead, which is how PickSupportFromModel tells the two kinds apart when it
            /// replaces an earlier pick.
            /// </summary>
            public BusbarPluginProduct CatalogProduct { get; set; }
            public FamilySymbol ModelFamilySymbol { get; set; }
            /// <summary>
            /// Offsets in feet from the picked support to its reference element, as computed by
            /// ComputeModelReferenceOffsets; null when no reference was found or that component
            /// could not be derived.
            /// </summary>
            public double? ModelZOffsetFt { get; set; }
            public double? ModelRightOffsetFt { get; set; }

            /// <summary>The picked instance's own Revit ElementId.</summary>
            public ElementId ModelSourceInstanceId { get; set; }

            /// <summary>The canonicalized run direction of the reference element nearest to the picked support, or null when not derivable.</summary>
            public XYZ ModelHostDirection { get; set; }
        }

        /// <summary>
        /// Product group whose recommended supports fill both combos; null when no group is active
        /// and none has status "1".
        /// </summary>
        private BusbarMainProductGroup _activeGroup;
        /// <summary>
        /// UniqueId of the picked route element, kept as a string so placement resolves it from the
        /// document again; empty until a route is picked, which keeps Place disabled.
        /// </summary>
        private string _routeSeedUniqueId;

        public PlaceSupportsForm()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Without an active group, falls back to the status "1" group with the lowest
            // SortIndex.
            _activeGroup = ActiveProductGroupContext.ActiveGroup
                ?? PluginDataStore.MainProductGroups
                    .Where(g => g.Status == "1").OrderBy(g => g.SortIndex).FirstOrDefault();
            activeGroupLabel.Text = _activeGroup != null
                ? "Product Group:  " + _activeGroup.ProductGroupName
                : "No active product group";

            // The horizontal combo takes the supports not flagged as wall-mounted and the vertical
            // combo the wall-mounted ones; the button state then reflects whatever got
            // preselected.
            PopulateSupportCombo(horizontalSupportCombo, isWallMounted: false);
            PopulateSupportCombo(verticalSupportCombo, isWallMounted: true);
            UpdatePlaceButtonState();
        }

        private void PopulateSupportCombo(System.Windows.Controls.ComboBox combo, bool isWallMounted)
        {
            // With no active group the id is -1, so only recommendation rows whose group id is -1
            // would match.
            int activeGroupId = _activeGroup?.Id ?? -1;
            // A null IsWallMounted reads as 0 below, so unflagged rows land in the horizontal
            // list.
            sbyte wanted = (sbyte)(isWallMounted ? 1 : 0);
            // Recommended supports of the active product group, in sort order, one entry per active product.
            var items = PluginDataStore.MainProductRecommendedSupports
                .Where(r => r.Visible == 1 && r.Status == 1 && r.MainProductGroupId == activeGroupId && r.IsWallMounted.GetValueOrDefault() == wanted)
                .OrderBy(r => r.SortIndex)
                .Select(r => PluginDataStore.Products.FirstOrDefault(p => p.Id == r.ProductId))
                .Where(p => p != null && p.Status == 1)
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .Select(p => new SupportSelection { DisplayName = p.ProductSymbolName, CatalogProduct = p })
                .ToList();
            // The List itself stays as ItemsSource; PickSupportFromModel later casts it back and
            // edits it in place.
            combo.ItemsSource = items;
            combo.DisplayMemberPath = nameof(SupportSelection.DisplayName);
            // An empty list leaves nothing selected, which keeps the Place button disabled.
            combo.SelectedIndex = items.Count > 0 ? 0 : -1;
        }

        private void SupportCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => UpdatePlaceButtonState();

        /// <summary>Let the user pick an existing support in the model to use as the support type.</summary>
        private void PickHorizontalFromModelBtn_Click(object sender, RoutedEventArgs e) => PickSupportFromModel(horizontalSupportCombo);

        private void PickVerticalFromModelBtn_Click(object sender, RoutedEventArgs e) => PickSupportFromModel(verticalSupportCombo);

        private void PickSupportFromModel(System.Windows.Controls.ComboBox targetCombo)
        {
            // The window hides so the user can click in the Revit view; every path through the
            // delegate ends in the Dispatcher block that shows the window again.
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
                    UIDocument uiDoc = app.ActiveUIDocument;
                    Reference pick = uiDoc.Selection.PickObject(
                        ObjectType.Element,
                        "Pick an existing support element in the model to use as the support type.");
                    Element element = pick != null ? uiDoc.Document.GetElement(pick) : null;
                    if (element is FamilyInstance fi)
                    {
                        symbol = fi.Symbol;
                        sourceInstanceId = fi.Id;
                        // Offsets are measured inside the delegate because they need the document.
                        ComputeModelReferenceOffsets(uiDoc.Document, fi, out zOffsetFt, out rightOffsetFt,
                            out XYZ sourceHostDir);
                        hostDirection = sourceHostDir;
                    }
                    else if (element != null)
                    {
                        error = "The picked element is not a family instance and cannot be used as a support type.";
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex) { error = ex.Message; }

                // Control updates go through the window's Dispatcher, since the delegate runs on
                // the handler's side.
                Dispatcher.Invoke(() =>
                {
                    Show();
                    Activate();
                    if (error != null)
                    {
                        VELVERENDialog.ShowError($"Pick failed:\n{error}", "Place Supports");
                        return;
                    }
                    // Esc during PickObject throws OperationCanceledException, which leaves both
                    // error and symbol null and lands here.
                    if (symbol == null) return; // user cancelled the pick

                    var picked = new SupportSelection
                    {
                        DisplayName = $"{symbol.FamilyName} : {symbol.Name}  (from model)",
                        ModelFamilySymbol = symbol,
                        ModelZOffsetFt = zOffsetFt,
                        ModelRightOffsetFt = rightOffsetFt,
                        ModelSourceInstanceId = sourceInstanceId,
                        ModelHostDirection = hostDirection,
                    };

                    // The new list is only used when the combo had no List as its source.
                    var list = targetCombo.ItemsSource as List<SupportSelection> ?? new List<SupportSelection>();
                    list.RemoveAll(i => i.ModelFamilySymbol != null); // at most one model pick per support type
                    list.Insert(0, picked);
                    // Assigning the same List again would not refresh the combo because List<T>
                    // raises no change notifications, so the source is cleared first.
                    targetCombo.ItemsSource = null;
                    targetCombo.ItemsSource = list;
                    // The model pick sits at index 0 and becomes the selection.
                    targetCombo.SelectedIndex = 0;
                    UpdatePlaceButtonState();
                });
            });
        }

        /// <summary>
        /// Flip a direction so that collinear directions agree either way: the first of X, Y and Z that is
        /// not near zero is made positive.
        /// </summary>
        private static XYZ Canonicalize(XYZ dir)
        {
            // Example: (-1, 0, 0) and (1, 0, 0) both give (1, 0, 0); (0, -0.6, 0.8) becomes (0,
            // 0.6, -0.8) because Y is the first component past eps. A zero vector reaches the last
            // line and comes back negated, still zero.
            const double eps = 1e-9;
            if (dir.X > eps) return dir;
            if (dir.X < -eps) return -dir;
            if (dir.Y > eps) return dir;
            if (dir.Y < -eps) return -dir;
            if (dir.Z > eps) return dir;
            return -dir;
        }

        /// <summary>
        /// Derive the offsets of one picked model support relative to the nearest duct-category element with
        /// exactly two connectors: the vertical offset from that element's top, the horizontal offset to the
        /// right of its run direction, and the run direction itself. Anything that cannot be determined stays null.
        /// </summary>
        private static void ComputeModelReferenceOffsets(Document doc, FamilyInstance pickedInstance,
            out double? zOffsetFt, out double? rightOffsetFt, out XYZ hostDirection)
        {
            zOffsetFt = null;
            rightOffsetFt = null;
            hostDirection = null;
            try
            {
                // The transform origin serves as the support's position both for the
                // nearest-element search and for every offset.
                XYZ sourceCenter = pickedInstance.GetTransform().Origin;
                FamilyInstance refInstance = null;
                double minDist = double.MaxValue;
                var filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
                    { BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctCurves,
                      BuiltInCategory.OST_DuctAccessory });
                // Nearest means the smallest distance from that origin to a candidate's
                // bounding-box center; on a tie the first candidate found is kept because the
                // comparison is strict.
                foreach (FamilyInstance fi in new FilteredElementCollector(doc).WherePasses(filter)
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList())
                {
                    if (fi.Id == pickedInstance.Id) continue;
                    try
                    {
                        // Only two-connector elements qualify, so the run axis below is always
                        // defined for the chosen reference.
                        if (RevitHelper.GetConnectors(fi).Count != 2) continue;
                    }
                    catch (Exception) { continue; } // reference candidates without connectors
                    BoundingBoxXYZ bb;
                    try { bb = fi.get_BoundingBox(null); } catch (Exception) { continue; }
                    if (bb == null) continue;
                    XYZ center = (bb.Min + bb.Max) / 2;
                    double d = sourceCenter.DistanceTo(center);
                    if (d < minDist) { minDist = d; refInstance = fi; }
                }
                // With no candidate all three outputs stay null.
                if (refInstance == null) return;

                BoundingBoxXYZ refBB = refInstance.get_BoundingBox(null);
                // Example: origin Z of 10 ft and reference top of 12 ft give -2, so a support
                // below the element's top has a negative offset.
                if (refBB != null) zOffsetFt = sourceCenter.Z - refBB.Max.Z;

                // Right = perpendicular to the reference element's run direction, in the horizontal plane. The
                // normalized first->second connector direction is the run axis.
                var connectors = RevitHelper.GetConnectors(refInstance);
                if (connectors.Count == 2)
                {
                    XYZ o1 = connectors[0].Origin;
                    // Canonicalizing makes the direction, and with it the sign of the right
                    // offset, independent of connector order.
                    XYZ hostDir = Canonicalize((connectors[1].Origin - o1).Normalize());
                    hostDirection = hostDir;
                    // Example: run (1, 0, 0) crossed with Z gives (0, -1, 0), so right is -Y. For
                    // a vertical run the cross product is zero, so rightOffsetFt stays null while
                    // hostDirection is still set.
                    XYZ right = hostDir.CrossProduct(XYZ.BasisZ);
                    if (right.GetLength() > 1e-6)
                    {
                        right = right.Normalize();
                        // Example: o1 at the origin, support at (5, -2, 3), run (1, 0, 0): projLen
                        // 5, projPoint (5, 0, 0), difference (0, -2, 3), which dotted with (0, -1,
                        // 0) gives a right offset of 2.
                        double projLen = (sourceCenter - o1).DotProduct(hostDir);
                        XYZ projPoint = o1 + hostDir * projLen;
                        rightOffsetFt = (sourceCenter - projPoint).DotProduct(right);
                    }
                }
            }
            catch (Exception) { /* best-effort - leaves whatever component could not be determined as null */ }
        }

        /// <summary>Pick a busbar element of the route along which the supports are placed.</summary>
        private void PickRouteBtn_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            RaiseRevitOperation(app =>
            {
                Element seed = null;
                string error = null;
                try
                {
                    UIDocument uiDoc = app.ActiveUIDocument;
                    Reference pick = uiDoc.Selection.PickObject(
                        ObjectType.Element,
                        "Pick a busbar element on the route to place supports along.");
                    if (pick != null) seed = uiDoc.Document.GetElement(pick);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex) { error = ex.Message; }

                Dispatcher.Invoke(() =>
                {
                    Show();
                    Activate();
                    if (error != null)
                    {
                        VELVERENDialog.ShowError($"Pick failed:\n{error}", "Place Supports");
                        return;
                    }
                    if (seed == null) return;
                    // Only the UniqueId is kept; PlaceBtn_Click looks the element up again when
                    // placement runs.
                    _routeSeedUniqueId = seed.UniqueId;
                    string lineName = null;
                    // A failed line-name read is ignored and the label falls back to the element
                    // id.
                    try { lineName = seed.Read<string>(BusbarParameter.LineName); } catch { }
                    routeStatusText.Text = !string.IsNullOrWhiteSpace(lineName)
                        ? $"Route selected — {lineName}"
                        : $"Route selected — element #{seed.Id.Value}";
                    UpdatePlaceButtonState();
                });
            });
        }

        private void RaiseRevitOperation(Action<UIApplication> op)
        {
            // The delegate is stored on the shared handler instance before the event is raised.
            PlaceSupportsEventHandler.Instance.Operation = op;
            PlaceSupportsEventHandler.Event?.Raise();
        }

        private void UpdatePlaceButtonState()
        {
            // Spacing text is not checked here; it is validated only when Place is clicked.
            bool ready = !string.IsNullOrEmpty(_routeSeedUniqueId)
                && horizontalSupportCombo.SelectedItem != null
                && verticalSupportCombo.SelectedItem != null;
            PlaceBtn.IsEnabled = ready;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void PlaceBtn_Click(object sender, RoutedEventArgs e)
        {
            // The current culture is tried first and then the invariant culture; group separators
            // are not accepted, so a decimal comma or point is never read as a thousands separator.
            if (!(double.TryParse(horizontalSpacingBox.Text, NumberStyles.Float,
                    CultureInfo.CurrentCulture, out double hSpacing)
                  || double.TryParse(horizontalSpacingBox.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out hSpacing)) || hSpacing <= 0)
            {
                // Reached when neither culture parses the text or the value is zero or negative;
                // for example, under an English culture "1,5" fails both parses.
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

            // Choices, the checkbox and the route id are read here on the window's thread and
            // captured by the delegate, which runs later.
            var horizontalChoice = horizontalSupportCombo.SelectedItem as SupportSelection;
            var verticalChoice = verticalSupportCombo.SelectedItem as SupportSelection;
            // An indeterminate checkbox counts as checked.
            bool groupSupports = groupSupportsCheck.IsChecked ?? true;
            string routeSeedUniqueId = _routeSeedUniqueId;

            Hide();
            RaiseRevitOperation(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // The route is resolved again by UniqueId, so an element deleted since the pick
                // yields the message below.
                Element routeSeed = doc?.GetElement(routeSeedUniqueId);
                string errorMessage = null;
                if (doc == null || routeSeed == null)
                {
                    errorMessage = "The picked route element could no longer be found in the model.";
                }
                else
                {
                    // All supports go in one transaction, so an exception from PlaceAlongRoute
                    // rolls back everything placed so far.
                    using (var transaction = new Transaction(doc, "VELVEREN - Place Supports"))
                    {
                        transaction.Start();
                        try
                        {
                            var manager = new BusbarSupportPlacementManager(doc);
                            manager.PlaceAlongRoute(routeSeed, horizontalChoice, hSpacing, verticalChoice, vSpacing, groupSupports);
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Rollback runs only when the transaction started and has not already
                            // been rolled back.
                            if (transaction.HasStarted() && transaction.GetStatus() != TransactionStatus.RolledBack)
                                transaction.RollBack();
                            errorMessage = ex.Message;
                        }
                    }
                }

                // On failure the window reappears with its inputs intact so the user can retry; on
                // success it closes.
                Dispatcher.Invoke(() =>
                {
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
    }

    /// <summary>Converts a "#RRGGBB" hex string to a frozen brush; null when the text cannot be parsed.</summary>
    public sealed class RalHexBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Example: "#FF8000" parses to 0xFF8000, giving red 255, green 128, blue 0, since each
            // byte cast keeps the low 8 bits of its shift. Other lengths, such as "#RGB" or
            // "#AARRGGBB", return null.
            string hex = (value as string)?.Trim();
            if (hex == null || hex.Length != 7 || hex[0] != '#'
                || !uint.TryParse(hex.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out uint v))
                return null;
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v));
            // Freezing makes the brush immutable and usable from any thread.
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// Binding.DoNothing leaves the source untouched, so the converter only works one way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}
