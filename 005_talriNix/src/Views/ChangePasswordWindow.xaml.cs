/*
 * Dialog that sets a new password for one user. For a self-change it shows the current-password
 * panel and checks that password by a login attempt. An admin reset hides the panel and skips the
 * check. Both paths then write through the user service.
 */
using System.Windows;
using talriNix.Services;

namespace talriNix.Views;

public partial class ChangePasswordWindow : Window
{
    private readonly UserRow target;
    private readonly bool adminReset;

    public ChangePasswordWindow(UserRow targetUser, bool isAdminReset)
    {
        InitializeComponent();
        target = targetUser;
        adminReset = isAdminReset;
        txtUser.Text = adminReset
            ? "Administrator mijenja lozinku korisnika: " + target.UserName
            : "Korisnik: " + target.UserName;
        currentPanel.Visibility = adminReset ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var np = newPassword.Password;
        // Requires at least four characters, so "abc" is rejected.
        if (np.Length < 4)
        {
            MessageBox.Show("Nova lozinka mora imati najmanje 4 znaka.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // An exact, case-sensitive ordinal match against the confirmation.
        if (!string.Equals(np, confirmPassword.Password, StringComparison.Ordinal))
        {
            MessageBox.Show("Nova lozinka i potvrda nisu iste.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!adminReset)
        {
            // Verifies the current password by logging in as the target user, where `Item1` is the
            // success flag.
            var ok = await new LoginService().LoginAsync(AppSession.Config, target.UserName, currentPassword.Password);
            if (!ok.Item1)
            {
                MessageBox.Show("Trenutna lozinka nije ispravna.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        try
        {
            await new UserService().SetPasswordAsync(AppSession.Config, target.KorisnikID, target.UserName, np);
            MessageBox.Show("Lozinka je uspješno promijenjena.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting `DialogResult` closes the dialog and reports success. On failure the dialog
            // stays open.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Lozinka nije promijenjena.\n\n" + ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
