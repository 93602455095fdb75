/*
 * Builds a printable record of stock-count differences in one direction. For a surplus it keeps
 * items whose difference is above +0.0005, and for a shortage those below -0.0005. It then prints
 * a header, one row per kept item and a totals line with signature blanks. Quantities print as
 * absolute values, so shortages appear positive, and each row's value is the absolute difference
 * times NC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf.Services;

public static class PopisObradaStampa
{
    public static FlowDocument Napravi(NivelacijaPopisDokument popis, bool visak, int brojDok, string objekat, IReadOnlyList<string> firma)
    {
        // The ±0.0005 band drops floating-point noise, so an item with a difference of 0.0003
        // appears in neither record.
        var stavke = popis.Stavke
            .Where(x => visak ? x.RazlikaKolicine > 0.0005 : x.RazlikaKolicine < -0.0005)
            .ToList();

        var doc = Stampanje.NoviDokument(true);
        doc.FontFamily = new FontFamily("Segoe UI");
        doc.FontSize = 9;
        doc.PagePadding = new Thickness(34);

        string naslov = visak ? "ZAPISNIK O UTVRĐENOM VIŠKU PO POPISU" : "ZAPISNIK O UTVRĐENOM MANJKU PO POPISU";
        // The type code in the printed document number depends on the direction. For example, a
        // surplus with brojDok 17 prints .../4-17.
        int vrsta = visak ? 4 : 52;
        doc.Blocks.Add(new Paragraph(new Run(string.Join("   |   ", firma.Take(3)))) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold, FontSize = 10 });
        doc.Blocks.Add(new Paragraph(new Run(naslov)) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold, FontSize = 16, Margin = new Thickness(0,6,0,8) });
        doc.Blocks.Add(new Paragraph(new Run($"Dokument: {popis.TipObj}{popis.SifObj}/{vrsta}-{brojDok}     Datum: {popis.Datum:dd.MM.yyyy}     Objekat: {objekat}")) { FontWeight = FontWeights.SemiBold });
        doc.Blocks.Add(new Paragraph(new Run($"Veza sa popisom: {popis.Oznaka}")) { Margin = new Thickness(0,0,0,8) });

        var table = new Table { CellSpacing = 0 };
        // Widths are fixed device-independent units rather than star ratios, so the table is
        // always 920 units wide whatever the page size.
        foreach (var w in new[] { 38.0, 62.0, 95.0, 280.0, 50.0, 90.0, 90.0, 100.0, 115.0 }) table.Columns.Add(new TableColumn { Width = new GridLength(w) });
        var group = new TableRowGroup(); table.RowGroups.Add(group);
        var head = new TableRow(); group.Rows.Add(head);
        foreach (var h in new[] { "R.br", "Šifra", "Barkod", "Naziv artikla", "JMJ", "Knj. stanje", visak ? "Višak" : "Manjak", "NC", "Vrijednost" }) head.Cells.Add(Cell(h, bold: true, align: TextAlignment.Center));

        int i = 0;
        foreach (var s in stavke)
        {
            // The absolute value makes a shortage of -2.5 print as 2.500 with a value of 2.5 × NC,
            // which matches the unsigned column heading.
            double razlika = Math.Abs(s.RazlikaKolicine);
            var row = new TableRow(); group.Rows.Add(row);
            row.Cells.Add(Cell((++i).ToString()));
            row.Cells.Add(Cell(s.SifRob.ToString()));
            row.Cells.Add(Cell(s.Barkod));
            row.Cells.Add(Cell(s.NazivRobe));
            row.Cells.Add(Cell(s.Jmj));
            row.Cells.Add(Cell(s.Kolicina.ToString("N3"), align: TextAlignment.Right));
            row.Cells.Add(Cell(razlika.ToString("N3"), align: TextAlignment.Right));
            row.Cells.Add(Cell(s.Nc.ToString("N4"), align: TextAlignment.Right));
            row.Cells.Add(Cell((razlika * s.Nc).ToString("N2"), align: TextAlignment.Right));
        }
        doc.Blocks.Add(table);

        // The totals repeat the per-row absolute arithmetic over the same filtered list, so before
        // rounding they equal the sum of the printed rows.
        double kol = stavke.Sum(x => Math.Abs(x.RazlikaKolicine));
        double vr = stavke.Sum(x => Math.Abs(x.RazlikaKolicine) * x.Nc);
        doc.Blocks.Add(new Paragraph(new Run($"UKUPNO: {kol:N3}     Vrijednost po NC: {vr:N2} KM")) { TextAlignment = TextAlignment.Right, FontWeight = FontWeights.Bold, FontSize = 11, Margin = new Thickness(0,8,0,0) });
        doc.Blocks.Add(new Paragraph(new Run("\nKomisija: __________________________     Odgovorno lice: __________________________     Kontrolisao: __________________________")) { Margin = new Thickness(0,18,0,0) });
        return doc;
    }

    /// <summary>
    /// Every cell, header included, gets the same thin gray border and padding; only the font
    /// weight and alignment vary.
    /// </summary>
    static TableCell Cell(string text, bool bold = false, TextAlignment align = TextAlignment.Left) => new(new Paragraph(new Run(text))
    {
        Margin = new Thickness(2),
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextAlignment = align
    })
    {
        BorderBrush = Brushes.Gray,
        BorderThickness = new Thickness(.35),
        Padding = new Thickness(1.5)
    };
}
