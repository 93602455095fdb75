/*
 * Builds WPF flow documents for printing and shows them in a preview window owned by the calling
 * window. Financial documents get their layout from ErpDocumentA4Service.Build, while tabular
 * reports are assembled here from a DataTable. A table report has a centred title, a line with the
 * current session's firm, year and database, optional extra lines, then a bordered grid. Both
 * paths end in Print, which opens the preview modally.
 */
using System.Data;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using talriNix.Models;
using talriNix.Views;

namespace talriNix.Services;

public static class PrintService
{
    public static void PrintDocument(Window owner, string title, FinancialDocumentHeader h, IEnumerable<FinancialDocumentLine> lines, string partner, string objectName, string payment)
    {
        var doc = ErpDocumentA4Service.Build(title, h, lines, partner, objectName, payment);
        Print(owner, doc, $"{title} {h.Number}");
    }
    public static void PrintTable(Window owner, string title, DataTable data, params string[] extraLines)
    {
        // Firma is read with null-conditional access, so with no firm set the session line prints
        // with empty values.
        var doc=BaseDocument(title); doc.Blocks.Add(P($"Firma: {AppSession.Firma?.Opis}    Godina: {AppSession.Firma?.BazaGodina}    Baza: {AppSession.Firma?.Baza}",10));
        // A null extraLines array is allowed, and blank or whitespace-only entries are skipped.
        if(extraLines!=null)foreach(var l in extraLines.Where(x=>!string.IsNullOrWhiteSpace(x)))doc.Blocks.Add(P(l,10));
        var table=new Table{CellSpacing=0,Margin=new Thickness(0,10,0,0)};foreach(DataColumn c in data.Columns)table.Columns.Add(new TableColumn{Width=GridLength.Auto});var group=new TableRowGroup();table.RowGroups.Add(group);
        // The first row holds the column names in bold, and each data row is turned into cell text
        // through Format.
        group.Rows.Add(Row(data.Columns.Cast<DataColumn>().Select(c=>c.ColumnName).ToArray(),true));foreach(DataRow dr in data.Rows)group.Rows.Add(Row(data.Columns.Cast<DataColumn>().Select(c=>Format(dr[c])).ToArray(),false));
        doc.Blocks.Add(table);Print(owner,doc,title);
    }
    /// <summary>
    /// At 96 device-independent units per inch, 794 by 1123 is A4. ColumnWidth 714 equals 794 minus
    /// the two 40-unit paddings, so text flows in a single column.
    /// </summary>
    private static FlowDocument BaseDocument(string title) {var d = new FlowDocument{FontFamily=new FontFamily("Segoe UI"),FontSize=9,PageWidth=794,PageHeight=1123,PagePadding=new Thickness(40),ColumnGap=0,ColumnWidth=714}; d.Blocks.Add(P(title.ToUpperInvariant(),18,FontWeights.Bold,TextAlignment.Center)); return d;}
    private static Paragraph P(string text,double size=10,FontWeight? weight=null,TextAlignment align=TextAlignment.Left)=>new(new Run(text)){FontSize=size,FontWeight=weight??FontWeights.Normal,TextAlignment=align,Margin=new Thickness(0,2,0,2)};
    private static TableRow Row(string[] values,bool header=false){var r=new TableRow();foreach(var v in values)r.Cells.Add(new TableCell(new Paragraph(new Run(v??"")){Margin=new Thickness(3),FontWeight=header?FontWeights.Bold:FontWeights.Normal}){BorderBrush=Brushes.LightGray,BorderThickness=new Thickness(.5),Padding=new Thickness(2)});return r;}
    /// <summary>
    /// Null and DBNull become empty text, and dates print as dd.MM.yyyy. Floating and decimal
    /// values go through double to two decimals using the current culture's separators. Integers
    /// and other types use ToString.
    /// </summary>
    private static string Format(object? value){if(value==null||value==DBNull.Value)return"";if(value is DateTime d)return d.ToString("dd.MM.yyyy");if(value is double or float or decimal)return Convert.ToDouble(value).ToString("N2");return value.ToString()??"";}
    /// <summary>
    /// ShowDialog blocks until the preview window is closed.
    /// </summary>
    private static void Print(Window owner, FlowDocument doc, string description){var p=new PrintPreviewWindow(doc,description){Owner=owner};p.ShowDialog();}
}
