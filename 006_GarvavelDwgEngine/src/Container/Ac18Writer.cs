using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garvavel.DwgEngine.Container;

/// <summary>
/// AC1018/AC1024 writer.  Sections that changed are rebuilt and re-paginated; pages of
/// sections that did not change are copied through from the original file, and every page
/// whose bytes came out the same as before is reused as it stands.
/// </summary>
internal sealed class Ac18Writer
{
    /// <summary>
    /// Every section starts out as passed through at its original size; the write steps below mark
    /// the ones they rebuild.
    /// </summary>
    private readonly Ac18Container _c;
    private readonly Ac18Layout _L;
    private readonly ObjStore _st;
    private readonly List<SecOut> _outs;
    private readonly string _ver;

    // Set up by EmitFile before the first page goes out.  Every page the file ever contains
    // passes through EmitPage, which numbers it and records its map entry.
    private Stream _fs = null!;
    private int _pageCount;
    private readonly List<KeyValuePair<int, int>> _pm = new();

    public Ac18Writer(Ac18Container c)
    {
        _c = c; _L = c.Layout; _st = c.Store; _ver = c.Version;
        // One SecOut per original section, in the same order, so a section's Index selects its
        // entry in _outs.
        _outs = _L.Sections.Select(s => new SecOut { Src = s, NewSize = s.Size }).ToList();
    }

    private SecOut? Get(string name) => _outs.FirstOrDefault(o => o.Src.Name == name);

