/*
 * Runs the materials window: the user picks a warehouse, then enters and edits material documents,
 * sells material on invoices, transfers it to other destinations, counts stock and views reports.
 * Each entry tab keeps its own in-memory line collection bound to a grid. Add buttons merge picked
 * materials into that collection through AddOrUpdate. Save builds a draft or a flow request for a
 * service, and ReloadForWarehouseAsync then re-reads materials, flow prices, documents and
 * archives. The selected warehouse is state shared by almost every load and save. Invoice and
 * transfer postings pass through a guard flag so a second one cannot start while one is still
 * running.
 */
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;
using System.Data;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace talriNix.Views;

public partial class MaterialWindow : Window
{
    /// <summary>
    /// Sends one invoice or transfer flow to ProductionService and refuses to start another while
    /// this one is still awaiting. The callback lets the service put a Yes/No stock question to the
    /// user and continue only on Yes. SaveInvoice_Click and SaveTransfer_Click both post through
    /// here and catch the exception it throws.
    /// </summary>
    private async Task<ProductionFlowResult> ExecuteMaterialFlowOnceAsync(ProductionFlowRequest request)
    {
        // The check and the assignment below both run on the UI thread before the first await. A
        // second click that arrives while the service is still working therefore sees true and
        // throws, instead of posting the same lines twice.
        if (_postingProduction)
            throw new InvalidOperationException("Knjiženje je već u toku. Sačekaj rezultat.");

        _postingProduction = true;
        // The finally clears the flag even when the service throws; if it did not, every later
        // invoice or transfer in this window would be refused with the "already in progress"
        // message.
        try
        {
            return await _prod.ExecuteProductionFlowAsync(
                request,
                message => MessageBox.Show(this, message, "Kontrola zaliha",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
        }
        finally { _postingProduction = false; }
    }

    /// <summary>
    /// True only while ExecuteMaterialFlowOnceAsync is awaiting ProductionService.
    /// </summary>
    private bool _postingProduction;

    /// <summary>
    /// Each window creates its own service instances. _prod is also passed to the warehouse edit
    /// window and the reversal dialogs, so those work through the same instance.
    /// </summary>
    private readonly MaterialService _svc = new();
    private readonly MaterialAccountingService _accounting = new();
    private readonly Services.FinancialPostingService _financialPosting = new();
    private readonly ProductionService _prod = new();

    /// <summary>
    /// Lines of the document on the entry tab. Adding, removing or clearing them refreshes the
    /// total through CollectionChanged, and on save the line objects themselves go into the draft.
    /// </summary>
    private readonly ObservableCollection<MaterialDocumentLine> _editLines = new();
    /// <summary>
    /// Import cost lines for the document on the entry tab. The costs dialog replaces this list as
    /// a whole, loading a document for edit refills it, and a successful save clears it.
    /// </summary>
    private readonly List<MaterialImportCostLine> _importCosts = [];
    /// <summary>
    /// Pending invoice lines. Warehouse_Changed clears them because they refer to materials of the
    /// previously selected warehouse.
    /// </summary>
    private readonly ObservableCollection<MaterialDocumentLine> _invoiceLines = new();
    private readonly ObservableCollection<MaterialDocumentLine> _transferLines = new();
    /// <summary>
    /// Stocktaking lines loaded from the service. The user edits the counted quantities in the grid
    /// before the differences are posted.
    /// </summary>
    private readonly ObservableCollection<MaterialInventoryLine> _inventory = new();

    /// <summary>
    /// Materials of the current warehouse, replaced by each ReloadForWarehouseAsync. The pickers,
    /// the stock grid, BuildFlowLines and the e-invoice line matching all search this list.
    /// </summary>
    private List<MaterialItem> _materials = [];
    private List<MaterialPartner> _partners = [];
    private List<MaterialWarehouse> _warehouses = [];
    private List<ProductionPartner> _invoicePartners = [];
    /// <summary>
    /// All possible transfer destinations, loaded once in InitAsync. RefreshTransferDestinations
    /// filters them by type and by the current warehouse.
    /// </summary>
    private List<ProductionWarehouseItem> _destinations = [];
    /// <summary>
    /// Flow data keyed by material code. It supplies the default selling price on invoices and the
    /// price with VAT on transfer lines.
    /// </summary>
    private Dictionary<int, ProductionFlowLine> _flowByMaterial = [];
    /// <summary>
    /// The report view currently on screen. Print and export read this view, so they reproduce
    /// exactly what the grid shows, including the CONTROL row filter.
    /// </summary>
    private DataView? _currentReportView;
    /// <summary>
    /// Key that picks the branch in LoadCurrentReportAsync. The report buttons set it through their
    /// Tag, and the stock card sets it to CARD.
    /// </summary>
    private string _currentReport = "STOCK";
    /// <summary>
    /// When not null, SaveDocument_Click updates this document instead of creating a new one. New
    /// input, classic input and a successful save set it back to null.
    /// </summary>
    private MaterialDocumentRow? _editingDocument;

    /// <summary>
    /// Binds the grids and pickers only. All data loading waits for the Loaded event, where
    /// InitAsync can await the services and show its own errors.
    /// </summary>
    public MaterialWindow()
    {
        InitializeComponent();

        Loaded += async (_, __) => await InitAsync();

        gridEditLines.ItemsSource = _editLines;
        // CollectionChanged fires only on add, remove or clear. Editing the quantity or price of
        // an existing line does not raise it, which is why the grid's CellEditEnding is hooked as
        // well.
        _editLines.CollectionChanged += (_, _) => UpdateEditTotal();
        // CellEditEnding is raised before the edited value reaches the line object. Deferring
        // through BeginInvoke lets the commit finish first, so the total includes the new value.
        gridEditLines.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(UpdateEditTotal);
        UpdateEditTotal();

        gridInvoiceLines.ItemsSource = _invoiceLines;
        gridTransferLines.ItemsSource = _transferLines;
        gridInventory.ItemsSource = _inventory;

        // Each picker filters _materials by code or name. Once the user picks an item, focus jumps
        // to the matching quantity box.
        SetupArticlePicker(cmbMaterial, txtQty);
        SetupArticlePicker(cmbInvoiceMaterial, txtInvoiceQty);
        SetupArticlePicker(cmbTransferMaterial, txtTransferQty);

        // These handlers run deferred for the same reason as above. The invoice and transfer
        // totals also commit the open cell themselves.
        gridInvoiceLines.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(UpdateInvoiceTotal);
        gridTransferLines.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(UpdateTransferTotal);
    }

    /// <summary>
    /// The picker reads _materials through a lambda on each search. It therefore sees the list that
    /// the latest warehouse reload put in the field, not the list present when the constructor ran.
    /// </summary>
    private void SetupArticlePicker(ComboBox combo, TextBox quantity)
    {
        _ = new talriNix.Controls.ArticlePicker<MaterialItem>(
            combo,
            () => _materials,
            (x, q) => x.Sifra.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase),
            x => x.Display,
            _ =>
            {
                // Selecting the text means the next keystrokes replace the previous quantity
                // instead of adding to it.
                quantity.Focus();
                quantity.SelectAll();
            });
    }

    /// <summary>
    /// The warehouse selected in the combo. It is null before init has filled the combo or when no
    /// warehouses exist, and most methods below return early or throw in that case.
    /// </summary>
    private MaterialWarehouse? Warehouse => cmbWarehouse.SelectedItem as MaterialWarehouse;

    /// <summary>
    /// Gives the AI window read access to the current warehouse.
    /// </summary>
    internal MaterialWarehouse? WarehouseForAi => Warehouse;

    /// <summary>
    /// The steps run in a fixed order: schema, default dates, warehouses, filter lists, partners
    /// and destinations, then ReloadForWarehouseAsync, which needs the warehouse chosen earlier.
    /// One catch covers all of them, so the first failure shows a single message and skips the
    /// remaining steps.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await _accounting.EnsureSchemaAsync();

            // The supplier payment term defaults to 30 days. Any failure to load the settings is
            // ignored and the default is kept.
            int dueDays = 30;
            try { dueDays = new CompanyMemorandumService().LoadSettings().RokDobavljaciDana; }
            catch { }

            // Every date range starts on January 1 of the current year and ends today.
            dpFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            dpTo.SelectedDate = DateTime.Today;
            dpDocDate.SelectedDate = DateTime.Today;
            dpMaterialDocumentDate.SelectedDate = DateTime.Today;
            dpMaterialReceiptDate.SelectedDate = DateTime.Today;
            // A negative setting is clamped to zero. For example, -5 shows "0" in the text box and
            // makes the due date today.
            txtMaterialDueDays.Text = Math.Max(0, dueDays).ToString();
            dpMaterialDueDate.SelectedDate = DateTime.Today.AddDays(Math.Max(0, dueDays));
            dpInvoiceDate.SelectedDate = DateTime.Today;
            dpTransferDate.SelectedDate = DateTime.Today;
            dpReportFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            dpReportTo.SelectedDate = DateTime.Today;
            dpInvoiceArchiveFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            dpInvoiceArchiveTo.SelectedDate = DateTime.Today;
            dpTransferArchiveFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            dpTransferArchiveTo.SelectedDate = DateTime.Today;

            _warehouses = await _svc.GetWarehousesAsync();
            cmbWarehouse.ItemsSource = _warehouses;
            // The warehouse code last saved under "Materijalno" is preferred. If it is not in the
            // list, the first warehouse is selected.
            if (_warehouses.Count > 0)
                cmbWarehouse.SelectedItem = _warehouses.FirstOrDefault(x => x.Sifra == WarehouseUiPreference.Read("Materijalno")) ?? _warehouses[0];

            // Four fixed filters carry text tags and are followed by one item per document type,
            // tagged with its numeric id. RefreshDocsAsync sends numeric tags to the service as a
            // type filter and applies the text tags itself.
            cmbFilterType.Items.Add(new ComboBoxItem { Content = "Svi dokumenti", Tag = "ALL" });
            cmbFilterType.Items.Add(new ComboBoxItem { Content = "Fakture materijala", Tag = "INVOICE" });
            cmbFilterType.Items.Add(new ComboBoxItem { Content = "Prenosi materijala", Tag = "TRANSFER" });
            cmbFilterType.Items.Add(new ComboBoxItem { Content = "Neknjiženi dokumenti", Tag = "UNPOSTED" });
            foreach (var (id, name) in MaterialDocumentTypes.All)
                cmbFilterType.Items.Add(new ComboBoxItem { Content = name, Tag = id });
            cmbFilterType.SelectedIndex = 0;

            // Only document types that are not read-only can be chosen for manual entry. Read-only
            // types are still listed in the filter above.
            cmbDocType.ItemsSource = MaterialDocumentTypes.All
                .Where(x => !MaterialDocumentTypes.IsReadonly(x.Id))
                .Select(x => new MaterialTypeChoice(x.Id, x.Name))
                .ToList();
            cmbDocType.SelectedIndex = 0;

            // Partner type codes offered for documents. "-" means no partner, and
            // PartnerType_Changed then loads an empty partner list.
            foreach (var tip in new[] { "-", "K", "D", "R", "S", "M", "V" })
                cmbPartnerType.Items.Add(tip);
            cmbPartnerType.SelectedIndex = 0;

            _invoicePartners = await _prod.GetProductionPartnersAsync();
            cmbInvoicePartner.ItemsSource = _invoicePartners;
            if (_invoicePartners.Count > 0) cmbInvoicePartner.SelectedIndex = 0;
            _destinations = await _prod.GetProductionDestinationsAsync();
            cmbTransferType.SelectedIndex = 0;

            // Loads everything that depends on the selected warehouse. It returns at once if the
            // warehouse list was empty.
            await ReloadForWarehouseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Materijalno", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Central refresh after any change to data or warehouse. Materials are loaded first because
    /// the stock filter, the summary and the pickers read _materials. The flow prices, pickers,
    /// destinations, documents and archives follow in that order.
    /// </summary>
    private async Task ReloadForWarehouseAsync()
    {
        if (Warehouse is null) return;

        _materials = await _svc.GetItemsAsync(Warehouse.Tip, Warehouse.Sifra);
        cmbMaterial.ItemsSource = _materials;
        cmbReportMaterial.ItemsSource = _materials;
        // A report material that is already selected is kept, and only an empty selection is set
        // to the first item.
        if (_materials.Count > 0 && cmbReportMaterial.SelectedItem is null)
            cmbReportMaterial.SelectedIndex = 0;

        ApplyStockFilter();
        UpdateStockSummary();
        await LoadFlowMaterialsAsync();
        ApplyInvoiceFilter();
        ApplyTransferFilter();
        // The destination list changes with the warehouse, because the current warehouse is
        // excluded from it.
        RefreshTransferDestinations();
        await RefreshDocsAsync();
        // The archive grids are refreshed only when they exist.
        if (gridInvoiceArchive is not null) await RefreshInvoiceArchiveAsync();
        if (gridTransferArchive is not null) await RefreshTransferArchiveAsync();

        txtStatus.Text = $"Skladište {Warehouse.Display} • {_materials.Count} materijala";
    }

    /// <summary>
    /// Rebuilds the per-material flow lookup for the current warehouse. With no warehouse the
    /// lookup is emptied, so invoice and transfer prices fall back to their defaults.
    /// </summary>
    private async Task LoadFlowMaterialsAsync()
    {
        if (Warehouse is null)
        {
            _flowByMaterial.Clear();
            return;
        }

        var lines = await _prod.GetMaterialFlowLinesAsync(Warehouse.Tip, Warehouse.Sifra);
        // The material code becomes the key. ToDictionary throws if the service returns the same
        // Id twice, and the exception reaches the caller.
        _flowByMaterial = lines.ToDictionary(x => x.Id);
    }

    /// <summary>
    /// Saves the choice as the preferred warehouse. It then drops pending invoice and transfer
    /// lines, which belong to the previous warehouse's materials, and reloads.
    /// </summary>
    private async void Warehouse_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the window has loaded, such as the one from
        // filling the combo.
        if (!IsLoaded) return;
        if (Warehouse is not null) WarehouseUiPreference.Save("Materijalno", Warehouse.Sifra);
        _invoiceLines.Clear();
        _transferLines.Clear();
        UpdateInvoiceTotal();
        UpdateTransferTotal();
        await ReloadForWarehouseAsync();
    }

