/*
 * Maps SHX font names to a replacement font, either the Hebrew visual family or Arial, with a
 * confidence level and a Hebrew-language reason. A fixed case-insensitive table, keyed by full
 * file names ending in ".shx", drives Recommend, RecommendAll and AllKnown. RecommendForDetected
 * combines that table with a name-prefix test and keeps only Latin fonts, while
 * RecommendForEvidence recommends the Hebrew family for every name it receives. The static helpers
 * IsProbablyLatinShx and IsMonospaceHebrewShx classify a name by its normalized stem, and the
 * recommender holds no instance state.
 */
using System;
using System.Collections.Generic;

namespace Garvavel.Core.Fonts
{
    /// <summary>
    /// המלצת פונט חלופי עבור פונט SHX לפי שמו.
    /// </summary>
    public sealed class FontRecommendation
    {
        /// <summary>
        /// Stores values unchecked; passing null for recommendedTtf is how the no-match result of
        /// Recommend is represented.
        /// </summary>
        public FontRecommendation(string shxFont, string recommendedTtf,
                                  RecommendationConfidence confidence, string reason)
        {
            ShxFont = shxFont;
            RecommendedTtf = recommendedTtf;
            Confidence = confidence;
            Reason = reason;
        }

        public string ShxFont { get; }

        /// <summary>שם הפונט המומלץ, או null כשאין המלצה.</summary>
        public string RecommendedTtf { get; }

        public RecommendationConfidence Confidence { get; }
        public string Reason { get; }
        /// <summary>
        /// Treats an empty string the same as null, so either one counts as no recommendation.
        /// </summary>
        public bool HasRecommendation => !string.IsNullOrEmpty(RecommendedTtf);
    }

    /// <summary>
    /// הכרת פונטי SHX והמלצה על פונט חלופי: פונטים עבריים מוקלדים-באנגלית → Garvavel Hebrew Visual,
    /// פונטים לטיניים → Arial.
    /// </summary>
    public sealed class FontRecommender
    {
        public const string HebrewVisualFamily = "Garvavel Hebrew Visual";
        /// <summary>
        /// Holds the same family name as HebrewVisualFamily, so code that selects the mono constant
        /// gets the visual family.
        /// </summary>
        public const string HebrewMonoFamily = "Garvavel Hebrew Visual";