    public IReadOnlyList<string> Write(string outPath, bool force)
    {
        // Both sections are assumed present; the null-forgiving operator turns a missing one into
        // a NullReferenceException further down.
        var objOut = Get("AcDb:AcDbObjects")!;
        var hndOut = Get("AcDb:Handles")!;

        bool objDirty = _st.Changed.Count > 0 || _st.Added.Count > 0;
        bool seedChanged = _c.SeedChanged;

        // A forced re-serialization reuses no original pages.
        bool reuse = !force;

        // Work out whether the handle map is stale; an unchanged map is passed through
        // byte for byte.
        ulong[] newHandles = _st.Hs;
        // When the objects are not rebuilt these stay the original arrays, so the comparison below
        // finds the map unchanged.
        int[] newLocs = _st.Loc;
        if (force || objDirty)
        {
            BuildObjects(out var objBytes, out newHandles, out newLocs);
            objOut.Data = objBytes;
            objOut.NewSize = (ulong)objBytes.Length;
            objOut.Rebuilt = true;
            objOut.Pages = Paginate(objOut.Src, objBytes, _st.Section, reuse);
        }

        // Only the locators are compared element by element; handles can differ in content only by
        // being added, which the length check catches.
        bool hndChanged = newHandles.Length != _st.Hs.Length || !newLocs.AsSpan().SequenceEqual(_st.Loc);
        if (force || hndChanged)
        {
            var hndBytes = HandleMapCodec.Encode(newHandles, newLocs);
            hndOut.Data = hndBytes;
            hndOut.NewSize = (ulong)hndBytes.Length;
            hndOut.Rebuilt = true;
            // The old section bytes serve as the comparison buffer for pages that came out
            // the same.
            hndOut.Pages = Paginate(hndOut.Src, hndBytes, _L.ReadSection(hndOut.Src), reuse);
        }

        if (seedChanged)
        {
            var hdrOut = Get("AcDb:Header") ?? throw new DwgUnsupportedException("no AcDb:Header section");
            var oldHdr = _L.ReadSection(hdrOut.Src);
            var newHdr = SeedSplicer.Splice(_ver, oldHdr, _c.HeaderInfo, _c.HandSeed);
            hdrOut.Data = newHdr; hdrOut.NewSize = (ulong)newHdr.Length; hdrOut.Rebuilt = true;
            hdrOut.Pages = Paginate(hdrOut.Src, newHdr, oldHdr, reuse);

            // AuxHeader holds its own copy of HANDSEED; it must match the original seed
            // before it is replaced.
            if (Get("AcDb:AuxHeader") is { } auxOut)
            {
                var old = _L.ReadSection(auxOut.Src);
                if (!SeedSplicer.AuxMatches(_ver, old, _c.OriginalHandSeed))
                {
                    throw new DwgUnsupportedException("AuxHeader HANDSEED copy does not match the header HANDSEED");
                }

                var na = (byte[])old.Clone();
                // Only the four seed bytes differ from the original AuxHeader, so Paginate can
                // still reuse every page that does not hold them.
                Ac18Util.PutU32(na, SeedSplicer.AuxSeedOffset(_ver), SeedSplicer.AuxValue(_c.HandSeed));
                auxOut.Data = na; auxOut.NewSize = (ulong)na.Length; auxOut.Rebuilt = true;
                auxOut.Pages = Paginate(auxOut.Src, na, old, reuse);
            }
        }

        // Added objects raise the object count that ObjFreeSpace stores at offset 8.
        if (_st.Added.Count > 0 && _ver != "AC1018")
        {
            var fsOut = Get("AcDb:ObjFreeSpace");
            if (fsOut != null)
            {
                var old = _L.ReadSection(fsOut.Src);
                if (old.Length < 16) throw new DwgUnsupportedException("AcDb:ObjFreeSpace is shorter than expected");
                var na = (byte[])old.Clone();
                // Example: a stored count of 500 with 3 added objects becomes 503.
                Ac18Util.PutU64(na, 8, Ac18Util.U64(old, 8) + (ulong)_st.Added.Count);
                fsOut.Data = na; fsOut.NewSize = (ulong)na.Length; fsOut.Rebuilt = true;
                fsOut.Pages = Paginate(fsOut.Src, na, old, reuse);
            }
        }

        // The file is written under a temporary name and only then replaces the destination;
        // a failed write removes the temporary file and rethrows.
        var tmp = outPath + ".e-tmp";
        try
        {
            EmitFile(tmp, force);
            // Delete before Move because File.Move on .NET Framework fails when the destination
            // already exists.
            if (File.Exists(outPath)) File.Delete(outPath);
            File.Move(tmp, outPath);
        }
        catch
        {
            // A failure during cleanup is swallowed so that the original exception is the one that
            // propagates.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
        return _outs.Where(o => o.Rebuilt).Select(o => o.Src.Name).ToList();
    }

    /// <summary>
    /// Compares one page-sized chunk of two buffers; positions past either buffer's end
    /// read as zero.
    /// </summary>
    private static bool ChunkEquals(byte[] a, int aLen, byte[] b, int bLen, long start, int max)
    {
        for (int i = 0; i < max; i++)
        {
            long p = start + i;
            int av = p < aLen ? a[p] : 0;
            int bv = p < bLen ? b[p] : 0;
            if (av != bv) return false;
        }
        return true;
    }

    private void BuildObjects(out byte[] nb, out ulong[] allH, out int[] allL)
    {
        var s = _st;
        int n = s.Hs.Length;

        // Visit the object areas in the original file order, not handle order.
        var byLocs = new int[n];
        for (int i = 0; i < n; i++) byLocs[i] = i;
        // Sorting a copy of Loc with byLocs as the item array orders the indices by file position
        // while Loc itself stays untouched.
        Array.Sort((int[])s.Loc.Clone(), byLocs);

        var modified = new bool[n];
        long total = s.Prefix;
        foreach (var kv in s.Changed)
        {
            // Every changed handle is assumed to exist in Hs; a missing one gives a negative index
            // and throws.
            int idx = Array.BinarySearch(s.Hs, kv.Key);
            modified[idx] = true;
        }
        for (int k = 0; k < n; k++)
        {
            total += modified[k]
                ? s.FrameLength(s.Changed[s.Hs[k]])
                : s.DataLen[k] + 2 + (s.DataOff[k] - s.Loc[k]);
        }
        foreach (var r in s.Added.Values) total += s.FrameLength(r);

        // Refuse rather than truncate.
        if (total > int.MaxValue) throw new DwgUnsupportedException("AcDbObjects would exceed 2 GB");
        nb = new byte[(int)total];
        // The prefix in front of the first object is copied unchanged.
        Buffer.BlockCopy(s.Section, 0, nb, 0, s.Prefix);

        var newLoc = new int[n];
        int wpos = s.Prefix;
        var scratch = new MemoryStream(1024);

        int k0 = 0;
        while (k0 < n)
        {
            int ko = byLocs[k0];
            if (!modified[ko])
            {
                int a = k0;
                while (a + 1 < n && !modified[byLocs[a + 1]]) a++;
                // s0 is where the run starts and end is where it stops.
                int lastObj = byLocs[a], firstObj = byLocs[k0];
                int s0 = s.Loc[firstObj];
                int end = s.DataOff[lastObj] + s.DataLen[lastObj] + 2;
                Buffer.BlockCopy(s.Section, s0, nb, wpos, end - s0);
                // Every object in a copied run shifts by the same amount, for example 0x200 to
                // 0x180 gives a delta of -0x80.
                long delta = wpos - s0;
                for (int k = k0; k <= a; k++) newLoc[byLocs[k]] = (int)(s.Loc[byLocs[k]] + delta);
                wpos += end - s0;
                k0 = a + 1;
            }
            else
            {
                newLoc[ko] = wpos;
                wpos += PutFrame(nb, wpos, s.Changed[s.Hs[ko]], scratch);
                k0++;
            }
        }

        var newH = new List<ulong>();
        var newL = new List<int>();
        foreach (var kv in s.Added)
        {
            newH.Add(kv.Key); newL.Add(wpos);
            wpos += PutFrame(nb, wpos, kv.Value, scratch);
        }

        // A mismatch means FrameLength and WriteFrame disagree, and the section would be corrupt,
        // so writing stops here.
        if (wpos != nb.Length)
            throw new InvalidOperationException($"object stream length mismatch ({wpos} vs {nb.Length})");

        // Both existing entries and additions ascend by handle, so a two-way merge produces
        // the required ascending result; the handle map encoder rejects anything else.
        int aN = newH.Count;
        allH = new ulong[n + aN];
        allL = new int[n + aN];
        {
            int i = 0, j = 0, k = 0;
            while (i < n || j < aN)
            {
                // Hs and newH never share a handle, so the strict comparison leaves no tie to
                // resolve.
                if (j >= aN || (i < n && s.Hs[i] < newH[j]))
                {
                    allH[k] = s.Hs[i]; allL[k] = newLoc[i]; i++;
                }
                else
                {
                    allH[k] = newH[j]; allL[k] = newL[j]; j++;
                }
                k++;
            }
        }
    }

    private int PutFrame(byte[] dst, int at, ObjectRecord r, MemoryStream scratch)
    {
        scratch.SetLength(0);
        _st.WriteFrame(scratch, r);
        // GetBuffer avoids a copy; only the first Length bytes are valid.
        Buffer.BlockCopy(scratch.GetBuffer(), 0, dst, at, (int)scratch.Length);
        return (int)scratch.Length;
    }

    /// <summary>
    /// Splits the already-serialized byte stream into data pages of the section's maximum
    /// page size, compressed concurrently; the tail chunk is zero-padded to a full page.  A
    /// chunk identical to the original page at the same position becomes a reference to that
    /// page's bytes in the original file.
    /// </summary>
    private List<OutPage> Paginate(SecInfo sec, byte[] data, byte[] oldData, bool reuse)
    {
        int max = sec.MaxPage;
        int len = data.Length;
        // An empty section still gets one zero-filled page. Example: 70000 bytes with a max of
        // 29696 gives 3 pages.
        int count = Math.Max(1, (len + max - 1) / max);
        var res = new OutPage[count];
        var file = _L.File;

        // Results are stored by page index, so the order the workers finish in does not matter.
        System.Threading.Tasks.Parallel.For(
            0, count,
            () => new Lz77.Compressor(),
            (k, state, comp) =>
            {
                long start = (long)k * max;
                // A page is reused only when it starts at the same offset and its padded chunk is
                // identical; the stored bytes are then already compressed and checksummed.
                if (reuse && k < sec.Pages.Count && sec.Pages[k].Start == start
                          && ChunkEquals(data, len, oldData, oldData.Length, start, max))
                {
                    var op = sec.Pages[k];
                    res[k] = new OutPage
                    {
                        Buf = file, Off = (int)op.Addr + 32, Len = op.DataSize,
                        Chk = op.DataChk, Start = op.Start, MapDs = op.MapDataSize,
                    };
                    return comp;
                }
                int keep = (int)Math.Min(max, len - start);
                byte[] chunk;
                int ch;
                // A full-size chunk is compressed straight from the source buffer; only the tail
                // gets copied and zero-padded.
                if (keep == max) { chunk = data; ch = (int)start; }
                else
                {
                    chunk = new byte[max];
                    if (keep > 0) Buffer.BlockCopy(data, (int)start, chunk, 0, keep);
                    ch = 0;
                }
                byte[] payload;
                int pLen;
                if (sec.Comp == 2)
                {
                    payload = comp.Compress(chunk, ch, max);
                    pLen = payload.Length;
                }
                else
                {
                    // The payload must be exactly max bytes so that Len and the checksum cover it
                    // and nothing more.
                    if (ch != 0 || chunk.Length != max)
                    {
                        payload = new byte[max];
                        Buffer.BlockCopy(chunk, ch, payload, 0, max);
                    }
                    else payload = chunk;
                    pLen = max;
                }
                res[k] = new OutPage
                {
                    Buf = payload, Off = 0, Len = pLen,
                    Chk = Ac18Util.PageChecksum(0, payload, 0, pLen),
                    Start = start, MapDs = pLen,
                };
                return comp;
            },
            _ => { });

        return res.ToList();
    }

    // ---------------------------------------------------------------------
    // File emission
    // ---------------------------------------------------------------------

    private void EmitFile(string path, bool force)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20);
        _fs = fs;
        // The 256-byte prefix is reserved here and written last, once the page map address and the
        // moved section addresses are known.
        fs.Write(new byte[256], 0, 256);

