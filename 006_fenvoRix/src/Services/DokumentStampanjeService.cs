/*
 * Builds a print preview for a goods document by choosing a FlowDocument layout from its TipDok
 * code, then passes the result, a title and the page orientation to Stampanje.Pregled. Company
 * lines are loaded first, and so is the partner record when the document has a buyer, and both are
 * handed to the chosen form. Invoice-like types also look up the payment method name, the fiscal
 * status for type 101, and the customer ledger balance for types 101 and 103. Codes that match no
 * branch fall back to the generic table built here, and Broj and NazivTipa supply the number and
 * heading text that every branch shares.
 */
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using talriNix.Shared.Fiscal;
using talriNix.Shared.Invoices;
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Services;

/// <summary>
/// Jedno mjesto za robne dokumente. Kalkulacija ide kroz KCM/KCV obrazac;
/// povrat, ulaz/prenos i višak zasebno.
/// </summary>
public static class DokumentStampanjeService
{
    public static async Task PregledAsync(Window owner, FinansRepository repo,
        RobniDokument dok, string nazivObjekta)
    {
        // An empty item list stops the preview before any database call, so the caller gets an
        // InvalidOperationException instead of a blank form.
        if (dok.Stavke.Count == 0)
            throw new InvalidOperationException("Dokument nema stavki za štampu.");
        var firma = await repo.DajFirmaLinijeAsync();
        // The partner is loaded only when HasBuyer accepts the partner type and id; otherwise it
        // stays null, and each form must cope without it.
        Komitent? partner = FiscalPaymentMapping.HasBuyer(dok.TipKom, dok.KomitId)
            ? await repo.DajKomitentaDetaljnoAsync(dok.TipKom, dok.KomitId) : null;

        FlowDocument fd; bool landscape; string title;
        if (dok.TipDok == 0)
        {
            fd = FinansObrasci.PocetnoStanje(dok, nazivObjekta, firma);
            landscape = true;
            title = "Početno stanje robe — " + Broj(dok);
        }
        else if (dok.TipDok is 1 or 21)
        {
            fd = FinansObrasci.Kalkulacija(dok, nazivObjekta, firma, partner);
            landscape = true;
            // Calculation and pre-calculation share one form, and the title says KCM for object
            // type "M" and KCV for any other object type.
            title = "Obrazac " + (dok.TipObj == "M" ? "KCM" : "KCV") + " — " + Broj(dok);
        }
        else if (dok.TipDok is 4 or 52)
        {
            fd = FinansObrasci.VisakIliOtpis(dok, nazivObjekta, firma);
            landscape = true;
            title = NazivTipa(dok.TipDok) + " — " + Broj(dok);
        }
        else if (dok.TipDok is 51 or 54 or 55)
        {
            fd = FinansObrasci.Prenos(dok, nazivObjekta, firma, partner);
            landscape = true;
            // Only type 51 coming from object type V gets the retail-calculation title; types 54
            // and 55, and type 51 from other object types, get the plain transfer title.
            title = dok.TipDok == 51 && dok.TipObj == "V"
                ? "Maloprodajna kalkulacija iz VP u MP — " + Broj(dok)
                : "Prenos robe — " + Broj(dok);
        }
        else if (dok.TipDok is 2 or 3 or 5 or 6 or 7 or 53 or 56)
        {
            fd = FinansObrasci.InterniRobniDokument(dok, nazivObjekta, firma, partner);
            landscape = true;
            title = NazivTipa(dok.TipDok) + " — " + Broj(dok);
        }
        else if (dok.TipDok is 101 or 102 or 103 or 110 or 111 or 122 or 132)
        {
            // An unknown UplataId does not fail; the payment name becomes a placeholder showing
            // the code, so code 9 prints "Nedefinisan način (šifra 9)".
            var nacini = await repo.DajNacineUplateZaDokumentAsync(); string? paymentName = nacini.FirstOrDefault(x => x.Id == dok.UplataId)?.Naziv ?? $"Nedefinisan način (šifra {dok.UplataId})";
            // Fiscal status is queried only for type 101, so the other invoice types pass a null
            // fiscal number and status to the form.
            FiskalniStatusDokumenta? fiscal = dok.TipDok == 101
                ? await new FiskalizacijaService(RegistrySettings.Load().MainConnectionString).DajStatusAsync(dok) : null;
            CustomerBalance? balance = null;
            string balanceError = "";
            if (dok.TipDok is 101 or 103)
            {
                // Any failure while opening the connection or reading the balance is caught, and a
                // note is printed under the invoice, so a missing balance never shows as zero
                // debt.
                try
                {
                    await using var cn = new SqlConnection(RegistrySettings.Load().MainConnectionString);
                    await cn.OpenAsync();
                    balance = await CustomerBalances.ReadConfiguredAsync(cn, dok.TipKom, dok.KomitId, DateTime.Today);
                }
                catch { balanceError = "Stanje GK trenutno nije dostupno. Dug nije pretpostavljen kao nula."; }
            }
            fd = await ModerniRacunObrazac.NapraviZaPregledAsync(RegistrySettings.Load().MainConnectionString, dok,
                nazivObjekta, firma, partner, null, paymentName, fiscal?.FiskalniBroj, fiscal?.Status, balance);
            // The note is appended after the form is built, so it appears at the very end of the
            // document.
            if (balanceError != "")
                fd.Blocks.Add(new Paragraph(new Run(balanceError)) { FontSize = 8 });
            // Invoice-like forms print in portrait, and every other branch uses landscape.
            landscape = false;
            title = NazivTipa(dok.TipDok) + " — " + Broj(dok);
        }
        else
        {
            fd = Genericki(dok, nazivObjekta, firma, partner);
            landscape = true;
            title = NazivTipa(dok.TipDok) + " — " + Broj(dok);
        }

        Stampanje.Pregled(owner, fd, title, landscape);
    }

