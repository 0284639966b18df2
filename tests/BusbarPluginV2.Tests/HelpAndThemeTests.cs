using System;
using System.Linq;
using System.Reflection;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Services;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>
    /// Help links and the UI theme behind sign-in. The commands and UIThemeForm name WPF types; the
    /// tests take their WPF-free parts: the link each command hands to the shell, ThemeContext as the form uses it.
    /// </summary>
    [Collection("PluginServer")]
    public class HelpAndThemeTests
    {
        // Signed in as the login form leaves it; signed out again after the test's body.
        private static void SignedIn(Action body)
        {
            PluginServerHost.Loaded();
            var api = new ApiService();
            Assert.Equal("Successful", api.LoginAsync("designer@demo-engineering.example", "Busbar-2021").GetAwaiter().GetResult().Status);
            PluginDataStore.PluginUserInfo = api.GetPluginUserAsync("designer@demo-engineering.example").GetAwaiter().GetResult();
            UserContext.Email = PluginDataStore.PluginUserInfo.Email;
            UserContext.IsLoggedIn = true;
            try { Assert.True(EmailAccessPolicy.EnsureCurrentUserAllowed()); body(); }
            finally { PluginDataStore.PluginUserInfo = null; UserContext.Email = null; UserContext.IsLoggedIn = false; }
        }

        [Fact]
        public void HelpGuideAndVideo_OpenTheServedFiles() => SignedIn(() =>
        {
            foreach (var (name, file) in new[] { ("Guide", "help/guide.pdf"), ("Video", "help/video.html") })
            {
                // As OpenHelpPdf / OpenHelpVideo pick the link they hand to the shell: the shipped link of that
                // name with the server's address, not the web page or the catalogue.
                string url = PluginDataStore.WebPageLinks?.FirstOrDefault(w =>
                    string.Equals(w.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase))?.Url;
                Assert.Equal(PluginServerHost.Server.BaseUrl + "/files/" + file, url);
            }
        });

        [Fact]
        public void Theme_StoredAndReadBackAtTheNextStart() => SignedIn(() =>
        {
            string icon = PluginDataStore.InterfaceButtons.First(b => !string.IsNullOrEmpty(b.ButtonPicture)).ButtonPicture;
            // ThemeContext keeps the choice in memory too; a new start has only what was stored.
            FieldInfo cached = typeof(ThemeContext).GetField("_theme", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                ThemeContext.Set(UiTheme.Dark);
                cached.SetValue(null, null);
                Assert.True(ThemeContext.IsDark);
                Assert.EndsWith("_dark.png", ThemeContext.ToThemedIconUrl(icon));
            }
            finally { ThemeContext.Set(UiTheme.Light); }
            cached.SetValue(null, null);
            Assert.False(ThemeContext.IsDark);
        });
    }
}
