/*
 * Compares the installed plug-in version with the latest one and offers either an in-place
 * background install or an installer download. Once the window has loaded, RefreshStatusAsync
 * takes the caller's check result or fetches one, lets a published manifest override the stored
 * latest version, and picks a single status branch that decides which buttons are shown or
 * enabled. Update Now runs UpdateService.InstallAsync, posts its progress to the UI thread, and
 * then either re-runs the refresh or shows an error. Download Installer reuses the installer URL
 * that the refresh stored in _installerUrl. After every await, IsLoaded is checked so a window
 * that has been closed is never touched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Services;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// Check for Plugin Update. Shows the installed version against the version
    /// published on the portal; when a newer version is available the user can
    /// install it straight away (downloaded in the background and applied on the
    /// next Revit start) or, as a fallback, save the installer and run it.
    /// </summary>
    public partial class UpdateVersionForm : Window
    {
        // The portal download points to the installer executable.
        private string _installerUrl;

        // A result already fetched by the caller, so the form does not check
        // twice. Null -> the form fetches it while it is open.
        private readonly UpdateService.UpdateCheckResult _knownResult;

        /// <summary>
        /// Static brushes shared by all instances: the first marks pending or informational states,
        /// the second marks up-to-date or installed states.
        /// </summary>
        private static readonly Brush UpdateBrush = new SolidColorBrush(Color.FromRgb(0x97, 0x9C, 0x9E)); // Update Required
        private static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(0x52, 0xB5, 0x1A));     // Up to date - green

        /// <summary>
        /// Passes null so the form performs its own check once it has loaded.
        /// </summary>
        public UpdateVersionForm() : this(null) { }

        public UpdateVersionForm(UpdateService.UpdateCheckResult knownResult)
        {
            InitializeComponent();
            _knownResult = knownResult;
            // The status is filled in on Loaded so that a slow update check does not delay the
            // window appearing.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await RefreshStatusAsync(_knownResult);
        }

        /// <summary>
        /// Resets the controls, fetches a result if none was given, and then takes the first
        /// matching branch in a fixed order: install running, restart pending, installable with
        /// write rights, installable without them, older by version number, no latest version, up
        /// to date.
        /// </summary>
        private async Task RefreshStatusAsync(UpdateService.UpdateCheckResult published)
        {
            // The dash placeholder goes into IsOlder as it stands: it never parses as a Version,
            // so any known latest version compares unequal and counts as newer.
            string current = string.IsNullOrWhiteSpace(VersionService.CurrentVersion)
                ? "—"
                : VersionService.CurrentVersion;

            string latest = PluginDataStore.CurrentPluginInfo?.AssemblyVersion;
            // The installer URL is re-read on every refresh and controls both the download button
            // and DownloadBtn_Click.
            _installerUrl = PluginDataStore.CurrentPluginInfo?.InstallationFilePath;

            currentVersionText.Text = current;
            latestVersionText.Text = string.IsNullOrWhiteSpace(latest) ? "—" : latest;

            // Every action control is switched off first so each branch only turns on what it
            // needs; this matters because Update Now can run the refresh a second time.
            statusCheck.Visibility = Visibility.Collapsed;
            updateBtn.Visibility = Visibility.Collapsed;
            downloadBtn.IsEnabled = false;

            if (published == null)
            {
                statusText.Text = "Checking for updates…";
                statusText.Foreground = UpdateBrush;

                // A failed check is treated like no result, which leaves the stored version alone
                // to decide the status.
                try { published = await UpdateService.CheckAsync(); }
                catch { published = null; }

                // The window may have been closed during the await, so stop before touching its
                // controls.
                if (!IsLoaded) return;
            }

            // A published manifest overrides the stored latest version and
            // adds its publish date.
            bool manifestOk = published != null && published.ManifestAvailable
                              && !string.IsNullOrWhiteSpace(published.PublishedVersion);
            // For example, a stored 1.4.0 and a manifest at 1.5.0 make latest 1.5.0, shown with
            // its publish date in local time.
            if (manifestOk)
            {
                latest = published.PublishedVersion;
                latestVersionText.Text = published.PublishedUtc.HasValue
                    ? latest + "  (" + published.PublishedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd") + ")"
                    : latest;
            }

            // True whenever a non-empty installer URL was stored.
            bool manifestPath = !string.IsNullOrWhiteSpace(_installerUrl);
            bool installable = published != null && published.UpdateAvailable;
            // The comparison uses latest after the manifest override.
            bool outdatedByVersion = IsOlder(current, latest);

            // An install already running takes priority over whatever the check reported.
            if (UpdateService.IsInstalling)
            {
                statusText.Text = "An update is being installed in the background. "
                                  + "It takes effect the next time Revit starts.";
                statusText.Foreground = UpdateBrush;
            }
            else if (published != null && published.RestartPending && !installable)
            {
                // Shown only when no further installable update is reported on top of the one
                // waiting for a restart.
                statusText.Text = "The update has been installed. Restart Revit to start using the new version.";
                statusText.Foreground = OkBrush;
                statusCheck.Visibility = Visibility.Visible;
            }
            else if (installable && published.CanInstall)
            {
                // CanInstall separates accounts that may write the add-in files; the download
                // button still depends on having an installer URL.
                statusText.Text = "A new version of the plug-in is available. Update Now installs it in the "
                                  + "background while you keep working; it takes effect the next time Revit starts.";
                statusText.Foreground = UpdateBrush;
                updateBtn.Visibility = Visibility.Visible;
                updateBtn.IsEnabled = true;
                downloadBtn.IsEnabled = manifestPath;
            }
            else if (installable)
            {
                statusText.Text = "A new version of the plug-in is available, but this Windows account is not allowed "
                                  + "to change the add-in files. Please update with the installer (administrator "
                                  + "rights are required) or contact your IT department.";
                statusText.Foreground = UpdateBrush;
                downloadBtn.IsEnabled = manifestPath;
            }
            else if (outdatedByVersion)
            {
                // Reached when the service reports nothing installable but the version strings
                // show a newer release, so only the download path is offered.
                statusText.Text = "Your version is not yet up to date. Please download the new version to update.";
                statusText.Foreground = UpdateBrush;
                downloadBtn.IsEnabled = manifestPath;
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

        private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            // The install runs in the background; progress is shown in the
            // status line.
            updateBtn.IsEnabled = false;
            // Both buttons stay disabled during the install; only the failure branch or a later
            // refresh turns them back on.
            downloadBtn.IsEnabled = false;
            statusCheck.Visibility = Visibility.Collapsed;
            statusText.Foreground = UpdateBrush;
            statusText.Text = "Preparing the update…";

            UpdateInstallResult result;
            try
            {
                // Progress may arrive off the UI thread, so each update is posted through the
                // Dispatcher. A negative percent means text only; ("Downloading", 40) shows
                // "Downloading  40%".
                result = await UpdateService.InstallAsync((message, percent) =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!IsLoaded) return;
                        statusText.Text = percent >= 0
                            ? message + "  " + percent + "%"
                            : message;
                    })));
            }
            catch (Exception ex)
            {
                // A thrown exception becomes a Failed result, so it is handled by the same default
                // branch as a reported failure.
                result = new UpdateInstallResult
                {
                    Outcome = UpdateInstallOutcome.Failed,
                    Message = ex.Message
                };
            }

            if (!IsLoaded) return;

            switch (result.Outcome)
            {
                // These outcomes re-run the whole check with null, so the status line reflects the
                // new state, such as the message that an install is running.
                case UpdateInstallOutcome.Scheduled:
                case UpdateInstallOutcome.AlreadyInstalling:
                case UpdateInstallOutcome.UpToDate:
                    // Refresh the status so it reflects the background install.
                    await RefreshStatusAsync(null);
                    break;

                // Postponed leaves both buttons disabled and only shows the reason.
                case UpdateInstallOutcome.Postponed:
                    // Show why the install was postponed.
                    statusText.Text = result.Message;
                    break;

                // Failed and any other outcome bring back Update Now, re-enable the download when
                // a URL exists, and report the message wrapped in an exception.
                default:
                    statusText.Text = "The update could not be installed. Your current version was not changed.";
                    updateBtn.Visibility = Visibility.Visible;
                    updateBtn.IsEnabled = true;
                    downloadBtn.IsEnabled = !string.IsNullOrWhiteSpace(_installerUrl);

                    VELVERENDialog.ShowErrorWithReport(
                        new InvalidOperationException(result.Message),
                        "The update could not be installed. Your current version was not changed.\n\n"
                        + "You can try again later or update with the installer (Download Installer).\n\n"
                        + "Error detail:\n" + result.Message,
                        "Update Version Error",
                        "User clicked Update Now in the Update Version form",
                        null,
                        "BBP-NET-001");
                    break;
            }
        }

        // Fallback: downloads the same installer and launches it.
        private async void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_installerUrl))
            {
                VELVERENDialog.ShowWarning(
                    "No installation file is available for download right now.\nPlease try again later or contact VELVEREN support.",
                    "Update Version");
                return;
            }

            // File name comes from the portal URL; folder defaults to the
            // user's Downloads folder.
            string fileName = null;
            // The Uri constructor throws on a malformed URL, which leaves fileName null. LocalPath
            // drops any query string, so a path ending in /files/Setup.exe gives Setup.exe.
            try { fileName = Path.GetFileName(new Uri(_installerUrl).LocalPath); }
            catch { /* leave null */ }
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "VELVEREN_Busbar_Setup.exe";

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save VELVEREN Busbar Setup",
                FileName = fileName,
                Filter = "Installer (*.exe)|*.exe|All files (*.*)|*.*",
                InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            };

            // Cancelling the save dialog returns before any control is changed.
            if (dialog.ShowDialog(this) != true)
                return;

            string targetPath = dialog.FileName;

            // The caption is saved so it can be restored after a failure; after a success the form
            // closes instead.
            string originalContent = downloadBtn.Content?.ToString();
            downloadBtn.IsEnabled = false;
            downloadBtn.Content = "Downloading…";
            // Close is disabled so the window stays open while the download is awaited.
            closeBtn.IsEnabled = false;

            // The protocol flag set inside the try is a process-wide setting; the OR adds TLS 1.2
            // and keeps any protocols already enabled.
            try
            {
                // Make sure TLS 1.2 is allowed for the download.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(_installerUrl, targetPath);
                }

                // Yes runs the installer, No shows the file in Explorer, and any other answer just
                // closes the form.
                var afterSavePrompt = VELVERENDialog.ShowChoice(
                    "The installation file was downloaded to:\n" + targetPath
                        + "\n\nClose Revit and run the installer now?",
                    "Update Version",
                    "Run Installer",
                    "Show in Folder",
                    "",
                    VELVERENDialog.DialogType.Question);

                if (afterSavePrompt == VELVERENDialog.DialogResult.Yes)
                {
                    // UseShellExecute makes the shell launch the saved file.
                    Process.Start(new ProcessStartInfo(targetPath) { UseShellExecute = true });
                }
                else if (afterSavePrompt == VELVERENDialog.DialogResult.No)
                {
                    // The /select switch opens Explorer with the file highlighted; the path is
                    // quoted so spaces survive.
                    Process.Start("explorer.exe", "/select,\"" + targetPath + "\"");
                }

                Close();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(
                    ex,
                    "The installation file could not be downloaded.\n\nError detail:\n" + ex.Message,
                    "Update Version Error",
                    "User clicked Download Installer in the Update Version form",
                    null,
                    "BBP-NET-001");

                // Restores the buttons so the user can retry or close.
                downloadBtn.Content = originalContent;
                downloadBtn.IsEnabled = true;
                closeBtn.IsEnabled = true;
            }
        }

        // latest > current -> pending update. "You're ahead" (downgrade/dev build)
        // counts as up to date. Anything unparseable falls back to plain equality.
        private static bool IsOlder(string current, string latest)
        {
            // Without a latest version, the installed version is never reported as older.
            if (string.IsNullOrWhiteSpace(latest)) return false;

            // Compares numerically, so 1.9.0 against 1.10.0 is older, while 2.0 against 1.9 is
            // not.
            if (Version.TryParse(current, out var cur) && Version.TryParse(latest, out var lat))
                return cur < lat;

            // When either string fails to parse, any textual difference counts as older; for
            // example, 1.2-beta against 1.2 returns true.
            return !string.Equals(current, latest, StringComparison.OrdinalIgnoreCase);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
