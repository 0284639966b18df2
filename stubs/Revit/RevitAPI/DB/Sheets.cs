// Stand-in for Autodesk Revit's RevitAPI.dll (ViewSheet, Viewport, ScheduleSheetInstance): own code written
// from the add-in's callers. A sheet holds viewports (a placed view with its box centre, sized by the view's
// extent and scale) and schedule instances; its title block is a family instance owned by the sheet.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit sheet placement. Creating a sheet registers it with the first unused
    /// "A"-prefixed number from A101 up and, given a title block type, also registers a title block
    /// instance owned by the sheet. Viewports and schedule instances are registered as elements
    /// whose owner view is the sheet. GetAllPlacedViews, Outline and a viewport's box outline find
    /// those elements again by scanning the document. Setters hand Document.Touch a callback that
    /// restores the old value.
    /// </summary>
    public class ViewSheet : View
    {
        string _number = "";

        internal ViewSheet() { ViewType = ViewType.DrawingSheet; CategoryValue = BuiltInCategory.OST_Sheets; Data.Scale = 1; }

        // titleBlockTypeId may be InvalidElementId: the sheet then has no title block.
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            FamilySymbol symbol = null;
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                symbol = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (symbol?.Category == null || symbol.Category.Id.IntegerValue != (int)BuiltInCategory.OST_TitleBlocks)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            }
            var sheet = document.Register(new ViewSheet());
            var used = new HashSet<string>(document.OfType<ViewSheet>().Select(s => s._number), StringComparer.OrdinalIgnoreCase);
            int n = 101;
            while (used.Contains("A" + n)) n++;
            sheet._number = "A" + n;
            sheet.Name = "Unnamed";
            foreach (var name in new[] { "Drawn By", "Designed By", "Checked By", "Approved By" })
                sheet.AddParameter(new InternalDefinition(name, ParameterType.Text, BuiltInParameterGroup.PG_IDENTITY_DATA), StorageType.String, "");
            if (symbol != null)
            {
                if (!symbol.IsActive) symbol.Activate();
                var tb = new FamilyInstance { TypeIdValue = symbol.Id, CategoryValue = BuiltInCategory.OST_TitleBlocks, OwnerViewId = sheet.Id };
                document.Register(tb);
            }
            return sheet;
        }

        // Sheet numbers are unique in the project.
        public string SheetNumber
        {
            get => _number;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number can't be empty.");
                if (Document != null && Document.OfType<ViewSheet>().Any(s => s != this && string.Equals(s._number, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number \"" + value + "\" is already in use.");
                var old = _number; _number = value; Document?.Touch(this, () => _number = old);
            }
        }

        // The title block's extent (its "Sheet Width"/"Sheet Height"), or an empty box without one.
        public BoundingBoxUV Outline
        {
            get
            {
                var tb = Document?.OfType<FamilyInstance>().FirstOrDefault(f => f.OwnerViewId == Id && f.CategoryValue == BuiltInCategory.OST_TitleBlocks);
                double w = Size(tb, "Sheet Width"), h = Size(tb, "Sheet Height");
                var o = (tb as Instance)?.GetTransform().Origin ?? XYZ.Zero;
                return new BoundingBoxUV(o.X, o.Y, o.X + w, o.Y + h);
            }
        }
        static double Size(FamilyInstance tb, string name)
        {
            var p = tb?.LookupParameter(name) ?? tb?.Symbol?.LookupParameter(name);
            return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0.0;
        }

        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Document?.OfType<Viewport>().Where(v => v.OwnerViewId == Id).Select(v => v.ViewId) ?? Enumerable.Empty<ElementId>());

        internal override bool ShowsIgnoringHides(Element e) => e != null && !(e is ElementType) && e.OwnerViewId == Id && e.Document == Document;
    }

    public class Viewport : Element
    {
        XYZ _center = XYZ.Zero;
        internal Viewport() { CategoryValue = BuiltInCategory.OST_Viewports; }

        public ElementId ViewId { get; internal set; }

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (!(document?.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(viewId) is View view)) return false;
            if (view is ViewSheet || view is ViewSchedule || view.IsTemplate) return false;
            // A view sits on one sheet only; legends may repeat.
            return view.ViewType == ViewType.Legend || !document.OfType<Viewport>().Any(v => v.ViewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view can't be added to this sheet.");
            var vp = new Viewport { ViewId = viewId, OwnerViewId = viewSheetId, _center = point ?? XYZ.Zero };
            return document.Register(vp);
        }

        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ newCenterPoint)
        {
            if (newCenterPoint == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("newCenterPoint");
            var old = _center; _center = newCenterPoint; Document?.Touch(this, () => _center = old);
        }

        // The box on the sheet: the view's extent divided by its scale, centred on the box centre.
        public Outline GetBoxOutline()
        {
            var view = Document.GetElement(ViewId) as View;
            var (w, h) = view == null ? (0.0, 0.0) : view.PaperSize();
            return new Outline(new XYZ(_center.X - w / 2, _center.Y - h / 2, 0), new XYZ(_center.X + w / 2, _center.Y + h / 2, 0));
        }

        // The view title under the box: about 3 mm of height and 2 mm per character.
        public Outline GetLabelOutline()
        {
            var box = GetBoxOutline();
            string title = (Document.GetElement(ViewId) as View)?.Name ?? "";
            double top = box.MinimumPoint.Y - 2.0 / 304.8;
            return new Outline(new XYZ(box.MinimumPoint.X, top - 3.0 / 304.8, 0), new XYZ(box.MinimumPoint.X + title.Length * 2.0 / 304.8, top, 0));
        }
    }

    public partial class View
    {
        // stand-in only: the view's size on paper (feet): the crop box, else the section box or the shown
        // elements, seen along the view direction, divided by the scale.
        internal (double, double) PaperSize()
        {
            var frame = ViewFrame();
            var inv = frame.Inverse;
            var pts = new List<XYZ>();
            if (Data.CropActive) { pts.Add(Data.CropMin); pts.Add(Data.CropMax); }
            else
            {
                var boxes = this is View3D v3 && Data.SectionActive && Data.SectionBox != null
                    ? new[] { Data.SectionBox }
                    : Document.OfType<Element>().Where(Shows).Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToArray();
                foreach (var b in boxes)
                    foreach (var c in Corners(b)) pts.Add(inv.OfPoint(c));
            }
            if (pts.Count == 0) return (0.1, 0.1);
            double w = pts.Max(p => p.X) - pts.Min(p => p.X), h = pts.Max(p => p.Y) - pts.Min(p => p.Y);
            return (w / Data.Scale, h / Data.Scale);
        }

        internal static IEnumerable<XYZ> Corners(BoundingBoxXYZ b)
        {
            for (int i = 0; i < 8; i++)
                yield return b.Transform.OfPoint(new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z));
        }
    }

    public class ScheduleSheetInstance : Element
    {
        XYZ _point = XYZ.Zero;
        internal ScheduleSheetInstance() { CategoryValue = BuiltInCategory.OST_Schedules; }

        public ElementId ScheduleId { get; internal set; }
        public XYZ Point
        {
            get => _point;
            set { var old = _point; _point = value; Document?.Touch(this, () => _point = old); }
        }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document?.GetElement(viewSheetId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            if (!(document.GetElement(scheduleId) is ViewSchedule s) || s.IsTemplate || s.IsTitleblockRevisionSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule that can be placed on a sheet.");
            return document.Register(new ScheduleSheetInstance { ScheduleId = scheduleId, OwnerViewId = viewSheetId, _point = origin ?? XYZ.Zero });
        }
    }
}
