/*
 * Modal dialog that collects a username, first and last name and a password for an initial admin
 * account; callers read the trimmed values through the properties after a true DialogResult.
 */
using talriNix.Services;using System.Windows; using System.Windows.Controls;
namespace talriNix.Views;
public partial class InitialAdminWindow:Window
{
 public string UserName=>txtUser.Text.Trim();public string PasswordValue=>txtPwd.Password;
 public string Ime=>txtIme.Text.Trim();public string Prezime=>txtPrezime.Text.Trim();public InitialAdminWindow(){InitializeComponent();}
 /// <summary>
 /// Accepts only a non-blank username and a password of at least 6 characters typed the same twice.
 /// The password is not trimmed, unlike the name fields.
 /// </summary>
 private void Ok_Click(object s,RoutedEventArgs e){if(string.IsNullOrWhiteSpace(UserName)||PasswordValue.Length<6||PasswordValue!=txtPwd2.Password){MessageBox.Show("Unesite korisnika i istu lozinku od najmanje 6 znakova.");return;}DialogResult=true;}
 private void Cancel_Click(object s,RoutedEventArgs e){DialogResult=false;}
}
