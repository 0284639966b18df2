/*
 * Holds fixed area values in square metres, a comparison tolerance, and alias names that resolve
 * to exactly the same values as the originals.
 */
namespace BusbarPluginV2_R19_R20_R21.Commands
{
    internal static class BusbarDirectionAreas
    {
        // Values (m²)
        public const double Electrical = 0.001217206821997;
        public const double NeutralMain = 0.000845282515275903;  // A and B
        public const double NeutralBlend = 0.000717594027780672;  // C and D

        /// <summary>
        /// 1e-6 m² is 1 mm²; NeutralMain and NeutralBlend differ by about 1.28e-4 m², far more than
        /// this tolerance.
        /// </summary>
        public const double AreaTolerance = 1e-6;  // tight

        // Aliases
        public const double Electrical_Direction = Electrical;
        public const double NeutralAreaNormal = NeutralMain;
        public const double NeutralAreaBlend = NeutralBlend;
    }
}
