/*
 * Edits one Komitent record in a modal window. The constructor copies the record into the
 * controls. When the window loads it fills the Opstina list and, for an existing record, reads the
 * mail through the repository. Snimi_Click checks the code and name, writes every control back
 * into the same Komitent instance and sets DialogResult to true, so the caller reads the edits
 * from the Komitent property. Account fields can be picked from a search window by button or by
 * the Apps key. A new Opstina is saved at once, whatever the dialog's result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgKomitentEdit : Window
{
    private readonly FinansRepository _repo;
    private List<Opstina> _opstine = new();

    public DlgKomitentEdit(FinansRepository repo, Komitent k, bool novi)
    {
        InitializeComponent();
        _repo = repo;
        Komitent = k;
        Novi = novi;

        txtSifra.Text = k.Sifra.ToString();
        // Only a new record may have its code typed in; an existing record keeps its code, and its
        // type is locked the same way.
        txtSifra.IsReadOnly = !novi;
        txtNaziv.Text = k.Naziv;
        txtNaziv2.Text = k.Naziv2;
        txtPdvBroj.Text = k.PdvBroj;
        txtAdresa.Text = k.Adresa;
        txtPosta.Text = k.Posta;
        txtMjesto.Text = k.Mjesto;
        txtIdBroj.Text = k.IdBroj;
        txtKonto.Text = k.Konto;
        txtProtuKonto.Text = k.ProtuKonto;
        txtNaziv6.Text = k.Naziv6;
        txtNaziv7.Text = k.Naziv7;
        chkPdv.IsChecked = k.Pdv;

        // Selects the item whose Tag text equals k.Tip; if no item matches, the next line falls
        // back to the first item.
        foreach (ComboBoxItem item in cmbTip.Items)
            if (Convert.ToString(item.Tag) == k.Tip) { cmbTip.SelectedItem = item; break; }
        if (cmbTip.SelectedIndex < 0) cmbTip.SelectedIndex = 0;
        cmbTip.IsEnabled = novi;

        // The repository calls wait for Loaded and run asynchronously. Mail is only read for an
        // existing record.
        Loaded += async (_, _) =>
        {
            await UcitajOpstine(k.SifOpst);
            if (!Novi) await UcitajMailAsync(k.Tip, k.Sifra);
            txtNaziv.Focus();
        };
        cmbOpstina.SelectionChanged += (_, _) => OsvjeziLokaciju();
    }

    /// <summary>Učitava MAIL komitenta. Ako se ne može učitati, polje ostaje zaključano i mail se ne mijenja.</summary>
    private async Task UcitajMailAsync(string tip, int sifra)
    {
        try
        {
            txtMail.Text = await _repo.UcitajMailKomitentaAsync(tip, sifra);
            txtMail.IsEnabled = true;
        }
        catch (Exception ex)
        {
            txtMail.IsEnabled = false;
            MessageBox.Show("MAIL nije učitan i neće biti izmijenjen. " + ex.Message, "E-mail kupca");
        }
    }

    public Komitent Komitent { get; }
    public bool Novi { get; }

    private async Task UcitajOpstine(int sif)
    {
        _opstine = await _repo.DajOpstineAsync();
        cmbOpstina.ItemsSource = _opstine;
        // Prefers the Opstina with the record's code; if none matches, the first entry is taken,
        // or nothing when the list is empty.
        cmbOpstina.SelectedItem = _opstine.FirstOrDefault(x => x.Sifra == sif) ?? _opstine.FirstOrDefault();
        OsvjeziLokaciju();
    }

    private void OsvjeziLokaciju()
    {
        var o = cmbOpstina.SelectedItem as Opstina;
        txtLokacija.Text = o == null ? "Nije odabrana" : $"{o.Lokacija} - {o.LokacijaOpis}";
    }

    private async void NovaOpstina_Click(object s, RoutedEventArgs e)
    {
        // The code comes from the repository before editing. On OK the entry is saved, and the
        // list is reloaded with it selected.
        var o = new Opstina { Sifra = await _repo.DajNovuSifruOpstineAsync() };
        var d = new DlgOpstinaEdit(o, true) { Owner = this };
        if (d.ShowDialog() == true) { await _repo.SnimiOpstinuAsync(o, true); await UcitajOpstine(o.Sifra); }
    }

    private void Vozila_Click(object s, RoutedEventArgs e)
    {
        // Vehicles are opened only for a record that has already been saved.
        if (Novi) { MessageBox.Show("Prvo snimi komitenta, zatim otvori Vozila."); return; }
        new DlgVozilaKomitenta(_repo, Komitent) { Owner = this }.ShowDialog();
    }

    // ---- Odabir konta iz liste ----
    private void PickAccount(System.Windows.Controls.TextBox target)
    {
        // A field holding "0" is passed as empty initial text.
        var win = new talriNix.Views.AccountSearchWindow(target.Text == "0" ? "" : target.Text) { Owner = this };
        if (win.ShowDialog() == true && win.SelectedAccount != null)
        {
            target.Text = win.SelectedAccount.Konto;
            target.Focus();
            target.SelectAll();
        }
    }

    private void Konto_Click(object s, RoutedEventArgs e) => PickAccount(txtKonto);
    private void ProtuKonto_Click(object s, RoutedEventArgs e) => PickAccount(txtProtuKonto);

    private void Konto_KeyDown(object s, KeyEventArgs e)
    {
        // Apps is the context-menu key; marking it handled keeps it from being processed further.
        if (e.Key == Key.Apps) { e.Handled = true; PickAccount(txtKonto); }
    }

    private void ProtuKonto_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Apps) { e.Handled = true; PickAccount(txtProtuKonto); }
    }

    private void Snimi_Click(object s, RoutedEventArgs e)
    {
        // Falls back to "K" when no item is selected or its Tag is null.
        var tip = cmbTip.SelectedItem is ComboBoxItem tipItem ? Convert.ToString(tipItem.Tag) ?? "K" : "K";
        // Rejects non-numeric or negative codes such as "12a" or "-5".
        if (!int.TryParse(txtSifra.Text.Trim(), out var sif) || sif < 0)
        { MessageBox.Show("Neispravna šifra."); return; }
        if (string.IsNullOrWhiteSpace(txtNaziv.Text))
        { MessageBox.Show("Unesi naziv komitenta."); return; }

        Komitent.Tip = tip;
        Komitent.Sifra = sif;
        Komitent.Naziv = txtNaziv.Text.Trim();
        Komitent.Naziv2 = txtNaziv2.Text.Trim();
        Komitent.PdvBroj = txtPdvBroj.Text.Trim();
        Komitent.Adresa = txtAdresa.Text.Trim();
        Komitent.Posta = txtPosta.Text.Trim();
        Komitent.Mjesto = txtMjesto.Text.Trim();
        Komitent.IdBroj = txtIdBroj.Text.Trim();
        Komitent.Konto = txtKonto.Text.Trim();
        Komitent.ProtuKonto = txtProtuKonto.Text.Trim();
        // With no Opstina selected, 0 is stored.
        Komitent.SifOpst = (cmbOpstina.SelectedItem as Opstina)?.Sifra ?? 0;
        Komitent.Naziv6 = txtNaziv6.Text.Trim();
        Komitent.Naziv7 = txtNaziv7.Text.Trim();
        Komitent.Pdv = chkPdv.IsChecked == true;
        try
        {
            // A disabled field means the mail was not loaded, so null is stored. If validation
            // throws, the dialog stays open, but the fields assigned above are already changed on
            // Komitent.
            Komitent.Mail = txtMail.IsEnabled
                ? talriNix.Shared.Invoices.CustomerContact.Validate(txtMail.Text)
                : null; // ne diramo mail koji nismo učitali ni vidjeli
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "E-mail kupca");
            return;
        }
        DialogResult = true;
    }
}
