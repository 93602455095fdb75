/*
 * A WPF dialog that builds a document of lines taken from one source warehouse item and posts it
 * either as an invoice (action "FAKTURA") or as an internal transfer to a chosen destination. On
 * load it fetches partners, destinations and a catalog of flow lines, copies any preselected
 * catalog rows into the document, and configures the controls for the starting action. The user
 * picks a catalog row, enters quantity and price, and adds it to _lines. In transfer mode,
 * destination prices are looked up asynchronously, and version counters discard stale replies.
 * Execute validates the input, builds a ProductionFlowRequest, passes it to the service with a
 * stock-warning confirmation callback, and stores the outcome in Result.
 */
using talriNix.Controls;
using talriNix.Models;
using talriNix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace talriNix.Views;

public partial class ProductionFlowWindow : Window
{
    private readonly ProductionService _svc;
    private readonly string _kind;
    private readonly ProductionWarehouseItem _source;
    private readonly ProductionOrder? _order;
    private readonly string _defaultAction;
    /// <summary>
    /// The document being built, bound to the grid; entries are clones of catalog rows, so changing
    /// a line's quantity or price leaves _catalog untouched.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ProductionFlowLine> _lines = new();

    /// <summary>
    /// Full candidate list loaded once in LoadAsync; search and the picker only filter it.
    /// </summary>
    private List<ProductionFlowLine> _catalog = new();
    private List<ProductionPartner> _partners = new();
    private List<ProductionWarehouseItem> _dest = new();
    /// <summary>
    /// Points at a catalog row, not at a line in _lines; AddCurrentItem writes the destination
    /// price onto this row before cloning or merging.
    /// </summary>
    private ProductionFlowLine? _currentItem;
    /// <summary>
    /// Both counters are bumped when an async price lookup starts, and a reply is applied only if
    /// the counter still holds the captured value, so a slower older reply cannot overwrite a newer
    /// one.
    /// </summary>
    private int _priceRequest;
    private int _destinationRequest;
    /// <summary>
    /// True while Destination_Changed is fetching prices; Execute refuses to post meanwhile.
    /// _executing blocks a second click while a post is running.
    /// </summary>
    private bool _loadingDestination;
    private bool _executing;

    /// <summary>
    /// Null until the service call in Execute returns; callers read it after the dialog closes with
    /// true.
    /// </summary>
    public ProductionFlowResult? Result { get; private set; }

