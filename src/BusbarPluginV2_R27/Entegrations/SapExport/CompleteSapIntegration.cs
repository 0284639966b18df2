/*
 * Takes a selection of Revit elements through to an SAP quotation. It checks the inputs, confirms
 * the material validation service is reachable, builds and tests an SAP client, extracts quotation
 * items and submits a create-quotation request. Each stage's outcome is gathered into one result
 * object. A status query and a preview path reuse the same helpers. The extractor and SAP client
 * live in fields that each public method creates fresh and disposes in its finally block. The
 * send, status and preview methods catch exceptions and report them in their returned objects
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R27.Entegrations.SapExport.Models;
using BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration;

namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// Complete SAP integration service - handles the entire process from element selection to SAP submission
    /// </summary>
    public class CompleteSapIntegration : IDisposable
    {
        /// <summary>
        /// Assigned anew by the send, preview and debug methods and disposed in their finally
        /// blocks. The reference remains in the field after disposal.
        /// </summary>
        private RevitToSapDataExtractor _dataExtractor;
        /// <summary>
        /// Created by InitializeSapService and disposed at the end of the send and status calls.
        /// LastDiagnosticLogPath reads from it, so that value follows the client of the most recent
        /// call. It is null before any call.
        /// </summary>
        private SapClientService _sapService;
        private bool _disposed = false;

        /// <summary>
        /// Status (bottom bar) progress callback - informational only, not user confirmation
        /// </summary>
        public Action<string> StatusProgress { get; set; }

        /// <summary>
        /// Remaining transfer-wait countdown (seconds for the next state poll)
        /// </summary>
        public Action<int> StatusCountdown { get; set; }

        /// <summary>
        /// Path of the last transfer diagnostic log file (null if not written)
        /// </summary>
        public string LastDiagnosticLogPath => _sapService?.LastDiagnosticLogPath;
        

        /// <summary>
        /// Sends selected Revit elements to SAP
        /// </summary>
        /// <param name="selectedElements">Selected Revit elements</param>
        /// <param name="quotationNumber">Quotation number</param>
        /// <param name="username">SAP username</param>
        /// <param name="password">SAP password</param>
        /// <param name="apiBaseUrl">SAP API URL (required)</param>
        /// <param name="language">Quotation language code (TR/EN/DE)</param>
        /// <returns>Process result</returns>
        public async Task<EnhancedSapIntegrationResult> SendSelectedElementsToSapAsync(
            string quotationNumber,
            string username, 
            string password,
            string apiBaseUrl,
            ICollection<Element> selectedElements,
            string language = null)
        {
            // Only a null language falls back to the configured default. An empty string is passed
            // through unchanged.
            language = language ?? AppConfiguration.DefaultLanguageCode;

            var result = new EnhancedSapIntegrationResult();

            try
            {
                // 1. Input validation
                var validationResult = ValidateInputs(quotationNumber, username, password, apiBaseUrl, selectedElements);
                // A failed input check returns before any service object is created or any network
                // call is made.
                if (!validationResult.isValid)
                {
                    result.Success = false;
                    result.ErrorMessage = validationResult.errorMessage;
                    return result;
                }

                // 2. Initialize data extractor
                _dataExtractor = new RevitToSapDataExtractor();

                // 3. Test validation endpoint availability
                result.ValidationConnectionTest = await _dataExtractor.TestValidationConnectionAsync();
                // The validation service is checked before the SAP client exists. A failure here
                // leaves SapConnectionTestResult null in the result.
                if (!result.ValidationConnectionTest)
                {
                    result.Success = false;
                    result.ErrorMessage = "Could not connect to the material validation service. Please check the validation API URL.";
                    return result;
                }

                // 4. Initialize and test SAP service
                InitializeSapService(apiBaseUrl, username, password);
                // The delegates are copied onto the new client at this point. Assigning
                // StatusProgress or StatusCountdown later in this call does not reach this client.
                _sapService.StatusProgress = this.StatusProgress;
                _sapService.StatusCountdown = this.StatusCountdown;

                // TestSapConnection turns exceptions into a failed result, so a connection test
                // that throws ends here with an "SAP connection error" message. It does not reach
                // the outer catch.
                result.SapConnectionTestResult = await TestSapConnection();
                if (!result.SapConnectionTestResult.IsSuccess)
                {
                    result.Success = false;
                    result.ErrorMessage = $"SAP connection error: {result.SapConnectionTestResult.ErrorMessage}";
                    return result;
                }

                // 5. Extract data from Revit elements
                result.ExtractionResult = await _dataExtractor.ExtractQuotationItemsAsync(selectedElements);

                // A failed extraction passes on both its error and its warning to the caller.
                if (!result.ExtractionResult.IsSuccess)
                {
                    result.Success = false;
                    result.ErrorMessage = result.ExtractionResult.ErrorMessage;
                    result.WarningMessage = result.ExtractionResult.WarningMessage;
                    return result;
                }

                // Add warning information
                result.WarningMessage = result.ExtractionResult.WarningMessage;

                // A successful extraction with zero items still counts as failure. The warning was
                // copied just before this check, so it survives into the result.
                if (result.ExtractionResult.QuotationItems.Count == 0)
                {
                    result.Success = false;
                    result.ErrorMessage = "No items available to send to SAP.";
                    return result;
                }

                // 6. Prepare SAP request
                var createRequest = new CreateQuotationRequest
                {
                    QuotationNumber = quotationNumber,
                    Language = language,
                    Items = result.ExtractionResult.QuotationItems,
                    SapCredentials = new SapCredentials
                    {
                        Username = username,
                        Password = password
                    }
                };

                // 7. Send to SAP
                result.SapResponse = await _sapService.CreateQuotationAsync(createRequest);

                // Success needs two things: the HTTP-level call must succeed, and SAP's own
                // Data.Success must be true. If SAP rejects the request but returns no "E"-type
                // messages, the error text ends after "SAP processing error: " with nothing
                // listed.
                if (result.SapResponse.IsSuccess)
                {
                    result.Success = result.SapResponse.Data.Success;

                    if (!result.Success)
                    {
                        var errorMessages = result.SapResponse.Data.Messages
                            .Where(m => m.Type == "E")
                            .Select(m => m.Message);
                        result.ErrorMessage = $"SAP processing error: {string.Join(", ", errorMessages)}";
                    }
                    else
                    {
                        // The success text reports how many items SAP processed and the status of
                        // the diagnostic log written for this transfer.
                        result.SuccessMessage = $"Quotation sent successfully. Processed item count: {result.SapResponse.Data.ProcessedItems.Count}\n" +
                                               $"Diagnostic JSON: {_sapService.LastDiagnosticLogStatus}";
                    }
                }
                else
                {
                    result.Success = false;
                    result.ErrorMessage = $"SAP API error: {result.SapResponse.ErrorMessage}";
                }

                return result;
            }
            catch (Exception ex)
            {
                // The exception object is kept alongside its message, so callers can inspect it
                // beyond the text shown to the user.
                result.Success = false;
                result.ErrorMessage = $"Unexpected error: {ex.Message}";
                result.Exception = ex;
                return result;
            }
            finally
            {
                // Runs on every exit, including the early returns. If validation failed on the
                // first call, both fields are still null and nothing is disposed.
                _sapService?.Dispose();
                _dataExtractor?.Dispose();
            }
        }

        /// <summary>
        /// Input validation
        /// </summary>
        private (bool isValid, string errorMessage) ValidateInputs(
            string quotationNumber, 
            string username, 
            string password, 
            string apiBaseUrl, 
            ICollection<Element> selectedElements)
        {
            // Checks run in a fixed order and the first failure's message is returned.
            // Whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(quotationNumber))
                return (false, "Quotation number is required.");

            if (string.IsNullOrWhiteSpace(username))
                return (false, "Username is required.");

            if (string.IsNullOrWhiteSpace(password))
                return (false, "Password is required.");

            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                return (false, "API URL is required.");

            // A null selection and an empty selection are rejected the same way.
            if (selectedElements == null || selectedElements.Count == 0)
                return (false, "At least one element must be selected.");

            // URL format check (SAP + validation endpoint)
            if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out _))
                return (false, "Enter a valid API URL.");

            // The configured validation URL is checked after the caller-supplied values, because
            // extraction depends on it.
            if (string.IsNullOrWhiteSpace(AppConfiguration.ValidationApiUrl))
                return (false, "Material validation API URL is not configured.");
            if (!Uri.TryCreate(AppConfiguration.ValidationApiUrl, UriKind.Absolute, out _))
                return (false, "Configure a valid material validation API URL.");

            return (true, null);
        }

        /// <summary>
        /// Initializes SAP service
        /// </summary>
        private void InitializeSapService(string apiBaseUrl, string username, string password)
        {
            // The configuration is built from the credentials, then its BaseUrl is overwritten, so
            // the caller's URL always wins over any configured one.
            var sapConfig = AppConfiguration.CreateSapClientConfig(username, password);
            sapConfig.BaseUrl = apiBaseUrl;
            // The client receives PreValidationApiUrl, which is a separate setting from the
            // ValidationApiUrl checked in ValidateInputs.
            _sapService = new SapClientService(sapConfig, AppConfiguration.PreValidationApiUrl);
        }

        /// <summary>
        /// Tests SAP connection
        /// </summary>
        private async Task<ApiResult<bool>> TestSapConnection()
        {
            try
            {
                return await _sapService.TestConnectionAsync();
            }
            catch (Exception ex)
            {
                // The exception message becomes the failure detail under a fixed "Connection test
                // error" heading.
                return ApiResult<bool>.Failure("Connection test error", ex.Message);
            }
        }

        /// <summary>
        /// Queries quotation status
        /// </summary>
        public async Task<ApiResult<QuotationStatusDetail>> CheckQuotationStatusAsync(
            string quotationNumber,
            string username,
            string password,
            string apiBaseUrl,
            string language = null)
        {
            // Same null-only fallback to the default language as the send path.
            language = language ?? AppConfiguration.DefaultLanguageCode;

            try
            {
                // The status path skips ValidateInputs and the connection test. Any exception from
                // building the client or running the query is caught below.
                InitializeSapService(apiBaseUrl, username, password);
                
                var credentials = new SapCredentials
                {
                    Username = username,
                    Password = password
                };

                return await _sapService.GetQuotationStatusAsync(quotationNumber, credentials, language);
            }
            catch (Exception ex)
            {
                return ApiResult<QuotationStatusDetail>.Failure("Status query error", ex.Message);
            }
            finally
            {
                // Only the SAP client is disposed here, because this path never creates an
                // extractor.
                _sapService?.Dispose();
            }
        }

        /// <summary>
        /// Gets preview information about selected elements
        /// </summary>
        public async Task<EnhancedElementPreviewInfo> GetElementsPreviewAsync(ICollection<Element> elements)
        {
            // Returns a preview even on error. Any counts set before a failure stay in the
            // returned object beside PreviewError.
            var preview = new EnhancedElementPreviewInfo();

            try
            {
                _dataExtractor = new RevitToSapDataExtractor();

                // Test validation connection
                preview.ValidationConnectionAvailable = await _dataExtractor.TestValidationConnectionAsync();

                // Count elements
                preview.TotalCount = elements.Count;
                // Validity here only means the element has a non-empty material number parameter.
                // No other check is made.
                var validElements = elements.Where(e => IsValidElementForSap(e)).ToList();
                preview.ValidElementCount = validElements.Count;
                // For example, 10 elements of which 7 carry a material number give Valid 7 and
                // Invalid 3.
                preview.InvalidElementCount = elements.Count - validElements.Count;

                // Preview sample extraction (first 3 elements)
                if (validElements.Count > 0 && preview.ValidationConnectionAvailable)
                {
                    // Only the first three valid elements, in the collection's enumeration order,
                    // are extracted, which keeps the preview call small.
                    var sampleElements = validElements.Take(3).ToList();
                    var extractionResult = await _dataExtractor.ExtractQuotationItemsAsync(sampleElements);
                    
                    if (extractionResult.IsSuccess)
                    {
                        preview.SampleItems = extractionResult.QuotationItems;
                        preview.ValidationResult = extractionResult.ValidationResult;
                        // The flag is set when at least one processed element's calculated
                        // quantity differs from its original quantity.
                        preview.HasQuantityCalculations = extractionResult.ProcessedElements.Any(pe => 
                            pe.IsProcessed && pe.OriginalQuantity != pe.CalculatedQuantity);
                    }
                    else
                    {
                        // A failed sample extraction leaves SampleItems as the empty list it
                        // started with.
                        preview.PreviewError = extractionResult.ErrorMessage;
                    }
                }

                return preview;
            }
            catch (Exception ex)
            {
                preview.PreviewError = $"Preview error: {ex.Message}";
                return preview;
            }
            finally
            {
                _dataExtractor?.Dispose();
            }
        }

        /// <summary>
        /// Checks element suitability
        /// </summary>
        private bool IsValidElementForSap(Element element)
        {
            try
            {
                // The null check and the parameter read both sit inside the try, so any exception
                // while reading also marks the element invalid.
                if (element == null) return false;
                
                // Revit's AsString returns null for a parameter that does not store text, so such
                // a parameter counts as having no material number.
                var materialNumberParam = element.LookupParameter(AppConfiguration.SapParameters.MaterialNumberParameter);
                if (materialNumberParam == null || !materialNumberParam.HasValue || 
                    string.IsNullOrEmpty(materialNumberParam.AsString()))
                    return false;
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Iterates the selected elements with a fresh data extractor
        /// </summary>
        public void DebugSelectedElements(ICollection<Element> elements)
        {
            try
            {
                _dataExtractor = new RevitToSapDataExtractor();
                
                foreach (var element in elements)
                {
                }
            }
            finally
            {
                _dataExtractor?.Dispose();
            }
        }

        /// <summary>
        /// Disposes whatever instances the fields last held. The service methods have usually
        /// disposed these already in their own finally blocks.
        /// </summary>
        public void Dispose()
        {
            _sapService?.Dispose();
            _dataExtractor?.Dispose();
        }


    }
}