        /// <summary>
        /// Keys include the ".shx" extension and ignore case, so "ROMANS.SHX" matches but a bare
        /// "romans" does not; the stored instances are handed to callers directly.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, FontRecommendation> Table =
            new Dictionary<string, FontRecommendation>(StringComparer.OrdinalIgnoreCase)
            {
                ["txt.shx"] = new FontRecommendation("txt.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "פונט ברירת המחדל של AutoCAD — נושא עברית מוקלדת-באנגלית."),
                ["txtn.shx"] = new FontRecommendation("txtn.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "וריאנט של txt; נושא עברית מוקלדת-באנגלית."),
                ["simplex.shx"] = new FontRecommendation("simplex.shx", "Arial", RecommendationConfidence.High,
                    "Simplex לטיני — נשאר לטיני (Arial), לא להמיר לעברית."),
                ["romans.shx"] = new FontRecommendation("romans.shx", "Arial", RecommendationConfidence.High,
                    "Roman Simplex לטיני — Arial שומר על אנגלית/מספרים."),
                ["romanc.shx"] = new FontRecommendation("romanc.shx", "Arial", RecommendationConfidence.Medium,
                    "Roman Complex לטיני — Arial."),
                ["romant.shx"] = new FontRecommendation("romant.shx", "Arial", RecommendationConfidence.Medium,
                    "Roman Triplex לטיני — Arial."),
                ["isocp.shx"] = new FontRecommendation("isocp.shx", "Arial", RecommendationConfidence.Medium,
                    "ISO proportional לטיני — Arial."),
                ["miryl.shx"] = new FontRecommendation("miryl.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "פונט עברי אדריכלי נפוץ (Miryl); David קריא ותקני."),
                ["mirym.shx"] = new FontRecommendation("mirym.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "וריאנט Mirym; David שומר על קריאות עברית."),
                ["galil.shx"] = new FontRecommendation("galil.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "פונט עברי טכני (Galil); David פותר ג'יבריש."),
                ["iron.shx"] = new FontRecommendation("iron.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "פונט עברי הנדסי (Iron); David תקני לעברית."),
                ["techno_m.shx"] = new FontRecommendation("techno_m.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "Techno mono עברי; Visual ממיר עברית מוקלדת-באנגלית לקריאה (Mono לא נתמך ב-Revit)."),
                ["moran_m.shx"] = new FontRecommendation("moran_m.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "Moran mono עברי (נפוץ בקבצי יועצים); Visual ממיר לעברית קריאה."),
                ["sivan_m.shx"] = new FontRecommendation("sivan_m.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "Sivan mono עברי; Visual ממיר לעברית קריאה."),
                ["michal_m.shx"] = new FontRecommendation("michal_m.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "Michal mono עברי; Visual ממיר לעברית קריאה."),
                ["oron2.shx"] = new FontRecommendation("oron2.shx", HebrewVisualFamily, RecommendationConfidence.High,
                    "וריאנט Oron עברי; David פותר תעתיק לטיני."),
                ["atir.shx"] = new FontRecommendation("atir.shx", HebrewVisualFamily, RecommendationConfidence.Medium,
                    "פונט עברי אדריכלי (Atir); David קריא."),
                ["hd.shx"] = new FontRecommendation("hd.shx", HebrewVisualFamily, RecommendationConfidence.Medium,
                    "Hebrew Display; Garvavel HV ממיר עברית-מוקלדת-באנגלית.")
            };

        // תחיליות של שמות פונטי SHX לטיניים.
        private static readonly string[] LatinShxStems =
        {
            "roman", "simplex", "complex", "italic", "iso", "iso3098", "isocp", "isoct",
            "gothic", "script", "greek", "cyril", "monotxt", "arial", "times", "swiss",
            "courier", "cour", "verdana", "tahoma", "calibri"
        };

        /// <summary>
        /// Does an exact table lookup with no trimming and no extension added, so " txt.shx" with a
        /// leading space misses. Blank or null input throws instead of returning a
        /// no-recommendation result.
        /// </summary>
        public FontRecommendation Recommend(string shxFontName)
        {
            if (string.IsNullOrWhiteSpace(shxFontName))
                throw new ArgumentException("SHX font name is required.", nameof(shxFontName));

            FontRecommendation known;
            if (Table.TryGetValue(shxFontName, out known))
                return known;

            // Unknown names get a new result with a null font and confidence None, and ShxFont
            // keeps the caller's original spelling.
            return new FontRecommendation(shxFontName, null, RecommendationConfidence.None,
                "אין המלצה ידועה. מומלץ לבחון ידנית או לדווח לצוות Garvavel.");
        }

        public IReadOnlyList<FontRecommendation> RecommendAll(IEnumerable<string> shxFontNames)
        {
            // Only a null sequence throws. Blank entries are skipped below, so the result can be
            // shorter than the input, while duplicates are kept in input order.
            if (shxFontNames == null) throw new ArgumentNullException(nameof(shxFontNames));

            var list = new List<FontRecommendation>();
            foreach (string name in shxFontNames)
            {
                if (!string.IsNullOrWhiteSpace(name))
                    list.Add(Recommend(name));
            }
            return list;
        }

        public IReadOnlyList<FontRecommendation> AllKnown()
        {
            // Copies the values into a new list so callers cannot change the table; the order
            // follows the dictionary's enumeration.
            var list = new List<FontRecommendation>(Table.Count);
            foreach (var entry in Table)
                list.Add(entry.Value);
            return list;
        }

        /// <summary>
        /// Tests the normalized stem against the prefixes in LatinShxStems. Example: " RomanS.SHX "
        /// trims and lowercases to "romans.shx", loses the extension to become "romans", and
        /// matches "roman", so the result is true. "txt.shx" becomes "txt", matches nothing and
        /// gives false.
        /// </summary>
        public static bool IsProbablyLatinShx(string shxFontName)
        {
            if (string.IsNullOrWhiteSpace(shxFontName)) return false;

            // Lowercasing here is what makes the later ordinal StartsWith case-insensitive.
            string stem = shxFontName.Trim().ToLowerInvariant();
            // Removes only one trailing ".shx"; a name with no extension is used as it is.
            if (stem.EndsWith(".shx")) stem = stem.Substring(0, stem.Length - 4);

            foreach (string latin in LatinShxStems)
            {
                if (stem.StartsWith(latin, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public static bool IsMonospaceHebrewShx(string shxFontName)
        {
            if (string.IsNullOrWhiteSpace(shxFontName)) return false;
            // The Latin check runs first, so a name such as "roman_m" is rejected even though it
            // ends in "_m".
            if (IsProbablyLatinShx(shxFontName)) return false;

            string stem = shxFontName.Trim().ToLowerInvariant();
            if (stem.EndsWith(".shx")) stem = stem.Substring(0, stem.Length - 4);

            // Example: "Michal_M.shx" normalizes to "michal_m" and returns true.
            return stem.EndsWith("_m", StringComparison.Ordinal);
        }

        /// <summary>
        /// מתוך שמות ה-SHX שנמצאו בקובץ — ממליץ רק על פונטים לטיניים (→ Arial).
        /// </summary>
        public IReadOnlyList<FontRecommendation> RecommendForDetected(IEnumerable<string> detectedShxNames)
        {
            // Null input gives an empty list rather than throwing. Each name is trimmed and given
            // ".shx" if it lacks one, then deduplicated ignoring case, so "Simplex" and
            // "SIMPLEX.shx" yield one entry, the first one seen. A table entry counts only when it
            // maps to Arial; otherwise the prefix test decides, and every other name, including
            // each table font mapped to the Hebrew family, is dropped.
            var list = new List<FontRecommendation>();
            if (detectedShxNames == null) return list;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in detectedShxNames)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                string name = raw.Trim();
                if (!name.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
                    name += ".shx";
                if (!seen.Add(name)) continue;

                FontRecommendation known;
                // Example: "txt" becomes "txt.shx", whose table entry maps to the Hebrew family
                // and whose stem matches no Latin prefix, so it is skipped. "romand" is not in the
                // table but starts with "roman", so it gets a new Arial result at Medium
                // confidence.
                if (Table.TryGetValue(name, out known)
                    && string.Equals(known.RecommendedTtf, "Arial", StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(known);
                }
                else if (IsProbablyLatinShx(name))
                {
                    list.Add(new FontRecommendation(name, "Arial", RecommendationConfidence.Medium,
                        "שם פונט נראה לטיני (Roman/Simplex/ISO/...) — Arial שומר על אנגלית/מספרים."));
                }
            }
            return list;
        }

        /// <summary>
        /// ממליץ על Garvavel Hebrew Visual לכל פונט שבו נמצאה בפועל עברית מוקלדת-באנגלית.
        /// </summary>
        public IReadOnlyList<FontRecommendation> RecommendForEvidence(IEnumerable<string> evidenceStems)
        {
            // Null input gives an empty list. Unlike RecommendForDetected, this method uses
            // neither the table nor the Latin prefix test: every distinct name gets the Hebrew
            // family at High confidence, so "romans" yields "romans.shx" mapped to the Hebrew
            // family.
            var list = new List<FontRecommendation>();
            if (evidenceStems == null) return list;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in evidenceStems)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                string trimmed = raw.Trim();
                // Uses the same trim-and-append normalization as RecommendForDetected, so names
                // from both methods line up; deduplication ignores case and keeps the first
                // spelling.
                string name = trimmed.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) ? trimmed : trimmed + ".shx";
                if (seen.Add(name))
                {
                    list.Add(new FontRecommendation(name, HebrewVisualFamily, RecommendationConfidence.High,
                        "עברית מוקלדת-באנגלית נמצאה בפועל בקובץ זה על פונט זה — Garvavel Hebrew Visual ממיר לקריאה."));
                }
            }
            return list;
        }
    }
}
