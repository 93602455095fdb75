/*
 * Reads three text boxes as decimals, passes them to PayrollService for a payroll preview, and
 * writes the result's figures into seven labels as two-decimal amounts suffixed with KM. Any
 * exception from the calculation is shown in an error message box instead of updating the labels.
 */
using talriNix.Models;
using talriNix.Services;
using System;
using System.Globalization;
using System.Windows;

namespace talriNix.Views
{
    public partial class PayrollCalculatorWindow : Window
    {
        private readonly PayrollService _svc = new();

        public PayrollCalculatorWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A failed parse yields 0, so empty or unreadable input is calculated as zero rather than
        /// stopping the calculation.
        /// </summary>
        private static decimal D(string s)
        {
            if (talriNix.Shared.Numbers.DecimalInput.TryParse(s, out var v)) return v;
            return 0;
        }

        /// <summary>
        /// The try/catch keeps exceptions from the awaited call inside this async void handler,
        /// where they would otherwise escape the method.
        /// </summary>
        private async void Calc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
            var r = await _svc.CalculatePreviewAsync(D(txtGross.Text), D(txtMinuli.Text), D(txtOdbitak.Text));
            // "N2" formats with the current culture: two decimals and group separators.
            rBruto.Text = "Bruto sa minulim radom: " + r.Bruto.ToString("N2") + " KM (minuli " + r.MinuliRadIznos.ToString("N2") + ")";
            rDop.Text = "Doprinosi radnik: " + r.DoprinosiRadnik.ToString("N2") + " KM";
            rPorOsn.Text = "Porezna osnovica: " + r.PoreznaOsnovica.ToString("N2") + " KM";
            rPorez.Text = "Porez: " + r.Porez.ToString("N2") + " KM";
            rNeto.Text = "NETO: " + r.Neto.ToString("N2") + " KM";
            rPosl.Text = "Doprinosi poslodavac: " + r.DoprinosiPoslodavac.ToString("N2") + " KM";
            rTrosak.Text = "UKUPNI TROŠAK: " + r.UkupniTrosak.ToString("N2") + " KM";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Greška pri izračunu: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
