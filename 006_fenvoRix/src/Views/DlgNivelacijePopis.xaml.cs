/*
 * Lists, opens, edits, saves, processes and prints price-change and stock-count documents for one
 * object, which is identified by a type letter and a number. On load, InitAsync fills the
 * document-type combo from startup configuration. Type changes, refreshes and saves reload the
 * list through UcitajListuAsync, and selecting a row makes Dokument_Changed load the full document
 * into _dok. PrikaziDokument rebuilds the item grid for _dok and then calls the filter and totals
 * helpers, which read _dok.Stavke directly. For count documents (JePopis), quick barcode entry
 * accumulates counted quantities, processing posts surplus and shortage documents, and _obrada
 * keeps the processing result used by the processing printout.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Documents;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Views
{
    /// <summary>
    /// Nivelacija, odobreni rabat i popis.
    /// </summary>
    public partial class DlgNivelacijePopis : Window
    {
        /// <summary>
        /// Loads, creates and saves documents. It is also passed to the processing extension
        /// methods, which get a connection string from RegistrySettings.Load() at each call rather
        /// than the mainCs given to the constructor.
        /// </summary>
        private readonly NivelacijaPopisRepository _repo;
        /// <summary>
        /// Used for article lookups (the search dialog and quick entry) and for the header lines of
        /// the processing printout; Stampa_Click builds its own FinansRepository instead.
        /// </summary>
        private readonly FinansRepository _finRepo;
        private readonly StartupRepository _startup;
        /// <summary>
        /// Together with _sifObj this is passed to every repository call; the value "M" selects the
        /// MP configuration keys in InitAsync, and any other value selects the VP ones.
        /// </summary>
        private readonly string _tipObj;
        private readonly int _sifObj;
        private readonly string _nazivObjekta;
        /// <summary>
        /// Stays true until InitAsync has filled the type combo, so the selection events raised
        /// while filling are ignored by TipDok_Changed and Dokument_Changed. If InitAsync fails
        /// before clearing it, both handlers keep ignoring events.
        /// </summary>
        private bool _init = true;
        /// <summary>
        /// The document on screen; null means nothing is open, and every editing, saving and
        /// printing handler checks it first.
        /// </summary>
        private NivelacijaPopisDokument? _dok;
        /// <summary>
        /// Processing result for the current count document; it is null for price documents, and
        /// StampaObrade_Click fetches it when it is missing.
        /// </summary>
        private PopisObradaRezultat? _obrada;

        /// <summary>
        /// mainCs feeds all three repositories and settingsCs only the startup one; loading waits
        /// for the Loaded event, and InitAsync reports its own errors.
        /// </summary>
        public DlgNivelacijePopis(
            string mainCs,
            string settingsCs,
            string tipObj,
            int sifObj,
            string nazivObjekta)
        {
            InitializeComponent();

            _repo = new NivelacijaPopisRepository(mainCs);
            _finRepo = new FinansRepository(mainCs);
            _startup = new StartupRepository(mainCs, settingsCs);
            _tipObj = tipObj;
            _sifObj = sifObj;
            _nazivObjekta = nazivObjekta;

            txtObjekat.Text = $"{tipObj}{sifObj} — {nazivObjekta}";
            Loaded += async (_, _) => await InitAsync();
        }

        /// <summary>
        /// Falls back to 30 when nothing is selected or the item is not a TipDokumenta, for example
        /// before InitAsync fills the combo. Throughout the window, values above 100 mean a count
        /// document and 31 means a discount document.
        /// </summary>
        private int TipDok =>
            cmbTipDok.SelectedItem is TipDokumenta td ? td.TipDoku : 30;

        private async Task InitAsync()
        {
            try
            {
                var niv = await _startup.DajTipoveDokumenataAsync(_tipObj == "M" ? "NIVELACMP" : "NIVELACVP");
                var pop = await _startup.DajTipoveDokumenataAsync(_tipObj == "M" ? "POPISMP" : "POPISVP");
                // A type found in both lookups keeps its price-change entry, because First() takes
                // the element from niv, which comes first in the concatenation; the result is
                // sorted by type number.
                var lista = niv.Concat(pop)
                    .GroupBy(x => x.TipDoku)
                    .Select(x => x.First())
                    .OrderBy(x => x.TipDoku)
                    .ToList();

                // Fallback ako startup konfiguracija nema potrebne TIP-ove
                if (!lista.Any(x => x.TipDoku == 30))
                    lista.Insert(0, new TipDokumenta { TipDoku = 30, Opis = "30 — Nivelacija cijena" });
                // The check above guarantees at least one entry, so Math.Min always gives index 1
                // here. If configuration yields only 101, the list becomes 30, 31, 101.
                if (!lista.Any(x => x.TipDoku == 31))
                    lista.Insert(Math.Min(1, lista.Count), new TipDokumenta { TipDoku = 31, Opis = "31 — Odobreni rabat / promjena cijene" });
                // Any type above 100 counts as a count type, so 101 is appended only when
                // configuration supplies none.
                if (!lista.Any(x => x.TipDoku > 100))
                    lista.Add(new TipDokumenta { TipDoku = 101, Opis = "101 — Popis robe" });

                cmbTipDok.ItemsSource = lista;
                // Setting the index raises TipDok_Changed while _init is still true, so that event
                // is skipped and the list is loaded once, explicitly, after the flag clears.
                cmbTipDok.SelectedIndex = 0;
                _init = false;
                await UcitajListuAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Nivelacije / popis",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Errors propagate to the caller. Selecting the first row raises Dokument_Changed, which
        /// loads the full document. An empty list raises no such event, so _dok is cleared and the
        /// panel emptied here instead.
        /// </summary>
        private async Task UcitajListuAsync()
        {
            var lista = await _repo.DajDokumenteAsync(_tipObj, _sifObj, TipDok);
            gridDokumenti.ItemsSource = lista;
            txtStatus.Text = $"{lista.Count} dokumenata";
            if (lista.Count > 0)
                gridDokumenti.SelectedIndex = 0;
            else
            {
                _dok = null;
                PrikaziDokument();
            }
        }

        /// <summary>
        /// After initialisation, each change of type reloads the document list for the newly
        /// selected type.
        /// </summary>
        private async void TipDok_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_init) return;
            try
            {
                await UcitajListuAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Nivelacije / popis",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Osvjezi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UcitajListuAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Nivelacije / popis",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Also fires when the selection is cleared; SelectedItem is then not a document, so _dok
        /// is left unchanged.
        /// </summary>
        private async void Dokument_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_init || gridDokumenti.SelectedItem is not NivelacijaPopisDokument meta)
                return;

            try
            {
                // Only BrDok is taken from the list row; items and flags come from a separate
                // load.
                _dok = await _repo.UcitajAsync(_tipObj, _sifObj, TipDok, meta.BrDok);
                // For count documents the processing result is fetched at once, so the
                // print-processing button has data without a second query.
                _obrada = _dok != null && _dok.JePopis
                    ? await NivelacijaPopisRepositoryPopisExtensions.DajObraduPopisaAsync(_repo, RegistrySettings.Load().MainConnectionString, _dok)
                    : null;
                PrikaziDokument();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private async void Novi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool svi = false;

                // Only count types ask whether to take every coded article (Yes) or only those
                // with a stock record or movement (No); the answer goes to NoviAsync as svi.
                if (TipDok > 100)
                {
                    svi = MessageBox.Show(
                        "Kreirati popis od SVIH šifriranih artikala?\n\n" +
                        "Da = svi artikli\n" +
                        "Ne = samo artikli koji imaju zapis stanja/promet",
                        "Novi popis",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes;
                }

                _dok = await _repo.NoviAsync(_tipObj, _sifObj, TipDok, svi);
                // Uses the same thresholds as the rest of the window, so TipDok 30 gets
                // "NIVELACIJA CIJENA" and 101 gets "POPIS ROBE".
                _dok.Opis = TipDok > 100 ? "POPIS ROBE" :
                            TipDok == 31 ? "ODOBRENI RABAT / PROMJENA CIJENE" :
                            "NIVELACIJA CIJENA";
                PrikaziDokument();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Novi dokument",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Columns are rebuilt on every call because count and price documents use different
        /// layouts; callers also use it to redisplay after changing the item list.
        /// </summary>
        private void PrikaziDokument()
        {
            gridStavke.Columns.Clear();

            // The date picker is not reset here and keeps its last value.
            if (_dok == null)
            {
                gridStavke.ItemsSource = null;
                panelBrziPopis.Visibility = Visibility.Collapsed;
                txtBroj.Text = txtOpis.Text = "";
                txtUkupno1.Text = txtUkupno2.Text = "";
                btnObradiPopis.IsEnabled = false;
                btnStampaObrade.IsEnabled = false;
                return;
            }

            txtBroj.Text = _dok.BrDok.ToString();
            dpDatum.SelectedDate = _dok.Datum;
            txtOpis.Text = _dok.Opis;
            panelBrziPopis.Visibility = _dok.JePopis ? Visibility.Visible : Visibility.Collapsed;
            // The two conditions exclude each other: an unposted count can be processed and a
            // posted one can have its processing printed, so both buttons are never enabled
            // together.
            btnObradiPopis.IsEnabled = _dok.JePopis && !_dok.Knjizeno;
            btnStampaObrade.IsEnabled = _dok.JePopis && _dok.Knjizeno;

            AddCol("R.br", "Rbr", 50, true);
            AddCol("Šifra", "SifRob", 70, true);
            AddCol("Barkod", "Barkod", 105, true);
            AddCol("Naziv artikla", "NazivRobe", 260, true);
            AddCol("JMJ", "Jmj", 55, true);

            // On a count, only the counted-quantity column is editable; the other columns are
            // read-only.
            if (_dok.JePopis)
            {
                txtNaslovGrida.Text = "POPIS — knjigovodstveno stanje i stvarno popisana količina";
                AddCol("Knj. stanje", "Kolicina", 95, true, "N3");
                AddCol("Popisano", "StvarnaKolicina", 95, false, "N3");
                AddCol("Razlika", "RazlikaKolicine", 90, true, "N3");
                AddCol("NC", "Nc", 90, true, "N4");
                AddCol("Cijena", "StaraCijena", 90, true, "N4");
                AddCol("Vrijednost razlike", "VrijednostRazlike", 125, true, "N2");
            }
            else
            {
                txtNaslovGrida.Text = _dok.TipDok == 31 ? "ODOBRENI RABAT / PROMJENA CIJENE" : "NIVELACIJA CIJENA";
                // On price documents quantity, NC and both prices are editable, while the
                // percentage and the difference columns are read-only.
                AddCol("Količina", "Kolicina", 90, false, "N3");
                AddCol("NC", "Nc", 85, false, "N4");
                AddCol("Stara cijena", "StaraCijena", 95, false, "N4");
                AddCol("Nova cijena", "NovaCijena", 95, false, "N4");
                AddCol("Promjena %", "ProcenatPromjene", 95, true, "N2");
                AddCol("Razlika KM", "VrijednostNivelacije", 115, true, "N2");
            }

            // The filter assigns ItemsSource, so it runs after the columns are added; the totals
            // follow it.
            PrimijeniFilterStavki();
            OsvjeziTotale();

            // Focus is queued on the dispatcher so it is set after the current handler has
            // finished.
            if (_dok.JePopis)
                Dispatcher.BeginInvoke(new Action(() => txtBrziBarkod.Focus()));
        }

        private void AddCol(string header, string path, double width, bool ro, string? fmt = null)
        {
            // PropertyChanged pushes each keystroke into the item. A format such as "N3" is
            // wrapped as "{0:N3}".
            var b = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            if (fmt != null) b.StringFormat = "{0:" + fmt + "}";

            gridStavke.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = b,
                Width = new DataGridLength(width),
                IsReadOnly = ro
            });
        }

        private void DodajArtikal_Click(object sender, RoutedEventArgs e)
        {
            if (_dok == null)
            {
                MessageBox.Show("Prvo kreiraj ili otvori dokument.");
                return;
            }

            // The result must be a Roba, otherwise nothing is added.
            var dlg = new DlgTraziRobu(_finRepo, _tipObj, _sifObj, 2) { Owner = this };

            if (dlg.ShowDialog() != true || dlg.OdabranaRoba is not Roba r)
                return;

            // Articles are unique per document by SifRob, so a second add of the same code is
            // rejected.
            if (_dok.Stavke.Any(x => x.SifRob == r.SifRob))
            {
                MessageBox.Show("Artikal je već u dokumentu.");
                return;
            }

            // Rbr continues the numbering. A count starts the counted quantity at 0, a price
            // document starts it at the stock quantity, and the new price equals the old one, so
            // the difference is zero until it is edited.
            _dok.Stavke.Add(new NivelacijaPopisStavka
            {
                Rbr = _dok.Stavke.Count + 1,
                SifRob = r.SifRob,
                Barkod = r.BarKod,
                NazivRobe = r.Naziv,
                Jmj = r.Jmj,
                Tar = r.Tarifa,
                Ppp = r.PdvProc,
                Kolicina = r.Kolicina,
                StvarnaKolicina = _dok.JePopis ? 0 : r.Kolicina,
                Nc = r.Nc,
                StaraCijena = r.Cijena,
                NovaCijena = r.Cijena
            });

            // The grid holds a filtered copy of Stavke, so the item appears only after this
            // redraw.
            PrikaziDokument();
        }

        private void BrisiStavku_Click(object sender, RoutedEventArgs e)
        {
            if (_dok != null && gridStavke.SelectedItem is NivelacijaPopisStavka x)
            {
                // Renumbering keeps Rbr as 1..n: deleting item 2 of 3 makes the former item 3
                // number 2.
                _dok.Stavke.Remove(x);
                var i = 0;
                foreach (var s in _dok.Stavke) s.Rbr = ++i;
                PrikaziDokument();
            }
        }

        private async void Snimi_Click(object sender, RoutedEventArgs e)
        {
            if (_dok == null)
            {
                MessageBox.Show("Nema dokumenta za snimanje.");
                return;
            }

            try
            {
                // The cell is committed first and then the row, so a value still being edited
                // reaches the item before it is saved.
                gridStavke.CommitEdit(DataGridEditingUnit.Cell, true);
                gridStavke.CommitEdit(DataGridEditingUnit.Row, true);
                // An empty date falls back to today, and DatumPoziva always follows Datum.
                _dok.Datum = dpDatum.SelectedDate ?? DateTime.Today;
                _dok.DatumPoziva = _dok.Datum;
                _dok.Opis = txtOpis.Text.Trim();
                await _repo.SnimiAsync(_dok);
                txtStatus.Text = "Snimljen " + _dok.Oznaka;
                // Reloading the list selects its first row, which loads that document into _dok.
                await UcitajListuAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Snimanje",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GridStavke_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is written to the item, so
            // recalculation is queued until after the commit.
            Dispatcher.BeginInvoke(new Action(OsvjeziTotale));
        }

        private void OsvjeziTotale()
        {
            if (_dok == null) return;

            if (_dok.JePopis)
            {
                // A ±0.0005 tolerance keeps rounding noise from counting as a difference. Shortage
                // quantity and value are shown as positive magnitudes; a difference of -2 appears
                // as 2.000.
                var visak = _dok.Stavke.Where(x => x.RazlikaKolicine > 0.0005).ToList();
                var manjak = _dok.Stavke.Where(x => x.RazlikaKolicine < -0.0005).ToList();
                txtUkupno1.Text = $"Višak: {visak.Count} stavki / {visak.Sum(x => x.RazlikaKolicine):N3} / {visak.Sum(x => x.VrijednostRazlike):N2} KM";
                txtUkupno2.Text = $"Manjak: {manjak.Count} stavki / {manjak.Sum(x => Math.Abs(x.RazlikaKolicine)):N3} / {Math.Abs(manjak.Sum(x => x.VrijednostRazlike)):N2} KM";
            }
            else
            {
                txtUkupno1.Text = $"Stavki: {_dok.Stavke.Count}";
                // For price documents only the item count and the sum of VrijednostNivelacije are
                // shown.
                txtUkupno2.Text = $"Ukupna nivelaciona razlika: {_dok.Stavke.Sum(x => x.VrijednostNivelacije):N2} KM";
            }
        }

        private void PrimijeniFilterStavki()
        {
            if (_dok == null)
            {
                gridStavke.ItemsSource = null;
                return;
            }

            var q = (txtFilterStavki.Text ?? "").Trim();
            IEnumerable<NivelacijaPopisStavka> res = _dok.Stavke;

            // The "only differences" option applies only to counts and uses the same 0.0005
            // tolerance as the totals.
            if (_dok.JePopis && chkSamoRazlike.IsChecked == true)
                res = res.Where(x => Math.Abs(x.RazlikaKolicine) > 0.0005);

            // The text matches code, barcode or name as a case-insensitive substring, with a null
            // barcode or name treated as empty; "12" matches code 1203.
            if (q.Length > 0)
                res = res.Where(x =>
                    x.SifRob.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (x.Barkod ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (x.NazivRobe ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));

            // The result is copied into a list, so any later change to Stavke needs this method
            // called again before the grid shows it.
            gridStavke.ItemsSource = res.ToList();
        }

        private void FilterStavki_TextChanged(object sender, TextChangedEventArgs e) => PrimijeniFilterStavki();
        private void FilterStavki_Changed(object sender, RoutedEventArgs e) => PrimijeniFilterStavki();
        private void OcistiFilter_Click(object sender, RoutedEventArgs e)
        {
            txtFilterStavki.Text = "";
            chkSamoRazlike.IsChecked = false;
            PrimijeniFilterStavki();
            txtBrziBarkod.Focus();
        }
        /// <summary>
        /// Only Enter triggers a quick add; the key is marked handled so no other handler acts on
        /// it.
        /// </summary>
        private async void BrziBarkod_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await BrziDodajAsync();
        }
        private async void BrziDodaj_Click(object sender, RoutedEventArgs e) => await BrziDodajAsync();

        private async Task BrziDodajAsync()
        {
            if (_dok == null || !_dok.JePopis)
            {
                MessageBox.Show("Brzi unos je dostupan samo na popisu.");
                return;
            }

            // A posted count is locked against quick entry.
            if (_dok.Knjizeno)
            {
                MessageBox.Show("Obrađeni popis se više ne može mijenjati.");
                return;
            }

            var kod = (txtBrziBarkod.Text ?? "").Trim();
            if (kod.Length == 0)
            {
                txtBrziBarkod.Focus();
                return;
            }

            // The comma is turned into a dot and parsed with the invariant culture, so "2,5" gives
            // 2.5; null text counts as "1", and zero or negative amounts are rejected.
            if (!double.TryParse((txtBrzaKolicina.Text ?? "1").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var kol) || kol <= 0)
            {
                MessageBox.Show("Količina mora biti broj veći od nule.");
                txtBrzaKolicina.SelectAll();
                txtBrzaKolicina.Focus();
                return;
            }

            // An existing item matches either its trimmed barcode, case-insensitively, or its code
            // written exactly as typed.
            var stavka = _dok.Stavke.FirstOrDefault(x =>
                string.Equals((x.Barkod ?? "").Trim(), kod, StringComparison.OrdinalIgnoreCase) ||
                x.SifRob.ToString() == kod);

            if (stavka == null)
            {
                try
                {
                    // The search may return partial hits, so the same exact barcode-or-code test
                    // is applied again to its results.
                    var n = await _finRepo.DajTrazeneRobeAsync(_tipObj, _sifObj, 2, -1, kod, "", "", false, 500);
                    var r = n.FirstOrDefault(x =>
                        string.Equals((x.BarKod ?? "").Trim(), kod, StringComparison.OrdinalIgnoreCase) ||
                        x.SifRob.ToString() == kod);
                    if (r == null)
                    {
                        MessageBox.Show("Artikal sa barkodom/šifrom '" + kod + "' nije pronađen.", "Brzi popis", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtBrziBarkod.SelectAll();
                        txtBrziBarkod.Focus();
                        return;
                    }
                    // A newly found article starts with a counted quantity of 0, and the scanned
                    // amount is added below.
                    stavka = new NivelacijaPopisStavka
                    {
                        Rbr = _dok.Stavke.Count + 1,
                        SifRob = r.SifRob,
                        Barkod = r.BarKod,
                        NazivRobe = r.Naziv,
                        Jmj = r.Jmj,
                        Tar = r.Tarifa,
                        Ppp = r.PdvProc,
                        Kolicina = r.Kolicina,
                        StvarnaKolicina = 0,
                        Nc = r.Nc,
                        StaraCijena = r.Cijena,
                        NovaCijena = r.Cijena
                    };
                    _dok.Stavke.Add(stavka);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Brzi popis", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Quantities add up: scanning one barcode three times with quantity 1 gives 3.000. The
            // quantity box then returns to 1.
            stavka.StvarnaKolicina += kol;
            txtStatus.Text = $"{stavka.SifRob} — {stavka.NazivRobe}: popisano {stavka.StvarnaKolicina:N3}";
            txtBrziBarkod.Clear();
            txtBrzaKolicina.Text = "1";
            // The filtered copy is rebuilt so the changed or new item shows; scrolling runs only
            // when a selection exists after the assignment.
            PrimijeniFilterStavki();
            OsvjeziTotale();
            gridStavke.SelectedItem = stavka;
            if (gridStavke.SelectedItem != null) gridStavke.ScrollIntoView(gridStavke.SelectedItem);
            txtBrziBarkod.Focus();
        }

        private async void ObradiPopis_Click(object sender, RoutedEventArgs e)
        {
            if (_dok == null || !_dok.JePopis)
            {
                MessageBox.Show("Odaberite snimljen popis.");
                return;
            }

            try
            {
                gridStavke.CommitEdit(DataGridEditingUnit.Cell, true);
                gridStavke.CommitEdit(DataGridEditingUnit.Row, true);

                // These confirmation values use difference × Nc. A difference of -2 with Nc 3.5
                // shows as a 7.00 shortage.
                var visak = _dok.Stavke.Where(x => x.RazlikaKolicine > 0.0005).ToList();
                var manjak = _dok.Stavke.Where(x => x.RazlikaKolicine < -0.0005).ToList();
                var vrVisak = visak.Sum(x => x.RazlikaKolicine * x.Nc);
                var vrManjak = manjak.Sum(x => Math.Abs(x.RazlikaKolicine) * x.Nc);

                var odg = MessageBox.Show(
                    "OBRADA POPISA " + _dok.Oznaka + "\n\n" +
                    "Višak (TIP 4): " + visak.Count + " stavki, " + visak.Sum(x => x.RazlikaKolicine).ToString("N3") + " kom, " + vrVisak.ToString("N2") + " KM\n" +
                    "Manjak (TIP 52): " + manjak.Count + " stavki, " + manjak.Sum(x => Math.Abs(x.RazlikaKolicine)).ToString("N3") + " kom, " + vrManjak.ToString("N2") + " KM\n\n" +
                    "Kreirat će se knjiženi robni dokumenti i stanje će biti postavljeno na stvarno popisano stanje. Nastaviti?",
                    "Obrada popisa", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (odg != MessageBoxResult.Yes) return;

                // Processing replaces _obrada. The message lists each created document as the
                // object prefix plus "/4-" or "/52-" and its number, and notes when there were no
                // differences.
                _obrada = await NivelacijaPopisRepositoryPopisExtensions.ObradiPopisAsync(_repo, RegistrySettings.Load().MainConnectionString, _dok);

                var poruka = "Popis je obrađen.";
                if (_obrada.BrojViska > 0)
                    poruka += "\nVišak: " + _tipObj + _sifObj + "/4-" + _obrada.BrojViska;
                if (_obrada.BrojManjka > 0)
                    poruka += "\nManjak: " + _tipObj + _sifObj + "/52-" + _obrada.BrojManjka;
                if (!_obrada.Obradjen)
                    poruka += "\nNema razlika za knjiženje.";

                MessageBox.Show(poruka, "Obrada popisa", MessageBoxButton.OK, MessageBoxImage.Information);
                PrikaziDokument();
                await UcitajListuAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Obrada popisa", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void StampaObrade_Click(object sender, RoutedEventArgs e)
        {
            if (_dok == null || !_dok.JePopis)
            {
                MessageBox.Show("Odaberite popis.");
                return;
            }

            try
            {
                // The cached result is reused; otherwise it is fetched. Unprocessed results stop
                // printing.
                _obrada ??= await NivelacijaPopisRepositoryPopisExtensions.DajObraduPopisaAsync(_repo, RegistrySettings.Load().MainConnectionString, _dok);
                if (_obrada == null || !_obrada.Obradjen)
                {
                    MessageBox.Show("Za ovaj popis nema kreiranog dokumenta viška/manjka.");
                    return;
                }

                var linije = await _finRepo.DajFirmaLinijeAsync();

                // Surplus and shortage each get their own preview, and only when their document
                // number is above zero; the true argument selects the surplus variant.
                if (_obrada.BrojViska > 0)
                {
                    FlowDocument doc = PopisObradaStampa.Napravi(_dok, true, _obrada.BrojViska, _nazivObjekta, linije);
                    Stampanje.Pregled(this, doc, "Višak po popisu — " + _dok.Oznaka, true);
                }
                if (_obrada.BrojManjka > 0)
                {
                    FlowDocument doc2 = PopisObradaStampa.Napravi(_dok, false, _obrada.BrojManjka, _nazivObjekta, linije);
                    Stampanje.Pregled(this, doc2, "Manjak po popisu — " + _dok.Oznaka, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Štampa obrade popisa", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Stampa_Click(object sender, RoutedEventArgs e)
        {
            if (_dok == null || _dok.Stavke.Count == 0)
            {
                MessageBox.Show("Dokument nema stavki za štampu.");
                return;
            }

            try
            {
                // The header lines come from a FinansRepository built from RegistrySettings
                // instead of _finRepo.
                var srv = RegistrySettings.Load();
                var fin = new FinansRepository(srv.MainConnectionString);
                var linije = await fin.DajFirmaLinijeAsync();

                var doc = NivelacijaPopisStampa.Napravi(
                    _dok,
                    _nazivObjekta,
                    linije);

                // The title follows the same type rule: count, then type 31, then price change.
                string naslov = _dok.JePopis
                    ? "Popis"
                    : _dok.TipDok == 31
                        ? "Odobreni rabat"
                        : "Nivelacija";
                string title = naslov + " — " + _dok.Oznaka;

                Stampanje.Pregled(this, doc, title, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Štampa",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
