/*
 * Runs plug-in update checks and installs, once in the background at startup and again on demand,
 * and tracks whether a restart is pending. BeginStartupCheck starts one task that cleans
 * leftovers, repairs add-in manifests, calls Check and may call Install; callers later poll
 * TryGetStartupOutcome, which never blocks. Shared static state is read and written under Gate,
 * while _installing is an interlocked flag so only one Install runs at a time. Check compares the
 * manifest's .dll/.exe entries with files on disk and the running assembly's hash with its
 * first-seen hash. VersionService separately compares the product version with stored plug-in info
 * and prunes old files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    public static class UpdateService
    {
        /// <summary>
        /// Guards _startupCheck, _startupInstall, _hashAtStartup and _installedThisSession.
        /// </summary>
        private static readonly object Gate = new object();
        private static Task<UpdateCheckResult> _startupCheck;
        private static UpdateInstallResult _startupInstall;
        /// <summary>
        /// Hash of the running assembly file taken at the first Check; later checks compare against
        /// it to see that the file was replaced on disk.
        /// </summary>
        private static string _hashAtStartup;
        private static bool _installedThisSession;
        /// <summary>
        /// 1 while an Install runs, 0 otherwise; set by Interlocked.CompareExchange and cleared in
        /// Install's finally.
        /// </summary>
        private static int _installing;

        private static string AssemblyPath { get { return typeof(UpdateService).Assembly.Location; } }
        private static string PluginFolder { get { return Path.GetDirectoryName(AssemblyPath); } }

        private static string UserAddinRoot
        {
            get
            {
                // Per-user roaming Addins folder for the running Revit version.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "Autodesk", "Revit", "Addins", RevitContext.Revit_Version);
            }
        }

        private static string MachineAddinRoot { get { return UpdateAddinTools.MachineAddinRoot(RevitContext.Revit_Version); } }

        public static bool IsInstalling { get { return Volatile.Read(ref _installing) != 0; } }

        public static bool StartupUpdateEnabled
        {
            // Defaults to enabled when no plug-in info has been loaded.
            get { return PluginDataStore.CurrentPluginInfo == null || PluginDataStore.CurrentPluginInfo.ShowUpdateInfo; }
        }

        private static string RunningVersion
        {
            get
            {
                // Prefers the file version attribute; without one it falls back to the assembly
                // version.
                System.Reflection.Assembly assembly = typeof(UpdateService).Assembly;
                var info = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
                return info.Length > 0 ? ((System.Reflection.AssemblyFileVersionAttribute)info[0]).Version
                                       : assembly.GetName().Version.ToString();
            }
        }

        /// <summary>True unless the published version is older than the running one.</summary>
        private static bool ShouldInstall(string publishedVersion)
        {
            Version published;
            Version running;
            // Version.TryParse needs at least two components, so a published "2" counts as
            // unparseable and allows the install. Example: published 2.1.0 against running 2.0.5
            // installs; 1.9 against 2.0 is refused.
            if (!Version.TryParse(publishedVersion, out published) || !Version.TryParse(RunningVersion, out running))
                return true; // unparseable versions never get in the way of an install
            if (published > running) return true;  // ordinary upgrade, with or without changed files
            if (published < running) return false; // downgrade attempt — refuse
            return true;                            // same version, different content: repair/rollback
        }

        private static string FeedBase
        {
            // Always the default feed; NormalizeBase treats it like any other base.
            get { return UpdateFeed.DefaultBase; }
        }

        /// <summary>Starts the background startup check once, remembering the content the add-in
        /// started with so a later on-disk change can be told apart from our own install.</summary>
        public static void BeginStartupCheck()
        {
            // The lock makes repeated calls start at most one task; later calls return at once.
            lock (Gate)
            {
                if (_startupCheck != null)
                    return;
                _startupCheck = Task.Run(() =>
                {
                    // Cleanup and manifest repair run before the check; if either throws, the task
                    // faults and TryGetStartupOutcome reports a generic failure.
                    UpdateInstaller.CleanUpLeftovers(PluginFolder);
                    UpdateInstaller.RepairDuplicateManifests(PluginFolder, UserAddinRoot, MachineAddinRoot);
                    UpdateCheckResult check = Check();
                    // With update info turned off, no update is installed in the background.
                    if (check.UpdateAvailable && StartupUpdateEnabled)
                    {
                        // No progress callback in the background. If a manual install is already
                        // running this returns Postponed, and the check result is left unchanged.
                        UpdateInstallResult install = Install(null);
                        lock (Gate) { _startupInstall = install; }
                        if (install.Outcome == UpdateInstallOutcome.Installed)
                        {
                            // The new build takes effect after a restart, so it is not offered
                            // again this session.
                            check.UpdateAvailable = false;
                            check.RestartPending = true;
                        }
                    }
                    return check;
                });
            }
        }

        /// <summary>Revit is closing: repair duplicated add-in manifests and schedule the removal
        /// of leftover files once they are released.</summary>
        public static void OnRevitShutdown()
        {
            // Each step is wrapped separately so a failing repair does not stop the removal
            // scheduling, and neither throws into Revit's shutdown.
            try { UpdateInstaller.RepairDuplicateManifests(PluginFolder, UserAddinRoot, MachineAddinRoot); } catch { }
            try { UpdateInstaller.ScheduleLeftoverRemovalAfterExit(PluginFolder); } catch { }
        }

        /// <summary>Result of the finished startup check (and the startup install, if one started),
        /// or false while it is still running. Never blocks.</summary>
        public static bool TryGetStartupOutcome(out UpdateCheckResult result, out bool userActionNeeded)
        {
            result = null;
            userActionNeeded = false;
            Task<UpdateCheckResult> check;
            UpdateInstallResult install;
            lock (Gate)
            {
                // Both fields are read together under the lock so the check and install results
                // form a consistent pair.
                check = _startupCheck;
                install = _startupInstall;
            }
            if (check == null || !check.IsCompleted)
                return false;

            // A faulted or cancelled task yields a result carrying only a generic Error, so
            // callers need not inspect the exception.
            result = check.Status == TaskStatus.RanToCompletion
                        ? check.Result
                        : new UpdateCheckResult { Error = "Update check failed." };
            // Only a NoPermission outcome asks the user to act; other install failures are not
            // flagged here.
            userActionNeeded = install != null && install.Outcome == UpdateInstallOutcome.NoPermission;
            return true;
        }

        /// <summary>Version that a startup install put on disk this session, or null if none.</summary>
        public static string StartupInstalledVersion
        {
            get
            {
                // Returns the empty string, not null, when an install succeeded without a version,
                // so non-null alone signals an install.
                lock (Gate)
                    return _startupInstall?.Outcome == UpdateInstallOutcome.Installed
                               ? _startupInstall.Version ?? string.Empty
                               : null;
            }
        }

        public static Task<UpdateCheckResult> CheckAsync()
        {
            return Task.Run(() => Check());
        }

        public static Task<UpdateInstallResult> InstallAsync(Action<string, int> progress)
        {
            return Task.Run(() => Install(progress));
        }

        private static UpdateInstallResult Install(Action<string, int> progress)
        {
            // A concurrent call returns Postponed immediately instead of waiting for the running
            // install.
            if (Interlocked.CompareExchange(ref _installing, 1, 0) != 0)
                return new UpdateInstallResult { Outcome = UpdateInstallOutcome.Postponed, Message = "An update is already being installed." };

            try
            {
                var opts = new UpdateInstallOptions
                {
                    Year = RevitContext.Revit_Version,
                    FeedBase = FeedBase,
                    PluginDir = PluginFolder,
                    UserAddinRoot = UserAddinRoot,
                    Progress = progress
                };
                UpdateInstallResult result = UpdateInstaller.Run(opts);
                if (result.Outcome == UpdateInstallOutcome.Installed)
                    lock (Gate) { _installedThisSession = true; }
                return result;
            }
            catch (Exception ex)
            {
                // Installer exceptions become a Failed result, so InstallAsync's task completes
                // normally rather than faulting.
                return new UpdateInstallResult { Outcome = UpdateInstallOutcome.Failed, Message = ex.Message };
            }
            finally
            {
                // Cleared on every path, including exceptions, so a later Install can start.
                Volatile.Write(ref _installing, 0);
            }
        }

        private static UpdateCheckResult Check()
        {
            var result = new UpdateCheckResult();
            try
            {
                string startupFile = Path.GetFileName(AssemblyPath);
                // Hashed before the download so RestartPending is set even if the feed cannot be
                // reached.
                string currentFileHash = UpdateFeed.Sha256OfFile(AssemblyPath);
                lock (Gate)
                {
                    if (_hashAtStartup == null)
                        _hashAtStartup = currentFileHash;
                    // True when the assembly file was replaced since the first check, including by
                    // an install this session did not record.
                    bool filesChanged = !string.Equals(_hashAtStartup, currentFileHash, StringComparison.OrdinalIgnoreCase);
                    result.RestartPending = _installedThisSession || filesChanged;
                }

                // Set before the download; like RestartPending it keeps its value when a later
                // step fails and Error is set.
                result.CanInstall = UpdateInstaller.CanModifyInstallation(PluginFolder, UserAddinRoot);

                UpdateManifest manifest = UpdateFeed.DownloadManifest(FeedBase, RevitContext.Revit_Version, 10000, CancellationToken.None);
                result.ManifestAvailable = true;
                result.PublishedVersion = manifest.Version;
                DateTime published;
                // An unparseable or missing date leaves PublishedUtc null; text without a zone is
                // taken as UTC.
                if (DateTime.TryParse(manifest.PublishedUtc, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out published))
                    result.PublishedUtc = published;

                // Only .dll and .exe entries decide whether an update exists; other listed files
                // are ignored here. A missing or unreadable local file counts as differing.
                bool differs = manifest.Files
                    .Where(f => f.RelativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                                f.RelativePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    .Any(f => !UpdateFeed.MatchesLocal(f, PluginFolder));
                // Never downgrade: content from an older published version is not offered.
                result.UpdateAvailable = differs && ShouldInstall(manifest.Version);

                // Everything matches on disk, but the manifest's plug-in assembly is named
                // differently from the running one, e.g. Busbar_B.dll listed while Busbar_A.dll is
                // loaded, so the on-disk build differs from the loaded one until restart.
                if (!differs && !string.Equals(manifest.PluginAssembly.RelativePath, startupFile, StringComparison.OrdinalIgnoreCase))
                    result.RestartPending = true;
            }
            catch (Exception ex)
            {
                // Any failure, including manifest parse errors, is reported through Error instead
                // of thrown.
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Snapshot of one check; BeginStartupCheck rewrites UpdateAvailable and RestartPending
        /// after a successful startup install.
        /// </summary>
        public sealed class UpdateCheckResult
        {
            public bool ManifestAvailable { get; set; }
            public bool UpdateAvailable { get; set; }
            public bool RestartPending { get; set; }
            /// <summary>False when the installation cannot be modified by this user.</summary>
            public bool CanInstall { get; set; }
            public string PublishedVersion { get; set; }
            public DateTime? PublishedUtc { get; set; }
            public string Error { get; set; }
        }
    }

    /// <summary>
    /// Compares the running assembly's product version with the stored plug-in info and deletes
    /// stale plug-in files from the machine-wide add-in folder.
    /// </summary>
    public static class VersionService
    {
        public static string CurrentVersion { get; private set; }
        public static bool IsUpdateNecessary { get; private set; }

        private static string GetAssemblyVersion()
        {
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
        }

        public static void CheckVersion()
        {
            CurrentVersion = GetAssemblyVersion();
            string plugin = PluginDataStore.CurrentPluginInfo?.AssemblyVersion;
            // Exact string comparison; with no stored version, no update is flagged.
            if (!string.IsNullOrEmpty(plugin) && CurrentVersion != plugin)
            {
                IsUpdateNecessary = true;
                return;
            }

            IsUpdateNecessary = false;
        }

        /// <summary>
        /// Requires CheckVersion first: with CurrentVersion still null, Contains throws and the
        /// outer catch ends the cleanup with nothing deleted.
        /// </summary>
        public static void CleanOldVersionFiles()
        {
            string[] patterns = { "*.dll", "*.pdb", "*.xml", "*.config" };
            try
            {
                // Machine-wide (common application data) add-in folder for this Revit version,
                // which need not be PluginFolder.
                string targetFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                                                       , "Autodesk", "Revit", "Addins", RevitContext.Revit_Version, "VELVEREN Busbar V2");

                if (!Directory.Exists(targetFolderPath))
                    return;

                var filesToDelete = new List<string>();
                foreach (var pattern in patterns)
                    filesToDelete.AddRange(Directory.GetFiles(targetFolderPath, pattern));

                string executablePath = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                foreach (var file in filesToDelete)
                {
                    string fileName = Path.GetFileName(file);
                    // Keeps the running assembly's own files, e.g. with Busbar_X running,
                    // Busbar_X.dll and Busbar_X.pdb stay.
                    bool toKeep = executablePath.Length > 0 && fileName.StartsWith(executablePath + ".", StringComparison.OrdinalIgnoreCase);
                    // Deletes only Busbar_ files that neither belong to the running assembly nor
                    // contain the current version text; a failed delete is skipped. Example: with
                    // CurrentVersion 2.3.0, Busbar_Old_2.3.0.dll stays and Busbar_Old_2.2.0.dll
                    // goes.
                    if (fileName.StartsWith("Busbar_", StringComparison.OrdinalIgnoreCase) && !toKeep && !fileName.Contains(CurrentVersion))
                    {
                        try { File.Delete(file); }
                        catch { }
                    }
                }

                // Version.zip is removed too; any error here or above is swallowed, so this method
                // never throws.
                string zipPath = Path.Combine(targetFolderPath, "Version.zip");
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
            }
            catch (Exception) { }
        }
    } // class VersionService

    /// <summary>
    /// An InvalidOperationException that carries only a message.
    /// </summary>
    internal sealed class RalPreservationException : InvalidOperationException
    {
        public RalPreservationException(string message) : base(message) { }
    }
} // namespace
