using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Entegrations.Commands;
using BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration;

namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// Connection graph-based ordering.
    ///
    /// Walks the real connection topology using
    ///   ElementsEmptyConnectors() and ConnectedElements() from LineProps.
    ///   1. Finds the starter element (prefers Transformers, then Panels, then open-end)
    ///   2. Traverses forward along connectors (one step at a time)
    ///   3. Falls back to scanning already-ordered elements for unvisited branches
    ///   4. Appends any unconnected remaining elements at the end
    /// </summary>
    public class BusbarLineOrderer
    {
        private readonly Document _document;
        
        public BusbarLineOrderer(Document document)
        {
            _document = document;
        }
        
        /// <summary>
        /// Orders a line's elements using connection topology.
        /// Falls back to original order if no starter element is found.
        /// </summary>
        public List<Element> OrderByCurrentDirection(List<Element> lineElements)
        {
            // A null or empty input yields a new empty list, never null.
            if (lineElements == null || lineElements.Count == 0)
            {
                return new List<Element>();
            }
            
            if (lineElements.Count == 1)
            {
                // A copy is returned here and below, so callers can change the result without
                // touching the input list.
                return new List<Element>(lineElements);
            }
            
            // Find starter element (Transformer > Panel > open-end > first)
            Element starter = FindStarterElement(lineElements);
            
            // Reachable only when every fallback is null, which for a non-empty list means its
            // first entry is null.
            if (starter == null)
            {
                return new List<Element>(lineElements);
            }
            
            // Traverse the connection graph
            return TraverseFromStarter(starter, lineElements);
        }
        
        /// <summary>
        /// Finds the best starting element for connection-based ordering.
        /// Prefers: Transformer > Panel > OpenEnd > first element
        /// </summary>
        private Element FindStarterElement(List<Element> lineElements)
        {
            Element transformer = null;
            Element panel = null;
            Element openEnd = null;
            
            foreach (var el in lineElements)
            {
                // Check if it's a Transformer FamilyInstance
                if (el is FamilyInstance fi)
                {
                    var familyName = fi.Symbol.FamilyName;
                    
                    // The check is a case-sensitive substring match, so any family whose name
                    // contains "Transformer" qualifies.
                    if (familyName.Contains("Transformer"))
                    {
                        transformer = el;
                        // Stopping here also skips the open-end check for later elements, which is
                        // harmless because a transformer outranks them.
                        break; // Transformers are the best starting point
                    }
                    // Only the first panel found is kept.
                    if (familyName.Contains("Panel") && panel == null)
                    {
                        panel = el;
                    }
                }
                
                // Check for open-end (has unconnected connectors)
                if (openEnd == null)
                {
                    // If the connector lookup throws, that element is simply not treated as an
                    // open end.
                    try
                    {
                        var emptyConnectors = LineProps.ElementsEmptyConnectors(el);
                        if (emptyConnectors != null && emptyConnectors.Count > 0)
                        {
                            openEnd = el;
                        }
                    }
                    catch { }
                }
            }
            
            // Priority: Transformer > Panel > OpenEnd > first element
            return transformer ?? panel ?? openEnd 
                ?? lineElements.FirstOrDefault();
        }
        
        /// <summary>
        /// Traverses from starter element by walking connectors.
        /// One step at a time (not full BFS) to preserve linear ordering.
        /// </summary>
        private List<Element> TraverseFromStarter(
            Element starter, 
            List<Element> lineElements)
        {
            var orderedList = new List<Element>();
            var visited = new HashSet<ElementId>();
            // Traversal is limited to this line; connected elements outside it are ignored.
            var lineElementIds = new HashSet<ElementId>(
                lineElements.Select(e => e.Id));
            
            // Add starter
            orderedList.Add(starter);
            visited.Add(starter.Id);
            
            Element current = starter;
            
            while (current != null)
            {
                // Find next unvisited connected element (one step, not full BFS)
                Element next = null;
                try
                {
                    var connected = LineProps.ConnectedElements(current);
                    // The first qualifying neighbour wins, so at a junction the order returned by
                    // ConnectedElements decides which branch is walked first.
                    foreach (var conn in connected)
                    {
                        if (!visited.Contains(conn.Id) 
                            && lineElementIds.Contains(conn.Id))
                        {
                            next = conn;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                }
                
                if (next != null)
                {
                    orderedList.Add(next);
                    visited.Add(next.Id);
                    current = next;
                    continue;
                }
                
                // Dead end - scan all ordered elements for unvisited branches.
                // Needed for tree structures: after exhausting one branch,
                // continue with the next branch connected to an ordered element.
                current = FindUnvisitedBranch(orderedList, visited, lineElementIds);
                
                // Each pass either adds a new id to visited or ends the loop, so the number of
                // passes is bounded by the line size.
                if (current != null)
                {
                    orderedList.Add(current);
                    visited.Add(current.Id);
                }
            }
            
            // Append any still-unvisited elements (unconnected elements)
            foreach (var el in lineElements)
            {
                if (!visited.Contains(el.Id))
                {
                    orderedList.Add(el);
                }
            }
            
            return orderedList;
        }
        
        /// <summary>
        /// Scans ordered elements (in reverse) for unvisited connected branches.
        /// This handles tree structures where the traversal goes deep into one branch
        /// then needs to backtrack and explore other branches.
        /// </summary>
        private Element FindUnvisitedBranch(
            List<Element> orderedList, 
            HashSet<ElementId> visited, 
            HashSet<ElementId> lineElementIds)
        {
            // Scan from most recently ordered to oldest
            // (more likely to find near a recently visited junction point)
            for (int i = orderedList.Count - 1; i >= 0; i--)
            {
                var el = orderedList[i];
                try
                {
                    var connected = LineProps.ConnectedElements(el);
                    foreach (var conn in connected)
                    {
                        if (!visited.Contains(conn.Id) 
                            && lineElementIds.Contains(conn.Id))
                        {
                            return conn;
                        }
                    }
                }
                catch { }
            }
            return null;
        }
        
        /// <summary>
        /// Gets debug info for element identification.
        /// </summary>
        private string GetElementDebugInfo(Element element)
        {
            if (element == null) return "null";
            try
            {
                // The output format is "[id] Family (Ref:value)". It falls back to the id alone if
                // any lookup throws.
                string familyName = element is FamilyInstance fi 
                    ? fi.Symbol.FamilyName : "Unknown";
                string refValue = "";
                var refParam = element.LookupParameter(
                    ParameterNames.Ref);
                if (refParam != null && refParam.HasValue)
                {
                    refValue = refParam.AsString() ?? "";
                }
                return $"[{element.Id}] {familyName} (Ref:{refValue})";
            }
            catch
            {
                return $"[{element.Id}]";
            }
        }
    }
}
