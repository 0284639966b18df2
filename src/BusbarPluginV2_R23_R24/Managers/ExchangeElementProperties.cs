/*
 * Groups data about one reference Revit element in public, mutable fields with no logic of its
 * own, so callers fill and read them directly.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using BusbarPluginV2_R23_R24.Core;

namespace BusbarPluginV2_R23_R24.Managers
{
    #region ExchangeElementProperties (Reference Element Data)
    public class ExchangeElementProperties
    {
        /// <summary>
        /// These Revit references start null; readers must check them before use.
        /// </summary>
        public Element refelement = null;
        public FamilySymbol familySymbol = null;
        public Level refElementLevel = null;
        public List<ParameterStructure> refElementParameters = new List<ParameterStructure>();
        public XYZ refElementLocation = XYZ.Zero;

        /// <summary>
        /// Both directions default to XYZ.Zero, which has zero length and so is not a usable unit
        /// direction until set.
        /// </summary>
        public XYZ refElementNeutralDirection = XYZ.Zero;
        public XYZ refElementElectricalDirection = XYZ.Zero;

        public string newFeederName = string.Empty;
        public string newFeederSymbolName = string.Empty;

        public List<Element> connectedElements = new List<Element>();
        public List<XYZ> refElementConnectorPoints = new List<XYZ>();

        public string productGroupName = string.Empty;
    }
    #endregion
}
