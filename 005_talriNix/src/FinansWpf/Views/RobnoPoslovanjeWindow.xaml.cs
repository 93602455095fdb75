/*
 * Runs the main window for goods documents. On load it tests the database connection and prepares
 * the period-lock schema. It then loads the objects and document types for the chosen object type,
 * the partner and article caches, the filtered document list with a preview of the selected row,
 * and the dashboard summary. Filter controls, the object-type combo and grid selections re-run
 * those loads, and the _inicijalizacija flag makes their handlers return early while code is
 * changing controls itself. Document actions open modal editors or dialogs and then reload the
 * list. Saved UI state in _ui is restored in the constructor and written back on filter changes
 * and on closing.
 */
using talriNix.Shared.Support;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace FinansWpf.Views
{
    public partial class RobnoPoslovanjeWindow : Window
    {
        /// <summary>
        /// Supplies the server and database names for the status line and the connection strings
        /// passed to the repositories and to most dialogs.
        /// </summary>
        private readonly RegistrySettings _registry;
        /// <summary>
        /// Persisted UI state: dates, status, object type, remembered object per type, last opened
        /// document and the recent list. The constructor reads it, and SacuvajUiStanje and the
        /// open/print actions write it.
        /// </summary>
        private readonly UiStateSettings _ui;
        private readonly FinansRepository _repo;
        private readonly PeriodLockRepository _periodRepo;
        private readonly StartupRepository _startup;
        /// <summary>
        /// In-memory article cache for the current object. The search box filters it without a
        /// database call, and the card dialogs reuse its entries when SifRob matches.
        /// </summary>
        private List<Roba> _artikli = new();
        /// <summary>
        /// In-memory partner cache. It feeds the partner grid, the document partner filter built by
        /// PostaviKomitentFilterPoDokumentu, and the jump from a document to its partner.
        /// </summary>
        private List<Komitent> _komitenti = new();
        /// <summary>
        /// Starts true so that change handlers raised while the window and combos are being filled
        /// do nothing until InitAsync has loaded its data. It is also set briefly around
        /// programmatic control changes so those changes don't trigger extra reloads.
        /// </summary>
        private bool _inicijalizacija = true;
        /// <summary>
        /// The fully loaded document currently shown in the preview. Printing reuses it when its
        /// key matches the selected row, which saves a second load.
        /// </summary>
        private RobniDokument _previewDok;

        public RobnoPoslovanjeWindow()
        {
            _registry = RegistrySettings.Load();
            _ui = UiStateSettings.Load();
            InitializeComponent();

            _repo = new FinansRepository(_registry.MainConnectionString);
            _periodRepo = new PeriodLockRepository(_registry.MainConnectionString);
            _startup = new StartupRepository(_registry.MainConnectionString, _registry.SettingsConnectionString);
            var session = ErpModuleSession.Current;
            // The session part of the status text is appended only when a module session exists,
            // so without one only the server and database are shown.
            txtBaza.Text = $"Server: {_registry.Server}   |   Baza: {_registry.Database}{(session == null ? "" : $"   |   talriNix: {session.UserName} / {session.BazaGodina}")}";
            if (session != null) Title = $"fenvoRix — {session.UserName} — {session.Baza} ({session.BazaGodina})";
            // A default DateTime means no date was ever saved. The range then falls back to one
            // month back through today.
            dpOd.SelectedDate = _ui.OdDatuma == default ? DateTime.Today.AddMonths(-1) : _ui.OdDatuma;
            dpDo.SelectedDate = _ui.DoDatuma == default ? DateTime.Today : _ui.DoDatuma;
            // Clamp keeps a stored value inside the three status items, so a stored 5 selects
            // index 2 and a stored -1 selects index 0.
            cmbStatus.SelectedIndex = Math.Clamp(_ui.Status, 0, 2);

            // Session rights override the remembered type. With only CanMP the index is 1; with
            // only CanVP it is 0. With both rights, neither right or no session, the stored TipObj
            // picks the index: "M" gives 1 and anything else gives 0.
            if (session != null && session.CanMP && !session.CanVP) cmbTipObj.SelectedIndex = 1;
            else if (session != null && session.CanVP && !session.CanMP) cmbTipObj.SelectedIndex = 0;
            else cmbTipObj.SelectedIndex = _ui.TipObj == "M" ? 1 : 0;
            // The recent list is bound straight to the saved collection. Otvori resets this
            // binding after each change so the list box shows the new entries.
            lstNedavno.ItemsSource = _ui.Recent;

            // Both handlers run on Loaded in this order. InitAsync returns at its first await, so
            // the navigation highlight is applied before the data finishes loading.
            Loaded += async (_, __) => await InitAsync();
            Loaded += (_, __) => OsvjeziNavigaciju();
            Closing += (_, __) => SacuvajUiStanje();
        }

        /// <summary>
        /// Object type read from the Tag of the selected combo item. It falls back to "V" when
        /// nothing is selected or the item has no tag. The code compares it with "V" and "M".
        /// </summary>
        private string TipObj => (cmbTipObj.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "V";
        /// <summary>
        /// Null until objects are loaded, or when the current type has no objects. Most actions
        /// check for this and do nothing.
        /// </summary>
        private Objekat Objekat => cmbObjekat.SelectedItem as Objekat;

        /// <summary>
        /// The order of steps matters. Objects must be loaded first, because the partner filter
        /// excludes the current object and articles need Objekat. The flag is cleared before the
        /// document list and dashboard load, because both return early while it is set. Any
        /// exception stops the sequence and is shown in a message box.
        /// </summary>
        private async Task InitAsync()
        {
            try
            {
                // Testing the connection first turns a bad connection into a single error message
                // before any other query runs.
                await _repo.TestConnectionAsync();
                // The period-lock schema is prepared before ProvjeriDozvoluAsync is used by the
                // storno and financial-reversal actions.
                await _periodRepo.OsigurajShemuAsync();
                await UcitajObjekteITipoveAsync(true);
                await UcitajKomitenteAsync();
                await UcitajArtikleAsync();
                _inicijalizacija = false;
                await UcitajDokumenteAsync(true);
                await UcitajDashboardAsync();
                txtStatus.Text = "SQL konekcija OK";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Robno poslovanje", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks the object by code. It uses the code remembered for this type in SkladistaPoTipu
        /// if there is one; otherwise the global SifObj on restore, or 0 when not restoring. If no
        /// object has that code, the first one is used. Example: TipObj "M" with
        /// SkladistaPoTipu["M"] = 3 selects object 3 if it exists, otherwise objekti[0].
        /// </summary>
        private async Task UcitajObjekteITipoveAsync(bool restore = false)
        {
            var objekti = await _startup.DajObjekteAsync(TipObj);
            cmbObjekat.ItemsSource = objekti;
            if (objekti.Count > 0) cmbObjekat.SelectedItem = objekti.FirstOrDefault(x => x.Sifra == (_ui.SkladistaPoTipu.TryGetValue(TipObj, out var remembered) ? remembered : (restore ? _ui.SifObj : 0))) ?? objekti[0];

            // The type list is requested with "ROBNOVP" for type "V" and "ROBNOMP" for anything
            // else.
            var tipovi = await _startup.DajTipoveDokumenataAsync(TipObj == "V" ? "ROBNOVP" : "ROBNOMP");
            // A synthetic entry with TipDoku -1 is placed first. UcitajDokumenteAsync treats it as
            // "no document-type filter", and PostaviKomitentFilterPoDokumentu treats it as the
            // default case.
            var svi = new List<TipDokumenta> { new TipDokumenta { TipDoku = -1, Opis = "Svi dokumenti" } };
            svi.AddRange(tipovi);
            cmbTipDok.ItemsSource = svi;
            // Only on restore is the remembered TipDok looked up. If that type is not in the new
            // list, or when not restoring, the "all documents" entry is selected.
            cmbTipDok.SelectedItem = restore ? (svi.FirstOrDefault(x => x.TipDoku == _ui.TipDok) ?? svi[0]) : svi[0];
        }

        /// <summary>
        /// Replacing the grid source shows the unfiltered list, which is why OsvjeziKomitente_Click
        /// reapplies the search filter afterwards. The filter combo is rebuilt because it is built
        /// from this cache.
        /// </summary>
        private async Task UcitajKomitenteAsync()
        {
            _komitenti = await _repo.DajSveKomitenteAsync();
            gridKomitenti.ItemsSource = _komitenti;
            PostaviKomitentFilterPoDokumentu();
        }

        /// <summary>
        /// Rebuilds the partner filter combo to suit the selected document type. Some types list
        /// only object entries of certain Tip codes; others list ordinary partners; a few list
        /// nothing besides the "all" entry.
        /// </summary>
        private void PostaviKomitentFilterPoDokumentu()
        {
            // Guards against a call made before the combo control exists.
            if (cmbKomitentFilter == null) return;
            var prethodni = cmbKomitentFilter.SelectedItem as Komitent;
            // -1 when no type is selected or the "all documents" entry is chosen. That falls
            // through to the default branches below.
            var tip = (cmbTipDok?.SelectedItem as TipDokumenta)?.TipDoku ?? -1;
            // Maps the document type to the allowed partner Tip codes. Types 2 and 51 allow the
            // opposite object type ("V" gives "M"). Types 6 and 54 allow the same type. Types 5
            // and 56 allow "R" and "S", and 55 allows only "S". Every other type yields null.
            string[]? samoTipovi = tip switch
            {
                2 => new[] { TipObj == "V" ? "M" : "V" },
                5 => new[] { "R", "S" },
                6 => new[] { TipObj },
                51 => new[] { TipObj == "V" ? "M" : "V" },  // Robni transfer: odredišni objekat uvijek je drugi tip prodajnog prometa.
                54 => new[] { TipObj },
                55 => new[] { "S" },
                56 => new[] { "R", "S" },
                _ => null
            };
            // Text of the leading "all" entry, matching the kind of entries listed under it.
            string opsti = tip switch
            {
                2 or 6 => "Svi izvorni objekti",
                5 => "Sva proizvodnja / materijalno",
                51 or 54 => "Svi odredišni objekti",
                55 => "Sva skladišta materijala",
                56 => "Sva proizvodnja / materijalno",
                _ => "Svi komitenti"
            };
            // The leading entry has Sifra -1. UcitajDokumenteAsync reads a negative code as "no
            // partner filter".
            var lista = new List<Komitent> { new Komitent { Tip = "", Sifra = -1, Naziv = opsti } };
            // For restricted types, the current object is left out of its own list. Example:
            // TipObj "V", object 4 and type 6 list all "V" entries except V4, ordered by Tip, name
            // and code.
            if (samoTipovi != null)
                lista.AddRange(_komitenti.Where(x => samoTipovi.Contains(x.Tip) && !(x.Tip == TipObj && x.Sifra == (Objekat?.Sifra ?? -999))).OrderBy(x => x.Tip).ThenBy(x => x.Naziv).ThenBy(x => x.Sifra));
            else if (tip is not (0 or 4 or 52))
                lista.AddRange(_komitenti.Where(x => x.Tip is "K" or "D" or "F").OrderBy(x => x.Naziv));
            cmbKomitentFilter.ItemsSource = lista;
            // The previous choice survives the rebuild only if an entry with the same Tip and
            // Sifra is still listed. Otherwise the check below falls back to index 0.
            if (prethodni != null) cmbKomitentFilter.SelectedItem = lista.FirstOrDefault(x => x.Tip == prethodni.Tip && x.Sifra == prethodni.Sifra);
            if (cmbKomitentFilter.SelectedIndex < 0) cmbKomitentFilter.SelectedIndex = 0;
        }

        private async Task UcitajArtikleAsync()
        {
            // With no object selected, the article cache and grid keep their previous contents.
            if (Objekat == null) return;
            _artikli = await _repo.DajRobuAsync(TipObj, Objekat.Sifra, 2, -1);
            gridArtikli.ItemsSource = _artikli;
        }

        /// <summary>
        /// Reloads the document list from the current filters, then selects a row and refreshes the
        /// preview. With restoreLast set, it tries to re-select the last remembered document.
        /// </summary>
        private async Task UcitajDokumenteAsync(bool restoreLast = false)
        {
            // Skipped while initialising or with no object, so filter events fired during setup do
            // not query the database.
            if (_inicijalizacija || Objekat == null) return;
            // "All documents" (TipDoku -1) becomes null, which means no type filter is passed.
            int? tipDok = cmbTipDok.SelectedItem is TipDokumenta td && td.TipDoku >= 0 ? td.TipDoku : null;
            string tipKom = null; int? komId = null;
            if (cmbKomitentFilter.SelectedItem is Komitent k && k.Sifra >= 0) { tipKom = k.Tip; komId = k.Sifra; }
            // The status comes from the Tag of the selected item. A missing or non-numeric tag
            // gives 0.
            int status = (cmbStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString() is string s && int.TryParse(s, out var si) ? si : 0;
            // Missing dates fall back to the same one-month range used in the constructor. The
            // number text is passed exactly as typed.
            var data = await _repo.DajListuDokumenataAsync(TipObj, Objekat.Sifra, dpOd.SelectedDate ?? DateTime.Today.AddMonths(-1), dpDo.SelectedDate ?? DateTime.Today, tipDok, tipKom, komId, status, txtBroj.Text);
            gridDokumenti.ItemsSource = data;
            txtStatus.Text = $"Prikazano {data.Count} dokumenata";
            // The remembered document is re-selected only when it belongs to the current object
            // type and object. Otherwise the first row is selected, or nothing when the list is
            // empty.
            var keep = restoreLast && _ui.LastTipObj == TipObj && _ui.LastSifObj == Objekat.Sifra
                ? data.FirstOrDefault(x => x.TipDok == _ui.LastTipDok && x.BrDok == _ui.LastBrDok)
                : null;
            gridDokumenti.SelectedItem = keep ?? data.FirstOrDefault();
            if (gridDokumenti.SelectedItem != null) gridDokumenti.ScrollIntoView(gridDokumenti.SelectedItem);
            // The preview is refreshed for whichever row ended up selected. A null row, from an
            // empty list, clears the detail panel.
            await UcitajPreviewAsync(gridDokumenti.SelectedItem as DokumentListaRed);
        }

        private async Task UcitajPreviewAsync(DokumentListaRed d)
        {
            // No row clears both the preview cache and every detail field.
            if (d == null)
            {
                _previewDok = null;
                gridStavke.ItemsSource = null;
                txtDetBroj.Text = "Odaberi dokument";
                txtDetKomitent.Text = txtDetDatum.Text = txtDetStatus.Text = txtDetUkupno.Text = "";
                return;
            }
            try
            {
                var rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
                // If the document is not found, the method returns and the panel keeps whatever it
                // showed before.
                if (!await _repo.UcitajDokumentAsync(rd)) return;
                _previewDok = rd;
                gridStavke.ItemsSource = rd.Stavke;
                txtDetBroj.Text = d.NazivDokumenta + "   " + d.Broj;
                txtDetKomitent.Text = string.IsNullOrWhiteSpace(d.Komitent) ? "Bez komitenta" : d.Komitent;
                txtDetDatum.Text = "Datum: " + d.Datum.ToString("dd.MM.yyyy");
                txtDetStatus.Text = d.Knjizeno ? "✓ KNJIŽEN" : "● RADNI — NIJE KNJIŽEN";
                txtDetUkupno.Text = d.Iznos.ToString("N2") + " KM";
            }
            catch (Exception ex)
            {
                gridStavke.ItemsSource = null;
                _previewDok = null;
                txtStatus.Text = "Preview nije učitan: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes the current selections into _ui and saves them.
        /// </summary>
        private void SacuvajUiStanje()
        {
            _ui.TipObj = TipObj;
            _ui.SifObj = Objekat?.Sifra ?? 0;
            // Remembering the object per type lets UcitajObjekteITipoveAsync restore a different
            // object for "V" and "M" when the type is switched.
            if (Objekat != null) _ui.SkladistaPoTipu[TipObj] = Objekat.Sifra;
            _ui.TipDok = (cmbTipDok?.SelectedItem as TipDokumenta)?.TipDoku ?? -1;
            // The status is parsed the same way as in UcitajDokumenteAsync, with 0 as the
            // fallback.
            _ui.Status = (cmbStatus?.SelectedItem as ComboBoxItem)?.Tag?.ToString() is string ss && int.TryParse(ss, out var vs) ? vs : 0;
            _ui.OdDatuma = dpOd.SelectedDate ?? DateTime.Today.AddMonths(-1);
            _ui.DoDatuma = dpDo.SelectedDate ?? DateTime.Today;
            _ui.Save();
        }

        /// <summary>
        /// Handles a change of object type. The rights check runs before the init-flag check, so
        /// programmatic changes are checked too.
        /// </summary>
        private async void TipObj_Changed(object sender, SelectionChangedEventArgs e)
        {
            var sesija = ErpModuleSession.Current;
            // When the session lacks the right for the chosen type, the combo is reset to "V" if
            // CanVP, otherwise "M". The flag is set during the reset so the selection change it
            // raises does not reload anything.
            if (sesija != null && ((TipObj == "M" && !sesija.CanMP) || (TipObj == "V" && !sesija.CanVP)))
            {
                _inicijalizacija = true;
                cmbTipObj.SelectedIndex = sesija.CanVP ? 0 : 1;
                _inicijalizacija = false;
                MessageBox.Show("Nemate pravo pristupa odabranom tipu robnog prometa.", "fenvoRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Changes made during initialisation, or by the reset above, stop here.
            if (_inicijalizacija) return;
            // The flag stays set while objects and types are replaced, so the filter handlers
            // raised by the new combo sources do not query with a half-updated state. Articles,
            // documents and the dashboard are then reloaded for the new type.
            _inicijalizacija = true;
            await UcitajObjekteITipoveAsync(false);
            _inicijalizacija = false;
            await UcitajArtikleAsync();
            await UcitajDokumenteAsync();
            await UcitajDashboardAsync();
            SacuvajUiStanje();
        }

        /// <summary>
        /// Shared handler for the filter controls. Every change reloads the documents and saves UI
        /// state, and errors go to the status bar.
        /// </summary>
        private async void Filter_Changed(object sender, EventArgs e)
        {
            if (_inicijalizacija) return;
            // A new document type changes which partners apply, so the partner combo is rebuilt
            // first. The flag keeps the combo's own change event from loading the list a second
            // time.
            if (ReferenceEquals(sender, cmbTipDok))
            {
                _inicijalizacija = true;
                PostaviKomitentFilterPoDokumentu();
                _inicijalizacija = false;
            }
            try
            {
                await UcitajDokumenteAsync();
                // A new object also changes the excluded partner entry, the article cache and the
                // dashboard, so all three are refreshed after the documents.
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
            catch (Exception ex)
            {
                txtStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Each change to the number text reloads the list from the database.
        /// </summary>
        private async void Broj_Changed(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (!_inicijalizacija) await UcitajDokumenteAsync();
            }
            catch (Exception ex)
            {
                txtStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// The manual refresh passes restoreLast, so the remembered document is re-selected when it
        /// is still listed.
        /// </summary>
        private async void OsvjeziDokumente_Click(object sender, RoutedEventArgs e) => await UcitajDokumenteAsync(true);

        private async void GridDokumenti_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_inicijalizacija) await UcitajPreviewAsync(gridDokumenti.SelectedItem as DokumentListaRed);
        }

        /// <summary>
        /// Records the document in the recent list and opens the editor modally. The list is
        /// reloaded with restoreLast after the editor closes.
        /// </summary>
        private void Otvori(DokumentListaRed d)
        {
            var objekat = Objekat?.Naziv ?? "";
            _ui.RememberDocument(d.TipObj, d.SifObj, d.TipDok, d.BrDok, d.NazivDokumenta, d.Komitent);
            // Clearing and re-setting ItemsSource makes the list box re-read the same collection
            // object after RememberDocument changed it.
            lstNedavno.ItemsSource = null;
            lstNedavno.ItemsSource = _ui.Recent;
            new MainWindow(d.TipObj, d.SifObj, d.TipDok, d.NazivDokumenta, objekat, d.BrDok) { Owner = this }.ShowDialog();
            UcitajDokumenteAsync(true);
        }

        private void OtvoriDokument_Click(object sender, RoutedEventArgs e)
        {
            if (gridDokumenti.SelectedItem is DokumentListaRed d) Otvori(d);
            else MessageBox.Show("Odaberi dokument.");
        }

        private void GridDokumenti_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (gridDokumenti.SelectedItem is DokumentListaRed d) Otvori(d);
        }

        /// <summary>
        /// Asks for the type and object of a new document, saves that choice as the current UI
        /// state, and opens the editor with a null document number. The list is reloaded when the
        /// editor closes.
        /// </summary>
        private void NoviDokument_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DlgTipDokumenta { Owner = this };
            if (dlg.ShowDialog() != true) return;
            _ui.TipObj = dlg.TipObj; _ui.SifObj = dlg.SifObj; _ui.TipDok = dlg.TipDok; _ui.Save();
            new MainWindow(dlg.TipObj, dlg.SifObj, dlg.TipDok, dlg.OpisTipa, dlg.NazivObjekta, null) { Owner = this }.ShowDialog();
            UcitajDokumenteAsync(true);
        }

        private async void StampajDokument_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(gridDokumenti.SelectedItem is DokumentListaRed d))
                {
                    MessageBox.Show("Odaberi dokument.");
                    return;
                }

                // The cached preview is reused only when all four key parts (TipObj, SifObj,
                // TipDok, BrDok) match the selected row. Otherwise the document is loaded again,
                // and a missing one ends in the error box.
                var rd = _previewDok;
                if (rd == null || rd.TipObj != d.TipObj || rd.SifObj != d.SifObj || rd.TipDok != d.TipDok || rd.BrDok != d.BrDok)
                {
                    rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
                    if (!await _repo.UcitajDokumentAsync(rd)) throw new InvalidOperationException("Dokument nije pronađen.");
                }

                _ui.RememberDocument(d.TipObj, d.SifObj, d.TipDok, d.BrDok, d.NazivDokumenta, d.Komitent);
                // Without a selected object, the label falls back to type and code, for example
                // "V3".
                await DokumentStampanjeService.PregledAsync(this, _repo, rd, Objekat?.Naziv ?? $"{d.TipObj}{d.SifObj}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Štampa", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Pazar_Click(object sender, RoutedEventArgs e)
        {
            // These object-scoped dialogs do nothing when no object is selected. They receive the
            // current type, code and name.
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

        private void MinMaxNarudzba_Click(object sender, RoutedEventArgs e)
        {
            if (Objekat == null) return;
            new DlgMinMaxNarudzba(_registry.MainConnectionString, TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
            // The dashboard is refreshed after this dialog closes, because it shows counts of
            // articles below minimum.
            UcitajDashboardAsync();
        }

        private void PrometDobavljacaKupci_Click(object sender, RoutedEventArgs e)
        {
            new DlgPrometDobavljacaPoKupcima(_registry.MainConnectionString) { Owner = this }.ShowDialog();
        }

        private void Tkv_Click(object sender, RoutedEventArgs e)
        {
            // The current object is passed as the default only when the type is "V". For "M", or
            // with no object, null is passed. Tkm_Click mirrors this for "M".
            int? objekatPoDefaultu = TipObj == "V" && Objekat != null ? Objekat.Sifra : (int?)null;
            new DlgTkv(_registry.MainConnectionString, objekatPoDefaultu) { Owner = this }.ShowDialog();
        }

        private void Tkm_Click(object sender, RoutedEventArgs e)
        {
            int? objekatPoDefaultu = TipObj == "M" && Objekat != null ? Objekat.Sifra : (int?)null;
            new DlgTkm(_registry.MainConnectionString, objekatPoDefaultu) { Owner = this }.ShowDialog();
        }

        private void KnjizenjeMp_Click(object sender, RoutedEventArgs e)
        {
            // Samo maloprodaja. Aktivni objekat se šalje unaprijed da operater ne bira skladište ponovo.
            if (TipObj != "M" || Objekat == null)
            {
                MessageBox.Show("Periodično knjiženje je namijenjeno maloprodajnom (M) objektu.");
                return;
            }
            new DlgMpPeriodicnoKnjizenje(_registry.MainConnectionString, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
            // The dashboard is refreshed afterwards, because it shows the count of unposted
            // documents.
            UcitajDashboardAsync();
        }

        private void AutomatikaPodesenja_Click(object sender, RoutedEventArgs e) => new DlgAutomatskoKnjizenjePodesenja(_registry.MainConnectionString) { Owner = this }.ShowDialog();

        private void Izvjestaji_Click(object sender, RoutedEventArgs e)
        {
            if (Objekat != null) new DlgPrometArtikala(_registry.MainConnectionString, _registry.SettingsConnectionString, TipObj, Objekat.Sifra, Objekat.Naziv) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Copies the selected document into a new document of the same type.
        /// </summary>
        private async void KopirajDokument_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(gridDokumenti.SelectedItem is DokumentListaRed d)) { MessageBox.Show("Odaberi dokument."); return; }
                var src = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
                // The source is loaded before the question, so a missing document fails without
                // asking.
                if (!await _repo.UcitajDokumentAsync(src)) throw new InvalidOperationException("Dokument nije pronađen.");
                if (MessageBox.Show($"Kopirati {d.NazivDokumenta} {d.Broj} u novi RADNI dokument istog tipa?", "Kopiranje dokumenta", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // After the copy is created, the list is reloaded so the new row exists. The
                // editor is then opened on the copy, and the list is reloaded again with
                // restoreLast when it closes.
                var novi = await _repo.KopirajKaoNoviAsync(src);
                txtStatus.Text = $"Kreirana kopija: {novi.TipObj}{novi.SifObj}/{novi.TipDok}-{novi.BrDok}";
                await UcitajDokumenteAsync();
                new MainWindow(novi.TipObj, novi.SifObj, novi.TipDok, d.NazivDokumenta, Objekat?.Naziv ?? "", novi.BrDok) { Owner = this }.ShowDialog();
                await UcitajDokumenteAsync(true);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Kopiranje dokumenta", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void IstorijaDokumenta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(gridDokumenti.SelectedItem is DokumentListaRed d)) { MessageBox.Show("Odaberi dokument."); return; }
                var data = await _repo.DajIstorijuDokumentaAsync(d.TipObj, d.SifObj, d.TipDok, d.BrDok);
                new DlgIstorijaDokumenta($"{d.NazivDokumenta}  {d.Broj} — istorija i povezani dokumenti", data) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Istorija dokumenta", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Loads the document and shows the postings produced by
        /// AutomatskoKnjizenjeService.PregledAsync in a read-only dialog.
        /// </summary>
        private async void PregledFinansijaDokumenta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(gridDokumenti.SelectedItem is DokumentListaRed d)) { MessageBox.Show("Odaberi dokument."); return; }
                var rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
                if (!await _repo.UcitajDokumentAsync(rd)) throw new InvalidOperationException("Dokument nije pronađen.");
                var data = await new AutomatskoKnjizenjeService(_registry.MainConnectionString).PregledAsync(rd);
                new DlgFinansijskiPregled(rd, data, true) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Pregled GK/KUF/KIF", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Reverses only the financial postings (KUF/KIF and GK) of a posted document. The
        /// confirmation text says the goods movement stays in place.
        /// </summary>
        private async void RasknjiziFinansijeDokumenta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(gridDokumenti.SelectedItem is DokumentListaRed d)) { MessageBox.Show("Odaberi dokument."); return; }
                // The period-lock check comes first. Whatever it throws for a locked date ends up
                // in the error box before anything else is checked.
                await _periodRepo.ProvjeriDozvoluAsync(d.Datum, "rasknjižavanje finansija");
                // Unposted documents stop here because they have no financial postings to reverse.
                if (!d.Knjizeno) { MessageBox.Show("Radni dokument nema provedeno finansijsko knjiženje."); return; }
                var rd = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
                if (!await _repo.UcitajDokumentAsync(rd)) throw new InvalidOperationException("Dokument nije pronađen.");
                if (MessageBox.Show("Rasknjižiti KUF/KIF i GK za odabrani dokument?\n\nRobno stanje ostaje provedeno. Za poništenje robnog prometa koristi STORNO.", "Rasknjiži finansije", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                MessageBox.Show(await new AutomatskoKnjizenjeService(_registry.MainConnectionString).RasknjiziFinansijeAsync(rd), "Rasknjiži finansije", MessageBoxButton.OK, MessageBoxImage.Information);
                await UcitajDokumenteAsync(true);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Rasknjiži finansije", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Creates a new reversing posted document and leaves the original unchanged. It is allowed
        /// only for posted documents whose date passes the period-lock check.
        /// </summary>
        private async void StornoDokumenta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(gridDokumenti.SelectedItem is DokumentListaRed d)) { MessageBox.Show("Odaberi dokument."); return; }
                await _periodRepo.ProvjeriDozvoluAsync(d.Datum, "storno dokumenta");
                if (!d.Knjizeno) { MessageBox.Show("Storno je predviđen samo za knjiženi dokument. Radni dokument možeš izmijeniti ili obrisati prije knjiženja."); return; }
                var src = new RobniDokument { TipObj = d.TipObj, SifObj = d.SifObj, TipDok = d.TipDok, BrDok = d.BrDok };
                if (!await _repo.UcitajDokumentAsync(src)) throw new InvalidOperationException("Dokument nije pronađen.");
                if (MessageBox.Show($"STORNO će kreirati NOVI obrnuti knjiženi dokument za:\n\n{d.NazivDokumenta} {d.Broj}\n{d.Komitent}\n" +
                    $"Iznos: {d.Iznos:N2} KM\n\nOriginal ostaje nepromijenjen radi istorije. Nastaviti?", "Kontrolisani STORNO", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // The result holds the new document and two separate outcomes for the financial
                // reversal, one for the source side and one for the receipt side.
                var rezultat = await new RobnoKnjizenjeService(_registry.MainConnectionString, _repo).StornirajAsync(src);
                var novi = rezultat.Dokument;
                // Only when a linked receipt was created automatically (AutomatskiPrijemBrDok > 0)
                // is its key shown. The receipt type is derived from the storno type: 54 gives 6,
                // 51 gives 2, anything else gives 1. Example: type 51, TipKom "M", KomitId 2 and
                // receipt 15 show "M2/2-15".
                var autorad = novi.AutomatskiPrijemBrDok > 0 ? $"\nPovezani obrnuti prijem: {novi.TipKom}{novi.KomitId}/{(novi.TipDok == 54 ? 6 : (novi.TipDok == 51 ? 2 : 1))}-{novi.AutomatskiPrijemBrDok}." : "";
                // Each financial part adds a line only when it was attempted: "OK" on success,
                // otherwise the message it returned.
                var finansStorno = rezultat.FinansStorno.Pokusano
                    ? rezultat.FinansStorno.Uspjesno ? "\nFinansijski storno izvora: OK." : "\nFinansijski storno izvora: " + rezultat.FinansStorno.Poruka
                    : "";
                var finansStornoPrihod = rezultat.FinansStornoPrihod.Pokusano
                    ? rezultat.FinansStornoPrihod.Uspjesno ? "\nFinansijski storno prijema: OK." : "\nFinansijski storno prijema: " + rezultat.FinansStornoPrihod.Poruka
                    : "";
                MessageBox.Show($"Storno je kreiran i knjižen kao {novi.TipObj}{novi.SifObj}/{novi.TipDok}-{novi.BrDok}.{autorad}{finansStorno}{finansStornoPrihod}", "Storno", MessageBoxButton.OK, MessageBoxImage.Information);
                await UcitajDokumenteAsync(true);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Storno", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Jumps from the selected document to its partner on the partners tab (index 3). It stops
        /// when the document has no partner type or a code of 0 or less.
        /// </summary>
        private async void PrikaziKomitentaIzDokumenta_Click(object sender, RoutedEventArgs e)
        {
            if (!(gridDokumenti.SelectedItem is DokumentListaRed d) || d.KomitId <= 0 || string.IsNullOrWhiteSpace(d.TipKom))
            { MessageBox.Show("Dokument nema odabranog komitenta."); return; }
            tabs.SelectedIndex = 3;
            // The lookup uses the cache, so a partner added since the last load is not found and
            // nothing is selected.
            var komitent = _komitenti.FirstOrDefault(x => x.Tip == d.TipKom && x.Sifra == d.KomitId);
            if (komitent != null)
            {
                gridKomitenti.SelectedItem = komitent;
                gridKomitenti.ScrollIntoView(komitent);
                // The partner's name is also placed in the search box read by PrimijeniKomFilter.
                txtKomitentTrazi.Text = komitent.Naziv;
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Opens a recent document. Both the current selection and the Last* key are saved, so the
        /// reload with restoreLast can re-select it, but only when its type and object match the
        /// ones currently shown.
        /// </summary>
        private void Nedavno_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(lstNedavno.SelectedItem is RecentDocumentState r)) return;
            _ui.TipObj = r.TipObj; _ui.SifObj = r.SifObj; _ui.TipDok = r.TipDok;
            _ui.LastTipObj = r.TipObj; _ui.LastSifObj = r.SifObj; _ui.LastTipDok = r.TipDok; _ui.LastBrDok = r.BrDok;
            _ui.Save();
            // Recent entries are opened with a generic title built from the type number, such as
            // "Dokument 6".
            string naziv = $"Dokument {r.TipDok}";
            new MainWindow(r.TipObj, r.SifObj, r.TipDok, naziv, "",r.BrDok) { Owner = this }.ShowDialog();
            UcitajDokumenteAsync(true);
        }

        /// <summary>
        /// Fills the dashboard for the current object. It is skipped during initialisation or with
        /// no object, and errors go to the status bar.
        /// </summary>
        private async Task UcitajDashboardAsync()
        {
            if (_inicijalizacija || Objekat == null) return;
            try
            {
                txtDashboardObjekat.Text = $"{TipObj}{Objekat.Sifra} — {Objekat.Naziv}   |   stanje na {DateTime.Today:dd.MM.yyyy}";
                var repo = new RobnoDashboardRepository(_registry.MainConnectionString);
                var ss = await repo.DajSazetakAsync(TipObj, Objekat.Sifra);
                // Amounts are formatted with two decimals and counts as whole numbers.
                dashVrijednostZaliha.Text = ss.VrijednostZaliha.ToString("N2") + " KM";
                dashPrometDanas.Text = ss.PrometDanas.ToString("N2") + " KM";
                dashRucDanas.Text = ss.RucDanas.ToString("N2") + " KM";
                dashRucMjesec.Text = ss.RucMjesec.ToString("N2") + " KM";
                dashMinus.Text = ss.ArtikliMinus.ToString("N0");
                dashIspodMin.Text = ss.ArtikliIspodMin.ToString("N0");
                dashNeknjizeni.Text = ss.NeknjizeniDokumenti.ToString("N0");
                dashNefiskalizirani.Text = ss.NefiskaliziraniRacuni.ToString("N0");
                gridDashboardArtikli.ItemsSource = await repo.DajArtikleZaPaznjuAsync(TipObj, Objekat.Sifra);
                gridDashboardDokumenti.ItemsSource = await repo.DajDokumenteZaPaznjuAsync(TipObj, Objekat.Sifra);
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Dashboard: " + ex.Message;
            }
        }

        private async void OsvjeziDashboard_Click(object sender, RoutedEventArgs e)
        {
            await UcitajDashboardAsync();
            txtStatus.Text = "Dashboard osvježen.";
        }

        /// <summary>
        /// Opens the article card for a dashboard article, using the cached article when SifRob
        /// matches.
        /// </summary>
        private void DashboardArtikli_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Objekat == null || !(gridDashboardArtikli.SelectedItem is RobnoDashboardArtikal a)) return;
            // The fallback Roba is built from the dashboard row, including its stock as the
            // quantity.
            var r = _artikli.FirstOrDefault(x => x.SifRob == a.SifRob)
                ?? new Roba { SifRob = a.SifRob, BarKod = a.BarKod, Naziv = a.Naziv, Jmj = a.Jmj, Nc = a.Nc, Cijena = a.Cijena, Kolicina = a.Stanje };
            new DlgKarticaArtikla(_registry.MainConnectionString, r, TipObj, Objekat.Sifra) { Owner = this }.ShowDialog();
        }

        private void DashboardDokumenti_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(gridDashboardDokumenti.SelectedItem is RobnoDashboardDokument d)) return;
            new MainWindow(d.TipObj, d.SifObj, d.TipDok, $"Dokument {d.TipDok}", Objekat?.Naziv ?? "", d.BrDok) { Owner = this }.ShowDialog();
            // After the editor closes, both the document list and the dashboard are refreshed,
            // because the edited document may change either.
            UcitajDokumenteAsync(true); UcitajDashboardAsync();
        }

        private void PreviewStavke_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Objekat == null || !(gridStavke.SelectedItem is RobnaStavka st)) return;
            // The fallback from a preview item has no quantity, because the item carries none.
            var r = _artikli.FirstOrDefault(x => x.SifRob == st.SifRob)
                ?? new Roba { SifRob = st.SifRob, BarKod = st.BarKod, Naziv = st.NazivRobe, Jmj = st.Jmj, Nc = st.Nc, Cijena = st.Cijena };
            new DlgKarticaArtikla(_registry.MainConnectionString, r, TipObj, Objekat.Sifra) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Opens period locking. The status bar then reflects whether PeriodLockSession reports a
        /// temporary unlock for this session.
        /// </summary>
        private void ZakljucavanjePerioda_Click(object sender, RoutedEventArgs e)
        {
            new DlgZakljucavanjePerioda(_registry.MainConnectionString) { Owner = this }.ShowDialog();
            // Status nije dodatni zahtjev/popup; dovoljno je da ostane poslovno čitljiv u donjoj liniji.
            txtStatus.Text = PeriodLockSession.PrivremenoOtkljucano ? "Period: sesija privremeno otključana" : "Podešenje zaključavanja perioda osvježeno";
        }

        private void KarticaArtikla_Click(object sender, RoutedEventArgs e)
        {
            if (!(gridArtikli.SelectedItem is Roba rob)) { MessageBox.Show("Odaberi artikal."); return; }
            // With no object selected, code 0 is passed to the card dialog.
            int? obj = Objekat?.Sifra ?? 0;
            new DlgKarticaArtikla(_registry.MainConnectionString, rob, TipObj, obj.Value) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Filters the article cache by trimmed text. An empty query shows the whole cache.
        /// Otherwise code, barcode and name are matched without regard to case. The result is a new
        /// list, so the cache itself is untouched.
        /// </summary>
        private void PrimijeniArtikalFilter()
        {
            string q = txtArtikalTrazi.Text.Trim();
            gridArtikli.ItemsSource = string.IsNullOrEmpty(q) ? _artikli : _artikli.Where(x => x.SifRob.ToString().Contains(q, System.StringComparison.OrdinalIgnoreCase) || x.BarKod.Contains(q, System.StringComparison.OrdinalIgnoreCase) || x.Naziv.Contains(q, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }
        private void ArtikalTrazi_Changed(object sender, TextChangedEventArgs e) => PrimijeniArtikalFilter();
        /// <summary>
        /// Reloading resets the grid to the full cache, so the search filter is applied again
        /// afterwards.
        /// </summary>
        private async void OsvjeziArtikle_Click(object sender, RoutedEventArgs e) { await UcitajArtikleAsync(); PrimijeniArtikalFilter(); }

        /// <summary>
        /// Creates an article with a new code from the repository and a default unit of "kom". It
        /// is saved with novi: true only when the dialog returns true, and the article cache is
        /// then reloaded.
        /// </summary>
        private async void NoviArtikal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var tar = await _repo.DajTarifeAsync();
                var r = new Roba { SifRob = await _repo.DajNovuSifruRobeAsync(), Jmj = "kom" };
                var asortimani = await _repo.DajAsortimaneAsync();
                var dlg = new DlgRobaEdit(r, tar, asortimani, _repo, 1, 0d, 1d, 0, "", 0, false) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                await _repo.SnimiRobuAsync(r, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, novi: true);
                await UcitajArtikleAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Artikal", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void IzmijeniArtikal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(gridArtikli.SelectedItem is Roba r)) { MessageBox.Show("Odaberi artikal."); return; }
                var tar = await _repo.DajTarifeAsync();
                // The stored details (tariff, minimum quantity, packaging, category and others)
                // give the edit dialog its starting values.
                var d = await _repo.DajDetaljeRobeAsync(r.SifRob);
                var asortimani = await _repo.DajAsortimaneAsync();
                var dlg = new DlgRobaEdit(r, tar, asortimani, _repo, d.tarId, d.minKol, d.pak, d.katId, d.jedFin, d.pdvK, d.proizvod) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                await _repo.SnimiRobuAsync(r, dlg.TarId, dlg.MinKol, dlg.Pak, dlg.Proizvod, dlg.KatId, novi: false);
                await UcitajArtikleAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Artikal", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// A double-click reuses the edit handler, which works on the grid's selected article.
        /// </summary>
        private void GridArtikli_DoubleClick(object sender, MouseButtonEventArgs e) => IzmijeniArtikal_Click(sender, new RoutedEventArgs());

        /// <summary>
        /// Filters the partner cache. The code is matched as plain text. Name, ID number and VAT
        /// number are matched without regard to case. An empty query shows the whole cache.
        /// </summary>
        private void PrimijeniKomFilter()
        {
            string q = txtKomitentTrazi.Text.Trim();
            gridKomitenti.ItemsSource = string.IsNullOrEmpty(q) ? _komitenti : _komitenti.Where(x => x.Sifra.ToString().Contains(q) || x.Naziv.Contains(q, System.StringComparison.OrdinalIgnoreCase) || x.IdBroj.Contains(q, System.StringComparison.OrdinalIgnoreCase) || x.PdvBroj.Contains(q, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }
        private void KomitentTrazi_Changed(object sender, TextChangedEventArgs e) => PrimijeniKomFilter();
        private async void OsvjeziKomitente_Click(object sender, RoutedEventArgs e) { await UcitajKomitenteAsync(); PrimijeniKomFilter(); }

        /// <summary>
        /// New partners are always created with Tip "K" and the next code for that type. After
        /// saving, a default vehicle record is ensured for them.
        /// </summary>
        private async void NoviKomitent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                const string tip = "K";
                var k = new Komitent { Tip = tip, Sifra = await _repo.DajNovuSifruKomitentaAsync(tip) };
                var dlg = new DlgKomitentEdit(_repo, k, true) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                await _repo.SnimiKomitentaAsync(k, true);
                await _repo.OsigurajDefaultVoziloAsync(k.Tip, k.Sifra);
                await UcitajKomitenteAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Komitent", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void IzmijeniKomitent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(gridKomitenti.SelectedItem is Komitent k)) { MessageBox.Show("Odaberi komitenta."); return; }
                // Falls back to the grid row when no detailed record is returned.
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

        private void KarticaKomitenta_Click(object sender, RoutedEventArgs e)
        {
            if (!(gridKomitenti.SelectedItem is Komitent k)) { MessageBox.Show("Odaberi komitenta."); return; }
            new DlgKarticaKomitenta(_repo, k) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Shows the documents of the selected partner on the documents tab (index 1). Partners are
        /// reloaded so the filter combo is rebuilt before the match is selected.
        /// </summary>
        private async void DokumentiKomitenta_Click(object sender, RoutedEventArgs e)
        {
            if (!(gridKomitenti.SelectedItem is Komitent k)) { MessageBox.Show("Odaberi komitenta."); return; }
            tabs.SelectedIndex = 1;
            await UcitajKomitenteAsync();
            // If the current document type does not list this partner, no entry is selected, and
            // the documents load without a partner filter.
            cmbKomitentFilter.SelectedItem = ((System.Collections.Generic.IEnumerable<Komitent>)cmbKomitentFilter.ItemsSource).FirstOrDefault(x => x.Tip == k.Tip && x.Sifra == k.Sifra);
            await UcitajDokumenteAsync();
        }

        /// <summary>
        /// The side buttons carry their tab index in Tag. A missing or non-numeric tag is ignored.
        /// </summary>
        private void SideTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && int.TryParse(b.Tag?.ToString(), out int idx))
            {
                tabs.SelectedIndex = idx;
                OsvjeziNavigaciju();
            }
        }

        /// <summary>
        /// SelectionChanged bubbles up from grids and combos inside the tabs, so only events raised
        /// by the TabControl itself refresh the navigation.
        /// </summary>
        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, tabs)) return;
            OsvjeziNavigaciju();
        }

        /// <summary>
        /// Highlights the side button of the selected tab: 0 dashboard, 1 documents, 2 articles, 3
        /// partners.
        /// </summary>
        private void OsvjeziNavigaciju()
        {
            PostaviNavDugme(btnNavDashboard, tabs.SelectedIndex == 0);
            PostaviNavDugme(btnNavDokumenti, tabs.SelectedIndex == 1);
            PostaviNavDugme(btnNavArtikli, tabs.SelectedIndex == 2);
            PostaviNavDugme(btnNavKomitenti, tabs.SelectedIndex == 3);
        }

        /// <summary>
        /// Switches a button between an active and an inactive colour pair and font weight,
        /// creating new brushes on each call. A null button is skipped.
        /// </summary>
        private static void PostaviNavDugme(Button dugme, bool aktivno)
        {
            if (dugme == null) return;
            dugme.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(aktivno ? "#2563EB" : "#102955"));
            dugme.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(aktivno ? "#60A5FA" : "#18386F"));
            dugme.Foreground = System.Windows.Media.Brushes.White;
            dugme.FontWeight = aktivno ? FontWeights.Bold : FontWeights.SemiBold;
        }
        /// <summary>
        /// Opens the support window with this screen's label. Errors are shown in a message box.
        /// </summary>
        private void Podrska_Click(object sender, RoutedEventArgs e)
        {
            try { Podrska.Otvori("fenvoRix / Glavni ekran", this); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Podrška", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
