// Stand-in for AdWindows.dll (Autodesk.Windows, shipped with Autodesk Revit): own code written from the add-in's callers.
// ComponentManager.Ribbon holds the tabs, panels and items that Revit's API stand-in (RevitAPIUI) mirrors into it
// through the stand-in-only AddCustomItem, with Revit's ids ("CustomCtrl_%CustomCtrl_%Tab%Panel%Item").
using System;
using System.Linq;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        static RibbonControl _ribbon;

        // Made on first use (a WPF control, so this needs WPF).
        public static RibbonControl Ribbon => _ribbon ?? (_ribbon = new RibbonControl());

        public static event EventHandler<UIElementActivatedEventArgs> UIElementActivated;
        // Raised with the WPF ToolTip that is opening as sender.
        public static event EventHandler ToolTipOpened;

        // ---- stand-in only ----

        // Makes sure the tab (and the panel, when given) exist, then adds a button with this id and text when an id is
        // given. Returns the item, else the panel, else the tab. RevitAPIUI calls this for every tab, panel and item.
        public static object AddCustomItem(string tabName, string panelName, string itemId, string text)
        {
            var tab = Ribbon.Tabs.FirstOrDefault(t => t.Id == tabName);
            if (tab == null) Ribbon.Tabs.Add(tab = new RibbonTab { Id = tabName, Name = tabName, Title = tabName });
            if (panelName == null) return tab;

            var panel = tab.Panels.FirstOrDefault(p => p.Source?.Name == panelName);
            if (panel == null)
                tab.Panels.Add(panel = new RibbonPanel { Source = new RibbonPanelSource { Id = "CustomCtrl_%" + tabName + "%" + panelName, Name = panelName, Title = panelName } });
            if (itemId == null) return panel;

            var item = new RibbonButton { Id = itemId, Name = itemId.Substring(itemId.LastIndexOf('%') + 1), Text = text };
            panel.Source.Items.Add(item);
            return item;
        }

        // What Revit does when the user activates a ribbon item.
        public static void RaiseUIElementActivated(RibbonItem item) => UIElementActivated?.Invoke(null, new UIElementActivatedEventArgs(item));

        // What Revit does when a ribbon tooltip opens (sender: the WPF ToolTip showing it).
        public static void RaiseToolTipOpened(object toolTip) => ToolTipOpened?.Invoke(toolTip, EventArgs.Empty);
    }

    public class UIElementActivatedEventArgs : EventArgs
    {
        public UIElementActivatedEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }
}