        // A rebuilt section is emitted in full where its first page stood in the original file.
        var fileFirst = new Dictionary<SecInfo, SecPage>();
        foreach (var pg in _L.FilePages) if (!fileFirst.ContainsKey(pg.Sec)) fileFirst[pg.Sec] = pg;

        foreach (var pg in _L.FilePages)
        {
            var so = _outs[pg.Sec.Index];
            if (so.Rebuilt)
            {
                // The later pages of a rebuilt section are dropped, because all of its new pages
                // were emitted at its first page's slot.
                if (!ReferenceEquals(pg, fileFirst[pg.Sec])) continue;
                foreach (var op in so.Pages) EmitPage(so, op);
                continue;
            }

            // AcDb:Preview holds absolute offsets, so when it no longer sits where it did in
            // the original file its directory is shifted and the section re-paginated.
            if (pg.Sec.Name == "AcDb:Preview" && pg.Index == 0
                && _fs.Position != pg.Addr)
            {
                RebuildPreview(so);
                foreach (var op in so.Pages) EmitPage(so, op);
                continue;
            }
            // Unchanged pages are copied through byte for byte.
            EmitPage(so, new OutPage
            {
                Buf = _L.File, Off = (int)pg.Addr + 32, Len = pg.DataSize, Chk = pg.DataChk,
                Start = pg.Start, MapDs = pg.MapDataSize, SrcIndex = pg.Index,
            });
        }

