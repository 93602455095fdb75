/*
 * Maintains the list of dependent-cost types. The grid is filled from the repository once the
 * window has loaded. Selecting a row copies it into the edit fields and remembers its code. Saving
 * sends that code (null for a new entry) with the two fields to the repository, then reloads the
 * grid and reselects the saved row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views
{
    public partial class DlgSifrarnikTroskova : Window
    {
        private readonly FinansRepository _repo;
        /// <summary>
        /// Code of the row being edited. Null means the next save creates a new entry, and the
        /// repository returns the new code.
        /// </summary>
        private int? _sifra;

        public DlgSifrarnikTroskova(FinansRepository repo)
        {
            InitializeComponent();
            _repo = repo;
            Loaded += async (_, _) => await Ucitaj();
        }

        private async System.Threading.Tasks.Task Ucitaj()
        {
            // A failed load shows the message and leaves ItemsSource as it was.
            try { grid.ItemsSource = await _repo.DajVrsteZavisnihTroskovaAsync(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Šifrarnik troškova"); }
        }

        private void Izbor_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection, as Novi_Click does, lands here with no item, so the fields
            // and _sifra are left untouched.
            if (grid.SelectedItem is not ZavisniTrosakVrsta x)
                return;
            _sifra = x.Sifra;
            txtOpis.Text = x.Opis;
            txtKonto.Text = x.Konto;
            txtRezim.Text = "Izmjena troška " + x.Sifra;
        }

        private void Novi_Click(object sender, RoutedEventArgs e)
        {
            grid.SelectedItem = null;
            _sifra = null;
            txtOpis.Clear();
            txtKonto.Clear();
            txtRezim.Text = "Novi trošak — šifra se dodjeljuje automatski";
            txtOpis.Focus();
        }

        private void Konto_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DlgTraziKonto(_repo) { Owner = this };
            if (dlg.ShowDialog() == true)
                txtKonto.Text = dlg.OdabraniKonto;
        }

        private async void Snimi_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole round trip so a second click cannot start a
            // parallel save. The finally block re-enables it even when the save fails.
            btnSnimi.IsEnabled = false;
            try
            {
                var sifra = await _repo.SnimiVrstuZavisnogTroskaAsync(_sifra, txtOpis.Text, txtKonto.Text);
                await Ucitaj();
                // Reselects the row by the returned code. Setting SelectedItem raises
                // Izbor_Changed, so a just-created entry's code lands in _sifra and the next save
                // becomes an update.
                grid.SelectedItem = ((System.Collections.Generic.IEnumerable<ZavisniTrosakVrsta>)grid.ItemsSource)
                    .FirstOrDefault(x => x.Sifra == sifra);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Šifrarnik troškova"); }
            finally { btnSnimi.IsEnabled = true; }
        }
    }
}
