/*
 * Reads a DWG container of version AC1018, AC1024, AC1027 or AC1032 and checks it. Parse unmasks
 * the file header at 0x80 and compares it with its second copy. It then builds a page number →
 * file address table from the page map and reads the section map into IndSection descriptors,
 * validating every page header along the way. Structural inconsistencies throw IndException, while
 * checksum mismatches only go through Fail/Ok into Bad, Checked and Notes. Read then rebuilds a
 * section from Raw and the Pages that Parse collected, so Parse must come first.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using ACadSharp.IO.DWG;

namespace Garvavel.DwgEngine.SelfCheck;

/// <summary>
/// A DWG ≥ AC1018, reconstructed from the bytes with no library parser in the chain.
/// The page header, file header, page map and section map are read here directly; only
/// the LZ77 AC18 decompressor is taken from ACadSharp.
/// </summary>
internal sealed class IndFile
{
    /// <summary>
    /// The whole input file, set by Parse; SystemPage, DataPageHeader and Read all index into it by
    /// file offset.
    /// </summary>
    public byte[] Raw = System.Array.Empty<byte>();
    public string Version = "";
    /// <summary>
    /// The unmasked 108-byte file header, including the stored CRC32 at offset 104 (it is not
    /// zeroed here).
    /// </summary>
    public byte[] Plain = System.Array.Empty<byte>();
    /// <summary>
    /// The first 20 bytes of the decompressed section map; the section count is the Int32 at offset
    /// 0.
    /// </summary>
    public byte[] SectionMapHead = System.Array.Empty<byte>();

    public System.Collections.Generic.List<IndSection> Sections = new();

    /// <summary>Failed checks, at most 40 of them.</summary>
    public System.Collections.Generic.List<string> Notes = new();
    /// <summary>
    /// Bad counts every failed soft check, even past the 40-note cap; Checked counts passed ones.
    /// PageMapEntries is the decompressed page map length / 8, e.g. 96 bytes → 12.
    /// </summary>
    public int Bad, Checked, PageMapEntries;
    public long PageMapAddr, SectionMapAddr;

    public IndSection? Find(string name)
    {
        // Exact, case-sensitive match returning the first section or null, so a later section with
        // a duplicate name is unreachable through Find.
        return Sections.FirstOrDefault(s => s.Name == name);
    }

    private void Fail(string what)
    {
        // Incremented before the cap test, so Bad can exceed Notes.Count.
        Bad++;
        if (Notes.Count < 40)
        {
            Notes.Add(what);
        }
    }

    private void Ok()
    {
        Checked++;
    }

    /// <summary>Parses the whole container; throws <see cref="IndException"/> on anything inconsistent.</summary>
    public static IndFile Parse(byte[] f)
    {
        var doc = new IndFile { Raw = f };
        // 0x200 bytes cover the version string and the masked header at 0x80..0xEB.
        if (f.Length < 0x200)
        {
            throw new IndException("file shorter than 0x200 bytes");
        }

        doc.Version = Encoding.ASCII.GetString(f, 0, 6);
        if (doc.Version != "AC1018" && doc.Version != "AC1024"
            && doc.Version != "AC1027" && doc.Version != "AC1032")
        {
            throw new IndException($"independent reader supports AC1018/AC1024/AC1027/AC1032, file is {doc.Version}");
        }

        // File header at 0x80: 108 bytes, masked exactly over their own length.
        var h0 = new byte[108];
        for (int i = 0; i < 108; i++)
        {
            // The mask index restarts at 0 for this header, so byte 0x80 + i is XORed with
            // Sums.MaskAt(i).
            h0[i] = (byte)(f[0x80 + i] ^ Sums.MaskAt(i));
        }

        if (Encoding.ASCII.GetString(h0, 0, 11) != "AcFssFcAJMB")
        {
            throw new IndException("file header signature missing");
        }
        doc.Plain = h0;
        // The CRC is taken over a copy with its own field zeroed, so Plain keeps the stored value.
        uint crc = Le.U32(h0, 104);
        var tmp = (byte[])h0.Clone();
        Le.Put32(tmp, 104, 0);
        if (Sums.Crc32(tmp, 0, 108) != crc)
        {
            doc.Fail("file header CRC32");
        }
        else
        {
            doc.Ok();
        }

        // The second copy must be byte-identical.
        long second = (long)Le.U64(h0, 52);
        // The second-copy address comes from header offset 52 and must leave room for all 108
        // bytes.
        if (second < 0x100 || second + 108 > f.Length)
        {
            throw new IndException("second header address out of the file");
        }

        // Compares the raw, still-masked bytes of both copies; the first difference records a
        // single note and stops.
        for (int i = 0; i < 108; i++)
        {
            if (f[second + i] != f[0x80 + i])
            {
                doc.Fail("second file header differs from the first");
                break;
            }
        }

        // Page map and section map.
        long pageMapAddr = (long)Le.U64(h0, 84) + 0x100;
        // Page numbers of the page map and section map come from header offsets 80 and 92; the
        // page map's address is the offset at 84 plus 0x100.
        int pageMapNumber = Le.I32(h0, 80);
        int sectionMapNumber = Le.I32(h0, 92);
        doc.PageMapAddr = pageMapAddr;
        var pageMap = doc.SystemPage(pageMapAddr, 0x41630e3b, "page map");
        var pageAddr = new System.Collections.Generic.Dictionary<int, long>();
        var pageSize = new System.Collections.Generic.Dictionary<int, int>();
        // Pages are taken as contiguous from 0x100 in page map order, each starting where the
        // previous one ended. For entries (1, 0x7400), (2, 0x80), page 1 sits at 0x100 and page 2
        // at 0x7500.
        long running = 0x100;
        for (int i = 0; i + 8 <= pageMap.Length; i += 8)
        {
            int no = Le.I32(pageMap, i);
            int sz = Le.I32(pageMap, i + 4);
            // A negative number or a zero size aborts the parse instead of being skipped, so every
            // map entry must be a real page.
            if (no < 0 || sz <= 0)
            {
                throw new IndException("page map gap entry or empty page");
            }

            if (pageAddr.ContainsKey(no))
            {
                throw new IndException($"duplicate page number {no}");
            }

            pageAddr[no] = running;
            pageSize[no] = sz;
            running += sz;
        }
        doc.PageMapEntries = pageMap.Length / 8;
        // The page map must list its own page number at the address the header gave; a mismatch is
        // only a soft failure.
        if (!pageAddr.TryGetValue(pageMapNumber, out long pmAt) || pmAt != pageMapAddr)
        {
            doc.Fail("page map does not describe itself at its address");
        }

        if (!pageAddr.TryGetValue(sectionMapNumber, out long smAt))
        {
            throw new IndException("section map page missing from the page map");
        }

        doc.SectionMapAddr = smAt;
        var smap = doc.SystemPage(smAt, 0x4163003b, "section map");
        if (smap.Length < 20)
        {
            throw new IndException("section map truncated");
        }

        doc.SectionMapHead = smap.Take(20).ToArray();
        // The section count is read from offset 0 of the section map and accepted only in 1..512.
        int nSec = Le.I32(smap, 0);
        if (nSec < 1 || nSec > 512)
        {
            throw new IndException($"implausible section count {nSec}");
        }

        // Descriptors start after the 20-byte header; each 96-byte descriptor is followed by
        // pageCount 16-byte page entries.
        int p = 20;
        for (int s = 0; s < nSec; s++)
        {
            if (p + 96 > smap.Length)
            {
                throw new IndException($"section map truncated in descriptor {s}");
            }

            var sec = new IndSection
            {
                Index = s,
                Size = Le.U64(smap, p),
                MaxPage = Le.I32(smap, p + 12),
                Unk = Le.I32(smap, p + 16),
                Comp = Le.I32(smap, p + 20),
                Id = Le.I32(smap, p + 24),
                Enc = Le.U32(smap, p + 28),
            };
            int pageCount = Le.I32(smap, p + 8);
            // The name is ASCII from descriptor byte 32 up to the first zero byte, or up to byte
            // 96, so it holds at most 64 characters.
            int ne = 32;
            while (ne < 96 && smap[p + ne] != 0)
            {
                ne++;
            }

            sec.Name = Encoding.ASCII.GetString(smap, p + 32, ne - 32);
            p += 96;
            // The 16L keeps the product in long, so a huge pageCount cannot overflow int before
            // the bounds test.
            if (pageCount < 0 || pageCount * 16L + p > smap.Length)
            {
                throw new IndException($"section map truncated in {sec.Name}");
            }

            for (int e = 0; e < pageCount; e++)
            {
                // Each entry holds the page number at +0 and the page's start offset within the
                // section at +8; bytes +4..+7 are not read.
                int no = Le.I32(smap, p);
                long start = (long)Le.U64(smap, p + 8);
                p += 16;
                if (!pageAddr.TryGetValue(no, out long paddr))
                {
                    throw new IndException($"section {sec.Name} references missing page {no}");
                }

                var pg = new IndPage { Number = no, Addr = paddr, PageSize = pageSize[no], Start = start };
                // Every data page header is validated during Parse, before any section data is
                // inflated.
                doc.DataPageHeader(sec, pg);
                sec.Pages.Add(pg);
            }

            doc.Sections.Add(sec);
        }

        // Leftover bytes after the last descriptor are reported, not thrown.
        if (p != smap.Length)
        {
            doc.Fail($"section map has {smap.Length - p} trailing bytes");
        }

        return doc;
    }

    /// <summary>A section-map or page-map page: 20-byte header then packed data.</summary>
    private byte[] SystemPage(long addr, uint type, string what)
    {
        // Requires the 20-byte header plus at least 20 more bytes inside the file; later code
        // casts addr to int.
        if (addr < 0x100 || addr + 20 + 20 > Raw.Length)
        {
            throw new IndException($"{what} lies outside the file");
        }

        int o = (int)addr;
        if (Le.U32(Raw, o) != type)
        {
            throw new IndException($"{what}: bad page type");
        }

        int outLen = Le.I32(Raw, o + 4);
        int compSize = Le.I32(Raw, o + 8);
        int comp = Le.I32(Raw, o + 12);
        uint seed = Le.U32(Raw, o + 16);
        // Only compression value 2 is accepted, and the output length is capped at 64 MiB
        // (67,108,864 bytes).
        if (comp != 2 || outLen <= 0 || compSize <= 0 || outLen > 67_108_864 || o + 20L + compSize > Raw.Length)
        {
            throw new IndException($"{what}: inconsistent header");
        }

        var hdr = new byte[20];
        System.Buffer.BlockCopy(Raw, o, hdr, 0, 20);
        Le.Put32(hdr, 0x10, 0); // the sum is taken over the header with its own field zeroed
        // A chained Adler sum, first over the header with the stored sum at 0x10 zeroed, then over
        // the compressed bytes; the result is compared with that stored value.
        uint sum = Sums.Adler(Sums.Adler(0, hdr, 0, 20), Raw, o + 20, compSize);
        if (sum != seed)
        {
            Fail($"{what} checksum");
        }
        else
        {
            Ok();
        }

        // Inflation goes ahead even after a checksum failure, so only a structural error stops the
        // parse.
        return Inflate(Raw, o + 20, compSize, outLen);
    }

    /// <summary>A data page: 32-byte header guarded by an XOR mask keyed with the page address, then packed data.</summary>
    private void DataPageHeader(IndSection s, IndPage pg)
    {
        if (pg.Addr + 32 > Raw.Length)
        {
            throw new IndException($"page {pg.Number} outside the file");
        }

        // All eight header words are masked with the same key, XORed with the page's file address.
        var hdr = new byte[32];
        // The key is a fixed constant XORed with the low 32 bits of the page address, so each
        // page's header decodes only at its own address.
        uint mask = 0x4164536Bu ^ (uint)pg.Addr;
        for (int k = 0; k < 8; k++)
        {
            Le.Put32(hdr, k * 4, Le.U32(Raw, (int)pg.Addr + k * 4) ^ mask);
        }

        uint type = Le.U32(hdr, 0);
        if (type != 0x4163043b)
        {
            throw new IndException($"page {pg.Number} ({s.Name}): bad page type");
        }

        // Header word 1 must equal the owning descriptor's Id.
        if (Le.I32(hdr, 4) != s.Id)
        {
            throw new IndException($"page {pg.Number} belongs to another section");
        }

        pg.DataSize = Le.I32(hdr, 8);
        int cs = Le.I32(hdr, 12);
        long so = (long)Le.U64(hdr, 16);
        uint expect = Le.U32(hdr, 24);
        uint seed = Le.U32(hdr, 28);
        // The compressed size must match the page map's size for this page, the data must fit
        // after the 32-byte header within that size, and the page must end inside the file.
        if (cs != pg.PageSize || pg.DataSize < 0 || 32L + pg.DataSize > cs || pg.Addr + cs > Raw.Length)
        {
            throw new IndException($"page {pg.Number} ({s.Name}): inconsistent sizes");
        }

        // A mismatch between the section map's start offset and the header's start offset is soft;
        // Read uses the section map's value.
        if (so != pg.Start)
        {
            Fail($"page {pg.Number} start offset differs from the section map");
        }

        var hz = (byte[])hdr.Clone();
        Le.Put32(hz, 24, 0);
        // The header sum is Adler seeded with the stored data sum (word 7), over the header with
        // word 6 zeroed. The data sum below starts from 0 over DataSize bytes, so each page counts
        // two checks.
        if (Sums.Adler(seed, hz, 0, 32) != expect)
        {
            Fail($"page {pg.Number} ({s.Name}) header checksum");
        }
        else
        {
            Ok();
        }

        if (Sums.Adler(0, Raw, (int)pg.Addr + 32, pg.DataSize) != seed)
        {
            Fail($"page {pg.Number} ({s.Name}) data checksum");
            return;
        }

        Ok();
    }

    /// <summary>Inflates a packed buffer with the ACadSharp LZ77 AC18 decompressor.</summary>
    private static byte[] Inflate(byte[] src, int off, int len, int outLen)
    {
        // A read-only window over src with no copy; its length bounds what the decompressor can
        // consume.
        using var ms = new System.IO.MemoryStream(src, off, len, false);
        using var dec = DwgLZ77AC18Decompressor.Decompress(ms, outLen);
        // Sized from the decompressor's output stream, which may differ from outLen; if Read
        // returns 0 early, the unread tail stays zero.
        var result = new byte[dec.Length];
        dec.Position = 0;
        int got = 0;
        while (got < result.Length)
        {
            int n = dec.Read(result, got, result.Length - got);
            if (n <= 0)
            {
                break;
            }

            got += n;
        }

        return result;
    }

    /// <summary>A whole decoded section, pages decompressed and copied out in parallel into their disjoint windows (no shared scratch buffers).</summary>
    public byte[] Read(IndSection s)
    {
        // The buffer is indexed with int, so section sizes must fit int.MaxValue.
        if (s.Size > int.MaxValue)
        {
            throw new IndException($"section {s.Name} larger than 2 GB");
        }

        // The page size sanity check applies only when the section has pages.
        if (s.Pages.Count > 0 && (s.MaxPage <= 0 || s.MaxPage > 67_108_864))
        {
            throw new IndException($"section {s.Name}: implausible page size {s.MaxPage}");
        }

        // The size must fit the page count times MaxPage; e.g. 3 pages of 0x7400 hold at most
        // 0x15C00 bytes.
        if (s.Size > (ulong)s.Pages.Count * (ulong)System.Math.Max(s.MaxPage, 0))
        {
            throw new IndException($"section {s.Name} larger than its pages can hold");
        }

        // Zero-filled, so any range no page covers reads as zeros.
        var buf = new byte[(int)s.Size];
        System.Threading.Tasks.Parallel.For(0, s.Pages.Count, i =>
        {
            var pg = s.Pages[i];
            // A page starting at or past the section end contributes nothing.
            if (pg.Start >= buf.Length)
            {
                return;
            }

            // The page's share is MaxPage clipped at the section end. With Size 0x9000 and MaxPage
            // 0x7400, a page at 0x7400 gets 0x1C00 bytes.
            int unpacked = (int)System.Math.Min(s.MaxPage, buf.Length - pg.Start);
            // Each iteration inflates into its own array, so workers share only the output buffer.
            byte[]? dec = s.Comp == 2 ? Inflate(Raw, (int)pg.Addr + 32, pg.DataSize, s.MaxPage) : null;
            if (s.Comp == 2)
            {
                // Copy what the page really holds; the zero remainder at the section tail stays.
                System.Buffer.BlockCopy(dec!, 0, buf, (int)pg.Start, System.Math.Min(unpacked, dec!.Length));
            }
            else
            {
                // Any compression value other than 2 is copied raw from after the page header,
                // limited to DataSize.
                System.Buffer.BlockCopy(Raw, (int)pg.Addr + 32, buf, (int)pg.Start, System.Math.Min(unpacked, pg.DataSize));
            }
        });
        return buf;
    }

    public byte[] Read(string name)
    {
        // Throws IndException for an unknown name rather than returning an empty buffer.
        var s = Find(name) ?? throw new IndException($"no section {name}");
        return Read(s);
    }
}
