namespace BusbarPluginV2_R19_R20_R21.Commands
{
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Selection;
    using BusbarPluginV2_R19_R20_R21.Core;
    using BusbarPluginV2_R19_R20_R21.Helpers;
    using BusbarPluginV2_R19_R20_R21.UI;

    /// <summary>
    /// "Create Isometric View" button.
    /// Pick any element on a busbar line → collect every element connected to
    /// it → put them into a fresh isometric 3D view, isolate those elements,
    /// put a section box around them, save the orientation and switch the active
    /// view to it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CreateIsometricViewCommand : ExternalCommandBase
    {
        // Padding around the line's bounding box for the section box (feet).
        private const double SectionBoxPaddingFt = 1.0;

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                Document doc = uiDoc.Document;

                // Step 1: pick the busbar-line element we want to visualise.
                Element anchorElement;
                // PickObject throws OperationCanceledException when the user presses Esc, so that
                // case returns Cancelled instead of reaching the error report below.
                try
                {
                    Reference picked = uiDoc.Selection.PickObject(
                        ObjectType.Element,
                        "Pick any element on the busbar line to create an isometric view.");
                    anchorElement = doc.GetElement(picked);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }

                if (anchorElement == null)
                    return Result.Cancelled;

                // Step 2: every element connected to the anchor (the whole
                // busbar line). Falls back to just the anchor if the lookup
                // returns nothing.
                System.Collections.Generic.List<Element> lineElements;
                // A failing lookup is treated like an empty result, so the view always holds at
                // least the picked element.
                try
                {
                    lineElements = RevitHelper.GetAllConnectedElements(anchorElement, false);
                }
                catch
                {
                    lineElements = null;
                }

                if (lineElements == null || lineElements.Count == 0)
                    lineElements = new System.Collections.Generic.List<Element> { anchorElement };

                // Build the ElementId set that we'll isolate later.
                System.Collections.Generic.List<ElementId> lineIds = System.Linq.Enumerable
                    .ToList(System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Where(lineElements, e => e != null && e.Id != ElementId.InvalidElementId),
                            e => e.Id)));

                // Reached only when every collected element was null or had an invalid id, leaving
                // nothing to isolate.
                if (lineIds.Count == 0)
                    return Result.Cancelled;

                // Step 3: find a 3D view family type to build the new view
                // from. Required by View3D.CreateIsometric.
                ViewFamilyType isometricType = System.Linq.Enumerable
                    .FirstOrDefault(
                        System.Linq.Enumerable.Cast<ViewFamilyType>(
                            new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))),
                        v => v.ViewFamily == ViewFamily.ThreeDimensional);

                if (isometricType == null)
                {
                    VELVERENDialog.ShowWarning(
                        "No 3D view type is available in this project, so an isometric view could not be created.",
                        "Create Isometric View");
                    return Result.Cancelled;
                }

                // Step 4: title the new view after the line Name parameter,
                // or the picked element's id when it is empty.
                string lineName = BusbarParameterExtensions.Read<string>(anchorElement,
                    BusbarPluginV2_R19_R20_R21.Core.BusbarParameter.LineName);

                string viewName = "VELVEREN Isometric - " + (string.IsNullOrWhiteSpace(lineName)
                    ? "Line " + anchorElement.Id
                    : lineName);

                View3D isometricView = null;

                using (Transaction tx = new Transaction(doc, "VELVEREN - Create Isometric View"))
                {
                    tx.Start();
                    try
                    {
                        // All view edits below sit inside this one transaction. Each optional
                        // tweak has its own try, so a setting Revit rejects does not abort the
                        // rest.
                        isometricView = View3D.CreateIsometric(doc, isometricType.Id);

                        // Set a unique name (Revit rejects duplicates).
                        try { isometricView.Name = UniqueViewName(doc, viewName); }
                        catch { /* keep Revit's auto-generated name */ }

                        // Copy the anchor's discipline onto the new view.
                        try
                        {
                            // Only a valid discipline id is copied; a missing parameter leaves the
                            // view's own discipline.
                            ElementId discipline = anchorElement.get_Parameter(BuiltInParameter.ELEC_DISCIPLINE)?.AsElementId();
                            if (discipline != null && discipline != ElementId.InvalidElementId)
                                isometricView.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE)?.Set(discipline);
                        }
                        catch { }

                        // Drop any view template so the line stands out.
                        try
                        {
                            // A template would override the detail level and display settings
                            // applied next, so it is removed first.
                            if (isometricView.ViewTemplateId != ElementId.InvalidElementId)
                                isometricView.ViewTemplateId = ElementId.InvalidElementId;
                        }
                        catch { }

                        // High detail level so the busbar geometry reads fully.
                        try { isometricView.DetailLevel = ViewDetailLevel.Fine; }
                        catch { }

                        // Shaded model with smooth edges and no silhouettes.
                        // DisplayStyle controls the base style; the
                        // ViewDisplayModel adds the extras.
                        try { isometricView.DisplayStyle = DisplayStyle.Shading; }
                        catch { }

                        try
                        {
                            ViewDisplayModel vdm = isometricView.GetViewDisplayModel();
                            if (vdm != null)
                            {
                                vdm.SmoothEdges = true;
                                // The transparency is set separately, so a failure there still
                                // lets the smooth-edge and silhouette settings through.
                                try { vdm.Transparency = 0; } catch { }
                                vdm.EnableSilhouettes = false;
                                try { isometricView.SetViewDisplayModel(vdm); }
                                catch
                                {
                                    // Some builds reject the silhouette GraphicsStyle id;
                                    // try again with it reset.
                                    vdm.SilhouetteEdgesGStyleId = ElementId.InvalidElementId;
                                    try { isometricView.SetViewDisplayModel(vdm); }
                                    catch { }
                                }
                            }
                        }
                        catch { }

                        // Section box around the line with a small pad so thin
                        // geometry stays visible.
                        BoundingBoxXYZ lineBox = UnionBoundingBox(lineElements);
                        if (lineBox != null)
                        {
                            // Example: a line box from (0,0,0) to (10,2,3) ft becomes (-1,-1,-1)
                            // to (11,3,4) ft.
                            BoundingBoxXYZ boxView = new BoundingBoxXYZ
                            {
                                Min = new XYZ(lineBox.Min.X - SectionBoxPaddingFt, lineBox.Min.Y - SectionBoxPaddingFt, lineBox.Min.Z - SectionBoxPaddingFt),
                                Max = new XYZ(lineBox.Max.X + SectionBoxPaddingFt, lineBox.Max.Y + SectionBoxPaddingFt, lineBox.Max.Z + SectionBoxPaddingFt)
                            };

                            try
                            {
                                // Apply the section box to the isometric view only.
                                isometricView.SetSectionBox(boxView);
                                // SetSectionBox alone does not crop the view; the box must also be
                                // switched on.
                                isometricView.IsSectionBoxActive = true;
                            }
                            catch { /* view did not accept the section box */ }
                        }

                        // Set the camera: it looks along (1, 1, −1) with the
                        // up-axis along +Z, and sits back from the line's
                        // bounding-box centre by twice its diagonal plus a
                        // margin.
                        try
                        {
                            // Normalised, this is about (0.577, 0.577, -0.577): looking down and
                            // toward +X and +Y.
                            XYZ viewDir = new XYZ(1.0, 1.0, -1.0).Normalize();
                            // Removes the part of +Z that lies along the view direction, so up is
                            // perpendicular to it. Example: dot = -0.577, giving (0.333, 0.333,
                            // 0.667), which normalises to about (0.408, 0.408, 0.816).
                            XYZ baseUp = XYZ.BasisZ - viewDir.Multiply(XYZ.BasisZ.DotProduct(viewDir));
                            // The length is zero only if the view direction were vertical; +Y then
                            // stands in as the up-axis.
                            if (baseUp.GetLength() <= 1e-6)
                                baseUp = XYZ.BasisY;
                            else
                                baseUp = baseUp.Normalize();

                            // With no bounding box, the camera aims at the origin and uses a 10 ft
                            // diagonal.
                            XYZ lineCenter = lineBox != null
                                ? (lineBox.Min + lineBox.Max).Multiply(0.5)
                                : XYZ.Zero;

                            double diagonal = lineBox != null
                                ? lineBox.Min.DistanceTo(lineBox.Max)
                                : 10.0;
                            // Example: a 20 ft diagonal puts the eye 50 ft back from the centre,
                            // against the view direction.
                            XYZ eye = lineCenter - viewDir.Multiply((diagonal * 2.0) + 10.0);

                            isometricView.SetOrientation(new ViewOrientation3D(eye, baseUp, viewDir));
                        }
                        catch { /* keep the default orientation if SetOrientation fails */ }

                        // Hide every element that's not part of this line; keeps
                        // the view focused on the busbar package.
                        try
                        {
                            isometricView.IsolateElementsTemporary(lineIds);
                            // A temporary isolate is dropped when the view is closed, so it is
                            // made permanent to keep only the line visible.
                            isometricView.ConvertTemporaryHideIsolateToPermanent();
                        }
                        catch { }

                        try
                        {
                            // This runs after the orientation is set, so the locked orientation is
                            // the one computed above.
                            isometricView.SaveOrientationAndLock();
                        }
                        catch { }

                        tx.Commit();
                    }
                    catch
                    {
                        // Undo the partial view, then rethrow so the outer catch shows the error
                        // report.
                        if (tx.HasStarted() && tx.GetStatus() != TransactionStatus.RolledBack)
                            tx.RollBack();
                        throw;
                    }
                }

                if (isometricView == null)
                    return Result.Failed;

                try
                {
                    uiDoc.ActiveView = isometricView;
                }
                catch { /* view activation not always allowed mid-command */ }

                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, "An error occurred while creating the isometric view.", "Create Isometric View Error",
                    "User clicked Create Isometric View button", null, "BBP-UI-002");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Combines the world-space bounding boxes of the supplied elements into
        /// one BoundingBoxXYZ. Returns null when there is nothing to bound.
        /// </summary>
        private static BoundingBoxXYZ UnionBoundingBox(System.Collections.Generic.IEnumerable<Element> elements)
        {
            // Mins start at MaxValue and maxes at MinValue, so the first box found always replaces
            // them.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            foreach (Element el in elements)
            {
                BoundingBoxXYZ bb = null;
                // Elements with no model geometry return null and are skipped, and so are elements
                // that throw.
                try { bb = el?.get_BoundingBox(null); }
                catch { }

                if (bb == null) continue;
                any = true;
                if (bb.Min.X < minX) minX = bb.Min.X;
                if (bb.Min.Y < minY) minY = bb.Min.Y;
                if (bb.Min.Z < minZ) minZ = bb.Min.Z;
                if (bb.Max.X > maxX) maxX = bb.Max.X;
                if (bb.Max.Y > maxY) maxY = bb.Max.Y;
                if (bb.Max.Z > maxZ) maxZ = bb.Max.Z;
            }

            // Null tells the caller to skip the section box and use the default camera target.
            if (!any) return null;

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        /// <summary>
        /// Returns a view name that does not collide with any existing View in
        /// the document, by appending " (2)", " (3)", ... to the base name.
        /// </summary>
        private static string UniqueViewName(Document doc, string baseName)
        {
            // Template names are left out, and the comparison ignores case, so "Line A" and "line
            // a" count as a clash.
            System.Collections.Generic.HashSet<string> existing = new System.Collections.Generic.HashSet<string>(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Cast<View>(new FilteredElementCollector(doc).OfClass(typeof(View))),
                        v => !v.IsTemplate),
                    v => v.Name),
                System.StringComparer.OrdinalIgnoreCase);

            if (!existing.Contains(baseName))
                return baseName;

            // Example: if "X" and "X (2)" exist, the result is "X (3)". After " (999)", a random
            // 6-character hex suffix is used instead.
            for (int i = 2; i < 1000; i++)
            {
                string candidate = string.Format("{0} ({1})", baseName, i);
                if (!existing.Contains(candidate))
                    return candidate;
            }

            return baseName + " " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
        }
    }
}
