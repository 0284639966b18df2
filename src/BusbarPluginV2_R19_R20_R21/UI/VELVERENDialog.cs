/*
 * Shows a modal message window: the static Show helpers build an instance, set the title, message,
 * icon and button captions, block on ShowDialog and return the Result set by whichever button or
 * key closed it. The error variant also stores an exception, extra text, a user id and an error
 * code in fields and shows a report button. Clicking that button gathers the exception chain, the
 * throw location, the plugin and Revit versions and a local IPv4 address into a
 * PluginErrorReportRequest, sends it through ApiService.ReportPluginErrorAsync and repaints the
 * button with the outcome. A failed send opens a further error dialog that describes the HTTP
 * status or the connection failure.
 */
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class VELVERENDialog : Window
    {
        /// <summary>
        /// Set only by ShowErrorWithReport; while it is null the report click does nothing, and a
        /// report would fall back to "Unknown" and empty location fields.
        /// </summary>
        private Exception _lastException;
        /// <summary>
        /// Caller-supplied id; when set it overrides the stored PluginUserInfo id for both UserId
        /// and BimUserId in the report.
        /// </summary>
        private int? _userId;
        /// <summary>
        /// Sent as PluginId in every error report from this dialog.
        /// </summary>
        private const int PLUGIN_ID = 1;
        /// <summary>
        /// Latches to true on the first report click and is never reset, so each dialog sends at
        /// most one report, even when that send fails.
        /// </summary>
        private bool _reportSent = false;
        private string _additionalInfo = "";
        /// <summary>
        /// Used when ShowErrorWithReport is given no error code.
        /// </summary>
        private string _errorCode = "BBP-GEN-000";

        /// <summary>
        /// Stays at its default None if the window is closed by any route other than the buttons or
        /// Escape, such as the title bar close button.
        /// </summary>
        public DialogResult Result { get; private set; }

        public VELVERENDialog()
        {
            InitializeComponent();
            // Size to content so long messages get a scrollbar instead of being
            // clipped by the window. Soft-cap at the work area height so the
            // dialog never opens off-screen on small monitors.
            MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 120);

            // Escape follows the button meanings: with a visible negative button (question and
            // choice dialogs) it counts as No, otherwise as Cancel.
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Result = NegativeButton != null && NegativeButton.Visibility == Visibility.Visible
                        ? DialogResult.No
                        : DialogResult.Cancel;
                    Close();
                }
            };
            this.Loaded += VELVERENDialog_Loaded;
        }

        /// <summary>
        /// Focus is set on Loaded because an element must be in the visual tree before it can take
        /// keyboard focus.
        /// </summary>
        private void VELVERENDialog_Loaded(object sender, RoutedEventArgs e)
        {
            PositiveButton?.Focus();
        }

        /// <summary>
        /// Each call builds and runs one modal dialog and blocks until it closes; SetButtonLabels
        /// decides whether a positive click yields Yes (showNegativeButton true) or OK.
        /// </summary>
        public static DialogResult Show(
            string message,
            string title = "Information",
            string subtitle = "",
            DialogType type = DialogType.Information,
            bool showNegativeButton = false)
        {
            // The nested initializer sets Text on the elements already created by
            // InitializeComponent rather than replacing them.
            var dialog = new VELVERENDialog
            {
                Title = title,
                MessageBlock = { Text = message },
                TitleBlock = { Text = title }
            };

            // An empty or null subtitle leaves SubtitleBlock with whatever text the window markup
            // gives it.
            if (!string.IsNullOrEmpty(subtitle))
            {
                dialog.SubtitleBlock.Text = subtitle;
            }

            dialog.SetDialogType(type);
            dialog.SetButtonLabels(showNegativeButton);
            dialog.ShowDialog();

            return dialog.Result;
        }

        public static DialogResult ShowQuestion(string message, string title = "Confirmation", string subtitle = "")
        {
            return Show(message, title, subtitle, DialogType.Question, showNegativeButton: true);
        }

        /// <summary>
        /// A null caption falls back to Yes or No; since the negative button is made visible, a
        /// positive click returns DialogResult.Yes and a negative click DialogResult.No.
        /// </summary>
        public static DialogResult ShowChoice(string message, string title, string positiveLabel, string negativeLabel, string subtitle = "", DialogType type = DialogType.Question)
        {
            var dialog = new VELVERENDialog
            {
                Title = title,
                MessageBlock = { Text = message },
                TitleBlock = { Text = title }
            };
            if (!string.IsNullOrEmpty(subtitle)) dialog.SubtitleBlock.Text = subtitle;
            dialog.SetDialogType(type);
            dialog.NegativeButton.Visibility = Visibility.Visible;
            dialog.PositiveButton.Content = positiveLabel ?? "Yes";
            dialog.NegativeButton.Content = negativeLabel ?? "No";
            dialog.ShowDialog();
            return dialog.Result;
        }

        /// <summary>
        /// These four wrappers discard the result, so callers get a blocking notice with a single
        /// OK button.
        /// </summary>
        public static void ShowError(string message, string title = "Error")
        {
            Show(message, title, type: DialogType.Error);
        }

        public static void ShowWarning(string message, string title = "Warning")
        {
            Show(message, title, type: DialogType.Warning);
        }

        public static void ShowSuccess(string message, string title = "Success")
        {
            Show(message, title, type: DialogType.Success);
        }

        public static void ShowInfo(string message, string title = "Information")
        {
            Show(message, title, type: DialogType.Information);
        }

        /// <summary>
        /// The only entry point that fills the report fields; the object initializer can set
        /// private fields because it runs inside the class. A single OK button plus the report
        /// button is shown, so OK returns OK and Escape returns Cancel.
        /// </summary>
        public static DialogResult ShowErrorWithReport(
            Exception ex,
            string message,
            string title = "Error",
            string additionalInfo = "",
            int? userId = null,
            string errorCode = null)
        {
            var dialog = new VELVERENDialog
            {
                Title = title,
                MessageBlock = { Text = message },
                TitleBlock = { Text = title },
                _lastException = ex,
                _additionalInfo = additionalInfo,
                _userId = userId
            };
            // A null errorCode is reported as BBP-GEN-000.
            dialog._errorCode = errorCode ?? "BBP-GEN-000";

            dialog.SetDialogType(DialogType.Error);
            dialog.SetButtonLabels(false);
            dialog.ReportButton.Visibility = Visibility.Visible;
            dialog.ShowDialog();

            return dialog.Result;
        }

        /// <summary>
        /// Information and any unlisted value take the default branch; Warning and Error share one
        /// glyph and differ only in colour.
        /// </summary>
        private void SetDialogType(DialogType type)
        {
            switch (type)
            {
                case DialogType.Success:
                    IconBox.Text = "\uE930"; // Accept symbol
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 132, 73)); // Accent Green
                    break;
                case DialogType.Warning:
                    IconBox.Text = "\uE7BA"; // Warning symbol
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(214, 137, 16)); // Amber
                    break;
                case DialogType.Error:
                    IconBox.Text = "\uE7BA"; // Error symbol
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 70, 73)); // Crimson
                    break;
                case DialogType.Question:
                    IconBox.Text = "\uE9CE"; // Help symbol
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 212)); // Revit Blue
                    break;
                default:
                    IconBox.Text = "\uE946"; // Info symbol
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 212)); // Revit Blue
                    break;
            }
        }

        /// <summary>
        /// Collapsed rather than Hidden so the button takes no layout space; PositiveButton_Click
        /// reads this same visibility to choose between Yes and OK.
        /// </summary>
        private void SetButtonLabels(bool showNegativeButton)
        {
            if (showNegativeButton)
            {
                NegativeButton.Visibility = Visibility.Visible;
                PositiveButton.Content = "Yes";
                NegativeButton.Content = "No";
            }
            else
            {
                NegativeButton.Visibility = Visibility.Collapsed;
                PositiveButton.Content = "OK";
            }
        }

        private void PositiveButton_Click(object sender, RoutedEventArgs e)
        {
            Result = NegativeButton.Visibility == Visibility.Visible
                ? DialogResult.Yes
                : DialogResult.OK;
            Close();
        }

        private void NegativeButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogResult.No;
            Close();
        }

        private void ReportButton_Click(object sender, RoutedEventArgs e)
        {
            // _reportSent is set before the send starts, so further clicks while the request is in
            // flight are ignored; the task is discarded and its outcome shows only through
            // SetReportButtonState and the follow-up dialogs.
            if (_lastException != null && !_reportSent)
            {
                _reportSent = true;
                SetReportButtonState("Sending...", "#868687", "White");
                _ = SendErrorReportAsync();
            }
        }

        /// <summary>
        /// Runs through Dispatcher.Invoke so it can be called after an await as well as from the UI
        /// thread; ColorConverter parses strings such as "#1E8449" or "White", and the border gets
        /// the background brush.
        /// </summary>
        private void SetReportButtonState(string text, string background, string foreground)
        {
            Dispatcher.Invoke(() =>
            {
                ReportButton.Content = text;
                ReportButton.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(background));
                ReportButton.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(foreground));
                ReportButton.BorderBrush = ReportButton.Background;
            });
        }

        private async System.Threading.Tasks.Task SendErrorReportAsync()
        {
            // Frame 0 is where the exception was thrown; passing true requests file and line data,
            // which is present only when symbols are available.
            var frame = _lastException != null ? new StackTrace(_lastException, true).GetFrame(0) : null;
            // Kept for the regex fallbacks below when the frame lacks a method, a line or a file.
            string rawStackTrace = _lastException?.StackTrace ?? "";
            var userInfo = PluginDataStore.PluginUserInfo;

            // Walk the InnerException chain so the root cause is sent along
            // with the wrapper message.
            string innermostMessage = BuildExceptionChain(_lastException, includeStack: false);
            string stackWithInners  = BuildExceptionChain(_lastException, includeStack: true);

            var report = new PluginErrorReportRequest
            {
                UserId        = _userId   ?? userInfo?.Id,
                BimUserId     = _userId   ?? userInfo?.Id,
                PluginId      = PLUGIN_ID,
                ErrorType     = _lastException?.GetType().Name ?? "Unknown",
                ErrorCode     = _errorCode,
                Message       = innermostMessage,
                StackTrace    = stackWithInners,
                MethodName    = frame?.GetMethod()?.Name    ?? ExtractMethodName(rawStackTrace),
                LineNumber    = frame?.GetFileLineNumber() > 0 ? frame.GetFileLineNumber() : ExtractLineNumber(rawStackTrace),
                SourceFile    = frame?.GetFileName() != null ? System.IO.Path.GetFileName(frame.GetFileName()) : ExtractSourceFile(rawStackTrace),
                PluginVersion = GetPluginVersion(),
                RevitVersion  = GetRevitVersion(),
                Timestamp     = DateTime.UtcNow,
                UserEmail     = userInfo?.Email,
                AdditionalInfo = _additionalInfo,
                IpAddress     = GetLocalIpAddress()
            };

            // A statusCode above zero means the server answered but failed; zero takes the
            // connection-failure branch. responseBody holds the detail in both cases.
            var (success, statusCode, responseBody) = await ApiService.ReportPluginErrorAsync(report);

            if (success)
            {
                SetReportButtonState("Sent ✓", "#1E8449", "White");
            }
            else
            {
                // Include both status code AND body so we can diagnose without the user's Output window.
                SetReportButtonState($"Failed ({statusCode})", "#FE4649", "White");
                // The follow-up dialog is marshalled to the UI thread and is modal, so this method
                // does not finish until the user closes it; it has its own report button and a
                // network error code.
                if (statusCode > 0)
                {
                    Dispatcher.Invoke(() => VELVERENDialog.ShowErrorWithReport(
                        new Exception($"HTTP {statusCode}: {responseBody}"),
                        $"Server returned {statusCode}.\n\nResponse: {responseBody}",
                        "Report Error - Debug Info",
                        "SendErrorReportAsync - HTTP error response",
                        errorCode: "BBP-NET-003"));
                }
                else
                {
                    Dispatcher.Invoke(() => VELVERENDialog.ShowErrorWithReport(
                        new Exception("Connection failed: " + responseBody),
                        "Could not reach the server.\n\n" + responseBody,
                        "Report Error - Connection Failed",
                        "SendErrorReportAsync - server unreachable",
                        errorCode: "BBP-NET-001"));
                }
            }
        }

        /// <summary>
        /// Walks InnerException outermost first. Example: an InvalidOperationException wrapping an
        /// IOException gives "System.InvalidOperationException: msg", then a new line "→ Inner
        /// [System.IO.IOException]: msg"; with includeStack each entry is followed by its own stack
        /// trace.
        /// </summary>
        private static string BuildExceptionChain(Exception ex, bool includeStack)
        {
            if (ex == null) return "";
            var sb = new StringBuilder();
            int depth = 0;
            while (ex != null)
            {
                if (depth == 0)
                    sb.Append(ex.GetType().FullName).Append(": ").Append(ex.Message ?? "");
                else
                    sb.Append("\r\n→ Inner [").Append(ex.GetType().FullName).Append("]: ").Append(ex.Message ?? "");
                if (includeStack && !string.IsNullOrEmpty(ex.StackTrace))
                    sb.Append("\r\n").Append(ex.StackTrace);
                // The check runs after appending, so at most twelve exceptions (depths 0 to 11)
                // are written before the truncation marker.
                if (depth > 10) { sb.Append("\r\n→ <chain truncated>"); break; } // guard against cycles
                ex = ex.InnerException;
                depth++;
            }
            return sb.ToString();
        }

        private int ExtractLineNumber(string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace)) return 0;
            // Takes the first ":line N" in the text, which belongs to the topmost frame that has
            // line data; returns 0 when there is none.
            var match = Regex.Match(stackTrace, @":line (\d+)");
            if (match.Success)
            {
                return int.Parse(match.Groups[1].Value);
            }
            return 0;
        }

        private string ExtractSourceFile(string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace)) return "";
            var match = Regex.Match(stackTrace, @"in (.+\.cs):line");
            if (match.Success)
            {
                var file = match.Groups[1].Value;
                return System.IO.Path.GetFileName(file);
            }
            return "";
        }

        private string ExtractMethodName(string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace)) return "";
            // Get the first line of stack trace
            var lines = stackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            if (lines.Length > 0)
            {
                var match = Regex.Match(lines[0], @"at (.+)\(");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            return "";
        }

        private string GetPluginVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version?.ToString() ?? "1.0.0";
            }
            catch { return "1.0.0"; }
        }

        private string GetRevitVersion()
        {
            try
            {
                var revitAssembly = Assembly.Load("RevitAPI");
                var version = revitAssembly.GetName().Version;
                return version?.Major.ToString() ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        private string GetLocalIpAddress()
        {
            try
            {
                // Returns the first IPv4 address the host name resolves to, skipping IPv6; an
                // empty string means none was found or resolution threw.
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
                return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Cancel arises only from Escape when no negative button is visible; None is what Result
        /// holds when no button or key closed the dialog.
        /// </summary>
        public enum DialogResult
        {
            None = 0,
            OK = 1,
            Cancel = 2,
            Yes = 3,
            No = 4
        }

        public enum DialogType
        {
            Information = 0,
            Warning = 1,
            Error = 2,
            Success = 3,
            Question = 4
        }
    }
}
