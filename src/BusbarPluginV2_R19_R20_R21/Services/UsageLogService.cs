/*
 * Sends usage events as JSON to a logging API without waiting for the requests to finish. The
 * events are button clicks, drawing times, product inserts and project summaries. Each public
 * method gathers user, plug-in and project ids, resolves the current product group, and hands a
 * DTO to Post, which posts to the logs root plus an endpoint name. Every step swallows exceptions,
 * so logging never interrupts the caller. A missing user, unparsable plug-in id or absent active
 * project silently drops the event.
 */
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    public static class UsageLogService
    {
        /// <summary>
        /// One client is shared by all posts, and each request is given up after 30 seconds.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient(new HttpClientHandler())
        { Timeout = TimeSpan.FromSeconds(30) };
        public static void LogClick(BusbarInterface button)
        {
            // Button text is preferred over the button name; a null button sends a null text and
            // id.
            LogClick(button?.ButtonText ?? button?.ButtonName, button?.Id);
        }
        public static void LogClick(string buttonText, int? buttonId = null)
        {
            try
            {
                if (!TryGetContext(out int userId, out int pluginId, out int projectId)) return;
                ResolveGroup(out string groupName, out int? groupId);
                Post("click", new PluginClickLogDto
                {
                    UserId = userId,
                    BimUserId = userId,
                    PluginId = pluginId,
                    ProjectId = projectId,
                    ButtonText = buttonText,
                    ButtonId = buttonId,
                    CurrentProductGroupName = groupName,
                    MainProductGroupId = groupId,
                    ClickedAt = DateTime.UtcNow
                });
            }
            catch { }
        }
        public static void LogDrawTime(TimeSpan drawTime, string productGroupName, int? mainProductGroupId = null)
        {
            try
            {
                if (!TryGetContext(out int userId, out int pluginId, out int projectId)) return;
                ResolveGroup(out string groupName, out int? groupId);
                // An explicit group name overrides the resolved one. Its id comes from the
                // argument, then a lookup by that name, then the resolved id. For example, passing
                // "A" with no id and a group "A" of Id 5 sends 5.
                if (!string.IsNullOrEmpty(productGroupName))
                {
                    groupName = productGroupName;
                    groupId = mainProductGroupId ?? (PluginDataStore.MainProductGroups?
                        .FirstOrDefault(g => g.ProductGroupName == productGroupName)?.Id ?? groupId);
                }
                Post("draw-time", new PluginDrawTimeDto
                {
                    UserId = userId,
                    BimUserId = userId,
                    PluginId = pluginId,
                    ProjectId = projectId,
                    CurrentProductGroupName = groupName,
                    MainProductGroupId = groupId ?? 0,
                    DrawTime = drawTime
                });
            }
            catch { }
        }
        public static void LogInsert(BusbarPluginProduct product)
        {
            try
            {
                if (product == null) return;
                if (!TryGetContext(out int userId, out int pluginId, out int projectId)) return;
                ResolveGroup(out string groupName, out int? groupId, product);
                Post("insert", new PluginInsertLogDto
                {
                    UserId = userId,
                    BimUserId = userId,
                    PluginId = pluginId,
                    ProjectId = projectId,
                    ProductId = product.Id,
                    ProductName = product.ProductName,
                    CurrentProductGroupName = groupName,
                    MainProductGroupId = groupId
                });
            }
            catch { }
        }
        /// <summary>
        /// Unlike the other events, a project summary needs no active project, only a user and a
        /// numeric plug-in id. A null errorData is sent as "[]".
        /// </summary>
        public static void LogProject(string projectName, int totalLineCount, int totalProductCount, int durationSeconds, string projectData, int errorCount, string errorData, string revitVersion, string pluginVersion, bool status)
        {
            try
            {
                var user = PluginDataStore.PluginUserInfo;
                if (user == null) return;
                if (!int.TryParse(PluginDataStore.CurrentPluginInfo?.Id, out int pluginId)) return;
                Post("project", new PluginProjectLogDto
                {
                    UserId = user.Id,
                    BimUserId = user.Id,
                    PluginId = pluginId,
                    ProjectName = projectName,
                    TotalLineCount = totalLineCount,
                    TotalProductCount = totalProductCount,
                    DurationSeconds = durationSeconds,
                    ProjectData = projectData,
                    ErrorCount = errorCount,
                    ErrorData = errorData ?? "[]",
                    RevitVersion = revitVersion,
                    PluginVersion = pluginVersion,
                    Status = status
                });
            }
            catch { }
        }
        /// <summary>
        /// Groups are resolved in priority order: the active group context, then the product's
        /// group by ProductsGroupId, then the route session's combo name. With a combo name, the id
        /// is looked up by name and may stay null. Without any of these, "—" is sent with a null
        /// id.
        /// </summary>
        private static void ResolveGroup(out string name, out int? id, BusbarPluginProduct productHint = null)
        {
            var ctx = ActiveProductGroupContext.ActiveGroup;
            if (ctx != null)
            {
                name = ctx.ProductGroupName;
                id = ctx.Id;
                return;
            }
            var groups = PluginDataStore.MainProductGroups;
            if (productHint != null && groups != null)
            {
                var g = groups.FirstOrDefault(x => x.Id == productHint.ProductsGroupId);
                if (g != null)
                {
                    name = g.ProductGroupName;
                    id = g.Id;
                    return;
                }
            }
            var comboName = RouteSession.Combo?.ProductGroupName;
            if (!string.IsNullOrWhiteSpace(comboName))
            {
                name = comboName;
                id = groups?.FirstOrDefault(x => x.ProductGroupName == comboName)?.Id;
                return;
            }
            name = "—";
            id = null;
        }
        private static bool TryGetContext(out int userId, out int pluginId, out int projectId)
        {
            // The outputs are zeroed first because out parameters must be assigned before every
            // early return.
            userId = pluginId = projectId = 0;
            var user = PluginDataStore.PluginUserInfo;
            if (user == null) return false;
            if (!ActiveProjectContext.ActiveProjectId.HasValue) return false;
            if (!int.TryParse(PluginDataStore.CurrentPluginInfo?.Id, out pluginId)) return false;
            userId = user.Id;
            projectId = ActiveProjectContext.ActiveProjectId.Value;
            return true;
        }
        /// <summary>
        /// As an async void method, it returns to the caller at the first await. The response
        /// status is never checked, and the endpoint is appended as plain text, so PluginLogsRoot
        /// must supply any separating slash.
        /// </summary>
        private static async void Post(string endpoint, object dto)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
                await _http.PostAsync(ApiService.PluginLogsRoot + endpoint, content).ConfigureAwait(false);
            }
            catch { }
        }
    }
}
