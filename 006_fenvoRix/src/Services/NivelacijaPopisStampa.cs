using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf.Services;

/// <summary>Štampa dokumenta nivelacije, odobrenog rabata (31) ili popisa.</summary>
public static class NivelacijaPopisStampa
{
    /// <summary>
    /// Builds the printable document. When JePopis is set it uses the stock-count layout, otherwise
    /// the price-change layout. Only the first three lines of firma are printed.
    /// </summary>
    public static FlowDocument Napravi(NivelacijaPopisDokument d, string nazivObjekta, IReadOnlyList<string> firma)
    {
        var doc = Stampanje.NoviDokument(true);
        doc.FontSize = 9;
        doc.PagePadding = new Thickness(34);
        // JePopis takes precedence over TipDok. Among the others only type 31 gets the discount
        // title, and any other type prints as a price change.
        string naslov = d.JePopis ? "POPISNA LISTA" : d.TipDok == 31 ? "ODOBRENI RABAT" : "NIVELACIJA CIJENA";
        doc.Blocks.Add(new Paragraph(new Run(string.Join("   |   ", firma.Take(3)))) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold, FontSize = 10 });
        doc.Blocks.Add(new Paragraph(new Run(naslov)) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold, FontSize = 16, Margin = new Thickness(0, 6, 0, 8) });
        // The unposted marker is appended only while Knjizeno is false.
        doc.Blocks.Add(new Paragraph(new Run($"Dokument: {d.Oznaka}     Datum: {d.Datum:dd.MM.yyyy}     Objekat: {nazivObjekta}" + (d.Knjizeno ? "" : "     (NIJE KNJIŽEN)"))) { FontWeight = FontWeights.SemiBold });
        // The reference line is printed only when Poziv or Opis has text. If both are blank the
        // line is skipped entirely.
        if (!string.IsNullOrWhiteSpace(d.Poziv) || !string.IsNullOrWhiteSpace(d.Opis))
            doc.Blocks.Add(new Paragraph(new Run($"Poziv: {d.Poziv} od {d.DatumPoziva:dd.MM.yyyy}     {d.Opis}")) { Margin = new Thickness(0, 0, 0, 8) });

        string[] zaglavlje = d.JePopis
            ? new[] { "R.br", "Šifra", "Barkod", "Naziv artikla", "JMJ", "Knj. stanje", "Stvarno", "Razlika", "NC", "Vrijednost razlike" }
            : new[] { "R.br", "Šifra", "Barkod", "Naziv artikla", "JMJ", "Količina", "Stara cijena", "Nova cijena", "Promjena %", "Vrijednost" };
        var table = new Table { CellSpacing = 0 };
        // These ten widths line up with the ten headers of either layout. A new column needs a
        // width here plus an entry in both header arrays and both value arrays.
        foreach (var w in new[] { 38.0, 58.0, 95.0, 250.0, 45.0, 80.0, 85.0, 85.0, 80.0, 105.0 }) table.Columns.Add(new TableColumn { Width = new GridLength(w) });
        var group = new TableRowGroup(); table.RowGroups.Add(group);
        var head = new TableRow(); group.Rows.Add(head);
        foreach (var h in zaglavlje) head.Cells.Add(Cell(h, true, TextAlignment.Center));
        int i = 0;
        foreach (var s in d.Stavke)
        {
            var row = new TableRow(); group.Rows.Add(row);
            // The counter is incremented before formatting, so row numbers start at 1.
            foreach (var t in new[] { (++i).ToString(), s.SifRob.ToString(), s.Barkod, s.NazivRobe, s.Jmj }) row.Cells.Add(Cell(t));
            // Quantities use three decimals, NC four, and amounts two. Formatting follows the
            // current culture.
            var brojevi = d.JePopis
                ? new[] { s.Kolicina.ToString("N3"), s.StvarnaKolicina.ToString("N3"), s.RazlikaKolicine.ToString("N3"), s.Nc.ToString("N4"), s.VrijednostRazlike.ToString("N2") }
                : new[] { s.Kolicina.ToString("N3"), s.StaraCijena.ToString("N2"), s.NovaCijena.ToString("N2"), s.ProcenatPromjene.ToString("N2"), s.VrijednostNivelacije.ToString("N2") };
            foreach (var t in brojevi) row.Cells.Add(Cell(t, align: TextAlignment.Right));
        }
        doc.Blocks.Add(table);
        // The total sums the same field shown in the last column, so it always matches that
        // column.
        double ukupno = d.JePopis ? d.Stavke.Sum(x => x.VrijednostRazlike) : d.Stavke.Sum(x => x.VrijednostNivelacije);
        doc.Blocks.Add(new Paragraph(new Run($"UKUPNO: {ukupno:N2} KM")) { TextAlignment = TextAlignment.Right, FontWeight = FontWeights.Bold, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });
        doc.Blocks.Add(new Paragraph(new Run(d.JePopis
            ? "\nKomisija: __________________________     Odgovorno lice: __________________________"
            : "\nSastavio: __________________________     Odgovorno lice: __________________________")) { Margin = new Thickness(0, 18, 0, 0) });
        return doc;
    }

    static TableCell Cell(string text, bool bold = false, TextAlignment align = TextAlignment.Left) =>
        new(new Paragraph(new Run(text)) { Margin = new Thickness(2), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = align })
        { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(.35), Padding = new Thickness(1.5) };
}
