/*
 * Holds one element record as a flat set of optional values plus a nested list of records of the
 * same type, so a single instance can carry a whole tree. Numeric fields are nullable, so a value
 * that was never set stays null instead of reading as zero, and code reading them must handle
 * null. Nothing here checks ranges or links fields to each other.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    public class ElementJsonDatas
    {
        public string type { get; set; }
        public string owner { get; set; }
        public string lineName { get; set; }
        public string ANA_URUN_GRUBU { get; set; }
        public string ALT_URUN_GRUBU { get; set; }
        public string ILETKEN_CINSI { get; set; }
        public string AKIM_TANIMI { get; set; }
        /// <summary>
        /// Integer fields use int? so that zero and "not set" stay distinct; for example, an unset
        /// ANMA_AKIMI is null while an explicit 0 stays 0.
        /// </summary>
        public int? ANMA_AKIMI { get; set; }
        public int? KORUMA_SINIFI { get; set; }
        public string ILETKEN_SAYISI { get; set; }
        public int? BUSBAR_GENISLIK { get; set; }
        public int? BUSBAR_YUKSEKLIK { get; set; }
        public int? SAPCode { get; set; }
        public string MODUL_KODU { get; set; }
        public int? BASLANGIC { get; set; }
        public int? L1_N { get; set; }
        public int? L2_L1 { get; set; }
        public int? L3_L2 { get; set; }
        public int? PE_L3 { get; set; }
        public int? BITIS { get; set; }
        /// <summary>
        /// Measurements from here on are double? and may be fractional; like the integer fields,
        /// they are null until assigned.
        /// </summary>
        public double? A_B { get; set; }
        public double? B_C { get; set; }
        public double? C_D { get; set; }
        public double? D_E { get; set; }
        public double? BOGAZ_BOYU { get; set; }
        public double? EKSEN_OLCUSU { get; set; }
        public string FAZ_SIRASI { get; set; }
        public string EK_TIPI { get; set; }
        public double? YUVARLAK { get; set; }
        public double? OFFSET { get; set; }
        public double? AY { get; set; }
        public double? UZUNLUK { get; set; }
        public double? ACI { get; set; }
        public string ProductName { get; set; }
        public string color { get; set; }
        public double? FLANS_BOYU { get; set; }
        public double? FLANS_ENI { get; set; }
        public double? BACAK_BOYU { get; set; }
        public double? BACAK_ARASI { get; set; }
        public double? BAYRAK_OLCUSU { get; set; }
        public double? A_OLCUSU { get; set; }
        public double? B_OLCUSU { get; set; }
        public double? C_OLCUSU { get; set; }
        public double? rotationAxe { get; set; }
        public int? BUSBAR_GENISLIK_RD { get; set; }
        public int? BUSBAR_YUKSEKLIK_RD { get; set; }
        public string AKIM_TANIMI_RD { get; set; }
        public int? ANMA_AKIMI_RD { get; set; }
        public string YANGIN_BARIYER { get; set; }
        public int? PENCERE_SAYISI_ARKA { get; set; }
        public int? PENCERE_SAYISI { get; set; }
        public int? KX_YON { get; set; }
        public double? PENCERE_OLCUSU_A { get; set; }
        public double? PENCERE_OLCUSU_A_ARKA { get; set; }
        public double? PENCERE_OLCUSU_B { get; set; }
        public double? PENCERE_OLCUSU_B_ARKA { get; set; }
        public double? PENCERE_OLCUSU_C { get; set; }
        public double? PENCERE_OLCUSU_C_ARKA { get; set; }
        public double? PENCERE_OLCUSU_D { get; set; }
        public double? PENCERE_OLCUSU_D_ARKA { get; set; }
        public double? PENCERE_OLCUSU_E { get; set; }
        public double? PENCERE_OLCUSU_E_ARKA { get; set; }
        public double? YANGIN_BAR_UZUNLUK { get; set; }
        public double? YANGIN_BAR_BASLANGIC { get; set; }
        public string YANGIN_BAR_YON { get; set; }
        /// <summary>
        /// matrixWorld is a plain list with no enforced length or element order, so a consumer must
        /// check the count before indexing into it.
        /// </summary>
        public List<double> matrixWorld { get; set; }
        /// <summary>
        /// children nests the same type to any depth and may be null or empty for a leaf, so
        /// recursive walks should test for both.
        /// </summary>
        public List<ElementJsonDatas> children { get; set; }
    }
}
