namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// Form için varsayılan değerleri içerir.
    /// </summary>
    public class FormDefaultValues
    {
        /// <summary>
        /// Varsayılan teklif numarası (proje parametrelerinden)
        /// </summary>
        public string DefaultQuotationNumber { get; set; }
        
        /// <summary>
        /// Varsayılan kullanıcı adı (proje parametrelerinden)
        /// </summary>
        public string DefaultUsername { get; set; }
        
        /// <summary>
        /// Form başlığı
        /// </summary>
        public string FormTitle { get; set; }
        
        /// <summary>
        /// Otomatik mod başlığı
        /// </summary>
        public string AutoModeTitle { get; set; }
    }
}