    /// <summary>
    /// Opens the warehouse editor for the "S" type. After a creation it re-reads the list and
    /// selects the new warehouse by type and code, falling back to the last entry.
    /// </summary>
    private async void NewMaterialWarehouse_Click(object sender, RoutedEventArgs e)
    {
        var w = new ProductionWarehouseEditWindow(_prod, "S") { Owner = this };
        if (w.ShowDialog() != true || w.Created is null) return;
        _warehouses = await _svc.GetWarehousesAsync();
        cmbWarehouse.ItemsSource = _warehouses;
        cmbWarehouse.SelectedItem = _warehouses.FirstOrDefault(x => x.Tip == w.Created.Tip && x.Sifra == w.Created.Sifra)
                                    ?? _warehouses.LastOrDefault();
        await ReloadForWarehouseAsync();
    }

    /// <summary>
    /// Edits the current warehouse and then re-reads the list. It reselects the old code, or the
    /// first warehouse when the dialog reports a deletion, and reloads only if some warehouse ended
    /// up selected.
    /// </summary>
    private async void EditMaterialWarehouse_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null) { MessageBox.Show("Odaberite skladište."); return; }
        var w = new ProductionWarehouseEditWindow(_prod, "S", new ProductionWarehouseItem
        {
            Tip = Warehouse.Tip,
            Sifra = Warehouse.Sifra,
            Naziv = Warehouse.Naziv
        })
        { Owner = this };
        if (w.ShowDialog() != true) return;
        var oldId = Warehouse.Sifra;
        _warehouses = await _svc.GetWarehousesAsync();
        cmbWarehouse.ItemsSource = _warehouses;
        cmbWarehouse.SelectedItem = _warehouses.FirstOrDefault(x => x.Sifra == (w.Deleted ? _warehouses.FirstOrDefault()?.Sifra ?? 0 : oldId))
                                      ?? _warehouses.FirstOrDefault();
        if (Warehouse is not null) await ReloadForWarehouseAsync();
    }

    private void MaterialAccounts_Click(object sender, RoutedEventArgs e) => new MaterialAccountingWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Returns the Tag of the selected filter item, or "ALL" when nothing is selected.
    /// </summary>
    private string FilterMode()
    {
        return (cmbFilterType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
    }

    /// <summary>
    /// Loads documents for the date range, with missing dates falling back to January 1 through
    /// today. A numeric filter tag becomes the service's type filter. Text tags load every type and
    /// then filter here: for example, "INVOICE" fails the int parse, so tip is null and only rows
    /// with IsInvoice are kept.
    /// </summary>
    private async Task RefreshDocsAsync()
    {
        if (Warehouse is null) return;

        var mode = FilterMode();
        int? tip = int.TryParse(mode, out var x) ? x : null;
        var docs = await _svc.GetDocumentsAsync(Warehouse.Tip, Warehouse.Sifra,
            dpFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1),
            dpTo.SelectedDate ?? DateTime.Today,
            tip);

        if (mode == "INVOICE")
            docs = [.. docs.Where(x => x.IsInvoice)];
        else if (mode == "TRANSFER")
            docs = [.. docs.Where(x => x.IsTransfer)];
        else if (mode == "UNPOSTED")
            docs = [.. docs.Where(x => !x.Knjizeno)];

        gridDocs.ItemsSource = docs;
        // The counts are taken after filtering, so they describe exactly the rows shown.
        txtDocCounts.Text =
            $"Svi {docs.Count} • knjiženi {docs.Count(x => x.Knjizeno)} • neknjiženi {docs.Count(x => !x.Knjizeno)}";

        // Selecting the first row only when nothing is selected fills the detail pane without
        // moving the user's own selection.
        if (docs.Count > 0 && gridDocs.SelectedItem is null)
            gridDocs.SelectedIndex = 0;
    }

    private async void RefreshDocs_Click(object sender, RoutedEventArgs e) => await RefreshDocsAsync();

    private async void FilterType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) await RefreshDocsAsync();
    }

    /// <summary>
    /// Shows the selected document's lines and header. The status text depends on the kind of
    /// document: invoices read GK, KIF and fiscal state from the archive; types 1 and 52 with a K
    /// partner also ask for KUF; everything else shows GK only. Fiscalization is enabled only for
    /// invoices.
    /// </summary>
    private async void DocSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d)
        {
            gridDocLines.ItemsSource = null;
            btnFiscalizeSelected.IsEnabled = false;
            return;
        }

        var lines = await _svc.GetDocumentLinesAsync(d);
        gridDocLines.ItemsSource = lines;

        txtSelectedDocType.Text = d.TipNaziv;
        txtSelectedDocNumber.Text = d.BrDok.ToString();
        txtSelectedDocDate.Text = d.Datum.ToString("dd.MM.yyyy.");
        txtSelectedDocPartner.Text = $"{d.TipKom}/{d.KomitId}" +
                                     (string.IsNullOrWhiteSpace(d.Komitent) ? "" : " - " + d.Komitent);
        txtSelectedDocOpis.Text = d.Opis + (string.IsNullOrWhiteSpace(d.PozivNaBroj) ? "" : "   •   Poziv: " + d.PozivNaBroj);
        // Absolute values are summed, so negative lines still add to the total. For example, lines
        // worth 10 and -4 show 14.00.
        txtSelectedDocTotal.Text = $"Ukupno: {lines.Sum(x => Math.Abs(x.Vrijednost)):N2} KM";

        btnFiscalizeSelected.IsEnabled = d.IsInvoice;
        if (d.IsInvoice)
        {
            // The archive is queried for that single date and matched on document number. If no
            // match is found, the status falls back to the plain posted flag.
            var archive = (await _prod.GetMaterialInvoiceArchiveAsync(
                    d.TipMag, d.MagId, d.Datum, d.Datum))
                .FirstOrDefault(x => x.BrDok == d.BrDok);
            txtSelectedDocStatus.Text = archive is null
                ? (d.Knjizeno ? "KNJIŽENO" : "NIJE KNJIŽENO")
                : $"GK: {(archive.Knjizeno ? "DA" : "NE")}  •  KIF: {(archive.U_Kif ? "DA" : "NE")}  •  Fiskal: {archive.FiskalStatus}";
        }
        else if (d.TipDok is 1 or 52 && string.Equals(d.TipKom, "K", StringComparison.OrdinalIgnoreCase))
        {
            var hasKuf = await _accounting.HasKufAsync(d);
            // GK shows DA only when the document is posted and also carries a journal number.
            txtSelectedDocStatus.Text = "GK: " + (d.Knjizeno && d.BrNalDok is not null ? "DA" : "NE") +
                                        "  •  KUF: " + (hasKuf ? "DA" : "NE");
        }
        else
        {
            txtSelectedDocStatus.Text = "GK: " + (d.Knjizeno && d.BrNalDok is not null ? "DA" : "NE") +
                                        "  •  KUF/KIF: —";
        }
    }

    private void NewInvoiceFromArchive_Click(object sender, RoutedEventArgs e)
    {
        invoiceTabs.SelectedIndex = 0; // Nova faktura
        tabs.SelectedIndex = 3;       // Fakture materijala
    }

    private void NewTransferFromArchive_Click(object sender, RoutedEventArgs e)
    {
        transferTabs.SelectedIndex = 0; // Nov prenos
        tabs.SelectedIndex = 4;        // Prenosi materijala
    }

    private async void Document_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedDocumentAsync();
    }

    /// <summary>
    /// Invoices, transfers and read-only types are opened for viewing or printing instead of
    /// editing. Other posted documents are refused with a hint to use storno, and the rest are
    /// loaded into the entry tab.
    /// </summary>
    private async void OpenSelectedForEdit_Click(object sender, RoutedEventArgs e)
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d)
        {
            MessageBox.Show("Odaberite dokument.");
            return;
        }

        if (d.IsInvoice || d.IsTransfer || MaterialDocumentTypes.IsReadonly(d.TipDok))
        {
            await OpenSelectedDocumentAsync();
            return;
        }

        if (d.Knjizeno)
        {
            MessageBox.Show("Dokument je knjižen i ne može se direktno mijenjati. Koristite STORNO.",
                "Materijalno", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await LoadDocumentForEditAsync(d);
    }

    /// <summary>
    /// Performs the same checks as OpenSelectedForEdit_Click, in a different order. The posted
    /// check comes first, and special kinds are refused with a message instead of being opened.
    /// </summary>
    private async void EditSelectedDocument_Click(object sender, RoutedEventArgs e)
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d)
        {
            MessageBox.Show("Odaberite dokument.");
            return;
        }

        if (d.Knjizeno)
        {
            MessageBox.Show("Knjiženi dokument se ne mijenja direktno. Koristite STORNO.",
                "Materijalno", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (d.IsInvoice || d.IsTransfer || MaterialDocumentTypes.IsReadonly(d.TipDok))
        {
            MessageBox.Show("Ovaj dokument ima poseban tok izmjene i ne može se mijenjati iz ovog unosa.");
            return;
        }

        await LoadDocumentForEditAsync(d);
    }

    /// <summary>
    /// Setting _editingDocument first makes the next save update this document. The lines are
    /// copied into the edit grid, the type is locked, dates and partner are restored, and import
    /// data is reloaded. Any failure leaves whatever was already filled and shows the error.
    /// </summary>
    private async Task LoadDocumentForEditAsync(MaterialDocumentRow d)
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            _editingDocument = d;

            var lines = await _svc.GetDocumentLinesAsync(d);
            _editLines.Clear();
            foreach (var line in lines)
                _editLines.Add(line);
            gridEditLines.Items.Refresh();
            UpdateEditTotal();

            // The combo holds MaterialTypeChoice instances, so the existing instance with a
            // matching Id must be found. A new instance would not be equal to any item in the
            // list.
            var type = cmbDocType.Items.Cast<MaterialTypeChoice>().FirstOrDefault(x => x.Id == d.TipDok);
            if (type is not null) cmbDocType.SelectedItem = type;
            cmbDocType.IsEnabled = false;

            dpDocDate.SelectedDate = d.Datum;
            // A default (unset) stored date falls back to the booking date.
            dpMaterialDocumentDate.SelectedDate = d.DatumDokumenta == default ? d.Datum : d.DatumDokumenta;
            dpMaterialReceiptDate.SelectedDate = d.DatumPrijema == default ? d.Datum : d.DatumPrijema;
            txtMaterialDueDays.Text = Math.Max(0, d.RokPlacanja).ToString();
            // The stored due date is used when present. Otherwise it is the document date (or
            // booking date) plus the payment term: for example, booking 10.03, no other dates and
            // a term of 30 give 09.04.
            dpMaterialDueDate.SelectedDate = d.DatumValute == default
                ? (d.DatumDokumenta == default ? d.Datum : d.DatumDokumenta).AddDays(Math.Max(0, d.RokPlacanja))
                : d.DatumValute;
            cmbPartnerType.SelectedItem = string.IsNullOrWhiteSpace(d.TipKom) ? "-" : d.TipKom;
            // The partners are loaded here directly so the stored partner can be selected right
            // away. A "-" type gives an empty list.
            _partners = d.TipKom == "-" ? [] : await _svc.GetPartnersAsync(d.TipKom);
            cmbPartner.ItemsSource = _partners;
            cmbPartner.SelectedItem = _partners.FirstOrDefault(x => x.Sifra == d.KomitId);
            txtDocOpis.Text = d.Opis;
            txtPoziv.Text = d.PozivNaBroj;
            chkDocPdv.IsChecked = d.Pdv;

            _importCosts.Clear();
            var import = await _svc.GetImportInfoAsync(d);
            chkImport.IsChecked = import is not null;
            if (import is not null)
            {
                // For import documents, each line's price is replaced by the value returned for
                // its Rbr. The saved cost lines are then restored, so saving again resubmits both.
                var originalPrices = await _svc.GetImportOriginalPricesAsync(d);
                foreach (var line in _editLines)
                {
                    if (originalPrices.TryGetValue(line.Rbr, out var cijena))
                        line.Cijena = cijena;
                }
                gridEditLines.Items.Refresh();
                UpdateEditTotal();

                _importCosts.AddRange(import.Troskovi);
            }
            // Runs whether or not the document is an import, so the summary from a previous
            // document is cleared or replaced.
            UpdateImportSummary();

            tabs.SelectedIndex = 2; // Ulaz materijala
            txtStatus.Text = $"IZMJENA DOKUMENTA {d.TipDok}/{d.BrDok} — izmijenite podatke i kliknite SNIMI DOKUMENT.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Otvaranje dokumenta", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Applies only to posted ordinary documents. The storno document is created first and then
    /// posted in a nested try. A posting failure therefore still reports the new storno number,
    /// while the outer catch handles only a failed creation.
    /// </summary>
    private async void StornoSelectedDocument_Click(object sender, RoutedEventArgs e)
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d)
        {
            MessageBox.Show("Odaberite dokument.");
            return;
        }

        if (!d.Knjizeno)
        {
            MessageBox.Show("Dokument nije knjižen. Za njega koristite IZMIJENI ili OBRIŠI/izmjenu stavki, a ne storno.",
                "Storno", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (d.IsInvoice || d.IsTransfer || MaterialDocumentTypes.IsReadonly(d.TipDok))
        {
            MessageBox.Show("Za fakturu, prenos ili autogenerirani dokument storno se radi kroz njihov poseban tok.",
                "Storno", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var answer = MessageBox.Show(
            $"Kreirati STORNO dokumenta {d.TipDok}/{d.BrDok}?\n\n" +
            "Storno će napraviti suprotan promet materijala i zatim pokušati knjiženje u GK/KUF.",
            "Storno materijalnog dokumenta",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var storno = await _svc.CreateStornoDocumentAsync(d);
            try
            {
                var journal = await _accounting.PostAsync(storno);
                MessageBox.Show(
                    $"Storno je kreiran i knjižen.\nStorno dokument: {storno.TipDok}/{storno.BrDok}\nGK nalog: {journal}",
                    "Storno", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception journalEx)
            {
                MessageBox.Show(
                    $"Storno dokument {storno.TipDok}/{storno.BrDok} je kreiran, ali automatsko GK/KUF knjiženje nije završeno:\n\n{journalEx.Message}\n\n" +
                    "Dokument je ostao NEKNJIŽEN i može se provjeriti pa knjižiti dugmetom KNJIŽI.",
                    "Storno", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The list is refreshed after both outcomes, because in either case a new storno
            // document now exists.
            await RefreshDocsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Storno materijala", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Invoices open the full stored invoice. Transfers look for the archive row on the same date
    /// with the same number and fall back to the generic document print when none matches.
    /// </summary>
    private async Task OpenSelectedDocumentAsync()
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d) return;
        if (d.IsInvoice)
        {
            var invoice = await _prod.GetMaterialInvoiceAsync(d.TipMag, d.MagId, d.BrDok);
            ProductionPrintService.ShowInvoice(this, invoice);
            return;
        }

        var lines = await _svc.GetDocumentLinesAsync(d);
        if (d.IsTransfer)
        {
            var transfers = await _prod.GetMaterialTransferArchiveAsync(
                d.TipMag, d.MagId, d.Datum, d.Datum);
            var transfer = transfers.FirstOrDefault(x => x.BrDok == d.BrDok);
            if (transfer is not null)
            {
                ProductionPrintService.ShowTransfer(this, transfer, lines);
                return;
            }
        }

        ProductionPrintService.ShowMaterialDocument(this, d, lines);
    }

    private async void PrintSelectedDocument_Click(object sender, RoutedEventArgs e)
    {
        try { await OpenSelectedDocumentAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Štampa dokumenta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Opens the stored GK journal read-only. Documents without a journal number are refused.
    /// </summary>
    private async void OpenSelectedJournal_Click(object sender, RoutedEventArgs e)
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d)
        {
            MessageBox.Show("Odaberite dokument.");
            return;
        }

        if (d.BrNalDok is null)
        {
            MessageBox.Show("Dokument nema GK nalog.");
            return;
        }

        try
        {
            var journal = await _financialPosting.LoadJournalAsync(d.BrNalDok.Value);
            new PostingPreviewWindow(journal, false) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "GK nalog", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fiscalizes an existing material invoice. The invoice is loaded first so its stored payment
    /// method is passed on.
    /// </summary>
    private async void FiscalizeSelectedDocument_Click(object sender, RoutedEventArgs e)
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d || !d.IsInvoice)
        {
            MessageBox.Show("Fiskalizacija je dostupna za fakturu materijala.");
            return;
        }

        if (MessageBox.Show($"Fiskalizovati fakturu {d.BrDok}?\nPostojeći KIF se neće duplirati.",
                "talriNix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var invoice = await _prod.GetMaterialInvoiceAsync(d.TipMag, d.MagId, d.BrDok);
            var bf = await _prod.FiscalizeExistingMaterialInvoiceAsync(
                d.TipMag, d.MagId, d.BrDok, invoice.NacinPlacanja);
            MessageBox.Show($"Faktura je fiskalizovana.\nBF: {bf}", "talriNix");
            await RefreshDocsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// For a posted document with a journal number, the stored journal is shown. Otherwise
    /// MaterialAccountingService computes what posting would produce, and it is shown read-only.
    /// </summary>
    private async void PostingPreview_Click(object sender, RoutedEventArgs e)
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d)
        {
            MessageBox.Show("Odaberite dokument.");
            return;
        }

        try
        {
            var preview = d.Knjizeno && d.BrNalDok is not null
                ? await _financialPosting.LoadJournalAsync(d.BrNalDok.Value)
                : await _accounting.PreviewAsync(d);
            new PostingPreviewWindow(preview, false) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Pregled knjiženja", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the computed preview in confirm mode; PostDocument_Click opens the same window with
    /// true and posts only when it returns true. The wait cursor is set after the confirmation, so
    /// it does not cover the dialog.
    /// </summary>
    private async void PostDocument_Click(object sender, RoutedEventArgs e)
    {
        if (gridDocs.SelectedItem is not MaterialDocumentRow d)
        {
            MessageBox.Show("Odaberite dokument.");
            return;
        }

        if (d.Knjizeno)
        {
            MessageBox.Show("Dokument je već knjižen" +
                (d.BrNalDok.HasValue ? $". GK nalog: {d.BrNalDok}" : "."));
            return;
        }

        try
        {
            var preview = await _accounting.PreviewAsync(d);
            var confirm = new PostingPreviewWindow(preview, true) { Owner = this };
            if (confirm.ShowDialog() != true)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            var journal = await _accounting.PostAsync(d);
            MessageBox.Show(
                $"Dokument je knjižen.\nGK nalog: {journal}" +
                (d.TipDok is 1 or 52 ? "\nUpisano i u KUF." : ""),
                "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshDocsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Knjiženje materijala", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Leaves edit mode before checking the warehouse, so a following save always creates a new
    /// document.
    /// </summary>
    private void ClassicMaterialInput_Click(object sender, RoutedEventArgs e)
    {
        _editingDocument = null;
        cmbDocType.IsEnabled = true;

        if (Warehouse is null)
        {
            MessageBox.Show("Prvo odaberite skladište materijala.");
            return;
        }

        _editLines.Clear();
        txtDocOpis.Clear();
        txtPoziv.Clear();
        chkDocPdv.IsChecked = false;

        // Selecting type 1 raises DocType_Changed only if the selection actually changes. That
        // handler refills the description cleared above and sets the partner type.
        var type = cmbDocType.Items.Cast<object>()
            .OfType<MaterialTypeChoice>()
            .FirstOrDefault(x => x.Id == 1);
        if (type is not null) cmbDocType.SelectedItem = type;

        dpDocDate.SelectedDate = DateTime.Today;
        int dueDays = 30;
        try { dueDays = new CompanyMemorandumService().LoadSettings().RokDobavljaciDana; }
        catch { }
        dpMaterialDocumentDate.SelectedDate = DateTime.Today;
        dpMaterialReceiptDate.SelectedDate = DateTime.Today;
        txtMaterialDueDays.Text = Math.Max(0, dueDays).ToString();
        dpMaterialDueDate.SelectedDate = DateTime.Today.AddDays(Math.Max(0, dueDays));
        // Setting K raises PartnerType_Changed when it differs from the current value, which loads
        // the partners and selects the first.
        cmbPartnerType.SelectedItem = "K";
        tabs.SelectedIndex = 2;

        txtStatus.Text = "Klasični ULAZ MATERIJALA — unesite dobavljača i stavke pa kliknite SNIMI DOKUMENT.";
    }

    /// <summary>
    /// Reads a UBL file and rejects unsupported VAT rates. It fills the entry header from the
    /// invoice and matches the supplier. Each line is mapped to a material by seller item code,
    /// then by exact trimmed name. The import is recorded, and unmatched lines and a missing
    /// supplier are reported.
    /// </summary>
    private async void ImportMaterialEInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null)
        {
            MessageBox.Show("Prvo odaberite skladište materijala.");
            return;
        }

        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "UBL eRačun (*.xml)|*.xml|XML (*.xml)|*.xml"
            };
            if (dialog.ShowDialog(this) != true) return;

            var xml = await File.ReadAllTextAsync(dialog.FileName);
            var einvoice = new EInvoiceService();
            var doc = einvoice.ParseUbl(xml);

            // Lines with a rate of zero or within 0.01 of 17 are accepted. For example, 16.995
            // passes, while 10 stops the import before any field is filled.
            var pdvLiniju = doc.Lines.FirstOrDefault(x =>
                x.VatRate != 0m && Math.Abs(x.VatRate - 17m) > 0.01m);
            if (pdvLiniju is not null)
                throw new InvalidOperationException(
                    $"eRačun sadrži PDV stopu {pdvLiniju.VatRate:N2}%. Ulaz materijala trenutno podržava 0% i 17%.");

            tabs.SelectedIndex = 2;
            var type = cmbDocType.Items.Cast<MaterialTypeChoice>().FirstOrDefault(x => x.Id == 1);
            if (type is not null) cmbDocType.SelectedItem = type;
            dpDocDate.SelectedDate = DateTime.Today;
            dpMaterialDocumentDate.SelectedDate = doc.IssueDate;
            dpMaterialReceiptDate.SelectedDate = DateTime.Today;
            // The number of days from issue to due date, clamped at zero. For example, issued
            // 01.03 and due 31.03 give 30. Setting the text may recalculate the due date from the
            // document date, and the next line then sets the invoice's own due date.
            txtMaterialDueDays.Text = Math.Max(0, (doc.DueDate.Date - doc.IssueDate.Date).Days).ToString();
            dpMaterialDueDate.SelectedDate = doc.DueDate;
            txtPoziv.Text = doc.InvoiceNumber;
            txtDocOpis.Text = $"Ulaz materijala - eRačun {doc.InvoiceNumber}";
            // The VAT box is checked when any line carries a positive rate.
            chkDocPdv.IsChecked = doc.Lines.Any(x => x.VatRate > 0m);

            cmbPartnerType.SelectedItem = "K";
            _partners = await _svc.GetPartnersAsync("K");
            cmbPartner.ItemsSource = _partners;
            var match = await einvoice.FindPartnerAsync(doc.Supplier);
            if (match is not null)
                cmbPartner.SelectedItem = _partners.FirstOrDefault(x => x.Sifra == match.Sifra);

            _editLines.Clear();
            var unmatched = new List<string>();
            int rb = 0;
            foreach (var line in doc.Lines)
            {
                MaterialItem? material = null;
                // A numeric seller item code is looked up by material code. When it is not numeric
                // or has no match, the name comparison below is tried.
                if (int.TryParse(line.SellerItemId, out var id))
                    material = _materials.FirstOrDefault(z => z.Sifra == id);
                material ??= _materials.FirstOrDefault(z =>
                    string.Equals(z.Naziv.Trim(), line.Name.Trim(), StringComparison.OrdinalIgnoreCase));

                if (material is null)
                {
                    unmatched.Add(string.IsNullOrWhiteSpace(line.SellerItemId)
                        ? line.Name
                        : $"{line.SellerItemId} - {line.Name}");
                    continue;
                }

                _editLines.Add(new MaterialDocumentLine
                {
                    Rbr = ++rb,
                    TipMat = "M",
                    MatId = material.Sifra,
                    Naziv = material.Naziv,
                    Jmj = material.Jmj,
                    Kolicina = line.Quantity <= 0 ? 1 : line.Quantity,
                    // U Ulaz materijala se unosi nabavna cijena bez PDV-a.
                    Cijena = Math.Max(0, line.UnitNetPrice),
                    Mult = 1
                });
            }
            gridEditLines.Items.Refresh();
            UpdateEditTotal();

            // Throwing here skips RecordAsync, so an invoice with no matched lines is not recorded
            // as imported.
            if (_editLines.Count == 0)
                throw new InvalidOperationException(
                    "Nijedna stavka eRačuna nije automatski povezana sa šifarnikom materijala. Dodajte/povežite materijale pa pokušajte ponovo.");

            // The import is recorded as direction 'U' with document type 1, only after at least
            // one line was matched.
            await einvoice.RecordAsync('U', "MAT", Warehouse.Tip, Warehouse.Sifra, 1, null, doc, xml, "UVEZEN");
            var message = $"eRačun je prenesen u Ulaz materijala. Povezano stavki: {_editLines.Count}.";
            // At most eight unmatched lines are listed, with "..." added when there are more.
            if (unmatched.Count > 0)
                message += $"\n\nNepovezano ({unmatched.Count}):\n" +
                           string.Join("\n", unmatched.Take(8)) +
                           (unmatched.Count > 8 ? "\n..." : "") +
                           "\n\nTe stavke dodajte ručno ili prvo unesite materijal u šifarnik.";
            if (match is null)
                message += "\n\nDobavljač nije automatski pronađen — odaberite ga ručno.";
            MessageBox.Show(message, "talriNix • Uvoz eRačuna", MessageBoxButton.OK,
                unmatched.Count > 0 || match is null ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Uvoz eRačuna", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a UBL document from the stored invoice and writes it as UTF-8 without a byte order
    /// mark. It then records the export with direction 'I', type 101 and the invoice number.
    /// Cancelling the save dialog skips both the file and the record.
    /// </summary>
    private async void ExportMaterialEInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null ||
            gridInvoiceArchive.SelectedItem is not MaterialInvoiceArchiveRow row)
        {
            MessageBox.Show("Odaberite fakturu materijala iz arhive.");
            return;
        }

        try
        {
            var invoice = await _prod.GetMaterialInvoiceAsync(Warehouse.Tip, Warehouse.Sifra, row.BrDok);
            var service = new EInvoiceService();
            var document = await service.FromGpInvoiceAsync(invoice);
            var xml = service.ToUbl(document);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "UBL eRačun (*.xml)|*.xml",
                FileName = $"eRacun_MAT_{row.BrDok}_{row.Datum:yyyy}.xml"
            };
            if (dialog.ShowDialog(this) != true) return;

            await File.WriteAllTextAsync(dialog.FileName, xml, new UTF8Encoding(false));
            await service.RecordAsync('I', "MAT", Warehouse.Tip, Warehouse.Sifra,
                101, row.BrDok, document, xml, "KREIRAN");
            MessageBox.Show("UBL 2.1 eRačun fakture materijala je kreiran.",
                "talriNix • eRačun", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "eRačun", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Both AI buttons open the same window on the current warehouse. The mobile button passes an
    /// extra true argument.
    /// </summary>
    private void AiMaterialInput_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null) { MessageBox.Show("Prvo odaberite skladište materijala."); return; }
        new talriNix.Views.AiMaterialWindow(this, _svc) { Owner = this }.ShowDialog();
    }

    private void MobileMaterialInput_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null) { MessageBox.Show("Prvo odaberite skladište materijala."); return; }
        new talriNix.Views.AiMaterialWindow(this, _svc, true) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Called by the AI window with rows that link each AI line to a material. It rejects empty
    /// input or any unlinked row. It then fills the entry tab like the e-invoice import, with the
    /// due date computed from the invoice date and the supplier term in the settings.
    /// </summary>
    public async Task ApplyAiMaterialDraftAsync(talriNix.Shared.AI.AiRezultat ai, MaterialPartner supplier, IReadOnlyList<AiMaterialLink> rows)
    {
        if (Warehouse is null)
            throw new InvalidOperationException("Nije odabrano skladište materijala.");
        if (rows.Count == 0 || rows.Any(x => x.Material is null))
            throw new InvalidOperationException("Sve AI stavke moraju biti povezane sa materijalima.");

        tabs.SelectedIndex = 2; // Ulaz materijala
        var type = cmbDocType.Items.Cast<MaterialTypeChoice>().FirstOrDefault(x => x.Id == 1);
        if (type is not null) cmbDocType.SelectedItem = type;
        dpDocDate.SelectedDate = DateTime.Today;
        dpMaterialDocumentDate.SelectedDate = ai.Faktura?.Datum ?? DateTime.Today;
        int dueDays = 30;
        try { dueDays = new CompanyMemorandumService().LoadSettings().RokDobavljaciDana; }
        catch { }
        dpMaterialReceiptDate.SelectedDate = DateTime.Today;
        txtMaterialDueDays.Text = Math.Max(0, dueDays).ToString();
        // Called explicitly because the change handlers do not fire when the new date or days text
        // equals the old value. Without this call the due date could lag behind the invoice date.
        RecalculateMaterialDueDate();
        cmbPartnerType.SelectedItem = "K";
        _partners = await _svc.GetPartnersAsync("K");
        cmbPartner.ItemsSource = _partners;
        cmbPartner.SelectedItem = _partners.FirstOrDefault(x => x.Sifra == supplier.Sifra);
        txtDocOpis.Text = "Ulaz materijala - AI faktura " + ai.Faktura?.Broj;
        txtPoziv.Text = ai.Faktura?.Broj ?? "";
        // The VAT box is checked when the AI total VAT is positive. A missing invoice block counts
        // as zero.
        chkDocPdv.IsChecked = (ai.Faktura?.UkupnoPdv ?? 0) > 0;
        _editLines.Clear();
        int rb = 0;
        foreach (var l in rows)
        {
            var m = l.Material!;
            _editLines.Add(new MaterialDocumentLine
            {
                Rbr = ++rb,
                TipMat = "M",
                MatId = m.Sifra,
                Naziv = m.Naziv,
                Jmj = m.Jmj,
                Kolicina = l.Ai.Kolicina <= 0 ? 1 : l.Ai.Kolicina,
                Cijena = Math.Max(0, l.Ai.CijenaZaKalkulaciju),
                Mult = 1
            });
        }
        gridEditLines.Items.Refresh();
        UpdateEditTotal();

        MessageBox.Show(
            "AI faktura je prenesena u postojeći ULAZ MATERIJALA.\n\n" +
            "Provjerite dobavljača, datum, stavke, količine i cijene pa kliknite SNIMI DOKUMENT. " +
            "Nakon toga dokument se knjiži postojećim KNJIŽI u GK + KUF.",
            "talriNix • AI materijal", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Starts a fresh entry with the first offered type. The lines, description, reference and VAT
    /// flag are cleared.
    /// </summary>
    private void NewDocument_Click(object sender, RoutedEventArgs e)
    {
        _editingDocument = null;
        cmbDocType.IsEnabled = true;
        if (cmbDocType.Items.Count > 0) cmbDocType.SelectedIndex = 0;
        _editLines.Clear();
        txtDocOpis.Clear();
        txtPoziv.Clear();
        chkDocPdv.IsChecked = false;
        tabs.SelectedIndex = 2;
    }

    /// <summary>
    /// Controls declared later may still be null while the window is being built, hence the null
    /// checks. The handler enables import costs only for type 1 with import checked. It replaces
    /// the description with the type name, picks the default partner type for known types, and
    /// shows the VAT box and inbound dates only for types 1 and 52.
    /// </summary>
    private void DocType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (btnImportCosts is not null)
            btnImportCosts.IsEnabled = chkImport?.IsChecked == true &&
                                       (cmbDocType.SelectedItem as MaterialTypeChoice)?.Id == 1;
        var type = cmbDocType.SelectedItem as MaterialTypeChoice;
        if (type is not null)
        {
            txtDocOpis.Text = type.Name;
            if (type.Id == 1 || type.Id == 52)
                cmbPartnerType.SelectedItem = "K";
            else if (type.Id == 51)
                cmbPartnerType.SelectedItem = "R";
            else if (type.Id == 2)
                cmbPartnerType.SelectedItem = "R";
            else if (type.Id is 0 or 3 or 53)
                cmbPartnerType.SelectedItem = "-";

            if (chkDocPdv is not null)
            {
                // Disabling the box also unchecks it, so a VAT flag that can no longer be changed
                // does not reach the draft.
                chkDocPdv.IsEnabled = type.Id is 1 or 52;
                if (!chkDocPdv.IsEnabled)
                    chkDocPdv.IsChecked = false;
            }

            if (txtPdvHint is not null)
                txtPdvHint.Visibility = type.Id is 1 or 52 ? Visibility.Visible : Visibility.Collapsed;

            if (materialInboundDates is not null)
                materialInboundDates.Visibility = type.Id is 1 or 52
                    ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reloads partners for the chosen type code and selects the first. "-" or no selection gives
    /// an empty list.
    /// </summary>
    private async void PartnerType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        var tip = Convert.ToString(cmbPartnerType.SelectedItem) ?? "-";
        _partners = tip == "-" ? [] : await _svc.GetPartnersAsync(tip);
        cmbPartner.ItemsSource = _partners;
        if (_partners.Count > 0) cmbPartner.SelectedIndex = 0;
    }

    /// <summary>
    /// Restores the full material list, clears the text and selection, and refocuses. The next
    /// material can then be searched from scratch.
    /// </summary>
    private void ResetSearchCombo(ComboBox cb)
    {
        cb.ItemsSource = _materials;
        cb.SelectedIndex = -1;
        cb.Text = "";
        cb.IsDropDownOpen = false;
        cb.Focus();
    }

    /// <summary>
    /// Pressing Enter moves from quantity to price, and Enter in the price box adds the line, so
    /// lines can be entered without the mouse.
    /// </summary>
    private void Qty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            txtPrice.Focus();
            txtPrice.SelectAll();
        }
    }

    private void Price_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            AddLine_Click(sender, new RoutedEventArgs());
        }
    }

    private void InvoiceQty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            txtInvoicePrice.Focus();
            txtInvoicePrice.SelectAll();
        }
    }

    private void InvoicePrice_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            AddInvoiceLine_Click(sender, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Transfers have no price step. Enter in the quantity box adds the line at once, because the
    /// price comes from the material.
    /// </summary>
    private void TransferQty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            AddTransferLine_Click(sender, new RoutedEventArgs());
        }
    }

    private void MaterialDocumentDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        RecalculateMaterialDueDate();
    }

    private void MaterialDueDays_Changed(object sender, TextChangedEventArgs e)
    {
        RecalculateMaterialDueDate();
    }

    /// <summary>
    /// Due date is the document date plus the days text. For example, 15.01 plus 30 gives 14.02. A
    /// missing date, unparsable text or negative days leaves the due date unchanged. The null
    /// checks cover calls made while the controls are still being created.
    /// </summary>
    private void RecalculateMaterialDueDate()
    {
        if (dpMaterialDocumentDate?.SelectedDate is not DateTime documentDate)
            return;
        if (!int.TryParse(txtMaterialDueDays?.Text, out var days) || days < 0)
            return;
        if (dpMaterialDueDate is not null)
            dpMaterialDueDate.SelectedDate = documentDate.Date.AddDays(days);
    }

    /// <summary>
    /// Fills the price box with the material's stock price at four decimals and shows its stock at
    /// three.
    /// </summary>
    private void Material_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (cmbMaterial.SelectedItem is MaterialItem m)
        {
            txtPrice.Text = m.Cijena.ToString("0.0000");
            txtDocStock.Text = m.Stanje.ToString("N3");
        }
        else txtDocStock.Text = "";
    }

    /// <summary>
    /// Quantity must parse and be positive, and price must parse and not be negative. After a
    /// successful add, quantity resets to 1 and the picker is cleared for the next item.
    /// </summary>
    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        if (cmbMaterial.SelectedItem is not MaterialItem m)
        {
            MessageBox.Show("Odaberite materijal.");
            return;
        }

        if (!DecimalInput.TryParse(txtQty.Text, out var q) || q <= 0)
        {
            MessageBox.Show("Količina nije ispravna.");
            return;
        }

        if (!DecimalInput.TryParse(txtPrice.Text, out var c) || c < 0)
        {
            MessageBox.Show("Cijena nije ispravna.");
            return;
        }

        AddOrUpdate(_editLines, m, q, c);
        gridEditLines.Items.Refresh();
        UpdateEditTotal();
        txtQty.Text = "1";
        ResetSearchCombo(cmbMaterial);
    }

    /// <summary>
    /// Renumbering after a removal keeps Rbr running from 1 to n without gaps.
    /// </summary>
    private void DeleteLine_Click(object sender, RoutedEventArgs e)
    {
        if (gridEditLines.SelectedItem is MaterialDocumentLine line)
        {
            _editLines.Remove(line);
            Renumber(_editLines);
            gridEditLines.Items.Refresh();
            UpdateEditTotal();
        }
    }

    /// <summary>
    /// Commits the open cell and then the row. If either commit fails, for example because the text
    /// does not convert to a number, a hint is shown and false is returned, so the caller stops
    /// instead of saving stale values.
    /// </summary>
    private bool CommitNumericGrid(DataGrid table)
    {
        if (table.CommitEdit(DataGridEditingUnit.Cell, true) &&
            table.CommitEdit(DataGridEditingUnit.Row, true))
            return true;

        MessageBox.Show(
            this,
            "Provjerite količinu ili cijenu u stavci. Primjer: 702,20.",
            "Unos stavke");
        return false;
    }

    /// <summary>
    /// Commits the grid, builds a draft from the header and lines, asks for confirmation, then
    /// creates or updates depending on _editingDocument. The entry state is reset only after
    /// success. On failure everything stays on screen for correction.
    /// </summary>
    private async void SaveDocument_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null || cmbDocType.SelectedItem is not MaterialTypeChoice type) return;
        if (!CommitNumericGrid(gridEditLines)) return;

        try
        {
            var partner = cmbPartner.SelectedItem as MaterialPartner;
            // Document and receipt dates fall back to the booking date, then to today.
            var documentDate = dpMaterialDocumentDate.SelectedDate ?? dpDocDate.SelectedDate ?? DateTime.Today;
            var receiptDate = dpMaterialReceiptDate.SelectedDate ?? dpDocDate.SelectedDate ?? DateTime.Today;
            // Unparsable days become 0, and negative days are clamped to 0.
            var dueDays = int.TryParse(txtMaterialDueDays.Text, out var parsedDueDays)
                ? Math.Max(0, parsedDueDays)
                : 0;
            // A date chosen in the picker wins. Only when it is empty is the due date computed
            // from the document date.
            var dueDate = dpMaterialDueDate.SelectedDate ?? documentDate.AddDays(dueDays);

            var draft = new MaterialDocumentDraft
            {
                TipMag = Warehouse.Tip,
                MagId = Warehouse.Sifra,
                TipDok = type.Id,
                Datum = dpDocDate.SelectedDate ?? DateTime.Today,
                DatumDokumenta = documentDate,
                DatumPrijema = receiptDate,
                RokPlacanja = dueDays,
                DatumValute = dueDate,
                TipKom = partner?.Tip ?? "-",
                KomitId = partner?.Sifra ?? 0,
                Opis = txtDocOpis.Text,
                PozivNaBroj = txtPoziv.Text,
                PozivDatum = dueDate,
                Pdv = chkDocPdv.IsChecked == true,
                Lines = [.. _editLines],
                IsImport = chkImport.IsChecked == true,
                ImportAllocation = "VRIJEDNOST",
                ImportCosts = [.. _importCosts]
            };

            if (MessageBox.Show("Snimiti " + type.Name + "?", "talriNix",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            int broj;
            if (_editingDocument is not null)
            {
                // The service can ask a stock question through this callback and goes on only when
                // the user answers Yes.
                broj = await _svc.UpdateDocumentAsync(
                    _editingDocument,
                    draft,
                    message => MessageBox.Show(this, message, "Kontrola zaliha", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
                MessageBox.Show($"Dokument {type.Id}/{broj} je izmijenjen.",
                    "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                broj = await _svc.CreateDocumentAsync(
                    draft,
                    message => MessageBox.Show(this, message, "Kontrola zaliha", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
                MessageBox.Show($"Dokument {type.Id}/{broj} je snimljen.",
                    "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Leaves edit mode and clears lines and import data, then reloads so stock, documents
            // and archives reflect the save.
            _editingDocument = null;
            cmbDocType.IsEnabled = true;
            _editLines.Clear();
            _importCosts.Clear();
            chkImport.IsChecked = false;
            UpdateImportSummary();
            await ReloadForWarehouseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Materijalno", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Import costs can be entered only when import is checked and the type is 1. The summary is
    /// shown or blanked to match.
    /// </summary>
    private void Import_Checked(object sender, RoutedEventArgs e)
    {
        if (btnImportCosts is not null)
            btnImportCosts.IsEnabled = chkImport.IsChecked == true &&
                                       (cmbDocType.SelectedItem as MaterialTypeChoice)?.Id == 1;
        UpdateImportSummary();
    }

    /// <summary>
    /// Requires type 1 and a supplier invoice number, which the message describes as the link to
    /// the cost invoices. The dialog receives the current costs, partners, number and booking date.
    /// Unless it returns false, its result replaces the cost list.
    /// </summary>
    private void ImportCosts_Click(object sender, RoutedEventArgs e)
    {
        if ((cmbDocType.SelectedItem as MaterialTypeChoice)?.Id != 1)
        {
            MessageBox.Show("Troškovi uvoza mogu se unijeti samo uz Ulaz materijala (TIPDOK 1).");
            return;
        }

        var invoiceNo = (txtPoziv.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(invoiceNo))
        {
            MessageBox.Show(
                "Prvo unesite Poziv na broj / broj fakture dobavljača.\n\n" +
                "Taj broj se koristi kao veza između primke materijala i računa troškova uvoza.",
                "Troškovi uvoza", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtPoziv.Focus();
            return;
        }

        var w = new MaterialImportCostsWindow(_importCosts, _partners,
            invoiceNo,
            dpDocDate.SelectedDate ?? DateTime.Today)
        { Owner = this };
        if (w.ShowDialog() == false) return;
        _importCosts.Clear();
        _importCosts.AddRange(w.Result);
        UpdateImportSummary();
    }

    /// <summary>
    /// The purchase-price amount sums the base of costs flagged as entering it, while VAT is summed
    /// over all costs. For example, costs of 100 (flagged, VAT 17) and 50 (not flagged, VAT 8.50)
    /// show 100.00 and 25.50.
    /// </summary>
    private void UpdateImportSummary()
    {
        if (txtImportCosts is null) return;
        var overhead = _importCosts.Where(x => x.UlaziUNabavnu).Sum(x => x.Osnovica);
        var pdv = _importCosts.Sum(x => x.Pdv);
        txtImportCosts.Text = chkImport.IsChecked == true
            ? $"Troškovi u NC: {overhead:N2} KM • PDV: {pdv:N2} KM"
            : "";
    }

    private void OpenStock_Click(object sender, RoutedEventArgs e) => tabs.SelectedIndex = 1;

    /// <summary>
    /// Filters by trimmed text against code, name or unit, ignoring case. An empty query shows
    /// every material.
    /// </summary>
    private void ApplyStockFilter()
    {
        var q = (txtStockSearch?.Text ?? "").Trim();
        IEnumerable<MaterialItem> rows = _materials;
        if (q.Length > 0) rows = rows.Where(x => Matches(x, q));
        gridStock.ItemsSource = rows.ToList();
    }

    /// <summary>
    /// The below-minimum count includes only materials that have a positive minimum set, so items
    /// without a minimum never count.
    /// </summary>
    private void UpdateStockSummary()
    {
        txtStockItems.Text = _materials.Count.ToString();
        txtStockValue.Text = $"{_materials.Sum(x => x.Vrijednost):N2} KM";
        txtStockNegative.Text = _materials.Count(x => x.Stanje < 0).ToString();
        txtStockBelowMin.Text = _materials.Count(x => x.MinKolicina > 0 && x.Stanje < x.MinKolicina).ToString();
    }

    private void StockSearch_Changed(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded) ApplyStockFilter();
    }

    private async void NewMaterialMaster_Click(object sender, RoutedEventArgs e)
    {
        var w = new MaterialItemEditWindow(_svc) { Owner = this };
        if (w.ShowDialog() == true) await ReloadForWarehouseAsync();
    }

    private async void EditMaterialMaster_Click(object sender, RoutedEventArgs e)
    {
        if (gridStock.SelectedItem is not MaterialItem m)
        {
            MessageBox.Show("Odaberite materijal.");
            return;
        }

        var w = new MaterialItemEditWindow(_svc, m) { Owner = this };
        if (w.ShowDialog() == true) await ReloadForWarehouseAsync();
    }

    /// <summary>
    /// Opens the stock card report for the selected material. The document date range is copied
    /// into the report range before switching tab and loading.
    /// </summary>
    private async void SelectedStockCard_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null || gridStock.SelectedItem is not MaterialItem m)
        {
            MessageBox.Show("Odaberite materijal iz lagera.");
            return;
        }

        cmbReportMaterial.SelectedItem = _materials.FirstOrDefault(x => x.Sifra == m.Sifra);
        dpReportFrom.SelectedDate = dpFrom.SelectedDate;
        dpReportTo.SelectedDate = dpTo.SelectedDate;
        _currentReport = "CARD";
        tabs.SelectedIndex = 6;
        await LoadCurrentReportAsync();
    }

    /// <summary>
    /// Reuses the card handler, which runs its own awaits.
    /// </summary>
    private async void Stock_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        SelectedStockCard_Click(sender, new RoutedEventArgs());
        await Task.CompletedTask;
    }

    /// <summary>
    /// Preselects the stock grid's material on the invoice tab and switches to it.
    /// </summary>
    private void InvoiceMaterial_Click(object sender, RoutedEventArgs e)
    {
        PrepareInvoiceFromSelected();
        tabs.SelectedIndex = 3;
    }

    private void ApplyInvoiceFilter()
    {
        cmbInvoiceMaterial.ItemsSource = _materials;
    }

    /// <summary>
    /// The default selling price is the flow price with VAT when it is positive. Otherwise it is
    /// the stock price plus 17 percent, rounded to two decimals. For example, 10.00 without a flow
    /// price gives 11.70.
    /// </summary>
    private void InvoiceMaterial_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (cmbInvoiceMaterial.SelectedItem is MaterialItem m)
        {
            var price = _flowByMaterial.TryGetValue(m.Sifra, out var flow) && flow.CijenaSaPdv > 0
                ? flow.CijenaSaPdv
                : Math.Round(m.Cijena * 1.17m, 2);
            txtInvoicePrice.Text = price.ToString("0.0000");
            txtInvoiceStock.Text = m.Stanje.ToString("N3");
        }
        else txtInvoiceStock.Text = "";
    }

    /// <summary>
    /// Validates like AddLine_Click but for a selling price. AddOrUpdate merges a repeated material
    /// into its existing line.
    /// </summary>
    private void AddInvoiceLine_Click(object sender, RoutedEventArgs e)
    {
        if (cmbInvoiceMaterial.SelectedItem is not MaterialItem m)
        {
            MessageBox.Show("Odaberite materijal.");
            return;
        }

        if (!DecimalInput.TryParse(txtInvoiceQty.Text, out var q) || q <= 0)
        {
            MessageBox.Show("Količina nije ispravna.");
            return;
        }

        if (!DecimalInput.TryParse(txtInvoicePrice.Text, out var c) || c < 0)
        {
            MessageBox.Show("Prodajna cijena nije ispravna.");
            return;
        }

        AddOrUpdate(_invoiceLines, m, q, c);
        gridInvoiceLines.Items.Refresh();
        UpdateInvoiceTotal();
        txtInvoiceQty.Text = "1";
        ResetSearchCombo(cmbInvoiceMaterial);
    }

    private void DeleteInvoiceLine_Click(object sender, RoutedEventArgs e)
    {
        if (gridInvoiceLines.SelectedItem is MaterialDocumentLine line)
        {
            _invoiceLines.Remove(line);
            Renumber(_invoiceLines);
            gridInvoiceLines.Items.Refresh();
            UpdateInvoiceTotal();
        }
    }

    private void UpdateEditTotal()
    {
        txtEditTotal.Text = $"Ukupno stavke: {_editLines.Sum(x => x.Vrijednost):N2} KM";
    }

    /// <summary>
    /// Commits the open cell first so an edit still in progress is included in the total.
    /// </summary>
    private void UpdateInvoiceTotal()
    {
        gridInvoiceLines?.CommitEdit(DataGridEditingUnit.Cell, true);
        txtInvoiceTotal.Text = $"Ukupno fakture: {_invoiceLines.Sum(x => x.Vrijednost):N2} KM";
    }

    private void PrepareInvoiceFromSelected()
    {
        if (gridStock.SelectedItem is not MaterialItem m) return;
        cmbInvoiceMaterial.SelectedItem = _materials.FirstOrDefault(x => x.Sifra == m.Sifra);
    }

    /// <summary>
    /// Checks the grid, buyer and non-empty lines, then builds the flow request. Unparsable due
    /// days become 15, and a missing payment method becomes "Virman". After confirmation it posts
    /// through the guard, prints the returned invoice, reports the numbers and reloads.
    /// </summary>
    private async void SaveInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null) return;
        if (!CommitNumericGrid(gridInvoiceLines)) return;

        if (cmbInvoicePartner.SelectedItem is not ProductionPartner partner)
        {
            MessageBox.Show("Odaberite kupca.");
            return;
        }

        if (_invoiceLines.Count == 0)
        {
            MessageBox.Show("Unesite barem jednu stavku.");
            return;
        }

        if (!int.TryParse(txtInvoiceDue.Text, out var due)) due = 15;
        var lines = BuildFlowLines(_invoiceLines, invoice: true);
        var req = new ProductionFlowRequest
        {
            SourceKind = "MAT",
            SourceType = Warehouse.Tip,
            SourceId = Warehouse.Sifra,
            Action = "FAKTURA",
            PartnerId = partner.Sifra,
            PartnerName = partner.Naziv,
            Datum = dpInvoiceDate.SelectedDate ?? DateTime.Today,
            RokPlacanja = due,
            NacinPlacanja = (cmbInvoicePayment.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Virman",
            Pdv = chkInvoicePdv.IsChecked == true,
            Fiskalizuj = chkInvoiceFiscal.IsChecked == true,
            Napomena = txtInvoiceNote.Text,
            Lines = lines
        };

        if (MessageBox.Show("Kreirati fakturu? Lager, GK i KIF će biti obrađeni zajedno.",
                "talriNix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var result = await ExecuteMaterialFlowOnceAsync(req);
            if (result.Invoice is not null)
                ProductionPrintService.ShowInvoice(this, result.Invoice);
            var msg = $"Faktura {result.DocumentNumber} je kreirana. GK nalog: {result.JournalNumber}.";
            if (!string.IsNullOrWhiteSpace(result.FiscalNumber))
                msg += $"\nFiskalni broj: {result.FiscalNumber}";
            MessageBox.Show(msg, "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
            // Lines and note are cleared only after success, so a failed posting leaves them for
            // another attempt.
            _invoiceLines.Clear();
            txtInvoiceNote.Clear();
            await ReloadForWarehouseAsync();
            UpdateInvoiceTotal();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Faktura materijala", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Loads the invoice archive for the chosen range, which defaults to January 1 through today.
    /// </summary>
    private async Task RefreshInvoiceArchiveAsync()
    {
        if (Warehouse is null || gridInvoiceArchive is null) return;
        gridInvoiceArchive.ItemsSource = await _prod.GetMaterialInvoiceArchiveAsync(
            Warehouse.Tip, Warehouse.Sifra,
            dpInvoiceArchiveFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1),
            dpInvoiceArchiveTo.SelectedDate ?? DateTime.Today);
    }

    private async void RefreshInvoiceArchive_Click(object sender, RoutedEventArgs e)
    {
        try { await RefreshInvoiceArchiveAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Arhiva faktura", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// GotFocus is a bubbling routed event, so this also runs when focus moves into controls inside
    /// the tab.
    /// </summary>
    private async void InvoiceArchiveTab_GotFocus(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) await RefreshInvoiceArchiveAsync();
    }

    /// <summary>
    /// Reloads the full invoice for the selected archive row and shows it for printing.
    /// </summary>
    private async Task OpenSelectedInvoiceAsync()
    {
        if (Warehouse is null ||
            gridInvoiceArchive.SelectedItem is not MaterialInvoiceArchiveRow row)
        {
            MessageBox.Show("Odaberite fakturu iz arhive.");
            return;
        }
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var invoice = await _prod.GetMaterialInvoiceAsync(
                Warehouse.Tip, Warehouse.Sifra, row.BrDok);
            ProductionPrintService.ShowInvoice(this, invoice);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Faktura materijala", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private async void OpenInvoiceArchive_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedInvoiceAsync();
    }

    private async void InvoiceArchive_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedInvoiceAsync();
    }

    /// <summary>
    /// Refuses rows that already have a fiscal number. It takes the payment method from the archive
    /// combo, with "Virman" as fallback, then fiscalizes and refreshes the archive.
    /// </summary>
    private async void FiscalizeInvoiceArchive_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null ||
            gridInvoiceArchive.SelectedItem is not MaterialInvoiceArchiveRow row)
        {
            MessageBox.Show("Odaberite fakturu iz arhive.");
            return;
        }
        if (!string.IsNullOrWhiteSpace(row.FiskalniBroj))
        {
            MessageBox.Show("Faktura je već fiskalizovana. BF: " + row.FiskalniBroj);
            return;
        }
        var payment = (cmbArchivePayment.SelectedItem as ComboBoxItem)?.Content?.ToString()
                      ?? "Virman";
        if (MessageBox.Show(
                $"Fiskalizovati fakturu {row.BrDok}?\nKIF zapis se NE kreira ponovo.",
                "talriNix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var bf = await _prod.FiscalizeExistingMaterialInvoiceAsync(
                Warehouse.Tip, Warehouse.Sifra, row.BrDok, payment);
            MessageBox.Show("Faktura je fiskalizovana.\nBF: " + bf, "talriNix");
            await RefreshInvoiceArchiveAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Fiskalizacija", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private void TransferMaterial_Click(object sender, RoutedEventArgs e)
    {
        PrepareTransferFromSelected();
        tabs.SelectedIndex = 4;
    }

    /// <summary>
    /// Returns the Tag of the selected transfer type, or "S" when none is selected.
    /// </summary>
    private string TransferTypeCode()
    {
        return (cmbTransferType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "S";
    }

    private void TransferType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) RefreshTransferDestinations();
    }

    /// <summary>
    /// Keeps destinations of the chosen type but leaves out the current warehouse itself. For
    /// example, type S with current warehouse S/2 lists every S destination except S/2. The first
    /// entry is then selected.
    /// </summary>
    private void RefreshTransferDestinations()
    {
        if (cmbTransferDestination is null) return;
        var tip = TransferTypeCode();
        var values = _destinations.Where(x => x.Tip == tip &&
                                              (Warehouse is null || x.Tip != Warehouse.Tip || x.Sifra != Warehouse.Sifra)).ToList();
        cmbTransferDestination.ItemsSource = values;
        if (values.Count > 0) cmbTransferDestination.SelectedIndex = 0;
    }

    private void ApplyTransferFilter()
    {
        cmbTransferMaterial.ItemsSource = _materials;
    }

    /// <summary>
    /// Shows the stock price for information. AddTransferLine_Click ignores this box and uses the
    /// material's price.
    /// </summary>
    private void TransferMaterial_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (cmbTransferMaterial.SelectedItem is MaterialItem m)
        {
            txtTransferPrice.Text = m.Cijena.ToString("0.0000");
            txtTransferStock.Text = m.Stanje.ToString("N3");
        }
        else txtTransferStock.Text = "";
    }

    /// <summary>
    /// Adds at the material's stock price. Only the quantity is validated.
    /// </summary>
    private void AddTransferLine_Click(object sender, RoutedEventArgs e)
    {
        if (cmbTransferMaterial.SelectedItem is not MaterialItem m)
        {
            MessageBox.Show("Odaberite materijal.");
            return;
        }

        if (!DecimalInput.TryParse(txtTransferQty.Text, out var q) || q <= 0)
        {
            MessageBox.Show("Količina nije ispravna.");
            return;
        }

        AddOrUpdate(_transferLines, m, q, m.Cijena);
        gridTransferLines.Items.Refresh();
        UpdateTransferTotal();
        txtTransferQty.Text = "1";
        ResetSearchCombo(cmbTransferMaterial);
    }

    private void DeleteTransferLine_Click(object sender, RoutedEventArgs e)
    {
        if (gridTransferLines.SelectedItem is MaterialDocumentLine line)
        {
            _transferLines.Remove(line);
            Renumber(_transferLines);
            gridTransferLines.Items.Refresh();
            UpdateTransferTotal();
        }
    }

    /// <summary>
    /// Commits the open cell first, then totals the lines at their purchase price.
    /// </summary>
    private void UpdateTransferTotal()
    {
        gridTransferLines?.CommitEdit(DataGridEditingUnit.Cell, true);
        txtTransferTotal.Text = $"Vrijednost prenosa po NC: {_transferLines.Sum(x => x.Vrijednost):N2} KM";
    }

    private void PrepareTransferFromSelected()
    {
        if (gridStock.SelectedItem is not MaterialItem m) return;
        cmbTransferMaterial.SelectedItem = _materials.FirstOrDefault(x => x.Sifra == m.Sifra);
    }

    /// <summary>
    /// Checks the grid, destination and lines, then builds the request with the destination type as
    /// action. Destination prices are fetched per line and shown for confirmation before the final
    /// Yes/No. A failed lookup or a declined dialog stops without posting.
    /// </summary>
    private async void SaveTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null) return;
        if (!CommitNumericGrid(gridTransferLines)) return;

        if (cmbTransferDestination.SelectedItem is not ProductionWarehouseItem dst)
        {
            MessageBox.Show("Odaberite odredište.");
            return;
        }

        if (_transferLines.Count == 0)
        {
            MessageBox.Show("Unesite barem jednu stavku.");
            return;
        }

        var req = new ProductionFlowRequest
        {
            SourceKind = "MAT",
            SourceType = Warehouse.Tip,
            SourceId = Warehouse.Sifra,
            Action = dst.Tip,
            DestinationType = dst.Tip,
            DestinationId = dst.Sifra,
            Datum = dpTransferDate.SelectedDate ?? DateTime.Today,
            Napomena = txtTransferNote.Text,
            Lines = BuildFlowLines(_transferLines, invoice: false)
        };

        try
        {
            // Each flow line receives its price at the destination before the confirmation dialog
            // shows the lines.
            foreach (var ln in req.Lines)
                ln.OdredisnaCijena = await _prod.GetDestinationPriceAsync(dst.Tip, dst.Sifra, ln);

            if (!ProductionDestinationPricesDialog.Confirm(this, dst, req.Lines))
                return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cijene odredišta");
            return;
        }

        if (MessageBox.Show($"Prenijeti stavke u {dst.Tip}/{dst.Sifra} - {dst.Naziv}?",
                "talriNix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var result = await ExecuteMaterialFlowOnceAsync(req);
            // The receiving document and journal numbers are added to the message only when the
            // service returned them.
            MessageBox.Show(
                $"Prenos završen. Izlazni dokument {result.DocumentNumber}" +
                (result.DestinationDocumentNumber is null ? "" : $", prijemni {result.DestinationDocumentNumber}") +
                (result.JournalNumber is null ? "" : $", GK nalog {result.JournalNumber}") + ".",
                "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
            _transferLines.Clear();
            txtTransferNote.Clear();
            await ReloadForWarehouseAsync();
            UpdateTransferTotal();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Prenos materijala", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private async Task RefreshTransferArchiveAsync()
    {
        if (Warehouse is null || gridTransferArchive is null) return;
        gridTransferArchive.ItemsSource = await _prod.GetMaterialTransferArchiveAsync(
            Warehouse.Tip, Warehouse.Sifra,
            dpTransferArchiveFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1),
            dpTransferArchiveTo.SelectedDate ?? DateTime.Today);
    }

    private async void RefreshTransferArchive_Click(object sender, RoutedEventArgs e)
    {
        try { await RefreshTransferArchiveAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Arhiva prenosa", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void TransferArchiveTab_GotFocus(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) await RefreshTransferArchiveAsync();
    }

    /// <summary>
    /// Builds a minimal document row with type 51 and the archive row's number and date, so the
    /// generic line query returns the transfer's lines.
    /// </summary>
    private async Task OpenSelectedTransferAsync()
    {
        if (Warehouse is null ||
            gridTransferArchive.SelectedItem is not MaterialTransferArchiveRow row)
        {
            MessageBox.Show("Odaberite prenos iz arhive.");
            return;
        }
        try
        {
            var doc = new MaterialDocumentRow
            {
                TipMag = Warehouse.Tip,
                MagId = Warehouse.Sifra,
                TipDok = 51,
                BrDok = row.BrDok,
                Datum = row.Datum
            };
            var lines = await _svc.GetDocumentLinesAsync(doc);
            ProductionPrintService.ShowTransfer(this, row, lines);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Prenos materijala", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OpenTransferArchive_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedTransferAsync();
    }

    private async void TransferArchive_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedTransferAsync();
    }

    /// <summary>
    /// Takes the number and journal of the selected archive row, then resolves the posting with
    /// type 51 for transfers and 101 for invoices. It throws when no warehouse or archive row is
    /// selected, and callers show that message.
    /// </summary>
    private async Task<int> MaterialPostingAsync(bool transfer)
    {
        if (Warehouse is null) throw new InvalidOperationException("Odaberi skladište.");
        int broj; int? nal;
        if (transfer)
        {
            if (gridTransferArchive.SelectedItem is MaterialTransferArchiveRow t) { broj = t.BrDok; nal = t.BrNalGk; }
            else throw new InvalidOperationException("Odaberi dokument iz arhive.");
        }
        else
        {
            if (gridInvoiceArchive.SelectedItem is MaterialInvoiceArchiveRow i) { broj = i.BrDok; nal = i.BrNalGk; }
            else throw new InvalidOperationException("Odaberi dokument iz arhive.");
        }

        return await _prod.ResolveProductionPostingAsync(null, "MAT", Warehouse.Tip, Warehouse.Sifra, transfer ? 51 : 101, broj, nal);
    }

    /// <summary>
    /// Runs the reversal dialog for the resolved posting. When it reports true, stock and both
    /// archives are reloaded.
    /// </summary>
    private async Task ReverseMaterialAsync(bool transfer, bool storno)
    {
        try
        {
            var posting = await MaterialPostingAsync(transfer);
            if (ProductionReversalDialog.Run(this, _prod, posting, storno))
            {
                await ReloadForWarehouseAsync();
                await RefreshTransferArchiveAsync();
                await RefreshInvoiceArchiveAsync();
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Poništenje dokumenta"); }
    }

    private async void ReverseMaterialInvoice_Click(object sender, RoutedEventArgs e) => await ReverseMaterialAsync(false, false);
    private async void StornoMaterialInvoice_Click(object sender, RoutedEventArgs e) => await ReverseMaterialAsync(false, true);
    private async void ReverseMaterialTransfer_Click(object sender, RoutedEventArgs e) => await ReverseMaterialAsync(true, false);
    private async void StornoMaterialTransfer_Click(object sender, RoutedEventArgs e) => await ReverseMaterialAsync(true, true);

    /// <summary>
    /// Re-posts the resolved posting and reloads stock and both archives. Any error, including a
    /// missing selection, is shown in a message.
    /// </summary>
    private async Task RepostMaterialAsync(bool transfer)
    {
        try
        {
            var svc = _prod;
            var posting = await MaterialPostingAsync(transfer);
            await svc.RepostProductionAsync(posting);
            await ReloadForWarehouseAsync();
            await RefreshTransferArchiveAsync();
            await RefreshInvoiceArchiveAsync();
            MessageBox.Show("Ponovo knjiženo.");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ponovno knjiženje"); }
    }

    private async void RepostMaterialInvoice_Click(object sender, RoutedEventArgs e) => await RepostMaterialAsync(false);
    private async void RepostMaterialTransfer_Click(object sender, RoutedEventArgs e) => await RepostMaterialAsync(true);

    /// <summary>
    /// Shows the posting history for the selected archive row.
    /// </summary>
    private async Task HistoryMaterialAsync(bool transfer)
    {
        try { await ProductionReversalDialog.ShowHistoryAsync(this, _prod, await MaterialPostingAsync(transfer)); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Historija dokumenta"); }
    }

    private async void HistoryMaterialInvoice_Click(object sender, RoutedEventArgs e) => await HistoryMaterialAsync(false);
    private async void HistoryMaterialTransfer_Click(object sender, RoutedEventArgs e) => await HistoryMaterialAsync(true);

    /// <summary>
    /// Builds flow lines from the current warehouse's materials, taking stock and purchase price
    /// from the material. Invoice lines use their own price as the price with VAT. Transfer lines
    /// take the flow price, or 0 when there is none. It throws when a line's material is no longer
    /// in _materials.
    /// </summary>
    private List<ProductionFlowLine> BuildFlowLines(IEnumerable<MaterialDocumentLine> lines, bool invoice)
    {
        var result = new List<ProductionFlowLine>();
        foreach (var line in lines)
        {
            var m = _materials.FirstOrDefault(x => x.Sifra == line.MatId)
                    ?? throw new InvalidOperationException($"Materijal {line.MatId} nije pronađen na lageru.");

            result.Add(new ProductionFlowLine
            {
                Odabrano = true,
                SourceKind = "MAT",
                Id = m.Sifra,
                SifRob = m.SifRob,
                Naziv = m.Naziv,
                Jmj = m.Jmj,
                Stanje = m.Stanje,
                Kolicina = line.Kolicina,
                Nc = m.Cijena,
                CijenaSaPdv = invoice
                    ? line.Cijena
                    : _flowByMaterial.TryGetValue(m.Sifra, out var flow) ? flow.CijenaSaPdv : 0,
                PdvStopa = 17
            });
        }
        return result;
    }

    /// <summary>
    /// Merges a repeated material into its existing line by adding the quantity and replacing the
    /// price. For example, 5 at 2.00 followed by 3 at 2.50 becomes 8 at 2.50. A new line gets Rbr
    /// count + 1, which stays unique because deletes renumber.
    /// </summary>
    private static void AddOrUpdate(ObservableCollection<MaterialDocumentLine> target, MaterialItem m, decimal q, decimal c)
    {
        var existing = target.FirstOrDefault(x => x.MatId == m.Sifra);
        if (existing is not null)
        {
            existing.Kolicina += q;
            existing.Cijena = c;
            return;
        }

        target.Add(new MaterialDocumentLine
        {
            Rbr = target.Count + 1,
            TipMat = "M",
            MatId = m.Sifra,
            Naziv = m.Naziv,
            Jmj = m.Jmj,
            Kolicina = q,
            Cijena = c
        });
    }

    private static void Renumber(IEnumerable<MaterialDocumentLine> lines)
    {
        int rb = 0;
        foreach (var line in lines)
            line.Rbr = ++rb;
    }

    /// <summary>
    /// Case-insensitive match of the query against code, name or unit, used by the stock search.
    /// </summary>
    private static bool Matches(MaterialItem x, string q)
    {
        return x.Sifra.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) ||
               x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase) ||
               x.Jmj.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the stocktaking lines with fresh ones for the current warehouse.
    /// </summary>
    private async void LoadInventory_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null) return;
        _inventory.Clear();
        foreach (var line in await _svc.GetInventoryAsync(Warehouse.Tip, Warehouse.Sifra)) _inventory.Add(line);
        UpdateInventoryTotals();
    }

    /// <summary>
    /// Sets every counted quantity equal to the book quantity, which brings all differences to zero
    /// before the user enters the real deviations.
    /// </summary>
    private void InventoryEqual_Click(object sender, RoutedEventArgs e)
    {
        foreach (var line in _inventory)
            line.Popisano = line.Knjigovodstveno;
        gridInventory.Items.Refresh();
        UpdateInventoryTotals();
    }

    private void UpdateInventoryTotals()
    {
        txtInventoryTotals.Text = $"Stavki {_inventory.Count} • razlika {_inventory.Sum(x => x.VrijednostRazlike):N2} KM";
    }

    /// <summary>
    /// Commits the counts and asks for confirmation. It posts the differences dated today, then
    /// reloads stock and the stocktaking lines, which now reflect the posted documents.
    /// </summary>
    private async void PostInventory_Click(object sender, RoutedEventArgs e)
    {
        if (Warehouse is null) return;
        if (!CommitNumericGrid(gridInventory)) return;

        if (MessageBox.Show("Knjižiti razlike? Višak će biti tip 3, manjak tip 53 (otpis).",
                "talriNix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        try
        {
            await _svc.PostInventoryDifferencesAsync(Warehouse.Tip, Warehouse.Sifra, _inventory, DateTime.Today);
            MessageBox.Show("Razlike popisa su knjižene.");
            await ReloadForWarehouseAsync();
            await LoadInventoryAgain();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadInventoryAgain()
    {
        if (Warehouse is null) return;
        _inventory.Clear();
        foreach (var line in await _svc.GetInventoryAsync(Warehouse.Tip, Warehouse.Sifra)) _inventory.Add(line);
        UpdateInventoryTotals();
    }

    /// <summary>
    /// The clicked button's string Tag becomes the current report key.
    /// </summary>
    private async void ReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string report })
        {
            _currentReport = report;
            await LoadCurrentReportAsync();
        }
    }

    private async void RefreshCurrentReport_Click(object sender, RoutedEventArgs e) => await LoadCurrentReportAsync();

    /// <summary>
    /// Checks the range and loads the table for the current key. Unknown keys fall back to the
    /// stock list. CONTROL sets its own filter and title and returns early. Returns inside the try
    /// still run the finally, so the cursor is always reset.
    /// </summary>
    private async Task LoadCurrentReportAsync()
    {
        if (Warehouse is null) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            DateTime from = dpReportFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1);
            DateTime to = dpReportTo.SelectedDate ?? DateTime.Today;

            if (to < from)
            {
                MessageBox.Show("Datum 'Do' ne može biti prije datuma 'Od'.");
                return;
            }

            DataTable table;
            string title;

            switch (_currentReport)
            {
                case "STOCK":
                    table = await _svc.GetStockReportAsync(Warehouse.Tip, Warehouse.Sifra);
                    title = "Lager lista";
                    break;
                case "STOCK_DATE":
                    // This report uses only the end date of the range.
                    table = await _svc.GetStockOnDateReportAsync(Warehouse.Tip, Warehouse.Sifra, to);
                    title = $"Stanje zalihe na {to:dd.MM.yyyy}";
                    break;
                case "CONTROL":
                    table = await _svc.GetStockReportAsync(Warehouse.Tip, Warehouse.Sifra);
                    // The filter on DefaultView keeps only rows whose Status is not 'OK'.
                    table.DefaultView.RowFilter = "Status <> 'OK'";
                    SetReport(table.DefaultView, "Kontrola zalihe", from, to);
                    return;
                case "CARD":
                    if (cmbReportMaterial.SelectedItem is not MaterialItem material)
                    {
                        MessageBox.Show("Odaberite materijal za karticu.");
                        return;
                    }
                    table = await _svc.GetCardReportAsync(Warehouse.Tip, Warehouse.Sifra, material.Sifra, from, to);
                    title = $"Kartica: {material.Sifra} - {material.Naziv}";
                    break;
                case "TURNOVER":
                    table = await _svc.GetTurnoverReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to);
                    title = "Promet svih materijala";
                    break;
                case "IN":
                    table = await _svc.GetMovementReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to, "IN");
                    title = "Ulazi materijala";
                    break;
                case "OUT":
                    table = await _svc.GetMovementReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to, "OUT");
                    title = "Izlazi / potrošnja materijala";
                    break;
                case "TRANSFER":
                    table = await _svc.GetMovementReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to, "TRANSFER");
                    title = "Prenosi materijala";
                    break;
                case "OPENING":
                    table = await _svc.GetMovementReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to, "OPENING");
                    title = "Početno stanje materijala";
                    break;
                case "SURPLUS":
                    table = await _svc.GetMovementReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to, "SURPLUS");
                    title = "Višak materijala";
                    break;
                case "WRITE_OFF":
                    table = await _svc.GetMovementReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to, "WRITE_OFF");
                    title = "Otpis / manjak materijala";
                    break;
                case "CORRECTION":
                    table = await _svc.GetMovementReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to, "CORRECTION");
                    title = "Ispravke vrijednosti materijala";
                    break;
                case "INVENTORY":
                    table = await _svc.GetInventoryDifferencesReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to);
                    title = "Popisne razlike";
                    break;
                case "INVOICE":
                    table = await _svc.GetInvoiceReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to);
                    title = "Fakture materijala";
                    break;
                case "RN":
                    table = await _svc.GetMovementReportAsync(Warehouse.Tip, Warehouse.Sifra, from, to, "RN");
                    title = "Izlazi po radnom nalogu";
                    break;
                default:
                    table = await _svc.GetStockReportAsync(Warehouse.Tip, Warehouse.Sifra);
                    title = "Lager lista";
                    break;
            }

            SetReport(table.DefaultView, title, from, to);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Izvještaji materijalnog", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Binds the view and rebuilds columns. The total adds, per row, the first of Vrijednost,
    /// Ukupno or "Vrijednost razlike" that exists and is not null. For example, a row with
    /// Vrijednost 100 and Ukupno 120 adds 100.
    /// </summary>
    private void SetReport(DataView view, string title, DateTime from, DateTime to)
    {
        _currentReportView = view;
        BuildReportColumns(view.Table);
        gridReport.ItemsSource = view;
        txtReportTitle.Text = title;
        txtReportSummary.Text = $"{Warehouse?.Display} • {view.Count} redova";
        decimal total = 0;
        foreach (DataRowView r in view)
        {
            foreach (var col in new[] { "Vrijednost", "Ukupno", "Vrijednost razlike" })
            {
                if (r.DataView.Table.Columns.Contains(col) && r[col] != DBNull.Value)
                {
                    // Text that does not parse in the current culture adds 0.
                    decimal.TryParse(Convert.ToString(r[col]), out var val);
                    total += val;
                    break;
                }
            }
        }
        // A zero total leaves out the total part of the footer, and only the period is shown.
        txtReportFooter.Text = total == 0
            ? $"Period {from:dd.MM.yyyy} - {to:dd.MM.yyyy}"
            : $"Period {from:dd.MM.yyyy} - {to:dd.MM.yyyy}   •   Ukupna vrijednost: {total:N2} KM";
    }

    /// <summary>
    /// Creates one text column per table column, bound by name. Columns whose names contain
    /// "Cijena" or "NC" get four decimals. Quantity-like names get three, and other decimals get
    /// two. Text columns with wide content take the remaining width.
    /// </summary>
    private void BuildReportColumns(DataTable table)
    {
        gridReport.Columns.Clear();
        foreach (DataColumn col in table.Columns)
        {
            string name = col.ColumnName;
            var binding = new System.Windows.Data.Binding($"[{name}]");
            if (col.DataType == typeof(DateTime)) binding.StringFormat = "dd.MM.yyyy";
            else if (col.DataType == typeof(decimal))
            {
                binding.StringFormat = (name.Contains("Cijena") || name.Contains("NC"))
                    ? "N4"
                    : (name.Contains("Koli") || name is "Ulaz" or "Izlaz" or "Saldo" or "Početno" or "Završno")
                        ? "N3"
                        : "N2";
            }

            var column = new DataGridTextColumn
            {
                Header = name,
                Binding = binding,
                Width = name is "Materijal" or "Naziv" or "Opis" or "Partner / odredište" or "Kupac" or "Komitent"
                    ? new DataGridLength(1.0, DataGridLengthUnitType.Star)
                    : name == "Datum" ? 100
                    : name is "Šifra" or "Broj" or "Faktura" ? 75
                    : name == "JMJ" ? 60
                    : 105
            };
            // Numeric columns are right-aligned with small side padding.
            if (col.DataType == typeof(decimal) || col.DataType == typeof(int))
            {
                column.ElementStyle = new Style(typeof(TextBlock));
                column.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                column.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(3, 0, 3, 0)));
            }
            gridReport.Columns.Add(column);
        }
    }

    /// <summary>
    /// Needs a non-empty report on screen, then opens a print preview of it.
    /// </summary>
    private void PrintReport_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReportView is null || _currentReportView.Count == 0)
        {
            MessageBox.Show("Prvo prikažite izvještaj.");
            return;
        }
        var doc = BuildReportDocument(_currentReportView, txtReportTitle.Text);
        new PrintPreviewWindow(doc, txtReportTitle.Text) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Builds a printable document whose page is wider than tall. It has a title, a warehouse and
    /// period line, a header row, one row per view row using the grid's number formats, and the
    /// on-screen footer.
    /// </summary>
    private FlowDocument BuildReportDocument(DataView view, string title)
    {
        var doc = new FlowDocument
        {
            PageWidth = 1122.5,
            PageHeight = 793.7,
            PagePadding = new Thickness(35),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9
        };
        doc.Blocks.Add(new Paragraph(new Run(title))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(19, 78, 74)),
            Margin = new Thickness(0, 0, 0, 2)
        });
        doc.Blocks.Add(new Paragraph(new Run($"{Warehouse?.Display}   •   {dpReportFrom.SelectedDate:dd.MM.yyyy} - {dpReportTo.SelectedDate:dd.MM.yyyy}"))
        {
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var table = new Table { CellSpacing = 0 };
        foreach (DataColumn _ in view.Table.Columns) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        var head = new TableRow { Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)) };
        foreach (DataColumn c in view.Table.Columns)
            head.Cells.Add(new TableCell(new Paragraph(new Run(c.ColumnName))
            {
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(3)
            }));
        group.Rows.Add(head);
        foreach (DataRowView r in view)
        {
            var row = new TableRow();
            foreach (DataColumn c in view.Table.Columns)
            {
                object v = r[c.ColumnName];
                // Null cells print empty, and dates and decimals follow the same rules as the grid
                // columns.
                string s = v == DBNull.Value ? "" : v is DateTime d ? d.ToString("dd.MM.yyyy")
                    : v is decimal dec ? dec.ToString((c.ColumnName.Contains("Cijena") || c.ColumnName.Contains("NC"))
                        ? "N4"
                        : (c.ColumnName.Contains("Koli") || c.ColumnName is "Ulaz" or "Izlaz" or "Saldo" or "Početno" or "Završno")
                            ? "N3"
                            : "N2")
                    : Convert.ToString(v) ?? "";
                row.Cells.Add(new TableCell(new Paragraph(new Run(s)) { Margin = new Thickness(3) })
                {
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(0, 0, 0, .5)
                });
            }
            group.Rows.Add(row);
        }
        doc.Blocks.Add(table);
        doc.Blocks.Add(new Paragraph(new Run(txtReportFooter.Text))
        {
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 0)
        });
        return doc;
    }

    /// <summary>
    /// Needs a non-empty report. It writes a semicolon-separated file with every field quoted, a
    /// header row of column names, and one row per view row.
    /// </summary>
    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReportView is null || _currentReportView.Count == 0)
        {
            MessageBox.Show("Prvo prikažite izvještaj.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "CSV za Excel (*.csv)|*.csv",
            FileName = $"{SafeFileName(txtReportTitle.Text)}_{DateTime.Now:yyyyMMdd}.csv"
        };

        if (dialog.ShowDialog() != true) return;

        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";",
            _currentReportView.Table.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))));

        foreach (DataRowView row in _currentReportView)
        {
            sb.AppendLine(string.Join(";",
                _currentReportView.Table.Columns.Cast<DataColumn>()
                    .Select(c => Csv(FormatCsvValue(row[c.ColumnName], c.ColumnName)))));
        }

        System.IO.File.WriteAllText(dialog.FileName, "\uFEFF" + sb, Encoding.UTF8);
        MessageBox.Show("Izvještaj je sačuvan i može se otvoriti u Excelu.");
    }

    /// <summary>
    /// Uses fixed patterns without thousands separators, unlike the grid's N formats, so each cell
    /// stays a single number. For example, 1234.5 in a Cijena column becomes 1234.5000, with the
    /// current culture's decimal separator.
    /// </summary>
    private static string FormatCsvValue(object v, string col)
    {
        return v == DBNull.Value
            ? ""
            : v is DateTime d
                ? d.ToString("dd.MM.yyyy")
                : v is decimal dec
                    ? dec.ToString((col.Contains("Cijena") || col.Contains("NC"))
                        ? "0.0000"
                        : (col.Contains("Koli") || col is "Ulaz" or "Izlaz" or "Saldo" or "Početno" or "Završno")
                            ? "0.000"
                            : "0.00")
                    : Convert.ToString(v) ?? "";
    }

    /// <summary>
    /// Wraps a value in quotes and doubles inner quotes. For example, a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    private static string SafeFileName(string s) => string.Concat(s.Select(ch =>
        Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

    /// <summary>
    /// Item type for the document type combo. The combo compares items by reference, so code that
    /// selects a type looks up the existing instance by Id.
    /// </summary>
    private sealed class MaterialTypeChoice
    {
        public MaterialTypeChoice(int id, string name) { Id = id; Name = name; }
        public int Id { get; }
        public string Name { get; }
    }
}
