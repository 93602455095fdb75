/*
 * Handles the notes, taking items from other documents, the quick article search, customer lookup,
 * barcode entry and previous/next navigation for the document in `_dok`. Most handlers read keys
 * from `_dok`, await a `_repo` query, then write the result into controls or `_dok.Stavke`.
 * Handlers that change the document's content clear `_snimljen`. Shared fields coordinate the
 * async work: `_brzaRobaCts` and `_komitentSearchCts` let a newer search cancel an older one.
 * `_brzaPretragaPopunjava` and `_refreshKomitentSearch` stop programmatic control updates from
 * starting another search, and `_ucitavaDug` blocks a second debt lookup while one is pending.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using talriNix.Shared;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Looks up the selected customer's booked debt with DajDugZaNapomenuAsync and, after a
        /// Yes/No confirmation, appends one formatted debt line to the note box. The note is
        /// changed only after every await has succeeded.
        /// </summary>
        private async void DodajDugNapomenu_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: returns if an earlier click is still waiting for the repository.
            if (_ucitavaDug) return;

            // Accepted only when TipDok is 101 and TipObj is "M" or "V"; every other combination
            // is rejected with a message.
            if (_dok.TipDok != 101 || (_dok.TipObj != "M" && _dok.TipObj != "V"))
            {
                MessageBox.Show("Napomena o dugu dodaje se na MP ili VP račun.");
                return;
            }

            var kupac = cmbKomitent.SelectedItem as Komitent;
            // Rejects both an empty selection and a customer whose Sifra is zero or negative.
            if (kupac == null || kupac.Sifra <= 0)
            {
                MessageBox.Show("Prvo odaberite kupca sa šifrom većom od nule.");
                return;
            }

            // Set before the first await so that repeated clicks return at the guard above. The
            // finally block resets it, so a failed query cannot leave the button locked.
            _ucitavaDug = true;
            try
            {
                var (iznos, opisKonta, komentar) = await _repo.DajDugZaNapomenuAsync(kupac.Tip, kupac.Sifra);
                // Amounts at or below 0.005 count as no debt. For example, 0.004 stops here, while
                // 0.006 continues and is shown as 0.01 with two decimals.
                if (iznos <= 0.005)
                {
                    MessageBox.Show("Kupac nema pozitivan knjiženi dug. Napomena nije dodana.", "Finansijsko stanje");
                    return;
                }

                // The amount is formatted with two decimals and the bs-Latn-BA separators,
                // whatever the thread's current culture is.
                var ci = System.Globalization.CultureInfo.GetCultureInfo("bs-Latn-BA");
                var iznosTekst = iznos.ToString("N2", ci);
                var blok = $"{opisKonta} {iznosTekst} KM. {komentar}";
                // The duplicate check compares the whole block ordinally. If the amount or the
                // comment has changed since the last addition, the new block differs and is
                // appended again.
                if (txtNapomenaSadrzaj.Text.Contains(blok, StringComparison.Ordinal))
                {
                    MessageBox.Show("Ova napomena o dugu već je dodana.");
                    return;
                }

                var odg = MessageBox.Show(this,
                    $"Kupac: {kupac.Naziv}\nKnjiženi saldo: {iznosTekst} KM\n\n{blok}\n\n" +
                    "Dodati uz postojeću napomenu?\n" +
                    "Saldo je iz Glavne knjige; neknjiženi račun nije uključen. To nije obračun samo dospjelih obaveza.",
                    "Dodaj napomenu o dugu", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (odg != MessageBoxResult.Yes) return;

                // An empty or whitespace-only note is replaced by the block. Otherwise trailing
                // whitespace is trimmed and the block goes on a new line, so repeated additions do
                // not pile up blank lines.
                txtNapomenaSadrzaj.Text = string.IsNullOrWhiteSpace(txtNapomenaSadrzaj.Text)
                    ? blok
                    : txtNapomenaSadrzaj.Text.TrimEnd() + Environment.NewLine + blok;
                txtNapomenaSadrzaj.CaretIndex = txtNapomenaSadrzaj.Text.Length;
                _snimljen = false;
            }
            catch (Exception ex)
            {
                // Any failure in the lookup lands here, and the note text is still untouched.
                MessageBox.Show(this, "Dug nije učitan; postojeća napomena ostaje sačuvana.\n" + ex.Message,
                    "Finansijsko stanje", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _ucitavaDug = false;
            }
        }

        /// <summary>
        /// Picking a template replaces the whole note text rather than appending to it. The
        /// selection is then cleared so the same template can be picked again. The resulting
        /// SelectionChanged with a null item fails the pattern check, so it does not loop.
        /// </summary>
        private void Napomena_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbNapomena.SelectedItem is NapomenaPredlozak p)
            {
                txtNapomenaSadrzaj.Text = p.Tekst;
                txtNapomenaSadrzaj.CaretIndex = txtNapomenaSadrzaj.Text.Length;
                cmbNapomena.SelectedItem = null;
                cmbNapomena.Text = "";
            }
        }

        /// <summary>
        /// Saves the current note text as a named template through DlgNapomenaEdit. It then reloads
        /// the template list and puts the text as edited in the dialog back into the note box.
        /// </summary>
        private async void DodajNapomenu_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is both the emptiness check and the text handed to the dialog.
            var tekst = txtNapomenaSadrzaj.Text.Trim();
            if (string.IsNullOrWhiteSpace(tekst))
            {
                MessageBox.Show("Upiši sadržaj napomene.", "Napomena");
                return;
            }

            var dlg = new Views.DlgNapomenaEdit(tekst) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Save first, then reload, so the reloaded list already contains the new template.
                await _repo.DodajNapomenuAsync(dlg.Naziv, dlg.Tekst);
                await UcitajNapomeneAsync(null);
                // Written after the reload so the note box ends up holding the dialog's edited
                // text.
                txtNapomenaSadrzaj.Text = dlg.Tekst;
                cmbNapomena.Text = "";
                txtStatus.Text = "Napomena '" + dlg.Naziv + "' je sačuvana.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Napomena", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Lists type-21 preparation documents for the current object, filtered by the selected
        /// supplier if there is one. It loads the one the user picks and replaces `_dok`'s items
        /// with its items. It also copies the supplier, invoice number, invoice date and, if the
        /// note is empty, the note. Every failure, including a vanished source, is shown as an
        /// error.
        /// </summary>
        private async System.Threading.Tasks.Task PreuzmiPripremuKalkulacijeAsync()
        {
            try
            {
                var dobavljac = cmbKomitent.SelectedItem as Komitent;
                // With no supplier selected, both supplier arguments are null; the message below
                // words the empty result differently for that case.
                var liste = await _repo.DajPripremeKalkulacijeAsync(_dok.TipObj, _dok.SifObj, dobavljac?.Tip, dobavljac?.Sifra);
                if (liste.Count == 0)
                {
                    MessageBox.Show(dobavljac == null
                        ? "Nema priprema KCM/KCV (TIP 21) za ovaj objekat."
                        : "Nema priprema KCM/KCV za odabranog dobavljača.", "Priprema kalkulacije", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // TipObj "M" gives KCM and any other value gives KCV. The result is used only in
                // dialog captions.
                var tipKalkulacije = _dok.TipObj == "M" ? "KCM" : "KCV";
                var dlg = new Views.DlgPredracuniKomitenta(liste,
                    dobavljac == null ? "Sve pripreme za objekat" : $"Dobavljač: {dobavljac.Sifra} - {dobavljac.Naziv}",
                    $"Pripreme {tipKalkulacije} — TIP 21",
                    "Odaberi pripremu i pritisni Enter ili Preuzmi. Stavke, dobavljač i osnovni podaci prenose se u kalkulaciju; priprema ostaje nepromijenjena.")
                { Owner = this, Title = "Preuzmi pripremu " + tipKalkulacije };
                if (dlg.ShowDialog() != true || dlg.OdabraniPredracun == null) return;
                var odabrani = dlg.OdabraniPredracun;

                // Confirmation is asked only when the document already has items, because they are
                // about to be discarded.
                if (_dok.Stavke.Count > 0)
                {
                    var odg = MessageBox.Show("Dokument već ima stavke. Preuzimanjem pripreme postojeće stavke će biti zamijenjene. Nastaviti?",
                        "Preuzmi pripremu", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (odg != MessageBoxResult.Yes) return;
                }

                // Builds the source key from the chosen entry with TipDok 21. UcitajDokumentAsync
                // fills it in place, and a false result becomes an exception handled by the catch
                // below.
                var izvor = new RobniDokument { TipObj = odabrani.TipObj, SifObj = odabrani.SifObj, TipDok = 21, BrDok = odabrani.BrDok };
                if (!await _repo.UcitajDokumentAsync(izvor)) throw new InvalidOperationException("Priprema kalkulacije više nije pronađena.");

                // The loaded source's own item objects are moved into `_dok` and renumbered from
                // 1; they are not copied.
                _dok.Stavke.Clear();
                int rbr = 0;
                foreach (var s in izvor.Stavke) { s.Rbr = ++rbr; _dok.Stavke.Add(s); }

                // The supplier is applied only for a positive KomitId. The combo selects the list
                // element matching Tip and Sifra, so an existing entry is reused rather than
                // duplicated. Items.Refresh makes the combo see a newly added entry.
                if (izvor.KomitId > 0)
                {
                    var dob = await _repo.DajKomitentaDetaljnoAsync(izvor.TipKom, izvor.KomitId);
                    if (dob != null)
                    {
                        if (!_komitenti.Any(x => x.Tip == dob.Tip && x.Sifra == dob.Sifra)) _komitenti.Add(dob);
                        cmbKomitent.Items.Refresh();
                        cmbKomitent.SelectedItem = _komitenti.FirstOrDefault(x => x.Tip == dob.Tip && x.Sifra == dob.Sifra);
                    }
                }
                // Invoice number and date are overwritten unconditionally, unlike the note, which
                // is filled only when empty.
                txtBrFak.Text = izvor.BrFak;
                dpFaktura.SelectedDate = izvor.FakDat;
                if (string.IsNullOrWhiteSpace(txtNapomenaSadrzaj.Text) && !string.IsNullOrWhiteSpace(izvor.Napomena))
                    txtNapomenaSadrzaj.Text = izvor.Napomena;
                // The marker uses the current document's TipObj and SifObj. For example, TipObj
                // "M", SifObj 3 and BrDok 45 give "Preuzeto iz pripreme M3/21-45".
                var oznaka = $"Preuzeto iz pripreme {_dok.TipObj}{_dok.SifObj}/21-{odabrani.BrDok}";
                // Appended after any existing description with a " | " separator.
                txtOpis.Text = string.IsNullOrWhiteSpace(txtOpis.Text) ? oznaka : txtOpis.Text + " | " + oznaka;
                _snimljen = false;
                // The grid is refreshed because the collection's contents were replaced;
                // Recalc(true) then runs over the new items.
                grid.Items.Refresh();
                Recalc(true);
                txtStatus.Text = $"Preuzeta priprema TIP 21, dokument {odabrani.BrDok}: {_dok.Stavke.Count} stavki. Provjeri cijene pa Snimi/Knjiži.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Preuzimanje pripreme KCM/KCV", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Dispatches on TipDok: 5 imports from production, 1 takes a calculation preparation, 101
        /// takes a customer's pro-forma, and any other type does nothing.
        /// </summary>
        private async void PreuzmiPredracun_Click(object sender, RoutedEventArgs e)
        {
            if (_dok.TipDok == 5)
            {
                await PreuzmiIzProizvodnjeAsync();
                return;
            }

            if (_dok.TipDok == 1)
            {
                await PreuzmiPripremuKalkulacijeAsync();
                return;
            }

            if (_dok.TipDok != 101) return;

            var kom = cmbKomitent.SelectedItem as Komitent;
            if (kom == null)
            {
                MessageBox.Show("Prvo odaberi komitenta.", "Predračun", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Lists pro-formas in the current object for the selected customer only.
                var lista = await _repo.DajPredracuneKomitentaAsync(_dok.TipObj, _dok.SifObj, kom.Tip, kom.Sifra);
                if (lista.Count == 0)
                {
                    MessageBox.Show("Za odabranog komitenta nema predračuna u ovom objektu.", "Predračun", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dlg = new Views.DlgPredracuniKomitenta(lista, $"{kom.Sifra} - {kom.Naziv}", null, null) { Owner = this };
                if (dlg.ShowDialog() != true || dlg.OdabraniPredracun == null) return;
                var odabrani = dlg.OdabraniPredracun;

                if (_dok.Stavke.Count > 0)
                {
                    var odg = MessageBox.Show("Račun već ima stavke. Preuzimanjem predračuna postojeće stavke će biti zamijenjene. Nastaviti?",
                        "Preuzmi predračun", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (odg != MessageBoxResult.Yes) return;
                }

                // The chosen pro-forma is loaded as TipDok 102. A missing document gives a warning
                // and returns, instead of throwing as the preparation path does.
                var izvor = new RobniDokument { TipObj = odabrani.TipObj, SifObj = odabrani.SifObj, TipDok = 102, BrDok = odabrani.BrDok };
                if (!await _repo.UcitajDokumentAsync(izvor))
                {
                    MessageBox.Show("Predračun više nije pronađen.", "Predračun", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _dok.Stavke.Clear();
                int rbr = 0;
                // Each source item is copied field by field into a new RobnaStavka numbered from
                // 1. Fields not listed keep the new object's defaults.
                foreach (var s in izvor.Stavke)
                {
                    _dok.Stavke.Add(new RobnaStavka
                    {
                        Rbr = ++rbr,
                        SifRob = s.SifRob,
                        BarKod = s.BarKod,
                        NazivRobe = s.NazivRobe,
                        Jmj = s.Jmj,
                        Kolicina = s.Kolicina,
                        Fc = s.Fc,
                        ZavisniTrosak = s.ZavisniTrosak,
                        Nc = s.Nc,
                        Ruc = s.Ruc,
                        Cijena = s.Cijena,
                        DuzCijena = s.DuzCijena,
                        Rabat = s.Rabat,
                        PdvProc = s.PdvProc
                    });
                }

                // The payment term is copied only when I(txtRok) gives 0 and the source has a
                // positive term, so a term the user already entered is kept.
                if (I(txtRok) == 0 && izvor.RokPl > 0) txtRok.Text = izvor.RokPl.ToString();
                if (string.IsNullOrWhiteSpace(txtNapomenaSadrzaj.Text) && !string.IsNullOrWhiteSpace(izvor.Napomena))
                    txtNapomenaSadrzaj.Text = izvor.Napomena;
                var oznaka = "Preuzeto iz predračuna " + odabrani.Broj;
                txtOpis.Text = string.IsNullOrWhiteSpace(txtOpis.Text) ? oznaka : txtOpis.Text + " | " + oznaka;
                _snimljen = false;
                Recalc(true);
                txtStatus.Text = $"Preuzet predračun {odabrani.Broj}: {_dok.Stavke.Count} stavki.";
                // Focus moves to the quick search, ready for the next article entry.
                txtBrzaPretraga.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Preuzimanje predračuna", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cancels any pending quick search, closes the popup and drops the result list so stale
        /// results cannot be chosen.
        /// </summary>
        private void ZatvoriBrzuPretragu()
        {
            _brzaRobaCts?.Cancel();
            popupBrzaPretraga.IsOpen = false;
            lstBrzaRezultati.ItemsSource = null;
        }

        private void BrzaPretraga_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            => ZatvoriBrzuPretragu();

        /// <summary>
        /// Runs a delayed quick search on each text change. Text set by IzaberiIzBrzePretrage is
        /// ignored through `_brzaPretragaPopunjava`, and changes before the window has loaded are
        /// ignored too.
        /// </summary>
        private async void BrzaPretraga_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_brzaPretragaPopunjava || !IsLoaded) return;
            var q = txtBrzaPretraga.Text.Trim();
            // Closing first cancels the previous keystroke's search, so each keystroke replaces
            // the one before it.
            ZatvoriBrzuPretragu();
            if (q.Length == 0 || !txtBrzaPretraga.IsKeyboardFocusWithin) return;

            // The new source is stored in the field so a later keystroke or selection can cancel
            // it. The local copy lets this call test its own token rather than whichever one is
            // current.
            var cts = _brzaRobaCts = new System.Threading.CancellationTokenSource();
            txtBrzaPoruka.Text = "Tražim artikle…";
            txtBrzaPoruka.Visibility = Visibility.Visible;
            popupBrzaPretraga.IsOpen = true;
            try
            {
                // A 100 ms wait; another keystroke within it cancels the token, and the resulting
                // OperationCanceledException is swallowed below.
                await System.Threading.Tasks.Task.Delay(100, cts.Token);
                // The query takes no token, so staleness is checked after it returns.
                var rezultati = await _repo.DajBrzuPretraguRobeAsync(_dok.TipObj, _dok.SifObj, _proizvodZaDokument, q, 30);
                // Discards results when cancelled, when the box text no longer equals the query,
                // or when the box has lost focus.
                if (cts.IsCancellationRequested || txtBrzaPretraga.Text.Trim() != q || !txtBrzaPretraga.IsKeyboardFocusWithin) return;
                // New results are merged into `_robe` by SifRob, so lookups over `_robe`, such as
                // the barcode search, can find them.
                foreach (var r in rezultati)
                    if (!_robe.Any(x => x.SifRob == r.SifRob)) _robe.Add(r);

                lstBrzaRezultati.ItemsSource = rezultati;
                lstBrzaRezultati.SelectedIndex = rezultati.Count > 0 ? 0 : -1;
                txtBrzaPoruka.Text = "Nema artikala za unesenu šifru, barkod ili naziv.";
                // The "no articles" message is always set but shown only for zero results.
                txtBrzaPoruka.Visibility = rezultati.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                popupBrzaPretraga.IsOpen = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Errors that arrive after cancellation belong to a superseded search and are
                // ignored.
                if (cts.IsCancellationRequested) return;
                txtBrzaPoruka.Text = "Pretraga nije uspjela. Pokušaj ponovo ili otvori detaljnu pretragu.";
                txtBrzaPoruka.Visibility = Visibility.Visible;
                txtStatus.Text = "Greška pretrage artikala: " + ex.Message;
            }
        }

        private void BrzaPretraga_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape and Tab both close the popup. Only Escape is marked handled, so Tab still
            // moves focus.
            if (e.Key == Key.Escape || e.Key == Key.Tab)
            {
                ZatvoriBrzuPretragu();
                e.Handled = e.Key == Key.Escape;
                return;
            }
            // Arrow keys move the highlight within the list bounds. From no selection (-1), Down
            // goes to 0 and Up gives Math.Max(0, -2) = 0.
            if ((e.Key == Key.Down || e.Key == Key.Up) && lstBrzaRezultati.Items.Count > 0)
            {
                int i = lstBrzaRezultati.SelectedIndex;
                lstBrzaRezultati.SelectedIndex = e.Key == Key.Down ? Math.Min(lstBrzaRezultati.Items.Count - 1, i + 1) : Math.Max(0, i - 1);
                lstBrzaRezultati.ScrollIntoView(lstBrzaRezultati.SelectedItem);
                e.Handled = true;
                return;
            }
            // Enter takes the highlighted result if there is one; otherwise it falls back to the
            // button handler's immediate search.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (lstBrzaRezultati.SelectedItem is Roba r) IzaberiIzBrzePretrage(r);
                else BrzaPretraga_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Handled on preview so that pressing on a result chooses it at once. Presses with no
        /// ListBoxItem ancestor fall through to normal handling.
        /// </summary>
        private void BrzaRezultati_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext is not Roba r) return;
            e.Handled = true;
            IzaberiIzBrzePretrage(r);
        }

        private void BrzaRezultati_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape inside the list closes the popup and returns focus to the box but keeps the
            // results, unlike ZatvoriBrzuPretragu.
            if (e.Key == Key.Escape)
            {
                popupBrzaPretraga.IsOpen = false;
                txtBrzaPretraga.Focus();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter && lstBrzaRezultati.SelectedItem is Roba r)
            {
                e.Handled = true;
                IzaberiIzBrzePretrage(r);
            }
        }

        private void BrzaRezultati_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstBrzaRezultati.SelectedItem is Roba r) IzaberiIzBrzePretrage(r);
        }

        /// <summary>
        /// Finalises a quick-search choice: cancels and clears the search, shows the choice in the
        /// box, fills the article fields and moves to quantity entry.
        /// </summary>
        private void IzaberiIzBrzePretrage(Roba r)
        {
            _brzaRobaCts?.Cancel();
            lstBrzaRezultati.ItemsSource = null;
            popupBrzaPretraga.IsOpen = false;
            // The flag makes BrzaPretraga_TextChanged ignore this assignment, and the finally
            // block clears it even if setting Text throws.
            _brzaPretragaPopunjava = true;
            // For example, SifRob 123 and Naziv "Mlijeko" give "123 — Mlijeko".
            try { txtBrzaPretraga.Text = $"{r.SifRob} — {r.Naziv}"; }
            finally { _brzaPretragaPopunjava = false; }

            PopuniRoba(r);
            txtKolicina.Focus();
            txtKolicina.SelectAll();
        }

        /// <summary>
        /// An empty box opens the detailed search dialog. An open popup with a highlighted result
        /// chooses that result. Otherwise it searches immediately with no delay and takes the first
        /// result.
        /// </summary>
        private async void BrzaPretraga_Click(object sender, RoutedEventArgs e)
        {
            var q = txtBrzaPretraga.Text.Trim();
            if (string.IsNullOrWhiteSpace(q)) { TraziRobu_Click(sender, e); return; }
            if (popupBrzaPretraga.IsOpen && lstBrzaRezultati.SelectedItem is Roba odabrano)
            {
                IzaberiIzBrzePretrage(odabrano);
                return;
            }

            // Cancels any pending delayed search so it cannot overwrite this result.
            _brzaRobaCts?.Cancel();
            var cts = _brzaRobaCts = new System.Threading.CancellationTokenSource();
            try
            {
                var rezultati = await _repo.DajBrzuPretraguRobeAsync(_dok.TipObj, _dok.SifObj, _proizvodZaDokument, q, 30);
                if (cts.IsCancellationRequested || txtBrzaPretraga.Text.Trim() != q || !txtBrzaPretraga.IsKeyboardFocusWithin) return;
                var r = rezultati.FirstOrDefault();
                if (r == null)
                {
                    txtStatus.Text = "Nema artikla za unesenu šifru, barkod ili naziv.";
                    return;
                }
                // Adds an article not yet in `_robe` and refreshes cmbRoba so that combo shows it.
                if (!_robe.Any(x => x.SifRob == r.SifRob))
                {
                    _robe.Add(r);
                    cmbRoba.Items.Refresh();
                }
                IzaberiIzBrzePretrage(r);
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Greška pretrage artikala: " + ex.Message;
            }
        }

        /// <summary>
        /// Opens the detailed search dialog. If an article with the same SifRob is already in
        /// `_robe`, that instance is passed to PopuniRoba instead of the dialog's copy.
        /// </summary>
        private void TraziRobu_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Views.DlgTraziRobu(_repo, _dok.TipObj, _dok.SifObj, _proizvodZaDokument) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.OdabranaRoba != null)
            {
                var r = dlg.OdabranaRoba;
                var postoji = _robe.FirstOrDefault(x => x.SifRob == r.SifRob);
                if (postoji == null)
                {
                    _robe.Add(r);
                    cmbRoba.Items.Refresh();
                    postoji = r;
                }
                PopuniRoba(postoji);
                txtKolicina.Focus();
                txtKolicina.SelectAll();
            }
        }

        /// <summary>
        /// Loads customers on first opening only, when the list holds at most one entry. It is
        /// skipped while a refresh is in progress or when TipKom is "-".
        /// </summary>
        private async void Komitent_DropDownOpened(object sender, EventArgs e)
        {
            if (_refreshKomitentSearch || _dok.TipKom == "-" || _komitenti.Count > 1) return;

            // With a customer selected, the search text is empty and the selection is kept.
            // Otherwise the typed text is searched.
            var text = cmbKomitent.SelectedItem is Komitent ? "" : cmbKomitent.Text;
            await PretraziKomitenteAsync(text, delay: false, selected: cmbKomitent.SelectedItem as Komitent);
        }

        private async void Komitent_KeyUp(object sender, KeyEventArgs e)
        {
            // Escape cancels a pending customer search and closes the dropdown.
            if (e.Key == Key.Escape) { _komitentSearchCts?.Cancel(); cmbKomitent.IsDropDownOpen = false; return; }
            // Navigation and confirmation keys start no search; every other key starts a delayed
            // search.
            if (_refreshKomitentSearch || _dok.TipKom == "-" || e.Key is Key.Up or Key.Down or Key.Tab or Key.Escape or Key.Enter) return;
            await PretraziKomitenteAsync(cmbKomitent.Text, delay: true);
        }

        /// <summary>
        /// Cancels the previous customer search, optionally waits 180 ms, and fetches up to 80
        /// matches. It swaps them in as the combo's source, keeps `selected` selected, and opens
        /// the dropdown when there are results.
        /// </summary>
        private async Task PretraziKomitenteAsync(string text, bool delay, Komitent? selected = null)
        {
            _komitentSearchCts?.Cancel();
            var cts = _komitentSearchCts = new System.Threading.CancellationTokenSource();
            try
            {
                if (delay) await Task.Delay(180, cts.Token);
                var rezultati = await _repo.DajTrazeneKomitenteAsync(_dok.TipKom, text.Trim(), 80);
                if (cts.IsCancellationRequested) return;
                // Puts `selected` first if the query did not return it, so the First call below
                // always finds a match.
                if (selected != null && !rezultati.Any(x => x.Tip == selected.Tip && x.Sifra == selected.Sifra)) rezultati.Insert(0, selected);
                // While set, both handlers above return early, so the ItemsSource swap cannot
                // start another search.
                _refreshKomitentSearch = true;
                try
                {
                    _komitenti = rezultati;
                    cmbKomitent.ItemsSource = _komitenti;
                    if (selected != null) cmbKomitent.SelectedItem = rezultati.First(x => x.Tip == selected.Tip && x.Sifra == selected.Sifra);
                    else cmbKomitent.Text = text;
                }
                finally { _refreshKomitentSearch = false; }
                // The dropdown opens only when there is something to show.
                cmbKomitent.IsDropDownOpen = rezultati.Count > 0;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (cts.IsCancellationRequested) return;
                txtStatus.Text = "Greška pretrage komitenata: " + ex.Message;
            }
        }

        /// <summary>
        /// Walks up from d until it reaches a T or runs out, returning null if no ancestor is a T.
        /// It uses the visual tree for Visual and Visual3D and the logical tree otherwise, so
        /// elements such as text runs still have a parent. A d that is already a T is returned as
        /// is.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d != null && d is not T)
                d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as T;
        }

        private void TraziKomitenta_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when TipKom is "-", matching the other customer handlers.
            if (_dok.TipKom == "-") return;
            var dlg = new Views.DlgTraziKomitenta(_repo, _dok.TipKom) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.OdabraniKomitent != null)
            {
                var k = dlg.OdabraniKomitent;
                // Removes any entry with the same Tip and Sifra before adding the dialog's
                // customer. The list then holds that customer exactly once, and SelectedItem
                // refers to a list element.
                _komitenti.RemoveAll(x => x.Tip == k.Tip && x.Sifra == k.Sifra);
                _komitenti.Add(k);
                cmbKomitent.Items.Refresh();
                cmbKomitent.SelectedItem = k;
            }
        }

        /// <summary>
        /// On Enter, looks up the barcode only among the articles already in `_robe`, comparing
        /// trimmed values case-insensitively. When nothing matches, it shows a message and then the
        /// detailed search dialog.
        /// </summary>
        private void BarKod_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var kod = txtBarKod.Text.Trim();
            var r = _robe.FirstOrDefault(x =>
                string.Equals(x.BarKod?.Trim(), kod, StringComparison.OrdinalIgnoreCase));
            if (r != null)
            {
                PopuniRoba(r);
                txtKolicina.Focus();
                txtKolicina.SelectAll();
            }
            else
            {
                MessageBox.Show("Barkod '" + kod + "' nije pronađen. Otvaram pretragu robe.", "Roba", MessageBoxButton.OK, MessageBoxImage.Information);
                TraziRobu_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// A double-click on an item starts cell editing when grid entry is active and the current
        /// column is editable. Otherwise it opens the article card.
        /// </summary>
        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uvijek prvo provjeri da li je kliknuta stavka.
            if (grid.SelectedItem is not RobnaStavka) return;

            if (_gridUnosAktivan)
            {
                if (grid.CurrentCell.Column != null && !grid.CurrentCell.Column.IsReadOnly)
                    grid.BeginEdit();
                return;
            }

            KarticaArtikla_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// Asks the repository for the number before the current BrDok within the same object and
        /// document type. If there is one, it loads it with UcitajBrojAsync; if not, it says so.
        /// </summary>
        private async void Prev_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var prethodni = await _repo.DajPrethodniBrojAsync(_dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok);

                if (!prethodni.HasValue)
                {
                    MessageBox.Show("Nema prethodnog dokumenta.");
                    return;
                }

                await UcitajBrojAsync(prethodni.Value, true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Prethodni dokument",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Mirrors Prev_Click but asks for the next number instead.
        /// </summary>
        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sljedeci = await _repo.DajSljedeciBrojAsync(_dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok);

                if (!sljedeci.HasValue)
                {
                    MessageBox.Show("Nema sljedećeg dokumenta.");
                    return;
                }

                await UcitajBrojAsync(sljedeci.Value, true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Sljedeći dokument",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
