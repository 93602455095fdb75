/*
 * A WPF dialog for creating or editing an article (`Roba`), including its tariff, assortment,
 * margins and selling price. In new-article mode, entering a code looks the article up in the
 * repository and copies the result into the caller's `Roba` instance. The margin and price fields
 * are kept in step in both directions: price is computed from cost, margin and VAT, and margin is
 * computed back from price. Saving validates the inputs, writes them onto `Roba`, fills the extra
 * output properties and closes the dialog with a true result. Side buttons open the tariff and
 * assortment dialogs, then reload the matching combo box.
 */
using talriNix.Shared.Numbers;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FinansWpf.Views;

public partial class DlgRobaEdit : Window
{
    /// <summary>
    /// Fixed at construction from `novi`; it enables lookup by code even after a lookup turns
    /// `Novi` to false.
    /// </summary>
    private readonly bool _unosPoSifri;
    private readonly string _tipObj;
    private readonly int _sifObj;
    /// <summary>
    /// Trimmed code text of the last successful lookup, so that repeated focus loss, Enter or save
    /// does not reload the same article.
    /// </summary>
    private string? _ucitanaSifra;
    /// <summary>
    /// Serialises lookups, because focus loss, Enter and save can each start `UcitajSifruAsync`
    /// while an earlier call is still awaiting the repository.
    /// </summary>
    private readonly SemaphoreSlim _sifraLock = new(1, 1);
    private readonly FinansRepository? _repo;
    /// <summary>
    /// Starts from the constructor argument and is reset after each lookup to whether the
    /// repository found the code.
    /// </summary>
    public bool Novi { get; private set; }

