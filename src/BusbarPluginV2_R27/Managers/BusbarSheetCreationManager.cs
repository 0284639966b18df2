using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;

namespace BusbarPluginV2_R27.Managers
{
    /// <summary>
    /// Builds the sheet for a busbar line. It creates an iso view scoped to the line, with a
    /// section box around the line's fittings and all unrelated elements hidden. It adds
    /// axis-aligned duplicates of that view (top, front or bottom, left, right) and a line BOM
    /// schedule. It then places them on a titleblock sheet (VELVEREN_Sheet family).
    /// The schedule is filtered by the <c>VELVEREN_LineKey</c> instance parameter, which is stamped
    /// with the line id before the schedule is built.
    /// </summary>
    public static class BusbarSheetCreationManager
    {
        // ---- Title block family (VELVEREN_Sheet.rfa in the add-in's Families folder). ----
        private const string SheetFamilyName = "VELVEREN_Sheet";
        private const string SheetFamilySymbolName = "Standard";
        private const string SheetFamilyDownloadUrl =
            "https://downloads.example/busbar/structures/families/sheets/VELVEREN_Sheet.zip";

        // Keeps view names and sheet numbers unique across calls.
        private static int _createCount = 1;

        /// <summary>
        /// Creates a sheet for one line. Must run inside an API external event with an
        /// open transaction; the caller owns the outer transaction.
        /// </summary>
        public static BusbarSheetResult Create(Document doc, BusbarSheetOptions options)
        {
            BusbarSheetResult result = new BusbarSheetResult();
            // The display name falls back to the line id when no name is given.
            string lineSafe = Sanitize(string.IsNullOrWhiteSpace(options.LineName)
                ? options.LineId : options.LineName);
            // Post-increment: the first call uses 1, the next 2. The counter is static, so it
            // keeps counting across documents for the session. It seeds both the view names and
            // the first sheet number tried.
            int seed = _createCount++;
            HashSet<ElementId> lineIdSet = new HashSet<ElementId>(options.LineElementIds);

            // ---- 1. Iso master view scoped to the line, then duplicates for the other views. ----
            View3D iso = null, topView = null, frontView = null, leftView = null, rightView = null;
            if (options.CreateIsometricView || options.CreateTopView
                || options.CreateFrontView || options.CreateLeftView || options.CreateRightView)
            {
                // The master is built whenever any view is requested, because every directional
                // view is a duplicate of it. Without the iso view, no other view is created.
                iso = CreateLineScopedIsoView(doc, options, lineIdSet,
                    $"VELVEREN_BB_Iso_{lineSafe}_{seed}", result);
                if (iso != null)
                {
                    // TOP (plan): looking down (-Z), screen-up = north (+Y).
                    if (options.CreateTopView)
                        topView = DuplicateWithOrientation(doc, iso, $"VELVEREN_BB_Top_{lineSafe}_{seed}",
                            XYZ.Zero, XYZ.BasisY, -XYZ.BasisZ, options.TopScale, result);
                    // FRONT slot: on the production sheet a BOTTOM view (looking up (+Z),
                    // screen-up = north); otherwise a front elevation looking north (+Y), Z up.
                    if (options.CreateFrontView)
                        frontView = options.IsProductionSheet
                            ? DuplicateWithOrientation(doc, iso, $"VELVEREN_BB_Bottom_{lineSafe}_{seed}",
                                XYZ.Zero, XYZ.BasisY, XYZ.BasisZ, options.FrontScale, result)
                            : DuplicateWithOrientation(doc, iso, $"VELVEREN_BB_Front_{lineSafe}_{seed}",
                                XYZ.Zero, XYZ.BasisZ, XYZ.BasisY, options.FrontScale, result);
                    // LEFT (looking +X) and RIGHT (looking -X) only for the standard sheet.
                    if (options.CreateLeftView && !options.IsProductionSheet)
                        leftView = DuplicateWithOrientation(doc, iso, $"VELVEREN_BB_Left_{lineSafe}_{seed}",
                            XYZ.Zero, XYZ.BasisZ, XYZ.BasisX, options.LeftScale, result);
                    if (options.CreateRightView && !options.IsProductionSheet)
                        rightView = DuplicateWithOrientation(doc, iso, $"VELVEREN_BB_Right_{lineSafe}_{seed}",
                            XYZ.Zero, XYZ.BasisZ, -XYZ.BasisX, options.RightScale, result);

                    // The iso master itself is only a source for the directional duplicates. When the
                    // caller did not ask for it, delete it instead of leaving an extra view.
                    if (!options.CreateIsometricView)
                    {
                        // Runs only after every duplicate exists, because all of them are cloned
                        // from this view. The clones are independent views and survive its
                        // deletion.
                        try { doc.Delete(iso.Id); } catch { /* keep the view on failure */ }
                        iso = null;
                    }
                    else
                    {
                        // Text notes in a 3D view need a locked orientation, so the lock comes
                        // before AddLineTextLabels. If locking fails, each label attempt fails and
                        // is counted there.
                        try { iso.SaveOrientationAndLock(); } catch { /* non-fatal */ }
                        // Parameter-value text labels with leader lines.
                        if (options.CreateIsoTextLabels && options.TextLabelParameterNames.Count > 0)
                            AddLineTextLabels(doc, iso, options, result);
                    }
                }
            }

            // ---- 2. Line BOM schedule (filtered by VELVEREN_LineKey). ----
            ViewSchedule schedule = null;
            bool hasScheduleTemplate = options.ScheduleTemplateId != null
                && options.ScheduleTemplateId != ElementId.InvalidElementId;
            // Stamping must happen before CreateLineSchedule. The schedule filter compares
            // VELVEREN_LineKey to the line id, and unstamped fittings would not match. A schedule
            // template alone is enough to build the schedule, even with no parameter names.
            if (options.CreateSchedule && (options.ScheduleParameterNames.Count > 0 || hasScheduleTemplate))
            {
                // Stamp VELVEREN_LineKey on the line's fittings so the schedule filter below can
                // select them.
                foreach (ElementId eid in options.LineElementIds)
                {
                    try
                    {
                        Parameter lk = doc.GetElement(eid)?.get_Parameter(SharedParameterService.LineKeyParamGuid);
                        // A null LineId is stamped as an empty string, the same value the schedule
                        // filter uses, so the two stay in step. A read-only parameter is skipped
                        // without a warning.
                        if (lk != null && !lk.IsReadOnly) lk.Set(options.LineId ?? string.Empty);
                        else if (lk == null)
                            result.Warnings.Add($"[VELVEREN_LineKey stamp] Id={eid.Value}: parameter not found on this element (is EnsureTakeoffKeyBound missing from the caller?).");
                    }
                    catch (Exception lkEx)
                    {
                        result.Warnings.Add($"[VELVEREN_LineKey stamp] Id={eid.Value}: {lkEx.Message}");
                    }
                }

                schedule = CreateLineSchedule(doc, options, $"VELVEREN_BB_BOM_{lineSafe}_{seed}", result);
            }

            // ---- 3. Title-block sheet. ----
            ElementId tbType = options.TitleBlockTypeId != null
                        && options.TitleBlockTypeId != ElementId.InvalidElementId
                    ? options.TitleBlockTypeId
                    : ResolveTitleBlockTypeId(doc, result.Warnings);
            // With InvalidElementId, the sheet is created without a title block.
            ViewSheet sheet = ViewSheet.Create(doc, tbType);
            try { sheet.Name = options.IsProductionSheet
                    ? (lineSafe + " Production Sheet")
                    : (lineSafe + " Sheet"); }
            catch { /* non-fatal: keep auto name */ }

            TrySetUniqueSheetNumber(doc, sheet, seed);

            // ---- 4. Place views/schedule at the requested positions. ----
            if (topView != null)
                TryPlaceViewport(doc, sheet, topView,
                    new XYZ(options.TopPosX, options.TopPosY, 0), result);
            if (frontView != null)
                TryPlaceViewport(doc, sheet, frontView,
                    new XYZ(options.FrontPosX, options.FrontPosY, 0), result);
            if (leftView != null)
                TryPlaceViewport(doc, sheet, leftView,
                    new XYZ(options.LeftPosX, options.LeftPosY, 0), result);
            if (rightView != null)
                TryPlaceViewport(doc, sheet, rightView,
                    new XYZ(options.RightPosX, options.RightPosY, 0), result);
            if (iso != null)
                TryPlaceViewport(doc, sheet, iso,
                    new XYZ(options.IsoPosX, options.IsoPosY, 0), result);
            if (schedule != null)
            {
                // Schedules go on a sheet as ScheduleSheetInstance, not as a Viewport.
                try { XYZ sp = new XYZ(options.SchedPosX, options.SchedPosY, 0); ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id, sp); }
                catch (Exception ex) { result.Warnings.Add("Schedule could not be placed on the sheet (" + ex.Message + ").");  }
            }

