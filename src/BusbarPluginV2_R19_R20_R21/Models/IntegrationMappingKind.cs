namespace BusbarPluginV2_R19_R20_R21.Models
{
    /// <summary>
    /// MappingKind values of integration parameter rows (IntegrationMappingStore): 1 maps an
    /// external parameter name, 2 is a special rule. They are ints because the store passes and
    /// compares plain ints (1 is also the EasyBusbar IntegrationType).
    /// </summary>
    public static class IntegrationMappingKind
    {
        public const int ParameterName = 1;
        public const int SpecialRule = 2;
    }
}
