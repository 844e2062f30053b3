/*
 * Reads a whole AC1015 drawing into memory and writes it back out. The constructor works in
 * stages. It checks the file header locators and CRC, validates the header and the preview, and
 * parses the object map and second header. It then sorts every located region into `_segs` so that
 * the regions, plus generated gap entries, cover the file from byte 0 to its end. Save walks
 * `_segs` in that order and appends each region's bytes to a stream, recording where each one
 * lands. Those recorded positions feed the second header, the file header locators and the
 * object-map offsets. The result is re-parsed and compared against a fresh parse of `_src` before
 * any byte reaches disk. `HandSeed` and the object stream's edits decide whether Save copies the
 * file verbatim or rebuilds it.
 */
using ACadSharp;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.IO.DWG;
using ACadSharp.IO.DWG.DwgStreamReaders;
using ACadSharp.IO.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Garvavel.DwgEngine.ContainerLegacy;

/// <summary>
/// One AC1015 drawing: the record container for the unencoded legacy format.
/// The file header's section locators name the header, classes, object map,
/// free-space, template and auxiliary header sections; the image seeker names
/// the preview; the second header follows the object map, and the records lie
/// between the lowest record offset in the object map and the object map
/// itself. Every region is checked on open, and the file must tile into
/// regions and raw gaps.
///
/// Save copies an unedited file exactly as it was read. Otherwise it copies the
/// classes, template and gaps byte for byte, shifts the preview's addresses,
/// splices a changed HANDSEED into the header and the auxiliary header,
/// re-emits the records and the object map, patches the free-space counts,
/// rebuilds the second header and the file header locators, then re-reads the
/// output in a self-check and writes nothing when that fails.
/// </summary>
internal sealed class Ac15Container : IDwgContainer, IDisposable
{
    // --- the container contract -------------------------------------------

    public const string NHeader = "AcDb:Header";
    /// <summary>
    /// These names key `GetSectionBytes`, `SectionNames` and the self-check receipts. Gap regions
    /// get generated names of the form gap@offset instead.
    /// </summary>
    public const string NClasses = "AcDb:Classes";
    public const string NHandles = "AcDb:Handles";
    public const string NObjects = "AcDb:AcDbObjects";
    public const string NAux = "AcDb:AuxHeader";
    public const string NPreview = "AcDb:Preview";
    public const string NTemplate = "AcDb:Template";
    public const string NFree = "AcDb:ObjFreeSpace";
    public const string NSecond = "AcDb:SecondHeader";
    public const string NFileHeader = "FileHeader";

    /// <summary>
    /// This is the byte offset inside the AuxHeader section of the 32-bit HANDSEED copy, read at
    /// open and patched on save. An AuxHeader shorter than this offset plus four bytes is treated
    /// as having no usable copy.
    /// </summary>
    private const int AuxHandSeedOffset = 79;

    public string Version => "AC1015";
    public Encoding TextEncoding { get; }
    public IObjectStream Objects => _objs;
    public IReadOnlyList<string> SectionNames { get; }

    /// <summary>
    /// Assigning the current value leaves `_seedChanged` false, so an unedited container still
    /// takes the verbatim path in Save. Once any different value is set, the flag stays true even
    /// if the original seed is assigned back.
    /// </summary>
    public ulong HandSeed
    {
        get => _seed;
        set
        {
            if (value != _seed)
            {
                _seed = value;
                _seedChanged = true;
            }
        }
    }

    /// <summary>
    /// The whole file is loaded into memory. The one-argument constructor keeps a source copy,
    /// which both the unchanged-save path and SelfCheck require.
    /// </summary>
    public static IDwgContainer Open(string path) => new Ac15Container(File.ReadAllBytes(path));

    internal Ac15Container(byte[] data) : this(data, keepSource: true) { }
    // --- model ------------------------------------------------------------

    public byte[] GetSectionBytes(string name)
    {
        // The search runs over the tiled region list, so gap names such as gap@97 also resolve. A
        // name absent from the list throws `KeyNotFoundException`, for example the preview name
        // when the drawing has no preview.
        foreach (var s in _segs)
            if (s.Name == name) return Util.Slice(_d, s.Start, s.Len);
        throw new KeyNotFoundException(name);
    }

    /// <summary>
    /// The body is empty, so disposing releases nothing and the container stays usable afterwards.
    /// </summary>
    public void Dispose()
    {
    }

    // --- Save: splice / emit / self-check ---------------------------------

    public IReadOnlyList<string> Save(string outPath, bool forceRebuild = false)
    {
        // Failures raised while building or checking the output happen before `File.WriteAllBytes`
        // runs, so for them nothing is written. Apart from I/O, access and memory errors, every
        // failure surfaces as a `DwgUnsupportedException` that carries the original type name.
        try
        {
            return SaveCore(outPath, forceRebuild);
        }
        catch (Exception ex) when (!(ex is DwgUnsupportedException) && !(ex is IOException)
                                   && !(ex is UnauthorizedAccessException) && !(ex is OutOfMemoryException))
        {
            throw new DwgUnsupportedException("AC1015: " + ex.GetType().Name
                                              + " while building the output, nothing written: " + ex.Message);
        }
    }

