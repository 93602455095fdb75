/*
 * Drives a window for viewing and hand-editing the two VAT books: the "I" book (KIF) and the "U"
 * book (KUF). `_tip` selects the book, `ReloadLookupsAsync` and `SetColumns` adapt the combos and
 * columns to it, and `LoadAsync` fills `_all` from `VatBookService`. `ApplySearch` then copies the
 * rows that pass the search and severity filters into `_visible`, which the grid shows and the
 * totals summarise. Editing goes through `_editing` and `_manualNew`, and every change is checked
 * first by `BlockIfLockedAsync`. Month locking, control runs and file exports act on one selected
 * month, or on a date range when "Svi" is chosen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;
using Microsoft.Win32;

namespace talriNix.Views;

public partial class VatBookWindow : Window
{
    /// <summary>
    /// All data access for the books goes through this one service instance.
    /// </summary>
    private readonly VatBookService _svc = new();
    /// <summary>
    /// Bound to the grid in the constructor, so the grid shows only the rows that passed the last
    /// `ApplySearch`.
    /// </summary>
    private readonly ObservableCollection<VatBookRow> _visible = new();
    /// <summary>
    /// The full result of the last load. The severity counters and the spreadsheet and UIO exports
    /// read this list, so they ignore the search box and severity filter.
    /// </summary>
    private List<VatBookRow> _all = new();
    /// <summary>
    /// Set while the month combo and lookups are being filled in code, so `Filter_Changed` does not
    /// start a reload for each programmatic selection change.
    /// </summary>
    private bool _loading;
    private List<LookupItem> _partners = new();
    private List<VatInvoiceType> _types = new();
    /// <summary>
    /// "I" means the KIF book and "U" the KUF book; the window starts on KIF.
    /// </summary>
    private string _tip = "I";

    public VatBookWindow()
    {
        InitializeComponent();
        grid.ItemsSource = _visible;
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        // `_loading` is reset in `finally`, so a failed load cannot leave filter events switched
        // off.
        _loading = true;
        try
        {
            // Index 0 is "Svi" and indices 1–12 are the months, so `SelectedIndex` equals the
            // month number. `Month()` and the next line rely on this.
            cmbMonth.Items.Add("Svi");
            for (var m = 1; m <= 12; m++) cmbMonth.Items.Add(m.ToString("00"));
            cmbMonth.SelectedIndex = DateTime.Today.Month;
            dpFrom.SelectedDate = new DateTime(AppSession.Firma?.BazaGodina ?? DateTime.Today.Year, 1, 1);
            dpTo.SelectedDate = DateTime.Today;
            // Lookups must come before `LoadAsync`, which returns early while `cmbObject` has no
            // selection.
            await ReloadLookupsAsync();
            SetColumns();
            await LoadAsync();
            NewManual();
        }
        finally { _loading = false; }
    }

    private async Task ReloadLookupsAsync()
    {
        // Objects and invoice types depend on the current book, so they are reloaded on every
        // switch.
        cmbObject.ItemsSource = await _svc.GetObjectsAsync(_tip);
        cmbObject.SelectedIndex = 0;
        _types = await _svc.GetInvoiceTypesAsync(_tip);
        cmbInvoiceType.ItemsSource = _types;
        if (_types.Count > 0) cmbInvoiceType.SelectedIndex = 0;
        // Partners are always loaded with "K", whichever book is shown.
        _partners = await _svc.GetPartnersAsync("K");
        cmbPartner.ItemsSource = _partners;
        kufOnly.Visibility = _tip == "U" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetColumns()
    {
        var kif = _tip == "I" ? Visibility.Visible : Visibility.Collapsed;
        var kuf = _tip == "U" ? Visibility.Visible : Visibility.Collapsed;
        // The KIF-only columns are shown only for "I" and the KUF-only columns only for "U".
        kif6.Visibility = kif7.Visibility = kif8.Visibility = kif9.Visibility = kif10.Visibility = kif11.Visibility = kif12.Visibility = kif13.Visibility = kif14.Visibility = kif15.Visibility = kif16.Visibility = kif;
        kuf6.Visibility = kuf7.Visibility = kuf8.Visibility = kuf9.Visibility = kuf10.Visibility = kuf11.Visibility = kuf;
        colPartner.Header = _tip == "I" ? "4 Naziv kupca" : "4 Dobavljač";
        btnUio.Content = _tip == "U" ? "UIO e-Nabavke" : "UIO e-Isporuke";
    }

    /// <summary>
    /// Returns null for "Svi" (index 0); otherwise the index is the month number.
    /// </summary>
    private int? Month() => cmbMonth.SelectedIndex > 0 ? cmbMonth.SelectedIndex : null;
    /// <summary>
    /// Falls back to an empty `VatBookObject` when nothing is selected, so callers never get null.
    /// </summary>
    private VatBookObject Obj() => cmbObject.SelectedItem as VatBookObject ?? new VatBookObject();
    private (DateTime From, DateTime To) Period()
    {
        var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
        var month = Month();
        if (month is int m)
        {
            var from = new DateTime(year, m, 1);
            // The last day is one day before the first of the next month. For month 4 this gives
            // the 1st to the 30th, and December correctly rolls into the next year.
            return (from, from.AddMonths(1).AddDays(-1));
        }
        // With no month chosen, the date pickers are used, defaulting to 1 January of the company
        // year through today.
        return (dpFrom.SelectedDate ?? new DateTime(year, 1, 1), dpTo.SelectedDate ?? DateTime.Today);
    }

    private async Task LoadAsync()
    {
        if (cmbObject.SelectedItem is null) return;
        var obj = Obj();
        // Loads by month when one is chosen; the date range is passed only when `Month()` is null.
        _all = await _svc.LoadAsync(_tip, obj.TipObj, obj.SifObj, Month(),
            Month() == null ? dpFrom.SelectedDate : null,
            Month() == null ? dpTo.SelectedDate : null);
        ApplySearch();
        await UpdatePeriodStateAsync();
    }

    private void ApplySearch()
    {
        // Matching is a case-insensitive substring search over a space-joined string of several
        // row fields. For example, "123" matches a row whose invoice number or partner VAT number
        // contains 123.
        var q = (txtSearch.Text ?? "").Trim().ToLowerInvariant();
        _visible.Clear();
        foreach (var row in _all.Where(x =>
            (_severityFilter is null || x.Severity == _severityFilter.Value) &&
            (string.IsNullOrEmpty(q) || $"{x.Rbr} {x.TipFak} {x.TipFakOpis} {x.BrFak} {x.KomitentNaziv} {x.KomitentPdv} {x.Kontrola}".ToLowerInvariant().Contains(q)))) _visible.Add(row);
        UpdateTotals();
    }

    private void UpdateTotals()
    {
        // Used only for the KUF branch; KIF sums are computed directly from the visible rows
        // below.
        var totals = VatBookService.Totals(_visible);
        txtCount.Text = $"{_visible.Count} stavki";
        if (_tip == "I")
        {
            sumBase.Text = $"{_visible.Sum(x => x.KifOporezivaOsnovica):N2} KM";
            sumVat.Text = $"{_visible.Sum(x => x.KifObracunatiPdv):N2} KM";
            // The KIF gross total adds the invoice amount to the internal, export and exempt
            // columns.
            sumTotal.Text = $"{_visible.Sum(x => x.KifIznosFakture + x.KifInternaVanposlovna + x.KifInternaPoslovna + x.KifIzvoz + x.KifOslobodjeno):N2} KM";
            sumKuf.Text = "";
        }
        else
        {
            sumBase.Text = $"{totals.Osnovica:N2} KM";
            sumVat.Text = $"{totals.Pdv:N2} KM";
            sumTotal.Text = $"{totals.IznosSaPdv:N2} KM";
            sumKuf.Text = $"   Odbitni: {totals.PdvZaOdbiti:N2}   Neodbitni: {totals.PdvNeOdbiti:N2}   Paušal: {totals.Pausalna:N2}";
        }
        // The counters count over `_all`, not `_visible`, so they stay the same while the user
        // filters. For example, 10 rows with 2 errors and 3 warnings show 2, 3 and 5.
        var err = _all.Count(x => x.Severity == 2);
        var warn = _all.Count(x => x.Severity == 1);
        errCount.Text = err.ToString();
        warnCount.Text = warn.ToString();
        okCount.Text = (_all.Count - err - warn).ToString();
    }

    private async Task<(VatPeriodStateService.State State, bool Changed)> CurrentStateAsync()
    {
        var month = Month();
        // Without a single month there is no lock state to check, so an empty state is returned.
        if (month is not int m) return (new VatPeriodStateService.State(), false);
        var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
        // Locks are kept per month across all objects ("*", -1), not per selected object.
        var state = VatPeriodStateService.Load(year, m, "*", -1);
        // Both books are reloaded only for a locked month, to feed `IsChangedAfterLock`.
        if (!state.Locked) return (state, false);
        var kif = await _svc.LoadAsync("I", "*", -1, m, null, null);
        var kuf = await _svc.LoadAsync("U", "*", -1, m, null, null);
        return (state, VatPeriodStateService.IsChangedAfterLock(state, kif, kuf));
    }

    private async Task UpdatePeriodStateAsync()
    {
        // Guards against calls made before the window and its named controls are ready.
        if (!IsLoaded || periodStatus is null || btnPeriodLock is null) return;
        var month = Month();
        if (month is null)
        {
            periodStatus.Text = "Period: odaberite mjesec za zaključavanje";
            periodStatus.Foreground = System.Windows.Media.Brushes.SlateGray;
            // Locking needs a single month, so the button is disabled for "Svi".
            btnPeriodLock.IsEnabled = false;
            return;
        }
        btnPeriodLock.IsEnabled = true;
        var current = await CurrentStateAsync();
        if (current.State.Locked && current.Changed)
        {
            periodStatus.Text = "ZAKLJUČAN • PODACI SU NAKNADNO PROMIJENJENI";
            periodStatus.Foreground = System.Windows.Media.Brushes.DarkRed;
            btnPeriodLock.Content = "Otključaj period";
        }
        else if (current.State.Locked)
        {
            periodStatus.Text = $"ZAKLJUČAN {current.State.LockedAt:dd.MM.yyyy HH:mm}";
            periodStatus.Foreground = System.Windows.Media.Brushes.DarkGreen;
            btnPeriodLock.Content = "Otključaj period";
        }
        else
        {
            periodStatus.Text = "Period: otvoren";
            periodStatus.Foreground = System.Windows.Media.Brushes.SlateGray;
            btnPeriodLock.Content = "Zaključi period";
        }
    }

    private async Task<bool> BlockIfLockedAsync(string action)
    {
        // Without a month filter, the month is taken from the edited row's `Dio` or else the
        // invoice date. This matches how `SaveManual_Click` assigns `Dio`. Only the `Locked` flag
        // matters here, so no change detection is done.
        var state = Month() is null
            ? VatPeriodStateService.Load(AppSession.Firma?.BazaGodina ?? DateTime.Today.Year,
                _editing?.Dio ?? (dpInvoiceDate.SelectedDate ?? DateTime.Today).Month, "*", -1)
            : (await CurrentStateAsync()).State;
        if (!state.Locked) return false;
        MessageBox.Show(
            "PDV period je zaključan. " + action + " nije dozvoljeno kroz KUF/KIF modul dok se period ne otključa.\n\n" +
            "Napomena: ovo lokalno zaključavanje ne mijenja staru SQL bazu.",
            "Zaključan PDV period", MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    /// <summary>
    /// Clicking the book already shown does nothing, which avoids a needless reload.
    /// </summary>
    private async void Kif_Click(object s, RoutedEventArgs e){ if (_tip=="I") return; _tip="I"; await SwitchAsync(); }
    private async void Kuf_Click(object s, RoutedEventArgs e){ if (_tip=="U") return; _tip="U"; await SwitchAsync(); }
    /// <summary>
    /// Follows the same order as `InitAsync`: lookups, columns, rows, then a blank editor, all with
    /// filter events suppressed.
    /// </summary>
    private async Task SwitchAsync(){ _loading=true; try { await ReloadLookupsAsync(); SetColumns(); await LoadAsync(); NewManual(); } finally { _loading=false; } }
    private async void Refresh_Click(object s, RoutedEventArgs e){ try{ await LoadAsync(); } catch(Exception ex){ MessageBox.Show(ex.Message,"KIF/KUF",MessageBoxButton.OK,MessageBoxImage.Error);} }
    /// <summary>
    /// Reload errors raised by filter changes are caught and not shown.
    /// </summary>
    private async void Filter_Changed(object s, SelectionChangedEventArgs e){ if(_loading||!IsLoaded)return; try{ await LoadAsync(); } catch{} }
    private void Search_TextChanged(object s, TextChangedEventArgs e) => ApplySearch();
    /// <summary>
    /// Null shows every severity; 0, 1 and 2 match the ok, warning and error counters in
    /// `UpdateTotals`.
    /// </summary>
    private int? _severityFilter;
    private void ErrorFilter_Click(object s, RoutedEventArgs e){ _severityFilter=2; ApplySearch(); }
    private void WarnFilter_Click(object s, RoutedEventArgs e){ _severityFilter=1; ApplySearch(); }
    private void OkFilter_Click(object s, RoutedEventArgs e){ _severityFilter=0; ApplySearch(); }
    private void AllSeverityFilter_Click(object s, RoutedEventArgs e){ _severityFilter=null; ApplySearch(); }
    /// <summary>
    /// Selecting a row switches the editor out of new-item mode.
    /// </summary>
    private void Grid_SelectionChanged(object s, SelectionChangedEventArgs e){ if(grid.SelectedItem is VatBookRow r) LoadEditor(r); }

    private async void Grid_DoubleClick(object s, MouseButtonEventArgs e)
    {
        if (await BlockIfLockedAsync("Izmjena komitenta")) return;
        if (grid.SelectedItem is VatBookRow r) await OpenPartnerAsync(r);
    }

    private async void EditPartner_Click(object s, RoutedEventArgs e)
    {
        if (await BlockIfLockedAsync("Izmjena komitenta")) return;
        var row = grid.SelectedItem as VatBookRow ?? _editing;
        if (row is null || row.SifKom <= 0)
        {
            MessageBox.Show("Prvo označite KIF/KUF stavku koja ima komitenta.", "Komitent", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await OpenPartnerAsync(row);
    }

    private async Task OpenPartnerAsync(VatBookRow row)
    {
        try
        {
            // Partner type falls back to "K" when the row has none.
            var dlg = new PartnerEditWindow(string.IsNullOrWhiteSpace(row.TipKom) ? "K" : row.TipKom, row.SifKom) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // After a saved partner edit, the lookups and rows are reloaded so the changed name
            // appears.
            await ReloadLookupsAsync();
            await LoadAsync();
            // `LoadAsync` replaced `_all` with new objects, so the row is found again by its key
            // fields (book, object, part, serial number) and reselected. Reselecting also reloads
            // the editor.
            var again = _all.FirstOrDefault(x => x.Tip == row.Tip && x.TipObj == row.TipObj && x.SifObj == row.SifObj && x.Dio == row.Dio && x.Rbr == row.Rbr);
            if (again is not null) { grid.SelectedItem = again; grid.ScrollIntoView(again); }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Komitent", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private bool _manualNew = true;
    private VatBookRow? _editing;

    /// <summary>
    /// Resets the editor for an insert: `_editing` is cleared and `_manualNew` is set for
    /// `SaveManual_Click`.
    /// </summary>
    private void NewManual()
    {
        _manualNew = true;
        _editing = null;
        editTitle.Text = "NOVA RUČNA " + (_tip == "U" ? "KUF" : "KIF") + " STAVKA";
        txtInvoiceNumber.Clear();
        dpInvoiceDate.SelectedDate = DateTime.Today;
        dpTaxDate.SelectedDate = DateTime.Today;
        txtBase.Text = "0,00"; txtVat.Text = "0,00"; txtTotal.Text = "0,00";
        txtDeductible.Text = "0,00"; txtNonDeductible.Text = "0,00";
        if (_types.Count > 0) cmbInvoiceType.SelectedIndex = 0;
        if (_partners.Count > 0) cmbPartner.SelectedIndex = 0;
    }

    private void LoadEditor(VatBookRow r)
    {
        _manualNew = false;
        _editing = r;
        editTitle.Text = $"STAVKA {r.Rbr} • {r.TipFakOpis}";
        // Selection is by value, so the combos must use the invoice type code and the partner
        // number as their selected values.
        cmbInvoiceType.SelectedValue = r.TipFak;
        cmbPartner.SelectedValue = r.SifKom;
        txtInvoiceNumber.Text = r.BrFak;
        dpInvoiceDate.SelectedDate = r.DatFak;
        dpTaxDate.SelectedDate = r.Datum;
        txtBase.Text = r.Osnovica.ToString("N2");
        txtVat.Text = r.Pdv.ToString("N2");
        txtTotal.Text = r.IznosSaPdv.ToString("N2");
        txtDeductible.Text = r.PdvZaOdbiti.ToString("N2");
        txtNonDeductible.Text = r.PdvNeOdbiti.ToString("N2");
    }

    private void NewManual_Click(object s, RoutedEventArgs e) => NewManual();
    private async void SaveManual_Click(object s, RoutedEventArgs e)
    {
        if (await BlockIfLockedAsync("Snimanje stavke")) return;
        try
        {
            // KUF checks five amount boxes and KIF three. Empty boxes pass and are later read as 0
            // by `Dec`.
            if ((_tip == "U" ? new[] { txtBase, txtVat, txtTotal, txtDeductible, txtNonDeductible } : new[] { txtBase, txtVat, txtTotal })
                .Any(box => !string.IsNullOrWhiteSpace(box.Text) && !DecimalInput.TryParse(box.Text, out _)))
                throw new InvalidOperationException("Provjerite iznose u KUF/KIF stavci. Primjer: 702,20.");
            var obj = Obj();
            // An existing row is changed in place and saved; `_manualNew` tells the service
            // whether it is new.
            var r = _editing ?? new VatBookRow();
            r.Tip = _tip;
            r.TipObj = obj.TipObj;
            r.SifObj = obj.SifObj;
            // The row's `Dio` (month part) is the filter month, or else the invoice date's month.
            r.Dio = Month() ?? (dpInvoiceDate.SelectedDate ?? DateTime.Today).Month;
            r.TipKom = "K";
            // Zero is stored when no partner is selected.
            r.SifKom = cmbPartner.SelectedValue is int sif ? sif : 0;
            r.KomitentNaziv = (cmbPartner.SelectedItem as LookupItem)?.Name ?? "";
            r.TipFak = cmbInvoiceType.SelectedValue?.ToString() ?? "O";
            r.BrFak = txtInvoiceNumber.Text.Trim();
            r.DatFak = dpInvoiceDate.SelectedDate ?? DateTime.Today;
            // Without a tax date, the invoice date is used.
            r.Datum = dpTaxDate.SelectedDate ?? r.DatFak;
            r.Osnovica = Dec(txtBase.Text);
            r.Pdv = Dec(txtVat.Text);
            r.IznosSaPdv = Dec(txtTotal.Text);
            // Deductible and non-deductible VAT exist only in KUF; KIF rows always get 0.
            r.PdvZaOdbiti = _tip == "U" ? Dec(txtDeductible.Text) : 0;
            r.PdvNeOdbiti = _tip == "U" ? Dec(txtNonDeductible.Text) : 0;
            await _svc.SaveManualAsync(r, _manualNew);
            // After saving, the list is reloaded and the editor cleared, so a second click cannot
            // save the same data again.
            await LoadAsync();
            NewManual();
            MessageBox.Show("Stavka je snimljena u postojeću KIF/KUF strukturu.", "KIF/KUF");
        }
        catch(Exception ex){ MessageBox.Show(ex.Message,"KIF/KUF",MessageBoxButton.OK,MessageBoxImage.Error); }
    }

    private async void DeleteManual_Click(object s, RoutedEventArgs e)
    {
        if (await BlockIfLockedAsync("Brisanje stavke")) return;
        // Deletion needs a loaded row; in new-item mode nothing happens.
        if(_editing==null)return;
        if(MessageBox.Show("Obrisati odabranu stavku?","KIF/KUF",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        try{ await _svc.DeleteManualAsync(_editing); await LoadAsync(); NewManual(); }
        catch(Exception ex){ MessageBox.Show(ex.Message,"KIF/KUF",MessageBoxButton.OK,MessageBoxImage.Error); }
    }

    private void Amount_TextChanged(object s, TextChangedEventArgs e)
    {
        // Skips events raised while the window is still being built.
        if(!IsLoaded)return;
        // The total is always recalculated as base plus VAT; for example, 100,00 and 17,00 give
        // 117,00. Unreadable text counts as 0.
        var net=Dec(txtBase.Text); var vat=Dec(txtVat.Text); txtTotal.Text=(net+vat).ToString("N2");
    }

    /// <summary>
    /// Printing uses the filtered `_visible` rows, so it matches what the grid shows.
    /// </summary>
    private void Print_Click(object s, RoutedEventArgs e) =>
        VatBookPrintService.Show(this, _tip, _visible.ToList(), Obj(), Month(), dpFrom.SelectedDate, dpTo.SelectedDate);

    private async void Excel_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var month = Month();
            // The spreadsheet layout is per tax month, so "Svi" is rejected.
            if (month is null)
            {
                MessageBox.Show("Za Excel KUF/KIF odaberite jedan poreski mjesec.", "KIF/KUF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
            var pdv = await UioEvidenceExportService.GetCompanyPdvNumberAsync();
            var custom = _tip == "U";
            var fileName = VatBookExcelService.SuggestedFileName(pdv, year, month.Value, custom);
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = fileName };
            if (dialog.ShowDialog() != true) return;
            // Exports `_all`, ignoring the search and severity filters.
            await VatBookExcelService.ExportAsync(dialog.FileName, _tip, _all,
                year, month.Value);
            MessageBox.Show("Excel je sačuvan u istom rasporedu kao dostavljeni KUF/KIF primjer.", "KIF/KUF");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "KIF/KUF", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Csv_Click(object s, RoutedEventArgs e)
    {
        // Without a month, the name uses "period"; the CSV export writes only the visible rows.
        var dialog = new Microsoft.Win32.SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName=$"{(_tip=="U"?"KUF":"KIF")}_{AppSession.Firma?.BazaGodina}_{Month()?.ToString("00")??"period"}.csv"};
        if(dialog.ShowDialog()!=true)return;
        try{ await _svc.ExportCsvAsync(dialog.FileName,_tip,_visible); MessageBox.Show("CSV je sačuvan.","KIF/KUF"); }
        catch(Exception ex){ MessageBox.Show(ex.Message); }
    }

    private async void Uio_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var month = Month();
            if (month is null)
            {
                MessageBox.Show("UIO e-Evidencije se dostavljaju za jedan poreski mjesec. Odaberite mjesec prije izvoza.", "UIO e-Evidencije", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
            var company = await UioEvidenceExportService.GetCompanyPdvNumberAsync();
            // The company VAT number must have exactly 12 characters before any file is chosen.
            if (company.Length != 12)
            {
                MessageBox.Show("PDV broj firme mora imati 12 cifara. Unesite ga u Firma / memorandum → Podaci firme i sačuvajte.", "UIO e-Evidencije", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var purchase = _tip == "U";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "UIO CSV (*.csv)|*.csv",
                FileName = UioEvidenceExportService.SuggestedFileName(company, year, month.Value, purchase)
            };
            if (dialog.ShowDialog() != true) return;
            await UioEvidenceExportService.ExportAsync(dialog.FileName, _tip, _all, year, month.Value);
            // Records the export for the month and the current object, then refreshes the status
            // line.
            VatPeriodStateService.RecordUioExport(year, month.Value, Obj().TipObj, Obj().SifObj, dialog.FileName);
            await UpdatePeriodStateAsync();
            MessageBox.Show($"UIO {(purchase ? "e-Nabavke" : "e-Isporuke")} datoteka je kreirana po tehničkom uputstvu.\n\n{Path.GetFileName(dialog.FileName)}", "UIO e-Evidencije", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "UIO e-Evidencije", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Pdv_Click(object s, RoutedEventArgs e)
    {
        // Defaults to the current month when "Svi" is selected, and always covers all objects.
        var month = Month() ?? DateTime.Today.Month;
        var dlg = new PdvReturnWindow(AppSession.Firma?.BazaGodina ?? DateTime.Today.Year, month, new VatBookObject{TipObj="*",SifObj=-1,Naziv="SVI OBJEKTI"}){Owner=this};
        dlg.ShowDialog();
    }

    private void UioValidate_Click(object s, RoutedEventArgs e)
    {
        var purchase = _tip == "U";
        // Checks every loaded row against the UIO rules for the current book.
        var errors = UioEvidenceExportService.Validate(_all, purchase);
        if (errors.Count == 0)
        {
            MessageBox.Show($"UIO provjera je prošla. {_all.Count} stavki nema strukturnih grešaka za {(purchase?"e-Nabavke":"e-Isporuke")}.\n\nNapomena: naziv datoteke i PDV broj firme dodatno se provjeravaju pri izvozu.", "UIO provjera", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else MessageBox.Show($"UIO provjera: {errors.Count} grešaka.\n\n" + string.Join("\n", errors.Take(30)) + (errors.Count>30?$"\n... još {errors.Count-30} grešaka.":""), "UIO provjera", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async void Control_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Works with either a month or the date range, unlike the lock and export actions.
            var period = Period();
            var obj = Obj();
            var kif = await _svc.LoadAsync("I", obj.TipObj, obj.SifObj, null, period.From, period.To);
            var kuf = await _svc.LoadAsync("U", obj.TipObj, obj.SifObj, null, period.From, period.To);
            var c = await _svc.ControlAgainstLedgerAsync(period.From, period.To, kif, kuf);
            // Passes when both differences are within 0.02 and there are no errors. For example,
            // 0.01 and -0.02 with no errors gives the information icon, while a 0.03 difference
            // gives a warning.
            var tolerance = Math.Abs(c.DiffOut) <= 0.02m && Math.Abs(c.DiffIn) <= 0.02m && c.Errors==0;
            MessageBox.Show(
                $"KONTROLA PDV / GK\nPeriod: {period.From:dd.MM.yyyy} - {period.To:dd.MM.yyyy}\n\n" +
                $"KIF izlazni PDV: {c.KifPdv:N2}\nGK izlazni PDV: {c.GkIzlazniPdv:N2}\nRAZLIKA: {c.DiffOut:N2}\n\n" +
                $"KUF odbitni PDV: {c.KufOdbitniPdv:N2}\nGK ulazni PDV: {c.GkUlazniPdv:N2}\nRAZLIKA: {c.DiffIn:N2}\n\n" +
                $"Greške u knjigama: {c.Errors}\nUpozorenja: {c.Warnings}",
                "Kontrola KIF/KUF prema GK", MessageBoxButton.OK,
                tolerance ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"Kontrola",MessageBoxButton.OK,MessageBoxImage.Error);}
    }

    private async void PeriodControl_Click(object s, RoutedEventArgs e)
    {
        var month = Month();
        if (month is null)
        {
            MessageBox.Show("Za završnu kontrolu PDV-a odaberite jedan mjesec.",
                "Kontrola perioda", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
            var obj = new VatBookObject { TipObj = "*", SifObj = -1, Naziv = "SVI OBJEKTI" };
            // Always runs for all objects, the same scope the month lock uses.
            var result = await new VatPeriodControlService().RunAsync(year, month.Value, obj);
            var state = VatPeriodStateService.Load(year, month.Value, "*", -1);
            // Compares the control run's fresh rows with the lock state, to spot changes made
            // after locking.
            var changed = VatPeriodStateService.IsChangedAfterLock(state, result.Kif, result.Kuf);
            var lockText = state.Locked
                ? (changed ? "\n\nPAŽNJA: period je zaključan, ali je sadržaj KIF/KUF naknadno promijenjen izvan ovog modula."
                    : $"\n\nPeriod je zaključan: {state.LockedAt:dd.MM.yyyy HH:mm}.")
                : "\n\nPeriod još nije zaključan.";
            MessageBox.Show(string.Join("\n", result.Report.Messages) +
                $"\n\nKIF: {result.Report.KifCount} • KUF: {result.Report.KufCount}" +
                $"\nPDV 51: {result.Report.Pdv51:N2} • PDV 61: {result.Report.Pdv61:N2} • Razlika 71: {result.Report.Pdv71:N2}" + lockText,
                "Završna kontrola PDV perioda", MessageBoxButton.OK,
                result.Report.Ready && !changed ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kontrola perioda", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void PeriodLock_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var month = Month();
            if (month is null)
            {
                MessageBox.Show("Odaberite mjesec.");
                return;
            }
            var year = AppSession.Firma?.BazaGodina ?? DateTime.Today.Year;
            var obj = new VatBookObject { TipObj = "*", SifObj = -1, Naziv = "SVI OBJEKTI" };

            // The button toggles: a locked month is offered for unlocking after a confirmation,
            // and no control run is done.
            if (VatPeriodStateService.Load(year, month.Value, obj.TipObj, obj.SifObj).Locked)
            {
                if (MessageBox.Show("Otključati PDV period? Nakon toga će kroz ovaj WPF modul ponovo biti moguće mijenjati KIF/KUF.",
                    "Otključavanje perioda", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                VatPeriodStateService.Unlock(year, month.Value, obj.TipObj, obj.SifObj);
                await UpdatePeriodStateAsync();
                return;
            }

            var control = await new VatPeriodControlService().RunAsync(year, month.Value, obj);
            // Locking is refused while the final control reports errors; the first 20 messages are
            // shown.
            if (!control.Report.Ready)
            {
                MessageBox.Show("Period se ne može zaključati dok završna kontrola ima greške.\n\n" +
                    string.Join("\n", control.Report.Messages.Take(20)),
                    "Zaključavanje perioda", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Warnings do not block locking but need explicit confirmation.
            if (control.Report.Warnings > 0)
            {
                if (MessageBox.Show(
                        $"Kontrola nema grešaka, ali ima {control.Report.Warnings} upozorenja. Ipak zaključati period?",
                        "Zaključavanje perioda", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            // The control run's KIF and KUF rows are handed to `Lock`. `CurrentStateAsync` later
            // passes freshly loaded rows with this state to `IsChangedAfterLock`.
            VatPeriodStateService.Lock(year, month.Value, obj.TipObj, obj.SifObj, control.Kif, control.Kuf);
            await UpdatePeriodStateAsync();
            MessageBox.Show("PDV period je lokalno zaključan. Fingerprint će upozoriti ako ga stari Finans ili drugi program naknadno promijeni.",
                "PDV period", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "PDV period", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Input that does not parse becomes 0, so the total and save paths never throw on bad amount
    /// text.
    /// </summary>
    private static decimal Dec(string? s)
        => DecimalInput.TryParse(s, out var value) ? value : 0m;
}
