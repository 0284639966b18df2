/*
 * Plain holder for a form's default quotation number, username and titles; each starts null.
 */
namespace BusbarPluginV2_R26.Entegrations.SapExport
{
    public class FormDefaultValues
    {
        public string DefaultQuotationNumber { get; set; }
        public string DefaultUsername { get; set; }
        public string FormTitle { get; set; }
        public string AutoModeTitle { get; set; }
    }
}
