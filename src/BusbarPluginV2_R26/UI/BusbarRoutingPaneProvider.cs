/*
 * Hands Revit the shared busbar routing pane as the dockable pane's content and docks it on the
 * right side initially.
 */
using Autodesk.Revit.UI;

namespace BusbarPluginV2_R26.UI
{
    public class BusbarRoutingPaneProvider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = BusbarRoutingPane.Instance;

            data.InitialState = new DockablePaneState
            {
                DockPosition = Autodesk.Revit.UI.DockPosition.Right
            };
        }
    }
}
