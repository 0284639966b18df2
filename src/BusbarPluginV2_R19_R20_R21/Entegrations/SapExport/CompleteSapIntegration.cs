/*
 * Runs the send-to-SAP flow for selected Revit elements, along with a status query and a preview.
 * SendSelectedElementsToSapAsync validates inputs, tests the material validation service, builds a
 * SapClientService, tests the SAP connection, extracts quotation items and posts a CreateQuotation
 * request. It records each stage's output on an EnhancedSapIntegrationResult and returns at the
 * first failing stage. The extractor and service live in fields that each operation creates afresh
 * and disposes in its finally block, so between calls the fields still reference disposed
 * instances.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Entegrations.Commands;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using System;
using System.Collections;

using System.Collections.Generic;


using System.Linq;

using System.Threading.Tasks;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    public class CompleteSapIntegration : IDisposable
    {
        private RevitToSapDataExtractor _dataExtractor;
        private SapClientService _sapService;
        private bool _disposed = false;
        /// <summary>
        /// StatusProgress is copied onto the SAP service only once, right after the service is
        /// created in SendSelectedElementsToSapAsync; assigning it later in that call does not
        /// reach that service.
        /// </summary>
        public Action<string> StatusProgress { get; set; }

        /// <summary>
        /// Kalan saniyeyi bildirir (geri sayım).
        /// </summary>
        public Action<int> StatusCountdown { get; set; }

        /// <summary>
        /// Son SAP çağrısına ait .log dosyasının yolu. Hiç çağrı yapılmamışsa null.
        /// Revit Task Dialog'unda kullanıcıya göstermek için.
        /// </summary>
        public string LastDiagnosticLogPath => _sapService?.LastDiagnosticLogPath;

        /// <summary>
        /// Ana SAP entegrasyonu metodu - Seçili elementleri SAP'ye gönderir
        /// </summary>
        /// <param name="quotationNumber">Teklif numarası</param>
        /// <param name="username">SAP kullanıcı adı</param>
        /// <param name="password">SAP şifresi</param>
        /// <param name="apiBaseUrl">API base URL</param>
        /// <param name="selectedElements">Seçili elementler</param>
        /// <param name="language">Dil kodu (D, T, E)</param>
        /// <returns>İşlem sonucu</returns>
        public async Task<EnhancedSapIntegrationResult> SendSelectedElementsToSapAsync(string quotationNumber, string username, string password, string apiBaseUrl, ICollection<Element> selectedElements, string language = null)
        {
            // dil verilmezse AppConfiguration.DefaultLanguageCode kullanılır
            language = language ?? AppConfiguration.DefaultLanguageCode;

            // The result is filled stage by stage, so an early return leaves later stage fields
            // null; for example, a failed SAP connection test leaves ExtractionResult and
            // SapResponse unset.
            var result = new EnhancedSapIntegrationResult();

            try
            {
                // Input validation
                var validationResult = ValidateInputs(quotationNumber, username, password, apiBaseUrl, selectedElements);
                // The validation message is returned before any service object is created.
                if (!validationResult.isValid)
                {
                    result.Success = false;
                    result.ErrorMessage = validationResult.error;
                    return result;
                }

                _dataExtractor = new RevitToSapDataExtractor();

                // 1. Material validation servis bağlantı testi
                result.ValidationConnectionTest = await _dataExtractor.TestValidationConnectionAsync();
                // The validation service is tested before the SAP service exists, so a failure
                // here returns without constructing a SapClientService in this call.
                if (!result.ValidationConnectionTest)
                {
                    result.Success = false;
                    result.ErrorMessage = "Could not connect to the material validation service. Please check the validation API URL.";
                    return result;
                }

                // 2. SAP servis bağlantısını başlat
                InitializeSapService(apiBaseUrl, username, password);
                // Both callbacks are copied as they are at this point, so progress and countdown
                // reports raised during the later SAP calls reach the caller's handlers.
                _sapService.StatusProgress = StatusProgress;
                _sapService.StatusCountdown = StatusCountdown;

                // 3. SAP API bağlantı testi
                result.SapConnectionTestResult = await TestSapConnection();
                if (!result.SapConnectionTestResult.IsSuccess)
                {
                    result.Success = false;
                    result.ErrorMessage = $"SAP connection error: {result.SapConnectionTestResult.ErrorMessage}";
                    return result;
                }

                // 4. Element verilerini çıkar
                result.ExtractionResult = await _dataExtractor.ExtractQuotationItemsAsync(selectedElements);
                // On extraction failure, both the extractor's error and its warning are carried
                // over to the result.
                if (!result.ExtractionResult.IsSuccess)
                {
                    result.Success = false;
                    result.ErrorMessage = result.ExtractionResult.ErrorMessage;
                    result.WarningMessage = result.ExtractionResult.WarningMessage;
                    return result;
                }

                // The warning is kept even when extraction succeeds, so the report can show it
                // next to a success.
                result.WarningMessage = result.ExtractionResult.WarningMessage;


                // A successful extraction that produced no items is still treated as a failure,
                // and no SAP request is made.
                if (result.ExtractionResult.QuotationItems.Count == 0)
                {
                    result.Success = false;
                    result.ErrorMessage = "No items available to send to SAP.";
                    return result;
                }

                // 5. CreateQuotation API çağrısı
                var request = new CreateQuotationRequest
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

                // The credentials used to build the client config are also placed in the request
                // body.
                result.SapResponse = await _sapService.CreateQuotationAsync(request);

                // 6. Sonucu değerlendir
                if (result.SapResponse.IsSuccess)
                {
                    // There are two levels of success: IsSuccess reflects the API call, while
                    // Data.Success is SAP's own verdict on the quotation.
                    result.Success = result.SapResponse.Data.Success;

                    if (!result.Success)
                    {
                        // Only messages of type "E" are joined, so a rejected quotation without
                        // such messages produces the bare prefix "SAP processing error: ".
                        var errorMessages = result.SapResponse.Data.Messages
                            .Where(m => m.Type == "E")
                            .Select(m => m.Message);
                        result.ErrorMessage = $"SAP processing error: {string.Join(", ", errorMessages)}";
                    }
                    else
                    {
                        // The success text combines the number of items SAP processed with the
                        // service's diagnostic log status.
                        result.SuccessMessage = $"Quotation sent successfully. Processed item count: {result.SapResponse.Data.ProcessedItems.Count}\nDiagnostic JSON: {_sapService.LastDiagnosticLogStatus}";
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
                // Any exception from a stage becomes a failed result rather than propagating, and
                // the exception object is kept for the caller.
                result.Success = false;
                result.ErrorMessage = $"Unexpected error: {ex.Message}";
                result.Exception = ex;
                return result;
            }
            finally
            {
                // Cleanup
                _sapService?.Dispose();
                // This runs on every return path, including the early validation and
                // connection-test exits.
                _dataExtractor?.Dispose();
            }
        }

        /// <summary>
        /// Input validation
        /// </summary>
        private (bool isValid, string error) ValidateInputs(string quotationNumber, string username, string password, string apiBaseUrl, ICollection<Autodesk.Revit.DB.Element> selectedElements)
        {
            // Checks run in a fixed order and only the first failure is reported; with both
            // quotation number and username blank, only "Quotation number is required." is
            // returned.
            if (string.IsNullOrWhiteSpace(quotationNumber))
                return (false, "Quotation number is required.");

            if (string.IsNullOrWhiteSpace(username))
                return (false, "Username is required.");

            if (string.IsNullOrWhiteSpace(password))
                return (false, "Password is required.");

            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                return (false, "API URL is required.");

            if (selectedElements == null || selectedElements.Count == 0)
                return (false, "At least one element must be selected.");


            if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out _))
                return (false, "Enter a valid API URL.");

            // The validation URL comes from AppConfiguration rather than from the caller, so a
            // misconfiguration fails here before any network call.
            if (string.IsNullOrWhiteSpace(AppConfiguration.ValidationApiUrl))
                return (false, "Material validation API URL is not configured.");

            if (!Uri.TryCreate(AppConfiguration.ValidationApiUrl, UriKind.Absolute, out _))
                return (false, "Configure a valid material validation API URL.");

            return (true, null);
        }

        /// <summary>
        /// SAP servisini başlat
        /// </summary>
        private void InitializeSapService(string apiBaseUrl, string username, string password)
        {
            // The config is built from the credentials first, and its BaseUrl is then overridden
            // with the caller's URL; the pre-validation URL also comes from configuration.
            var config = AppConfiguration.CreateSapClientConfig(username, password);
            config.BaseUrl = apiBaseUrl;

            _sapService = new SapClientService(config, AppConfiguration.PreValidationApiUrl);
        }

        /// <summary>
        /// SAP API bağlantı testi
        /// </summary>
        private async Task<ApiResult<bool>> TestSapConnection()
        {
            // An exception thrown by the test becomes a failed ApiResult, so the caller only needs
            // to check IsSuccess.
            try
            {
                return await _sapService.TestConnectionAsync();
            }
            catch (Exception ex)
            {
                return ApiResult<bool>.Failure("Connection test error", ex.Message);
            }
        }

        /// <summary>
        /// Quotation durumunu kontrol et
        /// </summary>
        public async Task<ApiResult<QuotationStatusDetail>> CheckQuotationStatusAsync(string quotationNumber, string username, string password, string apiBaseUrl, string language = null)
        {
            // dil verilmezse AppConfiguration.DefaultLanguageCode kullanılır
            language = language ?? AppConfiguration.DefaultLanguageCode;

            try
            {
                // Unlike the send flow, no connection test runs before the status query.
                InitializeSapService(apiBaseUrl, username, password);

                var credentials = new SapCredentials { Username = username, Password = password };

                return await _sapService.GetQuotationStatusAsync(quotationNumber, credentials, language);
            }
            catch (Exception ex)
            {
                // Any error, including one from building the service, comes back as a failed
                // ApiResult instead of an exception.
                return ApiResult<QuotationStatusDetail>.Failure("Status query error", ex.Message);
            }
            finally
            {
                _sapService?.Dispose();
            }
        }

        /// <summary>
        /// Elementlerin quotation formatında önizlemesini al
        /// </summary>
        public async Task<EnhancedElementPreviewInfo> GetElementsPreviewAsync(ICollection<Autodesk.Revit.DB.Element> elements)
        {
            var preview = new EnhancedElementPreviewInfo();

            try
            {
                _dataExtractor = new RevitToSapDataExtractor();

                // Material validation servis bağlantısını kontrol et
                preview.ValidationConnectionAvailable = await _dataExtractor.TestValidationConnectionAsync();

                // A null elements collection throws here, and the catch turns that into
                // PreviewError on a preview holding only the connection flag.
                preview.TotalCount = elements.Count;

                // An element counts as valid only when its material number parameter exists, has a
                // value and reads as a non-empty string.
                var validElements = elements.Where(e => IsValidElementForSap(e)).ToList();
                preview.ValidElementCount = validElements.Count;
                preview.InvalidElementCount = elements.Count - validElements.Count;

                // A sample extraction runs only when at least one element is valid and the
                // validation service answered; otherwise the preview carries counts alone.
                if (validElements.Count > 0 && preview.ValidationConnectionAvailable)
                {
                    // İlk 3 element için sample preview oluştur
                    var sampleElements = validElements.Take(3).ToList();
                    var sampleResult = await _dataExtractor.ExtractQuotationItemsAsync(sampleElements);

                    if (sampleResult.IsSuccess)
                    {
                        preview.SampleItems = sampleResult.QuotationItems;
                        preview.ValidationResult = sampleResult.ValidationResult;
                        // HasQuantityCalculations is true when any processed sample element's
                        // calculated quantity differs from its original quantity.
                        preview.HasQuantityCalculations = sampleResult.ProcessedElements.Any(pe => pe.IsProcessed && pe.OriginalQuantity != pe.CalculatedQuantity);
                    }
                    else
                    {
                        preview.PreviewError = sampleResult.ErrorMessage;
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
        /// Element SAP için geçerli mi kontrol et
        /// </summary>
        private bool IsValidElementForSap(Autodesk.Revit.DB.Element element)
        {
            // Any exception during the parameter lookup makes the element count as invalid rather
            // than failing the whole preview.
            try
            {
                if (element == null) return false;

                var materialParam = element.LookupParameter(AppConfiguration.SapParameters.MaterialNumberParameter);
                if (materialParam == null || !materialParam.HasValue || string.IsNullOrEmpty(materialParam.AsString()))
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void DebugSelectedElements(ICollection<Autodesk.Revit.DB.Element> elements)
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
        /// Disposes whichever service and extractor the fields currently reference, skipping nulls.
        /// </summary>
        public void Dispose()
        {
            _sapService?.Dispose();
            _dataExtractor?.Dispose();
        }
    }
}
