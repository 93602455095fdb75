/*
 * Lists expense types in a grid filtered by the search box, and serves either as a picker or as a
 * browser for maintaining the list. The grid is filled from ExpenseLookupService when the window
 * loads, and again on each search change, after an edit is confirmed and after a delete. In select
 * mode, the Select button or a double-click stores the chosen row in SelectedExpense and closes
 * the dialog with a true result. In browse mode, a double-click opens the edit dialog instead.
 */
#nullable enable

using System.Threading.Tasks;
using System.Windows;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views;

public partial class ExpenseTypeWindow : Window
{
    /// <summary>
    /// Fixed at construction; decides whether a double-click picks the row or opens it for editing.
    /// </summary>
    private readonly bool _selectMode;
    private readonly ExpenseLookupService _svc = new();

    public ExpenseTypeItem? SelectedExpense { get; private set; }

    public ExpenseTypeWindow(bool selectMode = true)
    {
        _selectMode = selectMode;
        InitializeComponent();
        // The Select button is only shown in select mode, so browse mode can't close with a
        // selection.
        btnSelect.Visibility = selectMode ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Awaited before the expense query on every reload.
        await _svc.ExpenseTableExistsAsync();
        // The current search text is passed on each reload, so reloads after edits or deletes keep
        // the active filter.
        dg.ItemsSource = await _svc.GetExpensesAsync(false, txtSearch.Text);
    }

    /// <summary>
    /// TextChanged can fire before the window has loaded, and the IsLoaded check skips those
    /// events; the Loaded handler performs the first fill.
    /// </summary>
    private async void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (IsLoaded) await ReloadAsync(); }
    private void Grid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { }

    private void Select()
    {
        // With no row selected, nothing happens and the dialog stays open.
        if (dg.SelectedItem is not ExpenseTypeItem item) return;
        SelectedExpense = item;
        // Setting DialogResult on a window opened with ShowDialog closes it with this result.
        DialogResult = true;
    }

    private void Select_Click(object sender, RoutedEventArgs e) => Select();
    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_selectMode)
        {
            Select();
        }
        else
        {
            Edit_Click(sender, e);
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The selected row, or null when none is selected or the row isn't an ExpenseTypeItem, is
        // passed to the edit dialog.
        var dlg = new ExpenseTypeEditWindow(dg.SelectedItem as ExpenseTypeItem) { Owner = this };
        if (dlg.ShowDialog() == true) await ReloadAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (dg.SelectedItem is not ExpenseTypeItem item) return;
        if (MessageBox.Show($"Obrisati trošak '{item.Naziv}'?", "Šifarnik troškova", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await _svc.DeleteExpenseAsync(item.Id);
            await ReloadAsync();
        }
        catch (System.Exception ex)
        {
            // A failed delete only shows its message, and the grid is not reloaded.
            MessageBox.Show(ex.Message, "Šifarnik troškova", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
