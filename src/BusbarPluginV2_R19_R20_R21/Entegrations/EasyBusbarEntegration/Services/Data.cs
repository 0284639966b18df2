/*
 * Holds a face vector, an origin and a flag. GetUnusedConnector matches connector directions only
 * against entries whose flag is false.
 */
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services
{
    public class Data
    {

        public Data(XYZ neutralVector, XYZ origin, bool flag)
        {
            vector = neutralVector;
            this.origin = origin;
            this.flag = flag;
        }

        public bool flag { get; set; }

        public XYZ vector { get; set; }
        public XYZ origin { get; set; }
    }
}
