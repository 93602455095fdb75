/*
 * A WPF dialog that edits the fiscal settings of one object, identified by a type string and a
 * numeric code. After the window loads, the stored settings are fetched from the repository and
 * copied into the controls. Only the group of fields for the selected system stays visible. Save
 * and Test both rebuild a settings object from the current controls. Save writes it through the
 * repository and closes the dialog, while Test hands the unsaved values to a new service instance.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Views
{
    public partial class DlgFiskalnaPodesenja : Window
    {
        /// <summary>
        /// Passed unchanged to the repository and to every service created by Test.
        /// </summary>
        private readonly string _cs;
        private readonly string _tipObj;
        private readonly int _sifObj;
        private readonly string _objNaziv;
        private readonly FiskalizacijaRepository _repo;
        /// <summary>
        /// Starts as an empty instance so the field is never null before loading finishes. It is
        /// replaced when loading and when saving.
        /// </summary>
        private FiskalnaPostavka _p = new();

        public DlgFiskalnaPodesenja(string cs, string tipObj, int sifObj, string objNaziv)
        {
            InitializeComponent();
            _cs = cs; _tipObj = tipObj; _sifObj = sifObj; _objNaziv = objNaziv;
            _repo = new FiskalizacijaRepository(cs);
            txtNaslov.Text = $"Fiskalizacija — {tipObj}{sifObj} {objNaziv}";
            // Loading waits for the Loaded event. Any exception is shown in a message box so it
            // does not escape the async lambda.
            Loaded += async (_, __) =>
            {
                try { await UcitajAsync(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
        }

        private async System.Threading.Tasks.Task UcitajAsync()
        {
            _p = await _repo.DajPostavkuAsync(_tipObj, _sifObj);
            Select(cmbSistem, _p.Sistem);
            chkAutomatski.IsChecked = _p.Automatski;
            chkPdv.IsChecked = _p.PdvObveznik;
            txtJib.Text = _p.FirmaJib;

            txtTringUrl.Text = _p.TringUrl;
            txtTringOperator.Text = _p.TringOperator;
            txtTringLozinka.Password = _p.TringLozinka;

            // An empty or whitespace mode falls back to the item tagged COM.
            Select(cmbConfigNacin, string.IsNullOrWhiteSpace(_p.ConfigNacin) ? "COM" : _p.ConfigNacin);
            txtConfigCom.Text = _p.ConfigComPort;
            txtConfigFolder.Text = _p.ConfigFolder;
            txtConfigPuna.Text = _p.ConfigGrupaPuna;
            txtConfigOslob.Text = _p.ConfigGrupaOslobodjeno;
            txtConfigNije.Text = _p.ConfigGrupaNijeObveznik;

            txtOfsHost.Text = _p.OfsHost;
            txtOfsPort.Text = _p.OfsPort;
            txtOfsKey.Password = _p.OfsApiKljuc;
            txtOfsPuna.Text = _p.OfsLabelaPuna;
            txtOfsOslob.Text = _p.OfsLabelaOslobodjeno;
            txtOfsNije.Text = _p.OfsLabelaNijeObveznik;
            Prikazi();
        }

        /// <summary>
        /// Compares each item's Tag with the given value, ignoring case, so "tring" selects the
        /// item tagged TRING. If nothing matches, including a null value, the first item is
        /// selected.
        /// </summary>
        private static void Select(ComboBox c, string tag)
        {
            foreach (var b in c.Items.OfType<ComboBoxItem>())
                if (string.Equals(Convert.ToString(b.Tag), tag, StringComparison.OrdinalIgnoreCase))
                { c.SelectedItem = b; return; }
            c.SelectedIndex = 0;
        }

        /// <summary>
        /// Yields NEMA when nothing is selected or the tag is null. Prikazi compares the result
        /// case-sensitively.
        /// </summary>
        private string Sistem => cmbSistem.SelectedItem is ComboBoxItem s ? (Convert.ToString(s.Tag) ?? "NEMA") : "NEMA";
        private void Sistem_Changed(object sender, SelectionChangedEventArgs e) => Prikazi();
        private void Prikazi()
        {
            // Returns early while grpTring is still null, which happens if the selection event
            // fires during InitializeComponent.
            if (grpTring == null) return;
            // TRING, CONFIG and ESET_RS each show their own group. Any other value, such as NEMA,
            // hides all three.
            grpTring.Visibility = (Sistem == "TRING") ? Visibility.Visible : Visibility.Collapsed;
            grpConfig.Visibility = (Sistem == "CONFIG") ? Visibility.Visible : Visibility.Collapsed;
            grpEset.Visibility = (Sistem == "ESET_RS") ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a new object from the controls each time. Text fields are trimmed, but the two
        /// password boxes are taken exactly as typed.
        /// </summary>
        private FiskalnaPostavka Procitaj()
        {
            return new FiskalnaPostavka
            {
                TipObj = _tipObj, SifObj = _sifObj, Sistem = Sistem,
                Automatski = chkAutomatski.IsChecked ?? false,
                PdvObveznik = chkPdv.IsChecked ?? false,
                FirmaJib = txtJib.Text.Trim(),
                TringUrl = txtTringUrl.Text.Trim(),
                TringOperator = txtTringOperator.Text.Trim(),
                TringLozinka = txtTringLozinka.Password,
                ConfigNacin = cmbConfigNacin.SelectedItem is ComboBoxItem n ? (Convert.ToString(n.Tag) ?? "COM") : "COM",
                ConfigComPort = txtConfigCom.Text.Trim(),
                ConfigFolder = txtConfigFolder.Text.Trim(),
                ConfigGrupaPuna = txtConfigPuna.Text.Trim(),
                ConfigGrupaOslobodjeno = txtConfigOslob.Text.Trim(),
                ConfigGrupaNijeObveznik = txtConfigNije.Text.Trim(),
                OfsHost = txtOfsHost.Text.Trim(),
                OfsPort = txtOfsPort.Text.Trim(),
                OfsApiKljuc = txtOfsKey.Password,
                OfsLabelaPuna = txtOfsPuna.Text.Trim(),
                OfsLabelaOslobodjeno = txtOfsOslob.Text.Trim(),
                OfsLabelaNijeObveznik = txtOfsNije.Text.Trim()
            };
        }

        private async void Snimi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // _p takes the form values before saving, so it holds them even if the save
                // throws.
                _p = Procitaj();
                await _repo.SnimiPostavkuAsync(_p);
                txtStatus.Text = "Podešenja su snimljena u SQL bazi.";
                // Setting DialogResult closes a window opened with ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tests the values currently on screen without saving them or changing _p.
                var p = Procitaj();
                txtStatus.Text = "Testiram...";
                var res = await new FiskalizacijaService(_cs).TestVezeAsync(p);
                txtStatus.Text = res;
                MessageBox.Show(res, "Test fiskalne veze", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A failed test is reported both in the status line and in a warning box.
                txtStatus.Text = ex.Message;
                MessageBox.Show(ex.Message, "Test fiskalne veze", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
