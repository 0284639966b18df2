using System.Windows;
using Autodesk.Revit.UI;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Registers <see cref="BusbarRoutingPane"/> as a Revit <see cref="IDockablePaneProvider"/>.
    /// Must be registered in <see cref="App.OnStartup"/> for the pane to be claimable.
    /// </summary>
    public class BusbarRoutingPaneProvider : IDockablePaneProvider
    {
        /// <summary>
        /// Revit calls this during registration. The pane hosts whatever BusbarRoutingPane.Instance
        /// returns, and the pane opens docked on the right.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // Tell Revit which WPF UserControl to host in the pane.
            data.FrameworkElement = BusbarRoutingPane.Instance;

            // Docked on the right on first show. User can drag it to another
            // edge at any time; Revit remembers the new position per pane ID
            // across sessions.
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right
            };
        }
    }
}
