/*
 * Edits one payroll calculation, chosen by the id passed to the constructor. On load it fetches
 * the calculation, its per-worker items and the income and deduction type lists from
 * PayrollService, then binds them into the main grid and side panels. Selecting a row fills the
 * detail fields and the Prihodi and Obustave sub-grids from that item. The add and remove handlers
 * change those lists in memory only. The save, fund, payment-date, fixed-deduction and lock
 * handlers write through the service and then call LoadAsync, which reassigns _items and rebinds
 * every control.
 */
using talriNix.Models;
using talriNix.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace talriNix.Views
{
    public partial class PayrollCalculationEditWindow : Window
    {
        /// <summary>
        /// Id of the calculation being edited, fixed for the window's lifetime and used to find the
        /// calculation and its items.
        /// </summary>
        private readonly int _id;
        /// <summary>
        /// Set by LoadAsync and null until the first load succeeds, which is why
        /// LoadFixedForAll_Click reads its status with ?.
        /// </summary>
        private PayrollCalculation _calc;
        /// <summary>
        /// Current row of the main grid, or null when nothing is selected or the selection is not a
        /// PayrollCalculationItem; every per-worker handler starts from it.
        /// </summary>
        private PayrollCalculationItem Selected => grid.SelectedItem as PayrollCalculationItem;

        private readonly PayrollService _svc = new();
        /// <summary>
        /// Rows of the main grid, reassigned on each LoadAsync, so handlers work on the most
        /// recently fetched list.
        /// </summary>
        private List<PayrollCalculationItem> _items = new();
        private List<PayrollIncomeType> _types = new();
        private List<PayrollDeductionType> _deductionTypes = new();

        public PayrollCalculationEditWindow(int calculationId)
        {
            InitializeComponent();
            _id = calculationId;
            // Loading waits for the Loaded event so the named controls exist; LoadAsync catches
            // its own exceptions, so the awaited lambda does not throw.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                var list = await _svc.GetCalculationsAsync();
                // First throws when no calculation has this id; the catch below shows that as an
                // error and leaves the controls unfilled.
                _calc = list.First(x => x.ID == _id);
                _items = await _svc.GetCalculationItemsAsync(_id);
                _types = await _svc.GetIncomeTypesAsync();
                _deductionTypes = await _svc.GetDeductionTypesAsync();
                txtTitle.Text = "Obračun " + _calc.Period + " — unos / uređivanje";
                txtSub.Text = (AppSession.Firma?.Opis ?? "") + " • Status: " + _calc.Status + " • izmjene su moguće dok obračun nije zaključan";
                txtFund.Text = _calc.FondSatiMjeseca.ToString();
                dpPaymentDate.SelectedDate = _calc.DatumIsplate;
                // Nulling ItemsSource before reassigning forces a rebind even if the same list
                // instance comes back; the sub-grids use the same pattern.
                grid.ItemsSource = null; grid.ItemsSource = _items;
                cmbIncomeType.ItemsSource = _types;
                cmbDeductionType.ItemsSource = _deductionTypes;
                // A status of "Zaključan" disables locking and fund editing, while the
                // payment-date picker stays enabled in either state.
                btnLock.IsEnabled = _calc.Status != "Zaključan";
                txtFund.IsEnabled = _calc.Status != "Zaključan";
                dpPaymentDate.IsEnabled = true;
                grid.IsReadOnly = _calc.Status == "Zaključan";
                // Sums run over all items; for two workers with Bruto 1000 and 1500 the first
                // figure is 2500 formatted with N2 in the current culture.
                totals.Text = $"Bruto {_items.Sum(x => x.Bruto):N2} KM  •  Naknade {_items.Sum(x => x.NaknadeVanBruto):N2} KM  •  Obustave {_items.Sum(x => x.ObustaveUkupno):N2} KM  •  Za isplatu {_items.Sum(x => x.NetoZaIsplatu):N2} KM  •  Trošak {_items.Sum(x => x.UkupniTrosak):N2} KM";
                status.Text = _calc.Status == "Zaključan" ? "Obračun je zaključan — pregled bez izmjena." : "Radni obračun — unesite sate, dodatke i naknade pa sačuvajte/preračunajte.";
                // Selecting the first row raises SelectionChanged, which fills the detail panel;
                // with no items nothing is selected.
                if (_items.Count > 0) grid.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Obračun plata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void SavePaymentDate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A cleared picker sends a null SelectedDate to the service.
                await _svc.UpdateCalculationPaymentDateAsync(_id, dpPaymentDate.SelectedDate);
                status.Text = "Datum isplate sačuvan za MIP/GIP.";
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Datum isplate", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var x = Selected;
            if (x == null)
            {
                selName.Text = "—";
                gridIncome.ItemsSource = null;
                gridDeduction.ItemsSource = null;
                return;
            }
            selName.Text = x.Radnik;
            selBruto.Text = x.Bruto.ToString("N2") + " KM";
            selNeto.Text = x.Neto.ToString("N2") + " KM";
            // A null hourly rate shows as empty text; "0.####" drops trailing zeros, so 12.5000
            // displays as 12.5.
            txtHourly.Text = x.SatnicaBruto?.ToString("0.####") ?? "";
            txtMinuli.Text = x.MinuliRadProc.ToString("0.###");
            txtOdbitak.Text = x.LicniOdbitak.ToString("N2");
            gridIncome.ItemsSource = null;
            gridIncome.ItemsSource = x.Prihodi;
            gridDeduction.ItemsSource = null;
            gridDeduction.ItemsSource = x.Obustave;
            txtDeductionTotal.Text = $"Obustave: {x.ObustaveUkupno:N2} KM  •  Za isplatu: {x.NetoZaIsplatu:N2} KM";
        }

        /// <summary>
        /// Copies the hourly-rate and Minuli text boxes back into the selected item before a save.
        /// Text that fails decimal.TryParse leaves the item's value unchanged, so emptying the
        /// hourly box does not set SatnicaBruto to null.
        /// </summary>
        private void PullDetailFields()
        {
            var x = Selected;
            if (x == null) return;
            if (decimal.TryParse(txtHourly.Text, out var h)) x.SatnicaBruto = h;
            if (decimal.TryParse(txtMinuli.Text, out var m)) x.MinuliRadProc = m;
        }

        /// <summary>
        /// Saves the item row first and then its deduction list; PullDetailFields reads the grid's
        /// current selection, so callers pass the selected item.
        /// </summary>
        private async Task SaveOneAsync(PayrollCalculationItem x)
        {
            PullDetailFields();
            await _svc.SaveCalculationItemAsync(x);
            await _svc.SaveCalculationDeductionsAsync(x);
        }

        private async void SaveSelected_Click(object sender, RoutedEventArgs e)
        {
            var x = Selected;
            if (x == null) { MessageBox.Show("Odaberite radnika."); return; }
            // The reload after saving refills the grid with values as the service returns them.
            try { await SaveOneAsync(x); status.Text = x.Radnik + " sačuvan i preračunat."; await LoadAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Obračun plata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Commits any pending cell edit, then the row edit, so values typed in the grid
                // reach the bound items before they are saved.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                // Only the selected worker's detail text boxes are pulled; every other item is
                // saved with the values already on it.
                PullDetailFields();
                // Items are saved one at a time; if one fails, earlier ones stay saved, the rest
                // are skipped and the error is shown.
                foreach (var x in _items)
                {
                    await _svc.SaveCalculationItemAsync(x);
                    await _svc.SaveCalculationDeductionsAsync(x);
                }
                status.Text = "Sve stavke su sačuvane i preračunate.";
                await LoadAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Obračun plata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void AddIncome_Click(object sender, RoutedEventArgs e)
        {
            var x = Selected;
            if (x == null) { MessageBox.Show("Odaberite radnika."); return; }
            var type = cmbIncomeType.SelectedItem as PayrollIncomeType;
            // The amount must parse as a decimal and be positive, so zero, negative or unparsable
            // input is rejected along with a missing type.
            if (type == null || !decimal.TryParse(txtIncomeAmount.Text, out var amount) || amount <= 0)
            {
                MessageBox.Show("Odaberite vrstu i unesite iznos.");
                return;
            }
            // The type's Oporezivo and UlaziUBruto flags are copied onto the new line when it is
            // added; nothing is persisted until a save.
            x.Prihodi.Add(new PayrollIncomeItem
            {
                VrstaPrihodaID = type.ID,
                Naziv = type.Naziv,
                Iznos = amount,
                Opis = txtIncomeNote.Text,
                Oporezivo = type.Oporezivo,
                UlaziUBruto = type.UlaziUBruto
            });
            gridIncome.ItemsSource = null; gridIncome.ItemsSource = x.Prihodi;
            txtIncomeAmount.Clear(); txtIncomeNote.Clear();
            // Refreshes the main grid so its rows redisplay item values after the Prihodi change.
            grid.Items.Refresh();
        }

        private void RemoveIncome_Click(object sender, RoutedEventArgs e)
        {
            var x = Selected;
            if (x == null) return;
            if (gridIncome.SelectedItem is not PayrollIncomeItem item) return;
            x.Prihodi.Remove(item);
            gridIncome.ItemsSource = null; gridIncome.ItemsSource = x.Prihodi;
            grid.Items.Refresh();
        }

        private async void LoadFixedForAll_Click(object sender, RoutedEventArgs e)
        {
            // Blocks a locked calculation; the ?. lets the handler continue while _calc is still
            // null.
            if (_calc?.Status == "Zaključan") { MessageBox.Show("Obračun je zaključan."); return; }
            try
            {
                int loaded = 0;
                foreach (var x in _items)
                {
                    // Fetched per item id; a worker with no fixed deductions keeps the current
                    // Obustave and is not counted.
                    var fixedItems = await _svc.GetFixedDeductionsForItemAsync(x.ID);
                    if (fixedItems.Count > 0)
                    {
                        // Replaces the whole list instead of merging, then saves only the
                        // deductions and not the item row.
                        x.Obustave = fixedItems;
                        await _svc.SaveCalculationDeductionsAsync(x);
                        loaded++;
                    }
                }
                status.Text = $"Mjesečne obustave učitane za {loaded} radnika.";
                await LoadAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Obustave", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void LoadFixedDeductions_Click(object sender, RoutedEventArgs e)
        {
            var x = Selected;
            if (x == null) { MessageBox.Show("Odaberite radnika."); return; }
            try
            {
                // Unlike the bulk handler, this replaces Obustave even when the result is empty
                // and does not save, which is why the status text asks for a save.
                x.Obustave = await _svc.GetFixedDeductionsForItemAsync(x.ID);
                gridDeduction.ItemsSource = null; gridDeduction.ItemsSource = x.Obustave;
                txtDeductionTotal.Text = $"Obustave: {x.ObustaveUkupno:N2} KM  •  Za isplatu: {x.NetoZaIsplatu:N2} KM";
                grid.Items.Refresh();
                status.Text = "Mjesečne obustave učitane za " + x.Radnik + ". Kliknite Sačuvaj/preračunaj.";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Obustave", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void AddDeduction_Click(object sender, RoutedEventArgs e)
        {
            var x = Selected;
            if (x == null) { MessageBox.Show("Odaberite radnika."); return; }
            var type = cmbDeductionType.SelectedItem as PayrollDeductionType;
            if (type == null || !decimal.TryParse(txtDeductionAmount.Text, out var amount) || amount <= 0)
            {
                MessageBox.Show("Odaberite vrstu obustave i unesite iznos.");
                return;
            }
            x.Obustave.Add(new PayrollDeduction
            {
                VrstaID = type.ID,
                VrstaNaziv = type.Naziv,
                Naziv = string.IsNullOrWhiteSpace(txtDeductionName.Text) ? type.Naziv : txtDeductionName.Text.Trim(),
                Iznos = amount
            });
            gridDeduction.ItemsSource = null; gridDeduction.ItemsSource = x.Obustave;
            txtDeductionAmount.Clear(); txtDeductionName.Clear();
            txtDeductionTotal.Text = $"Obustave: {x.ObustaveUkupno:N2} KM  •  Za isplatu: {x.NetoZaIsplatu:N2} KM";
            grid.Items.Refresh();
        }

        private void RemoveDeduction_Click(object sender, RoutedEventArgs e)
        {
            var x = Selected;
            if (x == null) return;
            if (gridDeduction.SelectedItem is not PayrollDeduction item) return;
            x.Obustave.Remove(item);
            gridDeduction.ItemsSource = null; gridDeduction.ItemsSource = x.Obustave;
            txtDeductionTotal.Text = $"Obustave: {x.ObustaveUkupno:N2} KM  •  Za isplatu: {x.NetoZaIsplatu:N2} KM";
            grid.Items.Refresh();
        }

        private async void SaveFund_Click(object sender, RoutedEventArgs e)
        {
            // Fund hours must be a positive whole number: "168" passes, while "168.5" or "0" is
            // rejected.
            if (!int.TryParse(txtFund.Text, out int hours) || hours <= 0) { MessageBox.Show("Fond sati nije ispravan."); return; }
            try
            {
                // Only the fund is stored and items are not recalculated here, which is why the
                // status suggests saving all.
                await _svc.SetFundHoursAsync(_id, hours);
                status.Text = "Fond sati sačuvan. Po potrebi kliknite Sačuvaj sve i preračunaj.";
                await LoadAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private async void Lock_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes, including closing the dialog, cancels the lock.
            if (MessageBox.Show("Zaključati obračun? Poslije zaključavanja više nema izmjena sati, dodataka ni naknada.", "Plate", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The reload picks up the new status, which makes the grid read-only and disables the
            // lock and fund controls.
            try { await _svc.CloseCalculationAsync(_id); await LoadAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
