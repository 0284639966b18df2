/*
 * Adds pan and zoom to an Image inside a viewport element by putting a scale and a translate
 * transform on the image's render transform. Zoom scales about a point: the buttons use the
 * viewport centre, while the wheel and single clicks use the pointer. Every offset change then
 * passes through ClampOffset, which keeps the scaled picture from being panned past the viewport
 * edges. The mouse handlers share the press point, the starting offset and two flags to tell a
 * click from a pan. Reset returns to scale 1 with no offset when the source changes, the viewport
 * unloads or a double-click arrives, and UpdateControls keeps the buttons and cursor in step.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    // The picture is shown inside a clipped viewport. The buttons here are the one visible,
    // discoverable zoom/reset affordance. Wheel zoom, click zoom, drag, double-click reset
    // and clamped panning are also available. A move past the system drag threshold pans
    // instead of counting as a click.
    internal sealed class InlineImageZoom
    {
        private readonly FrameworkElement _viewport;
        private readonly Image _image;
        private readonly Button _zoomIn;
        private readonly Button _zoomOut;
        private readonly Button _fit;
        private readonly DependencyPropertyDescriptor _sourceProperty;
        private bool _watchingSource;
        /// <summary>
        /// ScaleX and ScaleY are always set together and kept within 1 to 8, so ScaleX alone is
        /// read as the zoom level; the scale is applied before the translate, so offsets are in
        /// unscaled viewport pixels.
        /// </summary>
        private readonly ScaleTransform _scale = new ScaleTransform(1, 1);
        private readonly TranslateTransform _offset = new TranslateTransform();
        /// <summary>
        /// _dragged is set once movement passes the drag threshold; _skipClick marks the second
        /// press of a double-click so its release does not zoom.
        /// </summary>
        private bool _dragged, _skipClick;
        /// <summary>
        /// Null means no press is in progress; it is cleared on release, on capture loss and by
        /// Reset.
        /// </summary>
        private Point? _press;
        private Point _pressOffset;

        public InlineImageZoom(FrameworkElement viewport, Image image, Button zoomIn, Button zoomOut, Button fit)
        {
            _viewport = viewport; _image = image; _zoomIn = zoomIn; _zoomOut = zoomOut; _fit = fit;

            _viewport.ClipToBounds = true;
            _image.RenderTransformOrigin = new Point(0.5, 0.5);
            _image.RenderTransform = new TransformGroup { Children = { _scale, _offset } };

            _image.MouseLeftButtonDown += MouseDown;
            _image.MouseLeftButtonUp += MouseUp;
            _image.MouseMove += MouseMove;
            // Losing capture ends the press, so later moves without a fresh press do not pan.
            _image.LostMouseCapture += (s, e) => { _press = null; UpdateControls(); };
            _viewport.PreviewMouseWheel += MouseWheel;
            // A size change alters the allowed pan range, so the offset is clamped again.
            _viewport.SizeChanged += (s, e) => ClampOffset();
            _image.SizeChanged += (s, e) => ClampOffset();

            _zoomIn.Click += (s, e) => { Zoom(2); e.Handled = true; };
            _zoomOut.Click += (s, e) => { Zoom(.5); e.Handled = true; };
            _fit.Click += (s, e) => { Reset(); e.Handled = true; };

            // The value-changed handler is added on Loaded and removed on Unloaded;
            // _watchingSource stops it being added twice.
            _sourceProperty = DependencyPropertyDescriptor.FromProperty(
                Image.SourceProperty, typeof(Image));
            _viewport.Loaded += (s, e) => WatchSource();
            _viewport.Unloaded += (s, e) =>
            {
                if (_watchingSource) _sourceProperty.RemoveValueChanged(_image, SourceChanged);
                _watchingSource = false;
                Reset();
            };
            // Covers a viewport that is already loaded; if Loaded fires afterwards, the flag makes
            // that call a no-op.
            WatchSource();
        }

        private void WatchSource()
        {
            if (_watchingSource) return;
            _sourceProperty.AddValueChanged(_image, SourceChanged);
            _watchingSource = true;
            Reset();
        }

        private void SourceChanged(object sender, EventArgs e) => Reset();
        internal void Reset()
        {
            _press = null;
            if (_image.IsMouseCaptured) _image.ReleaseMouseCapture();
            _scale.ScaleX = _scale.ScaleY = 1; _offset.X = _offset.Y = 0;
            UpdateControls();
        }

        internal void Zoom(double factor, Point? pointer = null)
        {
            if (_image.Source == null) return;
            double scale = Math.Max(1, Math.Min(8, _scale.ScaleX * factor));
            double ratio = scale / _scale.ScaleX;
            Point p = pointer ?? new Point(_viewport.ActualWidth / 2, _viewport.ActualHeight / 2);
            // Keeps the point under the pointer fixed: with a width of 400, offset 0, scale 1 to 2
            // and the pointer at x 300, the ratio is 2 and the offset becomes (1-2)*(300-200) =
            // -100. At the 8 or 1 limit the ratio is 1 and the offset is unchanged.
            _offset.X = ratio * _offset.X + (1 - ratio) * (p.X - _viewport.ActualWidth / 2);
            _offset.Y = ratio * _offset.Y + (1 - ratio) * (p.Y - _viewport.ActualHeight / 2);
            _scale.ScaleX = _scale.ScaleY = scale;
            ClampOffset();
            UpdateControls();
        }

        private void ClampOffset()
        {
            ImageSource src = _image.Source;
            if (src == null || src.Width <= 0 || src.Height <= 0) return;

            // The displayed picture size at scale 1 is the source size times the smaller axis
            // ratio of the laid-out image to its source.
            double fit = Math.Min(_image.ActualWidth / src.Width,
                                  _image.ActualHeight / src.Height);
            // Half the overflow: a 300-wide picture at scale 2 in a 400-wide viewport gives
            // (600-400)/2 = 100; a picture smaller than the viewport gets 0 and stays centred.
            double maxX = Math.Max(0, (src.Width * fit * _scale.ScaleX - _viewport.ActualWidth) / 2);
            double maxY = Math.Max(0, (src.Height * fit * _scale.ScaleY - _viewport.ActualHeight) / 2);
            _offset.X = Math.Max(-maxX, Math.Min(maxX, _offset.X));
            _offset.Y = Math.Max(-maxY, Math.Min(maxY, _offset.Y));
        }

        private void UpdateControls()
        {
            bool value = _image.Source != null;
            _zoomIn.IsEnabled = value && _scale.ScaleX < 8;
            _zoomOut.IsEnabled = _fit.IsEnabled = value && _scale.ScaleX > 1;
            _fit.ToolTip = "Fit image (" + Math.Round(_scale.ScaleX * 100).ToString() +
                "%); double-click also resets";
            _image.Cursor = value ? Cursors.Hand : Cursors.Arrow;
        }

        private void MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_image.Source == null) return;
            // Each notch multiplies by 1.25 or 0.8, and these factors undo each other.
            Zoom(e.Delta > 0 ? 1.25 : .8, e.GetPosition(_viewport));
            e.Handled = true;
        }

        private void MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_image.Source == null) return;
            _skipClick = e.ClickCount > 1;
            // The second press resets, but it still starts a press so it can be dragged.
            if (_skipClick) { Reset(); }
            _press = e.GetPosition(_viewport);
            _pressOffset = new Point(_offset.X, _offset.Y);
            _dragged = false; _image.CaptureMouse(); e.Handled = true;
        }

        private void MouseMove(object sender, MouseEventArgs e)
        {
            if (_press == null || e.LeftButton != MouseButtonState.Pressed) return;
            Vector delta = e.GetPosition(_viewport) - _press.Value;
            if (Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance) _dragged = true;
            // Movement within the threshold is ignored, and at scale 1 there is nothing to pan.
            if (!_dragged || _scale.ScaleX <= 1) return;
            // The offset is taken from the press-time offset plus the total movement, not added
            // step by step, so rounding does not build up.
            _offset.X = _pressOffset.X + delta.X; _offset.Y = _pressOffset.Y + delta.Y;
            ClampOffset();
            _image.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_press == null) return;
            // Only a press that was neither dragged nor part of a double-click zooms in twofold at
            // the pointer.
            bool click = !_dragged && !_skipClick;
            _press = null;
            _image.ReleaseMouseCapture();
            if (click) Zoom(2, e.GetPosition(_viewport));
            UpdateControls(); e.Handled = true;
        }
    }
}
