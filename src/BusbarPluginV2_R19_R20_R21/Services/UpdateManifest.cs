/*
 * Parses and validates a JSON update manifest for one Revit year, and provides the download and
 * hashing helpers used to compare it with installed files. UpdateManifest.Parse turns the feed's
 * JSON into normalized, deduplicated file entries with lowercase SHA-256 hashes. It rejects unsafe
 * paths and requires exactly one top-level Busbar_*.dll. UpdateFeed builds per-year URIs under a
 * feed base, fetches bytes with a size cap, and hashes local files so MatchesLocal can compare
 * them with manifest entries. DownloadManifest chains FileUri, Fetch and Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// One validated manifest entry: a backslash-separated relative path, a non-negative byte size
    /// and a lowercase 64-digit hex SHA-256.
    /// </summary>
    public sealed class UpdateManifestFile
    {
        public string RelativePath { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class UpdateManifest
    {
        /// <summary>
        /// Accepts exactly 64 hex digits in either case; Parse stores the hash lowercased.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        public string Version { get; private set; }
        public string PublishedUtc { get; private set; }
        public string BuildId { get; private set; }
        public string RevitYear { get; private set; }
        public string AddinContent { get; private set; }
        /// <summary>
        /// Parse guarantees exactly one matching entry, so on a parsed manifest this is never null.
        /// </summary>
        public UpdateManifestFile PluginAssembly
        {
            get { return Files.FirstOrDefault(f => IsPluginAssemblyName(f.RelativePath)); }
        }

        public List<UpdateManifestFile> Files { get; } = new List<UpdateManifestFile>();

        /// <summary>
        /// Throws InvalidDataException on any rule break rather than returning a partial manifest;
        /// malformed JSON makes JObject.Parse throw its own exception.
        /// </summary>
        public static UpdateManifest Parse(string json, string expectedYear)
        {
            // A leading byte-order mark survives UTF-8 decoding as U+FEFF (DownloadManifest
            // decodes raw bytes) and would make JObject.Parse fail, so it is dropped.
            if (json != null && json.Length > 0 && json[0] == '\uFEFF')
                json = json.Substring(1);

            var root = JObject.Parse(json);
            // A missing or null schemaVersion reads as 0 and is rejected like any value other than
            // 1.
            int schema = (int?)root["schemaVersion"] ?? 0;
            if (schema != 1)
                throw new InvalidDataException("Unsupported update manifest schema version: " + schema + ".");

            var m = new UpdateManifest { Version = (string)root["version"] };
            // Json.NET turns ISO date strings into Date tokens by default, so those are written
            // back as round-trip ("o") UTC text; other tokens are kept as given.
            m.PublishedUtc = root["publishedUtc"]?.Type == JTokenType.Date
                ? ((DateTime)root["publishedUtc"]).ToUniversalTime().ToString("o")
                : (string)root["publishedUtc"];
            m.BuildId = root["buildId"]?.ToString();
            m.RevitYear = expectedYear;

            // An array revitYears wins over a single revitYear, and each year is compared with
            // expectedYear as an exact string. With neither present the list is empty and the
            // manifest is rejected.
            var years = new List<string>();
            if (root["revitYears"] is JArray arr)
                years.AddRange(arr.Select(y => y.ToString()));
            else if (root["revitYear"] != null)
                years.Add(root["revitYear"].ToString());
            if (!years.Contains(expectedYear))
                throw new InvalidDataException("The update manifest is for Revit " + string.Join("/", years) +
                                               ", not Revit " + expectedYear + ".");

            // The add-in text is optional; without an addin object AddinContent stays null.
            var addin = root["addin"] as JObject;
            if (addin != null)
                m.AddinContent = (string)addin["content"];

            var files = root["files"] as JArray;
            if (files == null || files.Count == 0)
                throw new InvalidDataException("The update manifest lists no files.");

            // Case-insensitive and applied after normalization, so "lib/a.dll" and "LIB\A.dll"
            // collide as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                string rawPath = (string)file["path"];
                // Path validation runs before the .addin skip, so even skipped entries must have
                // safe paths.
                string path = NormalizeRelativePath(rawPath);
                if (path == null)
                    throw new InvalidDataException("The update manifest contains an unsafe file path: " + rawPath);

                // The add-in definition is ours to install (AddinContent), never the feed's.
                if (path.EndsWith(".addin", StringComparison.OrdinalIgnoreCase))
                    continue;

                string hash = (string)file["sha256"];
                if (hash == null || !Sha256Pattern.IsMatch(hash))
                    throw new InvalidDataException("The update manifest has no valid SHA-256 for " + path + ".");
                // A missing size reads as -1 and is rejected; zero-byte files are allowed.
                long size = (long?)file["size"] ?? -1;
                if (size < 0)
                    throw new InvalidDataException("The update manifest has no valid size for " + path + ".");
                if (!seen.Add(path))
                    throw new InvalidDataException("The update manifest lists a file twice: " + path + ".");

                m.Files.Add(new UpdateManifestFile { RelativePath = path, Size = size, Sha256 = hash.ToLowerInvariant() });
            }

            // Counted after .addin entries are dropped; only top-level names count, so
            // sub\Busbar_x.dll is not a plug-in assembly here.
            int dllCount = m.Files.Count(f => IsPluginAssemblyName(f.RelativePath));
            if (dllCount != 1)
                throw new InvalidDataException("The update manifest must contain exactly one plug-in assembly (Busbar_*.dll); it has " + dllCount + ".");

            return m;
        }

        /// <summary>
        /// Compares against normalized paths ignoring case, so callers must pass the backslash
        /// form.
        /// </summary>
        public bool Contains(string relativePath)
        {
            return Files.Any(f => string.Equals(f.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Top-level only: any backslash disqualifies the path. Expects a normalized path, where
        /// '/' has already become '\'.
        /// </summary>
        public static bool IsPluginAssemblyName(string relativePath)
        {
            return relativePath.IndexOf('\\') < 0 &&
                   relativePath.StartsWith("Busbar_", StringComparison.OrdinalIgnoreCase) &&
                   relativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the path with '\' separators, or null when it is unsafe. Example:
        /// "lib/sub/x.dll" becomes "lib\sub\x.dll", while "../x.dll", "/x.dll" and "a//b" all give
        /// null.
        /// </summary>
        public static string NormalizeRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            string[] parts = path.Replace('\\', '/').Split('/');
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (string part in parts)
            {
                // Empty segments catch leading, trailing and doubled separators, which also rules
                // out rooted paths; dot segments would climb out of or alias folders.
                if (part.Length == 0 || part == "." || part == "..")
                    return null;
                if (part.IndexOfAny(invalid) >= 0)
                    return null;
                // Windows drops trailing spaces and dots from names, so "a." would alias "a"; such
                // segments are refused.
                if (part.EndsWith(" ", StringComparison.Ordinal) || part.EndsWith(".", StringComparison.Ordinal))
                    return null;
            }

            // Only the first segment is checked: .update (the same name as StateFolderName) and
            // .webview2 may not be top folders, though they may appear deeper.
            string top = parts[0];
            if (top.Equals(".update", StringComparison.OrdinalIgnoreCase) ||
                top.Equals(".webview2", StringComparison.OrdinalIgnoreCase))
                return null;

            return string.Join("\\", parts);
        }
    }

    /// <summary>
    /// Feed layout is &lt;base&gt;/&lt;year&gt;/&lt;FilesPath&gt;/&lt;relative path&gt;, with the
    /// manifest file in that same folder.
    /// </summary>
    public static class UpdateFeed
    {
        public static readonly string DefaultBase = ServiceUrls.Get("UPDATE_FEED_URL", "https://updates.example/busbar/setup/content");
        public const string ManifestFileName = "update-manifest.json";
        public const string FilesPath = "files/VELVEREN Busbar V2";
        public const string StateFolderName = ".update";

        public static string NormalizeBase(string feedBase)
        {
            if (string.IsNullOrWhiteSpace(feedBase))
                feedBase = DefaultBase;
            if (feedBase.IndexOf("://", StringComparison.Ordinal) < 0)
                feedBase = new Uri(Path.GetFullPath(feedBase)).AbsoluteUri;
            return feedBase.TrimEnd('/');
        }

        public static UpdateManifest DownloadManifest(string feedBase, string year, int timeoutMs,
            System.Threading.CancellationToken cancel)
        {
            string noCache = FileUri(feedBase, year, ManifestFileName).AbsoluteUri;
            Uri uri = new Uri(noCache);
            // Local/UNC feeds have no HTTP cache, so only web feeds get the cache-buster.
            Uri fetchUri = uri.IsFile ? uri : new Uri(noCache + "?t=" + DateTime.UtcNow.Ticks);
            // The manifest is capped at 8 MiB. This decoder keeps a leading BOM as a character,
            // and Parse strips it.
            byte[] bytes = Fetch(fetchUri, 8L * 1024 * 1024, timeoutMs, null, cancel);
            return UpdateManifest.Parse(new System.Text.UTF8Encoding(false).GetString(bytes), year);
        }

        public static Uri FileUri(string feedBase, string year, string relativePath)
        {
            // Each segment is escaped separately, so '/' separators survive while spaces become
            // %20. For example, "lib\My File.dll" for 2024 yields
            // ".../2024/files/VELVEREN%20Busbar%20V2/lib/My%20File.dll".
            string encodedFilesPath = string.Join("/", FilesPath.Split('/').Select(Uri.EscapeDataString));
            // Normalized relative paths use '\', hence the split on backslash.
            string encodedRelative = string.Join("/", relativePath.Split('\\').Select(Uri.EscapeDataString));
            // NormalizeBase runs on every call, so a blank feedBase resolves to DefaultBase here
            // too.
            return new Uri(NormalizeBase(feedBase) + "/" + year + "/" + encodedFilesPath + "/" + encodedRelative);
        }

        /// <summary>
        /// Reads the whole response into memory; WebRequest.Create serves http(s) and file URIs
        /// alike. progress receives the running byte total after each chunk.
        /// </summary>
        public static byte[] Fetch(Uri uri, long maxBytes, int timeoutMs, Action<long> progress,
            System.Threading.CancellationToken cancel)
        {
            try
            {
                // Adds TLS 1.2 to the allowed protocols without removing others; a failure to set
                // it is ignored.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
            }

            var request = System.Net.WebRequest.Create(uri);
            request.Timeout = timeoutMs;
            if (request is System.Net.HttpWebRequest http)
            {
                http.UserAgent = "VELVEREN-BusbarPlugin";
                // Body reads get at least 60 seconds even when the connect timeout is shorter.
                http.ReadWriteTimeout = Math.Max(timeoutMs, 60000);
                // Redirects are not followed, so only the requested location is read.
                http.AllowAutoRedirect = false;
            }

            using (var response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked only between chunks, not during a blocked Read.
                    cancel.ThrowIfCancellationRequested();
                    ms.Write(buffer, 0, read);
                    // The cap is checked after each write, so an oversize body is caught at most
                    // one 80 KB buffer past maxBytes.
                    if (ms.Length > maxBytes)
                        throw new InvalidDataException("The server sent more data than expected for " + uri.AbsolutePath + ".");
                    if (progress != null)
                        progress(ms.Length);
                }
                return ms.ToArray();
            }
        }

        public static string Sha256OfFile(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // ToHex emits lowercase digits, matching the lowercase hashes Parse stores.
                return ToHex(sha.ComputeHash(stream));
            }
        }

        public static string Sha256Of(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        public static bool MatchesLocal(UpdateManifestFile file, string addinFolder)
        {
            try
            {
                var info = new FileInfo(Path.Combine(addinFolder, file.RelativePath));
                // The size check skips hashing files that cannot match.
                if (!info.Exists || info.Length != file.Size)
                    return false;
                return string.Equals(Sha256OfFile(info.FullName), file.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception, such as a bad path or denied access, counts as a mismatch, so the
                // file is treated as needing an update.
                return false;
            }
        }

        private static string ToHex(byte[] hash)
        {
            // Two lowercase hex digits per byte, e.g. 0xAB becomes "ab".
            var sb = new System.Text.StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
