/*
 * Builds one sheet for each distinct measured element. Each sheet holds an isometric 3D view cut
 * down to that element and whatever it directly connects to, with everything else hidden and the
 * element drawn red, and beside it a blank table with four item rows comparing model and site
 * measures. Create resolves a 3D view type, a title block and a solid fill once. Then, for each
 * element, it opens a SubTransaction (so an open Transaction is needed) that creates the view, the
 * sheet and its name and number, measures the printable area, fits the viewport, draws the table
 * and stamps the title block. A failure for one element rolls back only that element's work and is
 * reported as a warning. A static counter shared across calls seeds the sheet numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Settings for the site-measurement sheets: one sheet per measured element.
    /// </summary>
    public class SiteMeasurementOptions
    {
        /// <summary>
        /// A blank value becomes "Busbar Line"; otherwise it is trimmed, then used in the view
        /// name, the sheet name and the table title.
        /// </summary>
        public string LineName { get; set; }
        /// <summary>
        /// Duplicate ids are processed once; a null or empty list makes Create return an empty
        /// result.
        /// </summary>
        public List<ElementId> MeasureElementIds { get; set; } = new List<ElementId>();
        /// <summary>
        /// Only the starting scale: PlaceFittedViewport raises it until the view fits and warns
        /// when it changed. If Revit rejects the value, the view keeps its default scale.
        /// </summary>
        public int IsometricScale { get; set; }
    }

    /// <summary>
    /// The sheets created and the warnings met; both lists start empty.
    /// </summary>
    public class SiteMeasurementResult
    {
        public List<ViewSheet> Sheets { get; } = new List<ViewSheet>();
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>
    /// Produces the SITE-MEASUREMENT SHEET for a selection: one coloured 3D view of the
    /// measured busbar with everything it connects to around it, beside a blank
    /// table with item rows A1-A4.
    /// </summary>
    public static class SiteMeasurementManager
    {
        /// <summary>
        /// Sheet coordinates are in feet, so millimetre margins are divided by this.
        /// </summary>
        private const double FtToMm = 304.8;
        private const double PadFt = 2d;    // feet of context around the scope.

        /// <summary>
        /// Sheet regions in sheet feet: the view occupies Left..ViewRight by Bottom..Top, and the
        /// table starts at TableLeft/TableTop and spans TableWidth.
        /// </summary>
        private sealed class SheetLayout
        {
            public double Left;
            public double Bottom;
            public double ViewRight;
            public double Top;
            public double TableLeft;
            public double TableWidth;
            public double TableTop;
        }

        public static SiteMeasurementResult Create(Document doc, SiteMeasurementOptions options)
        {
            SiteMeasurementResult result = new SiteMeasurementResult();
            // A null document, null options or no ids gives an empty result with no warnings.
            if (doc == null || options == null || options.MeasureElementIds == null || options.MeasureElementIds.Count == 0)
                return result;

            // Takes the first 3D view family type the collector returns; without one, no sheets
            // are made.
            ElementId viewTypeId = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)?.Id;
            if (viewTypeId == null) { result.Warnings.Add("No 3D view family type found — site measurement views were skipped."); return result; }
            ElementId titleBlockTypeId = BusbarSheetCreationManager.ResolveTitleBlockTypeId(doc, result.Warnings);
            ElementId solidFillId = GetSolidFillPatternId(doc);

            string lineName = string.IsNullOrWhiteSpace(options.LineName) ? "Busbar Line" : options.LineName.Trim();
            // The counter advances only for calls that get this far, so a second run starts
            // numbering one higher and does not reuse the first run's numbers.
            int sheetSeed = _runCount++;
            int idx = 0;
            foreach (ElementId measureId in options.MeasureElementIds.Distinct())
            {
                // idx counts every distinct id, including ones that no longer resolve, so sheet
                // numbers and fallback PCNs can skip values.
                idx++;
                Element measure = doc.GetElement(measureId);
                if (measure == null) continue;
                // Without a PCN, the 1-based position in the distinct list is used, e.g. the third
                // element becomes "03".
                string pcn = ReadPcn(measure) ?? idx.ToString("00");

                // Scope = this busbar + whatever it physically touches (conductors, clamps, taps).
                List<Element> neighbours = RevitHelper.GetDirectlyConnectedElements(measure, false)
                    .Where(e => e != null && e.Id != measureId).GroupBy(e => e.Id).Select(g => g.First()).ToList();
                // The measured element is listed first; the neighbours exclude it and are
                // de-duplicated by id.
                List<ElementId> scopeIds = new List<ElementId> { measureId };
                scopeIds.AddRange(neighbours.Select(n => n.Id));

                // A SubTransaction per element lets one failing sheet be undone without losing the
                // sheets already committed.
                using (SubTransaction tx = new SubTransaction(doc))
                {
                    try
                    {
                        tx.Start();
                        string viewName = "VELVEREN_SiteMeas_" + Sanitize(lineName) + "_P" + Sanitize(pcn);
                        View3D view = CreateScopedIsoView(doc, viewTypeId, scopeIds, measureId, solidFillId, viewName, options.IsometricScale, result);
                        if (view == null) continue;

                        ViewSheet sheet = ViewSheet.Create(doc, titleBlockTypeId);
                        TrySetSheetName(sheet, lineName + " P" + pcn);
                        TrySetUniqueSheetNumber(doc, sheet, sheetSeed + idx);
                        // Without this regenerate, sheet.Outline may not yet reflect the title
                        // block just placed.
                        doc.Regenerate();                 // measure the printable area before placing annotations.

                        SheetLayout layout = GetSheetLayout(sheet, result);
                        PlaceFittedViewport(doc, sheet, view, layout, result);
                        DrawMeasurementTable(doc, sheet, layout, pcn, lineName);

                        StampTitleBlock(sheet);
                        // A non-committed status is turned into an exception so the catch below
                        // records it as a warning.
                        if (tx.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("The sheet transaction was not committed.");
                        result.Sheets.Add(sheet);
                    }
                    catch (Exception ex)
                    {
                        // Rolls back only if still started; after a failed commit, the status is
                        // no longer Started.
                        if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                        result.Warnings.Add("Site measurement sheet for P" + pcn + " could not be created (" + ex.Message + ").");
                    }
                }
            }
            return result;
        }

        /// <summary>View scoped to the busbar + its neighbours: section box around them, the rest
        /// of the model hidden, the measured busbar highlighted in red.</summary>
        private static View3D CreateScopedIsoView(Document doc, ElementId viewTypeId, List<ElementId> scopeIds,
            ElementId measureId, ElementId solidFillId, string name, int scale, SiteMeasurementResult result)
        {
            // Each display setting below is wrapped in its own try, so an unsupported value leaves
            // that setting at its default instead of aborting the view.
            View3D view = View3D.CreateIsometric(doc, viewTypeId);
            TrySetViewName(view, name);
            try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }
            try { view.DisplayStyle = DisplayStyle.Shading; } catch { }
            try { view.Scale = scale; } catch { }
            try
            {
                Element measureEl = doc.GetElement(measureId);
                // Copies the measured element's discipline to the view so it displays in that
                // discipline.
                ElementId discipline = measureEl?.get_Parameter(BuiltInParameter.ELEM_DISCIPLINE_PARAM)?.AsElementId();
                if (discipline != null && discipline != ElementId.InvalidElementId)
                    view.get_Parameter(BuiltInParameter.VIEWER_DISCIPLINE)?.Set(discipline);
            }
            catch { }
            // Null when no scope element has a model bounding box; the view then gets no section
            // box, and only the hiding below limits it.
            BoundingBoxXYZ box = UnionBox(doc, scopeIds);
            if (box != null)
            {
                // Pads 2 ft on every side, e.g. a 1 ft cube becomes a 5 ft cube.
                box.Min = new XYZ(box.Min.X - PadFt, box.Min.Y - PadFt, box.Min.Z - PadFt);
                box.Max = new XYZ(box.Max.X + PadFt, box.Max.Y + PadFt, box.Max.Z + PadFt);
                try { view.SetSectionBox(box); view.IsSectionBoxActive = true; } catch { }
                // Hides the section box outline itself.
                try { view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_SectionBox), true); } catch { }
            }

            try
            {
                // Regenerate so the view-filtered collector sees the view after the section box
                // change.
                doc.Regenerate();
                ElementId sectionBoxCatId = new ElementId(BuiltInCategory.OST_SectionBox);
                HashSet<ElementId> scope = new HashSet<ElementId>(scopeIds);
                // Hides everything visible except the scope, section box elements and elements
                // that refuse hiding. If any step fails, nothing is hidden.
                List<ElementId> toHide = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
                    .Where(e => !scope.Contains(e.Id))
                    .Where(e => { try { return e.Category == null || !e.Category.Id.Equals(sectionBoxCatId); } catch { return true; } })
                    .Where(e => { try { return e.CanBeHidden(view); } catch { return false; } })
                    .Select(e => e.Id).ToList();
                if (toHide.Count > 0) view.HideElements(toHide);
            }
            catch { }

            try
            {
                // The measured busbar is drawn red: its outline and a solid red fill.
                Color busbarRed = new Color(220, 30, 30);
                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(busbarRed);
                ogs.SetSurfaceForegroundPatternColor(busbarRed);
                // Without a solid fill pattern, only the colours are set and the surface pattern
                // is left as is.
                if (solidFillId != ElementId.InvalidElementId) ogs.SetSurfaceForegroundPatternId(solidFillId);
                view.SetElementOverrides(measureId, ogs);
            }
            catch (Exception ex)
            {
                // A failed colour override is only a warning; the view is still used.
                result.Warnings.Add("Element colour override could not be applied (" + ex.Message + ").");
            }
            return view;
        }

        /// <summary>
        /// Combines model-space boxes (null view) into one. Ids that fail or have no box are
        /// skipped, e.g. (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,2) give (0,-1,0)-(3,1,2). Returns null
        /// if none had a box.
        /// </summary>
        private static BoundingBoxXYZ UnionBox(Document doc, IEnumerable<ElementId> ids)
        {
            BoundingBoxXYZ u = null;
            foreach (ElementId id in ids)
            {
                BoundingBoxXYZ bb;
                try { bb = doc.GetElement(id)?.get_BoundingBox(null); } catch { bb = null; }
                if (bb == null) continue;
                if (u == null) { u = new BoundingBoxXYZ { Min = bb.Min, Max = bb.Max }; continue; }
                u.Min = new XYZ(Math.Min(u.Min.X, bb.Min.X), Math.Min(u.Min.Y, bb.Min.Y), Math.Min(u.Min.Z, bb.Min.Z));
                u.Max = new XYZ(Math.Max(u.Max.X, bb.Max.X), Math.Max(u.Max.Y, bb.Max.Y), Math.Max(u.Max.Z, bb.Max.Z));
            }
            return u;
        }

        /// <summary>Measure the title block's printable area.</summary>
        private static SheetLayout GetSheetLayout(ViewSheet sheet, SiteMeasurementResult result)
        {
            // The sheet outline in feet, from the title block.
            BoundingBoxUV outline = sheet.Outline;
            double left = outline.Min.U;
            double bottom = outline.Min.V;
            double right = outline.Max.U;
            double top = outline.Max.V;
            // A zero-size outline falls back to an A1 landscape sheet: 841 and 594 mm divided by
            // 304.8.
            if (right - left < 0.000001 || top - bottom < 0.000001)
            {
                left = bottom = 0.0;
                right = 2.7591863517060364; // A1 landscape (841 mm).
                top = 1.9488188976377951;   // 594 mm.
                result.Warnings.Add("No title block paper size was available; an A1 landscape layout was used.");
            }
            return CalculateSheetLayout(left, bottom, right, top);
        }

        private static SheetLayout CalculateSheetLayout(double left, double bottom, double right, double top)
        {
            // Margins are 12 mm left and top and 67 mm at the bottom; the table starts at 52% of
            // the width, is 26% wide and its top sits 9% down. For A1 this gives a view region of
            // 12–427.32 mm by 67–582 mm and a table at 437.32 mm, 218.66 mm wide, with its top at
            // 540.54 mm.
            double width = right - left;
            double height = top - bottom;
            SheetLayout layout = new SheetLayout
            {
                Left = left + 12.0 / FtToMm,
                Bottom = bottom + 67.0 / FtToMm,
                Top = top - 12.0 / FtToMm,
                TableWidth = width * 0.26,
                TableLeft = left + width * 0.52,
                TableTop = top - height * 0.09
            };
            layout.ViewRight = layout.TableLeft - 10.0 / FtToMm;
            // The thresholds are 40 mm (width) and 85 mm (height) of view region in feet.
            if (layout.ViewRight - layout.Left < 0.13123359580052493 || layout.Top - layout.Bottom < 0.27887139107611547)
                throw new InvalidOperationException("The title block is too small for the view and measurement table. Use a larger sheet.");
            return layout;
        }

        /// <summary>Creates the viewport first, measures its Revit label/border, then resizes it
        /// within its fixed region rather than creating an oversized image to clip afterwards.</summary>
        private static void PlaceFittedViewport(Document doc, ViewSheet sheet, View3D view,
            SheetLayout layout, SiteMeasurementResult result)
        {
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id)) throw new InvalidOperationException("The site view cannot be placed on this sheet.");
            // Centre of the view region; the viewport is created there and recentred after
            // fitting.
            XYZ target = new XYZ((layout.Left + layout.ViewRight) / 2.0, (layout.Bottom + layout.Top) / 2.0, 0.0);
            Viewport viewport = Viewport.Create(doc, sheet.Id, view.Id, target);
            int requestedScale = view.Scale;
            // Each pass measures the box plus label and takes overflow as the larger of the
            // used-to-available width and height ratios. It stops once the viewport fits within a
            // tiny tolerance, or after 12 passes.
            for (int pass = 0; pass < 12; pass++)
            {
                doc.Regenerate();
                Outline outline = GetViewportBounds(viewport);
                double usedWidth = outline.MaximumPoint.X - outline.MinimumPoint.X;
                double usedHeight = outline.MaximumPoint.Y - outline.MinimumPoint.Y;
                double overflow = Math.Max(usedWidth / (layout.ViewRight - layout.Left), usedHeight / (layout.Top - layout.Bottom));
                if (overflow <= 1.00001)
                {
                    XYZ used = (outline.MinimumPoint + outline.MaximumPoint) * 0.5;
                    // Shifts the viewport so the centre of box-plus-label, not the box alone,
                    // lands on the target.
                    viewport.SetBoxCenter(viewport.GetBoxCenter() + target - used);
                    doc.Regenerate();
                    if (view.Scale != requestedScale)
                        result.Warnings.Add(string.Format("'{0}' was fitted to the sheet at 1:{1} (requested 1:{2}).", view.Name, view.Scale, requestedScale));
                    return;
                }
                // Reduce the lineal scale, so the whole busbar remains inside its fixed sheet region.
                int nextScale = Math.Max(view.Scale + 1, (int)Math.Ceiling(view.Scale * overflow * 1.03));
                if (nextScale > 1000) break;
                view.Scale = nextScale;
            }
            // The throw reaches Create's catch, which rolls back this sheet.
            throw new InvalidOperationException("The site view could not fit beside the measurement table, even after reducing its scale.");
        }

        /// <summary>
        /// Box outline grown to cover the viewport label. When Revit throws
        /// InvalidOperationException for the label, the box alone is returned.
        /// </summary>
        private static Outline GetViewportBounds(Viewport viewport)
        {
            Outline box = viewport.GetBoxOutline();
            try
            {
                Outline label = viewport.GetLabelOutline();
                if (label != null)
                {
                    box.AddPoint(label.MinimumPoint);
                    box.AddPoint(label.MaximumPoint);
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            return box;
        }

        private static void DrawMeasurementTable(Document doc, ViewSheet sheet, SheetLayout layout, string pcn, string lineName)
        {
            const int rows = 4;
            // Table geometry is in units, 110 to the table width, so scale is feet per unit. On
            // A1: 218.66 mm / 110 ≈ 1.988 mm per unit, and text is 2.5 units ≈ 4.97 mm.
            double scale = layout.TableWidth / (10.0 + 100.0);
            ElementId textId = GetTableTextType(doc, 2.5 * scale);
            double x0 = layout.TableLeft;
            double titleY = layout.TableTop;
            TextNote title = Note(doc, sheet, textId, x0, titleY, layout.TableWidth, lineName + " - P" + pcn);
            // Regenerate so title.Height reflects the title's wrapping before the grid is placed
            // below it.
            doc.Regenerate();
            // The grid starts at least 14 units below the title top, or 4 units below a taller
            // wrapped title.
            double y0 = titleY - Math.Max(14.0 * scale, title.Height + 4.0 * scale);
            double headerH = 12.0 * scale, rowH = 9.0 * scale;
            double x2 = x0 + layout.TableWidth;
            double bottom = y0 - headerH - rows * rowH;
            // Columns are Item (14 units), Measure in Model (48) and Site Measure (the remaining
            // 48).
            double x1 = x0 + 14.0 * scale, x3 = x1 + 48.0 * scale;
            // The extra 12 units below the grid leave room for the footer note.
            if (bottom - 12.0 * scale < layout.Bottom) throw new InvalidOperationException("The measurement table and its title do not fit on this sheet.");

            Note(doc, sheet, textId, x0 + 2.0 * scale, y0 - 3.0 * scale, 10.0 * scale, "Item");
            Note(doc, sheet, textId, x1 + 2.0 * scale, y0 - 3.0 * scale, 44.0 * scale, "Measure in Model");
            Note(doc, sheet, textId, x3 + 2.0 * scale, y0 - 3.0 * scale, 44.0 * scale, "Site Measure");
            // Four vertical lines span the header and all rows.
            foreach (double x in new[] { x0, x1, x3, x2 }) TableLine(doc, sheet, x, y0, x, bottom);
            TableLine(doc, sheet, x0, y0, x2, y0);
            // Draws rows + 1 horizontal lines: the header's bottom edge and the lower edge of each
            // of the four rows, labelled A1–A4.
            for (int row = 0; row <= rows; row++)
            {
                double y = y0 - headerH - row * rowH;
                TableLine(doc, sheet, x0, y, x2, y);
                if (row < rows) Note(doc, sheet, textId, x0 + 2.0 * scale, y - 2.5 * scale, 10.0 * scale, "A" + (row + 1));
            }
            Note(doc, sheet, textId, x0, bottom - 4.0 * scale, layout.TableWidth, "All measurements are in mm.");
        }

        private static ElementId GetTableTextType(Document doc, double textSizeFt)
        {
            // The name carries the text size in mm to three decimals in invariant culture, so
            // tables of the same size share one type, e.g. "…4.970mm" on A1.
            string name = "VELVEREN Site Measurement Table " + (textSizeFt * FtToMm).ToString("0.000", CultureInfo.InvariantCulture) + "mm";
            TextNoteType type = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(t => t.Name == name);
            if (type == null)
            {
                // A new size duplicates the document's default text type and then restyles it.
                TextNoteType source = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
                if (source == null) throw new InvalidOperationException("No text note type is available for the measurement table.");
                type = (TextNoteType)source.Duplicate(name);
                type.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(textSizeFt);
                type.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set("Arial");
                type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(1.0);
                type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(0);
                type.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY)?.Set(0);
            }
            return type.Id;
        }

        private static void TableLine(Document doc, ViewSheet sheet, double x1, double y1, double x2, double y2)
        {
            // Each grid line is a detail curve on the sheet, drawn thin and grey through a
            // per-element override.
            DetailCurve line = doc.Create.NewDetailCurve(sheet, Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x2, y2, 0)));
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineWeight(1);
            ogs.SetProjectionLineColor(new Color(125, 145, 155));
            sheet.SetElementOverrides(line.Id, ogs);
        }

        private static TextNote Note(Document doc, ViewSheet sheet, ElementId typeId, double x, double y, double width, string text)
        {
            // Top-left alignment makes (x, y) the top-left corner of the text, which the table
            // offsets rely on.
            TextNoteOptions options = new TextNoteOptions(typeId) { HorizontalAlignment = HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Top };
            return TextNote.Create(doc, sheet.Id, new XYZ(x, y, 0), width, text, options);
        }

        private static string ReadPcn(Element el)
        {
            // A blank or unreadable value yields null so Create falls back to the index.
            try { string p = el.Read<string>(BusbarParameter.VelverenPcn); return string.IsNullOrWhiteSpace(p) ? null : p.Trim(); }
            catch { return null; }
        }

        /// <summary>The first solid fill pattern in the document; else InvalidElementId.</summary>
        private static ElementId GetSolidFillPatternId(Document doc)
        {
            try
            {
                FillPatternElement solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(f => { try { return f.GetFillPattern().IsSolidFill; } catch { return false; } });
                return solid?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>Title-block stamp: Drawn By = "VELVEREN Busbar Plug-In", Designed/Checked/
        /// Approved By = current user.</summary>
        private static void StampTitleBlock(ViewSheet sheet)
        {
            // Falls back to the email when the full name is blank; a null value is written as an
            // empty string.
            string who = string.IsNullOrWhiteSpace(UserContext.FullName) ? UserContext.Email : UserContext.FullName;
            TrySetSheetParam(sheet, "Drawn By", "VELVEREN Busbar Plug-In");
            TrySetSheetParam(sheet, "Designed By", who);
            TrySetSheetParam(sheet, "Checked By", who);
            TrySetSheetParam(sheet, "Approved By", who);
        }
        private static void TrySetSheetParam(ViewSheet sheet, string name, string value)
        {
            // Only existing, writable string parameters are set; anything else is silently
            // skipped.
            try { Parameter p = sheet.LookupParameter(name); if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(value ?? string.Empty); }
            catch { }
        }

        private static void TrySetViewName(View view, string desired)
        {
            // Tries the desired name, then desired_1 to desired_49; if all are rejected, Revit's
            // default name stays.
            for (int i = 0; i < 50; i++)
            {
                try { view.Name = i == 0 ? desired : string.Format("{0}_{1}", desired, i); }
                catch { continue; }
                break;
            }
        }

        private static void TrySetSheetName(ViewSheet sheet, string desired)
        {
            // A rejected sheet name is ignored, and Revit's default name stays.
            try { sheet.Name = desired; } catch { }
        }
        private static void TrySetUniqueSheetNumber(Document doc, ViewSheet sheet, int seed)
        {
            // The sheet's own current number is excluded so it does not block a candidate.
            HashSet<string> existing = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(s => s.Id != sheet.Id).Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
            // Up to 500 candidates are tried, compared without regard to case. Seed 7 gives
            // "VELVEREN-SM-007". If all fail, Revit's default number stays.
            for (int n = seed; n < seed + 500; n++)
            {
                string number = "VELVEREN-SM-" + n.ToString("000");
                if (existing.Contains(number)) continue;
                try { sheet.SheetNumber = number; } catch { continue; }
                break;
            }
        }

        /// <summary>
        /// Blank input gives "X"; each listed character becomes an underscore, e.g. "Line A/B"
        /// becomes "Line A_B".
        /// </summary>
        private static string Sanitize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "X";
            char[] bad = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '{', '}', '[', ']', ';' };
            string s = raw.Trim();
            foreach (char c in bad) s = s.Replace(c, '_');
            return s;
        }

        /// <summary>
        /// Shared by all calls in the process and starts at 1, so the first run numbers its first
        /// sheet VELVEREN-SM-002.
        /// </summary>
        private static int _runCount = 1;
    }
}