            // ---- 4b. Extra views/schedules the operator dragged onto the preview. ----
            if (options.ExtraPlacements != null)
            {
                foreach (BusbarSheetExtraPlacement extra2 in options.ExtraPlacements)
                {
                    try
                    {
                        Element ex = doc.GetElement(extra2.ViewId);
                        XYZ ep = new XYZ(extra2.PosX, extra2.PosY, 0);
                        // ViewSchedule derives from View, so this test must come before the View
                        // branch. Otherwise a schedule would take the viewport path, and schedules
                        // are placed through ScheduleSheetInstance instead.
                        if (ex is ViewSchedule exSched)
                        {
                            ScheduleSheetInstance.Create(doc, sheet.Id, exSched.Id, ep);
                        }
                        else if (ex is View exView)
                        {
                            // A scale of zero or less keeps the view's current scale. A positive
                            // scale changes the existing view itself, not just this placement.
                            if (extra2.Scale > 0)
                            {
                                try { exView.Scale = extra2.Scale; }
                                catch (Exception scEx) { result.Warnings.Add($"Scale 1:{extra2.Scale} could not be applied to '{extra2.Name}' ({scEx.Message})."); }
                            }
                            TryPlaceViewport(doc, sheet, exView, ep, result);
                        }
                        else
                        {
                            // Reached when the id resolves to nothing or to an element that is not
                            // a view.
                            result.Warnings.Add($"'{extra2.Name}' no longer exists in the project and was skipped.");
                        }
                    }
                    catch (Exception ex2) { result.Warnings.Add($"'{extra2.Name}' could not be placed on the sheet ({ex2.Message})."); }
                }
            }

