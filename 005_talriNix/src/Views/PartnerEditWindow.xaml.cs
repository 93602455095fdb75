/*
 * Edits one partner record in a dialog. When the window loads, it fetches the model and the
 * municipality list from PartnerEditService and copies the fields into the controls. Save checks
 * the digit counts of the PDV and JIB numbers and asks before saving a value that doesn't fit. It
 * then copies the controls back into the same model, saves it and closes the dialog with a true
 * result. Save does nothing until a load has succeeded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Invoices;

namespace talriNix.Views;

// Logika (load/save) je u PartnerEditService — ovdje samo binding UI-a.
public partial class PartnerEditWindow : Window
{
    private readonly PartnerEditService _svc = new();
    private readonly string _tip;
    private readonly int _sifra;
    private PartnerEditModel? _model;

    public PartnerEditWindow(string tip, int sifra)
    {
        InitializeComponent();
        // A blank type becomes "K"; otherwise only the first character after trimming is kept,
        // with its case unchanged, so " kupac " becomes "k".
        _tip = string.IsNullOrWhiteSpace(tip) ? "K" : tip.Trim()[..1];
        _sifra = sifra;
        // Loading waits for the Loaded event, so the controls exist before any data is written to
        // them.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _model = await _svc.LoadAsync(_tip, _sifra);
            cmbMunicipality.ItemsSource = await _svc.GetMunicipalitiesAsync();

            txtTitle.Text = $"UREDI KOMITENTA • {_model.Sifra} — {_model.Naz1}";
            txtCode.Text = _model.Sifra.ToString();
            txtType.Text = _model.Tip;
            txtMail.Text = _model.Mail;
            txtNaz1.Text = _model.Naz1;
            txtNaz2.Text = _model.Naz2;
            // PDV broj je u Naz3, a JIB u PdvBroj.
            txtPdv.Text = _model.Naz3;
            txtNaz4.Text = _model.Naz4;
            txtNaz5.Text = _model.Naz5;
            txtNaz6.Text = _model.Naz6;
            txtNaz7.Text = _model.Naz7;
            txtPosta.Text = _model.Posta;
            txtJib.Text = _model.PdvBroj;
            txtKonto.Text = _model.Konto;
            txtProtu.Text = _model.ProtuKonto;
            chkPdv.IsChecked = _model.PdvObveznik;
            // This is set after ItemsSource is assigned above, so the stored municipality code can
            // be matched to an item in the list.
            cmbMunicipality.SelectedValue = _model.SifOpst;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Komitent", MessageBoxButton.OK, MessageBoxImage.Error);
            // After a failed load, _model stays null and the window closes.
            Close();
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Guards against Save running before a load has succeeded.
        if (_model == null)
        {
            return;
        }

        try
        {
            // Oba broja se za provjeru normalizuju na cifre.
            string pdv = Digits(txtPdv.Text);   // Naz3 polje
            string jib = Digits(txtJib.Text);

            // The PDV warning appears only when the taxpayer box is checked; for example,
            // "123-456-789-012" has 12 digits and passes. Answering anything but Yes cancels the
            // save.
            if (chkPdv.IsChecked == true && pdv.Length != 12
                && MessageBox.Show("Komitent je označen kao PDV obveznik, a PDV broj nema 12 cifara. Snimiti ipak?",
                    "Provjera PDV broja", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            // An empty JIB or "0" skips this check. The check uses the digits only, but the raw
            // text is what gets saved below.
            if (jib.Length > 0 && jib.Length != 13 && jib != "0"
                && MessageBox.Show("JIB/ID nema 13 cifara. Snimiti ipak?",
                    "Provjera JIB-a", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            _model.Naz1 = txtNaz1.Text;
            _model.Naz2 = txtNaz2.Text;
            _model.Naz3 = txtPdv.Text;            // PDV broj -> Naz3
            _model.Naz4 = txtNaz4.Text;
            _model.Naz5 = txtNaz5.Text;
            _model.Naz6 = txtNaz6.Text;
            _model.Naz7 = txtNaz7.Text;
            _model.Posta = txtPosta.Text;
            _model.PdvBroj = txtJib.Text;         // JIB -> PdvBroj
            _model.Konto = txtKonto.Text;
            _model.ProtuKonto = txtProtu.Text;
            _model.PdvObveznik = chkPdv.IsChecked == true;
            // If the selected value is not an int, such as when nothing is selected, the code is
            // stored as 0.
            _model.SifOpst = cmbMunicipality.SelectedValue is int i ? i : 0;   // 0 = nije odabrana
            // If Validate throws, the fields above are already changed on _model, but nothing is
            // saved and the window stays open.
            _model.Mail = CustomerContact.Validate(txtMail.Text);

            await _svc.SaveAsync(_model);
            // Setting DialogResult closes the window and reports success to the code that opened
            // it.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Snimanje komitenta", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // "+ novi" pored općine — otvori MunicipalityEditWindow i refresh-uj listu.
    private async void NewMunicipality_Click(object sender, RoutedEventArgs e)
    {
        var w = new MunicipalityEditWindow { Owner = this };
        if (w.ShowDialog() != true)
        {
            return;
        }
        // Refresh dropdown + autoselect novu općinu.
        cmbMunicipality.ItemsSource = await _svc.GetMunicipalitiesAsync();
        // Selects the municipality the child window reports as saved, after the list has been
        // reloaded.
        cmbMunicipality.SelectedValue = w.SavedId;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Removes every character that is not 0-9, and treats null as an empty string.
    /// </summary>
    private static string Digits(string? s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "[^0-9]", "");
}
