// Stand-in for the vendor's web services the add-in calls: the plug-in API (.../api/Busbar/...), its logs
// (.../api/PluginLogs/...), family zips, ribbon/product images, the update feed, the SAP DMZ, product data,
// products and support designs, all on 127.0.0.1. Lists come from the JSON files in data/ ("{server}" in them
// becomes this server's address); what the add-in sends (projects, lines, messages, logs, parameters,
// quotations, designs) is kept in memory for the life of the server. Own code, written from the callers.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PluginServer;

public sealed partial class Server : IDisposable
{
    private readonly WebApplication _app;
    private readonly object _gate = new();

    public int Port { get; private set; }
    public string DataDir { get; }
    public string BaseUrl => "http://127.0.0.1:" + Port;

    /// <summary>List names (e.g. "interfaces") answered with 500, to try the add-in's error paths.</summary>
    public HashSet<string> FailingLists { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Kind, JsonNode Body)> _logs = new();
    private readonly Dictionary<int, JsonNode> _synced = new();

    /// <summary>The PluginLogs posts of one kind ("click", "insert", "report-error", ...), in arrival order.</summary>
    public List<JsonNode> LogsOf(string kind) { lock (_gate) return _logs.Where(l => l.Kind == kind).Select(l => l.Body).ToList(); }

    /// <summary>The last sync-element-parameters body for a product, or null.</summary>
    public JsonNode SyncedParameters(int productId) { lock (_gate) return _synced.TryGetValue(productId, out var body) ? body : null; }

    /// <summary>The add-in's URL settings (environment variables) that point it at this server.</summary>
    public IReadOnlyDictionary<string, string> Settings => SettingsFor(BaseUrl);

    /// <summary>The same settings for a server that will listen at baseUrl (e.g. "http://127.0.0.1:5080").</summary>
    public static IReadOnlyDictionary<string, string> SettingsFor(string BaseUrl) => new Dictionary<string, string>
    {
        ["BUSBAR_API_URL"] = BaseUrl + "/api/Busbar/",
        ["BUSBAR_CERT_URL"] = BaseUrl + "/files/certificates/cer.pfx",
        ["BUSBAR_UPDATE_FEED_URL"] = BaseUrl + "/updates",
        ["BUSBAR_FAMILY_ZIP_URL"] = BaseUrl + "/files/families/",
        ["BUSBAR_HANGER_FAMILY_ZIP_URL"] = BaseUrl + "/files/families/",
        ["BUSBAR_SHEET_ZIP_URL"] = BaseUrl + "/files/families/VELVEREN_Sheet.zip",
        ["BUSBAR_MODULE_IMAGES_URL"] = BaseUrl + "/images/module/",
        ["BUSBAR_SUPPORT_DESIGN_URL"] = BaseUrl + "/supportdesign/",
        ["BUSBAR_SUPPORT_DESIGN_API_URL"] = BaseUrl + "/supportdesign/api/",
        ["BUSBAR_SAP_URL"] = BaseUrl,
        ["BUSBAR_PRODUCT_DATA_URL"] = BaseUrl + "/api/Data/search",
        ["BUSBAR_PRODUCTS_API_URL"] = BaseUrl + "/api/product",
        ["BUSBAR_GLB_VIEWER_URL"] = BaseUrl + "/files/glb_models/glb_viewer.html",
        ["BUSBAR_SPLIT_GLB_VIEWER_URL"] = BaseUrl + "/files/glb_models/glb_viewer.html",
    };

    /// <summary>Starts the server on 127.0.0.1:port (0 = any free port) serving dataDir.</summary>
    public static Server Start(int port, string dataDir)
    {
        var server = new Server(port, Path.GetFullPath(dataDir));
        server._app.StartAsync().GetAwaiter().GetResult();
        var address = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        server.Port = new Uri(address).Port;
        return server;
    }

    private Server(int port, string dataDir)
    {
        DataDir = dataDir;
        Port = port;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = dataDir });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        _app = builder.Build();
        LoadState();
        MapPluginApi(_app);
        MapFiles(_app);
        MapSap(_app);
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    // ---- helpers shared by the endpoint files

    /// <summary>A data file's text with "{server}" replaced by this server's address; null when missing.</summary>
    private string ReadData(string relativePath)
    {
        string path = Path.Combine(DataDir, relativePath);
        return File.Exists(path) ? File.ReadAllText(path).Replace("{server}", BaseUrl) : null;
    }

    private JsonNode ReadDataNode(string relativePath)
    {
        string text = ReadData(relativePath);
        return text == null ? null : JsonNode.Parse(text);
    }

    private static async Task<JsonNode> Body(HttpContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.Body);
        string text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    /// <summary>Property by name ignoring case (the add-in's serializers use PascalCase, some callers camelCase).</summary>
    private static JsonNode P(JsonNode node, string name) =>
        node is JsonObject o ? o.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null;

    private static string S(JsonNode node, string name)
    {
        var v = P(node, name);
        return v == null ? null : v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
    }

    private static int? I(JsonNode node, string name) => int.TryParse(S(node, name), out int v) ? v : null;

    private static readonly JsonSerializerOptions Output = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static IResult Json(JsonNode node, int status = 200) =>
        Results.Content(node?.ToJsonString(Output) ?? "null", "application/json", null, status);

    private static IResult Error(int status, string message) =>
        Json(new JsonObject { ["message"] = message }, status);

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static int NextId(IEnumerable<JsonNode> rows) => rows.Select(r => I(r, "Id") ?? 0).DefaultIfEmpty(0).Max() + 1;
}
