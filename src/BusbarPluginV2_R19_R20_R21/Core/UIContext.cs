/*
 * Keeps name-keyed registries of the live ribbon panels, buttons and combo boxes, and applies
 * visibility and enabled state to them from the stored interface definitions. Every setter looks
 * its item up by the definition's name and does nothing for a null definition or an unregistered
 * name. The registries must therefore be filled before these calls have any effect. The authority
 * rules combine the login flag with the loaded user record. RefreshLoginLogoutButtons applies them
 * to the three authority buttons and swaps the login and logout buttons after the login state
 * changes.
 */
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    public static class UIContext
    {
        /// <summary>
        /// Keys are the names from the interface definitions (panel Name, ButtonName); combo boxes
        /// are looked up by their button name, such as the created-combinations combo.
        /// </summary>
        public static Dictionary<string, RibbonPanel> ActivePanels { get; set; } = new Dictionary<string, RibbonPanel>();
        public static Dictionary<string, RibbonItem> ActiveButtons { get; set; } = new Dictionary<string, RibbonItem>();
        public static Dictionary<string, ComboBox> ActiveComboBoxes { get; set; } = new Dictionary<string, ComboBox>();

        /// <summary>
        /// A button that was never added to the ribbon is ignored, so a definition without a live
        /// item is not an error.
        /// </summary>
        public static void SetButtonVisible(BusbarInterface button, bool isVisible)
        {
            if (button == null) return;
            if (ActiveButtons.TryGetValue(button.ButtonName, out var item))
            {
                item.Visible = isVisible;
            }
        }

        public static void SetButtonEnabled(BusbarInterface button, bool isEnabled)
        {
            if (button == null) return;
            if (ActiveButtons.TryGetValue(button.ButtonName, out var item))
            {
                item.Enabled = isEnabled;
            }
        }

        public static void SetPanelVisible(BusbarInterfacePanel panel, bool isVisible)
        {
            if (panel == null) return;
            if (ActivePanels.TryGetValue(panel.Name, out var item))
            {
                item.Visible = isVisible;
            }
        }

        public static void SetPanelEnabled(BusbarInterfacePanel panel, bool isEnabled)
        {
            if (panel == null) return;
            if (ActivePanels.TryGetValue(panel.Name, out var item))
            {
                item.Enabled = isEnabled;
            }
        }

        /// <summary>
        /// Recognised by either its button name or its command name, both trimmed and compared
        /// ignoring case, so a button with another name but this command still counts.
        /// </summary>
        private static bool IsConvertVelverenButton(BusbarInterface button)
        {
            if (button == null) return false;
            return
                string.Equals(button.ButtonName?.Trim(), "ConvertToVelverenRoute_btn", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(button.ButtonCs?.Trim(), "ConvertToVelverenRoute", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The buttons IsAuthorityButtonAllowed gates by the user's authorities.</summary>
        private static bool IsAuthorityButton(BusbarInterface button) => IsConvertVelverenButton(button)
            || string.Equals(button.ButtonName?.Trim(), "easyBusbarBtn", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(button.ButtonName?.Trim(), "sapImport_btn", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True only when a user is logged in, a user record is loaded and its convert authority is
        /// above zero; an authority of zero or less denies.
        /// </summary>
        public static bool CanConvertVelverenRoute
        {
            get
            {
                return UserContext.IsLoggedIn
                    && PluginDataStore.PluginUserInfo != null
                    && PluginDataStore.PluginUserInfo.ConvertVELVERENAuthority > 0;
            }
        }

        /// <summary>
        /// A null definition and any button other than the three authority buttons are allowed;
        /// each authority button needs a login, a loaded user record and its own authority flag.
        /// </summary>
        public static bool IsAuthorityButtonAllowed(BusbarInterface b)
        {
            if (b == null) return true;

            if (IsConvertVelverenButton(b))
                return CanConvertVelverenRoute;

            string buttonName = b.ButtonName?.Trim();
            bool isLoggedIn = UserContext.IsLoggedIn;
            var user = PluginDataStore.PluginUserInfo;

            if (string.Equals(buttonName, "easyBusbarBtn", System.StringComparison.OrdinalIgnoreCase))
                return isLoggedIn && user != null && user.HasEasyBusbarAuthority;

            if (string.Equals(buttonName, "sapImport_btn", System.StringComparison.OrdinalIgnoreCase))
                return isLoggedIn && user != null && user.SapAuthority;

            return true;
        }

        /// <summary>
        /// Login / LogOut ribbon düğmelerini UserContext.IsLoggedIn'e göre günceller.
        /// Login/LogOut görünürlüğü ve yetki düğmeleri (ConvertToVelverenRoute, EasyBusbar, SAP) tek noktada yönetilir.
        /// </summary>
        public static void RefreshLoginLogoutButtons()
        {
            // The outer catch skips the rest of the refresh if reading the store or the ribbon
            // throws, while the inner catches keep one failing item setter from stopping the other
            // buttons.
            try
            {
                bool loggedIn = UserContext.IsLoggedIn;
                // A null button list is treated as empty, so the loop does nothing.
                var authorityButtons = PluginDataStore.InterfaceButtons ?? new List<BusbarInterface>();

                foreach (var b in authorityButtons)
                {
                    if (b == null || string.IsNullOrEmpty(b.ButtonName))
                        continue;

                    string cmd = b.ButtonCs?.Trim();

                    // The authority buttons (convert route, EasyBusbar, SAP) are shown and enabled
                    // only with authority, and even then only if their own settings allow it, so a
                    // log-out hides them and the next user gets their own. Enable must print as
                    // "1", and a null Visible counts as visible.
                    if (IsAuthorityButton(b) && ActiveButtons.TryGetValue(b.ButtonName, out var authorityItem))
                    {
                        bool allowed = IsAuthorityButtonAllowed(b);
                        try
                        {
                            // Example: with authority granted, an Enable of 1 enables the button
                            // and 0 disables it; without authority the button is disabled whatever
                            // Enable holds.
                            authorityItem.Enabled = allowed && b.Enable.ToString() == "1";
                        }
                        catch
                        {
                            // RibbonItem bazı modlarda Enabled setine izin vermeyebilir.
                        }

                        try
                        {
                            // A stored Visible of false keeps the button hidden even for an
                            // authorised user.
                            authorityItem.Visible = allowed && (b.Visible ?? true);
                        }
                        catch
                        {
                            // RibbonItem bazı modlarda Visible setine izin vermeyebilir.
                        }
                    }

                    // Only the login and logout commands get a value here: the login button shows
                    // while logged out and the logout button while logged in, and every other
                    // button leaves the loop at the next check.
                    bool? showWhenLoggedIn = null;
                    if (string.Equals(cmd, "OpenLoginForm", System.StringComparison.OrdinalIgnoreCase))
                        showWhenLoggedIn = !loggedIn;
                    else if (string.Equals(cmd, "LogOut", System.StringComparison.OrdinalIgnoreCase))
                        showWhenLoggedIn = loggedIn;

                    if (!showWhenLoggedIn.HasValue)
                        continue;

                    if (ActiveButtons.TryGetValue(b.ButtonName, out var item))
                    {
                        try
                        {
                            item.Visible = showWhenLoggedIn.Value;
                        }
                        catch
                        {
                            // Bazı Revit modlarında RibbonItem için Visible setter atlanıyor; sessizce geç.
                        }
                    }
                }
            }
            catch
            {
                // Ribbon GUI null iken güvenli atla.
            }
        }

        /// <summary>
        /// Returns null when no combo box is registered under that name; otherwise it returns the
        /// combo's current member, which may itself be null.
        /// </summary>
        public static Autodesk.Revit.UI.ComboBoxMember GetComboBoxSelection(string comboBoxName)
        {
            if (ActiveComboBoxes.TryGetValue(comboBoxName, out var comboBox))
            {
                return comboBox.Current;
            }
            return null;
        }
    }
}
