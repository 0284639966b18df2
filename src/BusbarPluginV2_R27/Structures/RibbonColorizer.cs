/*
 * Colors the title bar of each ribbon panel that matches a panel setting. The panel is found by
 * looking up the setting's TabId in the data store to get a tab name, then matching the panel's
 * Source Name or Title to the setting's name. In dark mode the dark channel values are used where
 * they are set.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;

namespace BusbarPluginV2_R27.Structures
{
    public static class RibbonColorizer
    {
        public static void ColorizePanels(List<BusbarInterfacePanel> panels)
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;

            bool dark = ThemeContext.IsDark;
            foreach (BusbarInterfacePanel pInfo in panels)
            {
                // Each channel falls back to its light value on its own when the dark value is
                // null, so a partly set dark color mixes dark and light channels.
                int r = dark && pInfo.DarkModeColorR.HasValue ? pInfo.DarkModeColorR.Value : pInfo.ColorR;
                int g = dark && pInfo.DarkModeColorG.HasValue ? pInfo.DarkModeColorG.Value : pInfo.ColorG;
                int b = dark && pInfo.DarkModeColorB.HasValue ? pInfo.DarkModeColorB.Value : pInfo.ColorB;

                // Pure black (0, 0, 0) means "no color", so the title bar background becomes null
                // instead of a black brush.
                System.Windows.Media.SolidColorBrush bg = (r == 0 && g == 0 && b == 0) ? null
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));

                string tabName = PluginDataStore.InterfaceTabInfos.FirstOrDefault(
                    t => t.Id == pInfo.TabId)?.Name;
                if (string.IsNullOrEmpty(tabName)) continue;

                foreach (RibbonTab tab in ribbon.Tabs.Where(t => t.Name == tabName))
                    foreach (RibbonPanel panel in tab.Panels)
                    {
                        if (panel.Source.Name != pInfo.Name && panel.Source.Title != pInfo.Name)
                            continue;

                        // This is assigned even when null, so a panel whose color changed to black
                        // loses the color it had before.
                        panel.CustomPanelTitleBarBackground = bg;

                        if (bg != null)
                            panel.CanToggleOrientation = true;
                    }
            }
        }
    }
}
