/*
 * Builds payroll printouts and tax-form exports. Most methods return a WPF FlowDocument shown in a
 * modal preview; two methods instead return XML strings for batch import of monthly and annual
 * forms. The report methods first fetch company data through GetCompanyInfoAsync, which merges a
 * settings row from the firm's database with per-user registry values. They then lay out blocks
 * with one of three helper families: the plain header helpers (BaseDoc, MakeTable, Cell,
 * Signatures), the bordered form helpers (OfficialDoc, OfficialTable, OfficialCell), or the
 * PTable/PRow/PCell grid used by the classic slip. Printed amounts go through N with Bosnian
 * formatting, while XML amounts use invariant formatting with away-from-zero rounding. The XML
 * builders check identifiers and dates before creating any element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using talriNix.Models;

namespace talriNix.Services;

/// <summary>
/// Static service with no mutable state. Its only fields are the read-only month table, the culture
/// and the XML namespace, so its methods can be called in any order.
/// </summary>
public static class PayrollReportsService
{
    /// <summary>
    /// Starts from a fallback name taken from the session firm: Firma1, then Opis, then the literal
    /// "Firma". It then overlays database values and finally registry values. Each stage has its
    /// own try with an empty catch, so a failure in one stage keeps whatever the earlier stages
    /// produced.
    /// </summary>
    public static async System.Threading.Tasks.Task<PayrollCompanyPrintInfo> GetCompanyInfoAsync()
    {
        var x = new PayrollCompanyPrintInfo
        {
            Naziv = AppSession.Firma?.Firma1 ?? AppSession.Firma?.Opis ?? "Firma"
        };

        try
        {
            // If there is no session firm, reading its Baza throws inside this try. In that case
            // the catch leaves only the fallback name set.
            await using var cn = Data.DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
            await cn.OpenAsync();

            // TOP 1 without ORDER BY reads a single settings row. Only the first six of the ten
            // selected columns are used below.
            await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT TOP 1 FIRMA1,FIRMA2,FIRMA3,FIRMA4,FIRMA5,FIRMA6,FIRMA7,FIRMA8,FIRMA9,FIRMA10 FROM dbo.Podesenja",
                cn);

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // S reads column i as text and turns DBNull into "", so fields never end up null.
                // Blank columns overwrite fields with empty strings.
                string S(int i) => r.IsDBNull(i) ? "" : r.GetValue(i)?.ToString() ?? "";
                // The name is replaced only when column 0 holds non-whitespace text. Otherwise the
                // session-derived fallback from the initializer stays. The other fields take the
                // column text as-is, even when it is empty.
                x.Naziv = string.IsNullOrWhiteSpace(S(0)) ? x.Naziv : S(0);
                x.Adresa = S(1);
                x.Mjesto = S(2);
                x.JIB = S(3);
                x.PDV = S(4);
                x.Telefon = S(5);
            }
        }
        catch { }

        // The registry step runs after the database step because its JIB is only a fallback. It is
        // applied when the database gave a blank JIB and the registry holds a non-blank one.
        // OdgovornoLice and BrojRacuna come only from this key; if the key is absent, key is null
        // and both become "".
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Elsoftdoo\Finans\Stampa");
            x.OdgovornoLice = key?.GetValue("OdgovornoLice")?.ToString() ?? "";
            x.BrojRacuna = key?.GetValue("BrojRacunaFirme")?.ToString() ?? "";
            var jib = key?.GetValue("JIB")?.ToString();
            if (string.IsNullOrWhiteSpace(x.JIB) && !string.IsNullOrWhiteSpace(jib)) x.JIB = jib;
        }
        catch { }

        return x;
    }

    /// <summary>
    /// Month names indexed directly by month number. Slot 0 is an empty placeholder, so Mjeseci[3]
    /// is "Mart" without subtracting one, and a month outside 1–12 cannot be looked up.
    /// </summary>
    private static readonly string[] Mjeseci =
    {
        "", "Januar", "Februar", "Mart", "April", "Maj", "Juni",
        "Juli", "August", "Septembar", "Oktobar", "Novembar", "Decembar"
    };

    /// <summary>
    /// Culture used by N. It gives a comma decimal separator, which matches the literal "0,00" and
    /// "17,00%" strings written elsewhere in this class.
    /// </summary>
    private static readonly CultureInfo Bs = CultureInfo.GetCultureInfo("bs-BA");

    /// <summary>
    /// Creates a page whose ColumnWidth equals PageWidth minus both paddings, so FlowDocument lays
    /// the content out as a single column: 794 − 2×34 = 726 in portrait and 1123 − 68 = 1055 in
    /// landscape. It then adds the header table, with the company block on the left and the title
    /// plus optional subtitle centred on the right. Callers append their own blocks after it.
    /// </summary>
    private static FlowDocument BaseDoc(string naslov, PayrollCompanyPrintInfo f, bool landscape = false, string? podnaslov = null)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9,
            PageWidth = landscape ? 1123 : 794,
            PageHeight = landscape ? 794 : 1123,
            PagePadding = new Thickness(34),
            ColumnGap = 0,
            ColumnWidth = landscape ? 1055 : 726
        };

        // Two equal star columns split the header width in half between company data and title.
        var header = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };
        header.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        header.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var trg = new TableRowGroup();
        header.RowGroups.Add(trg);
        var tr = new TableRow();
        var leftP = new Paragraph { Margin = new Thickness(0) };
        leftP.Inlines.Add(new Run(f.Naziv) { FontWeight = FontWeights.Bold, FontSize = 14, Foreground = Brushes.DarkSlateBlue });
        // The address line appears only when either part is non-blank. Trimming the concatenation
        // removes the stray space when one part is empty, e.g. "" + " " + "Tuzla" becomes "Tuzla".
        if (!string.IsNullOrWhiteSpace(f.Adresa) || !string.IsNullOrWhiteSpace(f.Mjesto))
        { leftP.Inlines.Add(new LineBreak()); leftP.Inlines.Add(new Run((f.Adresa + " " + f.Mjesto).Trim())); }
        if (!string.IsNullOrWhiteSpace(f.JIB))
        { leftP.Inlines.Add(new LineBreak()); leftP.Inlines.Add(new Run("JIB: " + f.JIB)); }
        tr.Cells.Add(new TableCell(leftP) { BorderThickness = new Thickness(0) });

        var right = new Paragraph() { Margin = new Thickness(0), TextAlignment = TextAlignment.Center };
        right.Inlines.Add(new Run(naslov) { FontWeight = FontWeights.Bold, FontSize = 16, Foreground = Brushes.DarkSlateBlue });
        if (!string.IsNullOrWhiteSpace(podnaslov))
        { right.Inlines.Add(new LineBreak()); right.Inlines.Add(new Run(podnaslov) { FontWeight = FontWeights.SemiBold, FontSize = 11 }); }
        tr.Cells.Add(new TableCell(right) { BorderThickness = new Thickness(0) });

        trg.Rows.Add(tr);
        doc.Blocks.Add(header);
        return doc;
    }

    /// <summary>
    /// Adds one Auto-width column per header. The header row is bold white on dark slate blue,
    /// followed by one row per string array with each value becoming a cell in order. The font
    /// argument is set on the whole table, so header and data share it.
    /// </summary>
    private static Table MakeTable(string[] headers, IEnumerable<string[]> rows, double font = 8)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 5, 0, 8), FontSize = font };
        // Only the number of headers matters here; the loop variable is discarded.
        foreach (string _ in headers) t.Columns.Add(new TableColumn { Width = GridLength.Auto });
        var g = new TableRowGroup();
        t.RowGroups.Add(g);

        var hr = new TableRow();
        foreach (string h in headers)
            hr.Cells.Add(Cell(h, true, Brushes.White, Brushes.DarkSlateBlue));
        g.Rows.Add(hr);

        foreach (var vals in rows)
        {
            var row = new TableRow();
            foreach (string v in vals) row.Cells.Add(Cell(v, false, null, null));
            g.Rows.Add(row);
        }
        return t;
    }

    /// <summary>
    /// A null text becomes "". A null foreground falls back to black and a null background to
    /// transparent, which is why data rows pass nulls while the header row passes explicit brushes.
    /// </summary>
    private static TableCell Cell(string text, bool bold = false, Brush? fg = null, Brush? bg = null)
    {
        var p = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(2), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
        p.Foreground = fg ?? Brushes.Black;
        var c = new TableCell(p)
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(2)
        };
        c.Background = bg ?? Brushes.Transparent;
        return c;
    }

    /// <summary>
    /// Formats with two decimals and digit grouping under the Bosnian culture, e.g. 1234.5 becomes
    /// "1.234,50". Every printed amount in the FlowDocuments goes through here.
    /// </summary>
    private static string N(decimal v) => v.ToString("N2", Bs);

    /// <summary>
    /// Builds a single-run paragraph with small vertical margins. Signatures uses it for both
    /// signature blocks.
    /// </summary>
    private static Paragraph P(string s, double fs = 9, bool bold = false, TextAlignment a = TextAlignment.Left)
    {
        return new Paragraph(new Run(s)) { FontSize = fs, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = a, Margin = new Thickness(0, 2, 0, 2) };
    }

    /// <summary>
    /// Appends a borderless two-column row: the preparer line on the left and the responsible
    /// person on the right. When OdgovornoLice is set, the name is printed above the role label;
    /// otherwise only the label appears. The 30-unit top margin separates the row from the last
    /// table.
    /// </summary>
    private static void Signatures(FlowDocument doc, PayrollCompanyPrintInfo f)
    {
        var t = new Table { Margin = new Thickness(0, 30, 0, 0) };
        t.Columns.Add(new TableColumn());
        t.Columns.Add(new TableColumn());
        var g = new TableRowGroup();
        var tr = new TableRow();
        tr.Cells.Add(new TableCell(P("____________________________\nObračunao/la", 9, false, TextAlignment.Center)) { BorderThickness = new Thickness(0) });
        string directorLabel = string.IsNullOrWhiteSpace(f.OdgovornoLice) ? "Odgovorno lice / Direktor" : f.OdgovornoLice + "\nOdgovorno lice / Direktor";
        tr.Cells.Add(new TableCell(P("____________________________\n" + directorLabel, 9, false, TextAlignment.Center)) { BorderThickness = new Thickness(0) });
        g.Rows.Add(tr);
        t.RowGroups.Add(g);
        doc.Blocks.Add(t);
    }

    /// <summary>
    /// ShowDialog blocks until the preview closes. As a result, every async print method finishes
    /// only after the user has closed its preview window.
    /// </summary>
    private static void Show(Window owner, FlowDocument doc, string title)
    {
        new Views.PrintPreviewWindow(doc, title) { Owner = owner }.ShowDialog();
    }


    /// <summary>
    /// Form-style page in Arial 7.5 with 20-unit padding, giving a column width of 1123 − 40 = 1083
    /// in landscape or 794 − 40 = 754 in portrait. It adds a three-cell title band: fixed authority
    /// text, then form code and name, then period text. Weights of 2.2 : 5.6 : 2.2 sum to 10, so
    /// the band splits 22% / 56% / 22%. Unlike BaseDoc, it defaults to landscape.
    /// </summary>
    private static FlowDocument OfficialDoc(string oznaka, string naziv, string period, bool landscape = true)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Arial"),
            FontSize = 7.5,
            PageWidth = landscape ? 1123 : 794,
            PageHeight = landscape ? 794 : 1123,
            PagePadding = new Thickness(20),
            ColumnGap = 0,
            ColumnWidth = landscape ? 1083 : 754
        };

        var tgov = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 4) };
        tgov.Columns.Add(new TableColumn { Width = new GridLength(2.2, GridUnitType.Star) });
        tgov.Columns.Add(new TableColumn { Width = new GridLength(5.6, GridUnitType.Star) });
        tgov.Columns.Add(new TableColumn { Width = new GridLength(2.2, GridUnitType.Star) });
        var tgovr = new TableRowGroup();
        tgov.RowGroups.Add(tgovr);
        var trh = new TableRow();
        trh.Cells.Add(OfficialCell("Bosna i Hercegovina\nFEDERACIJA BOSNE I HERCEGOVINE\nFederalno ministarstvo financija/finansija\nPOREZNA UPRAVA", true, TextAlignment.Center, Brushes.White, 8));
        trh.Cells.Add(OfficialCell($"{oznaka}\n{naziv}", true, TextAlignment.Center, Brushes.White, 13));
        trh.Cells.Add(OfficialCell(period, true, TextAlignment.Center, Brushes.White, 9));
        tgovr.Rows.Add(trh);
        doc.Blocks.Add(tgov);
        return doc;
    }

    /// <summary>
    /// Cell builder for all official-form tables. It draws 1-unit black borders, uses a white
    /// background when none is given and defaults to 7.2pt text.
    /// </summary>
    private static TableCell OfficialCell(string text, bool bold=false, TextAlignment align=TextAlignment.Left, Brush? bg=null, double fs=7.2)
    {
        var p=new Paragraph(new Run(text ?? "")){Margin=new Thickness(1),FontWeight=bold?FontWeights.Bold:FontWeights.Normal,TextAlignment=align,FontSize=fs,Foreground=Brushes.Black};
        var c=new TableCell(p){BorderBrush=Brushes.Black,BorderThickness=new Thickness(1),Padding=new Thickness(2),Background=bg??Brushes.White};
        return c;
    }

    /// <summary>
    /// Form-styled counterpart of MakeTable. Header cells are grey, bold and centred at headerFont;
    /// data cells are centred at font. Columns are Auto width, so the wide forms pass very small
    /// fonts, such as 4.15 for the 24-column MIP table.
    /// </summary>
    private static Table OfficialTable(string[] headers, IEnumerable<string[]> rows, double font=6.2, double headerFont=6)
    {
        var t=new Table{CellSpacing=0,Margin=new Thickness(0,0,0,3),FontSize=font};
        foreach(var _ in headers) t.Columns.Add(new TableColumn{Width=GridLength.Auto});
        var g=new TableRowGroup();t.RowGroups.Add(g);
        var hr=new TableRow();
        foreach(var h in headers) hr.Cells.Add(OfficialCell(h,true,TextAlignment.Center,Brushes.LightGray,headerFont));
        g.Rows.Add(hr);
        foreach(var vals in rows)
        {
            var r=new TableRow();
            foreach(var v in vals) r.Cells.Add(OfficialCell(v,false,TextAlignment.Center,Brushes.White,font));
            g.Rows.Add(r);
        }
        return t;
    }

    /// <summary>
    /// Renders label/value pairs as rows of a two-column table. The bold label column takes one
    /// third of the width (1 : 2 stars). An empty call yields a table with no rows.
    /// </summary>
    private static Table OfficialKeyValue(params (string key,string value)[] pairs)
    {
        var t=new Table{CellSpacing=0,Margin=new Thickness(0,0,0,3)};
        t.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});
        t.Columns.Add(new TableColumn{Width=new GridLength(2,GridUnitType.Star)});
        var g=new TableRowGroup();t.RowGroups.Add(g);
        foreach(var (k,v) in pairs)
        {
            var r=new TableRow();
            r.Cells.Add(OfficialCell(k,true,TextAlignment.Left,Brushes.White,8));
            r.Cells.Add(OfficialCell(v,false,TextAlignment.Left,Brushes.White,8));
            g.Rows.Add(r);
        }
        return t;
    }

    /// <summary>
    /// Grey, bordered, centred bar that separates the numbered parts of an official form.
    /// </summary>
    private static Paragraph OfficialSection(string text)
    {
        return new Paragraph(new Run(text)){FontSize=8,FontWeight=FontWeights.Bold,TextAlignment=TextAlignment.Center,Background=Brushes.LightGray,BorderBrush=Brushes.Black,BorderThickness=new Thickness(1),Padding=new Thickness(2),Margin=new Thickness(0,2,0,0)};
    }

    /// <summary>
    /// Appends the closing declaration row. The statement text takes 60% of the width and the
    /// signature and date blanks take 20% each (6 : 2 : 2 stars).
    /// </summary>
    private static void OfficialStatement(FlowDocument doc, string text)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 0) };
        t.Columns.Add(new TableColumn { Width = new GridLength(6, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        var g = new TableRowGroup(); t.RowGroups.Add(g);
        var r = new TableRow();
        r.Cells.Add(OfficialCell(text, false, TextAlignment.Left, Brushes.White, 7));
        r.Cells.Add(OfficialCell("Potpis poslodavca / isplatioca\n\n____________________", false, TextAlignment.Center, Brushes.White, 7));
        r.Cells.Add(OfficialCell("Datum\n\n____ / ____ / ________", false, TextAlignment.Center, Brushes.White, 7));
        g.Rows.Add(r);
        doc.Blocks.Add(t);
    }

    /// <summary>
    /// Cell builder for the classic slip. The span parameter sets ColumnSpan so a total label can
    /// cover several columns, e.g. span 5 in a six-column table leaves only the last column for the
    /// amount.
    /// </summary>
    internal static TableCell PCell(string text, bool bold = false, TextAlignment align = TextAlignment.Left, Brush? bg = null, double fs = 8, int span = 1)
    {
        var p = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(1), FontSize = fs, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = align };
        var c = new TableCell(p) { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.8), Padding = new Thickness(3, 2, 3, 2) };
        c.Background = bg ?? Brushes.White;
        c.ColumnSpan = span;
        return c;
    }

    /// <summary>
    /// Creates star columns from the given weights, with missing weights defaulting to 1. For
    /// example, PTable(4, 1, 1.2) gives weights 1, 1.2, 1, 1. The row group is created here because
    /// PRow always writes into RowGroups[0].
    /// </summary>
    internal static Table PTable(int columns, params double[] weights)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 5) };
        for (int i = 0; i < columns; i++)
            t.Columns.Add(new TableColumn { Width = new GridLength(weights.Length > i ? weights[i] : 1, GridUnitType.Star) });
        t.RowGroups.Add(new TableRowGroup());
        return t;
    }

    /// <summary>
    /// Appends a row to the table's first row group. It therefore depends on that group already
    /// existing, as PTable guarantees.
    /// </summary>
    internal static void PRow(Table t, params TableCell[] cells)
    {
        var r = new TableRow();
        foreach (var cell in cells) r.Cells.Add(cell);
        t.RowGroups[0].Rows.Add(r);
    }

    /// <summary>
    /// One-column black band with white bold text, used as the numbered section heading on the
    /// classic slip.
    /// </summary>
    internal static Table PSectionTitle(string title)
    {
        var t = PTable(1);
        var p = new Paragraph(new Run(title) { Foreground = Brushes.White }) { Margin = new Thickness(1), FontSize = 8.5, FontWeight = FontWeights.Bold };
        var c = new TableCell(p) { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.8), Padding = new Thickness(3, 2, 3, 2), Background = Brushes.Black };
        PRow(t, c);
        return t;
    }

    /// <summary>
    /// Namespace shared by the MIP and GIP builders. Every element is created in it, so the whole
    /// XML document uses one default namespace.
    /// </summary>
    private const string _nsXml = "urn:PaketniUvozObrazaca_V1_0.xsd";
    /// <summary>
    /// Keeps only digit characters and maps null to "", e.g. "12-34 5" becomes "12345". The
    /// builders measure the length of this result for their 13-digit checks.
    /// </summary>
    internal static string MipDigits(string x) => new string((x ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Rounds to two decimals with midpoint away from zero and writes an invariant "." decimal
    /// without grouping. For example, 2.345 becomes "2.35", -2.345 becomes "-2.35" and 1234.5
    /// becomes "1234.50".
    /// </summary>
    internal static string MipAmount(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Same rounding at three decimals, used for the personal-deduction factor, e.g. 1.5 becomes
    /// "1.500" and 1.2345 becomes "1.235".
    /// </summary>
    internal static string MipFactor(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero).ToString("0.000", CultureInfo.InvariantCulture);
    /// <summary>
    /// The GIP helpers apply exactly the same formulas as the MIP ones, so both XML exports format
    /// digits, amounts and factors identically.
    /// </summary>
    internal static string GipDigits(string x) => new string((x ?? "").Where(char.IsDigit).ToArray());
    internal static string GipAmount(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    internal static string GipFactor(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero).ToString("0.000", CultureInfo.InvariantCulture);


    /// <summary>
    /// A style of "B", in any letter case, selects the modern layout. Any other value, including
    /// "A", an empty string or null, falls through to the classic layout.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintPayrollSlipAsync(Window owner, PayrollCalculation c, PayrollCalculationItem x, PayrollWorker? w = null, string style = "A")
    {
        if (string.Equals(style, "B", StringComparison.OrdinalIgnoreCase))
            await PrintPayrollSlipModernAsync(owner, c, x, w);
        else
            await PrintPayrollSlipClassicAsync(owner, c, x, w);
    }

    /// <summary>
    /// Builds the whole classic slip with the PTable/PRow/PCell helpers on a 794 × 1123 page. The
    /// column is 724 wide, which is 794 minus 35 on each side. Blocks are added in reading order:
    /// header, employer and employee, period, statistics, four numbered sections, the totals ladder
    /// and the signatures.
    /// </summary>
    private static async System.Threading.Tasks.Task PrintPayrollSlipClassicAsync(Window owner, PayrollCalculation c, PayrollCalculationItem x, PayrollWorker? w)
    {
        var f = await GetCompanyInfoAsync();
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Arial"),
            FontSize = 8.3,
            PageWidth = 794,
            PageHeight = 1123,
            PagePadding = new Thickness(35, 28, 35, 28),
            ColumnGap = 0,
            ColumnWidth = 724
        };

        // Local helper that prints null or whitespace-only company fields as empty text.
        static string S(string s) => string.IsNullOrWhiteSpace(s) ? "" : s;

        // The VAT suffix is appended only when PDV is non-blank, so firms without it show just the
        // JIB.
        var head = PCell(
            $"{f.Naziv}\n{S(f.Adresa)} {S(f.Mjesto)}\nJIB: {S(f.JIB)}{(string.IsNullOrWhiteSpace(f.PDV) ? "" : " • PDV: " + f.PDV)}",
            true, TextAlignment.Left, Brushes.White, 9.3);
        // Mjeseci[c.Mjesec] needs a month from 1 to 12. A missing payment date prints "—" here but
        // an empty cell in the period table below.
        var head2 = PCell(
            $"ISPLATNA LISTA PLAĆE\n{Mjeseci[c.Mjesec]} {c.Godina}\nDatum obračuna: {c.DatumObracuna:dd.MM.yyyy}\nDatum isplate: {c.DatumIsplate?.ToString("dd.MM.yyyy") ?? "—"}",
            true, TextAlignment.Right, Brushes.White, 9.2);
        var tHead = PTable(2, 1.2, 1);
        PRow(tHead, head, head2);
        doc.Blocks.Add(tHead);

        var tEmp = PTable(2, 1, 1);
        // When no worker object is passed, the employee code falls back to the item's RadnikID,
        // and JMBG and address print empty.
        PRow(tEmp,
            PCell($"1) JIB/JMB poslodavca/isplatioca\n{f.JIB}\n2) Naziv\n{f.Naziv}\n3) Adresa\n{(f.Adresa + " " + f.Mjesto).Trim()}", true, TextAlignment.Left, null, 8),
            PCell($"4) JMB zaposlenika\n{w?.JMBG ?? ""}\nŠifra zaposlenika\n{w?.ID.ToString() ?? x.RadnikID.ToString()}\nIme i prezime\n{x.Radnik}\nAdresa\n{((w?.Adresa ?? "") + " " + (w?.Grad ?? "")).Trim()}", true, TextAlignment.Left, null, 8));
        doc.Blocks.Add(tEmp);

        var tPer = PTable(4, 1, 1, 1.2, 1.2);
        PRow(tPer,
            PCell("Isplatna lista za", true, TextAlignment.Left, null, 8),
            PCell($"{Mjeseci[c.Mjesec]} {c.Godina}", true, TextAlignment.Left, null, 8),
            PCell("Obračun", true, TextAlignment.Left, null, 8),
            PCell(c.Period, true, TextAlignment.Left, null, 8));
        // The period runs from the first to the last day of the month via DaysInMonth. For
        // example, February 2024 gives "01.02.2024 - 29.02.2024".
        PRow(tPer,
            PCell("Period", true, TextAlignment.Left, null, 8),
            PCell($"01.{c.Mjesec:00}.{c.Godina} - {DateTime.DaysInMonth(c.Godina, c.Mjesec):00}.{c.Mjesec:00}.{c.Godina}", false, TextAlignment.Left, null, 8),
            PCell("Datum isplate", true, TextAlignment.Left, null, 8),
            PCell(c.DatumIsplate?.ToString("dd.MM.yyyy") ?? "", false, TextAlignment.Left, null, 8));
        doc.Blocks.Add(tPer);

        var tStat = PTable(4, 1, 1, 1, 1);
        // Uses the stored SatnicaBruto when present. Otherwise it divides BrutoPlataBaza by
        // SatiRad to four decimals, e.g. 1600 / 160 = 10.0000, which N prints as "10,00". With
        // zero hours the rate is 0, so no division by zero occurs.
        var sat = x.SatnicaBruto ?? (x.SatiRad > 0 ? Math.Round(x.BrutoPlataBaza / x.SatiRad, 4) : 0);
        PRow(tStat,
            PCell("Satnica", true, TextAlignment.Left, Brushes.LightGray, 8),
            PCell(N(sat), true, TextAlignment.Left, null, 8),
            PCell("Staž / minuli rad", true, TextAlignment.Left, Brushes.LightGray, 8),
            PCell($"{x.MinuliRadProc:N2}%", true, TextAlignment.Left, null, 8));
        PRow(tStat,
            PCell("Fond sati", true, TextAlignment.Left, null, 8),
            PCell(c.FondSatiMjeseca.ToString(), false, TextAlignment.Left, null, 8),
            PCell("Ostvareno sati", true, TextAlignment.Left, null, 8),
            PCell(N(x.SatiRad), false, TextAlignment.Left, null, 8));
        PRow(tStat,
            PCell("Vrsta ugovora", true, TextAlignment.Left, null, 8),
            PCell(x.TipObracuna, false, TextAlignment.Left, null, 8),
            PCell("Banka / račun", true, TextAlignment.Left, null, 8),
            PCell(w == null ? "" : $"{w.Banka} {w.BrojRacuna}", false, TextAlignment.Left, null, 8));
        doc.Blocks.Add(tStat);

        doc.Blocks.Add(PSectionTitle("1) PRIHODI RADNIKA"));
        var tPr = PTable(6, 0.55, 0.75, 3.1, 1, 1, 1.25);
        PRow(tPr, PCell("R.b", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Šifra", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("OPIS", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Osnovica", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("SATI", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("IZNOS", true, TextAlignment.Center, Brushes.LightGray, 8));
        // Running row number for the earnings section. Pr advances it only when it actually emits
        // a row, so skipped lines leave no gaps in the numbering.
        int rb = 1;
        // Skips a line when both amount and hours are below half a cent, i.e. both would print as
        // 0,00 with two decimals. Overtime, night, holiday, leave and sick lines pass an amount of
        // 0, so they appear only when their hour count is non-zero. The amount is written into
        // both the base and amount columns.
        void Pr(string sif, string opis, decimal sati, decimal iznos)
        {
            if (Math.Abs(iznos) < 0.005m && Math.Abs(sati) < 0.005m) return;
            PRow(tPr, PCell((rb++).ToString(), false, TextAlignment.Center), PCell(sif, false, TextAlignment.Center), PCell(opis, false, TextAlignment.Left), PCell(N(iznos), false, TextAlignment.Left), PCell(N(sati), false, TextAlignment.Left), PCell(N(iznos), true, TextAlignment.Right));
        }
        Pr("001", "REDOVAN RAD", x.RedovniSati, x.BrutoPlataBaza);
        Pr("002", $"MINULI RAD ({x.MinuliRadProc:N2}%)", 0, x.MinuliRadIznos);
        Pr("003", "PREKOVREMENI RAD", x.PrekovremeniSati, 0);
        Pr("004", "NOĆNI RAD", x.NocniSati, 0);
        Pr("005", "RAD PRAZNIKOM", x.PraznikSati, 0);
        Pr("006", "GODIŠNJI ODMOR", x.GodisnjiSati, 0);
        Pr("007", "BOLOVANJE", x.BolovanjePoslSati, 0);
        // Only additions flagged UlaziUBruto appear here, under code "D". The remaining additions
        // are listed in section 3 instead.
        foreach (var item in x.Prihodi.Where(p => p.UlaziUBruto))
            Pr("D", item.Naziv, 0, item.Iznos);
        // The label spans the first five columns and the amount sits in the sixth. It prints the
        // stored x.Bruto rather than a sum of the printed rows.
        PRow(tPr, PCell("UKUPNA BRUTO PLAĆA RADNIKA", true, TextAlignment.Left, Brushes.LightGray, 8.2, span: 5), PCell(N(x.Bruto), true, TextAlignment.Right, Brushes.LightGray, 8.5));
        doc.Blocks.Add(tPr);

        doc.Blocks.Add(PSectionTitle("2) DOPRINOSI IZ PLAĆE NA TERET OSIGURANIKA"));
        var tD = PTable(5, 0.55, 0.75, 3.45, 1, 1.25);
        PRow(tD, PCell("R.b", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Šifra", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Opis", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Stopa", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Iznos", true, TextAlignment.Center, Brushes.LightGray, 8));
        // The rates are fixed text; only the amounts come from the calculation item.
        PRow(tD, PCell("1", false, TextAlignment.Center), PCell("16", false, TextAlignment.Center), PCell("Doprinos za penzijsko i invalidsko osiguranje", false, TextAlignment.Left), PCell("17,00%", false, TextAlignment.Right), PCell(N(x.PIOradnik), false, TextAlignment.Right));
        PRow(tD, PCell("2", false, TextAlignment.Center), PCell("17", false, TextAlignment.Center), PCell("Doprinos za zdravstveno osiguranje", false, TextAlignment.Left), PCell("12,50%", false, TextAlignment.Right), PCell(N(x.ZdravstvoRadnik), false, TextAlignment.Right));
        PRow(tD, PCell("3", false, TextAlignment.Center), PCell("18", false, TextAlignment.Center), PCell("Doprinos za osiguranje od nezaposlenosti", false, TextAlignment.Left), PCell("1,50%", false, TextAlignment.Right), PCell(N(x.NezaposlenostRadnik), false, TextAlignment.Right));
        PRow(tD, PCell("UKUPNI DOPRINOSI NA TERET ZAPOSLENIKA", true, TextAlignment.Left, Brushes.LightGray, 8.2, span: 4), PCell(N(x.DoprinosiRadnik), true, TextAlignment.Right, Brushes.LightGray, 8));
        doc.Blocks.Add(tD);

        doc.Blocks.Add(PSectionTitle("3) NAKNADE MJESEČNE"));
        var tN = PTable(5, 0.55, 0.75, 3.45, 1, 1.25);
        PRow(tN, PCell("R.b", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Šifra", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Opis naknade", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Sati", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Iznos", true, TextAlignment.Center, Brushes.LightGray, 8));
        // Numbering restarts for each section. If rb is still 1 after the loop, nothing was
        // listed, and that condition triggers the placeholder row.
        rb = 1;
        foreach (var item in x.Prihodi.Where(p => !p.UlaziUBruto))
            PRow(tN, PCell((rb++).ToString(), false, TextAlignment.Center), PCell("N", false, TextAlignment.Center), PCell(item.Naziv, false, TextAlignment.Left), PCell("0,00", false, TextAlignment.Right), PCell(N(item.Iznos), false, TextAlignment.Right));
        // Placeholder row with the same five columns as the section, so the table keeps its shape
        // when the worker has no allowances.
        if (rb == 1) PRow(tN, PCell("", false, TextAlignment.Left), PCell("", false, TextAlignment.Left), PCell("— nema naknada —", false, TextAlignment.Left), PCell("", false, TextAlignment.Left), PCell("0,00", false, TextAlignment.Right));
        PRow(tN, PCell("+ NAKNADE", true, TextAlignment.Left, Brushes.LightGray, 8.2, span: 4), PCell(N(x.NaknadeVanBruto), true, TextAlignment.Right, Brushes.LightGray, 8));
        doc.Blocks.Add(tN);

        doc.Blocks.Add(PSectionTitle("4) ODBICI"));
        var tO = PTable(4, 0.55, 0.75, 4.45, 1.25);
        PRow(tO, PCell("R.b", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Šifra", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Opis odbitka", true, TextAlignment.Center, Brushes.LightGray, 8), PCell("Iznos", true, TextAlignment.Center, Brushes.LightGray, 8));
        // Same restart-and-placeholder pattern as the allowances section, applied to deductions.
        rb = 1;
        foreach (var o in x.Obustave)
            PRow(tO, PCell((rb++).ToString(), false, TextAlignment.Center), PCell("O", false, TextAlignment.Center), PCell(o.Naziv, false, TextAlignment.Left), PCell(N(o.Iznos), false, TextAlignment.Right));
        if (rb == 1) PRow(tO, PCell("", false, TextAlignment.Left), PCell("", false, TextAlignment.Left), PCell("— nema odbitaka —", false, TextAlignment.Left), PCell("0,00", false, TextAlignment.Right));
        PRow(tO, PCell("- ODBICI", true, TextAlignment.Left, Brushes.LightGray, 8.2, span: 3), PCell(N(x.ObustaveUkupno), true, TextAlignment.Right, Brushes.LightGray, 8));
        doc.Blocks.Add(tO);

        // Two-column ladder with weights 4 : 1.4. TR prints a label and its amount; strong lines
        // get a grey background and larger font to mark the intermediate and final results.
        var tot = PTable(2, 4, 1.4);
        void TR(string l, decimal v, bool strong = false)
        {
            PRow(tot, PCell(l, strong, TextAlignment.Left, strong ? Brushes.LightGray : Brushes.White, strong ? 9 : 8), PCell(N(v), strong, TextAlignment.Right, strong ? Brushes.LightGray : Brushes.White, strong ? 10 : 8));
        }
        // Only this line is computed here, as Bruto minus DoprinosiRadnik, e.g. 2000 − 620 = 1380.
        // All later lines print stored values from the item, so the ladder shows the calculation's
        // results rather than recomputing them.
        TR("Neto pl. osnovica (bruto - doprinosi)", x.Bruto - x.DoprinosiRadnik);
        TR("- Osobni odbitak po poreznoj kartici", x.LicniOdbitak);
        TR("= Osnovica poreza na dohodak", x.PoreznaOsnovica, true);
        TR("- Porez na dohodak", x.Porez);
        TR("= NETO PLAĆA", x.Neto, true);
        TR("+ Naknade", x.NaknadeVanBruto);
        TR("- Odbici", x.ObustaveUkupno);
        TR("= ZA ISPLATU", x.NetoZaIsplatu, true);
        doc.Blocks.Add(tot);

        var sig = PTable(3, 1, 1, 1);
        PRow(sig, PCell("\n________________________\nOdgovorno lice", false, TextAlignment.Center, Brushes.White, 8), PCell("\nM.P.", true, TextAlignment.Center, Brushes.White, 8), PCell("\n________________________\nRadnik", false, TextAlignment.Center, Brushes.White, 8));
        doc.Blocks.Add(sig);
        // The preview title carries the slip letter, employee name and period so several open
        // previews can be told apart.
        Show(owner, doc, "Isplatna lista A " + x.Radnik + " " + c.Period);
    }


    /// <summary>
    /// Builds on BaseDoc in portrait, with a subtitle combining month, year and employee. The
    /// document's base font is then reduced to 8.5; tables made by MakeTable still use their own
    /// explicit sizes.
    /// </summary>
    private static async System.Threading.Tasks.Task PrintPayrollSlipModernAsync(Window owner, PayrollCalculation c, PayrollCalculationItem x, PayrollWorker? w = null)
    {
        var f = await GetCompanyInfoAsync();
        var doc = BaseDoc("OBRAČUNSKI LIST PLAĆE", f, false, $"{Mjeseci[c.Mjesec]} {c.Godina} • {x.Radnik}");
        doc.FontSize = 8.5;
        // JMBG is shortened by Mask. Without a worker object, the JMBG, municipality and bank
        // cells stay empty.
        doc.Blocks.Add(MakeTable(new[] { "RADNIK", "JMBG", "OPĆINA", "BANKA / RAČUN" },
            new[] { new[] { x.Radnik, w == null ? "" : Mask(w.JMBG), w?.Opcina ?? "", w == null ? "" : (w.Banka + " / " + w.BrojRacuna) } }, 7.8));
        doc.Blocks.Add(MakeTable(new[] { "REDOVNI", "PREKOVR.", "NOĆNI", "PRAZNIK", "GOD.ODMOR", "BOLOVANJE" },
            new[] { new[] { N(x.RedovniSati), N(x.PrekovremeniSati), N(x.NocniSati), N(x.PraznikSati), N(x.GodisnjiSati), N(x.BolovanjePoslSati) } }, 7.5));
        // The left-hand list has a fixed set of gross and contribution lines. The right-hand list
        // below grows with the item's allowances and deductions.
        var prihodi = new List<string[]> {
            new[] { "Bruto baza", N(x.BrutoPlataBaza) }, new[] { "Minuli rad", N(x.MinuliRadIznos) }, new[] { "Dodaci u bruto", N(x.DodaciUkupno) },
            new[] { "BRUTO PLAĆA", N(x.Bruto) }, new[] { "PIO/MIO radnik", N(x.PIOradnik) }, new[] { "Zdravstvo radnik", N(x.ZdravstvoRadnik) },
            new[] { "Nezaposlenost radnik", N(x.NezaposlenostRadnik) }, new[] { "Doprinosi radnik", N(x.DoprinosiRadnik) } };
        var ispl = new List<string[]> {
            new[] { "Prihod bez doprinosa", N(x.Bruto - x.DoprinosiRadnik) }, new[] { "Lični odbitak", N(x.LicniOdbitak) },
            new[] { "Porezna osnovica", N(x.PoreznaOsnovica) }, new[] { "Porez", N(x.Porez) }, new[] { "NETO", N(x.Neto) }
        };
        // Non-gross allowances are prefixed with "+" and deductions with "-". Then come the
        // payout, the employer contributions and the total cost, which adds NaknadeVanBruto to
        // UkupniTrosak using the same expression as the recap report.
        foreach (var y in x.Prihodi.Where(y => !y.UlaziUBruto)) ispl.Add(new[] { "+ " + y.Naziv, N(y.Iznos) });
        foreach (var o in x.Obustave) ispl.Add(new[] { "- " + o.Naziv, N(o.Iznos) });
        ispl.Add(new[] { "ZA ISPLATU", N(x.NetoZaIsplatu) });
        ispl.Add(new[] { "Doprinosi poslodavca", N(x.DoprinosiPoslodavac) });
        ispl.Add(new[] { "UKUPNI TROŠAK", N(x.UkupniTrosak + x.NaknadeVanBruto) });
        // A borderless two-column outer table places the two MakeTable tables side by side. Four
        // units of padding sit on the sides where the tables meet.
        var two = new Table { CellSpacing = 0, Margin = new Thickness(0, 5, 0, 5) };
        two.Columns.Add(new TableColumn()); two.Columns.Add(new TableColumn());
        var g = new TableRowGroup(); var tr = new TableRow();
        tr.Cells.Add(new TableCell(MakeTable(new[] { "OBRAČUN", "KM" }, prihodi, 8)) { BorderThickness = new Thickness(0), Padding = new Thickness(0, 0, 4, 0) });
        tr.Cells.Add(new TableCell(MakeTable(new[] { "ISPLATA / OBUSTAVE", "KM" }, ispl, 8)) { BorderThickness = new Thickness(0), Padding = new Thickness(4, 0, 0, 0) });
        g.Rows.Add(tr); two.RowGroups.Add(g); doc.Blocks.Add(two);
        Signatures(doc, f);
        Show(owner, doc, "Isplatna lista B " + x.Radnik + " " + c.Period);
    }

    /// <summary>
    /// Landscape table with one ten-column row per item, followed by an UKUPNO row. Each total sums
    /// the same expression as its column, e.g. cost = UkupniTrosak + NaknadeVanBruto, so the totals
    /// line up. An empty list prints only a zero totals row.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintRecapAsync(Window owner, PayrollCalculation c, List<PayrollCalculationItem> items)
    {
        var f = await GetCompanyInfoAsync();
        var doc = BaseDoc("REKAPITULACIJA OBRAČUNA PLATA", f, true, $"{Mjeseci[c.Mjesec]} {c.Godina} • {c.Status}");

        var rows = items.Select(x => new[]
        {
            x.Radnik, N(x.Bruto), N(x.DoprinosiRadnik), N(x.Porez), N(x.Neto),
            N(x.NaknadeVanBruto), N(x.ObustaveUkupno), N(x.NetoZaIsplatu),
            N(x.DoprinosiPoslodavac), N(x.UkupniTrosak + x.NaknadeVanBruto)
        }).ToList();
        rows.Add(new[] {
            "UKUPNO", N(items.Sum(x => x.Bruto)), N(items.Sum(x => x.DoprinosiRadnik)), N(items.Sum(x => x.Porez)),
            N(items.Sum(x => x.Neto)), N(items.Sum(x => x.NaknadeVanBruto)), N(items.Sum(x => x.ObustaveUkupno)), N(items.Sum(x => x.NetoZaIsplatu)),
            N(items.Sum(x => x.DoprinosiPoslodavac)), N(items.Sum(x => x.UkupniTrosak + x.NaknadeVanBruto))
        });

        doc.Blocks.Add(MakeTable(new[] {
            "Radnik", "Bruto", "Dopr.R", "Porez", "Neto", "Naknade", "Obustave", "Za isplatu", "Dopr.P", "Trošak"
        }, rows, 7.5));
        Signatures(doc, f);
        Show(owner, doc, "Rekapitulacija " + c.Period);
    }

    /// <summary>
    /// ToDictionary throws if two workers share an ID. Items are grouped by the (canton,
    /// municipality) pair; a missing worker, or a null Kanton or Opcina, puts the item under
    /// "Nepoznato". Groups are ordered by canton, then by municipality.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintMunicipalitiesAsync(Window owner, PayrollCalculation c, List<PayrollCalculationItem> items, List<PayrollWorker> workers)
    {
        var f = await GetCompanyInfoAsync();
        var map = workers.ToDictionary(x => x.ID);
        var rows = items
            .GroupBy(x => { map.TryGetValue(x.RadnikID, out var w); return (Kanton: w?.Kanton ?? "Nepoznato", Opcina: w?.Opcina ?? "Nepoznato"); })
            .OrderBy(x => x.Key.Kanton).ThenBy(x => x.Key.Opcina)
            .Select(g => new[]
            {
                g.Key.Kanton, g.Key.Opcina, g.Count().ToString(), N(g.Sum(x => x.Bruto)), N(g.Sum(x => x.PIOradnik)),
                N(g.Sum(x => x.ZdravstvoRadnik)), N(g.Sum(x => x.NezaposlenostRadnik)), N(g.Sum(x => x.Porez)), N(g.Sum(x => x.NetoZaIsplatu))
            }).ToList();
        var doc = BaseDoc("REKAPITULACIJA PO OPĆINAMA / KANTONIMA", f, true, $"{Mjeseci[c.Mjesec]} {c.Godina}");
        doc.Blocks.Add(MakeTable(new[] { "Kanton", "Općina", "Radnika", "Bruto", "PIO", "Zdravstvo", "Nezaposl.", "Porez", "Za isplatu" }, rows, 8));
        Signatures(doc, f);
        Show(owner, doc, "Plate po općinama " + c.Period);
    }

    /// <summary>
    /// Groups items by the worker's bank, using "Nepoznata banka" when the worker is missing or has
    /// no bank, and orders groups by bank name. Each group lists one row per worker with the
    /// account looked up again from the map, followed by a subtotal row named after the bank.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintBanksAsync(Window owner, PayrollCalculation c, List<PayrollCalculationItem> items, List<PayrollWorker> workers)
    {
        var f = await GetCompanyInfoAsync();
        var map = workers.ToDictionary(x => x.ID);
        var rows = new List<string[]>();
        foreach (var g in items.GroupBy(x => { map.TryGetValue(x.RadnikID, out var w); return w?.Banka ?? "Nepoznata banka"; }).OrderBy(x => x.Key))
        {
            foreach (var x in g)
            {
                map.TryGetValue(x.RadnikID, out var w);
                rows.Add(new[] { g.Key, x.Radnik, w?.BrojRacuna ?? "", N(x.NetoZaIsplatu) });
            }
            rows.Add(new[] { g.Key + " — UKUPNO", "", "", N(g.Sum(x => x.NetoZaIsplatu)) });
        }
        var doc = BaseDoc("REKAPITULACIJA ZA BANKE", f, false, $"{Mjeseci[c.Mjesec]} {c.Godina}");
        doc.Blocks.Add(MakeTable(new[] { "Banka", "Radnik", "Račun", "Za isplatu" }, rows, 8));
        Signatures(doc, f);
        Show(owner, doc, "Rekapitulacija banke " + c.Period);
    }

    /// <summary>
    /// Produces one row per deduction across all items. The closing total is the sum of each item's
    /// ObustaveUkupno, not a sum of the listed rows.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintDeductionsAsync(Window owner, PayrollCalculation c, List<PayrollCalculationItem> items)
    {
        var f = await GetCompanyInfoAsync();
        var rows = new List<string[]>();
        foreach (var item in items)
            foreach (var o in item.Obustave)
                rows.Add(new[] { item.Radnik, o.VrstaNaziv, o.Naziv, o.Primatelj, o.BrojRacuna, N(o.Iznos) });
        rows.Add(new[] { "UKUPNO", "", "", "", "", N(items.Sum(x => x.ObustaveUkupno)) });
        var doc = BaseDoc("REKAPITULACIJA OBUSTAVA", f, true, $"{Mjeseci[c.Mjesec]} {c.Godina}");
        doc.Blocks.Add(MakeTable(new[] { "Radnik", "Vrsta", "Naziv", "Primatelj", "Račun", "Iznos" }, rows, 8));
        Signatures(doc, f);
        Show(owner, doc, "Obustave " + c.Period);
    }

    /// <summary>
    /// Lists only additions with UlaziUBruto false, one row per addition. The total uses each
    /// item's NaknadeVanBruto.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintAllowancesAsync(Window owner, PayrollCalculation c, List<PayrollCalculationItem> items)
    {
        var f = await GetCompanyInfoAsync();
        var rows = new List<string[]>();
        foreach (var item in items)
            foreach (var y in item.Prihodi.Where(y => !y.UlaziUBruto))
                rows.Add(new[] { item.Radnik, y.Naziv, N(y.Iznos), y.Opis });
        rows.Add(new[] { "UKUPNO", "", N(items.Sum(x => x.NaknadeVanBruto)), "" });
        var doc = BaseDoc("REKAPITULACIJA NAKNADA", f, false, $"{Mjeseci[c.Mjesec]} {c.Godina}");
        doc.Blocks.Add(MakeTable(new[] { "Radnik", "Naknada", "Iznos", "Opis" }, rows, 8));
        Signatures(doc, f);
        Show(owner, doc, "Naknade " + c.Period);
    }

    /// <summary>
    /// On-paper MIP-1023. The employer JIB comes from the tax report settings, falling back to the
    /// company JIB when blank. Part 1 aggregates all items, Part 2 has one row per item and Part 3
    /// sums the employer contributions. Unlike BuildMipXmlAsync, nothing is validated; missing data
    /// simply prints empty.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintMIP1023Async(Window owner, PayrollCalculation c, List<PayrollCalculationItem> items, List<PayrollWorker> workers)
    {
        var f = await GetCompanyInfoAsync();
        var taxSettings = await new PayrollService().GetTaxReportSettingsAsync();
        var map = workers.ToDictionary(x => x.ID);
        var doc = OfficialDoc("Obrazac MIP-1023", "Mjesečni izvještaj o isplaćenim plaćama, ostvarenim koristima i drugim oporezivim prihodima zaposlenika od nesamostalne djelatnosti, plaćenim doprinosima i akontaciji poreza na dohodak", $"Porezni period\n{c.Mjesec:00}/{c.Godina}");

        doc.Blocks.Add(OfficialSection("Dio 1 – Podaci o poslodavcu / isplatiocu i poreznom obvezniku"));
        doc.Blocks.Add(OfficialTable(new[] { "1) JIB/JMB poslodavca/isplatioca", "2) Naziv", "3) Šifra djelatnosti", "4) Broj zaposlenih", "5) Ukupan prihod", "6) Ukupni doprinosi", "7) Lični odbici", "8) Porez" }, new[] {
            new[] { string.IsNullOrWhiteSpace(taxSettings.JIB)?f.JIB:taxSettings.JIB, f.Naziv, taxSettings.SifraDjelatnosti, items.Count.ToString(), N(items.Sum(x=>x.Bruto)), N(items.Sum(x=>x.DoprinosiRadnik)), N(items.Sum(x=>x.LicniOdbitak)), N(items.Sum(x=>x.Porez)) }
        }, font: 6.1, headerFont: 5.7));

        doc.Blocks.Add(OfficialSection("Dio 2 – Podaci o isplaćenim plaćama i drugim oporezivim naknadama, obračunatim, obustavljenim i uplaćenim doprinosima i porezu"));
        // Rows are numbered from i + 1. The payment type defaults to "1" only when the worker is
        // missing or has no type. The benefits column is fixed at zero and total income repeats
        // Bruto. The factor is LicniOdbitak / 300, e.g. 450 gives 1,50 here via N, whereas the XML
        // writes three decimals. Worker-specific UT fields fall back to 0 or "".
        var rows = items.Select((x, i) => {
            map.TryGetValue(x.RadnikID, out var w);
            return new[] { (i+1).ToString(), w?.VrstaIsplate ?? "1", w?.JMBG ?? "", w?.SifraOpcine ?? "", c.DatumIsplate?.ToString("dd.MM.yyyy") ?? "", N(x.SatiRad), N(x.BolovanjePoslSati), N(x.Bruto), "0,00", N(x.Bruto), N(x.PIOradnik), x.Radnik, N(x.ZdravstvoRadnik), N(x.NezaposlenostRadnik), N(x.DoprinosiRadnik), N(x.Bruto-x.DoprinosiRadnik), N(x.LicniOdbitak/300m), N(x.LicniOdbitak), N(x.PoreznaOsnovica), N(x.Porez), N(w?.RadniSatiUT ?? 0), (w?.StepenUvecanja.ToString() ?? ""), (w?.SifraRadnogMjestaUT ?? ""), N(w?.DoprinosiPIOMIOzaUT ?? 0) };
        }).ToList();
        doc.Blocks.Add(OfficialTable(new[] { "1 Rb", "2 Vrsta", "3 JMB", "4 Općina", "5 Datum isplate", "6 Radni sati", "7 Sati bol.", "8 Bruto", "9 Koristi", "10 Uk.prihod", "11 PIO", "12 Ime i prezime", "13 ZO", "14 Nezap.", "15 Uk.dopr.", "16 Prihod-dopr.", "17 Faktor", "18 Lič.odbitak", "19 Osn.poreza", "20 Porez", "21 Sati UT", "22 Stepen", "23 Šifra RM UT", "24 PIO UT" }, rows, font: 4.15, headerFont: 3.9));

        doc.Blocks.Add(OfficialSection("Dio 3 – Doprinosi na teret poslodavca"));
        doc.Blocks.Add(OfficialTable(new[] { "25) PIO/MIO", "26) Zdravstveno", "27) Nezaposlenost", "28) Dodatni doprinosi ZO" }, new[] { new[] { N(items.Sum(x=>x.PIOPoslodavac)), N(items.Sum(x=>x.ZdravstvoPoslodavac)), N(items.Sum(x=>x.NezaposlenostPoslodavac)), "0,00" } }, font: 7, headerFont: 6.5));
        OfficialStatement(doc, "Upoznat sam sa sankcijama propisanim Zakonom o Poreznoj upravi FBiH i izjavljujem da su svi podaci navedeni u ovoj prijavi tačni, potpuni i jasni te potvrđujem da su svi porezi i doprinosi za ove zaposlenike uplaćeni.");
        Show(owner, doc, "MIP-1023 " + c.Period);
    }

    /// <summary>
    /// Validates everything first, in this order: the employer JIB digits, the activity code, the
    /// payment date, and then each item's worker, JMBG and municipality code. Any failure throws
    /// InvalidOperationException with a message naming the setting or worker. The XML tree is built
    /// only after all checks pass.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> BuildMipXmlAsync(PayrollCalculation c, List<PayrollCalculationItem> items, List<PayrollWorker> workers)
    {
        var f = await GetCompanyInfoAsync();
        var taxSettings = await new PayrollService().GetTaxReportSettingsAsync();
        var map = workers.ToDictionary(x => x.ID);
        var jib = MipDigits(string.IsNullOrWhiteSpace(taxSettings.JIB) ? f.JIB : taxSettings.JIB);
        // Non-digits are stripped before counting, so spaces or dashes in a stored JIB do not
        // cause a failure. Exactly 13 digits must remain.
        if (jib.Length != 13) throw new InvalidOperationException("MIP-1023: JIB poslodavca mora imati 13 cifara. Unesite ga u Plate → Podešenja → MIP/GIP podaci.");
        if (string.IsNullOrWhiteSpace(taxSettings.SifraDjelatnosti)) throw new InvalidOperationException("MIP-1023: nedostaje šifra osnovne djelatnosti. Unesite je u Plate → Podešenja → MIP/GIP podaci.");
        if (!c.DatumIsplate.HasValue) throw new InvalidOperationException("MIP-1023: obračun nema datum isplate. Kreirajte/izmijenite obračun sa datumom stvarne isplate.");
        // The per-item checks guarantee that map[x.RadnikID] inside Dio2 finds a worker and that
        // each JMBG yields 13 digits.
        foreach (var item in items)
        {
            if (!map.TryGetValue(item.RadnikID, out var w)) throw new InvalidOperationException("MIP-1023: radnik " + item.Radnik + " nije pronađen.");
            if (MipDigits(w.JMBG).Length != 13) throw new InvalidOperationException("MIP-1023: JMBG radnika " + item.Radnik + " mora imati 13 cifara.");
            // The municipality code must be exactly three characters, all digits: "077" passes,
            // while "77" and "0A7" fail.
            if (w.SifraOpcine.Length != 3 || !w.SifraOpcine.All(char.IsDigit)) throw new InvalidOperationException("MIP-1023: unesite 3-cifrenu šifru općine za radnika " + item.Radnik + ".");
        }

        XNamespace ns = _nsXml;
        // Today's date is used for the submission, entry and registration dates in the XML.
        var rb = DateTime.Today;
        DateTime periodOd = new DateTime(c.Godina, c.Mjesec, 1);
        // The last day of the period is the first of the next month minus one day. For example,
        // month 2 of 2024 gives 2024-02-01 to 2024-02-29.
        DateTime periodDo = periodOd.AddMonths(1).AddDays(-1);
        // The element order follows the nesting below: employer block, then the form with Dio1 to
        // Dio4 and the operation element. All names use the shared namespace.
        var root = new XElement(ns + "PaketniUvozObrazaca",
            new XElement(ns + "PodaciOPoslodavcu",
                new XElement(ns + "JIBPoslodavca", jib),
                new XElement(ns + "NazivPoslodavca", f.Naziv),
                new XElement(ns + "BrojZahtjeva", 1),
                new XElement(ns + "DatumPodnosenja", rb.ToString("yyyy-MM-dd"))),
            new XElement(ns + "Obrazac1023",
                new XElement(ns + "Dio1",
                    new XElement(ns + "JibJmb", jib),
                    new XElement(ns + "Naziv", f.Naziv),
                    new XElement(ns + "DatumUpisa", rb.ToString("yyyy-MM-dd")),
                    new XElement(ns + "BrojUposlenih", items.Count),
                    new XElement(ns + "PeriodOd", periodOd.ToString("yyyy-MM-dd")),
                    new XElement(ns + "PeriodDo", periodDo.ToString("yyyy-MM-dd")),
                    new XElement(ns + "SifraDjelatnosti", taxSettings.SifraDjelatnosti)),
                new XElement(ns + "Dio2",
                    items.Select(x =>
                    {
                        // The indexer cannot miss here because the validation loop already
                        // confirmed every RadnikID is present in the map.
                        var w = map[x.RadnikID];
                        return new XElement(ns + "PodaciOPrihodima",
                            new XElement(ns + "VrstaIsplate", string.IsNullOrWhiteSpace(w.VrstaIsplate) ? "1" : w.VrstaIsplate),
                            new XElement(ns + "Jmb", MipDigits(w.JMBG)),
                            new XElement(ns + "ImePrezime", x.Radnik),
                            new XElement(ns + "DatumIsplate", c.DatumIsplate!.Value.ToString("yyyy-MM-dd")),
                            new XElement(ns + "RadniSati", MipAmount(x.SatiRad)),
                            new XElement(ns + "RadniSatiBolovanje", MipAmount(x.BolovanjePoslSati)),
                            new XElement(ns + "BrutoPlaca", MipAmount(x.Bruto)),
                            new XElement(ns + "KoristiIDrugiOporeziviPrihodi", MipAmount(0)),
                            new XElement(ns + "UkupanPrihod", MipAmount(x.Bruto)),
                            new XElement(ns + "IznosPIO", MipAmount(x.PIOradnik)),
                            new XElement(ns + "IznosZO", MipAmount(x.ZdravstvoRadnik)),
                            new XElement(ns + "IznosNezaposlenost", MipAmount(x.NezaposlenostRadnik)),
                            new XElement(ns + "Doprinosi", MipAmount(x.DoprinosiRadnik)),
                            new XElement(ns + "PrihodUmanjenZaDoprinose", MipAmount(x.Bruto - x.DoprinosiRadnik)),
                            new XElement(ns + "FaktorLicnogOdbitka", MipFactor(x.LicniOdbitak/300m)),
                            new XElement(ns + "IznosLicnogOdbitka", MipAmount(x.LicniOdbitak)),
                            new XElement(ns + "OsnovicaPoreza", MipAmount(x.PoreznaOsnovica)),
                            new XElement(ns + "IznosPoreza", MipAmount(x.Porez)),
                            new XElement(ns + "RadniSatiUT", MipAmount(w.RadniSatiUT)),
                            new XElement(ns + "StepenUvecanja", w.StepenUvecanja),
                            new XElement(ns + "SifraRadnogMjestaUT", w.SifraRadnogMjestaUT ?? ""),
                            new XElement(ns + "DoprinosiPIOMIOzaUT", MipAmount(w.DoprinosiPIOMIOzaUT)),
                            new XElement(ns + "BeneficiraniStaz", w.BeneficiraniStaz.ToString().ToLowerInvariant()),
                            new XElement(ns + "OpcinaPrebivalista", w.SifraOpcine));
                    })),
                new XElement(ns + "Dio3",
                    new XElement(ns + "PIO", MipAmount(items.Sum(x=>x.PIOPoslodavac))),
                    new XElement(ns + "ZO", MipAmount(items.Sum(x=>x.ZdravstvoPoslodavac))),
                    new XElement(ns + "OsiguranjeOdNezaposlenosti", MipAmount(items.Sum(x=>x.NezaposlenostPoslodavac))),
                    new XElement(ns + "DodatniDoprinosiZO", MipAmount(0)),
                    new XElement(ns + "Prihod", MipAmount(items.Sum(x=>x.Bruto))),
                    new XElement(ns + "Doprinosi", MipAmount(items.Sum(x=>x.DoprinosiRadnik))),
                    new XElement(ns + "LicniOdbici", MipAmount(items.Sum(x=>x.LicniOdbitak))),
                    new XElement(ns + "Porez", MipAmount(items.Sum(x=>x.Porez)))),
                new XElement(ns + "Dio4IzjavaPoslodavca",
                    new XElement(ns + "JibJmbPoslodavca", jib),
                    new XElement(ns + "DatumUnosa", rb.ToString("yyyy-MM-dd")),
                    new XElement(ns + "NazivPoslodavca", f.Naziv)),
                new XElement(ns + "Dokument",
                    new XElement(ns + "Operacija", "Prijava_od_strane_poreznog_obveznika"))));
        // DisableFormatting serialises the tree as one line with no indentation.
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Annual form for one worker. The data pairs each monthly calculation with that worker's item.
    /// Company data is used directly, without the tax-settings JIB fallback used by the MIP forms.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintGip1022Async(Window owner, int godina, PayrollWorker worker, List<(PayrollCalculation c, PayrollCalculationItem x)> data)
    {
        var f = await GetCompanyInfoAsync();
        var doc = OfficialDoc("Obrazac GIP-1022", "Godišnji izvještaj o ukupno isplaćenim plaćama i drugim ličnim primanjima", $"Porezna godina\n1/1 – 31/12\n{godina}");

        doc.Blocks.Add(OfficialSection("Dio 1 – Podaci o poslodavcu / isplatiocu i poreznom obvezniku"));
        doc.Blocks.Add(OfficialTable(new[] { "1) JIB/JMB poslodavca/isplatioca", "2) Naziv", "3) Adresa sjedišta", "4) JMB zaposlenika", "5) Prezime i ime", "6) Adresa prebivališta" }, new[] { new[] { f.JIB, f.Naziv, (f.Adresa+" "+f.Mjesto).Trim(), worker.JMBG, worker.ImePrezime, (worker.Adresa+" "+worker.Grad).Trim() } }, font: 6.5, headerFont: 6));

        doc.Blocks.Add(OfficialSection("Dio 2 – Podaci o prihodima, doprinosima i porezu"));
        // Rows are ordered by calculation month. Column 1 is the payment month when a payment date
        // exists, otherwise the calculation month; column 2 is the "MM/yyyy" of the calculation.
        // Benefits in kind are fixed at zero and gross repeats Bruto.
        var rows2 = data.OrderBy(x=>x.c.Mjesec).Select(x => new[] { x.c.DatumIsplate?.Month.ToString() ?? x.c.Mjesec.ToString(), $"{x.c.Mjesec:00}/{x.c.Godina}", (string.IsNullOrWhiteSpace(worker.VrstaIsplate)?"1":worker.VrstaIsplate), N(x.x.Bruto),"0,00", N(x.x.Bruto), N(x.x.PIOradnik), N(x.x.ZdravstvoRadnik), N(x.x.NezaposlenostRadnik), N(x.x.DoprinosiRadnik), N(x.x.Bruto-x.x.DoprinosiRadnik), N(x.x.LicniOdbitak/300m), N(x.x.LicniOdbitak), N(x.x.PoreznaOsnovica), N(x.x.Porez), N(x.x.Neto), x.c.DatumIsplate?.ToString("dd.MM.yyyy") ?? "" }).ToList();
        // The totals row is added only when there is data. Its factor column is left blank while
        // the other amount columns are summed.
        if (data.Count > 0)
        {
            rows2.Add(new[] { "UKUPNO", "", "", N(data.Sum(x=>x.x.Bruto)), "0,00", N(data.Sum(x=>x.x.Bruto)), N(data.Sum(x=>x.x.PIOradnik)), N(data.Sum(x=>x.x.ZdravstvoRadnik)), N(data.Sum(x=>x.x.NezaposlenostRadnik)), N(data.Sum(x=>x.x.DoprinosiRadnik)), N(data.Sum(x=>x.x.Bruto-x.x.DoprinosiRadnik)), "", N(data.Sum(x=>x.x.LicniOdbitak)), N(data.Sum(x=>x.x.PoreznaOsnovica)), N(data.Sum(x=>x.x.Porez)), N(data.Sum(x=>x.x.Neto)), "" });
        }
        doc.Blocks.Add(OfficialTable(new[] { "1 Mjesec isplate", "2 Isplata za mj./god.", "3 Vrsta", "4 Prihod u novcu", "5 Prihod u stvarima", "6 Bruto", "7 PIO 17%", "8 ZO 12,5%", "9 Nezap. 1,5%", "10 Uk.dopr. 31%", "11 Plaća bez dop.", "12 Faktor", "13 Lični odbitak", "14 Osn.poreza", "15 Porez", "16 Neto za isplatu", "17 Datum uplate" }, rows2, font: 4.65, headerFont: 4.35));

        doc.Blocks.Add(OfficialSection("Dio 3 – Izjava poslodavca / isplatioca"));
        OfficialStatement(doc, "Upoznat sam sa sankcijama propisanim Zakonom o Poreznoj upravi FBiH i izjavljujem da su svi podaci navedeni u ovoj prijavi tačni, potpuni i jasni te potvrđujem da su svi porezi i doprinosi za ovog zaposlenika uplaćeni.");
        Show(owner, doc, $"GIP-1022 {worker.ImePrezime} {godina}");
    }

    /// <summary>
    /// Checks the employer JIB, the worker's JMBG and every payment date before building, throwing
    /// InvalidOperationException on the first failure. Rows are ordered by calculation month, and
    /// the totals element is built first and placed after the monthly rows inside Dio2.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> BuildGipXmlAsync(int godina, PayrollWorker worker, List<(PayrollCalculation c, PayrollCalculationItem x)> data)
    {
        var f = await GetCompanyInfoAsync();
        var taxSettings = await new PayrollService().GetTaxReportSettingsAsync();
        var jib = GipDigits(string.IsNullOrWhiteSpace(taxSettings.JIB) ? f.JIB : taxSettings.JIB);
        if (jib.Length != 13) throw new InvalidOperationException("GIP-1022: JIB poslodavca mora imati 13 cifara u Plate → Podešenja → MIP/GIP podaci.");
        var jmb = GipDigits(worker.JMBG);
        if (jmb.Length != 13) throw new InvalidOperationException("GIP-1022: JMBG radnika " + worker.ImePrezime + " mora imati 13 cifara.");
        // A single monthly calculation without a payment date aborts the whole export. That check
        // makes the null-forgiving accesses on DatumIsplate below safe.
        if (data.Any(x => !x.c.DatumIsplate.HasValue)) throw new InvalidOperationException("GIP-1022: jedan ili više mjesečnih obračuna nema datum isplate.");
        XNamespace ns = _nsXml;
        var rb = DateTime.Today;
        var rows = data.OrderBy(x => x.c.Mjesec).ToList();
        // Each total sums the same expression as the matching monthly element, e.g.
        // PlacaBezDoprinosa sums Bruto − DoprinosiRadnik per row. Because amounts are rounded only
        // after summing, totals can differ from the sum of the rounded monthly values.
        var ukupno = new XElement(ns + "Ukupno",
                new XElement(ns + "IznosPrihodaUNovcu", GipAmount(rows.Sum(x => x.x.Bruto))),
                new XElement(ns + "IznosPrihodaUStvarimaUslugama", GipAmount(0)),
                new XElement(ns + "BrutoPlaca", GipAmount(rows.Sum(x => x.x.Bruto))),
                new XElement(ns + "IznosZaPenzijskoInvalidskoOsiguranje", GipAmount(rows.Sum(x => x.x.PIOradnik))),
                new XElement(ns + "IznosZaZdravstvenoOsiguranje", GipAmount(rows.Sum(x => x.x.ZdravstvoRadnik))),
                new XElement(ns + "IznosZaOsiguranjeOdNezaposlenosti", GipAmount(rows.Sum(x => x.x.NezaposlenostRadnik))),
                new XElement(ns + "UkupniDoprinosi", GipAmount(rows.Sum(x => x.x.DoprinosiRadnik))),
                new XElement(ns + "PlacaBezDoprinosa", GipAmount(rows.Sum(x => x.x.Bruto - x.x.DoprinosiRadnik))),
                new XElement(ns + "IznosLicnogOdbitka", GipAmount(rows.Sum(x => x.x.LicniOdbitak))),
                new XElement(ns + "OsnovicaPoreza", GipAmount(rows.Sum(x => x.x.PoreznaOsnovica))),
                new XElement(ns + "IznosUplacenogPoreza", GipAmount(rows.Sum(x => x.x.Porez))),
                new XElement(ns + "NetoPlaca", GipAmount(rows.Sum(x => x.x.Neto))));
        var root = new XElement(ns + "PaketniUvozObrazaca",
            new XElement(ns + "PodaciOPoslodavcu",
                new XElement(ns + "JIBPoslodavca", jib),
                new XElement(ns + "NazivPoslodavca", f.Naziv),
                new XElement(ns + "BrojZahtjeva", 1),
                new XElement(ns + "DatumPodnosenja", rb.ToString("yyyy-MM-dd"))),
            new XElement(ns + "Obrazac1022",
                new XElement(ns + "Dio1PodaciOPoslodavcuIPoreznomObvezniku",
                    new XElement(ns + "JIBJMBPoslodavca", jib),
                    new XElement(ns + "Naziv", f.Naziv),
                    new XElement(ns + "AdresaSjedista", string.IsNullOrWhiteSpace(taxSettings.Adresa)?(f.Adresa+" "+f.Mjesto).Trim():taxSettings.Adresa),
                    new XElement(ns + "JMBZaposlenika", jmb),
                    new XElement(ns + "ImeIPrezime", worker.ImePrezime),
                    new XElement(ns + "AdresaPrebivalista", (worker.Adresa+" "+worker.Grad).Trim()),
                    new XElement(ns + "PoreznaGodina", godina),
                    new XElement(ns + "PeriodOd", $"{godina}-01-01"),
                    new XElement(ns + "PeriodDo", $"{godina}-12-31")),
                new XElement(ns + "Dio2PodaciOPrihodimaDoprinosimaIPorezu",
                    rows.Select(x => new XElement(ns + "PodaciOPrihodimaDoprinosimaIPorezu",
                        new XElement(ns + "Mjesec", x.c.DatumIsplate!.Value.Month),
                        new XElement(ns + "IsplataZaMjesecIGodinu", $"{x.c.Mjesec:00}/{x.c.Godina}"),
                        new XElement(ns + "VrstaIsplate", string.IsNullOrWhiteSpace(worker.VrstaIsplate)?"1":worker.VrstaIsplate),
                        new XElement(ns + "IznosPrihodaUNovcu", GipAmount(x.x.Bruto)),
                        new XElement(ns + "IznosPrihodaUStvarimaUslugama", GipAmount(0)),
                        new XElement(ns + "BrutoPlaca", GipAmount(x.x.Bruto)),
                        new XElement(ns + "IznosZaPenzijskoInvalidskoOsiguranje", GipAmount(x.x.PIOradnik)),
                        new XElement(ns + "IznosZaZdravstvenoOsiguranje", GipAmount(x.x.ZdravstvoRadnik)),
                        new XElement(ns + "IznosZaOsiguranjeOdNezaposlenosti", GipAmount(x.x.NezaposlenostRadnik)),
                        new XElement(ns + "UkupniDoprinosi", GipAmount(x.x.DoprinosiRadnik)),
                        new XElement(ns + "PlacaBezDoprinosa", GipAmount(x.x.Bruto-x.x.DoprinosiRadnik)),
                        new XElement(ns + "FaktorLicnihOdbitakaPremaPoreznojKartici", GipFactor(x.x.LicniOdbitak/300m)),
                        new XElement(ns + "IznosLicnogOdbitka", GipAmount(x.x.LicniOdbitak)),
                        new XElement(ns + "OsnovicaPoreza", GipAmount(x.x.PoreznaOsnovica)),
                        new XElement(ns + "IznosUplacenogPoreza", GipAmount(x.x.Porez)),
                        new XElement(ns + "NetoPlaca", GipAmount(x.x.Neto)),
                        new XElement(ns + "DatumUplate", x.c.DatumIsplate!.Value.ToString("yyyy-MM-dd")))),
                    ukupno),
                new XElement(ns + "Dio3IzjavaPoslodavcaIsplatioca",
                    new XElement(ns + "JIBJMBPoslodavca", jib),
                    new XElement(ns + "DatumUnosa", rb.ToString("yyyy-MM-dd")),
                    new XElement(ns + "NazivPoslodavca", f.Naziv)),
                new XElement(ns + "Dokument", new XElement(ns + "Operacija", "Novi"))));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString(SaveOptions.DisableFormatting);
    }


    /// <summary>
    /// Grey bordered heading paragraph, slightly larger than OfficialSection: 9pt text, 4-unit
    /// padding and a 5-unit top margin.
    /// </summary>
    private static Paragraph Section(string t) => new Paragraph(new Run(t)) { FontSize = 9, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Background = Brushes.Gainsboro, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Padding = new Thickness(4), Margin = new Thickness(0, 5, 0, 0) };

    /// <summary>
    /// Cover sheet for a MIP-1023 submission on a portrait OfficialDoc with an empty period cell.
    /// The form count is fixed at "1" and the medium checkbox is preset to electronic. In the date
    /// format, the "/" is the current culture's date separator placeholder, so the printed
    /// separator follows that culture.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintMipSpecificationAsync(Window owner, PayrollCalculation c, List<PayrollCalculationItem> items)
    {
        var f = await GetCompanyInfoAsync();
        var taxSettings = await new PayrollService().GetTaxReportSettingsAsync();
        var doc = OfficialDoc("Specifikacija", "Specifikacija za podnošenje obrasca MIP-1023", "", false);

        doc.Blocks.Add(OfficialKeyValue(
            ("JIB poslodavca", string.IsNullOrWhiteSpace(taxSettings.JIB)?f.JIB:taxSettings.JIB),
            ("Naziv poslodavca", f.Naziv),
            ("Ukupan broj obrazaca MIP-1023", "1"),
            ("Za porezni period mjesec/godina", $"{c.Mjesec:00}/{c.Godina}"),
            ("Ukupan broj zaposlenih", items.Count.ToString()),
            ("Medij", "☒ Elektronski     ☐ Papirni obrasci"),
            ("Kontakt poslodavca (telefon, e-mail)", f.Telefon),
            ("Datum predaje (dd/mm/gggg)", DateTime.Today.ToString("dd/MM/yyyy")),
            ("Prezime i ime ovlaštenog lica/osobe – podnosioca", f.OdgovornoLice),
            ("Potpis ovlaštenog lica/osobe", "____________________________")
        ));
        Show(owner, doc, "Specifikacija MIP-1023 " + c.Period);
    }

    /// <summary>
    /// Cover sheet for GIP-1022. The number of forms is printed exactly as the caller passes it;
    /// nothing here counts workers.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintGipSpecificationAsync(Window owner, int godina, int brojObrazaca)
    {
        var f = await GetCompanyInfoAsync();
        var taxSettings = await new PayrollService().GetTaxReportSettingsAsync();
        var doc = OfficialDoc("Specifikacija", "Specifikacija za podnošenje obrazaca GIP-1022", "", false);

        doc.Blocks.Add(OfficialKeyValue(
            ("JIB poslodavca", string.IsNullOrWhiteSpace(taxSettings.JIB)?f.JIB:taxSettings.JIB),
            ("Naziv poslodavca", f.Naziv),
            ("Ukupan broj predatih obrazaca", brojObrazaca.ToString()),
            ("Medij", "☒ Elektronski     ☐ Papirni obrasci"),
            ("Datum predaje (dd/mm/gggg)", DateTime.Today.ToString("dd/MM/yyyy")),
            ("Prezime i ime ovlaštenog lica/osobe – podnosioca", f.OdgovornoLice),
            ("Potpis ovlaštenog lica/osobe", "____________________________")
        ));
        Show(owner, doc, $"Specifikacija GIP-1022 {godina}");
    }

    /// <summary>
    /// Annual payroll ledger for one worker in landscape. Page padding is reduced to 16 after
    /// OfficialDoc has built the page.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintOlp1021Async(Window owner, int godina, PayrollWorker w, List<(PayrollCalculation c, PayrollCalculationItem x)> data)
    {
        var f = await GetCompanyInfoAsync();
        var doc = OfficialDoc("Obrazac OLP-1021", "Obračunski list plaća", $"Porezni period\n1/1 – 31/12\n{godina}", landscape:true);
        doc.PagePadding = new Thickness(16);

        doc.Blocks.Add(OfficialSection("Dio 1 – Podaci o poslodavcu / isplatiocu i poreznom obvezniku"));
        var dio1 = new Table { CellSpacing=0,Margin=new Thickness(0,0,0,2) };
        dio1.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        dio1.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var trg=new TableRowGroup();dio1.RowGroups.Add(trg);
        // Row prints each label and its value in the same bold cell, separated by a line break,
        // with two label/value cells per row.
        void Row(string l1, string v1, string l2, string v2)
        {
            var r=new TableRow();
            r.Cells.Add(OfficialCell(l1+"\n"+v1,true,TextAlignment.Left,Brushes.White,7.3));
            r.Cells.Add(OfficialCell(l2+"\n"+v2,true,TextAlignment.Left,Brushes.White,7.3));
            trg.Rows.Add(r);
        }
        Row("1) JIB/JMB poslodavca/isplatioca",f.JIB,"4) JMB zaposlenika",w.JMBG);
        Row("2) Naziv",f.Naziv,"5) Ime",w.ImePrezime);
        Row("3) Adresa",(f.Adresa+" "+f.Mjesto).Trim(),"6) Adresa",(w.Adresa+" "+w.Grad).Trim());
        doc.Blocks.Add(dio1);

        doc.Blocks.Add(OfficialSection("Dio 2 – Podaci o isplaćenim plaćama i drugim oporezivim naknadama, obračunatim, obustavljenim i uplaćenim doprinosima i porezu"));
        // Entries are ordered by payment date, or by the first day of the calculation month when
        // the date is missing, and numbered from 1. The total contribution rate is fixed text.
        // Below ten entries, blank rows of 17 empty strings (one per header) are added until there
        // are ten; longer lists get no padding.
        var rows = data.OrderBy(x=>x.c.DatumIsplate ?? new DateTime(x.c.Godina,x.c.Mjesec,1)).Select((x,i)=>new[]{ (i+1).ToString(), x.c.DatumIsplate?.ToString("dd.MM.yyyy") ?? "", string.IsNullOrWhiteSpace(w.VrstaIsplate)?"1":w.VrstaIsplate, N(x.x.Bruto),"0,00", N(x.x.Bruto),"31,00", N(x.x.PIOradnik), N(x.x.ZdravstvoRadnik), N(x.x.NezaposlenostRadnik), N(x.x.DoprinosiRadnik), N(x.x.Bruto-x.x.DoprinosiRadnik), N(x.x.LicniOdbitak/300m), N(x.x.LicniOdbitak), N(x.x.PoreznaOsnovica), N(x.x.Porez), N(x.x.Neto) }).ToList();
        while(rows.Count<10) rows.Add(Enumerable.Repeat("",17).ToArray());
        doc.Blocks.Add(OfficialTable(new[] { "1) Red.br.","2) Datum isplate","3) Vrsta isplate","4) Prihod u KM","5) Prihod u stvarima ili uslugama","6) Bruto plaća (4+5)","7) Ukupna stopa za doprinose","8) PIO/MIO","9) Zdravstveno","10) Nezaposlenost","11) Ukupni doprinosi (8+9+10)","12) Neto plaća (6-11)","13) Faktor ličnog odbitka","14) Iznos ličnog odbitka","15) Osnovica poreza (12-14)","16) Iznos poreza (15×0,1)","17) Iznos plaće za isplatu (12-16)" }, rows, font:4.45, headerFont:4.05));

        // Instruction text printed in a bordered box under the table.
        var uputa = "Uputstvo: Ovaj obrazac služi poslodavcima/isplatiocima za vođenje evidencije o isplaćenim plaćama i drugim oporezivim naknadama i obračunatim, obustavljenim i uplaćenim doprinosima iz osnovice i mjesečnim akontacijama poreza na dohodak za svakog zaposlenika pojedinačno. Podaci se unose hronološki za svaku isplatu posebno u toku poreznog perioda, sabiraju se mjesečno i unose u obrazac GIP-1022.";
        doc.Blocks.Add(new Paragraph(new Run(uputa)){FontSize=6.2,Margin=new Thickness(0,2,0,0),BorderBrush=Brushes.Black,BorderThickness=new Thickness(1),Padding=new Thickness(3)});
        Show(owner, doc, $"OLP-1021 {w.ImePrezime} {godina}");
    }

    /// <summary>
    /// Single-worker, single-month form. Unlike the slip, the worker object is required here,
    /// because its fields are read without null checks. The employer JIB again prefers the tax
    /// settings.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintPmip1024Async(Window owner, PayrollCalculation c, PayrollCalculationItem x, PayrollWorker w)
    {
        var f = await GetCompanyInfoAsync();
        var taxSettings = await new PayrollService().GetTaxReportSettingsAsync();
        var doc = OfficialDoc("Obrazac PMIP-1024", "Pojedinačni mjesečni izvještaj o isplaćenim plaćama, obračunatim i uplaćenim doprinosima i porezu na dohodak od nesamostalne djelatnosti", $"Porezni period\n{c.Mjesec:00}/{c.Godina}");

        doc.Blocks.Add(OfficialSection("Dio 1 – Podaci o poslodavcu / isplatiocu i poreznom obvezniku"));
        // The operation column is fixed text with the data-change box pre-ticked, and the
        // contribution payment type is left blank.
        doc.Blocks.Add(OfficialTable(new[] { "1) JIB/JMB","2) Naziv","3) Šifra djelatnosti","4) Operacija","5) Vrsta uplate doprinosa" }, new[] { new[] { string.IsNullOrWhiteSpace(taxSettings.JIB)?f.JIB:taxSettings.JIB,f.Naziv,taxSettings.SifraDjelatnosti,"☐ Dodavanje  ☒ Izmjena/podaci  ☐ Brisanje  ☐ Prijava uplate  ☐ Prijava prije MIP","" } }, font:6, headerFont:5.5));

        doc.Blocks.Add(OfficialSection("Dio 2 – Podaci o isplaćenim plaćama i drugim oporezivim naknadama, obračunatim, obustavljenim i uplaćenim doprinosima i porezu"));
        // Uses the same 24 columns as Part 2 of MIP-1023, with row number "1" and the worker's own
        // name instead of the item's.
        var row = new[]{ "1", string.IsNullOrWhiteSpace(w.VrstaIsplate)?"1":w.VrstaIsplate, w.JMBG, w.SifraOpcine, c.DatumIsplate?.ToString("dd.MM.yyyy") ?? "", N(x.SatiRad), N(x.BolovanjePoslSati), N(x.Bruto),"0,00", N(x.Bruto), N(x.PIOradnik), w.ImePrezime, N(x.ZdravstvoRadnik), N(x.NezaposlenostRadnik), N(x.DoprinosiRadnik), N(x.Bruto-x.DoprinosiRadnik), N(x.LicniOdbitak/300m), N(x.LicniOdbitak), N(x.PoreznaOsnovica), N(x.Porez), N(w.RadniSatiUT), w.StepenUvecanja.ToString(), w.SifraRadnogMjestaUT, N(w.DoprinosiPIOMIOzaUT) };
        doc.Blocks.Add(OfficialTable(new[] { "1 Rb","2 Vrsta","3 JMB","4 Općina","5 Datum","6 Radni sati","7 Bolovanje","8 Bruto","9 Koristi","10 Uk.prihod","11 PIO","12 Ime i prezime","13 ZO","14 Nezap.","15 Uk.dopr.","16 Prihod-dopr.","17 Faktor","18 Lič.odbitak","19 Osn.poreza","20 Porez","21 Sati UT","22 Stepen","23 Šifra RM UT","24 PIO UT" }, new[] { row }, font:4.15, headerFont:3.9));

        doc.Blocks.Add(OfficialSection("Dio 3 – Doprinosi na teret poslodavca za zaposlenika iz dijela 2"));
        doc.Blocks.Add(OfficialTable(new[] { "25) PIO/MIO","26) Zdravstveno","27) Nezaposlenost","28) Dodatni doprinosi ZO" }, new[] { new[] { N(x.PIOPoslodavac),N(x.ZdravstvoPoslodavac),N(x.NezaposlenostPoslodavac),"0,00" } }, font:7, headerFont:6.5));
        OfficialStatement(doc, "Upoznat sam sa sankcijama propisanim Zakonom o Poreznoj upravi FBiH i izjavljujem da su svi podaci navedeni u ovoj prijavi tačni, potpuni i jasni te potvrđujem da su porez i/ili doprinosi za ovog zaposlenika iskazani u dijelu 2. uplaćeni.");
        Show(owner, doc, "PMIP-1024 " + w.ImePrezime + " " + c.Period);
    }

    /// <summary>
    /// Compares payroll totals with the payment orders. The pension, health and unemployment totals
    /// add the employee and employer shares together; net, tax and deductions come from the items
    /// alone.
    /// </summary>
    public static async System.Threading.Tasks.Task PrintControlAsync(Window owner, PayrollCalculation c, List<PayrollCalculationItem> items, List<PayrollVirman> virmani)
    {
        var f = await GetCompanyInfoAsync();
        decimal pio = items.Sum(x => x.PIOradnik + x.PIOPoslodavac), zdr = items.Sum(x => x.ZdravstvoRadnik + x.ZdravstvoPoslodavac), nez = items.Sum(x => x.NezaposlenostRadnik + x.NezaposlenostPoslodavac), porez = items.Sum(x => x.Porez), neto = items.Sum(x => x.NetoZaIsplatu), obus = items.Sum(x => x.ObustaveUkupno);
        // Sums Iznos over the payment orders whose TipUplate exactly matches one of the given
        // codes. Health accepts both "ZDR" and "ZDR_SOL", and unemployment both "NEZ" and
        // "NEZ_FED". Orders with any other code count nowhere.
        decimal V(string[] tip) => virmani.Where(x => tip.Contains(x.TipUplate)).Sum(x => x.Iznos);
        // Each row evaluates V twice with the same codes: once for the display and once for the
        // status check.
        var rows = new[] {
            new[] { "Neto za isplatu", N(neto), N(V(new[]{"NETO"})), Ok(neto,V(new[]{"NETO"})) },
            new[] { "PIO/MIO", N(pio), N(V(new[]{"PIO"})), Ok(pio,V(new[]{"PIO"})) },
            new[] { "Zdravstvo", N(zdr), N(V(new[]{"ZDR","ZDR_SOL"})), Ok(zdr,V(new[]{"ZDR","ZDR_SOL"})) },
            new[] { "Nezaposlenost", N(nez), N(V(new[]{"NEZ","NEZ_FED"})), Ok(nez,V(new[]{"NEZ","NEZ_FED"})) },
            new[] { "Porez", N(porez), N(V(new[]{"POREZ"})), Ok(porez,V(new[]{"POREZ"})) },
            new[] { "Obustave", N(obus), N(V(new[]{"OBUS"})), Ok(obus,V(new[]{"OBUS"})) }
        };
        var doc = BaseDoc("KONTROLNI IZVJEŠTAJ", f, false, $"Platne liste ↔ virmani • {Mjeseci[c.Mjesec]} {c.Godina}");
        doc.Blocks.Add(MakeTable(new[] { "Stavka", "Iz obračuna", "Iz virmana", "Status" }, rows, 9));
        Signatures(doc, f);
        Show(owner, doc, "Kontrolni izvještaj " + c.Period);
    }

    /// <summary>
    /// A difference strictly below 0.02 counts as a match. For example, 100.00 against 100.01 gives
    /// "OK", while 100.00 against 100.05 gives "RAZLIKA 0,05". A difference of exactly 0.02 is
    /// reported.
    /// </summary>
    private static string Ok(decimal a, decimal b) => Math.Abs(a - b) < 0.02m ? "OK" : "RAZLIKA " + N(Math.Abs(a - b));

    /// <summary>
    /// Null or blank input gives "—", and input of seven characters or fewer is returned unchanged.
    /// Longer input keeps the first seven characters followed by six asterisks, whatever its
    /// length; a 13-character value therefore stays 13 characters long.
    /// </summary>
    private static string Mask(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "—";
        if (s.Length <= 7) return s;
        return s[..7] + "******";
    }
}
