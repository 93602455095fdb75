/*
 * Lets the user pick a Konto entry from a searchable list supplied by FinansRepository and returns
 * its code and description. Search text is debounced by 180 ms through a cancellable delay, and
 * each load shows at most 200 rows with the first one selected. Double-click, Enter or the select
 * button copies the selected row into OdabraniKonto and OdabraniOpis and closes the dialog with a
 * true result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FinansWpf.Data;

namespace FinansWpf.Views;

public partial class DlgTraziKonto : Window
{
    private readonly FinansRepository _repo;
    private CancellationTokenSource? _cts;

    public string OdabraniKonto { get; private set; } = "";
    public string OdabraniOpis { get; private set; } = "";

    public DlgTraziKonto(FinansRepository repo)
    {
        InitializeComponent();
        _repo = repo;
        Loaded += async (_, _) =>
        {
            txtTrazi.Focus();
            await Ucitaj("");
        };
    }

    private async Task Ucitaj(string q)
    {
        // The repository tuples become KontoRed rows, so Potvrdi can read Konto and Opis by name.
        var lista = (await _repo.DajTrazenaKontaAsync(q, 200)).Select(x => new KontoRed
        {
            Konto = x.Item1, Opis = x.Item2
        }).ToList();
        grid.ItemsSource = lista;
        if (lista.Count > 0) grid.SelectedIndex = 0;
    }

    private async void Trazi_Changed(object sender, TextChangedEventArgs e)
    {
        // A newer keystroke cancels the earlier delay, and its OperationCanceledException is
        // swallowed below, so only the last text is loaded.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var t = _cts.Token;
        try
        {
            await Task.Delay(180, t);
            if (!t.IsCancellationRequested) await Ucitaj(txtTrazi.Text.Trim());
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Konta"); }
    }

    private void Odaberi_Click(object sender, RoutedEventArgs e) => Potvrdi();
    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Potvrdi();
    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Potvrdi();
    }

    private void Potvrdi()
    {
        if (grid.SelectedItem is not KontoRed k) return;
        OdabraniKonto = k.Konto;
        OdabraniOpis = k.Opis;
        DialogResult = true;
    }

    /// <summary>
    /// Row type for the grid. Its init-only properties keep each row fixed after Ucitaj builds it.
    /// </summary>
    private sealed class KontoRed
    {
        public string Konto { get; init; } = "";
        public string Opis { get; init; } = "";
    }
}
