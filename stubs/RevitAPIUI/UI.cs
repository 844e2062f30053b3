// Stand-in for Revit 2024's RevitAPIUI.dll (Autodesk.Revit.UI, .UI.Events, .UI.Selection), because Revit
// is a host program that can't be had here. Only the members Garvavel's add-in uses. The ribbon is a
// plain list of items; ExternalEvent.Raise runs the handler at once on the calling thread; picking in
// the viewport is refused as if the user pressed Esc. WPF-typed members (images, the pane's element)
// are kept in object fields so the other classes still load under Mono.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        private static UIApplication _current;

        /// <summary>The application ExternalEvent hands to its handlers: the one created last.</summary>
        public UIApplication(Application application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
            _current = this;
        }

        internal static UIApplication Current => _current ?? new UIApplication(new Application());

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

        public DockablePane GetDockablePane(DockablePaneId id) => new DockablePane(id);
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document ?? throw new ArgumentNullException(nameof(document)); }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }

        /// <summary>
        /// Returns the active view as it is, even a schedule or a sheet, while Revit gives the view
        /// of the active document that shows graphics.
        /// </summary>
        public View ActiveGraphicalView => Document.ActiveView;

        /// <summary>
        /// Empty body: nothing is redrawn in this stub, while Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public class UIControlledApplication
    {
        private readonly HashSet<string> _tabs = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<RibbonPanel>> _panels = new Dictionary<string, List<RibbonPanel>>(StringComparer.Ordinal);
        private readonly Dictionary<Guid, IDockablePaneProvider> _panes = new Dictionary<Guid, IDockablePaneProvider>();

        public UIControlledApplication(ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication ?? throw new ArgumentNullException(nameof(controlledApplication));
        }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>Stand-in: raises Idling as Revit does when it is idle.</summary>
        public void RaiseIdling(UIApplication sender) => Idling?.Invoke(sender, new IdlingEventArgs());

        public void CreateRibbonTab(string tabName)
        {
            if (!_tabs.Add(tabName)) throw new Exceptions.ArgumentException("The tab \"" + tabName + "\" already exists.");
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            // Neither an unknown tab name nor a panel name already used in the tab causes an error
            // in this stub, while Revit throws in both cases.
            if (!_panels.TryGetValue(tabName, out var list)) _panels[tabName] = list = new List<RibbonPanel>();
            var panel = new RibbonPanel(panelName);
            list.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _panels.TryGetValue(tabName, out var list) ? list.ToList() : new List<RibbonPanel>();

        /// <summary>Stand-in: the provider is kept; SetupDockablePane is not called (it builds WPF).</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            _panes[id.Guid] = provider;
        }
    }

    public class ExternalEvent : IDisposable
    {
        private IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        /// <summary>Stand-in: runs the handler's Execute at once with the current UIApplication.</summary>
        public ExternalEventRequest Raise()
        {
            var h = _handler;
            if (h == null) return ExternalEventRequest.Denied;
            h.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { _handler = null; }
    }

    public enum ExternalEventRequest
    {
        Accepted = 0,
        Pending = 1,
        Denied = 2,
        TimedOut = 3,
    }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
    }

    public enum UITheme
    {
        Light = 0,
        Dark = 1,
    }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    // -- Dockable pane ------------------------------------------------------

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public class DockablePane
    {
        internal DockablePane(DockablePaneId id) { Id = id; }
        public DockablePaneId Id { get; }
        /// <summary>
        /// Empty body: nothing is shown in this stub, while Revit makes the registered pane
        /// visible.
        /// </summary>
        public void Show() { }
    }

    public class DockablePaneProviderData
    {
        private object _element;

        public System.Windows.FrameworkElement FrameworkElement
        {
            get => (System.Windows.FrameworkElement)_element;
            set => _element = value;
        }

        public bool VisibleByDefault { get; set; }
        public DockablePaneState InitialState { get; set; }
        public EditorInteraction EditorInteraction { get; set; }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public int MinimumWidth { get; set; }
    }

    public enum DockPosition
    {
        Top = 56,
        Left = 57,
        Bottom = 58,
        Floating = 59,
        Right = 60,
        Tabbed = 61,
    }

    public class EditorInteraction
    {
        public EditorInteraction(EditorInteractionType type) { InteractionType = type; }
        public EditorInteractionType InteractionType { get; }
    }

    public enum EditorInteractionType
    {
        Dismiss = 0,
        KeepAlive = 1,
    }

    // -- Ribbon ---------------------------------------------------------------

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = RibbonItem.From(itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) =>
            new List<RibbonItem> { AddItem(item1), AddItem(item2) };

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public class ButtonData : RibbonItemData
    {
        private object _image;
        private object _largeImage;

        protected ButtonData(string name, string text) : base(name) { Text = text; }

        public System.Windows.Media.ImageSource Image
        {
            get => (System.Windows.Media.ImageSource)_image;
            set => _image = value;
        }

        public System.Windows.Media.ImageSource LargeImage
        {
            get => (System.Windows.Media.ImageSource)_largeImage;
            set => _largeImage = value;
        }

        internal object ImageObject => _image;
        internal object LargeImageObject => _largeImage;
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
        }

        internal static RibbonItem From(RibbonItemData data)
        {
            switch (data)
            {
                case SplitButtonData s: return new SplitButton(s);
                case PulldownButtonData p: return new PulldownButton(p);
                case PushButtonData b: return new PushButton(b);
                // Only push, pulldown and split button data are accepted here, while Revit's
                // AddItem also takes other kinds, such as text boxes, combo boxes and radio button
                // groups.
                default: throw new System.ArgumentException("Unsupported ribbon item data: " + data?.GetType().Name);
            }
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class RibbonButton : RibbonItem
    {
        private object _image;
        private object _largeImage;

        internal RibbonButton(ButtonData data) : base(data)
        {
            _image = data.ImageObject;
            _largeImage = data.LargeImageObject;
        }

        public System.Windows.Media.ImageSource Image
        {
            get => (System.Windows.Media.ImageSource)_image;
            set => _image = value;
        }

        public System.Windows.Media.ImageSource LargeImage
        {
            get => (System.Windows.Media.ImageSource)_largeImage;
            set => _largeImage = value;
        }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> _buttons = new List<PushButton>();

        internal PulldownButton(PulldownButtonData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var b = new PushButton(buttonData);
            _buttons.Add(b);
            return b;
        }

        public IList<PushButton> GetItems() => _buttons.ToList();
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data) { }

        public PushButton CurrentButton { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }
}

namespace Autodesk.Revit.UI.Events
{
    using Autodesk.Revit.DB.Events;

    public class IdlingEventArgs : RevitAPISingleEventArgs { }

    public class SelectionChangedEventArgs : RevitAPISingleEventArgs
    {
        private readonly Document _document;
        private readonly HashSet<ElementId> _selected;

        public SelectionChangedEventArgs(Document document, IEnumerable<ElementId> selected)
        {
            _document = document;
            _selected = new HashSet<ElementId>(selected ?? Enumerable.Empty<ElementId>());
        }

        public Document GetDocument() => _document;
        public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(_selected);
    }

    public class ThemeChangedEventArgs : RevitAPISingleEventArgs { }

    public class ViewActivatedEventArgs : RevitAPIPostDocEventArgs
    {
        public ViewActivatedEventArgs(Document document) : base(document) { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing = 0,
        Element = 1,
        PointOnElement = 2,
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        /// <summary>Stand-in: there is no viewport to pick in, so the pick ends as Esc does.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("No viewport to pick in: the RevitAPIUI stand-in has no user interface.");
    }
}
