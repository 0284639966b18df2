/*
 * Maps a product to the local path of its .rfa family file and keeps that file current by
 * downloading a zipped copy from the product's FileUrl. ResolveFamilyRfaPath builds the path from
 * the name ResolveFamilyName derives. EnsureOnDisk calls IsStale to decide whether a download is
 * needed. After extracting, it sets the file's write time to the server's Last-Modified, so later
 * IsStale checks compare like with like. All network calls share one HttpClient and block
 * synchronously on the result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using BusbarPluginV2_R27.Models;

namespace BusbarPluginV2_R27.Helpers
{
    /// <summary>
    /// Resolves a product's family (.rfa) on disk. Busbars store one family PER TYPE, so the
    /// family name comes from the product's own file, not the group. Path convention:
    /// ...\Addins\{version}\VELVEREN Busbar V2\{Group}\Families\{Name}.rfa.
    /// </summary>
    public static class FamilyFileResolver
    {
        // Own client with a generous timeout.
        private static readonly HttpClient _downloadClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>File name without extension, taken from the product's file URL.
        /// Falls back to the product name.</summary>
        public static string ResolveFamilyName(BusbarPluginProduct product)
        {
            if (product == null)
            {
                return string.Empty;
            }

            // The file name is the family name.
            string fromUrl = Path.GetFileNameWithoutExtension(product.FileUrl ?? "");
            // The URL string is treated as a path, so ".../Families/Tap.rfa" yields "Tap";
            // percent-escapes such as %20 are not decoded.
            if (!string.IsNullOrWhiteSpace(fromUrl))
            {
                return fromUrl;
            }

            // Reached only when the URL is null, empty or yields no name; a null ProductName also
            // gives an empty string, which ResolveFamilyRfaPath treats as unusable.
            return product.ProductName ?? string.Empty;
        }

        /// <summary>Full path of the family's .rfa under the add-in folder for the given
        /// installation group. Null when the name or group is no good.</summary>
        public static string ResolveFamilyRfaPath(BusbarPluginProduct product, string groupName)
        {
            string familyName = ResolveFamilyName(product);
            // Either blank value gives null instead of a path, and EnsureOnDisk reports a null
            // path as an error.
            if (string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(groupName))
            {
                return null;
            }

            // Example: group "Horizontal" and family "Tap" give
            // CommonApplicationData\Autodesk\Revit\Addins\{Revit_Version}\...\Horizontal\Families\Tap.rfa;
            // groupName is used verbatim as a folder name.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk",
                "Revit",
                "Addins",
                Core.RevitContext.Revit_Version,
                "VELVEREN Busbar V2",
                groupName,
                "Families",
                familyName + ".rfa");
        }

        /// <summary>LastModified of the product's .rfa endpoint (header-only request), or null
        /// when the endpoint is unreachable.</summary>
        private static DateTimeOffset? TryGetRemoteLastModified(string fileUrl)
        {
            // This is a GET that returns as soon as the headers arrive, so the body is not
            // buffered; the using block releases the connection.
            try
            {
                using HttpResponseMessage response = _downloadClient
                    .GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead)
                    .GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode && response.Content.Headers.LastModified.HasValue)
                {
                    return response.Content.Headers.LastModified.Value;
                }
            }
            catch
            {
            }
            // Timeouts (60 s), bad URLs, non-success statuses and responses without the header all
            // end here as null.
            return null;
        }

        /// <summary>True when the family must be (re)downloaded: the file is missing, or the
        /// server copy is newer than what's on disk. Compares only timestamps, no file
        /// content; an unreachable endpoint counts as not-stale.</summary>
        public static bool IsStale(string rfaPath, BusbarPluginProduct product)
        {
            // A missing file is stale whatever the product is, so a null product still gives true
            // here.
            if (string.IsNullOrEmpty(rfaPath) || !File.Exists(rfaPath))
            {
                return true;
            }

            // Without a URL there is nothing to compare against, so an existing file is kept.
            if (string.IsNullOrWhiteSpace(product?.FileUrl))
            {
                return false;
            }

            DateTimeOffset? remote = TryGetRemoteLastModified(product.FileUrl);
            if (!remote.HasValue)
            {
                // An unreachable server keeps the cached file usable offline.
                return false;
            }

            // Both sides are in UTC, and EnsureOnDisk stamps the file with the same header value.
            // A fresh download therefore compares equal and is not stale, and only a strictly
            // later server time makes it stale.
            return remote.Value.UtcDateTime > File.GetLastWriteTimeUtc(rfaPath);
        }

        /// <summary>Writes the file's timestamp as the server's Last-Modified header.</summary>
        public static void StampLastModified(string rfaPath, DateTimeOffset? lastModified)
        {
            // Without a header, the file keeps its extraction time as its write time.
            if (string.IsNullOrEmpty(rfaPath) || !lastModified.HasValue)
            {
                return;
            }
            try
            {
                // Failures such as a locked file are swallowed; later IsStale checks then compare
                // against the extraction time instead.
                File.SetLastWriteTimeUtc(rfaPath, lastModified.Value.UtcDateTime);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ensures the product's .rfa exists at <paramref name="rfaPath"/>, downloading and
        /// unzipping it from the product FileUrl when it's missing or stale. POSTs a form
        /// key, falling back to GET.
        /// Returns true when the file is (now) on disk.
        /// </summary>
        public static bool EnsureOnDisk(BusbarPluginProduct product, string rfaPath,
                                        out string error, bool forceDownload = false)
        {
            error = null;
            if (string.IsNullOrEmpty(rfaPath))
            {
                error = "no target path";
                return false;
            }

            // forceDownload skips the timestamp check, including the network request IsStale would
            // make.
            if (!forceDownload && !IsStale(rfaPath, product))
            {
                return true;
            }

            // Reached only when the file is missing, stale or forced; without a URL it cannot be
            // fetched.
            if (string.IsNullOrWhiteSpace(product?.FileUrl))
            {
                error = "no FileUrl in product metadata";
                return false;
            }

            try
            {
                // Creates the whole Group\Families chain and does nothing if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(rfaPath));
            }
            catch (Exception ex)
            {
                error = "could not create folder: " + ex.Message;
                return false;
            }

            // Example name: Tap_3f9a1c.zip, the URL's file name plus six GUID hex characters, so
            // concurrent downloads of one product are unlikely to share a temp file.
            string tmpZip = Path.Combine(Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(product.FileUrl) + "_" +
                Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");

            try
            {
                // POST with the access key; fall back to a plain GET.
                var body = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("key", "YOUR_DOWNLOAD_KEY"),
                });
                // The POST sends the form field "key"; a non-success status retries as a plain
                // GET, and each call can block for up to the 60-second timeout.
                var response = _downloadClient.PostAsync(product.FileUrl, body).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    response = _downloadClient.GetAsync(product.FileUrl).GetAwaiter().GetResult();
                }

                if (!response.IsSuccessStatusCode)
                {
                    // When the POST failed, this reports the GET's status, because response was
                    // replaced.
                    error = $"download HTTP {(int)response.StatusCode}";
                    return false;
                }

                // Capture the server's Last-Modified before the body is consumed below.
                DateTimeOffset? remoteLastModified = response.Content.Headers.LastModified;

                // The whole archive is held in memory before being written to the temp file.
                byte[] bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                File.WriteAllBytes(tmpZip, bytes);

                string rfaName = Path.GetFileName(rfaPath);
                using (ZipArchive archive = ZipFile.OpenRead(tmpZip))
                {
                    // Prefers an entry named exactly like the target, ignoring case, and otherwise
                    // takes the first .rfa in entry order, which is saved under rfaPath's name.
                    // Name is the last path segment, so folders inside the zip don't matter.
                    ZipArchiveEntry entry = archive.Entries.FirstOrDefault(
                        e => e.Name.Equals(rfaName, StringComparison.OrdinalIgnoreCase))
                        ?? archive.Entries.FirstOrDefault(
                        e => e.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));

                    if (entry == null)
                    {
                        error = "zip contains no .rfa";
                        return false;
                    }

                    entry.ExtractToFile(rfaPath, overwrite: true);
                    // ExtractToFile sets the write time from the zip entry, so stamping must come
                    // after it.
                    StampLastModified(rfaPath, remoteLastModified);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Catches network timeouts, bodies that aren't valid zips and overwrite failures
                // on a file in use.
                error = "download error: " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns inside try; delete failures are
                // ignored so they can't change the result.
                try { if (File.Exists(tmpZip)) File.Delete(tmpZip); } catch { }
            }
        }
    }
}
