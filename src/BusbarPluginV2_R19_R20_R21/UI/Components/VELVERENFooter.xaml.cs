using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BusbarPluginV2_R19_R20_R21.Data;

namespace BusbarPluginV2_R19_R20_R21.UI.Components
{
    /// <summary>
    /// Shared VELVEREN footer — left: "v{version}", middle: 5 social icons, right: privacy link.
    /// Click handling is done via Viewbox wrappers (icon glyph paths do not receive
    /// mouse events directly when the background brush is Transparent).
    /// </summary>
    public partial class VELVERENFooter : UserControl
    {
        public VELVERENFooter()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /* ==================================================================
           Footer version: shows the live PluginInfo version, or nothing when
           it is not available.
           ================================================================== */
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A null PluginInfo or an empty version leaves the label blank rather than showing a
            // lone "v".
            string live = PluginDataStore.CurrentPluginInfo?.AssemblyVersion;
            versionText.Text = !string.IsNullOrEmpty(live) ? "v" + live : string.Empty;
        }

        /* ==================================================================
           Link handlers
           ================================================================== */
        private static void OpenUrl(string url)
        {
            // Every footer link goes through here, so a missing browser or handler is ignored
            // instead of throwing into the host.
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.sample-company.example/protection-personal-data");
        }

        private void LinkedIn_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.linkedin.com/company/sample-company");
        }

        private void Instagram_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.instagram.com/sample_company/");
        }

        private void Twitter_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://x.com/SampleCompany");
        }

        private void Facebook_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.facebook.com/samplecompany");
        }

        private void YouTube_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.youtube.com/samplecompany");
        }
    }
}
