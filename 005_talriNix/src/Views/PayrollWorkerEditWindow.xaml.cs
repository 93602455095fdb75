/*
 * Edits one payroll worker in a WPF dialog: an existing record, or a fresh one when null is
 * passed. On load, the form is filled from the worker and, for a saved worker, from the contract
 * current on today's date; a new worker gets default values instead. Save copies every field back
 * into the same worker object, builds an open-ended contract from the pay fields, and hands both
 * to the payroll service in one call. The dialog returns a true result only when that call
 * succeeds; an exception is shown in a message box and the window stays open.
 */
using talriNix.Models;
using talriNix.Services;
using System.Windows;
using System.Windows.Controls;

namespace talriNix.Views;

public partial class PayrollWorkerEditWindow : Window
{
    private readonly PayrollService _svc = new();
    /// <summary>
    /// Save writes into this same instance, so a caller that passed a worker sees the edited values
    /// even when saving throws.
    /// </summary>
    private readonly PayrollWorker _w;

    public PayrollWorkerEditWindow(PayrollWorker? w)
    {
        InitializeComponent();
        _w = w ?? new PayrollWorker();
        // Filling waits for Loaded because it awaits the service, which the constructor cannot do.
        Loaded += LoadedAsync;
    }

    private async void LoadedAsync(object sender, RoutedEventArgs e)
    {
        // An ID above zero marks a stored worker; zero or less takes the defaults branch.
        if (_w.ID > 0)
        {
            ime.Text = _w.Ime; prezime.Text = _w.Prezime; jmbg.Text = _w.JMBG;
            datumZap.SelectedDate = _w.DatumZaposlenja;
            djevojacko.Text = _w.DjevojackoPrezime;
            datumRodj.SelectedDate = _w.DatumRodjenja;
            Select(spol, _w.Spol);
            email.Text = _w.Email; adresa.Text = _w.Adresa; grad.Text = _w.Grad;
            opcina.Text = _w.Opcina; sifraOpcine.Text = _w.SifraOpcine;
            postanski.Text = _w.PostanskiBroj; kanton.Text = _w.Kanton;
            kontaktAdresa.Text = _w.KontaktAdresa;
            strucnaSprema.Text = _w.StrucnaSprema;
            banka.Text = _w.Banka; racun.Text = _w.BrojRacuna;
            osnovaOsig.Text = _w.OsnovaOsiguranja;
            osnovDopr.Text = _w.OsnovUplateDoprinosa;
            zanimanje.Text = _w.Zanimanje; spremaRM.Text = _w.StrucnaSpremaRM;
            dnevnoSati.Text = _w.DnevnoRadnoSati.ToString();
            dnevnoMin.Text = _w.DnevnoRadnoMinuta.ToString();
            odbitak.Text = _w.LicniOdbitak.ToString("0.00");
            minuli.Text = _w.MinuliRad.ToString("0.00");
            autoMinuli.IsChecked = _w.RacunajMinuliAutomatski;
            datumMinuli.SelectedDate = _w.DatumPocetkaMinulogRada;
            stazGod.Text = _w.RanijiStazGodina.ToString();
            stazMj.Text  = _w.RanijiStazMjeseci.ToString();
            stazDan.Text = _w.RanijiStazDana.ToString();
            vrstaIsplate.Text = _w.VrstaIsplate;
            satiUT.Text = _w.RadniSatiUT.ToString("0.00");
            stepUT.Text = _w.StepenUvecanja.ToString();
            sifraUT.Text = _w.SifraRadnogMjestaUT;
            dopUT.Text = _w.DoprinosiPIOMIOzaUT.ToString("0.00");
            benef.IsChecked = _w.BeneficiraniStaz;
            aktivan.IsChecked = _w.Aktivan;

            // trenutni aktivni ugovor radi prikaza obračuna
            var contract = await _svc.GetCurrentContractAsync(_w.ID, DateTime.Today);
            // Without a current contract, the pay fields stay empty and the contract start stays
            // unset, which Save turns into today.
            if (contract != null)
            {
                Select(tipObr, contract.TipObracuna);
                bruto.Text = contract.PlataBruto.ToString("0.00");
                satnica.Text = contract.SatnicaBruto?.ToString("0.0000") ?? "";
                dnevnica.Text = contract.DnevnicaBruto?.ToString("0.00") ?? "";
                // The start date is today, not the existing contract's start, so saving writes a
                // contract beginning today.
                ugOd.SelectedDate = DateTime.Today;
            }
        }
        else
        {
            datumZap.SelectedDate = DateTime.Today;
            ugOd.SelectedDate = DateTime.Today;
            datumMinuli.SelectedDate = DateTime.Today;
            datumRodj.SelectedDate = null;
            tipObr.SelectedIndex = 0;
            spol.SelectedIndex = 0;
            odbitak.Text = "300"; minuli.Text = "0";
            dnevnoSati.Text = "8"; dnevnoMin.Text = "0";
            autoMinuli.IsChecked = true;
            stazGod.Text = "0"; stazMj.Text = "0"; stazDan.Text = "0";
        }
        // Runs after both branches so the manual field's enabled state matches the checkbox value
        // just set.
        AutoMinuli_Changed(this, new RoutedEventArgs());
    }

