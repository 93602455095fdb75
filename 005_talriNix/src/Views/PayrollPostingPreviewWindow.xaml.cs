/*
 * Shows the general-ledger posting lines for one payroll calculation with debit and credit totals.
 * Posting is allowed only when the totals balance, the calculation is "Zaključan" and it has no
 * BrNal yet. The Posted flag and DialogResult report the outcome to the caller.
 */
using System;
using System.Windows;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views;

// Prikaz naloga prije knjiženja obračuna plata u GK.
public partial class PayrollPostingPreviewWindow : Window
{
    private readonly PayrollCalculation _c;
    private readonly PayrollService _svc = new();
    public bool Posted { get; private set; }

    public PayrollPostingPreviewWindow(PayrollCalculation c)
    {
        InitializeComponent();
        _c = c;
        Loaded += LoadAsync;
    }

    private async void LoadAsync(object s, RoutedEventArgs e)
    {
        title.Text = "Obračun " + _c.Period + " → GK " + AppSession.Firma?.Baza;
        // The rows are dynamic, so Duguje and Potrazuje are resolved at run time when they are
        // summed.
        System.Collections.Generic.IEnumerable<dynamic> rows;
        try { rows = await _svc.GetPostingPreviewAsync(_c.ID); }
        catch (Exception ex)
        {
            // If loading fails, posting stays disabled and the grid is left empty.
            btnPost.IsEnabled = false;
            MessageBox.Show("Greška pri učitavanju naloga: " + ex.Message, "Plate", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        grid.ItemsSource = rows;
        decimal d = 0, p = 0;
        foreach (var r in rows) { d += r.Duguje; p += r.Potrazuje; }
        sum.Text = $"Duguje {d:N2} KM   •   Potražuje {p:N2} KM   •   Razlika {d - p:N2}";
        // Balance allows rounding under one cent. For example, 1000.00 against 999.995 differs by
        // 0.005 and passes.
        btnPost.IsEnabled = _c.Status == "Zaključan" && _c.BrNal == null && Math.Abs(d - p) < 0.01m;
    }

    private async void Post_Click(object s, RoutedEventArgs e)
    {
        if (MessageBox.Show("Knjižiti obračun " + _c.Period + " u GK?", "Plate",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        object broj;
        // The returned posting number is only displayed in the confirmation message.
        try { broj = await _svc.PostToGeneralLedgerAsync(_c.ID); }
        catch (Exception ex)
        {
            MessageBox.Show("Knjiženje nije uspjelo: " + ex.Message, "Plate", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        Posted = true;
        MessageBox.Show($"Proknjiženo. GK nalog: {broj}");
        DialogResult = true;
    }

    /// <summary>
    /// Closing this way leaves Posted false and reports DialogResult false.
    /// </summary>
    private void Close_Click(object s, RoutedEventArgs e) => DialogResult = false;
}
