/*
 * Builds printable WPF FlowDocument forms for goods documents (RobniDokument): price calculations,
 * opening stock, internal movements, transfers between objects, and surplus or write-off records.
 * Each public method starts from a blank document made by Stampanje.NoviDokument. It adds a header
 * block with company lines and object or partner details, then a bordered table with one row per
 * stavka, keeping running totals that go into a final summary row. Cells come from the shared
 * helpers C (bordered) and C0 (borderless), and numbers pass through N, so the forms are formatted
 * alike. Kalkulacija and Prenos hand off to more specific builders based on TipObj and TipDok, and
 * most builders end with the shared Potpis signature block. No state is kept between calls; each
 * call returns a new document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf.Services;

/// <summary>
/// Štampani obrasci robnih dokumenata: kalkulacije KCM/KCV, početno stanje,
/// interni promet, prenos robe, višak i otpis robe.
/// </summary>
public static class FinansObrasci
{
    /// <summary>
    /// Bordered table cell holding a single paragraph. Null text prints as empty and a missing
    /// background becomes transparent. It is used for every header, data and totals cell of the
    /// item tables and for the Prenos address boxes.
    /// </summary>
    private static TableCell C(string text, bool bold = false, double size = 7.4,
        TextAlignment align = TextAlignment.Left, Brush? bg = null)
        => new TableCell(new Paragraph(new Run(text ?? ""))
            {
                Margin = new Thickness(1),
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = align
            })
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0.6),
            Padding = new Thickness(1.5),
            Background = bg ?? Brushes.Transparent
        };

    /// <summary>
    /// Borderless, unpadded cell for header blocks and signature lines, so the text reads as free
    /// layout rather than a grid. Null text becomes empty.
    /// </summary>
    private static TableCell C0(string text, bool bold = false, double size = 9,
        TextAlignment align = TextAlignment.Left)
        => new TableCell(new Paragraph(new Run(text ?? ""))
            {
                Margin = new Thickness(0, 1, 0, 1),
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = align
            })
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };

    /// <summary>
    /// Formats with group separators and d decimals in the current culture; for example, N(1234.5)
    /// gives 1,234.50 under an English culture. Callers use 3 decimals for quantities and 4 for
    /// unit prices.
    /// </summary>
    private static string N(double v, int d = 2) => v.ToString("N" + d);

    /// <summary>
    /// Chooses the calculation form. Only an exact, case-sensitive TipObj of M gives the KCM
    /// layout; every other value, including V, lowercase m or null, falls through to KCV. Troskovi
    /// is passed unchanged to either builder.
    /// </summary>
    public static FlowDocument Kalkulacija(RobniDokument d, string nazivObjekta,
        IReadOnlyList<string> firma, Komitent? dobavljac,
        System.Collections.Generic.IEnumerable<KalkulacijaTrosak>? troskovi = null)
    {
        return d.TipObj == "M"
            ? Kcm(d, nazivObjekta, firma, dobavljac, troskovi)
            : Kcv(d, nazivObjekta, firma, dobavljac, troskovi);
    }

    // ---------- Početno stanje robe ----------
    public static FlowDocument PocetnoStanje(RobniDokument d, string nazivObjekta, IReadOnlyList<string> firma)
    {
        // Opening-stock sheet: a two-column header, a title, and a 14-column item table that
        // values each line at purchase price, margin and selling price with and without VAT. It
        // ends with a totals row, a one-line summary and the shared signature block.
        var doc = Stampanje.NoviDokument(true);
        doc.FontSize = 9;
        doc.PagePadding = new Thickness(24, 20, 24, 26);

        var top = new Table { Margin = new Thickness(0, 0, 0, 7), CellSpacing = 0 };
        top.Columns.Add(new TableColumn { Width = new GridLength(58, GridUnitType.Star) });
        top.Columns.Add(new TableColumn { Width = new GridLength(42, GridUnitType.Star) });
        var tg = new TableRowGroup();
        var tr = new TableRow();
        // Only the first four non-blank company lines are printed, so blank entries in firma leave
        // no gaps.
        string lijevo = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(4));
        // When Opis is blank the string ends with a newline; the TrimEnd on the cell text removes
        // it, so no empty line follows the date.
        string desno = $"Objekat: {d.TipObj}{d.SifObj} - {nazivObjekta}\n" +
                       $"Datum: {d.Datum:dd.MM.yyyy}\n" +
                       (string.IsNullOrWhiteSpace(d.Opis) ? "" : "Opis: " + d.Opis);
        tr.Cells.Add(C0(lijevo, false, 8.4));
        tr.Cells.Add(C0(desno.TrimEnd(), true, 8.4));
        tg.Rows.Add(tr); top.RowGroups.Add(tg);
        doc.Blocks.Add(top);

        doc.Blocks.Add(new Paragraph(new Run($"POČETNO STANJE ROBE  {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
        {
            FontSize = 14.5,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 9)
        });

        var tbl = new Table { CellSpacing = 0 };
        tbl.Margin = new Thickness(0, 0, 0, 5);
        // Fourteen star widths, one per header below; their ratios decide each column's share of
        // the page.
        foreach (double w in new[] { 2.5, 4.5, 19, 3.8, 4.8, 5.8, 6.8, 6.2, 7.2, 7.5, 7.4, 6.8, 8.2, 9.0 })
            tbl.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });

        var hdr = new[] { "Rbr", "Šifra", "Naziv robe", "JMJ", "PDV %", "Količina",
            "Nabavna cijena", "RUC / JM", "Cijena bez PDV-a", "Prodajna cijena sa PDV-om",
            "Nabavni iznos", "RUC iznos", "Vrijednost bez PDV-a", "Prodajna vrijednost sa PDV-om" };
        var group = new TableRowGroup();
        var h = new TableRow { Background = Brushes.Gainsboro };
        foreach (var t in hdr) h.Cells.Add(C(t, true, 6.9, TextAlignment.Center, Brushes.Gainsboro));
        group.Rows.Add(h);

        // Running totals of the already rounded row amounts, so the UKUPNO row equals the sum of
        // the printed figures.
        double tNab = 0, tRuc = 0, tVpN = 0, tVpSaPdv = 0;
        foreach (var s in d.Stavke)
        {
            // Cijena is treated as the VAT-inclusive selling price. When it is within 1e-7 of zero
            // and DuzCijena is positive, DuzCijena is used instead; a zero Cijena with no positive
            // DuzCijena stays zero.
            double prodaja = s.Cijena;
            if (System.Math.Abs(prodaja) < 0.0000001 && s.DuzCijena > 0)
                prodaja = s.DuzCijena;
            // Removes VAT from the gross price and takes the unit margin against Nc. Example:
            // Cijena 11.70 at PdvProc 17 gives bez 10.00, and with Nc 8.00 ruc is 2.00. For
            // Kolicina 3 the row shows 24.00 purchase, 6.00 margin, 30.00 net and 35.10 gross.
            double bez = s.PdvProc > 0 ? prodaja / (1 + s.PdvProc / 100.0) : prodaja;
            double ruc = bez - s.Nc;
            // Each amount is rounded to two decimals per row before it is added to its total.
            double nabIznos = System.Math.Round(s.Kolicina * s.Nc, 2);
            double rucIznos = System.Math.Round(s.Kolicina * ruc, 2);
            double vpBezIznos = System.Math.Round(s.Kolicina * bez, 2);
            double vpSaPdvIznos = System.Math.Round(s.Kolicina * prodaja, 2);
            tNab += nabIznos; tRuc += rucIznos; tVpN += vpBezIznos; tVpSaPdv += vpSaPdvIznos;

            var r = new TableRow();
            r.Cells.Add(C(s.Rbr.ToString(), false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(s.SifRob.ToString(), false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(s.NazivRobe, false, 7.4, TextAlignment.Left));
            r.Cells.Add(C(s.Jmj, false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(N(s.PdvProc), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(s.Kolicina, 3), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(s.Nc, 4), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(ruc, 4), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(bez, 4), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(prodaja, 4), true, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(nabIznos), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(rucIznos), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(vpBezIznos), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(vpSaPdvIznos), true, 7.4, TextAlignment.Right));
            group.Rows.Add(r);
        }

        var sum = new TableRow { Background = Brushes.WhiteSmoke, FontWeight = FontWeights.Bold };
        // Fourteen entries matching the header: the label sits under Naziv robe and the four sums
        // fall under the last four amount columns.
        foreach (var t in new[] { "", "", "UKUPNO", "", "", "", "", "", "", "", N(tNab), N(tRuc), N(tVpN), N(tVpSaPdv) })
            sum.Cells.Add(C(t, true, 7.1, TextAlignment.Right, Brushes.WhiteSmoke));
        group.Rows.Add(sum);

        tbl.RowGroups.Add(group);
        doc.Blocks.Add(tbl);

        // Repeats the net and gross totals in KM below the table.
        doc.Blocks.Add(new Paragraph(new Run($"Vrijednost bez PDV-a: {tVpN:N2} KM   •   Prodajna vrijednost sa PDV-om: {tVpSaPdv:N2} KM"))
        {
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        });

        Potpis(doc);
        return doc;
    }

    /// <summary>
    /// Shared header for the KCM and KCV calculations. It prints a right-aligned form code and a
    /// centred calculation number built from object, document type and number. Below them is a
    /// two-column block: company and object on the left, supplier and invoice on the right.
    /// </summary>
    private static void Zaglavlje(FlowDocument doc, string obrazac, RobniDokument d, string nazivObjekta,
        IReadOnlyList<string> firma, Komitent? dobavljac)
    {
        doc.Blocks.Add(new Paragraph(new Run("Obrazac " + obrazac))
        {
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 0, 4)
        });

        doc.Blocks.Add(new Paragraph(new Run($"KALKULACIJA CIJENA BROJ  {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
        {
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var tbl = new Table { Margin = new Thickness(0, 0, 0, 10) };
        tbl.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        tbl.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var g = new TableRowGroup();
        var tr = new TableRow();

        // Up to ten non-blank company lines, then the object line only when a name was supplied,
        // and always the calculation date.
        string lijevo = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(10));
        if (!string.IsNullOrWhiteSpace(nazivObjekta)) lijevo += $"\nObjekat: {d.TipObj}{d.SifObj} - {nazivObjekta}";
        lijevo += $"\nDatum sačinjavanja kalkulacije: {d.Datum:dd.MM.yyyy}";

        // Without a supplier the label stays bare; otherwise each optional supplier line is added
        // only when it is non-blank.
        string desno = dobavljac == null
            ? "Dobavljač:"
            : $"Dobavljač: {dobavljac.Tip}{dobavljac.Sifra}  {dobavljac.Naziv}";
        if (dobavljac != null)
        {
            if (!string.IsNullOrWhiteSpace(dobavljac.Naziv2)) desno += "\n" + dobavljac.Naziv2;
            if (!string.IsNullOrWhiteSpace(dobavljac.Adresa)) desno += "\n" + dobavljac.Adresa;
            // Posta and Mjesto share one line, and Trim drops the stray space when either is
            // blank; for example, a blank Posta with Mjesto set yields just the place name.
            if (!string.IsNullOrWhiteSpace(dobavljac.Posta) || !string.IsNullOrWhiteSpace(dobavljac.Mjesto))
                desno += "\n" + (dobavljac.Posta + " " + dobavljac.Mjesto).Trim();
            if (!string.IsNullOrWhiteSpace(dobavljac.IdBroj)) desno += "\nID broj: " + dobavljac.IdBroj;
            // PDV broj is appended to the current last line rather than a new one. It therefore
            // follows the ID number when there is one, or otherwise whichever line came before.
            if (!string.IsNullOrWhiteSpace(dobavljac.PdvBroj)) desno += "   PDV broj: " + dobavljac.PdvBroj;
        }
        // The invoice line is always printed, with a dash when BrFak is blank.
        desno += $"\nFaktura br. {(string.IsNullOrWhiteSpace(d.BrFak) ? "—" : d.BrFak)} od {d.FakDat:dd.MM.yyyy}";

        tr.Cells.Add(C0(lijevo, false, 8.6));
        tr.Cells.Add(C0(desno, false, 8.6));
        g.Rows.Add(tr);
        tbl.RowGroups.Add(g);
        doc.Blocks.Add(tbl);
    }

    /// <summary>
    /// KCM calculation. After the shared header it prints a 17-column table that runs, per line,
    /// from invoice price through dependent costs and purchase price to margin, VAT and retail
    /// value. Then come a SVEGA totals row, the invoice and cost summaries, and the signature
    /// block.
    /// </summary>
    private static FlowDocument Kcm(RobniDokument d, string nazivObjekta, IReadOnlyList<string> firma, Komitent? dob,
        System.Collections.Generic.IEnumerable<KalkulacijaTrosak>? troskovi = null)
    {
        var doc = Stampanje.NoviDokument(true);
        doc.FontSize = 9;
        Zaglavlje(doc, "KCM", d, nazivObjekta, firma, dob);

        var tbl = new Table { CellSpacing = 0 };
        // 17 kolona: Rbr, Šifra, Naziv, JM, Količina, faktura cij, faktura vrij,
        //            zavisni trosak, nab cij, nab vrij, RUC %, RUC KM,
        //            prod vrij bez PDV, PDV %, iznos PDV, maloprod vrij sa PDV, jedinična prod cij sa PDV
        double[] w = { 2.5, 4, 13, 3, 4.5, 6, 6.5, 5.5, 6, 6.5, 4.5, 6, 7, 4.5, 6, 7, 6.5 };
        foreach (var ww in w) tbl.Columns.Add(new TableColumn { Width = new GridLength(ww, GridUnitType.Star) });

        var hdr = new[] { "Redni broj", "Šifra artikla", "Trgovački naziv robe", "Jed. mjere", "Količina",
            "Fakturna cijena po jedinici mjere bez PDV-a", "Fakturna vrijednost bez PDV-a", "Zavisni troškovi bez PDV-a",
            "Nabavna cijena po jedinici mjere bez PDV-a", "Nabavna, odnosno sopstvena vrijednost bez PDV-a",
            "RUC %", "RUC iznos KM", "Prodajna vrijednost proizvoda ili robe bez PDV-a",
            "Stopa PDV-a", "Iznos PDV-a", "Maloprodajna vrijednost sa PDV-om", "Jedinična prodajna cijena sa PDV-om" };
        var group = new TableRowGroup();
        var h = new TableRow();
        foreach (var t in hdr) h.Cells.Add(C(t, true, 6.6, TextAlignment.Center, Brushes.WhiteSmoke));
        group.Rows.Add(h);
        var num = new TableRow();
        // A second header row numbers the columns 1 to 17.
        for (int i = 1; i <= 17; i++) num.Cells.Add(C(i.ToString(), true, 7, TextAlignment.Center));
        group.Rows.Add(num);

        // The document-level Pdv flag only decides whether the invoice price is treated as
        // VAT-inclusive. The selling price below is divided by the VAT rate whatever the flag
        // says.
        bool pdv = d.Pdv;
        double tf = 0, tz = 0, tnvb = 0, tpbez = 0, tr = 0, tiPdv = 0, tmpSaPdv = 0;
        int rbr = 0;
        foreach (var s in d.Stavke)
        {
            var row = new TableRow();
            // koef is 1 when the document lacks the Pdv flag or the line has no VAT rate, so the
            // division below leaves Fc unchanged in those cases.
            double koef = (pdv && s.PdvProc > 0) ? 1 + s.PdvProc / 100.0 : 1.0;

            // For TipDok 1 or 21 the stored Fc and Nc are used as they are. For other types the
            // net invoice price is Fc divided by koef, and the purchase price is rebuilt as that
            // net price plus the dependent cost per unit.
            double fcBez = (d.TipDok == 1 || d.TipDok == 21) ? s.Fc : s.Fc / koef;
            double zavTr = s.ZavisniTrosak;
            double nabBez = (d.TipDok == 1 || d.TipDok == 21) ? s.Nc : fcBez + zavTr;
            double prodCijBez = s.Cijena; // prodajna cijena
            // prodCijSaPdv receives Cijena with VAT removed and feeds the net columns. prodCijBez
            // keeps the gross Cijena and feeds the retail value and the last column.
            double prodCijSaPdv = s.PdvProc > 0 ? prodCijBez / (1 + s.PdvProc / 100.0) : prodCijBez;
            // Unit margin, and margin percentage on purchase price; a zero purchase price gives 0
            // %. Example: Fc 11.70 at 17 % with Pdv set gives fcBez 10.00, and adding a 0.50 cost
            // gives nabBez 10.50. Cijena 14.04 gives 12.00 net, so rucJm is 1.50 and rucProc
            // 14.29.
            double rucJm = prodCijSaPdv - nabBez;
            double rucProc = nabBez != 0 ? 100.0 * rucJm / nabBez : 0;

            // Row values are rounded to cents. For Kolicina 2 in the example: invoice 20.00, cost
            // 1.00, purchase 21.00, margin 3.00, net 24.00, retail 28.08.
            double fakVrijBez = System.Math.Round(s.Kolicina * fcBez, 2);
            double zavTrVrij = System.Math.Round(s.Kolicina * zavTr, 2);
            double nabVrijBez = System.Math.Round(s.Kolicina * nabBez, 2);
            double rucIznos = System.Math.Round(s.Kolicina * rucJm, 2);
            double prodVrijBez = System.Math.Round(s.Kolicina * prodCijSaPdv, 2);
            double maloVrijSaPdv = System.Math.Round(s.Kolicina * prodCijBez, 2);
            // VAT is taken as the difference of the two rounded values, so on each printed row net
            // plus VAT matches the retail value (4.08 in the example).
            double pdvIznos = System.Math.Round(maloVrijSaPdv - prodVrijBez, 2);

            tf += fakVrijBez; tz += zavTrVrij; tnvb += nabVrijBez; tr += rucIznos;
            tpbez += prodVrijBez; tiPdv += pdvIznos; tmpSaPdv += maloVrijSaPdv;

            // Lines are numbered by their position in Stavke, not by the stored Rbr that the other
            // forms print.
            row.Cells.Add(C((++rbr).ToString(), false, 7.4, TextAlignment.Center));
            row.Cells.Add(C(s.SifRob.ToString(), false, 7.4, TextAlignment.Left));
            row.Cells.Add(C(s.NazivRobe, false, 7.4, TextAlignment.Left));
            row.Cells.Add(C(s.Jmj, false, 7.4, TextAlignment.Center));
            row.Cells.Add(C(N(s.Kolicina, 3), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(fcBez, 4), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(fakVrijBez), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(zavTrVrij), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(nabBez, 4), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(nabVrijBez), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(rucProc), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(rucIznos), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(prodVrijBez), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(s.PdvProc, 2), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(pdvIznos), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(maloVrijSaPdv), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(prodCijBez), true, 7.4, TextAlignment.Right));
            group.Rows.Add(row);
        }

        var tot = new TableRow { FontWeight = FontWeights.Bold, Background = Brushes.WhiteSmoke };
        // Seventeen entries aligned to the columns; unit prices, percentages and rates stay blank
        // in the totals row.
        foreach (var t in new[] { "", "", "SVEGA", "", "", "", N(tf), N(tz), "", N(tnvb), "", N(tr), N(tpbez), "", N(tiPdv), N(tmpSaPdv), "" })
            tot.Cells.Add(C(t, true, 6.8, TextAlignment.Right));
        group.Rows.Add(tot);

        tbl.RowGroups.Add(group);
        doc.Blocks.Add(tbl);

        // Appends the invoice section and the cost overview. The overview receives the invoice,
        // dependent-cost and purchase totals, and gets an empty sequence when troskovi is null;
        // Dodaj receives troskovi unchanged.
        UlaznaFakturaStampa.Dodaj(doc, d, troskovi);
        KalkulacijaTroskoviPregled.DodajStampu(doc, troskovi ?? System.Array.Empty<KalkulacijaTrosak>(), tf, tz, tnvb);
        Potpis(doc);
        return doc;
    }

    /// <summary>
    /// KCV calculation, used for every TipObj other than M. It follows the KCM header and flow but
    /// has 13 columns, with no article code and no VAT columns, and ends at the VAT-free selling
    /// value and unit price.
    /// </summary>
    private static FlowDocument Kcv(RobniDokument d, string nazivObjekta, IReadOnlyList<string> firma, Komitent? dob,
        System.Collections.Generic.IEnumerable<KalkulacijaTrosak>? troskovi = null)
    {
        var doc = Stampanje.NoviDokument(true);
        doc.FontSize = 8.4;
        doc.PagePadding = new Thickness(20, 22, 20, 26);
        Zaglavlje(doc, "KCV", d, nazivObjekta, firma, dob);

        var tbl = new Table { CellSpacing = 0 };
        // 13 kolona: Rbr, Naziv, JM, Količina, fakV cij, fakV vrij, zavisni,
        //            nab cij, nab vrij, razlika %, razlika iznos, prod vrij bez PDV, prod cij bez PDV
        double[] w = { 2.5, 14, 3.5, 4.5, 6.2, 7.2, 6.5, 6.5, 7.2, 5.4, 6.6, 7.4, 6.8 };
        foreach (var ww in w) tbl.Columns.Add(new TableColumn { Width = new GridLength(ww, GridUnitType.Star) });

        var hdr = new[] { "Redni broj", "Trgovački naziv proizvoda ili robe", "Jed. mjere", "Količina",
            "Fakturna cijena po jedinici mjere bez PDV-a", "Fakturna vrijednost bez PDV-a", "Zavisni troškovi bez PDV-a",
            "Nabavna cijena po jedinici mjere bez PDV-a", "Nabavna vrijednost bez PDV-a",
            "Stopa razlike u cijeni", "Iznos razlike u cijeni", "Prodajna vrijednost proizvoda ili robe bez PDV-a",
            "Prodajna cijena po jedinici mjere bez PDV-a" };
        var group = new TableRowGroup();
        var h = new TableRow();
        foreach (var t in hdr) h.Cells.Add(C(t, true, 6.7, TextAlignment.Center, Brushes.WhiteSmoke));
        group.Rows.Add(h);
        var num = new TableRow();
        for (int i = 1; i <= 13; i++) num.Cells.Add(C(i.ToString(), true, 7, TextAlignment.Center));
        group.Rows.Add(num);

        bool pdv = d.Pdv;
        double tf = 0, tz = 0, tfv = 0, tprod = 0, trazl = 0;
        int rbr = 0;
        foreach (var s in d.Stavke)
        {
            // koef always reflects the line's VAT rate and is used to remove VAT from the selling
            // price. koefCijene applies that rate to the invoice price only when the document has
            // the Pdv flag.
            double koef = s.PdvProc > 0 ? 1 + s.PdvProc / 100.0 : 1.0;
            double koefCijene = pdv ? koef : 1.0;

            // As in KCM, TipDok 1 and 21 use Fc as stored.
            double fc = (d.TipDok == 1 || d.TipDok == 21) ? s.Fc : s.Fc / koefCijene;
            double nacij = s.Nc;
            // A stored Nc within 5e-7 of zero is replaced by invoice price plus dependent cost;
            // for example, fc 10.00 and ZavisniTrosak 0.40 give 10.40.
            if (System.Math.Abs(nacij) < 0.0000005) nacij = fc + s.ZavisniTrosak;
            double zavTr = s.ZavisniTrosak;
            // Dependent costs within 5e-7 of zero are set to exactly 0 before they are multiplied
            // and summed.
            if (System.Math.Abs(zavTr) < 0.0000005) zavTr = 0;
            double prodCij = s.Cijena;
            double prodCijBezPdv = s.PdvProc > 0 ? prodCij / koef : prodCij;

            // Price difference, and its percentage on purchase price with a guard against zero.
            // Example: Cijena 14.04 at 17 % gives 12.00 net; with nacij 10.40 the difference is
            // 1.60 and the rate 15.38 %.
            double raz = prodCijBezPdv - nacij;
            double razProc = nacij != 0 ? 100.0 * raz / nacij : 0;

            double fakVrij = System.Math.Round(s.Kolicina * fc, 2);
            double zavTrVrij = System.Math.Round(s.Kolicina * zavTr, 2);
            double nabVrij = System.Math.Round(s.Kolicina * nacij, 2);
            double razIznos = System.Math.Round(s.Kolicina * raz, 2);
            double prodVrij = System.Math.Round(s.Kolicina * prodCijBezPdv, 2);
            // tfv holds the purchase-value total, which the cost overview receives as its third
            // total below.
            tf += fakVrij; tz += zavTrVrij; tfv += nabVrij; tprod += prodVrij; trazl += razIznos;

            var row = new TableRow();
            row.Cells.Add(C((++rbr).ToString(), false, 7.4, TextAlignment.Center));
            row.Cells.Add(C(s.NazivRobe, false, 7.4, TextAlignment.Left));
            row.Cells.Add(C(s.Jmj, false, 7.4, TextAlignment.Center));
            row.Cells.Add(C(N(s.Kolicina, 3), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(fc, 4), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(fakVrij), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(zavTrVrij), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(nacij, 4), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(nabVrij), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(razProc), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(razIznos), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(prodVrij), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(prodCijBezPdv, 4), true, 7.4, TextAlignment.Right));
            group.Rows.Add(row);
        }

        var tot = new TableRow { FontWeight = FontWeights.Bold, Background = Brushes.WhiteSmoke };
        // Thirteen entries; SVEGA sits under the name column because this form has no Šifra
        // column.
        foreach (var t in new[] { "", "SVEGA", "", "", "", N(tf), N(tz), "", N(tfv), "", N(trazl), N(tprod), "" })
            tot.Cells.Add(C(t, true, 6.8, TextAlignment.Right));
        group.Rows.Add(tot);

        tbl.RowGroups.Add(group);
        doc.Blocks.Add(tbl);

        UlaznaFakturaStampa.Dodaj(doc, d, troskovi);
        KalkulacijaTroskoviPregled.DodajStampu(doc, troskovi ?? System.Array.Empty<KalkulacijaTrosak>(), tf, tz, tfv);
        Potpis(doc);
        return doc;
    }

    // ---------- interni promet objekta ----------
    public static FlowDocument InterniRobniDokument(RobniDokument d, string nazivObjekta,
        IReadOnlyList<string> firma, Komitent? partner)
    {
        // Internal goods movement form. It prints a header with company, object and partner, a
        // title chosen by TipDok, and an 11-column table of quantities, purchase values and a
        // price-based value. For incoming documents in M objects three margin columns are added.
        var doc = Stampanje.NoviDokument(true);
        doc.FontSize = 8.7;
        doc.PagePadding = new Thickness(22, 20, 22, 26);

        // Listed document types get their own title; any other TipDok prints the generic internal
        // document heading.
        string naslov = d.TipDok switch
        {
            2 => "ULAZ / PRIJEM ROBE IZ VLASTITOG OBJEKTA",
            3 => "POVRAT ROBE OD KUPCA",
            5 => "ULAZ ROBE IZ PROIZVODNJE",
            6 => "ULAZ ROBE IZ VLASTITOG OBJEKTA ISTOG TIPA",
            7 => "ULAZ ROBE IZ MATERIJALNOG SKLADIŠTA",
            53 => "POVRAT ROBE DOBAVLJAČU",
            56 => "POVRAT GOTOVIH PROIZVODA U GP SKLADIŠTE",
            _ => "INTERNI ROBNI DOKUMENT"
        };

        var top = new Table { Margin = new Thickness(0, 0, 0, 7), CellSpacing = 0 };
        top.Columns.Add(new TableColumn { Width = new GridLength(55, GridUnitType.Star) });
        top.Columns.Add(new TableColumn { Width = new GridLength(45, GridUnitType.Star) });
        var tg = new TableRowGroup();
        var tr = new TableRow();
        // Up to eight non-blank company lines, then object and date. The Trim on the cell text
        // removes the leading newline when firma has no usable lines.
        string lijevo = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8));
        lijevo += $"\nObjekat: {d.TipObj}{d.SifObj} - {nazivObjekta}";
        lijevo += $"\nDatum: {d.Datum:dd.MM.yyyy}";
        // The partner line reads as source or destination; without a partner it shows a dash. The
        // BrFak and Opis lines are added only when non-blank.
        string desno = partner == null ? "Partner / izvor / odredište: —" : $"Partner / izvor / odredište: {partner.Tip}{partner.Sifra} - {partner.Naziv}";
        if (partner != null && !string.IsNullOrWhiteSpace(partner.Adresa)) desno += "\n" + partner.Adresa;
        if (!string.IsNullOrWhiteSpace(d.BrFak)) desno += "\nVeza / dokument: " + d.BrFak;
        if (!string.IsNullOrWhiteSpace(d.Opis)) desno += "\nOpis: " + d.Opis;
        tr.Cells.Add(C0(lijevo.Trim(), false, 8.3)); tr.Cells.Add(C0(desno.Trim(), true, 8.3));
        tg.Rows.Add(tr);
        top.RowGroups.Add(tg);
        doc.Blocks.Add(top);
        doc.Blocks.Add(new Paragraph(new Run($"{naslov}  {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
        {
            FontSize = 14.2,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 9)
        });

        // izMp compares TipObj case-insensitively. mpPrihod is true only for an M object with
        // TipDok 2, 5, 6 or 7, and it switches on both the extra columns and the extra totals.
        bool izMp = string.Equals(d.TipObj, "M", System.StringComparison.OrdinalIgnoreCase);
        bool mpPrihod = izMp && (d.TipDok == 2 || d.TipDok is 5 or 6 or 7);
        double rucMpUkupno = 0;
        var tbl = new Table { CellSpacing = 0 };
        tbl.Margin = new Thickness(0, 0, 0, 5);
        double[] baseW = { 3, 6, 10, 25, 4.5, 7, 8, 10, 7, 9, 10.5 };
        foreach (var ww in baseW) tbl.Columns.Add(new TableColumn { Width = new GridLength(ww, GridUnitType.Star) });
        // M objects show the gross Cijena in the price column, other objects the VAT-free
        // CijenaBezPdv.
        string lastCol = izMp ? "Cijena sa PDV-om" : "Cijena bez PDV-a";
        var cols = new[] { "Rbr", "Šifra", "Barkod", "Naziv robe", "JMJ", "Količina", "Nabavna cijena", "Nabavna vrijednost", "PDV %", lastCol, "Vrijednost" };
        if (mpPrihod)
        {
            // Adds three headers and three star columns, so header, rows and totals all keep 14
            // cells.
            cols = cols.Concat(new[] { "Prodajna cijena bez PDV / JM", "RUC / JM", "RUC iznos KM" }).ToArray();
            for (int ci = 0; ci < 3; ci++)
                tbl.Columns.Add(new TableColumn { Width = new GridLength(8, GridUnitType.Star) });
        }
        // In the extended layout the star widths become fixed widths. The usable page width (page
        // width minus left and right padding) is split by the 11 base weights plus 8 for each
        // added column, 124 in total, so Naziv robe gets 25/124 of it.
        if (mpPrihod)
        {
            var all = baseW.Concat(new[] { 8d, 8d, 8d }).ToArray();
            double pageW = doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right;
            for (int i = 0; i < all.Length; i++)
                tbl.Columns[i].Width = new GridLength(pageW * all[i] / all.Sum());
        }
        var group = new TableRowGroup();
        var header = new TableRow { Background = Brushes.Gainsboro };
        foreach (var col in cols) header.Cells.Add(C(col, true, 6.9, TextAlignment.Center, Brushes.Gainsboro));
        group.Rows.Add(header);
        double kolicinaUkupno = 0, nabUkupno = 0, vrUkupno = 0; int kbr = 0;

        foreach (var s in d.Stavke)
        {
            // A price within 1e-7 of zero falls back to Nc, so a line without a selling price is
            // valued at purchase price.
            double cijena = izMp ? s.Cijena : s.CijenaBezPdv;
            if (System.Math.Abs(cijena) < 0.0000001) cijena = s.Nc;
            // The quantity total is summed unrounded and printed with three decimals; amounts are
            // rounded per row before summing.
            double nv = System.Math.Round(s.Kolicina * s.Nc, 2);
            double vrijednost = System.Math.Round(s.Kolicina * cijena, 2);
            kolicinaUkupno += s.Kolicina; nabUkupno += nv; vrUkupno += vrijednost;
            // Rows alternate white and light grey, starting white for the first line.
            var row = new TableRow
            {
                Background = (++kbr) % 2 == 0 ? Brushes.WhiteSmoke : Brushes.White
            };
            row.Cells.Add(C(s.Rbr.ToString(), false, 7.4, TextAlignment.Center));
            row.Cells.Add(C(s.SifRob.ToString(), false, 7.4, TextAlignment.Center));
            row.Cells.Add(C(s.BarKod ?? "", false, 6.8, TextAlignment.Center));
            row.Cells.Add(C(s.NazivRobe, false, 7.4, TextAlignment.Left));
            row.Cells.Add(C(s.Jmj, false, 7.4, TextAlignment.Center));
            row.Cells.Add(C(N(s.Kolicina, 3), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(s.Nc, 4), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(nv), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(s.PdvProc), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(cijena, 4), false, 7.4, TextAlignment.Right));
            row.Cells.Add(C(N(vrijednost), true, 7.4, TextAlignment.Right));
            if (mpPrihod)
            {
                // The margin columns always use the gross Cijena with VAT removed, whatever the Nc
                // fallback above chose. Example: Cijena 11.70 at 17 % and Nc 8.00 give 10.00 and
                // 2.00, and 6.00 for 3 units.
                double bez = s.PdvProc > 0 ? s.Cijena / (1 + s.PdvProc / 100.0) : s.Cijena;
                double ruc = bez - s.Nc;
                double rucIznos = System.Math.Round(ruc * s.Kolicina, 2);
                rucMpUkupno += rucIznos;
                row.Cells.Add(C(N(bez, 4), false, 7.4, TextAlignment.Right));
                row.Cells.Add(C(N(ruc, 4), false, 7.4, TextAlignment.Right));
                row.Cells.Add(C(N(rucIznos, 2), false, 7.4, TextAlignment.Right));
            }
            group.Rows.Add(row);
        }
        var total = new TableRow { Background = Brushes.Gainsboro, FontWeight = FontWeights.Bold };
        // Eleven base totals; the three margin entries are added only in the extended layout,
        // matching the column count.
        string[] totals = { "", "", "", "SVEGA", "", N(kolicinaUkupno, 3), "", N(nabUkupno, 2), "", "", N(vrUkupno, 2) };
        if (mpPrihod) totals = totals.Concat(new[] { "", "", N(rucMpUkupno, 2) }).ToArray();
        foreach (var col in totals) total.Cells.Add(C(col, true, 7, TextAlignment.Right, Brushes.Gainsboro));
        group.Rows.Add(total);
        tbl.RowGroups.Add(group);
        doc.Blocks.Add(tbl);

        if (!string.IsNullOrWhiteSpace(d.Napomena))
            doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)) { Margin = new Thickness(0, 8, 0, 0) });
        Potpis(doc);
        return doc;
    }

    // ---------- maloprodajna kalkulacija iz VP u MP ----------
    public static FlowDocument MpKalkulacijaIzVp(RobniDokument d, string objekat, IReadOnlyList<string> firma,
        Komitent? odrediste)
    {
        // Retail calculation for moving goods from a V object into an M object. It mostly prints
        // values already stored on each stavka rather than deriving them. It outputs a 16-column
        // main table, a per-unit margin overview, a totals paragraph, a legend and its own
        // signature line.
        var doc = Stampanje.NoviDokument(true);
        doc.FontSize = 7; doc.PagePadding = new Thickness(22);

        // The type part of the document number is written as 51, not taken from TipDok.
        doc.Blocks.Add(new Paragraph(new Run($"MALOPRODAJNA KALKULACIJA IZ VP U MP  {d.TipObj}{d.SifObj}/51-{d.BrDok}"))
        {
            FontSize = 15, FontWeight = FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center, Margin = new Thickness(0, 4, 0, 12)
        });

        var top = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 10) };
        // The header uses two fixed 539-unit columns, matching the 1078 total that the item tables
        // below are scaled to.
        top.Columns.Add(new TableColumn { Width = new GridLength(539) });
        top.Columns.Add(new TableColumn { Width = new GridLength(539) });
        var grp = new TableRowGroup();
        var row = new TableRow();
        // Takes the first six firma entries as they are, blank ones included, followed by the
        // source object and the date.
        row.Cells.Add(C0(string.Join("\n", firma.Take(6)) +
            $"\nIz VP objekta: {d.TipObj}{d.SifObj} — {objekat}" +
            $"\nDatum sačinjavanja kalkulacije: {d.Datum:dd.MM.yyyy}", false, 8.5));
        // Without a destination object the type falls back to TipKom and the code is always
        // KomitId. The name, address and place then print empty, because null interpolates as
        // empty text.
        row.Cells.Add(C0($"U MP objekat: {odrediste?.Tip ?? d.TipKom}{d.KomitId} — {odrediste?.Naziv}\n{odrediste?.Adresa}\n{odrediste?.Posta} {odrediste?.Mjesto}\nVeza / poziv na broj: {d.BrDop}", false, 8.5));
        grp.Rows.Add(row);
        top.RowGroups.Add(grp);
        doc.Blocks.Add(top);

        var tbl = new Table { CellSpacing = 0 };
        double[] widths = { 3, 8, 5, 17, 4, 6, 7, 8, 6, 6, 7, 8, 5, 7, 8, 7 };
        // Each weight becomes a fixed width of 1078 × weight / 112 (112 is the sum of the
        // weights), so Naziv gets about 163.6 units.
        foreach (var x in widths)
            tbl.Columns.Add(new TableColumn { Width = new GridLength(1078 * x / widths.Sum()) });
        var grpHead = new TableRowGroup();
        // Header, numbering, item and totals rows all go into this one row group.
        tbl.RowGroups.Add(grpHead);
        var hdr = new TableRow();
        foreach (var t in new[] { "Rb", "Barkod", "Šifra", "Naziv", "JM", "Količina", "VP cijena bez PDV", "VP vrijednost bez PDV",
            "Zavisni trošak", "MP dodatni RUC %", "MP dodatni RUC KM", "MP vrijednost bez PDV", "PDV %", "Iznos PDV", "Prodajna vrijednost sa PDV", "MPC sa PDV" })
            hdr.Cells.Add(C(t, true, 6.5, TextAlignment.Center, Brushes.WhiteSmoke));
        grpHead.Rows.Add(hdr);
        var num = new TableRow();
        for (int i = 1; i <= 16; i++) num.Cells.Add(C(i.ToString(), true, 6.5, TextAlignment.Center));
        grpHead.Rows.Add(num);
        foreach (var s in d.Stavke)
        {
            var r = new TableRow();
            // Sixteen values in column order, all right-aligned; a missing MpDodatniRucProc prints
            // as a dash.
            foreach (var t in new[] {
                s.Rbr.ToString(), s.BarKod, s.SifRob.ToString(), s.NazivRobe, s.Jmj,
                N(s.Kolicina,3), N(s.VpCijenaBezPdv,4), N(s.VpVrijednost,2), N(s.ZavisniTrosakVrijednost,2),
                s.MpDodatniRucProc == null ? "—" : s.MpDodatniRucProc.Value.ToString("N2"),
                N(s.MpDodatniRucVrijednost,2), N(s.MpVrijednostBezPdv,2),
                N(s.PdvProc,2), N(s.PdvIznos,2), N(s.Vrijednost,2), N(s.Cijena,4) })
                r.Cells.Add(C(t, false, 6.5, TextAlignment.Right));
            grpHead.Rows.Add(r);
        }
        var sum = new TableRow { Background = Brushes.WhiteSmoke };
        // Totals are summed from the stored row values with LINQ rather than accumulated in the
        // loop. Columns that hold unit prices or rates stay empty.
        foreach (var t in new[] { "", "", "", "SVEGA", "", N(d.Stavke.Sum(s=>s.Kolicina),3), "", N(d.Stavke.Sum(s=>s.VpVrijednost),2),
            N(d.Stavke.Sum(s=>s.ZavisniTrosakVrijednost),2), "", N(d.Stavke.Sum(s=>s.MpDodatniRucVrijednost),2), N(d.Stavke.Sum(s=>s.MpVrijednostBezPdv),2), "", N(d.Stavke.Sum(s=>s.PdvIznos),2), N(d.Stavke.Sum(s=>s.Vrijednost),2), "" })
            sum.Cells.Add(C(t, true, 6.5, TextAlignment.Right, Brushes.WhiteSmoke));
        grpHead.Rows.Add(sum);
        doc.Blocks.Add(tbl);

        doc.Blocks.Add(new Paragraph(new Run("Pregled nabavne cijene i RUC-a po jedinici mjere"))
        {
            FontSize = 9, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0,12,0,4)
        });
        var rucTbl = new Table { CellSpacing = 0 };
        double[] rucW = { 6, 24, 10, 10, 10, 12, 12, 12 };
        // Same fixed-width scaling, with weights summing to 96.
        foreach (var x in rucW) rucTbl.Columns.Add(new TableColumn { Width = new GridLength(1078 * x / rucW.Sum()) });
        var rucGrp = new TableRowGroup(); rucTbl.RowGroups.Add(rucGrp);
        var rucHdr = new TableRow();
        foreach (var t in new[] { "Šifra", "Naziv", "NC", "VP cijena", "VP RUC", "MP dodatni RUC", "MPC bez PDV", "Ukupni RUC" })
            rucHdr.Cells.Add(C(t, true, 7, TextAlignment.Center, Brushes.WhiteSmoke));
        rucGrp.Rows.Add(rucHdr);
        foreach (var s in d.Stavke)
        {
            var r = new TableRow();
            foreach (var t in new[] { s.SifRob.ToString(), s.NazivRobe, N(s.Nc,4), N(s.VpCijenaBezPdv,4), N(s.VpRuc,4), N(s.MpDodatniRuc,4), N(s.CijenaBezPdv,4), N(s.UkupniRuc,4) })
                r.Cells.Add(C(t, false, 7, TextAlignment.Right));
            rucGrp.Rows.Add(r);
        }
        doc.Blocks.Add(rucTbl);
        // VP margin and the extra MP margin are recomputed per line as rounded quantity × per-unit
        // value. The total margin instead sums the stored RucIznos, so the three figures come from
        // different sources.
        double vpRuc = d.Stavke.Sum(s => System.Math.Round(s.Kolicina * s.VpRuc, 2));
        double mpDodatak = d.Stavke.Sum(s => System.Math.Round(s.Kolicina * s.MpDodatniRuc, 2));
        double ukRuc = d.Stavke.Sum(s => s.RucIznos);
        doc.Blocks.Add(new Paragraph(new Run($"Nabavna vrijednost: {d.Stavke.Sum(s=>s.NabavnaVrijednost):N2} KM    VP RUC: {vpRuc:N2} KM    MP dodatni RUC: {mpDodatak:N2} KM\nUkupni RUC: {ukRuc:N2} KM    PDV: {d.Stavke.Sum(s=>s.PdvIznos):N2} KM    MPC vrijednost: {d.Stavke.Sum(s=>s.Vrijednost):N2} KM"))
        { FontWeight = FontWeights.Bold, FontSize = 9 });
        // The legend states the formulas linking the per-unit columns and notes that the MP margin
        // percentage is undefined at a VP price of 0.
        doc.Blocks.Add(new Paragraph(new Run("Cijene su po jedinici mjere; vrijednosti i RUC KM u glavnoj tabeli su za količinu reda. MP dodatni RUC % računa se na VP cijenu; pri VP cijeni 0 nije definisan. VP cijena je bez PDV. Ukupni RUC = MPC bez PDV − NC; MP dodatni RUC = MPC bez PDV − VP cijena.")));
        if (!string.IsNullOrWhiteSpace(d.Napomena))
            doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)));
        // This form ends with its own three-person signature line instead of Potpis.
        doc.Blocks.Add(new Paragraph(new Run("Sastavio: __________________    Kontrolisao: __________________    Primio: __________________")) { Margin = new Thickness(0, 30, 0, 0) });
        return doc;
    }

    /// <summary>
    /// Transfer form between own objects. A type 51 document from an object of exact type V goes to
    /// MpKalkulacijaIzVp. Every other document gets a title by TipDok, a source and destination
    /// block, and an 11-column table valued at the source object's price. It ends with a totals
    /// row, a summary and a two-party signature table.
    /// </summary>
    public static FlowDocument Prenos(RobniDokument d, string nazivIzvornogObjekta,
        IReadOnlyList<string> firma, Komitent? odredisniObjekat)
    {
        // This check is case-sensitive, unlike the izMp test below.
        if (d.TipDok == 51 && d.TipObj == "V")
            return MpKalkulacijaIzVp(d, nazivIzvornogObjekta, firma, odredisniObjekat);

        var doc = Stampanje.NoviDokument(true);
        doc.FontSize = 9;
        doc.PagePadding = new Thickness(26, 24, 26, 28);

        string naslov = d.TipDok switch
        {
            51 => "PRENOS ROBE U VLASTITI OBJEKAT",
            54 => "PRENOS ROBE U VLASTITI OBJEKAT ISTOG TIPA",
            55 => "RELOKACIJA ROBE",
            _ => "PRENOS ROBE"
        };

        doc.Blocks.Add(new Paragraph(new Run(naslov))
        {
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3)
        });
        doc.Blocks.Add(new Paragraph(new Run($"Broj dokumenta: {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}    Datum: {d.Datum:dd.MM.yyyy}"))
        {
            FontSize = 9.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var meta = new Table { CellSpacing = 0 };
        meta.Margin = new Thickness(0, 0, 0, 10);
        meta.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        meta.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        var row = new TableRow();
        // Up to six non-blank company lines; when none remain, the source section starts directly,
        // without the blank separator line.
        string izvor = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(6));
        izvor = (string.IsNullOrWhiteSpace(izvor) ? "" : izvor + "\n\n") +
            $"IZ OBJEKTA\n{d.TipObj}{d.SifObj} - {nazivIzvornogObjekta}";
        string odredisniTekst = odredisniObjekat == null
            ? "U OBJEKAT\n—"
            : $"U OBJEKAT\n{odredisniObjekat.Tip}{odredisniObjekat.Sifra} - {odredisniObjekat.Naziv}";
        if (odredisniObjekat != null && !string.IsNullOrWhiteSpace(odredisniObjekat.Adresa))
            odredisniTekst += "\n" + odredisniObjekat.Adresa;
        // Posta and Mjesto share one line, and TrimEnd drops the trailing space when Mjesto is
        // blank.
        if (odredisniObjekat != null && (!string.IsNullOrWhiteSpace(odredisniObjekat.Posta) || !string.IsNullOrWhiteSpace(odredisniObjekat.Mjesto)))
            odredisniTekst += "\n" + (odredisniObjekat.Posta + " " + odredisniObjekat.Mjesto).TrimEnd();
        row.Cells.Add(C(izvor, false, 8.5, TextAlignment.Left, Brushes.WhiteSmoke));
        row.Cells.Add(C(odredisniTekst, false, 8.5, TextAlignment.Left, Brushes.WhiteSmoke));
        group.Rows.Add(row);
        meta.RowGroups.Add(group);
        doc.Blocks.Add(meta);

        // ciljMp is false when there is no destination, because a null Tip never equals M.
        bool izMp = string.Equals(d.TipObj, "M", System.StringComparison.OrdinalIgnoreCase);
        bool ciljMp = string.Equals(odredisniObjekat?.Tip, "M", System.StringComparison.OrdinalIgnoreCase);
        string lastCol = izMp ? "MPC sa PDV-om" : "Prodajna cijena bez PDV-a";
        // When source and destination differ in type, the price column is relabelled as the
        // outgoing price. The values still come from the source type's price field.
        if (odredisniObjekat != null && izMp != ciljMp)
            lastCol = izMp ? "Izlazna MPC sa PDV-om" : "Izlazna VP cijena bez PDV-a";
        var tbl = new Table { CellSpacing = 0 };
        foreach (var x in new[] { 3, 7, 10, 26, 5, 7, 9, 10, 8, 10, 11 })
            tbl.Columns.Add(new TableColumn { Width = new GridLength(x, GridUnitType.Star) });

        var cols = new[] { "Rbr", "Šifra", "Barkod", "Naziv robe", "JMJ", "Količina", "Nabavna cijena", "Nabavna vrijednost", "PDV %", lastCol, "Vrijednost" };
        var grp = new TableRowGroup();
        var hdr = new TableRow { Background = Brushes.WhiteSmoke };
        foreach (var c in cols) hdr.Cells.Add(C(c, true, 7, TextAlignment.Center, Brushes.WhiteSmoke));
        grp.Rows.Add(hdr);

        foreach (var s in d.Stavke)
        {
            // M sources are valued at the gross Cijena, others at CijenaBezPdv. Unlike the
            // internal form, a zero price is kept and gives a zero value.
            double cijena = izMp ? s.Cijena : s.CijenaBezPdv;
            double vrijednost = System.Math.Round(s.Kolicina * cijena, 2);
            var r = new TableRow();
            r.Cells.Add(C(s.Rbr.ToString(), false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(s.SifRob.ToString(), false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(s.BarKod, false, 6.8, TextAlignment.Center));
            r.Cells.Add(C(s.NazivRobe, false, 7.4, TextAlignment.Left));
            r.Cells.Add(C(s.Jmj, false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(N(s.Kolicina, 3), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(s.Nc, 4), false, 7.4, TextAlignment.Right));
            // The purchase value comes from the stored NabavnaVrijednost, not from Kolicina × Nc.
            r.Cells.Add(C(N(s.NabavnaVrijednost, 2), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(s.PdvProc, 2), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(cijena, 4), true, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(vrijednost, 2), true, 7.4, TextAlignment.Right));
            grp.Rows.Add(r);
        }

        double totKol = d.Stavke.Sum(x => x.Kolicina);
        double totNab = d.Stavke.Sum(x => x.NabavnaVrijednost);
        // The value total repeats the per-row rounding expression, so it equals the sum of the
        // printed row values.
        double totVr = d.Stavke.Sum(x => System.Math.Round(x.Kolicina * (izMp ? x.Cijena : x.CijenaBezPdv), 2));
        var tot = new TableRow { Background = Brushes.WhiteSmoke, FontWeight = FontWeights.Bold };
        foreach (var c in new[] { "", "", "", "SVEGA", "", N(totKol, 3), "", N(totNab, 2), "", "", N(totVr, 2) })
            tot.Cells.Add(C(c, true, 7, TextAlignment.Right, Brushes.WhiteSmoke));
        grp.Rows.Add(tot);
        tbl.RowGroups.Add(grp);
        doc.Blocks.Add(tbl);

        var suma = new Paragraph { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 10, 0, 0), FontSize = 9.5 };
        suma.Inlines.Add(new Run($"Ukupna količina: {totKol:N3}    Nabavna vrijednost: {totNab:N2} KM    Prodajna vrijednost: {totVr:N2} KM") { FontWeight = FontWeights.Bold });
        doc.Blocks.Add(suma);
        if (!string.IsNullOrWhiteSpace(d.Napomena))
            doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)) { Margin = new Thickness(0, 9, 0, 0), FontSize = 9 });

        // Signature table for the person handing over and the person receiving, with the stamp
        // place in the middle.
        var sign = new Table { Margin = new Thickness(0, 36, 0, 0) };
        for (int i = 0; i < 3; i++) sign.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var signGroup = new TableRowGroup();
        var signRow = new TableRow();
        signRow.Cells.Add(C0("Predao\n\n_______________________", false, 9, TextAlignment.Center));
        signRow.Cells.Add(C0("M.P.", false, 9, TextAlignment.Center));
        signRow.Cells.Add(C0("Primio / odgovorno lice\n\n_______________________", false, 9, TextAlignment.Center));
        signGroup.Rows.Add(signRow);
        sign.RowGroups.Add(signGroup);
        doc.Blocks.Add(sign);
        return doc;
    }

    /// <summary>
    /// Surplus or write-off record: TipDok 52 prints as a write-off, any other type as a surplus.
    /// Header, title and the 11-column table follow the opening-stock layout. Each line is valued
    /// at purchase price and at a price chosen by document and object type.
    /// </summary>
    public static FlowDocument VisakIliOtpis(RobniDokument d, string nazivObjekta, IReadOnlyList<string> firma)
    {
        bool otpis = d.TipDok == 52;
        bool objektVp = string.Equals(d.TipObj, "V", System.StringComparison.OrdinalIgnoreCase);
        string naslov = otpis ? "OTPIS ROBE" : "VIŠAK ROBE";

        var doc = Stampanje.NoviDokument(true);
        doc.FontSize = 9;
        doc.PagePadding = new Thickness(24, 20, 24, 26);

        // zaglavlje objekta + opis
        var top = new Table { Margin = new Thickness(0, 0, 0, 7), CellSpacing = 0 };
        top.Columns.Add(new TableColumn { Width = new GridLength(58, GridUnitType.Star) });
        top.Columns.Add(new TableColumn { Width = new GridLength(42, GridUnitType.Star) });
        var tg = new TableRowGroup();
        var tr = new TableRow();
        string lijevo = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8));
        string desno = $"Objekat: {d.TipObj}{d.SifObj} - {nazivObjekta}\n" +
                       $"Datum: {d.Datum:dd.MM.yyyy}\n" +
                       (string.IsNullOrWhiteSpace(d.Opis) ? "" : "Opis: " + d.Opis);
        tr.Cells.Add(C0(lijevo, false, 8.4));
        tr.Cells.Add(C0(desno.TrimEnd(), true, 8.4));
        tg.Rows.Add(tr); top.RowGroups.Add(tg);
        doc.Blocks.Add(top);

        doc.Blocks.Add(new Paragraph(new Run($"{naslov}  {d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"))
        {
            FontSize = 14.5,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 9)
        });

        var tbl = new Table { CellSpacing = 0 };
        tbl.Margin = new Thickness(0, 0, 0, 5);
        foreach (var w in new[] { 3.0, 6, 10, 23, 5, 7, 8, 9, 8, 9, 10 })
            tbl.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });

        // The column labels follow the same three cases as the price: write-off, surplus in a V
        // object, or surplus elsewhere.
        string lastCol = otpis ? "Otpisna cijena" : (objektVp ? "Cijena bez PDV-a" : "Cijena u objektu");
        string lastVal = otpis ? "Vrijednost otpisa" : (objektVp ? "Vrijednost bez PDV-a" : "Vrijednost");
        var hdr = new[] { "Rbr", "Šifra", "Barkod", "Naziv robe", "JMJ", "PDV %", "Količina", "Nabavna cijena", lastCol, "Nabavna vrijednost", lastVal };
        var group = new TableRowGroup();
        var h = new TableRow { Background = Brushes.Gainsboro };
        foreach (var t in hdr) h.Cells.Add(C(t, true, 6.9, TextAlignment.Center, Brushes.Gainsboro));
        group.Rows.Add(h);

        double tKol = 0, tNab = 0, tVr = 0;
        foreach (var s in d.Stavke)
        {
            // Same fallback as the opening stock: a positive DuzCijena replaces a Cijena within
            // 1e-7 of zero.
            double prodaja = s.Cijena;
            if (System.Math.Abs(prodaja) < 0.0000001 && s.DuzCijena > 0)
                prodaja = s.DuzCijena;
            // VAT is removed only for a surplus in a V object with a positive rate; write-offs and
            // other objects keep the gross price. Example: a surplus in V at 11.70 and 17 % gives
            // 10.00, and 2 units give 20.00.
            double cijena = (!otpis && objektVp && s.PdvProc > 0) ? prodaja / (1 + s.PdvProc / 100.0) : prodaja;
            double nabIzn = System.Math.Round(s.Kolicina * s.Nc, 2);
            double vrIzn = System.Math.Round(s.Kolicina * cijena, 2);
            tKol += s.Kolicina; tNab += nabIzn; tVr += vrIzn;
            var r = new TableRow();
            r.Cells.Add(C(s.Rbr.ToString(), false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(s.SifRob.ToString(), false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(s.BarKod, false, 6.8, TextAlignment.Center));
            r.Cells.Add(C(s.NazivRobe, false, 7.4, TextAlignment.Left));
            r.Cells.Add(C(s.Jmj, false, 7.4, TextAlignment.Center));
            r.Cells.Add(C(N(s.PdvProc), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(s.Kolicina, 3), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(s.Nc, 4), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(cijena, 4), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(nabIzn), false, 7.4, TextAlignment.Right));
            r.Cells.Add(C(N(vrIzn), true, 7.4, TextAlignment.Right));
            group.Rows.Add(r);
        }
        var tot = new TableRow { Background = Brushes.WhiteSmoke, FontWeight = FontWeights.Bold };
        foreach (var t in new[] { "", "", "", "SVEGA", "", "", N(tKol, 3), "", "", N(tNab), N(tVr) })
            tot.Cells.Add(C(t, true, 7, TextAlignment.Right, Brushes.WhiteSmoke));
        group.Rows.Add(tot);
        tbl.RowGroups.Add(group);
        doc.Blocks.Add(tbl);

        // The summary uses lastVal as its label, so it names the same value as the last column.
        doc.Blocks.Add(new Paragraph(new Run($"Ukupna količina: {tKol:N3}    Nabavna vrijednost: {tNab:N2} KM    {lastVal}: {tVr:N2} KM"))
        {
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 5, 0, 0)
        });

        if (!string.IsNullOrWhiteSpace(d.Napomena))
            doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena))
            {
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 9
            });

        Potpis(doc);
        return doc;
    }

    /// <summary>
    /// Closing signature block shared by the opening-stock, calculation, internal and surplus or
    /// write-off forms. It has three equal columns: an empty left cell, the stamp mark in the
    /// middle and a line for the responsible person on the right. It is placed 42 units below the
    /// content before it.
    /// </summary>
    private static void Potpis(FlowDocument doc)
    {
        var p = new Table { Margin = new Thickness(0, 42, 0, 0) };
        for (int i = 0; i < 3; i++) p.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var g = new TableRowGroup();
        var tr = new TableRow();
        tr.Cells.Add(C0("", false, 10, TextAlignment.Left));
        tr.Cells.Add(C0("M.P.", false, 10, TextAlignment.Center));
        tr.Cells.Add(C0("Odgovorno lice\n\n_______________________", false, 10, TextAlignment.Center));
        g.Rows.Add(tr); p.RowGroups.Add(g);
        doc.Blocks.Add(p);
    }
}
