// Stand-in for Revit 2024's RevitAPI.dll (Autodesk.Revit.DB): the element model, document and collector,
// because Revit is a host program that can't be had here. Only the members Garvavel's add-in uses, plus
// public constructors and Document.Add so a test can build a document. Not the real behaviour of Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class APIObject
    {
    }

    /// <summary>An element's id: compared by value, as Revit's is.</summary>
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private ElementId _typeId = ElementId.InvalidElementId;

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public bool IsValidObject => true;

        public ElementId GetTypeId() => _typeId;
        public ElementId ChangeTypeId(ElementId typeId) { _typeId = typeId ?? ElementId.InvalidElementId; return _typeId; }

        /// <summary>Stand-in: attaches a parameter that LookupParameter/get_Parameter then find.</summary>
        public Parameter AddParameter(Parameter parameter) { _parameters.Add(parameter); return parameter; }

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Name == name);

        // The real API exposes this as the indexed property Parameter[BuiltInParameter].
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _parameters.FirstOrDefault(p => p.BuiltInParameter == parameterId);

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => null;
    }

    public class ElementType : Element { }

    public class Instance : Element
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
    }

    /// <summary>A DWG/DXF import or link placed in the model; its type is a CADLinkType.</summary>
    public class ImportInstance : Instance
    {
        public bool IsLinked { get; set; }
    }

    public class CADLinkType : ElementType
    {
        private ExternalFileReference _reference;

        public CADLinkType() { }
        public CADLinkType(ExternalFileReference reference) { _reference = reference; }

        public ExternalFileReference GetExternalFileReference() => _reference;

        /// <summary>Stand-in: there is no file to read; the link is marked loaded.</summary>
        public LinkLoadResult Reload()
        {
            _reference?.SetLinkedFileStatus(LinkedFileStatus.Loaded);
            return new LinkLoadResult();
        }
    }

    public class RevitLinkType : ElementType
    {
        private ExternalFileReference _reference;

        public RevitLinkType() { }
        public RevitLinkType(ExternalFileReference reference) { _reference = reference; }

        public ExternalFileReference GetExternalFileReference() => _reference;

        public static bool IsLoaded(Document document, ElementId typeId) =>
            (document?.GetElement(typeId) as RevitLinkType)?._reference?.GetLinkedFileStatus() == LinkedFileStatus.Loaded;
    }

    public class LinkLoadResult { }

    public class ExternalFileReference : APIObject
    {
        private readonly ModelPath _path;
        private LinkedFileStatus _status;

        public ExternalFileReference(ModelPath path, LinkedFileStatus status)
        {
            _path = path;
            _status = status;
        }

        public ModelPath GetAbsolutePath() => _path;
        public LinkedFileStatus GetLinkedFileStatus() => _status;
        internal void SetLinkedFileStatus(LinkedFileStatus status) { _status = status; }
    }

    public class ModelPath : APIObject
    {
        internal readonly string Visible;

        protected ModelPath(string visiblePath) { Visible = visiblePath ?? ""; }

        public bool Empty => Visible.Length == 0;
        public bool CloudPath => false;
        public string Region => "";
        public Guid GetProjectGUID() => Guid.Empty;
        public Guid GetModelGUID() => Guid.Empty;
    }

    public class FilePath : ModelPath
    {
        public FilePath(string path) : base(path) { }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) =>
            path?.Visible ?? throw new ArgumentNullException(nameof(path));
    }

    /// <summary>
    /// The stand-in document: a list of elements added with <see cref="Add"/>. Other state is
    /// plain properties a test may set.
    /// </summary>
    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();
        private long _nextId = 100000;

        public Document() { }

        public ApplicationServices.Application Application { get; set; }
        public string Title { get; set; } = "";
        public string PathName { get; set; } = "";
        public Guid CreationGUID { get; set; } = Guid.Empty;
        public View ActiveView { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsDetached { get; set; }
        public bool IsModelInCloud { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsLinked { get; set; }
        public bool IsValidObject => true;

        /// <summary>Stand-in: adds an element, giving it the next id unless it already has one.</summary>
        public T Add<T>(T element) where T : Element
        {
            if (element.Id == ElementId.InvalidElementId) element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements.Add(element);
            return element;
        }

        internal IEnumerable<Element> Elements => _elements;

        public Element GetElement(ElementId id) =>
            id is null ? null : _elements.FirstOrDefault(e => e.Id == id);

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            _defaultTypes.TryGetValue(group, out var id) ? id : ElementId.InvalidElementId;

        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId typeId) { _defaultTypes[group] = typeId; }

        public IList<FailureMessage> GetWarnings() => new List<FailureMessage>();
        public ModelPath GetCloudModelPath() => null;
        public ModelPath GetWorksharingCentralModelPath() => null;
        public void Regenerate() { }

        public void ExportImage(ImageExportOptions options) =>
            throw new NotSupportedException("Image export needs Revit; this is the RevitAPI stand-in.");
    }

    /// <summary>Collects the document's elements; each filter call narrows the set.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document)
        {
            _items = (document ?? throw new ArgumentNullException(nameof(document))).Elements;
        }

        /// <summary>Stand-in: every element counts as visible in the view.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document) { }

        public FilteredElementCollector OfClass(Type type)
        {
            _items = _items.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _items = _items.Where(e => e.Category != null && e.Category.Id.Value == (long)category);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _items = _items.Where(e => !(e is ElementType));
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public abstract class ElementQuickFilter : ElementFilter { }

    public class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type ?? throw new ArgumentNullException(nameof(type)); }
        public override bool PassesFilter(Element element) => element != null && _type.IsInstanceOfType(element);
    }

    public class ElementSet : APIObject { }

    public class Category : APIObject
    {
        private readonly Dictionary<GraphicsStyleType, int?> _weights = new Dictionary<GraphicsStyleType, int?>();

        public Category(ElementId id, string name)
        {
            Id = id;
            Name = name;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public Color LineColor { get; set; } = Color.InvalidColorValue;

        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) =>
            _weights.TryGetValue(graphicsStyleType, out var w) ? w : null;

        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) { _weights[graphicsStyleType] = lineWeight; }
    }

    public class CategoryNameMap : APIObject, IEnumerable
    {
        private readonly SortedDictionary<string, Category> _items = new SortedDictionary<string, Category>(StringComparer.Ordinal);

        public bool Insert(string key, Category item) { _items[key] = item; return true; }
        public IEnumerator GetEnumerator() => _items.Values.GetEnumerator();
    }

    public class Parameter : APIObject
    {
        private string _string;
        private double _double;

        /// <summary>Stand-in: a named parameter holding a string or a double.</summary>
        public Parameter(string name, BuiltInParameter builtInParameter, StorageType storageType)
        {
            Name = name;
            BuiltInParameter = builtInParameter;
            StorageType = storageType;
        }

        internal string Name { get; }
        internal BuiltInParameter BuiltInParameter { get; }

        public StorageType StorageType { get; }
        public bool HasValue { get; private set; }
        public bool IsReadOnly { get; set; }

        public bool Set(string value)
        {
            if (IsReadOnly || StorageType != StorageType.String) return false;
            _string = value;
            HasValue = true;
            return true;
        }

        public bool Set(double value)
        {
            if (IsReadOnly || StorageType != StorageType.Double) return false;
            _double = value;
            HasValue = true;
            return true;
        }

        public string AsString() => StorageType == StorageType.String ? _string : null;
        public double AsDouble() => StorageType == StorageType.Double ? _double : 0;
        public string AsValueString() => !HasValue ? null
            : StorageType == StorageType.Double ? _double.ToString(System.Globalization.CultureInfo.InvariantCulture) : _string;
    }

    public class Transaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
        }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The transaction has already been started.");
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            return _status = status;
        }

        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) _status = TransactionStatus.RolledBack;
        }
    }

    public class TransactionGroup : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document, string name)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
        }

        public TransactionStatus GetStatus() => _status;
        public TransactionStatus Start() => _status = TransactionStatus.Started;
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction group has not been started.");
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) _status = TransactionStatus.RolledBack;
        }
    }

    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
        Pending = 4,
        Error = 5,
    }

    public enum LinkedFileStatus
    {
        Invalid = 0,
        NotFound = 1,
        Unloaded = 3,
        Loaded = 4,
    }

    public enum ElementTypeGroup
    {
        TextNoteType = 0,
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Areas = -2003200,
        OST_Rooms = -2000160,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        VIS_GRAPHICS_IMPORT = -1000002,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        LEVEL_ELEV = -1007000,
        ROOM_AREA = -1006902,
        ROOM_NAME = -1006900,
        ROOM_PERIMETER = -1006901,
        ROOM_VOLUME = -1006903,
    }
}
