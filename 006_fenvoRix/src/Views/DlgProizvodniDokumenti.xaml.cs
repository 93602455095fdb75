using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FinansWpf.Models;

namespace FinansWpf.Views
{
    /// <summary>
    /// DlgProizvodniDokumenti — dijaloški izbor jednog PROIZVODNOG DOKUMENTA (RN / PPP / FZPP / FZP /
    /// PRRN / PRFZPP) za Ulaznicu.
    /// </summary>
    public partial class DlgProizvodniDokumenti : Window
    {
        /// <summary>Odabrani proizvodni dokument (null ako je dijalog zatvoren bez odabira).</summary>
        public ProizvodniDokumentInfo Odabrani { get; private set; }

        /// <param name="lista">Lista proizvodnih dokumenata.</param>
        /// <param name="izvor">Opis izvora iz kojeg se biraju dokumenti, ispisan u zaglavlju.</param>
        public DlgProizvodniDokumenti(IEnumerable<ProizvodniDokumentInfo> lista, string izvor)
        {
            InitializeComponent();
            txtIzvor.Text = izvor;

            // Materialised once, so the count check and the grid share one list.
            var l = lista.ToList();
            grid.ItemsSource = l;
            // The first row is preselected so Enter or Preuzmi works without a click. An empty
            // list leaves nothing selected.
            if (l.Count > 0) grid.SelectedIndex = 0;

            Loaded += (_, __) => grid.Focus();
        }
        /// <summary>
        /// Dupli klik reda ili Enter preuzima odabrani proizvodni dokument i zatvara ovaj dijalog - bez dodatnog klika na Preuzmi.
        /// </summary>
        private void Prihvati()
        {
            // Without a selected row the dialog stays open and Odabrani stays null.
            if (grid.SelectedItem is ProizvodniDokumentInfo p)
            {
                Odabrani = p;
                DialogResult = true;
            }
        }

        private void Preuzmi_Click(object sender, RoutedEventArgs e) => Prihvati();

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Prihvati();

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so the DataGrid does not move to the next row on Enter.
                e.Handled = true;
                Prihvati();
            }
        }
    }
}
