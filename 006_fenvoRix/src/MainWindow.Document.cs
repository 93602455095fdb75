/*
 * Shows a loaded document on the main window and keeps the window's controls in line with that
 * document's state. UcitajBrojAsync fills _dok from the repository and calls
 * PrikaziDokumentNaFormi to copy it into the controls. It then calls OsvjeziZakljucavanjeAsync,
 * which reads the period lock and finishes in AzurirajStatusKnjizenja. That method enables or
 * disables the action buttons from the fields Knjizeno, BrDok, TipDok and _periodZakljucan, and
 * starts the financial and fiscal status refreshes in the background. Save and fiscalization run
 * between PocniKriticnuOperaciju and ZavrsiKriticnuOperaciju, which share the
 * _kriticnaOperacijaUToku flag so that only one such operation runs at a time.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies the header of _dok into the form, then rebuilds the grid, the entry row and the
        /// totals. _prikazujemSnimljeniDokument stays true for the whole fill and is reset in
        /// finally even if a control throws. Code that reads it can therefore tell this
        /// programmatic fill from user input.
        /// </summary>
        private void PrikaziDokumentNaFormi()
        {
            _prikazujemSnimljeniDokument = true;
            try
            {
            txtBrDok.Text = _dok.BrDok.ToString();
            // While the date pickers and due-date fields are set, this flag makes
            // Datum_SelectedDateChanged skip PreracunajDospijeceIzRoka. Without it, each
            // SelectedDate assignment would recompute the due date from a half-filled form.
            _syncRokDatumi = true;
            try
            {
            dpDatum.SelectedDate = _dok.Datum;
            dpFaktura.SelectedDate = _dok.FakDat;
            dpIsporuka.SelectedDate = _dok.DopDat;
            // A negative payment term is shown as 0 and is also clamped the same way in the
            // due-date sum below.
            txtRok.Text = Math.Max(0, _dok.RokPl).ToString();
            // The base date is Datum for output invoices; otherwise it is FakDat, or Datum when
            // FakDat is unset. Example: a non-output document with Datum 10.03, FakDat 05.03 and
            // RokPl 15 shows 20.03, written with a trailing dot.
            txtDospijece.Text = (JeIzlazniRacun() ? _dok.Datum : (_dok.FakDat == default ? _dok.Datum : _dok.FakDat)).Date.AddDays(Math.Max(0, _dok.RokPl)).ToString("dd.MM.yyyy.");
            }
            finally
            {
                _syncRokDatumi = false;
            }
            txtOpis.Text = _dok.Opis;
            txtPoziv.Text = _dok.BrDop;
            txtBrFak.Text = _dok.BrFak;
            txtNapomenaSadrzaj.Text=_dok.Napomena;
            // Clears the note template selection so that only the stored note text is shown and no
            // template from an earlier document stays selected.
            cmbNapomena.SelectedItem=null;cmbNapomena.Text="";
            PostaviPlacanje(_dok.UplataId);
            // Set before chkPlaceno is changed, so any handler that reads this flag during the
            // check change already sees it as true.
            _rucnoPlacanje = true;
            chkPlaceno.IsChecked = _dok.Placeno;
            chkPdv.IsChecked = _dok.Pdv;
            // A fiscal number of 0 means none is stored and shows as an empty box.
            txtFisk.Text = _dok.FiskRacun == 0 ? "" : _dok.FiskRacun.ToString();
            // The partner is matched on both TipKom and KomitId. No match leaves the combo with no
            // selection.
            cmbKomitent.SelectedItem = _komitenti.FirstOrDefault(x => x.Tip == _dok.TipKom && x.Sifra == _dok.KomitId);
            chkPdv.IsChecked = _dok.Pdv;
            // The grid is refreshed before NoviStavak and Recalc(true) so the new entry row and
            // the totals work from the rows just loaded.
            grid.Items.Refresh();
            NoviStavak();
            Recalc(true);
            AzurirajStatusKnjizenja();
            }
            finally
            {
                _prikazujemSnimljeniDokument = false;
            }
        }

        /// <summary>
        /// Rules applied here: saving, posting, header, item entry, costs, AI and e-invoice import
        /// need an unposted document in an open period. Unpost and finance need a posted, numbered
        /// document in an open period. Storno ignores the lock and is also allowed for an unposted
        /// TipDok 101.
        /// </summary>
        private void AzurirajStatusKnjizenja()
        {
            var zapisivoOmogucen = !_dok.Knjizeno && !_periodZakljucan;
            // FindName returns null for a name that is not present, so such a button is simply
            // skipped. The named fields below are null-checked for the same reason.
            if (FindName("btnKnjizi") is Button knjizi) knjizi.IsEnabled = zapisivoOmogucen;
            if (FindName("btnSnimi") is Button snimi) snimi.IsEnabled = zapisivoOmogucen;
            if (FindName("btnFinansije") is Button finans) finans.IsEnabled = _dok.Knjizeno && _dok.BrDok > 0 && !_periodZakljucan;
            if (FindName("btnRasknjizi") is Button ras) ras.IsEnabled = _dok.Knjizeno && _dok.BrDok > 0 && !_periodZakljucan;
            if (FindName("btnStorno") is Button storno) storno.IsEnabled = (_dok.Knjizeno || _dok.TipDok == 101) && _dok.BrDok > 0;
            if (FindName("btnRasknjiziFinansije") is Button ras2) ras2.IsEnabled = _dok.Knjizeno && _dok.BrDok > 0 && !_periodZakljucan;
            if (cardZaglavlje is not null)
                cardZaglavlje.IsEnabled = zapisivoOmogucen;
            if (cardUnosStavke is not null)
                cardUnosStavke.IsEnabled = zapisivoOmogucen;
            if (btnTroskoviKalkulacije is not null)
                btnTroskoviKalkulacije.IsEnabled = zapisivoOmogucen;
            if (pnlTroskoviKalkulacijeInline is not null)
                pnlTroskoviKalkulacijeInline.IsHitTestVisible = zapisivoOmogucen;
            if (btnAiUnosFakture is not null)
                btnAiUnosFakture.IsEnabled = zapisivoOmogucen;
            if (btnAiMobilni is not null)
                btnAiMobilni.IsEnabled = zapisivoOmogucen;
            if (btnERacunUvoz is not null)
                btnERacunUvoz.IsEnabled = zapisivoOmogucen;

            if (FindName("btnFiskalizuj") is Button fisk)
            {
                // The fiscal button shows only for TipDok 101 and is enabled once the document has
                // a number, even if unposted. Fiskalizuj_Click itself refuses unposted documents,
                // and the tooltip tells the user that.
                fisk.Visibility = _dok.TipDok == 101 ? Visibility.Visible : Visibility.Collapsed;
                fisk.IsEnabled = _dok.TipDok == 101 && _dok.BrDok > 0;
                fisk.ToolTip = _dok.Knjizeno
                    ? "Pošalji knjižen račun fiskalnoj kasi bez ponovnog skidanja lagera."
                    : "Prvo Snimi pa Knjiži. Samo snimljen radni račun još se ne fiskalizuje.";
            }
            if (FindName("btnPretvoriURacun") is Button prebaci)
                prebaci.IsEnabled = _dok.TipDok == 102 && _snimljen && _dok.BrDok > 0;

            txtOpisDokumentaForme.Text = _dok.Knjizeno
                ? _periodZakljucan
                    ? "KNJIŽEN dokument — period je zaključan; izmjena ide preko STORNA"
                    : "KNJIŽEN dokument — izmjene su zaključane; Rasknjiži ili Storno"
                : _periodZakljucan
                    ? "RADNI dokument — odabrani datum je u zaključanom periodu"
                    : "RADNI dokument — Snimi čuva dokument; Knjiži provodi stanje i cijene";
            txtFinansijskiStatus.Text = _dok.Knjizeno
                ? "ROBNO: ✓ knjiženo   |   KUF/KIF: —   |   GK: —"
                : "ROBNO: radni   |   KUF/KIF: —   |   GK: —";
            // For a numbered document, both status refreshes are started without awaiting. Each
            // catches its own errors and writes them into its label, so the placeholder texts set
            // above stay until they finish.
            if (_dok.BrDok > 0)
            {
                _ = OsvjeziFinansijskiStatusAsync();
                _ = OsvjeziFiskalniStatusAsync();
            }
            else txtFiskalniStatus.Text = "FISKAL: —";

            PrimijeniGridEditabilnost();
        }

        /// <summary>
        /// Reads the lock for the picker date, or _dok.Datum if none is picked. It colours the lock
        /// label and toggles the item buttons, which AzurirajStatusKnjizenja does not touch, then
        /// calls that method for the rest. If a repository call throws, only the label shows the
        /// error, and _periodZakljucan keeps its value whenever the first await was the one that
        /// failed.
        /// </summary>
        async Task OsvjeziZakljucavanjeAsync()
        {
            try
            {
                var datum = dpDatum.SelectedDate ?? _dok.Datum;
                _periodZakljucan = await _periodRepo.JeZakljucanAsync(datum);
                var info = await _periodRepo.DajAsync();
                // Shows the lock-until date and adds a marker when PeriodLockSession reports a
                // temporary unlock.
                txtPeriodLock.Text = info.ZakljucanoDo.HasValue
                    ? $"PERIOD: zaključano do {info.ZakljucanoDo:dd.MM.yyyy}" + (PeriodLockSession.PrivremenoOtkljucano ? " — PRIVREMENO OTKLJUČANO" : "")
                    : "PERIOD: otvoren";
                txtPeriodLock.Foreground = _periodZakljucan ? Brushes.Firebrick : Brushes.SlateGray;

                var aktivno = !_periodZakljucan && !_dok.Knjizeno;
                cardZaglavlje.IsEnabled = aktivno;
                cardUnosStavke.IsEnabled = aktivno;
                btnSnimi.IsEnabled = aktivno;
                btnDodajStavku.IsEnabled = aktivno;
                btnIzmijeniStavku.IsEnabled = aktivno;
                btnNovaStavka.IsEnabled = aktivno;
                btnBrisiStavku.IsEnabled = aktivno;
                btnBrisiSve.IsEnabled = aktivno;
                btnTroskoviKalkulacije.IsEnabled = aktivno;
                btnAiUnosFakture.IsEnabled = aktivno;
                btnAiMobilni.IsEnabled = aktivno;
                btnERacunUvoz.IsEnabled = aktivno;
                if (FindName("btnRasknjizi") is Button ras) ras.IsEnabled = !_periodZakljucan && _dok.Knjizeno && _dok.BrDok > 0;
                if (FindName("btnStorno") is Button storno) storno.IsEnabled = (_dok.Knjizeno || _dok.TipDok == 101) && _dok.BrDok > 0;
                if (FindName("btnRasknjiziFinansije") is Button ras2) ras2.IsEnabled = !_periodZakljucan && _dok.Knjizeno && _dok.BrDok > 0;
                AzurirajStatusKnjizenja();
            }
            catch (Exception ex)
            {
                txtPeriodLock.Text = "PERIOD: " + ex.Message;
            }
        }

        /// <summary>
        /// Any exception from the repository check propagates to the caller. In Snimi_Click that
        /// aborts the save before validation or any write.
        /// </summary>
        async Task ProvjeriPeriodAsync(string akcija)
        {
            var datum = dpDatum.SelectedDate ?? _dok.Datum;
            await _periodRepo.ProvjeriDozvoluAsync(datum, akcija);
        }

        private void MeniZakljucavanjePerioda_Click(object sender, RoutedEventArgs e)
        {
            new Views.DlgZakljucavanjePerioda(_registry.MainConnectionString) { Owner = this }.ShowDialog();
            // The lock state is read again after the dialog closes, since the dialog works on the
            // same connection and may have changed it.
            _ = OsvjeziZakljucavanjeAsync();
        }

        private void KarticaArtikla_Click(object sender, RoutedEventArgs e)
        {
            // The article comes from the selected grid row, then from _odabranaRoba. A code of 0
            // or less means nothing was chosen.
            var stav = grid.SelectedItem as RobnaStavka;
            var sif = stav?.SifRob ?? _odabranaRoba?.SifRob ?? 0;
            if (sif <= 0)
            {
                MessageBox.Show("Označi stavku dokumenta ili odaberi artikal.", "Kartica artikla");
                return;
            }

            // When the code is not in _robe, a minimal Roba is built from the selected row, with
            // empty strings if no row is selected. The card is opened for the document's own
            // object (TipObj, SifObj).
            var roba = _robe.FirstOrDefault(x => x.SifRob == sif)
                       ?? new Roba
                       {
                           SifRob = sif,
                           Naziv = (grid.SelectedItem as RobnaStavka)?.NazivRobe ?? "",
                           BarKod = (grid.SelectedItem as RobnaStavka)?.BarKod ?? "",
                           Jmj = (grid.SelectedItem as RobnaStavka)?.Jmj ?? ""
                       };

            new Views.DlgKarticaArtikla(_registry.MainConnectionString, roba, _dok.TipObj, _dok.SifObj)
            {
                Owner = this
            }.ShowDialog();
        }

        /// <summary>
        /// e is nullable so the handler can also be called directly. The due date is recomputed
        /// only outside a form fill. The lock refresh is skipped while the repository is not set or
        /// the window is not yet loaded.
        /// </summary>
        private async void Datum_SelectedDateChanged(object sender, SelectionChangedEventArgs? e)
        {
            if (!_syncRokDatumi && txtDospijece is not null && txtRok is not null)
                PreracunajDospijeceIzRoka();
            if (_periodRepo is null || !IsLoaded) return;
            await OsvjeziZakljucavanjeAsync();
        }

        /// <summary>
        /// Builds its own AutomatikaRepository for each call. The label joins the goods posting
        /// state of _dok with the message the repository returns.
        /// </summary>
        async Task OsvjeziFinansijskiStatusAsync()
        {
            try
            {
                var finans = new AutomatikaRepository(_registry.MainConnectionString);
                var st = await finans.DajStatusAsync(_dok);
                if (!IsLoaded && _dok.BrDok <= 0) return;
                txtFinansijskiStatus.Text = "ROBNO: " + (_dok.Knjizeno ? "✓ knjiženo" : "radni") + "   |   " + st.Poruka;
            }
            catch(Exception ex)
            {
                txtFinansijskiStatus.Text = "Finansijski status nije učitan: " + ex.Message;
            }
        }

        async Task OsvjeziFiskalniStatusAsync()
        {
            try
            {
                // Only a numbered TipDok 101 has a fiscal status; any other document gets the
                // dash.
                if (_dok.TipDok != 101 || _dok.BrDok <= 0) { txtFiskalniStatus.Text = "FISKAL: —"; return; }
                var fs = new FiskalizacijaService(_registry.MainConnectionString);
                var post = await fs.DajPostavkuAsync(_dok.TipObj, _dok.SifObj);
                var st = await fs.DajStatusAsync(_dok);
                var refund = await fs.DajRefundStatusAsync(_dok);
                if (string.Equals(st.Status, "FISKALIZIRAN", StringComparison.OrdinalIgnoreCase) || string.Equals(st.Status, "STORNO", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the trailing digits of the fiscal number. Example: "AB-000123" gives
                    // "000123", which parses to 123 and is stored in _dok.FiskRacun and txtFisk. A
                    // tail with no digits, or one that parses to 0, leaves FiskRacun unchanged.
                    var digits = new string((st.FiskalniBroj ?? "").Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                    if (int.TryParse(digits, out var fb) && fb > 0)
                    {
                        _dok.FiskRacun = fb;
                        txtFisk.Text = fb.ToString();
                    }
                }
                // When Sistem is "NEMA", fiscalization is shown as switched off. Otherwise the
                // text joins the system, automatic or manual mode, status, fiscal number, refund
                // result, a warning for unposted documents and any error.
                txtFiskalniStatus.Text = post.Sistem == "NEMA"
                    ? "FISKAL: isključen"
                    : $"FISKAL {post.Sistem} ({(post.Automatski ? "automatski nakon knjiženja" : "ručno dugmetom Fiskalizuj")}): {st.Status}"
                      + (string.IsNullOrWhiteSpace(st.FiskalniBroj) ? "" : "  |  broj " + st.FiskalniBroj)
                      + (string.Equals(refund.Status, "REFUNDIRAN", StringComparison.OrdinalIgnoreCase) ? "  |  REFUND " + refund.RefundFiskalniBroj : string.Equals(refund.Status, "GRESKA", StringComparison.OrdinalIgnoreCase) ? "  |  REFUND GREŠKA" : "")
                      + (!_dok.Knjizeno ? " | RADNI: prvo Knjiži" : "")
                      + (string.IsNullOrWhiteSpace(st.Greska) ? "" : " | " + st.Greska);
                // The tooltip repeats the full text because the joined status can be longer than
                // the label.
                txtFiskalniStatus.ToolTip = txtFiskalniStatus.Text;
            }
            catch (Exception ex)
            {
                txtFiskalniStatus.Text = "FISKAL status: " + ex.Message;
            }
        }

        private async void Fiskalizuj_Click(object sender, RoutedEventArgs e)
        {
            // Returns without doing anything if another critical operation is running; the finally
            // block always releases the guard.
            if (!PocniKriticnuOperaciju("Fiskalizacija računa")) return;
            try
            {
                if (!_snimljen)
                    throw new InvalidOperationException("Prvo sačuvajte račun dugmetom Snimi, zatim Knjiži.");
                if (!_dok.Knjizeno)
                    throw new InvalidOperationException("Račun je samo radni. Kliknite Knjiži; ako je automatska fiskalizacija uključena, poslat će se tada. Za ručno slanje nakon knjiženja kliknite Fiskalizuj.");
                var fs = new FiskalizacijaService(_registry.MainConnectionString);
                // The status is refreshed after success and again in the catch, so the label shows
                // the device result either way. The warning tells the user that nothing was
                // re-sent automatically.
                var st = await fs.FiskalizujAsync(_dok, true);
                await OsvjeziFiskalniStatusAsync();
                MessageBox.Show(st.Status == "FISKALIZIRAN" ? "Račun je fiskaliziran. Fiskalni broj: " + st.FiskalniBroj : "Fiskalni status: " + st.Status, "Fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                await OsvjeziFiskalniStatusAsync();
                MessageBox.Show(ex.Message + "\n\nRačun nije ponovo automatski poslan. Provjeri uređaj/status prije ponovnog pokušaja.", "Fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { ZavrsiKriticnuOperaciju(); }
        }

        /// <summary>
        /// BrDok is set to the requested number before loading because UcitajDokumentAsync reads
        /// the number from _dok. The old number is restored when the document is not found and on
        /// any exception, which is then rethrown.
        /// </summary>
        async Task UcitajBrojAsync(int broj, bool ucitajPuneSifarnike = true)
        {
            var stari = _dok.BrDok;
            _dok.BrDok = broj;

            try
            {
                var postoji = await _repo.UcitajDokumentAsync(_dok);

                if (!postoji)
                {
                    _dok.BrDok = stari;
                    MessageBox.Show($"Dokument broj {broj} ne postoji.", "Dokument", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Calculation costs exist only for TipDok 1 and 21; any other type gets an empty
                // list so costs from an earlier document do not remain.
                _troskoviKalkulacije = (_dok.TipDok == 1 || _dok.TipDok == 21)
                    ? await _kalkTroskoviRepo.UcitajAsync(_dok)
                    : new();
                OsvjeziTroskoveKalkulacijeUi();

                _recordExists = true;

                if (ucitajPuneSifarnike)
                {
                    await OsvjeziSifarnikeAsync();
                }
                else
                {
                    _komitenti = new();
                    if (_dok.TipKom != "-" && _dok.KomitId > 0)
                    {
                        var izabrani = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);
                        if (izabrani is not null) _komitenti.Add(izabrani);
                    }
                    cmbKomitent.ItemsSource = _komitenti;
                    cmbKomitent.IsEnabled = _dok.TipKom != "-";
                }

                // The form is filled before _snimljen is set and the lock is refreshed. The lock
                // refresh ends in AzurirajStatusKnjizenja, which needs _snimljen for the convert
                // button.
                PrikaziDokumentNaFormi();

                _snimljen = true;
                await OsvjeziZakljucavanjeAsync();

                var opisTipa = string.IsNullOrWhiteSpace(_opisTipa) ? NazivTipaDokumenta(_dok.TipObj, _dok.TipDok) : _opisTipa;
                var komitent = _komitenti.FirstOrDefault(x => x.Tip == _dok.TipKom && x.Sifra == _dok.KomitId)?.Naziv ?? "";

                // Records the document in the UI settings together with its type description and
                // partner name.
                var ui = UiStateSettings.Load();
                ui.RememberDocument(_dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok, opisTipa, komitent);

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
            try
            {
                await NoviDokumentAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Novi dokument", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies only while grid editing is on. The cell and then the row are committed, and a
        /// failed commit, such as a bad number, throws. After that, the first row with code 0 or
        /// less, a blank name or a quantity of 0 or less blocks saving and is named by its Rbr.
        /// </summary>
        void ProvjeriGridStavkeZaSnimanje()
        {
            if (_gridUnosAktivan)
            {
                var okColumn = grid.CommitEdit(DataGridEditingUnit.Cell, true);
                if (!okColumn || !grid.CommitEdit(DataGridEditingUnit.Row, true))
                    throw new InvalidOperationException("Provjeri brojčani unos u stavci. Primjer: 702,20.");
            }

            if (!_gridUnosAktivan) return;
            var nedovrsena = _dok.Stavke.FirstOrDefault(x => x.SifRob <= 0 || string.IsNullOrWhiteSpace(x.NazivRobe) || x.Kolicina <= 0);
            if (nedovrsena is not null)
                throw new InvalidOperationException($"Grid sadrži nedovršen red #{nedovrsena.Rbr}. Unesi važeću šifru/barkod i količinu ili obriši red prije Snimi.");
        }

        /// <summary>
        /// A reentrancy guard for awaited UI handlers: a second click during an await returns false
        /// and leaves only a status message. Otherwise it disables every action button. The caller
        /// must call ZavrsiKriticnuOperaciju in finally, which clears the flag and recomputes the
        /// buttons.
        /// </summary>
        private bool PocniKriticnuOperaciju(string naziv)
        {
            if (_kriticnaOperacijaUToku)
            {
                txtStatus.Text = "Operacija je već u toku. Sačekaj završetak prije: " + naziv + ".";
                return false;
            }

            _kriticnaOperacijaUToku = true;
            if (FindName("btnSnimi") is Button snimi) snimi.IsEnabled = false;
            if (FindName("btnKnjizi") is Button knjizi) knjizi.IsEnabled = false;
            if (FindName("btnRasknjizi") is Button ras) ras.IsEnabled = false;
            if (FindName("btnStorno") is Button storno) storno.IsEnabled = false;
            if (FindName("btnRasknjiziFinansije") is Button ras2) ras2.IsEnabled = false;
            if (FindName("btnFinansije") is Button finans) finans.IsEnabled = false;
            if (FindName("btnFiskalizuj") is Button fisk) fisk.IsEnabled = false;
            txtStatus.Text = naziv + " — u toku...";
            return true;
        }

        private void ZavrsiKriticnuOperaciju()
        {
            _kriticnaOperacijaUToku = false;
            AzurirajStatusKnjizenja();
        }

        /// <summary>
        /// "Storno" demands the storno right; any other action demands the edit right, for the
        /// document's object.
        /// </summary>
        Task OsigurajPravoKorekcije(string akcija) => Services.UserAccess.DemandAsync(_registry.MainConnectionString, _dok.TipObj, _dok.SifObj, akcija == "Storno" ? talriNix.Shared.Security.RightAction.Storno : talriNix.Shared.Security.RightAction.Edit);

        /// <summary>
        /// Writes one audit entry for the failure with a fresh Guid, the event name, status GREŠKA
        /// and the exception message.
        /// </summary>
        async Task AuditGreskuAsync(string dogadjaj, Exception ex)
        {
            await new Data.DokumentAuditRepository(_registry.MainConnectionString)
                .UpisiSigurnoAsync(_dok, Guid.NewGuid(), dogadjaj, "GREŠKA", null, ex.Message);
        }

        /// <summary>
        /// Checks in order: period lock, already posted, empty document, grid rows, a partner
        /// (sales documents are exempt), and for TipDok 54 a source different from the document's
        /// own object. Only then is the header synced and written.
        /// </summary>
        private async void Snimi_Click(object sender, RoutedEventArgs e)
        {
            if (!PocniKriticnuOperaciju("Snimanje dokumenta")) return;
            try
            {
                await ProvjeriPeriodAsync("snimanje ili izmjena dokumenta");
                if (_dok.Knjizeno)
                    throw new InvalidOperationException("Dokument je već knjižen i ne može se mijenjati običnim Snimi.");
                if (_dok.Stavke.Count == 0)
                    throw new InvalidOperationException("Dokument nema stavki.");
                ProvjeriGridStavkeZaSnimanje();
                if (_dok.TipKom != "-" && cmbKomitent.SelectedItem is not Komitent && !talriNix.Shared.Fiscal.RetailCustomerRules.IsSalesDocument(_dok.TipDok))
                    throw new InvalidOperationException("Odaberi komitenta.");
                if (_dok.TipDok == 54)
                {
                    var izvor = cmbKomitent.SelectedItem as Komitent;
                    if (izvor is not null && izvor.Tip == _dok.TipObj && izvor.Sifra == _dok.SifObj)
                        throw new InvalidOperationException("Izvorni i odredišni objekat prenosa ne mogu biti isti.");
                }

                SyncHeader();
                await _repo.OsigurajDefaultVoziloAsync(_dok.TipKom, _dok.KomitId);
                // The third argument is true only when no stored record exists yet. _recordExists
                // is then set, so later saves of the same document pass false.
                await _repo.SnimiDokumentAsync(_dok, _mult, !_recordExists);
                _recordExists = true;
                txtBrDok.Text = _dok.BrDok.ToString();

                if (_dok.TipDok == 1 || _dok.TipDok == 21)
                    await _kalkTroskoviRepo.SnimiAsync(_dok, _troskoviKalkulacije);
                _snimljen = true;
                // Saving always leaves the document as a working (unposted) one; stock and prices
                // change only on posting.
                _dok.Knjizeno = false;
                AzurirajStatusKnjizenja();
                txtStatus.Text = $"Dokument {_dok.BrDok} snimljen kao RADNI — nije knjižen.";
                MessageBox.Show(
                    "Dokument i stavke su snimljeni. Robno stanje i cijene još NISU provedeni. Za završetak klikni KNJIŽI.",
                    "Finans",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Every failure, including a failed validation, is written to the audit log before
                // the message is shown.
                await AuditGreskuAsync("SNIMI", ex);
                MessageBox.Show(ex.Message, "Snimanje", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { ZavrsiKriticnuOperaciju(); }
        }

        /// <summary>
        /// Runs without the critical-operation guard. SyncHeader runs first so the price check uses
        /// the header values on screen, and the result opens in the review dialog with its flag set
        /// to true.
        /// </summary>
        private async void KontrolaCijena_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_dok.Stavke.Count == 0)
                    throw new InvalidOperationException("Dokument nema stavki za kontrolu.");
                SyncHeader();
                var rows = await _repo.DajKontroluCijenaAsync(_dok);
                new Views.DlgPregledKnjizenja(_dok, rows, true) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Kontrola cijena", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
