/*
 * Handles editing of goods document lines, both directly in the DataGrid and through the classic
 * entry form, plus the document header and due date. In the grid, choosing an article copies its
 * data into the row, recalculates it and moves focus to the quantity column. A committed cell is
 * either resolved to an article or recalculated through PreracunajGridStavku. The Enter, Insert,
 * F2 and Delete keys drive navigation and row handling. After every change the code clears
 * _snimljen and calls Recalc. _syncRokDatumi and _brzaPretragaPopunjava are raised around
 * programmatic text changes and reset in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Xml.Linq;
using talriNix.Shared.Fiscal;
using Microsoft.Data.SqlClient;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
namespace FinansWpf;

public partial class MainWindow : Window
{
    private void PopuniGridRedRobom(RobnaStavka s, Roba r)
    {
        // Keeps a quantity the worker already typed: 5 stays 5, while 0 or a negative value
        // becomes 1.
        var postojecaKolicina = s.Kolicina > 0 ? s.Kolicina : 1;
        var izRobe = GridStavkaIzRobe(r);
        s.SifRob = izRobe.SifRob;
        s.BarKod = izRobe.BarKod;
        s.NazivRobe = izRobe.NazivRobe;
        s.Jmj = izRobe.Jmj;
        s.Kolicina = postojecaKolicina;
        // The display text of the Artikal column is built as "code — name" from the copied article
        // data.
        s.GridArtikalUpit = $"{izRobe.SifRob} — {izRobe.NazivRobe}";
        s.Fc = izRobe.Fc;
        s.UlaznaBaznaFc = izRobe.UlaznaBaznaFc;
        // Input and output discounts are reset to zero, so a discount from the previous article
        // does not carry over to the new one.
        s.UlazniRabat = 0;
        s.Nc = izRobe.Nc;
        s.ZavisniTrosak = izRobe.ZavisniTrosak;
        s.Cijena = izRobe.Cijena;
        s.DuzCijena = izRobe.DuzCijena;
        s.Rabat = 0;
        s.PdvProc = izRobe.PdvProc;
        PredloziGridMarzuAsync(s);
        // The row is recalculated as if Cijena had changed. This leaves Nc as copied and sends the
        // calculation to the branch that derives Ruc from Nc, Cijena, PdvProc and Rabat.
        PreracunajGridStavku(s, nameof(RobnaStavka.Cijena));
        // For document types 51 and 54 the destination price is applied in the background, without
        // waiting for it to finish.
        if (_dok.TipDok is 51 or 54)
            _ = PrimijeniCijenuOdredistaGridAsync(s, r);
        _snimljen = false;
        _gridRobaPopup.IsOpen = false;
        Recalc(true);

        // Kad biranje dolazi iz editora u koloni Artikal, ubaci tekst odmah bez rekurzivnog TextChanged eventa.
        if (_gridRobaEditor != null && !string.IsNullOrWhiteSpace(_gridRobaPolje))
        {
            // The handler is detached before Text is assigned, so setting the text does not raise
            // TextChanged and filter the list again.
            _gridRobaEditor.TextChanged -= GridRobaEditor_TextChanged;
            _gridRobaEditor.Text = s.GridArtikalUpit!;
            _gridRobaEditor.CaretIndex = _gridRobaEditor.Text.Length;
        }

        // Poslije odabira artikla nastavi na polje "KOL." umjesto da ostaneš u koloni Artikal.
        // Tako kucanje, koje se pokrene odmah poslije odabira, upisuje u količinu, a ne ponovo u artikl.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // This runs later, at Input priority. The cell edit and then the row edit are
            // committed before focus moves, so the chosen article is written to the row first.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Only a visible column bound to Kolicina is used. If none exists, focus stays where
            // it is.
            var kolonaKolicina = grid.Columns.FirstOrDefault(c => c.SortMemberPath == nameof(RobnaStavka.Kolicina) && c.Visibility == System.Windows.Visibility.Visible);
            if (kolonaKolicina != null)
            {
                grid.CurrentCell = new DataGridCellInfo(s, kolonaKolicina);
                grid.SelectedItem = s;
                grid.Focus();
                grid.BeginEdit();
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private async void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Nothing is done when grid entry is off, when the edit was cancelled, or when the row is
        // not a RobnaStavka.
        if (!_gridUnosAktivan || e.EditAction != DataGridEditAction.Commit || e.Row.Item is not RobnaStavka s) return;
        var prop = e.Column.SortMemberPath;

        // CellEditEnding is raised before the binding commits, so the TextBox text is pushed into
        // the item here so that s holds the typed value.
        if (e.EditingElement is TextBox tb) tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (Validation.GetHasError(e.EditingElement)) return;

        // Yields to the dispatcher at Background priority so the pending commit finishes before s
        // is read.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

        try
        {
            if (prop == nameof(RobnaStavka.GridArtikalUpit))
            {
                // An article query with text but SifRob still 0 means nothing was picked from the
                // list yet, so only a hint is shown.
                if (s.SifRob == 0 && !string.IsNullOrWhiteSpace(s.GridArtikalUpit))
                {
                    txtStatus.Text = "Artikal još nije potvrđen — izaberi ga iz liste ili pritisni F2.";
                }
            }
            else if (prop is nameof(RobnaStavka.SifRob) or nameof(RobnaStavka.BarKod) or nameof(RobnaStavka.NazivRobe))
            {
                Roba? pronadjena = null;
                if (prop == nameof(RobnaStavka.SifRob) && s.SifRob > 0)
                {
                    // Looks in the locally loaded goods first and asks the repository for this
                    // object only when the code is not there.
                    pronadjena = _robe.FirstOrDefault(x => x.SifRob == s.SifRob)
                        ?? await _repo.DajRobuDetaljnoAsync(_dok.TipObj, _dok.SifObj, s.SifRob);
                }
                else if (prop == nameof(RobnaStavka.BarKod) && !string.IsNullOrWhiteSpace(s.BarKod))
                {
                    // Barcode and name are matched trimmed and case-insensitive, and the first
                    // match wins.
                    pronadjena = _robe.FirstOrDefault(x => string.Equals(x.BarKod?.Trim(), s.BarKod.Trim(), StringComparison.OrdinalIgnoreCase));
                }
                else if (prop == nameof(RobnaStavka.NazivRobe) && !string.IsNullOrWhiteSpace(s.NazivRobe))
                {
                    pronadjena = _robe.FirstOrDefault(x => string.Equals(x.Naziv?.Trim(), s.NazivRobe.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                // A missing code or barcode throws, and the catch below shows the message. A name
                // that is not found is left as typed, with no message.
                if (pronadjena == null)
                {
                    if (prop == nameof(RobnaStavka.SifRob) && s.SifRob > 0)
                        throw new InvalidOperationException($"Roba sa šifrom {s.SifRob} nije pronađena u objektu.");
                    if (prop == nameof(RobnaStavka.BarKod) && !string.IsNullOrWhiteSpace(s.BarKod))
                        throw new InvalidOperationException("Barkod '" + s.BarKod + "' nije pronađen. Pritisni F2 za pretragu robe.");
                }
                else
                {
                    // Fills the row the same way as PopuniGridRedRobom, but without moving focus
                    // or closing the popup.
                    var kolicina = s.Kolicina > 0 ? s.Kolicina : 1;
                    var izRobe = GridStavkaIzRobe(pronadjena);
                    s.SifRob = izRobe.SifRob; s.BarKod = izRobe.BarKod; s.NazivRobe = izRobe.NazivRobe; s.Jmj = izRobe.Jmj; s.Kolicina = kolicina;
                    s.Fc = izRobe.Fc; s.UlaznaBaznaFc = izRobe.UlaznaBaznaFc; s.UlazniRabat = 0; s.Nc = izRobe.Nc; s.ZavisniTrosak = izRobe.ZavisniTrosak; s.Cijena = izRobe.Cijena; s.DuzCijena = izRobe.DuzCijena; s.Rabat = 0; s.PdvProc = izRobe.PdvProc;
                    PredloziGridMarzuAsync(s);
                    PreracunajGridStavku(s, nameof(RobnaStavka.Cijena));
                    if (_dok.TipDok is 51 or 54)
                        _ = PrimijeniCijenuOdredistaGridAsync(s, pronadjena);
                }
            }
            else
            {
                // Any other column is recalculated with its SortMemberPath as the changed field,
                // for example "Fc" or "Ruc".
                PreracunajGridStavku(s, prop);
            }

            _snimljen = false;
            RenumerisiGridStavke();
            Recalc(true);
            // The row commit and layout update are deferred to Background priority, after this
            // handler has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                grid.UpdateLayout();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Exceptions, including the negative-quantity rule in PreracunajGridStavku, end up
            // here as a warning. Values already written to the row are kept.
            MessageBox.Show(ex.Message, "Grid unos", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Grid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // All shortcuts below apply only while grid entry is active.
        if (!_gridUnosAktivan) return;

        // Enter u koloni Artikal mora ostati u editoru da nastavi filtriranje.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Dok radnik kuca u normalno tekstualno polje (npr. FC, količina, cijena), Enter mora
            // prvo završiti edit tog polja. Ako pomjeramo ćeliju dok je editor još otvoren, pravi
            // "311,00" može ostati "31100". Zato pustimo WPF/DataGrid da normalno commit-a editor,
            // a naš skok uradimo tek nakon toga.
            if (System.Windows.Input.Keyboard.FocusedElement is TextBox) return;

            // With no TextBox focused, the current cell is committed and the jump to the next
            // column is deferred until the commit is done.
            if (grid.CurrentCell.Item is RobnaStavka enterStavka && grid.CurrentCell.Column is { } enterKolona)
            {
                e.Handled = true;
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                Dispatcher.BeginInvoke(new Action(() => PomjeriGridEnter(enterStavka, enterKolona)),
                    System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
        }
        // Insert always adds a row, even when the key comes from an editor.
        if (e.Key == System.Windows.Input.Key.Insert)
        {
            e.Handled = true;
            GridDodajRed_Click(sender, new RoutedEventArgs());
            return;
        }
        if (e.Key == System.Windows.Input.Key.F2)
        {
            // F2 changes the article of the selected row, or adds a row when nothing is selected.
            e.Handled = true;
            if (grid.SelectedItem is RobnaStavka)
                GridPromijeniArtikal_Click(sender, new RoutedEventArgs());
            else
                GridDodajRed_Click(sender, new RoutedEventArgs());
            return;
        }
        // Delete from a TextBox is left alone, so text can still be deleted inside an editor.
        if (e.Key == System.Windows.Input.Key.Delete && e.OriginalSource is not TextBox && grid.SelectedItem is RobnaStavka deleteStavka)
        {
            // Rows are removed only while the document is not posted (Knjizeno) and its period is
            // not locked. Otherwise the key is not marked handled.
            if (!_dok.Knjizeno && !_periodZakljucan)
            {
                e.Handled = true;
                _dok.Stavke.Remove(deleteStavka);
                RenumerisiGridStavke();
                _snimljen = false;
                // Items.Refresh makes the renumbered Rbr values show in the grid.
                grid.Items.Refresh();
                Recalc(true);
                return;
            }
        }
    }

    private void PomjeriGridEnter(RobnaStavka stavka, DataGridColumn trenutna)
    {
        // Enter ISKLJUČIVO skače na sljedeću VIDLJIVU kolonu unutar istog reda.
        // Ne forsira "početak reda" — radnik ostaje tamo gdje je tipkao.
        var kolone = grid.Columns
            .Where(c => c.Visibility == System.Windows.Visibility.Visible && !c.IsReadOnly && !string.IsNullOrWhiteSpace(c.SortMemberPath))
            .OrderBy(c => c.DisplayIndex)
            .ToList();

        // The candidate columns are the visible, editable ones that have a SortMemberPath, in
        // display order. With Artikal, KOL. and FC, Enter on KOL. (idx 1) goes to FC. Enter on FC,
        // or on a column outside this list (idx -1), goes to the new-row check.
        var idx = kolone.IndexOf(trenutna);
        if (idx >= 0 && idx + 1 < kolone.Count)
        {
            FokusirajGridCeliju(stavka, kolone[idx + 1]);
            return;
        }

        // Zadnja vidljiva kolona u redu — novi red samo ako dok nije zaključan i stavka ima šifru
        // (prazan "dummy" red ne otvara novi upis kroz Enter beskonačnu petlju).
        if (!_dok.Knjizeno && !_periodZakljucan && stavka.SifRob > 0)
            DodajNoviGridRedIFokus();
    }

    /// <summary>
    /// The order of these steps matters: BeginEdit works on CurrentCell, so the cell must be set,
    /// scrolled into view and focused first.
    /// </summary>
    private void FokusirajGridCeliju(RobnaStavka stavka, DataGridColumn kolona)
    {
        grid.SelectedItem = stavka;
        grid.CurrentCell = new DataGridCellInfo(stavka, kolona);
        grid.ScrollIntoView(stavka, kolona);
        grid.Focus();
        grid.BeginEdit();
    }

    private void DodajNoviGridRedIFokus()
    {
        // Rbr is renumbered right after the row is added anyway. A new row starts with quantity 1
        // and no article.
        var ns = new RobnaStavka { Rbr = _dok.Stavke.Count + 1, Kolicina = 1 };
        _dok.Stavke.Add(ns);
        RenumerisiGridStavke();
        _snimljen = false;
        Recalc(true);
        grid.ScrollIntoView(ns);
        // UpdateLayout makes the row container exist before focus is moved into it.
        grid.UpdateLayout();

        // Prefers the visible, editable Artikal query column and otherwise takes the first
        // visible, editable column.
        var kolonaArtikal = grid.Columns
            .Where(c => c.Visibility == System.Windows.Visibility.Visible && !c.IsReadOnly)
            .OrderBy(c => c.DisplayIndex)
            .FirstOrDefault(c => c.SortMemberPath == nameof(RobnaStavka.GridArtikalUpit))
            ?? grid.Columns.Where(c => c.Visibility == System.Windows.Visibility.Visible && !c.IsReadOnly).OrderBy(c => c.DisplayIndex).FirstOrDefault();
        if (kolonaArtikal != null)
            FokusirajGridCeliju(ns, kolonaArtikal);

        txtStatus.Text = "GRID: novi red — upiši šifru, barkod ili naziv; Enter vodi do kraja reda.";
    }

    /// <summary>
    /// Rbr is numbered from 1 in list order, so it stays continuous after rows are inserted or
    /// deleted.
    /// </summary>
    private void RenumerisiGridStavke()
    {
        for (var i = 0; i < _dok.Stavke.Count; i++)
            _dok.Stavke[i].Rbr = i + 1;
    }

    private void PreracunajGridStavku(RobnaStavka s, string promijenjenoPolje)
    {
        // A negative quantity is rejected only while the document is not posted.
        if (s.Kolicina < 0 && !_dok.Knjizeno)
            throw new InvalidOperationException("Količina ne može biti negativna u direktnom unosu.");

        // For types 1 and 21 the invoice price Fc and its base before the input discount are kept
        // consistent.
        if (_dok.TipDok is 1 or 21)
        {
            if (s.UlaznaBaznaFc <= 0 && s.Fc > 0)
                s.UlaznaBaznaFc = s.Fc;

            // The factor is taken from the discount clamped to 0–100. Fc 90 with a 10% discount
            // gives factor 0.9 and base 100. With a 100% discount the factor is 0, so the base is
            // set equal to Fc instead of dividing by zero.
            var koef = 1 - Math.Clamp(s.UlazniRabat, 0, 100) / 100.0;
            if (promijenjenoPolje == nameof(RobnaStavka.UlazniRabat))
                s.Fc = UlazniRabatObracun.EfektivnaFc(s.UlaznaBaznaFc, s.UlazniRabat);
            else if (promijenjenoPolje is nameof(RobnaStavka.Fc) or nameof(RobnaStavka.FakturnaVrijednost))
                s.UlaznaBaznaFc = koef > 1e-7 ? s.Fc / koef : s.Fc;
        }

        // A change to price, invoice value, discount or dependent cost recomputes Nc forward.
        // PdvProc counts as well, but only for an input calculation.
        if (promijenjenoPolje is nameof(RobnaStavka.Fc)
            or nameof(RobnaStavka.FakturnaVrijednost)
            or nameof(RobnaStavka.UlazniRabat)
            or nameof(RobnaStavka.ZavisniTrosak)
            || (JeUlaznaKalkulacija() && promijenjenoPolje == nameof(RobnaStavka.PdvProc)))
            s.Nc = IzracunajNcIzFcIZt(s.Fc, s.ZavisniTrosak, s.PdvProc);
        else if (promijenjenoPolje == nameof(RobnaStavka.Nc))
            s.ZavisniTrosak = UlaznaKalkulacijaTrosak.IzNc(_dok.TipDok, _dok.TipDok is 1 or 21 && DobavljacJePdvObveznik(), s.Fc, s.Nc, s.PdvProc);

        // An edited Ruc drives a new gross selling price when the document type allows it. For
        // types other than 51 and 54 the retail price follows that price.
        if (promijenjenoPolje == nameof(RobnaStavka.Ruc) && RobniDocumentRules.CanCalculatePriceFromMarkup(_dok.TipDok))
        {
            s.Cijena = PriceCalculation.GrossFromMarkup(s.Nc, s.Ruc, s.PdvProc);
            if (_dok.TipDok is not 51 and not 54)
                s.DuzCijena = s.Cijena;
        }
        else
        {
            // In every other case Ruc is derived from the prices. DuzCijena is filled from Cijena
            // only while it is still zero.
            s.Ruc = IzracunajRucPoTipu(s.Nc, s.Cijena, s.PdvProc, s.Rabat);
            if (s.DuzCijena == 0) s.DuzCijena = s.Cijena;
        }
    }

    private async Task NoviDokumentAsync()
    {
        _recordExists = false;

        // The new number comes from the repository for the current object and document type.
        _dok.BrDok = await _repo.DajNoviDokumentAsync(_dok.TipObj, _dok.SifObj, _dok.TipDok);
        txtBrDok.Text = _dok.BrDok.ToString();
        _dok.Stavke.Clear();
        _troskoviKalkulacije.Clear();
        OsvjeziTroskoveKalkulacijeUi();
        _dok.Knjizeno = false;
        // While the fields are reset, this flag stops the date and Rok handlers from recalculating
        // the due date halfway through. The finally block clears it even if a control throws.
        _syncRokDatumi = true;
        try
        {
            dpDatum.SelectedDate = dpFaktura.SelectedDate = dpIsporuka.SelectedDate = DateTime.Today;
            txtOpis.Text = txtPoziv.Text = txtBrFak.Text = txtFisk.Text = "";
            txtNapomenaSadrzaj.Text = "";
            cmbNapomena.SelectedItem = null;
            cmbNapomena.Text = "";
            // Odmah postavi podrazumijevani rok u UI i u dokument;
            // inače se "Rok" ne preračunava u dospijeće ako prva promjena nije TextChanged event.
            var rokDana = _dok.TipDok > 100
                ? Math.Max(0, _firmaPrintSettings.RokKupciDana)
                : (_dok.TipDok is 1 or 21 ? Math.Max(0, _firmaPrintSettings.RokDobavljaciDana) : 0);
            // Output types (above 100) take the customer term and types 1 and 21 take the supplier
            // term, with negative settings treated as 0. Other types get 0. With 30 days, today
            // plus 30 is written as the due date.
            txtRok.Text = rokDana.ToString();
            txtDospijece.Text = DateTime.Today.AddDays(rokDana).ToString("dd.MM.yyyy.");
        }
        finally
        {
            _syncRokDatumi = false;
        }
        chkPlaceno.IsChecked = false;
        NoviStavak();
        Recalc(true);
        _snimljen = false;
        AzurirajStatusKnjizenja();
        PrimijeniPodrazumijevanoPlacanje(true);
        txtStatus.Text = $"Novi dokument {_dok.BrDok} — RADNI, nije knjižen.";
        // The period lock state is refreshed last, after the new document is fully set up.
        await OsvjeziZakljucavanjeAsync();
    }

    private void FakturaDatum_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while fields are filled programmatically, or before the controls exist.
        if (_syncRokDatumi || txtDospijece == null || txtRok == null) return;
        PreracunajDospijeceIzRoka();
    }

    private void RokPlacanja_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncRokDatumi || txtDospijece == null || dpFaktura == null || dpDatum == null) return;
        PreracunajDospijeceIzRoka();
    }

    private void PreracunajDospijeceIzRoka()
    {
        // VALUTA FAKTURE MORA BITI OSNOVA ZA DOSPIJEĆE.
        // Faktura 12/01, valuta 30 dana => dospijeće 11/02.
        var baza = DatumOsnoveZaValutu();
        var rok = Math.Max(0, I(txtRok));
        txtDospijece.Text = baza.AddDays(rok).ToString("dd.MM.yyyy.");
    }

    private DateTime DatumOsnoveZaValutu()
    {
        // Za izlazne fakture rok se računa od datuma fakture, ne od datuma završetka/otpreme.
        // Za ostale tipove ostaje stara logika: datum fakture, zatim datum dokumenta.
        if (JeIzlazniRacun())
            return (dpDatum.SelectedDate ?? DateTime.Today).Date;

        // The chain is invoice date, then document date, then today. Output invoices 101 and 103
        // use only the document date. Date removes any time part.
        return (dpFaktura.SelectedDate ?? dpDatum.SelectedDate ?? DateTime.Today).Date;
    }

    private bool JeIzlazniRacun() => _dok.TipDok is 101 or 103;

    private void SyncHeader()
    {
        // Copies the header fields from the form into _dok before it is used.
        _dok.Datum = dpDatum.SelectedDate ?? DateTime.Today;
        _dok.FakDat = dpFaktura.SelectedDate ?? DateTime.Today;
        // The delivery date falls back to the document date just set above.
        _dok.DopDat = dpIsporuka.SelectedDate ?? _dok.Datum;
        var komitent = cmbKomitent.SelectedItem as Komitent;
        if (komitent != null)
        {
            _dok.KomitId = komitent.Sifra;
            _dok.TipKom = komitent.Tip;
        }
        else if (RetailCustomerRules.IsSalesDocument(_dok.TipDok))
        {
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
        // UplataId changes only when the combo holds an int value; otherwise the previous value
        // stays.
        if (cmbNacinUplate.SelectedValue is int nu) _dok.UplataId = nu;
        _dok.Placeno = chkPlaceno.IsChecked == true;
        _dok.RokPl = Math.Max(0, I(txtRok));
        _dok.Napomena = txtNapomenaSadrzaj.Text.Trim();
        _dok.Pdv = chkPdv.IsChecked == true;
        _dok.FiskRacun = I(txtFisk);
    }

    /// <summary>
    /// Resets the classic entry form for a new line: quantity 1, amounts 0, no selected article or
    /// base Fc.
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
        txtUlazniRabat.Text = "0";
        txtFakturnoRed.Text = "0";
        txtIzlazniUkupnoRed.Text = "0";
        _ulaznaBaznaFcKlasicni = 0;
        txtKrajnjaCijena.Text = "0";
        _brzaPretragaPopunjava = true;
        // The search text is cleared while the flag is raised, and the flag is reset in finally.
        try { txtBrzaPretraga.Text = ""; } finally { _brzaPretragaPopunjava = false; }
        popupBrzaPretraga.IsOpen = false;
        txtBrzaPretraga.Focus();
    }

    private void PopuniRoba(Roba r)
    {
        // Fills the classic form from the chosen article.
        _odabranaRoba = r;
        cmbRoba.SelectedItem = r;
        _brzaPretragaPopunjava = true;
        try
        {
            txtBrzaPretraga.Text = $"{r.SifRob} — {r.Naziv}";
        }
        finally
        {
            _brzaPretragaPopunjava = false;
        }
        txtBarKod.Text = r.BarKod;
        txtJmj.Text = r.Jmj;
        txtTarifa.Text = r.Tarifa;
        txtPdvProc.Text = r.PdvProc.ToString("N2");
        // Formats differ by field: N2 for VAT, N3 for stock, N4 for prices and N8 for Nc, which
        // keeps its precision when parsed back.
        txtRasp.Text = r.Kolicina.ToString("N3");
        txtFc.Text = r.Fc.ToString("N4");
        _ulaznaBaznaFcKlasicni = r.Fc;
        if (JeUlaznaKalkulacija())
            ResetUlazniPomocniObracun(r.Fc);
        txtNc.Text = r.Nc.ToString("N8");
        txtCijena.Text = r.Cijena.ToString("N4");
        // Retail and final prices both start at the selling price, with no discount.
        txtDuzCijena.Text = r.Cijena.ToString("N4");
        txtRabat.Text = "0";
        txtKrajnjaCijena.Text = r.Cijena.ToString("N4");
        Recalc(true);
        PrimijeniCijenuOdredistaAsync(r);
        PredloziMarzuArtiklaAsync(r);
    }

    private RobnaStavka NapraviStavku()
    {
        // The article comes from the quick search, or else from the combo. With neither, the line
        // cannot be built.
        var r = _odabranaRoba ?? cmbRoba.SelectedItem as Roba ?? throw new InvalidOperationException("Odaberi robu.");

        // Only visible, non-empty numeric fields are checked. The first one that does not parse
        // gets focus and stops the build.
        foreach (var numericInput in new[] { txtKolicina, txtFc, txtZt, txtNc, txtCijena, txtDuzCijena, txtRabat, txtPdvProc, txtUlazniRabat })
        {
            if (numericInput is { IsVisible: true, Text: { } txt } && !string.IsNullOrWhiteSpace(txt) && !talriNix.Shared.Numbers.DecimalInput.TryParseDouble(txt, out _))
            {
                numericInput.Focus();
                throw new InvalidOperationException("Provjeri označeno brojčano polje. Primjer: 702,20.");
            }
        }

        var q = D(txtKolicina);
        var fc = D(txtFc);
        var zt = D(txtZt);
        var nc = D(txtNc);
        var cijena = D(txtCijena);
        // With two sales decimals the price is rounded away from zero: 1.125 becomes 1.13.
        if (ProdajneDecimale == 2) cijena = Math.Round(cijena, 2, MidpointRounding.AwayFromZero);
        if (q <= 0) throw new InvalidOperationException("Količina mora biti veća od nule.");
        // Type 132 is the only type allowed a zero or negative price.
        if (cijena <= 0 && _dok.TipDok != 132) throw new InvalidOperationException("Cijena robe ne može biti manja ili jednaka nuli.");
        // A zero Nc is computed from Fc and the dependent cost only when at least one of them is
        // non-zero.
        if (nc == 0)
        {
            if (fc != 0 || zt != 0)
                nc = IzracunajNcIzFcIZt(fc, zt, D(txtPdvProc));
        }
        var ruc = IzracunajRucPoTipu(nc, cijena, D(txtPdvProc), D(txtRabat));

        // When editing, the line keeps its existing Rbr; otherwise it is numbered after the last
        // line. For an input calculation, the base Fc is the stored value if positive and
        // otherwise Fc, and the discount is clamped to 0–100. Other types use Fc as the base and
        // no input discount.
        return new RobnaStavka
        {
            Rbr = _edit?.Rbr ?? _dok.Stavke.Count + 1,
            SifRob = r.SifRob,
            BarKod = txtBarKod.Text,
            NazivRobe = r.Naziv,
            Jmj = txtJmj.Text,
            Kolicina = q,
            Fc = fc,
            UlaznaBaznaFc = JeUlaznaKalkulacija()
                ? (_ulaznaBaznaFcKlasicni > 0 ? _ulaznaBaznaFcKlasicni : fc)
                : fc,
            UlazniRabat = JeUlaznaKalkulacija() ? Math.Clamp(D(txtUlazniRabat), 0, 100) : 0,
            ZavisniTrosak = zt,
            Nc = nc,
            Ruc = ruc,
            Cijena = cijena,
            DuzCijena = D(txtDuzCijena),
            Rabat = D(txtRabat),
            PdvProc = D(txtPdvProc)
        };
    }
}
