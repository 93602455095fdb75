/*
 * Grid-based item entry for the main document window, switched on and off next to the classic card
 * entry. PostaviNacinUnosa sets up columns, buttons and editability for the document type, and may
 * add a first empty row. A click or Enter starts editing. For the article column,
 * PreparingCellForEdit records the active editor and row in the shared _gridRobaEditor and
 * _gridRobaStavka fields, which the search and confirm handlers check before they act. Typing runs
 * a delayed repository search that fills a popup list; Enter, a click or the list's own keys
 * confirm an article through PotvrdiGridRobaPredlog. For document types 51 and 54, a destination
 * price is loaded in the background after a row gets an article.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Data;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf
{
    /// <summary>
    /// Dodatni GRID način unosa na glavnom ekranu. Klasični unos i dalje koristi stari tok.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Adds the supplier discount and invoice total columns, only for document types 1 and 21.
        /// Each column is found by SortMemberPath first, so repeated mode switches never add it
        /// twice. The discount column is placed right after the Fc column, and the invoice total
        /// right after the discount column. If the anchor column is missing, the new column goes
        /// last.
        /// </summary>
        private void OsigurajUlazneGridPomocneKolone()
        {
            if (_dok.TipDok is not (1 or 21)) return;

            if (!grid.Columns.Any(c => c.SortMemberPath == nameof(RobnaStavka.UlazniRabat)))
            {
                var rabatKol = Dodaj("Rabat dob. %", nameof(RobnaStavka.UlazniRabat), 88, "N2");
                var prethodna = grid.Columns.FirstOrDefault(c => c.SortMemberPath == nameof(RobnaStavka.Fc));
                grid.Columns.Add(rabatKol);
                // Math.Min keeps the index inside the column range. For example, with Fc at
                // DisplayIndex 4 and 10 columns after the Add, the discount column gets 5; with Fc
                // at index 9 of 10, the result is clamped to 9.
                rabatKol.DisplayIndex = prethodna == null ? grid.Columns.Count - 1 : Math.Min(grid.Columns.Count - 1, prethodna.DisplayIndex + 1);
            }

            if (!grid.Columns.Any(c => c.SortMemberPath == nameof(RobnaStavka.FakturnaVrijednost)))
            {
                var fakturaKol = Dodaj("Fakt. ukupno", nameof(RobnaStavka.FakturnaVrijednost), 105, "N2");
                var prethodna = grid.Columns.FirstOrDefault(c => c.SortMemberPath == nameof(RobnaStavka.UlazniRabat));
                grid.Columns.Add(fakturaKol);
                fakturaKol.DisplayIndex = prethodna == null ? grid.Columns.Count - 1 : Math.Min(grid.Columns.Count - 1, prethodna.DisplayIndex + 1);
            }

            // Builds a numeric text column from the shared binding returned by VeziGridPolje. The
            // property name doubles as SortMemberPath, which the rest of this code uses to
            // identify columns and fields. The column is read-only unless JeGridPoljeIzmjenjivo
            // allows edits to that property.
            DataGridTextColumn Dodaj(string header, string prop, double width, string format)
            {
                var b = VeziGridPolje(prop);
                b.StringFormat = format;
                return new DataGridTextColumn
                {
                    Header = header,
                    Binding = b,
                    SortMemberPath = prop,
                    IsReadOnly = !JeGridPoljeIzmjenjivo(prop),
                    Width = new DataGridLength(width)
                };
            }
        }

        /// <summary>
        /// Switches between classic and grid entry. Column layout depends on the document type:
        /// above 100 it is built by KreirajGridRacun, 51 and 54 use KreirajGridPrenos, and every
        /// other type uses the standard columns plus the supplier columns. The article column is
        /// ensured afterwards, then editability is applied last so that it covers every column
        /// added above.
        /// </summary>
        private void PostaviNacinUnosa(bool gridMode)
        {
            _gridUnosAktivan = gridMode;
            cardUnosStavke.Visibility = gridMode ? Visibility.Collapsed : Visibility.Visible;
            // Classic mode uses a tighter padding and margin while the inline calculation cost
            // panel is visible.
            cardUnosStavke.Padding = !gridMode && pnlTroskoviKalkulacijeInline.Visibility == Visibility.Visible
                ? new Thickness(7, 5, 7, 5)
                : new Thickness(8);
            cardUnosStavke.Margin = !gridMode && pnlTroskoviKalkulacijeInline.Visibility == Visibility.Visible
                ? new Thickness(0, 0, 0, 4)
                : new Thickness(0, 0, 0, 6);
            btnGridDodajRed.Visibility = gridMode ? Visibility.Visible : Visibility.Collapsed;
            btnGridPromijeniArtikal.Visibility = gridMode ? Visibility.Visible : Visibility.Collapsed;
            btnNovaStavka.Visibility = gridMode ? Visibility.Collapsed : Visibility.Visible;
            btnModKlasicni.Style = (Style)FindResource(gridMode ? "BtnGhost" : "BtnPrimary");
            btnModGrid.Style = (Style)FindResource(gridMode ? "BtnPrimary" : "BtnGhost");
            if (gridMode && _dok.TipDok > 100)
            {
                KreirajGridRacun();
            }
            else if (gridMode && _dok.TipDok is 51 or 54)
            {
                KreirajGridPrenos();
            }
            else if (gridMode)
            {
                PrimijeniVidljivostGridKolona();
                OsigurajUlazneGridPomocneKolone();
            }
            if (gridMode)
            {
                OsigurajGridArtikalKolonu();
                // Existing rows get the "code — name" text in the article cell, so it does not
                // show blank for items entered before the switch. Rows that have no article yet
                // (SifRob 0) or that already have text are left as they are.
                foreach (var s in _dok.Stavke)
                    if (s.SifRob > 0 && string.IsNullOrWhiteSpace(s.GridArtikalUpit))
                        s.GridArtikalUpit = $"{s.SifRob} — {s.NazivRobe}";
            }
            PrimijeniGridEditabilnost();
            txtStatus.Text = gridMode
                ? "GRID unos — kucaj šifru, barkod ili naziv u polje Artikal. Enter potvrđuje i ide redom; na zadnjem polju otvara novi red. F2 šifarnik."
                : "Klasični unos uključen — postojeći način rada nije mijenjan.";
            // An empty document that is not posted and not in a locked period gets its first row.
            // The row is queued at Input priority, so it is added after this method returns and
            // the switch has taken effect.
            if (gridMode && _dok.Stavke.Count == 0 && !_dok.Knjizeno && !_periodZakljucan)
                Dispatcher.BeginInvoke(new Action(DodajNoviGridRedIFokus), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void KlasicniUnos_Click(object sender, RoutedEventArgs e) => PostaviNacinUnosa(false);
        private void GridUnos_Click(object sender, RoutedEventArgs e) => PostaviNacinUnosa(true);

        /// <summary>
        /// Opens the full article lookup dialog owned by this window. It returns the chosen
        /// article, or null when the dialog is cancelled.
        /// </summary>
        private async Task<Roba> IzaberiRobuZaGridAsync()
        {
            var dlg = new Views.DlgTraziRobu(_repo, _dok.TipObj, _dok.SifObj, _proizvodZaDokument) { Owner = this };
            return dlg.ShowDialog() == true ? dlg.OdabranaRoba : null;
        }

        /// <summary>
        /// Builds a new row from an article: Rbr is the next number, quantity is 1 and both
        /// discounts are 0. The dependent cost is derived from Nc for most types and is 0 for
        /// transfers (51 and 54). The row is recalculated as if Cijena had just changed.
        /// </summary>
        private RobnaStavka GridStavkaIzRobe(Roba r)
        {
            var s = new RobnaStavka
            {
                Rbr = _dok.Stavke.Count + 1,
                SifRob = r.SifRob,
                BarKod = r.BarKod,
                NazivRobe = r.Naziv,
                Jmj = r.Jmj,
                Kolicina = 1,
                Fc = r.Fc,
                Nc = r.Nc,
                ZavisniTrosak = _dok.TipDok is 51 or 54 ? 0
                    : UlaznaKalkulacijaTrosak.IzNc(_dok.TipDok, DobavljacJePdvObveznik(),
                        r.Fc, r.Nc, r.PdvProc),
                Cijena = r.Cijena,
                DuzCijena = r.Cijena,
                Rabat = 0,
                PdvProc = r.PdvProc,
                UlaznaBaznaFc = r.Fc,
                UlazniRabat = 0,
                GridArtikalUpit = $"{r.SifRob} — {r.Naziv}"
            };
            PreracunajGridStavku(s, nameof(RobnaStavka.Cijena));
            // The background price lookup started here targets this new object. It returns without
            // changing anything unless the object is in _dok.Stavke when the query finishes.
            if (_dok.TipDok is 51 or 54)
                _ = PrimijeniCijenuOdredistaGridAsync(s, r);
            return s;
        }

        /// <summary>
        /// Replaces the row's Cijena with the destination price, only when the selected partner has
        /// Tip "M" or "V". Choice order: a stored destination price above 0.000001, then Nc plus
        /// the minimum margin, otherwise the article's own Cijena. Errors go to the status bar,
        /// because no caller awaits this task.
        /// </summary>
        private async Task PrimijeniCijenuOdredistaGridAsync(RobnaStavka s, Roba r)
        {
            try
            {
                if (_dok.TipDok is not (51 or 54)) return;
                if (cmbKomitent.SelectedItem is not Komitent k || (k.Tip != "M" && k.Tip != "V")) return;
                var info = await _repo.DajCijenuOdredistaAsync(k.Tip, k.Sifra, r.SifRob, r.Asortiman);
                // Korisnik je mogao promijeniti red ili robu dok se SQL izvršavao.
                if (!_dok.Stavke.Contains(s) || s.SifRob != r.SifRob) return;
                var cijena = r.Cijena;
                if (info.Postoji && info.Cijena > 0.000001) cijena = info.Cijena;
                else if (info.ImaMinMarzu)
                {
                    // Example: Nc 10 with MinMarza 20 gives 12. For Tip "M" with PdvProc 17, this
                    // becomes 12 × 1.17 = 14.04; for Tip "V" the price stays 12.
                    var cijenaBezPoreza = s.Nc * (1 + info.MinMarza / 100);
                    cijena = k.Tip == "M" && s.PdvProc > 0 ? cijenaBezPoreza * (1 + s.PdvProc / 100) : cijenaBezPoreza;
                }
                s.Cijena = cijena;
                PreracunajGridStavku(s, nameof(RobnaStavka.Cijena));
                // The document is marked unsaved and its totals are recalculated, since the price
                // changed after the row was built.
                _snimljen = false;
                Recalc(true);
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Cijena odredišta nije učitana: " + ex.Message;
            }
        }

        /// <summary>
        /// Appends an empty row with only Rbr and quantity set. The row is refused for posted
        /// documents and when the period check fails.
        /// </summary>
        private async void GridDodajRed_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_dok.Knjizeno) throw new InvalidOperationException("Knjižen dokument se ne može mijenjati.");
                await ProvjeriPeriodAsync("unos stavke dokumenta");
                var novi = new RobnaStavka { Rbr = _dok.Stavke.Count + 1, Kolicina = 1 };
                _dok.Stavke.Add(novi);
                RenumerisiGridStavke();
                _snimljen = false;
                grid.SelectedItem = novi;
                grid.ScrollIntoView(novi);
                // UpdateLayout makes the grid create the new row's container before CurrentCell is
                // set and editing starts on it.
                grid.UpdateLayout();
                // Focus goes to the article search column, falling back to the SifRob column for
                // layouts without one.
                var kol = grid.Columns.FirstOrDefault(c => c.SortMemberPath == nameof(RobnaStavka.GridArtikalUpit)) ??
                          grid.Columns.FirstOrDefault(c => c.SortMemberPath == nameof(RobnaStavka.SifRob));
                if (kol != null)
                {
                    grid.CurrentCell = new DataGridCellInfo(novi, kol);
                    grid.Focus();
                    Dispatcher.BeginInvoke(new Action(() => grid.BeginEdit()), System.Windows.Threading.DispatcherPriority.Input);
                }
                txtStatus.Text = "GRID: upiši šifru, barkod ili naziv u polje Artikal pa Enter. F2 otvara šifarnik robe.";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Grid unos", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Replaces the article on the selected row and takes prices from the article catalog.
        /// Confirmation is asked only when the row already holds a different article.
        /// </summary>
        private async void GridPromijeniArtikal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (grid.SelectedItem is not RobnaStavka s) throw new InvalidOperationException("Označi red koji želiš promijeniti.");
                if (_dok.Knjizeno) throw new InvalidOperationException("Knjižen dokument se ne može mijenjati.");
                await ProvjeriPeriodAsync("izmjenu stavke dokumenta");
                var r = await IzaberiRobuZaGridAsync();
                if (r is null) return;
                if (s.SifRob != 0 && s.SifRob != r.SifRob && MessageBox.Show($"Promijeniti artikal {s.SifRob} — {s.NazivRobe} u {r.SifRob} — {r.Naziv}?\n\nCijene reda će biti preuzete iz šifarnika.", "Grid unos", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Values are copied into the existing row rather than replacing it. The row object
                // stays the same for the grid selection and for the Contains checks in the async
                // handlers. The temporary object's own destination price lookup returns without
                // effect because it is not in the document, so the lookup is started again below
                // for the real row.
                var izRobe = GridStavkaIzRobe(r);
                s.SifRob = izRobe.SifRob; s.BarKod = izRobe.BarKod; s.NazivRobe = izRobe.NazivRobe; s.Jmj = izRobe.Jmj;
                s.Fc = izRobe.Fc; s.UlaznaBaznaFc = izRobe.UlaznaBaznaFc; s.UlazniRabat = 0; s.Nc = izRobe.Nc; s.ZavisniTrosak = izRobe.ZavisniTrosak;
                s.Cijena = izRobe.Cijena; s.DuzCijena = izRobe.DuzCijena; s.Rabat = 0; s.PdvProc = izRobe.PdvProc;
                PredloziGridMarzuAsync(s);
                PreracunajGridStavku(s, nameof(RobnaStavka.Cijena));
                if (_dok.TipDok is 51 or 54)
                    _ = PrimijeniCijenuOdredistaGridAsync(s, r);
                _snimljen = false;
                grid.Items.Refresh();
                Recalc(true);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Grid unos", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Makes one click start editing an editable grid cell. Read-only cells and columns without
        /// a SortMemberPath are skipped, and nothing happens when grid entry is off, the document
        /// is posted or the period is locked.
        /// </summary>
        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_gridUnosAktivan || _dok.Knjizeno || _periodZakljucan) return;
            var celija = FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
            if (celija is null || celija.Column is null || celija.IsReadOnly || string.IsNullOrWhiteSpace(celija.Column.SortMemberPath)) return;
            if (!celija.IsEditing)
            {
                celija.Focus();
                grid.CurrentCell = new DataGridCellInfo(celija.DataContext, celija.Column);
                Dispatcher.BeginInvoke(new Action(() => grid.BeginEdit()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Runs each time a cell editor is prepared. Removing the key handler before adding it
        /// keeps exactly one subscription, even when the same TextBox is prepared again.
        /// </summary>
        private void Grid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (!_gridUnosAktivan || e.Row.Item is not RobnaStavka stavka || e.EditingElement is not TextBox tb) return;
            tb.PreviewKeyDown -= GridCellEditor_PreviewKeyDown;
            tb.PreviewKeyDown += GridCellEditor_PreviewKeyDown;
            var polje = e.Column.SortMemberPath;
            // For any column other than the article column, only the suggestion popup is closed;
            // search state is left unchanged.
            if (polje != nameof(RobnaStavka.GridArtikalUpit))
            {
                _gridRobaPopup.IsOpen = false;
                return;
            }
            // The search handler moves from the previous editor to this one, so only the current
            // article editor triggers searches.
            if (_gridRobaEditor != null) _gridRobaEditor.TextChanged -= GridRobaEditor_TextChanged;
            _gridRobaEditor = tb;
            _gridRobaPolje = polje;
            _gridRobaStavka = stavka;
            tb.TextChanged += GridRobaEditor_TextChanged;
            _gridRobaPopup.PlacementTarget = tb;
            // Selecting all the text makes typing replace the existing "code — name" text.
            tb.SelectAll();
        }

        /// <summary>
        /// Runs a delayed article search on each keystroke in the article editor. Each change
        /// cancels the previous token, so only the last text typed within 140 ms reaches the
        /// repository. A cancelled delay ends in the swallowed OperationCanceledException.
        /// </summary>
        private async void GridRobaEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_gridRobaEditor is null || _gridRobaStavka is null) return;
            var editor = _gridRobaEditor;
            var stavka = _gridRobaStavka;
            var upit = editor.Text.Trim();
            // The old suggestions are cleared right away, so Enter cannot confirm a result that
            // belongs to an earlier query.
            _gridRobaLista.ItemsSource = null;
            _gridRobaPopup.IsOpen = false;
            _gridRobaCts?.Cancel();
            _gridRobaCts = new CancellationTokenSource();
            var token = _gridRobaCts.Token;
            if (upit.Length == 0) return;
            try
            {
                await Task.Delay(140, token);
                var po_bazi = await _repo.DajBrzuPretraguRobeAsync(_dok.TipObj, _dok.SifObj, _proizvodZaDokument, upit, 30);
                // The result is dropped if a newer keystroke cancelled it, or if editing moved to
                // another editor or row while the query ran.
                if (token.IsCancellationRequested || !ReferenceEquals(_gridRobaEditor, editor) || !ReferenceEquals(_gridRobaStavka, stavka)) return;
                // Found articles are merged into _robe without duplicate SifRob, so Enter's
                // exact-match lookup can find them later without another query.
                foreach (var r in po_bazi)
                    if (_robe.All(x => x.SifRob != r.SifRob))
                        _robe.Add(r);
                var predlozi = po_bazi.Select(x => new GridRobaPredlog { Roba = x }).ToList();
                _gridRobaLista.ItemsSource = predlozi;
                _gridRobaLista.SelectedIndex = predlozi.Count > 0 ? 0 : -1;
                _gridRobaPopup.PlacementTarget = editor;
                _gridRobaPopup.IsOpen = predlozi.Count > 0;
                if (predlozi.Count == 0) txtStatus.Text = "Nema artikla za upit '" + upit + "'. F2 otvara puni šifarnik.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _gridRobaPopup.IsOpen = false;
                txtStatus.Text = "Greška Grid pretrage artikala: " + ex.Message;
            }
        }

        /// <summary>
        /// Keyboard handling for grid editors. In the article column, Escape and the arrow keys
        /// work the popup, and Enter resolves an article. In other columns, Enter commits the cell
        /// and moves on.
        /// </summary>
        private async void GridCellEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_gridUnosAktivan || sender is not TextBox tb || grid.CurrentCell.Item is not RobnaStavka stavka || grid.CurrentCell.Column is not { } kolona) return;
            if (kolona.SortMemberPath == nameof(RobnaStavka.GridArtikalUpit))
            {
                if (e.Key == Key.Escape)
                {
                    _gridRobaPopup.IsOpen = false;
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Down && _gridRobaPopup.IsOpen)
                {
                    // Down with nothing selected (index -1) goes to 0. Both directions stay within
                    // the list, so Up on the first item stays at 0.
                    _gridRobaLista.SelectedIndex = Math.Min(_gridRobaLista.Items.Count - 1, _gridRobaLista.SelectedIndex + 1);
                    _gridRobaLista.ScrollIntoView(_gridRobaLista.SelectedItem);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Up && _gridRobaPopup.IsOpen)
                {
                    _gridRobaLista.SelectedIndex = Math.Max(0, _gridRobaLista.SelectedIndex - 1);
                    _gridRobaLista.ScrollIntoView(_gridRobaLista.SelectedItem);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    var upit = tb.Text.Trim();
                    Roba roba = null;
                    // Lookup order: the highlighted suggestion first, then an exact match in _robe
                    // on code, barcode (case-insensitive) or name. The repository's first result
                    // is used last.
                    if (_gridRobaLista.SelectedItem is GridRobaPredlog predlog) roba = predlog.Roba;
                    else if (!string.IsNullOrWhiteSpace(upit))
                        roba = _robe.FirstOrDefault(x => x.SifRob.ToString(System.Globalization.CultureInfo.InvariantCulture) == upit || string.Equals(x.BarKod?.Trim(), upit, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Naziv?.Trim(), upit, StringComparison.CurrentCultureIgnoreCase));
                    if (roba is null && upit.Length > 0)
                    {
                        try
                        {
                            var po_bazi = await _repo.DajBrzuPretraguRobeAsync(_dok.TipObj, _dok.SifObj, _proizvodZaDokument, upit, 30);
                            // After the query, the typed text, editor and row must still be the
                            // same; otherwise the result is ignored.
                            if (!ReferenceEquals(_gridRobaEditor, tb) || tb.Text.Trim() != upit || !ReferenceEquals(_gridRobaStavka, stavka)) return;
                            roba = po_bazi.FirstOrDefault();
                        }
                        catch (Exception ex) { txtStatus.Text = "Greška pretrage artikala: " + ex.Message; return; }
                    }
                    if (roba is not null) PotvrdiGridRobaPredlog(roba, stavka);
                    else if (_gridRobaLista.Items.Count > 0) { _gridRobaPopup.IsOpen = true; txtStatus.Text = "Izaberi artikal iz ponuđene liste (↑/↓ pa Enter)."; }
                    else txtStatus.Text = "Nema artikla za upit '" + upit + "'. F2 otvara puni šifarnik.";
                }
                // Other keys in the article column go to the TextBox untouched.
                return;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // The typed value is pushed to the row before the commit, so the move that follows
                // sees the new value.
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                // The move is queued at ContextIdle, a lower priority than Input, so it runs after
                // the commit has finished.
                Dispatcher.BeginInvoke(new Action(() => PomjeriGridEnter(stavka, kolona)), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Clicking a suggestion confirms it at once. The event is marked handled, so the list does
        /// no further click processing.
        /// </summary>
        private void GridRobaLista_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var predlog = (FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject))?.DataContext as GridRobaPredlog;
            if (predlog is null || _gridRobaStavka is null) return;
            e.Handled = true;
            _gridRobaLista.SelectedItem = predlog;
            PotvrdiGridRobaPredlog(predlog.Roba, _gridRobaStavka);
        }

        private void GridRobaLista_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { e.Handled = true; PrihvatiGridRobaPredlog(); }
            else if (e.Key == Key.Escape) { e.Handled = true; _gridRobaPopup.IsOpen = false; _gridRobaEditor?.Focus(); }
        }

        /// <summary>
        /// Uses the highlighted suggestion, or the first one in the list when none is highlighted.
        /// </summary>
        private void PrihvatiGridRobaPredlog()
        {
            if (_gridRobaStavka is null) return;
            var predlog = (_gridRobaLista.SelectedItem as GridRobaPredlog) ?? _gridRobaLista.Items.Cast<object>().OfType<GridRobaPredlog>().FirstOrDefault();
            if (predlog is null) return;
            PotvrdiGridRobaPredlog(predlog.Roba, _gridRobaStavka);
        }

        /// <summary>
        /// Cancels any pending search, so a late result cannot reopen the popup. The row is filled
        /// on the dispatcher at Input priority, and only if the row is still in the document by
        /// then.
        /// </summary>
        private void PotvrdiGridRobaPredlog(Roba roba, RobnaStavka stavka)
        {
            _gridRobaCts?.Cancel();
            _gridRobaPopup.IsOpen = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_dok.Stavke.Contains(stavka)) return;
                PopuniGridRedRobom(stavka, roba);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
