namespace BusbarPluginV2_R27.Core
{
    /// <summary>
    /// Exact cross-sectional areas for the busbar direction configurations.
    /// Area values must agree within AreaTolerance.
    /// </summary>
    internal static class BusbarDirectionAreas
    {
        public const double Electrical            = 0.001217206821997;
        public const double NeutralMain           = 0.000845282515275903;
        public const double NeutralBlend          = 0.000717594027780672;
        public const double AreaTolerance         = 1e-06;

        // Electrical direction
        public const double Electrical_Direction  = 0.001217206821997;
        // Neutral, normal
        public const double NeutralAreaNormal     = 0.000845282515275903;
        // Neutral, blend geometry
        public const double NeutralAreaBlend      = 0.000717594027780672;
    }
}
