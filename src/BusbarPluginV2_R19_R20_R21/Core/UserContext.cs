/*
 * Holds the signed-in user's session state and blocks plug-in commands for accounts whose email is
 * on a list of personal-mail domains. EnsureCommandAllowed checks the stored emails and opens the
 * login form if no one is signed in. It then checks again against whatever the login stored. A
 * blocked address brings up a dialog that can open the email-update page in the browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    public static class UserContext
    {
        // The Windows account name without its domain (what WindowsIdentity's "DOMAIN\\user" ends in);
        // Environment.UserName gives it on every platform the add-in's code runs on.
        public static string WindowsUserName { get; } = Environment.UserName;

        public static string Email { get; set; }
        public static string FullName { get; set; }
        /// <summary>
        /// Starts false and is read by the authority checks and the login-button refresh.
        /// </summary>
        public static bool IsLoggedIn { get; set; } = false;
        public static string LicenseStatus { get; set; } = "Unknown";
    }

    public static class EmailAccessPolicy
    {
        public const string UpdateEmailUrl = "https://portal.example/client/mail-changer/index.html";
        /// <summary>
        /// Domains are matched whole and ignoring case, so a subdomain of a listed domain does not
        /// match.
        /// </summary>
        private static readonly HashSet<string> BlockedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "aol.com", "gmail.com", "gmx.com", "gmx.net", "hotmail.co.uk", "hotmail.com",
            "icloud.com", "live.com", "live.com.tr", "mac.com", "mail.com", "mail.ru",
            "me.com", "msn.com", "mynet.com", "outlook.com", "outlook.com.tr",
            "protonmail.com", "qq.com", "windowslive.com", "yahoo.com", "yahoo.com.tr",
            "yandex.com", "yandex.com.tr", "yandex.ru", "zoho.com"
        };

        public static bool IsBlocked(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            string normalized = email.Trim();
            int at = normalized.LastIndexOf('@');
            if (at < 0 || at == normalized.Length - 1) return false;
            return BlockedDomains.Contains(normalized.Substring(at + 1));
        }

        /// <summary>
        /// The first check keeps an already stored blocked address from even reaching the login
        /// form; the second catches an address set by the login just completed. Closing the form
        /// without signing in returns false.
        /// </summary>
        public static bool EnsureCommandAllowed()
        {
            if (!EnsureCurrentUserAllowed()) return false;

            if (!UserContext.IsLoggedIn)
            {
                var login = new LoginForm();
                login.ShowDialog();
            }

            return UserContext.IsLoggedIn && EnsureCurrentUserAllowed();
        }

        public static bool EnsureCurrentUserAllowed()
        {
            // Both the session email and the loaded user record's email are checked, so either one
            // being blocked denies.
            if (IsBlocked(UserContext.Email) || IsBlocked(PluginDataStore.PluginUserInfo?.Email))
            {
                ShowUpdateRequired();
                return false;
            }

            return true;
        }

        public static void ShowUpdateRequired()
        {
            var result = VELVERENDialog.ShowChoice(
                "To keep your access to our BIM libraries and Revit plug-ins uninterrupted, you can change the personal email address on your account to your corporate email address. " +
                "For your security, we will verify access to both your current and new email addresses.\n\n" +
                "Plug-in access is blocked until you update your email address. After updating, restart Revit and sign in with your corporate email address.\n\n" +
                UpdateEmailUrl,
                "Update Your Email Address",
                "Update Email", "Close", "",
                VELVERENDialog.DialogType.Warning);

            // Only the affirmative choice opens the page; any other result just closes the dialog.
            if (result != VELVERENDialog.DialogResult.Yes) return;

            // Shell execute hands the address to the default browser. If that throws, the address
            // is shown in a warning so the user can open it by hand.
            try { Process.Start(new ProcessStartInfo(UpdateEmailUrl) { UseShellExecute = true }); }
            catch (Exception)
            {
                VELVERENDialog.ShowWarning("Could not open your browser. Please visit:\n" + UpdateEmailUrl, "Update Your Email Address");
            }
        }
    }
}
