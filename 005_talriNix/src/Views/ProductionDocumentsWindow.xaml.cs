/*
 * Shows the production documents that belong to one selected warehouse of type "G", and runs the
 * actions that can be taken on them. LoadAsync merges production orders (kept only when their unit
 * is linked to the warehouse) with the GP archive into one sorted list. ApplyFilter narrows that
 * list by kind and search text, then selects the first row. Doc_Changed fills the detail pane from
 * the selected row, and UpdateActionState enables the buttons that fit it. Every action works on
 * _currentDoc and CurrentWarehouse, and reloads through LoadAsync after a change succeeds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using System.Windows.Input;
using System.Collections.Generic; using System.Data; using System.IO;
using System.Text;
using talriNix.Models; using talriNix.Services;
namespace talriNix.Views;
public partial class ProductionDocumentsWindow : Window {
    readonly ProductionService _svc;
    /// <summary>
    /// Matched by Tip and Sifra in InitializeAsync, because the reloaded list holds new instances;
    /// if no match is found, the first warehouse is selected.
    /// </summary>
    readonly ProductionWarehouseItem _initialWarehouse;
    readonly FinancialPostingService _financialPosting = new();
    /// <summary>
    /// True while InitializeAsync fills the combo, so Warehouse_Changed does not save a preference
    /// or start a second load during setup.
    /// </summary>
    bool _loading;
    /// <summary>
    /// One grid row wrapping either a production order (Order set) or a GP archive entry (Gp set);
    /// LoadAsync never sets both.
    /// </summary>
    private sealed class UnifiedProductionDocRow {
        public string Kind { get; init; } = ""; // ORDER, INV, TR
        public int Broj { get; init; }
        public DateTime Datum { get; init; }
        public string TipNaziv { get; init; } = "";
        public string Partner { get; init; } = "";
        public ProductionOrder? Order { get; init; }
        public GpDocumentArchiveRow? Gp { get; init; }
        /// <summary>
        /// Order wins over Gp, and a row with neither counts as not posted; BrNalGk follows the
        /// same order.
        /// </summary>
        public bool Knjizeno => Order?.Knjizeno ?? Gp?.Knjizeno ?? false;
        public int? BrNalGk => Order?.BrNalGk ?? Gp?.BrNalGk;
    }
    List<ProductionWarehouseItem> _warehouses = new(); List<ProductionUnit> _units = new(); List<ProductionRecipe> _recipes = new();
    /// <summary>
    /// All lists are replaced whole on each load; _all is the merged, sorted source that
    /// ApplyFilter reads.
    /// </summary>
    List<ProductionOrder> _orders = new(); List<GpDocumentArchiveRow> _gpDocs = new(); List<UnifiedProductionDocRow> _all = new();
    /// <summary>
    /// _filter holds ALL, ORDER, INV or TR; _orderLines holds the lines of the displayed order,
    /// which ReadOrderActualEdits copies back into the order.
    /// </summary>
    string _filter = "ALL"; List<OrderDetailLine> _orderLines = new();
    /// <summary>
    /// The row every action works on; set by ApplyFilter and Doc_Changed, and null when the grid is
    /// empty.
    /// </summary>
    UnifiedProductionDocRow? _currentDoc;
    /// <summary>
    /// A flattened material or product line of an order; only Stvarno has a setter, so it is the
    /// value the grids can change.
    /// </summary>
    private sealed class OrderDetailLine {
        public int Rbr { get; init; }
        public string Vrsta { get; init; } = "";
        public int Sifra { get; init; }
        public string Naziv { get; init; } = "";
        public string JMJ { get; init; } = "";
        public decimal Plan { get; init; }
        public decimal Stvarno { get; set; }
        public decimal Cijena { get; init; }
        /// <summary>
        /// Computed on each read, so it follows edits to Stvarno, e.g. Stvarno 2.5 with Cijena
        /// 3.333 gives 8.3325, rounded to 8.33.
        /// </summary>
        public decimal Vrijednost => Math.Round(Stvarno * Cijena, 2);
    }
    public ProductionDocumentsWindow(ProductionService svc, ProductionWarehouseItem warehouse) {
        InitializeComponent();
        _svc = svc;
        _initialWarehouse = warehouse;
        // Loading waits until the window is shown; InitializeAsync catches its own errors, so this
        // async lambda does not throw.
        Loaded += async (_, _) => await InitializeAsync();
    }
    /// <summary>
    /// Null when the combo has no selection, for example when no "G" warehouses exist; most actions
    /// stop early in that case.
    /// </summary>
    ProductionWarehouseItem? CurrentWarehouse => cmbWarehouse.SelectedItem as ProductionWarehouseItem;
    async void NewWarehouse_Click(object sender, RoutedEventArgs e) => await EditWarehouseAsync(null);
    async void EditWarehouse_Click(object sender, RoutedEventArgs e) {
        var current = CurrentWarehouse;
        if (current == null) return;
        await EditWarehouseAsync(current);
    }
    /// <summary>
    /// After the dialog returns OK, all data is reloaded, and only a newly created warehouse is
    /// reselected, by Tip and Sifra; otherwise the selection is the one InitializeAsync chose.
    /// </summary>
    async Task EditWarehouseAsync(ProductionWarehouseItem? warehouse) {
        var dlg = new ProductionWarehouseEditWindow(_svc, "G", warehouse) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        await InitializeAsync();
        var saved = dlg.Created;
        if (saved != null)
            cmbWarehouse.SelectedItem = _warehouses.FirstOrDefault(x => x.Tip == saved.Tip && x.Sifra == saved.Sifra);
    }
    /// <summary>
    /// Loads warehouses, units and recipes once, then fills the combo. _loading is cleared before
    /// the one explicit LoadAsync, so the combo's selection change does not trigger a second load.
    /// </summary>
    async Task InitializeAsync() {
        try {
            _loading = true; Mouse.OverrideCursor = Cursors.Wait;
            _warehouses = await _svc.GetWarehousesAsync("G");
            _units = await _svc.GetUnitsAsync(false); _recipes = await _svc.GetRecipesAsync();
            cmbWarehouse.ItemsSource = _warehouses;
            cmbWarehouse.SelectedItem = _warehouses.FirstOrDefault(x => x.Tip == _initialWarehouse.Tip && x.Sifra == _initialWarehouse.Sifra) ?? _warehouses.FirstOrDefault();
            _loading = false; await LoadAsync(); UpdateActionState();
        } catch(Exception ex) { MessageBox.Show(ex.Message, "talriNix • Proizvodnja", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { _loading = false; Mouse.OverrideCursor = null; }
    }
    /// <summary>
    /// With no warehouse this returns without changing the list. Orders are fetched unfiltered and
    /// narrowed here, while the GP archive is fetched for this warehouse only.
    /// </summary>
    async Task LoadAsync() {
        var wh = CurrentWarehouse; if (wh == null) return;
        try {
            Mouse.OverrideCursor = Cursors.Wait;
            _orders = await _svc.GetOrdersAsync();
            // The archive covers the start of the current calendar year through today, so earlier
            // GP documents are not listed.
            var archiveStart = new DateTime(DateTime.Today.Year, 1, 1);
            _gpDocs = await _svc.GetGpDocumentArchiveAsync(wh.Tip, wh.Sifra, archiveStart, DateTime.Today);
            // Units whose TipObjGp/SifObjGp point to this warehouse; orders of any other unit are
            // dropped, and with no linked units no orders appear.
            var unitIds = _units.Where(u => u.TipObjGp == wh.Tip && u.SifObjGp == wh.Sifra).Select(u => u.JedinicaId).ToHashSet();
            _all = new List<UnifiedProductionDocRow>();
            _all.AddRange(_orders.Where(o => unitIds.Contains(o.JedinicaId)).Select(o => new UnifiedProductionDocRow {
                Kind = "ORDER", Broj = o.BrNalog, Datum = o.Datum, TipNaziv = "Radni nalog", Partner = o.JedinicaNaziv, Order = o
            }));
            // TipDok 101 becomes INV with the buyer as Partner; any other TipDok becomes TR, with
            // the destination shown in the Partner column.
            _all.AddRange(_gpDocs.Select(d => new UnifiedProductionDocRow {
                Kind = d.TipDok == 101 ? "INV" : "TR",
                Broj = d.BrDok,
                Datum = d.Datum,
                TipNaziv = d.TipNaziv,
                Partner = d.TipDok == 101 ? d.Partner : d.Destination,
                Gp = d
            }));
            // Newest first, ties broken by higher number first, e.g. two rows with the same date
            // and numbers 5 and 12 list 12 first; orders and GP rows interleave.
            _all = _all.OrderByDescending(x => x.Datum).ThenByDescending(x => x.Broj).ToList();
            ApplyFilter(); txtStatus.Text = $"Aktivno skladište: {wh.Tip}/{wh.Sifra} - {wh.Naziv} • učitani radni nalozi, fakture i prenosi.";
        } catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix • Proizvodnja", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { Mouse.OverrideCursor = null; }
    }
    /// <summary>
    /// Applies the kind filter, then the search text to the number's digits, TipNaziv and Partner,
    /// ignoring case, e.g. "12" matches numbers 112 and 120.
    /// </summary>
    void ApplyFilter() {
        IEnumerable<UnifiedProductionDocRow> q = _all;
        if (_filter == "ORDER") q = q.Where(x => x.Kind == "ORDER");
        else if (_filter == "INV") q = q.Where(x => x.Kind == "INV");
        else if (_filter == "TR") q = q.Where(x => x.Kind == "TR");
        var s = (txtSearch.Text ?? "").Trim();
        if (s.Length > 0) q = q.Where(x => x.Broj.ToString().Contains(s, StringComparison.OrdinalIgnoreCase) || x.TipNaziv.Contains(s, StringComparison.OrdinalIgnoreCase) || x.Partner.Contains(s, StringComparison.OrdinalIgnoreCase));
        var rows = q.ToList();
        gridDocs.ItemsSource = rows;
        // The counts come from the filtered rows, so they change with the search text as well as
        // the kind filter.
        txtArchiveCount.Text = $"Dokumenata: {rows.Count} • RN: {rows.Count(x => x.Kind == "ORDER")} • Fakture: {rows.Count(x => x.Kind == "INV")} • Prenosi: {rows.Count(x => x.Kind == "TR")}";
        // The active filter button is bold and the others semi-bold.
        btnAll.FontWeight = _filter == "ALL" ? FontWeights.Bold : FontWeights.SemiBold;
        btnOrders.FontWeight = _filter == "ORDER" ? FontWeights.Bold : FontWeights.SemiBold;
        btnInvoices.FontWeight = _filter == "INV" ? FontWeights.Bold : FontWeights.SemiBold;
        btnTransfers.FontWeight = _filter == "TR" ? FontWeights.Bold : FontWeights.SemiBold;
        // Selecting the first row raises Doc_Changed, which loads its details; with no rows the
        // detail pane is cleared by hand instead.
        if (rows.Count > 0) { _currentDoc = rows[0]; gridDocs.SelectedItem = _currentDoc; UpdateActionState(); } else { _currentDoc = null; ClearDetail(); UpdateActionState(); }
    }

    /// <summary>
    /// Only Sifra is stored under "ProizvodnjaGP", not Tip.
    /// </summary>
    async void Warehouse_Changed(object s, SelectionChangedEventArgs e) { if (_loading) return; if (CurrentWarehouse != null) WarehouseUiPreference.Save("ProizvodnjaGP", CurrentWarehouse.Sifra); await LoadAsync(); }
    void Search_Changed(object s, TextChangedEventArgs e) => ApplyFilter();
    void All_Click(object s, RoutedEventArgs e) { _filter = "ALL"; ApplyFilter(); }
    void Orders_Click(object s, RoutedEventArgs e) { _filter = "ORDER"; ApplyFilter(); }
    void Invoices_Click(object s, RoutedEventArgs e) { _filter = "INV"; ApplyFilter(); }
    void Transfers_Click(object s, RoutedEventArgs e) { _filter = "TR"; ApplyFilter(); }
    async void Refresh_Click(object s, RoutedEventArgs e) => await LoadAsync();
    void NewOrder_Click(object s, RoutedEventArgs e) {
        // Only active units linked to this warehouse are offered; the reload after OK is not
        // awaited.
        var wh = CurrentWarehouse; if (wh == null) return; var units = _units.Where(x => x.Aktivan && x.TipObjGp == wh.Tip && x.SifObjGp == wh.Sifra).ToList();
        if (units.Count == 0) { MessageBox.Show("Za ovo GP skladište nema aktivne proizvodne jedinice. Otvorite je u Proizvodne jedinice."); return; }
        var dlg = new ProductionOrderEditWindow(_svc, units, _recipes, null) { Owner = this }; if (dlg.ShowDialog() == true) _ = LoadAsync();
    }
    /// <summary>
    /// Invoice and transfer creation share ProductionFlowWindow and differ only in the last
    /// argument ("FAKTURA" or "G").
    /// </summary>
    void NewInvoice_Click(object s, RoutedEventArgs e) { var wh = CurrentWarehouse; if (wh == null) return; var dlg = new ProductionFlowWindow(_svc, "GP", wh, null, "FAKTURA") { Owner = this }; if (dlg.ShowDialog() == true) _ = LoadAsync(); }
    void NewTransfer_Click(object s, RoutedEventArgs e) { var wh = CurrentWarehouse; if (wh == null) return; var dlg = new ProductionFlowWindow(_svc, "GP", wh, null, "G") { Owner = this }; if (dlg.ShowDialog() == true) _ = LoadAsync(); }
    /// <summary>
    /// The buttons are updated before the details load, so they match the selection even if a fetch
    /// below fails. Order lines are built from the order in memory, while GP lines are fetched from
    /// the service.
    /// </summary>
    async void Doc_Changed(object s, SelectionChangedEventArgs e) {
        if (gridDocs.SelectedItem is not UnifiedProductionDocRow r) {
            _currentDoc = null;
            ClearDetail();
            UpdateActionState();
            return;
        }
        _currentDoc = r;
        UpdateActionState();
        try {
            if (r.Kind == "ORDER" && r.Order != null) {
                orderDetails.Visibility = Visibility.Visible;
                gridLines.Visibility = Visibility.Collapsed;
                var o = r.Order;
                txtDocNo.Text = $"Radni nalog P-{o.BrNalog}";
                txtDate.Text = o.Datum.ToString("dd.MM.yyyy.");
                // Shows DA only when Knjizeno is set and a journal number exists.
                txtPosting.Text = $"GK: {(o.Knjizeno && o.BrNalGk.HasValue ? "DA" : "NE")} / KUF-KIF: —";
                txtFiscal.Text = o.Status;
                txtPartner.Text = o.JedinicaNaziv;
                txtNote.Text = o.Napomena;
                txtTotal.Text = $"{o.StvarniTrosak:N2} KM";

                var all = new List<OrderDetailLine>();
                all.AddRange(o.Materijal.Select(x => new OrderDetailLine {
                    Rbr = x.Rbr,
                    Vrsta = "MATERIJAL",
                    Sifra = x.MatId,
                    Naziv = x.Naziv,
                    JMJ = x.Jmj,
                    Plan = x.KolicinaPlanska,
                    Stvarno = x.KolicinaStvarna,
                    Cijena = x.Cijena
                }));
                // A product's price is derived as PlanskaVrijednost / KolicinaPlanska to 4 places,
                // e.g. 100 / 3 = 33.3333; a planned quantity of zero gives 0 instead of dividing.
                all.AddRange(o.Proizvodi.Select(x => new OrderDetailLine {
                    Rbr = x.Rbr,
                    Vrsta = "GP",
                    Sifra = x.SifRobGp,
                    Naziv = x.NazivGp,
                    JMJ = x.Jmj,
                    Plan = x.KolicinaPlanska,
                    Stvarno = x.KolicinaStvarna,
                    Cijena = x.KolicinaPlanska == 0 ? 0 : Math.Round(x.PlanskaVrijednost / x.KolicinaPlanska, 4)
                }));
                // The grids get new lists but the same line objects, so a quantity edited in a
                // grid also changes it in _orderLines.
                _orderLines = all;
                // The same lock rule as orderEditable in UpdateActionState: posted or ZATVOREN
                // orders cannot be edited.
                gridOrderMaterial.IsReadOnly = gridOrderProducts.IsReadOnly = o.Knjizeno || o.Status == "ZATVOREN";
                gridOrderMaterial.ItemsSource = all.Where(x => x.Vrsta == "MATERIJAL").ToList();
                gridOrderProducts.ItemsSource = all.Where(x => x.Vrsta == "GP").ToList();
                return;
            }
            if (r.Gp != null) {
                orderDetails.Visibility = Visibility.Collapsed;
                gridLines.Visibility = Visibility.Visible;
                var d = r.Gp;
                txtDocNo.Text = $"{d.TipNaziv} {d.BrDok}";
                txtDate.Text = d.Datum.ToString("dd.MM.yyyy.");
                // Only TipDok 101 shows a KIF state, taken from U_Kif.
                txtPosting.Text = d.TipDok != 101 ? $"GK: {(d.Knjizeno && d.BrNalGk.HasValue ? "DA" : "NE")} / KIF-KUF: —" : $"GK: {(d.Knjizeno && d.BrNalGk.HasValue ? "DA" : "NE")} / KIF: {(d.U_Kif ? "DA" : "NE")}";
                txtFiscal.Text = d.TipDok == 101 ? (string.IsNullOrWhiteSpace(d.FiskalniBroj) ? "NIJE FISKALIZIRAN" : "FISKALIZIRAN • BF " + d.FiskalniBroj) : "PRENOS";
                txtPartner.Text = d.TipDok == 101 ? d.Partner : d.Destination;
                txtNote.Text = d.Napomena;
                txtTotal.Text = $"{d.Ukupno:N2} KM";
                gridLines.IsReadOnly = true;
                // For TipDok 101 the invoice is reloaded and its items are numbered from 1; other
                // types load transfer lines by number and TipDok.
                if (d.TipDok == 101) {
                    var inv = await _svc.GetGpInvoiceAsync(CurrentWarehouse!.Tip, CurrentWarehouse.Sifra, d.BrDok);
                    gridLines.ItemsSource = inv.Stavke.Select((x,i)=>new { Rbr=i+1, SifRobGp=x.SifRob, Naziv=x.Naziv, JMJ=x.Jmj, Kolicina=x.Kolicina, Cijena=x.Cijena, Pdv=x.Pdv, Ukupno=x.Ukupno }).ToList();
                } else gridLines.ItemsSource = await _svc.GetGpTransferLinesAsync(CurrentWarehouse!.Tip, CurrentWarehouse.Sifra, d.BrDok, d.TipDok);
            }
        } catch (Exception ex) { txtStatus.Text = ex.Message; gridLines.ItemsSource = null; }
    }
    /// <summary>
    /// The order buttons need an order that is neither ZATVOREN nor posted. Fiscalize needs an INV
    /// row with TipDok 101 and no fiscal number. The journal button needs any row with a journal
    /// number.
    /// </summary>
    void UpdateActionState() {
        var row = _currentDoc;
        bool isOrder = row?.Kind == "ORDER" && row.Order != null;
        bool orderEditable = isOrder && row!.Order!.Status != "ZATVOREN" && !row.Order.Knjizeno;
        bool isGpInvoice = row?.Kind == "INV" && row.Gp != null && row.Gp.TipDok == 101;
        btnPrintMaterials.IsEnabled = isOrder;
        btnEditOrder.IsEnabled = orderEditable;
        btnSaveActual.IsEnabled = orderEditable;
        btnCloseOrder.IsEnabled = orderEditable;
        btnFiscalize.IsEnabled = isGpInvoice && string.IsNullOrWhiteSpace(row!.Gp!.FiskalniBroj);
        btnEInvoice.IsEnabled = isGpInvoice;
        btnOpenJournal.IsEnabled = row?.BrNalGk.HasValue == true;
    }
    /// <summary>
    /// Orders pass their NalogId and TipDok 0; GP rows pass a null order id and their TipDok. Both
    /// the row and the warehouse are required.
    /// </summary>
    async Task<int> SelectedPostingAsync() {
        var row = _currentDoc ?? throw new InvalidOperationException("Odaberi dokument."); var wh = CurrentWarehouse ?? throw new InvalidOperationException("Odaberi dokument.");
        return await _svc.ResolveProductionPostingAsync(row.Order?.NalogId, "GP", wh.Tip, wh.Sifra, row.Gp?.TipDok ?? 0, row.Broj, row.BrNalGk);
    }
    async void ReverseProduction_Click(object s, RoutedEventArgs e) => await ReverseSelectedAsync(false);
    async void StornoProduction_Click(object s, RoutedEventArgs e) => await ReverseSelectedAsync(true);
    /// <summary>
    /// The flag separates the reverse and storno buttons; the list reloads only when the dialog
    /// reports a change.
    /// </summary>
    async Task ReverseSelectedAsync(bool storno) {
        try {
            var id = await SelectedPostingAsync();
            if (ProductionReversalDialog.Run(this, _svc, id, storno)) await LoadAsync();
        } catch(Exception ex) { MessageBox.Show(ex.Message, "Proizvodnja", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    async void RepostProduction_Click(object s,RoutedEventArgs e) {
        try { await _svc.RepostProductionAsync(await SelectedPostingAsync()); MessageBox.Show("Dokument je ponovo knjižen."); await LoadAsync(); }
        catch(Exception ex) { MessageBox.Show(ex.Message,"Ponovno knjiženje"); }
    }
    async void HistoryProduction_Click(object s,RoutedEventArgs e) {
        try { await ProductionReversalDialog.ShowHistoryAsync(this,_svc,await SelectedPostingAsync()); }
        catch(Exception ex){ MessageBox.Show(ex.Message,"Historija"); }
    }
    /// <summary>
    /// Resets to the GP layout (line grid shown, order panels hidden) and empties every header
    /// field.
    /// </summary>
    void ClearDetail() { orderDetails.Visibility = Visibility.Collapsed; gridLines.Visibility = Visibility.Visible; gridOrderMaterial.ItemsSource = null!; gridOrderProducts.ItemsSource = null!; _orderLines.Clear(); txtDocNo.Text=""; txtDate.Text=""; txtPosting.Text=""; txtFiscal.Text=""; txtPartner.Text=""; txtNote.Text=""; txtTotal.Text=""; gridLines.ItemsSource=null; }

    void PrintMaterials_Click(object sender, RoutedEventArgs e) {
        var order = _currentDoc?.Order;
        if (order == null) {
            MessageBox.Show("Odaberi radni nalog za štampu materijala.");
            return;
        }
        try {
            // The unit may be null if the order's unit is not in _units; it is passed on as it is.
            var unit = _units.FirstOrDefault(x => x.JedinicaId == order.JedinicaId);
            ProductionPrintService.ShowOrderMaterials(this, order, unit);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "Štampa materijala");
        }
    }
    /// <summary>
    /// Orders print from memory; GP documents reload their lines first, as Doc_Changed does, and
    /// are shown as an invoice or a transfer by TipDok.
    /// </summary>
    async void Open_Click(object s,RoutedEventArgs e) {
        var row = _currentDoc;
        if (row == null) { MessageBox.Show("Odaberite dokument."); return; }
        try {
            Mouse.OverrideCursor = Cursors.Wait;
            if (row.Kind == "ORDER" && row.Order != null) {
                var unit = _units.FirstOrDefault(x => x.JedinicaId == row.Order.JedinicaId);
                ProductionPrintService.ShowOrder(this, row.Order, unit);
            } else if (row.Gp != null && CurrentWarehouse != null) {
                if (row.Gp.TipDok == 101) {
                    var inv = await _svc.GetGpInvoiceAsync(CurrentWarehouse.Tip, CurrentWarehouse.Sifra, row.Gp.BrDok);
                    ProductionPrintService.ShowInvoice(this, inv);
                } else {
                    var lines = await _svc.GetGpTransferLinesAsync(CurrentWarehouse.Tip, CurrentWarehouse.Sifra, row.Gp.BrDok, row.Gp.TipDok);
                    ProductionPrintService.ShowGpTransfer(this, row.Gp, lines, $"{CurrentWarehouse.Tip}/{CurrentWarehouse.Sifra} - {CurrentWarehouse.Naziv}");
                }
            }
        } catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { Mouse.OverrideCursor = null; }
    }
    /// <summary>
    /// Repeats the lock check from UpdateActionState and offers all active units, not just those of
    /// this warehouse.
    /// </summary>
    void EditOrder_Click(object s,RoutedEventArgs e) { var row=_currentDoc; if(row == null || row.Kind != "ORDER" || row.Order == null) { MessageBox.Show("Odaberite radni nalog."); return; } if(row.Order.Status=="ZATVOREN" || row.Order.Knjizeno) { MessageBox.Show("Zatvoren/knjižen radni nalog se ne može mijenjati."); return; } var dlg=new ProductionOrderEditWindow(_svc, _units.Where(x=>x.Aktivan).ToList(), _recipes, row.Order){Owner=this}; if(dlg.ShowDialog()==true) _ = LoadAsync(); }

    /// <summary>
    /// Commits any pending cell and row edits in both grids first; if a commit fails, this returns
    /// false and copies nothing. Stvarno is then copied into the order by matching Rbr within
    /// material or products, using the first match, and lines with no match keep their value.
    /// </summary>
    bool ReadOrderActualEdits(ProductionOrder order) {
        if (!gridOrderMaterial.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !gridOrderMaterial.CommitEdit(DataGridEditingUnit.Row, true) ||
            !gridOrderProducts.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !gridOrderProducts.CommitEdit(DataGridEditingUnit.Row, true))
            return false;
        // With no lines loaded, nothing is copied, but the result is still true.
        if (_orderLines?.Count > 0) {
            var material = _orderLines.Where(x => x.Vrsta == "MATERIJAL").ToList();
            var gp = _orderLines.Where(x => x.Vrsta == "GP").ToList();
            foreach (var l in order.Materijal) {
                var edited = material.FirstOrDefault(x => x.Rbr == l.Rbr);
                if (edited != null) l.KolicinaStvarna = edited.Stvarno;
            }
            foreach (var l in order.Proizvodi) {
                var edited = gp.FirstOrDefault(x => x.Rbr == l.Rbr);
                if (edited != null) l.KolicinaStvarna = edited.Stvarno;
            }
        }
        return true;
    }
    /// <summary>
    /// Grid edits are copied into row.Order before saving, so the in-memory order changes even if
    /// the save then fails.
    /// </summary>
    async void SaveOrderActual_Click(object s,RoutedEventArgs e) { var row=_currentDoc; if(row == null || row.Kind != "ORDER" || row.Order == null) { MessageBox.Show("Odaberite radni nalog."); return; } if(row.Order.Status=="ZATVOREN") { MessageBox.Show("Zatvoren radni nalog se ne mijenja."); return; } if (!ReadOrderActualEdits(row.Order)) return; try { await _svc.SaveOrderActualsAsync(row.Order); MessageBox.Show("Stvarne količine su sačuvane."); await LoadAsync(); } catch(Exception ex){ MessageBox.Show(ex.Message,"talriNix",MessageBoxButton.OK,MessageBoxImage.Error); } }
    /// <summary>
    /// Runs in order: copy edits, confirm, GpSalesPriceDialog.PrepareOrderAsync (whose refusal
    /// cancels), then LockOrderAsync, which asks Yes/No through the callback on stock warnings. The
    /// finally block resets the cursor even on the early return.
    /// </summary>
    async void CloseOrder_Click(object s,RoutedEventArgs e) { var row=_currentDoc; if(row == null || row.Kind != "ORDER" || row.Order == null) { MessageBox.Show("Odaberite radni nalog."); return; } var o=row.Order; if(o.Status=="ZATVOREN") { MessageBox.Show("Nalog je već zatvoren."); return; } if (!ReadOrderActualEdits(o)) return; if(MessageBox.Show($"Zatvoriti i knjižiti radni nalog P-{o.BrNalog}?\n\nBiće napravljen izlaz materijala, prijem GP i GK nalog iz centralnih PodesenjaAutomatskogKnjizenja.",  "talriNix • Proizvodnja", MessageBoxButton.YesNo, MessageBoxImage.Warning)!=MessageBoxResult.Yes) return; try { Mouse.OverrideCursor=Cursors.Wait; if (!await GpSalesPriceDialog.PrepareOrderAsync(this, _svc, o)) return; await _svc.LockOrderAsync(o, message => MessageBox.Show(this, message, "Kontrola zaliha", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes); MessageBox.Show("Radni nalog je zatvoren i knjižen."); await LoadAsync();}catch(Exception ex){MessageBox.Show(ex.Message,"talriNix • Zatvaranje proizvodnje",MessageBoxButton.OK,MessageBoxImage.Error);}finally{Mouse.OverrideCursor=null;} }

    async void Fiscalize_Click(object sender,RoutedEventArgs e) {
        var row=_currentDoc;
        if(row==null || row.Gp == null || row.Gp.TipDok != 101 || CurrentWarehouse == null) { MessageBox.Show("Fiskalizacija je dostupna samo za fakturu GP."); return; }
        if(!string.IsNullOrWhiteSpace(row.Gp.FiskalniBroj)) { MessageBox.Show("Faktura je već fiskalizovana. BF: "+row.Gp.FiskalniBroj); return; }
        // The payment text is the selected ComboBoxItem's content, and "Virman" when nothing is
        // selected.
        var pay=(cmbPayment.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Virman";
        if(MessageBox.Show($"Fiskalizovati fakturu GP {row.Gp.BrDok}?\nPostojeći KIF se neće duplirati.","talriNix",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
        try {
            Mouse.OverrideCursor=Cursors.Wait;
            var bf=await _svc.FiscalizeExistingGpInvoiceAsync(CurrentWarehouse.Tip, CurrentWarehouse.Sifra, row.Gp.BrDok, pay);
            MessageBox.Show("Faktura je fiskalizovana.\nBF: "+bf,"talriNix");
            await LoadAsync();
        } catch(Exception ex) { MessageBox.Show(ex.Message,"Fiskalizacija",MessageBoxButton.OK,MessageBoxImage.Error); } finally { Mouse.OverrideCursor=null; }
    }
    /// <summary>
    /// Reloads the invoice, builds the document and its UBL XML, then asks where to save. It is
    /// recorded as "KREIRAN" only after the file is written, so cancelling the dialog records
    /// nothing.
    /// </summary>
    async void EInvoice_Click(object sender,RoutedEventArgs e) {
        var row=_currentDoc;
        if(row==null || row.Gp == null || row.Gp.TipDok != 101 || CurrentWarehouse == null) { MessageBox.Show("Odaberite fakturu GP."); return; }
        try {
            var invoice=await _svc.GetGpInvoiceAsync(CurrentWarehouse.Tip, CurrentWarehouse.Sifra, row.Gp.BrDok);
            var service=new EInvoiceService(); var doc=await service.FromGpInvoiceAsync(invoice); var xml=service.ToUbl(doc);
            // The default file name combines the document number with the document's year.
            var dlg=new Microsoft.Win32.SaveFileDialog{Filter="UBL eRačun (*.xml)|*.xml",FileName=$"eRacun_GP_{row.Gp.BrDok}_{row.Gp.Datum:yyyy}.xml"};
            if(dlg.ShowDialog(this)!=true) return;
            // UTF-8 is written without a byte order mark (UTF8Encoding(false)).
            await File.WriteAllTextAsync(dlg.FileName,xml,new UTF8Encoding(false));
            await service.RecordAsync('I',"GP",CurrentWarehouse.Tip,CurrentWarehouse.Sifra,101,row.Gp.BrDok,doc,xml,"KREIRAN");
            MessageBox.Show("UBL 2.1 eRačun fakture GP je kreiran.","talriNix • eRačun",MessageBoxButton.OK,MessageBoxImage.Information);
        } catch(Exception ex){MessageBox.Show(ex.Message,"eRačun",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    async void OpenJournal_Click(object sender,RoutedEventArgs e) {
        var row=_currentDoc; if(row == null || !row.BrNalGk.HasValue) { MessageBox.Show("Dokument nema vezan GK nalog."); return; }
        // Loads the journal by the row's BrNalGk and shows it modally in PostingPreviewWindow,
        // with false as the second argument.
        try { var posting=await _financialPosting.LoadJournalAsync(row.BrNalGk.Value); new PostingPreviewWindow(posting,false){Owner=this}.ShowDialog(); }
        catch(Exception ex){MessageBox.Show(ex.Message,"GK nalog",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
}
