/*
 * Connects the plugin to its HTTP backend and fills the shared static PluginDataStore. One static
 * HttpClient is built the first time the type is used. It carries a client certificate that is
 * cached next to the assembly and downloaded again only when a HEAD request reports a newer copy
 * on the server. LoadAllDataToMemoryAsync starts about thirty lookup requests at once and awaits
 * them together. Only then does it copy the results into the store and set IsDataLoaded, so a
 * failed load leaves the flag false and the next call reloads everything. Three private helpers
 * (keyed form POST, plain GET, JSON POST) turn responses into strings. The public methods differ
 * mainly in whether an HTTP error throws, returns null or false, or yields an empty list.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.UI;
using System.Diagnostics;

using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Reflection;

namespace BusbarPluginV2_R27.Services
{
    /// <summary>
    /// Instances hold no fields of their own. Every instance sends through the same static client
    /// and writes the same static store, so creating several instances changes neither the
    /// connections nor the cached data.
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// The same address is used both for the HEAD freshness check and for the download, so the
        /// date comparison always refers to the file that would be fetched.
        /// </summary>
        private const string CertificateUrl = "https://files.example/busbar/structures/certificates/cer.pfx";
        private const string CertificatePassword = "<certificate-password>";
        /// <summary>
        /// The static initializer runs CreateHttpClient once, on first use of the type. Loading the
        /// certificate, which may mean a network call and disk writes, therefore happens
        /// synchronously at that moment, and its outcome lasts for the rest of the process.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler();
            var cert = TryLoadClientCertificate();
            // When no certificate could be loaded, the handler keeps its default options and
            // requests go out without a client certificate.
            if (cert != null)
            {
                handler.ClientCertificates.Add(cert);
                // Manual makes the handler present exactly the certificates placed in
                // ClientCertificates instead of choosing one from the user's store.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            }
            return new HttpClient(handler);
        }

        private static string GetCertificateCachePath()
        {
            // The cache folder sits beside the executing assembly. CreateDirectory does nothing if
            // the folder already exists. If the folder cannot be created, the exception reaches
            // TryLoadClientCertificate's catch and no certificate is used.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string cacheDir = Path.Combine(dir, "Certificate");
            Directory.CreateDirectory(cacheDir);
            return Path.Combine(cacheDir, "cer.pfx");
        }

        private static bool ShouldRefreshCertificateCache(string localPath)
        {
            // If the file does not exist, we definitely need to download it
            if (!File.Exists(localPath))
                return true;

            try
            {
                // Check server's Last-Modified header without downloading the whole file
                var request = (HttpWebRequest)WebRequest.Create(CertificateUrl);
                // HEAD returns only the headers, so the check costs no file transfer. The 5000 ms
                // timeout caps how long GetResponse can hold up client creation.
                request.Method = "HEAD";
                request.Timeout = 5000;

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // When the server sends no Last-Modified header, HttpWebResponse.LastModified
                    // yields the current time, which is later than any local write time, so the
                    // file is downloaded on every start.
                    var serverDate = response.LastModified;
                    // The local time is when this machine wrote the file, not the server's
                    // modification time. For example, a server date of 10:00 UTC against a local
                    // write at 09:30 UTC returns true and triggers a download. After that download
                    // the local write time is later than 10:00, so the next check returns false.
                    var localDate = File.GetLastWriteTimeUtc(localPath);

                    // If the server's file is newer than our local file, trigger a download
                    return serverDate.ToUniversalTime() > localDate;
                }
            }
            catch
            {
                // If the internet is down or the check fails, do NOT overwrite the cache. 
                // Silently use the existing local cert to prevent crashing the plugin.
                return false;
            }
        }

        private static X509Certificate2 TryLoadClientCertificate()
        {
            try
            {
                string localPath = GetCertificateCachePath();

                if (ShouldRefreshCertificateCache(localPath))
                {
                    // If DownloadData throws, control jumps straight to the outer catch and the
                    // method returns null, so an older cached file is not loaded in that run.
                    using (var wc = new WebClient())
                    {
                        byte[] data = wc.DownloadData(CertificateUrl);
                        // WriteAllBytes replaces the whole cached file, which also updates its
                        // last write time used by the next freshness check.
                        File.WriteAllBytes(localPath, data);
                    }
                }

                if (File.Exists(localPath))
                {
                    // The PFX is parsed from the file's bytes with the password. MachineKeySet
                    // stores the private key in the machine key store, and PersistKeySet keeps it
                    // there after this object is released.
                    var cert = new X509Certificate2(
                        File.ReadAllBytes(localPath),
                        CertificatePassword,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                    return cert;
                }
            }
            catch 
            {
                // Silently fail further down the road
            }
            // Reached when the file is missing or any step above threw; CreateHttpClient then
            // builds the client without a certificate.
            return null;
        }

        /// <summary>
        /// Cuts mainRoot at its last "Busbar/" and appends "PluginLogs/", so an address ending in
        /// "/api/Busbar/" becomes one ending in "/api/PluginLogs/". As a property it is evaluated
        /// at call time, after mainRoot has been initialized. If mainRoot lacked "Busbar/",
        /// LastIndexOf would return -1 and Substring would throw.
        /// </summary>
        internal static string PluginLogsRoot => mainRoot.Substring(0, mainRoot.LastIndexOf("Busbar/")) + "PluginLogs/";
        /// <summary>
        /// Endpoint names are appended with no separator, so the trailing slash is required:
        /// "products" becomes the base address followed by "products".
        /// </summary>
        private static readonly string mainRoot = "https://pluginapi.example/api/Busbar/";


        /// <summary>
        /// Sends a form-encoded body holding a single "key" field. The FetchListAsync calls with
        /// usePost true and the project-cities and integration endpoints go through here. Any
        /// non-2xx status becomes an exception whose message starts with the numeric status and the
        /// URL.
        /// </summary>
        private async Task<string> PostDataAndGetStringAsync(string url)
        {
            var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("key", "<api-key>") });

            var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Attach status code + URL so the caller (and the user) can see exactly
                // which API endpoint failed and why.
                throw new Exception($"[{(int)response.StatusCode}] {url}\n\n{errorBody}");
            }

            // A 2xx response with an empty body returns an empty string, not null.
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Sends no key. Its error text uses the same "[status] url" layout as the POST helper, so
        /// callers see one message format.
        /// </summary>
        private async Task<string> GetStringAsync(string url)
        {
            var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new Exception($"[{(int)response.StatusCode}] {url}\n\n{errorBody}");
            }

            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        // Sends a JSON body via POST. When throwOnError is false, HTTP errors return null.
        // When throwOnError is true, HTTP errors throw.
        private async Task<string> PostJsonAndGetStringAsync(string url, string jsonBody, bool throwOnError = false)
        {
            // StringContent sends Content-Type application/json with charset utf-8.
            var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                if (throwOnError)
                {
                    var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new Exception($"[{(int)response.StatusCode}] {url}\n\n{errorBody}");
                }
                // Null signals "non-2xx". Callers that test for null treat a successful empty body
                // as success, while those using IsNullOrEmpty treat it as failure.
                return null;
            }
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        public async Task LoadAllDataToMemoryAsync()
        {
            // IsDataLoaded is set only as the last step of a complete load, so any earlier failure
            // lets this method run in full again.
            if (PluginDataStore.IsDataLoaded) return;

            try
            {
                // Allow more simultaneous HTTP connections to the same host so the
                // parallel endpoint calls below don't serialize through the default limit.
                ServicePointManager.DefaultConnectionLimit = 32;
            }
            catch { }

            try
            {
                // Fetch ALL data in parallel to reduce Revit startup time.
                // If ANY request fails, Task.WhenAll throws and we abort.
                var tIntegrationMappings = PluginDataStore.IntegrationMappings.LoadAsync(
                    () => FetchIntegrationConfigurationAsync(),
                    System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "VELVEREN", "BusbarV2", "R23_R24", "integration-configuration-v2.json"));
                // None of these calls is awaited here, so every request starts at once and they
                // run concurrently. The bool chooses the keyed form POST (true) or the keyless GET
                // (false).
                var tInterfaces = FetchListAsync<BusbarInterface>("interfaces", true);
                var tMainProductGroups = FetchListAsync<BusbarMainProductGroup>("main-product-groups", true);
                var tProducts = FetchListAsync<BusbarPluginProduct>("products", true);
                // Uses the GET-based method below without a cancellation token. A non-2xx status
                // throws HttpRequestException from EnsureSuccessStatusCode.
                var tProductRalCodes = GetProductRalCodesAsync();
                var tProductHeights = FetchListAsync<BusbarProductHeight>("product-heights", true);
                var tSpecifications = FetchListAsync<BusbarSpecification>("specifications", true);
                var tPluginInfos = FetchListAsync<BusbarPluginInfo>("plugin-infos", true);
                var tInterfaceTabInfos = FetchListAsync<BusbarPluginInterfaceTabInfo>("interface-tab-infos", true);
                var tInterfacePanels = FetchListAsync<BusbarInterfacePanel>("interface-panels", true);
                var tProjectCountries = FetchListAsync<ProjectCountry>("project-countries", true);
                var tProjectSectors = FetchListAsync<ProjectSector>("project-sectors", true);
                var tLookupParameters = FetchListAsync<BusbarPluginLookupParameter>("lookup-parameters", true);
                var tBuiltinParameterGroups = FetchListAsync<BusbarPluginLookupParametersBuiltinParameterGroup>("builtin-parameter-groups", true);
                var tLookupDataTypes = FetchListAsync<BusbarPluginLookupParametersDataType>("lookup-data-types", true);
                var tElementParameterValues = FetchListAsync<BusbarPluginLookupParametersElementParameterValue>("element-parameter-values", true);
                var tProductListFormParameters = FetchListAsync<BusbarPluginProductListFormParameter>("product-list-form-parameters", true);
                var tProductMaterialTypes = FetchListAsync<BusbarPluginProductMaterialType>("product-material-types", true);
                var tWebPageLinks = FetchListAsync<BusbarPluginWebPageLink>("web-page-links", true);
                var tTransitionModuleConvertCodes = FetchListAsync<BusbarPluginTransitionModuleConvertCode>("transition-convert-codes", true);
                var tSplitLengths = FetchListAsync<BusbarPluginSplitLength>("split-lengths", true);
                var tDockablePaneCategories = FetchListAsync<BusbarPluginProductsDockablePaneCategory>("dockable-pane-categories", true);
                var tDockablePaneModulCodes = FetchListAsync<BusbarPluginProductsDockablePaneModulCodes>("dockable-pane-modul-codes", false);
                var tProductCategorizations = FetchListAsync<BusbarPluginProductCategorization>("product-categorizations", false);
                // The two Safe fetches turn any failure into an empty list, so they can never make
                // WhenAll throw. Every other task can abort the whole load.
                var tProductsGroupCompatibility = FetchListSafeAsync<BusbarPluginProductsGroupCompatibility>("products-group-compatibility", false);
                var tMainProductRecommendedSupports = FetchListSafeAsync<BusbarPluginMainProductRecommendedSupport>("main-product-recommended-supports", true);
                var tDockablePaneModulesSubCats = FetchListAsync<BusbarPluginProductsDockablePaneModulesSubCategory>("dockable-pane-modules-sub-categories", false);
                var tProductPictures = FetchListAsync<BusbarPluginProductPicture>("product-pictures", false);
                var tReductionTable = FetchListAsync<BusbarPluginReductionTable>("reduction-table", true);
                var tTapofboxProductsTypes = FetchListAsync<BusbarPluginTapofboxProductsType>("tapofbox-products-types", false);
                var tTapofboxProductsUsingAreas = FetchListAsync<BusbarPluginTapofboxProductsUsingArea>("tapofbox-products-using-areas", false);
                var tTapofboxProductsProperties = FetchListAsync<BusbarPluginTapofboxProductsProperty>("tapofbox-products-properties", false);
                
                // If a task fails, awaiting WhenAll rethrows its exception after all tasks have
                // finished, and none of the store assignments below have run yet.
                await Task.WhenAll(
                    tInterfaces, tMainProductGroups, tProducts, tProductRalCodes, tProductHeights, tSpecifications,
                    tPluginInfos, tInterfaceTabInfos, tInterfacePanels, tProjectCountries, tProjectSectors,
                    tLookupParameters, tBuiltinParameterGroups, tLookupDataTypes, tElementParameterValues,
                    tProductListFormParameters, tProductMaterialTypes, tWebPageLinks, tTransitionModuleConvertCodes,
                    tDockablePaneCategories, tDockablePaneModulCodes, tProductCategorizations, tDockablePaneModulesSubCats,
                    tProductsGroupCompatibility, tMainProductRecommendedSupports, tProductPictures, tReductionTable,
                    tTapofboxProductsTypes, tTapofboxProductsUsingAreas, tTapofboxProductsProperties, tSplitLengths, tIntegrationMappings
                ).ConfigureAwait(false);

                // Every task has completed at this point, so reading Result does not block.
                PluginDataStore.InterfaceButtons = tInterfaces.Result;
                PluginDataStore.MainProductGroups = tMainProductGroups.Result;
                PluginDataStore.Products = tProducts.Result;
                PluginDataStore.ProductRalCodes = tProductRalCodes.Result;
                PluginDataStore.ProductHeights = tProductHeights.Result;
                PluginDataStore.Specifications = tSpecifications.Result;

                var allPluginInfos = tPluginInfos.Result;
                // Find info specific to current plugin, matched by PanelName
                // against the assembly's product name.
                var currentProductName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
                // The match is an ordinal, case-sensitive string comparison between PanelName and
                // the assembly's ProductName.
                PluginDataStore.CurrentPluginInfo = allPluginInfos.FirstOrDefault(x => x.PanelName == currentProductName);

                if (PluginDataStore.CurrentPluginInfo == null)
                {
                    // This throw happens after the first six store properties were already
                    // assigned. IsDataLoaded stays false, so the next call fetches and assigns
                    // everything again.
                    throw new Exception("Plugin info not found in database for Panel: " + currentProductName);
                }
                PluginDataStore.InterfaceTabInfos = tInterfaceTabInfos.Result;
                PluginDataStore.InterfacePanels = tInterfacePanels.Result;
                PluginDataStore.ProjectCountries = tProjectCountries.Result;
                PluginDataStore.ProjectSectors = tProjectSectors.Result;
                PluginDataStore.LookupParameters = tLookupParameters.Result;
                PluginDataStore.BuiltinParameterGroups = tBuiltinParameterGroups.Result;
                PluginDataStore.LookupDataTypes = tLookupDataTypes.Result;
                PluginDataStore.ElementParameterValues = tElementParameterValues.Result;
                PluginDataStore.ProductListFormParameters = tProductListFormParameters.Result;
                PluginDataStore.ProductMaterialTypes = tProductMaterialTypes.Result;
                PluginDataStore.WebPageLinks = tWebPageLinks.Result;
                PluginDataStore.TransitionModuleConvertCodes = tTransitionModuleConvertCodes.Result;
                PluginDataStore.SplitLengths = tSplitLengths.Result;
                PluginDataStore.DockablePaneCategories = tDockablePaneCategories.Result;
                PluginDataStore.DockablePaneModulCodes = tDockablePaneModulCodes.Result;
                PluginDataStore.ProductCategorizations = tProductCategorizations.Result;
                PluginDataStore.ProductsGroupCompatibility = tProductsGroupCompatibility.Result;
                PluginDataStore.MainProductRecommendedSupports = tMainProductRecommendedSupports.Result;
                PluginDataStore.DockablePaneModulesSubCategories = tDockablePaneModulesSubCats.Result;
                PluginDataStore.ProductPictures = tProductPictures.Result;
                PluginDataStore.ReductionTable = tReductionTable.Result;
                PluginDataStore.TapofboxProductsTypes = tTapofboxProductsTypes.Result;
                PluginDataStore.TapofboxProductsUsingAreas = tTapofboxProductsUsingAreas.Result;
                PluginDataStore.TapofboxProductsProperties = tTapofboxProductsProperties.Result;
                // Kept as the final statement so the flag is true only once every list above has
                // been stored.
                PluginDataStore.IsDataLoaded = true;
            }
            catch (Exception)
            {
                // A bare throw rethrows the original exception with its stack, so callers see the
                // failing request's message.
                throw;
            }
        }

        /// <summary>
        /// Cancellable, exception-propagating fetch of the product-ral-codes lookup.
        /// Throws on network failure, cancellation, or malformed JSON (no silent null).
        /// </summary>
        public async Task<List<ProductRalCode>> GetProductRalCodesAsync(CancellationToken cancellationToken = default)
        {
            // The using block disposes the response. The token cancels the GET itself, which is
            // sent without the key.
            using (var response = await _httpClient.GetAsync(mainRoot + "product-ral-codes", cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body read takes no token, so cancellation is checked again before spending
                // time on deserialization.
                cancellationToken.ThrowIfCancellationRequested();
                // Unspecified leaves DateTime values with the clock time found in the JSON and no
                // Local or UTC kind.
                var list = JsonConvert.DeserializeObject<List<ProductRalCode>>(json,
                    new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified });
                // A body of literally "null" deserializes to null and is turned into an exception
                // here instead of an empty list.
                if (list == null)
                    throw new JsonSerializationException("The product-ral-codes endpoint returned null instead of a JSON array.");
                return list;
            }
        }

        /// <summary>
        /// Fetches active integration mappings. Throws on non-success HTTP status or JSON deserialization
        /// failure.
        /// </summary>
        private async Task<IntegrationConfiguration> FetchIntegrationConfigurationAsync()
        {
            // A body of "null" returns a null configuration without error; HTTP failures throw
            // from the helper.
            var json = await PostDataAndGetStringAsync(mainRoot + "integration-configuration").ConfigureAwait(false);
            return JsonConvert.DeserializeObject<IntegrationConfiguration>(json);
        }

        // Fetches a JSON array endpoint and deserializes it into List<T> (empty on null response).
        // usePost = true for protected endpoints, false for public GET endpoints.
        // Propagates exceptions to the caller.
        private async Task<List<T>> FetchListAsync<T>(string path, bool usePost)
        {
            var url = mainRoot + path;
            string json;
            if (usePost)
                json = await PostDataAndGetStringAsync(url).ConfigureAwait(false);
            else
                json = await GetStringAsync(url).ConfigureAwait(false);
            // Both "null" and "[]" yield an empty list. Malformed JSON throws from JsonConvert and
            // propagates to the caller.
            return JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
        }

        // Same as FetchListAsync but returns an empty list on any exception — used for endpoints
        // whose absence should not break startup.
        private async Task<List<T>> FetchListSafeAsync<T>(string path, bool usePost)
        {
            // The bare catch also absorbs JSON errors and cancellations, and a fresh empty list is
            // returned each time.
            try { return await FetchListAsync<T>(path, usePost).ConfigureAwait(false); }
            catch { return new List<T>(); }
        }

        // Caches the user's message feed in the PluginDataStore.
        public async Task LoadUserMessagesAsync(int userId)
        {
            try
            {
                // The anonymous object serializes as {"UserId":5} for userId 5.
                var body = JsonConvert.SerializeObject(new { UserId = userId });
                var json = await PostJsonAndGetStringAsync(mainRoot + "user-messages", body).ConfigureAwait(false);
                // On an HTTP error the existing UserMessages stay unchanged. A body of "null"
                // would set them to null.
                if (json == null) return;
                PluginDataStore.UserMessages = JsonConvert.DeserializeObject<List<BusbarPluginUserMessage>>(json);
            }
            catch (Exception)
            {
            }
        }

        public async Task<bool> SendUserMessageAsync(int userId, int pluginId, string subject, string message)
        {
            try
            {
                // Null subject or message is replaced by an empty string, so the JSON carries ""
                // rather than null.
                var body = JsonConvert.SerializeObject(new AddPluginUserMessageRequest
                {
                    UserId = userId,
                    PluginId = pluginId,
                    Subject = subject ?? string.Empty,
                    Message = message ?? string.Empty,
                });
                var json = await PostJsonAndGetStringAsync(mainRoot + "add-user-message", body).ConfigureAwait(false);
                // Success requires a non-empty body, so a 2xx with no content reports false.
                return !string.IsNullOrEmpty(json);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Lazy-loaded on demand rather than at startup.
        public async Task EnsureProjectCitiesLoadedAsync()
        {
            if (PluginDataStore.ProjectCitiesLoaded) return;
            try
            {
                // Uses the keyed form POST, so an HTTP error throws into the catch below.
                var json = await PostDataAndGetStringAsync(mainRoot + "project-cities").ConfigureAwait(false);
                PluginDataStore.ProjectCities =
                    JsonConvert.DeserializeObject<List<ProjectCity>>(json)
                    ?? new List<ProjectCity>();
                // Set only after the list is assigned, so a failed request or bad JSON leaves the
                // flag false.
                PluginDataStore.ProjectCitiesLoaded = true;
            }
            catch (Exception)
            {
                // Leave ProjectCitiesLoaded false so the next call retries.
            }
        }

        public async Task<LoginResponse> LoginAsync(string email, string password, int pluginId = 1)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new LoginRequest { Email = email, Password = password, PluginId = pluginId });
                var json = await PostJsonAndGetStringAsync(mainRoot + "login", body).ConfigureAwait(false);
                // HTTP errors, network exceptions and malformed JSON all end as a null result.
                if (json == null) return null;
                return JsonConvert.DeserializeObject<LoginResponse>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task LoadPluginProjectsAsync(int userId, int pluginId)
        {
            // Throws on HTTP error / network failure.
            var body = JsonConvert.SerializeObject(new { UserId = userId, PluginId = pluginId });
            // With throwOnError the returned string is never null. A "null" body deserializes to
            // null and becomes an empty list.
            var json = await PostJsonAndGetStringAsync(mainRoot + "plugin-projects", body, throwOnError: true).ConfigureAwait(false);
            PluginDataStore.PluginProjects = JsonConvert.DeserializeObject<List<PluginProject>>(json) ?? new List<PluginProject>();
        }

        public async Task<PluginProject> AddPluginProjectAsync(PluginProject project)
        {
            try
            {
                // The whole project object is serialized, so every public property is sent.
                var body = JsonConvert.SerializeObject(project);
                var json = await PostJsonAndGetStringAsync(mainRoot + "add-plugin-project", body).ConfigureAwait(false);
                if (json == null) return null;
                return JsonConvert.DeserializeObject<PluginProject>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<bool> UpdatePluginProjectAsync(PluginProject project)
        {
            try
            {
                var body = JsonConvert.SerializeObject(project);
                var json = await PostJsonAndGetStringAsync(mainRoot + "update-plugin-project", body).ConfigureAwait(false);
                // True for any 2xx, including an empty body.
                return json != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DeletePluginProjectAsync(int projectId)
        {
            var body = JsonConvert.SerializeObject(new { Id = projectId });
            var json = await PostJsonAndGetStringAsync(mainRoot + "delete-plugin-project", body, throwOnError: true).ConfigureAwait(false);
            // With throwOnError an HTTP error throws, so this method returns true or throws and
            // never returns false.
            return json != null;
        }

        public async Task<List<ProjectContent>> GetProjectContentsAsync(int projectId)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new { ProjectId = projectId });
                var json = await PostJsonAndGetStringAsync(mainRoot + "project-contents", body).ConfigureAwait(false);
                // An empty body or a "null" body both produce an empty list, and so does any
                // exception.
                return string.IsNullOrEmpty(json)
                    ? new List<ProjectContent>()
                    : JsonConvert.DeserializeObject<List<ProjectContent>>(json) ?? new List<ProjectContent>();
            }
            catch (Exception)
            {
                return new List<ProjectContent>();
            }
        }

        public async Task<List<ProjectContent>> AddProjectContentsAsync(List<AddProjectContentDto> items)
        {
            var body = JsonConvert.SerializeObject(items);
            var json = await PostJsonAndGetStringAsync(mainRoot + "add-project-contents", body, throwOnError: true).ConfigureAwait(false);
            // An empty body gives null here, unlike GetProjectContentsAsync, which returns an
            // empty list.
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<List<ProjectContent>>(json);
        }

        public async Task<ProjectContent> AddProjectContentAsync(AddProjectContentDto item)
        {
            var body = JsonConvert.SerializeObject(item);
            var json = await PostJsonAndGetStringAsync(mainRoot + "add-project-content", body, throwOnError: true).ConfigureAwait(false);
            // HTTP errors throw; an empty body returns null.
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<ProjectContent>(json);
        }

        public async Task<ProjectContent> UpdateProjectContentAsync(UpdateProjectContentDto dto)
        {
            var body = JsonConvert.SerializeObject(dto);
            var json = await PostJsonAndGetStringAsync(mainRoot + "update-project-content", body, throwOnError: true).ConfigureAwait(false);
            // Same contract as AddProjectContentAsync: HTTP errors throw and an empty body returns
            // null.
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<ProjectContent>(json);
        }

        public async Task<bool> DeleteProjectContentAsync(int contentId)
        {
            var body = JsonConvert.SerializeObject(new { Id = contentId });
            var json = await PostJsonAndGetStringAsync(mainRoot + "delete-project-content", body, throwOnError: true).ConfigureAwait(false);
            // Returns true on success or throws; false is never returned.
            return json != null;
        }

        public async Task<bool> DeleteProjectContentsAsync(int projectId)
        {
            var body = JsonConvert.SerializeObject(new { ProjectId = projectId });
            var json = await PostJsonAndGetStringAsync(mainRoot + "delete-project-contents", body, throwOnError: true).ConfigureAwait(false);
            // Deletes by project id rather than content id, with the same true-or-throw result.
            return json != null;
        }

        public async Task<PluginUser> GetPluginUserAsync(string email)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new { Email = email });
                var json = await PostJsonAndGetStringAsync(mainRoot + "plugin-user", body).ConfigureAwait(false);
                if (json == null) return null;
                // Any failure, including a user that is not found with a non-2xx status, ends as
                // null.
                return JsonConvert.DeserializeObject<PluginUser>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<bool> SyncProductParametersAsync(string jsonBody)
        {
            try
            {
                // jsonBody is sent as given, so the caller must supply valid JSON.
                var json = await PostJsonAndGetStringAsync(mainRoot + "sync-element-parameters", jsonBody).ConfigureAwait(false);
                return json != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reports a plugin exception to the backend.
        /// Returns (success, HTTP status, response body) for diagnostics / retry decisions.
        /// </summary>
        public static async Task<(bool Success, int StatusCode, string Body)> ReportPluginErrorAsync(PluginErrorReportRequest request)
        {
            try
            {
                // Static, so it can report without an instance, and it sends no key. TrimEnd plus
                // "/report-error" builds the URL under the PluginLogs root.
                var dir = PluginLogsRoot.TrimEnd('/');
                var url = dir + "/report-error";
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false);
                // The body is read even for error statuses, so the server's error text reaches the
                // caller.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return (response.IsSuccessStatusCode, (int)response.StatusCode, body);
            }
            catch (Exception ex)
            {
                // StatusCode 0 marks that no HTTP response arrived at all, which sets it apart
                // from real statuses. The exception message takes the body's place.
                return (false, 0, ex.Message);
            }
        }

        public void ShowJsonLog<T>(T modelData, string title = "Model Log")
        {
            // Log exactly the selected object
            if (modelData == null) VELVERENDialog.ShowInfo("The provided model is empty (null).", title);
            else
            {
                // Indented formatting puts every property on its own line for reading in the
                // dialog.
                string json = JsonConvert.SerializeObject(modelData, Formatting.Indented);
                // Anything longer than 2500 characters is cut: a 4000-character result shows its
                // first 2500 characters followed by the marker.
                if (json.Length > 2500) json = json.Substring(0, 2500) + "\n\n... [DATA CUT OFF BECAUSE IT IS TOO LONG]";
                VELVERENDialog.ShowInfo(json, title);
            }
        }
    }
}