    private void AutoMinuli_Changed(object sender, RoutedEventArgs e)
    {
        // When automatic calculation is checked, the manual amount is disabled; the null check
        // covers the handler firing before that control exists.
        if (minuli != null) minuli.IsEnabled = autoMinuli.IsChecked != true;
    }

    /// <summary>
    /// Matches an item whose content text equals the value exactly; null and empty both match an
    /// empty item, and no match leaves the selection unchanged.
    /// </summary>
    private static void Select(ComboBox cb, string? v)
    {
        foreach (ComboBoxItem it in cb.Items.OfType<ComboBoxItem>())
            if ((it.Content?.ToString() ?? "") == (v ?? "")) { cb.SelectedItem = it; return; }
    }

    /// <summary>
    /// Commas become dots and the text is parsed with the invariant culture; "12,5" gives 12.5,
    /// while "1.234,50" becomes "1.234.50", fails, and gives 0, as does empty or invalid text.
    /// </summary>
    private static decimal D(string s) => decimal.TryParse((s ?? "").Replace(',', '.'),
        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var w = _w;
        w.Ime = ime.Text.Trim(); w.Prezime = prezime.Text.Trim(); w.JMBG = jmbg.Text.Trim();
        w.DatumZaposlenja = datumZap.SelectedDate ?? DateTime.Today;
        w.DjevojackoPrezime = djevojacko.Text.Trim();
        w.DatumRodjenja = datumRodj.SelectedDate;
        w.Spol = (spol.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        w.Email = email.Text.Trim(); w.Adresa = adresa.Text.Trim(); w.Grad = grad.Text.Trim();
        w.Opcina = opcina.Text.Trim(); w.SifraOpcine = sifraOpcine.Text.Trim();
        w.PostanskiBroj = postanski.Text.Trim(); w.Kanton = kanton.Text.Trim();
        w.KontaktAdresa = kontaktAdresa.Text.Trim();
        w.StrucnaSprema = strucnaSprema.Text.Trim();
        w.Banka = banka.Text.Trim(); w.BrojRacuna = racun.Text.Trim();
        w.OsnovaOsiguranja = osnovaOsig.Text.Trim();
        w.OsnovUplateDoprinosa = osnovDopr.Text.Trim();
        w.Zanimanje = zanimanje.Text.Trim(); w.StrucnaSpremaRM = spremaRM.Text.Trim();
        // The int cast truncates, so "7,9" becomes 7.
        w.DnevnoRadnoSati = (int)D(dnevnoSati.Text);
        w.DnevnoRadnoMinuta = (int)D(dnevnoMin.Text);
        w.LicniOdbitak = D(odbitak.Text);
        w.RanijiStazGodina = (int)D(stazGod.Text);
        w.RanijiStazMjeseci = (int)D(stazMj.Text);
        w.RanijiStazDana = (int)D(stazDan.Text);
        w.VrstaIsplate = vrstaIsplate.Text.Trim();
        w.RacunajMinuliAutomatski = autoMinuli.IsChecked == true;
        w.DatumPocetkaMinulogRada = datumMinuli.SelectedDate ?? DateTime.Today;
        w.MinuliRad = D(minuli.Text);
        w.RadniSatiUT = D(satiUT.Text);
        w.StepenUvecanja = (int)D(stepUT.Text);
        w.SifraRadnogMjestaUT = sifraUT.Text.Trim();
        w.DoprinosiPIOMIOzaUT = D(dopUT.Text);
        w.BeneficiraniStaz = benef.IsChecked == true;
        w.Aktivan = aktivan.IsChecked == true;

        // With nothing selected, the calculation type defaults to monthly.
        var tipStr = (tipObr.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Mjesecni";
        decimal brutoVal = D(bruto.Text), satVal = D(satnica.Text.Replace(',','.')), danVal = D(dnevnica.Text.Replace(',','.'));
        // The worker's base pay mirrors the gross amount sent with the contract.
        w.OsnovnaPlata = brutoVal;

        try
        {
            // A rate of zero or less is stored as null rather than zero.
            await _svc.SaveWorkerAsync(w, new PayrollContract
            {
                RadnikID = w.ID, DatumOd = ugOd.SelectedDate ?? DateTime.Today, DatumDo = null,
                TipObracuna = tipStr, PlataBruto = brutoVal,
                SatnicaBruto = satVal > 0 ? satVal : null,
                DnevnicaBruto = danVal > 0 ? danVal : null
            });
            // A true DialogResult reports success to the ShowDialog caller.
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Radnik", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
