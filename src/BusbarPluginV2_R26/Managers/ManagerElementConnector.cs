/*
 * Plain data holders that pair a Revit element with its connector links, each link holding a
 * connector, its connected counterpart and two integer ids.
 */
using Autodesk.Revit.UI;
using System.Collections.Generic;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;


namespace BusbarPluginV2_R26.Managers
{
    public class ElementConnectorProps
    {
        public Element CurrentElement { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so callers can add entries directly.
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
