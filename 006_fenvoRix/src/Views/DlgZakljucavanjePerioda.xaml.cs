/*
 * Manages the period lock: a date up to which the period is locked, an administrator PIN, and a
 * temporary unlock for the running session. The date and the PIN are read and written through a
 * PeriodLockRepository built from the connection string. The temporary unlock lives only in the
 * static PeriodLockSession.PrivremenoOtkljucano flag. Saving or removing the lock clears that
 * flag, and a temporary unlock sets it after the PIN is checked. Each action reloads the state
 * with UcitajAsync and shows any exception in a message box.
 */
using System.Windows;
using FinansWpf.Data;
using FinansWpf.Services;

namespace FinansWpf.Views;

public partial class DlgZakljucavanjePerioda : Window
{
    private readonly PeriodLockRepository _repo;

    public DlgZakljucavanjePerioda(string connectionString)
    {
        InitializeComponent();
        _repo = new PeriodLockRepository(connectionString);
        Loaded += async (_, _) => await UcitajAsync();
    }

    private async Task UcitajAsync()
    {
        try
        {
            var info = await _repo.DajAsync();
            // The date picker shows the stored date, or stays empty when no lock is set.
            dpZakljucanoDo.SelectedDate = info.ZakljucanoDo;
            txtInfo.Text = info.ZakljucanoDo.HasValue
                ? $"Trenutno zaključano do {info.ZakljucanoDo:dd.MM.yyyy}. PIN: {(info.ImaPin ? "postavljen" : "nije postavljen")}. Sesija: {(PeriodLockSession.PrivremenoOtkljucano ? "PRIVREMENO OTKLJUČANA" : "zaključavanje aktivno")}."
                : "Period trenutno nije zaključan.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Zaključavanje", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Snimi_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both the current PIN and the new PIN are passed on. How they are used is left to
            // SnimiAsync, and any exception it throws is shown by the catch below.
            await _repo.SnimiAsync(dpZakljucanoDo.SelectedDate, txtPin.Password, txtNoviPin.Password);
            // This runs only after a successful save, so the flag stops reporting a temporary
            // unlock.
            PeriodLockSession.PrivremenoOtkljucano = false;
            MessageBox.Show("Podešenje zaključavanja je snimljeno.", "Zaključavanje", MessageBoxButton.OK, MessageBoxImage.Information);
            txtPin.Clear();
            txtNoviPin.Clear();
            await UcitajAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Zaključavanje", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Ukloni_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var info = await _repo.DajAsync();
            // The PIN is checked only when one is stored. With no PIN, removal needs just the
            // confirmation.
            if (info.ImaPin && !await _repo.ProvjeriPinAsync(txtPin.Password))
                throw new InvalidOperationException("Administratorski PIN nije ispravan.");
            if (MessageBox.Show("Ukloniti zaključavanje perioda?", "Zaključavanje",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            await _repo.SnimiAsync(null, txtPin.Password, "");
            PeriodLockSession.PrivremenoOtkljucano = false;
            dpZakljucanoDo.SelectedDate = null;
            txtPin.Clear();
            await UcitajAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Zaključavanje", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void PrivremenoOtkljucaj_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var info = await _repo.DajAsync();
            // Unlike removal, a temporary unlock is refused outright when no PIN is stored.
            if (!info.ImaPin) throw new InvalidOperationException("Administratorski PIN još nije postavljen.");
            if (!await _repo.ProvjeriPinAsync(txtPin.Password)) throw new InvalidOperationException("Administratorski PIN nije ispravan.");
            PeriodLockSession.PrivremenoOtkljucano = true;
            txtPin.Clear();
            MessageBox.Show("Ova aplikacijska sesija je privremeno otključana. Ponovnim pokretanjem aplikacije zaštita se automatski vraća.", "Privremeno otključano", MessageBoxButton.OK, MessageBoxImage.Information);
            await UcitajAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Zaključavanje", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
