/*
 * WPF windows for the production module. A modal dialog reverses or stornos a production journal
 * through ProductionService and reports the service's message, and a companion method shows that
 * journal's history in a read-only grid. A setup window lists production units and cost types and
 * edits cost types in an inline form. Its unit editor works on a copy of a unit, picks the two
 * warehouses from lists the service loads, and can open a warehouse editor. After any child dialog
 * returns true, the parent reloads its lists from the service and restores the selection by code.
 */
using talriNix.Models;
using talriNix.Services;
using System; using System.Linq; using System.Windows; using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media;

namespace talriNix.Views;

/// <summary>
/// One dialog serves both modes: the storno flag picks the title and explanatory text, and decides
/// whether the date and refund fields can be edited.
/// </summary>
public sealed class ProductionReversalDialog : Window {
    readonly DatePicker _date = new() { SelectedDate = DateTime.Today, Margin = new Thickness(0,4,0,10) };
    readonly TextBox _reason = new() { MaxLength = 200, MinHeight = 60, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,10) };
    readonly TextBox _refund = new() { MaxLength = 80, Margin = new Thickness(0,4,0,12) };
    readonly Button _ok = new() { Content = "IZVRŠI", Padding = new Thickness(22,8,22,8), HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// The constructor is private, so callers open the dialog through Run.
    /// </summary>
    ProductionReversalDialog(ProductionService svc, int journal, bool storno) {
        Title = storno ? "Storno proizvodnog dokumenta" : "Rasknjižavanje proizvodnog dokumenta"; Width = 550; Height = 410; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(20), Background = Brushes.White }; Background = Brushes.White; Foreground = Brushes.Black; Content = panel;
        panel.Children.Add(new TextBlock { Text = storno ? "Novi obrnuti dokumenti, GK i KIF u otvorenom periodu. Originali ostaju sačuvani." : "Vraćaju se zapamćene količine i cijene svih povezanih dokumenata. Kasniji promet zahtijeva storno.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) });
        // In the non-storno mode the picker is disabled, but its value (today by default) is still
        // passed to the service.
        panel.Children.Add(new TextBlock { Text = "Datum storna (otvoren period)" }); panel.Children.Add(_date); _date.IsEnabled = storno;
        panel.Children.Add(new TextBlock { Text = "Razlog poništenja" }); panel.Children.Add(_reason);
        panel.Children.Add(new TextBlock { Text = "Broj fiskalne reklamacije, ako je račun fiskalizovan" }); panel.Children.Add(_refund);
        // When disabled, the refund box keeps its default text, and that text is still sent after
        // Trim.
        _refund.IsEnabled = storno;
        panel.Children.Add(_ok);
        _ok.Click += async (_, __) => {
            // The button is disabled while the service call runs, so a second click cannot start a
            // second reversal.
            _ok.IsEnabled = false;
            try {
                // The date falls back to today if the picker was cleared. The reason is sent as
                // typed, while the refund number is trimmed.
                var msg = await svc.ReverseProductionAsync(journal, storno, _date.SelectedDate ?? DateTime.Today, _reason.Text, _refund.Text.Trim());
                // Setting DialogResult closes the dialog and makes ShowDialog return true. If the
                // service throws, the error is shown and the dialog stays open for another try.
                MessageBox.Show(this, msg, Title); DialogResult = true;
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { _ok.IsEnabled = true; }
        };
    }
    /// <summary>
    /// This returns true only when the service call succeeded. Closing the window any other way
    /// makes ShowDialog return false or null, and both map to false.
    /// </summary>
    public static bool Run(Window owner, ProductionService svc, int journal, bool storno) => new ProductionReversalDialog(svc, journal, storno) { Owner = owner }.ShowDialog() == true;

    public static async System.Threading.Tasks.Task ShowHistoryAsync(Window owner, ProductionService svc, int journal) {
        var t = await svc.ProductionHistoryAsync(journal);
        // Columns are generated from whatever columns the table returned by ProductionHistoryAsync
        // holds.
        var g = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, ItemsSource = t.DefaultView, Margin = new Thickness(12), CanUserAddRows = false };
        var w = new Window { Title = $"Historija proizvodnog knjiženja — GK {journal}", Width = 1050, Height = 430, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = g }; w.ShowDialog();
    }
}

public partial class ProductionSetupWindow : Window {
    readonly ProductionService _svc;
    /// <summary>
    /// When this is null, SaveCost_Click creates a new cost type instead of updating an existing
    /// one.
    /// </summary>
    ProductionCostType? _selectedCost;
    List<ProductionUnit> _units = new();
    List<ProductionCostType> _costs = new();

    public ProductionSetupWindow(ProductionService svc) {
        InitializeComponent(); _svc = svc;
        Loaded += async (_, __) => await ReloadAsync();
    }

    /// <summary>
    /// Both lists are replaced with fresh objects from the service and rebound to the grids.
    /// </summary>
    async System.Threading.Tasks.Task ReloadAsync() {
        _units = await _svc.GetUnitsAsync(false);
        _costs = await _svc.GetCostTypesAsync();
        gridUnits.ItemsSource = _units;
        gridCosts.ItemsSource = _costs;
    }

    void NewUnit_Click(object s, RoutedEventArgs e) {
        // The reload is started without being awaited, so the handler returns at once.
        if (new ProductionUnitEditWindow(_svc) { Owner = this }.ShowDialog() == true)
            _ = ReloadAsync();
    }

    void EditUnit_Click(object s, RoutedEventArgs e) {
        if (gridUnits.SelectedItem is not ProductionUnit u) {
            MessageBox.Show("Odaberite proizvodnu jedinicu."); return;
        }
        if (new ProductionUnitEditWindow(_svc, u) { Owner = this }.ShowDialog() == true)
            _ = ReloadAsync();
    }

    void Units_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e) {
        // A double-click reuses the edit handler. That handler only reads the grid selection, so
        // it ignores the arguments passed here.
        EditUnit_Click(s, new RoutedEventArgs());
    }

    void Cost_Changed(object s, SelectionChangedEventArgs e) {
        // A deselection (for example when the grids are rebound) returns early, so the form and
        // _selectedCost keep their last values.
        if (gridCosts.SelectedItem is not ProductionCostType sel) return;
        _selectedCost = sel;
        txtCostName.Text = _selectedCost.Naziv;
        txtCostAccount.Text = _selectedCost.Konto;
        chkCostActive.IsChecked = _selectedCost.Aktivan;
    }

    void NewCost_Click(object s, RoutedEventArgs e) {
        // Clearing the selection makes the next save build a new ProductionCostType from the form.
        _selectedCost = null;
        txtCostName.Text = "";
        txtCostAccount.Text = "";
        chkCostActive.IsChecked = true;
        txtCostName.Focus();
    }

    async void SaveCost_Click(object s, RoutedEventArgs e) {
        var name = txtCostName.Text.Trim();
        if (name.Length == 0) {
            MessageBox.Show("Unesite naziv troška.");
            return;
        }
        // An existing cost type is changed in place on the instance bound to the grid. If the save
        // fails, that instance already holds the typed values until the next reload.
        var c = _selectedCost ?? new ProductionCostType();
        c.Naziv = name;
        c.Konto = txtCostAccount.Text.Trim();
        // IsChecked is nullable, and only an explicit true counts as active.
        c.Aktivan = chkCostActive.IsChecked == true;
        try {
            await _svc.SaveCostTypeAsync(c);
            await ReloadAsync();
            MessageBox.Show("Vrsta troška je sačuvana.");
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

public partial class ProductionUnitEditWindow : Window {
    readonly ProductionService _svc;
    readonly ProductionUnit _u;
    List<ProductionWarehouseItem> _mat = new();
    List<ProductionWarehouseItem> _gp = new();
    public ProductionUnitEditWindow(ProductionService svc, ProductionUnit? unit = null) {
        InitializeComponent(); _svc = svc;
        // Edits go to a copy, so the caller's object is not modified. The setup window picks up
        // changes by reloading after a true result.
        _u = unit != null ? new ProductionUnit {
            JedinicaId = unit.JedinicaId, Sifra = unit.Sifra, Naziv = unit.Naziv,
            TipRadneJedinice = unit.TipRadneJedinice, SifRadneJedinice = unit.SifRadneJedinice,
            TipMagMaterijal = unit.TipMagMaterijal, MagIdMaterijal = unit.MagIdMaterijal,
            TipObjGp = unit.TipObjGp, SifObjGp = unit.SifObjGp, TipDokMatIzlaz = unit.TipDokMatIzlaz,
            TipDokGpUlaz = unit.TipDokGpUlaz, Aktivan = unit.Aktivan
        } : new ProductionUnit();
        Loaded += async (_, __) => await LoadUiAsync();
    }
    async System.Threading.Tasks.Task LoadUiAsync() {
        txtSifra.Text = _u.Sifra; txtNaziv.Text = _u.Naziv; txtTipRJ.Text = _u.TipRadneJedinice;
        txtSifRJ.Text = _u.SifRadneJedinice.ToString(); txtTipDokMat.Text = _u.TipDokMatIzlaz.ToString();
        txtTipDokGp.Text = _u.TipDokGpUlaz.ToString(); chkAktivan.IsChecked = _u.Aktivan;
        await ReloadWarehouses();
        // Each warehouse is reselected by matching its code against the unit's stored value. If no
        // item matches, the combo stays empty and Save_Click refuses until one is chosen.
        cmbMatWarehouse.SelectedItem = _mat.FirstOrDefault(x => x.Sifra == _u.MagIdMaterijal);
        cmbGpWarehouse.SelectedItem = _gp.FirstOrDefault(x => x.Sifra == _u.SifObjGp);
    }
    async System.Threading.Tasks.Task ReloadWarehouses() {
        // Type code "S" loads the material list and "G" loads the other warehouse list. The combos
        // are rebound to the new objects.
        _mat = await _svc.GetWarehousesAsync("S");
        _gp = await _svc.GetWarehousesAsync("G");
        cmbMatWarehouse.ItemsSource = _mat;
        cmbGpWarehouse.ItemsSource = _gp;
    }
    async void NewMatWarehouse_Click(object s, RoutedEventArgs e) {
        var w = new ProductionWarehouseEditWindow(_svc, "S", null) { Owner = this };
        if (w.ShowDialog() == true) {
            await ReloadWarehouses();
            // After the reload, the new warehouse is selected by the code the editor reports. If
            // Created is null, nothing matches and the selection is cleared.
            cmbMatWarehouse.SelectedItem = _mat.FirstOrDefault(x => x.Sifra == w.Created?.Sifra);
        }
    }
    async void EditGpWarehouse_Click(object s, RoutedEventArgs e) {
        if (cmbGpWarehouse.SelectedItem is not ProductionWarehouseItem selected) return;
        var w = new ProductionWarehouseEditWindow(_svc, selected.Tip, selected) { Owner = this };
        if (w.ShowDialog() == true) {
            await ReloadWarehouses();
            // The selection is matched by code rather than by reference, because the reload
            // replaced every item object.
            cmbGpWarehouse.SelectedItem = _gp.FirstOrDefault(x => x.Sifra == selected.Sifra);
        }
    }
    async void NewGpWarehouse_Click(object s, RoutedEventArgs e) {
        var w = new ProductionWarehouseEditWindow(_svc, "G", null) { Owner = this };
        if (w.ShowDialog() == true) {
            await ReloadWarehouses();
            cmbGpWarehouse.SelectedItem = _gp.FirstOrDefault(x => x.Sifra == w.Created?.Sifra);
        }
    }
    async void Save_Click(object s, RoutedEventArgs e) {
        if (cmbMatWarehouse.SelectedItem is not ProductionWarehouseItem mat ||
            cmbGpWarehouse.SelectedItem is not ProductionWarehouseItem gp) {
            MessageBox.Show("Odaberite oba skladišta."); return;
        }
        // All three fields must parse as integers. Nothing is written to the copy until every
        // check passes.
        if (!int.TryParse(txtSifRJ.Text, out var rj) ||
            !int.TryParse(txtTipDokMat.Text, out var dmat) ||
            !int.TryParse(txtTipDokGp.Text, out var dgp)) {
            MessageBox.Show("Šifre i tipovi dokumenata moraju biti brojevi."); return;
        }
        _u.Sifra = txtSifra.Text.Trim();
        _u.Naziv = txtNaziv.Text.Trim();
        // The first character of the trimmed input is kept, and "P" is appended so empty input
        // still yields one character: "" gives "P", and "ab" gives "a".
        _u.TipRadneJedinice = (txtTipRJ.Text.Trim() + "P")[..1];
        _u.SifRadneJedinice = rj;
        // The type and code stored on the unit come from the chosen warehouse items, not from
        // typed text.
        _u.TipMagMaterijal = mat.Tip; _u.MagIdMaterijal = mat.Sifra;
        _u.TipObjGp = gp.Tip; _u.SifObjGp = gp.Sifra;
        _u.TipDokMatIzlaz = dmat; _u.TipDokGpUlaz = dgp;
        _u.Aktivan = chkAktivan.IsChecked == true;
        // If the save throws, the window stays open. The copy already holds the new values, and
        // the next save overwrites them.
        try { await _svc.SaveUnitAsync(_u); DialogResult = true; }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
