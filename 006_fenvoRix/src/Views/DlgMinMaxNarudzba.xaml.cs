/*
 * Shows the min/max stock rows for one object (tipObj plus sifObj), lets the user edit order
 * quantities and turns them into supplier orders, a printed proposal or a CSV file. On Loaded,
 * InitAsync prepares the schema through the repository, fills both supplier combos, clears _init
 * and loads rows. After that, each filter change reloads through UcitajAsync, which replaces
 * _redovi and rebinds the grid. Grid edits land in the row objects of _redovi, so actions that
 * read that list first commit the pending cell and row edit. Saving, supplier assignment and order
 * creation go through MinMaxNarudzbaRepository and then reload or open the orders dialog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Views
{
    public partial class DlgMinMaxNarudzba : Window
    {
        /// <summary>
        /// All database access goes through this repository, which is built from the same
        /// connection string that is passed on to the child dialogs.
        /// </summary>
        private readonly MinMaxNarudzbaRepository _repo;
        private readonly string _connectionString;
        private readonly string _tipObj, _nazivObjekta;
        private readonly int _sifObj;
        /// <summary>
        /// Rows currently bound to the grid; with the "not moved" filter on, this is a subset of
        /// what the repository returned, and status, save, order, print and export all read only
        /// this list.
        /// </summary>
        private List<MinMaxNarudzbaRed> _redovi = new();
        private List<Komitent> _dobavljaci = new();
        /// <summary>
        /// Stays true until InitAsync has filled the combos, and filter handlers skip reloading
        /// while it is set; if InitAsync fails before clearing it, only the refresh button reloads.
        /// </summary>
        private bool _init = true;

        public DlgMinMaxNarudzba(string connectionString, string tipObj, int sifObj, string nazivObjekta)
        {
            InitializeComponent();
            _connectionString = connectionString;
            _repo = new MinMaxNarudzbaRepository(connectionString);
            _tipObj = tipObj; _sifObj = sifObj; _nazivObjekta = nazivObjekta;
            txtNaslov.Text = $"Min/Max zalihe i narudžbenice — {tipObj}{sifObj} {nazivObjekta}";
            // Loading waits for the window to be shown; InitAsync catches its own exceptions, so
            // the async lambda does not throw.
            Loaded += async (_, _) => await InitAsync();
        }

        /// <summary>
        /// Re-parsed on every read, clamped to 1..3650 and set to 15 when not an integer: "0" gives
        /// 1, "9999" gives 3650, "abc" gives 15.
        /// </summary>
        private int DanaPrometa => int.TryParse(txtDana.Text, out var v) ? Math.Max(1, Math.Min(3650, v)) : 15;

        private async Task InitAsync()
        {
            try
            {
                await _repo.OsigurajShemuAsync();
                _dobavljaci = await _repo.DajDobavljaceAsync();
                // The leading entry with a null code means no supplier filter; OdabraniDobavljac
                // returns null for it.
                var filter = new List<DobavljacFilter> { new() { Sifra = null, Naziv = "Svi dobavljači" } };
                filter.AddRange(_dobavljaci.Select(x => new DobavljacFilter { Sifra = x.Sifra, Naziv = $"{x.Sifra} - {x.Naziv}" }));
                cmbDobavljacFilter.ItemsSource = filter;
                cmbDobavljacFilter.SelectedIndex = 0;
                // Code -1 marks "automatic, last supplier"; PostaviDobavljaca_Click sends null for
                // any negative code.
                var forSet = new List<Komitent> { new Komitent { Tip = "K", Sifra = -1, Naziv = "Automatski — posljednji dobavljač" } };
                forSet.AddRange(_dobavljaci);
                cmbPostaviDobavljaca.ItemsSource = forSet;
                cmbPostaviDobavljaca.SelectedIndex = 0;
                _init = false;
                await UcitajAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Min/Max zalihe", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Null both when nothing is selected and when the "all suppliers" entry is chosen.
        /// </summary>
        private int? OdabraniDobavljac => (cmbDobavljacFilter.SelectedItem as DobavljacFilter)?.Sifra;

        private async Task UcitajAsync()
        {
            // The below-minimum checkbox, supplier, text filter and day count are all applied by
            // the repository query.
            var svi = await _repo.DajRedoveAsync(_tipObj, _sifObj, chkSamoIspod.IsChecked == true, OdabraniDobavljac, txtFilter.Text, DanaPrometa);
            // The "not moved" filter runs locally and keeps rows whose sold quantity is within
            // 0.0005 of zero, which absorbs tiny double errors in values kept to three decimals.
            _redovi = chkNijeIzlazilo.IsChecked == true ? svi.Where(x => Math.Abs(x.ProdatoPeriod) < 0.0005).ToList() : svi;
            // Clearing the source first makes the grid drop its previous items before the new list
            // is bound.
            grid.ItemsSource = null;
            grid.ItemsSource = _redovi;
            OsvjeziStatus();
        }

        private void OsvjeziStatus()
        {
            // Commits the edit in progress so the totals include a quantity still being typed.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var za = _redovi.Where(x => x.NarucenaKolicina > 0).ToList();
            // Order count and estimated value cover only rows with a positive order quantity; the
            // sold total covers all shown rows.
            txtStatus.Text = $"Artikala: {_redovi.Count:N0}   |   Za naručiti: {za.Count:N0}   |   Prodato {DanaPrometa} dana: {_redovi.Sum(x => x.ProdatoPeriod):N3}   |   Procjena: {za.Sum(x => x.ProcijenjenaVrijednost):N2} KM";
        }

        private async void Osvjezi_Click(object s, RoutedEventArgs e) { try { await UcitajAsync(); } catch (Exception ex) { MessageBox.Show(ex.Message); } }
        private async void Filter_Changed(object s, RoutedEventArgs e) { if (!_init) try { await UcitajAsync(); } catch (Exception ex) { MessageBox.Show(ex.Message); } }
        /// <summary>
        /// Fires on every keystroke, and load errors here are dropped without a message, unlike in
        /// the other handlers.
        /// </summary>
        private async void Filter_TextChanged(object s, TextChangedEventArgs e) { if (!_init) try { await UcitajAsync(); } catch { } }
        /// <summary>
        /// Writes the clamped or default day count back into the box, so the user sees the value
        /// actually used.
        /// </summary>
        private async void Dana_LostFocus(object s, RoutedEventArgs e) { txtDana.Text = DanaPrometa.ToString(CultureInfo.InvariantCulture); if (!_init) try { await UcitajAsync(); } catch (Exception ex) { MessageBox.Show(ex.Message); } }

        private async void SnimiMinMax_Click(object s, RoutedEventArgs e)
        {
            try
            {
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                // Only the rows in the current filter are sent to be saved.
                await _repo.SnimiMinMaxAsync(_tipObj, _sifObj, _redovi);
                // Reloads so the grid shows the values as stored.
                await UcitajAsync();
                MessageBox.Show("Minimalne i maksimalne zalihe su snimljene za ovaj objekat.", "Min/Max", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Snimi Min/Max", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void PostaviDobavljaca_Click(object s, RoutedEventArgs e)
        {
            try
            {
                if (grid.SelectedItem is not MinMaxNarudzbaRed red) { MessageBox.Show("Označi artikal."); return; }
                if (cmbPostaviDobavljaca.SelectedItem is not Komitent k) { MessageBox.Show("Odaberi preferiranog dobavljača."); return; }
                // The automatic entry (-1) is sent as null; otherwise the chosen supplier code is
                // stored for this article and object.
                await _repo.PostaviDobavljacaAsync(_tipObj, _sifObj, red.SifRob, k.Sifra >= 0 ? k.Sifra : null);
                await UcitajAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Dobavljač", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ProdatoUNaruceno_Click(object s, RoutedEventArgs e)
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Copies the period sales into the order quantity, clamped at zero and rounded to
            // three decimals: -2 becomes 0 and 4.12345 becomes 4.123.
            foreach (var r in _redovi) r.NarucenaKolicina = Math.Round(Math.Max(0, r.ProdatoPeriod), 3);
            // Re-reads the row objects so the grid shows the quantities just assigned in code.
            grid.Items.Refresh();
            OsvjeziStatus();
        }

        private void VratiPrijedlog_Click(object s, RoutedEventArgs e)
        {
            // Restores the quantity the repository proposed for each shown row.
            foreach (var r in _redovi) r.NarucenaKolicina = r.PredlozenaKolicina;
            grid.Items.Refresh();
            OsvjeziStatus();
        }

        private async void Kartica_Click(object s, RoutedEventArgs e) => await OtvoriKarticuAsync();
        private async void Grid_MouseDoubleClick(object s, MouseButtonEventArgs e) => await OtvoriKarticuAsync();

        private async Task OtvoriKarticuAsync()
        {
            if (grid.SelectedItem is not MinMaxNarudzbaRed red) return;
            try
            {
                // Fetches the article record for this object; null means it is missing from the
                // catalogue, and the card is not opened.
                var roba = await _repo.DajRobuAsync(_tipObj, _sifObj, red.SifRob);
                if (roba == null) { MessageBox.Show("Artikal nije pronađen u šifrarniku."); return; }
                new DlgKarticaArtikla(_connectionString, roba, _tipObj, _sifObj) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Kartica artikla", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void KreirajNarudzbu_Click(object s, RoutedEventArgs e)
        {
            try
            {
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                var za = _redovi.Where(x => x.NarucenaKolicina > 0).ToList();
                if (za.Count == 0) { MessageBox.Show("Nema stavki sa količinom za naručiti."); return; }
                // Every row to be ordered needs a supplier, otherwise nothing is created.
                var bezDob = za.Where(x => x.DobavljacId == null).ToList();
                if (bezDob.Count > 0)
                {
                    MessageBox.Show($"{bezDob.Count} stavki nema određenog dobavljača. Postavi dobavljača ili ih ukloni iz narudžbe.", "Narudžbenica", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // One order is made per distinct supplier: rows with suppliers 5, 5 and 8 give 2
                // orders.
                int grupa = za.GroupBy(x => x.DobavljacId).Count();
                var odgovor = MessageBox.Show(grupa == 1 ? $"Kreirati narudžbenicu sa {za.Count} stavki?" : $"Kreirati {grupa} narudžbenice — po jednu za svakog dobavljača?", "Kreiraj narudžbenicu", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (odgovor != MessageBoxResult.Yes) return;
                // Returns one entry per created order with its number and supplier name; the note
                // records the day count used.
                var rezultat = await _repo.SnimiNarudzbeAsync(_tipObj, _sifObj, DanaPrometa, za, $"Automatski prijedlog Min/Max; promet zadnjih {DanaPrometa} dana.");
                MessageBox.Show("Kreirano: " + string.Join(", ", rezultat.Select(x => $"Narudžba {x.Broj} / {x.DobavljacNaziv}")), "Narudžbenica", MessageBoxButton.OK, MessageBoxImage.Information);
                // Opens the orders overview after creation; this grid is not reloaded.
                new DlgNarudzbeDobavljacu(_connectionString, _tipObj, _sifObj, _nazivObjekta) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Narudžbenica", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void PregledNarudzbi_Click(object s, RoutedEventArgs e) => new DlgNarudzbeDobavljacu(_connectionString, _tipObj, _sifObj, _nazivObjekta) { Owner = this }.ShowDialog();

        private void Stampaj_Click(object s, RoutedEventArgs e)
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var red = _redovi.Where(x => x.NarucenaKolicina > 0).ToList();
            if (red.Count == 0) { MessageBox.Show("Nema artikala za naručivanje u trenutnom filteru."); return; }
            var doc = Services.Stampanje.NoviDokument(true);
            doc.FontFamily = new FontFamily("Segoe UI");
            doc.FontSize = 9;
            doc.PagePadding = new Thickness(30);
            doc.Blocks.Add(new Paragraph(new Bold(new Run("PRIJEDLOG NARUDŽBE DOBAVLJAČU"))) { FontSize = 16, TextAlignment = TextAlignment.Center });
            doc.Blocks.Add(new Paragraph(new Run($"Objekat: {_tipObj}{_sifObj} {_nazivObjekta}    Datum: {DateTime.Now:dd.MM.yyyy HH:mm}    Promet: zadnjih {DanaPrometa} dana")));
            // Groups by supplier code and name and sorts by name; rows with a blank supplier name
            // are printed under "DOBAVLJAČ NIJE ODREĐEN".
            foreach (var d in red.GroupBy(x => new { x.DobavljacId, x.DobavljacNaziv }).OrderBy(x => x.Key.DobavljacNaziv))
            {
                var naziv = string.IsNullOrWhiteSpace(d.Key.DobavljacNaziv) ? "DOBAVLJAČ NIJE ODREĐEN" : $"{d.Key.DobavljacId} - {d.Key.DobavljacNaziv}";
                doc.Blocks.Add(new Paragraph(new Bold(new Run(naziv))) { Margin = new Thickness(0, 12, 0, 4), FontSize = 11 });
                var t = new Table { CellSpacing = 0 };
                // Seven fixed column widths, one for each header cell below.
                foreach (var w in new[] { 55d, 220d, 55d, 65d, 65d, 65d, 75d }) t.Columns.Add(new TableColumn { Width = new GridLength(w) });
                var body = new TableRowGroup(); t.RowGroups.Add(body);
                body.Rows.Add(Row(new[] { "Šifra", "Artikal", "Stanje", "MIN/MAX", "Prodato", "Pak.", "Naručiti" }, true));
                foreach (var x in d) body.Rows.Add(Row(new[] { x.SifRob.ToString(), x.Naziv, x.Stanje.ToString("N3"), $"{x.MinKol:N3}/{x.MaxKol:N3}", x.ProdatoPeriod.ToString("N3"), x.Pak.ToString("N3"), x.NarucenaKolicina.ToString("N3") }, false));
                doc.Blocks.Add(t);
            }
            // The total counts only the printed rows, which are those with a positive order
            // quantity.
            doc.Blocks.Add(new Paragraph(new Bold(new Run($"Ukupna procijenjena nabavna vrijednost: {red.Sum(x => x.ProcijenjenaVrijednost):N2} KM"))) { Margin = new Thickness(0, 12, 0, 0) });
            new DlgPregledStampe(doc, "Prijedlog narudžbe", true) { Owner = this }.ShowDialog();
        }

        private void Export_Click(object s, RoutedEventArgs e)
        {
            try
            {
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                // The default file name holds the object code and today's date, for example
                // Narudzba_P12_20240101.csv for type P and code 12.
                var dlg = new SaveFileDialog { Filter = "CSV za Excel (*.csv)|*.csv", FileName = $"Narudzba_{_tipObj}{_sifObj}_{DateTime.Today:yyyyMMdd}.csv" };
                if (dlg.ShowDialog() != true) return;
                var sb = new StringBuilder();
                // Semicolon-separated so Excel splits columns; unlike print, the export writes
                // every shown row, including those with zero to order.
                sb.AppendLine("Sifra;Barkod;Artikal;JMJ;Stanje;MIN;MAX;Prodato;Predlozeno;Naruciti;NC;Dobavljac");
                foreach (var r in _redovi) sb.AppendLine(string.Join(";", new[] { r.SifRob.ToString(), Csv(r.BarKod), Csv(r.Naziv), Csv(r.Jmj), N(r.Stanje), N(r.MinKol), N(r.MaxKol), N(r.ProdatoPeriod), N(r.PredlozenaKolicina), N(r.NarucenaKolicina), N(r.Nc), Csv(r.DobavljacNaziv) }));
                // The UTF-8 preamble lets Excel read the Croatian letters correctly.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                // Opens the file with whatever program the shell associates with .csv.
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Excel/CSV", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Quotes the field and doubles inner quotes, so a null becomes an empty quoted field and
        /// 5" cijev becomes "5"" cijev".
        /// </summary>
        private static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        /// <summary>
        /// Invariant culture gives a dot separator and at most three decimals: 2.5 gives "2.5" and
        /// 1.23456 gives "1.235".
        /// </summary>
        private static string N(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds one table row of padded paragraphs with a thin light-gray bottom border, using
        /// semibold text when head is true.
        /// </summary>
        private static TableRow Row(IEnumerable<string> values, bool head)
        {
            var r = new TableRow();
            foreach (var v in values)
            {
                var p = new Paragraph(new Run(v)) { Margin = new Thickness(3, 2, 3, 2) };
                if (head) p.FontWeight = FontWeights.SemiBold;
                r.Cells.Add(new TableCell(p) { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 0.5) });
            }
            return r;
        }

        private void Zatvori_Click(object s, RoutedEventArgs e) => Close();

        /// <summary>
        /// A null Sifra stands for "all suppliers" in the filter combo.
        /// </summary>
        private sealed class DobavljacFilter { public int? Sifra { get; init; } public string Naziv { get; init; } = ""; }
    }
}
