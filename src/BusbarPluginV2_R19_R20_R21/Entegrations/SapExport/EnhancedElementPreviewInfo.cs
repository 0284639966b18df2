/*
 * Holds the counts, material-validation outcome and sample quotation items gathered for an export
 * preview. GetSummary turns them into one line of text for display.
 */
using System.Collections.Generic;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    public class EnhancedElementPreviewInfo
    {
        public int TotalCount { get; set; }
        public int ValidElementCount { get; set; }
        public int InvalidElementCount { get; set; }
        public bool ValidationConnectionAvailable { get; set; }
        public MaterialValidationResult ValidationResult { get; set; }
        public bool HasQuantityCalculations { get; set; }
        public string PreviewError { get; set; }
        public List<QuotationItem> SampleItems { get; set; } = new List<QuotationItem>();

        public string GetSummary()
        {
            // A preview error replaces the whole summary. Otherwise the three counts are always
            // shown and the other parts are added only when they apply, e.g. "Total: 5, Valid: 4,
            // Invalid: 1, Material: 3/4 found".
            if (!string.IsNullOrEmpty(PreviewError))
            {
                return $"Preview error: {PreviewError}";
            }

            string summary = $"Total: {TotalCount}, Valid: {ValidElementCount}, Invalid: {InvalidElementCount}";
            
            if (!ValidationConnectionAvailable)
            {
                summary += " (material validation service unreachable)";
            }
            
            if (ValidationResult != null)
            {
                summary += $", Material: {ValidationResult.FoundCount}/{ValidationResult.RequestedCount} found";
            }
            
            if (HasQuantityCalculations)
            {
                summary += " (has quantity calculations)";
            }

            return summary;
        }
    }
}
