/*
 * Collects a new user's login name, first and last name, password and admin flag, which the caller
 * reads from the properties after the dialog returns true. OK closes the dialog only when a user
 * name is given and the password has at least four characters; the password is not trimmed, so
 * spaces count toward that length.
 */
using System.Windows;

namespace talriNix.Views
{
    public partial class NewUserWindow : Window
    {
        public string UserName => txtUserName.Text.Trim();
        public string Ime => txtFirstName.Text.Trim();
        public string Prezime => txtLastName.Text.Trim();
        public string PasswordValue => pwdPassword.Password;
        public bool IsAdmin => chkAdmin.IsChecked == true;
        public NewUserWindow() { InitializeComponent(); }
        private void Ok_Click(object s, RoutedEventArgs e) { if (string.IsNullOrWhiteSpace(UserName) || PasswordValue.Length < 4) { MessageBox.Show("Unesite korisničko ime. Lozinka mora imati najmanje 4 znaka."); return; } DialogResult = true; }
        private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
    }
}
