/*
 * Shows a searchable list of Komitent records of one type, taken from FinansRepository, and lets
 * the user create or edit a record before picking one. Each keystroke in the search box restarts a
 * 220 ms delay, so only the last text typed within that window reaches the repository, and each
 * load replaces the grid and selects the first row. Created and edited records are saved, passed
 * to OsigurajDefaultVoziloAsync with their Tip and Sifra, and then the list is reloaded.
 * Double-click, Enter or the select button stores the selected row in OdabraniKomitent and closes
 * the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgTraziKomitenta : Window
{
    private readonly FinansRepository _repo;
    private readonly string _tipKom;
    /// <summary>
    /// Cancels the pending delayed search when newer text arrives; it is replaced on every
    /// keystroke.
    /// </summary>
    private CancellationTokenSource? _cts;

    public Komitent? OdabraniKomitent { get; private set; }

    public DlgTraziKomitenta(FinansRepository repo, string tipKom)
    {
        InitializeComponent();
        _repo = repo; _tipKom = tipKom;
        // F4 is caught at window level in the preview phase, so it opens the edit dialog for the
        // selected row even while the search box has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F4)
            {
                e.Handled = true;
                Uredi_Click(this, new RoutedEventArgs());
            }
        };
        Loaded += async (_, _) =>
        {
            txtTrazi.Focus();
            try { await UcitajAsync(""); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Traženje komitenta", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
    }

    private async Task UcitajAsync(string q)
    {
        // At most 150 rows are requested. The first load, started from Loaded, passes an empty
        // query.
        var lista = await _repo.DajTrazeneKomitenteAsync(_tipKom, q, 150);
        grid.ItemsSource = lista;
        txtBroj.Text = $"Prikazano: {lista.Count:N0}";
        // Selecting row 0 lets Enter or the select button confirm the first match at once. An
        // empty result leaves nothing selected, so Potvrdi does nothing.
        if (lista.Count > 0) grid.SelectedIndex = 0;
    }

    private async void TxtTrazi_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Example: typing "ab" quickly cancels the delay started for "a". That delay ends in
        // OperationCanceledException, which is ignored, so only "ab" is searched.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        try
        {
            await Task.Delay(220, token);
            if (token.IsCancellationRequested) return;
            await UcitajAsync(txtTrazi.Text.Trim());
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Traženje komitenta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Novi_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var komitent = new Komitent { Tip = _tipKom, Sifra = await _repo.DajNovuSifruKomitentaAsync(_tipKom) };
            var dlg = new DlgKomitentEdit(_repo, komitent, true) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(komitent, true);
            await _repo.OsigurajDefaultVoziloAsync(komitent.Tip, komitent.Sifra);
            // The list is reloaded with the new code as the query so that the new record is shown.
            // The search box keeps its old text.
            await UcitajAsync(komitent.Sifra.ToString());
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Novi komitent", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Uredi_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not Komitent izabran) return;
        try
        {
            // The fuller record is loaded for editing. If the repository returns null, the grid
            // row itself is edited.
            var detalj = await _repo.DajKomitentaDetaljnoAsync(izabran.Tip, izabran.Sifra)
                         ?? izabran;
            var dlg = new DlgKomitentEdit(_repo, detalj, false) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(detalj, false);
            await _repo.OsigurajDefaultVoziloAsync(detalj.Tip, detalj.Sifra);
            await UcitajAsync(txtTrazi.Text.Trim());
            // The old row object is no longer in the reloaded grid, so the record with the same
            // Tip and Sifra is looked up in the new list and selected.
            if (grid.ItemsSource is IEnumerable<Komitent> lista)
            {
                var osvjezen = lista.FirstOrDefault(x => x.Tip == detalj.Tip && x.Sifra == detalj.Sifra);
                if (osvjezen is not null)
                {
                    grid.SelectedItem = osvjezen;
                    grid.ScrollIntoView(osvjezen);
                }
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Uredi komitenta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Odaberi_Click(object sender, RoutedEventArgs e) => Potvrdi();
    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Potvrdi();
    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Potvrdi();
    }

    private void Potvrdi()
    {
        if (grid.SelectedItem is not Komitent k) return;
        OdabraniKomitent = k;
        // Setting DialogResult closes the window opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}
