using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>SAP quotation export and SAP product limits against the stand-in SAP services.</summary>
    [Collection("PluginServer")]
    public class SapTests
    {
        private static FamilyInstance Place(Document doc, string family, string materialNumber = null)
        {
            var loaded = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == family);
            if (loaded == null)
            {
                string rfa = Path.Combine(Path.GetTempPath(), "busbar-sap-" + Guid.NewGuid().ToString("N"), family + ".rfa");
                Directory.CreateDirectory(Path.GetDirectoryName(rfa));
                File.Copy(Path.Combine(PluginServerHost.Server.DataDir, "families", family + ".json"), rfa);
                doc.LoadFamily(rfa, out loaded);
                Directory.Delete(Path.GetDirectoryName(rfa), true);
            }
            var symbol = (FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().First());
            symbol.Activate();
            var instance = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
            instance.LookupParameter("Line Name").Set("Riser 1");
            if (materialNumber != null) instance.LookupParameter("VELVEREN_PCN").Set(materialNumber);
            return instance;
        }

        [Fact]
        public async Task J46_QuotationCreatedAndConfirmed_UnknownMaterialReportedNotSent()
        {
            var server = PluginServerHost.Loaded();
            Document doc = new Application().NewProjectDocument(null);
            var elements = new List<Element>();
            using (var t = new Transaction(doc, "Busbar line"))
            {
                t.Start();
                elements.Add(Place(doc, "KXII_Straight"));
                elements.Add(Place(doc, "KXII_Elbow"));
                elements.Add(Place(doc, "KXII_Straight", "1299999"));
                t.Commit();
            }
            string quotation = "1137" + new Random().Next(1000, 9999);

            var result = await new CompleteSapIntegration().SendSelectedElementsToSapAsync(
                quotation, "DEFAULTUSER", "sap-password", AppConfiguration.SapApiBaseUrl, elements);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Contains("1299999", result.WarningMessage);
            var sent = server.Quotations[quotation]["Items"].AsArray().Select(i => (string)i["MaterialNumber"]).ToList();
            Assert.Equal(new[] { "000000000001200101", "000000000001200102" }, sent);
        }

        [Fact]
        public async Task J11_SapLimits_MinMaxOfModuleCharacteristics()
        {
            PluginServerHost.Loaded();
            var module = PluginDataStore.DockablePaneModulCodes.First(m => m.ModulName == "PL12");
            var combo = new CombinationEntry { ProductGroupName = "E-LINE KXII", Material = "Aluminum", Amper = "800", BusbarCode = "08", Conductor = "3P+N+PE" };
            Assert.True(ModularSapLimits.Required(module));

            var product = await ModularSapLimits.LoadAsync(ModularSapLimits.Request(module, combo), CancellationToken.None);
            var rows = new List<ModularParameterRow> { new ModularParameterRow { Key = "fw", Name = "Flange Width Custom", Value = "300" } };
            var limit = ModularSapLimits.Map(product, rows).Single();

            Assert.Equal("FLANS_ENI", limit.Characteristic);
            Assert.Equal(Tuple.Create<double?, double?>(150, 400), limit.Ranges.Single());
        }
    }
}
