/*
 * A WPF window lists one payroll worker's fixed monthly deductions in a grid and edits them
 * through a form. Deduction types and the worker's deductions come from PayrollService when the
 * window loads, and again after each successful save or delete. Selecting a row copies it into the
 * form; Save writes the form into the selected object, or into a new one when nothing is selected,
 * so the grid selection decides between update and insert.
 */
using talriNix.Models;
using talriNix.Services;
using System.Windows;
using System.Windows.Controls;

namespace talriNix.Views;

public partial class PayrollWorkerDeductionsWindow : Window
{
    private readonly PayrollService _svc = new();
    private readonly PayrollWorker _worker;
    private List<PayrollDeductionType> _types = new();

    private PayrollDeduction? Selected => grid.SelectedItem as PayrollDeduction;

    public PayrollWorkerDeductionsWindow(PayrollWorker worker)
    {
        InitializeComponent();
        _worker = worker;
        txtTitle.Text = "Mjesečne obustave — " + worker.ImePrezime;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _types = await _svc.GetDeductionTypesAsync();
        cmbType.ItemsSource = _types;
        grid.ItemsSource = await _svc.GetWorkerFixedDeductionsAsync(_worker.ID, true);
        // Picks the first type only when types exist and none is selected.
        if (cmbType.Items.Count > 0 && cmbType.SelectedIndex < 0) cmbType.SelectedIndex = 0;
    }

    private void Clear()
    {
        // Dropping the selection first makes the next Save build a new deduction instead of
        // overwriting the previous row.
        grid.SelectedItem = null;
        txtName.Clear(); txtAmount.Clear(); txtRecipient.Clear(); txtAccount.Clear(); txtNote.Clear();
        dpFrom.SelectedDate = DateTime.Today;
        dpTo.SelectedDate = null;
        chkActive.IsChecked = true;
        if (cmbType.Items.Count > 0) cmbType.SelectedIndex = 0;
    }

    private void New_Click(object s, RoutedEventArgs e) => Clear();

    private void Grid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        var d = Selected;
        // A null selection, such as after Clear, leaves the form as it is.
        if (d == null) return;
        cmbType.SelectedValue  = d.VrstaID;
        txtName.Text           = d.Naziv;
        // Shows two decimals, e.g. 50 as "50.00" with a point decimal separator.
        txtAmount.Text         = d.Iznos.ToString("0.00");
        txtRecipient.Text      = d.Primatelj;
        txtAccount.Text        = d.BrojRacuna;
        txtNote.Text           = d.Napomena;
        dpFrom.SelectedDate    = d.DatumOd;
        dpTo.SelectedDate      = d.DatumDo;
        chkActive.IsChecked    = d.Aktivan;
    }

    private async void Save_Click(object s, RoutedEventArgs e)
    {
        var type = cmbType.SelectedItem as PayrollDeductionType;
        // Missing type, unparsable text and amounts of zero or less are all rejected; parsing
        // follows the current culture.
        if (type == null || !decimal.TryParse(txtAmount.Text, out var amount) || amount <= 0)
        { MessageBox.Show("Odaberite vrstu i unesite iznos."); return; }

        var d = Selected ?? new PayrollDeduction();
        d.VrstaID      = type.ID;
        d.VrstaNaziv   = type.Naziv;
        // A blank name falls back to the type's Naziv.
        d.Naziv        = string.IsNullOrWhiteSpace(txtName.Text) ? type.Naziv : txtName.Text.Trim();
        d.Iznos        = amount;
        d.Primatelj    = txtRecipient.Text;
        d.BrojRacuna   = txtAccount.Text;
        d.Napomena     = txtNote.Text;
        // A missing start date becomes today; the end date may stay null.
        d.DatumOd      = dpFrom.SelectedDate ?? DateTime.Today;
        d.DatumDo      = dpTo.SelectedDate;
        d.Aktivan      = chkActive.IsChecked == true;

        // Clear runs before the reload so the refreshed grid starts with no selection and an empty
        // form.
        try { await _svc.SaveWorkerFixedDeductionAsync(_worker.ID, d); Clear(); await LoadAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Obustave", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Delete_Click(object s, RoutedEventArgs e)
    {
        var d = Selected; if (d == null) return;
        if (MessageBox.Show("Obrisati mjesečnu obustavu?", "Obustave", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { await _svc.DeleteWorkerFixedDeductionAsync(_worker.ID, d.ID); Clear(); await LoadAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Obustave", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
