/*
 * Collects a supplier's name, JIB, PDV number and address as trimmed text, which the caller reads
 * from the four properties after the dialog closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
namespace talriNix.Views
{
/// <summary>Minimal dijalog za brzo unošenje dobavljača.</summary>
public partial class QuickSupplierWindow : Window
{
    public string SupplierName => txtName.Text.Trim();
    public string SupplierJib => txtJib.Text.Trim();
    public string SupplierPdv => txtPdv.Text.Trim();
    public string SupplierAddress => txtAddress.Text.Trim();
    public QuickSupplierWindow()
    {
        InitializeComponent();
        Loaded += (_,__) => txtName.Focus();
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only the name is required. A blank or whitespace-only name keeps the dialog open, while
        // the other fields may stay empty.
        if (string.IsNullOrWhiteSpace(SupplierName)) { MessageBox.Show("Unesite naziv dobavljača."); return; }
        DialogResult = true;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
}
