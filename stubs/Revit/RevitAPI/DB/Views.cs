// Stand-in for Autodesk Revit's RevitAPI.dll (View, View3D, ViewPlan, ViewFamilyType and view enums):
// own code written from the add-in's callers. A view is an element that remembers its settings
// (scale, detail level, style, crop, template, hidden/isolated elements, overrides, filters); every
// change goes through Edit so a transaction rollback restores the previous settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Fewer members than Revit's ViewType, which also has kinds such as PanelSchedule and
    /// ProjectBrowser.
    /// </summary>
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        DraftingView = 10, Legend = 11, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118,
        Walkthrough = 124, Rendering = 125
    }

    /// <summary>
    /// Revit's ViewFamily has more members, such as AreaPlan, StructuralPlan, Detail and
    /// Walkthrough.
    /// </summary>
    public enum ViewFamily
    {
        Invalid = 0, ThreeDimensional, Schedule, Legend, Elevation, Section, FloorPlan, CeilingPlan, Sheet, Drafting
    }

    public enum DisplayStyle { Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7 }
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    /// <summary>
    /// Revit's TemporaryViewMode has more modes, such as RevealHiddenElements and
    /// WorksharingDisplay.
    /// </summary>
    public enum TemporaryViewMode { TemporaryHideIsolate = 2, PreviewFamilyVisibility = 8 }
    public enum PreviewFamilyVisibilityMode { Off = 0, On = 1 }
    /// <summary>
    /// Revit's ViewDuplicateOption also has AsDependent, for dependent views.
    /// </summary>
    public enum ViewDuplicateOption { Duplicate = 0, WithDetailing = 2 }

    public partial class View : Element
    {
        // The level a plan is generated from (null for views without one).
        public Level GenLevel => Document?.GetElement(LevelId) as Level;

        // The remembered settings; copied for undo and for Duplicate.
        internal sealed class ViewData
        {
            public int Scale = 100;
            public ViewDetailLevel DetailLevel = ViewDetailLevel.Coarse;
            public DisplayStyle DisplayStyle = DisplayStyle.HLR;
            public ElementId TemplateId = ElementId.InvalidElementId;
            public XYZ CropMin = new XYZ(-10, -10, -100), CropMax = new XYZ(10, 10, 100);
            public bool CropActive, CropVisible = true;
            public HashSet<ElementId> TempIsolated, TempHidden = new HashSet<ElementId>();
            public Dictionary<ElementId, OverrideGraphicSettings> Overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
            public List<ElementId> Filters = new List<ElementId>();
            public Dictionary<ElementId, bool> FilterVisible = new Dictionary<ElementId, bool>();
            public ViewDisplayModel DisplayModel = new ViewDisplayModel();
            public PreviewFamilyVisibilityMode Preview;
            public ViewOrientation3D Orientation;
            public bool Locked, SectionActive;
            public BoundingBoxXYZ SectionBox;
            public ElementId SketchPlaneId = ElementId.InvalidElementId;
            public HashSet<ElementId> Hidden, HiddenCats;

            public ViewData Clone()
            {
                var c = (ViewData)MemberwiseClone();
                c.TempIsolated = TempIsolated == null ? null : new HashSet<ElementId>(TempIsolated);
                c.TempHidden = new HashSet<ElementId>(TempHidden);
                c.Overrides = Overrides.ToDictionary(k => k.Key, k => k.Value.Copy());
                c.Filters = new List<ElementId>(Filters);
                c.FilterVisible = new Dictionary<ElementId, bool>(FilterVisible);
                c.DisplayModel = DisplayModel.Copy();
                c.SectionBox = SectionBox == null ? null : CopyBox(SectionBox);
                return c;
            }
        }

        internal ViewData Data = new ViewData();

        internal View() { CategoryValue = BuiltInCategory.OST_Views; }

        // Applies a settings change, recording the old settings for undo.
        internal void Edit(Action change)
        {
            var old = Snapshot();
            change();
            Document?.Touch(this, () => Restore(old));
        }
        ViewData Snapshot()
        {
            var s = Data.Clone();
            s.Hidden = new HashSet<ElementId>(HiddenElementIds);
            s.HiddenCats = new HashSet<ElementId>(HiddenCategoryIds);
            return s;
        }
        void Restore(ViewData s)
        {
            Data = s;
            HiddenElementIds.Clear(); HiddenElementIds.UnionWith(s.Hidden);
            HiddenCategoryIds.Clear(); HiddenCategoryIds.UnionWith(s.HiddenCats);
        }
        internal static BoundingBoxXYZ CopyBox(BoundingBoxXYZ b) =>
            new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = new Transform(b.Transform), Enabled = b.Enabled };

        public ViewType ViewType { get; internal set; }
        public bool IsTemplate { get; internal set; }
        public bool CanBePrinted => !IsTemplate;

        // View names are unique among views of one view type (sheets keep their own Name rules).
        public override string Name
        {
            get => base.Name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny("\\:{}[]|;<>?`~".ToCharArray()) >= 0)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view name is empty or holds a prohibited character.");
                if (!(this is ViewSheet) && Document != null && Document.OfType<View>().Any(v => v != this && !(v is ViewSheet)
                        && v.ViewType == ViewType && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique: \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        // A free name "<baseName> n" for a new view of this type.
        internal static string NextName(Document doc, ViewType type, string baseName, bool numberFirst = true)
        {
            var used = new HashSet<string>(doc.OfType<View>().Where(v => v.ViewType == type).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            if (!numberFirst && !used.Contains(baseName)) return baseName;
            for (int i = numberFirst ? 1 : 2; ; i++)
                if (!used.Contains(baseName + " " + i)) return baseName + " " + i;
        }

        public int Scale
        {
            get => Data.Scale;
            set
            {
                if (value < 1 || value > 24000) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Scale", "The scale must be between 1 and 24000.");
                if (this is ViewSheet || this is ViewSchedule) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view has no scale.");
                Edit(() => Data.Scale = value);
            }
        }
        public ViewDetailLevel DetailLevel { get => Data.DetailLevel; set => Edit(() => Data.DetailLevel = value); }
        public DisplayStyle DisplayStyle { get => Data.DisplayStyle; set => Edit(() => Data.DisplayStyle = value); }

        public ElementId ViewTemplateId
        {
            get => Data.TemplateId;
            set
            {
                var id = value ?? ElementId.InvalidElementId;
                View template = null;
                if (id != ElementId.InvalidElementId)
                {
                    template = Document?.GetElement(id) as View;
                    if (template == null || !template.IsTemplate || template.ViewType != ViewType)
                        throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view template that can be applied to this view.");
                }
                Edit(() => Data.TemplateId = id);
                if (template != null) ApplyViewTemplateParameters(template);
            }
        }

        // Copies the template's settings (not its name, template flag or the elements hidden by id).
        public virtual void ApplyViewTemplateParameters(View viewTemplate)
        {
            if (viewTemplate == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("viewTemplate");
            // Only scale, detail level, display style, filters with their visibility and hidden
            // categories are copied here. Revit also applies the template's other view settings,
            // such as visibility/graphics overrides.
            Edit(() =>
            {
                Data.Scale = viewTemplate.Data.Scale; Data.DetailLevel = viewTemplate.Data.DetailLevel; Data.DisplayStyle = viewTemplate.Data.DisplayStyle;
                Data.Filters = new List<ElementId>(viewTemplate.Data.Filters);
                Data.FilterVisible = new Dictionary<ElementId, bool>(viewTemplate.Data.FilterVisible);
                HiddenCategoryIds.Clear(); HiddenCategoryIds.UnionWith(viewTemplate.HiddenCategoryIds);
            });
        }

        // The view's work plane.
        public SketchPlane SketchPlane
        {
            get => Document?.GetElement(Data.SketchPlaneId) as SketchPlane;
            set => Edit(() => Data.SketchPlaneId = value?.Id ?? ElementId.InvalidElementId);
        }

        // ---- crop box ----
        internal virtual Transform ViewFrame() => Transform.Identity;
        public BoundingBoxXYZ CropBox
        {
            get => new BoundingBoxXYZ { Min = Data.CropMin, Max = Data.CropMax, Transform = ViewFrame() };
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("CropBox");
                Edit(() => { Data.CropMin = value.Min; Data.CropMax = value.Max; });
            }
        }
        public bool CropBoxActive { get => Data.CropActive; set => Edit(() => Data.CropActive = value); }
        public bool CropBoxVisible { get => Data.CropVisible; set => Edit(() => Data.CropVisible = value); }

        // ---- hiding and isolating ----
        public void HideElements(ICollection<ElementId> elementIds)
        {
            // Any id is accepted here, even one that names no element. Revit throws when an
            // element can't be hidden in the view.
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to hide.");
            Edit(() => HiddenElementIds.UnionWith(elementIds));
        }
        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to unhide.");
            Edit(() => HiddenElementIds.ExceptWith(elementIds));
        }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to isolate.");
            Edit(() => Data.TempIsolated = new HashSet<ElementId>(elementIds));
        }
        public void HideElementsTemporary(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to hide.");
            Edit(() => Data.TempHidden.UnionWith(elementIds));
        }
        public bool IsTemporaryHideIsolateActive() => Data.TempIsolated != null || Data.TempHidden.Count > 0;
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId id)
        {
            if (mode != TemporaryViewMode.TemporaryHideIsolate) return true;
            return !Data.TempHidden.Contains(id) && (Data.TempIsolated == null || Data.TempIsolated.Contains(id));
        }
        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryHideIsolate)
                Edit(() => { Data.TempIsolated = null; Data.TempHidden.Clear(); });
            else if (mode == TemporaryViewMode.PreviewFamilyVisibility)
                Edit(() => Data.Preview = PreviewFamilyVisibilityMode.Off);
        }
        // The temporary hide/isolate becomes permanent: what it hides is hidden by id.
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            if (!IsTemporaryHideIsolateActive()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No temporary hide/isolate is active in this view.");
            var hide = new HashSet<ElementId>(Data.TempHidden);
            if (Data.TempIsolated != null)
                hide.UnionWith(Document.OfType<Element>().Where(e => !Data.TempIsolated.Contains(e.Id) && ShowsIgnoringHides(e)).Select(e => e.Id));
            Edit(() => { HiddenElementIds.UnionWith(hide); Data.TempIsolated = null; Data.TempHidden.Clear(); });
        }

        public TemporaryViewModes TemporaryViewModes => new TemporaryViewModes(this);

        // stand-in only: whether this view shows the element (the view-scoped collector asks it).
        internal bool Shows(Element e) =>
            ShowsIgnoringHides(e) && !HiddenElementIds.Contains(e.Id) && IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, e.Id)
            && (e.Category == null || !HiddenCategoryIds.Contains(e.Category.Id));

        // Model elements (not types, views or other views' annotations) inside the section box, or this view's own elements.
        internal virtual bool ShowsIgnoringHides(Element e)
        {
            if (e == null || e == this || e is ElementType || e is View || e.Document != Document) return false;
            if (e.OwnerViewId != ElementId.InvalidElementId) return e.OwnerViewId == Id;
            return !(this is ViewSheet) && !(this is ViewSchedule) && e.Category != null && e.Category.CategoryType == CategoryType.Model;
        }

        // ---- categories ----
        public bool CanCategoryBeHidden(ElementId categoryId) => categoryId != null && categoryId != ElementId.InvalidElementId;
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (!CanCategoryBeHidden(categoryId)) throw new Autodesk.Revit.Exceptions.ArgumentException("This category can't be hidden.");
            Edit(() => { if (hide) HiddenCategoryIds.Add(categoryId); else HiddenCategoryIds.Remove(categoryId); });
        }

        // ---- graphic overrides and filters ----
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (elementId == null || overrideGraphicSettings == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("overrideGraphicSettings");
            var copy = overrideGraphicSettings.Copy();
            Edit(() => Data.Overrides[elementId] = copy);
        }
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            Data.Overrides.TryGetValue(elementId, out var o) ? o.Copy() : new OverrideGraphicSettings();

        public ICollection<ElementId> GetFilters() => Data.Filters.ToList();

        // ---- display model ----
        public ViewDisplayModel GetViewDisplayModel() => Data.DisplayModel.Copy();
        public void SetViewDisplayModel(ViewDisplayModel model)
        {
            if (model == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("model");
            var copy = model.Copy();
            Edit(() => Data.DisplayModel = copy);
        }

        // ---- duplicating ----
        public bool CanViewBeDuplicated(ViewDuplicateOption option) =>
            !IsTemplate && !(this is ViewSheet) && (option == ViewDuplicateOption.Duplicate || !(this is ViewSchedule));

        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view can't be duplicated with this option.");
            var copy = (View)Activator.CreateInstance(GetType(), true);
            copy.ViewType = ViewType;
            copy.TypeIdValue = TypeIdValue;
            copy.Data = Snapshot();
            copy.HiddenElementIds.UnionWith(copy.Data.Hidden);
            copy.HiddenCategoryIds.UnionWith(copy.Data.HiddenCats);
            CopyExtraTo(copy);
            Document.Register(copy);
            copy.Name = NextName(Document, ViewType, Name + " Copy");
            // Detailing: the view's own annotations are copied along.
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
                foreach (var note in Document.OfType<TextNote>().Where(n => n.OwnerViewId == Id).ToList())
                    TextNote.Create(Document, copy.Id, note.Coord, note.Width, note.Text, new TextNoteOptions(note.GetTypeId()));
            return copy.Id;
        }
        internal virtual void CopyExtraTo(View copy) { }
    }

    public class TemporaryViewModes
    {
        readonly View _view;
        internal TemporaryViewModes(View view) { _view = view; }
        // Preview visibility exists in family documents only.
        public bool IsValidState(PreviewFamilyVisibilityMode state) => _view.Document != null && _view.Document.IsFamilyDocument;
        public PreviewFamilyVisibilityMode PreviewFamilyVisibility
        {
            get => _view.Data.Preview;
            set
            {
                if (!IsValidState(value)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Preview visibility is not available in this view.");
                _view.Edit(() => _view.Data.Preview = value);
            }
        }
    }

    public class ViewDisplayModel
    {
        public bool SmoothEdges { get; set; }
        public int Transparency { get; set; }
        public bool EnableSilhouettes { get; set; }
        public ElementId SilhouetteEdgesGStyleId { get; set; } = ElementId.InvalidElementId;
        internal ViewDisplayModel Copy() => (ViewDisplayModel)MemberwiseClone();
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            if (eyePosition == null || upDirection == null || forwardDirection == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("direction");
            if (upDirection.IsZeroLength() || forwardDirection.IsZeroLength() || Math.Abs(upDirection.Normalize().DotProduct(forwardDirection.Normalize())) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The up direction must be perpendicular to the forward direction.");
            EyePosition = eyePosition; UpDirection = upDirection.Normalize(); ForwardDirection = forwardDirection.Normalize();
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        internal View3D() { ViewType = ViewType.ThreeD; }

        public bool IsPerspective { get; internal set; }
        public bool IsLocked => Data.Locked;

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, false);

        static View3D Create(Document doc, ElementId typeId, bool perspective)
        {
            if (doc == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (!(doc.GetElement(typeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            // The default camera looks from front-right-top, as Revit's default 3D view does.
            var forward = new XYZ(-1, 1, -1).Normalize();
            var up = XYZ.BasisZ.Subtract(forward.Multiply(XYZ.BasisZ.DotProduct(forward))).Normalize();
            var v = new View3D { IsPerspective = perspective, TypeIdValue = typeId };
            v.Data.Orientation = new ViewOrientation3D(forward.Multiply(-100), up, forward);
            doc.Register(v);
            v.Name = NextName(doc, ViewType.ThreeD, "3D View");
            return v;
        }

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            if (newViewOrientation3D == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("newViewOrientation3D");
            if (IsLocked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is locked.");
            Edit(() => Data.Orientation = newViewOrientation3D);
        }
        public void SaveOrientationAndLock() => Edit(() => Data.Locked = true);

        public bool IsSectionBoxActive
        {
            get => Data.SectionActive;
            set => Edit(() => { Data.SectionActive = value; if (value && Data.SectionBox == null) Data.SectionBox = ModelBox(); });
        }
        public BoundingBoxXYZ GetSectionBox() => Data.SectionBox == null ? ModelBox() : CopyBox(Data.SectionBox);
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            if (boundingBoxXYZ == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("boundingBoxXYZ");
            if (IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("View cannot be a template view.");
            var b = boundingBoxXYZ;
            if (b.Max.X <= b.Min.X || b.Max.Y <= b.Min.Y || b.Max.Z <= b.Min.Z) throw new Autodesk.Revit.Exceptions.ArgumentException("Bounding box cannot be empty.");
            var copy = CopyBox(b);
            Edit(() => { Data.SectionBox = copy; Data.SectionActive = true; });
        }

        // Box around every model element (used when a section box is switched on without one).
        BoundingBoxXYZ ModelBox()
        {
            var pts = new List<XYZ>();
            foreach (var e in Document?.OfType<Element>() ?? Enumerable.Empty<Element>())
            {
                if (!base.ShowsIgnoringHides(e)) continue;
                var bb = e.get_BoundingBox(null);
                if (bb != null) { pts.Add(bb.Transform.OfPoint(bb.Min)); pts.Add(bb.Transform.OfPoint(bb.Max)); }
            }
            return BoundingBoxXYZ.Of(pts) ?? new BoundingBoxXYZ { Min = new XYZ(-10, -10, -10), Max = new XYZ(10, 10, 10) };
        }

        // View coordinates: X right, Y up, Z towards the viewer; origin at the eye.
        internal override Transform ViewFrame()
        {
            var o = Data.Orientation;
            var z = o.ForwardDirection.Negate();
            return new Transform(o.EyePosition, o.UpDirection.CrossProduct(z), o.UpDirection, z);
        }

        internal override bool ShowsIgnoringHides(Element e)
        {
            if (!base.ShowsIgnoringHides(e)) return false;
            if (!Data.SectionActive || Data.SectionBox == null || e.OwnerViewId == Id) return true;
            var bb = e.get_BoundingBox(null);
            if (bb == null) return true;
            var inv = Data.SectionBox.Transform.Inverse;
            var lo = inv.OfPoint(bb.Transform.OfPoint(bb.Min)); var hi = inv.OfPoint(bb.Transform.OfPoint(bb.Max));
            var box = new Outline(Data.SectionBox.Min, Data.SectionBox.Max);
            var elem = new Outline(new XYZ(Math.Min(lo.X, hi.X), Math.Min(lo.Y, hi.Y), Math.Min(lo.Z, hi.Z)), new XYZ(Math.Max(lo.X, hi.X), Math.Max(lo.Y, hi.Y), Math.Max(lo.Z, hi.Z)));
            return box.Intersects(elem, 1e-9);
        }
    }

    public class ViewPlan : View
    {
        internal ViewPlan() { ViewType = ViewType.FloorPlan; }
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType() { }
        public ViewFamily ViewFamily { get; internal set; }
    }

    // stand-in only: the view types, text type, solid fill and first 3D view a new document starts with.
    public partial class Document
    {
        partial void SeedViews() => ViewDefaults(this);
        partial void SeedFamilyViews() => ViewDefaults(this);

        static void ViewDefaults(Document doc)
        {
            var families = doc.IsFamilyDocument
                ? new[] { ViewFamily.ThreeDimensional, ViewFamily.FloorPlan, ViewFamily.Elevation }
                : new[] { ViewFamily.ThreeDimensional, ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.Section, ViewFamily.Elevation,
                          ViewFamily.Drafting, ViewFamily.Legend, ViewFamily.Schedule, ViewFamily.Sheet };
            foreach (var f in families)
            {
                var t = doc.Register(new ViewFamilyType { ViewFamily = f });
                t.Name = f == ViewFamily.ThreeDimensional ? "3D View" : f == ViewFamily.FloorPlan ? "Floor Plan" : f.ToString();
                if (f == ViewFamily.ThreeDimensional) doc.SetDefaultElementTypeId(ElementTypeGroup.ViewType3D, t.Id);
            }
            var text = doc.Register(new TextNoteType());
            text.Name = "2.5mm Arial";
            text.AddTextParameters();
            doc.SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, text.Id);
            var solid = doc.Register(new FillPatternElement(new FillPattern("<Solid fill>", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView) { IsSolidFill = true }));
            solid.Name = "<Solid fill>";
            if (doc.IsFamilyDocument)
            {
                var view = View3D.CreateIsometric(doc, doc.OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional).Id);
                view.Name = "View 1";
            }
        }
    }
}