    private IReadOnlyList<string> SaveCore(string outPath, bool forceRebuild)
    {
        // With no forced rebuild, no record edits and no seed change, the output must be exactly
        // the bytes read at Open. A container built with `keepSource` false has no `_src` and is
        // refused here.
        if (!forceRebuild && !_objs.HasEdits && !_seedChanged)
        {
            if (_src == null || _src.Length != _d.Length || !Util.Eq(_src, 0, _d, 0, _d.Length))
                throw new DwgUnsupportedException("AC1015 self-check: the working copy differs from the bytes read at Open; nothing written");
            // The output is the retained source copy, not `_d`, though the comparison above shows
            // they are equal.
            File.WriteAllBytes(outPath, _src);   // physically unchanged
            return new string[0];
        }
        #region Layout and re-emission
        // The capacity is only a starting size; the stream grows if the rebuilt regions are
        // larger.
        var a = new MemoryStream(_d.Length + 4096);
        // Both arrays are indexed by locator record id, matching the order Regions uses: 0 header,
        // 1 classes, 2 object map, 3 free space, 4 template, 5 AuxHeader. Ids absent from the
        // source stay zero.
        long[] recSeek = new long[8], recSize = new long[8];
        // When the source has no preview, the seeker stays 0 and is written back as 0.
        long newPreview = _imageSeeker;
        SortedDictionary<ulong, long> newOff = null;
        // A position of -1 marks a region not yet emitted, which lets the second-header case
        // detect an unsupported ordering. `newRec3Pos` stays -1 when there is no free-space
        // section, and BuildSecond then keeps the second header's own record 3 values.
        long newHeaderPos = -1, newClassesPos = -1, newObjMapPos = -1, newRec3Pos = -1;
        long newHeaderLen = 0, newClassesLen = 0, newObjMapLen = 0, newRec3Len = 0;
        foreach (var s in _segs)
        {
            // The current stream length is this region's offset in the output. Every region before
            // it has been fully appended, so growth in an earlier region shifts all later ones.
            long written = a.Length;
            byte[] bytes;
            switch (s.K)
            {
                // This is a zero placeholder of the source length. The real file header is copied
                // over it after the loop, once every locator position is known.
                case Kind.FileHeader:
                    bytes = new byte[s.Len];
                    break;
                case Kind.Aux:
                    // AuxHeader re-emitted verbatim apart from the handle-seed
                    // copy inside.
                    bytes = Util.Slice(_d, s.Start, s.Len);
                    if (_seedChanged) PatchAux(bytes);
                    recSeek[5] = written; recSize[5] = bytes.Length;
                    break;
                // The preview keeps its bytes but its inner addresses move with it. For example,
                // if the header grew by 0x20 bytes, a preview read at 0x1000 is written at 0x1020,
                // and each nonzero address inside it gains 0x20.
                case Kind.Preview:
                    bytes = Util.Slice(_d, s.Start, s.Len);
                    if (written != s.Start) PatchPreview(bytes, written - s.Start);
                    newPreview = written;
                    break;
                case Kind.Header:
                    // The header is always rebuilt. With the seed unchanged, BuildHeader copies
                    // the original bits, so the bytes come out the same.
                    bytes = BuildHeader();
                    newHeaderPos = written; newHeaderLen = bytes.Length; recSeek[0] = written; recSize[0] = bytes.Length;
                    break;
                case Kind.Classes:
                    bytes = Util.Slice(_d, s.Start, s.Len);   // classes section, unchanged
                    newClassesPos = written; newClassesLen = bytes.Length; recSeek[1] = written; recSize[1] = bytes.Length;
                    break;
                case Kind.Rec3:
                    // Free-space section re-emitted with its handle counts
                    // patched: the count read at Open, then the save-time count.
                    bytes = ObjFreeSpace.ForAdds(Util.Slice(_d, s.Start, s.Len),
                        _origHandles.Count, _objs.Count);
                    newRec3Pos = written; newRec3Len = bytes.Length; recSeek[3] = written; recSize[3] = bytes.Length;
                    break;
                case Kind.Template:
                    bytes = Util.Slice(_d, s.Start, s.Len);   // template, unchanged
                    recSeek[4] = written; recSize[4] = bytes.Length;
                    break;
                case Kind.Objects:
                    // Reordering is requested only on a forced rebuild with `ForceRebuildReorders`
                    // set. `order` gives each handle's offset relative to the start of the emitted
                    // region.
                    bytes = _objs.EmitRegion(out var order, forceRebuild && ForceRebuildReorders);
                    // Each record's new offset is the region's position plus
                    // its offset inside the region.
                    newOff = new SortedDictionary<ulong, long>();            foreach (var kv in order) newOff[kv.Key] = written + kv.Value;
                    break;
                case Kind.ObjMap:
                    // The object map needs the final record offsets, so it can only be written
                    // after the objects region.
                    if (newOff == null) throw new DwgUnsupportedException("AC1015: object map precedes the objects; layout not supported");
                    // A forced rebuild of an unedited drawing uses `ForceRebuildChunkLimit`; every
                    // other save uses the codec's default chunk limit.
                    bytes = HandleMapCodec.Write(newOff,
                        forceRebuild && !_objs.HasEdits && !_seedChanged ? ForceRebuildChunkLimit : Container.HandleMapCodec.ChunkLimit);
                    newObjMapPos = written; newObjMapLen = bytes.Length; recSeek[2] = written; recSize[2] = bytes.Length;
                    break;
                case Kind.SecondHeader:
                    // The second header carries the final positions and sizes of the header,
                    // classes and object map, so those must already be emitted.
                    if (newHeaderPos < 0 || newClassesPos < 0 || newObjMapPos < 0)
                        throw new DwgUnsupportedException("AC1015: second header precedes header/classes/object map; layout not supported");
                    bytes = BuildSecond(s, written, newHeaderPos, newHeaderLen, newClassesPos, newClassesLen,
                                        newObjMapPos, newObjMapLen, newRec3Pos, newRec3Len);
                    break;
                default:
                    bytes = Util.Slice(_d, s.Start, s.Len);   // gaps byte for byte
                    break;
            }
            a.Write(bytes, 0, bytes.Length);
        }
        // At this point the buffer holds every region except the file header, which is still
        // zeros.
        byte[] outBytes = a.ToArray();

        // file header: rewrite the image seeker, the locators and the CRC.
        byte[] fh = Util.Slice(_d, 0, _fhLen);
        Le.W32(fh, 13, (uint)newPreview);                       // image seeker
        // Locators start at byte 25 and are 9 bytes each: an id byte, a u32 seek and a u32 size.
        long o = 25;
        for (int i = 0; i < _nrec; i++)
        {
            // Locators keep their source order and ids. Each one is filled from the arrays by its
            // id, not by its position in the list.
            byte rid = fh[o];
            Le.W32(fh, o + 1, (uint)recSeek[rid]);
            Le.W32(fh, o + 5, (uint)recSize[rid]);
            o += 9;
        }
        // This is the same seed table the constructor checks against. `_nrec` was limited to 3
        // through 6 at open, so the index is always inside the table.
        ushort[] seed9 = { 0, 0, 0, 0xA598, 0x8101, 0x3CC4, 0x8461 };
        // The CRC covers byte 0 up to the last locator and is stored immediately after it, XORed
        // with the seed chosen by the locator count.
        Le.W16(fh, o, (ushort)(Crc16.Compute(fh, 0, o, 0) ^ seed9[_nrec]));
        // The `_fhLen` bytes (97, as enforced at open) overwrite the zero placeholder at the start
        // of the output.
        Buffer.BlockCopy(fh, 0, outBytes, 0, (int)_fhLen);
        #endregion

        // Self-check on the output bytes, before writing.
        IReadOnlyList<string> receipts;
        try
        {
            // SelfCheck throws `DwgUnsupportedException` on any mismatch, and that aborts the save
            // before the write below.
            receipts = SelfCheck(outBytes, newOff);
        }
        catch (Exception ex) when (!(ex is DwgUnsupportedException) && !(ex is OutOfMemoryException))
        {
            // A crash while re-reading the output must not escape as a
            // library exception.
            throw new DwgUnsupportedException("AC1015 self-check: " + ex.GetType().Name
                                              + " while re-reading the output: " + ex.Message);
        }
        File.WriteAllBytes(outPath, outBytes);
        return receipts;
    }

