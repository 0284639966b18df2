/*
 * Collects the names of configured buttons that are icon-only and have Status 1, then walks every
 * tab and panel of the live ribbon and hides the label of each matching item. Apply builds the
 * name set and drives the walk, while ApplyToItem recurses into row panels and matches each item
 * by the part of its id after the last '%'. Nothing changes when the list is null, no name
 * qualifies, or no ribbon exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Structures
{
    /// <summary>
    /// Hides the text of ribbon buttons that are marked as icon-only in the
    /// active button configuration.
    /// </summary>
    public static class RibbonIconOnly
    {
        public static void Apply(List<BusbarInterface> buttons)
        {
            if (buttons == null) return;

            // The set removes duplicate names and gives fast lookups for each ribbon item.
            var iconOnlyNames = new HashSet<string>(
                buttons
                    .Where(b => b != null && b.IconOnly == true && b.Status == 1
                                && !string.IsNullOrEmpty(b.ButtonName))
                    .Select(b => b.ButtonName));

            if (iconOnlyNames.Count == 0) return;

            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;

            foreach (RibbonTab tab in ribbon.Tabs)
            {
                foreach (RibbonPanel panel in tab.Panels)
                {
                    foreach (RibbonItem item in panel.Source.Items)
                    {
                        ApplyToItem(item, iconOnlyNames);
                    }
                }
            }
        }

        private static void ApplyToItem(RibbonItem item, HashSet<string> iconOnlyNames)
        {
            if (item == null) return;

            // Row panels are not matched themselves; only their nested items are checked.
            if (item is RibbonRowPanel row)
            {
                foreach (RibbonItem child in row.Items)
                    ApplyToItem(child, iconOnlyNames);
                return;
            }

            // Button id is typically "<panelDesignId>%<buttonName>". Match on the
            // trailing segment.
            string id = item.Id;
            if (string.IsNullOrEmpty(id)) return;

            int sep = id.LastIndexOf('%');
            // For example, "Tools%Export" gives "Export", and an id with no '%' is used whole.
            string key = sep >= 0 ? id.Substring(sep + 1) : id;

            if (!iconOnlyNames.Contains(key)) return;

            if (item is RibbonButton button)
            {
                // A button is set to Large size before its text is hidden. Each setter sits in its
                // own try block, so a failure in one still lets the other run.
                try { button.Size = RibbonItemSize.Large; } catch { }
                try { button.ShowText = false; } catch { }
            }
            else
            {
                try { item.ShowText = false; } catch { }
            }
        }
    }
}
