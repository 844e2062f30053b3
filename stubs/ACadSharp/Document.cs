// Stand-in for ACadSharp's document model (CadDocument, tables, entities, header, colours, versions):
// plain data holders with the members Garvavel.DwgEngine reads. Nothing here reads a drawing; a
// document only comes from DwgReader, which refuses in this stand-in (see IO.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;

namespace ACadSharp
{
    public enum ACadVersion { AC1015 = 1015, AC1018 = 1018, AC1021 = 1021, AC1024 = 1024, AC1027 = 1027, AC1032 = 1032 }

    /// <summary>DWG object type codes the engine compares against.</summary>
    public enum ObjectType : short { TEXT = 1, ATTRIB = 2, ATTDEF = 3, MTEXT = 44, STYLE_CONTROL_OBJ = 52, STYLE = 53 }

    public struct Color
    {
        public bool IsByLayer { get; set; }
        public bool IsByBlock { get; set; }
        public bool IsTrueColor { get; set; }
        public short Index { get; set; }
        public int TrueColor { get; set; }
    }

    /// <summary>
    /// ACadSharp's Transparency carries a value and by-layer and by-block flags, but here it has no
    /// members.
    /// </summary>
    public struct Transparency { }

    public class CadObject
    {
        public ulong Handle { get; set; }
        public CadObject Owner { get; set; }
        public CadDictionary XDictionary { get; set; }
    }

    public class CadDocument
    {
        public CadHeader Header { get; set; }
        public Table<Layer> Layers { get; } = new Table<Layer>();
        public Table<TextStyle> TextStyles { get; } = new Table<TextStyle>();
        public Table<BlockRecord> BlockRecords { get; } = new Table<BlockRecord>();
        /// <summary>
        /// This stub returns null for every handle, while ACadSharp returns the document's object
        /// with that handle and gives null only when there is none.
        /// </summary>
        public CadObject GetCadObject(ulong handle) => null;
    }

    public static class CadUtils
    {
        /// <summary>The DWG code-page table is not part of the stand-in.</summary>
        public static int GetCodePage(int value) => throw StandIn.Refuse("CadUtils.GetCodePage (DWG code-page table)");
    }

    internal static class StandIn
    {
        public static NotSupportedException Refuse(string what) => new NotSupportedException(
            "ACadSharp stand-in: " + what + " is not available in this build; DWG reading and writing need the real ACadSharp library");
    }
}

namespace ACadSharp.Header
{
    public class CadHeader
    {
        public ACadVersion Version { get; set; }
        public string CodePage { get; set; }
        public ulong HandleSeed { get; set; }
    }
}

namespace ACadSharp.Objects
{
    public class CadDictionary : CadObject
    {
        /// <summary>
        /// Nothing in this stub adds to this map, so ContainsKey is false for every key, while
        /// ACadSharp's dictionary holds the entries it was given.
        /// </summary>
        private readonly Dictionary<string, CadObject> _entries = new Dictionary<string, CadObject>();
        public bool ContainsKey(string key) => _entries.ContainsKey(key);
    }
}

namespace ACadSharp.Classes
{
    public class DxfClassCollection
    {
        public DxfClassCollection(CadDocument document) { }
    }
}

namespace ACadSharp.XData
{
    public class ExtendedDataRecord
    {
        public int Code { get; set; }
        public object RawValue { get; set; }
    }
}

