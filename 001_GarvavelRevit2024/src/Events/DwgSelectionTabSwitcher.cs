/*
 * OnSelectionChanged tracks whether the current selection contains an ImportInstance. When the
 * selection changes from none to some, it subscribes OnIdling once. OnIdling unsubscribes itself
 * and activates the ribbon tab whose Id or Title equals the given tab id. Detach removes a pending
 * subscription and resets the pending flag.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.Events
{
    /// <summary>
    /// Switches the active ribbon tab to Garvavel when the user selects a DWG/DXF
    /// on the canvas. Revit-only RibbonControl.Tabs activation.
    /// Edge-triggered: a single switch per selection transition, wrapped in try/catch —
    /// it must never disrupt normal Revit selection.
    /// </summary>
    internal sealed class DwgSelectionTabSwitcher
    {
        private readonly UIControlledApplication _app;
        private readonly string _tabId;
        /// <summary>
        /// Selection state from the previous event. The switch fires only on a false-to-true
        /// transition, so keeping a DWG selected does not re-activate the tab.
        /// </summary>
        private bool _lastHadDwg;
        /// <summary>
        /// True while OnIdling is subscribed, preventing a second subscription before the first one
        /// fires.
        /// </summary>
        private bool _pending;

        public DwgSelectionTabSwitcher(UIControlledApplication app, string tabId)
        {
            _app = app;
            _tabId = tabId;
        }

        public void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Document doc = e.GetDocument();
                bool hasDwg = doc != null && e.GetSelectedElements()
                    .Any(id => doc.GetElement(id) is ImportInstance);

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

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            // Unsubscribes first, so the handler runs once per transition even if the activation
            // throws.
            _app.Idling -= OnIdling;
            _pending = false;
            try
            {
                RibbonControl ribbon = ComponentManager.Ribbon;
                RibbonTab garvavel = ribbon == null
                    ? null
                    : ribbon.Tabs.FirstOrDefault(t => t.Id == _tabId || t.Title == _tabId);
                if (garvavel != null && !garvavel.IsActive)
                {
                    garvavel.IsActive = true;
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
            try { _app.Idling -= OnIdling; }
            catch { }
            _pending = false;
        }
    }
}