            // ---- 5. Title-block parameters. ----
            string user = string.IsNullOrWhiteSpace(UserContext.FullName) ? UserContext.Email : UserContext.FullName;
            TrySetSheetParam(sheet, "Drawn By", "VELVEREN Busbar Plug-In");
            TrySetSheetParam(sheet, "Designed By", user);
            TrySetSheetParam(sheet, "Checked By", user);
            TrySetSheetParam(sheet, "Approved By", user);

            result.Sheet = sheet;
            return result;
        }

        #region Iso view (section-box scoped)

        /// <summary>
        /// Creates an isometric 3D view that shows only the line: section box =
        /// the line fittings' combined bounding box + a 3 ft margin, and every visible element that
        /// is not part of the line is hidden in the view. Both are best-effort — a view
        /// without them is still a usable overview.
        /// </summary>
        private static View3D CreateLineScopedIsoView(
            Document doc, BusbarSheetOptions options, HashSet<ElementId> lineIdSet,
            string name, BusbarSheetResult result)
        {
            ElementId vft = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)?.Id;
            // Without a 3D view type, no views are created, but the schedule and sheet still are.
            if (vft == null) { result.Warnings.Add("No 3D view family type found — views were skipped."); return null; }

            View3D view = View3D.CreateIsometric(doc, vft);
            TrySetViewName(view, name);

