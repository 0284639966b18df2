/*
 * Plays a multi-frame image from a pack URI in a WPF Image by decoding all frames up front and
 * cycling them on a render-priority DispatcherTimer. Single-frame images are shown statically, and
 * any failure returns null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BusbarPluginV2_R27.Helpers
{
    /// <summary>
    /// Animates a GIF embedded as a pack:// resource. WPF has no animated-image control,
    /// so the GIF's frames are decoded and swapped on a DispatcherTimer at a fixed
    /// frame delay.
    /// </summary>
    public static class GifAnimationHelper
    {
        /// <summary>
        /// Plays the GIF on the image control. Returns the timer so the caller can keep
        /// or stop it; the animation also stops on its own when the control unloads.
        /// </summary>
        public static DispatcherTimer Animate(Image imageControl, string packUri, int frameDelayMs = 80)
        {
            if (imageControl == null || string.IsNullOrEmpty(packUri))
            {
                return null;
            }

            try
            {
                // OnLoad decodes every frame into memory now; an invalid or relative URI throws
                // and lands in the catch.
                var decoder = BitmapDecoder.Create(new Uri(packUri, UriKind.Absolute),
                                                   BitmapCreateOptions.None,
                                                   BitmapCacheOption.OnLoad);
                var frames = new List<BitmapFrame>(decoder.Frames);
                if (frames.Count == 0)
                {
                    return null;
                }

                if (frames.Count == 1)
                {
                    // A single-frame GIF is shown statically.
                    imageControl.Source = frames[0];
                    return null;
                }

                // The Tick lambda captures this counter, so each call keeps its own frame
                // position.
                int currentFrame = 0;
                imageControl.Source = frames[0];

                // The DispatcherTimer binds to the calling thread's dispatcher, so this must run
                // on the control's UI thread. Every frame uses frameDelayMs, whatever delays the
                // GIF itself carries.
                var timer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(frameDelayMs)
                };

                timer.Tick += (s, e) =>
                {
                    // Wraps around: with 4 frames the index runs 0,1,2,3,0,...
                    currentFrame = (currentFrame + 1) % frames.Count;
                    imageControl.Source = frames[currentFrame];
                };
                timer.Start();

                // A later Loaded does not restart the timer; the caller can call Start on the
                // returned timer.
                imageControl.Unloaded += delegate { timer.Stop(); };
                return timer;
            }
            catch (Exception)
            {
                // On any failure, leave the image blank rather than breaking the window.
                return null;
            }
        }
    }
}
