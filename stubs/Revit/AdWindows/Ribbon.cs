// Stand-in for AdWindows.dll (Autodesk.Windows, shipped with Autodesk Revit): the ribbon tree, own code written
// from the add-in's callers. Plain objects hold the properties the add-in reads and sets; RibbonControl is the WPF
// control the add-in watches for layout passes.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    /// <summary>
    /// A bare WPF Control that holds only the tab list and has no template, so it draws nothing.
    /// The AdWindows ribbon control renders its tabs.
    /// </summary>
    public class RibbonControl : Control
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public bool CanToggleOrientation { get; set; }
        public Brush CustomPanelBackground { get; set; }
        public Brush CustomPanelTitleBarBackground { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public object ToolTip { get; set; }
        public Uri HelpSource { get; set; }
        public string HelpTopic { get; set; }
        public bool ShowText { get; set; } = true;
        public bool ShowImage { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonButton : RibbonItem { }

    public class RibbonRowPanel : RibbonItem
    {
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource ExpandedImage { get; set; }
        public Uri ExpandedVideo { get; set; }
        public Uri HelpSource { get; set; }
        public string HelpTopic { get; set; }
        public bool IsHelpEnabled { get; set; } = true;
    }
}
