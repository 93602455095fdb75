/*
 * Reads a supplier invoice through AI and links each line item it finds to a material from the
 * material warehouse chosen in the owning window. The invoice comes either from up to five image
 * or PDF pages picked on disk or from a document that a phone sends to a local HTTP server, which
 * arrives through a static inbox. Both paths end in ApplyAiAsync, which stores the result, looks
 * up the supplier, reloads the material and supplier lists and links items automatically where it
 * can. The user links the remaining rows by hand or creates materials and suppliers. Transfer
 * becomes available once every row is linked and a supplier is selected, and it hands the draft
 * back to the owning window. The mobile server and the inbox subscription live only while this
 * window is open.
 */
using talriNix.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Shared.AI;
using Microsoft.Win32;

namespace talriNix.Views;

public partial class AiMaterialWindow : Window
{
    /// <summary>
    /// The owning window: it provides the warehouse the materials are loaded from and receives the
    /// finished draft in Transfer_Click.
    /// </summary>
    private readonly MaterialWindow _target;
    private readonly MaterialService _matSvc;
    private readonly AiExpenseService _partnerSvc = new AiExpenseService();
    private readonly List<string> _paths = new();
    private readonly ObservableCollection<AiMaterialLink> _rows = new();
    /// <summary>
    /// The last result passed to ApplyAiAsync, kept even when it reports failure. It is null until
    /// the first read, and the Transfer and add-supplier handlers need it.
    /// </summary>
    private AiRezultat? _ai;
    private List<MaterialItem> _materials = new();
    private List<MaterialPartner> _suppliers = new();
    private MobilniAiMaterijalServer? _mobileServer;
    private readonly bool _mobileOnOpen;

    public AiMaterialWindow(MaterialWindow target, MaterialService matSvc, bool mobileOnOpen = false)
    {
        _target = target; _matSvc = matSvc; _mobileOnOpen = mobileOnOpen;
        InitializeComponent();
        grid.ItemsSource = _rows;
        // Masters are loaded before the inbox is checked, so that a document already waiting from
        // the phone is matched against the current material list.
        Loaded += async (_, _) =>
        {
            await ReloadMastersAsync();
            MobilniAiMaterijalInbox.Primljeno += MobileInbox_Primljeno;
            StartMobile();
            if (_mobileOnOpen) ShowMobileInfo();
            if (MobilniAiMaterijalInbox.ImaNaCekanju) await PreuzmiMobilniAsync();
        };
        // The inbox event is static, so the handler must be removed here or the closed window
        // would keep receiving documents. Stopping the server frees port 8080.
        Closed += (_, _) => { MobilniAiMaterijalInbox.Primljeno -= MobileInbox_Primljeno; StopMobile(); };
    }

