/*
 * Summary of a quotation grouping run: counters, groups, all items and rejected elements. The
 * lists start empty, and nothing here keeps the counters in step with them.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models
{
    public class QuotationGroupPayload
    {
        public int TotalElementsScanned { get; set; }
        public int TotalSuccessfulElements { get; set; }
        public decimal TotalOriginalQuantitySum { get; set; }
        public decimal TotalCalculatedQuantitySum { get; set; }
        public List<QuotationGroup> Groups { get; set; } = new();
        public List<QuotationItem> AllItems { get; set; } = new();
        public List<ProcessedElementInfo> RejectedElements { get; set; } = new();
        public int RawElementCountInExtractor { get; set; }
        public int OrderedLineIdsCount { get; set; }
        public int LineGroupsTotalElementCount { get; set; }
        public int SelectedGroupsElementCount { get; set; }
        public int AfterChainOrderingElementCount { get; set; }
        /// <summary>
        /// True only with two or more groups; it is computed from Groups on each read.
        /// </summary>
        public bool IsMultiGroup => Groups.Count > 1;
    }
}
