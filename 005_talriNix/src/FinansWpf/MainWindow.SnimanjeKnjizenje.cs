/*
 * Handles saving, posting and status for the goods-document window as part of MainWindow. Saving
 * checks the period lock, commits and validates pending grid edits, syncs the header and stores
 * the document as an unposted working version. Posting needs that saved state and shows goods and
 * financial previews before RobnoKnjizenjeService posts. It then reloads cached articles and
 * refreshes the financial and fiscal status lines. Financial posting and unposting of a
 * goods-posted document go through AutomatskoKnjizenjeService. The handlers share _dok, _snimljen
 * and _periodZakljucan; the last of these also decides which editing controls are enabled.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using FinansWpf.Views;
using talriNix.Shared.AI;
using talriNix.Shared.Fiscal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reloads the lock state for the picker's date, or the document date when none is picked,
        /// and enables or disables the editing controls from it. Any error is written to the lock
        /// label instead of being thrown, and the controls keep their previous state.
        /// </summary>
        private async Task OsvjeziZakljucavanjeAsync()
        {
            try
            {
                DateTime datum = dpDatum.SelectedDate ?? _dok.Datum;
                _periodZakljucan = await _periodRepo.JeZakljucanAsync(datum);
                var info = await _periodRepo.DajAsync();
                // The label shows the lock-until date whenever one exists, even if the selected
                // date is open. It also notes a temporary unlock in this session.
                txtPeriodLock.Text = info.ZakljucanoDo.HasValue
                    ? "PERIOD: zaključano do " + info.ZakljucanoDo.Value.ToString("dd.MM.yyyy")
                      + (PeriodLockSession.PrivremenoOtkljucano ? " — PRIVREMENO OTKLJUČANO" : "")
                    : "PERIOD: otvoren";
                txtPeriodLock.Foreground = _periodZakljucan ? Brushes.Firebrick : Brushes.SlateGray;

                cardZaglavlje.IsEnabled = !_periodZakljucan;
                cardUnosStavke.IsEnabled = !_periodZakljucan;
                // Save also stays disabled for posted documents. The finance-unposting button
                // needs a posted, numbered document in an open period, and the pattern match skips
                // it when no element has that name.
                btnSnimi.IsEnabled = !_periodZakljucan && !_dok.Knjizeno;
                btnDodajStavku.IsEnabled = !_periodZakljucan;
                btnIzmijeniStavku.IsEnabled = !_periodZakljucan;
                btnNovaStavka.IsEnabled = !_periodZakljucan;
                btnBrisiStavku.IsEnabled = !_periodZakljucan;
                btnBrisiSve.IsEnabled = !_periodZakljucan;
                if (FindName("btnRasknjiziFinansije") is Button btnRasknjiziFinansije)
                    btnRasknjiziFinansije.IsEnabled = !_periodZakljucan && _dok.Knjizeno && _dok.BrDok > 0;
                AzurirajStatusKnjizenja();
            }
            catch (Exception ex)
            {
                txtPeriodLock.Text = "PERIOD: " + ex.Message;
            }
        }

        /// <summary>
        /// Unlike the refresh above, this lets the repository's exception propagate, so each caller
        /// aborts its action with that message. akcija names the action for that message.
        /// </summary>
        private async Task ProvjeriPeriodAsync(string akcija)
        {
            DateTime datum = dpDatum.SelectedDate ?? _dok.Datum;
            await _periodRepo.ProvjeriDozvoluAsync(datum, akcija);
        }

        private void MeniZakljucavanjePerioda_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Views.DlgZakljucavanjePerioda(_registry.MainConnectionString) { Owner = this };
            dlg.ShowDialog();
            // The refresh is started without awaiting, so the new lock state appears once it
            // finishes. Its own catch keeps exceptions from escaping.
            _ = OsvjeziZakljucavanjeAsync();
        }

        private void KarticaArtikla_Click(object sender, RoutedEventArgs e)
        {
            // Takes the selected grid row's article code first, then the chosen article's, else 0,
            // which stops with a hint.
            int sif = grid.SelectedItem is RobnaStavka s ? s.SifRob : _odabranaRoba?.SifRob ?? 0;
            if (sif <= 0) { MessageBox.Show("Označi stavku dokumenta ili odaberi artikal.", "Kartica artikla"); return; }
            // If the code is not in the loaded article list, a minimal Roba is built so the card
            // can still open. Its name, barcode and unit are blank unless a grid row is selected.
            var roba = _robe.FirstOrDefault(x => x.SifRob == sif) ?? new Roba { SifRob = sif, Naziv = (grid.SelectedItem as RobnaStavka)?.NazivRobe ?? "", BarKod = (grid.SelectedItem as RobnaStavka)?.BarKod ?? "", Jmj = (grid.SelectedItem as RobnaStavka)?.Jmj ?? "" };
            new DlgKarticaArtikla(_registry.MainConnectionString, roba, _dok.TipObj, _dok.SifObj) { Owner = this }.ShowDialog();
        }

        private async void Datum_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored until the window has loaded and the repository exists, because the date
            // event can fire while the form is being filled.
            if (_periodRepo == null || !IsLoaded) return;
            await OsvjeziZakljucavanjeAsync();
        }

        private async Task OsvjeziFinansijskiStatusAsync()
        {
            try
            {
                // The line is skipped only when the window is not loaded and the document also has
                // no number.
                var s = await new AutomatikaRepository(_registry.MainConnectionString).DajStatusAsync(_dok);
                if (!IsLoaded && _dok.BrDok <= 0) return;
                txtFinansijskiStatus.Text = "ROBNO: " + (_dok.Knjizeno ? "✓ knjiženo" : "radni")
                    + "   |   " + s.Poruka;
            }
            catch (Exception ex) { txtFinansijskiStatus.Text = "Finansijski status nije učitan: " + ex.Message; }
        }

        private async Task OsvjeziFiskalniStatusAsync()
        {
            try
            {
                // Only numbered type-101 documents have a fiscal status; others show a dash. A
                // setting whose Sistem is "NEMA" shows fiscalization as off.
                if (_dok.TipDok != 101 || _dok.BrDok <= 0) { txtFiskalniStatus.Text = "FISKAL: —"; return; }
                var svc = new FiskalizacijaService(_registry.MainConnectionString);
                var p = await svc.DajPostavkuAsync(_dok.TipObj, _dok.SifObj);
                var status = await svc.DajStatusAsync(_dok);
                txtFiskalniStatus.Text = p.Sistem == "NEMA" ? "FISKAL: isključen"
                    : "FISKAL " + p.Sistem + ": " + status.Status + (string.IsNullOrWhiteSpace(status.FiskalniBroj) ? "" : "  |  broj " + status.FiskalniBroj);
            }
            catch (Exception ex) { txtFiskalniStatus.Text = "FISKAL status: " + ex.Message; }
        }

        private async void Fiskalizuj_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var svc = new FiskalizacijaService(_registry.MainConnectionString);
                // The status line is refreshed on success and on failure, so it shows what the
                // service recorded. The failure text tells the user that nothing is resent
                // automatically.
                var status = await svc.FiskalizujAsync(_dok, true);
                await OsvjeziFiskalniStatusAsync();
                MessageBox.Show(status.Status == "FISKALIZIRAN"
                    ? "Račun je fiskaliziran. Fiskalni broj: " + status.FiskalniBroj
                    : "Fiskalni status: " + status.Status, "Fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                await OsvjeziFiskalniStatusAsync();
                MessageBox.Show(ex.Message + "\n\nRačun nije ponovo automatski poslan. Provjeri uređaj/status prije ponovnog pokušaja.", "Fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Loads document broj into the shared _dok by setting BrDok first, because the repository
        /// loads into _dok. If the document is missing, or loading throws, the previous number is
        /// restored.
        /// </summary>
        private async Task UcitajBrojAsync(int broj, bool ucitajPuneSifarnike = true)
        {
            int stari = _dok.BrDok;
            _dok.BrDok = broj;

            try
            {
                bool ucitan = await _repo.UcitajDokumentAsync(_dok);
                if (!ucitan)
                {
                    _dok.BrDok = stari;
                    MessageBox.Show($"Dokument broj {broj} ne postoji.", "Dokument", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Calculation cost rows are loaded only for types 1 and 21. Other types get an
                // empty list.
                _troskoviKalkulacije = (_dok.TipDok == 1 || _dok.TipDok == 21)
                    ? await _kalkTroskoviRepo.UcitajAsync(_dok)
                    : [];

                // The full load refreshes all code lists. The light load fetches only this
                // document's partner, so the combo holds at most that one entry and is disabled
                // when the partner type is "-".
                if (ucitajPuneSifarnike)
                {
                    await OsvjeziSifarnikeAsync();
                }
                else
                {
                    _komitenti = new List<Komitent>();
                    if (_dok.TipKom != "-" && _dok.KomitId > 0)
                    {
                        var k = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);
                        if (k != null) _komitenti.Add(k);
                    }
                    cmbKomitent.ItemsSource = _komitenti;
                    cmbKomitent.IsEnabled = _dok.TipKom != "-";
                }

                PrikaziDokumentNaFormi();
                // _snimljen is true because the displayed state now matches the database. The lock
                // refresh comes after display so control enabling uses the loaded date.
                _snimljen = true;
                await OsvjeziZakljucavanjeAsync();
                // Records the opened document in UI settings with its type name and the partner
                // name found in _komitenti, or empty if it is not there.
                var ui = UiStateSettings.Load();
                string partnerNaziv = _komitenti.FirstOrDefault(x => x.Tip == _dok.TipKom && x.Sifra == _dok.KomitId)?.Naziv ?? "";
                ui.RememberDocument(_dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok,
                    string.IsNullOrWhiteSpace(_opisTipa) ? NazivTipaDokumenta(_dok.TipObj, _dok.TipDok) : _opisTipa, partnerNaziv);
                txtStatus.Text = $"Učitan dokument {_dok.BrDok} | {_dok.Stavke.Count} stavki";
            }
            catch
            {
                _dok.BrDok = stari;
                throw;
            }
        }

        private async void Novi_Click(object sender, RoutedEventArgs e)
        {
            try { await NoviDokumentAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Novi dokument", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Commits the cell and then the row edit; a rejected commit, such as a bad number, blocks
        /// saving. When grid entry is active, the first row with no article code, a blank name or a
        /// quantity of zero or less also stops saving, and the message names that row.
        /// </summary>
        private void ProvjeriGridStavkeZaSnimanje()
        {
            if (_gridUnosAktivan)
            {
                bool cellOk = grid.CommitEdit(DataGridEditingUnit.Cell, true);
                bool rowOk = cellOk && grid.CommitEdit(DataGridEditingUnit.Row, true);
                if (!cellOk || !rowOk)
                    throw new InvalidOperationException("Provjeri brojčani unos u stavci. Primjer: 702,20.");
            }

            if (!_gridUnosAktivan) return;

            var nedovrsen = _dok.Stavke.FirstOrDefault(x => x.SifRob <= 0 || string.IsNullOrWhiteSpace(x.NazivRobe) || x.Kolicina <= 0);
            if (nedovrsen != null)
                throw new InvalidOperationException($"Grid sadrži nedovršen red #{nedovrsen.Rbr}. Unesi važeću šifru/barkod i količinu ili obriši red prije Snimi.");
        }

        private async void Snimi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ProvjeriPeriodAsync("snimanje ili izmjena dokumenta");
                if (_dok.Knjizeno) throw new InvalidOperationException("Dokument je već knjižen i ne može se mijenjati običnim Snimi.");
                if (_dok.Stavke.Count == 0) throw new InvalidOperationException("Dokument nema stavki.");
                ProvjeriGridStavkeZaSnimanje();
                // A partner is required when the document type has one, except for sales
                // documents, which the retail rules exempt.
                if (_dok.TipKom != "-" && !(cmbKomitent.SelectedItem is Komitent) && !RetailCustomerRules.IsSalesDocument(_dok.TipDok)) throw new InvalidOperationException("Odaberi komitenta.");
                // For transfer type 54 the combo holds the destination object, which must not be
                // the document's own object.
                if (_dok.TipDok == 54)
                {
                    if (cmbKomitent.SelectedItem is Komitent dest && dest.Tip == _dok.TipObj && dest.Sifra == _dok.SifObj)
                        throw new InvalidOperationException("Izvorni i odredišni objekat prenosa ne mogu biti isti.");
                }
                // Copies the header controls into _dok, which the repository saves from.
                SyncHeader();
                await _repo.SnimiDokumentAsync(_dok, _mult);
                if (_dok.TipDok == 1 || _dok.TipDok == 21)
                    await _kalkTroskoviRepo.SnimiAsync(_dok, _troskoviKalkulacije);
                _snimljen = true;
                // Saving always leaves the document unposted; stock and prices change only through
                // Knjiži.
                _dok.Knjizeno = false;
                AzurirajStatusKnjizenja();
                txtStatus.Text = $"Dokument {_dok.BrDok} snimljen kao RADNI — nije knjižen.";
                MessageBox.Show("Dokument i stavke su snimljeni. Robno stanje i cijene još NISU provedeni. Za završetak klikni KNJIŽI.", "Finans", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Snimanje", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void KontrolaCijena_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_dok.Stavke.Count == 0) throw new InvalidOperationException("Dokument nema stavki za kontrolu.");
                // The header is synced so the price check uses the current form values. The
                // preview dialog opens with its flag true, while posting passes false.
                SyncHeader();
                var rows = await _repo.DajKontroluCijenaAsync(_dok);
                new DlgPregledKnjizenja(_dok, rows, true) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Kontrola cijena", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void Knjizi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ProvjeriPeriodAsync("knjiženje dokumenta");
                // Posting needs a saved working version. AI entry, for example, clears _snimljen,
                // which forces a new Snimi first.
                if (!_snimljen) throw new InvalidOperationException("Prvo klikni Snimi da se sačuva konačna radna verzija dokumenta.");
                if (_dok.Knjizeno) throw new InvalidOperationException("Dokument je već knjižen.");
                if (_dok.Stavke.Count == 0) throw new InvalidOperationException("Dokument nema stavki.");
                ProvjeriGridStavkeZaSnimanje();

                // Types 21, 102, 122 and 132 skip the previews and only ask for confirmation.
                // Other types must pass the goods preview, then the financial preview when it has
                // rows. Cancelling either one aborts before anything is posted.
                bool nemaRobniEfekat = _dok.TipDok is 21 or 102 or 122 or 132;
                if (nemaRobniEfekat)
                {
                    if (MessageBox.Show("Ovaj dokument nema robni efekat. Knjiženje će ga samo označiti kao završen/knjižen i zaključati za izmjene.\n\nNastaviti?", "Knjiži dokument", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                }
                else
                {
                    var kn = new RobnoKnjizenjeService(_registry.MainConnectionString, _repo);
                    var rows = await kn.PregledRobnogKnjizenjaAsync(_dok);
                    var prethodni = new DlgPregledKnjizenja(_dok, rows, false) { Owner = this };
                    if (prethodni.ShowDialog() != true) return;
                    var finRows = await kn.PregledFinansijskogKnjizenjaAsync(_dok);
                    if (finRows.Count > 0)
                    {
                        var finPregled = new DlgFinansijskiPregled(_dok, finRows, false) { Owner = this };
                        if (finPregled.ShowDialog() != true) return;
                    }
                }

                // A fresh service instance posts the document. The result carries separate
                // outcomes for finance, for finance of the automatic receipt and for
                // fiscalization.
                var rezultat = await new RobnoKnjizenjeService(_registry.MainConnectionString, _repo).KnjiziAsync(_dok);

                _snimljen = true;
                // Reloads only articles already in the cached list, one call per item, so the
                // article combo shows stock and prices after posting. An article that appears on
                // several items is reloaded each time.
                foreach (var st in _dok.Stavke)
                {
                    int idx = _robe.FindIndex(x => x.SifRob == st.SifRob);
                    if (idx >= 0)
                    {
                        var osvjez = await _repo.DajRobuDetaljnoAsync(_dok.TipObj, _dok.SifObj, st.SifRob);
                        if (osvjez != null) _robe[idx] = osvjez;
                    }
                }
                cmbRoba.Items.Refresh();
                AzurirajStatusKnjizenja();
                await OsvjeziFinansijskiStatusAsync();
                if (_dok.TipDok == 101) await OsvjeziFiskalniStatusAsync();
                txtStatus.Text = rezultat.Poruka;
                // Message priority: a finance failure warns that the goods postings stay in place,
                // then a fiscal failure warns, otherwise an information box appears. Example: a
                // failed finance attempt together with a failed fiscalization shows only the
                // finance warning.
                bool finUpozorenje = (rezultat.Finansije.Pokusano && !rezultat.Finansije.Uspjesno)
                    || (rezultat.FinansijePrijem.Pokusano && !rezultat.FinansijePrijem.Uspjesno);
                if (finUpozorenje)
                    MessageBox.Show(txtStatus.Text + "\n\nRobni izlaz i automatski robni prijem ostaju provedeni. Ispravi konta/podešenja pa ponovi finansijsko knjiženje odgovarajućeg dokumenta.", "eSRobno — finansijsko knjiženje", MessageBoxButton.OK, MessageBoxImage.Warning);
                else if (rezultat.FiskalizacijaPokusana && !rezultat.FiskalizacijaUspjesna)
                    MessageBox.Show(txtStatus.Text, "eSRobno — fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Warning);
                else MessageBox.Show(txtStatus.Text, "eSRobno", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Knjiženje", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void PregledFinansija_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview needs a document number and opens the dialog with its flag true,
                // unlike the posting path.
                if (_dok.BrDok <= 0) throw new InvalidOperationException("Dokument prvo mora biti snimljen.");
                SyncHeader();
                var fin = new AutomatskoKnjizenjeService(_registry.MainConnectionString);
                var rows = await fin.PregledAsync(_dok);
                new DlgFinansijskiPregled(_dok, rows, true) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Pregled finansija", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void RasknjiziFinansije_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ProvjeriPeriodAsync("rasknjižavanje finansija");
                // Unposting finance needs a goods-posted, numbered document and a confirmation.
                // Stock is not touched, so Finansije can be run again after the accounts are
                // corrected.
                if (!_dok.Knjizeno || _dok.BrDok <= 0) throw new InvalidOperationException("Dokument prvo mora biti robno knjižen.");
                if (MessageBox.Show("Rasknjižiti KUF/KIF i GK za ovaj dokument?\n\nRobno stanje se NEĆE mijenjati. Nakon korekcije konta možeš ponovo kliknuti Finansije.",
                        "Rasknjiži finansije", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                var fin = new AutomatskoKnjizenjeService(_registry.MainConnectionString);
                string poruka = await fin.RasknjiziFinansijeAsync(_dok);
                await OsvjeziFinansijskiStatusAsync();
                txtStatus.Text = poruka;
                MessageBox.Show(poruka, "Rasknjiži finansije", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Rasknjiži finansije", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void Finansije_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ProvjeriPeriodAsync("finansijsko knjiženje dokumenta");
                // Runs finance posting again for a goods-posted document. The warning icon is used
                // only when posting was attempted and failed.
                if (!_dok.Knjizeno || _dok.BrDok <= 0) throw new InvalidOperationException("Dokument prvo mora biti robno knjižen.");
                var fin = new AutomatskoKnjizenjeService(_registry.MainConnectionString);
                var rez = await fin.KnjiziAsync(_dok);
                await OsvjeziFinansijskiStatusAsync();
                txtStatus.Text = rez.Poruka;
                MessageBox.Show(rez.Poruka, "Finans — KUF/KIF + GK", MessageBoxButton.OK,
                    rez.Pokusano && !rez.Uspjesno ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Finansijsko knjiženje", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Works only for type 1 documents that are neither posted nor in a locked period. Existing
        /// items are replaced only after confirmation. The dialog must return true with both a
        /// result and a supplier, otherwise nothing changes.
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

            if (_dok.Stavke.Count > 0 && MessageBox.Show(
                    "Kalkulacija već ima stavke. Prenos iz AI pregleda zamijenit će postojeće stavke u trenutno otvorenom dokumentu.\n\nNastaviti?",
                    "eSRobno • AI", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                var owner = new DlgAiUnosFakture(_repo, _dok.TipObj, _dok.SifObj, _proizvodZaDokument) { Owner = this };
                if (owner.ShowDialog() != true || owner.AiRezultat == null || owner.Dobavljac == null) return;

                AiRezultat ai = owner.AiRezultat;
                Komitent dobavljac = owner.Dobavljac;

                // The supplier replaces any cached partner with the same type and code, so the
                // combo has exactly one matching entry to select.
                _komitenti.RemoveAll(k => k.Tip == dobavljac.Tip && k.Sifra == dobavljac.Sifra);
                _komitenti.Add(dobavljac);
                cmbKomitent.ItemsSource = _komitenti;
                cmbKomitent.Items.Refresh();
                cmbKomitent.SelectedItem = dobavljac;

                // The VAT checkbox follows the supplier. The invoice number and dates are filled
                // only when the AI result includes an invoice, and each date only when it has a
                // value.
                chkPdv.IsChecked = dobavljac.Pdv;

                if (ai.Faktura != null)
                {
                    txtBrFak.Text = ai.Faktura.Broj ?? "";
                    if (ai.Faktura.Datum.HasValue) dpFaktura.SelectedDate = ai.Faktura.Datum.Value;
                    if (ai.Faktura.DatumValute.HasValue) dpIsporuka.SelectedDate = ai.Faktura.DatumValute.Value;
                }

                var noveStavke = new List<RobnaStavka>();
                foreach (var red in owner.Stavke)
                {
                    AiStavka ai1 = red.Ai;
                    // An unlinked row throws here. New items are built in a separate list first,
                    // so the document's items stay unchanged on that error.
                    Roba r = red.Roba
                        ?? throw new InvalidOperationException($"Stavka '{ai1.Naziv}' nije povezana sa artiklom.");
                    // The rate is the AI rate if it is positive, else the article's. Fc adds VAT
                    // to the AI cost only for a VAT-registered supplier. Example: nc1 100 at stopa
                    // 17 gives fc1 117 for such a supplier and 100 otherwise.
                    double stopa = (double)(ai1.PdvStopa > 0 ? ai1.PdvStopa : (decimal)r.PdvProc);
                    double nc1 = (double)ai1.CijenaZaKalkulaciju;
                    double fc1 = dobavljac.Pdv && stopa > 0 ? nc1 * (1 + stopa / 100.0) : nc1;
                    // The planned price keeps the article's price when it is set. Otherwise it is
                    // the cost plus VAT for object type M with a positive rate, or else the bare
                    // cost. Example: no article price, type M, cost 100 at 17 gives 117.
                    double planska = r.Cijena > 0 ? r.Cijena : (_dok.TipObj == "M" && stopa > 0 ? nc1 * (1 + stopa / 100.0) : nc1);

                    // Rows are numbered from 1 in build order. The quantity falls back to 1 when
                    // the AI value is zero or less, and the unit falls back to the article's.
                    var rs = new RobnaStavka
                    {
                        Rbr = noveStavke.Count + 1,
                        SifRob = r.SifRob,
                        BarKod = r.BarKod,
                        NazivRobe = r.Naziv,
                        Jmj = string.IsNullOrWhiteSpace(ai1.Jm) ? r.Jmj : ai1.Jm,
                        Kolicina = (double)(ai1.Kolicina > 0 ? ai1.Kolicina : 1),
                        Fc = fc1,
                        ZavisniTrosak = 0,
                        Nc = nc1,
                        Cijena = planska,
                        DuzCijena = planska,
                        Rabat = 0,
                        PdvProc = stopa
                    };
                    // Computed after the initializer because it needs Nc, Cijena and PdvProc
                    // already set.
                    rs.Ruc = IzracunajRucPoTipu(rs.Nc, rs.Cijena, rs.PdvProc, 0);
                    noveStavke.Add(rs);
                }

                // AI unos mora zamijeniti sve postojeće stavke dokumenta prije snimanja.
                // Dodavanje ovdje bi moglo pomiješati stari i novi sadržaj fakture.
                _dok.Stavke.Clear();
                foreach (var rs in noveStavke) _dok.Stavke.Add(rs);
                // After the replacement the rows are renumbered and _snimljen is cleared, so
                // posting demands a new save. The grid, totals and a fresh entry row are then
                // refreshed.
                RenumerisiGridStavke();

                _snimljen = false;
                grid.Items.Refresh();
                Recalc(true);
                NoviStavak();

                txtStatus.Text = $"AI pregled potvrđen: {noveStavke.Count} stavki preneseno u kalkulaciju. Dokument još NIJE snimljen niti knjižen.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "eSRobno • AI unos", MessageBoxButton.OK, MessageBoxImage.Error);
                txtStatus.Text = "AI unos nije završen: " + ex.Message;
            }
        }

        private void AiMobilni_Click(object sender, RoutedEventArgs e)
        {
            if (_dok.TipDok != 1)
            {
                MessageBox.Show("Mobilni AI prijem je dostupan samo za kalkulaciju TIPDOK 1.", "eSRobno • AI", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Calls the AI entry handler directly after the same type check, so both paths open
            // the same dialog and run the same checks.
            AiUnosFakture_Click(sender, e);
        }
    }
}