    /// <summary>
    /// Throws when the owning window has no warehouse selected. Rebinding ItemsSource drops the
    /// combo selection, so a positive supplier id is selected again afterwards; 0 leaves nothing
    /// chosen.
    /// </summary>
    private async Task ReloadMastersAsync(int supplier = 0)
    {
        var wh = _target.WarehouseForAi ?? throw new InvalidOperationException("Prvo odaberite materijalno skladište.");
        _materials = await _matSvc.GetItemsAsync(wh.Tip, wh.Sifra, "");
        _suppliers = await _matSvc.GetPartnersAsync("K", "");
        cmbSupplier.ItemsSource = _suppliers;
        if (supplier > 0) cmbSupplier.SelectedValue = supplier;
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Title = "AI ulaz materijala — faktura dobavljača", Multiselect = true, Filter = "Slike i PDF (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf|Svi fajlovi|*.*" };
        if (d.ShowDialog() != true) return;
        // Pages are sorted by file name, so the order depends on naming; with ordinal comparison
        // "str10.jpg" sorts before "str2.jpg". When more than five files are picked, the previous
        // selection stays unchanged.
        var files = d.FileNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count > 5) { MessageBox.Show($"Najviše {5} strana jedne fakture."); return; }
        _paths.Clear(); _paths.AddRange(files);
        txtFiles.Text = files.Count == 1 ? System.IO.Path.GetFileName(files[0]) : $"{files.Count} strana";
        btnRead.IsEnabled = true;
    }

    private async void Read_Click(object sender, RoutedEventArgs e)
    {
        if (_paths.Count == 0) return;
        // The finally block passes the current status text, so a message set by ApplyAiAsync or by
        // the catch block stays visible.
        try { SetBusy(true, "AI čita fakturu dobavljača materijala..."); await ApplyAiAsync(await AiClient.ProcitajFakturu(_paths), false); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "AI materijal", MessageBoxButton.OK, MessageBoxImage.Error); txtStatus.Text = ex.Message; }
        finally { SetBusy(false, txtStatus.Text); }
    }

    private async Task ApplyAiAsync(AiRezultat ai, bool mobile)
    {
        _ai = ai;
        // The grid is emptied and the status refreshed before the checks, so a failed or empty
        // read leaves no rows and Transfer stays disabled.
        _rows.Clear(); UpdateStatus();
        if (!ai.Uspjeh) { MessageBox.Show(ai.Poruka, "AI materijal", MessageBoxButton.OK, MessageBoxImage.Warning); txtStatus.Text = ai.Poruka; return; }
        if (ai.Stavke.Count == 0) { MessageBox.Show("AI nije pročitao nijednu stavku."); return; }
        txtAiSupplier.Text = ai.Dobavljac == null ? "Nepoznat dobavljač" : $"{ai.Dobavljac.Naziv}   JIB: {ai.Dobavljac.Idb}   PDV: {ai.Dobavljac.Pdv}";
        txtInvoice.Text = $"Faktura: {ai.Faktura?.Broj ?? "—"} • datum: {(ai.Faktura?.Datum?.ToString("dd.MM.yyyy") ?? "—")}{(mobile ? " • 📱 mobilni" : "")}";
        // A positive id means an existing supplier matched the supplier the AI read; the reload
        // then selects it.
        int supId = await _partnerSvc.FindSupplierAsync(ai.Dobavljac);
        await ReloadMastersAsync(supId);
        // Rows are built only after the masters are reloaded, so automatic matching uses the fresh
        // material list.
        _rows.Clear();
        foreach (var r in ai.Stavke) _rows.Add(new AiMaterialLink { Ai = r, Material = FindMaterial(r) });
        txtTotal.Text = $"Ukupno fakture: {ai.Faktura?.UkupnoSaPdv ?? 0m:N2} KM";
        UpdateStatus();
        txtStatus.Text = supId > 0 ? "✔ Dobavljač pronađen. Poveži eventualno nepoznate materijale." : "⚠ Dobavljač nije pronađen. Odaberi postojećeg ili dodaj AI dobavljača.";
    }

    /// <summary>
    /// Looks for a material whose normalized name equals the item's name, and accepts it only when
    /// exactly one matches. If none or several match, the supplier's item code is parsed as a
    /// number and compared with the material code. An item whose name normalizes to empty is never
    /// matched.
    /// </summary>
    private MaterialItem? FindMaterial(AiStavka a)
    {
        var key = NormalizeKey(a.Naziv); if (key.Length == 0) return null;
        var byName = _materials.Where(x => NormalizeKey(x.Naziv) == key).ToList();
        if (byName.Count == 1) return byName[0];
        if (int.TryParse(a.SifraDobavljaca, out int sif) && _materials.FirstOrDefault(m => m.Sifra == sif) is MaterialItem found) return found;
        return null;
    }

    private async void AddSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (_ai?.Dobavljac == null) { MessageBox.Show("AI prvo mora pročitati dobavljača."); return; }
        try
        {
            // Searches again before creating, so a supplier that already exists is only selected
            // rather than added a second time.
            int id = await _partnerSvc.FindSupplierAsync(_ai.Dobavljac);
            if (id <= 0)
            {
                bool confirm = MessageBox.Show($"Dodati dobavljača '{_ai.Dobavljac.Naziv}'?", "Novi dobavljač", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                if (!confirm) return;
                id = await _partnerSvc.CreateSupplierAsync(_ai.Dobavljac);
            }
            await ReloadMastersAsync(id); UpdateStatus();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Dobavljač", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not AiMaterialLink row) { MessageBox.Show("Odaberite AI stavku."); return; }
        var m = ChooseMaterial(row.Ai.Naziv);
        if (m == null) return;
        row.Material = m; UpdateStatus();
    }

    /// <summary>
    /// Builds a modal picker in code. The search box filters by a substring of the code or the
    /// name, the list is capped at 200 entries and its first entry is preselected. The method
    /// returns null when the dialog is cancelled.
    /// </summary>
    private MaterialItem? ChooseMaterial(string? initial)
    {
        var dlg = new Window { Title = "Poveži AI stavku sa materijalom", Width = 720, Height = 560, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new Grid { Margin = new Thickness(14) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var search = new TextBox { Height = 34, Padding = new Thickness(8), Text = initial ?? "" };
        var list = new ListBox { Margin = new Thickness(0, 8, 0, 8), DisplayMemberPath = "Display" };
        Grid.SetRow(list, 1);
        void Filter()
        {
            string q = (search.Text ?? "").Trim();
            list.ItemsSource = _materials.Where(x => q.Length == 0 || x.Sifra.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) || x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(200).ToList();
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
        search.TextChanged += (_, __) => Filter();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        Grid.SetRow(buttons, 2);
        var cancel = new Button { Content = "Odustani", Width = 100, Height = 34, IsCancel = true };
        var ok = new Button { Content = "Odaberi", Width = 100, Height = 34, Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        // Setting DialogResult closes the dialog. Without a selection, neither OK nor a
        // double-click closes it.
        ok.Click += (_, __) => { if (list.SelectedItem != null) dlg.DialogResult = true; };
        list.MouseDoubleClick += (_, __) => { if (list.SelectedItem != null) dlg.DialogResult = true; };
        buttons.Children.Add(cancel); buttons.Children.Add(ok);
        root.Children.Add(search); root.Children.Add(list); root.Children.Add(buttons);
        dlg.Content = root; dlg.Loaded += (_, __) => { Filter(); search.SelectAll(); search.Focus(); };
        return dlg.ShowDialog() == true ? list.SelectedItem as MaterialItem : null;
    }

    private async void AddMaterial_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is not AiMaterialLink row) { MessageBox.Show("Odaberite nepoznatu AI stavku."); return; }
        // Fills in defaults from the AI item: the unit is "KOM" when the AI gave none, and the
        // price is the item's calculation price.
        var item = new MaterialItem { Tip = "M", Naziv = row.Ai.Naziv, Jmj = string.IsNullOrWhiteSpace(row.Ai.Jm) ? "KOM" : row.Ai.Jm, Cijena = row.Ai.CijenaZaKalkulaciju, SifTar = 1, Asortiman = 0 };
        var dlg = new MaterialItemEditWindow(_matSvc, item, true) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.SavedItem == null) return;
        // Keeps the current supplier selection, because reloading the masters resets the combo.
        int id = cmbSupplier.SelectedValue is int sid ? sid : 0;
        await ReloadMastersAsync(id);
        // Prefers the instance from the reloaded list so the row points at the same object the
        // picker lists; the saved item is the fallback when the reloaded list does not contain it.
        row.Material = _materials.FirstOrDefault(x => x.Sifra == dlg.SavedItem.Sifra) ?? dlg.SavedItem;
        UpdateStatus();
    }

    private void Supplier_Changed(object sender, SelectionChangedEventArgs e) => UpdateStatus();

    private void UpdateStatus()
    {
        int linked = _rows.Count(x => x.Material != null);
        txtSummary.Text = $"Povezano {linked}/{_rows.Count}";
        // Transfer needs an AI result, at least one row, every row linked and a supplier with a
        // positive id. For example, "Povezano 3/4" leaves it disabled.
        btnTransfer.IsEnabled = _ai != null && _rows.Count > 0 && linked == _rows.Count && cmbSupplier.SelectedValue is int sid && sid > 0;
    }

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        if (_ai == null || _rows.Count == 0) return;
        // The conditions are checked again here rather than relying only on the button state.
        if (cmbSupplier.SelectedItem is not MaterialPartner supplier) { MessageBox.Show("Odaberite ili dodajte dobavljača."); return; }
        if (_rows.Any(x => x.Material == null)) { MessageBox.Show("Sve AI stavke moraju biti povezane sa materijalom."); return; }
        try
        {
            await _target.ApplyAiMaterialDraftAsync(_ai, supplier, _rows.ToList());
            DialogResult = true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "AI materijal", MessageBoxButton.OK, MessageBoxImage.Error); txtStatus.Text = ex.Message; }
    }

    private void SetBusy(bool busy, string status)
    {
        progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Read stays disabled while busy and until files are chosen.
        btnRead.IsEnabled = !busy && _paths.Count > 0;
        if (busy) btnTransfer.IsEnabled = false; else UpdateStatus();
        txtStatus.Text = status;
    }

    /// <summary>
    /// Does nothing if the server is already running; otherwise it disposes any previous server and
    /// starts a new one on port 8080. The status line shows either the phone address or the
    /// server's last error.
    /// </summary>
    private void StartMobile()
    {
        try
        {
            if (_mobileServer?.Pokrenut == true) return;
            _mobileServer?.Dispose();
            _mobileServer = new MobilniAiMaterijalServer();
            txtStatus.Text = _mobileServer.PokreniSaAutomatskimPodesavanjem(8080) ? "📱 Mobilni AI materijal: " + _mobileServer.DajAdresuZaTelefon() : "⚠ Mobilni API: " + _mobileServer.ZadnjaGreska;
        }
        catch (Exception ex) { txtStatus.Text = "⚠ Mobilni API: " + ex.Message; }
    }

    /// <summary>
    /// Errors while disposing are ignored so that closing the window cannot fail here.
    /// </summary>
    private void StopMobile() { try { _mobileServer?.Dispose(); } catch { } _mobileServer = null; }

    private void Mobile_Click(object sender, RoutedEventArgs e)
    {
        // A document waiting in the inbox takes priority over showing the connection info. It is
        // loaded without awaiting the task.
        if (MobilniAiMaterijalInbox.ImaNaCekanju) { _ = PreuzmiMobilniAsync(); return; }
        if (_mobileServer?.Pokrenut != true) StartMobile();
        ShowMobileInfo();
    }

    private void ShowMobileInfo()
    {
        if (_mobileServer?.Pokrenut == true)
        {
            string url = _mobileServer.DajAdresuZaTelefon();
            MessageBox.Show("Mobilni AI ULAZ MATERIJALA je aktivan.\n\nAdresa: " + url + "\nStatus: " + url + "/api/status\nSlanje: POST " + url + "/api/dokument\n\nTelefon i PC moraju biti na istoj mreži. Port 8080 se oslobađa kada zatvorite ovaj AI prozor.", "talriNix • Mobilni AI", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else MessageBox.Show(_mobileServer?.ZadnjaGreska ?? "Mobilni API nije pokrenut.", "talriNix • Mobilni AI", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// The inbox may raise the event off the UI thread. InvokeAsync returns the inner task, so the
    /// double await waits until the load has actually finished.
    /// </summary>
    private async void MobileInbox_Primljeno(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) await await Dispatcher.InvokeAsync(async () => await PreuzmiMobilniAsync());
        else await PreuzmiMobilniAsync();
    }

    private async Task PreuzmiMobilniAsync()
    {
        // Null means nothing is waiting. Activate brings the window forward once a phone document
        // has been applied.
        var ai = MobilniAiMaterijalInbox.Preuzmi();
        if (ai == null) return;
        try { progress.Visibility = Visibility.Visible; await ApplyAiAsync(ai, true); Activate(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "AI materijal", MessageBoxButton.OK, MessageBoxImage.Error); txtStatus.Text = ex.Message; }
        finally { progress.Visibility = Visibility.Collapsed; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so "vijak m8-20" becomes "VIJAKM820".
    /// FindMaterial uses this key for name matching.
    /// </summary>
    internal static string NormalizeKey(string? s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
