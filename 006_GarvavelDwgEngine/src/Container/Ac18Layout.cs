using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garvavel.DwgEngine.Container;

/// <summary>
/// The page and section layout of an R2004-family file, read straight from its bytes: the
/// 0x6C-byte file header at 0x80 (unmasked), the page map, the section map and the 32-byte
/// header of every data page. Sections are decoded with the engine's own LZ77 decompressor.
/// The self-check reads the same structures independently (SelfCheck/IndFile.cs).
/// </summary>
internal sealed class Ac18Layout
{
    public byte[] File = Array.Empty<byte>();
    /// <summary>The file header at 0x80 with the mask removed.</summary>
    public byte[] Plain6C = Array.Empty<byte>();
    /// <summary>The first 20 bytes of the decoded section map, kept as they are.</summary>
    public byte[] SectionMapHeader = Array.Empty<byte>();
    /// <summary>Sections in section-map order; a section's Index is its place here.</summary>
    public List<SecInfo> Sections = new();
    /// <summary>Every data page of every section, in file order.</summary>
    public List<SecPage> FilePages = new();
    /// <summary>The page map's own entry size (the room reserved for it) and its decoded size.</summary>
    public int PageMapReserved, PageMapDs;

    public SecInfo? Find(string name) => Sections.FirstOrDefault(s => s.Name == name);

    public static Ac18Layout Parse(byte[] f)
    {
        var L = new Ac18Layout { File = f };
        if (f.Length < 0x100 + 108) throw new DwgUnsupportedException("file too short for an R2004 header");
        var h = new byte[108];
        for (int i = 0; i < 108; i++) h[i] = (byte)(f[0x80 + i] ^ Ac18Util.Magic[i]);
        if (Encoding.ASCII.GetString(h, 0, 11) != "AcFssFcAJMB") throw new DwgUnsupportedException("R2004 file header signature missing");
        L.Plain6C = h;

        // Page map: (number, size) pairs; pages lie back to back from 0x100. A negative number
        // is a gap entry carrying four more words.
        long pmAddr = (long)Ac18Util.U64(h, 84) + 0x100;
        int pmId = Ac18Util.I32(h, 80), smId = Ac18Util.I32(h, 92);
        byte[] pm = L.SystemPage(pmAddr, 0x41630E3B, "page map");
        L.PageMapDs = pm.Length;
        var addr = new Dictionary<int, long>();
        var size = new Dictionary<int, int>();
        long at = 0x100;
        for (int p = 0; p + 8 <= pm.Length; p += 8)
        {
            int no = Ac18Util.I32(pm, p), sz = Ac18Util.I32(pm, p + 4);
            if (sz <= 0) throw new DwgUnsupportedException("page map: empty page");
            if (no >= 0)
            {
                if (addr.ContainsKey(no)) throw new DwgUnsupportedException($"page map: duplicate page {no}");
                addr[no] = at; size[no] = sz;
            }
            else p += 16;
            at += sz;
        }
        if (!size.TryGetValue(pmId, out L.PageMapReserved)) throw new DwgUnsupportedException("page map does not list itself");
        if (!addr.TryGetValue(smId, out long smAddr)) throw new DwgUnsupportedException("section map page missing from the page map");

        // Section map: 20-byte head, then per section a 96-byte descriptor and 16 bytes per page.
        byte[] sm = L.SystemPage(smAddr, 0x4163003B, "section map");
        if (sm.Length < 20) throw new DwgUnsupportedException("section map truncated");
        L.SectionMapHeader = sm.Take(20).ToArray();
        int nSec = Ac18Util.I32(sm, 0), q = 20;
        for (int s = 0; s < nSec; s++)
        {
            if (q + 96 > sm.Length) throw new DwgUnsupportedException("section map truncated");
            var sec = new SecInfo
            {
                Index = s,
                Size = Ac18Util.U64(sm, q),
                MaxPage = Ac18Util.I32(sm, q + 12),
                Unk = Ac18Util.I32(sm, q + 16),
                Comp = Ac18Util.I32(sm, q + 20),
                Id = Ac18Util.I32(sm, q + 24),
                Enc = Ac18Util.U32(sm, q + 28),
            };
            int pages = Ac18Util.I32(sm, q + 8);
            Buffer.BlockCopy(sm, q + 32, sec.RawName, 0, 64);
            int ne = 0;
            while (ne < 64 && sec.RawName[ne] != 0) ne++;
            sec.Name = Encoding.ASCII.GetString(sec.RawName, 0, ne);
            q += 96;
            if (pages < 0 || q + 16L * pages > sm.Length) throw new DwgUnsupportedException($"section map truncated in {sec.Name}");
            for (int k = 0; k < pages; k++, q += 16)
            {
                int no = Ac18Util.I32(sm, q);
                if (!addr.TryGetValue(no, out long pa)) throw new DwgUnsupportedException($"section {sec.Name} names missing page {no}");
                var pg = new SecPage
                {
                    Number = no, Addr = pa, PageSize = size[no], MapDataSize = Ac18Util.I32(sm, q + 4),
                    Start = (long)Ac18Util.U64(sm, q + 8), Sec = sec, Index = k,
                };
                L.PageHeader(pg);
                sec.Pages.Add(pg);
            }
            L.Sections.Add(sec);
        }
        L.FilePages = L.Sections.SelectMany(s => s.Pages).OrderBy(p => p.Addr).ToList();
        return L;
    }

