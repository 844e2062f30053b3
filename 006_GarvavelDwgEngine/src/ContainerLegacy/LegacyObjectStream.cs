using System;
using System.Collections.Generic;
using System.IO;
namespace Garvavel.DwgEngine.ContainerLegacy {
    // The AC1015/AC1018 object region: size-framed records back to back,
    // addressed by absolute file offset.
    internal sealed class LegacyObjectStream : IObjectStream {
        public readonly byte[] Source;
        public long RegionStart { get; }
        public long RegionEnd { get; }
        /// <summary>
        /// Off is an absolute file offset and stays the source's even after a replacement.
        /// OrigTotal is the source footprint, which gaps and layout are measured from. Total is the
        /// length of the bytes FramedBytes returns now. Added entries have no Off.
        /// </summary>
        private sealed class Entry {
            public long Off; public int Total; public int OrigTotal;
            public byte[] Replaced; public bool IsNew;
        }
        readonly SortedDictionary<ulong, Entry> _e = new SortedDictionary<ulong, Entry>();
        readonly HashSet<ulong> _dirty = new HashSet<ulong>();
        // Every record is checked against the region bounds and its CRC at read
        // time, so a record the reader will later decode is one whose framing
        // is known to hold.
        public LegacyObjectStream(byte[] source, long regionStart, long regionEnd,
            IDictionary<ulong, long> offsets) {
            Source = source; RegionStart = regionStart; RegionEnd = regionEnd;
            foreach (var kv in offsets) {
                long off = kv.Value;
                // The 4 bytes are the least a record can occupy within the region, so a smaller
                // tail cannot hold one.
                if (off < regionStart || off + 4 > regionEnd) throw new DwgUnsupportedException(
                    "object " + kv.Key.ToString("X") + " offset " + off + " outside the object region");
                int dataSize; int dsOff;
                if (!ModularShort.TryRead(source, off, regionEnd, out dataSize, out dsOff))
                    throw new DwgUnsupportedException("object " + kv.Key.ToString("X") + ": bad size prefix");
                // Example: a 2-byte size prefix with dataSize 100 gives total 2 + 100 + 2 = 104.
                // It is kept in a long so a large prefix cannot overflow before the bounds check.
                long total = dsOff + (long)dataSize + 2;   // data + the 2 trailing CRC bytes
                if (off + total > regionEnd) throw new DwgUnsupportedException("object " + kv.Key.ToString("X") + " runs past the region");
                // The CRC covers the size prefix and the data, seeded with 0xC0C1, and is stored
                // little-endian right after the data. Frame follows the same rule, so a replaced
                // record reads back under this check.
                ushort c1 = Crc16.Compute(source, off, dsOff + dataSize, 0xC0C1);
                ushort c2 = (ushort)(source[off + dsOff + dataSize] | source[off + dsOff + dataSize + 1] << 8);
                if (c1 != c2) throw new DwgUnsupportedException(
                    "object " + kv.Key.ToString("X") + ": CRC mismatch");
                _e[kv.Key] = new Entry { Off = off, Total = (int)total, OrigTotal = (int)total };
            }
            // No two records may share bytes.
            long prevEnd = long.MinValue;
            // The offsets arrive keyed by handle, so they are put into offset order here. Touching
            // records are allowed; only a start before the previous record's end is rejected.
            foreach (var e in _e.Values.OrderBy2(x => x.Off)) {
                if (e.Off < prevEnd) throw new DwgUnsupportedException(
                    "overlapping objects at " + e.Off);
                prevEnd = e.Off + e.Total;
            }
        }
        public int Count { get { return _e.Count; } }
        public long OffsetOf(ulong handle) { return _e[handle].Off; }
        public int SourceTotal(ulong handle) { return _e[handle].OrigTotal; }
        // Existing records in offset order.
        public List<ulong> HandlesByOffset() {
            var list = new List<KeyValuePair<ulong, Entry>>();
            foreach (var kv in _e) if (!kv.Value.IsNew) list.Add(kv);
            // Added entries are left out because their Off is 0 and does not refer to the source.
            list.Sort((a, b) => a.Value.Off.CompareTo(b.Value.Off));
            var hs = new List<ulong>(list.Count);
            foreach (var kv in list) hs.Add(kv.Key);
            return hs;
        }
        public bool IsAdded(ulong handle) { Entry en; return _e.TryGetValue(handle, out en) && en.IsNew; }
        public bool Contains(ulong handle) { return _e.ContainsKey(handle); }
        // Every byte of the region not claimed by an existing record, in order:
        // the slack gaps and the region tail.
        public byte[] GapBytes() {
            var m = new MemoryStream();
            long pos = RegionStart;
            foreach (var h in HandlesByOffset()) {
                var en = _e[h];
                if (en.Off > pos) m.Write(Source, (int)pos, (int)(en.Off - pos));
                // A replacement may be longer or shorter than its slot. Using OrigTotal keeps the
                // gap bytes the same as the source, so the result compares equal after an edit.
                pos = en.Off + en.OrigTotal;   // replacements reuse the original slot footprint
            }
            if (pos < RegionEnd) m.Write(Source, (int)pos, (int)(RegionEnd - pos));
            return m.ToArray();
        }
        public byte[] FramedNow(ulong handle) {
            var en = _e[handle];
            // This is the same as FramedBytes. LegacySelfCheck calls it to get the expected
            // framing for a planned record.
            return en.Replaced ?? Util.Slice(Source, en.Off, en.Total);
        }
        public IEnumerable<ulong> Handles { get { return _e.Keys; } }
        public IReadOnlyCollection<ulong> Dirty { get { return _dirty; } }
        public bool HasEdits { get { return _dirty.Count > 0; } }
        public byte[] FramedBytes(ulong handle) {
            var en = _e[handle];
            // replacement framed (size + data + CRC); otherwise the stored slice.
            return en.Replaced ?? Util.Slice(Source, en.Off, en.Total);
        }
        public bool TryGet(ulong handle, out ObjectRecord record) {
            record = null;
            Entry en;
            if (!_e.TryGetValue(handle, out en)) return false;
            var buf = en.Replaced ?? Source;
            // A replacement buffer holds only this record, so reading starts at 0. Otherwise
            // reading starts at the record's absolute offset in Source.
            long start = en.Replaced != null ? 0 : en.Off;
            long lim = start + en.Total;
            // The result is not checked. Every stored frame was either checked at load or built by
            // Frame.
            int dataSize; int dsOff; ModularShort.TryRead(buf, start, lim, out dataSize, out dsOff);
            record = new ObjectRecord {
                Handle = handle, Data = Util.Slice(buf, start + dsOff, dataSize),
                HandleStreamBits = 0,
            };
            return true;
        }
        public void Replace(ObjectRecord record) {
            Entry en;
            if (!_e.TryGetValue(record.Handle, out en))
                throw new InvalidOperationException("Replace: unknown handle " + record.Handle.ToString("X"));
            var framed = Frame(record.Data);
            // Replacing the same handle again overwrites the earlier staged bytes. Off and
            // OrigTotal are not changed.
            en.Replaced = framed; en.Total = framed.Length; _dirty.Add(record.Handle);
        }
        public void Add(ObjectRecord record) {
            if (_e.ContainsKey(record.Handle)) throw new InvalidOperationException(
                "Add: handle exists " + record.Handle.ToString("X"));
            var framed = Frame(record.Data);
            _e[record.Handle] = new Entry { Replaced = framed, Total = framed.Length, IsNew = true };
            _dirty.Add(record.Handle);
        }
        static byte[] Frame(byte[] data) {
            // The extra 8 bytes leave room for the size prefix and the CRC, so the stream does not
            // have to grow.
            var ms = new MemoryStream(data.Length + 8);
            ModularShort.Write(ms, data.Length);
            ms.Write(data, 0, data.Length);
            var body = ms.ToArray();
            // body is the size prefix plus the data, which is the same span the constructor
            // checks. The CRC is then written low byte first.
            ushort crc = Crc16.Compute(body, 0, body.Length, 0xC0C1);
            ms.WriteByte((byte)crc); ms.WriteByte((byte)(crc >> 8));
            return ms.ToArray();
        }
        // Existing records in offset order with the source's gaps between them,
        // then the region tail, then the added records. Offsets relative to the
        // emitted region come back in relOffsets. With byHandle the records
        // are laid out by ascending handle instead.
        public byte[] EmitRegion(out SortedDictionary<ulong, long> relOffsets, bool byHandle = false) {
            relOffsets = new SortedDictionary<ulong, long>();
            if (byHandle) return EmitRegionByHandle(relOffsets);
            var m = new MemoryStream((int)(RegionEnd - RegionStart) + 1024);
            long pos = RegionStart;
            foreach (var kv in _e.OrderBy2(x => x.Value.Off)) {
                var en = kv.Value; if (en.IsNew) continue;
                if (en.Off > pos) m.Write(Source, (int)pos, (int)(en.Off - pos));
                // Offsets are relative to the start of the emitted region. A replaced record
                // shifts every later record by its change in length.
                relOffsets[kv.Key] = m.Length;
                if (en.Replaced != null) m.Write(en.Replaced, 0, en.Replaced.Length);
                else m.Write(Source, (int)en.Off, en.Total);
                pos = en.Off + en.OrigTotal;
            }
            // Added records come after the tail, so every existing record and gap keeps its
            // relative order.
            if (pos < RegionEnd) m.Write(Source, (int)pos, (int)(RegionEnd - pos));
            // _e is a SortedDictionary, so added records come out in ascending handle order.
            foreach (var kv in _e) if (kv.Value.IsNew) {
                relOffsets[kv.Key] = m.Length;
                m.Write(kv.Value.Replaced, 0, kv.Value.Replaced.Length);
            }
            return m.ToArray();
        }
        byte[] EmitRegionByHandle(SortedDictionary<ulong, long> relOffsets) {
            var m = new MemoryStream((int)(RegionEnd - RegionStart) + 1024);
            // Added and existing records are mixed here in handle order. The gaps are written
            // after all of them, so a gap no longer sits next to the record it followed in the
            // source.
            foreach (var kv in _e) {
                var en = kv.Value;
                relOffsets[kv.Key] = m.Length;
                if (en.Replaced != null) m.Write(en.Replaced, 0, en.Replaced.Length);
                else m.Write(Source, (int)en.Off, en.Total);
            }
            // The gaps between the source's records and the region tail follow
            // the records, in their original order and verbatim.
            long pos = RegionStart;
            foreach (var kv in _e.OrderBy2(x => x.Value.Off)) {
                var en = kv.Value; if (en.IsNew) continue;
                if (en.Off > pos) m.Write(Source, (int)pos, (int)(en.Off - pos));
                pos = en.Off + en.OrigTotal;
            }
            if (pos < RegionEnd) m.Write(Source, (int)pos, (int)(RegionEnd - pos));
            return m.ToArray();
        }
    }
    // Updates the ObjFreeSpace section for added objects: the object count
    // stored at offset 4 follows the new count; the field at offset 16 must be 0.
    internal static class ObjFreeSpace {
        public const uint NoCount = 0xFFFF0000;