            try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }
            try { view.DisplayStyle = DisplayStyle.Realistic; } catch { }
            try { view.Scale = options.IsometricScale; } catch { }

            // Section box around the line with a small margin.
            BoundingBoxXYZ lineBox = ComputeLineBoundingBox(doc, options.LineElementIds);
            if (lineBox != null)
            {
                // The margin is 3 ft in Revit internal units on every side. A box of
                // (10,20,5)–(12,25,8) becomes (7,17,2)–(15,28,11).
                lineBox.Min = new XYZ(lineBox.Min.X - 3.0, lineBox.Min.Y - 3.0, lineBox.Min.Z - 3.0);
                lineBox.Max = new XYZ(lineBox.Max.X + 3.0, lineBox.Max.Y + 3.0, lineBox.Max.Z + 3.0);
                // When no line element has a bounding box, lineBox is null and the view stays
                // unboxed.
                try { view.SetSectionBox(lineBox); } catch { /* non-fatal */ }
            }

            // Hide unrelated elements (regenerate first so the new view's contents can be collected).
            try
            {
                // Regeneration comes before the view-scoped collector, so the new view's contents
                // can be collected.
                doc.Regenerate();
                List<ElementId> toHide = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .Where(e => !lineIdSet.Contains(e.Id))
                    .Where(e => { try { return e.CanBeHidden(view); } catch { return false; } })
                    .Select(e => e.Id)
                    .ToList();
                if (toHide.Count > 0) view.HideElements(toHide);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Some unrelated elements may remain visible in the views (" + ex.Message + ").");
            }

            return view;
        }

        /// <summary>Union of the given elements' bounding boxes, or null when none of them has one.</summary>
        private static BoundingBoxXYZ ComputeLineBoundingBox(Document doc, List<ElementId> ids)
        {
            BoundingBoxXYZ union = null;
            foreach (ElementId id in ids)
            {
                BoundingBoxXYZ bb;
                // A null view argument returns the model-space box, not one clipped to any view.
                try { bb = doc.GetElement(id)?.get_BoundingBox(null); }
                catch { bb = null; }
                if (bb == null) continue;

                if (union == null)
                {
                    union = new BoundingBoxXYZ { Min = bb.Min, Max = bb.Max };
                }
                else
                {
                    // Axis-wise min/max. A union of (0,0,0)–(2,2,2) with (1,−1,1)–(3,1,1) gives
                    // (0,−1,0)–(3,2,2).
                    union.Min = new XYZ(Math.Min(union.Min.X, bb.Min.X), Math.Min(union.Min.Y, bb.Min.Y), Math.Min(union.Min.Z, bb.Min.Z));
                    union.Max = new XYZ(Math.Max(union.Max.X, bb.Max.X), Math.Max(union.Max.Y, bb.Max.Y), Math.Max(union.Max.Z, bb.Max.Z));
                }
            }
            return union;
        }

        /// <summary>
        /// Duplicates the line-scoped iso master and forces an axis-aligned orientation
        /// (eye + up + forward) so the clone reads as a top/bottom/front/left/right view.
        /// </summary>
        private static View3D DuplicateWithOrientation(
            Document doc, View3D source, string name,
            XYZ eye, XYZ up, XYZ forward, int scale, BusbarSheetResult result)
        {
            try
            {
                ElementId dupId = source.Duplicate(ViewDuplicateOption.Duplicate);
                if (!(doc.GetElement(dupId) is View3D dup)) return null;
                TrySetViewName(dup, name);
                try { dup.Scale = scale; } catch { /* non-fatal */ }
                // Each caller passes perpendicular axis vectors for up and forward, for example up
                // +Y and forward −Z for the top view. If SetOrientation fails, the clone keeps the
                // master's orientation.
                try { dup.SetOrientation(new ViewOrientation3D(eye, up, forward)); } catch { }
                // Locking keeps the forced axis orientation from being orbited away on the sheet.
                try { dup.SaveOrientationAndLock(); } catch { }
                return dup;
            }
            catch (Exception ex)
            {
                // Returns null, so the slot is left off the sheet while the rest continues.
                result.Warnings.Add($"View '{name}' could not be created ({ex.Message}).");
                return null;
            }
        }

        #endregion

        #region Product text labels

        /// <summary>
        /// Places a left/top-aligned <see cref="TextNote"/> per line element in the iso view,
        /// at a fixed model-space offset from the fitting's origin, with a <see cref="Leader"/>
        /// whose elbow sits next to the fitting and whose end touches the fitting's origin.
        /// <para>The text is a newline-joined set of values read from the configured parameter
        /// names (Revit <see cref="Parameter.AsValueString()"/> display values — e.g. "1,000 A");
        /// instance values take precedence, then the same parameters on the element's type.</para>
        /// </summary>
        private static void AddLineTextLabels(
            Document doc, View3D view, BusbarSheetOptions options, BusbarSheetResult result)
        {
            ElementId typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                result.Warnings.Add("No default text note type found — product text labels were skipped.");
                return;
            }

            // Note width clamped into the type's allowed width band so TextNote.Create() doesn't
            // throw on projects with a custom default type.
            double width = 0.4;
            try
            {
                double minW = TextElement.GetMinimumAllowedWidth(doc, typeId);
                double maxW = TextElement.GetMaximumAllowedWidth(doc, typeId);
                // Clamp into the type's band: with a band of 0.5–2.0, the 0.4 default becomes 0.5.
                // If the bounds cannot be read, 0.4 is used as is.
                width = Math.Max(minW, Math.Min(maxW, width));
            }
            catch { }

            TextNoteOptions labelOpts = new TextNoteOptions(typeId)
            {
                HorizontalAlignment = HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Top,
            };

            int failed = 0;
            foreach (ElementId eid in options.LineElementIds)
            {
                try
                {
                    // Only family instances get labels, since the placement uses their transform
                    // origin.
                    if (!(doc.GetElement(eid) is FamilyInstance fi)) continue;
                    string text = BuildLabelText(fi, options.TextLabelParameterNames);
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    XYZ origin = fi.GetTransform().Origin;
                    // Offsets are model feet from the instance origin. For an origin at
                    // (100,50,10), the note sits at (93,40,7) and the elbow at (101,49,8), and the
                    // leader ends at the origin.
                    TextNote note = TextNote.Create(doc, view.Id, origin + new XYZ(-7.0, -10.0, -3.0), width, text, labelOpts);
                    Leader leader = note.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R);
                    leader.Elbow = origin + new XYZ(1.0, -1.0, -2.0);
                    leader.End = origin;
                }
                catch
                {
                    // One failed element does not stop the others; a single summary warning
                    // reports the count.
                    failed++;
                }
            }

            if (failed > 0)
                result.Warnings.Add($"Text labels could not be created for {failed} element(s).");
        }

        /// <summary>Joins the configured parameter display values with newlines (skips blanks; instance-first lookup, falls back to the element’s type element).</summary>
        private static string BuildLabelText(Element el, List<string> parameterNames)
        {
            List<string> parts = new List<string>();
            foreach (string paramName in parameterNames)
            {
                string val = ReadParamDisplayValue(el, paramName);
                if (string.IsNullOrWhiteSpace(val))
                {
                    // The type lookup runs only when the instance gives nothing. An invalid type
                    // id yields a null element, which ReadParamDisplayValue turns into null.
                    try { val = ReadParamDisplayValue(el.Document.GetElement(el.GetTypeId()), paramName); }
                    catch { }
                }
                if (!string.IsNullOrWhiteSpace(val)) parts.Add(val.Trim());
            }
            // Returns an empty string when no value was found, and the caller then skips the
            // element.
            return string.Join("\n", parts);
        }

        /// <summary>Revit-formatted display string of a parameter (with units), or null when unset.</summary>
        private static string ReadParamDisplayValue(Element el, string name)
        {
            if (el == null) return null;
            Parameter p;
            try { p = el.LookupParameter(name); }
            catch { return null; }
            // An unset parameter returns null, which lets BuildLabelText fall back to the type.
            if (p == null || !p.HasValue) return null;
            try
            {
                // AsValueString applies project units. The raw storage value below is used only
                // when it is blank or throws.
                string v = p.AsValueString();
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString();
                    case StorageType.Integer: return p.AsInteger().ToString();
                    // A raw double is in internal units with at most two decimals: 1.23456 gives
                    // "1.23", and 2.0 gives "2". ElementId and other storage types give null.
                    case StorageType.Double: return p.AsDouble().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    default: return null;
                }
            }
            catch { return null; }
        }

        #endregion

        #region BOM schedule

        /// <summary>
        /// Creates an itemized schedule of Duct Fittings filtered by VELVEREN_LineKey = line id.
        /// Parameter lookup is schedulable-fields-only: a parameter that is not schedulable on
        /// fittings is skipped with a warning.
        /// </summary>
        private static ViewSchedule CreateLineSchedule(
            Document doc, BusbarSheetOptions options, string name, BusbarSheetResult result)
        {
            ViewSchedule schedule;
            try
            {
                schedule = ViewSchedule.CreateSchedule(doc,
                    new ElementId(BuiltInCategory.OST_DuctFitting));
            }
            catch (Exception ex)
            {
                result.Warnings.Add("BOM schedule could not be created (" + ex.Message + ").");
                return null;
            }

            TrySetViewName(schedule, name);

            if (options.ScheduleTemplateId != null
                    && options.ScheduleTemplateId != ElementId.InvalidElementId)
            {
                try { schedule.ViewTemplateId = options.ScheduleTemplateId; }
                catch (Exception ex) { result.Warnings.Add("Schedule template could not be applied (" + ex.Message + ")."); }
            }

            ScheduleDefinition def = schedule.Definition;

            // Enabled product-list form parameters, addressable by parameter name, column text or
            // column name; the first entry wins for each key.
            Dictionary<string, BusbarPluginProductListFormParameter> formParams =
                new Dictionary<string, BusbarPluginProductListFormParameter>(StringComparer.OrdinalIgnoreCase);
            // Only entries with Status 1 are used. Null entries are ignored.
            foreach (BusbarPluginProductListFormParameter fp in PluginDataStore.ProductListFormParameters
                         .Where(p => p != null && p.Status == 1))
            {
                foreach (string key in new[] { fp.ParameterName, fp.ColumnText, fp.ColumnName })
                {
                    // Keys are trimmed and case-insensitive. The first enabled form parameter to
                    // claim a key keeps it.
                    if (!string.IsNullOrWhiteSpace(key) && !formParams.ContainsKey(key.Trim()))
                        formParams[key.Trim()] = fp;
                }
            }

            List<string> skipped = new List<string>();
            ScheduleField productField = null;
            foreach (string wanted in options.ScheduleParameterNames)
            {
                // The requested name is tried first; the form parameter's other names are the
                // fallback.
                ScheduleField added = AddFirstAddableFieldByName(doc, def, wanted);

                // Fallback: the caller may pass a column text or column name instead of the
                // parameter name — try the form parameter's other names.
                if (added == null && formParams.TryGetValue(wanted, out BusbarPluginProductListFormParameter match))
                {
                    foreach (string cand in new[] { match.ParameterName, match.ColumnText, match.ColumnName })
                    {
                        // A candidate equal to the requested name is skipped because the direct
                        // lookup already failed for it.
                        if (string.IsNullOrWhiteSpace(cand) || string.Equals(cand.Trim(), wanted, StringComparison.OrdinalIgnoreCase)) continue;
                        added = AddFirstAddableFieldByName(doc, def, cand.Trim());
                        if (added != null) break;
                    }
                }

                if (added == null) { skipped.Add(wanted); continue; }

                // Header text and sheet column width come from the form parameter when present.
                if (formParams.TryGetValue(wanted, out BusbarPluginProductListFormParameter format))
                {
                    if (!string.IsNullOrEmpty(format.ColumnText))
                    {
                        try { added.ColumnHeading = format.ColumnText; } catch { }
                    }
                    // Invariant parsing: "0.25" gives 0.25 ft. "0,25", blank, zero or negative
                    // values keep Revit's default width.
                    if (double.TryParse(format.ScheduleColumnWidth, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double w) && w > 0)
                    {
                        try { added.SheetColumnWidth = w; } catch { }
                    }
                }

                // Remember the plain Product Name field for column sizing below.
                if (string.Equals(wanted, BusbarParameter.GProductName.ApiName(),
                                  StringComparison.OrdinalIgnoreCase)
                    || string.Equals(wanted, "Product Name", StringComparison.OrdinalIgnoreCase))
                    productField = added;
            }

            if (skipped.Count > 0)
                result.Warnings.Add("These parameters are not schedulable on duct fittings and were skipped: "
                                    + string.Join(", ", skipped));

            // Size the Product Name column to the longest product name on the line:
            // 0.0085 ft per character + 0.15 ft, between 1 and 5 feet.
            if (productField != null)
            {
                int longest = 0;
                foreach (ElementId eid in options.LineElementIds)
                {
                    try { string s = doc.GetElement(eid)?.LookupParameter(BusbarParameter.GProductName.ApiName())?.AsString();
                          if (s != null) longest = Math.Max(longest, s.Length); }
                    catch { }
                }
                if (longest > 0)
                {
                    // Width is 0.0085 ft per character plus 0.15 ft, clamped to 1–5 ft. Examples:
                    // 40 chars gives 0.49, clamped to 1.0; 200 chars gives 1.85; 600 chars gives
                    // 5.25, clamped to 5.0. This overrides any width taken from the form
                    // parameter.
                    double w = Math.Min(5.0, Math.Max(1.0, longest * 0.0085 + 0.15));
                    try { productField.SheetColumnWidth = w; } catch { }
                }
            }

            // Hidden filter parameter + line filter on the discovered source field.
            ScheduleField keyField = AddFirstAddableFieldByName(doc, def, "VELVEREN_LineKey");
            if (keyField != null)
            {
                try { keyField.IsHidden = true; }
                catch { /* non-fatal: a hideable filter column is nicer but not required */ }
                // The filter value uses the same null-to-empty rule as the stamping step in
                // Create. Otherwise lines with a null id would match nothing.
                try { def.AddFilter(new ScheduleFilter(keyField.FieldId,
                          ScheduleFilterType.Equal, options.LineId ?? string.Empty)); }
                catch (Exception ex) { result.Warnings.Add("Schedule line filter could not be applied (" + ex.Message + ")."); }
            }
            else
            {
                result.Warnings.Add("VELVEREN_LineKey field is not schedulable — the BOM lists ALL duct fittings, not just this line.");
            }

            // Itemized, so each fitting gets its own row.
            try { def.IsItemized = true; } catch { }
            return schedule;
        }

        /// <summary>
        /// Adds the first schedulable field whose displayed name matches
        /// <paramref name="paramName"/> (case-insensitive); non-schedulable names simply
        /// never resolve. For "Count", the category's count field is also a candidate.
        /// </summary>
        private static ScheduleField AddFirstAddableFieldByName(Document doc, ScheduleDefinition def, string paramName)
        {
            if (def == null || string.IsNullOrWhiteSpace(paramName)) return null;

            List<SchedulableField> schedulable;
            try { schedulable = def.GetSchedulableFields().ToList(); }
            catch { return null; }

            List<SchedulableField> candidates = schedulable.Where(sf =>
                {
                    try
                    {
                        string n = sf.GetName(doc);
                        // Both names are trimmed and compared case-insensitively.
                        return n != null && string.Equals(n.Trim(), paramName.Trim(), StringComparison.OrdinalIgnoreCase);
                    }
                    catch { return false; }
                }).ToList();

            // Count may not match by label, so count-type fields are added as extra candidates
            // without duplicates.
            if (string.Equals(paramName, "Count", StringComparison.OrdinalIgnoreCase))
            {
                // Count may be exposed as a count-type field rather than by the display label.
                foreach (SchedulableField sf in schedulable)
                {
                    try
                    {
                        if (sf.FieldType == ScheduleFieldType.Count && !candidates.Contains(sf))
                            candidates.Add(sf);
                    }
                    catch { }
                }
            }

            foreach (SchedulableField sf in candidates)
            {
                // A failed AddField moves on to the next candidate. Returns null only when none
                // can be added.
                try { return def.AddField(sf); }
                catch { /* try the next candidate */ }
            }

            return null;
        }

        #endregion

        #region Title-block sheet setup

        /// <summary>
        /// Resolves a title-block type for new sheets. Makes sure VELVEREN_Sheet.rfa is in the
        /// add-in's Families folder for the active product group (fetched from the download URL
        /// when needed), then prefers a loaded VELVEREN_Sheet family, then loads it, then any loaded
        /// title block. Returns <see cref="ElementId.InvalidElementId"/> when nothing is available
        /// (the sheet is still created — title-blockless — and a warning is recorded).
        /// </summary>
        internal static ElementId ResolveTitleBlockTypeId(Document doc, List<string> warnings)
        {
            // With no active group this is empty, and Path.Combine omits zero-length segments.
            string group = ActiveProductGroupContext.ActiveGroup?.ProductGroupName ?? string.Empty;

            // 1) Canonical VELVEREN_Sheet.rfa in %ALLUSERSPROFILE%.
            string velverenFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version, "VELVEREN Busbar V2", group, "Families");
            string sheetRfa = System.IO.Path.Combine(velverenFolder, "VELVEREN_Sheet.rfa");
            try
            {
                System.IO.Directory.CreateDirectory(velverenFolder);
                string resolved;
                // Download or copy failures are swallowed, so offline use still reaches the
                // loaded-family lookups.
                FamilyFileResolver.EnsureOnDisk(
                    new BusbarPluginProduct { ProductName = SheetFamilyName, FileUrl = SheetFamilyDownloadUrl },
                    sheetRfa, out resolved, false);
            }
            catch { /* offline: fall through to loaded families */ }

            // 2) Already-loaded VELVEREN_Sheet family.
            try
            {
                // Matches on family name only; any type of that family is accepted.
                FamilySymbol loaded = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType()
                    .OfType<FamilySymbol>()
                    .FirstOrDefault(fs => string.Equals(fs.FamilyName, SheetFamilyName,
                                                        StringComparison.OrdinalIgnoreCase));
                if (loaded != null) return loaded.Id;
            }
            catch { /* fall through */ }

            // 3) Load the family.
            try
            {
                FamilySymbol loaded = RevitHelper.LoadFamilySymbol(
                    doc, SheetFamilyName, SheetFamilySymbolName, group);
                if (loaded != null) return loaded.Id;
            }
            catch { /* fall through to load attempt */ }

            try
            {
                if (System.IO.File.Exists(sheetRfa))
                {
                    // Try the requested symbol name, then any symbol in the family.
                    doc.LoadFamilySymbol(sheetRfa, SheetFamilySymbolName, out FamilySymbol sym);
                    if (sym != null)
                        return sym.Id;
                    if (doc.LoadFamily(sheetRfa, out Family fam) && fam != null)
                    {
                        // Returns the first type id of the loaded family.
                        foreach (ElementId symId in fam.GetFamilySymbolIds())
                            return symId;
                    }
                }
            }
            catch { /* fall through to first-available */ }

            // 4) First available title block (any family).
            warnings.Add("VELVEREN_Sheet title block could not be found or downloaded — the first available title block was used instead.");
            try
            {
                // Takes whichever title-block type the collector yields first.
                Element tb = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType()
                    .FirstElement();
                if (tb != null) return tb.Id;
            }
            catch { }

            warnings.Add("No title block family is loaded in this project — the sheet was created without one.");
            // The caller passes this to ViewSheet.Create, giving a sheet without a title block.
            return ElementId.InvalidElementId;
        }

        private static void TrySetUniqueSheetNumber(Document doc, ViewSheet sheet, int seed)
        {
            // The new sheet is left out so its automatic number does not block a candidate. The
            // comparison is case-insensitive.
            HashSet<string> taken = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(s => s.Id != sheet.Id)
                    .Select(s => s.SheetNumber),
                StringComparer.OrdinalIgnoreCase);

            // Tries up to 500 numbers from the seed upward: seed 7 gives "VELVEREN-007", and seed
            // 1234 gives "VELVEREN-1234". If every try fails, Revit's automatic number stays.
            for (int i = seed; i < seed + 500; i++)
            {
                string num = "VELVEREN-" + i.ToString("000");
                if (taken.Contains(num)) continue;
                // A set can still be rejected for reasons the pre-check misses, so the loop moves
                // on instead of failing.
                try { sheet.SheetNumber = num; break; }
                catch { /* number rejected — try the next one */ continue; }
            }
        }
        #endregion

        #region Placement + small helpers

        private static void TryPlaceViewport(Document doc, ViewSheet sheet, View view, XYZ position, BusbarSheetResult result)
        {
            try
            {
                // The viewport is created only when CanAddViewToSheet allows it. Otherwise a
                // warning is recorded instead of throwing.
                if (Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    Viewport.Create(doc, sheet.Id, view.Id, position);
                else
                    result.Warnings.Add("View '" + view.Name + "' could not be placed on the sheet.");
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"View '{view.Name}' could not be placed on the sheet ({ex.Message}).");
            }
        }

        private static void TrySetSheetParam(ViewSheet sheet, string parameterName, string value)
        {
            try
            {
                Parameter p = sheet.LookupParameter(parameterName);
                // Only writable string parameters are set. Parameters missing from the title block
                // are skipped silently.
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    p.Set(value ?? string.Empty);
            }
            catch { /* non-fatal: blank system stamp */ }
        }

        private static void TrySetViewName(View view, string desired)
        {
            // Tries "X", "X_1" … "X_49". If all 50 are rejected, the view keeps its automatic
            // name.
            for (int i = 0; i < 50; i++)
            {
                try { view.Name = (i == 0) ? desired : desired + "_" + i; break; }
                catch { /* rename conflict */ continue; }
            }
        }

        private static string Sanitize(string raw)
        {
            // Used when both LineName and LineId are blank.
            if (string.IsNullOrWhiteSpace(raw)) return "Busbar_Line";
            // Each listed character becomes an underscore: "A/B:1" becomes "A_B_1".
            char[] forbidden = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '{', '}', '[', ']', ';' };
            string s = raw.Trim();
            foreach (char c in forbidden) s = s.Replace(c, '_');
            return s;
        }

        #endregion
    }
}
