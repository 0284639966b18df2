/*
 * Fills a parameter dictionary with rating and busbar size values fetched from a products web API,
 * under keys ending in _RD, and later folds those _RD values back into the plain keys. AddRdValues
 * posts the SAP code to the RModule endpoint. It then posts the returned rating, together with
 * three product attributes from originalRootValues, to the width-height endpoint. One static
 * HttpClient with a 30 second timeout and a JSON Accept header serves all calls, and each call
 * blocks on the async methods. Failures are shown to the user through the dialog helper and
 * surface as null or false, not as exceptions.
 */
using BusbarPluginV2_R19_R20_R21.UI;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services
{
    /// <summary>
    /// Response of the RModule endpoint; both values are read as integers.
    /// </summary>
    public class RModuleDto
    {
        public int ANMA_AKIMI { set; get; }
        public int AKIM_TANIMI { set; get; }
    }

    /// <summary>
    /// Request body for width-height. Every field travels as a string, so the integer ratings are
    /// converted with ToString before sending.
    /// </summary>
    public class BusbarDimensionsRequestDto
    {
        public string ANMA_AKIMI { set; get; }
        public string AKIM_TANIMI { set; get; }
        public string ANA_URUN_GRUBU { set; get; }
        public string ILETKEN_CINSI { set; get; }
        public string ILETKEN_SAYISI { set; get; }
    }

    /// <summary>
    /// Sizes come back as strings; AddRdValues parses them to int and stores null when parsing
    /// fails.
    /// </summary>
    public class BusbarDimensionsDto
    {
        public string BUSBAR_GENISLIK { set; get; }
        public string BUSBAR_YUKSEKLIK { set; get; }
    }

    /// <summary>
    /// Request body for RModule; Json.NET serializes the property under the name sapCode as
    /// written.
    /// </summary>
    public class SapCodeDto
    {
        public string sapCode { set; get; }
    }

    public static class ModuleCodeConfigHelper
    {
        private readonly static HttpClient httpClient;
        private readonly static string apiBaseUrl;

        // RModule konfigürasyonları için cache
        private readonly static Dictionary<string, RModuleDto> cachedConfigurations;

        /// <summary>
        /// Runs once before first use. The base URL comes from ServiceUrls under PRODUCTS_API_URL,
        /// with a built-in fallback.
        /// </summary>
        static ModuleCodeConfigHelper()
        {
            httpClient = new HttpClient();
            apiBaseUrl = BusbarPluginV2_R19_R20_R21.Services.ServiceUrls.Get("PRODUCTS_API_URL", "https://products.example/api/product");
            cachedConfigurations = new Dictionary<string, RModuleDto>();
            httpClient.Timeout = System.TimeSpan.FromSeconds(30);
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// SAP Code'a göre RModule konfigürasyonunu getirir
        /// </summary>
        public static RModuleDto GetModuleConfiguration(int sapCode)
        {
            // The cache key is the decimal string of the code, so 1234 becomes "1234". Only
            // successful, non-null results are cached, so a failed lookup is retried on the next
            // call.
            string sapCodeStr = sapCode.ToString();

            // Cache'den kontrol et
            if (cachedConfigurations.ContainsKey(sapCodeStr))
            {
                return cachedConfigurations[sapCodeStr];
            }

            try
            {
                var apiUrl = apiBaseUrl + "/RModule";
                var request = new SapCodeDto { sapCode = sapCodeStr };
                var jsonContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

                // Blocks the calling thread until the POST completes or the 30 second client
                // timeout fires; a timeout or network error lands in the outer catch.
                HttpResponseMessage response = httpClient.PostAsync(apiUrl, jsonContent).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    try
                    {
                        var rModuleConfig = JsonConvert.DeserializeObject<RModuleDto>(responseBody);

                        // A body of JSON null deserializes to null and falls through to return
                        // null without any dialog.
                        if (rModuleConfig != null)
                        {
                            // Cache'e ekle
                            cachedConfigurations[sapCodeStr] = rModuleConfig;
                            return rModuleConfig;
                        }
                    }
                    catch (Exception ex)
                    {
                        VELVERENDialog.ShowError($"RModule JSON error: {ex.Message}", "Error");
                    }
                }
                else
                {
                    VELVERENDialog.ShowError($"API response error: {response.StatusCode} - {response.ReasonPhrase}", "Error");
                }
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError($"Error retrieving module configuration: {ex.Message}", "Error");
            }

            return null;
        }

        /// <summary>
        /// Busbar boyutlarını getirir
        /// </summary>
        private static BusbarDimensionsDto GetBusbarDimensions(int anmaAkimi, int akimTanimi, string anaUrunGrubu, string iletkenCinsi, string iletkenSayisi)
        {
            // Results are not cached, so every AddRdValues call makes this request. Any failure
            // returns null after a dialog, and a successful but empty body also yields null.
            try
            {
                var apiUrl = apiBaseUrl + "/width-height";
                var request = new BusbarDimensionsRequestDto
                {
                    ANMA_AKIMI = anmaAkimi.ToString(),
                    AKIM_TANIMI = akimTanimi.ToString(),
                    ANA_URUN_GRUBU = anaUrunGrubu,
                    ILETKEN_CINSI = iletkenCinsi,
                    ILETKEN_SAYISI = iletkenSayisi
                };

                var jsonContent = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

                HttpResponseMessage response = httpClient.PostAsync(apiUrl, jsonContent).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    try
                    {
                        return JsonConvert.DeserializeObject<BusbarDimensionsDto>(responseBody);
                    }
                    catch (Exception ex)
                    {
                        VELVERENDialog.ShowError($"Width-Height JSON error: {ex.Message}", "Error");
                    }
                }
                else
                {
                    VELVERENDialog.ShowError($"Busbar dimensions API response error: {response.StatusCode} - {response.ReasonPhrase}", "Error");
                }
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError($"Error retrieving busbar dimensions: {ex.Message}", "Error");
            }

            return null;
        }

        /// <summary>
        /// SAP Code ile API'den gelen RModule konfigürasyonu ile rootValues'u günceller
        /// </summary>
        public static bool AddRdValues(int sapCode, Dictionary<string, object> rootValues, Dictionary<string, object> originalRootValues = null)
        {
            // The three product attributes come only from originalRootValues. A null
            // originalRootValues therefore always ends in the ANA_URUN_GRUBU warning and false,
            // after the RModule request has already been made.
            if (rootValues == null)
            {
                VELVERENDialog.ShowWarning("rootValues parameter cannot be null!", "Warning");
                return false;
            }

            try
            {
                // API'den modül bilgilerini al
                var rModuleConfig = GetModuleConfiguration(sapCode);

                if (rModuleConfig == null)
                {
                    VELVERENDialog.ShowWarning($"Module information could not be retrieved for SAP Code {sapCode}!", "Warning");
                    return false;
                }

                // orjinalRootValues'den ANA_URUN_GRUBU, ILETKEN_CINSI, ILETKEN_SAYISI değerlerini al
                string anaUrunGrubu = originalRootValues != null && originalRootValues.ContainsKey("ANA_URUN_GRUBU") ? originalRootValues["ANA_URUN_GRUBU"]?.ToString() : null;
                string iletkenCinsi = originalRootValues != null && originalRootValues.ContainsKey("ILETKEN_CINSI") ? originalRootValues["ILETKEN_CINSI"]?.ToString() : null;
                string iletkenSayisi = originalRootValues != null && originalRootValues.ContainsKey("ILETKEN_SAYISI") ? originalRootValues["ILETKEN_SAYISI"]?.ToString() : null;

                // Each attribute must be present and non-empty after ToString; a key mapped to
                // null counts as missing.
                if (string.IsNullOrEmpty(anaUrunGrubu))
                {
                    VELVERENDialog.ShowWarning("ANA_URUN_GRUBU value not found!", "Warning");
                    return false;
                }

                if (string.IsNullOrEmpty(iletkenCinsi))
                {
                    VELVERENDialog.ShowWarning("ILETKEN_CINSI value not found!", "Warning");
                    return false;
                }

                if (string.IsNullOrEmpty(iletkenSayisi))
                {
                    VELVERENDialog.ShowWarning("ILETKEN_SAYISI value not found!", "Warning");
                    return false;
                }

                // Busbar boyutlarını getir
                var busbarDimensions = GetBusbarDimensions(
                    rModuleConfig.ANMA_AKIMI,
                    rModuleConfig.AKIM_TANIMI,
                    anaUrunGrubu,
                    iletkenCinsi,
                    iletkenSayisi
                );

                // RModule bilgilerini _RD ile eşleştir
                rootValues["ANMA_AKIMI_RD"] = rModuleConfig.ANMA_AKIMI;
                // AKIM_TANIMI_RD is stored as a string, so 3 becomes "3", while ANMA_AKIMI_RD
                // stays an int. Both are written whether or not the size lookup succeeded.
                rootValues["AKIM_TANIMI_RD"] = rModuleConfig.AKIM_TANIMI.ToString();

                // Busbar boyutlarını _RD suffix'i ile ekle
                if (busbarDimensions != null)
                {
                    // int.TryParse rejects decimals and empty text, so "120" becomes 120 while
                    // "120.5" or null becomes a null entry.
                    if (int.TryParse(busbarDimensions.BUSBAR_GENISLIK, out int genislik))
                        rootValues["BUSBAR_GENISLIK_RD"] = genislik;
                    else
                        rootValues["BUSBAR_GENISLIK_RD"] = null;

                    if (int.TryParse(busbarDimensions.BUSBAR_YUKSEKLIK, out int yukseklik))
                        rootValues["BUSBAR_YUKSEKLIK_RD"] = yukseklik;
                    else
                        rootValues["BUSBAR_YUKSEKLIK_RD"] = null;
                }
                else
                {
                    // A failed size lookup still returns true. The size keys are set to null, so
                    // ConvertRdValuesToNormalValues later overwrites the plain size values with
                    // null too.
                    VELVERENDialog.ShowWarning("Busbar dimensions could not be retrieved! RD values will be set to NULL.", "Warning");
                    rootValues["BUSBAR_GENISLIK_RD"] = null;
                    rootValues["BUSBAR_YUKSEKLIK_RD"] = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError($"AddRdValues error: {ex.Message}", "Error");
                return false;
            }
        }

        /// <summary>
        /// Geriye dönük uyumluluk için string overload
        /// </summary>
        public static bool AddRdValues(string moduleCode, Dictionary<string, object> rootValues, Dictionary<string, object> originalRootValues = null)
        {
            // moduleCode is only checked for emptiness and quoted in the warning. The SAP code is
            // read from rootValues["SAPCode"], which may be a boxed int or text that parses as an
            // int: "1234" works, while "12.5" is rejected with a warning.
            if (string.IsNullOrEmpty(moduleCode))
            {
                VELVERENDialog.ShowWarning("Module code cannot be empty!", "Warning");
                return false;
            }

            if (rootValues == null)
            {
                VELVERENDialog.ShowWarning("rootValues parameter cannot be null!", "Warning");
                return false;
            }

            // SAPCode değerini kullan
            if (rootValues.ContainsKey("SAPCode") && rootValues["SAPCode"] != null)
            {
                int sapCode;
                if (rootValues["SAPCode"] is int)
                {
                    sapCode = (int)rootValues["SAPCode"];
                }
                else if (!int.TryParse(rootValues["SAPCode"]?.ToString(), out sapCode))
                {
                    VELVERENDialog.ShowWarning($"SAPCode could not be converted! Value: {rootValues["SAPCode"]}", "Warning");
                    return false;
                }

                return AddRdValues(sapCode, rootValues, originalRootValues);
            }
            else
            {
                VELVERENDialog.ShowWarning($"SAPCode not found for module code '{moduleCode}'!", "Warning");
                return false;
            }
        }

        /// <summary>
        /// _RD ile biten değerleri normal değerlere çevirir ve destinationValues'a aktarır.
        /// Tüm _RD değerleri normal değerlerden ÖNCELİKLİDİR.
        /// </summary>
        public static bool ConvertRdValuesToNormalValues(Dictionary<string, object> sourceValues, Dictionary<string, object> destinationValues)
        {
            // Returns true only when at least one of the four known _RD keys is in sourceValues;
            // copying plain keys alone does not count as a change.
            if (sourceValues == null || destinationValues == null)
                return false;

            bool hasChanges = false;

            // _RD ile bitmeyen değerleri aktar
            foreach (var kvp in sourceValues)
            {
                // _RD keys other than the four mapped below are dropped and never reach
                // destinationValues.
                if (kvp.Key.EndsWith("_RD")) continue;
                destinationValues[kvp.Key] = kvp.Value;
            }

            // Frontend'de _RD formatında gelen alanları normal alanlara map et
            if (sourceValues.ContainsKey("ANMA_AKIMI_RD"))
            {
                // _RD values override both the plain values copied above and any already in
                // destinationValues, even when the _RD value is null. For example, source
                // {ANMA_AKIMI: 400, ANMA_AKIMI_RD: 630} leaves ANMA_AKIMI at 630.
                var value1 = sourceValues["ANMA_AKIMI_RD"];
                if (destinationValues.ContainsKey("ANMA_AKIMI"))
                    destinationValues["ANMA_AKIMI"] = value1;
                else
                    destinationValues.Add("ANMA_AKIMI", value1);
                hasChanges = true;
            }

            if (sourceValues.ContainsKey("AKIM_TANIMI_RD"))
            {
                var value2 = sourceValues["AKIM_TANIMI_RD"];
                if (destinationValues.ContainsKey("AKIM_TANIMI"))
                    destinationValues["AKIM_TANIMI"] = value2;
                else
                    destinationValues.Add("AKIM_TANIMI", value2);
                hasChanges = true;
            }

            if (sourceValues.ContainsKey("BUSBAR_GENISLIK_RD"))
            {
                var value3 = sourceValues["BUSBAR_GENISLIK_RD"];
                if (destinationValues.ContainsKey("BUSBAR_GENISLIK"))
                    destinationValues["BUSBAR_GENISLIK"] = value3;
                else
                    destinationValues.Add("BUSBAR_GENISLIK", value3);
                hasChanges = true;
            }

            if (sourceValues.ContainsKey("BUSBAR_YUKSEKLIK_RD"))
            {
                var value4 = sourceValues["BUSBAR_YUKSEKLIK_RD"];
                if (destinationValues.ContainsKey("BUSBAR_YUKSEKLIK"))
                    destinationValues["BUSBAR_YUKSEKLIK"] = value4;
                else
                    destinationValues.Add("BUSBAR_YUKSEKLIK", value4);
                hasChanges = true;
            }

            return hasChanges;
        }
    }
}
