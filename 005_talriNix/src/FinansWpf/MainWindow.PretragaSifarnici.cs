/*
 * Event handlers of the main window that fill the current document `_dok` and manage the lists
 * that back its pickers. They cover taking line items over from another stored document, a
 * debounced quick search of goods, picking goods by code, barcode or dialog, a debounced party
 * search, stepping between document numbers, creating and editing goods and parties, and several
 * menu actions. Each goods-selection path ends in `IzaberiIzBrzePretrage` or `PopuniRoba`,
 * followed by focusing the quantity box. The cached lists `_robe` and `_komitenti` are changed
 * here, and each change is followed by `Items.Refresh` on the matching combo box. The cancellation
 * sources and the `_brzaPretragaPopunjava` flag are shared between the search handlers.
 */
using FinansWpf.Services;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Views;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FinansWpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Dispatches on `_dok.TipDok`. For type 101 it lets the user pick one of the selected
        /// party's entries, loads that document and replaces the current items with copies of its
        /// items.
        /// </summary>
        private async void PreuzmiPredracun_Click(object sender, RoutedEventArgs e)
        {
            // Types 5 and 1 hand off to their own import routines and return. Any type other than
            // 5, 1 or 101 does nothing, so the code from the party check on runs only for 101.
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

            if (_dok.TipDok != 101)
                return;

            if (cmbKomitent.SelectedItem is not Komitent odabrani)
            {
                MessageBox.Show("Prvo odaberi komitenta.", "Predračun", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The list is scoped to the current document's object (`TipObj`, `SifObj`) and to
                // the party's `Tip` and `Sifra`. An empty list ends with an information message.
                var lista = await _repo.DajPredracuneKomitentaAsync(_dok.TipObj, _dok.SifObj, odabrani.Tip, odabrani.Sifra);
                if (lista.Count == 0)
                {
                    MessageBox.Show("Za odabranog komitenta nema predračuna u ovom objektu.", "Predračun", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dlg = new Views.DlgPredracuniKomitenta(lista, $"{odabrani.Sifra} - {odabrani.Naziv}") { Owner = this };
                // A cancelled dialog or a dialog without a selection returns before anything has
                // changed.
                if (dlg.ShowDialog() != true || dlg.OdabraniPredracun is not PredracunInfo p)
                    return;

                // Confirmation is asked only when the document already has items. Any answer other
                // than Yes leaves them untouched.
                if (_dok.Stavke.Count > 0)
                {
                    var odg = MessageBox.Show(
                        "Račun već ima stavke. Preuzimanjem predračuna postojeće stavke će biti zamijenjene. Nastaviti?",
                        "Preuzmi predračun",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (odg != MessageBoxResult.Yes)
                        return;
                }

                // Only the key is set here: object and number come from the picked entry, and the
                // type is fixed to 102. `UcitajDokumentAsync` fills the rest and returns false
                // when no such document exists.
                var izvor = new RobniDokument
                {
                    TipObj = p.TipObj,
                    SifObj = p.SifObj,
                    TipDok = 102,
                    BrDok = p.BrDok
                };

                if (!await _repo.UcitajDokumentAsync(izvor))
                {
                    MessageBox.Show("Predračun više nije pronađen.", "Predračun", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Items are cleared only after the source loaded successfully. Each source item is
                // copied field by field into a new `RobnaStavka`. `Rbr` is renumbered from 1
                // rather than copied, so three source items become 1, 2, 3 whatever their own
                // numbers were.
                _dok.Stavke.Clear();
                int rb = 0;
                foreach (var s in izvor.Stavke)
                {
                    _dok.Stavke.Add(new RobnaStavka
                    {
                        Rbr = ++rb,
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

                // The payment term is taken over only when `I(txtRok)` gives 0 and the source
                // `RokPl` is positive, so a term already entered is kept.
                if (I(txtRok) == 0 && izvor.RokPl > 0)
                    txtRok.Text = izvor.RokPl.ToString();

                // The note is copied only into an empty note box, so text the user wrote is not
                // overwritten.
                if (string.IsNullOrWhiteSpace(txtNapomenaSadrzaj.Text) && !string.IsNullOrWhiteSpace(izvor.Napomena))
                    txtNapomenaSadrzaj.Text = izvor.Napomena;

                // The reference is appended rather than replacing the description. For example,
                // "Isporuka" becomes "Isporuka | Preuzeto iz predračuna " followed by `p.Broj`. An
                // empty description gets the reference alone.
                var referenca = "Preuzeto iz predračuna " + p.Broj;
                txtOpis.Text = string.IsNullOrWhiteSpace(txtOpis.Text)
                    ? referenca
                    : txtOpis.Text + " | " + referenca;

                // `_snimljen` is set false and `Recalc(true)` runs over the new items before the
                // status line reports their count.
                _snimljen = false;
                Recalc(true);
                txtStatus.Text = $"Preuzet predračun {p.Broj}: {_dok.Stavke.Count} stavki.";
                txtBrzaPretraga.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Preuzimanje predračuna", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Debounced search. Each change cancels the previous token, then waits 220 ms. If another
        /// keystroke arrives in that time, `Task.Delay` throws `OperationCanceledException`, which
        /// is swallowed. Typing "a" then "ab" quickly therefore queries the repository only for
        /// "ab".
        /// </summary>
        private async void BrzaPretraga_TextChanged(object sender, TextChangedEventArgs e)
        {
            // `_brzaPretragaPopunjava` is set while the code itself writes the box, so writing the
            // chosen item's text does not start a new search. Changes before the window is loaded
            // are ignored as well.
            if (_brzaPretragaPopunjava || !IsLoaded)
                return;

            var q = txtBrzaPretraga.Text.Trim();
            _brzaRobaCts?.Cancel();
            _brzaRobaCts = new System.Threading.CancellationTokenSource();
            var token = _brzaRobaCts.Token;

            // Clearing the box closes the popup and drops the old results. The new token is still
            // created, which cancels any search that is in flight.
            if (q.Length == 0)
            {
                popupBrzaPretraga.IsOpen = false;
                lstBrzaRezultati.ItemsSource = null;
                return;
            }

            try
            {
                await Task.Delay(220, token);
                // Results are limited to 30 and scoped by the document's object and
                // `_proizvodZaDokument`.
                var rezultati = await _repo.DajBrzuPretraguRobeAsync(
                    _dok.TipObj,
                    _dok.SifObj,
                    _proizvodZaDokument,
                    q,
                    30);
                // The token is not passed to the repository call, so a newer keystroke can only be
                // detected here. Stale results are discarded instead of overwriting newer ones.
                if (token.IsCancellationRequested)
                    return;

                // Found items are merged into `_robe` by `SifRob`, without duplicates, so later
                // lookups that search only `_robe` can find them.
                foreach (var r in rezultati)
                    if (_robe.All(x => x.SifRob != r.SifRob))
                        _robe.Add(r);

                cmbRoba.Items.Refresh();
                lstBrzaRezultati.ItemsSource = rezultati;
                if (rezultati.Count > 0)
                {
                    // The first result is preselected so that Enter picks it straight away.
                    lstBrzaRezultati.SelectedIndex = 0;
                    popupBrzaPretraga.IsOpen = true;
                }
                else
                {
                    popupBrzaPretraga.IsOpen = false;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other errors close the popup and show in the status line rather than in a
                // message box.
                popupBrzaPretraga.IsOpen = false;
                txtStatus.Text = "Greška pretrage artikala: " + ex.Message;
            }
        }

        /// <summary>
        /// While the popup is open and has results, Up and Down move focus into the list. Enter
        /// takes the selected item, and other keys stay unhandled so typing continues. When no
        /// popup is shown, Enter runs the same lookup as the search button.
        /// </summary>
        private void BrzaPretraga_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                popupBrzaPretraga.IsOpen = false;
                e.Handled = true;
                return;
            }

            if (popupBrzaPretraga.IsOpen && lstBrzaRezultati.Items.Count > 0)
            {
                if (e.Key == Key.Down || e.Key == Key.Up)
                {
                    // The first arrow press only moves focus into the list. It is marked handled
                    // so it does not also move the selection.
                    if (lstBrzaRezultati.SelectedIndex < 0)
                        lstBrzaRezultati.SelectedIndex = 0;
                    lstBrzaRezultati.ScrollIntoView(lstBrzaRezultati.SelectedItem);
                    // `ScrollIntoView` alone may leave the row without a container. `UpdateLayout`
                    // lets `ContainerFromIndex` return the `ListBoxItem` so that it can take
                    // keyboard focus.
                    lstBrzaRezultati.UpdateLayout();
                    lstBrzaRezultati.Focus();
                    if (lstBrzaRezultati.ItemContainerGenerator.ContainerFromIndex(lstBrzaRezultati.SelectedIndex) is ListBoxItem item)
                        item.Focus();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Enter && lstBrzaRezultati.SelectedItem is Roba odabrana)
                {
                    e.Handled = true;
                    IzaberiIzBrzePretrage(odabrana);
                }
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BrzaPretraga_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Escape returns focus to the search box so the user can keep typing. Enter takes the
        /// highlighted result.
        /// </summary>
        private void BrzaRezultati_KeyDown(object sender, KeyEventArgs e)
        {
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
            if (lstBrzaRezultati.SelectedItem is Roba r)
                IzaberiIzBrzePretrage(r);
        }

        /// <summary>
        /// Common end point of quick search: closes the popup and shows "code — name" in the box.
        /// The flag suppresses `TextChanged` during that write, and `finally` resets it even if
        /// setting the text throws. Then it fills the item and selects the quantity text so typing
        /// replaces it.
        /// </summary>
        private void IzaberiIzBrzePretrage(Roba r)
        {
            popupBrzaPretraga.IsOpen = false;
            _brzaPretragaPopunjava = true;
            try
            {
                txtBrzaPretraga.Text = $"{r.SifRob} — {r.Naziv}";
            }
            finally
            {
                _brzaPretragaPopunjava = false;
            }
            PopuniRoba(r);
            txtKolicina.Focus();
            txtKolicina.SelectAll();
        }


        /// <summary>
        /// An empty query opens the search dialog. An open popup with a selection takes that row.
        /// Otherwise `_robe` is searched locally and the dialog is the fallback when nothing
        /// matches.
        /// </summary>
        private void BrzaPretraga_Click(object sender, RoutedEventArgs e)
        {
            var q = txtBrzaPretraga.Text.Trim();
            if (string.IsNullOrWhiteSpace(q))
            {
                TraziRobu_Click(sender, e);
                return;
            }

            if (popupBrzaPretraga.IsOpen &&
                lstBrzaRezultati.SelectedItem is Roba izBrze)
            {
                IzaberiIzBrzePretrage(izBrze);
                return;
            }

            // `??` binds tighter than `?:`, so the barcode-then-name chain applies only to
            // non-numeric queries. "4000" is matched only as `SifRob` 4000. A 13-digit barcode
            // overflows `int`, so `TryParse` fails and it is matched as a barcode. Otherwise the
            // first name containing the query, ignoring case in the current culture, is taken.
            Roba? r = int.TryParse(q, out int sif)
                ? _robe.FirstOrDefault(x => x.SifRob == sif)
                : _robe.FirstOrDefault(x => string.Equals(x.BarKod?.Trim(), q, StringComparison.OrdinalIgnoreCase))
                  ?? _robe.FirstOrDefault(x => x.Naziv.Contains(q, StringComparison.CurrentCultureIgnoreCase));

            if (r == null)
            {
                TraziRobu_Click(sender, e);
                return;
            }

            IzaberiIzBrzePretrage(r);
        }

        /// <summary>
        /// Opens the repository search dialog for the document's object. When the chosen item
        /// already has an entry in `_robe` with the same `SifRob`, that instance is used instead,
        /// so the list holds one object per code.
        /// </summary>
        private void TraziRobu_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DlgTraziRobu(_repo, _dok.TipObj, _dok.SifObj, _proizvodZaDokument) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.OdabranaRoba != null)
            {
                var trazena = dlg.OdabranaRoba;
                var artikal = _robe.FirstOrDefault(x => x.SifRob == trazena.SifRob);
                if (artikal == null)
                {
                    _robe.Add(trazena);
                    cmbRoba.Items.Refresh();
                    artikal = trazena;
                }

                PopuniRoba(artikal);
                txtKolicina.Focus();
                txtKolicina.SelectAll();
            }
        }

        /// <summary>
        /// Loads the first 50 parties with an empty filter only while the list has at most one
        /// entry. A party type of "-" disables lookups, and errors are swallowed, leaving the list
        /// as it was.
        /// </summary>
        private async void Komitent_DropDownOpened(object sender, EventArgs e)
        {
            if (_dok.TipKom == "-")
                return;

            if (_komitenti.Count <= 1)
            {
                try
                {
                    _komitenti = await _repo.DajTrazeneKomitenteAsync(_dok.TipKom, "", 50);
                    cmbKomitent.ItemsSource = _komitenti;
                }
                catch { }
            }
        }

        private async void Komitent_KeyUp(object sender, KeyEventArgs e)
        {
            // Navigation and confirm keys are skipped so that moving through the open dropdown
            // does not start a new search.
            if (_dok.TipKom == "-" || e.Key is Key.Tab or Key.Enter or Key.Escape or Key.Up or Key.Down)
                return;

            var q = cmbKomitent.Text.Trim();
            _komitentSearchCts?.Cancel();
            // The local `cts` is kept so that the check after the await refers to this call's
            // source, even after a newer key press has replaced the field. The debounce is 180 ms,
            // and up to 80 results replace the list.
            var cts = _komitentSearchCts = new System.Threading.CancellationTokenSource();
            try
            {
                await Task.Delay(180, cts.Token);
                var rezultati = await _repo.DajTrazeneKomitenteAsync(_dok.TipKom, q, 80);
                if (cts.IsCancellationRequested) return;
                _komitenti = rezultati;
                cmbKomitent.ItemsSource = _komitenti;
                cmbKomitent.IsDropDownOpen = rezultati.Count > 0;
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// A party picked in the dialog is added only when no entry has the same `Tip` and `Sifra`.
        /// The selection is then set to the matching entry in the list, which may be an existing
        /// instance rather than the dialog's object.
        /// </summary>
        private void TraziKomitenta_Click(object sender, RoutedEventArgs e)
        {
            if (_dok.TipKom == "-")
                return;

            var dlg = new Views.DlgTraziKomitenta(_repo, _dok.TipKom) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.OdabraniKomitent != null)
            {
                var k = dlg.OdabraniKomitent;
                if (_komitenti.All(x => x.Tip != k.Tip || x.Sifra != k.Sifra))
                    _komitenti.Add(k);
                cmbKomitent.Items.Refresh();
                cmbKomitent.SelectedItem = _komitenti.FirstOrDefault(x => x.Tip == k.Tip && x.Sifra == k.Sifra);
            }
        }

        /// <summary>
        /// Handles only Enter. Matching uses the trimmed barcode, ignoring case, and searches only
        /// the cached `_robe`, not the repository. A miss shows a message and then opens the goods
        /// search dialog.
        /// </summary>
        private void BarKod_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            var kod = txtBarKod.Text.Trim();
            var r = _robe.FirstOrDefault(x => string.Equals(x.BarKod?.Trim(), kod, StringComparison.OrdinalIgnoreCase));
            if (r != null)
            {
                PopuniRoba(r);
                txtKolicina.Focus();
                txtKolicina.SelectAll();
            }
            else
            {
                MessageBox.Show($"Barkod '{kod}' nije pronađen. Otvaram pretragu robe.", "Roba", MessageBoxButton.OK, MessageBoxImage.Information);
                TraziRobu_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Opens the item card only when a row is actually selected, so double-clicking empty grid
        /// space does nothing.
        /// </summary>
        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (grid.SelectedItem is not RobnaStavka)
                return;

            KarticaArtikla_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// The repository returns the nearest number before the current `BrDok` within the same
        /// object and type, or null when there is none. Both neighbours are loaded through
        /// `UcitajBrojAsync` with `true`.
        /// </summary>
        private async void Prev_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var broj = await _repo.DajPrethodniBrojAsync(_dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok);
                if (broj.HasValue) await UcitajBrojAsync(broj.Value, true);
                else MessageBox.Show("Nema prethodnog dokumenta.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Prethodni dokument", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var broj = await _repo.DajSljedeciBrojAsync(_dok.TipObj, _dok.SifObj, _dok.TipDok, _dok.BrDok);
                if (broj.HasValue) await UcitajBrojAsync(broj.Value, true);
                else MessageBox.Show("Nema sljedećeg dokumenta.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Sljedeći dokument", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The dialog starts with the current number. Cancelling returns before any load is
        /// attempted.
        /// </summary>
        private async void IdiNa_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DlgBrojDokumenta(_dok.BrDok) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            try
            {
                await UcitajBrojAsync(dlg.Broj, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Učitavanje dokumenta", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// At least one tariff is required: the thrown exception is shown by the handler's own
        /// catch. The new code is taken before the dialog, and the dialog defaults to the first
        /// tariff. Cancelling discards the object without saving it.
        /// </summary>
        private async void NoviArtikal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var tarife = await _repo.DajTarifeAsync();
                if (tarife.Count == 0) throw new InvalidOperationException("Nema definisanih tarifa.");
                int sifra = await _repo.DajNovuSifruRobeAsync();
                var roba = new Roba { SifRob = sifra, Jmj = "kom" };
                var asort = await _repo.DajAsortimaneAsync();
                var dlg = new DlgRobaEdit(roba, tarife, asort, _repo, tarife[0].SifTar, 0, 1, 0, "", 0, false) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                // The object passed to the dialog is saved with the tariff, quantities, category
                // and product flag read back from the dialog. `true` marks the item as new. The
                // cache entry is then replaced by code.
                await _repo.SnimiRobuAsync(roba, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, true);
                _robe.RemoveAll(x => x.SifRob == roba.SifRob);
                _robe.Add(roba);
                cmbRoba.Items.Refresh();
                PopuniRoba(roba);
                txtStatus.Text = $"Novi artikal {roba.SifRob} - {roba.Naziv} je snimljen.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Novi artikal", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void IzmijeniArtikal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cmbRoba.SelectedItem is not Roba odabrana)
                {
                    MessageBox.Show("Prvo odaberi artikal.");
                    return;
                }

                var tarife  = await _repo.DajTarifeAsync();
                var detalji = await _repo.DajDetaljeRobeAsync(odabrana.SifRob);

                // The dialog edits a copy, so cancelling leaves the cached item as it was. Only
                // these seven properties are carried over; on success the copy replaces the cached
                // entry with the same `SifRob`.
                var kopija = new Roba
                {
                    SifRob   = odabrana.SifRob,
                    BarKod   = odabrana.BarKod,
                    Naziv    = odabrana.Naziv,
                    Jmj      = odabrana.Jmj,
                    Nc       = odabrana.Nc,
                    Tarifa   = odabrana.Tarifa,
                    PdvProc  = odabrana.PdvProc
                };
                var asort = await _repo.DajAsortimaneAsync();
                var dlg = new DlgRobaEdit(kopija, tarife, asort, _repo, detalji.TarId, detalji.MinKol, detalji.Pak, detalji.KatId, detalji.KatNaz, detalji.KatRab, detalji.Proizvod) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                await _repo.SnimiRobuAsync(kopija, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, false);
                _robe.RemoveAll(x => x.SifRob == kopija.SifRob);
                _robe.Add(kopija);
                cmbRoba.Items.Refresh();
                PopuniRoba(kopija);
                txtStatus.Text = $"Artikal {kopija.SifRob} je izmijenjen.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Izmjena artikla", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MeniArtikli_Click(object sender, RoutedEventArgs e) => TraziRobu_Click(sender, e);

        /// <summary>
        /// A party type of "-" falls back to "K". The new code is fetched before the dialog. After
        /// saving, `OsigurajDefaultVoziloAsync` runs for the party and any cached entry with the
        /// same key is replaced.
        /// </summary>
        private async void NoviKomitent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var tip = _dok.TipKom == "-" ? "K" : _dok.TipKom;
                var komitent = new Komitent { Tip = tip };
                int sifra = await _repo.DajNovuSifruKomitentaAsync(tip);
                komitent.Sifra = sifra;
                var dlg = new DlgKomitentEdit(_repo, komitent, true) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                await _repo.SnimiKomitentaAsync(komitent, true);
                await _repo.OsigurajDefaultVoziloAsync(komitent.Tip, komitent.Sifra);
                _komitenti.RemoveAll(x => x.Tip == komitent.Tip && x.Sifra == komitent.Sifra);
                _komitenti.Add(komitent);
                cmbKomitent.Items.Refresh();
                cmbKomitent.SelectedItem = komitent;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Novi komitent", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void IzmijeniKomitent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cmbKomitent.SelectedItem is not Komitent odabrani)
                {
                    MessageBox.Show("Odaberi komitenta.");
                    return;
                }
                // When the detailed lookup returns null, the selected cached object itself is
                // edited and saved.
                var komitent = await _repo.DajKomitentaDetaljnoAsync(odabrani.Tip, odabrani.Sifra) ?? odabrani;
                var dlg = new DlgKomitentEdit(_repo, komitent, false) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                await _repo.SnimiKomitentaAsync(komitent, false);
                await _repo.OsigurajDefaultVoziloAsync(komitent.Tip, komitent.Sifra);
                _komitenti.RemoveAll(x => x.Tip == komitent.Tip && x.Sifra == komitent.Sifra);
                _komitenti.Add(komitent);
                cmbKomitent.Items.Refresh();
                cmbKomitent.SelectedItem = komitent;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Izmjena komitenta", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MeniKomitenti_Click(object sender, RoutedEventArgs e) => TraziKomitenta_Click(sender, e);

        private async void MeniTarife_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var tarife = await _repo.DajTarifeAsync();
                new DlgTarife(tarife) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Tarife", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The chosen image goes through `MemorandumSettings.ImportImage`, and the path it returns
        /// is stored. Enabling and saving follow only if importing succeeded, because errors are
        /// caught below.
        /// </summary>
        private void MeniMemorandum_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Odaberi memorandum / zaglavlje",
                Filter = "Slike|*.png;*.jpg;*.jpeg;*.bmp|Sve datoteke|*.*"
            };

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                var settings = MemorandumSettings.Load();
                settings.ImagePath = MemorandumSettings.ImportImage(dlg.FileName);
                settings.Enabled = true;
                settings.Save();
                MessageBox.Show("Memorandum je sačuvan. Koristit će se na računu, predračunu, ponudi i narudžbi.", "Memorandum");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Memorandum", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only `Enabled` is turned off. The stored `ImagePath` is left as it is.
        /// </summary>
        private void MeniUkloniMemorandum_Click(object sender, RoutedEventArgs e)
        {
            var settings = MemorandumSettings.Load();
            settings.Enabled = false;
            settings.Save();
            MessageBox.Show("Memorandum je isključen.", "Memorandum");
        }

        /// <summary>
        /// The turnover dialog receives both connection strings from `_registry`, along with the
        /// current object and its name.
        /// </summary>
        private void MeniPrometArtikala_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DlgPrometArtikala(
                _registry.MainConnectionString,
                _registry.SettingsConnectionString,
                _dok.TipObj,
                _dok.SifObj,
                _nazivObjekta)
            {
                Owner = this
            };

            dlg.ShowDialog();
        }

        private void MeniZatvoriDokument_Click(object sender, RoutedEventArgs e) => Close();
    }
}
