/*
 * Edits a Vozilo in place: the fields are loaded from the object, and only Snimi writes them back,
 * so closing without saving leaves the object unchanged.
 */
using System.Windows;
using FinansWpf.Models;

namespace FinansWpf.Views;

public partial class DlgVoziloEdit : Window
{
    private readonly Vozilo _v;
    public DlgVoziloEdit(Vozilo v)
    {
        InitializeComponent();
        _v = v;
        txtSifra.Text = v.Sifra.ToString();
        txtTip.Text = v.Tip;
        txtReg.Text = v.RegOznaka;
        txtMarka.Text = v.Marka;
        txtOpis.Text = v.Opis;
    }

    private void Snimi_Click(object s, RoutedEventArgs e)
    {
        // Tip keeps only the first character of the trimmed input, so "Teretno" gives "T". Blank
        // input becomes "-".
        _v.Tip = string.IsNullOrWhiteSpace(txtTip.Text) ? "-" : txtTip.Text.Trim().Substring(0,1);
        _v.RegOznaka = string.IsNullOrWhiteSpace(txtReg.Text) ? "NEPOZNATO" : txtReg.Text.Trim();
        _v.Marka = txtMarka.Text.Trim();
        _v.Opis = txtOpis.Text.Trim();
        DialogResult = true;
    }
}