    /// <summary>
    /// Returns true when no lookup applies or the lookup succeeded. Returns false for a
    /// non-positive or non-numeric code, for text that changed during the await, or after a shown
    /// error. `Snimi_Click` aborts on false.
    /// </summary>
    private async Task<bool> UcitajSifruAsync()
    {
        if (!_unosPoSifri || _repo is null) return true;

        await _sifraLock.WaitAsync();
        try
        {
            var sifraText = txtSifra.Text.Trim();
            if (sifraText == _ucitanaSifra) return true;
            if (!int.TryParse(sifraText, out var sifra) || sifra <= 0) return false;

            var r = await _repo.DajRobuDetaljnoAsync(_tipObj, _sifObj, sifra);
            // Details are fetched only for an existing article; a new code gets an all-zero tuple
            // instead.
            var detalji = r is null ? (TarifaId: 0, MinKol: 0d, Pak: 0d, Proizvod: 0, KatId: "", Asortiman: 0, Zaustavi: false) : await _repo.DajDetaljeRobeAsync(sifra);
            // The user edited the code while the repository was awaited, so this result is stale.
            // `_ucitanaSifra` stays unchanged, so the next call loads again.
            if (txtSifra.Text.Trim() != sifraText) return false;

            Novi = r is null;
            r ??= new Roba { SifRob = sifra, Jmj = "kom" };
            // Copies every readable and writable property onto the instance the caller passed in,
            // so the caller's reference holds the loaded data. For an unknown code it is
            // overwritten with a fresh `Roba` carrying only the code and "kom".
            foreach (var p in typeof(Roba).GetProperties().Where(p => p.CanRead && p.CanWrite))
                p.SetValue(Roba, p.GetValue(r));

            txtBarKod.Text = r.BarKod; txtNaziv.Text = r.Naziv; txtJmj.Text = r.Jmj;
            txtNc.Text = r.Nc.ToString("N4"); txtMinKol.Text = (Novi ? 0 : detalji.MinKol).ToString("N3");
            txtPak.Text = (Novi ? 1 : detalji.Pak).ToString("N3"); txtKatId.Text = Novi ? "" : detalji.KatId;
            // Falls back to the first tariff when the stored tariff id is not in the list.
            cmbTarifa.SelectedItem = cmbTarifa.Items.Cast<Tarifa>().FirstOrDefault(x => x.SifTar == detalji.TarifaId) ?? cmbTarifa.Items.Cast<Tarifa>().FirstOrDefault();
            cmbAsortiman.SelectedItem = cmbAsortiman.Items.Cast<Asortiman>().FirstOrDefault(x => x.SifAsort == (Novi ? 0 : detalji.Asortiman));
            cmbProizvod.SelectedIndex = Novi ? 0 : Math.Clamp(detalji.Proizvod, 0, 2);
            chkZaustavi.IsChecked = !Novi && detalji.Zaustavi;

            // Only the first item (the article minimum) and the third item (the proposed margin)
            // of the returned tuple are shown.
            var m = Novi ? (0d, 0d, 0d) : await _repo.DajMarzeArtiklaAsync(sifra);
            txtMinMarzaArtikla.Text = m.Item1.ToString("N2");
            txtMarza.Text = m.Item3.ToString("N2");
            txtProdajnaCijena.Text = r.Cijena.ToString("N2");
            Title = Novi ? "Novi artikal" : "Postojeći artikal — izmjena";
            _ucitanaSifra = sifraText;
            return true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Učitavanje artikla"); return false; }
        finally { _sifraLock.Release(); }
    }
    /// <summary>
    /// The same object passed to the constructor; lookup and save both mutate it in place.
    /// </summary>
    public Roba Roba { get; }
    /// <summary>
    /// Output values the caller reads after a true dialog result; they are assigned only in
    /// `Snimi_Click`.
    /// </summary>
    public int TarId { get; private set; }
    public double MinKol { get; private set; }
    public double Pak { get; private set; } = 1;
    public int Proizvod { get; private set; }
    public string KatId { get; private set; } = "";

    public DlgRobaEdit(Roba roba, IEnumerable<Tarifa> tarife, IEnumerable<Asortiman>? asortimani = null, FinansRepository? repo = null, int tarId = 1,
        double minKol = 0, double pak = 1, int proizvod = 0, string katId = "", int asortiman = 0, bool zaustavi = false, bool novi = true,
        string tipObj = "V", int sifObj = 1)
    {
        InitializeComponent();
        Roba = roba;
        _repo = repo;
        Novi = novi;
        // Only a new article may be typed in by code; for an existing one the code box is made
        // read-only below.
        _unosPoSifri = novi;
        _tipObj = tipObj;
        _sifObj = sifObj;
        var tarifeList = tarife.ToList();
        cmbTarifa.ItemsSource = tarifeList;
        var asortimaniList = (asortimani ?? []).ToList();
        cmbAsortiman.ItemsSource = asortimaniList;
        txtSifra.Text = roba.SifRob.ToString();
        txtBarKod.Text = roba.BarKod;
        txtNaziv.Text = roba.Naziv;
        txtJmj.Text = string.IsNullOrWhiteSpace(roba.Jmj) ? "kom" : roba.Jmj;
        txtNc.Text = roba.Nc.ToString("N4");
        txtMinKol.Text = minKol.ToString("N3");
        txtPak.Text = pak.ToString("N3");
        // A non-blank `katId` argument takes precedence over the article's own value.
        txtKatId.Text = string.IsNullOrWhiteSpace(katId) ? roba.KatId : katId;
        cmbTarifa.SelectedItem = tarifeList.FirstOrDefault(x => x.SifTar == tarId) ?? tarifeList.FirstOrDefault();
        // An assortment argument of 0 means the article's stored assortment is used; if no list
        // entry matches, the first entry is selected.
        var aid = asortiman != 0 ? asortiman : roba.Asortiman;
        cmbAsortiman.SelectedItem = asortimaniList.FirstOrDefault(x => x.SifAsort == aid) ?? asortimaniList.FirstOrDefault();
        cmbProizvod.SelectedIndex = Math.Clamp(proizvod, 0, 2);
        chkZaustavi.IsChecked = zaustavi || roba.Zaustavi;
        txtSifra.IsReadOnly = !novi;
        txtSifra.LostFocus += async (_, _) => await UcitajSifruAsync();
        // Enter is marked handled, the article is loaded, and focus then moves on to the barcode.
        txtSifra.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await UcitajSifruAsync();
            txtBarKod.Focus();
        };
        cmbAsortiman.SelectionChanged += (_, _) => PrimijeniMarzuAsortimana();
        cmbTarifa.SelectionChanged += (_, _) => IzracunajCijenuIzMarze();
        txtNc.LostFocus += (_, _) => IzracunajCijenuIzMarze();
        // For an existing article, margins are fetched first, and a failure closes the dialog.
        // Then the assortment minimum is applied; a stored positive price is kept, otherwise the
        // price is computed from the margin.
        Loaded += async (_, _) =>
        {
            if (_repo is not null && !Novi)
            {
                try
                {
                    var marza = await _repo.DajMarzeArtiklaAsync(Roba.SifRob);
                    txtMinMarzaArtikla.Text = marza.Item1.ToString("N2");
                    txtMarza.Text = marza.Item3.ToString("N2");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Učitavanje marže");
                    Close();
                    return;
                }
            }
            PrimijeniMarzuAsortimana();
            if (roba.Cijena > 0)
                txtProdajnaCijena.Text = roba.Cijena.ToString("N2");
            else
                IzracunajCijenuIzMarze();
            if (_unosPoSifri) { txtSifra.Focus(); txtSifra.SelectAll(); } else txtBarKod.Focus();
        };
    }

