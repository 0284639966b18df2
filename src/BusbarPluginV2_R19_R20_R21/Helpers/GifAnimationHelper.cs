/*
 * Loads an image from an absolute URI, such as a pack URI, and if it has several frames cycles
 * them on a WPF Image with a dispatcher timer, showing every frame for the same fixed delay.
 * Returns the running timer so the caller can stop it, or null when there is nothing to animate or
 * loading fails.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Net.Http;
using System.IO;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    public static class GifAnimationHelper
    {
        public static System.Windows.Threading.DispatcherTimer Animate(Image imageControl, string packUri, int frameDelayMs = 80)
        {
            if (imageControl == null || string.IsNullOrEmpty(packUri))
                return null;

            try
            {
                // OnLoad decodes every frame now, so the tick handler only swaps sources that are
                // already loaded.
                var decoder = BitmapDecoder.Create(new Uri(packUri, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var frames = new List<BitmapFrame>(decoder.Frames);
                if (frames.Count == 0) return null;
                if (frames.Count == 1)
                {
                    imageControl.Source = frames[0];
                    return null; // static image, no timer needed
                }

                int current = 0;
                imageControl.Source = frames[0];

                var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
                timer.Interval = TimeSpan.FromMilliseconds(frameDelayMs);
                timer.Tick += (s, e) =>
                {
                    // Wraps back to the first frame; with three frames the index runs 0, 1, 2, 0.
                    current = (current + 1) % frames.Count;
                    imageControl.Source = frames[current];
                };
                timer.Start();

                imageControl.Unloaded += (s, e) => timer.Stop();
                return timer;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
