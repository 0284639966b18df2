/*
 * Builds Revit bill-of-materials schedules for busbar lines, either one schedule covering every
 * line or one schedule per line. Each public entry point finds or recreates a multi-category
 * schedule by name and wipes its filters, sorting and fields. It then adds columns from the
 * plugin's active, visible product-list form parameters and ensures the line, PCN, reference,
 * position, count and G_Mark fields exist. Finally it groups rows by line name, position and
 * G_Mark, filters by line id or line key, totals Count, collapses rows and hides grand totals.
 * Most Revit calls sit in empty catch blocks, so a step that fails is skipped rather than stopping
 * the build.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public static class BusbarQuantityScheduleBuilder
    {
        private const string AllLinesScheduleName = "VELVEREN_BB_AllLines_BOM";
        private const string SingleLineSchedulePrefix = "VELVEREN_BB_Line_";

        /// <summary>
        /// Line name stays visible and is the outer group, with a blank line after each line's
        /// rows. Line id is hidden and is used only for filtering.
        /// </summary>
        public static ViewSchedule CreateScheduleForAllLines(Document doc)
        {
            ViewSchedule schedule = FindOrCreateSchedule(doc, AllLinesScheduleName, multiCategory: true);
            if (schedule == null)
                return null;

            // The reset has to come first because a reused schedule still holds its old fields,
            // filters and sort levels. Form columns are added before the ensured fields, so they
            // appear first, and EnsureFieldByParamName then reuses any field they already created.
            ResetSchedule(schedule);
            PopulateFieldsFromFormParameters(doc, schedule);

            ScheduleField lineNameField = EnsureFieldByParamName(doc, schedule,
                BusbarParameterExtensions.ApiName(BusbarParameter.LineName), hideIfAdded: false);
            ScheduleField lineIdField = EnsureFieldByParamName(doc, schedule,
                BusbarParameterExtensions.ApiName(BusbarParameter.LineId), hideIfAdded: true);
            ScheduleField pcnField = EnsureFieldByParamName(doc, schedule,
                "VELVEREN_PCN", hideIfAdded: false);
            ScheduleField refNumberField = EnsureFieldByParamName(doc, schedule,
                "Reference Number", hideIfAdded: false);
            ScheduleField posField = EnsureFieldByParamName(doc, schedule,
                "Position", hideIfAdded: false);
            ScheduleField countField = EnsureFieldByParamName(doc, schedule,
                "Count", hideIfAdded: false);
            ScheduleField gmarkField = EnsureFieldByParamName(doc, schedule,
                "G_Mark", hideIfAdded: false);

            if (lineNameField != null)
                AddSortGroupByField(schedule, lineNameField, showFooter: false, showBlankLine: true);
            if (posField != null)
                AddSortGroupByField(schedule, posField, showFooter: false);
            if (gmarkField != null)
                AddSortGroupByField(schedule, gmarkField, showFooter: false);

            // Keeps only elements whose line id is not empty.
            if (lineIdField != null)
                TryAddStringFilter(schedule, lineIdField, ScheduleFilterType.NotEqual, string.Empty);

            if (countField != null)
            {
                // Totals makes the Count column sum over each collapsed row. Revit may refuse this
                // for some fields, so a failure here leaves the field as it is.
                try { countField.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
            }

            // With itemizing off, elements that share line name, position and G_Mark fold into one
            // row whose Count shows how many there are. ResetSchedule turned itemizing on, so this
            // step must run after it.
            try { schedule.Definition.IsItemized = false; } catch { }
            HideGrandTotals(schedule);

            return schedule;
        }

        /// <summary>
        /// Line name is hidden here but still drives the first sort. The hidden line key is
        /// filtered to equal lineId, so only that line's elements remain; a null lineId filters on
        /// an empty string.
        /// </summary>
        public static ViewSchedule CreateScheduleForLine(Document doc, string lineId, string lineName)
        {
            // Falls back from line name to line id to "Unknown", e.g. line name "A/B" gives
            // "VELVEREN_BB_Line_A_B". Lookup ignores case, so lines whose names sanitize alike
            // share one schedule.
            string name = SingleLineSchedulePrefix + SanitizeName(lineName ?? lineId ?? "Unknown");
            ViewSchedule schedule = FindOrCreateSchedule(doc, name, multiCategory: true);
            if (schedule == null)
                return null;

            ResetSchedule(schedule);
            PopulateFieldsFromFormParameters(doc, schedule);

            ScheduleField lineNameField = EnsureFieldByParamName(doc, schedule,
                BusbarParameterExtensions.ApiName(BusbarParameter.LineName), hideIfAdded: true);
            EnsureFieldByParamName(doc, schedule,
                "VELVEREN_PCN", hideIfAdded: false);
            EnsureFieldByParamName(doc, schedule,
                "Reference Number", hideIfAdded: false);
            ScheduleField posField = EnsureFieldByParamName(doc, schedule,
                "Position", hideIfAdded: false);
            ScheduleField countField = EnsureFieldByParamName(doc, schedule,
                "Count", hideIfAdded: false);
            ScheduleField lineKeyField = EnsureFieldByParamName(doc, schedule,
                "VELVEREN_LineKey", hideIfAdded: true);
            ScheduleField gmarkField = EnsureFieldByParamName(doc, schedule,
                "G_Mark", hideIfAdded: false);

            if (lineNameField != null)
                AddSortGroupByField(schedule, lineNameField, showFooter: false);
            if (posField != null)
                AddSortGroupByField(schedule, posField, showFooter: false);
            if (gmarkField != null)
                AddSortGroupByField(schedule, gmarkField, showFooter: false);

            if (lineKeyField != null)
                TryAddStringFilter(schedule, lineKeyField, ScheduleFilterType.Equal, lineId ?? string.Empty);

            if (countField != null)
            {
                try { countField.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
            }

            try { schedule.Definition.IsItemized = false; } catch { }
            HideGrandTotals(schedule);

            return schedule;
        }

        /// <summary>
        /// Returns a non-template schedule whose name matches ignoring case, but only if its
        /// category matches: InvalidElementId for multi-category, otherwise Duct Fittings. On a
        /// mismatch it deletes and recreates the schedule, and if the delete throws it returns the
        /// mismatched one. If renaming fails, the new schedule keeps Revit's default name, so the
        /// next lookup will not find it.
        /// </summary>
        private static ViewSchedule FindOrCreateSchedule(Document doc, string name, bool multiCategory = false)
        {
            ViewSchedule existing = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(v => !v.IsTemplate &&
                                     string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

            ElementId desiredCategory = multiCategory
                ? ElementId.InvalidElementId
                : new ElementId(BuiltInCategory.OST_DuctFitting);

            if (existing != null)
            {
                if (existing.Definition != null && existing.Definition.CategoryId == desiredCategory)
                    return existing;
                try { doc.Delete(existing.Id); }
                catch { return existing; }
            }

            ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, desiredCategory);
            try { schedule.Name = name; } catch { }
            return schedule;
        }

        /// <summary>
        /// Filters and sort levels are removed at index 0 until their counts reach zero, because
        /// the remaining entries shift down after each removal. They are removed before the fields
        /// they refer to are cleared.
        /// </summary>
        private static void ResetSchedule(ViewSchedule schedule)
        {
            ScheduleDefinition def = schedule.Definition;
            while (def.GetFilterCount() > 0) def.RemoveFilter(0);
            while (def.GetSortGroupFieldCount() > 0) def.RemoveSortGroupField(0);
            def.ClearFields();
            try { def.IsItemized = true; } catch { }
        }

        /// <summary>
        /// Processes form parameters with Status 1 and Visible 1 in ColumnIndex order. Each one's
        /// candidate names are tried until one adds a field, and parameters with no match get no
        /// column.
        /// </summary>
        private static List<BusbarPluginProductListFormParameter> PopulateFieldsFromFormParameters(Document doc, ViewSchedule schedule)
        {
            var added = new List<BusbarPluginProductListFormParameter>();
            ScheduleDefinition def = schedule.Definition;
            // Null entries are dropped and duplicate Ids keep their first entry, so ToDictionary
            // cannot throw on a repeated key.
            Dictionary<int, BusbarPluginLookupParameter> lookupById = PluginDataStore.LookupParameters
                .Where(lp => lp != null)
                .GroupBy(lp => lp.Id)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var col in PluginDataStore.ProductListFormParameters
                .Where(p => p.Status == 1 && p.Visible == 1)
                .OrderBy(p => p.ColumnIndex)
                .ToList())
            {
                ScheduleField field = null;
                foreach (string candidate in CandidateFieldNames(col))
                {
                    field = AddFirstAddableFieldByName(doc, def, candidate);
                    if (field != null) break;
                }
                if (field == null) continue;

                field.ColumnHeading = BuildColumnHeading(col, field.ColumnHeading, lookupById);
                added.Add(col);
            }

            return added;
        }

        /// <summary>
        /// Yields ParameterName, ColumnText and ColumnName in that order, trimmed. Blank names are
        /// skipped, as are repeats that differ only in case. For example, "Width", " width " and
        /// null give just "Width".
        /// </summary>
        private static IEnumerable<string> CandidateFieldNames(BusbarPluginProductListFormParameter col)
        {
            if (col == null) yield break;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] raw = { col.ParameterName, col.ColumnText, col.ColumnName };
            foreach (string candidate in raw)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                string trimmed = candidate.Trim();
                if (!seen.Add(trimmed)) continue;
                yield return trimmed;
            }
        }

        /// <summary>
        /// Collects schedulable fields whose trimmed name equals paramName ignoring case; paramName
        /// itself is not trimmed. It then tries AddField on each candidate in turn and returns the
        /// first that succeeds. It returns null if nothing matches, every add fails or the field
        /// list cannot be read.
        /// </summary>
        internal static ScheduleField AddFirstAddableFieldByName(Document doc, ScheduleDefinition def, string paramName)
        {
            if (def == null || string.IsNullOrEmpty(paramName))
                return null;

            List<SchedulableField> all;
            try { all = def.GetSchedulableFields().ToList(); }
            catch { return null; }

            var exact = all.Where(sf =>
            {
                try
                {
                    string name = sf.GetName(doc);
                    return name != null && string.Equals(name.Trim(), paramName, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }).ToList();

            Guid preferGuid = CanonicalGuidFor(paramName);
            // When several fields share the name, those carrying the canonical shared-parameter
            // GUID move to the front. The ordering is stable, so the rest keep their order, and it
            // only applies to line id and line name.
            if (preferGuid != Guid.Empty && exact.Count > 1)
                exact = exact.OrderByDescending(sf => GuidOfField(doc, sf) == preferGuid).ToList();

            // For "Count", Revit's built-in count fields are appended after any field literally
            // named Count. This lets the column fall back to the element count.
            if (string.Equals(paramName, "Count", StringComparison.OrdinalIgnoreCase))
            {
                foreach (SchedulableField sf in all)
                {
                    try
                    {
                        if (sf.FieldType == ScheduleFieldType.Count && !exact.Contains(sf))
                            exact.Add(sf);
                    }
                    catch { }
                }
            }

            foreach (SchedulableField sf in exact)
            {
                try { return def.AddField(sf); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Uses ColumnText as the heading, or the field's own heading if ColumnText is empty. A
        /// lookup description goes on a second line, so "Length" with description "mm" becomes
        /// "Length\nmm".
        /// </summary>
        private static string BuildColumnHeading(BusbarPluginProductListFormParameter col,
            string defaultHeading, Dictionary<int, BusbarPluginLookupParameter> lookupById)
        {
            string heading = !string.IsNullOrEmpty(col.ColumnText) ? col.ColumnText : defaultHeading;
            string description = ResolveDescription(col, lookupById);
            return string.IsNullOrEmpty(description) ? heading : heading + "\n" + description;
        }

        private static string ResolveDescription(BusbarPluginProductListFormParameter col, Dictionary<int, BusbarPluginLookupParameter> lookupById)
        {
            if (col == null || !col.ParameterId.HasValue) return null;
            if (!lookupById.TryGetValue(col.ParameterId.Value, out var lp)) return null;
            return string.IsNullOrEmpty(lp.Description) ? null : lp.Description;
        }

        /// <summary>
        /// Looks for an existing field by name, ignoring case, before adding one. Only newly added
        /// fields are hidden, so a field already added visibly by a form column stays visible even
        /// when hideIfAdded is true.
        /// </summary>
        private static ScheduleField EnsureFieldByParamName(Document doc, ViewSchedule schedule, string paramName, bool hideIfAdded)
        {
            ScheduleDefinition def = schedule.Definition;
            int existing = def.GetFieldCount();
            for (int i = 0; i < existing; i++)
            {
                ScheduleField f = def.GetField(i);
                if (string.Equals(f.GetName(), paramName, StringComparison.OrdinalIgnoreCase))
                    return f;
            }

            ScheduleField added = AddFirstAddableFieldByName(doc, def, paramName);
            if (added != null && hideIfAdded)
                added.IsHidden = true;
            return added;
        }

        /// <summary>
        /// Adds an ascending sort level without a group header. If Revit rejects it, the level is
        /// silently left out.
        /// </summary>
        private static void AddSortGroupByField(ViewSchedule schedule, ScheduleField field, bool showFooter = false, bool showBlankLine = false)
        {
            try
            {
                var sortGroup = new ScheduleSortGroupField(field.FieldId, ScheduleSortOrder.Ascending)
                {
                    ShowHeader = false,
                    ShowFooter = showFooter,
                    ShowBlankLine = showBlankLine
                };
                schedule.Definition.AddSortGroupField(sortGroup);
            }
            catch { }
        }

        /// <summary>
        /// Each flag is set in its own try, so one refused setting does not block the others.
        /// </summary>
        private static void HideGrandTotals(ViewSchedule schedule)
        {
            if (schedule == null) return;
            ScheduleDefinition def = schedule.Definition;
            if (def == null) return;

            try { def.ShowGrandTotal = false; } catch { }
            try { def.ShowGrandTotalTitle = false; } catch { }
            try { def.ShowGrandTotalCount = false; } catch { }
        }

        private static void TryAddStringFilter(ViewSchedule schedule, ScheduleField field, ScheduleFilterType type, string value)
        {
            try
            {
                schedule.Definition.AddFilter(new ScheduleFilter(field.FieldId, type, value));
            }
            catch { }
        }

        /// <summary>
        /// Only the line id and line name parameters have a canonical GUID. Any other name, or an
        /// unparsable GUID string, gives Guid.Empty, which turns off the preference in
        /// AddFirstAddableFieldByName.
        /// </summary>
        private static Guid CanonicalGuidFor(string paramName)
        {
            string guidString = null;
            if (string.Equals(paramName, BusbarParameterExtensions.ApiName(BusbarParameter.LineId),
                StringComparison.OrdinalIgnoreCase))
                guidString = BusbarParameters.Meta(BusbarParameter.LineId).Guid;
            else if (string.Equals(paramName, BusbarParameterExtensions.ApiName(BusbarParameter.LineName),
                StringComparison.OrdinalIgnoreCase))
                guidString = BusbarParameters.Meta(BusbarParameter.LineName).Guid;

            if (string.IsNullOrEmpty(guidString))
                return Guid.Empty;
            return Guid.TryParse(guidString, out Guid g) ? g : Guid.Empty;
        }

        /// <summary>
        /// A GUID is returned only when the field's parameter resolves to a SharedParameterElement.
        /// Built-in and other parameters, or a lookup that throws, give Guid.Empty.
        /// </summary>
        private static Guid GuidOfField(Document doc, SchedulableField sf)
        {
            try
            {
                var shared = doc.GetElement(sf.ParameterId) as SharedParameterElement;
                if (shared != null)
                    return shared.GuidValue;
            }
            catch { }
            return Guid.Empty;
        }

        /// <summary>
        /// Replaces each listed character with an underscore, then trims. "Line: 1" becomes "Line_
        /// 1", and null, empty or whitespace-only input becomes "Unknown".
        /// </summary>
        internal static string SanitizeName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Unknown";
            string cleaned = System.Text.RegularExpressions.Regex.Replace(raw, @"[\\/:;""<>?*|{}\[\]`~]", "_").Trim();
            return string.IsNullOrEmpty(cleaned) ? "Unknown" : cleaned;
        }
    }
}
