/*
 * Searches Roba records for the object given by tipObj and sifObj and returns the chosen record in
 * OdabranaRoba. The filters are three text boxes, a radio-button group and an optional Asortiman.
 * Loaded fills the Asortiman list and sets the initial radio button, then runs the first search.
 * Every later filter change goes through ZakazanoTraziAsync, which waits 280 ms and is cancelled
 * by the next change, while F5 and the search button call TraziAsync at once. Editing (F4 or
 * button) and creating open DlgRobaEdit, save through SnimiRobuAsync, rerun the search and
 * reselect the record by SifRob.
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

public partial class DlgTraziRobu : Window
{
    private readonly FinansRepository _repo;
    private readonly string _tipObj;
    private readonly int _sifObj;
    /// <summary>
    /// Uses the same values as the Proizvod property: 1 checks rbVlastiti, 0 checks rbNabavljeni,
    /// and any other value checks rbSvi.
    /// </summary>
    private readonly int _defaultProizvod; // 0 nes, 1 proiz, 2 svi
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Stays false until Loaded has set up the controls, so change handlers raised during that
    /// setup do not start searches.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set while the edit flow runs, so a second F4 or click cannot open another edit dialog.
    /// </summary>
    private bool _uredujeArtikal;

    public Roba? OdabranaRoba { get; private set; }
    private List<Asortiman> _asortimani = new();

    public DlgTraziRobu(FinansRepository repo, string tipObj, int sifObj, int defaultProizvod = 2)
    {
        InitializeComponent();
        _repo = repo;
        _tipObj = tipObj;
        _sifObj = sifObj;
        _defaultProizvod = defaultProizvod;

        Loaded += async (_, _) =>
        {
            try
            {
                _asortimani = await _repo.DajAsortimaneAsync();
                cmbAsortiman.ItemsSource = _asortimani;
                // Selecting the first Asortiman and checking a radio button can raise the change
                // handlers. _loaded is still false at this point, so ZakazanoTraziAsync ignores
                // them.
                if (_asortimani.Count > 0) cmbAsortiman.SelectedIndex = 0;

                if (_defaultProizvod == 1) rbVlastiti.IsChecked = true;
                else if (_defaultProizvod == 0) rbNabavljeni.IsChecked = true;
                else rbSvi.IsChecked = true;

                // The combo box starts disabled. Asortiman_Checked enables it again only when the
                // all-Asortiman check box is cleared.
                cmbAsortiman.IsEnabled = false;
                _loaded = true;
                txtNaziv.Focus();
                await TraziAsync();
            }
            catch (Exception ex)
            {
                // _loaded is set even on failure, so later filter changes and F5 can still retry
                // the search.
                _loaded = true;
                txtRezultat.Text = "Učitavanje nije uspjelo — pokušajte Traži F5.";
                MessageBox.Show(this, ex.Message, "Učitavanje artikala", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await TraziAsync();
            }
            else if (e.Key == Key.F4)
            {
                e.Handled = true;
                IzmijeniArtikal_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                // Escape closes without setting DialogResult, so ShowDialog returns false and
                // OdabranaRoba stays null.
                Close();
            }
        };
    }

    /// <summary>
    /// Example: with rbNabavljeni checked this is 0. With neither rbVlastiti nor rbNabavljeni
    /// checked it is 2.
    /// </summary>
    private int Proizvod => rbVlastiti.IsChecked == true ? 1 : rbNabavljeni.IsChecked == true ? 0 : 2;
    /// <summary>
    /// Yields -1 when the all check box is ticked or nothing is selected in the combo box;
    /// otherwise it yields the selected SifAsort.
    /// </summary>
    private int Asortiman => chkSviAsortimani.IsChecked == true
        ? -1
        : (cmbAsortiman.SelectedItem as Asortiman)?.SifAsort ?? -1;

    private async Task TraziAsync()
    {
        try
        {
            // At most 500 rows are requested, and the status message below relies on that same
            // cap.
            var lista = await _repo.DajTrazeneRobeAsync(_tipObj, _sifObj, Proizvod, Asortiman,
                txtNaziv.Text, txtSadrzi.Text, txtKatalog.Text, false, 500);
            grid.ItemsSource = lista;
            // Example: a result of exactly 500 rows may be cut off, so the text asks the user to
            // narrow the search. A result of 499 rows shows as a plain count.
            txtRezultat.Text = lista.Count >= 500
                ? $"Prikazano prvih {lista.Count:N0} — suzi pretragu za precizniji rezultat"
                : $"Pronađeno: {lista.Count:N0}";
            if (lista.Count > 0)
            {
                grid.SelectedIndex = 0;
                grid.ScrollIntoView(lista[0]);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Traženje robe", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ZakazanoTraziAsync()
    {
        // Before Loaded finishes, filter changes are dropped rather than queued.
        if (!_loaded) return;
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        try
        {
            // Each call cancels the previous token, so rapid changes leave only the last delay
            // running. Cancelled delays end in the ignored OperationCanceledException.
            await Task.Delay(280, token);
            if (token.IsCancellationRequested) return;
            await TraziAsync();
        }
        catch (OperationCanceledException) { }
    }

    private async void Filter_TextChanged(object sender, TextChangedEventArgs e)
    {
        await ZakazanoTraziAsync();
    }

    private async void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        await ZakazanoTraziAsync();
    }

    private async void Tip_Checked(object sender, RoutedEventArgs e)
    {
        await ZakazanoTraziAsync();
    }

    private async void Trazi_Click(object sender, RoutedEventArgs e)
    {
        await TraziAsync();
    }

    private async void Asortiman_Checked(object sender, RoutedEventArgs e)
    {
        // This handler can fire while InitializeComponent is still building the window, before
        // cmbAsortiman is assigned, which is why the null check is needed.
        if (cmbAsortiman != null)
            cmbAsortiman.IsEnabled = chkSviAsortimani.IsChecked != true;
        await ZakazanoTraziAsync();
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
        if (grid.SelectedItem is not Roba r) return;
        OdabranaRoba = r;
        DialogResult = true;
    }

    private async void IzmijeniArtikal_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the request while a previous edit is still in progress.
        if (_uredujeArtikal) return;
        if (grid.SelectedItem is not Roba izabrano)
        {
            MessageBox.Show(this, "Prvo označi artikal u listi.", "Izmjena artikla");
            return;
        }
        _uredujeArtikal = true;
        // A pending debounced search is cancelled so that it cannot replace the grid while the
        // edit dialog is open.
        _cts?.Cancel();
        try
        {
            var tarife = await _repo.DajTarifeAsync();
            var detalji = await _repo.DajDetaljeRobeAsync(izabrano.SifRob);
            var asortimani = await _repo.DajAsortimaneAsync();
            // The dialog gets a new Roba filled from the selected row's fields, so the grid row
            // object is not the one handed to it.
            var roba = new Roba
            {
                SifRob = izabrano.SifRob,
                BarKod = izabrano.BarKod,
                Naziv = izabrano.Naziv,
                Jmj = izabrano.Jmj,
                Nc = izabrano.Nc,
                Tarifa = izabrano.Tarifa,
                PdvProc = izabrano.PdvProc
            };
            // The seven detail values from DajDetaljeRobeAsync are passed in order. The flag is
            // false here and true in NoviArtikal_Click, matching the flag later given to
            // SnimiRobuAsync.
            var dlg = new DlgRobaEdit(roba, tarife, asortimani, _repo,
                detalji.Item1, detalji.Item2, detalji.Item3, detalji.Item4, detalji.Item5, detalji.Item6, detalji.Item7,
                false, _tipObj, _sifObj)
                { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Values chosen in the dialog are read from its properties; roba carries the remaining
            // fields.
            await _repo.SnimiRobuAsync(roba, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, false);
            await TraziAsync();
            // The search reruns with the filters unchanged. If the edited SifRob is no longer in
            // the results, the status text explains why instead of selecting it.
            if (grid.ItemsSource is IEnumerable<Roba> items)
            {
                var osvjezen = items.FirstOrDefault(x => x.SifRob == roba.SifRob);
                if (osvjezen is not null)
                {
                    grid.SelectedItem = osvjezen;
                    grid.ScrollIntoView(osvjezen);
                }
                else
                {
                    txtRezultat.Text = "Artikal je izmijenjen; više ne odgovara trenutnim filterima pretrage.";
                }
            }
            else
            {
                txtRezultat.Text = "Artikal je izmijenjen; više ne odgovara trenutnim filterima pretrage.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Izmjena artikla", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleared in finally, so a failed or cancelled edit does not block later edits.
            _uredujeArtikal = false;
        }
    }

    private async void NoviArtikal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var tarife = await _repo.DajTarifeAsync();
            var asort = await _repo.DajAsortimaneAsync();
            // The first tarifa's SifTar is the dialog's default, so an empty list is rejected
            // before a new code is fetched.
            if (tarife.Count == 0) throw new InvalidOperationException("Nema definisanih tarifa.");
            var roba = new Roba
            {
                SifRob = await _repo.DajNovuSifruRobeAsync(),
                Jmj = "kom"
            };
            var dlg = new DlgRobaEdit(roba, tarife, asort, _repo, tarife[0].SifTar, 0d, 1d, 0, "", 0, false, true, _tipObj, _sifObj)
                { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiRobuAsync(roba, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, true);

            // The filters are reset to the new name alone, so the next search is narrowed to that
            // name before the new SifRob is looked up and selected.
            txtNaziv.Text = roba.Naziv;
            txtSadrzi.Text = "";
            txtKatalog.Text = "";
            await TraziAsync();
            if (grid.ItemsSource is IEnumerable<Roba> items)
            {
                var novi = items.FirstOrDefault(x => x.SifRob == roba.SifRob);
                if (novi is not null)
                {
                    grid.SelectedItem = novi;
                    grid.ScrollIntoView(novi);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Novi artikal", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
