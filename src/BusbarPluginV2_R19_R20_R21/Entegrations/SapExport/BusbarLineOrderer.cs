/*
 * Orders the elements of one busbar line by following their connections from a chosen start.
 * OrderByCurrentDirection picks a starter with FindStarterElement, preferring a transformer, then
 * a panel, then an element with an empty connector. TraverseFromStarter then walks to unvisited
 * connected elements of the same line, and at a dead end FindUnvisitedBranch resumes from the most
 * recently ordered element that still has an unvisited neighbour. Elements never reached by the
 * walk are appended in input order, and all connectivity comes from the LineProps helpers.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using System;

using System.Collections.Generic;


using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    /// <summary>
    /// Busbar line içindeki elementlerin SAP'ye gönderilirken
    /// akım yönüne göre sıralanmasından sorumlu helper sınıf.
    ///
    /// Tanım — Akım yönü:
    ///   Transformer'dan Panel'e doğru busbar segmentlerinin takip ettiği yol.
    /// </summary>
    public class BusbarLineOrderer
    {
        private readonly Document _document;

        public BusbarLineOrderer(Document document)
        {
            _document = document;
        }

        #region AKIM YÖNÜ SIRALAMASI (ANA METOT)

        /// <summary>
        /// Akım yönüne göre sıralar (Transformer → Panel yönü).
        /// </summary>
        public List<Element> OrderByCurrentDirection(List<Element> lineElements)
        {
           
            // Null or empty input yields a new empty list, and a single element yields a copy, so
            // the caller never gets back its own list instance.
            if (lineElements == null || lineElements.Count == 0)
                return new List<Element>();

            if (lineElements.Count == 1)
                return new List<Element>(lineElements);

            var starterElement = FindStarterElement(lineElements);

            // The starter can only be null when the fallback first entry of a non-empty list is
            // itself null; the input order is then returned as a copy.
            if (starterElement == null)
                return new List<Element>(lineElements);

            return TraverseFromStarter(starterElement, lineElements);
        }

        /// <summary>
        /// Akım yönü başlangıç elementini bul.
        /// Öncelik: Transformer → Panel → fiziksel uç (bir bacağı boş) → ilk element
        /// </summary>
        private Element FindStarterElement(List<Element> lineElements)
        {
            // One candidate is kept per priority level during a single pass, and the highest
            // non-null level wins after the loop.
            Element transformerElement = null;
            Element panelElement = null;
            Element dangleElement = null; // Bir bacağı boş olan element (line ucu)

            foreach (var element in lineElements)
            {
                if (element is FamilyInstance fi)
                {
                    string familyName = fi.Symbol.FamilyName;

                    // The family name match is a case-sensitive substring test; the break ends the
                    // scan at once, which is harmless because a transformer outranks every other
                    // candidate.
                    if (familyName.Contains("Transformer"))
                    {
                        transformerElement = element;
                        break; // Transformer bulundu, en yüksek öncelik
                    }

                    // Only the first panel in list order is kept.
                    if (familyName.Contains("Panel") && panelElement == null)
                        panelElement = element;
                }

                // The empty-connector test runs for every element, FamilyInstance or not, until
                // one is found; an element whose connector check throws is skipped. Example: for
                // [busbar A with a free end, panel P], no transformer exists, so P is chosen even
                // though A comes first.
                if (dangleElement == null)
                {
                    try
                    {
                        var emptyConnectors = Entegrations.Commands.LineProps.ElementsEmptyConnectors(element);
                        if (emptyConnectors != null && emptyConnectors.Count > 0)
                            dangleElement = element;
                    }
                    catch
                    {
                        // Connector kontrolü başarısız olursa bu elementi atla
                    }
                }
            }

            if (transformerElement != null)
                return transformerElement;

            if (panelElement != null)
                return panelElement;

            if (dangleElement != null)
                return dangleElement;

            return lineElements.FirstOrDefault();
        }

        /// <summary>
        /// Bulunan element'ten bağlantıları takip ederek tüm line'ı sırala
        /// </summary>
        private List<Element> TraverseFromStarter(Element starter, List<Element> lineElements)
        {
            var orderedList = new List<Element>();
           
            // Visited and line membership are tracked by ElementId, so connected elements outside
            // this line are never followed.
            var visited = new HashSet<ElementId>();
            var lineElementIds = new HashSet<ElementId>(lineElements.Select(e => e.Id));

            // Starter'ı ekle
            orderedList.Add(starter);
            visited.Add(starter.Id);

            var current = starter;

            while (current != null)
            {
                Element nextElement = null;

                try
                {
                    var connectedElements = Entegrations.Commands.LineProps.ConnectedElements(current);

     

                    // The first unvisited in-line neighbour, in the order ConnectedElements
                    // returns, is taken; other arms of a branch are left for backtracking.
                    foreach (var connected in connectedElements)
                    {
                        if (!visited.Contains(connected.Id) && lineElementIds.Contains(connected.Id))
                        {
                            nextElement = connected;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Connector erişim hatası — sessizce geç
                }

                // Each iteration either adds one new element or ends the loop, so the walk takes
                // at most as many steps as there are line elements.
                if (nextElement != null)
                {
                    orderedList.Add(nextElement);
                    visited.Add(nextElement.Id);
                    current = nextElement;
                }
                else
                {
                    // At a dead end, the search restarts from an earlier branch; when none
                    // remains, current becomes null and the loop ends.
                    current = FindUnvisitedBranch(orderedList, visited, lineElementIds);
                    if (current != null)
                    {
                        orderedList.Add(current);
                        visited.Add(current.Id);
                    }
                }
            }

            // Unreached elements are appended in their input order, so with distinct ids the
            // result has the same length as the input, even when the line is disconnected.
            foreach (var elem in lineElements)
            {
                if (!visited.Contains(elem.Id))
                    orderedList.Add(elem);
            }

            return orderedList;
        }

        /// <summary>
        /// Henüz ziyaret edilmemiş bir dal bul (akım akışı kesildiğinde geri dönüş noktası arar).
        /// Sıralı listede sondan başa doğru taranır.
        /// </summary>
        private Element FindUnvisitedBranch(List<Element> orderedList, HashSet<ElementId> visited, HashSet<ElementId> lineElementIds)
        {
            // Scanning from the end resumes the newest branch first, like depth-first
            // backtracking. Example: for A-B-C with D also attached to A, after C dead-ends the
            // scan checks C, then B, then A, and returns D.
            for (int i = orderedList.Count - 1; i >= 0; i--)
            {
                var element = orderedList[i];

                try
                {
                    var connectedElements = Entegrations.Commands.LineProps.ConnectedElements(element);

                    foreach (var connected in connectedElements)
                    {
                        if (!visited.Contains(connected.Id) && lineElementIds.Contains(connected.Id))
                        {
                            return connected;
                        }
                    }
                }
                catch
                {
                    // Devam et
                }
            }

            return null;
        }

        #endregion

        #region YARDIMCI METOTLAR

        /// <summary>
        /// Element debug bilgisi (log için)
        /// </summary>
        private string GetElementDebugInfo(Element element)
        {
            // The text format is "[id] Family (Ref:value)"; a non-FamilyInstance shows "Unknown",
            // and if any lookup throws, only "[id]" is returned.
            if (element == null) return "null";

            try
            {
                string familyName = element is FamilyInstance fi ? fi.Symbol.FamilyName : "Unknown";
                string refParam = "";

                var refParameter = element.LookupParameter(ParameterNames.Ref);
                if (refParameter != null && refParameter.HasValue)
                    refParam = refParameter.AsString() ?? "";

                return $"[{element.Id}] {familyName} (Ref:{refParam})";
            }
            catch
            {
                return $"[{element.Id}]";
            }
        }

        #endregion
    }
}
