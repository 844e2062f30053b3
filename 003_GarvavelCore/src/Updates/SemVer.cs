using System;

namespace Garvavel.Core.Updates
{
    /// <summary>
    /// Deliberately minimal <c>x.y.z[-prerelease]</c> comparison. NuGet.Versioning is intentionally NOT
    /// pulled into the closure. Build metadata (<c>+…</c>) is not used by the app. A pre-release sorts
    /// BEFORE its release when the numeric parts tie (<c>7.4.0-rc1 &lt; 7.4.0</c>), matching SemVer 2.0.
    /// </summary>
    public static class SemVer
    {
        /// <summary>-1 / 0 / +1 ordering for RELEASE-style versions (self-update). A pre-release tag
        /// (…-beta) is ORDINAL-compared as a tiebreak only, so this is not a full SemVer pre-release
        /// comparison and is meant for releases.</summary>
        public static int Compare(string a, string b)
        {
            // If either side fails to parse, the result is 0 (equal). In UpdateChecker that reads
            // as "no update" instead of a false update.
            if (!TryParse(a, out Parts pa) || !TryParse(b, out Parts pb)) return 0;
            int c = pa.Major.CompareTo(pb.Major);
            if (c != 0) return c;
            c = pa.Minor.CompareTo(pb.Minor);
            if (c != 0) return c;
            c = pa.Patch.CompareTo(pb.Patch);
            if (c != 0) return c;
            bool aPre = !string.IsNullOrEmpty(pa.PreRelease);
            bool bPre = !string.IsNullOrEmpty(pb.PreRelease);
            // A version with a pre-release tag sorts before the bare release of the same numbers;
            // 7.4.0-rc1 is less than 7.4.0.
            if (aPre && !bPre) return -1;
            if (!aPre && bPre) return 1;
            if (!aPre) return 0;
            // Ordinal comparison, so "rc10" sorts before "rc2".
            return string.CompareOrdinal(pa.PreRelease, pb.PreRelease);
        }

        /// <summary>Parses <c>[v]x.y.z[-pre]</c> / <c>[v]x.y</c> / <c>[v]x</c>; missing parts are 0.</summary>
        public static bool TryParse(string text, out Parts parts)
        {
            parts = default(Parts);
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            // The first test is already case-insensitive, so the second adds nothing; either way
            // one leading v or V is stripped.
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase) || s.StartsWith("V", StringComparison.Ordinal))
                s = s.Substring(1);
            string pre = null;
            int dash = s.IndexOf('-');
            // Only the first dash splits, so "1.2.3-rc-1" has pre-release "rc-1". A "+build"
            // suffix is not split off and makes the int parse fail.
            if (dash >= 0) { pre = s.Substring(dash + 1); s = s.Substring(0, dash); }
            string[] core = s.Split('.');
            if (core.Length < 1 || core.Length > 3) return false;
            // int.TryParse allows a sign and surrounding spaces, so " 1" or "-1" parse as numbers.
            if (!int.TryParse(core[0], out int major)) return false;
            int minor = 0, patch = 0;
            if (core.Length >= 2 && !int.TryParse(core[1], out minor)) return false;
            if (core.Length >= 3 && !int.TryParse(core[2], out patch)) return false;
            parts = new Parts(major, minor, patch, pre);
            return true;
        }

        public readonly struct Parts
        {
            public Parts(int major, int minor, int patch, string pre)
            { Major = major; Minor = minor; Patch = patch; PreRelease = pre; }
            public int Major { get; }
            public int Minor { get; }
            public int Patch { get; }
            public string PreRelease { get; }
        }
    }
}
