using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garvavel.Core.Dwg;
using Garvavel.Core.Hebrew;
using Garvavel.Core.Verify;
using Xunit;
using Order = Garvavel.Core.Hebrew.HebrewOrderDetector.HebrewOrder;

namespace Garvavel.Tests.Hebrew
{
    public class HebrewFixTests
    {
        private static string Reverse(string s) => new string(s.Reverse().ToArray());

        private static string Entity(string type, string handle, params string[] pairs) =>
            "0\n" + type + "\n5\n" + handle + "\n8\n0\n" + string.Join("\n", pairs) + "\n";

        // A paragraph long enough that its MTEXT splits into a 250-character group 3 chunk and a
        // last group 1.
        private static readonly string LongParagraph = string.Join(" ", Enumerable.Repeat("קומת קרקע תוכנית מבנה", 13));

        // A UTF-8 (AC1027) DXF whose Hebrew was typed in visual order: TEXT "שלום", MTEXT
        // "תוכנית מבנה", a TEXT with no order evidence of its own ("הערות"), key-typed Hebrew
        // and a long MTEXT in chunks.
        private static string WriteDxf(string dir)
        {
            string longVisual = Reverse(LongParagraph);
            string dxf =
                "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1027\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n" +
                "0\nSECTION\n2\nENTITIES\n" +
                Entity("TEXT", "A1", "10\n0.0\n20\n0.0\n30\n0.0\n40\n2.5", "1\n" + Reverse("שלום")) +
                Entity("MTEXT", "A2", "10\n0.0\n20\n10.0\n30\n0.0\n40\n2.5", "1\n" + Reverse("תוכנית מבנה")) +
                Entity("TEXT", "A3", "10\n0.0\n20\n20.0\n30\n0.0\n40\n2.5", "1\n" + Reverse("הערות")) +
                Entity("TEXT", "A4", "10\n0.0\n20\n30.0\n30\n0.0\n40\n2.5", "1\nakuo") +
                Entity("TEXT", "A5", "10\n0.0\n20\n40.0\n30\n0.0\n40\n2.5", "1\nHello world") +
                Entity("MTEXT", "A6", "10\n0.0\n20\n50.0\n30\n0.0\n40\n2.5", "3\n" + longVisual.Substring(0, 250), "1\n" + longVisual.Substring(250)) +
                "0\nENDSEC\n0\nEOF\n";
            string path = Path.Combine(dir, "plan.dxf");
            File.WriteAllText(path, dxf, new UTF8Encoding(false));
            return path;
        }

