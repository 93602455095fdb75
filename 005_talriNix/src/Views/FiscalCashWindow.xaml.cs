/*
 * Sends fiscal cash-register commands (X, Z and periodic reports, cash deposit and withdrawal,
 * duplicate, test) through FiscalCashService and shows each outcome on a status line. RefreshView
 * reloads FiscalRegistrySettings and enables each command button only when the service reports no
 * unsupported reason for the configured system. Every command passes through ExecuteAsync, which
 * sets _busy and disables the command panel and settings button until the awaited reply or error
 * arrives. While _busy is set, closing, refreshing, opening settings and starting another command
 * are all refused.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using talriNix.Services;

namespace talriNix.Views;

public partial class FiscalCashWindow : Window
{
    /// <summary>
    /// One service instance serves every command this window sends.
    /// </summary>
    private readonly FiscalCashService _service = new(null);
    /// <summary>
    /// True from the start of ExecuteAsync until its finally block; clicks on the UI thread that
    /// arrive during the await see it and return.
    /// </summary>
    private bool _busy;

    public FiscalCashWindow()
    {
        InitializeComponent();
        // Both pickers start on today, so an unchanged periodic report covers only the current
        // day.
        dpFrom.SelectedDate = dpTo.SelectedDate = DateTime.Today;
        // Cancelling while busy keeps the window alive until the pending reply has updated its
        // controls.
        Closing += (_, e) =>
        {
            if (_busy)
            {
                e.Cancel = true;
                txtStatus.Text = "Sačekajte odgovor kase prije zatvaranja prozora.";
            }
        };
        RefreshView();
    }

    private void RefreshView()
    {
        var settings = FiscalRegistrySettings.Load();
        txtSystem.Text = "Sistem: " + settings.System;
        // For any system other than TRING, the info line shows the service's reason why Z reports
        // are unsupported; the null-forgiving operator relies on that reason being non-null for
        // such systems.
        txtInfo.Text = settings.System == "TRING"
            ? "X prikazuje trenutno stanje. Z zatvara fiskalni dan. Periodični izvještaj obuhvata cijeli odabrani period. Duplikat po broju zahtijeva TRING uređaj s podrškom za tu komandu."
            : FiscalCashService.UnsupportedReason(settings.System, FiscalCashOperation.ZReport)!;
        Configure(btnX, settings, FiscalCashOperation.XReport);
        Configure(btnZ, settings, FiscalCashOperation.ZReport);
        Configure(btnPeriodic, settings, FiscalCashOperation.PeriodicReport);
        Configure(btnDeposit, settings, FiscalCashOperation.Deposit);
        Configure(btnWithdrawal, settings, FiscalCashOperation.Withdrawal);
        Configure(btnDuplicate, settings, FiscalCashOperation.Duplicate);
        Configure(btnTest, settings, FiscalCashOperation.Test);
        btnDuplicate.Content = settings.System == "ESET_RS" ? "PONOVNI ISPIS" : "ŠTAMPA DUPLIKATA";
        txtStatus.Text = "Spremno. Odaberite operaciju.";
    }

    /// <summary>
    /// A non-null reason disables the button and becomes its tooltip, and ShowOnDisabled lets WPF
    /// display that tooltip on a disabled button; a null reason enables the button and leaves it
    /// without a tooltip.
    /// </summary>
    private static void Configure(Button button, FiscalRegistrySettings settings, FiscalCashOperation op)
    {
        var reason = FiscalCashService.UnsupportedReason(settings.System, op);
        button.IsEnabled = reason == null;
        button.ToolTip = reason;
        ToolTipService.SetShowOnDisabled(button, true);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var window = new FiscalSettingsWindow { Owner = this };
        window.ShowDialog();
        // Runs whether the dialog was saved or cancelled; after a cancel it simply re-reads the
        // unchanged settings.
        RefreshView();
    }

    /// <summary>
    /// Settings are loaded fresh on every call, so a change saved in the settings dialog applies at
    /// once; amount stays 0 except for deposits and withdrawals.
    /// </summary>
    private async Task ExecuteAsync(FiscalCashOperation op, decimal amount = 0)
    {
        if (_busy) return;
        _busy = true;
        commandsPanel.IsEnabled = false;
        btnSettings.IsEnabled = false;
        txtStatus.Text = "Čekam odgovor kase…";
        try
        {
            var message = await _service.ExecuteAsync(
                FiscalRegistrySettings.Load(), op,
                dpFrom.SelectedDate, dpTo.SelectedDate, amount,
                txtFiscalNumber.Text.Trim());
            // A reply appears as a timestamped line, for example "14:05:09 — " followed by the
            // service's message.
            txtStatus.Text = $"{DateTime.Now:HH:mm:ss} — {message}";
        }
        catch (Exception ex)
        {
            txtStatus.Text = $"{DateTime.Now:HH:mm:ss} — {ex.Message}";
            MessageBox.Show(this, ex.Message, "Fiskalna kasa", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success and on failure alike, so the controls are always unlocked again.
            _busy = false;
            commandsPanel.IsEnabled = true;
            btnSettings.IsEnabled = true;
        }
    }

    private async void XReport_Click(object sender, RoutedEventArgs e) =>
        await ExecuteAsync(FiscalCashOperation.XReport);
    private async void PeriodicReport_Click(object sender, RoutedEventArgs e) =>
        await ExecuteAsync(FiscalCashOperation.PeriodicReport);

    private async void ZReport_Click(object sender, RoutedEventArgs e)
    {
        // _busy is checked first so no confirmation appears while a request is pending; No is the
        // default button.
        if (_busy || MessageBox.Show(this,
            "Z izvještaj zatvara fiskalni dan. Poslati zahtjev kasi?",
            "Z izvještaj", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        await ExecuteAsync(FiscalCashOperation.ZReport);
    }

    private async Task CashAsync(bool withdrawal)
    {
        // A comma becomes a dot and only a decimal point is allowed, so "12,50" gives 12.50, while
        // "-5" and "1.234,5" fail to parse; "12.345" parses but rounds to 12.35, so it is
        // rejected.
        if (!decimal.TryParse(txtDeposit.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var amount)
            || amount <= 0 || decimal.Round(amount, 2) != amount)
        {
            MessageBox.Show(this, "Unesite pozitivan iznos sa najviše dvije decimale.");
            return;
        }
        // The prompt shows the amount with two decimals in KM before anything is sent.
        if (MessageBox.Show(this,
            $"{(withdrawal ? "Isplatiti" : "Unijeti")} {amount:N2} KM {(withdrawal ? "iz kase" : "u kasu")}?",
            "Depozit", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        await ExecuteAsync(withdrawal ? FiscalCashOperation.Withdrawal : FiscalCashOperation.Deposit, amount);
    }

    private async void Deposit_Click(object sender, RoutedEventArgs e) => await CashAsync(false);
    private async void Withdrawal_Click(object sender, RoutedEventArgs e) => await CashAsync(true);
    private async void Duplicate_Click(object sender, RoutedEventArgs e) =>
        await ExecuteAsync(FiscalCashOperation.Duplicate);
    private async void Test_Click(object sender, RoutedEventArgs e) =>
        await ExecuteAsync(FiscalCashOperation.Test);
    private void Refresh_Click(object sender, RoutedEventArgs e) { if (!_busy) RefreshView(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
