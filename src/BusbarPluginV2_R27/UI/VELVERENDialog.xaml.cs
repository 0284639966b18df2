/*
 * Shows a modal message window with an icon, title, optional subtitle and one or two buttons, and
 * reports through Result which button or key closed it. Each static helper builds an instance,
 * sets the icon with SetDialogType, sets the buttons, blocks on ShowDialog and then reads Result,
 * which the click and Escape handlers set before closing. ShowErrorWithReport also stores the
 * exception, extra text, user id and error code and shows a report button. One click on that
 * button runs SendErrorReportAsync, which packs the exception chain, throw site, versions and
 * local IPv4 address into a request, posts it through ApiService and recolours the button with the
 * outcome. A failed send opens a further reportable error dialog describing the failure.
 */
using System;
using System.Windows;
using System.Diagnostics;

namespace BusbarPluginV2_R27.UI
{
    public partial class VELVERENDialog : System.Windows.Window
    {
        private System.Exception _lastException;
        private string _additionalInfo;
        /// <summary>
        /// When null, the report falls back to the stored plugin user's Id.
        /// </summary>
        private int? _userId;
        /// <summary>
        /// The constructor sets the generic code, and ShowErrorWithReport sets it again when the
        /// caller passes null.
        /// </summary>
        private string _errorCode;
        private const int PLUGIN_ID = 1;
        /// <summary>
        /// Set before the send starts, so a second click does nothing even while the first send is
        /// running or after it fails.
        /// </summary>
        private bool _reportSent;
        /// <summary>
        /// Stays None (the enum's zero value) when the window is closed by a path that runs none of
        /// the button or Escape handlers.
        /// </summary>
        public DialogResult Result { get; private set; }

        public enum DialogType
        {
            Information,
            Warning,
            Error,
            Success,
            Question
        }

        public enum DialogResult
        {
            None,
            OK,
            Cancel,
            Yes,
            No
        }

        public VELVERENDialog()
        {
            _additionalInfo = "";
            _errorCode = "BBP-GEN-000";
            InitializeComponent();
            // Keeps the window 120 px shorter than the work area, but never under 300: a 1040 px
            // work area gives 920, and a 380 px one gives 300 instead of 260.
            this.MaxHeight = Math.Max(300, System.Windows.SystemParameters.WorkArea.Height - 120);
            // The preview event reaches the window before the focused control handles the key, so
            // Escape closes the dialog wherever focus is.
            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(VELVERENDialog_PreviewKeyDown);
            this.Loaded += new System.Windows.RoutedEventHandler(VELVERENDialog_Loaded);
        }

        private void VELVERENDialog_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Focus the positive button so Enter works
            PositiveButton?.Focus();
        }

        public static DialogResult Show(string message, string title = "Information",
            string subtitle = "", DialogType type = DialogType.Information,
            bool showNegativeButton = false)
        {
            // The nested initializers set Text on the named XAML elements, which exist because the
            // constructor has already called InitializeComponent.
            var dialog = new VELVERENDialog
            {
                Title = title,
                MessageBlock = { Text = message },
                TitleBlock = { Text = title }
            };

            // An empty subtitle leaves whatever the XAML defines.
            if (!string.IsNullOrEmpty(subtitle))
                dialog.SubtitleBlock.Text = subtitle;

            dialog.SetDialogType(type);
            dialog.SetButtonLabels(showNegativeButton);
            // Blocks until a handler calls Close, so Result is final when it is read on the next
            // line.
            dialog.ShowDialog();
            return dialog.Result;
        }

        public static DialogResult ShowQuestion(string message,
            string title = "Confirmation", string subtitle = "")
        {
            // Passing true shows the second button, so the caller gets Yes, No, or None when the
            // window is closed another way.
            return Show(message, title, subtitle, DialogType.Question, true);
        }

        /// <summary>
        /// Business-confirmation dialogs: buttons get custom semantic labels
        /// instead of the generic OK/Cancel pair. DialogResult still resolves to
        /// Yes (positive) / No (negative) — callers compare PositiveButton to Yes.
        /// </summary>
        public static DialogResult ShowChoice(string message, string title,
            string positiveLabel, string negativeLabel,
            string subtitle = "", DialogType type = DialogType.Question)
        {
            var dialog = new VELVERENDialog
            {
                Title = title,
                MessageBlock = { Text = message },
                TitleBlock = { Text = title }
            };

            if (!string.IsNullOrEmpty(subtitle))
                dialog.SubtitleBlock.Text = subtitle;

            dialog.SetDialogType(type);
            // The negative button has to be visible so that PositiveButton_Click returns Yes
            // rather than OK.
            dialog.NegativeButton.Visibility = System.Windows.Visibility.Visible;
            // Only null falls back to the default label; an empty string gives an empty button.
            dialog.PositiveButton.Content = positiveLabel ?? "Yes";
            dialog.NegativeButton.Content = negativeLabel ?? "No";
            dialog.ShowDialog();
            return dialog.Result;
        }

        public static void ShowError(string message, string title = "Error")
        {
            // The result is discarded: a single OK button leaves nothing for the caller to decide.
            Show(message, title, "", DialogType.Error);
        }

