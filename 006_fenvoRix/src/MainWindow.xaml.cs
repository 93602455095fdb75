/*
 * Drives the WPF entry form for one goods document: a header, a grid of line items bound to the
 * document's item collection, and the payment, price and margin fields. The constructor fixes the
 * object and document type, builds the goods suggestion popup, and leaves data loading to the
 * Loaded handler. Handlers keep screen fields and the document object in step. Guard flags stop
 * programmatic updates from feeding back into change handlers. Version counters and captured
 * values drop async results that arrive after the user has changed the selection or the price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using FinansWpf.Views;

namespace FinansWpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Counter for margin suggestions; each request takes a new value, so a slower earlier request
    /// sees a mismatch after its await and discards its result.
    /// </summary>
    private int _verzijaMarze;
    /// <summary>
    /// _postavljamPlacanje is raised while code sets the payment combo, so the change handler does
    /// not treat that as a manual choice held in _rucnoPlacanje.
    /// </summary>
    private bool _rucnoPlacanje, _postavljamPlacanje, _prikazujemSnimljeniDokument;
    /// <summary>
    /// Re-entrancy flag shared by the gross and net price fields, so writing one field from the
    /// other does not trigger the opposite conversion.
    /// </summary>
    private bool _syncVpPrices;
    private readonly RegistrySettings _registry;
    private readonly FinansRepository _repo;
    private readonly PeriodLockRepository _periodRepo;
    private SharedCompanyPrintSettings _firmaPrintSettings;
    private bool _syncRokDatumi;
    private readonly GridSettingsRepository _gridRepo;
    private readonly KalkulacijaTroskoviRepository _kalkTroskoviRepo;
    private readonly RobniDokument _dok;
    private List<Roba> _robe = new();
    private List<Komitent> _komitenti = new();
    private CancellationTokenSource? _komitentSearchCts;
    private bool _refreshKomitentSearch;
    private RobnaStavka? _edit;
    private readonly int _mult;
    private readonly int _proizvodZaDokument;
    /// <summary>
    /// Cleared by edits such as payment or VAT changes; e-mailing the invoice is refused while it
    /// is false.
    /// </summary>
    private bool _snimljen = false;
    private readonly string _nazivObjekta;
    private readonly string _opisTipa;
    private bool _brzaPretragaPopunjava;
    private readonly int? _pocetniBrojDokumenta;
    private CancellationTokenSource? _brzaRobaCts, _gridRobaCts, _cijenaOdredistaCts;
    private Roba? _odabranaRoba;
    private bool _periodZakljucan, _kriticnaOperacijaUToku;
    private List<KalkulacijaTrosak> _troskoviKalkulacije = new();
    private bool _gridUnosAktivan;
    private readonly Popup _gridRobaPopup;
    private readonly ListBox _gridRobaLista;
    private TextBox? _gridRobaEditor;
    private string? _gridRobaPolje;
    private RobnaStavka? _gridRobaStavka;
    private double _ulaznaBaznaFcKlasicni;
    private bool _syncUlazniPomocni;
    private bool _recordExists, _ucitavaDug;
    private bool _pripremaStampe;

    public MainWindow(string tipObj, int sifObj, int tipDok, string opisTipa, string nazivObjekta = "", int? brojDokumenta = null)
    {
        _registry = RegistrySettings.Load();
        _firmaPrintSettings = new SharedCompanyPrintSettings();
        _dok = new RobniDokument();
        _robe = new List<Roba>(); _komitenti = new List<Komitent>(); _troskoviKalkulacije = new();
        // The popup and its list are built before InitializeComponent, so both exist before any
        // XAML-driven handler can run; the list is attached to the popup's border after the
        // component is initialized.
        _gridRobaPopup = new Popup
        {
            StaysOpen = true,
            AllowsTransparency = true,
            Placement = PlacementMode.Bottom
        };
        _gridRobaLista = new ListBox
        {
            DisplayMemberPath = "Prikaz",
            MinWidth = 520,
            MaxHeight = 260
        };
        InitializeComponent();
        // Double-clicking a suggestion accepts it, the same as the keyboard path handled in the
        // PreviewKeyDown handler.
        _gridRobaLista.MouseDoubleClick += (_, _) => PrihvatiGridRobaPredlog();
        _gridRobaLista.PreviewMouseLeftButtonDown += GridRobaLista_PreviewMouseLeftButtonDown;
        _gridRobaLista.PreviewKeyDown += GridRobaLista_PreviewKeyDown;
        _gridRobaPopup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(180, 190, 202)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            Child = _gridRobaLista
        };
        OsvjeziStilStampeMeni();
        _nazivObjekta = nazivObjekta;
        _pocetniBrojDokumenta = brojDokumenta;
        _opisTipa = opisTipa;
        PostaviNaslovForme(tipObj, sifObj, tipDok, opisTipa, nazivObjekta);
        // Repositories use the main connection, except grid settings, which use the separate
        // settings connection from the registry.
        _repo = new FinansRepository(_registry.MainConnectionString);
        _periodRepo = new PeriodLockRepository(_registry.MainConnectionString);
        _gridRepo = new GridSettingsRepository(_registry.SettingsConnectionString);
        _kalkTroskoviRepo = new KalkulacijaTroskoviRepository(_registry.MainConnectionString);

        _dok.TipObj = tipObj; _dok.SifObj = sifObj; _dok.TipDok = tipDok;
        // The document object gets its identity here, before any handler reads TipObj, SifObj or
        // TipDok.
        _dok.TipKom = OdrediTipKomitenta(tipObj, tipDok);
        // Sign multiplier by document type: every type above 50 gets -1 and the rest get 1, so
        // type 51 gives -1 and type 21 gives 1.
        _mult = tipDok > 50 ? -1 : 1;
        // Types 1, 21 and 53 map to 0, types 5 and 56 map to 1, and every other type maps to 2.
        _proizvodZaDokument = tipDok is 1 or 21 or 53 ? 0 : tipDok is 5 or 56 ? 1 : 2;
        btnTroskoviKalkulacije.Visibility = tipDok is 1 or 21 ? Visibility.Visible : Visibility.Collapsed;
        // Only type 1 for objects M or V shows the inline cost panel. That case also gives the
        // bottom row a fixed 220 height with a 150 minimum, instead of auto height.
        bool mpUlaznaInlineTroskovi = tipDok == 1 && (tipObj == "M" || tipObj == "V");
        pnlTroskoviKalkulacijeInline.Visibility = mpUlaznaInlineTroskovi ? Visibility.Visible : Visibility.Collapsed;
        splitTroskovi.Visibility = mpUlaznaInlineTroskovi ? Visibility.Visible : Visibility.Collapsed;
        rowDonjiPanel.Height = mpUlaznaInlineTroskovi ? new GridLength(220) : GridLength.Auto;
        rowDonjiPanel.MinHeight = mpUlaznaInlineTroskovi ? 150 : 0;
        btnAiUnosFakture.Visibility = tipDok == 1 ? Visibility.Visible : Visibility.Collapsed;
        btnAiMobilni.Visibility = tipDok == 1 ? Visibility.Visible : Visibility.Collapsed;
        btnERacunUvoz.Visibility = tipDok == 1 ? Visibility.Visible : Visibility.Collapsed;
        btnERacunIzvoz.Visibility = tipDok is 101 or 103 ? Visibility.Visible : Visibility.Collapsed;
        // The grid binds directly to the document's item collection, so rows added to or removed
        // from _dok.Stavke appear without extra refresh code.
        grid.ItemsSource = _dok.Stavke;
        dpDatum.SelectedDate = dpFaktura.SelectedDate = dpIsporuka.SelectedDate = DateTime.Today;
        txtDospijece.Text = DateTime.Today.ToString("dd.MM.yyyy.");

        // Klik izvan polja brze pretrage zatvara njen popup.
        Deactivated += (_, _) => ZatvoriBrzuPretragu();
        // Any mouse press whose source is not inside the quick-search text box closes that
        // search's popup.
        PreviewMouseDown += (_, e) =>
        {
            if (FindVisualParent<TextBox>(e.OriginalSource as DependencyObject) != txtBrzaPretraga)
                ZatvoriBrzuPretragu();
        };

        // čekamo load prozora pa asinhrono učitavamo podatke
        Loaded += async (_, _) => await InitAsync();
    }

    private void KontrolaZalihaPodesenja_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Views.StockControlSettingsWindow(_registry.MainConnectionString, _dok.TipObj, _dok.SifObj, _nazivObjekta)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Podešavanja", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PostaviNaslovForme(string tipObj, int sifObj, int tipDok, string opisTipa, string nazivObjekta)
    {
        // Type 51 for object V always gets a fixed title. Otherwise a non-blank passed description
        // wins over the name derived from the type.
        string naslov = tipDok == 51 && tipObj == "V"
            ? "Maloprodajna kalkulacija iz VP u MP"
            : string.IsNullOrWhiteSpace(opisTipa)
                ? NazivTipaDokumenta(tipObj, tipDok)
                : opisTipa.Trim();

        txtNazivDokumenta.Text = naslov;
        string objekat = tipObj == "M" ? "Maloprodaja" : tipObj == "V" ? "Veleprodaja" : $"Objekat {tipObj}";
        string nazivObj = string.IsNullOrWhiteSpace(nazivObjekta) ? $"{objekat} {sifObj}" : $"{objekat} {sifObj} — {nazivObjekta}";
        txtOpisDokumentaForme.Text = $"{nazivObj}   •   TIPDOK {tipDok}";
        Title = $"fenvoRix — {naslov} — {tipObj}{sifObj}";
    }

    private void MeniAsortimani_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Views.DlgAsortimani(_repo, false) { Owner = this };
        dlg.ShowDialog();
    }

    private async void SendInvoiceMail_Click(object sender, RoutedEventArgs e)
    {
        // Wrapped in the critical-operation guard; the finally block always releases it, including
        // on early returns after the confirmation prompt.
        if (!PocniKriticnuOperaciju("E-mail PDF računa")) return;
        try
        {
            if (!_snimljen) throw new InvalidOperationException("Prvo sačuvajte konačnu verziju računa dugmetom Snimi.");
            var cs = _registry.MainConnectionString;
            // The first queue call passes false as the last argument. If the ticket already shows
            // SENT, UNKNOWN or SENDING, the user must confirm before a second call with true
            // re-queues it.
            var ticket = await InvoiceDeliveryService.QueueAsync(cs, _dok, false, false);
            if (ticket.State is "SENT" or "UNKNOWN" or "SENDING")
            {
                if (MessageBox.Show(this, $"Slanje je već evidentirano ({ticket.State}). Neizvjestan ishod prvo provjerite na serveru. Ponovo poslati PDF?",
                    "Ponovno slanje", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                ticket = await InvoiceDeliveryService.QueueAsync(cs, _dok, false, true);
            }
            var result = await talriNix.Shared.Invoices.InvoiceMail.SendRequestedAsync(InvoiceDeliveryService.Factory(cs), ticket);
            // Shows a warning icon when the result state is ERROR or UNKNOWN, and an information
            // icon otherwise.
            MessageBox.Show(this, result.Message, "E-mail račun", MessageBoxButton.OK,
                result.State is "ERROR" or "UNKNOWN" ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "E-mail račun", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { ZavrsiKriticnuOperaciju(); }
    }

    // Predlaže maržu artikla za ulaznu kalkulaciju, ako se u međuvremenu nije promijenio izbor ni cijena.
    private async Task PredloziMarzuArtiklaAsync(Roba r)
    {
        // The version is taken before the early return, so even a call that exits here invalidates
        // older pending suggestions.
        var verzija = ++_verzijaMarze;
        var pocetnaCijena = txtCijena.Text;
        if (!JeUlaznaKalkulacija() || _dok.PolovnoVozilo != null) return;

        try
        {
            var rasteri = await _repo.DajMarzeArtiklaAsync(r.SifRob);
            // After the await, the suggestion is applied only if the price text, the version, the
            // chosen item and the input-calculation mode are all unchanged.
            if (txtCijena.Text != pocetnaCijena || verzija != _verzijaMarze ||
                !ReferenceEquals(_odabranaRoba, r) || !JeUlaznaKalkulacija())
                return;

            var predlog = MarzaArtikla.Odredi(rasteri.Item1, rasteri.Item2, rasteri.Item3);
            if (predlog.Predlozena <= 0) return;

            // Writing the margin field and then recalculating from txtRuc lets the dependent price
            // fields follow the suggested margin.
            txtRuc.Text = predlog.Predlozena.ToString("N2");
            PreracunajPolja(txtRuc);
            txtStatus.Text = $"Predložena marža: {predlog.Predlozena:N2}%; minimum: {predlog.Minimum:N2}%.";
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Marža nije učitana: " + ex.Message;
        }
    }

    /// <summary>
    /// Grid variant of the margin suggestion: instead of a version counter, it captures the row's
    /// item code and price.
    /// </summary>
    private async Task PredloziGridMarzuAsync(RobnaStavka s)
    {
        if (!JeUlaznaKalkulacija() || _dok.PolovnoVozilo != null) return;
        var sifra = s.SifRob;
        var cijena = s.Cijena;

        try
        {
            var rasteri = await _repo.DajMarzeArtiklaAsync(sifra);
            // Skips the result if the row was removed from the document or its item code or price
            // changed while the margins were loading.
            if (!JeUlaznaKalkulacija() || !_dok.Stavke.Contains(s) || s.SifRob != sifra || s.Cijena != cijena) return;
            var predlog = MarzaArtikla.Odredi(rasteri.Item1, rasteri.Item2, rasteri.Item3);
            if (predlog.Predlozena <= 0) return;
            s.Ruc = predlog.Predlozena;
            PreracunajGridStavku(s, nameof(s.Ruc));
            Recalc(true);
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Marža nije učitana: " + ex.Message;
        }
    }

    private void NacinPlacanja_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic sets and the display of a saved document are ignored, so only a user's
        // choice marks payment as manual and the document as unsaved.
        if (_postavljamPlacanje || _prikazujemSnimljeniDokument || cmbNacinUplate.SelectedValue is not int)
            return;
        _rucnoPlacanje = true;
        _snimljen = false;
    }

    private void PostaviPlacanje(int id)
    {
        _postavljamPlacanje = true;
        try { cmbNacinUplate.SelectedValue = id; }
        finally { _postavljamPlacanje = false; }
    }

    /// <summary>
    /// With novi set, the manual flag is reset first so a new document gets the default again. The
    /// default is never applied over a manual choice, a saved document on display, a posted
    /// document or a locked period.
    /// </summary>
    private void PrimijeniPodrazumijevanoPlacanje(bool novi = false)
    {
        if (novi) _rucnoPlacanje = false;
        if (_rucnoPlacanje || _prikazujemSnimljeniDokument || _dok.Knjizeno || _periodZakljucan) return;
        if (cmbNacinUplate.ItemsSource is not IEnumerable<NacinUplateInfo> opcije) return;
        // When no partner is selected, code 0 is passed to the default-payment selection.
        var sifra = (cmbKomitent.SelectedItem as Komitent)?.Sifra ?? 0;
        var id = PodrazumijevanoPlacanje.Odaberi(_dok.TipObj, _dok.TipDok, sifra, opcije);
        if (id == null) return;
        PostaviPlacanje(id.Value);
        _dok.UplataId = id.Value;
    }

    private void PodesenjaRacuna_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new DlgRacunStampa { Owner = this };
        // The invoice grid is rebuilt only when the dialog returns true and the document type is
        // above 100.
        if (dlg.ShowDialog() == true && _dok.TipDok > 100)
            KreirajGridRacun();
    }

    private async void ShowFiscalStorno_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_registry.MainConnectionString);
            await cn.OpenAsync();
            var originalKey = talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("ROB", _dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok);
            var chain = await talriNix.Shared.Fiscal.CorrectionChains.ReadAsync(cn, originalKey);
            if (chain == null || chain.Reverse == "")
                throw new InvalidOperationException("Za ovaj račun nije pronađen vezani storno. Nova radna kopija nije zamjena za negativni storno dokument.");
            // The reverse key is split on slashes. Parts 1 to 3 must match this document's object
            // type, object code and document type, and part 4 is the storno number that gets
            // opened.
            var parts = chain.Reverse.Split('/');
            if (parts[1] != _dok.TipObj || int.Parse(parts[2]) != _dok.SifObj || int.Parse(parts[3]) != _dok.TipDok)
                throw new InvalidOperationException("Storno pripada drugom objektu/vrsti dokumenta.");
            // Opens the existing negative storno for viewing; as the status text says, no new
            // fiscal refund is sent.
            await UcitajBrojAsync(int.Parse(parts[4]), false);
            txtStatus.Text = $"Otvoren negativni STORNO {parts[4]}, fiskalni broj {chain.RefundNumber}. Za A4 koristite Pregled / štampa. Novi fiskalni refund nije slan.";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Prikaz storna", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private void UlazPdv_Click(object sender, RoutedEventArgs e)
    {
        // Posted documents and locked periods ignore the VAT toggle.
        if (_dok.Knjizeno || _periodZakljucan)
            return;
        // For types 101 to 103 the checkbox only sets the document's VAT flag and recalculates
        // totals; no item prices change.
        if (_dok.TipDok is 101 or 102 or 103)
        {
            _dok.Pdv = chkPdv.IsChecked == true;
            _snimljen = false;
            Recalc(true);
            return;
        }
        if (!JeUlaznaKalkulacija())
            return;
        _dok.Pdv = chkPdv.IsChecked == true;
        // For input calculations each row's NC is rebuilt from FC and its dependent cost, and the
        // margin is then recomputed from the new NC against the unchanged selling price.
        foreach (var s in _dok.Stavke)
        {
            s.Nc = UlaznaKalkulacijaTrosak.IzFc(s.Fc, s.ZavisniTrosak);
            s.Ruc = IzracunajRucPoTipu(s.Nc, s.Cijena, s.PdvProc, s.Rabat);
        }
        txtNc.Text = IzracunajNcIzFcIZt(D(txtFc), D(txtZt), D(txtPdvProc)).ToString("N8");
        _snimljen = false;
        grid.Items.Refresh();
        Recalc(true);
        txtStatus.Text = "FC je bez PDV-a; NC = FC + zavisni trošak. Oznaka PDV-a odnosi se na obračun dobavljača. Klikni Snimi.";
    }

    /// <summary>
    /// Selling prices use 2 decimals for object V with document type 1 or 21, and 8 decimals
    /// otherwise.
    /// </summary>
    private int ProdajneDecimale => _dok?.TipObj == "V" && _dok.TipDok is 1 or 21 ? 2 : 8;
    private bool JeVpRacunCijene()
        => _dok != null && _dok.TipObj == "V" &&
           FinansWpf.Services.RobniDocumentRules.IsSalesEntry(_dok.TipDok);
    /// <summary>
    /// True for V sales entries, and for document types 1 and 21 on any object.
    /// </summary>
    private bool JeDvojnaProdajnaCijena() =>
        JeVpRacunCijene() || _dok != null && _dok.TipDok is 1 or 21;

    /// <summary>
    /// Derives the net price as gross divided by one plus the VAT rate, with a negative rate
    /// clamped to 0; for example, 121 at 21% gives 100. It is skipped while the user is typing in
    /// the net field.
    /// </summary>
    private void RefreshVpNetPrice()
    {
        if (txtVpCijenaBezPdv == null || txtCijena == null || txtPdvProc == null || _syncVpPrices ||
            txtVpCijenaBezPdv.IsKeyboardFocusWithin)
            return;
        var koeficijent = 1d + Math.Max(0d, D(txtPdvProc)) / 100d;
        _syncVpPrices = true;
        try { txtVpCijenaBezPdv.Text = (D(txtCijena) / koeficijent).ToString($"N{ProdajneDecimale}"); }
        finally { _syncVpPrices = false; }
    }

    private void ApplyVpNetPrice()
    {
        if (_syncVpPrices || !JeDvojnaProdajnaCijena()) return;
        if (!talriNix.Shared.Numbers.DecimalInput.TryParseDouble(txtVpCijenaBezPdv.Text, out var bez) || !double.IsFinite(bez) || bez < 0) return;
        _syncVpPrices = true;
        try
        {
            // The net price is rounded first, then multiplied by the VAT factor and rounded again
            // away from zero. For example, with 2 decimals and 17%, a net of 10.005 becomes 10.01,
            // and 10.01 × 1.17 = 11.7117 becomes 11.71.
            var koeficijent = Math.Round(Math.Round(bez, ProdajneDecimale, MidpointRounding.AwayFromZero) * (1d + Math.Max(0d, D(txtPdvProc)) / 100d), ProdajneDecimale, MidpointRounding.AwayFromZero);
            txtCijena.Text = koeficijent.ToString($"N{ProdajneDecimale}");
        }
        finally { _syncVpPrices = false; }
    }

    private void VpPrice_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only edits made by the user in a focused field react; text set by the sync code is
        // ignored through the flag and the focus check.
        if (!_syncVpPrices && JeDvojnaProdajnaCijena() && sender is TextBox tb && tb.IsKeyboardFocusWithin)
        {
            // An edit in the net field recalculates the gross price before the totals. An edit in
            // the gross field goes straight to recalculation.
            if (tb == txtVpCijenaBezPdv) ApplyVpNetPrice();
            Recalc(true);
        }
    }
}
