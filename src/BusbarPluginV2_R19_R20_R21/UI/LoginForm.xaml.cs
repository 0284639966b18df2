/*
 * A WPF sign-in window that checks the typed email and password, applies an email access policy,
 * and calls ApiService to log in. The login button and the Return key both lead into AttemptLogin.
 * On success it loads the user profile and fills the shared static state in PluginDataStore and
 * UserContext. It then saves the session, starts background loads without awaiting them, and
 * closes. Failures are shown in an inline error panel, and the window stays open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.Structures;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class LoginForm : Window
    {
        public LoginForm()
        {
            InitializeComponent();
            // Focus is set on Loaded, so the caret starts in the email field once the window is
            // shown.
            Loaded += (s, e) => emailTxt.Focus();
        }

        // =====================================================================
        // EVENTLER
        // =====================================================================

        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            await AttemptLogin();
        }

        /// <summary>
        /// Return in either field submits the form; Tab from the email field moves focus to the
        /// password box.
        /// </summary>
        private async void InputField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                await AttemptLogin();
            else if (e.Key == Key.Tab && sender == emailTxt)
                passwordBox.Focus();
        }

        // =====================================================================
        // GİRİŞ MANTIĞI
        // =====================================================================

        private async Task AttemptLogin()
        {
            var email    = emailTxt.Text.Trim();
            var password = passwordBox.Password;

            // The email is trimmed but the password is not. The access policy is checked before
            // the password, so a blocked email gets the update prompt without a password being
            // typed.
            if (string.IsNullOrEmpty(email))
            {
                ShowError("Please enter your email address.");
                emailTxt.Focus();
                return;
            }

            if (EmailAccessPolicy.IsBlocked(email))
            {
                EmailAccessPolicy.ShowUpdateRequired();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError("Please enter your password.");
                passwordBox.Focus();
                return;
            }

            // Inputs are disabled before the first await, so another click or Return cannot start
            // a second login while one is pending; the finally block re-enables them on every
            // path.
            SetBusy(true);
            HideError();

            try
            {
                var api = new ApiService();

                var result = await api.LoginAsync(email, password, pluginId: 1);

                // A null result is reported as an unreachable server, separately from exceptions,
                // which the catch below handles.
                if (result == null)
                {
                    ShowError("Connection error. Could not reach the server. Please check your internet connection.");
                    return;
                }

                // Status strings are matched exactly and case-sensitively; any other value falls
                // to the default message.
                switch (result.Status)
                {
                    case "Activate":
                        ShowError("Your account has not been activated yet. Please check your email and follow the activation link.");
                        return;

                    case "WrongPassword":
                        ShowError("Incorrect password. Please try again.");
                        passwordBox.Clear();
                        passwordBox.Focus();
                        return;

                    case "NotFound":
                        ShowError("No account found with this email address.");
                        emailTxt.Focus();
                        return;

                    case "Successful":
                        var pluginUser = await api.GetPluginUserAsync(email);
                        if (pluginUser == null)
                        {
                            ShowError("Login succeeded but user profile could not be loaded. Please try again.");
                            return;
                        }
                        var userInfo = pluginUser;

                        // The policy is checked again against the email in the server profile,
                        // which may differ from the typed text.
                        if (EmailAccessPolicy.IsBlocked(userInfo.Email))
                        {
                            EmailAccessPolicy.ShowUpdateRequired();
                            return;
                        }

                        // Shared login state is filled in before the ribbon buttons are added and
                        // the background loads start, which all follow in this order.
                        PluginDataStore.PluginUserInfo = userInfo;
                        UserContext.Email              = userInfo.Email;
                        UserContext.FullName           = userInfo.Name;
                        UserContext.IsLoggedIn         = true;
                        Structures.RibbonManager.AddMissingAuthorityButtons();

                        // The typed email and password are saved, not the email returned by the
                        // server.
                        StorageService.SaveUserSession(email, password);

                        // The returned task is discarded, so the window closes without waiting for
                        // messages, and any failure of this task is not observed here.
                        _ = api.LoadUserMessagesAsync(userInfo.Id);

                        // Projects load only when current plugin info exists and its Id parses as
                        // an int; for example "7" gives 7, while a missing Id or "abc" skips the
                        // load.
                        if (PluginDataStore.CurrentPluginInfo != null
                            && int.TryParse(PluginDataStore.CurrentPluginInfo.Id, out int pluginId))
                        {
                            _ = api.LoadPluginProjectsAsync(userInfo.Id, pluginId);
                        }

                        // Close runs only on the Successful path; every other branch returns and
                        // leaves the window open for another try.
                        Close();
                        break;

                    default:
                        ShowError("Unexpected response from server. Please try again.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended on a new line under the generic text.
                ShowError($"Connection error. Please check your internet connection.\n{ex.Message}");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void ForgotPassword_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking does nothing when there is no current plugin info or its URL is empty.
            var url = PluginDataStore.CurrentPluginInfo?.ForgotPasswordUrl;
            if (!string.IsNullOrEmpty(url))
                System.Diagnostics.Process.Start(url);
        }

        private void SignUp_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var url = PluginDataStore.CurrentPluginInfo?.RegistrationUrl;
            if (!string.IsNullOrEmpty(url))
                System.Diagnostics.Process.Start(url);
        }

        // =====================================================================
        // YARDIMCI METODLAR
        // =====================================================================

        private void ShowError(string message)
        {
            errorText.Text         = message;
            errorPanel.Visibility  = Visibility.Visible;
        }

        private void HideError()
        {
            errorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Busy mode disables both inputs and the button and changes the button caption; false
        /// restores the "LOGIN" caption.
        /// </summary>
        private void SetBusy(bool busy)
        {
            loginBtn.IsEnabled    = !busy;
            emailTxt.IsEnabled    = !busy;
            passwordBox.IsEnabled = !busy;
            loginBtn.Content      = busy ? "Logging in..." : "LOGIN";
        }
    }
}
