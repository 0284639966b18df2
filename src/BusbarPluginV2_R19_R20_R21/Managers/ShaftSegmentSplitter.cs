using System;
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// Computes how to span a vertical gap with real, standard-length busbar
    /// pieces plus a custom remainder, merging any remainder shorter than
    /// <c>minStubMm</c> into the last standard piece.
    /// </summary>
    public static class ShaftSegmentSplitter
    {
        /// <summary>
        /// Splits a gap into segment lengths (mm).
        ///
        /// Normally: as many standard pieces as fit + one remainder as its own
        /// piece.
        ///
        /// Exception — the leftover is shorter than minStubMm: merge it into the
        /// last standard piece. If that combined length exceeds
        /// <paramref name="preferredShortSegmentMm"/>, it is split into one piece
        /// of that length plus the rest.
        ///
        /// A gap shorter than one standard piece becomes a single custom piece.
        /// </summary>
        public static List<double> SplitGapIntoSegments(
            double gapMm, double standardLengthMm,
            double minStubMm = 350, double preferredShortSegmentMm = 2000)
        {
            var segments = new List<double>();
            // Zero or negative input gives an empty list.
            if (gapMm <= 0 || standardLengthMm <= 0) return segments;

            // For example, a 7400 mm gap with 3000 mm pieces gives 2 whole pieces and a 1400 mm
            // remainder, so the result is [3000, 3000, 1400].
            int wholePieces = (int)Math.Floor(gapMm / standardLengthMm);
            double remainder = gapMm - wholePieces * standardLengthMm;

            // A gap shorter than one standard piece stays whole, even below minStubMm.
            if (wholePieces == 0)
            {
                segments.Add(gapMm);
                return segments;
            }

            // A remainder under 1e-6 mm counts as an exact multiple.
            if (remainder < 1e-6)
            {
                for (int i = 0; i < wholePieces; i++) segments.Add(standardLengthMm);
                return segments;
            }

            if (remainder >= minStubMm)
            {
                for (int i = 0; i < wholePieces; i++) segments.Add(standardLengthMm);
                segments.Add(remainder);
                return segments;
            }

            // remainder < minStubMm: fold it into the last real full piece
            // instead of leaving it as its own too-short stub.
            double combined = standardLengthMm + remainder;
            // For example, a 6200 mm gap gives a 200 mm remainder. The combined piece is 3200,
            // which is over 2000, so the result is [3000, 2000, 1200]. With 1500 mm pieces, a 3100
            // mm gap gives [1500, 1600].
            for (int i = 0; i < wholePieces - 1; i++) segments.Add(standardLengthMm);

            if (combined <= preferredShortSegmentMm)
            {
                segments.Add(combined);
            }
            else
            {
                segments.Add(preferredShortSegmentMm);
                segments.Add(combined - preferredShortSegmentMm);
            }

            return segments;
        }
    }
}
