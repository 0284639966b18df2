/*
 * Holds the outcome of an automatic busbar extraction run: a success flag with error details,
 * element and quantity counters, the produced quotation items, per-line details, rejected elements
 * and diagnostic counters. Every member is a plain settable property, and the lists start empty
 * rather than null. GetSummaryReport turns part of this into plain text. LineProcessingDetail
 * records one line's element count, item count, status and error.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Entegrations.SapExport.Models;
using BusbarPluginV2_R27.Entegrations.Commands;
using BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration;

namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// Enhanced result class for automatic extraction
    /// Contains detailed information about the extraction process
    /// </summary>
    public class AutoBusbarExtractionResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
        
        // Statistics
        public int TotalElementCount { get; set; }
        public int LineCount { get; set; }
        public int ProcessedItemCount { get; set; }
        public int TotalElementsScanned { get; set; }
        public int TotalSuccessfulElements { get; set; }
        
        // Quantity information
        public decimal TotalOriginalQuantitySum { get; set; }
        public decimal TotalCalculatedQuantitySum { get; set; }
        
        // Results
        public List<QuotationItem> QuotationItems { get; set; } = new List<QuotationItem>();
        
        // Line-by-line processing information
        public List<LineProcessingDetail> LineDetails { get; set; } = new List<LineProcessingDetail>();
        
        // Rejected elements
        public List<ProcessedElementInfo> RejectedElements { get; set; } = new List<ProcessedElementInfo>();
        
        // Diagnostic counters
        public int RawElementCountInExtractor { get; set; }
        public int OrderedLineIdsCount { get; set; }
        public int LineGroupsTotalElementCount { get; set; }
        public int SelectedGroupsElementCount { get; set; }
        public int AfterChainOrderingElementCount { get; set; }
        
        /// <summary>
        /// Writes the status, an optional error, three counters and one row per line detail. The
        /// quantity sums, rejected elements, quotation items and diagnostic counters are not part
        /// of the report.
        /// </summary>
        public string GetSummaryReport()
        {
            var report = new StringBuilder();
            report.AppendLine("=== AUTOMATIC BUSBAR EXTRACTION REPORT ===");
            report.AppendLine($"Status: {(IsSuccess ? "SUCCESS" : "FAILED")}");
            
            // A run with a null or empty ErrorMessage gets no Error row at all.
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                report.AppendLine($"Error: {ErrorMessage}");
            }
            
            report.AppendLine("");
            report.AppendLine("=== STATISTICS ===");
            report.AppendLine($"Total Elements: {TotalElementCount}");
            report.AppendLine($"Line Count: {LineCount}");
            // ProcessedItemCount is printed under the label "Merged Items".
            report.AppendLine($"Merged Items: {ProcessedItemCount}");
            
            report.AppendLine("");
            report.AppendLine("=== LINE DETAILS ===");
            // LineId is a string, so the rows sort as text: lines "2" and "10" come out with "10"
            // first. A null LineId sorts before the others.
            foreach (var lineDetail in LineDetails.OrderBy(x => x.LineId))
            {
                // For example, line "A" with 12 elements, 4 items and IsSuccess true prints "Line
                // A: 12 elements → 4 items ✓".
                report.AppendLine($"Line {lineDetail.LineId}: {lineDetail.ElementCount} elements → {lineDetail.ProcessedItemCount} items {(lineDetail.IsSuccess ? "✓" : "✗")}");
            }
            
            return report.ToString();
        }
    }
    
    /// <summary>
    /// Line-by-line processing details
    /// </summary>
    public class LineProcessingDetail
    {
        /// <summary>
        /// This string key is the sort key for the summary report's line rows.
        /// </summary>
        public string LineId { get; set; }
        public int ElementCount { get; set; }
        public int ProcessedItemCount { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
    }
}
