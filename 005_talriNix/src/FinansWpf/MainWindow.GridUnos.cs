/*
 * Drives in-grid entry of goods lines (RobnaStavka) and the form around the current document. When
 * a cell for SifRob, BarKod or NazivRobe starts editing, its TextBox is hooked so typing filters
 * the in-memory _robe list into a popup; arrow keys move the choice, and Enter accepts it or
 * resolves an exact barcode. The chosen Roba is copied into the row, recalculated, and editing
 * jumps to the Kolicina cell. On commit, Grid_CellEditEnding resolves goods by the edited field or
 * recalculates prices via PreracunajGridStavku, then renumbers and calls Recalc. The three
 * _gridRoba* fields carry the active editor, field name and row between these handlers, while the
 * remaining methods reset, fill and read the header, entry panel and status buttons.
 */
using FinansWpf.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using System.Runtime.CompilerServices;
using talriNix.Shared.Fiscal;
using talriNix.Shared.Numbers;
using System.Runtime.InteropServices;

namespace FinansWpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Hooks the editor only when grid entry is on, the row is a RobnaStavka, the editor is a
        /// TextBox and the column's SortMemberPath is one of the three goods-identifying fields;
        /// every other cell edits normally without suggestions.
        /// </summary>
        private void Grid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (!_gridUnosAktivan)
                return;

            if (e.Row.Item is not RobnaStavka stavka)
                return;

            if (e.EditingElement is not TextBox tb)
                return;

            string polje = e.Column.SortMemberPath;

            if (polje != "SifRob" &&
                polje != "BarKod" &&
                polje != "NazivRobe")
                return;

            // The previous editor is unhooked first so it stops filtering once another cell is
            // edited, and so a reused TextBox is not subscribed twice.
            if (_gridRobaEditor != null)
            {
                _gridRobaEditor.TextChanged -= GridRobaEditor_TextChanged;
                _gridRobaEditor.PreviewKeyDown -= GridRobaEditor_PreviewKeyDown;
            }

            // These three fields are the shared state read by GridRobaEditor_TextChanged,
            // GridRobaEditor_PreviewKeyDown and PopuniGridRedRobom; they must be set before the
            // handlers are attached.
            _gridRobaEditor = tb;
            _gridRobaPolje = polje;
            _gridRobaStavka = stavka;

            tb.TextChanged += GridRobaEditor_TextChanged;
            tb.PreviewKeyDown += GridRobaEditor_PreviewKeyDown;

            // Popup mora živjeti uz editor te ćelije.
            _gridRobaPopup.PlacementTarget = tb;

            // Selecting the current text lets the first keystroke replace the existing value
            // instead of appending to it.
            tb.SelectAll();
        }

        /// <summary>
        /// Rebuilds the suggestion list on every keystroke from the local _robe list; no repository
        /// call is made here.
        /// </summary>
        private void GridRobaEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_gridRobaEditor == null ||
                _gridRobaStavka == null ||
                string.IsNullOrWhiteSpace(_gridRobaPolje))
                return;

            string q = _gridRobaEditor.Text.Trim();

            // Empty or whitespace-only text closes the popup rather than listing all goods.
            if (q.Length == 0)
            {
                _gridRobaPopup.IsOpen = false;
                return;
            }

            IEnumerable<Roba> rez = _robe;

            // Code matches by prefix on its invariant string: typing "12" finds 12, 120 and 1234
            // but not 312.
            if (_gridRobaPolje == "SifRob")
            {
                rez = rez.Where(x =>
                    x.SifRob.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        .StartsWith(q, StringComparison.OrdinalIgnoreCase));
            }
            else if (_gridRobaPolje == "BarKod")
            {
                // Barcode and name match anywhere in the value; goods with a blank barcode or name
                // are never suggested for that field.
                rez = rez.Where(x =>
                    !string.IsNullOrWhiteSpace(x.BarKod) &&
                    x.BarKod.Contains(q, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                rez = rez.Where(x =>
                    !string.IsNullOrWhiteSpace(x.Naziv) &&
                    x.Naziv.Contains(q, StringComparison.CurrentCultureIgnoreCase));
            }

            // At most 30 suggestions, in the order they appear in _robe.
            List<GridRobaPredlog> predlozi =
                rez.Take(30)
                   .Select(x => new GridRobaPredlog { Roba = x })
                   .ToList();

            _gridRobaLista.ItemsSource = predlozi;
            // The first suggestion is preselected so a single Enter accepts it; with no matches
            // the popup closes.
            _gridRobaLista.SelectedIndex = predlozi.Count > 0 ? 0 : -1;
            _gridRobaPopup.IsOpen = predlozi.Count > 0;
        }

        /// <summary>
        /// Keys handled here are marked Handled so they are not routed on to the grid; unhandled
        /// keys reach the grid unchanged.
        /// </summary>
        private void GridRobaEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _gridRobaPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down && _gridRobaPopup.IsOpen)
            {
                // Clamped at the last item: with 30 suggestions and index 29 selected, Down stays
                // at 29.
                _gridRobaLista.SelectedIndex =
                    Math.Min(_gridRobaLista.Items.Count - 1,
                        _gridRobaLista.SelectedIndex + 1);

                _gridRobaLista.ScrollIntoView(_gridRobaLista.SelectedItem);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up && _gridRobaPopup.IsOpen)
            {
                // Clamped at 0, so Up on the first suggestion keeps it selected.
                _gridRobaLista.SelectedIndex =
                    Math.Max(0,
                        _gridRobaLista.SelectedIndex - 1);

                _gridRobaLista.ScrollIntoView(_gridRobaLista.SelectedItem);
                e.Handled = true;
                return;
            }

            // Enter first accepts a highlighted suggestion; if none applies it falls through to
            // exact-barcode handling, and if that also finds nothing it is left unhandled so the
            // grid commits and Grid_CellEditEnding does the lookup.
            if (e.Key == Key.Enter)
            {
                if (_gridRobaPopup.IsOpen &&
                    _gridRobaLista.SelectedItem is GridRobaPredlog)
                {
                    PrihvatiGridRobaPredlog();
                    e.Handled = true;
                    return;
                }

                // Za BarKod, Enter se koristi kao EAN učitavanje: ako je kod već tačan,
                // ne otvaraj popup nego konvertuj sam barkod u robu.
                if (_gridRobaPolje == "BarKod" && _gridRobaEditor != null)
                {
                    // Exact match after trimming both sides, ignoring case; with duplicate
                    // barcodes the first in _robe wins.
                    Roba? tacanKod = _robe.FirstOrDefault(x =>
                        string.Equals(
                            x.BarKod?.Trim(),
                            _gridRobaEditor.Text.Trim(),
                            StringComparison.OrdinalIgnoreCase));

                    if (tacanKod != null)
                    {
                        PopuniGridRedRobom(_gridRobaStavka!, tacanKod);
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when no suggestion is selected or no row is being edited.
        /// </summary>
        private void PrihvatiGridRobaPredlog()
        {
            if (_gridRobaLista.SelectedItem is not GridRobaPredlog pred ||
                _gridRobaStavka == null)
                return;

            PopuniGridRedRobom(_gridRobaStavka, pred.Roba);
        }

        /// <summary>
        /// Shared by suggestion acceptance and exact-barcode Enter; overwrites the row's goods and
        /// price fields, recalculates, then moves editing to the quantity cell.
        /// </summary>
        private void PopuniGridRedRobom(RobnaStavka s, Roba r)
        {
            // Captured before the row is overwritten: a quantity of 5 stays 5, while 0 or a
            // negative value becomes 1.
            double kolicina = s.Kolicina > 0 ? s.Kolicina : 1;

            // GridStavkaIzRobe builds a template line from the goods; only the fields below are
            // copied, and Rabat is reset to 0 instead of taken from it.
            RobnaStavka tmp = GridStavkaIzRobe(r);

            // Količina ne smije biti 0 nakon EAN/F2 popune
            s.SifRob = tmp.SifRob;
            s.BarKod = tmp.BarKod;
            s.NazivRobe = tmp.NazivRobe;
            s.Jmj = tmp.Jmj;

            s.Kolicina = kolicina;

            s.Fc = tmp.Fc;
            s.Nc = tmp.Nc;
            s.ZavisniTrosak = tmp.ZavisniTrosak;
            s.Cijena = tmp.Cijena;
            s.DuzCijena = tmp.DuzCijena;
            s.Rabat = 0;
            s.PdvProc = tmp.PdvProc;

            // Recalculating as if Cijena changed takes the else branch of PreracunajGridStavku, so
            // Ruc is derived from the copied Nc and Cijena.
            PreracunajGridStavku(s, "Cijena");

            // Marks the document unsaved and refreshes totals before the editor text is rewritten.
            _snimljen = false;
            _gridRobaPopup.IsOpen = false;
            Recalc(true);

            // TextChanged is detached before writing the chosen value so the write does not
            // re-filter and reopen the popup; Grid_PreparingCellForEdit attaches it again for the
            // next edited cell.
            if (_gridRobaEditor != null && !string.IsNullOrWhiteSpace(_gridRobaPolje))
            {
                _gridRobaEditor.TextChanged -= GridRobaEditor_TextChanged;
                _gridRobaEditor.Text =
                    _gridRobaPolje == "SifRob" ? s.SifRob.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    : _gridRobaPolje == "BarKod" ? s.BarKod
                    : s.NazivRobe;
                // Caret goes to the end so further typing appends to the filled value.
                _gridRobaEditor.CaretIndex = _gridRobaEditor.Text.Length;
            }

            // Deferred at Input priority so the commits and cell change run after the current key
            // event finishes; committing cell then row pushes the new values into the item first.
            Dispatcher.BeginInvoke(() =>
            {
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);

                // ISKLJUČIVO Količina. Ako je ta kolona sakrivena, ne otvaraj nijednu drugu.
                DataGridColumn? kol = grid.Columns.FirstOrDefault(c =>
                    c.SortMemberPath == "Kolicina" &&
                    c.Visibility == Visibility.Visible);

                // When a visible Kolicina column exists, it becomes the current cell on this same
                // row, and BeginEdit then opens that cell.
                if (kol != null)
                {
                    grid.CurrentCell = new DataGridCellInfo(s, kol);
                    grid.SelectedItem = s;
                    grid.Focus();
                    grid.BeginEdit();
                }
            }, DispatcherPriority.Input);
        }

        /// <summary>
        /// async void event handler: it handles only committed edits without validation errors, and
        /// every failure after the await is caught below and shown to the user.
        /// </summary>
        private async void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (!_gridUnosAktivan || e.EditAction != DataGridEditAction.Commit)
                return;

            if (e.Row.Item is not RobnaStavka s)
                return;

            string prop = e.Column.SortMemberPath;

            if (Validation.GetHasError(e.EditingElement))
                return;

            // Jedan događaj da editor zaista spremi commit, prije nego što potražimo/preračunamo red.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);



            // The try covers lookups, the repository call and the negative-quantity check in
            // PreracunajGridStavku, so each of these ends in a warning box instead of an exception
            // escaping the handler.
            try
            {
                if (prop == "SifRob" ||
                    prop == "BarKod" ||
                    prop == "NazivRobe")
                {
                    Roba? nadjena = null;

                    // A code is looked up in the local list first and only then through the
                    // repository for the document's TipObj and SifObj; a code of 0 skips the
                    // lookup.
                    if (prop == "SifRob" &&
                        s.SifRob > 0)
                    {
                        nadjena = _robe.FirstOrDefault(x => x.SifRob == s.SifRob);

                        if (nadjena == null)
                            nadjena = await _repo.DajRobuDetaljnoAsync(
                                _dok.TipObj,
                                _dok.SifObj,
                                s.SifRob);
                    }
                    else if (prop == "BarKod" &&
                             !string.IsNullOrWhiteSpace(s.BarKod))
                    {
                        // Barcode is resolved only against the local list, with the same trimmed,
                        // case-insensitive exact match as Enter in the editor.
                        nadjena = _robe.FirstOrDefault(x =>
                            string.Equals(
                                x.BarKod?.Trim(),
                                s.BarKod.Trim(),
                                StringComparison.OrdinalIgnoreCase));
                    }
                    else if (prop == "NazivRobe" &&
                             !string.IsNullOrWhiteSpace(s.NazivRobe))
                    {
                        // A name must match a goods name exactly after trimming, ignoring case;
                        // partial names find nothing.
                        nadjena = _robe.FirstOrDefault(x =>
                            string.Equals(
                                x.Naziv?.Trim(),
                                s.NazivRobe.Trim(),
                                StringComparison.OrdinalIgnoreCase));
                    }

                    // Not found: a positive code or non-blank barcode raises an error, so the row
                    // is neither recalculated nor renumbered; an unmatched name, blank barcode or
                    // zero code falls through silently and the row is only marked unsaved and
                    // renumbered.
                    if (nadjena == null)
                    {
                        if (prop == "SifRob" && s.SifRob > 0)
                            throw new InvalidOperationException(
                                $"Roba sa šifrom {s.SifRob} nije pronađena u objektu.");

                        if (prop == "BarKod" && !string.IsNullOrWhiteSpace(s.BarKod))
                            throw new InvalidOperationException(
                                $"Barkod '{s.BarKod}' nije pronađen. Pritisni F2 za pretragu robe.");
                    }
                    else
                    {
                        // Same copy as PopuniGridRedRobom: positive quantity kept, otherwise 1;
                        // discount reset to 0.
                        double kol = s.Kolicina > 0 ? s.Kolicina : 1;

                        RobnaStavka tmp = GridStavkaIzRobe(nadjena);

                        s.SifRob = tmp.SifRob;
                        s.BarKod = tmp.BarKod;
                        s.NazivRobe = tmp.NazivRobe;
                        s.Jmj = tmp.Jmj;
                        s.Kolicina = kol;
                        s.Fc = tmp.Fc;
                        s.Nc = tmp.Nc;
                        s.ZavisniTrosak = tmp.ZavisniTrosak;
                        s.Cijena = tmp.Cijena;
                        s.DuzCijena = tmp.DuzCijena;
                        s.Rabat = 0;
                        s.PdvProc = tmp.PdvProc;

                        PreracunajGridStavku(s, "Cijena");
                    }
                }
                else
                {
                    // Any other column is recalculated by its own name, e.g. "Fc", "Nc" or "Ruc",
                    // which selects the branch in PreracunajGridStavku.
                    PreracunajGridStavku(s, prop);
                }

                _snimljen = false;
                RenumerisiGridStavke();
                Recalc(reloadKalk: true);

                // Ostani u istom redu/cell režimu. Ne seljaj korisnika na drugi red.
                Dispatcher.BeginInvoke(() =>
                {
                    // Deferred at Background priority so the row commit runs after the current
                    // cell commit completes.
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                    grid.UpdateLayout();
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Grid unos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Insert adds a row; F2 changes the goods of the selected row, or adds a row when none is
        /// selected; Delete removes the selected row.
        /// </summary>
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_gridUnosAktivan)
                return;

            if (e.Key == Key.Insert)
            {
                e.Handled = true;
                GridDodajRed_Click(sender, new RoutedEventArgs());
            }
            else if (e.Key == Key.F2)
            {
                e.Handled = true;

                if (grid.SelectedItem is RobnaStavka)
                    GridPromijeniArtikal_Click(sender, new RoutedEventArgs());
                else
                    GridDodajRed_Click(sender, new RoutedEventArgs());
            }
            else if (e.Key == Key.Delete)
            {
                // Delete is ignored while typing in a TextBox, so it still deletes text in the
                // editor, and also when nothing is selected, the document is booked or the period
                // is locked.
                if (e.OriginalSource is TextBox ||
                    grid.SelectedItem is not RobnaStavka s ||
                    _dok.Knjizeno ||
                    _periodZakljucan)
                    return;

                e.Handled = true;

                // Renumbering follows removal, and Items.Refresh makes the grid show the new Rbr
                // values.
                _dok.Stavke.Remove(s);
                RenumerisiGridStavke();
                _snimljen = false;

                grid.Items.Refresh();
                Recalc(reloadKalk: true);
            }
        }

        /// <summary>
        /// Rbr becomes 1..n in list order: removing the second of three lines turns the former
        /// third into 2.
        /// </summary>
        private void RenumerisiGridStavke()
        {
            for (int i = 0; i < _dok.Stavke.Count; i++)
                _dok.Stavke[i].Rbr = i + 1;
        }

        /// <summary>
        /// Derives the dependent price fields of a line from the one the user changed; it throws on
        /// negative quantity unless the document is booked.
        /// </summary>
        private void PreracunajGridStavku(RobnaStavka s, string promijenjenoPolje)
        {
            if (s.Kolicina < 0 && !_dok.Knjizeno)
                throw new InvalidOperationException("Količina ne može biti negativna u direktnom unosu.");

            // FC + ZT = NC
            if (promijenjenoPolje == "Fc" || promijenjenoPolje == "ZavisniTrosak")
            {
                // Fc or ZavisniTrosak changes recompute Nc through IzracunajNcIzFcIZt; in the Nc
                // branch below, Fc 10 and a typed Nc of 12 give ZavisniTrosak 2.
                s.Nc = IzracunajNcIzFcIZt(
                    s.Fc,
                    s.ZavisniTrosak,
                    s.PdvProc);
            }
            else if (promijenjenoPolje == "Nc")
            {
                // Ručni NC ne mijenja FC automatski. ZT dobija ostatak.
                s.ZavisniTrosak = s.Nc - s.Fc;
            }

            // RUC -> cijena za tipove koji vode od nabavne cijene
            if (promijenjenoPolje == "Ruc" && _dok.TipDok is 1 or 21 or 51 or 54)
            {
                // Editing Ruc sets a price only for TipDok 1, 21, 51 and 54: Nc 100 with Ruc 20
                // gives 120 before VAT.
                double prodaja = s.Nc * (1 + s.Ruc / 100.0);

                // For 51 and 54 the VAT decision uses the type of the selected komitent; otherwise
                // it uses the document's TipObj.
                string komTip =
                    (_dok.TipDok == 51 || _dok.TipDok == 54) &&
                    cmbKomitent.SelectedItem is Komitent k
                        ? k.Tip
                        : _dok.TipObj;

                // VAT is always added for types 1 and 21, and for 51 or 54 only when that type is
                // "M".
                bool trebaPdv =
                    _dok.TipDok == 1 ||
                    _dok.TipDok == 21 ||
                    komTip == "M";

                // With PdvProc 17, the 120 above becomes 140.4; with PdvProc 0 or no VAT needed,
                // Cijena stays 120.
                s.Cijena = trebaPdv && s.PdvProc > 0
                    ? prodaja * (1 + s.PdvProc / 100.0)
                    : prodaja;

                // DuzCijena follows Cijena except on types 51 and 54, where it is left as it was.
                if (_dok.TipDok != 51 && _dok.TipDok != 54)
                    s.DuzCijena = s.Cijena;
            }
            else
            {
                // Any other edit, including Ruc on other document types, recomputes Ruc from Nc,
                // Cijena, PdvProc and Rabat.
                s.Ruc = IzracunajRucPoTipu(
                    s.Nc,
                    s.Cijena,
                    s.PdvProc,
                    s.Rabat);

                // DuzCijena is filled from Cijena only when it is still zero, so a value already
                // set is never overwritten here.
                if (s.DuzCijena == 0)
                    s.DuzCijena = s.Cijena;
            }
        }
        /// <summary>
        /// Starts a new document of the current type and object: its number comes from the
        /// repository first, then lines, costs and header fields are cleared, and the status and
        /// lock state are refreshed last.
        /// </summary>
        private async Task NoviDokumentAsync()
        {
            _dok.BrDok = await _repo.DajNoviDokumentAsync(
                _dok.TipObj,
                _dok.SifObj,
                _dok.TipDok);

            txtBrDok.Text = _dok.BrDok.ToString();

            _dok.Stavke.Clear();
            _troskoviKalkulacije.Clear();

            _dok.Knjizeno = false;

            // Chained assignment sets all three date pickers to today.
            dpDatum.SelectedDate =
            dpFaktura.SelectedDate =
            dpIsporuka.SelectedDate = DateTime.Today;

            txtOpis.Text = "";
            txtPoziv.Text = "";
            txtBrFak.Text = "";
            txtNarudzba.Text = "";
            txtFisk.Text = "";

            txtNapomenaSadrzaj.Text = "";
            cmbNapomena.SelectedItem = null;
            cmbNapomena.Text = "";

            txtRok.Text = "0";

            chkPlaceno.IsChecked = false;

            // Resets the single-line entry panel and focuses quick search before totals are
            // recalculated.
            NoviStavak();

            Recalc(reloadKalk: true);

            _snimljen = false;

            AzurirajStatusKnjizenja();

            txtStatus.Text =
                $"Novi dokument {_dok.BrDok} — RADNI, nije knjižen.";

            await OsvjeziZakljucavanjeAsync();
        }
        /// <summary>
        /// Clears the single-line entry panel; setting _edit to null makes NapraviStavku number the
        /// next line as Count + 1.
        /// </summary>
        private void NoviStavak()
        {
            _edit = null;

            grid.SelectedItem = null;

            cmbRoba.SelectedIndex = -1;
            _odabranaRoba = null;

            txtBarKod.Text = "";
            txtJmj.Text = "";
            txtTarifa.Text = "";

            // Quantity defaults to 1 while every price field starts at 0.
            txtKolicina.Text = "1";

            txtRasp.Text = "";
            txtPdvProc.Text = "";

            txtFc.Text = "0";
            txtZt.Text = "0";
            txtNc.Text = "0";

            txtRuc.Text = "0";

            txtCijena.Text = "0";
            txtDuzCijena.Text = "0";

            txtRabat.Text = "0";
            txtKrajnjaCijena.Text = "0";

            // Namjerno bez ikakvog sadržaja: nakon snimanja novi unos je spreman za novi artikal ili potpuno tipkanje.
            _brzaPretragaPopunjava = true;
            // The flag is raised only while the search box is cleared, and finally lowers it even
            // if setting Text throws.
            try { txtBrzaPretraga.Text = ""; }
            finally { _brzaPretragaPopunjava = false; }

            popupBrzaPretraga.IsOpen = false;
            txtBrzaPretraga.Focus();
        }

        /// <summary>
        /// Fills the entry panel from a chosen goods record using current-culture formats: N2 for
        /// VAT, N3 for stock, N4 for prices.
        /// </summary>
        private void PopuniRoba(Roba r)
        {
            _odabranaRoba = r;

            cmbRoba.SelectedItem = r;

            txtBarKod.Text = r.BarKod;
            txtJmj.Text = r.Jmj;
            txtTarifa.Text = r.Tarifa;

            txtPdvProc.Text = r.PdvProc.ToString("N2");
            txtRasp.Text = r.Kolicina.ToString("N3");

            txtFc.Text = r.Fc.ToString("N4");
            txtNc.Text = r.Nc.ToString("N4");

            // Početni prijedlog iz šifrarnika. Konačnu posebnu cijenu komitenta pripremi
            // PrimijeniCijenuOdredistaAsync.
            txtCijena.Text = r.Cijena.ToString("N4");
            // Before any customer-specific price is applied, the wholesale and final prices start
            // at the catalogue price with no discount.
            txtDuzCijena.Text = r.Cijena.ToString("N4");
            txtRabat.Text = "0";
            txtKrajnjaCijena.Text = r.Cijena.ToString("N4");

            Recalc(reloadKalk: true);
            // Not awaited, so this method returns after Recalc while the price adjustment may
            // still be running.
            _ = PrimijeniCijenuOdredistaAsync(r);
        }

        /// <summary>
        /// Validates the entry panel and builds a new line from it; any failed check throws with a
        /// message for the user.
        /// </summary>
        private RobnaStavka NapraviStavku()
        {
            // The explicitly chosen goods take precedence over the combo box selection.
            Roba? r = _odabranaRoba ?? cmbRoba.SelectedItem as Roba;

            if (r == null)
                throw new InvalidOperationException("Odaberi robu.");

            // Only visible, non-blank numeric boxes are checked; the first unparsable one gets
            // focus before the error is thrown.
            foreach (TextBox textBox in new[]
            {
                txtKolicina, txtFc, txtZt, txtNc, txtCijena, txtDuzCijena, txtRabat, txtPdvProc
            })
            {
                if (!textBox.IsVisible || string.IsNullOrWhiteSpace(textBox.Text))
                    continue;
                if (!DecimalInput.TryParseDouble(textBox.Text, out _))
                {
                    textBox.Focus();
                    throw new InvalidOperationException("Provjeri označeno brojčano polje. Primjer: 702,20.");
                }
            }

            double kolicina = D(txtKolicina);
            double fc = D(txtFc);
            double zt = D(txtZt);
            double nc = D(txtNc);
            double cijena = D(txtCijena);

            // Quantity must be positive.
            if (kolicina <= 0)
                throw new InvalidOperationException("Količina mora biti veća od nule.");

            // A zero or negative price is accepted only on TipDok 132.
            if (cijena <= 0 && _dok.TipDok != 132)
                throw new InvalidOperationException("Cijena robe ne može biti manja ili jednaka nuli.");

            // Ako NC nije ručno unesen, računa se iz FC + ZT.
            if (nc == 0 && (fc != 0 || zt != 0))
            {
                // Nc stays as typed unless it is 0 while Fc or ZavisniTrosak is not.
                nc = IzracunajNcIzFcIZt(
                    fc,
                    zt,
                    D(txtPdvProc));
            }

            double ruc = IzracunajRucPoTipu(
                nc,
                cijena,
                D(txtPdvProc),
                D(txtRabat));

            // An edited line keeps its Rbr; a new line on a document with three lines gets 4.
            // Barcode and unit come from the boxes, the name from the goods.
            return new RobnaStavka
            {
                Rbr = _edit?.Rbr ?? _dok.Stavke.Count + 1,

                SifRob = r.SifRob,
                BarKod = txtBarKod.Text,
                NazivRobe = r.Naziv,
                Jmj = txtJmj.Text,

                Kolicina = kolicina,

                Fc = fc,
                ZavisniTrosak = zt,
                Nc = nc,

                Ruc = ruc,

                Cijena = cijena,
                DuzCijena = D(txtDuzCijena),
                Rabat = D(txtRabat),
                PdvProc = D(txtPdvProc)
            };
        }

        /// <summary>
        /// Copies the header controls into _dok; a missing date becomes today.
        /// </summary>
        private void SyncHeader()
        {
            _dok.Datum = dpDatum.SelectedDate ?? DateTime.Today;
            _dok.FakDat = dpFaktura.SelectedDate ?? DateTime.Today;
            _dok.DopDat = dpIsporuka.SelectedDate ?? DateTime.Today;

            // A selected komitent always wins; without one, sales documents become retail "K" with
            // zero ids, a "-" type just clears the id, and any other type is left untouched.
            if (cmbKomitent.SelectedItem is Komitent k)
            {
                _dok.KomitId = k.Sifra;
                _dok.TipKom = k.Tip;
            }
            else if (talriNix.Shared.Fiscal.RetailCustomerRules.IsSalesDocument(_dok.TipDok))
            {
                // Fiskalni račun ne traži kupca.
                _dok.TipKom = "K";
                _dok.KomitId = 0;
                _dok.VoziloId = 0;
            }
            else if (_dok.TipKom == "-")
            {
                _dok.KomitId = 0;
            }

            _dok.Opis = txtOpis.Text;
            _dok.BrDop = txtPoziv.Text;
            _dok.BrFak = txtBrFak.Text;
            _dok.Placeno = chkPlaceno.IsChecked == true;
            _dok.RokPl = I(txtRok);
            _dok.Napomena = txtNapomenaSadrzaj.Text.Trim();
            _dok.Pdv = chkPdv.IsChecked == true;
            _dok.FiskRacun = I(txtFisk);
        }

        /// <summary>
        /// Reverse of SyncHeader: shows _dok in the header controls, clears the entry panel and
        /// refreshes totals and status.
        /// </summary>
        private void PrikaziDokumentNaFormi()
        {
            txtBrDok.Text = _dok.BrDok.ToString();

            dpDatum.SelectedDate = _dok.Datum;
            dpFaktura.SelectedDate = _dok.FakDat;
            dpIsporuka.SelectedDate = _dok.DopDat;

            txtOpis.Text = _dok.Opis;
            txtPoziv.Text = _dok.BrDop;
            txtBrFak.Text = _dok.BrFak;

            txtNapomenaSadrzaj.Text = _dok.Napomena;
            cmbNapomena.SelectedItem = null;
            cmbNapomena.Text = "";

            chkPlaceno.IsChecked = _dok.Placeno;

            chkPdv.IsChecked = _dok.Pdv;
            txtRok.Text = _dok.RokPl.ToString();
            // A fiscal number of 0 is shown as an empty box.
            txtFisk.Text = _dok.FiskRacun == 0 ? "" : _dok.FiskRacun.ToString();

            // The komitent is matched on both type and code; without a match the combo box is
            // cleared.
            cmbKomitent.SelectedItem = _komitenti.FirstOrDefault(x =>
                x.Tip == _dok.TipKom &&
                x.Sifra == _dok.KomitId);

            grid.Items.Refresh();

            NoviStavak();

            Recalc(reloadKalk: true);

            AzurirajStatusKnjizenja();
        }

        /// <summary>
        /// Buttons are looked up by name and skipped when absent. Booking needs an unbooked
        /// document in an open period, finance needs a booked, numbered one, fiscalization exists
        /// only for type 101, and conversion to an invoice needs a saved, numbered type 102.
        /// </summary>
        private void AzurirajStatusKnjizenja()
        {
            if (FindName("btnKnjizi") is Button knjizi)
                knjizi.IsEnabled = !_dok.Knjizeno && !_periodZakljucan;

            if (FindName("btnFinansije") is Button finansije)
                finansije.IsEnabled = _dok.Knjizeno && _dok.BrDok > 0 && !_periodZakljucan;

            if (FindName("btnFiskalizuj") is Button fiskalizuj)
            {
                fiskalizuj.Visibility = _dok.TipDok == 101
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                fiskalizuj.IsEnabled = _dok.TipDok == 101 && _dok.Knjizeno && _dok.BrDok > 0;
            }

            if (FindName("btnPretvoriURacun") is Button pretvoriURacun)
                pretvoriURacun.IsEnabled = _dok.TipDok == 102 && _snimljen && _dok.BrDok > 0;

            txtOpisDokumentaForme.Text = _dok.Knjizeno
       ? "KNJIŽEN dokument — robno stanje i cijene su provedeni"
       : "RADNI dokument — Snimi čuva dokument; Knjiži provodi stanje i cijene";

            txtFinansijskiStatus.Text = _dok.Knjizeno
                ? "ROBNO: ✓ knjiženo   |   KUF/KIF: —   |   GK: —"
                : "ROBNO: radni   |   KUF/KIF: —   |   GK: —";

            // Remote status refreshes start only for a numbered document and run without being
            // awaited.
            if (_dok.BrDok > 0)
            {
                _ = OsvjeziFinansijskiStatusAsync();
                _ = OsvjeziFiskalniStatusAsync();
            }
            else
            {
                txtFiskalniStatus.Text = "FISKAL: —";
            }
            PrimijeniGridEditabilnost();
        }
    }
}
