/*
 * Loads an AC1021 drawing fully into memory, decodes every named section, and checks page
 * ownership, the plain-header address fields, the header HANDSEED, the auxiliary seed copy and the
 * preview image table before exposing the object stream. The constructor fills _sec, _pageOwner,
 * _addrPage and the seed fields once, and every later step reads them. Save either writes the
 * source back unchanged or drives SaveCore: it re-encodes the changed sections with Ac21Writer,
 * lays pages out again, rebuilds the maps and both file-header copies, and may re-address the
 * preview. SelfCheck and MeasureRebuilt then re-open source and output and compare them before
 * anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garvavel.Core;

namespace Garvavel.DwgEngine.ContainerLegacy;

/// <summary>
/// AC1021 container. A save that changes nothing copies the source file as it
/// is. Otherwise the edited sections (objects, handle map, object free space,
/// header, auxiliary header) are re-encoded, the pages are laid out again in the
/// source's page order, and the page map, section map and file header are
/// rebuilt. The output is re-opened and checked against the source before any
/// byte is written; anything unexpected throws and nothing is written.
/// </summary>
internal sealed class Ac21Container : IDwgContainer
{
    /// <summary>
    /// Section names as stored in the section map; NFileHeader names no section and only selects
    /// the 128-byte plain header in GetSectionBytes.
    /// </summary>
    public const string NHeader  = "AcDb:Header";
    public const string NHandles = "AcDb:Handles";
    public const string NObjects = "AcDb:AcDbObjects";
    public const string NAux     = "AcDb:AuxHeader";
    public const string NPreview = "AcDb:Preview";
    public const string NFree    = "AcDb:ObjFreeSpace";
    public const string NFileHeader = "FileHeader";

    public string Version => "AC1021";
    /// <summary>
    /// Set to UTF-16LE (Encoding.Unicode) in the constructor, the same encoding SerializeSections
    /// uses for section names.
    /// </summary>
    public System.Text.Encoding TextEncoding { get; }
    public IObjectStream Objects => _objs;
    public IReadOnlyList<string> SectionNames { get; }

    /// <summary>
    /// The untouched source bytes: written as is on an unchanged save, copied for verbatim pages,
    /// and compared against the output in every self-check.
    /// </summary>
    private readonly byte[] _d;
    private readonly Ac21File _f;
    private readonly LegacyObjectStream _objs;
    /// <summary>
    /// Decoded content of each named section, filled once in the constructor; Save re-encodes from
    /// these arrays and SelfCheck compares them with a fresh decode of _d.
    /// </summary>
    private readonly Dictionary<string, byte[]> _sec = new();
    /// <summary>
    /// Page id to owning section name; pages missing here are system or free pages.
    /// </summary>
    private readonly Dictionary<long, string> _pageOwner = new();
    /// <summary>
    /// For each entry of AddressFields, the id of the page its address points at, or 0 when the
    /// field itself is 0.
    /// </summary>
    private readonly long[] _addrPage = new long[AddressFields.Length];
    /// <summary>
    /// _seed0 is the HANDSEED read at open; _seed is the current value exposed through HandSeed.
    /// </summary>
    private ulong _seed, _seed0;
    /// <summary>
    /// Bit positions inside the decoded header section: the HANDSEED spans [_hsStartBit,
    /// _hsEndBit), and _hdrSizeInBits is the stored size-in-bits field.
    /// </summary>
    private long _hsStartBit, _hsEndBit, _hdrSizeInBits;
    private bool _seedChanged, _auxSeedOk;
    /// <summary>
    /// Holds the first 128 bytes of the source; it seeds the output's plain header and is cloned by
    /// GetSectionBytes.
    /// </summary>
    private readonly byte[] _fileHeader80;
    /// <summary>
    /// Object count at open; ObjFreeSpace.ForAdds takes it together with the current count.
    /// </summary>
    private readonly int _origCount;
    /// <summary>Absolute address of the preview page as the source file names it.</summary>
    private long _previewPageAbs;

    /// <summary>Offsets in the 128-byte plain header of the fields that hold an
    /// absolute page address; the first one names the preview page.</summary>
    private static readonly int[] AddressFields = { 0x0D, 0x20, 0x24, 0x2C, 0x30 };

    /// <summary>
    /// The setter flags a change only when the value differs; setting a new seed and then the
    /// original one leaves _seedChanged true, so the header and aux are still rebuilt.
    /// </summary>
    public ulong HandSeed
    {
        get => _seed;
        set { if (value != _seed) { _seed = value; _seedChanged = true; } }
    }

    /// <summary>Handle-map chunk limit used by a forced rebuild that carries no
    /// edits and no new handle seed.</summary>
    internal static int ForceRebuildChunkLimit = 1900;

    /// <summary>File-header metadata indices a rebuild may change.</summary>
    internal static readonly int[] MetaRebuilt =
    {
        5, 7, 9, 1, 10, 11, 22, 25, 2, 16, 26, 21, 33, 12, 13, 3, 27,
    };

    /// <summary>
    /// Reads the whole file; all later work runs on that array.
    /// </summary>
    public static IDwgContainer Open(string path) =>
        new Ac21Container(File.ReadAllBytes(path));

    /// <summary>
    /// The checks run in order because later ones use state the earlier ones fill: page ownership
    /// before the address fields, the address fields before CheckPreview, ParseHeader before
    /// CheckAux.
    /// </summary>
    internal Ac21Container(byte[] data)
    {
        _d = data;
        _f = new Ac21File(data);
        TextEncoding = Encoding.Unicode;
        _fileHeader80 = Util.Slice(data, 0, 128);

        var names = new List<string>();
        foreach (var s in _f.Sections)
        {
            // An empty name marks the terminator entry, which carries no content and must list no
            // pages.
            if (s.Name.Length == 0)
            {
                if (s.PageCount != 0) throw new DwgUnsupportedException("AC1021: terminator section has pages");
                continue;
            }
            if (_sec.ContainsKey(s.Name)) throw new DwgUnsupportedException("AC1021: duplicate section " + s.Name);
            // Sections are decoded eagerly, so a page that fails to decode makes Open throw.
            _sec[s.Name] = _f.DecodeSection(s);
            names.Add(s.Name);
            // Each page id may belong to one section only; this map is what later tells data pages
            // from system and free pages.
            foreach (var p in s.Pages)
            {
                if (_pageOwner.ContainsKey(p.Id))
                    throw new DwgUnsupportedException("AC1021: page " + p.Id + " is used twice");
                _pageOwner[p.Id] = s.Name;
            }
        }
        SectionNames = names;

        // These four must exist; the preview is required separately by the address check below.
        foreach (var n in new[] { NHeader, NHandles, NObjects, NAux })
            if (!_sec.ContainsKey(n)) throw new DwgUnsupportedException("AC1021: section " + n + " missing");

        // Metadata indices 8/6 name the two page map copies, 24/23 the two
        // section map copies; none of them may belong to a section.
        foreach (long sp in new[] { (long)_f.M(8), (long)_f.M(6), (long)_f.M(24), (long)_f.M(23) })
        {
            if (_pageOwner.ContainsKey(sp))
                throw new DwgUnsupportedException("AC1021: system page " + sp + " also belongs to a section");
        }
        // Any other page must be one of the four system pages or carry a negative stored id, which
        // marks it as free.
        foreach (var p in _f.Pages)
        {
            if (!_pageOwner.ContainsKey(p.Id) && p.Id != (long)_f.M(8) && p.Id != (long)_f.M(6)
                && p.Id != (long)_f.M(24) && p.Id != (long)_f.M(23) && p.StoredId >= 0)
                throw new DwgUnsupportedException(
                    $"AC1021: page {p.Id} belongs to no section and is not a free (negative id) page");
        }

        // Every non-zero file-header address field must hold the absolute offset
        // of a page start; an unset one is 0. The first one must name the
        // preview section.
        for (int i = 0; i < AddressFields.Length; i++)
        {
            // Addresses are absolute: a page with seek 0x1000 is found by a field holding 1152 +
            // 0x1000 = 0x1480.
            uint v = Le.U32(data, AddressFields[i]);
            if (v == 0) { _addrPage[i] = 0; continue; }
            long found = 0;
            foreach (var p in _f.Pages)
                if (1152 + p.Seek == v) { found = p.Id; break; }
            if (found == 0)
                throw new DwgUnsupportedException("AC1021: file-header address field 0x" + AddressFields[i].ToString("X") +
                    " (" + v + ") does not point at a page start");
            _addrPage[i] = found;
        }
        // _addrPage[0] came from the first field, 0x0D, which must lead to a page owned by the
        // preview section.
        if (_addrPage[0] == 0 || _pageOwner[_addrPage[0]] != NPreview)
            throw new DwgUnsupportedException("AC1021: preview address does not point at the preview section");

        // ParseHeader must come first: CheckAux compares against _seed0, which it sets.
        ParseHeader();
        CheckAux();
        CheckPreview();

        // The handle map gives each handle's offset in the objects section; LegacyObjectStream
        // reads the records through it.
        var map = HandleMapCodec.Parse(_sec[NHandles], 0, _sec[NHandles].Length, out _);
        if (map.Count == 0) throw new DwgUnsupportedException("AC1021: empty handle map");
        _objs = new LegacyObjectStream(_sec[NObjects], 0, _sec[NObjects].Length, map);
        // Kept so that ObjFreeSpace can be updated for objects added after open.
        _origCount = _objs.Count;
    }

    private void ParseHeader()
    {
        // The seed starts out equal to the value found; only HandSeed's setter changes it later.
        ScanHeader(_sec[NHeader], "AC1021", out _hsStartBit, out _hsEndBit, out _seed0, out _hdrSizeInBits);
        _seed = _seed0;
    }

    /// <summary>Checks the header section's sentinels, size field and CRC, then
    /// scans the header variables for the HANDSEED bit range, its value and the
    /// header size in bits.</summary>
    private static void ScanHeader(byte[] hdr, string tag, out long hsStart, out long hsEnd, out ulong seed, out long sizeInBits)
    {
        // Layout: 16-byte start sentinel, 4-byte data size at 16, data from 20, 2-byte CRC,
        // 16-byte end sentinel; 42 is the 38 framing bytes plus the 4-byte size-in-bits field at
        // 20.
        if (hdr.Length < 42 || !Util.Eq(hdr, 0, HeaderStart, 0, 16))
            throw new DwgUnsupportedException(tag + ": header start sentinel missing");
        long dataSize = Le.U32(hdr, 16);
        // Example: a data size of 100 needs a section of 20 + 100 + 2 + 16 = 138 bytes.
        if (20 + dataSize + 2 + 16 != hdr.Length)
            throw new DwgUnsupportedException(tag + ": header size field disagrees with the section length");
        // The CRC covers the size field and the data, bytes 16 to 20 + dataSize, seeded with
        // 0xC0C1, and is stored right after the data.
        if (Crc16.Compute(hdr, 16, 4 + dataSize, 0xC0C1) != Le.U16(hdr, 20 + dataSize))
            throw new DwgUnsupportedException(tag + ": header CRC mismatch");
        if (!Util.Eq(hdr, hdr.Length - 16, HeaderEnd, 0, 16))
            throw new DwgUnsupportedException(tag + ": header end sentinel missing");

        // ACadSharp's AC1021 stream reader runs over the whole section, so bit positions are
        // counted from the start sentinel.
        var scanner = new HeaderHandSeedScanner(ACadSharp.ACadVersion.AC1021,
            ACadSharp.IO.DWG.DwgStreamReaders.DwgStreamReaderBase.GetStreamHandler(
                ACadSharp.ACadVersion.AC1021, new MemoryStream(hdr), null, false), new ACadSharp.Header.CadHeader());
        long dataStart;
        try { scanner.Scan(0, out hsStart, out hsEnd, out seed, out dataStart, out sizeInBits); }
        catch (Exception e) when (e is not DwgUnsupportedException)
        { throw new DwgUnsupportedException(tag + ": header variables could not be scanned for HANDSEED: " + e.Message); }
        // Bit 160 is byte 20, just past the sentinel and size field; the scanner's size must match
        // the 32-bit field stored there.
        if (dataStart != 160 || sizeInBits != Le.U32(hdr, 20))
            throw new DwgUnsupportedException(tag + ": header size-in-bits is not where expected");
        if (sizeInBits < 32 || 160 + sizeInBits > 8 * (20 + dataSize))
            throw new DwgUnsupportedException(tag + ": header size-in-bits exceeds the section");
        // The seed must start after the 32-bit size field (bit 192 onward), end no later than 17
        // bits before the end of the data, and span a whole number of bytes, at least one.
        if (hsStart < 192 || hsEnd > 160 + sizeInBits - 17 || hsEnd - hsStart < 8 || (hsEnd - hsStart) % 8 != 0)
            throw new DwgUnsupportedException(tag + ": HANDSEED lies outside the main data stream");
    }

    /// <summary>The auxiliary header's offset 79 holds a little-endian copy of the
    /// main HANDSEED; seeds from 0x7FFFFFFF up store 0xFFFFFFFF instead.</summary>
    private void CheckAux()
    {
        var a = _sec[NAux];
        _auxSeedOk = false;
        // 83 bytes are enough to read 4 bytes at offset 79.
        if (a.Length >= 83)
        {
            long got = Le.U32(a, AuxHandSeedOffset);
            // Example: seed 0x1234 must read back as 0x1234; seed 0x7FFFFFFF or any larger value
            // must read back as 0xFFFFFFFF.
            _auxSeedOk = _seed0 < 0x7FFFFFFFUL ? got == (long)_seed0 : got == 0xFFFFFFFFL;
        }
        if (!_auxSeedOk) throw new DwgUnsupportedException("AC1021: AuxHeader HANDSEED copy could not be located");
    }

    private void CheckPreview()
    {
        var pv = _sec[NPreview];
        // Image offsets in the preview are absolute, so the page's own absolute address is kept as
        // the base for the range check and for any later move.
        _previewPageAbs = 0x480 + _f.PageById[_addrPage[0]].Seek;
        // Layout: 16-byte start sentinel, 4-byte body size at 16, body from 20 starting with an
        // image count byte and 9-byte entries, then the end sentinel; 37 bytes covers an empty
        // body.
        if (pv.Length < 37 || !Util.Eq(pv, 0, PreviewStart, 0, 16))
            throw new DwgUnsupportedException("AC1021: preview start sentinel missing");
        long size = Le.U32(pv, 16);
        if (20 + size + 16 > pv.Length) throw new DwgUnsupportedException("AC1021: preview size field exceeds the section");
        if (!Util.Eq(pv, 20 + size, PreviewEnd, 0, 16))
            throw new DwgUnsupportedException("AC1021: preview end sentinel missing");
        // Each entry is 1 byte followed by a 4-byte offset and a 4-byte size, so the table ends at
        // 21 + 9n.
        int n = pv[20];
        if (n > 8 || 21 + n * 9 > pv.Length) throw new DwgUnsupportedException("AC1021: preview image count");
        for (int i = 0; i < n; i++)
        {
            long off = Le.U32(pv, 21 + i * 9 + 1);
            long sz = Le.U32(pv, 21 + i * 9 + 5);
            // An entry with offset and size both 0 is an unused slot and is not range-checked.
            if (off == 0 && sz == 0) continue;
            // Example: page at absolute 0x2000 and image at 0x2050 give rel 80; with two entries
            // the table ends at 39, so 80 passes if 80 + size stays within 20 + size field.
            long rel = off - _previewPageAbs;
            // Every non-empty image must lie inside the body between the image
            // table and the end sentinel.
            if (rel < 21 + n * 9 || rel + sz > 20 + size)
                throw new DwgUnsupportedException("AC1021: preview image " + i + " offset (" + off + ") is not inside the preview page");
        }
    }

    /// <summary>
    /// Sections are returned as the working array itself, so writes into it become what Save
    /// encodes, and SelfCheck then rejects the save because the working copy no longer matches the
    /// file.
    /// </summary>
    public byte[] GetSectionBytes(string name)
    {
        if (name == NFileHeader) return (byte[])_fileHeader80.Clone();
        if (_sec.TryGetValue(name, out var v)) return v;
        throw new KeyNotFoundException(name);
    }

    public void Dispose() { }

    /// <summary>
    /// One page of the output layout: Id and StoredId go into the page map, Size and NewSeek place
    /// it, and SrcSeek tells where to copy it from when Bytes is null.
    /// </summary>
    private sealed class OutPage
    {
        public long Id, StoredId, Size;
        public byte[]? Bytes;        // null = carried verbatim from the source
        public long SrcSeek, NewSeek;
        public string Kind = "";
    }

    /// <summary>
    /// I/O, access and out-of-memory errors pass through as they are; any other failure becomes
    /// DwgUnsupportedException, and because the file write is the final step of SaveCore, no output
    /// exists then.
    /// </summary>
    public IReadOnlyList<string> Save(string outPath, bool forceRebuild = false)
    {
        // Whatever the build of the output throws is reported as unsupported;
        // the output file is only written after all checks have passed.
        try { return SaveCore(outPath, forceRebuild); }
        catch (Exception e) when (e is not DwgUnsupportedException && e is not IOException
                                  && e is not UnauthorizedAccessException && e is not OutOfMemoryException)
        { throw new DwgUnsupportedException("AC1021: " + e.GetType().Name + " while building the output, nothing written: " + e.Message); }
    }

    private IReadOnlyList<string> SaveCore(string outPath, bool forceRebuild)
    {
        // With no edits, no new seed and no forced rebuild, the source bytes are written and an
        // empty rebuild list is returned.
        if (!forceRebuild && !_objs.HasEdits && !_seedChanged)
        {
            // Nothing changed: the source is written as it is.
            File.WriteAllBytes(outPath, _d);
            return Array.Empty<string>();
        }

        // Metadata indices 8/6/24/23 must name system pages of the file, and
        // every page outside the sections with a non-negative id must be one of them.
        var fieldSafe = new HashSet<long>();
        // Indices 8 and 6 name the two page-map copies and 24 and 23 the two section-map copies;
        // each must be an existing page, owned by no section, with a non-negative stored id.
        foreach (var mi in new[] { 8, 6, 24, 23 })
        {
            long fp = (long)_f.M(mi);
            if (!_f.PageById.TryGetValue(fp, out var fpage) || _pageOwner.ContainsKey(fp) || fpage.StoredId < 0)
                throw new DwgUnsupportedException(
                    $"AC1021 self-check (working state): metadata index {mi} names page {fp}, which is not a system page of the file; nothing written");
            fieldSafe.Add(fp);
        }
        foreach (var p in _f.Pages)
        {
            if (!_pageOwner.ContainsKey(p.Id) && p.StoredId >= 0 && !fieldSafe.Contains(p.Id))
                throw new DwgUnsupportedException(
                    $"AC1021 self-check (working state): system page {p.Id} is not named by the working metadata; nothing written");
        }

        // Names of sections whose content is re-encoded; SaveCore compares this list against the
        // sections that really changed on disk.
        var rebuilt = new List<string>();
        bool dirtyObj = _objs.HasEdits;
        var newSec = new Dictionary<string, byte[]>();
        SortedDictionary<ulong, long>? plannedRel = null;
        // Objects and handle map are always emitted together, so the handle offsets in plannedRel
        // match the new objects section.
        if (dirtyObj || forceRebuild)
        {
            // The objects and the handle map are emitted again; a forced rebuild
            // without edits and without a new seed uses the lower chunk limit.
            byte[] newObj = _objs.EmitRegion(out var hmap, false);
            plannedRel = hmap;
            newSec[NObjects] = newObj;
            // The lower limit is used only for a forced rebuild with neither object edits nor a
            // seed change.
            newSec[NHandles] = HandleMapCodec.Write(hmap, forceRebuild && !dirtyObj && !_seedChanged
                ? ForceRebuildChunkLimit : Container.HandleMapCodec.ChunkLimit);
            rebuilt.Add(NObjects); rebuilt.Add(NHandles);
            if (_sec.TryGetValue(NFree, out var fs))
            {
                var rewritten = ObjFreeSpace.ForAdds(fs, _origCount, _objs.Count);
                // Reference comparison: ObjFreeSpace is re-encoded only when ForAdds hands back a
                // different array.
                if (rewritten != fs) { newSec[NFree] = rewritten; rebuilt.Add(NFree); }
            }
        }
        // Header and aux are rebuilt together for a seed change or a forced rebuild; without a
        // seed change BuildHeader and BuildAux reproduce the source content.
        if (_seedChanged | forceRebuild)
        {
            newSec[NHeader] = BuildHeader();
            newSec[NAux] = BuildAux();
            rebuilt.Add(NHeader); rebuilt.Add(NAux);
        }

        var w = new Ac21Writer(_f.M(0x20));
        // The largest source page id; EncodeSection counts up from it for pages a section needs
        // beyond its source page count.
        long maxId = 0;
        foreach (var p in _f.Pages) if (p.Id > maxId) maxId = p.Id;

        var outSecs = new List<Ac21Section>();
        var newPagesOf = new Dictionary<string, List<OutPage>>();
        // Descriptors are copied field by field; a section not in newSec keeps its source page
        // list and its pages are later copied verbatim.
        foreach (var src in _f.Sections)
        {
            var c = new Ac21Section
            {
                Name = src.Name, Comp = src.Comp, PageSize = src.PageSize, Encrypted = src.Encrypted,
                Hash = src.Hash, Unknown = src.Unknown, Encoding = src.Encoding, PageCount = src.PageCount,
            };
            c.Pages.AddRange(src.Pages);
            if (newSec.TryGetValue(src.Name, out var content))
                EncodeSection(w, src, c, content, newPagesOf, ref maxId);
            outSecs.Add(c);
        }

        var newPages = new List<OutPage>();
        var writtenSections = new HashSet<string>();
        // Pages keep the source's order: system pages become placeholders filled later, and a
        // re-encoded section's pages are all inserted at the place of its first source page.
        foreach (var p in _f.Pages)
        {
            string ssn = "data";
            if (p.Id == (long)_f.M(8)) ssn = "pm1";
            else if (p.Id == (long)_f.M(6)) ssn = "pm2";
            else if (p.Id == (long)_f.M(24)) ssn = "sm1";
            else if (p.Id == (long)_f.M(23)) ssn = "sm2";
            if (ssn != "data")
            {
                newPages.Add(new OutPage { Id = p.Id, StoredId = p.StoredId, Kind = ssn });
                continue;
            }
            if (!_pageOwner.TryGetValue(p.Id, out var owner)) owner = "";
            if (owner.Length > 0 && newPagesOf.TryGetValue(owner, out var pl))
            {
                // Example: if the objects section owned source pages 4, 7 and 9, all its new pages
                // go where page 4 stood, and the places of 7 and 9 add nothing.
                if (writtenSections.Add(owner)) newPages.AddRange(pl);
                continue;
            }
            // Pages of unchanged sections and free pages keep their id, stored id and size, and
            // are copied from SrcSeek.
            newPages.Add(new OutPage { Id = p.Id, StoredId = p.StoredId, Size = p.Size, SrcSeek = p.Seek, Kind = "data" });
        }

        // Page-map size is computed from 16 bytes per entry (size and stored id) for the page
        // count plus five more entries.
        long pm1Size = Ac21Writer.SystemPageSize((newPages.Count + 5) * 16L);
        var serialized = SerializeSections(outSecs);
        // Both section-map copies get this size, and the preview branch below requires the
        // re-serialized map to keep it.
        long smSize = Ac21Writer.SystemPageSize(serialized.Length);
        foreach (var p in newPages)
        {
            if (p.Kind == "pm1" || p.Kind == "pm2") p.Size = pm1Size;
            else if (p.Kind == "sm1" || p.Kind == "sm2") p.Size = smSize;
        }

        long cur = 0;
        // Pages are packed back to back. Example: sizes 0x100 and 0x200 give seeks 0 and 0x100,
        // and outDataEnd 0x300.
        foreach (var p in newPages) { p.NewSeek = cur; cur += p.Size; }
        long outDataEnd = cur;

        // The preview's image offsets are absolute file addresses, so its page is
        // re-encoded when it moves or when the preview section is rebuilt.
        var pvSec = outSecs.Find(x => x.Name == NPreview)!;
        // Found by the id taken from address field 0x0D; the constructor proved that page belongs
        // to the preview.
        var pvPage = newPages.Find(x => x.Id == _addrPage[0])!;
        long pvNewAbs = 0x480 + pvPage.NewSeek;
        if (pvNewAbs != _previewPageAbs || newSec.ContainsKey(NPreview))
        {
            // Only a single-page preview can be patched, since the patched copy is encoded as one
            // page.
            if (pvSec.Pages.Count != 1)
                throw new DwgUnsupportedException("AC1021: preview with several pages cannot be re-addressed");
            // Shift each image offset by how far the page moved.
            var pv = (byte[])_sec[NPreview].Clone();
            PatchPreview(pv, pvNewAbs - _previewPageAbs);
            var old = pvSec.Pages[0];
            // The page is re-encoded with the old page's size passed in; a different on-disk
            // length would shift every later seek already assigned.
            var ep = w.EncodeDataPage((int)pvSec.Encoding, pv, 0, pv.Length, false, (long)old.Size);
            if (ep.OnDisk.Length != pvPage.Size)
                throw new DwgUnsupportedException("AC1021: re-encoded preview page changed size");
            pvPage.Bytes = ep.OnDisk;
            // Offset, size and id stay; only the decoded and compressed lengths and the two
            // checksums come from the new encoding.
            pvSec.Pages[0] = new Ac21SecPage
            {
                Offset = old.Offset, Size = old.Size, Id = old.Id,
                Dec = ep.Dec, Comp = ep.Comp, Sum = ep.Sum, Crc = ep.Crc,
            };
            if (!rebuilt.Contains(NPreview)) rebuilt.Add(NPreview);
            // The section map carries this page's decoded/compressed lengths and
            // two checksums, so it is serialized again.
            serialized = SerializeSections(outSecs);
            // The map size was used for the layout above, so it may not change now.
            if (Ac21Writer.SystemPageSize(serialized.Length) != smSize)
                throw new DwgUnsupportedException("AC1021: section map changed size");
        }
        var smEnc = w.EncodeSystemPage(serialized, smSize);

        // Page map: for each output page in layout order, its 8-byte size and then its 8-byte
        // stored id.
        var pmRaw = new MemoryStream();
        foreach (var p in newPages)
        {
            pmRaw.Write(BitConverter.GetBytes(p.Size), 0, 8);
            pmRaw.Write(BitConverter.GetBytes(p.StoredId), 0, 8);
        }
        var pmRawBytes = pmRaw.ToArray();
        var pmEnc = w.EncodeSystemPage(pmRawBytes, pm1Size);
        // The two page-map copies share one encoded array, as do the two section-map copies.
        foreach (var p in newPages)
            if (p.Kind == "pm1" || p.Kind == "pm2") p.Bytes = pmEnc.OnDisk;
            else if (p.Kind == "sm1" || p.Kind == "sm2") p.Bytes = smEnc.OnDisk;

        // Every index written below is in MetaRebuilt, which CheckFileHeader leaves out of its
        // unchanged-metadata check.
        var meta = (ulong[])_f.Meta.Clone();
        // Example: data ending at 0x10000 gives 0x480 + 0x10000 + 0x400 = 0x10880 bytes, the last
        // 1024 holding the second file-header copy.
        long outSize = 0x480 + outDataEnd + 0x400;
        meta[0x01] = (ulong)outSize;
        meta[0x02] = pmEnc.CrcComp;
        meta[0x03] = pmEnc.Corr;
        meta[0x0A] = pmEnc.SizeComp;
        meta[0x0B] = pmEnc.SizeUnc;
        meta[0x10] = pmEnc.CrcUnc;
        meta[0x1A] = smEnc.CrcComp;
        meta[0x1B] = smEnc.Corr;
        meta[0x16] = smEnc.SizeComp;
        meta[0x19] = smEnc.SizeUnc;
        meta[0x15] = smEnc.CrcUnc;
        // The page-map positions are stored as seeks relative to the page area, not absolute
        // addresses.
        meta[0x07] = (ulong)newPages.Find(x => x.Kind == "pm1")!.NewSeek;
        meta[0x05] = (ulong)newPages.Find(x => x.Kind == "pm2")!.NewSeek;
        meta[0x09] = (ulong)outDataEnd;
        meta[0x0C] = (ulong)newPages.Count;
        long maxPageId = 0;
        foreach (var p in newPages) if (p.Id > maxPageId) maxPageId = p.Id;
        // Index 0x0D is set to the largest id in the new layout; CheckFileHeader checks it against
        // the re-opened output.
        meta[0x0D] = (ulong)maxPageId;
        // The encoded header is 1024 bytes; it is copied after the plain header and again after
        // the last page.
        var fh = w.EncodeFileHeader(meta, _d);

        var o = new byte[outSize];
        // Source plain header first; only its address fields are overwritten below.
        Buffer.BlockCopy(_fileHeader80, 0, o, 0, 128);
        // Each address field holds the absolute file byte offset of the page it
        // named in the source: 0x480 + page seek. A field the source left 0 stays
        // 0, so a round trip does not invent addresses the file never pointed at.
        for (int i = 0; i < AddressFields.Length; i++)
        {
            long id = _addrPage[i];
            if (id == 0) continue;
            var pg = newPages.Find(x => x.Id == id);
            if (pg == null) throw new DwgUnsupportedException("AC1021: a page named by the file header disappeared");
            Le.W32(o, AddressFields[i], (uint)(0x480 + pg.NewSeek));
        }
        // The encoded header fills bytes 128 to 0x480, which is why every page lands at 0x480 +
        // its seek.
        Buffer.BlockCopy(fh, 0, o, 128, 1024);
        foreach (var p in newPages)
        {
            if (p.Bytes != null)
                Buffer.BlockCopy(p.Bytes, 0, o, (int)(0x480 + p.NewSeek), (int)p.Size);
            else
                Buffer.BlockCopy(_d, (int)(0x480 + p.SrcSeek), o, (int)(0x480 + p.NewSeek), (int)p.Size);
        }
        Buffer.BlockCopy(fh, 0, o, (int)(0x480 + outDataEnd), 1024);
        // The rebuilt bytes are re-opened and checked against the source before
        // they are written.
        Ac21File g;
        IReadOnlyList<string> expect;
        // SelfCheck must pass before MeasureRebuilt runs; any unexpected exception from either is
        // reported as unsupported, and nothing is written.
        try { g = SelfCheck(o, newSec, rebuilt, plannedRel, out var fs); expect = MeasureRebuilt(fs, g, o); }
        catch (Exception e) when (e is not DwgUnsupportedException && e is not OutOfMemoryException)
        { throw new DwgUnsupportedException("AC1021 self-check: " + e.GetType().Name + " while re-reading the output: " + e.Message); }
        // Every section whose pages differ on disk must be on the rebuild list; a rebuilt section
        // whose bytes came out identical is not in the returned list.
        foreach (var n in expect)
            if (!rebuilt.Contains(n))
                throw new DwgUnsupportedException("AC1021 self-check: section " + n + " changed on disk but is not on the rebuild list");
        File.WriteAllBytes(outPath, o);
        // The caller receives the sections that changed on disk, not the rebuild list.
        return expect;
    }

    /// <summary>
    /// Names the sections whose pages differ on disk between the source and the
    /// output. A section is clean only when every counterpart page has the same
    /// size and the same bytes.
    /// </summary>
    private IReadOnlyList<string> MeasureRebuilt(
        Ac21File fs, Ac21File g, byte[] o)
    {
        // The terminator entry is skipped; every named source section must exist in the output.
        var changed = new List<string>();
        foreach (var s in fs.Sections)
        {
            if (s.Name.Length == 0) continue;
            var t = g.Sections.Find(x => x.Name == s.Name);
            if (t == null) throw new DwgUnsupportedException("AC1021 self-check: section " + s.Name + " disappeared");
            // Pages are paired by position in the section's list, so a changed page count alone
            // marks the section changed.
            bool clean = t.Pages.Count == s.Pages.Count;
            for (int k = 0; clean && k < s.Pages.Count; k++)
            {
                var op = fs.PageById[s.Pages[k].Id];
                var np = g.PageById[t.Pages[k].Id];
                // Sizes and raw on-disk bytes are compared at each file's own seek, so a page that
                // only moved counts as clean.
                clean = op.Size == np.Size &&
                    Util.Eq(_d, 0x480 + op.Seek, o, 0x480 + np.Seek, op.Size);
            }
            if (!clean) changed.Add(s.Name);
        }
        return changed;
    }

    /// <summary>Re-opens the source and the bytes about to be written and proves
    /// they are what was planned: the section descriptors, every section's
    /// decoded content, the object records and their offsets, ObjFreeSpace, the
    /// header HANDSEED splice, the auxiliary header, the file header and the
    /// preview. Returns the re-opened output.</summary>
    private Ac21File SelfCheck(byte[] o, Dictionary<string, byte[]> newSec,
        List<string> rebuilt, SortedDictionary<ulong, long>? plannedRel, out Ac21File fs)
    {
        // Decoded output sections by name, read by the section-specific checks further down.
        var led = new Dictionary<string, byte[]>();
        // The source is parsed again from _d instead of using _f, so the checks compare against
        // the file, not against working state.
        try { fs = new Ac21File(_d); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { throw new DwgUnsupportedException("AC1021 self-check: the source does not re-open: " + Why(e)); }
        Ac21File g;
        try { g = new Ac21File(o); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { throw new DwgUnsupportedException("AC1021 self-check: output does not re-open: " + Why(e)); }
        // Sections are compared by index, so their order must also be kept.
        if (g.Sections.Count != fs.Sections.Count)
            throw new DwgUnsupportedException("AC1021 self-check: section count changed");

        for (int i = 0; i < g.Sections.Count; i++)
        {
            var sn = g.Sections[i];
            var sc = fs.Sections[i];
            // Comp and PageCount are left out because re-encoding may change them.
            if (sn.Name != sc.Name || sn.Hash != sc.Hash || sn.Encoding != sc.Encoding ||
                sn.PageSize != sc.PageSize || sn.Unknown != sc.Unknown || sn.Encrypted != sc.Encrypted)
                throw new DwgUnsupportedException("AC1021 self-check: section descriptor changed: " + sn.Name);
            if (sn.Name.Length == 0) continue;
            // The bytes the saved file actually holds, decoded from the output.
            var got = g.DecodeSection(sn);
            led[sn.Name] = got;
            byte[] want;
            if (newSec.TryGetValue(sn.Name, out var nv)) want = nv;
            else
            {
                // A re-addressed preview is checked further below.
                if (sn.Name == NPreview && rebuilt.Contains(NPreview)) continue;
                want = FreshSection(fs, sn.Name);
                // Any change to the working copy after Open, for example through the array
                // GetSectionBytes returns, stops the save.
                if (!_sec.TryGetValue(sn.Name, out var known) || known.Length != want.Length ||
                    !Util.Eq(known, 0, want, 0, want.Length))
                    throw new DwgUnsupportedException("AC1021 self-check: the working copy of " + sn.Name +
                        " differs from the file (damaged after Open)");
            }
            if (!Util.Eq(got, 0, want, 0, want.Length) || got.Length != want.Length)
                throw new DwgUnsupportedException("AC1021 self-check: section content differs: " + sn.Name);
        }

        // -1 means the objects were not rebuilt; the ObjFreeSpace check needs a real count.
        int objCount = -1;
        if (newSec.ContainsKey(NObjects))
        {
            if (!led.TryGetValue(NObjects, out var gotObj) || !led.TryGetValue(NHandles, out var gotHandles) || plannedRel == null)
                throw new DwgUnsupportedException("AC1021 self-check: objects or handle section missing from the output");
            // Returns the object count of the freshly parsed source.
            objCount = CheckObjectRecords(fs, gotObj, gotHandles, plannedRel);
        }

        if (newSec.ContainsKey(NFree))
        {
            if (objCount < 0) throw new DwgUnsupportedException("AC1021 self-check: ObjFreeSpace rebuilt without the objects");
            // The expected ObjFreeSpace is recomputed from the fresh source with the source count
            // and the current count, then compared with the decoded output.
            var want = ObjFreeSpace.ForAdds(FreshSection(fs, NFree), objCount, _objs.Count);
            var got = led[NFree];
            if (got.Length != want.Length || !Util.Eq(got, 0, want, 0, want.Length))
                throw new DwgUnsupportedException("AC1021 self-check: ObjFreeSpace differs from the source with the planned count");
        }

        if (newSec.ContainsKey(NHeader))
        {
            var srcHdr = FreshSection(fs, NHeader);
            var gotHdr = led[NHeader];
            ScanHeader(srcHdr, "AC1021 self-check (source)", out var ss0, out var se0, out var sd0, out var slen);
            ScanHeader(gotHdr, "AC1021 self-check (output)", out var gs, out var ge, out var gd, out var glen);
            // Without a seed change the output must carry the source's seed unchanged.
            ulong want = _seedChanged ? _seed : sd0;
            if (gd != want)
                throw new DwgUnsupportedException("AC1021 self-check: header HANDSEED is " + gd.ToString("X") + ", planned " + want.ToString("X"));
            // HeaderSplice returns the bit length change of the seed, and the size-in-bits field
            // must change by exactly that much.
            long delta = LegacySelfCheck.HeaderSplice("AC1021 self-check",
                srcHdr, 0, ss0, se0, gotHdr, 0, gs, ge, 192, _seedChanged, _seed);
            if (glen != slen + delta)
                throw new DwgUnsupportedException("AC1021 self-check: header size-in-bits " + glen +
                    " does not follow the HANDSEED length change from " + slen);
        }
        if (newSec.ContainsKey(NAux))
        {
            var srcAux = FreshSection(fs, NAux);
            var gotAux = led[NAux];
            LegacySelfCheck.Aux("AC1021 self-check", srcAux, 0, srcAux.Length, gotAux, 0, gotAux.Length,
                _seedChanged, _seed, AuxHandSeedOffset);
        }

        // Returns how far the preview page moved, which Preview uses as the expected shift of
        // every image offset.
        long fixedPreviewRel = CheckFileHeader("AC1021 self-check", fs, g, o);
        var srcPrev = FreshSection(fs, NPreview);
        LegacySelfCheck.Preview("AC1021 self-check", srcPrev, 0, srcPrev.Length,
            led[NPreview], 0, led[NPreview].Length, fixedPreviewRel, true);
        return g;
    }

    /// <summary>Checks that the output's 128-byte plain header matches the source
    /// outside the address fields, that every address field names the same page
    /// as in the source, that the metadata outside MetaRebuilt, the key pair, the
    /// trailing file-header bytes and the free pages are unchanged, and returns how
    /// far the preview page moved.</summary>
    private long CheckFileHeader(string T, Ac21File fs, Ac21File g, byte[] o)
    {
        for (int i = 0; i < 128; i++)
        {
            // Address fields cover bytes 0x0D to 0x10, 0x20 to 0x23, 0x24 to 0x27, 0x2C to 0x2F
            // and 0x30 to 0x33; all other bytes must match.
            bool addressField = false;
            foreach (int fi in AddressFields)
                if (i >= fi && i < fi + 4) addressField = true;
            if (!addressField && o[i] != _d[i])
                throw new DwgUnsupportedException(T + ": file header byte 0x" + i.ToString("X") + " changed");
        }
        var oldNames = PageNames(fs);
        var newNames = PageNames(g);
        long fixedPreviewRel = 0;
        for (int i = 0; i < AddressFields.Length; i++)
        {
            uint so = Le.U32(_d, AddressFields[i]);
            uint no = Le.U32(o, AddressFields[i]);
            string field = "file-header address field 0x" + AddressFields[i].ToString("X");
            // A field may change value but not whether it is zero.
            if (so == 0 || no == 0)
            {
                if (so != no)
                    throw new DwgUnsupportedException(T + ": " + field + " is " + no + ", the source's is " + so +
                        " (0 must stay 0, non-zero must stay non-zero)");
                continue;
            }
            var spage = PageAt(fs, so);
            var npage = PageAt(g, no);
            if (spage == null) throw new DwgUnsupportedException(T + ": the source's " + field + " (" + so + ") does not point at a page start");
            if (npage == null) throw new DwgUnsupportedException(T + ": " + field + " (" + no + ") does not point at a page start of the output");
            oldNames.TryGetValue(spage.Id, out var owner);
            newNames.TryGetValue(npage.Id, out var got);
            // A section-less page must reappear as a section-less page with the same stored id,
            // size and bytes.
            if (owner == null)
            {
                // A page outside every section must be carried over unchanged.
                if (got != null || npage.StoredId != spage.StoredId || npage.Size != spage.Size ||
                    !Util.Eq(_d, 0x480 + spage.Seek, o, 0x480 + npage.Seek, spage.Size))
                    throw new DwgUnsupportedException(T + ": " + field + " names " +
                        (got ?? "page " + npage.Id) + ", the source's names the section-less page " + spage.Id);
            }
            else if (got != owner)
                throw new DwgUnsupportedException(T + ": " + field + " names " +
                    (got ?? "the section-less page " + npage.Id) + ", the source's names " + owner);
            if (i == 0)
            {
                // PageNames gives the first page of the preview the name NPreview + "#0".
                if (owner != (NPreview + "#0"))
                    throw new DwgUnsupportedException(T + ": the source's preview address names " +
                        (owner ?? "page " + spage.Id) + ", not page 0 of " + NPreview);
                // Example: a preview page moving from 0x2480 to 0x3480 gives 0x1000.
                fixedPreviewRel = (long)no - (long)so;
            }
        }
        var rebuilt = new HashSet<int>(MetaRebuilt);
        for (int i = 0; i < fs.Meta.Length; i++)
        {
            if (rebuilt.Contains(i)) continue;
            if (g.Meta[i] != fs.Meta[i])
                throw new DwgUnsupportedException(T + ": file-header metadata index " + i + " is " +
                    g.Meta[i].ToString("X") + ", the source has " + fs.Meta[i].ToString("X"));
        }
        long maxPageId = 0;
        foreach (var p in g.Pages) if (p.Id > maxPageId) maxPageId = p.Id;
        // The stored maximum must be the largest page id present in the re-opened output.
        if ((long)g.Meta[0x0D] != maxPageId)
            throw new DwgUnsupportedException(T + ": metadata max page id " + g.Meta[0x0D] +
                " is not the output's largest page id " + maxPageId);
        if (!Util.Eq(g.HeaderDecoded, 0, fs.HeaderDecoded, 0, 16))
            throw new DwgUnsupportedException(T + ": file-header key pair differs from the source");
        // The bytes from 0x38D to the end of the encoded file header at 0x480 must match the source exactly.
        if (!Util.Eq(o, 0x380 + 13, _d, 0x380 + 13, 243))
            throw new DwgUnsupportedException(T + ": file-header bytes after the Reed-Solomon blocks differ from the source");
        // A free page is any source page outside every section and not a system page; each must
        // keep its id, stored id, size and bytes, and must not have become owned or a system page.
        foreach (var p in fs.Pages)
        {
            if (oldNames.ContainsKey(p.Id) || IsSystemPage(fs, p.Id)) continue;
            if (!g.PageById.TryGetValue(p.Id, out var q) || newNames.ContainsKey(q.Id) || IsSystemPage(g, q.Id) ||
                q.StoredId != p.StoredId || q.Size != p.Size || !Util.Eq(_d, 0x480 + p.Seek, o, 0x480 + q.Seek, p.Size))
                throw new DwgUnsupportedException(T + ": free page " + p.Id + " was not kept verbatim");
        }
        return fixedPreviewRel;
    }

    /// <summary>
    /// Indices 0x08, 0x06, 0x18 and 0x17 are the 8, 6, 24 and 23 used elsewhere for the two
    /// page-map and two section-map copies.
    /// </summary>
    private static bool IsSystemPage(Ac21File f, long id) =>
        id == (long)f.M(0x08) || id == (long)f.M(0x06) || id == (long)f.M(0x18) || id == (long)f.M(0x17);

    /// <summary>Owner strings here are only ever compared for equality between two
    /// maps, so the section#index form cannot be mistaken for a page name.</summary>
    private static Dictionary<long, string> PageNames(Ac21File f)
    {
        var d = new Dictionary<long, string>();
        foreach (var s in f.Sections)
            for (int i = 0; i < s.Pages.Count; i++)
            {
                if (d.ContainsKey(s.Pages[i].Id))
                    throw new DwgUnsupportedException("AC1021 self-check: page " + s.Pages[i].Id + " is listed by two sections");
                // Example: the third page of the header section is named "AcDb:Header#2", so two
                // files agree only if a page has the same section and position.
                d[s.Pages[i].Id] = s.Name + "#" + i;
            }
        return d;
    }

    /// <summary>
    /// Linear search for a page whose absolute start, 0x480 + seek, equals the address.
    /// </summary>
    private static Ac21Page? PageAt(Ac21File f, uint abs)
    {
        foreach (var p in f.Pages) if (0x480 + p.Seek == abs) return p;
        return null;
    }

    /// <summary>
    /// Keeps an unsupported-format message as is and prefixes other exceptions with their type
    /// name.
    /// </summary>
    private static string Why(Exception ex) => ex is DwgUnsupportedException ? ex.Message : ex.GetType().Name + ": " + ex.Message;

    /// <summary>
    /// Parses the output's handle map and objects, requires every planned handle at its planned
    /// offset, parses the source objects again and lets LegacySelfCheck.Objects compare working,
    /// source and output records.
    /// </summary>
    private int CheckObjectRecords(Ac21File fs, byte[] gotObj, byte[] gotHandles,
        SortedDictionary<ulong, long> plannedRel)
    {
        SortedDictionary<ulong, long> gotMap;
        LegacyObjectStream got;
        try
        {
            gotMap = HandleMapCodec.Parse(gotHandles, 0, gotHandles.Length, out _);
            got = new LegacyObjectStream(gotObj, 0, gotObj.Length, gotMap);
        }
        catch (DwgUnsupportedException e) { throw new DwgUnsupportedException("AC1021 self-check: output objects do not verify: " + e.Message); }
        // Equal counts plus every planned key present means the output map holds exactly the
        // planned handles.
        if (gotMap.Count != plannedRel.Count)
            throw new DwgUnsupportedException("AC1021 self-check: output handle map has " + gotMap.Count +
                " entries, planned " + plannedRel.Count);
        foreach (var kv in plannedRel)
            if (!gotMap.TryGetValue(kv.Key, out var rel) || rel != kv.Value)
                throw new DwgUnsupportedException("AC1021 self-check: record " + kv.Key.ToString("X") +
                    " is not at the offset planned");
        LegacyObjectStream srcObjs;
        try
        {
            var src = FreshSection(fs, NObjects);
            var map = FreshSection(fs, NHandles);
            var srcMap = HandleMapCodec.Parse(map, 0, map.Length, out _);
            srcObjs = new LegacyObjectStream(src, 0, src.Length, srcMap);
        }
        catch (DwgUnsupportedException e) { throw new DwgUnsupportedException("AC1021 self-check: the source objects do not verify: " + e.Message); }
        LegacySelfCheck.Objects("AC1021 self-check", _objs, srcObjs, got);
        // The source count is returned because the ObjFreeSpace check starts from the source
        // state.
        return srcObjs.Count;
    }

    /// <summary>
    /// Decodes a section from a fresh parse; a missing or undecodable section becomes a self-check
    /// failure naming it.
    /// </summary>
    private static byte[] FreshSection(Ac21File fs, string name)
    {
        var s = fs.Sections.Find(x => x.Name == name);
        if (s == null) throw new DwgUnsupportedException("AC1021 self-check: section " + name + " missing from the source");
        try { return fs.DecodeSection(s); }
        catch (DwgUnsupportedException e)
        { throw new DwgUnsupportedException("AC1021 self-check: the source " + name + " does not decode again: " + e.Message); }
    }

    private void EncodeSection(Ac21Writer w, Ac21Section orig, Ac21Section c, byte[] content,
        Dictionary<string, List<OutPage>> newPagesOf, ref long maxId)
    {
        // Page size has a floor of 1024 bytes, so a section with a smaller stored size is split at
        // 1024.
        int pageSize = (int)Math.Max(orig.PageSize, 1024);
        var pages = new List<Ac21SecPage>();
        var pl = new List<OutPage>();
        int off = 0;
        int pi = 0;
        // do-while: an empty section still gets one page.
        do
        {
            // Example: 2500 bytes at page size 1024 give chunks 1024, 1024 and 452; the last
            // page's Size is recorded as max(452, 1024) = 1024.
            int chunk = Math.Min(pageSize, content.Length - off);
            bool last = off + chunk >= content.Length;
            // Pages reuse the source page ids in order; beyond them ids continue from maxId, so
            // with 2 source pages and maxId 40 the third page gets 41.
            long id = pi < orig.Pages.Count ? orig.Pages[pi].Id : ++maxId;
            long physical = id;
            // Reused pages keep their source stored id; new pages store their id as stored id.
            if (pi < orig.Pages.Count) physical = _f.PageById[id].StoredId;
            // Only for encoding 1 is a size advertised, taken from the same-position source page
            // or, past them, the last one.
            long advertised = orig.Encoding == 1 ? (long)orig.Pages[Math.Min(pi, orig.Pages.Count - 1)].Size : 0;
            var ep = w.EncodeDataPage((int)orig.Encoding, content, off, chunk,
                orig.Encoding == 4, advertised);
            pages.Add(new Ac21SecPage
            {
                Offset = (ulong)off,
                Size = last ? (ulong)Math.Max(chunk, pageSize) : (ulong)chunk,
                Id = id, Dec = ep.Dec, Comp = ep.Comp, Sum = ep.Sum, Crc = ep.Crc,
            });
            // On-disk length comes from the encoded page, so the layout pass uses the real size.
            pl.Add(new OutPage { Id = id, StoredId = physical, Size = ep.OnDisk.Length, Bytes = ep.OnDisk, Kind = "data" });
            off += chunk;
            pi++;
        } while (off < content.Length);
        c.Pages = pages;
        // PageCount and Comp follow the new content; SelfCheck does not compare these two fields.
        c.PageCount = (ulong)pages.Count;
        c.Comp = (ulong)content.Length;
        // Consumed by the layout walk in SaveCore, which places this list where the section's
        // first source page stood.
        newPagesOf[orig.Name] = pl;
    }

    /// <summary>
    /// Per section: eight 64-bit fields, the UTF-16 name with a 2-byte terminator, then seven
    /// 64-bit fields for each page.
    /// </summary>
    private static byte[] SerializeSections(List<Ac21Section> secs)
    {
        var ms = new MemoryStream();
        void U64(ulong v)
        {
            var b = BitConverter.GetBytes(v);
            ms.Write(b, 0, 8);
        }
        foreach (var s in secs)
        {
            U64(s.Comp);
            U64(s.PageSize);
            U64(s.Encrypted);
            U64(s.Hash);
            // The name length is a byte count including the terminator, for example 11 characters
            // give 24; an empty name gives 0 and no name bytes.
            long nb = s.Name.Length == 0 ? 0 : (s.Name.Length + 1) * 2;
            U64((ulong)nb);
            U64(s.Unknown);
            U64(s.Encoding);
            U64((ulong)s.Pages.Count);
            if (nb != 0)
            {
                var nameB = Encoding.Unicode.GetBytes(s.Name);
                ms.Write(nameB, 0, nameB.Length);
                ms.WriteByte(0);
                ms.WriteByte(0);
            }
            foreach (var p in s.Pages)
            {
                U64(p.Offset);
                U64(p.Size);
                U64((ulong)p.Id);
                U64(p.Dec);
                U64(p.Comp);
                U64(p.Sum);
                U64(p.Crc);
            }
        }
        return ms.ToArray();
    }

    /// <summary>Add the page-move delta to each non-empty preview entry offset; a
    /// result outside the uint32 range the field holds throws.</summary>
    private static void PatchPreview(byte[] pv, long delta)
    {
        // Same table layout as CheckPreview: count at byte 20, 9-byte entries with offset and size
        // after one leading byte.
        int n = pv[20];
        for (int i = 0; i < n; i++)
        {
            long e = 21 + i * 9 + 1;
            long off = Le.U32(pv, e), sz = Le.U32(pv, e + 4);
            if (off == 0 && sz == 0) continue;
            // Example: an image at 0x2050 with a delta of 0x1000 is rewritten as 0x3050.
            long no = off + delta;
            if (no < 0 || no > uint.MaxValue)
                throw new DwgUnsupportedException("AC1021: preview offset out of range after re-addressing");
            Le.W32(pv, e, (uint)no);
        }
    }

    /// <summary>
    /// Splices the seed into the header's bit stream: bits before it are copied, the seed is
    /// written again or copied, then the rest of the data up to its end.
    /// </summary>
    private byte[] BuildHeader()
    {
        var hdr = _sec[NHeader];
        long dataSize = Le.U32(hdr, 16);
        long startBit = 160;                  // after the start sentinel and the size field
        long endBit = (20 + dataSize) * 8L;   // end of the data
        var bw = new BitWriter();
        bw.Copy(hdr, startBit, _hsStartBit);
        // The 4 bits at the seed's start in the source are read and passed to HandleBits.Write
        // along with the new value.
        if (_seedChanged) HandleBits.Write(bw, _seed, (int)LegacySelfCheck.ReadBits(hdr, _hsStartBit, 4));
        else bw.Copy(hdr, _hsStartBit, _hsEndBit);
        bw.Copy(hdr, _hsEndBit, endBit);
        // Bit count change of the data; a seed written in more or fewer whole bytes gives a
        // multiple of 8.
        long delta = bw.BitLength - (endBit - startBit);
        if (delta % 8 != 0) throw new DwgUnsupportedException("AC1021: header splice not byte-aligned");
        var nd = bw.ToBytes();
        // Framing rebuilt around the new data: sentinel, size, data, CRC, sentinel.
        var o = new byte[20 + nd.Length + 2 + 16];
        Buffer.BlockCopy(HeaderStart, 0, o, 0, 16);
        Le.W32(o, 16, (uint)nd.Length);
        Buffer.BlockCopy(nd, 0, o, 20, nd.Length);
        // The copied data begins with the old size-in-bits field at byte 20, so it is overwritten
        // only after the copy, adjusted by delta.
        Le.W32(o, 20, (uint)(_hdrSizeInBits + delta));
        // The CRC is computed last, after the size fields are final, over the same range
        // ScanHeader checks.
        Le.W16(o, 20 + nd.Length, Crc16.Compute(o, 16, 4 + nd.Length, 0xC0C1));
        Buffer.BlockCopy(HeaderEnd, 0, o, 20 + nd.Length + 2, 16);
        return o;
    }

    /// <summary>
    /// Byte offset of the 4-byte HANDSEED copy in the auxiliary header, read by CheckAux and
    /// written by BuildAux.
    /// </summary>
    private const int AuxHandSeedOffset = 79;

    /// <summary>
    /// Works on a clone, so the working copy in _sec stays as read; without a seed change the
    /// result equals the source bytes.
    /// </summary>
    private byte[] BuildAux()
    {
        var a = (byte[])_sec[NAux].Clone();
        // Values of 0x7FFFFFFF and up are stored as 0xFFFFFFFF, the same rule CheckAux applies.
        if (_seedChanged)
            Le.W32(a, AuxHandSeedOffset, _seed < 0x7FFFFFFFUL ? (uint)_seed : 0xFFFFFFFFU);
        return a;
    }

    /// <summary>
    /// Compared by ScanHeader at both ends of the header section and written by BuildHeader.
    /// </summary>
    private static readonly byte[] HeaderStart = {
        0xCF, 0x7B, 0x1F, 0x23, 0xFD, 0xDE, 0x38, 0xA9, 0x5F, 0x7C, 0x68, 0xB8, 0x4E, 0x6D, 0x33, 0x5F
    };
    private static readonly byte[] HeaderEnd = {
        0x30, 0x84, 0xE0, 0xDC, 0x02, 0x21, 0xC7, 0x56, 0xA0, 0x83, 0x97, 0x47, 0xB1, 0x92, 0xCC, 0xA0
    };
    /// <summary>
    /// Compared by CheckPreview at the start of the preview section and after its body.
    /// </summary>
    private static readonly byte[] PreviewStart = {
        0x1F, 0x25, 0x6D, 0x07, 0xD4, 0x36, 0x28, 0x28, 0x9D, 0x57, 0xCA, 0x3F, 0x9D, 0x44, 0x10, 0x2B
    };
    private static readonly byte[] PreviewEnd = {
        0xE0, 0xDA, 0x92, 0xF8, 0x2B, 0xC9, 0xD7, 0xD7, 0x62, 0xA8, 0x35, 0xC0, 0x62, 0xBB, 0xEF, 0xD4
    };
}
