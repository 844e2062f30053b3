// Stand-in for Revit 2024's RevitAPI.dll: Autodesk.Revit.ApplicationServices, .DB.Events, .Attributes
// and .Exceptions, because Revit is a host program that can't be had here. Only the members Garvavel's
// add-in uses. Revit raises the events; the stand-in only holds the subscriptions, and the event args
// have public constructors so a test can call the add-in's handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1,
        English_USA = 0,
    }

    public class Application
    {
        public string Username { get; set; } = Environment.UserName;
        public string VersionNumber { get; set; } = "2024";
        public string VersionBuild { get; set; } = "24.0.0.0";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
    }

    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2024";
        public string VersionBuild { get; set; } = "24.0.0.0";
        public LanguageType Language { get; set; } = LanguageType.English_USA;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>Stand-in: raises DocumentChanged as Revit does after a transaction.</summary>
        public void RaiseDocumentChanged(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class RevitAPISingleEventArgs : RevitAPIEventArgs { }
    public class RevitAPIPreEventArgs : RevitAPIEventArgs { }
    public class RevitAPIPostEventArgs : RevitAPIEventArgs { }

    public class RevitAPIPostDocEventArgs : RevitAPIPostEventArgs
    {
        public RevitAPIPostDocEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentChangedEventArgs : RevitAPIPostEventArgs
    {
        private readonly Document _document;
        private readonly List<ElementId> _added;
        private readonly List<ElementId> _modified;

        public DocumentChangedEventArgs(Document document, IEnumerable<ElementId> added, IEnumerable<ElementId> modified)
        {
            _document = document;
            _added = (added ?? Enumerable.Empty<ElementId>()).ToList();
            _modified = (modified ?? Enumerable.Empty<ElementId>()).ToList();
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();

        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) =>
            _modified.Where(id => filter.PassesFilter(_document?.GetElement(id))).ToList();
    }

    public class DocumentClosedEventArgs : RevitAPIPostEventArgs
    {
    }

    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentOpenedEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavedEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentSavedEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavedAsEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentSavedAsEventArgs(Document document) : base(document) { }
    }

    public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentSynchronizedWithCentralEventArgs(Document document) : base(document) { }
    }

    public class FailuresProcessingEventArgs : RevitAPIPreEventArgs
    {
        private readonly FailuresAccessor _accessor;
        public FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }
        public FailuresAccessor GetFailuresAccessor() => _accessor;
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual = 1,
        ReadOnly = 2,
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
