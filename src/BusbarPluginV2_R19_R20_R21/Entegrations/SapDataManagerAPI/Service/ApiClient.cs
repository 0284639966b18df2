/*
 * Posts a product search as JSON and reads back one Product. The URL comes from ServiceUrls by key
 * with a built-in fallback. A non-success status makes EnsureSuccessStatusCode throw
 * HttpRequestException, and a body of JSON null yields a null Product.
 */
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI.Service
{
    public class ApiClient
    {
        /// <summary>
        /// Supplied by the caller and not disposed here, so one HttpClient can serve many requests.
        /// </summary>
        private readonly HttpClient _httpClient;

        public ApiClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<Product> SearchProductAsync(ProductSearchRequest request, CancellationToken cancellationToken = default)
        {
            string url = BusbarPluginV2_R19_R20_R21.Services.ServiceUrls.Get("PRODUCT_DATA_URL", "https://productdata.example/api/Data/search");
            string jsonContent = JsonConvert.SerializeObject(request);

            using var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            using var response = await _httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            string responseString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<Product>(responseString);
        }
    }
}
