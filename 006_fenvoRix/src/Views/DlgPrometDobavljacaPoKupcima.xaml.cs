/*
 * Lets the user pick a supplier and a date range, then loads that supplier's turnover broken down
 * by customer, shows it in a grid with totals, and can print it or export it to CSV. The list
 * `_redovi` is the shared state. `Prikazi_Click` replaces it, and the print and export handlers
 * only read it, so both refuse to run until a load has filled it. Printing takes the supplier and
 * dates from the controls as they are at print time, not from the values used for the load.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FinansWpf.Views;

public partial class DlgPrometDobavljacaPoKupcima : Window
{
    private readonly RobniSpecijalniIzvjestajiRepository _repo;
    /// <summary>
    /// Starts empty, so the `Count == 0` guards in print and export block them until the first
    /// successful load.
    /// </summary>
    private List<PrometDobavljacaKupacRed> _redovi = new();

    public DlgPrometDobavljacaPoKupcima(string connectionString)
    {
        InitializeComponent();
        _repo = new RobniSpecijalniIzvjestajiRepository(connectionString);
        // Default range runs from the first day of the current month through today.
        dpOd.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        dpDo.SelectedDate = DateTime.Today;
        Loaded += DlgPrometDobavljacaPoKupcima_Loaded;
    }

    /// <summary>
    /// An exception in an `async void` handler cannot be caught by the caller, so it is caught here
    /// and shown. The first supplier is selected only when the list is not empty.
    /// </summary>
    private async void DlgPrometDobavljacaPoKupcima_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            cmbDobavljac.ItemsSource = await _repo.DajDobavljaceAsync();
            if (cmbDobavljac.Items.Count > 0) cmbDobavljac.SelectedIndex = 0;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Dobavljači", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Prikazi_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The pattern match also rejects a null selection.
            if (cmbDobavljac.SelectedItem is not Komitent dob)
            {
                MessageBox.Show("Odaberi dobavljača.");
                return;
            }

            // A cleared date picker falls back to today, and comparing `.Date` ignores any time
            // part.
            var od = dpOd.SelectedDate ?? DateTime.Today;
            var doDat = dpDo.SelectedDate ?? DateTime.Today;
            if (od.Date > doDat.Date)
            {
                MessageBox.Show("Datum OD ne može biti poslije datuma DO.");
                return;
            }

            txtStatus.Text = "Učitavanje...";
            // If this call throws, the previous rows and grid stay as they were and the status
            // shows the error.
            _redovi = await _repo.DajPrometDobavljacaPoKupcimaAsync(dob.Sifra, dob.Tip, od, doDat);
            grid.ItemsSource = _redovi;
            txtKupaca.Text = _redovi.Count.ToString();
            // The invoice total is the sum over customers, e.g. rows with 3 and 5 invoices show 8.
            txtRacuna.Text = _redovi.Sum(x => x.BrojRacuna).ToString();
            txtPromet.Text = $"{_redovi.Sum(x => x.UkupanPromet):N2} KM";
            txtStatus.Text = $"{dob.Naziv} | {od:dd.MM.yyyy} - {doDat:dd.MM.yyyy}";
        }
        catch (Exception ex) { txtStatus.Text = "Greška"; MessageBox.Show(ex.Message, "Promet dobavljača", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Stampaj_Click(object sender, RoutedEventArgs e)
    {
        if (_redovi.Count == 0 || cmbDobavljac.SelectedItem is not Komitent dob)
        {
            MessageBox.Show("Prvo prikaži podatke.");
            return;
        }

        var doc = new FlowDocument
        {
            PagePadding = new Thickness(35),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10
        };

        doc.Blocks.Add(new Paragraph(new Run("PROMET DOBAVLJAČA PO KUPCIMA"))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold
        });
        // A cleared picker formats as an empty string, so that side of the period prints blank.
        doc.Blocks.Add(new Paragraph(new Run(
            $"Dobavljač: {dob.Sifra} - {dob.Naziv}\n" +
            $"Period: {dpOd.SelectedDate:dd.MM.yyyy} - {dpDo.SelectedDate:dd.MM.yyyy}")));

        var table = new Table { CellSpacing = 0 };
        // Seven widths in device-independent units, one per column. They must stay in the same
        // order as the header array and the value array passed to `Row`.
        foreach (var w in new[] { 70, 250, 80, 90, 100, 90, 90 })
            table.Columns.Add(new TableColumn { Width = new GridLength(w) });

        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        group.Rows.Add(Row(new[] { "Kupac ID", "Kupac", "Računa", "Količina", "Promet KM", "Prvi", "Zadnji" }, true));

        foreach (var r in _redovi)
            group.Rows.Add(Row(new[]
            {
                r.KupacId.ToString(),
                r.KupacNaziv,
                r.BrojRacuna.ToString(),
                r.UkupnaKolicina.ToString("N3"),
                r.UkupanPromet.ToString("N2"),
                r.PrviRacun.ToString("dd.MM.yyyy"),
                r.ZadnjiRacun.ToString("dd.MM.yyyy")
            }, false));

        doc.Blocks.Add(table);
        doc.Blocks.Add(new Paragraph(new Run(
            $"Kupaca: {_redovi.Count}    Računa: {_redovi.Sum(x => x.BrojRacuna)}    " +
            $"UKUPAN PROMET: {_redovi.Sum(x => x.UkupanPromet):N2} KM"))
        {
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 0)
        });

        new DlgPregledStampe(doc, "Promet dobavljača po kupcima", true)
        { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Builds one table row with one bordered cell per string. Header rows are bold on a Gainsboro
    /// background, and a null value becomes an empty cell.
    /// </summary>
    private static TableRow Row(IEnumerable<string> values, bool header)
    {
        var row = new TableRow
        {
            FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
            Background = header ? Brushes.Gainsboro : Brushes.Transparent
        };

        foreach (var text in values)
        {
            row.Cells.Add(new TableCell(new Paragraph(new Run(text ?? "")) { Margin = new Thickness(3) })
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0.5)
            });
        }

        return row;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_redovi.Count == 0)
        {
            MessageBox.Show("Prvo prikaži podatke.");
            return;
        }

        // The suggested file name carries today's date in `yyyyMMdd` form.
        var dialog = new SaveFileDialog
        {
            Filter = "CSV za Excel (*.csv)|*.csv",
            FileName = $"Promet_dobavljaca_{DateTime.Today:yyyyMMdd}.csv"
        };

        if (dialog.ShowDialog(this) != true) return;

        var sb = new StringBuilder();
        sb.AppendLine("KupacID;Kupac;BrojRacuna;Kolicina;PrometKM;PrviRacun;ZadnjiRacun");
        foreach (var r in _redovi)
        {
            // The customer name is quoted with inner quotes doubled, so a semicolon or quote in a
            // name cannot split the field; `A"B` is written as `"A""B"`. Quantity gets up to three
            // decimals without trailing zeros and turnover exactly two, both using the current
            // culture's decimal separator.
            sb.AppendLine($"{r.KupacId};\"{r.KupacNaziv.Replace("\"", "\"\"")}\";{r.BrojRacuna};" +
                          $"{r.UkupnaKolicina:0.###};{r.UkupanPromet:0.00};{r.PrviRacun:dd.MM.yyyy};{r.ZadnjiRacun:dd.MM.yyyy}");
        }
        try
        {
            // `UTF8Encoding(true)` writes a byte order mark, so spreadsheet programs detect UTF-8
            // and show letters like č and š correctly.
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        MessageBox.Show("CSV je sačuvan.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
