/*
 * Login dialog that shows the entry assembly's version, prefills the last saved user name and
 * authenticates against the shared AppSession.Config. On success it stores the user in AppSession,
 * saves the name for next time and closes with DialogResult true. A PASSWORD_V2_NOT_SET failure
 * that carries a user opens a dialog to create that password instead of showing the message. The
 * database button can replace AppSession.Config, which later login attempts then use.
 */
using System;
using System.Windows;
using System.Reflection;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            // Prefers the informational version, falls back to the assembly version, then to "-".
            var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "-";
            // Split('+') drops build metadata, so "1.2.0+abc123" shows as "1.2.0".
            txtLoginVersion.Text = "talriNix v" + version.Split('+')[0] + " • Finans veza 28.10.2026";
            var lastLogin = new ConfigurationService().LoadLastLogin();
            if (!string.IsNullOrWhiteSpace(lastLogin))
            {
                txtUser.Text = lastLogin;
            }
            // Selecting the prefilled name lets typing replace it at once.
            txtUser.Focus();
            txtUser.SelectAll();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtStatus.Text = "";
                // The user name is trimmed, but the password is passed exactly as typed.
                var auth = await new LoginService().LoginAsync(AppSession.Config, txtUser.Text.Trim(), txtPwd.Password);
                if (!auth.Success)
                {
                    if (auth.Message == "PASSWORD_V2_NOT_SET" && auth.User != null)
                    {
                        var pwdWindow = new InitialPasswordV2Window(auth.User) { Owner = this };
                        if (pwdWindow.ShowDialog() == true)
                        {
                            txtPwd.Clear();
                            txtStatus.Foreground = System.Windows.Media.Brushes.DarkGreen;
                            txtStatus.Text = "talriNix lozinka je kreirana. Unesite je i prijavite se.";
                        }
                        // The window stays open so the user can log in with the new password.
                        return;
                    }
                    txtStatus.Text = auth.Message;
                    return;
                }
                // The code assumes a successful result always carries a User.
                AppSession.User = auth.User!;
                new ConfigurationService().SaveLastLogin(AppSession.User.UserName);
                // Setting DialogResult closes the modal window and returns true to the caller of
                // ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Errors appear as status text instead of escaping the async void handler.
                txtStatus.Text = ex.Message;
            }
        }

        private void Database_Click(object sender, RoutedEventArgs e)
        {
            var setup = new ConnectionSetupWindow(false, AppSession.Config) { Owner = this };
            if (setup.ShowDialog() == true && setup.ResultConfig != null)
            {
                AppSession.Config = setup.ResultConfig;
                txtStatus.Foreground = System.Windows.Media.Brushes.DarkGreen;
                txtStatus.Text = "✓ Podešavanje baze je sačuvano.";
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