namespace ACadSharp.Tables.Collections
{
    public class Table<T> : CadObject, IEnumerable<T> where T : TableEntry
    {
        /// <summary>
        /// This stub has no member that adds an entry, so every table stays empty with a Count of
        /// 0, unlike ACadSharp's tables, which hold the drawing's entries.
        /// </summary>
        private readonly List<T> _entries = new List<T>();
        public int Count => _entries.Count;
        public IEnumerator<T> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace ACadSharp.Tables
{
    public class TableEntry : CadObject
    {
        public string Name { get; set; } = "";
    }

    public class LineType : TableEntry { }

    public class Layer : TableEntry
    {
        public int Flags { get; set; }
        public Color Color { get; set; }
        public bool IsOn { get; set; } = true;
        public LineType LineType { get; set; }
    }

    public class TextStyle : TableEntry
    {
        public int Flags { get; set; }
        public double Height { get; set; }
        public double Width { get; set; } = 1;
        public double ObliqueAngle { get; set; }
        public int MirrorFlag { get; set; }
        public double LastHeight { get; set; }
        public string Filename { get; set; }
        public string BigFontFilename { get; set; }
    }

    public class BlockRecord : TableEntry
    {
        public int Flags { get; set; }
        public Block BlockEntity { get; set; }
        public BlockEnd BlockEnd { get; set; }
        public List<Entity> Entities { get; } = new List<Entity>();
    }
}

namespace ACadSharp.Entities
{
    public enum TextVerticalAlignmentType { Baseline = 0, Bottom = 1, Middle = 2, Top = 3 }

    public class Entity : CadObject
    {
        public Layer Layer { get; set; }
        public LineType LineType { get; set; }
        public Color Color { get; set; }
    }

    public class Block : Entity
    {
        public XYZ BasePoint { get; set; }
        public string XRefPath { get; set; }
    }

    public class BlockEnd : Entity { }

    public class Seqend : Entity { }

    public class TextEntity : Entity
    {
        public XYZ InsertPoint { get; set; }
        public XYZ AlignmentPoint { get; set; }
        public double Height { get; set; }
        public string Value { get; set; } = "";
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double ObliqueAngle { get; set; }
        public TextStyle Style { get; set; }
        public int Mirror { get; set; }
        public int HorizontalAlignment { get; set; }
        public TextVerticalAlignmentType VerticalAlignment { get; set; }
    }

    public class AttributeBase : TextEntity
    {
        public string Tag { get; set; }
        public int Flags { get; set; }
    }

    public class AttributeDefinition : AttributeBase
    {
        public string Prompt { get; set; }
    }

    public class AttributeEntity : AttributeBase { }

    public class AttributeCollection : IEnumerable<AttributeEntity>
    {
        /// <summary>
        /// This stub never fills this list either, so Count is 0 and enumeration yields nothing,
        /// where ACadSharp's collection holds an insert's attributes.
        /// </summary>
        private readonly List<AttributeEntity> _items = new List<AttributeEntity>();
        public int Count => _items.Count;
        public Seqend Seqend { get; set; }
        public IEnumerator<AttributeEntity> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Insert : Entity
    {
        public BlockRecord Block { get; set; }
        public XYZ InsertPoint { get; set; }
        public AttributeCollection Attributes { get; } = new AttributeCollection();
    }

    public class Dimension : Entity
    {
        public BlockRecord Block { get; set; }
        public string Text { get; set; }
    }

    public class MText : Entity
    {
        public XYZ InsertPoint { get; set; }
        public XYZ AlignmentPoint { get; set; }
        public double Height { get; set; }
        public double RectangleWidth { get; set; }
        public bool HasColumns { get; set; }
        public int AttachmentPoint { get; set; }
        public int DrawingDirection { get; set; }
        public string Value { get; set; } = "";
        public TextStyle Style { get; set; }
        public int LineSpacingStyle { get; set; }
        public double LineSpacing { get; set; }
        public TextColumn ColumnData { get; set; } = new TextColumn();

        public class TextColumn
        {
            public int ColumnType { get; set; }
            public int ColumnCount { get; set; }
            public double Width { get; set; }
            public double Gutter { get; set; }
            public bool AutoHeight { get; set; }
            public bool FlowReversed { get; set; }
            public List<double> Heights { get; } = new List<double>();
        }
    }
}

namespace CSMath
{
    public struct XY
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct XYZ
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}

namespace CSUtilities.Converters
{
    public interface IEndianConverter { }
}
