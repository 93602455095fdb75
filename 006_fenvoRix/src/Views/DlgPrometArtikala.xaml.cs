/*
 * A WPF dialog where the user picks a period, a retail or wholesale outlet or the whole firm, and
 * a range of article codes, then loads one of several article reports into a grid, filters it by
 * article name and prints it. The report kind and title come from the clicked button's Tag and
 * Content and are kept in _vrsta and _naslov, which later loads reuse. Report loads go through
 * UcitajIzvjestajAsync. It reads the controls, gets a DataTable from the report repository,
 * reapplies the name filter and writes a status summary, and two flags merge overlapping requests.
 * Grid columns are formatted as they are generated, and printing builds a FlowDocument table from
 * the same filtered view with the same number formats.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Views
{
    public partial class DlgPrometArtikala : Window
    {
        /// <summary>
        /// Default report kind, replaced by the Tag of a clicked report button. It is passed to
        /// DajIzvjestajAsync and decides the period text in the status and the printout.
        /// </summary>
        private string _vrsta = "prometartikli";
        private string _naslov = "Promet po artiklima";
        private readonly StartupRepository _startup;
        private readonly IzvjestajRepository _repo;
        private readonly FinansRepository _finansRepo;
        private readonly string _pocTip;
        private readonly int _pocSifra;
        /// <summary>
        /// The last loaded report. Its DefaultView holds the name filter and feeds both the grid
        /// and the printout. It is null until the first load and is reset when "all codes" is
        /// checked.
        /// </summary>
        private DataTable? _podaci;
        /// <summary>
        /// While a load runs, any further request only sets _ponoviUcitavanje, so at most one extra
        /// reload follows, using the control values at that moment.
        /// </summary>
        private bool _ucitavanje;
        private bool _ponoviUcitavanje;

        public DlgPrometArtikala(string mainCs, string settingsCs, string tipObj, int sifObj, string nazivObjekta)
        {
            _startup = new StartupRepository(mainCs, settingsCs);
            _repo = new IzvjestajRepository(mainCs);
            _finansRepo = new FinansRepository(mainCs);
            InitializeComponent();
            // The starting outlet type and code are kept so the first outlet list can preselect
            // them.
            _pocTip = tipObj; _pocSifra = sifObj;
            // The default period runs from the first of January of the current year to today.
            DatumOdBox.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            DatumDoBox.SelectedDate = DateTime.Today;
            // "V" selects index 1 and any other value index 0. TipObj then reads the selected
            // item's Tag, falling back to "M".
            TipObjBox.SelectedIndex = tipObj == "V" ? 1 : 0;
            // Database work waits for Loaded. Outlets load first so a selection exists before the
            // report checks it. The code range is then set from 1 to the highest article code, and
            // then the first report loads. A failure shows a warning and the window stays open.
            Loaded += async (_, __) => { try { await UcitajObjekteAsync(true); SifraOdBox.Text = "1"; SifraDoBox.Text = (await _finansRepo.DajMaxSifruRobeAsync()).ToString(); await UcitajIzvjestajAsync(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Učitavanje izvještaja", MessageBoxButton.OK, MessageBoxImage.Warning); } };
        }

        /// <summary>
        /// Index 1 means the whole firm. Outlet type and outlet are then ignored by the query and
        /// disabled in Obuhvat_Changed.
        /// </summary>
        private bool CijelaFirma => ObuhvatBox.SelectedIndex == 1;
        private string TipObj => (TipObjBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "M";
        /// <summary>
        /// On the initial call, if the type still matches the constructor's, the outlet with the
        /// passed code is chosen, falling back to the first one. Later calls always pick the first
        /// outlet. Errors only go to the status line.
        /// </summary>
        private async Task UcitajObjekteAsync(bool pocetno = false) { try { var objekti = await _startup.DajObjekteAsync(TipObj); ObjekatBox.ItemsSource = objekti; ObjekatBox.SelectedItem = pocetno && TipObj == _pocTip ? objekti.FirstOrDefault(x => x.Sifra == _pocSifra) ?? objekti.FirstOrDefault() : objekti.FirstOrDefault(); } catch (Exception ex) { StatusText.Text = ex.Message; } }
        /// <summary>
        /// Selection events raised during InitializeComponent are ignored, because the Loaded
        /// handler loads the outlets itself.
        /// </summary>
        private async void TipObj_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) await UcitajObjekteAsync(); }
        private void Obuhvat_Changed(object sender, SelectionChangedEventArgs e) { if (!IsLoaded) return; TipObjBox.IsEnabled = ObjekatBox.IsEnabled = !CijelaFirma; }
        /// <summary>
        /// The null checks cover the event firing while XAML is still creating the controls.
        /// Checking the box resets the range to 1 through the maximum code, clears the
        /// chosen-article label and reloads. Unchecking only re-enables the code boxes.
        /// </summary>
        private async void SveSifre_Changed(object sender, RoutedEventArgs e) { if (SveSifreBox == null || SifraOdBox == null || SifraDoBox == null) return; bool sve = SveSifreBox.IsChecked == true; SifraOdBox.IsEnabled = !sve; SifraDoBox.IsEnabled = !sve; if (!IsLoaded) return; if (sve) { try { SifraOdBox.Text = "1"; SifraDoBox.Text = (await _finansRepo.DajMaxSifruRobeAsync()).ToString(); OdabraniArtikalText.Text = ""; _podaci = null; await UcitajIzvjestajAsync(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Sve šifre", MessageBoxButton.OK, MessageBoxImage.Warning); } } }
        /// <summary>
        /// Parses trimmed text and returns d for null, empty or non-numeric input; for example " 12
        /// " gives 12, and "abc" with d = 1 gives 1.
        /// </summary>
        private static int Int(string? s, int d) => int.TryParse((s ?? "").Trim(), out var v) ? v : d;

        private async void Izvjestaj_Click(object sender, RoutedEventArgs e)
        {
            // All report buttons share this handler. The Tag picks the report kind and the Content
            // becomes the title.
            if (sender is not Button b) return;
            _vrsta = b.Tag?.ToString() ?? "prometartikli";
            _naslov = b.Content?.ToString() ?? "Izvještaj";
            await UcitajIzvjestajAsync();
        }


        private async void KarticaOznacenog_Click(object sender, RoutedEventArgs e)
        {
            // Needs a selected row from a report that has a "Šifra" column, which not every report
            // has.
            if (GridPodaci.SelectedItem is not DataRowView row || !row.Row.Table.Columns.Contains("Šifra")) { MessageBox.Show(this, "Označite artikal u lager listi ili pregledu sa kolonom Šifra.", "Kartica artikla"); return; }
            // "All codes" is unchecked so the range is used, and the range narrows to that one
            // code before the view switches to the card report.
            SveSifreBox.IsChecked = false; SifraOdBox.Text = SifraDoBox.Text = Convert.ToString(row["Šifra"]) ?? "1"; _vrsta = "kartica"; _naslov = "Kartica artikla";
            await UcitajIzvjestajAsync();
        }

        private bool OdaberiArtikal()
        {
            // An outlet is required only outside whole-firm scope. In firm scope the search falls
            // back to the constructor's outlet code.
            var obj = ObjekatBox.SelectedItem as Objekat; if (!CijelaFirma && obj == null) { MessageBox.Show("Odaberi objekat."); return false; }
            // Cancelling the search or closing it without an article leaves the range unchanged
            // and returns false.
            var dlg = new DlgTraziRobu(_finansRepo, TipObj, obj?.Sifra ?? _pocSifra, 2){ Owner=this }; if (dlg.ShowDialog() != true || dlg.OdabranaRoba == null) return false;
            SveSifreBox.IsChecked = false; SifraOdBox.Text = SifraDoBox.Text = dlg.OdabranaRoba.SifRob.ToString();
            if (FindName("OdabraniArtikalText") is TextBlock t) t.Text = $"{dlg.OdabranaRoba.SifRob} - {dlg.OdabranaRoba.Naziv}";
            return true;
        }
        /// <summary>
        /// The report reloads only when the card report is active. Other reports wait for a report
        /// button.
        /// </summary>
        private async void OdaberiArtikal_Click(object sender, RoutedEventArgs e) { if (OdaberiArtikal() && _vrsta == "kartica") await UcitajIzvjestajAsync(); }
        /// <summary>
        /// Sets only the lower bound and unchecks "all codes" so the chosen bound applies. The
        /// handler below does the same for the upper bound.
        /// </summary>
        private void SifraOdTrazi_Click(object sender, RoutedEventArgs e) { var obj = ObjekatBox.SelectedItem as Objekat; var dlg = new DlgTraziRobu(_finansRepo, TipObj, obj?.Sifra ?? _pocSifra, 2){ Owner=this }; if (dlg.ShowDialog()==true && dlg.OdabranaRoba!=null) { SifraOdBox.Text=dlg.OdabranaRoba.SifRob.ToString(); SveSifreBox.IsChecked=false; } }
        private void SifraDoTrazi_Click(object sender, RoutedEventArgs e) { var obj = ObjekatBox.SelectedItem as Objekat; var dlg = new DlgTraziRobu(_finansRepo, TipObj, obj?.Sifra ?? _pocSifra, 2){ Owner=this }; if (dlg.ShowDialog()==true && dlg.OdabranaRoba != null) { SifraDoBox.Text = dlg.OdabranaRoba.SifRob.ToString(); SveSifreBox.IsChecked = false; } }
        private async Task<bool> UcitajIzvjestajAsync()
        {
            // A call made while busy records the request and returns false, so callers such as
            // printing stop. The finally block clears the flag, restores the cursor and runs the
            // one queued reload.
            if (_ucitavanje) { _ponoviUcitavanje = true; return false; } _ucitavanje = true; Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                var od = (DatumOdBox.SelectedDate ?? DateTime.Today).Date;
                var doD = (DatumDoBox.SelectedDate ?? DateTime.Today).Date;
                // Validation failures return false without querying, and the finally block still
                // resets the state.
                if (doD < od) { MessageBox.Show("Datum DO ne može biti prije datuma OD."); return false; }
                var obj = ObjekatBox.SelectedItem as Objekat;
                if (!CijelaFirma && obj == null) { MessageBox.Show("Odaberi objekat."); return false; }
                // Missing bounds default to 1 and int.MaxValue, and reversed bounds are swapped,
                // so 50 and 10 become 10 to 50.
                int so = Int(SifraOdBox.Text, 1), sd = Int(SifraDoBox.Text, int.MaxValue); if (sd < so) (so, sd) = (sd, so);
                // In whole-firm scope the outlet code is sent as 0.
                _podaci = await _repo.DajIzvjestajAsync(_vrsta, od, doD, CijelaFirma, TipObj, obj?.Sifra ?? 0, SveSifreBox.IsChecked == true, so, sd);
                // The filter is reapplied to the new table so typed name text survives a reload,
                // and the row count below reflects it.
                PrimijeniNazivFilter();
                GridPodaci.ItemsSource = _podaci.DefaultView;
                string obl = TipObj == "M" ? "Maloprodaja" : "Veleprodaja";
                string opseg = CijelaFirma ? "Cijela firma" : $"{obl} {obj!.Sifra} - {obj.Naziv}";
                // The lager, presjek and kontrolazalihe reports ignore the period, and stanjenadan
                // uses only the end date. Every other kind shows the full range.
                string period = _vrsta == "kontrolazalihe" ? "Trenutno stanje • sva knjiženja, nezavisno od perioda" : (_vrsta == "lager" || _vrsta == "presjek") ? "Trenutno stanje • nezavisno od perioda" : _vrsta == "stanjenadan" ? $"na dan {doD:dd.MM.yyyy}" : $"{od:dd.MM.yyyy}–{doD:dd.MM.yyyy}";
                string xyz = _vrsta == "abcxyz" ? " | ABC: 80/15/5% prometa • XYZ: CV ≤0,50 / ≤1,00 / >1,00" : "";
                string sifre = SveSifreBox.IsChecked == true ? "Sve šifre" : $"Šifre {so}–{sd}";
                StatusText.Text = $"{_naslov} | {opseg} | {period} | {sifre} | {_podaci.DefaultView.Count} redova{xyz}";
                return true;
            }
            catch (Exception ex) { MessageBox.Show("Izvještaj se ne može učitati:\n" + ex.Message, "Izvještaji", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
            finally { _ucitavanje = false; Cursor = null; if (_ponoviUcitavanje) { _ponoviUcitavanje = false; await UcitajIzvjestajAsync(); } }
        }
        /// <summary>
        /// The first matching rule wins. Code-like names or integer types get "0", price columns
        /// get four decimals, quantity-like names get three, and any other number gets two. For
        /// example, a double column "Kol. ulaz" gets N3 and "Iznos" gets N2.
        /// </summary>
        private static string FormatKolone(string name, Type type)
        {
            string n = name.ToLowerInvariant();
            if (n.Contains("šifra") || n.Contains("broj dokumenata") || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)) return "0";
            if (n.Contains("cijena") || n == "nc" || n.Contains("prosj. nc")) return "N4";
            if (n == "ulaz" || n == "izlaz" || n.Contains("kol") || n.Contains("zaliha") || n.Contains("stanje") || n.Contains("saldo kol")) return "N3";
            return "N2";
        }
        private void FormatKolona(object sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.Column is not DataGridTextColumn text) return;
            bool number = e.PropertyType == typeof(double) || e.PropertyType == typeof(decimal) || e.PropertyType == typeof(float) || e.PropertyType == typeof(int) || e.PropertyType == typeof(long) || e.PropertyType == typeof(short) || e.PropertyType == typeof(byte);
            if (text.Binding is System.Windows.Data.Binding bind) {
                // Every column is formatted with the bs-Latn-BA culture, so separators match the
                // printout.
                bind.ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("bs-Latn-BA");
                if (number) bind.StringFormat = FormatKolone(e.PropertyName, e.PropertyType);
                else if (e.PropertyType == typeof(DateTime)) bind.StringFormat = "dd.MM.yyyy";
            }
            // Numeric columns are right-aligned through a new TextBlock style.
            if (number)
            {
                var stil = new Style(typeof(TextBlock));
                stil.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right));
                text.ElementStyle = stil;
            }
        }

        private void NazivFilter_Changed(object sender, TextChangedEventArgs e)
        {
            PrimijeniNazivFilter();
        }

        /// <summary>
        /// Filter je isključivo na vidljivi prikaz u DataGridu.
        /// </summary>
        private void PrimijeniNazivFilter()
        {
            // There is nothing to filter before the first load.
            if (_podaci == null) return;
            string trazeni = NazivFilter.Text.Trim();
            // Escapes text for a DataView LIKE pattern. Quotes are doubled, and brackets, % and *
            // are bracketed so they match literally; for example "50%" becomes "50[%]".
            string dozvoljeni = string.Concat(trazeni.Select(c => c == '\'' ? "''" : c == '[' ? "[[]" : c == ']' ? "[]]" : c == '%' ? "[%]" : c == '*' ? "[*]" : c.ToString()));
            // The filter applies only to non-empty text on a table with "Naziv artikla". Otherwise
            // it is cleared and all rows show.
            _podaci.DefaultView.RowFilter = trazeni.Length > 0 && _podaci.Columns.Contains("Naziv artikla") ? $"[Naziv artikla] LIKE '%{dozvoljeni}%'" : "";
        }

        private async void Stampaj_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reloads first so the printout matches the current controls. It stops if the load
                // failed, was refused by validation or was queued behind a running load.
                if (!await UcitajIzvjestajAsync()) return;
                if (_podaci == null || _podaci.DefaultView.Count == 0) { MessageBox.Show("Nema podataka za štampu."); return; }
                var od = DatumOdBox.SelectedDate ?? DateTime.Today;
                var doD = DatumDoBox.SelectedDate ?? DateTime.Today;
                var obj = ObjekatBox.SelectedItem as Objekat;
                string obl = TipObj == "M" ? "MALOPRODAJA" : "VELEPRODAJA";
                string opseg = CijelaFirma ? "CIJELA FIRMA" : $"{obl} {obj?.Sifra} - {obj?.Naziv}";
                // The lager, presjek and kontrolazalihe reports print "current state", and every
                // other kind prints the date range.
                string period = _vrsta is "kontrolazalihe" or "lager" or "presjek" ? "Trenutno stanje — nezavisno od perioda" : $"period {od:dd.MM.yyyy} - {doD:dd.MM.yyyy}";

                var doc = Stampanje.NoviDokument(true);
                doc.Blocks.Add(new Paragraph(new Run(_naslov.ToUpperInvariant())) { FontSize=15, FontWeight = System.Windows.FontWeights.Bold, TextAlignment = System.Windows.TextAlignment.Center, Margin=new System.Windows.Thickness(0,0,0,4) });
                doc.Blocks.Add(new Paragraph(new Run(opseg + " | " + period)) { FontSize=10, TextAlignment = System.Windows.TextAlignment.Center, Margin=new System.Windows.Thickness(0,0,0,10) });
                // Each data column gets an equal star-width column.
                Table tabela = new Table { CellSpacing=0 }; foreach (DataColumn c in _podaci.Columns) tabela.Columns.Add(new TableColumn { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                var grupa = new TableRowGroup(); tabela.RowGroups.Add(grupa); var header = new TableRow(); foreach (DataColumn c in _podaci.Columns) header.Cells.Add(Cell(c.ColumnName, true, System.Windows.TextAlignment.Center)); grupa.Rows.Add(header);
                foreach (System.Data.DataRowView view in _podaci.DefaultView)
                {
                    // Only rows in the filtered view are printed. Numbers go through double with
                    // the grid's format rules, dates use dd.MM.yyyy, and DBNull prints as empty
                    // text.
                    var row = view.Row; var r = new TableRow(); foreach (DataColumn c in _podaci.Columns) { object val = row[c]; bool isNum = val is byte or short or int or long or float or double or decimal; string s = isNum ? Convert.ToDouble(val).ToString(FormatKolone(c.ColumnName, c.DataType), System.Globalization.CultureInfo.GetCultureInfo("bs-Latn-BA")) : (val is DateTime d ? d.ToString("dd.MM.yyyy") : Convert.ToString(val) ?? ""); r.Cells.Add(Cell(s, false, isNum ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Left)); } grupa.Rows.Add(r);
                }
                doc.Blocks.Add(tabela);
                Stampanje.Pregled(this, doc, _naslov, true);
            }
            catch (Exception ex) { MessageBox.Show(this, "Štampa nije pripremljena.\n" + ex.Message, "Štampa izvještaja", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        /// <summary>
        /// The shared cell builder makes 8-point text inside a half-point black border, and header
        /// cells pass bold = true.
        /// </summary>
        private static TableCell Cell(string text, bool bold, System.Windows.TextAlignment align) => new TableCell(new Paragraph(new Run(text)) { FontSize=8, FontWeight= bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, TextAlignment=align, Margin=new System.Windows.Thickness(1) }) { BorderBrush=System.Windows.Media.Brushes.Black, BorderThickness=new System.Windows.Thickness(.5), Padding=new System.Windows.Thickness(2) };
    }
}
