// Stand-in for AdWindows.dll (Autodesk.Windows), the ribbon library shipped with Revit, which can't be
// had here. Only the members Garvavel's add-in uses: the ribbon as a plain list of tabs (empty until
// something adds one); no WPF control behind it.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsActive { get; set; }
    }
}
