/*
 * Modal one-field text prompt: the caller passes a title, a description and a start value, then
 * reads the trimmed Vrijednost after ShowDialog returns true.
 */
using System.Windows;

namespace FinansWpf.Views;

public partial class DlgUnosTeksta : Window
{
    public string Vrijednost => txtVrijednost.Text.Trim();

    /// <param name="naslov">Naslov prozora.</param>
    /// <param name="opis">Kratki opis polja (objašnjenje konteksta).</param>
    /// <param name="pocetnaVrijednost">Predpopunjena vrijednost.</param>
    public DlgUnosTeksta(string naslov, string opis, string pocetnaVrijednost)
    {
        InitializeComponent();
        Title = naslov;
        txtOpis.Text = opis;
        txtVrijednost.Text = pocetnaVrijednost ?? "";
        // After load the field has focus with all of its text selected, so typing replaces the
        // prefilled value at once.
        Loaded += (_, _) => { txtVrijednost.Focus(); txtVrijednost.SelectAll(); };
    }

    private void Potvrdi_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
