/*
 * A WPF payroll window that reads and writes everything through one PayrollService instance. On
 * Loaded, LoadAllAsync fills the worker, contract, tax-card and calculation grids, the report
 * selectors, the rates, the posting accounts and both settings panels, one after another. Most
 * buttons open a modal dialog and call LoadAllAsync again when it returns true. Selecting a
 * calculation fills its item grid, totals and virmans. Report buttons read the rptCalc/rptWorker
 * selectors, or the calculation grid as a fallback, and pass the data to PayrollReportsService or
 * PrintService. The cached _calcs list is shared, so calculations must load before the report
 * selectors are rebound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data;
using System.Threading.Tasks;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class PayrollWindow : Window
    {
        /// <summary>
        /// One service instance, created with the window and used by every load, save and report
        /// query below.
        /// </summary>
        private readonly PayrollService _svc = new();
        /// <summary>
        /// Cache of the last calculation list. LoadCalculationsAsync replaces the whole list. It
        /// starts empty so lookups made before the first load see no rows rather than null.
        /// </summary>
        private List<PayrollCalculation> _calcs = new();

        public PayrollWindow()
        {
            InitializeComponent();
            // Loading waits for Loaded so the named controls exist. Exceptions are caught inside
            // LoadAllAsync, so none escape this async lambda.
            Loaded += async (_, __) => await LoadAllAsync();
        }

        private async Task LoadAllAsync()
        {
            try
            {
                status.Text = "Priprema baze plata...";
                // EnsureReadyAsync runs before any other query. Its returned firm ID is only shown
                // in the header.
                var firmaId = await _svc.EnsureReadyAsync();
                txtFirma.Text = $"{AppSession.Firma?.Opis} • poslovna godina {AppSession.Firma?.BazaGodina} • FirmaIDf {firmaId}";
                // Order matters: LoadCalculationsAsync must finish before
                // LoadReportSelectorsAsync, because the latter binds rptCalc to _calcs.
                await LoadWorkersAsync();
                await LoadContractsAsync();
                await LoadTaxCardsAsync();
                await LoadCalculationsAsync();
                await LoadReportSelectorsAsync();
                gridRates.ItemsSource = await _svc.GetRatesAsync();
                gridAccounts.ItemsSource = await _svc.GetPostingAccountsAsync();
                var tax = await _svc.GetTaxReportSettingsAsync();
                txtTaxJib.Text = tax.JIB;
                txtTaxAddress.Text = tax.Adresa;
                txtTaxActivity.Text = tax.SifraDjelatnosti;
                var settings = await _svc.GetPayrollSettingsAsync();
                // "0.###" shows up to three decimals and drops trailing zeros (0.500 shows as
                // 0.5), using the current culture's separator. SavePayrollSettings_Click parses it
                // back with the same culture.
                txtMinuliStopa.Text = settings.MinuliRadStopaGodisnje.ToString("0.###");
                chkAutoMinuliFirma.IsChecked = settings.AutomatskiMinuliRad;
                status.Text = "Spremno • talriNix_PLATE";
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining loads. Grids filled before the failing step keep
                // their new data, and later ones keep their old data.
                status.Text = "Greška";
                MessageBox.Show(ex.Message, "Plate", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadWorkersAsync()
        {
            // Only an explicit check on chkSvi requests the wider list; unchecked or indeterminate
            // both pass false.
            var rows = await _svc.GetWorkersAsync(chkSvi.IsChecked == true);
            gridWorkers.ItemsSource = rows;
            // The counter counts only active rows, even when the grid also lists inactive workers.
            statRadnici.Text = rows.Count(a => a.Aktivan).ToString();
        }

        private async Task LoadCalculationsAsync()
        {
            _calcs = await _svc.GetCalculationsAsync();
            gridCalcs.ItemsSource = _calcs;
            // The first row of the list is the one summarised on the dashboard, so which
            // calculation appears depends on the order GetCalculationsAsync returns.
            var last = _calcs.FirstOrDefault();
            if (last == null)
            {
                // With no calculations, the dashboard shows placeholders and no item query is
                // made.
                statPeriod.Text = "—";
                statStatus.Text = "nema obračuna";
                statNeto.Text = "0,00 KM";
                statTrosak.Text = "0,00 KM";
                return;
            }

            statPeriod.Text = last.Period;
            statStatus.Text = last.Status;
            var items = await _svc.GetCalculationItemsAsync(last.ID);
            // Dashboard net sums Neto and cost sums UkupniTrosak alone. Calc_SelectionChanged sums
            // NetoZaIsplatu and adds NaknadeVanBruto to cost, so the two screens can show
            // different figures for the same calculation.
            statNeto.Text = $"{items.Sum(x => x.Neto):N2} KM";
            statTrosak.Text = $"{items.Sum(x => x.UkupniTrosak):N2} KM";
        }

        private async Task LoadReportSelectorsAsync()
        {
            // If either selector is null, nothing is rebound and previous selections stay.
            if (rptCalc == null || rptWorker == null)
                return;

            // The previous selections are kept by ID because the reloaded lists hold new objects,
            // so the old references would never match.
            var oldCalc = (rptCalc.SelectedItem as PayrollCalculation)?.ID;
            var oldWorker = (rptWorker.SelectedItem as PayrollWorker)?.ID;

            rptCalc.ItemsSource = _calcs;
            // The report worker list always includes inactive workers, so past calculations can
            // still be reported for them.
            var workers = await _svc.GetWorkersAsync(true);
            rptWorker.ItemsSource = workers;

            // Restores the previous calculation by ID when it still exists, otherwise picks the
            // first one; an empty list leaves the selection null. If ID 7 was selected and is
            // still loaded, 7 stays selected.
            rptCalc.SelectedItem = _calcs.FirstOrDefault(x => x.ID == oldCalc) ?? _calcs.FirstOrDefault();
            rptWorker.SelectedItem = workers.FirstOrDefault(x => x.ID == oldWorker) ?? workers.FirstOrDefault();
        }

        private async void ReportSelection_Changed(object s, SelectionChangedEventArgs e)
        {
            // Ignores changes raised while the window is still initialising and its selectors are
            // being filled.
            if (!IsLoaded) return;
            // With no calculation selected, the worker list is left as it is.
            if (rptCalc?.SelectedItem is not PayrollCalculation calc) return;
            var items = await _svc.GetCalculationItemsAsync(calc.ID);
            // Narrows the worker selector to the workers who have an item in this calculation. The
            // HashSet makes each membership test a direct lookup.
            var ids = items.Select(x => x.RadnikID).ToHashSet();
            var workers = (await _svc.GetWorkersAsync(true)).Where(x => ids.Contains(x.ID)).ToList();
            var old = (rptWorker.SelectedItem as PayrollWorker)?.ID;
            rptWorker.ItemsSource = workers;
            // Same rule as in LoadReportSelectorsAsync: keep the previous worker if they are in
            // the new list, else take the first, or null when none remain.
            rptWorker.SelectedItem = workers.FirstOrDefault(x => x.ID == old) ?? workers.FirstOrDefault();
        }

        private async void Refresh_Click(object s, RoutedEventArgs e) => await LoadAllAsync();
        /// <summary>
        /// Reloads only the worker grid, and only after Loaded, so the checkbox's initial state
        /// triggers no query.
        /// </summary>
        private async void WorkersFilter_Changed(object s, RoutedEventArgs e) { if (IsLoaded) await LoadWorkersAsync(); }

        private void NewWorker_Click(object s, RoutedEventArgs e)
        {
            // Passing null instead of a row is the only difference from EditWorker_Click.
            var w = new PayrollWorkerEditWindow(null);
            w.Owner = this;
            // The reload is started without awaiting. Its errors are handled inside LoadAllAsync.
            if (w.ShowDialog() == true) _ = LoadAllAsync();
        }

        private void ImportWorkers_Click(object s, RoutedEventArgs e)
        {
            var w = new PayrollImportWindow();
            w.Owner = this;
            if (w.ShowDialog() == true) _ = LoadAllAsync();
        }

        private void EditWorker_Click(object s, RoutedEventArgs e)
        {
            if (gridWorkers.SelectedItem is not PayrollWorker row)
            {
                MessageBox.Show("Odaberite radnika.");
                return;
            }
            var w = new PayrollWorkerEditWindow(row);
            w.Owner = this;
            if (w.ShowDialog() == true) _ = LoadAllAsync();
        }

        private void Workers_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
            => EditWorker_Click(s, new RoutedEventArgs());

        private async void WorkerDocuments_Click(object s, RoutedEventArgs e)
        {
            if (gridWorkers.SelectedItem is not PayrollWorker worker)
            {
                MessageBox.Show("Odaberite radnika.");
                return;
            }

            // Looks up the contract valid today. If there is none, an unsaved default is built in
            // memory from the worker's data: indefinite, monthly, gross equal to base salary,
            // starting at the employment date. Its ID keeps the type's default.
            var contract = await _svc.GetCurrentContractAsync(worker.ID, DateTime.Today);
            contract ??= new PayrollContract
            {
                RadnikID = worker.ID,
                TipUgovora = "Neodređeno",
                TipObracuna = "Mjesecni",
                PlataBruto = worker.OsnovnaPlata,
                DatumOd = worker.DatumZaposlenja
            };

            // The documents window takes a PayrollContractRow, the same type the contracts grid
            // holds, so the contract is copied field by field. The worker's full name fills the
            // Radnik column.
            var row = new PayrollContractRow
            {
                ID = contract.ID,
                RadnikID = worker.ID,
                Radnik = worker.ImePrezime,
                TipUgovora = contract.TipUgovora,
                TipObracuna = contract.TipObracuna,
                PlataBruto = contract.PlataBruto,
                NacinUnosaPlate = contract.NacinUnosaPlate,
                CiljnaNetoPlata = contract.CiljnaNetoPlata,
                SatnicaBruto = contract.SatnicaBruto,
                DnevnicaBruto = contract.DnevnicaBruto,
                BrojSati = contract.BrojSati,
                BrojDana = contract.BrojDana,
                MinuliRadProcenat = contract.MinuliRadProcenat,
                DatumOd = contract.DatumOd,
                DatumDo = contract.DatumDo,
                RadnoMjesto = contract.RadnoMjesto,
                Napomena = contract.Napomena
            };
            var w = new PayrollDocumentsWindow(row) { Owner = this };
            // No reload follows, since this path only opens documents.
            w.ShowDialog();
        }


        private void WorkerDeductions_Click(object s, RoutedEventArgs e)
        {
            if (gridWorkers.SelectedItem is not PayrollWorker worker)
            {
                MessageBox.Show("Odaberite radnika.");
                return;
            }
            var w = new PayrollWorkerDeductionsWindow(worker) { Owner = this };
            w.ShowDialog();
        }

        private void NewCalculation_Click(object s, RoutedEventArgs e)
        {
            var w = new PayrollNewCalculationWindow { Owner = this };
            if (w.ShowDialog() == true)
            {
                // CreatedCalculationId is read only after the dialog returned true.
                int id = w.CreatedCalculationId;
                _ = OpenCalculationAfterCreateAsync(id);
            }
        }

        private async Task OpenCalculationAfterCreateAsync(int id)
        {
            // Reloads first so the new calculation is in _calcs and the grid before it is
            // selected. Selecting it raises Calc_SelectionChanged, which fills its details.
            await LoadAllAsync();
            var row = _calcs.FirstOrDefault(x => x.ID == id);
            // If the ID is not in the reloaded list, the grid selection is left alone but the
            // editor still opens by ID.
            if (row != null)
                gridCalcs.SelectedItem = row;

            var w = new PayrollCalculationEditWindow(id) { Owner = this };
            w.ShowDialog();
            // Reloads again after the editor closes, whatever its result, so edits made in it
            // appear.
            await LoadAllAsync();
        }

        private async void Calc_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (gridCalcs.SelectedItem is not PayrollCalculation calc)
            {
                // With nothing selected, the item and virman grids are cleared. gridVirmans is
                // null-checked here and below.
                gridItems.ItemsSource = null;
                if (gridVirmans != null) gridVirmans.ItemsSource = null;
                return;
            }

            txtCalcTitle.Text = "Obračun " + calc.Period;
            // The GK order number is appended only when BrNal has a value. DeleteCalculation_Click
            // also uses that value to tell a posted calculation apart.
            txtCalcInfo.Text = $"Status: {calc.Status} • Fond sati: {calc.FondSatiMjeseca}" +
                (calc.BrNal.HasValue ? $" • GK nalog: {calc.BrNal}" : "");
            var items = await _svc.GetCalculationItemsAsync(calc.ID);
            gridItems.ItemsSource = items;
            sumBruto.Text = $"{items.Sum(x => x.Bruto):N2} KM";
            sumNeto.Text = $"{items.Sum(x => x.NetoZaIsplatu):N2} KM";
            // Cost here adds allowances outside gross (NaknadeVanBruto) to total employer cost;
            // ReportAnnual_Click uses the same formula.
            sumTrosak.Text = $"{items.Sum(x => x.UkupniTrosak + x.NaknadeVanBruto):N2} KM";
            if (gridVirmans != null)
                gridVirmans.ItemsSource = await _svc.GetVirmaniAsync(calc.ID);
        }

        private async void CloseCalc_Click(object s, RoutedEventArgs e)
        {
            if (gridCalcs.SelectedItem is not PayrollCalculation calc)
            {
                MessageBox.Show("Odaberite obračun.");
                return;
            }
            // Only an explicit Yes continues; closing the prompt counts as No.
            if (MessageBox.Show("Zaključati obračun " + calc.Period + "? Nakon toga je spreman za knjiženje.",
                "Plate", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // Closing the calculation and the full reload share one try, so a failure in
                // either is shown the same way.
                await _svc.CloseCalculationAsync(calc.ID);
                await LoadAllAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private async void DeleteCalculation_Click(object s, RoutedEventArgs e)
        {
            if (gridCalcs.SelectedItem is not PayrollCalculation calc)
            {
                MessageBox.Show("Odaberite obračun.");
                return;
            }

            // A posted calculation is refused before any confirmation is asked. For order 15 the
            // message names nalog 15.
            if (calc.BrNal.HasValue)
            {
                MessageBox.Show($"Obračun je već knjižen u GK (nalog {calc.BrNal.Value}) i ne može se obrisati.",
                    "Plate", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(
                    "Obrisati obračun " + calc.Period + " i sve njegove stavke?\n\nObračun još nije knjižen u GK.",
                    "Brisanje obračuna",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                await _svc.DeleteCalculationAsync(calc.ID);
                await LoadAllAsync();
                // After the reload, the detail pane is reset to its empty header and item list.
                gridItems.ItemsSource = null;
                txtCalcTitle.Text = "Odaberite obračun";
                txtCalcInfo.Text = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Brisanje obračuna", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void PostCalc_Click(object s, RoutedEventArgs e)
        {
            if (gridCalcs.SelectedItem is not PayrollCalculation calc)
            {
                MessageBox.Show("Odaberite obračun.");
                return;
            }
            // If AppSession.Firma is null, the prompt shows an empty base name.
            if (MessageBox.Show($"Knjižiti obračun {calc.Period} u Glavnu knjigu baze {AppSession.Firma?.Baza}?",
                "Knjiženje plata", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // The service returns the GK order number, which is shown to the user before the
                // reload.
                var br = await _svc.PostToGeneralLedgerAsync(calc.ID);
                MessageBox.Show($"Obračun je proknjižen.\nGK nalog: {br}", "Plate", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadAllAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Knjiženje plata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async Task LoadContractsAsync()
        {
            gridContracts.ItemsSource = await _svc.GetContractsAsync();
        }

        private async Task LoadTaxCardsAsync()
        {
            gridTaxCards.ItemsSource = await _svc.GetTaxCardsAsync();
        }

        private void NewContract_Click(object s, RoutedEventArgs e)
        {
            var w = new PayrollContractEditWindow();
            w.Owner = this;
            if (w.ShowDialog() == true) _ = LoadAllAsync();
        }

        private void EditContract_Click(object s, RoutedEventArgs e)
        {
            if (gridContracts.SelectedItem is not PayrollContractRow row)
            {
                MessageBox.Show("Odaberite ugovor.");
                return;
            }
            var w = new PayrollContractEditWindow(row);
            w.Owner = this;
            if (w.ShowDialog() == true) _ = LoadAllAsync();
        }

        private void Contracts_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
            => EditContract_Click(s, new RoutedEventArgs());

        private async void DeleteContract_Click(object s, RoutedEventArgs e)
        {
            if (gridContracts.SelectedItem is not PayrollContractRow row)
            {
                MessageBox.Show("Odaberite ugovor.");
                return;
            }
            if (MessageBox.Show("Obrisati ugovor za " + row.Radnik + "?", "Ugovori",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                await _svc.DeleteContractAsync(row.ID);
                // Only the contract grid is reloaded after a delete, not the whole window.
                await LoadContractsAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Ugovori", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void DocumentsContract_Click(object s, RoutedEventArgs e)
        {
            if (gridContracts.SelectedItem is not PayrollContractRow row)
            {
                MessageBox.Show("Odaberite ugovor.");
                return;
            }
            var w = new PayrollDocumentsWindow(row);
            w.Owner = this;
            w.ShowDialog();
        }

        private async void DeactivateContract_Click(object s, RoutedEventArgs e)
        {
            if (gridContracts.SelectedItem is not PayrollContractRow row)
            {
                MessageBox.Show("Odaberite ugovor.");
                return;
            }
            // The deactivation date is always today. The same value is shown in the prompt as
            // dd.MM.yyyy and sent to the service.
            var datum = DateTime.Today;
            if (MessageBox.Show($"Deaktivirati ugovor za {row.Radnik} sa datumom {datum:dd.MM.yyyy}?",
                "Ugovori", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await _svc.DeactivateContractAsync(row.ID, datum);
            await LoadContractsAsync();
        }

        private void NewTaxCard_Click(object s, RoutedEventArgs e)
        {
            var w = new PayrollTaxCardEditWindow();
            w.Owner = this;
            if (w.ShowDialog() == true) _ = LoadAllAsync();
        }

        private void EditTaxCard_Click(object s, RoutedEventArgs e)
        {
            if (gridTaxCards.SelectedItem is not PayrollTaxCard row)
            {
                MessageBox.Show("Odaberite poreznu karticu.");
                return;
            }
            var w = new PayrollTaxCardEditWindow(row);
            w.Owner = this;
            if (w.ShowDialog() == true) _ = LoadAllAsync();
        }

        private void TaxCards_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
            => EditTaxCard_Click(s, new RoutedEventArgs());

        private void OpenCalculator_Click(object s, RoutedEventArgs e)
        {
            var w = new PayrollCalculatorWindow { Owner = this };
            w.ShowDialog();
        }

        private void PreviewPost_Click(object s, RoutedEventArgs e)
        {
            if (gridCalcs.SelectedItem is not PayrollCalculation calc)
            {
                MessageBox.Show("Odaberite obračun.");
                return;
            }
            var w = new PayrollPostingPreviewWindow(calc) { Owner = this };
            // Reloads only when the dialog returned true and also reports that it actually posted.
            if (w.ShowDialog() == true && w.Posted)
            {
                _ = LoadAllAsync();
            }
        }

        private void EditCalculation_Click(object s, RoutedEventArgs e)
        {
            if (gridCalcs.SelectedItem is not PayrollCalculation row)
            {
                MessageBox.Show("Odaberite obračun.");
                return;
            }
            var w = new PayrollCalculationEditWindow(row.ID);
            w.Owner = this;
            w.ShowDialog();
            // Reloads after every close of the editor, since its result is not checked.
            _ = LoadAllAsync();
        }

        private void Calc_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
            => EditCalculation_Click(s, new RoutedEventArgs());


        // ================= Izvještaji i dokumentacija =================

        private PayrollCalculation? SelectedCalculation()
        {
            // Reads only the calculation grid; report-tab selections are handled in
            // CurrentReportDataAsync.
            if (gridCalcs.SelectedItem is PayrollCalculation c) return c;
            return null;
        }

        private async Task<(PayrollCalculation calc, List<PayrollCalculationItem> items, List<PayrollWorker> workers)> CurrentReportDataAsync()
        {
            // Precedence: the report-tab calculation, then the grid selection, then an exception.
            // Every caller catches it and shows its message in a box.
            var calc = rptCalc?.SelectedItem as PayrollCalculation ?? SelectedCalculation() ?? throw new InvalidOperationException("Odaberite obračun u vrhu taba Izvještaji.");
            var items = await _svc.GetCalculationItemsAsync(calc.ID);
            // Workers include inactive ones, so any RadnikID in the items can be matched.
            var workers = await _svc.GetWorkersAsync(true);
            return (calc, items, workers);
        }

        private async void ReportRecap_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                // Each report handler follows this pattern: gather the data, print, and show any
                // exception's message with the report's title.
                await PayrollReportsService.PrintRecapAsync(this, data.calc, data.items);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Izvještaji"); }
        }

        private async void ReportAllowances_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                await PayrollReportsService.PrintAllowancesAsync(this, data.calc, data.items);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Izvještaji"); }
        }

        private async void ReportDeductions_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                await PayrollReportsService.PrintDeductionsAsync(this, data.calc, data.items);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Izvještaji"); }
        }

        private async void ReportMunicipalities_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                // Municipality and bank reports also receive the worker list, which the item-only
                // reports do not get.
                await PayrollReportsService.PrintMunicipalitiesAsync(this, data.calc, data.items, data.workers);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Izvještaji"); }
        }

        private async void ReportBanks_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                await PayrollReportsService.PrintBanksAsync(this, data.calc, data.items, data.workers);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Izvještaji"); }
        }

        private string SelectedPayslipStyle()
        {
            var item = rptPayslipStyle?.SelectedItem as ComboBoxItem;
            // Uses the selected item's Tag when it is a non-blank string, otherwise "A". Tag "B"
            // gives "B"; no selection or an empty tag gives "A".
            return item?.Tag is string tag && !string.IsNullOrWhiteSpace(tag) ? tag : "A";
        }

        private async void ReportPayslip_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                // The worker must be selected on the report tab and must have an item in the
                // chosen calculation, otherwise the message explains which is missing.
                var worker = (rptWorker?.SelectedItem as PayrollWorker) ?? throw new InvalidOperationException("Odaberite radnika u vrhu taba Izvještaji.");
                var item = data.items.FirstOrDefault(a => a.RadnikID == worker.ID) ?? throw new InvalidOperationException("Radnik nije u odabranom obračunu.");
                await PayrollReportsService.PrintPayrollSlipAsync(this, data.calc, item, worker, SelectedPayslipStyle());
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Platna lista"); }
        }

        private async void ReportAllPayslips_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                var style = SelectedPayslipStyle();
                // Prints one slip per item in the order the items came back, awaiting each one. An
                // exception stops the loop, and slips already printed stay printed.
                foreach (var item in data.items)
                {
                    // FirstOrDefault means an item whose worker is not in the list passes null as
                    // the worker to the print call.
                    var worker = data.workers.FirstOrDefault(a => a.ID == item.RadnikID);
                    await PayrollReportsService.PrintPayrollSlipAsync(this, data.calc, item, worker, style);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Platne liste"); }
        }

        private async void ReportMip_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                await PayrollReportsService.PrintMIP1023Async(this, data.calc, data.items, data.workers);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MIP-1023"); }
        }

        private async void ExportMipXml_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                var xml = await PayrollReportsService.BuildMipXmlAsync(data.calc, data.items, data.workers);
                // The suggested name pads the month to two digits, so month 3 gives
                // MIP1023_<year>_03.xml.
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "XML (*.xml)|*.xml", FileName = $"MIP1023_{data.calc.Godina}_{data.calc.Mjesec:00}.xml" };
                if (dlg.ShowDialog(this) == true)
                {
                    // UTF8Encoding(false) writes UTF-8 without a byte-order mark. Cancelling the
                    // dialog writes nothing.
                    File.WriteAllText(dlg.FileName, xml, new System.Text.UTF8Encoding(false));
                    MessageBox.Show("MIP XML je sačuvan.", "MIP-1023");
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MIP XML"); }
        }

        private async Task<(int year, PayrollWorker worker, List<(PayrollCalculation calc, PayrollCalculationItem item)> items)> GetGipDataAsync()
        {
            // Year precedence: the report-tab calculation's year, then the firm's base year, then
            // the current year.
            var year = (rptCalc?.SelectedItem as PayrollCalculation)?.Godina ?? AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
            var worker = (rptWorker?.SelectedItem as PayrollWorker) ?? throw new InvalidOperationException("Odaberite radnika u vrhu taba Izvještaji.");
            var rows = new List<(PayrollCalculation, PayrollCalculationItem)>();
            // Loads every calculation, keeps those of the year, and makes one item query per
            // calculation. Only this worker's first item in each one is kept.
            foreach (var c in (await _svc.GetCalculationsAsync()).Where(x => x.Godina == year))
            {
                var items = await _svc.GetCalculationItemsAsync(c.ID);
                var item = items.FirstOrDefault(x => x.RadnikID == worker.ID);
                if (item != null) rows.Add((c, item));
            }
            // A worker with no item in any calculation of that year raises an error instead of
            // printing an empty form.
            if (rows.Count == 0) throw new InvalidOperationException($"Nema obračunskih podataka za {worker.ImePrezime} u {year}.");
            return (year, worker, rows);
        }

        private async void ReportGip_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // All-workers mode loops over every worker, inactive ones included, and fetches
                // the year's calculations and items again for each worker. Workers with no rows
                // are skipped silently, and return prevents the single-worker path from running
                // too.
                if (rptAllWorkers.IsChecked == true)
                {
                    // Unlike GetGipDataAsync, this fallback skips the firm's base year and goes
                    // straight to the current year.
                    var year = (rptCalc?.SelectedItem as PayrollCalculation)?.Godina ?? DateTime.Today.Year;
                    foreach (var worker in await _svc.GetWorkersAsync(true))
                    {
                        var rows = new List<(PayrollCalculation calc, PayrollCalculationItem item)>();
                        foreach (var c in (await _svc.GetCalculationsAsync()).Where(x => x.Godina == year))
                        {
                            var item = (await _svc.GetCalculationItemsAsync(c.ID)).FirstOrDefault(x => x.RadnikID == worker.ID);
                            if (item != null) rows.Add((c, item));
                        }
                        if (rows.Count > 0)
                            await PayrollReportsService.PrintGip1022Async(this, year, worker, rows);
                    }
                    return;
                }

                var data = await GetGipDataAsync();
                await PayrollReportsService.PrintGip1022Async(this, data.year, data.worker, data.items);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "GIP-1022"); }
        }

        private async void ExportGipXml_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await GetGipDataAsync();
                var xml = await PayrollReportsService.BuildGipXmlAsync(data.year, data.worker, data.items);
                // The suggested file name combines the year with the worker's JMBG.
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "XML (*.xml)|*.xml", FileName = $"GIP1022_{data.year}_{data.worker.JMBG}.xml" };
                if (dlg.ShowDialog(this) == true)
                {
                    File.WriteAllText(dlg.FileName, xml, new System.Text.UTF8Encoding(false));
                    MessageBox.Show("GIP XML je sačuvan.", "GIP-1022");
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "GIP XML"); }
        }

        private async void ReportMipSpec_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                await PayrollReportsService.PrintMipSpecificationAsync(this, data.calc, data.items);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Specifikacija MIP"); }
        }

        private async void ReportGipSpec_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var year = (rptCalc?.SelectedItem as PayrollCalculation)?.Godina ?? DateTime.Today.Year;
                var workers = await _svc.GetWorkersAsync(true);
                // Only the count of all workers, inactive ones included, is passed to the
                // specification.
                await PayrollReportsService.PrintGipSpecificationAsync(this, year, workers.Count);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Specifikacija GIP"); }
        }

        private async void ReportOlp_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var worker = (rptWorker?.SelectedItem as PayrollWorker) ?? throw new InvalidOperationException("Odaberite radnika.");
                var year = (rptCalc?.SelectedItem as PayrollCalculation)?.Godina ?? DateTime.Today.Year;
                var rows = new List<(PayrollCalculation calc, PayrollCalculationItem item)>();
                // Rows are ordered by month here; the GIP paths keep the order the service
                // returns.
                foreach (var c in (await _svc.GetCalculationsAsync()).Where(x => x.Godina == year).OrderBy(x => x.Mjesec))
                {
                    var item = (await _svc.GetCalculationItemsAsync(c.ID)).FirstOrDefault(x => x.RadnikID == worker.ID);
                    if (item != null) rows.Add((c, item));
                }
                if (rows.Count == 0)
                    throw new InvalidOperationException("Za odabranog radnika nema obračuna u izabranoj godini.");

                await PayrollReportsService.PrintOlp1021Async(this, year, worker, rows);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "OLP-1021"); }
        }

        private async void ReportPmip_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                if (rptAllWorkers.IsChecked == true)
                {
                    foreach (var item in data.items)
                    {
                        // First throws when an item's worker is missing. The catch shows that
                        // error, and forms already printed stay printed.
                        var worker = data.workers.First(x => x.ID == item.RadnikID);
                        await PayrollReportsService.PrintPmip1024Async(this, data.calc, item, worker);
                    }
                }
                else
                {
                    var worker = (rptWorker?.SelectedItem as PayrollWorker) ?? throw new InvalidOperationException("Odaberite radnika.");
                    var item = data.items.FirstOrDefault(x => x.RadnikID == worker.ID) ?? throw new InvalidOperationException("Radnik nije u odabranom obračunu.");
                    await PayrollReportsService.PrintPmip1024Async(this, data.calc, item, worker);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "PMIP-1024"); }
        }

        private async void ReportAnnual_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // The annual recap uses the firm's base year, or the current year, and ignores the
                // report-tab selection.
                var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
                var calcs = (await _svc.GetCalculationsAsync()).Where(x => x.Godina == year).OrderBy(x => x.Mjesec).ToList();
                var t = new DataTable();
                // Columns are added by name only, so each one is a string column.
                foreach (var c in new[] { "Period", "Status", "Bruto", "Dopr.R", "Porez", "Neto", "Naknade", "Obustave", "Za isplatu", "Trošak" }) t.Columns.Add(c);
                decimal bruto = 0, dopR = 0, porez = 0, neto = 0, naknade = 0, obustave = 0, za = 0, trosak = 0;
                foreach (var calc in calcs)
                {
                    var items = await _svc.GetCalculationItemsAsync(calc.ID);
                    var b = items.Sum(x => x.Bruto);
                    var d = items.Sum(x => x.DoprinosiRadnik);
                    var p = items.Sum(x => x.Porez);
                    var n = items.Sum(x => x.Neto);
                    var nak = items.Sum(x => x.NaknadeVanBruto);
                    var obu = items.Sum(x => x.ObustaveUkupno);
                    var isp = items.Sum(x => x.NetoZaIsplatu);
                    // Cost adds NaknadeVanBruto to UkupniTrosak, matching the calculation tab's
                    // total.
                    var tr = items.Sum(x => x.UkupniTrosak + x.NaknadeVanBruto);
                    t.Rows.Add(calc.Period, calc.Status, b, d, p, n, nak, obu, isp, tr);
                    // Running totals for the closing row. Two months with gross 1000 and 1200 give
                    // UKUPNO gross 2200.
                    bruto += b; dopR += d; porez += p; neto += n; naknade += nak; obustave += obu; za += isp; trosak += tr;
                }
                t.Rows.Add("UKUPNO", "", bruto, dopR, porez, neto, naknade, obustave, za, trosak);
                PrintService.PrintTable(this, $"Godišnja rekapitulacija plata {year}", t);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Godišnja rekapitulacija"); }
        }

        private async Task LoadVirmaniForSelectedAsync()
        {
            var c = SelectedCalculation();
            // With no calculation selected in the grid, the virman list is cleared instead of
            // queried.
            if (c == null) { gridVirmans.ItemsSource = null; return; }
            gridVirmans.ItemsSource = await _svc.GetVirmaniAsync(c.ID);
        }

        private async void GenerateVirmans_Click(object s, RoutedEventArgs e)
        {
            var c = SelectedCalculation();
            // Virmans follow the calculation grid's selection, not the report-tab selector.
            if (c == null) { MessageBox.Show("Odaberite obračun u tabu Obračun plata."); return; }
            if (MessageBox.Show("Generisati virmane za " + c.Period + "? Prethodni virmani tog obračuna biće zamijenjeni.", "Virmani", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The service's returned list is bound directly, with no separate reload.
            try { gridVirmans.ItemsSource = await _svc.GenerateVirmaniAsync(c.ID); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Virmani", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void MarkVirmanPaid_Click(object s, RoutedEventArgs e)
        {
            if (gridVirmans.SelectedItem is not PayrollVirman v) { MessageBox.Show("Odaberite virman."); return; }
            // Marks the virman paid, then re-reads the list of the grid-selected calculation so
            // the new status shows. MarkVirmanNew_Click does the reverse with false.
            await _svc.SetVirmanPaidAsync(v.ID, true);
            await LoadVirmaniForSelectedAsync();
        }

        private async void MarkVirmanNew_Click(object s, RoutedEventArgs e)
        {
            if (gridVirmans.SelectedItem is not PayrollVirman v) { MessageBox.Show("Odaberite virman."); return; }
            await _svc.SetVirmanPaidAsync(v.ID, false);
            await LoadVirmaniForSelectedAsync();
        }

        private async void PrintVirmans_Click(object s, RoutedEventArgs e)
        {
            var c = SelectedCalculation();
            if (c == null) { MessageBox.Show("Odaberite obračun."); return; }
            var rows = await _svc.GetVirmaniAsync(c.ID);
            var t = new DataTable();
            foreach (var col in new[] { "Tip", "Rb", "Platilac", "Račun platioca", "Primatelj", "Račun primatelja", "Svrha", "Iznos", "Datum", "Status" }) t.Columns.Add(col);
            foreach (var x in rows)
                t.Rows.Add(x.TipUplate, x.RedBr, x.Platilac, x.BrojRacunaPlatilac, x.Primatelj, x.BrojRacunaPrimatelj, x.SvrhaDoznake, x.Iznos, x.DatumUplate, x.Status);
            // The total row sums Iznos and leaves the other cells blank.
            t.Rows.Add("UKUPNO", "", "", "", "", "", "", rows.Sum(x => x.Iznos), "", "");
            PrintService.PrintTable(this, "Virmani plata " + c.Period, t);
        }

        private async void ControlReport_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var data = await CurrentReportDataAsync();
                // Virmans are fetched for the report-tab calculation, so the control report
                // compares them with that calculation's items.
                var virmans = await _svc.GetVirmaniAsync(data.calc.ID);
                await PayrollReportsService.PrintControlAsync(this, data.calc, data.items, virmans);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Kontrolni izvještaj"); }
        }

        private async void SavePayrollSettings_Click(object s, RoutedEventArgs e)
        {
            // Parsed with the current culture and accepted from 0 to 10 inclusive: 10 passes, 10.5
            // and negative values are rejected, as is non-numeric text.
            if (!decimal.TryParse(txtMinuliStopa.Text, out var stopa) || stopa < 0 || stopa > 10)
            {
                MessageBox.Show("Stopa minulog rada mora biti broj od 0 do 10 %.", "Plate");
                return;
            }

            await _svc.SavePayrollSettingsAsync(new PayrollSettings
            {
                MinuliRadStopaGodisnje = stopa,
                AutomatskiMinuliRad = chkAutoMinuliFirma.IsChecked == true
            });
            MessageBox.Show("Podešenje minulog rada je sačuvano.", "Plate");
        }

        private async void SaveTaxSettings_Click(object s, RoutedEventArgs e)
        {
            var jib = txtTaxJib.Text.Trim();
            // After trimming, exactly 13 characters, all digits: 12 digits or any letter is
            // rejected.
            if (jib.Length != 13 || !jib.All(char.IsDigit))
            {
                MessageBox.Show("JIB poslodavca mora imati tačno 13 cifara.", "MIP/GIP");
                return;
            }
            // The activity code is required, while the address may be left empty.
            if (string.IsNullOrWhiteSpace(txtTaxActivity.Text))
            {
                MessageBox.Show("Unesite šifru osnovne djelatnosti za MIP-1023.", "MIP/GIP");
                return;
            }
            await _svc.SaveTaxReportSettingsAsync(new PayrollTaxReportSettings
            {
                JIB = jib,
                Adresa = txtTaxAddress.Text.Trim(),
                SifraDjelatnosti = txtTaxActivity.Text.Trim()
            });
            MessageBox.Show("MIP/GIP podaci su sačuvani.", "Plate");
        }
    }
}
