/*
 * Lists the vehicles of one Komitent, identified by its Tip and Sifra, and lets the user add, edit
 * or delete them. Each change is written through the repository, and then Ucitaj reloads the grid.
 * New and edited vehicles are filled in by DlgVoziloEdit, which writes into the Vozilo object it
 * is given. The flag passed to SnimiVoziloAsync tells a new vehicle (true) from an existing one
 * (false).
 */
using System.Windows;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgVozilaKomitenta : Window
{
    private readonly FinansRepository _repo;
    private readonly Komitent _k;

    public DlgVozilaKomitenta(FinansRepository repo, Komitent k)
    {
        InitializeComponent();
        _repo = repo;
        _k = k;
        txtNaslov.Text = $"Vozila — {k.Sifra} {k.Naziv}";
        Loaded += async (_,_) => await Ucitaj();
    }

    /// <summary>
    /// Calls OsigurajDefaultVoziloAsync before reading the list. The first row is selected when
    /// there is one, and an empty list leaves no selection.
    /// </summary>
    private async Task Ucitaj()
    {
        await _repo.OsigurajDefaultVoziloAsync(_k.Tip, _k.Sifra);
        grid.ItemsSource = await _repo.DajVozilaAsync(_k.Tip, _k.Sifra);
        if (grid.Items.Count > 0) grid.SelectedIndex = 0;
    }

    private async void Novo_Click(object s, RoutedEventArgs e)
    {
        // The new vehicle gets its code from the repository before the edit dialog opens, so the
        // dialog shows that code.
        var v = new Vozilo { TipKom = _k.Tip, SifKom = _k.Sifra, Sifra = await _repo.DajNovuSifruVozilaAsync(_k.Tip, _k.Sifra) };
        var w = new DlgVoziloEdit(v) { Owner = this };
        if (w.ShowDialog() == true) { await _repo.SnimiVoziloAsync(v, true); await Ucitaj(); }
    }

    private async void Uredi_Click(object s, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not Vozilo v) return;
        var w = new DlgVoziloEdit(v) { Owner = this };
        if (w.ShowDialog() == true) { await _repo.SnimiVoziloAsync(v, false); await Ucitaj(); }
    }

    private async void Brisi_Click(object s, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not Vozilo v) return;
        // Deletion needs an explicit Yes, and a repository error is shown instead of reloading.
        if (MessageBox.Show($"Obrisati vozilo {v.Sifra} - {v.RegOznaka}?", "Potvrda", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try { await _repo.ObrisiVoziloAsync(v); await Ucitaj(); }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }
}
