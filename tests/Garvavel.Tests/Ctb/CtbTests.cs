/*
 * Tests CTB plot-style tables: parsing a packed file, planning per-layer pen overrides from each
 * layer's ACI colour, refusing bad headers and damaged data, and the per-link apply state.
 * WriteCtb builds the file in memory. It writes the header text and three uint32 fields, then a
 * two-byte prefix, the raw deflate stream of the NUL-terminated table text, and four zero bytes.
 * BuildPlan returns one action per scanned layer in scan order. It counts a layer as a hit when
 * its ACI has a pen in the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Garvavel.Core.Ctb;
using Garvavel.Core.Dwg;
using Xunit;

namespace Garvavel.Tests.Ctb
{
    public class CtbTests
    {
        // plot_style N is the pen of ACI N+1. Pen 0: object colour and weight; pen 1: RGB
        // 102,51,0 at table index 9; pen 4: object colour screened to 50 %; pen 6: black at 0.50.
        private const string Table =
            "description=\"test\naci_table_available=TRUE\nplot_style{\n" +
            " 0{\n  name=\"Color_1\n  color=-1006632961\n  screen=100\n  lineweight=0\n }\n" +
            " 1{\n  name=\"Color_2\n  color=-1033489664\n  mode_color=-1033489664\n  screen=100\n  lineweight=9\n }\n" +
            " 4{\n  name=\"Color_5\n  color=-1006632961\n  screen=50\n  lineweight=0\n }\n" +
            " 6{\n  name=\"Color_7\n  color=-1040187392\n  mode_color=-1040187392\n  lineweight=13\n }\n" +
            "}\ncustom_lineweight_table{\n 0=0.00\n 9=0.30\n 13=0.50\n}\n";

        private static string WriteCtb(string dir, string text, string header = "PIAFILEVERSION_2.0,CTBVER1,compress\r\npmzlibcodec")
        {
            byte[] body = Encoding.ASCII.GetBytes(text + "\0");
            var deflated = new MemoryStream();
            using (var z = new DeflateStream(deflated, CompressionMode.Compress)) z.Write(body, 0, body.Length);
            byte[] packed = new byte[] { 0x78, 0x9C }.Concat(deflated.ToArray()).Concat(new byte[4]).ToArray();
            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            w.Write(Encoding.ASCII.GetBytes(header));
            // The fields are zero, the unpacked length (text plus NUL) and the packed length.
            w.Write(0u); w.Write((uint)body.Length); w.Write((uint)packed.Length);
            w.Write(packed);
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".ctb");
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        private static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvavel-ctb-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void Parsed_ctb_plans_pen_colour_and_weight_per_layer_aci()
        {
            CtbFile ctb = CtbParser.Parse(WriteCtb(TempDir(), Table));
            // TRUECOLOR has no ACI, and NOPEN's ACI 9 maps to pen 8, which the table lacks.
            var scan = new DwgLayerColorScan(new[]
            {
                new DwgLayerColor("A-WALL", 1, false), new DwgLayerColor("A-DOOR", 2, false),
                new DwgLayerColor("A-GRID", 5, false), new DwgLayerColor("A-TEXT", 7, true),
                new DwgLayerColor("TRUECOLOR", null, false), new DwgLayerColor("NOPEN", 9, false),
            });

            CtbApplyPlan plan = CtbApplyService.BuildPlan(ctb, scan);

            Assert.Equal(new[] { "A-WALL", "A-DOOR", "A-GRID", "A-TEXT", "TRUECOLOR", "NOPEN" }, plan.Actions.Select(a => a.LayerName));
            // Traced: A-WALL (ACI 1, pen 0) keeps object colour and weight. A-DOOR (pen 1) gets
            // 102,51,0 and weight index 9, that is 0.30 mm. A-GRID (pen 4) is ACI 5 blue screened
            // to 50 %, giving 128,128,255 with no weight. A-TEXT (pen 6) gets black at 0.5 mm, and
            // the last two change nothing.
            Assert.Equal("-|102,51,0 0.3|128,128,255|0,0,0 0.5|-|-", string.Join("|", plan.Actions.Select(Show)));
            // Three layers change. Four ACI lookups find a pen, A-WALL among them even though it
            // changes nothing, and two miss, the null ACI among them.
            Assert.Equal(3, plan.ActiveChanges);
            Assert.Equal(4, plan.AciHits);
            Assert.Equal(2, plan.AciMisses);
        }

        /// <summary>
        /// Invariant culture keeps the weight as "0.3" whatever the machine's locale; absent parts
        /// are dropped from the pair.
        /// </summary>
        private static string Show(CtbLayerApplyAction a) =>
            !a.ChangesAnything ? "-" : string.Join(" ", new[]
            {
                a.OverrideColor.HasValue ? a.OverrideColor.Value.R + "," + a.OverrideColor.Value.G + "," + a.OverrideColor.Value.B : "-",
                a.LineweightMm.HasValue ? a.LineweightMm.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-",
            }.Where(s => s != "-"));

        /// <summary>
        /// A header naming STB instead of CTB is refused as the wrong table kind; text without the
        /// expected leading magic is refused as not a plot style file.
        /// </summary>
        [Theory]
        [InlineData("PIAFILEVERSION_2.0,STBVER1,compress\r\npmzlibcodec", "ctb_bad_header")]
        [InlineData("not a plot style table at all, just some text...", "ctb_bad_magic")]
        public void Non_ctb_header_is_refused(string header, string reason)
        {
            var ex = Assert.Throws<InvalidDataException>(() => CtbParser.Parse(WriteCtb(TempDir(), Table, header)));
            Assert.Equal(reason, ex.Message);
        }

        [Fact]
        public void Damaged_payload_is_refused()
        {
            string path = WriteCtb(TempDir(), Table);
            byte[] bytes = File.ReadAllBytes(path);
            // The header is 48 bytes and the three length fields 12 more, so offset 62 is just
            // past the two-byte prefix. Every byte of the deflate data is overwritten while the
            // header and lengths stay intact.
            for (int i = 62; i < bytes.Length; i++) bytes[i] = 0xFF;
            File.WriteAllBytes(path, bytes);
            Assert.Equal("ctb_decompress_failed", Assert.Throws<InvalidDataException>(() => CtbParser.Parse(path)).Message);
            // Twenty zero bytes are refused as too short rather than for their header.
            Assert.Equal("ctb_too_short", Assert.Throws<InvalidDataException>(() => CtbParser.Parse(WriteShort())).Message);

            string WriteShort() { string p = Path.Combine(TempDir(), "short.ctb"); File.WriteAllBytes(p, new byte[20]); return p; }
        }

        [Fact]
        public void Restore_gets_the_originals_of_the_first_apply_until_removed()
        {
            string file = Path.Combine(TempDir(), "ctb-state.txt");
            var first = new List<CtbLayerSnapshot> { new CtbLayerSnapshot("A-WALL", 255, 0, 0, 3) };
            // Each Record and the Get below use a fresh cache over the same file, so entries must
            // survive through the file.
            new CtbApplyStateCache(file).Record(new CtbApplyEntry(42, -1, @"C:\p\a.ctb", DateTime.UtcNow, first));
            // A second apply on the same link snapshots the first apply's colours; only its new layer counts.
            var second = new List<CtbLayerSnapshot> { new CtbLayerSnapshot("a-wall", 102, 51, 0, 9), new CtbLayerSnapshot("A-DOOR", 0, 0, 255, -1) };
            // "a-wall" matches the first entry's "A-WALL" despite case, so the first apply's
            // 255,0,0 original is the one kept.
            new CtbApplyStateCache(file).Record(new CtbApplyEntry(42, -1, @"C:\p\b.ctb", DateTime.UtcNow, second));
            // View 7 makes a separate entry for the same link id 42.
            new CtbApplyStateCache(file).Record(new CtbApplyEntry(42, 7, @"C:\p\b.ctb", DateTime.UtcNow, new List<CtbLayerSnapshot>()));

            var cache = new CtbApplyStateCache(file);
            CtbApplyEntry entry = cache.Get(42, -1);
            Assert.Equal(-1, entry.ViewIdValue);
            Assert.Equal(new[] { "A-WALL 255,0,0 3", "A-DOOR 0,0,255 -1" },
                entry.Originals.Select(o => o.LayerName + " " + o.R + "," + o.G + "," + o.B + " " + o.LineWeightIndex));

            // Removing (42, -1) leaves the view-7 entry in place.
            cache.Remove(42, -1);
            Assert.Null(cache.Get(42, -1));
            Assert.NotNull(cache.Get(42, 7));
        }
    }
}
