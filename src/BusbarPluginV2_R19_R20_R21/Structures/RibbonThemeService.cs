using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Structures
{
	#region Summary
	// Service that handles WPF icon URL and theme selection logic for ribbon buttons,
	// centralizing theme management and icon loading for the plugin's UI theme system.
	#endregion Summary
	#region Functions
	public static class RibbonThemeService
	{
		/// <summary>
		/// Returns (small, large). Large is always null for stacked buttons that show text. A null
		/// slot tells the caller to keep the button's current image.
		/// </summary>
		public static (System.Windows.Media.ImageSource small, System.Windows.Media.ImageSource large)
			BuildImages(string buttonPicture, bool isStacked, bool iconOnly)
		{
			// Pick the URL that matches the active theme.
			string url = ThemeContext.ToThemedIconUrl(buttonPicture);
			// No usable URL gives (null, null), so the caller leaves both images untouched.
			if (string.IsNullOrEmpty(url))
				return (null, null);

			// Stacked iconOnly: provide a pair of icons sized to each canvas.
			if (isStacked && iconOnly)
			{
				var small = ImageHelper.LoadImageFromUrlPadded(url, 16, 16);
				var large = ImageHelper.LoadImageFromUrlPadded(url, 32, 24);
				return (
					small ?? BuildLightFallback(buttonPicture, 16, 16),
					large ?? BuildLightFallback(buttonPicture, 32, 24)
				);
			}

			// Non-stacked / stacked-with-text path.
			// Stacked slots are fixed at 16x12, non-stacked stays 32x26.
			System.Windows.Media.ImageSource btnSmall = ImageHelper.LoadImageFromUrlPadded(url, 16, 12);
			System.Windows.Media.ImageSource btnLarge = isStacked ? null : ImageHelper.LoadImageFromUrlPadded(url, 32, 26);

			return (
				btnSmall  ?? BuildLightFallback(buttonPicture, 16, 12),
				isStacked ? null : (btnLarge ?? BuildLightFallback(buttonPicture, 32, 26))
			);
		}

		/// <summary>
		/// Loads the light-theme icon named by the plugin as a fallback when the dark
		/// URL cannot be fetched. Returns null when there is nothing sensible to fall back to.
		/// </summary>
		private static System.Windows.Media.ImageSource BuildLightFallback(string lightUrl, int canvas, int icon)
		{
			// Only dark theme retries with the plain picture. In light theme a failed load stays
			// null.
			if (!ThemeContext.IsDark || string.IsNullOrEmpty(lightUrl))
				return null;
			return ImageHelper.LoadImageFromUrlPadded(lightUrl, canvas, icon);
		}

		/// <summary>
		/// Reapplies theme-aware images to every button registered in UIContext.ActiveButtons.
		/// Buttons without a matching BusbarInterface are skipped.
		/// </summary>
		public static void ReapplyAllButtonImages()
		{
			// The setter can store null, so fall back to an empty list.
			var interfaces = PluginDataStore.InterfaceButtons ?? new List<BusbarInterface>();

			foreach (var kv in UIContext.ActiveButtons)
			{
				var btn = kv.Value as RibbonButton;
				if (btn == null) continue;

				// If two entries share a ButtonName, the first one wins.
				var iface = interfaces.FirstOrDefault(b => b != null && b.ButtonName == kv.Key);
				if (iface == null || string.IsNullOrEmpty(iface.ButtonPicture)) continue;

				// ToString keeps this independent of the stored type; only the text "1" counts as
				// stacked.
				bool isStacked = iface.IsStackedItem != null && iface.IsStackedItem.ToString() == "1";
				bool iconOnly = iface.IconOnly.GetValueOrDefault();

				var (small, large) = BuildImages(iface.ButtonPicture, isStacked, iconOnly);

				// A button may reject the assignment; each slot is tried separately so one failure
				// does not block the other.
				try { if (small != null) btn.Image = small; } catch { /* exotic button type reject */ }
				try { if (large != null) btn.LargeImage = large; } catch { /* exotic button type reject */ }
			}
		}
	}
	#endregion Functions
}