    public ProductionFlowWindow(ProductionService svc, string kind, ProductionWarehouseItem source,
        ProductionOrder? order = null, string defaultAction = "FAKTURA")
    {
        InitializeComponent();
        _svc = svc;
        _kind = kind;
        _source = source;
        _order = order;
        _defaultAction = defaultAction;
        // The catalog is passed as a delegate, so each call returns whatever list _catalog holds
        // at that moment, including the one LoadAsync assigns later. The filter matches the query
        // against Id, SifRob (skipped when null) or Naziv, ignoring case. Clearing resets the
        // current row and its fields.
        new ArticlePicker<ProductionFlowLine>(
            cmbItemSearch,
            () => _catalog,
            (x, q) =>
                x.Id.ToString().Contains(q,
                    StringComparison.OrdinalIgnoreCase) ||
                (x.SifRob?.ToString().Contains(q,
                    StringComparison.OrdinalIgnoreCase) == true) ||
                x.Naziv.Contains(q,
                    StringComparison.OrdinalIgnoreCase),
            x => x.SearchDisplay,
            x => { SelectItem(x); },
            () =>
            {
                _currentItem = null;
                txtItemStock.Clear();
                txtItemNc.Clear();
                txtItemPrice.Clear();
            });
        // Loading waits for Loaded, so IsLoaded is already true when UpdateAction runs at the end
        // of LoadAsync; before that, UpdateAction returns immediately.
        Loaded += async (_,_) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            dpDate.SelectedDate = DateTime.Today;
            // Setting the index already fires Action_Changed, but _dest is still empty then, so
            // the explicit UpdateAction call after loading is what fills the destination list.
            cmbAction.SelectedIndex = 0;
            // Picks the entry whose Tag equals _defaultAction ignoring case, e.g. "faktura"
            // matches Tag "FAKTURA"; if none matches, index 0 stays selected.
            for (int i = 0; i < cmbAction.Items.Count; i++)
                if (cmbAction.Items[i] is ComboBoxItem item &&
                    string.Equals(Convert.ToString(item.Tag), _defaultAction,
                        StringComparison.OrdinalIgnoreCase))
                {
                    cmbAction.SelectedIndex = i;
                    break;
                }

            _partners = await _svc.GetProductionPartnersAsync("");
            _dest = await _svc.GetProductionDestinationsAsync();
            cmbPartner.ItemsSource = _partners;

            // The order id is passed only for GP sources; other kinds load material lines by
            // source type and code.
            _catalog = _kind == "GP"
                ? await _svc.GetGpFlowLinesWithNcAsync(_source.Tip, _source.Sifra,
                    _order?.NalogId)
                : await _svc.GetMaterialFlowLinesAsync(_source.Tip, _source.Sifra);
            // Only preselected rows with a positive quantity enter the document, each keeping its
            // own quantity and sale price.
            foreach (var x in _catalog.Where(x => x.Odabrano && x.Kolicina > 0))
                _lines.Add(CloneForDocument(x, x.Kolicina, x.CijenaSaPdv));
            gridLines.ItemsSource = _lines;
            ApplySearch("");

            txtTitle.Text = _kind == "GP" ? "GP FAKTURA / PRENOS" : "MATERIJAL — FAKTURA / PRENOS";
            txtSource.Text = $"Izvor: {_source.Tip}/{_source.Sifra} - {_source.Naziv}" +
                (_order == null ? "" : $"   •   Radni nalog P-{_order.BrNalog}");
            UpdateAction();
            UpdateTotals();
            // Queued on the dispatcher so focus is set after the current load work and layout have
            // finished.
            Dispatcher.BeginInvoke(new Action(() => cmbItemSearch.Focus()));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Copies a catalog row into a new document line marked selected, with the given quantity and
    /// price replacing the row's own.
    /// </summary>
    private static ProductionFlowLine CloneForDocument(ProductionFlowLine x, decimal qty, decimal price) => new()
    {
        Odabrano = true,
        SourceKind = x.SourceKind,
        Id = x.Id,
        SifRob = x.SifRob,
        KpSifRob = x.KpSifRob,
        Naziv = x.Naziv,
        Jmj = x.Jmj,
        Stanje = x.Stanje,
        Kolicina = qty,
        Nc = x.Nc,
        CijenaSaPdv = price,
        PdvStopa = x.PdvStopa,
        OdredisnaCijena = x.OdredisnaCijena
    };

    /// <summary>
    /// Falls back to "FAKTURA" when nothing is selected or the Tag is null.
    /// </summary>
    private string ActionCode() =>
        cmbAction.SelectedItem is ComboBoxItem item ? Convert.ToString(item.Tag) ?? "FAKTURA" : "FAKTURA";

    private void Action_Changed(object s, SelectionChangedEventArgs e) => UpdateAction();

    /// <summary>
    /// Invoice mode enables partner, VAT, fiscal, due-date and payment controls. Every other action
    /// is a transfer and enables the destination instead. Destinations are those whose Tip equals
    /// the action code, excluding the source itself.
    /// </summary>
    private void UpdateAction()
    {
        if (!IsLoaded) return;
        var action = ActionCode();
        bool invoice = action == "FAKTURA";
        cmbPartner.IsEnabled = invoice;
        cmbDestination.IsEnabled = !invoice;
        chkPdv.IsEnabled = invoice;
        chkFiscal.IsEnabled = invoice;
        txtDue.IsEnabled = invoice;
        cmbPayment.IsEnabled = invoice;
        var list = _dest.Where(x => x.Tip == action &&
                !(x.Tip == _source.Tip && x.Sifra == _source.Sifra)).ToList();
        // For MAT sources the "G" action has no destinations, so Execute stops at the
        // missing-destination message.
        if (_kind == "MAT" && action == "G") list = [];
        cmbDestination.ItemsSource = list;
        // Selecting the first destination fires Destination_Changed, which reloads destination
        // prices for the lines.
        if (list.Count > 0) cmbDestination.SelectedIndex = 0;
        btnExecute.Content = invoice ? "SNIMI I KNJIŽI FAKTURU" : "SNIMI PRENOS";
        txtSubtitle.Text = invoice
            ? "Unos stavki po šifri ili nazivu — lager + GK + KIF"
            : "Unos stavki po šifri ili nazivu — interni prenos po prosječnoj NC";
        lblItemPrice.Text = invoice ? "Cijena sa PDV" : "Cijena odredišta sa PDV";
        txtItemPrice.IsReadOnly = false;
        txtItemPrice.Background = System.Windows.Media.Brushes.White;
        colDestinationPrice.Visibility = invoice ? Visibility.Collapsed : Visibility.Visible;
        colSalePrice.Visibility = invoice ? Visibility.Visible : Visibility.Collapsed;
        colTotal.Visibility = invoice ? Visibility.Visible : Visibility.Collapsed;
        txtHint.Text = invoice
            ? "Faktura koristi prodajnu cijenu; KIF/GK nastaju u istoj transakciji."
            : "Odredišna cijena je obavezna. Za postojeću zalihu promjena cijene pravi povezanu nivelaciju MP/VP; NC se prenosi odvojeno.";
        // Refills the entry fields so the price box switches between sale price and destination
        // price for the new action.
        if (_currentItem != null) FillSelectedItem(_currentItem);
        UpdateTotals();
    }

    /// <summary>
    /// Unlike the picker, this matches Id, Naziv and Jmj, shows at most the first 100 rows, and
    /// opens the drop-down only for a non-empty query.
    /// </summary>
    private void ApplySearch(string text)
    {
        var q = (text ?? "").Trim();
        IEnumerable<ProductionFlowLine> rows = _catalog;
        if (q.Length > 0)
            rows = rows.Where(x => x.Id.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.Jmj.Contains(q, StringComparison.OrdinalIgnoreCase));
        cmbItemSearch.ItemsSource = rows.Take(100).ToList();
        if (q.Length > 0) cmbItemSearch.IsDropDownOpen = true;
    }

    private void ItemSearch_Changed(object s, SelectionChangedEventArgs e)
    {
        // Selection made through the combo keeps focus where it is instead of jumping to quantity.
        if (cmbItemSearch.SelectedItem is ProductionFlowLine x) SelectItem(x, focusQuantity: false);
    }

    private void SelectItem(ProductionFlowLine x, bool focusQuantity = true)
    {
        _currentItem = x;
        cmbItemSearch.SelectedItem = x;
        FillSelectedItem(x);
        if (focusQuantity)
        {
            txtItemQty.SelectAll();
            txtItemQty.Focus();
        }
    }

    /// <summary>
    /// Stock and NC are shown at once. In invoice mode the row's sale price is filled directly;
    /// bumping the version still cancels any pending transfer lookup. In transfer mode the box is
    /// cleared and the destination price is fetched, then applied only if no newer request started,
    /// the same row is still current, and the box is still empty. Errors go to the status text.
    /// </summary>
    private async void FillSelectedItem(ProductionFlowLine x)
    {
        txtItemStock.Text = x.Stanje.ToString("N3");
        txtItemNc.Text = x.Nc.ToString("N4");
        var version = ++_priceRequest;
        txtItemPrice.Text = ActionCode() == "FAKTURA" ? x.CijenaSaPdv.ToString("N4") : "";
        if (ActionCode() != "FAKTURA" &&
            cmbDestination.SelectedItem is ProductionWarehouseItem d)
        {
            try
            {
                var price = await _svc.GetDestinationPriceAsync(d.Tip, d.Sifra, x);
                // Ne prepisuj cijenu koju je korisnik već počeo unositi nakon prve mrežne provjere.
                if (version == _priceRequest && ReferenceEquals(_currentItem, x) &&
                    string.IsNullOrWhiteSpace(txtItemPrice.Text))
                {
                    x.OdredisnaCijena = price;
                    txtItemPrice.Text = price?.ToString("N4") ?? "";
                }
            }
            catch (Exception ex) { txtStatus.Text = ex.Message; }
        }
    }

    private static bool TryDecimal(string value, out decimal result) =>
        talriNix.Shared.Numbers.DecimalInput.TryParse(value, out result);

    private void ItemQty_KeyDown(object s, KeyEventArgs e)
    {
        // Enter in the quantity box moves to the price box; Enter there adds the item, allowing
        // keyboard-only entry.
        if (e.Key != Key.Enter) return;
        txtItemPrice.SelectAll();
        txtItemPrice.Focus();
        e.Handled = true;
    }

    private void ItemPrice_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AddCurrentItem();
        e.Handled = true;
    }

