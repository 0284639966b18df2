using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Reads the hanger designs a user keeps in the Support Design web app.
    /// </summary>
    public class SupportDesignApiService
    {
        private static readonly string BaseUrl = ServiceUrls.Get("SUPPORT_DESIGN_API_URL", "https://supportdesign.example/api/");
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// The active and saved designs of the account with this e-mail. Null when the service
        /// has no account for it (404); any other failure throws.
        /// </summary>
        public async Task<SupportDesignsResponse> GetDesignsAsync(string email)
        {
            string url = BaseUrl.TrimEnd('/') + "/designs?email=" + Uri.EscapeDataString(email ?? "");
            using (HttpResponseMessage response = await Client.GetAsync(url).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<SupportDesignsResponse>(json);
            }
        }
    }

    public class SupportDesignsResponse
    {
        public SupportDesign Active { get; set; }
        public List<SupportDesign> Saved { get; set; } = new List<SupportDesign>();
    }

    public class SupportDesign
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        /// <summary>The Revit part of the design, read later as a HangerRevitDto.</summary>
        public object Revit { get; set; }
    }
}
