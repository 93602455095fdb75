/*
 * Lets the user find and pick a Komitent of one type (_tipKom) by typing a query, showing at most
 * 150 matches from FinansRepository. Typing restarts a 220 ms delay before UcitajAsync runs, and a
 * version counter plus a text comparison let only the newest query's rows reach the grid. New and
 * Edit open DlgKomitentEdit, save through the repository, ensure a default vehicle for the record,
 * and reload. Choosing a row by button, double-click or Enter stores it in OdabraniKomitent and
 * sets DialogResult to true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgTraziKomitenta : Window
{
    private readonly FinansRepository _repo;
    private readonly string _tipKom;
    /// <summary>
    /// Cancels the pending debounce delay; it is replaced on every keystroke and cancelled when the
    /// window closes.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Bumped by each keystroke and each load; a load whose captured value no longer matches this
    /// field discards its result.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// Set on Closed so searches that finish late no longer touch the controls and text events are
    /// ignored.
    /// </summary>
    private bool _closed;
    public Komitent? OdabraniKomitent { get; private set; }

    public DlgTraziKomitenta(FinansRepository repo, string tipKom)
    {
        InitializeComponent();
        _repo = repo;
        _tipKom = tipKom;
        Loaded += async (_, _) =>
        {
            txtTrazi.Focus();
            // First search runs with an empty query, so the grid is filled before anything is
            // typed.
            try { await UcitajAsync(""); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Pretraga komitenta"); }
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _cts?.Cancel();
            _cts?.Dispose();
        };
    }

    private async System.Threading.Tasks.Task UcitajAsync(string q)
    {
        var version = ++_searchVersion;
        var rows = await _repo.DajTrazeneKomitenteAsync(_tipKom, q, 150);
        // Drops stale results. For example, a load for "ab" captures version 3, then typing "c"
        // raises TextChanged and makes it 4, so when "ab" returns 3 != 4 and the grid waits for
        // "abc". The text check also rejects rows whose query no longer matches the box.
        if (_closed || version != _searchVersion || txtTrazi.Text.Trim() != q) return;
        grid.ItemsSource = rows;
        txtBroj.Text = $"Prikazano: {rows.Count:N0}";
        if (rows.Count > 0) grid.SelectedIndex = 0;
    }

    private async void TxtTrazi_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_closed) return;
        // Invalidates any load already waiting on the repository, even before the new delay ends.
        _searchVersion++;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new System.Threading.CancellationTokenSource();
        var token = _cts.Token;
        try
        {
            // Another keystroke cancels this token, so the delay throws
            // OperationCanceledException, which is swallowed below; only the last keystroke in a
            // burst searches.
            await System.Threading.Tasks.Task.Delay(220, token);
            if (!token.IsCancellationRequested) await UcitajAsync(txtTrazi.Text.Trim());
        }
        catch (System.OperationCanceledException) { }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Traženje komitenta", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Novi_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var kom = new Komitent { Tip = _tipKom, Sifra = await _repo.DajNovuSifruKomitentaAsync(_tipKom) };
            var dlg = new DlgKomitentEdit(_repo, kom, true) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(kom, true);
            // Runs after every save, for new and edited komitents alike.
            await _repo.OsigurajDefaultVoziloAsync(kom.Tip, kom.Sifra);
            var sif = kom.Sifra;
            // Putting the new code in the box also raises TextChanged, which schedules its own
            // delayed search for the same text; the direct load below fills the grid without
            // waiting for that delay.
            txtTrazi.Text = sif.ToString();
            await UcitajAsync(sif.ToString());
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Novi komitent", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Uredi_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not Komitent sel) return;
        try
        {
            var detailed = await _repo.DajKomitentaDetaljnoAsync(sel.Tip, sel.Sifra);
            // Falls back to the grid row if the detailed lookup returns null; the edit dialog
            // changes this object, which is then saved.
            var kom = detailed ?? sel;
            var dlg = new DlgKomitentEdit(_repo, kom, false) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(kom, false);
            await _repo.OsigurajDefaultVoziloAsync(kom.Tip, kom.Sifra);
            await UcitajAsync(txtTrazi.Text.Trim());
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Uredi komitenta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Odaberi_Click(object sender, RoutedEventArgs e) => Potvrdi();
    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Potvrdi();
    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Potvrdi(); }
    }
    private void Potvrdi()
    {
        // Does nothing when no row is selected.
        if (grid.SelectedItem is Komitent k) { OdabraniKomitent = k; DialogResult = true; }
    }
}
