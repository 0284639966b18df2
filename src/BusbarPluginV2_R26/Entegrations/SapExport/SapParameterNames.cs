/*
 * Plain holder of parameter names for the SAP export fields, one string per field, each null until
 * set.
 */
namespace BusbarPluginV2_R26.Entegrations.SapExport
{
    public class SapParameterNames
    {
        public string MaterialNumberParameter { get; set; }
        public string DescriptionParameter { get; set; }
        public string LineNameParameter { get; set; }
        public string LineIdParameter { get; set; }
        public string QuantityParameter { get; set; }
        public string CountParameter { get; set; }
    }
}
