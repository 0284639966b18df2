/*
 * Runs three plug-in jobs against the shipped catalogue that PluginServerHost serves, calling each
 * at its lowest layer that opens no WPF window. Fetch and PlaceShipped put a named family on disk
 * and place it. The product-group test drives the ribbon combo box and the combination maps, and
 * the shaft test runs DesignShaftManager over two levels. The feeder test walks
 * ConvertToPluginFeederManager's private steps one by one through reflection. Static state such as
 * the active group, CombinationSession.LastSelected and the combo maps is saved or cleared in
 * finally blocks, so the other tests in the collection find it unchanged.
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
using BusbarPluginV2_R19_R20_R21;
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
    /// Jobs that rest on the stand-in server's shipped catalogue only: product-group selection, shaft
    /// design and plug-in feeder conversion, each at its deepest WPF-free layer.
    /// </summary>
    [Collection("PluginServer")]
    public class DataJobsTests
    {
        /// <summary>
        /// Finds a non-public static or instance method by name and invokes it: passing a Type
        /// calls a static method with no instance, and passing an object uses its runtime type. A
        /// missing name makes GetMethod return null, and two overloads with one name make it throw,
        /// so each name used must be unique on its type.
        /// </summary>
        private static object Call(object target, string name, params object[] args) =>
            (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .Invoke(target is Type ? null : target, args);

        // The add-in's family cache filled from the server (FamilyFileResolver, as the forms do before placing):
        // the placement loader's own download step names a WPF dialog.
        internal static void Fetch(params string[] families)
        {
            foreach (string family in families)
            {
                // Single fails the test unless exactly one product has this name; its
                // ProductsGroupId picks the main group whose name goes to ResolveFamilyRfaPath
                // with it.
                BusbarPluginProduct p = PluginDataStore.Products.Single(x => x.ProductName == family);
                string group = PluginDataStore.MainProductGroups.Single(g => g.Id == p.ProductsGroupId).ProductGroupName;
                // EnsureOnDisk reports a failure through error, which becomes the assertion's
                // message.
                Assert.True(FamilyFileResolver.EnsureOnDisk(p, FamilyFileResolver.ResolveFamilyRfaPath(p, group), out string error), error);
            }
        }

        // A shipped family placed through the placement loader.
        internal static FamilyInstance PlaceShipped(Document doc, string family, XYZ at)
        {
            Fetch(family);
            BusbarPluginProduct product = PluginDataStore.Products.Single(p => p.ProductName == family);
            FamilySymbol symbol = InsertReducerEventHandler.LoadProductSymbol(doc, product);
            return Support.StandInDocuments.InTransaction(doc, () =>
            {
                // A type that was just loaded can be inactive, and an inactive symbol can't place
                // an instance.
                symbol.Activate();
                return doc.Create.NewFamilyInstance(at, symbol, StructuralType.NonStructural);
            });
        }

        [Fact]
        public void each_group_button_activates_its_group_and_shows_only_its_combinations()
        {
            PluginServerHost.Shipped();
            var ui = new UIControlledApplication(new Application());
            ui.CreateRibbonTab("Busbar");
            var combo = (ComboBox)ui.CreateRibbonPanel("Busbar", "Product Groups").AddItem(new ComboBoxData("createdBusbarCombinations_btn"));
            // The combo is registered in UIContext.ActiveComboBoxes under its own name and removed
            // again in finally.
            UIContext.ActiveComboBoxes["createdBusbarCombinations_btn"] = combo;
            // The last selection is saved because the filter step below replaces it, as the final
            // assertion checks.
            CombinationEntry last = CombinationSession.LastSelected;
            var keys = new List<string>();
            try
            {
                var buttons = PluginDataStore.InterfaceButtons.Where(b => b.ButtonCs?.StartsWith("BusbarProductGroupSelection") == true).ToList();
                // The catalogue must ship seven group-selection buttons; each ButtonCs names a
                // class in the add-in's Commands namespace that derives from
                // BusbarProductGroupSelectionBase.
                Assert.Equal(7, buttons.Count);
                foreach (var button in buttons)
                {
                    Assert.True(typeof(BusbarProductGroupSelectionBase).IsAssignableFrom(typeof(App).Assembly.GetType(typeof(App).Namespace + ".Commands." + button.ButtonCs)));
                    // What a combination and a straight module of the group need.
                    BusbarMainProductGroup group = PluginDataStore.MainProductGroups.Single(g => g.ProductGroupName == button.ButtonTextClear);
                    var spec = PluginDataStore.Specifications.First(s => s.ProductGroupName == group.ProductGroupName);
                    // ConductorCodes is a comma-separated list, and every code in it needs a
                    // height row for this group.
                    foreach (string code in group.ConductorCodes.Split(','))
                        Assert.Contains(PluginDataStore.ProductHeights, h => h.ProductGroupName == group.ProductGroupName && h.Conductor == code);
                    BusbarPluginProduct std = PluginDataStore.Products.Single(p => p.Id == group.StdId);
                    // A new temporary folder per group keeps the download from meeting an earlier
                    // file; the folder is deleted right after the check.
                    string rfa = Path.Combine(Path.GetTempPath(), "group-family-" + Guid.NewGuid().ToString("N"), std.ProductName + ".rfa");
                    Assert.True(FamilyFileResolver.EnsureOnDisk(std, rfa, out string error), error);
                    Directory.Delete(Path.GetDirectoryName(rfa), true);

                    // One combination per group goes into the combo, built from the group's first
                    // configuration and its first specification row.
                    CreateBusbarCombination.AddToCreatedCombinationsComboBox(new CombinationEntry
                    {
                        LineName = "Group " + group.Id, ProductGroupName = group.ProductGroupName, Material = spec.Material, Amper = spec.Amper,
                        BusbarCode = spec.BusbarCode, Conductor = group.Configurations.Split(',')[0], ProtectionDegree = group.ProtectionDegree, Width = spec.Width
                    });
                    // The entry just added is taken as the map's last key and collected, so that
                    // finally can remove it from both maps.
                    keys.Add(CreateBusbarCombination.ComboMemberMap.Last().Key);
                }

                // The command's steps for the CCR button: active group, then the combo filtered to the group.
                BusbarMainProductGroup ccr = PluginDataStore.MainProductGroups.Single(g => g.ProductGroupName == buttons.Single(b => b.ButtonCs == "BusbarProductGroupSelectionCCR").ButtonTextClear);
                // ccr is found through the CCR button's ButtonTextClear, the same text that named
                // the group's combination above.
                ActiveProductGroupContext.SetActiveGroup(ccr);
                Call(typeof(BusbarProductGroupSelectionBase), "FilterCombinationsComboBox", ccr.ProductGroupName);

                // Of the seven entries added, only the CCR group's stays visible; Single fails if
                // the filter left none or more than one.
                ComboBoxMember shown = combo.GetItems().Single(m => m.Visible);
                Assert.Equal(ccr.ProductGroupName, CreateBusbarCombination.ComboMemberMap[shown.Name].ProductGroupName);
                // Filtering also sets CombinationSession.LastSelected to a combination of the
                // shown group.
                Assert.Equal(ccr.ProductGroupName, CombinationSession.LastSelected.ProductGroupName);
            }
            finally
            {
                foreach (string key in keys) { CreateBusbarCombination.ComboMemberMap.Remove(key); CreateBusbarCombination.ComboMemberObjects.Remove(key); }
                UIContext.ActiveComboBoxes.Remove("createdBusbarCombinations_btn");
                ActiveProductGroupContext.SetActiveGroup(null);
                CombinationSession.LastSelected = last;
            }
        }

        [Fact]
        public void shaft_rises_through_two_levels_with_a_vertical_expansion_below_the_floor()
        {
            PluginServerHost.Shipped();
            Document doc = new Application().NewProjectDocument(null);
            // OpenAndActivate makes the new project the active document, and Run receives it as
            // uidoc.
            UIDocument uidoc = new UIApplication(doc.Application).OpenAndActivate(doc);
            BusbarMainProductGroup group = PluginDataStore.MainProductGroups.Single(g => g.ProductGroupName == "E-LINE KXII");
            ActiveProductGroupContext.SetActiveGroup(group);
            CombinationEntry last = CombinationSession.LastSelected;
            // The selected combination supplies the values the shaft pieces carry; Amper "800" is
            // what the EL_NominalCurrent check at the end reads back.
            CombinationSession.LastSelected = new CombinationEntry
            {
                LineName = "Riser 1", ProductGroupName = group.ProductGroupName, Material = "Aluminum", Amper = "800",
                BusbarCode = "08", Conductor = "3P+N+PE", ProtectionDegree = "IP55", Width = "137", Height = "130"
            };
            Fetch("KXII_Straight", "KXII_VerticalExpansion");
            // A row's height is up minus bottom: L0 from 0 to 4000 mm gives 4000, and L1 from 4000
            // to 8000 also gives 4000.
            ShaftLevelRow Row(string name, double bottom, double up) => new ShaftLevelRow(false, null, name, up - bottom, 200) { BottomMm = bottom, UpMm = up };
            try
            {
                DesignShaftResult result = DesignShaftManager.Run(doc, uidoc, XYZ.Zero, new List<ShaftLevelRow> { Row("L0", 0, 4000), Row("L1", 4000, 8000) }, 1, 500);

                Assert.True(result.Success, result.ErrorMessage);
                Assert.Equal(1, result.RowsCreated);
                var placed = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
                FamilyInstance expansion = placed.Single(f => f.Symbol.FamilyName == "KXII_VerticalExpansion");
                Assert.True(placed.Count(f => f.Symbol.FamilyName == "KXII_Straight") >= 2);
                // The expansion's top sits 200 mm below the upper floor; the run is one connected, vertical line.
                Assert.Equal((4000 - 200) / 304.8, Support.StandInDocuments.Connectors(expansion).Max(c => c.Origin.Z), 3);
                // The connected walk from the expansion reaches every placed instance, so no piece
                // of the run stands apart.
                Assert.Equal(placed.Count, RevitHelper.GetAllConnectedElements(expansion, false).Count());
                Assert.Single(placed.Select(f => f.LookupParameter("LineId").AsString()).Distinct());
                // Every piece shares one LineId and carries 800 in EL_NominalCurrent, taken from
                // the selected combination.
                Assert.All(placed, f => Assert.Equal(800, f.LookupParameter("EL_NominalCurrent").AsDouble()));
            }
            finally
            {
                ActiveProductGroupContext.SetActiveGroup(null);
                CombinationSession.LastSelected = last;
            }
        }

        [Fact]
        public void straight_module_is_replaced_by_the_groups_plug_in_feeder()   // Convert and LoadFeederSymbol name WPF dialogs: their steps
        {
            PluginServerHost.Shipped();
            Document doc = new Application().NewProjectDocument(null);
            UIDocument uidoc = new UIApplication(doc.Application).OpenAndActivate(doc);
            BusbarMainProductGroup group = PluginDataStore.MainProductGroups.Single(g => g.ProductGroupName == "E-LINE KXII");
            FamilyInstance module = PlaceShipped(doc, "KXII_Straight", XYZ.Zero);
            // 9.84252 ft is 3000 mm, so the second straight sits 3000 mm along X from the first.
            FamilyInstance next = PlaceShipped(doc, "KXII_Straight", new XYZ(9.84252, 0, 0));
            Support.StandInDocuments.InTransaction(doc, () =>
            {
                foreach (var fi in new[] { module, next })
                {
                    fi.LookupParameter("LineId").Set("L-24");
                    fi.LookupParameter("G_ProductGroup").Set(group.ProductGroupName);
                    fi.LookupParameter("EL_BusbarMaterial").Set(2);   // a copper line
                }
                // The two straights are joined so the feeder can be checked for taking over the
                // joint; the parameters set above are the ones read back from the feeder.
                RevitHelper.ConnectElements(module, next);
                return module;
            });
            var manager = new ConvertToPluginFeederManager(doc, uidoc);
            // The manager's private lists are read by reflection: _chosenElements holds the
            // selection, and _exchangeElementsProperties is filled by the capture step and read at
            // index 0 below.
            var chosen = (List<Element>)typeof(ConvertToPluginFeederManager).GetField("_chosenElements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            var captured = (System.Collections.IList)typeof(ConvertToPluginFeederManager).GetField("_exchangeElementsProperties", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);

            // For E-LINE KXII the group's feeder list holds exactly one name.
            var names = (List<string>)Call(typeof(ConvertToPluginFeederManager), "GetPluginFeederNames", group);
            Assert.Equal(new[] { "KXII_PluginFeeder" }, names);
            chosen.Add(module);
            Call(manager, "FilterReplaceableElements");
            Assert.Single(chosen);
            // _selectedFeederName is set before CaptureReferenceParameters runs.
            typeof(ConvertToPluginFeederManager).GetField("_selectedFeederName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, names[0]);
            Call(manager, "CaptureReferenceParameters", group.ProductGroupName);

            // CreateFeeders' steps, with the feeder family downloaded as LoadFeederSymbol does it.
            string rfa = (string)Call(typeof(ConvertToPluginFeederManager), "BuildLocalRfaPath", names[0], group.ProductGroupName);
            Assert.True((bool)Call(manager, "TryDownloadFamily", names[0], group.ProductGroupName, rfa));
            object props = captured[0];
            FamilyInstance feeder = Support.StandInDocuments.InTransaction(doc, () =>
            {
                doc.LoadFamilySymbol(rfa, "Standard", out FamilySymbol symbol);
                symbol.Activate();
                // The feeder is placed at refElementLocation, which is read by reflection from the
                // captured entry.
                var fi = doc.Create.NewFamilyInstance((XYZ)props.GetType().GetField("refElementLocation").GetValue(props), symbol, StructuralType.NonStructural);
                // The module is deleted in the same transaction after the feeder exists; then the
                // three align steps and the parameter copy run in this order on the new instance.
                doc.Delete(module.Id);
                foreach (string step in new[] { "AlignRoutingDirection", "AlignNeutralDirection", "AlignElectricalDirection", "ApplyReferenceParameters" })
                    Call(manager, step, fi, props);
                // ConnectInstances takes no arguments and works from the manager's own state; the
                // check below shows it joins the feeder to the next straight.
                Call(manager, "ConnectInstances");
                return fi;
            });

            // IsValidObject turns false once the element has been deleted.
            Assert.False(module.IsValidObject);
            Assert.Equal(next.Id, feeder.GetDirectlyConnectedElements().Single().Id);
            Assert.Equal("L-24", feeder.LookupParameter("LineId").AsString());
            // The line's material carried over, and the feeder marked a special edition.
            Assert.Equal((2, 1), (feeder.LookupParameter("EL_BusbarMaterial").AsInteger(), feeder.LookupParameter("Special edition A").AsInteger()));
        }
    }
}
