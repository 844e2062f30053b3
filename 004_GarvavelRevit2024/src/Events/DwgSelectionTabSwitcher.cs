using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.Events;

/// <summary>
/// Brings the add-in's ribbon tab forward the moment the selection starts to
/// include an imported or linked DWG, which is precisely when the user has
/// started working with one. The switch itself is deferred to the next Idling
/// event.
/// </summary>
internal sealed class DwgSelectionTabSwitcher
{
    private readonly UIControlledApplication _app;
    private readonly string _tabId;
    /// <summary>
    /// Remembers whether the previous selection had a DWG, so only the transition from none to some
    /// triggers a switch.
    /// </summary>
    private bool _lastHadDwg;
    /// <summary>
    /// Prevents subscribing to Idling twice when several selection changes arrive before the next
    /// idle.
    /// </summary>
    private bool _pending;

    public DwgSelectionTabSwitcher(UIControlledApplication app, string tabId)
    {
        _app = app;
        _tabId = tabId;
    }

    public void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            var doc = e.GetDocument();
            var hasDwg = doc is not null &&
                e.GetSelectedElements().Any(id => doc.GetElement(id) is ImportInstance);

            // Only jump when the selection *gains* a DWG; clearing it must not
            // yank the user off whatever tab they were working in.
            if (hasDwg && !_lastHadDwg && !_pending)
            {
                _pending = true;
                _app.Idling += OnIdling;
            }

            _lastHadDwg = hasDwg;
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("ribbon.dwgSelect", ex);
        }
    }

    private void OnIdling(object? sender, IdlingEventArgs e)
    {
        // Unsubscribes first so the handler runs once per request even if activating the tab
        // throws.
        _app.Idling -= OnIdling;
        _pending = false;

        try
        {
            var tab = ComponentManager.Ribbon?.Tabs
                .FirstOrDefault(t => (t.Id == _tabId || t.Title == _tabId));
            if (tab is not null && !tab.IsActive)
            {
                tab.IsActive = true;
                GarvavelLog.Write("ribbon.dwgSelect", "activated Garvavel tab");
            }
        }
        catch (Exception ex)
        {
            GarvavelLog.Exception("ribbon.dwgSelect.activate", ex);
        }
    }

    public void Detach()
    {
        // Also clears _pending so a later selection can subscribe again.
        try { _app.Idling -= OnIdling; } catch { /* not attached */ }
        _pending = false;
    }
}
