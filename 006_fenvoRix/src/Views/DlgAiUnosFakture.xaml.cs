/*
 * Lets the user read a supplier invoice with AI, either from chosen image or PDF pages or from a
 * document a phone posted to a local mobile server, and then link what was read to stored data
 * before handing it to the caller. Every result goes through PrikaziRezultatAsync, which resets
 * the state and looks up the supplier and then each item in the repository. Rows still unmatched
 * are linked or created by hand. The transfer button becomes usable only once SveSpremno holds.
 * The mobile server is started when the window loads and stopped when it closes, and the inbox
 * event is unsubscribed at the same time.
 */
using talriNix.Shared.AI;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace FinansWpf.Views;

public partial class DlgAiUnosFakture : Window
{
    /// <summary>
    /// Null until PokreniMobilniApi creates it and again after ZaustaviMobilniApi, so every use
    /// goes through a null check.
    /// </summary>
    private MobilniApiServer? _mobilniServer;
    private readonly FinansRepository _repo;
    /// <summary>
    /// These three values are passed unchanged to every item search and item dialog so that lookups
    /// stay within the same scope.
    /// </summary>
    private readonly string _tipObj;
    private readonly int _sifObj;
    private readonly int _proizvod;
    /// <summary>
    /// The last accepted read result. It is cleared when mobile processing fails, so SveSpremno
    /// then blocks the transfer.
    /// </summary>
    private AiRezultat? _ai;
    /// <summary>
    /// Cleared for each new result and set by the automatic lookup, by a manual pick or by creating
    /// a new supplier.
    /// </summary>
    private Komitent? _dobavljac;
    /// <summary>
    /// One row per AI item, bound to the grid so that Clear and Add show up immediately.
    /// </summary>
    private readonly ObservableCollection<AiStavkaPovezivanje> _redovi = new();

    /// <summary>
    /// The caller reads these three after the dialog returns true. Stavke exposes the live row
    /// collection, not a copy.
    /// </summary>
    public AiRezultat? AiRezultat => _ai;
    public Komitent? Dobavljac => _dobavljac;
    public IReadOnlyList<AiStavkaPovezivanje> Stavke => _redovi;

    public DlgAiUnosFakture(FinansRepository repo, string tipObj, int sifObj, int proizvod)
    {
        InitializeComponent();
        _repo = repo; _tipObj = tipObj; _sifObj = sifObj; _proizvod = proizvod;
        gridStavke.ItemsSource = _redovi;
        MobilniAiInbox.Primljeno += MobilniAiInbox_Primljeno;
        // The server is started only after the window has loaded. Documents that arrived before
        // the window opened are fetched at once instead of waiting for the next event.
        Loaded += async (_, _) =>
        {
            PokreniMobilniApi();
            if (_mobilniServer?.Pokrenut == true)
                txtAiStatus.Text = "📱 Mobilni prijem spreman: " + _mobilniServer.DajAdresuZaTelefon();
            else if (_mobilniServer != null && !string.IsNullOrWhiteSpace(_mobilniServer.ZadnjaGreska))
                txtAiStatus.Text = "⚠ Mobilni prijem nije aktivan: " + _mobilniServer.ZadnjaGreska;
            if (MobilniAiInbox.ImaNaCekanju)
                await PreuzmiMobilniAsync();
        };
        // Stopping the server here releases its port. Unsubscribing keeps the inbox event from
        // calling into a closed window.
        Closed += (_, _) =>
        {
            MobilniAiInbox.Primljeno -= MobilniAiInbox_Primljeno;
            ZaustaviMobilniApi();
        };
    }

