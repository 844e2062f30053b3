/*
 * Holds one object section's bytes and, from a handle array and an offset array supplied by the
 * caller, builds per-record data offsets, data lengths and handle-stream bit counts after checking
 * that the records tile the section from offset 4 to its end. Reads look at the overrides first:
 * Changed for base records whose bytes now differ, and Added for new handles. If neither holds the
 * handle, the record is copied out of Section. Replace and Add store clones and mark the handle
 * dirty, and Add then reports the new handle through the callback. WriteFrame and FrameLength
 * produce and size the framed form a record takes when written, and VerifyCrcs checks the frames
 * already in Section.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garvavel.DwgEngine.Container
{
    /// <summary>
    /// The AcDb:AcDbObjects section kept in memory with a static offset index.
    /// Replaced and added records live on the managed heap; unchanged ones are copied out of the section
    /// on demand under their original handles.
    /// </summary>
    internal sealed class ObjStore : IObjectStream
    {
        /// <summary>
        /// When false, records carry no handle-stream bit count after the size, so Bits stays 0 and
        /// only a HandleStreamBits of 0 is accepted.
        /// </summary>
        private readonly bool _hasMc;
        private readonly Action<ulong> _onAdd;

        internal readonly byte[] Section;
        /// <summary>
        /// Parallel arrays indexed by record position in Hs: Loc is the frame start, DataOff and
        /// DataLen give the data bytes after the size fields, and Bits gives the handle-stream bit
        /// count. Hs must be sorted ascending for Index's binary search.
        /// </summary>
        internal readonly ulong[] Hs;
        internal readonly int[] Loc, DataOff, DataLen, Bits;
        internal readonly Dictionary<ulong, ObjectRecord> Changed = new Dictionary<ulong, ObjectRecord>();
        internal readonly SortedDictionary<ulong, ObjectRecord> Added = new SortedDictionary<ulong, ObjectRecord>();
        /// <summary>
        /// Every handle passed to Replace or Add stays here, even after a Replace that restored the
        /// original bytes.
        /// </summary>
        private readonly HashSet<ulong> _dirty = new HashSet<ulong>();

        public ObjStore(byte[] section, ulong[] hs, int[] loc, bool hasMc, Action<ulong> onAdd)
        {
            Section = section; Hs = hs; Loc = loc; _hasMc = hasMc; _onAdd = onAdd;
            int n = hs.Length;
            DataOff = new int[n]; DataLen = new int[n]; Bits = new int[n];

            // Sorting a copy of loc with byAddr as items yields record indices in address order,
            // so the walk below can check that frames follow each other without gaps, whatever the
            // order of Hs.
            var byAddr = new int[n];
            for (int i = 0; i < n; i++) byAddr[i] = i;
            var sortedLoc = (int[])loc.Clone(); Array.Sort(sortedLoc, byAddr);
            // With no records Prefix is the section length, so an empty store is accepted only for
            // a 4-byte section, which then also passes the final length check.
            Prefix = n == 0 ? section.Length : sortedLoc[0];
            if (Prefix != 4) throw new DwgUnsupportedException("AcDbObjects: first record is not at offset 4");

            int expect = Prefix;
            for (int i = 0; i < n; i++)
            {
                int src = byAddr[i];
                int o = loc[src];
                if (o != expect) throw new DwgUnsupportedException($"AcDbObjects: records do not tile the section at {expect} (handle {hs[src]:X})");
                if (!Ac18Util.TryReadMS(section, ref o, section.Length, out long size) || size < 0 || size > int.MaxValue)
                    throw new DwgUnsupportedException($"AcDbObjects: bad size at {loc[src]}");
                ulong bits = 0;
                if (_hasMc && !Ac18Util.TryReadMC(section, ref o, section.Length, out bits))
                    throw new DwgUnsupportedException($"AcDbObjects: bad handle-stream size at {loc[src]}");
                // The handle stream sits inside the data, so its bit count cannot exceed size * 8.
                if (bits > (ulong)(size * 8)) throw new DwgUnsupportedException($"AcDbObjects: handle stream larger than the record at {loc[src]}");
                // A frame is the size fields, size data bytes and a 2-byte CRC. For example, a
                // record at 4 with a 2-byte size of 10 and a 1-byte bit count has its data at 7
                // and the next frame at 7 + 10 + 2 = 19.
                if (o + size + 2 > section.Length) throw new DwgUnsupportedException($"AcDbObjects: record overruns the section at {loc[src]}");
                DataOff[src] = o; DataLen[src] = (int)size; Bits[src] = (int)bits;
                expect = o + (int)size + 2;
            }
            // Trailing bytes are rejected, so the frames account for the whole section.
            if (expect != section.Length) throw new DwgUnsupportedException($"AcDbObjects: {section.Length - expect} bytes after the last record");
        }

        internal readonly int Prefix;

        public int Count => Hs.Length + Added.Count;
        /// <summary>
        /// Changed only ever holds base handles, so the handle set is Hs plus the Added keys,
        /// re-sorted only when something was added.
        /// </summary>
        public IEnumerable<ulong> Handles => Added.Count == 0 ? (IEnumerable<ulong>)Array.AsReadOnly(Hs) : Hs.Concat(Added.Keys).OrderBy(x => x);
        public IReadOnlyCollection<ulong> Dirty => _dirty;

        /// <summary>
        /// A negative result means the handle is not a base record; Added is checked separately by
        /// the callers.
        /// </summary>
        private int Index(ulong handle) => Array.BinarySearch(Hs, handle);

        public bool TryGet(ulong handle, out ObjectRecord record)
        {
            // Overrides win over section bytes, and a clone is returned so callers cannot alter
            // the stored record.
            if (Changed.TryGetValue(handle, out var c) || Added.TryGetValue(handle, out c)) { record = Clone(c); return true; }
            int i = Index(handle);
            if (i < 0) { record = null; return false; }
            var data = new byte[DataLen[i]];
            Buffer.BlockCopy(Section, DataOff[i], data, 0, data.Length);
            record = new ObjectRecord { Handle = handle, Data = data, HandleStreamBits = Bits[i] };
            return true;
        }

        private static ObjectRecord Clone(ObjectRecord r) => new ObjectRecord { Handle = r.Handle, Data = (byte[])r.Data.Clone(), HandleStreamBits = r.HandleStreamBits };

        public void Replace(ObjectRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            if (record.Data == null) throw new ArgumentException("record has no data");
            Validate(record);
            ulong h = record.Handle;
            if (Added.ContainsKey(h)) { Added[h] = Clone(record); _dirty.Add(h); return; }
            int i = Index(h);
            if (i < 0) throw new KeyNotFoundException("no object with handle " + h.ToString("X"));
            _dirty.Add(h);
            // A replacement equal to the section bytes drops the override, so Changed holds only
            // real differences while the handle stays dirty.
            if (record.Data.Length == DataLen[i] && record.HandleStreamBits == Bits[i] && SpanEquals(record.Data, DataOff[i]))
                Changed.Remove(h);
            else
                Changed[h] = Clone(record);
        }

        public void Add(ObjectRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            if (record.Data == null) throw new ArgumentException("record has no data");
            Validate(record);
            ulong h = record.Handle;
            if (h == 0) throw new ArgumentException("handle 0 cannot be added");
            if (Index(h) >= 0 || Added.ContainsKey(h)) throw new ArgumentException("handle " + h.ToString("X") + " already exists");
            Added[h] = Clone(record);
            _dirty.Add(h);
            _onAdd(h);
        }

        private void Validate(ObjectRecord r)
        {
            // The long cast keeps Data.Length * 8 from overflowing int.
            if (r.HandleStreamBits < 0 || r.HandleStreamBits > (long)r.Data.Length * 8)
                throw new ArgumentException("HandleStreamBits out of range");
            if (!_hasMc && r.HandleStreamBits != 0)
                throw new ArgumentException("this version has no handle-stream size field");
        }

        private bool SpanEquals(byte[] a, int off)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] != Section[off + i]) return false;
            return true;
        }

        internal void WriteFrame(Stream s, ObjectRecord r)
        {
            // Size fields and data are gathered in one buffer so the CRC can cover them in a
            // single pass.
            var body = new MemoryStream(r.Data.Length + 16);
            Ac18Util.WriteMS(body, r.Data.Length);
            if (_hasMc) Ac18Util.WriteMC(body, (ulong)r.HandleStreamBits);
            body.Write(r.Data, 0, r.Data.Length);
            // GetBuffer returns the internal buffer, which can be longer than the content, so only
            // body.Length bytes are used.
            byte[] b = body.GetBuffer();
            ushort crc = Ac18Util.Crc16(0xC0C1, b, 0, (int)body.Length);
            s.Write(b, 0, (int)body.Length);
            // The CRC is written low byte first, the order VerifyCrcs reads it in.
            s.WriteByte((byte)crc);
            s.WriteByte((byte)(crc >> 8));
        }

        internal int FrameLength(ObjectRecord r)
        {
            int n = r.Data.Length;
            // The 4 covers the shortest size field (2 bytes) and the CRC. Each further 15 bits of
            // length adds 2 bytes, so n = 40000 gives 4 + 40000 + 2 = 40006 plus the bit-count
            // field.
            int len = 4 + n;
            for (long v = n >> 15; v != 0; v >>= 15) len += 2;
            if (_hasMc) len += Ac18Util.SizeMC((ulong)r.HandleStreamBits);
            return len;
        }

        internal int VerifyCrcs()
        {
            int bad = 0;
            for (int i = 0; i < Hs.Length; i++)
            {
                int end = DataOff[i] + DataLen[i];
                // The CRC covers the frame from its start through the data, as WriteFrame computes
                // it, and is compared with the little-endian word after the data.
                if (Ac18Util.Crc16(0xC0C1, Section, Loc[i], end - Loc[i]) != (Section[end] | Section[end + 1] << 8)) bad++;
            }
            return bad;
        }
    }
}
