/*
 * Header control that shows a per-form title and the signed-in user's name and email taken from
 * PluginDataStore. Clicking the logo opens a fixed web address in the default browser, and
 * clicking the email starts a mailto link. The title reaches titleText through the FormTitle
 * property's change callback and is applied again on Loaded, so it appears whether it is set
 * before or after the control loads.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;

namespace BusbarPluginV2_R19_R20_R21.UI.Components
{
    /// <summary>
    /// Shared VELVEREN header — logo + form title (set per form) + signed-in user.
    /// </summary>
    public partial class VELVERENHeader : UserControl
    {
        /// <summary>
        /// Defaults to an empty string; OnFormTitleChanged copies every new value into titleText.
        /// </summary>
        public static readonly DependencyProperty FormTitleProperty =
            DependencyProperty.Register(nameof(FormTitle), typeof(string), typeof(VELVERENHeader),
                new PropertyMetadata(string.Empty, OnFormTitleChanged));

        public string FormTitle
        {
            get => (string)GetValue(FormTitleProperty);
            set => SetValue(FormTitleProperty, value);
        }

        private static void OnFormTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null title is shown as empty text.
            if (d is VELVERENHeader header)
                header.titleText.Text = e.NewValue as string ?? string.Empty;
        }

        public VELVERENHeader()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void Logo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell hand the address to the default browser; failures
                // are ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.sample-company.example",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /* ==================================================================
           Called after the XAML tree is built so bindings/resources are ready.
           ================================================================== */
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Re-applies the title on load, which also covers the default value, because the
            // default never fires the change callback.
            titleText.Text = FormTitle ?? string.Empty;

            // The user is read from the store when the control loads; later changes to the store
            // are not shown until it loads again.
            PluginUser user = PluginDataStore.PluginUserInfo;
            if (user != null)
            {
                userNameText.Text = user.Name ?? string.Empty;
                userEmailRun.Text = user.Email ?? string.Empty;
            }
            else
            {
                userNameText.Text = string.Empty;
                userEmailRun.Text = string.Empty;
            }
        }

        private void UserEmailLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            string email = userEmailRun?.Text;
            // An empty address opens nothing but still marks the event handled.
            if (string.IsNullOrWhiteSpace(email))
            {
                e.Handled = true;
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "mailto:" + email,
                    UseShellExecute = true
                });
            }
            catch { }

            // The event is marked handled on every path.
            e.Handled = true;
        }
    }
}
