/*
 * Shows a dialog for viewing and numbering rows of a retail book for one retail outlet over a date
 * range. The constructor sets the default dates, and the Loaded handler fills the outlet list.
 * OsvjeziAsync loads the rows through the repository into _redovi and recomputes the totals and
 * the status line. The single-row, batch and storno handlers change data through the repository
 * and then reload by calling OsvjeziAsync again. Printing and CSV export read only what is already
 * in _redovi, keeping just the rows where JeKnjizen is true and ordering them by TkmBroj.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgTkm : Window
{
    /// <summary>
    /// Created once from the connection string and shared by every handler, so all reads and writes
    /// go to the same database.
    /// </summary>
    private readonly RobniSpecijalniIzvjestajiRepository _repo;
    /// <summary>
    /// Last loaded rows, replaced on each refresh. It starts empty, so printing or exporting before
    /// any load only shows the "nothing to print/export" message.
    /// </summary>
    private List<TkmRed> _redovi = new();

    public DlgTkm(string connectionString, int? pocetniObjekat = null)
    {
        InitializeComponent();
        _repo = new RobniSpecijalniIzvjestajiRepository(connectionString);
        // The default range runs from the first day of the current year up to today.
        dpOd.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        dpDo.SelectedDate = DateTime.Today;
        // Work that needs the database is delayed until the window has loaded. Because this async
        // lambda has no caller to pass errors to, any failure is shown in a message box.
        Loaded += async (_, _) =>
        {
            try
            {
                // Awaited before the outlets are read, so that call finishes before the combo box
                // gets any data.
                await _repo.OsigurajTkmEvidencijuAsync();
                var objekti = await _repo.DajMpObjekteAsync();
                cmbObjekat.ItemsSource = objekti;
                // With no requested outlet, the first one is chosen. If the requested Sifra does
                // not match any outlet, or the list is empty, FirstOrDefault returns null and
                // nothing is selected.
                cmbObjekat.SelectedItem = pocetniObjekat == null
                    ? objekti.FirstOrDefault()
                    : objekti.FirstOrDefault(x => x.Sifra == pocetniObjekat.Value);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "TKM", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
    }

    private async Task OsvjeziAsync()
    {
        // Without a selected outlet the method only shows a message and returns without throwing.
        // Callers therefore cannot tell this case apart from a successful refresh.
        if (cmbObjekat.SelectedItem is not Objekat o) { MessageBox.Show("Odaberi MP objekat."); return; }
        // An empty date picker counts as today. If only OD is empty and DO is in the past, the
        // range check below rejects it.
        DateTime od = dpOd.SelectedDate ?? DateTime.Today;
        DateTime doDat = dpDo.SelectedDate ?? DateTime.Today;
        if (od.Date > doDat.Date)
        {
            MessageBox.Show("Datum OD ne može biti poslije datuma DO.");
            return;
        }
        txtStatus.Text = "Učitavanje...";
        // The checkbox turns into a plain bool, so an indeterminate state counts as unchecked. The
        // new list replaces _redovi before the totals are computed, which keeps the grid, the
        // totals and later actions in step.
        _redovi = await _repo.DajTkmAsync(o.Sifra, od, doDat, chkSamoNeknjizeni.IsChecked == true);
        grid.ItemsSource = _redovi;
        double ulaz = _redovi.Sum(x => x.Ulaz), izlaz = _redovi.Sum(x => x.Izlaz);
        txtUlaz.Text = $"{ulaz:N2} KM";
        txtIzlaz.Text = $"{izlaz:N2} KM";
        // Saldo is inflow minus outflow. For example, 1500 in and 1200 out give 300.00 KM, and a
        // larger outflow gives a negative saldo.
        txtSaldo.Text = $"{ulaz - izlaz:N2} KM";
        txtStatus.Text = $"MP {o.Sifra} - {o.Naziv} | {od:dd.MM.yyyy} - {doDat:dd.MM.yyyy} | " +
                         $"{_redovi.Count} redova | knjiženo: {_redovi.Count(x => x.JeKnjizen)}, " +
                         $"sa TKM brojem: {_redovi.Count(x => x.ImaTkmBroj)}, " +
                         $"neknjiženo: {_redovi.Count(x => !x.JeKnjizen)}, " +
                         $"dnevni pazari: {_redovi.Count(x => x.JePazar)}";
    }

    private async void Prikazi_Click(object sender, RoutedEventArgs e)
    {
        // An SqlException whose message mentions dajTK gets a specific warning. Any other error
        // sets the status to "Greška" and shows the raw message.
        try { await OsvjeziAsync(); }
        catch (SqlException ex) when (ex.Message.Contains("dajTK", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Procedura dbo.dajTK nije pronađena u ovoj bazi. Pokreni postojeći IncUpdate(1).sql ili Database\\Update_V2_56_TKM_Trajna_Evidencija.sql.",
                "TKM", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Greška"; MessageBox.Show(ex.Message, "TKM", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void KnjiziTkm_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not TkmRed red)
        {
            MessageBox.Show("Označi red koji želiš knjižiti u TKM.");
            return;
        }
        // ImaTkmBroj is tested first, so a row that has a number and is also storno gets the
        // "already numbered" text.
        if (red.ImaTkmBroj || red.JeStorno)
        {
            MessageBox.Show(red.ImaTkmBroj
                ? $"Red već ima trajni TKM broj {red.TkmBrojPrikaz}. Broj se ne može mijenjati niti ponovo dodijeliti."
                : "Red je storniran.", "TKM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A daily takings row is described by its date and outflow. Any other row is described by
        // its document type, number and date.
        string opisStavke = red.JePazar
            ? $"DNEVNI PAZAR {red.Datum:dd.MM.yyyy} = {red.Izlaz:N2} KM"
            : $"Dokument TIP {red.TipDok}, broj {red.BrDok}, datum {red.Datum:dd.MM.yyyy}";
        if (MessageBox.Show(opisStavke + "\n\nDodijeliti sljedeći TRAJNI TKM broj?\n" +
                "Nakon toga broj se ne može mijenjati ili brisati.",
                "Knjiženje u TKM", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // The current Windows user name is passed along with the row. The reported number is
            // shown with the row's year, for example 17/2024 for a row dated in 2024.
            int broj = await _repo.KnjiziTkmAsync(red, Environment.UserName);
            MessageBox.Show($"Dodijeljen je TKM broj {broj}/{red.Datum.Year}.\nBroj je trajno rezervisan za ovaj red.",
                "TKM", MessageBoxButton.OK, MessageBoxImage.Information);
            // The reload runs only after a successful booking, so the grid shows the newly
            // assigned number.
            await OsvjeziAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Knjiženje u TKM", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void KnjiziSveSaBrojem_Click(object sender, RoutedEventArgs e)
    {
        if (cmbObjekat.SelectedItem is not Objekat o)
        {
            MessageBox.Show("Odaberi MP objekat.");
            return;
        }
        // Time parts are cut off before the comparison, the same way OsvjeziAsync compares .Date
        // values.
        DateTime od = (dpOd.SelectedDate ?? DateTime.Today).Date;
        DateTime doDat = (dpDo.SelectedDate ?? DateTime.Today).Date;
        if (od > doDat)
        {
            MessageBox.Show("Datum OD ne može biti poslije datuma DO.");
            return;
        }

        // Reloads first, so the batch works on fresh rows and not on whatever the grid showed
        // earlier.
        try { await OsvjeziAsync(); }
        catch (Exception ex)
        {
            txtStatus.Text = "Greška"; MessageBox.Show(ex.Message, "TKM", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Rows with a number or a storno are skipped. The rest are booked in date order, with
        // SourceKey breaking ties, so the numbers follow that order.
        List<TkmRed> neknjizeni = _redovi
            .Where(x => !x.ImaTkmBroj && !x.JeStorno)
            .OrderBy(x => x.Datum)
            .ThenBy(x => x.SourceKey)
            .ToList();
        if (neknjizeni.Count == 0)
        {
            MessageBox.Show("U prikazanom periodu nema neknjiženih TKM redova.",
                "TKM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(
                $"Knjižiti SVE neknjižene TKM redove za MP {o.Sifra} u periodu {od:dd.MM.yyyy} – {doDat:dd.MM.yyyy} i svakom dodijeliti TRAJNI TKM broj?\n\n" +
                $"Broj redova: {neknjizeni.Count}\n\n" +
                "Brojevi se nakon knjiženja ne mogu mijenjati niti ponovo koristiti.",
                "Knjiži sve u TKM", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // Disabled during the loop so a second click cannot start an overlapping batch. The
            // finally block turns the button back on.
            btnKnjiziSveSaBrojem.IsEnabled = false;
            int upisano = 0;
            int? prviBroj = null, zadnjiBroj = null;
            foreach (TkmRed red in neknjizeni)
            {
                txtStatus.Text = $"TKM knjiženje {upisano + 1}/{neknjizeni.Count}...";
                int broj = await _repo.KnjiziTkmAsync(red, Environment.UserName);
                // Only the first returned number is kept here, while the last one is overwritten
                // each time. If the repository returns 41, 42 and 43, the message shows 41–43.
                prviBroj ??= broj;
                zadnjiBroj = broj;
                upisano++;
            }
            MessageBox.Show($"Knjiženo je {upisano} TKM redova. Dodijeljeni TKM brojevi: {prviBroj}–{zadnjiBroj}.",
                "TKM", MessageBoxButton.OK, MessageBoxImage.Information);
            await OsvjeziAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "TKM - knjiženje", MessageBoxButton.OK, MessageBoxImage.Error);
            // After a failure partway through, the rows booked so far stay booked, so the grid is
            // reloaded to show them. A failure of that reload is reported separately.
            try { await OsvjeziAsync(); }
            catch (Exception ex2) { txtStatus.Text = "Greška"; MessageBox.Show(ex2.Message, "TKM", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        finally
        {
            btnKnjiziSveSaBrojem.IsEnabled = true;
        }
    }

    private async void StornoTkm_Click(object sender, RoutedEventArgs e)
    {
        // Only rows with JeKnjizen set can be reversed. The type pattern is tested first, so red
        // is never read unless the selection is a TkmRed.
        if (grid.SelectedItem is not TkmRed red || !red.JeKnjizen)
        {
            MessageBox.Show("Označi knjiženi TKM red.");
            return;
        }
        if (red.JeStorno) { MessageBox.Show("TKM " + red.TkmBrojPrikaz + " je već storniran."); return; }
        var dlg = new DlgUnosTeksta("STORNO TKM", "Razlog storna TKM " + red.TkmBrojPrikaz + ":", "") { Owner = this };
        // A cancelled dialog or a reason that is empty or only whitespace stops the storno before
        // the confirmation.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Vrijednost)) return;
        if (MessageBox.Show("TKM " + red.TkmBrojPrikaz + " će ostati u knjizi sa statusom STORNO.\n" +
                "Njegov broj se NIKAD neće ponovo koristiti.\n\nNastaviti?",
                "Potvrda storna", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The row is identified by EvidencijaId. The reload runs only if the storno call does not
        // throw.
        try { await _repo.StornirajTkmAsync(red.EvidencijaId, dlg.Vrijednost, Environment.UserName); await OsvjeziAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "STORNO TKM", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Stampaj_Click(object sender, RoutedEventArgs e)
    {
        List<TkmRed> knjizeni = _redovi.Where(x => x.JeKnjizen).OrderBy(x => x.TkmBroj).ToList();
        // The outlet is also required because its code and name go into the header.
        if (knjizeni.Count == 0 || cmbObjekat.SelectedItem is not Objekat o) { MessageBox.Show("Nema trajno knjiženih TKM redova za štampu."); return; }
        var doc = new FlowDocument { PagePadding = new Thickness(28), FontFamily = new FontFamily("Segoe UI"), FontSize = 9 };
        doc.Blocks.Add(new Paragraph(new Run("TKM — TRGOVAČKA KNJIGA NA MALO")) { FontSize = 17, FontWeight = FontWeights.Bold });
        doc.Blocks.Add(new Paragraph(new Run(
            $"MP objekat: {o.Sifra} - {o.Naziv}\nPeriod: {dpOd.SelectedDate:dd.MM.yyyy} - {dpDo.SelectedDate:dd.MM.yyyy}\n" +
            "Dnevni pazar fizičkih lica je jedna zbirna stavka po danu. Trajni brojevi se ne prenumerišu.")));
        Table t = new() { CellSpacing = 0 };
        // Nine widths, one for each of the nine values that every header and data row passes to
        // Row.
        foreach (double w in new[] { 70, 75, 95, 160, 90, 90, 80, 90, 130 })
            t.Columns.Add(new TableColumn { Width = new GridLength(w) });
        var rg = new TableRowGroup();
        t.RowGroups.Add(rg);
        rg.Rows.Add(Row(new[] { "TKM", "Datum", "Dokument", "Opis / komitent", "Ulaz KM", "Izlaz KM", "Rabat", "Status", "Storno razlog" }, true));
        foreach (TkmRed x in knjizeni)
            rg.Rows.Add(Row(new[] { x.TkmBrojPrikaz, x.Datum.ToString("dd.MM.yyyy"), x.DokumentPrikaz,
                string.IsNullOrWhiteSpace(x.Komitent) ? x.Opis : x.Opis + " / " + x.Komitent,
                x.Ulaz.ToString("N2"), x.Izlaz.ToString("N2"), x.RabatKm.ToString("N2"), x.Status, x.StornoRazlog }, false));
        doc.Blocks.Add(t);
        doc.Blocks.Add(new Paragraph(new Run($"UKUPNO ULAZ: {knjizeni.Sum(x => x.Ulaz):N2} KM    UKUPNO IZLAZ: {knjizeni.Sum(x => x.Izlaz):N2} KM    UKUPNO RABAT: {knjizeni.Sum(x => x.RabatKm):N2} KM")) { FontWeight = FontWeights.Bold, Margin = new Thickness(0,10,0,0) });
        new DlgPregledStampe(doc, "TKM", true) { Owner = this }.ShowDialog();
    }

    private static TableRow Row(IEnumerable<string> values, bool header)
    {
        var r = new TableRow { FontWeight = header ? FontWeights.Bold : FontWeights.Normal, Background = header ? Brushes.Gainsboro : Brushes.Transparent };
        // Null values, such as an empty storno reason, are printed as empty cells.
        foreach (string v in values) r.Cells.Add(new TableCell(new Paragraph(new Run(v ?? "")) { Margin = new Thickness(3) }) { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(.5) });
        return r;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        List<TkmRed> knjizeni = _redovi.Where(x => x.JeKnjizen).OrderBy(x => x.TkmBroj).ToList();
        if (knjizeni.Count == 0)
        {
            MessageBox.Show("Nema trajno knjiženih TKM redova za export.");
            return;
        }
        var sfd = new SaveFileDialog { Filter = "CSV za Excel (*.csv)|*.csv", FileName = $"TKM_trajna_{DateTime.Today:yyyyMMdd}.csv" };
        if (sfd.ShowDialog(this) != true) return;
        // The header row ends with CRLF, while each data row uses AppendLine and so ends with
        // Environment.NewLine. Fields are separated by semicolons and written as they are.
        var sb = new StringBuilder("TKMBroj;Datum;Dokument;Opis;Komitent;UlazKM;IzlazKM;RabatKM;Status;DatumKnjizenja;Korisnik;StornoRazlog\r\n");
        foreach (var x in knjizeni) sb.AppendLine($"{x.TkmBrojPrikaz};{x.Datum:dd.MM.yyyy};{x.DokumentPrikaz};{x.Opis};{x.Komitent};{x.Ulaz:0.00};{x.Izlaz:0.00};{x.RabatKm:0.00};{x.Status};{x.DatumKnjizenja:dd.MM.yyyy HH:mm};{x.Korisnik};{x.StornoRazlog}");
        // UTF8Encoding(true) puts a byte order mark at the start of the file. A write error is
        // shown and the success message is skipped.
        try { System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        MessageBox.Show("CSV trajne TKM evidencije je sačuvan.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
