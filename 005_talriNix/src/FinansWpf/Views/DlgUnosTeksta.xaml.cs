/*
 * Asks for one text value; the caller supplies the title, description and starting text, and reads
 * the trimmed Vrijednost after a true result.
 */
using System.Windows;

namespace FinansWpf.Views;

/// <summary>
/// Jednostavan dijalog za unos jednog teksta.
/// </summary>
public partial class DlgUnosTeksta : Window
{
    public string Vrijednost => txtVrijednost.Text.Trim();

    public DlgUnosTeksta(string naslov, string opis, string pocetnaVrijednost)
    {
        InitializeComponent();
        Title = naslov;
        txtOpis.Text = opis;
        txtVrijednost.Text = pocetnaVrijednost ?? "";
        // Selecting the text on load lets typing replace it.
        Loaded += (_, _) => { txtVrijednost.Focus(); txtVrijednost.SelectAll(); };
    }

    private void Potvrdi_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
