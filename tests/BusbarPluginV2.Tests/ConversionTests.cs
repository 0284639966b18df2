using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2.Tests.Support;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// Convert to VELVEREN Route: the form (WPF) builds the rows and the combination from the shipped catalogue
    /// and hands them to ConvertToVelverenRouteEventHandler's operation; here the same steps run on
    /// ConvertToVelverenRouteManager, signed in as the shipped designer.
    /// </summary>
    [Collection("PluginServer")]
    public class ConversionTests
    {
        private const double Mm = 1 / 304.8;

        [Fact]
        public void duct_route_becomes_a_connected_VELVEREN_route_with_a_panel_connection_at_its_free_end()
        {
            PluginDataStore.IsDataLoaded = false;   // the catalogue as start-up loads it (other tests put rows of their own)
            PluginServerHost.Loaded();
            var user = new ApiService().GetPluginUserAsync("designer@demo-engineering.example").GetAwaiter().GetResult();
            PluginDataStore.PluginUserInfo = user;
            UserContext.IsLoggedIn = true;
            string saved = Path.Combine(Path.GetTempPath(), "convert-route-" + Guid.NewGuid().ToString("N") + ".rvt");
            try
            {
                Assert.True(UIContext.CanConvertVelverenRoute);
                // The reference route: two tall ducts of the Return Air system in a row.
                var doc = StandInDocuments.NewProject(out var app);
                // The project's plug-in parameters, bound as the add-in binds them when a saved project opens.
                doc.SaveAs(saved);
                StorageService.InitializeFolders();
                SharedParameterService.EnsureSharedParameters(new Autodesk.Revit.UI.UIApplication(app), doc);
                var returnAir = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).First(t => t.Name == "Return Air").Id;
                var ductType = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).First(t => t.Name == "Default").Id;
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First().Id;
                var reference = StandInDocuments.InTransaction(doc, () => new[] { 0.0, 10.0 }.Select(x =>
                {
                    var d = Duct.Create(doc, returnAir, ductType, level, new XYZ(x, 0, 3), new XYZ(x + 10, 0, 3));
                    d.Width = 0.3; d.Height = 1.0;
                    return d;
                }).ToList());
                StandInDocuments.ConnectNearest(reference[0], reference[1]);

                // As the form maps them: the straight-run row to the product group chosen (E-LINE KXII), and the
                // combination's width from its specification, height from its first conductor code.
                var rows = ConvertToVelverenRouteManager.BuildDistinctTypeRows(doc, new List<Element> { reference[0] }, out _, includeConnected: true);
                var group = PluginDataStore.MainProductGroups.Single(g => g.Status == "1" && g.ProductGroupName == "E-LINE KXII");
                Assert.Single(rows).SelectedOption = new MappingOption { Id = group.Id, DisplayName = group.ProductGroupName, IsProductGroup = true };
                var spec = PluginDataStore.Specifications.First(s => s.ProductGroupName == group.ProductGroupName);
                var height = PluginDataStore.ProductHeights.FirstOrDefault(h => h.ProductGroupName == group.ProductGroupName && h.Conductor == group.ConductorCodes.Split(',')[0]);
                var combo = new CombinationEntry
                {
                    LineName = "Converted Route 1", ProductGroupName = group.ProductGroupName, Material = spec.Material, Amper = spec.Amper,
                    BusbarCode = spec.BusbarCode, Conductor = group.Configurations.Split(',')[0], ProtectionDegree = group.ProtectionDegree,
                    Width = spec.Width, Height = height?.BusbarHeight ?? ""
                };
                var result = new ConversionResult { ReductionPlan = ConvertedRouteReductionPlan.Build(doc, rows, combo) };
                // The route's two free ends each offer the group's end modules: its panel connection is
                // chosen for the far end.
                var ends = ConvertToVelverenRouteManager.FindRouteEnds(doc, reference.Select(d => d.Id));
                Assert.Equal(new[] { 0.0, 20.0 }, ends.Select(e => e.Point.X).OrderBy(x => x));
                var panel = Assert.Single(ConvertToVelverenRouteManager.GetEndModulesForGroup(group.Id));
                Assert.Equal(EndModuleKind.Panel, ConvertToVelverenRouteManager.ClassifyEndModule(panel));
                var free = ends.Single(e => e.Point.X > 10);
                result.EndModuleRequests.Add((free.ElementId.IntegerValue, free.PortId, panel.Id));
                ConvertToVelverenRouteManager.RegisterModuleFamilies(app, rows, combo, result);
                StandInDocuments.InTransaction(doc, () => ConvertToVelverenRouteManager.ConvertRoute(doc, rows, combo, result));
                result.ConnectionVerifier.Verify(doc);
                ConvertToVelverenRouteManager.VerifyRalParameters(doc, result, combo);

                Assert.Equal((2, 0, 2, 1), (result.DuctsCreated, result.Skipped, result.ElementsDeleted, result.FittingsCreated));
                Assert.All(reference, d => Assert.False(d.IsValidObject));
                var route = reference.Select(d => (Duct)doc.GetElement(new ElementId((int)result.Replacements[d.Id.IntegerValue]))).ToList();
                Assert.Contains(StandInDocuments.Connectors(route[0]), c => c.AllRefs.Cast<Connector>().Any(r => r.Owner.Id == route[1].Id));
                foreach (var duct in route)
                {
                    Assert.Equal(group.ProductGroupName, duct.DuctType.Name);
                    Assert.Equal(returnAir, duct.MEPSystem.GetTypeId());
                    Assert.Equal(double.Parse(spec.Width) * Mm, duct.Width, 9);
                    Assert.Equal(double.Parse(height.BusbarHeight) * Mm, duct.Height, 9);
                    // The section keeps the reference's long side upright: the (longer) width runs vertical.
                    Assert.Equal(1, Math.Abs(StandInDocuments.Connectors(duct)[0].CoordinateSystem.BasisX.Z), 9);
                }
                // The panel connection sits on the far end with its busbar port, connected to the last duct, on the route's line.
                var placed = Assert.Single(result.EndModules);
                var module = (FamilyInstance)doc.GetElement(new ElementId((int)placed.Module));
                Assert.Equal(panel.ProductName, module.Symbol.FamilyName);
                var port = StandInDocuments.Connectors(module).Single(c => c.Id == placed.Port);
                Assert.True(port.Origin.IsAlmostEqualTo(free.Point));
                Assert.Contains(port.AllRefs.Cast<Connector>(), r => r.Owner.Id == route[1].Id);
                // The ducts and the panel carry the conversion's one line.
                Assert.All(route, d => Assert.Equal(module.LookupParameter("LineId").AsString(), d.LookupParameter("LineId").AsString()));
                Assert.Matches("^[0-9a-f]{32}$", module.LookupParameter("LineId").AsString());
            }
            finally
            {
                PluginDataStore.PluginUserInfo = null;
                UserContext.IsLoggedIn = false;
                File.Delete(saved);
            }
        }
    }
}
