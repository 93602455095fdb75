/*
 * Lets the user search articles (Roba) for one object, given by _tipObj and _sifObj, and pick one.
 * The filters are name, contained text, catalog, product kind and assortment. The Loaded handler
 * fills the assortment list and applies the initial kind before _loaded enables searching. After
 * that, filter changes go through a 280 ms cancellable delay in ZakazanoTraziAsync, while F5 and
 * the search button call TraziAsync at once. A new article can be created in DlgRobaEdit, saved,
 * and selected in the refreshed grid. Button, double-click or Enter on a row stores it in
 * OdabranaRoba and sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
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
    /// 1 preselects own products, 0 purchased ones, and any other value all; these are the same
    /// codes Proizvod returns.
    /// </summary>
    private readonly int _defaultProizvod;
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Stays false until the Loaded handler has applied its initial values, so the handlers that go
    /// through ZakazanoTraziAsync queue no searches before then.
    /// </summary>
    private bool _loaded;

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
                if (_asortimani.Count > 0) cmbAsortiman.SelectedIndex = 0;

                if (_defaultProizvod == 1) rbVlastiti.IsChecked = true;
                else if (_defaultProizvod == 0) rbNabavljeni.IsChecked = true;
                else rbSvi.IsChecked = true;
                // The combo starts disabled; Asortiman_Checked enables it only while the
                // all-assortments box is unchecked.
                cmbAsortiman.IsEnabled = false;

                // Set only after the radio buttons are set above, so their Checked events return
                // early from ZakazanoTraziAsync instead of each scheduling a search.
                _loaded = true;
                txtNaziv.Focus();
                await TraziAsync();
            }
            catch (Exception ex)
            {
                // Also set on failure, so the filters and F5 still work after the load fails.
                _loaded = true;
                txtRezultat.Text = "Učitavanje nije uspjelo — pokušajte Traži F5.";
                MessageBox.Show(this, ex.Message, "Učitavanje artikala", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };

        // PreviewKeyDown sees keys before the focused text box or grid. F5 searches at once
        // without the delay, and Esc closes the window.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await TraziAsync();
            }
            else if (e.Key == Key.Escape)
            {
                Close();
            }
        };
    }

    /// <summary>
    /// Maps the radio buttons to the repository code: 1 own, 0 purchased, 2 all.
    /// </summary>
    private int Proizvod => rbVlastiti.IsChecked == true ? 1 : rbNabavljeni.IsChecked == true ? 0 : 2;

    /// <summary>
    /// -1 means no assortment filter; it is used when the all-assortments box is checked or nothing
    /// is selected.
    /// </summary>
    private int Asortiman =>
        chkSviAsortimani.IsChecked != true && cmbAsortiman.SelectedItem is Asortiman a ? a.SifAsort : -1;

    private async Task TraziAsync()
    {
        try
        {
            var rb = await _repo.DajTrazeneRobeAsync(_tipObj, _sifObj, Proizvod, Asortiman,
                txtNaziv.Text, txtSadrzi.Text, txtKatalog.Text);
            grid.ItemsSource = rb;
            // A count of 500 or more is reported as a partial list, so 500 rows reads as "the
            // first 500" rather than as a total.
            txtRezultat.Text = rb.Count >= 500
                ? $"Prikazano prvih {rb.Count:N0} — suzi pretragu za precizniji rezultat"
                : $"Pronađeno: {rb.Count:N0}";
            if (rb.Count > 0)
            {
                grid.SelectedIndex = 0;
                grid.ScrollIntoView(rb[0]);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Traženje robe", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ZakazanoTraziAsync()
    {
        if (!_loaded) return;
        // Each call cancels the previous delay, so in a burst of filter edits only the last one
        // runs a search, 280 ms after it.
        _cts?.Cancel();
        _cts = new System.Threading.CancellationTokenSource();
        var token = _cts.Token;
        try
        {
            await Task.Delay(280, token);
            if (!token.IsCancellationRequested) await TraziAsync();
        }
        catch (TaskCanceledException) { }
    }

    private async void Filter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => await ZakazanoTraziAsync();
    private async void Filter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => await ZakazanoTraziAsync();
    private async void Tip_Checked(object sender, RoutedEventArgs e) => await ZakazanoTraziAsync();
    private async void Trazi_Click(object sender, RoutedEventArgs e) => await TraziAsync();

    private async void Asortiman_Checked(object sender, RoutedEventArgs e)
    {
        // The null check covers the event firing before cmbAsortiman has been assigned.
        if (cmbAsortiman != null) cmbAsortiman.IsEnabled = chkSviAsortimani.IsChecked != true;
        await ZakazanoTraziAsync();
    }

    private void Odaberi_Click(object sender, RoutedEventArgs e) => Potvrdi();
    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Potvrdi();
    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Potvrdi(); }
    }
    private void Potvrdi()
    {
        if (grid.SelectedItem is Roba r) { OdabranaRoba = r; DialogResult = true; }
    }

    private async void NoviArtikal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var tarife = await _repo.DajTarifeAsync();
            var asort = await _repo.DajAsortimaneAsync();
            // At least one tariff is needed because the first one is the default passed to
            // DlgRobaEdit; the catch below shows this message.
            if (tarife.Count == 0) throw new InvalidOperationException("Nema definisanih tarifa.");
            var nova = new Roba { SifRob = await _repo.DajNovuSifruRobeAsync(), Jmj = "kom" };
            var dlg = new DlgRobaEdit(nova, tarife, asort, _repo, tarife[0].SifTar) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiRobuAsync(nova, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, true);
            // Narrows the filters to the new article's name so the refreshed grid contains it; the
            // row is then found by SifRob and selected.
            txtNaziv.Text = nova.Naziv;
            txtSadrzi.Text = "";
            txtKatalog.Text = "";
            await TraziAsync();
            var novo = (grid.ItemsSource as IEnumerable<Roba>)?.FirstOrDefault(x => x.SifRob == nova.SifRob);
            if (novo != null) { grid.SelectedItem = novo; grid.ScrollIntoView(novo); }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Novi artikal", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
