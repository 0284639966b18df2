/*
 * Carries data only: plain auto-properties with no checks or computed members, so each value is
 * whatever the filling code assigned. Unset numbers read as 0, flags as false, and strings and XYZ
 * values as null; the connector list is the one exception.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// What the direction, join, switch and end-closer managers read from one line element:
    /// its identity, busbar parameters, neutral direction and per-connector marker faces.
    /// BusbarConnectorInfos starts empty so callers can add to it right away.
    /// </summary>
    public class BusbarDirectionInfoBag
    {
        /// <summary>
        /// Element and ElementId are set independently and neither is derived from the other, so
        /// code that fills one should also fill the other.
        /// </summary>
        public Element Element { get; set; }
        public ElementId ElementId { get; set; }
        public string FamilySymbolName { get; set; }
        public string Product_Group { get; set; }
        public string Ref { get; set; }
        public string G_Mark { get; set; }
        public string Part_Number { get; set; }
        public int ReferenceNumber { get; set; }
        public int G_ProductTypeId { get; set; }
        public int Special_Edition_O { get; set; }
        public int Special_Edition_C { get; set; }
        public int Special_Edition_AO { get; set; }
        public int Special_Edition_AC { get; set; }
        public int NeutralValue { get; set; }
        public int FirstElectricalValue { get; set; }
        public int ElectricalVal { get; set; }
        public int Elbow_ElectricalVal { get; set; }
        /// <summary>
        /// Both counts are stored values rather than counted from BusbarConnectorInfos, so they can
        /// differ from that list's size if only one side is updated.
        /// </summary>
        public int ConnectorCount { get; set; }
        public int EmptyConnectorCount { get; set; }
        public int UsageCount { get; set; }
        public bool DirectionWasCorrected { get; set; }
        /// <summary>
        /// NeutralDirection and MidPoint stay null until assigned, so readers of a partly filled
        /// bag must check them before use.
        /// </summary>
        public XYZ NeutralDirection { get; set; }
        public XYZ MidPoint { get; set; }
        /// <summary>
        /// These doubles default to 0.0, which cannot be told apart from a real zero value.
        /// </summary>
        public double O_Custom { get; set; }
        public double C_Custom { get; set; }
        public double AO_Custom { get; set; }
        public double AC_Custom { get; set; }
        public double A { get; set; }
        public double A1 { get; set; }
        public double B { get; set; }
        public double B1 { get; set; }
        public double C { get; set; }
        public double H { get; set; }
        public double O_Dimen { get; set; }
        public double C_Dimen { get; set; }
        public double D_RotationAngle { get; set; }
        public double AC { get; set; }
        public double AO { get; set; }
        public double Angle1_Custom { get; set; }
        public double Angle2_Custom { get; set; }
        public double O_Dim { get; set; }
        public double C_Dim { get; set; }
        public List<BusbarConnectorInfo> BusbarConnectorInfos { get; set; } = new List<BusbarConnectorInfo>();
    }

    /// <summary>One connector of a line element with the marker faces nearest to it.</summary>
    public class BusbarConnectorInfo
    {
        /// <summary>
        /// Id is a separate int, and nothing here ties it to Connector.
        /// </summary>
        public int Id { get; set; }
        public Connector Connector { get; set; }
        /// <summary>
        /// Each direction and its point are set separately, so either one can be null while the
        /// other is filled.
        /// </summary>
        public XYZ ClosestElectricalDirection { get; set; }
        public XYZ ClosestElectricalDirectionPoint { get; set; }
        public XYZ ClosestNeutralDirection { get; set; }
        public XYZ ClosestNeutralDirectionPoint { get; set; }
    }
}