    /// <summary>
    /// Fallback layout: a borderless two-column header, a centred uppercase title, an item table
    /// with a totals row, and an optional note.
    /// </summary>
    private static FlowDocument Genericki(RobniDokument d, string objekat, IReadOnlyList<string> firma, Komitent? partner)
    {
        FlowDocument fd = Stampanje.NoviDokument(true);
        fd.FontFamily = new FontFamily("Segoe UI"); fd.FontSize = 9;
        fd.PagePadding = new Thickness(24, 20, 24, 26);
        var head = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 7) };
        head.Columns.Add(new TableColumn { Width = new GridLength(58, GridUnitType.Star) });
        head.Columns.Add(new TableColumn { Width = new GridLength(42, GridUnitType.Star) });
        var hrg = new TableRowGroup();
        var hr = new TableRow();
        // Blank company lines are dropped, and at most eight of the remaining lines are kept.
        string firmaTxt = string.Join("\n", firma.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8));
        string objekatTxt = $"Objekat: {d.TipObj}{d.SifObj} - {objekat}\n" + $"Dokument: {Broj(d)}\nDatum: {d.Datum:dd.MM.yyyy}";
        if (partner is not null) objekatTxt += $"\nKomitent / objekat: {partner.Tip}{partner.Sifra} - {partner.Naziv}";
        if (!string.IsNullOrWhiteSpace(d.Opis)) objekatTxt += "\nOpis: " + d.Opis;
        hr.Cells.Add(Cell(firmaTxt));
        hr.Cells.Add(Cell(objekatTxt, bold: true));
        foreach (TableCell c in hr.Cells) { c.BorderThickness = new Thickness(0); c.Padding = new Thickness(0); }
        hrg.Rows.Add(hr); head.RowGroups.Add(hrg);
        fd.Blocks.Add(head);
        fd.Blocks.Add(new Paragraph(new Run(NazivTipa(d.TipDok).ToUpperInvariant()))
        {
            TextAlignment = TextAlignment.Center, FontSize = 15, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 2, 0, 9)
        });
        var tbl = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 5) };
        // The eight star widths add up to 90 and give each of the eight header labels below its
        // relative share of the page width.
        foreach (double w in new[] { 4d, 7d, 12d, 31d, 6d, 9d, 10d, 11d })
            tbl.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        var rg = new TableRowGroup(); tbl.RowGroups.Add(rg);
        var hdr = new TableRow { Background = Brushes.Gainsboro };
        foreach (string h in new[] { "R.br", "Šifra", "Barkod", "Naziv robe", "JMJ", "Količina", "Cijena", "Iznos" })
            hdr.Cells.Add(Cell(h, bold: true, align: TextAlignment.Center, bg: Brushes.Gainsboro));
        rg.Rows.Add(hdr);
        double qtyTotal = 0, amountTotal = 0; int i = 0;
        foreach (RobnaStavka x in d.Stavke)
        {
            // A price with a magnitude under 1e-7 counts as zero, and Nc is used instead; for
            // example, Cijena 0, Nc 2.5 and Kolicina 4 give an amount of 10.00.
            double price = Math.Abs(x.Cijena) > 0.0000001 ? x.Cijena : x.Nc;
            // Each line amount is rounded to two decimals before it is added, so the printed total
            // equals the sum of the printed line amounts.
            double amount = Math.Round(x.Kolicina * price, 2);
            qtyTotal += x.Kolicina; amountTotal += amount;
            // Rows alternate between White and WhiteSmoke, and the first item is white because i
            // becomes 1 before the test.
            var tr = new TableRow { Background = (++i % 2 == 0 ? Brushes.WhiteSmoke : Brushes.White) };
            tr.Cells.Add(Cell(x.Rbr.ToString(), align: TextAlignment.Center));
            tr.Cells.Add(Cell(x.SifRob.ToString(), align: TextAlignment.Center));
            tr.Cells.Add(Cell(x.BarKod ?? "", align: TextAlignment.Center));
            tr.Cells.Add(Cell(x.NazivRobe));
            tr.Cells.Add(Cell(x.Jmj, align: TextAlignment.Center));
            tr.Cells.Add(Cell(x.Kolicina.ToString("N3"), align: TextAlignment.Right));
            tr.Cells.Add(Cell(price.ToString("N4"), align: TextAlignment.Right));
            tr.Cells.Add(Cell(amount.ToString("N2"), align: TextAlignment.Right));
            rg.Rows.Add(tr);
        }
        var tot = new TableRow { Background = Brushes.Gainsboro };
        // SVEGA sits under the name column, and the sums line up under the quantity and amount
        // columns; every cell in this row is bold and right-aligned.
        foreach (string v in new[] { "", "", "", "SVEGA", "", qtyTotal.ToString("N3"), "", amountTotal.ToString("N2") })
            tot.Cells.Add(Cell(v, bold: true, align: TextAlignment.Right, bg: Brushes.Gainsboro));
        rg.Rows.Add(tot);
        fd.Blocks.Add(tbl);

        if (!string.IsNullOrWhiteSpace(d.Napomena))
            fd.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)) { Margin = new Thickness(0, 8, 0, 0) });
        return fd;
    }

    /// <summary>
    /// Every table cell in the generic layout comes from here: null text prints as empty, with a
    /// thin gray border and a transparent background unless bg is given.
    /// </summary>
    private static TableCell Cell(string text, bool bold = false, TextAlignment align = TextAlignment.Left, Brush? bg = null) =>
        new(new Paragraph(new Run(text ?? "")) { Margin = new Thickness(3), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = align })
        { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.4), Padding = new Thickness(2), Background = bg ?? Brushes.Transparent };

    /// <summary>
    /// The number joins object type and code, document type and document number; for example, M, 3,
    /// 1 and 45 give M3-1-45.
    /// </summary>
    private static string Broj(RobniDokument d) => $"{d.TipObj}{d.SifObj}-{d.TipDok}-{d.BrDok}";
    /// <summary>
    /// Codes 101 and 103 share the heading Račun, and any unlisted code becomes "Dokument" followed
    /// by the code.
    /// </summary>
    private static string NazivTipa(int t) => t switch
    {
        0 => "Početno stanje",
        1 => "Kalkulacija",
        2 => "Ulaz/prenos",
        3 => "Povrat od kupca",
        4 => "Višak",
        5 => "Ulaz iz proizvodnje",
        6 => "Ulaz iz objekta",
        7 => "Ulaz iz materijalnog skladišta",
        21 => "Predkalkulacija",
        51 => "Prenos",
        52 => "Otpis",
        53 => "Povrat dobavljaču",
        54 => "Prenos isti tip",
        55 => "Relokacija",
        56 => "Povrat u proizvodnju",
        101 => "Račun",
        102 => "Predračun",
        103 => "Račun",
        110 => "Interni račun",
        111 => "Interna faktura",
        122 => "Ponuda",
        132 => "Narudžba",
        _ => $"Dokument {t}"
    };
}