    // --- self-check --------------------------------------------------------

    private static Dictionary<string, KeyValuePair<long, long>> Regions(byte[] f)
    {
        // Locators are read straight from a byte image without validation. Zero-size records and
        // ids beyond the six names are left out. A repeated id keeps its last values.
        var m = new Dictionary<string, KeyValuePair<long, long>>();
        int n = Le.I32(f, 21);
        var addr = new Dictionary<int, long>(); var size = new Dictionary<int, long>();
        long o = 25;
        for (int i = 0; i < n; i++) { int r = f[o]; addr[r] = Le.U32(f, o + 1); size[r] = Le.U32(f, o + 5); o += 9; }
        string[] names = { NHeader, NClasses, NHandles, NFree, NTemplate, NAux };
        foreach (var kv in addr)
            if (kv.Key < names.Length && size[kv.Key] > 0) m[names[kv.Key]] = new KeyValuePair<long, long>(kv.Value, size[kv.Key]);
        // The objects region runs from the end of the classes to the start of
        // the object map.
        if (addr.ContainsKey(1) && addr.ContainsKey(2))
        {
            // For example, classes at 0x100 with size 0x40 and the object map at 0x800 give an
            // objects region from 0x140 of length 0x6C0. The region is omitted when the map does
            // not lie past the classes.
            long objStart = addr[1] + size[1];
            long objEnd = addr[2];
            if (objEnd > objStart) m[NObjects] = new KeyValuePair<long, long>(objStart, objEnd - objStart);
        }
        return m;
    }

    /// <summary>
    /// Both the source copy and the output are re-opened with `keepSource` false, so each passes
    /// the full constructor validation again. The checks then compare seed, AuxHeader copy, records
    /// and map offsets, section bytes, free space, preview, second header, file header and gaps.
    /// The returned list names the sections whose size or bytes changed.
    /// </summary>
    internal IReadOnlyList<string> SelfCheck(byte[] outBytes, SortedDictionary<ulong, long> plannedOffsets)
    {
        if (_src == null) throw new DwgUnsupportedException("AC1015 self-check: no source copy to check against");
        Ac15Container src, outc;
        try { src = new Ac15Container(_src, keepSource: false); }
        catch (Exception ex) when (!(ex is OutOfMemoryException))
        { throw new DwgUnsupportedException("AC1015 self-check: the source does not re-open: " + Why(ex)); }
        try { outc = new Ac15Container(outBytes, keepSource: false); }
        catch (Exception ex) when (!(ex is OutOfMemoryException))
        { throw new DwgUnsupportedException("AC1015 self-check: output does not re-open: " + Why(ex)); }

        // The output must carry the edited seed if one was set, otherwise the seed the source was
        // read with.
        ulong seedPlan = _seedChanged ? _seed : src._seed;
        if (outc._seed != seedPlan)
            throw new DwgUnsupportedException("AC1015 self-check: HANDSEED is " + outc._seed.ToString("X") + ", planned " + seedPlan.ToString("X"));
        // If the source's AuxHeader copy was already inconsistent it is not required to match. A
        // consistent one must stay consistent.
        if (src._auxSeedOk && !outc._auxSeedOk)
            throw new DwgUnsupportedException("AC1015 self-check: AuxHeader HANDSEED copy does not match the header");
        LegacySelfCheck.Objects("AC1015 self-check", _objs, src._objs, outc._objs);
        // Requiring equal counts and every planned handle at exactly its planned absolute offset
        // rules out missing, extra or misplaced records in the re-read map.
        if (plannedOffsets != null)
        {
            if (plannedOffsets.Count != outc._objs.Count)
                throw new DwgUnsupportedException("AC1015 self-check: object map has " + outc._objs.Count + " entries, planned " + plannedOffsets.Count);
            foreach (var kv in plannedOffsets)
                if (!outc._objs.Contains(kv.Key) || outc._objs.OffsetOf(kv.Key) != kv.Value)
                    throw new DwgUnsupportedException("AC1015 self-check: record " + kv.Key.ToString("X") + " is not at the offset the object map names");
        }

        // Regions come from the raw locators of each image, so the objects region here is measured
        // from the end of the classes rather than from the lowest record offset.
        var rs = Regions(_src);
        var ro = Regions(outBytes);
        var receipts = new List<string>();
        // `SectionNames` excludes gaps, the file header, the preview and the second header; those
        // are checked separately below.
        foreach (string name in src.SectionNames)
        {
            KeyValuePair<long, long> a, b;
            bool hasA = rs.TryGetValue(name, out a), hasB = ro.TryGetValue(name, out b);
            if (hasA != hasB) throw new DwgUnsupportedException("AC1015 self-check: section " + name + " appeared or disappeared");
            // A section is a receipt when its length or any byte changed. A header whose HANDSEED
            // was edited is the typical case.
            if (hasA && (a.Value != b.Value || !Util.Eq(_src, a.Key, outBytes, b.Key, a.Value))) receipts.Add(name);
        }
        // Classes and template are copied verbatim; a change there is an error.
        string[] reemitted = { NClasses, NTemplate };
        foreach (string name in reemitted)
            if (receipts.Contains(name))
                throw new DwgUnsupportedException("AC1015 self-check: section " + name + " changed but is not on the rebuild list");
        LegacySelfCheck.HeaderSplice("AC1015 self-check",
            _src, src._recSeek[0], src._hsStart, src._hsEnd,
            outBytes, outc._recSeek[0], outc._hsStart, outc._hsEnd, 160,
            _seedChanged, _seed);
        // AuxHeader locator must match the source byte for byte up to the
        // handle-seed word.
        if (src._recPresent[5] != outc._recPresent[5]
            || src._recSize[5] != outc._recSize[5])
            throw new DwgUnsupportedException("AC1015 self-check: AuxHeader locator changed size or presence");
        // The AuxHeader comparison is skipped when the source has no AuxHeader bytes; presence and
        // size must still agree, as checked just above.
        if (src._recPresent[5] && src._recSize[5] > 0)
            LegacySelfCheck.Aux("AC1015 self-check", _src, src._recSeek[5], src._recSize[5],
                outBytes, outc._recSeek[5], outc._recSize[5], _seedChanged, _seed, AuxHandSeedOffset);

        // free-space section: the source's with the planned counts.
        if (src._recPresent[3] != outc._recPresent[3])
            throw new DwgUnsupportedException("AC1015 self-check: ObjFreeSpace locator appeared or disappeared");
        // The expected bytes come from applying the same count patch to the source section, using
        // the source and output record counts. The output must equal them exactly and have the
        // same size.
        if (src._recPresent[3] && src._recSize[3] > 0)
        {
            byte[] want = ObjFreeSpace.ForAdds(Util.Slice(_src, src._recSeek[3], src._recSize[3]),
                src._objs.Count, outc._objs.Count);
            if (outc._recSize[3] != want.Length || !Util.Eq(want, 0, outBytes, outc._recSeek[3], want.Length))
                throw new DwgUnsupportedException("AC1015 self-check: ObjFreeSpace differs from the source with the planned count");
        }

        // preview: same size, fields shifted by exactly the region delta.
        if ((src._imageSeeker > 0) != (outc._imageSeeker > 0))
            throw new DwgUnsupportedException("AC1015 self-check: preview appeared or disappeared");
        if (src._imageSeeker > 0)
        {
            // Both images are known to have a preview here, so Seg1 finds one. The permitted shift
            // is exactly how far the image seeker moved.
            var ps = src.Seg1(Kind.Preview); var os = outc.Seg1(Kind.Preview);
            LegacySelfCheck.Preview("AC1015 self-check", _src, ps.Start, ps.Len, outBytes, os.Start, os.Len,
                outc._imageSeeker - src._imageSeeker, ac21: false);
        }

        // The second header may differ only in its location field, the record
        // addresses and sizes and the HANDSEED entry; the bytes after its CRC
        // stay verbatim.
        CheckSecond("AC1015 self-check", src, outc);

        // HANDSEED copy in the second header must match the header after an edit.
        LegacySelfCheck.SecondHandSeedEntry("AC1015 self-check",
            src._d, src._shSeedS, src._shSeedE - src._shSeedS,
            outc._d, outc._shSeedS, outc._shSeedE - outc._shSeedS,
            _seedChanged, _seed);

        // File header: only the image seeker, the section locators and their
        // CRC may differ.
        CheckFileHeader("AC1015 self-check", src, outc);

        // raw gaps must match the source byte for byte.
        var gsrc = src._segs.FindAll(x => x.K == Kind.Gap); var gout = outc._segs.FindAll(x => x.K == Kind.Gap);
        // Gaps are matched by position in the sorted list. Their count, lengths and bytes must
        // agree, but their offsets may move.
        if (gsrc.Count != gout.Count) throw new DwgUnsupportedException("AC1015 self-check: " + gout.Count + " raw gaps between regions, the source has " + gsrc.Count);
        for (int i = 0; i < gsrc.Count; i++)
            if (gsrc[i].Len != gout[i].Len || !Util.Eq(_src, gsrc[i].Start, outBytes, gout[i].Start, gsrc[i].Len))
                throw new DwgUnsupportedException("AC1015 self-check: raw gap " + i + " between regions differs from the source");
        return receipts;
    }

