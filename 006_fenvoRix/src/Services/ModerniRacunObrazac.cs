/*
 * Builds a printable WPF FlowDocument for a goods document: a company and title header, a buyer
 * and details block, an item table with a VAT breakdown, the total in words, notes, the customer
 * balance and signatures. NapraviZaPregledAsync loads company print settings, any fiscal
 * correction chain and, if the caller supplied neither, the fiscal number and payment name from
 * SQL Server, then hands everything to Napravi. Napravi is synchronous and uses only its
 * arguments. Documents of type 132 get a reduced quantity-only table and return early. The three
 * brushes are created once and frozen, then shared by every cell built here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Data.Common;
using System.Linq;
using FinansWpf.Models;

namespace FinansWpf.Services;

/// <summary>
/// Moderna forma robnog dokumenta.
/// Razmještaj je čist: firma lijevo,
/// naslov dokumenta desno, kupac u posebnoj ćeliji i razrada poreza ispod stavki.
/// </summary>
public static class ModerniRacunObrazac
{
    private static readonly Brush Line;
    private static readonly Brush Soft;
    private static readonly Brush Head;

    /// <summary>
    /// Frozen brushes are immutable, so one static instance can be reused by every document,
    /// including documents built on other threads.
    /// </summary>
    static ModerniRacunObrazac()
    {
        Line = new SolidColorBrush(Color.FromRgb(210, 214, 220));
        Soft = new SolidColorBrush(Color.FromRgb(248, 249, 251));
        Head = new SolidColorBrush(Color.FromRgb(241, 244, 248));
        foreach (var c in new Brush[] { Line, Soft, Head })
            if (c.CanFreeze) c.Freeze();
    }

    /// <summary>
    /// Builds a bordered data cell with only a 0.6 bottom rule in the Line colour. Null text
    /// becomes an empty run, and a null background becomes transparent.
    /// </summary>
    private static TableCell Cell(string text, bool bold = false,
        double size = 9, TextAlignment align = TextAlignment.Left, Brush? bg = null) => new(new Paragraph(new Run(text ?? ""))
        {
            Margin = new Thickness(2),
            FontSize = size,
            TextAlignment = align,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        })
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, .6),
            Padding = new Thickness(4, 3, 4, 3),
            Background = bg ?? Brushes.Transparent
        };

    /// <summary>
    /// Builds a cell with no border, padding or paragraph margin, so the text sits flush. It is
    /// used for the signature row.
    /// </summary>
    private static TableCell Plain(string text, bool bold = false,
        double size = 9, TextAlignment align = TextAlignment.Left) => new(new Paragraph(new Run(text ?? ""))
        {
            Margin = new Thickness(0),
            FontSize = size,
            TextAlignment = align,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        })
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };

    /// <summary>
    /// Any type code not listed here, including 101, gets the default heading "RAČUN".
    /// </summary>
    private static string Title(int tipDok) => tipDok switch
    {
        102 => "PREDRAČUN",
        122 => "PONUDA",
        132 => "NARUDŽBA",
        110 => "INTERNI RAČUN",
        111 => "INTERNA FAKTURA",
        _ => "RAČUN"
    };

    /// <summary>
    /// Joins the object and document keys into one display number, for example TipObj "M", SifObj
    /// 3, TipDok 101 and BrDok 45 give "M3/101-45".
    /// </summary>
    private static string DocNo(RobniDokument d) => $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
    /// <summary>
    /// Chooses the refund label when a linked reversal is flagged, when the description starts with
    /// "STORNO DOKUMENTA " (case-insensitive), or when the line totals sum below zero. Otherwise it
    /// uses the regular fiscal receipt label.
    /// </summary>
    internal static string FiskalnaOznakaZaStampu(RobniDokument d, bool povezaniStorno = false)
        => povezaniStorno || (d.Opis ?? "").StartsWith("STORNO DOKUMENTA ", StringComparison.OrdinalIgnoreCase)
           || d.Stavke.Sum(s => RacunObracun.Red(s, d.Pdv).Ukupno) < 0
           ? "Broj fiskalnog storna"
           : "Broj fiskalnog računa";

    /// <summary>
    /// Uses the list price DuzCijena only when there is a discount above 0.0001 and DuzCijena
    /// exceeds Cijena by more than 0.0001. For example, Cijena 90, DuzCijena 100 and Rabat 10 give
    /// 100.
    /// </summary>
    private static double RedovnaCijena(RobnaStavka s)
        => s.Rabat > .0001 && s.DuzCijena > s.Cijena + .0001 ? s.DuzCijena : s.Cijena;

    /// <summary>
    /// Works out the gross price after discount. With no discount it returns Cijena. If Cijena
    /// already equals the discounted list price within 0.01 (DuzCijena 100, Rabat 10, Cijena 90),
    /// Cijena is kept so the discount is not applied twice. Otherwise the discount is applied to
    /// the regular price, so Cijena 100, DuzCijena 0 and Rabat 10 give 100 × 0.9 = 90.
    /// </summary>
    private static double FinalnaCijena(RobnaStavka s)
    {
        double redovnaCijena = RedovnaCijena(s);
        if (s.Rabat <= .0001) return s.Cijena;

        if (s.DuzCijena > s.Cijena + .0001
            && Math.Abs(s.DuzCijena * (1 - s.Rabat / 100.0) - s.Cijena) < .01)
            return s.Cijena;

        return redovnaCijena * (1 - s.Rabat / 100.0);
    }

    /// <summary>
    /// Removes VAT from the final gross price when PdvProc is positive, for example 117 at 17%
    /// gives 100. A zero or negative rate returns the price unchanged.
    /// </summary>
    private static double FinalnaNeto(RobnaStavka s)
    {
        var c = FinalnaCijena(s);
        return s.PdvProc > 0 ? c / (1 + s.PdvProc / 100.0) : c;
    }

    /// <summary>
    /// Same VAT removal as FinalnaNeto, applied to the regular (pre-discount) price.
    /// </summary>
    private static double RedovnaNeto(RobnaStavka s)
    {
        var c = RedovnaCijena(s);
        return s.PdvProc > 0 ? c / (1 + s.PdvProc / 100.0) : c;
    }

    /// <summary>
    /// The settings and correction loads start before the fiscal lookup is awaited, so they run
    /// concurrently with it. The database lookup of fiscal number and payment name runs only when
    /// both values are null. If the caller passes either one, neither is queried.
    /// </summary>
    public static async Task<FlowDocument> NapraviZaPregledAsync(string cs, RobniDokument d,
        string? nazivObjekta, IReadOnlyList<string?> firma, Komitent? kupac,
        string? naslovOverride = null, string? paymentName = null, string? fiscalNumber = null, string? fiscalStatus = null,
        talriNix.Shared.Invoices.CustomerBalance? balance = null)
    {
        var settingsTask = UcitajPostavkeZaPregledAsync(cs);
        var correctionTask = UcitajStornoZaPregledAsync(cs, d);
        if (fiscalNumber is null && paymentName is null)
            (fiscalNumber, paymentName) = await DajFiskalIPlacanjeAsync(cs, d);
        return Napravi(d, nazivObjekta, firma, kupac, naslovOverride, paymentName, fiscalNumber, fiscalStatus,
            balance, await settingsTask, await correctionTask);
    }

    /// <summary>
    /// Any failure yields null, and Napravi then treats the memoranda as absent rather than failing
    /// the preview.
    /// </summary>
    internal static async Task<SharedCompanyPrintSettings?> UcitajPostavkeZaPregledAsync(string cs)
    {
        try { return await new SharedCompanyPrintService(cs).LoadAsync(); }
        catch { return null; }
    }

    private static async Task<talriNix.Shared.Fiscal.CorrectionChain?> UcitajStornoZaPregledAsync(string cs, RobniDokument d)
    {
        // A correction chain is looked up only for type 101 with a positive document number. All
        // other documents get null.
        if (d.TipDok != 101 || d.BrDok <= 0) return null;
        try
        {
            // The key is built from "ROB" plus the document identity. Napravi rebuilds the same
            // key and compares it with the chain's Reverse to decide whether this document is the
            // reversal.
            string key = talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("ROB", d.TipObj, d.SifObj, d.TipDok, d.BrDok);
            await using var cn = new Microsoft.Data.SqlClient.SqlConnection(cs);
            await cn.OpenAsync();
            return await talriNix.Shared.Fiscal.CorrectionChains.ReadAsync(cn, key);
        }
        catch { return null; }
    }

    public static FlowDocument Napravi(RobniDokument d, string? nazivObjekta, IReadOnlyList<string?> firma, Komitent? kupac,
        string? naslovOverride = null, string? paymentName = null, string? fiscalNumber = null, string? fiscalStatus = null,
        talriNix.Shared.Invoices.CustomerBalance? balance = null,
        SharedCompanyPrintSettings? companySettings = null,
        talriNix.Shared.Fiscal.CorrectionChain? correction = null)
    {
        // When the buyer/payment mapping reports no buyer, the buyer is discarded. The buyer
        // column, the buyer cell and the customer balance are then all left out below.
        bool hideBuyer = !talriNix.Shared.Fiscal.FiscalPaymentMapping.HasBuyer(d.TipKom, d.KomitId);
        if (hideBuyer) kupac = null;
        var doc = Stampanje.NoviDokument(false);
        doc.PagePadding = new Thickness(38, 30, 38, 34);
        doc.FontFamily = new FontFamily("Segoe UI");
        doc.FontSize = 9.3;
        // The header memorandum is drawn only when it is enabled and the image bytes are
        // non-empty. The try/catch lets the rest of the document still render if the image cannot
        // be created.
        if (companySettings?.KoristiMemorandum == true && companySettings.Memorandum is { Length: > 0 } shapkaBytes)
        {
            try
            {
                // Usable width is the page minus padding and memorandum margins, with a floor of
                // 100 so very large margins cannot produce a zero or negative width.
                double availableWidth = Math.Max(100, doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right - companySettings.MemorandumMarginaL - companySettings.MemorandumMarginaR);
                var memorandumImage = SharedMemorandumLayout.CreateImage(companySettings.Memorandum, companySettings.MemorandumNacin,
                    companySettings.MemorandumSirinaPct, companySettings.MemorandumVisina,
                    companySettings.MemorandumZadrziProporcije, availableWidth);
                doc.Blocks.Add(new BlockUIContainer(memorandumImage)
                {
                    Margin = new Thickness(
                        companySettings.MemorandumMarginaL,
                        0,
                        companySettings.MemorandumMarginaR,
                        10)
                });
            }
            catch { }
        }

        // The header has two columns at a 3:2 ratio: company lines on the left, document title
        // block on the right.
        var tab = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
        tab.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        tab.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        var tg = new TableRowGroup();
        var row = new TableRow();

        var company = new StackPanel();
        // Blank firm lines are skipped. Only the first non-blank line is bold, because the check
        // runs while the panel's child count is still zero.
        foreach (var item in firma.Where(x => !string.IsNullOrWhiteSpace(x)))
            company.Children.Add(new TextBlock
            {
                Text = item,
                FontSize = 9.3,
                FontWeight = company.Children.Count == 0 ? FontWeights.Bold : FontWeights.Normal
            });
        if (!string.IsNullOrWhiteSpace(nazivObjekta))
            company.Children.Add(new TextBlock
            {
                Text = "Objekat: " + nazivObjekta,
                Margin = new Thickness(0, 3, 0, 0),
                FontSize = 9
            });
        row.Cells.Add(new TableCell(new BlockUIContainer(company)) { BorderThickness = new Thickness(0), Padding = new Thickness(0) });

        var doctitle = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // A description beginning with the reversal prefix replaces any title the caller passed.
        if ((d.Opis ?? "").StartsWith("STORNO DOKUMENTA ", StringComparison.OrdinalIgnoreCase))
            naslovOverride = "STORNO RAČUNA";
        doctitle.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(naslovOverride) ? Title(d.TipDok) : naslovOverride,
            FontSize = 25,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right
        });
        doctitle.Children.Add(new TextBlock
        {
            Text = DocNo(d),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0)
        });
        // The subtitle is the retail-receipt text only for types 101 and 103 with the buyer
        // hidden. Otherwise it depends solely on whether TipObj is "M".
        doctitle.Children.Add(new TextBlock
        {
            Text = hideBuyer && (d.TipDok == 101 || d.TipDok == 103) ? "MALOPRODAJNI RAČUN" : (d.TipObj=="M"?"MALOPRODAJNI DOKUMENT":"VELEPRODAJNI DOKUMENT"),
            FontSize = 8.5,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 3, 0, 0),
            Foreground = System.Windows.Media.Brushes.DimGray
        });
        doctitle.Children.Add(new TextBlock
        {
            Text = $"Datum: {d.Datum:dd.MM.yyyy}",
            FontSize = 9.5,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 5, 0, 0)
        });
        row.Cells.Add(new TableCell(new BlockUIContainer(doctitle)) { BorderThickness = new Thickness(0), Padding = new Thickness(0) });
        tg.Rows.Add(row);
        tab.RowGroups.Add(tg);
        doc.Blocks.Add(tab);

        // The column count must equal the number of cells added below: two with a buyer, one
        // without.
        var meta = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 13) };
        if (!hideBuyer)
            meta.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        meta.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var mg = new TableRowGroup();
        var mr = new TableRow();
        // If a buyer is expected but none is given, the cell shows the heading and a dash.
        string kupacText = kupac == null
            ? "KUPAC\n—"
            : $"KUPAC\n{kupac.Naziv}\n{kupac.Adresa}\n{kupac.Posta} {kupac.Mjesto}\nID: {kupac.IdBroj}\nPDV: {kupac.PdvBroj}";
        if (!hideBuyer)
            mr.Cells.Add(Cell(kupacText, false, 9.5, TextAlignment.Left, Soft));
        var datumIsporuke = d.DopDat;
        // The due date is the invoice date plus RokPl days, with negative terms clamped to zero
        // days. The printed term line still shows the raw RokPl.
        var dospijece = d.Datum.Date.AddDays(Math.Max(0, d.RokPl));
        var podaci = $"Broj dokumenta: {DocNo(d)}\nDatum računa: {d.Datum:dd.MM.yyyy}\nDatum isporuke: {datumIsporuke:dd.MM.yyyy}\nDatum dospijeća: {dospijece:dd.MM.yyyy}\nRok plaćanja: {d.RokPl} dana";
        if (!string.IsNullOrWhiteSpace(d.BrFak))
            podaci += $"\nPoziv / narudžba / ugovor: {d.BrFak} od {d.FakDat:dd.MM.yyyy}";
        if (!string.IsNullOrWhiteSpace(d.BrDop))
            podaci += "\nBroj otpremnice / veza: " + d.BrDop;
        // The fallback "šifra" text is used only when paymentName is null. An empty string from
        // the lookup prints as an empty name.
        podaci += "\nNačin plaćanja: " + (paymentName ?? ("šifra " + d.UplataId));
        podaci += "\nStatus knjiženja: " + (d.Knjizeno ? "KNJIŽEN" : "RADNI — NIJE KNJIŽEN");
        // The fiscal lines appear only for type 101 documents.
        if (d.TipDok == 101)
        {
            // This document counts as a reversal only when the chain's Reverse key matches its own
            // key exactly (ordinal). Its refund number and a "STORNO" status then replace whatever
            // the caller passed.
            bool storno = correction != null
                && string.Equals(correction.Reverse, talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("ROB", d.TipObj, d.SifObj, d.TipDok, d.BrDok), StringComparison.Ordinal);
            if (storno)
            {
                fiscalNumber = correction!.RefundNumber;
                fiscalStatus = "STORNO";
                podaci += "\nOriginalni dokument: " + correction.Original
                    + "\nFiskalni broj originala: " + correction.OriginalNumber;
            }
            // The fiscal number comes from the supplied or looked-up value first, then FiskRacun
            // if positive, and otherwise a dash.
            string fiskNo = string.IsNullOrWhiteSpace(fiscalNumber)
                ? (d.FiskRacun > 0 ? d.FiskRacun.ToString() : "—")
                : fiscalNumber;
            podaci += "\n" + FiskalnaOznakaZaStampu(d, storno) + ": " + fiskNo;
            if (!string.IsNullOrWhiteSpace(fiscalStatus))
                podaci += "\nFiskalni status: " + fiscalStatus;
        }
        mr.Cells.Add(Cell(podaci, false, 9.5, TextAlignment.Left, Soft));
        mg.Rows.Add(mr);
        meta.RowGroups.Add(mg);
        doc.Blocks.Add(meta);

        // Orders get a five-column quantity-only list, an optional note and two signature blanks.
        // The method returns here, so totals, words, balance, signature table and footer
        // memorandum are skipped.
        if (d.TipDok == 132)
        {
            var narTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 12) };
            foreach (var width in new[] { .5, 1.2, 4.0, .6, .9 }) narTable.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
            var ng = new TableRowGroup(); narTable.RowGroups.Add(ng);
            var nh = new TableRow();
            foreach (var h in new[] { "Rb", "Šifra / barkod", "Naziv robe", "JM", "Količina" })
                nh.Cells.Add(Cell(h, true, 9));
            ng.Rows.Add(nh);
            int br = 0;
            foreach (var s in d.Stavke)
            {
                var nr = new TableRow(); nr.Cells.Add(Cell(++br + "", false, 9));
                nr.Cells.Add(Cell($"{s.SifRob}\n{s.BarKod}", false, 9));
                nr.Cells.Add(Cell(s.NazivRobe, false, 9));
                nr.Cells.Add(Cell(s.Jmj, false, 9));
                nr.Cells.Add(Cell(s.Kolicina.ToString("N3"), false, 9, TextAlignment.Right));
                ng.Rows.Add(nr);
            }
            doc.Blocks.Add(narTable);
            if (!string.IsNullOrWhiteSpace(d.Napomena)) doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)));
            doc.Blocks.Add(new Paragraph(new Run("Naručio: ____________________                 Potvrdio dobavljač: ____________________"))
            { Margin = new Thickness(0, 24, 0, 0) });
            return doc;
        }

        // The item table and tax breakdown come first. The same per-line totals are then summed
        // and converted to double for the wording.
        DodajStavkeIRazradu(doc, d);
        var ukupno = (double)d.Stavke.Sum(x => RacunObracun.Red(x, d.Pdv).Ukupno);
        doc.Blocks.Add(new Paragraph(new Run("Slovima: " + IznosSlovima(ukupno))) { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 5, 0, 9), FontSize=9.5 });
        // For type 102 the footnote wording depends on whether the caller titled the document
        // "PONUDA". The 14-day validity text is the same in both versions.
        if (d.TipDok == 102) doc.Blocks.Add(new Paragraph(new Run(
            string.Equals(naslovOverride, "PONUDA", StringComparison.OrdinalIgnoreCase)
                ? "Ponuda nije fiskalni račun. Ponuda važi 14 dana od datuma izdavanja."
                : "Predračun nije fiskalni račun. Ponuda važi 14 dana od datuma izdavanja.")) { FontStyle = FontStyles.Italic, Margin = new Thickness(0, 6, 0, 0) });
        if (!string.IsNullOrWhiteSpace(d.Napomena)) doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)) { Margin = new Thickness(0, 8, 0, 0) });
        // The balance is passed only when the buyer is shown and the balance's Id and Type match
        // the document's KomitId and TipKom. Otherwise null is passed.
        talriNix.Shared.Invoices.CustomerBalances.AddToDocument(doc,
            !hideBuyer && balance?.Id == d.KomitId && balance.Type == d.TipKom ? balance : null);

        var signature = new Table { Margin = new Thickness(0, 28, 0, 0) };
        signature.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        signature.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var signatureGroup = new TableRowGroup();
        var signatureRow = new TableRow();
        signatureRow.Cells.Add(Plain("M.P.", false, 9, TextAlignment.Center));
        signatureRow.Cells.Add(Plain("Odgovorno lice\n\n________________________", false, 9, TextAlignment.Center));
        signatureGroup.Rows.Add(signatureRow);
        signature.RowGroups.Add(signatureGroup);
        doc.Blocks.Add(signature);

        // The footer memorandum follows the same enabled/non-empty rule and width calculation as
        // the header one, using the separate Dolje settings.
        if (companySettings?.KoristiMemorandumDolje == true && companySettings.MemorandumDolje is { Length: > 0 } donjeBytes)
        {
            double availableWidth = Math.Max(100, doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right - companySettings.MemorandumDoljeMarginaL - companySettings.MemorandumDoljeMarginaR);
            var memorandumImage = SharedMemorandumLayout.CreateImage(companySettings.MemorandumDolje, companySettings.MemorandumDoljeNacin,
                companySettings.MemorandumDoljeSirinaPct, companySettings.MemorandumDoljeVisina,
                companySettings.MemorandumDoljeZadrziProporcije, availableWidth);
            doc.Blocks.Add(new BlockUIContainer(memorandumImage)
            {
                Margin = new Thickness(
                    companySettings.MemorandumDoljeMarginaL,
                    10,
                    companySettings.MemorandumDoljeMarginaR,
                    0)
            });
        }

        return doc;
    }
    
    /// <summary>
    /// Starts from FiskRacun, then queries the document joined to its payment method and to any
    /// fiscal status row marked FISKALIZIRAN or STORNO. Only the first returned row is read. A
    /// trimmed status fiscal number wins over FiskRacun. Any exception is swallowed and whatever
    /// was gathered so far is returned.
    /// </summary>
    private static async Task<(string FiskalniBroj, string NacinPlacanja)> DajFiskalIPlacanjeAsync(string cs, RobniDokument d){
        string fisk = d.FiskRacun > 0 ? d.FiskRacun.ToString() : "";
        string placanje = "";
        try{
            await using var cn = new Microsoft.Data.SqlClient.SqlConnection(cs); await cn.OpenAsync();
            await using(var cmd=new Microsoft.Data.SqlClient.SqlCommand($@"
SELECT ISNULL(U.Naziv,''),
       ISNULL(NULLIF(LTRIM(RTRIM(FS.FISKALNIBROJ)),''),CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CONVERT(varchar(30),D.FISKRACUN) ELSE '' END)
FROM dbo.RobaDokument D
LEFT JOIN dbo.NacinUplate U ON U.UID=D.UPLATA
LEFT JOIN dbo.FinansFiskalniStatus FS ON FS.TIPOBJ=D.TIPOBJ AND FS.SIFOBJ=D.SIFOBJ AND FS.TIPDOK=D.TIPDOK AND FS.BRDOK=D.BRDOK AND FS.STATUS IN ('FISKALIZIRAN','STORNO')
WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=@td AND D.BRDOK=@bd",cn)){
                cmd.Parameters.AddWithValue("@to",d.TipObj);
                cmd.Parameters.AddWithValue("@so",d.SifObj);
                cmd.Parameters.AddWithValue("@td",d.TipDok);
                cmd.Parameters.AddWithValue("@bd",d.BrDok);
                await using var r=await cmd.ExecuteReaderAsync();
                // A non-empty fiscal number from the query overrides the FiskRacun value; an empty
                // one leaves it in place.
                if(await r.ReadAsync()){ placanje=r.GetString(0).Trim(); var f=r.GetString(1).Trim(); if(f.Length>0)fisk=f; }
                else {
                    // When the document row is missing, the payment name is read directly by
                    // UplataId. The reader is closed first because a connection without multiple
                    // active result sets cannot run a second command while a reader is open.
                    await r.CloseAsync();
                    await using var u=new Microsoft.Data.SqlClient.SqlCommand($"SELECT ISNULL(Naziv,'') FROM dbo.NacinUplate WHERE UID=@u",cn); u.Parameters.AddWithValue("@u",d.UplataId); placanje=Convert.ToString(await u.ExecuteScalarAsync())?.Trim()??"";
                }
            }
        }catch{}
        return (fisk,placanje);
    }
    /// <summary>
    /// Appends the 11-column item table and the totals table to doc. Documents with a used-vehicle
    /// record are rejected. Print settings are loaded from storage when not passed in.
    /// </summary>
    public static void DodajStavkeIRazradu(FlowDocument doc, RobniDokument d, PrintStyleSettings? postavkeStampe = null)
    {
        if (d.PolovnoVozilo != null)
            throw new InvalidOperationException("Prošireni PDV ispis se ne koristi za vozila u posebnom postupku.");

        var stampa = postavkeStampe ?? PrintStyleSettings.Load();
        bool maloprodaja = d.TipObj == "M";
        // Retail (TipObj "M") and wholesale each have their own settings. The "katid" marking
        // switches the code column to KatId.
        bool katid = (maloprodaja ? stampa.MpOznaka : stampa.VpOznaka) == "katid";
        // Quantity decimals are clamped to 2–3 and price decimals to 2–6, whatever the stored
        // settings say.
        int kolDec = Math.Clamp(maloprodaja ? stampa.MpKolicinaDecimale : stampa.VpKolicinaDecimale, 2, 3);
        int cijDec = Math.Clamp(maloprodaja ? stampa.MpCijenaDecimale : stampa.VpCijenaDecimale, 2, 6);

        var ustab = new Table {CellSpacing=0,Margin=new Thickness(0,0,0,8)};
        // Eleven widths for eleven headers. Each row adds four text cells plus seven value cells,
        // which must stay in step with this list.
        foreach(var width in new[]{3.0,11,29,4,6,10,5,10,4,9,9}) ustab.Columns.Add(new TableColumn{Width=new GridLength(width,GridUnitType.Star)});
        var ug=new TableRowGroup();
        var uh=new TableRow{Background=Head};
        foreach(var h in new[]{"Rb",
            katid ? "KatID / barkod" : "Šifra / barkod",
            "Naziv robe / usluge",
            "Jed.\nmjere",
            "Količina",
            maloprodaja ? "Jed. cijena\nsa PDV-om" : "Jed. cijena\nbez PDV-a",
            "Rabat\n%",
            "Iznos bez\nPDV-a",
            "PDV\n%",
            "Iznos\nPDV-a",
            "Ukupno" }) { var hc=Cell(h,true,7.2,TextAlignment.Center,Head); hc.Padding=new Thickness(1,3,1,3); uh.Cells.Add(hc); }
        ug.Rows.Add(uh);
        foreach(var s in d.Stavke){ var r=RacunObracun.Red(s,d.Pdv); var nr=new TableRow();
            nr.Cells.Add(Cell(s.Rbr+"",false,8,TextAlignment.Center));
            // KatId is shown as the code only in katid mode and only when it is non-blank;
            // otherwise SifRob is used.
            string displayCode = katid && !string.IsNullOrWhiteSpace(s.KatId) ? s.KatId : s.SifRob + "";
            // In katid mode the name may get " / SifRob" appended per setting. Otherwise any
            // non-blank KatId is appended to the name.
            string displayName = katid
                ? (maloprodaja ? stampa.MpSifraUzNaziv : stampa.VpSifraUzNaziv) ? s.NazivRobe + " / " + s.SifRob : s.NazivRobe
                : s.NazivRobe + (string.IsNullOrWhiteSpace(s.KatId) ? "" : " " + s.KatId);
            nr.Cells.Add(Cell(displayCode + "\n" + s.BarKod,false,7.5));
            nr.Cells.Add(Cell(displayName,false,8));
            { var jc=Cell(s.Jmj,false,8,TextAlignment.Center); jc.Padding=new Thickness(1,3,1,3); nr.Cells.Add(jc); }
            // Retail shows the gross unit price: NetoCijena × (1 + Stopa/100), so a net 10.00 at
            // 17% prints 11.70. Wholesale shows NetoCijena.
            string[] vals={s.Kolicina.ToString("N"+kolDec),(maloprodaja?r.NetoCijena*(1+r.Stopa/100):r.NetoCijena).ToString("N"+cijDec),r.RabatProc.ToString("N2"),r.Osnovica.ToString("N2"),r.Stopa.ToString("N2"),r.Pdv.ToString("N2"),r.Ukupno.ToString("N2")};
            foreach(var v in vals) nr.Cells.Add(Cell(v,false,8,TextAlignment.Right));
            ug.Rows.Add(nr);
        }
        ustab.RowGroups.Add(ug); doc.Blocks.Add(ustab);

        var tr=d.Stavke.Select(x=>RacunObracun.Red(x,d.Pdv)).ToList();
        // The 260 left margin pushes the totals table toward the right side of the page.
        var tt=new Table {CellSpacing=0,Margin=new Thickness(260,8,0,10)};
        tt.Columns.Add(new TableColumn{Width=new GridLength(2,GridUnitType.Star)}); tt.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});
        var tg=new TableRowGroup();
        // Adds one label/amount row with the amount suffixed " KM". The grand total row uses bold
        // text at size 11.
        void rowt(string n,decimal v,bool bold=false){ var r=new TableRow(); r.Cells.Add(Cell(n,bold,9,TextAlignment.Right)); r.Cells.Add(Cell(v.ToString("N2")+" KM",true,(bold?11:9),TextAlignment.Right)); tg.Rows.Add(r); }
        rowt("UKUPNO prije rabata (bez PDV-a)",tr.Sum(x=>x.PrijeRabata));
        rowt("UKUPNO RABAT (bez PDV-a)",tr.Sum(x=>x.RabatKm));
        rowt("Ukupno bez PDV-a",tr.Sum(x=>x.Osnovica));
        // VAT is summed per rate in ascending order, and each rate is labelled with at most two
        // decimals, so 17 shows as "17%".
        foreach(var g in tr.GroupBy(x=>x.Stopa).OrderBy(x=>x.Key)) rowt($"Iznos PDV-a ({g.Key:0.##}%)",g.Sum(x=>x.Pdv));
        rowt("Ukupno sa PDV-om / za plaćanje",tr.Sum(x=>x.Ukupno),true);
        tt.RowGroups.Add(tg); doc.Blocks.Add(tt);
    }

    /// <summary>
    /// Splits the absolute amount into whole KM and hundredths. For example 1234.56 becomes "jedna
    /// hiljada dvjesto trideset četiri i 56/100 KM", and a negative amount gets a "minus " prefix.
    /// </summary>
    private static string IznosSlovima(double iznos)
    {
        // The small epsilon lets a value like 2.9999999 floor to 3 instead of 2.
        long kn = (long)Math.Floor(Math.Abs(iznos) + .000001);
        int fen = (int)Math.Round((Math.Abs(iznos) - kn) * 100, MidpointRounding.AwayFromZero);
        // Rounding can reach 100 hundredths, for example 4.996 gives 4 and 100. The overflow is
        // carried into the whole part, giving 5 and 00.
        if (fen == 100) { kn++; fen = 0; }
        string prefix = iznos < 0 ? "minus " : "";
        return prefix + BrojSlovima(kn) + " i " + fen.ToString("00") + "/100 KM";
    }

    /// <summary>
    /// Splits the number into billions, millions, thousands and a remainder, and words each group.
    /// The noun form follows the last two digits: 11–19 take the plural, ending 1 the singular,
    /// ending 2–4 the paucal, the rest the plural. So 22 000 gives "dvadeset dvije hiljade". Zero
    /// returns "nula".
    /// </summary>
    private static string BrojSlovima(long n)
    {
        if (n == 0) return "nula";
        var parts = new List<string>();
        long bill = n / 1000000000; n %= 1000000000;
        long mil = n / 1000000; n %= 1000000;
        long hil = n / 1000; long ost = n % 1000;
        void add(long value, string one, string few, string many, bool feminine=false)
        {
            if (value == 0) return;
            string words = IspodHiljadu((int)value, feminine);
            string form;
            long m100 = value % 100;
            if (m100 is >= 11 and <= 19) form = many;
            else {
                long m = value % 10;
                form = m==1 ? one : m is >=2 and <=4 ? few : many;
            }
            parts.Add(words + " " + form);
        }
        add(bill,"milijarda","milijarde","milijardi",true);
        add(mil,"milion","miliona","miliona");
        add(hil,"hiljada","hiljade","hiljada",true);
        // The remainder under one thousand is added without a noun and in the masculine form.
        if (ost > 0) parts.Add(IspodHiljadu((int)ost,false));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Words a number below one thousand as hundreds, then tens from 20 up, then 1–19 by direct
    /// lookup. The feminine flag turns 1 and 2 into "jedna" and "dvije". For example 315 gives
    /// "tristo petnaest", and 0 gives an empty string.
    /// </summary>
    private static string IspodHiljadu(int n,bool feminine)
    {
        string[] j={"","jedan","dva","tri","četiri","pet","šest","sedam","osam","devet","deset","jedanaest","dvanaest","trinaest","četrnaest","petnaest","šesnaest","sedamnaest","osamnaest","devetnaest"};
        string[] d={"","","dvadeset","trideset","četrdeset","pedeset","šezdeset","sedamdeset","osamdeset","devedeset"};
        string[] s={"","sto","dvjesto","tristo","četiristo","petsto","šeststo","sedamsto","osamsto","devetsto"};
        var p=new List<string>();
        if(n>=100){p.Add(s[n/100]); n%=100;}
        if(n>=20){p.Add(d[n/10]); n%=10;}
        if(n>0) p.Add(feminine && n==1 ? "jedna" : feminine && n==2 ? "dvije" : j[n]);
        return string.Join(" ",p);
    }
}
