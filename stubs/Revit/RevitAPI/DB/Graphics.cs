// Stand-in for Autodesk Revit's RevitAPI.dll (Color, OverrideGraphicSettings, FillPattern(Element),
// ParameterFilterElement, Material, GenericForm, RevitLinkInstance, LabelUtils): own code written from
// the add-in's callers. The settings objects store what is set and give it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Color : IDisposable
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        Color() { }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid { get; private set; }
        public static Color InvalidColorValue => new Color();
        public override bool Equals(object obj) => obj is Color c && c.IsValid == IsValid && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => (Red << 16) | (Green << 8) | Blue;
        public void Dispose() { }
    }

    // What a view draws differently for an element; unset values stay invalid/-1 as in Revit.
    public class OverrideGraphicSettings : IDisposable
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other) { if (other != null) CopyFrom(other); }
        void CopyFrom(OverrideGraphicSettings o)
        {
            ProjectionLineColor = o.ProjectionLineColor; ProjectionLineWeight = o.ProjectionLineWeight; ProjectionLinePatternId = o.ProjectionLinePatternId;
            SurfaceForegroundPatternColor = o.SurfaceForegroundPatternColor; SurfaceForegroundPatternId = o.SurfaceForegroundPatternId;
            IsSurfaceForegroundPatternVisible = o.IsSurfaceForegroundPatternVisible; SurfaceBackgroundPatternColor = o.SurfaceBackgroundPatternColor;
            SurfaceBackgroundPatternId = o.SurfaceBackgroundPatternId; CutLineColor = o.CutLineColor; CutLineWeight = o.CutLineWeight;
            CutForegroundPatternColor = o.CutForegroundPatternColor; CutForegroundPatternId = o.CutForegroundPatternId;
            Transparency = o.Transparency; Halftone = o.Halftone; DetailLevel = o.DetailLevel;
        }
        internal OverrideGraphicSettings Copy() => new OverrideGraphicSettings(this);

        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; private set; } = -1;
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int CutLineWeight { get; private set; } = -1;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }
        public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;

        static int Weight(int w) => w == -1 || (w >= 1 && w <= 16) ? w : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("lineWeight", "Line weight must be 1..16 or -1.");

        /// <summary>
        /// A null colour clears the override to InvalidColorValue here, whereas Revit's setter
        /// throws ArgumentNullException for null and is cleared by passing Color.InvalidColorValue.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color ?? Color.InvalidColorValue; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { ProjectionLineWeight = Weight(lineWeight); return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color ?? Color.InvalidColorValue; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public void Dispose() { }
    }

    public enum FillPatternTarget { Drafting = 0 }
    public enum FillPatternHostOrientation { ToView = 0 }

    public class FillPattern : IDisposable
    {
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation hostOrientation) { Name = name; Target = target; HostOrientation = hostOrientation; }
        public string Name { get; set; } = "";
        public FillPatternTarget Target { get; set; }
        public FillPatternHostOrientation HostOrientation { get; set; }
        public bool IsSolidFill { get; internal set; }
        public void Dispose() { }
    }

    public class FillPatternElement : Element
    {
        readonly FillPattern _pattern;
        internal FillPatternElement(FillPattern pattern) { _pattern = pattern; }
        public FillPattern GetFillPattern() => _pattern;
    }

    public class FilterElement : Element { internal FilterElement() { } }

    // A named filter of categories plus an element filter, placed on views with View.AddFilter.
    public class ParameterFilterElement : FilterElement
    {
        /// <summary>
        /// In Revit, GetElementFilter gives back only the filter set on the element (null when
        /// there is none), with the categories kept apart in GetCategories; the stub's
        /// GetElementFilter below folds the category test in and never returns null.
        /// </summary>
        ElementFilter _filter;
        List<ElementId> _categories = new List<ElementId>();
        internal ParameterFilterElement() { }

        // The categories joined with the element filter, as Revit evaluates the filter.
        public ElementFilter GetElementFilter() =>
            new ElementLogicalFilterStandIn(e => e?.Category != null && _categories.Contains(e.Category.Id) && (_filter == null || _filter.PassesFilter(e)));
    }

    // stand-in only: an element filter from a predicate (what GetElementFilter hands back).
    internal sealed class ElementLogicalFilterStandIn : ElementFilter
    {
        readonly Func<Element, bool> _test;
        internal ElementLogicalFilterStandIn(Func<Element, bool> test) { _test = test; }
        internal override bool Test(Element e) => _test(e);
    }

    public class Material : Element
    {
        internal Material() { CategoryValue = BuiltInCategory.OST_Materials; }
    }

    // Family-document solids (extrusions and the like).
    public class GenericForm : Element
    {
        internal GenericForm() { }
    }

    public class RevitLinkInstance : Instance
    {
        internal Document LinkDocument;
        internal RevitLinkInstance() { }
        public Document GetLinkDocument() => LinkDocument;
    }

    // Labels as Revit shows them in English.
    public static class LabelUtils
    {
        static readonly Dictionary<BuiltInParameter, string> ParamLabels = new Dictionary<BuiltInParameter, string>
        {
            { BuiltInParameter.ALL_MODEL_MARK, "Mark" }, { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments" },
            { BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "Type Comments" }, { BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description" },
            { BuiltInParameter.ALL_MODEL_TYPE_MARK, "Type Mark" }, { BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type" },
            { BuiltInParameter.ELEM_FAMILY_PARAM, "Family" }, { BuiltInParameter.ELEM_TYPE_PARAM, "Type" },
            { BuiltInParameter.SYMBOL_NAME_PARAM, "Type Name" }, { BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, "Family Name" },
            { BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width" }, { BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height" },
            { BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter" }, { BuiltInParameter.CURVE_ELEM_LENGTH, "Length" },
            { BuiltInParameter.FAMILY_LEVEL_PARAM, "Level" }, { BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level" },
            { BuiltInParameter.RBS_CALCULATED_SIZE, "Size" }, { BuiltInParameter.RBS_OFFSET_PARAM, "Offset" },
            { BuiltInParameter.TEXT_SIZE, "Text Size" }, { BuiltInParameter.TEXT_FONT, "Text Font" },
            { BuiltInParameter.VIEW_NAME, "View Name" }, { BuiltInParameter.VIEW_SCALE, "View Scale" },
            { BuiltInParameter.VIEW_DISCIPLINE, "Discipline" }, { BuiltInParameter.LEVEL_ELEV, "Elevation" },
        };

        /// <summary>
        /// Parameters missing from the table get their enum name split at underscores and
        /// capitalised, so WALL_BASE_OFFSET gives "Wall Base Offset", whereas Revit has its own
        /// localised label for every value ("Base Offset" for that one).
        /// </summary>
        public static string GetLabelFor(BuiltInParameter parameter) =>
            ParamLabels.TryGetValue(parameter, out var s) ? s : Words(parameter.ToString());

        // Revit's group labels: "PG_IDENTITY_DATA" -> "Identity Data", and the few that differ from their names.
        static readonly Dictionary<BuiltInParameterGroup, string> GroupLabels = new Dictionary<BuiltInParameterGroup, string>
        {
            { BuiltInParameterGroup.INVALID, "Other" }, { BuiltInParameterGroup.PG_GEOMETRY, "Dimensions" },
            { BuiltInParameterGroup.PG_MATERIALS, "Materials and Finishes" }, { BuiltInParameterGroup.PG_ELECTRICAL_LOADS, "Electrical - Loads" },
        };
        public static string GetLabelFor(BuiltInParameterGroup group) =>
            GroupLabels.TryGetValue(group, out var s) ? s : Words(group.ToString().Replace("PG_", ""));

        public static string GetLabelFor(DisplayUnitType unit) => Words(unit.ToString().Replace("DUT_", ""));

        static string Words(string s) =>
            string.Join(" ", s.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant()));
    }
}
