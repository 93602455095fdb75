/*
 * Dialog that creates the next business year for a company by asking DatabaseInstallerService to
 * build a new database. Checkboxes choose whether master data and opening balances are carried
 * over. The window shows the old and new year, asks for confirmation and shows progress text while
 * the service runs. When it closes with true, the resulting company is available as CreatedFirma.
 */
using System;
using System.Windows;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class NewBusinessYearWindow : Window
    {
        private readonly Firma source;
        public Firma? CreatedFirma { get; private set; }

        public NewBusinessYearWindow(Firma source)
        {
            InitializeComponent();
            this.source = source;
            txtFirma.Text = source.Opis + "  •  " + source.Baza;
            txtStara.Text = source.BazaGodina.ToString();
            txtNova.Text = (source.BazaGodina + 1).ToString();
        }

        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            // For a BazaGodina of 2024 the new year is 2025, and the target database name is
            // BazaPrefix followed by 2025.
            int nextYear = source.BazaGodina + 1;
            string targetDb = source.BazaPrefix + nextYear;

            if (MessageBox.Show(
                $"Formirati novu poslovnu godinu {nextYear} za firmu '{source.Opis}'?\n\n" +
                $"Biće kreirana baza: {targetDb}\n\n" +
                "Operacija može potrajati. Nemojte zatvarati program dok traje prenos.",
                "Nova poslovna godina", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // Disabled during the run so that a second click cannot start another creation; it
                // is re-enabled only on failure so the user can retry.
                btnCreate.IsEnabled = false;
                progress.Visibility = Visibility.Visible;

                var options = new NewBusinessYearOptions
                {
                    CopyMasters = chkMasters.IsChecked ?? false,
                    OpeningStock = chkStock.IsChecked ?? false,
                    OpeningMaterial = chkMaterial.IsChecked ?? false,
                    OpeningFinance = chkFinance.IsChecked ?? false,
                    ChangeChartOfAccounts = chkChangeAccounts.IsChecked ?? false
                };

                // Progress<T> created here posts each message back to the UI thread, so
                // status.Text is written there even when the service reports from another thread.
                var progressReporter = new Progress<string>(s => status.Text = s);
                CreatedFirma = await new DatabaseInstallerService().CreateNextYearAsync(
                    AppSession.Config!, source, options, progressReporter);

                progress.Visibility = Visibility.Collapsed;
                status.Text = $"Nova poslovna godina {nextYear} je uspješno formirana ({CreatedFirma.Baza}).";
                MessageBox.Show(status.Text, "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                progress.Visibility = Visibility.Collapsed;
                status.Text = "GREŠKA: " + ex.Message;
                MessageBox.Show(ex.Message, "Nova poslovna godina — greška", MessageBoxButton.OK, MessageBoxImage.Error);
                btnCreate.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
