/*
 * Turns a #RRGGBB hex string into a frozen SolidColorBrush for XAML bindings, returning null for
 * any other input; it converts one way only.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    // Local XAML brush converter.
    //
    // Accepts a #RRGGBB hex value and returns a frozen SolidColorBrush; any other
    // input yields null.
    public sealed class RalHexBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var hex = (value as string)?.Trim();
            // A length of 7 allows only '#' plus six digits, so #RGB and eight-digit alpha forms
            // are rejected.
            if (hex == null || hex.Length != 7 || hex[0] != '#')
                return null;

            uint rgb;
            if (!uint.TryParse(hex.Substring(1),
                System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture,
                out rgb))
                return null;

            // For #1E90FF, rgb is 0x1E90FF, and the shifts and byte casts give red 0x1E, green
            // 0x90 and blue 0xFF.
            var brush = new SolidColorBrush(Color.FromRgb(
                (byte)(rgb >> 16),
                (byte)(rgb >> 8),
                (byte)rgb));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Two-way bindings leave their source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
