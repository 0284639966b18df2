/*
 * Builds one sheet for a busbar line inside the caller's open transaction and reports problems as
 * warnings in the returned result instead of throwing. Create runs the steps in a fixed order: it
 * makes the line-isolated 3D views, writes the line key onto the line's elements, builds the
 * filtered fitting schedule, resolves a title block, creates the sheet and numbers it, places
 * every view and schedule, and fills the title block fields. The orthographic views are copies of
 * the isometric view, so that view has to exist before them and can only be removed after them.
 * Most API calls sit in their own try blocks, so a failed step only drops that piece from the
 * sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Services;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Builds a coordination sheet for one busbar line. The sheet holds a line-isolated 3D
    /// isometric view and optional top / front / left / right duplicates of it. It also holds a
    /// BOM schedule filtered by VELVEREN_LineKey and any extra views or schedules picked for the
    /// same sheet. The sheet uses the title block family "VELVEREN_Sheet", which is downloaded on
    /// demand.
    ///
    /// Everything is created inside the caller's transaction.
    /// </summary>
    public static class BusbarSheetCreationManager
    {
        /// <summary>
        /// The title block family and type this code asks for, and where the family file comes from
        /// when it is not on disk; ServiceUrls.Get may replace the built-in address with a
        /// configured one.
        /// </summary>
        private const string SheetFamilyName = "VELVEREN_Sheet";
        private const string SheetFamilySymbolName = "Standard";
        private static readonly string SheetFamilyDownloadUrl = ServiceUrls.Get("SHEET_ZIP_URL", "https://files.example/busbar/structures/families/sheets/VELVEREN_Sheet.zip");

        /// <summary>
        /// Counter shared by all calls in the process and never reset, starting at 1. Each Create
        /// call takes one value as the suffix of its view names and as the first sheet number it
        /// tries.
        /// </summary>
        private static int _createCount = 1;

        /// <summary>
        /// Each optional part (views, schedule, extras) can fail on its own without stopping the
        /// rest. The sheet is always created, even when every view and the schedule were skipped.
        /// </summary>
        public static BusbarSheetResult Create(Document doc, BusbarSheetOptions options)
        {
            var result = new BusbarSheetResult();

            // A blank LineName falls back to LineId, and Sanitize turns a blank result into
            // "Busbar_Line". For example, LineName "A/B:1" gives "A_B_1".
            string safeName = Sanitize(string.IsNullOrWhiteSpace(options.LineName) ? options.LineId : options.LineName);
            // The counter is read and then incremented, so the first call in a session gets seed 1
            // and leaves the counter at 2.
            int seed = _createCount++;

            var ids = options.LineElementIds;
            // Set form of the line's ids, used to decide quickly, element by element, what the
            // isometric view must hide.
            var lineIdSet = new HashSet<ElementId>(ids);

            // ---------- 3D views ----------
            View3D iso = null, top = null, front = null, left = null, right = null;
            // The isometric view is built whenever any of the five views is requested, because the
            // top, front, left and right views are duplicated from it and inherit its section box
            // and hidden elements.
            if (options.CreateIsometricView
                || options.CreateTopView || options.CreateFrontView || options.CreateLeftView || options.CreateRightView)
            {
                iso = CreateLineScopedIsoView(doc, options, lineIdSet,
                    $"VELVEREN_BB_Iso_{safeName}_{seed}", result);

                if (iso != null)
                {
                    // Orthographic views: duplicates of the iso view locked to a fixed
                    // eye / up / forward orientation.
                    if (options.CreateTopView)
                    {
                        // Top view: the up direction is +Y and the forward direction is -Z, so the
                        // camera looks straight down.
                        top = DuplicateWithOrientation(doc, iso,
                            $"VELVEREN_BB_Top_{safeName}_{seed}",
                            XYZ.Zero, XYZ.BasisY, -XYZ.BasisZ, options.TopScale, result);
                    }
                    if (options.CreateFrontView)
                    {
                        // On a production sheet the front slot holds a view looking up (forward
                        // +Z), named Bottom. The left and right views are never made for such a
                        // sheet.
                        if (options.IsProductionSheet)
                        {
                            front = DuplicateWithOrientation(doc, iso,
                                $"VELVEREN_BB_Bottom_{safeName}_{seed}",
                                XYZ.Zero, XYZ.BasisY, XYZ.BasisZ, options.FrontScale, result);
                        }
                        else
                        {
                            // Front view: the up direction is +Z and the forward direction is +Y.
                            front = DuplicateWithOrientation(doc, iso,
                                $"VELVEREN_BB_Front_{safeName}_{seed}",
                                XYZ.Zero, XYZ.BasisZ, XYZ.BasisY, options.FrontScale, result);
                        }
                    }
                    if (options.CreateLeftView && !options.IsProductionSheet)
                    {
                        // Left view looks along +X and right view along -X, both with +Z up.
                        left = DuplicateWithOrientation(doc, iso,
                            $"VELVEREN_BB_Left_{safeName}_{seed}",
                            XYZ.Zero, XYZ.BasisZ, XYZ.BasisX, options.LeftScale, result);
                    }
                    if (options.CreateRightView && !options.IsProductionSheet)
                    {
                        right = DuplicateWithOrientation(doc, iso,
                            $"VELVEREN_BB_Right_{safeName}_{seed}",
                            XYZ.Zero, XYZ.BasisZ, -XYZ.BasisX, options.RightScale, result);
                    }

                    // Deletion happens only after every duplicate exists. Deleting earlier would
                    // leave nothing to copy the section box and hidden elements from.
                    if (!options.CreateIsometricView)
                    {
                        // printing-only mode — the project must not keep a stray iso view
                        // (the duplicates keep the line-scoped section box and hides).
                        try { doc.Delete(iso.Id); }
                        catch { /* best effort */ }
                        iso = null;
                    }
                    else
                    {
                        // The orientation is locked before labels are added, because text notes in
                        // a 3D view need a locked orientation.
                        try { iso.SaveOrientationAndLock(); } catch { /* best effort */ }
                        if (options.CreateIsoTextLabels && options.TextLabelParameterNames.Count > 0)
                            AddLineTextLabels(doc, iso, options, result);
                    }
                }
            }

            // ---------- BOM schedule ----------
            ViewSchedule schedule = null;
            // A schedule is made only if it is requested and it has either at least one parameter
            // name or a valid template id. A template with no parameters still counts.
            bool scheduleWanted = options.CreateSchedule
                                  && (options.ScheduleParameterNames.Count > 0
                                      || (options.ScheduleTemplateId != null
                                          && options.ScheduleTemplateId != ElementId.InvalidElementId));
            // The key must be written before CreateLineSchedule runs, because that schedule
            // filters on the same value. Elements left unstamped drop out of the BOM.
            if (scheduleWanted)
            {
                // Stamp VELVEREN_LineKey onto the line's fittings.
                foreach (ElementId id in options.LineElementIds)
                {
                    try
                    {
                        var el = doc.GetElement(id);
                        var p = el?.get_Parameter(SharedParameterService.LineKeyParamGuid);
                        if (p != null && !p.IsReadOnly)
                        {
                            // A null LineId is written as an empty string, which matches the empty
                            // filter value CreateLineSchedule uses in that case. A read-only
                            // parameter is skipped without a warning.
                            p.Set(options.LineId ?? string.Empty);
                        }
                        else if (p == null)
                        {
                            // Surface a missing parameter so the stamping failure is
                            // diagnosable instead of silent.
                            result.Warnings.Add(
                                $"[VELVEREN_LineKey stamp] Id={id.IntegerValue}: parameter not found on this " +
                                "element (is EnsureTakeoffKeyBound missing from the caller?).");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one element is logged with its id and stamping carries on
                        // with the next element.
                        result.Warnings.Add($"[VELVEREN_LineKey stamp] Id={id.IntegerValue}: {ex.Message}");
                    }
                }

                schedule = CreateLineSchedule(doc, options, $"VELVEREN_BB_BOM_{safeName}_{seed}", result);
            }

            // ---------- Sheet ----------
            ElementId titleBlockId = options.TitleBlockTypeId ?? ElementId.InvalidElementId;
            // No title block type in the options (null or invalid) means looking one up. The
            // lookup may itself return InvalidElementId.
            if (titleBlockId == null || titleBlockId == ElementId.InvalidElementId)
            {
                titleBlockId = ResolveTitleBlockTypeId(doc, result.Warnings);
            }
            // Given InvalidElementId, ViewSheet.Create makes a sheet with no title block.
            var sheet = ViewSheet.Create(doc, titleBlockId);
            try
            {
                // A production sheet gets the suffix " Production Sheet", any other sheet "
                // Sheet", for example "A_B_1 Sheet".
                sheet.Name = options.IsProductionSheet ? safeName + " Production Sheet" : safeName + " Sheet";
            }
            catch { /* name may already be taken */ }

            // Runs after the sheet exists, so the lookup of used numbers can leave the new sheet
            // out.
            TrySetUniqueSheetNumber(doc, sheet, seed);

            // ---------- Placement ----------
            if (top != null)
                TryPlaceViewport(doc, sheet, top, new XYZ(options.TopPosX, options.TopPosY, 0), result);
            // Each position is a sheet point taken from the options. Views that were not created
            // or whose duplication failed are null here and skipped.
            if (front != null)
                TryPlaceViewport(doc, sheet, front, new XYZ(options.FrontPosX, options.FrontPosY, 0), result);
            if (left != null)
                TryPlaceViewport(doc, sheet, left, new XYZ(options.LeftPosX, options.LeftPosY, 0), result);
            if (right != null)
                TryPlaceViewport(doc, sheet, right, new XYZ(options.RightPosX, options.RightPosY, 0), result);
            if (iso != null)
                TryPlaceViewport(doc, sheet, iso, new XYZ(options.IsoPosX, options.IsoPosY, 0), result);
            if (schedule != null)
            {
                try
                {
                    // Schedules are placed with ScheduleSheetInstance and not through
                    // TryPlaceViewport, because Viewport cannot hold a schedule view.
                    ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id,
                        new XYZ(options.SchedPosX, options.SchedPosY, 0));
                }
                catch (Exception ex)
                {
                    // A placement failure only adds a warning; the schedule view itself stays in
                    // the project.
                    result.Warnings.Add("Schedule could not be placed on the sheet (" + ex.Message + ").");
                }
            }

            // Extra placements — additional views / schedules picked in the dialog,
            // dropped onto the same sheet at their stored coordinates.
            foreach (var extra in options.ExtraPlacements ?? new List<BusbarSheetExtraPlacement>())
            {
                try
                {
                    // A null ExtraPlacements list counts as empty. Each entry is resolved again
                    // from the document because it may have been deleted since it was picked.
                    var el = doc.GetElement(extra.ViewId);
                    var at = new XYZ(extra.PosX, extra.PosY, 0);
                    // The schedule test has to come before the View test: ViewSchedule is a View,
                    // so otherwise it would reach TryPlaceViewport and be rejected.
                    if (el is ViewSchedule ves)
                    {
                        ScheduleSheetInstance.Create(doc, sheet.Id, ves.Id, at);
                        continue;
                    }
                    if (el is View v)
                    {
                        // A scale of zero or less keeps the view's current scale. A scale that
                        // fails to apply gives a warning, but the view is still placed.
                        if (extra.Scale > 0)
                        {
                            try { v.Scale = extra.Scale; }
                            catch (Exception sx)
                            {
                                result.Warnings.Add(
                                    $"Scale 1:{extra.Scale} could not be applied to '{extra.Name}' ({sx.Message}).");
                            }
                        }
                        TryPlaceViewport(doc, sheet, v, at, result);
                        continue;
                    }
                    // Reached when the id no longer resolves, or resolves to something that is not
                    // a view.
                    result.Warnings.Add($"'{extra.Name}' no longer exists in the project and was skipped.");
                }
                catch (Exception ex)
                {
                    // Exceptions from one extra placement are caught so the remaining extras still
                    // get placed.
                    result.Warnings.Add($"'{extra.Name}' could not be placed on the sheet ({ex.Message}).");
                }
            }

            // ---------- Title block parameters ----------
            string user = string.IsNullOrWhiteSpace(UserContext.FullName) ? UserContext.Email : UserContext.FullName;
            // These fields are written only if the title block exposes them as writable text
            // parameters. The user's full name is used, or their email when the name is blank.
            TrySetSheetParam(sheet, "Drawn By", "VELVEREN Busbar Plug-In");
            TrySetSheetParam(sheet, "Designed By", user);
            TrySetSheetParam(sheet, "Checked By", user);
            TrySetSheetParam(sheet, "Approved By", user);

            // The result carries the sheet along with every warning gathered in the steps above.
            result.Sheet = sheet;
            return result;
        }
        /// <summary>
        /// Returns null only when the document has no 3D view family type. Failures after the view
        /// is created leave a partly set-up view, which is still returned.
        /// </summary>
        private static View3D CreateLineScopedIsoView(Document doc, BusbarSheetOptions options,
            HashSet<ElementId> lineIdSet, string name, BusbarSheetResult result)
        {
            // Uses the first 3D view family type the collector finds.
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)?.Id;
            if (vft == null)
            {
                result.Warnings.Add("No 3D view family type found — views were skipped.");
                return null;
            }

            // Detail level, display style and scale are each set in their own try, so one rejected
            // setting does not block the others.
            var view = View3D.CreateIsometric(doc, vft);
            TrySetViewName(view, name);
            try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }
            try { view.DisplayStyle = DisplayStyle.Rendering; } catch { }
            try { view.Scale = options.IsometricScale; } catch { }

            // Section box tightly around the line elements.
            var bb = ComputeLineBoundingBox(doc, options.LineElementIds);
            if (bb != null)
            {
                // Pads the box by 3 feet on every side, since internal units are feet. A min of
                // (10, 20, 0) becomes (7, 17, -3).
                bb.Min = new XYZ(bb.Min.X - 3, bb.Min.Y - 3, bb.Min.Z - 3);
                bb.Max = new XYZ(bb.Max.X + 3, bb.Max.Y + 3, bb.Max.Z + 3);
                try
                {
                    // If no line element has a bounding box, no section box is set and the view
                    // shows the whole model, apart from what is hidden below.
                    view.SetSectionBox(bb);
                }
                catch { }
            }

            // Hide every visible element that is not part of the line.
            try
            {
                // The document is regenerated so the view-scoped collector reflects the new view's
                // section box before any elements are counted.
                doc.Regenerate();
                // Every non-type element visible in the view that is not in the line and can be
                // hidden gets hidden. An element whose CanBeHidden throws is left visible.
                var toHide = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .Where(e => !lineIdSet.Contains(e.Id))
                    .Where(e => { try { return e.CanBeHidden(view); } catch { return false; } })
                    .Select(e => e.Id)
                    .ToList();
                if (toHide.Count > 0)
                    view.HideElements(toHide);
            }
            catch (Exception ex)
            {
                // A failed hide leaves the view in place, possibly showing other elements, and
                // only adds a warning.
                result.Warnings.Add("Some unrelated elements may remain visible in the views (" + ex.Message + ").");
            }

            return view;
        }

        /// <summary>
        /// Duplicates an existing 3D view (which already carries the line-only section box and the
        /// hides) and locks it to the requested eye / up orientation.
        /// </summary>
        private static View3D DuplicateWithOrientation(Document doc, View3D source, string name,
            XYZ eye, XYZ up, XYZ forward, int scale, BusbarSheetResult result)
        {
            try
            {
                // The Duplicate option copies the view itself without its annotations, so text
                // labels on the isometric view are not carried over.
                var newId = source.Duplicate(ViewDuplicateOption.Duplicate);
                var v = doc.GetElement(newId) as View3D;
                // When the new element is not a View3D, the method returns null without adding a
                // warning.
                if (v == null) return null;

                TrySetViewName(v, name);
                try { v.Scale = scale; } catch { }

                // The eye sits at the origin; for the orthographic-style copies only the direction
                // matters. A failed orientation leaves the copy looking like the isometric view.
                try { v.SetOrientation(new ViewOrientation3D(eye, up, forward)); } catch { }
                try { v.SaveOrientationAndLock(); } catch { }

                return v;
            }
            catch (Exception ex)
            {
                // On failure the caller gets null and leaves that slot off the sheet.
                result.Warnings.Add("View '" + name + "' could not be created (" + ex.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// Attaches a text note with the selected parameter values (one per line) to each
        /// fitting of the line in the 3D view, with a leader pointing at the fitting.
        /// </summary>
        private static void AddLineTextLabels(Document doc, View3D view, BusbarSheetOptions options, BusbarSheetResult result)
        {
            // Text notes use the document's default text note type; without one, the method
            // returns before labelling anything.
            var textTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            if (textTypeId == null || textTypeId == ElementId.InvalidElementId)
            {
                result.Warnings.Add("No default text note type found — product text labels were skipped.");
                return;
            }

            // Clamp the width into the API's allowed band.
            double noteWidth = 0.40;
            try
            {
                double min = TextElement.GetMinimumAllowedWidth(doc, textTypeId);
                double max = TextElement.GetMaximumAllowedWidth(doc, textTypeId);
                noteWidth = Math.Max(min, Math.Min(max, noteWidth));
            }
            catch { /* keep the literal */ }

            var noteOptions = new TextNoteOptions(textTypeId)
            {
                HorizontalAlignment = HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Top
            };

            int failed = 0;
            // Only elements that are FamilyInstance get a label, because the anchor comes from the
            // instance transform's origin. Elements that produce blank label text are skipped too.
            foreach (ElementId id in options.LineElementIds)
            {
                try
                {
                    var el = doc.GetElement(id) as FamilyInstance;
                    if (el == null) continue;

                    string text = BuildLabelText(el, options.TextLabelParameterNames);
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    var origin = el.GetTransform().Origin;

                    // The note sits at a fixed model offset of (-7, -10, -3) ft from the element's
                    // origin, and an arc leader runs through an elbow at (+1, -1, -2) ft to the
                    // origin itself.
                    var note = TextNote.Create(doc, view.Id, origin + new XYZ(-7, -10, -3), noteWidth, text, noteOptions);
                    var leader = note.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R);
                    leader.Elbow = origin + new XYZ(1, -1, -2);
                    leader.End = origin;
                }
                catch
                {
                    // Per-element failures are only counted, so the result gets one summary
                    // warning instead of one per element.
                    failed++;
                }
            }

            if (failed > 0)
                result.Warnings.Add($"Text labels could not be created for {failed} element(s).");
        }

        /// <summary>Joins the parameter values (display form) with a line break.</summary>
        private static string BuildLabelText(Element el, List<string> parameterNames)
        {
            // Values are kept in the order of parameterNames; blank values are dropped. For
            // example, Size "100x50" on the instance plus a blank instance Length whose type
            // Length is "2 m" gives "100x50\n2 m".
            var parts = new List<string>();
            foreach (var name in parameterNames)
            {
                string v = ReadParamDisplayValue(el, name);
                // Blank on the instance → fall back to the same named parameter on the element type.
                if (string.IsNullOrWhiteSpace(v))
                {
                    // When the element has no type, the lookup gets a null element and
                    // ReadParamDisplayValue returns null for it.
                    try { v = ReadParamDisplayValue(el.Document.GetElement(el.GetTypeId()), name); }
                    catch { /* no type — instance blank only */ }
                }
                if (!string.IsNullOrWhiteSpace(v))
                    parts.Add(v.Trim());
            }
            return string.Join("\n", parts);
        }

        /// <summary>
        /// Returns null for a null element, a missing parameter or one with no value. Otherwise the
        /// formatted value string is preferred, and the raw stored value is used when that string
        /// is blank.
        /// </summary>
        private static string ReadParamDisplayValue(Element el, string name)
        {
            if (el == null) return null;
            Parameter p;
            try { p = el.LookupParameter(name); }
            catch { return null; }
            if (p == null || !p.HasValue) return null;
            // AsValueString gives the value as it is displayed in the project, including unit
            // formatting.
            try { var vs = p.AsValueString(); if (!string.IsNullOrWhiteSpace(vs)) return vs; }
            catch { }
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString();
                    case StorageType.Integer: return p.AsInteger().ToString();
                    // Raw doubles are in internal units with at most two decimals and invariant
                    // culture: 3.14159 gives "3.14", 2.0 gives "2". ElementId and other storage
                    // types give null.
                    case StorageType.Double: return p.AsDouble().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    default: return null;
                }
            }
            catch { return null; }
        }

        // ============================================================ helpers

        private static BoundingBoxXYZ ComputeLineBoundingBox(Document doc, List<ElementId> ids)
        {
            // Unions the model-space bounding boxes of the given elements. Ids that do not resolve
            // or have no box are skipped, and the result is null if none remain.
            BoundingBoxXYZ bb = null;
            foreach (var id in ids)
            {
                BoundingBoxXYZ b;
                try { b = doc.GetElement(id)?.get_BoundingBox(null); }
                catch { b = null; }
                if (b == null) continue;

                if (bb == null)
                {
                    // The first box is copied into a new BoundingBoxXYZ, so growing the union
                    // never alters an element's own box.
                    bb = new BoundingBoxXYZ { Min = b.Min, Max = b.Max };
                    continue;
                }
                // Takes the minimum and maximum on each axis. Boxes (0,0,0)-(1,1,1) and
                // (2,-1,0)-(3,0,5) give (0,-1,0)-(3,1,5).
                bb.Min = new XYZ(Math.Min(bb.Min.X, b.Min.X), Math.Min(bb.Min.Y, b.Min.Y), Math.Min(bb.Min.Z, b.Min.Z));
                bb.Max = new XYZ(Math.Max(bb.Max.X, b.Max.X), Math.Max(bb.Max.Y, b.Max.Y), Math.Max(bb.Max.Z, b.Max.Z));
            }
            return bb;
        }

        /// <summary>
        /// Duct fittings schedule (Category = Duct Fittings) filtered to the VELVEREN_LineKey
        /// equal to this line.
        /// </summary>
        private static ViewSchedule CreateLineSchedule(Document doc, BusbarSheetOptions options,
            string name, BusbarSheetResult result)
        {
            ViewSchedule sched;
            try
            {
                // The schedule covers the duct fitting category; it is limited to this line only
                // through the key filter added further down.
                sched = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_DuctFitting));
            }
            catch (Exception ex)
            {
                result.Warnings.Add("BOM schedule could not be created (" + ex.Message + ").");
                return null;
            }

            TrySetViewName(sched, name);

            if (options.ScheduleTemplateId != null
                && options.ScheduleTemplateId != ElementId.InvalidElementId)
            {
                // A template that cannot be applied only adds a warning; the fields are still
                // added below.
                try { sched.ViewTemplateId = options.ScheduleTemplateId; }
                catch (Exception ex) { result.Warnings.Add("Schedule template could not be applied (" + ex.Message + ")."); }
            }

            var def = sched.Definition;

            // Map from the parameter's names to the full descriptor (header text + column
            // width) so the configured headers / widths apply to the fittings.
            var descriptorByName = new Dictionary<string, Models.BusbarPluginProductListFormParameter>(StringComparer.OrdinalIgnoreCase);
            // Only descriptors with Status 1 are used. Each one is indexed under all three of its
            // names, trimmed and compared without case. When two descriptors share a name, the
            // first one keeps it.
            foreach (var p in Data.PluginDataStore.ProductListFormParameters
                .Where(p => p != null && p.Status == 1))
            {
                foreach (var n in new[] { p.ParameterName, p.ColumnText, p.ColumnName })
                    if (!string.IsNullOrWhiteSpace(n) && !descriptorByName.ContainsKey(n.Trim()))
                        descriptorByName[n.Trim()] = p;
            }

            var missing = new List<string>();
            ScheduleField productField = null;

            // For each requested name, the exact field name is tried first, then the descriptor's
            // other names. A name is reported as missing only if none of them can be added.
            foreach (string paramName in options.ScheduleParameterNames)
            {
                ScheduleField added = AddFirstAddableFieldByName(doc, def, paramName);

                // Fitting names can differ from busbar names — try the descriptor's other names.
                if (added == null && descriptorByName.TryGetValue(paramName, out var d))
                {
                    foreach (var alt in new[] { d.ParameterName, d.ColumnText, d.ColumnName })
                    {
                        // Blank alternates, and alternates that equal the requested name, are
                        // skipped because that name has already been tried.
                        if (string.IsNullOrWhiteSpace(alt) || string.Equals(alt.Trim(), paramName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        added = AddFirstAddableFieldByName(doc, def, alt.Trim());
                        if (added != null) break;
                    }
                }

                if (added == null) { missing.Add(paramName); continue; }

                // Apply the user-configured column header and width.
                if (descriptorByName.TryGetValue(paramName, out var desc))
                {
                    if (!string.IsNullOrEmpty(desc.ColumnText))
                        try { added.ColumnHeading = desc.ColumnText; } catch { /* ignore */ }

                    // The width is parsed with invariant culture, so "0.75" works but "0,75" does
                    // not; a non-positive or unparsable width leaves the default.
                    if (double.TryParse(desc.ScheduleColumnWidth,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var w)
                        && w > 0)
                    {
                        try { added.SheetColumnWidth = w; } catch { /* ignore */ }
                    }
                }

                // The product column is recognised either by the product name parameter's API name
                // or by the literal "Product Name". If several match, the last one wins.
                if (string.Equals(paramName, BusbarPluginV2_R19_R20_R21.Core.BusbarParameterExtensions.ApiName(BusbarPluginV2_R19_R20_R21.Core.BusbarParameter.GProductName), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(paramName, "Product Name", StringComparison.OrdinalIgnoreCase))
                    productField = added;
            }

            if (missing.Count > 0)
                result.Warnings.Add("These parameters are not schedulable on duct fittings and were skipped: " + string.Join(", ", missing));

            // Width the Product column from the actual product strings on the line
            // (~0.0085 ft/char + margin, clamped to 1–5 ft).
            if (productField != null)
            {
                // The longest product name string among the line's elements drives the width,
                // which replaces any configured width for that column.
                int maxLen = 0;
                foreach (var id in options.LineElementIds)
                {
                    try
                    {
                        var s = doc.GetElement(id)?.LookupParameter(
                            BusbarPluginV2_R19_R20_R21.Core.BusbarParameterExtensions.ApiName(BusbarPluginV2_R19_R20_R21.Core.BusbarParameter.GProductName))?.AsString();
                        if (s != null && s.Length > maxLen) maxLen = s.Length;
                    }
                    catch { /* ignore */ }
                }
                if (maxLen > 0)
                {
                    // Forty characters give 0.49 ft, which is raised to the 1.0 ft minimum. Two
                    // hundred give 1.85 ft. Six hundred give 5.25 ft, which is capped at 5.0.
                    double w = Math.Min(5.0, Math.Max(1.0, maxLen * 0.0085 + 0.15));
                    try { productField.SheetColumnWidth = w; } catch { /* ignore */ }
                }
            }

            // Restrict to this line via a hidden VELVEREN_LineKey field.
            var keyField = AddFirstAddableFieldByName(doc, def, "VELVEREN_LineKey");
            if (keyField != null)
            {
                try { keyField.IsHidden = true; } catch { /* ignore */ }
                try
                {
                    // The hidden key field is filtered to equal LineId, the value stamped onto the
                    // elements in Create. A null LineId becomes an empty string on both sides.
                    def.AddFilter(new ScheduleFilter(keyField.FieldId, ScheduleFilterType.Equal,
                        options.LineId ?? string.Empty));
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Schedule line filter could not be applied (" + ex.Message + ").");
                }
            }
            else
            {
                result.Warnings.Add("VELVEREN_LineKey field is not schedulable — the BOM lists ALL duct fittings, not just this line.");
            }

            // Itemized mode gives one row per element rather than grouped totals.
            try { def.IsItemized = true; }
            catch { /* ignore */ }

            return sched;
        }

        /// <summary>
        /// Adds the first addable schedulable field whose name matches the given parameter name.
        /// </summary>
        private static ScheduleField AddFirstAddableFieldByName(Document doc, ScheduleDefinition def, string paramName)
        {
            // Returns the added field, or null when nothing matched or no candidate could be
            // added.
            if (def == null || string.IsNullOrWhiteSpace(paramName)) return null;

            List<SchedulableField> fields;
            try { fields = def.GetSchedulableFields().ToList(); }
            catch { return null; }

            // For "Count" also consider the Count field type, in case no field matches by name.
            bool wantsCount = string.Equals(paramName, "Count", StringComparison.OrdinalIgnoreCase);

            // Names are compared after trimming both sides and ignoring case, so " length "
            // matches "Length".
            var candidates = fields
                .Where(sf =>
                {
                    try
                    {
                        var n = sf.GetName(doc);
                        return n != null && string.Equals(n.Trim(), paramName.Trim(), StringComparison.OrdinalIgnoreCase);
                    }
                    catch { return false; }
                })
                .ToList();

            if (wantsCount)
            {
                foreach (var sf in fields)
                {
                    try
                    {
                        // For "Count", any Count-type field is added after the name matches, so a
                        // Count column can still be found when its display name differs.
                        if (sf.FieldType == ScheduleFieldType.Count && !candidates.Contains(sf))
                            candidates.Add(sf);
                    }
                    catch { /* keep */ }
                }
            }

            foreach (var sf in candidates)
            {
                // Candidates are tried in order, and the first one AddField accepts is returned. A
                // candidate that throws is passed over for the next.
                try { return def.AddField(sf); }
                catch { /* not addable on this category — try the next one */ }
            }
            return null;
        }

        /// <summary>
        /// Resolves the title block family type for the sheet: the VELVEREN_Sheet family is
        /// downloaded on demand and loaded, with the first available title block as fallback.
        /// </summary>
        internal static ElementId ResolveTitleBlockTypeId(Document doc, List<string> warnings)
        {
            // The file path is built from the common application data folder, the platform
            // version, the active product group and the family name. A null group becomes an empty
            // segment, which Path.Combine drops.
            string group = ActiveProductGroupContext.ActiveGroup?.ProductGroupName ?? string.Empty;
            string dest = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version,
                "VELVEREN Busbar V2", group, "Families", SheetFamilyName + ".rfa");

            // Locate / download the file.
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
                var product = new Models.BusbarPluginProduct
                {
                    ProductName = SheetFamilyName,
                    FileUrl = SheetFamilyDownloadUrl
                };
                // Makes sure the family file exists at dest, fetching it if needed. Any failure is
                // ignored, and the lookups below still run.
                Helpers.FamilyFileResolver.EnsureOnDisk(product, dest, out var ensurePath, false);
            }
            catch { /* ignore */ }

            // Prefer an already-loaded instance of the family.
            try
            {
                // A title block family with this name that is already loaded, compared without
                // case, is used first, before anything is loaded.
                var existing = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType()
                    .OfType<FamilySymbol>()
                    .FirstOrDefault(fs => string.Equals(fs.FamilyName, SheetFamilyName, StringComparison.OrdinalIgnoreCase));
                if (existing != null) return existing.Id;
            }
            catch { /* ignore */ }

            try
            {
                // The helper is tried next. The file at dest is loaded directly only when the
                // helper returns null or throws.
                var fs = Helpers.RevitHelper.LoadFamilySymbol(doc, SheetFamilyName, SheetFamilySymbolName, group);
                if (fs != null) return fs.Id;
            }
            catch { /* ignore */ }

            // Fallback: load the VELVEREN_Sheet title block from the file directly.
            try
            {
                if (System.IO.File.Exists(dest))
                {
                    // First only the "Standard" type is loaded. If that yields nothing, the whole
                    // family is loaded and its first type id is returned.
                    doc.LoadFamilySymbol(dest, SheetFamilySymbolName, out var sym);
                    if (sym != null) return sym.Id;

                    if (doc.LoadFamily(dest, out var fam) && fam != null)
                    {
                        foreach (ElementId sid in fam.GetFamilySymbolIds()) return sid;
                    }
                }
            }
            catch { /* ignore */ }

            // From here on the family could not be used, so this warning is added even when
            // another title block is then found.
            warnings.Add("VELVEREN_Sheet title block could not be found or downloaded — the first available title block was used instead.");
            try
            {
                var any = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().FirstElement();
                // Takes whatever title block type the collector returns first.
                if (any != null) return any.Id;
            }
            catch { /* ignore */ }

            warnings.Add("No title block family is loaded in this project — the sheet was created without one.");
            return ElementId.InvalidElementId;
        }

        private static void TrySetUniqueSheetNumber(Document doc, ViewSheet sheet, int seed)
        {
            // Existing sheet numbers are collected without case, leaving out this sheet, so its
            // own default number does not block a candidate.
            var used = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => s.Id != sheet.Id)
                    .Select(s => s.SheetNumber),
                StringComparer.OrdinalIgnoreCase);

            // At most 500 numbers are tried, starting at the seed. Seed 3 gives "VELVEREN-003",
            // then 004, and so on; the number grows past three digits when needed, e.g. 1000. If
            // every try fails, the default number stays.
            for (int i = 0; i < 500; i++)
            {
                string candidate = "VELVEREN-" + (seed + i).ToString("000");
                if (used.Contains(candidate)) continue;
                // A number that is not in the list can still be rejected by the API; the loop then
                // tries the next one.
                try { sheet.SheetNumber = candidate; break; }
                catch { /* try the next number */ }
            }
        }

        private static void TryPlaceViewport(Document doc, ViewSheet sheet, View view, XYZ position, BusbarSheetResult result)
        {
            try
            {
                // CanAddViewToSheet is false, for example, for a view already placed on another
                // sheet; that case becomes a warning and no viewport is created.
                if (Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    Viewport.Create(doc, sheet.Id, view.Id, position);
                else
                    result.Warnings.Add("View '" + view.Name + "' could not be placed on the sheet.");
            }
            catch (Exception ex)
            {
                result.Warnings.Add("View '" + view.Name + "' could not be placed on the sheet (" + ex.Message + ").");
            }
        }

        private static void TrySetSheetParam(ViewSheet sheet, string parameterName, string value)
        {
            try
            {
                var p = sheet.LookupParameter(parameterName);
                // Only writable text parameters are set, and null is written as an empty string. A
                // missing parameter is skipped without a warning.
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    p.Set(value ?? string.Empty);
            }
            catch { /* ignore */ }
        }

        private static void TrySetViewName(View view, string desired)
        {
            // Tries "desired", then "desired_1" up to "desired_49". If all fifty are taken, the
            // view keeps its default name.
            for (int i = 0; i < 50; i++)
            {
                try { view.Name = i == 0 ? desired : desired + "_" + i; break; }
                catch { /* name taken — try the next candidate */ }
            }
        }

        private static string Sanitize(string raw)
        {
            // Replaces each listed character with an underscore after trimming. "  Line:1/2 "
            // becomes "Line_1_2", and blank input becomes "Busbar_Line".
            if (string.IsNullOrWhiteSpace(raw)) return "Busbar_Line";
            char[] bad = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '{', '}', '[', ']', ';' };
            var s = raw.Trim();
            foreach (var c in bad) s = s.Replace(c, '_');
            return s;
        }
    }
}
