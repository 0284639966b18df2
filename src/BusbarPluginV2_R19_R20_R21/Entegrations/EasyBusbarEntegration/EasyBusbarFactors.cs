/*
 * Converts Revit XYZ points between centimetres and feet using one shared factor of 30.48
 * centimetres per foot: dividing gives feet, and multiplying gives centimetres back.
 */
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    public class EasyBusbarFactors
    {
        public static double CoordinateFactor = 30.48;

        public static XYZ ConvertCentimetersToFeet(XYZ input)
        {
            return input.Divide(CoordinateFactor);
        }

        public static XYZ ConvertFeetToCentimeters(XYZ input)
        {
            return input.Multiply(CoordinateFactor);
        }

    }
}