        // Data pages are numbered 1 to _pageCount; the ids that follow are set aside for the
        // system pages.
        int headerId = _pageCount;
        int sectId = _pageCount + 3;
        int totalId = _pageCount + 4;

        var secMap = BuildSectionMap();
        var secMapPage = SystemPage(0x4163003B, secMap, pad: true, out var secMapS);
        // The page map lists the data pages, the section map and itself, at 8 bytes for each
        // entry.
        int pmPages = headerId + 2;               // data pages + sectmap + pagemap
        int pmDs = 8 * pmPages;
        // Keeps at least the original reserve, grown in proportion to the growth of the page map,
        // and never below twice its data size.
        int reserve = Math.Max(_L.PageMapReserved + Ac18Util.RoundUp32(5 * (pmDs - _L.PageMapDs)),
                               Ac18Util.RoundUp32(2 * pmDs + 128));

        var pm = new byte[pmDs];
        int w = 0;
        foreach (var e in _pm) { Ac18Util.PutU32(pm, w, (uint)e.Key); Ac18Util.PutU32(pm, w + 4, (uint)e.Value); w += 8; }
        Ac18Util.PutU32(pm, w, (uint)sectId); Ac18Util.PutU32(pm, w + 4, (uint)secMapS); w += 8;
        Ac18Util.PutU32(pm, w, (uint)totalId); Ac18Util.PutU32(pm, w + 4, (uint)reserve); w += 8;
        var pageMapPage = SystemPage(0x41630E3B, pm, pad: false, out var pmS);
        // The reserve is checked against the page just built, because pmDs was only estimated
        // before compression.
        if (reserve < pageMapPage.Length) throw new InvalidOperationException("page map reserve smaller than the page");

