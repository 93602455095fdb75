/*
 * Drives a production window. LoadAllAsync pulls the schema, settings, recipes, cost types, units,
 * orders and both warehouse lists from one ProductionService. It then picks a material warehouse
 * and a GP warehouse, from the stored preference or else the first entry, and pushes everything
 * into grids, combo boxes and the dashboard. The in-memory lists held in fields are what the
 * grids, searches and report pickers read, so handlers that change data call LoadAllAsync
 * afterwards to rebuild them. Report handlers fetch a DataTable and hand it to ShowReport, which
 * stores it with a kind tag that decides which totals and drill-down cards apply.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views;

public partial class ProductionWindow : Window
{
    /// <summary>
    /// Selects which subset of _orders ApplyOrderFilter puts into gridOrders; the three toggle
    /// buttons set it and the matching button is shown in bold.
    /// </summary>
    private enum OrderFilter
    {
        All,
        Open,
        Closed
    }

    /// <summary>
    /// Starts at All, so the first load lists every order; it is kept across reloads, so
    /// LoadAllAsync reapplies the last chosen filter through ApplyLists.
    /// </summary>
    private OrderFilter _orderFilter = OrderFilter.All;

    /// <summary>
    /// Row model for the monthly production chart; Percent is already scaled to 0–100 against the
    /// largest month by LoadDashboardAsync.
    /// </summary>
    private sealed class ChartBar
    {
        public double Percent { get; init; }

        public string Label { get; init; } = "";

        public string ValueText { get; init; } = "";
    }

    /// <summary>
    /// Item type for the report material picker; Display combines Id and Naziv (for example "12 -
    /// Naziv") so both can be seen in one combo entry.
    /// </summary>
    private sealed class ReportMaterialChoice
    {
        public int Id { get; init; }

        public string Naziv { get; init; } = "";

        public string Display => $"{Id} - {Naziv}";
    }

    /// <summary>
    /// Item type for the report GP picker; Id holds the SifRob of a _gpLager row, which is the Id
    /// of the GP flow line it came from.
    /// </summary>
    private sealed class ReportGpChoice
    {
        public int Id { get; init; }

        public string Naziv { get; init; } = "";

        public string Display => $"{Id} - {Naziv}";
    }

    /// <summary>
    /// Single service instance shared by this window and passed to every child dialog it opens, so
    /// they all go through the same ProductionService object.
    /// </summary>
    private readonly ProductionService _svc = new();
    /// <summary>
    /// Recipes shown in gridRecipes; ShowSelectedRecipe overwrites line prices in place from
    /// _materials each time a recipe is selected.
    /// </summary>
    private List<ProductionRecipe> _recipes = new();
    /// <summary>
    /// Materials of the currently selected material warehouse; replaced by LoadAllAsync and
    /// MaterialWarehouse_Changed, and used for recipe prices, the material search and the report
    /// material picker.
    /// </summary>
    private List<ProductionMaterialItem> _materials = new();
    /// <summary>
    /// GP items of the selected GP warehouse as returned by GetGpForWarehouseAsync; only passed to
    /// the recipe edit window, while the grid uses _gpLager.
    /// </summary>
    private List<ProductionGpItem> _gp = new();
    /// <summary>
    /// GP rows built from flow lines with their Nc as Cijena, then given sales prices by
    /// FillGpSalesPricesAsync; this is the list gridGp, the GP search and the report GP picker
    /// read.
    /// </summary>
    private List<ProductionGpItem> _gpLager = new();
    private List<ProductionCostType> _costTypes = new();
    /// <summary>
    /// Settings loaded first in LoadAllAsync because their warehouse codes are the fallback when no
    /// warehouse preference is stored; SaveSettings_Click replaces the whole object.
    /// </summary>
    private ProductionSettings _settings = new();
    /// <summary>
    /// Cost type being edited; null means SaveCost_Click creates a new ProductionCostType instead
    /// of updating an existing one.
    /// </summary>
    private ProductionCostType? _selectedCost;
    private List<talriNix.Models.ProductionUnit> _units = new();
    private List<talriNix.Models.ProductionOrder> _orders = new();
    private List<ProductionWarehouseItem> _matWarehouses = new();
    private List<ProductionWarehouseItem> _gpWarehouses = new();
    /// <summary>
    /// Table behind gridReport; its DefaultView carries the search filter, and totals, printing and
    /// card lookups all read from it.
    /// </summary>
    private DataTable? _reportData;
    /// <summary>
    /// Tag naming the current report, such as MAT_STOCK, GP_CARD or VARIANCE; UpdateReportTotals
    /// and ReportSelection_Changed branch on it, and an empty tag gives only the generic totals.
    /// </summary>
    private string _reportKind = "";
    /// <summary>
    /// Report title without the row-count suffix ShowReport appends to the visible title.
    /// </summary>
    private string _reportBaseTitle = "";

    /// <summary>
    /// Wires the warehouse-preference handlers and defers all data loading to the Loaded event, so
    /// no service call runs before the window exists.
    /// </summary>
    public ProductionWindow()
    {
        InitializeComponent();

        // Runs on any selection change, including the ones LoadAllAsync makes when it sets
        // SelectedItem, so the chosen material warehouse Sifra is handed to
        // WarehouseUiPreference.Save under the ProizvodnjaMaterijal key each time.
        cmbMaterialWarehouse.SelectionChanged += (_, _) =>
        {
            if (cmbMaterialWarehouse.SelectedItem is ProductionWarehouseItem pw)
                WarehouseUiPreference.Save("ProizvodnjaMaterijal", pw.Sifra);
        };
        // Same for the GP combo under the ProizvodnjaGP key; LoadAllAsync later reads both keys to
        // reselect the warehouses.
        cmbGpWarehouse.SelectionChanged += (_, _) =>
        {
            if (cmbGpWarehouse.SelectedItem is ProductionWarehouseItem gw)
                WarehouseUiPreference.Save("ProizvodnjaGP", gw.Sifra);
        };
        // The whole initial load happens here; exceptions are caught inside LoadAllAsync, so the
        // async void lambda does not surface them.
        Loaded += async (_, _) => await LoadAllAsync();
        gridRecipes.SelectionChanged += (_, _) => ShowSelectedRecipe();
        gridCostTypes.SelectionChanged += (_, _) => LoadSelectedCost();
    }

    /// <summary>
    /// Rebuilds all window state in a fixed order: schema, settings, lists, warehouse choice,
    /// warehouse contents, then the grids and combos. Any exception stops the remaining steps,
    /// shows one message box and leaves the fields already assigned in place; the wait cursor is
    /// reset in finally in all cases.
    /// </summary>
    private async Task LoadAllAsync()
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            txtStatus.Text = "Učitavanje proizvodnje...";

            // Runs before any read so the later queries find the tables they need.
            await _svc.EnsureSchemaAsync();
            // Must precede the warehouse selection below, because Read falls back to
            // MagIdMaterijal and SifObjGp from these settings.
            _settings = await _svc.GetSettingsAsync();
            _recipes = await _svc.GetRecipesAsync();
            _costTypes = await _svc.GetCostTypesAsync();
            _units = await _svc.GetUnitsAsync();
            _orders = await _svc.GetOrdersAsync();
            _matWarehouses = await _svc.GetWarehousesAsync("S");
            _gpWarehouses = await _svc.GetWarehousesAsync("G");

            // Prefers the stored preference, else the settings code, else the first warehouse; if
            // no material warehouses exist selMat is null and the material list is empty.
            var selMat = _matWarehouses.FirstOrDefault(x => x.Sifra == WarehouseUiPreference.Read("ProizvodnjaMaterijal", _settings.MagIdMaterijal))
                ?? _matWarehouses.FirstOrDefault();
            var selGp = _gpWarehouses.FirstOrDefault(x => x.Sifra == WarehouseUiPreference.Read("ProizvodnjaGP", _settings.SifObjGp))
                ?? _gpWarehouses.FirstOrDefault();
            // Materials are loaded for the chosen warehouse only, so everything that reads
            // _materials reflects that single warehouse.
            _materials = selMat == null
                ? new List<ProductionMaterialItem>()
                : await _svc.GetMaterialsForWarehouseAsync(selMat.Tip, selMat.Sifra, _settings);
            _gp = selGp == null
                ? new List<ProductionGpItem>()
                : await _svc.GetGpForWarehouseAsync(selGp.Tip, selGp.Sifra, _settings);
            // RobaSif gets -1 when the flow line has no SifRob; EditGpSalesPrice_Click treats a
            // negative value as a missing link and refuses to edit.
            _gpLager = selGp == null
                ? new List<ProductionGpItem>()
                : (await _svc.GetGpFlowLinesWithNcAsync(selGp.Tip, selGp.Sifra)).Select(x => new ProductionGpItem
                {
                    SifRob = x.Id, RobaSif = x.SifRob ?? -1, Naziv = x.Naziv, Jmj = x.Jmj, Stanje = x.Stanje, Cijena = x.Nc
                }).ToList();
            // Fills sales prices into the _gpLager objects after they are built, so it must run
            // before ApplyLists binds them.
            await _svc.FillGpSalesPricesAsync(_gpLager);

            // Grids are bound before the combos below get their items and selection, so the
            // selection changes raised there see fresh lists.
            ApplyLists();
            LoadSettingsToUi();
            await LoadDashboardAsync();

            // Setting ItemsSource and SelectedItem raises SelectionChanged, which runs the
            // constructor handlers and saves the same preference again.
            cmbMaterialWarehouse.ItemsSource = _matWarehouses;
            cmbMaterialWarehouse.SelectedItem = selMat;
            cmbGpWarehouse.ItemsSource = _gpWarehouses;
            cmbGpWarehouse.SelectedItem = selGp;
            cmbReportMatWarehouse.ItemsSource = _matWarehouses;
            cmbReportMatWarehouse.SelectedItem = selMat;
            cmbReportGpWarehouse.ItemsSource = _gpWarehouses;
            cmbReportGpWarehouse.SelectedItem = selGp;
            // The report unit list starts with a synthetic entry with JedinicaId 0 meaning all
            // units; report handlers turn any id of 0 or less into a null unit filter, and
            // inactive units are left out.
            cmbReportUnit.ItemsSource = new[]
                {
                    new talriNix.Models.ProductionUnit { JedinicaId = 0,
                        Naziv = "Sve proizvodnje",
                        Sifra = "*"
                    }
                }
                .Concat(_units.Where(x => x.Aktivan))
                .ToList();

            cmbReportUnit.SelectedIndex = 0;
            RefreshReportMaterialChoices();
            RefreshReportGpChoices();
            // Report period defaults to 1 January of the current year through today, matching the
            // fallback in ReportDates.
            dpReportFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            dpReportTo.SelectedDate = DateTime.Today;

            txtStatus.Text =
                $"Baza: {talriNix.Services.AppSession.Firma?.Baza} • kompatibilni MFC šifarnici učitani";
        }
        catch (Exception ex)
        {
            // The message carries only ex.Message; the window stays open with whatever data the
            // earlier steps assigned.
            MessageBox.Show("Ne mogu otvoriti proizvodnju.\n\n" + ex.Message, "talriNix • Proizvodnja",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Binds every main grid to the current field lists and refreshes the header counters; the cost
    /// counter counts only active cost types, while the others count all rows.
    /// </summary>
    private void ApplyLists()
    {
        gridRecipes.ItemsSource = _recipes;
        gridMaterials.ItemsSource = _materials;
        gridGp.ItemsSource = _gpLager;
        gridCostTypes.ItemsSource = _costTypes;
        gridUnits.ItemsSource = _units;
        ApplyOrderFilter();
        txtBrojRecepata.Text = _recipes.Count.ToString();
        txtBrojMaterijala.Text = _materials.Count.ToString();
        txtBrojGp.Text = _gpLager.Count.ToString();
        txtBrojTroskova.Text = _costTypes.Count(x => x.Aktivan).ToString();
        ShowSelectedRecipe();
    }

    /// <summary>
    /// Shows the selected recipe with its lines and costs. With no selection it blanks the panel
    /// and returns. Before display it copies each line's price from the material with the same
    /// Sifra in the current warehouse; lines whose MatId is not found keep their previous Cijena.
    /// </summary>
    private void ShowSelectedRecipe()
    {
        if (gridRecipes.SelectedItem is not ProductionRecipe recipe)
        {
            txtRecipeTitle.Text = "Odaberite sastavnicu";
            txtRecipeInfo.Text = "";
            gridRecipeLines.ItemsSource = null;
            listRecipeCosts.ItemsSource = null;
            return;
        }

        // Requires unique Sifra values in _materials, since ToDictionary throws on duplicate keys.
        var materialPrices = _materials.ToDictionary(x => x.Sifra);
        foreach (var line in recipe.Stavke)
            if (materialPrices.TryGetValue(line.MatId, out var material))
                line.Cijena = material.Cijena;

        txtRecipeTitle.Text = $"{recipe.SifRobGp} • {recipe.NazivGp}";
        txtRecipeInfo.Text = $"Receptura za {recipe.Kolicina:N3} {recipe.Jmj}  •  {recipe.Opis}";
        // The same Stavke list is rebound after its prices were changed, so clearing ItemsSource
        // first forces the grid to read the new values.
        gridRecipeLines.ItemsSource = null;
        gridRecipeLines.ItemsSource = recipe.Stavke;
        // Costs are shown as plain text lines, for example "Rad: 12.50 KM", so this list is
        // display only.
        listRecipeCosts.ItemsSource = recipe.Troskovi
            .Select(c => $"{c.Naziv}: {c.Iznos:N2} KM")
            .ToList();
    }


    /// <summary>
    /// Recomputes the three counter buttons and the grid contents from _orders. An order is closed
    /// only when Status equals ZATVOREN ignoring case; every other status, including null, counts
    /// as open, so open plus closed always equals the total.
    /// </summary>
    private void ApplyOrderFilter()
    {
        int open = _orders.Count(x => !string.Equals(x.Status, "ZATVOREN", StringComparison.OrdinalIgnoreCase));
        int closed = _orders.Count - open;
        btnOrdersAll.Content = $"Svi: {_orders.Count}";
        btnOrdersOpen.Content = $"Otvoreni: {open}";
        btnOrdersClosed.Content = $"Zatvoreni: {closed}";

        // Open and Closed build new filtered lists, while All binds _orders itself.
        gridOrders.ItemsSource = _orderFilter switch
        {
            OrderFilter.Open => _orders.Where(x => !string.Equals(x.Status, "ZATVOREN", StringComparison.OrdinalIgnoreCase)).ToList(),
            OrderFilter.Closed => _orders.Where(x => string.Equals(x.Status, "ZATVOREN", StringComparison.OrdinalIgnoreCase)).ToList(),
            _ => _orders
        };

        btnOrdersAll.FontWeight = _orderFilter == OrderFilter.All ? FontWeights.Bold : FontWeights.Normal;
        btnOrdersOpen.FontWeight = _orderFilter == OrderFilter.Open ? FontWeights.Bold : FontWeights.Normal;
        btnOrdersClosed.FontWeight = _orderFilter == OrderFilter.Closed ? FontWeights.Bold : FontWeights.Normal;
    }

    /// <summary>
    /// Each of the three filter buttons only sets _orderFilter and reapplies it; no data is
    /// reloaded.
    /// </summary>
    private void OrdersAll_Click(object s, RoutedEventArgs e)
    {
        _orderFilter = OrderFilter.All;
        ApplyOrderFilter();
    }

    private void OrdersOpen_Click(object s, RoutedEventArgs e)
    {
        _orderFilter = OrderFilter.Open;
        ApplyOrderFilter();
    }

    private void OrdersClosed_Click(object s, RoutedEventArgs e)
    {
        _orderFilter = OrderFilter.Closed;
        ApplyOrderFilter();
    }

    /// <summary>
    /// Opens the sales price dialog for the GP row selected in gridGp in the selected GP warehouse,
    /// and reloads everything when the dialog reports a change.
    /// </summary>
    private async void EditGpSalesPrice_Click(object sender, RoutedEventArgs e)
    {
        if (gridGp.SelectedItem is not ProductionGpItem gp ||
            cmbGpWarehouse.SelectedItem is not ProductionWarehouseItem warehouse)
        {
            MessageBox.Show("Označite gotov proizvod i skladište.");
            return;
        }

        // A negative RobaSif is the -1 marker set when the flow line had no SifRob.
        if (gp.RobaSif < 0)
        {
            MessageBox.Show("GP nema vezu KPOpis.SIFPROIZV → Robe. Prvo uredite vezu u sastavnici.");
            return;
        }

        try
        {
            // Passes the row's current Cijena as the starting value; dialog errors end up in the
            // catch below.
            if (await GpSalesPriceDialog.EditAsync(this, _svc, gp.SifRob, gp.Naziv, gp.Cijena, warehouse.Tip, warehouse.Sifra))
                await LoadAllAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Prodajna cijena GP");
        }
    }

    /// <summary>
    /// Opens the documents window for the selected GP warehouse, or the first one if none is
    /// selected; GoGp_Click does the same.
    /// </summary>
    private void GoOrders_Click(object s, RoutedEventArgs e)
    {
        var wh = cmbGpWarehouse.SelectedItem as ProductionWarehouseItem ?? _gpWarehouses.FirstOrDefault();
        if (wh == null)
        {
            MessageBox.Show("Nema GP skladišta.");
            return;
        }

        new ProductionDocumentsWindow(_svc, wh)
            { Owner = this }.ShowDialog();

        // The reload is started without awaiting; LoadAllAsync handles its own exceptions.
        _ = LoadAllAsync();
    }

    /// <summary>
    /// Switches to the tab at index 4; the target depends on the tab order in the XAML.
    /// </summary>
    private void GoMaterials_Click(object s, RoutedEventArgs e)
    {
        tabs.SelectedIndex = 4;
    }

    /// <summary>
    /// Same flow as GoOrders_Click: selected or first GP warehouse, documents window, then a reload
    /// once the dialog closes.
    /// </summary>
    private void GoGp_Click(object s, RoutedEventArgs e)
    {
        var wh = cmbGpWarehouse.SelectedItem as ProductionWarehouseItem ?? _gpWarehouses.FirstOrDefault();
        if (wh == null)
        {
            MessageBox.Show("Nema GP skladišta.");
            return;
        }

        new ProductionDocumentsWindow(_svc, wh)
            { Owner = this }.ShowDialog();

        _ = LoadAllAsync();
    }

    /// <summary>
    /// Finds the reports tab by its header text, so renaming that header makes this button do
    /// nothing.
    /// </summary>
    private void GoReports_Click(object s, RoutedEventArgs e)
    {
        if (tabs.Items.OfType<TabItem>().FirstOrDefault(x => (x.Header?.ToString() ?? "") == "Izvještaji") is { } report)
            tabs.SelectedItem = report;
    }

    /// <summary>
    /// Setup changes can alter units and warehouses, so the whole window is reloaded after the
    /// dialog closes, whatever its result.
    /// </summary>
    private void OpenProductionSetup_Click(object s, RoutedEventArgs e)
    {
        new ProductionSetupWindow(_svc) { Owner = this }.ShowDialog();
        _ = LoadAllAsync();
    }

    private void OpenMaterial_Click(object s, RoutedEventArgs e)
    {
        new MaterialWindow { Owner = this }.ShowDialog();
        _ = LoadAllAsync();
    }

    /// <summary>
    /// Full reload on demand; LoadAllAsync catches its own errors.
    /// </summary>
    private async void Refresh_Click(object s, RoutedEventArgs e) => await LoadAllAsync();

    /// <summary>
    /// Fills the dashboard tiles for 1 January of this year through today and builds the monthly
    /// chart. Any failure only clears the chart, and the tiles keep their old text.
    /// </summary>
    private async Task LoadDashboardAsync()
    {
        try
        {
            var from = new DateTime(DateTime.Today.Year, 1, 1);
            var data = await _svc.GetProductionDashboardAsync(from, DateTime.Today);
            txtDashOpen.Text = data.OpenOrders.ToString();
            txtDashClosed.Text = data.ClosedOrders.ToString();
            txtDashProduction.Text = $"{data.ProductionValue:N2} KM";
            txtDashSales.Text = $"{data.SalesValue:N2} KM";
            // Production posting issues come from ErpStatusService; a non-zero count tints the
            // issues button LemonChiffon, zero tints it Honeydew.
            var snap = await new ErpStatusService().LoadAsync();
            txtDashIssues.Text = snap.ProductionPostingIssues.ToString();
            btnProdIssues.Background = snap.ProductionPostingIssues > 0 ? System.Windows.Media.Brushes.LemonChiffon : System.Windows.Media.Brushes.Honeydew;
            // Bars are scaled against the largest month, with at least 1 as divisor: months of 500
            // and 1000 give 50% and 100%, and an all-zero year gives 0% bars instead of dividing
            // by zero.
            var max = data.Monthly.Count == 0 ? 1m : Math.Max(1m, data.Monthly.Max(x => x.Produced));
            chartProduction.ItemsSource = data.Monthly.Select(x => new ChartBar
            {
                Label = x.Label,
                Percent = (double)Math.Min(100m, x.Produced / max * 100m),
                ValueText = $"{x.Produced:N2} KM"
            }).ToList();
        }
        catch
        {
            // Errors are swallowed here so a dashboard failure does not interrupt LoadAllAsync.
            chartProduction.ItemsSource = null;
        }
    }

    /// <summary>
    /// Shows the production control table in the report tab, filling the report state directly
    /// rather than through ShowReport.
    /// </summary>
    private async void ProdIssues_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var dt = await _svc.ProductionControlAsync();
            // Because ShowReport is bypassed, the search text, detail panel and _reportBaseTitle
            // keep their previous state.
            _reportData = dt;
            _reportKind = "CONTROL";
            gridReport.ItemsSource = dt.DefaultView;
            txtReportTitle.Text = "Kontrola proizvodnje • greške knjiženja";
            // Counts rows whose first column is not OK, case-insensitively; a null cell counts as
            // a problem.
            txtReportTotals.Text = $"Problematične kontrole: {dt.AsEnumerable().Count(r => !string.Equals(r[0]?.ToString(), "OK", StringComparison.OrdinalIgnoreCase))}";
            var reportTab = tabs.Items.OfType<TabItem>().FirstOrDefault(x => (x.Header?.ToString() ?? "") == "Izvještaji");
            if (reportTab != null) tabs.SelectedItem = reportTab;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Kontrola proizvodnje"); }
    }

    /// <summary>
    /// Opens the GP flow window for a closed order, using the GP warehouse of the order's
    /// production unit.
    /// </summary>
    private void OrderFlow_Click(object s, RoutedEventArgs e)
    {
        if (gridOrders.SelectedItem is not ProductionOrder order) { MessageBox.Show("Odaberite radni nalog."); return; }
        // Unlike ApplyOrderFilter, this check is an exact, case-sensitive comparison with
        // ZATVOREN.
        if (order.Status != "ZATVOREN") { MessageBox.Show("Prvo zatvorite proizvodni nalog da GP bude zaprimljen na lager."); return; }
        var unit = _units.FirstOrDefault(x => x.JedinicaId == order.JedinicaId);
        if (unit == null) return;
        // If the unit's GP warehouse is not in _gpWarehouses, a temporary item is built from the
        // unit's type and code, with a name such as "GP G/3".
        var wh = _gpWarehouses.FirstOrDefault(x => x.Tip == unit.TipObjGp && x.Sifra == unit.SifObjGp) ?? new ProductionWarehouseItem { Tip = unit.TipObjGp, Sifra = unit.SifObjGp, Naziv = $"GP {unit.TipObjGp}/{unit.SifObjGp}" };
        var flow = new ProductionFlowWindow(_svc, "GP", wh, order) { Owner = this };
        if (flow.ShowDialog() == true) _ = LoadAllAsync();
    }

    /// <summary>
    /// Requires an explicit GP warehouse selection, unlike GoGp_Click, which falls back to the
    /// first warehouse.
    /// </summary>
    private void GpFlow_Click(object s, RoutedEventArgs e)
    {
        if (cmbGpWarehouse.SelectedItem is not ProductionWarehouseItem wh) { MessageBox.Show("Odaberite GP skladište."); return; }
        new ProductionDocumentsWindow(_svc, wh) { Owner = this }.ShowDialog();
        _ = LoadAllAsync();
    }

    /// <summary>
    /// Shares OpenMaterial_Click: opens the material window and reloads afterwards.
    /// </summary>
    private void MaterialFlow_Click(object s, RoutedEventArgs e) => OpenMaterial_Click(s, e);

    /// <summary>
    /// The unit may be null when the order's JedinicaId matches no loaded unit; it is passed on as
    /// found.
    /// </summary>
    private void PrintOrderMaterials_Click(object sender, RoutedEventArgs e)
    {
        if (gridOrders.SelectedItem is not ProductionOrder order)
        {
            MessageBox.Show("Odaberi radni nalog za štampu materijala.");
            return;
        }

        var unit = _units.FirstOrDefault(x => x.JedinicaId == order.JedinicaId);
        talriNix.Services.ProductionPrintService.ShowOrderMaterials(this, order, unit);
    }

    /// <summary>
    /// Prints the selected order with its unit looked up by JedinicaId; null is passed when no unit
    /// matches.
    /// </summary>
    private void PrintOrder_Click(object s, RoutedEventArgs e)
    {
        if (gridOrders.SelectedItem is not ProductionOrder order)
        {
            MessageBox.Show("Odaberite radni nalog za štampu.", "talriNix • Proizvodnja",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var unit = _units.FirstOrDefault(x => x.JedinicaId == order.JedinicaId);
        talriNix.Services.ProductionPrintService.ShowOrder(this, order, unit);
    }
    /// <summary>
    /// The edit window receives the current material, GP and cost lists, so it sees only the
    /// materials of the selected material warehouse.
    /// </summary>
    private void NewRecipe_Click(object s, RoutedEventArgs e)
    {
        if (new ProductionRecipeEditWindow(_svc, _materials, _gp, _costTypes)
            { Owner = this }.ShowDialog() == true) _ = LoadAllAsync();
    }

    /// <summary>
    /// Without a selected recipe nothing happens; a reload follows only when the dialog returns
    /// true.
    /// </summary>
    private void EditRecipe_Click(object s, RoutedEventArgs e)
    {
        if (gridRecipes.SelectedItem is not ProductionRecipe selected) return;

        if (new ProductionRecipeEditWindow(_svc, _materials, _gp, _costTypes, selected)
            { Owner = this }.ShowDialog() == true) _ = LoadAllAsync();
    }

    /// <summary>
    /// Double-click reuses the edit path with a fresh RoutedEventArgs.
    /// </summary>
    private void GridRecipes_DoubleClick(object s, MouseButtonEventArgs e)
    {
        EditRecipe_Click(s, new RoutedEventArgs());
    }

    /// <summary>
    /// Asks for confirmation, then calls DeleteRecipeAsync with the recipe id and reloads; service
    /// errors are shown without reloading.
    /// </summary>
    private async void DeleteRecipe_Click(object s, RoutedEventArgs e)
    {
        if (gridRecipes.SelectedItem is not ProductionRecipe selected) return;

        var result = MessageBox.Show(
            $"Deaktivirati sastavnicu '{selected.NazivGp}'?",
            "talriNix",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            await _svc.DeleteRecipeAsync(selected.ReceptId);
            await LoadAllAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Prints the single selected recipe through the same ShowRecipes call the range print uses.
    /// </summary>
    private void PrintRecipe_Click(object s, RoutedEventArgs e)
    {
        if (gridRecipes.SelectedItem is not ProductionRecipe recipe)
        {
            MessageBox.Show("Odaberite sastavnicu.");
            return;
        }

        talriNix.Services.ProductionPrintService.ShowRecipes(
            this,
            new[] { recipe },
            $"Sastavnica {recipe.SifRobGp} - {recipe.NazivGp}");
    }

    /// <summary>
    /// Prints recipes whose SifRobGp lies in the typed range. An unparsable From becomes 0 and an
    /// unparsable To becomes int.MaxValue, shown as "kraj" in the title. Reversed bounds are
    /// swapped, so From 200 and To 100 prints 100 to 200.
    /// </summary>
    private void PrintRecipeRange_Click(object s, RoutedEventArgs e)
    {
        if (!int.TryParse(txtRecipeFrom.Text, out var from))
            from = 0;

        if (!int.TryParse(txtRecipeTo.Text, out var to))
            to = int.MaxValue;

        if (to < from)
        {
            (from, to) = (to, from);
        }

        // Bounds are inclusive and the output is sorted by code whatever the grid order.
        var selected = _recipes
            .Where(x => x.SifRobGp >= from && x.SifRobGp <= to)
            .OrderBy(x => x.SifRobGp)
            .ToList();

        if (selected.Count == 0)
        {
            MessageBox.Show("Nema sastavnica u zadanom rasponu šifri.");
            return;
        }

        talriNix.Services.ProductionPrintService.ShowRecipes(
            this,
            selected,
            $"Sastavnice {from} - {(to == int.MaxValue ? "kraj" : to.ToString())}");
    }

    /// <summary>
    /// Filters _materials on each keystroke by Naziv or Jmj ignoring case, or by Sifra, SifRob or
    /// Stanje as text; numbers are matched in their ToString form, so a decimal separator has to
    /// match the current culture. Blank input restores the full list.
    /// </summary>
    private void MaterialSearch_Changed(object s, TextChangedEventArgs e)
    {
        var q = txtMatSearch.Text.Trim();
        gridMaterials.ItemsSource = string.IsNullOrWhiteSpace(q) ? _materials : _materials.Where(x =>
            x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Sifra.ToString().Contains(q) ||
            x.Jmj.Contains(q, StringComparison.OrdinalIgnoreCase) || x.SifRob.ToString().Contains(q) ||
            x.Stanje.ToString().Contains(q)).ToList();
    }

    /// <summary>
    /// Same search over _gpLager using Naziv, SifRob, Jmj, Asortiman and Stanje.
    /// </summary>
    private void GpSearch_Changed(object s, TextChangedEventArgs e)
    {
        var q = txtGpSearch.Text.Trim();
        gridGp.ItemsSource = string.IsNullOrWhiteSpace(q) ? _gpLager : _gpLager.Where(x =>
            x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase) || x.SifRob.ToString().Contains(q) ||
            x.Jmj.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Asortiman.ToString().Contains(q) ||
            x.Stanje.ToString().Contains(q)).ToList();
    }

    /// <summary>
    /// Loads the selected cost type into the edit boxes and remembers it; when the selection
    /// clears, the boxes keep their old text while _selectedCost becomes null.
    /// </summary>
    private void LoadSelectedCost()
    {
        _selectedCost = gridCostTypes.SelectedItem as ProductionCostType;
        if (_selectedCost == null) return;
        txtCostName.Text = _selectedCost.Naziv;
        txtCostAccount.Text = _selectedCost.Konto;
    }

    /// <summary>
    /// Clearing _selectedCost makes the next save insert a new cost type.
    /// </summary>
    private void NewCost_Click(object s, RoutedEventArgs e)
    {
        _selectedCost = null;
        txtCostName.Text = "";
        txtCostAccount.Text = "";
        txtCostName.Focus();
    }

    /// <summary>
    /// Saves the edited cost type. The name is required after trimming; the Konto may be empty.
    /// </summary>
    private async void SaveCost_Click(object s, RoutedEventArgs e)
    {
        var naziv = txtCostName.Text.Trim();
        if (naziv.Length == 0)
        {
            MessageBox.Show("Unesite naziv troška.");
            return;
        }

        // With a selection the same object from _costTypes is changed in place, so the grid row
        // shows the edit even if saving fails.
        var cost = _selectedCost ?? new ProductionCostType();
        cost.Naziv = naziv;
        cost.Konto = txtCostAccount.Text.Trim();
        // Saving always marks the cost type active.
        cost.Aktivan = true;
        try
        {
            await _svc.SaveCostTypeAsync(cost);
            await LoadAllAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Creates a material warehouse of type S; after the reload the new one is selected by matching
    /// Tip and Sifra.
    /// </summary>
    private async void NewMatWarehouse_Click(object s, RoutedEventArgs e)
    {
        var w = new ProductionWarehouseEditWindow(_svc, "S") { Owner = this };
        if (w.ShowDialog() == true && w.Created != null)
        {
            await LoadAllAsync();
            cmbMaterialWarehouse.SelectedItem =
                _matWarehouses.FirstOrDefault(x => x.Tip == w.Created.Tip && x.Sifra == w.Created.Sifra);
        }
    }

    /// <summary>
    /// Edits the selected GP warehouse and reselects it after the reload by its original Tip and
    /// Sifra, replacing the selection LoadAllAsync made from preferences.
    /// </summary>
    private async void EditGpWarehouse_Click(object s, RoutedEventArgs e)
    {
        if (cmbGpWarehouse.SelectedItem is not ProductionWarehouseItem current) return;
        var w = new ProductionWarehouseEditWindow(_svc, current.Tip, current) { Owner = this };
        if (w.ShowDialog() == true)
        {
            await LoadAllAsync();
            cmbGpWarehouse.SelectedItem =
                _gpWarehouses.FirstOrDefault(x => x.Tip == current.Tip && x.Sifra == current.Sifra);
        }
    }

    /// <summary>
    /// Same as the material case for GP warehouses of type G; nothing happens unless the dialog
    /// returns true and Created is set.
    /// </summary>
    private async void NewGpWarehouse_Click(object s, RoutedEventArgs e)
    {
        var w = new ProductionWarehouseEditWindow(_svc, "G") { Owner = this };
        if (w.ShowDialog() == true && w.Created != null)
        {
            await LoadAllAsync();
            cmbGpWarehouse.SelectedItem =
                _gpWarehouses.FirstOrDefault(x => x.Tip == w.Created.Tip && x.Sifra == w.Created.Sifra);
        }
    }

    /// <summary>
    /// Reloads only the material list for the chosen warehouse and refreshes what depends on it;
    /// the report material picker is not rebuilt here.
    /// </summary>
    private async void MaterialWarehouse_Changed(object s, SelectionChangedEventArgs e)
    {
        if (cmbMaterialWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
        try
        {
            _materials = await _svc.GetMaterialsForWarehouseAsync(wh.Tip, wh.Sifra, _settings);
            gridMaterials.ItemsSource = _materials;
            txtBrojMaterijala.Text = _materials.Count.ToString();
            // Recipe line prices come from _materials, so the recipe view is redrawn with the new
            // warehouse's prices.
            ShowSelectedRecipe();
            txtStatus.Text = $"Materijalno skladište: {wh.Tip}/{wh.Sifra} - {wh.Naziv}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix");
        }
    }

    /// <summary>
    /// Reloads the GP data for the chosen warehouse, rebuilding _gpLager the same way LoadAllAsync
    /// does, then rebuilds the report GP picker.
    /// </summary>
    private async void GpWarehouse_Changed(object s, SelectionChangedEventArgs e)
    {
        if (cmbGpWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
        try
        {
            _gp = await _svc.GetGpForWarehouseAsync(wh.Tip, wh.Sifra, _settings);
            var lines = await _svc.GetGpFlowLinesWithNcAsync(wh.Tip, wh.Sifra);
            // RobaSif uses -1 for lines without SifRob, the marker EditGpSalesPrice_Click checks.
            _gpLager = lines.Select(x => new ProductionGpItem
            {
                SifRob = x.Id,
                RobaSif = x.SifRob ?? -1,
                Naziv = x.Naziv,
                Jmj = x.Jmj,
                Stanje = x.Stanje,
                Cijena = x.Nc
            }).ToList();
            await _svc.FillGpSalesPricesAsync(_gpLager);
            gridGp.ItemsSource = _gpLager;
            txtBrojGp.Text = _gpLager.Count.ToString();
            RefreshReportGpChoices();
            txtStatus.Text = $"GP skladište: {wh.Tip}/{wh.Sifra} - {wh.Naziv}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix");
        }
    }

    private void ReportUnit_Changed(object s, SelectionChangedEventArgs e)
    {
        // The all-units entry (id 0) and a cleared selection leave both warehouse combos
        // untouched; a real unit selects its own warehouses, or clears a combo when its warehouse
        // is not in the loaded list.
        if (cmbReportUnit.SelectedItem is not ProductionUnit row || row.JedinicaId <= 0) return;
        cmbReportMatWarehouse.SelectedItem = _matWarehouses.FirstOrDefault(x => x.Tip == row.TipMagMaterijal && x.Sifra == row.MagIdMaterijal);
        cmbReportGpWarehouse.SelectedItem = _gpWarehouses.FirstOrDefault(x => x.Tip == row.TipObjGp && x.Sifra == row.SifObjGp);
    }

    /// <summary>
    /// Rebuilds the report material picker from _materials filtered by the find text against Sifra
    /// or Naziv, capped at the first 500 matches. The previous choice is kept when its Id is still
    /// present; otherwise the first row is selected, and nothing is selected when no rows match.
    /// </summary>
    private void RefreshReportMaterialChoices()
    {
        var search = (txtReportMaterialFind?.Text ?? "").Trim();
        var rows = _materials
            .Where(x => string.IsNullOrWhiteSpace(search) || x.Sifra.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) || x.Naziv.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Take(500)
            .Select(x => new ReportMaterialChoice { Id = x.Sifra, Naziv = x.Naziv })
            .ToList();

        // Read before ItemsSource is replaced, because swapping the list clears the selection.
        int? selected = (cmbReportMaterial?.SelectedItem as ReportMaterialChoice)?.Id;
        cmbReportMaterial.ItemsSource = rows;

        if (selected != null)
            cmbReportMaterial.SelectedItem = rows.FirstOrDefault(x => x.Id == selected.Value);

        if (cmbReportMaterial.SelectedItem == null && rows.Count > 0)
            cmbReportMaterial.SelectedIndex = 0;
    }

    /// <summary>
    /// Same as the material picker over _gpLager, matching SifRob or Naziv, with the same 500-row
    /// cap and selection rules.
    /// </summary>
    private void RefreshReportGpChoices()
    {
        var search = (txtReportGpFind?.Text ?? "").Trim();
        var rows = _gpLager
            .Where(x => string.IsNullOrWhiteSpace(search) || x.SifRob.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) || x.Naziv.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Take(500)
            .Select(x => new ReportGpChoice { Id = x.SifRob, Naziv = x.Naziv })
            .ToList();

        int? selected = (cmbReportGp?.SelectedItem as ReportGpChoice)?.Id;
        cmbReportGp.ItemsSource = rows;

        if (selected != null)
            cmbReportGp.SelectedItem = rows.FirstOrDefault(x => x.Id == selected.Value);

        if (cmbReportGp.SelectedItem == null && rows.Count > 0)
            cmbReportGp.SelectedIndex = 0;
    }

    private void ReportMaterialFind_Changed(object s, TextChangedEventArgs e)
    {
        RefreshReportMaterialChoices();
    }

    private void ReportGpFind_Changed(object s, TextChangedEventArgs e)
    {
        RefreshReportGpChoices();
    }

    /// <summary>
    /// Returns the report period as dates without time, using 1 January of this year and today when
    /// the pickers are empty.
    /// </summary>
    private (DateTime Od, DateTime Do) ReportDates()
    {
        var od = (dpReportFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        var ddo = (dpReportTo.SelectedDate ?? DateTime.Today).Date;
        return (od, ddo);
    }

    /// <summary>
    /// Central entry for report handlers: stores the table and kind, clears the search box, binds
    /// the default view, shows the row count in the title, hides the card panel and recomputes
    /// totals.
    /// </summary>
    private void ShowReport(string title, DataTable dt, string kind = "")
    {
        _reportData = dt;
        _reportKind = kind;
        _reportBaseTitle = title;
        // Clearing the search text may trigger ReportSearch_Changed, which then clears the new
        // view's filter; _reportData is already the new table by then.
        txtReportSearch.Text = "";
        gridReport.ItemsSource = dt.DefaultView;
        txtReportTitle.Text = $"{title} • {dt.Rows.Count} redova";
        grpReportDetail.Visibility = Visibility.Collapsed;
        gridReportDetail.ItemsSource = null;
        UpdateReportTotals();
    }

    /// <summary>
    /// Filters the report view by the search text across all columns: each column is converted to
    /// string and matched with LIKE, and the clauses are joined with OR. Single quotes are doubled
    /// so input a'b becomes the literal a''b. A filter expression that DataView rejects clears the
    /// filter instead.
    /// </summary>
    private void ReportSearch_Changed(object s, TextChangedEventArgs e)
    {
        if (_reportData == null) return;
        var q = (txtReportSearch.Text ?? "").Trim().Replace("'", "''");
        if (q.Length == 0)
        {
            _reportData.DefaultView.RowFilter = "";
            UpdateReportTotals();
            return;
        }
        var parts = new List<string>();
        foreach (DataColumn c in _reportData.Columns)
            parts.Add($"CONVERT([{c.ColumnName}], 'System.String') LIKE '%{q}%'");
        try { _reportData.DefaultView.RowFilter = string.Join(" OR ", parts); }
        catch { _reportData.DefaultView.RowFilter = ""; }
        UpdateReportTotals();
    }

    /// <summary>
    /// Turns a cell into a decimal for totals: null, DBNull and unparsable text give 0; parsing
    /// uses the current culture on the value's string form.
    /// </summary>
    private static decimal D(object? v)
    {
        if (v == null || v == DBNull.Value) return 0;
        return decimal.TryParse(Convert.ToString(v), out var d) ? d : 0;
    }

    /// <summary>
    /// Sums a column over the rows visible after the search filter; a missing column gives 0 rather
    /// than an error.
    /// </summary>
    private decimal SumVisible(string col)
    {
        if (_reportData == null || !_reportData.Columns.Contains(col)) return 0;
        decimal sum = 0;
        foreach (DataRowView row in _reportData.DefaultView)
            sum += D(row[col]);
        return sum;
    }

    /// <summary>
    /// Builds the totals line for the current report from the visible rows only, so the figures
    /// follow the search filter. Stock reports total Vrijednost, card reports total Ulaz and Izlaz,
    /// and other reports add their own sums by kind.
    /// </summary>
    private void UpdateReportTotals()
    {
        if (_reportData == null) { txtReportTotals.Text = ""; return; }
        int n = _reportData.DefaultView.Count;
        var txt = $"Prikazano: {n}";
        // An empty kind falls through to the generic Vrijednost branch, so reports passed without
        // a kind still get a total when that column exists.
        if (_reportKind == "MAT_STOCK" || _reportKind == "GP_STOCK")
            txt += $"   •   Ukupna vrijednost: {SumVisible("Vrijednost"):N2} KM";
        else if (_reportKind == "MAT_CARD" || _reportKind == "GP_CARD")
        {
            decimal ulaz = SumVisible("Ulaz");
            decimal izlaz = SumVisible("Izlaz");
            decimal stanje = 0;
            // The closing balance is the Stanje of the last visible row, so with a search filter
            // it is the balance on the last matching row, not of the whole card.
            if (_reportData.DefaultView.Count > 0 && _reportData.Columns.Contains("Stanje"))
                stanje = D(_reportData.DefaultView[_reportData.DefaultView.Count - 1]["Stanje"]);
            txt += $"   •   Ulaz: {ulaz:N3}   •   Izlaz: {izlaz:N3}   •   Završno stanje: {stanje:N3}";
        }
        else if (_reportData.Columns.Contains("Vrijednost"))
            txt += $"   •   Ukupno: {SumVisible("Vrijednost"):N2} KM";
        // VARIANCE, BY_PRODUCT and USAGE lines are appended after the branch above, so a
        // Vrijednost total can appear next to their own sums.
        if (_reportKind == "VARIANCE")
            txt += $"   •   Plan: {SumVisible("Planski trošak"):N2}   •   Stvarno: {SumVisible("Stvarni trošak"):N2}   •   Odstupanje: {SumVisible("Odstupanje"):N2} KM";
        if (_reportKind == "BY_PRODUCT")
            txt += $"   •   Plan kol.: {SumVisible("Plan kol."):N3}   •   Stvarno kol.: {SumVisible("Stvarno kol."):N3}   •   Vrijednost: {SumVisible("Planska vrijednost"):N2} KM";
        if (_reportKind == "USAGE")
            txt += $"   •   Plan: {SumVisible("Plan"):N3}   •   Stvarno: {SumVisible("Stvarno"):N3}   •   Vrijednost: {SumVisible("Vrijednost"):N2} KM";
        txtReportTotals.Text = txt;
    }

    /// <summary>
    /// Opens a card for the clicked row of a stock report: MAT_STOCK loads a material card and
    /// GP_STOCK a GP card for the report warehouse and period. Any other report kind, or a
    /// non-numeric Šifra, hides the detail panel. Errors go to the status line.
    /// </summary>
    private async void ReportSelection_Changed(object s, SelectionChangedEventArgs e)
    {
        if (gridReport.SelectedItem is not DataRowView row) return;
        try
        {
            var (od, ddo) = ReportDates();
            // Uses the warehouse currently in the report combo, which may differ from the one the
            // stock list was built for if the user changed it.
            if (_reportKind == "MAT_STOCK" && cmbReportMatWarehouse.SelectedItem is ProductionWarehouseItem mw &&
                int.TryParse(Convert.ToString(row["Šifra"]), out var matSif))
            {
                grpReportDetail.Header = $"Kartica materijala: {row["Šifra"]} - {row["Naziv"]}";
                gridReportDetail.ItemsSource = (await _svc.GetKarticaMaterijalaAsync(mw.Tip, mw.Sifra, matSif, od, ddo)).DefaultView;
                grpReportDetail.Visibility = Visibility.Visible;
                return;
            }
            if (_reportKind == "GP_STOCK" && cmbReportGpWarehouse.SelectedItem is ProductionWarehouseItem gw &&
                int.TryParse(Convert.ToString(row["Šifra"]), out var gpSif))
            {
                grpReportDetail.Header = $"Kartica GP: {row["Šifra"]} - {row["Naziv"]}";
                gridReportDetail.ItemsSource = (await _svc.GetKarticaAsync(gw.Tip, gw.Sifra, gpSif, od, ddo)).DefaultView;
                grpReportDetail.Visibility = Visibility.Visible;
                return;
            }
            grpReportDetail.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { txtStatus.Text = ex.Message; }
    }

    /// <summary>
    /// Builds the material stock list as an untyped DataTable. Vrijednost is Stanje × Cijena, for
    /// example 4 × 2.50 = 10.00, and Ispod minimuma is DA only when a minimum is set and the stock
    /// is below it.
    /// </summary>
    private async void ReportMaterialStock_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportMatWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
        List<ProductionMaterialItem> list;
        try { list = await _svc.GetMaterialsForWarehouseAsync(wh.Tip, wh.Sifra, _settings); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); return; }
        var dt = new DataTable();
        foreach (var c in new[] { "Šifra", "Naziv", "JMJ", "Stanje", "Cijena", "Vrijednost", "Min. kol.", "Ispod minimuma" })
            dt.Columns.Add(c);
        // Columns are added without types, so values are stored as strings and D parses them back
        // for totals.
        foreach (var m in list)
            dt.Rows.Add(m.Sifra, m.Naziv, m.Jmj, m.Stanje, m.Cijena, m.Stanje * m.Cijena, m.MinKolicina, m.MinKolicina > 0 && m.Stanje < m.MinKolicina ? "DA" : "");
        ShowReport($"Lager lista materijala {wh.Tip}/{wh.Sifra} - {wh.Naziv}", dt, "MAT_STOCK");
    }

    /// <summary>
    /// Shows a material card for the period. The material comes from the report picker first, and
    /// only when that finds nothing from the selected row of a material stock report.
    /// </summary>
    private async void ReportMaterialCard_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportMatWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;

        ProductionMaterialItem? material = null;

        // Looks the pick up in _materials, so a material outside the current material warehouse
        // list is not found.
        if (cmbReportMaterial.SelectedItem is ReportMaterialChoice pick)
            material = _materials.FirstOrDefault(x => x.Sifra == pick.Id);

        if (material == null && gridReport.SelectedItem is DataRowView rowMat &&
            _reportKind == "MAT_STOCK" &&
            int.TryParse(Convert.ToString(rowMat["Šifra"]), out var sif))
        {
            material = _materials.FirstOrDefault(x => x.Sifra == sif);
        }

        if (material == null)
        {
            MessageBox.Show("U izvještajima pronađite i odaberite materijal.");
            return;
        }

        var (od, ddo) = ReportDates();

        DataTable dt;
        try { dt = await _svc.GetKarticaMaterijalaAsync(wh.Tip, wh.Sifra, material.Sifra, od, ddo); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); return; }

        var title = $"Kartica materijala {material.Sifra} - {material.Naziv} • {wh.Naziv}";

        ShowReport(title, dt, "MAT_CARD");
    }

    /// <summary>
    /// Collected material documents for the warehouse and period; no kind is passed, so totals use
    /// the generic Vrijednost rule.
    /// </summary>
    private async void ReportMaterialDocs_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportMatWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
        var (od, ddo) = ReportDates();
        var title = "Dokumenti materijala zbirno • " + wh.Naziv;
        DataTable dt;
        try { dt = await _svc.GetDokumentiMaterijalaAsync(wh.Tip, wh.Sifra, od, ddo); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); return; }
        ShowReport(title, dt);
    }

    /// <summary>
    /// Material traffic per partner for the warehouse and period, shown with the generic totals.
    /// </summary>
    private async void ReportPartner_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportMatWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
        var (od, ddo) = ReportDates();
        var title = "Promet materijala po komitentu • " + wh.Naziv;
        DataTable dt;
        try { dt = await _svc.MaterialByPartnerAsync(wh.Tip, wh.Sifra, od, ddo); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); return; }
        ShowReport(title, dt);
    }

    /// <summary>
    /// Material posting control for the warehouse and period, also without a report kind.
    /// </summary>
    private async void ReportPostingControl_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportMatWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
        var (od, ddo) = ReportDates();
        var title = "Kontrola knjiženja materijala • " + wh.Naziv;
        DataTable dt;
        try { dt = await _svc.MaterialPostingControlAsync(wh.Tip, wh.Sifra, od, ddo); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); return; }
        ShowReport(title, dt);
    }

    /// <summary>
    /// GP stock list from the flow lines, valued at Nc: Vrijednost is Stanje × Nc.
    /// </summary>
    private async void ReportGpStock_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportGpWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
        try
        {
            var lines = await _svc.GetGpFlowLinesWithNcAsync(wh.Tip, wh.Sifra);
            var dt = new DataTable();
            foreach (var c in new[] { "Šifra", "Naziv", "JMJ", "Stanje", "NC/Cijena", "Vrijednost" })
                dt.Columns.Add(c);
            foreach (var l in lines)
                dt.Rows.Add(l.Id, l.Naziv, l.Jmj, l.Stanje, l.Nc, l.Stanje * l.Nc);
            ShowReport($"Lager gotovih proizvoda {wh.Tip}/{wh.Sifra} - {wh.Naziv}", dt, "GP_STOCK");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// GP card for the period; the item comes from the GP picker first, otherwise from the selected
    /// row of a GP stock report, both resolved against _gpLager.
    /// </summary>
    private async void ReportGpCard_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportGpWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;

        ProductionGpItem? gp = null;

        if (cmbReportGp.SelectedItem is ReportGpChoice pick)
            gp = _gpLager.FirstOrDefault(x => x.SifRob == pick.Id);

        if (gp == null && gridReport.SelectedItem is DataRowView rowGp &&
            _reportKind == "GP_STOCK" &&
            int.TryParse(Convert.ToString(rowGp["Šifra"]), out var sif))
        {
            gp = _gpLager.FirstOrDefault(x => x.SifRob == sif);
        }

        if (gp == null)
        {
            MessageBox.Show("U izvještajima pronađite i odaberite gotov proizvod.");
            return;
        }

        var (od, ddo) = ReportDates();

        DataTable dt;
        try { dt = await _svc.GetKarticaAsync(wh.Tip, wh.Sifra, gp.SifRob, od, ddo); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); return; }

        var title = $"Kartica GP {gp.SifRob} - {gp.Naziv} • {wh.Naziv}";

        ShowReport(title, dt, "GP_CARD");
    }

    /// <summary>
    /// Plan versus actual cost per order in the period; a missing unit or the all-units entry sends
    /// null so the service does not filter by unit.
    /// </summary>
    private async void ReportVariance_Click(object s, RoutedEventArgs e)
    {
    var unit = cmbReportUnit.SelectedItem as ProductionUnit;
    var (od, ddo) = ReportDates();
    // The VARIANCE kind makes the totals line sum the plan, actual and variance columns.
    try { ShowReport("Proizvodnja plan / stvarno / odstupanje", await _svc.LoadOrderStandardCostTableAsync(od, ddo, unit == null || unit.JedinicaId <= 0 ? null : unit.JedinicaId), "VARIANCE"); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// Planned costs per GP in the period, optionally for one unit; BY_PRODUCT adds planned and
    /// actual quantity totals.
    /// </summary>
    private async void ReportByProduct_Click(object s, RoutedEventArgs e)
    {
    var unit = cmbReportUnit.SelectedItem as ProductionUnit;
    var (od, ddo) = ReportDates();
    try { ShowReport("Proizvodnja po gotovom proizvodu", await _svc.GetPlannedCostsAsync(od, ddo, unit == null || unit.JedinicaId <= 0 ? null : unit.JedinicaId), "BY_PRODUCT"); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// Realization overview for the selected material warehouse; REALIZATION has no extra totals,
    /// so only the generic Vrijednost rule applies.
    /// </summary>
    private async void ReportRealization_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportMatWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
    var (od, ddo) = ReportDates();
    var title = "Pregled realizacije proizvodnje / usluga • " + wh.Naziv;
    try { ShowReport(title, await _svc.MaterialRealizationAsync(wh.Tip, wh.Sifra, od, ddo), "REALIZATION"); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// Automatically generated material issues for the selected material warehouse and period.
    /// </summary>
    private async void ReportAutoOut_Click(object s, RoutedEventArgs e)
    {
        if (cmbReportMatWarehouse.SelectedItem is not ProductionWarehouseItem wh) return;
    var (od, ddo) = ReportDates();
    var title = "Autogenerirani izlazi materijala • " + wh.Naziv;
    try { ShowReport(title, await _svc.AutoMaterialOutAsync(wh.Tip, wh.Sifra, od, ddo), "AUTO_OUT"); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// Planned versus actual material use per order; USAGE totals the Plan, Stvarno and Vrijednost
    /// columns.
    /// </summary>
    private async void ReportMaterialUsage_Click(object s, RoutedEventArgs e)
    {
    var unit = cmbReportUnit.SelectedItem as ProductionUnit;
    var (od, ddo) = ReportDates();
    try { ShowReport("Utrošak materijala po proizvodnim nalozima", await _svc.GetProductionOrderMaterialComparisonAsync(od, ddo, unit == null || unit.JedinicaId <= 0 ? null : unit.JedinicaId), "USAGE"); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// The three order overviews share one service call; the last argument is null for all orders
    /// or a status text for open or closed ones.
    /// </summary>
    private async void ReportOrders_Click(object s, RoutedEventArgs e)
    {
    var unit = cmbReportUnit.SelectedItem as ProductionUnit;
    var (od, ddo) = ReportDates();
    try { ShowReport("Pregled radnih naloga", await _svc.GetProductionOrderOverviewAsync(od, ddo, unit == null || unit.JedinicaId <= 0 ? null : unit.JedinicaId, null), "ORDERS"); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    private async void ReportOpenOrders_Click(object s, RoutedEventArgs e)
    {
        var unit = cmbReportUnit.SelectedItem as ProductionUnit;
        var (od, ddo) = ReportDates();
        try { ShowReport("Otvoreni proizvodni nalozi", await _svc.GetProductionOrderOverviewAsync(od, ddo, unit == null || unit.JedinicaId <= 0 ? null : unit.JedinicaId, "OTVOREN"), "ORDERS"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    private async void ReportClosedOrders_Click(object s, RoutedEventArgs e)
    {
        var unit = cmbReportUnit.SelectedItem as ProductionUnit;
        var (od, ddo) = ReportDates();
        try { ShowReport("Zatvoreni proizvodni nalozi", await _svc.GetProductionOrderOverviewAsync(od, ddo, unit == null || unit.JedinicaId <= 0 ? null : unit.JedinicaId, "ZATVOREN"), "ORDERS"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// Profitability and the sales report below ignore the unit and warehouse combos and use only
    /// the period.
    /// </summary>
    private async void ReportProfitability_Click(object s, RoutedEventArgs e)
    {
        var (od, ddo) = ReportDates();
        try { ShowReport("Profitabilnost GP / prodaje", await _svc.ProductionProfitabilityAsync(od, ddo), "PROFIT"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    private async void ReportSales_Click(object s, RoutedEventArgs e)
    {
        var (od, ddo) = ReportDates();
        try { ShowReport("Prodaja GP / robe iz proizvodnje", await _svc.ProductionSalesReportAsync(od, ddo), "SALES"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// Same control table as ProdIssues_Click, but routed through ShowReport, so search and detail
    /// state are reset.
    /// </summary>
    private async void ReportControl_Click(object s, RoutedEventArgs e)
    {
        try { ShowReport("Kontrola proizvodnje", await _svc.ProductionControlAsync(), "CONTROL"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix"); }
    }

    /// <summary>
    /// Prints the full report table, not only the filtered rows. The title is the visible title up
    /// to the first bullet, which drops the row-count suffix, and the period line is added only
    /// when a start date is set.
    /// </summary>
    private void PrintReport_Click(object s, RoutedEventArgs e)
    {
        if (_reportData == null || _reportData.Rows.Count == 0)
        {
            MessageBox.Show("Prvo prikažite izvještaj.");
            return;
        }
        PrintService.PrintTable(this, txtReportTitle.Text.Split('•')[0].Trim(), _reportData,
            dpReportFrom.SelectedDate.HasValue ? $"Period: {dpReportFrom.SelectedDate:dd.MM.yyyy} - {dpReportTo.SelectedDate:dd.MM.yyyy}" : "");
    }
    /// <summary>
    /// Copies the settings into the setup text boxes; SaveSettings_Click parses them back.
    /// </summary>
    private void LoadSettingsToUi()
    {
        txtTipMat.Text = _settings.TipMagMaterijal;
        txtMagMat.Text = _settings.MagIdMaterijal.ToString();
        txtAsMat.Text = _settings.AsortimanMaterijal.ToString();
        txtTipGp.Text = _settings.TipObjGp;
        txtMagGp.Text = _settings.SifObjGp.ToString();
        txtAsGp.Text = _settings.AsortimanGp.ToString();
        txtKontoMat.Text = _settings.KontoMaterijal;
        txtKontoGp.Text = _settings.KontoGp;
        txtKontoWip.Text = _settings.KontoWip;
        txtKontoOdst.Text = _settings.KontoOdstupanje;
    }

    /// <summary>
    /// A null row opens the unit editor in create mode; a reload follows only on a true dialog
    /// result.
    /// </summary>
    private void NewUnit_Click(object s, RoutedEventArgs e)
    {
        if (new ProductionUnitEditWindow(_svc, null) { Owner = this }.ShowDialog() == true) _ = LoadAllAsync();
    }

    private void EditUnit_Click(object s, RoutedEventArgs e)
    {
        if (gridUnits.SelectedItem is not talriNix.Models.ProductionUnit row) return;
        if (new ProductionUnitEditWindow(_svc, row) { Owner = this }.ShowDialog() == true) _ = LoadAllAsync();
    }

    private void GridUnits_DoubleClick(object s, MouseButtonEventArgs e) => EditUnit_Click(s, new RoutedEventArgs());

    /// <summary>
    /// Orders can be created only for active units, so with none active the user is told to open
    /// one first.
    /// </summary>
    private void NewOrder_Click(object s, RoutedEventArgs e)
    {
    var units = _units.Where(x => x.Aktivan).ToList();
    if (units.Count == 0) { MessageBox.Show("Prvo otvorite barem jednu proizvodnu jedinicu."); return; }
    if (new ProductionOrderEditWindow(_svc, units, _recipes) { Owner = this }.ShowDialog() == true) _ = LoadAllAsync();
    }

    /// <summary>
    /// Closed or posted orders cannot be edited; ApplyOrderFilter's open list can still show orders
    /// with Knjizeno set.
    /// </summary>
    private void EditOrder_Click(object s, RoutedEventArgs e)
    {
        if (gridOrders.SelectedItem is not talriNix.Models.ProductionOrder row) { MessageBox.Show("Odaberite radni nalog."); return; }
        if (row.Status == "ZATVOREN" || row.Knjizeno) { MessageBox.Show("Zatvoren/knjižen radni nalog se ne može mijenjati."); return; }
    if (new ProductionOrderEditWindow(_svc, _units.Where(x => x.Aktivan).ToList(), _recipes, row) { Owner = this }.ShowDialog() == true) _ = LoadAllAsync();
    }

    /// <summary>
    /// Binds the child grids to the selected order's own Materijal and Proizvodi lists, so quantity
    /// edits there change the same order object that the save and close handlers pass to the
    /// service.
    /// </summary>
    private void OrderSelection_Changed(object s, SelectionChangedEventArgs e)
    {
        if (gridOrders.SelectedItem is not talriNix.Models.ProductionOrder row)
        {
            gridOrderMaterials.ItemsSource = null;
            gridOrderGp.ItemsSource = null;
            txtOrderHint.Text = "";
            return;
        }
        gridOrderMaterials.ItemsSource = row.Materijal;
        gridOrderGp.ItemsSource = row.Proizvodi;
        txtOrderHint.Text = $"P-{row.BrNalog} • {row.JedinicaNaziv} • {row.Status}";
    }

    /// <summary>
    /// Resolves the posting record for the selected order, passing the fixed values GP, empty text
    /// and two zeros with the order ids. Without a selection it throws, and the caller's catch
    /// shows the message.
    /// </summary>
    private async Task<int> SelectedRnPostingAsync()
    {
        if (gridOrders.SelectedItem is not ProductionOrder o)
            throw new InvalidOperationException("Odaberi radni nalog.");

        return await _svc.ResolveProductionPostingAsync(
            o.NalogId,
            "GP",
            "",
            0,
            0,
            o.BrNalog,
            o.BrNalGk);
    }

    private async void ReverseRn_Click(object s, RoutedEventArgs e)
    {
        await ReverseRnAsync(false);
    }

    private async void StornoRn_Click(object s, RoutedEventArgs e)
    {
        await ReverseRnAsync(true);
    }

    /// <summary>
    /// Shared by reverse and storno, differing only in the flag passed to the dialog; the window
    /// reloads only when the dialog returns true.
    /// </summary>
    private async Task ReverseRnAsync(bool storno)
    {
        try
        {
            var zapis = await SelectedRnPostingAsync();

            if (ProductionReversalDialog.Run(this, _svc, zapis, storno))
                await LoadAllAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Proizvodnja");
        }
    }

    /// <summary>
    /// Shows the posting history for the selected order; a missing selection surfaces as the thrown
    /// message under the Historija RN caption.
    /// </summary>
    private async void HistoryRn_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var zapis = await SelectedRnPostingAsync();
            await ProductionReversalDialog.ShowHistoryAsync(this, _svc, zapis);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Historija RN");
        }
    }

    /// <summary>
    /// Forces pending cell and row edits in both order grids into their items before saving or
    /// closing. The first grid that refuses a commit shows a hint about the number format and stops
    /// with false, leaving the second grid uncommitted.
    /// </summary>
    private bool CommitOrderQuantities()
    {
        foreach (var grid in new[] { gridOrderMaterials, gridOrderGp })
        {
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) ||
                !grid.CommitEdit(DataGridEditingUnit.Row, true))
            {
                MessageBox.Show(this,
                    "Provjerite količinu ili cijenu u stavci. Primjer: 2,500.",
                    "Radni nalog");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Saves the actual quantities typed into the child grids and reloads; nothing is sent when no
    /// order is selected or a commit fails.
    /// </summary>
    private async void SaveOrderActual_Click(object s, RoutedEventArgs e)
    {
        if (gridOrders.SelectedItem is not ProductionOrder order || !CommitOrderQuantities()) return;
        try { await _svc.SaveOrderActualsAsync(order); MessageBox.Show("Stvarne količine su sačuvane."); await LoadAllAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Closes an order in steps: commit pending edits, refuse an already closed order, confirm a
    /// summary, prepare GP sales prices, then lock and post through LockOrderAsync. A false from
    /// PrepareOrderAsync stops the close, and the finally block still resets the cursor.
    /// </summary>
    private async void CloseOrder_Click(object s, RoutedEventArgs e)
    {
        if (gridOrders.SelectedItem is not ProductionOrder order || !CommitOrderQuantities()) return;
        if (order.Status == "ZATVOREN") { MessageBox.Show("Nalog je već zatvoren."); return; }

        // Estimated material value is the sum of actual quantity × price rounded to 2 places: 2.5
        // × 3.10 plus 1 × 4.00 gives 11.75.
        decimal requiredMaterial = Math.Round(order.Materijal.Sum(x => x.KolicinaStvarna * x.Cijena), 2);
        decimal requiredGp = order.Proizvodi.Sum(x => x.KolicinaStvarna);

        var summary =
            $"Zatvoriti proizvodnju P-{order.BrNalog}?\n\n" +
            $"Materijal: {order.Materijal.Count(x => x.KolicinaStvarna > 0)} stavki • procjena {requiredMaterial:N2} KM\n" +
            $"Gotovi proizvodi: {order.Proizvodi.Count(x => x.KolicinaStvarna > 0)} stavki • {requiredGp:N3} ukupno\n\n" +
            "Biće napravljen izlaz materijala, ulaz GP i GK nalog. Konto materijalnog skladišta uzima se iz skladišta, a WIP/GP iz centralne automatike. Poslije zatvaranja nalog se ne mijenja.";

        if (MessageBox.Show(summary, "Pregled zatvaranja proizvodnje",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Runs before LockOrderAsync so GP prices are settled before posting.
            if (!await GpSalesPriceDialog.PrepareOrderAsync(this, _svc, order))
                return;

            // The callback lets the service ask Yes/No about stock warnings during locking;
            // answering No is reported back as false.
            await _svc.LockOrderAsync(order, message =>
                MessageBox.Show(this, message, "Kontrola zaliha",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
            MessageBox.Show("Proizvodnja je zatvorena i knjižena.", "talriNix",
                MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadAllAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Zatvaranje proizvodnje", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Validates the four numeric fields, builds new settings from the text boxes and saves them.
    /// Parsing failures stop before anything is saved.
    /// </summary>
    private async void SaveSettings_Click(object s, RoutedEventArgs e)
    {
        if (!int.TryParse(txtMagMat.Text, out int magMat) || !int.TryParse(txtMagGp.Text, out int magGp) ||
            !int.TryParse(txtAsMat.Text, out int asMat) || !int.TryParse(txtAsGp.Text, out int asGp))
        {
            MessageBox.Show("ID skladišta i asortimani moraju biti cijeli brojevi.");
            return;
        }

        // A type code keeps its first character, and an empty box falls back to S or G: "G2"
        // becomes "G" and "" becomes "G".
        _settings = new ProductionSettings
        {
            TipMagMaterijal = (txtTipMat.Text.Trim() + "S")[..1],
            MagIdMaterijal = magMat,
            AsortimanMaterijal = asMat,
            TipObjGp = (txtTipGp.Text.Trim() + "G")[..1],
            SifObjGp = magGp,
            AsortimanGp = asGp,
            KontoMaterijal = txtKontoMat.Text.Trim(),
            KontoGp = txtKontoGp.Text.Trim(),
            KontoWip = txtKontoWip.Text.Trim(),
            KontoOdstupanje = txtKontoOdst.Text.Trim()
        };

        try
        {
            await _svc.SaveSettingsAsync(_settings);
            MessageBox.Show("Podešavanja proizvodnje su sačuvana.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Runs after both success and a failed save, so the window is reloaded with whatever the
        // service now returns.
        await LoadAllAsync();
    }
}
