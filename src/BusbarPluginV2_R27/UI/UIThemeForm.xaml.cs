/*
 * Lets the user pick a fixed light or dark theme, or follow the host's theme. The constructor
 * seeds the radio buttons and the follow checkbox from ThemeContext and RevitThemeWatcher, then
 * runs the checkbox handler so the radio buttons start in the right enabled state. Apply stores
 * the follow flag first, then either asks the watcher to sync or sets the chosen fixed theme and
 * reapplies the ribbon visuals, and closes with DialogResult true; Cancel closes with false.
 */
using System.Windows;
using System.Windows.Controls;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Structures;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// UI Theme dialog: pick Light/Dark, or follow Revit. Applying a fixed theme
    /// reapplies the ribbon button images, banners and panel colours.
    /// </summary>
    public partial class UIThemeForm : Window
    {
        /// <summary>
        /// The chosen fixed theme. It is seeded from ThemeContext, updated by ThemeChoice_Changed
        /// and read only by ApplyBtn_Click.
        /// </summary>
        bool _dark;

        public UIThemeForm()
        {
            InitializeComponent();
            _dark = ThemeContext.IsDark;
            if (_dark) darkChoice.IsChecked = true;
            else lightChoice.IsChecked = true;

            followChk.IsEnabled = RevitThemeWatcher.Supported;
            // The checkbox starts checked only when the watcher is supported, so on unsupported
            // hosts it is both unchecked and disabled.
            followChk.IsChecked = RevitThemeWatcher.Supported && ThemeContext.FollowRevit;
            // Called by hand with null arguments, which the handler ignores, so the radio buttons
            // start greyed out when following is on.
            FollowChk_Changed(null, null);
        }

        private void ThemeChoice_Changed(object sender, RoutedEventArgs e)
        {
            // The null check covers the handler firing during InitializeComponent, before
            // darkChoice has been assigned.
            if (darkChoice != null) _dark = darkChoice.IsChecked == true;
        }

        private void FollowChk_Changed(object sender, RoutedEventArgs e)
        {
            bool follow = followChk.IsChecked == true;
            if (lightChoice == null || darkChoice == null) return;
            lightChoice.IsEnabled = darkChoice.IsEnabled = !follow;
            lightChoice.Opacity = darkChoice.Opacity = follow ? 0.5 : 1.0;
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Supported is checked again so that a follow flag is never stored on a host that
            // cannot follow.
            bool follow = followChk.IsChecked == true && RevitThemeWatcher.Supported;
            ThemeContext.SetFollowRevit(follow);
            if (follow)
            {
                RevitThemeWatcher.SyncNow();
            }
            else
            {
                // Only this fixed-theme branch reapplies button images, banners and panel colours;
                // the follow branch makes none of these calls itself.
                ThemeContext.Set(_dark ? UiTheme.Dark : UiTheme.Light);
                RibbonThemeService.ReapplyAllButtonImages();
                try { RibbonBanner.ApplyBanners(Data.PluginDataStore.InterfacePanels); } catch { }
                try { RibbonColorizer.ColorizePanels(Data.PluginDataStore.InterfacePanels); } catch { }
            }
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