    private void AddItem_Click(object s, RoutedEventArgs e) => AddCurrentItem();

    /// <summary>
    /// Validates the entry and then appends or merges it. In invoice mode the line price is the
    /// parsed sale price. In transfer mode it stays the row's NC, and the typed value becomes the
    /// destination price. A zero destination price is accepted only when the destination Tip is
    /// "S"; for any other destination, 0 is rejected.
    /// </summary>
    private void AddCurrentItem()
    {
        if (_currentItem == null)
        {
            MessageBox.Show("Izaberite GP po šifri ili nazivu.");
            cmbItemSearch.Focus();
            return;
        }
        if (!TryDecimal(txtItemQty.Text, out var qty) || qty <= 0)
        {
            MessageBox.Show("Unesite ispravnu količinu.");
            txtItemQty.Focus();
            return;
        }
        decimal price = _currentItem.Nc;
        if (ActionCode() == "FAKTURA")
        {
            if (!TryDecimal(txtItemPrice.Text, out price) || price < 0)
            {
                MessageBox.Show("Unesite ispravnu prodajnu cijenu.");
                txtItemPrice.Focus();
                return;
            }
        }
        else
        {
            if (!TryDecimal(txtItemPrice.Text, out var destinationPrice) || destinationPrice < 0 ||
                (destinationPrice == 0 &&
                    (cmbDestination.SelectedItem as ProductionWarehouseItem)?.Tip != "S"))
            {
                MessageBox.Show("Unesi cijenu u odredišnom objektu.");
                txtItemPrice.Focus();
                return;
            }
            _currentItem.OdredisnaCijena = destinationPrice;
        }
        // Rows are merged by Id. Example: Stanje 10, existing 7, adding 3.00005 gives 10.00005,
        // within the 0.0001 tolerance and accepted; adding 4 gives 11 and is refused. On merge,
        // the newest price replaces the old one.
        var existing = _lines.FirstOrDefault(x => x.Id == _currentItem.Id);
        if (existing != null)
        {
            var newQty = existing.Kolicina + qty;
            if (newQty > _currentItem.Stanje + 0.0001M)
            {
                MessageBox.Show($"Ukupna količina prelazi stanje {_currentItem.Stanje:N3}.");
                return;
            }
            existing.Kolicina = newQty;
            existing.CijenaSaPdv = price;
            existing.OdredisnaCijena = _currentItem.OdredisnaCijena;
            existing.Odabrano = true;
        }
        else
            _lines.Add(CloneForDocument(_currentItem, qty, price));
        // Refresh redraws the rows so a merged quantity and price become visible.
        gridLines.Items.Refresh();
        UpdateTotals();
        ClearEntry();
    }

