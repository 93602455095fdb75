/*
 * Edits the automatic posting settings. Once the window has loaded, two lists are fetched from
 * AutomatikaRepository: automation accounts and document rules. Each list is bound directly to its
 * own grid, so edits in the grid change the list objects themselves. Save first commits any edit
 * still open in either grid, then writes both lists back.
 */
using System.Windows;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgAutomatskoKnjizenjePodesenja : Window
{
    private readonly AutomatikaRepository _repo;
    /// <summary>
    /// These same list instances are bound to the grids and later sent to the repository on save.
    /// </summary>
    private List<AutomatskoKonto> _konta = new();
    private List<AutomatikaDokumenta> _dok = new();

    public DlgAutomatskoKnjizenjePodesenja(string connectionString)
    {
        InitializeComponent();
        _repo = new AutomatikaRepository(connectionString);
        // The posting method column offers only these three values.
        colNacin.ItemsSource = new[] { "ODMAH", "PERIODICNO", "NE_KNJIZI" };
        Loaded += async (_, __) => await UcitajAsync();
    }

    private async Task UcitajAsync()
    {
        try
        {
            // The grids are bound only after both loads succeed, so if either load fails, both
            // grids stay empty and an error is shown.
            _konta = await _repo.DajKontaAsync();
            _dok = await _repo.DajDokumentaAsync();
            gridKonta.ItemsSource = _konta;
            gridDokumenti.ItemsSource = _dok;
            txtStatus.Text = $"{_konta.Count} konta automatike, {_dok.Count} pravila dokumenata";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Podešenja automatike", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Snimi_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The cell is committed, then the row, so a value still sitting in an editor reaches
            // the object before saving. Without this, the last typed value could be left out.
            gridKonta.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            gridKonta.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            gridDokumenti.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            gridDokumenti.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            // Accounts are saved before document rules. If the second save fails, the accounts
            // stay saved and the error is shown.
            await _repo.SnimiKontaAsync(_konta);
            await _repo.SnimiDokumentaAsync(_dok);
            txtStatus.Text = "Podešenja snimljena u SQL bazu.";
            MessageBox.Show("Podešenja automatskog knjiženja su snimljena.", "fenvoRix", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Snimanje podešenja", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
