/*
 * Turns photos or PDF pages of one expense invoice into a draft financial document. The user picks
 * up to five page files, or a phone sends a result through the static MobilniAiTrosakInbox. Both
 * paths meet in ApplyAiAsync, which matches the supplier, fills the grid with AiExpenseLine rows
 * and totals them. Transfer_Click refuses to continue while any row lacks a Konto. It then builds
 * a header and lines and either hands them to the calling FinancialDocumentWindow or opens a new
 * one. While the window is open it runs a local mobile server on port 8080, which is disposed when
 * the window closes.
 */
using talriNix.Models;
using talriNix.Services;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;

namespace talriNix.Views;

public partial class AiExpenseWindow : Window
{
    /// <summary>
    /// Holds the page files from the last successful Choose_Click, sorted by name; Read_Click sends
    /// all of them together as one invoice.
    /// </summary>
    readonly List<string> _paths = [];
    /// <summary>
    /// Serves as the grid's ItemsSource, so every Add and Clear shows at once; ApplyAiAsync fills
    /// it and Transfer_Click reads it.
    /// </summary>
    readonly ObservableCollection<AiExpenseLine> _lines = [];
    readonly AiExpenseService _svc = new();
    readonly FinancialDocumentService _docSvc = new(null, null);
    /// <summary>
    /// When set, Transfer_Click passes the draft to this window and closes with DialogResult true;
    /// when null, it opens a new document window instead.
    /// </summary>
    readonly FinancialDocumentWindow? _target;
    /// <summary>
    /// Holds the last AI result, whether read from files or taken from the mobile inbox;
    /// AddSupplier_Click and Transfer_Click both need it.
    /// </summary>
    talriNix.Shared.AI.AiTroskovRezultat? _ai;
    talriNix.Services.MobilniAiTrosakServer? _mobileServer;

    public AiExpenseWindow(FinancialDocumentWindow? target = null)
    {
        _target = target;
        InitializeComponent();
        grid.ItemsSource = _lines;
        // Suppliers load first so the combo has items before any result selects one; the handler
        // then subscribes, starts the server and takes a result already pending at load time.
        Loaded += async (_, _) =>
        {
            await LoadSuppliersAsync();
            MobilniAiTrosakInbox.Primljeno += MobileInbox_Primljeno;
            StartMobile();
            if (MobilniAiTrosakInbox.ImaNaCekanju) await PreuzmiMobilniAsync();
        };
        // Unsubscribing from the static event keeps the inbox from calling into a closed window,
        // and disposing the server releases the port.
        Closed += (_, _) =>
        {
            MobilniAiTrosakInbox.Primljeno -= MobileInbox_Primljeno;
            StopMobile();
        };
    }

    /// <summary>
    /// A selected value of zero or less leaves the selection untouched, so an unmatched supplier
    /// (id 0) just reloads the list.
    /// </summary>
    async Task LoadSuppliersAsync(int selected = 0)
    {
        var items = await _docSvc.LoadPartnersAsync("K");
        cmbSupplier.ItemsSource = items;
        if (selected > 0) cmbSupplier.SelectedValue = selected;
    }

