using System;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Base URLs of the services the plug-in calls. Each one can be replaced by the environment variable
    /// "BUSBAR_" + name (e.g. BUSBAR_API_URL=http://127.0.0.1:5080/api/Busbar/); otherwise the default is used.
    /// Names: API_URL, CERT_URL, UPDATE_FEED_URL, FAMILY_ZIP_URL, HANGER_FAMILY_ZIP_URL, SHEET_ZIP_URL,
    /// MODULE_IMAGES_URL, SUPPORT_DESIGN_URL, SUPPORT_DESIGN_API_URL, SAP_URL,
    /// PRODUCT_DATA_URL, PRODUCTS_API_URL, GLB_VIEWER_URL (routing pane's 3D tab), SPLIT_GLB_VIEWER_URL (CustomSplitForm).
    /// </summary>
    public static class ServiceUrls
    {
        public static string Get(string name, string defaultUrl)
        {
            var value = Environment.GetEnvironmentVariable("BUSBAR_" + name);
            return string.IsNullOrWhiteSpace(value) ? defaultUrl : value.Trim();
        }
    }
}
