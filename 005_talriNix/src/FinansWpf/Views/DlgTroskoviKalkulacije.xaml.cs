/*
 * Lets the user enter dependent costs for a goods receipt, spread them over the receipt items and
 * write the result back into those items. The constructor copies the incoming costs and records,
 * for each item, the base cost left after removing the share the existing costs already gave it.
 * IzracunajRaspodjelu does the spreading both for that baseline and for the final apply, so
 * applying without changes keeps each item's cost wherever quantity is not zero. Adding, editing
 * and deleting only change Troskovi; the items are changed only in Primijeni_Click, which then
 * closes the dialog with a true result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using talriNix.Shared.Numbers;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Win32;

namespace FinansWpf.Views;

/// <summary>
/// Kalkulacija troškova uz ulaz: zavisni troškovi — prevoz, špedicija,
/// carina... Troškovi se ovdje ručno unose.
///
/// Troškovi se raspoređuju po stavkama (Rbr) u ovom prozoru. Primjena upisuje
/// zavisni trošak po jedinici, nabavnu cijenu i RUC % u stavke.
/// </summary>
public partial class DlgTroskoviKalkulacije : Window
{
    /// <summary>
    /// Items are copied into a list once, so their order and count stay fixed; the last item in
    /// this order takes every rounding remainder.
    /// </summary>
    public List<RobnaStavka> Stavke { get; }
    /// <summary>
    /// Holds the working copies of the costs and is bound to the grid, so adds and removals show at
    /// once.
    /// </summary>
    public ObservableCollection<KalkulacijaTrosak> Troskovi { get; } = new();

    // RobnaStavka.ZavisniTrosak (Zt) je trošak po jedinici koji može već sadržavati
    // ranije raspoređene troškove. Pri otvaranju se po stavci čuva bazni dio
    // (ukupni trošak stavke bez raspodjele postojećih troškova), a pri primjeni
    // se piše Zt = bazni + raspodjela ovog prozora.
    private readonly Dictionary<int, double> _bazniRucniZt = new();

    public DlgTroskoviKalkulacije(IEnumerable<RobnaStavka> stavke,
        IEnumerable<KalkulacijaTrosak> postojeci)
    {
        InitializeComponent();

        // Must be set before IzracunajRaspodjelu below, which reads Stavke; a repeated Rbr makes
        // the ToDictionary call there throw.
        Stavke = stavke.ToList();
        // Each cost is copied into a new object, so adding, editing and deleting here work on
        // these copies, not on the caller's objects.
        foreach (var t in postojeci)
            Troskovi.Add(new KalkulacijaTrosak
            {
                Id = t.Id,
                Vrsta = t.Vrsta,
                Iznos = t.Iznos,
                Raspodjela = t.Raspodjela,
                Napomena = t.Napomena
            });

        // Bazni trošak po stavci = ukupni trošak stavke umanjen za raspodjelu postojećih troškova
        var postojeciDodjeljeni = IzracunajRaspodjelu(Troskovi);
        foreach (var s in Stavke)
        {
            double trosakStavke = s.ZavisniTrosak * s.Kolicina;
            double udioStavke = postojeciDodjeljeni.GetValueOrDefault(s.Rbr);
            // Example: Zt 2 and quantity 10 give 20; if the existing costs allocate 15 to this
            // item, 5 is stored as its base. The stored value is a total for the item, not a
            // per-unit cost.
            _bazniRucniZt[s.Rbr] = trosakStavke - udioStavke;
        }

        cmbVrsta.ItemsSource = new[] { "Prevoz", "Špedicija", "Carina", "Osiguranje",
            "Manipulativni troškovi", "Skladištenje", "Ostalo" };
        cmbVrsta.SelectedIndex = 0;
        cmbRaspodjela.ItemsSource = new[] { "Po fakturnoj vrijednosti", "Po količini",
            "Jednako po stavkama" };
        cmbRaspodjela.SelectedIndex = 0;
        grid.ItemsSource = Troskovi;
        OsvjeziUkupno();
    }

    private bool PdvJeJci()
    {
        var cmb = FindName("cmbDokVrsta") as ComboBox;
        var vrsta = cmb?.SelectedItem?.ToString() ?? (FindName("cmbDokVrsta") as ComboBox)?.Text;
        return vrsta != null && vrsta.Trim().Equals("JCI", StringComparison.OrdinalIgnoreCase);
    }

    private void PdvDokument_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (FindName("PdvKalkulatorButton") is Button btn)
        {
            btn.IsEnabled = true;
            btn.Content = PdvJeJci() ? "Osnovica iz PDV-a (JCI)" : "Preračun PDV-a";
        }
    }

    private void PdvKalkulator_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // For JCI documents the base is read from txtJciOsnovica when that field exists,
            // otherwise from the amount field.
            var txtOsnovica = PdvJeJci()
                ? FindName("txtJciOsnovica") as TextBox ?? txtIznos
                : txtIznos;
            // A blank field counts as zero; any exception from parsing or from the dialog ends in
            // the warning below.
            decimal osnovica = string.IsNullOrWhiteSpace(txtOsnovica.Text)
                ? 0m : PdvTroskaObracun.Procitaj(txtOsnovica.Text);
            var txtPdv = FindName("txtPdv") as TextBox;
            decimal? pdv = txtPdv != null && !string.IsNullOrWhiteSpace(txtPdv.Text)
                ? PdvTroskaObracun.Procitaj(txtPdv.Text) : null;

            var dlg = new DlgPdvTroska(osnovica, pdv, PdvJeJci()) { Owner = this };
            // Cancelling the dialog leaves both fields as they were.
            if (dlg.ShowDialog() != true) return;

            txtOsnovica.Text = dlg.Rezultat.Osnovica.ToString("N2");
            if (txtPdv != null) txtPdv.Text = dlg.Rezultat.Pdv.ToString("N2");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Preračun PDV-a",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Enter prelazi na sljedeće aktivno polje unosa; na dugmetu ga pokreće.
    private void UnosEnter_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter with a modifier passes through; plain Enter is consumed even when focus is outside
        // the listed fields.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        e.Handled = true;

        if (Keyboard.FocusedElement is Button btn)
        {
            btn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            return;
        }

        // Fixed order by control name; names that are not found and controls that are disabled or
        // hidden are dropped, so the order follows what the form shows.
        var polja = new[] { "cmbDokVrsta", "cmbVrsta", "txtIznos", "txtBrojDok", "txtDatumDok",
                "txtTipKom", "txtSifKom", "txtJciOsnovica", "txtPdv", "txtPdvOdbitak",
                "txtKontoTroska", "chkUNc", "chkUJci", "chkKuf", "cmbRaspodjela",
                "txtNapomena", "DodajTrosakButton" }
            .Select(n => FindName(n))
            .OfType<Control>()
            .Where(c => c.IsEnabled && c.IsVisible)
            .ToArray();

        int idx = Array.FindIndex(polja, c => c.IsKeyboardFocusWithin);
        if (idx < 0 || polja.Length == 0) return;

        if (polja[idx] is ComboBox cmb) cmb.IsDropDownOpen = false;
        // The modulo wraps from the last field back to the first.
        var sljedece = polja[(idx + 1) % polja.Length];
        sljedece.Focus();
        if (sljedece is TextBox tb) tb.SelectAll();
    }

    /// <summary>
    /// Empty or unparseable text counts as 0, which Dodaj_Click then rejects.
    /// </summary>
    private static double D(string? s) => DecimalInput.TryParseDouble(s, out var v) ? v : 0;

    private void OsvjeziUkupno()
    {
        txtUkupno.Text = $"Ukupni troškovi: {Troskovi.Sum(x => x.Iznos):N2} KM";
    }

    private void Dodaj_Click(object sender, RoutedEventArgs e)
    {
        double iznos = D(txtIznos.Text);
        if (iznos <= 0) { MessageBox.Show("Unesi iznos troška veći od nule."); return; }

        // Raspodjela keeps the combo text; IzracunajRaspodjelu matches it by exact string, and any
        // other text is spread by invoice value.
        Troskovi.Add(new KalkulacijaTrosak
        {
            Vrsta = (cmbVrsta.Text ?? "").Trim(),
            Iznos = Math.Round(iznos, 2),
            Raspodjela = cmbRaspodjela.Text,
            Napomena = txtNapomena.Text.Trim()
        });
        txtIznos.Text = ""; txtNapomena.Text = "";
        OsvjeziUkupno();
    }

    private void Obrisi_Click(object sender, RoutedEventArgs e)
    {
        if (grid.SelectedItem is KalkulacijaTrosak t) Troskovi.Remove(t);
        OsvjeziUkupno();
    }

    private void Izmijeni_Click(object sender, RoutedEventArgs e)
    {
        // Editing moves the selected cost back into the input fields and removes it from the list;
        // it returns only when added again with Dodaj.
        if (grid.SelectedItem is not KalkulacijaTrosak t) return;

        cmbVrsta.Text = t.Vrsta;
        txtIznos.Text = t.Iznos.ToString("N2");
        cmbRaspodjela.Text = t.Raspodjela;
        txtNapomena.Text = t.Napomena;
        Troskovi.Remove(t);
        OsvjeziUkupno();
    }

    // Koliko svaka stavka (po Rbr) dobiva od svih troškova.
    // Udjeli se zaokružuju na 2 decimale, a ostatak ide na zadnju stavku.
    private Dictionary<int, double> IzracunajRaspodjelu(IEnumerable<KalkulacijaTrosak> troskovi)
    {
        var dodijeljenoPoRbr = Stavke.ToDictionary(s => s.Rbr, _ => 0.0);
        // With no items there is nothing to split onto, so every cost is ignored.
        if (Stavke.Count == 0) return dodijeljenoPoRbr;

        // Costs with a zero or negative amount are skipped.
        foreach (var t in troskovi.Where(x => x.Iznos > 0))
        {
            // Ponder po kojem stavke dijele ovaj trošak (zadano: po fakturnoj vrijednosti)
            Func<RobnaStavka, double> ponder = t.Raspodjela switch
            {
                "Po količini" => s => Math.Abs(s.Kolicina),
                "Jednako po stavkama" => _ => 1,
                _ => s => Math.Abs(s.FakturnaVrijednost),
            };

            double ukupnoPonder = Stavke.Sum(ponder);
            // fallback ako je ponder 0 (npr. sve stavke kol=0)
            bool fallback = ukupnoPonder <= 0;
            // When all weights are zero, each item weighs 1, which gives an equal split.
            if (fallback) ukupnoPonder = Stavke.Count;

            double zbroj = 0;
            for (int i = 0; i < Stavke.Count; i++)
            {
                var s = Stavke[i];
                double dio = fallback ? 1 : ponder(s);
                double udio;
                // Example: 100 split equally over three items gives 33.33, 33.33 and then 100 −
                // 66.66 = 33.34, so the shares add up to the cost.
                if (i == Stavke.Count - 1)
                    udio = Math.Round(t.Iznos - zbroj, 2); // ostatak na zadnju stavku
                else
                    udio = Math.Round(t.Iznos * dio / ukupnoPonder, 2);
                dodijeljenoPoRbr[s.Rbr] += udio;
                zbroj += udio;
            }
        }
        return dodijeljenoPoRbr;
    }

    private void Primijeni_Click(object sender, RoutedEventArgs e)
    {
        // An empty item list stops here, before any item is changed or the dialog is closed.
        if (Stavke.Count == 0) { MessageBox.Show("Kalkulacija nema stavki."); return; }

        var dodjeljenoPoRbr = IzracunajRaspodjelu(Troskovi);
        foreach (var s in Stavke)
        {
            // Baza (trošak stavke pri otvaranju) + udio ovog prozora
            double bazni = _bazniRucniZt.GetValueOrDefault(s.Rbr);
            double ucinjeno = bazni + dodjeljenoPoRbr.GetValueOrDefault(s.Rbr);
            // Example: a base of 5 plus a new share of 25 gives 30, and with quantity 10 Zt
            // becomes 3 per unit; a zero quantity forces Zt to 0.
            s.ZavisniTrosak = s.Kolicina == 0 ? 0 : ucinjeno / s.Kolicina;
            s.Nc = s.Fc + s.ZavisniTrosak;
            // Ruc % iz cijene bez PDV-a i NC
            double oslobodjena = s.PdvProc > 0 && s.Cijena > 0
                ? s.Cijena / (1 + s.PdvProc / 100) : s.Cijena;
            // Example: price 117 with 17 % VAT gives 100 net; with Nc 80 the margin is 100 × (100
            // − 80) / 80 = 25 %.
            s.Ruc = s.Nc != 0 ? 100 * (oslobodjena - s.Nc) / s.Nc : 0;
        }
        // Setting DialogResult closes a window opened with ShowDialog and reports success.
        DialogResult = true;
    }
}
