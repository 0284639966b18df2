/*
 * Holds the outcome of an automatic busbar extraction: a success flag with error text or
 * exception, element and item counts, quantity sums, the produced quotation items, per-line
 * details, rejected elements, and debug counters recorded at successive extraction stages.
 * GetSummaryReport turns only part of this state into a text report; the other values are read
 * directly by callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    /// <summary>
    /// Otomatik busbar extraction sonucu
    /// </summary>
    public class AutoBusbarExtractionResult
    {
        /// <summary>
        /// IsSuccess alone decides the SUCCESS/FAILED status line of the report, and ErrorMessage
        /// is printed only when it is non-empty.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }

        // Extraction bilgileri
        public int TotalElementCount { get; set; }
        public int LineCount { get; set; }
        public int ProcessedItemCount { get; set; }
        public int TotalElementsScanned { get; set; }
        public int TotalSuccessfulElements { get; set; }
        public decimal TotalOriginalQuantitySum { get; set; }
        public decimal TotalCalculatedQuantitySum { get; set; }

        // Extraction sonuçları
        public List<Models.QuotationItem> QuotationItems { get; set; } = new List<Models.QuotationItem>();
        public List<LineProcessingDetail> LineDetails { get; set; } = new List<LineProcessingDetail>();
        public List<ProcessedElementInfo> RejectedElements { get; set; } = new List<ProcessedElementInfo>();

        /// <summary>
        /// İstatistik raporu oluştur
        /// </summary>
        public string GetSummaryReport()
        {
            // The report covers status, error, three counts and the line details; the scanned and
            // successful counts, quantity sums, rejected elements and debug counters are not
            // printed.
            var report = new StringBuilder();
            report.AppendLine("=== AUTOMATIC BUSBAR EXTRACTION REPORT ===");
            report.AppendLine($"Status: {(IsSuccess ? "SUCCESS" : "FAILED")}");

            if (!string.IsNullOrEmpty(ErrorMessage))
                report.AppendLine($"Error: {ErrorMessage}");

            report.AppendLine();
            report.AppendLine("=== STATISTICS ===");
            report.AppendLine($"Total Elements: {TotalElementCount}");
            report.AppendLine($"Line Count: {LineCount}");
            report.AppendLine($"Merged Items: {ProcessedItemCount}");

            // Line bazlı detaylar
            report.AppendLine();
            report.AppendLine("=== LINE DETAILS ===");
            // LineId is a string, so lines sort as text rather than as numbers: ids "2" and "10"
            // come out as "10" then "2".
            foreach (var lineDetail in LineDetails.OrderBy(x => x.LineId))
            {
                // For example, a line with id "A" that had 4 elements merged into 2 items and
                // succeeded prints as "Line A: 4 elements → 2 items ✓".
                report.AppendLine($"Line {lineDetail.LineId}: {lineDetail.ElementCount} elements → {lineDetail.ProcessedItemCount} items {(lineDetail.IsSuccess ? "✓" : "✗")}");
            }

            return report.ToString();
        }
        // Debug alanları

        /// <summary>Extractor'dan gelen ham element sayısı (FindElementsInDirectConnectionLine çıktısı)</summary>
        public int RawElementCountInExtractor { get; set; }

        /// <summary>LineOrderer'ın döndürdüğü elementIds sayısı</summary>
        public int OrderedLineIdsCount { get; set; }

        /// <summary>ExtractLineAsync'te gruplanan toplam element sayısı</summary>
        public int LineGroupsTotalElementCount { get; set; }

        /// <summary>En geniş grubun (FilterAndSelectBestElements sonrası) eleman sayısı</summary>
        public int SelectedGroupsElementCount { get; set; }

        /// <summary>FilterLineRangeElements + EnsureOrderedElements sonrası en geniş grubun eleman sayısı</summary>
        public int AfterChainOrderingElementCount { get; set; }
    }
}
