/*
 * Exercises the add-in's server jobs against the shared plug-in server: the startup data load,
 * shortcut keys, error and usage logs, login and saved session, projects and line contents,
 * messages, update checks and install verification, family parameter upload and family file
 * caching. Most tests call PluginServerHost.Loaded and then inspect PluginDataStore or the logs
 * the server recorded. Tests that change shared state (failing lists, culture, current user,
 * active project) restore it in finally. Private members of UpdateInstaller and
 * UploadProductParameters are reached by reflection, so renaming them breaks these tests only at
 * run time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2.Tests.Support;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>Jobs that talk to the plug-in API, its logs, the family host and the update feed (stand-in server).</summary>
    [Collection("PluginServer")]
    public class ServerJobsTests
    {
        /// <summary>
        /// The one account used for signing in, fetching the plug-in user and saving a session.
        /// </summary>
        private const string Designer = "designer@demo-engineering.example";

        /// <summary>
        /// Polls up to 50 times at 100 ms (about 5 s) and re-checks once more, so a condition that
        /// turns true during the last sleep still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void StartupLoad_FillsStore_OnlyTolerantListsMayFail()
        {
            var server = PluginServerHost.Server;
            // The load needs a Revit year; ??= keeps a year that was already set.
            RevitContext.Revit_Version ??= "2021";
            try
            {
                // The flag is cleared first, so a true value afterwards can only come from the
                // second load.
                PluginDataStore.IsDataLoaded = false;
                server.FailingLists.Add("reduction-table");
                // A failing reduction-table list aborts the whole load and leaves the store marked
                // unloaded.
                Assert.ThrowsAny<Exception>(() => new ApiService().LoadAllDataToMemoryAsync().GetAwaiter().GetResult());
                Assert.False(PluginDataStore.IsDataLoaded);

                server.FailingLists.Clear();
                // These two lists are tolerated when they fail: the load completes and the
                // compatibility list stays empty.
                server.FailingLists.Add("products-group-compatibility");
                server.FailingLists.Add("main-product-recommended-supports");
                new ApiService().LoadAllDataToMemoryAsync().GetAwaiter().GetResult();
            }
            finally { server.FailingLists.Clear(); }

            Assert.True(PluginDataStore.IsDataLoaded);
            Assert.Equal("VELVEREN Busbar V2", PluginDataStore.CurrentPluginInfo.TabName);
            Assert.Equal(7, PluginDataStore.MainProductGroups.Count);
            Assert.Contains(PluginDataStore.InterfaceButtons, b => b.ButtonCs == "EditBusbarModules" && b.ShortcutKey == "QE1");
            Assert.Empty(PluginDataStore.ProductsGroupCompatibility);
            // The integration configuration passed validation: parameter names resolve through it.
            Assert.Equal("Product Code", ParameterNames.ProductCode);
        }

        [Fact]
        public void ShortcutKeysFromServer_WrittenToShortcutFile()
        {
            PluginServerHost.Loaded();
            // A random version gives a private settings folder, so a real installed version's
            // shortcut file is never touched; the folder is deleted in finally.
            string version = "shortcuts-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Autodesk Revit " + version);
            string file = Path.Combine(dir, "KeyboardShortcuts.xml");
            Directory.CreateDirectory(dir);
            try
            {
                // Twenty-five unrelated shortcuts are written first; the service must locate or
                // add its own item among them.
                new XElement("Shortcuts", Enumerable.Range(1, 25).Select(i => new XElement("ShortcutItem",
                    new XAttribute("CommandName", "Command " + i), new XAttribute("CommandId", "ID_COMMAND_" + i), new XAttribute("Shortcuts", "K" + i)))).Save(file);
                // The ribbon item as the add-in registers it from the same server data.
                var ui = new UIControlledApplication(new Application());
                ui.CreateRibbonTab("VELVEREN Busbar V2");
                ui.CreateRibbonPanel("VELVEREN Busbar V2", "Modify").AddItem(new PushButtonData("editModules_btn", "Edit Modules",
                    typeof(ApiService).Assembly.Location, "BusbarPluginV2_R19_R20_R21.Commands.EditBusbarModules"));

                RevitShortcutService.Apply(version);

                // The command id has the form CustomCtrl_%CustomCtrl_%tab%panel%button, and its
                // shortcut comes from the server's QE1 for EditBusbarModules.
                var item = XDocument.Load(file).Root.Elements("ShortcutItem")
                    .Single(i => (string)i.Attribute("CommandId") == "CustomCtrl_%CustomCtrl_%VELVEREN Busbar V2%Modify%editModules_btn");
                Assert.Equal("QE1", (string)item.Attribute("Shortcuts"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ErrorReport_ReachesPluginLogs()
        {
            var server = PluginServerHost.Server;
            var result = ApiService.ReportPluginErrorAsync(new PluginErrorReportRequest
            {
                UserId = 1, PluginId = 1, ErrorType = "InvalidOperationException", ErrorCode = "BBP-ROUTE-001",
                Message = "Route could not be drawn", MethodName = "DrawRoute", Timestamp = DateTime.UtcNow
            }).GetAwaiter().GetResult();

            Assert.True(result.Success, result.Response);
            // Only the newest report-error log is checked, so reports sent by earlier runs do not
            // matter.
            Assert.Equal("BBP-ROUTE-001", (string)server.LogsOf("report-error").Last()["ErrorCode"]);
        }

        [Fact]
        public void UsageLogs_SentOnlyWithUserAndActiveProject()
        {
            var server = PluginServerHost.Loaded();
            var button = PluginDataStore.InterfaceButtons.First(b => b.ButtonCs == "RotateBusbarLine");
            // Counts taken up front make the later checks look only at logs sent during this test.
            int clicks = server.LogsOf("click").Count, inserts = server.LogsOf("insert").Count;
            try
            {
                // Three clicks: without a user (project set), with a user but no project, and with
                // both. Only the last should be sent.
                PluginDataStore.PluginUserInfo = null;
                ActiveProjectContext.SetActiveProject(7, "Tower A");
                UsageLogService.LogClick(button);
                PluginDataStore.PluginUserInfo = new ApiService().GetPluginUserAsync(Designer).GetAwaiter().GetResult();
                ActiveProjectContext.ClearActiveProject();
                UsageLogService.LogClick(button);

                ActiveProjectContext.SetActiveProject(7, "Tower A");
                UsageLogService.LogClick(button);
                // The insert is sent with the user and project that are set at this point.
                UsageLogService.LogInsert(PluginDataStore.Products.First(p => p.Id == 1));

                Assert.True(WaitFor(() => server.LogsOf("click").Count > clicks && server.LogsOf("insert").Count > inserts));
                // The extra 300 ms lets any wrongly sent click arrive before Single checks that
                // only one was sent.
                Thread.Sleep(300);
                var sent = server.LogsOf("click").Skip(clicks).ToList();
                Assert.Single(sent);
                Assert.Equal(7, (int)sent[0]["ProjectId"]);
                Assert.Equal(1, (int)server.LogsOf("insert").Last()["ProductId"]);
            }
            finally
            {
                ActiveProjectContext.ClearActiveProject();
                PluginDataStore.PluginUserInfo = null;
            }
        }

        [Fact]
        public void Login_WrongPassword_BlockedDomain_SavedSession()
        {
            PluginServerHost.Loaded();
            var api = new ApiService();
            // Passwords are case-sensitive: changing only the first letter's case gives
            // WrongPassword.
            Assert.Equal("Successful", api.LoginAsync(Designer, "Busbar-2021").GetAwaiter().GetResult().Status);
            Assert.Equal("WrongPassword", api.LoginAsync(Designer, "busbar-2021").GetAwaiter().GetResult().Status);
            Assert.True(api.GetPluginUserAsync(Designer).GetAwaiter().GetResult().SapAuthority);
            // The server knows this free-mail account; the add-in refuses it before signing in.
            Assert.NotNull(api.GetPluginUserAsync("freelancer@gmail.com").GetAwaiter().GetResult());
            Assert.True(EmailAccessPolicy.IsBlocked("freelancer@gmail.com"));

            // Folders must exist before the session file is written. The session is cleared in
            // finally so it cannot sign in later runs.
            StorageService.InitializeFolders();
            StorageService.SaveUserSession(Designer, "Busbar-2021");
            try { Assert.Equal((true, Designer, "Busbar-2021"), StorageService.ReadUserSession()); }
            finally { StorageService.ClearUserSession(); }
        }

        [Fact]
        public void Project_AddedUpdatedListedDeleted()
        {
            PluginServerHost.Loaded();
            var api = new ApiService();
            var project = api.AddPluginProjectAsync(new PluginProject
            {
                ProjectName = "Tower A", ProjectNumber = 101, ProjectCoordinator = "Deniz", ProjectSectorId = 1,
                ProjectDescription = "Riser busbars", ProjectCityId = 1, ProjectCountryId = 1, PluginId = 1, BimUserId = 1
            }).GetAwaiter().GetResult();
            // The id returned on add is what the update, list and delete calls use.
            project.ProjectName = "Tower A (rev 2)";
            Assert.True(api.UpdatePluginProjectAsync(project).GetAwaiter().GetResult());

            // Loading replaces PluginDataStore.PluginProjects, so the checks see the server's
            // current list.
            api.LoadPluginProjectsAsync(1, 1).GetAwaiter().GetResult();
            Assert.Contains(PluginDataStore.PluginProjects, p => p.Id == project.Id && p.ProjectName == "Tower A (rev 2)");

            Assert.True(api.DeletePluginProjectAsync(project.Id).GetAwaiter().GetResult());
            api.LoadPluginProjectsAsync(1, 1).GetAwaiter().GetResult();
            Assert.DoesNotContain(PluginDataStore.PluginProjects, p => p.Id == project.Id);
        }

        [Fact]
        public void LineContents_SavedAndDeleted()
        {
            var server = PluginServerHost.Loaded();
            // Two lines of the shipped straight: L1 of two connected modules, L2 of one.
            var doc = StandInDocuments.NewProject(out _);
            var symbol = StandInDocuments.LoadSymbol(doc, File.ReadAllText(Path.Combine(server.DataDir, "families", "KXII_Straight.json")));
            // The second module starts 9.84252 ft along, the straight's length, so its end meets
            // the first. The third, at 30 ft, stands alone and forms line L2.
            var modules = new[] { 0, 9.84252, 30 }.Select(x => StandInDocuments.Place(doc, symbol, new XYZ(x, 0, 0))).ToList();
            StandInDocuments.ConnectNearest(modules[0], modules[1]);
            StandInDocuments.InTransaction(doc, () =>
            {
                for (int i = 0; i < 3; i++)
                {
                    modules[i].LookupParameter("LineId").Set(i < 2 ? "Line-1" : "Line-2");
                    modules[i].LookupParameter("Line Name").Set(i < 2 ? "L1" : "L2");
                }
                // True lets the helper commit the transaction.
                return true;
            });

            // What OpenSavedProjectsForm extracts, saved as the form's Save does.
            var api = new ApiService();
            int projectId = api.AddPluginProjectAsync(new PluginProject { ProjectName = "Plant B", PluginId = 1, BimUserId = 1 }).GetAwaiter().GetResult().Id;
            // ExtractLines gives one entry per line name, so L1 and L2 become two saved contents.
            var saved = api.AddProjectContentsAsync(BusbarLineSerializer.ExtractLines(doc)
                .Select(l => new AddProjectContentDto { ProjectId = projectId, LineName = l.Key, LineContent = l.Value }).ToList()).GetAwaiter().GetResult();
            Assert.Equal(2, saved.Count);
            var stored = api.GetProjectContentsAsync(projectId).GetAwaiter().GetResult();
            // L1's stored content deserializes back to its two modules.
            Assert.Equal(2, BusbarLineSerializer.Deserialize(stored.Single(c => c.LineName == "L1").LineContent).Count);

            // Deleting one content leaves only L2, and deleting by project then removes the rest.
            Assert.True(api.DeleteProjectContentAsync(saved.Single(c => c.LineName == "L1").Id).GetAwaiter().GetResult());
            Assert.Equal("L2", api.GetProjectContentsAsync(projectId).GetAwaiter().GetResult().Single().LineName);
            Assert.True(api.DeleteProjectContentsAsync(projectId).GetAwaiter().GetResult());
            Assert.Empty(api.GetProjectContentsAsync(projectId).GetAwaiter().GetResult());
        }

        [Fact]
        public void MessageSent_HistoryReloaded()
        {
            PluginServerHost.Loaded();
            var api = new ApiService();
            // The message is then looked for by subject and user in the reloaded history.
            Assert.True(api.SendUserMessageAsync(2, 1, "Elbow sizes", "Which elbow fits a 150 mm offset?").GetAwaiter().GetResult());
            api.LoadUserMessagesAsync(2).GetAwaiter().GetResult();
            Assert.Contains(PluginDataStore.UserMessages, m => m.Subject == "Elbow sizes" && m.BimUserId == 2);
        }

        /// <summary>A release of Busbar_{version}.dll (+ its .addin) on the stand-in feed for the current Revit year.</summary>
        private static string PublishRelease(PluginServer.Server server, byte[] dll, string version = "1.0.0.2")
        {
            // The release folder is named after the current Revit year, which must already be set.
            // The folder is returned so the caller can delete it.
            string release = Path.Combine(server.DataDir, "updates", RevitContext.Revit_Version);
            Directory.CreateDirectory(release);
            File.WriteAllBytes(Path.Combine(release, "Busbar_" + version + ".dll"), dll);
            File.WriteAllText(Path.Combine(release, "BusbarPlugin.addin"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><RevitAddIns><AddIn Type=\"Application\"><Name>VELVEREN Busbar V2</Name>" +
                "<Assembly>VELVEREN Busbar V2\\Busbar_" + version + ".dll</Assembly><AddInId>d57d26f0-89be-4ae9-83af-c0814136cee9</AddInId>" +
                "<FullClassName>BusbarPluginV2_R19_R20_R21.App</FullClassName><VendorId>VELVEREN</VendorId></AddIn></RevitAddIns>");
            return release;
        }

        [Fact]
        public void UpdateCheck_FindsNewerVersion()
        {
            var server = PluginServerHost.Loaded();
            // The version label (ProductVersion) is the server's AssemblyVersion: no update is due.
            VersionService.CheckVersion();
            Assert.False(VersionService.IsUpdateNecessary, VersionService.CurrentVersion);
            // A release older than the running 1.0.0.1 is never offered.
            string release = PublishRelease(server, new byte[] { 0x4d, 0x5a, 1, 2 }, "1.0.0.0");
            try
            {
                var check = UpdateService.CheckAsync().GetAwaiter().GetResult();
                Assert.Equal("1.0.0.0", check.PublishedVersion);
                Assert.False(check.UpdateAvailable);
            }
            finally { Directory.Delete(release, true); }
            release = PublishRelease(server, new byte[] { 0x4d, 0x5a, 1, 2 });
            try
            {
                var check = UpdateService.CheckAsync().GetAwaiter().GetResult();
                Assert.True(check.UpdateAvailable, check.Error);
                Assert.Equal("1.0.0.2", check.PublishedVersion);
            }
            finally { Directory.Delete(release, true); }
        }

        [Fact]
        public void Install_refuses_a_file_changed_on_the_server_after_the_manifest_was_read()
        {
            var server = PluginServerHost.Loaded();
            string release = PublishRelease(server, new byte[] { 0x4d, 0x5a, 1, 2 });
            try
            {
                // UpdateInstaller.Run's steps: the manifest is read, then each file downloaded and verified
                // (DownloadVerified; Run's own path checks take Windows separators).
                var manifest = UpdateFeed.DownloadManifest(UpdateFeed.DefaultBase, RevitContext.Revit_Version, 10000, CancellationToken.None);
                // The replacement has the same length, so a size check alone would pass; only the
                // checksum can reject it.
                File.WriteAllBytes(Path.Combine(release, "Busbar_1.0.0.2.dll"), new byte[] { 0x4d, 0x5a, 9, 9 });   // same size
                // The private Context is built by reflection and given only the year and feed base
                // that DownloadVerified needs.
                Type context = typeof(UpdateInstaller).GetNestedType("Context", BindingFlags.NonPublic);
                object c = Activator.CreateInstance(context);
                context.GetField("Options").SetValue(c, new UpdateInstallOptions { Year = RevitContext.Revit_Version, FeedBase = UpdateFeed.DefaultBase });

                // Invoke wraps the thrown exception in TargetInvocationException, so the message
                // is read from InnerException.
                var refused = Assert.Throws<TargetInvocationException>(() => typeof(UpdateInstaller)
                    .GetMethod("DownloadVerified", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { c, manifest.PluginAssembly, null }));
                Assert.Contains("Busbar_1.0.0.2.dll: the downloaded file does not match the published checksum.", refused.InnerException.Message);
            }
            finally { Directory.Delete(release, true); }
        }

        // UploadProductParameters.ReadFamilyParameters on the family file at rfa: one row per parameter.
        private static object ReadFamilyParameters(string rfa)
        {
            // The family document is opened only for reading and closed without saving in finally,
            // even when the call throws.
            Document family = new Application().OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(rfa), new OpenOptions());
            try
            {
                return typeof(UploadProductParameters).GetMethod("ReadFamilyParameters", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(new UploadProductParameters(), new object[] { family });
            }
            finally { family.Close(false); }
        }

        [Fact]
        public void ProductParametersSynced()   // OnExecute names VELVERENDialog: its per-product steps
        {
            PluginServerHost.Loaded();
            var product = PluginDataStore.Products.First(p => p.Id == 1);
            string rfa = Path.Combine(Path.GetTempPath(), "busbar-upload-" + Guid.NewGuid().ToString("N"), "KXII_Straight.rfa");
            try
            {
                // EnsureOnDisk fetches the product's family file from the server into the temp
                // path.
                Assert.True(FamilyFileResolver.EnsureOnDisk(product, rfa, out string error), error);
                object parameters = ReadFamilyParameters(rfa);
                // The private request type is filled by reflection and sent as JSON, the same way
                // the upload serializes it.
                object request = Activator.CreateInstance(typeof(UploadProductParameters).GetNestedType("SyncEnhancedRequest", BindingFlags.NonPublic));
                request.GetType().GetProperty("ProductId").SetValue(request, product.Id);
                request.GetType().GetProperty("Parameters").SetValue(request, parameters);

                Assert.True(new ApiService().SyncProductParametersAsync(Newtonsoft.Json.JsonConvert.SerializeObject(request)).GetAwaiter().GetResult());
                var rows = Newtonsoft.Json.Linq.JArray.FromObject(parameters);
                Assert.Contains(rows, p => (string)p["Name"] == "Product Code" && (string)p["DefaultValue"] == "1200101" && (bool)p["IsEditable"]);
                // A length goes in the family's display unit: A custom is 9.84252 ft.
                Assert.Contains(rows, p => (string)p["Name"] == "A custom" && (string)p["DefaultValue"] == "3000.000096");
            }
            finally { Directory.Delete(Path.GetDirectoryName(rfa), true); }
        }

        [Fact]
        public void Lengths_go_with_a_period_under_a_comma_culture()
        {
            PluginServerHost.Loaded();
            var product = PluginDataStore.Products.First(p => p.Id == 1);
            string rfa = Path.Combine(Path.GetTempPath(), "busbar-upload-" + Guid.NewGuid().ToString("N"), "KXII_Straight.rfa");
            var culture = CultureInfo.CurrentCulture;
            try
            {
                Assert.True(FamilyFileResolver.EnsureOnDisk(product, rfa, out string error), error);
                // The culture changes after the download and before reading, so only the
                // formatting of values is under test.
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                var rows = Newtonsoft.Json.Linq.JArray.FromObject(ReadFamilyParameters(rfa));
                Assert.Contains(rows, p => (string)p["Name"] == "A custom" && (string)p["DefaultValue"] == "3000.000096");
            }
            finally { CultureInfo.CurrentCulture = culture; Directory.Delete(Path.GetDirectoryName(rfa), true); }
        }

        [Fact]
        public void Parameter_bounds_become_its_min_and_max_not_rows_of_their_own()
        {
            // No shipped family has bounds: a family file in the stand-in's format with "Length" and its two.
            string rfa = Path.Combine(Path.GetTempPath(), "busbar-bounds-" + Guid.NewGuid().ToString("N") + ".rfa");
            // "Length min" and "Length MAX" differ in case, which tests that the bound suffixes
            // are matched regardless of case.
            File.WriteAllText(rfa, "{\"FamilyName\":\"Bounds\",\"Category\":\"OST_DuctFitting\",\"Parameters\":[" + string.Join(",",
                new[] { ("Length", "1000"), ("Length min", "500"), ("Length MAX", "3000") }.Select(p =>
                    "{\"Name\":\"" + p.Item1 + "\",\"StorageType\":\"String\",\"IsInstance\":true,\"Value\":\"" + p.Item2 + "\"}")) +
                "],\"Types\":[{\"Name\":\"Standard\",\"Parameters\":{}}],\"Connectors\":[],\"Faces\":[]}");
            try
            {
                // The two bounds fold into the Length row as MinValue and MaxValue, leaving a
                // single row.
                var row = Assert.Single(Newtonsoft.Json.Linq.JArray.FromObject(ReadFamilyParameters(rfa)));
                Assert.Equal(("Length", "1000", "500", "3000"), ((string)row["Name"], (string)row["DefaultValue"], (string)row["MinValue"], (string)row["MaxValue"]));
            }
            finally { File.Delete(rfa); }
        }

        [Fact]
        public void FamilyZip_DownloadedCached_ReloadedOnlyWhenServerCopyNewer()
        {
            var server = PluginServerHost.Loaded();
            var product = PluginDataStore.Products.First(p => p.Id == 1);
            string rfa = Path.Combine(Path.GetTempPath(), "busbar-families-" + Guid.NewGuid().ToString("N"), "KXII_Straight.rfa");
            string source = Path.Combine(server.DataDir, "families", "KXII_Straight.json");
            try
            {
                Assert.True(FamilyFileResolver.EnsureOnDisk(product, rfa, out string error), error);
                Assert.Contains("\"FamilyName\":\"KXII_Straight\"", File.ReadAllText(rfa));
                // A freshly downloaded file is not stale.
                Assert.False(FamilyFileResolver.IsStale(rfa, product));

                var newer = DateTime.UtcNow.AddHours(1);
                // Moving the server copy's write time an hour ahead makes the local copy stale and
                // forces a fresh download.
                File.SetLastWriteTimeUtc(source, newer);
                Assert.True(FamilyFileResolver.IsStale(rfa, product));
                Assert.True(FamilyFileResolver.EnsureOnDisk(product, rfa, out error), error);
                // The local file takes the server copy's time truncated to whole seconds: the
                // ticks below one second are subtracted before comparing.
                Assert.Equal(newer.AddTicks(-(newer.Ticks % TimeSpan.TicksPerSecond)), File.GetLastWriteTimeUtc(rfa));
            }
            finally { Directory.Delete(Path.GetDirectoryName(rfa), true); }
        }
    }
}
