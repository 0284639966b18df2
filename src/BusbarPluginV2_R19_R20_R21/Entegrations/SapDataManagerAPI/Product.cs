/*
 * Product record returned by the search client; MATNR defaults to an empty string and
 * Characteristics to an empty list, so neither is null on a new instance.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI
{
    public class Product
    {
        public int ProductID { get; set; }
        public string MATNR { get; set; } = string.Empty;
        public string SPART { get; set; }
        public string ANA_URUN_GRUBU { get; set; }
        public string ALT_URUN_GRUBU { get; set; }
        public ICollection<Characteristic> Characteristics { get; set; }

        public Product()
        {
            Characteristics = new List<Characteristic>();
        }
    }
}
