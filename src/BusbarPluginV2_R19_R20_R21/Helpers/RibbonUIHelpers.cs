/*
 * Adds lazily downloaded videos to Revit ribbon tooltips, caches those videos on disk, and also
 * provides quaternion math for rotations given as Revit XYZ vectors. AttachVideoToolTip installs a
 * new RibbonToolTip, registers it in a static map and subscribes once to
 * ComponentManager.ToolTipOpened. When a registered tooltip opens, the handler asks the shared
 * TooltipVideoCache for a local file and sets ExpandedVideo on the popup's dispatcher. The cache
 * is created on the first attach and dropped by ShutdownVideoToolTips; pending handlers compare
 * cache identity so that results arriving after shutdown are discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using BusbarPluginV2_R19_R20_R21.Services;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    /// <summary>
    /// Optional Ribbon tooltip video support. Download is deferred until Revit
    /// actually displays the tooltip; plugin startup performs no network I/O.
    /// </summary>
    public static class RibbonUIHelpers
    {
        /// <summary>
        /// Created on the first attach and set to null by ShutdownVideoToolTips, which pending
        /// handlers read as a signal to discard their result.
        /// </summary>
        private static TooltipVideoCache _videoCache;
        private static bool _listening;

        /// <summary>
        /// Attaches an optional, lazily downloaded tooltip video when
        /// <paramref name="videoUrl"/> is HTTP(S). Empty or invalid values retain
        /// the existing static tooltip unchanged.
        /// </summary>
        public static void AddLazyVideoToolTip(Autodesk.Revit.UI.RibbonItem item,
            string title, string content, string expandedContent, string videoUrl)
        {
            if (item == null || !TooltipVideoCache.IsVideoUrl(videoUrl)) return;
            try
            {
                // The underlying Autodesk.Windows item is reached by calling the non-public
                // getRibbonItem method through reflection; if the method is missing or returns
                // another type, the item is left unchanged, and any exception is swallowed.
                var method = typeof(Autodesk.Revit.UI.RibbonItem).GetMethod(
                    "getRibbonItem", BindingFlags.Instance | BindingFlags.NonPublic);
                var native = method?.Invoke(item, null) as Autodesk.Windows.RibbonItem;
                if (native == null) return;

                // A null title falls back to the button's ItemText.
                AttachVideoToolTip(native, title ?? item.ItemText,
                    content, expandedContent, videoUrl);
            }
            catch (Exception)
            {
            }
        }

        internal static void AttachVideoToolTip(Autodesk.Windows.RibbonItem item,
            string title, string content, string expandedContent, string videoUrl)
        {
            if (item == null || !TooltipVideoCache.IsVideoUrl(videoUrl)) return;

            // Preserve the existing tooltip's images and help link.
            // Only ExpandedVideo is resolved asynchronously.
            var existing = item.ToolTip as RibbonToolTip;
            // A new tooltip object replaces the old one, so the registration below is keyed by the
            // new instance; blank expanded content becomes a single space instead of empty text.
            var tooltip = new RibbonToolTip
            {
                Title = string.IsNullOrWhiteSpace(title) ? item.Text : title,
                Content = content,
                ExpandedContent = string.IsNullOrWhiteSpace(expandedContent)
                    ? " " : expandedContent,
                Image = existing?.Image,
                ExpandedImage = existing?.ExpandedImage,
                HelpSource = existing?.HelpSource ?? item.HelpSource,
                HelpTopic = existing?.HelpTopic ?? item.HelpTopic,
                IsHelpEnabled = existing?.IsHelpEnabled ?? true
            };
            if (_videoCache == null)
            {
                string folder = System.IO.Path.Combine(StorageService.PluginDataRoot,
                    "UI Videos");
                _videoCache = new TooltipVideoCache(folder);
            }
            // Drops the old tooltip's registration when an item is attached again, so only the
            // current tooltip object can receive a video.
            if (existing != null) _videos.Remove(existing);
            _videos[tooltip] = new VideoRegistration { Url = videoUrl };
            item.ToolTip = tooltip;
            if (!_listening)
            {
                ComponentManager.ToolTipOpened += OnToolTipOpened;
                _listening = true;
            }
        }

        /// <summary>
        /// Maps each tooltip object created by AttachVideoToolTip to its URL and download state.
        /// </summary>
        private static readonly Dictionary<RibbonToolTip, VideoRegistration> _videos =
            new Dictionary<RibbonToolTip, VideoRegistration>();

        /// <summary>
        /// Loading prevents a second concurrent download for one tooltip, and RetryAfterUtc delays
        /// a new attempt after a failed one.
        /// </summary>
        private sealed class VideoRegistration
        {
            public string Url;
            public bool Loading;
            public DateTime RetryAfterUtc;
        }

        /// <summary>
        /// Runs whenever any ribbon tooltip opens, but acts only for a registered tooltip that has
        /// no video yet, no download in progress and no active retry delay. Loading is set before
        /// the first await, so reopening the tooltip during a download does not start another one.
        /// </summary>
        private static async void OnToolTipOpened(object sender, EventArgs args)
        {
            if (!(sender is System.Windows.Controls.ToolTip popup) ||
                !(popup.Content is RibbonToolTip tooltip) ||
                !_videos.TryGetValue(tooltip, out VideoRegistration registration) ||
                registration.Loading ||
                tooltip.ExpandedVideo != null ||
                DateTime.UtcNow < registration.RetryAfterUtc)
            {
                return;
            }
            var cache = _videoCache;
            if (cache == null) return;
            registration.Loading = true;

            string localPath = null;
            try
            {
                // Failures, including cancellation, are swallowed and leave localPath null, which
                // schedules a retry below. After ConfigureAwait(false) the method may continue on
                // a pool thread, so tooltip state is changed only through the dispatcher.
                localPath = await cache.GetAsync(registration.Url)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            if (popup.Dispatcher.HasShutdownStarted ||
                popup.Dispatcher.HasShutdownFinished) return;
            try
            {
                await popup.Dispatcher.InvokeAsync(() =>
                {
                    registration.Loading = false;
                    // Discards the result if shutdown replaced the cache or the item was attached
                    // again with a new registration in the meantime.
                    if (!ReferenceEquals(cache, _videoCache) ||
                        !_videos.TryGetValue(tooltip, out VideoRegistration currentRegistration) ||
                        !ReferenceEquals(currentRegistration, registration))
                        return;
                    if (!string.IsNullOrEmpty(localPath))
                    {
                        tooltip.ExpandedVideo = new Uri(localPath,
                            UriKind.Absolute);
                    }
                    else
                    {
                        // After a failed download, a new attempt is made only when the tooltip
                        // opens again at least 30 seconds later.
                        registration.RetryAfterUtc = DateTime.UtcNow.AddSeconds(30);
                    }
                }, DispatcherPriority.Background).Task.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unsubscribes, forgets all registrations and disposes the cache; a later
        /// AttachVideoToolTip call starts over with a fresh cache and a fresh subscription.
        /// </summary>
        public static void ShutdownVideoToolTips()
        {
            try
            {
                if (_listening) ComponentManager.ToolTipOpened -= OnToolTipOpened;
            }
            catch (Exception)
            {
            }
            _listening = false;
            _videos.Clear();
            var oldCache = _videoCache;
            // Invalidate pending delegates before disposal to avoid touching
            // popup dispatchers or a disposed cache during plugin shutdown.
            _videoCache = null;
            try { oldCache?.Dispose(); }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Downloads each HTTP(S) video once into a folder, names the file from a hash of the URL, and
    /// shares one task among concurrent requests for the same URL.
    /// </summary>
    internal sealed class TooltipVideoCache : IDisposable
    {
        private readonly string _folder;
        private readonly HttpClient _client;
        private bool _disposed;
        private readonly object _gate = new object();
        /// <summary>
        /// Holds the tasks still running, keyed by absolute URI; an entry is removed when its task
        /// ends, so a failed URL can be requested again and a finished one is then served from
        /// disk.
        /// </summary>
        private readonly Dictionary<string, Task<string>> _pending =
            new Dictionary<string, Task<string>>(StringComparer.Ordinal);
        /// <summary>
        /// A single slot, so only one download runs at a time across all URLs.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _downloadSlot =
            new System.Threading.SemaphoreSlim(1, 1);
        private readonly System.Threading.CancellationTokenSource _shutdown =
            new System.Threading.CancellationTokenSource();

        internal TooltipVideoCache(string folder, HttpClient client = null)
        {
            _folder = folder;
            // Dispose disposes this client whether it was passed in or created here.
            _client = client ?? new HttpClient();
        }

        internal static bool IsVideoUrl(string value)
        {
            // Only absolute URIs with an http or https scheme count; null, blank and relative
            // values return false.
            return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Returns a stable local file for a remote video. Concurrent callers
        /// share one download; the UI absorbs network, HTTP, empty-response and
        /// HTML-response failures by leaving the static tooltip visible.
        /// </summary>
        internal Task<string> GetAsync(string url)
        {
            if (!IsVideoUrl(url))
                throw new ArgumentException("Expected an HTTP(S) video URL.", "url");
            var uri = new Uri(url.Trim(), UriKind.Absolute);
            // AbsoluteUri normalises the text, so spellings that differ only in scheme or host
            // letter case share one key and one download.
            string key = uri.AbsoluteUri;
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(TooltipVideoCache));
                if (_pending.TryGetValue(key, out Task<string> existing))
                    return existing;
                var task = Task.Run(() => DownloadAsync(uri, _shutdown.Token));
                _pending.Add(key, task);
                // Removes the entry under the same lock, whatever the task's outcome.
                task.ContinueWith(_ =>
                {
                    lock (_gate) { _pending.Remove(key); }
                }, System.Threading.CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return task;
            }
        }

        private async Task<string> DownloadAsync(Uri uri,
            System.Threading.CancellationToken shutdown)
        {
            shutdown.ThrowIfCancellationRequested();
            string fileName;
            using (var sha = SHA256.Create())
            {
                // The SHA-256 of the absolute URI, written as 64 hex characters, gives one stable
                // file name per URL, so the same video is found again in later sessions.
                fileName = BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(uri.AbsoluteUri)))
                    .Replace("-", "");
            }
            string localPath = Path.Combine(_folder, fileName + ".mp4");
            // A fast path that skips waiting for the slot; zero-length files do not count as
            // complete.
            if (IsCompleteFile(localPath)) return localPath;

            // The wait is outside the try, so a cancelled wait never reaches the Release in
            // finally.
            await _downloadSlot.WaitAsync(shutdown).ConfigureAwait(false);
            string temporaryPath = null;
            try
            {
                shutdown.ThrowIfCancellationRequested();
                // Checked again because another download may have produced the file while this one
                // was waiting.
                if (IsCompleteFile(localPath)) return localPath;
                Directory.CreateDirectory(_folder);
                // Download to a unique temporary file and promote only a
                // complete file, preventing Revit from reading a partial file.
                temporaryPath = localPath + "." + Guid.NewGuid().ToString("N") + ".part";
                using (var timeout = System.Threading.CancellationTokenSource
                    .CreateLinkedTokenSource(shutdown))
                {
                    // The whole request, body included, must finish within two minutes, and it
                    // also stops when shutdown is requested.
                    timeout.CancelAfter(TimeSpan.FromMinutes(2));
                    using (var response = await _client.GetAsync(uri,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeout.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // An HTML response is rejected even with a success status, so a web page
                        // is never saved as the video.
                        if (string.Equals(response.Content.Headers.ContentType?.MediaType,
                            "text/html", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("The video URL returned an HTML page.");
                        using (var input = await response.Content.ReadAsStreamAsync()
                            .ConfigureAwait(false))
                        using (var output = new FileStream(temporaryPath,
                            FileMode.CreateNew, FileAccess.Write,
                            FileShare.None, 81920, true))
                        {
                            await input.CopyToAsync(output, 81920,
                                timeout.Token).ConfigureAwait(false);
                            await output.FlushAsync(timeout.Token).ConfigureAwait(false);
                            long? expected = response.Content.Headers.ContentLength;
                            // A file that is empty or shorter than the declared Content-Length is
                            // rejected; when no length is declared, only emptiness is checked.
                            if (output.Length == 0 || (expected.HasValue && output.Length != expected.Value))
                                throw new InvalidDataException("The video download was incomplete.");
                        }
                    }
                }
                shutdown.ThrowIfCancellationRequested();
                if (IsCompleteFile(localPath)) return localPath;
                try
                {
                    // A leftover zero-length target is deleted so the move can succeed; if the
                    // move still fails but another writer completed the file, that file is used.
                    if (File.Exists(localPath)) File.Delete(localPath);
                    File.Move(temporaryPath, localPath);
                }
                catch (IOException) when (IsCompleteFile(localPath))
                {
                }
                return localPath;
            }
            finally
            {
                if (temporaryPath != null)
                {
                    // After a successful move the temporary file no longer exists; after a failure
                    // its partial content is removed, and errors here are ignored.
                    try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                    catch { }
                }
                _downloadSlot.Release();
            }
        }

        private static bool IsCompleteFile(string path)
        {
            return File.Exists(path) && new FileInfo(path).Length > 0;
        }

        /// <summary>
        /// After this, GetAsync calls throw ObjectDisposedException, and cancelling the token
        /// aborts waits and transfers that are already running.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _shutdown.Cancel();
            _client.Dispose();
        }
    }

    /// <summary>
    /// A quaternion with scalar part W and vector part X, Y, Z; its properties can be changed.
    /// </summary>
    public class Quaternion
    {
        public double W { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Quaternion(double w, double x, double y, double z)
        {
            W = w; X = x; Y = y; Z = z;
        }

        public Quaternion Inverse()
        {
            // This is the squared norm; the result is the conjugate divided by it, which for a
            // unit quaternion is just the conjugate.
            double norm = W * W + X * X + Y * Y + Z * Z;
            return new Quaternion(W / norm, -X / norm, -Y / norm, -Z / norm);
        }

        /// <summary>
        /// The Hamilton product, which is not commutative: q1 * q2 generally differs from q2 * q1.
        /// </summary>
        public static Quaternion operator *(Quaternion q1, Quaternion q2)
        {
            return new Quaternion(
                q1.W * q2.W - q1.X * q2.X - q1.Y * q2.Y - q1.Z * q2.Z,
                q1.W * q2.X + q1.X * q2.W + q1.Y * q2.Z - q1.Z * q2.Y,
                q1.W * q2.Y - q1.X * q2.Z + q1.Y * q2.W + q1.Z * q2.X,
                q1.W * q2.Z + q1.X * q2.Y - q1.Y * q2.X + q1.Z * q2.W
            );
        }

        /// <summary>Builds from a right-handed orthonormal 3×3 rotation matrix,
        /// given as its three column vectors. Picks the largest diagonal term
        /// rather than always using the trace.</summary>
        public static Quaternion FromRotationMatrix(XYZ xColumn, XYZ yColumn, XYZ zColumn)
        {
            // Matrix elements (row, column): column vectors are the matrix's columns
            double m00 = xColumn.X, m01 = yColumn.X, m02 = zColumn.X;
            double m10 = xColumn.Y, m11 = yColumn.Y, m12 = zColumn.Y;
            double m20 = xColumn.Z, m21 = yColumn.Z, m22 = zColumn.Z;

            double trace = m00 + m11 + m22;
            double wOut, xOut, yOut, zOut;

            // The branch keeps the square root argument large, which avoids dividing by a tiny s.
            // The identity gives trace 3, s = 0.25 and (1, 0, 0, 0). A half turn about Z has m00 =
            // m11 = -1 and m22 = 1, so it reaches the last branch with s = 4 and gives (0, 0, 0,
            // 1).
            if (trace > 0.0)
            {
                double s = 0.5 / Math.Sqrt(trace + 1.0);
                wOut = 0.25 / s;
                xOut = (m21 - m12) * s;
                yOut = (m02 - m20) * s;
                zOut = (m10 - m01) * s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = 2.0 * Math.Sqrt(1.0 + m00 - m11 - m22);
                wOut = (m21 - m12) / s;
                xOut = 0.25 * s;
                yOut = (m01 + m10) / s;
                zOut = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = 2.0 * Math.Sqrt(1.0 + m11 - m00 - m22);
                wOut = (m02 - m20) / s;
                xOut = (m01 + m10) / s;
                yOut = 0.25 * s;
                zOut = (m12 + m21) / s;
            }
            else
            {
                double s = 2.0 * Math.Sqrt(1.0 + m22 - m00 - m11);
                wOut = (m10 - m01) / s;
                xOut = (m02 + m20) / s;
                yOut = (m12 + m21) / s;
                zOut = 0.25 * s;
            }

            return new Quaternion(wOut, xOut, yOut, zOut);
        }

        /// <summary>Converts a quaternion to an axis-angle rotation.
        /// Re-normalizes the quaternion first.</summary>
        public static void QuaternionToAxisAngle(Quaternion q, out XYZ axis, out double angle)
        {
            // Normalises q in place, so the caller's instance is changed.
            double norm = Math.Sqrt(q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z);
            q.W /= norm; q.X /= norm; q.Y /= norm; q.Z /= norm;

            // The angle is in radians between 0 and 2π, and w below equals sin(angle/2).
            angle = 2.0 * Math.Acos(q.W);
            double w = Math.Sqrt(1.0 - q.W * q.W);

            // Near a zero or full-turn angle the axis is ill-defined, so the vector part is
            // returned without scaling. For example, (0, 0, 0, 1) gives angle π, w = 1 and axis
            // (0, 0, 1).
            if (w < 0.001)
                axis = new XYZ(q.X, q.Y, q.Z);
            else
                axis = new XYZ(q.X / w, q.Y / w, q.Z / w);
        }
    }
}
