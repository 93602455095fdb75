/*
 * Lets the user pick a file of workers, reads it into rows, flags which workers already exist, and
 * saves the ticked new ones with defaults taken from the form. The list of rows in _rows is the
 * shared state. Browse_Click fills it and binds it to the grid. Summary and ShowDefaults read it
 * to update the counts, the Import button and the defaults text. Import_Click saves the selected
 * rows one at a time, writes each outcome back onto its row, and closes with DialogResult true if
 * at least one worker was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using talriNix.Services;

namespace talriNix.Views;

public partial class PayrollImportWindow : Window
{
    private readonly PayrollService _svc = new();
    /// <summary>
    /// This list is bound to the grid. Each browse replaces it, and a failed read resets it to
    /// empty so the counts and the Import button clear.
    /// </summary>
    private List<ImportWorkerRow> _rows = new();

    public PayrollImportWindow()
    {
        InitializeComponent();
        dpZaposlenje.SelectedDate = DateTime.Today;
        // The defaults text is first filled once the window is loaded, and ShowDefaults also
        // returns early while the text block is still null.
        Loaded += (_, _) => ShowDefaults();
    }

    private ImportDefaults Defaults()
    {
        // If parsing fails, sd stays 0. Hours outside 1–12 fall back to 8, so "14" gives 8 and "6"
        // stays 6. The entity falls back to "FBiH" and the job title to "Radnik".
        int.TryParse(txtDnevno.Text, out var sd);
        return new ImportDefaults
        {
            DatumZaposlenja = dpZaposlenje.SelectedDate ?? DateTime.Today,
            Entitet = (cmbEntitet.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "FBiH",
            RadnoMjesto = string.IsNullOrWhiteSpace(txtRM.Text) ? "Radnik" : txtRM.Text.Trim(),
            DnevnoSati = sd is > 0 and <= 12 ? sd : 8,
        };
    }

    // Pokaži šta će se upisati radnicima da korisnik vidi prije uvoza
    private void ShowDefaults()
    {
        if (txtDefaults == null) return;
        // The description changes depending on whether any loaded row has a personal deduction
        // above zero.
        txtDefaults.Text = "Upisat će se: " + Defaults().Opis(_rows.Any(r => r.LicniOdbitak > 0));
    }

    // Promjena zadanih vrijednosti osvježava tekst
    private void Defaults_Changed(object s, RoutedEventArgs e) => ShowDefaults();

    private async void Browse_Click(object s, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog
        {
            Filter = "MIP-1023 XML, Excel, CSV|*.xml;*.xlsx;*.csv;*.txt|Svi fajlovi|*.*",
            Title = "Odaberi fajl za uvoz radnika",
        };
        // The bool? result must be exactly true, so cancelling or closing the dialog leaves the
        // current rows untouched.
        if (ofd.ShowDialog(this) != true) return;
        try
        {
            txtFile.Text = ofd.FileName;
            _rows = PayrollWorkerImportService.Read(ofd.FileName);
            var existing = await _svc.GetWorkersAsync(true);
            PayrollWorkerImportService.MarkExisting(_rows, existing);

            // Datum zaposlenja prema prvoj vrijednosti iz fajla
            var first = _rows.Select(r => r.PeriodOd).FirstOrDefault(p => p != null);
            if (first != null) dpZaposlenje.SelectedDate = first.Value;

            grid.ItemsSource = _rows;
            Summary();
            ShowDefaults();
        }
        catch (Exception ex)
        {
            _rows = new List<ImportWorkerRow>();
            grid.ItemsSource = null; Summary();
            MessageBox.Show(this, ex.Message, "Uvoz radnika", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Summary()
    {
        // Statuses are matched as exact strings, so rows marked "Uvezeno" are not counted. Import
        // stays enabled only while at least one row is "Novi".
        int novi = _rows.Count(r => r.Status == "Novi");
        int pos = _rows.Count(r => r.Status == "Već postoji");
        int err = _rows.Count(r => r.Status == "Greška");
        txtSummary.Text = _rows.Count == 0 ? "" : $"Novih: {novi}   Već postoji: {pos}   Grešaka: {err}";
        btnImport.IsEnabled = novi > 0;
    }

    private async void Import_Click(object s, RoutedEventArgs e)
    {
        // Commits any pending grid edit, such as a just-clicked checkbox, so Uvezi is current
        // before rows are selected.
        grid.CommitEdit();
        var sel = _rows.Where(r => r.Uvezi && r.Moze).ToList();
        if (sel.Count == 0) { MessageBox.Show(this, "Nema označenih novih radnika."); return; }

        // Defaults are read once and applied identically to every selected row.
        var def = Defaults();
        if (MessageBox.Show(this, $"Uvesti {sel.Count} novih radnika u program?\n\nPostojeći radnici se ne mijenjaju.\n\nSvima će biti upisano:\n{def.Opis(sel.Any(r => r.LicniOdbitak > 0))}",
                "Potvrda uvoza", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        int ok = 0; var fail = new List<string>();
        btnImport.IsEnabled = false;
        // Each row is saved separately. A failure marks only that row, the loop continues, and
        // rows saved earlier stay saved.
        foreach (var r in sel)
        {
            try
            {
                var (w, c) = PayrollWorkerImportService.ToModels(r, def);
                await _svc.SaveWorkerAsync(w, c);
                // Clearing Uvezi keeps a second Import click from saving this worker again.
                r.Status = "Uvezeno"; r.Uvezi = false;
                r.Poruka = "Uvezeno – dopuniti: adresa, banka/račun, zanimanje, stručna sprema.";
                ok++;
            }
            catch (Exception ex)
            {
                r.Status = "Greška"; r.Poruka = ex.Message;
                fail.Add($"{r.Prezime} {r.Ime}: {ex.Message}");
            }
        }
        // Redraws the grid so the changed statuses and messages on existing rows show.
        grid.Items.Refresh();
        Summary();

        string msg = $"Uvezeno: {ok}" +
                     (fail.Count > 0 ? $"\nNeuspjelo: {fail.Count}\n\n{string.Join("\n", fail.Take(8))}" : "");
        if (ok > 0)
        {
            msg += "\n\nUpisane ZADANE vrijednosti (provjerite ih):\n" +
                   def.Opis(sel.Any(r => r.LicniOdbitak > 0)) +
                   "\n\nVAŽNO – uvezeni radnici NISU potpuni. Dopunite ih (dvoklik na radnika):" +
                   "\n• Adresa i poštanski broj" +
                   "\n• Banka i broj računa" +
                   "\n• Zanimanje i stručna sprema" +
                   "\n• Tačan datum zaposlenja, ako se razlikuje od zadanog" +
                   "\n\nU listi radnika, kolona \"Označeno\" pokazuje šta još nedostaje svakom radniku. Isti spisak zadanih vrijednosti je upisan u napomenu ugovora.";
        }
        MessageBox.Show(this, msg, "Uvoz završen", MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes the window and tells the caller that workers were added.
        if (ok > 0) DialogResult = true;
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