    private void ClearEntry()
    {
        _currentItem = null;
        cmbItemSearch.SelectedItem = null;
        cmbItemSearch.Text = "";
        txtItemStock.Text = "";
        txtItemNc.Text = "";
        txtItemQty.Text = "1";
        txtItemPrice.Text = "";
        ApplySearch("");
        cmbItemSearch.Focus();
    }

    private void EditItem_Click(object s, RoutedEventArgs e) => LoadSelectedLineForEdit();
    private void GridLines_DoubleClick(object s, MouseButtonEventArgs e) => LoadSelectedLineForEdit();

    /// <summary>
    /// Moves a line back into the entry fields: the line is removed from the document and its
    /// catalog row becomes current, so re-adding it appends or merges normally. Nothing happens if
    /// the catalog has no row with that Id.
    /// </summary>
    private void LoadSelectedLineForEdit()
    {
        if (gridLines.SelectedItem is not ProductionFlowLine line) return;
        var source = _catalog.FirstOrDefault(x => x.Id == line.Id);
        if (source == null) return;
        _lines.Remove(line);
        _currentItem = source;
        cmbItemSearch.SelectedItem = source;
        txtItemStock.Text = source.Stanje.ToString("N3");
        txtItemNc.Text = source.Nc.ToString("N4");
        txtItemQty.Text = line.Kolicina.ToString("N3");
        // Shows the sale price in invoice mode or the destination price in transfer mode, and
        // stays blank when that value is null.
        txtItemPrice.Text = (ActionCode() == "FAKTURA" ? line.CijenaSaPdv : line.OdredisnaCijena)
            ?.ToString("N4") ?? "";
        UpdateTotals();
        txtItemQty.SelectAll();
        txtItemQty.Focus();
    }

