/*
 * Tests the steps that ribbon openers run on a form's result, calling each directly without the
 * form. FamilyFile and Place create and place small families described in JSON. The link test
 * applies view visibility changes, the sync test scans and reloads placed products, and the tag
 * test builds and saves a tag family. The log-out test checks what SignOut clears and how the
 * authority-gated button follows later sign-ins. Static state such as UIContext.ActiveButtons and
 * the signed-in user is put back in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Hanger;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// The ribbon openers' own steps that apply what a form returns (the forms themselves need WPF).
    /// </summary>
    [Collection("PluginServer")]
    public class OpenersTests
    {
        // A family file in the stand-in's format with one type carrying a "Version" type parameter.
        private static string FamilyFile(string familyName, string version)
        {
            // A new GUID in the file name keeps each call from overwriting an earlier family file.
            string path = Path.Combine(Path.GetTempPath(), familyName + "-" + Guid.NewGuid().ToString("N") + ".rfa");
            // The single type, Standard, carries the given text in its Version type parameter; the
            // family has no connectors or faces.
            File.WriteAllText(path, "{\"FamilyName\":\"" + familyName + "\",\"Category\":\"OST_DuctFitting\"," +
                "\"Parameters\":[{\"Name\":\"Version\",\"StorageType\":\"String\",\"IsInstance\":false,\"Value\":\"\"}]," +
                "\"Types\":[{\"Name\":\"Standard\",\"Parameters\":{\"Version\":\"" + version + "\"}}],\"Connectors\":[],\"Faces\":[]}");
            return path;
        }

        private static FamilyInstance Place(Document doc, string rfaPath)
        {
            using (var t = new Transaction(doc, "place"))
            {
                t.Start();
                // The family is loaded, its first type activated and the instance placed in one
                // transaction, which is committed before the instance is returned.
                doc.LoadFamily(rfaPath, out Family family);
                var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
                symbol.Activate();
                FamilyInstance instance = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
                t.Commit();
                return instance;
            }
        }

        [Fact]
        public void Project_links_changes_hide_unhide_and_halftone_only_what_changed()
        {
            Document doc = new Application().NewProjectDocument(null);
            View view;
            using (var t = new Transaction(doc, "view"))
            {
                t.Start();
                // The first 3D view family type gives the isometric view that the changes apply
                // to.
                view = View3D.CreateIsometric(doc, new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .First(v => v.ViewFamily == ViewFamily.ThreeDimensional).Id);
                t.Commit();
            }
            // Any element hides and overrides the same way a RevitLinkInstance does.
            ElementId link = Place(doc, FamilyFile("LinkStandIn", "1")).Id;

            // Only the change with a real view counts; the one with InvalidElementId is not
            // applied, so the result is 1.
            int applied = OpenManageProjectLinksForm.ApplyLinkChanges(doc, new[]
            {
                new LinkViewSettingsChange { LinkId = link, ViewId = view.Id, Visible = false, Halftone = true },
                new LinkViewSettingsChange { LinkId = link, ViewId = ElementId.InvalidElementId, Visible = false },
            });
            Assert.Equal(1, applied);
            Assert.True(doc.GetElement(link).IsHidden(view));
            Assert.True(view.GetElementOverrides(link).Halftone);

            // Visible back on, halftone left as it is.
            OpenManageProjectLinksForm.ApplyLinkChanges(doc, new[] { new LinkViewSettingsChange { LinkId = link, ViewId = view.Id, Visible = true } });
            Assert.False(doc.GetElement(link).IsHidden(view));
            Assert.True(view.GetElementOverrides(link).Halftone);
        }

        [Fact]
        public void Sync_finds_the_used_products_and_their_revision_and_override_reloads_the_family_values()
        {
            PluginServerHost.Loaded();
            Document doc = new Application().NewProjectDocument(null);
            FamilyInstance placed = DataJobsTests.PlaceShipped(doc, "KXII_Straight", XYZ.Zero);
            int id = PluginDataStore.Products.Single(p => p.ProductName == "KXII_Straight").Id;

            var revisions = new Dictionary<int, string>();
            // ScanUsedProducts returns the ids of catalogue products placed in doc and fills
            // revisions by id; here only KXII_Straight is placed, with revision "1".
            ISet<int> ids = OpenSyncBusbarParametersForm.ScanUsedProducts(doc, PluginDataStore.Products, revisions);
            Assert.Equal(new[] { id }, ids.ToArray());
            Assert.Equal("1", revisions[id]);

            // The server's newer revision of the family, reloaded over the placed one.
            int loaded = OpenSyncBusbarParametersForm.ReloadFamilies(doc, new[] { FamilyFile("KXII_Straight", "2.0") }, overwriteParameterValues: true);
            Assert.Equal(1, loaded);
            // The same placed instance now reports the new type value, so the reload updated its
            // symbol in place.
            Assert.Equal("2.0", placed.Symbol.LookupParameter("Version").AsString());
        }
        [Fact]
        public void Tag_creator_saves_a_renamed_copy_with_the_label_parameters_and_loads_it()
        {
            PluginServerHost.Loaded();
            StorageService.InitializeFolders();
            var app = new Application();
            // The project's shared-parameter file, without the catalogue's "Voltage Drop" (not a start-up parameter).
            app.SharedParametersFilename = Path.Combine(Path.GetTempPath(), "tag-sp-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(app.SharedParametersFilename, "");
            // Guid.Parse fails the test if the catalogue row's GUID doesn't parse.
            var guid = Guid.Parse(PluginDataStore.LookupParameters.Single(p => p.Name == "Voltage Drop").Guid);
            Document doc = app.NewProjectDocument(null);
            // The catalogue's tag family (categorisation 4, as the form lists it), downloaded as the opener does.
            var tag = PluginDataStore.Products.Single(p => p.Status == 1 && p.ProductCategorizationId == 4);
            string basePath = OpenSyncBusbarParametersForm.ProductRfaPath(tag);
            Assert.True(FamilyFileResolver.EnsureOnDisk(tag, basePath, out string error), error);
            var labels = new List<TagLabelSpec>
            {
                new TagLabelSpec { ParameterName = "Voltage Drop", ParameterGuid = guid.ToString(), Prefix = "dU: " },
                new TagLabelSpec { ParameterName = "Unknown", ParameterGuid = Guid.NewGuid().ToString() },
            };

            // The tag family is named "Line Tag", saved in a Tags folder beside the base file and
            // loaded into doc; the labels name one parameter by the catalogue GUID and one with a
            // fresh GUID.
            Family family = OpenBusbarTagCreatorForm.CreateTagFamily(app, doc, basePath, "Line Tag", labels);

            Assert.Equal("Line Tag", family.Name);
            string saved = Path.Combine(Path.GetDirectoryName(basePath), "Tags", "Line Tag.rfa");
            Document copy = app.OpenDocumentFile(saved);
            Assert.NotNull(copy.FamilyManager.get_Parameter(guid));
            // The saved copy holds the catalogue GUID's parameter and two family parameters in
            // all; it is closed without saving.
            Assert.Equal(2, copy.FamilyManager.Parameters.Size);
            copy.Close(false);
        }

        [Fact]
        public void LogOut_clears_the_user_the_store_and_the_saved_session()
        {
            // The SAP button as the ribbon registers it from the server data for a user with SapAuthority.
            PluginServerHost.Loaded();
            var ui = new UIControlledApplication(new Application());
            ui.CreateRibbonTab("VELVEREN Busbar V2");
            RibbonItem sap = ui.CreateRibbonPanel("VELVEREN Busbar V2", "Documents").AddItem(new PushButtonData("sapImport_btn", "SAP Quotation",
                typeof(LogOut).Assembly.Location, "BusbarPluginV2_R19_R20_R21.Commands.OpenSapExportForm"));
            // The button goes into UIContext.ActiveButtons so its Visible state can be read after
            // each sign-in and sign-out; finally removes it.
            UIContext.ActiveButtons["sapImport_btn"] = sap;
            // As login leaves it (RibbonManager.AddMissingAuthorityButtons, WPF, ends with RefreshLoginLogoutButtons).
            void SignIn(string email, bool sapAuthority)
            {
                // SignIn fills the user record and UserContext, then refreshes the buttons, so
                // visibility follows the given SapAuthority.
                PluginDataStore.PluginUserInfo = new PluginUser { Email = email, SapAuthority = sapAuthority };
                UserContext.Email = email;
                UserContext.FullName = "User " + email;
                UserContext.IsLoggedIn = true;
                UIContext.RefreshLoginLogoutButtons();
            }
            try
            {
                StorageService.InitializeFolders();
                // A saved session gives SignOut something to clear; afterwards ReadUserSession
                // gives (false, null, null) and the password file is empty.
                StorageService.SaveUserSession("designer@demo-engineering.example", "Busbar-2021");
                SignIn("designer@demo-engineering.example", true);
                PluginDataStore.PluginProjects = new List<PluginProject> { new PluginProject { Id = 5, ProjectName = "Plant A" } };
                // An active project and a project list are set so the test can check that SignOut
                // clears both.
                ActiveProjectContext.SetActiveProject(5, "Plant A");

                LogOut.SignOut();

                Assert.False(UserContext.IsLoggedIn);
                Assert.Null(UserContext.Email);
                Assert.Null(UserContext.FullName);
                Assert.Null(PluginDataStore.PluginUserInfo);
                Assert.Equal((false, null, null), StorageService.ReadUserSession());
                Assert.Empty(File.ReadAllText(StorageService.PassTxtPath));
                Assert.Null(ActiveProjectContext.ActiveProjectId);
                Assert.Empty(PluginDataStore.PluginProjects);
                Assert.False(sap.Visible);

                // A later sign-in without authority neither brings back the old project nor shows
                // the button.
                SignIn("viewer@demo-engineering.example", false);
                Assert.Null(ActiveProjectContext.ActiveProjectId);
                Assert.False(sap.Visible);
                LogOut.SignOut();
                // Signing out and back in with authority shows the button again, so each refresh
                // sets visibility from the current user.
                SignIn("designer@demo-engineering.example", true);
                Assert.True(sap.Visible);
            }
            finally
            {
                // Signing out in finally leaves no user or session behind for later tests in the
                // collection.
                LogOut.SignOut();
                UIContext.ActiveButtons.Remove("sapImport_btn");
            }
        }
    }
}
