/*
 * Removes every transition-angle fitting found among the elements connected to the given element.
 * For each fitting it records the fitting's direct neighbours, deletes the fitting and regenerates
 * the document. When exactly two neighbours were recorded, it joins them to each other. After the
 * loop it calls MoveForwardAndBack on the first collected element and regenerates again. The work
 * runs in the caller's open transaction when isClassInsideTransaction is true, and otherwise in a
 * transaction this class starts and commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public class TransitionAngleManager
    {
        Document document;
        UIDocument uiDoc;
        Element element;
        /// <summary>
        /// True means the caller already has a transaction open, so RemoveTransitions must not
        /// start its own.
        /// </summary>
        bool isClassInsideTransaction;
        public TransitionAngleManager(Document document, UIDocument uiDoc, Element element, bool isClassInsideTransaction)
        {
            this.document = document;
            this.uiDoc = uiDoc;
            this.element = element;
            this.isClassInsideTransaction = isClassInsideTransaction;
        }

        public void RemoveTransitions()
        {
            // This call sits outside the try block, so an exception thrown here reaches the
            // caller.
            List<Element> elements = Helpers.RevitHelper.GetAllConnectedElements(element, false);
            try
            {
                List<Element> transitionsList = new List<Element>();
                for(int i = 0; i < elements.Count; i++)
                {
                    if (Helpers.RevitHelper.IsElementFamilyInstance(elements[i]))
                    {
                        FamilyInstance fi = (FamilyInstance)elements[i];
                        if (Helpers.RevitHelper.ElementIsTransitionAngle(fi)) transitionsList.Add(fi);
                    }
                }

                if(transitionsList.Count > 0)
                {
                    if (isClassInsideTransaction)
                    {
                        for (int i = 0; i < transitionsList.Count; i++)
                        {
                            try
                            {
                                Element element = transitionsList[i];
                                // The neighbours are read before Delete, because the deleted
                                // element can no longer be queried afterwards.
                                List<Element> connectedElements = Helpers.RevitHelper.GetConnectedElements(element);
                                document.Delete(element.Id);
                                document.Regenerate();
                                // Neighbours are rejoined only when there are exactly two; with
                                // one neighbour, or three or more, the gap stays open.
                                if (connectedElements.Count.Equals(2)) Helpers.RevitHelper.ConnectElements(connectedElements.First(), connectedElements.Last());

                            }
                            catch { }
                        }

                        // The elements list cannot be empty here, because transitionsList was
                        // built from it.
                        Helpers.RevitHelper.MoveForwardAndBack(document, elements.FirstOrDefault());
                        document.Regenerate();
                    }
                    else
                    {
                        // This branch does the same work as the one above, but inside its own
                        // transaction.
                        using (Transaction transaction = new Transaction(document, "Deleting Transactions"))
                        {
                            transaction.Start();

                            for (int i = 0; i < transitionsList.Count; i++)
                            {
                                try
                                {
                                    Element element = transitionsList[i];
                                    List<Element> connectedElements = Helpers.RevitHelper.GetConnectedElements(element);
                                    document.Delete(element.Id);
                                    document.Regenerate();
                                    if (connectedElements.Count.Equals(2)) Helpers.RevitHelper.ConnectElements(connectedElements.First(), connectedElements.Last());

                                }
                                catch { }
                            }

                            Helpers.RevitHelper.MoveForwardAndBack(document, elements.FirstOrDefault());
                            document.Regenerate();
                            transaction.Commit();
                        }
                    }
                }
            }
            catch { }
        }
    }
}
