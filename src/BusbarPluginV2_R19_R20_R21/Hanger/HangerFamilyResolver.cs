/*
 * Finds hanger family .rfa files in a per-version folder under common application data. When a
 * file is missing, or older than the server copy, it downloads a zip for that family and extracts
 * the .rfa into the folder. A family name is expanded into an ordered list of candidate names with
 * Horizontal and Vertical suffixes, and every public method walks that list in the same order, so
 * the first file found wins. Freshness compares the server's Last-Modified header with the local
 * write time, which Download sets to that header after extraction. All network calls block
 * synchronously on one shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using BusbarPluginV2_R19_R20_R21.Core;

namespace BusbarPluginV2_R19_R20_R21.Hanger
{
    public static class HangerFamilyResolver
    {
        /// <summary>
        /// BuildZipUrl appends the family name and ".zip" straight onto this value, so whatever
        /// ServiceUrls returns must end with a slash.
        /// </summary>
        private static readonly string FamilyZipBaseUrl = BusbarPluginV2_R19_R20_R21.Services.ServiceUrls.Get("HANGER_FAMILY_ZIP_URL", "http://downloads.example/busbar/structures/families/supportEntegrationFamilies/");
        private const string ApiKey = "YOUR_API_KEY";
        /// <summary>
        /// Shared by the header probes and the downloads; when the 60-second timeout runs out it
        /// throws, and the callers catch that and return null or an error string.
        /// </summary>
        private static readonly HttpClient _downloadClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
        /// <summary>
        /// Recomputed on every access; RevitContext.Revit_Version is part of the path, so each
        /// Revit version keeps its own family folder.
        /// </summary>
        public static string FamilyFolder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version,
                "VELVEREN Busbar V2", "SupportEntegration", "Families");
        /// <summary>
        /// Looks only at the disk and never at the network; returns true as soon as any candidate
        /// name has an .rfa file.
        /// </summary>
        public static bool IsAvailable(string familyName, string direction = null)
        {
            if (string.IsNullOrWhiteSpace(familyName)) return false;
            foreach (var cand in CandidateNames(familyName, direction))
                if (File.Exists(Path.Combine(FamilyFolder, cand + ".rfa"))) return true;
            return false;
        }
        /// <summary>
        /// Trims and lowercases the direction, then looks at the first letter: h or y gives "
        /// Horizontal", v or d gives " Vertical", and anything else or a blank gives null. The
        /// leading space lets the suffix be appended straight to the family name.
        /// </summary>
        private static string VariantSuffix(string direction)
        {
            if (string.IsNullOrWhiteSpace(direction)) return null;
            var d = direction.Trim().ToLowerInvariant();
            if (d.StartsWith("h") || d.StartsWith("y")) return " Horizontal";
            if (d.StartsWith("v") || d.StartsWith("d")) return " Vertical";
            return null;
        }
        /// <summary>
        /// For "H1" with direction "horizontal" the list is H1 Horizontal, H1, H1 Vertical; with no
        /// direction it is H1, H1 Vertical, H1 Horizontal. The Contains check keeps the direction
        /// variant from being listed twice, and candidates[0] is always the preferred name.
        /// </summary>
        private static List<string> CandidateNames(string familyName, string direction)
        {
            var candidates = new List<string>();
            var suffix = VariantSuffix(direction);
            if (suffix != null) candidates.Add(familyName + suffix);
            candidates.Add(familyName);
            foreach (var s in new[] { " Vertical", " Horizontal" })
            {
                var alt = familyName + s;
                if (!candidates.Contains(alt)) candidates.Add(alt);
            }
            return candidates;
        }
        /// <summary>
        /// Returns null only for a blank name; when no candidate exists on disk it still returns
        /// the path of the first candidate, as a download target.
        /// </summary>
        public static string ResolveRfaPath(string familyName, string direction = null)
        {
            if (string.IsNullOrWhiteSpace(familyName)) return null;
            var candidates = CandidateNames(familyName, direction);
            foreach (var cand in candidates)
            {
                var p = Path.Combine(FamilyFolder, cand + ".rfa");
                if (File.Exists(p)) return p;
            }
            return Path.Combine(FamilyFolder, candidates[0] + ".rfa");
        }
        private static string BuildZipUrl(string familyName) =>
            FamilyZipBaseUrl + familyName + ".zip";
        /// <summary>
        /// Asks only for the headers. Any exception, non-success status or missing header gives
        /// null.
        /// </summary>
        private static DateTimeOffset? TryGetRemoteLastModified(string zipUrl)
        {
            try
            {
                using (var resp = _downloadClient.GetAsync(zipUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    if (resp.IsSuccessStatusCode && resp.Content.Headers.LastModified.HasValue)
                        return resp.Content.Headers.LastModified.Value;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// A missing file is always stale. For a file that exists, a blank name or an unreadable
        /// remote date counts as fresh, so the local copy is kept when offline. Example: remote
        /// 10:05 UTC against local 10:00 UTC gives stale.
        /// </summary>
        public static bool IsStale(string rfaPath, string familyName)
        {
            if (string.IsNullOrEmpty(rfaPath) || !File.Exists(rfaPath)) return true;
            if (string.IsNullOrWhiteSpace(familyName)) return false;
            var remote = TryGetRemoteLastModified(BuildZipUrl(familyName));
            if (!remote.HasValue) return false;
            var localUtc = File.GetLastWriteTimeUtc(rfaPath);
            return remote.Value.UtcDateTime > localUtc;
        }
        /// <summary>
        /// Setting the file time to the server's date makes the next IsStale comparison find them
        /// equal; any failure is ignored.
        /// </summary>
        private static void StampLastModified(string rfaPath, DateTimeOffset? lastModified)
        {
            if (string.IsNullOrEmpty(rfaPath) || !lastModified.HasValue) return;
            try { File.SetLastWriteTimeUtc(rfaPath, lastModified.Value.UtcDateTime); }
            catch { }
        }
        /// <summary>
        /// First pass: the first candidate already on disk ends the search. If it is stale, it is
        /// downloaded again under that candidate's name, and true is returned whether or not the
        /// download succeeded.
        /// </summary>
        public static bool EnsureOnDisk(string familyName, string direction, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(familyName)) { error = "no family name"; return false; }
            var candidates = CandidateNames(familyName, direction);
            foreach (var c2 in candidates)
            {
                var existing = Path.Combine(FamilyFolder, c2 + ".rfa");
                if (File.Exists(existing))
                {
                    if (!IsStale(existing, c2)) return true;
                    Download(c2, existing, out _);
                    return true;
                }
            }
            // Second pass, with nothing on disk: each candidate's zip is tried in order, and the
            // error kept is the one from the first candidate that failed.
            string lastErr = null;
            for (var i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                var rfaPath = Path.Combine(FamilyFolder, c + ".rfa");
                if (Download(c, rfaPath, out error))
                {
                    return true;
                }
                if (lastErr == null) lastErr = error;
            }
            error = lastErr;
            return false;
        }
        private static bool Download(string familyName, string rfaPath, out string error)
        {
            error = null;
            try
            {
                Directory.CreateDirectory(FamilyFolder);
            }
            catch (Exception ex)
            {
                error = "could not create folder: " + ex.Message;
                return false;
            }
            string zipUrl = BuildZipUrl(familyName);
            // A random eight-hex-digit name keeps calls that run at the same time from writing to
            // the same temp zip; the finally block always deletes it.
            string tempZip = Path.Combine(Path.GetTempPath(), "hanger_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".zip");
            try
            {
                var form = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("key", ApiKey)
                });
                // A POST carrying the key form field is tried first; on any non-success status the
                // same URL is fetched again with a plain GET.
                var resp = _downloadClient.PostAsync(zipUrl, form).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                    resp = _downloadClient.GetAsync(zipUrl).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) { error = $"download HTTP {(int)resp.StatusCode}"; return false; }
                var remoteModified = resp.Content.Headers.LastModified;
                var bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                File.WriteAllBytes(tempZip, bytes);

                string rfaName = Path.GetFileName(rfaPath);
                using (var zip = System.IO.Compression.ZipFile.OpenRead(tempZip))
                {
                    // Prefers an entry whose file name matches the target case-insensitively;
                    // otherwise it takes the first .rfa in the archive, which is then saved under
                    // rfaPath's name anyway.
                    var entry = zip.Entries.FirstOrDefault(e =>
                        e.Name.Equals(rfaName, StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                        entry = zip.Entries.FirstOrDefault(e =>
                            e.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));
                    if (entry == null) { error = "zip contains no .rfa"; return false; }
                    entry.ExtractToFile(rfaPath, overwrite: true);
                    StampLastModified(rfaPath, remoteModified);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "download error: " + ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            }
        }
        /// <summary>
        /// Joins each name and direction with "|" and skips any pair already seen, ignoring case,
        /// as well as blank names. Each remaining pair is ensured once, and its error is discarded.
        /// </summary>
        public static void EnsureManyOnDisk(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> families)
        {
            if (families == null) return;
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var kv in families)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                var key = kv.Key + "|" + kv.Value;
                if (!seen.Add(key)) continue;
                EnsureOnDisk(kv.Key, kv.Value, out _);
            }
        }
    }
}
