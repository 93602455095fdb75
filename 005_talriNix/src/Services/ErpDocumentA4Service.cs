/*
 * Builds printable A4 WPF FlowDocuments for financial and cash-desk documents from a header, its
 * lines and partner data, with a separate layout for compensation documents. Build is the entry
 * point. It validates the partner selection and loads company details from the database and the
 * memorandum settings, plus the current user's registry when the session connection is used. Type
 * 112 then goes to BuildCompensation. Every other type gets, in order, a header, document info,
 * partner card, line table, totals, balance, notes and footer. The helpers only append blocks to
 * one shared FlowDocument, so the call order is the page order. Amounts print as bs-BA numbers
 * and, in the totals, in words.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Invoices;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace talriNix.Services;

public static class ErpDocumentA4Service
{
    /// <summary>
    /// Lays out a type 112 document with its own sections. The header always uses the non-cash
    /// style, followed by the partner card, the reference date, and the claim and obligation
    /// figures taken from keyed entries in the header note. Then come a legal paragraph chosen by
    /// the form, the settlement table, optional proof and note body, and two signature cells.
    /// Unlike Build, it adds no document info block, totals box, balance or standard footer.
    /// </summary>
    private static FlowDocument BuildCompensation(CompanyInfo company, FinancialDocumentHeader h, List<FinancialDocumentLine> lines, string partner)
    {
        var doc = NewDocument();
        AddHeader(doc, company, CompensationRules.Title(h), h.Number, h.Date, false);
        AddPartnerCard(doc, h, partner, false);
        doc.Blocks.Add(LabelValue("Datum izjave / sporazuma", h.ReferenceDate.ToString("dd.MM.yyyy.")));
        if (!string.IsNullOrWhiteSpace(h.Reference)) doc.Blocks.Add(LabelValue("Veza / oznaka specifikacije", h.Reference!));
        // Both figures are read from the note text by key through CompensationRules.Read. They are
        // printed as returned, not computed from the lines.
        doc.Blocks.Add(LabelValue("Naša potraživanja prema drugoj strani", CompensationRules.Read(h.Note, "Potraživanja")));
        doc.Blocks.Add(LabelValue("Naše obaveze prema drugoj strani", CompensationRules.Read(h.Note, "Obaveze")));

        var form = CompensationRules.Form(h);
        // Only the exact form values Izjava and Sporazum get their own legal text. Any other value
        // falls to the proposal wording, which states that the document itself does not carry out
        // the compensation.
        var legal = form switch
        {
            "Izjava" => "Na osnovu članova 336. i 337. Zakona o obligacionim odnosima izjavljujemo da vršimo prebijanje navedenih uzajamnih dospjelih novčanih potraživanja i obaveza, do iznosa iskazanog u ovoj izjavi. Izjava se dostavlja drugoj strani, a dokaz dostave čuva se uz dokument.",
            "Sporazum" => "Strane se saglašavaju da se navedena međusobna novčana potraživanja i obaveze namire kompenzacijom u iskazanom iznosu. Osnov za provedbu je sporazum potpisan od ovlaštenih predstavnika obje strane.",
            _ => "Predlažemo namirenje navedenih međusobnih novčanih potraživanja i obaveza kompenzacijom. Ovaj prijedlog sam po sebi ne potvrđuje da je kompenzacija provedena i ne predstavlja osnov za automatsko zatvaranje obaveza."
        };
        doc.Blocks.Add(new Paragraph(new Run(legal)) { Margin = new Thickness(0, 12, 0, 10), FontSize = 10 });

        var accountingTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 10) };
        // Star widths 0.5 : 4.5 : 1.4 split the page column, so the description takes about 70
        // percent of the width (4.5 / 6.4).
        foreach (var w in new[] { 0.5, 4.5, 1.4 }) accountingTable.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        var ag = new TableRowGroup(); accountingTable.RowGroups.Add(ag);
        ag.Rows.Add(HeaderRow(new[] { "R.br", "RAČUNI / OSNOV NAMIRENJA", "IZNOS NAMIRENJA (KM)" }));
        // Line amounts print as stored, with no storno sign flip, unlike the lines in AddLines.
        foreach (var l in lines) ag.Rows.Add(DataRow(new[] { l.Rbr.ToString(), l.Opis, Money(l.Iznos) }));
        // The total comes from CompensationRules.Total and is cast to double for Money. It is not
        // summed here. The muted flag prints the row in the grey brush.
        ag.Rows.Add(DataRow(new[] { "", "UKUPNO ZA KOMPENZACIJU", Money((double)CompensationRules.Total(lines)) }, true));
        doc.Blocks.Add(accountingTable);
        doc.Blocks.Add(new Paragraph(new Run("Namiruju se samo iskazani iznosi po označenim računima. Eventualni nenamireni ostatak ostaje otvoren. Kompenzacija je način namirenja; ne mijenja cijene, poreznu osnovicu ni PDV po originalnim računima.")) { FontSize = 9 });
        // Proof and the note body are added only when their text is non-empty. The body comes from
        // CompensationRules.Body, not from the raw note that AddNotes would print.
        var proof = CompensationRules.Read(h.Note, "Dokaz"); if (proof.Length > 0) doc.Blocks.Add(LabelValue("Dokaz dostave / potpisanog sporazuma", proof));
        var body = CompensationRules.Body(h.Note); if (body.Length > 0) doc.Blocks.Add(LabelValue("Napomena", body));

        var sign = new Table { CellSpacing = 0, Margin = new Thickness(0, 28, 0, 0) };
        sign.Columns.Add(new TableColumn()); sign.Columns.Add(new TableColumn());
        var sg = new TableRowGroup(); sign.RowGroups.Add(sg);
        var row = new TableRow();
        row.Cells.Add(Signature("Za izdavaoca — ovlašteno lice", company.OdgovornoLice));
        // For a declaration, the second signature only confirms receipt, which the small print
        // added just below spells out. Other forms ask the other side's authorised person to sign.
        row.Cells.Add(Signature(form == "Izjava" ? "Druga strana — prijem izjave / potpis" : "Za drugu stranu — ovlašteno lice / potpis", partner));
        sg.Rows.Add(row);
        doc.Blocks.Add(sign);
        if (form == "Izjava") doc.Blocks.Add(new Paragraph(new Run("Potpis primaoca potvrđuje prijem; saglasnost druge strane nije uslov zakonskog prebijanja kada su ispunjeni zakonski uslovi.")) { FontSize = 8, Foreground = Muted });
        return doc;
    }

    /// <summary>
    /// Shared palette used by every block. The same brush instances are reused by all documents
    /// built by this class.
    /// </summary>
    private static readonly Brush Navy = new SolidColorBrush(Color.FromRgb(30, 58, 95));
    private static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(37, 99, 235));
    private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(243, 246, 251));
    private static readonly Brush SoftBlue = new SolidColorBrush(Color.FromRgb(239, 246, 255));
    private static readonly Brush Border = new SolidColorBrush(Color.FromRgb(216, 225, 237));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(100, 116, 139));

    /// <summary>
    /// Freezing makes the shared brushes read-only, which WPF requires before a Freezable can be
    /// used from a thread other than its creator, and it also spares change tracking. CanFreeze is
    /// checked first because Freeze throws on a brush that cannot be frozen.
    /// </summary>
    static ErpDocumentA4Service()
    {
        foreach (var brush in new[] { Navy, Blue, Soft, SoftBlue, Border, Muted })
            if (brush.CanFreeze) brush.Freeze();
    }

    /// <summary>
    /// connectionString switches company data from the session database to the given one.
    /// partnerDetails, when passed, spares the registry lookup in AddPartnerCard. balance is
    /// printed only when it belongs to the header's partner.
    /// </summary>
    public static FlowDocument Build(string title, FinancialDocumentHeader h, IEnumerable<FinancialDocumentLine> sourceLines,
        string partner, string objectName, string payment, CustomerBalance? balance = null,
        FinancialPartnerDetails? partnerDetails = null, string? connectionString = null)
    {
        // Validation comes before any loading or layout, so if it throws, no document is started.
        FinancialPartnerService.ValidateSelection(h);
        // ToList copies only the references. The PdvIncluded flag that AddLines and AddTotals set
        // is therefore written onto the caller's line objects, and the list can be enumerated
        // several times.
        var lines = sourceLines.ToList();
        var company = LoadCompanyInfo(connectionString);
        // Compensation documents return here with their own layout and never reach the cash and
        // VAT logic below.
        if (h.TypeId == 112) return BuildCompensation(company, h, lines, partner);
        // Object type B marks a cash-desk document. This flag chooses the cash column set, the
        // smaller title, the cash partner labels and the cash signature labels.
        bool cash = h.ObjectType == "B";
        var doc = NewDocument();
        AddHeader(doc, company, DocumentTitle(title, h), h.Number, h.Date, cash);
        AddDocumentInfo(doc, h, payment, objectName);
        AddPartnerCard(doc, h, partner, cash, partnerDetails);
        AddLines(doc, h, lines, cash);
        // Raw sum of Iznos without any sign. AddTotals flips it for storno types 3, 22 and 72, so
        // lines of 100 and 50 on type 3 give 150 here and -150,00 KM on the page.
        var total = lines.Sum(x => x.Iznos);
        AddTotals(doc, h, lines, total, cash);
        // The balance is passed on only when both its Id and Type match the header partner;
        // otherwise null is passed, so a balance belonging to another partner is never printed.
        CustomerBalances.AddToDocument(doc, balance?.Id == h.PartnerId && balance.Type == h.PartnerType ? balance : null);
        AddNotes(doc, h);
        // Credit notes (type 102) get explanatory text. With Pdv set, a VAT correction note is
        // added. Without Pdv, the non-payer note appears only when the VAT-payer lookup returns
        // false.
        if (h.TypeId == 102)
        {
            doc.Blocks.Add(new Paragraph(new Run("Odobrenjem se umanjuje dug kupca po navedenom originalnom računu. Iznosi predstavljaju vrijednost umanjenja.")) { FontSize = 9 });
            if (h.Pdv) doc.Blocks.Add(new Paragraph(new Run("PDV 17% — korekcija prema originalnom računu. Kupac koji je koristio odbitak dostavlja pisanu potvrdu o ispravci ulaznog PDV-a. Dokaz se čuva uz dokument.")) { FontSize = 9 });
            else if (Task.Run(() => new FinancialDocumentService(null, null).ReadCompanyVatPayerAsync()).GetAwaiter().GetResult() == false)
                doc.Blocks.Add(new Paragraph(new Run("Izdavalac nije registrovan kao obveznik PDV-a.")) { FontSize = 9 });
        }
        // The footer is the last block, so signatures and the bottom memorandum follow the notes.
        AddFooter(doc, company, cash);
        return doc;
    }

    /// <summary>
    /// 794 × 1123 device-independent units is A4 (210 × 297 mm) at 96 units per inch. ColumnWidth
    /// 718 equals 794 − 38 − 38, so content flows in a single column across the padded width.
    /// </summary>
    private static FlowDocument NewDocument() => new()
    {
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 10,
        PageWidth = 794,
        PageHeight = 1123,
        PagePadding = new Thickness(38, 34, 38, 34),
        ColumnGap = 0,
        ColumnWidth = 718
    };

    /// <summary>
    /// Prefers the stored memorandum image with a compact right-aligned title under it. If
    /// memorandum use is off, no image is stored, or building the image throws, it falls back to a
    /// two-column text header followed by a navy rule.
    /// </summary>
    private static void AddHeader(FlowDocument doc, CompanyInfo f, string title, int number, DateTime date, bool cash)
    {
        if (f.KoristiMemorandum && f.Memorandum != null && f.Memorandum.Length > 0)
        {
            try
            {
                // The image width is derived from the page width, the padding and the memorandum's
                // own left and right margins, so the image fits in what remains between them.
                var availableWidth = MemorandumLayout.ContentWidth(doc.PageWidth, doc.PagePadding, f.MemorandumMarginaL, f.MemorandumMarginaR);
                var image = MemorandumLayout.CreateImage(
                    f.Memorandum,
                    f.MemorandumNacin,
                    f.MemorandumSirinaPct,
                    f.MemorandumVisina,
                    f.MemorandumZadrziProporcije,
                    availableWidth);
                doc.Blocks.Add(new BlockUIContainer(image)
                {
                    Margin = MemorandumLayout.BlockMargin(f.MemorandumMarginaL, f.MemorandumMarginaR, 0, 8)
                });
                // The memorandum branch prints no company text lines, only the title, the number
                // with the year, and the date.
                var title2 = new Paragraph { Margin = new Thickness(0, 0, 0, 10), TextAlignment = TextAlignment.Right };
                title2.Inlines.Add(new Run(title.ToUpperInvariant()) { FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Navy });
                title2.Inlines.Add(new LineBreak());
                // The year after the number comes from the document date, so number 17 prints as
                // 17 followed by a slash and that date's four-digit year.
                title2.Inlines.Add(new Run($"broj {number}/{date:yyyy}  •  {date:dd.MM.yyyy.}") { FontSize = 10, Foreground = Blue });
                doc.Blocks.Add(title2);
                // Returning here skips both the text header and the rule under it.
                return;
            }
            catch { }
        }

        // The left column (1.25 star) holds the company details and the right column (1.0 star)
        // holds the title block.
        var outer = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };
        outer.Columns.Add(new TableColumn { Width = new GridLength(1.25, GridUnitType.Star) });
        outer.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        var outerGroup = new TableRowGroup();
        outer.RowGroups.Add(outerGroup);
        var row = new TableRow();

        var company = new Paragraph { Margin = new Thickness(0), LineHeight = 16 };
        // Name fallback order: configured name, then the session firm's Firma1, then its Opis,
        // then the literal Firma.
        company.Inlines.Add(new Run(string.IsNullOrWhiteSpace(f.Naziv) ? AppSession.Firma?.Firma1 ?? AppSession.Firma?.Opis ?? "Firma" : f.Naziv) { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Navy });
        // AddLine skips blank text. That is why the ternaries below return an empty string instead
        // of a bare label when a field is missing.
        AddLine(company, JoinIfPresent(" · ", f.Adresa, f.Mjesto), 9, Muted);
        AddLine(company, string.IsNullOrWhiteSpace(f.Jib) ? "" : "JIB: " + f.Jib, 9, Muted);
        AddLine(company, string.IsNullOrWhiteSpace(f.Pdv) ? "" : "PDV broj: " + f.Pdv, 9, Muted);
        AddLine(company, string.IsNullOrWhiteSpace(f.Telefon) ? "" : "Tel: " + f.Telefon, 9, Muted);
        // The bank name is appended in parentheses only together with an account; a bank without
        // an account prints nothing.
        AddLine(company, string.IsNullOrWhiteSpace(f.Ziro) ? "" : "Žiro račun: " + f.Ziro + (string.IsNullOrWhiteSpace(f.Banka) ? "" : "  (" + f.Banka + ")"), 9, Muted);
        row.Cells.Add(new TableCell(company) { BorderThickness = new Thickness(0), Padding = new Thickness(0, 0, 16, 0) });

        var info = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment.Right };
        // Cash documents use an 18-point title and others use 20, which leaves room for longer
        // cash titles beside the company block.
        info.Inlines.Add(new Run(title.ToUpperInvariant()) { FontSize = cash ? 18 : 20, FontWeight = FontWeights.Bold, Foreground = Navy });
        info.Inlines.Add(new LineBreak());
        info.Inlines.Add(new Run($"broj {number}/{date:yyyy}") { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Blue });
        info.Inlines.Add(new LineBreak());
        info.Inlines.Add(new Run(date.ToString("dd.MM.yyyy.")) { FontSize = 9, Foreground = Muted });
        row.Cells.Add(new TableCell(info) { BorderThickness = new Thickness(0), Padding = new Thickness(12, 0, 0, 0) });

        outerGroup.Rows.Add(row);
        doc.Blocks.Add(outer);

        // An empty paragraph whose only visible part is a 2-unit bottom border draws the navy rule
        // under the header.
        doc.Blocks.Add(new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 12),
            BorderBrush = Navy,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0)
        });
    }

    /// <summary>
    /// Two equal columns of label and value pairs. The left column holds the date, reference and
    /// description, and the right column holds payment, cash desk, journal and fiscal data. Each
    /// entry appears only when its value is present.
    /// </summary>
    private static void AddDocumentInfo(FlowDocument doc, FinancialDocumentHeader h, string payment, string objectName)
    {
        var outer = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };
        outer.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        outer.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        outer.RowGroups.Add(group);
        var row = new TableRow();

        var left = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(0, 0, 10, 0) };
        left.Blocks.Add(LabelValue("Datum dokumenta", h.Date.ToString("dd.MM.yyyy.")));
        // For credit notes the reference is labelled as the original invoice. The date suffix
        // after od is added only when ReferenceDate is not the default DateTime.
        if (!string.IsNullOrWhiteSpace(h.Reference)) left.Blocks.Add(LabelValue(h.TypeId == 102 ? "Originalni račun" : "Poziv na broj", h.Reference! + (h.ReferenceDate == default ? "" : " od " + h.ReferenceDate.ToString("dd.MM.yyyy."))));
        if (!string.IsNullOrWhiteSpace(h.Description)) left.Blocks.Add(LabelValue(h.TypeId == 102 ? "Razlog odobrenja" : "Opis", h.Description!));

        var right = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(10, 0, 0, 0) };
        if (!string.IsNullOrWhiteSpace(payment)) right.Blocks.Add(LabelValue("Način plaćanja", payment));
        // The Blagajna: prefix is removed before trimming so it is not repeated after the label,
        // e.g. "Blagajna: Glavna" prints as "Glavna".
        if (!string.IsNullOrWhiteSpace(objectName)) right.Blocks.Add(LabelValue("Blagajna / objekat", objectName.Replace("Blagajna:", "").Trim()));
        // The journal number shows only for posted documents with a positive number. The property
        // pattern also excludes null before .Value is read.
        if (h.Posted && h.JournalNumber is > 0) right.Blocks.Add(LabelValue("GK nalog", h.JournalNumber.Value.ToString()));
        // The fiscal number is the only value printed bold in navy, through the boldValue flag.
        if (!string.IsNullOrWhiteSpace(h.FiscalNumber)) right.Blocks.Add(LabelValue("BF", h.FiscalNumber!, true));
        if (!string.IsNullOrWhiteSpace(h.OriginalFiscalNumber)) right.Blocks.Add(LabelValue("BF originala", h.OriginalFiscalNumber!));
        if (h.FiscalDate.HasValue) right.Blocks.Add(LabelValue("Fiskalizirano", h.FiscalDate.Value.ToString("dd.MM.yyyy. HH:mm")));

        row.Cells.Add(left);
        row.Cells.Add(right);
        group.Rows.Add(row);
        doc.Blocks.Add(outer);
    }

    /// <summary>
    /// For outgoing, credit-note and compensation documents that have a partner id, the name and
    /// address come from the partner registry or the passed details instead of the caller's string.
    /// A missing registry entry throws, which stops printing with a message asking the user to
    /// select the partner again. Other documents print the given name as it is.
    /// </summary>
    private static void AddPartnerCard(FlowDocument doc, FinancialDocumentHeader h, string partner, bool cash, FinancialPartnerDetails? details = null)
    {
        bool useRegistry = h.PartnerId > 0 &&
            (h.TypeId == 102 || h.TypeId == 112 || FinancialPartnerService.IsOutgoing(h));
        if (useRegistry)
        {
            // Details supplied by the caller win; Load is called only when none were passed.
            details ??= FinancialPartnerService.Load(h.PartnerType, h.PartnerId);
            if (details == null)
                throw new InvalidOperationException(
                    $"Komitent {h.PartnerType}/{h.PartnerId} nije pronađen. Ponovo odaberite komitenta prije štampe.");
            partner = details.Name;
        }
        // Compensation has its own label. Cash type 1 gets the payer label and other cash types
        // get the recipient label. Non-cash documents use the supplier label for partner type D
        // and the customer label otherwise.
        string title = h.TypeId == 112 ? "DRUGA STRANA / KOMITENT" :
            (cash ? (h.TypeId == 1 ? "UPLATILAC / KOMITENT" : "PRIMALAC / KOMITENT") : (h.PartnerType == "D" ? "DOBAVLJAČ" : "KUPAC / KOMITENT"));
        var p = new Paragraph { Margin = new Thickness(0), LineHeight = 16 };
        p.Inlines.Add(new Run(title) { FontSize = 8, FontWeight = FontWeights.Bold, Foreground = Muted });
        p.Inlines.Add(new LineBreak());
        // An empty partner name prints as an em dash so the card never shows a blank name line.
        p.Inlines.Add(new Run(string.IsNullOrWhiteSpace(partner) ? "—" : partner) { FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Navy });
        if (h.PartnerId > 0)
        {
            p.Inlines.Add(new LineBreak());
            // Type and id are joined with no separator, so partner type D with id 42 prints as
            // D42.
            p.Inlines.Add(new Run($"Šifra: {h.PartnerType}{h.PartnerId}") { FontSize = 9, Foreground = Muted });
        }

        if (useRegistry && details != null)
        {
            AddLine(p, details.Name2, 9, Muted);
            AddLine(p, details.AddressLine, 9, Muted);
            if (details.Jib.Length > 0) AddLine(p, "JIB / ID: " + details.Jib, 9, Muted);
            // A VAT number of "0" is treated the same as no VAT number.
            if (details.VatNumber.Length > 0 && details.VatNumber != "0")
                AddLine(p, "PDV broj: " + details.VatNumber, 9, Muted);
        }

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        var row = new TableRow();
        // A one-cell table gives the card its shaded background and border, which a bare paragraph
        // in the flow would not size to the column the same way.
        row.Cells.Add(new TableCell(p) { Background = Soft, BorderBrush = Border, BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8) });
        group.Rows.Add(row);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// VAT columns apply only to non-cash documents with the Pdv flag and one of the listed types.
    /// The is-pattern takes the whole or-list, so the type test is a single condition joined by
    /// &amp;&amp;.
    /// </summary>
    private static bool IsVatFinancialDocument(FinancialDocumentHeader h)
        => h.ObjectType != "B" && h.Pdv && h.TypeId is 3 or 21 or 22 or 41 or 49 or 71 or 72 or 102 or 104;

    private static void AddLines(FlowDocument doc, FinancialDocumentHeader h, List<FinancialDocumentLine> lines, bool cash)
    {
        // Storno types 3, 22 and 72 print every line amount negated. The same type set drives the
        // sign flip in AddTotals, so the two lists must change together.
        double Signed(double value) => h.TypeId is 3 or 22 or 72 ? -value : value;
        bool vat = IsVatFinancialDocument(h);
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 10) };
        // Column sets are 3 for cash, 6 for VAT and 4 otherwise. The header arrays and empty-row
        // arrays below must have the same count as the columns chosen here.
        if (cash)
        {
            foreach (var w in new[] { 0.55, 4.8, 1.45 }) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        }
        else if (vat)
        {
            foreach (var w in new[] { 0.45, 2.85, 0.9, 1.05, 0.95, 1.15 }) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        }
        else
        {
            foreach (var w in new[] { 0.55, 4.0, 1.25, 1.45 }) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        }
        var group = new TableRowGroup(); t.RowGroups.Add(group);
        if (cash) group.Rows.Add(HeaderRow(new[] { "R.br", "OPIS", "IZNOS (KM)" }));
        else if (vat) group.Rows.Add(HeaderRow(new[] { "R.br", "OPIS STAVKE", "KONTO", "OSNOVICA", "PDV", "UKUPNO SA PDV" }));
        else group.Rows.Add(HeaderRow(new[] { "R.br", "OPIS STAVKE", "KONTO", "IZNOS (KM)" }));
        // An empty document still prints one muted Nema stavki row with zeros, written literally
        // in the 0,00 form that Money produces for bs-BA.
        if (lines.Count == 0)
        {
            if (cash) group.Rows.Add(DataRow(new[] { "", "Nema stavki", "0,00" }, true));
            else if (vat) group.Rows.Add(DataRow(new[] { "", "Nema stavki", "", "0,00", "0,00", "0,00" }, true));
            else group.Rows.Add(DataRow(new[] { "", "Nema stavki", "", "0,00" }, true));
        }
        else foreach (var l in lines)
        {
            // The header's Pdv flag is copied onto each line before its BaseAmount and FullVat are
            // read for the VAT row. The assignment changes the caller's line objects.
            l.PdvIncluded = h.Pdv;
            if (cash) group.Rows.Add(DataRow(new[] { l.Rbr.ToString(), l.Opis, Money(Signed(l.Iznos)) }));
            else if (vat) group.Rows.Add(DataRow(new[] { l.Rbr.ToString(), l.Opis, l.Konto, Money(Signed(l.BaseAmount)), Money(Signed(l.FullVat)), Money(Signed(l.Iznos)) }));
            else group.Rows.Add(DataRow(new[] { l.Rbr.ToString(), l.Opis, l.Konto, Money(Signed(l.Iznos)) }));
        }
        doc.Blocks.Add(t);
    }

    /// <summary>
    /// Builds a two-cell strip: the amount in words on the left and a boxed total on the right. VAT
    /// documents and credit notes also get a base, VAT and gross breakdown. Storno types have the
    /// total negated and a red STORNO DOKUMENT line added under the box.
    /// </summary>
    private static void AddTotals(FlowDocument doc, FinancialDocumentHeader h, List<FinancialDocumentLine> lines, double total, bool cash)
    {
        bool vat = IsVatFinancialDocument(h);
        bool creditReduction = h.TypeId is 3 or 22 or 72;
        if (creditReduction) total = -total;
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 8) };
        t.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(0.85, GridUnitType.Star) });
        var g = new TableRowGroup(); t.RowGroups.Add(g);
        var row = new TableRow();

        var note = new Paragraph { Margin = new Thickness(0), Foreground = Muted, FontSize = 9 };
        note.Inlines.Add(new Run(cash ? "Iznos naloga slovima:" : "Napomena o iznosu:") { FontWeight = FontWeights.SemiBold });
        note.Inlines.Add(new LineBreak());
        // Words are built from the absolute value and prefixed with minus for negatives, so -150
        // prints as "minus sto pedeset konvertibilnih maraka i 00/100".
        note.Inlines.Add(new Run((total < 0 ? "minus " : "") + IznosSlovima(Math.Abs((decimal)total))));
        row.Cells.Add(new TableCell(note) { BorderThickness = new Thickness(0), Padding = new Thickness(0, 5, 14, 0) });

        var totalCell = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment.Right };
        // Credit notes take this branch even when IsVatFinancialDocument is false, e.g. type 102
        // without Pdv. Setting PdvIncluded again keeps the sums below from depending on AddLines
        // having run first.
        if (vat || h.TypeId == 102)
        {
            foreach (var line in lines) line.PdvIncluded = h.Pdv;
            // Base and VAT sums get the same storno sign as the total, so all three rows share one
            // sign.
            double baseAmount = lines.Sum(x => x.BaseAmount) * (creditReduction ? -1 : 1);
            double pdv = lines.Sum(x => x.FullVat) * (creditReduction ? -1 : 1);
            totalCell.Inlines.Add(new Run(h.TypeId == 102 ? "IZNOS BEZ PDV-a" : "OSNOVICA") { FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Muted });
            totalCell.Inlines.Add(new Run("   " + Money(baseAmount) + " KM") { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Navy });
            totalCell.Inlines.Add(new LineBreak());
            totalCell.Inlines.Add(new Run("PDV") { FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Muted });
            totalCell.Inlines.Add(new Run("   " + Money(pdv) + " KM") { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Navy });
            totalCell.Inlines.Add(new LineBreak());
            totalCell.Inlines.Add(new Run(h.TypeId == 102 ? "UKUPNO ODOBRENJE SA PDV-OM" : "UKUPNO SA PDV-OM") { FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Muted });
            totalCell.Inlines.Add(new LineBreak());
            totalCell.Inlines.Add(new Run(Money(total) + " KM") { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Navy });
        }
        else
        {
            totalCell.Inlines.Add(new Run(cash ? "IZNOS NALOGA" : (h.TypeId == 102 ? "UKUPNO ODOBRENJE" : "UKUPNO")) { FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Muted });
            totalCell.Inlines.Add(new LineBreak());
            totalCell.Inlines.Add(new Run(Money(total) + " KM") { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Navy });
        }
        row.Cells.Add(new TableCell(totalCell) { Background = SoftBlue, BorderBrush = Navy, BorderThickness = new Thickness(1.2), Padding = new Thickness(12, 7, 12, 7) });
        g.Rows.Add(row);
        doc.Blocks.Add(t);
        // The same storno type set as Signed in AddLines and creditReduction above.
        if (h.TypeId is 3 or 22 or 72)
        {
            doc.Blocks.Add(new Paragraph(new Run("STORNO DOKUMENT"))
            {
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.DarkRed,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 2, 0, 4)
            });
        }
    }

    /// <summary>
    /// Prints the whole header note as it is in a shaded box, and prints nothing when the note is
    /// blank.
    /// </summary>
    private static void AddNotes(FlowDocument doc, FinancialDocumentHeader h)
    {
        if (string.IsNullOrWhiteSpace(h.Note)) return;
        var p = new Paragraph
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(10),
            Background = Soft,
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            FontSize = 9
        };
        // The newline inside the Run separates the heading from the note text without a second
        // paragraph.
        p.Inlines.Add(new Run("NAPOMENA\n") { FontWeight = FontWeights.Bold, Foreground = Navy });
        p.Inlines.Add(new Run(h.Note));
        doc.Blocks.Add(p);
    }

    /// <summary>
    /// Three signature cells split 1 : 0.35 : 1, with the narrow middle one for the stamp. Labels
    /// depend on the cash flag, and only the right cell carries the responsible person's name. The
    /// optional bottom memorandum follows, and any failure building it is swallowed, so the
    /// document is returned without it.
    /// </summary>
    private static void AddFooter(FlowDocument doc, CompanyInfo f, bool cash)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 38, 0, 0) };
        t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(0.35, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup(); t.RowGroups.Add(group);
        var row = new TableRow();
        row.Cells.Add(Signature(cash ? "Blagajnik" : "Sastavio / fakturisao", ""));
        row.Cells.Add(Signature("M.P.", ""));
        row.Cells.Add(Signature(cash ? "Primio / isplatio" : "Odgovorno lice / direktor", f.OdgovornoLice));
        group.Rows.Add(row);
        doc.Blocks.Add(t);

        if (f.KoristiMemorandumDolje && f.MemorandumDolje != null && f.MemorandumDolje.Length > 0)
        {
            try
            {
                var availableWidth = MemorandumLayout.ContentWidth(doc.PageWidth, doc.PagePadding, f.MemorandumDoljeMarginaL, f.MemorandumDoljeMarginaR);
                var image = MemorandumLayout.CreateImage(
                    f.MemorandumDolje,
                    f.MemorandumDoljeNacin,
                    f.MemorandumDoljeSirinaPct,
                    f.MemorandumDoljeVisina,
                    f.MemorandumDoljeZadrziProporcije,
                    availableWidth);
                doc.Blocks.Add(new BlockUIContainer(image)
                {
                    Margin = MemorandumLayout.BlockMargin(f.MemorandumDoljeMarginaL, f.MemorandumDoljeMarginaR, 16, 0)
                });
            }
            catch { }
        }
    }

    private static TableCell Signature(string label, string name)
    {
        // Each signature is a grey underscore line with the label under it and, when given, a name
        // under that.
        var p = new Paragraph { Margin = new Thickness(5), TextAlignment = TextAlignment.Center, FontSize = 8.5 };
        p.Inlines.Add(new Run("____________________________") { Foreground = Muted });
        p.Inlines.Add(new LineBreak());
        p.Inlines.Add(new Run(label) { FontWeight = FontWeights.SemiBold });
        // A blank name adds no extra line, so unnamed cells stay two lines high.
        if (!string.IsNullOrWhiteSpace(name)) { p.Inlines.Add(new LineBreak()); p.Inlines.Add(new Run(name)); }
        return new TableCell(p) { BorderThickness = new Thickness(0), Padding = new Thickness(6) };
    }

    /// <summary>
    /// A null value prints as an empty string. boldValue switches the value from black semibold to
    /// bold navy.
    /// </summary>
    private static Paragraph LabelValue(string label, string value, bool boldValue = false)
    {
        var p = new Paragraph { Margin = new Thickness(0, 1, 0, 2), FontSize = 9.5 };
        p.Inlines.Add(new Run(label + ": ") { Foreground = Muted });
        p.Inlines.Add(new Run(value ?? "") { FontWeight = boldValue ? FontWeights.Bold : FontWeights.SemiBold, Foreground = boldValue ? Navy : Brushes.Black });
        return p;
    }

    /// <summary>
    /// Header cells are white on navy. The first column is centred, the last is right-aligned for
    /// amounts, and the rest are left-aligned.
    /// </summary>
    private static TableRow HeaderRow(string[] values)
    {
        var row = new TableRow { Background = Navy };
        for (int i = 0; i < values.Length; i++)
            row.Cells.Add(Cell(values[i], true, i == values.Length - 1 ? TextAlignment.Right : i == 0 ? TextAlignment.Center : TextAlignment.Left, Brushes.White, Navy));
        return row;
    }

    /// <summary>
    /// Uses the same alignment rule as HeaderRow. muted switches the text to the grey brush for
    /// placeholder and total rows.
    /// </summary>
    private static TableRow DataRow(string[] values, bool muted = false)
    {
        var row = new TableRow();
        for (int i = 0; i < values.Length; i++)
            row.Cells.Add(Cell(values[i], false, i == values.Length - 1 ? TextAlignment.Right : i == 0 ? TextAlignment.Center : TextAlignment.Left, muted ? Muted : Brushes.Black, null));
        return row;
    }

    /// <summary>
    /// Null text becomes an empty Run. A null background falls back to Transparent so data rows
    /// show no fill.
    /// </summary>
    private static TableCell Cell(string text, bool bold, TextAlignment align, Brush? foreground, Brush? background)
    {
        var p = new Paragraph(new Run(text ?? ""))
        {
            Margin = new Thickness(1),
            FontSize = 9,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = align,
            Foreground = foreground
        };
        return new TableCell(p)
        {
            BorderBrush = Border,
            BorderThickness = new Thickness(0.55),
            Padding = new Thickness(5, 4, 5, 4),
            Background = background ?? Brushes.Transparent
        };
    }

    /// <summary>
    /// Known type ids get a fixed title regardless of the caller's title. Types 1 and 51 get one
    /// only when the object type is B, so a non-cash 1 or 51 keeps the fallback.
    /// </summary>
    private static string DocumentTitle(string fallback, FinancialDocumentHeader h) => h.TypeId switch
    {
        104 => "Izlazni račun / faktura",
        3 => "Storno izlaznog računa",
        71 => "Avansni račun kupcu",
        72 => "Storno avansnog računa kupcu",
        21 => "Avansni račun dobavljača",
        22 => "Storno avansa dobavljača",
        41 => "Ulazni račun",
        49 => "Zavisni trošak",
        102 => "Knjižna obavijest — odobrenje",
        112 => "Kompenzacija",
        1 when h.ObjectType == "B" => "Naplatni nalog",
        51 when h.ObjectType == "B" => "Isplatni nalog",
        _ => fallback
    };

    /// <summary>
    /// The defaults apply when the database, the memorandum settings or the registry cannot be
    /// read: top memorandum on, height 220, mode 1, 95 percent width, proportions kept. The bottom
    /// memorandum is off by default.
    /// </summary>
    private sealed class CompanyInfo
    {
        public string Naziv { get; set; } = "";
        public string Adresa { get; set; } = "";
        public string Mjesto { get; set; } = "";
        public string Jib { get; set; } = "";
        public string Pdv { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Ziro { get; set; } = "";
        public string Banka { get; set; } = "";
        public string OdgovornoLice { get; set; } = "";
        public byte[]? Memorandum { get; set; }
        public bool KoristiMemorandum { get; set; } = true;
        public int MemorandumVisina { get; set; } = 220;
        public int MemorandumNacin { get; set; } = 1;
        public int MemorandumSirinaPct { get; set; } = 95;
        public bool MemorandumZadrziProporcije { get; set; } = true;
        public int MemorandumMarginaL { get; set; }
        public int MemorandumMarginaR { get; set; }
        public byte[]? MemorandumDolje { get; set; }
        public bool KoristiMemorandumDolje { get; set; }
        public int MemorandumDoljeVisina { get; set; } = 180;
        public int MemorandumDoljeNacin { get; set; } = 1;
        public int MemorandumDoljeSirinaPct { get; set; } = 95;
        public bool MemorandumDoljeZadrziProporcije { get; set; } = true;
        public int MemorandumDoljeMarginaL { get; set; }
        public int MemorandumDoljeMarginaR { get; set; }
    }

    /// <summary>
    /// Fills CompanyInfo in layers: a seed name, the first Podesenja row, the memorandum settings,
    /// and then the current user's registry for the session connection. Every layer catches all
    /// exceptions, so an unreachable database yields the defaults instead of stopping the print.
    /// </summary>
    private static CompanyInfo LoadCompanyInfo(string? connectionString = null)
    {
        // With an explicit connection string the session firm is ignored and the seed name is the
        // literal Firma.
        var info = new CompanyInfo { Naziv = connectionString == null ? AppSession.Firma?.Firma1 ?? AppSession.Firma?.Opis ?? "Firma" : "Firma" };
        try
        {
            // A null connection string uses the session config and firm database. A null session
            // firm throws here, and the outer catch turns that into the default info.
            using var c = connectionString == null ? DbConnectionFactory.Create(AppSession.Config, AppSession.Firma!.Baza) : new SqlConnection(connectionString);
            c.Open();
            using var cmd = new SqlCommand("SELECT TOP 1 FIRMA1,FIRMA2,FIRMA3,FIRMA4,FIRMA5,FIRMA6,FIRMA7,FIRMA8,FIRMA9,FIRMA10 FROM dbo.Podesenja", c);
            using var r = cmd.ExecuteReader();
            // V turns DBNull and null values into an empty trimmed string, so missing columns
            // become empty fields that AddLine later skips.
            string V(int i) => r.IsDBNull(i) ? "" : r.GetValue(i)?.ToString()?.Trim() ?? "";
            if (r.Read())
            {
                // The name replaces the seed only when it is non-blank. The other fields are
                // overwritten unconditionally, even with empty strings.
                if (!string.IsNullOrWhiteSpace(V(0))) info.Naziv = V(0);
                info.Adresa = V(1);
                info.Mjesto = V(2);
                info.Jib = V(3);
                info.Pdv = V(4);
                info.Telefon = V(5);
                info.Ziro = V(6);
                info.Banka = V(7);
            }
            // The reader is closed before the nested settings load. That load has its own catch,
            // so a failure there keeps the company fields already read.
            r.Close();
            try
            {
                var printSettings = new CompanyMemorandumService(connectionString).LoadSettings();
                info.Memorandum = printSettings.Memorandum;
                info.KoristiMemorandum = printSettings.KoristiMemorandum;
                // The top height is clamped to 40–500 and the bottom height below to 35–500, so a
                // stored 600 becomes 500 and 10 becomes 40. The other settings are copied as
                // stored.
                info.MemorandumVisina = Math.Clamp(printSettings.MemorandumVisina, 40, 500);
                info.MemorandumNacin = printSettings.MemorandumNacin;
                info.MemorandumSirinaPct = printSettings.MemorandumSirinaPct;
                info.MemorandumZadrziProporcije = printSettings.MemorandumZadrziProporcije;
                info.MemorandumMarginaL = printSettings.MemorandumMarginaL;
                info.MemorandumMarginaR = printSettings.MemorandumMarginaR;
                info.MemorandumDolje = printSettings.MemorandumDolje;
                info.KoristiMemorandumDolje = printSettings.KoristiMemorandumDolje;
                info.MemorandumDoljeVisina = Math.Clamp(printSettings.MemorandumDoljeVisina, 35, 500);
                info.MemorandumDoljeNacin = printSettings.MemorandumDoljeNacin;
                info.MemorandumDoljeSirinaPct = printSettings.MemorandumDoljeSirinaPct;
                info.MemorandumDoljeZadrziProporcije = printSettings.MemorandumDoljeZadrziProporcije;
                info.MemorandumDoljeMarginaL = printSettings.MemorandumDoljeMarginaL;
                info.MemorandumDoljeMarginaR = printSettings.MemorandumDoljeMarginaR;
            }
            catch { }
        }
        catch { }
        // Registry values apply only for the session connection. OdgovornoLice is always replaced,
        // with an empty string if absent. Account and bank override the database values when
        // present, and JIB only fills an empty database JIB.
        if (connectionString == null) try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Ixlevik\Finans\Stampa");
            info.OdgovornoLice = key?.GetValue("OdgovornoLice")?.ToString() ?? "";
            string? account = key?.GetValue("BrojRacunaFirme")?.ToString();
            if (!string.IsNullOrWhiteSpace(account)) info.Ziro = account;
            string? bank = key?.GetValue("Banka")?.ToString();
            if (!string.IsNullOrWhiteSpace(bank)) info.Banka = bank;
            string? jib = key?.GetValue("JIB")?.ToString();
            if (string.IsNullOrWhiteSpace(info.Jib) && !string.IsNullOrWhiteSpace(jib)) info.Jib = jib;
        }
        catch { }
        return info;
    }

    /// <summary>
    /// Each added line starts with a LineBreak, so the paragraph needs a first Run already. Blank
    /// text adds nothing.
    /// </summary>
    private static void AddLine(Paragraph p, string text, double size, Brush brush)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        p.Inlines.Add(new LineBreak());
        p.Inlines.Add(new Run(text) { FontSize = size, Foreground = brush });
    }
    /// <summary>
    /// Blank parts are dropped before joining, so a missing city leaves only the address and no
    /// trailing separator.
    /// </summary>
    private static string JoinIfPresent(string sep, params string[] values) => string.Join(sep, values.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// Formats with two decimals using the bs-BA culture's group and decimal separators. Negative
    /// values keep their minus sign.
    /// </summary>
    private static string Money(double value) => value.ToString("N2", CultureInfo.GetCultureInfo("bs-BA"));

    /// <summary>
    /// Splits the value into whole marks and hundredths. For example, 1234.56 gives km 1234 and fen
    /// 56, printed as "hiljadu dvjesto trideset četiri konvertibilnih maraka i 56/100". The only
    /// caller passes an absolute value.
    /// </summary>
    private static string IznosSlovima(decimal iznos)
    {
        long km = (long)Math.Floor(iznos);
        int fen = (int)Math.Round((iznos - km) * 100M);
        // Rounding the hundredths can reach 100. For example, 12.996 gives 99.6, which rounds to
        // 100; it is carried into the marks so the result prints 13 and 00/100.
        if (fen == 100) { fen = 0; km++; }
        // Zero marks print as nula because Slovima returns an empty string for 0.
        return (km == 0 ? "nula" : Slovima(km)) + $" konvertibilnih maraka i {fen:00}/100";
    }

    /// <summary>
    /// Spells a whole number recursively. It splits off millions, thousands and hundreds, spells
    /// each part from the tables, and recurses on the remainder with a space between parts. One
    /// thousand and one million use the fixed forms hiljadu and jedan milion, so 2500 gives "dva
    /// hiljada petsto".
    /// </summary>
    private static string Slovima(long n)
    {
        string[] jed = { "", "jedan", "dva", "tri", "četiri", "pet", "šest", "sedam", "osam", "devet" };
        string[] des = { "deset", "jedanaest", "dvanaest", "trinaest", "četrnaest", "petnaest", "šesnaest", "sedamnaest", "osamnaest", "devetnaest" };
        string[] des2 = { "", "", "dvadeset", "trideset", "četrdeset", "pedeset", "šezdeset", "sedamdeset", "osamdeset", "devedeset" };
        string[] str = { "", "sto", "dvjesto", "tristo", "četiristo", "petsto", "šesto", "sedamsto", "osamsto", "devetsto" };
        if (n == 0) return "";
        if (n >= 1000000) { long m = n / 1000000, r = n % 1000000; return (m == 1 ? "jedan " : Slovima(m) + " ") + (m == 1 ? "milion" : "miliona") + (r > 0 ? " " + Slovima(r) : ""); }
        if (n >= 1000) { long h = n / 1000, r = n % 1000; return (h == 1 ? "" : Slovima(h) + " ") + (h == 1 ? "hiljadu" : "hiljada") + (r > 0 ? " " + Slovima(r) : ""); }
        if (n >= 100) { long r = n % 100; return str[n / 100] + (r > 0 ? " " + Slovima(r) : ""); }
        // From 20 to 99 the tens word and the unit word are joined with a space, e.g. 34 gives
        // des2[3] and jed[4].
        if (n >= 20) { long r = n % 10; return des2[n / 10] + (r > 0 ? " " + jed[r] : ""); }
        // Values 10–19 index the des table directly, e.g. 15 − 10 = 5 picks petnaest.
        if (n >= 10) return des[n - 10];
        return jed[n];
    }
}
