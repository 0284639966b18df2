using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using BusbarPluginV2_R19_R20_R21;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Models.Enums;
using BusbarPluginV2_R19_R20_R21.Services;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// Combination and placing jobs on the shipped server data, each at its deepest WPF-free layer:
    /// creating a combination: what the Create Combination command does with the form's entry; splitting a route: the section generator
    /// Split hands each duct to; inserting a standalone module: the placement Execute runs; placing tap-off boxes: the binding the
    /// tap-off box form queues (its Revit work is written inside the form).
    /// </summary>
    [Collection("PluginServer")]
    public class RoutingJobsTests : IDisposable
    {
        // The shipped catalogue as the start-up load leaves it (other tests put rows of their own in the
        // store), with the designer signed in as the start-up's saved session does it.
        internal static BusbarMainProductGroup Shipped(string group = "E-LINE KXII")
        {
            PluginServerHost.Shipped();
            var api = new ApiService();
            Assert.Equal("Successful", api.LoginAsync("designer@demo-engineering.example", "Busbar-2021").GetAwaiter().GetResult().Status);
            PluginDataStore.PluginUserInfo = api.GetPluginUserAsync("designer@demo-engineering.example").GetAwaiter().GetResult();
            UserContext.Email = PluginDataStore.PluginUserInfo.Email;
            UserContext.IsLoggedIn = true;
            return PluginDataStore.MainProductGroups.Single(g => g.ProductGroupName == group);
        }

        public void Dispose() => SignOut();

        internal static void SignOut()
        {
            PluginDataStore.PluginUserInfo = null;
            UserContext.Email = null;
            UserContext.IsLoggedIn = false;
        }

        // A combination as the combination form builds it from the group's catalogue rows.
        internal static CombinationEntry Combination(BusbarMainProductGroup group, string lineName, int spec = 0, int conductor = 0)
        {
            BusbarSpecification s = PluginDataStore.Specifications.Where(x => x.ProductGroupName == group.ProductGroupName).ElementAt(spec);
            string code = group.ConductorCodes.Split(',')[conductor].Trim();
            return new CombinationEntry
            {
                LineName = lineName, ProductGroupName = group.ProductGroupName, Material = s.Material, Amper = s.Amper,
                BusbarCode = s.BusbarCode, Conductor = group.Configurations.Split(',')[conductor].Trim(),
                ProtectionDegree = group.ProtectionDegree.Split(',')[0].Trim(), Width = s.Width,
                Height = PluginDataStore.ProductHeights.FirstOrDefault(h => h.ProductGroupName == group.ProductGroupName && h.Conductor == code)?.BusbarHeight ?? ""
            };
        }

        private static UIDocument Active(Document doc, params object[] picks)
        {
            RevitContext.AddInId ??= new AddInId(new Guid("d57d26f0-89be-4ae9-83af-c0814136cee9"));
            UIDocument uidoc = new UIApplication(doc.Application).OpenAndActivate(doc);
            foreach (object pick in picks) uidoc.Selection.Picks.Enqueue(pick);
            return uidoc;
        }

        [Fact]
        public void created_combination_is_selected_offered_in_the_ribbon_combo_and_picked_back_from_it()
        {
            BusbarMainProductGroup group = Shipped();
            // The ribbon's combo as RibbonManager makes it from the server's ComboBoxData row (CreateUI names WPF
            // image types), with the handler App.OnStartup attaches.
            var ribbon = new UIControlledApplication(new Application());
            ribbon.CreateRibbonTab("VELVEREN Busbar V2");
            string comboName = PluginDataStore.InterfaceButtons.Single(b => b.ButtonConstructor == UI_RibbonItemType.ComboBoxData).ButtonName;
            var combo = (Autodesk.Revit.UI.ComboBox)ribbon.CreateRibbonPanel("VELVEREN Busbar V2", "Combination").AddItem(new ComboBoxData(comboName));
            combo.CurrentChanged += (EventHandler<ComboBoxCurrentChangedEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<ComboBoxCurrentChangedEventArgs>), new App(), "OnCreateCombinationComboChanged");
            UIContext.ActiveComboBoxes[comboName] = combo;
            CombinationEntry last = CombinationSession.LastSelected;
            try
            {
                // Create (form) → RegisterAndSelect, then the command offers the session's entry in the combo.
                var first = Combination(group, "Feeder A");
                ActiveProductGroupContext.SetActiveGroup(group);
                CombinationSession.RegisterAndSelect(first);
                CreateBusbarCombination.AddToCreatedCombinationsComboBox(CombinationSession.LastSelected);
                var second = Combination(group, "Feeder B", spec: 1);
                CombinationSession.RegisterAndSelect(second);
                CreateBusbarCombination.AddToCreatedCombinationsComboBox(CombinationSession.LastSelected);
                // The same values again reuse the entry and its member.
                CombinationSession.RegisterAndSelect(Combination(group, "Feeder B", spec: 1));
                CreateBusbarCombination.AddToCreatedCombinationsComboBox(CombinationSession.LastSelected);

                Assert.Same(second, CombinationSession.LastSelected);
                Assert.Equal(2, combo.GetItems().Count);
                Assert.Equal("Feeder B  |  E-LINE KXII  |  Copper  |  1000A  |  10  |  3P+N+PE  |  IP55", combo.Current.ItemText);

                combo.Current = combo.GetItems()[0];   // the user picks the first combination in the ribbon
                Assert.Same(first, CombinationSession.LastSelected);
            }
            finally
            {
                CombinationSession.LastSelected = last;
                CombinationSession.History.Clear();
                CreateBusbarCombination.ComboMemberMap.Clear();
                CreateBusbarCombination.ComboMemberObjects.Clear();
                UIContext.ActiveComboBoxes.Remove(comboName);
                ActiveProductGroupContext.SetActiveGroup(null);
            }
        }

        // A drawn KXII route of the given length along X, split as Split runs the generator per duct.
        private static List<FamilyInstance> Split(double lengthMm)
        {
            BusbarMainProductGroup group = Shipped();
            Document doc = new Application().NewProjectDocument(null);
            // A drawn route: the route's duct type is the product group.
            Element stub = doc.GetElement(DrawRouteHandler.PlaceStub(doc, Combination(group, "Feeder A"), null));
            var tx = new Transaction(doc, "Split Method");
            tx.Start();
            ElementId system = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).FirstElementId();
            Duct duct = Duct.Create(doc, system, stub.GetTypeId(), stub.LevelId, XYZ.Zero, new XYZ(lengthMm / 304.8, 0, 0));
            doc.Delete(stub.Id);
            var line = new List<ParameterStructure>
            {
                new ParameterStructure { Name = "LineId", StorageType = StorageType.String, Value = "Line-7" },
                new ParameterStructure { Name = "Line Name", StorageType = StorageType.String, Value = "Feeder A" },
            };
            string std = PluginDataStore.Products.Single(p => p.Id == group.StdId).ProductName;
            FamilySymbol symbol = RevitHelper.LoadFamilySymbol(doc, std, "Standard", group.ProductGroupName);
            RectangularDuctInformation info = new RectangularDuctInformationCollector(doc, duct).GetInformationOfDuct();
            doc.Delete(duct.Id);
            var sections = new List<FamilyInstance>();
            var generator = new STDFeederGenerator(doc, symbol, info, line, sections);
            generator.Generate();
            generator.ConnectInstances();
            tx.Commit();
            return sections;
        }

        [Fact]
        public void split_cuts_the_duct_into_joined_sections_carrying_the_line_id()   // Split's steps name VELVERENDialog: the generator it runs per duct
        {
            List<FamilyInstance> sections = Split(7200);

            // 7200 mm with 3000 mm sections: 3000, 3000 and the 1200 mm rest as a custom length, end to end.
            Assert.Equal(new[] { 1500.0, 4500.0, 6600.0 }, sections.Select(s => Math.Round(s.GetTransform().Origin.X * 304.8, 3)));
            Assert.All(sections, s => Assert.Equal("Line-7", s.LookupParameter("LineId").AsString()));
            Assert.Equal(new[] { 0, 0, 1 }, sections.Select(s => s.LookupParameter(ParameterNames.SpecialEditionA).AsInteger()));
            Assert.Equal(1200, sections[2].LookupParameter(ParameterNames.ACustom).AsDouble() * 304.8, 6);
            Assert.Equal(sections[1].Id, sections[0].GetDirectlyConnectedElements().Single().Id);   // full sections joined
        }

        [Fact]
        public void split_shares_a_rest_below_the_minimum_with_the_last_full_section()
        {
            List<FamilyInstance> sections = Split(6200);

            // The 200 mm rest is under KXII's 300 mm minimum: 3000, then 1500 and 1500 + 200 as custom lengths, end to end.
            Assert.Equal(new[] { 1500.0, 3750.0, 5350.0 }, sections.Select(s => Math.Round(s.GetTransform().Origin.X * 304.8, 3)));
            Assert.Equal(new[] { 0, 1, 1 }, sections.Select(s => s.LookupParameter(ParameterNames.SpecialEditionA).AsInteger()));
            Assert.Equal(new[] { 1500.0, 1700.0 }, sections.Skip(1).Select(s => Math.Round(s.LookupParameter(ParameterNames.ACustom).AsDouble() * 304.8, 6)));
        }

        [Fact]
        public void split_cuts_an_exact_multiple_into_full_sections_only()
        {
            List<FamilyInstance> sections = Split(27000);

            // 27000 mm is nine 3000 mm sections, end to end, with no rest.
            Assert.Equal(Enumerable.Range(0, 9).Select(i => 1500.0 + 3000 * i), sections.Select(s => Math.Round(s.GetTransform().Origin.X * 304.8, 3)));
            Assert.All(sections, s => Assert.Equal(0, s.LookupParameter(ParameterNames.SpecialEditionA).AsInteger()));
        }

        [Fact]
        public void standalone_module_is_placed_at_the_pick_with_the_combination_written()   // Execute names VELVERENDialog: its steps
        {
            BusbarMainProductGroup group = Shipped();
            Document doc = new Application().NewProjectDocument(null);
            UIDocument uidoc = Active(doc, new XYZ(4, 2, 0));
            BusbarPluginProduct product = PluginDataStore.Products.Single(p => p.Id == group.StdId);
            var module = PluginDataStore.DockablePaneModulCodes.First(m => m.ProductId == product.Id);
            CombinationEntry last = CombinationSession.LastSelected;
            CombinationSession.LastSelected = Combination(group, "Feeder A", spec: 1, conductor: 1);
            var handler = BusbarProductPlaceHandler.Instance;
            try
            {
                OpenBusbarModulesForm.PrepareStandalone(handler, product, module, null, 0, null);
                // The family file as a download leaves it (TryDownloadFamily's fallback names VELVERENDialog).
                Assert.True(FamilyFileResolver.EnsureOnDisk(product, FamilyFileResolver.ResolveFamilyRfaPath(product, group.ProductGroupName), out string error), error);
                FamilySymbol symbol = handler.LoadOrGetSymbol(doc);
                typeof(BusbarProductPlaceHandler).GetMethod("PlaceStandalone", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(handler, new object[] { uidoc, doc, symbol, handler.SkipCombinationParameters, doc.GetElement(handler.StandaloneLevelId) as Level, handler.StandaloneElevationMm });

                FamilyInstance placed = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
                Assert.True(placed.GetTransform().Origin.IsAlmostEqualTo(new XYZ(4, 2, 0)));
                CombinationEntry written = new EditBusbarManager(doc, uidoc).ReadCurrentValues(placed);
                Assert.Equal(("Feeder A", "Copper", "1000", "55"), (written.LineName, written.Material, written.Amper, written.ProtectionDegree));
            }
            finally
            {
                CombinationSession.LastSelected = last;
                handler.IsStandalonePlacement = false;
                handler.SelectedProduct = null;
                handler.SelectedModulCode = null;
            }
        }

        [Fact]
        public void tap_off_box_type_for_a_feeder_slot_is_loaded_from_the_catalogue()   // the form (a WPF Window) reads slots, positions and gaps itself: its loader step
        {
            Shipped();
            // The form's feeder-mode tree: a group's binding of a plug-in box type.
            var plugIn = PluginDataStore.TapofboxProductsTypes.Where(t => t.Status && t.Name.Replace(" ", "").Replace("-", "").IndexOf("Plugin", StringComparison.OrdinalIgnoreCase) >= 0).Select(t => t.Id).ToList();
            var binding = PluginDataStore.TapofboxProductsProperties.First(b => b.Status && plugIn.Contains(b.TypeId.Value));
            BusbarMainProductGroup group = PluginDataStore.MainProductGroups.Single(g => g.Id == binding.MainProductGroupId);
            BusbarPluginProduct box = PluginDataStore.Products.Single(p => p.Id == binding.ProductId);
            Document doc = new Application().NewProjectDocument(null);

            // CommitFeederBindings' load, inside its transaction: the box product's family fetched into the
            // group's family folder and loaded, the product's type or else the family's first one chosen.
            FamilySymbol boxType;
            using (var t = new Transaction(doc, "VELVEREN - Place TOB on Feeder"))
            {
                t.Start();
                boxType = RevitHelper.LoadFamilySymbol(doc, FamilyFileResolver.ResolveFamilyName(box) ?? box.ProductName, box.ProductSymbolName, group.ProductGroupName);
                Assert.Equal(TransactionStatus.Committed, t.Commit());
            }
            Assert.True(System.IO.File.Exists(FamilyFileResolver.ResolveFamilyRfaPath(box, group.ProductGroupName)));
            Assert.Equal(("TapOffBox", "125 A"), (boxType.FamilyName, boxType.Name));
            // Asked again, the loaded family is reused.
            Assert.Same(boxType, RevitHelper.LoadFamilySymbol(doc, "TapOffBox", null, group.ProductGroupName));
        }
    }
}
