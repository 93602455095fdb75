/*
 * A WPF dialog edits the dependent costs of a goods calculation and, on Apply, spreads them into
 * each item's per-unit dependent cost, NC and margin. The constructor copies the passed costs and
 * works out, per item, how much of the item's current dependent cost those costs already explain;
 * the rest is kept as a manual remainder in _bazniRucniZt. Dodaj_Click validates the input fields
 * and turns them into a KalkulacijaTrosak row, while Izmijeni_Click loads a row back into the
 * fields so the next Dodaj replaces it. The FAKTURA/JCI choice switches panels and flags through
 * PostaviVrstuTroska, and flags let the change handlers ignore programmatic updates. OsvjeziUkupno
 * refreshes the totals after each list change, and Primijeni_Click writes the results into Stavke
 * and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FinansWpf.Data;
using FinansWpf.Models;
using talriNix.Shared.Numbers;

namespace FinansWpf.Views;

public partial class DlgTroskoviKalkulacije : Window
{
    /// <summary>
    /// Set while PostaviVrstuTroska or PostaviListuVrsta change controls from code, so that
    /// selection and check handlers return early instead of overwriting account or flags.
    /// </summary>
    private bool _postavljamVrstuTroska, _ucitavamVrste;
    /// <summary>
    /// Cost types from the repository; empty until the Loaded handler finishes loading them.
    /// </summary>
    private List<ZavisniTrosakVrsta> _vrsteTroskova = [];
    private readonly FinansRepository _repo;
    private readonly bool _dobavljacPdv;
    /// <summary>
    /// Row currently loaded into the fields by Izmijeni; null means Dodaj appends a new row instead
    /// of replacing one.
    /// </summary>
    private KalkulacijaTrosak? _trosakUObradi;
    /// <summary>
    /// Ordinary cost type shown before switching to JCI, restored when the document type goes back
    /// to FAKTURA.
    /// </summary>
    private string _obicnaVrsta = "";
    /// <summary>
    /// Items are modified in place by PrimijeniTroskove.
    /// </summary>
    public List<RobnaStavka> Stavke { get; }

    public ObservableCollection<KalkulacijaTrosak> Troskovi { get; } = new();
    /// <summary>
    /// Keyed by item Rbr: the item's total (not per-unit) dependent cost that the cost list does
    /// not explain. It is added back on apply and cleared by the two reset buttons.
    /// </summary>
    private readonly Dictionary<int, double> _bazniRucniZt = new();

    public DlgTroskoviKalkulacije(FinansRepository repo, IEnumerable<RobnaStavka> stavke, IEnumerable<KalkulacijaTrosak> postojeci, bool dobavljacPdv = false)
    {
        InitializeComponent();
        _repo = repo;
        _dobavljacPdv = dobavljacPdv;
        Stavke = stavke.ToList();
        // Rows are copied field by field, so edits in the dialog change only these copies, which
        // the caller reads through Troskovi.
        foreach (var t in postojeci) Troskovi.Add(new KalkulacijaTrosak { Id = t.Id, Vrsta = t.Vrsta, Iznos = t.Iznos, Raspodjela = t.Raspodjela, Napomena = t.Napomena, DokumentVrsta = t.DokumentVrsta, BrojDokumenta = t.BrojDokumenta, DatumDokumenta = t.DatumDokumenta, TipKom = t.TipKom, SifKom = t.SifKom, JciOsnovica = t.JciOsnovica, Pdv = t.Pdv, UkljucenUJci = t.UkljucenUJci, UlaziUNc = t.UlaziUNc, PosebanKuf = t.PosebanKuf, PdvOdbitakProc = t.PdvOdbitakProc, KontoTroska = t.KontoTroska });
        var det = IzracunajRaspodjelu(Troskovi);
        foreach (var s in Stavke)
        {
            // Example: ZavisniTrosak 2.50 × Kolicina 10 = 25.00; if the list spreads 18.40 to this
            // item, the stored remainder is 6.60.
            var ukupnoStavka = s.ZavisniTrosak * s.Kolicina;
            det.TryGetValue(s.Rbr, out var vecUcitano);
            _bazniRucniZt[s.Rbr] = Math.Round(ukupnoStavka - vecUcitano, 2);
        }
        cmbVrsta.ItemsSource = _vrsteTroskova;
        // Cost types load after the window is shown; until then cmbVrsta is bound to the empty
        // list.
        Loaded += async (_, _) => await UcitajSifrarnikTroskovaAsync();
        cmbDokVrsta.ItemsSource = new[] { "FAKTURA", "JCI" };
        cmbDokVrsta.SelectedIndex = 0;
        txtDatumDok.Text = DateTime.Today.ToString("d");
        cmbRaspodjela.ItemsSource = new[] { "Po fakturnoj vrijednosti", "Po količini", "Jednako po stavkama" };
        cmbRaspodjela.SelectedIndex = 0;
        grid.ItemsSource = Troskovi;
        OsvjeziUkupno();
        // Any edit in an amount field refreshes the hint that typed values are not yet in the
        // totals.
        foreach (var box in new[] { txtIznos, txtPdv, txtJciOsnovica, txtJciTrosak }) box.TextChanged += (_, _) => OsvjeziUnosKontrolu();
    }

    private void TraziKomitenta_Click(object sender, RoutedEventArgs e)
    {
        // An empty type defaults to "K" for the partner search.
        string tip = string.IsNullOrWhiteSpace(txtTipKom.Text) ? "K" : txtTipKom.Text.Trim().ToUpperInvariant();
        var dlg = new DlgTraziKomitenta(_repo, tip) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.OdabraniKomitent is { } k)
        {
            txtTipKom.Text = k.Tip;
            txtSifKom.Text = k.Sifra.ToString();
        }
    }

    private void TraziKonto_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new DlgTraziKonto(_repo) { Owner = this };
        if (dlg.ShowDialog() == true) txtKontoTroska.Text = dlg.OdabraniKonto;
    }

    private void Pomoc_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var putanja = Path.Combine(AppContext.BaseDirectory, "Help", "trosjkovikalk.html");
            Process.Start(new ProcessStartInfo(File.Exists(putanja) ? putanja : "https://help.example/docs/trosjkovikalk.html") { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show("Ne mogu otvoriti pomoć: " + ex.Message, "Pomoć"); }
    }

    /// <summary>
    /// Empty or unparsable text becomes 0, so callers that must reject bad input check it with
    /// TryParseDouble first, as Dodaj_Click does.
    /// </summary>
    private static double D(string s)
    {
        return talriNix.Shared.Numbers.DecimalInput.TryParseDouble(s, out var value) ? value : 0d;
    }
    private void OsvjeziUkupno()
    {
        // Goods value is rounded per line before summing, then passed together with the summed
        // remainders and the list to the summary service.
        var z = FinansWpf.Services.KalkulacijaTroskoviPregled.Izracunaj(Stavke.Sum(s => Math.Round(s.Kolicina * s.Fc, 2)), _bazniRucniZt.Values.Sum(), Troskovi);
        txtUkupno.Text = $"Troškovi u NC: {z.Troskovi:N2} KM";
        txtRekapitulacija.Text = $"Roba bez PDV-a: {z.Roba:N2} KM   |   Troškovi iz liste u NC: {z.UListiUNc:N2} KM   |   Ručni / raniji troškovi: {z.Rucni:N2} KM\nNabavna vrijednost (roba + troškovi): {z.Nabavna:N2} KM   |   Troškovi van NC: {z.VanNc:N2} KM   |   PDV po dokumentima troškova: {z.Pdv:N2} KM";
        // NV currently stored in the items, compared with the computed value to show what Apply
        // would change.
        var starNc = Stavke.Sum(x => x.NabavnaVrijednost);
        txtRekapitulacija.Text += $"\nTrenutna nabavna vrijednost u stavkama: {starNc:N2} KM   |   Razlika prema obračunu: {starNc - z.Nabavna:N2} KM (stanje prije primjene).";
        txtKontrolaJci.Text = z.Kontrola;
        OsvjeziUnosKontrolu();
    }

    private void OsvjeziUnosKontrolu()
    {
        // For JCI, only the separate cost-in-NC field counts, and only when its checkbox is on;
        // for an invoice the amount field counts.
        var trosak = PdvJeJci() ? (chkJciTrosak.IsChecked == true ? D(txtJciTrosak.Text) : 0d) : D(txtIznos.Text);
        var pdv = D(txtPdv.Text);
        var osnovica = PdvJeJci() ? D(txtJciOsnovica.Text) : 0d;
        txtUnosKontrola.Text = trosak != 0 || pdv != 0 || osnovica != 0
            ? $"Unos u toku — nije dodat u zbir: trošak {trosak:N2} KM, PDV {pdv:N2} KM, JCI osnovica {osnovica:N2} KM. Klikni + Dodaj za unos u listu."
            : "Zbir prikazuje dodane troškove; unos u poljima ulazi u zbir tek nakon + Dodaj.";
        // A negative remainder total means an earlier negative cost was carried into the items.
        if (_bazniRucniZt.Values.Sum() < -0.01) txtUnosKontrola.Text += " Postoji ranije prenesen negativan trošak. Ako želiš ukloniti sve troškove, klikni Obriši sve troškove, zatim Primijeni i Snimi.";
        // Invoice check against 17%: amount 100.00 with VAT 15.00 expects 17.00, the gap of 2.00
        // exceeds 0.01, so the hint is appended.
        if (trosak > 0 && pdv > 0 && Math.Abs(pdv - Math.Round(trosak * 0.17, 2)) > 0.01 && cmbDokVrsta.Text != "JCI") txtUnosKontrola.Text += $" Provjeri PDV: pri stopi 17% na ovu osnovicu očekivano je {trosak * 0.17:N2} KM.";
    }


    /// <summary>
    /// Reads the selected item first and falls back to typed text; comparison ignores case and
    /// surrounding spaces. Returns false when the combo is not found by name.
    /// </summary>
    private bool PdvJeJci() {
        if (FindName("cmbDokVrsta") is not ComboBox cb) {
            return false;
        }
        var tekst = cb.SelectedItem?.ToString() ?? cb.Text;
        return tekst?.Trim().Equals("JCI", StringComparison.OrdinalIgnoreCase) == true;
    }

    private void Dodaj_Click(object sender, RoutedEventArgs e)
    {
        // Dodavanje radi za sve vrste troškova. U slučaju JCI unos ide u posebna polja JCI osnovice i PDV-a.
        if (!PdvJeJci()) {
            // Empty fields are allowed and count as 0; any non-empty field must parse.
            bool ok = new[] { txtIznos, txtPdv, txtPdvOdbitak }.All(x => string.IsNullOrWhiteSpace(x.Text) || talriNix.Shared.Numbers.DecimalInput.TryParseDouble(x.Text, out _));
            if (!ok)
            {
                MessageBox.Show("Provjeri osnovicu, trošak, PDV i procenat odbitka. Primjer: 17,50.");
                return;
            }
        }
        else {
            // The JCI cost field is validated only when its checkbox is on, matching when it is
            // read below.
            bool ok = new[] { txtJciOsnovica, txtPdv, txtPdvOdbitak }.Concat(chkJciTrosak.IsChecked == true ? new[] { txtJciTrosak } : Array.Empty<TextBox>()).All(x => string.IsNullOrWhiteSpace(x.Text) || talriNix.Shared.Numbers.DecimalInput.TryParseDouble(x.Text, out _));
            if (!ok)
            {
                MessageBox.Show("Provjeri osnovicu, trošak, PDV i procenat odbitka. Primjer: 17,50.");
                return;
            }
        }
        double iznos = PdvJeJci() ? (chkJciTrosak.IsChecked == true ? D(txtJciTrosak.Text) : 0d) : D(txtIznos.Text), pdv = D(txtPdv.Text), osnovica = PdvJeJci() ? D(txtJciOsnovica.Text) : 0d;
        // The deduction percentage is forced into 0..100, so 150 becomes 100 and -5 becomes 0.
        double odbitak = Math.Clamp(D(txtPdvOdbitak.Text), 0, 100);
        string dok = (cmbDokVrsta.Text ?? "FAKTURA").Trim().ToUpperInvariant();
        // An invoice needs a positive amount; JCI may carry zero amount when nothing goes into NC.
        if (iznos <= 0 && dok != "JCI") { MessageBox.Show("Unesi iznos troška veći od nule."); return; }
        if (dok == "JCI") {
            if (osnovica <= 0 || pdv <= 0) { MessageBox.Show("Za JCI unesi carinsku osnovicu i uvozni PDV."); return; }
        }
        if (dok == "JCI" && chkJciTrosak.IsChecked == true && iznos <= 0) { MessageBox.Show("Unesi pozitivan iznos carine/troška ili isključi opciju troška u NC."); return; }
        // An unparsable partner code becomes 0 and an unparsable date becomes today.
        int.TryParse(txtSifKom.Text, out int sifKom);
        DateTime.TryParse(txtDatumDok.Text, out var datum); if (datum == default) datum = DateTime.Today;
        // Flag rules: UkljucenUJci applies only to invoices; UlaziUNc comes from chkUNc for
        // invoices and from chkJciTrosak for JCI; JCI rows always get PosebanKuf.
        var novi = new KalkulacijaTrosak { Vrsta = (cmbVrsta.Text ?? "").Trim(), Iznos = Math.Round(iznos, 2), Raspodjela = cmbRaspodjela.Text, Napomena = txtNapomena.Text.Trim(), DokumentVrsta = dok, BrojDokumenta = txtBrojDok.Text.Trim(), DatumDokumenta = datum, TipKom = string.IsNullOrWhiteSpace(txtTipKom.Text) ? "K" : txtTipKom.Text.Trim().ToUpperInvariant(), SifKom = sifKom, JciOsnovica = Math.Round(osnovica, 2), Pdv = Math.Round(pdv, 2), UkljucenUJci = dok != "JCI" && chkUJci.IsChecked == true, UlaziUNc = (dok != "JCI" && chkUNc.IsChecked == true) || (dok == "JCI" && chkJciTrosak.IsChecked == true), PosebanKuf = chkKuf.IsChecked == true || dok == "JCI", PdvOdbitakProc = odbitak, KontoTroska = txtKontoTroska.Text.Trim() };
        // Replacing at the found index keeps the row's position; if the edited row is no longer in
        // the list, IndexOf gives -1 and the new row is appended.
        int index = _trosakUObradi == null ? -1 : Troskovi.IndexOf(_trosakUObradi);
        if (index >= 0) Troskovi[index] = novi; else Troskovi.Add(novi);
        // Fields return to their defaults, and PostaviVrstuTroska then reapplies flags for the
        // current document type before totals refresh.
        _trosakUObradi = null; DodajTrosakButton.Content = "+ Dodaj"; txtSifKom.Text = "0"; txtTipKom.Text = "K"; txtIznos.Text = "";
        txtPdv.Text = ""; txtPdvOdbitak.Text = "100"; txtKontoTroska.Text = "";
        txtJciOsnovica.Text = ""; txtBrojDok.Text = ""; txtNapomena.Text = ""; chkUJci.IsChecked = false;
        chkKuf.IsChecked = false; chkUNc.IsChecked = true; txtJciTrosak.Clear(); PostaviVrstuTroska(); OsvjeziUkupno();
    }

    private void ObrisiSveTroskove_Click(object sender, RoutedEventArgs e)
    {
        _trosakUObradi = null; DodajTrosakButton.Content = "+ Dodaj"; Troskovi.Clear();
        // Clearing the remainders too means Apply sets each item's dependent cost from the list
        // alone, which is now empty, so it becomes 0.
        foreach (int rbr in _bazniRucniZt.Keys.ToArray()) _bazniRucniZt[rbr] = 0;
        txtSifKom.Text = "0"; txtTipKom.Text = "K"; txtIznos.Clear(); txtPdv.Clear(); txtJciOsnovica.Clear(); txtJciTrosak.Clear(); txtBrojDok.Clear(); txtNapomena.Clear();
        OsvjeziUkupno();
    }

    private void PreracunajIzListe_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the list but drops the remainders, so Apply recomputes dependent costs purely from
        // listed costs.
        foreach (int rbr in _bazniRucniZt.Keys.ToList()) _bazniRucniZt[rbr] = 0;
        OsvjeziUkupno();
        txtUnosKontrola.Text = "Preračun koristi troškove iz liste; ručni/raniji ostatak je uklonjen. Klikni Primijeni na kalkulaciju, pa Snimi. Odustani ne mijenja dokument.";
    }

    /// <summary>
    /// If the removed row was loaded for editing, the next Dodaj appends, because IndexOf no longer
    /// finds it.
    /// </summary>
    private void Obrisi_Click(object sender, RoutedEventArgs e)
    { if (grid.SelectedItem is KalkulacijaTrosak t) Troskovi.Remove(t); OsvjeziUkupno(); }

    private void Izmijeni_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not KalkulacijaTrosak t) return;
        cmbVrsta.Text = t.Vrsta; txtIznos.Text = t.Iznos.ToString("N2"); cmbRaspodjela.Text = t.Raspodjela; txtNapomena.Text = t.Napomena;
        cmbDokVrsta.Text = t.DokumentVrsta; txtBrojDok.Text = t.BrojDokumenta; txtDatumDok.Text = t.DatumDokumenta.ToString("d");
        txtTipKom.Text = t.TipKom; txtSifKom.Text = t.SifKom.ToString();
        txtJciOsnovica.Text = t.JciOsnovica.ToString("N2"); txtPdv.Text = t.Pdv.ToString("N2"); chkUJci.IsChecked = t.UkljucenUJci;
        // The percentage is shown without decimals, e.g. 100.
        chkUNc.IsChecked = t.UlaziUNc; chkKuf.IsChecked = t.PosebanKuf; txtPdvOdbitak.Text = t.PdvOdbitakProc.ToString("N0"); txtKontoTroska.Text = t.KontoTroska;
        _trosakUObradi = t; DodajTrosakButton.Content = "✓ Izmijeni";
        // For JCI the stored amount goes to the JCI cost field, and its checkbox is on only if the
        // row is in NC with a positive amount; KUF stays checked as JCI requires.
        if (PdvJeJci()) { txtJciTrosak.Text = t.Iznos.ToString("N2"); chkJciTrosak.IsChecked = t.UlaziUNc && t.Iznos > 0; chkUNc.IsChecked = chkJciTrosak.IsChecked; chkKuf.IsChecked = true; }
        else UkljucenUJci_Changed(this, new RoutedEventArgs());
        // The account is set again after the type list is rebuilt, so the row's own account stays
        // in the field.
        PostaviListuVrsta(t.Vrsta); txtKontoTroska.Text = t.KontoTroska; OsvjeziUkupno();
    }

    private async Task UcitajSifrarnikTroskovaAsync()
    {
        // Current text and code are read before the list is replaced, so the same type can be
        // reselected by code, or by description when nothing was selected.
        try { var vrste = await _repo.DajVrsteZavisnihTroskovaAsync(); var text = cmbVrsta.Text; var code = (cmbVrsta.SelectedItem as ZavisniTrosakVrsta)?.Sifra; _vrsteTroskova = vrste; PostaviListuVrsta(text, code); }
        catch (Exception ex) { MessageBox.Show(this, "Ne mogu učitati ZavisniTroskovi: " + ex.Message, "Troškovi"); }
    }
    /// <summary>
    /// Picking a type copies its account into the account field, except during programmatic changes
    /// or for JCI.
    /// </summary>
    private void VrstaTroska_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (_ucitavamVrste || _postavljamVrstuTroska || PdvJeJci() || FindName("txtKontoTroska") is not TextBox) return; if (cmbVrsta.SelectedItem is ZavisniTrosakVrsta v) txtKontoTroska.Text = v.Konto; }
    /// <summary>
    /// The list is reloaded whatever the catalog dialog returns, so edits made there show up.
    /// </summary>
    private async void SifrarnikTroskova_Click(object sender, System.Windows.RoutedEventArgs e) {
        var dlg = new DlgSifrarnikTroskova(_repo) { Owner = this };
        dlg.ShowDialog();
        await UcitajSifrarnikTroskovaAsync();
    }
    private void PdvDokument_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        PostaviVrstuTroska();
    }

    private void PostaviVrstuTroska()
    {
        // Nothing is done until both panels can be found by name.
        if (FindName("pnlObicnaOsnovica") is not FrameworkElement pnlObicna || FindName("pnlJciOsnovica") is not FrameworkElement pnlJci) return;
        bool jci = PdvJeJci();
        _postavljamVrstuTroska = true;
        try
        {
            pnlObicna.Visibility = jci ? Visibility.Collapsed : Visibility.Visible;
            pnlJci.Visibility = jci ? Visibility.Visible : Visibility.Collapsed;
            chkUNc.Visibility = chkUJci.Visibility = jci ? Visibility.Collapsed : Visibility.Visible;
            chkJciTrosak.Visibility = jci ? Visibility.Visible : Visibility.Collapsed;
            // Switching type clears the JCI cost option and hides its panel, so a cost in NC must
            // be re-chosen each time.
            chkJciTrosak.IsChecked = false; pnlJciTrosak.Visibility = Visibility.Collapsed;
            // Invoices start in NC; JCI forces the separate KUF row and locks that checkbox.
            chkUNc.IsChecked = !jci; chkUJci.IsChecked = false; chkKuf.IsChecked = true; chkKuf.IsEnabled = !jci;
            if (jci)
            {
                // Saves the ordinary type before the list is replaced by the fixed JCI entry.
                if (cmbVrsta.Text != "JCI") _obicnaVrsta = cmbVrsta.Text;
                PostaviListuVrsta("JCI");
            }
            else PostaviListuVrsta(cmbVrsta.Text == "JCI" ? _obicnaVrsta : cmbVrsta.Text);
            PdvKalkulatorButton.IsEnabled = true;
            PdvKalkulatorButton.Content = jci ? "Osnovica iz PDV-a (JCI)" : "Preračun PDV-a";
            txtVrstaTroskaInfo.Text = jci
                ? "JCI: poseban KUF red je automatski. JCI osnovica ne ulazi u NC. Za carinu ili drugi trošak u NC uključi zasebnu opciju."
                : "FAKTURA: početno ulazi u NC i ima poseban KUF red. Prilagodi oznake računu; ako je uključen u JCI, nema dodatnog KUF reda.";
        }
        finally { _postavljamVrstuTroska = false; }
    }

    private void UkljucenUJci_Changed(object sender, RoutedEventArgs e)
    {
        // Skips programmatic changes and JCI, where KUF stays locked; for invoices it re-enables
        // the KUF checkbox.
        if (_postavljamVrstuTroska || FindName("chkKuf") is not CheckBox kuf) return;
        if (PdvJeJci()) return;

        kuf.IsEnabled = true;
    }

    private void JciTrosak_Changed(object sender, RoutedEventArgs e)
    {
        if (_postavljamVrstuTroska || FindName("pnlJciTrosak") is not FrameworkElement p) return;
        // The JCI cost panel and the NC flag follow the checkbox only while JCI is selected.
        bool jci = PdvJeJci() && chkJciTrosak.IsChecked == true;
        p.Visibility = jci ? Visibility.Visible : Visibility.Collapsed;
        chkUNc.IsChecked = jci;
    }

    private void PdvKalkulator_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The calculator works on the invoice amount, or for JCI on the customs base field.
            var osnovicaPolje = !PdvJeJci() ? txtIznos : FindName("txtJciOsnovica") as TextBox ?? txtIznos;
            // Empty fields become 0 or null; a parse error from Procitaj is caught below and shown
            // as a warning.
            var targetUnos = string.IsNullOrWhiteSpace(osnovicaPolje.Text) ? 0m : FinansWpf.Services.PdvTroskaObracun.Procitaj(osnovicaPolje.Text);
            var pdvTekst = FindName("txtPdv") as TextBox;
            decimal? unesenPdv = pdvTekst is not null && !string.IsNullOrWhiteSpace(pdvTekst.Text) ? FinansWpf.Services.PdvTroskaObracun.Procitaj(pdvTekst.Text) : null;
            var dlg = new DlgPdvTroska(targetUnos, unesenPdv, PdvJeJci()) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Results are written back only when the calculator dialog returns true.
            osnovicaPolje.Text = dlg.Rezultat.Osnovica.ToString("N2");
            if (pdvTekst is not null) pdvTekst.Text = dlg.Rezultat.Pdv.ToString("N2");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Preračun PDV-a", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void UnosEnter_KeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain Enter is handled; with modifiers the key passes through.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        e.Handled = true;
        // Enter in the account field moves to the add button instead of adding directly.
        if (txtKontoTroska.IsKeyboardFocusWithin) { DodajTrosakButton.Focus(); return; }
        if (Keyboard.FocusedElement is Button dugme) { dugme.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); return; }
        // Fixed field order, reduced to controls that are found, enabled and visible, so hidden
        // JCI or invoice fields are skipped.
        var redoslijed = new[] { "cmbDokVrsta", "cmbVrsta", "txtIznos", "txtJciOsnovica", "txtBrojDok", "txtDatumDok", "txtTipKom", "txtSifKom", "txtPdv", "txtPdvOdbitak", "txtKontoTroska", "chkUNc", "chkUJci", "chkKuf", "chkJciTrosak", "txtJciTrosak", "cmbRaspodjela", "txtNapomena", "DodajTrosakButton" }
            .Select(FindName).OfType<Control>().Where(c => c.IsEnabled && c.IsVisible).ToArray();
        int i = Array.FindIndex(redoslijed, c => c.IsKeyboardFocusWithin);
        // Does nothing when focus is outside the ordered controls.
        if (i < 0 || redoslijed.Length == 0) return;
        if (redoslijed[i] is ComboBox combo) combo.IsDropDownOpen = false;
        // Wraps around: with five controls, Enter on the fifth goes back to the first. Text is
        // selected so typing replaces it.
        var sljedeci = redoslijed[(i + 1) % redoslijed.Length]; sljedeci.Focus(); if (sljedeci is TextBox tb) tb.SelectAll();
    }

    private void Primijeni_Click(object sender, RoutedEventArgs e)
    {
        // A row loaded for editing must be confirmed first, otherwise its field changes would be
        // lost.
        if (_trosakUObradi != null) { MessageBox.Show("Prvo potvrdi izmjenu troška dugmetom Izmijeni."); return; }
        if (Stavke.Count == 0) { MessageBox.Show("Kalkulacija nema stavki."); return; }
        PrimijeniTroskove();
        // Closing with true lets the caller take the changed Stavke and Troskovi.
        DialogResult = true;
    }

    /// <summary>
    /// For each positive cost in NC, every item gets a share by the chosen weight, rounded to
    /// cents. The last item gets the remainder so shares add up exactly: 10.00 split equally over
    /// three items gives 3.33, 3.33 and 3.34.
    /// </summary>
    private Dictionary<int, double> IzracunajRaspodjelu(IEnumerable<KalkulacijaTrosak> troskovi)
    {
        // Each Rbr starts at 0; Rbr values must be unique or ToDictionary throws.
        var res = Stavke.ToDictionary(s => s.Rbr, s => 0d);
        if (Stavke.Count == 0) return res;
        foreach (var trosak in troskovi.Where(x => x.Iznos > 0 && x.UlaziUNc))
        {
            Func<RobnaStavka, double> baza = trosak.Raspodjela switch
            {
                "Po količini" => s => Math.Abs(s.Kolicina),
                "Jednako po stavkama" => _ => 1,
                _ => s => Math.Abs(s.FakturnaVrijednost)
            };
            double ukupno = Stavke.Sum(baza);
            // If all weights are zero, for example all quantities 0, the cost is split equally.
            if (ukupno <= 0) { ukupno = Stavke.Count; baza = _ => 1; }
            double dodijeljeno = 0;
            for (int i = 0; i < Stavke.Count; i++)
            {
                var s = Stavke[i];
                double b = baza(s);
                double udio = i == Stavke.Count - 1 ? Math.Round(trosak.Iznos - dodijeljeno, 2) : Math.Round(trosak.Iznos * b / ukupno, 2);
                res[s.Rbr] += udio; dodijeljeno += udio;
            }
        }
        return res;
    }

    private void PrimijeniTroskove()
    {
        var det = IzracunajRaspodjelu(Troskovi);
        foreach (var s in Stavke)
        {
            // Total for the item is the kept remainder plus the newly spread list share.
            double ukupnoZt = (_bazniRucniZt.TryGetValue(s.Rbr, out var vecUcitano) ? vecUcitano : 0) + (det.TryGetValue(s.Rbr, out var novo) ? novo : 0);
            // Stored per unit: 25.00 over quantity 10 gives 2.50; zero quantity gives 0.
            s.ZavisniTrosak = s.Kolicina == 0 ? 0 : ukupnoZt / s.Kolicina;
            s.Nc = FinansWpf.Services.UlaznaKalkulacijaTrosak.IzFc(s.Fc, s.ZavisniTrosak);
            // Price without VAT: 117.00 at 17% gives 100.00.
            double osnovica = s.PdvProc > 0 && s.Cijena > 0 ? s.Cijena / (1 + s.PdvProc / 100) : s.Cijena;
            // Margin as a percentage of NC: NC 80, net price 100 gives 25.
            s.Ruc = s.Nc != 0 ? 100 * (osnovica - s.Nc) / s.Nc : 0;
        }
    }

    private void ProvjeriJci_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_trosakUObradi != null) throw new InvalidOperationException("Prvo potvrdi izmjenu troška.");
            double razlika = DajRazlikuJci();
            // Differences up to half a cent count as matched, and a larger negative difference is
            // only reported, never added as a cost.
            if (razlika <= 0.005)
            {
                MessageBox.Show(this, razlika < -0.005 ? $"NC je veća od JCI za {-razlika:N2} KM. Ne dodaje se negativan trošak." : "Nabavna vrijednost je usklađena s JCI.", "Provjera JCI");
                return;
            }
            var izbor = new DlgJciRazlika(razlika) { Owner = this };
            if (izbor.ShowDialog() != true) return;
            // Customs assessment only records a note on the JCI row; the amounts stay as they are.
            if (izbor.CarinskaProcjena)
            {
                var jci = Troskovi.Where(x => x.DokumentVrsta == "JCI").ToList();
                // The note needs exactly one JCI row to attach to.
                if (jci.Count != 1) throw new InvalidOperationException("Za više JCI unesi napomenu o procjeni na odgovarajućem redu kroz Izmijeni.");
                FinansWpf.Services.JciUskladjenje.ZabiljeziProcjenu(jci[0], razlika);
                grid.Items.Refresh();
                OsvjeziUkupno();
                txtUnosKontrola.Text = "Carinska procjena je zabilježena uz JCI. FC, NC, troškovi i obaveze ostaju isti. Primijeni pa Snimi da sačuvaš napomenu.";
                return;
            }
            if (MessageBox.Show(this, $"JCI osnovica je veća od robe i troškova u NC za {razlika:N2} KM.\n\nDodati taj iznos kao Ostali troškovi, u NC i u JCI? Potvrdi samo ako razlika predstavlja stvarni trošak potkrijepljen dokumentacijom. Razlika sama po sebi nije dokaz troška.\n\nNakon potvrde odaberi stvarnog dobavljača/špeditera za obavezu.", "Dodatni trošak prema JCI", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var dlg = new DlgTraziKomitenta(_repo, "K") { Owner = this };
            if (dlg.ShowDialog() != true || dlg.OdabraniKomitent is not { } komitent) return;
            // Uses the first type whose description contains "Ostali"; if none exists, the account
            // is left empty.
            var vrstaTroska = _vrsteTroskova.FirstOrDefault(x => x.Opis.Contains("Ostali", StringComparison.OrdinalIgnoreCase));
            // First throws when no JCI row exists; the catch below shows that as a warning.
            var referenca = Troskovi.First(x => x.DokumentVrsta == "JCI");
            var novi = FinansWpf.Services.JciUskladjenje.Napravi(razlika, komitent.Tip, komitent.Sifra, vrstaTroska?.Konto ?? "", referenca.BrojDokumenta, referenca.DatumDokumenta, cmbRaspodjela.Text);
            Troskovi.Add(novi);
            grid.SelectedItem = novi;
            OsvjeziUkupno();
            txtUnosKontrola.Text = $"Dodan stvarni trošak {razlika:N2} KM za {komitent.Tip}{komitent.Sifra}. Provjeri konto i podlogu kroz Izmijeni, pa Primijeni na kalkulaciju i Snimi.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Provjera JCI", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private double DajRazlikuJci()
    {
        // Goods value is computed the same way as in OsvjeziUkupno, so the check and the summary
        // agree.
        var robaBezPdv = Stavke.Sum(s => Math.Round(s.Kolicina * s.Fc, 2));
        double ukupnoZt = _bazniRucniZt.Values.Sum();
        return FinansWpf.Services.JciUskladjenje.Razlika(robaBezPdv, ukupnoZt, Troskovi);
    }

    /// <summary>
    /// For JCI the type list is the single fixed "JCI" entry and is disabled. Otherwise the type is
    /// found by code if given, else by description; when nothing matches, the given text stays in
    /// the combo.
    /// </summary>
    private void PostaviListuVrsta(string text, int? code = null)
    {
        _ucitavamVrste = true;
        try
        {
            if (PdvJeJci())
            {
                cmbVrsta.ItemsSource = new[] { "JCI" }; cmbVrsta.SelectedIndex = 0; cmbVrsta.IsEnabled = false;
                return;
            }
            cmbVrsta.IsEnabled = true;
            cmbVrsta.ItemsSource = _vrsteTroskova;
            var v = code is { } key ? _vrsteTroskova.FirstOrDefault(x => x.Sifra == key) : _vrsteTroskova.FirstOrDefault(x => x.Opis == text);
            cmbVrsta.SelectedItem = v;
            cmbVrsta.Text = v?.Opis ?? text;
        }
        finally { _ucitavamVrste = false; }
    }
}