    /// <summary>
    /// Unparseable text becomes 0, which the callers treat as a missing value.
    /// </summary>
    private static double Parse(string s) => DecimalInput.TryParseDouble(s, out var v) ? v : 0d;

    /// <summary>
    /// Shows the assortment minimum and uses it as the proposed margin only when both margin and
    /// price are zero or empty. It then recomputes the margin from the price when a price exists,
    /// otherwise the price from the margin.
    /// </summary>
    private void PrimijeniMarzuAsortimana()
    {
        var m = (cmbAsortiman.SelectedItem as Asortiman)?.MinMarza ?? 0d;
        txtMinMarzaAsort.Text = m.ToString("N2");
        if (m > 0 && Parse(txtMarza.Text) <= 0 && Parse(txtProdajnaCijena.Text) <= 0) txtMarza.Text = m.ToString("N2");

        if (Parse(txtProdajnaCijena.Text) > 0)
            IzracunajMarzuIzCijene();
        else
            IzracunajCijenuIzMarze();
    }

    private void IzracunajCijenuIzMarze()
    {
        var nc = Parse(txtNc.Text);
        var minArtikla = Parse(txtMinMarzaArtikla.Text);
        var minAsortimana = (cmbAsortiman.SelectedItem as Asortiman)?.MinMarza ?? 0d;
        var predlozena = Math.Max(0, Parse(txtMarza.Text));
        // The margin box is overwritten with the `Predlozena` result, so it shows the effective
        // margin rather than the typed one.
        var efektivna = MarzaArtikla.Odredi(minArtikla, minAsortimana, predlozena).Predlozena;
        txtMarza.Text = efektivna.ToString("N2");

        // VAT percentage comes from the selected tariff, or from the article's own `PdvProc` when
        // no tariff is selected.
        var ppp = (cmbTarifa.SelectedItem as Tarifa)?.Ppp ?? Roba.PdvProc;

        if (nc <= 0)
        {
            txtProdajnaCijena.Text = "0,00";
            return;
        }

        // Example: cost 10, margin 20, VAT 17 gives base 10 × 1.2 = 12 and price 12 × 1.17 =
        // 14.04.
        var bazna   = nc * (1 + efektivna / 100.0);
        var cijena  = ppp > 0 ? bazna * (1 + ppp / 100.0) : bazna;

        txtProdajnaCijena.Text = cijena.ToString("N2");
    }