        fs.Write(secMapPage, 0, secMapPage.Length);
        long pmAddr = fs.Position;
        fs.Write(pageMapPage, 0, pageMapPage.Length);
        long fileSize = fs.Position;

        var final = (byte[])_L.Plain6C.Clone();
        Ac18Util.PutU32(final, 40, (uint)totalId);
        // The page map addresses are stored relative to the end of the 256-byte prefix.
        Ac18Util.PutU64(final, 44, (ulong)(pmAddr - 256) + (ulong)reserve);   // last page map address
        Ac18Util.PutU64(final, 52, (ulong)fileSize);
        Ac18Util.PutU32(final, 64, (uint)pmPages);
        Ac18Util.PutU32(final, 80, (uint)totalId);
        Ac18Util.PutU64(final, 84, (ulong)(pmAddr - 256));                    // second page map address
        Ac18Util.PutU32(final, 92, (uint)sectId);
        Ac18Util.PutU32(final, 96, (uint)totalId);
        // The CRC field is zeroed first so that the CRC is computed over the header with that
        // field set to zero.
        Ac18Util.PutU32(final, 104, 0);
        Ac18Util.PutU32(final, 104, Ac18Util.Crc32(final, 0, 108));
        var fin = new byte[108];
        // The 0x6C-byte header is stored XORed with the magic sequence.
        for (int i = 0; i < 108; i++) fin[i] = (byte)(final[i] ^ Ac18Util.Magic[i]);
        fs.Write(fin, 0, fin.Length);

