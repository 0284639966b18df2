using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Installs a downloaded release into the plug-in folder.
    ///
    /// Everything is verified against the published checksums before any file in the
    /// folder changes. Files are swapped per-file while Revit keeps whatever it already
    /// loaded, old copies are kept until the install is confirmed,
    /// and nothing is ever deleted outside the plug-in's own files.
    /// </summary>
    public static class UpdateInstaller
    {
        /// <summary>
        /// Total tries, counting the first one.
        /// </summary>
        private const int MaxAttempts = 3;

        // No single file of the release ships even close to this much.
        private const long MaxFileBytes = 512L * 1024 * 1024;

        // Suffix of a new file while it is being written.
        private const string NewFileSuffix = ".eaenew";

        /// <summary>
        /// Checks the feed and, if a newer release is published, installs it.
        /// Safe to call while Revit is running (no-update → immediate return).
        /// </summary>
        public static UpdateInstallResult Run(UpdateInstallOptions options)
        {
            var c = new Context { Options = options };
            // Trailing separators are removed so that comparisons with Path.GetDirectoryName
            // results, which carry none, match.
            c.PluginDir = Path.GetFullPath(options.PluginDir).TrimEnd('\\');
            c.Root = Path.GetDirectoryName(c.PluginDir);
            c.StateDir = Path.Combine(c.PluginDir, ".update");

            // The running assembly cannot be replaced while it runs.
            string own = typeof(UpdateInstaller).Assembly.Location;
            // Location is empty for an assembly loaded from bytes. OwnAssembly is set only when
            // the running assembly sits directly in the plug-in folder.
            if (!string.IsNullOrEmpty(own)
                && string.Equals(Path.GetDirectoryName(own), c.PluginDir, StringComparison.OrdinalIgnoreCase))
            {
                c.OwnAssembly = own;
            }

            UpdateInstallResult result;

            // Two Revit sessions can start the updater at the same moment.
            Mutex gate = null;
            bool gateOwned = false;
            try
            {
                // A "Local\" name is per logon session, and the year in the name lets different
                // Revit versions update side by side.
                gate = new Mutex(false, @"Local\VELVEREN.BusbarUpdate." + options.Year);
                // A zero timeout never blocks. AbandonedMutexException means the previous holder
                // ended without releasing the mutex, and ownership passes to this thread anyway.
                try { gateOwned = gate.WaitOne(0); }
                catch (AbandonedMutexException) { gateOwned = true; }

                if (!gateOwned)
                {
                    return new UpdateInstallResult
                    {
                        Outcome = UpdateInstallOutcome.Postponed,
                        Message = "Another Revit session is installing the update."
                    };
                }

                result = RunCore(c);
            }
            catch (OperationCanceledException)
            {
                c.Log("Cancelled. No files were changed.");
                result = new UpdateInstallResult
                {
                    Outcome = UpdateInstallOutcome.Failed,
                    Message = "The update was cancelled. No files were changed."
                };
            }
            catch (Exception ex)
            {
                c.Log("FAILED: " + ex);
                result = new UpdateInstallResult
                {
                    Outcome = UpdateInstallOutcome.Failed,
                    Message = ex.Message
                };
            }
            finally
            {
                // ReleaseMutex throws when the mutex is not owned, so it is released only after a
                // successful wait.
                if (gateOwned)
                {
                    // A failure to release is ignored so that Dispose still runs.
                    try { gate.ReleaseMutex(); } catch { }
                }
                gate?.Dispose();
            }

            // A run that finds nothing to do leaves no log entry, so repeated checks do not grow
            // the log.
            if (result.Outcome != UpdateInstallOutcome.UpToDate)
                FlushLog(c);

            return result;
        }

        /// <summary>
        /// True when this account can install updates into the directory.
        /// Used to show the "ask IT" message instead of a silent failure.
        /// </summary>
        public static bool CanModifyInstallation(string pluginDir, string userAddinRoot = null)
        {
            // Cheap filesystem checks and no network, because this can be asked again
            // while Revit stays open.
            try
            {
                pluginDir = Path.GetFullPath(pluginDir).TrimEnd('\\');
                string own = typeof(UpdateInstaller).Assembly.Location;
                // A running assembly outside the plug-in folder is not passed on as the own
                // assembly.
                if (!UpdateAddinTools.SamePath(Path.GetDirectoryName(own ?? ""), pluginDir)) own = null;
                string active = UpdateAddinTools.LocateActiveAddin(pluginDir, userAddinRoot, own);
                return CanModify(pluginDir, active);
            }
            catch { return false; }
        }

        private static bool CanModify(string pluginDir, string activeAddin)
        {
            try
            {
                // Test with a real write operation rather than ACL arithmetic.
                if (!CanCreateFileIn(pluginDir)) return false;
                // One DLL whose delete or attribute rights are denied is enough to refuse the
                // whole install.
                if (Directory.GetFiles(pluginDir, "*.dll").Any(NativeMethods.IsModifyDenied)) return false;
                // When the active manifest does not exist yet, the test is whether it could be
                // created in its folder.
                return File.Exists(activeAddin)
                    ? CanWriteFile(activeAddin)
                    : CanCreateFileIn(Path.GetDirectoryName(activeAddin));
            }
            catch { return false; }
        }

        private static bool CanWriteFile(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                { }
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
            catch { return true; }
        }

        /// <summary>Deletes leftovers from earlier updates.</summary>
        public static void CleanUpLeftovers(string pluginDir)
        {
            try
            {
                pluginDir = Path.GetFullPath(pluginDir).TrimEnd('\\');

                // Old copies of library and executable files.
                foreach (string path in FindOldVersionFiles(pluginDir, keepRunning: true))
                {
                    try { ClearReadOnly(path); File.Delete(path); } catch { }
                }

                // Backups parked for a possible manual recovery.
                foreach (string dir in FindParkedFolders(pluginDir))
                    DeleteTreeBestEffort(dir);
            }
            catch { }
        }

        /// <summary>
        /// Deletes leftovers as soon as that is possible: older versions are usually
        /// still locked while Revit is running, so what cannot be removed right away is
        /// handed to a second process that keeps retrying after Revit has exited. Returns
        /// true when such a process was scheduled.
        /// </summary>
        public static bool ScheduleLeftoverRemovalAfterExit(string pluginDir)
        {
            try
            {
                pluginDir = Path.GetFullPath(pluginDir).TrimEnd('\\');

                // Try it once right now: what nobody locks is gone here and is not
                // handed to the scheduled process at all.
                var remainingFiles = new List<string>();
                // Files that can be deleted now are gone here. Only those that throw are passed to
                // the scheduled process.
                foreach (string path in FindOldVersionFiles(pluginDir, keepRunning: false))
                {
                    try { ClearReadOnly(path); File.Delete(path); }
                    catch { remainingFiles.Add(path); }
                }

                var remainingFolders = new List<string>();
                foreach (string dir in FindParkedFolders(pluginDir))
                {
                    DeleteTreeBestEffort(dir);
                    // DeleteTreeBestEffort swallows failures, so the folder still existing is the
                    // only sign that something in it is locked.
                    if (Directory.Exists(dir)) remainingFolders.Add(dir);
                }

                // Nothing is left that could possibly be locked.
                if (remainingFiles.Count == 0 && remainingFolders.Count == 0) return false;

                // The command is interpreted by cmd.exe, so a path containing one of
                // these must not be passed in (names like "C:\Temp & co" stay untouched).
                char[] unsafeCharacters = { '"', '&', '%', '^', '!', '(', ')', '|', '<', '>' };
                // Returning false here leaves those paths for a later CleanUpLeftovers or
                // scheduling call.
                if (remainingFiles.Concat(remainingFolders).Any(p => p.IndexOfAny(unsafeCharacters) >= 0))
                    return false;

                var delete = new StringBuilder();
                foreach (string path in remainingFiles)
                    delete.Append("del /f /q \"").Append(path).Append("\" >nul 2>&1 & ");
                foreach (string dir in remainingFolders)
                    delete.Append("rd /s /q \"").Append(dir).Append("\" >nul 2>&1 & ");

                // Exit as soon as everything is gone, and give up after 90 rounds
                // with a short pause between them.
                delete.Append("(");
                foreach (string path in remainingFiles)
                    delete.Append("if not exist \"").Append(path).Append("\" ");
                foreach (string dir in remainingFolders)
                    delete.Append("if not exist \"").Append(dir).Append("\\\" ");
                // The nested "if not exist" tests reach "exit" only when every listed path is
                // gone. For one file and one folder the group reads (if not exist "a.dll" if not
                // exist "b\" exit).
                delete.Append("exit)");
                // cmd.exe expands %i on the command line itself, so the loop variable takes a
                // single percent sign. Each round waits about two seconds (three pings sent a
                // second apart), which makes 90 rounds roughly three minutes in all.
                string command = "for /l %i in (1,1,90) do ("
                                 + delete.ToString()
                                 + " & ping -n 3 127.0.0.1 >nul)";

                // /d skips any AutoRun command, and /s with the outer quotes passes the rest of
                // the line to cmd.exe exactly as built.
                var psi = new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                    "/d /s /c \"" + command + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Environment.SystemDirectory
                };
                // The process is not waited on; only the handle is released, and the loop keeps
                // running after Revit exits.
                using (Process.Start(psi)) { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Files belonging to versions of the add-in that are no longer loaded.
        private static List<string> FindOldVersionFiles(string pluginDir, bool keepRunning)
        {
            var oldFiles = new List<string>();

            // Holds file-name stems. With stem "Busbar_2024", "Busbar_2024.dll" and
            // "Busbar_2024.pdb" are kept, while "Busbar_2023.dll" is listed.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string active = UpdateAddinTools.LocateActiveAddin(pluginDir, null, null);
            string activeAssembly = File.Exists(active)
                ? UpdateAddinTools.ResolveAssemblyPath(active)
                : null;
            if (activeAssembly != null && File.Exists(activeAssembly))
                keep.Add(Path.GetFileNameWithoutExtension(activeAssembly));

            string own = typeof(UpdateInstaller).Assembly.Location;
            // With keepRunning false, the running assembly is kept only when no active manifest
            // assembly was found, so at least one stem is always protected if one is known.
            if (!string.IsNullOrEmpty(own)
                && string.Equals(Path.GetDirectoryName(own), pluginDir, StringComparison.OrdinalIgnoreCase)
                && (keepRunning || keep.Count == 0))
            {
                keep.Add(Path.GetFileNameWithoutExtension(own));
            }

            // When no assembly to keep can be determined, nothing is listed. An unresolved
            // manifest therefore never leads to deleting every Busbar_ file.
            if (keep.Count == 0) return oldFiles;

            string[] candidateExtensions = { ".dll", ".pdb", ".xml", ".config", ".json" };
            foreach (string path in Directory.GetFiles(pluginDir, "Busbar_*"))
            {
                string name = Path.GetFileName(path);
                if (!candidateExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)) continue;
                if (keep.Any(id => name.StartsWith(id + ".", StringComparison.OrdinalIgnoreCase))) continue;
                oldFiles.Add(path);
            }

            return oldFiles;
        }

        // Folders the updater parked aside (".update\backup-*").
        private static List<string> FindParkedFolders(string pluginDir)
        {
            string parentDir = Path.Combine(pluginDir, ".update");
            if (!Directory.Exists(parentDir)) return new List<string>();
            return Directory.GetDirectories(parentDir, "backup-*").ToList();
        }

        /// <summary>
        /// Gets rid of Autodesk's duplicate-manifest message by moving every manifest
        /// except the working one into its disabled folder.
        ///
        /// "Duplicate registered applications were found" is raised when the same
        /// client id exists under both the user and the machine manifest folder, or
        /// under more than one year folder.
        /// </summary>
        public static int RepairDuplicateManifests(string pluginDir, string userAddinRoot,
                                                   string machineAddinRoot = null)
        {
            var c = new Context { Options = new UpdateInstallOptions() };
            int disabled = 0;
            try
            {
                c.PluginDir = Path.GetFullPath(pluginDir).TrimEnd('\\');
                c.Root = Path.GetDirectoryName(c.PluginDir);
                c.StateDir = Path.Combine(c.PluginDir, ".update");

                string own = typeof(UpdateInstaller).Assembly.Location;
                string user = NormalizeFolder(userAddinRoot);
                string machine = NormalizeFolder(machineAddinRoot);

                // 1. Duplicates in the folder that holds the plug-in, and in the
                //    machine folder when that is a different one.
                disabled += UpdateAddinTools.RepairDuplicates(c.Root, own, c.Log).Count;
                // The machine folder is repaired separately only when it differs from both the
                // plug-in's parent and the user folder, so no folder is processed twice.
                if (machine != null && !SameFolder(machine, c.Root) && !SameFolder(machine, user))
                    disabled += UpdateAddinTools.RepairDuplicates(machine, own, c.Log).Count;

                // 2. The per-user folder against the folder the plug-in runs from.
                bool userIsOwn = user != null && string.Equals(user, c.Root, StringComparison.OrdinalIgnoreCase);
                if (user != null && !userIsOwn)
                {
                    string active = UpdateAddinTools.LocateActiveAddin(c.PluginDir, user, own);
                    if (File.Exists(active) && !SameFolder(Path.GetDirectoryName(active), user))
                    {
                        // The live manifest is elsewhere: disable the per-user copies
                        // and remove the binaries no manifest points at any more.
                        disabled += UpdateAddinTools.DisableDuplicates(user, null, c.Log).Count;
                        RemoveDeadUserBinaries(c, user);
                    }
                }
                else if (userIsOwn && machine != null && !string.Equals(machine, user, StringComparison.OrdinalIgnoreCase))
                {
                    // When the machine folder holds a live manifest, it wins over the
                    // per-user copy.
                    disabled += UpdateAddinTools.RepairDuplicates(machine, own, c.Log).Count;
                    // A non-null keeper means the machine folder holds a live manifest. Only then
                    // are the per-user copies disabled.
                    if (UpdateAddinTools.ChooseKeeper(UpdateAddinTools.FindAll(machine), own) != null)
                        disabled += UpdateAddinTools.DisableDuplicates(user, null, c.Log).Count;
                }

                // 3. Other year folders that carry the plug-in's client ID: the folder
                //    Autodesk actually loads from keeps its manifest.
                disabled += RepairOtherYears(c, user, machine);
            }
            catch (Exception ex)
            {
                c.Log("Duplicate manifest check failed: " + ex.Message);
            }

            if (c.LogLines.Count > 0 && c.StateDir != null) FlushLog(c);
            return disabled;
        }

        private static int RepairOtherYears(Context c, string userRoot, string machineRoot)
        {
            int disabled = 0;
            string userBase = userRoot == null ? null : Path.GetDirectoryName(userRoot);
            bool machine = UpdateAddinTools.IsMachineInstallation(c.PluginDir);

            // Possible bases: the real installation folder, and - for a machine
            // installation - the per-machine folders that Revit may still be reading
            // manifests from.
            var bases = new List<string>();
            if (machineRoot != null) bases.Add(Path.GetDirectoryName(machineRoot));
            if (machine)
            {
                // Only the parent of each returned root is used as a base.
                bases.Add(Path.GetDirectoryName(UpdateAddinTools.ProgramDataAddinRoot("0")));
                bases.Add(Path.GetDirectoryName(UpdateAddinTools.MachineAddinRoot("9999")));
            }
            bases = bases.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase)
                         .ToList();

            var years = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string bse in bases.Concat(new[] { userBase }))
            {
                if (bse == null || !Directory.Exists(bse)) continue;
                foreach (string dir in Directory.GetDirectories(bse))
                {
                    string name = Path.GetFileName(dir);
                    // Accepts only four-digit names starting with "20", such as "2024". "Addins"
                    // and "19" are skipped.
                    if (name.Length == 4 && name.StartsWith("20", StringComparison.Ordinal)
                        && name.All(char.IsDigit)) years.Add(name);
                }
            }

            foreach (string year in years)
            {
                try
                {
                    // The folders Revit reads this year's manifests from.
                    var hosts = bases.Select(b => Path.Combine(b, year)).ToList();
                    string userHost = userBase == null ? null : Path.Combine(userBase, year);
                    if (userHost != null) hosts.Add(userHost);

                    foreach (string host in hosts)
                    {
                        // Never touch our own folder or the folders stated by Revit.
                        if (SameFolder(host, c.Root) || SameFolder(host, machineRoot) || SameFolder(host, userRoot)) continue;
                        disabled += UpdateAddinTools.RepairDuplicates(host, null, c.Log).Count;
                    }

                    // Machine installation: the per-user year folder is the duplicate, and
                    // only if the machine folder actually holds a live manifest.
                    string machineHost = machine
                        ? UpdateAddinTools.MachineAddinRoot(year)
                        : (machineRoot == null ? null : Path.Combine(Path.GetDirectoryName(machineRoot), year));
                    // The per-user year folder is disabled only when it is not a folder Revit
                    // reported or the plug-in's own folder, and only when the machine folder for
                    // that year has a live manifest.
                    if (userHost != null && machineHost != null
                        && !SameFolder(userHost, userRoot) && !SameFolder(userHost, c.Root)
                        && !SameFolder(machineHost, c.Root)
                        && UpdateAddinTools.ChooseKeeper(UpdateAddinTools.FindAll(machineHost), null) != null)
                    {
                        disabled += UpdateAddinTools.DisableDuplicates(userHost, null, c.Log).Count;
                    }
                }
                catch (Exception ex)
                {
                    c.Log("Duplicate manifest check for Revit " + year + " failed: " + ex.Message);
                }
            }

            return disabled;
        }

        private static bool SameFolder(string a, string b)
        {
            return a != null && b != null
                && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        // --------------------------------------------------------------------

        private static UpdateInstallResult RunCore(Context c)
        {
            UpdateInstallOptions o = c.Options;
            if (!Directory.Exists(c.PluginDir))
                throw new DirectoryNotFoundException("The add-in folder was not found: " + c.PluginDir);

            c.Log("---- Update started. Revit " + o.Year + ", target " + c.PluginDir);
            c.Report("Checking for updates…", -1);

            // 30,000 ms timeout per attempt, with up to three attempts.
            UpdateManifest manifest = WithRetries(c,
                "the update manifest", () =>
                    UpdateFeed.DownloadManifest(o.FeedBase, o.Year, 30000, o.Cancel));

            c.Log($"Manifest: version {manifest.Version}, published {manifest.PublishedUtc}, build {manifest.BuildId}, {manifest.Files.Count} files.");

            // ------------------------------------------------------------- plan
            var toDownload = new List<UpdateManifestFile>();
            foreach (UpdateManifestFile f in manifest.Files)
            {
                o.Cancel.ThrowIfCancellationRequested();

                // Never write outside the folder, whatever the manifest contains.
                SafeCombine(c.PluginDir, f.RelativePath);

                // Files whose local copy already matches are not downloaded again.
                if (!UpdateFeed.MatchesLocal(f, c.PluginDir))
                    toDownload.Add(f);
            }

            List<string> stale = FindStaleFiles(c, manifest);

            c.ActiveAddin = UpdateAddinTools.LocateActiveAddin(c.PluginDir, o.UserAddinRoot, c.OwnAssembly);
            c.AddinFolder = Path.GetDirectoryName(c.ActiveAddin);
            string canonicalAddin = c.ActiveAddin;
            string addinWrite = DecideAddinContent(c, manifest, canonicalAddin);
            List<string> duplicates = UpdateAddinTools.FindDuplicates(c.AddinFolder, canonicalAddin);

            c.Log($"Plan: {toDownload.Count} file(s) to download, {stale.Count} stale file(s), add-in manifest {(addinWrite != null ? "will be written" : "is fine")}, {duplicates.Count} duplicate manifest(s).");

            // Up to date only when all four lists are empty. The blocked mark is still cleared on
            // that path.
            if (toDownload.Count == 0 && stale.Count == 0 && addinWrite == null && duplicates.Count == 0)
            {
                UnblockAll(c, canonicalAddin);
                return new UpdateInstallResult
                {
                    Outcome = UpdateInstallOutcome.UpToDate,
                    Version = manifest.Version,
                    Message = "VELVEREN Busbar Plug-In is already up to date."
                };
            }

            // ------------------------------------------------------ permissions
            // The add-in may be installed with administrator rights while the daily
            // user is not an administrator. Say so up front instead of failing halfway.
            if (!CanModify(c.PluginDir, canonicalAddin))
            {
                c.Log("This Windows account is not allowed to change the add-in files. Nothing was changed.");
                return new UpdateInstallResult
                {
                    Outcome = UpdateInstallOutcome.NoPermission,
                    Version = manifest.Version,
                    Message = "This Windows account is not allowed to change the add-in files."
                };
            }

            // ---------------------------------------------- shared components
            // Libraries other than the plug-in assembly may be held open by another
            // Revit session and can only be replaced when no other session runs.
            var sharedChanges = toDownload.Where(f => IsSharedComponentChange(c, f)).ToList();
            // Tests can supply OtherSessionsRunning through the options; otherwise the process
            // list is checked.
            if (sharedChanges.Count > 0)
            {
                bool others = o.OtherSessionsRunning != null
                    ? o.OtherSessionsRunning()
                    : OtherSessionsRunning();
                if (others)
                {
                    c.Log("Postponed: shared component " + sharedChanges[0].RelativePath
                          + " changes and another Revit session is running.");
                    return new UpdateInstallResult
                    {
                        Outcome = UpdateInstallOutcome.Postponed,
                        Version = manifest.Version,
                        Message = "The update also replaces shared components and another Revit "
                                  + "session is open. It will be installed the next time Revit "
                                  + "starts on its own."
                    };
                }

                // Load the current copies into this session before they are replaced.
                foreach (UpdateManifestFile f in sharedChanges)
                    Preload(c, Path.Combine(c.PluginDir, f.RelativePath));
            }

            // -------------------------------------------------- download + verify
            // Nothing is written to the plug-in folder before EVERY file has arrived
            // and matched its checksum.
            var writes = new List<PendingWrite>();
            long totalBytes = toDownload.Sum(f => f.Size);
            long readSoFar = 0;
            for (int i = 0; i < toDownload.Count; i++)
            {
                UpdateManifestFile f = toDownload[i];
                long baseBytes = readSoFar;
                string label = string.Format("Downloading the update… ({0} of {1})", i + 1, toDownload.Count);
                // With a total of 0 bytes no percentage is computed; -1 is passed instead, which
                // avoids dividing by zero.
                c.Report(label, totalBytes > 0
                    ? (int)(baseBytes * 100 / totalBytes)
                    : -1);

                byte[] bytes = DownloadVerified(c, f, delegate(long read)
                {
                    // Example: total 200 bytes, 50 already done and 30 read now gives 40%.
                    // Math.Min caps the value at 100 if more bytes are reported than declared.
                    if (totalBytes > 0)
                        c.Report(label, (int)Math.Min(100, ((baseBytes + read) * 100) / totalBytes));
                });
                // The declared size is added, not the bytes read; the two are equal once the
                // length check has passed.
                readSoFar += f.Size;

                writes.Add(new PendingWrite
                {
                    Target = SafeCombine(c.PluginDir, f.RelativePath),
                    BackupName = Path.Combine("files", f.RelativePath),
                    Bytes = bytes,
                    Display = f.RelativePath
                });
            }

            if (addinWrite != null)
            {
                writes.Add(new PendingWrite
                {
                    Target = canonicalAddin,
                    InPlace = true,
                    BackupName = Path.Combine("addin", Path.GetFileName(canonicalAddin)),
                    Bytes = new UTF8Encoding(false).GetBytes(addinWrite),
                    Display = Path.GetFileName(canonicalAddin)
                });
            }

            c.Log($"Downloaded and verified {toDownload.Count} file(s), {totalBytes} bytes.");

            // This is the last cancellation point. Apply and everything after it run without
            // checking the token, so a cancel only ever arrives before any file changes.
            o.Cancel.ThrowIfCancellationRequested();
            c.Report("Installing the update…", -1);

            // -------------------------------------------------------- install
            Apply(c, writes);
            // Stale files are deleted only after every write succeeded. A failed Apply throws
            // first and leaves them in place.
            DeleteStaleFiles(c, stale);

            // Exactly one manifest may remain and it must be the canonical one.
            UpdateAddinTools.DisableDuplicates(c.AddinFolder, canonicalAddin, c.Log);

            // The per-user folder must not shadow the installation this updater just
            // wrote.
            CleanUserFolder(c, canonicalAddin);

            int unblocked = UnblockAll(c, canonicalAddin);
            if (unblocked > 0) c.Log("Removed the 'blocked' mark from " + unblocked + " file(s).");

            // The record is written last, so installed.json lists files only after a completed
            // install. FindStaleFiles reads that list on the next run.
            WriteState(c, manifest);
            c.Log("Update finished: version " + manifest.Version + ". It loads the next time Revit starts.");

            return new UpdateInstallResult
            {
                Outcome = UpdateInstallOutcome.Installed,
                Version = manifest.Version,
                Message = "VELVEREN Busbar Plug-In was updated" +
                          (string.IsNullOrEmpty(manifest.Version)
                              ? "."
                              : " to version " + manifest.Version + ".")
            };
        }

        private static byte[] DownloadVerified(Context c, UpdateManifestFile file, Action<long> progress)
        {
            // The declared size is checked before downloading. The limit is 512 MiB, that is
            // 536,870,912 bytes.
            if (file.Size > MaxFileBytes)
                throw new InvalidDataException(file.RelativePath + " is larger than the updater accepts.");

            Uri uri = UpdateFeed.FileUri(c.Options.FeedBase, c.Options.Year, file.RelativePath);
            return WithRetries(c, file.RelativePath, delegate()
            {
                byte[] bytes = UpdateFeed.Fetch(uri, file.Size, 30000, progress, c.Options.Cancel);

                // Length is checked before hashing, so a short or overlong body fails without
                // computing a checksum.
                if (bytes.Length != file.Size)
                    throw new InvalidDataException(string.Format(
                        "{0}: expected {1} bytes but received {2}.",
                        file.RelativePath, file.Size, bytes.Length));

                // Hex digests are compared case-insensitively, so "AB12" and "ab12" match.
                if (!string.Equals(UpdateFeed.Sha256Of(bytes), file.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(file.RelativePath +
                                                   ": the downloaded file does not match the published checksum.");
                return bytes;
            });
        }

        private static T WithRetries<T>(Context c, string what, Func<T> action)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                c.Options.Cancel.ThrowIfCancellationRequested();
                try
                {
                    return action();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    last = ex;
                    c.Log("Attempt " + attempt + " for " + what + " failed: " + ex.Message);
                    if (attempt < MaxAttempts)
                    {
                        // WaitOne returns true when cancellation is signalled, which ends the wait
                        // early. The pauses are 2 s after the first failure and 4 s after the
                        // second; the last attempt is not followed by a pause.
                        if (c.Options.Cancel.WaitHandle.WaitOne(2000 * attempt))
                            c.Options.Cancel.ThrowIfCancellationRequested();
                    }
                }
            }
            // The same message is used for the manifest and for single files; "what" names which
            // one failed.
            throw new IOException("Could not download " + what + ". " + (last != null ? last.Message : ""), last);
        }

        // Files left behind by earlier releases. Only ones the app itself created.
        private static List<string> FindStaleFiles(Context c, UpdateManifest manifest)
        {
            var stale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // What the previous install put there that the new release no longer ships.
            foreach (string relative in ReadPreviousFileList(c))
            {
                string rel = UpdateManifest.NormalizeRelativePath(relative);
                if (rel == null) continue;
                // A previously installed entry is stale only when the new release no longer ships
                // it and it still exists on disk.
                if (manifest.Contains(rel)) continue;
                if (File.Exists(Path.Combine(c.PluginDir, rel))) stale.Add(rel);
            }

            // Loose files this add-in put into the folder that the new release no
            // longer ships. The match is deliberately specific (this add-in's file-name
            // pattern), so nothing belonging to Revit or another product is touched.
            string[] candidateExtensions = { ".dll", ".pdb", ".xml", ".config", ".json" };
            foreach (string path in Directory.GetFiles(c.PluginDir))
            {
                string name = Path.GetFileName(path);
                string ext = Path.GetExtension(name);

                bool busbarBinary = name.StartsWith("Busbar_", StringComparison.OrdinalIgnoreCase)
                                    && candidateExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)
                                    && !manifest.Contains(name);

                bool staleManifest = ext.Equals(".addin", StringComparison.OrdinalIgnoreCase);

                bool littering = name.Equals("Version.zip", StringComparison.OrdinalIgnoreCase)
                                 || name.Equals("VELVEREN.BusbarUpdater.exe", StringComparison.OrdinalIgnoreCase)
                                 || name.IndexOf(".eaeold", StringComparison.OrdinalIgnoreCase) >= 0
                                 // Leftovers of an interrupted run.
                                 || name.EndsWith(NewFileSuffix, StringComparison.OrdinalIgnoreCase);

                if (busbarBinary || staleManifest || littering) stale.Add(name);
            }

            // Never delete what is being used right now.
            if (c.OwnAssembly != null) stale.Remove(Path.GetFileName(c.OwnAssembly));

            return stale.ToList();
        }

        private static string DecideAddinContent(Context c, UpdateManifest manifest, string activeAddin)
        {
            string installedText = UpdateAddinTools.ReadText(activeAddin);
            string desired = null;

            if (!string.IsNullOrWhiteSpace(manifest.AddinContent))
            {
                string problem;
                if (UpdateAddinTools.IsValidContent(manifest.AddinContent, manifest, out problem))
                    desired = manifest.AddinContent;
                else
                    c.Log("WARNING: the add-in manifest content in the update manifest was ignored (" + problem + ").");
            }

            // Without usable content from the feed, the installed manifest text is adapted
            // instead.
            if (desired == null) desired = installedText;

            string assemblyText = UpdateAddinTools.AssemblyTextFor(activeAddin, c.PluginDir,
                manifest.PluginAssembly.RelativePath);
            string fixedText = UpdateAddinTools.SetAssembly(desired, assemblyText);

            if (fixedText == null)
                throw new InvalidDataException("The release contains no usable add-in manifest and the installed one could not be adapted.");

            // Null means the installed manifest already matches and nothing is written.
            return UpdateAddinTools.SameContent(installedText, fixedText) ? null : fixedText;
        }

        private static bool IsSharedComponentChange(Context c, UpdateManifestFile file)
        {
            string current = Path.Combine(c.PluginDir, file.RelativePath);
            // A file that does not exist yet cannot be held open by another session, so it never
            // forces a postponement.
            if (!File.Exists(current)) return false;

            string ext = Path.GetExtension(current);
            if (!ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)) return false;

            // The plug-in assembly is excluded; only other DLLs and EXEs count as shared.
            return !UpdateManifest.IsPluginAssemblyName(file.RelativePath);
        }

        // True when another Revit session of the same version is running.
        private static bool OtherSessionsRunning()
        {
            try
            {
                using (Process self = Process.GetCurrentProcess())
                {
                    // Comparing full executable paths means Revit installs of other versions,
                    // which run from other folders, do not count.
                    string exe = self.MainModule.FileName;
                    foreach (Process p in Process.GetProcessesByName(self.ProcessName))
                    {
                        using (p)
                        {
                            if (p.Id == self.Id) continue;
                            try
                            {
                                if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }
                            catch
                            {
                                // Cannot tell: assume the worst, wait for the next start.
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch { return true; }
        }

        // Loads the current copy of a file into this session before it is replaced.
        private static void Preload(Context c, string path)
        {
            try
            {
                // GetAssemblyName throws BadImageFormatException for a file that is not a managed
                // assembly, which routes native DLLs to LoadLibrary.
                System.Reflection.AssemblyName.GetAssemblyName(path);
                System.Reflection.Assembly.LoadFrom(path);
                c.Log("Loaded the current " + Path.GetFileName(path) + " before replacing it.");
            }
            catch (BadImageFormatException)
            {
                // Native DLL.
                if (NativeMethods.LoadLibrary(path) != IntPtr.Zero)
                    c.Log("Loaded the current native " + Path.GetFileName(path) + " before replacing it.");
            }
            catch (Exception ex)
            {
                c.Log("Could not pre-load " + Path.GetFileName(path) + ": " + ex.Message);
            }
        }

        // --------------------------------------------------------------------

        // One file that has arrived and been verified.
        private sealed class PendingWrite
        {
            public string Target;      // where it belongs in the plug-in folder
            public string BackupName;  // relative name inside the backup folder
            public bool InPlace;       // rewrite in place (the canonical .addin manifest)
            public byte[] Bytes;
            public string Display;
        }


        // Writes every new file and parks every old one. Either the whole set is in
        // place afterwards or the previous version is restored.
        private static void Apply(Context c, List<PendingWrite> writes)
        {
            // Tick count keeps the folder name unique per run, and the "backup-" prefix is what
            // FindParkedFolders looks for.
            string backupDir = Path.Combine(c.StateDir, "backup-" + DateTime.UtcNow.Ticks);

            var moved = new List<KeyValuePair<string, string>>();   // target -> backup
            var created = new List<string>();                       // new files, for rollback
            var inPlace = new List<KeyValuePair<string, byte[]>>(); // in-place rewrite -> old content

            try
            {
                foreach (PendingWrite w in writes)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(w.Target));

                    // The canonical manifest is rewritten in place rather than moved aside. Its
                    // old bytes are kept in memory for rollback.
                    if (w.InPlace && File.Exists(w.Target))
                    {
                        ClearReadOnly(w.Target);
                        byte[] old = File.ReadAllBytes(w.Target);
                        File.WriteAllBytes(w.Target, w.Bytes);
                        inPlace.Add(new KeyValuePair<string, byte[]>(w.Target, old));
                        c.Log("Installed " + w.Display);
                        continue;
                    }

                    if (File.Exists(w.Target))
                    {
                        ClearReadOnly(w.Target);
                        string backup = Path.Combine(backupDir, w.BackupName);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        File.Move(w.Target, backup);
                        moved.Add(new KeyValuePair<string, string>(w.Target, backup));
                    }

                    // Writing under a temporary name and then renaming it means the target name
                    // never holds a partly written file.
                    string temp = w.Target + NewFileSuffix;
                    // The temporary name is recorded before writing, so a partial temp file is
                    // also deleted on rollback.
                    created.Add(temp);
                    File.WriteAllBytes(temp, w.Bytes);
                    File.Move(temp, w.Target);
                    created.Add(w.Target);
                    c.Log("Installed " + w.Display);
                }
            }
            catch (Exception ex)
            {
                c.Log("Install failed (" + ex.Message + "). Restoring the previous files.");
                // Rollback runs in three passes: in-place rewrites are restored, new files are
                // deleted, and parked originals are moved back. Each pass goes newest first.
                foreach (KeyValuePair<string, byte[]> pair in inPlace.AsEnumerable().Reverse())
                {
                    try { File.WriteAllBytes(pair.Key, pair.Value); }
                    catch (Exception e2) { c.Log("WARNING: could not restore " + pair.Key + ": " + e2.Message); }
                }
                foreach (string p in created.AsEnumerable().Reverse())
                {
                    try { if (File.Exists(p)) File.Delete(p); } catch { }
                }
                foreach (KeyValuePair<string, string> pair in moved.AsEnumerable().Reverse())
                {
                    try
                    {
                        // A new file may already sit under the target name, so it is removed
                        // before the original is moved back.
                        if (File.Exists(pair.Key)) File.Delete(pair.Key);
                        File.Move(pair.Value, pair.Key);
                    }
                    catch (Exception e2) { c.Log("WARNING: could not restore " + pair.Key + " from " + pair.Value + ": " + e2.Message); }
                }
                DeleteTreeBestEffort(backupDir);
                throw new IOException("The update could not be installed and the previous version was restored. " + ex.Message, ex);
            }

            // Files that are still locked stay behind. FindParkedFolders later finds their
            // "backup-*" folder for clean-up.
            DeleteTreeBestEffort(backupDir);
        }

        private static void DeleteStaleFiles(Context c, List<string> stale)
        {
            foreach (string relative in stale)
            {
                try
                {
                    string path = SafeCombine(c.PluginDir, relative);
                    if (!File.Exists(path)) continue;
                    ClearReadOnly(path);
                    File.Delete(path);
                    c.Log("Removed old file " + relative);
                }
                catch (Exception ex)
                {
                    // Still loaded by this very session: remove on a later run.
                    c.Log("Old file " + relative + " is still in use (" + ex.Message + "); it will be removed later.");
                }
            }
        }

        /// <summary>
        /// The installation in the plug-in folder is now the single source of truth.
        /// A manifest left in the per-user folder that names the same client ID causes
        /// Autodesk's "Duplicate registered applications were found" message.
        ///
        /// Disables every manifest in that folder and removes the plug-in's own
        /// binaries from it once no manifest points at them any more. Files owned by
        /// another product are never touched.
        /// </summary>
        private static void CleanUserFolder(Context c, string canonicalAddin)
        {
            try
            {
                string userRoot = c.Options.UserAddinRoot;
                if (string.IsNullOrEmpty(userRoot)) return;

                userRoot = Path.GetFullPath(userRoot).TrimEnd('\\');

                // The folder IS the working copy: hands off entirely.
                if (string.Equals(userRoot, c.Root, StringComparison.OrdinalIgnoreCase))
                    return;
                // ... and so is the folder that holds the canonical manifest itself.
                if (SameFolder(userRoot, Path.GetDirectoryName(canonicalAddin)))
                    return;

                // Only when the canonical manifest points at an existing assembly;
                // anything removed here would otherwise be missing for the next startup.
                if (UpdateAddinTools.ResolveAssemblyPath(canonicalAddin) == null)
                    return;

                // Safe to call on a folder without any manifests: the repair simply
                // finds nothing.
                UpdateAddinTools.DisableDuplicates(userRoot, null, c.Log);
                RemoveDeadUserBinaries(c, userRoot);
            }
            catch (Exception ex)
            {
                c.Log("Per-user clean-up failed: " + ex.Message);
            }
        }

        // Removes the plug-in's own binaries from the per-user folder once no manifest
        // there points at them any more.
        private static void RemoveDeadUserBinaries(Context c, string userRoot)
        {
            if (string.Equals(userRoot, c.Root, StringComparison.OrdinalIgnoreCase)) return;

            // Do not touch anything while some manifest still points at this folder.
            if (UpdateAddinTools.FindAll(userRoot).Count > 0) return;

            string dir = Path.Combine(userRoot, "VELVEREN Busbar V2");
            if (!Directory.Exists(dir)) return;

            foreach (string path in Directory.GetFiles(dir, "Busbar_*"))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Only .dll, .pdb and .config files named Busbar_* are removed; other files in the
                // folder stay.
                if (ext != ".dll" && ext != ".pdb" && ext != ".config") continue;
                try
                {
                    File.Delete(path);
                    c.Log("Removed old per-user file " + path);
                }
                catch (Exception ex)
                {
                    c.Log("Could not remove old per-user file " + path + " (" + ex.Message + "); it is no longer used.");
                }
            }
        }


        // Clears the "this file came from the internet" mark Explorer puts on downloads.
        private static int UnblockAll(Context c, string canonicalAddin)
        {
            int n = 0;
            try
            {
                if (File.Exists(canonicalAddin) && NativeMethods.Unblock(canonicalAddin)) n++;

                var stack = new Stack<string>();
                stack.Push(c.PluginDir);
                while (stack.Count > 0)
                {
                    string dir = stack.Pop();
                    foreach (string f in Directory.GetFiles(dir))
                        if (NativeMethods.Unblock(f)) n++;
                    foreach (string d in Directory.GetDirectories(dir))
                    {
                        string name = Path.GetFileName(d);
                        // Only the top-level .webview2 and .update folders are skipped; folders
                        // with those names deeper down are still walked.
                        if (dir == c.PluginDir && (name.Equals(".webview2", StringComparison.OrdinalIgnoreCase)
                            || name.Equals(".update", StringComparison.OrdinalIgnoreCase))) continue;
                        stack.Push(d);
                    }
                }
            }
            catch (Exception ex) { c.Log("WARNING: unblocking files stopped early: " + ex.Message); }
            return n;
        }

        // --------------------------------------------------------------------

        private static IEnumerable<string> ReadPreviousFileList(Context c)
        {
            var names = new List<string>();
            try
            {
                string state = Path.Combine(c.StateDir, "installed.json");
                if (!File.Exists(state)) return names;
                var json = JObject.Parse(File.ReadAllText(state));
                var files = json["files"] as JArray;
                // Null entries are skipped.
                if (files != null) names.AddRange(files.Select(f => (string)f).Where(f => f != null));
            }
            catch (Exception ex) { c.Log("The previous install record could not be read: " + ex.Message); }
            return names;
        }

        private static void WriteState(Context c, UpdateManifest manifest)
        {
            try
            {
                Directory.CreateDirectory(c.StateDir);
                var json = new JObject
                {
                    ["version"] = manifest.Version,
                    ["publishedUtc"] = manifest.PublishedUtc,
                    ["buildId"] = manifest.BuildId,
                    ["installedUtc"] = DateTime.UtcNow.ToString("o"),
                    ["files"] = new JArray(manifest.Files.Select(f => f.RelativePath))
                };
                File.WriteAllText(Path.Combine(c.StateDir, "installed.json"), json.ToString(),
                    new UTF8Encoding(false));
            }
            catch (Exception ex) { c.Log("WARNING: the install record could not be written: " + ex.Message); }
        }

        // Appends this run's log to the update log in the state folder; the log
        // starts over once it grows beyond 512 KB.
        private static void FlushLog(Context c)
        {
            try
            {
                Directory.CreateDirectory(c.StateDir);
                string path = Path.Combine(c.StateDir, "update.log");
                var info = new FileInfo(path);
                // Once the log exceeds 524,288 bytes it is deleted whole, not trimmed, and this
                // run's lines start the new file.
                if (info.Exists && info.Length > 512 * 1024) info.Delete();
                File.AppendAllLines(path, c.LogLines, Encoding.UTF8);
            }
            catch { }
        }

        // --------------------------------------------------------------------

        private static string NormalizeFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return null;
            // Paths that cannot be resolved yield null and are treated as not given.
            try { return Path.GetFullPath(folder).TrimEnd('\\'); }
            catch { return null; }
        }

        private static string SafeCombine(string baseDir, string relative)
        {
            string full = Path.GetFullPath(Path.Combine(baseDir, relative));
            // The trailing separator in the prefix stops "C:\Plug" from accepting
            // "C:\Plugin2\x.dll". A relative path of "" or "." resolves to the folder itself and
            // is rejected as well.
            if (!full.StartsWith(baseDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Refusing to touch a path outside the add-in folder: " + relative);
            return full;
        }

        private static bool CanCreateFileIn(string directory)
        {
            // The GUID keeps the probe name unique. DeleteOnClose removes the file when the stream
            // closes.
            string probe = Path.Combine(directory, ".velveren-write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                // CreateNew fails if the name already exists, so an existing file is never
                // mistaken for a successful write.
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                { }
                return true;
            }
            catch { return false; }
        }

        private static void ClearReadOnly(string path)
        {
            try
            {
                FileAttributes attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }
            catch { }
        }

        private static void DeleteTreeBestEffort(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Files go first, then folders longest path first. A child path is always longer
                // than its parent, and Directory.Delete without recursion needs the folder to be
                // empty.
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(f); } catch { }
                }
                foreach (string d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories)
                                              .OrderByDescending(d => d.Length))
                {
                    try { Directory.Delete(d); } catch { }
                }
                try { Directory.Delete(dir); } catch { }
            }
            catch { }
        }

        // --------------------------------------------------------------------

        private sealed class Context
        {
            /// <summary>
            /// Paths and the log for one run. LogLines are written out only by FlushLog.
            /// </summary>
            public UpdateInstallOptions Options;
            public string Root;
            public string ActiveAddin;
            public string AddinFolder;
            public string PluginDir;
            public string StateDir;
            public string OwnAssembly;
            public List<string> LogLines = new List<string>();

            public void Log(string message)
            {
                // Timestamps use local time.
                LogLines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message);
            }

            public void Report(string message, int percent)
            {
                // Exceptions from the progress callback are swallowed so a UI failure cannot abort
                // an install.
                try { if (Options.Progress != null) Options.Progress(message, percent); } catch { }
            }
        }

        private static class NativeMethods
        {
            private const uint DELETE = 0x00010000;
            private const uint FILE_WRITE_ATTRIBUTES = 0x00000100;
            private const uint FILE_SHARE_ALL = 0x7;
            private const uint OPEN_EXISTING = 3;
            private const int ERROR_ACCESS_DENIED = 5;

            // Deleting the ":Zone.Identifier" stream removes the mark that a file
            // came from the internet.
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool DeleteFile(string lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibrary(string lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess,
                uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
                uint dwFlagsAndAttributes, IntPtr hTemplateFile);

            // Whether this account is denied the delete and attribute rights that
            // replacing the file needs.
            public static bool IsModifyDenied(string path)
            {
                try
                {
                    using (SafeFileHandle handle = CreateFile(path,
                               DELETE | FILE_WRITE_ATTRIBUTES,
                               FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                    {
                        // Only access denied counts as denied. A missing file or a sharing
                        // violation returns false, and the handle is disposed even when invalid.
                        return handle.IsInvalid && Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED;
                    }
                }
                catch { return false; }
            }

            public static bool Unblock(string path)
            {
                // The \\?\ prefix passes the path unparsed, so the path must already be full.
                // DeleteFile returns false when there is no such stream.
                try { return DeleteFile(@"\\?\" + path + ":Zone.Identifier"); }
                catch { return false; }
            }
        }
    }
}
