/*
 * Builds a printable VAT return as one fixed-width WPF panel inside a page-sized FlowDocument and
 * opens it in PrintPreviewWindow as a modal dialog. Show stacks heading lines, a five-row taxpayer
 * grid, three sections of numbered amount rows, the refund flag and a signature block. Center,
 * SectionTitle, InfoRow, ValuesGrid and AddCell each build one kind of element with fixed fonts
 * and margins. Every value comes from the PdvReturnData passed in, and no amount is calculated
 * here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using talriNix.Models;
using talriNix.Views;
using System.Collections.Generic;
using System.Linq;

namespace talriNix.Services;

/// <summary>
/// Štampa PDV prijave kroz pregled prije štampe. Stranica je 210×297 mm (793.7×1122.5 DIU).
/// </summary>
public static class PdvReturnPrintService
{
    public static void Show(Window owner, PdvReturnData d)
    {
        // An infinite ColumnWidth keeps the flow document in a single column instead of splitting
        // it into several.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9.0,
            PageWidth = 793.7,
            PageHeight = 1122.5,
            PagePadding = new Thickness(28),
            ColumnWidth = double.PositiveInfinity,
        };

        // fiksna širina čitave prijave
        var panel = new StackPanel { Width = 700, Background = Brushes.White, Margin = new Thickness(0) };

        // The 700-unit panel fits the page, because 793.7 minus 2×28 of padding leaves 737.7 units
        // of width.
        panel.Children.Add(Center("BOSNA I HERCEGOVINA", 10, FontWeights.SemiBold));
        panel.Children.Add(Center("UPRAVA ZA INDIREKTNO / NEIZRAVNO OPOREZIVANJE", 10, FontWeights.SemiBold));
        panel.Children.Add(Center("P D V  P R I J A V A", 21, FontWeights.Bold, new Thickness(0, 10, 0, 5)));
        panel.Children.Add(Center("Vrsta prijave: " + d.VrstaPrijave, 10, FontWeights.SemiBold, new Thickness(0, 0, 0, 14)));

        // podaci o obvezniku
        var info = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // The label column is fixed at 205 units and the value column takes the rest, about 495 of
        // the panel's 700.
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(205) });
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // There is one auto-height row per InfoRow call below, so the count must match the row
        // indices 0–4 used there.
        for (int i = 0; i < 5; i++) info.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        InfoRow(info, 0, "1  Identifikacioni broj", d.IdBroj);
        InfoRow(info, 1, "2  Period", d.Period);
        InfoRow(info, 2, "3  Naziv poreznog obveznika", d.Naziv);
        InfoRow(info, 3, "4  Adresa", d.Adresa);
        InfoRow(info, 4, "5  Poštanski broj / Mjesto", d.Mjesto);
        panel.Children.Add(info);

        panel.Children.Add(SectionTitle("I. ISPORUKE I NABAVKE (svi iznosi bez PDV-a)"));
        // Each tuple is a field number, a label and an amount, rendered in the given order as one
        // grid row.
        panel.Children.Add(ValuesGrid(new[]
        {
            ("11", "Isporuke (osim polja 12 i 13)", d.P11),
            ("12", "Vrijednost izvoza", d.P12),
            ("13", "Isporuke oslobođene plaćanja PDV-a", d.P13),
            ("21", "Sve nabavke osim polja 22 i 23", d.P21),
            ("22", "Vrijednost uvoza", d.P22),
            ("23", "Vrijednost nabavke od poljoprivrednika", d.P23),
        }));

        panel.Children.Add(SectionTitle("II. IZLAZNI PDV / ULAZNI PDV"));
        panel.Children.Add(ValuesGrid(new[]
        {
            ("51", "PDV obračunat na izlaze", d.P51),
            ("41", "Ulazni PDV od registrovanih obveznika", d.P41),
            ("42", "PDV na uvoz", d.P42),
            ("43", "Paušalna naknada za poljoprivrednike", d.P43),
            ("61", "Ulazni PDV ukupno (41+42+43)", d.P61),
            ("71", "Razlika polja 51 i 61", d.P71),
        }));

        panel.Children.Add(SectionTitle("III. PODACI O KRAJNJOJ POTROŠNJI"));
        panel.Children.Add(ValuesGrid(new[]
        {
            ("32", "Federacija BiH", d.P32FbiH),
            ("33", "Republika Srpska", d.P33Rs),
            ("34", "Brčko Distrikt BiH", d.P34Brcko),
        }));

        // Field 80 prints "X" when a refund is requested and nothing after the colon otherwise.
        panel.Children.Add(new TextBlock
        {
            Text = "80  Zahtjev za povrat PDV-a: " + (d.P80Povrat ? "X" : ""),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 12, 0, 12)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Ovim potvrđujem da su navedeni podaci tačni.\n\n" +
                   "Mjesto ____________________     Datum ____________________\n\n" +
                   "Ime i prezime odgovornog lica ______________________________     Potpis ____________________",
            FontSize = 9.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0)
        });

        // The whole panel goes into the document as a single BlockUIContainer, so the form is laid
        // out as one block.
        doc.Blocks.Add(new BlockUIContainer(panel) { Margin = new Thickness(0) });
        // ShowDialog blocks until the preview window closes; setting Owner ties that window to the
        // caller's window.
        new PrintPreviewWindow(doc, "PDV prijava") { Owner = owner }.ShowDialog();
    }

    /// <summary>
    /// Stretch makes the block span the panel, so TextAlignment.Center centers the text across the
    /// full 700 units; the margin defaults to zero.
    /// </summary>
    private static TextBlock Center(string text, double size, FontWeight weight, Thickness? margin = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        Margin = margin ?? new Thickness(0)
    };

    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 10.5,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 12, 0, 5)
    };

    /// <summary>
    /// The label stays in the default column 0 and the bordered value goes in column 1 of the given
    /// row; a null value prints as empty.
    /// </summary>
    private static void InfoRow(Grid grid, int row, string label, string value)
    {
        var lbl = new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 9.5, Margin = new Thickness(0, 3, 8, 3) };
        Grid.SetRow(lbl, row);
        grid.Children.Add(lbl);
        var box = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)), BorderThickness = new Thickness(1), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 2, 0, 2), Child = new TextBlock { Text = value ?? "", FontSize = 9.5, TextWrapping = TextWrapping.Wrap } };
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
    }

    /// <summary>Tabela: broj polja | naziv | iznos. Svi iznosi na obrascu su u marke (KM).</summary>
    private static Grid ValuesGrid(IEnumerable<(string, string, decimal)> vals)
    {
        // The sequence is materialized once, so the same count drives both the row definitions and
        // the rows that are filled.
        var list = vals.ToList();
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // With a 55-unit number column and a 145-unit amount column inside the 700-unit panel, the
        // star label column gets 500.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
        for (int i = 0; i < list.Count; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int r = 0; r < list.Count; r++)
        {
            var (num, name, val) = list[r];
            AddCell(g, r, 0, num, FontWeights.Bold, TextAlignment.Left);
            AddCell(g, r, 1, name, FontWeights.Normal, TextAlignment.Left);
            // N2 follows the current culture, so 1234.5 shows as "1,234.50 KM" under en-US, with
            // the separators swapped under cultures that use a decimal comma.
            AddCell(g, r, 2, val.ToString("N2") + " KM", FontWeights.SemiBold, TextAlignment.Right);
        }
        return g;
    }

    /// <summary>
    /// Only a bottom border is drawn, so the cells of a row form one ruled line beneath it rather
    /// than a boxed table.
    /// </summary>
    private static void AddCell(Grid g, int row, int col, string text, FontWeight weight, TextAlignment align)
    {
        var b = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(5, 5, 5, 5),
            Child = new TextBlock { Text = text, FontSize = 9.5, FontWeight = weight, TextAlignment = align, TextWrapping = TextWrapping.Wrap }
        };
        Grid.SetRow(b, row);
        Grid.SetColumn(b, col);
        g.Children.Add(b);
    }
}
