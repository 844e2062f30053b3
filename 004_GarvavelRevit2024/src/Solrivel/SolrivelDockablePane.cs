using System;
using System.Windows;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The SOLRIVEL right-hand dockable pane.
    /// </summary>
    internal sealed class SolrivelDockablePane : IDockablePaneProvider
    {
        // A GUID no other add-in claims.
        public static readonly DockablePaneId Id = new DockablePaneId(new Guid("ac072067-c983-4895-93f6-5b9426598fd8"));

        readonly FrameworkElement _view;

        SolrivelDockablePane(FrameworkElement view) { _view = view; }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = _view;
            data.VisibleByDefault = false;
            // Docked on the right rail, with a minimum width so the pane cannot be
            // dragged too narrow; a refused minimum is ignored.
            var state = new DockablePaneState { DockPosition = DockPosition.Right };
            // Guarded so that a rejected minimum width still registers the pane with its other
            // settings.
            try { state.MinimumWidth = 300; } catch (Exception) { }
            data.InitialState = state;
            // KeepAlive keeps the pane open while the user works in the editor.
            data.EditorInteraction = new EditorInteraction(EditorInteractionType.KeepAlive);
        }

        /// <summary>
        /// Registers the pane; a failure is logged and reported as false.
        /// </summary>
        public static bool Register(UIControlledApplication application, FrameworkElement view)
        {
            try
            {
                // Must run during application startup; Revit refuses dock pane registration later,
                // which lands in the catch and returns false.
                application.RegisterDockablePane(Id, L.T("solrivel.host.pane_title"), new SolrivelDockablePane(view));
                return true;
            }
            catch (Exception ex) { SolrivelHostLog.Write("register_failed", ex.GetType().Name); return false; }
        }

        public static void Show(UIApplication application)
        {
            // Throws if the pane was never registered; callers should only invoke this after
            // Register returned true.
            application.GetDockablePane(Id).Show();
        }
    }
}
