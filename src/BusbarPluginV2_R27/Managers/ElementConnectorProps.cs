/*
 * Plain data holders pairing a Revit element with records, each holding one of its connectors, the
 * connector it joins, and an integer for each.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace BusbarPluginV2_R27.Managers
{
    public class ElementConnectorProps
    {
        public Element CurrentElement { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add records without a null check.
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
