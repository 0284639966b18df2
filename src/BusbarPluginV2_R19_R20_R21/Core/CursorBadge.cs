using System;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// Small "NN %" label that follows the mouse cursor while a long Revit operation runs on the
    /// UI thread. Reporting 100 (or more) hides it, and so does the UI thread going idle again (an
    /// operation that stopped early never reports 100). Progress is best-effort: when the label cannot
    /// be shown (no WPF, no dispatcher) the managers that report it carry on unaffected.
    /// </summary>
    public static class CursorBadge
    {
        public static void Report(double percent)
        {
            try { Overlay.Show(Math.Max(0d, Math.Min(100d, percent))); }
            catch { }
        }

        /// <summary>Reports the point <paramref name="fraction"/> of the way from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public static void Report(double from, double to, double fraction)
        {
            Report(from + (to - from) * fraction);
        }

        /// <summary>All WPF work lives here (never inlined), so Report itself names no WPF type.</summary>
        private static class Overlay
        {
            private static System.Windows.Window _window;
            private static System.Windows.Controls.TextBlock _text;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal static void Show(double percent)
            {
                if (percent >= 100d)
                {
                    _window?.Hide();
                    return;
                }

                if (_window == null)
                {
                    _text = new System.Windows.Controls.TextBlock
                    {
                        Foreground = System.Windows.Media.Brushes.White,
                        FontSize = 11,
                        FontWeight = System.Windows.FontWeights.SemiBold
                    };
                    _window = new System.Windows.Window
                    {
                        WindowStyle = System.Windows.WindowStyle.None,
                        AllowsTransparency = true,
                        Background = System.Windows.Media.Brushes.Transparent,
                        Topmost = true,
                        ShowActivated = false,
                        ShowInTaskbar = false,
                        Focusable = false,
                        IsHitTestVisible = false,
                        ResizeMode = System.Windows.ResizeMode.NoResize,
                        SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                        Content = new System.Windows.Controls.Border
                        {
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 227, 0, 15)),
                            CornerRadius = new System.Windows.CornerRadius(3),
                            Padding = new System.Windows.Thickness(6, 2, 6, 2),
                            Child = _text
                        }
                    };
                }

                _text.Text = percent.ToString("0") + " %";

                // Screen pixels to WPF units (the window's DPI once it has been shown).
                var cursor = System.Windows.Forms.Cursor.Position;
                double scaleX = 1d, scaleY = 1d;
                var source = System.Windows.PresentationSource.FromVisual(_window);
                if (source?.CompositionTarget != null)
                {
                    scaleX = source.CompositionTarget.TransformToDevice.M11;
                    scaleY = source.CompositionTarget.TransformToDevice.M22;
                }
                _window.Left = cursor.X / scaleX + 16;
                _window.Top = cursor.Y / scaleY + 16;

                if (!_window.IsVisible)
                {
                    _window.Show();
                    _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => _window.Hide()));
                }

                // The caller keeps the UI thread busy, so let the label render now.
                _window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
            }
        }
    }
}
