/*
 * Lists, adds, edits and deletes the vehicles of one client, reloading the grid from the
 * repository after each saved change. Ucitaj first asks the repository to ensure a default vehicle
 * exists, then loads the list and selects the first row. DlgVoziloEdit writes into the Vozilo it
 * is given only on confirm, so a cancelled edit leaves the object as it was.
 */
using System.Windows;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

/// <summary>
/// CRUD vozila za jednog komitenta.
/// Prikaz uvijek započinje osiguranjem zadanog vozila komitenta.
/// </summary>
public partial class DlgVozilaKomitenta : Window
{
    private readonly FinansRepository _repo;
    private readonly Komitent _k;
    public DlgVozilaKomitenta(FinansRepository repo, Komitent k)
    {
        InitializeComponent();
        _repo = repo; _k = k;
        txtNaslov.Text = $"Vozila — {k.Sifra} {k.Naziv}";
        Loaded += async (_, _) => await Ucitaj();
    }

    private async Task Ucitaj()
    {
        // This runs before the query, so the default vehicle is already in the list that is
        // loaded.
        await _repo.OsigurajDefaultVoziloAsync(_k.Tip, _k.Sifra);
        grid.ItemsSource = await _repo.DajVozilaAsync(_k.Tip, _k.Sifra);
        if (grid.Items.Count > 0) grid.SelectedIndex = 0;
    }

    private async void Novo_Click(object s, RoutedEventArgs e)
    {
        var v = new Vozilo { TipKom = _k.Tip, SifKom = _k.Sifra,
            Sifra = await _repo.DajNovuSifruVozilaAsync(_k.Tip, _k.Sifra) };
        if (new DlgVoziloEdit(v) { Owner = this }.ShowDialog() == true)
        { await _repo.SnimiVoziloAsync(v, true); await Ucitaj(); }
    }

    private async void Uredi_Click(object s, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not Vozilo v) return;
        if (new DlgVoziloEdit(v) { Owner = this }.ShowDialog() == true)
        { await _repo.SnimiVoziloAsync(v, false); await Ucitaj(); }
    }

    private async void Brisi_Click(object s, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not Vozilo v) return;
        if (MessageBox.Show($"Obrisati vozilo {v.Sifra} - {v.RegOznaka}?", "Potvrda",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Errors from deleting are shown in a message box instead of being passed on.
        try { await _repo.ObrisiVoziloAsync(v); await Ucitaj(); }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }
}

/// <summary>Uređivanje jednog vozila.</summary>
public partial class DlgVoziloEdit : Window
{
    private readonly Vozilo _v;
    public DlgVoziloEdit(Vozilo v)
    {
        InitializeComponent(); _v = v;
        txtSifra.Text = v.Sifra.ToString(); txtTip.Text = v.Tip;
        txtReg.Text = v.RegOznaka; txtMarka.Text = v.Marka; txtOpis.Text = v.Opis;
    }
    private void Snimi_Click(object s, RoutedEventArgs e)
    {
        // A blank type becomes "-"; otherwise only the first character of the trimmed text is
        // kept.
        _v.Tip = string.IsNullOrWhiteSpace(txtTip.Text) ? "-" : txtTip.Text.Trim()[..1];
        _v.RegOznaka = string.IsNullOrWhiteSpace(txtReg.Text) ? "NEPOZNATO" : txtReg.Text.Trim();
        _v.Marka = txtMarka.Text.Trim(); _v.Opis = txtOpis.Text.Trim();
        DialogResult = true;
    }
}
