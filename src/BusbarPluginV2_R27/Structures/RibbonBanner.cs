using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Windows;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;
using AdVisual = System.Windows.Media.VisualTreeHelper;

namespace BusbarPluginV2_R27.Structures
{
    /// <summary>
    /// Background banner image for an interface tab's ribbon panels.
    ///
    /// Each banner is an <see cref="ImageBrush"/> set as the panel's
    /// <see cref="RibbonPanel.CustomPanelBackground"/>. Its position, alignment and stretch
    /// come from the panel settings; the viewport is padded per panel on every ribbon layout
    /// pass, and a configured banner width is applied to the panel control.
    /// </summary>
    public static class RibbonBanner
    {
        /// <summary>
        /// The ribbon whose LayoutUpdated event is subscribed. Banners only holds panels belonging
        /// to this instance.
        /// </summary>
        private static RibbonControl observedRibbon;
        /// <summary>
        /// Re-entrancy guard. UpdateVisuals sets Width and Viewport, which can raise LayoutUpdated
        /// again while a pass is still running.
        /// </summary>
        private static bool updating;

        /// <summary>Panel → banner state. Cleared when the ribbon instance changes.</summary>
        private static readonly Dictionary<RibbonPanel, BannerState> Banners = new Dictionary<RibbonPanel, BannerState>();

        /// <summary>
        /// The width a panel control had before a banner width was applied to it, restored
        /// once the banner no longer sets a width.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, OriginalWidth> Widths =
            new ConditionalWeakTable<FrameworkElement, OriginalWidth>();

        /// <summary>Boxed width, so a panel genuinely assigned 0.0 still reads back as captured.</summary>
        private sealed class OriginalWidth { internal double Value; }

        /// <summary>
        /// One banner: the panel settings it was built from and the brush painted onto the panel.
        /// </summary>
        private sealed class BannerState
        {
            internal BusbarInterfacePanel Settings;
            internal ImageBrush Brush;
        }

        /// <summary>
        /// Apply banners to the ribbon panels matching the given panel settings.
        /// </summary>
        public static void ApplyBanners(List<BusbarInterfacePanel> panels)
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (panels == null || ribbon == null) return;

            // A new ribbon instance makes the old panel keys stale. Unsubscribe from the old
            // ribbon and clear Banners before subscribing to the new one.
            if (!ReferenceEquals(observedRibbon, ribbon))
            {
                if (observedRibbon != null) observedRibbon.LayoutUpdated -= OnLayoutUpdated;
                Banners.Clear();
                observedRibbon = ribbon;
                observedRibbon.LayoutUpdated += OnLayoutUpdated;
            }

            foreach (BusbarInterfacePanel info in panels)
            {
                if (string.IsNullOrWhiteSpace(info.BannerImageUrl)) continue;

                // Try the themed variant of the image first. If it does not load, fall back to the
                // plain URL.
                BitmapSource source = ImageHelper.LoadImageFromUrlNative(ThemeContext.ToThemedIconUrl(info.BannerImageUrl))
                                   ?? ImageHelper.LoadImageFromUrlNative(info.BannerImageUrl);
                if (source == null) continue;

                string tabName = PluginDataStore.InterfaceTabInfos.FirstOrDefault(
                    t => t.Id == info.TabId)?.Name;
                if (string.IsNullOrEmpty(tabName)) continue;

                foreach (RibbonTab tab in ribbon.Tabs.Where(t => t.Name == tabName))
                    foreach (RibbonPanel panelElement in tab.Panels)
                    {
                        // A panel matches when either its source Name or its Title equals the
                        // configured name.
                        if (panelElement.Source.Name != info.Name && panelElement.Source.Title != info.Name)
                            continue;

                        // Drawn once, not tiled; the viewport is set relative to the panel in UpdateVisuals.
                        ImageBrush brush = new ImageBrush(source)
                        {
                            Stretch = Parse(info.BannerStretch, Stretch.Uniform),
                            AlignmentX = Parse(info.BannerHorizontalAlignment, AlignmentX.Center),
                            AlignmentY = Parse(info.BannerVerticalAlignment, AlignmentY.Center),
                            TileMode = TileMode.None,
                            ViewportUnits = BrushMappingMode.RelativeToBoundingBox
                        };
                        panelElement.CustomPanelBackground = brush;
                        // The indexer replaces any earlier entry, so reapplying keeps one state
                        // per panel, holding the newest brush.
                        Banners[panelElement] = new BannerState { Settings = info, Brush = brush };

                        // A panel without active buttons shows the banner alone: all its buttons are
                        // hidden. Otherwise only the banner spacer button is hidden.
                        bool iconOnly = !PluginDataStore.InterfaceButtons.Any(b =>
                            b.PanelId == info.Id && b.Status == 1);

                        foreach (RibbonItem ri in panelElement.Source.Items)
                        {
                            RibbonButton btn = ri as RibbonButton;
                            if (btn == null) continue;
                            if (!iconOnly)
                            {
                                // A null Id is treated as empty, so it can never match the spacer
                                // suffix.
                                string id = ri.Id ?? "";
                                if (!id.EndsWith("VELVEREN_BannerSpacer_" + info.Id, System.StringComparison.Ordinal))
                                    continue;
                            }
                            ri.IsVisible = false;
                            ri.ShowText = false;
                            ri.ShowImage = false;
                        }
                    }
            }