    /// <summary>
    /// A `DwgUnsupportedException` keeps its own message; other exceptions get their type name
    /// prefixed so the cause stays visible.
    /// </summary>
    private static string Why(Exception ex) => ex is DwgUnsupportedException ? ex.Message : ex.GetType().Name + ": " + ex.Message;

    private Seg Seg1(Kind k)
    {
        // This returns the first region of the given kind, and throws when there is none.
        var s = _segs.Find(x => x.K == k);
        if (s == null) throw new DwgUnsupportedException("AC1015 self-check: region " + k + " missing");
        return s;
    }

    private static void CheckSecond(string tag, Ac15Container f, Ac15Container g)
    {
        long[] Addrs(Ac15Container c) //bounds of the fields that are allowed to move with what moved
        {
            var a = new List<long> { c._shDataBit0, c._shLocS, c._shLocE };
            for (int k = 0; k < 4; k++) { a.Add(c._shRec[k][0]); a.Add(c._shRec[k][1]); a.Add(c._shRec[k][2]); a.Add(c._shRec[k][3]); }
            a.Add(c._shSeedS); a.Add(c._shSeedE); a.Add((c._shDataEndBit + 7) / 8 * 8);
            return a.ToArray();
        }

        // Consecutive pairs of positions bound the bit stretches outside the patchable fields:
        // before the location field, between each field and the next, and from the end of the
        // HANDSEED entry to the end of the data rounded up to a whole byte. Each stretch must have
        // the same bit length and the same bits in both images. Pairs whose ends coincide are
        // zero-length.
        long[] addrsA = Addrs(f), addrsB = Addrs(g);
        long gap;
        for (int k = 0; k + 1 < addrsA.Length; k += 2)
            if ((gap = addrsA[k + 1] - addrsA[k]) != addrsB[k + 1] - addrsB[k]
              || !Util.BitsEq(f._d, addrsA[k], g._d, addrsB[k], gap))
                throw new DwgUnsupportedException(tag + ": second header differs from the source outside its address and HANDSEED fields");

        // The tail runs from just after the CRC to the end of the section body. For example, a
        // second header at 0x2000 with size 0x60 and data ending in byte 0x2050 has a tail of
        // 0x2070 - 0x2052 = 0x1E bytes.
        long fEndByte =
         (f._shDataEndBit + 7) / 8, gEndByte = (g._shDataEndBit + 7) / 8;
        long tailA = f._shStart + 16 + f._shSize - (fEndByte + 2), tailB = g._shStart + 16 + g._shSize - (gEndByte + 2);        if (tailA != tailB || !Util.Eq(f._d, fEndByte + 2, g._d, gEndByte + 2, tailA))
            throw new DwgUnsupportedException(tag + ": bytes after the second header CRC differ from the source");
    }

    #region File header

    private static void CheckFileHeader(string tag, Ac15Container f, Ac15Container g)
    {
        if (f._fhLen != g._fhLen || f._nrec != g._nrec)
            throw new DwgUnsupportedException(tag + ": file header layout changed");
        // Each flag marks a file header byte that may differ between source and output. Every
        // other byte must be identical.
        var allowed = new bool[f._fhLen];
        for (int i = 0; i < 4; i++)
            allowed[13 + i]=true;               // image seeker
        // In each 9-byte locator, offset j = 0 is the id byte. That byte stays protected, so only
        // the seek and size bytes may change.
        long o=25;
        for(
         int i = 0;  i < f._nrec;
         i++, o+=9)
            for(int j=1;j <9;
            j++)allowed[o + j] = true;                // each locator's seeker + size

        // After the loop, `o` points at the two CRC bytes that follow the last locator.
        allowed[o] = allowed[o + 1] = true;         // locator CRC
        for (long i = 0; i < f._fhLen; i++)
            if (!allowed[i] && f._d[i] != g._d[i])
                throw new DwgUnsupportedException(tag + ": file header byte 0x" + i.ToString("X") + " differs from the source");
    }

    #endregion
    #region Outputs built here

