/*
 * Lists periodic invoice templates for a chosen month and year, lets the user add, edit or delete
 * them, and generates outgoing invoices from the checked rows. Every action ends in ReloadAsync,
 * which reads the period through Period, loads rows from PeriodicInvoiceService and replaces
 * _items and the grid source. Generation uses the rows checked in _items, asks for confirmation
 * with the count and total, calls the service and reloads before reporting the per-item messages.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using talriNix.Models;
using System.Threading.Tasks;
using talriNix.Services;
namespace talriNix.Views
{
    public partial class PeriodicInvoicesWindow : Window
    {
        private readonly PeriodicInvoiceService _service = new();
        private ObservableCollection<PeriodicInvoiceTemplate> _items = [];

        public PeriodicInvoicesWindow()
        {
            InitializeComponent();
            // Each month item is an anonymous object with the month number as Id and the current
            // culture's month name as Name. The year 2000 only supplies a valid date. Because
            // SelectedValuePath is Id, SelectedValue is an int, and Period relies on that.
            cmbMonth.ItemsSource = Enumerable.Range(1, 12).Select(m => new { Id = m, Name = new DateTime(2000, m, 1).ToString("MMMM") }).ToList();
            cmbMonth.DisplayMemberPath = "Name";
            cmbMonth.SelectedValuePath = "Id";
            cmbMonth.SelectedValue = DateTime.Today.Month;
            txtYear.Text = DateTime.Today.Year.ToString();
            // The first load waits for Loaded, after the month and year controls hold their
            // defaults.
            Loaded += async (_, _) => await ReloadAsync();
        }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message when the year is not a
        /// number from 2000 to 2100 or no month is selected. Callers catch it and show the message.
        /// </summary>
        private (int Year, int Month) Period()
        {
            if (!int.TryParse(txtYear.Text, out int year) || year < 2000 || year > 2100) throw new InvalidOperationException("Godina nije ispravna.");
            if (cmbMonth.SelectedValue is not int month) throw new InvalidOperationException("Odaberite mjesec.");
            return (year, month);
        }

        private async Task ReloadAsync()
        {
            try
            {
                var (year, month) = Period();
                var rows = await _service.LoadAsync(year, month, chkInactive.IsChecked == true);
                // A new collection replaces the old one, so checkmarks set before a reload are
                // dropped.
                _items = new ObservableCollection<PeriodicInvoiceTemplate>(rows);
                dg.ItemsSource = _items;
                UpdateSummary();
                status.Text = "Spremne stavke su unaprijed označene. Generisane stavke se ne mogu ponovo napraviti za isti mjesec.";
            }
            catch (Exception ex) { status.Text = ex.Message; MessageBox.Show(ex.Message, "Mjesečne fakture", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void UpdateSummary()
        {
            // Ready rows are those whose Status is exactly "Spremna", and generated rows are those
            // with a document number. For example, ready rows of 100.00 and 50.25 give a ready
            // amount of 150.25.
            txtSummary.Text = $"Ukupno: {_items.Count} • spremno: {_items.Count(x => x.Status == "Spremna")} • generisano: {_items.Count(x => x.GeneratedDocumentNumber.HasValue)} • iznos spremnih: {_items.Where(x => x.Status == "Spremna").Sum(x => x.AmountWithVat):N2} KM";
        }

        private async void New_Click(object s, RoutedEventArgs e)
        {
            // Passing null opens the editor for a new template. The list reloads only when the
            // editor returns true.
            var window = new PeriodicInvoiceEditWindow(null) { Owner = this };
            if (window.ShowDialog() == true) await ReloadAsync();
        }
        private async void Edit_Click(object s, RoutedEventArgs e)
        {
            if (dg.SelectedItem is not PeriodicInvoiceTemplate template) return;
            var window = new PeriodicInvoiceEditWindow(template) { Owner = this };
            if (window.ShowDialog() == true) await ReloadAsync();
        }
        private async void Grid_DoubleClick(object s, MouseButtonEventArgs e)
        {
            if (dg.SelectedItem is PeriodicInvoiceTemplate template)
            {
                var window = new PeriodicInvoiceEditWindow(template) { Owner = this };
                if (window.ShowDialog() == true) await ReloadAsync();
            }
        }
        private async void Delete_Click(object s, RoutedEventArgs e)
        {
            if (dg.SelectedItem is not PeriodicInvoiceTemplate template) return;
            if (MessageBox.Show($"Obrisati šablon '{template.Description}' za {template.PartnerName}?", "Brisanje", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try { await _service.DeleteTemplateAsync(template.Id); await ReloadAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        private async void Refresh_Click(object s, RoutedEventArgs e) => await ReloadAsync();
        /// <summary>
        /// Does nothing before the window has loaded, which leaves the first load to the Loaded
        /// handler.
        /// </summary>
        private async void Filter_Changed(object s, RoutedEventArgs e) { if (IsLoaded) await ReloadAsync(); }
        /// <summary>
        /// Also clears the checkmark on every row that is not ready.
        /// </summary>
        private void SelectReady_Click(object s, RoutedEventArgs e) { foreach (var x in _items) x.Selected = x.Status == "Spremna"; }
        /// <summary>
        /// Checks the ready rows, then runs the same confirmation and generation as Generate_Click.
        /// </summary>
        private void GenerateAll_Click(object s, RoutedEventArgs e) { foreach (var x in _items) x.Selected = x.Status == "Spremna"; Generate_Click(s,e); }
        private async void Generate_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var selected = _items.Where(x => x.Selected).ToList();
                if (selected.Count == 0) { MessageBox.Show("Nema označenih stavki za generisanje."); return; }
                var (year, month) = Period();
                // The total covers every checked row, whatever its status.
                decimal total = selected.Sum(x => x.AmountWithVat);
                if (MessageBox.Show($"Generisati {selected.Count} izlaznih faktura za {month:00}/{year}?\n\nUkupan iznos: {total:N2} KM\n\nSvaka faktura se odmah knjiži u GK i KIF. Fiskalizacija se ne pokreće automatski iz generatora.", "Generisanje mjesečnih faktura", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                Mouse.OverrideCursor = Cursors.Wait;
                // The wait cursor is cleared after this call on success, and in the catch on
                // failure.
                var result = await _service.GenerateAsync(selected, year, month);
                Mouse.OverrideCursor = null;
                // Reloading first means the grid already shows the new state behind the result
                // box.
                await ReloadAsync();
                // The icon becomes a warning when any service message contains "GREŠKA".
                MessageBox.Show($"Uspješno generisano: {result.Count}\n\n" + string.Join("\n", result.Messages), "Rezultat generisanja", MessageBoxButton.OK, result.Messages.Any(x => x.Contains("GREŠKA")) ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex) { Mouse.OverrideCursor = null; MessageBox.Show(ex.Message, "Generisanje", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