            // Run one pass now, so widths and viewports are right without waiting for the next
            // layout event.
            OnLayoutUpdated(null, System.EventArgs.Empty);
        }

        /// <summary>Enum parse tolerant of case and blank/garbage values, which fall back to the default.</summary>
        private static T Parse<T>(string value, T fallback) where T : struct
            => System.Enum.TryParse(value?.Trim(), true, out T parsed) && System.Enum.IsDefined(typeof(T), parsed)
                ? parsed : fallback;

        private static void OnLayoutUpdated(object sender, System.EventArgs args)
        {
            if (updating || observedRibbon == null || Banners.Count == 0) return;

            updating = true;
            // Any exception ends only this pass. The finally block clears the guard so later
            // layout passes still run.
            try
            {
                UpdateVisuals(observedRibbon);
            }
            catch (System.Exception)
            {
            }
            finally
            {
                updating = false;
            }
        }

        #region Banner width

        /// <summary>
        /// Walk the visual tree: apply or restore banner widths on panel controls and
        /// keep each banner brush's padded viewport in step with the element it fills.
        /// </summary>
        private static void UpdateVisuals(DependencyObject node)
        {
            // Upper bound, in DIP, for a configured banner width. Larger values are treated as if
            // no width were set.
            int maxwidth = 2000;

            if (node is FrameworkElement fe)
            {
                // The panel control is matched by its type's full name, and its Panel property is
                // read by reflection. If the property is missing, the result is null and the
                // element is skipped.
                if (fe.GetType().FullName == "Autodesk.Private.Windows.RibbonPanelControl")
                {
                    global::Autodesk.Windows.RibbonPanel panel = fe.GetType()
                        .GetProperty("Panel")?.GetValue(fe, null) as global::Autodesk.Windows.RibbonPanel;
                    if (panel != null && Banners.TryGetValue(panel, out BannerState bs))
                    {
                        decimal dipw = bs.Settings.BannerWidthDip ?? 0m;
                        // Only widths in (0, 2000] are applied. For example, 0 or 2500 restores
                        // the original width instead.
                        if (dipw > 0m && dipw <= maxwidth)
                        {
                            // GetValue records the width only the first time it sees this control.
                            // Later passes keep the pre-banner value and never store the banner
                            // width itself.
                            Widths.GetValue(fe, e => new OriginalWidth { Value = e.Width });
                            double w = (double)dipw;
                            // Only write the width when it differs, so an unchanged width does not
                            // schedule more layout work.
                            if (fe.Width != w) fe.SetCurrentValue(FrameworkElement.WidthProperty, w);
                        }
                        else if (Widths.TryGetValue(fe, out OriginalWidth ow))
                        {
                            fe.SetCurrentValue(FrameworkElement.WidthProperty, ow.Value);
                            // Forget the stored width, so a banner width applied later records the
                            // width the control has at that point.
                            Widths.Remove(fe);
                        }
                    }
                }

                // The element painted with a banner brush gets the configured padding
                // (BannerPaddingDip) on all four sides.
                Brush bg = (node as System.Windows.Controls.Border)?.Background ?? (node as System.Windows.Controls.Panel)?.Background
                        ?? (node as System.Windows.Controls.Control)?.Background
                        ?? (node as System.Windows.Shapes.Shape)?.Fill;
                // Matched by brush identity. Another brush with the same image does not count.
                BannerState bt = Banners.Values.FirstOrDefault(b => ReferenceEquals(b.Brush, bg));
                // Before layout, the actual size is zero, and PaddedViewport would divide by zero.
                if (bt != null && fe.ActualWidth > 0 && fe.ActualHeight > 0)
                {
                    Rect vp = PaddedViewport(fe.ActualWidth, fe.ActualHeight, (double)bt.Settings.BannerPaddingDip);
                    if (bt.Brush.Viewport != vp) bt.Brush.Viewport = vp;
                }
            }

            for (int i = 0; i < AdVisual.GetChildrenCount(node); ++i)
                UpdateVisuals(AdVisual.GetChild(node, i));
        }

        /// <summary>
        /// Relative viewport for a banner brush: the full <paramref name="padding"/> inset on
        /// every side, in the brush's 0-1 mapping space. The padding is capped so the visible area stays
        /// at least one pixel — a negative viewport would invert the brush.
        /// </summary>
        internal static Rect PaddedViewport(double width, double height, double padding)
        {
            // Example: width 100, height 40, padding 30. The padding is capped at (40-1)/2 = 19.5,
            // giving a viewport of (0.195, 0.4875, 0.61, 0.025). Negative padding becomes 0.
            padding = System.Math.Max(0.0, System.Math.Min(padding, System.Math.Max(0.0, (System.Math.Min(width, height) - 1.0) / 2.0)));
            return new Rect(padding / width, padding / height, (width - 2.0 * padding) / width, (height - 2.0 * padding) / height);
        }
        #endregion
    }
}