    private byte[] BuildHeader()
    {
        // The header section has a 16-byte sentinel, a u32 data length at +16, and data from +20.
        // `_hsStart` and `_hsEnd` are bit offsets from the section start, so `hs * 8` converts
        // them to bit positions in `_d`.
        long hs = _recSeek[0], body = Le.U32(_d, hs + 16);
        long dataStartBit = (hs + 20) * 8, dataEndBit = (hs + 20 + body) * 8;
        var w = new BitWriter();
        // The data bits before the HANDSEED field are copied unchanged.
        w.Copy(_d, dataStartBit, hs * 8 + _hsStart);
        if (_seedChanged)
        {
            // The first four bits of the source field are passed on to `HandleBits.Write`.
            int w0 = (int)LegacySelfCheck.ReadBits(_d, hs * 8 + _hsStart, 4);
            HandleBits.Write(w, _seed, w0);
        }
        else
            w.Copy(_d, hs * 8 + _hsStart, hs * 8 + _hsEnd);
        // The bits after the HANDSEED field carry over up to the end of the data, so only the seed
        // field can change length.
        w.Copy(_d, hs * 8 + _hsEnd, dataEndBit);
        long resBits = w.BitLength, origBits = dataEndBit - dataStartBit;
        // A splice that changes the length by a partial byte is refused. For example, 8000
        // original bits becoming 8008 is accepted, while 8004 is not.
        if ((resBits - origBits) % 8 != 0) throw new DwgUnsupportedException("AC1015: header splice not byte-aligned");
        byte[] b = w.ToBytes(-1);
        // size-and-CRC-patched header section.
        byte[] seg = new byte[20 + b.Length + 2 + 16];
        Buffer.BlockCopy(HeaderStart, 0, seg, 0, 16);
        Le.W32(seg, 16, (uint)b.Length);
        Buffer.BlockCopy(b, 0, seg, 20, b.Length);
        Le.W16(seg, 20 + b.Length, Crc16.Compute(seg, 16, 4 + b.Length, 0xC0C1));
        Buffer.BlockCopy(HeaderEnd, 0, seg, 20 + b.Length + 2, 16);
        return seg;
    }

    private void PatchAux(byte[] aux)
    {
        // Patching requires that the source copy matched the header seed at open. The stored value
        // follows the same rule as that check: for example, seed 0x1A3 is written as 0x000001A3,
        // and 0x80000000 becomes 0xFFFFFFFF.
        if (!_auxSeedOk) throw new DwgUnsupportedException("AC1015: AuxHeader HANDSEED copy could not be located");
        Le.W32(aux, AuxHandSeedOffset, _seed < 0x7FFFFFFF ? (uint)_seed : 0xFFFFFFFFu);
    }

    private static void PatchPreview(byte[] pv, long delta)
    {
        // The entry count is byte 20. Entries start at byte 21 and are 9 bytes each, with the u32
        // address at offset 1 of each entry.
        int n = pv[20];
        long p = 25 - 4;
        for (int i = 0; i < n; i++)
        {
            uint a = Le.U32(pv, p + 1);
            // Zero addresses are left at zero. Only nonzero ones are moved by the region's shift.
            if (a != 0) Le.W32(pv, p + 1, (uint)(a + delta));
            p += 9;
        }
    }

    private byte[] BuildSecond(Seg s, long pos, long hS, long hL, long cS, long cL,
                               long mS, long mL, long r3S, long r3L)
    {
        // Here `old` is the second header's size field, which counts itself. `ss` is therefore the
        // byte just past the section body, before the end sentinel.
        long old = Le.U32(_d, s.Start + 16);
        long ss = s.Start + 16 + old;
        long endByte = (_shDataEndBit + 7) / 8;
        var w = new BitWriter();
        long cur = _shDataBit0;
        // Patch copies source bits from the cursor up to a field's start, writes the new BL value,
        // and moves the cursor past the old field. Fields must therefore be patched in increasing
        // bit order: location, then record 0 to 3 address and size, then the HANDSEED entry.
        Action<long, long, uint> Patch = (a, b, v) => { w.Copy(_d, cur, a); w.Bl(v); cur = b; };
        // A field is re-encoded only when its value changes, so unchanged fields keep their
        // original bit encoding.
        if ((uint)pos != (uint)s.Start) Patch(_shLocS, _shLocE, (uint)pos);
        // When no free-space section was emitted, record 3 keeps the values already in the second
        // header.
        long[] newAddr = { hS, cS, mS, (r3S >= 0 ? r3S : _shRecAddr[3]) };
        long[] newSize = { hL, cL, mL, (r3S >= 0 ? r3L : _shRecSize[3]) };
        for (int k = 0; k < 4; k++)
        {
            // Records absent from the file header were verified to be zero in the second header,
            // and are left as they are.
            if (!_recPresent[k]) continue;
            if ((uint)newAddr[k] != _shRecAddr[k]) Patch(_shRec[k][0], _shRec[k][1], (uint)newAddr[k]);
            if ((uint)newSize[k] != _shRecSize[k]) Patch(_shRec[k][2], _shRec[k][3], (uint)newSize[k]);
        }
        if (_seedChanged)
        {
            w.Copy(_d, cur, _shSeedS);
            int ln = 0;
            // The entry is a length byte, id 0, then the seed's bytes most significant first. For
            // example, seed 0x1A3 gives 02 00 01 A3, and seed 0 gives 01 00 00.
            for (ulong v = _seed; v != 0; v >>= 8) ln++;
            if (ln == 0) ln = 1;
            w.Rc(ln); w.Rc(0);
            for (int i = ln - 1; i >= 0; i--) w.Rc((int)(_seed >> (8 * i)) & 0xFF);
            cur = _shSeedE;
        }
        // Copying up to the byte-aligned end keeps the padding bits that follow the last handle
        // entry.
        w.Copy(_d, cur, endByte * 8);
        byte[] b = w.ToBytes(-1);
        // Unlike the main header, the size field here counts its own four bytes, the data, the CRC
        // and the verbatim tail after the CRC.
        long tail = ss - (endByte + 2);
        long total = 4 + b.Length + 2 + tail;
        byte[] seg = new byte[16 + total + 16];
        Buffer.BlockCopy(SecondStart, 0, seg, 0, 16);
        Le.W32(seg, 16, (uint)total);
        Buffer.BlockCopy(b, 0, seg, 20, b.Length);
        Le.W16(seg, 20 + b.Length, Crc16.Compute(seg, 16, 4 + b.Length, 0xC0C1));
        // The tail after the CRC is copied byte for byte from the source, which is what
        // CheckSecond verifies.
        Buffer.BlockCopy(_d, (int)endByte + 2, seg, 20 + b.Length + 2, (int)tail);
        Buffer.BlockCopy(SecondEnd, 0, seg, (int)(16 + total), 16);
        return seg;
    }

    #endregion

