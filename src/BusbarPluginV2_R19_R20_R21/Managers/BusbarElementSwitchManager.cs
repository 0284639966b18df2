/*
 * Swaps the places of two busbar modules the user picks in Revit, then reconnects the run around
 * them. Switch runs the phases in a fixed order: pick two elements, check that they are family
 * instances, snapshot their parameters and connectors, check their Ref values, check that both lie
 * on the same axis and the same connected run, then perform the swap. The swap disconnects both
 * modules, moves each onto the other's origin, and rotates each until its neutral and electrical
 * face directions match the other's. It then shifts the former neighbours onto free connectors,
 * reconnects coincident connectors and puts a reference element back where it was. The two picked
 * bags in _switchElements and the connected run in _allElements are shared state that every phase
 * reads.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.UI;
using System.Collections.Generic;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Holds the state of a single swap. Switch appends to _switchElements and reads it by index 0
    /// and 1 (or First and Last), so each call expects a new instance with an empty list.
    /// </summary>
    public class BusbarElementSwitchManager
    {
        private readonly Document _doc;
        private readonly UIDocument _uidoc;

        /// <summary>
        /// Ref values are upper-cased before the lookup, so "std" matches, but only exact whole
        /// values count: "STD1" is rejected.
        /// </summary>
        private static readonly string[] SwitchableRefs = { "X", "STD", "UX", "STD10" };

        /// <summary>
        /// Index 0 holds the first pick and index 1 the second; MakeSwitch pairs them with "i == 0
        /// ? 1 : 0".
        /// </summary>
        private readonly List<BusbarDirectionInfoBag> _switchElements = new List<BusbarDirectionInfoBag>();
        /// <summary>
        /// Filled in CollectInformation with the run connected to the first pick; the same-run
        /// check and the final reconnect pass both read it.
        /// </summary>
        private List<Element> _allElements = new List<Element>();
        /// <summary>
        /// An element of the run that is neither picked module; its midpoint is saved before the
        /// swap and restored afterwards.
        /// </summary>
        private readonly RefElementInformations _refElementForPosition = new RefElementInformations();

        public BusbarElementSwitchManager(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
        }

        /// <summary>
        ///     Switches the positions of two user-picked STD/X-type Busbar modules
        ///     that lie on the same routing axis.
        /// </summary>
        public bool Switch()
        {
            // CollectInformation must run before the Ref check and the axis check, because those
            // read Ref, FamilySymbolName and _allElements, which it fills. Every check returns
            // false early, before any change to the document.
            if (!PickTwoModules())
            {
                return false;
            }

            if (!ValidateElementTypes())
            {
                return false;
            }

            CollectInformation();

            if (!AreSelectedUsableRefValue())
            {
                return false;
            }

            if (!AreElementsInsideSameRoot())
            {
                return false;
            }

            // MakeSwitch moves, rotates and connects elements, so the caller must already have a
            // Revit transaction open on _doc.
            MakeSwitch();
            _doc.Regenerate();
            _uidoc.RefreshActiveView();
            return true;
        }

        // ---------- Phase 1: interactively pick the two modules ----------
        private bool PickTwoModules()
        {
            // Each pick is preceded by an info dialog. Cancelling either pick stops the swap
            // before validation runs.
            VELVERENDialog.ShowInfo("Select the First element.", "Switch Busbar Modules");
            var firstElement = TryPickElement("Please select the first element to switch");
            if (firstElement == null)
            {
                return false;
            }
            // Only Element is set here; CollectInformation fills the rest of the bag.
            _switchElements.Add(new BusbarDirectionInfoBag { Element = firstElement });

            VELVERENDialog.ShowInfo("Select the Second element.", "Switch Busbar Modules");
            var secondElement = TryPickElement("Please select the second element to switch");
            if (secondElement == null)
            {
                return false;
            }
            _switchElements.Add(new BusbarDirectionInfoBag { Element = secondElement });

            return true;
        }

        private Element TryPickElement(string statusBarPrompt)
        {
            try
            {
                var reference = _uidoc.Selection.PickObject(ObjectType.Element, statusBarPrompt);
                // A null reference yields null, which PickTwoModules treats the same as a cancel.
                return reference == null ? null : _doc.GetElement(reference);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Esc during PickObject raises this exception; it is turned into null so
                // Switch simply returns false.
                return null;
            }
        }

        // ---------- Phase 2: validation ----------
        private bool ValidateElementTypes()
        {
            foreach (var info in _switchElements)
            {
                // An element that fails RevitHelper.IsValidElement stops the swap without a
                // message.
                if (!RevitHelper.IsValidElement(info.Element))
                {
                    return false;
                }

                // The later casts to Instance and FamilyInstance in CollectInformation rely on
                // this check having passed for both picks.
                if (!(info.Element is FamilyInstance))
                {
                    VELVERENDialog.ShowInfo(
                        "Element is not a FamilyInstance. Please select an STD or X module of a busbar.",
                        "Switch Busbar Modules");
                    return false;
                }
            }

            return true;
        }

        private bool AreSelectedUsableRefValue()
        {
            foreach (var bag in _switchElements)
            {
                if (!IsBusbarXorStd(bag))
                {
                    VELVERENDialog.ShowInfo(
                        "Selected modules must be STD / X type busbar elements.",
                        "Switch Busbar Modules");
                    return false;
                }
            }

            return true;
        }

        private static bool IsBusbarXorStd(BusbarDirectionInfoBag bag)
        {
            // FamilySymbolName is null when the element is not a FamilyInstance, and an empty Ref
            // can never match a switchable value.
            if (bag.FamilySymbolName == null || string.IsNullOrEmpty(bag.Ref))
            {
                return false;
            }

            return SwitchableRefs.Contains(bag.Ref.ToUpper());
        }

        private bool AreElementsInsideSameRoot()
        {
            // The connector points of each module give its axis: a line from the first point to
            // the last.
            var directionFirst = RevitHelper.GetConnectorPoints(_switchElements.First().Element);

            var directionSecond = RevitHelper.GetConnectorPoints(_switchElements.Last().Element);

            // A module with fewer than two connector points has no axis, so the check fails
            // without showing a dialog.
            if (directionFirst.Count < 2 || directionSecond.Count < 2)
            {
                return false;
            }

            // Line.Direction is a unit vector, so both directions can be compared component by
            // component.
            var firstDir = Line.CreateBound(directionFirst.First(), directionFirst.Last()).Direction;
            var secondDir = Line.CreateBound(directionSecond.First(), directionSecond.Last()).Direction;

            // Comparing absolute components ignores sign, so modules facing opposite ways still
            // match. For example, (0,-1,0) and (0,1,0) both become (0,1,0).
            // The second pick must also belong to the run connected to the first pick.
            if (Abs(firstDir).IsAlmostEqualTo(Abs(secondDir))
                && _allElements.Any(e => e.Id == _switchElements.Last().ElementId))
            {
                return true;
            }

            VELVERENDialog.ShowInfo(
                "Selected elements are not on the same routing axis.",
                "Switch Busbar Modules");
            return false;
        }

        /// <summary>
        /// Takes the absolute value of each component, so a vector and its reverse give the same
        /// result.
        /// </summary>
        internal static XYZ Abs(XYZ v)
        {
            return new XYZ(System.Math.Abs(v.X), System.Math.Abs(v.Y), System.Math.Abs(v.Z));
        }

        // ---------- Phase 3: snapshot each picked module's parameters ----------
        private void CollectInformation()
        {
            // Reads the same set of values for each picked bag; values are read through the
            // Read<T> helper with BusbarParameter keys.
            for (var i = 0; i < _switchElements.Count; i++)
            {
                var info = _switchElements[i];
                var el = info.Element;
                // The connectors are read once here; MakeSwitch later reuses these same Connector
                // objects through BusbarConnectorInfos.
                var busbarConnectors = RevitHelper.GetConnectors(el);

                // MidPoint is the instance transform origin, not a geometric centre.
                info.MidPoint = ((Instance)el).GetTransform().Origin;
                info.ElementId = el.Id;
                // Holds the family name of the instance's symbol; IsBusbarXorStd needs it to be
                // non-null.
                info.FamilySymbolName = (el as FamilyInstance)?.Symbol.FamilyName;
                info.DirectionWasCorrected = false;
                info.Ref = el.Read<string>(BusbarParameter.Ref);
                info.G_ProductTypeId = el.Read<int>(BusbarParameter.GProductTypeId);
                info.Special_Edition_O = el.Read<int>(BusbarParameter.SpecialEditionO);
                info.Special_Edition_C = el.Read<int>(BusbarParameter.SpecialEditionC);
                info.Special_Edition_AO = el.Read<int>(BusbarParameter.SpecialEditionAO);
                info.Special_Edition_AC = el.Read<int>(BusbarParameter.SpecialEditionAC);
                info.NeutralValue = el.Read<int>(BusbarParameter.NeutralInside);
                info.FirstElectricalValue = el.Read<int>(BusbarParameter.ElectricCurrentDirection);
                // ElectricalVal starts equal to the value just read, so both fields agree at the
                // start.
                info.ElectricalVal = info.FirstElectricalValue;
                info.Elbow_ElectricalVal = el.Read<int>(BusbarParameter.ElbowCurrentDirection);
                info.ConnectorCount = busbarConnectors.Count;
                // EmptyConnectorCount counts only the connectors that
                // RevitHelper.GetOpenConnectors reports as open, taken before anything is
                // disconnected.
                info.EmptyConnectorCount = RevitHelper.GetOpenConnectors(el).Count;
                info.O_Custom = el.Read<double>(BusbarParameter.OCustom);
                info.C_Custom = el.Read<double>(BusbarParameter.CCustom);
                info.AO_Custom = el.Read<double>(BusbarParameter.AOCustom);
                info.AC_Custom = el.Read<double>(BusbarParameter.ACCustom);
                info.A = el.Read<double>(BusbarParameter.A);
                info.A1 = el.Read<double>(BusbarParameter.A1);
                info.B = el.Read<double>(BusbarParameter.B);
                info.B1 = el.Read<double>(BusbarParameter.B1);
                info.C = el.Read<double>(BusbarParameter.C);
                info.H = el.Read<double>(BusbarParameter.H);
                info.O_Dimen = el.Read<double>(BusbarParameter.ODimen);
                info.C_Dimen = el.Read<double>(BusbarParameter.CDimen);
                info.D_RotationAngle = el.Read<double>(BusbarParameter.DRotationAngle);
                info.G_Mark = el.Read<string>(BusbarParameter.GMark);
                info.AC = el.Read<double>(BusbarParameter.AC);
                info.AO = el.Read<double>(BusbarParameter.AO);
                info.Angle1_Custom = el.Read<double>(BusbarParameter.Angle1Custom);
                info.Angle2_Custom = el.Read<double>(BusbarParameter.Angle2Custom);
                info.O_Dim = el.Read<double>(BusbarParameter.ODim);
                info.C_Dim = el.Read<double>(BusbarParameter.CDim);

                foreach (var connector in busbarConnectors)
                {
                    // The electrical face is found by one area and the neutral face by a pair of
                    // areas. The final flag selects the point variant over the direction.
                    info.BusbarConnectorInfos.Add(new BusbarConnectorInfo
                    {
                        Id = connector.Id,
                        Connector = connector,
                        ClosestElectricalDirection = RevitHelper.GetFaceDirectionByArea(
                            el, BusbarDirectionAreas.Electrical, null, connector, false),
                        ClosestElectricalDirectionPoint = RevitHelper.GetFaceDirectionByArea(
                            el, BusbarDirectionAreas.Electrical, null, connector, true),
                        ClosestNeutralDirection = RevitHelper.GetFaceDirectionByArea(
                            el, BusbarDirectionAreas.NeutralMain,
                            BusbarDirectionAreas.NeutralBlend, connector, false),
                        ClosestNeutralDirectionPoint = RevitHelper.GetFaceDirectionByArea(
                            el, BusbarDirectionAreas.NeutralMain,
                            BusbarDirectionAreas.NeutralBlend, connector, true)
                    });
                }
            }

            // The run is gathered from the first pick while both modules are still connected.
            // AreElementsInsideSameRoot uses it to confirm that the second pick belongs to the
            // same run.
            _allElements = RevitHelper.GetAllConnectedElements(_switchElements[0].Element, false);

            // Takes the first element of the run that is neither picked module; the break stops
            // the search there.
            foreach (var element in _allElements)
            {
                if (element.Id != _switchElements.First().ElementId
                    && element.Id != _switchElements.Last().ElementId)
                {
                    _refElementForPosition.Element = element;
                    break;
                }
            }

            // When the run contains only the two picked modules, no reference is kept and the
            // position correction at the end of MakeSwitch is skipped.
            if (_refElementForPosition.Element != null)
            {
                _refElementForPosition.MidPoint = RevitHelper.MidPoint(_refElementForPosition.Element);
            }
        }

        // ---------- Phase 4: perform the swap ----------
        private void MakeSwitch()
        {
            // Collects, for each picked element, the connector it was joined to before the
            // disconnect, so the neighbours can be found again after the move.
            var interConnectionCache = new List<ElementConnectorProps>();

            // 1. Cache each picked element's connections, then disconnect them.
            for (var i = 0; i < _switchElements.Count; i++)
            {
                var elementConnectorProps = new ElementConnectorProps
                {
                    CurrentElement = _switchElements[i].Element
                };

                // These are the connectors saved in CollectInformation, in the order Revit
                // returned them.
                var busbarConnectorList = _switchElements[i].BusbarConnectorInfos.Select(x => x.Connector);

                foreach (var busbarConnector in busbarConnectorList)
                {
                    var connectedConnectorProps = new ConnectedConnectorProps
                    {
                        Connector = busbarConnector,
                        Id = busbarConnector.Id
                    };

                    // The partner must be read before the disconnect, because afterwards it can no
                    // longer be found through this connector. Connectors with no partner are still
                    // recorded, with a null ConnectedConnector.
                    var connectedConnector = RevitHelper.GetConnectedConnector(busbarConnector);
                    if (connectedConnector != null)
                    {
                        connectedConnectorProps.ConnectedConnector = connectedConnector;
                        connectedConnectorProps.ConnectedId = connectedConnector.Id;
                    }

                    elementConnectorProps.connectedConnectorProps.Add(connectedConnectorProps);

                    // The document is regenerated after each disconnect, so the next connector
                    // query sees the new state.
                    RevitHelper.DisconnectConnector(busbarConnector);
                    _doc.Regenerate();
                }

                interConnectionCache.Add(elementConnectorProps);
            }

            // Disconnect stale connections living on the busbar connectors themselves.
            for (var i = 0; i < _switchElements.Count; i++)
            {
                foreach (var busBarConnectorInfo in _switchElements[i].BusbarConnectorInfos)
                {
                    RevitHelper.DisconnectConnector(busBarConnectorInfo.Connector);
                    _doc.Regenerate();
                }
            }

            // 2. Move each element onto the other's original origin, then rotate it
            //    until its neutral and electrical directions match the other's.
            var targetOrigins = new XYZ[2];
            var targetNeutralDirections = new XYZ[2];
            var targetElectricalDirections = new XYZ[2];
            for (var i = 0; i < 2; i++)
            {
                // All origins and directions are captured before either element moves. If element
                // 0 sits at A and element 1 at B, element 0 is then moved by B − A and element 1
                // by A − B.
                targetOrigins[i] = ((Instance)_switchElements[i].Element).GetTransform().Origin;
                targetNeutralDirections[i] = RevitHelper.GetNeutralDirection(_switchElements[i].Element);
                targetElectricalDirections[i] = GetElectricalDirection(_switchElements[i].Element);
            }

            for (var i = 0; i < 2; i++)
            {
                var otherIndex = i == 0 ? 1 : 0;
                // Pattern matching both tests the type and binds the cast element; an element that
                // is not a FamilyInstance is left in place.
                if (!(_switchElements[i].Element is FamilyInstance element))
                {
                    continue;
                }

                var currentOrigin = element.GetTransform().Origin;
                var moveVector = targetOrigins[otherIndex] - currentOrigin;

                ElementTransformUtils.MoveElement(_doc, element.Id, moveVector);
                _doc.Regenerate();

                // Neutral alignment runs before electrical alignment, and each uses the direction
                // the other element had before the swap.
                NeutralRotateManager(targetNeutralDirections[otherIndex], element);
                ElectricalRotateManager(targetElectricalDirections[otherIndex], element);

                // The rotations turn about lines through the element's own origin. This check
                // moves the element again only if its origin still differs from the target.
                currentOrigin = element.GetTransform().Origin;
                moveVector = targetOrigins[otherIndex] - currentOrigin;
                if (!moveVector.IsAlmostEqualTo(XYZ.Zero))
                {
                    ElementTransformUtils.MoveElement(_doc, element.Id, moveVector);
                    _doc.Regenerate();
                }
            }

            // 3. Move each element's former neighbours onto the nearest free
            //    connector of the other element.
            for (var i = 0; i < interConnectionCache.Count; i++)
            {
                // The cache holds one entry per picked element, so the partner is the other of the
                // two entries.
                var partnerIndex = i == 0 ? 1 : 0;
                var currentElement = interConnectionCache[i].CurrentElement;
                var otherElement = interConnectionCache[partnerIndex].CurrentElement;
                var connectedConnectorProps = interConnectionCache[i].connectedConnectorProps;

                // After step 2 the other element sits where the current element used to be, so the
                // current element's old neighbours are matched to its connectors.
                var currentbusBarConnectors = RevitHelper.GetConnectors(otherElement);

                foreach (var connectedConnectorProp in connectedConnectorProps)
                {
                    if (connectedConnectorProp.ConnectedConnector == null)
                    {
                        continue;
                    }

                    // The neighbour is the owner of the cached partner connector. That partner has
                    // not moved yet, so its origin still marks the old joint.
                    var cachedNeighbour = connectedConnectorProp.ConnectedConnector.Owner;

                    // A partner that is one of the two picked modules (when they were adjacent) is
                    // skipped, since step 2 already placed it.
                    if (cachedNeighbour.Id == otherElement.Id || cachedNeighbour.Id == currentElement.Id)
                    {
                        continue;
                    }

                    Connector closestConnector = null;
                    var closestDistance = double.MaxValue;

                    // Chooses the nearest unconnected connector. For example, free connectors at
                    // distances 0.5 and 2.0 from the old joint give the one at 0.5.
                    foreach (var busBarConnector in currentbusBarConnectors)
                    {
                        if (busBarConnector.IsConnected)
                        {
                            continue;
                        }

                        var distance = busBarConnector.Origin.DistanceTo(connectedConnectorProp.ConnectedConnector.Origin);
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closestConnector = busBarConnector;
                        }
                    }

                    // No free connector on the other element means this neighbour is left where it
                    // is.
                    if (closestConnector == null)
                    {
                        continue;
                    }

                    var moveVector = closestConnector.Origin - connectedConnectorProp.ConnectedConnector.Origin;
                    // Shifts smaller than 0.001 in each component are skipped, so a neighbour
                    // already at the joint is not moved.
                    if (moveVector.IsAlmostEqualTo(XYZ.Zero, 0.001))
                    {
                        continue;
                    }

                    // The neighbour's entire connected run is moved together. The picked ids are
                    // removed so they are not shifted along with it.
                    var connectedElementAllIds = RevitHelper.GetAllConnectedElementIds(cachedNeighbour);
                    connectedElementAllIds.Remove(currentElement.Id);
                    connectedElementAllIds.Remove(otherElement.Id);

                    // If the move fails, it is ignored: that run stays where it was and the loop
                    // goes on to the next neighbour.
                    try
                    {
                        ElementTransformUtils.MoveElements(_doc, connectedElementAllIds, moveVector);
                        _doc.Regenerate();
                    }
                    catch
                    {
                    }
                }
            }

            // 4. Connect together any (now-adjacent) connectors on the element set.
            for (var i = 0; i < _allElements.Count; i++)
            {
                var currentConnections = RevitHelper.GetConnectors(_allElements[i]);
                for (var j = i + 1; j < _allElements.Count; j++)
                {
                    var otherConnections = RevitHelper.GetConnectors(_allElements[j]);
                    foreach (var currentConnector in currentConnections)
                    {
                        if (currentConnector.IsConnected)
                        {
                            continue;
                        }

                        foreach (var otherConnector in otherConnections)
                        {
                            if (otherConnector.IsConnected)
                            {
                                continue;
                            }

                            if (!currentConnector.Origin.IsAlmostEqualTo(otherConnector.Origin))
                            {
                                continue;
                            }

                            try
                            {
                                // After one attempt, whether it succeeds or fails, the inner loop
                                // stops. Each open connector therefore tries at most one partner
                                // per other element.
                                currentConnector.ConnectTo(otherConnector);
                                _doc.Regenerate();
                                break;
                            }
                            catch
                            {
                                break;
                            }
                        }
                    }
                }
            }

            _doc.Regenerate();

            if (_refElementForPosition.Element != null)
            {
                // If the saved midpoint was (10,0,0) and the element is now at (12,0,0), the
                // correction is (−2,0,0), which moves it back.
                var originalMidPoint = RevitHelper.MidPoint(_refElementForPosition.Element);
                var correctionVector = _refElementForPosition.MidPoint - originalMidPoint;

                ElementTransformUtils.MoveElement(_doc, _refElementForPosition.Element.Id, correctionVector);
                _doc.Regenerate();
            }

            // Called on the whole run as the last step, after the reference element has been put
            // back.
            RevitHelper.MoveForwardAndBack(_doc, _allElements);
            _doc.Regenerate();
        }

        /// <summary>
        ///     Rotates the element so its actual neutral direction matches the
        ///     target. For vertical elements it rotates directly about the element's
        ///     move-direction; otherwise it rotates in one-degree steps about up to
        ///     3 axes x 360 steps until the directions converge.
        /// </summary>
        private void NeutralRotateManager(XYZ targetNeutralDirection, FamilyInstance element)
        {
            // A null target leaves the element unrotated.
            if (targetNeutralDirection == null)
            {
                return;
            }

            targetNeutralDirection = targetNeutralDirection.Normalize();

            XYZ lengthVector;
            // When RevitHelper.MoveDirection throws, the instance's X basis is used as the length
            // axis instead.
            try
            {
                lengthVector = RevitHelper.MoveDirection(element).Normalize();
            }
            catch
            {
                lengthVector = element.GetTransform().BasisX.Normalize();
            }

            // A length axis within 0.99 of vertical takes the direct path: a single rotation about
            // the element's own axis.
            if (Math.Abs(lengthVector.Z) > 0.99)
            {
                var neutralDirection = RevitHelper.GetNeutralDirection(element).Normalize();
                // A dot product within 0.0001 of 1 counts as aligned, so nothing is rotated.
                if (Math.Abs(neutralDirection.DotProduct(targetNeutralDirection) - 1) < 0.0001)
                {
                    return;
                }

                // AngleTo is unsigned (0 to π), so the sense of the turn is unknown. The code
                // tries +angle first and checks the result.
                var angle = neutralDirection.AngleTo(targetNeutralDirection);
                var origin = element.GetTransform().Origin;
                var axis = Line.CreateBound(origin, origin + lengthVector);
                ElementTransformUtils.RotateElement(_doc, element.Id, axis, angle);
                _doc.Regenerate();

                neutralDirection = RevitHelper.GetNeutralDirection(element).Normalize();
                if (Math.Abs(neutralDirection.DotProduct(targetNeutralDirection) - 1) > 0.0001)
                {
                    // If +angle missed, −2·angle lands on −angle from the original pose. For
                    // example, +90° becomes −90°.
                    ElementTransformUtils.RotateElement(_doc, element.Id, axis, -2.0 * angle);
                    _doc.Regenerate();
                }

                return;
            }

            // Sweeps one degree at a time (π/180 radians) about the current X axis, then Y, then
            // Z, up to 1080 steps in all. It stops at the first pose where the directions agree. A
            // full 360° turn about one axis ends back at the starting pose before the next axis is
            // tried.
            for (var axisIndex = 0; axisIndex < 3; axisIndex++)
            {
                for (var degree = 1; degree <= 360; degree++)
                {
                    if (Math.Abs(RevitHelper.GetNeutralDirection(element).Normalize()
                                    .DotProduct(targetNeutralDirection) - 1) < 0.0001)
                    {
                        return;
                    }

                    // The basis is re-read on every step because each rotation changes the
                    // instance transform.
                    var transform = element.GetTransform();
                    var axisVector = axisIndex == 0
                        ? transform.BasisX
                        : axisIndex == 1 ? transform.BasisY : transform.BasisZ;
                    var axis = Line.CreateBound(transform.Origin, transform.Origin + axisVector);

                    ElementTransformUtils.RotateElement(_doc, element.Id, axis, 0.017453292519943295);
                    _doc.Regenerate();
                }
            }
        }

        /// <summary>
        ///     Same one-degree axis sweep as <see cref="NeutralRotateManager" />,
        ///     driven by the electrical face normal.
        /// </summary>
        private void ElectricalRotateManager(XYZ targetElectricalDirection, FamilyInstance element)
        {
            if (targetElectricalDirection == null)
            {
                return;
            }

            targetElectricalDirection = targetElectricalDirection.Normalize();

            // The same sweep is used for the electrical direction. Here the vertical shortcut is
            // not used, and GetElectricalDirection is re-read after each step.
            for (var axisIndex = 0; axisIndex < 3; axisIndex++)
            {
                for (var degree = 1; degree <= 360; degree++)
                {
                    if (Math.Abs(GetElectricalDirection(element).Normalize()
                                    .DotProduct(targetElectricalDirection) - 1) < 0.0001)
                    {
                        return;
                    }

                    var transform = element.GetTransform();
                    var axisVector = axisIndex == 0
                        ? transform.BasisX
                        : axisIndex == 1 ? transform.BasisY : transform.BasisZ;
                    var axis = Line.CreateBound(transform.Origin, transform.Origin + axisVector);

                    ElementTransformUtils.RotateElement(_doc, element.Id, axis, 0.017453292519943295);
                    _doc.Regenerate();
                }
            }
        }

        /// <summary>
        ///     Finds the planar face with area 0.001217206821997 in the element's
        ///     instance geometry solids and returns its normal.
        /// </summary>
        private static XYZ GetElectricalDirection(Element element)
        {
            // XYZ.Zero is the result for a null element, for missing geometry or when no face
            // matches.
            var direction = XYZ.Zero;
            if (element == null)
            {
                return direction;
            }

            // Default Options are used, and only GeometryInstance children are searched. Solids
            // placed directly in the element's geometry are not examined.
            var options = new Options();
            var geoElement = element.get_Geometry(options);
            if (geoElement == null)
            {
                return direction;
            }

            foreach (var geoObj in geoElement)
            {
                if (!(geoObj is GeometryInstance geoInstance))
                {
                    continue;
                }

                foreach (var geometryObject in geoInstance.GetInstanceGeometry())
                {
                    if (!(geometryObject is Solid solidBody))
                    {
                        continue;
                    }

                    foreach (Face face in solidBody.Faces)
                    {
                        // Areas are rounded to 12 decimals before comparing, so tiny
                        // floating-point differences still match.
                        if (Math.Round(face.Area, 12) != Math.Round(BusbarDirectionAreas.Electrical, 12))
                        {
                            continue;
                        }

                        // The first matching planar face wins; a matching face that is not planar
                        // is passed over.
                        if (face is PlanarFace planarFace)
                        {
                            return planarFace.FaceNormal;
                        }
                    }
                }
            }

            return direction;
        }
    }

    /// <summary>
    /// Pairs the reference element with the midpoint taken before the swap, so MakeSwitch can move
    /// it back afterwards.
    /// </summary>
    public class RefElementInformations
    {
        public Element Element { get; set; }
        public XYZ MidPoint { get; set; }
    }
}
