/*
 * Administrator-only window for managing users: it lists them in a grid and opens dialogs to
 * create a user, edit a user's rights or objects for a chosen company and business year, or reset
 * a password. The constructor demands administrator rights before building its controls, and the
 * data is loaded only once the window raises Loaded. The company combo holds FirmaChoice wrappers,
 * and the company is preselected from the constructor argument or the session. Each action checks
 * AppSession.User.Admin again. Rights and objects need both a company and a user row, while a
 * password reset needs only a user row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views;

public partial class UsersWindow : Window
{
    private readonly UserService svc = new();
    private readonly Firma preferredFirma;
    private List<Firma> firme = new();

    public UsersWindow(Firma firma = null)
    {
        // Called before InitializeComponent, so the check runs before any controls are created.
        UserService.DemandAdministrator();
        InitializeComponent();
        // A company passed to the constructor takes precedence over the session's company.
        preferredFirma = firma ?? AppSession.Firma;
        Loaded += async (_, __) => await InitAsync();
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        grid.ItemsSource = await svc.GetUsersAsync(AppSession.Config);
        firme = await new CompanyService().GetAllAsync(AppSession.Config);
        cmbFirma.ItemsSource = firme.Select(f => new FirmaChoice(f)).ToList();
        if (preferredFirma != null)
            cmbFirma.SelectedItem = cmbFirma.Items.Cast<FirmaChoice>().FirstOrDefault(x => x.Firma.Baza == preferredFirma.Baza);
        // Falls back to the first company when there is no preference or no match, and leaves the
        // combo empty only when there are no companies at all.
        if (cmbFirma.SelectedIndex < 0 && cmbFirma.Items.Count > 0) cmbFirma.SelectedIndex = 0;
        UpdateFirmaInfo();
    }

    /// <summary>
    /// Null when nothing is selected; callers check for this before opening a dialog.
    /// </summary>
    private Firma SelectedFirma => (cmbFirma.SelectedItem as FirmaChoice)?.Firma;

    private void Firma_Changed(object sender, SelectionChangedEventArgs e) => UpdateFirmaInfo();

    private void UpdateFirmaInfo()
    {
        var f = SelectedFirma;
        firmaInfo.Text = f == null ? "Nije odabrana firma." : $"Prava se uređuju za: {f.Opis}  |  Poslovna godina: {f.BazaGodina}  |  Baza: {f.Baza}";
    }

    private async void New_Click(object s, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može uređivati prava."); return; }
        var win = new NewUserWindow { Owner = this };
        if (win.ShowDialog() == true)
        {
            await svc.CreateAsync(AppSession.Config, win.UserName, win.PasswordValue, win.Ime, win.Prezime, win.IsAdmin);
            // The grid is reloaded so the new user appears.
            grid.ItemsSource = await svc.GetUsersAsync(AppSession.Config);
        }
    }

    private void Rights_Click(object s, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može uređivati prava."); return; }
        var firma = SelectedFirma;
        if (firma == null) { MessageBox.Show("Odaberite firmu / poslovnu godinu."); return; }
        if (grid.SelectedItem is not UserRow row) { MessageBox.Show("Odaberite korisnika."); return; }
        new UserRightsWindow(row, firma) { Owner = this }.ShowDialog();
    }

    private void Objects_Click(object s, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može uređivati prava."); return; }
        var firma = SelectedFirma;
        if (firma == null) { MessageBox.Show("Odaberite firmu / poslovnu godinu."); return; }
        if (grid.SelectedItem is not UserRow row) { MessageBox.Show("Odaberite korisnika."); return; }
        new UserObjectsWindow(row, firma) { Owner = this }.ShowDialog();
    }

    private void Password_Click(object s, RoutedEventArgs e)
    {
        if (!AppSession.User.Admin) { MessageBox.Show("Samo administrator može mijenjati lozinku drugom korisniku."); return; }
        if (grid.SelectedItem is not UserRow row) { MessageBox.Show("Odaberite korisnika."); return; }
        new ChangePasswordWindow(row, isAdminReset: true) { Owner = this }.ShowDialog();
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();

    private sealed class FirmaChoice
    {
        public Firma Firma { get; }
        /// <summary>
        /// Joins the description, business year and database with bullets, e.g. "Alfa  •  2024  •
        /// ALFA24".
        /// </summary>
        public string DisplayName => $"{Firma.Opis}  •  {Firma.BazaGodina}  •  {Firma.Baza}";
        public FirmaChoice(Firma firma) => Firma = firma;
    }
}
