/*
 * Creates A4 FlowDocuments and opens them in a modal print-preview dialog that belongs to a given
 * window.
 */
using FinansWpf.Views;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FinansWpf.Services;

/// <summary>A4 FlowDocument: portret 794×1123, landscape zamjenjuje dimenzije.</summary>
public static class Stampanje
{
    /// <summary>
    /// 794×1123 is A4 at 96 WPF units per inch: 210 mm is 8.27 in, and 8.27 × 96 ≈ 794.
    /// </summary>
    public static FlowDocument NoviDokument(bool landscape = false)
    {
        var d = new FlowDocument
        {
            PageWidth = landscape ? 1123 : 794,
            PageHeight = landscape ? 794 : 1123,
            PagePadding = new Thickness(38),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10,
            ColumnGap = 0
        };
        // Setting the column width to the full page width keeps the content in one column per
        // page, instead of the multiple columns FlowDocument would otherwise lay out.
        d.ColumnWidth = d.PageWidth;
        return d;
    }

    /// <summary>Prikaže WPF dokument u posebnom prozoru za pregled štampe.</summary>
    public static void Pregled(Window owner, FlowDocument doc, string nazivPosla,
        bool landscape = false)
        => new DlgPregledStampe(doc, nazivPosla, landscape) { Owner = owner }.ShowDialog();
}
