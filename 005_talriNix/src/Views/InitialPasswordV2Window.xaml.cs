/*
 * Modal prompt for a signed-in user who has no PasswordV2 yet. It checks the two entries and
 * stores the new password through LoginService, using the current AppSession config and the user's
 * ID.
 */
using System;using talriNix.Services;using System.Windows; using System.Windows.Controls;
namespace talriNix.Views;
public partial class InitialPasswordV2Window:Window
{
 readonly talriNix.Models.UserSession _user;
 public InitialPasswordV2Window(talriNix.Models.UserSession user){InitializeComponent();_user=user;txtUser.Text="Korisnik: "+user.UserName+". PasswordV2 još nije postavljen.";}
 /// <summary>
 /// Requires at least 4 characters and two entries that match exactly under ordinal comparison. A
 /// service error is shown in the status text and leaves the dialog open for another try.
 /// </summary>
 async void Save_Click(object sender,RoutedEventArgs e){txtStatus.Text="";string p1=pwd1.Password,p2=pwd2.Password;if(p1.Length<4){txtStatus.Text="Lozinka mora imati najmanje 4 znaka.";return;}if(!string.Equals(p1,p2,StringComparison.Ordinal)){txtStatus.Text="Lozinke nisu iste.";return;}try{await new LoginService().SetInitialPasswordV2Async(AppSession.Config,_user.ID,p1);DialogResult=true;}catch(Exception ex){txtStatus.Text=ex.Message;}}
 void Cancel_Click(object sender,RoutedEventArgs e){DialogResult=false;}
}
