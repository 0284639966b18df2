/*
 * Result types returned by CompleteSapIntegration. EnhancedSapIntegrationResult gathers each stage
 * of a send (validation check, SAP connection test, extraction and SAP response) and renders them
 * as a multi-section text report. EnhancedElementPreviewInfo holds preview counts and formats them
 * as a one-line summary. Both renderers skip parts whose source is null or empty, so a result from
 * an early failure still produces a readable report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BusbarPluginV2_R27.Entegrations.SapExport.Models;

namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// Enhanced SAP integration result information
    /// </summary>
    public class EnhancedSapIntegrationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string SuccessMessage { get; set; }
        public string WarningMessage { get; set; }
        public Exception Exception { get; set; }
        
        // Connection test results
        public bool ValidationConnectionTest { get; set; }
        /// <summary>
        /// Null when the run stopped before the SAP connection test, for example on an input or
        /// validation-service failure.
        /// </summary>
        public ApiResult<bool> SapConnectionTestResult { get; set; }
        
        // Extraction results
        public QuotationExtractionResult ExtractionResult { get; set; }
        
        // SAP response
        public ApiResult<CreateQuotationResponse> SapResponse { get; set; }
        
        /// <summary>
        /// Returns detailed information
        /// </summary>
        public string GetDetailedReport()
        {
            var report = new StringBuilder();
            report.AppendLine("=== ENHANCED SAP INTEGRATION REPORT ===");
            report.AppendLine($"Status: {(Success ? "SUCCESS" : "FAILED")}");
            
            // The error row appears only on failure and the success row only on success. A warning
            // is printed either way.
            if (!Success && !string.IsNullOrEmpty(ErrorMessage))
            {
                report.AppendLine($"Error: {ErrorMessage}");
            }
            
            if (Success && !string.IsNullOrEmpty(SuccessMessage))
            {
                report.AppendLine($"Result: {SuccessMessage}");
            }
            
            if (!string.IsNullOrEmpty(WarningMessage))
            {
                report.AppendLine($"Warning: {WarningMessage}");
            }
            
            report.AppendLine("");
            report.AppendLine("=== CONNECTION TESTS ===");
            report.AppendLine($"Material Validation: {(ValidationConnectionTest ? "✓" : "✗")}");
            // A missing test result prints ✗, the same as a failed one.
            report.AppendLine($"SAP API: {(SapConnectionTestResult?.IsSuccess == true ? "✓" : "✗")}");
            
            // The extraction section is skipped entirely when the run stopped before extraction.
            if (ExtractionResult != null)
            {
                report.AppendLine("");
                report.AppendLine("=== EXTRACTION STATISTICS ===");
                report.AppendLine($"Total Elements: {ExtractionResult.TotalElementCount}");
                report.AppendLine($"Valid Elements: {ExtractionResult.ValidElementCount}");
                report.AppendLine($"Invalid Elements: {ExtractionResult.InvalidElementCount}");
                report.AppendLine($"Processed Items: {ExtractionResult.ProcessedItemCount}");
                
                if (ExtractionResult.ValidationResult != null)
                {
                    // For example, 8 of 10 requested material codes found prints "8/10 found".
                    report.AppendLine($"Material Validation: {ExtractionResult.ValidationResult.FoundCount}/{ExtractionResult.ValidationResult.RequestedCount} found");
                    if (ExtractionResult.ValidationResult.HasNotFoundItems)
                    {
                        report.AppendLine($"Not-found codes: {string.Join(", ", ExtractionResult.ValidationResult.NotFoundCodes)}");
                    }
                }
                
                // An element is listed only when it was processed and its quantity changed. For
                // example, an original of 3 calculated to 3.5 is listed, while 3 staying 3 is not.
                var quantityCalcs = ExtractionResult.ProcessedElements
                    .Where(pe => pe.IsProcessed && pe.OriginalQuantity != pe.CalculatedQuantity)
                    .ToList();
                
                if (quantityCalcs.Any())
                {
                    report.AppendLine("");
                    report.AppendLine("=== QUANTITY CALCULATIONS ===");
                    // At most five rows are printed. With 7 changed elements there are five rows,
                    // then "... and 2 more".
                    foreach (var calc in quantityCalcs.Take(5))
                    {
                        report.AppendLine($"Element {calc.ElementId}: {calc.OriginalQuantity} → {calc.CalculatedQuantity} (Material: {calc.MaterialNumber})");
                    }
                    if (quantityCalcs.Count > 5)
                    {
                        report.AppendLine($"... and {quantityCalcs.Count - 5} more");
                    }
                }
            }
            
            // This section needs a successful HTTP call and a ProcessedItems list. It is printed
            // even when SAP itself reported Success false.
            if (SapResponse?.IsSuccess == true && SapResponse.Data?.ProcessedItems != null)
            {
                report.AppendLine("");
                report.AppendLine("=== SAP RESULT ===");
                report.AppendLine($"Items processed in SAP: {SapResponse.Data.ProcessedItems.Count}");
                
                // Messages are split by their type code, "E" for errors and "W" for warnings. Only
                // the first three of each kind are printed.
                var errors = SapResponse.Data.Messages.Where(m => m.Type == "E").ToList();
                var warnings = SapResponse.Data.Messages.Where(m => m.Type == "W").ToList();
                
                if (errors.Any())
                {
                    report.AppendLine($"SAP Errors:");
                    foreach (var error in errors.Take(3))
                    {
                        report.AppendLine($"  - {error.Message}");
                    }
                }
                
                if (warnings.Any())
                {
                    report.AppendLine($"SAP Warnings:");
                    foreach (var warning in warnings.Take(3))
                    {
                        report.AppendLine($"  - {warning.Message}");
                    }
                }
            }
            
            return report.ToString();
        }
    }
    
    /// <summary>
    /// Enhanced element preview information
    /// </summary>
    public class EnhancedElementPreviewInfo
    {
        public int TotalCount { get; set; }
        public int ValidElementCount { get; set; }
        public int InvalidElementCount { get; set; }
        public bool ValidationConnectionAvailable { get; set; }
        public MaterialValidationResult ValidationResult { get; set; }
        public List<QuotationItem> SampleItems { get; set; } = new List<QuotationItem>();
        public bool HasQuantityCalculations { get; set; }
        public string PreviewError { get; set; }
        
        /// <summary>
        /// Returns a preview summary
        /// </summary>
        public string GetSummary()
        {
            // A preview error replaces the whole summary, so any counts gathered before the
            // failure are not shown.
            if (!string.IsNullOrEmpty(PreviewError))
            {
                return $"Preview error: {PreviewError}";
            }
            
            // For example, "Total: 10, Valid: 7, Invalid: 3". The optional notes below are
            // appended to this in a fixed order.
            var summary = $"Total: {TotalCount}, Valid: {ValidElementCount}, Invalid: {InvalidElementCount}";
            
            if (!ValidationConnectionAvailable)
            {
                summary += " (material validation service unreachable)";
            }

            // Set only when the sample extraction succeeded, which needs the validation service
            // and at least one valid element.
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
