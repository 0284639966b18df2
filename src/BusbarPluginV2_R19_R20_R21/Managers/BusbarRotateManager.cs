/*
 * Lets the user pick one element and turn its whole connected line a quarter turn inside a single
 * Revit transaction. Rotate picks the element and checks it with IsValidForRotate. It then gathers
 * the connected elements, stops if any is a T module, and unpins the pinned ones. For each element
 * it swaps the width and height values, and for some family instances it also rotates them 90
 * degrees about the axis between their first two connectors. After a move-and-back pass and a
 * regeneration it re-pins, commits, and, when every connected element is a family instance, runs a
 * direction correction. Progress is reported to CursorBadge as percentages.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Holds one element together with the list of its connector pairs.
    /// </summary>
    public class ElementConnectorProps
    {
        public Element CurrentElement { get; set; }

        public List<ConnectedConnectorProps> connectedConnectorProps = new List<ConnectedConnectorProps>();
    }

    /// <summary>
    /// Pairs a connector with the connector it links to, with an integer id for each side.
    /// </summary>
    public class ConnectedConnectorProps
    {
        public int Id { get; set; }
        public int ConnectedId { get; set; }
        public Connector Connector { get; set; }
        public Connector ConnectedConnector { get; set; }
    }

    /// <summary>
    /// Keeps the document and UI document that Rotate uses for picking, reading and editing.
    /// </summary>
    public class BusbarRotateManager
    {
        Document doc;
        UIDocument uidoc;
        public BusbarRotateManager(Document doc, UIDocument uidoc)
        {
            this.doc = doc;
            this.uidoc = uidoc;
        }

        public void Rotate()
        {
            Element selectedElement;
            try
            {
                uidoc.RefreshActiveView();

                Reference selectionReference = uidoc.Selection.PickObject(ObjectType.Element, "Select a busbar element to rotate");
                selectedElement = doc.GetElement(selectionReference);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Escape during the pick throws OperationCanceledException, so the
                // command simply ends before any transaction exists.
                return;
            }

            Transaction ts = null;
            // Validation runs before any transaction starts, so a rejected pick leaves the
            // document untouched.
            if (!IsValidForRotate(selectedElement))
            {
                VELVERENDialog.ShowInfo("Please select an element created by the VELVEREN Busbar Plugin.", "Information");
                return;
            }

            try
            {
                
                // Every edit, including unpinning, happens in this one transaction, so a rollback
                // also restores the pins.
                ts = new Transaction(doc, "Rotate Line");
                ts.Start();

                //接続済み有効ライン探索
                List<Element> connectedElements = RevitHelper.GetAllConnectedElements(selectedElement, false);

                // A T module anywhere in the connected line aborts the whole command, and the
                // started transaction is rolled back.
                if (connectedElements.Any(e => RevitHelper.IsElementTModule(e)))
                {
                    VELVERENDialog.ShowInfo("Line has a T Module so you cannot rotate successfully!", "Information");
                    ts.RollBack();
                    return;
                }

                //回転工程に入る前にpin情報を整備します。
                var isDuct = connectedElements.All(e => RevitHelper.IsElementFamilyInstance(e));

                // Records which elements were pinned so that only those are pinned again
                // afterwards; they are unpinned first because Revit blocks moving pinned elements.
                List<Element> previouslyPinnedElements = new List<Element>();
                // 事前pinチェック
                //pinされているものはreleasePinの対象
                foreach (var element in connectedElements)
                {
                    if (element.Pinned)
                    {
                        previouslyPinnedElements.Add(element);
                        RevitHelper.OpenElementPin(element);
                    }
                }

                int index = 0;
                foreach (var element in connectedElements)
                {
                    // Sends the 5 and 60 bounds with the fraction done; index is read before it is
                    // incremented, so the fourth of ten elements passes 0.3.
                    global::BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(5, 60, (double)index++ / connectedElements.Count);
                    try
                    {
                        if (RevitHelper.IsElementFamilyInstance(element))
                        {
                            var lineId = element.Get(BusbarParameter.LineId);
                            // Family instances without a line id value are skipped, so neither
                            // their size nor their orientation changes.
                            if (lineId == null || !lineId.HasValue) continue;
                        }

                        // Elements that are not family instances keep their size in the Width and
                        // Height parameters; swapping them turns the cross-section, for example
                        // 200 wide by 50 high becomes 50 wide by 200 high.
                        if(!RevitHelper.IsElementFamilyInstance(element)) {
                            dynamic middle = element.LookupParameter(CommonParameters.Width);
                            dynamic end = element.LookupParameter(CommonParameters.Height);

                            if (middle != null && end != null)
                            {
                                // Both values are read before either one is set, so the second Set
                                // does not pick up the value just overwritten.
                                var first = middle.AsDouble();
                                var second = end.AsDouble();
                                middle.Set(second);
                                end.Set(first);
                            }

                        }
                        else {
                            // Family instances keep their size in the plugin's DWidth and DHeight
                            // parameters, which are swapped the same way.
                            dynamic middle = element.Get(BusbarParameter.DWidth);
                            dynamic end = element.Get(BusbarParameter.DHeight);

                            if (middle != null && end != null)
                            {
                                var first = middle.AsDouble();
                                var second = end.AsDouble();
                                middle.Set(second);
                                end.Set(first);
                            }

                            var productName = element.Get(BusbarParameter.Spart)?.AsString();
                            var productGroupId = element.Get(BusbarParameter.GProductTypeId)?.AsString();
                            
                            // Only instances with this product name and group value are also
                            // rotated in space; the rest only have their size parameters swapped.
                            if (productName == "10" && productGroupId != "2")
                            {
                                List<Connector> correctConnectors = new List<Connector>();
                                foreach (Connector connector in RevitHelper.GetConnectorSet(element))
                                {
                                    correctConnectors.Add(connector);
                                }
                                // The axis runs through the origins of the first two connectors in
                                // set order, and an instance with fewer than two is left
                                // unrotated. 90 * PI / 180 gives about 1.5708 radians, the unit
                                // RotateElement expects.
                                if(correctConnectors.Count >= 2) {
                                    Line line = Line.CreateBound(correctConnectors[0].Origin, correctConnectors[1].Origin);
                                    ElementTransformUtils.RotateElement(doc, element.Id, line, 90 * (Math.PI / 180));
                                } 
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }

                // Runs over the full connected list only after every per-element change, and
                // Regenerate then updates the model before the pins are restored.
                RevitHelper.MoveForwardAndBack(doc, connectedElements);

                doc.Regenerate();

                // Only elements that were pinned before the command are pinned again, so ones the
                // user left unpinned stay that way.
                RevitHelper.CloseElementsPin(previouslyPinnedElements);

                global::BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(65);

                // The direction correction below runs after this commit, so a failure there does
                // not undo the rotation; the catch only rolls back a transaction that is still
                // started.
                ts.Commit();

                // When a direction step follows, progress stops at 72 and SetProgressRange gives
                // the 72–100 band to the direction manager; otherwise it goes straight to 100.
                global::BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(isDuct ? 72 : 100);
                // 沿い方向補正
                if (isDuct)
                {
                    var dirManager = new BusbarDirectionManager(doc, uidoc, DirectionModifyWorkingFor.Neutral_Direction, selectedElement, true);
                    dirManager.SetProgressRange(72, 100);
                    dirManager.ChangeDirection();

                    global::BusbarPluginV2_R19_R20_R21.Core.CursorBadge.Report(100);
                }
            }
            catch
            {
                // The rollback undoes the unpinning too; RotateBusbarLine reports the error.
                if (ts != null && ts.GetStatus() == TransactionStatus.Started) ts.RollBack();
                throw;
            }
        }

        private bool IsValidForRotate(Element element)
        {
            // A null element returns false. Otherwise a duct, or any element that
            // RevitHelper.IsElementOurs accepts, qualifies.
            if (element == null) return false;

            if (element is Duct)
            {
                return true;
            }

            if (RevitHelper.IsElementOurs(element))
            {
                return true;
            }

            return false;
        }
    }
}
