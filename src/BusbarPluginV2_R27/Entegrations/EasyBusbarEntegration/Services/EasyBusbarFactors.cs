/*
 * Converts Revit XYZ values between centimeters and feet with one shared factor of 30.48: dividing
 * turns 100 into about 3.2808, and multiplying turns 1 into 30.48. CoordinateFactor is a public
 * static field, so reassigning it changes both conversions everywhere.
 */
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Services
{
    /// <summary>
    /// Provides conversion utilities and constants for Easy Busbar calculations
    /// </summary>
    public class EasyBusbarFactors
    {
        /// <summary>
        /// Centimeters per foot (inverse 1/30.48 = 0.032808399)
        /// </summary>
        public static double CoordinateFactor = 30.48; // inverse 1/30.48 = 0.032808399 foot

        /// <summary>
        /// Divides a XYZ point by <see cref="CoordinateFactor"/> (centimeters to Revit internal feet)
        /// </summary>
        public static XYZ ConvertCentimetersToFeet(XYZ input)
        {
            return input.Divide(CoordinateFactor);
        }

        /// <summary>
        /// Multiplies a XYZ point by <see cref="CoordinateFactor"/> (Revit internal feet to centimeters)
        /// </summary>
        public static XYZ ConvertFeetToCentimeters(XYZ input)
        {
            return input.Multiply(CoordinateFactor);
        }
    }
}
