/*
 * Shows one image in a modal WPF window, scaled to fit its scroll viewer, and lets the user zoom
 * from 1x to 8x of that fit size with buttons, the mouse wheel or keys, and pan by dragging while
 * zoomed in. Open builds the window and picks an owner. ResizeImage recomputes the image size from
 * the viewport and the shared _zoom factor. SetZoom then shifts the scroll offsets so the point
 * under the pointer stays where it was. Drag state lives in _dragStart and the two saved offsets,
 * which are set on mouse down and cleared on mouse up or lost capture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

namespace BusbarPluginV2_R27.UI
{
    public partial class ImagePreviewWindow : Window
    {
        /// <summary>
        /// Multiplier on the fit-to-viewport scale, where 1 means fit; SetZoom keeps it between 1
        /// and 8.
        /// </summary>
        double _zoom = 1;
        /// <summary>
        /// Non-null only while a pan drag is active, and holds the pointer position in imageScroll
        /// coordinates.
        /// </summary>
        Point? _dragStart;
        double _dragHorizontal;
        double _dragVertical;

        public ImagePreviewWindow(ImageSource image, string title, Window owner)
        {
            InitializeComponent();
            previewImage.Source = image;
            titleText.Text = string.IsNullOrWhiteSpace(title) ? "Image preview" : title;
            Title = titleText.Text;

            if (owner != null)
            {
                Owner = owner;
            }

            // Clamps the window to the screen work area.
            Width = System.Math.Min(Width, SystemParameters.WorkArea.Width);
            Height = System.Math.Min(Height, SystemParameters.WorkArea.Height);
        }

        public static void Open(ImageSource image, string title, FrameworkElement source)
        {
            if (image == null) return;
            var owner = Window.GetWindow(source);
            var preview = new ImagePreviewWindow(image, title, owner);

            if (owner == null)
            {
                // With no WPF owner, the process's main window handle becomes the native owner,
                // and the window centres on screen.
                var revitHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (revitHandle != System.IntPtr.Zero)
                {
                    new WindowInteropHelper(preview).Owner = revitHandle;
                }
                preview.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            preview.ShowDialog();
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ResizeImage();
        }

        void Viewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeImage();
        }

        void ResizeImage()
        {
            var image = previewImage?.Source;
            // Waits until layout gives the viewer a width, so the fit scale is never zero or
            // negative.
            if (image == null || image.Width <= 0 || image.Height <= 0 || imageScroll.ActualWidth <= 0) return;

            // Leaves a 36-unit margin, and Max keeps the scale positive in tiny viewports. For
            // example, a viewer of 836x536 and an image of 1600x1000 give 800x500 available and
            // fitScale min(0.5, 0.5) = 0.5, so at zoom 2 the image is 1600x1000.
            var availableWidth = System.Math.Max(1, imageScroll.ActualWidth - 36);
            var availableHeight = System.Math.Max(1, imageScroll.ActualHeight - 36);
            var fitScale = System.Math.Min(availableWidth / image.Width, availableHeight / image.Height);
            previewImage.Width = image.Width * fitScale * _zoom;
            previewImage.Height = image.Height * fitScale * _zoom;
            zoomLabel.Text = System.Math.Round(_zoom * 100).ToString() + "%";
            zoomOutBtn.IsEnabled = _zoom > 1;
            zoomInBtn.IsEnabled = _zoom < 8;
            imageScroll.Cursor = _zoom > 1 ? Cursors.Hand : Cursors.Arrow;
        }

        void SetZoom(double value, Point? pointer = null)
        {
            // Clamps the new zoom; the tolerance check skips relayout when already at a limit,
            // such as zooming in at 8.
            var next = System.Math.Max(1, System.Math.Min(8, value));
            if (System.Math.Abs(next - _zoom) < 0.001) return;

            var viewportPoint = pointer ?? new Point(imageScroll.ViewportWidth / 2, imageScroll.ViewportHeight / 2);
            var imageOrigin = previewImage.TranslatePoint(new Point(0, 0), imageScroll);
            var scaleChange = next / _zoom;
            // Measures the anchor's distance from the image's top-left at the old size. After
            // resizing, that distance grows by scaleChange, so scrolling by new origin + scaled
            // distance − anchor puts the same image point back under the anchor. For example, 100
            // at 1→1.25 becomes 125.
            var oldContentX = viewportPoint.X - imageOrigin.X;
            var oldContentY = viewportPoint.Y - imageOrigin.Y;

            _zoom = next;
            ResizeImage();
            // Forces layout so TranslatePoint sees the new size and position.
            imageScroll.UpdateLayout();
            var newImageOrigin = previewImage.TranslatePoint(new Point(0, 0), imageScroll);
            imageScroll.ScrollToHorizontalOffset(imageScroll.HorizontalOffset + newImageOrigin.X + oldContentX * scaleChange - viewportPoint.X);
            imageScroll.ScrollToVerticalOffset(imageScroll.VerticalOffset + newImageOrigin.Y + oldContentY * scaleChange - viewportPoint.Y);
        }

        void Fit()
        {
            // Skips SetZoom's anchoring and returns the view to the top-left.
            _zoom = 1;
            ResizeImage();
            imageScroll.ScrollToHorizontalOffset(0);
            imageScroll.ScrollToVerticalOffset(0);
        }

        void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            SetZoom(_zoom * 1.25);
        }

        void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            SetZoom(_zoom / 1.25);
        }

        void Fit_Click(object sender, RoutedEventArgs e)
        {
            Fit();
        }

        void Image_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 0.8 is the inverse of 1.25, so wheel steps retrace exactly.
            SetZoom(_zoom * (e.Delta > 0 ? 1.25 : 0.8), e.GetPosition(imageScroll));
            e.Handled = true;
        }

        void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Reacts only to presses on the image itself; a double-click refits.
            if (e.OriginalSource != previewImage) return;
            if (e.ClickCount == 2)
            {
                Fit();
                e.Handled = true;
                return;
            }

            // Panning works only when zoomed in; capturing the mouse keeps moves arriving after
            // the pointer leaves.
            if (_zoom <= 1) return;
            _dragStart = e.GetPosition(imageScroll);
            _dragHorizontal = imageScroll.HorizontalOffset;
            _dragVertical = imageScroll.VerticalOffset;
            imageScroll.CaptureMouse();
            imageScroll.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragStart.HasValue) return;
            var point = e.GetPosition(imageScroll);
            // The new offset is the saved offset minus the pointer's travel, so the content
            // follows the pointer.
            imageScroll.ScrollToHorizontalOffset(_dragHorizontal - point.X + _dragStart.Value.X);
            imageScroll.ScrollToVerticalOffset(_dragVertical - point.Y + _dragStart.Value.Y);
            e.Handled = true;
        }

        void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragStart.HasValue) return;
            _dragStart = null;
            imageScroll.ReleaseMouseCapture();
            imageScroll.Cursor = _zoom > 1 ? Cursors.Hand : Cursors.Arrow;
            e.Handled = true;
        }

        /// <summary>
        /// Handles capture lost without a button release; clearing the drag stops further moves
        /// from panning.
        /// </summary>
        void Image_LostMouseCapture(object sender, MouseEventArgs e)
        {
            _dragStart = null;
            imageScroll.Cursor = _zoom > 1 ? Cursors.Hand : Cursors.Arrow;
        }

        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys not listed return early and stay unhandled.
            if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.Home) Fit();
            else if (e.Key == Key.Add || e.Key == Key.OemPlus) SetZoom(_zoom * 1.25);
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus) SetZoom(_zoom / 1.25);
            else return;
            e.Handled = true;
        }
    }
}
