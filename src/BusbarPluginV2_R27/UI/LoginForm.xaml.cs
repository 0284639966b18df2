/*
 * A WPF login window that checks the typed email and password, tests the email against
 * EmailAccessPolicy, and signs in through ApiService. When the status is "Successful" it fetches
 * the user profile and checks that profile's email against the policy again. It then stores the
 * user in PluginDataStore and UserContext, adds ribbon buttons, saves the session, starts loading
 * messages and projects without waiting for them, and closes. Any other status, a null result or
 * an exception shows a message in the error panel instead. SetBusy locks the inputs while a login
 * runs, and the finally block unlocks them.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Models;
using BusbarPluginV2_R27.Services;
using BusbarPluginV2_R27.Structures;

namespace BusbarPluginV2_R27.UI
{
    public partial class LoginForm : Window
    {
        public LoginForm()
        {
            InitializeComponent();

            // Focus is set once the window has loaded, so typing starts in the email field.
            Loaded += (s, e) =>
            {
                emailTxt.Focus();
            };
        }

        // ── Login ──────────────────────────────────────────────────────
        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            await AttemptLogin();
        }

        /// <summary>
        /// Enter in either field submits the login, and Tab from the email field moves focus to the
        /// password box.
        /// </summary>
        private async void InputField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await AttemptLogin();
            }
            else if (e.Key == Key.Tab && sender == emailTxt)
            {
                passwordBox.Focus();
            }
        }

        private async Task AttemptLogin()
        {
            // The email is trimmed but the password is not, so leading or trailing spaces count as
            // part of the password.
            string email = emailTxt.Text.Trim();
            string password = passwordBox.Password;

            if (string.IsNullOrEmpty(email))
            {
                ShowError("Please enter your email address.");
                emailTxt.Focus();
                return;
            }
            // The policy check runs before the password check, so a blocked email shows the update
            // notice even when the password is empty.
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

            // The inputs are locked before the first await so a second click or Enter cannot start
            // another login. The finally block unlocks them on every exit, including the returns
            // inside the switch.
            SetBusy(true);
            HideError();

            try
            {
                var api = new ApiService();
                var result = await api.LoginAsync(email, password, 1);

                // A null result is treated as an unreachable server. A non-null result carries a
                // Status string that the switch below matches.
                if (result == null)
                {
                    ShowError("Connection error. Could not reach the server. Please check your internet connection.");
                    return;
                }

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

                    // Cases match by value, so placing default before "Successful" changes
                    // nothing. Any status other than the four named ones lands here.
                    default:
                        ShowError("Unexpected response from server. Please try again.");
                        return;

                    case "Successful":
                        // Fetch full user profile
                        var user = await api.GetPluginUserAsync(email);
                        if (user == null)
                        {
                            ShowError("Login succeeded but user profile could not be loaded. Please try again.");
                            return;
                        }

                        // The profile's email comes from the server and may differ from the
                        // trimmed input, so it is checked against the policy too.
                        if (EmailAccessPolicy.IsBlocked(user.Email))
                        {
                            EmailAccessPolicy.ShowUpdateRequired();
                            return;
                        }

                        // Save to global state
                        PluginDataStore.PluginUserInfo = user;
                        UserContext.Email = user.Email;
                        UserContext.FullName = user.Name;
                        UserContext.IsLoggedIn = true;

                        RibbonManager.AddMissingAuthorityButtons();

                        // Save user session
                        StorageService.SaveUserSession(email, password);

                        // Load user messages
                        _ = api.LoadUserMessagesAsync(user.Id);

                        // Load plugin projects
                        if (PluginDataStore.CurrentPluginInfo != null && int.TryParse(PluginDataStore.CurrentPluginInfo.Id, out int pluginId))
                        {
                            // Projects load only when current plugin info exists and its Id parses
                            // as an int. Both loads are discarded tasks, so the window closes
                            // without waiting, and this catch block does not see their failures.
                            _ = api.LoadPluginProjectsAsync(user.Id, pluginId);
                        }

                        // The finally block still runs after Close and resets the controls on the
                        // closed window.
                        Close();

                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception text goes on a new line under the generic message.
                ShowError("Connection error. Please check your internet connection.\n" + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        // ── Links ──────────────────────────────────────────────────────
        private void ForgotPassword_Click(object sender, MouseButtonEventArgs e)
        {
            // If the plugin info is null or the URL is empty, the link does nothing.
            string url = PluginDataStore.CurrentPluginInfo?.ForgotPasswordUrl;
            if (!string.IsNullOrEmpty(url))
            {
                OpenExternalUrl(url);
            }
        }

        private void SignUp_Click(object sender, MouseButtonEventArgs e)
        {
            string url = PluginDataStore.CurrentPluginInfo?.RegistrationUrl;
            if (!string.IsNullOrEmpty(url))
            {
                OpenExternalUrl(url);
            }
        }

        private void OpenExternalUrl(string url)
        {
            // UseShellExecute lets the operating system open the URL in the default browser, since
            // Process.Start cannot run a URL directly as an executable.
            var psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        // ── Helpers ────────────────────────────────────────────────────
        private void ShowError(string message)
        {
            errorText.Text = message;
            errorPanel.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            errorPanel.Visibility = Visibility.Collapsed;
        }

        private void SetBusy(bool busy)
        {
            loginBtn.IsEnabled = !busy;
            emailTxt.IsEnabled = !busy;
            passwordBox.IsEnabled = !busy;
            // The button label switches between the busy text and "LOGIN", following the enabled
            // state.
            loginBtn.Content = busy ? "Logging in..." : "LOGIN";
        }
    }
}
