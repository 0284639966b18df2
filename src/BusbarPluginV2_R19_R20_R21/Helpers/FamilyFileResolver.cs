/*
 * Finds where a product's Revit family file lives under the common application data folder,
 * decides whether that copy is missing or older than the server copy, and downloads and unpacks it
 * when needed. ResolveFamilyRfaPath yields the target path that EnsureOnDisk expects. EnsureOnDisk
 * checks IsStale, fetches a ZIP and extracts the .rfa. It then copies the server's Last-Modified
 * time onto the file, so the next staleness check compares like with like. All network calls share
 * one HttpClient and block the calling thread until they finish.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    /// <summary>
    /// Aile dosyalarını şu klasör yapısında çözer ve gerektiğinde indirir:
    ///   <ProgramData>\Autodesk\Revit\Addins\<RevitYear>\VELVEREN Busbar V2\<GroupName>\Families\<FamilyName>.rfa
    /// </summary>
    public static class FamilyFileResolver
    {
        /// <summary>
        /// One client is reused for both the header check and the download; its 60-second timeout
        /// applies to each request separately.
        /// </summary>
        private static readonly HttpClient _downloadClient = new HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Sadece dosya ADINI verir — product.ProductName değil, FileUrl'in kendi dosya adının uzantısız hali.
        /// FileUrl'den ad çıkmazsa ProductName kullanılır.
        /// </summary>
        public static string ResolveFamilyName(BusbarPluginProduct product)
        {
            if (product == null)
                return string.Empty;

            // Path.GetFileNameWithoutExtension takes the last segment of the URL, e.g.
            // ".../files/BB-100.zip" gives "BB-100".
            var fileName = Path.GetFileNameWithoutExtension(product.FileUrl ?? "");
            if (!string.IsNullOrWhiteSpace(fileName))
                return fileName;

            return product.ProductName ?? string.Empty;
        }

        /// <summary>
        /// <ProgramData>\Autodesk\Revit\Addins\&lt;RevitYear&gt;\VELVEREN Busbar V2\&lt;GroupName&gt;\Families\&lt;FamilyName&gt;.rfa
        /// </summary>
        public static string ResolveFamilyRfaPath(BusbarPluginProduct product, string groupName)
        {
            var familyName = ResolveFamilyName(product);
            // Returns null, not an empty string, when either part is missing; EnsureOnDisk reports
            // that as "no target path".
            if (string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(groupName))
                return null;

            // The version folder comes from RevitContext.Revit_Version, so each Revit version
            // keeps its own family copies.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins",
                RevitContext.Revit_Version,
                "VELVEREN Busbar V2",
                groupName,
                "Families",
                familyName + ".rfa");
        }

        /// <summary>
        /// Sadece yanıt başlıklarını okuyarak (HttpCompletionOption.ResponseHeadersRead) uzak dosyanın
        /// Last-Modified damgasını döndürür; gövde okunmaz. Hata veya damga yoksa null döner.
        /// </summary>
        private static DateTimeOffset? TryGetRemoteLastModified(string fileUrl)
        {
            try
            {
                using (var response = _downloadClient
                    .GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead)
                    .GetAwaiter().GetResult())
                {
                    if (response.IsSuccessStatusCode && response.Content.Headers.LastModified.HasValue)
                        return response.Content.Headers.LastModified.Value;
                }
            }
            catch
            {
                // Sessizce boz — IsStale'i null geçirmek "indirilmiş say" demek, asla "her zaman indir" demek değil.
            }
            return null;
        }

        /// <summary>
        /// rfaPath diskte yoksa ya da uzaktaki dosyanın Last-Modified damgası diskteki dosyadan daha yeniyse true döner.
        /// </summary>
        public static bool IsStale(string rfaPath, BusbarPluginProduct product)
        {
            // A missing file is always stale, even when there is no URL to fetch it from.
            if (string.IsNullOrEmpty(rfaPath) || !File.Exists(rfaPath))
                return true;

            // Without a URL or a remote stamp there is nothing to compare, so an existing local
            // copy is kept.
            if (string.IsNullOrWhiteSpace(product?.FileUrl))
                return false;

            var remoteStamp = TryGetRemoteLastModified(product.FileUrl);
            if (!remoteStamp.HasValue)
                return false;

            // Both sides are compared in UTC: a remote stamp of 10:00 UTC against a local write
            // time of 09:00 UTC means stale. Equal times do not, which is why downloads are
            // stamped afterwards.
            return remoteStamp.Value.UtcDateTime > File.GetLastWriteTimeUtc(rfaPath);
        }

        /// <summary>Diskteki dosyanın yazma zamanını uzak dosyanın Last-Modified damgasına eşitler.</summary>
        public static void StampLastModified(string rfaPath, DateTimeOffset? lastModified)
        {
            if (string.IsNullOrEmpty(rfaPath) || !lastModified.HasValue)
                return;

            // A failure to set the time is ignored; the file then keeps its extraction time.
            try { File.SetLastWriteTimeUtc(rfaPath, lastModified.Value.UtcDateTime); }
            catch { }
        }

        /// <summary>
        /// Returns true with a null error when the file is current or was just downloaded; on
        /// false, error holds a short reason. forceDownload skips the staleness check, including
        /// its network request.
        /// </summary>
        public static bool EnsureOnDisk(BusbarPluginProduct product, string rfaPath, out string error, bool forceDownload = false)
        {
            error = null;
            if (string.IsNullOrEmpty(rfaPath))
            {
                error = "no target path";
                return false;
            }

            if (!forceDownload && !IsStale(rfaPath, product))
                return true;

            // Reached only when a download is needed, so a missing file with no URL fails here.
            if (string.IsNullOrWhiteSpace(product?.FileUrl))
            {
                error = "no FileUrl in product metadata";
                return false;
            }

            try { Directory.CreateDirectory(Path.GetDirectoryName(rfaPath)); }
            catch (Exception ex)
            {
                error = "could not create folder: " + ex.Message;
                return false;
            }

            // Six GUID hex characters make the temporary name unique, so parallel downloads of the
            // same URL do not overwrite each other's ZIP.
            var tempZip = Path.Combine(
                Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(product.FileUrl) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
            try
            {
                using (var form = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("key", "<DOWNLOAD_KEY>")
                }))
                {
                    // The server is first asked with a POST carrying a form key; on any
                    // non-success status, the same URL is tried with a plain GET.
                    var response = _downloadClient.PostAsync(product.FileUrl, form).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        response = _downloadClient.GetAsync(product.FileUrl).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        // When both attempts fail, the reported code is the one from the GET
                        // response.
                        error = $"download HTTP {(int)response.StatusCode}";
                        return false;
                    }

                    // ZIP içinde önce aile adıyla (rfaPath'in dosya adı) TAM eşleşen .rfa aranır,
                    // yoksa ilk .rfa kullanılır.
                    var remoteStamp = response.Content.Headers.LastModified;
                    // The whole ZIP is held in memory and written to the temp path, because
                    // ZipFile.OpenRead needs a path.
                    var zipBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    File.WriteAllBytes(tempZip, zipBytes);

                    var rfaName = Path.GetFileName(rfaPath);
                    using (var archive = ZipFile.OpenRead(tempZip))
                    {
                        // ZipArchiveEntry.Name is the name without folders, so an .rfa nested
                        // inside a folder of the ZIP still matches.
                        var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals(rfaName, StringComparison.OrdinalIgnoreCase))
                                    ?? archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));
                        if (entry == null)
                        {
                            error = "zip contains no .rfa";
                            return false;
                        }
                        // Overwrites the existing stale copy; this throws if the target is locked,
                        // and that lands in the catch below.
                        entry.ExtractToFile(rfaPath, true);
                        // Disk üstündeki dosyaya da, ZIP'in kendi Last-Modified damgasını
                        // verip IsStale'in karşılaştırma taraflarını aynı zemine koyuyoruz.
                        StampLastModified(rfaPath, remoteStamp);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                error = "download error: " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit, including early returns inside the try, so the temp ZIP is
                // removed unless the delete itself fails, which is ignored.
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            }
        }
    }
}
