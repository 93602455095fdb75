/*
 * Edits one assortment record in place. The constructor copies the record's fields into the form.
 * Save checks all the inputs and only then writes them back to the same object and closes with a
 * true result. The caller then reads the changed object through the Asortiman property.
 */
using System.Globalization;
using System.Windows;
using talriNix.Shared.Numbers;
using FinansWpf.Models;

namespace FinansWpf.Views;
public partial class DlgAsortimanEdit : Window
{
    public DlgAsortimanEdit(Asortiman a, bool novi)
    {
        InitializeComponent();
        Asortiman = a; Novi = novi;
        txtSifra.Text = a.SifAsort.ToString();
        // The code can only be typed in for a new record, so an existing record keeps its code.
        txtSifra.IsReadOnly = !novi;
        txtNaziv.Text = a.Naziv;
        txtMinMarza.Text = a.MinMarza.ToString("N2");
        chkBezKol.IsChecked = a.BezKontroleKolicine;
    }

    public Asortiman Asortiman { get; }
    public bool Novi { get; }
    private static double P(string s) => DecimalInput.TryParseDouble(s, out var d) ? d : 0;

    private void Snimi_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order, and the first failure shows a message and returns with nothing
        // written. A code of zero is accepted.
        if (!int.TryParse(txtSifra.Text, out int s) || s < 0) { MessageBox.Show("Neispravna šifra."); return; }
        if (string.IsNullOrWhiteSpace(txtNaziv.Text)) { MessageBox.Show("Unesi naziv."); return; }
        // The margin is parsed in the current culture and must be finite and not negative. For
        // example, "12,50" under a comma-decimal culture gives 12.5.
        if (!double.TryParse(txtMinMarza.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var marza) || !double.IsFinite(marza) || marza < 0)
        { MessageBox.Show("Unesi ispravnu nenegativnu minimalnu maržu."); return; }
        Asortiman.SifAsort = s;
        Asortiman.Naziv = txtNaziv.Text.Trim();
        Asortiman.MinMarza = marza;
        Asortiman.BezKontroleKolicine = chkBezKol.IsChecked == true;
        // Setting DialogResult closes the modal dialog, and the caller's ShowDialog returns true.
        DialogResult = true;
    }
}
