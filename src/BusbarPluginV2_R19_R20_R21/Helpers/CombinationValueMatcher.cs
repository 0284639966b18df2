/*
 * Decides whether two values refer to the same choice, first by case-insensitive text and then by
 * numeric closeness, and finds a value's position in a list of choices. With the protection flag,
 * a leading "IP" is removed from both sides before comparing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    internal static class CombinationValueMatcher
    {
        internal static bool TryNumber(string value, out double number)
        {
            // A comma is turned into a dot, so "1,5" parses as 1.5 under the invariant culture;
            // NaN and infinity are rejected even when parsing succeeds.
            return double.TryParse((value ?? string.Empty).Trim().Replace(',', '.'),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
                   !double.IsNaN(number) && !double.IsInfinity(number);
        }

        internal static bool Matches(string left, string right, bool protection = false)
        {
            left = (left ?? string.Empty).Trim();
            right = (right ?? string.Empty).Trim();
            // Empty or blank values never match, not even each other.
            if (left.Length == 0 || right.Length == 0)
                return false;
            if (protection)
            {
                // With protection on, "IP 54" and "ip54" both reduce to "54" and match.
                if (left.StartsWith("IP", StringComparison.OrdinalIgnoreCase)) left = left.Substring(2).Trim();
                if (right.StartsWith("IP", StringComparison.OrdinalIgnoreCase)) right = right.Substring(2).Trim();
            }
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;
            double a, b;
            // The tolerance is the larger of 1e-6 and one billionth of the bigger magnitude:
            // "2.0000001" matches "2", while values near 1e9 may differ by up to about 1.
            return TryNumber(left, out a) && TryNumber(right, out b) &&
                   Math.Abs(a - b) <= Math.Max(1e-6, Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-9);
        }

        internal static int FindIndex(IList<string> choices, string value, bool protection = false)
        {
            // Returns the first matching index, so with duplicate choices the earlier one wins;
            // returns -1 when none match.
            for (int i = 0; i < choices.Count; i++)
                if (Matches(choices[i], value, protection)) return i;
            return -1;
        }

        internal static string PositiveNumber(double value)
        {
            // Zero, negative and non-finite values give an empty string; others use up to 15
            // significant digits with a dot, e.g. 1.5 gives "1.5".
            return value <= 0.0 || double.IsNaN(value) || double.IsInfinity(value)
                ? string.Empty
                : value.ToString("G15", CultureInfo.InvariantCulture);
        }
    }
}
