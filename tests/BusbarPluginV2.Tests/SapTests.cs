/*
 * Runs the SAP quotation export, the sales-unit quantity conversion and the SAP limit lookup
 * against the plug-in server shared by the PluginServer collection. Each test first calls
 * PluginServerHost.Loaded so that PluginDataStore holds the server's data. The quotation test
 * places modules with Place and then follows the export path: CollectLines, SetLineOrder, grouped
 * extraction, prevalidation and creation. It then reads what the server recorded under the
 * quotation number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>SAP quotation export and SAP product limits against the stand-in SAP services.</summary>
    [Collection("PluginServer")]
    public class SapTests
    {
        private static FamilyInstance Place(Document doc, string family, string materialNumber = null)
        {
            // A family already in the document is reused by name, so repeated Place calls load
            // each family file only once.
            var loaded = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == family);
            if (loaded == null)
            {
                // The server's family JSON is copied under an .rfa name into a new temp folder,
                // and the folder is deleted as soon as the family has loaded.
                string rfa = Path.Combine(Path.GetTempPath(), "busbar-sap-" + Guid.NewGuid().ToString("N"), family + ".rfa");
                Directory.CreateDirectory(Path.GetDirectoryName(rfa));
                File.Copy(Path.Combine(PluginServerHost.Server.DataDir, "families", family + ".json"), rfa);
                doc.LoadFamily(rfa, out loaded);
                Directory.Delete(Path.GetDirectoryName(rfa), true);
            }
            var symbol = (FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().First());
            symbol.Activate();
            var instance = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
            // Every module gets the same line name, so CollectLines yields a single line, "Riser
            // 1".
            instance.LookupParameter("Line Name").Set("Riser 1");
            // When given, the material number overrides the family's own, which lets a test place
            // a module whose material SAP does not know.
            if (materialNumber != null) instance.LookupParameter(AppConfiguration.SapParameters.MaterialNumberParameter).Set(materialNumber);
            return instance;
        }

        /// <summary>Sending busbar quantities to SAP as quotations, as OpenSapExportForm and the auto-mode SapExportForm run it (one quotation group).</summary>
        [Fact]
        public async Task QuotationCreatedAndConfirmed_UnknownMaterialReportedNotSent()
        {
            var server = PluginServerHost.Loaded();
            Document doc = new Application().NewProjectDocument(null);
            FamilyInstance unknown;
            using (var t = new Transaction(doc, "Busbar line"))
            {
                t.Start();
                Place(doc, "KXII_Straight");
                Place(doc, "KXII_Straight");
                // The same material in another colour: another item.
                Place(doc, "KXII_Straight").LookupParameter("Color").Set("RAL 9005");
                unknown = Place(doc, "KXII_Straight", "1299999");
                t.Commit();
            }
            // A random suffix keeps this run's quotation apart from any earlier run recorded on
            // the server; it is also the key used to read the sent items back.
            string quotation = "1137" + new Random().Next(1000, 9999);

            using var extractor = new AutoBusbarDataExtractor(doc);
            var lines = OpenSapExportForm.CollectLines(doc, extractor);
            // The line order is set from the collected lines before extraction, which groups items
            // by line.
            extractor.SetLineOrder(lines.Keys.ToList());
            var extracted = await extractor.ExtractGroupedQuotationItemsAsync();
            Assert.True(extracted.IsSuccess, extracted.ErrorMessage);
            // The overridden material is rejected during extraction and reported by its element
            // id, so it never reaches SAP.
            Assert.Equal(unknown.Id.IntegerValue, Assert.Single(extracted.RejectedElements).ElementId);
            using var sap = new SapClientService(AppConfiguration.CreateSapClientConfig("DEFAULTUSER", "sap-password"), AppConfiguration.PreValidationApiUrl);
            // Line separators belong to the grouped view only and are filtered out before
            // prevalidation.
            var validated = await sap.PreValidateQuotationAsync(new CreateQuotationRequest
            {
                QuotationNumber = quotation, Language = AppConfiguration.DefaultLanguageCode,
                Items = extracted.QuotationItems.Where(x => !x.IsLineSeparator).ToList(),
                SapCredentials = new SapCredentials { Username = "DEFAULTUSER", Password = "sap-password" }
            });
            Assert.True(validated.IsSuccess, validated.ErrorMessage);
            var created = await sap.CreateQuotationAsync(validated.Data);   // waits the monitor's 30 s before its one status check

            Assert.True(created.IsSuccess && created.Data.Success, created.ErrorMessage);
            Assert.Equal(new[] { "Riser 1" }, lines.Keys);
            // The line's two equal modules go as one item of two, the other colour as an item of one.
            var sent = server.Quotations[quotation]["Items"].AsArray();
            // All three placed modules share one material, which arrives in its padded form.
            Assert.All(sent, i => Assert.Equal("000000000001200101", (string)i["MaterialNumber"]));
            // Equal modules are merged by their RENK (colour) characteristic: two RAL 7035 modules
            // give quantity 2, and the recoloured one gives 1.
            Assert.Equal(new[] { ("RAL 7035", 2.0), ("RAL 9005", 1.0) },
                sent.Select(i => ((string)i["Characteristics"].AsArray().Single(c => (string)c["Name"] == "RENK")["Value"], (double)i["Quantity"])));
        }

        [Fact]
        public async Task Quantity_converted_to_the_sales_unit_keeps_its_fraction_under_a_comma_culture()
        {
            PluginServerHost.Loaded();
            using var validation = new MaterialValidationService();
            // KXIII straight module: sold by the metre, 4 m a piece.
            var material = Assert.Single((await validation.ValidateMaterialsAsync(new List<string> { "1300101" })).ValidatedMaterials);
            var culture = CultureInfo.CurrentCulture;
            // Under tr-TR the comma is the decimal separator. The conversion must still give 2.6 ×
            // 4 = 10.4 and not drop the fraction, and the culture is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try { Assert.Equal(10.4m, validation.CalculateQuantity(2.6m, material)); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public async Task SapLimits_MinMaxOfModuleCharacteristics()
        {
            PluginServerHost.Loaded();
            var module = PluginDataStore.DockablePaneModulCodes.First(m => m.ModulName == "PL12");
            var combo = new CombinationEntry { ProductGroupName = "E-LINE KXII", Material = "Aluminum", Amper = "800", BusbarCode = "08", Conductor = "3P+N+PE" };
            // PL12 requires SAP limits, so the request built from the module and the combination
            // is sent.
            Assert.True(ModularSapLimits.Required(module));

            var product = await ModularSapLimits.LoadAsync(ModularSapLimits.Request(module, combo), CancellationToken.None);
            var rows = new List<ModularParameterRow> { new ModularParameterRow { Key = "fw", Name = "Flange Width Custom", Value = "300" } };
            // The row key "fw" maps to the SAP characteristic FLANS_ENI. The value 300 is not
            // checked here; only the range 150 to 400 for that characteristic comes back.
            var limit = ModularSapLimits.Map(product, rows).Single();

            Assert.Equal("FLANS_ENI", limit.Characteristic);
            Assert.Equal(Tuple.Create<double?, double?>(150, 400), limit.Ranges.Single());
        }
    }
}
