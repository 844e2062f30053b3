/*
 * Parses and checks an AC1021 container held in a byte array, and decodes its sections on demand.
 * The constructor runs ParseMetadata, ParsePageMap and ParseSectionMap in that order, and each
 * step needs the one before it. The metadata gives the location, sizes and CRCs of the page map.
 * The page map fills PageById, which the section-map lookup and DecodePage both use. Page seeks
 * are relative to Ac21Primitives.DataStart. Any inconsistency throws DwgUnsupportedException;
 * nothing is repaired.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ACadSharp.IO.DWG.DwgStreamReaders;
using ACadSharp.IO.DWG.DwgStreamWriters;

namespace Garvavel.DwgEngine.ContainerLegacy;

/// <summary>
/// One page of AC1021 file section map 1. <see cref="StoredId"/> carries the on-disk
/// sign: ids &lt; 0 are gap pages. <see cref="Id"/> is the absolute identity, as the
/// id references use it.
/// </summary>
internal sealed class Ac21Page
{
    public long Id;        // Math.Abs(stored id)
    public long StoredId;  // sign-tagged on-disk id
    /// <summary>
    /// Running sum of the sizes of all earlier page-map entries, so the map order fixes where each
    /// page lies in the file.
    /// </summary>
    public long Seek;      // offset relative to the data start
    public long Size;
}

/// <summary>
/// One page of a file section (a reference into the shared page map).
/// </summary>
internal sealed class Ac21SecPage
{
    public ulong Offset; // offset of the page within the section data
    public ulong Size;   // page size
    public ulong Dec;    // decompressed data size
    public ulong Comp;   // compressed data size
    public ulong Sum;    // raw-data checksum
    public ulong Crc;    // compressed-data CRC
    public long Id;      // the referenced page's id
}

/// <summary>
/// One AC1021 file section descriptor from file section map 2.
/// </summary>
internal sealed class Ac21Section
{
    /// <summary>
    /// DecodeSection compares this with the sum of the pages' Dec values, not their compressed
    /// sizes.
    /// </summary>
    public ulong Comp;       // total size of the section data (sum over its pages)
    /// <summary>
    /// DecodePage rejects any page whose Dec exceeds this.
    /// </summary>
    public ulong PageSize;   // nominal page size (bytes)
    public ulong Encrypted;  // must be 0
    public ulong Hash;       // section data hash
    public ulong Unknown;
    /// <summary>
    /// DecodePage accepts only 1 and 4; any other value throws.
    /// </summary>
    public ulong Encoding;   // 1 = stored as it is, 4 = RS(255, 251)
    /// <summary>
    /// Capped at 100000 while parsing; gives the number of 56-byte page descriptors that follow the
    /// name.
    /// </summary>
    public ulong PageCount;
    public string Name = "";
    public List<Ac21SecPage> Pages = new();
}

/// <summary>
/// A parsed AC1021 (R2007) container header - metadata, page map (file section map 1)
/// and section map (file section map 2) - over the byte array.
/// </summary>
internal sealed class Ac21File
{
    /// <summary>
    /// The whole file; every offset in this class indexes into it.
    /// </summary>
    public readonly byte[] D;

    /// <summary>Deinterleaved (RS 3 x 239) copy of file-header block 1.</summary>
    public byte[] HeaderDecoded;

    /// <summary>
    /// Length of the compressed metadata, which starts at byte 32 of HeaderDecoded; accepted range
    /// is 1..272.
    /// </summary>
    public int ComprLen;

    /// <summary>272-byte decompressed file-header metadata record, as 34 u64s.</summary>
    public const int iHeaderSize = 0;
    public const int iFileSize = 1;
    public const int iPmCrcComp = 2;
    public const int iPmCorr = 3;
    public const int iPmCrcSeed = 4;
    public const int iMap2Offset = 5;
    public const int iMap2Id = 6;
    public const int iPmOffset = 7;
    public const int iPmId = 8;
    public const int iHeader2Offset = 9;
    public const int iPmSizeComp = 10;
    public const int iPmSizeUnc = 11;
    public const int iPagesAmount = 12;
    public const int iPagesMaxId = 13;
    public const int iPmCrcUnc = 16;
    public const int iSectionsAmount = 20;
    public const int iSmCrcUnc = 21;
    public const int iSmSizeComp = 22;
    public const int iSm2Id = 23;
    public const int iSmId = 24;
    public const int iSmSizeUnc = 25;
    public const int iSmCrcComp = 26;
    public const int iSmCorr = 27;
    public const int iSmCrcSeed = 28;
    public const int iStreamVersion = 29;
    public const int iCrcSeed = 30;
    public const int iCrcSeedEnc = 31;
    public const int iRandomSeed = 32;
    public const int iHeaderCrc64 = 33;
    /// <summary>
    /// Entry i is the u64 at byte i*8 of the decompressed record; indices 14, 15 and 17 to 19 are
    /// read but have no named constant.
    /// </summary>
    public ulong[] Meta = new ulong[34];

    public List<Ac21Page> Pages = new();
    /// <summary>
    /// Keyed by the absolute id, so a gap page and a normal page with the same magnitude count as
    /// duplicates.
    /// </summary>
    public Dictionary<long, Ac21Page> PageById = new();

    public List<Ac21Section> Sections = new();

    public byte[] PageMapRaw, SectionMapRaw;

    public Ac21File(byte[] d)
    {
        D = d;
        // The minimum length covers the 128-byte preamble, header copy 1 at 128, and the 1024-byte
        // header copy 2 at the end.
        if (d.Length < 1024 * 2 + 128 || Encoding.ASCII.GetString(d, 0, 6) != "AC1021")
            throw new DwgUnsupportedException("not an AC1021 file");
        if (Le.U32(d, 24) != 0)
            throw new DwgUnsupportedException("AC1021: SecurityType is not 0 (encrypted or password protected)");
        ParseMetadata();
        ParsePageMap();
        ParseSectionMap();
    }

    public ulong M(int i) => Meta[i];

    private void ParseMetadata()
    {
        // Keeps 3 × 239 = 717 data bytes of the 765 interleaved bytes at offset 128 and drops the
        // RS parity; the layout is CRC at 16, length at 24, data from 32.
        HeaderDecoded = Ac21Primitives.Deinterleave(D, 128, 3, 239);
        ulong crc = Le.U64(HeaderDecoded, 16);
        ComprLen = Le.I32(HeaderDecoded, 24);
        // The upper bound of 272 keeps 32 + ComprLen within the 717 decoded bytes.
        if (ComprLen <= 0 || ComprLen > 272)
            throw new DwgUnsupportedException($"AC1021: file header compressed length {ComprLen} not supported");
        if (Ac21Primitives.MetaCrc(HeaderDecoded, 32, ComprLen, 0) != crc)
            throw new DwgUnsupportedException("AC1021: file header compressed-data CRC mismatch");
        var m = Ac21Primitives.Lz77Decompress(HeaderDecoded, 32, ComprLen, 272);
        for (int i = 0; i < 34; i++) Meta[i] = Le.U64(m, i * 8);
        // The header CRC covers the block with its own crc field zeroed.
        var check = (byte[])m.Clone();
        Array.Clear(check, iHeaderCrc64 * 8, 8);
        if (Ac21Primitives.MetaCrc(check, 0, 272, 0) != Meta[iHeaderCrc64])
            throw new DwgUnsupportedException("AC1021: file header metadata CRC64 mismatch");

        if (Meta[iHeaderSize] != 112)
            throw new DwgUnsupportedException($"AC1021: unexpected metadata header size {Meta[iHeaderSize]}");
        if ((long)Meta[iFileSize] != D.Length)
            throw new DwgUnsupportedException($"AC1021: metadata file size {Meta[iFileSize]} differs from the real size {D.Length}");
        if (Meta[iCrcSeed] != 0)
            throw new DwgUnsupportedException("AC1021: non-zero CRC seed");
        // Copy 2 must be exactly the last 1024 bytes; for a file of length L, Header2Offset must
        // equal L − 1152 − 1024.
        long h2 = Ac21Primitives.DataStart + (long)Meta[iHeader2Offset];
        if (h2 + 1024 != D.Length)
            throw new DwgUnsupportedException("AC1021: header copy 2 is not at the end of the file");
        // Compares raw bytes, so parity and padding must also match copy 1.
        if (!Util.Eq(D, 128, D, h2, 1024))
            throw new DwgUnsupportedException("AC1021: header copy 2 differs from copy 1");
    }

    private byte[] ReadSystemPage(long seek, ulong sizeComp, ulong sizeUnc, ulong corr, ulong crcComp, ulong crcUnc, string what)
    {
        // The compressed image, rounded up to 8 bytes, is repeated corr times and split into
        // 239-byte rows. For example, sizeComp 100 rounds to 104, corr 2 gives 208, and
        // (208+238)/239 = 1 block.
        int blocks = (int)((long)(((sizeComp + 7) & ~(ulong)7) * corr + 238) / 239);
        long off = Ac21Primitives.DataStart + seek;
        // Each block takes 255 bytes on disk.
        if (blocks <= 0 || off + blocks * 255L > D.Length)
            throw new DwgUnsupportedException($"AC1021: {what} out of range");
        var raw = Ac21Primitives.Deinterleave(D, off, blocks, 239);
        // The CRC covers only the first sizeComp bytes, which is the first repeated copy.
        if (Ac21Primitives.MapCrc(raw, 0, (long)sizeComp, 0) != crcComp)
            throw new DwgUnsupportedException($"AC1021: {what} compressed CRC mismatch");
        byte[] data;
        // Equal sizes mean the data is stored uncompressed, which matches the fallback in
        // EncodeSystemPage.
        if (sizeComp == sizeUnc)
            data = Util.Slice(raw, 0, (long)sizeUnc);
        else
            data = Ac21Primitives.Lz77Decompress(raw, 0, (long)sizeComp, (long)sizeUnc);
        if (Ac21Primitives.MapCrc(data, 0, data.Length, 0) != crcUnc)
            throw new DwgUnsupportedException($"AC1021: {what} uncompressed CRC mismatch");
        return data;
    }

    private void ParsePageMap()
    {
        PageMapRaw = ReadSystemPage((long)Meta[iPmOffset], Meta[iPmSizeComp], Meta[iPmSizeUnc],
            Meta[iPmCorr], Meta[iPmCrcComp], Meta[iPmCrcUnc], "page map");
        // Each entry is 16 bytes: the page size (i64), then the sign-tagged id (i64).
        if (PageMapRaw.Length % 16 != 0) throw new DwgUnsupportedException("AC1021: page map length");
        long offset = 0;
        for (int i = 0; i < PageMapRaw.Length; i += 16)
        {
            long size = Le.I64(PageMapRaw, i);
            long stored = Le.I64(PageMapRaw, i + 8);
            var p = new Ac21Page { Id = Math.Abs(stored), StoredId = stored, Seek = offset, Size = size };
            // Sizes must be positive multiples of 32, so every Seek stays 32-byte aligned.
            if (size <= 0 || size % 32 != 0)
                throw new DwgUnsupportedException($"AC1021: page {stored} has size {size}");
            if (PageById.ContainsKey(p.Id))
                throw new DwgUnsupportedException($"AC1021: duplicate page id {p.Id}");
            Pages.Add(p);
            PageById[p.Id] = p;
            offset += size;
        }
        if (Pages.Count != (long)Meta[iPagesAmount])
            throw new DwgUnsupportedException("AC1021: page count differs from the metadata");
        // The pages must tile the file exactly from DataStart up to header copy 2, leaving no gap
        // and no overhang.
        if (Ac21Primitives.DataStart + offset + 1024 != D.Length)
            throw new DwgUnsupportedException("AC1021: pages do not end where header copy 2 starts");

        // Copy 2 holds the same map; compare the raw stored bytes of both copies.
        if (!PageById.TryGetValue((long)Meta[iPmId], out var m1) || m1.Seek != (long)Meta[iPmOffset])
            throw new DwgUnsupportedException("AC1021: page map id/offset not in the page map");
        if (!PageById.TryGetValue((long)Meta[iMap2Id], out var m2) || m2.Seek != (long)Meta[iMap2Offset])
            throw new DwgUnsupportedException("AC1021: page map 2 id/offset not in the page map");
        // Uses the same block formula as ReadSystemPage; only the encoded blocks are compared, not
        // the page padding after them.
        long comprBlocks = (long)((((Meta[iPmSizeComp] + 7) & ~(ulong)7) * Meta[iPmCorr] + 238) / 239);
        if (m1.Size != m2.Size || comprBlocks * 255 > m1.Size ||
            !Util.Eq(D, Ac21Primitives.DataStart + m1.Seek, D, Ac21Primitives.DataStart + m2.Seek, comprBlocks * 255))
            throw new DwgUnsupportedException($"AC1021: page map copies differ (sizes {m1.Size}/{m2.Size}, seeks {m1.Seek}/{m2.Seek})");
    }

    private void ParseSectionMap()
    {
        if (!PageById.TryGetValue((long)Meta[iSmId], out var mp))
            throw new DwgUnsupportedException("AC1021: section map page missing");
        if (!PageById.TryGetValue((long)Meta[iSm2Id], out var mp2))
            throw new DwgUnsupportedException("AC1021: section map 2 page missing");
        // The two section-map copies are checked byte for byte before decoding; the page found
        // through iSmId supplies the seek.
        long comprBlocks = (long)((((Meta[iSmSizeComp] + 7) & ~(ulong)7) * Meta[iSmCorr] + 238) / 239);
        if (mp.Size != mp2.Size || comprBlocks * 255 > mp.Size ||
            !Util.Eq(D, Ac21Primitives.DataStart + mp.Seek, D, Ac21Primitives.DataStart + mp2.Seek, comprBlocks * 255))
            throw new DwgUnsupportedException("AC1021: section map copies differ");
        SectionMapRaw = ReadSystemPage(mp.Seek, Meta[iSmSizeComp], Meta[iSmSizeUnc],
            Meta[iSmCorr], Meta[iSmCrcComp], Meta[iSmCrcUnc], "section map");

        // Array of 64-byte file section descriptors, each followed by its name and an
        // array of 56-byte page descriptors.
        var b = SectionMapRaw;
        // Read cursor; each pass of the loop consumes one section descriptor, its name and its
        // page list.
        long p = 0;
        while (p < b.Length)
        {
            if (p + 64 > b.Length) throw new DwgUnsupportedException("AC1021: section map truncated");
            var s = new Ac21Section
            {
                Comp = Le.U64(b, p), PageSize = Le.U64(b, p + 8), Encrypted = Le.U64(b, p + 16),
                Hash = Le.U64(b, p + 24), Unknown = Le.U64(b, p + 40), Encoding = Le.U64(b, p + 48),
                PageCount = Le.U64(b, p + 56),
            };
            // The name length is in bytes at descriptor offset 32 and is decoded as UTF-16LE.
            long nameLen = Le.I64(b, p + 32);
            p += 64;
            if (nameLen < 0 || nameLen > 256 || p + nameLen > b.Length)
                throw new DwgUnsupportedException("AC1021: section name length");
            if (nameLen > 0) s.Name = Encoding.Unicode.GetString(b, (int)p, (int)nameLen).TrimEnd('\0');
            p += nameLen;
            if (s.Encrypted != 0)
                throw new DwgUnsupportedException($"AC1021: section {s.Name} is encrypted");
            // With PageCount capped at 100000, PageCount*56 cannot overflow.
            if (s.PageCount > 100000 || p + (long)(s.PageCount * 56) > b.Length)
                throw new DwgUnsupportedException("AC1021: section page list");
            // Each descriptor holds Offset, Size, Id, Dec, Comp, Sum and Crc as consecutive 8-byte
            // fields.
            for (ulong i = 0; i < s.PageCount; i++, p += 56)
                s.Pages.Add(new Ac21SecPage
                {
                    Offset = Le.U64(b, p), Size = Le.U64(b, p + 8), Id = Le.I64(b, p + 16),
                    Dec = Le.U64(b, p + 24), Comp = Le.U64(b, p + 32), Sum = Le.U64(b, p + 40), Crc = Le.U64(b, p + 48),
                });
            Sections.Add(s);
        }
        // Any bytes the loop consumed as extra sections would make this count differ.
        if (Sections.Count != (long)Meta[iSectionsAmount])
            throw new DwgUnsupportedException("AC1021: section count differs from the metadata");
    }

    /// <summary>
    /// Decode one section page back to its raw bytes (deinterleave, CRC verify,
    /// decompress, checksum verify).
    /// </summary>
    public byte[] DecodePage(Ac21Section sec, Ac21SecPage sp)
    {
        if (!PageById.TryGetValue(sp.Id, out var page))
            throw new DwgUnsupportedException($"AC1021: section {sec.Name} refers to missing page {sp.Id}");
        if (sp.Comp > (ulong)page.Size)
            throw new DwgUnsupportedException($"AC1021: page {sp.Id} too small");
        // The int.MaxValue bound keeps Dec usable as an array length when decompressing.
        if (sp.Dec > sec.PageSize || sp.Dec > int.MaxValue)
            throw new DwgUnsupportedException($"AC1021: page {sp.Id} ({sec.Name}) decompressed size {sp.Dec} exceeds the section page size");
        long off = Ac21Primitives.DataStart + page.Seek;
        byte[] stored;
        if (sec.Encoding == 4)
        {
            // Comp is rounded up to 8, then the division rounds up to whole 251-byte rows. For
            // example, Comp 1000 gives (1000+250)/251 = 4 blocks, which hold 1004 bytes; this
            // matches Finish for encoding 4.
            long comprSize = ((long)(sp.Comp + 7) & ~(long)7) + 250;
            long blocks = comprSize / 251;
            if (blocks * 255 > page.Size)
                throw new DwgUnsupportedException($"AC1021: page {sp.Id} too small for its RS blocks");
            // Takes 251 data bytes per 255-byte block and skips the 4 parity bytes.
            stored = Ac21Primitives.Deinterleave(D, off, (int)blocks, 251);
        }
        else if (sec.Encoding == 1)
        {
            // Encoding 1 stores the data region contiguously at the start of the page, with the
            // parity placed after the region.
            if ((long)sp.Comp > page.Size)
                throw new DwgUnsupportedException($"AC1021: page {sp.Id} too small");
            stored = Util.Slice(D, off, (long)sp.Comp);
        }
        else
            throw new DwgUnsupportedException($"AC1021: section {sec.Name} uses unknown encoding {sec.Encoding}");
        // The CRC covers exactly Comp bytes, so the alignment and random padding are excluded.
        if (Ac21Primitives.PageCrc(stored, 0, (long)sp.Comp) != sp.Crc)
            throw new DwgUnsupportedException($"AC1021: page {sp.Id} ({sec.Name}) CRC mismatch");
        byte[] data;
        // Comp equal to Dec marks a page stored raw, as EncodeDataPage does when compression would
        // not shrink it.
        if (sp.Comp == sp.Dec)
            data = Util.Slice(stored, 0, (long)sp.Dec);
        else
            data = Ac21Primitives.Lz77Decompress(stored, 0, (long)sp.Comp, (long)sp.Dec);
        // Checksum returns 32 bits, so only the low 32 bits of Sum are compared.
        if (Ac21Primitives.Checksum(data, 0, data.Length) != (uint)sp.Sum)
            throw new DwgUnsupportedException($"AC1021: page {sp.Id} ({sec.Name}) checksum mismatch");
        return data;
    }

    /// <summary>
    /// Decode a whole section: its pages concatenated in order of their declared
    /// offsets.
    /// </summary>
    public byte[] DecodeSection(Ac21Section sec)
    {
        ulong total = 0;
        foreach (var sp in sec.Pages)
        {
            // Checking before adding keeps total at or below int.MaxValue, so the subtraction
            // cannot wrap and the later (int)o casts stay valid.
            if (sp.Dec > int.MaxValue - total)
                throw new DwgUnsupportedException($"AC1021: section {sec.Name} is larger than 2 GB");
            total += sp.Dec;
        }
        var data = new byte[total];
        long o = 0;
        ulong expected = 0;
        foreach (var sp in sec.Pages)
        {
            // Pages must appear in offset order and be contiguous. For example, two pages with Dec
            // 0x7400 need offsets 0 and 0x7400.
            if (sp.Offset != expected)
                throw new DwgUnsupportedException($"AC1021: section {sec.Name} has a gap or overlap at page offset {sp.Offset}");
            var d = DecodePage(sec, sp);
            // The copy uses d.Length as returned by DecodePage, and o advances by the same amount.
            Buffer.BlockCopy(d, 0, data, (int)o, d.Length);
            o += d.Length;
            expected += sp.Dec;
        }
        // Comp is compared with the decompressed total, so a section whose size field counts
        // compressed bytes fails here.
        if (sec.Comp != total)
            throw new DwgUnsupportedException($"AC1021: section {sec.Name} size field differs from its pages");
        return data;
    }
}
