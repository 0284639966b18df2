/*
 * Holds, in public mutable fields, the data gathered about one reference Revit element: its
 * symbol, level, parameters, position, direction vectors, connector points, connected elements and
 * new feeder names.
 */
using System.Collections.Generic;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Core;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public class ExchangeElementProperties
    {
        /// <summary>
        /// These three fields have no initializer, so they stay null until assigned.
        /// </summary>
        public Element refelement;
        public FamilySymbol familySymbol;
        public Level refElementLevel;
        public List<ParameterStructure> refElementParameters = new List<ParameterStructure>();
        /// <summary>
        /// Vectors start at XYZ.Zero, so unset ones read as a zero vector rather than null.
        /// </summary>
        public XYZ refElementLocation = XYZ.Zero;
        public XYZ refElementNeutralDirection = XYZ.Zero;
        public XYZ refElementElectricalDirection = XYZ.Zero;
        public string newFeederName = string.Empty;
        public string newFeederSymbolName = string.Empty;
        public List<Element> connectedElements = new List<Element>();
        public List<XYZ> refElementConnectorPoints = new List<XYZ>();

        public string productGroupName = string.Empty;
    }
}
