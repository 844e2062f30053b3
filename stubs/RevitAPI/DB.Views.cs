// Stand-in for Revit 2024's RevitAPI.dll (Autodesk.Revit.DB): views, graphics overrides, geometry,
// rooms/areas/levels, schedules, image export and failure messages, because Revit is a host program
// that can't be had here. Only the members Garvavel's add-in uses; values are plain defaults.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly HashSet<ElementId> _hidden = new HashSet<ElementId>();

        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        /// <summary>Parameters a template leaves to its views; none unless a test adds them.</summary>
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => new List<ElementId>();
        public bool IsTemplate { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            _overrides.TryGetValue(categoryId, out var s) ? s : new OverrideGraphicSettings();

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) =>
            _overrides[categoryId] = overrideGraphicSettings;

        /// <summary>
        /// Every category reports that it can be hidden in this stub, while Revit answers per
        /// category and view and gives false for some.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public bool GetCategoryHidden(ElementId categoryId) => _hidden.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) _hidden.Add(categoryId); else _hidden.Remove(categoryId);
        }
    }

    public class ViewSheet : View
    {
        public string SheetNumber { get; set; } = "";
    }

    public class TableView : View
    {
        /// <summary>
        /// Gives an empty string for any section, row and column in this stub, while Revit returns
        /// the text shown in that cell of the schedule.
        /// </summary>
        public string GetCellText(SectionType sectionType, int row, int column) => "";
    }

    public class ViewSchedule : TableView
    {
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        public bool IsInternalKeynoteSchedule { get; set; }
        public bool IsTitleblockRevisionSchedule { get; set; }
        public TableData GetTableData() => new TableData();
    }

    public class TableData : APIObject
    {
        public TableSectionData GetSectionData(SectionType sectionType) => new TableSectionData();
    }

    public class TableSectionData : APIObject
    {
        /// <summary>
        /// Always zero rows and columns here, while Revit reports the section's real size, so code
        /// that loops over cells runs no passes in this stub.
        /// </summary>
        public int NumberOfRows => 0;
        public int NumberOfColumns => 0;
    }

    public class ScheduleDefinition : APIObject
    {
        /// <summary>
        /// Nothing adds to this list, so GetFieldCount is always zero and GetField always throws,
        /// unlike Revit, whose definition holds the schedule's fields.
        /// </summary>
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
    }

    public class ScheduleField : APIObject
    {
        public bool IsHidden { get; set; }
        public string ColumnHeading { get; set; } = "";
    }

    public enum SectionType
    {
        None = -1,
        Header = 0,
        Body = 1,
    }

    public enum ViewType
    {
        Undefined = 0,
        FloorPlan = 1,
        CeilingPlan = 2,
        Elevation = 3,
        ThreeD = 4,
        Schedule = 5,
        DrawingSheet = 6,
    }

    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        public static int InvalidPenNumber => -1;

        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; private set; } = InvalidPenNumber;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int CutLineWeight { get; private set; } = InvalidPenNumber;

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { ProjectionLineWeight = lineWeight; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int lineWeight) { CutLineWeight = lineWeight; return this; }
    }

    public class Color : APIObject
    {
        private readonly bool _valid;

        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
            _valid = true;
        }

        private Color() { }

        public static Color InvalidColorValue => new Color();

        public bool IsValid => _valid;
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public enum GraphicsStyleType
    {
        Cut = 0,
        Projection = 1,
    }

    public class GeometryObject : APIObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    }

    public class Reference : APIObject
    {
        public Reference(Element element) { ElementId = element?.Id ?? ElementId.InvalidElementId; }
        public ElementId ElementId { get; }
    }

    public class XYZ : APIObject
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Stand-in: a translation only.</summary>
    public class Transform : APIObject
    {
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ OfPoint(XYZ point) => new XYZ(point.X + Origin.X, point.Y + Origin.Y, point.Z + Origin.Z);
    }

    public class TextElement : Element
    {
        public string Text { get; set; } = "";
    }

    public class TextNote : TextElement
    {
        /// <summary>Adds a text note to the document, with its Comments parameter.</summary>
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            // The view id and position are not kept on the note in this stub, while Revit places
            // the new note at that point in that view.
            var note = new TextNote { Text = text };
            note.ChangeTypeId(typeId);
            note.AddParameter(new Parameter("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String));
            return document.Add(note);
        }
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
    }

    public class SpatialElement : Element
    {
        public Level Level { get; set; }
        public double Area { get; set; }
        public string Number { get; set; } = "";
    }

    public class Area : SpatialElement
    {
        public Element AreaScheme { get; set; }
    }

    public class ImageExportOptions
    {
        public ImageExportOptions() { }
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
    }

    public enum ExportRange
    {
        CurrentView = 0,
        VisibleRegionOfCurrentView = 1,
        SetOfViews = 2,
    }

    public enum ImageFileType
    {
        BMP = 0,
        JPEGLossless = 1,
        PNG = 4,
    }

    public enum ZoomFitType
    {
        FitToPage = 0,
        Zoom = 1,
    }

    public class FailureMessage
    {
        public FailureMessage(string description) { Description = description; }
        public string Description { get; }
    }

    public class GuidEnum
    {
        public GuidEnum(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public class FailureDefinitionId : GuidEnum
    {
        public FailureDefinitionId(Guid guid) : base(guid) { }
    }

    public enum FailureSeverity
    {
        None = 0,
        Warning = 1,
        Error = 2,
        DocumentCorruption = 3,
    }

    public class FailureMessageAccessor
    {
        private readonly FailureDefinitionId _id;
        private readonly FailureSeverity _severity;

        public FailureMessageAccessor(FailureDefinitionId id, FailureSeverity severity)
        {
            _id = id;
            _severity = severity;
        }

        public FailureDefinitionId GetFailureDefinitionId() => _id;
        public FailureSeverity GetSeverity() => _severity;
    }

    public class FailuresAccessor
    {
        private readonly string _transactionName;
        private readonly List<FailureMessageAccessor> _messages;

        public FailuresAccessor(string transactionName, IEnumerable<FailureMessageAccessor> messages)
        {
            _transactionName = transactionName ?? "";
            _messages = new List<FailureMessageAccessor>(messages ?? new FailureMessageAccessor[0]);
        }

        public string GetTransactionName() => _transactionName;
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
}

namespace Autodesk.Revit.DB.Structure
{
    // Namespace only: 001 ApplyCtbCommand imports it; no type of it is used.
    public enum StructuralType
    {
        NonStructural = 0,
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    // Namespace only: 001 ApplyCtbCommand imports it; no type of it is used.
    public enum AccessLevel
    {
        Public = 1,
        Vendor = 2,
        Application = 3,
    }
}
