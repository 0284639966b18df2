/*
 * Builds a tree of Revit elements by walking connector links depth first from a start element,
 * with each Node holding one element and its children. ExploreConnections marks an element visited
 * and reads its connectors. For each unvisited neighbour it adds a child Node and recurses,
 * passing the id of the neighbour's connector that the walk came in through. Elements with exactly
 * three connectors follow only chosen connector ids, picked by their Ref parameter, while others
 * follow every connected connector. The visited set belongs to the builder instance and is never
 * cleared, so elements reached in one BuildHierarchy call are skipped in later calls on the same
 * instance.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    public class HierarchyBuilder
    {
        private Document _doc;
        private HashSet<ElementId> _visitedElements = new HashSet<ElementId>();

        public HierarchyBuilder(Document doc)
        {
            _doc = doc;
        }

        public Node BuildHierarchy(Element startElement)
        {
            Node rootNode = new Node(startElement);
            ExploreConnections(rootNode, startElement);
            return rootNode;
        }

        /// <summary>
        /// expectedId is the id of this element's own connector that the walk entered through; it
        /// stays -1 for the root, as does previousConnector's null.
        /// </summary>
        private void ExploreConnections(Node parentNode, Element parentElement, Connector previousConnector = null, int expectedId = -1)
        {
            if (_visitedElements.Contains(parentElement.Id))
            {
                return;
            }

            _visitedElements.Add(parentElement.Id);

            ConnectorSet connectors = Commands.Helper.GetConnectors(parentElement);

            if (connectors.Size == 3)
            {
                string Ref = parentElement.LookupParameter(ParameterNames.Ref)?.AsString();
                // A three-connector element whose Ref is missing or not one of the handled values
                // gets no children.
                if (Ref == "TO")
                {
                    ProcessConnectorsById(connectors, new[] {2, 1}, parentNode, parentElement);
                }
                else if (Ref == "TYR" || Ref == "TYL")
                {
                    // For example, a TYR entered through its connector 1 continues through
                    // connectors 2 and 3; entered through 2 or 3, or as the root, it continues
                    // through 1 and 3.
                    if (previousConnector != null && expectedId == 1)
                    {
                        ProcessConnectorsById(connectors, new[] {2, 3}, parentNode, parentElement); 
                    }
                    else
                    {
                        ProcessConnectorsById(connectors, new[] {1, 3}, parentNode, parentElement);
                    }
                }
            }
            else
            {
                foreach (Connector connector in connectors)
                {
                    if (connector.IsConnected)
                    {
                        foreach (Connector connectedConnector in connector.AllRefs)
                        {
                            Element connectedElement = connectedConnector.Owner;
                            // Skipping the element itself and anything already visited stops loops
                            // in connected systems from recursing forever and keeps each element
                            // in the tree once.
                            if (connectedElement != null && connectedElement.Id != parentElement.Id && !_visitedElements.Contains(connectedElement.Id))
                            {
                                Node childNode = new Node(connectedElement);
                                parentNode.AddChild(childNode);
                                ExploreConnections(childNode, connectedElement, connector, connectedConnector.Id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The order of ids sets the order of children; here IsConnected is not tested, and only
        /// AllRefs of each found connector is walked.
        /// </summary>
        private void ProcessConnectorsById(ConnectorSet connectors, int[] ids, Node parentNode, Element parentElement)
        {
            foreach (var id in ids)
            {
                Connector connector = FindConnectorById(connectors, id);
                if (connector != null)
                {
                    foreach (Connector connectedConnector in connector.AllRefs)
                    {
                        Element connectedElement = connectedConnector.Owner;
                        if (connectedElement != null && connectedElement.Id != parentElement.Id && !_visitedElements.Contains(connectedElement.Id))
                        {
                            Node childNode = new Node(connectedElement);
                            parentNode.AddChild(childNode);
                            ExploreConnections(childNode, connectedElement, connector, connectedConnector.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no connector has that id, and the caller then skips it.
        /// </summary>
        private Connector FindConnectorById(ConnectorSet connectors, int id)
        {
            foreach (Connector connector in connectors)
            {
                if (connector.Id == id)
                {
                    return connector;
                }
            }
            return null;
        }
    }

    public class Node
    {
        public List<Node> Children { get; set; } = new List<Node>();
        public Element Element { get; set; }

        public Node(Element element)
        {
            Element = element;
        }

        public void AddChild(Node child)
        {
            Children.Add(child);
        }
    }
}
