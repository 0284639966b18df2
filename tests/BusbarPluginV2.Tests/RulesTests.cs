/*
 * Checks rules that need no document or server: loose matching of combination values, choosing a
 * product group's GIF, and parsing the update manifest. Manifest wraps a file list and a list of
 * years into manifest JSON, and Hash is a well-formed sha256 and size fragment. The manifest
 * theory substitutes Hash for the placeholder H in each case.
 */
using System.IO;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Services;
using Xunit;

namespace BusbarPluginV2.Tests
{
    /// <summary>Rules the jobs rest on: combination matching (creating and selecting a combination, browsing, customising and placing modules), the combination form's product-group GIF and
    /// update-manifest validation (updating the plug-in).</summary>
    public class RulesTests
    {
        [Fact]
        public void Combination_values_match_loosely_but_blanks_never_match()
        {
            // With the protection flag, case and spaces are ignored, but a bare "54" does not
            // match "IP54". "2,5" matches "2.5000001", so a comma counts as a decimal point and a
            // tiny difference is tolerated.
            Assert.True(CombinationValueMatcher.Matches("IP54", "ip 54", protection: true));
            Assert.False(CombinationValueMatcher.Matches("IP54", "54"));
            Assert.True(CombinationValueMatcher.Matches("2,5", "2.5000001"));
            // Two blank values still do not match, so an empty field can never select a
            // combination.
            Assert.False(CombinationValueMatcher.Matches("", ""));
            Assert.False(CombinationValueMatcher.TryNumber("NaN", out _));
            // The candidate is trimmed and compared numerically, so " 1600.0 " finds "1600" at
            // index 1.
            Assert.Equal(1, CombinationValueMatcher.FindIndex(new[] { "1250", "1600" }, " 1600.0 "));
            // 0.1 + 0.2 evaluates to 0.30000000000000004 and is formatted as "0.3".
            Assert.Equal("0.3", CombinationValueMatcher.PositiveNumber(0.1 + 0.2));
        }

        [Fact]
        public void Product_group_gif_is_the_longest_key_in_the_catalogue_name()
        {
            // Hyphens are ignored, so "KX-III" reads as KXIII. That name also contains KXII, and
            // the longer key KXIII wins.
            Assert.EndsWith("/KXII.gif", ActiveProductGroupContext.GetProductGifUri("E-LINE KXII"));
            Assert.EndsWith("/KXIII.gif", ActiveProductGroupContext.GetProductGifUri("E-LINE KX-III"));
        }

        /// <summary>
        /// Only the files list and the year list vary; schema and version stay fixed.
        /// </summary>
        private static string Manifest(string files, string years = "[\"2021\"]") =>
            "{\"schemaVersion\":1,\"version\":\"1.0.0.2\",\"revitYears\":" + years + ",\"files\":[" + files + "]}";

        private const string Hash = "\"sha256\":\"" + "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12" + "\",\"size\":3";

        [Fact]
        public void Update_manifest_accepts_one_plugin_dll_and_skips_the_feeds_addin()
        {
            // The .addin entry has no hash and is skipped, leaving two files. Contains matches the
            // path case-insensitively and accepts a backslash separator.
            var m = UpdateManifest.Parse(Manifest("{\"path\":\"Busbar_1.0.0.2.dll\"," + Hash + "},{\"path\":\"lib/x.dll\"," + Hash + "},{\"path\":\"BusbarPlugin.addin\"}"), "2021");
            Assert.Equal("Busbar_1.0.0.2.dll", m.PluginAssembly.RelativePath);
            Assert.Equal(2, m.Files.Count);
            Assert.True(m.Contains("LIB\\X.DLL"));
        }

        [Theory]
        [InlineData("{\"path\":\"../Busbar_2.dll\",H}")]                       // path outside the folder
        [InlineData("{\"path\":\"Busbar_2.dll\",H},{\"path\":\"Busbar_3.dll\",H}")] // two plug-in assemblies
        [InlineData("{\"path\":\"Busbar_2.dll\",H},{\"path\":\"BUSBAR_2.DLL\",H}")] // listed twice
        [InlineData("{\"path\":\"Busbar_2.dll\",\"sha256\":\"xyz\",\"size\":3}")]  // no valid SHA-256
        [InlineData("{\"path\":\".update/Busbar_2.dll\",H}")]                   // the updater's state folder
        public void Update_manifest_refuses_unsafe_or_ambiguous_files(string files)
        {
            // Every H in the data is replaced, which works because none of the listed paths
            // contains a capital H.
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(Manifest(files.Replace("H", Hash)), "2021"));
        }

        [Fact]
        public void Update_manifest_for_another_revit_year_is_refused()
        {
            // The manifest lists only 2022, and parsing for 2021 throws rather than returning an
            // empty manifest.
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(Manifest("{\"path\":\"Busbar_2.dll\"," + Hash + "}", "[\"2022\"]"), "2021"));
        }
    }
}
