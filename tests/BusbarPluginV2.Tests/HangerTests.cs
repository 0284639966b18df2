using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Hanger;
using BusbarPluginV2_R19_R20_R21.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// Hanger design: the designs of an e-mail from the support-design service (stand-in server) and the
    /// hanger families of a design downloaded and loaded. HangerPlacer.Place and PlaceFamily name
    /// VELVERENDialog (WPF), so the placer is reached at its deepest WPF-free step, GetOrLoadSymbol.
    /// </summary>
    [Collection("PluginServer")]
    public class HangerTests
    {
        [Fact]
        public async Task DesignOfAnEmail_ItsHangerFamiliesDownloadedAndLoaded()
        {
            PluginServerHost.Loaded();
            var service = new SupportDesignApiService();
            Assert.Null(await service.GetDesignsAsync("nobody@demo-engineering.example"));
            var designs = await service.GetDesignsAsync("designer@demo-engineering.example");
            Assert.Equal("Ceiling hanger 600", designs.Active.Name);
            // As the design form hands it to the placer.
            HangerRevitDto dto = ((JToken)designs.Active.Revit).ToObject<HangerRevitDto>();

            Directory.CreateDirectory(HangerFamilyResolver.FamilyFolder);
            foreach (string file in new[] { "Strut Profile", "Threaded Rod Vertical", "Busbar Clamp" })
                File.Delete(Path.Combine(HangerFamilyResolver.FamilyFolder, file + ".rfa"));
            Document doc = new Application().NewProjectDocument(null);
            var placer = new HangerPlacer(doc);
            MethodInfo getOrLoad = typeof(HangerPlacer).GetMethod("GetOrLoadSymbol", BindingFlags.NonPublic | BindingFlags.Instance);
            string Load(string family, string direction) =>
                ((FamilySymbol)getOrLoad.Invoke(placer, new object[] { family, direction }))?.FamilyName;

            using (var t = new Transaction(doc, "Place Hanger"))
            {
                t.Start();
                // The rods' direction picks the vertical file; the horizontal strut has no variant and falls back.
                Assert.Equal("Threaded Rod Vertical", Load(dto.Positions.Left[0].Family, dto.Positions.Left[0].Direction));
                Assert.Equal("Strut Profile", Load(dto.Positions.Horizontal[0].Family, dto.Positions.Horizontal[0].Direction));
                Assert.Equal("Strut Profile", Load(dto.Profile.Family, null));
                Assert.Equal("Busbar Clamp", Load(dto.Tmp.Family, null));
                Assert.Null(Load("Cable Ladder Bracket", "Horizontal"));
                t.Commit();
            }
            Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(Family)).Count());
            Assert.True(HangerFamilyResolver.IsAvailable("Threaded Rod", "Vertical"));
            Assert.False(HangerFamilyResolver.IsAvailable("Cable Ladder Bracket", "Horizontal"));
        }
    }
}
