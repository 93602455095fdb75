using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FinansWpf.Models;

namespace FinansWpf.Views
{
    /// <summary>
    /// DlgPredracuniKomitenta — dijaloški izbor jedne od PR (predračunskih) tabela za komitenta.
    ///
    /// Upotreba:
    ///   var dlg = new DlgPredracuniKomitenta(predracunLista, komitent);
    ///   if (dlg.ShowDialog() == true)  =&gt;  dlg.OdabraniPredracun (PredracunInfo)
    /// </summary>
    public partial class DlgPredracuniKomitenta : Window
    {
        /// <summary>Odabrana PR tabela za štampanje (null ako je dijalog zatvoren bez odabira).</summary>
        public PredracunInfo OdabraniPredracun { get; private set; }

        /// <param name="pred">Lista predračunskih PR tabela (PredracunInfo) za komitenta.</param>
        /// <param name="komitent">Tekstualno polje komitenta ispisano u podnaslovu.</param>
        public DlgPredracuniKomitenta(IEnumerable<PredracunInfo> pred, string komitent, string naslov = null, string uputa = null)
        {
            InitializeComponent();

            txtKomitent.Text = komitent;
            // A null or blank title or hint keeps the text set in the XAML.
            if (!string.IsNullOrWhiteSpace(naslov)) txtNaslov.Text = naslov;
            if (!string.IsNullOrWhiteSpace(uputa)) txtUputa.Text = uputa;

            // Materialised once, so the count check and the grid work on the same snapshot of the
            // sequence.
            var lista = pred.ToList();
            gridPredracuni.ItemsSource = lista;

            // Preselektuj prvi red - operater odmah može koristiti Enter / Preuzmi bez klika.
            if (lista.Count > 0) gridPredracuni.SelectedIndex = 0;

            // Fokus u tabelu radi odmah moguće navigacije strelicama i Enter-a.
            Loaded += (_, __) => gridPredracuni.Focus();
        }

        /// <summary>
        /// Dupli klik reda ili Enter na redu odabire PR tabelu i zatvara dijalog - bez dodatnog klika na dugme "Preuzmi".
        /// </summary>
        private void Prihvati()
        {
            // With no selected row, for example when the list is empty, the dialog stays open and
            // OdabraniPredracun stays null.
            if (gridPredracuni.SelectedItem is not PredracunInfo p) return;
            OdabraniPredracun = p;
            // Assigned before DialogResult, which closes the dialog, so the caller can read the
            // selection once ShowDialog returns true.
            DialogResult = true;
        }

        private void Preuzmi_Click(object sender, RoutedEventArgs e) => Prihvati();

        private void GridPredracuni_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Prihvati();

        private void GridPredracuni_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;   // DataGrid na Enter inače pomjera red - zato obrada mora biti eksplicitna.
                Prihvati();
            }
        }
    }
}
