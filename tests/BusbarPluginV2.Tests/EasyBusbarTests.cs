/*
 * Builds EasyBusbar line JSON in memory, imports it into a new project through
 * ImportEasyBusbarFile.RunImportFromJson, and checks placement, connections, parameter mapping,
 * error logging and export. Module and Line build the nested module tree. Import clears the family
 * cache, wraps the line in a project object and runs the import. Placed lists instances in
 * creation order, which the index-based checks rely on. The export test feeds the imported
 * document to LineJsonExporter and compares the trees through Describe, which ignores child order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Services;
using BusbarPluginV2_R19_R20_R21.Updaters;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// EasyBusbar exchange: a line (straight, elbow, T module with two straights) imported through
    /// ImportEasyBusbarFile.RunImportFromJson with families from the stand-in server, and written back by
    /// LineJsonExporter.
    /// </summary>
    [Collection("PluginServer")]
    public class EasyBusbarTests
    {
        /// <summary>
        /// Length and angle become UZUNLUK and ACI only when given, and children is added only when
        /// there are some, so a leaf has no children key.
        /// </summary>
        private static JObject Module(string code, double? length = null, double? angle = null, params JObject[] children)
        {
            var m = new JObject { ["MODUL_KODU"] = code };
            if (length != null) m["UZUNLUK"] = length;
            if (angle != null) m["ACI"] = angle;
            if (children.Length > 0) m["children"] = new JArray(children);
            return m;
        }

        // The line object is its first module; its origin is (10, 20, 0) ft, running along +X.
        private static JObject Line(string secondBranchCode)
        {
            // The tree is STD 3000, then EL11 at 90°, then a TO with two branches: STD 1000 and
            // the given code at 2000; that makes five modules when the code maps to a family.
            var line = Module("STD", 3000, null,
                Module("EL11", null, 90, Module("TO", null, null, Module("STD", 1000), Module(secondBranchCode, 2000))));
            // AddFirst puts type ahead of the module's own keys.
            line.AddFirst(new JProperty("type", "Line"));
            line["lineName"] = "Riser A";
            line["ANA_URUN_GRUBU"] = "KXII";
            line["ILETKEN_CINSI"] = "Al";
            // The last row's first three values are the translation in centimetres: 304.8 cm is 10
            // ft and 609.6 cm is 20 ft, which gives the origin (10, 20, 0) ft.
            line["matrixWorld"] = new JArray(0, 0, 1, 0, 1, 0, 0, 0, 0, 1, 0, 0, 304.8, 609.6, 0, 1);
            return line;
        }

        private static Document Import(JObject line, out Result result)
        {
            PluginServerHost.Loaded();
            // An empty family cache, so the import downloads every family zip.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version, "VELVEREN Busbar V2", "E-LINE KXII", "Families");
            // File.Delete ignores a missing file but throws when its folder is missing, so the
            // folder is created first.
            Directory.CreateDirectory(folder);
            foreach (string family in new[] { "KXII_Straight", "KXII_Elbow", "KXII_Tee" })
                foreach (string ext in new[] { ".zip", ".rfa" }) File.Delete(Path.Combine(folder, family + ext));

            var app = new UIApplication(new Application());
            Document doc = app.Application.NewProjectDocument(null);
            app.OpenAndActivate(doc);
            var project = new JObject { ["type"] = "Project", ["projectName"] = "Plant 1", ["children"] = new JArray(line) };
            // The import takes the project JSON as a string along with the active UIApplication;
            // the tee's zip being there afterwards shows the family was downloaded.
            result = new ImportEasyBusbarFile().RunImportFromJson(app, project.ToString());
            Assert.True(File.Exists(Path.Combine(folder, "KXII_Tee.zip")));
            return doc;
        }

        private static FamilyInstance[] Placed(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().OrderBy(f => f.Id.IntegerValue).ToArray();

        private static double Param(Element e, string name) => e.LookupParameter(name).AsDouble();

        [Fact]
        public void Import_PlacesConnectsAndMapsParameters()
        {
            Document doc = Import(Line("STD"), out Result result);

            Assert.Equal(Result.Succeeded, result);
            Assert.Empty(ErrorLogger.GetErrors());
            var placed = Placed(doc);
            Assert.Equal(new[] { "KXII_Straight", "KXII_Elbow", "KXII_Tee", "KXII_Straight", "KXII_Straight" },
                placed.Select(f => f.Symbol.FamilyName));
            // Every joint connected: 4 joints, 8 connector ends; the line starts at its matrix origin.
            var ends = placed.SelectMany(Support.StandInDocuments.Connectors).ToList();
            Assert.Equal(8, ends.Count(c => c.IsConnected));
            // One open end must sit at (10, 20, 0) ft, where the line starts.
            Assert.Contains(ends, c => !c.IsConnected && c.Origin.IsAlmostEqualTo(new XYZ(10, 20, 0)));
            // Mapped parameters: UZUNLUK (mm) → "A custom" (ft) + special edition flag, ACI (°) → "Angle 1_custom" (rad).
            Assert.Equal(3000 / 304.8, Param(placed[0], "A custom"), 6);
            Assert.Equal(1, placed[0].LookupParameter("Special edition A").AsInteger());
            // 90° becomes π/2, about 1.5708 rad.
            Assert.Equal(Math.PI / 2, Param(placed[1], "Angle 1_custom"), 6);
            // The branch lengths come back in creation order: 1000 mm is about 3.2808 ft, then
            // 2000 mm is about 6.5617 ft.
            Assert.Equal(new[] { Math.Round(1000 / 304.8, 6), Math.Round(2000 / 304.8, 6) },
                placed.Skip(3).Select(f => Math.Round(Param(f, "A custom"), 6)));
        }

        [Fact]
        public void Import_LoadsAFamilyFileWhoseZipIsGone()
        {
            // Placing from the ribbon (FamilyFileResolver) leaves the .rfa without a zip in the same folder.
            Import(Line("STD"), out _);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", RevitContext.Revit_Version, "VELVEREN Busbar V2", "E-LINE KXII", "Families");
            // Only the zips are removed; the .rfa files from the first import stay, and a second
            // import into a fresh project must still place all five modules.
            foreach (string zip in Directory.GetFiles(folder, "*.zip")) File.Delete(zip);

            var app = new UIApplication(new Application());
            Document doc = app.Application.NewProjectDocument(null);
            app.OpenAndActivate(doc);
            var project = new JObject { ["type"] = "Project", ["projectName"] = "Plant 1", ["children"] = new JArray(Line("STD")) };
            Result result = new ImportEasyBusbarFile().RunImportFromJson(app, project.ToString());

            Assert.Equal(Result.Succeeded, result);
            Assert.Empty(ErrorLogger.GetErrors());
            Assert.Equal(5, Placed(doc).Length);
        }

        [Fact]
        public void BareElbowAngle_FoldedToItsSupplementAsTheRotation()
        {
            // No shipped family maps the bare elbow codes (U, D, L, R): the import's parameter step on a module with the rotation parameter.
            PluginServerHost.Loaded();
            Document doc = Support.StandInDocuments.NewProject(out _);
            // A one-parameter family is built from JSON here, so the rotation step can be checked
            // on a module that carries the rotation parameter.
            FamilySymbol symbol = Support.StandInDocuments.LoadSymbol(doc, "{\"FamilyName\":\"Bare elbow\",\"Category\":\"OST_DuctFitting\",\"Parameters\":[{\"Name\":\""
                + ParameterNames.RotationAngle + "\",\"StorageType\":\"Double\",\"IsInstance\":true,\"Value\":0}],\"Types\":[{\"Name\":\"Standard\",\"Parameters\":{}}]}");
            FamilyInstance elbow = Support.StandInDocuments.Place(doc, symbol, XYZ.Zero);

            Support.StandInDocuments.InTransaction(doc, () =>
            {
                // SetParameters gets no mapped parameters and a scale of 304.8 mm per foot; ACI
                // 135° on code L is written as its supplement, 180 − 135 = 45°, which is π/4 rad.
                new ImportEasyBusbarFile().SetParameters(new Dictionary<string, object>(), new ElementJsonDatas { MODUL_KODU = "L", ACI = 135 }, elbow, 304.8);
                return elbow;
            });

            Assert.Equal(Math.PI / 4, Param(elbow, ParameterNames.RotationAngle), 6);
        }

        [Fact]
        public void UnknownModuleCode_LoggedAndNotPlaced()
        {
            // On this platform the error dialog (WPF) can't open, so the command's result is not checked.
            Document doc = Import(Line("XX9"), out _);

            // The XX9 branch is skipped, so four of the five modules are placed.
            Assert.Equal(4, Placed(doc).Length);
            Assert.Contains(ErrorLogger.GetErrorsByCode(ErrorCode.FamilyLoadFailed),
                e => e.Message == "Revit name could not be determined from JSON data" && e.Details.Contains("Module Code: XX9"));
        }

        [Fact]
        public void MalformedFile_FailsAndLeavesTheUpdatersRegistered()
        {
            PluginServerHost.Loaded();
            var app = new UIApplication(new Application());
            app.OpenAndActivate(app.Application.NewProjectDocument(null));

            // The JSON stops after the opening bracket of the array, so parsing fails and the
            // command returns Failed.
            Assert.Equal(Result.Failed, new ImportEasyBusbarFile().RunImportFromJson(app, "{\"type\": \"Project\", \"children\": ["));
            // Both updaters must still be registered after the failed import.
            Assert.True(UpdaterRegistry.IsUpdaterRegistered(new InstanceUpdater(RevitContext.AddInId).GetUpdaterId()));
            Assert.True(UpdaterRegistry.IsUpdaterRegistered(new DuctUpdater(RevitContext.AddInId).GetUpdaterId()));
        }

        // A TO's children in any order: the export walks connector 2 before 1 (HierarchyBuilder).
        private static string Describe(JToken m) =>
            (string)m["MODUL_KODU"] + (m["UZUNLUK"] != null ? " " + Math.Round((double)m["UZUNLUK"]) : "") +
            (m["ACI"] != null ? " " + Math.Round((double)m["ACI"]) + "°" : "") +
            "(" + string.Join(",", (m["children"] ?? new JArray()).Select(Describe).OrderBy(d => d, StringComparer.Ordinal)) + ")";

        [Fact]
        public void Export_WritesTheImportedLineBack()
        {
            JObject line = Line("STD");
            Document doc = Import(line, out _);

            // ExportLine starts from the first placed module and takes the line name; 304.8 mm per
            // foot converts the lengths back.
            JObject exported = JObject.Parse(new LineJsonExporter(doc, 304.8).ExportLine(Placed(doc)[0], "Riser A"));

            Assert.Equal("Line", (string)exported["type"]);
            Assert.Equal("Riser A", (string)exported["lineName"]);
            Assert.Equal("KXII", (string)exported["ANA_URUN_GRUBU"]);
            // For Line("STD"), Describe gives "STD 3000(EL11 90°(TO(STD 1000(),STD 2000())))";
            // children are sorted ordinally at each level, so the two TO branches match in either
            // order.
            Assert.Equal(Describe(line), Describe(exported));
            // The root's world matrix: the placed first module's origin, in the file's centimetres.
            XYZ origin = Placed(doc)[0].GetTransform().Origin * 30.48;
            // Values 12 to 14 of matrixWorld are the translation; feet times 30.48 gives
            // centimetres, so an origin of (10, 20, 0) ft reads 304.8, 609.6, 0.
            Assert.Equal(new[] { origin.X, origin.Y, origin.Z }.Select(v => Math.Round(v, 6)), exported["matrixWorld"].Skip(12).Take(3).Select(v => Math.Round((double)v, 6)));
        }
    }
}
