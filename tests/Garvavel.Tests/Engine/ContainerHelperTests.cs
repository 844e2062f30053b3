/*
 * Builds a minimal AC1018 container and reads it back through DwgContainer. It also checks the
 * engine's checksums, modular numbers, object frames, handle map and legacy bit stream against
 * known values, round trips and their ContainerLegacy counterparts. Ac18FileBuilder first reserves
 * 256 bytes, then writes one page per section, each holding a literal-only LZ77 stream behind a
 * masked 32-byte header. The section map and page map follow as system pages, and then a masked
 * 108-byte file header that goes both at the end and at offset 0x80. Record locations in the
 * handle map are offsets into the objects section, whose first four bytes are zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garvavel.DwgEngine;
using Garvavel.DwgEngine.Container;
using Garvavel.DwgEngine.SelfCheck;
using Xunit;
using LegacyMap = Garvavel.DwgEngine.ContainerLegacy.HandleMapCodec;
using LegacyReader = Garvavel.DwgEngine.ContainerLegacy.BitReader;
using LegacyWriter = Garvavel.DwgEngine.ContainerLegacy.BitWriter;

namespace Garvavel.Tests.Engine
{
    /// <summary>Builds a small, well-formed AC1018 file: three sections (Header, AcDbObjects
    /// with records for handles 1 and 5, Handles), one page each, LZ77 data as literal runs.</summary>
    internal static class Ac18FileBuilder
    {
        /// <summary>
        /// Every section's data is copied into a zero-filled chunk of this size, so no section may
        /// exceed 256 bytes. For a 150-byte record the objects section is 4 + 8 + 154 = 166 bytes.
        /// </summary>
        public const int MaxPage = 0x100;

        /// <summary>
        /// A record frame is a modular-short length, the data, and a CRC-16 seeded with 0xC0C1 over
        /// length and data, low byte first. A 4-byte record gives 2 + 4 + 2 = 8 bytes.
        /// </summary>
        public static byte[] Frame(byte[] data)
        {
            var ms = new MemoryStream();
            Ac18Util.WriteMS(ms, data.Length);
            ms.Write(data, 0, data.Length);
            ushort crc = Sums.Crc16(0xC0C1, ms.ToArray(), 0, (int)ms.Length);
            ms.WriteByte((byte)crc); ms.WriteByte((byte)(crc >> 8));
            return ms.ToArray();
        }

        public static byte[] Build(byte[] record5, int pageSectionId = 0)
        {
            byte[] r1 = Frame(new byte[] { 0x40, 0x20, 0x02, 0x03 }), r5 = Frame(record5);
            var objects = new byte[4].Concat(r1).Concat(r5).ToArray();
            // Handle 1's frame starts at offset 4 and handle 5's right after it, at 4 plus the
            // length of handle 1's frame.
            var handles = HandleMapCodec.Encode(new ulong[] { 1, 5 }, new[] { 4, 4 + r1.Length });
            var header = new byte[46];
            Le.Put32(header, 16, 8);
            var secs = new[] { ("AcDb:Header", 1, header), ("AcDb:AcDbObjects", 2, objects), ("AcDb:Handles", 3, handles) };

            var f = new MemoryStream();
            // The first 0x100 bytes are reserved for the file's own header block; the page-map
            // address in the file header is stored relative to this point.
            f.Write(new byte[0x100], 0, 0x100);
            var pm = new List<int>();
            var sm = new MemoryStream();
            sm.Write(BitConverter.GetBytes(secs.Length), 0, 4); sm.Write(new byte[16], 0, 16);
            for (int s = 0; s < secs.Length; s++)
            {
                var (name, id, data) = secs[s];
                var chunk = new byte[MaxPage];
                Buffer.BlockCopy(data, 0, chunk, 0, data.Length);
                // Chunks are always 256 bytes, so each section page carries a 259-byte payload:
                // two length bytes, the data and the end mark.
                byte[] payload = Literal(chunk);
                int total = Ac18Util.RoundUp32(32 + payload.Length);
                var h = new byte[32];
                // A non-zero pageSectionId puts the wrong id only in the objects page's header,
                // which the reader must reject.
                Le.Put32(h, 0, 0x4163043B); Le.Put32(h, 4, (uint)(pageSectionId != 0 && s == 1 ? pageSectionId : id));
                Le.Put32(h, 8, (uint)payload.Length); Le.Put32(h, 12, (uint)total);
                // The data checksum at 28 is set first because the header checksum at 24 covers
                // the whole header including it, with its own field still zero.
                uint dataChk = Sums.Adler(0, payload, 0, payload.Length);
                Le.Put32(h, 28, dataChk);
                Le.Put32(h, 24, Sums.Adler(dataChk, h, 0, 32));
                // The mask depends on the page's file offset, read before the header is written,
                // so it can only be undone at the same address.
                uint mask = 0x4164536B ^ (uint)f.Position;
                for (int k = 0; k < 8; k++) Le.Put32(h, k * 4, Le.U32(h, k * 4) ^ mask);
                f.Write(h, 0, 32); f.Write(payload, 0, payload.Length); f.Write(new byte[total - 32 - payload.Length], 0, total - 32 - payload.Length);
                // The page map lists page number s + 1 with the page's full padded size.
                pm.Add(s + 1); pm.Add(total);

                var d = new byte[96 + 16];
                // Section descriptor: total data size, one page, maximum page size, the section id
                // and name, then one page entry with the page number and payload length.
                Ac18Util.PutU64(d, 0, (ulong)data.Length); Le.Put32(d, 8, 1); Le.Put32(d, 12, MaxPage);
                Le.Put32(d, 16, 1); Le.Put32(d, 20, 2); Le.Put32(d, 24, (uint)id);
                Encoding.ASCII.GetBytes(name).CopyTo(d, 32);
                Le.Put32(d, 96, (uint)(s + 1)); Le.Put32(d, 100, (uint)payload.Length);
                sm.Write(d, 0, d.Length);
            }
            // The section map is page 4 and the page map page 5, after the three section pages.
            int smId = secs.Length + 1, pmId = secs.Length + 2;
            byte[] smPage = SystemPage(0x4163003B, sm.ToArray());
            long smAddr = f.Position;
            f.Write(smPage, 0, smPage.Length);
            // The page map's own size is written as 0 first and patched below.
            pm.Add(smId); pm.Add(smPage.Length); pm.Add(pmId); pm.Add(0);
            byte[] pmData = pm.SelectMany(BitConverter.GetBytes).ToArray();
            // Literal's output length depends only on its input length, so the page built here to
            // measure the size has the same length as the one written after the patch.
            Le.Put32(pmData, pmData.Length - 4, (uint)SystemPage(0x41630E3B, pmData).Length);
            byte[] pmPage = SystemPage(0x41630E3B, pmData);
            long pmAddr = f.Position;
            f.Write(pmPage, 0, pmPage.Length);

            // File header fields: page map id at 80, its address relative to 0x100 at 84, section
            // map id at 92, and at 52 the position where this header starts. The CRC-32 at 104 is
            // taken while its own field is zero, then every byte is masked.
            var hd = new byte[108];
            Encoding.ASCII.GetBytes("AcFssFcAJMB").CopyTo(hd, 0);
            Le.Put32(hd, 80, (uint)pmId); Ac18Util.PutU64(hd, 84, (ulong)(pmAddr - 0x100));
            Le.Put32(hd, 92, (uint)smId); Ac18Util.PutU64(hd, 52, (ulong)f.Position);
            Le.Put32(hd, 104, Sums.Crc32(hd, 0, 108));
            for (int i = 0; i < 108; i++) hd[i] ^= Sums.MaskAt(i);
            f.Write(hd, 0, 108);
            byte[] file = f.ToArray();
            // The version string overwrites the start of the reserved block, and the masked header
            // is copied again to 0x80.
            Encoding.ASCII.GetBytes("AC1018").CopyTo(file, 0);
            file[19] = 30;
            Buffer.BlockCopy(hd, 0, file, 0x80, 108);
            return file;
        }

        /// <summary>
        /// A system page is a 20-byte header (type, unpacked and packed sizes, a constant 2,
        /// checksum) followed by the packed data and padding. The checksum continues the header's
        /// Adler sum over the packed bytes, taken while the checksum field is still zero.
        /// </summary>
        private static byte[] SystemPage(uint type, byte[] data)
        {
            byte[] packed = Literal(data);
            var page = new byte[Ac18Util.RoundUp32(20 + packed.Length)];
            Le.Put32(page, 0, type); Le.Put32(page, 4, (uint)data.Length);
            Le.Put32(page, 8, (uint)packed.Length); Le.Put32(page, 12, 2);
            Le.Put32(page, 16, Sums.Adler(Sums.Adler(0, page, 0, 20), packed, 0, packed.Length));
            Buffer.BlockCopy(packed, 0, page, 20, packed.Length);
            return page;
        }

        /// <summary>An LZ77 stream of one literal run and the end mark.</summary>
        private static byte[] Literal(byte[] data)
        {
            var o = new MemoryStream();
            int n = data.Length;
            // Length byte traces: 40 bytes (the page map) give one byte, 57. 256 bytes give 0 and
            // 238. 356 bytes (the section map) give 0, 0, 83, each extra zero standing for 255
            // more.
            if (n <= 238) o.WriteByte((byte)(n + 17));
            else if (n - 3 <= 15) o.WriteByte((byte)(n - 3));
            else
            {
                o.WriteByte(0);
                int rest = n - 18;
                for (; rest > 255; rest -= 255) o.WriteByte(0);
                o.WriteByte((byte)rest);
            }
            o.Write(data, 0, n);
            o.WriteByte(0x11);
            return o.ToArray();
        }
    }

    public class ContainerHelperTests
    {
        [Fact]
        public void Ac18_container_reads_back_the_records_and_handle_map_of_a_built_file()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Bytes 0 to 149 make the record's content, not just its length, comparable once
                // the frame is stripped.
                byte[] rec = Enumerable.Range(0, 150).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(path, Ac18FileBuilder.Build(rec));
                using (var c = DwgContainer.Open(path))
                {
                    Assert.Equal(new[] { "AcDb:Header", "AcDb:AcDbObjects", "AcDb:Handles" }, c.SectionNames);
                    Assert.Equal(new ulong[] { 1, 5 }, c.Objects.Handles.ToArray());
                    Assert.True(c.Objects.TryGet(5, out ObjectRecord r5));
                    Assert.Equal(rec, r5.Data);
                    // Handle 2 is not in the map, so the lookup fails.
                    Assert.False(c.Objects.TryGet(2, out _));
                    // The expected map is built as Build builds it: a 4-byte record's frame has
                    // the length of handle 1's frame.
                    Assert.Equal(HandleMapCodec.Encode(new ulong[] { 1, 5 }, new[] { 4, 4 + Ac18FileBuilder.Frame(new byte[4]).Length }),
                                 c.GetSectionBytes("AcDb:Handles"));
                }
                // Only the objects page header now claims section 9.
                File.WriteAllBytes(path, Ac18FileBuilder.Build(rec, pageSectionId: 9));
                var ex = Assert.Throws<DwgUnsupportedException>(() => DwgContainer.Open(path));
                Assert.Contains("not a data page of its section", ex.Message);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Checksums_match_their_check_values()
        {
            byte[] nine = Encoding.ASCII.GetBytes("123456789");
            // "123456789" is the usual check input: CRC-16 with seed 0 gives 0xBB3D, and CRC-32
            // gives 0xCBF43926.
            Assert.Equal(0xBB3D, Ac18Util.Crc16(0, nine, 0, 9));
            Assert.Equal(0xCBF43926u, Ac18Util.Crc32(nine, 0, 9));
            // Seed 1 is Adler-32's starting value, so this must equal the Adler-32 of "Wikipedia",
            // 0x11E60398.
            Assert.Equal(0x11E60398u, Ac18Util.PageChecksum(1, Encoding.ASCII.GetBytes("Wikipedia"), 0, 9));
            // The legacy CRC-16 with the same seed must agree with the new one.
            Assert.Equal(Ac18Util.Crc16(0xC0C1, nine, 0, 9), Garvavel.DwgEngine.ContainerLegacy.Crc16.Compute(nine, 0, 9, 0xC0C1));
        }

        [Fact]
        public void Modular_chars_and_shorts_round_trip_and_frame_lengths_agree()
        {
            // long.MinValue + 1 instead of long.MinValue, because Math.Abs(long.MinValue) throws
            // an OverflowException.
            foreach (long v in new long[] { 0, 63, 64, -64, 300, -8191, 1L << 40, long.MinValue + 1 })
            {
                var ms = new MemoryStream();
                Ac18Util.WriteSMC(ms, v);
                // The signed value and its magnitude are written back to back, so the first read
                // must stop exactly where the second value begins.
                Ac18Util.WriteMC(ms, (ulong)Math.Abs(v));
                byte[] b = ms.ToArray();
                int p = 0;
                Assert.True(Ac18Util.TryReadSMC(b, ref p, b.Length, out long s));
                int q = p;
                Assert.True(Ac18Util.TryReadMC(b, ref p, b.Length, out ulong u));
                Assert.Equal(v, s);
                Assert.Equal((ulong)Math.Abs(v), u);
                Assert.Equal(Ac18Util.SizeMC(u), p - q);
                Assert.Equal(b.Length, p);
                p = 0;
                // With the limit one byte short of the signed value's end, the read fails and
                // leaves the position at 0.
                Assert.False(Ac18Util.TryReadSMC(b, ref p, q - 1, out _));
                Assert.Equal(0, p);
            }
            // 300 is 0b1_0010_1100. The low seven bits, 0x2C, get the continuation bit, giving
            // 0xAC, then comes 300 >> 7 = 2. For -8, the value 8 is written with the sign bit 0x40
            // of its last byte set.
            Assert.Equal(new byte[] { 0xAC, 0x02 }, Bytes(s => Ac18Util.WriteMC(s, 300)));
            Assert.Equal(new byte[] { 0x48 }, Bytes(s => Ac18Util.WriteSMC(s, -8)));

            // MS: 15 bits per little-endian word; ObjStore's frame length must match what it writes.
            foreach (int n in new[] { 0, 32767, 32768, 40000 })
            {
                byte[] ms = Bytes(s => Ac18Util.WriteMS(s, n));
                // A modular short holds 15 bits per word, so 32767 fits in 2 bytes and 32768 needs
                // 4; the legacy reader must return the same value and length.
                Assert.Equal(n < 32768 ? 2 : 4, ms.Length);
                Assert.True(Garvavel.DwgEngine.ContainerLegacy.ModularShort.TryRead(ms, 0, ms.Length, out int back, out int len));
                Assert.Equal((n, ms.Length), (back, len));
                var store = new ObjStore(new byte[4], new ulong[0], new int[0], true, _ => { });
                var rec = new ObjectRecord { Handle = 9, Data = new byte[n], HandleStreamBits = 300 };
                // FrameLength must equal what WriteFrame writes, including the 4-byte length form
                // for 32768 and 40000 bytes of data.
                Assert.Equal(store.FrameLength(rec), Bytes(s => store.WriteFrame(s, rec)).Length);
            }
        }

        [Fact]
        public void Handle_map_round_trips_across_chunks_and_rejects_a_bad_chunk_crc()
        {
            // Up to 1500 distinct sorted handles with gaps, with locations scattered by
            // multiplying by 7919 mod 100000; the 600 limit forces many chunks.
            var hs = Enumerable.Range(1, 1500).Select(i => (ulong)(i * 3 + (i % 7) * 1000)).Distinct().OrderBy(h => h).ToArray();
            var locs = hs.Select((h, i) => (int)((h * 7919) % 100000)).ToArray();
            byte[] map = HandleMapCodec.Encode(hs, locs, 600);
            HandleMapCodec.Decode(map, out ulong[] h2, out int[] l2);
            Assert.Equal(hs, h2);
            Assert.Equal(locs, l2);

            // The legacy codec takes a sorted handle-to-location dictionary built from the same
            // pairs.
            var legacy = new SortedDictionary<ulong, long>(hs.Zip(locs, (h, l) => new KeyValuePair<ulong, long>(h, l)).ToDictionary(kv => kv.Key, kv => kv.Value));
            byte[] written = LegacyMap.Write(legacy, 600);
            var back = LegacyMap.Parse(written, 0, written.Length, out int sections);
            Assert.Equal(legacy, back);
            Assert.True(sections > 1);
            // Both codecs must split into the same number of chunks, and more than one.
            Assert.Equal(sections, CountChunks(map));

            // Byte 5 lies in the first chunk's data, after its 2-byte size, so that chunk's CRC no
            // longer matches.
            map[5] ^= 0x40;
            Assert.Throws<DwgUnsupportedException>(() => HandleMapCodec.Decode(map, out _, out _));
        }

        [Fact]
        public void Legacy_bit_writer_and_reader_round_trip()
        {
            var src = new byte[] { 0xA5, 0x3C, 0xFF, 0x01 };
            var w = new LegacyWriter();
            w.Rc(0x7F);
            w.Copy(src, 3, 17);                       // 14 unaligned bits
            w.Bl(0); w.Bl(200); w.Bl(0xDEADBEEF);
            Garvavel.DwgEngine.ContainerLegacy.HandleBits.Write(w, 0x1234, 5);
            // Bit budget: Rc takes 8 bits and the copy 14. The Bl values 0, 200 and 0xDEADBEEF
            // take 2, 10 and 34. The handle takes 24 (4-bit code 5, 4-bit count 2, two bytes).
            // That makes 92 bits, packed into 12 bytes.
            Assert.Equal(8 + 14 + 2 + 10 + 34 + 24, w.BitLength);
            byte[] b = w.ToBytes();
            Assert.Equal((w.BitLength + 7) / 8, b.Length);
            // The copied bits sit at bit 8 of the output and match src from bit 3; compared from
            // bit 4, they must not match.
            Assert.True(Garvavel.DwgEngine.ContainerLegacy.Util.BitsEq(b, 8, src, 3, 14));
            Assert.False(Garvavel.DwgEngine.ContainerLegacy.Util.BitsEq(b, 8, src, 4, 14));

            var r = new LegacyReader(b, 0);
            Assert.Equal(0x7F, r.Rc());
            // Skips the 14 copied bits.
            r.Pos += 14;
            Assert.Equal(0u, r.Bl());
            Assert.Equal(200u, r.Bl());
            Assert.Equal(0xDEADBEEFu, r.Bl());
            Assert.Equal(5, r.Bits(4));
            Assert.Equal(2, r.Bits(4));
            Assert.Equal(0x12, r.Rc());
            Assert.Equal(0x34, r.Rc());
            // Only 4 padding bits remain in the 12-byte buffer, so an 8-bit read past the end
            // throws.
            Assert.Throws<DwgUnsupportedException>(() => r.Bits(8));
        }

        private static byte[] Bytes(Action<Stream> write)
        {
            var ms = new MemoryStream();
            write(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Each chunk starts with a big-endian 2-byte size and spans size + 2 bytes; a size of 2
        /// marks the end and is not counted.
        /// </summary>
        private static int CountChunks(byte[] map)
        {
            int n = 0;
            for (int p = 0; (map[p] << 8 | map[p + 1]) != 2; p += (map[p] << 8 | map[p + 1]) + 2) n++;
            return n;
        }
    }
}