    private void RemoveItem_Click(object s, RoutedEventArgs e)
    {
        if (gridLines.SelectedItem is ProductionFlowLine x) { _lines.Remove(x); UpdateTotals(); }
    }

    private void ClearItems_Click(object s, RoutedEventArgs e)
    {
        if (_lines.Count > 0 && MessageBox.Show("Obrisati sve stavke dokumenta?", "talriNix",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _lines.Clear();
            UpdateTotals();
        }
    }

    /// <summary>
    /// Deferred with BeginInvoke because the edited value is not yet written when this event fires.
    /// Refreshing during an open edit or add would throw, hence the check.
    /// </summary>
    private void GridLines_CellEditEnding(object? s, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var view = (System.ComponentModel.IEditableCollectionView)gridLines.Items;
            if (view != null && !view.IsEditingItem && !view.IsAddingNew)
                gridLines.Items.Refresh();
            UpdateTotals();
        }));
    }

    /// <summary>
    /// Marks every line selected but counts only lines with a positive quantity. The invoice shows
    /// NC value and invoice total; a transfer shows total quantity and NC value.
    /// </summary>
    private void UpdateTotals()
    {
        foreach (var x in _lines)
            x.Odabrano = true;
        var lines = _lines.Where(x => x.Kolicina > 0).ToList();
        txtTotals.Text = ActionCode() == "FAKTURA"
            ? $"Stavki: {lines.Count}   •   NC: {lines.Sum(x => x.NabavnaVrijednost):N2} KM   •   Faktura: {lines.Sum(x => x.Ukupno):N2} KM"
            : $"Stavki: {lines.Count}   •   Količina: {lines.Sum(x => x.Kolicina):N3}   •   Vrijednost NC: {lines.Sum(x => x.NabavnaVrijednost):N2} KM";
    }

    private async void Execute_Click(object s, RoutedEventArgs e)
    {
        if (_executing) return;
        if (_loadingDestination)
        {
            MessageBox.Show("Sačekaj učitavanje cijena odredišta.");
            return;
        }
        _executing = true;
        btnExecute.IsEnabled = false;
        try
        {
            // Commits any open cell and row edit first, so a value still being typed is validated
            // and included; a failed commit aborts with a format example.
            if (!gridLines.CommitEdit(DataGridEditingUnit.Cell, true) ||
                !gridLines.CommitEdit(DataGridEditingUnit.Row, true))
                throw new InvalidOperationException("Provjerite količinu ili cijenu u stavci. Primjer: 702,20.");
            foreach (var x in _lines)
                x.Odabrano = true;
            var action = ActionCode();
            var partner = cmbPartner.SelectedItem as ProductionPartner;
            var dest = cmbDestination.SelectedItem as ProductionWarehouseItem;
            if (action == "FAKTURA" && partner == null)
            {
                MessageBox.Show("Odaberite kupca.");
                return;
            }
            if (action != "FAKTURA" && dest == null)
            {
                MessageBox.Show("Odaberite odredište.");
                return;
            }
            if (_lines.Count == 0)
            {
                MessageBox.Show("Dodajte barem jednu stavku.");
                cmbItemSearch.Focus();
                return;
            }
            // A due-days text that is not an integer falls back to 15.
            if (!int.TryParse(txtDue.Text, out var days))
                days = 15;
            var request = new ProductionFlowRequest
            {
                SourceKind = _kind,
                SourceType = _source.Tip,
                SourceId = _source.Sifra,
                Action = action,
                DestinationType = dest?.Tip ?? "",
                DestinationId = dest?.Sifra ?? 0,
                PartnerId = partner?.Sifra ?? 0,
                PartnerName = partner?.Naziv ?? "",
                Datum = dpDate.SelectedDate ?? DateTime.Today,
                RokPlacanja = days,
                NacinPlacanja = (cmbPayment.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Virman",
                Pdv = chkPdv.IsChecked == true,
                Fiskalizuj = chkFiscal.IsChecked == true,
                Napomena = txtNote.Text,
                SourceOrderId = _order?.NalogId,
                Lines = _lines.ToList()
            };
            if (MessageBox.Show(action == "FAKTURA" ? "Kreirati i knjižiti fakturu?" : "Izvršiti interni prenos?",
                    "talriNix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Mouse.OverrideCursor = Cursors.Wait;
            // The callback lets the service ask the user about stock warnings mid-posting; a Yes
            // answer returns true.
            Result = await _svc.ExecuteProductionFlowAsync(request, ConfirmStockWarning);
            if (Result.Invoice != null)
            {
                ProductionPrintService.ShowInvoice(this, Result.Invoice);
            }
            var msg = action == "FAKTURA"
                ? $"Faktura {Result.DocumentNumber} kreirana. GK: {Result.JournalNumber}. KIF: DA." +
                  (string.IsNullOrWhiteSpace(Result.FiscalNumber) ? "" : $" BF: {Result.FiscalNumber}")
                : $"Prenos završen. Izlazni dokument {Result.DocumentNumber}{(Result.DestinationDocumentNumber is null ? "" : $", prijemni {Result.DestinationDocumentNumber}")}{(Result.JournalNumber is null ? "" : $", GK nalog {Result.JournalNumber}")}";
            MessageBox.Show(msg, "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the dialog; early returns above still pass through
            // finally, which re-enables the button.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Proizvodnja", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            _executing = false;
            btnExecute.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ignored in invoice mode. Each change bumps the version, clears every line's destination
    /// price, then fetches prices one line at a time over a copy of _lines, since the collection
    /// can change during the awaits. If a newer change starts, this call stops and leaves the
    /// remaining lines to it.
    /// </summary>
    private async void Destination_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || ActionCode() == "FAKTURA" ||
            cmbDestination.SelectedItem is not ProductionWarehouseItem dest) return;
        var version = ++_destinationRequest;
        _loadingDestination = true;
        foreach (var line in _lines) line.OdredisnaCijena = null;
        try
        {
            foreach (var line in _lines.ToList())
            {
                var price = await _svc.GetDestinationPriceAsync(dest.Tip, dest.Sifra, line);
                if (version != _destinationRequest) return;
                line.OdredisnaCijena = price;
            }
            gridLines.Items.Refresh();
            // Refills the entry so the current row's price box is cleared and refetched for the
            // new destination.
            if (_currentItem != null) FillSelectedItem(_currentItem);
        }
        catch (Exception ex)
        {
            txtStatus.Text = ex.Message;
        }
        finally
        {
            // Only the latest request clears the loading flag, so an abandoned older one cannot
            // unblock Execute while newer prices are still loading.
            if (version == _destinationRequest) _loadingDestination = false;
        }
    }


    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Shown with this window as owner; only Yes lets posting continue.
    /// </summary>
    private bool ConfirmStockWarning(string message) => MessageBox.Show(this, message, "Kontrola zaliha",
        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
}
