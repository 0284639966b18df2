using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Applies the shortcut_key values the API serves for the plugin's ribbon buttons.
    ///
    /// A button's own shortcut is only written where the command has no shortcut yet or only one of
    /// the plugin's form (Q followed by two letters or digits, for example QA1):
    ///  - a shortcut that the user or Revit assigned is kept as is;
    ///  - a key that another command already holds is not assigned again, and the first plugin
    ///    command asking for a key keeps it.
    ///
    /// When Revit exposes its shortcut service, the change goes through the loaded shortcut list,
    /// is applied in the running session and saved by Revit. Where the service is not there, the
    /// values are written into KeyboardShortcuts.xml directly and apply after a restart.
    /// Several keys of one command are separated with #.
    /// </summary>
    public static class RevitShortcutService
    {
        /// <summary>
        /// Add-in ribbon commands are registered with this prefix doubled. Resolve adds a third
        /// copy for buttons inside a group.
        /// </summary>
        private const string CommandIdPrefix = "CustomCtrl_%CustomCtrl_%";
        /// <summary>
        /// Any CommandId that starts with this counts as an add-in command. Everything else counts
        /// as built-in, including items without a CommandId.
        /// </summary>
        private const string AddinCommandPrefix = "CustomCtrl_";
        /// <summary>
        /// A shortcut list with fewer built-in commands holding keys than this is treated as
        /// incomplete. The check applies to the file, to Revit's loaded list, and again after Revit
        /// saves.
        /// </summary>
        private const int MinBuiltInShortcuts = 20;

        /// <summary>
        /// Case-sensitive and exactly three characters: QA1 and Q9Z match, but qa1, QA and QA12 do
        /// not.
        /// </summary>
        private static readonly Regex OurKeyPattern = new Regex("^Q[A-Z0-9]{2}$");

        /// <summary>
        /// Never throws: any failure ends up as an ERROR line, and the log is written however the
        /// run ends.
        /// </summary>
        public static void Apply(string revitVersion)
        {
            var log = new List<string>
            {
                string.Format("[{0:yyyy-MM-dd HH:mm:ss}] Revit {1}", DateTime.Now, revitVersion)
            };
            try
            {
                ApplyCore(revitVersion, log);
            }
            catch (Exception ex)
            {
                log.Add("ERROR " + ex);
            }
            finally
            {
                WriteLog(log);
            }
        }

        private static void ApplyCore(string revitVersion, List<string> log)
        {
            string file = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Autodesk Revit " + revitVersion, "KeyboardShortcuts.xml");
            log.Add("File: " + file + (File.Exists(file) ? "" : " (none — Revit uses its built-in defaults)"));
            // Repair comes first and ends the run, so keys are never written into a broken file.
            // They follow on the next start.
            if (RepairOwnFile(file, log))
            {
                log.Add("Repaired: restart Revit to get the default shortcuts back; the VELVEREN keys are assigned on that start.");
                return;
            }
            // Only buttons with Status 1 and a non-blank key take part.
            var buttons = PluginDataStore.InterfaceButtons
                .Where(b => b.Status == 1 && !string.IsNullOrWhiteSpace(b.ShortcutKey)).ToList();
            if (buttons.Count == 0) { log.Add("No shortcut keys from the API — nothing changed."); return; }

            var managed = new List<ManagedCommand>();
            foreach (var b in buttons)
            {
                var cmd = Resolve(b, log);
                if (cmd != null) managed.Add(cmd);
            }
            if (managed.Count == 0) { log.Add("No command id could be resolved — nothing changed."); return; }

            // The path depends only on whether the reflected Revit types and members are found.
            if (ShortcutApi.Available(log)) ApplyThroughRevit(file, managed, log);
            else ApplyToFile(file, managed, log);
        }

        // A shortcut file that holds too few built-in shortcuts hides Revit's defaults.
        // A copy of it is kept; the untouched original is put back where a complete one is kept,
        // otherwise the broken file is removed and Revit uses its defaults.
        // The VELVEREN keys are left for the next start.
        private static bool RepairOwnFile(string path, List<string> log)
        {
            if (!File.Exists(path)) return false;
            int own;
            // An unreadable file is not repaired, and the run goes on along the normal path.
            try { own = CountBuiltInShortcuts(path); }
            catch (Exception ex) { log.Add("Shortcut file could not be read: " + ex.Message); return false; }
            if (own >= MinBuiltInShortcuts) return false;

            string backup = path + ".velveren-backup";
            string set = path + ".velveren-broken";
            // The broken file is copied before anything is touched. An earlier .velveren-broken
            // copy is overwritten.
            File.Copy(path, set, true);
            bool restored = false;
            // The backup is restored only if it passes the same threshold. A backup that cannot be
            // read counts as unusable.
            try { restored = File.Exists(backup) && CountBuiltInShortcuts(backup) >= MinBuiltInShortcuts; }
            catch { }
            if (restored)
            {
                File.Copy(backup, path, true);
                log.Add(string.Format(
                    "REPAIR file had only {0} built-in shortcut(s): restored the original from {1} (copy kept as {2})",
                    own, backup, set));
            }
            else
            {
                File.Delete(path);
                log.Add(string.Format(
                    "REPAIR file had only {0} built-in shortcut(s) and hid Revit's defaults: removed (copy kept as {1})",
                    own, set));
            }
            return true;
        }

        private static int CountBuiltInShortcuts(string path)
        {
            // A missing root gives 0. Example: 30 items, 12 of them CustomCtrl_ commands and 3
            // without keys, give 15, which is below 20.
            return XDocument.Load(path).Root?.Elements("ShortcutItem")
                .Count(i => !(((string)i.Attribute("CommandId")) ?? "").StartsWith(AddinCommandPrefix, StringComparison.Ordinal)
                            && GetKeys(i).Count > 0) ?? 0;
        }

        /// <summary>Changes the shortcuts through Revit's own shortcut list, applies them in this
        /// session and lets Revit save them.</summary>
        private static void ApplyThroughRevit(string path, List<ManagedCommand> managed, List<string> log)
        {
            var commands = ShortcutApi.LoadCommands();
            int withKeys = commands.Values.Cast<object>().Count(c => ShortcutApi.GetKeys(c).Count > 0);
            int builtIn = commands.Values.Cast<object>()
                .Count(c => ShortcutApi.GetKeys(c).Count > 0 && !ShortcutApi.GetId(c).StartsWith(AddinCommandPrefix, StringComparison.Ordinal));
            // ID_ALIGN is logged as a sample built-in command, with both its key list and its
            // display text.
            log.Add(string.Format("Revit commands: {0}, with shortcuts: {1} ({2} built-in)", commands.Count, withKeys, builtIn)
                + "; Align = '" + (commands.Contains("ID_ALIGN") ? string.Join("#", ShortcutApi.GetKeys(commands["ID_ALIGN"])) : "<not listed>")
                + "' (text '" + (commands.Contains("ID_ALIGN") ? ShortcutApi.GetRep(commands["ID_ALIGN"]) : "") + "')");
            log.Add("Keys in use: " + string.Join("; ", commands.Values.Cast<object>()
                .SelectMany(c => ShortcutApi.GetKeys(c).Select(k => k + "=" + ShortcutApi.GetId(c)))
                .OrderBy(s => s, StringComparer.Ordinal)));
            if (builtIn < MinBuiltInShortcuts)
            {
                // Revit's own session list is incomplete: nothing is written.
                log.Add(string.Format("Only {0} built-in shortcut(s) loaded — not a complete list, nothing changed.", builtIn));
                return;
            }

            // Commands whose current shortcuts are all of the plugin's form may be changed; any
            // other shortcut was set by the user or Revit and stays.
            var owners = new Dictionary<ManagedCommand, object>();
            foreach (var cmd in managed)
            {
                // A command missing from Revit's list is left out entirely: it is neither set nor
                // held by the plugin.
                if (!commands.Contains(cmd.CommandId)) { log.Add("MISS  " + cmd.Button.ButtonName + ": '" + cmd.CommandId + "' is not in Revit's shortcut list"); continue; }
                object item = commands[cmd.CommandId];
                var existing = ShortcutApi.GetKeys(item);
                // One foreign key is enough to keep the whole command. A command with no keys yet
                // can still be managed.
                if (existing.Any(k => !OurKeyPattern.IsMatch(k))) { log.Add("KEEP  " + cmd.Button.ButtonName + ": user shortcut '" + string.Join("#", existing) + "' left as is"); continue; }
                owners[cmd] = item;
            }

            // A key held by anything else wins: that command and every shortcut not produced by the
            // plugin now are the taken set.
            var owned = new HashSet<object>(owners.Values);
            var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The first command found holding a key is recorded as its holder. Keys compare
            // case-insensitively, so qa1 held elsewhere blocks QA1.
            foreach (object item in commands.Values.Cast<object>())
                foreach (string k in ShortcutApi.GetKeys(item))
                    if (!owned.Contains(item) || !OurKeyPattern.IsMatch(k))
                        if (!taken.ContainsKey(k)) taken[k] = ShortcutApi.GetId(item);

            bool changed = false;
            foreach (var pair in owners)
            {
                var cmd = pair.Key; var item = pair.Value;
                var current = ShortcutApi.GetKeys(item);
                if (taken.TryGetValue(cmd.Key, out string holder))
                {
                    log.Add("SKIP  " + cmd.Button.ButtonName + ": '" + cmd.Key + "' is already used by " + holder);
                    // A skipped command loses its earlier plugin keys, so it ends up with none
                    // rather than a stale one.
                    if (current.Count > 0) { ShortcutApi.SetKeys(item, new List<string>()); changed = true; }
                    continue;
                }
                // Any other list is replaced, e.g. QA1#QB2 becomes QA1. A command that already has
                // exactly its key is not counted as a change.
                if (!current.SequenceEqual(new[] { cmd.Key }))
                {
                    ShortcutApi.SetKeys(item, new List<string> { cmd.Key });
                    log.Add("SET   " + cmd.Button.ButtonName + ": " + cmd.Key);
                    changed = true;
                }
                // Recording the key turns a later plugin command asking for the same key into a
                // SKIP.
                taken[cmd.Key] = cmd.CommandId;
            }
            // With no change, nothing is backed up, applied or saved.
            if (!changed) { log.Add("Shortcuts already up to date — nothing changed."); return; }

            // Only the first backup is ever kept, so it holds the file as it was before the plugin
            // first changed it.
            BackupOnce(path, log);
            // The shortcuts are applied in the running session before Revit writes the file.
            ShortcutApi.Apply(commands);
            log.Add("Applied in this session.");
            ShortcutApi.Save(commands);
            // The saved file is checked against the same threshold that was used before the
            // change.
            int fileBuiltIn = File.Exists(path) ? CountBuiltInShortcuts(path) : 0;
            log.Add(string.Format("Saved by Revit: {0}, {1} built-in", DescribeFile(path), fileBuiltIn));
            if (fileBuiltIn < MinBuiltInShortcuts)
            {
                // A file that lost its built-in shortcuts hides Revit's defaults.
                File.Copy(path, path + ".velveren-broken", true);
                File.Delete(path);
                log.Add("ERROR the saved file lacks the built-in shortcuts — removed so Revit keeps its defaults (copy kept as .velveren-broken).");
            }
        }

        private static void ApplyToFile(string path, List<ManagedCommand> managed, List<string> log)
        {
            if (!File.Exists(path))
            {
                // Without Revit's service and without a KeyboardShortcuts.xml the file would need
                // all of Revit's commands — there is no source for them.
                log.Add("No shortcut file and no shortcut service — nothing changed (creating the file would remove Revit's defaults).");
                return;
            }
            var doc = XDocument.Load(path);
            // A file whose root is anything but Shortcuts is left alone.
            if (doc.Root == null || doc.Root.Name.LocalName != "Shortcuts")
            {
                log.Add("Unexpected root element '" + doc.Root?.Name + "' — file left untouched.");
                return;
            }
            // This snapshot decides at the end whether anything changed.
            string original = doc.ToString();
            var items = doc.Root.Elements("ShortcutItem").ToList();
            if (items.Count(i => !(((string)i.Attribute("CommandId")) ?? "").StartsWith(AddinCommandPrefix, StringComparison.Ordinal)
                                 && GetKeys(i).Count > 0) < MinBuiltInShortcuts)
            {
                log.Add("The file holds too few built-in shortcuts to be Revit's complete list — left untouched.");
                return;
            }

            // Keep what Revit or the user assigned.
            foreach (var cmd in managed.ToList())
            {
                // Matched by exact CommandId. A command without an element stays in the list with
                // Item null, so an element can be added for it.
                cmd.Item = items.FirstOrDefault(i => (string)i.Attribute("CommandId") == cmd.CommandId);
                if (cmd.Item == null) continue;
                var existing = GetKeys(cmd.Item);
                if (existing.Any(k => !OurKeyPattern.IsMatch(k)))
                {
                    log.Add("KEEP  " + cmd.Button.ButtonName + ": user shortcut '" + string.Join("#", existing) + "' left as is");
                    // The loop walks a copy, so removing from managed does not disturb it.
                    managed.Remove(cmd);
                }
            }

            // A key already held by anything else wins: that command and every shortcut not
            // produced by the plugin now is the taken set.
            var owned = new HashSet<XElement>(managed.Where(c => c.Item != null).Select(c => c.Item));
            var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement item in items)
                foreach (string k in GetKeys(item))
                    if (!owned.Contains(item) || !OurKeyPattern.IsMatch(k))
                        if (!taken.ContainsKey(k)) taken[k] = (string)item.Attribute("CommandId");

            foreach (var cmd in managed)
            {
                if (taken.TryGetValue(cmd.Key, out string holder))
                {
                    log.Add("SKIP  " + cmd.Button.ButtonName + ": '" + cmd.Key + "' is already used by " + holder);
                    // Same as in the session path: a skipped command keeps no plugin key.
                    if (cmd.Item != null && GetKeys(cmd.Item).Count > 0) SetKeys(cmd.Item, new List<string>());
                    continue;
                }
                if (cmd.Item == null)
                {
                    // New elements are appended at the end of the root, with the button text as
                    // CommandName and Tab>Panel as Paths.
                    cmd.Item = new XElement("ShortcutItem",
                        new XAttribute("CommandName", CommandName(cmd.Button)),
                        new XAttribute("CommandId", cmd.CommandId),
                        new XAttribute("Shortcuts", cmd.Key),
                        new XAttribute("Paths", cmd.Paths));
                    doc.Root.Add(cmd.Item);
                    log.Add("SET   " + cmd.Button.ButtonName + ": " + cmd.Key);
                }
                else if (!GetKeys(cmd.Item).SequenceEqual(new[] { cmd.Key }))
                {
                    SetKeys(cmd.Item, new List<string> { cmd.Key });
                    log.Add("SET   " + cmd.Button.ButtonName + ": " + cmd.Key);
                }
                taken[cmd.Key] = cmd.CommandId;
            }

            // The comparison is on text, so a run that changes nothing leaves the file and its
            // timestamp as they are.
            if (doc.ToString() == original) { log.Add("File already up to date — not written."); return; }

            BackupOnce(path, log);
            // The document is saved to a temporary file and swapped in with File.Replace, which
            // needs the target to exist; the check above ensures it. BackupOnce has already kept a
            // copy, so Replace makes none.
            string tmp = path + ".velveren-tmp";
            doc.Save(tmp);
            File.Replace(tmp, path, null);
            log.Add("Written. Revit reads this file at startup — the new shortcuts apply after a restart.");
        }

        private static void BackupOnce(string path, List<string> log)
        {
            string backup = path + ".velveren-backup";
            if (File.Exists(path) && !File.Exists(backup))
            {
                File.Copy(path, backup);
                log.Add("Backup: " + backup);
            }
        }

        private static string DescribeFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return "file not found";
                var items = XDocument.Load(path).Root?.Elements("ShortcutItem").ToList() ?? new List<XElement>();
                return string.Format("{0} command(s), {1} with shortcuts", items.Count, items.Count(i => GetKeys(i).Count > 0));
            }
            catch (Exception ex) { return "file could not be read: " + ex.Message; }
        }

        private static ManagedCommand Resolve(BusbarInterface button, List<string> log)
        {
            var panel = PluginDataStore.InterfacePanels.FirstOrDefault(p => p.Id == button.PanelId);
            if (panel == null) { log.Add(string.Format("MISS  {0}: panel {1} not found", button.ButtonName, button.PanelId)); return null; }

            // Tab name precedence: the panel's tab record first, then the plugin info, then the
            // fixed default.
            string tabName = PluginDataStore.CurrentPluginInfo?.TabName ?? "VELVEREN Busbar V2";
            var tab = PluginDataStore.InterfaceTabInfos.FirstOrDefault(t => t.Id == panel.TabId);
            if (tab?.Name != null) tabName = tab.Name;   // the name used when the ribbon was built

            // Buttons without ButtonsParentId, or whose parent is not found, are tried only at the
            // panel address.
            var parent = button.ButtonsParentId == null ? null : PluginDataStore.InterfaceButtons.FirstOrDefault(b => b.Id == button.ButtonsParentId);

            // The addresses the command may be registered under: inside a group with a tripled or a
            // doubled prefix and the group name, directly on the panel with the doubled prefix.
            var names = new List<string>();
            if (parent != null)
            {
                // Example for tab T, panel P, group G, button B:
                // CustomCtrl_%CustomCtrl_%CustomCtrl_%T%P%G%B, then
                // CustomCtrl_%CustomCtrl_%T%P%G%B, then CustomCtrl_%CustomCtrl_%T%P%B.
                names.Add("CustomCtrl_%" + CommandIdPrefix + tabName + "%" + panel.Name + "%" + parent.ButtonName + "%" + button.ButtonName);
                names.Add(CommandIdPrefix + tabName + "%" + panel.Name + "%" + parent.ButtonName + "%" + button.ButtonName);
            }
            names.Add(CommandIdPrefix + tabName + "%" + panel.Name + "%" + button.ButtonName);

            // The first address Revit knows wins, and that exact string becomes the CommandId.
            foreach (string name in names)
            {
                RevitCommandId resolved = null;
                // A lookup that throws counts as not found.
                try { resolved = RevitCommandId.LookupCommandId(name); } catch { }
                // The key is trimmed and upper-cased, e.g. " qa1 " becomes QA1, so it can match
                // OurKeyPattern.
                if (resolved != null)
                    return new ManagedCommand { Button = button, CommandId = name, Key = button.ShortcutKey.Trim().ToUpperInvariant(), Paths = tabName + ">" + panel.Name };
            }
            log.Add("MISS  " + button.ButtonName + ": no registered command id among [" + string.Join(" | ", names) + "]");
            return null;
        }

        private static List<string> GetKeys(XElement item)
        {
            // "QA1##QB2" gives QA1 and QB2. A missing attribute gives an empty list.
            return ((string)item.Attribute("Shortcuts") ?? "").Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static void SetKeys(XElement item, List<string> keys)
        {
            // A null value removes the attribute, so a command without keys has no Shortcuts
            // attribute at all.
            item.SetAttributeValue("Shortcuts", keys.Count == 0 ? null : string.Join("#", keys));
        }

        private static string CommandName(BusbarInterface button)
        {
            string name = !string.IsNullOrWhiteSpace(button.ButtonTextClear) ? button.ButtonTextClear : button.ButtonText;
            // This replaces the literal backslash text \r\n, not real line breaks. ButtonName is
            // used only when ButtonText is null as well.
            return (name ?? button.ButtonName).Replace("\\r\\n", " ").Trim();
        }

        private static void WriteLog(List<string> log)
        {
            try
            {
                string dir = StorageService.PluginDataRoot;
                // Without the plugin data folder no log is written. Each run overwrites the
                // previous log.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                File.WriteAllLines(Path.Combine(dir, "KeyboardShortcuts.log"), log);
            }
            catch { }
        }

        /// <summary>
        /// Item is set only on the file path. There, null means the file has no element for the
        /// command yet.
        /// </summary>
        private class ManagedCommand
        {
            public BusbarInterface Button;
            public string CommandId;
            public string Key;
            public string Paths;
            public XElement Item;
        }

        /// <summary>Access to Revit's shortcut service through reflection.</summary>
        private static class ShortcutApi
        {
            /// <summary>
            /// Type.GetType gives null when the assembly or type is absent. Available checks this
            /// before any other member is used.
            /// </summary>
            private static readonly Type Helper = Type.GetType("UIFramework.ShortcutsHelper, UIFramework");
            private static readonly Type Service = Type.GetType("UIFrameworkServices.KeyboardShortcutService, UIFrameworkServices");
            private const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;

            public static bool Available(List<string> log)
            {
                bool ok = Helper?.GetMethod("LoadCommands", Static) != null
                       && Helper.GetProperty("Commands", Static) != null
                       && Helper.GetMethod("SaveShortcuts", Static) != null
                       && Service?.GetMethod("applyShortcutChanges", Static) != null;
                if (!ok) log.Add("Revit's shortcut service was not found — falling back to the shortcut file.");
                return ok;
            }

            public static IDictionary LoadCommands()
            {
                Helper.GetMethod("LoadCommands", Static).Invoke(null, null);
                return (IDictionary)Helper.GetProperty("Commands", Static).GetValue(null);
            }

            /// <summary>
            /// An item without a readable CommandId gives "", which counts as built-in.
            /// </summary>
            public static string GetId(object item) { return item.GetType().GetProperty("CommandId")?.GetValue(item) as string ?? ""; }

            public static List<string> GetKeys(object item)
            {
                var prop = item.GetType().GetProperty("Shortcuts");
                var keys = (prop?.GetValue(item) as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
                // Null and empty entries are dropped.
                return keys.Select(k => k?.ToString()).Where(k => !string.IsNullOrEmpty(k)).ToList();
            }

            public static void SetKeys(object item, List<string> keys)
            {
                // The displayed text is set first; the key list itself is replaced only when it
                // does not already match.
                item.GetType().GetProperty("ShortcutsRep")?.SetValue(item, string.Join("#", keys));
                if (GetKeys(item).SequenceEqual(keys)) return;
                // Shortcuts must be an IList here. Its contents are replaced while the list object
                // itself stays.
                var list = (IList)item.GetType().GetProperty("Shortcuts").GetValue(item);
                list.Clear();
                foreach (string k in keys) list.Add(k);
            }

            public static string GetRep(object item) { return item.GetType().GetProperty("ShortcutsRep")?.GetValue(item) as string ?? ""; }

            /// <summary>Applies the new shortcuts in this session: a copy of the commands goes
            /// through KeyboardShortcutService.</summary>
            public static void Apply(IDictionary commands)
            {
                // The service receives a new dictionary of the same type holding new item objects,
                // not the loaded ones.
                var copy = (IDictionary)Activator.CreateInstance(commands.GetType());
                foreach (DictionaryEntry e in commands) copy[e.Key] = Copy(e.Value);
                Service.GetMethod("applyShortcutChanges", Static).Invoke(null, new object[] { copy });
            }

            /// <summary>Copies every public readable and writable property into a new instance.</summary>
            private static object Copy(object item)
            {
                var copy = Activator.CreateInstance(item.GetType());
                foreach (PropertyInfo p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Indexers, and properties that cannot be both read and written, are skipped.
                    if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0) continue;
                    p.SetValue(copy, p.GetValue(item));
                }
                return copy;
            }

            public static void Save(IDictionary commands)
            {
                // Revit is handed the values of the same dictionary that was edited and applied.
                Helper.GetMethod("SaveShortcuts", Static).Invoke(null, new object[] { commands.Values });
            }
        }
    }
}
