namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// SAP export işlemlerinde kullanılan parametre isimlerini içerir.
    /// Merkezi yönetim için tek noktadan parametre isimleri sağlar.
    /// </summary>
    public class SapParameterNames
    {
        /// <summary>
        /// Malzeme numarası parametresi.
        /// </summary>
        public string MaterialNumberParameter { get; set; }
        
        /// <summary>
        /// Tanım/Description parametresi.
        /// </summary>
        public string DescriptionParameter { get; set; }
        
        /// <summary>
        /// Line_Name parametresi.
        /// </summary>
        public string LineNameParameter { get; set; }
        
        /// <summary>
        /// Line_ID parametresi.
        /// </summary>
        public string LineIdParameter { get; set; }
        
        /// <summary>
        /// Miktar parametresi.
        /// </summary>
        public string QuantityParameter { get; set; }
        
        /// <summary>
        /// Count parametresi.
        /// </summary>
        public string CountParameter { get; set; }
    }
}