        [Fact]
        public void Dxf_fix_reverses_visual_hebrew_keeps_backup_and_second_run_is_clean()
        {
            string dir = Path.Combine(Path.GetTempPath(), "garvavel-heb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = WriteDxf(dir);
                byte[] before = File.ReadAllBytes(path);
                var reverser = new DxfTextReverser(anchorPreservingFix: false, englishRestyle: true);

                DxfReverseResult first = reverser.Reverse(path);
                Assert.Null(first.Error);
                Assert.Equal(6, first.EntitiesFound);
                Assert.Equal(6, first.Reversed);
                string text = File.ReadAllText(path, Encoding.UTF8);
                Assert.Contains("\n1\nשלום\n", text);
                Assert.Contains("\n1\nתוכנית מבנה\n", text);
                Assert.Contains("\n1\nהערות\n", text);   // follows the drawing's visual order
                Assert.Contains("\n1\nouka\n", text);    // key-typed Hebrew put in visual order
                Assert.Contains("\n1\nHello world\n", text);
                Assert.Contains("\n3\n" + LongParagraph.Substring(0, 250) + "\n1\n" + LongParagraph.Substring(250) + "\n", text);
                Assert.NotNull(first.BackupPath);
                Assert.Equal(before, File.ReadAllBytes(first.BackupPath));

                System.Threading.Thread.Sleep(1100);  // backups are stamped to the second
                DxfReverseResult second = reverser.Reverse(path);
                Assert.Null(second.Error);
                Assert.Equal(0, second.Reversed);
                Assert.Equal(text, File.ReadAllText(path, Encoding.UTF8));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Overlay_scan_reads_the_attribute_values_placed_with_an_insert()
        {
            string dir = Path.Combine(Path.GetTempPath(), "garvavel-att-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = Path.Combine(dir, "title.dxf");
                File.WriteAllText(path,
                    "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1027\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n" +
                    Entity("INSERT", "B1", "2\nTITLE\n66\n1\n10\n0.0\n20\n0.0\n30\n0.0") +
                    Entity("ATTRIB", "B2", "10\n1.0\n20\n2.0\n30\n0.0\n40\n2.5\n1\nתוכנית\n2\nNAME") +
                    "0\nSEQEND\n0\nENDSEC\n0\nEOF\n", new UTF8Encoding(false));
                var scan = new DwgScanResult(new DwgLink(1, "title", DwgLinkKind.Link, path, true), true, DwgFileFormat.Dxf);

                DxfTextScan text = new DxfTextExtractor().Extract(scan);

                Assert.Equal(new[] { "תוכנית" }, text.Entries.Select(e => e.Value));
                Assert.Equal(2.0, text.Entries[0].Y);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Theory]
        [InlineData("שלום", Order.Logical)]          // final form at the end
        [InlineData("םולש", Order.Visual)]           // final form at the start
        [InlineData("מה", Order.Logical)]            // plain מ starts a word
        [InlineData("המ", Order.Visual)]             // plain מ cannot end one
        [InlineData("הערות", Order.Ambiguous)]       // no evidence
        [InlineData("ם 12.5 ABC", Order.Ambiguous)]  // one-letter words and Latin carry none
        [InlineData("PVC צינור 3/4", Order.Logical)]
        [InlineData("שלום םלוע", Order.Ambiguous)]   // evidence that cancels out
        public void ClassifyString_reads_order_from_word_ends(string s, Order expected)
        {
            Assert.Equal(expected, HebrewOrderDetector.ClassifyString(s));
            // Reversing a string flips its evidence.
            Assert.Equal(-HebrewOrderDetector.ScoreString(s), HebrewOrderDetector.ScoreString(Reverse(s)));
        }

        [Fact]
        public void Drawing_order_and_regression_guard_follow_the_scores()
        {
            Assert.True(HebrewOrderDetector.DrawingIsVisualOrder(new List<string> { "םולש", "המ", "שלום", "הערות" }));
            Assert.False(HebrewOrderDetector.DrawingIsVisualOrder(new List<string> { "םולש", "שלום", "הערות" })); // tie
            Assert.False(HebrewOrderDetector.DrawingIsVisualOrder(new List<string>()));
            Assert.False(HebrewOrderDetector.ContainsHebrew("abc ׳ 123"));

            // Only a value that was logical before and visual after counts as regressed.
            var before = new[] { "שלום", "םולש", "שלום", "abc" };
            var after = new[] { "םולש", "שלום", "שלום", "cba" };
            Assert.Equal(new[] { 0 }, FixGuard.FindRegressedIndices(before, after));

            // An empty output of a measured input is the worst loss the data-loss guard knows.
            Assert.False(FixGuard.CheckDwgLoss(new DwgLossInfo { InputBytes = 100000, OutputBytes = 0 }).Ok);
        }

        [Fact]
        public void Key_typed_hebrew_maps_through_si1452_both_ways()
        {
            RemapResult r = HebrewTextRemapper.Analyze("akuo");
            Assert.Equal("שלום", r.Translated);
            Assert.True(r.IsLikelyHebrew);
            Assert.False(HebrewTextRemapper.Analyze("ouka").IsLikelyHebrew);        // already visual order
            RemapResult en = HebrewTextRemapper.Analyze("hello world");
            Assert.True(en.IsEnglishRejected);
            Assert.False(en.IsLikelyHebrew);
            Assert.False(HebrewTextRemapper.Analyze("steel beam").IsLikelyHebrew);

            Assert.True(HebrewToEnTyped.TryEncode("שלום, עולם", out string enc));
            Assert.Equal("akuo\u201A guko", enc);
            Assert.True(HebrewToEnTyped.TryEncode("ארץ", out string tsadi));   // ץ sits on '.'
            Assert.Equal("tr.", tsadi);
            Assert.False(HebrewToEnTyped.TryEncode("שלום.", out _)); // a literal '.' would draw as ץ
            Assert.False(HebrewToEnTyped.TryEncode("שלום a", out _)); // a Latin 'a' would draw as ש
        }
    }
}
