/*
 * Drives a WPF window for entering, saving, posting, fiscalizing, printing and e-mailing financial
 * and cash-desk documents of one FinancialDocumentType at a time. The current type in _type
 * decides which panels, grid columns and buttons ApplyTypeUi shows, and the load, save, post and
 * delete calls pass its ObjectType and TypeId together with CurrentObjectId to
 * FinancialDocumentService, FinancialPostingService or FinancialFiscalizationService. The header
 * controls and the Lines collection are the shared editing state. NewDocumentAsync,
 * LoadDocumentAsync and ApplyDraftAsync fill that state, and BuildHeader and
 * SaveCurrentDocumentAsync read it back. _loading is raised around the programmatic fills so the
 * selection and text-change handlers do not react to them. Fiscalizing, e-mail, the posting
 * preview and e-invoice export reload the saved copy by number, while Post_Click saves the form
 * before it posts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using talriNix.Data;
using talriNix.Models;
using FinansWpf.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;

namespace talriNix.Views;

public partial class FinancialDocumentWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The document type being edited. ShowFiscalStorno_Click and DocumentType_Changed replace it,
    /// so every later service call, line default and ApplyTypeUi pass follows the new type.
    /// </summary>
    private FinancialDocumentType _type;
    /// <summary>
    /// True while code fills controls during initialization, new, load and type switch. The
    /// handlers for dates, term days, VAT treatment, partner type, cash desk, document type and the
    /// document list return early while it is set, so programmatic changes do not trigger reloads
    /// or due-date recalculation.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Blocks a second account dialog while one is open. Begin-edit, double-click, F4, Enter and a
    /// deferred Tab check can all ask for the same lookup.
    /// </summary>
    private bool _accountLookupOpening;
    /// <summary>
    /// Set while PartnerSearch_KeyUp swaps the partner list and text. Partner_Changed skips its
    /// refresh during the swap, and the refresh runs once in KeyUp's finally block instead.
    /// </summary>
    private bool _filteringPartners;
    /// <summary>
    /// Null until InitializeAsync reads the company's VAT status. CompanyIsVatPayer falls back to
    /// fiscal registry settings while it is null, but the type 102 check in
    /// SaveCurrentDocumentAsync refuses to save when it is still null.
    /// </summary>
    private bool? _companyVatPayer;
    private DocumentFilter _documentFilter = DocumentFilter.All;
    /// <summary>
    /// Shown when a grid cell or row cannot be committed. CommitDocumentLines and the Enter key
    /// handler use that failure as the sign of an amount that could not be taken.
    /// </summary>
    private const string InvalidAmountMessage =
        "Provjerite uneseni iznos stavke. Primjer ispravnog unosa je 702,20.";
    /// <summary>
    /// One instance of each service lives for the window's lifetime. The e-mail, storno view and
    /// e-invoice paths create their own service objects instead of using these.
    /// </summary>
    private readonly FinancialDocumentService _service = new(null, null);
    private readonly FinancialPostingService _postingService = new();
    private readonly FinancialFiscalizationService _fiscalizationService = new();
    /// <summary>
    /// Unfiltered document list for the current type and cash desk. The filter buttons and
    /// Previous/Next both read it, so navigation steps through all documents regardless of the
    /// active filter.
    /// </summary>
    private List<FinancialDocumentHeader> _documents = [];
    /// <summary>
    /// Full partner list for the selected partner type. The editable combo box shows either this
    /// list or a filtered subset of at most 100 entries built in PartnerSearch_KeyUp.
    /// </summary>
    private List<LookupItem> _allPartners = [];
    /// <summary>
    /// Draft passed to the three-argument constructor. InitializeAsync opens the saved document
    /// when the draft header has a positive Number, and otherwise copies header and lines into the
    /// fresh form.
    /// </summary>
    private readonly FinancialDocumentHeader? _draftHeader;
    private readonly IReadOnlyList<FinancialDocumentLine>? _draftLines;
    /// <summary>
    /// Keeps the find and add partner dialogs from opening twice, for example when F4 is pressed
    /// again before the first dialog returns.
    /// </summary>
    private bool _partnerDialogOpen;
    /// <summary>
    /// Number text captured when the number box gets focus. Number_LostFocus compares against it
    /// and loads a document only when the user actually changed the number.
    /// </summary>
    private string? _numberOnFocus;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Rows shown in the line grid. The constructor hooks every added row's PropertyChanged and
    /// renumbers and re-totals on each collection change, including clears and removals.
    /// </summary>
    public ObservableCollection<FinancialDocumentLine> Lines { get; } = [];

    /// <summary>
    /// Opens the window for a type with no draft, so InitializeAsync ends with an empty new
    /// document.
    /// </summary>
    public FinancialDocumentWindow(FinancialDocumentType type)
        : this(type, null, null)
    {
    }

    /// <summary>
    /// Queues the saved invoice for e-mail delivery and sends it straight away. The number box must
    /// parse to a positive number. If the queue entry comes back as SENT, UNKNOWN or SENDING, the
    /// user must confirm before a second queue call with resend set to true; declining returns
    /// without sending. Any exception, including parse and queue failures, ends in a warning box.
    /// </summary>
    private async void SendInvoiceMail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!int.TryParse(txtNumber.Text, out var documentNumber) || documentNumber <= 0)
                throw new InvalidOperationException("Prvo sačuvajte račun.");
            var connection = InvoiceDeliveryService.CurrentConnection();
            var queued = await InvoiceDeliveryService.QueueAsync(
                connection, _type.ObjectType, CurrentObjectId, _type.TypeId,
                documentNumber, automatic: false, resend: false);
            // The && short-circuits, so the confirmation box appears only for those three states;
            // any answer other than Yes returns here.
            if (queued.State is "SENT" or "UNKNOWN" or "SENDING" &&
                MessageBox.Show(this,
                    $"Slanje ovog računa već je evidentirano ({queued.State}). Ako je ishod neizvjestan, prvo provjerite SMTP server. Ponovo poslati PDF?",
                    "Ponovno slanje", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    != MessageBoxResult.Yes)
                return;
            // After a Yes the entry is queued again with resend: true, and the returned entry
            // replaces the first one for sending.
            if (queued.State is "SENT" or "UNKNOWN" or "SENDING")
                queued = await InvoiceDeliveryService.QueueAsync(
                    connection, _type.ObjectType, CurrentObjectId, _type.TypeId,
                    documentNumber, automatic: false, resend: true);
            var processed = await Shared.Invoices.InvoiceMail.SendRequestedAsync(
                InvoiceDeliveryService.Factory(connection), queued);
            // ERROR and UNKNOWN results get a warning icon; every other result state shows as
            // information with the service's message.
            MessageBox.Show(this, processed.Message, "E-mail račun", MessageBoxButton.OK,
                processed.State is "ERROR" or "UNKNOWN" ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "E-mail račun", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Finds the refund document linked to the current fiscalized invoice through its correction
    /// chain and switches this window to display it. Nothing is sent; the status text says an
    /// existing negative document was opened.
    /// </summary>
    private async void ShowFiscalStorno_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!int.TryParse(txtNumber.Text, out var number) || number <= 0)
                throw new InvalidOperationException("Otvorite postojeći račun.");
            var connection = InvoiceDeliveryService.CurrentConnection();
            await using var cn = new Microsoft.Data.SqlClient.SqlConnection(connection);
            await cn.OpenAsync();
            // The chain is looked up by a key built from "FIN", the current object type and id,
            // type id and the typed number.
            var chain = await Shared.Fiscal.CorrectionChains.ReadAsync(cn,
                Shared.Fiscal.FiscalCorrection.DocumentKey(
                    "FIN", _type.ObjectType, CurrentObjectId, _type.TypeId, number));
            // A missing chain, or one whose Reverse has no text, means there is no linked refund,
            // and the user is told so.
            if (chain == null || chain.Reverse == "")
                throw new InvalidOperationException("Za ovaj račun nije pronađen vezani storno. Nova radna kopija sama po sebi nije fiskalni storno.");
            // Reverse is read as slash-separated segments: segment 1 gives the object type, 2 the
            // object id, 3 the document type and 4 the number. int.Parse throws on a malformed
            // segment, and the catch shows that message.
            var parts = chain.Reverse.Split('/');
            var type = int.Parse(parts[3]);
            var refundNumber = int.Parse(parts[4]);
            // The refund is loaded once only to confirm it exists before the window changes type.
            if ((await new FinancialDocumentService(null, connection).LoadAsync(parts[1],
                int.Parse(parts[2]), type, refundNumber)).Header == null)
                throw new InvalidOperationException("Veza postoji, ali storno dokument nije pronađen.");
            // First throws when the refund's type id is not among FinancialDocuments; the catch
            // turns that into the message box.
            var refundType = FinancialDocumentType.FinancialDocuments
                .First(x => x.TypeId == type);
            // _loading stops the type combo box change from running DocumentType_Changed, and the
            // combo box is narrowed to the refund type alone.
            _loading = true;
            try
            {
                _type = refundType;
                cmbDocumentType.ItemsSource = new[] { _type };
                cmbDocumentType.SelectedItem = _type;
                ApplyTypeUi();
                // The list is loaded before the document so Previous/Next and the status counts
                // belong to the refund type.
                await LoadDocumentsAsync();
                await LoadDocumentAsync(refundNumber);
            }
            finally { _loading = false; }
            statusText.Text = $"STORNO {parts[1]}{parts[2]}/{type}-{refundNumber}, fiskalni broj {chain.RefundNumber}. Otvoren postojeći negativni dokument; novi refund nije slan.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Prikaz storna", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// InitializeComponent must run first because ConfigureDecimalAmounts and the event hooks use
    /// named grid columns and text boxes. Each line added later, by load, draft or the Add button,
    /// gets StornoDisplay for types 3, 22 and 72, which are the targets StornoTypeFor returns for
    /// 104, 21 and 71, and is hooked to Line_PropertyChanged. Data loading waits for the Loaded
    /// event.
    /// </summary>
    public FinancialDocumentWindow(FinancialDocumentType type, FinancialDocumentHeader? draftHeader,
        IReadOnlyList<FinancialDocumentLine>? draftLines)
    {
        _type = type;
        _draftHeader = draftHeader;
        _draftLines = draftLines;
        InitializeComponent();
        ConfigureDecimalAmounts();
        DataContext = this;
        Lines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (FinancialDocumentLine line in e.NewItems)
                {
                    line.StornoDisplay = _type.TypeId is 3 or 22 or 72;
                    line.PropertyChanged += Line_PropertyChanged;
                }
            // Runs for removals and clears too, so numbers close up after RemoveLine_Click and
            // totals show zero after Lines.Clear.
            RefreshLineNumbersAndTotal();
        };
        txtNumber.GotFocus += (_, _) => _numberOnFocus = txtNumber.Text;
        Loaded += async (_, _) => await InitializeAsync();
    }

    /// <summary>
    /// Tells SaveAsync whether to insert or update. NewDocumentAsync sets it true; a successful
    /// load or save sets it false.
    /// </summary>
    private bool _isNewRecord = true;

    /// <summary>
    /// Example: before InitializeAsync finishes, or when the company read returns null, each access
    /// calls FiscalRegistrySettings.Load again.
    /// </summary>
    private bool CompanyIsVatPayer => _companyVatPayer ?? FiscalRegistrySettings.Load().IsVatPayer;

    /// <summary>
    /// Opens in cash-desk mode with the first cash desk type. The combo box then lets the user move
    /// among all cash desk types in the same window.
    /// </summary>
    public static FinancialDocumentWindow CreateCashDesk() =>
        new(FinancialDocumentType.CashDeskDocuments[0]);

    /// <summary>
    /// Runs once on Loaded. It ensures the fiscal schema, reads the company VAT status, puts today
    /// on all date pickers, fills lookups, applies the type layout and then loads the list and a
    /// new document. Cash desk mode needs at least one cash desk object; with none, only a status
    /// message is shown. Any failure is shown in one error box, and _loading is cleared in finally.
    /// </summary>
    private async Task InitializeAsync()
    {
        _loading = true;
        try
        {
            await _service.EnsureFiscalSchemaAsync();
            // Read before ApplyTypeUi and NewDocumentAsync, so both use the stored company value
            // instead of the settings fallback.
            _companyVatPayer = await _service.ReadCompanyVatPayerAsync();
            dpDate.SelectedDate = DateTime.Today;
            dpDocumentDate.SelectedDate = DateTime.Today;
            dpReceiptDate.SelectedDate = DateTime.Today;
            dpReferenceDate.SelectedDate = DateTime.Today;
            dpDueDateMirror.SelectedDate = dpReferenceDate.SelectedDate;
            cmbPartnerType.ItemsSource = new[] { "K", "U", "N", "V", "M", "S", "F" };
            // Cash desk mode lists every cash desk type. Other modes list only the current type,
            // and switching to another type goes through ChangeType_Click, which opens a new
            // window.
            cmbDocumentType.ItemsSource = _type.IsCashDesk
                ? FinancialDocumentType.CashDeskDocuments
                : [_type];
            cmbDocumentType.SelectedItem = _type;
            btnChangeType.Visibility = _type.IsCashDesk ? Visibility.Collapsed : Visibility.Visible;
            cashObjectPanel.Visibility = _type.IsCashDesk
                ? Visibility.Visible
                : Visibility.Collapsed;
            statusUser.Text = "Korisnik: " + AppSession.User.UserName;
            await LoadCommonLookupsAsync();
            ApplyTypeUi();
            if (_type.IsCashDesk)
            {
                var objects = await _service.LoadObjectsAsync("B");
                cmbObject.ItemsSource = objects;
                if (objects.Count > 0)
                {
                    // Selecting index 0 fires Object_Changed, which returns early because _loading
                    // is set, so the list and new document are loaded explicitly afterwards.
                    cmbObject.SelectedIndex = 0;
                    await LoadDocumentsAsync();
                    await NewDocumentAsync();
                }
                else
                {
                    statusText.Text = "Nema definisanih blagajni za korisnika.";
                }
            }
            else
            {
                await LoadDocumentsAsync();
                // NewDocumentAsync runs even when a draft exists, so a draft starts from a fresh
                // number, today's dates and one empty line that ApplyDraftAsync then overwrites.
                await NewDocumentAsync();
                if (_draftHeader != null && _draftLines != null)
                {
                    if (_draftHeader.Number > 0)
                    {
                        await LoadDocumentAsync(_draftHeader.Number);
                    }
                    else
                    {
                        await ApplyDraftAsync(_draftHeader, _draftLines);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Fills payment methods and selects the first, then sets the default partner type and loads
    /// its partners. A failure while loading payments is swallowed, leaving the list empty, while
    /// partner load errors reach the status bar through ReloadPartnersAsync.
    /// </summary>
    private async Task LoadCommonLookupsAsync()
    {
        try
        {
            cmbPayment.ItemsSource = await _service.LoadPaymentsAsync();
            if (cmbPayment.Items.Count > 0) cmbPayment.SelectedIndex = 0;
        }
        catch { }
        // Setting the type raises PartnerType_Changed, which returns early during initialization
        // because _loading is set, hence the explicit reload.
        cmbPartnerType.SelectedItem = _type.IsCashDesk ? "U" : "K";
        await ReloadPartnersAsync();
    }

    /// <summary>
    /// Shows, hides and relabels controls for _type and is rerun when the type or the PDV checkbox
    /// changes. It reads no data but can change chkPdv: type 112 unchecks it, and an indeterminate
    /// box is checked when VAT treatment applies and no load is running.
    /// </summary>
    private void ApplyTypeUi()
    {
        txtTitle.Text = _type.IsCashDesk ? "Blagajna" : _type.Name;
        txtContext.Text = $"{AppSession.Firma?.Opis} • {AppSession.Firma?.BazaGodina} • baza {AppSession.Firma?.Baza}";
        paymentPanel.Visibility = _type.ShowPayment ? Visibility.Visible : Visibility.Collapsed;
        // Inbound means object type F with type 41 or 49, or C with 21 or 22. For example F/41
        // shows the document and receipt date panel, moves the fiscal panel further down and hides
        // the single legacy due-date panel.
        bool inbound = !_type.IsCashDesk && (_type.ObjectType == "F" && _type.TypeId is 41 or 49 ||
                                             _type.ObjectType == "C" && _type.TypeId is 21 or 22);
        inboundDatesPanel.Visibility = inbound ? Visibility.Visible : Visibility.Collapsed;
        fiscalPanel.Margin = new Thickness(0, inbound ? 168 : 112, 0, 0);
        legacyDueDatePanel.Visibility = inbound ? Visibility.Collapsed : Visibility.Visible;
        // Types 41 and 49 outside the cash desk get the deduction panel, expense buttons and the
        // deductible/non-deductible VAT columns.
        bool outsideVat = !_type.IsCashDesk && _type.TypeId is 41 or 49;
        compensationPanel.Visibility =
            _type.TypeId == 112 ? Visibility.Visible : Visibility.Collapsed;
        if (_type.TypeId == 112) chkPdv.IsChecked = false;
        colDocumentAmount.Header = _type.TypeId == 102
            ? "Iznos odobrenja"
            : _type.TypeId == 112 ? "Iznos namirenja" : "Ukupno sa PDV";
        koEvidencePanel.Visibility = _type.TypeId == 102
            ? Visibility.Visible : Visibility.Collapsed;
        txtReferenceLabel.Text = _type.TypeId == 102
            ? "Broj originalnog računa"
            : _type.TypeId == 112 ? "Veza / oznaka specifikacije" : "Broj dokumenta / fakture";
        txtReferenceDateLabel.Text = _type.TypeId == 102
            ? "Datum originalnog računa"
            : _type.TypeId == 112 ? "Datum izjave / sporazuma" : "Datum valute";
        // For 102 the PDV box is enabled only when the company is known to be a VAT payer, and the
        // evidence box only while PDV is checked.
        if (_type.TypeId == 102)
        {
            chkPdv.IsEnabled = _companyVatPayer == true;
            txtKoEvidence.IsEnabled = chkPdv.IsChecked == true;
        }
        bool usesPdvControls = !_type.IsCashDesk && _type.TypeId is 3 or 21 or 22 or 41 or 49 or 71 or 72 or 102 or 104;
        // Needs a type that uses PDV controls plus a VAT-paying company or a checked PDV box; it
        // decides whether base and VAT columns and totals are visible.
        bool vatTreatmentCanBeExempt = usesPdvControls && (CompanyIsVatPayer || chkPdv.IsChecked == true);
        chkPdv.Visibility = usesPdvControls
            ? Visibility.Visible
            : Visibility.Collapsed;
        cmbVatTreatment.Visibility = !_type.IsCashDesk && _type.TypeId is 3 or 102 or 104
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Only an indeterminate checkbox is changed here, so a user's explicit unchecked choice
        // survives later ApplyTypeUi calls.
        if (vatTreatmentCanBeExempt && !_loading && chkPdv.IsChecked == null)
            chkPdv.IsChecked = true;

        // Only F/49 gets the reduced header set: Konto stays, while Konto 2, Neop, TipKom, SifKom,
        // Odbit, Rata and both deduction VAT columns are hidden.
        bool fullAccountHeaders = !_type.IsCashDesk && _type.ObjectType == "F" && _type.TypeId == 49;
        colKonto.Visibility = _type.ShowAccountingFields ? Visibility.Visible : Visibility.Collapsed;
        colKontoNeo.Visibility = !fullAccountHeaders && _type.ShowAccountingFields ? Visibility.Visible : Visibility.Collapsed;
        colNeop.Visibility = !fullAccountHeaders && _type.ShowAccountingFields ? Visibility.Visible : Visibility.Collapsed;
        colTipKom.Visibility = !fullAccountHeaders && _type.ShowAccountingFields ? Visibility.Visible : Visibility.Collapsed;
        colSifKom.Visibility = !fullAccountHeaders && _type.ShowAccountingFields ? Visibility.Visible : Visibility.Collapsed;
        colOdbit.Visibility = outsideVat && !fullAccountHeaders ? Visibility.Visible : Visibility.Collapsed;
        colRata.Visibility = fullAccountHeaders || _type.TypeId == 112 ? Visibility.Collapsed : Visibility.Visible;
        pdvDeductionPanel.Visibility = outsideVat && !fullAccountHeaders ? Visibility.Visible : Visibility.Collapsed;
        colOsnovica.Visibility = colPdvUkupni.Visibility = vatTreatmentCanBeExempt || outsideVat
            ? Visibility.Visible : Visibility.Collapsed;
        colPdvOdbitni.Visibility = colPdvNeodbitni.Visibility = outsideVat && !fullAccountHeaders
            ? Visibility.Visible : Visibility.Collapsed;
        totalBasePanel.Visibility = totalVatPanel.Visibility = vatTreatmentCanBeExempt || outsideVat
            ? Visibility.Visible : Visibility.Collapsed;
        btnChooseExpense.Visibility = outsideVat ? Visibility.Visible : Visibility.Collapsed;
        btnAiExpense.Visibility = !_type.IsCashDesk && _type.TypeId == 41
            ? Visibility.Visible : Visibility.Collapsed;
        btnSearchAccount.Visibility = _type.ShowAccountingFields ? Visibility.Visible : Visibility.Collapsed;
        btnExpenseCatalog.Visibility = outsideVat ? Visibility.Visible : Visibility.Collapsed;
        btnServiceCatalog.Visibility = !_type.IsCashDesk && _type.TypeId == 104
            ? Visibility.Visible : Visibility.Collapsed;
        btnPeriodicInvoices.Visibility = !_type.IsCashDesk && _type.TypeId == 104
            ? Visibility.Visible : Visibility.Collapsed;
        btnTku.Visibility = !_type.IsCashDesk && _type.TypeId == 104
            ? Visibility.Visible : Visibility.Collapsed;
        btnEInvoiceExport.Visibility = !_type.IsCashDesk && _type.TypeId == 104
            ? Visibility.Visible : Visibility.Collapsed;
        btnEInvoiceImport.Visibility = !_type.IsCashDesk && _type.TypeId == 41
            ? Visibility.Visible : Visibility.Collapsed;
        // Types below 50 get the inbound balance label; for example 41 reads inbound and 104 reads
        // outbound.
        txtBalanceLabel.Text = _type.IsCashDesk ? "Stanje blagajne" :
            _type.TypeId < 50 ? "Stanje ulaznih dokumenata" : "Stanje izlaznih dokumenata";
        Title = _type.IsCashDesk ? "talriNix - Blagajna" : $"talriNix - {_type.Name}";

        // The fiscal panel and button show only for non-cash-desk fiscal types, and the original
        // fiscal number box is editable only for storno types.
        bool fiscal = !_type.IsCashDesk &&
                      FinancialFiscalizationService.IsFiscalDocument(_type.TypeId);
        fiscalPanel.Visibility = fiscal ? Visibility.Visible : Visibility.Collapsed;
        btnFiscalize.Visibility = fiscal ? Visibility.Visible : Visibility.Collapsed;
        btnFiscalSettings.Visibility = _type.IsCashDesk
            ? Visibility.Collapsed : Visibility.Visible;
        txtFiscalOriginal.IsEnabled = fiscal &&
            FinancialFiscalizationService.IsStorno(_type.TypeId);
    }
    
    /// <summary>
    /// Only for type 104. It reloads the saved invoice, converts it to UBL XML through
    /// EInvoiceService, asks for a file, writes it as UTF-8 without a byte order mark and records
    /// the export as 'I' with status KREIRAN. Cancelling the file dialog returns before anything is
    /// written or recorded.
    /// </summary>
    private async void EInvoiceExport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_type.IsCashDesk || _type.TypeId != 104) return;
            if (!int.TryParse(txtNumber.Text, out var number) || number <= 0)
                throw new InvalidOperationException("Račun prvo morate snimiti.");
            var loaded = await _service.LoadAsync(_type.ObjectType, CurrentObjectId, _type.TypeId, number);
            if (loaded.Header == null) throw new InvalidOperationException("Račun prvo morate snimiti.");
            var service = new EInvoiceService();
            var doc = await service.FromFinancialAsync(loaded.Header, loaded.Lines);
            var xml = service.ToUbl(doc);
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "UBL eRačun (*.xml)|*.xml",
                FileName = "eRacun_" + SanitizeFileName(doc.InvoiceNumber) + ".xml"
            };
            if (dlg.ShowDialog(this) != true) return;
            await File.WriteAllTextAsync(dlg.FileName, xml, new System.Text.UTF8Encoding(false));
            await service.RecordAsync('I', "FIN", _type.ObjectType, CurrentObjectId, _type.TypeId, number, doc, xml, "KREIRAN");
            statusText.Text = "eRačun UBL 2.1 kreiran: " + Path.GetFileName(dlg.FileName);
            MessageBox.Show("eRačun je kreiran u UBL 2.1 XML formatu.\n\nOvo je lokalni import/export; slanje preko provajdera/Peppol mreže ćemo dodati kao poseban adapter.", "talriNix • eRačun",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "eRačun", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Only for type 41. It parses a chosen UBL file into a new unsaved document. Lines are checked
    /// before the form is cleared, so a file with an unsupported rate leaves the current form
    /// untouched. The supplier is matched when possible, and the import is recorded as 'U' with a
    /// null number and status UVEZEN while the user still has to save or post the document.
    /// </summary>
    private async void EInvoiceImport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_type.IsCashDesk || _type.TypeId != 41) return;
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "UBL eRačun (*.xml)|*.xml|XML (*.xml)|*.xml" };
            if (dlg.ShowDialog(this) != true) return;
            var xml = await File.ReadAllTextAsync(dlg.FileName);
            var service = new EInvoiceService();
            var doc = service.ParseUbl(xml);
            // Accepted rates are exactly 0 or within 0.01 of 17: 16.995 passes, 18 is rejected and
            // named in the error.
            var unsupported = doc.Lines.FirstOrDefault(x => x.VatRate != 0m && Math.Abs(x.VatRate - 17m) > 0.01m);
            if (unsupported != null) throw new InvalidOperationException($"eRačun sadrži PDV stopu {unsupported.VatRate:N2}%. Ovaj ekran trenutno podržava 0% i standardni PDV 17%.");
            await NewDocumentAsync();
            dpDate.SelectedDate = DateTime.Today; dpDocumentDate.SelectedDate = doc.IssueDate;
            dpReceiptDate.SelectedDate = DateTime.Today;
            // Term days are the gap between issue and due dates, never negative: issue 1 March and
            // due 31 March gives 30, while a due date before the issue date gives 0.
            var days = Math.Max(0, (doc.DueDate.Date - doc.IssueDate.Date).Days);
            txtPaymentTermDays.Text = days.ToString();
            dpReferenceDate.SelectedDate = doc.DueDate; dpDueDateMirror.SelectedDate = doc.DueDate;
            txtReference.Text = doc.InvoiceNumber; txtDescription.Text = "eRačun " + doc.InvoiceNumber + " - " + doc.Supplier.Name;
            txtNote.Text = doc.Note; chkPdv.IsChecked = doc.Lines.Any(x => x.VatRate > 0);
            var match = await service.FindPartnerAsync(doc.Supplier);
            // The matched partner's type is selected and its list reloaded before choosing by
            // Sifra, so that code is present among the items.
            if (match != null) { cmbPartnerType.SelectedItem = match.Tip; await ReloadPartnersAsync(); cmbPartner.SelectedValue = match.Sifra; }
            // Each UBL line becomes a row with the gross amount as Iznos. Taxed lines get Odbit
            // 100 and Neop 0, 0% lines get Odbit 0 and Neop equal to the net amount; TipKom is F
            // and both accounts stay empty for the user.
            Lines.Clear(); int rbr = 0;
            foreach (var line in doc.Lines)
                Lines.Add(new FinancialDocumentLine { Rbr = ++rbr, Opis = line.Name, Iznos = (double)line.GrossAmount, Odbit = line.VatRate > 0 ? 100 : 0, Konto = "", KontoNeo = "", Neop = line.VatRate > 0 ? 0 : (double)line.NetAmount, TipKom = "F", SifKom = 0, PdvIncluded = line.VatRate > 0 });
            await service.RecordAsync('U', "FIN", _type.ObjectType, CurrentObjectId, _type.TypeId, null, doc, xml, "UVEZEN");
            statusText.Text = match == null
                ? "eRačun uvezen. Dobavljač nije automatski pronađen — odaberite ga, zatim konta i SNIMI/KNJIŽI."
                : $"eRačun uvezen i povezan sa {match.Sifra} - {match.Naziv}. Provjerite konta pa SNIMI/KNJIŽI.";
            MessageBox.Show(statusText.Text, "talriNix • eRačun", MessageBoxButton.OK, match == null ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Uvoz eRačuna", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Replaces each character Windows forbids in file names with '_', and uses "racun" when the
    /// value is null; for example "A/7" becomes "A_7".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var bad = Path.GetInvalidFileNameChars();
        return new string((value ?? "racun").Select(ch => bad.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// The AI window receives this window so it can hand its result back through
    /// ApplyAiExpenseDraftAsync.
    /// </summary>
    private void AiExpense_Click(object sender, RoutedEventArgs e)
    {
        if (_type.IsCashDesk || _type.TypeId != 41) return;
        new AiExpenseWindow(this) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Accepts a draft only for type 41. Each line gets TipKom F and a negative SifKom becomes 0,
    /// the same rules SaveCurrentDocumentAsync applies to 41 and 49, then ApplyDraftAsync fills the
    /// form and the window is brought forward.
    /// </summary>
    public async Task ApplyAiExpenseDraftAsync(FinancialDocumentHeader header,
        IReadOnlyList<FinancialDocumentLine> lines)
    {
        if (_type.IsCashDesk || _type.TypeId != 41)
            throw new InvalidOperationException("AI trošak se prenosi samo u Ostali ulazni račun (TIPDOK 41).");
        foreach (var line in lines)
        {
            line.TipKom = "F";
            if (line.SifKom < 0) line.SifKom = 0;
        }
        await ApplyDraftAsync(header, lines);
        statusText.Text = "✔ AI trošak prenesen. Provjerite dobavljača, konta, PDV i iznose, zatim kliknite SNIMI ili KNJIŽI.";
        Activate();
    }
    private void PeriodicInvoices_Click(object sender, RoutedEventArgs e)
    {
        if (_type.TypeId != 104) return;
        // Admins pass; other users need a Fakture value above 0.
        if (!AppSession.User.Admin && AppSession.User.Fakture <= 0)
        {
            MessageBox.Show("Nemate pravo generisanja mjesečnih izlaznih računa.", "talriNix",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new PeriodicInvoicesWindow { Owner = this }.ShowDialog();
        // The list refresh starts without being awaited, so the click handler returns while it
        // runs.
        _ = LoadDocumentsAsync();
    }

    /// <summary>
    /// Adds one line for type 104 from a chosen catalog service. The description falls back to the
    /// name when blank, the revenue account is resolved from KontoPrihoda, and Iznos is set only
    /// when the service has a price.
    /// </summary>
    private async void ServiceCatalog_Click(object sender, RoutedEventArgs e)
    {
        if (_type.IsCashDesk || _type.TypeId != 104) return;
        try
        {
            var window = new ServiceCatalogWindow { Owner = this };
            if (window.ShowDialog() != true || window.SelectedService == null) return;
            var service = window.SelectedService;
            var account = await new ServiceCatalogService()
                .ResolveRevenueAccountAsync(service.KontoPrihoda);
            var line = new FinancialDocumentLine
            {
                Rbr = Lines.Count + 1,
                Opis = string.IsNullOrWhiteSpace(service.Opis) ? service.Naziv : service.Opis,
                Konto = account,
                TipKom = "F",
                SifKom = 0,
                PdvIncluded = chkPdv.IsChecked == true
            };
            if (service.Cijena.HasValue) line.Iznos = (double)service.Cijena.Value;
            Lines.Add(line);
            dgLines.SelectedItem = line;
            dgLines.ScrollIntoView(line);
            RefreshLineNumbersAndTotal();
            statusText.Text = $"Usluga '{service.Naziv}' prenesena • konto {account}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Usluge", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Tku_Click(object sender, RoutedEventArgs e)
    {
        if (_type.IsCashDesk || _type.TypeId != 104) return;
        new TkuBookWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// 0 for every non-cash-desk type and for a cash desk with nothing selected; with cash desk
    /// object 3 selected it returns 3.
    /// </summary>
    private int CurrentObjectId =>
        _type.IsCashDesk && cmbObject.SelectedValue is int id ? id : 0;

    /// <summary>
    /// Reloads partners for the selected partner type and tries to keep the previous selection; if
    /// that value is not in the new list the selection stays empty. Non-outgoing documents get the
    /// first partner when nothing is selected, while outgoing ones leave the choice to the user.
    /// Load errors go only to the status bar.
    /// </summary>
    private async Task ReloadPartnersAsync()
    {
        string type = cmbPartnerType.SelectedItem?.ToString() ??
            (_type.IsCashDesk ? "U" : "K");
        object? old = cmbPartner.SelectedValue;
        try
        {
            _allPartners = (await _service.LoadPartnersAsync(type)).ToList();
            cmbPartner.ItemsSource = _allPartners;
            if (old != null) cmbPartner.SelectedValue = old;
            if (!FinancialPartnerService.IsOutgoing(new FinancialDocumentHeader
            {
                ObjectType = _type.ObjectType,
                TypeId = _type.TypeId
            }) && cmbPartner.SelectedIndex < 0 && cmbPartner.Items.Count > 0)
            {
                cmbPartner.SelectedIndex = 0;
            }
            RefreshPartnerDetails();
        }
        catch (Exception ex)
        {
            statusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Reloads the list, the status button counts, the filtered grid and the balance. Example: 10
    /// documents with 7 posted show 10, 7 and 3, and the unposted button turns yellow because 3 is
    /// above 0.
    /// </summary>
    private async Task LoadDocumentsAsync()
    {
        // A cash desk with no selected object has nothing to list, so the previous list and counts
        // stay.
        if (_type.IsCashDesk && cmbObject.SelectedValue is not int) return;
        _documents = await _service.LoadDocumentListAsync(
            _type.ObjectType, CurrentObjectId, _type.TypeId);
        var postedCount = _documents.Count(x => x.Posted);
        var unpostedCount = _documents.Count - postedCount;
        btnAllStatus.Content = $"Svi: {_documents.Count}";
        btnPostedStatus.Content = $"Knjiženi: {postedCount}";
        btnUnpostedStatus.Content = $"Neknjiženi: {unpostedCount}";
        btnUnpostedStatus.Background = unpostedCount > 0
            ? System.Windows.Media.Brushes.LemonChiffon
            : System.Windows.Media.Brushes.Honeydew;
        btnUnpostedStatus.Foreground = unpostedCount > 0
            ? System.Windows.Media.Brushes.DarkGoldenrod
            : System.Windows.Media.Brushes.SeaGreen;
        ApplyDocumentFilter();
        double balance = await _service.GetBalanceAsync(_type.ObjectType, CurrentObjectId, _type.TypeId);
        txtBalance.Text = $"{balance:N2} KM";
    }

    private void ApplyDocumentFilter()
    {
        // Clearing the source first makes the grid rebind even when the All filter hands back the
        // same _documents instance.
        dgDocuments.ItemsSource = null;
        dgDocuments.ItemsSource = _documentFilter switch
        {
            DocumentFilter.Posted => _documents.Where(x => x.Posted).ToList(),
            DocumentFilter.Unposted => _documents.Where(x => !x.Posted).ToList(),
            _ => _documents
        };
        txtUnpostedFilter.Text = _documentFilter switch
        {
            DocumentFilter.Posted => "Prikaz: SAMO KNJIŽENI",
            DocumentFilter.Unposted => "Prikaz: SAMO NEKNJIŽENI",
            _ => "Prikaz: SVI DOKUMENTI"
        };
        btnAllStatus.FontWeight = _documentFilter == DocumentFilter.All ? FontWeights.Bold : FontWeights.Normal;
        btnPostedStatus.FontWeight = _documentFilter == DocumentFilter.Posted ? FontWeights.Bold : FontWeights.Normal;
        btnUnpostedStatus.FontWeight = _documentFilter == DocumentFilter.Unposted ? FontWeights.Bold : FontWeights.Normal;
    }

    private void AllStatus_Click(object sender, RoutedEventArgs e)
    {
        _documentFilter = DocumentFilter.All;
        ApplyDocumentFilter();
    }

    private void PostedStatus_Click(object sender, RoutedEventArgs e)
    {
        _documentFilter = DocumentFilter.Posted;
        ApplyDocumentFilter();
    }

    private void UnpostedStatus_Click(object sender, RoutedEventArgs e)
    {
        _documentFilter = DocumentFilter.Unposted;
        ApplyDocumentFilter();
    }

    /// <summary>
    /// Resets the form to an unsaved document with the next number from the service. Term days come
    /// from the memorandum settings, supplier days for inbound types and customer days otherwise; a
    /// failed read gives 30, and cash desk uses 0. The due date is today plus those days except for
    /// 102 and 112, which keep today. Outgoing types clear the partner.
    /// </summary>
    private async Task NewDocumentAsync()
    {
        _isNewRecord = true;
        _loading = true;
        try
        {
            dgDocuments.SelectedItem = null;
            Lines.Clear();
            txtNumber.Text = (await _service.GetNextNumberAsync(
                _type.ObjectType, CurrentObjectId, _type.TypeId)).ToString();
            bool inboundDates = !_type.IsCashDesk &&
                ((_type.ObjectType == "F" && _type.TypeId is 41 or 49) ||
                 (_type.ObjectType == "C" && _type.TypeId is 21 or 22));
            var today = DateTime.Today;
            dpDate.SelectedDate = today;
            dpDocumentDate.SelectedDate = today;
            dpReceiptDate.SelectedDate = today;
            int days = 0;
            if (!_type.IsCashDesk)
            {
                try
                {
                    var settings = new CompanyMemorandumService(null).LoadSettings();
                    days = inboundDates ? settings.RokDobavljaciDana : settings.RokKupciDana;
                }
                catch { days = 30; }
            }
            // Example: customer term 15 on 10 March gives term text 15 and due date 25 March; a
            // negative setting is shown and applied as 0.
            txtPaymentTermDays.Text = Math.Max(0, days).ToString();
            dpReferenceDate.SelectedDate = today.AddDays(_type.TypeId is 102 or 112
                ? 0 : Math.Max(0, days));
            dpDueDateMirror.SelectedDate = dpReferenceDate.SelectedDate;
            txtDescription.Clear(); txtReference.Clear(); txtNote.Clear(); txtKoEvidence.Clear();
            LoadCompensationNote("");
            cmbVatTreatment.SelectedValue = "R";
            // PDV starts checked only for the listed types outside the cash desk, and only when
            // the company counts as a VAT payer.
            chkPdv.IsChecked = !_type.IsCashDesk && _type.TypeId is 3 or 21 or 22 or 41 or 49
                or 71 or 72 or 102 or 104 && CompanyIsVatPayer;
            txtFiscalStatus.Text = "NIJE FISKALIZIRAN";
            txtFiscalStatus.Foreground = System.Windows.Media.Brushes.DarkOrange;
            txtFiscalNumber.Text = "BF: —";
            txtFiscalOriginal.Clear();
            btnFiscalize.IsEnabled = true;
            txtPosted.Text = "Novi dokument";
            txtPosted.Foreground = System.Windows.Media.Brushes.SeaGreen;
            // Added after chkPdv is set, because AddEmptyLine reads the box for PdvIncluded and
            // Odbit.
            AddEmptyLine();
            if (FinancialPartnerService.IsOutgoing(new FinancialDocumentHeader
            {
                ObjectType = _type.ObjectType,
                TypeId = _type.TypeId
            }))
            {
                cmbPartnerType.SelectedItem = "K";
                await ReloadPartnersAsync();
                cmbPartner.SelectedIndex = -1;
                cmbPartner.Text = "";
                RefreshPartnerDetails();
            }
            statusText.Text = "Novi dokument - unesite podatke i kliknite Snimi.";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Loads one saved document by number into the form. A missing header resets the form as new
    /// but keeps the typed number, so saving creates that number. Partners are reloaded for the
    /// header's partner type before PartnerId is selected. The fiscal status text falls back to
    /// whether a fiscal number exists, and Fiscalize stays enabled only without one.
    /// </summary>
    private async Task LoadDocumentAsync(int number)
    {
        _loading = true;
        try
        {
            var (header, lines) = await _service.LoadAsync(_type.ObjectType, CurrentObjectId, _type.TypeId, number);
            if (header == null) { await NewDocumentAsync(); txtNumber.Text = number.ToString(); return; }
            _isNewRecord = false;
            txtNumber.Text = header.Number.ToString();
            cmbPartnerType.SelectedItem = header.PartnerType;
            await ReloadPartnersAsync();
            cmbPartner.SelectedValue = header.PartnerId;
            dpDate.SelectedDate = header.Date;
            dpDocumentDate.SelectedDate = header.DocumentDate;
            dpReceiptDate.SelectedDate = header.ReceiptDate;
            txtPaymentTermDays.Text = header.PaymentTermDays.ToString();
            txtDescription.Text = header.Description;
            txtReference.Text = header.Reference;
            dpReferenceDate.SelectedDate = header.ReferenceDate;
            dpDueDateMirror.SelectedDate = header.ReferenceDate;
            // Type 102 stores evidence inside the note, so the note is split into body and
            // evidence for the two boxes.
            txtNote.Text = _type.TypeId == 102
                ? CreditNoteRules.NoteBody(header.Note)
                : header.Note;
            txtKoEvidence.Text = _type.TypeId == 102
                ? CreditNoteRules.Evidence(header.Note) : "";
            if (_type.TypeId == 112) LoadCompensationNote(header.Note);
            cmbVatTreatment.SelectedValue = string.IsNullOrWhiteSpace(header.VatInvoiceType) ? "R" : header.VatInvoiceType;
            chkPdv.IsChecked = header.Pdv;
            cmbPayment.SelectedValue = header.PaymentId;
            txtFiscalStatus.Text = string.IsNullOrWhiteSpace(header.FiscalStatus)
                ? (string.IsNullOrWhiteSpace(header.FiscalNumber) ? "NIJE FISKALIZIRAN" : "FISKALIZIRAN")
                : header.FiscalStatus;
            txtFiscalStatus.Foreground = string.IsNullOrWhiteSpace(header.FiscalNumber)
                ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.SeaGreen;
            txtFiscalNumber.Text = string.IsNullOrWhiteSpace(header.FiscalNumber)
                ? "BF: —" : $"BF: {header.FiscalNumber}" +
                  (header.FiscalDate.HasValue ? $" • {header.FiscalDate:dd.MM.yyyy HH:mm}" : "");
            txtFiscalOriginal.Text = header.OriginalFiscalNumber;
            btnFiscalize.IsEnabled = string.IsNullOrWhiteSpace(header.FiscalNumber);
            txtPosted.Text = header.Posted ? $"Knjiženo • nalog {header.JournalNumber}" : "Nije knjiženo";
            txtPosted.Foreground = header.Posted ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.DarkOrange;
            Lines.Clear();
            foreach (var line in lines)
            {
                // Each loaded line takes the header's Pdv flag, so line VAT display matches the
                // checkbox set just above.
                line.PdvIncluded = header.Pdv;
                Lines.Add(line);
            }
            // The grid always keeps at least one editable row.
            if (Lines.Count == 0) AddEmptyLine();
            statusText.Text = $"Otvoren dokument {_type.Name} broj {header.Number}.";
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Copies a draft into the form without touching the number or _isNewRecord, so it is saved as
    /// the new document NewDocumentAsync prepared. It fills missing dates: a default DocumentDate
    /// takes Date and a default ReceiptDate takes today. It does not raise _loading itself.
    /// </summary>
    private async Task ApplyDraftAsync(FinancialDocumentHeader header, IReadOnlyList<FinancialDocumentLine> lines)
    {
        cmbPartnerType.SelectedItem = header.PartnerType;
        await ReloadPartnersAsync();
        cmbPartner.SelectedValue = header.PartnerId;
        dpDate.SelectedDate = header.Date;
        dpDocumentDate.SelectedDate = header.DocumentDate == default ? header.Date : header.DocumentDate;
        dpReceiptDate.SelectedDate = header.ReceiptDate == default ? DateTime.Today : header.ReceiptDate;
        txtPaymentTermDays.Text = Math.Max(0, header.PaymentTermDays).ToString();
        txtDescription.Text = header.Description;
        txtReference.Text = header.Reference;
        dpReferenceDate.SelectedDate = header.ReferenceDate;
        dpDueDateMirror.SelectedDate = header.ReferenceDate;
        txtNote.Text = _type.TypeId == 102
            ? CreditNoteRules.NoteBody(header.Note)
            : header.Note;
        txtKoEvidence.Text = _type.TypeId == 102
            ? CreditNoteRules.Evidence(header.Note) : "";
        if (_type.TypeId == 112) LoadCompensationNote(header.Note);
        cmbVatTreatment.SelectedValue = string.IsNullOrWhiteSpace(header.VatInvoiceType) ? "R" : header.VatInvoiceType;
        chkPdv.IsChecked = header.Pdv;
        // The payment is changed only for a PaymentId of 0 or more; otherwise the payment from
        // NewDocumentAsync stays.
        if (header.PaymentId >= 0) cmbPayment.SelectedValue = header.PaymentId;
        Lines.Clear();
        foreach (var line in lines)
        {
            line.PdvIncluded = header.Pdv;
            Lines.Add(line);
        }
        if (Lines.Count == 0) AddEmptyLine();
        // Type 49 drafts get a message about the linked import cost; other drafts get the AI draft
        // message.
        statusText.Text = _type.TypeId == 49
            ? "Trošak uvoza je povezan preko Poziva / broja veze. Provjerite dobavljača, konto, osnovicu i PDV pa kliknite SNIMI ili KNJIŽI."
            : "AI je pripremio ulazni račun. Provjerite sve podatke i kliknite Snimi; knjiženje u GK/KUF ide postojećim postupkom.";
    }

    /// <summary>
    /// Splits a compensation note into its fields through CompensationRules.Read and shows the
    /// remaining body in txtNote. The form becomes Prijedlog unless the stored form is Izjava or
    /// Sporazum, and the verified box is checked only for exactly DA. BuildHeader composes the same
    /// parts back.
    /// </summary>
    private void LoadCompensationNote(string? note)
    {
        cmbCompensationForm.SelectedValue = CompensationRules.Read(note, "Oblik") is
            "Izjava" or "Sporazum"
            ? CompensationRules.Read(note, "Oblik") : "Prijedlog";
        txtCompReceivables.Text = CompensationRules.Read(note, "Potraživanja");
        txtCompPayables.Text = CompensationRules.Read(note, "Obaveze");
        txtCompEvidence.Text = CompensationRules.Read(note, "Dokaz");
        chkCompVerified.IsChecked = CompensationRules.Read(note, "Provjera") == "DA";
        txtNote.Text = CompensationRules.Body(note);
    }

    /// <summary>
    /// Builds a header from the form without saving. The number must be positive. Dates fall back
    /// to the main date and then today, term days that are unparsable or negative become 0, and a
    /// missing payment gives id 0. The note is composed with CompensationRules for 112,
    /// CreditNoteRules for 102 and trimmed for other types.
    /// </summary>
    private FinancialDocumentHeader BuildHeader()
    {
        if (!int.TryParse(txtNumber.Text, out int number) || number <= 0)
            throw new InvalidOperationException("Broj dokumenta nije ispravan.");
        int paymentId = cmbPayment.SelectedValue is int p ? p : 0;
        var header = new FinancialDocumentHeader
        {
            ObjectType = _type.ObjectType,
            ObjectId = CurrentObjectId,
            TypeId = _type.TypeId,
            Number = number,
            PartnerType = cmbPartnerType.SelectedItem?.ToString() ?? (_type.IsCashDesk ? "U" : "K"),
            PartnerId = ResolvePartnerId(),
            Date = dpDate.SelectedDate ?? DateTime.Today,
            DocumentDate = dpDocumentDate.SelectedDate ?? dpDate.SelectedDate ?? DateTime.Today,
            ReceiptDate = dpReceiptDate.SelectedDate ?? dpDate.SelectedDate ?? DateTime.Today,
            PaymentTermDays = int.TryParse(txtPaymentTermDays.Text, out var days)
                ? Math.Max(0, days) : 0,
            Description = txtDescription.Text.Trim(),
            Reference = txtReference.Text.Trim(),
            ReferenceDate = dpReferenceDate.SelectedDate ?? DateTime.Today,
            Note = _type.TypeId == 112
                ? CompensationRules.Compose(txtNote.Text,
                    cmbCompensationForm.SelectedValue?.ToString() ?? "Prijedlog",
                    txtCompReceivables.Text, txtCompPayables.Text, txtCompEvidence.Text,
                    chkCompVerified.IsChecked == true)
                : _type.TypeId == 102
                ? CreditNoteRules.ComposeNote(txtNote.Text, txtKoEvidence.Text) : txtNote.Text.Trim(),
            Pdv = chkPdv.IsChecked == true,
            VatInvoiceType = cmbVatTreatment.SelectedValue?.ToString() ?? "",
            OriginalFiscalNumber = txtFiscalOriginal.Text.Trim(),
            PaymentId = paymentId
        };
        return header;
    }

    private void DocumentDate_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        RecalculateDueDate();
    }

    private void PaymentTermDays_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        RecalculateDueDate();
    }

    /// <summary>
    /// Copies the reference date into the mirror picker; the equality check stops the two pickers
    /// from setting each other back and forth. Types 102 and 112 use the reference date for an
    /// original or agreement date, so it is not mirrored.
    /// </summary>
    private void DueDate_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_type.TypeId is 102 or 112) return;
        if (dpDueDateMirror != null && dpDueDateMirror.SelectedDate != dpReferenceDate.SelectedDate)
            dpDueDateMirror.SelectedDate = dpReferenceDate.SelectedDate;
    }

    /// <summary>
    /// Copies a date picked in the mirror back into the reference date, under the same type
    /// exclusion and the _loading guard.
    /// </summary>
    private void DueDateMirror_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_type.TypeId is 102 or 112 || _loading ||
            dpDueDateMirror?.SelectedDate is not { } dueDate) return;
        if (dpReferenceDate.SelectedDate != dueDate)
            dpReferenceDate.SelectedDate = dueDate;
    }

    /// <summary>
    /// Due date is document date plus term days, for example 1 March plus 30 gives 31 March. No
    /// document date, unparsable text or negative days leave both pickers unchanged, and types 102
    /// and 112 are skipped.
    /// </summary>
    private void RecalculateDueDate()
    {
        if (_type.TypeId is 102 or 112 || dpDocumentDate.SelectedDate is not DateTime documentDate) return;
        if (!int.TryParse(txtPaymentTermDays.Text, out int days) || days < 0) return;
        dpReferenceDate.SelectedDate = documentDate.Date.AddDays(days);
        dpDueDateMirror.SelectedDate = dpReferenceDate.SelectedDate;
    }

    /// <summary>
    /// New lines get TipKom F for types 41 and 49 and K otherwise. Odbit starts at 100 only when
    /// the type shows PDV deduction and PDV is checked.
    /// </summary>
    private void AddEmptyLine()
    {
        bool outsideVat = !_type.IsCashDesk && _type.TypeId is 41 or 49;
        var line = new FinancialDocumentLine
        {
            Rbr = Lines.Count + 1,
            TipKom = outsideVat ? "F" : "K",
            SifKom = 0,
            PdvIncluded = chkPdv.IsChecked == true,
            Odbit = _type.ShowPdvDeduction && chkPdv.IsChecked == true ? 100 : 0
        };
        Lines.Add(line);
        // Selection is deferred to background priority so the grid has created the new row before
        // it is selected and scrolled to.
        Dispatcher.BeginInvoke(() => { dgLines.SelectedItem = line; dgLines.ScrollIntoView(line); },
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RefreshLineNumbersAndTotal()
    {
        int rbr = 1;
        foreach (FinancialDocumentLine line in Lines) line.Rbr = rbr++;
        double total = Lines.Sum(x => x.DisplayIznos);
        double vat = Lines.Sum(x => x.DisplayFullVat);
        double baseAmount = Lines.Sum(x => x.DisplayBaseAmount);
        var culture = FinansWpf.Services.PdvTroskaObracun.Kultura;
        txtTotalBase.Text = $"{baseAmount.ToString("N2", culture)} KM";
        txtTotalVat.Text = $"{vat.ToString("N2", culture)} KM";
        txtTotal.Text = $"{total.ToString("N2", culture)} KM";
    }

    /// <summary>
    /// Replaces the amount column bindings with N2 formatting in PdvTroskaObracun.Kultura. Editable
    /// columns go through FinancialAmountConverter and update on LostFocus, so a typed value
    /// reaches the line when the cell loses focus; the VAT result columns are display only.
    /// CommitDocumentLines and the Enter handler treat a failed commit as an invalid amount.
    /// </summary>
    private void ConfigureDecimalAmounts()
    {
        Binding Amount(string property, bool editable)
        {
            var binding = new Binding(property)
            {
                StringFormat = "N2",
                ConverterCulture = FinansWpf.Services.PdvTroskaObracun.Kultura,
                Converter = editable ? FinancialAmountConverter.Instance : null,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            };
            return binding;
        }

        colDocumentAmount.Binding = Amount("DisplayIznos", true);
        colOsnovica.Binding = Amount("DisplayBaseAmount", true);
        colNeop.Binding = Amount("Neop", true);
        colOdbit.Binding = Amount("Odbit", true);
        colPdvUkupni.Binding = Amount("DisplayFullVat", false);
        colPdvOdbitni.Binding = Amount("DeductibleVat", false);
        colPdvNeodbitni.Binding = Amount("NonDeductibleVat", false);
    }

    /// <summary>
    /// Only Iznos, Odbit and Neop changes normalize the line's VAT input; any property change
    /// refreshes numbers and totals.
    /// </summary>
    private void Line_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is FinancialDocumentLine line &&
            e.PropertyName is nameof(FinancialDocumentLine.Iznos) or
                nameof(FinancialDocumentLine.Odbit) or nameof(FinancialDocumentLine.Neop))
            line.NormalizeInputForVat();
        RefreshLineNumbersAndTotal();
    }

    /// <summary>
    /// Pushes the PDV choice to every line. Unchecking sets Odbit to 0; checking on types 41 or 49
    /// gives Odbit 100 only to blank lines with no Opis and an Iznos of about zero. ApplyTypeUi
    /// then reruns because column visibility depends on the box.
    /// </summary>
    private void Pdv_CheckedChanged(object sender, RoutedEventArgs e)
    {
        bool included = chkPdv.IsChecked == true;
        foreach (var line in Lines)
        {
            line.PdvIncluded = included;
            if (!included) line.Odbit = 0;
            else if (_type.TypeId is 41 or 49 && Math.Abs(line.Iznos) < 0.000001 &&
                     string.IsNullOrWhiteSpace(line.Opis)) line.Odbit = 100;
            line.NormalizeInputForVat();
        }
        RefreshLineNumbersAndTotal();
        ApplyTypeUi();
    }

    private void VatTreatment_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        string treatment = cmbVatTreatment.SelectedValue?.ToString() ?? "R";
        if (treatment is "I" or "O")
        {
            chkPdv.IsChecked = false;
            chkPdv.IsEnabled = false;
        }
        else
        {
            chkPdv.IsEnabled = true;
            if (CompanyIsVatPayer) chkPdv.IsChecked = true;
        }
        foreach (var line in Lines) line.PdvIncluded = chkPdv.IsChecked == true;
        RefreshLineNumbersAndTotal();
    }

    /// <summary>
    /// Shows the selected line's Odbit in the percent box, for example 60.5 as "60.5" and 100 as
    /// "100".
    /// </summary>
    private void Lines_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (dgLines.SelectedItem is FinancialDocumentLine line)
            txtDeductionPercent.Text = line.Odbit.ToString("0.##");
    }

    /// <summary>
    /// Returns the selected line, the last line, or a newly added line, and allows the deduction
    /// only for types 41 and 49.
    /// </summary>
    private FinancialDocumentLine RequireSelectedExpenseLine()
    {
        var line = CurrentOrNewLine();
        if (_type.TypeId is not (41 or 49))
            throw new InvalidOperationException("Odbitak PDV-a je namijenjen ulaznom računu/trošku.");
        return line;
    }

    private void SetDeduction(decimal percent)
    {
        var line = RequireSelectedExpenseLine();
        if (percent < 0m || percent > 100m)
            throw new InvalidOperationException("Procenat odbitka mora biti između 0 i 100.");
        line.Odbit = (double)percent;
        txtDeductionPercent.Text = percent.ToString("0.##");
        statusText.Text = $"Odbitak PDV-a za stavku {line.Rbr}: {percent:0.##}% • odbitni {line.DeductibleVat:N2} KM • neodbitni {line.NonDeductibleVat:N2} KM";
    }

    private void Deduction100_Click(object sender, RoutedEventArgs e)
    {
        try { SetDeduction(100m); }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private void Deduction0_Click(object sender, RoutedEventArgs e)
    {
        try { SetDeduction(0m); }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    /// <summary>
    /// The typed percent is parsed with DecimalInput before the same range check in SetDeduction;
    /// text that does not parse shows a hint with 60 as an example.
    /// </summary>
    private void ApplyDeduction_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!DecimalInput.TryParse(txtDeductionPercent.Text, out var percent))
                throw new InvalidOperationException("Unesite procenat odbitka, npr. 60.");
            SetDeduction(percent);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Odbitak PDV-a", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Changing the cash desk reloads its list and starts a new document; ignored outside cash-desk
    /// mode and during loads.
    /// </summary>
    private async void Object_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || !_type.IsCashDesk || cmbObject.SelectedValue is not int) return;
        try
        {
            await LoadDocumentsAsync();
            await NewDocumentAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Acts only on a real change of TypeId. _type changes and the layout is applied before the
    /// list and new document load for the new type.
    /// </summary>
    private async void DocumentType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading ||
            cmbDocumentType.SelectedItem is not FinancialDocumentType type ||
            type.TypeId == _type.TypeId) return;
        _type = type;
        ApplyTypeUi();
        try
        {
            await LoadDocumentsAsync();
            await NewDocumentAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// A selected positive value wins. Otherwise the typed text is compared case-insensitively with
    /// each partner's Code, Id, Name and Display, and the first match's Id is returned; typing
    /// "123" matches the partner with Id 123. No text or no match gives 0.
    /// </summary>
    private int ResolvePartnerId()
    {
        if (cmbPartner.SelectedValue is int id && id > 0) return id;
        string query = (cmbPartner.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(query)) return 0;
        return _allPartners.FirstOrDefault(x =>
            string.Equals(x.Code, query, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Id.ToString(), query, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Name, query, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Display, query, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
    }

    /// <summary>
    /// Requires a selected company database. FinansModuleSession.Use runs before the connection is
    /// built for the repository.
    /// </summary>
    private FinansWpf.Data.FinansRepository PartnerRepository()
    {
        if (AppSession.Firma is null)
            throw new InvalidOperationException("Odaberite poslovnu bazu.");
        FinansModuleSession.Use();
        var cn = DbConnectionFactory.Build(AppSession.Config, AppSession.Firma.Baza);
        return new FinansWpf.Data.FinansRepository(cn);
    }

    /// <summary>
    /// The previous _loading value is restored, so the partner type change does not trigger a
    /// second reload from PartnerType_Changed.
    /// </summary>
    private async Task SelectPartnerAsync(FinansWpf.Models.Komitent partner)
    {
        bool old = _loading; _loading = true;
        try
        {
            cmbPartnerType.SelectedItem = partner.Tip;
            await ReloadPartnersAsync();
            cmbPartner.SelectedValue = partner.Sifra;
            RefreshPartnerDetails();
        }
        finally { _loading = old; }
    }

    /// <summary>
    /// Opens the partner search for the current partner type and selects the chosen partner;
    /// ignored while a partner dialog is open or data is loading.
    /// </summary>
    private async void FindPartner_Click(object sender, RoutedEventArgs e)
    {
        if (_partnerDialogOpen || _loading) return;
        _partnerDialogOpen = true;
        try
        {
            var dlg = new FinansWpf.Views.DlgTraziKomitenta(
                PartnerRepository(), cmbPartnerType.SelectedItem?.ToString() ?? "K")
            { Owner = this };
            if (dlg.ShowDialog() == true && dlg.OdabraniKomitent is { } partner)
                await SelectPartnerAsync(partner);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Pretraga komitenta"); }
        finally { _partnerDialogOpen = false; }
    }

    /// <summary>
    /// A new partner gets the next code for the current type before the edit dialog opens. Only a
    /// confirmed dialog saves it with SnimiKomitentaAsync and selects it.
    /// </summary>
    private async void AddPartner_Click(object sender, RoutedEventArgs e)
    {
        if (_partnerDialogOpen || _loading) return;
        _partnerDialogOpen = true;
        try
        {
            var repo = PartnerRepository();
            string type = cmbPartnerType.SelectedItem?.ToString() ?? "K";
            var partner = new FinansWpf.Models.Komitent { Tip = type, Sifra = await repo.DajNovuSifruKomitentaAsync(type) };
            var dlg = new FinansWpf.Views.DlgKomitentEdit(repo, partner, true) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            await repo.SnimiKomitentaAsync(partner, true);
            await SelectPartnerAsync(partner);
            statusText.Text = $"Dodan i odabran komitent: {partner.Sifra} — {partner.Naziv}";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Dodavanje komitenta"); }
        finally { _partnerDialogOpen = false; }
    }

    /// <summary>
    /// F4 in the partner field opens the search dialog and marks the key handled.
    /// </summary>
    private void PartnerLookup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F4) { e.Handled = true; FindPartner_Click(sender, e); }
    }

    /// <summary>
    /// Restores the full list when the drop-down opens over a filtered subset left by typing.
    /// </summary>
    private void Partner_DropDownOpened(object? sender, EventArgs e)
    {
        if (_allPartners.Count > 0 && cmbPartner.ItemsSource != _allPartners)
            cmbPartner.ItemsSource = _allPartners;
    }

    /// <summary>
    /// Filters the full partner list by the typed text over Id, Code, Name, Display and Extra,
    /// keeping at most 100 matches. Navigation and F4 keys are ignored so arrow keys move through
    /// the current list. Empty text restores the full list.
    /// </summary>
    private void PartnerSearch_KeyUp(object sender, KeyEventArgs e)
    {
        if (_filteringPartners || e.Key is Key.Tab or Key.Escape or Key.Up or Key.Down or Key.F4) return;
        string query = (cmbPartner.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(query)) { cmbPartner.ItemsSource = _allPartners; return; }
        var filtered = _allPartners.Where(x =>
            x.Id.ToString().Contains(query, StringComparison.OrdinalIgnoreCase) ||
            x.Code.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            x.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            x.Display.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            x.Extra.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(100).ToList();
        // Changing ItemsSource and Text resets the editable text box, so its caret is saved and
        // then restored within the query length.
        var editor = cmbPartner.Template?.FindName("PART_EditableTextBox", cmbPartner) as TextBox;
        int caret = editor?.CaretIndex ?? query.Length;
        _filteringPartners = true;
        try
        {
            cmbPartner.ItemsSource = filtered;
            cmbPartner.SelectedIndex = -1;
            cmbPartner.Text = query;
            if (editor != null) { editor.Text = query; editor.CaretIndex = Math.Min(caret, query.Length); }
            cmbPartner.IsDropDownOpen = filtered.Count > 0;
            // Enter picks the first match and closes the drop-down.
            if (e.Key == Key.Enter && filtered.Count > 0)
            {
                cmbPartner.SelectedItem = filtered[0]; cmbPartner.IsDropDownOpen = false;
            }
        }
        finally
        {
            _filteringPartners = false;
            RefreshPartnerDetails();
        }
    }

    private void Partner_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_filteringPartners) RefreshPartnerDetails();
    }

    /// <summary>
    /// Both controls are checked for null so a call during window construction, before they are
    /// assigned, does nothing.
    /// </summary>
    private void RefreshPartnerDetails()
    {
        if (txtPartnerDetails is null || cmbPartner is null) return;
        txtPartnerDetails.Text =
            (cmbPartner.SelectedItem as LookupItem)?.PartnerDetails?.Summary
            ?? "Odaberite komitenta za prikaz JIB/ID broja, PDV broja i adrese.";
    }

    private async void PartnerType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        await ReloadPartnersAsync();
    }

    /// <summary>
    /// Selecting a row in the list loads that document; ignored while loading so programmatic list
    /// changes do not reload.
    /// </summary>
    private async void Documents_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || dgDocuments.SelectedItem is not FinancialDocumentHeader header) return;
        try { await LoadDocumentAsync(header.Number); }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        try { await NewDocumentAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    /// <summary>
    /// Commits pending grid edits, keeps only lines with an Opis or a non-zero Iznos, and validates
    /// them before saving. Types 41 and 49 need Odbit 0 to 100, Neop from 0 up to Iznos and a Konto
    /// on each line. Compensation rules run for every type, credit note rules for 102, and the
    /// listed types need a partner. A successful save marks the record as no longer new.
    /// </summary>
    private async Task<FinancialDocumentHeader> SaveCurrentDocumentAsync()
    {
        CommitDocumentLines();
        var lines = Lines.Where(x => !string.IsNullOrWhiteSpace(x.Opis) || Math.Abs(x.Iznos) > 0.00001).ToList();
        if (_type.TypeId is 41 or 49)
            foreach (var line in lines)
            {
                if (line.Odbit < 0 || line.Odbit > 100)
                    throw new InvalidOperationException($"Stavka {line.Rbr}: procenat odbitka PDV-a mora biti 0-100%.");
                // Example: Iznos 100 with Neop 120 or with Neop -5 is rejected, while Neop 100
                // passes.
                if (line.Neop < 0 || line.Neop > line.Iznos)
                    throw new InvalidOperationException($"Stavka {line.Rbr}: neoporezivi dio ne može biti negativan niti veći od ukupnog iznosa.");
                if (string.IsNullOrWhiteSpace(line.Konto))
                    throw new InvalidOperationException($"Stavka {line.Rbr}: odaberite konto troška.");
                line.TipKom = "F";
                if (line.SifKom < 0) line.SifKom = 0;
            }
        var header = BuildHeader();
        CompensationRules.Validate(header, lines, false);
        if (_type.TypeId == 102)
        {
            // Type 102 uses the stored company status directly, so an unknown status blocks saving
            // instead of using the settings fallback.
            if (_companyVatPayer == null)
                throw new InvalidOperationException("Postavite PDV status izdavaoca u Podesenjima firme (Robno: zalihe i PDV).");
            if (_companyVatPayer != true && header.Pdv)
                throw new InvalidOperationException("Firma nije PDV obveznik; KO ne može sadržavati PDV.");
            CreditNoteRules.Validate(header, lines, false);
        }
        if (!_type.IsCashDesk && _type.TypeId is 3 or 21 or 22 or 41 or 49 or 71 or 72 or 102 or 104 &&
            header.PartnerId <= 0)
            throw new InvalidOperationException("Odaberite komitenta. Možete ga tražiti po šifri ili nazivu.");
        foreach (var line in lines)
            line.PdvIncluded = chkPdv.IsChecked == true;
        // The type's Multiplier goes with the lines to the service, and _isNewRecord decides
        // between new and existing.
        await _service.SaveAsync(header, lines, _type.Multiplier, _isNewRecord);
        _isNewRecord = false;
        txtNumber.Text = header.Number.ToString();
        return header;
    }

    /// <summary>
    /// After saving, the document and list are reloaded from the service so the form shows the
    /// stored state.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var header = await SaveCurrentDocumentAsync();
            await LoadDocumentAsync(header.Number);
            await LoadDocumentsAsync();
            statusText.Text = $"Dokument {header.Number} je snimljen • nije knjižen.";
            MessageBox.Show($"Dokument broj {header.Number} je snimljen.\n\nNije knjižen u GK/KUF/KIF. Za knjiženje kliknite KNJIŽI.", "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Greška pri snimanju", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Only the parsed number is checked here; the user must confirm before the delete, then
        // the list reloads and a new document starts.
        if (!int.TryParse(txtNumber.Text, out int number)) return;
        if (MessageBox.Show($"Obrisati {_type.Name} broj {number}?", "Brisanje", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await _service.DeleteAsync(_type.ObjectType, CurrentObjectId, _type.TypeId, number);
            await LoadDocumentsAsync();
            await NewDocumentAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Falls back to the last line, and adds an empty line when the grid has none, so callers
    /// always get a row.
    /// </summary>
    private FinancialDocumentLine CurrentOrNewLine()
    {
        if (dgLines.SelectedItem is FinancialDocumentLine line) return line;
        var last = Lines.LastOrDefault();
        if (last == null) { AddEmptyLine(); last = Lines.Last(); }
        return last;
    }

    /// <summary>
    /// Fills the current line's Opis and Konto from a chosen expense type; types 41 and 49 also get
    /// TipKom F and SifKom 0.
    /// </summary>
    private void ChooseExpense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new ExpenseTypeWindow(true) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.SelectedExpense is not { } selected) return;
            var line = CurrentOrNewLine();
            line.Opis = selected.Naziv;
            line.Konto = selected.Konto.Trim();
            if (_type.TypeId is 41 or 49)
            {
                line.TipKom = "F";
                line.SifKom = 0;
            }
            dgLines.SelectedItem = line;
            dgLines.ScrollIntoView(line);
            statusText.Text =
                $"Odabran trošak: {selected.Naziv} • konto {selected.Konto.Trim()}. Konto možete promijeniti preko 'Traži konto'.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Trošak", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// The second account is chosen when the grid's current column is the Konto 2 column.
    /// </summary>
    private void SearchAccount_Click(object sender, RoutedEventArgs e)
    {
        bool secondAccount = Equals(dgLines.CurrentColumn, colKontoNeo);
        var line = CurrentOrNewLine();
        OpenAccountLookup(line, secondAccount);
    }

    /// <summary>
    /// Opens the account search seeded with the line's current account. Choosing a main account
    /// also fills a blank Opis with the account description; types 41 and 49 force TipKom F and
    /// clamp a negative SifKom. The guard flag is cleared in finally, including on cancel.
    /// </summary>
    private void OpenAccountLookup(FinancialDocumentLine line, bool secondAccount)
    {
        if (_accountLookupOpening) return;
        try
        {
            _accountLookupOpening = true;

            var dlg = new AccountSearchWindow(secondAccount ? line.KontoNeo : line.Konto) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.SelectedAccount == null) return;
            if (secondAccount) line.KontoNeo = dlg.SelectedAccount.Konto.Trim();
            else
            {
                line.Konto = dlg.SelectedAccount.Konto.Trim();
                if (string.IsNullOrWhiteSpace(line.Opis)) line.Opis = dlg.SelectedAccount.Opis;
            }
            if (_type.TypeId is 41 or 49)
            {
                line.TipKom = "F";
                if (line.SifKom < 0) line.SifKom = 0;
            }
            dgLines.SelectedItem = line;
            dgLines.ScrollIntoView(line);
            statusText.Text = secondAccount
                ? "Odabrano Konto 2 " + dlg.SelectedAccount.Konto.Trim() + " - " + dlg.SelectedAccount.Opis
                : "Odabrano konto " + dlg.SelectedAccount.Konto.Trim() + " - " + dlg.SelectedAccount.Opis;
        }
        finally
        {
            _accountLookupOpening = false;
        }
    }

    private bool IsAccountColumn(DataGridColumn? column) => column == colKonto || column == colKontoNeo;

    /// <summary>
    /// Commits the current cell and then the row; either commit failing stops save or print with
    /// the invalid amount message.
    /// </summary>
    private void CommitDocumentLines()
    {
        bool cellCommitted = dgLines.CommitEdit(DataGridEditingUnit.Cell, true);
        bool rowCommitted = dgLines.CommitEdit(DataGridEditingUnit.Row, true);
        if (!cellCommitted || !rowCommitted)
            throw new InvalidOperationException(InvalidAmountMessage);
    }

    /// <summary>
    /// Account cells are never edited in place: the edit is cancelled and the lookup dialog opens
    /// instead.
    /// </summary>
    private void Lines_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (IsAccountColumn(e.Column) && e.Row.Item is FinancialDocumentLine line)
        {
            e.Cancel = true;
            OpenAccountLookup(line, Equals(e.Column, colKontoNeo));
        }
    }

    private void Lines_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (dgLines.SelectedItem is not FinancialDocumentLine line ||
            !IsAccountColumn(dgLines.CurrentColumn)) return;
        e.Handled = true;
        OpenAccountLookup(line, Equals(dgLines.CurrentColumn, colKontoNeo));
    }

    /// <summary>
    /// F4 on an account column opens the lookup. Enter commits the current cell, moves focus to the
    /// next element and then, at input priority, opens the lookup if focus landed on an account
    /// column. Tab gets the same deferred check. The deferral lets the grid update its current
    /// column first.
    /// </summary>
    private void Lines_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F4 &&
            dgLines.SelectedItem is FinancialDocumentLine line &&
            IsAccountColumn(dgLines.CurrentColumn))
        {
            e.Handled = true;
            OpenAccountLookup(line, Equals(dgLines.CurrentColumn, colKontoNeo));
            return;
        }

        if (e.Key == Key.Enter)
        {
            if (dgLines.SelectedItem is FinancialDocumentLine selected &&
                IsAccountColumn(dgLines.CurrentColumn))
            {
                e.Handled = true;
                OpenAccountLookup(selected, Equals(dgLines.CurrentColumn, colKontoNeo));
                return;
            }
            // A failed commit keeps focus in the cell and shows the invalid amount message in the
            // status bar instead of a dialog.
            e.Handled = true;
            if (!dgLines.CommitEdit(DataGridEditingUnit.Cell, true))
            {
                statusText.Text = InvalidAmountMessage;
                return;
            }
            (Keyboard.FocusedElement as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            Dispatcher.BeginInvoke(() =>
            {
                if (dgLines.SelectedItem is FinancialDocumentLine current && IsAccountColumn(dgLines.CurrentColumn))
                    OpenAccountLookup(current, Equals(dgLines.CurrentColumn, colKontoNeo));
            }, System.Windows.Threading.DispatcherPriority.Input);
            return;
        }

        if (e.Key == Key.Tab)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (dgLines.SelectedItem is FinancialDocumentLine current && IsAccountColumn(dgLines.CurrentColumn))
                    OpenAccountLookup(current, Equals(dgLines.CurrentColumn, colKontoNeo));
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Opens the expense catalog with false; its result is not read here.
    /// </summary>
    private void ExpenseCatalog_Click(object sender, RoutedEventArgs e)
    {
        new ExpenseTypeWindow(false) { Owner = this }.ShowDialog();
    }
    private void AddLine_Click(object sender, RoutedEventArgs e) => AddEmptyLine();

    /// <summary>
    /// Removes the selected line and adds an empty one if the grid would otherwise be empty.
    /// </summary>
    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (dgLines.SelectedItem is FinancialDocumentLine line) Lines.Remove(line);
        if (Lines.Count == 0) AddEmptyLine();
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the line, so totals are refreshed later
    /// at background priority.
    /// </summary>
    private void Lines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(RefreshLineNumbersAndTotal,
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Moves to the nearest lower number in the full list; with numbers 3, 5 and 9 and the form on
    /// 9, it loads 5.
    /// </summary>
    private async void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(txtNumber.Text, out int number)) return;
        var prev = _documents.Where(x => x.Number < number).OrderByDescending(x => x.Number).FirstOrDefault();
        if (prev != null) await LoadDocumentAsync(prev.Number);
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(txtNumber.Text, out int number)) return;
        var next = _documents.Where(x => x.Number > number).OrderBy(x => x.Number).FirstOrDefault();
        if (next != null) await LoadDocumentAsync(next.Number);
    }

    /// <summary>
    /// Loads the typed document when the number changed since focus; load errors are ignored here.
    /// </summary>
    private async void Number_LostFocus(object sender, RoutedEventArgs e)
    {
        if (txtNumber.Text == _numberOnFocus) return;
        if (int.TryParse(txtNumber.Text, out int number) && number > 0)
        {
            try { await LoadDocumentAsync(number); } catch { }
        }
    }

    /// <summary>
    /// Previews the posting of the saved document; the preview window is opened with false and its
    /// result is not used.
    /// </summary>
    private async void PostingPreview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!int.TryParse(txtNumber.Text, out int number) || number <= 0)
                throw new InvalidOperationException("Dokument prvo morate snimiti.");
            var preview = await _postingService.PreviewAsync(_type.ObjectType, CurrentObjectId, _type.TypeId, number);
            new PostingPreviewWindow(preview, false) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Pregled knjiženja", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Refuses documents already posted, saves the form, previews the posting and posts only when
    /// the preview window returns true. Cancelling leaves the document saved but unposted. The
    /// success message names the journal number and, when the preview has one, the VAT book
    /// written.
    /// </summary>
    private async void Post_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!int.TryParse(txtNumber.Text, out int number) || number <= 0)
                throw new InvalidOperationException("Broj dokumenta nije ispravan.");
            var (existing, _) = await _service.LoadAsync(
                _type.ObjectType, CurrentObjectId, _type.TypeId, number);
            if (existing?.Posted == true)
            {
                MessageBox.Show(
                    $"Dokument je već knjižen. Nalog: {existing.JournalNumber}.",
                    "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Posting uses the saved state, so the form is saved first and the number taken from
            // the saved header.
            var saved = await SaveCurrentDocumentAsync();
            number = saved.Number;

            var preview = await _postingService.PreviewAsync(
                _type.ObjectType, CurrentObjectId, _type.TypeId, number);
            var confirm = new PostingPreviewWindow(preview, true) { Owner = this };
            if (confirm.ShowDialog() != true)
            {
                await LoadDocumentAsync(number);
                await LoadDocumentsAsync();
                statusText.Text =
                    $"Dokument {number} je snimljen, ali knjiženje je otkazano.";
                return;
            }

            int brNal = await _postingService.PostAsync(
                _type.ObjectType, CurrentObjectId, _type.TypeId, number);
            await LoadDocumentAsync(number);
            await LoadDocumentsAsync();
            statusText.Text = $"Dokument je snimljen i knjižen. Nalog {brNal}.";
            MessageBox.Show($"Knjiženje uspješno.\n\nNalog GK: {brNal}" +
                            (string.IsNullOrWhiteSpace(preview.VatBook)
                                ? ""
                                : "\nUpisano i u " + preview.VatBook + "."),
                "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Greška pri knjiženju", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A period counts as locked when either of the two VAT period states for that year and month
    /// is locked.
    /// </summary>
    private bool IsDocumentPeriodLocked(DateTime date)
    {
        var office = Services.VatPeriodStateService.Load(
            date.Year, date.Month, "*", -1);
        var company = Services.VatPeriodStateService.Load(
            date.Year, date.Month, "C", 0);
        return office.Locked || company.Locked;
    }

    /// <summary>
    /// Maps 21 to 22, 71 to 72 and 104 to 3; any other type has no storno type and returns null.
    /// </summary>
    private static FinancialDocumentType? StornoTypeFor(FinancialDocumentType source)
    {
        int? target = source.TypeId switch
        {
            21 => 22,
            71 => 72,
            104 => 3,
            _ => null
        };
        return target == null
            ? null
            : FinancialDocumentType.FinancialDocuments.FirstOrDefault(x => x.TypeId == target);
    }

    /// <summary>
    /// Prepares an unsaved storno copy of the source document in a new non-modal window. The
    /// header's Number stays 0, so that window's InitializeAsync takes the ApplyDraftAsync path and
    /// the copy gets its own next number.
    /// </summary>
    private async Task OpenPreparedStornoAsync(FinancialDocumentHeader sourceHeader,
        IReadOnlyList<FinancialDocumentLine> sourceLines)
    {
        var stornoType = StornoTypeFor(_type);
        if (stornoType == null)
        {
            MessageBox.Show($"Za {_type.Name} (TIPDOK {_type.TypeId}) nije definisan poseban legacy storno TIPDOK. Dokument neću automatski mijenjati.",
                "Zaključan period", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Example: source number 15 with no reference gives reference "ST-15"; the note names the
        // source as object type, object id, type and number, and the source's fiscal number
        // becomes the original fiscal number.
        var header = new FinancialDocumentHeader
        {
            ObjectType = stornoType.ObjectType,
            ObjectId = 0,
            TypeId = stornoType.TypeId,
            PartnerType = sourceHeader.PartnerType,
            PartnerId = sourceHeader.PartnerId,
            Date = DateTime.Today,
            Description = ("Storno: " + sourceHeader.Description).Trim(),
            Reference = "ST-" + (string.IsNullOrWhiteSpace(sourceHeader.Reference)
                ? sourceHeader.Number.ToString() : sourceHeader.Reference.Trim()),
            ReferenceDate = sourceHeader.Date,
            Note = $"Storno originalnog dokumenta {sourceHeader.ObjectType}{sourceHeader.ObjectId}/{sourceHeader.TypeId}-{sourceHeader.Number}",
            Pdv = sourceHeader.Pdv,
            VatInvoiceType = sourceHeader.VatInvoiceType,
            OriginalFiscalNumber = sourceHeader.FiscalNumber,
            PaymentId = sourceHeader.PaymentId
        };
        // Amounts and Neop are copied as absolute values, and every other line field is copied
        // unchanged.
        var lines = sourceLines.Select((x, i) => new FinancialDocumentLine
        {
            Rbr = i + 1, Opis = x.Opis, Iznos = Math.Abs(x.Iznos), Rata = x.Rata,
            Odbit = x.Odbit, Konto = x.Konto, KontoNeo = x.KontoNeo,
            Neop = Math.Abs(x.Neop), TipKom = x.TipKom, SifKom = x.SifKom,
            PdvIncluded = sourceHeader.Pdv
        }).ToList();
        var window = new FinancialDocumentWindow(stornoType, header, lines) { Owner = this };
        window.Show();
        statusText.Text = $"Period je zaključan — pripremljen je {stornoType.Name} (TIPDOK {stornoType.TypeId}).";
    }
    /// <summary>
    /// Picks one of four correction paths for the saved document. A valid fiscal number on a
    /// non-storno type runs a fiscal correction and opens the new working document. An unposted
    /// document needs no correction. A posted document that is fiscalized or in a locked VAT period
    /// gets a prepared storno. Otherwise the posting is removed so the document can be fixed and
    /// posted again.
    /// </summary>
    private async void CorrectPosting_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!int.TryParse(txtNumber.Text, out int number) || number <= 0)
                throw new InvalidOperationException("Odaberite postojeći dokument.");
            var (header, loadedLines) = await _service.LoadAsync(
                _type.ObjectType, CurrentObjectId, _type.TypeId, number);
            if (header == null) throw new InvalidOperationException("Dokument nije pronađen.");

            // Needs a fiscal number that passes ValidNumber; a non-empty number that fails it goes
            // to the fiscalized storno path further down.
            if (Shared.Fiscal.FiscalCorrection.ValidNumber(header.FiscalNumber) &&
                !FinancialFiscalizationService.IsStorno(_type.TypeId))
            {
                if (MessageBox.Show("Poslati fiskalni storno, sačuvati original i storno, pa otvoriti novi radni račun? Knjiženja se poništavaju samo ako je original knjižen.",
                        "Fiskalni storno i ispravka", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // The button stays disabled while the fiscal correction runs and is re-enabled in
                // finally.
                btnCorrectPosting.IsEnabled = false;
                try
                {
                    var refund = await _service.FiscalCorrectAsync(header);
                    await LoadDocumentsAsync();
                    await LoadDocumentAsync(refund.Number);
                    statusText.Text = $"Fiskalni storno potvrđen. Nova radna ispravka: {refund.TypeId}/{refund.Number}.";
                    return;
                }
                finally { btnCorrectPosting.IsEnabled = true; }
            }

            if (!header.Posted)
            {
                MessageBox.Show("Dokument nije knjižen. Možete ga odmah izmijeniti i ponovo kliknuti 'KNJIŽI'.", "Ispravka", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Any non-blank fiscal number counts as fiscalized here, and that reason takes
            // precedence in the message over a locked period.
            bool periodLocked = IsDocumentPeriodLocked(header.Date);
            bool fiscalized = !string.IsNullOrWhiteSpace(header.FiscalNumber);
            if (periodLocked || fiscalized)
            {
                string why = fiscalized
                    ? "Dokument je fiskaliziran"
                    : $"PDV period {header.Date:MM/yyyy} je zaključan";
                var storno = StornoTypeFor(_type);
                if (storno == null)
                {
                    MessageBox.Show(why + $". Za TIPDOK {_type.TypeId} nema automatski definisanog legacy storna.",
                        "Storno", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (MessageBox.Show(why + $".\n\nKreirati novi '{storno.Name}' (TIPDOK {storno.TypeId}) iz ovog dokumenta?",
                        "Storno dokument", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    await OpenPreparedStornoAsync(header, loadedLines);
                return;
            }

            var confirm = MessageBox.Show(
                $"Dokument {_type.Name} broj {number} je knjižen u GK nalog {header.JournalNumber}.\n\n" +
                "Period nije zaključan. Rasknjižiti samo ovo knjiženje iz GK i KUF/KIF, ostaviti dokument i stavke, pa omogućiti ispravku?",
                "Ispravi knjiženje", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // Unposting returns the old journal number for the status text; the document and its
            // lines are then reloaded.
            int oldJournal = await _postingService.UnpostAsync(
                _type.ObjectType, CurrentObjectId, _type.TypeId, number);
            await LoadDocumentAsync(number);
            await LoadDocumentsAsync();
            statusText.Text = $"Rasknjižen GK nalog {oldJournal}. Ispravite dokument i kliknite 'KNJIŽI'.";
            MessageBox.Show(
                $"Knjiženje je uklonjeno iz GK i pripadajuće KUF/KIF knjige.\n\nDokument broj {number} je ostao sa svim stavkama i sada ga možete ispraviti i ponovo knjižiti.",
                "Ispravka omogućena", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ispravi / storno", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the journal posted for this document; a missing header, a null journal number or one
    /// that is not positive shows a not-posted message.
    /// </summary>
    private async void OpenJournal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!int.TryParse(txtNumber.Text, out int number) || number <= 0) return;
            var (header, _) = await _service.LoadAsync(_type.ObjectType, CurrentObjectId, _type.TypeId, number);
            if (header?.JournalNumber is not int brNal || brNal <= 0)
            {
                MessageBox.Show("Dokument još nije knjižen u Glavnu knjigu.");
                return;
            }
            var preview = await _postingService.LoadJournalAsync(brNal);
            var window = new PostingPreviewWindow(preview, false) { Owner = this };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Glavna knjiga", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Prints the form or the saved document. A saved header replaces the one built from the form,
    /// but for non-outgoing types the lines still come from the grid. The selected payment must
    /// match the header's PaymentId. Saved outgoing documents get a preview built by
    /// InvoiceDeliveryService; everything else goes to PrintService.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CommitDocumentLines();
            var header = BuildHeader();
            bool printSaved = false;
            if (int.TryParse(txtNumber.Text, out int number) && number > 0)
            {
                var (savedHeader, _) = await _service.LoadAsync(
                    _type.ObjectType, CurrentObjectId, _type.TypeId, number);
                if (savedHeader != null)
                {
                    header = savedHeader;
                    printSaved = true;
                }
            }
            FinancialPartnerService.ValidateSelection(header);
            string partner = (cmbPartner.SelectedItem as LookupItem)?.Display ?? "";
            string cash = (cmbObject.SelectedItem as LookupItem) is { } o ? "Blagajna: " + o.Display : "";
            var payment = cmbPayment.SelectedItem as LookupItem;
            // A payment changed in the form but not saved no longer matches the saved header, so
            // printing stops here.
            if (payment == null || payment.Id != header.PaymentId)
                throw new InvalidOperationException(
                    "Način plaćanja je promijenjen. Prvo snimite račun pa pokrenite fiskalizaciju.");
            string paymentName = payment.Name;
            // Saved outgoing documents return after the preview window, so PrintService is not
            // used for them.
            if (printSaved && FinancialPartnerService.IsOutgoing(header))
            {
                new PrintPreviewWindow(await InvoiceDeliveryService.CreateDocumentAsync(
                    InvoiceDeliveryService.CurrentConnection(), header.ObjectType,
                    header.ObjectId, header.TypeId, header.Number),
                    $"{_type.Name} {header.Number}") { Owner = this }.ShowDialog();
                return;
            }
            PrintService.PrintDocument(this, _type.Name, header,
                Lines.Where(x => !string.IsNullOrWhiteSpace(x.Opis) ||
                                 Math.Abs(x.Iznos) > 0.00001).ToList(),
                partner, cash, paymentName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Štampa", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void FiscalSettings_Click(object sender, RoutedEventArgs e)
    {
        new FiscalSettingsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Fiscalizes the saved copy, not the form. Storno types take the original fiscal number from
    /// the text box and require it. The selected payment must match the saved one, and the user
    /// must confirm. After success the document and list reload; storno types then start automatic
    /// delivery without awaiting it. Failures re-enable the button and show GREŠKA.
    /// </summary>
    private async void Fiscalize_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!FinancialFiscalizationService.IsFiscalDocument(_type.TypeId)) return;
            if (!int.TryParse(txtNumber.Text, out int number) || number <= 0)
                throw new InvalidOperationException("Dokument prvo morate snimiti.");
            var (headerSnapshot, linesSnapshot) = await _service.LoadAsync(
                _type.ObjectType, CurrentObjectId, _type.TypeId, number);
            if (headerSnapshot == null)
                throw new InvalidOperationException("Dokument prvo morate snimiti.");
            var header = headerSnapshot;
            if (FinancialFiscalizationService.IsStorno(_type.TypeId))
            {
                header.OriginalFiscalNumber = txtFiscalOriginal.Text.Trim();
                if (string.IsNullOrWhiteSpace(header.OriginalFiscalNumber))
                    throw new InvalidOperationException("Unesite BF originalnog fiskalnog računa.");
            }
            var payment = cmbPayment.SelectedItem as LookupItem;
            if (payment == null || payment.Id != header.PaymentId)
                throw new InvalidOperationException(
                    "Način plaćanja je promijenjen. Prvo snimite račun pa pokrenite fiskalizaciju.");
            string paymentName = payment.Name;
            if (MessageBox.Show($"Fiskalizirati {_type.Name} broj {number}?\n\nNakon uspješne fiskalizacije dokument se više ne može mijenjati niti brisati.",
                    "Fiskalizacija", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            btnFiscalize.IsEnabled = false;
            txtFiscalStatus.Text = "SLANJE...";
            string bf = await _fiscalizationService.FiscalizeAsync(
                header, linesSnapshot, paymentName, updateFinancialDocument: true);
            await LoadDocumentAsync(number);
            await LoadDocumentsAsync();
            // The delivery call's task is not awaited, so the success box appears without waiting
            // for it.
            if (FinancialFiscalizationService.IsStorno(_type.TypeId))
                InvoiceDeliveryService.TryAutomaticAsync(
                    InvoiceDeliveryService.CurrentConnection(), header.ObjectType,
                    header.ObjectId, header.TypeId, header.Number);
            MessageBox.Show("Fiskalizacija uspješna.\n\nBF: " + bf, "talriNix", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            btnFiscalize.IsEnabled = true;
            txtFiscalStatus.Text = "GREŠKA";
            txtFiscalStatus.Foreground = System.Windows.Media.Brushes.Firebrick;
            MessageBox.Show(ex.Message, "Greška fiskalizacije", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Journal_Click(object sender, RoutedEventArgs e)
    {
        new JournalReportWindow(_type, CurrentObjectId) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Both report buttons open the same window for the current object; the third argument is false
    /// here and true for the installment report.
    /// </summary>
    private void BalanceReport_Click(object sender, RoutedEventArgs e)
    {
        new PartnerBalanceReportWindow(_type.ObjectType, CurrentObjectId, false) { Owner = this }.ShowDialog();
    }

    private void InstallmentReport_Click(object sender, RoutedEventArgs e)
    {
        new PartnerBalanceReportWindow(_type.ObjectType, CurrentObjectId, true) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Needs a selected partner with a positive id; the partner type falls back to U when none is
    /// selected.
    /// </summary>
    private void FinancialState_Click(object sender, RoutedEventArgs e)
    {
        if (cmbPartner.SelectedValue is not int partnerId || partnerId <= 0)
        {
            MessageBox.Show("Odaberite komitenta.");
            return;
        }
        string type = cmbPartnerType.SelectedItem?.ToString() ?? "U";
        string partner = (cmbPartner.SelectedItem as LookupItem)?.Display ?? "";
        new PartnerFinancialStateWindow(type, partnerId, partner) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Edits the selected line's Rata through the installments dialog and stores its Mask only when
    /// the dialog is confirmed.
    /// </summary>
    private void Rates_Click(object sender, RoutedEventArgs e)
    {
        var line = dgLines.SelectedItem as FinancialDocumentLine;
        if (line == null) { MessageBox.Show("Odaberite stavku dokumenta."); return; }
        var dlg = new InstallmentsWindow(line.Rata) { Owner = this };
        if (dlg.ShowDialog() == true) line.Rata = dlg.Mask;
    }

    private void Note_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NoteWindow(_type.ObjectType, _type.TypeId, txtNote.Text) { Owner = this };
        if (dlg.ShowDialog() == true) txtNote.Text = dlg.NoteText;
    }

    /// <summary>
    /// Opens the chosen type in a new window that shares this window's owner, then closes this one;
    /// unsaved edits here are not saved.
    /// </summary>
    private void ChangeType_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FinancialDocumentChoiceWindow { Owner = this };
        if (dlg.ShowDialog() == true && dlg.SelectedType != null)
        {
            var next = new FinancialDocumentWindow(dlg.SelectedType) { Owner = Owner };
            next.Show();
            Close();
        }
    }

    /// <summary>
    /// Selects which part of _documents ApplyDocumentFilter shows; All is the starting value.
    /// </summary>
    private enum DocumentFilter
    {
        All = 0,
        Posted = 1,
        Unposted = 2
    }
}
