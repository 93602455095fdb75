/*
 * Menu handlers of the main document window. Each handler opens a modal dialog owned by this
 * window. When the user confirms, the change is saved through _repo, and the in-memory lists
 * (_robe, _komitenti) and their combo boxes are updated so the window shows the saved record
 * without a full reload. Every async handler catches its own exceptions and shows them in a
 * message box, because an exception escaping an async void handler would reach the dispatcher. The
 * lower helpers build the header of a printed FlowDocument: a title chosen by TipDok, an optional
 * memorandum image, and metadata lines that differ by document group.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using FinansWpf.Views;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace FinansWpf;

public partial class MainWindow : Window
{
    private async void IdiNa_Click(object sender, RoutedEventArgs e)
    {
        // The number dialog is prefilled with the current BrDok. Cancelling it leaves the loaded
        // document untouched.
        var dlg = new DlgBrojDokumenta(_dok.BrDok) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // Load errors are shown here rather than rethrown, since this handler is async void.
        try
        {
            await UcitajBrojAsync(dlg.Broj, true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Učitavanje dokumenta", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void HistorijaDokumenta_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A BrDok of zero or less means the document has no number yet, so there is no history
            // to look up.
            if (_dok.BrDok <= 0)
            {
                MessageBox.Show("Prvo snimi ili otvori dokument.", "Historija dokumenta", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var rows = await _repo.DajIstorijuDokumentaAsync(_dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok);
            var dlg = new DlgIstorijaDokumenta($"Historija: {_dok.TipObj}{_dok.SifObj}/{_dok.TipDok}-{_dok.BrDok}", rows)
            {
                Owner = this
            };
            // Nothing happens if the dialog is cancelled, if no row is selected, or if the
            // selected row has MozeOtvoriti false.
            if (dlg.ShowDialog() != true || dlg.OdabraniDokument == null || !dlg.OdabraniDokument.MozeOtvoriti)
                return;

            var od = dlg.OdabraniDokument;
            // A row with the same object type, object code and document type is reloaded into this
            // window by number. Any other row opens in a separate MainWindow, so the current
            // document stays open here.
            if (od.TipObj == _dok.TipObj && od.SifObj == _dok.SifObj && od.TipDok == _dok.TipDok)
            {
                await UcitajBrojAsync(od.BrDok, false);
            }
            else
            {
                var nazivTipa = NazivTipaDokumenta(od.TipObj, od.TipDok);
                var novi = new MainWindow(od.TipObj, od.SifObj, od.TipDok, nazivTipa, "", od.BrDok);
                novi.Show();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Historija dokumenta", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void NoviArtikal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var tarife = await _repo.DajTarifeAsync();
            // The empty-tariff check must come first, because the dialog is seeded with
            // tarife[0].SifTar as the default tariff and indexing an empty list would throw.
            if (tarife.Count == 0) throw new InvalidOperationException("Nema definisanih tarifa.");
            var sif = await _repo.DajNovuSifruRobeAsync();
            // The new item gets its code from the repository and "kom" as its default unit before
            // the dialog sees it.
            var roba = new Roba { SifRob = sif, Jmj = "kom" };
            var asort = await _repo.DajAsortimaneAsync();
            var dlg = new DlgRobaEdit(roba, tarife, asort, _repo, tarife[0].SifTar, 0, 1, 0, "", 0, false, true, _dok.TipObj, _dok.SifObj) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiRobuAsync(roba, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, dlg.Novi);
            // Any cached entry with the same SifRob is removed before adding, so the list never
            // holds two entries for one code. Items.Refresh makes the combo re-read the list, and
            // PopuniRoba then shows the saved item.
            _robe.RemoveAll(x => x.SifRob == roba.SifRob); _robe.Add(roba); cmbRoba.Items.Refresh(); PopuniRoba(roba);
            txtStatus.Text = $"Novi artikal {roba.SifRob} - {roba.Naziv} je snimljen.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Novi artikal", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void IzmijeniArtikal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (cmbRoba.SelectedItem is not Roba izabrana) { MessageBox.Show("Prvo odaberi artikal."); return; }
            var tarife = await _repo.DajTarifeAsync();
            var det = await _repo.DajDetaljeRobeAsync(izabrana.SifRob);
            // The dialog edits a copy of the selected item, not the instance held in _robe, so a
            // cancelled dialog leaves the cached entry as it was. The copy replaces the cached
            // entry only after the save.
            var roba = new Roba { SifRob = izabrana.SifRob, BarKod = izabrana.BarKod, Naziv = izabrana.Naziv, Jmj = izabrana.Jmj, Nc = izabrana.Nc, Tarifa = izabrana.Tarifa, PdvProc = izabrana.PdvProc };
            var asort = await _repo.DajAsortimaneAsync();
            var dlg = new DlgRobaEdit(roba, tarife, asort, _repo, det.TarifaId, det.MinKol, det.Pak, det.Proizvod, det.KatId, det.Asortiman, det.Zaustavi, false, _dok.TipObj, _dok.SifObj) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // The edit path always saves with false as the last argument, whereas the new-item
            // path passes dlg.Novi.
            await _repo.SnimiRobuAsync(roba, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, false);
            _robe.RemoveAll(x => x.SifRob == roba.SifRob); _robe.Add(roba); cmbRoba.Items.Refresh(); PopuniRoba(roba);
            txtStatus.Text = $"Artikal {roba.SifRob} je izmijenjen.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Izmjena artikla", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void MeniArtikli_Click(object sender, RoutedEventArgs e) => TraziRobu_Click(sender, e);

    private async void NoviKomitent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A partner type of "-" on the document falls back to "K". The new code is requested
            // for the resulting type, so codes are numbered per partner type.
            var tip = _dok.TipKom == "-" ? "K" : _dok.TipKom;
            var k = new Komitent { Tip = tip, Sifra = await _repo.DajNovuSifruKomitentaAsync(tip) };
            var dlg = new DlgKomitentEdit(_repo, k, true) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(k, dlg.Novi);
            // After every save, OsigurajDefaultVoziloAsync is called for the partner, keyed by Tip
            // and Sifra just like the cache update below.
            await _repo.OsigurajDefaultVoziloAsync(k.Tip, k.Sifra);
            _komitenti.RemoveAll(x => x.Tip == k.Tip && x.Sifra == k.Sifra); _komitenti.Add(k); cmbKomitent.Items.Refresh(); cmbKomitent.SelectedItem = k;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Novi komitent", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void IzmijeniKomitent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (cmbKomitent.SelectedItem is not Komitent selektovani) { MessageBox.Show("Odaberi komitenta."); return; }
            var detalji = await _repo.DajKomitentaDetaljnoAsync(selektovani.Tip, selektovani.Sifra);
            // If the detailed lookup returns null, the selected list object itself is edited. In
            // that case the dialog works on the instance already in _komitenti, and the
            // RemoveAll/Add below re-adds that same object at the end of the list.
            var k = detalji ?? selektovani;
            var dlg = new DlgKomitentEdit(_repo, k, false) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(k, false);
            await _repo.OsigurajDefaultVoziloAsync(k.Tip, k.Sifra);
            _komitenti.RemoveAll(x => x.Tip == k.Tip && x.Sifra == k.Sifra); _komitenti.Add(k); cmbKomitent.Items.Refresh(); cmbKomitent.SelectedItem = k;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Izmjena komitenta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void MeniKomitenti_Click(object sender, RoutedEventArgs e) => TraziKomitenta_Click(sender, e);


    private async void MeniTarife_Click(object sender, RoutedEventArgs e)
    {
        // The tariff list is loaded fresh from the repository each time the dialog opens.
        try { new DlgTarife(await _repo.DajTarifeAsync(), _repo, false) { Owner = this }.ShowDialog(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Tarife", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void MeniMemorandum_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show(
            "fenvoRix koristi ISTI gornji i donji memorandum kao glavni talriNix.\n\nMemorandum, širinu, proporcije i margine podesite u talriNix → Firma / Memorandum. Promjena odmah važi i za Robno.",
            "Memorandum", MessageBoxButton.OK, MessageBoxImage.Information);

    private void MeniUkloniMemorandum_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show("Memorandum se više ne čuva posebno u fenvoRix. Isključite ga u talriNix → Firma / Memorandum.", "Memorandum",
            MessageBoxButton.OK, MessageBoxImage.Information);

    private void MeniPrometArtikala_Click(object sender, RoutedEventArgs e)
    {
        // The turnover dialog receives the registry connection strings and the object identity
        // directly instead of _repo.
        new DlgPrometArtikala(_registry.MainConnectionString, _registry.SettingsConnectionString, _dok.TipObj, _dok.SifObj, _nazivObjekta) { Owner = this }.ShowDialog();
    }

    private void MeniZatvoriDokument_Click(object sender, RoutedEventArgs e) => Close();

    private async void MeniCijeneDokument_Click(object sender, RoutedEventArgs e)
    {
        // Labels need at least one item, so an empty document stops before any repository call.
        if (_dok.Stavke.Count == 0)
        {
            MessageBox.Show("Dokument nema stavki.");
            return;
        }

        var linije = await _repo.DajFirmaLinijeAsync();
        // The first non-blank company line becomes the company name, with "Finans" used when every
        // line is blank or the list is empty.
        string nazivFirme = linije.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "Finans";

        int? brojTk = null;
        // The TK number is read only for a saved document with a number. If reading fails, a
        // warning is shown and the labels dialog still opens, with brojTk left null.
        if (_snimljen && _dok.BrDok > 0)
        {
            try
            {
                brojTk = await _repo.DajBrojTkAsync(_dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok, _dok.Datum);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Evidencijski broj TK nije moguće pročitati iz trgovačke knjige:\n" + ex.Message,
                    "Naljepnice", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        var dlg = new DlgNaljepniceDokumenta(_dok.Stavke, BrojDokumenta(), _dok.Datum, nazivFirme, _dok.TipObj, _dok.SifObj, _nazivObjekta, brojTk)
        {
            Owner = this
        };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Builds the document reference, e.g. TipObj "M", SifObj 3, TipDok 101, BrDok 45 gives
    /// "M3/101-45".
    /// </summary>
    private string BrojDokumenta() => $"{_dok.TipObj}{_dok.SifObj}/{_dok.TipDok}-{_dok.BrDok}";

    private string NazivZaStampu()
    {
        var br = BrojDokumenta();
        // Types 1 and 21 pick form KCM for TipObj "M" and KCV otherwise. Types 2, 6, 51 and 54 use
        // their first text for TipObj "V" (types 6 and 54 use it for "V" and their second text for
        // any other object). Unlisted types fall back to a generic title.
        return _dok.TipDok switch
        {
            0 => "Početno stanje robe: " + br,
            1 => _dok.TipObj == "M" ? "Kalkulacija cijene broj: " + br + "    Obrazac KCM" : "Kalkulacija cijene broj: " + br + "    Obrazac KCV",
            21 => _dok.TipObj == "M" ? "Pri. Kalkulacija cijene broj: " + br + "    Obrazac KCM" : "Pri. Kalkulacija cijene broj: " + br + "    Obrazac KCV",
            2 => _dok.TipObj == "V" ? "Povrat robe iz MP objekta: " + br : "Ulaz robe iz VP objekta: " + br,
            3 => "Povrat robe od kupca: " + br,
            4 => "Višak robe: " + br,
            5 => "Ulaz robe iz vlastite proizvodnje: " + br,
            6 => _dok.TipObj == "V" ? "Ulaz iz vlastitog VP objekta: " + br : "Ulaz iz vlastitog MP objekta: " + br,
            51 => _dok.TipObj == "V" ? "Maloprodajna kalkulacija iz VP u MP: " + br : "Prenos robe u VP: " + br,
            52 => "Otpis robe: " + br,
            53 => "Povrat robe dobavljaču: " + br,
            54 => _dok.TipObj == "V" ? "Prenos robe iz VP u VP: " + br : "Prenos robe iz MP u MP: " + br,
            55 => "Relokacija robe: " + br,
            56 => "Povrat robe u proizvodnju: " + br,
            101 or 103 => "Račun-Otpremnica broj: " + br,
            102 => "Predračun broj: " + br,
            110 => "Interni račun poslovne svrhe br: " + br,
            111 => "Interna faktura br: " + br,
            122 => "Ponuda broj: " + br,
            132 => "Narudžba broj: " + br,
            _ => "Robni dokument: " + br
        };
    }

    /// <summary>
    /// Formats with d decimals and group separators in the current culture; the default is two
    /// decimals.
    /// </summary>
    private static string N(double v, int d = 2) => v.ToString("N" + d);
    /// <summary>
    /// Metadata lines are plain paragraphs with only a 2-unit bottom margin, so they stack tightly.
    /// </summary>
    private Paragraph Meta(string text) => new Paragraph(new Run(text)) { Margin = new Thickness(0, 0, 0, 2) };
    private void DodajZaglavlje(FlowDocument doc, SharedCompanyPrintSettings? mem)
    {
        // Calculations (types 1 and 21) get their own header and return before the title and
        // metadata below are added.
        if (_dok.TipDok == 1 || _dok.TipDok == 21)
        {
            DodajZaglavljeKalkulacije(doc);
            return;
        }
        // Only the invoice-like types 101, 102, 103, 122 and 132 get a memorandum image. Any
        // exception while building it is caught, and the header continues without the image.
        if (_dok.TipDok is 101 or 102 or 103 or 122 or 132)
        {
            try
            {
                if (mem?.KoristiMemorandum == true)
                {
                    byte[]? bytes = mem.Memorandum;
                    if (bytes != null && bytes.Length > 0)
                    {
                        // The image width is the page width minus the page padding and both
                        // memorandum margins, with a floor of 100. For example, width 793, padding
                        // 50 on each side and margins 10 each give 793 - 100 - 20 = 673.
                        double w = Math.Max(100, doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right - mem.MemorandumMarginaL - mem.MemorandumMarginaR);
                        var img = SharedMemorandumLayout.CreateImage(mem.Memorandum, mem.MemorandumNacin, mem.MemorandumSirinaPct,
                            mem.MemorandumVisina, mem.MemorandumZadrziProporcije, w);
                        doc.Blocks.Add(new BlockUIContainer(img) { Margin = new Thickness(mem.MemorandumMarginaL, 0, mem.MemorandumMarginaR, 8) });
                    }
                }
            }
            catch { }
        }
        doc.Blocks.Add(new Paragraph(new Run(NazivZaStampu())) { FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
        // The partner shows as "-" when no Komitent is selected.
        var k = cmbKomitent.SelectedItem as Komitent; var komitent = k != null ? $"{k.Sifra} - {k.Naziv}" : "-";
        doc.Blocks.Add(Meta($"Datum: {_dok.Datum:dd.MM.yyyy}"));
        if (!string.IsNullOrWhiteSpace(_dok.Opis)) doc.Blocks.Add(Meta("Opis: " + _dok.Opis));
        // Returns (types 3 and 53) print only the reference number and date and then return, so
        // they get no partner line.
        if (_dok.TipDok is 3 or 53) { doc.Blocks.Add(Meta($"Poziv na broj: {_dok.BrFak} od {_dok.FakDat:dd.MM.yyyy}")); return; }
        else if (_dok.TipDok is 101 or 102 or 103 or 110 or 111 or 122 or 132)
        {
            doc.Blocks.Add(Meta("Partner: " + komitent));
            if (!string.IsNullOrWhiteSpace(_dok.BrFak)) doc.Blocks.Add(Meta($"Poziv / narudžba / ugovor: {_dok.BrFak} od {_dok.FakDat:dd.MM.yyyy}"));
            if (!string.IsNullOrWhiteSpace(_dok.BrDop)) doc.Blocks.Add(Meta("Broj otpremnice / veza: " + _dok.BrDop));
            doc.Blocks.Add(Meta($"Datum računa: {_dok.Datum:dd.MM.yyyy}"));
            doc.Blocks.Add(Meta($"Datum isporuke: {_dok.DopDat:dd.MM.yyyy}"));
            // Negative RokPl is clamped to 0. A document dated the 10th with RokPl 15 is due on
            // the 25th.
            var dospijece = _dok.Datum.Date.AddDays(Math.Max(0, _dok.RokPl));
            // For paid documents, the single word "Plaćeno" replaces the payment-term line.
            doc.Blocks.Add(Meta(_dok.Placeno ? "Plaćeno" : $"Rok plaćanja: {_dok.RokPl} dana    Dospijeće: {dospijece:dd.MM.yyyy}"));
            // The fiscal label line is printed only for type 101.
            if (_dok.TipDok == 101) doc.Blocks.Add(Meta($"{ModerniRacunObrazac.FiskalnaOznakaZaStampu(_dok, false)}: {_dok.FiskRacun}"));
        }
        else
        {
            // Opening stock (0) and surplus (4) print no partner. In this group BrDop is shown as
            // the order number and BrFak as the delivery note, whereas the invoice group above
            // prints BrFak as the reference number.
            if (_dok.TipDok is not 0 and not 4) doc.Blocks.Add(Meta("Partner: " + komitent));
            doc.Blocks.Add(Meta($"Narudžba: {_dok.BrDop}    Datum narudžbe: {_dok.DopDat:dd.MM.yyyy}"));
            doc.Blocks.Add(Meta($"Br. dopremnice: {_dok.BrFak}    Datum isporuke: {_dok.FakDat:dd.MM.yyyy}"));
            if (_dok.TipDok == 1) doc.Blocks.Add(Meta($"Broj fiskalnog računa: {_dok.FiskRacun}"));
        }
    }


    /// <summary>
    /// Table cells default to 8.2-point text with 2/1 padding and draw only a thin 0.45 bottom
    /// border, so rows are separated by lines without vertical rules.
    /// </summary>
    private static TableCell TxtCell(string text, bool bold = false, TextAlignment align = TextAlignment.Left, double size = 8.2, Thickness? padding = null) =>
        new(new Paragraph(new Run(text)) { Margin = new Thickness(0), FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = align }) { Padding = padding ?? new Thickness(2, 1, 2, 1), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, .45) };
}
