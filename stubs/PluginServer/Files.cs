// Stand-in for the vendor's file hosts: family zips (the Revit stand-in's JSON family files in data/families,
// zipped on request as <name>.rfa, Last-Modified = the data file's time), ribbon/product images (blank PNGs
// made in code), the update feed (manifest built from data/updates/<year>/ with real SHA-256 sums), the
// support-design service (designs kept per e-mail, seeded from data/support-designs.json) and the plain files
// in data/files: help guide and video, catalogue, installer, 3D viewer page, the web site's start page.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;

namespace PluginServer;

public sealed partial class Server
{
    private Dictionary<string, JsonObject> _designs;

    private void LoadSupportDesigns()
    {
        _designs = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        if (ReadDataNode("support-designs.json") is JsonObject seed)
            foreach (var kv in seed) _designs[kv.Key] = (JsonObject)kv.Value.DeepClone();
    }

    private void MapFiles(IEndpointRouteBuilder app)
    {
        // Family downloads: POST with the form key or plain GET, as the add-in's callers do.
        app.MapMethods("/files/families/{file}", new[] { "GET", "POST" }, (string file) =>
        {
            string name = Path.GetFileNameWithoutExtension(file);
            string source = Path.Combine(DataDir, "families", name + ".json");
            if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(source)) return Error(404, "no family " + file);
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using var entry = new StreamWriter(archive.CreateEntry(name + ".rfa").Open());
                entry.Write(File.ReadAllText(source));
            }
            return Results.File(zip.ToArray(), "application/zip", file, lastModified: new DateTimeOffset(File.GetLastWriteTimeUtc(source)));
        });

        app.MapGet("/images/{**path}", () => Results.File(BlankPng, "image/png"));

        // Plain files (web-page-links.json, plugin-infos.json, the viewer settings); "/" is the web site's start page.
        app.MapGet("/files/{**path}", (string path) => PlainFile(path));
        app.MapGet("/", () => PlainFile("index.html"));

        // Update feed: {base}/{year}/files/VELVEREN Busbar V2/<file or update-manifest.json>.
        app.MapGet("/updates/{year}/files/{product}/{**path}", (string year, string product, string path) =>
        {
            string folder = Path.GetFullPath(Path.Combine(DataDir, "updates", year));
            if (product != "VELVEREN Busbar V2" || !Directory.Exists(folder)) return Error(404, "no release for " + year);
            if (path == "update-manifest.json") return Json(BuildManifest(folder, year));
            string file = Path.GetFullPath(Path.Combine(folder, path));
            if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file)) return Error(404, "no file " + path);
            return Results.File(File.ReadAllBytes(file), "application/octet-stream");
        });

        app.MapGet("/supportdesign/api/designs", (string email) =>
        {
            lock (_gate)
                return email != null && _designs.TryGetValue(email, out var designs) ? Json(designs.DeepClone()) : Error(404, "no account for " + email);
        });
        app.MapPost("/supportdesign/api/designs", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            string email = S(body, "Email");
            if (string.IsNullOrWhiteSpace(email) || P(body, "Design") is not JsonObject design) return Error(400, "Email and Design are required");
            lock (_gate)
            {
                if (!_designs.TryGetValue(email, out var designs))
                    _designs[email] = designs = new JsonObject { ["Active"] = null, ["Saved"] = new JsonArray() };
                design = (JsonObject)design.DeepClone();
                design["CreatedAt"] ??= Now();
                if (P(body, "Active")?.GetValue<bool>() == true) designs["Active"] = design;
                else ((JsonArray)designs["Saved"]).Add(design);
                return Json(designs.DeepClone());
            }
        });
    }

    private IResult PlainFile(string path)
    {
        string folder = Path.GetFullPath(Path.Combine(DataDir, "files"));
        string file = Path.GetFullPath(Path.Combine(folder, path ?? ""));
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file)) return Error(404, "no file " + path);
        if (!new FileExtensionContentTypeProvider().TryGetContentType(file, out string type)) type = "application/octet-stream";
        return Results.File(File.ReadAllBytes(file), type);
    }

    /// <summary>
    /// The release in folder: every file with its size and SHA-256; the version is taken from the single
    /// top-level Busbar_*.dll name (Busbar_1.2.3.4.dll → 1.2.3.4); a top-level .addin file gives the add-in
    /// manifest content.
    /// </summary>
    private static JsonObject BuildManifest(string folder, string year)
    {
        var files = new JsonArray();
        foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(path);
            files.Add(new JsonObject
            {
                ["path"] = Path.GetRelativePath(folder, path).Replace('\\', '/'),
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(stream)),
                ["size"] = new FileInfo(path).Length
            });
        }
        string dll = Directory.GetFiles(folder, "Busbar_*.dll").Select(Path.GetFileNameWithoutExtension).FirstOrDefault();
        string addin = Directory.GetFiles(folder, "*.addin").FirstOrDefault();
        var published = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.UtcNow).Max();
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["version"] = dll?.Substring("Busbar_".Length),
            ["publishedUtc"] = published.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["buildId"] = "stand-in-" + year,
            ["revitYears"] = new JsonArray(year),
            ["addin"] = addin == null ? null : new JsonObject { ["content"] = File.ReadAllText(addin) },
            ["files"] = files
        };
    }

    private static readonly byte[] BlankPng = MakePng(16, 16);

    /// <summary>A transparent RGBA PNG of the given size.</summary>
    private static byte[] MakePng(int width, int height)
    {
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new MemoryStream();
        header.Write(BigEndian(width)); header.Write(BigEndian(height));
        header.Write(new byte[] { 8, 6, 0, 0, 0 });
        Chunk(png, "IHDR", header.ToArray());
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            z.Write(new byte[height * (1 + width * 4)]);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(BigEndian(data.Length));
        png.Write(typed);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        png.Write(BigEndian((int)~crc));
    }
}
