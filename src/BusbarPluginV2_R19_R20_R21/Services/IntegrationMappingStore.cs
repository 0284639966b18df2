/*
 * Holds one validated integration configuration for the life of the process and answers binding
 * lookups and mapping queries from it. LoadAsync fetches a configuration, checks it with
 * ValidateConfiguration, and publishes it as a single object in _published. If the fetch or the
 * check fails, it falls back to a local cache file. Every reader throws until a load has published
 * something. After a successful fetch the JSON is written back to the cache. Each snapshot method
 * deserializes the stored JSON again, so callers get a private copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Process-lifetime cache of the server mappings.
    /// </summary>
    public sealed class IntegrationMappingStore
    {
        /// <summary>
        /// Validates the parsed JSON before indexing it, so the lookups below cannot miss. The Json
        /// text is kept so later snapshots and the cache file come from the same text that was
        /// validated.
        /// </summary>
        private static PublishedConfiguration Prepare(string json)
        {
            var config = JsonConvert.DeserializeObject<IntegrationConfiguration>(json);
            ValidateConfiguration(config);
            // Parameter ids are unique after validation, so ToDictionary cannot throw here.
            var names = config.Parameters.ToDictionary(x => x.Id, x => x.ParameterName);
            return new PublishedConfiguration
            {
                Json = json,
                Names = config.Bindings.ToDictionary(
                    x => x.BindingKey,
                    x => names[x.ParameterId],
                    StringComparer.Ordinal)
            };
        }

        /// <summary>
        /// One permit, so only one LoadAsync call runs LoadCoreAsync at a time.
        /// </summary>
        private readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The whole configuration is replaced through one reference. Readers copy it to a local
        /// first, so they never see the Json of one version with the Names of another.
        /// </summary>
        private volatile PublishedConfiguration _published;

        /// <summary>
        /// Throwing variant of TryResolve for binding keys that must exist.
        /// </summary>
        public string Resolve(string bindingKey)
        {
            if (!TryResolve(bindingKey, out string value))
                throw new InvalidOperationException("Missing integration binding: " + bindingKey);
            return value;
        }
        public bool TryResolve(string bindingKey, out string value)
        {
            // Reads the volatile field once, so the null check and the lookup use the same object.
            var published = _published;
            // When a failed load has left a Warning, that message is reported instead of the
            // generic one.
            if (published == null)
                throw new InvalidOperationException(Warning ?? "Integration configuration has not been loaded.");
            // Keys match ordinally and case-sensitively, as set in Prepare. An unknown key returns
            // false rather than throwing.
            return published.Names.TryGetValue(bindingKey, out value);
        }
        public string ConfigurationVersion
        {
            get { return GetConfigurationSnapshot().ConfigurationVersion; }
        }

        public IntegrationConfiguration GetConfigurationSnapshot()
        {
            var published = _published;
            if (published == null)
                throw new InvalidOperationException(Warning ?? "Integration configuration has not been loaded.");
            // Builds a new object on every call, so changes a caller makes to it never reach the
            // published state.
            return JsonConvert.DeserializeObject<IntegrationConfiguration>(published.Json);
        }

        /// <summary>
        /// Reset at the start of each load. After a load it holds the last fallback or cache-write
        /// problem, or null if the load had none.
        /// </summary>
        public string Warning { get; private set; }

        public async Task LoadAsync(Func<Task<IntegrationConfiguration>> fetch, string cachePath)
        {
            await _loadLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Once anything is published, from a fetch or from the cache, later calls do
                // nothing. A load that published nothing leaves _published null, so the next call
                // tries again.
                if (_published != null)
                    return;
                await LoadCoreAsync(fetch, cachePath).ConfigureAwait(false);
            }
            finally
            {
                _loadLock.Release();
            }
        }

        private async Task LoadCoreAsync(Func<Task<IntegrationConfiguration>> fetch, string cachePath)
        {
            // Clears the previous message so a retry that succeeds does not still report the older
            // failure.
            Warning = null;
            PublishedConfiguration next;
            try
            {
                var fetched = await fetch().ConfigureAwait(false);
                // Round-trips the fetched object through JSON so the stored text, the cache file
                // and the snapshots all share one form. A validation failure in Prepare lands in
                // the same fallback as a fetch failure.
                next = Prepare(JsonConvert.SerializeObject(fetched));
            }
            catch (Exception ex)
            {
                // Never replace the current configuration with an empty or relabeled table.
                // Fall back to the validated local cache.
                try
                {
                    // The cache text goes through the same Prepare validation, so a damaged or
                    // older-schema cache is rejected like a bad response.
                    _published = Prepare(File.ReadAllText(cachePath));
                    Warning = "Integration configuration could not be refreshed. Using the last valid local cache. " + ex.Message;
                    return;
                }
                catch
                {
                    // Both sources failed, so nothing is published and the readers throw with this
                    // message.
                    Warning = "Integration configuration is unavailable. EasyBusbar import and SAP export cannot run. " + ex.Message;
                    return;
                }
            }
            // The current in-memory view is committed before the optional disk cache write.
            _published = next;
            // Writes to a uniquely named sibling file first, so the existing cache is replaced
            // whole or not at all.
            var tempPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(tempPath, next.Json);
                // File.Replace needs an existing target, and File.Move fails if the target exists,
                // hence the branch.
                if (File.Exists(cachePath))
                    File.Replace(tempPath, cachePath, null);
                else
                    File.Move(tempPath, cachePath);
            }
            catch (Exception cacheEx)
            {
                // The fetched configuration is already live, so a failed cache write only produces
                // a warning.
                Warning = "Integration configuration loaded, but the local cache could not be saved. " + cacheEx.Message;
            }
            finally
            {
                // Removes the temp file if the write or the swap stopped partway. Errors during
                // cleanup are ignored.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Returns active rows of one integration type, ordered by MappingKind, then SortOrder,
        /// then Id. For example, kind 1 with sort order 5 comes before kind 2 with sort order 1.
        /// </summary>
        public List<IntegrationParameterMapping> GetSnapshot(int integrationType)
        {
            return GetConfigurationSnapshot().Mappings
                .Where(x => x.IsActive == 1 && x.IntegrationType == integrationType)
                .OrderBy(x => x.MappingKind)
                .ThenBy(x => x.SortOrder)
                .ThenBy(x => x.Id)
                .ToList();
        }

        public List<IntegrationFamilyMapping> GetFamilyMappings()
        {
            // A missing FamilyMappings list counts as empty. Null entries and entries with a blank
            // pattern or family name are dropped rather than rejected.
            return (GetConfigurationSnapshot().FamilyMappings ?? new List<IntegrationFamilyMapping>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.MatchPattern) && !string.IsNullOrWhiteSpace(x.FamilyName))
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.Id)
                .ToList();
        }

        public static void ValidateConfiguration(IntegrationConfiguration configuration)
        {
            // Only schema version 2 is accepted, and the version string, parameters and bindings
            // must be present.
            if (configuration == null || configuration.SchemaVersion != 2 ||
                string.IsNullOrWhiteSpace(configuration.ConfigurationVersion) ||
                configuration.Parameters == null || configuration.Bindings == null)
                throw new InvalidDataException(
                    "A schema v2 integration configuration is required.");
            var parameters = configuration.Parameters;
            // Parameter names must be unique within a domain, compared case-sensitively, while the
            // same name may appear in different domains.
            if (parameters.Any(x => x == null || x.Id <= 0 ||
                x.ParameterDomain < 1 || x.ParameterDomain > 3 ||
                string.IsNullOrWhiteSpace(x.ParameterName)) ||
                parameters.GroupBy(x => x.Id).Any(g => g.Count() > 1) ||
                parameters.GroupBy(x => new { x.ParameterDomain, x.ParameterName })
                    .Any(g => g.Count() > 1))
                throw new InvalidDataException("Invalid or duplicate catalog parameters.");
            var byId = parameters.ToDictionary(x => x.Id);
            var bindings = configuration.Bindings;
            // The parameter-existence check makes the later byId lookups on bindings safe.
            if (bindings.Any(x => x == null || string.IsNullOrWhiteSpace(x.BindingKey) ||
                !byId.ContainsKey(x.ParameterId)) ||
                bindings.GroupBy(x => x.BindingKey).Any(g => g.Count() > 1))
                throw new InvalidDataException("Invalid or duplicate catalog bindings.");
            var bindingMap = bindings.ToDictionary(x => x.BindingKey, StringComparer.Ordinal);
            foreach (var key in IntegrationBindingKeys.Required)
            {
                // Keys under EasyBusbar.Field. must point at a domain 2 parameter, and all other
                // required keys at domain 1.
                int domain = key.StartsWith("EasyBusbar.Field.", StringComparison.Ordinal) ? 2 : 1;
                if (!bindingMap.TryGetValue(key, out var binding) ||
                    byId[binding.ParameterId].ParameterDomain != domain)
                    throw new InvalidDataException("Missing or invalid required binding: " + key);
            }
            // Field bindings must not differ only by case. For example, parameters named Width and
            // width in two field bindings are rejected.
            if (bindings.Where(x => x.BindingKey.StartsWith("EasyBusbar.Field.", StringComparison.Ordinal))
                .GroupBy(x => byId[x.ParameterId].ParameterName, StringComparer.OrdinalIgnoreCase)
                .Any(g => g.Count() > 1))
                throw new InvalidDataException("Ambiguous EasyBusbar JSON field names.");
            // Runs first so that Mappings is non-null with non-null rows and non-blank RuleKeys
            // before the loop reads them.
            Validate(configuration.Mappings);
            foreach (var row in configuration.Mappings)
            {
                // The Revit side must be domain 1 and the external side must be domain
                // IntegrationType + 1, so type 1 uses domain 2 and type 2 uses domain 3. Stored
                // names must equal the catalog names exactly.
                if (!byId.TryGetValue(row.RevitParameterId, out var revit) ||
                    revit.ParameterDomain != 1 ||
                    !byId.TryGetValue(row.ExternalParameterId, out var external) ||
                    external.ParameterDomain != row.IntegrationType + 1 ||
                    row.RevitParameterName != revit.ParameterName ||
                    row.ExternalParameterName != external.ParameterName)
                    throw new InvalidDataException("Invalid catalog link: " + row.RuleKey);
                if (row.IntegrationType != 1 ||
                    row.MappingKind != 1 ||
                    !row.RuleKey.StartsWith("Mapping.",
                        StringComparison.Ordinal))
                    continue;
                // For example, Mapping.ACI pairs with EasyBusbar.Field.ACI. If that binding
                // exists, it must use this row's external parameter.
                var fieldKey = "EasyBusbar.Field." +
                    row.RuleKey.Substring("Mapping.".Length);
                if (bindingMap.TryGetValue(fieldKey, out var field) &&
                    field.ParameterId != row.ExternalParameterId)
                    throw new InvalidDataException(
                        "JSON field and mapping must share a catalog entry: " + fieldKey);
            }
        }

        /// <summary>
        /// Row-level rules for the mapping list, also applied by ValidateConfiguration.
        /// </summary>
        public static void Validate(List<IntegrationParameterMapping> rows)
        {
            if (rows == null || rows.Count == 0)
                throw new InvalidDataException("The integration mapping response is empty.");
            if (rows.Any(x => x == null ||
                (x.IntegrationType != 1 &&
                 x.IntegrationType != 2) ||
                (x.MappingKind != 1 &&
                 x.MappingKind != 2) ||
                (x.IsActive != 0 && x.IsActive != 1) ||
                string.IsNullOrWhiteSpace(x.RuleKey) ||
                string.IsNullOrWhiteSpace(x.ExternalParameterName) ||
                string.IsNullOrWhiteSpace(x.RevitParameterName)))
                throw new InvalidDataException("Invalid integration mapping fields.");
            // Inactive rows count too, so a RuleKey cannot repeat within a type even when
            // disabled.
            if (rows.GroupBy(x => new { x.IntegrationType, x.RuleKey }).Any(g => g.Count() > 1))
                throw new InvalidDataException("Duplicate integration rule keys.");
            var active = rows.Where(x => x.IsActive == 1).ToList();
            foreach (int type in new[] { 1, 2 })
            {
                var normal = active.Where(x => x.IntegrationType == type && x.MappingKind == 1).ToList();
                // Among active normal rows, each type needs at least one, and each external name
                // may be targeted only once per type.
                if (normal.Count == 0 || normal.GroupBy(x => x.ExternalParameterName).Any(g => g.Count() > 1))
                    throw new InvalidDataException("Missing or ambiguous normal integration mappings.");
                if (!normal.Any(x => x.RuleKey == "Mapping.ACI"))
                    throw new InvalidDataException("The Mapping.ACI rule is required.");
            }
            string[] requiredSap = {
                "SpecialModule.AO.DirectionZero",
                "SpecialModule.AO.DirectionOther",
                "SpecialModule.AC.DirectionZero",
                "SpecialModule.AC.DirectionOther",
                "FireBarrier.Present",
                "FireBarrier.SideCrescent",
                "FireBarrier.SideRound"
            };
            foreach (var key in requiredSap)
            {
                // The earlier uniqueness check allows at most one match, so SingleOrDefault cannot
                // throw here.
                var row = active.SingleOrDefault(x =>
                    x.IntegrationType == 2 &&
                    x.MappingKind == 2 && x.RuleKey == key);
                // FireBarrier rules also need a non-empty FixedValue. The other required rules
                // only have to exist and be active.
                if (row == null || (key.StartsWith("FireBarrier.", StringComparison.Ordinal) &&
                    string.IsNullOrEmpty(row.FixedValue)))
                    throw new InvalidDataException("Missing required SAP rule: " + key);
            }
        }

        /// <summary>
        /// Pairs the validated JSON with its binding-key-to-parameter-name table, and is published
        /// as one unit.
        /// </summary>
        private sealed class PublishedConfiguration
        {
            public string Json;
            public Dictionary<string, string> Names;
        }
    }
}
