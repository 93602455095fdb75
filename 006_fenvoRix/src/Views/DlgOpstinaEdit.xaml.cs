/*
 * Edits an Opstina object in place. The constructor copies its values into the fields and locks
 * the code field unless the record is new. The save handler validates the input, writes back into
 * the same object and closes with DialogResult true, so the caller reads the changes from the
 * object it passed in.
 */
using System.Windows;
using FinansWpf.Models;

namespace FinansWpf.Views;

/// <summary>Šifra/naziv opštine + lokacija.</summary>
public partial class DlgOpstinaEdit : Window
{
    public Opstina Opstina { get; }
    public DlgOpstinaEdit(Opstina o, bool nova)
    {
        InitializeComponent();
        Opstina = o;
        txtSifra.Text = o.Sifra.ToString();
        txtSifra.IsReadOnly = !nova;     // šifra je ključ — pri izmjeni zaključana
        txtNaziv.Text = o.Naziv;
        cmbLokacija.SelectedIndex = Math.Clamp(o.Lokacija, 0, 3);
    }

    private void Snimi_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(txtSifra.Text, out var s) || s < 0)
        { MessageBox.Show("Neispravna šifra."); return; }
        if (string.IsNullOrWhiteSpace(txtNaziv.Text))
        { MessageBox.Show("Unesi naziv opštine."); return; }
        Opstina.Sifra = s;
        Opstina.Naziv = txtNaziv.Text.Trim();
        // The location is taken from the selected item's Tag, not its index; a missing item or a
        // non-numeric Tag stores 0.
        Opstina.Lokacija = cmbLokacija.SelectedItem is System.Windows.Controls.ComboBoxItem it
            && int.TryParse(Convert.ToString(it.Tag), out var lo) ? lo : 0;
        DialogResult = true;
    }
}
