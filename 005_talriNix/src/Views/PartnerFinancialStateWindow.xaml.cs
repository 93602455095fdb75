/*
 * Shows one partner's debit, credit and balance, which FinancialReportService loads when the
 * window opens. If the load fails, it shows the error and closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class PartnerFinancialStateWindow : Window
    {
        private readonly FinancialReportService _service = new();
        private readonly string _type;
        private readonly int _id;
        private readonly string _name;

        public PartnerFinancialStateWindow(string type, int id, string name)
        {
            _type = type;
            _id = id;
            _name = name;

            InitializeComponent();
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                // Type and id are joined with no separator, so "K" and 12 become "K12 - name".
                txtPartner.Text = $"{_type}{_id} - {_name}";
                var (duguje, potrazuje, saldo) = await _service.LoadFinancialStateAsync(_type, _id);
                txtDuguje.Text = $"{duguje:N2} KM";
                txtPotrazuje.Text = $"{potrazuje:N2} KM";
                txtSaldo.Text = $"{saldo:N2} KM";
                // Pozitivan saldo crveno, ostalo zeleno.
                txtSaldo.Foreground = saldo > 0.005 ? System.Windows.Media.Brushes.Firebrick
                                    : System.Windows.Media.Brushes.SeaGreen;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Close();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
