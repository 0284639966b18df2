/*
 * Runs the plug-in's command cores against a fresh project on the shipped catalogue, calling
 * handler methods directly or, for private steps, through reflection, so no form is ever shown.
 * Each test builds its own document with Shipped, opens it through Active with any selection picks
 * queued, places or reads modules, then checks parameters, element counts and geometry. Route
 * sessions, the last selected combination, handler selections and application flags are static and
 * shared by the whole collection, so every test that changes them restores them in a finally
 * block. The chained-line test calls the placement steps in the same order PlaceFirst and
 * PlaceContinue use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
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
    /// Command-side jobs at their deepest WPF-free layer, on the shipped catalogue: the handlers' placement
    /// cores (Execute reads the forms' nested input types, which need WPF), the modular parameter reader and
    /// the support placement along one straight.
    /// </summary>
    [Collection("PluginServer")]
    public class CommandsTests
    {
        /// <summary>
        /// Sets the static version and add-in id first, then opens and activates the document. Each
        /// pick is enqueued in the order given, so a handler's selection prompts take them first
        /// in, first out; for example, one XYZ becomes a reducer's insertion point.
        /// </summary>
        private static UIDocument Active(Document doc, params object[] picks)
        {
            RevitContext.Revit_Version = "2021";
            RevitContext.AddInId = new AddInId(new Guid("d57d26f0-89be-4ae9-83af-c0814136cee9"));
            UIDocument uidoc = new UIApplication(doc.Application).OpenAndActivate(doc);
            foreach (object pick in picks) uidoc.Selection.Picks.Enqueue(pick);
            return uidoc;
        }

        // A project on the shipped catalogue.
        private static Document Shipped()
        {
            // The catalogue is set up before the project is created, so every PluginDataStore
            // lookup in a test reads the shipped rows.
            PluginServerHost.Shipped();
            return new Application().NewProjectDocument(null);
        }

        /// <summary>
        /// Single throws when no group or more than one group has the name, so a duplicate
        /// catalogue name fails here rather than in a later assertion.
        /// </summary>
        private static BusbarMainProductGroup Group(string name) => PluginDataStore.MainProductGroups.Single(g => g.ProductGroupName == name);

        /// <summary>
        /// Same rule as Group: exactly one product must carry the name.
        /// </summary>
        private static BusbarPluginProduct Product(string name) => PluginDataStore.Products.Single(p => p.ProductName == name);

        /// <summary>
        /// Counts every element of exact class T in the document. The tests use it to show that a
        /// read or a failed placement leaves no instances behind.
        /// </summary>
        private static int Count<T>(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(T)).GetElementCount();

        [Fact]
        public void ModularParameterRules_number_range_name_and_length_ref()
        {
            // TryNumber ignores surrounding spaces and accepts a comma as the decimal separator: "
            // 2,5 " gives 2.5.
            Assert.True(ModularParameterRules.TryNumber(" 2,5 ", out double n));
            Assert.Equal(2.5, n);
            // Both bounds are inclusive and a null bound is open: 10 lies within a minimum of 10
            // with no maximum, while 10.01 exceeds a maximum of 10.
            Assert.True(ModularParameterRules.Within(10, 10, null));
            Assert.False(ModularParameterRules.Within(10.01, null, 10));
            // Normalize lowercases the name and drops spaces and hyphens, so a display name and a
            // lookup name can be compared.
            Assert.Equal("electriccurrentdirection", ModularParameterRules.Normalize(" Electric current-direction "));
            // With both flags set the result is "X" although both inputs read "STD". With either
            // flag cleared, the first argument comes back unchanged.
            Assert.Equal("X", ModularParameterRules.ResolveLengthRef("STD", "STD", true, true));
            Assert.Equal("STD", ModularParameterRules.ResolveLengthRef("STD", "X", true, false));
            Assert.Equal("STD", ModularParameterRules.ResolveLengthRef("STD", "X", false, true));
        }

        [Fact]
        public void read_gives_the_customisable_rows_and_requested_values_and_rolls_the_preview_back()
        {
            Document doc = Shipped();
            DataJobsTests.Fetch("KXII_Straight");
            UIDocument uidoc = Active(doc);
            BusbarPluginProduct product = Product("KXII_Straight");
            var module = PluginDataStore.DockablePaneModulCodes.First(m => m.ProductId == product.Id);
            // Instance count before any read. Read builds a preview, and the final assertion shows
            // the preview was rolled back.
            int before = Count<FamilyInstance>(doc);

            // First read: no earlier draft and no requested values, so the rows and values are the
            // product's defaults.
            ModularParameterDraft draft = ModularParametersHandler.Read(uidoc.Application, doc, product, module, null, new Dictionary<string, string>(), false);
            // The rows the Parameters tab offers: those the lookup list marks customisable.
            var offered = draft.Rows.Where(r => PluginDataStore.LookupParameters.Any(lp => lp.UsuableForCustomization == true && lp.Name == r.Name)).ToList();
            // Single fails if the length row is offered twice or not at all.
            ModularParameterRow length = offered.Single(r => r.Name == "A custom");
            Assert.Contains(offered, r => r.Name == "Electric current direction");

            // The second read passes the earlier draft and a request keyed by the row's Key, not
            // its name. The requested text comes back unchanged in Values.
            draft = ModularParametersHandler.Read(uidoc.Application, doc, product, module, draft, new Dictionary<string, string> { [length.Key] = "2000" }, false);
            Assert.Equal("2000", draft.Values[length.Key]);
            // An unchanged count shows that neither read left a preview instance in the project.
            Assert.Equal(before, Count<FamilyInstance>(doc));
        }

        [Fact]
        public void drawn_route_is_captured_and_completed_with_its_ral_colour()
        {
            Document doc = Shipped();
            var app = new UIApplication(doc.Application);
            app.OpenAndActivate(doc);
            // The project's plug-in parameters, bound as the add-in binds them when a project opens; a
            // saved project, since the add-in binds once per project title and path.
            string saved = Path.Combine(Path.GetTempPath(), "draw-route-" + Guid.NewGuid().ToString("N") + ".rvt");
            // Saving gives the project a path. Parameter binding runs once per title and path, so
            // a saved project is needed for it to run for this document.
            doc.SaveAs(saved);
            StorageService.InitializeFolders();
            SharedParameterService.EnsureSharedParameters(app, doc);
            // The combination holds the values the route is stamped with. RalDescription is later
            // checked on the duct's VELVEREN_RAL_CODE, and Material, Amper and BusbarCode on the
            // fitting.
            var combo = new CombinationEntry
            {
                LineName = "Route 1", ProductGroupName = "E-LINE KXII", Material = "Copper", Amper = "1000", BusbarCode = "10",
                Conductor = "3P+N+PE", ProtectionDegree = "IP55", Width = "137", Height = "130", RalDescription = "RAL 9005"
            };
            // The stub is the route's first element. Finalizing deletes it, as asserted after
            // completion.
            ElementId stub = DrawRouteHandler.PlaceStub(doc, combo, null);
            // Start makes this document, stub and combination the active route session, which the
            // captured elements below join.
            RouteSession.Start(doc, stub, combo);
            try
            {
                Element stubDuct = doc.GetElement(stub);
                ElementId duct;
                // The duct is created and committed in its own transaction, so it exists before
                // capture.
                using (var t = new Transaction(doc, "draw"))
                {
                    t.Start();
                    // Duct.Create needs a system type, so the first one in the project is taken.
                    // The stub's type and level give the new duct the route's size and level.
                    ElementId system = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).FirstElementId();
                    // A horizontal run of 10 internal units (feet) along X at Y = 5, ending where
                    // the elbow is placed.
                    duct = Autodesk.Revit.DB.Mechanical.Duct.Create(doc, system, stubDuct.GetTypeId(), stubDuct.LevelId, new XYZ(0, 5, 0), new XYZ(10, 5, 0)).Id;
                    t.Commit();
                }
                // A fitting at the route's bend (the stand-in places none itself): the group's elbow.
                FamilyInstance bend = DataJobsTests.PlaceShipped(doc, "KXII_Elbow", new XYZ(10, 5, 0));
                // CaptureRouteElements adds the given ids to the open session; the next assertion
                // checks the duct was taken.
                BusbarPluginV2_R19_R20_R21.Updaters.DuctUpdater.CaptureRouteElements(doc, new[] { duct, bend.Id });
                Assert.Contains(duct, RouteSession.ElementIds);

                // The completion steps App.OnStartup sets.
                RouteSession.OnBeforeReset = d =>
                {
                    BusbarPluginV2_R19_R20_R21.Updaters.DuctUpdater.ForceEndIfPending(d);
                    BusbarPluginV2_R19_R20_R21.Updaters.RouteParameterFinalizer.ApplyAndVerify(d);
                    RalParameterService.ApplyToCompletedRoute(d);
                };
                // The line id is read before finalizing, because finalizing ends the session and
                // the bend's LineId must match this value.
                string lineId = RouteSession.LineId;
                // FinalizeRoute returns false on failure, and CompletionError supplies the reason
                // as the assertion message.
                Assert.True(RouteSession.FinalizeRoute(doc), RouteSession.CompletionError);
                // The stub has been deleted, so GetElement returns null for its id.
                Assert.Null(doc.GetElement(stub));
                Assert.False(RouteSession.IsActive);
                Assert.Equal("RAL 9005", doc.GetElement(duct).LookupParameter("VELVEREN_RAL_CODE").AsString());
                // The fitting stamped with the route's line and the combination's catalogue values (copper, 1000 A, code 10).
                Assert.Equal(("Route 1", lineId), (bend.LookupParameter("Line Name").AsString(), bend.LookupParameter("LineId").AsString()));
                // The combination's "Copper" is stored as material 2, while Amper "1000" and
                // BusbarCode "10" carry over as numbers.
                Assert.Equal((2, 1000.0, 10), (bend.LookupParameter("EL_BusbarMaterial").AsInteger(), bend.LookupParameter("EL_NominalCurrent").AsDouble(), bend.LookupParameter("EL_NominalCurrentCode").AsInteger()));
            }
            finally { RouteSession.Reset(); RouteSession.OnBeforeReset = null; File.Delete(saved); }
        }

        [Fact]
        public void draw_route_completes_the_open_route_before_starting_the_next()
        {
            Document doc = Shipped();
            var app = new UIApplication(doc.Application);
            app.OpenAndActivate(doc);
            // Group and size are enough to place a stub and start a session.
            var combo = new CombinationEntry { ProductGroupName = "E-LINE KXII", Width = "137", Height = "130" };
            RouteSession.Start(doc, DrawRouteHandler.PlaceStub(doc, combo, null), combo);
            string first = RouteSession.LineId;
            int completed = 0;
            // Counts hook calls, so the test can show the open route is finalized exactly once
            // before the next one starts.
            RouteSession.OnBeforeReset = d => completed++;
            // The previous selection is kept so the finally block can put back the shared static.
            CombinationEntry last = CombinationSession.LastSelected;
            CombinationSession.LastSelected = combo;
            AppState.IsDocumentTransitioning = true;   // as the ribbon click on Draw Route leaves it (App.OnUIElementActivated)
            try
            {
                // Execute completes the open route (one hook call) and starts a new session with a
                // different LineId.
                DrawRouteHandler.Instance.Execute(app);
                Assert.Equal(1, completed);
                Assert.True(RouteSession.IsActive);
                Assert.NotEqual(first, RouteSession.LineId);
            }
            finally
            {
                // Clears every static this test touched, so later tests in the collection see no
                // active route or transition flag.
                RouteSession.Reset();
                RouteSession.OnBeforeReset = null;
                CombinationSession.LastSelected = last;
                AppState.IsDocumentTransitioning = false;
                // ExitRoutingMode names the (WPF) routing pane.
                typeof(RoutingModeManager).GetProperty("IsRoutingActive").SetValue(null, false);
            }
        }

        /// <summary>
        /// Builds a five-module line: straight, elbow, straight, tee, then a straight on the tee's
        /// branch. It checks that each joint connects, the neutral faces line up across it, and the
        /// whole chain shares one LineId and part numbers 1 to 5.
        /// </summary>
        [Fact]
        public void chained_straight_elbow_straight_tee_and_branch_straight_form_one_numbered_line()   // PlaceFirst/PlaceContinue name VELVERENDialog: their steps
        {
            Document doc = Shipped();
            DataJobsTests.Fetch("KXII_Straight", "KXII_Elbow", "KXII_Tee");
            // Call reaches only private static methods. Any exception they throw arrives wrapped
            // in a TargetInvocationException.
            object Call(string name, params object[] args) => typeof(BusbarProductPlaceHandler)
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            // Set writes public static properties. LastPlacedElement and LastOpenConnector are the
            // state that carries the chain from one module to the next.
            void Set(string name, object value) => typeof(BusbarProductPlaceHandler).GetProperty(name).SetValue(null, value);
            var handler = BusbarProductPlaceHandler.Instance;
            // The pane's module row of the product (the KXII tree: straight, elbow, tee, panel connection).
            FamilySymbol Select(string product)
            {
                // The pane's selection is set on the shared handler; Single fails if the product
                // has more than one module row. LoadOrGetSymbol then loads the symbol for that
                // selection.
                handler.SelectedProduct = Product(product);
                handler.SelectedModulCode = PluginDataStore.DockablePaneModulCodes.Single(m => m.ProductId == handler.SelectedProduct.Id);
                return handler.LoadOrGetSymbol(doc, true);
            }
            // GetExpectedRefForInstance is a private instance method, so it is invoked on the
            // shared handler.
            string ExpectedRef(FamilyInstance fi) => (string)typeof(BusbarProductPlaceHandler)
                .GetMethod("GetExpectedRefForInstance", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, new object[] { fi });
            // The neutral-face normal of a module at a joint (the face areas the handler tells apart).
            XYZ Neutral(FamilyInstance fi, XYZ at) => RevitHelper.ExtractSolids(fi.get_Geometry(new Options())).SelectMany(s => s.Faces.Cast<Face>())
                .Where(f => Math.Abs(f.Area - TestLine.Neutral) < 1e-6).OrderBy(f => RevitHelper.FaceCenter(f).DistanceTo(at)).Select(RevitHelper.FaceNormal).First();
            CombinationEntry last = CombinationSession.LastSelected;
            // These values are what ApplyCombinationParameters stamps. The closing loop checks
            // Feeder A, 1000, material 2 and IP 55 on every module.
            CombinationSession.LastSelected = new CombinationEntry { ProductGroupName = "E-LINE KXII", LineName = "Feeder A", Material = "Copper", Amper = "1000", ProtectionDegree = "IP55" };
            try
            {
                // The line session starts before the first module, so every module gets the same
                // LineId.
                Call("InitLineSession");
                FamilySymbol std = Select("KXII_Straight");
                var chain = new List<FamilyInstance>();
                // One transaction object is reused: each module is placed between its own Start
                // and Commit.
                var tx = new Transaction(doc, "place");
                tx.Start();
                // PlaceFirst's steps, then PlaceContinue's for each next module from the open end it leaves.
                std.Activate();
                FamilyInstance first = TestLine.Place(doc, std, 5, 3, 90);
                // Order matters: parameters come first, then the reference is reconciled against
                // them, then the module is numbered.
                BusbarProductPlaceHandler.ApplyCombinationParameters(first, doc);
                Call("ReconcileRef", doc, first, ExpectedRef(first));
                Call("AssignSequentialNumbers", doc, first);
                chain.Add(first);
                Set("LastPlacedElement", first);
                // The output connector chosen here becomes the joint the next module attaches to.
                Set("LastOpenConnector", Call("SelectOutputConnector", first, RevitHelper.GetOpenConnectors(first)));
                tx.Commit();
                // Stays null until the tee is placed; after that, every later module continues
                // from the chosen branch.
                Connector branch = null;
                foreach (string product in new[] { "KXII_Elbow", "KXII_Straight", "KXII_Tee", "KXII_Straight" })
                {
                    FamilySymbol symbol = Select(product);
                    tx.Start();
                    // The null is wrapped in an array; a bare null would become the args array
                    // itself and Invoke would get no argument.
                    var target = (Connector)Call("ResolveTargetConnector", new object[] { null });
                    symbol.Activate();
                    // The module is dropped 50 units above the joint, so only the alignment steps
                    // below can bring it onto the connector.
                    FamilyInstance next = doc.Create.NewFamilyInstance(target.Origin + new XYZ(0, 0, 50), symbol, StructuralType.NonStructural);
                    BusbarProductPlaceHandler.ApplyCombinationParameters(next, doc);
                    // The expected reference is computed once, after parameters are applied, and
                    // is used by reconciliation, alignment and the ECD step.
                    string expectedRef = ExpectedRef(next);
                    Call("ReconcileRef", doc, next, expectedRef);
                    var entry = (Connector)Call("SelectBestEntryConnector", doc, next, target);
                    // Alignment may change which connector serves as entry, so its result replaces
                    // the first choice.
                    entry = (Connector)Call("AlignGeometryToTarget", doc, next, target, entry, expectedRef);
                    Call("ApplyEcdAlignment", doc, next, expectedRef, target, entry);
                    ((Connector)Call("GetClosestConnector", next, target.Origin)).ConnectTo(target);
                    Call("AssignSequentialNumbers", doc, next);
                    // The joint belongs to the previous module, and the new module is directly
                    // connected to that module.
                    Assert.True(target.Owner.Id == chain.Last().Id && next.GetDirectlyConnectedElements().Any(e => e.Id == chain.Last().Id));
                    // The neutral faces on both sides of the joint have the same normal, so the
                    // conductor order runs on through it.
                    Assert.True(Neutral(next, target.Origin).IsAlmostEqualTo(Neutral(chain.Last(), target.Origin)));
                    chain.Add(next);
                    Set("LastPlacedElement", next);
                    List<Connector> open = RevitHelper.GetOpenConnectors(next);
                    // The tee leaves two open branches: the user picks one, others continue from the far end.
                    Assert.Equal(product == "KXII_Tee", BusbarProductPlaceHandler.RequiresBranchSelection(next, open));
                    // The tee's second open connector stands for the user's branch pick.
                    if (product == "KXII_Tee") branch = open[1];
                    // With no branch chosen, the next joint is the open connector farthest from
                    // the joint just made, which is the module's far end.
                    Set("LastOpenConnector", branch ?? open.OrderByDescending(c => c.Origin.DistanceTo(target.Origin)).First());
                    tx.Commit();
                }

                // The last straight runs on from the chosen branch, half a module length along it.
                FamilyInstance onBranch = chain.Last();
                // 4.92126 ft is 1500 mm (1500 / 304.8), half of a 3000 mm straight, measured along
                // the branch connector's Z axis.
                Assert.True(onBranch.GetTransform().Origin.IsAlmostEqualTo(branch.Origin + branch.CoordinateSystem.BasisZ * 4.92126));
                // Exactly one distinct LineId across the chain, and it is not empty.
                Assert.Single(chain.Select(fi => fi.LookupParameter("LineId").AsString()).Distinct(), id => !string.IsNullOrEmpty(id));
                // Part numbers follow placement order, one per module.
                Assert.Equal(new[] { "1", "2", "3", "4", "5" }, chain.Select(fi => fi.LookupParameter("VELVEREN_PCN").AsString()));
                foreach (FamilyInstance fi in chain)
                {
                    Assert.Equal("Feeder A", fi.LookupParameter("Line Name").AsString());
                    Assert.Equal(1000, fi.LookupParameter("EL_NominalCurrent").AsDouble());
                    Assert.Equal(2, fi.LookupParameter("EL_BusbarMaterial").AsInteger());
                    Assert.Equal(55, fi.LookupParameter("EL_IPRate").AsInteger());
                }
            }
            finally
            {
                // Restores the combination and clears the handler's selection and chain state for
                // later tests.
                CombinationSession.LastSelected = last;
                handler.SelectedProduct = null;
                handler.SelectedModulCode = null;
                Set("LastPlacedElement", null);
                Set("LastOpenConnector", null);
            }
        }

        // The reducer the Insert Reducer form finds for a group ("Reduction"), rated from the group's reduction-table row.
        private static (BusbarPluginProduct product, Dictionary<string, string> values) Reducer(string groupName)
        {
            // Single requires exactly one "Reduction" product in the group and one reduction-table
            // row for it.
            BusbarMainProductGroup group = Group(groupName);
            BusbarPluginProduct product = PluginDataStore.Products.Single(p => p.ProductsGroupId == group.Id && p.ProductDescription == "Reduction");
            var row = PluginDataStore.ReductionTable.Single(r => r.MainProductGroupId == group.Id);
            DataJobsTests.Fetch(product.ProductName);
            // Values are keyed by family parameter name, and every rating comes from that one
            // table row.
            return (product, new Dictionary<string, string>
            {
                ["EL_NominalCurrent"] = row.InputAmperRate.ToString(), ["EL_NominalCurrentCode"] = row.InputAmperCode.ToString(),
                ["NominalCurrent_Output"] = row.OutputAmperRate.ToString(), ["NominalCurrentCode_Output"] = row.OutputAmperCode.ToString(),
                ["EL_BusbarMaterial"] = row.MaterialId.ToString(), ["G_ProductGroup"] = groupName
            });
        }

        [Fact]
        public void module_inserted_into_a_finished_line_takes_its_line_and_numbering()   // PlaceContinue names VELVERENDialog: the step after it
        {
            // The line comes unconnected, so the joints can be made by hand below.
            var (doc, line) = LineJobsTests.Line(connected: false);
            // The joint after the first module opened and a module placed on it, as Insert and PlaceContinue leave
            // them once routing has ended: no LineId, the part number after the line's last.
            FamilyInstance inserted = DataJobsTests.PlaceShipped(doc, "KXII_Straight", LineJobsTests.Length(line[0]) * XYZ.BasisX);
            Support.StandInDocuments.InTransaction(doc, () =>
            {
                // The line is numbered 1 to 3 by list position, and the inserted module gets 4,
                // after the line's last.
                foreach (FamilyInstance fi in line) fi.LookupParameter("VELVEREN_PCN").Set((line.IndexOf(fi) + 1).ToString());
                inserted.LookupParameter("VELVEREN_PCN").Set("4");
                // The rest of the line is joined and the first module feeds the inserted one,
                // leaving the second module's start joint open.
                RevitHelper.ConnectElements(line[1], line[2]);
                RevitHelper.ConnectElements(line[0], inserted);
                return inserted;
            });

            // JoinLine connects the inserted module to that open connector and brings it into the
            // line. The id list names the modules downstream of it.
            BusbarInsertModuleHandler.JoinLine(doc, line[0], inserted, RevitHelper.GetOpenConnectors(line[1]).Single(), new List<ElementId> { line[1].Id, line[2].Id });

            // The second module's other neighbour is now the inserted module.
            Assert.Equal(inserted.Id, line[1].GetDirectlyConnectedElements().First(e => e.Id != line[2].Id).Id);
            Assert.Equal("Line-1", inserted.LookupParameter("LineId").AsString());
            Assert.Equal("Feeder A", inserted.LookupParameter("Line Name").AsString());
            // Numbering follows the line: the second and third modules move from 2 and 3 to 3 and
            // 4.
            Assert.Equal(new[] { "1", "2", "3", "4" }, new[] { line[0], inserted, line[1], line[2] }.Select(fi => fi.LookupParameter("VELVEREN_PCN").AsString()));
            // The same straight four times: one Reference Number, mirrored in Position.
            Assert.All(line.Append(inserted), fi => Assert.Equal(("1", "1"), (fi.LookupParameter("Reference Number").AsString(), fi.LookupParameter("Position").AsString())));
        }

        [Fact]
        public void module_inserted_into_an_unnumbered_line_numbers_every_module_once()
        {
            // The line's modules carry no part numbers yet, so the numbering starts at the inserted module, mid-line.
            var (doc, line) = LineJobsTests.Line(connected: false);
            // Same insertion as above, but with no part numbers set.
            FamilyInstance inserted = DataJobsTests.PlaceShipped(doc, "KXII_Straight", LineJobsTests.Length(line[0]) * XYZ.BasisX);
            Support.StandInDocuments.InTransaction(doc, () =>
            {
                RevitHelper.ConnectElements(line[1], line[2]);
                RevitHelper.ConnectElements(line[0], inserted);
                return inserted;
            });

            BusbarInsertModuleHandler.JoinLine(doc, line[0], inserted, RevitHelper.GetOpenConnectors(line[1]).Single(), new List<ElementId> { line[1].Id, line[2].Id });

            // The numbers are sorted because numbering starts mid-line; what counts is that 1 to 4
            // each appear exactly once.
            Assert.Equal(new[] { "1", "2", "3", "4" }, line.Append(inserted).Select(fi => fi.LookupParameter("VELVEREN_PCN").AsString()).OrderBy(n => n));
        }

        [Fact]
        public void reducer_is_placed_with_verified_ratings()
        {
            Document doc = Shipped();
            var (product, values) = Reducer("E-LINE KXII");
            // The queued point becomes the reducer's insertion point, checked against the placed
            // origin.
            UIDocument uidoc = Active(doc, new XYZ(3, 0, 0));

            FamilyInstance reducer = InsertReducerEventHandler.Place(uidoc, product, values);

            // 800 is the input rating and 6 the output code, both from the group's reduction-table
            // row.
            Assert.Equal(800, reducer.LookupParameter("EL_NominalCurrent").AsDouble());
            Assert.Equal(6, reducer.LookupParameter("NominalCurrentCode_Output").AsInteger());
            Assert.True(reducer.GetTransform().Origin.IsAlmostEqualTo(new XYZ(3, 0, 0)));
        }

        [Fact]
        public void reducer_with_a_rating_the_family_cannot_take_is_rolled_back()
        {
            Document doc = Shipped();
            var (product, values) = Reducer("E-LINE KXII");
            // "6A" is not an integer, so the family cannot take it as a current code.
            values["NominalCurrentCode_Output"] = "6A";
            UIDocument uidoc = Active(doc, XYZ.Zero);

            // Place throws, and a count of zero shows the placed reducer was rolled back with it.
            Assert.Throws<InvalidOperationException>(() => InsertReducerEventHandler.Place(uidoc, product, values));
            Assert.Equal(0, Count<FamilyInstance>(doc));
        }

        [Fact]
        public void transition_module_of_the_high_group_is_placed_for_a_registered_pair()
        {
            Document doc = Shipped();
            // The first registered pair. Its input group is the high side, and that group's
            // TransitionId names the module to fetch.
            BusbarPluginTransitionModuleConvertCode code = PluginDataStore.TransitionModuleConvertCodes.First();
            BusbarMainProductGroup high = PluginDataStore.MainProductGroups.Single(g => g.Id == code.InputProductGroupId);
            DataJobsTests.Fetch(PluginDataStore.Products.Single(p => p.Id == high.TransitionId).ProductName);
            UIDocument uidoc = Active(doc, new XYZ(1, 1, 0));
            var request = new TransitionModuleEventHandler.Request
            {
                HighGroupId = code.InputProductGroupId, LowGroupId = code.OutputProductGroupId, MaterialId = code.MaterialTypeId,
                HighAmpere = 800, HighCode = code.InputProductCode, LowAmpere = 1250, LowCode = code.OutputBusbarCode
            };

            FamilyInstance module = TransitionModuleEventHandler.Place(uidoc, request);
            Assert.Equal("KXII_KXIII_Transition", module.Symbol.FamilyName);
            // The output rating comes from the request's LowAmpere of 1250.
            Assert.Equal(1250, module.LookupParameter("NominalCurrent_Output").AsDouble());
            Assert.Equal(high.ProductGroupName, module.LookupParameter("G_ProductGroup").AsString());

            request.LowCode = "99";   // not a registered convert code
            // The same request with an unregistered code is refused with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => TransitionModuleEventHandler.Place(uidoc, request));
        }

        [Fact]
        public void recommended_supports_are_spaced_along_a_straight_around_its_middle()   // PlaceAlongRoute takes the form's SupportSelection
        {
            Document doc = Shipped();
            // The project is switched to metric units; the spacing of 1000.0 then shows up as 1000
            // mm, about 3.2808 ft between supports.
            using (var t = new Transaction(doc, "units")) { t.Start(); doc.SetUnits(new Units(UnitSystem.Metric)); t.Commit(); }
            // The floor support the Place Supports form offers for the group, by its display (type) name.
            BusbarMainProductGroup group = Group("E-LINE KXII");
            // Among the group's floor supports (IsWallMounted == 0), the one with the lowest
            // SortIndex is the one the form offers first.
            BusbarPluginProduct product = PluginDataStore.MainProductRecommendedSupports
                .Where(r => r.MainProductGroupId == group.Id && r.IsWallMounted == 0).OrderBy(r => r.SortIndex)
                .Select(r => PluginDataStore.Products.Single(p => p.Id == r.ProductId)).First();
            FamilyInstance straight = DataJobsTests.PlaceShipped(doc, "KXII_Straight", XYZ.Zero);
            var tx = new Transaction(doc, "supports");
            tx.Start();
            // The support symbol is loaded under the group's name and activated inside the open
            // transaction before any placement.
            FamilySymbol support = RevitHelper.LoadFamilySymbol(doc, FamilyFileResolver.ResolveFamilyName(product), product.ProductSymbolName, group.ProductGroupName);
            support.Activate();
            var manager = new BusbarSupportPlacementManager(doc);
            // One array serves both calls; the out parameters are written back into ends[1] and
            // ends[2], which the next call reads as the segment's ends.
            object[] ends = { straight, null, null };
            Assert.True((bool)typeof(BusbarSupportPlacementManager).GetMethod("IsStraightTwoConnectorSegment", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, ends));
            // PlaceAlongSegment is private, so it is invoked by reflection with the straight, its
            // two ends, the symbol and a spacing of 1000.0.
            var ids = (List<ElementId>)typeof(BusbarSupportPlacementManager).GetMethod("PlaceAlongSegment", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(manager, new object[] { straight, ends[1], ends[2], support, 1000.0, false, 0.0, null, null, null });
            tx.Commit();

            // The 3000 mm straight holds three 1000 mm steps, centred on it.
            var placed = ids.Select(id => (FamilyInstance)doc.GetElement(id)).ToList();
            // Every placed support uses the recommended symbol.
            Assert.All(placed, fi => Assert.Equal(product.ProductSymbolName, fi.Symbol.Name));
            var xs = placed.Select(fi => fi.GetTransform().Origin.X).OrderBy(x => x).ToList();
            // 3000 mm at 1000 mm steps, centred on the straight's middle at the origin: -1000, 0
            // and +1000 mm, that is -3.2808, 0 and 3.2808 ft.
            Assert.Equal(3, xs.Count);
            Assert.Equal(-1000 / 304.8, xs[0], 4);
            Assert.Equal(0, xs[1], 4);
            Assert.Equal(1000 / 304.8, xs[2], 4);
            // A horizontal run: each support is lifted onto the top of the straight's box.
            Assert.All(placed, fi => Assert.Equal(straight.get_BoundingBox(null).Max.Z, fi.GetTransform().Origin.Z, 6));
        }
    }
}
