using System.Collections.Generic;

namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// Busbar seçimi için filtreleme kriterlerini içerir.
    /// Bu sınıf, SAP export modülü için gerekli tüm filtreleme parametrelerini kapsar.
    /// </summary>
    public class BusbarFilterCriteria
    {
        /// <summary>
        /// Gerekli SPART parametre değeri (örn: "BARA")
        /// </summary>
        public string RequiredSpartValue { get; set; }
        
        /// <summary>
        /// Gerekli STRAIGHT parametre değeri (1 = düz, 0 = eğri)
        /// </summary>
        public int RequiredStraightValue { get; set; }
        
        /// <summary>
        /// Contains edilmesi gereken parametre isimleri listesi
        /// </summary>
        public List<string> RequiredParameterNames { get; set; }
    }
}