        var prefix = new byte[256];
        Buffer.BlockCopy(_L.File, 0, prefix, 0, 256);
        PatchAddr(prefix, 13, "AcDb:Preview");
        PatchAddr(prefix, 32, "AcDb:SummaryInfo");
        PatchAddr(prefix, 36, "AcDb:VBAProject");
        PatchAddr(prefix, 44, "AcDb:AppInfo");
        Buffer.BlockCopy(fin, 0, prefix, 128, 108);
        fs.Position = 0;
        fs.Write(prefix, 0, 256);
        fs.Flush();
    }

    /// <summary>
    /// Moves an address stored in the file prefix by as far as the named section's first page
    /// moved.  A zero address or a section that was not written is left alone.
    /// </summary>
    private void PatchAddr(byte[] prefix, int off, string section)
    {
        uint addr = Ac18Util.U32(prefix, off);
        if (addr == 0) return;
        var so = Get(section);
        if (so == null || so.FirstAddr < 0) return;
        long oldAddr = so.Src.Pages[0].Addr;
        // The stored address moves by the same amount as the section's first page, since the two
        // shift together.
        long moved = addr + (so.FirstAddr - oldAddr);
        Ac18Util.PutU32(prefix, off, (uint)moved);
    }

    /// <summary>
    /// Rewrites the AC1018 preview directory to where the preview sits now and re-paginates it.
    /// Only single-page previews are supported; a multi-page preview is refused rather than
    /// silently mis-addressed.
    /// </summary>
    private void RebuildPreview(SecOut so)
    {
        var sec = so.Src;
        if (sec.Pages.Count != 1)
        {
            throw new DwgUnsupportedException("AcDb:Preview spans several pages; its absolute offsets cannot be moved");
        }

        // Every absolute offset in the directory moves by the preview's displacement in the new
        // file.
        long delta = _fs.Position - sec.Pages[0].Addr;
        var old = _L.ReadSection(sec);
        var na = (byte[])old.Clone();

        if (na.Length < 21) throw new DwgUnsupportedException("AcDb:Preview is too short");
        // Byte 20 holds the entry count; each 9-byte entry has a type byte, then a u32 offset at
        // +1.
        int n = na[20];
        for (int i = 0; i < n; i++)
        {
            int p = 21 + 9 * i;
            if (p + 9 > na.Length) throw new DwgUnsupportedException("AcDb:Preview directory is truncated");
            long o = Ac18Util.U32(na, p + 1);
            Ac18Util.PutU32(na, p + 1, (uint)(o + delta));
        }

        so.Data = na;
        so.Rebuilt = true;
        so.NewSize = (ulong)na.Length;
        // reuse=false: every page is written anew.
        so.Pages = Paginate(sec, na, old, false);
    }

    /// <summary>
    /// Writes a page, registers it with the page map and section map.
    /// </summary>
    private void EmitPage(SecOut so, OutPage pg)
    {
        long offset = _fs.Position;
        if (so.FirstAddr < 0) so.FirstAddr = offset;

        int pgNum = ++_pageCount;
        // The page is padded out to a multiple of 32 bytes, for example 32 + 1000 gives 1056.
        int total = Ac18Util.RoundUp32(32 + pg.Len);

        var hdr = new byte[32];
        Ac18Util.PutU32(hdr, 0, 0x4163043B);
        Ac18Util.PutU32(hdr, 4, (uint)so.Src.Id);
        Ac18Util.PutU32(hdr, 8, (uint)pg.Len);
        Ac18Util.PutU32(hdr, 12, (uint)total);
        Ac18Util.PutU64(hdr, 16, (ulong)pg.Start);
        Ac18Util.PutU32(hdr, 28, pg.Chk);
        // The header checksum is seeded with the data checksum and is computed while its own field
        // still reads zero.
        Ac18Util.PutU32(hdr, 24, Ac18Util.PageChecksum(pg.Chk, hdr, 0, 32));
        // Headers are XOR-masked with a key that depends on the file offset, so a page copied
        // through must be remasked at its new position.
        uint seed = 0x4164536B ^ (uint)offset;
        for (int i = 0; i < 8; i++) Ac18Util.PutU32(hdr, i * 4, Ac18Util.U32(hdr, i * 4) ^ seed);

        _fs.Write(hdr, 0, 32);
        _fs.Write(pg.Buf, pg.Off, pg.Len);
        int pad = total - 32 - pg.Len;
        if (pad > 0) _fs.Write(Ac18Util.Magic, 0, pad);

        so.Written.Add(pg);
        so.Numbers.Add(pgNum);
        _pm.Add(new KeyValuePair<int, int>(pgNum, total));
    }

    /// <summary>
    /// Builds the section map: one 96-byte descriptor per section, each followed by the rows
    /// of the pages written for it.
    /// </summary>
    private byte[] BuildSectionMap()
    {
        var ms = new MemoryStream();
        ms.Write(_L.SectionMapHeader, 0, 20);
        var e = new byte[96];
        foreach (var so in _outs)
        {
            var s = so.Src;
            Array.Clear(e, 0, 96);
            // A passed-through section keeps its original size, even when its preview pages were
            // re-paginated.
            Ac18Util.PutU64(e, 0, so.Rebuilt ? so.NewSize : s.Size);
            Ac18Util.PutU32(e, 8, (uint)so.Written.Count);
            Ac18Util.PutU32(e, 12, (uint)s.MaxPage);
            Ac18Util.PutU32(e, 16, (uint)s.Unk);
            Ac18Util.PutU32(e, 20, (uint)s.Comp);
            Ac18Util.PutU32(e, 24, (uint)s.Id);
            Ac18Util.PutU32(e, 28, s.Enc);
            Buffer.BlockCopy(s.RawName, 0, e, 32, 64);
            ms.Write(e, 0, 96);
            // Pages of a section that was passed through are listed in their original page
            // order; rebuilt sections keep the order they were written in.
            var idx = Enumerable.Range(0, so.Written.Count).ToList();
            // A preview rebuilt by RebuildPreview is marked Rebuilt, so its new pages keep the
            // order they were written in.
            if (!so.Rebuilt && so.Written.All(p => p.SrcIndex >= 0))
            {
                idx = idx.OrderBy(i => so.Written[i].SrcIndex).ToList();
            }

            foreach (var i in idx)
            {
                var op = so.Written[i];
                Ac18Util.WriteU32(ms, (uint)so.Numbers[i]);
                Ac18Util.WriteU32(ms, (uint)op.MapDs);
                Ac18Util.WriteU32(ms, (uint)op.Start);
                Ac18Util.WriteU32(ms, (uint)(op.Start >> 32));
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Compresses and checksums a system page (page map / section map).  With
    /// <paramref name="pad"/> the page is padded to a multiple of 32 bytes with the magic
    /// sequence.
    /// </summary>
    private static byte[] SystemPage(uint type, byte[] data, bool pad, out int entrySize)
    {
        var packed = new Lz77.Compressor().Compress(data, 0, data.Length);
        var ph = new byte[20];
        Ac18Util.PutU32(ph, 0, type);
        Ac18Util.PutU32(ph, 4, (uint)data.Length);
        Ac18Util.PutU32(ph, 8, (uint)packed.Length);
        Ac18Util.PutU32(ph, 12, 0x02);
        // The header checksum field is still zero when the header is checksummed, and that result
        // seeds the checksum of the compressed data.
        uint csum = Ac18Util.PageChecksum(Ac18Util.PageChecksum(0, ph, 0, 20), packed, 0, packed.Length);
        Ac18Util.PutU32(ph, 16, csum);

        // The 20-byte header is followed by the compressed data and a 20-byte trailer that repeats
        // the type and the compression marker.
        int size = 20 + packed.Length + 20;
        entrySize = pad ? Ac18Util.RoundUp32(size) : size;
        var page = new byte[entrySize];
        Buffer.BlockCopy(ph, 0, page, 0, 20);
        Buffer.BlockCopy(packed, 0, page, 20, packed.Length);
        Ac18Util.PutU32(page, 20 + packed.Length, type);
        Ac18Util.PutU32(page, 20 + packed.Length + 12, 0x02);
        if (entrySize > size) Buffer.BlockCopy(Ac18Util.Magic, 0, page, size, entrySize - size);
        return page;
    }
}
