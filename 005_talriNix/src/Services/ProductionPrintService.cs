/*
 * Builds printable WPF FlowDocuments for production and warehouse paperwork (work orders, material
 * issues, invoices, material and finished-goods transfers, recipes) and shows them in a modal
 * PrintPreviewWindow owned by the calling window. Each public method starts a fresh page-sized
 * document from Doc and appends blocks strictly in reading order: Header, an InfoBox, one or more
 * AddSection tables, a summary InfoBox, then Footer. Header and Footer reload memorandum settings
 * from CompanyMemorandumService on every call and swallow any failure, so a broken image only
 * drops the letterhead. CreateOrderMaterials and BuildGpTransfer return the document without
 * showing it.
 */
using talriNix.Models;
using talriNix.Views;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;

namespace talriNix.Services;

public static class ProductionPrintService
{
    /// <summary>
    /// Shared palette for every document this class builds: Navy for titles and table headers, Blue
    /// for subtitles and section captions, Border for cell rules, Soft for info-box fill, Muted for
    /// signature labels.
    /// </summary>
    private static readonly Brush Navy = new SolidColorBrush(Color.FromRgb(30, 58, 95));
    private static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(37, 99, 235));
    private static readonly Brush Border = new SolidColorBrush(Color.FromRgb(216, 225, 237));
    private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(243, 246, 251));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(100, 116, 139));

    /// <summary>
    /// Sizes are WPF device-independent units. ColumnWidth equals the page width minus both
    /// horizontal paddings (794 − 38 − 38 = 718), so content flows in a single column instead of
    /// being split.
    /// </summary>
    private static FlowDocument Doc() => new()
    {
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 10,
        PageWidth = 794,
        PageHeight = 1123,
        PagePadding = new Thickness(38, 34, 38, 34),
        ColumnGap = 0,
        ColumnWidth = 794 - 76
    };

    /// <summary>
    /// Wraps one Run in a zero-margin paragraph; an omitted weight falls back to Normal and an
    /// omitted colour to black.
    /// </summary>
    private static Paragraph P(string t, double size = 10, FontWeight? w = null,
        Brush? color = null, TextAlignment align = TextAlignment.Left) => new(new Run(t)
        {
            FontSize = size,
            FontWeight = w ?? FontWeights.Normal,
            Foreground = color ?? Brushes.Black
        })
    { Margin = new Thickness(0), TextAlignment = align };

    /// <summary>
    /// Header cells render bold white text on Navy; body cells are transparent. Both kinds get only
    /// a bottom border, giving horizontal row rules with no vertical lines.
    /// </summary>
    private static TableCell Cell(string t, bool head = false, TextAlignment align = TextAlignment.Left)
    {
        return new TableCell(P(t, head ? 9 : 9, head ? FontWeights.Bold : FontWeights.Normal,
            head ? Brushes.White : Brushes.Black, align))
        {
            Padding = new Thickness(7, 5, 7, 5),
            Background = head ? Navy : Brushes.Transparent,
            BorderBrush = Border,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
    }

    /// <summary>
    /// Only the invoice passes allowMemorandum = true, so it is the only document that can get a
    /// top letterhead image instead of the firm-name header.
    /// </summary>
    private static void Header(FlowDocument d, string title, string sub, bool allowMemorandum = false)
    {
        if (allowMemorandum)
        {
            try
            {
                var settings = new CompanyMemorandumService().LoadSettings();
                // The image is used only when the feature is switched on and the stored bytes are
                // non-empty; otherwise control drops through to the standard header below.
                if (settings.KoristiMemorandum && settings.Memorandum is { Length: > 0 })
                {
                    // The usable width is derived from the page width, page padding and the
                    // configured left and right memorandum margins, and the image is sized against
                    // that width.
                    var width = MemorandumLayout.ContentWidth(d.PageWidth, d.PagePadding,
                        settings.MemorandumMarginaL, settings.MemorandumMarginaR);
                    var image = MemorandumLayout.CreateImage(settings.Memorandum, settings.MemorandumNacin,
                        settings.MemorandumSirinaPct, settings.MemorandumVisina,
                        settings.MemorandumZadrziProporcije, width);
                    d.Blocks.Add(new BlockUIContainer(image)
                    {
                        Margin = MemorandumLayout.BlockMargin(settings.MemorandumMarginaL,
                            settings.MemorandumMarginaR, 0, 8)
                    });
                    var heading = new Paragraph
                    {
                        Margin = new Thickness(0, 0, 0, 10),
                        TextAlignment = TextAlignment.Center
                    };
                    heading.Inlines.Add(new Run(title)
                    {
                        FontSize = 19,
                        FontWeight = FontWeights.Bold,
                        Foreground = Navy
                    });
                    heading.Inlines.Add(new LineBreak());
                    heading.Inlines.Add(new Run(sub) { FontSize = 10, Foreground = Blue });
                    d.Blocks.Add(heading);
                    // Returning here skips the firm-name table, because the letterhead image
                    // replaces it; the title and subtitle are still printed, centred under the
                    // image.
                    return;
                }
            }
            catch
            {
                // If memorandum configuration is unavailable, fall back to the
                // standard programme header without interrupting printing.
            }
        }

        // Standard header: two equal star columns, firm name on the left and the title block on
        // the right.
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 10) };
        t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var rg = new TableRowGroup();
        t.RowGroups.Add(rg);
        var r = new TableRow();
        // Name fallback order is Firma1, then Opis, then the literal "Firma" when there is no
        // session firm or both fields are null.
        var firmaNaziv = AppSession.Firma?.Firma1 ?? AppSession.Firma?.Opis ?? "Firma";
        r.Cells.Add(new TableCell(P(firmaNaziv, 15, FontWeights.Bold, Navy))
        { Padding = new Thickness(0, 0, 10, 0) });
        var hd = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment.Center };
        hd.Inlines.Add(new Run(title) { FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Navy });
        hd.Inlines.Add(new LineBreak());
        hd.Inlines.Add(new Run(sub) { FontSize = 10, Foreground = Blue });
        r.Cells.Add(new TableCell(hd));
        rg.Rows.Add(r);
        d.Blocks.Add(t);
        // An empty paragraph whose only visible part is its 2-unit navy bottom border draws a rule
        // under the header.
        d.Blocks.Add(new Paragraph { Margin = new Thickness(0, 0, 0, 12), BorderBrush = Navy, BorderThickness = new Thickness(0, 0, 0, 2) });
    }

    /// <summary>
    /// Column count comes from widths, which are star weights, so only their ratios matter. Each
    /// row is padded with "" when it has fewer values than headers, and values beyond
    /// headers.Length are ignored.
    /// </summary>
    private static void AddSection(FlowDocument d, string title, IEnumerable<string[]> rows, string[] headers, double[] widths)
    {
        d.Blocks.Add(P(title, 11, FontWeights.Bold, Blue));
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 5, 0, 12) };
        foreach (double w in widths) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        var rg = new TableRowGroup(); t.RowGroups.Add(rg);
        var hr = new TableRow(); foreach (var h in headers) hr.Cells.Add(Cell(h, true));
        rg.Rows.Add(hr);
        foreach (var sr in rows)
        {
            var tr = new TableRow();
            for (int i = 0; i < headers.Length; i++)
                tr.Cells.Add(Cell(i < sr.Length ? sr[i] : "", false, i >= headers.Length - 2 ? TextAlignment.Right : TextAlignment.Left));
            rg.Rows.Add(tr);
        }
        d.Blocks.Add(t);
    }

    /// <summary>
    /// A one-cell, full-width table serves as a shaded box for summary or metadata text; "\n" in
    /// the text is how callers split it into lines.
    /// </summary>
    private static void InfoBox(FlowDocument d, string text)
    {
        var t = new Table { Margin = new Thickness(0, 0, 0, 12) };
        t.Columns.Add(new TableColumn());
        var rg = new TableRowGroup(); t.RowGroups.Add(rg);
        var r = new TableRow();
        r.Cells.Add(new TableCell(P(text, 10, FontWeights.SemiBold, Navy))
        { Background = Soft, BorderBrush = Border, BorderThickness = new Thickness(1), Padding = new Thickness(10) });
        rg.Rows.Add(r);
        d.Blocks.Add(t);
    }

    /// <summary>
    /// Three equal columns each hold an underscore line with a caption below it, forming the
    /// signature area. It is appended after all content, so it follows the last table rather than
    /// being pinned to the page bottom.
    /// </summary>
    private static void Footer(FlowDocument d, string left, string mid, string right)
    {
        var t = new Table { Margin = new Thickness(0, 28, 0, 0) };
        for (int i = 0; i < 3; i++) t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var rg = new TableRowGroup(); t.RowGroups.Add(rg);
        var r = new TableRow();
        foreach (var s in new[] { left, mid, right })
            r.Cells.Add(new TableCell(P("________________________\n" + s, 9, FontWeights.SemiBold, Muted, TextAlignment.Center)) { Padding = new Thickness(8) });
        rg.Rows.Add(r);
        d.Blocks.Add(t);

        // Optional bottom memorandum, added only when it is enabled in the settings.
        try
        {
            // The bottom memorandum uses its own set of settings, separate from the top one, and
            // is added under the signatures of every document type, including once per recipe in
            // ShowRecipes.
            var settings = new CompanyMemorandumService().LoadSettings();
            if (settings.KoristiMemorandumDolje && settings.MemorandumDolje is { Length: > 0 })
            {
                var width = MemorandumLayout.ContentWidth(d.PageWidth, d.PagePadding,
                    settings.MemorandumDoljeMarginaL, settings.MemorandumDoljeMarginaR);
                var image = MemorandumLayout.CreateImage(settings.MemorandumDolje, settings.MemorandumDoljeNacin,
                    settings.MemorandumDoljeSirinaPct, settings.MemorandumDoljeVisina,
                    settings.MemorandumDoljeZadrziProporcije, width);
                d.Blocks.Add(new BlockUIContainer(image)
                {
                    Margin = MemorandumLayout.BlockMargin(settings.MemorandumDoljeMarginaL,
                        settings.MemorandumDoljeMarginaR, 16, 0)
                });
            }
        }
        catch
        {
            // Printing must continue even if this optional image cannot be decoded.
        }
    }

    /// <summary>
    /// A null production unit leaves the MAT and GP storage fields empty in the info line instead
    /// of failing, because of the ?. accesses.
    /// </summary>
    public static void ShowOrder(Window owner, ProductionOrder n, ProductionUnit? u)
    {
        var d = Doc();
        Header(d, "RADNI NALOG", $"P-{n.BrNalog} • {n.Datum:dd.MM.yyyy.}");
        InfoBox(d, $"Proizvodnja: {n.JedinicaNaziv}    •    Status: {n.Status}    •    MAT: {u?.TipMagMaterijal}/{u?.MagIdMaterijal}    •    GP: {u?.TipObjGp}/{u?.SifObjGp}");
        // Planned and actual quantities are shown to 3 decimals and the planned value to 2; the
        // last two columns (Stvarno, Planski iznos) are the right-aligned ones.
        AddSection(d, "GOTOVI PROIZVODI", n.Proizvodi.Select(x => new[] { x.SifRobGp.ToString(), x.NazivGp, x.Jmj, x.KolicinaPlanska.ToString("N3"), x.KolicinaStvarna.ToString("N3"), x.PlanskaVrijednost.ToString("N2") }), ["Šifra", "Naziv GP", "JMJ", "Plan", "Stvarno", "Planski iznos"], [.7, 2.7, .55, .7, .7, .9]);
        AddSection(d, "UTROŠENI MATERIJAL", n.Materijal.Select(x => new[] { x.MatId.ToString(), x.Naziv, x.Jmj, x.KolicinaPlanska.ToString("N3"), x.KolicinaStvarna.ToString("N3"), x.Cijena.ToString("N4"), x.Iznos.ToString("N2") }), ["Šifra", "Materijal", "JMJ", "Plan", "Stvarno", "NC", "Iznos"], [.65, 2.35, .5, .65, .65, .75, .8]);
        InfoBox(d, $"Planski trošak: {n.PlanskiTrosak:N2} KM    •    Stvarni trošak: {n.StvarniTrosak:N2} KM    •    Odstupanje: {n.Odstupanje:N2} KM\nNapomena: {n.Napomena}");
        Footer(d, "Izdao materijal", "Voditelj proizvodnje", "Primio gotove proizvode");
        new PrintPreviewWindow(d, $"Radni nalog P-{n.BrNalog}") { Owner = owner }.ShowDialog();
    }

    public static FlowDocument CreateOrderMaterials(ProductionOrder n, ProductionUnit? u)
    {
        var d = Doc();
        // The order counts as posted only when both the flag is set and a material document number
        // exists. Otherwise the printout is a request for issue, marked as not posted in the
        // subtitle.
        var posted = n.Knjizeno && n.BrDokMat.HasValue;
        Header(d, posted ? "IZDATNICA MATERIJALA" : "ZAHTJEV ZA IZDAVANJE MATERIJALA",
            $"RN P-{n.BrNalog} • {n.Datum:dd.MM.yyyy.}" + (posted ? $" • MAT dokument {n.BrDokMat}" : " • RADNI ISPIS — NIJE KNJIŽENO"));
        InfoBox(d, $"Proizvodnja: {n.JedinicaNaziv}    •    Skladište materijala: {u?.TipMagMaterijal}/{u?.MagIdMaterijal}    •    Status RN: {n.Status}\nVeza: radni nalog P-{n.BrNalog}");
        // Posted printouts use actual quantities and unposted ones use planned quantities. Line
        // values are recomputed here as quantity × price instead of being read from the line.
        AddSection(d, posted ? "IZDATI MATERIJAL" : "PLANIRANO IZDAVANJE MATERIJALA",
            n.Materijal.Select(x => new[] {
                x.Rbr.ToString(), x.MatId.ToString(), x.Naziv, x.Jmj,
                (posted ? x.KolicinaStvarna : x.KolicinaPlanska).ToString("N3"), x.Cijena.ToString("N4"),
                Math.Round((posted ? x.KolicinaStvarna : x.KolicinaPlanska) * x.Cijena, 2).ToString("N2")
            }), ["Rbr", "Šifra", "Materijal", "JMJ", "Količina", "NC", "Vrijednost"], [.4, .65, 2.5, .5, .8, .8, .9]);
        // The total sums the already rounded line values, so it always matches the printed column.
        // Math.Round defaults to banker's rounding: 0.125 becomes 0.12 and 0.135 becomes 0.14.
        InfoBox(d, $"Ukupna vrijednost materijala: {n.Materijal.Sum(x => Math.Round((posted ? x.KolicinaStvarna : x.KolicinaPlanska) * x.Cijena, 2)):N2} KM\nNapomena: {n.Napomena}");
        Footer(d, "Sastavio", "Izdao materijal", "Primio materijal");
        return d;
    }

    /// <summary>
    /// Builds through CreateOrderMaterials, so the preview and any caller that uses the returned
    /// document get identical content.
    /// </summary>
    public static void ShowOrderMaterials(Window owner, ProductionOrder n, ProductionUnit? u)
        => new PrintPreviewWindow(CreateOrderMaterials(n, u), $"Materijal uz RN P-{n.BrNalog}") { Owner = owner }.ShowDialog();

    public static void ShowInvoice(Window owner, GpInvoice f)
    {
        var d = Doc();
        // Any source other than "MAT" is labelled as finished goods.
        var source = f.VrstaIzvora == "MAT" ? "MATERIJALA" : "GOTOVIH PROIZVODA";
        // A note starting with "STORNO" in any letter case switches the title to a cancellation
        // invoice. Only here does Header receive true, which enables the top memorandum.
        Header(d, f.Napomena.StartsWith("STORNO", StringComparison.OrdinalIgnoreCase) ? "STORNO FAKTURE" : "FAKTURA", $"broj {f.BrDok}/{f.Datum:yyyy} • {f.Datum:dd.MM.yyyy.}", true);

        var company = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };
        company.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        company.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var companyGroup = new TableRowGroup(); company.RowGroups.Add(companyGroup);
        var companyRow = new TableRow();
        // The issuer name falls back to the session firm when the invoice carries a blank name.
        var leftInfo = $"IZDAVALAC\n{(string.IsNullOrWhiteSpace(f.FirmaNaziv) ? AppSession.Firma?.Firma1 : f.FirmaNaziv)}\n{f.FirmaAdresa} {f.FirmaMjesto}\nJIB/PDV: {f.FirmaIdBroj}";
        var rightInfo = $"KUPAC\n{f.KupacSifra} - {f.KupacNaziv}\n{f.KupacAdresa}\nJIB/ID: {f.KupacJib}";
        companyRow.Cells.Add(new TableCell(P(leftInfo, 10, FontWeights.SemiBold, Navy)) { Background = Soft, BorderBrush = Border, BorderThickness = new Thickness(1), Padding = new Thickness(10) });
        companyRow.Cells.Add(new TableCell(P(rightInfo, 10, FontWeights.SemiBold, Navy)) { Background = Soft, BorderBrush = Border, BorderThickness = new Thickness(1), Padding = new Thickness(10) });
        companyGroup.Rows.Add(companyRow); d.Blocks.Add(company);

        // The due date is the invoice date plus RokPlacanja days, for example 10.03. + 15 = 25.03.
        // The fiscal number and fiscal timestamp segments are appended only when present.
        InfoBox(d, $"Izvor {source}: {f.TipObjGp}/{f.SifObjGp} - {f.NazivSkladista}    •    Način plaćanja: {f.NacinPlacanja}    •    Rok plaćanja: {f.RokPlacanja} dana    •    Dospijeće: {f.Datum.AddDays(f.RokPlacanja):dd.MM.yyyy.}" + (string.IsNullOrWhiteSpace(f.FiskalniBroj) ? "" : $"    •    BF: {f.FiskalniBroj}") + (f.FiskalniDatum is { } fd ? $"    •    Fiskalizirano: {fd:dd.MM.yyyy. HH:mm}" : ""));

        // Row numbers come from the item's position (index + 1), not from stored data. Amounts
        // come from the items as stored and are not recomputed.
        AddSection(d, "STAVKE RAČUNA", f.Stavke.Select((x, i) => new[] {
            (i+1).ToString(), x.SifRob.ToString(), x.Naziv, x.Jmj, x.Kolicina.ToString("N3"),
            x.Cijena.ToString("N2"), x.PdvStopa.ToString("N2")+"%", x.Pdv.ToString("N2"), x.Ukupno.ToString("N2")
        }), ["Rbr", "Šifra", "Naziv", "JMJ", "Kol.", "Cijena bez PDV", "PDV %", "PDV", "Ukupno"], [.35, .55, 2.0, .4, .55, .85, .5, .65, .75]);

        InfoBox(d, $"Osnovica: {f.Osnovica:N2} KM    •    PDV: {f.Pdv:N2} KM    •    UKUPNO ZA PLATITI: {f.Ukupno:N2} KM\nNapomena: {f.Napomena}");
        Footer(d, "Sastavio / fakturisao", "M.P.", "Odgovorno lice / direktor");
        new PrintPreviewWindow(d, $"Faktura {f.BrDok}/{f.Datum:yyyy}") { Owner = owner }.ShowDialog();
    }

    public static void ShowTransfer(Window owner, MaterialTransferArchiveRow h, IReadOnlyList<MaterialDocumentLine> lines)
    {
        var d = Doc();
        Header(d, h.Napomena.StartsWith("STORNO", StringComparison.OrdinalIgnoreCase) ? "STORNO PRENOSA MATERIJALA" : "PRENOS MATERIJALA", $"broj {h.BrDok} • {h.Datum:dd.MM.yyyy.}");
        // The GK order number prints as "-" when it is null.
        InfoBox(d, $"Iz: {h.IzSkladista}    →    U: {h.USkladiste}    •    GK nalog: {(h.BrNalGk?.ToString() ?? "-")}\nNapomena: {h.Napomena}");
        AddSection(d, "STAVKE PRENOSA", lines.Select(x => new[] {
            x.Rbr.ToString(), x.MatId.ToString(), x.Naziv, x.Jmj, x.Kolicina.ToString("N3"), x.Cijena.ToString("N4"), x.Vrijednost.ToString("N2")
        }), ["Rbr", "Šifra", "Materijal", "JMJ", "Količina", "NC", "Vrijednost"], [.4, .65, 2.5, .55, .8, .85, .9]);
        // The total comes from the header's stored value, not from summing the lines as
        // ShowMaterialDocument does.
        InfoBox(d, $"UKUPNA VRIJEDNOST PRENOSA: {h.Vrijednost:N2} KM");
        Footer(d, "Izdao", "Prevoz / prenos", "Primio");
        new PrintPreviewWindow(d, $"Prenos materijala {h.BrDok}") { Owner = owner }.ShowDialog();
    }

    public static void ShowMaterialDocument(Window owner, MaterialDocumentRow h, IReadOnlyList<MaterialDocumentLine> lines)
    {
        var d = Doc();
        // The document-type name is uppercased with the invariant culture and used as the title,
        // so one method serves every material document type.
        Header(d, h.TipNaziv.ToUpperInvariant(), $"broj {h.BrDok} • {h.Datum:dd.MM.yyyy.}");
        InfoBox(d, $"Skladište: {h.TipMag}/{h.MagId}    •    Komitent/odredište: {h.TipKom}/{h.KomitId} {h.Komitent}    •    GK nalog: {h.BrNalDok?.ToString() ?? "-"}\nOpis: {h.Opis}    •    Poziv: {h.PozivNaBroj}");
        AddSection(d, "STAVKE DOKUMENTA", lines.Select(x => new[] { x.Rbr.ToString(), x.MatId.ToString(), x.Naziv, x.Jmj, x.Kolicina.ToString("N3"), x.Cijena.ToString("N4"), x.Vrijednost.ToString("N2") }), ["Rbr", "Šifra", "Materijal", "JMJ", "Količina", "Cijena", "Vrijednost"], [.4, .65, 2.5, .55, .8, .85, .9]);
        // This total is summed from the printed lines, and the posting status is spelled out next
        // to it.
        InfoBox(d, $"UKUPNA VRIJEDNOST: {lines.Sum(x => x.Vrijednost):N2} KM    •    Status: {(h.Knjizeno ? "KNJIŽENO" : "NIJE KNJIŽENO")}");
        Footer(d, "Sastavio", "Izdao / predao", "Primio");
        new PrintPreviewWindow(d, $"{h.TipNaziv} {h.BrDok}") { Owner = owner }.ShowDialog();
    }

    /// <summary>
    /// Shows the document produced by BuildGpTransfer, which callers can also use on its own
    /// without opening a window.
    /// </summary>
    public static void ShowGpTransfer(Window owner, GpDocumentArchiveRow h, IReadOnlyList<GpTransferLine> lines, string source)
        => new PrintPreviewWindow(BuildGpTransfer(h, lines, source), $"Prenos GP {h.BrDok}") { Owner = owner }.ShowDialog();

    public static FlowDocument BuildGpTransfer(GpDocumentArchiveRow h, IReadOnlyList<GpTransferLine> lines, string source)
    {
        // An explicit Ulaz value wins. Only when it is null does the direction fall back to TipDok
        // being 2, 5 or 7. The pattern binds tighter than ??, so this reads Ulaz ?? (TipDok is 2
        // or 5 or 7).
        bool inflow = h.Ulaz ?? h.TipDok is 2 or 5 or 7;
        var title = inflow ? "PRIJEM GOTOVIH PROIZVODA" : "PRENOS GOTOVIH PROIZVODA";
        if (h.Napomena.StartsWith("STORNO", StringComparison.OrdinalIgnoreCase)) title = "STORNO — " + title;
        var d = Doc();
        Header(d, title, $"broj {h.BrDok} • {h.Datum:dd.MM.yyyy.}");
        // For an inflow the goods come from the document's Destination into source; for an outflow
        // the two are swapped.
        var from = inflow ? h.Destination : source;
        var to = inflow ? source : h.Destination;
        InfoBox(d, $"Iz: {from}    →    U: {to}    •    GK nalog: {(h.BrNalGk?.ToString() ?? "-")}\nNapomena: {h.Napomena}");
        AddSection(d, "STAVKE PRENOSA", lines.Select(x => new[] { x.Rbr.ToString(), x.SifRob.ToString(), x.Naziv, x.Jmj, x.Kolicina.ToString("N3"), x.Nc.ToString("N4"), x.Vrijednost.ToString("N2") }), ["Rbr", "Šifra", "Gotovi proizvod", "JMJ", "Količina", "NC", "Vrijednost"], [.4, .65, 2.5, .55, .8, .85, .9]);
        // The total wording follows the direction (PRIJEMA for receipt, PRENOSA for transfer) and
        // is summed from the lines.
        InfoBox(d, $"UKUPNA VRIJEDNOST {(inflow ? "PRIJEMA" : "PRENOSA")}: {lines.Sum(x => x.Vrijednost):N2} KM");
        Footer(d, "Izdao", "Prevoz / prenos", "Primio");
        return d;
    }

    public static void ShowRecipes(Window owner, IEnumerable<ProductionRecipe> recipes,
        string description = "Sastavnice / recepture")
    {
        // Recipes are sorted by finished-good code. An empty input returns before a document or
        // window is created, so nothing is shown.
        var list = recipes.OrderBy(x => x.SifRobGp).ToList();
        if (list.Count == 0) return;
        // Each recipe after the first starts on a new page, using a dedicated
        // empty paragraph that carries the page break.
        var d = Doc();
        bool first = true;
        foreach (var r in list)
        {
            // The first recipe skips the break so the document does not start with a blank page.
            if (!first)
                d.Blocks.Add(new Paragraph { BreakPageBefore = true, Margin = new Thickness(0) });
            first = false;
            Header(d, "SASTAVNICA / RECEPTURA", $"GP {r.SifRobGp} • {r.NazivGp}");
            InfoBox(d, $"Gotov proizvod: {r.SifRobGp} - {r.NazivGp}    •    JMJ: {r.Jmj}    •    Količina recepture: {r.Kolicina:N3}\nOpis: {r.Opis}");
            AddSection(d, "MATERIJAL / SIROVINE", r.Stavke.Select(x => new[] {
                x.Rbr.ToString(), x.MatId.ToString(), x.Naziv, x.Jmj, x.Normativ.ToString("N4"),
                x.Kalo.ToString("N2"), x.Cijena.ToString("N4"), x.PlanskiIznos.ToString("N2") }),
                ["Rbr", "Šifra", "Materijal", "JMJ", "Normativ", "Kalo %", "NC", "Iznos"], [.35, .55, 2.2, .45, .65, .55, .65, .7]);
            // The cost table appears only for recipes that have costs, but the summary below
            // always shows the cost total, which is 0.00 when there are none.
            if (r.Troskovi.Count > 0) AddSection(d, "DODATNI TROŠKOVI",
                r.Troskovi.Select(x => new[] { x.Naziv, x.Iznos.ToString("N2") }),
                ["Vrsta troška", "Iznos KM"], [3, 1]);
            // The grand total adds planned material value and extra costs. For example, 120.50 +
            // 30.00 gives UKUPNO 150.50 KM.
            var m = r.Stavke.Sum(x => x.PlanskiIznos); var t = r.Troskovi.Sum(x => x.Iznos);
            InfoBox(d, $"Planski materijal: {m:N2} KM    •    Dodatni troškovi: {t:N2} KM    •    UKUPNO: {m+t:N2} KM");
            Footer(d, "Sastavio", "Tehnolog / voditelj", "Odobrio");
        }
        // All recipes share one document and one preview window, titled by the description
        // argument.
        new PrintPreviewWindow(d, description) { Owner = owner }.ShowDialog();
    }
}
