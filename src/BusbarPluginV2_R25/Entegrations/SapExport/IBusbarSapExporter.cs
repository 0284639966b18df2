using System.Collections.Generic;

namespace BusbarPluginV2_R25.Entegrations.SapExport
{
    /// <summary>
    /// Busbar SAP export interface sınıfları
    /// </summary>
    #region BusbarFilterCriteria

    /// <summary>
    /// Busbar filtreleme kriterleri
    /// </summary>
    public class BusbarFilterCriteria
    {
        /// <summary>
        /// Filtrelenecek Spart değeri
        /// </summary>
        public string RequiredSpartValue { get; set; }

        /// <summary>
        /// Filtrelenecek Straight değeri
        /// </summary>
        public int RequiredStraightValue { get; set; }

        /// <summary>
        /// Gerekli parametre isimleri
        /// </summary>
        public List<string> RequiredParameterNames { get; set; }
    }

    #endregion

    #region FormDefaultValues

    /// <summary>
    /// SAP export form varsayılan değerleri
    /// </summary>
    public class FormDefaultValues
    {
        /// <summary>
        /// Varsayılan teklif numarası
        /// </summary>
        public string DefaultQuotationNumber { get; set; }

        /// <summary>
        /// Varsayılan kullanıcı adı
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

    #endregion

    #region SapParameterNames

    /// <summary>
    /// SAP için gerekli parametre isimleri
    /// </summary>
    public class SapParameterNames
    {
        /// <summary>
        /// Material number parametresi
        /// </summary>
        public string MaterialNumberParameter { get; set; }

        /// <summary>
        /// Description parametresi
        /// </summary>
        public string DescriptionParameter { get; set; }

        /// <summary>
        /// Line name parametresi
        /// </summary>
        public string LineNameParameter { get; set; }

        /// <summary>
        /// Line ID parametresi
        /// </summary>
        public string LineIdParameter { get; set; }

        /// <summary>
        /// Quantity parametresi
        /// </summary>
        public string QuantityParameter { get; set; }

        /// <summary>
        /// Count parametresi
        /// </summary>
        public string CountParameter { get; set; }
    }

    #endregion

    #region WindowParameterNames

    /// <summary>
    /// Pencere parametreleri için parametre isimleri
    /// </summary>
    public class WindowParameterNames
    {
        /// <summary>
        /// Pencere sayısı parametresi
        /// </summary>
        public string NumberOfWindowParameter { get; set; }

        /// <summary>
        /// Arka pencere sayısı parametresi
        /// </summary>
        public string NumberOfWindowBackParameter { get; set; }
    }

    #endregion

    #region WindowParameterInfo

    /// <summary>
    /// Pencere parametre bilgileri
    /// </summary>
    public class WindowParameterInfo
    {
        /// <summary>
        /// Pencere parametreleri var mı?
        /// </summary>
        public bool HasWindowParameters { get; set; }

        /// <summary>
        /// Arka pencere parametresi var mı?
        /// </summary>
        public bool HasBackWindowParameter { get; set; }

        /// <summary>
        /// Pencere sayısı
        /// </summary>
        public int WindowCount { get; set; }

        /// <summary>
        /// Arka pencere sayısı (opsiyonel)
        /// </summary>
        public int? WindowBackCount { get; set; }
    }

    #endregion
}