    /// <summary>A page-map or section-map page: 20-byte header, then the compressed data.</summary>
    private byte[] SystemPage(long addr, uint type, string what)
    {
        if (addr < 0x100 || addr + 20 > File.Length) throw new DwgUnsupportedException(what + " lies outside the file");
        int o = (int)addr;
        if (Ac18Util.U32(File, o) != type) throw new DwgUnsupportedException(what + ": bad page type");
        int outLen = Ac18Util.I32(File, o + 4), compLen = Ac18Util.I32(File, o + 8);
        if (Ac18Util.I32(File, o + 12) != 2 || outLen <= 0 || compLen <= 0 || o + 20L + compLen > File.Length)
            throw new DwgUnsupportedException(what + ": inconsistent header");
        return Lz77.Decompress(File, o + 20, compLen, outLen);
    }

    /// <summary>A data page's 32-byte header, masked with 0x4164536B XOR its file offset.</summary>
    private void PageHeader(SecPage pg)
    {
        if (pg.Addr + 32 > File.Length) throw new DwgUnsupportedException($"page {pg.Number} outside the file");
        var hdr = new byte[32];
        uint mask = 0x4164536Bu ^ (uint)pg.Addr;
        for (int k = 0; k < 8; k++) Ac18Util.PutU32(hdr, k * 4, Ac18Util.U32(File, (int)pg.Addr + k * 4) ^ mask);
        if (Ac18Util.U32(hdr, 0) != 0x4163043B || Ac18Util.I32(hdr, 4) != pg.Sec.Id)
            throw new DwgUnsupportedException($"page {pg.Number} ({pg.Sec.Name}) is not a data page of its section");
        pg.DataSize = Ac18Util.I32(hdr, 8);
        pg.DataChk = Ac18Util.U32(hdr, 28);
        if (pg.DataSize < 0 || 32L + pg.DataSize > pg.PageSize || pg.Addr + pg.PageSize > File.Length)
            throw new DwgUnsupportedException($"page {pg.Number} ({pg.Sec.Name}): inconsistent sizes");
    }

    /// <summary>A whole section, its pages decoded into their windows; the last page is cut at Size.</summary>
    public byte[] ReadSection(SecInfo s)
    {
        if (s.Size > int.MaxValue) throw new DwgUnsupportedException($"section {s.Name} larger than 2 GB");
        var buf = new byte[(int)s.Size];
        foreach (var pg in s.Pages)
        {
            if (pg.Start >= buf.Length) continue;
            int keep = (int)Math.Min(s.MaxPage, buf.Length - pg.Start);
            if (s.Comp == 2)
            {
                if (s.MaxPage <= 0) throw new DwgUnsupportedException($"section {s.Name}: page size {s.MaxPage}");
                var dec = Lz77.Decompress(File, (int)pg.Addr + 32, pg.DataSize, s.MaxPage);
                Buffer.BlockCopy(dec, 0, buf, (int)pg.Start, keep);
            }
            else Buffer.BlockCopy(File, (int)pg.Addr + 32, buf, (int)pg.Start, Math.Min(keep, pg.DataSize));
        }
        return buf;
    }
}

/// <summary>One section as the writer puts it out: its source, new size and bytes, and the pages
/// planned and written for it with their page numbers.</summary>
internal sealed class SecOut
{
    public SecInfo Src = null!;
    public ulong NewSize;
    public byte[]? Data;
    public bool Rebuilt;
    public List<OutPage> Pages = new();
    /// <summary>File offset of the first page written, -1 until one is.</summary>
    public long FirstAddr = -1;
    public List<OutPage> Written = new();
    public List<int> Numbers = new();
}

/// <summary>One data page to write: its payload (Len bytes of Buf from Off), data checksum,
/// decoded-section start and section-map size; SrcIndex is the source page's index, -1 for new pages.</summary>
internal sealed class OutPage
{
    public byte[] Buf = Array.Empty<byte>();
    public int Off, Len;
    public uint Chk;
    public long Start;
    public int MapDs;
    public int SrcIndex = -1;
}
