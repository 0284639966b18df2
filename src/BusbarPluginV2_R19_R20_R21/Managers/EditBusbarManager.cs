/*
 * Lets the user pick a plugin busbar element, collects everything connected to it, splits that
 * line into segments at its Reduction elements and rewrites each element's product parameters from
 * a combination chosen in a form. Before the form opens, each segment's current values are read
 * back from its elements by ReadCurrentValuesFromSegment, ReadCurrentValues and ReadModelValue.
 * Inside one transaction Edit disconnects every element, writes parameters through
 * ApplyReductionParameters or ApplyComboToElement, reconnects the recorded connector pairs,
 * restores pins and commits. The parameter writers share the _combo field: it must be set before
 * ApplyComboToElement, CheckValues or the Get helpers run, and Line_Id must hold the current
 * edit's GUID before any element is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Mechanical;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.UI;
using BusbarPluginV2_R19_R20_R21.Services;
using Autodesk.Revit.UI;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Instances keep the document handles, a unit converter and the per-edit state (line id,
    /// active combination, previous conductor code) that the private helpers read from fields
    /// instead of taking as arguments.
    /// </summary>
    public class EditBusbarManager
    {
        private Document doc;
        private UIDocument uidoc;
        /// <summary>
        /// Static and public, so it keeps the last picked element across instances; Edit sets it,
        /// ReadCurrentValuesFromSegment uses it to rank the picked element first and both
        /// TransitionAngleManager calls receive it.
        /// </summary>
        public static Element Selected;
        /// <summary>
        /// Its UnitFactor is multiplied onto stored sizes in CheckValues and divided out again in
        /// SetParameters, so the two conversions stay inverse to each other.
        /// </summary>
        private RevitUnitType unitType;
        /// <summary>
        /// Receives a fresh GUID inside each transaction and is written to "LineId" on every
        /// non-Reduction element that gets a combination, so the whole edited line shares one id.
        /// </summary>
        private string Line_Id = string.Empty;
        /// <summary>
        /// The combination currently being applied; GetAmperValue, GetConductorCode, GetIpRate,
        /// GetMaterialCode and CheckValues all read it, and it is reassigned for every element,
        /// including by ApplyReductionParameters.
        /// </summary>
        private CombinationEntry _combo;
        // The conductor code an element has before the edit, read by CheckValues.
        private int _previousConductorCode;

        public EditBusbarManager(Document _doc, UIDocument _uidoc)
        {
            doc = _doc;
            uidoc = _uidoc;
            unitType = new RevitUnitType(doc);
        }

        /// <summary>
        /// Runs the whole edit: pick, validate, split into segments, prompt, then apply in a single
        /// transaction. Cancelling the pick or the form returns before anything is changed; any
        /// exception inside the transaction rolls it back and shows an error report.
        /// </summary>
        public void Edit()
        {
            try
            {
                uidoc.RefreshActiveView();
                // Pressing Esc makes PickObject throw OperationCanceledException, which is caught
                // below and ends the command quietly.
                var selectedRefer = uidoc.Selection.PickObject(ObjectType.Element, "Select a busbar element to edit");
                Selected = doc.GetElement(selectedRefer);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }

            // Null picks and elements that are neither ducts nor recognised plugin elements end
            // the command without a message.
            if (!IsValidForEdit(Selected)) return;

            // Partition every connected element into per-module segments. A
            // line with a single Reduction is split into 2 segments around it;
            // a line with no Reduction is one segment. Routes with more than
            // 2 segments are not supported here.
            var connectedElements = RevitHelper.GetAllConnectedElements(Selected);
            // The Reduction list is needed first because the partition uses their ids as cut
            // points between segments.
            var reductionElements = connectedElements.Where(IsReductionElement).ToList();
            // segments[0] holds the picked element whenever it is not itself a Reduction; the
            // index of each segment later selects its entry in segmentCombos.
            var segments = PartitionLineIntoSegments(connectedElements, reductionElements, Selected);

            if (segments.Count > 2)
            {
                VELVERENDialog.ShowWarning("This route contains 3 or more segments (multiple Reduction modules). The Edit command's multi-segment support is currently limited to 2 segments. Please update each segment's parameters individually.", "Edit Route");
                return;
            }

            // segmentCombos[i] always belongs to segments[i]; the per-element loop relies on that
            // index pairing through BuildElementToSegmentMap.
            var segmentCombos = new List<CombinationEntry>(segments.Count);

            if (segments.Count == 1)
            {
                // Single-module edit: pre-fill from the segment so the user
                // only changes what they want to change.
                var form = new BusbarCombinationForm(ReadCurrentValuesFromSegment(segments[0]))
                {
                    SelectionOnly = true,
                };
                // ShowDialog returns a nullable bool, so false and null both cancel; no
                // transaction exists yet, so nothing needs undoing.
                if (form.ShowDialog() != true) return;
                if (form.SelectedCombination == null) return;
                segmentCombos.Add(form.SelectedCombination);
            }
            else
            {
                // Two-segment edit: one combination per segment.
                var firstSegmentValues = ReadCurrentValuesFromSegment(segments[0]);
                var secondSegmentValues = ReadCurrentValuesFromSegment(segments[1]);
                // The form's first side is the Reduction's input, the higher-rated side, which
                // need not be the side of the picked element.
                if (ParseDouble(secondSegmentValues.Amper) > ParseDouble(firstSegmentValues.Amper))
                {
                    // Reversing the list together with the swapped values keeps segment and
                    // combination indexes aligned. Example: the picked side reads 250 and the
                    // other 400, so 400 > 250 triggers the swap and the form shows the 400 side
                    // first.
                    segments.Reverse();
                    (firstSegmentValues, secondSegmentValues) = (secondSegmentValues, firstSegmentValues);
                }

                var form = new BusbarCombinationForm(firstSegmentValues, secondSegmentValues)
                {
                    SelectionOnly = true,
                };
                if (form.ShowDialog() != true) return;
                // The two-segment path goes on only when the form returns exactly one combination
                // per segment.
                if (form.SegmentedCombinations == null ||
                    form.SegmentedCombinations.Count != 2) return;
                segmentCombos.AddRange(form.SegmentedCombinations);
            }

            // Declared outside the try so the catch can roll back and the finally can dispose the
            // same transaction.
            Transaction t = null;
            try
            {
                t = new Transaction(doc, "Edit Busbar Module or Route");
                t.Start();

                // RemoveTransitions runs before the connected set is read again, so
                // connectedElements2 reflects the line after that call.
                var transitions = new TransitionAngleManager(doc, uidoc, Selected, true);
                transitions.RemoveTransitions();
                doc.Regenerate();

                // The set is read again and edited as it stands now; an element in it that is
                // neither a Reduction nor in the earlier partition has no segment index and keeps
                // its parameters.
                var connectedElements2 = RevitHelper.GetAllConnectedElements(Selected);
                var connectorPropsList = new List<ElementConnectorProps>();
                // One GUID per run, shared by every element written below.
                Line_Id = Guid.NewGuid().ToString();

                var pinnedElements = new List<Element>();
                // Maps element id to segment index; when an id appears in several segments the
                // first one wins.
                var elementToSegment = BuildElementToSegmentMap(segments);

                // The first loop reports progress from 5 to 60 percent and the reconnect loop from
                // 60 to 85.
                int done = 0;
                foreach (var e in connectedElements2)
                {
                    CursorBadge.Report(5d, 60d, (double)done++ / connectedElements2.Count);
                    // Pinned elements are unpinned so they can be resized, and are remembered so
                    // their pins can be restored after the move.
                    if (e.Pinned)
                    {
                        pinnedElements.Add(e);
                        RevitHelper.OpenElementPin(e);
                    }

                    // Before disconnecting, each connector's partner is recorded so the reconnect
                    // loop can join exactly the same pairs once the parameters have changed.
                    var connectorProps = new ElementConnectorProps();
                    connectorProps.CurrentElement = e;

                    foreach (var connector in RevitHelper.GetConnectors(e))
                    {
                        var connectedConnector = RevitHelper.GetConnectedConnector(connector);
                        var connectedConnectorProp = new ConnectedConnectorProps();
                        connectedConnectorProp.Connector = connector;
                        connectedConnectorProp.Id = connector.Id;

                        if (connectedConnector != null)
                        {
                            connectedConnectorProp.ConnectedConnector = connectedConnector;
                            connectedConnectorProp.ConnectedId = connectedConnector.Id;
                        }

                        connectorProps.connectedConnectorProps.Add(connectedConnectorProp);

                        // Every connector of the element is disconnected, with a regenerate after
                        // each one, before the element's parameters are written.
                        RevitHelper.DisconnectConnector(connector);
                        doc.Regenerate();
                    }

                    connectorPropsList.Add(connectorProps);

                    // Route each element to the combination of the segment it
                    // belongs to. Reductions carry their own per-role current
                    // pair; busbars carry one combination for their segment.
                    if (IsReductionElement(e))
                    {
                        // A Reduction receives the whole combination list because it carries the
                        // input values from the first combination and the output values from the
                        // second.
                        ApplyReductionParameters(e, segmentCombos);
                    }
                    else if (elementToSegment.TryGetValue(e.Id, out int segIdx)
                             && segIdx >= 0 && segIdx < segmentCombos.Count)
                    {
                        // _combo must be assigned first, since ApplyComboToElement and everything
                        // it calls read the combination from this field.
                        _combo = segmentCombos[segIdx];
                        ApplyComboToElement(e);
                    }
                }

                done = 0;
                foreach (var data in connectorPropsList)
                {
                    CursorBadge.Report(60d, 85d, (double)done++ / connectorPropsList.Count);
                    foreach (var connProps in data.connectedConnectorProps)
                    {
                        // Connectors with no recorded partner are skipped. Each pair is recorded
                        // from both sides, so the IsConnectedTo check stops the second side from
                        // connecting it again; a failed ConnectTo is swallowed so one bad pair
                        // does not abort the transaction.
                        if (connProps.Connector == null) continue;
                        if (connProps.ConnectedConnector == null) continue;
                        try
                        {
                            if (!connProps.Connector.IsConnectedTo(connProps.ConnectedConnector))
                                connProps.Connector.ConnectTo(connProps.ConnectedConnector);
                        }
                        catch (Exception) { }
                    }
                    // The document is regenerated once per element after its connectors are
                    // rejoined.
                    doc.Regenerate();
                }

                // Remove transitions again after reconnection.
                var postTransitions = new TransitionAngleManager(doc, uidoc, Selected, true);
                postTransitions.RemoveTransitions();
                doc.Regenerate();

                // MoveForwardAndBack is applied to the whole edited set here and to the first
                // element again after the pins are restored, each time followed by a regenerate.
                RevitHelper.MoveForwardAndBack(doc, connectedElements2);
                doc.Regenerate();

                // Pins go back only after every element is reconnected and
                // moved into place.
                RevitHelper.CloseElementsPin(pinnedElements);
                doc.Regenerate();

                RevitHelper.MoveForwardAndBack(doc, connectedElements2.FirstOrDefault());
                doc.Regenerate();

                CursorBadge.Report(92.0);

                // If Commit does not report Committed the method returns early: progress never
                // reaches 100 and the combinations are not registered below.
                var status = t.Commit();

                if (status != TransactionStatus.Committed)
                    return;

                CursorBadge.Report(100.0);
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the transaction is still open; an exception
                // thrown after a commit leaves the committed changes in place.
                if (t != null && t.GetStatus() == TransactionStatus.Started)
                    t.RollBack();
                VELVERENDialog.ShowErrorWithReport(ex, "The busbar edit could not be completed.", "Edit Route",
                    "Applying the selected route combination", null, "BBP-RVT-003");
                return;
            }
            finally
            {
                // Runs on every path, including the early return after a failed commit, so the
                // transaction is always disposed.
                t?.Dispose();
            }

            // Reached only after a successful commit; each segment's combination is added to the
            // list of created combinations.
            foreach (var combo in segmentCombos)
                CreateBusbarCombination.AddToCreatedCombinationsComboBox(combo);
        }

        /// <summary>
        /// Whether an element is one of the Reduction products: its family
        /// name is matched onto an active product row whose description is
        /// "Reduction".
        /// </summary>
        private static bool IsReductionElement(Element e)
        {
            // Ducts and any other element that is not a family instance with a symbol can never
            // count as a Reduction.
            if (!(e is FamilyInstance fi) || fi.Symbol == null)
                return false;

            var familyName = fi.Symbol.FamilyName ?? string.Empty;
            // Matches the family name against either the product name or the resolved family file
            // name, ignoring case, among products with Status 1 only; the first match decides, and
            // a null product list counts as empty.
            var product = (PluginDataStore.Products ?? new List<BusbarPluginProduct>()).FirstOrDefault(p =>
                p != null && p.Status == 1 &&
                (string.Equals(p.ProductName, familyName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(FamilyFileResolver.ResolveFamilyName(p), familyName, StringComparison.OrdinalIgnoreCase)));

            // The description is trimmed and compared ignoring case, so " reduction " also counts.
            return product != null
                && !string.IsNullOrWhiteSpace(product.ProductDescription)
                && string.Equals(product.ProductDescription.Trim(), "Reduction",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Partition every non-Reduction element connected to the line into
        /// segments of directly connected elements, split at the Reduction
        /// elements. Returns at least one segment for any non-empty line.
        /// </summary>
        private static List<List<Element>> PartitionLineIntoSegments(
            List<Element> allElements,
            List<Element> reductions,
            Element pickedElement)
        {
            // Builds segments by a breadth-first walk over direct connections that never steps
            // onto a Reduction or off the given element set.
            var reductionIds = new HashSet<ElementId>(reductions.Select(r => r.Id));
            var nonReductions = allElements.Where(e => !reductionIds.Contains(e.Id)).ToList();
            var nonReductionsById = nonReductions.ToDictionary(e => e.Id);
            var visited = new HashSet<ElementId>();
            var segments = new List<List<Element>>();

            // Start the first segment at the user-picked element when possible.
            var ordered = new List<Element>();
            // A picked Reduction cannot start a segment, so the first non-Reduction element takes
            // its place. Example: line A-B-R-C-D with C picked gives ordered C, A, B, D, so
            // segment 0 is {C, D} and segment 1 is {A, B}.
            var start = pickedElement != null && !reductionIds.Contains(pickedElement.Id)
                ? pickedElement
                : nonReductions.FirstOrDefault();
            if (start != null) ordered.Add(start);
            ordered.AddRange(nonReductions.Where(e => e.Id != start?.Id));

            foreach (var origin in ordered)
            {
                // Origins already swallowed by an earlier segment's walk are skipped, so every
                // element ends up in exactly one segment.
                if (visited.Contains(origin.Id)) continue;

                var queue = new Queue<Element>();
                var segment = new List<Element>();
                queue.Enqueue(origin);

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    // An element can be queued twice before it is visited, since the enqueue check
                    // only looks at visited ids; this check drops the duplicate.
                    if (visited.Contains(current.Id) || reductionIds.Contains(current.Id))
                        continue;
                    visited.Add(current.Id);
                    segment.Add(current);

                    List<Element> direct;
                    try
                    {
                        // If reading neighbours fails, the element counts as having none, which
                        // can cut its segment short and raise the segment count.
                        direct = RevitHelper.GetDirectlyConnectedElements(current)
                                 ?? new List<Element>();
                    }
                    catch
                    {
                        direct = new List<Element>();
                    }

                    foreach (var next in direct)
                    {
                        if (next == null) continue;
                        if (reductionIds.Contains(next.Id)) continue;
                        if (visited.Contains(next.Id)) continue;
                        // Neighbours outside the connected set are ignored, which keeps the walk
                        // inside the line being edited.
                        if (!nonReductionsById.ContainsKey(next.Id)) continue;
                        queue.Enqueue(nonReductionsById[next.Id]);
                    }
                }

                if (segment.Count > 0)
                    segments.Add(segment);
            }

            // The count equals the number of pieces left after removing the Reductions: one
            // mid-line Reduction gives 2, one at an end gives 1, two mid-line Reductions give 3,
            // which Edit refuses.
            return segments;
        }

        /// <summary>
        /// Inverts the partition into element id → segment index for the apply loop; null entries
        /// are skipped.
        /// </summary>
        private static Dictionary<ElementId, int> BuildElementToSegmentMap(List<List<Element>> segments)
        {
            var map = new Dictionary<ElementId, int>();
            for (int s = 0; s < segments.Count; s++)
            {
                foreach (var element in segments[s])
                    if (element != null && !map.ContainsKey(element.Id))
                        map[element.Id] = s;
            }
            return map;
        }

        // Writes the per-role current pair onto a Reduction element: the input
        // values come from the first combination, the output values from the
        // second one when present. Conductor, material and IP come from the first.
        private void ApplyReductionParameters(Element reductionElement, List<CombinationEntry> combos)
        {
            // With no combinations the Reduction is left untouched.
            if (combos == null || combos.Count == 0) return;

            // The shade is written only when every combination agrees on it.
            var input = combos[0];
            // Example: two combinations both reading the same shade write it; if their shades
            // differ, or the first is empty, the element keeps its current shade.
            if (!string.IsNullOrEmpty(input.RalDescription) &&
                combos.All(c => string.Equals(c.RalDescription, input.RalDescription, StringComparison.Ordinal)))
                RalParameterService.Write(reductionElement, input.RalDescription);

            // An unparsable or missing Amper writes 0.
            SetCurrent(reductionElement, "EL_NominalCurrent",
                       ParseDouble(input.Amper));
            // A non-integer BusbarCode writes 0.
            TrySetInt(reductionElement, "EL_NominalCurrentCode",
                        int.TryParse(input.BusbarCode, out var reductionInputCode) ? reductionInputCode : 0);
            // With only one combination, as on a line where the Reduction sits at an end, the
            // output current and code are left as they are.
            if (combos.Count > 1)
            {
                var output = combos[1];
                SetCurrent(reductionElement, "NominalCurrent_Output",
                           ParseDouble(output.Amper));
                TrySetInt(reductionElement, "NominalCurrentCode_Output",
                            int.TryParse(output.BusbarCode, out var reductionOutputCode) ? reductionOutputCode : 0);
            }

            // Conductor, material and IP rating are the same on both sides, so the Reduction takes
            // the edited ones as the busbars beside it do.
            _combo = input;
            // _combo is switched to the input combination first because GetConductorCode and
            // GetIpRate read the field; it stays changed until Edit assigns the next busbar's
            // combination.
            SetParams(reductionElement, GetConductorCode(), "EL_BarCount");
            // Writes the catalogue row id of the material whose name matches exactly, or 0 when no
            // row matches.
            SetParams(reductionElement, PluginDataStore.ProductMaterialTypes.FirstOrDefault(m => m.Name == (input.Material ?? string.Empty))?.Id ?? 0, "EL_BusbarMaterial");
            // Only the digits of the protection degree are kept, so "IP54" becomes 54; text
            // without digits writes 0.
            SetParams(reductionElement, int.TryParse(new string(GetIpRate().Where(char.IsDigit).ToArray()), out int ip) ? ip : 0, "EL_IPRate");
        }

        /// <summary>
        /// Parses with the invariant culture and any number style; null or unparsable text gives 0.
        /// </summary>
        private static double ParseDouble(string s)
        {
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0d;
        }

        // Writes an integer value on every writable instance of the named
        // parameter. Tolerant of read-only and missing-name cases.
        private static void TrySetInt(Element e, string name, int value)
        {
            // GetParameters returns every parameter with that name, so each writable one is set;
            // set failures are swallowed.
            foreach (Parameter p in e.GetParameters(name))
            {
                if (p == null || p.IsReadOnly) continue;
                try { p.Set(value); }
                catch { }
            }
        }

        // Writes a current to whichever storage type the parameter uses: a
        // double (length-typed values are converted from millimetres,
        // current-typed ones from amperes), an integer or a string.
        private static void SetCurrent(Element e, string name, double value)
        {
            foreach (Parameter p in e.GetParameters(name))
            {
                if (p == null || p.IsReadOnly) continue;
                // Parameters stored as ElementId or anything else fall through the switch
                // unchanged.
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        double dv = value;
                        // A length-typed parameter is treated as millimetres and a current-typed
                        // one as amperes before conversion to internal units; any other double is
                        // written as given.
                        if (p.Definition.UnitType == UnitType.UT_Length)
                            dv = UnitUtils.ConvertToInternalUnits(value, DisplayUnitType.DUT_MILLIMETERS);
                        else if (p.Definition.UnitType == UnitType.UT_Electrical_Current)
                            dv = UnitUtils.ConvertToInternalUnits(value, DisplayUnitType.DUT_AMPERES);
                        p.Set(dv);
                        break;
                    case StorageType.Integer:
                        // Integer storage rounds to the nearest whole number, so 400.4 is written
                        // as 400.
                        p.Set((int)Math.Round(value));
                        break;
                    case StorageType.String:
                        // String storage gets the invariant-culture text, e.g. "400".
                        p.Set(value.ToString(CultureInfo.InvariantCulture));
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the active _combo to one non-Reduction element, then resizes it through
        /// CheckValues; the caller must set _combo first.
        /// </summary>
        private void ApplyComboToElement(Element element)
        {
            SetCurrent(element, "EL_NominalCurrent", GetAmperValue());
            // The old conductor code must be read before EL_BarCount is overwritten on the next
            // line; CheckValues uses it to find the element's current profile height.
            _previousConductorCode = element.LookupParameter("EL_BarCount")?.AsInteger() ?? 0;
            SetParams(element, GetConductorCode(), "EL_BarCount");

            var mat = PluginDataStore.ProductMaterialTypes
                .FirstOrDefault(m => m.Name == (_combo.Material ?? string.Empty));
            // An unmatched material name writes 0.
            SetParams(element, mat?.Id ?? 0, "EL_BusbarMaterial");

            var ipDigits = new string(GetIpRate().Where(char.IsDigit).ToArray());
            SetParams(element, int.TryParse(ipDigits, out int ip) ? ip : 0, "EL_IPRate");

            SetParams(element, int.TryParse(_combo.BusbarCode, out int code) ? code : 0,
                      "EL_NominalCurrentCode");
            // A null line name writes an empty string, which clears the existing name.
            SetParams(element, _combo.LineName ?? string.Empty, "Line Name");
            // Every element edited in this run gets the same LineId.
            SetParams(element, Line_Id, "LineId");

            // The shade is part of the product combination, so a colour edit
            // changes it.
            if (!string.IsNullOrEmpty(_combo.RalDescription))
                RalParameterService.Write(element, _combo.RalDescription);

            try
            {
                // Family instances are sized through D_Width/D_Height, other elements such as
                // ducts through the common width and height parameters; any exception here is
                // swallowed so sizing never stops the edit.
                if (RevitHelper.IsElementFamilyInstance(element))
                {
                    CheckValues(element, "D_Width", "D_Height");
                }
                else
                {
                    CheckValues(element, CommonParameters.Width, CommonParameters.Height);
                }
            }
            catch (Exception) { }
        }

        private void CheckValues(Element element, string w, string h)
        {
            try
            {
                // Elements that show no value for either dimension are not resized.
                if (!element.GetParameters(w).Any(param => !string.IsNullOrEmpty(param.AsValueString())) &&
                    !element.GetParameters(h).Any(param => !string.IsNullOrEmpty(param.AsValueString())))
                    return;

                string wValue = _combo.Width ?? string.Empty;
                // Only the text before the first '-' is used, so a range such as "100-200" gives
                // 100.
                if (wValue.Contains("-")) wValue = wValue.Split('-')[0];

                // Commas become dots, so "12,5" reads as 12.5; a zero or negative size counts as
                // unparsed, and if either size fails the element keeps its dimensions.
                bool wParsed = double.TryParse(wValue.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double width) && width > 0;
                bool hParsed = double.TryParse((_combo.Height ?? string.Empty).Split('-')[0].Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double height) && height > 0;
                if (!wParsed || !hParsed) return;

                // The code from before the edit is preferred; 0 there means none was stored, so
                // the new combination's code is used.
                string cond = (_previousConductorCode > 0 ? _previousConductorCode : GetConductorCode()).ToString();
                string profHeightFromExcel = FindHeightByConductor(_combo.ProductGroupName, cond);
                if (!string.IsNullOrEmpty(profHeightFromExcel))
                {
                    // Both current dimensions are converted with UnitFactor and rounded to one
                    // decimal. Whichever parameter is closer to the table height of the element's
                    // conductor before the edit receives the combination's Height, which keeps the
                    // element's orientation. For example, w at 110, h at 250 and a profile height
                    // of 110 put the Height on w. A tie goes to w because IndexOf returns the first
                    // minimum.
                    double elemHeight = Math.Round(element.LookupParameter(w).AsDouble() * unitType.UnitFactor, 1, MidpointRounding.AwayFromZero);
                    double elemWidth = Math.Round(element.LookupParameter(h).AsDouble() * unitType.UnitFactor, 1, MidpointRounding.AwayFromZero);
                    double profHeight = Convert.ToDouble(profHeightFromExcel.Split('-')[0]);
                    var hValues = new List<double> { Math.Abs(elemHeight - profHeight), Math.Abs(elemWidth - profHeight) };
                    int index = hValues.IndexOf(hValues.Min());
                    if (index == 0)
                        SetParameters(element, height, width);
                    else
                        SetParameters(element, width, height);
                }
                else
                {
                    // With no table height, width and height go to their matching parameters
                    // unchanged.
                    SetParameters(element, width, height);
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up the profile height for a product group and conductor in the loaded height rows;
        /// the first row matching both wins, and no match gives an empty string.
        /// </summary>
        private string FindHeightByConductor(string productGroupName, string conductorType)
        {
            string result = string.Empty;
            // A code with no '0' anywhere gets a leading zero, so "4" becomes "04" while "10"
            // stays as it is.
            if (!conductorType.Contains("0"))
                conductorType = "0" + conductorType;

            foreach (BusbarProductHeight busbarProductHeight in PluginDataStore.ProductHeights)
            {
                if (busbarProductHeight.ProductGroupName == productGroupName && busbarProductHeight.Conductor == conductorType)
                {
                    result = busbarProductHeight.BusbarHeight;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Invariant-culture parse of the combination's Amper; failure gives 0.
        /// </summary>
        private double GetAmperValue()
        {
            return double.TryParse(_combo.Amper, NumberStyles.Any, CultureInfo.InvariantCulture, out double value) ? value : 0;
        }

        /// <summary>
        /// A numeric Conductor is returned as is; otherwise its label is looked up by position in
        /// the group's Configurations list and the code at the same position in ConductorCodes is
        /// returned. Example: "A,B" with "3,5" maps "B" to 5; no match gives 0.
        /// </summary>
        private int GetConductorCode()
        {
            if (int.TryParse(_combo.Conductor, out int code))
                return code;

            // The group name is compared exactly here, without trimming or ignoring case.
            var group = PluginDataStore.MainProductGroups.FirstOrDefault(g => g.ProductGroupName == _combo.ProductGroupName);
            if (group != null)
            {
                var configs = (group.Configurations ?? string.Empty).Split(',');
                var codes = (group.ConductorCodes ?? string.Empty).Split(',');
                for (int i = 0; i < configs.Length && i < codes.Length; i++)
                {
                    if (configs[i].Trim() == _combo.Conductor.Trim())
                    {
                        if (int.TryParse(codes[i].Trim(), out int mappedCode))
                            return mappedCode;
                    }
                }
            }

            return 0;
        }

        // Reverse-maps a conductor code through the group's
        // Configurations/ConductorCodes lists. Falls back to the raw integer
        // only if no group row matches.
        private static string GetConductorConfigFromCode(string productGroupName, int code)
        {
            // Unlike GetConductorCode, the group name here is trimmed and compared ignoring case.
            // Example: with "A,B" and "3,5", code 5 returns "B" and code 7 returns "7".
            var group = PluginDataStore.MainProductGroups.FirstOrDefault(g => g != null &&
                !string.IsNullOrEmpty(g.ProductGroupName) &&
                g.ProductGroupName.Trim().Equals((productGroupName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (group != null)
            {
                var configs = (group.Configurations ?? string.Empty).Split(',');
                var codes = (group.ConductorCodes ?? string.Empty).Split(',');
                // Pairs are compared only up to the shorter of the two lists.
                for (int i = 0; i < configs.Length && i < codes.Length; i++)
                {
                    if (int.TryParse(codes[i].Trim(), out int mapped) && mapped == code)
                        return configs[i].Trim();
                }
            }
            return code.ToString();
        }

        /// <summary>
        /// Returns the combination's Material text as stored, or an empty string when it is null.
        /// </summary>
        private string GetMaterialCode()
        {
            return _combo.Material ?? string.Empty;
        }

        /// <summary>
        /// Returns the raw protection degree; callers keep only its digits before writing.
        /// </summary>
        private string GetIpRate()
        {
            return _combo.ProtectionDegree ?? string.Empty;
        }

        /// <summary>
        /// Divides by UnitFactor, undoing the multiplication in CheckValues. Family instances whose
        /// family name contains "Transition" keep their size, and exceptions are swallowed.
        /// </summary>
        private void SetParameters(Element item, double width, double height)
        {
            try
            {
                // The exact runtime type name is compared, so only objects whose type is exactly
                // FamilyInstance take the D_Width/D_Height path.
                if (item.GetType().Name == "FamilyInstance")
                {
                    if (!((FamilyInstance)item).Symbol.FamilyName.Contains("Transition"))
                    {
                        SetAllByName(item, "D_Width", width / unitType.UnitFactor);
                        SetAllByName(item, "D_Height", height / unitType.UnitFactor);
                    }
                }
                else
                {
                    SetAllByName(item, CommonParameters.Width, width / unitType.UnitFactor);
                    SetAllByName(item, CommonParameters.Height, height / unitType.UnitFactor);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes only parameters that are writable and stored as doubles; every same-named match
        /// is set and failures are ignored.
        /// </summary>
        private static void SetAllByName(Element item, string name, double value)
        {
            if (item == null || string.IsNullOrEmpty(name)) return;
            foreach (Parameter p in item.GetParameters(name))
            {
                if (p == null || p.IsReadOnly) continue;
                if (p.StorageType != StorageType.Double) continue;
                try { p.Set(value); } catch { }
            }
        }

        /// <summary>
        /// Converts the integer to whatever storage each same-named parameter uses; read-only ones
        /// are skipped and ElementId storage is left alone.
        /// </summary>
        private void SetParams(Element item, int value, string LookupParameter_name)
        {
            foreach (Parameter param in item.GetParameters(LookupParameter_name))
            {
                try
                {
                    if (param.IsReadOnly) continue;
                    if (param.StorageType == StorageType.Double)
                        param.Set((double)value);
                    else if (param.StorageType == StorageType.Integer)
                        param.Set(value);
                    else if (param.StorageType == StorageType.String)
                        param.Set(value.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Passes the double straight to Set on every same-named parameter; any failure, including
        /// a storage mismatch, is swallowed.
        /// </summary>
        private void SetParams(Element item, double value, string LookupParameter_name)
        {
            foreach (Parameter param in item.GetParameters(LookupParameter_name))
            {
                try { param.Set(value); }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Used for "Line Name" and "LineId"; every same-named parameter receives the text and
        /// failures are ignored.
        /// </summary>
        private void SetParams(Element item, string value, string LookupParameter_name)
        {
            foreach (Parameter param in item.GetParameters(LookupParameter_name))
            {
                try { param.Set(value); }
                catch (Exception) { }
            }
        }

        private bool IsValidForEdit(Element element)
        {
            if (element == null)
                return false;

            // Ducts are always accepted.
            if (element is Duct)
                return true;

            // Any other element must be recognised as one of the plugin's own.
            return RevitHelper.IsOurElementByNameOrGroup(element);
        }

        /// <summary>
        /// Reads the plugin's current values from an element: GUID first,
        /// then the API-named parameters, on the element and then on its type.
        /// </summary>
        internal CombinationEntry ReadCurrentValues(Element element)
        {
            // Only Amper is read with current conversion; the numeric fields come back as plain
            // number text, and fields that cannot be resolved come back empty.
            return new CombinationEntry
            {
                ProductGroupName = ReadProductGroup(element),
                LineName = ReadModelValue(element, BusbarParameter.LineName),
                BusbarCode = ReadModelValue(element, BusbarParameter.ElNominalCurrentCode, numeric: true),
                Material = ReadMaterial(element),
                ProtectionDegree = ReadModelValue(element, BusbarParameter.ElIpRate, numeric: true),
                Amper = ReadModelValue(element, BusbarParameter.ElNominalCurrent, numeric: true, current: true),
                Conductor = ReadModelValue(element, BusbarParameter.ElBarCount, numeric: true),
                RalDescription = RalParameterService.Read(element),
            };
        }

        /// <summary>
        /// Material is stored as the material catalogue row id (SetParams above
        /// writes mat?.Id), so reverse the id back to its name. A stored name
        /// still resolves through the name match.
        /// </summary>
        private string ReadMaterial(Element element)
        {
            // ReadModelValue already turns this key into a catalogue name, so the match here
            // accepts either an id or a name and returns the row's name, or empty when none
            // matches.
            var stored = ReadModelValue(element, BusbarParameter.ElBusbarMaterial);
            return PluginDataStore.ProductMaterialTypes?
                       .FirstOrDefault(m => m != null &&
                           (CombinationValueMatcher.Matches(m.Id.ToString(), stored) ||
                            CombinationValueMatcher.Matches(m.Name, stored)))?.Name
                   ?? string.Empty;
        }

        /// <summary>
        /// Reads the product group from the group parameter, falling back to
        /// the duct type name or to the products matching the family.
        /// </summary>
        private string ReadProductGroup(Element element)
        {
            // Returns null when no group matches, which is what lets the fallbacks below run.
            Func<string, string> resolve = value =>
                PluginDataStore.MainProductGroups?
                    .FirstOrDefault(g => g != null && CombinationValueMatcher.Matches(g.ProductGroupName, value))
                    ?.ProductGroupName;

            var resolved = resolve(ReadModelValue(element, BusbarParameter.GProductGroup));
            if (resolved != null)
                return resolved;

            // For ducts the type's name is tried as a group name.
            if (element is Duct)
                return resolve(doc.GetElement(element.GetTypeId())?.Name) ?? string.Empty;

            if (element is FamilyInstance familyInstance)
            {
                var products = (PluginDataStore.Products ?? new List<BusbarPluginProduct>())
                    .Where(p => p != null && (string.Equals(p.ProductName, familyInstance.Symbol.FamilyName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(FamilyFileResolver.ResolveFamilyName(p), familyInstance.Symbol.FamilyName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                // Products whose symbol name matches exactly take priority over the family-level
                // matches whenever there are any.
                var exactSymbol = products.Where(p => string.Equals(p.ProductSymbolName, familyInstance.Symbol.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (exactSymbol.Count > 0)
                    products = exactSymbol;
                var groups = products
                    .Select(p => PluginDataStore.MainProductGroups?.FirstOrDefault(g => g.Id == p.ProductsGroupId)?.ProductGroupName)
                    .Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // A group is returned only when the products point to exactly one; none or several
                // give an empty result.
                if (groups.Count == 1)
                    return groups[0];
            }

            return string.Empty;
        }

        /// <summary>
        /// Shared read resolver: the element first, then its type. On each,
        /// the parameter's GUID is tried first, then the API-named parameters;
        /// conflicting values read as empty. Numeric keys drop the IP prefix;
        /// unresolvable numerics stay empty.
        /// </summary>
        private string ReadModelValue(Element element, BusbarParameter key, bool numeric = false, bool current = false)
        {
            // The instance is read before its type; a null owner, such as an element without a
            // type, is skipped.
            foreach (Element owner in new[] { element, doc.GetElement(element.GetTypeId()) })
            {
                if (owner == null)
                    continue;

                Func<Parameter, string> read = p =>
                {
                    if (p == null || !p.HasValue)
                        return string.Empty;
                    string value;
                    switch (p.StorageType)
                    {
                        case StorageType.String:
                            value = (p.AsString() ?? string.Empty).Trim();
                            break;
                        case StorageType.Integer:
                            value = CombinationValueMatcher.PositiveNumber(p.AsInteger());
                            break;
                        case StorageType.Double:
                            var amps = p.AsDouble();
                            // Only current reads convert back, mirroring SetCurrent: length-typed
                            // values to millimetres and current-typed ones to amperes.
                            if (current)
                            {
                                if (p.Definition.UnitType == UnitType.UT_Length)
                                    amps = UnitUtils.ConvertFromInternalUnits(amps, DisplayUnitType.DUT_MILLIMETERS);
                                else if (p.Definition.UnitType == UnitType.UT_Electrical_Current)
                                    amps = UnitUtils.ConvertFromInternalUnits(amps, DisplayUnitType.DUT_AMPERES);
                            }
                            value = CombinationValueMatcher.PositiveNumber(amps);
                            break;
                        default:
                            return string.Empty;
                    }

                    // Material stores the catalogue id: resolve to the name.
                    if (key == BusbarParameter.ElBusbarMaterial)
                        return PluginDataStore.ProductMaterialTypes?
                                   .FirstOrDefault(m => m != null &&
                                        (CombinationValueMatcher.Matches(m.Id.ToString(), value) ||
                                         CombinationValueMatcher.Matches(m.Name, value)))?.Name
                               ?? string.Empty;
                    if (!numeric)
                        return value;

                    // "IP30" reads back as "30".
                    if (key == BusbarParameter.ElIpRate && value.StartsWith("IP", StringComparison.OrdinalIgnoreCase))
                        value = value.Substring(2).Trim();
                    double number;
                    return CombinationValueMatcher.TryNumber(value, out number)
                        ? CombinationValueMatcher.PositiveNumber(number)
                        : string.Empty;
                };

                Guid guid;
                // A non-blank value found through the parameter GUID wins over any same-named
                // parameters.
                if (Guid.TryParse(BusbarParameters.Meta(key).Guid, out guid))
                {
                    var byGuid = read(owner.get_Parameter(guid));
                    if (!string.IsNullOrWhiteSpace(byGuid))
                        return byGuid;
                }

                var values = owner.GetParameters(key.ApiName())
                    .Select(read)
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // One distinct value is returned. Conflicting values return empty at once, without
                // trying the type; only when there are no values does the loop move on to the
                // type.
                if (values.Count == 1)
                    return values[0];
                if (values.Count > 1)
                    return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the form's initial values for one segment. The picked element
        /// wins per field when it has a value; otherwise a field is filled only
        /// when all elements of the segment agree, and left blank if they
        /// disagree. The shade is kept only when every element carries the same.
        /// </summary>
        private CombinationEntry ReadCurrentValuesFromSegment(List<Element> segment)
        {
            // A null or empty segment gives a blank entry.
            if (segment == null || segment.Count == 0)
                return new CombinationEntry();

            // Push the picked element (if any) to the front.
            var ordered = segment.OrderBy(e => e.Id == Selected?.Id ? 0 : 1).ToList();
            var entries = ordered.Select(ReadCurrentValues).ToList();
            // False for any segment that does not contain the picked element; there, every field
            // needs agreement.
            bool hasPickedElement = ordered[0].Id == Selected?.Id;

            Func<Func<CombinationEntry, string>, string> attribute = get =>
            {
                // Example: the picked element has a blank Amper and the others read "400" and
                // "400", giving "400"; "400" and "630" would leave the field blank.
                var pickedValue = hasPickedElement ? get(entries[0]) : null;
                if (!string.IsNullOrWhiteSpace(pickedValue))
                    return pickedValue;
                var distinct = entries.Select(get)
                    .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return distinct.Count == 1 ? distinct[0] : string.Empty;
            };

            // The shade uses ordinal comparison over all entries with null read as empty; if all
            // agree, the first entry's value (possibly null) is kept, and any mix gives null.
            return new CombinationEntry
            {
                ProductGroupName = attribute(e => e.ProductGroupName),
                LineName = attribute(e => e.LineName),
                Material = attribute(e => e.Material),
                Amper = attribute(e => e.Amper),
                BusbarCode = attribute(e => e.BusbarCode),
                Conductor = attribute(e => e.Conductor),
                ProtectionDegree = attribute(e => e.ProtectionDegree),
                RalDescription = entries.Select(e => e.RalDescription ?? string.Empty).Distinct(StringComparer.Ordinal).Count() == 1
                    ? entries[0].RalDescription : null,
            };
        }
    }
}
