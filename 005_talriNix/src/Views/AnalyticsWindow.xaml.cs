/*
 * Lists the current company's records of one type letter, with a search box and create and edit
 * dialogs. The constructor requires a selected company and builds the repository on that company's
 * database. On load, the window first checks whether any legacy T records exist, which decides if
 * the T button is shown, and then fills the grid. The shared `_tip` field drives every load, title
 * and new code. Every change of type, search, save or refresh goes back through `UcitajAsync`.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Views;
using talriNix.Data;
using talriNix.Services;

namespace talriNix.Views;

public partial class AnalyticsWindow : Window
{
    private readonly FinansRepository _repo;
    /// <summary>
    /// Current type letter, starting at "K". Loads, new codes and dialog titles all read it, and
    /// `Type_Click` replaces it.
    /// </summary>
    private string _tip = "K";
    /// <summary>
    /// Token source for the pending debounced search. Each keystroke cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    public AnalyticsWindow()
    {
        InitializeComponent();
        // Fails before the repository is built if no company is selected, so `_repo` is never
        // created without a database.
        if (AppSession.Firma is null) throw new InvalidOperationException("Prvo odaberite firmu.");
        FinansModuleSession.Use();
        _repo = new FinansRepository(DbConnectionFactory.Build(AppSession.Config, AppSession.Firma.Baza));
        txtFirma.Text = $"{AppSession.Firma.Opis} • {AppSession.Firma.BazaGodina}";
        // The legacy check runs before the first load, so the T button's visibility is set before
        // the list appears.
        Loaded += async (_, _) => { await ProvjeriLegacyTAsync(); await UcitajAsync(); };
    }

    private static string NazivTipa(string tip) => tip switch
    {
        "K" => "K - Komitent (kupac / dobavljač)",
        "F" => "F - Interna faktura",
        "V" => "V - Veleprodajni objekat",
        "M" => "M - Maloprodajni objekat",
        "R" => "R - Proizvodnja",
        "S" => "S - Skladište",
        "G" => "G - GP skladište",
        "B" => "B - Blagajna",
        "T" => "T - Mjesto troška",
        _ => tip
    };

    private async Task ProvjeriLegacyTAsync()
    {
        // Any row in Komitenti whose trimmed TIP is 'T' shows the T button. A query or connection
        // failure is treated like no such rows: the button is hidden and the info text is shown.
        if (AppSession.Firma is null) return;
        try
        {
            await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
            await cn.OpenAsync();
            await using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.Komitenti WHERE RTRIM(TIP)='T') THEN 1 ELSE 0 END", cn);
            var legacyPostoji = Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
            btnT.Visibility = legacyPostoji ? Visibility.Visible : Visibility.Collapsed;
            txtTInfo.Visibility = legacyPostoji ? Visibility.Collapsed : Visibility.Visible;
        }
        catch
        {
            btnT.Visibility = Visibility.Collapsed;
            txtTInfo.Visibility = Visibility.Visible;
        }
    }

    private async Task UcitajAsync()
    {
        try
        {
            // Loads at most 500 records of the current type that match the trimmed search text.
            var data = await _repo.DajTrazeneKomitenteAsync(_tip, txtTrazi.Text.Trim(), 500);
            grid.ItemsSource = data;
            txtNaslov.Text = NazivTipa(_tip);
            txtBroj.Text = $"Prikazano: {data.Count:N0}";
            // Selects the first row so Edit works without a click.
            if (data.Count > 0) grid.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Šifarnici / analitike", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Type_Click(object sender, RoutedEventArgs e)
    {
        // A button without a Tag falls back to type K.
        _tip = (sender as FrameworkElement)?.Tag?.ToString() ?? "K";
        txtTrazi.Clear();
        await UcitajAsync();
        txtTrazi.Focus();
    }

    private async void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke restarts a 220 ms wait, so five keys typed 100 ms apart give one load,
        // 220 ms after the last key.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        try
        {
            await Task.Delay(220, token);
            if (!token.IsCancellationRequested) await UcitajAsync();
        }
        catch (OperationCanceledException) { }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await UcitajAsync();

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Blocks a new T record when the legacy check hid the T button.
            if (_tip == "T" && btnT.Visibility != Visibility.Visible)
            {
                MessageBox.Show("Tip T nije aktivan u ovoj legacy bazi.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The code comes from the repository for this type, and the PDV flag starts on only
            // for K.
            var model = new Komitent
            {
                Tip = _tip,
                Sifra = await _repo.DajNovuSifruKomitentaAsync(_tip),
                Pdv = _tip == "K"
            };
            var dlg = new DlgKomitentEdit(_repo, model, true) { Owner = this, Title = "Novi • " + NazivTipa(_tip) };
            // The dialog edits `model` in place, and nothing is saved unless it returns true.
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(model, true);
            // After each K save, the repository is asked to ensure a default vehicle for that
            // record.
            if (_tip == "K") await _repo.OsigurajDefaultVoziloAsync(model.Tip, model.Sifra);
            await UcitajAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Novi zapis", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e) => await UrediOdabraniAsync();
    private async void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => await UrediOdabraniAsync();

    private async Task UrediOdabraniAsync()
    {
        if (grid.SelectedItem is not Komitent selected) return;
        try
        {
            // Rereads the full record, and edits the grid row itself if the repository returns
            // null.
            var full = await _repo.DajKomitentaDetaljnoAsync(selected.Tip, selected.Sifra);
            var model = full ?? selected;
            var dlg = new DlgKomitentEdit(_repo, model, false) { Owner = this, Title = "Izmijeni • " + NazivTipa(_tip) };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(model, false);
            if (_tip == "K") await _repo.OsigurajDefaultVoziloAsync(model.Tip, model.Sifra);
            await UcitajAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Izmjena zapisa", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
