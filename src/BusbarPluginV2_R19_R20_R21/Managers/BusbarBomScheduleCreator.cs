/*
 * Builds a Revit BOM schedule, or rebuilds one in place, and ties it to a chosen set of elements
 * through a random bracketed token. The schedule is either a new multi-category schedule made from
 * the requested columns, or a copy of a chosen schedule. Either way it gets a Contains filter for
 * the token on a hidden key parameter. Create does the work in this order: resolve the name and
 * template, move off the schedule if it is on screen, and bind the shared parameters. It then
 * deletes the old schedule (remembering its sheet placements), builds and names the new one,
 * collects every token still used by any schedule filter, stamps the listed elements, prunes dead
 * tokens from all other busbar elements, and puts the schedule back on the sheets. TokenRegex is
 * the one shared definition of a token, used for cleaning template filters, collecting tokens and
 * pruning. GetTemplateOptions and GetTemplateFields only read the document, to fill the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Services;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    // Builds a Revit schedule that lists the chosen columns ("Count" = quantity, sorted by the
    // chosen levels). The schedule keeps a token per element in a hidden shared parameter
    // (VELVEREN_BOM_Key), so it can be limited to exactly the elements it was built from.
    public static class BusbarBomScheduleCreator
    {
        // Revit's limits on a schedule definition.
        private const int MaxSortGroupFields = 4;
        private const int MaxFilters = 8;

        /// <summary>
        /// Matches exactly the format built in Create: "[BOM-", eight uppercase hex digits, "]".
        /// The token is upper-cased when built so that this pattern finds it again.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(@"\[BOM-[0-9A-F]{8}\]", RegexOptions.Compiled);

        // ==================== Templates (start from an existing schedule) ====================

        // Schedules that can serve as a template: no key schedules, material takeoffs, title block
        // revision or keynote schedules; only the busbar categories or Multi-Category.
        // View templates are listed first, then by name.
        public static List<BomScheduleTemplateOption> GetTemplateOptions(Document doc)
        {
            // Category ids are compared as integers, so the check is a plain set lookup against
            // the busbar categories.
            var supported = new HashSet<int>(
                SharedParameterService.BusbarCategories.Select(b => (int)b));

            var options = new List<BomScheduleTemplateOption>();
            foreach (ViewSchedule schedule in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
            {
                // A schedule whose properties throw while being read is left out of the list
                // rather than breaking it.
                try
                {
                    if (schedule.IsTitleblockRevisionSchedule || schedule.IsInternalKeynoteSchedule) continue;
                    ScheduleDefinition def = schedule.Definition;
                    if (def == null || def.IsKeySchedule || def.IsMaterialTakeoff) continue;

                    ElementId categoryId = def.CategoryId;
                    // An invalid category id is how Revit marks a multi-category schedule; it is
                    // always accepted.
                    bool isMultiCategory = categoryId == ElementId.InvalidElementId;
                    if (!isMultiCategory && !supported.Contains(categoryId.IntegerValue)) continue;

                    string categoryName = isMultiCategory
                        ? "Multi-Category"
                        : (Category.GetCategory(doc, categoryId)?.Name ?? "?");
                    options.Add(new BomScheduleTemplateOption
                    {
                        Id = schedule.Id,
                        Name = schedule.Name,
                        IsViewTemplate = schedule.IsTemplate,
                        CategoryName = categoryName,
                        Label = schedule.Name + (schedule.IsTemplate ? "  (view template · " : "  (") + categoryName + ")",
                    });
                }
                catch { }
            }
            // The sort key is 0 for view templates and 1 otherwise, so templates come first; ties
            // are ordered by name, ignoring case.
            return options.OrderBy(o => !o.IsViewTemplate ? 1 : 0)
                          .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                          .ToList();
        }

        // Header names + parameter names of a schedule's visible fields, for the dialog's column
        // table. Count fields are marked as such. Instance/type fields with no parameter name and
        // all other field kinds can't be filled with the BOM data: skipped from the table,
        // reported by header in `skipped`.
        public static List<BomTemplateField> GetTemplateFields(Document doc, ElementId scheduleId, List<string> skipped)
        {
            var result = new List<BomTemplateField>();
            // A missing id, or an element that is not a schedule, gives an empty list, and
            // `skipped` is left untouched.
            ScheduleDefinition def = (doc.GetElement(scheduleId) as ViewSchedule)?.Definition;
            if (def == null) return result;

            // Field order is the display order, so the dialog's table matches the template's
            // column order.
            foreach (ScheduleFieldId fieldId in def.GetFieldOrder())
            {
                ScheduleField f;
                try { f = def.GetField(fieldId); } catch { continue; }
                if (f == null || f.IsHidden) continue;

                string paramName = SafeFieldName(f);
                // When the column heading is blank the parameter name doubles as the header.
                string header = string.IsNullOrWhiteSpace(f.ColumnHeading) ? paramName : f.ColumnHeading;
                switch (f.FieldType)
                {
                    case ScheduleFieldType.Count:
                        result.Add(new BomTemplateField { Header = header, ParameterName = paramName, IsCount = true });
                        break;
                    case ScheduleFieldType.Instance:
                    case ScheduleFieldType.ElementType:
                        // Fields whose name couldn't be read come back as empty from SafeFieldName
                        // and land here; `skipped` may be null.
                        if (!string.IsNullOrWhiteSpace(paramName))
                            result.Add(new BomTemplateField { Header = header, ParameterName = paramName });
                        else skipped?.Add(header);
                        break;
                    default:
                        skipped?.Add(header);
                        break;
                }
            }
            return result;
        }

        private static string SafeFieldName(ScheduleField f)
        {
            // Returns empty instead of throwing, so an unreadable field is treated as having no
            // parameter name.
            try { return f.GetName() ?? string.Empty; }
            catch { return string.Empty; }
        }

        // A non-template schedule with the given name (case-insensitive).
        public static ViewSchedule FindScheduleByName(Document doc, string name)
        {
            // View templates are excluded, so a template with the same name does not count as a
            // clash.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // ==================== Creation ====================

        public static string SanitizeName(string raw) => BusbarQuantityScheduleBuilder.SanitizeName(raw);

        /// <summary>
        /// Throws InvalidOperationException when the name is taken and ReplaceExisting is off, when
        /// the template is gone, when the template is the schedule being replaced, or when Revit
        /// rejects the name. On any throw inside the transaction group nothing is kept.
        /// </summary>
        public static BomScheduleResult Create(UIApplication uiApp, BomScheduleRequest request)
        {
            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc.Document;
            var result = new BomScheduleResult();

            // The name is sanitized before the lookup, so the clash check uses the name the
            // schedule will actually get.
            string name = SanitizeName(request.Name);
            ViewSchedule existing = FindScheduleByName(doc, name);
            if (existing != null && !request.ReplaceExisting)
                throw new InvalidOperationException("A schedule named \"" + name + "\" already exists.");

            ViewSchedule template = null;
            if (request.TemplateId != null && request.TemplateId != ElementId.InvalidElementId)
            {
                template = doc.GetElement(request.TemplateId) as ViewSchedule;
                if (template == null)
                    throw new InvalidOperationException("The selected template schedule no longer exists in the project.");
                // Replacing a schedule with a copy of itself would delete the source before it
                // could be duplicated.
                if (existing != null && template.Id == existing.Id)
                    throw new InvalidOperationException(
                        "A schedule can't be replaced by a copy of itself. Pick another template or enter a different name.");
            }

            // A schedule that's on screen can't be deleted: put another view up first.
            if (existing != null && uidoc.ActiveView != null && uidoc.ActiveView.Id == existing.Id)
                ActivateAnotherView(uidoc, existing.Id);

            // A transaction group that is disposed without Assimilate rolls back. So any exception
            // below undoes the parameter binding, the deletion and the stamping together; on
            // success Assimilate merges them into one undo entry.
            using (TransactionGroup tg = new TransactionGroup(doc, "VELVEREN - Create BOM Schedule"))
            {
                tg.Start();
                SharedParameterService.EnsureScheduleParametersBound(uiApp, doc);
                // The key and group parameters must be bound first, because the builders look for
                // them among the schedulable fields; without the key the build throws.
                SharedParameterService.EnsureBomScheduleKeysBound(uiApp, doc);

                using (Transaction trans = new Transaction(doc, "VELVEREN - Create BOM Schedule"))
                {
                    trans.Start();

                    // Sheet placements are preserved: re-placed right after creation.
                    var oldPlacements = new List<KeyValuePair<ElementId, XYZ>>();
                    // Placements are read before the delete, because deleting the schedule also
                    // removes its sheet instances.
                    if (existing != null)
                    {
                        oldPlacements = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))
                            .Cast<ScheduleSheetInstance>()
                            .Where(s => s.ScheduleId == existing.Id)
                            .Select(s => new KeyValuePair<ElementId, XYZ>(s.OwnerViewId, s.Point))
                            .ToList();
                        doc.Delete(existing.Id);
                    }

                    // Takes the first eight hex digits of a GUID in "N" format (32 hex digits, no
                    // dashes), e.g. "[BOM-3F9A0C1D]".
                    string token = "[BOM-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant() + "]";
                    ViewSchedule schedule = template == null
                        ? BuildFromList(doc, request, token, result)
                        : BuildFromTemplate(doc, template, token, result);

                    // Naming happens after the old schedule is deleted, so the freed name can be
                    // reused.
                    try { schedule.Name = name; }
                    catch { throw new InvalidOperationException("Revit refused the schedule name \"" + name + "\". Try a different name."); }

                    // Tokens other schedules still filter by stay on the elements they were
                    // stamped for; everything else is dropped.
                    HashSet<string> liveTokens = CollectReferencedTokens(doc);
                    liveTokens.Add(token);

                    // Group keys are written only on the list path, whose BuildFromList sorts by
                    // the hidden group field.
                    StampElements(doc, request, token, liveTokens, template == null, schedule, result);

                    // Back on the sheets (now the old copies are gone).
                    foreach (KeyValuePair<ElementId, XYZ> placement in oldPlacements)
                    {
                        // Each placement is tried separately, so one failure does not stop the
                        // others.
                        try { ScheduleSheetInstance.Create(doc, placement.Key, schedule.Id, placement.Value); }
                        catch { /* view type doesn't support sheet placement */ }
                    }

                    trans.Commit();
                    result.Schedule = schedule;
                }
                // Assimilate is reached only after the inner transaction committed; the result is
                // returned afterwards.
                tg.Assimilate();
            }
            return result;
        }

        // Multi-category schedule with the requested columns, the hidden key filter, the sort
        // levels and a grand total when there is a count column.
        private static ViewSchedule BuildFromList(Document doc, BomScheduleRequest request, string token, BomScheduleResult result)
        {
            // An invalid category id creates a multi-category schedule.
            ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, ElementId.InvalidElementId);
            ScheduleDefinition def = schedule.Definition;

            var fieldByKey = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);
            ScheduleField countField = null;
            foreach (BomScheduleColumn col in request.Columns)
            {
                // Count columns try the built-in count field. Other columns try their candidate
                // names in order, blanks and duplicates removed, and the first field that can be
                // added wins.
                ScheduleField f = col.IsCount ? AddBuiltInCountField(def) : null;
                if (f == null)
                {
                    // For a count column with no addable count field the candidate list is empty,
                    // so the column falls through to the skipped list.
                    foreach (string candidate in (col.IsCount ? new List<string>() : col.CandidateParameterNames)
                                 .Where(n => !string.IsNullOrWhiteSpace(n))
                                 .Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        f = BusbarQuantityScheduleBuilder.AddFirstAddableFieldByName(doc, def, candidate.Trim());
                        if (f != null) break;
                    }
                }
                if (f == null)
                {
                    result.SkippedColumns.Add(col.Header);
                    continue;
                }
                // A heading Revit rejects is ignored; the column is still kept.
                try { f.ColumnHeading = col.Header; } catch { }
                // Maps the column key to its field for the sort lookup below; a repeated key
                // overwrites the earlier entry.
                fieldByKey[col.Key] = f;
                // The last count-type column becomes the one used for totals.
                if (col.IsCount || f.FieldType == ScheduleFieldType.Count) countField = f;
            }

            // The group field is optional; only the key field is required.
            ScheduleField keyField = AddHiddenFieldByGuid(doc, def, SharedParameterService.BomKeyParamGuid);
            ScheduleField groupField = AddHiddenFieldByGuid(doc, def, SharedParameterService.BomGroupParamGuid);
            if (keyField == null)
                throw new InvalidOperationException("The VELVEREN_BOM_Key parameter could not be added to the schedule.");
            // Contains rather than Equals, because one element's key can hold several tokens
            // concatenated, one per schedule that lists it.
            def.AddFilter(new ScheduleFilter(keyField.FieldId, ScheduleFilterType.Contains, token));

            // The group field takes one of Revit's four sort/group slots. For example, with a
            // group field and four requested levels, three are added and the fourth is reported as
            // skipped.
            int maxUserLevels = MaxSortGroupFields - (groupField != null ? 1 : 0);
            foreach (KeyValuePair<string, bool> level in request.SortLevels)
            {
                // The column header is used for reporting when one exists, otherwise the raw key.
                string levelName = request.Columns.FirstOrDefault(c => string.Equals(c.Key, level.Key, StringComparison.OrdinalIgnoreCase))?.Header ?? level.Key;
                // A level is skipped when the slots are full, when its column was not added, or
                // when Revit rejects the sort.
                if (def.GetSortGroupFieldCount() >= maxUserLevels ||
                    !fieldByKey.TryGetValue(level.Key, out ScheduleField lf) ||
                    !TryAddSort(def, lf, level.Value))
                    result.SkippedSortLevels.Add(levelName);
            }
            // Added last, so rows equal on every user level are further split by group key.
            if (groupField != null)
                TryAddSort(def, groupField, descending: false);

            // "Itemized" in Revit = every element on its own row.
            def.IsItemized = request.Itemize;

            // A count column shown as totals gives per-row quantities; grand totals are turned on
            // only when such a column exists.
            if (countField != null)
            {
                try { countField.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
            }
            // Each setting is in its own try, so one that Revit rejects does not stop the rest.
            try { def.ShowGrandTotal = countField != null; } catch { }
            try { def.ShowGrandTotalTitle = countField != null; } catch { }
            try { def.ShowGrandTotalCount = false; } catch { }
            try { if (countField != null) def.GrandTotalTitle = "Total"; } catch { }
            return schedule;
        }

        // ---- Template path ----
        // Duplicate the chosen schedule and keep its layout; then clear this tool's own previous
        // BOM filters from the copy and restrict the copy to this list's items with a filter on
        // the hidden key parameter.
        private static ViewSchedule BuildFromTemplate(Document doc, ViewSchedule template, string token, BomScheduleResult result)
        {
            ViewSchedule schedule;
            // A normal schedule is duplicated as is and keeps its fields, filters, sorting and
            // formatting.
            if (!template.IsTemplate)
            {
                if (!template.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                    throw new InvalidOperationException("The schedule \"" + template.Name + "\" can't be duplicated.");
                schedule = (ViewSchedule)doc.GetElement(template.Duplicate(ViewDuplicateOption.Duplicate));
            }
            else
            {
                // View Templates aren't duplicated directly: start a normal schedule of the template's
                // own category and adopt the template's settings, without keeping the template assigned.
                schedule = ViewSchedule.CreateSchedule(doc, template.Definition.CategoryId);
                schedule.ApplyViewTemplateParameters(template);
                // The template is cleared so it cannot later override the copy's filters.
                if (schedule.ViewTemplateId != ElementId.InvalidElementId)
                    schedule.ViewTemplateId = ElementId.InvalidElementId;
            }

            ScheduleDefinition def = schedule.Definition;
            ElementId categoryId = def.CategoryId;
            result.TemplateCategoryName = categoryId == ElementId.InvalidElementId
                ? "Multi-Category"
                : (Category.GetCategory(doc, categoryId)?.Name ?? "?");

            // Drop the filters on this tool's earlier tokens.
            for (int i = def.GetFilterCount() - 1; i >= 0; i--)
            {
                ScheduleFilter f = def.GetFilter(i);
                // Only string Contains filters can hold a token; filters of any other kind stay.
                if (f.FilterType != ScheduleFilterType.Contains || !f.IsStringValue) continue;
                if (TokenRegex.IsMatch(f.GetStringValue() ?? string.Empty))
                    def.RemoveFilter(i);
            }

            // Checked after the old token filters are removed, since that may free slots; at eight
            // filters the key filter can't be added.
            if (def.GetFilterCount() >= MaxFilters)
                throw new InvalidOperationException(string.Format(
                    "\"{0}\" already uses all {1} schedule filters, so the filter that limits it to this list can't be added.",
                    template.Name, MaxFilters));

            // A copy of an earlier BOM schedule already has the key field, so it is reused instead
            // of added a second time.
            ScheduleField keyField = FindFieldByGuid(doc, def, SharedParameterService.BomKeyParamGuid)
                                  ?? AddHiddenFieldByGuid(doc, def, SharedParameterService.BomKeyParamGuid);
            // Null here means the schedule's category does not expose the key parameter.
            if (keyField == null)
                throw new InvalidOperationException(
                    "\"" + template.Name + "\" schedules " + result.TemplateCategoryName +
                    ", which can't be limited to busbar elements. Pick a Multi-Category, Duct Fittings or Duct Accessories schedule.");
            def.AddFilter(new ScheduleFilter(keyField.FieldId, ScheduleFilterType.Contains, token));

            return schedule;
        }

        // ==================== Stamping the elements ====================

        // Lands before the transaction commits, so a failed creation puts every value back.
        private static void StampElements(Document doc, BomScheduleRequest request, string token,
            HashSet<string> liveTokens, bool writeGroupKeys,
            ViewSchedule schedule, BomScheduleResult result)
        {
            // The category is read from the finished schedule, so on the template path it is the
            // template's category.
            ElementId categoryId = schedule.Definition.CategoryId;
            bool isMultiCategory = categoryId == ElementId.InvalidElementId;

            var placed = new HashSet<ElementId>();
            // Keys are UniqueIds; ids that no longer resolve are skipped and not counted anywhere.
            foreach (KeyValuePair<string, string> entry in request.GroupKeyByUid)
            {
                Element e = doc.GetElement(entry.Key);
                if (e == null) continue;

                // Marked before the key check, so elements without a writable key are also left
                // alone by the pruning pass.
                placed.Add(e.Id);

                // The count returned by the helper adds to FilledParameterCopies.
                result.FilledParameterCopies += RevitHelper.SyncSameNamedParameters(e);

                Parameter key = e.get_Parameter(SharedParameterService.BomKeyParamGuid);
                if (key == null || key.IsReadOnly) { result.ElementsWithoutKey++; continue; }
                // The old value is first reduced to live tokens, then the new token is appended.
                // For example, "[BOM-AAAAAAAA][BOM-BBBBBBBB]" with only the first live becomes
                // "[BOM-AAAAAAAA]" plus the new token.
                key.Set(KeepTokens(key.AsString(), liveTokens) + token);

                result.ListedElementCount++;
                // A null group key is written as an empty string.
                if (writeGroupKeys)
                {
                    Parameter group = e.get_Parameter(SharedParameterService.BomGroupParamGuid);
                    if (group != null && !group.IsReadOnly) group.Set(entry.Value ?? string.Empty);
                }
                // Counts stamped elements that a single-category copied schedule will not show.
                if (!isMultiCategory && e.Category != null && e.Category.Id != categoryId)
                    result.ElementsOutsideCategory++;
            }

            // All other busbar elements: keep only tokens that some schedule still filters by.
            var busbarFilter = new ElementMulticategoryFilter(
                SharedParameterService.BusbarCategories.ToList());
            // Covers every busbar element instance not stamped above, so tokens of deleted or
            // replaced schedules do not linger.
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(busbarFilter).WhereElementIsNotElementType())
            {
                if (placed.Contains(e.Id)) continue;
                Parameter key = e.get_Parameter(SharedParameterService.BomKeyParamGuid);
                string existing = key?.AsString();
                // A missing parameter gives a null value, so the check stops before key.IsReadOnly
                // is read.
                if (string.IsNullOrEmpty(existing) || key.IsReadOnly) continue;
                string kept = KeepTokens(existing, liveTokens);
                // Writes only when something was removed, so unchanged elements are not modified.
                if (kept != existing) key.Set(kept);
            }
        }

        /// <summary>
        /// Keeps only live tokens, in order of first appearance and without duplicates; any text
        /// that is not a token is dropped. Null or empty input gives an empty string.
        /// </summary>
        private static string KeepTokens(string value, HashSet<string> liveTokens)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return string.Concat(TokenRegex.Matches(value).Cast<Match>().Select(m => m.Value).Where(liveTokens.Contains).Distinct());
        }


        // Every tool-schedule token a schedule filter still asks for (tokens are 8 random hex
        // digits in a "[BOM-...]" frame).
        private static HashSet<string> CollectReferencedTokens(Document doc)
        {
            // Ordinal comparison is enough, since tokens are always upper-case; one filter value
            // may contain several tokens.
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            foreach (ViewSchedule s in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
            {
                try
                {
                    ScheduleDefinition def = s.Definition;
                    if (def == null) continue;
                    foreach (ScheduleFilter f in def.GetFilters())
                    {
                        if (f.FilterType != ScheduleFilterType.Contains || !f.IsStringValue) continue;
                        string value = f.GetStringValue() ?? string.Empty;
                        foreach (Match m in TokenRegex.Matches(value))
                            tokens.Add(m.Value);
                    }
                }
                catch { }
            }
            return tokens;
        }

        // ==================== Schedule fields ====================

        private static ScheduleField FindFieldByGuid(Document doc, ScheduleDefinition def, Guid guid)
        {
            // Only shared-parameter fields resolve to a SharedParameterElement; other fields never
            // match.
            for (int i = 0; i < def.GetFieldCount(); i++)
            {
                ScheduleField f = def.GetField(i);
                if (doc.GetElement(f.ParameterId) is SharedParameterElement spe && spe.GuidValue == guid)
                    return f;
            }
            return null;
        }

        /// <summary>
        /// Returns the first count field Revit accepts, or null if the schedule offers none.
        /// </summary>
        private static ScheduleField AddBuiltInCountField(ScheduleDefinition def)
        {
            foreach (SchedulableField sf in def.GetSchedulableFields())
            {
                if (sf.FieldType != ScheduleFieldType.Count) continue;
                try { return def.AddField(sf); } catch { }
            }
            return null;
        }

        /// <summary>
        /// The field is hidden so it takes no column, yet it still works for filtering and sorting.
        /// Returns null when the parameter is not schedulable for this category.
        /// </summary>
        private static ScheduleField AddHiddenFieldByGuid(Document doc, ScheduleDefinition def, Guid guid)
        {
            foreach (SchedulableField sf in def.GetSchedulableFields())
            {
                if (!(doc.GetElement(sf.ParameterId) is SharedParameterElement spe) || spe.GuidValue != guid) continue;
                try
                {
                    ScheduleField f = def.AddField(sf);
                    f.IsHidden = true;
                    return f;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns false instead of throwing when Revit rejects the sort field, so callers can
        /// report the level as skipped.
        /// </summary>
        private static bool TryAddSort(ScheduleDefinition def, ScheduleField field, bool descending)
        {
            try
            {
                def.AddSortGroupField(new ScheduleSortGroupField(field.FieldId,
                    descending ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending));
                return true;
            }
            catch { return false; }
        }

        // A schedule that's currently open as a view can't be deleted: put some other view up first.
        private static void ActivateAnotherView(UIDocument uidoc, ElementId avoid)
        {
            // Prefers a view that is already open. Failing that, it uses the first printable,
            // non-template floor plan or 3D view, and throws if there is none.
            Document doc = uidoc.Document;
            View next = uidoc.GetOpenUIViews().Where(v => v.ViewId != avoid)
                                .Select(v => doc.GetElement(v.ViewId) as View).Where(v => v != null)
                                .FirstOrDefault();
            next = next ?? new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate && v.Id != avoid && v.CanBePrinted && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.ThreeD));
            if (next == null) throw new InvalidOperationException("Switch to another view first — the schedule being replaced is the only open view.");
            // Switching the active view here happens outside any transaction, before the
            // transaction group starts.
            uidoc.ActiveView = next;
        }
    }
}
