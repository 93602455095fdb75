/*
 * Builds A4-sized FlowDocuments and shows them in a modal preview dialog. Sizes are in WPF
 * device-independent units (1/96 inch), so 794×1123 is A4 portrait, and the values are swapped for
 * landscape.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FinansWpf.Services;

/// <summary>Izrada A4 dokumenata i prikaz u programskom Pregledu stampe.</summary>
public static class Stampanje
{
    public static FlowDocument NoviDokument(bool landscape = false) => new()
    {
        PageWidth = landscape ? 1123 : 794,
        PageHeight = landscape ? 794 : 1123,
        PagePadding = new Thickness(38),
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 10,
        ColumnGap = 0,
        ColumnWidth = landscape ? 1123 : 794
    };

    public static void Pregled(Window owner,FlowDocument doc,string nazivPosla,bool landscape = false)
    {
        var dlg = new FinansWpf.Views.DlgPregledStampe(doc, nazivPosla, landscape) { Owner = owner };
        // Blocks until the preview window is closed.
        dlg.ShowDialog();
    }
}
