/*
 * One numbered quotation group; LineIds starts as an empty list, so it is never null on creation.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models
{
    public class QuotationGroup
    {
        public int GroupIndex { get; set; }
        public string QuotationNumber { get; set; }
        public List<string> LineIds { get; set; } = new();
    }
}
