/*
 * Collects the outputs of each stage of a SAP send: messages, connection-test outcomes, the
 * extraction result and the SAP response. GetDetailedReport renders them as text and skips any
 * section whose data is missing.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using System;



using System.Linq;

using System.Text;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    public class EnhancedSapIntegrationResult
    {
        /// <summary>
        /// Success decides whether the report prints ErrorMessage or SuccessMessage, while
        /// WarningMessage is printed in either case.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string SuccessMessage { get; set; }
        public string WarningMessage { get; set; }
        public Exception Exception { get; set; }

        public bool ValidationConnectionTest { get; set; }
        public ApiResult<bool> SapConnectionTestResult { get; set; }
        public QuotationExtractionResult ExtractionResult { get; set; }
        public ApiResult<CreateQuotationResponse> SapResponse { get; set; }

        public string GetDetailedReport()
        {
            var report = new StringBuilder();
            report.AppendLine("=== ENHANCED SAP INTEGRATION REPORT ===");
            report.AppendLine($"Status: {(Success ? "SUCCESS" : "FAILED")}");

            if (!Success && !string.IsNullOrEmpty(ErrorMessage))
                report.AppendLine($"Error: {ErrorMessage}");

            if (Success && !string.IsNullOrEmpty(SuccessMessage))
                report.AppendLine($"Result: {SuccessMessage}");

            if (!string.IsNullOrEmpty(WarningMessage))
                report.AppendLine($"Warning: {WarningMessage}");

            report.AppendLine();
            report.AppendLine("=== CONNECTION TESTS ===");
            report.AppendLine($"Material Validation: {(ValidationConnectionTest ? "✓" : "✗")}");
            // Comparing with true treats a missing test result as a failure, so a run that stopped
            // before the SAP test shows ✗.
            report.AppendLine($"SAP API: {(SapConnectionTestResult?.IsSuccess == true ? "✓" : "✗")}");

            // The extraction section appears only when extraction actually ran.
            if (ExtractionResult != null)
            {
                report.AppendLine();
                report.AppendLine("=== EXTRACTION STATISTICS ===");
                report.AppendLine($"Total Elements: {ExtractionResult.TotalElementCount}");
                report.AppendLine($"Valid Elements: {ExtractionResult.ValidElementCount}");
                report.AppendLine($"Invalid Elements: {ExtractionResult.InvalidElementCount}");
                report.AppendLine($"Processed Items: {ExtractionResult.ProcessedItemCount}");

                if (ExtractionResult.ValidationResult != null)
                {
                    // Shown as found/requested, for example "Material Validation: 18/20 found",
                    // followed by the codes that were not found.
                    report.AppendLine($"Material Validation: {ExtractionResult.ValidationResult.FoundCount}/{ExtractionResult.ValidationResult.RequestedCount} found");
                    if (ExtractionResult.ValidationResult.HasNotFoundItems)
                    {
                        report.AppendLine($"Not-found codes: {string.Join(", ", ExtractionResult.ValidationResult.NotFoundCodes)}");
                    }
                }

                // Quantity calculation info
                var calculatedElements = ExtractionResult.ProcessedElements.Where(pe => pe.IsProcessed && pe.OriginalQuantity != pe.CalculatedQuantity).ToList();
                if (calculatedElements.Any())
                {
                    report.AppendLine();
                    report.AppendLine("=== QUANTITY CALCULATIONS ===");
                    foreach (var elem in calculatedElements.Take(5)) // İlk 5 tane göster
                    {
                        report.AppendLine($"Element {elem.ElementId}: {elem.OriginalQuantity} → {elem.CalculatedQuantity} (Material: {elem.MaterialNumber})");
                    }
                    if (calculatedElements.Count > 5)
                        report.AppendLine($"... and {calculatedElements.Count - 5} more");
                }
            }

            // The SAP section needs both a successful API call and a non-null ProcessedItems list.
            if (SapResponse?.IsSuccess == true)
            {
                if (SapResponse.Data?.ProcessedItems != null)
                {
                    report.AppendLine();
                    report.AppendLine("=== SAP RESULT ===");
                    report.AppendLine($"Items processed in SAP: {SapResponse.Data.ProcessedItems.Count}");

                    if (SapResponse.Data.Messages.Any())
                    {
                        // Only messages of type "E" and "W" are shown, at most three of each;
                        // other message types are not printed.
                        var errors = SapResponse.Data.Messages.Where(m => m.Type == "E").ToList();
                        var warnings = SapResponse.Data.Messages.Where(m => m.Type == "W").ToList();

                        if (errors.Any())
                        {
                            report.AppendLine($"SAP Errors:");
                            foreach (var error in errors.Take(3))
                                report.AppendLine($"  - {error.Message}");
                        }

                        if (warnings.Any())
                        {
                            report.AppendLine($"SAP Warnings:");
                            foreach (var warning in warnings.Take(3))
                                report.AppendLine($"  - {warning.Message}");
                        }
                    }
                }
            }

            return report.ToString();
        }
    }
}
