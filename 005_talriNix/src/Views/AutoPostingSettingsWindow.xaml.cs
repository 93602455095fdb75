/*
 * Edits the company's automatic-posting accounts in a grid. A service first ensures default rows
 * and then loads them into a collection bound to the grid. An account is chosen through a search
 * dialog. Saving writes all rows and reloads them without re-running the defaults.
 */
using System.Collections.ObjectModel;
using System.Windows;
using talriNix.Services;

namespace talriNix.Views;

public partial class AutoPostingSettingsWindow : Window
{
    private readonly AutoPostingSettingsService _service = new();
    /// <summary>
    /// Bound to the grid only once: reloads clear and refill it in place rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<AutoPostingSettingRow> _rows = new();

    public AutoPostingSettingsWindow()
    {
        InitializeComponent();
        txtFirma.Text = AppSession.Firma?.Opis + " • " + AppSession.Firma?.Baza;
        grid.ItemsSource = _rows;
        Loaded += async (_, _) => await ReloadAsync(true);
    }

    /// <summary>
    /// With `ensure` true, the defaults are checked before loading. The window stays disabled
    /// during the work and is re-enabled in `finally`, even after an error.
    /// </summary>
    private async Task ReloadAsync(bool ensure)
    {
        try
        {
            IsEnabled = false;
            if (ensure) await _service.EnsureDefaultsAsync();
            var rows = await _service.LoadAsync();
            _rows.Clear();
            foreach (var row in rows) _rows.Add(row);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Automatsko knjiženje", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void ChooseAccount_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not AutoPostingSettingRow row)
        {
            MessageBox.Show("Prvo označite stavku kojoj želite promijeniti konto.");
            return;
        }
        var wnd = new AccountSearchWindow(row.Konto) { Owner = this };
        if (wnd.ShowDialog() == true && wnd.SelectedAccount is not null)
        {
            // Stores the trimmed account code, and `Items.Refresh` makes the grid reread the
            // changed row.
            row.Konto = wnd.SelectedAccount.Konto.Trim();
            row.KontoOpis = wnd.SelectedAccount.Opis;
            grid.Items.Refresh();
        }
    }

    private async void Defaults_Click(object sender, RoutedEventArgs e)
    {
        await ReloadAsync(true);
        MessageBox.Show(
            "Default vrijednosti su provjerene. Redovi čije default konto ne postoji u Vašem kontnom planu prikazani su prazni — označite red, izaberite konto i kliknite SAČUVAJ. Postojeća korisnička konta nisu prepisana.",
            "talriNix",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Commits a pending cell edit so typed values reach `_rows` before they are saved.
            grid.CommitEdit();
            await _service.SaveAsync(_rows);
            // Reloads without defaults to show what was stored.
            await ReloadAsync(false);
            MessageBox.Show("Podešenja automatskog knjiženja su sačuvana.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Automatsko knjiženje", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