        public static void ShowWarning(string message, string title = "Warning")
        {
            Show(message, title, "", DialogType.Warning);
        }

        public static void ShowSuccess(string message, string title = "Success")
        {
            Show(message, title, "", DialogType.Success);
        }

        public static void ShowInfo(string message, string title = "Information")
        {
            Show(message, title, "", DialogType.Information);
        }

        /// <summary>
        /// Shows an error dialog with a report button that sends error details to the backend.
        /// </summary>
        public static DialogResult ShowErrorWithReport(Exception ex, string message,
            string title = "Error", string additionalInfo = "", int? userId = null,
            string errorCode = null)
        {
            // The private fields can be set in the initializer because this code is inside the
            // class.
            var dialog = new VELVERENDialog
            {
                Title = title,
                MessageBlock = { Text = message },
                TitleBlock = { Text = title },
                _lastException = ex,
                _additionalInfo = additionalInfo,
                _userId = userId
            };
            // Only null is replaced; an empty string is kept as the code.
            dialog._errorCode = errorCode ?? "BBP-GEN-000";
            dialog.SetDialogType(DialogType.Error);
            // One button only, so Result is OK, Cancel on Escape, or None.
            dialog.SetButtonLabels(false);
            dialog.ReportButton.Visibility = System.Windows.Visibility.Visible;
            dialog.ShowDialog();
            return dialog.Result;
        }

