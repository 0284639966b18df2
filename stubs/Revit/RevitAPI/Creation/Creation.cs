// Stand-in for Autodesk Revit's RevitAPI.dll (Autodesk.Revit.Creation: Document, FamilyItemFactory, Application):
// own code written from the add-in's callers.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class ItemFactoryBase
    {
        internal readonly DB.Document Doc;
        internal ItemFactoryBase(DB.Document doc) { Doc = doc; }

        /// <summary>
        /// Any curve is accepted, whether or not it lies in the sketch plane. Revit instead throws
        /// an ArgumentException when the curve is not in the plane.
        /// </summary>
        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane)
        {
            var mc = new ModelCurve();
            mc.Location = new LocationCurve(mc, curve);
            mc.CategoryValue = BuiltInCategory.OST_Lines;
            Doc.Register(mc).SketchPlane = sketchPlane;
            return mc;
        }

        /// <summary>
        /// Any view is accepted here, 3D views included. Revit throws for views that cannot hold
        /// detail curves.
        /// </summary>
        public DetailCurve NewDetailCurve(View view, Curve curve)
        {
            var dc = new DetailCurve();
            dc.Location = new LocationCurve(dc, curve);
            dc.CategoryValue = BuiltInCategory.OST_Lines;
            dc.OwnerViewId = view.Id;
            return Doc.Register(dc);
        }

        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            // The group always gets the model-group category, even when every member is
            // view-specific. Revit makes a detail group for view-specific elements.
            var type = Doc.Register(new GroupType { CategoryValue = BuiltInCategory.OST_IOSModelGroups });
            type.Name = "Group " + Doc.OfType<GroupType>().Count();
            var g = new Group { CategoryValue = BuiltInCategory.OST_IOSModelGroups, TypeIdValue = type.Id };
            g.Members.AddRange(elementIds);
            Doc.Register(g);
            foreach (var id in elementIds) { var e = Doc.GetElement(id); if (e != null) e.GroupId = g.Id; }
            return g;
        }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document doc) : base(doc) { }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(location, symbol, null, structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            return Place(location, symbol, level, structuralType);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            var fi = Place(location, symbol, host as Level, structuralType);
            if (!(host is Level)) fi.Host = host;
            return fi;
        }

        FamilyInstance Place(XYZ location, FamilySymbol symbol, Level level, StructuralType st)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.\r\nParameter name: symbol");
            return PlaceInstance(symbol, Transform.CreateTranslation(location), st, level);
        }

        // stand-in internal: makes an instance of a symbol at a transform, with the family's parameters and connectors.
        internal FamilyInstance PlaceInstance(FamilySymbol symbol, Transform t, StructuralType st, Level level)
        {
            var data = symbol.Family?.Data;
            var fi = new FamilyInstance { CategoryValue = symbol.CategoryValue, TypeIdValue = symbol.Id, StructuralType = st, TransformValue = t };
            if (level != null) fi.LevelId = level.Id;
            Doc.Register(fi);
            fi.AddBuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String);
            fi.AddBuiltIn(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String);
            fi.AddComputed(BuiltInParameter.FAMILY_LEVEL_PARAM, "Level", StorageType.ElementId, () => fi.LevelId, v => fi.LevelId = (ElementId)v);
            fi.AddComputed(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type", StorageType.ElementId, () => fi.TypeIdValue, v => fi.TypeIdValue = (ElementId)v);
            fi.AddComputed(BuiltInParameter.ELEM_TYPE_PARAM, "Type", StorageType.ElementId, () => fi.TypeIdValue, v => fi.TypeIdValue = (ElementId)v);
            fi.AddComputed(BuiltInParameter.ELEM_FAMILY_PARAM, "Family", StorageType.ElementId, () => fi.Symbol?.Family?.Id ?? ElementId.InvalidElementId);
            fi.AddComputed(BuiltInParameter.INSTANCE_ELEVATION_PARAM, "Elevation from Level", StorageType.Double,
                () => fi.TransformValue.Origin.Z - ((Doc.GetElement(fi.LevelId) as Level)?.Elevation ?? 0));
            if (data == null) return fi;
            foreach (var p in data.Parameters.Where(p => p.IsInstance))
                DB.Document.AddFamilyParameter(fi, p, p.Value);
            if (data.Connectors.Count > 0)
            {
                // Conduit fittings get a plain MEPModel here. In Revit, fittings of every MEP
                // domain, conduit included, carry a MechanicalFitting.
                fi.MEPModel = symbol.CategoryValue == BuiltInCategory.OST_DuctFitting || symbol.CategoryValue == BuiltInCategory.OST_PipeFitting
                    || symbol.CategoryValue == BuiltInCategory.OST_CableTrayFitting ? new MechanicalFitting(fi) : new MEPModel(fi);
                for (int i = 0; i < data.Connectors.Count; i++)
                {
                    var cd = data.Connectors[i];
                    var con = new Connector(fi, i + 1, () => ConnectorFrames.Frame(null, cd, fi.TransformValue),
                        p => { var tt = fi.GetTransform(); tt.Origin = tt.Origin + (p - fi.TransformValue.OfPoint(cd.Origin)); fi.SetTransform(tt); },
                        cd.Shape, cd.Domain) { WidthValue = cd.Width, HeightValue = cd.Height, RadiusValue = cd.Radius };
                    fi.MEPModel.ConnectorManager.List.Add(con);
                }
            }
            return fi;
        }
    }

    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document doc) : base(doc) { }
    }

    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
    }
}