    /// <summary>
    /// These are fixed 16-byte sentinels that open and close the header, file header, preview and
    /// second header sections. They are only compared or written as raw bytes.
    /// </summary>
    private static readonly byte[] HeaderStart = { 0xCF, 0x7B, 0x1F, 0x23, 0xFD, 0xDE, 0x38, 0xA9,
                                                   0x5F, 0x7C, 0x68, 0xB8, 0x4E, 0x6D, 0x33, 0x5F };
    private static readonly byte[] HeaderEnd = { 0x30, 0x84, 0xE0, 0xDC, 0x02, 0x21, 0xC7, 0x56,
                                                 0xA0, 0x83, 0x97, 0x47, 0xB1, 0x92, 0xCC, 0xA0 };
    private static readonly byte[] FhEnd = { 0x95, 0xA0, 0x4E, 0x28, 0x99, 0x82, 0x1A, 0xE5,
                                             0x5E, 0x41, 0xE0, 0x5F, 0x9D, 0x3A, 0x4D, 0x00 };
    private static readonly byte[] PreviewStart = { 0x1F, 0x25, 0x6D, 0x07, 0xD4, 0x36, 0x28, 0x28,
                                                    0x9D, 0x57, 0xCA, 0x3F, 0x9D, 0x44, 0x10, 0x2B };
    private static readonly byte[] PreviewEnd = { 0xE0, 0xDA, 0x92, 0xF8, 0x2B, 0xC9, 0xD7, 0xD7,
                                                  0x62, 0xA8, 0x35, 0xC0, 0x62, 0xBB, 0xEF, 0xD4 };
    private static readonly byte[] SecondStart = { 0xD4, 0x7B, 0x21, 0xCE, 0x28, 0x93, 0x9F, 0xBF,
                                                   0x53, 0x24, 0x40, 0x09, 0x12, 0x3C, 0xAA, 0x01 };
    private static readonly byte[] SecondEnd = { 0x2B, 0x84, 0xDE, 0x31, 0xD7, 0x6C, 0x60, 0x40,
                                                 0xAC, 0xDB, 0xBF, 0xF6, 0xED, 0xC3, 0x55, 0xFE };
    #region Internals

    /// <summary>
    /// This is the object-map chunk limit for a forced rebuild of an unedited drawing. It is static
    /// and mutable, so a change applies to every instance.
    /// </summary>
    internal static int ForceRebuildChunkLimit = 1900;

    /// <summary>
    /// This is passed to `EmitRegion` as its reorder flag, but only on forced rebuilds.
    /// </summary>
    internal static bool ForceRebuildReorders = true;

