using BusbarPluginV2_R22.Core;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R22.Managers
{
    /// <summary>
    /// Provides all properties required to define the reference element and enable replacement in the Revit document.
    /// </summary>
    public class ExchangeElementProperties
    {
        /// <summary>
        /// Gets the reference element currently selected by the user for replacement.
        /// </summary>
        public Element? refelement;

        /// <summary>
        /// Gets the family symbol (type) of the selected Revit element.
        /// </summary>
        public FamilySymbol? familySymbol;

        /// <summary>
        /// Gets the Revit Level on which the selected element is hosted.
        /// </summary>
        public Level? refElementLevel;

        /// <summary>
        /// Gets the parameter structures extracted from the selected Revit element.
        /// </summary>
        public List<ParameterStructure> refElementParameters = new List<ParameterStructure>();

        /// <summary>
        /// Gets the location of the selected element.
        /// </summary>
        public XYZ refElementLocation = XYZ.Zero;

        /// <summary>
        /// Gets the neutral direction associated with the selected element.
        /// </summary>
        public XYZ refElementNeutralDirection = XYZ.Zero;

        /// <summary>
        /// Gets the electrical direction associated with the selected element.
        /// </summary>
        public XYZ refElementElectricalDirection = XYZ.Zero;

        /// <summary>
        /// Gets the name used for the new feeder, if applicable.
        /// </summary>
        public string newFeederName = string.Empty;

        /// <summary>
        /// Gets the family symbol name for the new feeder, if applicable.
        /// </summary>
        public string newFeederSymbolName = string.Empty;

        /// <summary>
        /// Gets the list of elements connected to the selected element.
        /// </summary>
        public List<Element> connectedElements = new List<Element>();

        /// <summary>
        /// Gets the connector points of the selected reference element in the active Revit document.
        /// </summary>
        public List<XYZ> refElementConnectorPoints = new List<XYZ>();

        /// <summary>
        /// Gets the product group name associated with the selected reference element.
        /// </summary>
        public string productGroupName = string.Empty;
    }
}
