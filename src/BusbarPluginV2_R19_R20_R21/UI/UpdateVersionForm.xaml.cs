/*
 * Shows the plug-in's installed and published versions and offers two ways to update: a background
 * install through UpdateService and, as a fallback, a download of the installer file. On load,
 * RefreshStatusAsync either uses a check result passed in by the caller or runs its own check. It
 * then picks one status message and enables the matching buttons by walking a fixed order of
 * cases. Update Now reports progress through the dispatcher and, after an Installed or UpToDate
 * outcome, reruns the refresh with no result so a fresh check runs. _installerUrl is set by each
 * refresh and read by both button handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Services;
using Microsoft.Win32;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class UpdateVersionForm : Window
    {
        /// <summary>
        /// Set from the stored plugin info on every refresh; a blank value keeps the download
        /// button disabled, and DownloadBtn_Click checks it again before use.
        /// </summary>
        private string _installerUrl;
        /// <summary>
        /// Check result handed in by the caller; null makes the first refresh run its own check.
        /// </summary>
        private readonly UpdateService.UpdateCheckResult _knownResult;

        /// <summary>
        /// Static and shared by every instance: grey for pending or action-needed states, green for
        /// up to date or installed.
        /// </summary>
        private static readonly Brush UpdateBrush = new SolidColorBrush(Color.FromRgb(151, 156, 158));
        private static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(82, 181, 26));

        /// <summary>
        /// Passes null so the window always runs its own update check when it loads.
        /// </summary>
        public UpdateVersionForm() : this(null) { }

        public UpdateVersionForm(UpdateService.UpdateCheckResult knownResult)
        {
            InitializeComponent();
            _knownResult = knownResult;
            // Status is filled on Loaded rather than in the constructor, so IsLoaded is true when
            // RefreshStatusAsync later tests it after awaiting.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// async void is required by the event signature; the awaited refresh resumes on the UI
        /// thread, so it can keep writing to controls.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await RefreshStatusAsync(_knownResult);
        }

        // ── Version status lookup ────────────────────────────────────────────

        private async Task RefreshStatusAsync(UpdateService.UpdateCheckResult published)
        {
            // Starts from local data: a dash is shown for a blank version, and latest first comes
            // from the stored plugin info, to be replaced by the published version if a manifest
            // was found.
            string current = string.IsNullOrWhiteSpace(VersionService.CurrentVersion)
                ? "\u2014" : VersionService.CurrentVersion;
            string latest = PluginDataStore.CurrentPluginInfo?.AssemblyVersion;
            _installerUrl = PluginDataStore.CurrentPluginInfo?.InstallationFilePath;

            currentVersionText.Text = current;
            latestVersionText.Text = string.IsNullOrWhiteSpace(latest) ? "\u2014" : latest;
            // Everything is hidden or disabled first, so each branch below only turns on what it
            // needs and a repeated refresh drops the buttons of an earlier state.
            statusCheck.Visibility = Visibility.Hidden;
            updateBtn.Visibility = Visibility.Hidden;
            downloadBtn.IsEnabled = false;

            if (published == null)
            {
                statusText.Text = "Checking for updates\u2026";
                statusText.Foreground = UpdateBrush;

                // Any exception from the check counts as no result, which leads to the local
                // comparison branches further down.
                try { published = await UpdateService.CheckAsync(); }
                catch { published = null; }

                // The window may have closed while the check ran; returning here avoids writing to
                // a closed window.
                if (!IsLoaded) return;
            }

            // A manifest version replaces the stored one for both display and comparison; with a
            // timestamp it shows as the version, two spaces, then the local date in yyyy-MM-dd
            // form in parentheses.
            if (published != null && published.ManifestAvailable &&
                !string.IsNullOrWhiteSpace(published.PublishedVersion))
            {
                latest = published.PublishedVersion;
                latestVersionText.Text = published.PublishedUtc.HasValue
                    ? latest + "  (" + published.PublishedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd") + ")"
                    : latest;
            }

            bool hasInstaller = !string.IsNullOrWhiteSpace(_installerUrl);
            // offline holds the check's own UpdateAvailable verdict, while localOlder is a
            // separate string comparison that only matters when the check reports no update.
            bool offline = published != null && published.UpdateAvailable;
            bool localOlder = IsOlder(current, latest);

            // Branches are tried in priority order: an install in progress wins, then a pending
            // restart (only if no newer update is reported), then an available update with or
            // without install rights, then the local comparison, then missing data, and finally up
            // to date.
            if (UpdateService.IsInstalling)
            {
                statusText.Text = "An update is being installed in the background. It takes effect the "
                    + "next time Revit starts.";
                statusText.Foreground = UpdateBrush;
            }
            else if (published != null && published.RestartPending && !offline)
            {
                statusText.Text = "The update has been installed. Restart Revit to start using the new version.";
                statusText.Foreground = OkBrush;
                statusCheck.Visibility = Visibility.Visible;
            }
            else if (offline && published.CanInstall)
            {
                statusText.Text = "A new version of the plug-in is available. Update Now installs it in "
                    + "the background while you keep working; it takes effect the next time Revit starts.";
                statusText.Foreground = UpdateBrush;
                updateBtn.Visibility = Visibility.Visible;
                updateBtn.IsEnabled = true;
                downloadBtn.IsEnabled = hasInstaller;
            }
            else if (offline)
            {
                statusText.Text = "A new version of the plug-in is available, but this Windows account is "
                    + "not allowed to change the add-in files. Please update with the installer "
                    + "(administrator rights are required) or contact your IT department.";
                statusText.Foreground = UpdateBrush;
                downloadBtn.IsEnabled = hasInstaller;
            }
            else if (localOlder)
            {
                statusText.Text = "Your version is not yet up to date. Please download the new version to update.";
                statusText.Foreground = UpdateBrush;
                downloadBtn.IsEnabled = hasInstaller;
            }
            else if (string.IsNullOrWhiteSpace(latest))
            {
                statusText.Text = "Latest version information is unavailable. Please try again later.";
                statusText.Foreground = UpdateBrush;
            }
            else
            {
                statusText.Text = "Your plugin is up to date.";
                statusText.Foreground = OkBrush;
                statusCheck.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Both buttons are disabled at once so a second click cannot start a parallel install or
        /// download.
        /// </summary>
        private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            updateBtn.IsEnabled = false;
            downloadBtn.IsEnabled = false;
            statusCheck.Visibility = Visibility.Hidden;
            statusText.Foreground = UpdateBrush;
            statusText.Text = "Preparing the update\u2026";

            UpdateInstallResult result;
            try
            {
                // The progress callback is posted through the dispatcher, so the status text is
                // always updated on the UI thread; a negative percent shows the message alone,
                // while ("Downloading", 40) shows "Downloading  40%".
                result = await UpdateService.InstallAsync((message, percent) =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!IsLoaded) return;
                        statusText.Text = percent >= 0 ? message + "  " + percent + "%" : message;
                    })));
            }
            catch (Exception ex)
            {
                // An exception becomes a Failed result, so the default case below handles it like
                // a reported failure.
                result = new UpdateInstallResult
                {
                    Outcome = UpdateInstallOutcome.Failed,
                    Message = ex.Message
                };
            }

            // As in the refresh, nothing more is shown if the window closed during the install.
            if (!IsLoaded) return;

            switch (result.Outcome)
            {
                case UpdateInstallOutcome.Installed:
                case UpdateInstallOutcome.UpToDate:
                    // Passing null forces a fresh check, so the status reflects the state after
                    // the install, such as the installing or restart message.
                    await RefreshStatusAsync(null);
                    break;
                case UpdateInstallOutcome.Postponed:
                    // Postponed keeps both buttons disabled and shows the service's own message.
                    statusText.Text = result.Message;
                    break;
                // Any other outcome, including Failed, restores Update Now and the download
                // button, then shows the error dialog with the service message.
                default:
                    statusText.Text = "The update could not be installed. Your current version was not changed.";
                    updateBtn.Visibility = Visibility.Visible;
                    updateBtn.IsEnabled = true;
                    downloadBtn.IsEnabled = !string.IsNullOrWhiteSpace(_installerUrl);
                    VELVERENDialog.ShowErrorWithReport(
                        new InvalidOperationException(result.Message),
                        "The update could not be installed. Your current version was not changed.\n\n" +
                        "You can try again later or update with the installer (Download Installer).\n\n" +
                        "Error detail:\n" + result.Message,
                        "Update Version Error",
                        "User clicked Update Now in the Update Version form",
                        errorCode: "BBP-NET-001");
                    break;
            }
        }

        /// <summary>
        /// When both strings parse as Version the comparison is numeric, so 2.3.1 against 2.10.0
        /// gives true even though a plain string compare would not. If either fails to parse, such
        /// as the dash placeholder, any case-insensitive difference counts as older. A blank latest
        /// always returns false.
        /// </summary>
        private static bool IsOlder(string current, string latest)
        {
            if (string.IsNullOrWhiteSpace(latest)) return false;
            Version localVersion, publishedVersion;
            if (Version.TryParse(current, out localVersion) && Version.TryParse(latest, out publishedVersion))
            {
                return localVersion < publishedVersion;
            }
            return !string.Equals(current, latest, StringComparison.OrdinalIgnoreCase);
        }

        // ── Download fallback ────────────────────────────────────────────────

        private async void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_installerUrl))
            {
                VELVERENDialog.ShowWarning(
                    "No installation file is available for download right now.\n" +
                    "Please try again later or contact VELVEREN support.",
                    "Update Version");
                return;
            }

            string fileName = null;
            // The file name comes from the URL's path; a malformed URI or a path with no file name
            // falls back to the fixed setup name.
            try { fileName = Path.GetFileName(new Uri(_installerUrl).LocalPath); } catch { }
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "VELVEREN_Busbar_Setup.exe";

            var dialog = new SaveFileDialog
            {
                Title = "Save VELVEREN Busbar Setup",
                FileName = fileName,
                Filter = "Installer (*.exe)|*.exe|All files (*.*)|*.*",
                InitialDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            };
            // Cancelling the save dialog leaves the window unchanged.
            if (dialog.ShowDialog(this) != true) return;

            string targetPath = dialog.FileName;
            // The caption is kept so the catch block can restore it, and Close is disabled so the
            // window stays open while the file downloads.
            string originalContent = downloadBtn.Content?.ToString();
            downloadBtn.IsEnabled = false;
            downloadBtn.Content = "Downloading\u2026";
            closeBtn.IsEnabled = false;

            try
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing the ones already
                // enabled, so later web requests in the process are affected too.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(_installerUrl, targetPath);
                }

                var result = VELVERENDialog.ShowChoice(
                    "The installation file was downloaded to:\n" + targetPath + "\n\n" +
                    "Close Revit and run the installer now?",
                    "Update Version",
                    "Run Installer", "Show in Folder", "",
                    VELVERENDialog.DialogType.Question);

                // Yes runs the installer through the shell, No opens Explorer with the file
                // selected, and any other choice just closes the window.
                if (result == VELVERENDialog.DialogResult.Yes)
                {
                    Process.Start(new ProcessStartInfo(targetPath) { UseShellExecute = true });
                }
                else if (result == VELVERENDialog.DialogResult.No)
                {
                    Process.Start("explorer.exe", "/select,\"" + targetPath + "\"");
                }

                // The window closes only on success; on failure the buttons are restored so the
                // user can retry.
                Close();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(
                    ex,
                    "The installation file could not be downloaded.\n\nError detail:\n" + ex.Message,
                    "Update Version Error",
                    "User clicked Download Installer in the Update Version form",
                    errorCode: "BBP-NET-001");
                downloadBtn.Content = originalContent;
                downloadBtn.IsEnabled = true;
                closeBtn.IsEnabled = true;
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
