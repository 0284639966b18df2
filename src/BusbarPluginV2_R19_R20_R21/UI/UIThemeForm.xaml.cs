/*
 * Shows a light/dark theme choice seeded from ThemeContext and keeps the pick in _dark until Apply
 * stores it and repaints ribbon images, banners and panel colors.
 */
using System.Windows;
using System.Windows.Controls;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Structures;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class UIThemeForm : Window
    {
        private bool _dark;

        public UIThemeForm()
        {
            InitializeComponent();
            _dark = ThemeContext.IsDark;
            if (_dark) darkChoice.IsChecked = true; else lightChoice.IsChecked = true;
        }

        private void ThemeChoice_Changed(object sender, RoutedEventArgs e)
        {
            // The null check covers the handler firing while InitializeComponent is still creating
            // the controls.
            if (darkChoice != null) _dark = darkChoice.IsChecked == true;
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // The theme is set first so the repaint calls below read the new value.
            ThemeContext.Set(_dark ? UiTheme.Dark : UiTheme.Light);
            RibbonThemeService.ReapplyAllButtonImages();
            // Banner and color failures are swallowed, so the dialog still closes with the theme
            // already changed.
            try { RibbonBanner.ApplyBanners(PluginDataStore.InterfacePanels); } catch { }
            try { RibbonColorizer.ColorizePanels(PluginDataStore.InterfacePanels); } catch { }
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
