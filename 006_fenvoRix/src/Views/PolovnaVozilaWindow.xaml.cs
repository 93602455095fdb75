/*
 * Runs a WPF window for buying used vehicles into stock and selling them on, for one retail or
 * wholesale outlet. On load it prepares the schema and settings, fills the lookups and starts a
 * blank purchase. Each button goes through Operacija, so only one database operation runs at a
 * time. A purchase is saved as a working document, then posted. A sale starts from a copy of a
 * posted purchase, and SnimiRadniAsync keeps it tied to that purchase's VIN, article and cost
 * figures. Every edit recalculates the tax preview through PolovnaVozilaObracun, but only once
 * _spreman is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Views;

public partial class PolovnaVozilaWindow : Window
{
    private readonly string _cs = RegistrySettings.Load().MainConnectionString;
    private readonly string _tipObj;
    private readonly int _sifObj;
    /// <summary>
    /// The document being edited. Saving, posting, unposting, reversing and printing all act on
    /// this object, and SnimiRadniAsync changes it in place.
    /// </summary>
    private RobniDokument _voziloDok = new();
    private List<Roba> _artikliVozila = [];
    /// <summary>
    /// _zauzet is the re-entrancy flag for Operacija. _listaSePuni stops Dokumenti_SelectionChanged
    /// from loading a document while the list's ItemsSource is being replaced.
    /// </summary>
    private bool _zauzet, _listaSePuni;
    /// <summary>
    /// PDV status resolved in InitDokumentiAsync. It sets the default tax regime, the document's
    /// Pdv flag and the 17% rate check when saving.
    /// </summary>
    private bool _sistemskiPdv;
    private int _rokKupci, _rokDobavljaci;
    /// <summary>
    /// Stays false until defaults are assigned and while PrikaziVozilo fills fields. This keeps the
    /// change handlers from recalculating on half-filled input.
    /// </summary>
    private bool _spreman;

    public PolovnaVozilaWindow(string tipObj, int sifObj, string nazivObjekta,
        int? tipDok = null, int? brDok = null)
    {
        // The outlet is checked before InitializeComponent, so an invalid outlet never creates the
        // window's controls.
        if ((tipObj != "M" && tipObj != "V") || sifObj <= 0)
            throw new InvalidOperationException("Odaberi MP ili VP objekat.");

        InitializeComponent();
        _tipObj = tipObj;
        _sifObj = sifObj;
        Objekat.Text = $"Objekat: {tipObj}{sifObj} — {nazivObjekta}";
        Datum.SelectedDate = DateTime.Today;
        Otkup.Text = Prodaja.Text = Kapitalizovano.Text = Rabat.Text =
            Ostali.Text = "0,00";
        Stopa.Text = "17";
        FirmaPdv.IsChecked = true;
        Neobveznik.IsChecked = true;
        Rezim.SelectedIndex = 0;
        // Setting _spreman only after the default texts are assigned means the TextChanged
        // handlers fired by those assignments do nothing. The one explicit Preracunaj then shows
        // the first preview.
        _spreman = true;
        Preracunaj();
        // Loading runs after the window is shown, so the UI is already visible (and disabled by
        // Operacija) while the lookups load.
        Loaded += async (_, _) => await InitDokumentiAsync(tipDok, brDok);
    }

    /// <summary>
    /// Each access builds a new repository on the same connection string. No repository state is
    /// kept between calls.
    /// </summary>
    private FinansRepository Repo => new(_cs);
    private PolovnaVozilaRepository Vozila => new(_cs);

    /// <summary>
    /// Ignores a call while another is running instead of queuing it. The window stays disabled
    /// until the action finishes. Any exception, including validation errors thrown on purpose,
    /// becomes an error box, and finally always re-enables the window.
    /// </summary>
    private async Task Operacija(Func<Task> action)
    {
        if (_zauzet) return;
        _zauzet = true;
        IsEnabled = false;
        try { await action(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Polovna vozila",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { IsEnabled = true; _zauzet = false; }
    }

    private async Task InitDokumentiAsync(int? tipDok, int? brDok)
    {
        await Operacija(async () =>
        {
            await Vozila.EnsureAsync();
            await new DokumentAuditRepository(_cs).OsigurajShemuAsync();
            // The object's fiscal settings. If the settings table has no row for this outlet, the
            // PDV status falls back to the current user's print settings in the registry.
            FiskalnaPostavka fiskalna = await new FiskalizacijaRepository(_cs)
                .DajPostavkuAsync(_tipObj, _sifObj);
            await using (var izvorPdv = new SqlConnection(_cs))
            {
                await izvorPdv.OpenAsync();
                await using var presjek = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.FinansFiskalnaPostavka WHERE TIPOBJ=@o AND SIFOBJ=@s;", izvorPdv);
                presjek.Parameters.AddWithValue("@o", _tipObj);
                presjek.Parameters.AddWithValue("@s", _sifObj);
                if (Convert.ToInt32(await presjek.ExecuteScalarAsync()) == 0)
                {
                    using RegistryKey? stampa = Registry.CurrentUser.OpenSubKey(
                        @"Software\Ixlevik\Finans\Stampa");
                    object? pdv = stampa?.GetValue("JePdvObveznik");
                    // With no table row and no registry value there is no safe default, so
                    // initialisation stops and the window stays empty.
                    if (pdv == null)
                        throw new InvalidOperationException(
                            "PDV status firme nije podešen. Podesi ga u sistemu ili fiskalnim postavkama objekta.");
                    fiskalna.PdvObveznik = Convert.ToInt32(pdv) != 0;
                    fiskalna.Sistem = Convert.ToString(stampa?.GetValue("FiskalniSistem")) ?? "NEMA";
                }
            }
            _sistemskiPdv = fiskalna.PdvObveznik;
            SharedCompanyPrintSettings firma = await new SharedCompanyPrintService(_cs)
                .LoadAsync();
            // Payment terms from the shared company settings are clamped to zero or more. Negative
            // stored values become 0 days.
            _rokKupci = Math.Max(0, firma.RokKupciDana);
            _rokDobavljaci = Math.Max(0, firma.RokDobavljaciDana);
            SistemskaPodesenja.Text =
                $"{firma.Naziv} • PDV status objekta: {(fiskalna.PdvObveznik ? "obveznik" : "nije obveznik")} • Fiskalni sistem: {fiskalna.Sistem}.\nPosebni TRING obračun nije implementiran; redovni fiskalni put se ne poziva. Knjiženje koristi postojeća konta automatike i partnera.";
            PartnerVozila.ItemsSource = await Repo.DajSveKomitenteAsync();
            PlacanjeVozila.ItemsSource = await Repo.DajNacineUplateZaDokumentAsync();
            PlacanjeVozila.DisplayMemberPath = "Naziv";
            PlacanjeVozila.SelectedIndex = 0;
            // The lookups must be filled before NoviDokument and UcitajVoziloAsync, which select
            // items from them.
            await ArtikliAsync();
            await ListaAsync();
            NoviDokument(1);
            // When opened for a specific document, that document replaces the blank purchase after
            // the lookups are ready.
            if (tipDok.HasValue && brDok.HasValue)
                await UcitajVoziloAsync(new RobniDokument
                {
                    TipObj = _tipObj,
                    SifObj = _sifObj,
                    TipDok = tipDok.Value,
                    BrDok = brDok.Value
                });
        });
    }

    private async Task ArtikliAsync()
    {
        // The cached list is what SnimiRadniAsync validates against and what the selection lookups
        // search, so it must be refreshed after adding an article.
        _artikliVozila = await Repo.DajRobuAsync(_tipObj, _sifObj, 2, -1);
        ArtikalVozila.ItemsSource = _artikliVozila;
    }

    private async Task ListaAsync()
    {
        _listaSePuni = true;
        try
        {
            Dokumenti.ItemsSource = await Vozila.ListAsync(_tipObj, _sifObj);
        }
        finally { _listaSePuni = false; }
    }

    /// <summary>
    /// Resets the form for a new document of type tip, where 1 is a purchase and 101 a sale. BrDok
    /// stays 0 until the first save assigns a number. Purchases use the supplier payment term and
    /// sales the customer term.
    /// </summary>
    private void NoviDokument(int tip)
    {
        _voziloDok = new RobniDokument
        {
            TipObj = _tipObj,
            SifObj = _sifObj,
            TipDok = tip,
            TipKom = "K",
            Pdv = _sistemskiPdv,
            RokPl = tip == 1 ? _rokDobavljaci : _rokKupci
        };
        DatumDokumenta.SelectedDate = DateTime.Today;
        Datum.SelectedDate = DateTime.Today;
        Vin.Text = Naziv.Text = Ugovor.Text = "";
        Otkup.Text = Prodaja.Text = Rabat.Text = "0,00";
        Kapitalizovano.Text = Ostali.Text = "0,00";
        ArtikalVozila.SelectedItem = null;
        PartnerVozila.SelectedItem = null;
        FirmaPdv.IsChecked = _sistemskiPdv;
        // A PDV-registered company starts on the first regime entry, otherwise on the third.
        Rezim.SelectedIndex = _sistemskiPdv ? 0 : 2;
        Neobveznik.IsChecked = true;
        StanjeForme();
        Preracunaj();
    }

    /// <summary>
    /// Enables controls from the document's state. A posted document is fully read-only. Vehicle
    /// identity, purchase price, capitalised costs, purchase date and the non-registrant flag can
    /// be edited only on an open purchase. Sale price, discount and other costs can be edited on
    /// any open document.
    /// </summary>
    private void StanjeForme()
    {
        bool otvoren = !_voziloDok.Knjizeno;
        bool otkup = _voziloDok.TipDok == 1;
        SnimiVozilo.IsEnabled = otvoren;
        ArtikalVozila.IsEnabled = otvoren && otkup;
        NoviArtikalVozila.IsEnabled = otvoren && otkup;
        foreach (TextBox tb in new[] { Vin, Naziv, Ugovor, Otkup })
            tb.IsReadOnly = !otvoren || !otkup;
        foreach (TextBox tb in new[] { Prodaja, Rabat, Ostali })
            tb.IsReadOnly = !otvoren;
        Kapitalizovano.IsReadOnly = !otvoren || !otkup;
        Datum.IsEnabled = otvoren && otkup;
        DatumDokumenta.IsEnabled = PartnerVozila.IsEnabled =
            PlacanjeVozila.IsEnabled = otvoren;
        Neobveznik.IsEnabled = otvoren && otkup;
        // The rate is never typed in: SnimiRadniAsync takes it from the article's tariff.
        Stopa.IsReadOnly = true;
        StatusDokumenta.Text =
            $"{(_voziloDok.TipDok == 1 ? "OTKUP / KALKULACIJA" : "PRODAJA")} {_tipObj}{_sifObj}/{_voziloDok.TipDok}-{_voziloDok.BrDok} — {(_voziloDok.Knjizeno ? "KNJIŽENO" : "RADNI")}";
    }

    private void PrikaziVozilo(PolovnoVozilo v)
    {
        // Recalculation is suspended so each field assignment doesn't trigger a preview on mixed
        // old and new values. One Preracunaj runs at the end.
        _spreman = false;
        Vin.Text = v.Vin;
        Naziv.Text = v.Naziv;
        Ugovor.Text = v.BrojUgovora;
        Datum.SelectedDate = v.DatumOtkupa;
        Otkup.Text = v.OtkupnaCijena.ToString("N2", Bs);
        Prodaja.Text = v.ProdajnaCijena.ToString("N2", Bs);
        Rabat.Text = v.RabatKm.ToString("N2", Bs);
        Kapitalizovano.Text = v.KapitalizovaniTroskovi.ToString("N2", Bs);
        Ostali.Text = v.OstaliTroskovi.ToString("N2", Bs);
        Stopa.Text = v.StopaPdv.ToString("0.##", Bs);
        FirmaPdv.IsChecked = v.FirmaPdvObveznik;
        Neobveznik.IsChecked = v.NabavljenoOdNeobveznikaZaPreprodaju;
        Rezim.SelectedIndex = (int)v.Rezim;
        // The article is matched by code in the cached list. If it is missing, the selection
        // becomes null.
        ArtikalVozila.SelectedItem = _artikliVozila.FirstOrDefault(x => x.SifRob == v.SifRob);
        _spreman = true;
        Preracunaj();
    }

    private async Task UcitajVoziloAsync(RobniDokument d)
    {
        // Fills d from the database. A document without vehicle data is rejected, because the form
        // can't show it.
        if (!await Repo.UcitajDokumentAsync(d) || d.PolovnoVozilo == null)
            throw new InvalidOperationException("Dokument vozila nije pronađen.");
        _voziloDok = d;
        PrikaziVozilo(d.PolovnoVozilo);
        DatumDokumenta.SelectedDate = d.Datum;
        // The partner is matched on both type and code, and the payment method on its Id. Either
        // stays unselected if no matching item exists.
        PartnerVozila.SelectedItem = (PartnerVozila.ItemsSource as IEnumerable<Komitent>)
            ?.FirstOrDefault(x => x.Tip == d.TipKom && x.Sifra == d.KomitId);
        PlacanjeVozila.SelectedItem = (PlacanjeVozila.ItemsSource as IEnumerable<NacinUplateInfo>)
            ?.FirstOrDefault(x => x.Id == d.UplataId);
        StanjeForme();
    }

    private async void Dokumenti_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // Skips selection changes caused by refreshing the list or made during a running
        // operation.
        if (_listaSePuni || _zauzet ||
            Dokumenti.SelectedItem is not RobniDokument d) return;
        await Operacija(() => UcitajVoziloAsync(d));
    }

    private void NoviOtkup_Click(object sender, RoutedEventArgs e) =>
        NoviDokument(1);

    private async void NovaProdaja_Click(object sender, RoutedEventArgs e)
    {
        await Operacija(async () =>
        {
            // A sale can only start from a posted purchase currently loaded in the form.
            if (_voziloDok.TipDok != 1 || !_voziloDok.Knjizeno ||
                _voziloDok.PolovnoVozilo == null)
                throw new InvalidOperationException(
                    "Prvo odaberi knjiženi otkup vozila iz liste.");

            // A JSON round-trip makes an independent copy, so editing the sale never changes the
            // purchase's vehicle object.
            PolovnoVozilo v = JsonSerializer.Deserialize<PolovnoVozilo>(
                JsonSerializer.Serialize(_voziloDok.PolovnoVozilo))!;
            Roba? stanje = await Repo.DajRobuDetaljnoAsync(
                _tipObj, _sifObj, v.SifRob);
            // Quantity is a floating value, so the check allows for rounding: 0.99995 counts as in
            // stock, 0.9 does not.
            if (stanje == null || stanje.Kolicina < .9999)
                throw new InvalidOperationException(
                    "Vozilo nije na stanju odabranog objekta.");

            // NoviDokument clears the partner and resets the fields. The copied vehicle is then
            // shown over the reset fields, carrying over the VIN, article and costs.
            NoviDokument(101);
            v.FirmaPdvObveznik = _sistemskiPdv;
            v.Rezim = _sistemskiPdv
                ? PoreskiRezimVozila.Marza
                : PoreskiRezimVozila.FirmaVanPdv;
            _voziloDok.PolovnoVozilo = v;
            PrikaziVozilo(v);
            StanjeForme();
        });
    }

    private async void NoviArtikalVozila_Click(object sender, RoutedEventArgs e)
    {
        await Operacija(async () =>
        {
            // The new article is prefilled from the form, with the trimmed name and the
            // upper-cased VIN as barcode.
            Roba novi = new()
            {
                SifRob = await Repo.DajNovuSifruRobeAsync(),
                Jmj = "kom",
                Naziv = Naziv.Text.Trim(),
                BarKod = Vin.Text.Trim().ToUpperInvariant()
            };
            var tarife = await Repo.DajTarifeAsync();
            var asortimani = await Repo.DajAsortimaneAsync();
            var dlg = new DlgRobaEdit(
                novi, tarife, asortimani, Repo,
                1, 0, 1, 0, "", 0, false, true,
                _tipObj, _sifObj)
            {
                Owner = this
            };
            // If the dialog is cancelled, nothing is saved.
            if (dlg.ShowDialog() != true) return;
            await Repo.SnimiRobuAsync(novi, dlg.TarId,
                dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, dlg.Novi);
            // Reloads the article cache so the new article can be selected and pass validation
            // when saving.
            await ArtikliAsync();
            ArtikalVozila.SelectedItem = _artikliVozila
                .FirstOrDefault(x => x.SifRob == novi.SifRob);
        });
    }

    private async void SnimiVozilo_Click(object sender, RoutedEventArgs e)
    {
        await Operacija(SnimiRadniAsync);
    }

    private async void KnjiziVozilo_Click(object sender, RoutedEventArgs e)
    {
        await Operacija(async () =>
        {
            // An open document is saved first so the posting uses the current form values.
            if (!_voziloDok.Knjizeno) await SnimiRadniAsync();
            string poruka;
            AutomatskoKnjizenjeService finansije = new(_cs);
            // A document that was already posted only gets the finance-side posting.
            if (_voziloDok.Knjizeno)
            {
                poruka = (await finansije.KnjiziAsync(_voziloDok, null)).Poruka;
            }
            else
            {
                RobnoKnjizenjeService robno = new(_cs);
                var pregled = await robno.PregledFinansijskogKnjizenjaAsync(_voziloDok);
                // The preview dialog appears only when there are finance entries. Cancelling
                // leaves the document saved but unposted.
                if (pregled.Count > 0 &&
                    new DlgFinansijskiPregled(_voziloDok, pregled)
                    { Owner = this }.ShowDialog() != true)
                    return;
                poruka = (await robno.KnjiziAsync(_voziloDok, null)).Poruka;
            }
            // Reloads the document so the posted flag and form state match the database.
            await UcitajVoziloAsync(_voziloDok);
            await ListaAsync();
            MessageBox.Show(this, poruka, "Knjiženje vozila");
        });
    }

    private async void RasknjiziVozilo_Click(object sender, RoutedEventArgs e)
    {
        await Operacija(async () =>
        {
            if (MessageBox.Show(this,
                "Rasknjižiti dokument i vratiti povezano robno/finansijsko stanje?",
                "Rasknjiži", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            string msg = await new RobnoKnjizenjeService(_cs).RasknjiziAsync(_voziloDok);
            await UcitajVoziloAsync(_voziloDok);
            await ListaAsync();
            MessageBox.Show(this, msg);
        });
    }

    private async void StornoVozilo_Click(object sender, RoutedEventArgs e)
    {
        await Operacija(async () =>
        {
            if (MessageBox.Show(this,
                "Napraviti novi obrnuti dokument u otvorenom periodu?",
                "Storno", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            // Item1 is the new reversing document, and the form switches to it.
            var rez = await new RobnoKnjizenjeService(_cs)
                .StornirajAsync(_voziloDok);
            await ListaAsync();
            await UcitajVoziloAsync(rez.Item1);
        });
    }

    private async void StampaVozila_Click(object sender, RoutedEventArgs e)
    {
        await Operacija(async () =>
        {
            // Printing needs a stored document number.
            if (_voziloDok.BrDok <= 0)
                throw new InvalidOperationException("Prvo snimi dokument.");
            // A fresh copy is loaded from the database, so the printout shows saved data rather
            // than unsaved edits on screen.
            var dok = new RobniDokument
            {
                TipObj = _tipObj,
                SifObj = _sifObj,
                TipDok = _voziloDok.TipDok,
                BrDok = _voziloDok.BrDok
            };
            if (!await Repo.UcitajDokumentAsync(dok))
                throw new InvalidOperationException("Dokument nije pronađen.");
            Komitent? kup = await Repo.DajKomitentaDetaljnoAsync(
                dok.TipKom, dok.KomitId);
            SharedCompanyPrintSettings podesavanja = await new SharedCompanyPrintService(_cs)
                .LoadAsync();
            // The payment method name comes from the loaded lookup. If it isn't found, null is
            // passed.
            string? nacin = (PlacanjeVozila.ItemsSource as IEnumerable<NacinUplateInfo>)
                ?.FirstOrDefault(x => x.Id == dok.UplataId)?.Naziv;
            Roba? artikal = dok.PolovnoVozilo is { } polovno
                ? await Repo.DajRobuDetaljnoAsync(
                    _tipObj, _sifObj, polovno.SifRob)
                : null;
            Stampanje.Pregled(this, PolovnaVozilaStampa.Napravi(
                dok, await Repo.DajFirmaLinijeAsync(), kup,
                podesavanja, nacin, artikal?.Naziv),
                "Rabljeno vozilo");
        });
    }

    private async Task SnimiRadniAsync()
    {
        // Reversal documents are identified by their description prefix and can't be saved here.
        if (_voziloDok.Opis.StartsWith("STORNO DOKUMENTA ",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Storno čuva originalne iznose i predznak. Ne pretvaraj ga u novi otkup ili prodaju kroz Snimi.");
        if (_voziloDok.Knjizeno)
            throw new InvalidOperationException("Prvo rasknjiži dokument.");

        // Resolves the selected item, or the typed text, against the cached articles using code,
        // barcode, name or display text as keys. The partner is resolved the same way.
        Roba artikal = VozilaIzbor.Potvrdi(_artikliVozila,
            ArtikalVozila.SelectedItem as Roba,
            ArtikalVozila.Text,
            x => [x.SifRob.ToString(), x.BarKod, x.Naziv,
                x.ToString()],
            "Artikal vozila");
        Komitent partner = VozilaIzbor.Potvrdi(
            PartnerVozila.Items.Cast<Komitent>(),
            PartnerVozila.SelectedItem as Komitent,
            PartnerVozila.Text,
            x => [x.Sifra.ToString(),
                x.Tip + x.Sifra.ToString(),
                x.Naziv, x.ToString()],
            "Partner / prodavac ili kupac");
        ArtikalVozila.SelectedItem = artikal;
        PartnerVozila.SelectedItem = partner;
        // A vehicle purchase requires a seller who is not PDV-registered.
        if (_voziloDok.TipDok == 1 && partner.Pdv)
            throw new InvalidOperationException(
                "Ovaj otkup zahtijeva prodavca koji nije PDV obveznik. Provjeri njegov status u šifarniku.");

        PolovnoVozilo v = ProcitajVozilo();
        v.SifRob = artikal.SifRob;
        v.Vin = v.Vin.Trim().ToUpperInvariant();
        v.FirmaPdvObveznik = _sistemskiPdv;
        // The regime and rate come from the system PDV status and the article tariff, whatever the
        // form showed.
        v.Rezim = _sistemskiPdv
            ? PoreskiRezimVozila.Marza
            : PoreskiRezimVozila.FirmaVanPdv;
        v.StopaPdv = (decimal)artikal.PdvProc;
        v.Fiskalizovati = false;
        if (_sistemskiPdv && v.StopaPdv != 17)
            throw new InvalidOperationException(
                "Odaberi odgovarajuću tarifu vozila sa stopom 17% iz šifarnika tarifa.");

        // A sale must match its source purchase exactly. With purchase 10.000,00 in the source and
        // 10.500,00 typed on the sale, the save is refused.
        if (_voziloDok.TipDok == 101 &&
            _voziloDok.PolovnoVozilo is PolovnoVozilo izvor &&
            (izvor.Vin != v.Vin || izvor.SifRob != v.SifRob ||
             izvor.OtkupnaCijena != v.OtkupnaCijena ||
             izvor.KapitalizovaniTroskovi != v.KapitalizovaniTroskovi))
            throw new InvalidOperationException(
                "Otkupna cijena, NC troškovi i VIN prodaje moraju ostati vezani za otkup.");

        // The same calculation as the preview, now run on the values that will be stored.
        ObracunPolovnogVozila preview = PolovnaVozilaObracun.Izracunaj(v);

        RobniDokument d = _voziloDok;
        d.PolovnoVozilo = v;
        d.TipKom = partner.Tip;
        d.KomitId = partner.Sifra;
        d.Pdv = v.FirmaPdvObveznik;
        d.Datum = DatumDokumenta.SelectedDate ?? DateTime.Today;
        // A purchase keeps the contract date as its invoice date, while a sale uses the document
        // date.
        d.FakDat = d.TipDok == 1 ? v.DatumOtkupa : d.Datum;
        d.DopDat = d.Datum;
        d.BrFak = v.BrojUgovora;
        d.UplataId = (PlacanjeVozila.SelectedItem as NacinUplateInfo
            ?? throw new InvalidOperationException(
            "Odaberi način plaćanja iz sistema.")).Id;
        d.Opis = d.TipDok == 1
            ? "OTKUP POLOVNOG VOZILA"
            : "PRODAJA POLOVNOG VOZILA";
        // A vehicle document always has exactly one line, quantity 1.
        d.Stavke.Clear();
        d.Stavke.Add(new RobnaStavka
        {
            Rbr = 1,
            SifRob = v.SifRob,
            NazivRobe = v.Naziv,
            BarKod = artikal.BarKod,
            Jmj = "kom",
            Kolicina = 1,
            Fc = (double)preview.Otkup,
            ZavisniTrosak = (double)(preview.KnjigovodstvenaNc - preview.Otkup),
            Nc = (double)preview.KnjigovodstvenaNc,
            Cijena = (double)preview.Naplata,
            DuzCijena = (double)preview.Naplata,
            PdvProc = (double)v.StopaPdv,
            Rabat = 0
        });
        // The number is assigned only on the first save. Later saves overwrite the same document.
        if (d.BrDok == 0)
            d.BrDok = await Repo.DajNoviDokumentAsync(_tipObj, _sifObj, d.TipDok);
        // The second argument is 1 for a purchase and -1 for a sale.
        await Repo.SnimiDokumentAsync(d, d.TipDok == 1 ? 1 : -1);
        await ListaAsync();
        StanjeForme();
    }

    /// <summary>
    /// Bosnian Latin culture, so "N2" formats 12000 as 12.000,00 and parsing expects that form.
    /// </summary>
    private readonly static CultureInfo Bs =
        CultureInfo.GetCultureInfo("bs-Latn-BA");

    private static decimal Iznos(TextBox box)
    {
        // Thousands separators and a sign are accepted. Empty or malformed text throws with an
        // example of the expected format.
        if (!decimal.TryParse(box.Text, NumberStyles.Number, Bs, out decimal vrijednost))
            throw new InvalidOperationException("Unesi ispravan iznos (npr. 12.000,00).");
        return vrijednost;
    }

    /// <summary>
    /// Builds the vehicle from the current field values. Any invalid amount throws, which
    /// Preracunaj shows as a message and SnimiRadniAsync reports as an error.
    /// </summary>
    private PolovnoVozilo ProcitajVozilo() => new()
    {
        Vin = Vin.Text.Trim().ToUpperInvariant(),
        Naziv = Naziv.Text.Trim(),
        BrojUgovora = Ugovor.Text.Trim(),
        DatumOtkupa = Datum.SelectedDate ?? DateTime.Today,
        TipObj = _tipObj,
        SifObj = _sifObj,
        OtkupnaCijena = Iznos(Otkup),
        ProdajnaCijena = Iznos(Prodaja),
        KapitalizovaniTroskovi = Iznos(Kapitalizovano),
        OstaliTroskovi = Iznos(Ostali),
        RabatKm = Iznos(Rabat),
        StopaPdv = Iznos(Stopa),
        FirmaPdvObveznik = FirmaPdv.IsChecked == true,
        NabavljenoOdNeobveznikaZaPreprodaju = Neobveznik.IsChecked == true,
        Rezim = (PoreskiRezimVozila)Rezim.SelectedIndex
    };

    private void Preracunaj()
    {
        string Km(decimal n) => n.ToString("N2", Bs) + " KM";

        // Returns early until the window is ready or while PrikaziVozilo is filling fields.
        if (!_spreman) return;
        try
        {
            ObracunPolovnogVozila o = PolovnaVozilaObracun.Izracunaj(ProcitajVozilo());
            Rezultat.Text =
                $"Naplata od kupca: {Km(o.Naplata)}\n" +
                $"Knjigovodstvena NC vozila: {Km(o.KnjigovodstvenaNc)}\n" +
                $"Razlika prodaja − otkup: {Km(o.BrutoRazlika)}\n" +
                $"Poreska osnovica: {Km(o.PoreskaOsnovica)}    PDV: {Km(o.Pdv)}\n" +
                $"Prihod bez PDV-a: {Km(o.PrihodBezPdv)}\n" +
                $"Rezultat poslije unesenih troškova: {Km(o.RezultatPoslijeTroskova)}";
            Greska.Text = "";
        }
        catch (Exception ex)
        {
            Rezultat.Text = "";
            Greska.Text = ex.Message;
        }
    }

    /// <summary>
    /// All edit, regime and checkbox handlers recalculate the preview.
    /// </summary>
    private void Promjena(object s, TextChangedEventArgs e) => Preracunaj();
    private void PromjenaRezim(object s, SelectionChangedEventArgs e) => Preracunaj();
    private void PromjenaStatus(object s, RoutedEventArgs e) => Preracunaj();
    private void Zatvori_Click(object s, RoutedEventArgs e) => Close();
}
