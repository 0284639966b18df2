/*
 * Holds the data for one duct: its connector end points, unit direction, the neutral and
 * electrical orientations found for it, its reference level and its section size.
 */
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public class RectangularDuctInformation
    {
        public string Name = string.Empty;
        public ElementId Id;
        public XYZ StartPoint = new XYZ();
        public XYZ EndPoint = new XYZ();
        public XYZ Direction = new XYZ();
        public XYZ closestNeutralDirection = new XYZ();
        public XYZ closestElectricalDirection = new XYZ();
        public Level Level;
        public double Width;
        public double Height;

    }
}
