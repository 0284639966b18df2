/*
 * Turns image bytes from a URL, a local file or base64 text into frozen BitmapSource objects,
 * either decoded down to a requested size or at native size. It can also centre an icon on a
 * larger transparent square. Every loader returns null on empty input or any failure instead of
 * throwing. URL loaders share one HttpClient and block on the download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BusbarPluginV2_R27.Helpers
{
    /// <summary>
    /// Shared image loading helpers. Icons are THUMBNAILS, so they're decoded with
    /// DecodePixelWidth/Height: the bitmap is held at the thumbnail size, not at the
    /// source's full resolution.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// Uses the default timeout of 100 s and has no per-call headers.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Loads an image from a URL, decoded to the requested pixel size at load and frozen.
        /// </summary>
        public static BitmapSource LoadImageFromUrl(string url, int width, int height)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            try
            {
                // Blocks the calling thread until the download ends. Non-success statuses throw
                // and end in the catch.
                var bytes = _httpClient.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using (var stream = new MemoryStream(bytes))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad: the stream is disposed right after EndInit.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // Setting both width and height forces that exact size, so a 400x200 source
                    // decoded at 32x32 loses its aspect ratio.
                    bitmap.DecodePixelWidth = width;
                    bitmap.DecodePixelHeight = height;
                    bitmap.StreamSource = stream;
                    // With OnLoad, EndInit decodes the whole stream here, which lets the using
                    // block dispose the MemoryStream right after.
                    bitmap.EndInit();
                    // Frozen bitmaps are read-only and may be loaded on a worker thread and shown
                    // on the UI thread.
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception)
            {
                // Network errors and undecodable data both give null, so callers can't tell which
                // failure happened.
                return null;
            }
        }

        /// <summary>
        /// Loads a local file, decoded to the requested pixel size and frozen.
        /// </summary>
        public static BitmapSource LoadImageFromFile(string path, int width, int height)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad also means the file is not kept open or locked after loading.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = width;
                bitmap.DecodePixelHeight = height;
                // A relative path throws UriFormatException and returns null, so callers must pass
                // a full path.
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads an image from a URL at its NATIVE size, without decode-time resizing.
        /// </summary>
        public static BitmapSource LoadImageFromUrlNative(string url)
        {
            // Works like LoadImageFromUrl but without a decode size, so memory grows with the
            // source's full resolution.
            if (string.IsNullOrEmpty(url))
                return null;

            try
            {
                var bytes = _httpClient.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using (var stream = new MemoryStream(bytes))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads an image from base64 text and decodes it to the requested pixel size.
        /// </summary>
        public static BitmapSource LoadImageFromBase64(string base64, int width, int height)
        {
            if (string.IsNullOrWhiteSpace(base64))
                return null;

            try
            {
                // Invalid base64, including text with a "data:...;base64," prefix, throws
                // FormatException and returns null.
                var bytes = Convert.FromBase64String(base64);
                using (var stream = new MemoryStream(bytes))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.DecodePixelWidth = width;
                    bitmap.DecodePixelHeight = height;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads a base64 image at iconSize x iconSize and re-renders it onto a transparent
        /// canvasSize x canvasSize canvas, centred.
        /// </summary>
        public static BitmapSource LoadImageFromBase64Padded(string base64, int canvasSize, int iconSize)
        {
            // The icon is decoded at iconSize first, so the canvas render doesn't rescale it; a
            // null from the loader passes straight through.
            return CenterOnCanvas(LoadImageFromBase64(base64, iconSize, iconSize), canvasSize, iconSize);
        }

        /// <summary>
        /// Loads an image from a URL at iconSize x iconSize, then re-renders it onto a
        /// transparent canvasSize x canvasSize canvas, centred.
        /// </summary>
        public static BitmapSource LoadImageFromUrlPadded(string url, int canvasSize, int iconSize)
        {
            return CenterOnCanvas(LoadImageFromUrl(url, iconSize, iconSize), canvasSize, iconSize);
        }

        /// <summary>Renders an icon centred on a transparent canvas. Returns the original
        /// bitmap when the canvas render fails.</summary>
        private static BitmapSource CenterOnCanvas(BitmapSource icon, int canvasSize, int iconSize)
        {
            // Null propagates, so the padded loaders fail on the same inputs as the plain ones.
            if (icon == null)
                return null;

            try
            {
                // Example: canvas 32 and icon 24 give offset 4, a transparent border of 4 on each
                // side; an icon larger than the canvas gets a negative offset and is cropped
                // equally on every side.
                double offset = (canvasSize - iconSize) / 2.0;
                var visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    dc.DrawImage(icon, new Rect(offset, offset, iconSize, iconSize));
                }

                // At 96 DPI one device-independent unit is one pixel, so the offsets above are
                // pixels, and Pbgra32 keeps the undrawn area transparent.
                var render = new RenderTargetBitmap(canvasSize, canvasSize, 96, 96, PixelFormats.Pbgra32);
                render.Render(visual);
                render.Freeze();
                return render;
            }
            catch
            {
                // The fallback is the unpadded icon, so callers may get an iconSize bitmap instead
                // of a canvasSize one.
                return icon;
            }
        }

        /// <summary>
        /// Loads a base64 image at its NATIVE size (no decode size), for tooltip images.
        /// </summary>
        public static BitmapSource LoadTooltipImageFromBase64(string base64)
        {
            // Same decoding as LoadImageFromBase64 but with no size limit, so the tooltip shows
            // the source at full resolution.
            if (string.IsNullOrWhiteSpace(base64))
                return null;

            try
            {
                var bytes = Convert.FromBase64String(base64);
                using (var stream = new MemoryStream(bytes))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads an image from a URL at its NATIVE size (no decode size), for tooltip images.
        /// </summary>
        public static BitmapSource LoadTooltipImageFromUrl(string url)
        {
            // Behaves like LoadImageFromUrlNative.
            if (string.IsNullOrEmpty(url))
                return null;

            try
            {
                var bytes = _httpClient.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using (var stream = new MemoryStream(bytes))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
