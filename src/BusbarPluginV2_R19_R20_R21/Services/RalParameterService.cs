/*
 * Reads, merges and writes one text parameter on Revit elements, and pushes the route session's
 * RAL description onto the elements of a completed route. Resolve picks the parameter, by a
 * configured GUID from PluginDataStore or else by a unique shared name, and Read, Write and
 * ApplyToCompletedRoute all go through it. ApplyToCompletedRoute writes inside a transaction
 * nested in a group, re-reads every value after commit and only then assimilates the group.
 * MergeValues lets callers combine values from several elements and refuses when they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Updaters;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Reads, merges and writes the VELVEREN_RAL_CODE text parameter of route elements.
    /// </summary>
    internal static class RalParameterService
    {
        private const string ParameterName = "VELVEREN_RAL_CODE";

        /// <summary>
        /// Applies the already-captured route RAL to every newly completed route element inside its own transaction group.
        /// This deliberately operates only on the RouteSession new-route ids; it never adopts a leg element's value.
        /// </summary>
        internal static void ApplyToCompletedRoute(Document doc)
        {
            // A missing combo or an empty description ends here without touching the document.
            string ral = RouteSession.Combo?.RalDescription;
            if (string.IsNullOrEmpty(ral)) return;

            if (!RouteSession.IsCurrentDocument(doc))
                throw new InvalidOperationException("The RAL selection belongs to another route document.");

            // Ids whose elements no longer exist are dropped, and if none remain no transaction is
            // started.
            List<ElementId> ids = RouteSession.ElementIds.Where(id => doc.GetElement(id) != null).ToList();
            if (ids.Count == 0) return;

            try
            {
                using (TransactionGroup tg = new TransactionGroup(doc, "VELVEREN - Route RAL"))
                {
                    tg.Start();
                    using (Transaction tx = new Transaction(doc, "VELVEREN - Apply Route RAL"))
                    {
                        tx.Start();
                        // The returned object gathers failure details that are added to the
                        // message when the commit does not succeed.
                        var failures = RouteParameterFinalizer.ConfigureFailures(tx);
                        foreach (ElementId id in ids)
                        {
                            Element e = doc.GetElement(id);
                            // Ownership is re-checked per element, and one failure throws, so the
                            // transaction is disposed uncommitted and Revit rolls it back.
                            if (!RouteSession.Owns(e))
                                throw new InvalidOperationException("Element " + id + ": route ownership changed.");
                            Write(e, ral);
                        }
                        var status = tx.Commit();
                        if (status != TransactionStatus.Committed)
                            throw new InvalidOperationException("RAL transaction " + status + ".\n" + failures.Details);
                    }

                    /* Read again after commit to verify the stored value. */
                    foreach (ElementId id in ids)
                    {
                        Element e = doc.GetElement(id);
                        // The comparison is ordinal, so the stored text must match exactly,
                        // including case; a mismatch throws before Assimilate, and the
                        // unassimilated group is rolled back when disposed.
                        if (!RouteSession.Owns(e) || !string.Equals(Read(e), ral, StringComparison.Ordinal))
                            throw new InvalidOperationException("Element " + id + ": VELVEREN_RAL_CODE could not be verified.");
                    }
                    // Assimilate merges the inner transaction into a single undo step.
                    if (tg.Assimilate() != TransactionStatus.Committed)
                        throw new InvalidOperationException("The route RAL transaction could not be committed.");
                }
            }
            catch (Exception ex)
            {
                // Failures raised inside the try, including the ones thrown above, are wrapped
                // with the original message appended and kept as the inner exception.
                throw new InvalidOperationException(
                    "Route geometry and catalog parameters were completed, but VELVEREN_RAL_CODE could not be applied. The RAL step does not change route geometry.\n"
                    + ex.Message, ex);
            }
        }

        private static Parameter Resolve(Element element)
        {
            // Uses the first enabled lookup entry whose name matches case-insensitively.
            BusbarPluginLookupParameter cfg = PluginDataStore.LookupParameters?
                .FirstOrDefault(p => p.Enable == 1
                    && string.Equals(p.Name, ParameterName, StringComparison.OrdinalIgnoreCase));
            // When a GUID parses, the lookup is by GUID only, and an element without it gives null
            // with no fallback to the name search.
            if (cfg != null && Guid.TryParse(cfg.Guid, out Guid guid))
                return element.get_Parameter(guid);

            // Only shared parameters with this name count: two or more is ambiguous and throws,
            // and none returns null.
            var shared = element.GetParameters(ParameterName).Where(p => p.IsShared).ToList();
            if (shared.Count > 1)
                throw new RalPreservationException(string.Format(
                    "Element {0}: multiple shared {1} parameters.", element.Id, ParameterName));
            return shared.SingleOrDefault();
        }

        public static string Read(Element source)
        {
            Parameter p = Resolve(source);
            // A missing parameter reads as an empty string, the same as unset text.
            if (p == null) return string.Empty;
            if (p.StorageType != StorageType.String)
                throw new RalPreservationException(string.Format(
                    "Element {0}: {1} must be Text.", source.Id, ParameterName));
            return p.AsString() ?? string.Empty;
        }

        public static string MergeValues(IEnumerable<string> values)
        {
            // Null counts as empty, so {"A", null, ""} has two distinct values and throws, listing
            // the blank one as <empty>.
            var distinct = values.Select(v => v ?? string.Empty).Distinct(StringComparer.Ordinal).ToList();
            if (distinct.Count > 1)
                throw new RalPreservationException(
                    "Join cancelled: one straight section contains different VELVEREN_RAL_CODE values (" +
                    string.Join(", ", distinct.Select(v => v.Length == 0 ? "<empty>" : v)) +
                    "). Make the values consistent before joining. No changes were saved.");
            // An empty input sequence yields an empty string.
            return distinct.FirstOrDefault() ?? string.Empty;
        }

        public static void Write(Element target, string value)
        {
            value = value ?? string.Empty;
            Parameter parameter = Resolve(target);
            // Clearing a value on an element without the parameter does nothing, while a non-empty
            // value needs a text parameter or throws.
            if (parameter == null && value.Length == 0) return;
            if (parameter == null || parameter.StorageType != StorageType.String)
                throw new RalPreservationException(string.Format(
                    "Element {0}: cannot preserve {1}. Synchronize the Text shared parameter for the target category.",
                    target.Id, ParameterName));

            string old = parameter.AsString() ?? string.Empty;
            // Set is called only when the value differs, so an equal value on a read-only
            // parameter passes.
            if (!string.Equals(old, value, StringComparison.Ordinal)
                && (parameter.IsReadOnly || !parameter.Set(value)))
                throw new RalPreservationException(string.Format(
                    "Element {0}: {1} could not be preserved.", target.Id, ParameterName));

            // Other writable text parameters with the same name are brought in line; failures
            // there are swallowed and do not affect the result.
            foreach (Parameter duplicate in target.GetParameters(ParameterName))
            {
                if (duplicate == null || duplicate.Id.Equals(parameter.Id)
                    || duplicate.IsReadOnly || duplicate.StorageType != StorageType.String) continue;
                if (!string.Equals(duplicate.AsString() ?? string.Empty, value, StringComparison.Ordinal))
                {
                    try { duplicate.Set(value); }
                    catch { /* same-name custom parameter is not the service parameter */ }
                }
            }
        }
    }
}
