/*
 * Turns a selected Revit MEP route into VELVEREN ducts and fitting family instances in the
 * document the caller passes in. BuildDistinctTypeRows gathers and deduplicates the selected
 * elements into rows keyed by kind, category and type. The caller sets a SelectedOption on each
 * row, and ConvertRoute then sends product-group rows to ConvertStraightRunRow and product rows on
 * fittings to ConvertFittingRow, which hands out-of-range offsets to SplitOffset. All of these
 * write into one shared ConversionResult holding reference-to-replacement ids, counters, warnings
 * and split records. Reference elements are only queued for deletion, and are removed after
 * connecting, end-module placement and comment copying, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Conversion of a selected MEP route (straight ducts, cable trays, elbows and other
    /// fittings) into native VELVEREN modules: one VELVEREN duct per straight element and one VELVEREN
    /// fitting per fitting, carrying the selected combination's Width/Height (straights)
    /// and its combination and electrical parameters.
    /// </summary>
    public static class ConvertToVelverenRouteManager
    {
        // ═══════════════════════════ selection rows ═══════════════════════════

        public static List<RefTypeRow> BuildDistinctTypeRows(
            Document doc, IList<Element> seeds, out List<ElementId> allElementIds,
            bool includeConnected = false)
        {
            // Ids already taken are held across all seeds, because connected sets from different
            // seeds can overlap; orderedElements keeps first-seen order for the returned id list.
            var seen = new HashSet<ElementId>();
            var orderedElements = new List<Element>();
            foreach (var seed in seeds)
            {
                // Null seeds are ignored rather than failing the whole selection.
                if (seed == null) continue;

                List<Element> all;
                if (!includeConnected)
                {
                    all = new List<Element> { seed };
                }
                else
                {
                    // With includeConnected, each seed is widened to whatever
                    // RevitHelper.GetAllConnectedElements returns when non-busbar elements are
                    // included, so one seed can bring in a whole route.
                    all = RevitHelper.GetAllConnectedElements(seed, includeNonBusbar: true);
                }

                foreach (var el in all)
                {
                    // HashSet.Add returns false for an id already recorded, so an element reached
                    // from two seeds lands in orderedElements once.
                    if (el == null || !seen.Add(el.Id)) continue;
                    orderedElements.Add(el);
                }
            }

            // Rows are keyed by (kind, category id, type id), so one type id seen under two
            // categories or kinds yields two separate rows.
            var map = new Dictionary<(RefElementKind, long, long), RefTypeRow>();
            foreach (var el in orderedElements)
            {
                RefElementKind kind;
                string cat;
                // Checks run top to bottom: Duct and CableTray are straight runs; family instances
                // in the duct-fitting or cable-tray-fitting category are fittings; anything else,
                // including other family instances, is Unclassified under its category name.
                if (el is Duct) { kind = RefElementKind.StraightRun; cat = "Duct"; }
                else if (el is CableTray) { kind = RefElementKind.StraightRun; cat = "Cable Tray"; }
                else if (el is FamilyInstance && el.Category != null && el.Category.Id.IntegerValue == (int)BuiltInCategory.OST_DuctFitting) { kind = RefElementKind.Fitting; cat = "Duct Fittings"; }
                else if (el is FamilyInstance && el.Category != null && el.Category.Id.IntegerValue == (int)BuiltInCategory.OST_CableTrayFitting) { kind = RefElementKind.Fitting; cat = "Cable Tray Fittings"; }
                else { kind = RefElementKind.Unclassified; cat = el.Category?.Name ?? "Unknown"; }

                ElementId typeId;
                // A failing GetTypeId falls back to the invalid id, so all such elements of one
                // kind and category share a single row.
                try { typeId = el.GetTypeId(); } catch { typeId = ElementId.InvalidElementId; }
                string typeName = null;
                try { typeName = (doc.GetElement(typeId) as ElementType)?.Name; } catch { typeName = null; }
                // Rows need a readable label, so a missing or blank type name falls back to the
                // element's own name, then to "(unnamed)".
                if (string.IsNullOrWhiteSpace(typeName)) typeName = el.Name ?? "(unnamed)";

                // -1 stands in for a missing category so the key can still be built.
                long catId = el.Category?.Id?.IntegerValue ?? -1;
                long typeKey = typeId?.IntegerValue ?? -1;
                var key = (kind, catId, typeKey);

                // The first element with a given key creates the row and fixes its TypeName and
                // TypeId; later elements only add their ids.
                if (!map.TryGetValue(key, out var row))
                {
                    row = new RefTypeRow { Kind = kind, CategoryName = cat, TypeName = typeName, TypeId = typeId };
                    map[key] = row;
                }

                XYZ f0, f1;
                // CanMapToDuct is a running AND over the row's elements: for the first element (no
                // ids yet) its own test decides, and afterwards the flag stays true only while
                // every element passes. Straight runs pass, fittings pass only when
                // TryResolveFamilyStraight finds a straight-through port pair, and Unclassified
                // never passes. Example: three elbow instances where one has three ports leave the
                // whole row false. The flag must be computed before the id is added, or the Count
                // == 0 test would never match.
                row.CanMapToDuct = (row.ElementIds.Count == 0 || row.CanMapToDuct)
                                   && (kind == RefElementKind.StraightRun
                                       || (kind == RefElementKind.Fitting
                                           && TryResolveFamilyStraight(el, out f0, out f1)));
                row.ElementIds.Add(el.Id);
            }

            // Returned in discovery order and including Unclassified elements, which rows alone do
            // not convey.
            allElementIds = orderedElements.Select(e => e.Id).ToList();
            // Rows come back sorted by the RefElementKind enum order, then by category and type
            // name, ignoring case.
            return map.Values.OrderBy(r => r.Kind).ThenBy(r => r.CategoryName, StringComparer.OrdinalIgnoreCase)
                             .ThenBy(r => r.TypeName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ═══════════════════════════ product picker ═══════════════════════════

        public static List<BusbarPluginProduct> GetModulesForGroup(int groupId)
        {
            // A product is offered when it is active (Status 1) and either belongs to the group
            // directly or has an active compatibility record whose MainGroupId is the group.
            // Because filtering runs over Products, a product matching both ways still appears
            // once. Results are ordered by name, ignoring case.
            return PluginDataStore.Products
                .Where(p => p.Status == 1 && (p.ProductsGroupId == groupId ||
                            PluginDataStore.ProductsGroupCompatibility.Any(c =>
                                c.Status == 1 && c.ProductId == p.Id && c.MainGroupId == groupId)))
                .OrderBy(p => p.ProductName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ═══════════════════════════ conversion ═══════════════════════════

        public static ConversionResult ConvertRoute(
            Document doc, List<RefTypeRow> rows, CombinationEntry combo, ConversionResult result = null)
        {
            // A caller may pass a result already carrying a ReductionPlan and EndModuleRequests; a
            // fresh result has neither, so the reduction check below would then throw.
            result = result ?? new ConversionResult();
            // Every element of a product-group row is recorded as a duct reference, widened to
            // long like the other id collections on the result.
            result.DuctReferenceIds.UnionWith(rows
                .Where(r => r.SelectedOption?.IsProductGroup == true)
                .SelectMany(r => r.ElementIds).Select(id => (long)id.IntegerValue));

            // Any fitting row that chose a reduction product needs a configured and valid
            // ReductionPlan. This is checked before anything is created, so a missing plan stops
            // the run with the model untouched.
            if (rows.Any(r => r.Kind == RefElementKind.Fitting
                  && r.SelectedOption != null && !r.SelectedOption.IsProductGroup
                  && ConvertedRouteReductionPlan.IsReductionProduct(r.SelectedOption.Id)))
            {
                if (result.ReductionPlan == null)
                    throw new InvalidOperationException(
                        "Configure the reduction input/output sections before conversion.");
                result.ReductionPlan.Validate();
            }

            // Progress counts each element of every row that has a selection, including rows later
            // skipped as unclassified.
            result.ProgressTotal = rows.Where(r => r.SelectedOption != null).Sum(r => r.ElementIds.Count);
            result.Report(10, "Converting elements");
            // The connection tracker is built over every row's element ids, selected or not,
            // before any element is created or deleted; it is kept on the result and later driven
            // by Connect and Verify.
            var routeConnections = new ConvertedRouteConnections(
                doc, rows.SelectMany(r => r.ElementIds), result);
            result.ConnectionVerifier = routeConnections;

            // One run-wide line id (a GUID in 32-digit "N" form) and line name are stamped on
            // every element this conversion creates.
            var lineId = Guid.NewGuid().ToString("N");
            var lineName = string.IsNullOrWhiteSpace(combo.LineName) ? "Converted Route" : combo.LineName;

            // The first mechanical duct system type in the project, or the invalid id if there is
            // none; it is used for ducts whose reference has no system of its own.
            var fallbackSysType = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctSystem)
                .OfClass(typeof(MechanicalSystemType)).ToElementIds().FirstOrDefault()
                ?? ElementId.InvalidElementId;

            // Duct types are cached by name, ignoring case, across all rows and offset splits, so
            // each name is looked up or duplicated once per run.
            var ductTypeCache = new Dictionary<string, DuctType>(StringComparer.OrdinalIgnoreCase);
            // References are collected here and deleted only at the end, so replacement elements
            // can be aligned and connected against them first.
            var toDelete = new List<ElementId>();

            foreach (var row in rows)
            {
                // Rows with no selection are left in the model silently, with no warning or skip
                // count.
                if (row.SelectedOption == null) continue;

                // A product-group choice makes ducts whatever the row's kind (so straight-through
                // fittings can become ducts); a product choice on a fitting row places a module
                // family; a product choice on any other row is skipped with a warning.
                if (row.SelectedOption.IsProductGroup)
                    ConvertStraightRunRow(doc, row, combo, fallbackSysType, ductTypeCache,
                                          lineId, lineName, result, toDelete);
                else if (row.Kind == RefElementKind.Fitting)
                    ConvertFittingRow(doc, row, combo, fallbackSysType, ductTypeCache,
                                      lineId, lineName, result, toDelete);
                else
                {
                    result.Skipped += row.ElementIds.Count;
                    result.Warnings.Add(
                        $"{row.TypeName} ({row.ElementIds.Count}x) is unclassified and was left untouched.");
                }
            }

            result.Report(70, "Connecting the new route");
            // Connections are made only once every replacement exists, since a connection needs
            // both neighbours in place.
            routeConnections.Connect(doc);
            // End modules attach to converted ports, so they are placed after Connect has run.
            if (result.EndModuleRequests.Count > 0)
            {
                result.Report(88, "Placing route end modules");
                PlaceEndModules(doc, result, combo, lineId, lineName, routeConnections);
            }

            result.Report(90, "Removing placeholders and verifying");
            // Comments are read from the reference elements, so this must run before the
            // references are deleted below.
            CopyReferenceComments(doc, result);

            // Delete the reference route only after all replacements exist (conversion was additive).
            if (toDelete.Count > 0)
            {
                // Document.Delete returns every element it removed, including dependents; if any
                // of them is a newly created element the run throws, as a replacement has been
                // lost.
                var deleted = doc.Delete(toDelete);
                result.ElementsDeleted = deleted.Count;
                var created = new HashSet<long>(result.AllNewIds());
                if (deleted.Any(id => created.Contains(id.IntegerValue)))
                    throw new InvalidOperationException(
                        "Deleting the reference route also deleted a replacement; conversion will be rolled back.");
            }

            // Regenerating first means Verify sees the final connected geometry.
            doc.Regenerate();
            routeConnections.Verify(doc);
            return result;
        }

        /// <summary>
        /// Reads back VELVEREN_RAL_CODE on every new element of each replacement and returns how
        /// many elements carry each RAL code. The combination is chosen per reference from the
        /// reduction plan, else the fallback; references whose combination has no RAL description
        /// are not checked. A missing element or a value not equal ordinally to the expected code
        /// throws. Example: one reference rebuilt as an offset split (three new elements) plus one
        /// straight, both with the same code, give a count of 4 for that code.
        /// </summary>
        internal static Dictionary<string, int> VerifyRalParameters(
            Document doc, ConversionResult result, CombinationEntry fallback)
        {
            var painted = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var replacement in result.Replacements)
            {
                var combination = result.ReductionPlan?.CombinationFor(
                    replacement.Key, fallback) ?? fallback;
                string ral = combination?.RalDescription;
                if (string.IsNullOrEmpty(ral)) continue;
                foreach (long id in result.NewIds(replacement.Key))
                {
                    // The checked cast throws OverflowException for an id beyond the int range
                    // instead of wrapping to another element's id.
                    var element = doc.GetElement(new ElementId(checked((int)id)));
                    if (element == null
                        || !string.Equals(RalParameterService.Read(element), ral, StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            $"Converted element {id}: VELVEREN_RAL_CODE could not be verified for '{ral}'.");
                    int current;
                    // Starts a code at 1 on its first sighting and increments it afterwards.
                    painted[ral] = painted.TryGetValue(ral, out current) ? current + 1 : 1;
                }
            }
            return painted;
        }

        // ═════════════════════════ per-kind converters ═════════════════════════

        private static void ConvertStraightRunRow(
            Document doc, RefTypeRow row, CombinationEntry combo,
            ElementId fallbackSysTypeId,
            Dictionary<string, DuctType> ductTypeCache,
            string lineId, string lineName, ConversionResult result, List<ElementId> toDelete)
        {
            // The chosen product-group name becomes the duct type name, so all ducts of this row
            // share one DuctType.
            string productName = row.SelectedOption.DisplayName;

            foreach (var refId in row.ElementIds)
            {
                // Progress advances for each element, including those skipped below.
                result.ElementStarted();
                // A reduction plan can give a reference its own combination; otherwise the row's
                // combination applies.
                var elementCombo = result.ReductionPlan?.CombinationFor(
                    refId.IntegerValue, combo) ?? combo;
                var refEl = doc.GetElement(refId);
                // An id that no longer resolves to an element is skipped with a warning.
                if (refEl == null)
                {
                    result.Warnings.Add($"Reference element {refId.IntegerValue} is no longer a straight MEP element — skipped.");
                    result.Skipped++;
                    continue;
                }

                XYZ p0, p1;
                // Family instances must prove a straight-through port pair; MEP curves use their
                // End connectors or, failing that, their location line.
                var ok = refEl is FamilyInstance
                    ? TryResolveFamilyStraight(refEl, out p0, out p1)
                    : TryResolveEndpoints(refEl as MEPCurve, out p0, out p1);
                // Unlike the other skips, an unresolvable straight throws and ends the whole
                // conversion.
                if (!ok)
                    throw new InvalidOperationException(
                        $"Reference {refId.IntegerValue} cannot become a straight VELVEREN duct: two collinear, "
                        + "opposing rectangular end ports with matching sections are required.");
                // A family straight shorter than 1/120 ft (0.1 in, 2.54 mm) gets no replacement:
                // it is recorded as a short connector and still queued for deletion.
                if (refEl is FamilyInstance && p0.DistanceTo(p1) < 1.0 / 120.0)
                {
                    result.ShortConnectorReferences.Add(refId.IntegerValue);
                    toDelete.Add(refId);
                    continue;
                }
                // For MEP curves, endpoints closer than 1e-6 ft count as zero length and are
                // skipped, since a duct cannot be created between them.
                if (p0.DistanceTo(p1) < 1e-6)
                {
                    result.Warnings.Add($"{row.TypeName}: a zero-length segment was found — skipped.");
                    result.Skipped++;
                    continue;
                }

                // The duct needs a level; see ResolveLevelId for the fallback when the reference
                // has none.
                var levelId = ResolveLevelId(doc, refEl);
                if (levelId == null)
                {
                    result.Warnings.Add($"{row.TypeName}: no level could be resolved — skipped.");
                    result.Skipped++;
                    continue;
                }

                Element newElement = null;
                // Only Duct, CableTray and FamilyInstance references can become ducts; for the
                // latter two, host is null and GetOrCreateDuctType falls back to the project's
                // first rectangular type.
                if (refEl is Duct || refEl is CableTray || refEl is FamilyInstance)
                {
                    var host = refEl as Duct;
                    ElementId sysTypeId = null;
                    if (refEl is Duct)
                    {
                        // A reference duct keeps its own system's type; a duct with no system, or
                        // a failing lookup, uses the project fallback.
                        try { sysTypeId = host?.MEPSystem?.GetTypeId(); } catch { /* no system */ }
                        if (sysTypeId == null || sysTypeId == ElementId.InvalidElementId)
                            sysTypeId = fallbackSysTypeId;
                    }
                    else
                    {
                        // Cable trays and family instances have no duct system, so the dedicated
                        // tray conversion system type is used.
                        sysTypeId = GetOrCreateTrayConversionSystemType(doc).Id;
                    }

                    if (sysTypeId == null || sysTypeId == ElementId.InvalidElementId)
                        throw new InvalidOperationException(
                            "Cannot create the VELVEREN duct route: this project has no mechanical duct system type. "
                            + "Load a duct system type and retry; the reference route will be retained.");

                    DuctType ductType;
                    // Cache lookup by product name; a null result is also cached, so later
                    // elements of the same name fail at the check below without retrying.
                    if (!ductTypeCache.TryGetValue(productName, out ductType))
                    {
                        ductType = GetOrCreateDuctType(doc, productName, host);
                        ductTypeCache[productName] = ductType;
                    }
                    if (ductType == null)
                        throw new InvalidOperationException(
                            $"Cannot create the VELVEREN duct route for '{productName}': this project has no rectangular DuctType "
                            + "to duplicate. Load a rectangular duct type and retry; the reference route will be retained.");

                    // The duct runs exactly between the reference endpoints; width and height are
                    // set only when the combination yields positive sizes, so unparsable values
                    // leave the type's defaults.
                    var duct = Duct.Create(doc, sysTypeId, ductType.Id, levelId, p0, p1);
                    var (widthFt, heightFt) = ResolveDimensionsFt(elementCombo);
                    if (widthFt > 0)  duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.Set(widthFt);
                    if (heightFt > 0) duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.Set(heightFt);
                    newElement = duct;
                }
                else
                {
                    result.Warnings.Add($"{row.TypeName}: unsupported straight-run element type — skipped.");
                    result.Skipped++;
                    continue;
                }

                // Parameters are applied before AlignStraight, which then orients the new duct
                // against the reference.
                BusbarProductPlaceHandler.ApplyComboParams(newElement, doc, elementCombo, false, true);
                BusbarProductPlaceHandler.ApplyElectricalOnlyParams(newElement, doc, elementCombo, lineId, lineName);
                ConvertedRouteOrientation.AlignStraight(doc, refEl, newElement);

                result.DuctsCreated++;
                // Maps the reference id to the new duct id, used later for connections, comment
                // copying and RAL checks, and queues the reference for deletion.
                result.Replacements[refId.IntegerValue] = newElement.Id.IntegerValue;
                toDelete.Add(refId);
            }
        }

        private static void ConvertFittingRow(
            Document doc, RefTypeRow row, CombinationEntry combo,
            ElementId fallbackSysTypeId,
            Dictionary<string, DuctType> ductTypeCache,
            string lineId, string lineName, ConversionResult result, List<ElementId> toDelete)
        {
            // The selected option's id must match a catalog product; otherwise the whole row is
            // skipped.
            var product = PluginDataStore.Products.FirstOrDefault(p => p.Id == row.SelectedOption.Id);
            if (product == null)
            {
                result.Warnings.Add($"Module \"{row.SelectedOption.DisplayName}\" was not found in the product catalog — skipped {row.TypeName} ({row.ElementIds.Count}x).");
                result.Skipped += row.ElementIds.Count;
                return;
            }

            // The group name comes from the product's own group, or from the combination when that
            // group is not in the catalog.
            var groupName = PluginDataStore.MainProductGroups
                .FirstOrDefault(g => g.Id == product.ProductsGroupId)?.ProductGroupName ?? combo.ProductGroupName;
            var familyName = FamilyFileResolver.ResolveFamilyName(product);
            // Products without a symbol name use the type "Standard".
            var symbolName = string.IsNullOrWhiteSpace(product.ProductSymbolName) ? "Standard" : product.ProductSymbolName;
            var symbol = LoadExactConversionSymbol(doc, product, groupName, familyName, symbolName);
            if (symbol == null)
            {
                result.Warnings.Add($"Could not load the family for module \"{product.ProductName}\" — skipped {row.TypeName} ({row.ElementIds.Count}x).");
                result.Skipped += row.ElementIds.Count;
                return;
            }
            // A family symbol must be active before instances of it can be placed.
            if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }

            foreach (var refId in row.ElementIds)
            {
                result.ElementStarted();
                var elementCombo = result.ReductionPlan?.CombinationFor(
                    refId.IntegerValue, combo) ?? combo;
                // The element may have changed or been removed since the rows were built; anything
                // that is no longer a family instance is skipped.
                var inst = doc.GetElement(refId) as FamilyInstance;
                if (inst == null)
                {
                    result.Warnings.Add($"Reference fitting {refId.IntegerValue} is no longer a family instance — skipped.");
                    result.Skipped++;
                    continue;
                }

                // The module is placed at the reference origin and then given the reference's full
                // transform, so its ports take the reference's orientation.
                var refTrans = inst.GetTransform();
                FamilyInstance nfi;
                try
                {
                    nfi = doc.Create.NewFamilyInstance(refTrans.Origin, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"Could not place module \"{product.ProductName}\" at {row.TypeName}: {ex.Message}");
                    result.Skipped++;
                    continue;
                }
                doc.Regenerate();
                AlignInstanceTransform(doc, nfi, refTrans);

                // True only for the row's first reference element.
                bool isFirst = refId == row.ElementIds[0];
                BusbarProductPlaceHandler.ApplyComboParams(nfi, doc, elementCombo, false, true);
                BusbarProductPlaceHandler.ApplyElectricalOnlyParams(nfi, doc, elementCombo, lineId, lineName);
                // Reduction settings for this reference are applied after the combination
                // parameters, so they take precedence.
                result.ReductionPlan?.Apply(doc, nfi, refId.IntegerValue);

                if (isFirst)
                {
                    doc.Regenerate();
                    foreach (Connector c in ConvertedRouteOrientation.Ports(nfi)) { }
                }

                try
                {
                    // AlignFitting throws OffsetOutOfRangeException when the reference offset
                    // cannot be matched by this module; the placed module is then deleted and the
                    // reference is rebuilt by SplitOffset, which records its own counts and
                    // replacement. The reference is still queued for deletion.
                    ConvertedRouteOrientation.AlignFitting(doc, inst, nfi, product.Id, result);
                }
                catch (OffsetOutOfRangeException)
                {
                    doc.Delete(nfi.Id);
                    SplitOffset(doc, inst, product, groupName, elementCombo, ductTypeCache,
                                fallbackSysTypeId, lineId, lineName, result);
                    toDelete.Add(refId);
                    continue;
                }

                // Counted only after alignment succeeds.
                result.FittingsCreated++;
                result.Replacements[refId.IntegerValue] = nfi.Id.IntegerValue;
                toDelete.Add(refId);
            }
        }

        /// <summary>
        /// An elbow whose offset exceeds the offset module's range becomes two R/L/U/D
        /// elbows joined by a calculated straight that carries the reference's
        /// combination parameters.
        /// </summary>
        private static void SplitOffset(
            Document doc, FamilyInstance refInst, BusbarPluginProduct offsetProduct,
            string groupName, CombinationEntry combo,
            Dictionary<string, DuctType> ductTypeCache, ElementId fallbackSysTypeId,
            string lineId, string lineName, ConversionResult result)
        {
            // R/L/U/D elbow product of the offset module's group
            var rluPair = PluginDataStore.Products
                .Where(p => p.Status == 1 && p.ProductsGroupId == offsetProduct.ProductsGroupId)
                .Where(p =>
                {
                    // A product qualifies as the elbow for a split only when its module codes
                    // include all four of R, L, U and D; codes {R, L, U, D, X} qualify, {R, L} do
                    // not. Among those qualifying, a family name containing "RLUD" is preferred,
                    // then the lowest product id.
                    var codes = ParamSets(p);
                    return new[] { "R", "L", "U", "D" }.All(codes.Contains);
                })
                .OrderByDescending(p => (FamilyFileResolver.ResolveFamilyName(p) ?? "")
                    .IndexOf("RLUD", StringComparison.OrdinalIgnoreCase) >= 0)
                .ThenBy(p => p.Id).FirstOrDefault()
                ?? throw new InvalidOperationException(
                    $"Offset reference {refInst.Id.IntegerValue} exceeds the offset module's range and no R/L/U/D elbow exists in '{groupName}' to rebuild it.");

            // LoadExactConversionSymbol throws when the exact type cannot be loaded, so elbowType
            // is never null here.
            var elbowFam = FamilyFileResolver.ResolveFamilyName(rluPair);
            var elbowSym = string.IsNullOrWhiteSpace(rluPair.ProductSymbolName) ? "Standard" : rluPair.ProductSymbolName;
            var elbowType = LoadExactConversionSymbol(doc, rluPair, groupName, elbowFam, elbowSym);
            if (!elbowType.IsActive) { elbowType.Activate(); doc.Regenerate(); }

            // Both elbows start at the reference origin; AlignOffsetSplit then positions them and
            // returns their outer ports and the two inner connectors that face each other.
            var origin = refInst.GetTransform().Origin;
            // Each placement gets the combination and electrical parameters and a regenerate, so
            // its ports are current before alignment.
            FamilyInstance Place()
            {
                var placed = doc.Create.NewFamilyInstance(
                    origin, elbowType, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                BusbarProductPlaceHandler.ApplyComboParams(placed, doc, combo, false, true);
                BusbarProductPlaceHandler.ApplyElectricalOnlyParams(placed, doc, combo, lineId, lineName);
                doc.Regenerate();
                return placed;
            }

            var splitFirst = Place();
            var splitSecond = Place();
            var (outerPorts, inA, inB) = ConvertedRouteOrientation.AlignOffsetSplit(
                doc, refInst, splitFirst, splitSecond, rluPair.Id, result);

            // Straight between the two elbows' inner ports.
            var connected = ConvertedRouteOrientation.Ports(refInst)
                .SelectMany(c => c.AllRefs.Cast<Connector>())
                .Select(c => c.Owner as Duct).Where(d => d != null).FirstOrDefault();
            // The system type comes from the first Duct connected to the reference's ports, then
            // the project fallback; with neither, the split cannot build its straight and throws.
            ElementId sysTypeId = null;
            try { sysTypeId = connected?.MEPSystem?.GetTypeId(); } catch { }
            if (sysTypeId == null || sysTypeId == ElementId.InvalidElementId) sysTypeId = fallbackSysTypeId;
            if (sysTypeId == null || sysTypeId == ElementId.InvalidElementId)
                throw new InvalidOperationException("Cannot create the VELVEREN straight of an offset split: this project has no mechanical duct system type.");
            DuctType ductType;
            // Here the cache is keyed by group name, while straight rows key by product name; both
            // share one cache, so equal names, ignoring case, reuse the same DuctType.
            if (!ductTypeCache.TryGetValue(groupName, out ductType))
            {
                ductType = GetOrCreateDuctType(doc, groupName, connected);
                ductTypeCache[groupName] = ductType;
            }
            if (ductType == null)
                throw new InvalidOperationException(
                    $"Cannot create the VELVEREN straight of an offset split for '{groupName}': this project has no rectangular DuctType to duplicate.");
            // A split straight without a level cannot be created, so this throws rather than
            // skipping.
            var levelId = ResolveLevelId(doc, refInst)
                ?? throw new InvalidOperationException(
                    $"Offset reference {refInst.Id.IntegerValue}: no level could be resolved for the split straight.");
            // The straight spans the inner port origins; the section orientation at the first
            // inner port is captured so RollStraight can turn the straight to match it.
            var start = inA.Origin;  var end = inB.Origin;
            var majAtStart = ConvertedRouteOrientation.SectionMajor(inA);
            // Ids are captured as long values and port ids kept for the joint records below.
            long firstElbow = splitFirst.Id.IntegerValue;  long secondElbow = splitSecond.Id.IntegerValue;
            var jointPortA = inA.Id;  var jointPortB = inB.Id;
            var duct = Duct.Create(doc, sysTypeId, ductType.Id, levelId, start, end);
            // Width and height are applied the same way as for straight rows: only positive parsed
            // sizes are set.
            var (widthFt, heightFt) = ResolveDimensionsFt(combo);
            if (widthFt > 0) duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.Set(widthFt);
            if (heightFt > 0) duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.Set(heightFt);
            BusbarProductPlaceHandler.ApplyComboParams(duct, doc, combo, false, true);
            BusbarProductPlaceHandler.ApplyElectricalOnlyParams(duct, doc, combo, lineId, lineName);
            ConvertedRouteOrientation.RollStraight(doc, duct, majAtStart);

            // The straight's ports are matched to its ends by nearest distance to start and end.
            var pp = ConvertedRouteOrientation.Ports(duct);
            var straightS = pp.OrderBy(c => c.Origin.DistanceTo(start)).First();
            var straightE = pp.OrderBy(c => c.Origin.DistanceTo(end)).First();

            // The split records elbow, straight and elbow ids plus the two joints (first elbow to
            // straight start, straight end to second elbow) for later connection.
            var split = new OffsetSplit
            {
                FirstElbow = firstElbow,
                Straight = duct.Id.IntegerValue,
                SecondElbow = secondElbow
            };
            foreach (var kvp in outerPorts)
                split.OuterPorts[kvp.Key] = kvp.Value;
            split.Joints.Add(((firstElbow, jointPortA), (split.Straight, straightS.Id)));
            split.Joints.Add(((split.Straight, straightE.Id), (secondElbow, jointPortB)));
            // Replacements map the reference only to the first elbow; the straight and second
            // elbow are reached through the OffsetSplit record.
            result.OffsetSplits[refInst.Id.IntegerValue] = split;
            result.Replacements[refInst.Id.IntegerValue] = firstElbow;
            result.FittingsCreated += 2;
            result.DuctsCreated++;
            // The straight length is reported in millimetres through ConvertVelverenLog.Mm.
            result.Warnings.Add($"Reference {refInst.Id.IntegerValue}: its offset exceeds the {offsetProduct.ProductName} "
                + $"range, so it was rebuilt as two {rluPair.ProductName} elbows with a "
                + $"{ConvertVelverenLog.Mm(start.DistanceTo(end))} mm straight between them.");
        }

        /// <summary>
        /// Collects a product's module codes: each record's RefValue, or ModulName when RefValue is
        /// blank, trimmed, blank codes dropped, compared ignoring case. Example: a RefValue of " r
        /// " yields "r", which matches "R".
        /// </summary>
        internal static HashSet<string> ParamSets(BusbarPluginProduct p)
        {
            return new HashSet<string>(
                PluginDataStore.DockablePaneModulCodes.Where(m => m.ProductId == p.Id)
                    .Select(m => string.IsNullOrWhiteSpace(m.RefValue) ? m.ModulName : m.RefValue)
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        // ═════════════════════════ route end modules ═════════════════════════

        internal static List<RouteEnd> FindRouteEnds(Document doc, IEnumerable<ElementId> ids)
        {
            // Ids are visited in ascending order so end labels are numbered the same way each time
            // for the same set.
            var ends = new List<RouteEnd>();
            foreach (var id in ids.OrderBy(i => i.IntegerValue))
            {
                var element = doc.GetElement(id);
                if (element == null) continue;
                // Each unconnected port of each element becomes one route end.
                foreach (var port in ConvertedRouteOrientation.Ports(element).Where(c => !c.IsConnected))
                {
                    // Family instances are labelled by family name, other elements by their type
                    // name.
                    string family = element is FamilyInstance instance
                        ? instance.Symbol?.FamilyName
                        : (doc.GetElement(element.GetTypeId()) as ElementType)?.Name;
                    var normal = port.CoordinateSystem.BasisZ.Normalize();
                    // A port whose direction has Z above 0.9 faces up, below -0.9 faces down,
                    // anything else is horizontal; (0.3, 0, 0.95) normalised has Z about 0.95 and
                    // counts as up.
                    string faces = normal.Z > 0.9 ? "up" : normal.Z < -0.9 ? "down" : "horizontal";
                    // Port coordinates are in feet; multiplying by 0.3048 gives metres for the
                    // label.
                    var metres = port.Origin * 0.3048;
                    // Labels run "End 1", "End 2", … across all elements, because the count is of
                    // ends found so far.
                    ends.Add(new RouteEnd
                    {
                        ElementId = id,
                        PortId = port.Id,
                        Point = port.Origin,
                        Label = "End " + (ends.Count + 1),
                        ElementLabel = $"{element.Category?.Name} {id.IntegerValue} — {family}",
                        Location = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "connector {0} at ({1:0.00}, {2:0.00}, {3:0.00}) m, faces {4}",
                            port.Id, metres.X, metres.Y, metres.Z, faces)
                    });
                }
            }
            return ends;
        }

        /// <summary>Classifies a product as an end, transformer or panel module from
        /// tokens in its name.</summary>
        internal static EndModuleKind ClassifyEndModule(BusbarPluginProduct product)
        {
            // Matching is substring-based and ignores case; a null product has an empty name and
            // classifies as None.
            Func<string, bool> Has = s =>
                (product?.ProductName ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
            // Checks run in order, so a name containing both "End" and "Closer" is an End module
            // even if it also contains a panel token.
            if (Has("End") && Has("Closer")) return EndModuleKind.End;
            if (Has("Transformer Connection")) return EndModuleKind.Transformer;
            if (Has("Panel Connection") || Has("Panel_Connection") || Has("Feeder Box")) return EndModuleKind.Panel;
            return EndModuleKind.None;
        }

        internal static List<BusbarPluginProduct> GetEndModulesForGroup(int groupId)
        {
            // Products are deduplicated by id, then ordered by the EndModuleKind enum order and by
            // name.
            return GetModulesForGroup(groupId).Where(p => ClassifyEndModule(p) != EndModuleKind.None)
                .GroupBy(p => p.Id).Select(g => g.First())
                .OrderBy(p => ClassifyEndModule(p)).ThenBy(p => p.ProductName,
                    StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Places each requested end module at its converted route end and connects
        /// it; the connection must not create any additional fitting.</summary>
        private static void PlaceEndModules(Document doc, ConversionResult result,
            CombinationEntry combo, string lineId, string lineName,
            ConvertedRouteConnections connections)
        {
            if (result.EndModuleRequests.Count == 0) return;
            foreach (var request in result.EndModuleRequests)
            {
                // An end-module request naming a product missing from the catalog throws rather
                // than being skipped.
                var product = PluginDataStore.Products.FirstOrDefault(p => p.Id == request.ProductId)
                    ?? throw new InvalidOperationException($"End module product {request.ProductId} is not in the catalog.");

                // NewPortFor maps the original route end (slot, port id) to the converted
                // element's port; none, or one already connected, throws.
                var port = connections.NewPortFor(doc, request.Slot, request.PortId)
                    ?? throw new InvalidOperationException(
                        $"Route end {request.Slot}:{request.PortId} has no converted port for '{product.ProductName}'.");
                if (port.IsConnected)
                    throw new InvalidOperationException(
                        $"Route end {request.Slot}:{request.PortId} is already connected; '{product.ProductName}' was not placed.");

                var groupName = PluginDataStore.MainProductGroups
                    .FirstOrDefault(g => g.Id == product.ProductsGroupId)?.ProductGroupName ?? combo.ProductGroupName;
                var familyName = FamilyFileResolver.ResolveFamilyName(product);
                var symbolName = string.IsNullOrWhiteSpace(product.ProductSymbolName) ? "Standard" : product.ProductSymbolName;
                var symbol = LoadExactConversionSymbol(doc, product, groupName, familyName, symbolName);
                if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }

                // The module is placed at the converted port's origin before its parameters are
                // applied and it is aligned.
                var instance = doc.Create.NewFamilyInstance(
                    port.Origin, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                // The module takes the combination of the section whose end it closes; at a
                // reducer's own port, that of the reducer's side.
                var endCombo = result.ReductionPlan != null && result.ReductionPlan.Reductions.TryGetValue(request.Slot, out var endReduction)
                    ? (request.PortId == endReduction.OutputPort ? endReduction.Output : endReduction.Input).Combination
                    : result.ReductionPlan?.CombinationFor(request.Slot, combo) ?? combo;
                // The combination and electrical parameters are applied before AlignEndModule,
                // with a regenerate so the module's ports reflect them.
                BusbarProductPlaceHandler.ApplyComboParams(instance, doc, endCombo, false, true);
                BusbarProductPlaceHandler.ApplyElectricalOnlyParams(instance, doc, endCombo, lineId, lineName);
                doc.Regenerate();

                // AlignEndModule returns the id of the module port that faces the route end.
                int modulePort = ConvertedRouteOrientation.AlignEndModule(
                    doc, port, instance, product.Id, result);

                // The converted port is fetched again after alignment so the connection uses its
                // current state.
                var converted = connections.NewPortFor(doc, request.Slot, request.PortId);
                var moduleConnector = ConvertedRouteOrientation.Ports(instance).Single(c => c.Id == modulePort);
                // Family-instance ids are snapshotted before connecting; any new instance
                // afterwards means the connection produced an extra fitting, which throws.
                var before = new HashSet<long>(new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance)).ToElementIds().Select(i => (long)i.IntegerValue));
                converted.ConnectTo(moduleConnector);
                doc.Regenerate();
                if (new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElementIds()
                        .Any(i => !before.Contains(i.IntegerValue)))
                    throw new InvalidOperationException(
                        $"Connecting '{product.ProductName}' at route end {request.Slot}:{request.PortId} created an additional fitting.");

                // Records the module id, the converted element and port it closes, and its own
                // port.
                result.EndModules.Add((instance.Id.IntegerValue,
                    (converted.Owner.Id.IntegerValue, converted.Id), modulePort));
                result.FittingsCreated++;
            }
        }

        /// <summary>Copies each reference element's Comments to its replacements and to the
        /// end modules attached to those replacements.</summary>
        private static void CopyReferenceComments(Document doc, ConversionResult result)
        {
            // Any exception, including an overflowing id cast, is swallowed, so comment copying
            // never fails the conversion.
            try
            {
                // Reads the instance Comments of a reference element, or null when the element or
                // parameter is missing.
                Func<long, string> Comments = referenceId =>
                    doc.GetElement(new ElementId(checked((int)referenceId)))
                       ?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                // Writes comments to a target and returns 1, or returns 0 when the parameter is
                // missing or read-only.
                Func<long, string, int> SetComments = (targetId, comments) =>
                {
                    var target = doc.GetElement(new ElementId(checked((int)targetId)))
                        ?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (target == null || target.IsReadOnly) return 0;
                    target.Set(comments);
                    return 1;
                };
                int copied = 0;
                // Each reference with non-empty comments copies them to every element NewIds
                // reports for it, such as all three parts of an offset split.
                foreach (var referenceId in result.Replacements.Keys.ToList())
                {
                    string comments = Comments(referenceId);
                    if (string.IsNullOrEmpty(comments)) continue;
                    foreach (long newId in result.NewIds(referenceId))
                        copied += SetComments(newId, comments);
                }
                // Inverts the replacement map; when one new element serves several references, the
                // first reference wins.
                var newToReference = result.Replacements.Keys.SelectMany(r =>
                    result.NewIds(r).Select(n => (New: n, Reference: r)))
                    .GroupBy(x => x.New).ToDictionary(g => g.Key, g => g.First().Reference);
                foreach (var module in result.EndModules)
                {
                    long referenceId;
                    // An end module inherits comments only when the element it is attached to is a
                    // replacement of some reference.
                    if (!newToReference.TryGetValue(module.Item2.Item1, out referenceId)) continue;
                    string comments = Comments(referenceId);
                    if (!string.IsNullOrEmpty(comments)) copied += SetComments(module.Item1, comments);
                }
            }
            catch (Exception) { /* comments carry no geometry; never fail a conversion */ }
        }

        // ═════════════════════════ module families ═════════════════════════

        /// <summary>
        /// Opens each selected module's family file, registers its shared parameter aliases
        /// and closes it without saving.
        /// </summary>
        internal static void RegisterModuleFamilies(Autodesk.Revit.ApplicationServices.Application app,
            List<RefTypeRow> rows, CombinationEntry combo, ConversionResult progress = null)
        {
            // Only fitting rows that chose a product, not a product group, have module families to
            // open.
            var pending = rows.Where(r => r.SelectedOption != null && !r.SelectedOption.IsProductGroup
                && r.Kind == RefElementKind.Fitting).ToList();
            for (int i = 0; i < pending.Count; i++)
            {
                var row = pending[i];
                // Progress runs from 1 towards 10 before conversion reports 10; with three rows it
                // reports 1, 4 and 7. An empty list never enters the loop, so the division never
                // sees zero.
                progress?.Report(1.0 + 9.0 * i / pending.Count,
                    $"Reading VELVEREN module families ({i + 1}/{pending.Count})");
                // Each row's failure is swallowed on its own, so one unreadable family does not
                // stop the rest.
                try
                {
                    var product = PluginDataStore.Products.FirstOrDefault(p => p.Id == row.SelectedOption.Id);
                    if (product == null) continue;
                    var groupName = PluginDataStore.MainProductGroups
                        .FirstOrDefault(g => g.Id == product.ProductsGroupId)?.ProductGroupName ?? combo.ProductGroupName;
                    var rfa = FamilyFileResolver.ResolveFamilyRfaPath(product, groupName);
                    string unavailableReason;
                    // A family file that cannot be obtained on disk is skipped.
                    if (!FamilyFileResolver.EnsureOnDisk(product, rfa, out unavailableReason, false)) continue;
                    // The family document is opened only to register its shared parameter aliases;
                    // the finally block closes it without saving even when registration throws.
                    var family = app.OpenDocumentFile(rfa);
                    try
                    {
                        SharedParameterAliases.Register(family);
                    }
                    finally
                    {
                        family.Close(false);
                    }
                }
                catch (Exception) { /* best effort — never block the conversion */ }
            }
        }

        /// <summary>
        /// Returns the family type whose family and type names match exactly, ignoring case,
        /// loading only that type from the product's family file when it is not yet in the project.
        /// No other type is ever substituted: a file that cannot be obtained, or a type absent
        /// after loading, throws with the reason or the list of types that do exist.
        /// </summary>
        private static FamilySymbol LoadExactConversionSymbol(
            Document doc, BusbarPluginProduct product, string groupName,
            string familyName, string symbolName)
        {
            FamilySymbol Exact() => new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => string.Equals(s.FamilyName, familyName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s.Name, symbolName, StringComparison.OrdinalIgnoreCase));

            var exact = Exact();
            if (exact != null) return exact;

            var rfa = FamilyFileResolver.ResolveFamilyRfaPath(product, groupName);
            string unavailableReason;
            if (!FamilyFileResolver.EnsureOnDisk(product, rfa, out unavailableReason, false))
                throw new InvalidOperationException(
                    $"Could not obtain family '{familyName}' for '{product.ProductName}': {unavailableReason}");

            // The out value is overwritten by the query below, so the result depends on what the
            // project holds after loading.
            doc.LoadFamilySymbol(rfa, symbolName, new LoggingFamilyLoadOptions(), out exact);
            exact = Exact();
            if (exact == null)
            {
                var available = string.Join(", ", new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .Where(s => string.Equals(s.FamilyName, familyName, StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.Name));
                throw new InvalidOperationException(
                    $"Product '{product.ProductName}' requires family '{familyName}', type '{symbolName}'. "
                    + $"Exact type could not be loaded. Available types: {available}. No fallback type was used.");
            }
            return exact;
        }

        // ═════════════════════════ low-level helpers ═════════════════════════

        /// <summary>
        /// True when an element exposes exactly two opposing, collinear rectangular ports with
        /// matching sections.
        /// </summary>
        internal static bool TryResolveFamilyStraight(Element element, out XYZ p0, out XYZ p1)
        {
            // Outputs start null so every false return leaves them null.
            p0 = p1 = null;
            var ports = ConvertedRouteOrientation.Ports(element);
            // Exactly two ports are required; elbows with extra taps and single-port ends fail
            // here.
            if (ports.Count != 2) return false;
            var a = ports[0]; var b = ports[1];
            // Both ports must be rectangular and share a domain.
            if (a.Shape != ConnectorProfileType.Rectangular || b.Shape != a.Shape || a.Domain != b.Domain)
                return false;
            var axis = b.Origin - a.Origin;
            // Ports 0.1 mm apart or closer cannot define a direction.
            if (axis.GetLength() <= 0.1 / 304.8) return false;   // 0.1 mm
            var direction = axis.Normalize();
            // Port a must face away from b and b away from a, each within a dot product of 0.9999
            // (about 0.8°). Example: ports at (0,0,0) facing -X and (2,0,0) facing +X give
            // direction +X and both products 1, so the pair passes if their sections mate.
            if (a.CoordinateSystem.BasisZ.Normalize().DotProduct(-direction) < 0.9999
                || b.CoordinateSystem.BasisZ.Normalize().DotProduct(direction) < 0.9999
                || !ConvertedRouteOrientation.SectionsMate(a, b))
                return false;
            p0 = a.Origin; p1 = b.Origin;
            return true;
        }

        private static bool TryResolveEndpoints(MEPCurve refEl, out XYZ p0, out XYZ p1)
        {
            // Outputs start null so a false return leaves them null.
            p0 = p1 = null;
            try
            {
                // The first two End connectors define the segment; any exception here falls
                // through to the location curve.
                var cm = refEl.ConnectorManager;
                var conns = cm?.Connectors?.Cast<Connector>()
                    .Where(c => c.ConnectorType == ConnectorType.End).ToList();
                if (conns != null && conns.Count >= 2) { p0 = conns[0].Origin; p1 = conns[1].Origin; return true; }
            }
            catch { /* fall through to location curve */ }

            // Only a straight location line is used; arcs or other curves return false.
            var line = (refEl.Location as LocationCurve)?.Curve as Line;
            if (line != null) { p0 = line.GetEndPoint(0); p1 = line.GetEndPoint(1); return true; }
            return false;
        }

        private static MechanicalSystemType GetOrCreateTrayConversionSystemType(Document doc)
        {
            // Cable trays have no duct system, so converted trays use a dedicated mechanical system type.
            var existingTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().ToList();
            // Tries suffix-free "VELVEREN Busbar", then numbered names. Checking Count + 1
            // candidates guarantees at least one name is free, because only Count existing types
            // can collide.
            for (int suffix = 0; suffix <= existingTypes.Count; suffix++)
            {
                // With two existing system types, the candidates are "VELVEREN Busbar" and
                // Converted Route 1 and 2.
                string candidate = suffix == 0
                    ? "VELVEREN Busbar" : "VELVEREN Busbar (Converted Route " + suffix + ")";
                var existing = existingTypes.FirstOrDefault(t =>
                    string.Equals(t.Name, candidate, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    // An existing type with the candidate name is reused only if it is SupplyAir
                    // with the VELVEREN abbreviation. Otherwise the name counts as taken and the
                    // next suffix is tried.
                    if (existing.SystemClassification == MEPSystemClassification.SupplyAir
                        && existing.Abbreviation == "VELVEREN")
                        return existing;
                    continue; // Name collision with different metadata: check next candidate.
                }
                // The new type gets SupplyAir and the VELVEREN abbreviation, so a later call
                // accepts it under the same name instead of creating another.
                var created = MechanicalSystemType.Create(doc, MEPSystemClassification.SupplyAir, candidate);
                created.Abbreviation = "VELVEREN";
                return created;
            }
            throw new InvalidOperationException("Could not allocate an VELVEREN system type for cable tray conversion.");
        }

        /// <summary>
        /// Returns a rectangular DuctType with the requested name, duplicating the reference
        /// duct's type when needed. Non-rectangular reference types fall back to the first
        /// rectangular DuctType in the project.
        /// </summary>
        private static DuctType GetOrCreateDuctType(Document doc, string name, Duct referenceDuct)
        {
            // An existing type is matched by exact, case-sensitive name and must be rectangular; a
            // non-rectangular one throws rather than being replaced.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(DuctType))
                .Cast<DuctType>().FirstOrDefault(dt => dt.Name == name);
            if (existing != null)
            {
                if (existing.Shape != ConnectorProfileType.Rectangular)
                    throw new InvalidOperationException(
                        $"Duct type '{name}' is not rectangular. Resolve this type-name conflict before converting to VELVEREN.");
                return existing;
            }

            DuctType refType = null;
            // A null reference duct, or a failing lookup, leaves refType null, which triggers the
            // fallback below.
            try { refType = doc.GetElement(referenceDuct?.GetTypeId() ?? ElementId.InvalidElementId) as DuctType; }
            catch { /* no type */ }
            if (refType == null || refType.Shape != ConnectorProfileType.Rectangular)
                refType = new FilteredElementCollector(doc).OfClass(typeof(DuctType))
                    .Cast<DuctType>().FirstOrDefault(dt => dt.Shape == ConnectorProfileType.Rectangular);
            // Returns null when the project has no rectangular DuctType to duplicate; callers turn
            // that into an error.
            return refType?.Duplicate(name) as DuctType;
        }

        private static ElementId ResolveLevelId(Document doc, Element refEl)
        {
            // The element's own level wins; otherwise the level with elevation nearest zero (by
            // absolute value) is used, or null when the project has no levels.
            if (refEl.LevelId != null && refEl.LevelId != ElementId.InvalidElementId)
                return refEl.LevelId;
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => Math.Abs(l.Elevation)).FirstOrDefault()?.Id;
        }

        /// <summary>Width/Height strings in millimetres (Width may hold "W-H") → Revit internal feet.</summary>
        private static (double widthFt, double heightFt) ResolveDimensionsFt(CombinationEntry combo)
        {
            string widthMm = null, heightMm = null;
            // Width may hold "W-H": "600-200" gives width 600 and height 200, and a non-blank
            // Height then overrides that height, so Height "150" makes it 150. "600" alone leaves
            // height null, which converts to 0 and is then not set by callers.
            if (!string.IsNullOrWhiteSpace(combo?.Width))
            {
                var parts = combo.Width.Split('-');
                widthMm = parts[0].Trim();
                if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1])) heightMm = parts[1].Trim();
            }
            if (!string.IsNullOrWhiteSpace(combo?.Height)) heightMm = combo.Height.Split('-')[0].Trim();
            return (MmToFeet(widthMm), MmToFeet(heightMm));
        }

        private static double MmToFeet(string mmValue)
        {
            double mm;
            // Commas become dots so "1,5" parses as 1.5 under the invariant culture; null,
            // unparsable, zero or negative input returns 0, which callers read as "do not set".
            // Example: 600 mm converts to about 1.9685 ft.
            if (mmValue != null && double.TryParse(mmValue.Replace(',', '.'),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out mm) && mm > 0)
                return UnitUtils.ConvertToInternalUnits(mm, DisplayUnitType.DUT_MILLIMETERS);
            return 0d;
        }

        /// <summary>Aligns an instance's full transform (origin, X axis, hence its ports) with a target.</summary>
        internal static void AlignInstanceTransform(Document doc, FamilyInstance instance, Transform target)
        {
            // Three steps in order: turn Z onto the target Z, roll about Z until X matches, then
            // translate; each rotation is about a line through the current origin, so the origin
            // stays put until the final move.
            var t = instance.GetTransform();

            // 1) Align the Z axis (rotates around the current origin).
            var axis = t.BasisZ.CrossProduct(target.BasisZ);
            // The axis is the cross product of the current and target Z; for current (0,0,1) and
            // target (1,0,0) it is (0,1,0) with angle π/2, and rotating +90° about Y takes Z onto
            // X.
            var angle = t.BasisZ.AngleTo(target.BasisZ);
            if (axis.GetLength() > 1e-9 && Math.Abs(angle) > 1e-9)
            {
                ElementTransformUtils.RotateElement(doc, instance.Id,
                    Line.CreateUnbound(t.Origin, axis.Normalize()), angle);
                doc.Regenerate();
            }
            else if (Math.Abs(angle - Math.PI) < 1e-6)
            {
                // When the Z axes are opposite the cross product vanishes, so the instance turns
                // 180° about an axis perpendicular to Z, built from world X unless Z is nearly
                // along X, in which case world Y.
                var perp = Math.Abs(t.BasisZ.X) < 0.9 ? XYZ.BasisX : XYZ.BasisY;
                var flip = t.BasisZ.CrossProduct(perp).Normalize();
                ElementTransformUtils.RotateElement(doc, instance.Id,
                    Line.CreateUnbound(t.Origin, flip), Math.PI);
                doc.Regenerate();
            }

            // 2) Roll around Z so the X axis matches the target's X axis.
            t = instance.GetTransform();
            // AngleTo is unsigned, so the sign comes from whether current X × target X points
            // along Z; without it the roll could go the wrong way.
            var xAngle = t.BasisX.AngleTo(target.BasisX);
            if (Math.Abs(xAngle) > 1e-9)
            {
                if (t.BasisZ.DotProduct(t.BasisX.CrossProduct(target.BasisX)) < 0) xAngle = -xAngle;
                ElementTransformUtils.RotateElement(doc, instance.Id,
                    Line.CreateUnbound(t.Origin, t.BasisZ), xAngle);
                doc.Regenerate();
            }

            // 3) Move to exactly match the target origin.
            t = instance.GetTransform();
            var move = target.Origin - t.Origin;
            if (move.GetLength() > 1e-9)
                ElementTransformUtils.MoveElement(doc, instance.Id, move);
        }

        // ═════════════════════════ family load options ═════════════════════════

        private sealed class LoggingFamilyLoadOptions : IFamilyLoadOptions
        {
            /// <summary>
            /// The loader's callbacks forward unchanged to a SilentFamilyLoadOptions instance.
            /// </summary>
            private readonly SilentFamilyLoadOptions _inner = new SilentFamilyLoadOptions();

            /// <summary>
            /// The answer and overwriteParameterValues both come from the inner options.
            /// </summary>
            public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
            {
                return _inner.OnFamilyFound(familyInUse, out overwriteParameterValues);
            }

            /// <summary>
            /// The family source and overwrite flag are both taken from the inner options.
            /// </summary>
            public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
                out FamilySource source, out bool overwriteParameterValues)
            {
                return _inner.OnSharedFamilyFound(
                    sharedFamily, familyInUse, out source, out overwriteParameterValues);
            }
        }
    }
}
