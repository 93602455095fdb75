/*
 * Shows a document history list in a grid and returns the row the user picks. A row is only
 * accepted when its MozeOtvoriti is true, whether chosen by the open button or by a double-click.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FinansWpf.Models;

namespace FinansWpf.Views
{
    public partial class DlgIstorijaDokumenta : Window
    {
        public DokumentIstorijaRed? OdabraniDokument { get; private set; }

        public DlgIstorijaDokumenta(string naslov, IEnumerable<DokumentIstorijaRed> redovi)
        {
            InitializeComponent();
            txtNaslov.Text = naslov;
            grid.ItemsSource = redovi;
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The open button stays disabled when nothing is selected or when the selected row
            // cannot be opened.
            btnOtvori.IsEnabled = grid.SelectedItem is DokumentIstorijaRed d && d.MozeOtvoriti;
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (grid.SelectedItem is DokumentIstorijaRed d && d.MozeOtvoriti) Prihvati(d);
        }

        private void Otvori_Click(object sender, RoutedEventArgs e)
        {
            if (grid.SelectedItem is DokumentIstorijaRed d && d.MozeOtvoriti) Prihvati(d);
        }

        private void Prihvati(DokumentIstorijaRed red)
        {
            OdabraniDokument = red;
            // Setting DialogResult closes the modal dialog, so OdabraniDokument is assigned first
            // for the caller to read afterwards.
            DialogResult = true;
        }
    }
}