    /// <summary>
    /// Build the AC1015 container from a byte image; <paramref name="keepSource"/>
    /// controls whether the byte image is retained for self-check and carryover.
    /// </summary>
    private Ac15Container(byte[] data, bool keepSource)
    {
        // `_d` is the caller's array itself, while `_src` is a separate clone. This separation
        // lets the unchanged-save path detect changes made to `_d`.
        _d = data;
        _src = keepSource ? (byte[])data.Clone() : null;
        // At least 128 bytes are required, and the first six bytes must read AC1015 in ASCII.
        if (_d.Length < 128 || Encoding.ASCII.GetString(_d, 0, 6) != "AC1015")
            throw new DwgUnsupportedException("not an AC1015 file");
        // The code page is the u16 at byte 19.
        TextEncoding = Util.CodePageEncoding((short)Le.U16(_d, 19));
        _imageSeeker = Le.U32(_d, 13);

        // --- file header
        _nrec = Le.I32(_d, 21);
        // This range also keeps the CRC seed table index in bounds.
        if (_nrec < 3 || _nrec > 6) throw new DwgUnsupportedException("AC1015: unexpected section-locator count " + _nrec);
        long p = 25;
        for (int i = 0; i < _nrec; i++)
        {
            int r = _d[p];
            // Only ids 0 to 5 are accepted. A repeated id overwrites the earlier locator's values.
            if (r > 5) throw new DwgUnsupportedException("AC1015: unknown section-locator record " + r);
            _recPresent[r] = true;
            _recSeek[r] = Le.U32(_d, p + 1);
            _recSize[r] = Le.U32(_d, p + 5);
            p += 9;
        }
        // `fhEnd` is 25 + 9 × `_nrec`, the position of the file header CRC.
        long fhEnd = p;
        // The record count selects the checksum seed.
        ushort[] seeds = { 0, 0, 0, 0xA598, 0x8101, 0x3CC4, 0x8461 };
        var seed = seeds[_nrec];
        if ((ushort)(Crc16.Compute(_d, 0, fhEnd, 0) ^ seed) != Le.U16(_d, fhEnd))
            throw new DwgUnsupportedException("AC1015: file header CRC mismatch");
        if (!Util.Eq(_d, fhEnd + 2, FhEnd, 0, 16))
            throw new DwgUnsupportedException("AC1015: file header end sentinel missing");
        // The length is 25 + 9n + 2 + 16, which equals 97 only for n = 6. With three locators the
        // length would be 70, so only six-locator file headers open.
        _fhLen = fhEnd + 2 + 16;
        if (_fhLen != 97L)
            throw new DwgUnsupportedException("AC1015: unexpected file header length " + _fhLen);
        Add(Kind.FileHeader, NFileHeader, 0, _fhLen);

        // --- each located section
        if (!_recPresent[0] || !_recPresent[1] || !_recPresent[2])
            throw new DwgUnsupportedException("AC1015: missing header/classes/object-map locator");
        // ParseHeader must run before the region is added because it validates the section and
        // fills `_hsStart`, `_hsEnd` and the seed.
        ParseHeader();
        Add(Kind.Header, NHeader, _recSeek[0], _recSize[0]);
        Add(Kind.Classes, NClasses, _recSeek[1], _recSize[1]);
        // Zero-size sections get no region, so whatever bytes lie at their position end up inside
        // a gap.
        if (_recPresent[3] && _recSize[3] > 0)
            Add(Kind.Rec3, NFree, _recSeek[3], _recSize[3]);
        if (_recPresent[4] && _recSize[4] > 0)
            Add(Kind.Template, NTemplate, _recSeek[4], _recSize[4]);
        if (_recPresent[5] && _recSize[5] > 0)
            Add(Kind.Aux, NAux, _recSeek[5], _recSize[5]);

        // --- preview: the image seeker leads to a 16-byte sentinel, the u32
        //     size at +16 and an end sentinel; a present preview must
        //     validate end to end.
        if (_imageSeeker > 0)
        {
            // At least 40 bytes must remain from the seeker onward. The full length is 20 + body +
            // 16, for example 20 + 100 + 16 = 136 bytes for a 100-byte body.
            if (_imageSeeker + 40 > _d.Length || !Util.Eq(_d, _imageSeeker, PreviewStart, 0, 16))
                throw new DwgUnsupportedException("AC1015: image seeker does not point at the preview sentinel");
            long body = Le.U32(_d, _imageSeeker + 16);
            long length = 20 + body + 16;
            if (_imageSeeker + length > _d.Length || !Util.Eq(_d, _imageSeeker + length - 16, PreviewEnd, 0, 16))
                throw new DwgUnsupportedException("AC1015: preview end sentinel missing");
            Add(Kind.Preview, NPreview, _imageSeeker, length);
        }

        // --- handle map: each handle's record offset.
        var hMap =
         HandleMapCodec.Parse(_d, _recSeek[2], _recSize[2], out _objMapSections);
        // The object map region spans exactly its locator, and the objects region later ends where
        // it starts.
        Add(Kind.ObjMap, NHandles, _recSeek[2], _recSize[2]);

        // --- second header: at or shortly after the end of the object map.
        long sh16 = FindSecond(_recSeek[2] + _recSize[2]);
        if (sh16 < 0) throw new DwgUnsupportedException("AC1015: second file header not found after the object map");
        long shBody = Le.U32(_d, sh16 + 16);
        // The body size counts itself, so the section is the 16-byte sentinel, the body, and the
        // 16-byte end sentinel.
        long shLen = 16 + shBody + 16;
        if (sh16 + shLen > _d.Length || !Util.Eq(_d, sh16 + shLen - 16, SecondEnd, 0, 16))
            throw new DwgUnsupportedException("AC1015: second header end sentinel missing");
        Add(Kind.SecondHeader, NSecond, sh16, shLen);
        // ParseSecond needs the seed already read by ParseHeader to cross-check the HANDSEED
        // entry.
        ParseSecond(sh16, shBody);
        // --- object region: from the lowest record offset in the map up to
        //     the start of the object map.
        long objStart = long.MaxValue; foreach (var o in hMap.Values) if (o < objStart) objStart = o;
        // The map is checked for emptiness before `objStart` is used, so `long.MaxValue` never
        // reaches the object stream.
        if (hMap.Count == 0) throw new DwgUnsupportedException("AC1015: empty object map");
        long objEnd = _recSeek[2];
        _objs = new LegacyObjectStream(_d, objStart,
            objEnd, hMap);

        // --- region map: every non-overlapping region must tile the file
        //     exactly; gaps are kept byte for byte, overlaps refused.
        Add(
         Kind.Objects, NObjects, objStart, objEnd - objStart);
        // After sorting, any space before a region becomes a gap. For example, regions [0,97) and
        // [120,200) yield gap@97 with length 23; an overlap is refused instead.
        _segs.Sort((a, b) => a.Start.CompareTo(b.Start));
        var segs = new List<Ac15Container.Seg>();
        long cu = 0;
        foreach (var sg in _segs)
        {
            if (sg.Start < cu) throw new DwgUnsupportedException("AC1015: regions overlap at " + sg.Start + " (" + sg.Name + ")");
            if (sg.Start > cu) segs.Add(new Ac15Container.Seg { K = Kind.Gap, Start = cu, Len = sg.Start - cu,
                                  Name = "gap@" + cu });
            segs.Add(sg);
            cu = sg.Start + sg.Len;
        }
        if (cu < _d.Length) segs.Add(new Ac15Container.Seg { K = Kind.Gap, Start = cu, Len = _d.Length - cu,
                              Name = "gap@" + cu });
        // The running end must not pass the file length. Trailing bytes after the last region
        // become a final gap.
        if (cu > _d.Length) throw new DwgUnsupportedException("AC1015: a region extends past the end of the file");
        _segs.Clear(); _segs.AddRange(segs);

        // The file header, preview and second header are left out of `SectionNames` because
        // SelfCheck compares them by structure rather than byte for byte.
        var names = new List<string>();
        foreach (var sg in _segs)
            if (sg.K != Kind.Gap && sg.K != Kind.FileHeader && sg.K != Kind.Preview && sg.K != Kind.SecondHeader)
                names.Add(sg.Name);
        SectionNames = names;
        // Whether the AuxHeader copy of HANDSEED matches the header's: the
        // seed as a 32-bit value, or all ones when it does not fit.
        _auxSeedOk = false;
        // The AuxHeader copy is only checked when the section is long enough to hold the u32 at
        // `AuxHandSeedOffset`.
        if (_recPresent[5] && _recSize[5] >= AuxHandSeedOffset + 4)
        {
            long aux = Le.U32(_d, _recSeek[5] + AuxHandSeedOffset);
            _auxSeedOk = _seed0 < 0x7FFFFFFF ? aux == (long)_seed0 : aux == 0xFFFFFFFFL;
        }
        // This snapshot of the handles at open supplies the original count for the free-space
        // patch in Save.
        _origHandles = new HashSet<ulong>(_objs.Handles);
    }

    // --- section framing ---------------------------------------------------

    private void Add(Kind k, string name, long start, long len)
    {
        // Each region must lie entirely inside the image; negative starts or lengths are refused.
        if (start < 0 || len < 0 || start + len > _d.Length)
            throw new DwgUnsupportedException("AC1015: region " + name + " outside the file");
        _segs.Add(new Seg { K = k, Start = start, Len = len, Name = name });
    }

    private long FindSecond(long from)
    {
        // An exact hit at the start position is taken first. Otherwise the first sentinel found
        // within 4096 bytes wins, and -1 means none was found.
        if (from + 16 <= _d.Length && Util.Eq(_d, from, SecondStart, 0, 16)) return from;
        for (long a = from; a + 16 <= _d.Length && a < from + 4096; a++)
            if (Util.Eq(_d, a, SecondStart, 0, 16)) return a;
        return -1;
    }

    private void ParseHeader()
    {
        long start = _recSeek[0], size = _recSize[0];
        // 38 bytes is the smallest possible section: 16 + 4 + 2 + 16 with an empty data body.
        if (size < 38 || start + size > _d.Length)
            throw new DwgUnsupportedException("AC1015: header section out of range");
        if (!Util.Eq(_d, start, HeaderStart, 0, 16))
            throw new DwgUnsupportedException("AC1015: header start sentinel missing");
        long body = Le.U32(_d, start + 16);
        // The data length must fit the locator exactly. For example, a 200-byte section needs a
        // data length of 162.
        if (20 + body + 2 + 16 != size)
            throw new DwgUnsupportedException("AC1015: header size field disagrees with locator");
        if (Crc16.Compute(_d, start + 16, 4 + body, 0xC0C1) != Le.U16(_d, start + 20 + body))
            throw new DwgUnsupportedException("AC1015: header CRC mismatch");
        if (!Util.Eq(_d, start + size - 16, HeaderEnd, 0, 16))
            throw new DwgUnsupportedException("AC1015: header end sentinel missing");
        // The scanner reads a copy of the section from offset 0, so the HANDSEED bit range it
        // reports is relative to the section start.
        byte[] section = Util.Slice(_d, start, size);
        var scanner = new HeaderHandSeedScanner(ACadVersion.AC1015,
            DwgStreamReaderBase.GetStreamHandler(ACadVersion.AC1015, new MemoryStream(section), null, false),
            new CadHeader());
        try
        {
            scanner.Scan(0, out _hsStart, out _hsEnd, out _seed0, out long _, out long _);
        }
        catch (Exception ex) when (!(ex is DwgUnsupportedException))
        {
            throw new DwgUnsupportedException("AC1015: header variables could not be scanned for HANDSEED: " + ex.Message);
        }
        // `_seed0` keeps the value read at open; `_seed` is the one HandSeed may change.
        _seed = _seed0;
    }

