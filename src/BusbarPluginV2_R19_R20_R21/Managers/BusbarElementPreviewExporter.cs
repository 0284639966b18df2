/*
 * Renders isolated 3D views of Revit elements to PNG files in a temp folder and returns the file
 * path, or null when any step fails. Both public export paths first find or create a 3D view by
 * name, then, inside a transaction, drop its view template and temporary hide/isolate, set the
 * display style and detail level, fit a section box to the elements' bounds and permanently
 * isolate them, and finally hand the view to RenderViewToFile. The single-element path runs inside
 * a transaction group that is always rolled back, so only the view's creation persists, while the
 * multi-element path commits its view changes. CleanupOldPreviews prunes old PNGs from the same
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public static class BusbarElementPreviewExporter
    {
        /// <summary>
        /// View used by ExportElements and, by default, by GetOrCreatePreviewView; it keeps the
        /// committed configuration of the last multi-element export.
        /// </summary>
        private const string PreviewViewName = "3D - VELVEREN_BB_Preview";
        /// <summary>
        /// View used by ExportElement; its per-product settings are undone after each render by the
        /// rolled-back transaction group.
        /// </summary>
        private const string ProductPreviewViewName = "VELVEREN - BOM Product Preview";
        /// <summary>
        /// Padding in Revit internal length units (feet), added on every side of a section box and
        /// used as the minimum crop padding in FitProductFrame.
        /// </summary>
        private const double SectionBoxPaddingFt = 0.05;
        private const int DefaultPixelSize = 1000;

        /// <summary>
        /// Returns the PNG path for one element, or null for a null document, a null or invalid id,
        /// a missing element, no usable 3D view, a failed configuration or a failed export.
        /// </summary>
        public static string ExportElement(Document doc, ElementId elementId, int pixelSize = DefaultPixelSize)
        {
            if (doc == null || elementId == null || elementId == ElementId.InvalidElementId)
            {
                return null;
            }

            Element elem = doc.GetElement(elementId);
            if (elem == null)
            {
                return null;
            }

            // View creation runs in its own committed transaction before the group starts, so a
            // newly created view survives the rollback below.
            View3D view = GetOrCreatePreviewView(doc, ProductPreviewViewName);
            if (view == null)
            {
                return null;
            }

            // The group contains the configuration transaction and the export; rolling it back in
            // finally restores the view's template, style, section box, crop box and visibility
            // whether the render succeeded, returned null or threw.
            using (TransactionGroup trg = new TransactionGroup(doc, "VELVEREN - Render Single Product Preview"))
            {
                trg.Start();
                try
                {
                    if (!ConfigurePreviewView(doc, view, elem))
                    {
                        return null;
                    }

                    // Rendering happens after ConfigurePreviewView has committed its inner
                    // transaction but before the group rollback, so the exported image shows the
                    // configured state.
                    return RenderViewToFile(doc, view, pixelSize);
                }
                finally
                {
                    trg.RollBack();
                }
            }
        }

        /// <summary>
        /// Renders several elements together in one view and returns the PNG path, or null for
        /// empty input or any configuration failure; unlike ExportElement, the view changes are
        /// committed and stay in the document.
        /// </summary>
        public static string ExportElements(Document doc, IList<ElementId> ids, int pixelSize = DefaultPixelSize)
        {
            if (doc == null || ids == null || ids.Count == 0)
            {
                return null;
            }

            View3D view = GetOrCreatePreviewView(doc, PreviewViewName);
            if (view == null)
            {
                return null;
            }

            using (Transaction t = new Transaction(doc, "VELVEREN - Configure Line Preview"))
            {
                t.Start();
                try
                {
                    try
                    {
                        // A view template would control the display settings set below, so it is
                        // removed first; each settings step is wrapped on its own so one rejected
                        // setting does not stop the others.
                        if (view.ViewTemplateId != ElementId.InvalidElementId)
                        {
                            view.ViewTemplateId = ElementId.InvalidElementId;
                        }
                    }
                    catch { }

                    try
                    {
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    }
                    catch { }

                    try
                    {
                        // Collects every non-type element hidden in this view and unhides it, so
                        // elements hidden by an earlier export can be isolated again; this scans
                        // the whole document.
                        List<ElementId> hidden = new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .Where(e => e.IsHidden(view))
                            .Select(e => e.Id)
                            .ToList();
                        if (hidden.Count > 0)
                        {
                            view.UnhideElements(hidden);
                        }
                    }
                    catch { }

                    try
                    {
                        view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                    }
                    catch { }

                    try
                    {
                        view.DetailLevel = ViewDetailLevel.Coarse;
                    }
                    catch { }

                    BoundingBoxXYZ combinedBounds = null;
                    // Builds the union of all element boxes: the view-specific box is tried first,
                    // then the model box, and ids that are missing or have no box are skipped; if
                    // none yields a box, no section box is set.
                    foreach (ElementId id in ids)
                    {
                        BoundingBoxXYZ bb = null;
                        try
                        {
                            bb = doc.GetElement(id)?.get_BoundingBox(view);
                            if (bb == null)
                            {
                                bb = doc.GetElement(id)?.get_BoundingBox(null);
                            }
                        }
                        catch { }

                        if (bb == null)
                        {
                            continue;
                        }

                        if (combinedBounds == null)
                        {
                            combinedBounds = new BoundingBoxXYZ
                            {
                                Min = bb.Min,
                                Max = bb.Max
                            };
                        }
                        else
                        {
                            // Grows the box component-wise; for example, boxes spanning X 0 to 2
                            // and X 1 to 5 give a combined X range of 0 to 5.
                            combinedBounds.Min = new XYZ(
                                Math.Min(combinedBounds.Min.X, bb.Min.X),
                                Math.Min(combinedBounds.Min.Y, bb.Min.Y),
                                Math.Min(combinedBounds.Min.Z, bb.Min.Z));
                            combinedBounds.Max = new XYZ(
                                Math.Max(combinedBounds.Max.X, bb.Max.X),
                                Math.Max(combinedBounds.Max.Y, bb.Max.Y),
                                Math.Max(combinedBounds.Max.Z, bb.Max.Z));
                        }
                    }

                    if (combinedBounds != null)
                    {
                        // Pads each side by SectionBoxPaddingFt, so a combined X range of 0 to 5
                        // becomes -0.05 to 5.05.
                        combinedBounds.Min = new XYZ(
                            combinedBounds.Min.X - SectionBoxPaddingFt,
                            combinedBounds.Min.Y - SectionBoxPaddingFt,
                            combinedBounds.Min.Z - SectionBoxPaddingFt);
                        combinedBounds.Max = new XYZ(
                            combinedBounds.Max.X + SectionBoxPaddingFt,
                            combinedBounds.Max.Y + SectionBoxPaddingFt,
                            combinedBounds.Max.Z + SectionBoxPaddingFt);
                        view.SetSectionBox(combinedBounds);
                        view.IsSectionBoxActive = true;
                    }

                    // Isolation is made permanent so the exported image hides everything else; an
                    // id that cannot be isolated throws, which rolls back all changes and returns
                    // null.
                    view.IsolateElementsTemporary(ids.ToList());
                    view.ConvertTemporaryHideIsolateToPermanent();
                    t.Commit();
                }
                catch
                {
                    // Only rolls back when the transaction is still open, since a failure can
                    // arrive after Commit has already ended it.
                    if (t.HasStarted() && t.GetStatus() != TransactionStatus.RolledBack)
                    {
                        t.RollBack();
                    }

                    return null;
                }
            }

            // Export runs after the commit, outside any transaction.
            return RenderViewToFile(doc, view, pixelSize);
        }

        /// <summary>
        /// Deletes PNGs in the preview folder whose last write time is older than maxAge; files
        /// that cannot be read or deleted are skipped, and every error is swallowed, so this never
        /// throws.
        /// </summary>
        public static void CleanupOldPreviews(TimeSpan maxAge)
        {
            try
            {
                string dir = PreviewDirectory();
                if (!Directory.Exists(dir))
                {
                    return;
                }

                DateTime cutoff = DateTime.UtcNow - maxAge;
                string[] files = Directory.GetFiles(dir, "*.png");
                foreach (string path in files)
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(path) < cutoff)
                        {
                            File.Delete(path);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first non-template 3D view whose name matches case-insensitively, otherwise
        /// creates an isometric view from the first 3D view family type in a committed transaction;
        /// returns null when no such type exists or creation fails.
        /// </summary>
        private static View3D GetOrCreatePreviewView(Document doc, string viewName = PreviewViewName)
        {
            View3D existing = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                return existing;
            }

            ViewFamilyType vft = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);

            if (vft == null)
            {
                return null;
            }

            View3D view = null;
            using (Transaction t = new Transaction(doc, "VELVEREN - Create Preview View"))
            {
                t.Start();
                try
                {
                    view = View3D.CreateIsometric(doc, vft.Id);
                    try
                    {
                        // A rename failure is ignored and the new view is still returned under its
                        // default name.
                        view.Name = viewName;
                    }
                    catch { }

                    t.Commit();
                }
                catch
                {
                    if (t.HasStarted() && t.GetStatus() != TransactionStatus.RolledBack)
                    {
                        t.RollBack();
                    }

                    return null;
                }
            }

            return view;
        }

        /// <summary>
        /// Configures the view for a single element inside a transaction that is committed on
        /// success; any exception, including the two thrown here for missing bounds or no crop box,
        /// rolls back the transaction and yields false.
        /// </summary>
        private static bool ConfigurePreviewView(Document doc, View3D view, Element elem)
        {
            using (Transaction t = new Transaction(doc, "VELVEREN - Configure Preview View"))
            {
                t.Start();
                try
                {
                    try
                    {
                        if (view.ViewTemplateId != ElementId.InvalidElementId)
                        {
                            view.ViewTemplateId = ElementId.InvalidElementId;
                        }
                    }
                    catch { }

                    try
                    {
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    }
                    catch { }

                    // The assignment is read back to confirm the view accepted it; if it did not,
                    // plain shading is tried as a fallback.
                    bool styleOk = false;
                    try
                    {
                        view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                        styleOk = view.DisplayStyle == DisplayStyle.ShadingWithEdges;
                    }
                    catch { }

                    if (!styleOk)
                    {
                        try
                        {
                            view.DisplayStyle = DisplayStyle.Shading;
                        }
                        catch { }
                    }

                    try
                    {
                        view.DetailLevel = ViewDetailLevel.Fine;
                    }
                    catch { }

                    // Geometry-derived bounds are preferred; the element's model bounding box is
                    // used only when no solid or mesh geometry yields points.
                    BoundingBoxXYZ bb = GetProductGeometryBounds(elem) ?? elem.get_BoundingBox(null);
                    if (bb == null)
                    {
                        throw new InvalidOperationException("The selected product has no preview bounds.");
                    }

                    FitProductFrame(doc, view, bb);
                    view.IsolateElementsTemporary(new List<ElementId> { elem.Id });
                    view.ConvertTemporaryHideIsolateToPermanent();
                    t.Commit();
                    return true;
                }
                catch
                {
                    if (t.HasStarted() && t.GetStatus() != TransactionStatus.RolledBack)
                    {
                        t.RollBack();
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Computes an axis-aligned box around the element's visible fine-detail geometry in model
        /// coordinates, or null when no solid with faces or mesh is found.
        /// </summary>
        private static BoundingBoxXYZ GetProductGeometryBounds(Element element)
        {
            using (Options options = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false,
                ComputeReferences = false
            })
            {
                List<XYZ> points = new List<XYZ>();
                CollectGeometryBounds(element.get_Geometry(options), Transform.Identity, points);
                return points.Count == 0 ? null : BoundsWithPadding(points, 0.0);
            }
        }

        /// <summary>
        /// Walks geometry recursively, composing each instance transform with the one above it so
        /// nested symbol geometry lands in model coordinates; only solids with at least one face
        /// and meshes add points, and curves and other objects are ignored.
        /// </summary>
        private static void CollectGeometryBounds(GeometryElement geometry, Transform transform, List<XYZ> points)
        {
            if (geometry == null)
            {
                return;
            }

            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    CollectGeometryBounds(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), points);
                }
                else if (obj is Solid solid && solid.Faces.Size > 0)
                {
                    BoundingBoxXYZ bb = solid.GetBoundingBox();
                    if (bb != null)
                    {
                        // A solid's bounding box can carry its own transform, so corners come from
                        // GetBoxCorners before the accumulated transform is applied.
                        points.AddRange(GetBoxCorners(bb).Select(transform.OfPoint));
                    }
                }
                else if (obj is Mesh mesh)
                {
                    points.AddRange(mesh.Vertices.Select(transform.OfPoint));
                }
            }
        }

        /// <summary>
        /// Returns the eight corners of the box, each mapped through the box's own Transform, in
        /// the order the three nested loops produce: Z varies fastest, then Y, then X.
        /// </summary>
        private static List<XYZ> GetBoxCorners(BoundingBoxXYZ bounds)
        {
            List<XYZ> corners = new List<XYZ>(8);
            for (int xi = 0; xi < 2; xi++)
            {
                for (int yi = 0; yi < 2; yi++)
                {
                    for (int zi = 0; zi < 2; zi++)
                    {
                        corners.Add(bounds.Transform.OfPoint(new XYZ(
                            xi == 0 ? bounds.Min.X : bounds.Max.X,
                            yi == 0 ? bounds.Min.Y : bounds.Max.Y,
                            zi == 0 ? bounds.Min.Z : bounds.Max.Z)));
                    }
                }
            }

            return corners;
        }

        /// <summary>
        /// Sets a padded section box around the model bounds, then fits the crop box to those
        /// bounds in view coordinates with margin.
        /// </summary>
        private static void FitProductFrame(Document doc, View3D view, BoundingBoxXYZ modelBounds)
        {
            List<XYZ> corners = GetBoxCorners(modelBounds);
            view.SetSectionBox(BoundsWithPadding(corners, SectionBoxPaddingFt));
            view.IsSectionBoxActive = true;
            // Regenerates so the view state is updated after the section box change before the
            // crop box is read.
            doc.Regenerate();

            BoundingBoxXYZ cropBox = view.CropBox;
            if (cropBox == null)
            {
                throw new InvalidOperationException("The product preview view does not support cropping.");
            }

            // Crop box coordinates are in the view's own frame, so the model corners are mapped
            // through the inverse of the crop transform before measuring.
            Transform toView = cropBox.Transform.Inverse;
            List<XYZ> viewPoints = corners.Select(p => toView.OfPoint(p)).ToList();
            // Uses the larger of the horizontal and vertical extents so the margin is uniform; for
            // extents of 2 and 1, width is 2 and padding is max(0.05, 0.16) = 0.16.
            double width = Math.Max(viewPoints.Max(p => p.X) - viewPoints.Min(p => p.X), viewPoints.Max(p => p.Y) - viewPoints.Min(p => p.Y));
            BoundingBoxXYZ frame = BoundsWithPadding(viewPoints, Math.Max(SectionBoxPaddingFt, width * 0.08));
            cropBox.Min = frame.Min;
            cropBox.Max = frame.Max;
            view.CropBox = cropBox;
            view.CropBoxActive = true;
            // The crop region still limits the export but is not drawn in the image.
            view.CropBoxVisible = false;
        }

        /// <summary>
        /// Returns the axis-aligned box around the points, widened by padding on every side; an
        /// empty list throws from Min, so callers pass at least one point.
        /// </summary>
        private static BoundingBoxXYZ BoundsWithPadding(IList<XYZ> points, double padding)
        {
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X) - padding, points.Min(p => p.Y) - padding, points.Min(p => p.Z) - padding),
                Max = new XYZ(points.Max(p => p.X) + padding, points.Max(p => p.Y) + padding, points.Max(p => p.Z) + padding)
            };
        }

        /// <summary>
        /// Exports the view as a PNG at pixelSize width-fit resolution and returns the written
        /// path, or null if the export throws or no matching file is found; directory creation sits
        /// outside the try, so a failure there reaches the caller.
        /// </summary>
        private static string RenderViewToFile(Document doc, View3D view, int pixelSize)
        {
            string dir = PreviewDirectory();
            Directory.CreateDirectory(dir);

            // A new GUID per call keeps concurrent or repeated exports from overwriting each
            // other.
            string guid = "preview_" + Guid.NewGuid().ToString("N");
            string fullPath = Path.Combine(dir, guid + ".png");

            try
            {
                ImageExportOptions opts = new ImageExportOptions
                {
                    ExportRange = ExportRange.SetOfViews,
                    FilePath = fullPath,
                    FitDirection = FitDirectionType.Horizontal,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = pixelSize
                };

                opts.SetViewsAndSheets(new List<ElementId> { view.Id });
                doc.ExportImage(opts);

                // The file is searched with a wildcard on the GUID prefix rather than by fullPath,
                // because the exported file name can carry text appended after the requested name.
                return Directory.GetFiles(dir, guid + "*.png").FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shared by RenderViewToFile and CleanupOldPreviews, so cleanup only touches files under
        /// this temp subfolder.
        /// </summary>
        private static string PreviewDirectory()
        {
            return Path.Combine(Path.GetTempPath(), "VELVEREN_BB_Previews");
        }
    }
}
