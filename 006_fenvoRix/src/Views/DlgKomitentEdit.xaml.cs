/*
 * Edits one customer record in a modal window. The constructor fills the controls from the passed
 * Komitent, and Loaded then loads municipalities and the current mail. In new-entry mode, every
 * change of code or type goes through UcitajSifruAsync, which looks the record up and refills all
 * fields. A semaphore lets only one lookup run at a time, and _ucitanaSifra skips repeats of the
 * last key. Snimi_Click finishes any pending lookup, validates, copies the controls back into
 * Komitent and closes with DialogResult true without writing anything itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgKomitentEdit : Window
{
    /// <summary>
    /// Set only when the dialog opens for a new record; it enables code lookup and keeps code and
    /// type editable.
    /// </summary>
    private readonly bool _unosPoSifri;
    private readonly FinansRepository _repo;
    /// <summary>
    /// Key "type/code" of the record now shown, e.g. "K/105", so repeated LostFocus, Enter and Save
    /// calls return at once without fetching again.
    /// </summary>
    private string? _ucitanaSifra;
    /// <summary>
    /// The caller's own instance: lookups overwrite its properties in place, so the caller sees the
    /// loaded or edited data through the same reference.
    /// </summary>
    public  Komitent Komitent { get; }
    public  bool Novi { get; private set; }

    // Sifra + dohvat uradi jedan posao odjednom. Bez ovoga spor odgovor moze
    // prepisati polja drugog/sadasnjeg kupca.
    private readonly SemaphoreSlim _sifraLock = new(1, 1);

    /// <summary>
    /// On failure the mail box is disabled, which makes Snimi_Click set Mail to null instead of
    /// reading stale or empty text; success re-enables it.
    /// </summary>
    private async Task UcitajMailAsync(string tip, int sifra)
    {
        try
        {
            txtMail.Text = await _repo.UcitajMailKomitentaAsync(tip, sifra);
            txtMail.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Ne dopustimo da se prazna ili nepotpuna slika proglasi kao
            // potvrdjen prazan mail pri normalnom snimanju stranice.
            txtMail.IsEnabled = false;
            MessageBox.Show($"MAIL nije učitan i neće biti izmijenjen. {ex.Message}", "E-mail kupca");
        }
    }

    private async Task<bool> UcitajSifruAsync()
    {
        // In edit mode code and type are read-only, so there is nothing to look up.
        if (!_unosPoSifri) return true;
        await _sifraLock.WaitAsync();
        try
        {
            // Uses the Tag of the selected type item, falling back to "K" when nothing is selected
            // or the Tag is null.
            string tip = cmbTip.SelectedItem is System.Windows.Controls.ComboBoxItem ci ? System.Convert.ToString(ci.Tag) ?? "K" : "K";
            string q = txtSifra.Text.Trim();
            string key = tip + "/" + q;
            if (key == _ucitanaSifra) return true;
            // A code such as "12a" or "-3" returns false, which aborts Snimi_Click; the LostFocus
            // and Enter handlers ignore the result.
            if (!int.TryParse(q, out int sif) || sif < 0) return false;

            // Ako se sifra ili tip promijenio tokom dohvata, kasniji odgovor
            // zato mora odmah stati.
            var k = await _repo.DajKomitentaDetaljnoAsync(tip, sif);
            // The user may have typed on during the await, so a response for an old key is dropped
            // and _ucitanaSifra stays unchanged.
            if ((txtSifra.Text.Trim() != q) ||
                (cmbTip.SelectedItem is System.Windows.Controls.ComboBoxItem cd && System.Convert.ToString(cd.Tag) != tip))
                return false;
            // No stored record means a new entry with the typed type and code and default values
            // elsewhere.
            Novi = k is null;
            k ??= new Komitent { Tip = tip, Sifra = sif };

            // Kad se pogodi postojeci kupac, preslikaju se sva njegova
            // svojstva, ne samo polja prikazana na formi.
            foreach (var p in typeof(Komitent).GetProperties().Where(p => p.CanRead && p.CanWrite))
                p.SetValue(Komitent, p.GetValue(k));
            txtNaziv.Text  = k.Naziv;
            txtNaziv2.Text = k.Naziv2;
            txtPdvBroj.Text= k.PdvBroj;
            txtAdresa.Text = k.Adresa;
            txtPosta.Text  = k.Posta;
            txtMjesto.Text = k.Mjesto;
            txtIdBroj.Text = k.IdBroj;
            txtKonto.Text  = k.Konto;
            txtProtuKonto.Text = k.ProtuKonto;
            txtNaziv6.Text = k.Naziv6;
            txtNaziv7.Text = k.Naziv7;
            // A new code has no stored mail, so the box is cleared and enabled.
            if (Novi)
            {
                txtMail.Text = ""; txtMail.IsEnabled = true;
            }
            else await UcitajMailAsync(k.Tip, k.Sifra);
            chkPdv.IsChecked = k.Pdv;
            // An unknown SifOpst leaves no selection, and the location then reads "Nije odabrana".
            cmbOpstina.SelectedItem = _opstine.FirstOrDefault(x => x.Sifra == k.SifOpst);
            OsvjeziLokaciju();
            Title = Novi ? "Novi komitent" : "Postojeći komitent — izmjena";
            // Stored only after every field is filled; after an exception or stale response the
            // key is not stored, so the next call retries.
            _ucitanaSifra = key;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Učitavanje komitenta");
            return false;
        }
        finally { _sifraLock.Release(); }
    }
    /// <summary>
    /// Empty until UcitajOpstine completes during Loaded.
    /// </summary>
    private List<Opstina> _opstine = new();

    public DlgKomitentEdit(FinansRepository repo, Komitent k, bool novi)
    {
        InitializeComponent();
        _repo = repo;
        Komitent = k;
        Novi = novi;
        // Fixed at construction; Novi can flip after a lookup, but the lookup mode does not.
        _unosPoSifri = novi;

        // Popunjavanje polja
        txtSifra.Text = k.Sifra.ToString();
        txtSifra.IsReadOnly = !novi;              // šifra se ne mijenja postojećem kupcu (PK)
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
        foreach (System.Windows.Controls.ComboBoxItem item in cmbTip.Items)
            if (System.Convert.ToString(item.Tag) == k.Tip) { cmbTip.SelectedItem = item; break; }
        // A Tip that matches no item selects the first type.
        if (cmbTip.SelectedIndex < 0) cmbTip.SelectedIndex = 0;
        cmbTip.IsEnabled = novi;

        // A municipality load failure is reported, but mail loading and focusing still run.
        Loaded += async (_, _) =>
        {
            try { await UcitajOpstine(k.SifOpst); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Učitavanje općina"); }
            if (!Novi) await UcitajMailAsync(k.Tip, k.Sifra); // učitaj trenutni mail
            if (_unosPoSifri) { txtSifra.Focus(); txtSifra.SelectAll(); }
            else txtNaziv.Focus();
        };

        // The result is ignored; errors are already shown inside the lookup.
        txtSifra.LostFocus += async (_, _) => await UcitajSifruAsync();
        txtSifra.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await UcitajSifruAsync();
            txtNaziv.Focus();
        };
        // Promjena prefiksa pomjera gustu sifru u drugi namjenski slog.
        cmbTip.SelectionChanged += async (_, _) => { if (IsLoaded) await UcitajSifruAsync(); };

        cmbOpstina.SelectionChanged += (_, _) => OsvjeziLokaciju();
    }

    private async Task UcitajOpstine(int sif)
    {
        _opstine = await _repo.DajOpstineAsync();
        cmbOpstina.ItemsSource = _opstine;
        // Falls back to the first municipality when sif matches none, e.g. SifOpst 0 on a new
        // record.
        cmbOpstina.SelectedItem = _opstine.FirstOrDefault(x => x.Sifra == sif) ?? _opstine.FirstOrDefault();
        OsvjeziLokaciju();
    }

    private void OsvjeziLokaciju()
    {
        txtLokacija.Text = cmbOpstina.SelectedItem is Opstina o ? $"{o.Lokacija} - {o.LokacijaOpis}" : "Nije odabrana";
    }

    // Dugme Lokacija pored - dodaje novu opstinu/lokaciju i vraca je u combo
    private async void NovaOpstina_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The new code is fetched before the dialog opens; if the dialog is cancelled nothing
            // is saved.
            var o = new Opstina { Sifra = await _repo.DajNovuSifruOpstineAsync() };
            if (new DlgOpstinaEdit(o, true) { Owner = this }.ShowDialog() == true)
            {
                // Odmah snima; tek onda osvjezava pregled.
                await _repo.SnimiOpstinuAsync(o, true);
                await UcitajOpstine(o.Sifra);
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Nova općina"); }
    }

    private void Vozila_Click(object s, RoutedEventArgs e)
    {
        // Novi stays true until a lookup finds an existing record or the caller reopens the dialog
        // for an existing one.
        if (Novi) { MessageBox.Show("Prvo snimi komitenta, zatim otvori Vozila."); return; }
        new DlgVozilaKomitenta(_repo, Komitent) { Owner = this }.ShowDialog();
    }

    private async void Snimi_Click(object s, RoutedEventArgs e)
    {
        // Completes any lookup for the current code first, so fields of a different record are not
        // saved under this code.
        if (!await UcitajSifruAsync()) return;
        string tip = cmbTip.SelectedItem is System.Windows.Controls.ComboBoxItem ci ? System.Convert.ToString(ci.Tag) ?? "K" : "K";
        if (!int.TryParse(txtSifra.Text.Trim(), out int sif) || sif < 0)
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
        // Saves 0 when no municipality is selected.
        Komitent.SifOpst = (cmbOpstina.SelectedItem as Opstina)?.Sifra ?? 0;
        Komitent.Naziv6 = txtNaziv6.Text.Trim();
        Komitent.Naziv7 = txtNaziv7.Text.Trim();
        Komitent.Pdv = chkPdv.IsChecked == true;
        // A Validate exception shows its message and returns, leaving the dialog open with
        // DialogResult unset.
        try { Komitent.Mail = txtMail.IsEnabled ? talriNix.Shared.Invoices.CustomerContact.Validate(txtMail.Text) : null; }
        catch (Exception ex) { MessageBox.Show(ex.Message, "E-mail kupca"); return; }
        DialogResult = true;   // zatvori; poziv nakon ShowDialog() snimi u bazu
    }
}