    private void ParseSecond(long sh, long size)
    {
        // Data begins after the 16-byte sentinel and the u32 size. Every recorded position from
        // here on is a bit offset in `_d`.
        long bit0 = (sh + 20) * 8;
        _shStart = sh;
        _shSize = size;
        var r = new BitReader(_d, bit0);
        _shDataBit0 = bit0;
        _shLocS = r.Pos;
        uint loc = r.Bl();
        _shLocE = r.Pos;
        // The location field must equal the section's own byte offset, which is why BuildSecond
        // rewrites it whenever the section moves.
        if (loc != sh)
            throw new DwgUnsupportedException("AC1015: second header location field (" + loc + ") disagrees with its position (" + sh + ")");
        r.Pos += 148;
        for (int k = 0; k < 4; k++)
        {
            // Exactly four records must follow, numbered 0 to 3 in order. Each BL field's start
            // and end bits are kept for patching.
            if (r.Rc() != k) throw new DwgUnsupportedException("AC1015: second header record order unexpected");
            long addrS = r.Pos;
            _shRecAddr[k] = r.Bl();
            long addrE = r.Pos;
            long sizeS = r.Pos;
            _shRecSize[k] = r.Bl();
            long sizeE = r.Pos;
            _shRec[k] = new[] { addrS, addrE, sizeS, sizeE };
        }
        r.Pos += 40;
        // A 2-bit code selects the count width: 1 means one byte, 0 means two bytes little-endian,
        // and any other code is refused.
        int code = (int)r.Bits(2);
        int count;
        if (code == 1) count = r.Rc();
        else if (code == 0) count = r.Rc() | r.Rc() << 8;
        else throw new DwgUnsupportedException("AC1015: second header handle count code");
        if (count < 1 || count > 64)
            throw new DwgUnsupportedException("AC1015: second header handle count " + count);
        for (int n = 0; n < count; n++)
        {
            long entry = r.Pos;
            int len = r.Rc();
            int id = r.Rc();
            ulong value = 0;
            // Entry values are read most significant byte first.
            for (int t = 0; t < len; t++) value = value << 8 | (uint)r.Rc();
            if (n == 0)
            {
                // The first entry must be HANDSEED with id 0, be at most 8 bytes long, and equal
                // the header's seed.
                if (id != 0 || len > 8) throw new DwgUnsupportedException("AC1015: second header HANDSEED entry unexpected");
                _shSeedS = entry;
                _shSeedE = r.Pos;
                if (value != _seed0)
                    throw new DwgUnsupportedException("AC1015: second header HANDSEED (" + value.ToString("X") + ") differs from header HANDSEED (" + _seed0.ToString("X") + ")");
            }
        }
        _shDataEndBit = r.Pos;
        long endByte = (r.Pos + 7) / 8;
        long limit = sh + 16 + size;
        // The CRC sits at the first whole byte after the data and covers the size field through
        // the data, with seed 0xC0C1.
        if (endByte + 2 > limit) throw new DwgUnsupportedException("AC1015: second header too short");
        if (Crc16.Compute(_d, sh + 16, endByte - (sh + 16), 0xC0C1) != Le.U16(_d, endByte))
            throw new DwgUnsupportedException("AC1015: second header CRC mismatch");
        for (int k = 0; k < 4; k++)
        {
            // Present records must repeat the file header locator exactly, and absent ones must be
            // zero.
            bool differs = _recPresent[k]
                ? _shRecAddr[k] != _recSeek[k] || _shRecSize[k] != _recSize[k]
                : _shRecAddr[k] != 0 || _shRecSize[k] != 0;
            if (differs) throw new DwgUnsupportedException("AC1015: second header record " + k + " disagrees with the file header");
        }
    }

    /// <summary>One region of the file.</summary>
    private sealed class Seg
    {
        public Kind K;
        /// <summary>
        /// Start and Len are byte offsets and lengths within the file image.
        /// </summary>
        public long Start, Len;
        public string Name = "";
    }

    /// <summary>
    /// Rec3 is the free-space section named `NFree`; Gap holds the raw bytes between located
    /// regions.
    /// </summary>
    private enum Kind { FileHeader, Aux, Preview, Header, Classes, Rec3, Template,
                        Objects, ObjMap, SecondHeader, Gap }

    private readonly byte[] _d, _src;
    private readonly List<Seg> _segs = new List<Seg>();
    private readonly LegacyObjectStream _objs;
    /// <summary>
    /// These arrays are indexed by locator id. Only ids 0 to 5 are ever set.
    /// </summary>
    private readonly long[] _recSeek = new long[8], _recSize = new long[8];
    private readonly bool[] _recPresent = new bool[8];
    private readonly int _nrec;
    private readonly long _imageSeeker;
    private readonly int _objMapSections;
    /// <summary>
    /// `_seed0` is the HANDSEED read at open; `_seed` is the current value.
    /// </summary>
    private ulong _seed, _seed0;
    /// <summary>
    /// This is the HANDSEED field's bit range, relative to the start of the header section.
    /// </summary>
    private long _hsStart, _hsEnd;
    private bool _seedChanged;
    private long _fhLen;
    private readonly HashSet<ulong> _origHandles;
    private readonly bool _auxSeedOk;
    /// <summary>
    /// These are the bit positions of the second header's patchable fields in `_d`, plus the
    /// section's byte start and size-field value.
    /// </summary>
    private long _shLocS, _shLocE, _shDataBit0, _shDataEndBit, _shStart, _shSize;
    /// <summary>
    /// Per record there are four bit positions: address start, address end, size start and size
    /// end.
    /// </summary>
    private readonly long[][] _shRec = new long[4][];
    /// <summary>
    /// This is the HANDSEED entry's bit range in the second header; it is -1 until ParseSecond sets
    /// it.
    /// </summary>
    private long _shSeedS = -1, _shSeedE = -1;
    private uint[] _shRecAddr = new uint[4], _shRecSize = new uint[4];
    #endregion
}
