using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models.Enums;
using BusbarPluginV2_R19_R20_R21.Services;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// The server's ribbon data through RibbonManager's authority filter (UIContext.IsAuthorityButtonAllowed).
    /// RibbonManager.CreatePushButtonData also sets images (WPF), so its ButtonCs rule is applied here as written
    /// there: "N.Commands." + ButtonCs.Trim(), N being App's namespace; Revit resolves it only at click time.
    /// </summary>
    [Collection("PluginServer")]
    public class RibbonTests
    {
        // The push buttons CreateUI would build for this user (null: logged out), with their command classes.
        private static Dictionary<string, string> PushButtonsFor(string email)
        {
            PluginServerHost.Loaded();
            var user = email == null ? null : new ApiService().GetPluginUserAsync(email).GetAwaiter().GetResult();
            // As login sets it.
            PluginDataStore.PluginUserInfo = user;
            UserContext.Email = user?.Email;
            UserContext.IsLoggedIn = user != null;
            try
            {
                return PluginDataStore.InterfaceButtons
                    .Where(b => b.Status == 1 && b.ButtonConstructor == UI_RibbonItemType.PushButtonData && UIContext.IsAuthorityButtonAllowed(b))
                    .ToDictionary(b => b.ButtonName, b => typeof(App).Namespace + ".Commands." + b.ButtonCs.Trim());
            }
            finally
            {
                PluginDataStore.PluginUserInfo = null;
                UserContext.Email = null;
                UserContext.IsLoggedIn = false;
            }
        }

        [Fact]
        public void Every_push_button_of_the_server_ribbon_runs_a_public_command()
        {
            var buttons = PushButtonsFor("designer@demo-engineering.example");
            var unresolved = buttons.Where(b =>
            {
                Type t = typeof(App).Assembly.GetType(b.Value);
                return t == null || !t.IsPublic || t.IsAbstract || !typeof(IExternalCommand).IsAssignableFrom(t);
            }).Select(b => b.Key + " -> " + b.Value);

            Assert.True(buttons.Count > 40, "ribbon data has " + buttons.Count + " push buttons");
            Assert.Empty(unresolved);
        }

        [Fact]
        public void EasyBusbar_import_button_only_for_a_signed_in_user_with_HasEasyBusbarAuthority()
        {
            Assert.Contains("easyBusbarBtn", PushButtonsFor("designer@demo-engineering.example").Keys);
            Assert.DoesNotContain("easyBusbarBtn", PushButtonsFor("viewer@demo-engineering.example").Keys);
            Assert.DoesNotContain("easyBusbarBtn", PushButtonsFor(null).Keys);
        }
    }
}
