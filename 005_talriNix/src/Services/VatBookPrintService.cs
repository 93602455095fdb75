/*
 * Builds a landscape VAT book as a FlowDocument and shows it in a modal print preview. The layout
 * is either input invoices (KUF) or output invoices (KIF), chosen by the type code. Show adds a
 * title, a company and period header, a bordered table with one row per VatBookRow, and a bold
 * totals footer. N, Para and Row format amounts, header lines and table rows. In each layout, the
 * header array and the per-row value array must list columns in the same order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using talriNix.Models;
using talriNix.Views;

namespace talriNix.Services;

public static class VatBookPrintService
{
    public static void Show(Window owner, string tip, IReadOnlyList<VatBookRow> rows, VatBookObject obj, int? mjesec, DateTime? od, DateTime? doDatuma)
    {
        // Only the exact code "U" selects the input layout; any other value, including null,
        // produces the output layout.
        var isInput = tip == "U";
        // Page width exceeds page height, giving a landscape page. An infinite ColumnWidth stops
        // the FlowDocument from splitting its content into several narrow columns.
        var doc = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 7.6,
            PageWidth = 1122.5,
            PageHeight = 793.7,
            PagePadding = new Thickness(24),
            ColumnWidth = double.PositiveInfinity
        };
        doc.Blocks.Add(new Paragraph(new Run(isInput ? "KNJIGA ULAZNIH FAKTURA (KUF)" : "KNJIGA IZLAZNIH FAKTURA (KIF)")) { FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 6) });
        doc.Blocks.Add(Para($"Firma: {AppSession.Firma?.Opis}    Godina: {AppSession.Firma?.BazaGodina}    Objekat: {obj.Display}"));
        // A month takes precedence over the date range; for example, mjesec 3 prints "Mjesec: 03".
        // If mjesec is null, a null od or doDatuma prints as an empty date.
        doc.Blocks.Add(Para(mjesec != null ? $"Mjesec: {mjesec:00}" : $"Period: {od:dd.MM.yyyy} - {doDatuma:dd.MM.yyyy}"));
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 0) };
        string[] headers = isInput
            ? ["1 Rbr", "2 Broj fakture", "3 Datum", "4 Dobavljač / sjedište", "5 ID/JMBG", "6 Bez PDV", "7 Sa PDV", "8 Paušal", "9 Ulazni PDV", "10 Odbitni PDV", "11 Neodbitni"]
            : ["1 Rbr", "2 Faktura broj", "3 Datum", "4 Naziv kupca", "5 Poreski broj (ID)", "6 Iznos fakture", "7 Int. vanposl.", "8 Int. poslovne", "9 Izvoz", "10 Oslobođ.", "11 Reg. osnovica", "12 Reg. PDV", "13 Nereg. osnovica", "14 Nereg. PDV", "15 Svega osnovica", "16 Svega PDV"];
        // Adds one auto-width column per header, which gives 11 columns for KUF and 16 for KIF.
        foreach (var _ in headers) table.Columns.Add(new TableColumn { Width = GridLength.Auto });
        var g = new TableRowGroup(); table.RowGroups.Add(g);
        g.Rows.Add(Row(headers, true));
        foreach (var r in rows)
        {
            // Each value array must match the header count for its layout. In the input layout,
            // name and address are joined and trimmed, so a missing address leaves no trailing
            // space.
            var vals = isInput
                ? new[] { r.Rbr.ToString(), r.BrFak, r.DatFak.ToString("dd.MM.yy"), (r.KomitentNaziv + " " + r.KomitentAdresa).Trim(), r.KomitentPdv, N(r.KufBezPdv), N(r.KufSaPdv), N(r.KufPausalnaNaknada), N(r.KufUlazniPdv), N(r.PdvZaOdbiti), N(r.PdvNeOdbiti) }
                : new[] { r.Rbr.ToString(), r.BrFak, r.DatFak.ToString("dd.MM.yy"), r.KomitentNaziv, r.KomitentPdv, N(r.KifIznosFakture), N(r.KifInternaVanposlovna), N(r.KifInternaPoslovna), N(r.KifIzvoz), N(r.KifOslobodjeno), N(r.KifRegistrovanaOsnovica), N(r.KifRegistrovaniPdv), N(r.KifNeregistrovanaOsnovica), N(r.KifNeregistrovaniPdv), N(r.KifOporezivaOsnovica), N(r.KifObracunatiPdv) };
            g.Rows.Add(Row(vals, false));
        }
        doc.Blocks.Add(table);
        // In the input footer, paušal and the three PDV figures come from VatBookService.Totals,
        // while the other sums are computed inline; the output footer sums every column inline.
        var t = VatBookService.Totals(rows);
        var foot = isInput
            ? $"UKUPNO • Bez PDV: {rows.Sum(x => x.KufBezPdv):N2}  Sa PDV: {rows.Sum(x => x.KufSaPdv):N2}  Paušal: {t.Pausalna:N2}  Ulazni PDV: {t.Pdv:N2}  Odbitni: {t.PdvZaOdbiti:N2}  Neodbitni: {t.PdvNeOdbiti:N2}"
            : $"UKUPNO • Fakture: {rows.Sum(x => x.KifIznosFakture):N2}  Int.vanp.: {rows.Sum(x => x.KifInternaVanposlovna):N2}  Int.posl.: {rows.Sum(x => x.KifInternaPoslovna):N2}  Izvoz: {rows.Sum(x => x.KifIzvoz):N2}  Oslobođ.: {rows.Sum(x => x.KifOslobodjeno):N2}  Reg.osn.: {rows.Sum(x => x.KifRegistrovanaOsnovica):N2}  Reg.PDV: {rows.Sum(x => x.KifRegistrovaniPdv):N2}  Nereg.osn.: {rows.Sum(x => x.KifNeregistrovanaOsnovica):N2}  Nereg.PDV: {rows.Sum(x => x.KifNeregistrovaniPdv):N2}  Svega osn.: {rows.Sum(x => x.KifOporezivaOsnovica):N2}  Svega PDV: {rows.Sum(x => x.KifObracunatiPdv):N2}";
        doc.Blocks.Add(new Paragraph(new Run(foot)) { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 8, 0, 0) });
        // ShowDialog blocks until the preview window is closed.
        new PrintPreviewWindow(doc, isInput ? "KUF" : "KIF") { Owner = owner }.ShowDialog();
    }
    /// <summary>
    /// Uses current-culture separators with two decimals; for example, 1234.5 becomes "1,234.50"
    /// under en-US.
    /// </summary>
    private static string N(decimal x) => x.ToString("N2");
    private static Paragraph Para(string s) => new(new Run(s)) { FontSize = 8.5, Margin = new Thickness(0, 1, 0, 1) };
    /// <summary>
    /// When h is true the row is a header, with bold and slightly larger text. A null value prints
    /// as an empty cell.
    /// </summary>
    private static TableRow Row(string[] vals, bool h)
    {
        var r = new TableRow();
        foreach (var v in vals)
        {
            var p = new Paragraph(new Run(v ?? ""))
            {
                Margin = new Thickness(1),
                FontSize = h ? 7.2 : 7,
                FontWeight = h ? FontWeights.Bold : FontWeights.Normal
            };
            r.Cells.Add(new TableCell(p)
            {
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(.45),
                Padding = new Thickness(1.2)
            });
        }
        return r;
    }
}
