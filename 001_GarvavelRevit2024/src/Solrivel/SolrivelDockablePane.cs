using System;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel;

// One application-scope dockable pane for all of Garvavel. The pane hosts
// the FrameworkElement handed to it at registration.
internal sealed class SolrivelDockablePane : IDockablePaneProvider
{
    // Stable GUID: the user's pane placement is stored against this id, so it
    // must never change once shipped.
    public static readonly DockablePaneId Id =
        new(new Guid("ac072067-c983-4895-93f6-5b9426598fd8"));

    private readonly FrameworkElement _view;

    private SolrivelDockablePane(FrameworkElement view)
    {
        _view = view;
    }

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = _view;
        // Hidden until shown explicitly through Show.
        data.VisibleByDefault = false;
        var state = new DockablePaneState
        {
            DockPosition = DockPosition.Right,
        };
        try
        {
            // Wrapped because a failure here should not prevent the pane from registering.
            state.MinimumWidth = 300;
        }
        catch (Exception)
        {
            // Best-effort: the pane still registers without a minimum width.
        }
        data.InitialState = state;
        // KeepAlive keeps the pane open while the user works in the model editor.
        data.EditorInteraction = new EditorInteraction(EditorInteractionType.KeepAlive);
    }

    // Registers the pane once; returns whether registration succeeded.
    public static bool Register(UIControlledApplication application, FrameworkElement view)
    {
        // Registration failure is logged and reported as false rather than stopping add-in
        // startup.
        try
        {
            application.RegisterDockablePane(
                Id, L.T("solrivel.host.pane_title"), new SolrivelDockablePane(view));
            return true;
        }
        catch (Exception error)
        {
            SolrivelHostLog.Write("register_failed", error.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Works only after Register succeeded for this Id; otherwise GetDockablePane throws to the
    /// caller.
    /// </summary>
    public static void Show(UIApplication application) => application.GetDockablePane(Id).Show();
}
