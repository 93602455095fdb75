/*
 * Collects year, month, hours fund and payment date, and asks PayrollService to create a payroll
 * calculation. On success the new id is left in CreatedCalculationId for the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using talriNix.Services;

namespace talriNix.Views;

public partial class PayrollNewCalculationWindow : Window
{
    private readonly PayrollService _svc = new();
    public int CreatedCalculationId { get; private set; }

    public PayrollNewCalculationWindow()
    {
        InitializeComponent();
        godina.Text = (AppSession.Firma?.BazaGodina ?? DateTime.Today.Year).ToString();
        var m = DateTime.Today;
        // On or before the 15th the previous month is preselected. On 10 March that gives index 1
        // (February), and on 20 March index 2. On 10 January it gives December, while the year
        // field is not changed.
        if (m.Day <= 15) m = m.AddMonths(-1);
        mjesec.SelectedIndex = Math.Clamp(m.Month - 1, 0, 11);
        fond.Text = "174";
        datumIsplate.SelectedDate = DateTime.Today;
    }

    private async void Create_Click(object s, RoutedEventArgs e)
    {
        // The month number comes from the selected item's Tag string, not its index. The fund must
        // be a positive integer.
        if (!int.TryParse(godina.Text, out var g) || mjesec.SelectedItem is not ComboBoxItem it || it.Tag is not string ts
            || !int.TryParse(ts, out var msj) || !int.TryParse(fond.Text, out var f) || f <= 0)
        {
            MessageBox.Show("Provjerite godinu, mjesec i fond sati."); return;
        }

        try
        {
            // The id is stored before DialogResult closes the window, so the caller can read it
            // afterwards.
            CreatedCalculationId = await _svc.CreateCalculationAsync(g, msj, f, datumIsplate.SelectedDate);
            DialogResult = true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Obračun plata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
