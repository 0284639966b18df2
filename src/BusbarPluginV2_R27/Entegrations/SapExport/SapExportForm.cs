/*
 * Collects SAP login data in a Revit dialog and sends quotation items to SAP, then keeps the
 * outcome and the log readable in the same window. The form has two modes. In manual mode the
 * selected Revit elements go through CompleteSapIntegration. In auto mode, which starts when
 * SetPreprocessedData is called after the constructor, ready-made items are pre-validated and then
 * created through SapClientService, either as one quotation or as one quotation per group.
 * BtnSend_Click locks the window through _sending and the button states, and every diagnostic JSON
 * path from the current send is collected so BtnExportError_Click can merge and redact them. An
 * HTML report of rejected elements and pipeline counts is written whenever auto-mode data arrives.
 */
using Autodesk.Revit.DB;

using BusbarPluginV2_R27.Entegrations.SapExport.Models;
using BusbarPluginV2_R27.UI;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

using VELVERENDialog = BusbarPluginV2_R27.UI.VELVERENDialog;

namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    public partial class SapExportForm : Window
    {
        #region Private Fields

        /// <summary>
        /// Input for manual mode only; it is counted in LoadElementInfo and passed whole to the
        /// integration on send.
        /// </summary>
        private readonly List<Element> _selectedElements;
        /// <summary>
        /// Manual-mode send service; it is created in the constructor even in auto mode, and
        /// disposed in OnClosed.
        /// </summary>
        private CompleteSapIntegration _integration;
        /// <summary>
        /// Auto-mode items with line separators already removed; null when the payload had no
        /// AllItems.
        /// </summary>
        private List<QuotationItem> _preprocessedItems;
        /// <summary>
        /// Set only by SetPreprocessedData; it decides both the send branch in SendDataToSap and
        /// whether LoadElementInfo does anything.
        /// </summary>
        private bool _isAutoMode;
        /// <summary>
        /// Kept so the multi-group branch can walk the groups and match items to each group's line
        /// ids.
        /// </summary>
        private QuotationGroupPayload _groupPayload;

        // Hold the window open while a send is running; once it ends, the outcome must
        // be visible right here in the dialog (a modal cannot be closed from outside).
        private bool _sending;

        /// <summary>
        /// Light green used as the log background once auto-mode data is loaded.
        /// </summary>
        private static readonly System.Windows.Media.Brush OkBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 255, 240));

        #endregion

        #region Window lifecycle

        /// <summary>
        /// Block the title-bar X button and Alt+F4 while a send is in progress.
        /// _sending is cleared in `finally`, so closing is allowed again after completion.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling here also blocks Close() calls from code, so a send can only end through
            // BtnSend_Click's finally block.
            if (_sending)
                e.Cancel = true;
            base.OnClosing(e);
        }

        #endregion

        #region SAP progress (shown inside the dialog)

        /// <summary>
        /// A1: SAP status messages append to the log with a timestamp prefix so the client
        /// can see what stage the send is in (validating / sending / checking / retrying).
        /// </summary>
        private void ReportSapProgress(string message)
        {
            // Each call adds one line, e.g. "14:05:09 - Sending...", then scrolls so the newest
            // stage stays visible.
            txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + " - " + message + "\r\n");
            txtLog.ScrollToEnd();
        }

        /// <summary>B2/B3: countdown between SAP background-check polls.</summary>
        private void ReportSapCountdown(int remainingSeconds)
        {
            // A negative value means no poll is pending, so the countdown line is hidden and
            // emptied.
            if (remainingSeconds < 0)
            {
                txtSapCountdown.Visibility = Visibility.Collapsed;
                txtSapCountdown.Text = string.Empty;
                return;
            }

            txtSapCountdown.Visibility = Visibility.Visible;
            // A value of 0 announces the check itself; 1 gives "1 second" and 5 gives "5 seconds",
            // with the plural chosen by the inner condition.
            txtSapCountdown.Text = remainingSeconds == 0
                ? "Checking SAP status..."
                : "Next SAP status check in " + remainingSeconds + " second" + (remainingSeconds == 1 ? string.Empty : "s") + "...";
        }

        #endregion

        #region C1 — Error export

        /// <summary>
        /// Paths of the JSON exchange files from the current send only; BtnSend_Click clears it
        /// before each send, so an export never mixes two sends.
        /// </summary>
        private readonly List<string> _diagnosticFiles = new List<string>();

        private void RememberDiagnostic(string path)
        {
            // Empty paths are skipped, and a path reported again by a later call is kept once, so
            // the report holds no duplicate exchanges.
            if (!string.IsNullOrEmpty(path) && !_diagnosticFiles.Contains(path))
                _diagnosticFiles.Add(path);
        }

        /// <summary>
        /// Writes every SAP JSON exchange from this send to one report on the Desktop,
        /// with the entered username and password redacted.
        /// </summary>
        private void BtnExportError_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Files that no longer exist are skipped silently; a file that is not valid JSON
                // makes JToken.Parse throw, and the whole export ends in the error dialog.
                JArray exchanges = new JArray();
                foreach (string path in _diagnosticFiles)
                {
                    if (System.IO.File.Exists(path))
                        exchanges.Add(JToken.Parse(System.IO.File.ReadAllText(path)));
                }

                // The summary is the visible log text, so the report shows the same stages the
                // user saw, next to the raw exchanges.
                JObject report = new JObject
                {
                    ["CreatedUtc"] = System.DateTime.UtcNow,
                    ["Summary"] = txtLog.Text,
                    ["Exchanges"] = exchanges
                };

                // The nodes are copied into an array first, so string values can be rewritten
                // while they are looped over; only string values are touched, so the CreatedUtc
                // date is not scanned.
                JToken[] tokens = report.DescendantsAndSelf().ToArray();
                foreach (JValue jvalue in tokens.OfType<JValue>().Where(x => x.Type == JTokenType.String))
                {
                    // The longer secret is replaced first. With password "admin123" and username
                    // "admin", replacing the username first would leave "[REDACTED]123" and expose
                    // part of the password.
                    foreach (string secret in new[] { txtPassword.Password, txtUsername.Text }
                        .Where(x => !string.IsNullOrEmpty(x))
                        .OrderByDescending(x => x.Length))
                    {
                        // Empty credentials are filtered out above, because replacing an empty
                        // string would fail or mark every position.
                        jvalue.Value = ((string)jvalue).Replace(secret, "[REDACTED]");
                    }
                }

                string content = JsonConvert.SerializeObject(report, Formatting.Indented);

                // The millisecond part of the name keeps two exports made in the same second in
                // separate files.
                string path2 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"sap-error-{System.DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
                // UTF-8 without a byte order mark, so the file starts directly with the JSON text.
                System.IO.File.WriteAllText(path2, content, new System.Text.UTF8Encoding(false));

                VELVERENDialog.ShowSuccess(
                    $"Error report saved:\n{path2}",
                    "Report saved");
            }
            catch (Exception ex)
            {
                // Any failure while reading, redacting or writing ends up here, and the dialog
                // stays open.
                VELVERENDialog.ShowError($"Could not save error report: {ex.Message}", "Export error");
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The caller must still call SetPreprocessedData after construction for auto mode; until
        /// then the form is in manual mode.
        /// </summary>
        public SapExportForm(List<Element> selectedElements)
        {
            _selectedElements = selectedElements;
            // The integration is created before InitializeComponent so it exists for OnClosed even
            // if the window never sends anything.
            _integration = new CompleteSapIntegration();

            // Controls exist only after this call, so the default values and LoadElementInfo must
            // come after it.
            InitializeComponent();
            txtQuotationNumber.Text = AppConfiguration.FormDefaults.DefaultQuotationNumber;
            txtUsername.Text = AppConfiguration.FormDefaults.DefaultUsername;
            // Always runs the manual branch here, because _isAutoMode is still false during
            // construction; SetPreprocessedData later overwrites the label and log.
            LoadElementInfo();
        }

        /// <summary>
        /// Sets preprocessed data — runs form in auto mode.
        /// </summary>
        public void SetPreprocessedData(BusbarPluginV2_R27.Entegrations.SapExport.Models.QuotationGroupPayload payload)
        {
            // The payload is kept for sending; items are filtered once here, so later counts and
            // the single-quotation send never see separators.
            _groupPayload = payload;
            // If AllItems is null, _preprocessedItems stays null and every count below shows 0
            // through the ?? fallbacks.
            _preprocessedItems = payload.AllItems?.Where(x => !x.IsLineSeparator).ToList();
            _isAutoMode = true;
            Title = AppConfiguration.FormDefaults.AutoModeTitle;

            // With three groups and 40 items the label reads "3 groups — 40 items ready";
            // otherwise only the item count is shown.
            lblElementInfo.Text = payload.IsMultiGroup
                ? $"{payload.Groups.Count} groups — {_preprocessedItems?.Count ?? 0} items ready"
                : $"Processed Items: {_preprocessedItems?.Count ?? 0}";
            lblElementInfo.Foreground = System.Windows.Media.Brushes.Green;

            // The log lists each group as its index, quotation number and line count, so the user
            // can check the split before sending.
            if (payload.IsMultiGroup)
            {
                string groupInfo = string.Join("\r\n",
                    payload.Groups.Select(g => $"  Group {g.GroupIndex}: {g.QuotationNumber}  ({g.LineIds.Count} lines)"));
                txtLog.Text = $"Multi-quotation mode — {payload.Groups.Count} groups, {_preprocessedItems?.Count ?? 0} items\r\n"
                    + groupInfo + "\r\n\r\n"
                    + "Enter your username and password, then click 'Send'.";
            }
            else
            {
                txtLog.Text = $"Auto mode active — {_preprocessedItems?.Count ?? 0} items ready\r\n"
                    + "Enter SAP credentials and click 'Send'.";
            }

            // In auto mode, show green background
            txtLog.Background = OkBackground;

            // Multi-quotation mode: each group has its own number
            if (payload.IsMultiGroup)
            {
                // In multi-group mode each group carries its own number; GetFormData ignores this
                // field, so the placeholder text is never sent.
                txtQuotationNumber.Text = "(Set in groups)";
                txtQuotationNumber.IsReadOnly = true;
                txtQuotationNumber.Foreground = System.Windows.Media.Brushes.Gray;
            }
            else if (!string.IsNullOrEmpty(payload.Groups.FirstOrDefault()?.QuotationNumber))
            {
                // Auto-fill quotation number if user configured one in GroupSelector
                txtQuotationNumber.Text = payload.Groups[0].QuotationNumber;
            }

            // Re-enabled here because LoadElementInfo disables Send when the constructor got no
            // elements, which is normal in auto mode.
            btnSend.IsEnabled = true;

            // DIAGNOSTIC: always write an HTML report of rejected elements and pipeline
            // counts, so discrepancies between scanned and sent items can be traced back
            // to their exact reasons (Desktop, then Downloads, then TEMP).
            TryGenerateRejectedElementsReport(payload);
        }

        /// <summary>
        /// Writes an HTML diagnostic report of rejected elements and notes its location in the log.
        /// Report details:
        ///   - Why each element was rejected, grouped by reason
        ///   - Element counts at each pipeline stage and the differences between them
        ///   - SUM(OriginalQuantity) vs SUM(CalculatedQuantity) so Quantity-based discrepancies in SAP are understandable
        /// </summary>
        private void TryGenerateRejectedElementsReport(QuotationGroupPayload payload)
        {
            try
            {
                // Called only from SetPreprocessedData; a null payload writes no report and adds
                // nothing to the log.
                if (payload == null) return;
                // A missing rejection list is treated as empty, so the report still shows the
                // pipeline counts and the all-clear box.
                var rejected = payload.RejectedElements ?? new List<ProcessedElementInfo>();

                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // HTML report (opens in any browser) — JSON is hard to read and may
                // get deleted with temp files if saved to TEMP.
                string reportFileName = $"SapExport_Diagnostic_{System.DateTime.Now:yyyyMMdd_HHmmss}.html";
                // Candidate folders are tried in order, and the first one that exists is used.
                string reportFolder = null;
                foreach (var candidate in new[]
                {
                    System.IO.Path.Combine(home, "Desktop"),
                    System.IO.Path.Combine(home, "Downloads"),
                    System.IO.Path.GetTempPath(),
                })
                {
                    if (System.IO.Directory.Exists(candidate)) { reportFolder = candidate; break; }
                }
                // Reached only when none of the three candidates exists; the temp path is used
                // anyway and the write may still fail into the outer catch.
                if (reportFolder == null) reportFolder = System.IO.Path.GetTempPath();
                string reportPath = System.IO.Path.Combine(reportFolder, reportFileName);

                // Rejected elements grouped by reason, for easier quantity reconciliation
                var byReason = rejected
                    .GroupBy(r => r.ErrorMessage ?? "(sebep yok)")
                    .OrderByDescending(g => g.Count())
                    .ToList();

                // All figures below come straight from the payload; this method only compares and
                // prints them.
                int rejCount = rejected.Count;
                int totalScanned = payload.TotalElementsScanned;
                int totalSuccess = payload.TotalSuccessfulElements;
                // Quantities are summed as decimals, so a count of 10 elements can match a sum of
                // 37.5 without any element being lost.
                decimal sumOrig = payload.TotalOriginalQuantitySum;
                decimal sumCalc = payload.TotalCalculatedQuantitySum;

                // The HTML is built in memory and written in one call, so a failure part-way
                // leaves no half-written file.
                var html = new System.Text.StringBuilder();
                html.AppendLine("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\">");
                html.AppendLine($"<title>SAP Export - Diagnostic ({rejCount})</title>");
                html.AppendLine(@"<style>
body{font-family:'Segoe UI',Arial,sans-serif;margin:24px;background:#f7f7f9;color:#222;}
h1{color:#b34141;border-bottom:3px solid #b34141;padding-bottom:8px;}
h2{color:#444;margin-top:32px;border-left:4px solid #b34141;padding-left:10px;}
.summary{background:#fff;padding:16px 20px;border-radius:6px;box-shadow:0 1px 3px rgba(0,0,0,.1);margin-bottom:24px;}
.summary .count{font-size:28px;font-weight:bold;color:#b34141;}
.reason{background:#fff;padding:14px 18px;border-radius:6px;box-shadow:0 1px 2px rgba(0,0,0,.08);margin-bottom:18px;}
.reason-title{font-weight:bold;color:#7a3030;}
.reason-count{display:inline-block;background:#b34141;color:#fff;padding:2px 8px;border-radius:10px;font-size:12px;margin-left:8px;}
table{width:100%;border-collapse:collapse;margin-top:10px;background:#fff;}
th{background:#3a4960;color:#fff;padding:8px 10px;text-align:left;font-size:13px;}
td{padding:7px 10px;border-bottom:1px solid #eee;font-size:13px;}
tr:nth-child(even) td{background:#fafbfc;}
td.id{font-family:Consolas,monospace;color:#666;} td.matnr{font-family:Consolas,monospace;color:#1f6aa5;}
.footer{color:#888;font-size:11px;margin-top:30px;text-align:right;}
</style></head><body>");
                html.AppendLine("<h1>SAP Export — Diagnostic Report</h1>");
                html.AppendLine("<div class=\"summary\">");
                html.AppendLine($"<div class=\"count\">{rejCount}</div>");
                html.AppendLine($"<div>problematic elements <span style=\"color:#666;\">(rejection + quantity change + connector chain drop)</span></div>");
                html.AppendLine("<hr style=\"margin:14px 0;border:0;border-top:1px solid #eee;\">");

                // Pipeline element counts — each must be equal; where they differ the element was dropped
                html.AppendLine("<div style=\"font-size:13px;line-height:1.85;\">");
                html.AppendLine("<b style=\"color:#1f6aa5;\">[Pipeline element counts — to isolate where elements are lost]</b><br>");
                html.AppendLine($"1) Raw busbar elements (FilteredElementCollector): {payload.RawElementCountInExtractor}<br>");
                html.AppendLine($"2) LineGroups total (GroupBy LineId): {payload.LineGroupsTotalElementCount}<br>");
                html.AppendLine($"3) Selected lines (orderedLineIds={payload.OrderedLineIdsCount}) total: {payload.SelectedGroupsElementCount}<br>");
                html.AppendLine($"4) After chain ordering (OrderByCurrentDirection): {payload.AfterChainOrderingElementCount}<br>");
                html.AppendLine($"5) processedElements total (scanned): {totalScanned}<br>");
                html.AppendLine($"6) Successful (IsProcessed=true): {totalSuccess}<br><br>");
                html.AppendLine($"<b>SUM(OriginalQuantity):</b> {sumOrig}<br>");
                html.AppendLine($"<b>SUM(CalculatedQuantity)</b> (sent to SAP): {sumCalc}<br>");
                html.AppendLine("</div>");

                // Show the difference between stages with a red highlight
                int dropRaw = payload.RawElementCountInExtractor - payload.LineGroupsTotalElementCount;
                // Each difference is the previous stage minus the next. With raw 120, line groups
                // 118, selected 118 and after-chain 115, the list shows Raw → LineGroups 2 and
                // Selected → AfterChainOrdering 3.
                int dropSelect = payload.LineGroupsTotalElementCount - payload.SelectedGroupsElementCount;
                int dropChain = payload.SelectedGroupsElementCount - payload.AfterChainOrderingElementCount;
                int dropLost = payload.AfterChainOrderingElementCount - totalScanned;
                // Any non-zero difference is shown, negative ones included, which happens when a
                // later stage counts more elements than the one before it.
                if (dropRaw != 0 || dropSelect != 0 || dropChain != 0 || dropLost != 0)
                {
                    html.AppendLine("<hr style=\"margin:12px 0;border:0;border-top:1px solid #eee;\">");
                    html.AppendLine("<div style=\"font-size:13px;line-height:1.7;color:#b34141;\"><b>Stage differences:</b><br>");
                    if (dropRaw != 0) html.AppendLine($"  • Raw → LineGroups: <b>{dropRaw}</b><br>");
                    if (dropSelect != 0) html.AppendLine($"  • LineGroups → Selected: <b>{dropSelect}</b> (not selected / unknown LineId)<br>");
                    if (dropChain != 0) html.AppendLine($"  • Selected → AfterChainOrdering: <b>{dropChain}</b> (connector chain broken)<br>");
                    if (dropLost != 0) html.AppendLine($"  • AfterChainOrdering → Processed: <b>{dropLost}</b><br>");
                    html.AppendLine("</div>");
                }

                html.AppendLine($"<div style=\"margin-top:12px;color:#666;font-size:12px;\">Generated: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}</div>");
                html.AppendLine("</div>");

                // The reason list and the table appear only when something was rejected; otherwise
                // a green note explains the difference between count and quantity sums.
                if (rejCount > 0)
                {
                    html.AppendLine("<h2>Summary by reason</h2>");
                    // Reasons are ordered by frequency, and a null message is grouped under one
                    // fixed placeholder key.
                    foreach (var grp in byReason)
                    {
                        html.AppendLine($"<div class=\"reason\"><span class=\"reason-title\">{HtmlEscape(grp.Key)}</span><span class=\"reason-count\">{grp.Count()}</span></div>");
                    }

                    html.AppendLine("<h2>All problematic elements</h2>");
                    html.AppendLine("<table>");
                    html.AppendLine("<tr><th>#</th><th>Element ID</th><th>Family</th><th>Type</th><th>Line</th><th>MATNR</th>"
                        + "<th>Orig. Qty</th><th>Calc. Qty</th><th>Reason</th></tr>");
                    // Rows follow the same reason order as the summary, and the numbering runs
                    // across all reasons instead of restarting per reason.
                    int rowNum = 1;
                    // Text fields go through HtmlEscape; the element id and the quantities are
                    // printed as they are.
                    foreach (var grp in byReason)
                    {
                        foreach (var r in grp)
                        {
                            html.AppendLine("<tr>");
                            html.AppendLine($"<td>{rowNum++}</td><td class=\"id\">{r.ElementId}</td>");
                            html.AppendLine($"<td>{HtmlEscape(r.FamilyName)}</td><td>{HtmlEscape(r.SymbolName)}</td>");
                            html.AppendLine($"<td>{HtmlEscape(r.LineName)}</td><td class=\"matnr\">{HtmlEscape(r.MaterialNumber)}</td>");
                            html.AppendLine($"<td>{r.OriginalQuantity}</td><td>{r.CalculatedQuantity}</td><td>{HtmlEscape(r.ErrorMessage)}</td>");
                            html.AppendLine("</tr>");
                        }
                    }
                    html.AppendLine("</table>");
                }
                else
                {
                    // This branch means no rejected elements were reported; the note points the
                    // user to the two quantity sums instead.
                    html.AppendLine("<div class=\"reason\" style=\"background:#e8f5e9;border-left:4px solid #4caf50;\">");
                    html.AppendLine("<span class=\"reason-title\" style=\"color:#2e7d32;\">No element was rejected or had its quantity changed.</span><br>");
                    html.AppendLine("Compare SUM(OriginalQuantity) vs SUM(CalculatedQuantity) above — a COUNT vs SUM(Quantity) difference is not a real loss (each element's Quantity may differ from 1).");
                    html.AppendLine("</div>");
                }

                html.AppendLine("<div class=\"footer\">VELVEREN Busbar Plug-In · SAP Export Diagnostic</div>");
                html.AppendLine("</body></html>");

                // Encoding.UTF8 writes a byte order mark, which matches the charset meta tag for
                // browsers opening the file.
                System.IO.File.WriteAllText(reportPath, html.ToString(), System.Text.Encoding.UTF8);

                // Append report location to the form log instead of showing a TaskDialog — keeps
                // the SAP workflow uninterrupted; user can close form and open from Desktop when needed.
                try
                {
                    // The inner try keeps a failing log append from turning a written report into
                    // a reported error.
                    txtLog.Text += $"\r\n\r\n[Diagnostic] Report written ({rejected.Count} problematic element(s)). File: {reportPath}";
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Report generation error shouldn't disrupt SAP workflow — log quietly
                try
                {
                    // Only the exception type and message go to the log; no dialog is shown and
                    // the send flow continues.
                    txtLog.Text += $"\r\n\r\n[Report Error] {ex.GetType().Name}: {ex.Message}";
                }
                catch { }
            }
        }

        /// <summary>HTML text escape for &amp;, &lt;, &gt; and double quotes; other characters stay as they are (UTF-8 file).</summary>
        private static string HtmlEscape(string s)
        {
            // Null and empty both give an empty cell, so missing family or material data never
            // prints "null".
            if (string.IsNullOrEmpty(s)) return "";
            // "&" must be replaced first; otherwise the entities produced by the later
            // replacements would be escaped again ("<" → "&lt;" → "&amp;lt;").
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>Wraps the given items into a single-group payload and runs the form in auto mode.</summary>
        public void SetPreprocessedData(List<QuotationItem> quotationItems)
        {
            // Convert a single-group payload
            QuotationGroupPayload payload = new QuotationGroupPayload
            {
                Groups = new List<QuotationGroup>
                {
                    new QuotationGroup
                    {
                        // A single group has index 1 and an empty line list; since
                        // single-quotation sending does not use LineIds, an empty list causes no
                        // problem.
                        GroupIndex = 1,
                        QuotationNumber = null,  // Taken from form
                        LineIds = new List<string>(),
                    }
                },
                AllItems = quotationItems ?? new List<QuotationItem>(),
            };
            // Because QuotationNumber is null, the auto-fill step is skipped and the number
            // already in the form is kept.
            SetPreprocessedData(payload);
        }

        #endregion

        #region Load element info

        /// <summary>
        /// Manual mode: show info about the selected Revit elements.
        /// </summary>
        private void LoadElementInfo()
        {
            // Auto mode has already filled the label and log from the payload, so this call must
            // not overwrite them.
            if (_isAutoMode) return;

            // A null list and an empty list are handled the same way: Send is disabled and an
            // error is shown in the log.
            if (_selectedElements != null && _selectedElements.Count > 0)
            {
                lblElementInfo.Text = $"Selected Elements: {_selectedElements.Count}";
                // The valid count is for information only; sending is not limited to these
                // elements.
                int validElements = _selectedElements.Count(e => IsValidElementForSap(e));
                txtLog.Text = $"Total Elements: {_selectedElements.Count}\r\n"
                            + $"Valid Elements: {validElements}\r\n"
                            + "Enter SAP credentials and click 'Send to SAP'.";
            }
            else
            {
                lblElementInfo.Text = "No Elements Selected";
                txtLog.Text = "Error: No elements selected. Please select elements in Revit and try again.";
                // Nothing in manual mode enables the button again; only SetPreprocessedData does.
                btnSend.IsEnabled = false;
            }
        }

        private bool IsValidElementForSap(Element element)
        {
            try
            {
                // Null elements count as invalid instead of throwing inside the Count above.
                if (element == null) return false;
                Parameter materialNumberParam = element.LookupParameter(AppConfiguration.SapParameters.MaterialNumberParameter);
                // An element is valid only if its material number parameter exists, has a value
                // and is a non-empty string.
                return materialNumberParam != null && materialNumberParam.HasValue && !string.IsNullOrEmpty(materialNumberParam.AsString());
            }
            catch
            {
                // Any Revit API exception, for example on a deleted element, counts as invalid so
                // one bad element does not stop the count.
                return false;
            }
        }

        #endregion

        #region Send

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // Missing fields are rejected before the confirmation, in the order quotation number,
            // username, password; only the first missing one is reported.
            FormData formData = GetFormData();
            if (!formData.IsValid)
            {
                VELVERENDialog.ShowError("Error: " + formData.ErrorMessage, "Form Error");
                return;
            }

            // C3: Send confirmation
            string confirmMsg;
            // The multi-group count is all non-separator items, not the sum of the items matched
            // per group.
            if (_groupPayload?.IsMultiGroup == true)
                confirmMsg = $"{_preprocessedItems?.Count ?? 0} items will be sent to SAP across {_groupPayload.Groups.Count} separate quotations.\n\nDo you want to continue?";
            else if (_isAutoMode)
                confirmMsg = $"{_preprocessedItems?.Count ?? 0} pre-processed items will be sent to SAP.\n\nDo you want to continue?";
            else
                confirmMsg = $"{_selectedElements?.Count ?? 0} elements will be sent to SAP.\n\nDo you want to continue?";
            // Any answer other than Yes cancels without changing the UI or clearing earlier
            // diagnostics.
            if (VELVERENDialog.ShowQuestion(confirmMsg, "Confirm", "") != VELVERENDialog.DialogResult.Yes)
                return;

            // The button is disabled first so a second click cannot start a parallel send while
            // the confirmation dialog closes.
            btnSend.IsEnabled = false;
            btnSend.Content = "Sending...";
            // From here OnClosing refuses to close, and Cancel is disabled as well, until the
            // finally block clears the flag.
            _sending = true;
            btnCancel.IsEnabled = false;
            btnExportError.Visibility = Visibility.Collapsed;
            sapProgress.Visibility = Visibility.Visible;
            // Clearing here keeps paths from an earlier failed attempt out of this send's error
            // export.
            _diagnosticFiles.Clear();

            // Stays false when SendDataToSap throws, so the catch path and a false return both
            // keep the window open and show the export button.
            bool fullySuccessful = false;

            try
            {
                txtLog.Text += $"{System.DateTime.Now:HH:mm:ss} - Process started\r\n";
                // Every failure in the single-quotation and manual paths arrives as an exception;
                // the grouped path returns false instead of throwing.
                fullySuccessful = await SendDataToSap(formData);
            }
            catch (Exception ex)
            {
                // Thrown errors are both added to the log and shown in a dialog, so the message
                // stays in the export summary.
                txtLog.Text += "\r\nCritical Error: " + ex.Message;
                VELVERENDialog.ShowError("Operation failed: " + ex.Message, "Error");
            }
            finally
            {
                // Reset in finally so the window can be closed again even after an exception.
                _sending = false;
                btnCancel.IsEnabled = true;
                sapProgress.Visibility = Visibility.Collapsed;
                txtSapCountdown.Visibility = Visibility.Collapsed;
                // Error export is offered only when there is something to report.
                btnExportError.Visibility = fullySuccessful ? Visibility.Collapsed : Visibility.Visible;
                // The button is enabled again on failure so the same data can be sent again after
                // fixing credentials.
                btnSend.IsEnabled = true;
                btnSend.Content = "Send to SAP";
            }

            // On failure the window stays open so the log can be read.
            if (fullySuccessful)
                Close();
        }

        /// <summary>Cancel/Close button handler.</summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // While a send runs, this button is disabled and OnClosing would cancel the close
            // anyway.
            Close();
        }

        /// <summary>
        /// Handles send for both auto and manual mode.
        /// Uses preprocessed items in auto mode, processes elements directly in manual mode.
        /// </summary>
        private async Task<bool> SendDataToSap(FormData formData)
        {
            // ---------------------------------------------------------
            // AUTO MODE — one or multiple quotations
            // ---------------------------------------------------------
            if (_isAutoMode && _groupPayload?.IsMultiGroup == true)
            {
                // The multi-group path handles its own errors per group and reports success or
                // failure through its return value.
                return await SendGroupedDataToSap(formData);
            }

            // ---------------------------------------------------------
            // AUTO MODE — Pre-processed data branch (existing elements)
            // ---------------------------------------------------------
            if (_isAutoMode)
            {
                // An empty or null item list is rejected before any request is built or any
                // connection is opened.
                if (_preprocessedItems == null || !_preprocessedItems.Any())
                    throw new InvalidOperationException("No data found in auto mode");

                // The list is passed by reference into the request, so no copy of the items is
                // made here.
                List<QuotationItem> allItems = _preprocessedItems;
                txtLog.Text += "Auto mode — using pre-processed data\r\n";

                txtLog.Text += $"{allItems.Count} items ready\r\n";

                // The client is disposed at the end of the using block, after both the validation
                // and the create call.
                SapClientConfiguration config = AppConfiguration.CreateSapClientConfig(formData.Username, formData.Password);
                using (SapClientService sapClient = new SapClientService(config, AppConfiguration.PreValidationApiUrl))
                {
                    CreateQuotationRequest request = new CreateQuotationRequest
                    {
                        QuotationNumber = formData.QuotationNumber,
                        Language = AppConfiguration.DefaultLanguageCode,
                        Items = allItems,
                        SapCredentials = new SapCredentials { Username = formData.Username, Password = formData.Password }
                    };

                    txtLog.Text += "Validating...\r\n";
                    // Pre-validation returns the request to send; that returned request, not the
                    // original, goes to SAP.
                    ApiResult<CreateQuotationRequest> validationResult = await sapClient.PreValidateQuotationAsync(request);
                    // The path is read after each call so both the validation and the create
                    // exchange end up in the export.
                    RememberDiagnostic(sapClient.LastDiagnosticLogPath);
                    txtLog.Text += "Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus + "\r\n";

                    if (!validationResult.IsSuccess)
                    {
                        throw new InvalidOperationException("Validation failed: " + validationResult.ErrorMessage);
                    }

                    // The approved count can differ from the item count logged before validation.
                    CreateQuotationRequest validatedRequest = validationResult.Data;
                    txtLog.Text += $"Validation complete. {validatedRequest.Items.Count} items approved\r\n";

                    txtLog.Text += "Sending to SAP...\r\n";
                    // Progress and countdown callbacks are attached only for the create call, so
                    // the validation step reports only through the log lines above.
                    sapClient.StatusProgress = ReportSapProgress;
                    sapClient.StatusCountdown = ReportSapCountdown;
                    // Any create failure below is thrown and caught in BtnSend_Click, which keeps
                    // the form open.
                    ApiResult<CreateQuotationResponse> sapResult = await sapClient.CreateQuotationAsync(validatedRequest);
                    RememberDiagnostic(sapClient.LastDiagnosticLogPath);
                    txtLog.Text += "Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus + "\r\n";

                    // A transport or API-level failure is checked before the SAP business result.
                    if (!sapResult.IsSuccess)
                    {
                        throw new InvalidOperationException("SAP API error: " + sapResult.ErrorMessage);
                    }

                    // SAP can answer successfully yet mark the quotation as failed; only messages
                    // of type E, A or X are joined into the error text.
                    if (!sapResult.Data.Success)
                    {
                        string messages = string.Join(", ", sapResult.Data.Messages
                            .Where(m => m.Type == "E" || m.Type == "A" || m.Type == "X")
                            .Select(m => m.Message));
                        throw new InvalidOperationException("SAP processing error: " + messages);
                    }

                    // The quotation number shown is the one SAP returned, not the one typed in the
                    // form.
                    txtLog.Text += "Success! Quotation: " + sapResult.Data.QuotationNumber + "\r\n";
                    txtLog.Text += $"Processed items: {sapResult.Data.ProcessedItems.Count}\r\n";
                    VELVERENDialog.ShowSuccess(
                        $"SAP Export successful!\n\nQuotation: {sapResult.Data.QuotationNumber}\nItems: {sapResult.Data.ProcessedItems.Count}\n\nDiagnostic JSON: {sapClient.LastDiagnosticLogStatus}",
                        "Success");
                    // True makes BtnSend_Click close the window after the success dialog.
                    return true;
                }
            }

            // ---------------------------------------------------------
            // MANUAL MODE — Revit element processing branch
            if (_selectedElements == null || !_selectedElements.Any())
                throw new InvalidOperationException("No elements selected in manual mode");

            txtLog.Text += "Manual mode — processing elements...\r\n";

            // Callbacks are set before the call so the integration's status and countdown messages
            // appear in this dialog.
            _integration.StatusProgress = ReportSapProgress;
            _integration.StatusCountdown = ReportSapCountdown;
            // Manual mode sends to SapApiBaseUrl with the last argument null, whereas auto mode
            // uses PreValidationApiUrl through SapClientService.
            EnhancedSapIntegrationResult integrationResult = await _integration.SendSelectedElementsToSapAsync(formData.QuotationNumber, formData.Username, formData.Password, AppConfiguration.SapApiBaseUrl, _selectedElements, null);
            // Only one path is recorded here, after the whole integration call has finished.
            RememberDiagnostic(_integration.LastDiagnosticLogPath);

            // Failure is reported by throwing, like the single-quotation auto branch, so the form
            // stays open.
            if (!integrationResult.Success)
            {
                throw new InvalidOperationException("Element processing error: " + integrationResult.ErrorMessage);
            }

            txtLog.Text += "Manual export complete: " + integrationResult.SuccessMessage + "\r\n";
            VELVERENDialog.ShowSuccess("Manual SAP Export successful!\n\n" + integrationResult.SuccessMessage, "Success");
            // Reaching this line means the integration reported success; the caller then closes
            // the window.
            return true;
        }

        /// <summary>
        /// Reads form data.
        /// IsValid=true requires all fields non-empty.
        /// </summary>
        private FormData GetFormData()
        {
            // Multi-group mode skips the quotation number check, because each group supplies its
            // own.
            bool isMultiGroup = _groupPayload?.IsMultiGroup == true;
            FormData formData = new FormData
            {
                // For multi-quotation, receive quotation number from group (QuotationNumber nullable)
                QuotationNumber = isMultiGroup ? null : txtQuotationNumber.Text.Trim(),
                Username = txtUsername.Text.Trim(),
                Password = txtPassword.Password
            };

            // Single quotation: quotation number required
            if (!isMultiGroup && string.IsNullOrEmpty(formData.QuotationNumber))
                { formData.ErrorMessage = "Quotation number is required"; return formData; }
            // Username and quotation number are trimmed, so "  " counts as missing; the password
            // is taken as typed, spaces included.
            if (string.IsNullOrEmpty(formData.Username))
                { formData.ErrorMessage = "Username is required"; return formData; }
            // Password is checked last, so an empty form reports only the quotation number first.
            if (string.IsNullOrEmpty(formData.Password))
                { formData.ErrorMessage = "Password is required"; return formData; }

            // IsValid defaults to false, so every early return above leaves the data invalid.
            formData.IsValid = true;
            return formData;
        }

        #endregion

        #region Private Data Classes

        /// <summary>
        /// Multi-quotation send: send data to SAP per group one by one.
        /// </summary>
        private async Task<bool> SendGroupedDataToSap(FormData formData)
        {
            // One configuration and one client serve all groups, so credentials are checked
            // against SAP once per group but set up only once.
            SapClientConfiguration config = AppConfiguration.CreateSapClientConfig(
                formData.Username, formData.Password);

            // One entry per group is added on every path, success or failure, so the summary
            // always lists all groups.
            var results = new List<(string QuotationNumber, bool Success, string Message, int ItemCount)>();

            // The client is disposed only after the last group, even if earlier groups failed.
            using (var sapClient = new SapClientService(config, AppConfiguration.PreValidationApiUrl))
            {
                // Groups are sent one after another in payload order; a failure in one group does
                // not stop the next.
                foreach (var group in _groupPayload.Groups)
                {
                    // Extract items in this group
                    List<QuotationItem> groupItems = ExtractItemsForGroup(
                        _groupPayload.AllItems, group.LineIds);

                    // Groups are separated by a ruled header in the log so each group's diagnostic
                    // lines can be told apart.
                    txtLog.Text += $"\r\n── Group {group.GroupIndex} ({group.QuotationNumber}): processing {groupItems.Count} items...\r\n";

                    try
                    {
                        // 1) Validation
                        var request = new CreateQuotationRequest
                        {
                            QuotationNumber = group.QuotationNumber,
                            Language = AppConfiguration.DefaultLanguageCode,
                            Items = groupItems,
                            SapCredentials = new SapCredentials
                            {
                                Username = formData.Username,
                                Password = formData.Password
                            }
                        };

                        // The same client is reused, so its LastDiagnosticLogPath is read right
                        // after each call, before the next call can change it.
                        ApiResult<CreateQuotationRequest> validationResult =
                            await sapClient.PreValidateQuotationAsync(request);
                        RememberDiagnostic(sapClient.LastDiagnosticLogPath);
                        txtLog.Text += "Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus + "\r\n";

                        // A failed validation records a result with 0 items and moves to the next
                        // group without calling create.
                        if (!validationResult.IsSuccess)
                        {
                            results.Add((group.QuotationNumber, false,
                                $"Validation error: {validationResult.ErrorMessage}", 0));
                            txtLog.Text += $"  → Validation FAILED: {validationResult.ErrorMessage}\r\n";
                            // Continue skips the create step for this group only; the loop goes on
                            // with the next group.
                            continue;
                        }

                        // The count comes from the validated request, which is the one sent to SAP
                        // below.
                        txtLog.Text += $"  → Validation OK: {validationResult.Data.Items.Count} items approved\r\n";

                        // 2) SAP create
                        sapClient.StatusProgress = ReportSapProgress;
                        // Callbacks are set again for each group; the assignment is repeated but
                        // the targets are always the same two methods.
                        sapClient.StatusCountdown = ReportSapCountdown;
                        ApiResult<CreateQuotationResponse> sapResult =
                            await sapClient.CreateQuotationAsync(validationResult.Data);
                        RememberDiagnostic(sapClient.LastDiagnosticLogPath);
                        txtLog.Text += "Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus + "\r\n";

                        // Each failure kind gets its own prefix in the summary, so the cause can
                        // be seen without opening the JSON files.
                        if (!sapResult.IsSuccess)
                        {
                            results.Add((group.QuotationNumber, false,
                                $"SAP API error: {sapResult.ErrorMessage}", 0));
                            txtLog.Text += $"  → SAP FAILED: {sapResult.ErrorMessage}\r\n";
                            continue;
                        }

                        // Only message types E, A and X go into the failure text, the same filter
                        // as the single-quotation branch.
                        if (!sapResult.Data.Success)
                        {
                            string msgs = string.Join(", ",
                                sapResult.Data.Messages
                                    .Where(m => m.Type == "E" || m.Type == "A" || m.Type == "X")
                                    .Select(m => m.Message));
                            results.Add((group.QuotationNumber, false,
                                $"SAP processing error: {msgs}", 0));
                            txtLog.Text += $"  → SAP FAILED: {msgs}\r\n";
                            continue;
                        }

                        // On success the result keeps SAP's returned quotation number and
                        // processed item count.
                        results.Add((sapResult.Data.QuotationNumber, true,
                            "Success. Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus,
                            sapResult.Data.ProcessedItems.Count));
                        txtLog.Text += $"  → SUCCESS! Quotation: {sapResult.Data.QuotationNumber}, " +
                                       $"Processed: {sapResult.Data.ProcessedItems.Count} items\r\n";
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are caught per group, so one thrown error, for example a
                        // network failure, still lets later groups be sent.
                        results.Add((group.QuotationNumber, false, ex.Message, 0));
                        txtLog.Text += $"  → ERROR: {ex.Message}\r\n";
                    }
                }
            }

            // Summary result
            int succeeded = results.Count(r => r.Success);
            // With three groups and one failure the first summary line reads "Total: 3 groups | 2
            // succeeded | 1 failed".
            int failed = results.Count(r => !r.Success);

            // Each result line starts with a check or cross; the item count is added only for
            // successes, since failures are recorded with 0.
            var missingResults = new System.Text.StringBuilder();
            missingResults.AppendLine($"Total: {results.Count} groups   |   {succeeded} succeeded   |   {failed} failed\n");
            foreach (var r in results)
            {
                string status = r.Success ? "✓" : "✗";
                string itemInfo = r.Success ? $"  ({r.ItemCount} items)" : "";
                missingResults.AppendLine($"{status}  {r.QuotationNumber}: {r.Message}{itemInfo}");
            }
            // The summary ends with the folder holding the diagnostic JSON files, which the user
            // can open after the dialog closes.
            missingResults.AppendLine($"Diagnostic JSON files: {BusbarPluginV2_R27.Services.SapExchangeLog.DefaultDirectory}");

            txtLog.Text += $"\r\n{missingResults}";

            // True only if no group failed; with no groups at all, failed is 0 and the method also
            // returns true.
            if (failed == 0)
            {
                VELVERENDialog.ShowSuccess(missingResults.ToString(), "All Groups Successful");
                return true;
            }
            else
            {
                VELVERENDialog.ShowWarning(missingResults.ToString(), $"Summary: {failed} group(s) failed");
                // A partial success returns false, so the window stays open and the error export
                // button is shown, even though some quotations were created.
                return false;
            }
        }

        /// <summary>
        /// Items of a group: those whose PartNumber is among the group's line ids.
        /// Line separators are left out.
        /// </summary>
        private List<QuotationItem> ExtractItemsForGroup(
            List<QuotationItem> allItems, List<string> lineIds)
        {
            // An item whose PartNumber appears in the LineIds of two groups is sent in both; an
            // item matching no group is not sent at all.
            return allItems
                .Where(item => !item.IsLineSeparator && lineIds.Contains(item.PartNumber))
                .ToList();
        }

        /// <summary>Form data holder.</summary>
        private class FormData
        {
            /// <summary>
            /// Null in multi-group mode; the group's own number is used instead.
            /// </summary>
            public string QuotationNumber { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            /// <summary>
            /// Set only after all required fields pass; BtnSend_Click checks it before anything is
            /// sent.
            /// </summary>
            public bool IsValid { get; set; }
            /// <summary>
            /// Holds the first failed check's message; it is null when IsValid is true.
            /// </summary>
            public string ErrorMessage { get; set; }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Dispose errors are ignored so closing the window always completes; the ?. guard
            // covers a constructor that failed before the integration was created.
            try { _integration?.Dispose(); } catch { }
            base.OnClosed(e);
        }

        #endregion
    }
}
