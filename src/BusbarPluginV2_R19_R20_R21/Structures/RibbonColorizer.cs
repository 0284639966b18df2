using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using Autodesk.Windows;

namespace BusbarPluginV2_R19_R20_R21.Structures
{
	#region Summary
	// Static utility responsible for applying custom title bar colors to Revit ribbon panels.
	// Handles RGB conversion, SolidColorBrush creation, and orientation-toggle logic.
	#endregion Summary
	#region Functions
	public static class RibbonColorizer
	{
		public static void ColorizePanels(List<BusbarInterfacePanel> panels)
		{
			var ribbon = ComponentManager.Ribbon;
			// Null before the ribbon exists, and then nothing is coloured.
			if (ribbon == null) return;

			bool dark = ThemeContext.IsDark;

			foreach (var pInfo in panels)
			{
				// Choose light-mode or dark-mode colors based on the current theme;
				// fall back to the light color when the dark variant is unset.
				int r = (dark && pInfo.DarkModeColorR.HasValue) ? pInfo.DarkModeColorR.Value : pInfo.ColorR;
				int g = (dark && pInfo.DarkModeColorG.HasValue) ? pInfo.DarkModeColorG.Value : pInfo.ColorG;
				// Each channel falls back independently, so a partly set dark colour mixes dark
				// and light channels. The byte casts wrap values outside 0..255, for example 256
				// becomes 0.
				int b = (dark && pInfo.DarkModeColorB.HasValue) ? pInfo.DarkModeColorB.Value : pInfo.ColorB;

				// 0,0,0 means "no colour": the panel's title bar is left uncolourized.
				SolidColorBrush brush = (r == 0 && g == 0 && b == 0)
					? null
					: new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));

				var tabInfo = PluginDataStore.InterfaceTabInfos.FirstOrDefault(t => t.Id == pInfo.TabId);
				if (tabInfo == null || string.IsNullOrEmpty(tabInfo.Name)) continue;

				foreach (var tab in ribbon.Tabs)
				{
					if (tab.Name != tabInfo.Name) continue;

					foreach (RibbonPanel p in tab.Panels)
					{
						if (p.Source.Name == pInfo.Name || p.Source.Title == pInfo.Name)
						{
							// A null brush also clears any colour set on an earlier call.
							p.CustomPanelTitleBarBackground = brush;
							// Orientation toggling is only switched on here and never switched
							// back off.
							if (brush != null) p.CanToggleOrientation = true;
						}
					}
				}
			}
		}
	}
	#endregion Functions
}
