/*
 * Builds a printable FlowDocument card of a partner's goods turnover for a date range: a centered
 * title, a line with the partner's type, code and name, and the period. Then comes a bordered
 * table with one header row and one row per supplied entry, followed by the totals and a closing
 * note. Every table cell comes from Celija, so all cells share the same small font and thin black
 * border.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf.Services;

public static class KomitentPrometStampa
{
    public static FlowDocument Kreiraj(Komitent k, DateTime od, DateTime doDatuma,
        IReadOnlyList<KomitentPrometRed> redovi)
    {
        var doc = Stampanje.NoviDokument(true);

        doc.Blocks.Add(new Paragraph(new Run("KARTICA KOMITENTA — ROBNI PROMET"))
        {
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0,0,0,4)
        });

        doc.Blocks.Add(new Paragraph(new Run(
            $"{k.Tip}-{k.Sifra}  {k.Naziv}"))
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0,0,0,2)
        });

        doc.Blocks.Add(new Paragraph(new Run(
            $"Period: {od:dd.MM.yyyy} - {doDatuma:dd.MM.yyyy}"))
        {
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0,0,0,10)
        });

        var table = new Table { CellSpacing = 0 };

        // The eight widths pair by position with the eight header titles and with the eight cells
        // added to each data row, so changing one list means changing the other two.
        foreach (var w in new double[] { 70, 105, 135, 185, 105, 105, 105, 75 })
            table.Columns.Add(new TableColumn { Width = new GridLength(w) });

        var group = new TableRowGroup();
        table.RowGroups.Add(group);

        var header = new TableRow();

        foreach (var h in new[] { "Datum", "Dokument", "Vrsta", "Opis", "Ulaz KM", "Izlaz KM", "Saldo KM", "Status" })
            header.Cells.Add(Celija(h, true, TextAlignment.Center));

        group.Rows.Add(header);

        // Rows are printed in the order given. The Saldo column is taken from each entry as it is,
        // not recomputed here. With an empty list only the header row appears and every total
        // prints as 0.00.
        foreach (var r in redovi)
        {
            var row = new TableRow();

            row.Cells.Add(Celija(r.Datum.ToString("dd.MM.yyyy"), false, TextAlignment.Center));
            row.Cells.Add(Celija(r.Broj));
            row.Cells.Add(Celija(r.NazivDokumenta));
            row.Cells.Add(Celija(r.Opis));
            row.Cells.Add(Celija(r.Ulaz.ToString("N2"), false, TextAlignment.Right));
            row.Cells.Add(Celija(r.Izlaz.ToString("N2"), false, TextAlignment.Right));
            row.Cells.Add(Celija(r.Saldo.ToString("N2"), false, TextAlignment.Right));
            row.Cells.Add(Celija(r.Status, false, TextAlignment.Center));

            group.Rows.Add(row);
        }

        doc.Blocks.Add(table);

        var ukupnoUlaz = redovi.Sum(x => x.Ulaz);
        var ukupnoIzlaz = redovi.Sum(x => x.Izlaz);

        // This is outgoing minus incoming, so entries totalling 100.00 in and 250.00 out give a
        // goods balance of 150.00.
        var robniSaldo = ukupnoIzlaz - ukupnoUlaz;

        doc.Blocks.Add(new Paragraph(new Run(
            $"UKUPNO ULAZ: {ukupnoUlaz:N2} KM     UKUPNO IZLAZ: {ukupnoIzlaz:N2} KM     ROBNI SALDO (IZLAZ-ULAZ): {robniSaldo:N2} KM"))
        {
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0,8,0,2)
        });

        doc.Blocks.Add(new Paragraph(new Run(
            "Napomena: Robni saldo prikazuje vrijednost robnog prometa. Ne predstavlja finansijski saldo uplata i potraživanja iz glavne knjige."))
        {
            FontSize = 8.5,
            FontStyle = FontStyles.Italic,
            Margin = new Thickness(0,4,0,0)
        });

        return doc;
    }

    /// <summary>
    /// Wraps one text in a bordered table cell. Bold defaults to false and alignment to left, which
    /// is how the document, type and description cells of each data row are drawn.
    /// </summary>
    internal static TableCell Celija(
        string x,
        bool bold = false,
        TextAlignment a = TextAlignment.Left)
    {
        var p = new Paragraph(new Run(x))
        {
            FontSize = 8.5,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = a,
            Margin = new Thickness(1)
        };

        return new TableCell(p)
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(.5),
            Padding = new Thickness(2)
        };
    }
}
