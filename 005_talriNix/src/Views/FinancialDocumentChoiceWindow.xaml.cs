/*
 * Dialog for choosing a financial document type, where each choice button carries the numeric type
 * id in its Tag. On load it shows how many financial documents are still unposted, in gold when
 * any remain and in green when none do. Any failure while loading that status shows a fallback
 * text instead.
 */
#nullable enable

using System.Linq;
using System.Windows;
using talriNix.Models;

namespace talriNix.Views;

public partial class FinancialDocumentChoiceWindow : Window
{
    public FinancialDocumentType? SelectedType { get; private set; }

    public FinancialDocumentChoiceWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            try
            {
                var st = await new Services.ErpStatusService().LoadAsync();
                txtChoiceStatus.Text = $"Neknjiženi finansijski dokumenti: {st.FinancialUnposted}";
                txtChoiceStatus.Foreground = st.FinancialUnposted > 0
                    ? System.Windows.Media.Brushes.Gold
                    : System.Windows.Media.Brushes.LightGreen;
            }
            catch { txtChoiceStatus.Text = "Status knjiženja nije dostupan"; }
        };
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        // If the Tag is missing or not an integer, the click is ignored.
        if (sender is not System.Windows.Controls.Button button
            || !int.TryParse(button.Tag?.ToString(), out var id)) return;
        // An id with no matching type sets SelectedType back to null and leaves the dialog open.
        SelectedType = FinancialDocumentType.FinancialDocuments.FirstOrDefault(x => x.TypeId == id);
        if (SelectedType is null) return;
        DialogResult = true;
    }

    private void OpenTku_Click(object sender, RoutedEventArgs e)
    {
        // Opens the book window modally on top of this dialog, which stays open and keeps no
        // result.
        new TkuBookWindow { Owner = this }.ShowDialog();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
