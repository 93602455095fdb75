/*
 * Startup dialog where the user picks a trade kind (M or V), a document type and an object before
 * work begins. It reads connection settings through RegistrySettings, shows them, and loads both
 * lists through StartupRepository for the chosen trade kind. Each accepted choice is written under
 * a per-user registry key and restored on the next opening, falling back to the first item. On
 * acceptance the chosen values are exposed through the public properties and the dialog closes
 * with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Views
{
    public partial class DlgTipDokumenta : Window
    {
        private readonly RegistrySettings _reg;
        private readonly StartupRepository _repo;
        /// <summary>
        /// Stays false until the saved trade kind has been applied, so the Checked events raised
        /// while restoring the radio buttons do not start an extra load.
        /// </summary>
        private bool _loaded;
        private const string LastKey = "Software\\Ixlevik\\FinansWpf";

        public int SifObj { get; private set; }
        public string TipObj { get; private set; } = "V";
        public int TipDok { get; private set; }
        public string OpisTipa { get; private set; } = "";
        public string NazivObjekta { get; private set; } = "";

        public DlgTipDokumenta()
        {
            InitializeComponent();
            _reg = RegistrySettings.Load();
            _repo = new StartupRepository(_reg.MainConnectionString, _reg.SettingsConnectionString);
            txtConnection.Text = $"Server: {_reg.Server}    Baza: {_reg.Database}    Settings: {_reg.SettingsDatabase}";
            // The order matters: restore the radio buttons first, then let Promet_Checked reload,
            // then load both lists with the saved selections.
            Loaded += async (_, _) =>
            {
                UcitajZadnjiPromet();
                _loaded = true;
                await PuniAsync(vratiZadnji: true);
            };
        }

        /// <summary>
        /// Anything other than a checked MP button counts as V.
        /// </summary>
        private string Promet => rbMP.IsChecked == true ? "M" : "V";

        /// <summary>
        /// Chooses which set of document types is read: ROBNOMP for M, ROBNOVP for V.
        /// </summary>
        private string SettingsTip => Promet == "M"
            ? "ROBNOMP"
            : "ROBNOVP";

        private async System.Threading.Tasks.Task PuniAsync(bool vratiZadnji = false)
        {
            try
            {
                // The whole window is disabled while loading so nothing can be accepted against
                // half-filled lists. The finally block re-enables it after an error too.
                IsEnabled = false;
                cmbTip.ItemsSource = await _repo.DajTipoveDokumenataAsync(SettingsTip);
                gridObjekti.ItemsSource = await _repo.DajObjekteAsync(Promet);

                // A value of -1 means nothing is restored; a trade-kind change calls this without
                // vratiZadnji, so both lists fall back to their first item. If a saved type 3 is
                // missing from the list, SelectedItem stays null and the next check picks index 0.
                int zadnjiTipDok = vratiZadnji ? CitajInt("ZadnjiTipDok", -1) : -1;
                int zadnjiObj = vratiZadnji ? CitajInt("ZadnjiSifObj", -1) : -1;
                if (zadnjiTipDok >= 0)
                    cmbTip.SelectedItem = System.Linq.Enumerable.Cast<TipDokumenta>(cmbTip.Items)
                        .FirstOrDefault(x => x.TipDoku == zadnjiTipDok);
                if (cmbTip.SelectedIndex < 0 && cmbTip.Items.Count > 0) cmbTip.SelectedIndex = 0;
                if (zadnjiObj >= 0)
                    gridObjekti.SelectedItem = System.Linq.Enumerable.Cast<Objekat>(gridObjekti.Items)
                        .FirstOrDefault(x => x.Sifra == zadnjiObj);
                if (gridObjekti.SelectedIndex < 0 && gridObjekti.Items.Count > 0) gridObjekti.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Konekcija / učitavanje", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private async void Promet_Checked(object sender, RoutedEventArgs e)
        {
            if (_loaded) await PuniAsync();
        }

        private void GridObjekti_DoubleClick(object sender, MouseButtonEventArgs e) => Prihvati();
        private void Ok_Click(object sender, RoutedEventArgs e) => Prihvati();
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void UcitajZadnjiPromet()
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(LastKey);
                // A missing value reads as V, and any stored value other than M selects the VP
                // button.
                var val = Convert.ToString(key?.GetValue("ZadnjiTipObj", "V")) ?? "V";
                rbMP.IsChecked = val == "M";
                rbVP.IsChecked = val != "M";
            }
            catch { }
        }

        /// <summary>
        /// Returns the default when the value is missing or cannot be converted to int.
        /// CreateSubKey creates the key on first use.
        /// </summary>
        private static int CitajInt(string naziv, int podrazumijevano)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(LastKey);
                return Convert.ToInt32(key?.GetValue(naziv, podrazumijevano));
            }
            catch { return podrazumijevano; }
        }

        private void SnimiZadnjiOdabir()
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(LastKey);
                key?.SetValue("ZadnjiTipObj", TipObj);
                // The codes are stored as DWORD values so CitajInt reads them back as numbers.
                key?.SetValue("ZadnjiSifObj", SifObj, RegistryValueKind.DWord);
                key?.SetValue("ZadnjiTipDok", TipDok, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Both a document type and an object must be selected. The properties are set and written
        /// to the registry before the true result is returned, and a failed registry write is
        /// swallowed, so the dialog still accepts.
        /// </summary>
        private void Prihvati()
        {
            if (cmbTip.SelectedItem is not TipDokumenta tip)
            {
                MessageBox.Show("Odaberi vrstu dokumenta.");
                return;
            }

            if (gridObjekti.SelectedItem is not Objekat obj)
            {
                MessageBox.Show("Odaberi objekat/skladište.");
                return;
            }

            TipObj = Promet;
            SifObj = obj.Sifra;
            TipDok = tip.TipDoku;
            OpisTipa = tip.Opis;
            NazivObjekta = obj.Naziv;

            SnimiZadnjiOdabir();
            DialogResult = true;
            Close();
        }
    }
}
