using System;
using System.Windows;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// Manages Routing Mode state across the plugin.
    /// 
    /// When Routing Mode is ON all interface panels are disabled.
    /// When Routing Mode is OFF the panels are enabled again, the product chain
    /// is reset and the modular drawing view is reset.
    /// </summary>
    public static class RoutingModeManager
    {
        // Store the UIApplication reference for when we need to enable/disable buttons
        // without an active PushButton context.
        private static UIApplication _uiApp;
        
        public static bool IsRoutingActive { get; private set; } = false;

        /// <summary>
        /// Exit runs through this ExternalEvent so completion happens in a valid Revit API context.
        /// Create is called from RegisterExitEvent, which must itself run inside the API context.
        /// </summary>
        public static ExternalEvent ExitEvent { get; private set; }

        /// <summary>
        /// Stores the UIApplication reference.
        /// </summary>
        public static void Initialize(UIApplication uiApp)
        {
            _uiApp = uiApp;
        }

        public static void RegisterExitEvent()
        {
            ExitEvent = ExternalEvent.Create(new ExitRoutingEventHandler());
        }
        
        /// <summary>
        /// Called when "Start Route" button is clicked (or when route begins).
        /// Transitions plugin into Routing Mode.
        /// </summary>
        public static void EnterRoutingMode()
        {
            // Repeated enter calls are no-ops, so panels are not disabled twice.
            if (IsRoutingActive) return;

            // Keeps the previously stored UIApplication when there is no active UI document.
            _uiApp = RevitContext.ActiveUIDoc?.Application ?? _uiApp;
            IsRoutingActive = true;

            SetAllPanelsEnabled(false);
        }


        /// <summary>
        /// Called when "End Route" button is clicked.
        /// Exits routing mode and restores all buttons.
        /// The command handler calls this AFTER completing the route.
        /// </summary>
        public static void ExitRoutingMode()
        {
            // Exit is idempotent, so a second exit does not reset the chain or view again.
            if (!IsRoutingActive) return;

            IsRoutingActive = false;

            // Global toggle: when routing exits, restore all panels.
            SetAllPanelsEnabled(true);

            // Finished line → the NEXT product does NOT auto-join it.
            BusbarProductPlaceHandler.ResetChain();


            // Reset the modular drawing view on the pane's dispatcher.
            try { BusbarRoutingPane.Instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                BusbarRoutingPane.Instance.ResetModularDrawingView();
            }), new object[0]); } catch { }
        }
        
        // ==================== UI STATE MANAGEMENT ====================

        private static void SetAllPanelsEnabled(bool enabled)
        {
            foreach (var panel in Data.PluginDataStore.InterfacePanels)
                UIContext.SetPanelEnabled(panel, enabled);
        }



        // ==================== EXTERNAL EVENT HANDLERS ====================

        private class ExitRoutingEventHandler : IExternalEventHandler
        {
            /// <summary>
            /// Routing mode is exited even when completion fails. The session stays pending, so the
            /// route can be completed again later.
            /// </summary>
            public void Execute(UIApplication app)
            {
                _uiApp = app;
                if (!RouteSession.FinalizeRoute(app.ActiveUIDocument?.Document))
                    Commands.DrawRouteHandler.ShowCompletionError();
                ExitRoutingMode();
            }

            public string GetName() => "VELVEREN - Exit Routing Mode";
        }
    }
}
