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
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// Command-side jobs at their deepest WPF-free layer: the handlers' placement cores (Execute
    /// reads the forms' nested input types, which need WPF), the modular parameter reader and the
    /// support placement along one straight.
    /// </summary>
    public class CommandsTests
    {
        // A product family: ratings as a reducer/transition carries them and a fixed Ref.
        private static FamilySymbol LoadRated(Document doc, string name, string reference)
        {
            string P(string n, string type, string value) =>
                "{\"Name\":\"" + n + "\",\"StorageType\":\"" + type + "\",\"IsInstance\":true,\"Value\":" + value + "}";
            string json = "{\"FamilyName\":\"" + name + "\",\"Category\":\"OST_DuctFitting\",\"Parameters\":[" +
                string.Join(",", P("Ref", "String", "\"" + reference + "\""), P("EL_NominalCurrent", "Double", "0"),
                    P("EL_NominalCurrentCode", "Integer", "0"), P("NominalCurrent_Output", "Double", "0"),
                    P("NominalCurrentCode_Output", "Integer", "0"), P("EL_BusbarMaterial", "Integer", "0"),
                    P("G_ProductGroup", "String", "\"\"")) +
                "],\"Types\":[{\"Name\":\"Standard\",\"Parameters\":{}}],\"Connectors\":[],\"Faces\":[]}";
            string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".rfa");
            File.WriteAllText(path, json);
            using (var t = new Transaction(doc, "load"))
            {
                t.Start();
                doc.LoadFamily(path, out Family family);
                t.Commit();
                return (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
            }
        }

        private static UIDocument Active(Document doc, params object[] picks)
        {
            RevitContext.Revit_Version = "2021";
            RevitContext.AddInId = new AddInId(new Guid("d57d26f0-89be-4ae9-83af-c0814136cee9"));
            UIDocument uidoc = new UIApplication(doc.Application).OpenAndActivate(doc);
            foreach (object pick in picks) uidoc.Selection.Picks.Enqueue(pick);
            return uidoc;
        }

        private static int Count<T>(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(T)).GetElementCount();

        [Fact]
        public void ModularParameterRules_number_range_name_and_length_ref()
        {
            Assert.True(ModularParameterRules.TryNumber(" 2,5 ", out double n));
            Assert.Equal(2.5, n);
            Assert.False(ModularParameterRules.TryNumber("NaN", out _));
            Assert.True(ModularParameterRules.Within(10, 10, null));
            Assert.False(ModularParameterRules.Within(10.01, null, 10));
            Assert.Equal("electriccurrentdirection", ModularParameterRules.Normalize(" Electric current-direction "));
            Assert.Equal("X", ModularParameterRules.ResolveLengthRef("STD", "STD", true, true));
            Assert.Equal("STD", ModularParameterRules.ResolveLengthRef("STD", "X", true, false));
            Assert.Equal("STD", ModularParameterRules.ResolveLengthRef("STD", "X", false, true));
        }

        [Fact]
        public void J11_read_gives_rows_and_requested_values_and_rolls_the_preview_back()
        {
            Document doc = TestLine.NewDocument();
            using (var t = new Transaction(doc, "load")) { t.Start(); TestLine.Load(doc, "TST-STD"); t.Commit(); }
            UIDocument uidoc = Active(doc);
            BusbarPluginProduct product = PluginDataStore.Products[0];
            var module = new BusbarPluginProductsDockablePaneModulCodes { ProductId = product.Id, ModulName = "STD" };
            int before = Count<FamilyInstance>(doc);

            ModularParameterDraft draft = ModularParametersHandler.Read(uidoc.Application, doc, product, module, null, new Dictionary<string, string>(), false);
            ModularParameterRow count = draft.Rows.Single(r => r.Name == "Count");
            Assert.False(count.IsType);
            Assert.Equal("0", count.Value);

            draft = ModularParametersHandler.Read(uidoc.Application, doc, product, module, draft, new Dictionary<string, string> { [count.Key] = "2" }, false);
            Assert.Equal("2", draft.Values[count.Key]);
            Assert.Equal(before, Count<FamilyInstance>(doc));
        }

        [Fact]
        public void J14_drawn_route_is_captured_and_completed_on_the_stub_type()
        {
            Document doc = TestLine.NewDocument();
            var combo = new CombinationEntry { ProductGroupName = TestLine.Group, Width = "300", Height = "100", Amper = "1000", BusbarCode = "1" };
            ElementId stub = DrawRouteHandler.PlaceStub(doc, combo, null);
            RouteSession.Start(doc, stub, combo);
            try
            {
                Element stubDuct = doc.GetElement(stub);
                ElementId duct;
                using (var t = new Transaction(doc, "draw"))
                {
                    t.Start();
                    ElementId system = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).FirstElementId();
                    duct = Autodesk.Revit.DB.Mechanical.Duct.Create(doc, system, stubDuct.GetTypeId(), stubDuct.LevelId, new XYZ(0, 5, 0), new XYZ(10, 5, 0)).Id;
                    t.Commit();
                }
                BusbarPluginV2_R19_R20_R21.Updaters.DuctUpdater.CaptureRouteElements(doc, new[] { duct });
                Assert.Contains(duct, RouteSession.ElementIds);

                string lineId = RouteSession.LineId;
                RouteSession.OnBeforeReset = d => BusbarPluginV2_R19_R20_R21.Updaters.DuctUpdater.ForceEndIfPending(d);
                Assert.True(RouteSession.FinalizeRoute(doc), RouteSession.CompletionError);
                Assert.NotNull(lineId);
                Assert.Null(doc.GetElement(stub));
                Assert.False(RouteSession.IsActive);
            }
            finally { RouteSession.Reset(); RouteSession.OnBeforeReset = null; }
        }

        [Fact]
        public void J14_draw_route_completes_the_open_route_before_starting_the_next()
        {
            Document doc = TestLine.NewDocument();
            var app = new UIApplication(doc.Application);
            app.OpenAndActivate(doc);
            var combo = new CombinationEntry { ProductGroupName = TestLine.Group, Width = "300", Height = "100" };
            RouteSession.Start(doc, DrawRouteHandler.PlaceStub(doc, combo, null), combo);
            string first = RouteSession.LineId;
            int completed = 0;
            RouteSession.OnBeforeReset = d => completed++;
            CombinationEntry last = CombinationSession.LastSelected;
            CombinationSession.LastSelected = combo;
            AppState.IsDocumentTransitioning = false;
            try
            {
                DrawRouteHandler.Instance.Execute(app);
                Assert.Equal(1, completed);
                Assert.True(RouteSession.IsActive);
                Assert.NotEqual(first, RouteSession.LineId);
            }
            finally
            {
                RouteSession.Reset();
                RouteSession.OnBeforeReset = null;
                CombinationSession.LastSelected = last;
                // ExitRoutingMode names the (WPF) routing pane.
                typeof(RoutingModeManager).GetProperty("IsRoutingActive").SetValue(null, false);
            }
        }

        [Fact]
        public void J12_continued_module_is_aligned_and_connected_to_the_open_end()   // PlaceFirst/PlaceContinue name VELVERENDialog: their steps
        {
            Document doc = TestLine.NewDocument();
            object Call(string name, params object[] args) => typeof(BusbarProductPlaceHandler)
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            var handler = BusbarProductPlaceHandler.Instance;
            handler.SelectedProduct = PluginDataStore.Products[0];
            handler.SelectedModulCode = new BusbarPluginProductsDockablePaneModulCodes { ModulName = "STD" };
            var formParameters = PluginDataStore.ProductListFormParameters;
            PluginDataStore.ProductListFormParameters = new List<BusbarPluginProductListFormParameter>
                { new BusbarPluginProductListFormParameter { ColumnName = "AMPER", ParameterName = "EL_NominalCurrent", Status = 1 } };
            CombinationEntry last = CombinationSession.LastSelected;
            CombinationSession.LastSelected = new CombinationEntry { ProductGroupName = TestLine.Group, LineName = "Feeder A", Amper = "1600" };
            try
            {
                Call("InitLineSession");
                var tx = new Transaction(doc, "place");
                tx.Start();
                FamilySymbol std = TestLine.Load(doc, "TST-STD");
                FamilyInstance first = TestLine.Place(doc, std, 5, 3, 90);
                BusbarProductPlaceHandler.ApplyCombinationParameters(first, doc);
                typeof(BusbarProductPlaceHandler).GetProperty("LastPlacedElement").SetValue(null, first);
                typeof(BusbarProductPlaceHandler).GetProperty("LastOpenConnector").SetValue(null,
                    Call("SelectOutputConnector", first, RevitHelper.GetOpenConnectors(first)));

                var target = (Connector)Call("ResolveTargetConnector", new object[] { null });
                FamilyInstance second = doc.Create.NewFamilyInstance(target.Origin + new XYZ(0, 0, 50), std, StructuralType.NonStructural);
                BusbarProductPlaceHandler.ApplyCombinationParameters(second, doc);
                var entry = (Connector)Call("SelectBestEntryConnector", doc, second, target);
                Call("AlignGeometryToTarget", doc, second, target, entry, "STD");
                ((Connector)Call("GetClosestConnector", second, target.Origin)).ConnectTo(target);
                tx.Commit();

                Assert.Equal(second.Id, first.GetDirectlyConnectedElements().Single().Id);
                // One module length on from the open end, in the first module's direction.
                Assert.True(second.GetTransform().Origin.IsAlmostEqualTo(target.Origin * 2 - first.GetTransform().Origin));
                foreach (FamilyInstance fi in new[] { first, second })
                {
                    Assert.Equal("Feeder A", fi.LookupParameter("Line Name").AsString());
                    Assert.Equal(1600, fi.LookupParameter("EL_NominalCurrent").AsDouble());
                }
                Assert.Equal(first.LookupParameter("LineId").AsString(), second.LookupParameter("LineId").AsString());
            }
            finally
            {
                CombinationSession.LastSelected = last;
                PluginDataStore.ProductListFormParameters = formParameters;
                handler.SelectedProduct = null;
                handler.SelectedModulCode = null;
                typeof(BusbarProductPlaceHandler).GetProperty("LastPlacedElement").SetValue(null, null);
                typeof(BusbarProductPlaceHandler).GetProperty("LastOpenConnector").SetValue(null, null);
            }
        }

        [Fact]
        public void J17_reducer_is_placed_with_verified_ratings()
        {
            Document doc = TestLine.NewDocument();
            LoadRated(doc, "TST-RED", "RED-1600-1000");
            var product = new BusbarPluginProduct { Id = 5, ProductName = "TST-RED", ProductsGroupId = 1 };
            UIDocument uidoc = Active(doc, new XYZ(3, 0, 0));

            FamilyInstance reducer = InsertReducerEventHandler.Place(uidoc, product, new Dictionary<string, string>
            {
                ["EL_NominalCurrent"] = "1600", ["EL_NominalCurrentCode"] = "2",
                ["NominalCurrent_Output"] = "1000", ["NominalCurrentCode_Output"] = "1", ["EL_BusbarMaterial"] = "1"
            });

            Assert.Equal(1600, reducer.LookupParameter("EL_NominalCurrent").AsDouble());
            Assert.Equal(1, reducer.LookupParameter("NominalCurrentCode_Output").AsInteger());
            Assert.True(reducer.GetTransform().Origin.IsAlmostEqualTo(new XYZ(3, 0, 0)));
        }

        [Fact]
        public void J17_reducer_without_a_catalogue_ref_is_rolled_back()
        {
            Document doc = TestLine.NewDocument();
            LoadRated(doc, "TST-RED", "Not Found");
            var product = new BusbarPluginProduct { Id = 5, ProductName = "TST-RED", ProductsGroupId = 1 };
            UIDocument uidoc = Active(doc, XYZ.Zero);
            var values = new Dictionary<string, string>
            {
                ["EL_NominalCurrent"] = "1600", ["EL_NominalCurrentCode"] = "2", ["NominalCurrent_Output"] = "1000", ["NominalCurrentCode_Output"] = "1"
            };

            Assert.Throws<InvalidOperationException>(() => InsertReducerEventHandler.Place(uidoc, product, values));
            Assert.Equal(0, Count<FamilyInstance>(doc));
        }

        [Fact]
        public void J18_transition_module_of_the_high_group_is_placed_for_a_registered_pair()
        {
            Document doc = TestLine.NewDocument();
            PluginDataStore.MainProductGroups = new List<BusbarMainProductGroup>
            {
                new BusbarMainProductGroup { Id = 1, ProductGroupName = TestLine.Group, TransitionId = 7 },
                new BusbarMainProductGroup { Id = 2, ProductGroupName = "LOWGRP" }
            };
            PluginDataStore.Products.Add(new BusbarPluginProduct { Id = 7, ProductName = "TST-TRN", ProductsGroupId = 1 });
            PluginDataStore.TransitionModuleConvertCodes = new List<BusbarPluginTransitionModuleConvertCode>
            {
                new BusbarPluginTransitionModuleConvertCode { InputProductGroupId = 1, OutputProductGroupId = 2, InputProductCode = "3", OutputBusbarCode = "1", MaterialTypeId = 1, Status = 1 }
            };
            LoadRated(doc, "TST-TRN", "TRN-2500-1600");
            UIDocument uidoc = Active(doc, new XYZ(1, 1, 0));
            var request = new TransitionModuleEventHandler.Request
            {
                HighGroupId = 1, LowGroupId = 2, MaterialId = 1, HighAmpere = 2500, HighCode = "3", LowAmpere = 1600, LowCode = "1"
            };

            FamilyInstance module = TransitionModuleEventHandler.Place(uidoc, request);
            Assert.Equal("TST-TRN", module.Symbol.FamilyName);
            Assert.Equal(1600, module.LookupParameter("NominalCurrent_Output").AsDouble());
            Assert.Equal(TestLine.Group, module.LookupParameter("G_ProductGroup").AsString());

            request.LowCode = "2";   // not a registered convert code
            Assert.Throws<InvalidOperationException>(() => TransitionModuleEventHandler.Place(uidoc, request));
        }

        [Fact]
        public void J21_supports_are_spaced_along_a_straight_around_its_middle()   // PlaceAlongRoute takes the form's SupportSelection
        {
            Document doc = TestLine.NewDocument();
            using (var t = new Transaction(doc, "units")) { t.Start(); doc.SetUnits(new Units(UnitSystem.Metric)); t.Commit(); }
            var tx = new Transaction(doc, "supports");
            tx.Start();
            FamilyInstance straight = TestLine.Straights(doc, 1)[0];
            FamilySymbol support = TestLine.Load(doc, "TST-SUP");
            var manager = new BusbarSupportPlacementManager(doc);
            object[] ends = { straight, null, null };
            Assert.True((bool)typeof(BusbarSupportPlacementManager).GetMethod("IsStraightTwoConnectorSegment", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, ends));
            var ids = (List<ElementId>)typeof(BusbarSupportPlacementManager).GetMethod("PlaceAlongSegment", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(manager, new object[] { straight, ends[1], ends[2], support, 100.0, false, 0.0, null, null, null });
            tx.Commit();

            // 1 ft = 304.8 mm holds three 100 mm steps, centred on the straight.
            var xs = ids.Select(id => ((FamilyInstance)doc.GetElement(id)).GetTransform().Origin.X).OrderBy(x => x).ToList();
            Assert.Equal(3, xs.Count);
            Assert.Equal(-100 / 304.8, xs[0], 6);
            Assert.Equal(0, xs[1], 6);
            Assert.Equal(100 / 304.8, xs[2], 6);
        }
    }
}
