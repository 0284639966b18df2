/*
 * Turns image data from a URL, a file path or a base64 string into frozen WPF bitmaps, either at a
 * fixed pixel size or at native size, and can centre a scaled icon on a larger transparent square.
 * Each loader decodes fully into memory before it returns and turns any failure into null, so
 * callers only need to test for null. URL loaders block the calling thread until the shared
 * HttpClient finishes the download. The padded variants pass a sized loader's result to
 * CenterOnCanvas, which passes null through.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    public static class ImageHelper
    {
        /// <summary>
        /// One client is shared by all URL loaders in this class instead of one per call.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public static BitmapSource LoadImageFromUrl(string url, int width, int height)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                // Waits synchronously for the download; any network or HTTP error is raised here
                // and caught below.
                byte[] imageBytes = _httpClient.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using (var memoryStream = new MemoryStream(imageBytes))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                    // disposed when the using block ends.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // Setting both decode sizes forces exactly width by height pixels even if that
                    // changes the aspect ratio; a value of 0 leaves that dimension unconstrained.
                    bmp.DecodePixelWidth = width;
                    bmp.DecodePixelHeight = height;
                    bmp.StreamSource = memoryStream;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only so threads other than the one that
                    // created it can use it.
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static BitmapSource LoadImageFromFile(string path, int width, int height)
        {
            // A relative path can pass File.Exists but makes the absolute Uri constructor throw,
            // and the catch turns that into null.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = width;
                bmp.DecodePixelHeight = height;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();

                return bmp;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Uses the same download path as LoadImageFromUrl but sets no decode size, so the bitmap
        /// keeps its native pixel dimensions.
        /// </summary>
        public static BitmapSource LoadImageFromUrlNative(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                byte[] imageBytes = _httpClient.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using (var memoryStream = new MemoryStream(imageBytes))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = memoryStream;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes at width by height like LoadImageFromUrl, but from in-memory base64 text instead
        /// of a download; blank or whitespace input returns null at once.
        /// </summary>
        public static BitmapSource LoadImageFromBase64(string base64, int width, int height)
        {
            if (string.IsNullOrWhiteSpace(base64)) return null;
            try
            {
                // Malformed base64 throws FormatException here, which becomes a null result.
                byte[] imageBytes = Convert.FromBase64String(base64);
                using (var memoryStream = new MemoryStream(imageBytes))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = width;
                    bmp.DecodePixelHeight = height;
                    bmp.StreamSource = memoryStream;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Loads a base64 icon, scales it to iconSize×iconSize and
        /// centres it on a transparent canvasSize×canvasSize canvas.</summary>
        public static BitmapSource LoadImageFromBase64Padded(
            string base64, int canvasSize, int iconSize)
        {
            // A failed load yields null, and CenterOnCanvas returns it unchanged.
            return CenterOnCanvas(
                LoadImageFromBase64(base64, iconSize, iconSize),
                canvasSize, iconSize);
        }

        /// <summary>Downloads a URL icon, scales it to iconSize×iconSize and
        /// centres it on a transparent canvasSize×canvasSize canvas.</summary>
        public static BitmapSource LoadImageFromUrlPadded(
            string url, int canvasSize, int iconSize)
        {
            return CenterOnCanvas(
                LoadImageFromUrl(url, iconSize, iconSize),
                canvasSize, iconSize);
        }

        /// <summary>Centres a BitmapSource on a transparent canvas of the given
        /// size. Falls back to the unmodified icon on any rendering error.</summary>
        private static BitmapSource CenterOnCanvas(
            BitmapSource icon, int canvasSize, int iconSize)
        {
            if (icon == null) return null;
            try
            {
                // The margins are equal on both sides: a 32 canvas with a 16 icon gives an offset
                // of 8, while an icon larger than the canvas gives a negative offset and is
                // cropped.
                double offset = (canvasSize - iconSize) / 2.0;

                var visual = new System.Windows.Media.DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    dc.DrawImage(icon,
                        new System.Windows.Rect(offset, offset, iconSize, iconSize));
                }

                // At 96 DPI one device-independent unit is one pixel, so the canvas is exactly
                // canvasSize pixels square, and Pbgra32 keeps the unpainted area transparent.
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    canvasSize, canvasSize, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(visual);
                rtb.Freeze();
                return rtb;
            }
            catch
            {
                return icon;
            }
        }

        /// <summary>Decodes a base64 string into a frozen BitmapSource for
        /// use as RibbonToolTip image / expanded image.
        /// Unlike LoadImageFromBase64, this preserves the native image
        /// dimensions — no DecodePixel* constraints because tooltip images
        /// are independent of button sizes and are rendered by WPF RibbonToolTip.</summary>
        public static BitmapSource LoadTooltipImageFromBase64(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64)) return null;
            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64);
                using (var memoryStream = new MemoryStream(imageBytes))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = memoryStream;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The URL counterpart of LoadTooltipImageFromBase64: it downloads and decodes at native
        /// size and returns null on any failure.
        /// </summary>
        public static BitmapSource LoadTooltipImageFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                byte[] imageBytes = _httpClient.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using (var memoryStream = new MemoryStream(imageBytes))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = memoryStream;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
