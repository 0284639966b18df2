// Shared test helpers on the Revit stand-in: an application with a project document, stand-in family files
// (JSON, see stubs/Revit/RevitAPI/DB/FamilyFile.cs) written to a temp folder and loaded, placed instances, connections.
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace BusbarPluginV2.Tests.Support
{
    internal static class StandInDocuments
    {
        public static Document NewProject(out Application app)
        {
            app = new Application();
            return app.NewProjectDocument(null);
        }

        public static string WriteFamilyFile(string json, string fileName = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "standin-families", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fileName ?? "family.rfa");
            File.WriteAllText(path, json);
            return path;
        }

        // Loads the family file and returns its (activated) symbol of the given type, or the first one.
        public static FamilySymbol LoadSymbol(Document doc, string familyJson, string typeName = null)
        {
            var path = WriteFamilyFile(familyJson);
            return InTransaction(doc, () =>
            {
                doc.LoadFamily(path, out Family family);
                var symbol = family.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id))
                    .First(s => typeName == null || s.Name == typeName);
                symbol.Activate();
                return symbol;
            });
        }

        // Places an instance at a point, rotated about the vertical axis through it.
        public static FamilyInstance Place(Document doc, FamilySymbol symbol, XYZ at, double rotationRadians = 0) =>
            InTransaction(doc, () =>
            {
                var fi = doc.Create.NewFamilyInstance(at, symbol, StructuralType.NonStructural);
                if (rotationRadians != 0)
                    ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(at, at + XYZ.BasisZ), rotationRadians);
                return fi;
            });

        // Connects the closest pair of connectors of two elements; returns the first element's connector.
        public static Connector ConnectNearest(Element a, Element b)
        {
            var pair = (from ca in Connectors(a) from cb in Connectors(b) orderby ca.Origin.DistanceTo(cb.Origin) select (ca, cb)).First();
            return InTransaction(a.Document, () => { pair.ca.ConnectTo(pair.cb); return pair.ca; });
        }

        public static Connector[] Connectors(Element e) =>
            ((e as FamilyInstance)?.MEPModel?.ConnectorManager ?? (e as MEPCurve)?.ConnectorManager)?.Connectors.Cast<Connector>().ToArray()
            ?? new Connector[0];

        // Runs inside the open transaction, or in a new committed one.
        public static T InTransaction<T>(Document doc, Func<T> action)
        {
            if (doc.IsModifiable) return action();
            using (var t = new Transaction(doc, "test setup"))
            {
                t.Start();
                var result = action();
                t.Commit();
                return result;
            }
        }
    }
}
