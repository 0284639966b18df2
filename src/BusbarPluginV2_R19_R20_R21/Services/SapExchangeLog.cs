/*
 * Records one SAP request/response exchange as an indented JSON file, with credential-like values
 * redacted before anything is written. Start builds the log from the request JSON and collects the
 * string values found under sensitive property names as secrets. Complete, Fail and RecordStatus
 * then add the response, a transport error or polling results to the same in-memory document.
 * Every change rewrites the whole file, and failures are caught and kept in SaveError so logging
 * does not throw into the caller. If construction fails, the instance has no document and the
 * later calls do nothing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    public sealed class SapExchangeLog
    {
        private readonly JObject document;

        public string FilePath { get; private set; }
        public string SaveError { get; private set; }
        /// <summary>
        /// Shows the file path when the last save succeeded; otherwise shows the error text, with
        /// the target path added if one exists.
        /// </summary>
        public string Status => SaveError != null
            ? "LOG NOT SAVED: " + SaveError + (FilePath == null ? "" : " Target: " + FilePath)
            : FilePath;

        /// <summary>
        /// Reads a per-user shell folder value from the registry and expands any environment
        /// variables left in it. A missing, blank or unreadable value falls back to
        /// UserProfile\Downloads.
        /// </summary>
        public static string DefaultDirectory
        {
            get
            {
                try
                {
                    using (var folders = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                    {
                        if (folders?.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") is string downloads &&
                            !string.IsNullOrWhiteSpace(downloads))
                        {
                            return Environment.ExpandEnvironmentVariables(downloads);
                        }
                    }
                }
                catch (Exception)
                {
                    // The Shell profile folder is Windows' Downloads fallback.
                }

                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }
        /// <summary>
        /// Holds raw strings taken from sensitive request properties; Scrub replaces them wherever
        /// they reappear, including in response and error text.
        /// </summary>
        private readonly List<string> secrets = new List<string>();
        /// <summary>
        /// Failure instance: document and FilePath stay null, so Complete, Fail and RecordStatus
        /// return at once.
        /// </summary>
        private SapExchangeLog(Exception error)
        {
            SaveError = "Logger initialization failed (" + error.GetType().Name + ").";
        }

        private SapExchangeLog(string stage, string endpoint, string requestJson, string directory)
        {
            var request = JToken.Parse(requestJson);
            // Secrets are gathered before Sanitize(request) runs, so a secret copied into some
            // other request field is already scrubbed. Every string nested under a sensitive
            // property, such as one inside a Credentials object, is collected.
            foreach (var property in Nodes(request).OfType<JProperty>().Where(x => Sensitive(x.Name)))
            {
                foreach (var value in Nodes(property.Value).OfType<JValue>())
                    if (value.Type == JTokenType.String && !string.IsNullOrEmpty((string)value))
                        secrets.Add((string)value);
            }

            document = new JObject
            {
                ["StartedUtc"] = DateTime.UtcNow,
                ["Stage"] = stage,
                ["Endpoint"] = endpoint,
                ["State"] = "AwaitingResponse",
                ["RequestCounts"] = Counts(request),
                ["Request"] = Sanitize(request)
            };
            // A local timestamp to the millisecond plus a 32-digit GUID keeps file names distinct
            // even for the same stage in one millisecond.
            FilePath = Path.Combine(
                directory,
                "sap-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + stage + "-" + Guid.NewGuid().ToString("N") + ".json");
            // The request is saved before any response arrives, so a hang still leaves it on disk
            // with State AwaitingResponse.
            Save();
        }

        // Diagnostics must never change the business operation outcome.
        public static SapExchangeLog Start(string stage, string endpoint, string requestJson, string directory = null)
        {
            // Any exception, including invalid request JSON, yields the failure instance instead
            // of propagating.
            try { return new SapExchangeLog(stage, endpoint, requestJson, directory ?? DefaultDirectory); }
            catch (Exception ex) { return new SapExchangeLog(ex); }
        }

        public void Complete(int httpStatus, string responseBody)
        {
            if (document == null) return;
            try
            {
                document["HttpStatus"] = httpStatus;
                document["State"] = "ResponseReceived";
                document["FinishedUtc"] = DateTime.UtcNow;
                try
                {
                    // A body that does not parse as JSON is recorded only by its length, since it
                    // cannot be sanitized property by property.
                    var response = JToken.Parse(responseBody);
                    document["ResponseCounts"] = Counts(response);
                    document["Response"] = Sanitize(response);
                }
                catch (JsonException)
                {
                    document["Response"] = "Non-JSON response omitted; length=" + (responseBody?.Length ?? 0);
                }
                Save();
            }
            catch { SaveError = "Could not record response."; }
        }

        public void Fail(string message)
        {
            if (document == null) return;
            try
            {
                document["State"] = "TransportOrClientError";
                document["FinishedUtc"] = DateTime.UtcNow;
                document["Error"] = Scrub(message);
                Save();
            }
            catch { SaveError = "Could not record error."; }
        }

        public void RecordStatus(int attempt, JObject status)
        {
            if (document == null) return;
            try
            {
                var checks = document["StatusChecks"] as JArray;
                if (checks == null) document["StatusChecks"] = checks = new JArray();
                // StatusChecks is created on first use, and each call appends to it, so entries
                // keep their call order.
                checks.Add(new JObject { ["Attempt"] = attempt, ["Utc"] = DateTime.UtcNow, ["Response"] = Sanitize(status) });
                Save();
            }
            catch { SaveError = "Could not record SAP status."; }
        }

        private static IEnumerable<JToken> Nodes(JToken token)
        {
            var container = token as JContainer;
            return container == null ? new[] { token } : container.DescendantsAndSelf();
        }

        private static bool Sensitive(string name)
        {
            // Underscores and hyphens are dropped before matching. 'api_key' becomes 'apikey' and
            // 'Access-Token' becomes 'accesstoken', so both count as sensitive, while 'user' alone
            // does not.
            var normalized = name.Replace("_", "").Replace("-", "").ToLowerInvariant();
            return normalized.Contains("credential") || normalized.Contains("password") ||
                   normalized.Contains("secret") || normalized.Contains("token") ||
                   normalized == "username" || normalized == "authorization" || normalized == "apikey";
        }

        private string Scrub(string text)
        {
            // Longest first: with secrets 'abc' and 'abcdef', replacing 'abc' first would leave
            // '[REDACTED]def' behind.
            foreach (var secret in secrets.OrderByDescending(x => x.Length))
                text = text?.Replace(secret, "[REDACTED]");
            return text;
        }

        private JToken Sanitize(JToken value)
        {
            // Works on a deep copy so the token passed in keeps its values. ToList takes a
            // snapshot of the properties because assigning Value replaces nodes during the walk.
            var copy = value.DeepClone();
            foreach (var property in Nodes(copy).OfType<JProperty>().ToList())
            {
                if (Sensitive(property.Name) || property.Name.Equals("PdfBinaryData", StringComparison.OrdinalIgnoreCase))
                    property.Value = "[REDACTED]";
            }
            foreach (var value2 in Nodes(copy).OfType<JValue>())
            {
                if (value2.Type == JTokenType.String)
                    value2.Value = Scrub((string)value2);
            }
            return copy;
        }

        private static JObject Counts(JToken body)
        {
            // Uses Items, or ProcessedItems if Items is not an array. Three rows, two with
            // MaterialNumber and one of those with Quantity '0', give TotalRows 3, ProductRows 2,
            // RowsWithoutMaterial 1 and NonPositiveProductQuantities 1. Unparsable quantities are
            // not counted.
            var items = (body as JObject)?.GetValue("Items", StringComparison.OrdinalIgnoreCase) as JArray
                     ?? (body as JObject)?.GetValue("ProcessedItems", StringComparison.OrdinalIgnoreCase) as JArray;
            if (items == null) return new JObject();
            var products = items.OfType<JObject>().Where(x => !string.IsNullOrWhiteSpace(
                (string)x.GetValue("MaterialNumber", StringComparison.OrdinalIgnoreCase))).ToList();
            return new JObject
            {
                ["TotalRows"] = items.Count,
                ["ProductRows"] = products.Count,
                ["RowsWithoutMaterial"] = items.Count - products.Count,
                ["NonPositiveProductQuantities"] = products.Count(x =>
                    decimal.TryParse(x.GetValue("Quantity", StringComparison.OrdinalIgnoreCase)?.ToString(),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) && quantity <= 0)
            };
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Overwrites the file with the whole document as UTF-8 without a byte order mark.
                // Success clears any earlier SaveError, so Status reflects only the latest save.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(document, Formatting.Indented), new UTF8Encoding(false));
                SaveError = null;
            }
            catch (Exception ex)
            {
                SaveError = "SAP diagnostic file could not be saved (" + ex.GetType().Name + ").";
            }
        }
    }
}
