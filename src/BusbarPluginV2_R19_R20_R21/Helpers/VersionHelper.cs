/*
 * Compares dot-separated version strings part by part as integers. It also turns the comparison of
 * a project's family revision against the database version into a status.
 */
using System;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    public static class VersionHelper
    {
        public static int CompareVersions(string currentVersion, string otherVersion)
        {
            if (string.IsNullOrWhiteSpace(currentVersion) || string.IsNullOrWhiteSpace(otherVersion))
                return 0;

            try
            {
                // int.Parse throws on segments such as "2a" or the empty part in "1..2", sending
                // the comparison to the text fallback below.
                var currentParts = currentVersion.Trim().Split('.').Select(int.Parse).ToArray();
                var otherParts = otherVersion.Trim().Split('.').Select(int.Parse).ToArray();
                int maxLength = Math.Max(currentParts.Length, otherParts.Length);

                // Missing parts count as 0, so "1.2" equals "1.2.0"; parts compare by value, so
                // "1.10" is newer than "1.9".
                for (int i = 0; i < maxLength; i++)
                {
                    int currentPart = i < currentParts.Length ? currentParts[i] : 0;
                    int otherPart = i < otherParts.Length ? otherParts[i] : 0;

                    if (currentPart < otherPart) return -1;
                    if (currentPart > otherPart) return 1;
                }

                return 0;
            }
            catch
            {
                // The fallback compares text case-insensitively and may return any negative or
                // positive number, not just -1 or 1; GetStatus uses only the sign.
                return string.Compare(currentVersion.Trim(), otherVersion.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        public enum FamilyVersionStatus
        {
            UpdateRequired,
            UpToDate,
            NewerThanDatabase,
            Unknown
        }

        public static FamilyVersionStatus GetStatus(string projectRevision, string databaseVersion)
        {
            // A blank value on either side gives Unknown before any comparison.
            if (string.IsNullOrWhiteSpace(projectRevision) || string.IsNullOrWhiteSpace(databaseVersion))
                return FamilyVersionStatus.Unknown;

            int comparison = CompareVersions(projectRevision, databaseVersion);
            // A project revision lower than the database version means the family needs updating,
            // e.g. "1.2" against "1.3".
            if (comparison < 0) return FamilyVersionStatus.UpdateRequired;
            if (comparison > 0) return FamilyVersionStatus.NewerThanDatabase;
            return FamilyVersionStatus.UpToDate;
        }
    }
}
