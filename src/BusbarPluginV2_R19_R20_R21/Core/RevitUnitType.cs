using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// The document's display length unit. UnitFactor is the number of display units in one
    /// internal foot (304.8 for millimetres): multiply feet by it to show a length, divide a
    /// typed length by it to get feet.
    /// </summary>
    public class RevitUnitType
    {
        public RevitUnitType(Document doc)
        {
            DisplayUnitType lengthUnits = doc.GetUnits().GetFormatOptions(UnitType.UT_Length).DisplayUnits;
            UnitFactor = UnitUtils.ConvertFromInternalUnits(1.0, lengthUnits);
        }

        public double UnitFactor { get; }
    }
}