        public static byte[] ForAdds(byte[] sec, long origCount, long newCount) {
            // The section is returned unchanged when nothing was added. It is not length-checked
            // in that case.
            if (origCount == newCount) return sec;
            // 53 bytes is the shortest section this code accepts. Anything shorter is refused
            // rather than edited.
            if (sec.Length < 53) throw new DwgUnsupportedException(
                "ObjFreeSpace: section is " + sec.Length + " bytes, layout not understood; cannot add objects");
            var o = (byte[])sec.Clone();
            if (Le.U32(o, 16) != 0) throw new DwgUnsupportedException(
                "ObjFreeSpace: objects-offset field is not 0, layout not understood; cannot add objects");
            uint count = Le.U32(o, 4);
            // The section is already cloned here, so the caller always gets a copy once objects
            // were added.
            if (count == NoCount) return o;   // "unknown" sigil: nothing dependent to update
            if (count != origCount) throw new DwgUnsupportedException(
                "ObjFreeSpace: count field " + count + " is neither the 0xFFFF0000 constant nor the object count " +
                origCount + "; cannot add objects");
            Le.W32(o, 4, (uint)newCount);
            return o;
        }
    }

    // Self-checks for the legacy branch. Every one throws DwgUnsupportedException
    // on a mismatch.
    internal static class LegacySelfCheck {
        // The records of the output relative to the source must be: byte-identical
        // for every record that was not replaced, exactly the planned framing for
        // every record that was, and the original bytes everywhere outside records.
        public static void Objects(string tag, LegacyObjectStream plan, LegacyObjectStream src, LegacyObjectStream outS) {
            int added = 0;
            // An added handle must be new to the source; otherwise the count check below would be
            // comparing the wrong things.
            foreach (ulong h in plan.Handles) if (plan.IsAdded(h)) { added++; if (src.Contains(h))
                throw new DwgUnsupportedException(tag + ": added handle " + h.ToString("X") + " exists in the source"); }
            if (outS.Count != src.Count + added) throw new DwgUnsupportedException(
                tag + ": handle count " + outS.Count + " differs from source " + src.Count + " plus " + added + " added");
            var dirty = new HashSet<ulong>(plan.Dirty);
            foreach (ulong h in outS.Handles) {
                // outS is the re-read output, so SourceTotal and OffsetOf describe the output
                // file's own records.
                int total = outS.SourceTotal(h); long off = outS.OffsetOf(h);
                if (dirty.Contains(h)) {
                    var expected = plan.FramedNow(h);    // replacement, size + data + CRC
                    // Both length and content are compared, so a prefix match does not pass.
                    if (expected.Length != total || !Util.Eq(expected, 0, outS.Source, off, total)) {
                        throw new DwgUnsupportedException(tag + ": edited record " + h.ToString("X") + " differs from the plan");
                    }
                } else {
                    if (!src.Contains(h)) throw new DwgUnsupportedException(
                        tag + ": record " + h.ToString("X") + " is neither in the source nor planned");
                    if (src.SourceTotal(h) != total || !Util.Eq(src.Source, src.OffsetOf(h), outS.Source, off, total)) {
                        throw new DwgUnsupportedException(tag + ": unedited record " + h.ToString("X") + " differs from the source bytes");
                    }
                }
            }
            // With the count check this proves that the output handles are exactly the source
            // handles plus the added ones.
            foreach (ulong h in src.Handles) if (!outS.Contains(h))
                throw new DwgUnsupportedException(tag + ": record " + h.ToString("X") + " was lost");
            // Slack gaps and the region tail must come back verbatim.
            var g1 = src.GapBytes(); var g2 = outS.GapBytes();
            if (g1.Length != g2.Length || !Util.Eq(g1, 0, g2, 0, g1.Length))
                throw new DwgUnsupportedException(tag + ": bytes between records differ from the source");
        }
        // The header section against the source. Returns the number of bits
        // the HANDSEED field grew by.
        public static long HeaderSplice(string tag, byte[] src, long sBase, long sHsS,
                long sHsE, byte[] got, long gBase, long gHsS, long gHsE, int firstDataBit,
                bool seedPlanned, ulong plannedSeed) {
            // The recorded header size must have moved by exactly the HANDSEED
            // change in the bit stream.
            long sHsLen = sHsE - sHsS, gHsLen = gHsE - gHsS;
            long sFlen = Le.U32(src, sBase + 16), gFlen = Le.U32(got, gBase + 16);
            // The bound covers the 16-byte start sentinel, the 4-byte size, the data, the 2-byte
            // CRC and the 16-byte end sentinel.
            if (gBase + 16 + 4 + gFlen + 2 + 16 > got.Length) throw new DwgUnsupportedException(
                tag + ": header size field exceeds the output");
            if (!Util.Eq(src, sBase, got, gBase, 16)) throw new DwgUnsupportedException(tag + ": header start sentinel differs from the source");
            if (gHsS != sHsS) throw new DwgUnsupportedException(
                tag + ": HANDSEED starts at bit " + gHsS + ", the source has it at " + sHsS);
            HandSeedSpan(tag + ": header", src, sBase * 8 + sHsS, sHsLen, got, gBase * 8 + gHsS, gHsLen,
                seedPlanned, plannedSeed);
            long grown = gHsLen - sHsLen;
            // Example: a seed that needs one more byte grows HANDSEED by 8 bits, so the size field
            // must be larger by exactly 1. Growth that is not a whole number of bytes is refused.
            if (grown % 8 != 0 || gFlen * 8 != sFlen * 8 + grown) throw new DwgUnsupportedException(
                tag + ": header size " + gFlen + " does not follow the HANDSEED length change from " + sFlen);
            // The bits from firstDataBit up to HANDSEED are the source's.
            if (!Util.BitsEq(src, sBase * 8 + firstDataBit, got, gBase * 8 + firstDataBit, sHsS - firstDataBit))
                throw new DwgUnsupportedException(tag + ": header differs from the source before HANDSEED");
            // 20 is the 16-byte sentinel plus the 4-byte size field. The bits after HANDSEED up to
            // the end of the data must match in count and content.
            long sTail = (20 + sFlen) * 8 - sHsE, gTail = (20 + gFlen) * 8 - gHsE;
            if (sTail != gTail || !Util.BitsEq(src, sBase * 8 + sHsE, got, gBase * 8 + gHsE, sTail))
                throw new DwgUnsupportedException(tag + ": header differs from the source after HANDSEED");
            // The CRC covers the size field and the data, and is stored little-endian after them.
            if (Crc16.Compute(got, gBase + 16, 4 + gFlen, 0xC0C1)
                    != Le.U16(got, gBase + 20 + gFlen)) throw new DwgUnsupportedException(
                tag + ": header CRC does not verify");
            if (!Util.Eq(src, sBase + 20 + sFlen + 2, got, gBase + 20 + gFlen + 2, 16))
                throw new DwgUnsupportedException(tag + ": header end sentinel differs from the source");
            return grown;
        }
        // Without a planned seed the HANDSEED bits must be the source's; with
        // one they must be its canonical encoding: the source's code and the
        // byte count in one byte, then the seed's bytes, most significant first.
        public static void HandSeedSpan(string tag, byte[] src, long sBit, long sLen,
                byte[] got, long gBit, long gLen, bool seedPlanned, ulong plannedSeed) {
            // At least 8 bits are needed for the 4-bit code and the 4-bit byte count.
            if (sLen < 8) throw new DwgUnsupportedException(
                tag + " HANDSEED span is shorter than its code and counter");
            if (!seedPlanned) {
                if (gLen != sLen || !Util.BitsEq(src, sBit, got, gBit, sLen))
                    throw new DwgUnsupportedException(tag + " HANDSEED bits differ from the source although no new seed was planned");
                return;
            }
            // The code is the top 4 bits of the span's first byte, read most significant bit
            // first.
            int code = (int)(ReadBits(src, sBit, 4) >> 0 & 0xF);
            int n = 0;
            // n is the number of significant bytes. Example: 0x1234 gives n = 2 and the encoding
            // code<<4|2, 0x12, 0x34. A seed of 0 gives n = 0 and only the one byte.
            for (ulong v = plannedSeed; v != 0; v >>= 8) n++;
            var enc = new byte[1 + n];
            enc[0] = (byte)((code << 4) | n);
            for (int i = 0; i < n; i++) enc[1 + i] = (byte)(plannedSeed >> (8 * (n - 1 - i)));
            if (gLen != enc.Length * 8 || !Util.BitsEq(enc, 0, got, gBit, gLen))
                throw new DwgUnsupportedException(tag + " HANDSEED is not the canonical encoding of the planned seed " +
                    plannedSeed.ToString("X") + " with the source's code " + code);
        }
        // The second header's HANDSEED entry: a byte count, a zero byte, then
        // the seed's bytes (at least one), most significant first.
        public static void SecondHandSeedEntry(string tag, byte[] src, long sBit, long sLen,
                byte[] got, long gBit, long gLen, bool seedPlanned, ulong plannedSeed) {
            if (!seedPlanned) {
                if (gLen != sLen || !Util.BitsEq(src, sBit, got, gBit, sLen))
                    throw new DwgUnsupportedException(tag + ": second header HANDSEED entry differs from the source although no new seed was planned");
                return;
            }
            int n = 0;
            for (ulong v = plannedSeed; v != 0; v >>= 8) n++;
            // Unlike HANDSEED in the first header, a seed of 0 is still written with one data
            // byte: 01 00 00.
            if (n == 0) n = 1;
            var enc = new byte[2 + n];
            enc[0] = (byte)n; enc[1] = 0;
            for (int i = 0; i < n; i++) enc[2 + i] = (byte)(plannedSeed >> (8 * (n - 1 - i)));
            if (gLen != enc.Length * 8 || !Util.BitsEq(enc, 0, got, gBit, gLen))
                throw new DwgUnsupportedException(tag + ": second header HANDSEED entry is not the canonical entry of the planned seed " + plannedSeed.ToString("X"));
        }
        public static ulong ReadBits(byte[] d, long bit, int n) {
            if (bit < 0 || n < 0 || n > 64 || bit + n > 8L * d.Length)
                throw new DwgUnsupportedException("bit range " + bit + "+" + n + " lies outside the data");
            ulong v = 0; int left = n;
            // Bits are taken most significant bit first within each byte. At most 64 bits fit in a
            // ulong.
            while (left-- > 0) { v = v << 1 | (uint)(d[bit >> 3] >> 7 - (int)(bit & 7) & 1); bit++; }
            return v;
        }
        // The AuxHeader section must be the source's bytes except the 4-byte
        // seed copy at seedOffset, which holds the planned seed (0xFFFFFFFF
        // from 0x7FFFFFFF up) when the seed changed.
        public static void Aux(string tag, byte[] src, long sOff, long sLen, byte[] got, long gOff, long gLen,
                bool seedChanged, ulong seed, int seedOffset) {
            if (sLen != gLen) throw new DwgUnsupportedException(
                tag + ": AuxHeader length " + gLen + " differs from the source " + sLen);
            for (long i = 0; i < sLen; i++) {
                if (i >= seedOffset && i < seedOffset + 4) continue;
                if (src[sOff + i] != got[gOff + i]) throw new DwgUnsupportedException(
                    tag + ": AuxHeader byte " + i + " differs from the source");
            }
            // If the section is too short to hold the seed copy, the byte loop has already
            // compared every byte.
            if (sLen < seedOffset + 4) return;
            // Seeds from 0x7FFFFFFF up do not fit the copy and are stored as 0xFFFFFFFF.
            uint expect = seedChanged ? (seed < 0x7FFFFFFFUL ? (uint)seed : uint.MaxValue) : Le.U32(src, sOff + seedOffset);
            if (Le.U32(got, gOff + seedOffset) != expect) throw new DwgUnsupportedException(
                tag + ": AuxHeader HANDSEED copy is " + Le.U32(got, gOff + seedOffset).ToString("X") +
                ", planned " + expect.ToString("X"));
        }
        // The preview section must be the source's bytes except each image's
        // 4-byte start, which moves by delta along with the section.
        public static void Preview(string tag, byte[] src, long sOff, long sLen,
                byte[] got, long gOff, long gLen, long delta, bool ac21) {
            if (sLen != gLen) throw new DwgUnsupportedException(
                tag + ": preview length " + gLen + " differs from the source " + sLen);
            if (sLen < 21) throw new DwgUnsupportedException(tag + ": preview too short");
            // The image count is the byte at offset 20. Each image entry is 9 bytes starting at
            // 21, and its 4-byte start is at entry + 1, followed by the 4-byte length.
            int count = src[sOff + 20];
            if (21 + count * 9 > sLen) throw new DwgUnsupportedException(
                tag + ": preview image count exceeds the section");
            var covered = new bool[sLen];
            for (int i = 0; i < count; i++) {
                long o = 21 + i * 9 + 1;
                for (int k = 0; k < 4; k++) covered[o + k] = true;
                uint start = Le.U32(src, sOff + o);
                // A zero start (with ac21, a zero start of a zero-length image)
                // is not an address and stays as it is.
                uint len = Le.U32(src, sOff + o + 4);
                uint expect0 = (ac21 ? start == 0 && len == 0 : start == 0) ? start
                    : (uint)(start + delta);
                if (Le.U32(got, gOff + o) != expect0) throw new DwgUnsupportedException(
                    tag + ": preview image " + i + " start is " + Le.U32(got, gOff + o) +
                    ", the source's moved by " + delta + " is " + expect0);
            }
            for (long i = 0; i < sLen; i++) if (!covered[i] && src[sOff + i] != got[gOff + i])
                throw new DwgUnsupportedException(tag + ": preview byte " + i + " differs from the source");
        }
    }
    }