    private async void Ucitaj_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "AI unos — odaberi ulaznu fakturu",
            Multiselect = true,
            Filter = "Slike i PDF (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf|Svi fajlovi (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        // Page order follows a case-insensitive ordinal sort of full paths. For example, "s10.jpg"
        // sorts before "s2.jpg".
        var putanje = dlg.FileNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        // Too many pages are rejected before anything is sent for reading.
        if (putanje.Count > AiClient.MaxStrana)
        {
            MessageBox.Show($"Najviše {AiClient.MaxStrana} strana jedne fakture.", "eSRobno • AI", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await ObradiAsync(putanje);
    }

    /// <summary>
    /// A pending mobile document takes priority. Otherwise the server is started if it is not
    /// running, and its address or last error is shown.
    /// </summary>
    private async void Mobilni_Click(object sender, RoutedEventArgs e)
    {
        if (MobilniAiInbox.ImaNaCekanju)
        {
            await PreuzmiMobilniAsync();
            return;
        }

        if (_mobilniServer?.Pokrenut != true)
            PokreniMobilniApi();

        if (_mobilniServer?.Pokrenut == true)
        {
            var adresa = _mobilniServer.DajAdresuZaTelefon();
            MessageBox.Show("Mobilni AI prijem je aktivan.\n\nAdresa za telefon: " + adresa + "\nStatus: " + adresa + "/api/status\nSlanje fakture: POST " + adresa + "/api/dokument\n\nTelefon i računar moraju biti na istoj LAN/Wi-Fi mreži. Kad zatvoriš ovaj AI prozor, port 8080 se automatski oslobađa.",
                "eSRobno • Mobilni AI", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MessageBox.Show("Mobilni API nije mogao da se pokrene.\n\n" + (_mobilniServer?.ZadnjaGreska ?? "Nepoznata greška.") + "\n\nURL rezervacija već postoji ako netsh javlja Error 183; to nije greška koju treba ponovo dodavati.",
            "eSRobno • Mobilni AI", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void MobilniAiInbox_Primljeno()
    {
        // BeginInvoke queues the fetch on this window's dispatcher, so controls are touched on the
        // UI thread whichever thread raised the event.
        _ = Dispatcher.BeginInvoke(async () => await PreuzmiMobilniAsync());
    }

    private async Task PreuzmiMobilniAsync()
    {
        // Takes one pending result. A null means nothing is waiting, so nothing changes.
        var mobilni = MobilniAiInbox.Preuzmi();
        if (mobilni is null) return;
        try
        {
            await PopuniSaMobilnogAsync(mobilni);
        }
        catch (Exception ex)
        {
            // Only _ai is cleared on failure. The rows and supplier stay visible but cannot be
            // transferred.
            _ai = null;
            OsvjeziStatus();
            txtAiStatus.Text = "✖ Obrada dokumenta sa mobilnog nije završena.";
            txtAiStatus.Foreground = Brushes.Firebrick;
            MessageBox.Show(ex.Message, "eSRobno • Mobilni AI", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        Activate();
        // Setting Topmost on and then off raises the window above the others without keeping it
        // pinned there.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// Unlike the file path, this skips the Uspjeh and empty-item checks and shows whatever was
    /// received.
    /// </summary>
    public async Task PopuniSaMobilnogAsync(AiRezultat ai)
    {
        await PrikaziRezultatAsync(ai, "📱 Dokument primljen sa mobilnog telefona.");
    }

    private async Task ObradiAsync(List<string> putanje)
    {
        if (putanje.Count == 0) return;
        try
        {
            PostaviObradu(true, "🤖 AI obrađuje fakturu — prepoznavanje dobavljača i artikala...");
            // The count shown below is taken after optimisation, which may change the list that is
            // read.
            putanje = SlikaOptimizacija.OptimizirajListu(putanje);
            txtAiStatus.Text = putanje.Count == 1
                ? "🤖 AI čita fakturu..."
                : $"🤖 AI čita svih {putanje.Count} strana iste fakture zajedno...";
            var ai = await AiClient.ProcitajFakturu(putanje);
            // A failed read or a read with zero items is turned into an exception, so both end in
            // the same error status and message box.
            if (!ai.Uspjeh) throw new InvalidOperationException(ai.Poruka);
            if (ai.Stavke.Count == 0) throw new InvalidOperationException("AI nije pročitao nijednu stavku fakture.");
            await PrikaziRezultatAsync(ai, "✓ AI obrada završena.");
        }
        catch (Exception ex)
        {
            txtAiStatus.Text = "✖ AI obrada nije završena.";
            txtAiStatus.Foreground = Brushes.Firebrick;
            MessageBox.Show(ex.Message, "eSRobno • AI unos", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { PostaviObradu(false, txtAiStatus.Text); }
    }

    /// <summary>
    /// The status colour is forced to green only while work runs. When work ends the existing
    /// colour is kept, so a red error colour survives.
    /// </summary>
    private void PostaviObradu(bool radi, string status)
    {
        aiProgress.Visibility = radi ? Visibility.Visible : Visibility.Collapsed;
        btnUcitaj.IsEnabled = !radi;
        btnMobilni.IsEnabled = !radi;
        btnPrenesi.IsEnabled = !radi && SveSpremno();
        txtAiStatus.Foreground = radi ? new SolidColorBrush(Color.FromRgb(22, 101, 52)) : txtAiStatus.Foreground;
        txtAiStatus.Text = status;
    }

    /// <summary>
    /// State is reset before any lookup. The supplier is looked up first, then each item in turn,
    /// one repository search after another. Each row is added only after its own lookup.
    /// </summary>
    private async Task PrikaziRezultatAsync(AiRezultat ai, string status)
    {
        _ai = ai;
        _dobavljac = null;
        _redovi.Clear();
        txtAiDobavljac.Text = ai.Dobavljac is null
            ? "AI nije pročitao dobavljača"
            : $"{ai.Dobavljac.Naziv}   JIB: {ai.Dobavljac.Idb}   PDV: {ai.Dobavljac.Pdv}";
        txtBroj.Text = ai.Faktura?.Broj ?? "";
        // Shown as day.month.year with a trailing dot. An empty field means there is no invoice or
        // no date.
        txtDatum.Text = ai.Faktura?.Datum?.ToString("dd.MM.yyyy.") ?? "";
        txtUkupno.Text = ai.Faktura is null ? "" : $"{ai.Faktura.UkupnoSaPdv:N2} KM";
        txtNapomena.Text = ai.Napomene ?? "";

        await PronadjiDobavljacaAsync();
        foreach (var stavka in ai.Stavke)
        {
            var red = new AiStavkaPovezivanje { Ai = stavka };
            red.Roba = await PronadjiRobuAsync(stavka);
            _redovi.Add(red);
        }

        txtAiStatus.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
        txtAiStatus.Text = status;
        OsvjeziStatus();
    }

    /// <summary>
    /// Search terms are tried in the order Idb, Pdv, Naziv. Blank terms are skipped, as are
    /// duplicates that differ only by case. The first term that yields a supplier stops the loop.
    /// </summary>
    private async Task PronadjiDobavljacaAsync()
    {
        if (_ai?.Dobavljac is null) { OsvjeziDobavljaca(); return; }
        var ai = _ai.Dobavljac;
        foreach (var pojam in new[] { ai.Idb, ai.Pdv, ai.Naziv }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var kandidati = await _repo.DajTrazeneKomitenteAsync("K", pojam, 40);
            // A candidate whose IdBroj or PdvBroj equals either AI number wins. Otherwise a single
            // hit from up to 40 results is accepted, and several unmatched hits give no supplier.
            _dobavljac = kandidati.FirstOrDefault(k =>
                (!string.IsNullOrWhiteSpace(ai.Idb) && (Jednako(k.IdBroj, ai.Idb) || Jednako(k.PdvBroj, ai.Idb))) ||
                (!string.IsNullOrWhiteSpace(ai.Pdv) && (Jednako(k.IdBroj, ai.Pdv) || Jednako(k.PdvBroj, ai.Pdv))));
            _dobavljac ??= kandidati.Count == 1 ? kandidati[0] : null;
            if (_dobavljac is not null) break;
        }
        if (_dobavljac is not null)
        {
            // The detailed record replaces the search hit, but the hit is kept if no detail comes
            // back.
            var detalji = await _repo.DajKomitentaDetaljnoAsync("K", _dobavljac.Sifra);
            _dobavljac = detalji ?? _dobavljac;
        }
        OsvjeziDobavljaca();
    }

    /// <summary>
    /// Values are compared after dropping non-alphanumerics, so "12-34" equals "1234". Two blank or
    /// punctuation-only values never count as equal.
    /// </summary>
    private static bool Jednako(string a, string b)
    {
        var x = SamoSlovaIBrojevi(a); var y = SamoSlovaIBrojevi(b);
        return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The barcode is tried first: an exact trimmed, case-insensitive barcode match wins, otherwise
    /// a lone search hit is taken. The name is tried next: a lone hit wins, otherwise an exact name
    /// match. A null result leaves the row unknown.
    /// </summary>
    private async Task<Roba?> PronadjiRobuAsync(AiStavka ai)
    {
        if (!string.IsNullOrWhiteSpace(ai.Barkod))
        {
            var lista = await _repo.DajBrzuPretraguRobeAsync(_tipObj, _sifObj, _proizvod, ai.Barkod!.Trim(), 15);
            var tacno = lista.FirstOrDefault(x => string.Equals(x.BarKod?.Trim(), ai.Barkod!.Trim(), StringComparison.OrdinalIgnoreCase));
            if (tacno != null || lista.Count == 1) return tacno ?? lista[0];
        }
        if (!string.IsNullOrWhiteSpace(ai.Naziv))
        {
            var lista = await _repo.DajBrzuPretraguRobeAsync(_tipObj, _sifObj, _proizvod, ai.Naziv!.Trim(), 15);
            if (lista.Count == 1) return lista[0];
            var tacno = lista.FirstOrDefault(x => string.Equals(x.Naziv?.Trim(), ai.Naziv!.Trim(), StringComparison.OrdinalIgnoreCase));
            if (tacno != null) return tacno;
        }
        return null;
    }

    private void OsvjeziDobavljaca()
    {
        txtDobavljac.Text = _dobavljac is null ? "⚠ Nije povezan" : $"✓ {_dobavljac.Sifra} — {_dobavljac.Naziv}";
        txtDobavljac.Foreground = _dobavljac is null ? Brushes.DarkOrange : Brushes.DarkGreen;
        OsvjeziStatus();
    }

    /// <summary>
    /// Counts rows whose Poznat is true. With 5 rows and 3 known, the summary reads "Prepoznato 3/5
    /// • nepoznato 2". The bottom hint asks about the supplier before it asks about items.
    /// </summary>
    private void OsvjeziStatus()
    {
        var pouzdani = _redovi.Count(x => x.Poznat);
        var nepouzdani = _redovi.Count - pouzdani;
        txtRezime.Text = $"Prepoznato {pouzdani}/{_redovi.Count}" + (nepouzdani > 0 ? $" • nepoznato {nepouzdani}" : " • sve povezano");
        txtDonjiStatus.Text = _dobavljac is null
            ? "Prvo poveži ili dodaj dobavljača."
            : nepouzdani > 0
                ? "Poveži ili dodaj sve nepoznate artikle prije prenosa."
                : "Sve je spremno za prenos u kalkulaciju.";
        // The button stays disabled while the progress bar is visible, even if everything is
        // linked.
        btnPrenesi.IsEnabled = SveSpremno() && aiProgress.Visibility != Visibility.Visible;
    }

    /// <summary>
    /// A result with no rows is never ready, because Count &gt; 0 is required before All is
    /// checked.
    /// </summary>
    private bool SveSpremno() => _ai is not null && _dobavljac is not null && _redovi.Count > 0 && _redovi.All(x => x.Poznat);

    private void OdaberiDobavljaca_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new DlgTraziKomitenta(_repo, "K") { Owner = this };
        // A cancelled dialog or no selection leaves the current supplier untouched.
        if (dlg.ShowDialog() != true || dlg.OdabraniKomitent is null) return;
        _dobavljac = dlg.OdabraniKomitent;
        OsvjeziDobavljaca();
    }

    /// <summary>
    /// Builds a new supplier prefilled from the AI data. Its code is fetched before the dialog
    /// opens, so it is taken even if the user cancels. Nothing is saved unless the dialog returns
    /// true.
    /// </summary>
    private async void DodajDobavljaca_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var ai = _ai?.Dobavljac;
            var kom = new Komitent
            {
                Tip = "K", Sifra = await _repo.DajNovuSifruKomitentaAsync("K"), Naziv = ai?.Naziv ?? "",
                Adresa = ai?.Adresa ?? "", IdBroj = ai?.Idb ?? "", PdvBroj = ai?.Pdv ?? "",
                Pdv = !string.IsNullOrWhiteSpace(ai?.Pdv)
            };
            var dlg = new DlgKomitentEdit(_repo, kom, true) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(kom, true);
            // Runs after the save for the same type and code.
            await _repo.OsigurajDefaultVoziloAsync(kom.Tip, kom.Sifra);
            _dobavljac = kom;
            OsvjeziDobavljaca();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Novi dobavljač", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// A double-click anywhere on the grid uses the currently selected row, just like the link
    /// button.
    /// </summary>
    private void GridStavke_MouseDoubleClick(object sender, MouseButtonEventArgs e) => PoveziArtikal_Click(sender, e);

    private void PoveziArtikal_Click(object sender, RoutedEventArgs e)
    {
        if (gridStavke.SelectedItem is not AiStavkaPovezivanje red)
        {
            MessageBox.Show("Odaberi stavku u tabeli.", "AI artikli", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new DlgTraziRobu(_repo, _tipObj, _sifObj, _proizvod) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.OdabranaRoba is null) return;
        // A manual pick replaces any automatic match on that row.
        red.Roba = dlg.OdabranaRoba;
        OsvjeziStatus();
    }

    /// <summary>
    /// Creates an item prefilled from the selected row and links it after it has been saved. At
    /// least one tariff must exist, and the first one is offered as the default.
    /// </summary>
    private async void DodajArtikal_Click(object sender, RoutedEventArgs e)
    {
        if (gridStavke.SelectedItem is not AiStavkaPovezivanje red)
        {
            MessageBox.Show("Odaberi nepoznatu stavku u tabeli.", "AI artikli", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var tarife = await _repo.DajTarifeAsync();
            if (tarife.Count == 0) throw new InvalidOperationException("Nema definisanih tarifa.");
            var asort = await _repo.DajAsortimaneAsync();
            var roba = new Roba
            {
                SifRob = await _repo.DajNovuSifruRobeAsync(),
                BarKod = string.IsNullOrWhiteSpace(red.Ai.Barkod) ? red.Ai.SifraDobavljaca : red.Ai.Barkod,
                Naziv = red.Ai.Naziv,
                Jmj = string.IsNullOrWhiteSpace(red.Ai.Jm) ? "kom" : red.Ai.Jm,
                Nc = (double)red.Ai.CijenaZaKalkulaciju
            };
            var dlg = new DlgRobaEdit(roba, tarife, asort, _repo,
                tarife[0].SifTar, 0, 1, _proizvod == 1 ? 1 : 0, "", 0, false, true, "V", 1) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // The tariff, quantities and category come from what the user set in the dialog, not
            // from the prefilled object.
            await _repo.SnimiRobuAsync(roba, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, true);
            red.Roba = roba;
            OsvjeziStatus();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Novi artikal", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Prenesi_Click(object sender, RoutedEventArgs e)
    {
        // The readiness check is repeated even though the button is disabled when not ready.
        if (!SveSpremno())
        {
            MessageBox.Show("Dobavljač i sve stavke moraju biti povezani prije prenosa.", "AI unos", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the dialog, and the caller then reads AiRezultat, Dobavljac
        // and Stavke.
        DialogResult = true;
    }

    /// <summary>
    /// Does nothing if the server is already running. Otherwise any previous instance is disposed
    /// and a new one is started on port 8080. Exceptions are swallowed, so callers check Pokrenut
    /// afterwards.
    /// </summary>
    private void PokreniMobilniApi()
    {
        try
        {
            if (_mobilniServer?.Pokrenut == true)
                return;

            _mobilniServer?.Dispose();
            _mobilniServer = new MobilniApiServer();

            if (!_mobilniServer.PokreniSaAutomatskimPodesavanjem(8080))
            {
                PostaviMobilniStatus("⚠ Mobilni prijem nije aktivan: " + (_mobilniServer.ZadnjaGreska ?? "Nepoznata greška."));
                return;
            }

            var adresa = _mobilniServer.DajAdresuZaTelefon();
            PostaviMobilniStatus("📱 Mobilni prijem aktivan: " + adresa);
        }
        catch
        {
        }
    }

    private void ZaustaviMobilniApi()
    {
        // Each step has its own try so that a failing stop still lets Dispose run. Nulling the
        // field makes the next start build a fresh server.
        try { _mobilniServer?.Zaustavi(); } catch { }
        try { _mobilniServer?.Dispose(); } catch { }
        _mobilniServer = null;
    }

    private void PostaviMobilniStatus(string tekst)
    {
        // The names are tried in order, and only the first TextBlock or Label found gets the text.
        // If none exists, the text is dropped.
        foreach (var naziv in new[] { "lblMobilniStatus", "txtMobilniStatus", "lblStatus", "txtStatus" })
        {
            if (FindName(naziv) is TextBlock tb)
            {
                tb.Text = tekst;
                return;
            }

            if (FindName(naziv) is Label lb)
            {
                lb.Content = tekst;
                return;
            }
        }
    }

    /// <summary>
    /// Null becomes empty. Unicode letters and digits are kept, so "BA 12-34" becomes "BA1234".
    /// </summary>
    internal static string SamoSlovaIBrojevi(string? x) => new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where((x ?? ""), char.IsLetterOrDigit)));
}
