/*
 * Modal image viewer with zoom from 100% to 800%, mouse-wheel and keyboard shortcuts, and drag
 * panning. _zoom is a multiplier on a "fit" scale that ResizeImage recomputes from the scroll
 * viewer's size, so resizing the window keeps the same relative zoom. SetZoom keeps the image
 * point under the pointer, or under the viewport centre, in place while the size changes. Fit
 * resets to 1 and scrolls to the top-left. Dragging stores the press position and the scroll
 * offsets in the drag fields; they are cleared on mouse-up or when capture is lost.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class ImagePreviewWindow : Window
    {
        /// <summary>
        /// 1.0 means the image just fits the viewport; SetZoom clamps the value to 1.0–8.0.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// Null whenever no drag is in progress; MouseMove and MouseUp do nothing while it is null.
        /// </summary>
        private Point? _dragStart;
        private double _dragHorizontal;
        private double _dragVertical;

        public ImagePreviewWindow(ImageSource image, string title, Window owner)
        {
            InitializeComponent();
            previewImage.Source = image;
            titleText.Text = string.IsNullOrWhiteSpace(title) ? "Image preview" : title;
            Title = titleText.Text;

            if (owner != null) Owner = owner;

            // Keeps the window no larger than the screen's work area.
            Width = Math.Min(Width, SystemParameters.WorkArea.Width);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        }

        public static void Open(ImageSource image, string title, FrameworkElement source)
        {
            if (image == null) return;

            Window owner = Window.GetWindow(source);
            var window = new ImagePreviewWindow(image, title, owner);
            // Without a WPF owner, the current process's main window handle becomes the Win32
            // owner, and the dialog is centred on the screen.
            if (owner == null)
            {
                IntPtr revitHwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (revitHwnd != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(window).Owner = revitHwnd;
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Blocks until the preview is closed.
            window.ShowDialog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ResizeImage();
        }

        private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeImage();
        }

        private void ResizeImage()
        {
            ImageSource source = previewImage?.Source;
            // Skips images with no size and calls made before the scroll viewer has been laid out.
            if (source == null || source.Width <= 0 || source.Height <= 0 || imageScroll.ActualWidth <= 0) return;

            double availableWidth = Math.Max(1, imageScroll.ActualWidth - 36);
            double availableHeight = Math.Max(1, imageScroll.ActualHeight - 36);
            // Example: a viewport of 836×636 leaves 800×600; a 1600×800 image gives fit = min(0.5,
            // 0.75) = 0.5, so it is drawn at 800×400 at 100% and at 1600×800 at 200%.
            double fit = Math.Min(availableWidth / source.Width, availableHeight / source.Height);

            previewImage.Width = source.Width * fit * _zoom;
            previewImage.Height = source.Height * fit * _zoom;

            zoomLabel.Text = Math.Round(_zoom * 100).ToString() + "%";
            // The buttons disable at the clamp limits, so zoom-out is off at fit and zoom-in is
            // off at 800%.
            zoomOutBtn.IsEnabled = _zoom > 1.0;
            zoomInBtn.IsEnabled = _zoom < 8.0;
            imageScroll.Cursor = _zoom > 1.0 ? Cursors.Hand : Cursors.Arrow;
        }

        private void SetZoom(double value, Point? pointer = null)
        {
            // Requests that clamp to the current zoom are ignored, for example zooming in again at
            // 8.0.
            double next = Math.Max(1.0, Math.Min(8.0, value));
            if (Math.Abs(next - _zoom) < 0.001) return;

            Point anchor = pointer ?? new Point(imageScroll.ViewportWidth / 2, imageScroll.ViewportHeight / 2);
            Point imageOrigin = previewImage.TranslatePoint(new Point(0, 0), imageScroll);
            // previousScale is the ratio of the new zoom to the old one. Example: going from 1.0
            // to 1.25 moves a point 100 px from the image origin to 125 px.
            double previousScale = next / _zoom;
            double offsetX = anchor.X - imageOrigin.X;
            double offsetY = anchor.Y - imageOrigin.Y;

            _zoom = next;
            ResizeImage();
            // Forces layout so the second TranslatePoint sees the resized image.
            imageScroll.UpdateLayout();

            Point updatedOrigin = previewImage.TranslatePoint(new Point(0, 0), imageScroll);
            // Scrolls so that the scaled offset from the new image origin lands back on the anchor
            // point.
            imageScroll.ScrollToHorizontalOffset(imageScroll.HorizontalOffset + updatedOrigin.X + offsetX * previousScale - anchor.X);
            imageScroll.ScrollToVerticalOffset(imageScroll.VerticalOffset + updatedOrigin.Y + offsetY * previousScale - anchor.Y);
        }

        private void Fit()
        {
            _zoom = 1.0;
            ResizeImage();
            imageScroll.ScrollToHorizontalOffset(0);
            imageScroll.ScrollToVerticalOffset(0);
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom * 1.25);
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom / 1.25);
        private void Fit_Click(object sender, RoutedEventArgs e) => Fit();

        private void Image_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel up multiplies by 1.25 and wheel down by 0.8 (the inverse), anchored at the
            // pointer.
            SetZoom(_zoom * (e.Delta > 0 ? 1.25 : 0.8), e.GetPosition(imageScroll));
            e.Handled = true;
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses directly on the image start a drag or a fit.
            if (e.OriginalSource != previewImage) return;

            if (e.ClickCount == 2)
            {
                Fit();
                e.Handled = true;
                return;
            }

            // Panning is only enabled when zoomed beyond fit.
            if (_zoom <= 1.0) return;
            _dragStart = e.GetPosition(imageScroll);
            _dragHorizontal = imageScroll.HorizontalOffset;
            _dragVertical = imageScroll.VerticalOffset;
            // Capturing the mouse keeps move and up events arriving even when the pointer leaves
            // the viewer.
            imageScroll.CaptureMouse();
            imageScroll.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragStart.HasValue) return;
            Point current = e.GetPosition(imageScroll);
            // Scroll offset = offset at press minus pointer movement. Example: dragging 50 px to
            // the right scrolls 50 px to the left, so the image follows the hand.
            imageScroll.ScrollToHorizontalOffset(_dragHorizontal - current.X + _dragStart.Value.X);
            imageScroll.ScrollToVerticalOffset(_dragVertical - current.Y + _dragStart.Value.Y);
            e.Handled = true;
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragStart.HasValue) return;
            _dragStart = null;
            imageScroll.ReleaseMouseCapture();
            imageScroll.Cursor = _zoom > 1.0 ? Cursors.Hand : Cursors.Arrow;
            e.Handled = true;
        }

        private void Image_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Capture can be lost without a mouse-up, so the drag is ended here too.
            _dragStart = null;
            imageScroll.Cursor = _zoom > 1.0 ? Cursors.Hand : Cursors.Arrow;
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Esc closes, Home fits, and +/- use the same 1.25 step as the buttons.
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Home)
            {
                Fit();
                e.Handled = true;
            }
            else if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                SetZoom(_zoom * 1.25);
                e.Handled = true;
            }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                SetZoom(_zoom / 1.25);
                e.Handled = true;
            }
        }
    }
}
