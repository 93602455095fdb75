/*
 * Builds and opens print previews for the document held in _dok. Stampaj_Click is the entry point:
 * it turns away empty or unsaved documents, syncs the header, disables the window content while it
 * awaits repository calls, and then picks a renderer based on TipDok and, for receipt types, on
 * the saved receipt style. When no dedicated renderer takes the document, it falls back to
 * KreirajPregledStampe. That method builds a generic FlowDocument from a header, a table body
 * chosen by type, a note, a signature line and an optional bottom memorandum image. The two style
 * menu handlers save the choice that Stampaj_Click reads on each print.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using FinansWpf.Views;

namespace FinansWpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Renders the item table and totals line for the types 51, 52, 54, 55 and 56 that
    /// KreirajPregledStampe routes here. Each PrintColumn pairs a header and a width with a
    /// function that turns one item into its cell text.
    /// </summary>
    private void DodajPrenosOtpisRelokaciju(FlowDocument doc)
    {
        // The in-store price column shows DuzCijena when it is positive and falls back to Cijena
        // otherwise. For example, an item with DuzCijena 0 and Cijena 12.5 prints its Cijena.
        var headers = new List<PrintColumn>
    {
        new("Rbr", 30,    s => s.Rbr.ToString()),
        new("Naziv robe", 175, s => s.NazivRobe),
        new("Šifra / barkod", 100, s => $"{s.SifRob}  {s.BarKod}"),
        new("JMJ", 38,    s => s.Jmj),
        new("Količina", 65, s => N(s.Kolicina, 3)),
        new("Nabavna cijena", 78, s => N(s.Nc, 4)),
        new("Cij. u objektu", 78, s => N(s.DuzCijena > 0 ? s.DuzCijena : s.Cijena, 4)),
        new("RUC", 62, s => N(s.RucPoJmj, 4)),
        new("PDV %", 50, s => N(s.PdvProc, 2)),
        new("Cijena", 72, s => N(s.Cijena, 4)),
        new("Vrijednost", 82, s => N(s.Vrijednost, 2))
    };

        doc.Blocks.Add(KreirajTabelu(headers, _dok.Stavke));
        // The totals are summed over all items separately from the table and formatted with N2.
        // With no items, each total prints as zero.
        DodajUkupno(
            doc,
            $"Nabavna vrijednost: {_dok.Stavke.Sum(x => x.NabavnaVrijednost):N2}    " +
            $"RUC: {_dok.Stavke.Sum(x => x.RucIznos):N2}    " +
            $"VRIJEDNOST: {_dok.Stavke.Sum(x => x.Vrijednost):N2}");
    }

    private void DodajPocetnoStanje(FlowDocument doc)
    {
        // The column widths add up to 977. That fits the landscape page KreirajPregledStampe picks
        // for TipDok 0, which has 1120 minus 24 padding on each side, or 1072, available.
        var headers = new List<PrintColumn>
    {
        new("Rbr", 30,   s => s.Rbr.ToString()),
        new("Šifra", 50, s => s.SifRob.ToString()),
        new("Naziv robe", 180, s => s.NazivRobe),
        new("JMJ", 36,   s => s.Jmj),
        new("PDV %", 48, s => N(s.PdvProc, 2)),
        new("Količina", 65, s => N(s.Kolicina, 3)),
        new("Nabavna cijena", 75, s => N(s.Nc, 4)),
        new("RUC", 65, s => N(s.RucPoJmj, 4)),
        new("PDV/jmj", 58, s => N(s.PdvPoJmj, 4)),
        new("Cijena", 70, s => N(s.Cijena, 4)),
        new("Nabavni iznos", 78, s => N(s.NabavnaVrijednost, 2)),
        new("RUC iznos", 70, s => N(s.RucIznos, 2)),
        new("PDV iznos", 70, s => N(s.PdvIznos, 2)),
        new("Vrijednost", 82, s => N(s.Vrijednost, 2))
    };

        doc.Blocks.Add(KreirajTabelu(headers, _dok.Stavke));
        // Unlike the transfer totals, this line also reports the summed VAT amount.
        DodajUkupno(
            doc,
            $"Nabavno: {_dok.Stavke.Sum(x => x.NabavnaVrijednost):N2}    " +
            $"RUC: {_dok.Stavke.Sum(x => x.RucIznos):N2}    " +
            $"PDV: {_dok.Stavke.Sum(x => x.PdvIznos):N2}    " +
            $"VRIJEDNOST: {_dok.Stavke.Sum(x => x.Vrijednost):N2}");
    }


    private void DodajRacun(FlowDocument doc)
    {
        // The receipt body is delegated entirely to ModerniRacunObrazac, which writes its items
        // and breakdown into the same document.
        ModerniRacunObrazac.DodajStavkeIRazradu(doc, _dok, null);
    }

    /// <summary>
    /// Assembles the generic preview in a fixed order: header, type-specific body, optional note,
    /// signature line, then the bottom memorandum. When mem is null, the memorandum step is
    /// skipped.
    /// </summary>
    private FlowDocument KreirajPregledStampe(SharedCompanyPrintSettings mem)
    {
        // Stampaj_Click also calls SyncHeader before reaching this point; calling it here keeps
        // the builder correct when used on its own.
        SyncHeader();

        // Only these types get the wide page. For example, TipDok 1 gets PageWidth 1120, while
        // TipDok 101 gets 820.
        bool landscape =
            _dok.TipDok == 0 ||
            _dok.TipDok == 1 ||
            _dok.TipDok == 2 ||
            _dok.TipDok == 4 ||
            _dok.TipDok == 5 ||
            _dok.TipDok == 6 ||
            _dok.TipDok == 21;

        // A monospaced font is used at a small size. Page width and padding are in WPF
        // device-independent units.
        var doc = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 8.5,
            PagePadding = new Thickness(24),
            ColumnGap = 0, // ne dijeli dokument u više kolona
            ColumnWidth = double.PositiveInfinity, // jedna široka kolona
            PageWidth = landscape ? 1120 : 820,
        };

        DodajZaglavlje(doc, mem);

        // Any type without its own case, such as 2, 4, 5 or 6, is rendered by DodajKalkulaciju,
        // the same as 1 and 21.
        switch (_dok.TipDok)
        {
            case 0:
                DodajPocetnoStanje(doc);
                break;
            case 1:
            case 21:
                DodajKalkulaciju(doc);
                break;
            case 3:
                DodajPovratKupcaIliDobavljaca(doc, false);
                break;
            // Type 53 shares the return layout with type 3 and differs only in the flag passed.
            case 53:
                DodajPovratKupcaIliDobavljaca(doc, true);
                break;
            case 51:
            case 52:
            case 54:
            case 55:
            case 56:
                DodajPrenosOtpisRelokaciju(doc);
                break;

            case 101:
            case 102:
            case 103:
            case 110:
            case 111:
            case 122:
            case 132:
                DodajRacun(doc);
                break;

            default:
                DodajKalkulaciju(doc);
                break;
        }

        // The note is printed only when it contains something other than whitespace.
        if (!string.IsNullOrWhiteSpace(_dok.Napomena))
        {
            doc.Blocks.Add(new Paragraph(new Run("Napomena: " + _dok.Napomena)) { Margin = new Thickness(0, 8, 0, 0) });
        }

        // The signature line is added for every document type.
        doc.Blocks.Add(new Paragraph(new Run("Odgovorno lice,                         Kontrolisao,                         Primio,")) { Margin = new Thickness(0, 20, 0, 0) });
        try
        {
            // The image is added only when the bottom memorandum is enabled and actually holds
            // bytes.
            if (mem?.KoristiMemorandumDolje == true && mem.MemorandumDolje is { Length: > 0 })
            {
                // Example: 820 − 24 − 24 − 30 − 30 = 712 for 30-unit memorandum margins. The floor
                // of 100 keeps the width positive even with very large margins.
                double docContentWidth = System.Math.Max(
                    100,
                    doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right - mem.MemorandumDoljeMarginaL - mem.MemorandumDoljeMarginaR);
                var img = SharedMemorandumLayout.CreateImage(
                    mem.MemorandumDolje,
                    mem.MemorandumDoljeNacin,
                    mem.MemorandumDoljeSirinaPct,
                    mem.MemorandumDoljeVisina,
                    mem.MemorandumDoljeZadrziProporcije,
                    docContentWidth);
                // The memorandum margins are applied again on the container, so the image sits
                // inside the width computed above.
                doc.Blocks.Add(new BlockUIContainer(img) { Margin = new Thickness(mem.MemorandumDoljeMarginaL, 10, mem.MemorandumDoljeMarginaR, 0) });
            }
        }
        catch
        {
        }

        // Any exception while building the memorandum image is swallowed, so the preview still
        // opens, just without the bottom image.
        return doc;
    }


    // Izbor stila računa iz menija (moderni ili klasični).
    private void OsvjeziStilStampeMeni()
    {
        var ps = PrintStyleSettings.Load();
        // Any saved value other than "classic" (case ignored), including an unset one, counts as
        // modern. Exactly one menu item ends up checked.
        miStilModerni.IsChecked = !string.Equals(ps.RacunStil, "classic", StringComparison.OrdinalIgnoreCase);
        miStilKlasicni.IsChecked = !miStilModerni.IsChecked;
    }

    private void MeniStilModerni_Click(object sender, RoutedEventArgs e)
    {
        // The choice is saved first and the menu is then rebuilt from the reloaded settings, so
        // the checks match what is stored.
        var ps = PrintStyleSettings.Load();
        ps.RacunStil = "modern";
        ps.Save();
        OsvjeziStilStampeMeni();
    }

    private void MeniStilKlasicni_Click(object sender, RoutedEventArgs e)
    {
        var ps = PrintStyleSettings.Load();
        ps.RacunStil = "classic";
        ps.Save();
        OsvjeziStilStampeMeni();
    }

    private async void Stampaj_Click(object sender, RoutedEventArgs e)
    {
        // This is a re-entry guard: a click while a preview is still being prepared is ignored.
        // The flag is cleared in finally on every path.
        if (_pripremaStampe)
            return;

        _pripremaStampe = true;

        // The status text and the content's enabled state are captured here so finally can put
        // them back.
        var prethodniStatus = txtStatus.Text;
        var sadrzaj = Content as UIElement;
        var sadrzajOmogucen = sadrzaj?.IsEnabled == true;

        try
        {
            // Early returns here still pass through finally. Nothing has been disabled yet at this
            // point.
            if (_dok.Stavke.Count == 0)
            {
                MessageBox.Show("U dokumentu nema stavki za štampu. Dokument je prazan.");
                return;
            }

            if (!_snimljen)
            {
                MessageBox.Show(
                    "Dokument mora biti snimljen prije štampe.",
                    "Štampa",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            SyncHeader();

            txtStatus.Text = "Pripremam pregled za štampu...";
            // The content is disabled only if it was enabled, so finally never enables content
            // that was already disabled beforehand.
            if (sadrzajOmogucen)
                sadrzaj!.SetCurrentValue(UIElement.IsEnabledProperty, false);

            // For receipt-type documents without a used vehicle attached, the repository completes
            // KatId on _dok before any renderer reads it.
            var osvjeziKatIdZaStampu =
                _dok.PolovnoVozilo == null &&
                (
                    _dok.TipDok == 101 ||
                    _dok.TipDok == 102 ||
                    _dok.TipDok == 103 ||
                    _dok.TipDok == 110 ||
                    _dok.TipDok == 111 ||
                    _dok.TipDok == 122 ||
                    _dok.TipDok == 132
                );

            if (osvjeziKatIdZaStampu)
                await _repo.DopuniKatIdZaStampuAsync(_dok);

            // These types go to DokumentStampanjeService and return immediately, so the later
            // branches never see them.
            if (_dok.TipDok == 0 ||
                (_dok.TipDok >= 2 && _dok.TipDok <= 7) ||
                (_dok.TipDok >= 51 && _dok.TipDok <= 56))
            {
                await DokumentStampanjeService.PregledAsync(this, _repo, _dok, _nazivObjekta);
                return;
            }

            if (_dok.TipDok == 1 ||
                _dok.TipDok == 21)
            {
                // Company lines are always loaded. Partner details are loaded only when KomitId is
                // positive and TipKom is not "-"; otherwise null is passed.
                var firma = await _repo.DajFirmaLinijeAsync();
                Komitent? komitentZaKal = null;
                if (_dok.KomitId > 0 && _dok.TipKom != "-")
                    komitentZaKal = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);

                var kalDoc = FinansObrasci.Kalkulacija(_dok, _nazivObjekta, firma, komitentZaKal, _troskoviKalkulacije);
                // The title uses KCM when TipObj is "M" and KCV for any other value.
                Stampanje.Pregled(this, kalDoc, "Obrazac " + (_dok.TipObj == "M" ? "KCM" : "KCV") + " — " + BrojDokumenta(), true);
                return;
            }

            if (_dok.TipDok == 51 ||
                _dok.TipDok == 54 ||
                _dok.TipDok == 55)
            {
                var firma = await _repo.DajFirmaLinijeAsync();
                Komitent? komitentZaPrenos = null;
                if (_dok.KomitId > 0 && _dok.TipKom != "-")
                    komitentZaPrenos = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);

                var prenDoc = FinansObrasci.Prenos(_dok, _nazivObjekta, firma, komitentZaPrenos);
                Stampanje.Pregled(this, prenDoc, "Prenos robe — " + BrojDokumenta(), true);
                return;
            }

            // Narudžba dobavljaču ide direktno na moderan obrazac,
            // bez pitanja da li je riječ o predračunu ili ponudi.
            if (_dok.TipDok == 132)
            {
                var firma = await _repo.DajFirmaLinijeAsync();

                Komitent? komitent = null;
                // Here only KomitId is checked, so a positive id is looked up even when TipKom is
                // "-".
                if (_dok.KomitId > 0)
                    komitent = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);

                var narDoc = await ModerniRacunObrazac.NapraviZaPregledAsync(_registry.MainConnectionString, _dok, _nazivObjekta, firma, komitent);
                Stampanje.Pregled(this, narDoc, "Narudžba dobavljaču");
                return;
            }

            if (_dok.TipDok == 101 ||
                _dok.TipDok == 102 ||
                _dok.TipDok == 103 ||
                _dok.TipDok == 110 ||
                _dok.TipDok == 111 ||
                _dok.TipDok == 122 ||
                _dok.TipDok == 132)
            {
                // Every style except "classic" goes to the modern form. Classic falls through to
                // the generic preview below.
                if (!string.Equals(PrintStyleSettings.Load().RacunStil, "classic", StringComparison.OrdinalIgnoreCase))
                {
                    var firma = await _repo.DajFirmaLinijeAsync();

                    Komitent? komitent = null;
                    if (_dok.KomitId > 0 && _dok.TipKom != "-")
                        komitent = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);

                    string? nazivStampeRacuna = null;
                    // The default title is Predračun for type 102, Ponuda for 122 and Račun for
                    // all others.
                    string nazivDokumentaZaStampu = _dok.TipDok == 102
                        ? "Predračun"
                        : _dok.TipDok == 122
                            ? "Ponuda"
                            : "Račun";

                    if (_dok.TipDok == 102)
                    {
                        var izborVrstaStampe = MessageBox.Show(
                            "Kako želiš odštampati ovaj dokument?\n\nDA = PREDRAČUN\nNE = PONUDA\nODUSTANI = bez štampe",
                            "Vrsta štampe",
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Question);

                        // Cancel ends without a preview. Yes keeps Predračun, and No switches both
                        // the printed heading and the window title to Ponuda.
                        if (izborVrstaStampe == MessageBoxResult.Cancel)
                            return;

                        if (izborVrstaStampe == MessageBoxResult.No)
                        {
                            nazivStampeRacuna = "PONUDA";
                            nazivDokumentaZaStampu = "Ponuda";
                        }
                        else
                        {
                            nazivStampeRacuna = "PREDRAČUN";
                        }
                    }

                    var modDoc = await ModerniRacunObrazac.NapraviZaPregledAsync(_registry.MainConnectionString, _dok, _nazivObjekta, firma, komitent, nazivStampeRacuna);
                    Stampanje.Pregled(this, modDoc, nazivDokumentaZaStampu + " " + BrojDokumenta());
                    return;
                }
            }

            // This orientation flag is passed to the dialog and is separate from the page width
            // chosen inside KreirajPregledStampe.
            bool landscape =
            _dok.TipDok == 0 ||
            _dok.TipDok == 2 ||
            _dok.TipDok == 4 ||
            _dok.TipDok == 5 ||
            _dok.TipDok == 6;

            // Memorandum settings are read from the main connection and passed into the generic
            // builder for the bottom image.
            var mem = await ModerniRacunObrazac.UcitajPostavkeZaPregledAsync(_registry.MainConnectionString);

            // ShowDialog blocks until the preview closes, so the content is re-enabled only after
            // the user leaves the preview.
            new DlgPregledStampe(KreirajPregledStampe(mem), "Finans " + BrojDokumenta(), landscape) { Owner = this }.ShowDialog();
            return;
        }
        catch (Exception ex)
        {
            // Failures from repository calls and renderers all end here and are shown with the
            // exception message, owned by this window.
            MessageBox.Show(
                this,
                "Pregled računa nije otvoren.\n" + ex.Message,
                "Pregled štampe",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            if (sadrzajOmogucen && sadrzaj != null)
                sadrzaj.SetCurrentValue(UIElement.IsEnabledProperty, true);

            // The previous status is restored only if the preparation text is still showing, so a
            // status set elsewhere during printing is kept.
            if (txtStatus.Text == "Pripremam pregled za štampu...")
                txtStatus.Text = prethodniStatus;

            _pripremaStampe = false;
        }
    }

}