    /// <summary>
    /// Inverse of `IzracunajCijenuIzMarze`: 14.04 / 1.17 = 12, and (12 / 10 − 1) × 100 = 20.00.
    /// When cost or price is not positive, the margin is left as it is; no minimum is enforced
    /// here, only on save.
    /// </summary>
    private void IzracunajMarzuIzCijene()
    {
        var nc      = Parse(txtNc.Text);
        var cijena  = Parse(txtProdajnaCijena.Text);
        var ppp     = (cmbTarifa.SelectedItem as Tarifa)?.Ppp ?? Roba.PdvProc;

        if (nc <= 0 || cijena <= 0) return;

        var bazna   = ppp > 0 ? cijena / (1 + ppp / 100.0) : cijena;
        var marza   = (bazna / nc - 1) * 100.0;

        txtMarza.Text = marza.ToString("N2");
    }

    private void Marza_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            IzracunajCijenuIzMarze();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Marža artikla");
        }
    }

    private void ProdajnaCijena_LostFocus(object sender, RoutedEventArgs e)
    {
        IzracunajMarzuIzCijene();
    }

    private void ZaokruziCijenu_Click(object sender, RoutedEventArgs e)
    {
        var cijena = Parse(txtProdajnaCijena.Text);
        if (cijena <= 0) return;

        // Zaokruži prema gore na najbliži 0,05 ("2,18" → "2,20").
        cijena = Math.Ceiling((cijena - 0.0000001) / 0.05) * 0.05;
        txtProdajnaCijena.Text = cijena.ToString("N2");
        // The margin follows the rounded price.
        IzracunajMarzuIzCijene();
    }

    /// <summary>
    /// First ensures the typed code has been looked up and copied into `Roba`, and aborts if that
    /// failed.
    /// </summary>
    private async void Snimi_Click(object sender, RoutedEventArgs e)
    {
        if (!await UcitajSifruAsync()) return;

        var marzaMin  = Parse(txtMinMarzaArtikla.Text);
        var marza     = Parse(txtMarza.Text);
        try
        {
            var minAsortimana = (cmbAsortiman.SelectedItem as Asortiman)?.MinMarza ?? 0d;
            var efektivna = MarzaArtikla.Odredi(marzaMin, minAsortimana, marza);
            // The small tolerance lets a margin equal to the minimum pass despite floating-point
            // error.
            if (marza + 0.000001 < efektivna.Minimum)
                throw new InvalidOperationException(
                    $"Predložena marža mora biti najmanje {efektivna.Minimum:N2}%.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Marža artikla");
            return;
        }
        Roba.MinMarzaArtikla   = marzaMin;
        Roba.PredlozenaMarza   = marza;

        // The code is parsed here as well, because in edit mode `UcitajSifruAsync` returns without
        // parsing it.
        if (!int.TryParse(txtSifra.Text.Trim(), out var sifra) || sifra <= 0)
        {
            MessageBox.Show("Unesi ispravnu šifru artikla."); return;
        }
        Roba.SifRob = sifra;

        var barKod = txtBarKod.Text.Trim();
        var naziv = txtNaziv.Text.Trim();
        var jmj = txtJmj.Text.Trim();
        if (string.IsNullOrWhiteSpace(barKod)) { MessageBox.Show("Unesi barkod."); txtBarKod.Focus(); return; }
        if (string.IsNullOrWhiteSpace(naziv)) { MessageBox.Show("Unesi naziv artikla."); txtNaziv.Focus(); return; }
        if (string.IsNullOrWhiteSpace(jmj)) { MessageBox.Show("Unesi jedinicu mjere."); txtJmj.Focus(); return; }

        if (cmbTarifa.SelectedItem is not Tarifa tarifa)
        {
            MessageBox.Show("Odaberi tarifu."); return;
        }

        Roba.BarKod   = barKod;
        Roba.Naziv    = naziv;
        Roba.Jmj      = jmj;
        Roba.Nc       = Parse(txtNc.Text);
        Roba.Cijena   = Parse(txtProdajnaCijena.Text);

        // Svojstva tarife — snimi ih u objekat artikla da se interno koriste
        TarId = tarifa.SifTar;
        Roba.Tarifa   = tarifa.Tar;
        Roba.PdvProc  = tarifa.Ppp;

        MinKol = Parse(txtMinKol.Text);
        Pak = Parse(txtPak.Text);
        // A package quantity of zero, or unparseable text, becomes 1.
        if (Pak == 0) Pak = 1;

        // The producer value comes from the selected item's `Tag`, not from its index; a missing
        // or non-numeric tag gives 0.
        var tag = (cmbProizvod.SelectedItem as ComboBoxItem)?.Tag is { } proizvod ? Convert.ToString(proizvod) : null;
        Proizvod = int.TryParse(tag, out var p) ? p : 0;

        KatId = txtKatId.Text.Trim();
        Roba.KatId    = KatId;
        Roba.Proizvod = Proizvod;

        Roba.Asortiman = (cmbAsortiman.SelectedItem as Asortiman)?.SifAsort ?? 0;
        Roba.Zaustavi  = chkZaustavi.IsChecked == true;
        // Setting `DialogResult` closes the window; the caller then reads `Roba` and the output
        // properties.
        DialogResult = true;
    }

    /// <summary>
    /// After the tariff dialog closes, tariffs are reloaded whatever the outcome. Selection prefers
    /// the tariff chosen in the dialog, then the previous one. Replacing the list fires
    /// `SelectionChanged`, which recomputes the price.
    /// </summary>
    private async void Tarife_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null) return;

        try
        {
            var id = (cmbTarifa.SelectedItem as Tarifa)?.SifTar;
            var tarife = await _repo.DajTarifeAsync();
            var d = new DlgTarife(tarife, _repo, true) { Owner = this };
            d.ShowDialog();
            var osvezene = await _repo.DajTarifeAsync();
            cmbTarifa.ItemsSource = osvezene;
            cmbTarifa.SelectedItem = osvezene.FirstOrDefault(x => x.SifTar == (d.OdabranaTarifa?.SifTar ?? id));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Tarife");
        }
    }

    /// <summary>
    /// Same pattern for assortments; the resulting selection change reapplies the assortment
    /// margin.
    /// </summary>
    private async void Asortimani_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null) return;

        try
        {
            var id = (cmbAsortiman.SelectedItem as Asortiman)?.SifAsort;
            var d = new DlgAsortimani(_repo, true) { Owner = this };
            d.ShowDialog();
            var osvezene = await _repo.DajAsortimaneAsync();
            cmbAsortiman.ItemsSource = osvezene;
            cmbAsortiman.SelectedItem = osvezene.FirstOrDefault(x => x.SifAsort == (d.OdabraniAsortiman?.SifAsort ?? id));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Asortimani");
        }
    }
    /// <summary>
    /// The new code is reserved from the repository before the dialog opens; a cancelled dialog
    /// saves nothing.
    /// </summary>
    private async void NoviAsortiman_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null) return;

        try
        {
        var asort = new Asortiman { SifAsort = await _repo.DajNovuSifruAsortimanaAsync() };
        var dlg = new DlgAsortimanEdit(asort, true) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        await _repo.SnimiAsortimanAsync(asort, true);
        var osvezene = await _repo.DajAsortimaneAsync();
        cmbAsortiman.ItemsSource = osvezene;
        cmbAsortiman.SelectedItem = osvezene.FirstOrDefault(x => x.SifAsort == asort.SifAsort);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Asortimani");
        }
    }
    /// <summary>
    /// Edits a copy of four properties so that cancelling leaves the listed item untouched; after
    /// saving, the list is reloaded and the same code is reselected.
    /// </summary>
    private async void UrediAsortiman_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null || cmbAsortiman.SelectedItem is not Asortiman asortiman) return;
        var copy = new Asortiman
        {
            SifAsort = asortiman.SifAsort,
            Naziv = asortiman.Naziv,
            MinMarza = asortiman.MinMarza,
            BezKontroleKolicine = asortiman.BezKontroleKolicine
        };
        var dlg = new DlgAsortimanEdit(copy, false) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
        await _repo.SnimiAsortimanAsync(copy, false);
        var lista = await _repo.DajAsortimaneAsync();
        cmbAsortiman.ItemsSource = lista;
        cmbAsortiman.SelectedItem = lista.FirstOrDefault(x => x.SifAsort == copy.SifAsort);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Asortimani");
        }
    }
}
