using System;

namespace CyvovelCommon.Utils
{
    /// <summary>
    /// Compares dotted versions such as "26.2.000" and "25.12" part by part as numbers. Missing
    /// parts count as 0, so "26.2.000" equals "26.2". A missing version, or a part that is not a
    /// number, counts as 0 (older than any real version).
    /// </summary>
    public static class CustomVersionComparer
    {
        public static VersionComparisonResult Compare(string version, string otherVersion)
        {
            var parts = Split(version);
            var otherParts = Split(otherVersion);
            int length = Math.Max(parts.Length, otherParts.Length);
            for (int i = 0; i < length; i++)
            {
                long part = i < parts.Length ? parts[i] : 0;
                long otherPart = i < otherParts.Length ? otherParts[i] : 0;
                if (part < otherPart)
                {
                    return VersionComparisonResult.Smaller;
                }
                if (part > otherPart)
                {
                    return VersionComparisonResult.Bigger;
                }
            }
            return VersionComparisonResult.VersionsAreEqual;
        }

        private static long[] Split(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return new long[0];
            }
            var texts = version.Trim().Split('.');
            var numbers = new long[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                long.TryParse(texts[i].Trim(), out numbers[i]);
            }
            return numbers;
        }
    }
}
