/*
 * Plain data holders that pair a Revit element with its connector links, each link holding both
 * connectors and two integer ids.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace BusbarPluginV2_R25.Managers
{
    public class ElementConnectorProps
    {
        public Element CurrentElement { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add links without a null check.
        /// </summary>
        public List<ConnectedConnectorProps> connectedConnectorProps = new List<ConnectedConnectorProps>();
    }

    public class ConnectedConnectorProps
    {
        public int Id { get; set; }
        public int ConnectedId { get; set; }
        public Connector Connector { get; set; }
        public Connector ConnectedConnector { get; set; }
    }
}
