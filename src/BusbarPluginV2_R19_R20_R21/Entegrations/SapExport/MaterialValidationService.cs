/*
 * Checks material codes against a remote HTTP validation service and converts quantities using the
 * returned material data. The constructor fixes the base URL and creates one HttpClient with a
 * JSON Accept header and a configured timeout. ValidateMaterialsAsync posts the distinct codes and
 * maps the JSON reply into MalzemeDto objects inside a MaterialValidationResult. Every failure
 * path, including use after disposal, is reported through IsSuccess and ErrorMessage rather than
 * as an exception, and TestConnectionAsync relies on that by sending one placeholder code. The
 * caller owns the instance and must call Dispose to release the HttpClient; after that, validation
 * returns an error result and the connection test returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    public class MaterialValidationService : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _validationApiUrl;
        /// <summary>
        /// Set by Dispose and checked by both async methods before they use the client.
        /// </summary>
        private bool _disposed = false;

        public MaterialValidationService(string validationApiUrl = null)
        {
            // An explicit URL takes precedence over the configured one. If both are null or empty
            // the constructor throws, so no instance can exist without a base URL.
            _validationApiUrl = validationApiUrl ?? AppConfiguration.ValidationApiUrl;
            if (string.IsNullOrEmpty(_validationApiUrl))
            {
                throw new ArgumentNullException(nameof(_validationApiUrl), "Validation API URL must be configured");
            }
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(AppConfiguration.ValidationApiTimeoutSeconds)
            };

            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<MaterialValidationResult> ValidateMaterialsAsync(List<string> materialCodes)
        {
            try
            {
                // This is thrown inside the try, so the ObjectDisposedException handler below
                // turns it into an error result and it never reaches the caller.
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(MaterialValidationService));
                }

                // A null or empty list gives a failed result without any network call.
                if (materialCodes == null || !materialCodes.Any())
                {
                    return new MaterialValidationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Material code list is empty."
                    };
                }

                // Duplicates are removed only from the request body. RequestedCount and
                // NotFoundCodes below use the caller's list, so [A, A, B] sends two codes but
                // reports 3 requested.
                var request = new MaterialValidationRequest
                {
                    MaterialCodes = materialCodes.Distinct().ToList()
                };

                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");


                // A connection failure raises HttpRequestException and an elapsed client timeout
                // raises TaskCanceledException; both are caught below.
                var response = await _httpClient.PostAsync($"{_validationApiUrl}/api/malzemeler/validate", content);

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    var materials = JsonConvert.DeserializeObject<List<Malzemeler>>(responseJson);



                    // Each returned record is copied field by field into a MalzemeDto, so a field
                    // added to either type must also be added to this mapping.
                    var validatedMaterials = materials.Select(m => new MalzemeDto
                    {
                        Id = m.Id,
                        Matnr = m.Matnr,
                        Spart = m.Spart,
                        AnaUrunGrubu = m.AnaUrunGrubu,
                        AltUrunGrubu = m.AltUrunGrubu,
                        EasyBusbar = m.EasyBusbar,
                        EasyList = m.EasyList,
                        Tr = m.Tr,
                        En = m.En,
                        Ru = m.Ru,
                        It = m.It,
                        Vrkme = m.Vrkme,
                        Msehl = m.Msehl,
                        Umrez = m.Umrez,
                        Katsy = m.Katsy,
                        Meins = m.Meins,
                        VkorgAll = m.VkorgAll,
                        Mtart = m.Mtart,
                        Ntgew = m.Ntgew,
                        Gewei = m.Gewei,
                        Zzsdpic = m.Zzsdpic,
                        CreatedAt = m.CreatedAt,
                        UpdatedAt = m.UpdatedAt
                    }).ToList();

                    // FoundCount is the number of records returned. NotFoundCodes lists each
                    // requested code for which no record has an exactly matching, case-sensitive
                    // Matnr.
                    return new MaterialValidationResult
                    {
                        IsSuccess = true,
                        ValidatedMaterials = validatedMaterials,
                        RequestedCount = materialCodes.Count,
                        FoundCount = materials.Count,
                        NotFoundCodes = materialCodes.Where(code =>
                            !materials.Any(m => m.Matnr == code)).ToList()
                    };
                }
                else
                {
                    // A non-success status is not thrown: IsSuccess stays false and the message
                    // carries the status code and the response body.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    return new MaterialValidationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = $"API error ({response.StatusCode}): {errorContent}"
                    };
                }
            }
            catch (HttpRequestException httpEx)
            {
                return new MaterialValidationResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Connection error: {httpEx.Message}"
                };
            }
            catch (TaskCanceledException)
            {
                return new MaterialValidationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "The request timed out."
                };
            }
            catch (ObjectDisposedException)
            {
                return new MaterialValidationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "The service has been disposed."
                };
            }

            catch (Exception ex)
            {
                // Any other exception, such as malformed JSON in the reply, also ends as a failed
                // result, so callers only need to check IsSuccess.
                return new MaterialValidationResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Unexpected error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// The quantity is returned unchanged when the material is null, when Vrkme equals Meins
        /// ignoring case, when Katsy or Umrez is missing, or when Umrez is zero. Otherwise the
        /// result is quantity × Katsy / Umrez; for example 4 × 3 / 2 gives 6 and 5 × 1 / 2 gives
        /// 2.5.
        /// </summary>
        public decimal CalculateQuantity(decimal originalQuantity, MalzemeDto material)
        {
            if (material == null)
            {
                return originalQuantity;
            }

            if (String.Equals(material.Vrkme,material.Meins,StringComparison.OrdinalIgnoreCase))
            {
                return originalQuantity;
            }

            if (material.Katsy.HasValue &&
                material.Umrez.HasValue && material.Umrez.Value != 0)
            {
                decimal step1 = (originalQuantity * material.Katsy.Value) / material.Umrez.Value;

                // The text check uses the current culture's formatting. Only a value that prints
                // ending in ",0" goes through Math.Floor, which yields the same whole number;
                // every other case returns step1 as computed.
                string result = step1.ToString();
                if (result.EndsWith(",0"))
                {
                    return Math.Floor(step1);
                }
                else if (result.Contains(","))
                {
                    return step1;
                }
                else
                {
                    return step1;
                }
            }
            return originalQuantity;
        }

        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                if (_disposed) return false;

                // A placeholder code is enough here: success depends only on the service answering
                // with a success status, not on the code being found.
                var testCodes = new List<string> { "TEST_CONNECTION" };
                var testResult = await ValidateMaterialsAsync(testCodes);

                return testResult != null && testResult.IsSuccess;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Repeated calls do nothing. An exception from disposing the client is discarded, and the
        /// flag is still set in finally.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                try
                {
                    _httpClient?.Dispose();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _disposed = true;
                }
            }
        }
    }

    /// <summary>
    /// Outcome of one validation call. On failure only IsSuccess and ErrorMessage are filled, the
    /// lists stay empty and the counts stay 0.
    /// </summary>
    public class MaterialValidationResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public List<MalzemeDto> ValidatedMaterials { get; set; } = new List<MalzemeDto>();
        public List<string> NotFoundCodes { get; set; } = new List<string>();
        public int RequestedCount { get; set; }
        public int FoundCount { get; set; }

        public bool HasNotFoundItems => NotFoundCodes.Any();

        /// <summary>
        /// On success this reports found against requested and appends the not-found codes
        /// separated by commas, e.g. "Validation complete. 2/3 materials found. Not found: C".
        /// </summary>
        public string GetSummaryMessage()
        {
            if (!IsSuccess)
                return $"Error: {ErrorMessage}";

            return $"Validation complete. {FoundCount}/{RequestedCount} materials found." +
                   (HasNotFoundItems ? $" Not found: {string.Join(", ", NotFoundCodes)}" : "");
        }
    }

    public class MaterialValidationRequest
    {
        public List<string> MaterialCodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Material record as returned by the service. Umrez and Katsy are nullable, and
    /// CalculateQuantity falls back to the original quantity when either is null.
    /// </summary>
    public class MalzemeDto
    {
        public int Id { get; set; }
        public string Matnr { get; set; }
        public string Spart { get; set; }
        public string AnaUrunGrubu { get; set; }
        public string AltUrunGrubu { get; set; }
        public string EasyBusbar { get; set; }
        public string EasyList { get; set; }
        public string Tr { get; set; }
        public string En { get; set; }
        public string Ru { get; set; }
        public string It { get; set; }
        public string Vrkme { get; set; }
        public string Msehl { get; set; }
        public int? Umrez { get; set; }
        public int? Katsy { get; set; }
        public string Meins { get; set; }
        public string VkorgAll { get; set; }
        public string Mtart { get; set; }
        public decimal? Ntgew { get; set; }
        public string Gewei { get; set; }
        public string Zzsdpic { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }


    }
}
