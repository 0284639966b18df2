/*
 * Adds zoom and pan to an Image inside a clipping viewport. It attaches a scale and a translate as
 * the image's RenderTransform and drives both from mouse and button events. Zoom keeps a chosen
 * point fixed, ClampOffset stops the enlarged image from uncovering the viewport, and
 * UpdateControls syncs the buttons after each change. A watcher on the Image's Source resets the
 * view whenever the picture changes. It is attached on construction and on Loaded and removed on
 * Unloaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BusbarPluginV2_R27.Helpers
{
    /// <summary>
    /// Zoom + pan for an image shown inline in a viewport. Wheel or +/- to zoom (pinned
    /// under the pointer / at the viewport centre), drag to pan while zoomed in,
    /// double-click or the Fit button to reset. Pan is clamped so the image can never
    /// leave the viewport. The zoom follows the image via the Source property, so
    /// swapping the image resets zoom and pan.
    /// </summary>
    internal sealed class InlineImageZoom
    {
        private readonly FrameworkElement _viewport;
        private readonly System.Windows.Controls.Image _image;
        private readonly System.Windows.Controls.Button _zoomIn;
        private readonly System.Windows.Controls.Button _zoomOut;
        private readonly System.Windows.Controls.Button _fit;
        /// <summary>
        /// AddValueChanged holds a reference to this instance until RemoveValueChanged is called on
        /// Unloaded.
        /// </summary>
        private readonly DependencyPropertyDescriptor _sourceProperty;
        /// <summary>
        /// Prevents a double subscription, since the constructor and every Loaded event both call
        /// WatchSource.
        /// </summary>
        private bool _watchingSource;
        private readonly ScaleTransform _scale = new ScaleTransform(1.0, 1.0);
        private readonly TranslateTransform _offset = new TranslateTransform();

        /// <summary>
        /// True once the pointer has moved past the system drag threshold during this press; it
        /// separates a pan from a click.
        /// </summary>
        private bool _dragged;
        /// <summary>
        /// Set by a double-click press so the matching mouse-up doesn't zoom straight back in.
        /// </summary>
        private bool _skipClick;
        /// <summary>
        /// The press position in viewport coordinates; null means no press, which makes MouseMove
        /// and MouseUp do nothing.
        /// </summary>
        private Point? _press;
        /// <summary>
        /// Pans add the total movement to this snapshot instead of adding up small deltas.
        /// </summary>
        private Point _pressOffset;

        public InlineImageZoom(FrameworkElement viewport, System.Windows.Controls.Image image,
                               System.Windows.Controls.Button zoomIn, System.Windows.Controls.Button zoomOut,
                               System.Windows.Controls.Button fit)
        {
            _viewport = viewport;
            _image = image;
            _zoomIn = zoomIn;
            _zoomOut = zoomOut;
            _fit = fit;
            // Without clipping, the scaled image would draw over the surrounding controls.
            _viewport.ClipToBounds = true;

            _image.RenderTransformOrigin = new Point(0.5, 0.5);
            // Scale comes first and translate second, so _offset is in viewport pixels and isn't
            // multiplied by the zoom.
            var transforms = new TransformGroup();
            transforms.Children.Add(_scale);
            transforms.Children.Add(_offset);
            _image.RenderTransform = transforms;

            _image.MouseLeftButtonDown += MouseDown;
            _image.MouseLeftButtonUp += MouseUp;
            _image.MouseMove += MouseMove;
            // Capture can be lost without a mouse-up, so the press is cleared here too.
            _image.LostMouseCapture += delegate { _press = null; UpdateControls(); };
            // The tunnelling Preview event lets the viewport see the wheel before any child
            // handles it.
            _viewport.PreviewMouseWheel += MouseWheel;
            // A resize changes how far the zoomed image overflows, so the pan limits are applied
            // again.
            _viewport.SizeChanged += delegate { ClampOffset(); };
            _image.SizeChanged += delegate { ClampOffset(); };

            _zoomIn.Click += (s, e) => { Zoom(2.0, null); e.Handled = true; };
            _zoomOut.Click += (s, e) => { Zoom(0.5, null); e.Handled = true; };
            _fit.Click += (s, e) => { Reset(); e.Handled = true; };

            // Follow whatever image is shown next: reset zoom/pan and re-enable the
            // buttons for it.
            _sourceProperty = DependencyPropertyDescriptor.FromProperty(
                System.Windows.Controls.Image.SourceProperty, typeof(System.Windows.Controls.Image));
            _viewport.Loaded += delegate { WatchSource(); };
            _viewport.Unloaded += delegate
            {
                if (_watchingSource) _sourceProperty.RemoveValueChanged(_image, SourceChanged);
                _watchingSource = false;
                Reset();    // leave the image unscaled
            };
            WatchSource();
        }

        private void WatchSource()
        {
            // Reset on each attach means a reloaded viewport always starts at fit.
            if (_watchingSource) return;
            _sourceProperty.AddValueChanged(_image, SourceChanged);
            _watchingSource = true;
            Reset();
        }

        private void SourceChanged(object sender, EventArgs e)
        {
            Reset();
        }

        /// <summary>Back to fit (100%, centred).</summary>
        internal void Reset()
        {
            _press = null;
            if (_image.IsMouseCaptured) _image.ReleaseMouseCapture();
            _scale.ScaleX = _scale.ScaleY = 1.0;
            _offset.X = _offset.Y = 0.0;
            UpdateControls();
        }

        // Zoom by the factor, clamped to 1x..8x; the focus point (when given) stays put.
        internal void Zoom(double factor, Point? pointer = null)
        {
            if (_image.Source == null) return;
            // Example: at 6x, factor 2 gives 12, clamped to 8, so ratio = 8/6 and the image grows
            // less than a full doubling.
            double scale = Math.Max(1.0, Math.Min(8.0, _scale.ScaleX * factor));
            double ratio = scale / _scale.ScaleX;
            Point center = pointer ?? new Point(_viewport.ActualWidth / 2.0, _viewport.ActualHeight / 2.0);
            // Solves offset' + scale'*p = offset + scale*p for the image point p under the focus,
            // treating the image as centred in the viewport. Example: at 1x, zooming 2x on a point
            // 50 px right of centre gives offset -50, so that point stays under the pointer.
            _offset.X = ratio * _offset.X + (1.0 - ratio) * (center.X - _viewport.ActualWidth / 2.0);
            _offset.Y = ratio * _offset.Y + (1.0 - ratio) * (center.Y - _viewport.ActualHeight / 2.0);
            _scale.ScaleX = _scale.ScaleY = scale;
            ClampOffset();
            UpdateControls();
        }

        // Limit the pan to the part of the zoomed image that overflows the viewport.
        private void ClampOffset()
        {
            ImageSource source = _image.Source;
            if (source == null || source.Width <= 0.0 || source.Height <= 0.0) return;

            // The Uniform letterbox the Image was laid out with (same on both axes).
            double baseFit = Math.Min(_image.ActualWidth / source.Width, _image.ActualHeight / source.Height);
            // Example: a source 1000 wide laid out at 500 gives baseFit 0.5; at 3x it is 1500 wide
            // in a 500 viewport, so maxX = (1500-500)/2 = 500. At 1x maxX is 0 and the offset
            // snaps back to centre.
            double maxX = Math.Max(0.0, (source.Width * baseFit * _scale.ScaleX - _viewport.ActualWidth) / 2.0);
            double maxY = Math.Max(0.0, (source.Height * baseFit * _scale.ScaleY - _viewport.ActualHeight) / 2.0);
            _offset.X = Math.Max(-maxX, Math.Min(maxX, _offset.X));
            _offset.Y = Math.Max(-maxY, Math.Min(maxY, _offset.Y));
        }

        private void UpdateControls()
        {
            bool hasImage = _image.Source != null;
            // Exact comparisons work because Zoom clamps to exactly 1.0 and 8.0.
            _zoomIn.IsEnabled = hasImage && _scale.ScaleX < 8.0;
            // At 1x there is nothing to undo, so zoom-out and fit are disabled together.
            _zoomOut.IsEnabled = _fit.IsEnabled = hasImage && _scale.ScaleX > 1.0;
            _fit.ToolTip = "Fit image (" + Math.Round(_scale.ScaleX * 100.0) + "%); double-click also resets";
            // Restores Hand after a pan, because MouseMove switches to SizeAll while dragging.
            _image.Cursor = hasImage ? Cursors.Hand : Cursors.Arrow;
        }

        private void MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_image.Source == null) return;
            // 1.25 and 0.8 are reciprocals, so one notch in and one out return to the same scale
            // unless a clamp stepped in.
            Zoom(e.Delta > 0 ? 1.25 : 0.8, e.GetPosition(_viewport));
            e.Handled = true;
        }

        private void MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_image.Source == null) return;
            // A double-click resets instead of zooming.
            _skipClick = e.ClickCount > 1;
            // The first click of the pair already zoomed 2x on its mouse-up; Reset undoes that.
            if (_skipClick) Reset();
            _press = e.GetPosition(_viewport);
            _pressOffset = new Point(_offset.X, _offset.Y);
            _dragged = false;
            // Capture keeps MouseMove and MouseUp arriving when a drag leaves the image.
            _image.CaptureMouse();
            e.Handled = true;
        }

        private void MouseMove(object sender, MouseEventArgs e)
        {
            if (_press == null || e.LeftButton != MouseButtonState.Pressed) return;
            Vector moved = e.GetPosition(_viewport) - _press.Value;
            // Once set, _dragged stays true for the rest of the press, even if the pointer comes
            // back.
            if (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance)
                _dragged = true;
            // At 1x a drag neither pans nor counts as a click on release.
            if (!_dragged || _scale.ScaleX <= 1.0) return;
            // The offset is set from the press snapshot and then clamped, so dragging past an edge
            // and back causes no drift.
            _offset.X = _pressOffset.X + moved.X;
            _offset.Y = _pressOffset.Y + moved.Y;
            ClampOffset();
            _image.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_press == null) return;
            bool click = !_dragged && !_skipClick;
            // Cleared before releasing capture, since the release raises LostMouseCapture.
            _press = null;
            _image.ReleaseMouseCapture();
            // A plain click zooms 2x about the click point.
            if (click) Zoom(2.0, e.GetPosition(_viewport));
            UpdateControls();
            e.Handled = true;
        }
    }
}
