/*
 * Builds a new production order or edits an existing one from a list of finished-product recipes.
 * Typing in the search box runs ApplyGpFilter, which fills a popup grid with matching recipes.
 * ChooseRecipe confirms one of them and moves focus to the quantity box, and AddSelectedRecipe
 * then puts it into the order's row list. EditGp_Click switches the same entry controls into
 * quantity-edit mode through _editingGp, and ResetGpEntry returns them to add mode. Create_Click
 * validates the rows and passes them to the service's create or update call. The _settingSearch
 * flag stops code-made text changes from counting as user searches.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;

namespace talriNix.Views;

public partial class ProductionOrderEditWindow
{
    private readonly ProductionService _svc;
    private readonly List<ProductionUnit> _units;
    /// <summary>
    /// Only active recipes, sorted by name; both the search and the edit lookup read from this
    /// list.
    /// </summary>
    private readonly List<ProductionRecipe> _recipes;
    /// <summary>
    /// Bound to the lower grid; on save, each row becomes one product of the order.
    /// </summary>
    private readonly ObservableCollection<OrderGpRow> _selected = [];
    /// <summary>
    /// Null means the window creates a new order; otherwise it updates this one.
    /// </summary>
    private readonly ProductionOrder? _editingOrder;
    /// <summary>
    /// Set when the user confirms a search result; any typed change clears it so a stale choice is
    /// not added.
    /// </summary>
    private ProductionRecipe? _chosenRecipe;
    /// <summary>
    /// When not null, the quantity entry changes this row instead of adding one, and saving is
    /// refused.
    /// </summary>
    private OrderGpRow? _editingGp;
    private bool _settingSearch;

    /// <summary>
    /// Set only after a successful save; in edit mode it is the existing order's NalogId.
    /// </summary>
    public int CreatedOrderId { get; private set; }

    public ProductionOrderEditWindow(ProductionService svc, List<ProductionUnit> units,
        List<ProductionRecipe> recipes, ProductionOrder? editingOrder = null)
    {
        InitializeComponent();
        _svc = svc;
        _units = units;
        _recipes = recipes.Where(r => r.Aktivan).OrderBy(r => r.NazivGp).ToList();
        _editingOrder = editingOrder;

        cmbUnit.ItemsSource = _units.Where(x => x.Aktivan).ToList();
        dpDatum.SelectedDate = editingOrder?.Datum ?? DateTime.Today;
        gridSelectedGp.ItemsSource = _selected;

        if (editingOrder != null)
        {
            Title = $"Izmjena radnog naloga P-{editingOrder.BrNalog}";
            txtHeaderTitle.Text = $"IZMJENA RADNOG NALOGA P-{editingOrder.BrNalog}";
            btnSaveOrder.Content = "SAČUVAJ IZMJENE";
            cmbUnit.SelectedItem = _units.FirstOrDefault(x => x.JedinicaId == editingOrder.JedinicaId);
            txtNapomena.Text = editingOrder.Napomena ?? "";
            // Products are copied into new row objects, so edits in the window do not change
            // editingOrder.Proizvodi.
            foreach (var item in editingOrder.Proizvodi)
                _selected.Add(new OrderGpRow
                {
                    ReceptId = item.ReceptId, SifraGp = item.SifRobGp, NazivGp = item.NazivGp,
                    Jmj = item.Jmj, Kolicina = item.KolicinaPlanska
                });
            txtGpCount.Text = $"{_selected.Count} stavki";
        }
        else if (cmbUnit.Items.Count > 0)
            cmbUnit.SelectedIndex = 0;

        // The search text is empty at this point, so this clears the result grid and leaves the
        // popup closed.
        ApplyGpFilter();
        Loaded += (_, _) => txtGpSearch.Focus();
        // A click outside both the search box and the result grid closes the popup.
        PreviewMouseDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject && !txtGpSearch.IsMouseOver && !gridGpSearch.IsMouseOver)
                gpPopup.IsOpen = false;
        };
        // BeginInvoke defers the check until focus has settled, so moving from the search box into
        // the result grid keeps the popup open.
        txtGpSearch.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!txtGpSearch.IsKeyboardFocusWithin && !gridGpSearch.IsKeyboardFocusWithin)
                gpPopup.IsOpen = false;
        });
    }

    private void GpSearch_Changed(object sender, TextChangedEventArgs e)
    {
        if (_settingSearch)
            return;
        // Typing discards the confirmed recipe, so Add falls back to the highlighted search row.
        _chosenRecipe = null;
        ApplyGpFilter();
    }

    private void ApplyGpFilter()
    {
        // The null checks let this run even when the named controls have not been assigned yet.
        if (gridGpSearch is null)
            return;
        var q = (txtGpSearch?.Text ?? "").Trim();
        // Matches the query as a case-insensitive substring of the code, name or barcode, and puts
        // exact code or barcode matches first. For example, "12" matches codes 12, 120 and 312,
        // and 12 is listed first. The rest keep their name order, and at most 100 rows are shown.
        var rows = string.IsNullOrWhiteSpace(q)
            ? []
            : _recipes.Where(r => r.SifRobGp.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.NazivGp.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Barkod.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.SifRobGp.ToString() == q || r.Barkod.Equals(q, StringComparison.OrdinalIgnoreCase))
                .Take(100).ToList();
        gridGpSearch.ItemsSource = rows;
        // Preselecting the first row lets Enter or Add take the top match straight away.
        if (rows.Count > 0)
            gridGpSearch.SelectedIndex = 0;
        if (gpPopup is not null)
            gpPopup.IsOpen = rows.Count > 0 && txtGpSearch?.IsKeyboardFocusWithin == true;
    }

    private bool TryQty(out decimal qty)
    {
        // Zero and negative quantities are rejected, the same as text that cannot be parsed.
        if (!DecimalInput.TryParse(txtQty.Text, out qty) || qty <= 0)
        {
            MessageBox.Show("Unesite količinu veću od 0.", "talriNix • Radni nalog", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtQty.Focus();
            txtQty.SelectAll();
            return false;
        }
        return true;
    }

    private void AddSelectedRecipe()
    {
        // A confirmed choice wins; otherwise the highlighted search row is used.
        var recipe = _chosenRecipe ?? gridGpSearch.SelectedItem as ProductionRecipe;
        if (recipe is null)
        {
            MessageBox.Show("Pronađite i odaberite gotov proizvod.", "talriNix • Radni nalog",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!TryQty(out var qty))
            return;

        // In edit mode the quantity replaces the row's amount, and the recipe is ignored.
        if (_editingGp is not null)
        {
            _editingGp.Kolicina = qty;
            // OrderGpRow raises no change notifications, so the grid must be refreshed to show the
            // new amount.
            gridSelectedGp.Items.Refresh();
            ResetGpEntry();
            return;
        }

        // The same recipe is never listed twice: adding 3 to an existing row of 2 gives one row of
        // 5.
        var exists = _selected.FirstOrDefault(x => x.ReceptId == recipe.ReceptId);
        if (exists != null)
        {
            exists.Kolicina += qty;
            gridSelectedGp.Items.Refresh();
            gridSelectedGp.SelectedItem = exists;
        }
        else
        {
            var row = new OrderGpRow { ReceptId = recipe.ReceptId, SifraGp = recipe.SifRobGp, NazivGp = recipe.NazivGp, Jmj = recipe.Jmj, Kolicina = qty };
            _selected.Add(row);
            gridSelectedGp.SelectedItem = row;
        }

        txtGpCount.Text = $"{_selected.Count} stavki";
        ResetGpEntry();
    }

    private void ResetGpEntry()
    {
        _editingGp = null;
        _chosenRecipe = null;
        // The flag keeps Clear from running GpSearch_Changed.
        _settingSearch = true; txtGpSearch.Clear(); _settingSearch = false;
        gridGpSearch.ItemsSource = null;
        gpPopup.IsOpen = false;
        // Undoes the read-only lock that edit mode sets.
        txtGpSearch.IsReadOnly = false;
        txtQty.Text = "1";
        btnAddGp.Content = "+ Dodaj GP";
        btnCancelGpEdit.Visibility = Visibility.Collapsed;
        txtGpSearch.Focus();
    }

    private void ChooseRecipe()
    {
        if (gridGpSearch.SelectedItem is not ProductionRecipe recipe)
            return;
        _chosenRecipe = recipe;
        _settingSearch = true;
        // Without the flag, this assignment would fire GpSearch_Changed and clear the recipe that
        // was just chosen.
        txtGpSearch.Text = $"{recipe.SifRobGp} — {recipe.NazivGp}";
        _settingSearch = false;
        gpPopup.IsOpen = false;
        txtQty.Focus();
        txtQty.SelectAll();
    }

    private void EditGp_Click(object sender, RoutedEventArgs e)
    {
        if (gridSelectedGp.SelectedItem is not OrderGpRow row)
            return;
        _editingGp = row;
        _chosenRecipe = _recipes.FirstOrDefault(x => x.ReceptId == row.ReceptId)
            ?? new ProductionRecipe { ReceptId = row.ReceptId, SifRobGp = row.SifraGp, NazivGp = row.NazivGp, Jmj = row.Jmj };
        _settingSearch = true; txtGpSearch.Text = $"{row.SifraGp} — {row.NazivGp}"; _settingSearch = false;
        // Read-only so that only the quantity, not the product, can change during an edit.
        txtGpSearch.IsReadOnly = true; gpPopup.IsOpen = false;
        // Shows up to three decimals in the current culture, for example 2.5 as "2,5" or "2.5".
        txtQty.Text = row.Kolicina.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        btnAddGp.Content = "✓ Izmijeni";
        btnCancelGpEdit.Visibility = Visibility.Visible;
        txtQty.Focus(); txtQty.SelectAll();
    }

    private void EditGp_DoubleClick(object sender, MouseButtonEventArgs e) => EditGp_Click(sender, new RoutedEventArgs());
    private void CancelGpEdit_Click(object sender, RoutedEventArgs e) => ResetGpEntry();
    private void AddGp_Click(object sender, RoutedEventArgs e) => AddSelectedRecipe();
    private void GpResult_DoubleClick(object sender, MouseButtonEventArgs e) => ChooseRecipe();

    private void GpResult_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        { ChooseRecipe(); e.Handled = true; }
        else if (e.Key == Key.Escape)
        {
            gpPopup.IsOpen = false;
            txtGpSearch.Focus();
            e.Handled = true;
        }
    }

    private void GpSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Down or Key.Up)
        {
            if (gridGpSearch.Items.Count > 0)
            {
                var opened = gpPopup.IsOpen;
                gpPopup.IsOpen = true;
                // The first Up or Down press only opens the popup and keeps the current row; later
                // presses move it, clamped to the list. For example, with 3 rows at index 2, Down
                // stays at 2.
                gridGpSearch.SelectedIndex = Math.Clamp(gridGpSearch.SelectedIndex + (opened ? (e.Key == Key.Down ? 1 : -1) : 0), 0, gridGpSearch.Items.Count - 1);
                gridGpSearch.ScrollIntoView(gridGpSearch.SelectedItem);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        { ChooseRecipe(); e.Handled = true; }
        else if (e.Key == Key.Escape)
        { gpPopup.IsOpen = false; e.Handled = true; }
    }

    private void Qty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        { AddSelectedRecipe(); e.Handled = true; }
        else if (e.Key == Key.Escape)
        { ResetGpEntry(); e.Handled = true; }
    }

    private void RemoveGp_Click(object sender, RoutedEventArgs e)
    {
        if (gridSelectedGp.SelectedItem is not OrderGpRow row)
            return;
        _selected.Remove(row);
        // Removing the row that is being edited also leaves edit mode, so _editingGp never points
        // at a removed row.
        if (_editingGp == row)
            ResetGpEntry();
        txtGpCount.Text = $"{_selected.Count} stavki";
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Commits any amount still being typed in the order grid; a failed commit means the cell
        // holds an invalid value.
        if (!gridSelectedGp.CommitEdit(DataGridEditingUnit.Cell, true) || !gridSelectedGp.CommitEdit(DataGridEditingUnit.Row, true))
        {
            MessageBox.Show("Provjerite količinu na nalogu. Primjer: 2,500.");
            return;
        }

        if (_editingGp is not null)
        {
            MessageBox.Show("Prvo potvrdi ili otkaži izmjenu količine.");
            txtQty.Focus();
            return;
        }

        if (cmbUnit.SelectedItem is not ProductionUnit unit)
        {
            MessageBox.Show("Odaberite proizvodnu jedinicu.");
            return;
        }

        if (_selected.Count == 0)
        {
            MessageBox.Show("Dodajte najmanje jedan gotov proizvod na radni nalog.", "talriNix • Radni nalog",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_selected.Any(x => x.Kolicina <= 0))
        {
            MessageBox.Show("Sve količine na nalogu moraju biti veće od 0.");
            return;
        }

        // Disabled during the awaited save to block a second submit; the finally block enables it
        // again.
        btnSaveOrder.IsEnabled = false;
        try
        {
            // Each row is sent as selected, with its name prefixed by the product code.
            var products = _selected.Select(x => new ProductionOrderRecipeChoice
            {
                Odabrano = true,
                ReceptId = x.ReceptId,
                NazivGp = $"{x.SifraGp} - {x.NazivGp}",
                Jmj = x.Jmj,
                Kolicina = x.Kolicina,
            }).ToList();

            if (_editingOrder == null)
                CreatedOrderId = await _svc.CreateOrderAsync(unit.JedinicaId, dpDatum.SelectedDate ?? DateTime.Today, txtNapomena.Text, products);
            else
            {
                await _svc.UpdateOrderAsync(_editingOrder.NalogId, unit.JedinicaId,
                    dpDatum.SelectedDate ?? DateTime.Today, txtNapomena.Text, products);
                CreatedOrderId = _editingOrder.NalogId;
            }
            // Closes the dialog only on success; after an exception the window stays open with the
            // rows intact.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Proizvodnja", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnSaveOrder.IsEnabled = true;
        }
    }

    /// <summary>
    /// A plain property holder without change notification, which is why the grid is refreshed by
    /// hand after edits.
    /// </summary>
    private sealed class OrderGpRow
    {
        public int ReceptId { get; set; }
        public int SifraGp { get; set; }
        public string NazivGp { get; set; } = "";
        public string Jmj { get; set; } = "KOM";
        public decimal Kolicina { get; set; } = 1;
    }
}
