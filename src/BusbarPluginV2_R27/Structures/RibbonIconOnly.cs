/*
 * Shows buttons flagged IconOnly in the button data as large buttons without text, on every tab
 * and panel of the ribbon. Only active (Status 1) flagged buttons with a name are collected into a
 * set. ApplyToItem then walks each panel's items and matches them against that set.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using BusbarPluginV2_R27.Models;

namespace BusbarPluginV2_R27.Structures
{
    public static class RibbonIconOnly
    {
        public static void Apply(List<BusbarInterface> buttons)
        {
            if (buttons == null) return;

            HashSet<string> iconOnlyNames = new HashSet<string>(
                buttons.Where(b => b != null && b.IconOnly == true && b.Status == 1 && !string.IsNullOrEmpty(b.ButtonName))
                       .Select(b => b.ButtonName));

            if (iconOnlyNames.Count == 0) return;

            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;

            foreach (RibbonTab tab in ribbon.Tabs)
            {
                foreach (RibbonPanel panel in tab.Panels)
                {
                    foreach (RibbonItem item in panel.Source.Items)
                        ApplyToItem(item, iconOnlyNames);
                }
            }
        }

        private static void ApplyToItem(RibbonItem item, HashSet<string> iconOnlyNames)
        {
            if (item == null) return;

            // A row panel is only a container, so just its children are matched, never the row
            // itself.
            if (item is RibbonRowPanel rowPanel)
            {
                foreach (RibbonItem child in rowPanel.Items)
                    ApplyToItem(child, iconOnlyNames);
                return;
            }

            string id = item.Id;
            if (string.IsNullOrEmpty(id)) return;

            // Example: the Id "tab%panel%Export" gives "Export"; an Id with no '%' is used whole.
            int pctIdx = id.LastIndexOf('%');
            string buttonName = pctIdx >= 0 ? id.Substring(pctIdx + 1) : id;

            if (!iconOnlyNames.Contains(buttonName)) return;

            if (item is RibbonButton btn)
            {
                // Each setting is tried on its own, so if one fails the other is still applied.
                try { btn.Size = RibbonItemSize.Large; } catch { }
                try { btn.ShowText = false; } catch { }
            }
            else
            {
                try { item.ShowText = false; } catch { }
            }
        }
    }
}
