/*
 * Event handlers on the main document window that fill, change and clear the rows of the open
 * goods document (_dok.Stavke), from the entry form, from an AI-reviewed supplier invoice or from
 * a production document. The same handlers also apply calculation costs, react to a change of
 * partner, and turn a proforma into a new invoice. After changing rows, the handlers set _snimljen
 * to false, refresh the grid and call Recalc(true) so totals follow the rows. A two-click edit
 * cycle keeps the row being edited in _edit between calls to Update_Click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FinansWpf.Models;
using FinansWpf.Services;
using FinansWpf.Data;
using System.Threading.Tasks;

namespace FinansWpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills a TIPDOK 1 calculation from the AI invoice dialog, and only when the document is
    /// neither posted nor in a locked period. When the dialog confirms, its supplier is put into
    /// the partner list and selected, invoice header fields are copied, and each reviewed line
    /// becomes a RobnaStavka. The new rows replace the current rows.
    /// </summary>
    private void AiUnosFakture_Click(object sender, RoutedEventArgs e)
    {
        if (_dok.TipDok != 1)
        {
            MessageBox.Show("AI unos je dostupan samo za kalkulaciju TIPDOK 1.", "eSRobno • AI", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_dok.Knjizeno || _periodZakljucan)
        {
            MessageBox.Show("Knjižen ili zaključan dokument se ne može popunjavati AI unosom.", "eSRobno • AI", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The replace warning appears only when rows already exist, so an empty calculation goes
        // straight to the dialog.
        if (_dok.Stavke.Count > 0 &&
            MessageBox.Show("Kalkulacija već ima stavke. Prenos iz AI pregleda zamijenit će postojeće stavke u trenutno otvorenom dokumentu.\n\nNastaviti?",
                "eSRobno • AI", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            var prozor = new Views.DlgAiUnosFakture(_repo, _dok.TipObj, _dok.SifObj, _proizvodZaDokument)
            {
                Owner = this
            };

            // Cancelling, or a dialog with no result or no supplier, leaves the document
            // untouched.
            if (prozor.ShowDialog() != true || prozor.AiRezultat == null || prozor.Dobavljac == null)
                return;

            var rez = prozor.AiRezultat;
            var dobavljac = prozor.Dobavljac;

            // Ažuriraj listu komitenata i odaberi pronađenog/kreiranog dobavljača u glavnom dokumentu.
            _komitenti.RemoveAll(k => k.Tip == dobavljac.Tip && k.Sifra == dobavljac.Sifra);
            // Removing any entry with the same Tip and Sifra first keeps a found or newly created
            // supplier from appearing twice in the list.
            _komitenti.Add(dobavljac);
            // The list instance may be unchanged, so Items.Refresh is needed for the combo to show
            // the added supplier before it is selected.
            cmbKomitent.ItemsSource = _komitenti;
            cmbKomitent.Items.Refresh();
            cmbKomitent.SelectedItem = dobavljac;
            chkPdv.IsChecked = dobavljac.Pdv;

            if (rez.Faktura != null)
            {
                txtBrFak.Text = rez.Faktura.Broj ?? "";
                if (rez.Faktura.Datum.HasValue) dpFaktura.SelectedDate = rez.Faktura.Datum.Value;
                if (rez.Faktura.DatumValute.HasValue) dpIsporuka.SelectedDate = rez.Faktura.DatumValute.Value;
            }

            // Rows are built in a separate list, so an unlinked line that throws below leaves the
            // existing document rows as they were.
            var novaLista = new System.Collections.Generic.List<RobnaStavka>();

            foreach (var ai in prozor.Stavke)
            {
                var stavkaAi = ai.Ai;
                var odabranaRoba = ai.Roba ?? throw new InvalidOperationException($"Stavka '{stavkaAi.Naziv}' nije povezana sa artiklom.");

                // The VAT rate read by the AI wins when it is positive, otherwise the article's
                // rate is used; e.g. AI 0 with article 17 gives 17.
                double pdvProc = (double)(stavkaAi.PdvStopa > 0 ? stavkaAi.PdvStopa : (decimal)odabranaRoba.PdvProc);
                double cijenaDobavljaca = (double)stavkaAi.CijenaZaKalkulaciju;

                // DOBAVLJAČ SE NE TRETIRA KAO PDV OBVEZNIK U RAČUNANJU NIVELACIJE.
                double fc = cijenaDobavljaca;
                double cijenaPostojeca = odabranaRoba.Cijena;
                // The article's existing selling price is kept; only when it is zero or negative
                // is a price derived, grossed up for object type M with VAT, e.g. supplier price
                // 10 at 17% gives 11.7, otherwise the supplier price itself.
                if (cijenaPostojeca <= 0)
                    cijenaPostojeca = _dok.TipObj == "M" && pdvProc > 0 ? cijenaDobavljaca * (1 + pdvProc / 100) : cijenaDobavljaca;

                double cijena = cijenaPostojeca;

                // Rbr follows list position (1, 2, 3…), quantity falls back to 1 when the AI gives
                // zero or less, and the unit comes from the AI unless it is blank.
                var novaStavka = new RobnaStavka
                {
                    Rbr = novaLista.Count + 1,
                    SifRob = odabranaRoba.SifRob,
                    BarKod = odabranaRoba.BarKod,
                    NazivRobe = odabranaRoba.Naziv,
                    Jmj = string.IsNullOrWhiteSpace(stavkaAi.Jm) ? odabranaRoba.Jmj : stavkaAi.Jm,
                    Kolicina = (double)(stavkaAi.Kolicina > 0 ? stavkaAi.Kolicina : 1m),
                    Fc = fc,
                    ZavisniTrosak = 0.0,
                    Nc = cijenaDobavljaca,
                    Cijena = cijena,
                    DuzCijena = cijena,
                    Rabat = 0.0,
                    PdvProc = pdvProc
                };

                // Set after the initializer because it is computed from the row's own NC, price
                // and VAT rate.
                novaStavka.Ruc = IzracunajRucPoTipu(
                    novaStavka.Nc,
                    novaStavka.Cijena,
                    novaStavka.PdvProc,
                    0.0);

                novaLista.Add(novaStavka);
            }

            // The existing Stavke collection is cleared and refilled rather than replaced by a new
            // list.
            _dok.Stavke.Clear();
            foreach (var x in novaLista)
                _dok.Stavke.Add(x);

            // Order matters: renumber, mark unsaved, refresh the grid, recalculate totals, then
            // reset the entry form for the next row.
            RenumerisiGridStavke();
            _snimljen = false;
            grid.Items.Refresh();
            Recalc(true);
            NoviStavak();

            txtStatus.Text = $"AI pregled potvrđen: {novaLista.Count} stavki preneseno u kalkulaciju. Dokument još NIJE snimljen niti knjižen.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "eSRobno • AI unos", MessageBoxButton.OK, MessageBoxImage.Error);
            txtStatus.Text = "AI unos nije završen: " + ex.Message;
        }
    }

    /// <summary>
    /// Repeats the TIPDOK 1 check with its own message, then runs the same flow as the desktop AI
    /// entry.
    /// </summary>
    private void AiMobilni_Click(object sender, RoutedEventArgs e)
    {
        if (_dok.TipDok != 1)
        {
            MessageBox.Show("Mobilni AI prijem je dostupan samo za kalkulaciju TIPDOK 1.", "eSRobno • AI", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AiUnosFakture_Click(sender, e);
    }
    /// <summary>
    /// Rebinds the inline cost grid and shows three totals: the amounts flagged to go into NC, VAT
    /// over all rows, and how many rows need an input VAT ledger (KUF) line. Setting ItemsSource to
    /// null first forces the grid to rebind even when the same list is assigned again.
    /// </summary>
    private void OsvjeziTroskoveKalkulacijeUi()
    {
        if (gridTroskoviKalkulacijeInline == null)
            return;

        gridTroskoviKalkulacijeInline.ItemsSource = null;
        gridTroskoviKalkulacijeInline.ItemsSource = _troskoviKalkulacije;

        double nc = _troskoviKalkulacije.Where(x => x.UlaziUNc).Sum(x => x.Iznos);
        double pdv = _troskoviKalkulacije.Sum(x => x.Pdv);
        // A row counts when it is a JCI document or a separate KUF entry not included in a JCI;
        // e.g. rows JCI, separate-not-in-JCI and separate-in-JCI give 2.
        int kuf = _troskoviKalkulacije.Count(x => x.DokumentVrsta == "JCI" || (x.PosebanKuf && !x.UkljucenUJci));

        txtTroskoviKalkulacijeInlineUkupno.Text =
            $"U NC: {nc:N2} KM   |   PDV: {pdv:N2} KM   |   KUF redova: {kuf}";
    }

    /// <summary>
    /// Opens the cost dialog for KCM/KCV (TIPDOK 1) or pre-calculation (TIPDOK 21) that already has
    /// rows and is not posted. The period check runs first, and any exception from it or from the
    /// checks below ends up in the warning message box. The dialog receives the current rows,
    /// current costs and the supplier VAT flag.
    /// </summary>
    private async void TroskoviKalkulacije_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ProvjeriPeriodAsync("izmjena troškova kalkulacije");

            if (_dok.TipDok != 1 && _dok.TipDok != 21)
            {
                MessageBox.Show("Troškovi kalkulacije dostupni su na KCM/KCV i predkalkulaciji.",
                    "Troškovi kalkulacije");
                return;
            }

            if (_dok.Stavke.Count == 0)
                throw new InvalidOperationException("Prvo dodaj stavke robe u kalkulaciju.");

            if (_dok.Knjizeno)
                throw new InvalidOperationException("Knjižena kalkulacija je zaključana za izmjene.");

            var dlg = new Views.DlgTroskoviKalkulacije(_repo, _dok.Stavke, _troskoviKalkulacije, DobavljacJePdvObveznik())
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true)
            {
                // Each accepted cost is copied field by field into a new KalkulacijaTrosak, so the
                // window's list does not share objects with the dialog; a property added to the
                // class must also be added here or it is dropped.
                _troskoviKalkulacije = dlg.Troskovi
                    .Select(x => new KalkulacijaTrosak
                    {
                        Id = x.Id,
                        Vrsta = x.Vrsta,
                        Iznos = x.Iznos,
                        Raspodjela = x.Raspodjela,
                        Napomena = x.Napomena,
                        DokumentVrsta = x.DokumentVrsta,
                        BrojDokumenta = x.BrojDokumenta,
                        DatumDokumenta = x.DatumDokumenta,
                        TipKom = x.TipKom,
                        SifKom = x.SifKom,
                        JciOsnovica = x.JciOsnovica,
                        Pdv = x.Pdv,
                        UkljucenUJci = x.UkljucenUJci,
                        UlaziUNc = x.UlaziUNc,
                        PosebanKuf = x.PosebanKuf,
                        PdvOdbitakProc = x.PdvOdbitakProc,
                        KontoTroska = x.KontoTroska
                    })
                    .ToList();

                // The inline summary is refreshed before Recalc, and the status asks the user to
                // save because only the in-memory document changed.
                OsvjeziTroskoveKalkulacijeUi();
                _snimljen = false;
                grid.Items.Refresh();
                Recalc(true);

                txtStatus.Text =
                    $"Troškovi kalkulacije raspoređeni: {_troskoviKalkulacije.Sum(x => x.Iznos):N2} KM. Klikni Snimi.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Troškovi kalkulacije", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// NapraviStavku builds the row from the entry form; if it throws, nothing is added and the
    /// message is shown as a warning.
    /// </summary>
    private void Dodaj_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var st = NapraviStavku();
            _dok.Stavke.Add(st);
            _snimljen = false;
            grid.Items.Refresh();
            NoviStavak();
            Recalc(true);
            txtStatus.Text = $"Dodana stavka {st.Rbr}: {st.NazivRobe}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Dodaj stavku", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Works in two clicks: with no row in _edit it loads the selected grid row into the form and
    /// remembers it, and the next click builds a row from the form and puts it in place of the
    /// remembered one.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_edit == null)
            {
                if (grid.SelectedItem is not RobnaStavka st)
                {
                    MessageBox.Show("Označi stavku koju želiš izmijeniti.");
                    return;
                }

                _edit = st;

                // The article is looked up in the loaded list, then in the repository, and if
                // still missing it is rebuilt from the row's own values. It is added to _robe so
                // the combo can select it.
                var pronadjenaRoba = _robe.FirstOrDefault(x => x.SifRob == st.SifRob);
                if (pronadjenaRoba == null)
                {
                    pronadjenaRoba = await _repo.DajRobuDetaljnoAsync(_dok.TipObj, _dok.SifObj, st.SifRob)
                                     ?? new Roba
                                     {
                                         SifRob = st.SifRob,
                                         BarKod = st.BarKod,
                                         Naziv = st.NazivRobe,
                                         Jmj = st.Jmj,
                                         Fc = st.Fc,
                                         Nc = st.Nc,
                                         Cijena = st.Cijena,
                                         PdvProc = st.PdvProc
                                     };

                    _robe.Add(pronadjenaRoba);
                    cmbRoba.Items.Refresh();
                }

                _odabranaRoba = pronadjenaRoba;
                cmbRoba.SelectedItem = pronadjenaRoba;      // prvo artikal
                // The flag is raised only while the quick-search text is set from code and is
                // cleared in finally even if the assignment throws.
                _brzaPretragaPopunjava = true;
                try { txtBrzaPretraga.Text = $"{st.SifRob} - {st.NazivRobe}"; }
                finally { _brzaPretragaPopunjava = false; }
                popupBrzaPretraga.IsOpen = false;

                // The row's own values are written after the article is selected, because
                // selecting it runs PopuniRoba through Roba_SelectionChanged, and these
                // assignments overwrite what PopuniRoba filled in.
                txtBarKod.Text = st.BarKod;
                txtJmj.Text = st.Jmj;
                txtKolicina.Text = st.Kolicina.ToString(System.Globalization.CultureInfo.CurrentCulture);
                txtFc.Text = st.Fc.ToString(System.Globalization.CultureInfo.CurrentCulture);
                // Base invoice price starts as the stored FC; for input calculations
                // UlazniRabatObracun.ZaUcitavanje recomputes it together with the input discount
                // shown in the form.
                _ulaznaBaznaFcKlasicni = st.Fc;

                if (JeUlaznaKalkulacija())
                {
                    var ucitaniUlazniRabat = UlazniRabatObracun.ZaUcitavanje(st.Fc, st.UlaznaBaznaFc, st.UlazniRabat);
                    _ulaznaBaznaFcKlasicni = ucitaniUlazniRabat.Fc;
                    txtUlazniRabat.Text = ucitaniUlazniRabat.Rabat.ToString("N2");
                    txtFakturnoRed.Text = st.FakturnaVrijednost.ToString("N2");
                }

                txtZt.Text = st.ZavisniTrosak.ToString(System.Globalization.CultureInfo.CurrentCulture);
                txtNc.Text = st.Nc.ToString(System.Globalization.CultureInfo.CurrentCulture);
                txtCijena.Text = st.Cijena.ToString(System.Globalization.CultureInfo.CurrentCulture);
                txtDuzCijena.Text = st.DuzCijena.ToString(System.Globalization.CultureInfo.CurrentCulture);
                txtRabat.Text = st.Rabat.ToString(System.Globalization.CultureInfo.CurrentCulture);

                // Final price is price less the discount percentage, e.g. 100 with 10 gives 90.
                double krajnja = st.Cijena * (1 - (st.Rabat / 100.0));
                txtKrajnjaCijena.Text = krajnja.ToString(System.Globalization.CultureInfo.CurrentCulture);

                // Returns after loading; no row changes until the second click.
                Recalc(true);
                txtStatus.Text = $"Stavka {st.Rbr} učitana za izmjenu. Promijeni podatke i ponovo klikni Izmijeni.";
                return;
            }

            var izmijenjena = NapraviStavku();

            // If the remembered row is no longer in the list, no row is replaced, but the form is
            // still reset and totals recalculated.
            int idx = _dok.Stavke.IndexOf(_edit);
            if (idx >= 0)
                _dok.Stavke[idx] = izmijenjena;

            _snimljen = false;
            grid.Items.Refresh();
            NoviStavak();
            Recalc(true);
            txtStatus.Text = $"Izmijenjena stavka {izmijenjena.Rbr}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Izmjena stavke", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Deletes the selected row after confirmation and renumbers the rest, e.g. deleting row 2 of
    /// 1, 2, 3 leaves 1, 2.
    /// </summary>
    private void Brisi_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is RobnaStavka st)
        {
            var odg = MessageBox.Show($"Obrisati stavku {st.Rbr} - {st.NazivRobe}?", "Potvrda", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (odg != MessageBoxResult.Yes)
                return;

            _dok.Stavke.Remove(st);
            _snimljen = false;

            // Vizuelni redni broj mora biti lokalan za red: 1,2,3...
            for (int i = 0; i < _dok.Stavke.Count; i++)
                _dok.Stavke[i].Rbr = i + 1;

            grid.Items.Refresh();
            Recalc(true);
        }
        else
        {
            MessageBox.Show("Odaberi stavku za brisanje.");
        }
    }

    private void BrisiSve_Click(object sender, RoutedEventArgs e)
    {
        // An empty document returns without asking.
        if (_dok.Stavke.Count == 0) return;

        if (MessageBox.Show("Jeste li sigurni da želite obrisati sve stavke?",
                            "Potvrda", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _dok.Stavke.Clear();
            _snimljen = false;
            Recalc(true);
        }
    }

    private void NoviStavak_Click(object sender, RoutedEventArgs e)
        => NoviStavak();

    /// <summary>
    /// A selection that is not a Roba, such as a cleared combo, does nothing.
    /// </summary>
    private void Roba_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cmbRoba.SelectedItem is Roba r)
            PopuniRoba(r);
    }
    /// <summary>
    /// Reacts to a partner change while the partner list is not being refreshed. Clearing the
    /// selection on an editable sales document resets it to partner 0 of type K with default
    /// payment. Choosing a partner cancels any pending partner search, applies its default payment
    /// and then does work that depends on TIPDOK.
    /// </summary>
    private async void Komitent_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshKomitentSearch)
            return;

        if (cmbKomitent.SelectedItem is not Komitent k)
        {
            if (btnPreuzmiPredracun != null)
                btnPreuzmiPredracun.IsEnabled = false;

            if (!_prikazujemSnimljeniDokument && !_dok.Knjizeno && talriNix.Shared.Fiscal.RetailCustomerRules.IsSalesDocument(_dok.TipDok))
            {
                _dok.KomitId = 0;
                _dok.TipKom = "K";
                PrimijeniPodrazumijevanoPlacanje(false);
            }

            return;
        }

        _komitentSearchCts?.Cancel();
        PrimijeniPodrazumijevanoPlacanje(false);

        txtStatus.Text = $"Komitent: {k.Sifra} - {k.Naziv}";

        // U kalkulaciji PDV režim dolazi iz šifarnika dobavljača.
        // Pravilo: PDV obveznik = 1, PDV nije obveznik = 0.
        // Promjena dobavljača mora odmah prebaciti kalkulaciju na odgovarajući režim.
        if ((_dok.TipDok == 1 || _dok.TipDok == 21) && chkPdv != null)
        {
            // Compares the previous checkbox state with the supplier's flag, e.g. unchecked and a
            // VAT-registered supplier counts as a change. The checkbox is updated before
            // UlazPdv_Click runs.
            bool? prethodnoJePdv = chkPdv.IsChecked;
            bool komitentJePdv = k.Pdv;
            bool promijenilDobavljacaIRezim = prethodnoJePdv != komitentJePdv;

            chkPdv.IsChecked = k.Pdv;

            // Ako je dokument već otvoren kao snimljen, knjižen ili je period zaključan,
            // režim se ne prebacuje.
            if (promijenilDobavljacaIRezim && !_prikazujemSnimljeniDokument && !_dok.Knjizeno && !_periodZakljucan)
            {
                UlazPdv_Click(this, new RoutedEventArgs());
            }
        }

        // For TIPDOK 51 and 54 the selected article is re-priced for the new partner's
        // destination.
        if (_dok.TipDok == 51 || _dok.TipDok == 54)
        {
            if (cmbRoba.SelectedItem is Roba odabranaRoba)
                await PrimijeniCijenuOdredistaAsync(odabranaRoba);
        }

        // TIPDOK 5 and 1 only enable the proforma button and stop here.
        if (_dok.TipDok == 5 && btnPreuzmiPredracun != null)
        {
            btnPreuzmiPredracun.IsEnabled = true;
            // Automatsko preuzimanje je isključeno.
            return;
        }
     
        if (_dok.TipDok == 1 && btnPreuzmiPredracun != null)
        {
            btnPreuzmiPredracun.IsEnabled = true;
            
            return;
        }

        // For TIPDOK 101 the button label shows how many proformas the partner has in this object;
        // if the query fails, the plain label is shown and the button stays enabled.
        if (_dok.TipDok == 101 && btnPreuzmiPredracun != null)
        {
            btnPreuzmiPredracun.IsEnabled = true;
            try
            {
                var ima = await _repo.DajPredracuneKomitentaAsync(_dok.TipObj, _dok.SifObj, k.Tip, k.Sifra);
                btnPreuzmiPredracun.Content = ima.Count > 0 ? $"📄 Predračuni ({ima.Count})" : "📄 Predračuni";
                btnPreuzmiPredracun.ToolTip = ima.Count > 0
                    ? $"Komitent ima {ima.Count} predračun(a) u ovom objektu"
                    : "Nema predračuna za ovog komitenta u ovom objektu";
            }
            catch { btnPreuzmiPredracun.Content = "📄 Predračuni"; }
        }
    }

    /// <summary>
    /// Replaces the document rows with finished products from a production document. The user picks
    /// a production object, then one of its documents meant for this object. Existing rows are
    /// cleared only after the user confirms and the chosen document is known to have rows.
    /// </summary>
    private async Task PreuzmiIzProizvodnjeAsync()
    {
        try
        {
            var izborObjekta = new Views.DlgTraziKomitenta(_repo, "S") { Owner = this, Title = "Odaberi proizvodni objekat" };
            if (izborObjekta.ShowDialog() != true || izborObjekta.OdabraniKomitent == null) return;
            var izvor = izborObjekta.OdabraniKomitent;

            var dokumenti = await _repo.DajProizvodneDokumenteAsync(izvor.Sifra, _dok.TipObj, _dok.SifObj);
            if (dokumenti.Count == 0)
            {
                MessageBox.Show("Za izabrani proizvodni objekat nema dokumenata namijenjenih ovom MP/VP objektu.", "Proizvodnja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new Views.DlgProizvodniDokumenti(dokumenti, $"Proizvodnja S{izvor.Sifra} — {izvor.Naziv}  →  {_dok.TipObj}{_dok.SifObj}") { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Odabrani == null) return;
            var pd = dlg.Odabrani;

            if (_dok.Stavke.Count > 0)
            {
                var odg = MessageBox.Show("Dokument već ima stavke. Preuzimanjem proizvodnje postojeće stavke će biti zamijenjene. Nastaviti?",
                    "Preuzmi proizvodnju", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (odg != MessageBoxResult.Yes) return;
            }

            var stavke = await _repo.DajStavkeProizvodnogDokumentaAsync(pd.MagId, pd.BrDok);
            if (stavke.Count == 0)
            {
                MessageBox.Show("Odabrani proizvodni dokument nema stavki gotovih proizvoda.", "Proizvodnja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _dok.Stavke.Clear();
            int rbr = 0;
            foreach (var st in stavke)
            {
                st.Rbr = ++rbr;

                // Proizvod se prodaje po cijeni odredišta za tekuću šifru, ne po cijeni iz proizvodnje.
                var robaP = await _repo.DajRobuDetaljnoAsync(_dok.TipObj, _dok.SifObj, st.SifRob);
                if (robaP != null)
                {
                    var odredP = await _repo.DajCijenuOdredistaAsync(
                        _dok.TipObj, _dok.SifObj, st.SifRob, robaP.Asortiman);
                    if (odredP.Postoji && odredP.Cijena > 1e-6)
                        st.Cijena = st.DuzCijena = odredP.Cijena;
                    else if (odredP.ImaMinMarzu)
                    {
                        // Minimalna marža na NC.
                        double novaNc = st.Nc * (1 + odredP.MinMarza / 100.0);
                        double novaProdaja = _dok.TipObj == "M" && robaP.PdvProc > 0
                            ? novaNc * (1 + robaP.PdvProc / 100.0) : novaNc;
                        st.Cijena = st.DuzCijena = Math.Round(novaProdaja, 4);
                    }
                    // The VAT rate is taken from the article whenever it is found; rows whose
                    // article is not found keep all values from production.
                    st.PdvProc = robaP.PdvProc;
                }
                _dok.Stavke.Add(st);
            }

            // The header records the source as S{MagId}/{BrDok}. The description gets the note
            // appended after " | " when it already has text, and the note field is filled only
            // when it is empty.
            txtBrFak.Text = $"S{pd.MagId}/{pd.BrDok}";
            dpFaktura.SelectedDate = pd.Datum;
            var napomenaProizvodnje = $"Preuzeto iz proizvodnje S{pd.MagId}/{pd.BrDok}";
            txtOpis.Text = string.IsNullOrWhiteSpace(txtOpis.Text) ? napomenaProizvodnje : txtOpis.Text + " | " + napomenaProizvodnje;
            if (string.IsNullOrWhiteSpace(txtNapomenaSadrzaj.Text)) txtNapomenaSadrzaj.Text = napomenaProizvodnje;

            _snimljen = false;
            Recalc(true);
            grid.Items.Refresh();
            txtStatus.Text = $"Preuzeta proizvodnja S{pd.MagId}/{pd.BrDok}: {_dok.Stavke.Count} stavki. Cijene možeš promijeniti prije Snimi/Knjiži.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Preuzimanje proizvodnje", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Opens the automatic posting settings on the main connection and, after it closes, starts a
    /// status refresh without awaiting it.
    /// </summary>
    private void MeniAutomatskoKnjizenje_Click(object sender, RoutedEventArgs e)
    {
        var wnd = new Views.DlgAutomatskoKnjizenjePodesenja(_registry.MainConnectionString)
        {
            Owner = this
        };
        wnd.ShowDialog();
        _ = OsvjeziFinansijskiStatusAsync();
    }
    /// <summary>
    /// Creates a working TIPDOK 101 invoice from the open proforma (TIPDOK 102), which must be
    /// saved first. The new invoice is opened in its own modal MainWindow, and any failure is shown
    /// as an error.
    /// </summary>
    private async void PretvoriURacun_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_dok.TipDok != 102)
                return;

            if (!_snimljen)
                throw new InvalidOperationException("Predračun prvo snimi prije pretvaranja u račun.");

            var odg = MessageBox.Show(
                $"Kreirati novi RADNI račun TIP 101 iz predračuna {_dok.TipObj}{_dok.SifObj}/102-{_dok.BrDok}?\n\nPredračun ostaje sačuvan i ne briše se.",
                "Predračun → račun", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (odg != MessageBoxResult.Yes)
                return;

            var racun = await _repo.PretvoriPredracunURacunAsync(_dok);

            MessageBox.Show(
                $"Kreiran je račun {racun.TipObj}{racun.SifObj}/101-{racun.BrDok}.\nRačun je RADNI — provjeri ga, zatim Snimi/Knjiži.",
                "Predračun → račun", MessageBoxButton.OK, MessageBoxImage.Information);

            var okno = new MainWindow(racun.TipObj, racun.SifObj, 101, "Račun", _nazivObjekta, racun.BrDok)
            {
                Owner = this
            };
            okno.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Predračun → račun", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Loads the notes, filtered by the optional search text, into the combo; on failure the combo
    /// is emptied and the reason goes to the status bar.
    /// </summary>
    private async Task UcitajNapomeneAsync(string? traz = null)
    {
        try
        {
            var lista = await _repo.DajNapomeneAsync(traz);
            cmbNapomena.ItemsSource = lista;
        }
        catch (Exception ex)
        {
            cmbNapomena.ItemsSource = null;
            txtStatus.Text = "Napomene nisu učitane: " + ex.Message;
        }
    }


}
