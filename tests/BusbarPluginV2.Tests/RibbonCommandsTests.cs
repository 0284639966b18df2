using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BusbarPluginV2.Tests
{
    public class RibbonCommandsTests
    {
        private static string SourceFile([CallerFilePath] string path = null) => path;

        /// <summary>
        /// RibbonManager binds each button to "…Commands." + ButtonCs by name; Revit resolves it only at
        /// click time, so a name without a public, concrete IExternalCommand is a dead button.
        /// </summary>
        [Fact]
        public void EveryButtonCsOfTheServerRibbonIsAPublicCommand()
        {
            string repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", ".."));
            var buttons = JArray.Parse(File.ReadAllText(Path.Combine(repo, "stubs", "PluginServer", "data", "lists", "interfaces.json")));

            Assembly addin = typeof(BusbarPluginV2_R19_R20_R21.App).Assembly;
            var names = buttons.Select(b => ((string)b["ButtonCs"])?.Trim()).Where(cs => !string.IsNullOrEmpty(cs)).Distinct().ToList();
            var unresolved = names.Where(cs =>
            {
                Type t = addin.GetType("BusbarPluginV2_R19_R20_R21.Commands." + cs);
                return t == null || !t.IsPublic || t.IsAbstract || !typeof(IExternalCommand).IsAssignableFrom(t);
            }).ToList();

            Assert.True(names.Count > 40, "ribbon data has " + names.Count + " commands");
            Assert.Empty(unresolved);
        }
    }
}
