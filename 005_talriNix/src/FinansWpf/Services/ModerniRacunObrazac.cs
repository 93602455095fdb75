/*
 * Builds a printable WPF FlowDocument for one goods document, with Napravi as the only public
 * entry point. Napravi decides whether a buyer is printed, then adds blocks in print order: an
 * optional top memorandum image, a header with company lines and title, and a details table. For
 * type 132 it adds a plain quantity list and stops there. Otherwise it adds a retail or wholesale
 * item table, totals, the amount in words, a VAT breakdown, notes, a signature block and an
 * optional bottom memorandum. The price helpers feed both the item tables and the totals with the
 * same per-line rounding, and IznosSlovima, BrojSlovima and IspodHiljadu turn the final total into
 * words.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf.Services;

public static class ModerniRacunObrazac
{
    /// <summary>
    /// Shared brushes: Line is the bottom border drawn by Cell, Soft is the background of the
    /// detail cells and the VAT header, and Head fills the item header rows and the final total
    /// row.
    /// </summary>
    static readonly Brush Line = new SolidColorBrush(Color.FromRgb(210, 214, 220));
    static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(248, 249, 251));
    static readonly Brush Head = new SolidColorBrush(Color.FromRgb(241, 244, 248));

    /// <summary>
    /// Every table cell built here gets only a thin bottom border. A null text is printed as an
    /// empty run, and a null background becomes transparent.
    /// </summary>
    static TableCell Cell(string text, bool bold = false, double size = 9.0, TextAlignment align = TextAlignment.Left, Brush bg = null)
    {
        var p = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(2), FontSize = size, TextAlignment = align, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        return new TableCell(p) { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 0.6), Padding = new Thickness(4, 3, 4, 3), Background = bg ?? Brushes.Transparent };
    }

    /// <summary>
    /// A borderless, unpadded cell, used for the signature block so it has no lines of its own.
    /// </summary>
    static TableCell Plain(string text, bool bold = false, double size = 9.0, TextAlignment align = TextAlignment.Left)
    {
        var p = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0), FontSize = size, TextAlignment = align, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        return new TableCell(p) { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
    }

    /// <summary>
    /// Heading chosen from the document type code when the caller gives no override. Any code not
    /// listed, for example 101, falls back to "RAČUN".
    /// </summary>
    static string Title(int tipDok) => tipDok switch
    {
        102 => "PREDRAČUN",
        122 => "PONUDA",
        132 => "NARUDŽBA",
        110 => "INTERNI RAČUN",
        111 => "INTERNA FAKTURA",
        _ => "RAČUN"
    };

    /// <summary>
    /// Example: TipObj "M", SifObj 3, TipDok 101, BrDok 45 gives "M3/101-45". The same text appears
    /// in the header and in the details cell.
    /// </summary>
    static string DocNo(RobniDokument d) => $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";

    // Redovna cijena stavke i konačna cijena nakon rabata.
    static double RedovnaCijena(RobnaStavka s) =>
        s.Rabat > .0001 && s.DuzCijena > s.Cijena + 0.0001 ? s.DuzCijena : s.Cijena;

    /// <summary>
    /// Three cases. With no discount the item price is returned as is, even when DuzCijena is
    /// higher. If DuzCijena already discounted equals Cijena within 0.01, Cijena is returned so the
    /// discount is not applied twice: DuzCijena 100, Rabat 10, Cijena 90 gives 90. Otherwise the
    /// regular price is discounted: Cijena 100, DuzCijena 100, Rabat 10 gives 90.
    /// </summary>
    static double FinalnaCijena(RobnaStavka s)
    {
        double redovna = RedovnaCijena(s);
        if (s.Rabat <= .0001) return s.Cijena;
        // Ako je cijena već umanjena za rabat, zadržava se cijena stavke.
        if (s.DuzCijena > s.Cijena + 0.0001 && Math.Abs(s.DuzCijena * (1 - s.Rabat / 100) - s.Cijena) < .01) return s.Cijena;
        // Reached when DuzCijena is not above Cijena, or does not match it after the discount;
        // redovna is then whichever price RedovnaCijena chose.
        return redovna * (1 - s.Rabat / 100);
    }

    /// <summary>
    /// Strips VAT from the gross final price, for example 117 at 17% gives 100. A zero or negative
    /// rate leaves the price unchanged.
    /// </summary>
    static double FinalnaNeto(RobnaStavka s) { double v = FinalnaCijena(s); return s.PdvProc > 0 ? v / (1 + s.PdvProc / 100) : v; }
    /// <summary>
    /// Same VAT stripping, applied to the regular (pre-discount) price. Used for the wholesale
    /// "before discount" figures.
    /// </summary>
    static double RedovnaNeto(RobnaStavka s) { double v = RedovnaCijena(s); return s.PdvProc > 0 ? v / (1 + s.PdvProc / 100) : v; }

    public static FlowDocument Napravi(RobniDokument d, string nazivObjekta, IReadOnlyList<string> firma, Komitent kupac, string naslovOverride = null, string paymentName = null, string fiscalNumber = null, string fiscalStatus = null)
    {
        // When the document has no buyer by the fiscal mapping, any passed buyer is dropped. The
        // buyer column is then omitted, and types 101 and 103 get the retail-receipt subtitle.
        bool talonporeza =
            !talriNix.Shared.Fiscal.FiscalPaymentMapping.HasBuyer(d.TipKom, d.KomitId);
        if (talonporeza)
            kupac = null;

        var doc = Stampanje.NoviDokument(false);
        // Page padding and font are set on the returned document before any block is added.
        doc.PagePadding = new Thickness(38, 30, 38, 34);
        doc.FontFamily = new FontFamily("Segoe UI");
        doc.FontSize = 9.3;

        // Two-column header: company lines on the left (3 parts of the width), title block on the
        // right (2 parts).
        var head = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
        head.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        head.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        var hg = new TableRowGroup();
        var hr = new TableRow();
        var left = new StackPanel();
        // Opcioni štampani memorandum ide iznad zaglavlja. Ako memorandum nije sačuvan ili je
        // pogrešan, račun se i dalje štampa bez njega.
        talriNix.Services.CompanyPrintSettings memSettings = null;
        // A failure while loading the settings is swallowed. memSettings stays null, so neither
        // the top nor the bottom memorandum is printed.
        try { memSettings = new talriNix.Services.CompanyMemorandumService(null).LoadSettings(); } catch { }
        // The image is added to doc.Blocks here, before the header table is added further down, so
        // it prints above everything else. It is used only when the flag is set and the stored
        // bytes are non-empty.
        if (memSettings?.KoristiMemorandum == true && memSettings.Memorandum is { Length: > 0 } memBytes)
        {
            try
            {
                // Available image width is the page width minus the page padding and the
                // memorandum's own left and right margins. Any error while building the image
                // skips only the image.
                var width = talriNix.Services.MemorandumLayout.ContentWidth(doc.PageWidth, doc.PagePadding, memSettings.MemorandumMarginaL, memSettings.MemorandumMarginaR);
                var img = talriNix.Services.MemorandumLayout.CreateImage(memSettings.Memorandum, memSettings.MemorandumNacin, memSettings.MemorandumSirinaPct, memSettings.MemorandumVisina, memSettings.MemorandumZadrziProporcije, width);
                doc.Blocks.Add(new BlockUIContainer(img) { Margin = talriNix.Services.MemorandumLayout.BlockMargin(memSettings.MemorandumMarginaL, memSettings.MemorandumMarginaR, 0, 10) });
            }
            catch { }
        }
        // Blank company lines are skipped. The first printed line is bold, because the panel is
        // still empty when it is added.
        foreach (var x in firma.Where(x => !string.IsNullOrWhiteSpace(x))) left.Children.Add(new TextBlock { Text = x, FontSize = 9.3, FontWeight = left.Children.Count == 0 ? FontWeights.Bold : FontWeights.Normal });
        if (!string.IsNullOrWhiteSpace(nazivObjekta)) left.Children.Add(new TextBlock { Text = "Objekat: " + nazivObjekta, Margin = new Thickness(0, 3, 0, 0), FontSize = 9 });
        hr.Cells.Add(new TableCell(new BlockUIContainer(left)) { BorderThickness = new Thickness(0), Padding = new Thickness(0) });

        var centre = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // A description starting with "STORNO DOKUMENTA " replaces any title the caller passed.
        // This also changes the PONUDA check for the type 102 note further down.
        if ((d.Opis ?? "").StartsWith("STORNO DOKUMENTA ", StringComparison.OrdinalIgnoreCase)) naslovOverride = "STORNO RAČUNA";
        centre.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(naslovOverride) ? Title(d.TipDok) : naslovOverride, FontSize = 25, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right });
        centre.Children.Add(new TextBlock { Text = DocNo(d), FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 0, 0) });
        // Subtitle: buyerless types 101 and 103 print as a retail receipt. Otherwise TipObj "M"
        // means a retail document, and any other value means wholesale.
        centre.Children.Add(new TextBlock { Text = talonporeza && (d.TipDok == 101 || d.TipDok == 103)
            ? "MALOPRODAJNI RAČUN"
            : d.TipObj == "M" ? "MALOPRODAJNI DOKUMENT" : "VELEPRODAJNI DOKUMENT", FontSize = 8.5, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 3, 0, 0), Foreground = Brushes.DimGray });
        centre.Children.Add(new TextBlock { Text = $"Datum: {d.Datum:dd.MM.yyyy}", FontSize = 9.5, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 5, 0, 0) });
        hr.Cells.Add(new TableCell(new BlockUIContainer(centre)) { BorderThickness = new Thickness(0), Padding = new Thickness(0) });
        hg.Rows.Add(hr);
        head.RowGroups.Add(hg);
        doc.Blocks.Add(head);

        var parties = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 13) };
        // The column count must match the cells added below: two cells with a buyer, only the
        // details cell without one.
        if (!talonporeza) parties.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        parties.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var pg = new TableRowGroup();
        var pr = new TableRow();
        // The buyer text is always built but added only when a buyer column exists. A null buyer
        // in that case prints a dash.
        string buyer = kupac == null ? "KUPAC\n—" : $"KUPAC\n{kupac.Naziv}\n{kupac.Adresa}\n{kupac.Posta} {kupac.Mjesto}\nID: {kupac.IdBroj}\nPDV: {kupac.PdvBroj}";
        if (!talonporeza) pr.Cells.Add(Cell(buyer, false, 9.5, TextAlignment.Left, Soft));
        // Details cell: document number, the three dates, invoice reference (dash when blank),
        // payment term, payment method and booking status, each on its own line.
        string op = $"Broj dokumenta: {DocNo(d)}\nDatum dokumenta: {d.Datum:dd.MM.yyyy}\nDatum isporuke: {d.DopDat:dd.MM.yyyy}\nDatum fakture: {d.FakDat:dd.MM.yyyy}\nBroj fakture/poziv: {(string.IsNullOrWhiteSpace(d.BrFak) ? "—" : d.BrFak)}\nRok plaćanja: {d.RokPl} dana";
        op += "\nNačin plaćanja: " + (paymentName ?? "—");
        op += "\nStatus knjiženja: " + (d.Knjizeno ? "KNJIŽEN" : "RADNI — NIJE KNJIŽEN");
        // Only type 101 shows the fiscal number. A passed fiscalNumber wins, then a positive
        // FiskRacun, else a dash. The status line appears only when a status is given.
        if (d.TipDok == 101)
        {
            string fiskBroj = string.IsNullOrWhiteSpace(fiscalNumber) ? (d.FiskRacun > 0 ? d.FiskRacun.ToString() : "—") : fiscalNumber;
            op += "\nBroj fiskalnog računa / storna: " + fiskBroj;
            if (!string.IsNullOrWhiteSpace(fiscalStatus)) op += "\nFiskalni status: " + fiscalStatus;
        }
        pr.Cells.Add(Cell(op, false, 9.5, TextAlignment.Left, Soft));
        pg.Rows.Add(pr);
        parties.RowGroups.Add(pg);
        doc.Blocks.Add(parties);

        // Narudžba se štampa kao jednostavna tabela količina sa linijama za potpis.
        if (d.TipDok == 132)
        {
            // Order layout: five columns with relative widths, and only quantities, no prices.
            var narud = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 12) };
            foreach (double wd in new[] { .5, 1.2, 4, .6, .9 }) narud.Columns.Add(new TableColumn { Width = new GridLength(wd, GridUnitType.Star) });
            var ng = new TableRowGroup();
            narud.RowGroups.Add(ng);
            var hnar = new TableRow();
            foreach (var h in new[] { "Rb", "Šifra / barkod", "Naziv robe", "JM", "Količina" }) hnar.Cells.Add(Cell(h, true));
            ng.Rows.Add(hnar);
            // Row numbers come from this counter, starting at 1, not from the items' own Rbr.
            int nr = 0;
            foreach (var s in d.Stavke)
            {
                var tr = new TableRow();
                tr.Cells.Add(Cell((++nr).ToString())); tr.Cells.Add(Cell($"{s.SifRob}\n{s.BarKod}")); tr.Cells.Add(Cell(s.NazivRobe)); tr.Cells.Add(Cell(s.Jmj)); tr.Cells.Add(Cell(s.Kolicina.ToString("N3"), false, 9, TextAlignment.Right));
                ng.Rows.Add(tr);
            }
            doc.Blocks.Add(narud);
            if (!string.IsNullOrWhiteSpace(d.Napomena)) doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)));
            doc.Blocks.Add(new Paragraph(new Run("Naručio: ____________________                 Potvrdio dobavljač: ____________________")) { Margin = new Thickness(0, 24, 0, 0) });
            // Returning here skips totals, the VAT breakdown, the signature table and the bottom
            // memorandum for orders.
            return doc;
        }

        // Any TipObj other than "M" gets the wholesale (net price) table.
        if (d.TipObj == "M") DodajMpTabelu(doc, d); else DodajVpTabelu(doc, d);

        double prije, poPro, pdv, ukup, rabat;
        if (d.TipObj == "M")
        {
            // Retail works from gross prices. Each line is rounded to cents before summing, and
            // VAT is the gross total minus the net total. Example: quantity 2 at 11.70 with 17%
            // gives ukup 23.40, poPro 20.00 and pdv 3.40.
            prije = d.Stavke.Sum(s => Math.Round(s.Kolicina * RedovnaCijena(s), 2));
            ukup = d.Stavke.Sum(s => Math.Round(s.Kolicina * FinalnaCijena(s), 2));
            poPro = d.Stavke.Sum(s => Math.Round(s.Kolicina * FinalnaNeto(s), 2));
            pdv = Math.Round(ukup - poPro, 2);
            // The discount is never shown below zero, even if the final prices exceed the regular
            // ones.
            rabat = Math.Max(0, Math.Round(prije - ukup, 2));
        }
        else
        {
            // Wholesale works from net prices. VAT is rounded per line and then summed, and the
            // total is net plus VAT. Example: quantity 3 at net 10 with 17% gives poPro 30.00, pdv
            // 5.10 and ukup 35.10.
            prije = d.Stavke.Sum(s => Math.Round(s.Kolicina * RedovnaNeto(s), 2));
            poPro = d.Stavke.Sum(s => Math.Round(s.Kolicina * FinalnaNeto(s), 2));
            pdv = d.Stavke.Sum(s => Math.Round(s.Kolicina * FinalnaNeto(s) * s.PdvProc / 100, 2));
            ukup = Math.Round(poPro + pdv, 2);
            rabat = Math.Max(0, Math.Round(prije - poPro, 2));
        }
        // The large left margin pushes the narrow totals table to the right side of the page.
        var wrap = new Table { CellSpacing = 0, Margin = new Thickness(330, 8, 0, 10) };
        wrap.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        wrap.Columns.Add(new TableColumn { Width = new GridLength(.72, GridUnitType.Star) });
        var tg = new TableRowGroup();
        // Adds a label and amount row to the totals group. The big variant is the highlighted
        // final row with larger fonts.
        void Row(string n, double v, bool big = false)
        {
            var r = new TableRow { Background = big ? Head : Brushes.Transparent };
            r.Cells.Add(Cell(n, big, big ? 11 : 9, TextAlignment.Right));
            r.Cells.Add(Cell(v.ToString("N2") + " KM", true, big ? 13 : 9.5, TextAlignment.Right));
            tg.Rows.Add(r);
        }
        // Discount rows appear when the rounded discount is at least about a cent, or when any
        // item carries a discount even if rounding cancels it out.
        if (rabat > .004 || d.Stavke.Any(s => s.Rabat > .0001))
        {
            Row("Vrijednost prije rabata", prije);
            Row("Ukupan rabat", rabat);
            Row("Osnovica nakon rabata", poPro);
        }
        else Row("Osnovica", poPro);
        Row("PDV", pdv);                    // I kod MP prikazuje se PDV uključen u prodajnu cijenu.
        Row("UKUPNO ZA PLAĆANJE", ukup, true);
        wrap.RowGroups.Add(tg);
        doc.Blocks.Add(wrap);

        // Slovima je tako prikazano samo konačno plaćanje: cijela KM vrijednost + KM/100.
        doc.Blocks.Add(new Paragraph(new Run("Slovima: " + IznosSlovima(ukup))) { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 5, 0, 9), FontSize = 9.5 });
        // The right margin keeps the VAT breakdown narrow on the left side.
        var tax = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 250, 8) };
        tax.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        tax.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        tax.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var tg2 = new TableRowGroup();
        var th = new TableRow();
        foreach (var h in new[] { "PDV stopa", "Osnovica", "PDV" }) th.Cells.Add(Cell(h, true, 8.5, TextAlignment.Center, Soft));
        tg2.Rows.Add(th);
        // One row per VAT rate, in ascending order. Each row is built from the same per-line
        // rounded amounts as the totals above, so the rows add up to those totals.
        foreach (var g in d.Stavke.GroupBy(x => x.PdvProc).OrderBy(x => x.Key))
        {
            double osn;
            double v;
            if (d.TipObj == "M")
            {
                double bruto = g.Sum(x => Math.Round(x.Kolicina * FinalnaCijena(x), 2));
                // The inline net computation is the same one FinalnaNeto performs, applied per
                // line before rounding.
                osn = g.Sum(x => Math.Round(x.Kolicina * (x.PdvProc > 0 ? FinalnaCijena(x) / (1 + x.PdvProc / 100) : FinalnaCijena(x)), 2));
                v = Math.Round(bruto - osn, 2);
            }
            else
            {
                osn = g.Sum(x => Math.Round(x.Kolicina * FinalnaNeto(x), 2));
                v = g.Sum(x => Math.Round(x.Kolicina * FinalnaNeto(x) * x.PdvProc / 100, 2));
            }
            var r = new TableRow();
            // The rate is printed without trailing decimals, for example 17 prints as "17 %" and
            // 8.5 as "8.5 %" (separator per current culture).
            r.Cells.Add(Cell(g.Key.ToString("0.##") + " %", false, 9, TextAlignment.Center));
            r.Cells.Add(Cell(osn.ToString("N2"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(v.ToString("N2"), false, 9, TextAlignment.Right));
            tg2.Rows.Add(r);
        }
        tax.RowGroups.Add(tg2);
        doc.Blocks.Add(new Paragraph(new Run("Specifikacija PDV-a")) { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 3) });
        doc.Blocks.Add(tax);

        // Only type 102 gets the validity note. Its wording switches to "Ponuda" when the title
        // override is PONUDA (case-insensitive).
        if (d.TipDok == 102)
            doc.Blocks.Add(new Paragraph(new Run(string.Equals(naslovOverride, "PONUDA", StringComparison.OrdinalIgnoreCase) ? "Ponuda nije fiskalni račun. Ponuda važi 14 dana od datuma izdavanja." : "Predračun nije fiskalni račun. Ponuda važi 14 dana od datuma izdavanja.")) { FontStyle = FontStyles.Italic, Margin = new Thickness(0, 6, 0, 0) });
        if (!string.IsNullOrWhiteSpace(d.Napomena)) doc.Blocks.Add(new Paragraph(new Run("Napomena: " + d.Napomena)) { Margin = new Thickness(0, 8, 0, 0) });
        // Two borderless cells: the stamp place on the left, the signature line on the right.
        var sign = new Table { Margin = new Thickness(0, 28, 0, 0) };
        sign.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        sign.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var sg = new TableRowGroup();
        var sr = new TableRow();
        sr.Cells.Add(Plain("M.P.", false, 9, TextAlignment.Center));
        sr.Cells.Add(Plain("Odgovorno lice\n\n________________________", false, 9, TextAlignment.Center));
        sg.Rows.Add(sr);
        sign.RowGroups.Add(sg);
        doc.Blocks.Add(sign);

        // Opcioni memorandum ispod standardnog potpisnog bloka računa.
        if (memSettings?.KoristiMemorandumDolje == true && memSettings.MemorandumDolje is { Length: > 0 } memBottomBytes)
        {
            try
            {
                // The bottom image has its own margin, placement and size settings, and a 16-point
                // gap above it. A failure skips only the image.
                var width = talriNix.Services.MemorandumLayout.ContentWidth(doc.PageWidth, doc.PagePadding, memSettings.MemorandumDoljeMarginaL, memSettings.MemorandumDoljeMarginaR);
                var img = talriNix.Services.MemorandumLayout.CreateImage(memSettings.MemorandumDolje, memSettings.MemorandumDoljeNacin, memSettings.MemorandumDoljeSirinaPct, memSettings.MemorandumDoljeVisina, memSettings.MemorandumDoljeZadrziProporcije, width);
                doc.Blocks.Add(new BlockUIContainer(img) { Margin = talriNix.Services.MemorandumLayout.BlockMargin(memSettings.MemorandumDoljeMarginaL, memSettings.MemorandumDoljeMarginaR, 16, 0) });
            }
            catch { }
        }
        return doc;
    }

    /// <summary>
    /// Retail item table: nine columns matching the nine headers. It shows the gross regular price,
    /// the discount, the gross final price and the line amount, rounded the same way as the retail
    /// totals.
    /// </summary>
    static void DodajMpTabelu(FlowDocument doc, RobniDokument d)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        foreach (double wd in new[] { 4.0, 8, 28, 5, 7, 11, 7, 12, 13 }) t.Columns.Add(new TableColumn { Width = new GridLength(wd, GridUnitType.Star) });
        var g = new TableRowGroup();
        var h = new TableRow { Background = Head };
        foreach (var x in new[] { "R.br.", "Šifra", "Naziv artikla", "JM", "Količina", "MPC sa PDV", "Rabat %", "Cijena sa rabatom", "Iznos sa PDV" }) h.Cells.Add(Cell(x, true, 8.1, TextAlignment.Center, Head));
        g.Rows.Add(h);
        foreach (var s in d.Stavke)
        {
            double fin = FinalnaCijena(s);
            var r = new TableRow();
            r.Cells.Add(Cell(s.Rbr.ToString(), false, 9, TextAlignment.Center));
            r.Cells.Add(Cell(s.SifRob.ToString(), false, 9, TextAlignment.Center));
            r.Cells.Add(Cell(s.NazivRobe));
            r.Cells.Add(Cell(s.Jmj, false, 9, TextAlignment.Center));
            r.Cells.Add(Cell(s.Kolicina.ToString("0.###"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(RedovnaCijena(s).ToString("N2"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(s.Rabat.ToString("0.##"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(fin.ToString("N2"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(Math.Round(s.Kolicina * fin, 2).ToString("N2"), true, 9, TextAlignment.Right));
            g.Rows.Add(r);
        }
        t.RowGroups.Add(g);
        doc.Blocks.Add(t);
    }

    /// <summary>
    /// Wholesale item table: ten columns. It shows the net regular and final prices plus the VAT
    /// rate, and the line amount is net, rounded to cents as in the totals.
    /// </summary>
    static void DodajVpTabelu(FlowDocument doc, RobniDokument d)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        foreach (double wd in new[] { 4.0, 8, 25, 5, 7, 10, 7, 11, 6, 12 }) t.Columns.Add(new TableColumn { Width = new GridLength(wd, GridUnitType.Star) });
        var g = new TableRowGroup();
        var h = new TableRow { Background = Head };
        foreach (var x in new[] { "R.br.", "Šifra", "Naziv artikla", "JM", "Količina", "Cijena bez PDV", "Rabat %", "Cijena nakon rabata", "PDV %", "Iznos bez PDV" }) h.Cells.Add(Cell(x, true, 7.8, TextAlignment.Center, Head));
        g.Rows.Add(h);
        foreach (var s in d.Stavke)
        {
            double fin = FinalnaNeto(s);
            double red = RedovnaNeto(s);
            var r = new TableRow();
            r.Cells.Add(Cell(s.Rbr.ToString(), false, 9, TextAlignment.Center));
            r.Cells.Add(Cell(s.SifRob.ToString(), false, 9, TextAlignment.Center));
            r.Cells.Add(Cell(s.NazivRobe));
            r.Cells.Add(Cell(s.Jmj, false, 9, TextAlignment.Center));
            r.Cells.Add(Cell(s.Kolicina.ToString("0.###"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(red.ToString("N2"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(s.Rabat.ToString("0.##"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(fin.ToString("N2"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(s.PdvProc.ToString("0.##"), false, 9, TextAlignment.Right));
            r.Cells.Add(Cell(Math.Round(s.Kolicina * fin, 2).ToString("N2"), true, 9, TextAlignment.Right));
            g.Rows.Add(r);
        }
        t.RowGroups.Add(g);
        doc.Blocks.Add(t);
    }

    /// <summary>
    /// Splits the absolute amount into whole KM and hundredths. Example: 123.45 gives "sto dvadeset
    /// tri i 45/100 KM". The small epsilon makes a value stored just under a whole number count as
    /// that number.
    /// </summary>
    static string IznosSlovima(double iznos)
    {
        long cijeli = (long)Math.Floor(Math.Abs(iznos) + 1e-6);
        int feninga = (int)Math.Round((Math.Abs(iznos) - cijeli) * 100, MidpointRounding.AwayFromZero);
        // Rounding can reach 100 hundredths, for example 12.996 gives 12 and 100. That is carried
        // into 13 and 00.
        if (feninga == 100) { cijeli++; feninga = 0; }
        string znak = iznos < 0 ? "minus " : "";
        return $"{znak}{BrojSlovima(cijeli)} i {feninga:00}/100 KM";
    }

    /// <summary>
    /// Splits the number into billions, millions, thousands and the rest, and words each group.
    /// Example: 2021001 gives "dva miliona dvadeset jedna hiljada jedan".
    /// </summary>
    static string BrojSlovima(long n)
    {
        if (n == 0) return "nula";
        var parts = new List<string>();
        // Adds one group with the correct noun form: endings 11 to 19 take the "many" form, an
        // ending 1 takes the singular, 2 to 4 take the "few" form, and anything else takes "many".
        // So 21 hiljada, 22 hiljade, 25 hiljada. Zero groups are skipped.
        void Dodaj(long value, string one, string few, string many, bool feminine = false)
        {
            if (value == 0) return;
            string broj = IspodHiljadu((int)value, feminine);
            long zadnjeDvije = value % 100;
            long zadnja = value % 10;
            string rijec = zadnjeDvije >= 11 && zadnjeDvije <= 19 ? many
                : zadnja == 1 ? one
                : zadnja >= 2 && zadnja <= 4 ? few
                : many;
            parts.Add(broj + " " + rijec);
        }
        long milijarde = n / 1000000000L;
        n %= 1000000000L;
        long milioni = n / 1000000L;
        n %= 1000000L;
        long hiljade = n / 1000L;
        long ostatak = n % 1000L;
        Dodaj(milijarde, "milijarda", "milijarde", "milijardi", true);
        Dodaj(milioni, "milion", "miliona", "miliona", false);
        Dodaj(hiljade, "hiljada", "hiljade", "hiljada", true);
        // The last three digits have no noun and use masculine forms, so 1 prints "jedan" and 2
        // prints "dva".
        if (ostatak > 0) parts.Add(IspodHiljadu((int)ostatak, false));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Words a number below one thousand: hundreds, then tens from twenty up, then units or a teen
    /// from the first array. Example: 345 gives "tristo četrdeset pet". In the feminine form, 1
    /// becomes "jedna" and 2 becomes "dvije", as needed before "hiljada" and "milijarda".
    /// </summary>
    static string IspodHiljadu(int n, bool feminine)
    {
        string[] jedinice = { "", "jedan", "dva", "tri", "četiri", "pet", "šest", "sedam", "osam", "devet", "deset", "jedanaest", "dvanaest", "trinaest", "četrnaest", "petnaest", "šesnaest", "sedamnaest", "osamnaest", "devetnaest" };
        string[] desetice = { "", "", "dvadeset", "trideset", "četrdeset", "pedeset", "šezdeset", "sedamdeset", "osamdeset", "devedeset" };
        string[] stotine = { "", "sto", "dvjesto", "tristo", "četiristo", "petsto", "šeststo", "sedamsto", "osamsto", "devetsto" };
        var rijeci = new List<string>();
        if (n >= 100) { rijeci.Add(stotine[n / 100]); n %= 100; }
        if (n >= 20) { rijeci.Add(desetice[n / 10]); n %= 10; }
        if (n > 0)
        {
            if (feminine && n == 1) rijeci.Add("jedna");
            else if (feminine && n == 2) rijeci.Add("dvije");
            else rijeci.Add(jedinice[n]);
        }
        return string.Join(" ", rijeci);
    }
}
