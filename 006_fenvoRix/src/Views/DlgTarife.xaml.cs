/*
 * Lists tariffs and, when a repository is supplied, lets the user add or edit them through
 * DlgTarifaEdit, saving and reloading the list after each accepted edit. Without a repository the
 * list is read-only. In selection mode, a double-click or the select button returns the
 * highlighted tariff in OdabranaTarifa; otherwise a double-click opens the editor.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FinansWpf.Views
{
    public partial class DlgTarife : Window
    {
        /// <summary>
        /// busy blocks a second Uredi while one is awaiting the repository or showing the edit
        /// form, for example when F4 is pressed twice.
        /// </summary>
        private readonly FinansRepository? repo; private bool busy;
        public Tarifa? OdabranaTarifa { get; private set; }
        public DlgTarife(IEnumerable<Tarifa> tarife, FinansRepository? repo = null, bool odabir = false)
        {
            InitializeComponent();
            this.repo = repo;
            grid.ItemsSource = tarife;
            grid.SelectedIndex = 0;
            btnNova.IsEnabled = btnIzmijeni.IsEnabled = repo != null;
            btnOdaberi.Visibility = odabir ? Visibility.Visible : Visibility.Collapsed;
            // F4 opens the editor in both modes; Uredi returns at once when there is no
            // repository.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.F4) { e.Handled = true; Uredi(false); } };
            grid.MouseDoubleClick += (_, _) => { if (odabir) Potvrdi(); else Uredi(false); };
        }
        private void Nova_Click(object sender, RoutedEventArgs e) => Uredi(true);
        private void Izmijeni_Click(object sender, RoutedEventArgs e) => Uredi(false);
        private void Odaberi_Click(object sender, RoutedEventArgs e) => Potvrdi();
        private void Potvrdi()
        {
            if (grid.SelectedItem is not Tarifa t) return;
            OdabranaTarifa = t;
            DialogResult = true;
        }
        private async void Uredi(bool nova)
        {
            if (repo == null || busy) return;
            if (!nova && grid.SelectedItem is not Tarifa) { MessageBox.Show(this, "Označi tarifu."); return; }
            busy = true;
            try
            {
                // A new tariff gets its code from the repository before the form opens. An edit
                // passes the selected row, which the form only reads.
                var t = nova ? new Tarifa { SifTar = await repo.DajNovuSifruTarifeAsync() } : grid.SelectedItem as Tarifa;
                var dlg = new DlgTarifaEdit(repo, t!, nova) { Owner = this };
                // Cancelling the form returns without saving; the finally block still clears busy.
                if (dlg.ShowDialog() != true) return;
                await repo.SnimiTarifuAsync(dlg.Tarifa, nova);
                // The list is reloaded from the repository and the saved tariff is reselected by
                // code, so a new entry becomes the selection.
                var svi = await repo.DajTarifeAsync();
                grid.ItemsSource = svi;
                grid.SelectedItem = svi.FirstOrDefault(x => x.SifTar == dlg.Tarifa.SifTar);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Tarife"); }
            finally { busy = false; }
        }
    }
}
