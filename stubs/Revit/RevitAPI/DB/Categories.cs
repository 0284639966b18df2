// Stand-in for Autodesk Revit's RevitAPI.dll (Category, Categories, CategorySet, BuiltInCategory):
// own code written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_GenericModel = -2000151, OST_Rooms = -2000160, OST_Levels = -2000240,
        OST_TitleBlocks = -2000280, OST_Views = -2000279, OST_TextNotes = -2000300, OST_SectionBox = -2000301,
        OST_Sheets = -2003100, OST_Viewports = -2000510, OST_Schedules = -2000573, OST_Materials = -2000700,
        OST_Lines = -2000051, OST_Grids = -2000220, OST_RvtLinks = -2001352, OST_Tags = -2005000,
        OST_ElectricalEquipment = -2001040, OST_ElectricalFixtures = -2001060, OST_MechanicalEquipment = -2001140,
        OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_DuctTerminal = -2008013, OST_DuctSystem = -2008015,
        OST_DuctAccessory = -2008016, OST_FlexDuctCurves = -2008020, OST_PipeCurves = -2008044, OST_PipeFitting = -2008049,
        OST_PipingSystem = -2008043, OST_MechanicalSystem = -2008086, OST_CableTrayFitting = -2008126, OST_CableTray = -2008130,
        OST_Conduit = -2008132, OST_ConduitFitting = -2008128, OST_DuctTags = -2008017, OST_GenericAnnotation = -2000150,
        OST_DetailComponents = -2002000, OST_IOSModelGroups = -2000095,
    }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3 }

    public class Category
    {
        internal Category(Document doc, BuiltInCategory bic, string name)
        {
            Document = doc; BuiltInCategory = bic; Name = name; Id = new ElementId((int)bic);
        }
        internal Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType =>
            BuiltInCategory == BuiltInCategory.OST_TextNotes || BuiltInCategory == BuiltInCategory.OST_Tags || BuiltInCategory == BuiltInCategory.OST_DuctTags
            || BuiltInCategory == BuiltInCategory.OST_GenericAnnotation || BuiltInCategory == BuiltInCategory.OST_Viewports
            || BuiltInCategory == BuiltInCategory.OST_Levels || BuiltInCategory == BuiltInCategory.OST_Grids || BuiltInCategory == BuiltInCategory.OST_TitleBlocks
                ? CategoryType.Annotation
                : BuiltInCategory == BuiltInCategory.OST_SectionBox || BuiltInCategory == BuiltInCategory.OST_Views ? CategoryType.Internal : CategoryType.Model;

        public static Category GetCategory(Document doc, BuiltInCategory bic) => doc.Settings.Categories.get_Item(bic);
        public static Category GetCategory(Document doc, ElementId id) =>
            id != null && Enum.IsDefined(typeof(BuiltInCategory), id.IntegerValue) ? doc.Settings.Categories.get_Item((BuiltInCategory)id.IntegerValue) : null;

        public override bool Equals(object obj) => obj is Category c && c.Id == Id;
        public override int GetHashCode() => Id.IntegerValue;
    }

    // Document.Settings.Categories: one Category object per BuiltInCategory and document.
    public class Categories : IEnumerable
    {
        readonly Document _doc;
        readonly Dictionary<BuiltInCategory, Category> _cats = new Dictionary<BuiltInCategory, Category>();
        internal Categories(Document doc)
        {
            _doc = doc;
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
                if (bic != BuiltInCategory.INVALID) _cats[bic] = new Category(doc, bic, DisplayName(bic));
        }

        public Category get_Item(BuiltInCategory bic) => _cats.TryGetValue(bic, out var c) ? c : null;
        public IEnumerator GetEnumerator() => _cats.Values.GetEnumerator();

        static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_DuctCurves, "Ducts" }, { BuiltInCategory.OST_DuctFitting, "Duct Fittings" },
            { BuiltInCategory.OST_DuctAccessory, "Duct Accessories" }, { BuiltInCategory.OST_DuctTerminal, "Air Terminals" },
            { BuiltInCategory.OST_FlexDuctCurves, "Flex Ducts" }, { BuiltInCategory.OST_DuctSystem, "Duct Systems" },
            { BuiltInCategory.OST_MechanicalSystem, "Mechanical Systems" },
            { BuiltInCategory.OST_PipeCurves, "Pipes" }, { BuiltInCategory.OST_PipeFitting, "Pipe Fittings" },
            { BuiltInCategory.OST_PipingSystem, "Piping Systems" }, { BuiltInCategory.OST_CableTray, "Cable Trays" },
            { BuiltInCategory.OST_CableTrayFitting, "Cable Tray Fittings" }, { BuiltInCategory.OST_Conduit, "Conduits" },
            { BuiltInCategory.OST_ConduitFitting, "Conduit Fittings" }, { BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment" },
            { BuiltInCategory.OST_ElectricalFixtures, "Electrical Fixtures" }, { BuiltInCategory.OST_MechanicalEquipment, "Mechanical Equipment" },
            { BuiltInCategory.OST_GenericModel, "Generic Models" }, { BuiltInCategory.OST_TitleBlocks, "Title Blocks" },
            { BuiltInCategory.OST_SectionBox, "Section Boxes" }, { BuiltInCategory.OST_TextNotes, "Text Notes" },
            { BuiltInCategory.OST_Sheets, "Sheets" }, { BuiltInCategory.OST_Views, "Views" }, { BuiltInCategory.OST_Levels, "Levels" },
            { BuiltInCategory.OST_Walls, "Walls" }, { BuiltInCategory.OST_Rooms, "Rooms" }, { BuiltInCategory.OST_Viewports, "Viewports" },
            { BuiltInCategory.OST_Schedules, "Schedules" }, { BuiltInCategory.OST_Materials, "Materials" }, { BuiltInCategory.OST_Lines, "Lines" },
            { BuiltInCategory.OST_Grids, "Grids" }, { BuiltInCategory.OST_RvtLinks, "RVT Links" }, { BuiltInCategory.OST_Tags, "Tags" },
            { BuiltInCategory.OST_DuctTags, "Duct Tags" }, { BuiltInCategory.OST_GenericAnnotation, "Generic Annotations" },
            { BuiltInCategory.OST_DetailComponents, "Detail Items" }, { BuiltInCategory.OST_IOSModelGroups, "Model Groups" },
        };
        /// <summary>
        /// Names are fixed English strings. Revit gives category names in the language of the
        /// running Revit.
        /// </summary>
        internal static string DisplayName(BuiltInCategory bic) => Names.TryGetValue(bic, out var n) ? n : bic.ToString().Replace("OST_", "");
    }

    public class CategorySet : IEnumerable
    {
        readonly List<Category> _items = new List<Category>();
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category c) { if (c == null || _items.Contains(c)) return false; _items.Add(c); return true; }
        public bool Contains(Category c) => _items.Contains(c);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
