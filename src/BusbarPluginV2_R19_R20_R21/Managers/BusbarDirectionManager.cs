/*
 * Walks one connected busbar line in a Revit model, starting from a chosen element, and flips
 * current-direction and neutral parameters so that each element agrees with the neighbour it is
 * reached from. It then numbers the line. ChangeDirection drives the order. GeneralPreperations
 * finds the starting element, gathers and checks the line, and snapshots each element's parameters
 * and per-connector face directions into BusbarDirectionInfoBag records. A starter is then chosen
 * according to the mode. StartChanges corrects elements one neighbour at a time inside a
 * transaction, and SettingParametersIntoLine writes part, reference and position numbers in a
 * second one. The shared stopProcess flag ends the run as soon as any stage sets it.
 */
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Run state such as the counters, the bag list and stopProcess is never reset in this class.
    /// Calling ChangeDirection twice on the same instance would append a second set of bags and
    /// continue numbering from where the first run stopped, so each instance serves a single run.
    /// </summary>
    public class BusbarDirectionManager
    {
        #region Mark #2 - Change Variable e.g. Name, Value, etc.

        /// <summary>
        /// These three values are used only as arguments to GetFaceDirectionByArea. MainFaceArea is
        /// passed alone, with null as the second value, and the two neutral values are always
        /// passed together. GetInformations and RefreshSingleElementInfo make identical calls with
        /// them, so a change here must keep both places in step.
        /// </summary>
        private const double MainFaceArea = 0.001217206821997;
        private const double NeutralFaceArea = 0.000845282515275903;
        private const double NeutralFaceArea2 = 0.000717594027780672;

        /// <summary>
        /// Holds the whole line as returned by GetAllConnectedElements for the starting element.
        /// GeneralPreperations replaces the list, and every later stage reads it.
        /// </summary>
        List<Element> LineElements = new ();
        /// <summary>
        /// Holds one bag per element of LineElements, added in that list's order by
        /// GetInformations. The walk in StartChanges looks bags up by ElementId, and
        /// SettingParametersIntoLine reorders them by part number.
        /// </summary>
        List<BusbarDirectionInfoBag> LineElementInformations = new ();
        Document doc;
        UIDocument uidoc;
        /// <summary>
        /// Holds the next part number to hand out. The starter takes 1, and every other element
        /// takes the next value the first time the walk reaches it.
        /// </summary>
        int PartNumberCount = 1;
        /// <summary>
        /// Holds the next reference number; it advances only when an element's parameter set
        /// differs from every earlier one in part-number order.
        /// </summary>
        int ReferenceNumberCount = 1;
        /// <summary>
        /// Set by a constructor and may be replaced by DetermineStarterElement or
        /// SetUserDefinedElectricalStarter. If it is null, or it has no bag in
        /// LineElementInformations, StartChanges does nothing.
        /// </summary>
        Element StarterElement;
        DirectionModifyWorkingFor DirectionModifyWorkingFor;
        /// <summary>
        /// Set by any stage that cancels or rejects the line. ChangeDirection, GetInformations and
        /// both starter-selection methods check it before doing more work.
        /// </summary>
        bool stopProcess = false;

        /// <summary>
        /// With this overload StarterElement stays null. In Current_Direction mode
        /// GeneralPreperations therefore stops at once; the other modes ask the user to pick an
        /// element.
        /// </summary>
        public BusbarDirectionManager(Document document, UIDocument uIDocument, DirectionModifyWorkingFor directionModifyWorkingFor)
        {
            doc = document;
            uidoc = uIDocument;
            DirectionModifyWorkingFor = directionModifyWorkingFor;
        }

        /// <summary>
        /// The passed element becomes the starting element only in Current_Direction mode. In the
        /// other modes the user is asked to pick, and the starter-selection step then replaces
        /// StarterElement.
        /// </summary>
        public BusbarDirectionManager(Document document, UIDocument uIDocument, DirectionModifyWorkingFor directionModifyWorkingFor, Element StarterElement)
        {
            doc = document;
            uidoc = uIDocument;
            DirectionModifyWorkingFor = directionModifyWorkingFor;
            this.StarterElement = StarterElement;
        }

        /// <summary>
        /// When elementPreSelected is true, both pick prompts are skipped.
        /// SetUserDefinedElectricalStarter then validates the passed element directly and
        /// suppresses its warning dialogs, so rejections end the run silently.
        /// </summary>
        public BusbarDirectionManager(Document document, UIDocument uIDocument, DirectionModifyWorkingFor directionModifyWorkingFor, Element preSelectedElement, bool elementPreSelected)
        {
            doc = document;
            uidoc = uIDocument;
            DirectionModifyWorkingFor = directionModifyWorkingFor;
            StarterElement = preSelectedElement;
            _elementPreSelected = elementPreSelected;
        }

        /// <summary>
        /// Read only in StartChanges, and only in Neutral_Direction mode, where it decides whether
        /// the user is asked how to treat the picked element's neutral value.
        /// </summary>
        public bool PromptForNeutralFlipChoice { get; set; }

        /// <summary>
        /// Set to the element the line was gathered from. In Neutral_Direction mode StartChanges
        /// uses it as the element whose neutral value the user chooses; if it is null, the starter
        /// is used instead.
        /// </summary>
        Element _userPickedElement = null;

        /// <summary>
        /// Returns the custom value cached in the bag for one leg, not the current value on the
        /// element. Any value outside the four legs yields 0.
        /// </summary>
        private static double GetCustomFromBag(BusbarDirectionInfoBag info, LegId leg)
        {
            switch (leg)
            {
                case LegId.O: return info.O_Custom;
                case LegId.C: return info.C_Custom;
                case LegId.AO: return info.AO_Custom;
                case LegId.AC: return info.AC_Custom;
                default: return 0;
            }
        }

        /// <summary>
        /// Returns the special-edition flag cached in the bag for one leg, again from the snapshot
        /// rather than the element. Any value outside the four legs yields 0.
        /// </summary>
        private static int GetSpecialFlagFromBag(BusbarDirectionInfoBag info, LegId leg)
        {
            switch (leg)
            {
                case LegId.O: return info.Special_Edition_O;
                case LegId.C: return info.Special_Edition_C;
                case LegId.AO: return info.Special_Edition_AO;
                case LegId.AC: return info.Special_Edition_AC;
                default: return 0;
            }
        }

        /// <summary>
        /// Maps a leg to the parameter that stores its custom value. It throws for any value other
        /// than the four legs, so DoSwap fails loudly rather than writing to the wrong parameter.
        /// </summary>
        private static BusbarParameter CustomParamOf(LegId leg)
        {
            switch (leg)
            {
                case LegId.O: return BusbarParameter.OCustom;
                case LegId.C: return BusbarParameter.CCustom;
                case LegId.AO: return BusbarParameter.AOCustom;
                case LegId.AC: return BusbarParameter.ACCustom;
                default: throw new System.ArgumentOutOfRangeException(nameof(leg));
            }
        }

        /// <summary>
        /// Maps a leg to its special-edition flag parameter, throwing for any value other than the
        /// four legs.
        /// </summary>
        private static BusbarParameter SpecialParamOf(LegId leg)
        {
            switch (leg)
            {
                case LegId.O: return BusbarParameter.SpecialEditionO;
                case LegId.C: return BusbarParameter.SpecialEditionC;
                case LegId.AO: return BusbarParameter.SpecialEditionAO;
                case LegId.AC: return BusbarParameter.SpecialEditionAC;
                default: throw new System.ArgumentOutOfRangeException(nameof(leg));
            }
        }

        /// <summary>
        /// Legs are swapped in fixed pairs: O with C, and AO with AC.
        /// </summary>
        private enum LegId { O, C, AO, AC }

        /// <summary>
        /// Runs on an element the walk has just corrected. If any special-edition flag is 1 and
        /// ElectricCurrentDirection now differs from FirstElectricalValue read when the bag was
        /// built, the custom values and flags of one leg pair are exchanged. Example:
        /// Special_Edition_O = 1, FirstElectricalValue = 0, and the walk flipped the parameter to
        /// 1, so the O and C customs and flags swap. If the direction did not change, nothing is
        /// written.
        /// </summary>
        private void SpecialLegController(BusbarDirectionInfoBag busbarDirectionInfo)
        {
            #region local special methods
            // The O/C pair takes priority. When O or C is flagged, AO/AC is left alone even if it
            // is flagged too.
            void SpecialLegChanger(BusbarDirectionInfoBag elementInfo)
            {
                if (elementInfo.Special_Edition_O == 1 || elementInfo.Special_Edition_C == 1)
                {
                    DoSwap(elementInfo, LegId.O, LegId.C);
                }
                else if (elementInfo.Special_Edition_AO == 1 || elementInfo.Special_Edition_AC == 1)
                {
                    DoSwap(elementInfo, LegId.AO, LegId.AC);
                }
            }
            #endregion
            #region Local special methods

            // Only a flag value of exactly 1 counts; any other value is treated as unflagged.
            bool DoesFamilyHasSpecialLeg(BusbarDirectionInfoBag busbarDirectionInfoBag)
            {
                return (busbarDirectionInfoBag.Special_Edition_O == 1 || busbarDirectionInfoBag.Special_Edition_C == 1 || busbarDirectionInfoBag.Special_Edition_AC == 1 || busbarDirectionInfoBag.Special_Edition_AO == 1);
            }

            // Reads both legs before writing either, so each value crosses to the other leg
            // instead of one overwriting the other. The values come from the bag snapshot taken in
            // GetInformations, and the bag is not updated here. SettingParametersIntoLine re-reads
            // these parameters later.
            void DoSwap(BusbarDirectionInfoBag info, LegId leg1, LegId leg2)
            {
                double c1 = GetCustomFromBag(info, leg1);
                double c2 = GetCustomFromBag(info, leg2);
                int s1 = GetSpecialFlagFromBag(info, leg1);
                int s2 = GetSpecialFlagFromBag(info, leg2);

                info.Element.Write(CustomParamOf(leg2), c1);
                info.Element.Write(CustomParamOf(leg1), c2);

                info.Element.Write(SpecialParamOf(leg2), s1);
                info.Element.Write(SpecialParamOf(leg1), s2);

                // Regenerates so the swapped values are applied in the model before later reads of
                // the same element.
                doc.Regenerate();
            }

            #endregion

            if (DoesFamilyHasSpecialLeg(busbarDirectionInfo))
            {
                bool elbowValueCrossCheckCondition = false;

                Parameter electricalParameter = busbarDirectionInfo.Element.Get(BusbarParameter.ElectricCurrentDirection);
                // If the element has no ElectricCurrentDirection parameter, no swap happens.
                if (electricalParameter != null && busbarDirectionInfo.FirstElectricalValue != electricalParameter.AsInteger())
                    elbowValueCrossCheckCondition = true;

                if (elbowValueCrossCheckCondition)
                    SpecialLegChanger(busbarDirectionInfo);
            }
        }
        /// <summary>
        /// Regenerates, then re-reads the three direction parameters and rebuilds the connector
        /// list with fresh face directions, because a flipped parameter can move those faces.
        /// Custom values, dimensions and flags are not re-read. The old BusbarConnectorInfo objects
        /// are dropped by Clear, so callers holding one must look the connector pair up again
        /// afterwards, as StartChanges does.
        /// </summary>
        private void RefreshSingleElementInfo(BusbarDirectionInfoBag infoBag)
        {
            doc.Regenerate();
            infoBag.ElectricalVal = infoBag.Element.Read<int>(BusbarParameter.ElectricCurrentDirection);
            infoBag.Elbow_ElectricalVal = infoBag.Element.Read<int>(BusbarParameter.ElbowCurrentDirection);
            infoBag.NeutralValue = infoBag.Element.Read<int>(BusbarParameter.NeutralInside);

            infoBag.BusbarConnectorInfos.Clear();
            foreach (Connector connector in infoBag.Element.GetConnectors())
            {
                // These four calls must match the ones in GetInformations; otherwise refreshed
                // directions would not be comparable with directions cached for neighbours.
                XYZ elDir = infoBag.Element.GetFaceDirectionByArea(MainFaceArea, null, connector, false);
                XYZ elDirPoint = infoBag.Element.GetFaceDirectionByArea(MainFaceArea, null, connector, true);
                XYZ neutralDir = infoBag.Element.GetFaceDirectionByArea(NeutralFaceArea, NeutralFaceArea2, connector, false);
                XYZ neutralDirPoint = infoBag.Element.GetFaceDirectionByArea(NeutralFaceArea, NeutralFaceArea2, connector, true);

                BusbarConnectorInfo connectorInfo = new()
                {
                    Id = connector.Id,
                    Connector = connector,
                    ClosestElectricalDirection = elDir,
                    ClosestElectricalDirectionPoint = elDirPoint,
                    ClosestNeutralDirection = neutralDir,
                    ClosestNeutralDirectionPoint = neutralDirPoint
                };
                infoBag.BusbarConnectorInfos.Add(connectorInfo);
            }
        }
        /// <summary>
        /// Runs the preparation stages in order: resolve the starting element, gather the line,
        /// check that every element belongs to the plug-in, reject unsupported elements, then build
        /// the bags. Each step returns early once stopProcess is set, so a failed check leaves
        /// LineElementInformations empty.
        /// </summary>
        private void GeneralPreperations()
        {
            Element element = null;

            if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Current_Direction || _elementPreSelected)
            {
                // The starting element is already known (pre-selected or
                // passed in by the caller).
                element = StarterElement;
            }
            else
            {
                // Any exception from PickObject, including the one raised when the user presses
                // Esc, is caught below and ends the run without a message.
                VELVERENDialog.ShowInfo("Please Select Busbar Line!", "Information");
                try
                {
                    Reference userRef = uidoc.Selection.PickObject(ObjectType.Element, "Please Select the Element for Current Direction Method");
                    element = doc.GetElement(userRef);
                }
                catch
                {
                    stopProcess = true;
                    return;
                }
            }

            if (element == null)
            {
                stopProcess = true;
                return;
            }

            // Remembered so that StartChanges can offer the neutral choice for this element even
            // after DetermineStarterElement has replaced StarterElement.
            _userPickedElement = element;
            // The whole line is gathered from this one element; a null or empty result stops the
            // run with no message.
            LineElements = element.GetAllConnectedElements(true);
            if (LineElements == null || LineElements.Count == 0){
                stopProcess = true;
                return;
            }


            // Any stop raised by ControlingAllElements produces this single warning.
            // ProcessController shows its own messages, so no second warning follows it.
            ControlingAllElements();
            if (stopProcess)
            {
                VELVERENDialog.ShowWarning("Inside your busbar routing there is an element which wasn't created from VELVEREN Busbar Plug-In!", "Warning");
                return;
            }

            ProcessController(LineElements);
            if (!stopProcess)
                GetInformations();
        }
        /// <summary>
        /// Checks each element of the line and stops at the first one that fails. A family instance
        /// must pass IsOurElementByNameOrGroup. A Duct must have a non-empty name accepted by
        /// IsProductGroupOurs. Any other element has an empty name here and stops the run. Null or
        /// invalid elements are skipped. An exception is reported and the loop moves on to the next
        /// element.
        /// </summary>
        private void ControlingAllElements()
        {
            foreach (Element element in LineElements)
            {
                if (element != null && element.IsValidObject)
                {

                    try
                    {
                        if (element.IsElementFamilyInstance())
                        {
                            if (!element.IsOurElementByNameOrGroup())
                            {
                                stopProcess = true; 
                                return;
                            }
                            
                        }
                        else
                        {
                            // Only a Duct supplies a name, so every other non-family element falls
                            // into the empty-name branch below.
                            string elementName = string.Empty;
                            if (element is Duct duct)
                                elementName = duct.Name;
                            if (!string.IsNullOrEmpty(elementName))
                            {
                                if (!RevitHelper.IsProductGroupOurs(elementName))
                                {
                                    stopProcess = true; 
                                    return;
                                }
                            }
                            else
                            {
                                stopProcess = true;
                                return;
                            }
                        }
                    }
                    catch (System.Exception ex8)
                    {
                        // After the report the check continues with the next element, so the
                        // element that threw is neither accepted nor rejected.
                        VELVERENDialog.ShowErrorWithReport(ex8, ex8.Message, "Direction Manager Error", "ControlingAllElements", errorCode: "BBP-RVT-003");
                    }

                }

            }
        }
        /// <summary>
        /// Builds one bag per line element from its parameters and connectors. This is the state
        /// the walk reads and updates.
        /// </summary>
        private void GetInformations()
        {
            // Sets how many arrivals the walk makes through an element before moving on from it.
            // An element with 2 connectors gets 1, so the walk continues from it at once. An
            // element with 3 or more connectors gets 2, so the first arrival leaves the walk where
            // it was, and the element is later picked up by the fallback search in StartChanges.
            int UsageCount(int connectorCount)
            {
                if (connectorCount > 2)
                    return 2;
                else
                    return 1;
            }
            if (stopProcess)
                return;

            foreach (Element element in LineElements)
            {
                List<Connector> connectors = element.GetConnectors();
                // The cast to FamilyInstance relies on ProcessController having stopped the run
                // for any element that is not one. FirstElectricalValue and ElectricalVal start
                // out equal, but only ElectricalVal is refreshed later; FirstElectricalValue keeps
                // the pre-run value that SpecialLegController compares against.
                BusbarDirectionInfoBag bag = new()
                {
                    Element = element,
                    ElementId = element.Id,
                    FamilySymbolName = ((FamilyInstance)element).Symbol.FamilyName,

                    DirectionWasCorrected = false,
                    Ref = element.Read<string>(BusbarParameter.Ref),

                    G_ProductTypeId = element.Read<int>(BusbarParameter.GProductTypeId),
                    Special_Edition_O = element.Read<int>(BusbarParameter.SpecialEditionO),
                    Special_Edition_C = element.Read<int>(BusbarParameter.SpecialEditionC),
                    Special_Edition_AO = element.Read<int>(BusbarParameter.SpecialEditionAO),
                    Special_Edition_AC = element.Read<int>(BusbarParameter.SpecialEditionAC),
                    NeutralValue = element.Read<int>(BusbarParameter.NeutralInside),
                    FirstElectricalValue = element.Read<int>(BusbarParameter.ElectricCurrentDirection),
                    ElectricalVal = element.Read<int>(BusbarParameter.ElectricCurrentDirection),
                    Elbow_ElectricalVal = element.Read<int>(BusbarParameter.ElbowCurrentDirection),
                    ConnectorCount = element.GetConnectors().Count(),
                    EmptyConnectorCount = element.GetOpenConnectors().Count(),
                    UsageCount = UsageCount(element.GetConnectors().Count()),

                    O_Custom = element.Read<double>(BusbarParameter.OCustom),
                    C_Custom = element.Read<double>(BusbarParameter.CCustom),
                    AO_Custom = element.Read<double>(BusbarParameter.AOCustom),
                    AC_Custom = element.Read<double>(BusbarParameter.ACCustom),

                    A = element.Read<double>(BusbarParameter.A),
                    A1 = element.Read<double>(BusbarParameter.A1),
                    B = element.Read<double>(BusbarParameter.B),
                    B1 = element.Read<double>(BusbarParameter.B1),
                    C = element.Read<double>(BusbarParameter.C),
                    H = element.Read<double>(BusbarParameter.H),
                    O_Dimen = element.Read<double>(BusbarParameter.ODimen),
                    C_Dimen = element.Read<double>(BusbarParameter.CDimen),
                    D_RotationAngle = element.Read<double>(BusbarParameter.DRotationAngle),
                    G_Mark = element.Read<string>(BusbarParameter.GMark),
                    AC = element.Read<double>(BusbarParameter.AC),
                    AO = element.Read<double>(BusbarParameter.AO),
                    Angle1_Custom = element.Read<double>(BusbarParameter.Angle1Custom),
                    Angle2_Custom = element.Read<double>(BusbarParameter.Angle2Custom),
                    O_Dim = element.Read<double>(BusbarParameter.ODim),
                    C_Dim = element.Read<double>(BusbarParameter.CDim)
                };

                // Stores the Connector objects themselves, because the walk matches elements by
                // calling IsConnectedTo on these stored connectors.
                foreach (Connector connector in connectors)
                {
                    XYZ elDir = element.GetFaceDirectionByArea(MainFaceArea, null, connector, false);
                    XYZ elDirPoint = element.GetFaceDirectionByArea(MainFaceArea, null, connector, true);
                    XYZ neutralDir = element.GetFaceDirectionByArea(NeutralFaceArea, NeutralFaceArea2, connector, false);
                    XYZ neutralDirPoint = element.GetFaceDirectionByArea(NeutralFaceArea, NeutralFaceArea2, connector, true);

                    BusbarConnectorInfo connectorInfo = new()
                    {
                        Id = connector.Id,
                        ClosestElectricalDirection = elDir,
                        ClosestElectricalDirectionPoint = elDirPoint,
                        ClosestNeutralDirection = neutralDir,
                        ClosestNeutralDirectionPoint = neutralDirPoint,
                        Connector = connector
                    };
                    bag.BusbarConnectorInfos.Add(connectorInfo);
                }
                LineElementInformations.Add(bag);
            }

        }
        /// <summary>
        /// Stops at the first element that is not a family instance or that
        /// ElementIsTransitionAngle flags, showing a message for that case. This guarantees the
        /// FamilyInstance cast in GetInformations.
        /// </summary>
        private void ProcessController(List<Element> elements)
        {
            for (int i = 0; i < elements.Count(); i++)
            {
                if (!elements[i].IsElementFamilyInstance())
                {
                    VELVERENDialog.ShowInfo("Invalid selection. Please select a line split by the VELVEREN Busbar Plugin.", "Information");
                    stopProcess = true; 
                    return;
                }

                if (elements[i].ElementIsTransitionAngle())
                {
                    VELVERENDialog.ShowInfo("Transition Angle element detected. Please remove it before proceeding.", "Information");
                    stopProcess = true; 
                    return;
                }
            }
        }
        /// <summary>
        /// Writes to every parameter named LineId, since an element can carry several with the same
        /// name. Read-only ones are skipped, and a failing Set is ignored so that the other
        /// parameters still get the value.
        /// </summary>
        private static void WriteLineIdToAll(Element element, string lineId)
        {
            foreach (Parameter p in element.GetParameters("LineId"))
            {
                if (p != null && !p.IsReadOnly)
                {
                    try { p.Set(lineId); } catch { }
                }
            }
        }
        /// <summary>
        /// Writes the value through the Write helper and then to every parameter sharing that API
        /// name. String parameters get the text; integer parameters get it only if it parses.
        /// Example: "3" sets an integer parameter to 3, while "3A" leaves integer parameters
        /// unchanged. A null element or value writes nothing.
        /// </summary>
        private static void WriteToAll(Element element, BusbarParameter p, string value)
        {
            if (element == null || value == null) return;
            element.Write(p, value);
            foreach (Parameter prm in element.GetParameters(p.ApiName()))
            {
                if (prm != null && !prm.IsReadOnly)
                {
                    try
                    {
                        if (prm.StorageType == StorageType.String)
                            prm.Set(value);
                        else if (prm.StorageType == StorageType.Integer && int.TryParse(value, out int iv))
                            prm.Set(iv);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Starts the transaction object that StartChanges already committed, and numbers the whole
        /// line within it.
        /// </summary>
        private void SettingParametersIntoLine(Transaction transaction)
        {
            transaction.Start();
            doc.Regenerate();

            // True only for Electrical_Direction and Neutral_Direction; Current_Direction runs
            // write no LineId.
            bool isCurrentDirectionMode = DirectionModifyWorkingFor == DirectionModifyWorkingFor.Electrical_Direction
                                       || DirectionModifyWorkingFor == DirectionModifyWorkingFor.Neutral_Direction;

            // One GUID is shared by every element written in this run, which marks them all as the
            // same line.
            string lineIdForCurrentDirectionRun = isCurrentDirectionMode ? System.Guid.NewGuid().ToString() : null;

            List<BusbarDirectionInfoBag> distinctRecords = new();

            // Sorts numerically so that part "10" follows "9" rather than "1". Every bag must hold
            // a numeric Part_Number from the walk by this point, because int.Parse throws on null.
            LineElementInformations = LineElementInformations.OrderBy(x => int.Parse(x.Part_Number)).ToList();

            // This if governs only the foreach that follows; the region markers do not change
            // that. Neutral_Direction skips the re-read because the walk in that mode never calls
            // SpecialLegController, so the snapshot from GetInformations still holds.
            if (DirectionModifyWorkingFor != DirectionModifyWorkingFor.Neutral_Direction)
                #region Refresh the Bag

                foreach (BusbarDirectionInfoBag info in LineElementInformations)
                {
                    info.Ref = info.Element.Read<string>(BusbarParameter.Ref);
                    info.Special_Edition_O = info.Element.Read<int>(BusbarParameter.SpecialEditionO);
                    info.Special_Edition_C = info.Element.Read<int>(BusbarParameter.SpecialEditionC);
                    info.Special_Edition_AO = info.Element.Read<int>(BusbarParameter.SpecialEditionAO);
                    info.Special_Edition_AC = info.Element.Read<int>(BusbarParameter.SpecialEditionAC);
                    info.O_Custom = info.Element.Read<double>(BusbarParameter.OCustom);
                    info.C_Custom = info.Element.Read<double>(BusbarParameter.CCustom);
                    info.AO_Custom = info.Element.Read<double>(BusbarParameter.AOCustom);
                    info.AC_Custom = info.Element.Read<double>(BusbarParameter.ACCustom);
                    info.A = info.Element.Read<double>(BusbarParameter.A);
                    info.A1 = info.Element.Read<double>(BusbarParameter.A1);
                    info.B = info.Element.Read<double>(BusbarParameter.B);
                    info.B1 = info.Element.Read<double>(BusbarParameter.B1);
                    info.C = info.Element.Read<double>(BusbarParameter.C);
                    info.H = info.Element.Read<double>(BusbarParameter.H);
                    info.O_Dimen = info.Element.Read<double>(BusbarParameter.ODimen);
                    info.C_Dimen = info.Element.Read<double>(BusbarParameter.CDimen);
                    info.D_RotationAngle = info.Element.Read<double>(BusbarParameter.DRotationAngle);
                    info.G_Mark = info.Element.Read<string>(BusbarParameter.GMark);
                    info.AC = info.Element.Read<double>(BusbarParameter.AC);
                    info.AO = info.Element.Read<double>(BusbarParameter.AO);
                    info.Angle1_Custom = info.Element.Read<double>(BusbarParameter.Angle1Custom);
                    info.Angle2_Custom = info.Element.Read<double>(BusbarParameter.Angle2Custom);
                    info.O_Dim = info.Element.Read<double>(BusbarParameter.ODim);
                    info.C_Dim = info.Element.Read<double>(BusbarParameter.CDim);
                }

                #endregion
            doc.Regenerate();

            // Progress covers 0.88 to 0.96 for the numbering loop. With four bags the reported
            // values are 0.88, 0.90, 0.92 and 0.94.
            ReportProgress(0.88);

            int writeIdx = 0;
            foreach (BusbarDirectionInfoBag busbarElement in LineElementInformations)
            {
                ReportProgress(0.88 + 0.08 * writeIdx++ / LineElementInformations.Count);
                // An element reuses the reference number of the first earlier element, in part
                // order, whose Ref, G_Mark and nine dimensions are equal. Doubles are compared
                // exactly. Example: if parts 1 and 3 match and part 2 differs, they get references
                // 1, 2 and 1.
                BusbarDirectionInfoBag? foundFromBefore = distinctRecords.FirstOrDefault(p =>
                       p.Ref.Equals(busbarElement.Ref)
                    && p.G_Mark.Equals(busbarElement.G_Mark)
                    && p.A.Equals(busbarElement.A) && p.B.Equals(busbarElement.B) && p.C.Equals(busbarElement.C)
                    && p.A1.Equals(busbarElement.A1) && p.B1.Equals(busbarElement.B1) && p.H.Equals(busbarElement.H)
                    && p.O_Dimen.Equals(busbarElement.O_Dimen) && p.C_Dimen.Equals(busbarElement.C_Dimen)
                    && p.D_RotationAngle.Equals(busbarElement.D_RotationAngle));

                if (foundFromBefore != null)
                    busbarElement.ReferenceNumber = foundFromBefore.ReferenceNumber;
                else
                {
                    busbarElement.ReferenceNumber = ReferenceNumberCount;
                    distinctRecords.Add(busbarElement);
                    ReferenceNumberCount++;
                }

                // Write part number, reference number and position.
                WriteToAll(busbarElement.Element, BusbarParameter.VelverenPcn, busbarElement.Part_Number);
                // ReferenceNumber goes only through Write, while Position receives the same number
                // through WriteToAll, so same-named duplicate Position parameters also receive it.
                busbarElement.Element.Write(BusbarParameter.ReferenceNumber, busbarElement.ReferenceNumber.ToString());
                WriteToAll(busbarElement.Element, BusbarParameter.Position, busbarElement.ReferenceNumber.ToString());

                // Line identifier for electrical and neutral direction runs only.
                if (isCurrentDirectionMode)
                    WriteLineIdToAll(busbarElement.Element, lineIdForCurrentDirectionRun);
            }

            doc.Regenerate();
            ReportProgress(0.96); // part/position writes done

            // Commits all numbering writes together; the walk's changes were committed earlier in
            // their own transaction.
            transaction.Commit();
        }
        #endregion

        #region Mark #3 - Write Important Methods

        /// <summary>
        /// Treats a null direction on either side as aligned, so a missing face never triggers a
        /// flip. Otherwise both vectors pass through ModifyPoint and are compared with Revit's
        /// tolerance; opposite vectors return false, and the caller then flips a parameter.
        /// </summary>
        static bool DirAligned(XYZ a, XYZ b)
        {
            if (a == null || b == null) return true;
            return a.ModifyPoint().IsAlmostEqualTo(b.ModifyPoint());
        }

        // Progress reporting is only active when the caller set a range.
        double? _progressFrom, _progressTo;
        /// <summary>
        /// Until this is called, ReportProgress reports nothing.
        /// </summary>
        public void SetProgressRange(double from, double to) { _progressFrom = from; _progressTo = to; }
        void ReportProgress(double fraction)
        {
            // Passes the run's range together with a fraction between 0 and 1; the stages report
            // at fixed points from 0.03 up to 1.00.
            if (_progressFrom != null) CursorBadge.Report(_progressFrom.Value, _progressTo.Value, fraction);
        }
        /// <summary>
        /// Set only by the constructor that takes elementPreSelected.
        /// </summary>
        bool _elementPreSelected = false;

        /// <summary>
        /// Entry point. GeneralPreperations must run first, because starter selection reads
        /// LineElements and StartChanges reads LineElementInformations. Neutral_Direction and
        /// Current_Direction pick the starter automatically, while Electrical_Direction validates
        /// the user's choice. StartChanges is not guarded by stopProcess here; it returns without
        /// changes only when StarterElement is null or has no bag.
        /// </summary>
        public void ChangeDirection()
        {
            GeneralPreperations();
            if (stopProcess)
                return;

            if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Neutral_Direction)
                DetermineStarterElement();
            else if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Electrical_Direction)
                SetUserDefinedElectricalStarter();
            else if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Current_Direction) 
                DetermineStarterElement();

            StartChanges();
        }

        /// <summary>
        /// Picks the starter by priority. The first element whose family name contains
        /// "Transformer" wins and ends the scan. Otherwise the first "Panel" element is used, and
        /// failing that the first element with an open connector. Example: for the line panel,
        /// open-ended straight, transformer, the transformer is chosen. If all three are null,
        /// StarterElement becomes null and StartChanges does nothing.
        /// </summary>
        private void DetermineStarterElement()
        {
            if (stopProcess)
                return;

            if (LineElements == null || LineElements.Count == 0)
            {
                return;
            }

            Element transformerElement = null;
            Element panelElement = null;
            Element openConnectorElement = null;

            foreach (Element element in LineElements)
            {
                if (element is FamilyInstance inst)
                {
                    string fn = inst.Symbol.FamilyName;
                    if (fn.Contains("Transformer"))
                    {
                        transformerElement = element;
                        break;
                    }

                    if (fn.Contains("Panel") && panelElement == null)
                        panelElement = element;
                }

                // Checked for every element, family instance or not, until a transformer ends the
                // loop.
                if (openConnectorElement == null && element.GetOpenConnectors().Count > 0)
                    openConnectorElement = element;
            }

            if (transformerElement != null)
                StarterElement = transformerElement;
            else if (panelElement != null)
                StarterElement = panelElement;
            else
                StarterElement = openConnectorElement;
        }

        /// <summary>
        /// Validates the user's starter against the line. The element must belong to LineElements.
        /// If the line holds any transformer, the starter must be a transformer. Otherwise it must
        /// have at least one open connector. Any failure sets stopProcess, with warnings shown only
        /// when the element was picked interactively.
        /// </summary>
        private void SetUserDefinedElectricalStarter()
        {
            if (stopProcess)
                return;

            if (LineElements == null || LineElements.Count == 0)
            {
                stopProcess = true; 
                return;
            }

            Element userSelectedElement;

            if (_elementPreSelected)
            {
                userSelectedElement = StarterElement;
                if (userSelectedElement == null)
                {
                    stopProcess = true;
                    return;
                }
            }
            else
            {
                VELVERENDialog.ShowInfo("Please select the Starter Element for Current Direction.", "Information");
                try
                {
                    Reference userReference = uidoc.Selection.PickObject(ObjectType.Element, "Please select the Starter Element for Current Direction.");
                    userSelectedElement = doc.GetElement(userReference);
                }
                catch
                {
                    stopProcess = true;
                    return;
                }
            }

            // Rejects an element picked from a different line, compared by ElementId.
            if (!LineElements.Any(e => e.Id == userSelectedElement.Id))
            {
                if (!_elementPreSelected)
                    VELVERENDialog.ShowWarning("The selected element does not belong to the processed Busbar line!", "Invalid Selection");
                stopProcess = true; 
                return;
            }

            bool lineHasTransformer = LineElements.Any(e =>
                e is FamilyInstance fi && fi.Symbol.FamilyName.Contains("Transformer"));

            // Evaluates to false for any element that is not a FamilyInstance, because the
            // null-conditional chain yields null and the type pattern then fails.
            bool isTransformer = (userSelectedElement as FamilyInstance)?
                .Symbol as ElementType is ElementType selType && selType.FamilyName.Contains("Transformer");

            List<Connector> openConnectors = userSelectedElement.GetOpenConnectors();
            bool hasOpen = openConnectors != null && openConnectors.Count > 0;

            // A transformer on the line overrides the open-end rule, so an open-ended straight is
            // refused whenever a transformer is present.
            if (lineHasTransformer)
            {
                if (isTransformer)
                    StarterElement = userSelectedElement;
                else
                {
                    if (!_elementPreSelected)
                        VELVERENDialog.ShowWarning("This line contains a Transformer connection. You must select the Transformer as the starter.", "Warning");
                    stopProcess = true; 
                    return;
                }
            }
            else
            {
                if (hasOpen)
                    StarterElement = userSelectedElement;
                else
                {
                    if (!_elementPreSelected)
                        VELVERENDialog.ShowInfo("The selected element is located in the middle of the line (no empty connectors).\nPlease select a module with an open end or a Transformer.", "Information");
                    stopProcess = true; 
                    return;
                }
            }
        }
        /// <summary>
        /// Corrects the line in one transaction. The starter is numbered 1 and its own parameters
        /// are set from its connected connector. The walk then moves neighbour by neighbour,
        /// aligning each element's face directions with the connector it was reached through. The
        /// neutral override is applied, the transaction is committed, and numbering runs in a
        /// second transaction.
        /// </summary>
        private void StartChanges()
        {

            if (StarterElement == null)
                return;

            // If the starter has no bag, no transaction is opened and nothing is numbered.
            BusbarDirectionInfoBag starterElementInfos = LineElementInformations.FirstOrDefault(x => x.ElementId == StarterElement.Id);
            if (starterElementInfos != null)
            {
                Transaction transaction = new(doc, "Make Directional Changes");
                transaction.Start();

                List<Connector> starterElementConnectors = starterElementInfos.BusbarConnectorInfos.Select(ed => ed.Connector).ToList();
                starterElementInfos.Part_Number = PartNumberCount.ToString();
                PartNumberCount++;

                // Ask once what to do with the picked element's existing neutral
                // direction value, then apply that decision to the line.
                bool flipNeutralToOpposite = true;
                Element neutralOverrideElement = null;
                int neutralOverrideValue = -1;

                // The question is asked once, before any change, and the answer is applied after
                // the walk.
                if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Neutral_Direction && PromptForNeutralFlipChoice)
                {
                    // Falls back to the starter when no element was picked, for example when the
                    // line came from a pre-selected element that is null.
                    Element pickedElement = _userPickedElement ?? starterElementInfos.Element;
                    Parameter neutralParam = pickedElement.Get(BusbarParameter.NeutralInside);
                    bool hasNeutral = neutralParam != null && neutralParam.StorageType == StorageType.Integer;
                    int currentNeutral = hasNeutral ? neutralParam.AsInteger() : 0;

                    var choice = VELVERENDialog.ShowChoice(
                        $"The selected element's current neutral direction value is '{currentNeutral}'.\n\nUse it as-is, or set it to the opposite before applying it to the rest of the line?",
                        "Neutral Direction",
                        positiveLabel: "Use As-Is",
                        negativeLabel: "Set Opposite",
                        subtitle: "",
                        VELVERENDialog.DialogType.Question);

                    // Only Yes keeps the current value; "Set Opposite" and any other result, such
                    // as closing the dialog, count as opposite.
                    bool keepAsIs = choice == VELVERENDialog.DialogResult.Yes;

                    if (hasNeutral)
                    {
                        // When the parameter exists, the user's chosen value
                        // is enforced on the picked element after the walk.
                        flipNeutralToOpposite = false;
                        neutralOverrideElement = pickedElement;
                        // Example: the current value is 0 and the user chooses "Set Opposite", so
                        // the target is 1 and it is enforced after the walk.
                        neutralOverrideValue = keepAsIs ? currentNeutral : (currentNeutral == 0 ? 1 : 0);
                    }
                    else
                    {
                        // No NeutralInside parameter on the element: decide
                        // whether the starter element gets flipped.
                        flipNeutralToOpposite = !keepAsIs;
                    }
                }

                ReportProgress(0.03); // configuration done
                int connectorCount = starterElementConnectors.Count();
                // Only starters with 2 or 3 connectors get their own correction. With any other
                // count the walk still runs, using the starter's parameters as they are.
                if (connectorCount.Equals(2))
                {
                    // The starter's first connected connector is the side facing the line. An
                    // unconnected starter gets no correction.
                    Connector? connectedConnector = starterElementConnectors.FirstOrDefault(x => x.IsConnected);
                    if (connectedConnector != null)
                    {
                        if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Electrical_Direction || DirectionModifyWorkingFor == DirectionModifyWorkingFor.Current_Direction)
                        {

                            // The connected connector's BasisZ serves as the reference. Example:
                            // BasisZ (1,0,0) against a cached direction (-1,0,0) is not aligned,
                            // so ElectricCurrentDirection 0 becomes 1. The cached direction is
                            // negated instead of re-read, so the walk compares neighbours against
                            // the corrected direction.
                            XYZ basisZ = connectedConnector.CoordinateSystem.BasisZ;

                            BusbarConnectorInfo? busbarConnector = starterElementInfos.BusbarConnectorInfos
                                                                        .FirstOrDefault(x => x.Connector.Id == connectedConnector.Id);
                            
                            if (busbarConnector != null)
                            {
                                if (!DirAligned(basisZ, busbarConnector?.ClosestElectricalDirection))
                                {
                                    busbarConnector.ClosestElectricalDirection = -busbarConnector.ClosestElectricalDirection;

                                    Parameter elParam = starterElementInfos.Element.Get(BusbarParameter.ElectricCurrentDirection);
                                    if (elParam != null && elParam.StorageType == StorageType.Integer)
                                    {
                                        int elValue = elParam.AsInteger();
                                        elParam.Set(elValue == 0 ? 1 : 0);
                                    }
                                    starterElementInfos.DirectionWasCorrected = true;
                                }
                            }


                        }
                        else if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Neutral_Direction)
                        {
                            BusbarConnectorInfo? busbarConnector = starterElementInfos.BusbarConnectorInfos
                                                                        .FirstOrDefault(x => x.Connector.Id == connectedConnector.Id);

                            // In neutral mode the starter is inverted only if the user chose "Set
                            // Opposite" on an element without NeutralInside, or if no choice was
                            // asked for; the cached neutral direction is negated to match.
                            if (flipNeutralToOpposite)
                            {
                                Parameter iNParam = starterElementInfos.Element.Get(BusbarParameter.NeutralInside);
                                if (iNParam != null && iNParam.StorageType == StorageType.Integer)
                                {
                                    int iNValue = iNParam.AsInteger();
                                    iNParam.Set(iNValue == 0 ? 1 : 0);
                                }
                                if (busbarConnector != null)
                                    busbarConnector.ClosestNeutralDirection = -busbarConnector.ClosestNeutralDirection;
                            }
                            starterElementInfos.DirectionWasCorrected = true;
                        }
                    }
                }
                else if (connectorCount.Equals(3))
                {
                    Connector? connectedConnector = starterElementConnectors.FirstOrDefault(x => x.IsConnected);
                    if (connectedConnector != null && (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Electrical_Direction || DirectionModifyWorkingFor == DirectionModifyWorkingFor.Current_Direction))
                    {
                        BusbarConnectorInfo? busbarConnector = starterElementInfos.BusbarConnectorInfos
                                                                        .FirstOrDefault(x => x.Connector.Id == connectedConnector.Id);
                        if (busbarConnector.Id == 3)
                        {
                            Parameter foundSpecialElectricalParameter = starterElementInfos.Element.Get(BusbarParameter.ElectricCurrentDirection);
                            if (foundSpecialElectricalParameter != null && foundSpecialElectricalParameter.StorageType == StorageType.Integer)
                            {
                                foundSpecialElectricalParameter.Set(0);
                            }

                            foundSpecialElectricalParameter = starterElementInfos.Element.Get(BusbarParameter.ElbowCurrentDirection);
                            if (foundSpecialElectricalParameter != null && foundSpecialElectricalParameter.StorageType == StorageType.Integer)
                            {
                                foundSpecialElectricalParameter.Set(0);
                            }

                            busbarConnector.ClosestElectricalDirection = -busbarConnector.ClosestElectricalDirection;
                            starterElementInfos.DirectionWasCorrected = true;
                        }
                        else if (busbarConnector.Id == 2 || busbarConnector.Id == 1)
                        {
                            Parameter foundSpecialElectricalParameter = starterElementInfos.Element.Get(BusbarParameter.ElectricCurrentDirection);
                            if (foundSpecialElectricalParameter != null && foundSpecialElectricalParameter.StorageType == StorageType.Integer)
                            {
                                foundSpecialElectricalParameter.Set(0);
                            }
                            foundSpecialElectricalParameter = starterElementInfos.Element.Get(BusbarParameter.ElbowCurrentDirection);
                            if (foundSpecialElectricalParameter != null && foundSpecialElectricalParameter.StorageType == StorageType.Integer)
                            {
                                foundSpecialElectricalParameter.Set(1);
                            }
                            busbarConnector.ClosestElectricalDirection = -busbarConnector.ClosestElectricalDirection;
                            starterElementInfos.DirectionWasCorrected = true;
                        }
                    }
                    else if (connectedConnector != null && DirectionModifyWorkingFor == DirectionModifyWorkingFor.Neutral_Direction)
                    {
                        BusbarConnectorInfo? busbarConnector = starterElementInfos.BusbarConnectorInfos
                                                                        .FirstOrDefault(x => x.Connector.Id == connectedConnector.Id);

                        if (flipNeutralToOpposite)
                        {
                            Parameter iNParam = starterElementInfos.Element.Get(BusbarParameter.NeutralInside);
                            if (iNParam != null && iNParam.StorageType == StorageType.Integer)
                            {
                                int iNValue = iNParam.AsInteger();
                                iNParam.Set(iNValue == 0 ? 1 : 0);
                            }
                            if (busbarConnector != null)
                                busbarConnector.ClosestNeutralDirection = -busbarConnector.ClosestNeutralDirection;
                        }
                        starterElementInfos.DirectionWasCorrected = true;
                    }
                }

                // Marks the starter as corrected so that the walk never comes back to it as a
                // neighbour.
                BusbarDirectionInfoBag? starterElementInfoBag = LineElementInformations.FirstOrDefault(x => x.ElementId == StarterElement.Id);
                if (starterElementInfoBag != null)
                    starterElementInfoBag.DirectionWasCorrected = true;

                // Each pass either corrects one uncorrected neighbour of the current bag, or jumps
                // to a corrected bag that still has UsageCount above 0 and an uncorrected
                // neighbour. The loop ends when the jump finds no such bag.
                while (starterElementInfoBag != null)
                {
                    // Maps the share of corrected bags into 0.03 to 0.80. Example: 5 of 10
                    // corrected reports 0.03 + 0.77 × 0.5 = 0.415.
                    if (_progressFrom != null && LineElementInformations.Count > 0)
                        ReportProgress(0.03 + 0.77 * LineElementInformations.Count(x => x.DirectionWasCorrected) / LineElementInformations.Count);

                    BusbarDirectionInfoBag? foundedElement = null;
                    // Takes the first uncorrected neighbour in the order
                    // GetDirectlyConnectedElements returns; neighbours that are not in the line's
                    // bags are ignored.
                    foreach (Element ele in starterElementInfoBag.Element.GetDirectlyConnectedElements(allConnectors: true))
                    {
                        BusbarDirectionInfoBag? foundedInfo = LineElementInformations
                                                                                     .FirstOrDefault(x => x.ElementId == ele.Id);
                        if (foundedInfo != null && foundedInfo.DirectionWasCorrected.Equals(false))
                        {
                            foundedElement = foundedInfo;
                            break;
                        }
                    }

                    #region Local Methods
                    if (foundedElement != null)
                    {
                        List<BusbarConnectorInfo> connectors = starterElementInfoBag.BusbarConnectorInfos;
                        List<BusbarConnectorInfo> foundedConnectors = foundedElement.BusbarConnectorInfos;
                        BusbarConnectorInfo? gotConnector = null;
                        BusbarConnectorInfo? foundedConnector = null;
                        // Finds the connector pair joining the two elements. gotConnector is on
                        // the current element, and foundedConnector is the first of the
                        // neighbour's connectors that touches it.
                        foreach (BusbarConnectorInfo fd in foundedConnectors)
                        {
                            bool brkCondition = false;
                            foreach (BusbarConnectorInfo connector in connectors)
                            {
                                if (connector.Connector.IsConnectedTo(fd.Connector))
                                {
                                    gotConnector = connector;
                                    foundedConnector = fd;
                                    brkCondition = true;
                                    break;
                                }
                            }
                            if (brkCondition)
                            {
                                break;
                            }
                        }

                        // If no connected pair is found, no parameter changes, but the neighbour
                        // is still counted, marked and numbered below.
                        if (foundedConnector != null)
                        {
                            try
                            {
                                // Normalises a 3-connector neighbour whose two direction
                                // parameters are both 1 before alignment. Entering through
                                // connector 1 or 2 clears ElbowCurrentDirection; entering through
                                // any other connector clears ElectricCurrentDirection.
                                if (foundedElement.ConnectorCount == 3)
                                {
                                    if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Electrical_Direction || DirectionModifyWorkingFor == DirectionModifyWorkingFor.Current_Direction)
                                    {
                                        if (foundedConnector.Id == 1 || foundedConnector.Id == 2)
                                        {
                                            Parameter elbFoundedSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElbowCurrentDirection);
                                            Parameter elFoundedSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElectricCurrentDirection);
                                            if (elbFoundedSpecialElectricalParameter.AsInteger().Equals(1) && elFoundedSpecialElectricalParameter.AsInteger().Equals(1))
                                            {
                                                elbFoundedSpecialElectricalParameter.Set(0);
                                                doc.Regenerate();
                                                RefreshSingleElementInfo(foundedElement);
                                            }
                                        }
                                        else
                                        {
                                            Parameter elbFoundedSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElbowCurrentDirection);
                                            Parameter elFoundedSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElectricCurrentDirection);
                                            if (elbFoundedSpecialElectricalParameter.AsInteger().Equals(1) && elFoundedSpecialElectricalParameter.AsInteger().Equals(1))
                                            {
                                                elFoundedSpecialElectricalParameter.Set(0);
                                                doc.Regenerate();
                                                RefreshSingleElementInfo(foundedElement);
                                            }
                                        }
                                    }
                                }

                                // In the electrical modes a neighbour entered through connector 1
                                // or 2 has ElectricCurrentDirection flipped if misaligned, and
                                // ElbowCurrentDirection is set to 0 in every case. A neighbour
                                // entered through connector 3 gets ElbowCurrentDirection 1 and
                                // ElectricCurrentDirection 0, but only when misaligned.
                                // Current_Direction runs both this block and the neutral block
                                // below.
                                if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Electrical_Direction || DirectionModifyWorkingFor == DirectionModifyWorkingFor.Current_Direction)
                                {
                                    if (foundedConnector.Id == 1 || foundedConnector.Id == 2)
                                    {
                                        if (!DirAligned(gotConnector?.ClosestElectricalDirection, foundedConnector?.ClosestElectricalDirection))
                                        {
                                            Parameter foundedSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElectricCurrentDirection);
                                            if (foundedSpecialElectricalParameter != null && !foundedSpecialElectricalParameter.IsReadOnly)
                                            {
                                                foundedSpecialElectricalParameter.Set(foundedSpecialElectricalParameter.AsInteger() == 0 ? 1 : 0);
                                            }
                                        }

                                        Parameter foundedElbSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElbowCurrentDirection);
                                        if (foundedElbSpecialElectricalParameter != null && !foundedElbSpecialElectricalParameter.IsReadOnly)
                                        {
                                            foundedElbSpecialElectricalParameter.Set(0);
                                        }
                                    }
                                    else if (foundedConnector.Id == 3)
                                    {
                                        if (!DirAligned(gotConnector?.ClosestElectricalDirection, foundedConnector?.ClosestElectricalDirection))
                                        {
                                            Parameter foundedElbSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElbowCurrentDirection);
                                            if (foundedElbSpecialElectricalParameter != null) foundedElbSpecialElectricalParameter.Set(1);

                                            Parameter foundedSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElectricCurrentDirection);
                                            if (foundedSpecialElectricalParameter != null) foundedSpecialElectricalParameter.Set(0);
                                        }
                                    }

                                    // The refresh discards the old connector infos, so the pair is
                                    // looked up again from the fresh lists before the second
                                    // check.
                                    RefreshSingleElementInfo(foundedElement);
                                    connectors = starterElementInfoBag.BusbarConnectorInfos;
                                    foundedConnectors = foundedElement.BusbarConnectorInfos;
                                    gotConnector = null;
                                    foundedConnector = null;
                                    foreach (BusbarConnectorInfo fd in foundedConnectors)
                                    {
                                        bool brkCondition = false;
                                        foreach (BusbarConnectorInfo connector in connectors)
                                        {
                                            if (connector.Connector.IsConnectedTo(fd.Connector))
                                            {
                                                gotConnector = connector;
                                                foundedConnector = fd;
                                                brkCondition = true;
                                                break;
                                            }
                                        }
                                        if (brkCondition)
                                        {
                                            break;
                                        }
                                    }
                                    // Checks the recomputed geometry a second time and flips
                                    // ElectricCurrentDirection again if the first changes still
                                    // left the faces opposed.
                                    if (!DirAligned(gotConnector?.ClosestElectricalDirection, foundedConnector?.ClosestElectricalDirection))
                                    {
                                        Parameter foundedSpecialElectricalParameter = foundedElement.Element.Get(BusbarParameter.ElectricCurrentDirection);
                                        if (foundedSpecialElectricalParameter != null && !foundedSpecialElectricalParameter.IsReadOnly)
                                        {
                                            foundedSpecialElectricalParameter.Set(foundedSpecialElectricalParameter.AsInteger() == 0 ? 1 : 0);
                                        }
                                    }

                                    // Runs after both passes so that it compares the final
                                    // ElectricCurrentDirection with the pre-run value.
                                    SpecialLegController(foundedElement);
                                }

                                // Follows the same two-pass pattern for NeutralInside: flip if
                                // misaligned, refresh and re-pair, then flip again if still
                                // misaligned.
                                if (DirectionModifyWorkingFor == DirectionModifyWorkingFor.Neutral_Direction || DirectionModifyWorkingFor == DirectionModifyWorkingFor.Current_Direction)
                                {
                                    if (!DirAligned(gotConnector?.ClosestNeutralDirection, foundedConnector?.ClosestNeutralDirection))
                                    {
                                        Parameter foundedIN_Parameter = foundedElement.Element.Get(BusbarParameter.NeutralInside);
                                        if (foundedIN_Parameter != null && !foundedIN_Parameter.IsReadOnly)
                                        {
                                            foundedIN_Parameter.Set(foundedIN_Parameter.AsInteger() == 0 ? 1 : 0);
                                        }
                                    }

                                    RefreshSingleElementInfo(foundedElement);
                                    connectors = starterElementInfoBag.BusbarConnectorInfos;
                                    foundedConnectors = foundedElement.BusbarConnectorInfos;
                                    gotConnector = null;
                                    foundedConnector = null;
                                    foreach (BusbarConnectorInfo fd in foundedConnectors)
                                    {
                                        bool brkCondition = false;
                                        foreach (BusbarConnectorInfo connector in connectors)
                                        {
                                            if (connector.Connector.IsConnectedTo(fd.Connector))
                                            {
                                                gotConnector = connector;
                                                foundedConnector = fd;
                                                brkCondition = true;
                                                break;
                                            }
                                        }
                                        if (brkCondition)
                                        {
                                            break;
                                        }
                                    }
                                    if (!DirAligned(gotConnector?.ClosestNeutralDirection, foundedConnector?.ClosestNeutralDirection))
                                    {
                                        Parameter foundedIN_Parameter = foundedElement.Element.Get(BusbarParameter.NeutralInside);
                                        if (foundedIN_Parameter != null && !foundedIN_Parameter.IsReadOnly)
                                        {
                                            foundedIN_Parameter.Set(foundedIN_Parameter.AsInteger() == 0 ? 1 : 0);
                                        }
                                    }
                                }

                                // Redraws the view and refreshes the bag once more, so the next
                                // pass compares against this element's final faces.
                                uidoc.RefreshActiveView();
                                RefreshSingleElementInfo(foundedElement);
                            }
                            catch (System.Exception ex9)
                            {
                                // After the report the neighbour is still counted and marked as
                                // corrected below, so the walk moves on rather than retrying it.
                                VELVERENDialog.ShowErrorWithReport(ex9, ex9.Message, "Direction Manager Error", "direction correction processing", errorCode: "BBP-RVT-003");
                            }
                        } // end if foundedConnector != null

                        // The walk moves to the neighbour only when its UsageCount reaches 0.
                        // Example: a straight with count 1 drops to 0 and becomes the current
                        // element. A tee with count 2 drops to 1, so the walk stays where it is
                        // and later returns to the tee through the fallback search.
                        foundedElement.UsageCount = foundedElement.UsageCount - 1;
                        foundedElement.DirectionWasCorrected = true;
                        if (foundedElement.UsageCount == 0)
                            starterElementInfoBag = foundedElement;

                        // A part number is given only on the first arrival, so numbers follow the
                        // order in which elements are reached.
                        if (foundedElement.Part_Number == null)
                        {
                            foundedElement.Part_Number = PartNumberCount.ToString();
                            PartNumberCount++;
                        }
                    }
                    else
                    {
                        // Scans bags in list order for a corrected element with arrivals left and
                        // at least one uncorrected neighbour in the line. Returning null ends the
                        // walk.
                        starterElementInfoBag = LineElementInformations.FirstOrDefault(info =>
                                                                                        info.DirectionWasCorrected == true &&
                                                                                        info.UsageCount > 0 &&
                                                                                        info.Element.GetDirectlyConnectedElements(true).Any(neighbor => LineElementInformations.Any(li => li.ElementId == neighbor.Id && li.DirectionWasCorrected == false))
                                                                                      );
                    }
                    #endregion
                }

                // If the picked element did not end up with the chosen neutral
                // value, flip the neutral direction of the whole line.
                if (neutralOverrideElement != null)
                {
                    // Regenerates before reading, so the value reflects every flip made during the
                    // walk.
                    doc.Regenerate();
                    Parameter userNeutralParam = neutralOverrideElement.Get(BusbarParameter.NeutralInside);
                    // Flipping every element keeps neighbours consistent with each other while
                    // inverting the whole line. Example: the user chose 1 but the picked element
                    // ended at 0, so each NeutralInside 0 becomes 1 and each 1 becomes 0, leaving
                    // the picked element at 1.
                    if (userNeutralParam != null && userNeutralParam.AsInteger() != neutralOverrideValue)
                    {
                        foreach (BusbarDirectionInfoBag dir in LineElementInformations)
                        {
                            Parameter neutralParam = dir.Element.Get(BusbarParameter.NeutralInside);
                            if (neutralParam != null && !neutralParam.IsReadOnly && neutralParam.StorageType == StorageType.Integer)
                                neutralParam.Set(neutralParam.AsInteger() == 0 ? 1 : 0);
                        }
                        doc.Regenerate();
                    }
                }
                ReportProgress(0.80);
                transaction.Commit();
                ReportProgress(0.84); // connector polarity/neutral corrected
                // Numbering reuses the same transaction object in a second transaction after the
                // commit above.
                SettingParametersIntoLine(transaction);
                ReportProgress(1.00);
            }
        }
        #endregion
    }
}
