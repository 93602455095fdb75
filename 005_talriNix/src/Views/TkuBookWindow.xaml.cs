/*
 * Shows the TKU book postings for a date range in a grid and prints them as a table with a closing
 * total row. The constructor sets the range to the session company's business year, or to the
 * current year when there is no company. Loading starts once the window appears, and Refresh
 * reloads for the chosen dates. Each successful load replaces _rows, which both the grid and
 * Print_Click read.
 */
using System.Data;
using System.Windows;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class TkuBookWindow : Window
    {
        private readonly TkuBookService _service = new();
        private List<TkuBookRow> _rows = new();

        public TkuBookWindow()
        {
            InitializeComponent();
            var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
            dpFrom.SelectedDate = new DateTime(year, 1, 1);
            // For the current business year the range ends today; for any other year it ends on 31
            // December of that year.
            dpTo.SelectedDate = DateTime.Today.Year == year ? DateTime.Today : new DateTime(year, 12, 31);
            txtContext.Text = $"{AppSession.Firma?.Opis} • poslovna godina {year} • Obrazac TKU";
            // The first query runs on Loaded. Its errors are handled inside LoadAsync, so this
            // async lambda does not let them escape.
            Loaded += async (_, _) => await LoadAsync();
        }
        private async Task LoadAsync()
        {
            // A failure from the service shows a message box. _rows is reassigned only after the
            // await succeeds, so a failure leaves the previous rows and totals in place.
            try
            {
                var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
                // Cleared date pickers fall back to the whole business year instead of failing.
                DateTime from = dpFrom.SelectedDate ?? new DateTime(year, 1, 1);
                DateTime to = dpTo.SelectedDate ?? new DateTime(year, 12, 31);
                _rows = await _service.LoadAsync(from, to);
                grid.ItemsSource = _rows;
                txtTotal.Text = $"{_rows.Sum(x => x.IznosNaknade):N2} KM";
                txtStatus.Text = $"Period {from:dd.MM.yyyy} - {to:dd.MM.yyyy} • {_rows.Count} knjiženja • knjiženi {_rows.Count(x => x.Knjizeno)} • neknjiženi {_rows.Count(x => !x.Knjizeno)}";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "TKU knjiga", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0) { MessageBox.Show("Nema podataka za štampu u odabranom periodu.", "TKU knjiga", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var table = new DataTable();
            table.Columns.Add("Red. br.", typeof(int));
            table.Columns.Add("Datum knjiženja", typeof(DateTime));
            table.Columns.Add("OPIS", typeof(string));
            table.Columns.Add("IZNOS NAKNADE", typeof(decimal));
            foreach (var r in _rows) table.Rows.Add(r.RedniBroj, r.Datum, r.Opis, r.IznosNaknade);
            // The SVEGA row leaves the number and date cells as DBNull.Value because the int and
            // DateTime columns cannot hold an empty string.
            table.Rows.Add(DBNull.Value, DBNull.Value, "SVEGA", _rows.Sum(x => x.IznosNaknade));
            // Empty pickers fall back to today, but only for the printed period heading.
            DateTime from = dpFrom.SelectedDate ?? DateTime.Today;
            DateTime to = dpTo.SelectedDate ?? DateTime.Today;
            PrintService.PrintTable(this, "TRGOVAČKA KNJIGA ZA TRGOVAČKE USLUGE - OBRAZAC TKU", table, new[] { $"Period: {from:dd.MM.yyyy} - {to:dd.MM.yyyy}" });
        }
    }
}
