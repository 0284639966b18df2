/*
 * Checks two start-up jobs of the plug-in's parameter layer. The first is how BusbarParameters
 * takes each parameter's name and GUID from PluginDataStore's lookup rows. The second is how
 * SharedParameterService writes the shared-parameter file and binds the start-up rows into a new
 * project. Both tests read and change static state held by PluginDataStore, BusbarParameters and
 * StorageService. So the first test restores the rows and runs Initialize again when done, and the
 * second loads the shipped catalogue through PluginServerHost before anything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// Classes in the "PluginServer" collection run one after another, never in parallel, which the
    /// shared static stores used here rely on.
    /// </summary>
    [Collection("PluginServer")]
    public class CoreTests
    {
        [Fact]
        public void BusbarParameters_NameFromApiName_GuidFromLookupRows()
        {
            var saved = PluginDataStore.LookupParameters;
            try
            {
                PluginDataStore.LookupParameters = new List<BusbarPluginLookupParameter>
                {
                    new BusbarPluginLookupParameter { Name = "g_mark", Guid = "5d0c7f4e-2b1a-4c3d-9e8f-0a1b2c3d4e5f" },
                    new BusbarPluginLookupParameter { Name = "Ref", Guid = "not-a-guid" },
                };
                // Initialize must run after the rows change, because Meta reads what Initialize
                // built, not the list itself; the row "g_mark" still matches the parameter whose
                // ApiName is "G_Mark", so the name match ignores case.
                BusbarParameters.Initialize();

                Assert.Equal("G_Mark", BusbarParameter.GMark.ApiName());
                Assert.Equal("5d0c7f4e-2b1a-4c3d-9e8f-0a1b2c3d4e5f", BusbarParameters.Meta(BusbarParameter.GMark).Guid);
                // A row whose GUID does not parse gives no GUID, so callers fall back to the name.
                Assert.Equal("", BusbarParameters.Meta(BusbarParameter.Ref).Guid);
                Assert.Equal("Ref", BusbarParameters.Meta(BusbarParameter.Ref).Name);
            }
            finally
            {
                // Putting back the saved rows and initializing again keeps later tests from seeing
                // these two rows.
                PluginDataStore.LookupParameters = saved;
                BusbarParameters.Initialize();
            }
        }

        /// <summary>Binding the plug-in's shared parameters into a project: the catalogue's start-up parameters, and only those, are bound; the RAL one is written to the plug-in's shared-parameter file and bound to ducts and duct fittings.</summary>
        [Fact]
        public void SharedParameterService_EnsureSharedParameters_WritesFileAndBinds()
        {
            PluginServerHost.Shipped();
            StorageService.InitializeFolders();
            SharedParameterService.ResetParameterFile();
            BusbarPluginLookupParameter ral = PluginDataStore.LookupParameters.Single(p => p.Name == "VELVEREN_RAL_CODE" && p.IsStartupParameter == 1);
            var app = new Application();
            Document doc = app.NewProjectDocument(null);

            SharedParameterService.EnsureSharedParameters(new UIApplication(app), doc);

            string file = Path.Combine(StorageService.PluginDataRoot, "BusbarPlugInSharedParameters.txt");
            // Each parameter line in the file is tab separated: PARAM, then the GUID, then the
            // name.
            Assert.Contains("PARAM\t" + ral.Guid + "\t" + ral.Name, File.ReadAllText(file));
            var bindings = new Dictionary<string, Binding>();
            // Reset puts the iterator before the first binding, so MoveNext has to be called
            // before Key and Current are read.
            var it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
                bindings[it.Key.Name] = (Binding)it.Current;
            // Not the other enabled rows such as "Voltage Drop".
            Assert.Equal(new[] { "Line Name", "LineId", "VELVEREN_RAL_CODE" }, bindings.Keys.OrderBy(n => n, StringComparer.Ordinal));
            Binding binding = bindings[ral.Name];
            foreach (BuiltInCategory category in new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting })
                Assert.True(((InstanceBinding)binding).Categories.Contains(Category.GetCategory(doc, category)));
        }
    }
}
