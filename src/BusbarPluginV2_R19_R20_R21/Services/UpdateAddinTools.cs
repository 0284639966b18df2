/*
 * Finds, checks and rewrites the Revit .addin manifests that load this plug-in, and removes
 * duplicate manifests that would load it twice. A manifest counts as ours when an AddIn entry
 * carries the fixed AddInId or points to an assembly under the product folder. Classify labels a
 * whole manifest as not ours, ours or mixed. FindAll, LocateActiveAddin and ChooseKeeper use that
 * label to pick one manifest, preferring one that loads the running assembly. DisableDuplicates
 * and RepairDuplicates then delete the other fully owned manifests and strip only our entries from
 * mixed ones, keeping a one-time backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Pure (no Revit API) helpers for locating and correcting the host Revit's .addin manifest.
    /// </summary>
    internal static class UpdateAddinTools
    {
        /// <summary>
        /// The product folder name is matched textually in IsOurEntry and written into relative
        /// Assembly paths by AssemblyTextFor.
        /// </summary>
        public const string ProductFolderName = "VELVEREN Busbar V2";
        public const string AddinFileName = "BusbarPlugin.addin";
        public const string AddInId = "d57d26f0-89be-4ae9-83af-c0814136cee9";

        /// <summary>
        /// The versioned name is used only when the folder ends in a four-digit year starting with
        /// "20". For example, ...\Addins\2024\ trims to "2024" and gives "BusbarPlugin_R24.addin".
        /// A null folder or a name like "Addins" falls back to "BusbarPlugin.addin".
        /// </summary>
        public static string StandardAddinName(string addinFolder)
        {
            string year = Path.GetFileName((addinFolder ?? "").TrimEnd('\\'));
            return year.Length == 4 && year.StartsWith("20", StringComparison.Ordinal) && year.All(char.IsDigit)
                ? "BusbarPlugin_R" + year.Substring(2) + ".addin"
                : AddinFileName;
        }
        /// <summary>
        /// Used as a tie-breaker: 0 for the versioned name matching the manifest's own folder, 1
        /// for the generic name, 2 for any other name.
        /// </summary>
        private static int NameRank(string file)
        {
            string name = Path.GetFileName(file);
            if (string.Equals(name, StandardAddinName(Path.GetDirectoryName(file)), StringComparison.OrdinalIgnoreCase))
                return 0;
            return string.Equals(name, AddinFileName, StringComparison.OrdinalIgnoreCase) ? 1 : 2;
        }
        /// <summary>
        /// An unparsable year leaves y at 0 and selects ProgramData. For example, "2027" maps to
        /// Program Files\Autodesk\Revit\Addins\2027, while "2024" maps to
        /// ProgramData\Autodesk\Revit\Addins\2024.
        /// </summary>
        public static string MachineAddinRoot(string year)
        {
            int.TryParse(year, out int y);
            var root = y >= 2027 ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.CommonApplicationData;
            return Path.Combine(Environment.GetFolderPath(root), "Autodesk", "Revit", "Addins", year ?? "");
        }
        public static string ProgramDataAddinRoot(string year)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "Autodesk", "Revit", "Addins", year ?? "");
        }
        /// <summary>
        /// The parent of the plug-in folder is compared as text with
        /// ProgramData\Autodesk\Revit\Addins\&lt;that parent's name&gt;. For example,
        /// ...\ProgramData\Autodesk\Revit\Addins\2024\&lt;product&gt; matches.
        /// </summary>
        public static bool IsMachineInstallation(string pluginDir)
        {
            string root = Path.GetDirectoryName(pluginDir.TrimEnd('\\'));
            return SamePath(root, ProgramDataAddinRoot(Path.GetFileName(root)));
        }
        /// <summary>
        /// Roots are searched in order: the canonical root, the plug-in folder's parent, then the
        /// user root. The first root holding a matching manifest wins.
        /// </summary>
        public static string LocateActiveAddin(string pluginDir, string userAddinRoot, string runningAssembly)
        {
            pluginDir = Path.GetFullPath(pluginDir).TrimEnd('\\');
            string addinRoot = Path.GetDirectoryName(pluginDir);
            string year = Path.GetFileName(addinRoot);
            // For a machine install of a 2027 or later year, the canonical root moves to Program
            // Files even though the plug-in itself sits under ProgramData.
            string canonicalRoot = IsMachineInstallation(pluginDir) ? MachineAddinRoot(year) : addinRoot;

            var roots = new List<string>();
            foreach (string candidate in new[] { canonicalRoot, addinRoot, userAddinRoot })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                string full = Path.GetFullPath(candidate).TrimEnd('\\');
                // Roots are deduplicated case-insensitively, so the same folder given twice is
                // scanned only once.
                if (!roots.Contains(full, StringComparer.OrdinalIgnoreCase)) roots.Add(full);
            }

            foreach (string root in roots)
            {
                string best = FindAll(root)
                    .Where(f => {
                        string assembly = ResolveAssemblyPath(f);
                        if (assembly == null) return false;
                        // When no running assembly path is known, a manifest matches if its
                        // resolved assembly lies directly in the plug-in folder. Otherwise the
                        // full assembly path must match.
                        return string.IsNullOrEmpty(runningAssembly)
                            ? SamePath(Path.GetDirectoryName(assembly), pluginDir)
                            : SamePath(assembly, runningAssembly);
                    })
                    .OrderBy(f => Classify(f) == Ownership.Ours ? 0 : 1)
                    .ThenBy(NameRank)
                    .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (best != null) return best;
            }
            // If no manifest matches, the expected default path is returned, and that file may not
            // exist yet.
            return Path.Combine(canonicalRoot, StandardAddinName(canonicalRoot));
        }
        /// <summary>
        /// If the manifest sits in the plug-in folder's parent, a relative "&lt;product
        /// folder&gt;\&lt;dll&gt;" path is returned. Otherwise the absolute path into the plug-in
        /// folder is used.
        /// </summary>
        public static string AssemblyTextFor(string addinPath, string pluginDir, string pluginAssemblyFileName)
        {
            pluginDir = pluginDir.TrimEnd('\\');
            if (!SamePath(Path.GetDirectoryName(addinPath), Path.GetDirectoryName(pluginDir)))
                return Path.Combine(pluginDir, pluginAssemblyFileName);
            return "VELVEREN Busbar V2\\" + pluginAssemblyFileName;
        }
        /// <summary>
        /// Checks run in order and stop at the first failure, setting reason for logging. The
        /// content must be non-empty, parse as XML, hold exactly one AddIn entry with our AddInId,
        /// name a release plug-in DLL and have a FullClassName.
        /// </summary>
        public static bool IsValidContent(string content, UpdateManifest manifest, out string reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(content)) { reason = "empty"; return false; }
            XDocument doc; List<XElement> entries; XElement our; string assemblyFile;
            try { doc = XDocument.Parse(content); }
            catch (Exception ex) { reason = "not valid XML (" + ex.Message + ")"; return false; }
            entries = AddInEntries(doc);
            if (entries.Count != 1) { reason = "expected exactly one AddIn entry"; return false; }
            our = entries[0];
            if (!SameAddInId(Value(our, "AddInId"))) { reason = "unexpected AddInId"; return false; }
            string candidateAssembly = (Value(our, "Assembly") ?? "").Replace('/', '\\').Trim();
            // Only the file name after the last backslash is checked. For example,
            // "sub/Plugin.dll" becomes "sub\Plugin.dll", then "Plugin.dll". With no backslash,
            // LastIndexOf gives -1 and Substring(0) keeps the whole text.
            assemblyFile = candidateAssembly.Substring(candidateAssembly.LastIndexOf('\\') + 1);
            if (!UpdateManifest.IsPluginAssemblyName(assemblyFile) || !manifest.Contains(assemblyFile))
            { reason = "assembly is not the plug-in DLL of the release"; return false; }
            if (string.IsNullOrWhiteSpace(Value(our, "FullClassName"))) { reason = "missing FullClassName"; return false; }
            return true;
        }
        /// <summary>
        /// Returns null unless there is exactly one AddIn entry, it carries our id, and it has an
        /// Assembly element. Whitespace is preserved and output is unformatted, so only that value
        /// changes apart from the XML declaration and CRLF endings.
        /// </summary>
        public static string SetAssembly(string content, string assemblyText)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            try
            {
                var doc = XDocument.Parse(content, LoadOptions.PreserveWhitespace);
                List<XElement> entries = AddInEntries(doc);
                if (entries.Count != 1 || !SameAddInId(Value(entries[0], "AddInId"))) return null;
                XElement asm = entries[0].Elements().FirstOrDefault(e => e.Name.LocalName == "Assembly");
                if (asm == null) return null;
                asm.Value = assemblyText;
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n"
                     + doc.Root.ToString(SaveOptions.DisableFormatting) + "\r\n";
            }
            catch { return null; }
        }
        /// <summary>
        /// keepPath is compared as exact text, ignoring case, so it must have the folder-plus-name
        /// form that Directory.GetFiles returns. A failure on one file is logged and the loop moves
        /// on to the next file.
        /// </summary>
        public static List<string> DisableDuplicates(string folder, string keepPath, Action<string> log)
        {
            var disabled = new List<string>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return disabled;
            foreach (string dup in Directory.GetFiles(folder, "*.addin", SearchOption.TopDirectoryOnly))
            {
                if (keepPath != null && string.Equals(dup, keepPath, StringComparison.OrdinalIgnoreCase)) continue;
                Ownership owned = Classify(dup);
                if (owned == Ownership.NotOurs) continue;
                if (owned == Ownership.Mixed)
                {
                    try { RemoveOurEntries(dup); disabled.Add(dup);
                        log.Invoke("Removed this plug-in's duplicate entry from " + dup + " (its other add-ins were kept)."); }
                    catch (Exception ex) { log.Invoke("WARNING: could not remove the duplicate entry from " + dup + ": " + ex.Message); }
                    continue;
                }
                try
                {
                    var attr = File.GetAttributes(dup);
                    // The read-only flag is cleared first because File.Delete throws on read-only
                    // files.
                    if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(dup, attr & ~FileAttributes.ReadOnly);
                    File.Delete(dup);
                    disabled.Add(dup);
                    log.Invoke("Deleted duplicate add-in manifest: " + dup);
                }
                catch (Exception ex) { log.Invoke("WARNING: could not delete duplicate add-in manifest " + dup + ": " + ex.Message); }
            }
            return disabled;
        }
        /// <summary>
        /// Nothing is changed unless at least two of our manifests share the folder.
        /// </summary>
        public static List<string> RepairDuplicates(string folder, string runningAssemblyPath, Action<string> log)
        {
            var repaired = new List<string>();
            List<string> candidates = FindAll(folder);
            if (candidates.Count < 2) return repaired;
            string keeper = ChooseKeeper(candidates, runningAssemblyPath);
            if (keeper == null)
            {
                log.Invoke("Several add-in manifests for this plug-in were found in " + folder
                          + ", but none loads an existing assembly; they were left unchanged.");
                return repaired;
            }
            log.Invoke("Several add-in manifests for this plug-in were found in " + folder + "; keeping " + Path.GetFileName(keeper) + ".");
            return DisableDuplicates(folder, keeper, log);
        }
        public static List<string> FindAll(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<string>();
            return Directory.GetFiles(folder, "*.addin", SearchOption.TopDirectoryOnly)
                .Where(f => Classify(f) != Ownership.NotOurs)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Manifests that load the running assembly are preferred. If none do, any manifest whose
        /// assembly file exists is considered. A null running path never matches, so only the
        /// existence test applies, and an empty result gives null.
        /// </summary>
        public static string ChooseKeeper(List<string> candidates, string runningAssemblyPath)
        {
            var keepers = candidates.Where(f => SamePath(ResolveAssemblyPath(f), runningAssemblyPath)).ToList();
            if (keepers.Count == 0)
                keepers = candidates.Where(f => { string a = ResolveAssemblyPath(f); return a != null && File.Exists(a); }).ToList();
            return keepers
                .OrderBy(f => Classify(f) == Ownership.Ours ? 0 : 1)
                .ThenBy(NameRank)
                .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
        static void RemoveOurEntries(string file)
        {
            string content = File.ReadAllText(file, Encoding.UTF8);
            var doc = XDocument.Parse(content, LoadOptions.PreserveWhitespace);
            var ours = AddInEntries(doc).Where(IsOurEntry).ToList();
            if (ours.Count == 0) return;

            // The backup is written only when none exists, so repeated cleanups keep the first
            // original.
            string backup = file + ".before-velveren-cleanup";
            if (!File.Exists(backup))
                File.WriteAllText(backup, content, new UTF8Encoding(false));

            foreach (XElement e in ours) e.Remove();
            File.WriteAllText(file,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + doc.Root.ToString(SaveOptions.DisableFormatting) + "\r\n",
                new UTF8Encoding(false));
        }
        /// <summary>
        /// Relative Assembly values are resolved against the manifest's folder. An absolute value
        /// wins in Path.Combine. Any read or parse failure gives null.
        /// </summary>
        public static string ResolveAssemblyPath(string addinFile)
        {
            try
            {
                string text = ReadText(addinFile);
                if (text == null) return null;
                var doc = XDocument.Parse(text);
                XElement our = AddInEntries(doc).FirstOrDefault(IsOurEntry);
                string asm = our == null ? null : Value(our, "Assembly");
                if (string.IsNullOrWhiteSpace(asm)) return null;
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(addinFile), asm.Replace('/', '\\')));
            }
            catch { return null; }
        }
        /// <summary>
        /// The comparison is plain text ignoring case, and null or empty never matches, so a failed
        /// ResolveAssemblyPath never equals anything.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
                && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Read-only counterpart of DisableDuplicates: it lists the same files without changing
        /// them.
        /// </summary>
        public static List<string> FindDuplicates(string folder, string keepPath)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return found;
            foreach (string f in Directory.GetFiles(folder, "*.addin", SearchOption.TopDirectoryOnly))
            {
                if (keepPath != null && string.Equals(f, keepPath, StringComparison.OrdinalIgnoreCase)) continue;
                if (Classify(f) != Ownership.NotOurs) found.Add(f);
            }
            return found;
        }
        public static bool IsOurs(string file) { return File.Exists(file) && Classify(file) == Ownership.Ours; }
        public static string ReadText(string file)
        {
            try { return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null; }
            catch { return null; }
        }
        /// <summary>
        /// Compares the XML structure; if either text does not parse, it falls back to comparing
        /// trimmed text exactly.
        /// </summary>
        public static bool SameContent(string a, string b)
        {
            if (a == null || b == null) return false;
            try { return XNode.DeepEquals(XDocument.Parse(a).Root, XDocument.Parse(b).Root); }
            catch { return string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal); }
        }
        private enum Ownership { NotOurs, Ours, Mixed }
        /// <summary>
        /// Text that fails to parse counts as fully ours whenever it contains the id anywhere. A
        /// manifest is mixed when only some of its entries are ours.
        /// </summary>
        static Ownership Classify(string file)
        {
            string text = ReadText(file);
            if (text == null) return Ownership.NotOurs;
            List<XElement> entries;
            try { entries = AddInEntries(XDocument.Parse(text)); }
            catch { return text.IndexOf(AddInId, StringComparison.OrdinalIgnoreCase) >= 0 ? Ownership.Ours : Ownership.NotOurs; }
            if (entries.Count == 0) return Ownership.NotOurs;
            int ours = entries.Count(IsOurEntry);
            if (ours == 0) return Ownership.NotOurs;
            if (ours != entries.Count) return Ownership.Mixed;
            return Ownership.Ours;
        }
        /// <summary>
        /// The folder is matched either at the start of a relative path or as a segment inside a
        /// longer path.
        /// </summary>
        static bool IsOurEntry(XElement entry)
        {
            if (SameAddInId(Value(entry, "AddInId"))) return true;
            string assembly = (Value(entry, "Assembly") ?? "").Replace('/', '\\');
            const string folder = "VELVEREN Busbar V2\\";
            return assembly.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                || assembly.IndexOf("\\" + folder, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Only direct children of the root are considered, matched by local name so any namespace
        /// is ignored.
        /// </summary>
        static List<XElement> AddInEntries(XDocument doc)
        {
            return doc.Root == null ? new List<XElement>()
                : doc.Root.Elements().Where(e => e.Name.LocalName == "AddIn").ToList();
        }
        static string Value(XElement entry, string name)
        {
            return entry.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value?.Trim();
        }
        static bool SameAddInId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Surrounding braces are stripped, so "{id}" and "id" both match, ignoring case.
            return string.Equals(value.Trim().Trim('{', '}'), AddInId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
