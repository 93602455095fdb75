/*
 * Provides the goods-trading main screen: the user picks an object type (V or M) and an object,
 * and the window shows that object's document list with a live item preview, an article
 * price-and-stock list, the partner list and a dashboard summary. The constructor restores saved
 * selections from UiStateSettings, and the Loaded event runs InitAsync, which checks the
 * connection, ensures schemas and fills the lookup combos before it allows the document and
 * dashboard loads. The _inicijalizacija flag is the shared switch that makes the change handlers
 * do nothing while combos are filled in code, so one user action causes one reload rather than a
 * cascade. Document actions (open, copy, print, unpost, storno, history) load the selected row
 * into a RobniDokument through the repository, call a service or dialog, and then reload the list
 * with restoreLast. Closing writes the current selections back through SacuvajUiStanje.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace FinansWpf.Views;

public partial class RobnoPoslovanjeWindow : Window
{
    /// <summary>
    /// Repository for documents, partners, articles, tariffs and vehicles, built on the main
    /// connection string.
    /// </summary>
    private readonly FinansRepository _repo;
    /// <summary>
    /// Used for schema setup at start and for the period-permission checks that run before
    /// unposting and storno.
    /// </summary>
    private readonly PeriodLockRepository _periodRepo;
    /// <summary>
    /// Supplies the object list and document types; it is the only repository here that also gets
    /// the settings connection string.
    /// </summary>
    private readonly StartupRepository _startup;
    /// <summary>
    /// Loaded once when the field is initialised; every connection string and dialog in this window
    /// takes its values from here.
    /// </summary>
    private readonly RegistrySettings _registry = RegistrySettings.Load();
    /// <summary>
    /// Persisted UI state; handlers change it and SacuvajUiStanje, Otvori, NoviDokument_Click and
    /// Nedavno_DoubleClick save it.
    /// </summary>
    private readonly UiStateSettings _ui = UiStateSettings.Load();
    /// <summary>
    /// Articles of the currently selected object, filtered in memory by CjenikRedovi and
    /// PrimijeniArtikalFilter instead of querying again.
    /// </summary>
    private List<Roba> _artikli = new();
    /// <summary>
    /// All partners; the source for both the partner tab grid and the document partner-filter
    /// combo.
    /// </summary>
    private List<Komitent> _komitenti = new();
    /// <summary>
    /// Document shown in the right-hand preview; StampajDokument_Click reuses it when its four keys
    /// match the selected row.
    /// </summary>
    private RobniDokument? _previewDok;
    /// <summary>
    /// Starts true so selection and text events raised while the constructor sets controls are
    /// ignored until InitAsync has loaded the lookups; handlers also set it briefly around combos
    /// they refill themselves.
    /// </summary>
    private bool _inicijalizacija = true;

    public RobnoPoslovanjeWindow()
    {
        // Controls must exist before the repositories are built and the saved state is applied to
        // them below.
        InitializeComponent();
        _repo = new FinansRepository(_registry.MainConnectionString);
        _periodRepo = new PeriodLockRepository(_registry.MainConnectionString);
        _startup = new StartupRepository(_registry.MainConnectionString, _registry.SettingsConnectionString);
        var session = ErpModuleSession.Current;
        // With no ErpModuleSession the label shows only server and database.
        txtBaza.Text = $"Server: {_registry.Server}   |   Baza: {_registry.Database}" + (session == null ? "" : $"   |   talriNix: {session.UserName} / {session.BazaGodina}");
        if (session != null) Title = $"eSRobno — {session.UserName} — {session.Baza} ({session.BazaGodina})";
        // A default (never saved) start date falls back to one month before today.
        dpOd.SelectedDate = _ui.OdDatuma == default ? DateTime.Today.AddMonths(-1) : _ui.OdDatuma;
        var doDatuma = _ui.DoDatuma == default ? DateTime.Today : _ui.DoDatuma;
        // The end date is never left in the past: a saved end date of the 10th becomes today's
        // date on the 15th, so documents created since then are in range.
        dpDo.SelectedDate = doDatuma.Date < DateTime.Today ? DateTime.Today : doDatuma;
        // Clamp keeps a corrupted saved status inside 0..2 so SelectedIndex cannot be set out of
        // range by stored data.
        cmbStatus.SelectedIndex = Math.Clamp(_ui.Status, 0, 2);
        // Session rights win over the saved choice: MP-only users get index 1, VP-only users get
        // index 0, and only when both or neither right applies (or there is no session) is the
        // saved TipObj used.
        if (session != null && session.CanMP && !session.CanVP) cmbTipObj.SelectedIndex = 1;
        else if (session != null && session.CanVP && !session.CanMP) cmbTipObj.SelectedIndex = 0;
        else cmbTipObj.SelectedIndex = _ui.TipObj == "M" ? 1 : 0;
        // Bound straight to the saved recent list; Otvori rebinds it after adding an entry.
        lstNedavno.ItemsSource = _ui.Recent;
        // The async handler runs InitAsync only as far as its first await before the next Loaded
        // handler runs, so the navigation highlight does not wait for the database.
        Loaded += async (_, _) => await InitAsync();
        Loaded += (_, _) => OsvjeziNavigaciju();
        // Selections are saved on every close, including when InitAsync failed.
        Closing += (_, _) => SacuvajUiStanje();
    }

    /// <summary>
    /// Reads the Tag of the selected ComboBoxItem; with no selection or a null Tag it falls back to
    /// "V".
    /// </summary>
    private string TipObj => cmbTipObj.SelectedItem is System.Windows.Controls.ComboBoxItem item ? Convert.ToString(item.Tag) ?? "V" : "V";
    /// <summary>
    /// Null when no object is selected, which makes most object-based actions below return early.
    /// </summary>
    private Objekat? Objekat => cmbObjekat.SelectedItem as Objekat;

    /// <summary>
    /// Trimmed, current-culture, case-insensitive substring match on Naziv sorted by name; an empty
    /// box matches every article because Contains("") is true.
    /// </summary>
    private IEnumerable<Roba> CjenikRedovi()
    {
        var naziv = txtCjenikNaziv.Text.Trim();
        return _artikli.Where(x => x.Naziv.Contains(naziv, StringComparison.CurrentCultureIgnoreCase)).OrderBy(x => x.Naziv);
    }

    /// <summary>
    /// The null check covers the event firing before the grid field is assigned. This filter and
    /// PrimijeniArtikalFilter both write gridArtikli.ItemsSource, so whichever ran last decides
    /// what the grid shows.
    /// </summary>
    private void CjenikNaziv_Changed(object sender, TextChangedEventArgs e)
    {
        if (gridArtikli != null) gridArtikli.ItemsSource = CjenikRedovi().ToList();
    }

    /// <summary>
    /// Reloads the object's articles first so the printed stock is current, then prints the rows
    /// that match the name box as a five-column table.
    /// </summary>
    private async void Cjenik_Click(object sender, RoutedEventArgs e)
    {
        var objekat = Objekat;
        if (objekat == null) return;
        try
        {
            await UcitajArtikleAsync();
            var redovi = CjenikRedovi().ToList();
            // Nothing matches the name filter: the user is told and no print dialog opens.
            if (redovi.Count == 0) { MessageBox.Show("Nema artikala za zadani naziv."); return; }
            var pd = new PrintDialog();
            if (pd.ShowDialog() != true) return;
            // The page takes the chosen printer's printable area; PositiveInfinity ColumnWidth
            // keeps the FlowDocument in one column instead of splitting it into newspaper columns.
            var doc = new FlowDocument
            {
                PageWidth = pd.PrintableAreaWidth,
                PageHeight = pd.PrintableAreaHeight,
                PagePadding = new Thickness(30),
                ColumnWidth = double.PositiveInfinity,
                FontSize = 11
            };
            doc.Blocks.Add(new Paragraph(new Bold(new Run("Cjenik i lager — " + objekat.Naziv))) { FontSize = 16 });
            doc.Blocks.Add(new Paragraph(new Run($"Naziv sadrži: {txtCjenikNaziv.Text}   |   {DateTime.Today:d}")));
            var tabela = new Table();
            // Star widths are proportions: they sum to 575, so Naziv gets 270/575, about 47% of
            // the table width.
            foreach (var sirina in new[] { 75, 270, 65, 80, 85 })
                tabela.Columns.Add(new TableColumn { Width = new GridLength(sirina, GridUnitType.Star) });
            var grupa = new TableRowGroup();
            tabela.RowGroups.Add(grupa);

            // Local helper that adds one row to the captured group; the header row is bold and all
            // cells share a 3-unit margin.
            void DodajRed(bool zaglavlje, string[] vrijednosti)
            {
                var red = new TableRow();
                foreach (var v in vrijednosti)
                {
                    var p = new Paragraph(new Run(v)) { Margin = new Thickness(3) };
                    if (zaglavlje) p.FontWeight = FontWeights.Bold;
                    red.Cells.Add(new TableCell(p));
                }
                grupa.Rows.Add(red);
            }

            DodajRed(true, new[] { "Šifra", "Naziv", "JMJ", "Lager", "Cijena KM" });
            // Stock is printed with three decimals and price with two, in the current culture
            // format.
            foreach (var r in redovi)
                DodajRed(false, new[] { r.SifRob.ToString(), r.Naziv, r.Jmj, r.Kolicina.ToString("N3"), r.Cijena.ToString("N2") });
            doc.Blocks.Add(tabela);
            // Printing goes through the document paginator; printer errors land in the catch and
            // are shown as a message.
            pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Cjenik i lager");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Cjenik"); }
    }

    // Kontrola zaliha: podešavanja su per objekat i per tip obrade.
    private void KontrolaZalihaPodesenja_Click(object sender, RoutedEventArgs e)
    {
        // The stock-control settings are per object and per type, so an object must be selected.
        var obj = Objekat;
        if (obj == null) { MessageBox.Show("Odaberi objekat."); return; }
        try { new StockControlSettingsWindow(_registry.MainConnectionString, TipObj, obj.Sifra, obj.Naziv) { Owner = this }.ShowDialog(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Podešavanja", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Order matters: the connection test runs first so a bad connection aborts everything; objects
    /// and types load before partners because the partner filter reads the selected document type,
    /// and articles load after an object is selected. The flag is cleared only before documents and
    /// dashboard load, since both return at once while it is set. If any step throws, the flag
    /// stays true and the filter handlers stay inert.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            await _repo.TestConnectionAsync();
            await _periodRepo.OsigurajShemuAsync();
            await _repo.OsigurajKomitentiVozilaShemuAsync();
            await UcitajObjekteITipoveAsync(true);
            await UcitajKomitenteAsync();
            await UcitajArtikleAsync();
            _inicijalizacija = false;
            await UcitajDokumenteAsync(true);
            await UcitajDashboardAsync();
            txtStatus.Text = "SQL konekcija OK";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Robno poslovanje", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Object choice: the code saved for this type in SkladistaPoTipu wins; otherwise, on restore,
    /// the saved SifObj, else code 0. If no object has that code, the first object is taken.
    /// Example: SkladistaPoTipu holds M→3 and TipObj is "M", so object 3 is selected if present.
    /// </summary>
    private async Task UcitajObjekteITipoveAsync(bool restore = false)
    {
        var objekti = await _startup.DajObjekteAsync(TipObj);
        cmbObjekat.ItemsSource = objekti;
        if (objekti.Count > 0)
            cmbObjekat.SelectedItem = objekti.FirstOrDefault(x => x.Sifra == (_ui.SkladistaPoTipu.TryGetValue(TipObj, out var saved) ? saved : restore ? _ui.SifObj : 0)) ?? objekti[0];
        // V objects use the "ROBNOVP" type list and every other type uses "ROBNOMP".
        var tipovi = await _startup.DajTipoveDokumenataAsync(TipObj == "V" ? "ROBNOVP" : "ROBNOMP");
        // A -1 "all documents" entry is put first; UcitajDokumenteAsync turns a negative TipDoku
        // into no type filter.
        var filteri = new List<TipDokumenta> { new() { TipDoku = -1, Opis = "Svi dokumenti" } };
        filteri.AddRange(tipovi);
        cmbTipDok.ItemsSource = filteri;
        // Only on restore is the saved document type reselected; a type change always starts on
        // "all documents".
        cmbTipDok.SelectedItem = restore ? filteri.FirstOrDefault(x => x.TipDoku == _ui.TipDok) ?? filteri[0] : filteri[0];
    }

    /// <summary>
    /// Replaces the cache, shows the full list in the partner grid (dropping any search view) and
    /// rebuilds the filter combo from the new cache.
    /// </summary>
    private async Task UcitajKomitenteAsync()
    {
        _komitenti = await _repo.DajSveKomitenteAsync();
        gridKomitenti.ItemsSource = _komitenti;
        PostaviKomitentFilterPoDokumentu();
    }

    /// <summary>
    /// Rebuilds the partner-filter combo to suit the selected document type and keeps the previous
    /// choice when it still fits.
    /// </summary>
    private void PostaviKomitentFilterPoDokumentu()
    {
        // Can be reached before the combo exists during initialisation.
        if (cmbKomitentFilter == null) return;
        // The previous choice is remembered so it can be matched again by Tip and Sifra after the
        // list is rebuilt, since the entries are new list items.
        var prethodni = cmbKomitentFilter.SelectedItem as Komitent;
        var tip = (cmbTipDok?.SelectedItem as TipDokumenta)?.TipDoku ?? -1;

        // Specifični dokumenti otvaraju samo komitente koji njima stvarno pripadaju.
        string[]? samoTipovi = tip switch
        {
            2 => new[] { TipObj == "V" ? "M" : "V" },
            5 => new[] { "R", "S" },
            6 => new[] { TipObj },
            51 => new[] { TipObj == "V" ? "M" : "V" },
            54 => new[] { TipObj },
            55 => new[] { "S" },
            56 => new[] { "R", "S" },
            _ => null
        };
        // Label for the "no filter" entry. Together with samoTipovi: with TipObj "V" and type 2,
        // only partners of type "M" are offered, under "Svi izvorni objekti".
        var prvaStavka = tip switch
        {
            2 or 6 => "Svi izvorni objekti",
            5 => "Sva proizvodnja / materijalno",
            51 or 54 => "Svi odredišni objekti",
            55 => "Sva skladišta materijala",
            56 => "Sva proizvodnja / materijalno",
            _ => "Svi komitenti"
        };
        // The sentinel has Sifra -1, which UcitajDokumenteAsync ignores, so choosing it means no
        // partner filter.
        var filteri = new List<Komitent> { new() { Tip = "", Sifra = -1, Naziv = prvaStavka } };
        if (samoTipovi != null)
        {
            // When a listed type equals the current object type, the selected object itself is
            // left out. Example: TipObj "V", type 6 lists the V objects except the one being
            // viewed. The list is ordered by type, then name, then code.
            filteri.AddRange(_komitenti.Where(x => samoTipovi.Contains(x.Tip) && (x.Tip != TipObj || x.Sifra != (Objekat?.Sifra ?? -999)))
                .OrderBy(x => x.Tip).ThenBy(x => x.Naziv).ThenBy(x => x.Sifra));
        }
        else if (tip is not (0 or 4 or 52))
        {
            // Every other type except 0, 4 and 52 gets ordinary partners of types K, D and F by
            // name; types 0, 4 and 52 get only the sentinel.
            filteri.AddRange(_komitenti.Where(x => x.Tip is "K" or "D" or "F").OrderBy(x => x.Naziv));
        }
        cmbKomitentFilter.ItemsSource = filteri;
        // If the previous partner is not in the new list, SelectedItem becomes null and the next
        // line falls back to the sentinel.
        if (prethodni != null) cmbKomitentFilter.SelectedItem = filteri.FirstOrDefault(x => x.Tip == prethodni.Tip && x.Sifra == prethodni.Sifra);
        if (cmbKomitentFilter.SelectedIndex < 0) cmbKomitentFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// With no object, the cache keeps its previous contents; otherwise the object's articles
    /// replace it and the grid shows them through the name filter.
    /// </summary>
    private async Task UcitajArtikleAsync()
    {
        if (Objekat == null) return;
        _artikli = await _repo.DajRobuAsync(TipObj, Objekat.Sifra, 2, -1);
        gridArtikli.ItemsSource = CjenikRedovi().ToList();
    }

    /// <summary>
    /// Builds the query from the combos, dates and number box and shows the result. restoreLast
    /// reselects the document last opened from this window when it belongs to the same object.
    /// </summary>
    private async Task UcitajDokumenteAsync(bool restoreLast = false)
    {
        // Skipped during initialisation and while a handler refills combos, so intermediate
        // selections do not each trigger a query.
        if (_inicijalizacija || Objekat == null) return;
        // Document type -1 ("all") becomes null, meaning no type filter.
        var tip = cmbTipDok.SelectedItem is TipDokumenta td && td.TipDoku >= 0 ? td.TipDoku : (int?)null;
        string? komitentTip = null; int? komitentSif = null;
        // The partner filter is used only when a real partner (Sifra >= 0) is chosen.
        if (cmbKomitentFilter.SelectedItem is Komitent ko && ko.Sifra >= 0) { komitentTip = ko.Tip; komitentSif = ko.Sifra; }
        // The status filter comes from the selected item's numeric Tag and defaults to 0 when it
        // is missing or not a number.
        var status = cmbStatus.SelectedItem is System.Windows.Controls.ComboBoxItem si && int.TryParse(si.Tag?.ToString(), out var s) ? s : 0;
        // Empty date pickers fall back to one month back and today; the number box text goes to
        // the query as typed.
        var rows = await _repo.DajListuDokumenataAsync(TipObj, Objekat.Sifra, dpOd.SelectedDate ?? DateTime.Today.AddMonths(-1), dpDo.SelectedDate ?? DateTime.Today, tip, komitentTip, komitentSif, status, txtBroj.Text);
        gridDokumenti.ItemsSource = rows;
        txtStatus.Text = $"Prikazano {rows.Count} dokumenata";
        DokumentListaRed? restored = null;
        // The saved last document counts only if it belongs to the same object type and code;
        // otherwise, or when it is not in the result, the first row is selected.
        if (restoreLast && _ui.LastTipObj == TipObj && _ui.LastSifObj == Objekat.Sifra)
            restored = rows.FirstOrDefault(x => x.TipDok == _ui.LastTipDok && x.BrDok == _ui.LastBrDok);
        gridDokumenti.SelectedItem = restored ?? rows.FirstOrDefault();
        if (gridDokumenti.SelectedItem != null) gridDokumenti.ScrollIntoView(gridDokumenti.SelectedItem);
        // The preview follows the final selection; with an empty result it clears the detail
        // panel.
        await UcitajPreviewAsync(gridDokumenti.SelectedItem as DokumentListaRed);
    }

    /// <summary>
    /// With no row, the detail panel is cleared and _previewDok reset so printing cannot reuse a
    /// stale document.
    /// </summary>
    private async Task UcitajPreviewAsync(DokumentListaRed? d)
    {
        if (d == null)
        {
            _previewDok = null;
            gridStavke.ItemsSource = null;
            txtDetBroj.Text = "Odaberi dokument";
            txtDetKomitent.Text = txtDetDatum.Text = txtDetStatus.Text = txtDetUkupno.Text = "";
            return;
        }
        // Lijeva lista ostaje lagana, ali desni pregled odmah pokazuje stavke.
        try
        {
            var rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
            // The document is looked up by its four keys; when the lookup finds nothing the method
            // leaves the panel as it was.
            if (!await _repo.UcitajDokumentAsync(rd)) return;
            // Cached so printing the same row does not load it again.
            _previewDok = rd;
            gridStavke.ItemsSource = rd.Stavke;
            // The header texts come from the list row, not from the loaded document.
            txtDetBroj.Text = $"{d.NazivDokumenta}   {d.Broj}";
            txtDetKomitent.Text = string.IsNullOrWhiteSpace(d.Komitent) ? "Bez komitenta" : d.Komitent;
            txtDetDatum.Text = $"Datum: {d.Datum:dd.MM.yyyy}";
            txtDetStatus.Text = d.Knjizeno ? "✓ KNJIŽEN" : "● RADNI — NIJE KNJIŽEN";
            txtDetUkupno.Text = $"{d.Iznos:N2} KM";
        }
        catch (Exception ex)
        {
            // A failed preview is reported only in the status bar, so moving through the list is
            // not interrupted by dialogs.
            gridStavke.ItemsSource = null;
            _previewDok = null;
            txtStatus.Text = $"Preview nije učitan: {ex.Message}";
        }
    }

    /// <summary>
    /// Copies the current selections into _ui and saves them. SkladistaPoTipu keeps a separate
    /// object per type, so switching between V and M returns to the object last used for each.
    /// </summary>
    private void SacuvajUiStanje()
    {
        _ui.TipObj = TipObj;
        _ui.SifObj = Objekat?.Sifra ?? 0;
        if (Objekat != null) _ui.SkladistaPoTipu[TipObj] = Objekat.Sifra;
        _ui.TipDok = (cmbTipDok.SelectedItem as TipDokumenta)?.TipDoku ?? -1;
        // Same Tag parsing as in UcitajDokumenteAsync, so the saved value matches what the filter
        // used.
        _ui.Status = cmbStatus.SelectedItem is System.Windows.Controls.ComboBoxItem si && int.TryParse(si.Tag?.ToString(), out var s) ? s : 0;
        _ui.OdDatuma = dpOd.SelectedDate ?? DateTime.Today.AddMonths(-1);
        _ui.DoDatuma = dpDo.SelectedDate ?? DateTime.Today;
        _ui.Save();
    }

    /// <summary>
    /// The rights check runs before the flag check so even a change made in code is reverted.
    /// Resetting SelectedIndex raises this handler again; the new type is allowed and the flag is
    /// true, so that nested call returns at once.
    /// </summary>
    private async void TipObj_Changed(object sender, SelectionChangedEventArgs e)
    {
        var session = ErpModuleSession.Current;
        if (session != null && ((TipObj == "M" && !session.CanMP) || (TipObj == "V" && !session.CanVP)))
        {
            _inicijalizacija = true;
            // Moves to index 1 when the VP right is missing and to index 0 otherwise.
            cmbTipObj.SelectedIndex = !session.CanVP ? 1 : 0;
            _inicijalizacija = false;
            MessageBox.Show("Nemate pravo pristupa odabranom tipu robnog prometa.", "eSRobno", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_inicijalizacija) return;
        try
        {
            // Refilling the object and type combos raises their change events; the flag makes
            // those handlers return, and the finally clears it even if the load fails.
            _inicijalizacija = true;
            try { await UcitajObjekteITipoveAsync(); }
            finally { _inicijalizacija = false; }
            // One ordered reload for the new type follows, and the selections are then saved.
            await UcitajArtikleAsync();
            await UcitajDokumenteAsync();
            await UcitajDashboardAsync();
            SacuvajUiStanje();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Robno poslovanje", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Shared handler for the filter controls; the sender tells which one changed, and both the
    /// type and the object change need extra work before or after the reload.
    /// </summary>
    private async void Filter_Changed(object sender, EventArgs e)
    {
        if (_inicijalizacija) return;
        // When the document type changes, the partner filter is rebuilt first with the flag set,
        // so the combo's own change event does not start a second reload.
        var tipDokumentaPromijenjen = ReferenceEquals(sender, cmbTipDok);
        if (tipDokumentaPromijenjen)
        {
            _inicijalizacija = true;
            PostaviKomitentFilterPoDokumentu();
            _inicijalizacija = false;
        }

        try
        {
            await UcitajDokumenteAsync();
            // A new object changes which partners are left out of the filter (the object itself),
            // which articles are cached and what the dashboard shows.
            if (ReferenceEquals(sender, cmbObjekat))
            {
                _inicijalizacija = true;
                PostaviKomitentFilterPoDokumentu();
                _inicijalizacija = false;
                await UcitajArtikleAsync();
                await UcitajDashboardAsync();
            }
            SacuvajUiStanje();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Robno poslovanje", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Runs a query on every keystroke in the number box.
    /// </summary>
    private async void Broj_Changed(object sender, TextChangedEventArgs e)
    {
        try { if (!_inicijalizacija) await UcitajDokumenteAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Robno poslovanje", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// A manual refresh keeps the last-opened document selected when it is still listed.
    /// </summary>
    private async void OsvjeziDokumente_Click(object sender, RoutedEventArgs e) => await UcitajDokumenteAsync(true);
    /// <summary>
    /// Ignored while lists are filled in code; UcitajDokumenteAsync loads the preview itself then.
    /// </summary>
    private async void GridDokumenti_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_inicijalizacija) await UcitajPreviewAsync(gridDokumenti.SelectedItem as DokumentListaRed);
    }

    /// <summary>
    /// Because TipObj falls back to "V", the type test fails only when the selected item's Tag is
    /// something other than M or V.
    /// </summary>
    private void PolovnaVozila_Click(object sender, RoutedEventArgs e)
    {
        if (Objekat == null || TipObj is not ("M" or "V")) { MessageBox.Show("Odaberi MP ili VP objekat."); return; }
        new PolovnaVozilaWindow(TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
        // The list reloads after the modal window closes; the task is not awaited.
        _ = UcitajDokumenteAsync(true);
    }

    /// <summary>
    /// Records the document in the recent list and opens it modally in MainWindow, then reloads the
    /// list with the same document selected.
    /// </summary>
    private void Otvori(DokumentListaRed d)
    {
        var objekatNaziv = Objekat?.Naziv ?? "";
        _ui.RememberDocument(d.TipObj, d.SifObj, d.TipDok, d.BrDok, d.NazivDokumenta, d.Komitent);
        // Setting ItemsSource to null and back makes the ListBox read the recent list again.
        lstNedavno.ItemsSource = null; lstNedavno.ItemsSource = _ui.Recent;
        new MainWindow(d.TipObj, d.SifObj, d.TipDok, d.NazivDokumenta, objekatNaziv, d.BrDok) { Owner = this }.ShowDialog();
        _ = UcitajDokumenteAsync(true);
    }
    private void OtvoriDokument_Click(object sender, RoutedEventArgs e) { if (gridDokumenti.SelectedItem is DokumentListaRed d) Otvori(d); else MessageBox.Show("Odaberi dokument."); }
    private void GridDokumenti_DoubleClick(object sender, MouseButtonEventArgs e) { if (gridDokumenti.SelectedItem is DokumentListaRed d) Otvori(d); }

    /// <summary>
    /// Asks for type, object and document type, saves those choices to _ui, and opens an empty
    /// MainWindow (null document number) for a new document.
    /// </summary>
    private void NoviDokument_Click(object sender, RoutedEventArgs e)
    {
        var izbor = new DlgTipDokumenta { Owner = this };
        if (izbor.ShowDialog() != true) return;
        _ui.TipObj = izbor.TipObj;
        _ui.SifObj = izbor.SifObj;
        _ui.TipDok = izbor.TipDok;
        _ui.Save();
        new MainWindow(izbor.TipObj, izbor.SifObj, izbor.TipDok, izbor.OpisTipa, izbor.NazivObjekta, null) { Owner = this }.ShowDialog();
        // A range ending before today is widened to today so the new document can appear in the
        // reloaded list.
        if ((dpDo.SelectedDate ?? DateTime.Today).Date < DateTime.Today)
            dpDo.SelectedDate = DateTime.Today;
        _ = UcitajDokumenteAsync(true);
    }

    /// <summary>
    /// Prints the selected document, reusing the preview copy when its four keys match the row and
    /// loading a fresh one otherwise.
    /// </summary>
    private async void StampajDokument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridDokumenti.SelectedItem is not DokumentListaRed d) { MessageBox.Show("Odaberi dokument."); return; }
            var rd = _previewDok;
            if (rd == null || rd.TipObj != d.TipObj || rd.SifObj != d.SifObj || rd.TipDok != d.TipDok || rd.BrDok != d.BrDok)
            {
                rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
                if (!await _repo.UcitajDokumentAsync(rd)) throw new InvalidOperationException("Dokument nije pronađen.");
            }
            _ui.RememberDocument(d.TipObj, d.SifObj, d.TipDok, d.BrDok, d.NazivDokumenta, d.Komitent);
            // Without a selected object the heading falls back to type plus code, e.g. "V3".
            await DokumentStampanjeService.PregledAsync(this, _repo, rd, Objekat?.Naziv ?? $"{d.TipObj}{d.SifObj}");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Štampa", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// This dialog and the ones below act on the selected object, so each returns when none is
    /// chosen.
    /// </summary>
    private void Pazar_Click(object sender, RoutedEventArgs e)
    {
        if (Objekat == null) return;
        new DlgPazar(_registry.MainConnectionString, TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
    }


    private void ZavisniTroskovi_Click(object sender, RoutedEventArgs e)
    {
        if (Objekat == null) return;
        new DlgZavisniTroskovi(_registry.MainConnectionString, TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
    }

    private void FiskalnaPodesenja_Click(object sender, RoutedEventArgs e)
    {
        if (Objekat == null) return;
        new DlgFiskalnaPodesenja(_registry.MainConnectionString, TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
    }

    private void NivelacijePopis_Click(object sender, RoutedEventArgs e)
    {
        if (Objekat == null) return;
        new DlgNivelacijePopis(_registry.MainConnectionString, _registry.SettingsConnectionString, TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// The dashboard is refreshed after the min/max dialog closes.
    /// </summary>
    private void MinMaxNarudzba_Click(object sender, RoutedEventArgs e)
    {
        if (Objekat == null) return;
        new DlgMinMaxNarudzba(_registry.MainConnectionString, TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
        _ = UcitajDashboardAsync();
    }

    /// <summary>
    /// Works across objects and needs no selection.
    /// </summary>
    private void PrometDobavljacaKupci_Click(object sender, RoutedEventArgs e)
    {
        new DlgPrometDobavljacaPoKupcima(_registry.MainConnectionString) { Owner = this }.ShowDialog();
    }


    /// <summary>
    /// The object code is passed only when the current type is V; otherwise the dialog gets null.
    /// </summary>
    private void Tkv_Click(object sender, RoutedEventArgs e)
    {
        var objekat = TipObj == "V" && Objekat != null ? Objekat.Sifra : (int?)null;
        new DlgTkv(_registry.MainConnectionString, objekat) { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// Same rule as Tkv_Click, for type M.
    /// </summary>
    private void Tkm_Click(object sender, RoutedEventArgs e)
    {
        var objekat = TipObj == "M" && Objekat != null ? Objekat.Sifra : (int?)null;
        new DlgTkm(_registry.MainConnectionString, objekat) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Only for an M object; the dashboard is refreshed after the dialog closes.
    /// </summary>
    private void KnjizenjeMp_Click(object sender, RoutedEventArgs e)
    {
        if (TipObj != "M" || Objekat == null) { MessageBox.Show("Periodično knjiženje je namijenjeno maloprodajnom (M) objektu."); return; }
        new DlgMpPeriodicnoKnjizenje(_registry.MainConnectionString, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
        _ = UcitajDashboardAsync();
    }

    private void AutomatikaPodesenja_Click(object sender, RoutedEventArgs e)
    {
        new DlgAutomatskoKnjizenjePodesenja(_registry.MainConnectionString) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Passes both connection strings along with the current object.
    /// </summary>
    private void Izvjestaji_Click(object sender, RoutedEventArgs e)
    {
        if (Objekat == null) return;
        new DlgPrometArtikala(_registry.MainConnectionString, _registry.SettingsConnectionString, TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The source is loaded before the confirmation, so a missing document is reported without
    /// asking. After the copy the list is reloaded, the new working copy opens for editing, and the
    /// list is reloaded again with it selected.
    /// </summary>
    private async void KopirajDokument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridDokumenti.SelectedItem is not DokumentListaRed d) { MessageBox.Show("Odaberi dokument."); return; }
            var src = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
            if (!await _repo.UcitajDokumentAsync(src)) throw new InvalidOperationException("Dokument nije pronađen.");
            if (MessageBox.Show($"Kopirati {d.NazivDokumenta} {d.Broj} u novi RADNI dokument istog tipa?", "Kopiranje dokumenta", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var novi = await _repo.KopirajKaoNoviAsync(src);
            txtStatus.Text = $"Kreirana kopija: {novi.TipObj}{novi.SifObj}/{novi.TipDok}-{novi.BrDok}";
            await UcitajDokumenteAsync();
            new MainWindow(novi.TipObj, novi.SifObj, novi.TipDok, d.NazivDokumenta, Objekat?.Naziv ?? "", novi.BrDok) { Owner = this }.ShowDialog();
            await UcitajDokumenteAsync(true);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Kopiranje dokumenta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Loads the history and linked documents of the selected row and shows them with a title built
    /// from its name and number.
    /// </summary>
    private async void IstorijaDokumenta_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridDokumenti.SelectedItem is not DokumentListaRed d) { MessageBox.Show("Odaberi dokument."); return; }
            var stavke = await _repo.DajIstorijuDokumentaAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);
            new DlgIstorijaDokumenta(d.NazivDokumenta + "  " + d.Broj + " — istorija i povezani dokumenti", stavke) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Istorija dokumenta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Loads the document and shows the GK/KUF/KIF entries that
    /// AutomatskoKnjizenjeService.PregledAsync returns for it.
    /// </summary>
    private async void PregledFinansijaDokumenta_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridDokumenti.SelectedItem is not DokumentListaRed d) { MessageBox.Show("Odaberi dokument."); return; }
            var rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
            if (!await _repo.UcitajDokumentAsync(rd)) throw new InvalidOperationException("Dokument nije pronađen.");
            var svi = await new AutomatskoKnjizenjeService(_registry.MainConnectionString).PregledAsync(rd);
            new DlgFinansijskiPregled(rd, svi, true) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Pregled GK/KUF/KIF", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// The period check uses the document's own date and runs before anything is loaded or
    /// confirmed. The confirmation warns that dependent transactions must be unposted first; the
    /// service's message is shown and the list reloaded.
    /// </summary>
    private async void RasknjiziCijeliDokument_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridDokumenti.SelectedItem is not DokumentListaRed d) { MessageBox.Show("Odaberi dokument."); return; }
            await _periodRepo.ProvjeriDozvoluAsync(d.Datum, "rasknjižavanje cijelog dokumenta");
            var rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
            if (!await _repo.UcitajDokumentAsync(rd)) throw new InvalidOperationException("Dokument nije pronađen.");
            if (MessageBox.Show("Poništiti robno i finansijsko knjiženje, vratiti sačuvane cijene/zalihe i dokument u RADNI status? Zavisni prometi moraju se prvo rasknjižiti.",
                "Rasknjiži cijeli dokument", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var poruka = await new RobnoKnjizenjeService(_registry.MainConnectionString, _repo).RasknjiziAsync(rd);
            MessageBox.Show(poruka, "Rasknjiži", MessageBoxButton.OK, MessageBoxImage.Information);
            await UcitajDokumenteAsync(true);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Rasknjiži", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Unposts only the financial side. The period check runs before the posted check, so a locked
    /// period is reported even for a working document.
    /// </summary>
    private async void RasknjiziFinansijeDokumenta_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridDokumenti.SelectedItem is not DokumentListaRed d) { MessageBox.Show("Odaberi dokument."); return; }
            await _periodRepo.ProvjeriDozvoluAsync(d.Datum, "rasknjižavanje finansija");
            if (!d.Knjizeno) { MessageBox.Show("Radni dokument nema provedeno finansijsko knjiženje."); return; }
            var rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
            if (!await _repo.UcitajDokumentAsync(rd)) throw new InvalidOperationException("Dokument nije pronađen.");
            if (MessageBox.Show("Rasknjižiti KUF/KIF i GK za odabrani dokument?\n\nRobno stanje ostaje provedeno. Za poništenje cijelog dokumenta u otvorenom periodu koristi Rasknjiži.",
                "Rasknjiži finansije", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var poruka = await new AutomatskoKnjizenjeService(_registry.MainConnectionString).RasknjiziFinansijeAsync(rd);
            MessageBox.Show(poruka, "Rasknjiži finansije", MessageBoxButton.OK, MessageBoxImage.Information);
            await UcitajDokumenteAsync(true);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Rasknjiži finansije", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// The period check uses today's date because the storno is new posting in the current period,
    /// not a change to the original. Only posted documents can be reversed.
    /// </summary>
    private async void StornoDokumenta_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridDokumenti.SelectedItem is not DokumentListaRed d) { MessageBox.Show("Odaberi dokument."); return; }
            // Storno je nova evidencija u tekućem periodu; ne mijenja originalni dokument.
            await _periodRepo.ProvjeriDozvoluAsync(DateTime.Today, "knjiženje storno dokumenta u otvorenom periodu");
            if (!d.Knjizeno) { MessageBox.Show("Storno je predviđen samo za knjiženi dokument. Radni dokument možeš izmijeniti ili obrisati prije knjiženja."); return; }
            var src = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
            if (!await _repo.UcitajDokumentAsync(src)) throw new InvalidOperationException("Dokument nije pronađen.");
            if (MessageBox.Show($"STORNO će kreirati NOVI obrnuti knjiženi dokument za:\n\n{d.NazivDokumenta} {d.Broj}\n{d.Komitent}\nIznos: {d.Iznos:N2} KM\n\nOriginal ostaje nepromijenjen radi istorije. Nastaviti?",
                "Kontrolisani STORNO", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Returns the storno document plus two results, one for the source's financial storno
            // and one for the linked receipt's, each saying whether it was attempted and whether
            // it succeeded.
            var (st, fin, finPrijem) = await new RobnoKnjizenjeService(_registry.MainConnectionString, _repo).StornirajAsync(src);
            // If either attempted financial storno failed, the throw stops before the correction
            // document is created; the storno itself already exists, as the message says.
            if ((fin.Pokusano && !fin.Uspjesno) || (finPrijem.Pokusano && !finPrijem.Uspjesno))
                throw new InvalidOperationException("Storno je kreiran, ali finansijsko knjiženje nije završeno. Provjerite knjiženja prije pravljenja ispravke.");
            // A new working correction is created from the source, dated like the storno.
            var ispravka = await _repo.KreirajRadnuIspravkuNakonStornaAsync(src, st, st.Datum);
            // Shown only when a receipt was created; its type is 6 for storno type 54, 2 for 51
            // and 1 otherwise. Example: TipKom "M", KomitId 4, TipDok 51, receipt 7 gives
            // "M4/2-7".
            var prijemInfo = st.AutomatskiPrijemBrDok > 0 ? $"\nPovezani obrnuti prijem: {st.TipKom}{st.KomitId}/{(st.TipDok == 54 ? 6 : (st.TipDok == 51 ? 2 : 1))}-{st.AutomatskiPrijemBrDok}." : "";
            var finInfo = fin.Pokusano ? (fin.Uspjesno ? "\nFinansijski storno izvora: OK." : "\nFinansijski storno izvora: " + fin.Poruka) : "";
            var prijemFinInfo = finPrijem.Pokusano ? (finPrijem.Uspjesno ? "\nFinansijski storno prijema: OK." : "\nFinansijski storno prijema: " + finPrijem.Poruka) : "";
            MessageBox.Show($"Storno je kreiran i knjižen kao {st.TipObj}{st.SifObj}/{st.TipDok}-{st.BrDok}.{prijemInfo}{finInfo}{prijemFinInfo}\nNova radna ispravka: {ispravka.BrDok}.", "Storno", MessageBoxButton.OK, MessageBoxImage.Information);
            await UcitajDokumenteAsync(true);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Storno", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Switches to tab 3 (the one OsvjeziNavigaciju marks with btnNavKomitenti) and selects the
    /// row's partner. The awaited completed task only keeps the async signature; nothing waits.
    /// </summary>
    private async void PrikaziKomitentaIzDokumenta_Click(object sender, RoutedEventArgs e)
    {
        if (gridDokumenti.SelectedItem is not DokumentListaRed d || d.KomitId <= 0 || string.IsNullOrWhiteSpace(d.TipKom))
        {
            MessageBox.Show("Dokument nema odabranog komitenta."); return;
        }
        tabs.SelectedIndex = 3;
        var ko = _komitenti.FirstOrDefault(x => x.Tip == d.TipKom && x.Sifra == d.KomitId);
        if (ko != null)
        {
            gridKomitenti.SelectedItem = ko;
            gridKomitenti.ScrollIntoView(ko);
            txtKomitentTrazi.Text = ko.Naziv;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Stores the entry both as the current selection and as the Last* keys, so the reload after
    /// the editor closes reselects it when the window shows the same object.
    /// </summary>
    private void Nedavno_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (lstNedavno.SelectedItem is not RecentDocumentState r) return;
        _ui.TipObj = r.TipObj;
        _ui.SifObj = r.SifObj;
        _ui.TipDok = r.TipDok;
        _ui.LastTipObj = r.TipObj;
        _ui.LastSifObj = r.SifObj;
        _ui.LastTipDok = r.TipDok;
        _ui.LastBrDok = r.BrDok;
        _ui.Save();
        // The recent entry is opened with a generic title built from its document type.
        var naziv = $"Dokument {r.TipDok}";
        new MainWindow(r.TipObj, r.SifObj, r.TipDok, naziv, "", r.BrDok) { Owner = this }.ShowDialog();
        _ = UcitajDokumenteAsync(true);
    }

    /// <summary>
    /// The dashboard is skipped while the flag is set. A new repository is built on each call, and
    /// errors go only to the status bar so opening the window is not blocked.
    /// </summary>
    private async Task UcitajDashboardAsync()
    {
        if (_inicijalizacija || Objekat == null) return;
        try
        {
            txtDashboardObjekat.Text = $"{TipObj}{Objekat.Sifra} — {Objekat.Naziv}   |   stanje na {DateTime.Today:dd.MM.yyyy}";
            var repo = new RobnoDashboardRepository(_registry.MainConnectionString);
            var saz = await repo.DajSazetakAsync(TipObj, Objekat.Sifra);
            dashVrijednostZaliha.Text = $"{saz.VrijednostZaliha:N2} KM";
            dashPrometDanas.Text = $"{saz.PrometDanas:N2} KM";
            dashRucDanas.Text = $"{saz.RucDanas:N2} KM";
            dashRucMjesec.Text = $"{saz.RucMjesec:N2} KM";
            dashMinus.Text = saz.ArtikliMinus.ToString("N0");
            dashIspodMin.Text = saz.ArtikliIspodMin.ToString("N0");
            dashNeknjizeni.Text = saz.NeknjizeniDokumenti.ToString("N0");
            dashNefiskalizirani.Text = saz.NefiskaliziraniRacuni.ToString("N0");
            gridDashboardArtikli.ItemsSource = await repo.DajArtikleZaPaznjuAsync(TipObj, Objekat.Sifra);
            gridDashboardDokumenti.ItemsSource = await repo.DajDokumenteZaPaznjuAsync(TipObj, Objekat.Sifra);
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Dashboard: " + ex.Message;
        }
    }

    /// <summary>
    /// The confirmation text replaces whatever UcitajDashboardAsync wrote to the status bar.
    /// </summary>
    private async void OsvjeziDashboard_Click(object sender, RoutedEventArgs e)
    {
        await UcitajDashboardAsync();
        txtStatus.Text = "Dashboard osvježen.";
    }

    /// <summary>
    /// Opens the article card, preferring the cached article and otherwise building one from the
    /// dashboard row, with its Stanje used as the quantity.
    /// </summary>
    private void DashboardArtikli_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Objekat == null || gridDashboardArtikli.SelectedItem is not RobnoDashboardArtikal a) return;
        var roba = _artikli.FirstOrDefault(x => x.SifRob == a.SifRob) ?? new Roba
        {
            SifRob = a.SifRob,
            BarKod = a.BarKod,
            Naziv = a.Naziv,
            Jmj = a.Jmj,
            Nc = a.Nc,
            Cijena = a.Cijena,
            Kolicina = a.Stanje
        };
        new DlgKarticaArtikla(_registry.MainConnectionString, roba, TipObj, Objekat.Sifra) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Opens the dashboard document, then reloads both the list and the dashboard without awaiting
    /// them.
    /// </summary>
    private void DashboardDokumenti_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (gridDashboardDokumenti.SelectedItem is not RobnoDashboardDokument d) return;
        new MainWindow(d.TipObj, d.SifObj, d.TipDok, $"Dokument {d.TipDok}", Objekat?.Naziv ?? "", d.BrDok) { Owner = this }.ShowDialog();
        _ = UcitajDokumenteAsync(true);
        _ = UcitajDashboardAsync();
    }

    /// <summary>
    /// Same fallback as the dashboard card, but a preview item carries no stock, so Kolicina is
    /// left unset.
    /// </summary>
    private void PreviewStavke_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Objekat == null || gridStavke.SelectedItem is not RobnaStavka st) return;
        var roba = _artikli.FirstOrDefault(x => x.SifRob == st.SifRob) ?? new Roba
        {
            SifRob = st.SifRob,
            BarKod = st.BarKod,
            Naziv = st.NazivRobe,
            Jmj = st.Jmj,
            Nc = st.Nc,
            Cijena = st.Cijena
        };
        new DlgKarticaArtikla(_registry.MainConnectionString, roba, TipObj, Objekat.Sifra) { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// After the dialog, the status bar shows whether the session is now temporarily unlocked.
    /// </summary>
    private void ZakljucavanjePerioda_Click(object sender, RoutedEventArgs e)
    {
        new DlgZakljucavanjePerioda(_registry.MainConnectionString) { Owner = this }.ShowDialog();
        txtStatus.Text = PeriodLockSession.PrivremenoOtkljucano ? "Period: sesija privremeno otključana" : "Podešenje zaključavanja perioda osvježeno";
    }
    /// <summary>
    /// Without a selected object the card gets object code 0.
    /// </summary>
    private void KarticaArtikla_Click(object sender, RoutedEventArgs e)
    {
        if (gridArtikli.SelectedItem is not Roba r) { MessageBox.Show("Odaberi artikal."); return; }
        var objekat = Objekat?.Sifra ?? 0;
        new DlgKarticaArtikla(_registry.MainConnectionString, r, TipObj, objekat) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Ordinal, case-insensitive match on code, barcode or name. An empty box shows the cached list
    /// in its loaded order, not sorted by name as in CjenikRedovi.
    /// </summary>
    private void PrimijeniArtikalFilter()
    {
        var q = txtArtikalTrazi.Text.Trim();
        gridArtikli.ItemsSource = string.IsNullOrEmpty(q) ? _artikli :
            _artikli.Where(x => x.SifRob.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.BarKod.Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }
    private void ArtikalTrazi_Changed(object sender, TextChangedEventArgs e) => PrimijeniArtikalFilter();
    /// <summary>
    /// UcitajArtikleAsync binds the name-filtered list, so the search filter is applied again
    /// afterwards.
    /// </summary>
    private async void OsvjeziArtikle_Click(object sender, RoutedEventArgs e) { await UcitajArtikleAsync(); PrimijeniArtikalFilter(); }

    /// <summary>
    /// The new code comes from the repository before the dialog opens, with "kom" as the default
    /// unit; without a selected object the dialog gets object code 1. The dialog's Novi flag is
    /// passed to the save.
    /// </summary>
    private async void NoviArtikal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var tarife = await _repo.DajTarifeAsync();
            var r = new Roba { SifRob = await _repo.DajNovuSifruRobeAsync(), Jmj = "kom" };
            var asortimani = await _repo.DajAsortimaneAsync();
            var dlg = new DlgRobaEdit(r, tarife, asortimani, _repo, 1, 0, 1, 0, "", 0, false, true,
                TipObj, Objekat?.Sifra ?? 1) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiRobuAsync(r, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, dlg.Novi);
            await UcitajArtikleAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Artikal", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Loads the stored details so the dialog starts from them; the save always passes false for
    /// the new-article flag.
    /// </summary>
    private async void IzmijeniArtikal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridArtikli.SelectedItem is not Roba r) { MessageBox.Show("Odaberi artikal."); return; }
            var tarife = await _repo.DajTarifeAsync();
            var detalji = await _repo.DajDetaljeRobeAsync(r.SifRob);
            var asortimani = await _repo.DajAsortimaneAsync();
            var dlg = new DlgRobaEdit(r, tarife, asortimani, _repo, detalji.TarifaId, detalji.MinKol, detalji.Pak, detalji.Proizvod, detalji.KatId, detalji.Asortiman, detalji.Zaustavi, false,
                TipObj, Objekat?.Sifra ?? 1) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiRobuAsync(r, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, false);
            await UcitajArtikleAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Artikal", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Double-click runs the same edit handler.
    /// </summary>
    private void GridArtikli_DoubleClick(object sender, MouseButtonEventArgs e) => IzmijeniArtikal_Click(sender, new RoutedEventArgs());

    /// <summary>
    /// The code match uses plain Contains, which is ordinal and case-sensitive; name, ID number and
    /// VAT number ignore case.
    /// </summary>
    private void PrimijeniKomFilter()
    {
        var q = txtKomitentTrazi.Text.Trim();
        gridKomitenti.ItemsSource = string.IsNullOrEmpty(q) ? _komitenti :
            _komitenti.Where(x => x.Sifra.ToString().Contains(q) || x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.IdBroj.Contains(q, StringComparison.OrdinalIgnoreCase) || x.PdvBroj.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }
    private void KomitentTrazi_Changed(object sender, TextChangedEventArgs e) => PrimijeniKomFilter();
    /// <summary>
    /// UcitajKomitenteAsync shows the full list, so the search filter is applied again.
    /// </summary>
    private async void OsvjeziKomitente_Click(object sender, RoutedEventArgs e)
    {
        await UcitajKomitenteAsync();
        PrimijeniKomFilter();
    }

    /// <summary>
    /// New partners are always type "K", with the next code for that type. After saving, a default
    /// vehicle is ensured for the partner.
    /// </summary>
    private async void NoviKomitent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            const string noviTip = "K";
            var k = new Komitent { Tip = noviTip, Sifra = await _repo.DajNovuSifruKomitentaAsync(noviTip) };
            var dlg = new DlgKomitentEdit(_repo, k, true) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(k, dlg.Novi);
            await _repo.OsigurajDefaultVoziloAsync(k.Tip, k.Sifra);
            await UcitajKomitenteAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Komitent", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Uses the detailed record, falling back to the grid row when none is found. The default
    /// vehicle is ensured again after each save.
    /// </summary>
    private async void IzmijeniKomitent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (gridKomitenti.SelectedItem is not Komitent k) { MessageBox.Show("Odaberi komitenta."); return; }
            var detalj = await _repo.DajKomitentaDetaljnoAsync(k.Tip, k.Sifra) ?? k;
            var dlg = new DlgKomitentEdit(_repo, detalj, false) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await _repo.SnimiKomitentaAsync(detalj, false);
            await _repo.OsigurajDefaultVoziloAsync(detalj.Tip, detalj.Sifra);
            await UcitajKomitenteAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Komitent", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private void GridKomitenti_DoubleClick(object sender, MouseButtonEventArgs e) => IzmijeniKomitent_Click(sender, new RoutedEventArgs());

    /// <summary>
    /// Opens the card for the partner selected in the grid.
    /// </summary>
    private void KarticaKomitenta_Click(object sender, RoutedEventArgs e)
    {
        if (gridKomitenti.SelectedItem is not Komitent k) { MessageBox.Show("Odaberi komitenta."); return; }
        new DlgKarticaKomitenta(_repo, k) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Switches to tab 1, reloads partners so the filter combo is rebuilt, then selects the partner
    /// in it. If the current document type does not list that partner, nothing is selected and the
    /// reload runs without a partner filter.
    /// </summary>
    private async void DokumentiKomitenta_Click(object sender, RoutedEventArgs e)
    {
        if (gridKomitenti.SelectedItem is not Komitent k) { MessageBox.Show("Odaberi komitenta."); return; }
        tabs.SelectedIndex = 1;
        await UcitajKomitenteAsync();
        cmbKomitentFilter.SelectedItem = ((System.Collections.IEnumerable)cmbKomitentFilter.ItemsSource).Cast<Komitent>()
            .FirstOrDefault(x => x.Tip == k.Tip && x.Sifra == k.Sifra);
        await UcitajDokumenteAsync();
    }

    // Bočna navigacija prebacuje postojeće TabControl kartice bez promjene poslovne logike.
    private void SideTab_Click(object sender, RoutedEventArgs e)
    {
        // Each sidebar button's Tag holds the tab index; a Tag that is not a number is ignored.
        if (sender is Button dugme && int.TryParse(dugme.Tag?.ToString(), out var index))
        {
            tabs.SelectedIndex = index;
            OsvjeziNavigaciju();
        }
    }

    // Promjena kartice radi i sa strelicama na tastaturi, pa se isti vizuelni
    // izvor stanja koristi bez obzira na to da li je korisnik kliknuo tab ili sidebar dugme.
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from grids and combos inside the tabs; only events raised by
        // the TabControl itself change the highlight.
        if (!ReferenceEquals(e.Source, tabs)) return;
        OsvjeziNavigaciju();
    }

    /// <summary>
    /// Tabs 0 to 3 map to the four sidebar buttons; the selected one is highlighted and the others
    /// are reset.
    /// </summary>
    private void OsvjeziNavigaciju()
    {
        PostaviNavDugme(btnNavDashboard, tabs.SelectedIndex == 0);
        PostaviNavDugme(btnNavDokumenti, tabs.SelectedIndex == 1);
        PostaviNavDugme(btnNavArtikli, tabs.SelectedIndex == 2);
        PostaviNavDugme(btnNavKomitenti, tabs.SelectedIndex == 3);
    }

    /// <summary>
    /// Missing buttons are skipped. New brushes are built from hex strings on each call, with one
    /// colour pair for the active button and another for the rest.
    /// </summary>
    private static void PostaviNavDugme(Button? dugme, bool aktivno)
    {
        if (dugme == null) return;
        dugme.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(aktivno ? "#2563EB" : "#102955"));
        dugme.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(aktivno ? "#60A5FA" : "#18386F"));
        dugme.Foreground = System.Windows.Media.Brushes.White;
        dugme.FontWeight = aktivno ? FontWeights.Bold : FontWeights.SemiBold;
    }

    /// <summary>
    /// Opens the shared support dialog; any failure is shown as a message.
    /// </summary>
    private void Podrska_Click(object sender, RoutedEventArgs e)
    {
        try { talriNix.Shared.Support.Podrska.Otvori("eSRobno / Glavni ekran", this); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Podrška", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