        private void SetDialogType(DialogType type)
        {
            // Information and any value outside the enum fall to the default branch, which uses
            // the same colour as Question.
            switch (type)
            {
                case DialogType.Success:
                    IconBox.Text = "✓";
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(30, 132, 73));
                    break;
                case DialogType.Warning:
                    IconBox.Text = "⚠";
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(214, 137, 16));
                    break;
                case DialogType.Error:
                    IconBox.Text = "✕";
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(254, 70, 73));
                    break;
                case DialogType.Question:
                    IconBox.Text = "?";
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0, 120, 212));
                    break;
                default:
                    IconBox.Text = "i";
                    IconBox.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0, 120, 212));
                    break;
            }
        }

        private void SetButtonLabels(bool showNegativeButton)
        {
            if (showNegativeButton)
            {
                NegativeButton.Visibility = System.Windows.Visibility.Visible;
                PositiveButton.Content = "Yes";
                NegativeButton.Content = "No";
            }
            else
            {
                NegativeButton.Visibility = System.Windows.Visibility.Collapsed;
                PositiveButton.Content = "OK";
            }
        }

        private void PositiveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The button's meaning comes from the layout: Yes in a two-button dialog, OK when only
            // it is shown.
            if (NegativeButton.Visibility == System.Windows.Visibility.Visible)
                Result = DialogResult.Yes;
            else
                Result = DialogResult.OK;
            this.Close();
        }

        private void NegativeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Result = DialogResult.No;
            this.Close();
        }

        // ─── Error Reporting ────────────────────────────────────

        /// <summary>
        /// Handles the report button click — sends the error report.
        /// </summary>
        private void ReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a stored exception there is nothing to report, so dialogs shown through the
            // plain helpers ignore this click.
            if (_lastException != null && !_reportSent)
            {
                _reportSent = true;
                SetReportButtonState("Sending...", "#868687", "White");
                // The task is not awaited, so the handler returns at once and the window stays
                // responsive while the report goes out.
                _ = SendErrorReportAsync();
            }
        }

        private void SetReportButtonState(string text, string background, string foreground)
        {
            // WPF button operations must happen on the dispatcher thread.
            Dispatcher.Invoke(() =>
            {
                ReportButton.Content = text;
                ReportButton.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(background));
                ReportButton.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(foreground));
                // The border reuses the background brush, so the button shows a single flat
                // colour.
                ReportButton.BorderBrush = ReportButton.Background;
            });
        }

        private async System.Threading.Tasks.Task SendErrorReportAsync()
        {
            // Capture the throw site before any async work.
            StackFrame stackFrame = _lastException != null
                ? new StackTrace(_lastException, true).GetFrame(0)
                : null;
            // Kept as the text fallback for the method, line and file fields when the frame has no
            // usable values.
            var exStackTrace = _lastException?.StackTrace ?? "";

            var user = Data.PluginDataStore.PluginUserInfo;
            // The short chain becomes the message and the chain with stacks becomes the stack
            // trace, so the server gets both.
            string exceptionChain = BuildExceptionChain(_lastException, false);
            string fullExceptionChain = BuildExceptionChain(_lastException, true);

            var request = new Models.PluginErrorReportRequest
            {
                UserId = _userId ?? user?.Id,
                BimUserId = _userId ?? user?.Id,
                PluginId = PLUGIN_ID,
                ErrorType = _lastException?.GetType().Name ?? "Unknown",
                ErrorCode = _errorCode,
                Message = exceptionChain,
                StackTrace = fullExceptionChain,
                MethodName = stackFrame?.GetMethod()?.Name ?? ExtractMethodName(exStackTrace),
                LineNumber = stackFrame?.GetFileLineNumber() is int l && l > 0 ? l : ExtractLineNumber(exStackTrace),
                SourceFile = stackFrame?.GetFileName() is string sf ? System.IO.Path.GetFileName(sf) : ExtractSourceFile(exStackTrace),
                PluginVersion = GetPluginVersion(),
                RevitVersion = GetRevitVersion(),
                Timestamp = DateTime.UtcNow,
                UserEmail = user?.Email,
                AdditionalInfo = _additionalInfo,
                IpAddress = GetLocalIpAddress()
            };

            // success false with statusCode above zero means the server answered with an error;
            // zero means no answer came back, as the branches below assume.
            var (success, statusCode, responseBody) = await Services.ApiService.ReportPluginErrorAsync(request);

            if (success)
            {
                SetReportButtonState("Sent ✓", "#1E8449", "White");
            }
            else
            {
                // The failure dialogs below are error-with-report dialogs themselves, so a failed
                // send can itself be reported.
                SetReportButtonState($"Failed ({statusCode})", "#FE4649", "White");
                // Debug: show the server's response so we can see what went wrong
                if (statusCode > 0)
                {
                    // Server responded with an HTTP error — show the response body
                    Dispatcher.Invoke(() =>
                        ShowErrorWithReport(
                            new Exception($"HTTP {statusCode}: {responseBody}"),
                            $"Server returned {statusCode}.\n\nResponse: {responseBody}",
                            "Report Error - Debug Info",
                            "SendErrorReportAsync - HTTP error response",
                            errorCode: "BBP-NET-003"));
                }
                else
                {
                    // Connection failed — no HTTP response received
                    Dispatcher.Invoke(() =>
                        ShowErrorWithReport(
                            new Exception($"Connection failed: {responseBody}"),
                            $"Could not reach the server.\n\n{responseBody}",
                            "Report Error - Connection Failed",
                            "SendErrorReportAsync - server unreachable",
                            errorCode: "BBP-NET-001"));
                }
            }
        }

        /// <summary>
        /// Builds a readable exception chain starting from the outermost exception.
        /// Each level shows the exception type, message, and optionally its stack trace.
        /// </summary>
        private static string BuildExceptionChain(Exception ex, bool includeStack)
        {
            // A null exception gives an empty string, which is what the report sends when no
            // exception is stored.
            if (ex == null) return "";

            var sb = new System.Text.StringBuilder();
            var current = ex;
            int level = 0;

            while (current != null)
            {
                // Example: an InvalidOperationException wrapping an IOException gives
                // "System.InvalidOperationException: a" then a new line with "→ Inner
                // [System.IO.IOException]: b".
                if (level == 0)
                    sb.Append($"{current.GetType().FullName}: {current.Message}");
                else
                    sb.Append($"\r\n→ Inner [{current.GetType().FullName}]: {current.Message}");

                if (includeStack && !string.IsNullOrEmpty(current.StackTrace))
                    sb.Append($"\r\n{current.StackTrace}");

                // The check runs after the append, so up to 12 levels (0 to 11) are written; after
                // the twelfth the marker is added even if no inner exception remains.
                if (level > 10) // safety limit
                {
                    sb.Append("\r\n→ <chain truncated>");
                    break;
                }

                current = current.InnerException;
                level++;
            }

            return sb.ToString();
        }

        private int ExtractLineNumber(string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace)) return 0;
            var match = System.Text.RegularExpressions.Regex.Match(stackTrace, @":line (\d+)");
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        private string ExtractSourceFile(string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace)) return "";
            var match = System.Text.RegularExpressions.Regex.Match(stackTrace, @"in (.+\.cs):line");
            return match.Success ? System.IO.Path.GetFileName(match.Groups[1].Value) : "";
        }

        private string ExtractMethodName(string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace)) return "";
            // Only the first line is examined: "   at Ns.Cls.Run(Int32 x) in …" gives
            // "Ns.Cls.Run"; a first line without "at … (" gives "".
            var lines = stackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            if (lines.Length > 0)
            {
                var match = System.Text.RegularExpressions.Regex.Match(lines[0], @"at (.+)\(");
                if (match.Success) return match.Groups[1].Value;
            }
            return "";
        }

        private string GetPluginVersion()
        {
            try
            {
                // Reports this assembly's version, with "1.0.0" when it is missing or reflection
                // throws.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
            }
            catch { return "1.0.0"; }
        }

        private string GetRevitVersion()
        {
            try
            {
                var assemblyName = System.Reflection.Assembly.Load("RevitAPI")?.GetName();
                return assemblyName?.Version?.Major.ToString() ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        private string GetLocalIpAddress()
        {
            try
            {
                // Returns the first IPv4 address in the host's DNS entry, skipping IPv6; no IPv4
                // address or a lookup error gives "".
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return ip.ToString();
                }
                return "";
            }
            catch { return ""; }
        }

        private void VELVERENDialog_PreviewKeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            // Escape counts as No when both buttons are shown and as Cancel otherwise; other keys
            // pass through.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Result = (NegativeButton != null && NegativeButton.Visibility == System.Windows.Visibility.Visible)
                    ? DialogResult.No : DialogResult.Cancel;
                this.Close();
            }
        }
    }
}
