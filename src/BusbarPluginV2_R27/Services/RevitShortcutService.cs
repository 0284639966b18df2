/*
 * Assigns the plugin's keyboard shortcuts to its ribbon commands in Revit's per-version
 * KeyboardShortcuts.xml, and records every decision in a log that is written even when a step
 * throws. Apply first repairs a shortcut file that holds too few built-in shortcuts, then turns
 * each active button with a key into a ManagedCommand by finding its registered command id. When
 * Revit's internal shortcut service can be reached by reflection, keys are changed through it and
 * saved by Revit; otherwise the XML file is edited directly. Both paths keep any key that does not
 * match the plugin's pattern, skip keys already held by another command, and back up the file once
 * before the first write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using BusbarPluginV2_R27.Models;

namespace BusbarPluginV2_R27.Services
{
    public static class RevitShortcutService
    {
        /// <summary>
        /// Prefix of the ids Revit gives ribbon buttons added by add-ins; a tab, panel and button
        /// name, joined by '%', follow it.
        /// </summary>
        private const string CommandIdPrefix = "CustomCtrl_%CustomCtrl_%";
        /// <summary>
        /// Any CommandId starting with this belongs to an add-in, so it is excluded when built-in
        /// shortcuts are counted.
        /// </summary>
        private const string AddinCommandPrefix = "CustomCtrl_";
        /// <summary>
        /// A file or command list with fewer built-in shortcuts than this is treated as incomplete
        /// and is never written back as is.
        /// </summary>
        private const int MinBuiltInShortcuts = 20;
        /// <summary>
        /// Only keys of the form "QA1" (Q followed by two capital letters or digits) count as the
        /// plugin's own; "QA", "QA12" or "qa1" do not.
        /// </summary>
        private static readonly Regex OurKeyPattern = new Regex(@"^Q[A-Z0-9]{2}$");

        /// <summary>
        /// One button paired with the command id Revit knows it by, its key (trimmed and
        /// upper-cased), and its "tab&gt;panel" path. Item is filled only on the file path.
        /// </summary>
        private class ManagedCommand
        {
            public BusbarInterface Button;
            public string CommandId;
            public string Key;
            public string Paths;
            public XElement Item;
        }

        public static void Apply(string revitVersion)
        {
            var log = new List<string> { "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] Revit " + revitVersion };
            try
            {
                // Any exception, including one from the file copies, ends here as an ERROR line;
                // the finally block still writes the log.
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
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "Autodesk", "Revit", "Autodesk Revit " + revitVersion, "KeyboardShortcuts.xml");
            log.Add("File: " + path + (File.Exists(path) ? "" : " (none — Revit uses its built-in defaults)"));
            // The repair runs before anything else and ends the run, so keys are only assigned on
            // a later start, against the restored or default list.
            if (RepairOwnFile(path, log))
            {
                log.Add("Repaired: restart Revit to get the default shortcuts back; the VELVEREN keys are assigned on that start.");
                return;
            }

            // Only buttons with Status 1 and a non-blank ShortcutKey are considered.
            var buttons = BusbarPluginV2_R27.Data.PluginDataStore.InterfaceButtons
                .Where((BusbarPluginV2_R27.Models.BusbarInterface b) => b.Status == 1 && !string.IsNullOrWhiteSpace(b.ShortcutKey))
                .ToList();
            if (buttons.Count == 0)
            {
                log.Add("No shortcut keys from the API — nothing changed.");
                return;
            }
            var managed = new List<ManagedCommand>();
            foreach (BusbarPluginV2_R27.Models.BusbarInterface b in buttons)
            {
                var c = Resolve(b, log);
                if (c != null) managed.Add(c);
            }
            if (managed.Count == 0)
            {
                log.Add("No command id could be resolved — nothing changed.");
                return;
            }

            // The service path is used only when all four reflected members exist; otherwise the
            // file is edited and the change takes effect after a restart.
            if (!ShortcutApi.Available(log)) { ApplyToFile(path, managed, log); return; }
            ApplyThroughRevit(path, managed, log);
        }

        /// <summary>
        /// Repairs a shortcut file that holds too few built-in shortcuts.
        /// Restores the built-in list from our first backup when it still holds it,
        /// otherwise removes the file (Revit then starts with its defaults).
        /// </summary>
        private static bool RepairOwnFile(string path, List<string> log)
        {
            // A missing file is not repaired: Revit then uses its built-in defaults.
            if (!File.Exists(path)) return false;
            int builtIns;
            try { builtIns = CountBuiltInShortcuts(path); }
            catch (Exception ex) { log.Add("Shortcut file could not be read: " + ex.Message); return false; }
            // Example: a file with 3 built-in shortcuts (3 < 20) is repaired; one with 250 is left
            // alone and false is returned.
            if (builtIns >= MinBuiltInShortcuts) return false;

            string backup = path + ".velveren-backup";
            string broken = path + ".velveren-broken";
            // The short file is always kept as a .velveren-broken copy before it is overwritten or
            // deleted.
            File.Copy(path, broken, true);
            bool hasBackup = false;
            // A backup that cannot be read counts as missing, so the file is deleted instead of
            // restored.
            try { hasBackup = File.Exists(backup) && CountBuiltInShortcuts(backup) >= MinBuiltInShortcuts; } catch { }
            if (hasBackup)
            {
                File.Copy(backup, path, true);
                log.Add($"REPAIR file had only {builtIns} built-in shortcut(s): restored the original from {backup} (copy kept as {broken})");
            }
            else
            {
                File.Delete(path);
                log.Add($"REPAIR file had only {builtIns} built-in shortcut(s) and hid Revit's defaults: removed (copy kept as {broken})");
            }
            return true;
        }

        private static int CountBuiltInShortcuts(string path)
        {
            // Counts only items whose CommandId does not start with CustomCtrl_ and that have at
            // least one key. A file without a root element counts 0.
            return (XDocument.Load(path).Root?.Elements("ShortcutItem") ?? Enumerable.Empty<XElement>())
                .Count((XElement i) => !((string)i.Attribute("CommandId") ?? "").StartsWith(AddinCommandPrefix, StringComparison.Ordinal)
                        && GetKeys(i).Count > 0);
        }

        /// <summary>
        /// Works through Revit's own shortcut service. Our keys are replaced,
        /// any other user key is kept.
        /// </summary>
        private static void ApplyThroughRevit(string path, List<ManagedCommand> managed, List<string> log)
        {
            // Keys are the command ids; this dictionary is read, changed in place and later handed
            // to Apply and Save.
            IDictionary commands = ShortcutApi.LoadCommands();
            int withKeys = commands.Values.Cast<object>().Count(c => ShortcutApi.GetKeys(c).Count > 0);
            int builtIn = commands.Values.Cast<object>().Count(c => ShortcutApi.GetKeys(c).Count > 0
                && !ShortcutApi.GetId(c).StartsWith(AddinCommandPrefix, StringComparison.Ordinal));
            log.Add($"Revit commands: {commands.Count}, with shortcuts: {withKeys} ({builtIn} built-in)" +
                    $"; Align = '{(commands.Contains("ID_ALIGN") ? string.Join("#", ShortcutApi.GetKeys(commands["ID_ALIGN"])) : "<not listed>")}'" +
                    $" (text '{(commands.Contains("ID_ALIGN") ? ShortcutApi.GetRep(commands["ID_ALIGN"]) : "")}')");
            log.Add("Keys in use: " + string.Join("; ", commands.Values.Cast<object>()
                .SelectMany(c => ShortcutApi.GetKeys(c).Select(k => k + "=" + ShortcutApi.GetId(c))).OrderBy(s => s, StringComparer.Ordinal)));
            // Guards against a partly loaded list: saving it could write a file without Revit's
            // defaults.
            if (builtIn < MinBuiltInShortcuts)
            {
                log.Add($"Only {builtIn} built-in shortcut(s) loaded — not a complete list, nothing changed.");
                return;
            }

            var resolved = new Dictionary<ManagedCommand, object>();
            foreach (ManagedCommand cmd in managed)
            {
                if (!commands.Contains(cmd.CommandId)) { log.Add($"MISS  {cmd.Button.ButtonName}: '{cmd.CommandId}' is not in Revit's shortcut list"); continue; }
                object item = commands[cmd.CommandId];
                List<string> keys = ShortcutApi.GetKeys(item);
                // A command whose current keys include any non-pattern key, e.g. "AL#QA1", keeps
                // them all and is dropped from the plan.
                if (keys.Any(k => !OurKeyPattern.IsMatch(k)))
                {
                    log.Add($"KEEP  {cmd.Button.ButtonName}: user shortcut '{string.Join("#", keys)}' left as is");
                    continue;
                }
                resolved[cmd] = item;
            }

            // Pattern keys on commands being reassigned are released. Example: if a managed
            // command holds QB1 and now wants QB2, QB1 is not listed as taken.
            var freed = new HashSet<object>(resolved.Values);
            var holders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Maps every key still held to the first command found holding it, ignoring case, so a
            // managed key that clashes with a user or built-in key is detected.
            foreach (object item in commands.Values.Cast<object>())
                foreach (string k in ShortcutApi.GetKeys(item))
                    if (!freed.Contains(item) || !OurKeyPattern.IsMatch(k))
                        if (!holders.ContainsKey(k)) holders[k] = ShortcutApi.GetId(item);

            bool wanted = false;
            foreach (KeyValuePair<ManagedCommand, object> pair in resolved)
            {
                ManagedCommand cmd = pair.Key;
                object item = pair.Value;
                List<string> current = ShortcutApi.GetKeys(item);
                // When the wanted key is taken, any old pattern key on this command is cleared, so
                // it does not keep a key it no longer owns.
                if (holders.TryGetValue(cmd.Key, out var holder)) { log.Add($"SKIP  {cmd.Button.ButtonName}: '{cmd.Key}' is already used by {holder}"); if (current.Count > 0) { ShortcutApi.SetKeys(item, new List<string>()); wanted = true; } continue; }
                if (!current.SequenceEqual(new[] { cmd.Key })) { ShortcutApi.SetKeys(item, new List<string> { cmd.Key }); log.Add("SET   " + cmd.Button.ButtonName + ": " + cmd.Key); wanted = true; }
                // Recording the key stops a second managed command with the same key from also
                // getting it; that one is then skipped.
                holders[cmd.Key] = cmd.CommandId;
            }
            // With no change, no backup is made and Revit is not called.
            if (!wanted) { log.Add("Shortcuts already up to date — nothing changed."); return; }

            // The backup is taken before Revit writes, so it holds the file as it was before the
            // plugin's first change.
            BackupOnce(path, log);
            // Apply makes the change live in this session; Save then writes the original items,
            // not the copies, to the file.
            ShortcutApi.Apply(commands);
            log.Add("Applied in this session.");
            ShortcutApi.Save(commands);
            int written = File.Exists(path) ? CountBuiltInShortcuts(path) : 0;
            log.Add($"Saved by Revit: {DescribeFile(path)}, {written} built-in");
            // The saved file is counted again because the in-memory list passed the check but the
            // written file may not.
            if (written < MinBuiltInShortcuts)
            {
                // The saved file is missing Revit's built-in list —
                // removing it lets Revit start with its defaults.
                File.Copy(path, path + ".velveren-broken", true);
                File.Delete(path);
                log.Add("ERROR the saved file lacks the built-in shortcuts — removed so Revit keeps its defaults (copy kept as .velveren-broken).");
            }
        }

        /// <summary>
        /// Fallback when Revit's shortcut service is not available in this Revit
        /// version: add or correct the CommandId/Shortcuts pair in the file.
        /// </summary>
        private static void ApplyToFile(string path, List<ManagedCommand> managed, List<string> log)
        {
            // Writing a new file would hold only the plugin's keys and would hide Revit's
            // defaults, so nothing is done.
            if (!File.Exists(path)) { log.Add("No shortcut file and no shortcut service — nothing changed (creating the file would remove Revit's defaults)."); return; }
            var doc = XDocument.Load(path);
            if (doc.Root == null || doc.Root.Name.LocalName != "Shortcuts") { log.Add("Unexpected root element '" + doc.Root?.Name + "' — file left untouched."); return; }
            // The text before editing is kept so that an unchanged document is not written again.
            string before = doc.ToString();
            var items = doc.Root.Elements("ShortcutItem").ToList();
            if (items.Count((XElement i) => !((string)i.Attribute("CommandId") ?? "").StartsWith(AddinCommandPrefix, StringComparison.Ordinal) && GetKeys(i).Count > 0) < MinBuiltInShortcuts)
            { log.Add("The file holds too few built-in shortcuts to be Revit's complete list — left untouched."); return; }
            // Iterates a copy because commands with user keys are removed from managed inside the
            // loop; the caller's list is changed too.
            foreach (ManagedCommand cmd in managed.ToList())
            {
                cmd.Item = items.FirstOrDefault((XElement i) => (string)i.Attribute("CommandId") == cmd.CommandId);
                if (cmd.Item == null) continue;
                List<string> userKeys = GetKeys(cmd.Item);
                if (userKeys.Any((string k) => !OurKeyPattern.IsMatch(k))) { log.Add($"KEEP  {cmd.Button.ButtonName}: user shortcut '{string.Join("#", userKeys)}' left as is"); managed.Remove(cmd); }
            }
            // Items of the remaining managed commands; their pattern keys are released, as in the
            // service path.
            var foreign = new HashSet<XElement>(managed.Where((ManagedCommand c) => c.Item != null).Select((ManagedCommand c) => c.Item));
            var holders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement item in items)
                foreach (string k in GetKeys(item))
                    if (!foreign.Contains(item) || !OurKeyPattern.IsMatch(k))
                        if (!holders.ContainsKey(k))
                            holders[k] = (string)item.Attribute("CommandId");
            foreach (ManagedCommand cmd in managed)
            {
                if (holders.TryGetValue(cmd.Key, out var holder)) { log.Add($"SKIP  {cmd.Button.ButtonName}: '{cmd.Key}' is already used by {holder}"); if (cmd.Item != null && GetKeys(cmd.Item).Count > 0) SetKeys(cmd.Item, new List<string>()); continue; }
                // A command not yet in the file gets a new ShortcutItem with its display name, id,
                // key and tab>panel path.
                if (cmd.Item == null) { cmd.Item = new XElement("ShortcutItem", new XAttribute("CommandName", CommandName(cmd.Button)), new XAttribute("CommandId", cmd.CommandId), new XAttribute("Shortcuts", cmd.Key), new XAttribute("Paths", cmd.Paths)); doc.Root.Add(cmd.Item); log.Add("SET   " + cmd.Button.ButtonName + ": " + cmd.Key); }
                else if (!GetKeys(cmd.Item).SequenceEqual(new[] { cmd.Key })) { SetKeys(cmd.Item, new List<string> { cmd.Key }); log.Add("SET   " + cmd.Button.ButtonName + ": " + cmd.Key); }
                holders[cmd.Key] = cmd.CommandId;
            }
            // Compares the serialized text, so attribute edits that end up with the same value do
            // not count as a change.
            if (doc.ToString() == before) { log.Add("File already up to date — not written."); return; }
            BackupOnce(path, log);
            string tmp = path + ".velveren-tmp";
            // The document is saved to a temporary file first, and File.Replace then swaps it in
            // over the real file, which is never left half-written.
            doc.Save(tmp);
            File.Replace(tmp, path, null);
            log.Add("Written. Revit reads this file at startup — the new shortcuts apply after a restart.");
        }

        /// <summary>
        /// Only the first backup is ever made; later runs do not overwrite it, so it keeps the
        /// earliest saved state.
        /// </summary>
        private static void BackupOnce(string path, List<string> log)
        {
            string backup = path + ".velveren-backup";
            if (File.Exists(path) && !File.Exists(backup)) { File.Copy(path, backup); log.Add("Backup: " + backup); }
        }

        /// <summary>
        /// Used only for the log, so read errors are turned into text instead of thrown.
        /// </summary>
        private static string DescribeFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return "file not found";
                var items = XDocument.Load(path).Root?.Elements("ShortcutItem").ToList() ?? new List<XElement>();
                return $"{items.Count} command(s), {items.Count(i => GetKeys(i).Count > 0)} with shortcuts";
            }
            catch (Exception ex) { return "file could not be read: " + ex.Message; }
        }

        private static ManagedCommand Resolve(BusbarPluginV2_R27.Models.BusbarInterface button, List<string> log)
        {
            // Without the panel no id can be built, so the button is reported as MISS.
            BusbarPluginV2_R27.Models.BusbarInterfacePanel panel = BusbarPluginV2_R27.Data.PluginDataStore.InterfacePanels.FirstOrDefault((BusbarPluginV2_R27.Models.BusbarInterfacePanel p) => p.Id == button.PanelId);
            if (panel == null) { log.Add($"MISS  {button.ButtonName}: panel {button.PanelId} not found"); return null; }
            // The tab name falls back from the panel's tab record to the plugin's current tab
            // name, then to a fixed default name.
            string myTab = BusbarPluginV2_R27.Data.PluginDataStore.CurrentPluginInfo?.TabName ?? "VELVEREN Busbar V2";
            string tab = BusbarPluginV2_R27.Data.PluginDataStore.InterfaceTabInfos.FirstOrDefault((BusbarPluginV2_R27.Models.BusbarPluginInterfaceTabInfo t) => t.Id == panel.TabId)?.Name ?? myTab;
            BusbarPluginV2_R27.Models.BusbarInterface stack = button.ButtonsParentId == null ? null : BusbarPluginV2_R27.Data.PluginDataStore.InterfaceButtons.FirstOrDefault((BusbarPluginV2_R27.Models.BusbarInterface b) => b.Id == button.ButtonsParentId);
            // Stacked buttons try two forms that include the stack's name before the plain
            // tab%panel%button form; the first id Revit has registered wins.
            var candidates = new List<string>();
            if (stack != null)
            {
                candidates.Add($"CustomCtrl_%{CommandIdPrefix}{tab}%{panel.Name}%{stack.ButtonName}%{button.ButtonName}");
                candidates.Add($"{CommandIdPrefix}{tab}%{panel.Name}%{stack.ButtonName}%{button.ButtonName}");
            }
            candidates.Add($"{CommandIdPrefix}{tab}%{panel.Name}%{button.ButtonName}");
            foreach (string code in candidates)
            {
                RevitCommandId rid = null;
                // An exception from the lookup counts as not registered, and the next form is
                // tried.
                try { rid = RevitCommandId.LookupCommandId(code); } catch { }
                if (rid != null) return new ManagedCommand { Button = button, CommandId = code, Key = button.ShortcutKey.Trim().ToUpperInvariant(), Paths = tab + ">" + panel.Name };
            }
            log.Add($"MISS  {button.ButtonName}: no registered command id among [{string.Join(" | ", candidates)}]");
            return null;
        }

        /// <summary>
        /// Shortcuts holds several keys separated by '#'; "AL#QA1" gives ["AL", "QA1"], and a
        /// missing attribute gives an empty list.
        /// </summary>
        private static List<string> GetKeys(XElement item) => ((string)item.Attribute("Shortcuts") ?? "").Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        /// <summary>
        /// An empty list removes the Shortcuts attribute instead of writing an empty one.
        /// </summary>
        private static void SetKeys(XElement item, List<string> keys) => item.SetAttributeValue("Shortcuts", keys.Count == 0 ? null : string.Join("#", keys));
        /// <summary>
        /// Prefers ButtonTextClear unless it is blank, then ButtonText, then ButtonName, and
        /// replaces the literal text \r\n with a space.
        /// </summary>
        private static string CommandName(BusbarPluginV2_R27.Models.BusbarInterface button) { string text = !string.IsNullOrWhiteSpace(button.ButtonTextClear) ? button.ButtonTextClear : button.ButtonText ?? button.ButtonName; return text.Replace("\\r\\n", " ").Trim(); }

        /// <summary>
        /// Writes the diagnostic log into the plugin's data folder.
        /// </summary>
        private static void WriteLog(List<string> log)
        {
            try
            {
                // The log overwrites the previous one, so it describes only the latest run; it is
                // skipped when the data folder does not exist.
                string folder = BusbarPluginV2_R27.Services.StorageService.PluginDataRoot;
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                File.WriteAllLines(Path.Combine(folder, "KeyboardShortcuts.log"), log);
            }
            catch { }
        }

        /// <summary>
        /// Reflection on Revit's internal shortcut service (UIFramework). Optional:
        /// when one of the members is missing in another Revit version, the plugin
        /// falls back to editing the shortcut file.
        /// </summary>
        private static class ShortcutApi
        {
            /// <summary>
            /// Type.GetType returns null when the assembly or type cannot be found; Available then
            /// reports false.
            /// </summary>
            private static readonly Type Helper = Type.GetType("UIFramework.ShortcutsHelper, UIFramework");
            private static readonly Type Service = Type.GetType("UIFrameworkServices.KeyboardShortcutService, UIFrameworkServices");
            private const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;

            public static bool Available(List<string> log)
            {
                // All four members are checked up front, because LoadCommands, Apply and Save call
                // them without null checks.
                bool ok = Helper?.GetMethod("LoadCommands", Static) != null
                          && Helper.GetProperty("Commands", Static) != null
                          && Helper.GetMethod("SaveShortcuts", Static) != null
                          && Service?.GetMethod("applyShortcutChanges", Static) != null;
                if (!ok) log.Add("Revit's shortcut service was not found — falling back to the shortcut file.");
                return ok;
            }

            public static IDictionary LoadCommands()
            {
                // LoadCommands fills the static Commands property, which is read right after it.
                Helper.GetMethod("LoadCommands", Static).Invoke(null, null);
                return (IDictionary)Helper.GetProperty("Commands", Static).GetValue(null);
            }

            public static string GetId(object item) => item.GetType().GetProperty("CommandId")?.GetValue(item) as string ?? "";
            /// <summary>
            /// Reads the Shortcuts collection as strings and drops null or empty entries; an item
            /// without the property yields an empty list.
            /// </summary>
            public static List<string> GetKeys(object item) { var v = item.GetType().GetProperty("Shortcuts")?.GetValue(item) as System.Collections.IEnumerable; return (v?.Cast<object>() ?? Enumerable.Empty<object>()).Select(k => k?.ToString()).Where(k => !string.IsNullOrEmpty(k)).ToList(); }
            public static void SetKeys(object item, List<string> keys)
            {
                // The '#'-joined text is set first; when that does not update the Shortcuts list,
                // the list itself is cleared and refilled.
                item.GetType().GetProperty("ShortcutsRep")?.SetValue(item, string.Join("#", keys));
                if (GetKeys(item).SequenceEqual(keys)) return;
                IList target = (IList)item.GetType().GetProperty("Shortcuts").GetValue(item);
                target.Clear();
                foreach (string k in keys) target.Add(k);
            }
            public static string GetRep(object item) => item.GetType().GetProperty("ShortcutsRep")?.GetValue(item) as string ?? "";

            /// <summary>Applies the changes on a copy, through applyShortcutChanges.</summary>
            public static void Apply(IDictionary commands)
            {
                // Builds a dictionary of the same type holding a copy of each item, and hands only
                // the copy to applyShortcutChanges.
                IDictionary copy = (IDictionary)Activator.CreateInstance(commands.GetType());
                foreach (DictionaryEntry e in commands) copy[e.Key] = Copy(e.Value);
                Service.GetMethod("applyShortcutChanges", Static).Invoke(null, new object[] { copy });
            }

            private static object Copy(object item)
            {
                object c = Activator.CreateInstance(item.GetType());
                // Copies every public read/write property that is not an indexer.
                foreach (PropertyInfo p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0) p.SetValue(c, p.GetValue(item));
                return c;
            }

            /// <summary>
            /// Passes the dictionary's values, the original items with the new keys, for Revit to
            /// write to KeyboardShortcuts.xml.
            /// </summary>
            public static void Save(IDictionary commands) => Helper.GetMethod("SaveShortcuts", Static).Invoke(null, new object[] { commands.Values });
        }
    }
}
