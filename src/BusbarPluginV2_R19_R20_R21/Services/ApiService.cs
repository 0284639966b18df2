/*
 * Talks to the plugin's HTTP API through one shared HttpClient, which carries a client certificate
 * when one can be loaded from a local PFX cache. LoadAllDataToMemoryAsync starts about thirty
 * downloads at once and waits for all of them. It then copies each result into the static
 * PluginDataStore and sets IsDataLoaded last, so a failed load runs again on the next call. The
 * smaller methods post JSON for login, user messages, projects and project contents, and they
 * differ in whether a failed status becomes null, false, an empty list or an exception. Error
 * reports go to a PluginLogs route derived from the main API root.
 */
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using Newtonsoft.Json;
using BusbarPluginV2_R19_R20_R21.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Instances hold no state of their own: every method reads or writes the static HttpClient,
    /// the URL fields, or the shared PluginDataStore, so separate instances see and change the same
    /// data.
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// Created once per process and reused by every request, including the static
        /// ReportPluginErrorAsync. The client certificate is chosen here at creation, so a
        /// certificate refreshed on disk later is not picked up until the process restarts.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();
        /// <summary>
        /// Resolved once through ServiceUrls with a fallback address; every endpoint path below is
        /// appended to this value, so it must end with a slash.
        /// </summary>
        private static readonly string mainRoot = ServiceUrls.Get("API_URL", "https://pluginapi.plugin-vendor.example/api/Busbar/");
        private static readonly string CertificateUrl = ServiceUrls.Get("CERT_URL", "https://plugin-vendor.example/busbar/structures/certificates/cer.pfx");
        /// <summary>
        /// Used only to open the PKCS#12 file read from the certificate cache.
        /// </summary>
        private const string CertificatePassword = "<certificate-password>";

        /// <summary>
        /// Builds the shared client; when no certificate can be loaded the handler is left as is
        /// and requests go out without a client certificate.
        /// </summary>
        static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler();

            var cert = TryLoadClientCertificate();
            if (cert != null)
            {
                handler.ClientCertificates.Add(cert);
                // Manual tells the handler to present only the certificates added to
                // ClientCertificates rather than selecting one automatically.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            }

            return new HttpClient(handler);
        }

        /// <summary>
        /// The cache lives in a Certificate folder beside the executing assembly; CreateDirectory
        /// does nothing if the folder already exists, so this is safe to call on every start.
        /// </summary>
        static string GetCertificateCachePath()
        {
            var dir = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "Certificate"
            );
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "cer.pfx");
        }

        /// <summary>
        /// Returns true when the file is missing or the server copy is newer than the local write
        /// time, so a current cache avoids a full download.
        /// </summary>
        static bool ShouldRefreshCertificateCache(string localPath)
        {
            if (!File.Exists(localPath))
                return true;

            try
            {
                // A HEAD request fetches only headers, and the 5000 ms timeout keeps a slow server
                // from holding up client creation for long.
                var req = (HttpWebRequest)WebRequest.Create(CertificateUrl);
                req.Method = "HEAD";
                req.Timeout = 5000;

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    var remote = resp.LastModified;
                    // Both sides are compared in UTC so that local time zone offsets cannot make
                    // an older server file look newer.
                    return remote.ToUniversalTime() > File.GetLastWriteTimeUtc(localPath);
                }
            }
            catch
            {
                // Any network or protocol failure keeps the existing cached file rather than
                // forcing a download that would probably fail as well.
                return false;
            }
        }

        /// <summary>
        /// Returns null on any failure, whether in the download, the file access or the password
        /// and format check. If a refresh was chosen and the download throws, control jumps to the
        /// catch and even an older cached file is not loaded.
        /// </summary>
        static X509Certificate2 TryLoadClientCertificate()
        {
            try
            {
                var localPath = GetCertificateCachePath();

                if (ShouldRefreshCertificateCache(localPath))
                {
                    using (var wc = new WebClient())
                    {
                        var data = wc.DownloadData(CertificateUrl);
                        // The new file's write time becomes the local timestamp that the next
                        // ShouldRefreshCertificateCache call compares against.
                        File.WriteAllBytes(localPath, data);
                    }
                }

                if (File.Exists(localPath))
                {
                    var data = File.ReadAllBytes(localPath);

                    // MachineKeySet puts the private key in the machine key store rather than the
                    // user profile, and PersistKeySet keeps it there after this object is
                    // released.
                    return new X509Certificate2(
                        data,
                        CertificatePassword,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet
                    );
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>Her zaman API kök URL ile aynı /Busbar/ öncesi (örn. .../api/PluginLogs/).</summary>
        internal static string PluginLogsRoot => mainRoot.Substring(0, mainRoot.LastIndexOf("Busbar/")) + "PluginLogs/";

        /// <summary>
        /// Sends a form-encoded body with a single key field, which the list endpoints expect. On a
        /// non-2xx status it throws with the status, URL and body, for example "[404] &lt;url&gt;"
        /// followed by a blank line and the server text.
        /// </summary>
        private async Task<string> PostDataAndGetStringAsync(string url)
        {
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("key", "<api-key>")
            });
            var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new Exception($"[{(int)response.StatusCode}] {url}\n\n{error}");
            }
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Plain GET with the same error rule as the form POST; the list loader uses it when a path
        /// is fetched with usePost set to false.
        /// </summary>
        private async Task<string> GetStringAsync(string url)
        {
            var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new Exception($"[{(int)response.StatusCode}] {url}\n\n{error}");
            }
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the two helpers above, a failed status returns null by default, and callers treat
        /// null as failure. A 2xx response with an empty body returns an empty string, not null, so
        /// a resp != null check counts it as success.
        /// </summary>
        private async Task<string> PostJsonAndGetStringAsync(string url, string jsonBody, bool throwOnError = false)
        {
            var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                if (throwOnError)
                {
                    var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new Exception($"[{(int)response.StatusCode}] {url}\n\n{error}");
                }
                return null;
            }
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns at once when data is already loaded. Any failed request from FetchListAsync,
        /// GetProductRalCodesAsync or the integration mapping load makes WhenAll throw before the
        /// store is filled. IsDataLoaded stays false in that case, so a later call runs the whole
        /// load again.
        /// </summary>
        public async Task LoadAllDataToMemoryAsync()
        {
            if (PluginDataStore.IsDataLoaded) return;
            // Raises the per-host connection limit so the many parallel requests below are not
            // queued a few at a time; a platform that rejects the setting is ignored.
            try { ServicePointManager.DefaultConnectionLimit = 32; } catch { }

            try
            {
                // The integration mapping store is given the fetch method and a JSON file path
                // under the user's local application data, and runs in parallel with the list
                // downloads.
                var integrationMappingsTask = PluginDataStore.IntegrationMappings.LoadAsync(
                    FetchIntegrationConfigurationAsync,
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "VELVEREN", "BusbarV2", "R23_R24", "integration-configuration-v2.json"));

                // Each call starts its request right away without awaiting, so all the downloads
                // below run at the same time.
                var tInterfaces = FetchListAsync<BusbarInterface>("interfaces");
                var tMainProductGroups = FetchListAsync<BusbarMainProductGroup>("main-product-groups");
                var tProducts = FetchListAsync<BusbarPluginProduct>("products");
                var tProductRalCodes = GetProductRalCodesAsync();
                var tProductHeights = FetchListAsync<BusbarProductHeight>("product-heights");
                var tSpecifications = FetchListAsync<BusbarSpecification>("specifications");

                var tPluginInfos = FetchListAsync<BusbarPluginInfo>("plugin-infos");
                var tInterfaceTabInfos = FetchListAsync<BusbarPluginInterfaceTabInfo>("interface-tab-infos");
                var tInterfacePanels = FetchListAsync<BusbarInterfacePanel>("interface-panels");
                var tProjectCountries = FetchListAsync<ProjectCountry>("project-countries");
                var tProjectSectors = FetchListAsync<ProjectSector>("project-sectors");
                var tLookupParameters = FetchListAsync<BusbarPluginLookupParameter>("lookup-parameters");

                var tBuiltinParameterGroups = FetchListAsync<BusbarPluginLookupParametersBuiltinParameterGroup>("builtin-parameter-groups");
                var tLookupDataTypes = FetchListAsync<BusbarPluginLookupParametersDataType>("lookup-data-types");
                var tElementParameterValues = FetchListAsync<BusbarPluginLookupParametersElementParameterValue>("element-parameter-values");
                var tProductListFormParameters = FetchListAsync<BusbarPluginProductListFormParameter>("product-list-form-parameters");
                var tProductMaterialTypes = FetchListAsync<BusbarPluginProductMaterialType>("product-material-types");
                var tWebPageLinks = FetchListAsync<BusbarPluginWebPageLink>("web-page-links");
                var tTransitionModuleConvertCodes = FetchListAsync<BusbarPluginTransitionModuleConvertCode>("transition-convert-codes");
                var tSplitLengths = FetchListAsync<BusbarPluginSplitLength>("split-lengths");
                var tDockablePaneCategories = FetchListAsync<BusbarPluginProductsDockablePaneCategory>("dockable-pane-categories");
                // A false second argument switches these paths from the form POST to a plain GET.
                var tDockablePaneModulCodes = FetchListAsync<BusbarPluginProductsDockablePaneModulCodes>("dockable-pane-modul-codes", false);
                var tProductCategorizations = FetchListAsync<BusbarPluginProductCategorization>("product-categorizations", false);

                // These two use the safe variant: if either endpoint fails, its list is empty and
                // the rest of the load still succeeds.
                var tProductsGroupCompatibility = FetchListSafeAsync<BusbarPluginProductsGroupCompatibility>("products-group-compatibility", false);
                var tMainProductRecommendedSupports = FetchListSafeAsync<BusbarPluginMainProductRecommendedSupport>("main-product-recommended-supports");

                var tDockablePaneModulesSubCats = FetchListAsync<BusbarPluginProductsDockablePaneModulesSubCategory>("dockable-pane-modules-sub-categories", false);
                var tProductPictures = FetchListAsync<BusbarPluginProductPicture>("product-pictures", false);
                var tReductionTable = FetchListAsync<BusbarPluginReductionTable>("reduction-table");
                var tTapofboxProductsTypes = FetchListAsync<BusbarPluginTapofboxProductsType>("tapofbox-products-types", false);
                var tTapofboxProductsUsingAreas = FetchListAsync<BusbarPluginTapofboxProductsUsingArea>("tapofbox-products-using-areas", false);
                var tTapofboxProductsProperties = FetchListAsync<BusbarPluginTapofboxProductsProperty>("tapofbox-products-properties", false);

                // WhenAll waits for every task and throws if any of them faulted, so the .Result
                // reads below only run after all tasks have finished and never block.
                await Task.WhenAll(new Task[] {
                    tInterfaces, tMainProductGroups, tProducts, tProductRalCodes, tProductHeights, tSpecifications,
                    tPluginInfos, tInterfaceTabInfos, tInterfacePanels, tProjectCountries, tProjectSectors,
                    tLookupParameters, tBuiltinParameterGroups, tLookupDataTypes, tElementParameterValues,
                    tProductListFormParameters, tProductMaterialTypes, tWebPageLinks, tTransitionModuleConvertCodes,
                    tDockablePaneCategories, tDockablePaneModulCodes, tProductCategorizations,
                    tDockablePaneModulesSubCats, tProductsGroupCompatibility, tMainProductRecommendedSupports,
                    tProductPictures, tReductionTable, tTapofboxProductsTypes, tTapofboxProductsUsingAreas, tTapofboxProductsProperties,
                    tSplitLengths, integrationMappingsTask
                }).ConfigureAwait(false);

                PluginDataStore.InterfaceButtons = tInterfaces.Result;
                PluginDataStore.MainProductGroups = tMainProductGroups.Result;
                PluginDataStore.Products = tProducts.Result;
                PluginDataStore.ProductRalCodes = tProductRalCodes.Result;
                PluginDataStore.ProductHeights = tProductHeights.Result;
                PluginDataStore.Specifications = tSpecifications.Result;

                var pluginInfos = tPluginInfos.Result;
                // The running assembly's ProductName, read from its file version resource, selects
                // which plugin info record applies. If nothing matches, the exception leaves
                // IsDataLoaded false, but the six stores assigned just above already hold the new
                // data.
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                var currentProductName = versionInfo.ProductName;

                PluginDataStore.CurrentPluginInfo = pluginInfos.FirstOrDefault(x => x.PanelName == currentProductName);
                if (PluginDataStore.CurrentPluginInfo == null)
                    throw new Exception($"Plugin info not found in database for Panel: {currentProductName}");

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

                // Set only after every store has been assigned, so a caller that sees true can
                // rely on all lists being present.
                PluginDataStore.IsDataLoaded = true;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Uses GET instead of the form POST and deserializes dates as UTC. A non-2xx status throws
        /// HttpRequestException, and a JSON null body throws instead of becoming an empty list as
        /// it does in FetchListAsync. Cancellation is checked again after the body is read, so a
        /// cancel that arrives during the read is not ignored.
        /// </summary>
        public async Task<List<ProductRalCode>> GetProductRalCodesAsync(CancellationToken cancellationToken = default)
        {
            var url = mainRoot + "product-ral-codes";
            using (var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                var list = JsonConvert.DeserializeObject<List<ProductRalCode>>(json, new JsonSerializerSettings
                {
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc
                });
                if (list == null)
                    throw new JsonSerializationException("The product-ral-codes endpoint returned null instead of a JSON array.");
                return list;
            }
        }

        /// <summary>
        /// Used as the fetch delegate for the integration mapping store; a failed status throws
        /// from the form POST helper.
        /// </summary>
        private async Task<IntegrationConfiguration> FetchIntegrationConfigurationAsync()
        {
            var json = await PostDataAndGetStringAsync(mainRoot + "integration-configuration").ConfigureAwait(false);
            return JsonConvert.DeserializeObject<IntegrationConfiguration>(json);
        }

        /// <summary>
        /// Downloads the product list again on demand without touching PluginDataStore.Products.
        /// </summary>
        public Task<List<BusbarPluginProduct>> GetProductsForPreviewAsync() =>
            FetchListAsync<BusbarPluginProduct>("products");

        /// <summary>
        /// A body of JSON null deserializes to null and is replaced by an empty list, so callers
        /// never get null back; HTTP and parse errors propagate.
        /// </summary>
        private async Task<List<T>> FetchListAsync<T>(string path, bool usePost = true)
        {
            string url = mainRoot + path;
            string json = usePost
                ? await PostDataAndGetStringAsync(url).ConfigureAwait(false)
                : await GetStringAsync(url).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
        }

        /// <summary>
        /// Swallows every failure, including HTTP errors and malformed JSON, and returns an empty
        /// list, which callers cannot tell apart from a real empty result.
        /// </summary>
        private async Task<List<T>> FetchListSafeAsync<T>(string path, bool usePost = true)
        {
            try
            {
                return await FetchListAsync<T>(path, usePost).ConfigureAwait(false);
            }
            catch
            {
                return new List<T>();
            }
        }

        // ===== USER MESSAGES =====
        public async Task LoadUserMessagesAsync(int userId)
        {
            try
            {
                var request = new { UserId = userId };
                var json = JsonConvert.SerializeObject(request);
                var response = await PostJsonAndGetStringAsync(mainRoot + "user-messages", json).ConfigureAwait(false);
                if (response == null) return;
                PluginDataStore.UserMessages = JsonConvert.DeserializeObject<List<BusbarPluginUserMessage>>(response);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null subject or message is sent as an empty string. Success means a non-empty response
        /// body, so a 2xx with an empty body returns false.
        /// </summary>
        public async Task<bool> SendUserMessageAsync(int userId, int pluginId, string subject, string message)
        {
            try
            {
                var request = new AddPluginUserMessageRequest
                {
                    UserId = userId,
                    PluginId = pluginId,
                    Subject = subject ?? string.Empty,
                    Message = message ?? string.Empty
                };

                var json = JsonConvert.SerializeObject(request);
                var response = await PostJsonAndGetStringAsync(mainRoot + "add-user-message", json).ConfigureAwait(false);
                return !string.IsNullOrEmpty(response);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The loaded flag is set only after the cities are stored, so a failed request leaves it
        /// false and the next call tries again.
        /// </summary>
        public async Task EnsureProjectCitiesLoadedAsync()
        {
            if (PluginDataStore.ProjectCitiesLoaded) return;

            try
            {
                var citiesJson = await PostDataAndGetStringAsync(mainRoot + "project-cities").ConfigureAwait(false);
                PluginDataStore.ProjectCities = JsonConvert.DeserializeObject<List<ProjectCity>>(citiesJson) ?? new List<ProjectCity>();
                PluginDataStore.ProjectCitiesLoaded = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null for a rejected login, a network error or bad JSON alike, so callers cannot
        /// tell these cases apart.
        /// </summary>
        public async Task<LoginResponse> LoginAsync(string email, string password, int pluginId = 1)
        {
            try
            {
                var body = new LoginRequest { Email = email, Password = password, PluginId = pluginId };
                var json = JsonConvert.SerializeObject(body);
                var resp = await PostJsonAndGetStringAsync(mainRoot + "login", json).ConfigureAwait(false);
                if (resp == null) return null;
                return JsonConvert.DeserializeObject<LoginResponse>(resp);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// throwOnError makes a failed status throw, so resp is never null here; a JSON null body
        /// leaves an empty project list rather than null.
        /// </summary>
        public async Task LoadPluginProjectsAsync(int userId, int pluginId)
        {
            var body = new { UserId = userId, PluginId = pluginId };
            var json = JsonConvert.SerializeObject(body);
            var resp = await PostJsonAndGetStringAsync(mainRoot + "plugin-projects", json, throwOnError: true).ConfigureAwait(false);
            PluginDataStore.PluginProjects = JsonConvert.DeserializeObject<List<PluginProject>>(resp) ?? new List<PluginProject>();
        }

        /// <summary>
        /// Returns the project as the server sends it back, or null on any failure.
        /// </summary>
        public async Task<PluginProject> AddPluginProjectAsync(PluginProject project)
        {
            try
            {
                var json = JsonConvert.SerializeObject(project);
                var resp = await PostJsonAndGetStringAsync(mainRoot + "add-plugin-project", json).ConfigureAwait(false);
                if (resp == null) return null;
                return JsonConvert.DeserializeObject<PluginProject>(resp);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// True for any 2xx response, even one with an empty body; false on a failed status or an
        /// exception.
        /// </summary>
        public async Task<bool> UpdatePluginProjectAsync(PluginProject project)
        {
            try
            {
                var json = JsonConvert.SerializeObject(project);
                var resp = await PostJsonAndGetStringAsync(mainRoot + "update-plugin-project", json).ConfigureAwait(false);
                return resp != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// With throwOnError a failed status throws, so this method either returns true or throws
        /// and never returns false.
        /// </summary>
        public async Task<bool> DeletePluginProjectAsync(int projectId)
        {
            var body = new { Id = projectId };
            var json = JsonConvert.SerializeObject(body);
            var resp = await PostJsonAndGetStringAsync(mainRoot + "delete-plugin-project", json, throwOnError: true).ConfigureAwait(false);
            return resp != null;
        }

        /// <summary>
        /// Never throws and never returns null: a failed status, an empty body, JSON null or an
        /// exception all give an empty list.
        /// </summary>
        public async Task<List<ProjectContent>> GetProjectContentsAsync(int projectId)
        {
            try
            {
                var body = new { ProjectId = projectId };
                var json = JsonConvert.SerializeObject(body);
                var resp = await PostJsonAndGetStringAsync(mainRoot + "project-contents", json).ConfigureAwait(false);
                return string.IsNullOrEmpty(resp) ? new List<ProjectContent>() : (JsonConvert.DeserializeObject<List<ProjectContent>>(resp) ?? new List<ProjectContent>());
            }
            catch (Exception) { return new List<ProjectContent>(); }
        }

        /// <summary>
        /// All items are sent in one request. A failed status throws, and a 2xx with an empty body
        /// returns null.
        /// </summary>
        public async Task<List<ProjectContent>> AddProjectContentsAsync(List<AddProjectContentDto> items)
        {
            var json = JsonConvert.SerializeObject(items);
            var resp = await PostJsonAndGetStringAsync(mainRoot + "add-project-contents", json, throwOnError: true).ConfigureAwait(false);
            return string.IsNullOrEmpty(resp) ? null : JsonConvert.DeserializeObject<List<ProjectContent>>(resp);
        }

        /// <summary>
        /// A failed status throws; an empty 2xx body gives null rather than a content object.
        /// </summary>
        public async Task<ProjectContent> AddProjectContentAsync(AddProjectContentDto item)
        {
            var json = JsonConvert.SerializeObject(item);
            var resp = await PostJsonAndGetStringAsync(mainRoot + "add-project-content", json, throwOnError: true).ConfigureAwait(false);
            return string.IsNullOrEmpty(resp) ? null : JsonConvert.DeserializeObject<ProjectContent>(resp);
        }

        /// <summary>
        /// Same result rules as the add methods: a failed status throws, and an empty 2xx body
        /// returns null.
        /// </summary>
        public async Task<ProjectContent> UpdateProjectContentAsync(UpdateProjectContentDto dto)
        {
            var json = JsonConvert.SerializeObject(dto);
            var resp = await PostJsonAndGetStringAsync(mainRoot + "update-project-content", json, throwOnError: true).ConfigureAwait(false);
            return string.IsNullOrEmpty(resp) ? null : JsonConvert.DeserializeObject<ProjectContent>(resp);
        }

        /// <summary>
        /// Returns true or throws; with throwOnError a false result cannot occur.
        /// </summary>
        public async Task<bool> DeleteProjectContentAsync(int contentId)
        {
            var body = new { Id = contentId };
            var json = JsonConvert.SerializeObject(body);
            var resp = await PostJsonAndGetStringAsync(mainRoot + "delete-project-content", json, throwOnError: true).ConfigureAwait(false);
            return resp != null;
        }

        /// <summary>
        /// Removes contents by project id rather than content id; like the other deletes, it
        /// returns true or throws.
        /// </summary>
        public async Task<bool> DeleteProjectContentsAsync(int projectId)
        {
            var body = new { ProjectId = projectId };
            var json = JsonConvert.SerializeObject(body);
            var resp = await PostJsonAndGetStringAsync(mainRoot + "delete-project-contents", json, throwOnError: true).ConfigureAwait(false);
            return resp != null;
        }

        /// <summary>
        /// Null when the user lookup fails for any reason, including a non-2xx status, which
        /// PostJsonAndGetStringAsync turns into null.
        /// </summary>
        public async Task<PluginUser> GetPluginUserAsync(string email)
        {
            try
            {
                var body = new { Email = email };
                var json = JsonConvert.SerializeObject(body);
                var resp = await PostJsonAndGetStringAsync(mainRoot + "plugin-user", json).ConfigureAwait(false);
                if (resp == null) return null;
                return JsonConvert.DeserializeObject<PluginUser>(resp);
            }
            catch (Exception) { return null; }
        }


        /// <summary>
        /// The caller supplies the JSON already serialized; the result is true for any 2xx response
        /// and false otherwise.
        /// </summary>
        public async Task<bool> SyncProductParametersAsync(string jsonBody)
        {
            try
            {
                var response = await PostJsonAndGetStringAsync(mainRoot + "sync-element-parameters", jsonBody).ConfigureAwait(false);
                return response != null;
            }
            catch (Exception) { return false; }
        }

        // ===== ERROR MODULE =====

        public static async Task<(bool Success, int StatusCode, string Response)> ReportPluginErrorAsync(PluginErrorReportRequest request)
        {
            try
            {
                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var url = PluginLogsRoot + "report-error";
                var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false);
                var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return (response.IsSuccessStatusCode, (int)response.StatusCode, responseString);
            }
            catch (Exception ex)
            {
                return (false, 0, ex.Message);
            }
        }

        /// <summary>
        /// A null model shows a notice instead of serialized text. Output longer than 2500
        /// characters is cut, so a 3000-character JSON shows its first 2500 characters followed by
        /// the cut-off marker.
        /// </summary>
        public void ShowJsonLog<T>(T modelData, string title = "Model Log")
        {
            if (modelData == null)
            {
                VELVERENDialog.ShowInfo("The provided model is empty (null).", title);
                return;
            }
            string json = JsonConvert.SerializeObject(modelData, Newtonsoft.Json.Formatting.Indented);
            if (json.Length > 2500)
            {
                json = json.Substring(0, 2500) + "\n\n... [DATA CUT OFF BECAUSE IT IS TOO LONG]";
            }
            VELVERENDialog.ShowInfo(json, title);
        }
    }
}
