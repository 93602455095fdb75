/*
 * Dialog that creates, edits or deletes a production warehouse through ProductionService, with the
 * warehouse type fixed when it is constructed. With no existing item it shows captions for a new
 * warehouse; with one it shows editing captions and the delete button, and loads the stored
 * account after the window loads. Callers read Created and Deleted once the dialog closes with a
 * true result, while a failed service call shows a message and leaves the dialog open.
 */
using System;
using System.Windows;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views;

public partial class ProductionWarehouseEditWindow : Window
{
    private readonly ProductionService _svc;
    private readonly string _tip;
    private readonly ProductionWarehouseItem? _existing;
    public ProductionWarehouseItem? Created { get; private set; }
    public bool Deleted { get; private set; }

    public ProductionWarehouseEditWindow(ProductionService svc, string tip, ProductionWarehouseItem? existing = null)
    {
        InitializeComponent();
        _svc = svc;
        // Keeps only the first character and falls back to "S" for an empty or null tip, so "G"
        // gives "G" and "" gives "S".
        _tip = (tip + "S")[..1];
        _existing = existing;
        txtTip.Text = _tip;
        if (existing is null)
        {
            txtTitle.Text = _tip == "G" ? "NOVO GP SKLADIŠTE" : "NOVO MATERIJALNO SKLADIŠTE";
            txtSub.Text = _tip == "G" ? "Komitenti TIP=G • skladište gotovih proizvoda" : "Komitenti TIP=S • skladište materijala";
        }
        else
        {
            txtTitle.Text = "UREDI SKLADIŠTE"; txtSub.Text = $"{existing.Tip}{existing.Sifra} • promjena naziva i konta";
            txtNaziv.Text = existing.Naziv;
            btnDelete.Visibility = Visibility.Visible;
            // The account arrives asynchronously after load, so a user may briefly see an empty
            // account field.
            Loaded += async (_, _) => txtKonto.Text = await _svc.GetWarehouseAccountAsync(existing.Tip, existing.Sifra);
        }
        Loaded += (_, _) => txtNaziv.Focus();
    }

    private void Account_Click(object s, RoutedEventArgs e)
    {
        // Only a confirmed dialog with a selected account replaces the account text.
        var dlg = new AccountSearchWindow("") { Owner = this };
        if (dlg.ShowDialog() == true && dlg.SelectedAccount is not null) txtKonto.Text = dlg.SelectedAccount.Konto;
    }

    private async void Save_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // On update, Created also receives the service result, so callers use it for both
            // paths.
            Created = _existing is null
                ? await _svc.CreateWarehouseAsync(_tip, txtNaziv.Text, txtKonto.Text)
                : await _svc.UpdateWarehouseAsync(_existing.Tip, _existing.Sifra, txtNaziv.Text, txtKonto.Text);
            // Setting DialogResult closes the window, so this runs only after the service call
            // succeeds.
            DialogResult = true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Delete_Click(object s, RoutedEventArgs e)
    {
        if (_existing is null) return;
        if (MessageBox.Show(
                $"Obrisati skladište {_existing.Tip}{_existing.Sifra} - {_existing.Naziv}?\n\nBrisanje je dozvoljeno samo ako skladište nema dokumente/promet.",
                "talriNix • Skladište", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            await _svc.DeleteWarehouseAsync(_existing.Tip, _existing.Sifra);
            Deleted = true;
            // Clearing Created lets callers tell a deletion apart from a save.
            Created = null;
            DialogResult = true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix • Skladište", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
