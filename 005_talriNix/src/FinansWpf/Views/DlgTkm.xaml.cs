/*
 * Shows and posts rows of the TKM retail trade book for one retail outlet over a date range. On
 * load it asks the repository to prepare the ledger storage, then fills the outlet list.
 * OsvjeziAsync loads rows into _redovi, and the grid, totals, print and CSV export all read that
 * list. Posting one row assigns it a permanent number. Bulk posting marks every unposted row in
 * the range without a number, and storno keeps a posted row but marks it reversed. Each write
 * action calls OsvjeziAsync after it succeeds, so the grid is reloaded from the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Win32;

namespace FinansWpf.Views
{
    public partial class DlgTkm : Window
    {
        /// <summary>
        /// Created once per dialog from the connection string passed in; every database call in the
        /// dialog goes through it.
        /// </summary>
        private readonly RobniSpecijalniIzvjestajiRepository _repo;
        /// <summary>
        /// Rows from the last successful refresh. It starts empty, so bulk posting, print and
        /// export find nothing until the user has pressed show at least once.
        /// </summary>
        private List<TkmRed> _redovi = new();

        public DlgTkm(string connectionString, int? pocetniObjekat = null)
        {
            InitializeComponent();
            _repo = new RobniSpecijalniIzvjestajiRepository(connectionString);
            // The default range runs from January 1 of the current year to today.
            dpOd.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            dpDo.SelectedDate = DateTime.Today;
            // The handler is an async lambda with no caller to observe failures, so every
            // exception is caught inside it and shown in a message box.
            Loaded += async (_, _) =>
            {
                try
                {
                    // The ledger storage is prepared before the outlets are queried, and both
                    // steps finish before the combo gets any items.
                    await _repo.OsigurajTkmEvidencijuAsync();
                    var objekti = await _repo.DajMpObjekteAsync();
                    cmbObjekat.ItemsSource = objekti;
                    // With no starting code the first outlet is selected. With a code that matches
                    // no outlet, or with an empty list, the selection is null, and a later refresh
                    // then asks the user to choose an outlet.
                    cmbObjekat.SelectedItem = !pocetniObjekat.HasValue?objekti.FirstOrDefault():objekti.FirstOrDefault(x=>x.Sifra==pocetniObjekat.Value);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TKM", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
        }

        private async Task OsvjeziAsync()
        {
            // Without a selected outlet nothing is queried and the grid keeps its old rows.
            if (cmbObjekat.SelectedItem is not Objekat o)
            {
                MessageBox.Show("Odaberi MP objekat.");
                return;
            }

            // Empty pickers fall back to today. Only the date parts are compared, so times of day
            // never reject a range.
            DateTime od = dpOd.SelectedDate ?? DateTime.Today;
            DateTime doDat = dpDo.SelectedDate ?? DateTime.Today;
            if (od.Date > doDat.Date)
            {
                MessageBox.Show("Datum OD ne može biti poslije datuma DO.");
                return;
            }

            txtStatus.Text = "Učitavanje...";
            // The whole list is replaced. An indeterminate checkbox counts as unchecked, so all
            // rows are requested.
            _redovi = await _repo.DajTkmAsync(o.Sifra, od, doDat, chkSamoNeknjizeni.IsChecked == true);
            grid.ItemsSource = _redovi;

            // Totals cover every loaded row, whatever its status. For example, inputs of 1500 and
            // outputs of 400 show a saldo of 1,100.00 KM in the current culture's N2 format.
            double ulaz = _redovi.Sum(x => x.Ulaz);
            double izlaz = _redovi.Sum(x => x.Izlaz);
            txtUlaz.Text = ulaz.ToString("N2") + " KM";
            txtIzlaz.Text = izlaz.ToString("N2") + " KM";
            txtSaldo.Text = (ulaz - izlaz).ToString("N2") + " KM";
            // Posted and unposted counts together always equal the row count, because they split
            // on the same flag.
            txtStatus.Text = $"MP {o.Sifra} - {o.Naziv} | {od:dd.MM.yyyy} - {doDat:dd.MM.yyyy} | {_redovi.Count} redova | knjiženo: {_redovi.Count(x => x.JeKnjizen)}, sa TKM brojem: {_redovi.Count(x => x.ImaTkmBroj)}, neknjiženo: {_redovi.Count(x => !x.JeKnjizen)}, dnevni pazari: {_redovi.Count(x => x.JePazar)}";
        }

        /// <summary>
        /// The exception filter sends a SqlException whose message mentions dajTK to a hint about
        /// the missing procedure; any other failure sets the status to an error and shows its
        /// message.
        /// </summary>
        private async void Prikazi_Click(object sender, RoutedEventArgs e)
        {
            try { await OsvjeziAsync(); }
            catch (Microsoft.Data.SqlClient.SqlException sex) when (sex.Message.Contains("dajTK", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Procedura dbo.dajTK nije pronađena u ovoj bazi. Pokreni postojeći IncUpdate(1).sql ili Database\\Update_V2_56_TKM_Trajna_Evidencija.sql.", "TKM", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { txtStatus.Text = "Greška"; MessageBox.Show(ex.Message, "TKM", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void KnjiziTkm_Click(object sender, RoutedEventArgs e)
        {
            if (grid.SelectedItem is not TkmRed red)
            {
                MessageBox.Show("Označi red koji želiš knjižiti u TKM.");
                return;
            }

            // A posted row is refused here, whether or not it has a number, so a number is never
            // requested twice for the same row.
            if (red.JeKnjizen)
            {
                MessageBox.Show(red.ImaTkmBroj
                    ? "Red već ima trajni TKM broj " + red.TkmBrojPrikaz + ". Broj se ne može mijenjati niti ponovo dodijeliti."
                    : "Red je već knjižen u TKM bez broja.",
                    "TKM", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Daily takings rows are described by date and output amount, and other rows by
            // document type, number and date.
            MessageBoxResult result = MessageBox.Show(
                (red.JePazar ? $"DNEVNI PAZAR {red.Datum:dd.MM.yyyy} = {red.Izlaz:N2} KM" :
                 $"Dokument TIP {red.TipDok}, broj {red.BrDok}, datum {red.Datum:dd.MM.yyyy}")
                + "\n\nDodijeliti sljedeći TRAJNI TKM broj?\nNakon toga broj se ne može mijenjati ili brisati.",
                "Knjiženje u TKM", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // The repository returns the assigned number. It is shown with the year of the
                // row's date, so number 17 on a row dated in 2024 reads 17/2024.
                int broj = await _repo.KnjiziTkmAsync(red, Environment.UserName);
                MessageBox.Show($"Dodijeljen je TKM broj {broj}/{red.Datum.Year}.\nBroj je trajno rezervisan za ovaj red.", "TKM", MessageBoxButton.OK, MessageBoxImage.Information);
                // The grid is refreshed so the row shows as posted. If this refresh throws, the
                // error appears under the posting title even though posting succeeded.
                await OsvjeziAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Knjiženje u TKM", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void KnjiziSveBezBroja_Click(object sender, RoutedEventArgs e)
        {
            if (cmbObjekat.SelectedItem is not Objekat objekat)
            {
                MessageBox.Show("Odaberi MP objekat.");
                return;
            }

            // The time of day is removed here before the dates are passed to the repository.
            DateTime od = (dpOd.SelectedDate ?? DateTime.Today).Date;
            DateTime doDat = (dpDo.SelectedDate ?? DateTime.Today).Date;
            if (od > doDat)
            {
                MessageBox.Show("Datum OD ne može biti poslije datuma DO.");
                return;
            }

            // This count comes from the rows on screen, not from the database, so it only
            // estimates the figure; the repository's return value is the real number posted.
            int neknjizenihUPregledu = _redovi.Count(x => !x.JeKnjizen);
            if (neknjizenihUPregledu == 0)
            {
                MessageBox.Show("U prikazanom periodu nema neknjiženih TKM redova.", "TKM", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBoxResult potvrda = MessageBox.Show(
                $"Knjižiti SVE neknjižene TKM redove za MP {objekat.Sifra} u periodu {od:dd.MM.yyyy} – {doDat:dd.MM.yyyy} BEZ dodjele TKM broja?" +
                $"\n\nBroj redova prema trenutnom pregledu: {neknjizenihUPregledu}" +
                "\n\nRedovi će biti označeni kao knjiženi i neće se ponovo nuditi kao neknjiženi.",
                "Knjiži sve bez TKM broja", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (potvrda != MessageBoxResult.Yes) return;

            try
            {
                // The button stays disabled while the call is awaited, which blocks a second bulk
                // post; finally re-enables it after success or failure.
                btnKnjiziSveBezBroja.IsEnabled = false;
                txtStatus.Text = "Knjiženje TKM redova bez broja...";
                int knjizeno = await _repo.KnjiziSveTkmBezBrojaAsync(objekat.Sifra, od, doDat, Environment.UserName);
                MessageBox.Show($"Knjiženo je {knjizeno} TKM redova bez dodjele TKM broja.", "TKM", MessageBoxButton.OK, MessageBoxImage.Information);
                await OsvjeziAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "TKM - knjiženje bez broja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnKnjiziSveBezBroja.IsEnabled = true;
            }
        }

        private async void StornoTkm_Click(object sender, RoutedEventArgs e)
        {
            // Only posted rows can be reversed; the pattern match also rejects an empty selection.
            if (grid.SelectedItem is not TkmRed red || !red.JeKnjizen)
            {
                MessageBox.Show("Označi knjiženi TKM red.");
                return;
            }

            if (red.JeStorno)
            {
                MessageBox.Show("TKM " + red.TkmBrojPrikaz + " je već storniran.");
                return;
            }

            var dlg = new DlgUnosTeksta("STORNO TKM", "Razlog storna TKM " + red.TkmBrojPrikaz + ":") { Owner = this };
            // A cancelled dialog or a blank reason stops the reversal before any confirmation is
            // shown.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Vrijednost)) return;

            MessageBoxResult potvrda = MessageBox.Show(
                "TKM " + red.TkmBrojPrikaz + " će ostati u knjizi sa statusom STORNO.\n" +
                "Njegov broj se NIKAD neće ponovo koristiti.\n\nNastaviti?",
                "Potvrda storna", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (potvrda != MessageBoxResult.Yes) return;

            try
            {
                // The reversal is keyed by the row's ledger record id, not by its TKM number.
                await _repo.StornirajTkmAsync(red.EvidencijaId, dlg.Vrijednost, Environment.UserName);
                await OsvjeziAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "STORNO TKM", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Stampaj_Click(object sender, RoutedEventArgs e)
        {
            // Only posted rows are printed, in TKM number order, including reversed ones, whose
            // status and reason are shown in their own columns.
            var redovi = _redovi.Where(x => x.JeKnjizen).OrderBy(x => x.TkmBroj).ToList();
            // An empty list or a missing outlet both give the same message.
            if (redovi.Count == 0 || cmbObjekat.SelectedItem is not Objekat objekat)
            {
                MessageBox.Show("Nema trajno knjiženih TKM redova za štampu.");
                return;
            }

            var doc = new FlowDocument
            {
                PagePadding = new Thickness(28),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 9
            };
            var title = new Paragraph(new Run("TKM — TRGOVAČKA KNJIGA NA MALO"))
            {
                FontSize = 17,
                FontWeight = FontWeights.Bold
            };
            doc.Blocks.Add(title);
            // The period comes straight from the pickers; an empty picker prints as blank rather
            // than as today.
            doc.Blocks.Add(new Paragraph(new Run(
                $"MP objekat: {objekat.Sifra} - {objekat.Naziv}\n" +
                $"Period: {dpOd.SelectedDate:dd.MM.yyyy} - {dpDo.SelectedDate:dd.MM.yyyy}\n" +
                "Dnevni pazar fizičkih lica je jedna zbirna stavka po danu. Trajni brojevi se ne prenumerišu.")));

            var table = new Table { CellSpacing = 0 };
            // Nine widths match the nine header cells and the nine values built per row, so these
            // three must change together.
            double[] widths = { 70, 75, 95, 160, 90, 90, 80, 90, 130 };
            foreach (double w in widths) table.Columns.Add(new TableColumn { Width = new GridLength(w) });
            var rg = new TableRowGroup();
            table.RowGroups.Add(rg);
            rg.Rows.Add(Row(new[] { "TKM", "Datum", "Dokument", "Opis / komitent", "Ulaz KM", "Izlaz KM", "Rabat", "Status", "Storno razlog" }, true));
            foreach (var r in redovi)
            {
                rg.Rows.Add(Row(new[]
                {
                    r.TkmBrojPrikaz,
                    r.Datum.ToString("dd.MM.yyyy"),
                    r.DokumentPrikaz,
                    string.IsNullOrWhiteSpace(r.Komitent) ? r.Opis : r.Opis + " / " + r.Komitent,
                    r.Ulaz.ToString("N2"),
                    r.Izlaz.ToString("N2"),
                    r.RabatKm.ToString("N2"),
                    r.Status,
                    r.StornoRazlog
                }, false));
            }
            doc.Blocks.Add(table);
            doc.Blocks.Add(new Paragraph(new Run(
                $"UKUPNO ULAZ: {redovi.Sum(x => x.Ulaz):N2} KM    UKUPNO IZLAZ: {redovi.Sum(x => x.Izlaz):N2} KM    UKUPNO RABAT: {redovi.Sum(x => x.RabatKm):N2} KM"))
            { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 0) });
            // The preview opens modally, owned by this window.
            new DlgPregledStampe(doc, "TKM", true) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Builds one table row: header rows are bold on a gray background, and null values become
        /// empty cells, so a missing storno reason prints blank.
        /// </summary>
        private static TableRow Row(IEnumerable<string> values, bool header)
        {
            var row = new TableRow
            {
                FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
                Background = header ? Brushes.Gainsboro : Brushes.Transparent
            };
            foreach (string value in values)
                row.Cells.Add(new TableCell(new Paragraph(new Run(value ?? ""))
                {
                    Margin = new Thickness(3)
                })
                { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(.5) });
            return row;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // The filter and order are the same as for printing, so the CSV and the printout list
            // the same rows.
            var redovi = _redovi.Where(x => x.JeKnjizen).OrderBy(x => x.TkmBroj).ToList();
            if (redovi.Count == 0)
            {
                MessageBox.Show("Nema trajno knjiženih TKM redova za export.");
                return;
            }

            var dlg = new SaveFileDialog { Filter = "CSV za Excel (*.csv)|*.csv", FileName = $"TKM_trajna_{DateTime.Today:yyyyMMdd}.csv" };
            if (dlg.ShowDialog(this) != true) return;
            // Fields are separated by semicolons; the header ends with CRLF, and each data line
            // ends with Environment.NewLine from AppendLine.
            var sb = new StringBuilder("TKMBroj;Datum;Dokument;Opis;Komitent;UlazKM;IzlazKM;RabatKM;Status;DatumKnjizenja;Korisnik;StornoRazlog\r\n");
            foreach (var r in redovi)
                sb.AppendLine($"{r.TkmBrojPrikaz};{r.Datum:dd.MM.yyyy};{r.DokumentPrikaz};{r.Opis};{r.Komitent};{r.Ulaz:0.00};{r.Izlaz:0.00};{r.RabatKm:0.00};{r.Status};{r.DatumKnjizenja:dd.MM.yyyy HH:mm};{r.Korisnik};{r.StornoRazlog}");
            try
            {
                // UTF8Encoding(true) writes a byte order mark, which lets Excel read characters
                // such as č and ž correctly.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MessageBox.Show("CSV trajne TKM evidencije je sačuvan.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
