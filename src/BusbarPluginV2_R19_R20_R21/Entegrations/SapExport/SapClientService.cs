using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    /// <summary>
    /// Service class for communicating with SAP Quotation API
    /// </summary>
    public class SapClientService : IDisposable
    {
        // Path to the diagnostic log of the most recent SAP request (null before the first call).
        public string LastDiagnosticLogPath { get; private set; }

        // Status of the most recent SAP request log. Reports that no log was started when no request has been issued.
        public string LastDiagnosticLogStatus { get { return lastExchange?.Status ?? "No SAP request log was started."; } }

        // Carry the progress of the status verification to the calling form:
        //   StatusProgress  -> progress line
        //   StatusCountdown -> countdown value
        public Action<string> StatusProgress { get; set; }
        /// <summary>
        /// Both are read when CreateQuotationAsync starts polling and passed to SapStatusMonitor
        /// unchanged.
        /// </summary>
        public Action<int> StatusCountdown { get; set; }

        private readonly HttpClient _httpClient;
        private readonly SapClientConfiguration _config;
        private readonly string _preValidationApiUrl;
        private bool _disposed;

        /// <summary>
        /// Constructor for SAP API client
        /// </summary>
        /// <param name="config">SAP connection configuration</param>
        /// <param name="preValidationApiUrl">Pre-validation API URL</param>
        public SapClientService(SapClientConfiguration config, string preValidationApiUrl = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _preValidationApiUrl = preValidationApiUrl;

            // The constructor throws if BaseUrl is not an absolute URI. TimeoutSeconds caps every
            // call on this client; status detail calls also have their own 15 s limit, and
            // whichever is shorter applies.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_config.BaseUrl),
                Timeout = TimeSpan.FromSeconds(_config.TimeoutSeconds)
            };

            // Set Accept header only. Content-Type belongs to the request body and
            // is applied via StringContent.
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // DMZ reverse-proxy authentication.
            AppConfiguration.ApplyDmzAuth(_httpClient);
        }

        // The diagnostic log of the most recent SAP request.
        private SapExchangeLog lastExchange;

        /// <summary>
        /// Creates a quotation in SAP
        /// </summary>
        /// <param name="request">Quotation creation request</param>
        /// <returns>API result with quotation response</returns>
        public async Task<ApiResult<CreateQuotationResponse>> CreateQuotationAsync(CreateQuotationRequest request)
        {
            // The create call and every status poll are recorded in the diagnostic log.
            SapExchangeLog exchange = null;

            // The specific catch blocks must stay ahead of the general one, which would otherwise
            // take every exception.
            try
            {
                // Validation failures return before a log is started, so LastDiagnosticLogPath and
                // LastDiagnosticLogStatus still describe the previous request.
                if (request == null)
                {
                    return ApiResult<CreateQuotationResponse>.Failure("Request cannot be null.");
                }

                if (string.IsNullOrEmpty(request.QuotationNumber))
                {
                    return ApiResult<CreateQuotationResponse>.Failure("Quotation number is required.");
                }

                if (request.Items == null || request.Items.Count == 0)
                {
                    return ApiResult<CreateQuotationResponse>.Failure("Quotation items are required.");
                }

                if (request.SapCredentials == null || string.IsNullOrEmpty(request.SapCredentials.Username) || string.IsNullOrEmpty(request.SapCredentials.Password))
                {
                    return ApiResult<CreateQuotationResponse>.Failure("SAP credentials are required.");
                }

                // The request is serialized to JSON and POSTed to the remote API.
                var jsonContent = JsonConvert.SerializeObject(request, Formatting.Indented);
                // The path has no leading slash and is resolved against BaseAddress the same way
                // PostAsync resolves it, so the logged URL matches the one called.
                var fullUrl = new Uri(_httpClient.BaseAddress, "api/quotation/create").ToString();
                // Every later use of the log is null-conditional, so the send goes ahead even
                // without a log.
                exchange = SapExchangeLog.Start("create", fullUrl, jsonContent);
                LastDiagnosticLogPath = exchange?.FilePath;
                // Only one log is tracked; each create or pre-validation call replaces it.
                lastExchange = exchange;
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync("api/quotation/create", content);
                var responseContent = await response.Content.ReadAsStringAsync();
                // The body is logged before the status check, so error responses are kept for
                // diagnosis too.
                exchange?.Complete((int)response.StatusCode, responseContent);

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<CreateQuotationResponse>(responseContent);
                    if (result == null)
                    {
                        // Thrown so the JSON catch below records the failure in the log.
                        throw new JsonException("Empty SAP create response.");
                    }

                    // Error (E) or abort (A/X) messages in the response mark the
                    // quotation as failed, regardless of the HTTP status.
                    if (result.Messages != null && result.Messages.Any(m => m.Type == "E" || m.Type == "A" || m.Type == "X"))
                    {
                        result.Success = false;
                    }

                    // Polling runs only when the server's flag survived the message check above.
                    if (result.Success)
                    {
                        // Captured by the polling callback and holds the last successful status;
                        // it stays null if no poll succeeded, and then only the generic error
                        // below is added.
                        QuotationStatusDetail lastStatus = null;

                        // Confirm the commit by polling the quotation status through SapStatusMonitor
                        // before success is reported.
                        bool committed = await SapStatusMonitor.WaitAsync(
                            request.QuotationNumber,
                            async () =>
                            {
                                var r = await GetQuotationStatusAsync(request.QuotationNumber, request.SapCredentials, request.Language);
                                // Keep the structured status for the error report.
                                if (!r.IsSuccess || r.Data == null)
                                {
                                    // A failed or empty status becomes an exception, so lastStatus
                                    // only ever holds a real status detail.
                                    throw new InvalidOperationException("Status query failed.");
                                }
                                lastStatus = r.Data;
                                return JObject.FromObject(r.Data);
                            },
                            (attempt, statusJson) => {
                                // Each poll attempt is written to the same log file as the create
                                // call.
                                if (exchange != null)
                                    exchange.RecordStatus(attempt, statusJson);
                            },
                            StatusProgress,
                            null,
                            40,
                            StatusCountdown);

                        // The polling outcome overrides the server's flag, so a quotation whose
                        // commit was not confirmed is reported as failed even after HTTP 200.
                        result.Success = committed;

                        if (!committed)
                        {
                            // The server may omit Messages.
                            result.Messages = result.Messages ?? new List<ResponseMessage>();
                            foreach (var sm in lastStatus?.Messages ?? new List<StatusMessage>())
                            {
                                result.Messages.Add(new ResponseMessage
                                {
                                    Type = sm.Type,
                                    Id = sm.Id,
                                    Number = sm.Number,
                                    Message = sm.Message,
                                    Parameter = sm.Parameter,
                                    Field = sm.Field,
                                    System = sm.System
                                });
                            }
                            // Always appended last, even when no status messages could be copied.
                            result.Messages.Add(new ResponseMessage
                            {
                                Type = "E",
                                Message = "SAP reported an error or completion could not be confirmed. Export the error report and check quotation status before sending again."
                            });
                        }
                    }

                    // ApiResult success only means the exchange completed; the caller must still
                    // check result.Success, which is false when SAP reported errors or the commit
                    // was not confirmed.
                    return ApiResult<CreateQuotationResponse>.Success(result);
                }
                else
                {
                    var message = responseContent;
                    // The raw response body is kept as the error detail.
                    return ApiResult<CreateQuotationResponse>.Failure($"API error: {response.StatusCode}", message);
                }
            }
            catch (HttpRequestException httpEx)
            {
                exchange?.Fail(httpEx.Message);
                return ApiResult<CreateQuotationResponse>.Failure("Connection error", httpEx.Message);
            }
            catch (TaskCanceledException timeoutEx)
            {
                // HttpClient signals its own timeout as TaskCanceledException, so this covers
                // TimeoutSeconds expiring.
                exchange?.Fail(timeoutEx.Message);
                return ApiResult<CreateQuotationResponse>.Failure("Timeout error", timeoutEx.Message);
            }
            catch (JsonException jsonEx)
            {
                exchange?.Fail(jsonEx.Message);
                return ApiResult<CreateQuotationResponse>.Failure("JSON parse error", jsonEx.Message);
            }
            catch (Exception ex)
            {
                exchange?.Fail(ex.Message);
                return ApiResult<CreateQuotationResponse>.Failure("Unexpected error", ex.Message);
            }
        }

        /// <summary>
        /// Checks quotation status by quotation numbers
        /// </summary>
        /// <param name="quotationNumbers">List of quotation numbers to check</param>
        /// <param name="language">Response language. Default: T</param>
        /// <returns>API result with quotation status</returns>
        public async Task<ApiResult<QuotationStatusResult>> CheckQuotationStatusAsync(List<string> quotationNumbers, string language = "T")
        {
            try
            {
                if (quotationNumbers == null || quotationNumbers.Count == 0)
                {
                    return ApiResult<QuotationStatusResult>.Failure("At least one quotation number is required.");
                }

                var request = new CheckStatusRequest
                {
                    QuotationNumbers = quotationNumbers,
                    Language = language
                };
                var jsonContent = JsonConvert.SerializeObject(request, Formatting.Indented);
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                // Unlike create and pre-validation, this call is not written to the diagnostic
                // log.
                var response = await _httpClient.PostAsync("api/quotation/status", content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<QuotationStatusResult>(responseContent);
                    return ApiResult<QuotationStatusResult>.Success(result);
                }
                else
                {
                    var errorMessage = await response.Content.ReadAsStringAsync();
                    return ApiResult<QuotationStatusResult>.Failure($"API error: {response.StatusCode}", errorMessage);
                }
            }
            catch (Exception ex)
            {
                return ApiResult<QuotationStatusResult>.Failure("Status query error", ex.Message);
            }
        }

        /// <summary>
        /// Sends a project to the pre-validation API before SAP submission.
        /// </summary>
        /// <param name="request">The project payload to validate.</param>
        /// <returns>API result containing the validated/updated payload.</returns>
        public async Task<ApiResult<CreateQuotationRequest>> PreValidateQuotationAsync(CreateQuotationRequest request)
        {
            // See CreateQuotationAsync: the request is recorded in the diagnostic log.
            SapExchangeLog exchange = null;

            try
            {
                // The configuration is checked before a log is started, so a missing URL leaves
                // the previous log in place.
                if (string.IsNullOrEmpty(_preValidationApiUrl))
                {
                    return ApiResult<CreateQuotationRequest>.Failure("Pre-validation API URL is not configured.");
                }

                var jsonContent = JsonConvert.SerializeObject(request, Formatting.Indented);
                // The URL is built the same way here and for the call below, so the log matches
                // the request sent.
                exchange = SapExchangeLog.Start("pre-validation", _preValidationApiUrl + "/api/product/pre-validate", jsonContent);
                LastDiagnosticLogPath = exchange?.FilePath;
                lastExchange = exchange;
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                // Pre-validation uses its own client with a 60 s timeout.
                using (var preValidationClient = new HttpClient())
                {
                    // This client has no BaseAddress, Accept header or DMZ authentication; only
                    // the shared client gets those.
                    preValidationClient.Timeout = TimeSpan.FromSeconds(60);
                    var response = await preValidationClient.PostAsync(_preValidationApiUrl + "/api/product/pre-validate", content);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    exchange?.Complete((int)response.StatusCode, responseContent);

                    if (response.IsSuccessStatusCode)
                    {
                        // The response body replaces the request; the caller should submit this
                        // returned payload rather than the original.
                        var validated = JsonConvert.DeserializeObject<CreateQuotationRequest>(responseContent);
                        return ApiResult<CreateQuotationRequest>.Success(validated);
                    }
                    else
                    {
                        return ApiResult<CreateQuotationRequest>.Failure($"Pre-validation API error: {response.StatusCode}", responseContent);
                    }
                }
            }
            catch (Exception ex)
            {
                exchange?.Fail(ex.Message);
                return ApiResult<CreateQuotationRequest>.Failure("Unexpected pre-validation error", ex.Message);
            }
        }

        /// <summary>
        /// Gets detailed status of a specific quotation by quotation number.
        /// POST /api/quotation/status/&lt;quotationNumber&gt;
        /// SAP credentials are required and passed in the request body.
        /// </summary>
        /// <param name="quotationNumber">Quotation number to check</param>
        /// <param name="credentials">SAP credentials (Username and Password required)</param>
        /// <param name="language">Response language. Default: T</param>
        /// <returns>Quotation status detail</returns>
        public async Task<ApiResult<QuotationStatusDetail>> GetQuotationStatusAsync(string quotationNumber, SapCredentials credentials, string language = "T")
        {
            try
            {
                if (string.IsNullOrEmpty(quotationNumber))
                {
                    return ApiResult<QuotationStatusDetail>.Failure("Quotation number is required.");
                }

                if (credentials == null || string.IsNullOrEmpty(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
                {
                    return ApiResult<QuotationStatusDetail>.Failure("SAP credentials are required.");
                }

                // The quotation number travels in the URL path, not in the body.
                var request = new GetQuotationStatusRequest
                {
                    Language = language,
                    SapCredentials = credentials
                };
                var jsonContent = JsonConvert.SerializeObject(request, Formatting.Indented);
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                // Per-request 15 s timeout so a hanging gateway cannot block a poll cycle.
                // No retry here: the poller provides the retry cadence.
                HttpResponseMessage response;
                // PostAsync buffers the whole body by default, so the 15 s limit covers the full
                // response and the later read uses that buffer. Expiry throws
                // TaskCanceledException, which the catch below reports as a status query error.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    response = await _httpClient.PostAsync($"api/quotation/status/{quotationNumber}", content, cts.Token);
                }

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<QuotationStatusDetail>(responseContent);
                    return ApiResult<QuotationStatusDetail>.Success(result);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return ApiResult<QuotationStatusDetail>.Failure("Quotation not found.");
                }
                else
                {
                    var errorMessage = await response.Content.ReadAsStringAsync();
                    return ApiResult<QuotationStatusDetail>.Failure($"API error: {response.StatusCode}", errorMessage);
                }
            }
            catch (Exception ex)
            {
                return ApiResult<QuotationStatusDetail>.Failure("Status query error", ex.Message);
            }
        }

        /// <summary>
        /// Tests connection to the API
        /// </summary>
        /// <returns>Connection test result</returns>
        public async Task<ApiResult<bool>> TestConnectionAsync()
        {
            try
            {
                var statusResult = await CheckQuotationStatusAsync(new List<string> { "TEST_CONNECTION" });
                if (!statusResult.IsSuccess)
                {
                    return ApiResult<bool>.Failure("Connection test failed");
                }
                return ApiResult<bool>.Success(true);
            }
            catch (Exception ex)
            {
                return ApiResult<bool>.Failure("Connection test failed", ex.Message);
            }
        }

        /// <summary>
        /// Disposes the HTTP client
        /// </summary>
        public void Dispose()
        {
            // Calling Dispose again does nothing; _disposed is set in finally even if disposal
            // throws.
            if (!_disposed)
            {
                try { _httpClient?.Dispose(); }
                catch (Exception) { /* ignore disposal errors */ }
                finally { _disposed = true; }
            }
        }
    }
}
