/*
 * Lets the user pick a company from the list in the settings database, narrow it with a search
 * box, and open it. LoadData fetches every record into `all`, ApplyFilter rebuilds the grid from
 * that list, and a requested or last-used database is then reselected, with the first row as
 * fallback. The Open button, a double click and Enter all go through Open, which the `opening`
 * flag keeps from overlapping. A successful open closes the dialog with DialogResult true, and the
 * create and new-year dialogs reload the list after they succeed.
 */
using talriNix.Models; using talriNix.Services;
using System.Windows;
namespace talriNix.Views;
public partial class CompanySelectionWindow : Window
{
    /// <summary>
    /// Set while Open awaits the service, so a second click, double click or Enter in that time
    /// returns at once.
    /// </summary>
    bool opening;
    /// <summary>
    /// `all` holds the unfiltered result of the last load; the grid only ever shows a filtered copy
    /// of it.
    /// </summary>
    private readonly CompanyService svc=new CompanyService(); private List<Firma> all=new();
    public CompanySelectionWindow()
    {
        InitializeComponent();
        Title += " — FIRME R2 28.10 — SQL: " + AppSession.Config.Server + " / " + AppSession.Config.SettingsDatabase;
        txtUser.Text = $"{AppSession.User.UserName}  •  {AppSession.User.Ime} {AppSession.User.Prezime}".Trim();
        // Loading waits for Loaded, so the window shows before the query ends; New, New year and
        // Users are enabled only for admin users.
        Loaded+=async(_,__)=>await LoadData(); btnNew.IsEnabled=btnNewYear.IsEnabled=btnUsers.IsEnabled=AppSession.User.Admin;
    }
    async Task LoadData(string? selectDatabase=null)
    {
        try
        {
            all=await svc.GetAllAsync(AppSession.Config);
            txtTotal.Text=all.Count.ToString();
            // The filter runs before reselection, which searches grid.Items, so a wanted database
            // hidden by the current search text is not found and the first visible row is
            // selected.
            ApplyFilter();
            // An explicit argument wins; otherwise the last database stored by
            // ConfigurationService is used.
            var wanted=selectDatabase ?? new ConfigurationService().LoadLastDatabase();
            if(!string.IsNullOrWhiteSpace(wanted))
            {
                var selected=grid.Items.Cast<Firma>().FirstOrDefault(x=>x.Baza.Equals(wanted,StringComparison.OrdinalIgnoreCase));
                if(selected!=null){grid.SelectedItem=selected;grid.ScrollIntoView(selected);return;}
            }
            if(grid.Items.Count>0)grid.SelectedIndex=0;
        }
        catch(Exception ex)
        {
            // On failure the list is emptied, so the grid shows no rows from an earlier load.
            all.Clear();
            ApplyFilter();
            txtTotal.Text="0";
            MessageBox.Show(this,"Lista firmi iz Settings baze nije dostupna. Provjerite vezu pa pokušajte ponovo.\n"+ex.Message,"Izbor firme",MessageBoxButton.OK,MessageBoxImage.Warning);
        }
    }
    async void Reload_Click(object sender,RoutedEventArgs e)=>await LoadData();
    void ApplyFilter()
    {
        // A blank query keeps every record; otherwise a record stays if any of five fields
        // contains the trimmed text, ignoring case. BazaGodina is compared as text, so "202"
        // matches year 2024.
        var q=txtSearch?.Text?.Trim()??""; var qry=all.Where(f=>string.IsNullOrWhiteSpace(q)||f.Opis.Contains(q,StringComparison.OrdinalIgnoreCase)||f.Firma1.Contains(q,StringComparison.OrdinalIgnoreCase)||f.Baza.Contains(q,StringComparison.OrdinalIgnoreCase)||f.BazaPrefix.Contains(q,StringComparison.OrdinalIgnoreCase)||f.BazaGodina.ToString().Contains(q,StringComparison.OrdinalIgnoreCase)); var list=qry.ToList(); grid.ItemsSource=list; txtFiltered.Text=list.Count.ToString();
    }
    void Search_Changed(object sender,System.Windows.Controls.TextChangedEventArgs e)=>ApplyFilter();
    async Task Open()
    {
        if(opening)
            return;
        // This returns before `opening` is set, so the flag stays clear.
        if(grid.SelectedItem is not Firma selected){MessageBox.Show("Odaberite firmu.");return;}
        opening=true;grid.IsEnabled=false;Cursor=System.Windows.Input.Cursors.Wait;
        try
        {
            (bool ok,string message)=await svc.OpenAsync(AppSession.Config,selected,AppSession.User);
            // A false result leaves the dialog open, and the finally block still re-enables the
            // grid.
            if(!ok){MessageBox.Show(message,"talriNix",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
            DialogResult=true;
        }
        catch(Exception ex)
        {
            MessageBox.Show(this,"Baza firme nije otvorena. Možete odabrati drugu firmu.\n"+ex.Message,"Greška konekcije",MessageBoxButton.OK,MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every exit, including the early return and exceptions, so the window becomes
            // usable again.
            opening=false;grid.IsEnabled=true;Cursor=null;
        }
    }
    async void Open_Click(object s,RoutedEventArgs e)=>await Open();
    async void Open_Double(object s,System.Windows.Input.MouseButtonEventArgs e)=>await Open();
    async void New_Click(object s,RoutedEventArgs e){var w=new CreateCompanyWindow{Owner=this};if(w.ShowDialog()==true)await LoadData();}
    async void NewYear_Click(object sender,RoutedEventArgs e)
    {
        if(grid.SelectedItem is not Firma selected)
        {
            MessageBox.Show("Označite firmu iz koje otvarate novu poslovnu godinu.");
            return;
        }
        var w=new NewBusinessYearWindow(selected) { Owner=this };
        if(w.ShowDialog()==true)
            await LoadData(w.CreatedFirma?.Baza);
    }
    /// <summary>
    /// The users window gets the selected company, or null when no row is selected.
    /// </summary>
    void Users_Click(object s,RoutedEventArgs e){new UsersWindow(grid.SelectedItem as Firma){Owner=this}.ShowDialog();}
    async void Grid_KeyDown(object sender,System.Windows.Input.KeyEventArgs e)
    {
        if(e.Key==System.Windows.Input.Key.Enter)
        {
            // Marked handled so the grid does not act on Enter itself as well.
            e.Handled=true;
            await Open();
        }
    }
    private void Cancel_Click(object s,RoutedEventArgs e)=>DialogResult=false;
}
