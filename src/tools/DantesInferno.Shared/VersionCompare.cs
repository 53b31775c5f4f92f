/*
 * SemanticVersion turns version strings such as "v1.2.3-beta.2+abc" into four numbers plus
 * prerelease and metadata text. CompareTo orders them, and the comparison operators wrap it.
 * ToString writes the version back in a shortened form. ReleaseAsset only pairs a release file's
 * name with its download URL.
 */
using System;
using System.Text.RegularExpressions;

namespace DantesInferno
{
    public class ReleaseAsset
    {
        public string Name { get; set; }
        public string BrowserDownloadUrl { get; set; }
    }

    public class SemanticVersion : IComparable<SemanticVersion>
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Revision { get; set; }
        public string Prerelease { get; set; }
        public string BuildMetadata { get; set; }

        public static SemanticVersion Parse(string input)
        {
            var version = new SemanticVersion();
            if (string.IsNullOrWhiteSpace(input))
            {
                return version;
            }

            string normalized = input.Trim().ToLowerInvariant();
            normalized = Regex.Replace(normalized, @"^v", string.Empty, RegexOptions.IgnoreCase);

            // Metadata is cut off before the prerelease, so in "1.0+a-b" the metadata is "a-b" and
            // there is no prerelease.
            if (normalized.Contains("+"))
            {
                int metaSplit = normalized.IndexOf("+");
                version.BuildMetadata = normalized.Substring(metaSplit + 1);
                normalized = normalized.Substring(0, metaSplit);
            }

            if (normalized.Contains("-"))
            {
                int preSplit = normalized.IndexOf("-");
                version.Prerelease = normalized.Substring(preSplit + 1);
                normalized = normalized.Substring(0, preSplit);
            }

            var parts = normalized.Split('.');
            int major = 0, minor = 0, build = 0, revision = 0;

            // A failed TryParse leaves 0, and parts beyond the fourth are ignored.
            if (parts.Length > 0) int.TryParse(parts[0], out major);
            if (parts.Length > 1) int.TryParse(parts[1], out minor);
            if (parts.Length > 2) int.TryParse(parts[2], out build);
            if (parts.Length > 3) int.TryParse(parts[3], out revision);

            version.Major = major;
            version.Minor = minor;
            version.Build = build;
            version.Revision = revision;

            return version;
        }

        /// <summary>
        /// Compares the four numbers first, then the prerelease; BuildMetadata is ignored, so
        /// "1.0+a" and "1.0+b" compare equal.
        /// </summary>
        public int CompareTo(SemanticVersion other)
        {
            if (other == null) return 1;

            int res = Major.CompareTo(other.Major);
            if (res != 0) return res;

            res = Minor.CompareTo(other.Minor);
            if (res != 0) return res;

            res = Build.CompareTo(other.Build);
            if (res != 0) return res;

            res = Revision.CompareTo(other.Revision);
            if (res != 0) return res;

            bool thisHasPre = !string.IsNullOrEmpty(Prerelease);
            bool otherHasPre = !string.IsNullOrEmpty(other.Prerelease);

            if (!thisHasPre && !otherHasPre) return 0;
            if (!thisHasPre) return 1;  // 1.0.0 > 1.0.0-beta
            if (!otherHasPre) return -1; // 1.0.0-beta < 1.0.0

            // Dot-separated identifiers are compared one by one, numerically when both are
            // integers, so "beta.10" is above "beta.2", and ordinally otherwise. When all shared
            // parts match, the shorter list is lower, so "rc" comes before "rc.1".
            string[] thisParts = Prerelease.Split('.');
            string[] otherParts = other.Prerelease.Split('.');

            int maxParts = Math.Max(thisParts.Length, otherParts.Length);
            for (int i = 0; i < maxParts; i++)
            {
                if (i >= thisParts.Length) return -1;
                if (i >= otherParts.Length) return 1;

                int thisInt, otherInt;
                bool thisIsInt = int.TryParse(thisParts[i], out thisInt);
                bool otherIsInt = int.TryParse(otherParts[i], out otherInt);

                if (thisIsInt && otherIsInt)
                {
                    res = thisInt.CompareTo(otherInt);
                    if (res != 0) return res;
                }
                else
                {
                    res = string.Compare(thisParts[i], otherParts[i], StringComparison.Ordinal);
                    if (res != 0) return res;
                }
            }

            return 0;
        }

        public override string ToString()
        {
            string baseVer = Revision > 0 ? $"{Major}.{Minor}.{Build}.{Revision}" :
                             Build > 0 ? $"{Major}.{Minor}.{Build}" : $"{Major}.{Minor}";
            
            if (!string.IsNullOrEmpty(Prerelease))
            {
                baseVer += "-" + Prerelease;
            }
            if (!string.IsNullOrEmpty(BuildMetadata))
            {
                baseVer += "+" + BuildMetadata;
            }
            return baseVer;
        }

        /// <summary>
        /// These call a.CompareTo(b), so a null on the left throws NullReferenceException, while a
        /// null on the right counts as lower.
        /// </summary>
        public static bool operator >(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) > 0;
        public static bool operator <(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) < 0;
        public static bool operator >=(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) >= 0;
        public static bool operator <=(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) <= 0;
    }
}