    void Choose_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Odaberi strane računa troška",
            Multiselect = true,
            Filter = "Slike i PDF (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf|Svi fajlovi|*.*"
        };

        if (dlg.ShowDialog() != true) return;

        // Ordinal ignore-case sorting sets the page order by file name; for example "scan10" comes
        // before "scan2".
        var files = dlg.FileNames
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // More than five files are rejected outright, and the earlier selection in _paths stays as
        // it was.
        if (files.Count > 5)
        {
            MessageBox.Show($"Najviše {5} strana jednog računa.");
            return;
        }

        _paths.Clear();
        _paths.AddRange(files);

        txtFiles.Text = files.Count == 1
            ? Path.GetFileName(files[0])
            : $"{files.Count} strana";

        btnRead.IsEnabled = true;
    }

    async void Read_Click(object sender, RoutedEventArgs e)
    {
        if (_paths.Count == 0) return;

        try
        {
            // Both buttons are disabled during the read; finally re-enables only Read, and
            // Transfer comes back only if ApplyAiAsync produces lines.
            btnRead.IsEnabled = false;
            btnTransfer.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            txtStatus.Text = "AI čita račun troška...";
            _lines.Clear();

            var ai = await talriNix.Shared.AI.AiClient.ProcitajTrosak(_paths);
            await ApplyAiAsync(ai, false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "AI trošak", MessageBoxButton.OK, MessageBoxImage.Error);
            txtStatus.Text = ex.Message;
        }
        finally
        {
            progress.Visibility = Visibility.Collapsed;
            btnRead.IsEnabled = _paths.Count > 0;
        }
    }

    /// <summary>
    /// Both the file path and the mobile path call this; the mobile flag only adds a marker to the
    /// invoice text. An unsuccessful result shows its message and returns before the supplier
    /// lookup or any change to the grid.
    /// </summary>
    async Task ApplyAiAsync(talriNix.Shared.AI.AiTroskovRezultat ai, bool mobile)
    {
        _ai = ai;

        if (!_ai.Uspjeh)
        {
            MessageBox.Show(_ai.Poruka, "AI trošak", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtStatus.Text = _ai.Poruka;
            return;
        }

        txtAiSupplier.Text = _ai.Dobavljac?.Naziv ?? "Nepoznat dobavljač";
        txtInvoice.Text =
            $"Račun: {_ai.Faktura?.Broj ?? "—"} • datum: {(_ai.Faktura?.Datum?.ToString("dd.MM.yyyy") ?? "—")}" +
            (mobile ? " • 📱 mobilni" : "");

        // A positive id means the AI supplier matched an existing partner; LoadSuppliersAsync then
        // selects it.
        int partnerId = await _svc.FindSupplierAsync(_ai.Dobavljac);
        await LoadSuppliersAsync(partnerId);

        _lines.Clear();
        var lines = await _svc.PrepareLinesAsync(_ai);
        foreach (var x in lines) _lines.Add(x);

        // Rows with a blank Konto must be filled by double-click before Transfer_Click will accept
        // the document.
        int missing = _lines.Count(x => string.IsNullOrWhiteSpace(x.Konto));
        // Sums Iznos across rows and formats with N2 in the current culture; for example, 10.50
        // and 4.25 give a total of 14.75.
        txtTotal.Text = $"Ukupno: {_lines.Sum(x => x.Iznos):N2} KM";
        btnTransfer.IsEnabled = _lines.Count > 0;
        txtStatus.Text = partnerId > 0
            ? $"✔ Dobavljač pronađen. AI pročitao {_lines.Count} stavki. Konto nedostaje na {missing} stavki."
            : $"⚠ Dobavljač nije pronađen. Odaberi postojećeg ili dodaj AI dobavljača. Konto nedostaje na {missing} stavki.";
    }

    async void AddSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (_ai?.Dobavljac == null)
        {
            MessageBox.Show("AI prvo mora pročitati dobavljača.");
            return;
        }

        try
        {
            // Checks again before creating the supplier, so one that already exists is only
            // selected and not added a second time.
            int existing = await _svc.FindSupplierAsync(_ai.Dobavljac);
            if (existing > 0)
            {
                await LoadSuppliersAsync(existing);
                return;
            }

            var confirm = MessageBox.Show(
                "Dodati dobavljača '" + _ai.Dobavljac.Naziv + "' u Komitente?",
                "Novi dobavljač", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            int id = await _svc.CreateSupplierAsync(_ai.Dobavljac);
            await LoadSuppliersAsync(id);
            txtStatus.Text = $"✔ Dobavljač dodat pod šifrom {id}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Dobavljač", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (grid.SelectedItem is not AiExpenseLine line) return;
        // Commits the pending row and cell edits before the modal dialog opens, so values typed in
        // the grid are not lost.
        grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        grid.CommitEdit();
        var w = new AccountSearchWindow("")
        {
            Owner = this
        };
        if (w.ShowDialog() != true || w.SelectedAccount == null) return;
        line.Konto = w.SelectedAccount.Konto;
        // Clearing KontoAutomatski marks the account as chosen by hand rather than filled in by
        // the service.
        line.KontoAutomatski = false;
    }

    void Expenses_Click(object sender, RoutedEventArgs e)
    {
        new ExpenseTypeWindow(true)
        {
            Owner = this
        }.ShowDialog();
    }

    async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        if (_ai == null || _lines.Count == 0) return;
        // Requires the combo's SelectedValue to be a positive int; no selection or id 0 stops the
        // transfer.
        if (cmbSupplier.SelectedValue is not int supplierId || supplierId <= 0)
        {
            MessageBox.Show("Odaberi ili dodaj dobavljača.");
            return;
        }

        var missing = _lines.Where(x => string.IsNullOrWhiteSpace(x.Konto)).ToList();
        if (missing.Count > 0)
        {
            MessageBox.Show($"Za {missing.Count} stavki nije odabrano konto. Dvoklikni red i odaberi konto.",
                "AI trošak", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The date and reference date fall back to today when the invoice date is missing. The
        // description comes from the first row, and Pdv is set when any row has a positive PDV
        // rate.
        var header = new FinancialDocumentHeader
        {
            ObjectType = "F",
            ObjectId = 0,
            TypeId = 41,
            PartnerType = "K",
            PartnerId = supplierId,
            Date = _ai.Faktura?.Datum ?? DateTime.Today,
            Description = _lines[0].Opis,
            Reference = _ai.Faktura?.Broj ?? "",
            ReferenceDate = _ai.Faktura?.Datum ?? DateTime.Today,
            Note = "Pripremljeno AI obradom troška — provjeriti prije knjiženja",
            Pdv = _lines.Any(x => x.PdvStopa > 0),
            PaymentId = 7
        };

        // Rbr numbers the rows from 1. A row with a positive PDV rate gets Odbit 100 and
        // PdvIncluded; for example, rates 17 and 0 give Odbit values of 100 and 0.
        var lines = _lines.Select((x,i) => new FinancialDocumentLine
        {
            Rbr = i + 1,
            Opis = x.Opis,
            Iznos = (double)x.Iznos,
            Odbit = x.PdvStopa > 0 ? 100 : 0,
            Konto = x.Konto,
            TipKom = "F",
            SifKom = 0,
            PdvIncluded = x.PdvStopa > 0
        }).ToList();

        if (_target != null)
        {
            await _target.ApplyAiExpenseDraftAsync(header, lines);
            DialogResult = true;
            return;
        }

        // First throws if no document type with ObjectType "F" and TypeId 41 is registered.
        var type = FinancialDocumentType.FinancialDocuments.First(x => x.ObjectType == "F" && x.TypeId == 41);
        // The new window takes this window's owner, so it stays open after Close() below.
        var w = new FinancialDocumentWindow(type, header, lines)
        {
            Owner = Owner
        };
        w.Show();
        Close();
    }

    void StartMobile()
    {
        try
        {
            // A running server is kept. Otherwise any stopped instance is disposed and replaced by
            // a new one on port 8080.
            if (_mobileServer?.Pokrenut == true) return;
            _mobileServer?.Dispose();
            _mobileServer = new talriNix.Services.MobilniAiTrosakServer();
            if (_mobileServer.PokreniSaAutomatskimPodesavanjem(8080))
            {
                txtStatus.Text = "📱 Mobilni AI trošak: " + _mobileServer.DajAdresuZaTelefon();
            }
            else
            {
                txtStatus.Text = "⚠ Mobilni API nije aktivan: " + _mobileServer.ZadnjaGreska;
            }
        }
        catch (Exception ex)
        {
            txtStatus.Text = "⚠ Mobilni API: " + ex.Message;
        }
    }

    void StopMobile()
    {
        // Errors while disposing are swallowed so that closing the window always goes on and
        // clears the field.
        try { _mobileServer?.Dispose(); } catch { }
        _mobileServer = null;
    }

    void Mobile_Click(object sender, RoutedEventArgs e)
    {
        // A pending mobile result takes priority over showing server details; the returned task is
        // discarded, and its errors are handled inside PreuzmiMobilniAsync.
        if (MobilniAiTrosakInbox.ImaNaCekanju)
        {
            _ = PreuzmiMobilniAsync();
            return;
        }

        if (_mobileServer?.Pokrenut != true)
        {
            StartMobile();
        }

        if (_mobileServer?.Pokrenut == true)
        {
            var adresa = _mobileServer.DajAdresuZaTelefon();
            MessageBox.Show(
                "Mobilni AI TROŠAK je aktivan.\n\n" +
                "Adresa: " + adresa + "\n" +
                "Status: " + adresa + "/api/status\n" +
                "Slanje: POST " + adresa + "/api/dokument\n\n" +
                "Telefon i PC moraju biti na istoj mreži. Port 8080 se oslobađa kad zatvoriš ovaj AI prozor.",
                "talriNix • Mobilni AI", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MessageBox.Show(
            "Mobilni API nije pokrenut.\n\n" + _mobileServer?.ZadnjaGreska,
            "talriNix • Mobilni AI", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async void MobileInbox_Primljeno(object? sender, EventArgs e)
    {
        // The inbox event may be raised off the UI thread, so the work is sent to the dispatcher
        // because PreuzmiMobilniAsync updates controls.
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(async () => await PreuzmiMobilniAsync());
            return;
        }
        await PreuzmiMobilniAsync();
    }

    async Task PreuzmiMobilniAsync()
    {
        // Preuzmi returning null means there is nothing waiting, so the window does nothing.
        var ai = MobilniAiTrosakInbox.Preuzmi();
        if (ai == null) return;
        try
        {
            progress.Visibility = Visibility.Visible;
            txtStatus.Text = "📱 Trošak primljen sa mobitela — priprema pregleda...";
            await ApplyAiAsync(ai, true);
            // Brings the window forward so a result sent from the phone is seen at once.
            Activate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "AI trošak", MessageBoxButton.OK, MessageBoxImage.Error);
            txtStatus.Text = ex.Message;
        }
        finally
        {
            progress.Visibility = Visibility.Collapsed;
        }
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Pairs one AI item with a chosen MaterialItem for binding. Setting Material raises change notices
/// for Material, MaterialDisplay and Status, so all bound columns refresh together.
/// </summary>
public sealed class AiMaterialLink : System.ComponentModel.INotifyPropertyChanged
{
    MaterialItem? _material;
    public required talriNix.Shared.AI.AiStavka Ai { get; init; }
    public MaterialItem? Material
    {
        get => _material;
        set { _material = value; OnChanged(nameof(Material)); OnChanged(nameof(MaterialDisplay)); OnChanged(nameof(Status)); } }
    /// <summary>
    /// Stays empty while no material is linked; otherwise it shows Sifra and Naziv joined by " - ".
    /// </summary>
    public string MaterialDisplay => Material == null ? "" : $"{Material.Sifra} - {Material.Naziv}";
    public string Status => Material == null ? "⚠ Nepovezan" : "✓ Povezan";
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
