/*
 * Flat material record with mostly string fields. Umrez, Katsy and Ntgew are nullable, so missing
 * values stay null, while CreatedAt and UpdatedAt are plain DateTime values that read as
 * DateTime.MinValue if never set. Ntgew is decimal rather than double, so it keeps exact decimal
 * digits.
 */
using System;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models
{
    public class Malzemeler
    {
        public int Id { get; set; }
        public string Matnr { get; set; }
        public string Spart { get; set; }
        public string AnaUrunGrubu { get; set; }
        public string AltUrunGrubu { get; set; }
        public string EasyBusbar { get; set; }
        public string EasyList { get; set; }
        public string Tr { get; set; }
        public string En { get; set; }
        public string Ru { get; set; }
        public string It { get; set; }
        public string Vrkme { get; set; }
        public string Msehl { get; set; }
        public int? Umrez { get; set; }
        public int? Katsy { get; set; }
        public string Meins { get; set; }
        public string VkorgAll { get; set; }
        public string Mtart { get; set; }
        public decimal? Ntgew { get; set; }
        public string Gewei { get; set; }
        public string Zzsdpic { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
