/*
 * Lets an admin create a company database for a year and description, and closes with DialogResult
 * true so the caller reloads. The constructor closes at once for non-admins, and Create_Click
 * checks again.
 */
using talriNix.Services; using System.Windows;
namespace talriNix.Views;
public partial class CreateCompanyWindow:Window
{
    public CreateCompanyWindow(){InitializeComponent();txtGodina.Text=DateTime.Today.Year.ToString();if(!AppSession.User.Admin){MessageBox.Show("Samo administrator može kreirati novu firmu.");Close();}}
    async void Create_Click(object s,RoutedEventArgs e)
    {
        if(!AppSession.User.Admin){MessageBox.Show("Samo administrator može kreirati novu firmu.");return;}
        // The year must parse as an integer and the description must not be blank; the prefix may
        // be empty.
        if(!int.TryParse(txtGodina.Text,out var g)||string.IsNullOrWhiteSpace(txtOpis.Text)){MessageBox.Show("Unesite godinu i naziv firme.");return;}
        // On failure the message goes to the status text and the window stays open.
        try{status.Text="Kreiranje baze i SQL objekata...";await new DatabaseInstallerService().CreateCompanyAsync(AppSession.Config,txtPrefix.Text.Trim(),g,txtOpis.Text.Trim(),0);DialogResult=true;}
        catch(Exception ex){status.Text=ex.Message;}
    }
    void Cancel_Click(object s,RoutedEventArgs e)=>DialogResult=false;
}
