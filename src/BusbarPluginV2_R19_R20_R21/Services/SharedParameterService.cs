using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Data;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Runtime creation of Revit shared parameters required by the plugin.
    ///
    /// For each enabled plugin LookupParameter, a Revit ExternalDefinition is created in a
    /// shared-parameter file.  The parameter is then bound to busbar-relevant categories
    /// so it appears in Element Properties and can be read/written via the API.
    /// </summary>
    public static class SharedParameterService
    {
        // ------------------------------------------------------------------ constants

        private const string GroupName = "VELVEREN Busbar V2";

        public static readonly Guid VoltageDropInputParamGuid = new Guid("7a1f4c8b-5e2d-4c91-bf68-9c2d7e1a4b3f");
        public static readonly Guid VoltageDropOutputParamGuid = new Guid("3b9c8e54-7a18-4e6d-8f25-1d4b7a9c2e83");
        public static readonly Guid VoltageDropDropParamGuid = new Guid("e8a14d72-9b3f-4a1c-bd96-2c5e8f7a4d6b");
        public static readonly Guid VoltageDropLoadPowerParamGuid = new Guid("c2d9f4a7-6e1b-4d83-9f5c-2a8b7e3d1c6a");
        public static readonly Guid VoltageDropLoadCosPhiParamGuid = new Guid("a4f1d6c8-3e7b-4d52-9c1a-5b8d2e9f7a4c");
        public const string VoltageDropInputParamName = "EL_InputVoltage";
        public const string VoltageDropOutputParamName = "EL_OutputVoltage";
        public const string VoltageDropDropParamName = "EL_DroppedVoltage";
        public const string VoltageDropLoadPowerParamName = "EL_LoadPower";
        public const string VoltageDropLoadCosPhiParamName = "EL_LoadCosPhi";

        // Static per-line identifier stamped on busbar segments.
        public const string LineKeyParamName = "VELVEREN_LineKey";
        public static readonly Guid LineKeyParamGuid = new Guid("7e17e7e1-0000-4000-8000-000000000001");

        // Per-member schedule identity used by the BOM schedules.
        public const string BomKeyParamName = "VELVEREN_BOM_Key";
        public static readonly Guid BomKeyParamGuid = new Guid("7e17e7e1-0000-4000-8000-000000000002");
        public const string BomGroupParamName = "VELVEREN_BOM_Group";
        public static readonly Guid BomGroupParamGuid = new Guid("7e17e7e1-0000-4000-8000-000000000003");

        /// <summary>BuiltInCategories that should receive the plugin's shared parameters.</summary>
        public static readonly BuiltInCategory[] BusbarCategories = new[]
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
        };

        private static readonly HashSet<string> _processedDocKeys = new HashSet<string>();

        // ------------------------------------------------------------------ shared param file header

        private const string FileHeader =
            "# This is a Revit shared parameter file.\r\n" +
            "# Do not edit manually.\r\n" +
            "*META\tVERSION\tMINVERSION\r\n" +
            "META\t2\t1\r\n" +
            "*GROUP\tID\tNAME\r\n" +
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n";

        // ------------------------------------------------------------------ public API

        /// <summary>
        /// Resets the plugin's shared parameter file to an empty header.
        /// </summary>
        public static void ResetParameterFile()
        {
            try
            {
                if (string.IsNullOrEmpty(StorageService.PluginDataRoot)) return;

                var path = Path.Combine(StorageService.PluginDataRoot, "BusbarPlugInSharedParameters.txt");
                File.WriteAllText(path, FileHeader);
            }
            catch (Exception)
                { }
        }

        /// <summary>
        /// Points Revit at the plugin's dedicated shared-parameter file, unless Revit is
        /// already pointed at a different shared-parameter file that exists on disk.
        /// </summary>
        public static void SetActiveSharedParameterFile(UIApplication uiApp)
        {
            if (uiApp == null) return;
            if (string.IsNullOrEmpty(StorageService.PluginDataRoot)) return;

            try
            {
                uiApp.Application.SharedParametersFilename =
                    ResolveTargetSharedParameterFilePath(uiApp);
            }
            catch (Exception)
                { }
        }

        /// <summary>
        /// Resolves which shared-parameter .txt file the plugin should create definitions in:
        /// the currently-set file if Revit is already pointed at one that exists on disk
        /// (and isn't the plugin's own file), otherwise the plugin's own data-root file.
        /// </summary>
        internal static string ResolveTargetSharedParameterFilePath(UIApplication uiApp)
        {
            var pluginPath = Path.Combine(
                StorageService.PluginDataRoot,
                "BusbarPlugInSharedParameters.txt");

            try
            {
                var existing = uiApp.Application.SharedParametersFilename;
                if (!string.IsNullOrWhiteSpace(existing)
                    && File.Exists(existing)
                    && !string.Equals(
                        Path.GetFullPath(existing),
                        Path.GetFullPath(pluginPath),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return existing;
                }
            }
            catch
            {
                // no shared params file at all — fall through to create the plugin's own
            }

            if (!File.Exists(pluginPath))
                File.WriteAllText(pluginPath, FileHeader);

            return pluginPath;
        }

        /// <summary>
        /// Startup-time unbind: removes the bindings of plugin-managed shared parameters
        /// (names/GUIDs from the plugin's shared parameter file, startup lookup parameters,
        /// voltage-drop parameters and the BusbarParameter API names) from the document.
        /// Also resets the plugin's shared parameter file and the per-document processed cache.
        /// </summary>
        public static int UnbindStartupParameters(Document doc)
        {
            var guidSet = new HashSet<Guid>();
            var nameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Collect existing managed parameter names/GUIDs from plugin-owned shared params file.
            try
            {
                string sharedParamFile = string.IsNullOrEmpty(StorageService.PluginDataRoot)
                    ? null
                    : Path.Combine(StorageService.PluginDataRoot, "BusbarPlugInSharedParameters.txt");

                if (!string.IsNullOrEmpty(sharedParamFile) && File.Exists(sharedParamFile))
                {
                    var lines = File.ReadAllLines(sharedParamFile);
                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        if (!line.StartsWith("PARAM\t", StringComparison.Ordinal))
                            continue;

                        var parts = line.Split('\t');
                        if (parts.Length < 3)
                            continue;

                        if (Guid.TryParse(parts[1], out var guid))
                            guidSet.Add(guid);
                        if (!string.IsNullOrWhiteSpace(parts[2]))
                            nameSet.Add(parts[2]);
                    }
                }
            }
            catch
            {
                // ignore shared parameter file read issues
            }

            try { ResetParameterFile(); } catch { }

            try
            { if (doc != null) _processedDocKeys.Remove(doc.Title + "|" + doc.PathName); }
            catch { }

            if (doc == null || doc.IsFamilyDocument)
                return 0;

            // Startup parameters (IsStartupParameter flag on enabled lookup-parameter rows).
            var requiredLp = PluginDataStore.LookupParameters ?? new List<BusbarPluginLookupParameter>();
            foreach (var lp in requiredLp)
            {
                if (lp == null) continue;
                if (lp.Enable != 1) continue;
                if (lp.IsStartupParameter != 1) continue;

                if (!string.IsNullOrWhiteSpace(lp.Guid) &&
                    Guid.TryParse(lp.Guid, out var guid))
                {
                    guidSet.Add(guid);
                }

                if (!string.IsNullOrWhiteSpace(lp.Name))
                    nameSet.Add(lp.Name);
            }

            // Voltage-drop parameters.
            guidSet.Add(VoltageDropInputParamGuid);
            guidSet.Add(VoltageDropOutputParamGuid);
            guidSet.Add(VoltageDropDropParamGuid);
            guidSet.Add(VoltageDropLoadPowerParamGuid);
            guidSet.Add(VoltageDropLoadCosPhiParamGuid);
            nameSet.Add(VoltageDropInputParamName);
            nameSet.Add(VoltageDropOutputParamName);
            nameSet.Add(VoltageDropDropParamName);
            nameSet.Add(VoltageDropLoadPowerParamName);
            nameSet.Add(VoltageDropLoadCosPhiParamName);

            // Enum API names (and the alias with/without the EL_ prefix).
            foreach (BusbarParameter p in Enum.GetValues(typeof(BusbarParameter)))
            {
                var name = p.ApiName();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                nameSet.Add(name);
                if (name.StartsWith("EL_", StringComparison.OrdinalIgnoreCase))
                {
                    nameSet.Add(name.Substring("EL_".Length));
                }
                else
                {
                    nameSet.Add("EL_" + name);
                }
            }

            if (guidSet.Count == 0 && nameSet.Count == 0)
                return 0;

            var toRemove = new List<Definition>();
            var bindings = doc.ParameterBindings;
            var bindingIterator = bindings.ForwardIterator();

            bindingIterator.Reset();
            while (bindingIterator.MoveNext())
            {
                var definition = bindingIterator.Key;
                if (definition == null)
                    continue;

                bool match = false;

                if (definition is ExternalDefinition ext && guidSet.Contains(ext.GUID))
                {
                    match = true;
                }
                else if (nameSet.Contains(definition.Name ?? string.Empty))
                {
                    match = true;
                }

                if (match)
                    toRemove.Add(definition);
            }

            if (toRemove.Count == 0)
                return 0;

            int removed = 0;
            using (var tx = new Transaction(doc, "VELVEREN - Unbind Startup Shared Parameters"))
            {
                tx.Start();
                try
                {
                    foreach (var def in toRemove)
                    {
                        try
                        {
                            if (doc.ParameterBindings.Remove(def))
                                removed++;
                        }
                        catch
                        {
                            // continue on individual remove failure
                        }
                    }
                    tx.Commit();
                }
                catch
                {
                    if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                        tx.RollBack();
                }
            }

            return removed;
        }

        /// <summary>
        /// Creates any enabled startup LookupParameter entries that are not yet bound to the document.
        /// Runs once per document; skips if the parameters are already bound.
        /// </summary>
        public static void EnsureSharedParameters(UIApplication uiApp, Document doc)
        {
            if (uiApp == null || doc == null) return;
            if (doc.IsFamilyDocument) return;
            if (string.IsNullOrEmpty(StorageService.PluginDataRoot)) return;

            var docKey = doc.Title + "|" + doc.PathName;
            if (_processedDocKeys.Contains(docKey))
                return;

            try
            {
                var enabledLp = PluginDataStore.LookupParameters
                    .Where(p => p.Enable == 1 && p.IsStartupParameter == 1)
                    .ToList();

                if (!enabledLp.Any())
                {
                    _processedDocKeys.Add(docKey);
                    return;
                }

                var existingBindings = GetExistingParameterNames(doc);
                bool allDone = enabledLp.All(p => existingBindings.Contains(p.Name, StringComparer.OrdinalIgnoreCase));
                if (allDone)
                {
                    _processedDocKeys.Add(docKey);
                    return;
                }

                // Create definitions in the shared parameter file so they have GUIDs.
                var targetPath = ResolveTargetSharedParameterFilePath(uiApp);
                uiApp.Application.SharedParametersFilename = targetPath;
                var defFile = uiApp.Application.OpenSharedParameterFile();
                if (defFile == null) return;

                var group = defFile.Groups[GroupName] ?? defFile.Groups.Create(GroupName);

                using (var tx = new Transaction(doc, "VELVEREN - Create Shared Parameters"))
                {
                    tx.Start();

                    // re-check inside transaction.
                    existingBindings = GetExistingParameterNames(doc);

                    foreach (var lp in enabledLp)
                    {
                        if (existingBindings.Contains(lp.Name, StringComparer.OrdinalIgnoreCase))
                            continue;

                        // Get or create external definition.
                        var def = group.Definitions[lp.Name];
                        if (def == null)
                        {
                            // Resolve datatype name.
                            var dtDef = PluginDataStore.LookupDataTypes
                                .FirstOrDefault(t => t.Id == lp.DataTypeId);

                            var options = new ExternalDefinitionCreationOptions(lp.Name,
                                GetParameterType(dtDef?.Name ?? "Text"));

                            // Keep GUID deterministic when provided.
                            if (!string.IsNullOrWhiteSpace(lp.Guid) &&
                                Guid.TryParse(lp.Guid, out var guid))
                            {
                                options.GUID = guid;
                            }

                            options.UserModifiable = true;
                            def = group.Definitions.Create(options);
                        }

                        if (def == null) continue;

                        // Build category set from lp.CategoryId (comma-separated ints).
                        var catSet = BuildCategorySet(uiApp, doc, lp.CategoryId);
                        if (catSet.IsEmpty) continue;

                        var bpg = ResolveBuiltInParameterGroup(lp.BuiltinParameterGroupId);

                        var binding = uiApp.Application.Create.NewInstanceBinding(catSet);
                        doc.ParameterBindings.Insert(def, binding, bpg);
                    }

                    tx.Commit();
                }

                _processedDocKeys.Add(docKey);
            }
            catch (Exception)
                { /* shared parameter creation failure must never crash the add-in */ }
        }

        /// <summary>
        /// Writes a definition for every enabled lookup parameter that has a GUID into the
        /// shared parameter file, without binding anything. Returns the number of definitions created.
        /// </summary>
        public static int EnsureCanonicalDefinitionsWrittenToFile(UIApplication uiApp)
        {
            if (uiApp == null) return 0;
            if (string.IsNullOrEmpty(StorageService.PluginDataRoot)) return 0;

            try
            {
                var withGuid = PluginDataStore.LookupParameters
                    .Where(p => p.Enable == 1 && !string.IsNullOrWhiteSpace(p.Guid))
                    .ToList();

                if (!withGuid.Any())
                    return 0;

                var targetPath = ResolveTargetSharedParameterFilePath(uiApp);
                uiApp.Application.SharedParametersFilename = targetPath;
                var defFile = uiApp.Application.OpenSharedParameterFile();
                if (defFile == null) return 0;

                var group = defFile.Groups[GroupName] ?? defFile.Groups.Create(GroupName);

                int created = 0;
                foreach (var lp in withGuid)
                {
                    if (group.Definitions[lp.Name] != null)
                        continue;

                    var dtDef = PluginDataStore.LookupDataTypes
                        .FirstOrDefault(t => t.Id == lp.DataTypeId);

                    var options = new ExternalDefinitionCreationOptions(lp.Name,
                        GetParameterType(dtDef?.Name ?? "Text"));

                    if (!string.IsNullOrWhiteSpace(lp.Guid) &&
                        Guid.TryParse(lp.Guid, out var guid))
                    {
                        options.GUID = guid;
                    }

                    options.UserModifiable = true;
                    if (group.Definitions.Create(options) != null)
                        created++;
                }

                return created;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Binds the enabled lookup parameters that back a visible Product-List column and are
        /// not yet bound to the document (nor already present on busbar elements or their types).
        /// </summary>
        public static void EnsureScheduleParametersBound(UIApplication uiApp, Document doc)
        {
            if (uiApp == null || doc == null) return;
            if (doc.IsFamilyDocument) return;
            if (string.IsNullOrEmpty(StorageService.PluginDataRoot)) return;

            try
            {
                var lookupById = PluginDataStore.LookupParameters
                    .Where(lp => lp != null && lp.Enable == 1)
                    .GroupBy(lp => lp.Id)
                    .ToDictionary(g => g.Key, g => g.First());

                var columnParameters = new List<BusbarPluginLookupParameter>();
                foreach (var spf in PluginDataStore.ProductListFormParameters
                             ?? new List<BusbarPluginProductListFormParameter>())
                {
                    if (spf == null || spf.Status != 1 || spf.Visible != 1) continue;

                    BusbarPluginLookupParameter lp;
                    if (spf.ParameterId.HasValue
                        && lookupById.TryGetValue(spf.ParameterId.Value, out lp)
                        && !string.IsNullOrWhiteSpace(lp.Name))
                    {
                        columnParameters.Add(lp);
                    }
                }

                if (columnParameters.Count == 0) return;

                var existingBindings = GetExistingParameterNames(doc);
                var missing = columnParameters
                    .Where(lp => !existingBindings.Contains(lp.Name, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (missing.Count == 0) return;

                // Parameters already present on busbar elements (e.g. family parameters) are not
                // created again as shared parameters.
                var familyBackedNames = GetBusbarElementParameterNames(doc);
                missing = missing
                    .Where(lp => !familyBackedNames.Contains(lp.Name))
                    .ToList();
                if (missing.Count == 0) return;

                var targetPath = ResolveTargetSharedParameterFilePath(uiApp);
                uiApp.Application.SharedParametersFilename = targetPath;
                var defFile = uiApp.Application.OpenSharedParameterFile();
                if (defFile == null) return;

                var group = defFile.Groups[GroupName] ?? defFile.Groups.Create(GroupName);

                using (var tx = new Transaction(doc, "VELVEREN - Bind Schedule Parameters"))
                {
                    tx.Start();
                    existingBindings = GetExistingParameterNames(doc);

                    Category baseCategory = null;
                    try { baseCategory = Category.GetCategory(doc, BuiltInCategory.OST_DuctFitting); }
                    catch { }

                    foreach (var lp in missing)
                    {
                        if (existingBindings.Contains(lp.Name, StringComparer.OrdinalIgnoreCase))
                            continue;

                        var def = group.Definitions[lp.Name];
                        if (def == null)
                        {
                            var dtDef = PluginDataStore.LookupDataTypes
                                .FirstOrDefault(t => t.Id == lp.DataTypeId);

                            var options = new ExternalDefinitionCreationOptions(
                                lp.Name,
                                GetParameterType(dtDef?.Name ?? "Text"));

                            if (!string.IsNullOrWhiteSpace(lp.Guid) &&
                                Guid.TryParse(lp.Guid, out var guid))
                            {
                                options.GUID = guid;
                            }

                            options.UserModifiable = true;
                            def = group.Definitions.Create(options);
                        }
                        if (def == null) continue;

                        var catSet = BuildCategorySet(uiApp, doc, lp.CategoryId);
                        if (baseCategory != null)
                        {
                            try
                            {
                                if (!catSet.Contains(baseCategory))
                                    catSet.Insert(baseCategory);
                            }
                            catch { }
                        }

                        if (catSet.IsEmpty) continue;

                        var bpg = ResolveBuiltInParameterGroup(lp.BuiltinParameterGroupId);
                        var binding = uiApp.Application.Create.NewInstanceBinding(catSet);
                        try { doc.ParameterBindings.Insert(def, binding, bpg); }
                        catch { }
                    }

                    tx.Commit();
                }
            }
            catch (Exception)
                { /* schedule-parameter binding failure must never crash the add-in */ }
        }

        /// <summary>
        /// Binds the line identity parameters ("LineId", "Line Name") found in any group of the
        /// shared parameter file to the busbar categories.
        /// </summary>
        public static void EnsureLineIdentityBound(UIApplication uiApp, Document doc)
        {
            if (uiApp == null || doc == null || doc.IsFamilyDocument) return;
            if (string.IsNullOrEmpty(StorageService.PluginDataRoot)) return;

            try
            {
                EnsureCanonicalDefinitionsWrittenToFile(uiApp);

                var targetPath = ResolveTargetSharedParameterFilePath(uiApp);
                if (!File.Exists(targetPath)) return;

                uiApp.Application.SharedParametersFilename = targetPath;
                var defFile = uiApp.Application.OpenSharedParameterFile();
                if (defFile == null) return;

                var identityNames = new[] { "LineId", "Line Name" };
                var definitions = new List<ExternalDefinition>();
                foreach (var name in identityNames)
                {
                    foreach (DefinitionGroup g in defFile.Groups)
                    {
                        if (g.Definitions[name] is ExternalDefinition def)
                        {
                            definitions.Add(def);
                            break;
                        }
                    }
                }

                if (definitions.Count == 0) return;

                using (var tx = new Transaction(doc, "VELVEREN - Bind Line Identity Parameters"))
                {
                    tx.Start();
                    try
                    {
                        var catSet = BuildBusbarCategorySet(uiApp, doc);
                        if (!catSet.IsEmpty)
                        {
                            foreach (var def in definitions)
                            {
                                var binding = uiApp.Application.Create.NewInstanceBinding(catSet);
                                try { doc.ParameterBindings.Insert(def, binding, BuiltInParameterGroup.PG_DATA); }
                                catch { }
                            }
                        }
                        tx.Commit();
                    }
                    catch
                    {
                        if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                            tx.RollBack();
                    }
                }
            }
            catch (Exception)
                { }
        }

        public static void EnsureTakeoffKeyBound(UIApplication uiApp, Document doc)
        {
            EnsurePluginTextParameterBound(uiApp, doc, LineKeyParamName, LineKeyParamGuid, "VELVEREN - Bind Takeoff Line Key");
        }

        public static void EnsureBomScheduleKeysBound(UIApplication uiApp, Document doc)
        {
            EnsurePluginTextParameterBound(uiApp, doc, BomKeyParamName, BomKeyParamGuid, "VELVEREN - Bind BOM Schedule Key");
            EnsurePluginTextParameterBound(uiApp, doc, BomGroupParamName, BomGroupParamGuid, "VELVEREN - Bind BOM Schedule Group");
        }

        /// <summary>
        /// Creates (if needed) and binds a plugin-owned Text parameter with a fixed GUID to the busbar categories.
        /// </summary>
        private static void EnsurePluginTextParameterBound(UIApplication uiApp, Document doc, string paramName, Guid paramGuid, string transactionName)
        {
            if (uiApp == null || doc == null || doc.IsFamilyDocument) return;
            if (string.IsNullOrEmpty(StorageService.PluginDataRoot)) return;

            try
            {
                if (GetExistingParameterNames(doc).Contains(paramName, StringComparer.OrdinalIgnoreCase))
                    return;

                var targetPath = ResolveTargetSharedParameterFilePath(uiApp);
                uiApp.Application.SharedParametersFilename = targetPath;
                var defFile = uiApp.Application.OpenSharedParameterFile();
                if (defFile == null) return;

                var group = defFile.Groups[GroupName] ?? defFile.Groups.Create(GroupName);

                var def = group.Definitions[paramName];
                if (def == null)
                {
                    var options = new ExternalDefinitionCreationOptions(paramName, GetParameterType("Text"))
                    {
                        GUID = paramGuid,
                        UserModifiable = true,
                    };
                    def = group.Definitions.Create(options);
                }

                if (def == null) return;

                using (var tx = new Transaction(doc, transactionName))
                {
                    tx.Start();
                    try
                    {
                        var catSet = BuildBusbarCategorySet(uiApp, doc);
                        if (!catSet.IsEmpty)
                        {
                            var binding = uiApp.Application.Create.NewInstanceBinding(catSet);
                            try { doc.ParameterBindings.Insert(def, binding, BuiltInParameterGroup.PG_DATA); }
                            catch { }
                        }
                        tx.Commit();
                    }
                    catch
                    {
                        if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                            tx.RollBack();
                    }
                }
            }
            catch (Exception)
                { }
        }

        /// <summary>
        /// Creates (if needed) and binds the voltage-drop Number parameters to the busbar categories.
        /// </summary>
        public static void EnsureVoltageDropParametersBound(UIApplication uiApp, Document doc)
        {
            if (uiApp == null || doc == null) return;
            if (doc.IsFamilyDocument) return;
            if (string.IsNullOrEmpty(StorageService.PluginDataRoot)) return;

            try
            {
                var specs = new[]
                {
                    new { Name = VoltageDropInputParamName, Guid = VoltageDropInputParamGuid },
                    new { Name = VoltageDropOutputParamName, Guid = VoltageDropOutputParamGuid },
                    new { Name = VoltageDropDropParamName, Guid = VoltageDropDropParamGuid },
                    new { Name = VoltageDropLoadPowerParamName, Guid = VoltageDropLoadPowerParamGuid },
                    new { Name = VoltageDropLoadCosPhiParamName, Guid = VoltageDropLoadCosPhiParamGuid },
                };

                var existingBindings = GetExistingParameterNames(doc);
                if (specs.All(s => existingBindings.Contains(s.Name, StringComparer.OrdinalIgnoreCase)))
                    return;

                var targetPath = ResolveTargetSharedParameterFilePath(uiApp);
                uiApp.Application.SharedParametersFilename = targetPath;
                var defFile = uiApp.Application.OpenSharedParameterFile();
                if (defFile == null) return;

                var group = defFile.Groups[GroupName] ?? defFile.Groups.Create(GroupName);

                using (var tx = new Transaction(doc, "VELVEREN - Bind Voltage Drop Parameters"))
                {
                    tx.Start();
                    existingBindings = GetExistingParameterNames(doc);

                    var catSet = BuildBusbarCategorySet(uiApp, doc);
                    if (catSet.IsEmpty)
                    {
                        tx.RollBack();
                        return;
                    }

                    foreach (var spec in specs)
                    {
                        if (existingBindings.Contains(spec.Name, StringComparer.OrdinalIgnoreCase))
                            continue;

                        var def = group.Definitions[spec.Name];
                        if (def == null)
                        {
                            var options = new ExternalDefinitionCreationOptions(spec.Name, GetParameterType("Number"))
                            {
                                GUID = spec.Guid,
                                UserModifiable = true,
                            };
                            def = group.Definitions.Create(options);
                        }

                        if (def == null) continue;

                        var binding = uiApp.Application.Create.NewInstanceBinding(catSet);
                        try { doc.ParameterBindings.Insert(def, binding, ResolveBuiltInParameterGroup(0)); }
                        catch { }
                    }

                    tx.Commit();
                }
            }
            catch (Exception)
                { }
        }

        // ------------------------------------------------------------------ private helpers

        private static CategorySet BuildBusbarCategorySet(UIApplication uiApp, Document doc)
        {
            var catSet = uiApp.Application.Create.NewCategorySet();
            foreach (var token in BusbarCategories)
            {
                try
                {
                    var cat = Category.GetCategory(doc, token);
                    if (cat != null) catSet.Insert(cat);
                }
                catch { }
            }
            return catSet;
        }

        /// <summary>
        /// Names of all parameters present on busbar element instances and their types.
        /// </summary>
        private static HashSet<string> GetBusbarElementParameterNames(Document doc)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var seenTypeIds = new HashSet<ElementId>();
                var elements = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(BusbarCategories.ToList()))
                    .WhereElementIsNotElementType();

                foreach (Element element in elements)
                {
                    var typeId = element.GetTypeId();
                    if (!seenTypeIds.Add(typeId ?? ElementId.InvalidElementId))
                        continue;

                    AddParameterNames(element, names);
                    if (typeId != null && typeId != ElementId.InvalidElementId)
                        AddParameterNames(doc.GetElement(typeId), names);
                }
            }
            catch { }
            return names;
        }

        private static void AddParameterNames(Element element, HashSet<string> names)
        {
            if (element == null) return;

            foreach (Parameter parameter in element.Parameters)
            {
                var name = parameter?.Definition?.Name;
                if (!string.IsNullOrEmpty(name))
                    names.Add(name);
            }
        }

        private static List<string> GetExistingParameterNames(Document doc)
        {
            var names = new List<string>();

            var bindings = doc.ParameterBindings;
            var bindingIterator = bindings.ForwardIterator();
            bindingIterator.Reset();
            while (bindingIterator.MoveNext())
            {
                var definition = bindingIterator.Key;
                if (definition != null)
                    names.Add(definition.Name);
            }

            return names;
        }

        private static CategorySet BuildCategorySet(UIApplication uiApp, Document doc, string categoryIdsCsv)
        {
            var catSet = uiApp.Application.Create.NewCategorySet();
            if (string.IsNullOrWhiteSpace(categoryIdsCsv))
                return catSet;

            foreach (var part in categoryIdsCsv.Split(','))
            {
                if (!int.TryParse(part.Trim(), out var categoryId))
                    continue;

                try
                {
                    var cat = Category.GetCategory(doc, new ElementId(categoryId));
                    if (cat != null) catSet.Insert(cat);
                }
                catch { }
            }

            return catSet;
        }

        private static BuiltInParameterGroup ResolveBuiltInParameterGroup(int groupId)
        {
            var group = PluginDataStore.BuiltinParameterGroups
                .FirstOrDefault(g => g.Id == groupId);

            if (group == null)
                return BuiltInParameterGroup.PG_DATA;

            try
            {
                return (BuiltInParameterGroup)group.ParameterGroupId;
            }
            catch
            {
                return BuiltInParameterGroup.PG_DATA;
            }
        }

        private static ParameterType GetParameterType(string name)
        {
            switch (name?.Trim().ToUpperInvariant())
            {
                case "TEXT": return ParameterType.Text;
                case "INTEGER": return ParameterType.Integer;
                case "NUMBER": return ParameterType.Number;
                case "LENGTH": return ParameterType.Length;
                default: return ParameterType.Text;
            }
        }
    }
}
