using Autodesk.Revit.UI;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// Provides the Busbar Routing Pane to Revit's dockable pane framework.
    /// </summary>
    public class BusbarRoutingPaneProvider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // Revit hosts the shared Instance, so every registration reuses one element; the cast
            // throws if it isn't a FrameworkElement.
            data.FrameworkElement = (System.Windows.FrameworkElement)BusbarRoutingPane.Instance;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right
            };
        }
    }
}
