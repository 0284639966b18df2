/*
 * Polls a caller-supplied SAP status query after a quotation is sent and decides whether its
 * processing completed, failed or stayed unconfirmed. WaitAsync drives the loop and passes every
 * query result or query exception to the record callback, which has the same shape as
 * SapExchangeLog.RecordStatus. It also reports a per-second countdown. The message classifiers
 * decide how each reply is read. True means confirmed completion; false covers a reported failure,
 * a B or D status, and running out of time or attempts.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    public static class SapStatusMonitor
    {
        private const int PollIntervalSeconds = 30;

        // A transport timeout may still leave a saved quotation in SAP. The checked order prevents an unnecessary repeat.
        public static async Task<bool> WaitAsync(
            string quotation,
            Func<Task<JObject>> query,
            Action<int, JObject> record,
            Action<string> progress = null,
            Func<TimeSpan, Task> delay = null,
            int attempts = 40,
            Action<int> countdown = null)
        {
            // The delay can be injected. Each attempt awaits it thirty times, one second each,
            // before querying.
            delay = delay ?? Task.Delay;
            var duration = Stopwatch.StartNew();
            try
            {
                for (var attempt = 1; attempt <= attempts; attempt++)
                {
                    // The two-minute limit is checked only when an attempt starts. With the real
                    // delay, queries happen near 30, 60, 90 and 120 seconds and the fifth attempt
                    // breaks, so the default of 40 attempts is reached only with a faster delay.
                    if (duration.Elapsed >= TimeSpan.FromMinutes(2)) break;

                    for (var remaining = PollIntervalSeconds; remaining >= 1; remaining--)
                    {
                        countdown?.Invoke(remaining);
                        await delay(TimeSpan.FromSeconds(1));
                    }

                    // The countdown receives 30 down to 1, then 0 while the query runs, and -1
                    // from the finally block however the wait ends.
                    countdown?.Invoke(0);
                    progress?.Invoke("Checking SAP status (" + attempt + "/" + attempts + ")...");
                    JObject status;
                    try
                    {
                        status = await query();
                    }
                    catch (Exception ex)
                    {
                        // A failing query is recorded by its exception type only and does not end
                        // the wait.
                        record(attempt, new JObject
                        {
                            ["QueryError"] = ex.GetType().Name
                        });
                        continue;
                    }

                    // A null reply is logged as an empty response and retried.
                    record(attempt, status ?? new JObject { ["QueryError"] = "Empty response" });
                    if (status == null) continue;

                    var statusQuotation = (string)status.GetValue("QuotationNumber",
                        StringComparison.OrdinalIgnoreCase);
                    // Leading zeros are ignored, so '0020001234' matches '20001234'. A reply for
                    // another quotation, or for none, is skipped.
                    if (string.IsNullOrWhiteSpace(statusQuotation) ||
                        statusQuotation.TrimStart('0') != quotation.TrimStart('0'))
                    {
                        continue;
                    }

                    var messageStatus = ((string)status.GetValue("Status",
                        StringComparison.OrdinalIgnoreCase))?.Trim().ToUpperInvariant();
                    var messageItems = status.GetValue("Messages",
                        StringComparison.OrdinalIgnoreCase) as JArray;

                    // SAP may report a document lock for a short time while the quotation is still being processed.
                    if (ContainsOnlyProcessingLock(messageItems))
                    {
                        progress?.Invoke("SAP is still processing the quotation; waiting for completion.");
                        continue;
                    }

                    // An A status whose messages are all the item-creation success text confirms completion.
                    if (messageStatus == "A" && ContainsOnlySuccessConfirmation(messageItems))
                        return true;

                    // This runs after the success check, so an A status whose messages are all
                    // success text returns true even when HasError is set. Otherwise a HasError
                    // flag or any message of type E, A or X counts as failure.
                    var hasFailure = ((bool?)status.GetValue("HasError", StringComparison.OrdinalIgnoreCase))
                        .GetValueOrDefault() ||
                        (messageItems?.OfType<JObject>().Any(x => new[] { "E", "A", "X" }.Contains(((string)x.GetValue(
                            "Type", StringComparison.OrdinalIgnoreCase))?.Trim().ToUpperInvariant())) ?? false);
                    // Any status other than A, B or D, including a missing one, leads to another
                    // poll.
                    if (hasFailure || messageStatus == "B" || messageStatus == "D") return false;
                    if (messageStatus == "A") return true;
                }

                // Reached when attempts run out or the time limit breaks the loop. The entry is
                // numbered with the attempts limit, not the last attempt made.
                record(attempts, new JObject
                {
                    ["Outcome"] = "Unconfirmed",
                    ["Message"] = "SAP completion could not be confirmed. Check quotation status before sending again."
                });
                return false;
            }
            finally
            {
                countdown?.Invoke(-1);
            }
        }

        // SAP localization may translate this message.
        public static bool IsDocumentBeingProcessedMessage(string message)
        {
            // Accepts three forms: Turkish with its own letters, the same Turkish already folded
            // to ASCII, and English. The English form needs 'processed', 'user' and either
            // 'currently' or 'being processed', as in 'Document is currently being processed by
            // user ABC'.
            if (string.IsNullOrWhiteSpace(message)) return false;
            var normalized = message.Trim().ToLowerInvariant();
            var turkishSapMessage = normalized.Contains("şu anda kullanıcı") &&
                                    normalized.Contains("tarafından işleniyor");
            var alreadyNormalizedTurkishMessage = normalized.Contains("su anda kullanici") &&
                                                  normalized.Contains("tarafindan isleniyor");
            var englishMessage = normalized.Contains("processed") && normalized.Contains("user") &&
                                 (normalized.Contains("currently") || normalized.Contains("being processed"));
            return turkishSapMessage || alreadyNormalizedTurkishMessage || englishMessage;
        }

        public static bool IsSuccessfulItemCreationMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;

            // Lowercasing first and then folding Turkish letters to ASCII lets one spelling per
            // phrase match both forms. 'Items created successfully' passes the English test.
            var normalized = message.Trim().ToLowerInvariant()
                .Replace('ı', 'i').Replace('ş', 's').Replace('ğ', 'g')
                .Replace('ü', 'u').Replace('ö', 'o').Replace('ç', 'c');

            var turkish = normalized.Contains("basari ile kalemler yaratildi") ||
                          normalized.Contains("basarili kalemler yaratildi") ||
                          normalized.Contains("kalemler basari ile yaratildi");
            var english = normalized.Contains("items") && normalized.Contains("created") &&
                          (normalized.Contains("successfully") || normalized.Contains("success"));
            return turkish || english;
        }

        private static bool ContainsOnlyProcessingLock(JArray messages)
        {
            // Needs at least one lock message. Any E, A or X message that is not a lock message
            // rules it out, while other types such as W are ignored. A null array, or one with no
            // lock message, returns false.
            if (messages == null) return false;
            var objects = messages.OfType<JObject>().ToList();
            if (!objects.Any(x => IsDocumentBeingProcessedMessage((string)x.GetValue(
                    "Message", StringComparison.OrdinalIgnoreCase)))) return false;
            return !objects.Any(x =>
            {
                var type = ((string)x.GetValue("Type", StringComparison.OrdinalIgnoreCase))?.Trim().ToUpperInvariant();
                var text = (string)x.GetValue("Message", StringComparison.OrdinalIgnoreCase);
                return new[] { "E", "A", "X" }.Contains(type) && !IsDocumentBeingProcessedMessage(text);
            });
        }

        private static bool ContainsOnlySuccessConfirmation(JArray messages)
        {
            // A null or empty array returns false, so a bare A status falls through to the general
            // checks. Non-object entries are ignored.
            if (messages == null) return false;
            var objects = messages.OfType<JObject>().ToList();
            if (!objects.Any()) return false;
            return objects.All(x => IsSuccessfulItemCreationMessage((string)x.GetValue(
                "Message", StringComparison.OrdinalIgnoreCase)));
        }
    }
}
