/*
 * Writes a DXF stream from an ACadSharp CadDocument in the order header, LAYER and STYLE tables,
 * blocks, entities, then EOF. Only TEXT, ATTDEF, ATTRIB, MTEXT, INSERT and DIMENSION are emitted;
 * WriteEntity's switch drops every other entity type without writing anything. Model-space
 * entities go into ENTITIES first, followed by paper-space entities tagged with group 67. The
 * remaining block records go into BLOCKS, except "*D" blocks that no dimension references. All
 * groups pass through one DxfGroupWriter, whose DecodeUnicodeEscapes flag is set before anything
 * is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace Garvavel.DwgEngine.Dxf
{
    /// <summary>
    /// Writes a minimal DXF of a document's text-bearing content: header,
    /// layer and text style tables, blocks and entities, including MText
    /// embedded column objects.
    /// </summary>
    internal static class TextViewDxfExporter
    {
        /// <summary>
        /// Entity and style angles are held in radians, while DXF groups 50 and 51 take degrees.
        /// </summary>
        const double Rad2Deg = 180.0 / Math.PI;
        /// <summary>
        /// Tolerance used to decide whether a width factor or MText direction still equals its
        /// default and can be omitted.
        /// </summary>
        internal const double DefaultTol = 1e-12;

        public static void Write(CadDocument doc, Stream output)
        {
            using (DxfGroupWriter w = new DxfGroupWriter(output))
            {
                // Set only when the source version precedes AC1021, even though the header always
                // declares AC1032.
                w.DecodeUnicodeEscapes = doc.Header != null && doc.Header.Version < ACadSharp.ACadVersion.AC1021;
                WriteHeader(doc, w);
                WriteTables(doc, w);
                WriteBlocks(doc, w);
                WriteEntities(doc, w);
                w.Begin("EOF");
            }
        }

        static void WriteHeader(CadDocument doc, DxfGroupWriter w)
        {
            w.BeginSection("HEADER");
            w.Str(9, "$ACADVER"); w.Str(1, "AC1032");
            w.Str(9, "$DWGCODEPAGE");
            // A missing or empty code page is written as ANSI_1252.
            w.Str(3, string.IsNullOrEmpty(doc.Header?.CodePage) ? "ANSI_1252" : doc.Header.CodePage);
            w.EndSection();
        }

        static void WriteTables(CadDocument doc, DxfGroupWriter w)
        {
            w.BeginSection("TABLES");

            // Group 70 carries the number of records that follow.
            w.Begin("TABLE"); w.Str(2, "LAYER"); w.Int(70, doc.Layers.Count);
            foreach (Layer l in doc.Layers)
            {
                w.Begin("LAYER");
                w.Hex(5, l.Handle);
                w.Str(100, "AcDbSymbolTableRecord"); w.Str(100, "AcDbLayerTableRecord");
                // Flags are masked to the low seven bits.
                w.Str(2, l.Name); w.Int(70, (int)l.Flags & 0x7F);
                // True-color layers and out-of-range indexes write ACI 7, with true color
                // following in group 420. A switched-off layer negates the index, so index 3 off
                // is written as -3.
                int aci = l.Color.IsTrueColor ? 7 : l.Color.Index;
                if (aci < 1 || aci > 255) aci = 7;
                w.Int(62, l.IsOn ? aci : -aci);
                if (l.Color.IsTrueColor) w.Int(420, l.Color.TrueColor);
                // A layer without a linetype is written as Continuous.
                w.Str(6, l.LineType?.Name ?? "Continuous");
            }
            w.Begin("ENDTAB");

            w.Begin("TABLE"); w.Str(2, "STYLE"); w.Int(70, doc.TextStyles.Count);
            foreach (TextStyle st in doc.TextStyles)
            {
                w.Begin("STYLE");
                w.Hex(5, st.Handle);
                w.Str(100, "AcDbSymbolTableRecord"); w.Str(100, "AcDbTextStyleTableRecord");
                w.Str(2, st.Name); w.Int(70, (int)st.Flags & 0x7F);
                w.Dbl(40, st.Height); w.Dbl(41, st.Width);
                w.Dbl(50, st.ObliqueAngle * Rad2Deg);
                w.Int(71, (int)st.MirrorFlag); w.Dbl(42, st.LastHeight);
                w.Str(3, st.Filename ?? ""); w.Str(4, st.BigFontFilename ?? "");
            }
            w.Begin("ENDTAB");

            w.EndSection();
        }

        static bool IsModel(BlockRecord b) => b.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase);
        static bool IsPaper(BlockRecord b) => b.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);

        static void WriteBlocks(CadDocument doc, DxfGroupWriter w)
        {
            w.BeginSection("BLOCKS");
            var dimBlocks = DimensionBlockNames(doc);
            foreach (BlockRecord b in doc.BlockRecords)
            {
                // Case-insensitive match, so a block named "*D5" that no dimension points to is
                // dropped, and so is any other name starting with "*d".
                if (b.Name.StartsWith("*D", StringComparison.OrdinalIgnoreCase) && !dimBlocks.Contains(b.Name))
                    continue;
                var block = b.BlockEntity;
                w.Begin("BLOCK");
                w.Hex(5, block.Handle);
                w.Str(100, "AcDbEntity");
                w.Str(8, block.Layer?.Name ?? "0");
                w.Str(100, "AcDbBlockBegin");
                w.Str(2, b.Name); w.Int(70, (int)b.Flags & 0x7F);
                w.Point(10, block.BasePoint.X, block.BasePoint.Y, block.BasePoint.Z);
                w.Str(3, b.Name);
                if (!string.IsNullOrEmpty(block.XRefPath)) w.Str(1, block.XRefPath);
                // Model and paper space block definitions are written empty, because their
                // entities are emitted in ENTITIES.
                if (!IsModel(b) && !IsPaper(b))
                    foreach (Entity e in b.Entities) WriteEntity(e, w, false);
                w.Begin("ENDBLK");
                w.Hex(5, b.BlockEnd.Handle);
                w.Str(100, "AcDbEntity");
                w.Str(8, block.Layer?.Name ?? "0");
                w.Str(100, "AcDbBlockEnd");
            }
            w.EndSection();
        }

        /// <summary>Names of the blocks referenced by dimensions.</summary>
        static HashSet<string> DimensionBlockNames(CadDocument doc)
        {
            // Case-insensitive so the lookup agrees with the "*D" prefix check in WriteBlocks.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Scans every block record, so dimensions nested inside other blocks also keep their
            // blocks.
            foreach (BlockRecord b in doc.BlockRecords)
                foreach (Entity e in b.Entities)
                    if (e is Dimension d && d.Block != null) names.Add(d.Block.Name);
            return names;
        }

        static void WriteEntities(CadDocument doc, DxfGroupWriter w)
        {
            w.BeginSection("ENTITIES");
            // Every model-space entity is written before any paper-space entity.
            foreach (BlockRecord b in doc.BlockRecords)
                if (IsModel(b)) foreach (Entity e in b.Entities) WriteEntity(e, w, false);
            foreach (BlockRecord b in doc.BlockRecords)
                if (IsPaper(b)) foreach (Entity e in b.Entities) WriteEntity(e, w, true);
            w.EndSection();
        }

        static void WriteEntity(Entity e, DxfGroupWriter w, bool paper)
        {
            // Unmatched types write nothing at all, not even a Begin, so no empty entity is left
            // in the stream.
            switch (e)
            {
                case AttributeDefinition ad: WriteAttrib(ad, "ATTDEF", w, paper); break;
                case AttributeEntity ae: WriteAttrib(ae, "ATTRIB", w, paper); break;
                case TextEntity t: WriteText(t, w, paper); break;
                case MText m: WriteMText(m, w, paper); break;
                case Insert i: WriteInsert(i, w, paper); break;
                case Dimension d: WriteDimension(d, w, paper); break;
            }
        }

        /// <summary>Common entity tags.</summary>
        static void Common(Entity e, DxfGroupWriter w, bool paper, string sub)
        {
            w.Hex(5, e.Handle);
            w.Str(100, "AcDbEntity");
            if (paper) w.Int(67, 1);
            w.Str(8, e.Layer?.Name ?? "0");
            // ByLayer writes no group 62; ByBlock writes 0; true color writes 256 followed by the
            // 420 value.
            if (!e.Color.IsByLayer)
            {
                if (e.Color.IsByBlock) w.Int(62, 0);
                else if (!e.Color.IsTrueColor) w.Int(62, e.Color.Index);
                else { w.Int(62, 256); w.Int(420, e.Color.TrueColor); }
            }
            w.Str(100, sub);
        }

        static void WriteText(TextEntity t, DxfGroupWriter w, bool paper)
        {
            w.Begin("TEXT");
            Common(t, w, paper, "AcDbText");
            TextBody(t, w);
            // TEXT puts vertical alignment in group 73, whereas attributes use 74.
            int valign = (int)t.VerticalAlignment;
            if (valign != 0) w.Int(73, valign);
        }

        /// <summary>Groups shared by TEXT, ATTDEF and ATTRIB.</summary>
        static void TextBody(TextEntity t, DxfGroupWriter w)
        {
            w.Point(10, t.InsertPoint.X, t.InsertPoint.Y, t.InsertPoint.Z);
            w.Dbl(40, t.Height);
            w.Text(1, t.Value);
            if (t.Rotation != 0) w.Dbl(50, t.Rotation * Rad2Deg);
            // A width factor within DefaultTol of 1 is omitted.
            if (Math.Abs(t.WidthFactor - 1) > DefaultTol) w.Dbl(41, t.WidthFactor);
            if (t.ObliqueAngle != 0) w.Dbl(51, t.ObliqueAngle * Rad2Deg);
            WriteStyle(t.Style?.Name, w);
            int mirror = (int)t.Mirror;
            if (mirror != 0) w.Int(71, mirror);
            int halign = (int)t.HorizontalAlignment;
            if (halign != 0) w.Int(72, halign);
            // The second point is written whenever either alignment differs from left/baseline;
            // left/baseline text omits group 11.
            if (halign != 0 || t.VerticalAlignment != TextVerticalAlignmentType.Baseline)
                w.Point(11, t.AlignmentPoint.X, t.AlignmentPoint.Y, t.AlignmentPoint.Z);
        }

        static void WriteAttrib(AttributeBase a, string tag, DxfGroupWriter w, bool paper)
        {
            w.Begin(tag);
            Common(a, w, paper, "AcDbText");
            TextBody(a, w);
            w.Str(100, tag == "ATTDEF" ? "AcDbAttributeDefinition" : "AcDbAttribute");
            // Only definitions carry a prompt; a null prompt becomes an empty string.
            if (a is AttributeDefinition def) w.Text(3, def.Prompt ?? "");
            w.Text(2, a.Tag ?? "");
            // Attribute flags are written unmasked.
            w.Int(70, (int)a.Flags);
            int valign = (int)a.VerticalAlignment;
            if (valign != 0) w.Int(74, valign);
        }

        static void WriteMText(MText m, DxfGroupWriter w, bool paper)
        {
            w.Begin("MTEXT");
            Common(m, w, paper, "AcDbMText");
            w.Point(10, m.InsertPoint.X, m.InsertPoint.Y, m.InsertPoint.Z);
            w.Dbl(40, m.Height);
            w.Dbl(41, m.RectangleWidth);
            if (m.HasColumns) w.Dbl(46, 0);                     // 46 first, then the 101 marker
            w.Int(71, (int)m.AttachmentPoint);
            w.Int(72, (int)m.DrawingDirection);
            // A null value becomes "" and produces a single empty group 1; otherwise the decoded
            // text is split by WriteChunked.
            WriteChunked(w.Decode(m.Value ?? ""), w);
            WriteStyle(m.Style?.Name, w);
            w.Int(73, (int)m.LineSpacingStyle);
            w.Dbl(44, m.LineSpacing);
            // The direction point is omitted when it equals (1,0,0) within DefaultTol on every
            // axis.
            if (Math.Abs(m.AlignmentPoint.X - 1) > DefaultTol || Math.Abs(m.AlignmentPoint.Y) > DefaultTol ||
                Math.Abs(m.AlignmentPoint.Z) > DefaultTol)
                w.Point(11, m.AlignmentPoint.X, m.AlignmentPoint.Y, m.AlignmentPoint.Z);
            // The embedded column object has to come after all other MTEXT groups.
            if (m.HasColumns) WriteColumnObject(m, w);
        }

        /// <summary>
        /// The embedded column object: column layout, then one 46 per column
        /// height, or a single 46 of 0.0 when there are no heights.
        /// </summary>
        static void WriteColumnObject(MText m, DxfGroupWriter w)
        {
            var cd = m.ColumnData;
            w.Str(101, "Embedded Object");
            w.Int(70, 1);
            // Here group 10 holds the alignment point and group 11 the insert point, the reverse
            // of the MTEXT groups above.
            w.Point(10, m.AlignmentPoint.X, m.AlignmentPoint.Y, m.AlignmentPoint.Z);
            w.Point(11, m.InsertPoint.X, m.InsertPoint.Y, m.InsertPoint.Z);
            w.Dbl(40, m.RectangleWidth);
            w.Dbl(41, 0);
            w.Dbl(42, 0);
            w.Dbl(43, m.Height);
            w.Int(71, (int)cd.ColumnType);
            // A column count of zero or less is written as 1.
            w.Int(72, cd.ColumnCount > 0 ? cd.ColumnCount : 1);
            w.Dbl(44, cd.Width);
            w.Dbl(45, cd.Gutter);
            w.Int(73, cd.AutoHeight ? 1 : 0);
            w.Int(74, cd.FlowReversed ? 1 : 0);
            if (cd.Heights.Count == 0) w.Dbl(46, 0);
            else foreach (double h in cd.Heights) w.Dbl(46, h);
        }

        static void WriteStyle(string name, DxfGroupWriter w)
        {
            // Empty names and "Standard" in any case are omitted.
            if (!string.IsNullOrEmpty(name) && !name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
                w.Str(7, name);
        }

        /// <summary>Group 3 carries 250-char continuation chunks; group 1 takes the remainder.</summary>
        internal static void WriteChunked(string value, DxfGroupWriter w)
        {
            const int Chunk = 250;
            int i = 0;
            // Strictly more than 250 characters are needed to emit a chunk. A 600-character value
            // gives groups 3 (0–249), 3 (250–499) and 1 (last 100), while exactly 250 characters
            // yields a single group 1.
            while (value.Length - i > Chunk)
            {
                w.Str(3, value.Substring(i, Chunk));
                i += Chunk;
            }
            w.Str(1, value.Substring(i));
        }

        static void WriteInsert(Insert ins, DxfGroupWriter w, bool paper)
        {
            w.Begin("INSERT");
            Common(ins, w, paper, "AcDbBlockReference");
            // Group 66 announces the ATTRIB entities and the SEQEND that follow the INSERT.
            bool hasAttribs = ins.Attributes.Count > 0;
            if (hasAttribs) w.Int(66, 1);
            // A missing block is written as an empty name.
            w.Str(2, ins.Block?.Name ?? "");
            w.Point(10, ins.InsertPoint.X, ins.InsertPoint.Y, ins.InsertPoint.Z);
            if (hasAttribs)
            {
                foreach (AttributeEntity a in ins.Attributes) WriteAttrib(a, "ATTRIB", w, paper);
                w.Begin("SEQEND");
                // A missing SEQEND is written with handle 0.
                w.Hex(5, ins.Attributes.Seqend?.Handle ?? 0UL);
                w.Str(100, "AcDbEntity");
            }
        }

        static void WriteDimension(Dimension d, DxfGroupWriter w, bool paper)
        {
            w.Begin("DIMENSION");
            Common(d, w, paper, "AcDbDimension");
            // The referenced block survives WriteBlocks because DimensionBlockNames collects it;
            // text is written only when non-empty.
            w.Str(2, d.Block?.Name ?? "");
            if (!string.IsNullOrEmpty(d.Text)) w.Text(1, d.Text);
        }
    }
}
