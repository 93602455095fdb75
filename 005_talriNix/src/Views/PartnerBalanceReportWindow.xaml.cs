/*
 * Shows, for one object, a balance of cashbox partners, or a list of payments and installments
 * when installments is true, using FinancialReportService. The user picks a partner type code and
 * one of four view modes, loads the result into the grid, and can print the last loaded table.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class PartnerBalanceReportWindow : Window
    {
        private readonly FinancialReportService _service = new();
        private readonly string _objectType; private readonly int _objectId;
        private readonly bool _installments;
        /// <summary>
        /// Last loaded result, kept so that Print uses the same table the grid shows; it is null
        /// until the first successful load.
        /// </summary>
        private DataTable? _data;
        public PartnerBalanceReportWindow(string objectType, int objectId, bool installments)
        {
            _objectType = objectType; _objectId = objectId; _installments = installments;
            InitializeComponent();
            txtTitle.Text = installments ? "Pregled uplata / rata" : "Bilans blagajničkih komitenata";
            txtContext.Text = AppSession.Firma?.Opis + " • baza " + AppSession.Firma?.Baza;
            cmbPartnerType.ItemsSource = new[] { "U", "N", "V", "M", "S" }; cmbPartnerType.SelectedIndex = 0;
            cmbView.ItemsSource = new[] { new ViewOpt { Id = 1, Name = "Svi komitenti za dati tip analitike" }, new ViewOpt { Id = 2, Name = "Komitenti sa prometom za dati tip analitike" }, new ViewOpt { Id = 3, Name = "Komitenti sa prometom bez obzira na tip analitike" }, new ViewOpt { Id = 4, Name = "Svi komitenti bez obzira na promet i tip analitike" } };
            cmbView.SelectedIndex = 0;
        }
        private async void Load_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Falls back to type "U" and view 1, the first entry of each list, when nothing
                // usable is selected.
                var type = cmbPartnerType.SelectedItem?.ToString() ?? "U"; var view = cmbView.SelectedValue is int v ? v : 1;
                _data = await _service.LoadPartnerBalanceAsync(_objectType, _objectId, type, view, _installments);
                grid.ItemsSource = _data.DefaultView; status.Text = $"Redova: {_data.Rows.Count}";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Printing needs at least one loaded row.
            if (_data == null || _data.Rows.Count == 0) { MessageBox.Show("Prvo prikažite podatke."); return; }
            // The selected type code and the view text are passed to the printer together with the
            // table.
            PrintService.PrintTable(this, txtTitle.Text, _data, new[] { cmbPartnerType.SelectedItem?.ToString() ?? "", cmbView.Text });
        }
        private sealed class ViewOpt { public int Id { get; init; } public string Name { get; init; } = ""; }
    }
}
