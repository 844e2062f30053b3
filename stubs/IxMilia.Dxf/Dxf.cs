// Stand-in for IxMilia.Dxf (the DXF library Garvavel.Core reads DXF with; it is not served here).
// Own code written from Core's calls: only the types and members Core and the add-in use.
using System.Collections.Generic;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf
{
    /// <summary>Drawing units, numbered as the header variable $INSUNITS.</summary>
    public enum DxfUnits
    {
        Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6,
        Kilometers = 7, Microinches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13,
        Decimeters = 14, Decameters = 15, Hectometers = 16, Gigameters = 17, AstronomicalUnits = 18,
        LightYears = 19, Parsecs = 20
    }

    public struct DxfPoint
    {
        public DxfPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>An ACI colour as group code 62 holds it: 0 by block, 256 by layer, 1..255 an index.</summary>
    public sealed class DxfColor
    {
        public DxfColor(short rawValue) { RawValue = rawValue; }
        public short RawValue { get; }
        public bool IsIndex => RawValue >= 1 && RawValue <= 255;
        public byte Index => IsIndex ? (byte)RawValue : (byte)0;
    }

    public sealed class DxfHeader
    {
        public DxfUnits DefaultDrawingUnits { get; set; } = DxfUnits.Unitless;
    }

    public sealed class DxfLayer
    {
        public string Name { get; set; }
        public DxfColor Color { get; set; } = new DxfColor(7);
        /// <summary>A layer is off when its 62 colour is negative.</summary>
        public bool IsLayerOn { get; set; } = true;
    }

    public sealed class DxfStyle
    {
        public string Name { get; set; }
        public string PrimaryFontFileName { get; set; }
        public string BigFontFileName { get; set; }
    }

    public sealed partial class DxfFile
    {
        public DxfHeader Header { get; } = new DxfHeader();
        public List<DxfLayer> Layers { get; } = new List<DxfLayer>();
        public List<DxfStyle> Styles { get; } = new List<DxfStyle>();
        public List<DxfBlock> Blocks { get; } = new List<DxfBlock>();
        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();
    }
}

namespace IxMilia.Dxf.Blocks
{
    public sealed class DxfBlock
    {
        public string Name { get; set; }
        /// <summary>Group code 1 of the BLOCK record: the path of an external reference.</summary>
        public string XrefName { get; set; }
        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();
    }
}

namespace IxMilia.Dxf.Entities
{
    public abstract class DxfEntity
    {
        public string Layer { get; set; } = "0";
    }

    /// <summary>Any entity kind the callers never read fields of.</summary>
    internal sealed class DxfOtherEntity : DxfEntity { }

    /// <summary>ACAD_PROXY_ENTITY: Core finds proxies by the type name.</summary>
    internal sealed class DxfProxyEntity : DxfEntity { }

    public class DxfText : DxfEntity
    {
        public string Value { get; set; } = string.Empty;
        public DxfPoint Location { get; set; }
        public double TextHeight { get; set; } = 1.0;
        /// <summary>Degrees, as group code 50 holds it.</summary>
        public double Rotation { get; set; }
        public string TextStyleName { get; set; } = "STANDARD";
    }

    public sealed class DxfAttribute : DxfText { }

    public sealed class DxfAttributeDefinition : DxfText { }

    /// <summary>INSERT: the ATTRIBs that follow it (up to SEQEND) are its own, not entities of the section.</summary>
    public sealed class DxfInsert : DxfEntity
    {
        public List<DxfAttribute> Attributes { get; } = new List<DxfAttribute>();
    }

    public sealed class DxfMText : DxfEntity
    {
        /// <summary>The 3 chunks and the final 1 joined, MTEXT format codes left in.</summary>
        public string Text { get; set; } = string.Empty;
        public DxfPoint InsertionPoint { get; set; }
        public double InitialTextHeight { get; set; } = 1.0;
        public double RotationAngle { get; set; }
        public string TextStyleName { get; set; } = "STANDARD";
    }
}
