/*
 * Gives Revit the content and starting position of a dockable pane: the pane's shared instance,
 * docked on the right side.
 */
using Autodesk.Revit.UI;

namespace BusbarPluginV2_R25.UI
{
    public class BusbarRoutingPaneProvider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = (System.Windows.FrameworkElement)BusbarRoutingPane.Instance;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right
            };
        }
    }
}
