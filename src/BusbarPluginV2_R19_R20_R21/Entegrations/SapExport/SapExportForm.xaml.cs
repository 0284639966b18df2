/*
 * Runs a WPF window that sends busbar quotation data from Revit to SAP in one of two modes. In
 * manual mode the constructor gets the selected Revit elements, and sending hands them to
 * CompleteSapIntegration. In auto mode a caller runs SetPreprocessedData after construction; it
 * stores a grouped payload, writes an HTML diagnostic file and enables sending. BtnSend_Click
 * checks the form fields, asks for confirmation, then pre-validates and creates one quotation, or
 * one per group, through SapClientService, logging each step to txtLog. Diagnostic JSON paths
 * gathered during a send feed the error report export, and the _sending flag blocks closing while
 * a send runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using WpfMessageBox = System.Windows.MessageBox;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    public partial class SapExportForm : Window
    {
        /// <summary>
        /// Elements passed in for manual mode. Auto mode ignores them, but LoadElementInfo and the
        /// manual branch of SendDataToSap read them.
        /// </summary>
        private readonly List<Element> _selectedElements;
        /// <summary>
        /// Used only by the manual send path. OnClosed disposes it.
        /// </summary>
        private CompleteSapIntegration _integration;
        /// <summary>
        /// Auto-mode items with line separators removed. This is null when the payload's AllItems
        /// is null, which is why every count shown from it falls back to 0.
        /// </summary>
        private List<QuotationItem> _preprocessedItems;
        /// <summary>
        /// Set only by SetPreprocessedData. It picks the send path in SendDataToSap and the
        /// confirmation text in BtnSend_Click.
        /// </summary>
        private bool _isAutoMode = false;
        /// <summary>
        /// Full payload from the last SetPreprocessedData call. Grouped sending reads Groups and
        /// AllItems from it, and GetFormData checks IsMultiGroup on it.
        /// </summary>
        private QuotationGroupPayload _groupPayload;
        /// <summary>
        /// True only between the start of BtnSend_Click's try block and its finally block.
        /// </summary>
        private bool _sending; // SAP gonderimi surerken pencere kapatilmasin

        public SapExportForm(List<Element> selectedElements)
        {
            _selectedElements = selectedElements;
            _integration = new CompleteSapIntegration();

            InitializeComponent();

            // Defaults are filled in before LoadElementInfo runs. In single-group auto mode,
            // SetPreprocessedData may later overwrite the quotation number.
            txtQuotationNumber.Text = AppConfiguration.FormDefaults.DefaultQuotationNumber;
            txtUsername.Text = AppConfiguration.FormDefaults.DefaultUsername;

            // The constructor runs before any SetPreprocessedData call, so _isAutoMode is still
            // false here. The manual-mode label and log are written, and auto mode replaces them
            // later.
            LoadElementInfo();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The Cancel button is also disabled during a send, so neither the window chrome nor
            // the button can close the form mid-send.
            if (_sending)
                e.Cancel = true; // SAP akisi devam ederken kapatma engellenir
            base.OnClosing(e);
        }

        /// <summary>
        /// Callback given to the SAP services. It appends a line such as "14:05:09 - message" and
        /// scrolls so the newest entry stays visible.
        /// </summary>
        private void ReportSapProgress(string message)
        {
            txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + " - " + message + "\r\n");
            txtLog.ScrollToEnd();
        }

        /// <summary>
        /// Countdown callback. A negative value hides the label. Zero shows the checking text. Any
        /// positive value shows the seconds left, with "second" singular only for 1; for example, 5
        /// gives "Next SAP status check in 5 seconds...".
        /// </summary>
        private void ReportSapCountdown(int remainingSeconds)
        {
            if (remainingSeconds < 0)
            {
                txtSapCountdown.Visibility = System.Windows.Visibility.Collapsed;
                txtSapCountdown.Text = string.Empty;
                return;
            }

            txtSapCountdown.Visibility = System.Windows.Visibility.Visible;
            txtSapCountdown.Text = remainingSeconds == 0
                ? "Checking SAP status..."
                : "Next SAP status check in " + remainingSeconds + " second" + (remainingSeconds == 1 ? string.Empty : "s") + "...";
        }

        /// <summary>
        /// JSON exchange files recorded during the latest send. BtnSend_Click clears the list at
        /// the start of each send, so an exported report covers only the last attempt.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _diagnosticFiles = new System.Collections.Generic.List<string>();

        private void RememberDiagnostic(string path)
        {
            // Null or empty paths are ignored. A path already in the list is not added again, so
            // each file is read only once when exporting.
            if (!string.IsNullOrEmpty(path) && !_diagnosticFiles.Contains(path))
                _diagnosticFiles.Add(path);
        }

        /// <summary>
        /// Builds a single JSON report from the log text and every recorded exchange file that
        /// still exists, hides the entered credentials, and saves it to the desktop.
        /// </summary>
        private void BtnExportError_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var exchanges = new JArray();
                foreach (var file in _diagnosticFiles)
                {
                    // Files deleted since they were recorded are skipped. A file that is not valid
                    // JSON makes JToken.Parse throw, and the catch below then shows an error with
                    // no report written.
                    if (File.Exists(file))
                        exchanges.Add(JToken.Parse(File.ReadAllText(file)));
                }
                var report = new JObject
                {
                    ["CreatedUtc"] = DateTime.UtcNow,
                    ["Summary"] = txtLog.Text,
                    ["Exchanges"] = exchanges
                };
                // Every string value in the whole tree, including the summary log and the nested
                // exchanges, has the password and username replaced.
                foreach (var v in report.DescendantsAndSelf().OfType<JValue>().Where(x => x.Type == JTokenType.String))
                    foreach (var secret in new[] { txtPassword.Password, txtUsername.Text }.Where(x => !string.IsNullOrEmpty(x)).OrderByDescending(x => x.Length))
                        v.Value = ((string)v).Replace(secret, "[REDACTED]");
                var json = JsonConvert.SerializeObject(report, Formatting.Indented);
                // Milliseconds in the timestamp keep repeated exports within one second from
                // overwriting each other.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "sap-error-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json");
                // UTF-8 is written without a byte-order mark.
                File.WriteAllText(path, json, new UTF8Encoding(false));
                VELVERENDialog.ShowSuccess("Error report saved:\n" + path, "Report saved");
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Could not save error report: " + ex.Message, "Export error");
            }
        }

        /// <summary>
        /// Switches the form into auto mode. It must be called after construction, because it
        /// replaces the label and log text LoadElementInfo wrote. It then enables Send even if no
        /// elements were selected.
        /// </summary>
        public void SetPreprocessedData(Models.QuotationGroupPayload payload)
        {
            _groupPayload = payload;

            // Separator items are dropped here, so every count shown and the single-group send
            // never include them.
            _preprocessedItems = payload.AllItems?.Where(x => !x.IsLineSeparator).ToList();
            _isAutoMode = true;

            this.Title = AppConfiguration.FormDefaults.AutoModeTitle;

            // For example, 3 groups holding 40 non-separator items show "3 groups — 40 items
            // ready".
            lblElementInfo.Text = payload.IsMultiGroup
                ? string.Format("{0} groups — {1} items ready", payload.Groups.Count, _preprocessedItems?.Count ?? 0)
                : string.Format("Processed Items: {0}", _preprocessedItems?.Count ?? 0);
            lblElementInfo.Foreground = System.Windows.Media.Brushes.Green;

            if (payload.IsMultiGroup)
            {
                var groupList = string.Join("\r\n", payload.Groups.Select(g =>
                    string.Format("  Group {0}: {1}  ({2} lines)", g.GroupIndex, g.QuotationNumber, g.LineIds.Count)));
                txtLog.Text = string.Format("Multi-quotation mode — {0} groups, {1} items\r\n", payload.Groups.Count, _preprocessedItems?.Count ?? 0) +
                    groupList + "\r\n\r\n" + "Enter your username and password, then click 'Send'.";
            }
            else
            {
                txtLog.Text = string.Format("Auto mode active — {0} items ready\r\n", _preprocessedItems?.Count ?? 0) +
                    "Enter SAP credentials and click 'Send'.";
            }
            txtLog.Background = OkBackground;

            // In multi-group mode the box is locked because each group carries its own number.
            // GetFormData then ignores the box entirely.
            if (payload.IsMultiGroup)
            {
                txtQuotationNumber.Text = "(Set in groups)";
                txtQuotationNumber.IsReadOnly = true;
                txtQuotationNumber.Foreground = System.Windows.Media.Brushes.Gray;
            }
            else if (!string.IsNullOrEmpty(payload.Groups.FirstOrDefault()?.QuotationNumber))
            {
                txtQuotationNumber.Text = payload.Groups[0].QuotationNumber;
            }

            // The diagnostic runs last, so its log line is appended after the auto-mode text set
            // above.
            btnSend.IsEnabled = true;

            // Diagnostic: red olan ama flag sayilmayan tüm elemanlari HTML rapora dok.
            // Amaç: kullanicinin "2.tip 18 adet var" dedigi durumda neden atlandigini gosterir.
            TryGenerateRejectedElementsReport(payload);
        }

        /// <summary>
        /// IsProcessed=false olan ama flag=Red olabilecek tüm elemanlari (200+ anlamislari dahil)
        /// masaüstüne HTML raporu olarak yazar. Kullanici bu dosyayi gorebilir.
        /// </summary>
        private void TryGenerateRejectedElementsReport(QuotationGroupPayload payload)
        {
            // Every step sits inside this try. A failure only appends a line to the log, and
            // SetPreprocessedData goes on as normal.
            try
            {
                if (payload == null) return;
                // A null list is treated as empty, which still yields a report showing the
                // pipeline counts and the green "nothing rejected" box.
                var records = payload.RejectedElements ?? new System.Collections.Generic.List<ProcessedElementInfo>();

                // Masaüstüne yaz
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var fileName = string.Format("SapExport_Diagnostic_{0:yyyyMMdd_HHmmss}.html", DateTime.Now);
                string outputDir = null;
                foreach (var candidate in new[] {
                    System.IO.Path.Combine(userProfile, "Desktop"),
                    System.IO.Path.Combine(userProfile, "Downloads"),
                    System.IO.Path.GetTempPath() })
                {
                    if (System.IO.Directory.Exists(candidate)) { outputDir = candidate; break; }
                }
                if (outputDir == null) outputDir = System.IO.Path.GetTempPath();
                var outputPath = System.IO.Path.Combine(outputDir, fileName);

                // Sebebe göre grupla, sayiya göre azalt
                var groupedByReason = records
                    .GroupBy(r => r.ErrorMessage ?? "(sebep yok)")
                    .OrderByDescending(g => g.Count())
                    .ToList();

                // Pipeline summary degerleri — nerede elemanlar kaybolduguna isaret eder
                int totalRot = records.Count;
                // These payload totals are printed as-is. The report compares them with each other
                // and does not recompute them.
                int scanned = payload.TotalElementsScanned;
                int succeeded = payload.TotalSuccessfulElements;
                decimal sumOrig = payload.TotalOriginalQuantitySum;
                decimal sumCalc = payload.TotalCalculatedQuantitySum;

                var sb = new System.Text.StringBuilder();
                // The whole page is built in memory and written in one call at the end, so a
                // failure part way leaves no partial file.
                sb.AppendLine("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\">");
                sb.AppendLine($"<title>SAP Export - Diagnostic ({totalRot})</title>");
                sb.AppendLine("<style>");
                sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;margin:24px;background:#f7f7f9;color:#222;}");
                sb.AppendLine("h1{color:#b34141;border-bottom:3px solid #b34141;padding-bottom:8px;}");
                sb.AppendLine("h2{color:#444;margin-top:32px;border-left:4px solid #b34141;padding-left:10px;}");
                sb.AppendLine(".summary{background:#fff;padding:16px 20px;border-radius:6px;box-shadow:0 1px 3px rgba(0,0,0,.1);margin-bottom:24px;}");
                sb.AppendLine(".summary .count{font-size:28px;font-weight:bold;color:#b34141;}");
                sb.AppendLine(".reason{background:#fff;padding:14px 18px;border-radius:6px;box-shadow:0 1px 2px rgba(0,0,0,.08);margin-bottom:18px;}");
                sb.AppendLine(".reason-title{font-weight:bold;color:#7a3030;}");
                sb.AppendLine(".reason-count{display:inline-block;background:#b34141;color:#fff;padding:2px 8px;border-radius:10px;font-size:12px;margin-left:8px;}");
                sb.AppendLine("table{width:100%;border-collapse:collapse;margin-top:10px;background:#fff;}");
                sb.AppendLine("th{background:#3a4960;color:#fff;padding:8px 10px;text-align:left;font-size:13px;}");
                sb.AppendLine("td{padding:7px 10px;border-bottom:1px solid #eee;font-size:13px;}");
                sb.AppendLine("tr:nth-child(even) td{background:#fafbfc;}");
                sb.AppendLine("td.id{font-family:Consolas,monospace;color:#666;} td.matnr{font-family:Consolas,monospace;color:#1f6aa5;}");
                sb.AppendLine(".footer{color:#888;font-size:11px;margin-top:30px;text-align:right;}");
                sb.AppendLine("</style></head><body>");
                sb.AppendLine($"<h1>SAP Export — Diagnostic Report</h1>");
                sb.AppendLine("<div class=\"summary\">");
                // This headline count is the number of rejected records, not the sum of their
                // quantities.
                sb.AppendLine($"<div class=\"count\">{totalRot}</div>" );
                sb.AppendLine("<div>problematic elements <span style=\"color:#666;\">(rejection + quantity change + connector chain drop)</span></div>");
                // Pipeline aşama sayilari — kayip nerede oluyor
                sb.AppendLine("<hr style=\"margin:14px 0;border:0;border-top:1px solid #eee;\">");
                sb.AppendLine("<div style=\"font-size:13px;line-height:1.85;\">");
                sb.AppendLine($"<b style=\"color:#1f6aa5;\">[Pipeline element counts — to isolate where elements are lost]</b><br>");
                sb.AppendLine($"1) Raw busbar elements (FilteredElementCollector): {payload.RawElementCountInExtractor}<br>");
                sb.AppendLine($"2) LineGroups total (GroupBy LineId): {payload.LineGroupsTotalElementCount}<br>");
                sb.AppendLine($"3) Selected lines (orderedLineIds={payload.OrderedLineIdsCount}) total: {payload.SelectedGroupsElementCount}<br>");
                sb.AppendLine($"4) After chain ordering (OrderByCurrentDirection): {payload.AfterChainOrderingElementCount}<br>");
                sb.AppendLine($"5) processedElements total (scanned): {scanned}<br>");
                sb.AppendLine($"6) Successful (IsProcessed=true): {succeeded}<br><br>");
                sb.AppendLine($"<b>SUM(OriginalQuantity):</b> {sumOrig}<br>");
                sb.AppendLine($"<b>SUM(CalculatedQuantity)</b> (sent to SAP): {sumCalc}<br>");
                sb.AppendLine("</div>");
                // Aşamalar arasi fark — hangisi büyük?
                int drop1 = payload.RawElementCountInExtractor - payload.LineGroupsTotalElementCount;
                int drop2 = payload.LineGroupsTotalElementCount - payload.SelectedGroupsElementCount;
                int drop3 = payload.SelectedGroupsElementCount - payload.AfterChainOrderingElementCount;
                int drop4 = payload.AfterChainOrderingElementCount - scanned;
                if (drop1 != 0 || drop2 != 0 || drop3 != 0 || drop4 != 0)
                {
                    sb.AppendLine("<hr style=\"margin:12px 0;border:0;border-top:1px solid #eee;\">");
                    sb.AppendLine("<div style=\"font-size:13px;line-height:1.7;color:#b34141;\"><b>Stage differences:</b><br>");
                    if (drop1 != 0) sb.AppendLine($"  • Raw → LineGroups: <b>{drop1}</b><br>");
                    if (drop2 != 0) sb.AppendLine($"  • LineGroups → Selected: <b>{drop2}</b> (not selected / unknown LineId)<br>");
                    if (drop3 != 0) sb.AppendLine($"  • Selected → AfterChainOrdering: <b>{drop3}</b> (connector chain broken)<br>");
                    if (drop4 != 0) sb.AppendLine($"  • AfterChainOrdering → Processed: <b>{drop4}</b><br>");
                    sb.AppendLine("</div>");
                }
                sb.AppendLine($"<div style=\"margin-top:12px;color:#666;font-size:12px;\">Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</div>");
                sb.AppendLine("</div>");

                // With records present, it lists one box per reason and then a table. Otherwise it
                // prints the green box explaining that a count difference need not mean lost
                // quantity.
                if (totalRot > 0)
                {
                    sb.AppendLine("<h2>Summary by reason</h2>");
                    foreach (var grp in groupedByReason)
                    {
                        // Every text taken from model data passes through HtmlEscape, so names
                        // containing < or & cannot break the markup.
                        sb.AppendLine($"<div class=\"reason\"><span class=\"reason-title\">{HtmlEscape(grp.Key)}</span><span class=\"reason-count\">{grp.Count()}</span></div>");
                    }
                    sb.AppendLine("<h2>All problematic elements</h2><table>");
                    sb.AppendLine("<tr><th>#</th><th>Element ID</th><th>Family</th><th>Type</th><th>Line</th><th>MATNR</th><th>Orig. Qty</th><th>Calc. Qty</th><th>Reason</th></tr>");
                    // Row numbers keep counting across reason groups, and rows follow the same
                    // most-frequent-first order as the summary boxes.
                    int idx = 1;
                    foreach (var grp in groupedByReason)
                    {
                        foreach (var r in grp)
                        {
                            sb.AppendLine("<tr>");
                            // ElementId and the two quantities are not escaped; they are written
                            // using their default string form.
                            sb.AppendLine($"<td>{idx++}</td><td class=\"id\">{r.ElementId}</td>");
                            sb.AppendLine($"<td>{HtmlEscape(r.FamilyName)}</td><td>{HtmlEscape(r.SymbolName)}</td>");
                            sb.AppendLine($"<td>{HtmlEscape(r.LineName)}</td><td class=\"matnr\">{HtmlEscape(r.MaterialNumber)}</td>");
                            sb.AppendLine($"<td>{r.OriginalQuantity}</td><td>{r.CalculatedQuantity}</td><td>{HtmlEscape(r.ErrorMessage)}</td>");
                            sb.AppendLine("</tr>");
                        }
                    }
                    sb.AppendLine("</table>");
                }
                else
                {
                    sb.AppendLine("<div class=\"reason\" style=\"background:#e8f5e9;border-left:4px solid #4caf50;\">");
                    sb.AppendLine("<span class=\"reason-title\" style=\"color:#2e7d32;\">No element was rejected or had its quantity changed.</span><br>");
                    sb.AppendLine("Compare SUM(OriginalQuantity) vs SUM(CalculatedQuantity) above — a COUNT vs SUM(Quantity) difference is not a real loss (each element's Quantity may differ from 1).");
                    sb.AppendLine("</div>");
                }
                sb.AppendLine("<div class=\"footer\">VELVEREN Busbar Plug-In · SAP Export Diagnostic</div></body></html>");

                // Encoding.UTF8 writes a byte-order mark. Together with the meta charset tag, this
                // lets browsers show the Turkish text correctly.
                System.IO.File.WriteAllText(outputPath, sb.ToString(), System.Text.Encoding.UTF8);

                // Kullaniciya bilgi ver
                try
                {
                    // This inner try keeps a log update failure from reaching the outer catch,
                    // which would then report a report error for a file that was written.
                    txtLog.Text += string.Format("\r\n\r\n[Diagnostic] Report written ({0} problematic element(s)). File: {1}",
                        records.Count, outputPath);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Sessizce logla — rapor uretmek export'u durdurmamali
                try
                {
                    txtLog.Text += "\r\n\r\n[Report Error] " + ex.GetType().Name + ": " + ex.Message;
                }
                catch { }
            }
        }

        /// <summary>
        /// Null or empty input returns an empty string, so table cells for missing values stay
        /// blank.
        /// </summary>
        private static string HtmlEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The ampersand must be replaced first. Otherwise the "&lt;" made from "<" would
            // become "&amp;lt;" and show up literally on the page.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// A single static brush shared by every form instance, used as the log background once
        /// auto data is loaded.
        /// </summary>
        private static readonly System.Windows.Media.Brush OkBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 255, 240));

        /// <summary>
        /// Wraps a flat item list into a one-group payload with no quotation number and no line
        /// ids, then uses the grouped overload. A null list becomes an empty one, so the form opens
        /// in auto mode with 0 items.
        /// </summary>
        public void SetPreprocessedData(List<QuotationItem> quotationItems)
        {
            var payload = new QuotationGroupPayload
            {
                Groups = new List<QuotationGroup>
                {
                    new QuotationGroup { GroupIndex = 1, QuotationNumber = null, LineIds = new List<string>() }
                },
                AllItems = quotationItems ?? new List<QuotationItem>()
            };
            SetPreprocessedData(payload);
        }

        private void LoadElementInfo()
        {
            // Skips the manual-mode display when auto data has already been applied.
            if (_isAutoMode) return;

            if (_selectedElements != null && _selectedElements.Count > 0)
            {
                lblElementInfo.Text = string.Format("Selected Elements: {0}", _selectedElements.Count);

                // The valid count is only displayed. The send confirmation and the manual send
                // still use the full selection.
                int elementCount = _selectedElements.Count(e => IsValidElementForSap(e));

                txtLog.Text = string.Format("Total Elements: {0}\r\n", _selectedElements.Count) +
                    string.Format("Valid Elements: {0}\r\n", elementCount) +
                    "Enter SAP credentials and click 'Send to SAP'.";
            }
            else
            {
                lblElementInfo.Text = "No Elements Selected";
                txtLog.Text = "Error: No elements selected. Please select elements in Revit and try again.";
                // With nothing selected Send stays disabled. Only SetPreprocessedData turns it
                // back on.
                btnSend.IsEnabled = false;
            }
        }

        /// <summary>
        /// An element counts as valid only when the configured material number parameter exists,
        /// has a value and returns a non-empty string. Any exception from the Revit API counts as
        /// invalid.
        /// </summary>
        private bool IsValidElementForSap(Element element)
        {
            try
            {
                if (element == null) return false;

                var materialParam = element.LookupParameter(AppConfiguration.SapParameters.MaterialNumberParameter);
                return materialParam != null && materialParam.HasValue &&
                       !string.IsNullOrEmpty(materialParam.AsString());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the form, confirms with the user, locks the UI while SendDataToSap runs, restores
        /// the UI in finally, and closes the window only on full success.
        /// </summary>
        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // Validation stops at the first missing field and shows its message. No UI state has
            // changed at that point.
            var result = GetFormData();
            if (!result.IsValid)
            {
                VELVERENDialog.ShowError("Error: " + result.ErrorMessage, "Form Error");
                return;
            }

            string confirmMsg;
            // The multi-group check comes first, because a multi-group payload is also auto mode
            // and would otherwise get the single-quotation text.
            if (_groupPayload?.IsMultiGroup == true)
            {
                confirmMsg = string.Format("{0} items will be sent to SAP across {1} separate quotations.\n\nDo you want to continue?",
                    _preprocessedItems?.Count ?? 0, _groupPayload.Groups.Count);
            }
            else if (_isAutoMode)
            {
                confirmMsg = string.Format("{0} pre-processed items will be sent to SAP.\n\nDo you want to continue?",
                    _preprocessedItems?.Count ?? 0);
            }
            else
            {
                confirmMsg = string.Format("{0} elements will be sent to SAP.\n\nDo you want to continue?",
                    _selectedElements?.Count ?? 0);
            }

            if (VELVERENDialog.ShowQuestion(confirmMsg, "Confirm", "") != VELVERENDialog.DialogResult.Yes)
                return;

            btnSend.IsEnabled = false;
            btnSend.Content = "Sending...";
            _sending = true;
            btnCancel.IsEnabled = false;
            btnExportError.Visibility = System.Windows.Visibility.Collapsed;
            sapProgress.Visibility = System.Windows.Visibility.Visible;
            // The list is cleared only after confirmation, so cancelling at the prompt keeps the
            // previous attempt's files for export.
            _diagnosticFiles.Clear();
            // This stays false when SendDataToSap throws. The finally block then shows the export
            // button.
            bool fullySuccessful = false;

            try
            {
                txtLog.Text += DateTime.Now.ToString("HH:mm:ss") + " - Process started" + "\r\n";

                fullySuccessful = await SendDataToSap(result);
            }
            catch (Exception ex)
            {
                // Every exception from either send path ends here. This includes thrown validation
                // failures and SAP error messages.
                txtLog.Text += "\r\nCritical Error: " + ex.Message;
                VELVERENDialog.ShowError("Operation failed: " + ex.Message, "Error");
            }
            finally
            {
                _sending = false;
                btnCancel.IsEnabled = true;
                sapProgress.Visibility = System.Windows.Visibility.Collapsed;
                txtSapCountdown.Visibility = System.Windows.Visibility.Collapsed;
                // The error report button appears after any failed or partly failed send, and
                // after any exception.
                btnExportError.Visibility = fullySuccessful ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                btnSend.IsEnabled = true;
                btnSend.Content = "Send to SAP";
            }

            // Close runs after finally has reset _sending. Calling it earlier would let OnClosing
            // cancel it.
            if (fullySuccessful)
                Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sends through the grouped path when the payload has several groups, through the single
        /// auto-mode path when auto mode is set, and otherwise through the manual element path. It
        /// returns true on success and throws on any failure in the latter two paths.
        /// </summary>
        private async Task<bool> SendDataToSap(FormData formData)
        {
            if (_isAutoMode && _groupPayload?.IsMultiGroup == true)
            {
                return await SendGroupedDataToSap(formData);
            }

            if (_isAutoMode)
            {
                // Also reached when every item was a line separator, since those were removed in
                // SetPreprocessedData.
                if (_preprocessedItems == null || !_preprocessedItems.Any())
                    throw new InvalidOperationException("No data found in auto mode");

                var itemsToSend = _preprocessedItems;
                txtLog.Text += "Auto mode — using pre-processed data" + "\r\n";

                txtLog.Text += itemsToSend.Count + " items ready" + "\r\n";

                // The client is disposed when this block ends, whether the send succeeds or
                // throws.
                using (var sapClient = new SapClientService(
                    AppConfiguration.CreateSapClientConfig(formData.Username, formData.Password),
                    AppConfiguration.PreValidationApiUrl))
                {
                    var request = new CreateQuotationRequest
                    {
                        QuotationNumber = formData.QuotationNumber,
                        Language = AppConfiguration.DefaultLanguageCode,
                        Items = itemsToSend,
                        SapCredentials = new SapCredentials
                        {
                            Username = formData.Username,
                            Password = formData.Password
                        }
                    };

                    txtLog.Text += "Validating..." + "\r\n";
                    // The diagnostic path is recorded right after each call, before its result is
                    // checked, so failed exchanges are still available for the error report.
                    var validationResult = await sapClient.PreValidateQuotationAsync(request);
                    RememberDiagnostic(sapClient.LastDiagnosticLogPath);
                    txtLog.Text += "Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus + "\r\n";

                    if (!validationResult.IsSuccess)
                        throw new InvalidOperationException("Validation failed: " + validationResult.ErrorMessage);

                    // The request returned by pre-validation is sent from here on, not the request
                    // built above.
                    var validatedRequest = validationResult.Data;
                    txtLog.Text += "Validation complete. " + validatedRequest.Items.Count + " items approved" + "\r\n";

                    txtLog.Text += "Sending to SAP..." + "\r\n";
                    // The progress and countdown callbacks are attached just before quotation
                    // creation, so status polling updates the log and countdown label.
                    sapClient.StatusProgress = ReportSapProgress;
                    sapClient.StatusCountdown = ReportSapCountdown;
                    var result = await sapClient.CreateQuotationAsync(validatedRequest);
                    RememberDiagnostic(sapClient.LastDiagnosticLogPath);
                    txtLog.Text += "Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus + "\r\n";

                    // There are two failure levels. IsSuccess false means the call itself failed.
                    // Data.Success false means SAP answered with errors, and only messages of type
                    // E, A or X go into the exception text.
                    if (!result.IsSuccess)
                        throw new InvalidOperationException("SAP API error: " + result.ErrorMessage);

                    if (!result.Data.Success)
                    {
                        var errors = string.Join(", ", result.Data.Messages
                            .Where(m => m.Type == "E" || m.Type == "A" || m.Type == "X")
                            .Select(m => m.Message));
                        throw new InvalidOperationException("SAP processing error: " + errors);
                    }

                    txtLog.Text += "Success! Quotation: " + result.Data.QuotationNumber + "\r\n";
                    txtLog.Text += "Processed items: " + result.Data.ProcessedItems.Count + "\r\n";

                    VELVERENDialog.ShowSuccess(
                        "SAP Export successful!\n\nQuotation: " + result.Data.QuotationNumber +
                        "\nItems: " + result.Data.ProcessedItems.Count +
                        "\n\nDiagnostic JSON: " + sapClient.LastDiagnosticLogStatus, "Success");

                    return true;
                }
            }
            else
            {
                if (_selectedElements == null || !_selectedElements.Any())
                    throw new InvalidOperationException("No elements selected in manual mode");

                txtLog.Text += "Manual mode — processing elements..." + "\r\n";

                // The same callbacks are attached to the integration object, so manual sends show
                // the same progress and countdown.
                _integration.StatusProgress = ReportSapProgress;
                _integration.StatusCountdown = ReportSapCountdown;
                var result = await _integration.SendSelectedElementsToSapAsync(
                    formData.QuotationNumber,
                    formData.Username,
                    formData.Password,
                    AppConfiguration.SapApiBaseUrl,
                    _selectedElements,
                    null);
                // Only one diagnostic path is recorded for the whole manual send, read after it
                // completes.
                RememberDiagnostic(_integration.LastDiagnosticLogPath);

                if (!result.Success)
                    throw new InvalidOperationException("Element processing error: " + result.ErrorMessage);

                txtLog.Text += "Manual export complete: " + result.SuccessMessage + "\r\n";

                VELVERENDialog.ShowSuccess(
                    "Manual SAP Export successful!\n\n" + result.SuccessMessage, "Success");

                return true;
            }
        }

        /// <summary>
        /// The username is trimmed but the password is not, so spaces typed in the password are
        /// kept.
        /// </summary>
        private FormData GetFormData()
        {
            // With no payload, which is manual mode, this counts as single-quotation mode and the
            // number is required.
            var isMulti = _groupPayload?.IsMultiGroup ?? false;
            var result = new FormData
            {
                QuotationNumber = isMulti ? null : txtQuotationNumber.Text.Trim(),
                Username = txtUsername.Text.Trim(),
                Password = txtPassword.Password
            };

            if (!isMulti && string.IsNullOrEmpty(result.QuotationNumber))
            {
                result.ErrorMessage = "Quotation number is required";
                return result;
            }

            if (string.IsNullOrEmpty(result.Username))
            {
                result.ErrorMessage = "Username is required";
                return result;
            }

            if (string.IsNullOrEmpty(result.Password))
            {
                result.ErrorMessage = "Password is required";
                return result;
            }

            result.IsValid = true;
            return result;
        }

        /// <summary>
        /// IsValid stays false unless every check in GetFormData passes.
        /// </summary>
        private class FormData
        {
            public string QuotationNumber { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public bool IsValid { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Sends each group as its own quotation over one shared client. A failed group is logged
        /// and the loop moves on, and it returns true only when no group failed.
        /// </summary>
        private async Task<bool> SendGroupedDataToSap(FormData formData)
        {
            var sapConfig = AppConfiguration.CreateSapClientConfig(formData.Username, formData.Password);

            // Each entry holds one group's outcome. Successes record the quotation number SAP
            // returned, and failures record the group's own number.
            var results = new List<(string quotationNumber, bool success, string message, int processedCount)>();

            using (var sapClient = new SapClientService(sapConfig, AppConfiguration.PreValidationApiUrl))
            {
                foreach (var group in _groupPayload.Groups)
                {
                    // Items are matched per group from the full AllItems list, not from the
                    // already filtered _preprocessedItems.
                    var itemsForGroup = ExtractItemsForGroup(_groupPayload.AllItems, group.LineIds);

                    txtLog.Text += string.Format("\r\n── Group {0} ({1}): processing {2} items...\r\n",
                        group.GroupIndex, group.QuotationNumber, itemsForGroup.Count);

                    try
                    {
                        var request = new CreateQuotationRequest
                        {
                            QuotationNumber = group.QuotationNumber,
                            Language = AppConfiguration.DefaultLanguageCode,
                            Items = itemsForGroup,
                            SapCredentials = new SapCredentials
                            {
                                Username = formData.Username,
                                Password = formData.Password
                            }
                        };

                        var validationResult = await sapClient.PreValidateQuotationAsync(request);
                        RememberDiagnostic(sapClient.LastDiagnosticLogPath);
                        txtLog.Text += "Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus + "\r\n";

                        if (!validationResult.IsSuccess)
                        {
                            results.Add((group.QuotationNumber, false,
                                "Validation error: " + validationResult.ErrorMessage, 0));
                            txtLog.Text += "  → Validation FAILED: " + validationResult.ErrorMessage + "\r\n";
                            // A validation failure skips creation for this group only. The
                            // remaining groups are still sent.
                            continue;
                        }

                        var validatedRequest = validationResult.Data;
                        txtLog.Text += string.Format("  → Validation OK: {0} items approved\r\n", validatedRequest.Items.Count);

                        sapClient.StatusProgress = ReportSapProgress;
                        sapClient.StatusCountdown = ReportSapCountdown;
                        var sapResult = await sapClient.CreateQuotationAsync(validatedRequest);
                        RememberDiagnostic(sapClient.LastDiagnosticLogPath);
                        txtLog.Text += "Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus + "\r\n";

                        if (!sapResult.IsSuccess)
                        {
                            results.Add((group.QuotationNumber, false,
                                "SAP API error: " + sapResult.ErrorMessage, 0));
                            txtLog.Text += "  → SAP FAILED: " + sapResult.ErrorMessage + "\r\n";
                            continue;
                        }

                        if (!sapResult.Data.Success)
                        {
                            var errors = string.Join(", ", sapResult.Data.Messages
                                .Where(m => m.Type == "E" || m.Type == "A" || m.Type == "X")
                                .Select(m => m.Message));
                            results.Add((group.QuotationNumber, false,
                                "SAP processing error: " + errors, 0));
                            txtLog.Text += "  → SAP FAILED: " + errors + "\r\n";
                            continue;
                        }

                        results.Add((sapResult.Data.QuotationNumber, true,
                            "Success. Diagnostic JSON: " + sapClient.LastDiagnosticLogStatus,
                            sapResult.Data.ProcessedItems.Count));
                        txtLog.Text += string.Format("  → SUCCESS! Quotation: {0}, Processed: {1} items\r\n",
                            sapResult.Data.QuotationNumber, sapResult.Data.ProcessedItems.Count);
                    }
                    catch (Exception ex)
                    {
                        results.Add((group.QuotationNumber, false, ex.Message, 0));
                        txtLog.Text += "  → ERROR: " + ex.Message + "\r\n";
                    }
                }
            }

            var successCount = results.Count(r => r.success);
            var failCount = results.Count(r => !r.success);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Format("Total: {0} groups   |   {1} succeeded   |   {2} failed\n", results.Count, successCount, failCount));
            foreach (var r in results)
            {
                var icon = r.success ? "✓" : "✗";
                var detail = r.success ? string.Format("  ({0} items)", r.processedCount) : "";
                sb.AppendLine(icon + "  " + r.quotationNumber + ": " + r.message + detail);
            }
            sb.AppendLine("Diagnostic JSON files: " + SapExchangeLog.DefaultDirectory);
            txtLog.Text += string.Format("\r\n{0}", sb.ToString());

            // When the payload has no groups, the failure count is 0 and this reports success with
            // an empty list.
            if (failCount == 0)
            {
                VELVERENDialog.ShowSuccess(sb.ToString(), "All Groups Successful");
                return true;
            }
            else
            {
                VELVERENDialog.ShowWarning(sb.ToString(), string.Format("Summary: {0} group(s) failed", failCount));
                return false;
            }
        }

        /// <summary>
        /// Keeps non-separator items whose PartNumber appears in the group's lineIds. An item whose
        /// PartNumber is in no group is sent nowhere, and one found in several groups is sent with
        /// each of them.
        /// </summary>
        private List<QuotationItem> ExtractItemsForGroup(List<QuotationItem> allItems, List<string> lineIds)
        {
            return allItems
                .Where(item => !item.IsLineSeparator && lineIds.Contains(item.PartNumber))
                .ToList();
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Dispose errors are swallowed so the base close handling still runs.
                _integration?.Dispose();
            }
            catch { }
            base.OnClosed(e);
        }
    }
}
