/*
 * Paints configured image banners on Revit ribbon panels and keeps them fitted. ApplyBanners finds
 * live panels through each record's tab name and panel name, sets an ImageBrush as the panel
 * background, stores settings and brush in Banners, and hides buttons. It hooks the ribbon's
 * LayoutUpdated, so after each layout pass the whole visual tree is walked to set banner panel
 * widths and refit each brush viewport to the element painting it; pre-banner widths are kept in a
 * weak table for restoring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Autodesk.Windows;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.Structures
{
    public static class RibbonBanner
    {
        // Banner settings and brush per ribbon panel.
        private static readonly Dictionary<RibbonPanel, BannerState> Banners =
            new Dictionary<RibbonPanel, BannerState>();

        // Original widths of panel controls, restored when a panel no longer uses a banner width.
        private static readonly ConditionalWeakTable<FrameworkElement, OriginalWidth> Widths =
            new ConditionalWeakTable<FrameworkElement, OriginalWidth>();

        /// <summary>
        /// Pairs a panel's settings with the exact brush set on it; UpdateVisuals finds banner
        /// surfaces by comparing each visual's background with this brush by reference.
        /// </summary>
        private sealed class BannerState
        {
            internal BusbarInterfacePanel Settings;
            internal ImageBrush Brush;
        }

        /// <summary>
        /// A class because ConditionalWeakTable needs reference-type values; an entry disappears
        /// once its element is collected.
        /// </summary>
        private sealed class OriginalWidth
        {
            internal double Value;
        }

        private static RibbonControl observedRibbon;
        /// <summary>
        /// Re-entry guard: setting Width inside the handler can start another layout pass and raise
        /// LayoutUpdated again.
        /// </summary>
        private static bool updating;

        public static void ApplyBanners(List<BusbarInterfacePanel> panels)
        {
            var ribbon = ComponentManager.Ribbon;
            if (panels == null || ribbon == null) return;

            // A new ribbon means existing Banners keys belong to the previous ribbon's panels, so
            // they are cleared and the handler moves to the new ribbon.
            if (observedRibbon != ribbon)
            {
                if (observedRibbon != null)
                    observedRibbon.LayoutUpdated -= OnLayoutUpdated;

                Banners.Clear();
                observedRibbon = ribbon;
                observedRibbon.LayoutUpdated += OnLayoutUpdated;
            }

            foreach (BusbarInterfacePanel info in panels)
            {
                // Entries skipped here or below leave any earlier Banners entry for that panel in
                // place, since Banners is cleared only when the ribbon changes.
                if (string.IsNullOrWhiteSpace(info.BannerImageUrl)) continue;

                // Resolve the themed banner asset first; fall back to the plugin's
                // stored URL on failure.
                var image = ImageHelper.LoadImageFromUrlNative(ThemeContext.ToThemedIconUrl(info.BannerImageUrl))
                            ?? ImageHelper.LoadImageFromUrlNative(info.BannerImageUrl);
                if (image == null) continue;

                var tabInfo = PluginDataStore.InterfaceTabInfos
                    .FirstOrDefault(t => t.Id == info.TabId);
                string tabName = tabInfo != null ? tabInfo.Name : null;
                if (string.IsNullOrEmpty(tabName)) continue;

                foreach (RibbonTab tab in ribbon.Tabs.Where(t => t.Name == tabName))
                {

                    foreach (RibbonPanel panel in tab.Panels)
                    {
                        // A panel matches on either its source Name or Title, so several panels
                        // can take the same banner.
                        if (panel.Source.Name != info.Name && panel.Source.Title != info.Name)
                            continue;

                        // Missing or unparsable settings fall back to Uniform and centered;
                        // viewport units are relative, so UpdateVisuals sets the inset as
                        // fractions of the surface size.
                        var brush = new ImageBrush(image)
                        {
                            Stretch = Parse(info.BannerStretch, Stretch.Uniform),
                            AlignmentX = Parse(info.BannerHorizontalAlignment, AlignmentX.Center),
                            AlignmentY = Parse(info.BannerVerticalAlignment, AlignmentY.Center),
                            TileMode = TileMode.None,
                            ViewportUnits = BrushMappingMode.RelativeToBoundingBox
                        };
                        panel.CustomPanelBackground = brush;
                        Banners[panel] = new BannerState { Settings = info, Brush = brush };

                        // With active commands only the spacer is hidden; otherwise every button is hidden.
                        bool commandFound = PluginDataStore.InterfaceButtons.Any(b => b.PanelId == info.Id && b.Status == 1);
                        foreach (RibbonItem item in panel.Source.Items)
                        {
                            if (!(item is RibbonButton commandButton))
                                continue;

                            // The suffix test is ordinal and a null Id counts as empty, so such a
                            // button is never taken for the spacer; items that are not
                            // RibbonButton are never touched.
                            if (commandFound &&
                                !(commandButton.Id ?? "").EndsWith("VELVEREN_BannerSpacer_" + info.Id, StringComparison.Ordinal))
                            {
                                continue;
                            }

                            commandButton.IsVisible = false;
                            commandButton.ShowText = false;
                            commandButton.ShowImage = false;
                        }
                    }
                }
            }
            // Runs one pass right away so widths and viewports apply without waiting for the next
            // layout.
            OnLayoutUpdated(null, EventArgs.Empty);
        }

        /// <summary>
        /// Trims and parses case-insensitively; IsDefined rejects numbers that name no member, so
        /// for Stretch " uniformtofill " gives UniformToFill, "1" gives Fill, and "9" or null gives
        /// the fallback.
        /// </summary>
        private static T Parse<T>(string value, T fallback) where T : struct
        {
            return Enum.TryParse(value?.Trim(), true, out T parsed) && Enum.IsDefined(typeof(T), parsed)
                ? parsed
                : fallback;
        }

        private static void OnLayoutUpdated(object sender, EventArgs args)
        {
            if (updating || observedRibbon == null || Banners.Count == 0) return;
            updating = true;
            // An exception from the tree walk stops there, and finally clears the guard so later
            // layout passes still run.
            try { UpdateVisuals(observedRibbon); }
            catch (Exception) { }
            finally { updating = false; }
        }

        private static void UpdateVisuals(DependencyObject node)
        {
            // A BannerWidthDip that is unset, not above 0, or above 2000 counts as no banner
            // width.
            const int designWidthDip = 2000;
            if (node is FrameworkElement element)
            {
                // Apply the banner width to the panel control; restore the original
                // width when a panel becomes ordinary.
                if (element.GetType().FullName == "Autodesk.Private.Windows.RibbonPanelControl" &&
                    element.GetType().GetProperty("Panel")?.GetValue(element, null) is RibbonPanel owner &&
                    Banners.TryGetValue(owner, out BannerState bannerWidth))
                {
                    if (bannerWidth.Settings.BannerWidthDip > 0 && bannerWidth.Settings.BannerWidthDip <= designWidthDip)
                    {
                        // GetValue records the width only the first time, so later passes keep the
                        // pre-banner value, which is NaN if the element was auto-sized.
                        Widths.GetValue(element, key => new OriginalWidth { Value = key.Width });
                        double expectedWidth = (double)bannerWidth.Settings.BannerWidthDip.Value;
                        if (element.Width != expectedWidth)
                            element.SetCurrentValue(FrameworkElement.WidthProperty, expectedWidth);
                    }
                    else if (Widths.TryGetValue(element, out OriginalWidth original))
                    {
                        // Restores the saved width and drops the entry, so a later banner width
                        // records afresh.
                        element.SetCurrentValue(FrameworkElement.WidthProperty, original.Value);
                        Widths.Remove(element);
                    }
                }

                // Fit the banner brush into the surface that carries it, inset by the configured padding.
                Brush background = (node as System.Windows.Controls.Border)?.Background ??
                                   (node as System.Windows.Controls.Panel)?.Background ??
                                   (node as System.Windows.Controls.Control)?.Background ??
                                   (node as System.Windows.Shapes.Shape)?.Fill;
                var state = Banners.Values.FirstOrDefault(b => ReferenceEquals(b.Brush, background));
                // Zero-size elements are skipped because PaddedViewport divides by width and
                // height.
                if (state != null && element.ActualWidth > 0 && element.ActualHeight > 0)
                {
                    Rect viewport = PaddedViewport(element.ActualWidth, element.ActualHeight, (double)state.Settings.BannerPaddingDip);
                    if (state.Brush.Viewport != viewport) state.Brush.Viewport = viewport;
                }
            }
            // Recursion continues into every child, matched elements included, so one call covers
            // the whole ribbon tree.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                UpdateVisuals(VisualTreeHelper.GetChild(node, i));
        }

        /// <summary>Convert symmetric DIP padding to a centered Brush.Viewport.
        /// Padding is clamped to half the shorter surface dimension so a 2*padding inset can never wrap
        /// (Rect.Width must stay non-negative for the Brush to construct).</summary>
        internal static Rect PaddedViewport(double width, double height, double padding)
        {
            // The clamp keeps at least 1 DIP of surface and drops negative padding. Example:
            // 200x40 with padding 30 clamps to (40-1)/2 = 19.5, giving Rect(0.0975, 0.4875, 0.805,
            // 0.025); with padding 4 it gives Rect(0.02, 0.1, 0.96, 0.8).
            padding = Math.Max(0, Math.Min(padding, Math.Max(0, Math.Min(width, height) - 1) / 2));
            return new Rect(padding / width, padding / height,
                            (width - 2 * padding) / width, (height - 2 * padding) / height);
        }
    }
}
