using System;
using System.Collections.Generic;
using Garvavel.Core.Hebrew;

namespace Garvavel.Core.Verify
{
    public sealed class DwgLossInfo
    {
        public long InputBytes { get; set; }
        public long OutputBytes { get; set; }

        /// <summary>Entity count of the ORIGINAL drawing modelspace, measured BEFORE the edit pipeline ran.
        /// Negative = unmeasured (callers that build a <see cref="DwgLossInfo"/> without it simply skip the
        /// entity-count layer).</summary>
        public int InputEntities { get; set; } = -1;

        /// <summary>
        /// Only changes the rejection wording, adding the proxy-object note. It does not move the
        /// floor.
        /// </summary>
        public bool SourceHadProxyObjects { get; set; }
        /// <summary>
        /// A non-positive input is treated as ratio 1.0, which means no loss, so the property never
        /// divides by zero. For example, 1000 in and 600 out gives 0.6.
        /// </summary>
        public double SizeRatio => InputBytes <= 0 ? 1.0 : (double)OutputBytes / (double)InputBytes;
    }

    public sealed class FixVerdict
    {
        private FixVerdict(bool ok, string reason, string reasonCode)
        {
            Ok = ok;
            Reason = reason;
            ReasonCode = reasonCode;
        }

        public bool Ok { get; }
        public string Reason { get; }
        public string ReasonCode { get; }
        /// <summary>
        /// A passing verdict carries a null Reason and a null ReasonCode.
        /// </summary>
        public static FixVerdict Pass() => new FixVerdict(true, null, null);
        public static FixVerdict Reject(string reason, string reasonCode) => new FixVerdict(false, reason, reasonCode);
    }

    public static class FixGuard
    {
        // Public so the install self-test asserts the SHIPPED value instead of a copied one.
        public const double SizeRatioFloor = 0.65;

        /// <summary>Data-loss guard #1: reject a DWG save that lost too much output vs input.</summary>
        public static FixVerdict CheckDwgLoss(DwgLossInfo info)
        {
            // A missing info or an unmeasured size passes rather than blocks. This guard only
            // rejects when there is a measured shrink.
            if (info == null) return FixVerdict.Pass();
            if (info.InputBytes <= 0 || info.OutputBytes < 0) return FixVerdict.Pass(); // nothing to compare

            // Strictly below the floor fails. With 100000 bytes in, 65000 out (0.65) passes and
            // 64999 out fails.
            if (info.SizeRatio < SizeRatioFloor)
            {
                // Integer KB truncates, so sizes under 1024 bytes show as 0KB. The ratio shown
                // comes from exact bytes, not from these rounded figures.
                long inKb = info.InputBytes / 1024, outKb = info.OutputBytes / 1024;
                // Rounded to a whole percent for display only; 0.6449 shows as 64%.
                int pct = (int)Math.Round(info.SizeRatio * 100);
                string proxy = info.SourceHadProxyObjects
                    ? " הקובץ מכיל אובייקטים של תוכנה ייעודית (Civil/מדידה/AEC) ש-AutoCAD היה מוחק בהמרה."
                    : "";
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "verify", Garvavel.Core.Diagnostics.DiagReason.data_loss_guard, null, null);
                return FixVerdict.Reject(string.Format(
                    "data-loss guard: output {0}KB vs input {1}KB (ratio {2}%) below safe floor — ",
                    outKb, inKb, pct) + "original kept." + proxy, "data_loss_guard");
            }
            return FixVerdict.Pass();
        }

        /// <summary>Indices that were correctly-ordered Hebrew BEFORE but are reversed AFTER. Sibling-context
        /// words are not displayed, so they legitimately trip the detector either way and are excluded only
        /// by the before-good/after-bad requirement.</summary>
        public static IReadOnlyList<int> FindRegressedIndices(IReadOnlyList<string> before, IReadOnlyList<string> after)
        {
            var regressed = new List<int>();
            // If the counts differ, the lists have no index-to-index pairing, so nothing is
            // reported as regressed and the save is not blocked by this check.
            if (before == null || after == null || before.Count != after.Count) return regressed; // no 1:1 mapping → can't compare
            for (int i = 0; i < before.Count; i++)
            {
                // Null entries become empty strings. Empty strings contain no Hebrew and so can
                // never be counted as regressed.
                string b = before[i] ?? string.Empty, a = after[i] ?? string.Empty;
                // Both strings must contain Hebrew and the score must flip from negative to
                // positive. Strings that were already bad, or that stay good, are not counted.
                if (HebrewOrderDetector.ContainsHebrew(b) && HebrewOrderDetector.ContainsHebrew(a) &&
                    HebrewOrderDetector.ScoreString(b) < 0 && HebrewOrderDetector.ScoreString(a) > 0)
                    regressed.Add(i);
            }
            return regressed;
        }

        /// <summary>Structural regression gate: the algorithm may only REVERSE strings it classified bad.
        /// A previously-correct Hebrew label that ends up reversed is collateral damage and refuses the save.</summary>
        public static FixVerdict VerifyTextChange(IReadOnlyList<string> before, IReadOnlyList<string> after)
        {
            // Only the count is reported. Indices are available through FindRegressedIndices for
            // callers that need them.
            int bad = FindRegressedIndices(before, after).Count;
            if (bad > 0)
                return FixVerdict.Reject(
                    string.Format("verification: {0} correct Hebrew value(s) would be reversed — original kept", bad),
                    "verification_regression");
            return FixVerdict.Pass();
        }
    }
}
