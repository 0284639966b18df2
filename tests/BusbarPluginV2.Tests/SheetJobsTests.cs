/*
 * Tests for the line sheets, site-measurement sheets, BOM schedules, property reading and
 * saved-line insertion, run against a project holding three connected straight modules. Each test
 * first builds that line with ShippedLine, which calls NewProject to run start-up against the
 * shared plug-in server. The test then calls the manager or creator that the matching form or
 * handler calls, inside the kind of transaction that caller opens. Non-public handler steps are
 * reached through reflection with Call. Results are checked on the document itself: placed views,
 * crop frames, schedule filters and parameters written back onto the modules. The xUnit collection
 * keeps these tests from running in parallel with others in the same collection, because they
 * share the server and storage folders.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BusbarPluginV2.Tests.Support;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// Properties, site-measurement and line sheets, the BOM schedule and saved lines on a line of the server's
    /// shipped KXII straight modules, each entered where the form or handler hands its work to the manager.
    /// </summary>
    [Collection("PluginServer")]
    public class SheetJobsTests
    {
        /// <summary>
        /// LineId is written into every module and is the value later expected in the line sheet's
        /// schedule filter. LineName is expected to come back in sheet names and in inserted
        /// modules.
        /// </summary>
        private const string LineId = "Line-7", LineName = "Riser B";

        /// <summary>
        /// Runs the start-up steps before any document exists. It then opens a new project document
        /// and activates it, so that ActiveUIDocument is set for the code under test.
        /// </summary>
        private static UIApplication NewProject()
        {
            PluginServerHost.Loaded();
            StorageService.InitializeFolders();
            // Runs on every call, so each test begins from the same parameter file rather than one
            // changed by an earlier test.
            SharedParameterService.ResetParameterFile();
            var app = new UIApplication(new Application());
            app.OpenAndActivate(app.Application.NewProjectDocument(null));
            return app;
        }

        /// <summary>
        /// Finds the handler method by name among non-public members, both instance and static. For
        /// a static method the target is ignored. A missing name makes GetMethod return null and
        /// the call fail, and several overloads with one name throw AmbiguousMatchException.
        /// Exceptions raised inside the method reach the test wrapped in TargetInvocationException.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            typeof(SavedProjectsInsertHandler).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args);

        /// <summary>
        /// Sorting by id puts instances in creation order. The insertion test relies on this to
        /// pair each placed module with the original at the same index.
        /// </summary>
        private static FamilyInstance[] Placed(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().OrderBy(f => f.Id.IntegerValue).ToArray();

        /// <summary>
        /// Single throws unless exactly one title block is owned by the sheet, so this also asserts
        /// that the sheet has one.
        /// </summary>
        private static FamilyInstance TitleBlock(ViewSheet sheet) =>
            new FilteredElementCollector(sheet.Document).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()
                .Cast<FamilyInstance>().Single(t => t.OwnerViewId == sheet.Id);

        // Start-up as App.OnStartup leaves it, and a project with three shipped straights connected in a row, as placing a line leaves them.
        private static (UIApplication app, List<FamilyInstance> line) ShippedLine()
        {
            var app = NewProject();
            Document doc = app.ActiveUIDocument.Document;
            // The family is built from the JSON the server ships in its data folder, so the test
            // uses the same geometry and parameters as the plug-in's own product.
            string rfa = StandInDocuments.WriteFamilyFile(
                File.ReadAllText(Path.Combine(PluginServerHost.Server.DataDir, "families", "KXII_Straight.json")), "KXII_Straight.rfa");
            var line = StandInDocuments.InTransaction(doc, () =>
            {
                doc.LoadFamily(rfa, out Family family);
                var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
                // A symbol must be active before NewFamilyInstance can place it.
                symbol.Activate();
                var modules = new List<FamilyInstance>();
                // The length is 0 on the first pass, so module 0 sits at the origin. It is then
                // measured from module 0's connectors, so modules 1 and 2 land at one and two
                // lengths along X and meet end to end.
                double length = 0;
                for (int i = 0; i < 3; i++)
                {
                    modules.Add(doc.Create.NewFamilyInstance(new XYZ(i * length, 0, 0), symbol, StructuralType.NonStructural));
                    // The span is the distance between the outermost connector origins along X.
                    // Connectors at X=0 and X=L give a module length of L.
                    var ends = StandInDocuments.Connectors(modules[0]).Select(c => c.Origin.X).ToList();
                    length = ends.Max() - ends.Min();
                    modules[i].LookupParameter("LineId").Set(LineId);
                    modules[i].LookupParameter("Line Name").Set(LineName);
                    modules[i].LookupParameter("VELVEREN_PCN").Set((i + 1).ToString());   // the part number placement writes
                    // Each module is joined to the one before it. Starting from any module,
                    // GetAllConnectedElements can then reach all three.
                    if (i > 0) RevitHelper.ConnectElements(modules[i - 1], modules[i]);
                }
                return modules;
            });
            return (app, line);
        }

        [Fact]   // the live pick hands each element to ReadProperties and its rows to the form
        public void properties_of_a_picked_module_are_its_parameter_values()
        {
            var (app, line) = ShippedLine();
            // The middle module is read, as a pick would hand it to ReadProperties.
            var entries = BusbarElementPropertyService.ReadProperties(app.ActiveUIDocument.Document, line[1]);

            // One entry is expected for every parameter on the element, none dropped or added.
            Assert.Equal(line[1].Parameters.Size, entries.Count);
            Assert.Equal(LineName, entries.Single(e => e.ParameterName == "Line Name").Value);
            // The nominal current comes from the shipped family data, not from anything this test
            // sets.
            Assert.Equal("800", entries.Single(e => e.ParameterName == "EL_NominalCurrent").Value);
        }

        [Fact]   // the form's Create: one picked module, in the form's transaction
        public void site_measurement_sheet_shows_the_module_its_neighbours_and_the_table()
        {
            var (app, line) = ShippedLine();
            Document doc = app.ActiveUIDocument.Document;
            SiteMeasurementResult result;
            // The form owns the transaction, and the manager runs inside it without committing.
            using (var t = new Transaction(doc, "VELVEREN - Create Site Measurement Sheets"))
            {
                t.Start();
                result = SiteMeasurementManager.Create(doc, new SiteMeasurementOptions { LineName = LineName, MeasureElementIds = { line[1].Id }, IsometricScale = 50 });
                t.Commit();
            }

            Assert.Empty(result.Warnings);
            var sheet = Assert.Single(result.Sheets);
            // The picked module is line[1], whose part number was set to 2. The expected name is
            // the line name followed by P2.
            Assert.Equal(LineName + " P2", sheet.Name);
            Assert.Equal("VELVEREN_Sheet", TitleBlock(sheet).Symbol.FamilyName);
            var view = (View3D)doc.GetElement(sheet.GetAllPlacedViews().Single());
            // Every module of the line, not only the picked one, must stay visible in the sheet's
            // single 3D view.
            Assert.True(line.All(m => !m.IsHidden(view)));
            var notes = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(n => n.Text).ToList();
            // Text notes are collected from the sheet's own view, so notes on other sheets cannot
            // satisfy the check.
            Assert.Contains("A4", notes);
        }

        [Fact]   // the form's Create with its defaults: iso, top and front views and the BOM of the plug-in's columns
        public void line_sheet_holds_the_line_views_and_the_bom_of_this_line()
        {
            var (app, line) = ShippedLine();
            Document doc = app.ActiveUIDocument.Document;
            // The schedule columns are chosen as the quantity form chooses them: rows with Status
            // 1 and Visible 1, in ColumnIndex order.
            var options = new BusbarSheetOptions
            {
                LineId = LineId, LineName = LineName, CreateTopView = true, CreateFrontView = true, CreateSchedule = true,
                LineElementIds = line[1].GetAllConnectedElements().Select(e => e.Id).ToList(),
                ScheduleParameterNames = PluginDataStore.ProductListFormParameters.Where(p => p.Status == 1 && p.Visible == 1)
                    .OrderBy(p => p.ColumnIndex).Select(p => p.ParameterName).ToList()
            };
            // Both bindings are made before the transaction opens. The sheet creation then runs
            // with the schedule and takeoff parameters already on the modules' category.
            SharedParameterService.EnsureScheduleParametersBound(app, doc);
            SharedParameterService.EnsureTakeoffKeyBound(app, doc);
            BusbarSheetResult result;
            using (var t = new Transaction(doc, "VELVEREN - Create Busbar Sheet"))
            {
                t.Start();
                result = BusbarSheetCreationManager.Create(doc, options);
                t.Commit();
            }

            Assert.Empty(result.Warnings);
            Assert.Equal("VELVEREN_Sheet", TitleBlock(result.Sheet).Symbol.FamilyName);
            var views = result.Sheet.GetAllPlacedViews().Select(doc.GetElement).OfType<View3D>().ToList();
            Assert.Equal(3, views.Count);
            var top = views.Single(v => v.Name.StartsWith("VELVEREN_BB_Top_")).CropBox.Transform;   // view frame: Z towards the viewer
            Assert.True(top.BasisZ.IsAlmostEqualTo(XYZ.BasisZ) && top.BasisY.IsAlmostEqualTo(XYZ.BasisY));   // looking down, +Y up
            var schedule = (ViewSchedule)doc.GetElement(new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>().Single(s => s.OwnerViewId == result.Sheet.Id).ScheduleId);
            // The schedule's first filter compares against the line id. It therefore lists only
            // elements whose line key holds that id.
            Assert.Equal(LineId, schedule.Definition.GetFilter(0).GetStringValue());
            // Creating the sheet writes the line id into every module's line key parameter, which
            // is what the filter above matches.
            Assert.All(line, m => Assert.Equal(LineId, m.get_Parameter(SharedParameterService.LineKeyParamGuid).AsString()));
        }

        [Fact]   // the form's Create with the left and right views: the form shows them as seen from the left and the right side
        public void left_and_right_views_look_at_the_line_from_the_front_views_left_and_right()
        {
            var (app, line) = ShippedLine();
            Document doc = app.ActiveUIDocument.Document;
            var options = new BusbarSheetOptions
            {
                LineId = LineId, LineName = LineName, CreateFrontView = true, CreateLeftView = true, CreateRightView = true,
                LineElementIds = line[1].GetAllConnectedElements().Select(e => e.Id).ToList()
            };
            BusbarSheetResult result;
            using (var t = new Transaction(doc, "VELVEREN - Create Busbar Sheet"))
            {
                t.Start();
                result = BusbarSheetCreationManager.Create(doc, options);
                t.Commit();
            }

            var views = result.Sheet.GetAllPlacedViews().Select(doc.GetElement).OfType<View3D>().ToList();
            Transform Frame(string prefix) => views.Single(v => v.Name.StartsWith(prefix)).CropBox.Transform;   // Z towards the viewer
            XYZ frontRight = Frame("VELVEREN_BB_Front_").BasisX;
            // The crop frame's Z axis points towards the viewer. If the front view's right is +X,
            // the left view's Z is -X, so it looks at the line from the front view's left side.
            Assert.True(Frame("VELVEREN_BB_Left_").BasisZ.IsAlmostEqualTo(-frontRight));
            // Likewise, the right view's Z along the front view's right places the viewer on the
            // right.
            Assert.True(Frame("VELVEREN_BB_Right_").BasisZ.IsAlmostEqualTo(frontRight));
        }

        [Fact]   // Create schedule of the quantity form: its request from the product rows of all lines
        public void bom_schedule_lists_exactly_the_listed_modules_under_the_configured_columns()
        {
            var (app, line) = ShippedLine();
            Document doc = app.ActiveUIDocument.Document;
            // Rows are built from every busbar element in the document, as the quantity form
            // gathers them across all lines.
            var collector = new BusbarQuantityCollector(doc);
            var rows = collector.BuildProductRows(collector.GetAllBusbarElements());
            var columns = PluginDataStore.ProductListFormParameters.Where(p => p.Status == 1 && p.Visible == 1).OrderBy(p => p.ColumnIndex).ToList();
            var request = new BomScheduleRequest { Name = LineName + " BOM" };
            foreach (var c in columns)
                request.Columns.Add(new BomScheduleColumn { Key = c.ColumnName, Header = c.ColumnText, CandidateParameterNames = { c.ParameterName, c.ColumnText, c.ColumnName } });
            // Every source element of a row gets the same group key, which is the row's column
            // values joined with " | ". Modules with identical values therefore share one key.
            foreach (var row in rows)
                foreach (string uid in row.SourceElementIds) request.GroupKeyByUid[uid] = string.Join(" | ", columns.Select(c => row.Get(c.ColumnName)));

            // Unlike the sheet managers, this creator takes the application and is called with no
            // transaction opened here.
            var result = BusbarBomScheduleCreator.Create(app, request);

            // All three modules must be listed, and no configured column may be dropped as
            // unresolvable.
            Assert.Equal(3, result.ListedElementCount);
            Assert.Empty(result.SkippedColumns);
            var def = result.Schedule.Definition;
            // Hidden fields are left out, so only the visible headings must match the configured
            // column texts, in order.
            Assert.Equal(columns.Select(c => c.ColumnText), def.GetFieldOrder().Select(def.GetField).Where(f => !f.IsHidden).Select(f => f.ColumnHeading));
            // The filter token must appear in each module's BOM key parameter. This is how the
            // schedule restricts itself to the listed modules.
            string token = def.GetFilter(0).GetStringValue();
            Assert.All(line, m => Assert.Contains(token, m.get_Parameter(SharedParameterService.BomKeyParamGuid).AsString()));
        }

        [Fact]   // Execute names VELVERENDialog: its steps, as it takes them
        public void saved_line_is_inserted_as_the_same_connected_modules()
        {
            var (source, line) = ShippedLine();
            // The line is saved from the first project and inserted into a second, fresh project.
            var saved = BusbarLineSerializer.ExtractLines(source.ActiveUIDocument.Document);
            var app = NewProject();
            // LoadSymbol's download names WPF in its manual fallback: the family is cached as a download leaves it.
            var product = PluginDataStore.Products.Single(p => FamilyFileResolver.ResolveFamilyName(p) == "KXII_Straight");
            // The family file is put on disk beforehand, so LoadSymbol finds it and does not take
            // its download path.
            Assert.True(FamilyFileResolver.EnsureOnDisk(product, FamilyFileResolver.ResolveFamilyRfaPath(product, "E-LINE KXII"), out _));
            Document doc = app.ActiveUIDocument.Document;
            var handler = new SavedProjectsInsertHandler();
            var created = new List<CreatedElementData>();
            using (var tx = new Transaction(doc, "VELVEREN - Insert Saved Line"))
            {
                tx.Start();
                foreach (var item in BusbarLineSerializer.Deserialize(saved.Single().Value))
                {
                    // The steps run in the order the handler takes them: load, place, rotate, then
                    // set parameters. The indexer throws if a saved item lacks G_ProductGroup.
                    var symbol = Call(handler, "LoadSymbol", doc, item.ProductName, item.Parameters["G_ProductGroup"]);
                    var instance = (FamilyInstance)Call(handler, "PlaceInstance", doc, symbol, item);
                    created.Add(new CreatedElementData { FamilyInstance = instance, Data = item });
                    Call(handler, "RotateToMatchBasis", doc, instance, item);
                    // The unit factor of the target document is passed so that saved values are
                    // converted on the way in.
                    Call(handler, "SetInstanceParameters", instance, item, new RevitUnitType(doc).UnitFactor);
                }
                tx.Commit();
            }
            // Reconnecting runs in its own transaction after every module of the line has been
            // placed and committed.
            using (var tx = new Transaction(doc, "VELVEREN - Connect Saved Line"))
            {
                tx.Start();
                Call(handler, "Reconnect", doc, created);
                tx.Commit();
            }

            var placed = Placed(doc);
            Assert.Equal(3, placed.Length);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal("KXII_Straight", placed[i].Symbol.FamilyName);
                // Pairing by index works because Placed sorts by id and the modules are created in
                // saved order.
                Assert.True(placed[i].GetTransform().Origin.IsAlmostEqualTo(line[i].GetTransform().Origin));
                Assert.Equal(LineName, placed[i].LookupParameter("Line Name").AsString());
            }
            // Three modules reached from the first one show the chain was joined again end to end.
            Assert.Equal(3, placed[0].GetAllConnectedElements().Count);
        }
    }
}
