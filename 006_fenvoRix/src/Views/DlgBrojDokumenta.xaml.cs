/*
 * Asks for a document number, starting from the current one, and on Open stores a positive integer
 * in Broj and closes with true.
 */
using System.Windows;

namespace FinansWpf.Views;

public partial class DlgBrojDokumenta : Window
{
    public int Broj { get; private set; }
    public DlgBrojDokumenta(int trenutni)
    {
        InitializeComponent();
        txtBroj.Text = trenutni.ToString();
        // Everything is selected so that typing replaces the prefilled number.
        Loaded += (_, _) => { txtBroj.Focus(); txtBroj.SelectAll(); };
    }
    private void Otvori_Click(object sender, RoutedEventArgs e)
    {
        // Zero, negative and non-numeric input are rejected, and Broj stays unchanged.
        if (!int.TryParse(txtBroj.Text, out int b) || b <= 0)
        {
            MessageBox.Show("Unesi ispravan broj dokumenta.");
            return;
        }
        Broj = b;
        DialogResult = true;
    }
}
