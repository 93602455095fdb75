/*
 * Edits the fiscal register settings in a dialog. On Loaded, the controls are filled from
 * FiscalRegistrySettings.Load; Save validates the VAT rate, builds a whole new settings object
 * from every field, saves it and sets DialogResult to close the dialog. A separate button opens
 * the payment-mapping window for the currently selected company database.
 */
using System.Windows;
using System.Windows.Controls;
using System.Data.Common;
using System.Globalization;
using System.IO.Ports;
using talriNix.Services;

namespace talriNix.Views;


public partial class FiscalSettingsWindow : Window
{
    public FiscalSettingsWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadSettings();
    }

    private void PaymentMappings_Click(object sender, RoutedEventArgs e)
    {
        // The mapping window needs a company, because its database name drives the connection
        // string.
        if (AppSession.Firma is null)
        {
            MessageBox.Show("Prvo odaberite poslovnu bazu.");
            return;
        }

        var connection = talriNix.Data.DbConnectionFactory.Build(
            AppSession.Config,
            AppSession.Firma.Baza);
        // The connection string is built once, and the window gets a factory so it can open a new
        // SqlConnection each time it needs one.
        var window = new talriNix.Shared.Fiscal.FiscalPaymentMappingWindow(
            () => new Microsoft.Data.SqlClient.SqlConnection(connection))
        {
            Owner = this,
            Title = "Fiskalni načini plaćanja — " + AppSession.Firma.Opis
        };
        window.ShowDialog();
    }

    private void LoadSettings()
    {
        var settings = FiscalRegistrySettings.Load();
        // The stored system is matched case-insensitively; if nothing matches, the first entry is
        // selected.
        foreach (ComboBoxItem item in cmbSystem.Items)
            if (string.Equals(item.Content?.ToString(), settings.System,
                StringComparison.OrdinalIgnoreCase)) { cmbSystem.SelectedItem = item; break; }
        if (cmbSystem.SelectedIndex < 0) cmbSystem.SelectedIndex = 0;
        chkVat.IsChecked = settings.IsVatPayer;
        // "0.##" drops trailing zeros: 17 shows as "17", and 17.5 shows as "17.5".
        txtVat.Text = settings.DefaultVatRate.ToString("0.##", CultureInfo.InvariantCulture);
        txtTringUrl.Text = settings.TringUrl;
        txtTringOperator.Text = settings.TringOperator;
        txtTringPassword.Password = settings.TringPassword;
        txtCom.Text = settings.ComPort;
        // An empty folder falls back to C:\temp, the same default that Save applies.
        txtFolder.Text = string.IsNullOrWhiteSpace(settings.Folder) ? @"C:\temp" : settings.Folder;
        chkConfigTxt.IsChecked = settings.ConfigTxtOutput;
        txtOfsHost.Text = settings.OfsHost;
        txtOfsPort.Text = settings.OfsPort;
        txtOfsKey.Password = settings.OfsApiKey;
        txtOfsFull.Text = settings.OfsFullLabel;
        txtOfsExempt.Text = settings.OfsExemptLabel;
        txtOfsNonVat.Text = settings.OfsNonVatLabel;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // "17,5" becomes 17.5; any rate outside 0 to 100 inclusive is rejected before anything is
        // saved.
        if (!decimal.TryParse(txtVat.Text.Replace(',', '.'), NumberStyles.Any,
            CultureInfo.InvariantCulture, out var vat) || vat < 0 || vat > 100)
        {
            MessageBox.Show("PDV stopa nije ispravna.");
            return;
        }
        var settings = new FiscalRegistrySettings
        {
            System = (cmbSystem.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "NEMA",
            IsVatPayer = chkVat.IsChecked == true,
            DefaultVatRate = vat,
            TringUrl = txtTringUrl.Text.Trim(),
            TringOperator = txtTringOperator.Text.Trim(),
            TringPassword = txtTringPassword.Password,
            ComPort = txtCom.Text.Trim(),
            Folder = string.IsNullOrWhiteSpace(txtFolder.Text) ? @"C:\temp" : txtFolder.Text.Trim(),
            ConfigTxtOutput = chkConfigTxt.IsChecked == true,
            OfsHost = txtOfsHost.Text.Trim(),
            OfsPort = txtOfsPort.Text.Trim(),
            OfsApiKey = txtOfsKey.Password,
            OfsFullLabel = txtOfsFull.Text.Trim(),
            OfsExemptLabel = txtOfsExempt.Text.Trim(),
            OfsNonVatLabel = txtOfsNonVat.Text.Trim()
        };
        settings.Save();
        // Setting DialogResult closes the dialog opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false, and nothing is saved.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
