/*
 * Builds a VAT purchase or supply book for one tax month and writes it as a single-sheet .xlsx
 * file without any spreadsheet library. ExportAsync checks the company PDV number, month and file
 * number, then filters and sorts the rows and fills a list of CellRow values. That list holds an
 * empty row, eight metadata rows, another empty row, the column headers, one row per document, a
 * totals row and a row-count row. WriteXlsx then zips the minimal OpenXML parts and turns each
 * non-null Cell into an inline string or a numeric value. Amounts and partner identifiers come
 * from UioEvidenceExportService.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using talriNix.Models;

namespace talriNix.Services;

public static class VatBookExcelService
{
    /// <summary>
    /// Year 2031, month 3, purchases and fileNo 1 give the suffix _3103_1_01.xlsx; the year keeps
    /// only its last two digits.
    /// </summary>
    public static string SuggestedFileName(string pdv12, int year, int month, bool purchases,int fileNo=1)
    => $"{pdv12}_{year % 100:00}{month:00}_{(purchases ? 1 : 2)}_{fileNo:00}.xlsx";

    /// <summary>
    /// Only tip "U" selects purchases; every other value produces the supply book.
    /// </summary>
    public static async Task ExportAsync(string path, string tip, IReadOnlyList<VatBookRow> rows, int year, int month,int fileNo=1)
    {
        var purchases = tip == "U";
        var pdv = await UioEvidenceExportService.GetCompanyPdvNumberAsync();
        // The number must be exactly twelve digits, because it goes into the metadata rows and the
        // sheet name.
        if (!Regex.IsMatch(pdv, "^[0-9]{12}$")) throw new InvalidOperationException("Excel KUF/KIF nije moguće kreirati: u Firma / memorandum → Podaci firme unesite 12-cifreni PDV broj.");
        if (month < 1 || month > 12) throw new InvalidOperationException("Odaberite poreski mjesec.");
        if (fileNo < 1 || fileNo > 99) throw new InvalidOperationException("Redni broj fajla mora biti 01-99.");
        var period = $"{year % 100:00}{month:00}";
        // A row is kept when either its Dio or the month of its invoice date equals the chosen
        // month, so it can be kept by one test alone.
        var sel = rows.Where(x => x.Dio == month || x.DatFak.Month == month).ToList();
        if (sel.Count == 0) throw new InvalidOperationException("Nema stavki za izabrani poreski period.");
        // Purchases are listed by ascending Rbr and supplies by descending Rbr.
        sel = purchases
            ? sel.OrderBy(x => x.Rbr).ToList()
            : sel.OrderByDescending(x => x.Rbr).ToList();
        var t = new List<CellRow>();
        // This empty row becomes sheet row 1, so the metadata fills rows 2 to 9, the headers land
        // on row 11 and the data starts on row 12.
        t.Add(new CellRow());
        t.Add(Meta("PDV broj obveznika koji podnosi fajl", pdv));
        t.Add(Meta("Poreski period za koji se podnosi fajl", period));
        t.Add(Meta("Tip fajla", purchases ? "1" : "2"));
        t.Add(Meta("Redni broj fajla u periodu", fileNo.ToString("00", CultureInfo.InvariantCulture)));
        t.Add(Meta("Datum kreiranja fajla", DateTime.Now.ToString("yyyy-MM-dd")));
        t.Add(Meta("Vrijeme kreiranja fajla", DateTime.Now.ToString("HH:mm:ss")));
        t.Add(Meta("Podnosilac fajla", "13"));
        t.Add(Meta("Datum podnosenja", ""));
        t.Add(new CellRow());
        if (purchases)
        {
        t.Add(RowStrings("Poreski period","Redni broj iz knjige nabavki","Tip fakture","Broj fakture ili dokumenta","Datum fakture ili dokumenta","Datum prijema fakture ili dokumenta","Naziv dobavljaca i sjediste","PDV broj dobavljaca","JIB broj dobavljaca","Iznos fakture ili dokumenta, bez PDV-a","Iznos fakture ili dokumenta, sa PDV-om","Iznos pausalne naknade","Iznos ulaznog PDV-a","Ulazni PDV koji se moze odbiti","Ulazni PDV koji se ne moze odbiti","Ulazni PDV koji se ne moze odbiti, a koji se unosi u polje 32 PDV prijave","Ulazni PDV koji se ne moze odbiti, a koji se unosi u polje 33 PDV prijave","Ulazni PDV koji se ne moze odbiti, a koji se unosi u polje 34 PDV prijave"));
        foreach (var x in sel)
        {
        // PurchaseAmounts must return at least nine values; indices 0 to 8 fill the nine amount
        // columns in header order.
        var ids=UioEvidenceExportService.PartnerIds(x,x.TipFak=="U");
        var a = UioEvidenceExportService.PurchaseAmounts(x);
        t.Add(Row(S(period),S(x.Rbr.ToString(CultureInfo.InvariantCulture)),S(UioEvidenceExportService.UioDocumentType(x,true)),S(x.BrFak),S(x.DatFak.ToString("dd.MM.yyyy")),S(x.Datum.ToString("dd.MM.yyyy")),S(PartnerWithAddress(x)),S(ids.Item1),S(ids.Item2),N(a[0]),N(a[1]),N(a[2]),N(a[3]),N(a[4]),N(a[5]),N(a[6]),N(a[7]),N(a[8])));
        }
                var av = sel.Select(UioEvidenceExportService.PurchaseAmounts).ToList();
         t.Add(Row(null,null,null,null,null,null,null,null,S("UKUPNO:"),N(av.Sum(a=>a[0])),N(av.Sum(a=>a[1])),N(av.Sum(a=>a[2])),N(av.Sum(a=>a[3])),N(av.Sum(a=>a[4])),N(av.Sum(a=>a[5])),N(av.Sum(a=>a[6])),N(av.Sum(a=>a[7])),N(av.Sum(a=>a[8]))));
       }
       else
       {
       t.Add(RowStrings("Poreski period","Redni broj iz knjige isporuke","Tip fakture","Broj fakture ili dokumenta","Datum fakture ili dokumenta","Naziv kupca i sjediste","PDV broj kupca","JIB broj kupca","Iznos fakture ili dokumenta","Iznos interne fakture u vanposlovne svrhe","Iznos fakture za izvozne isporuke, na osnovu izvoznik carinskih isprava","Iznos fakture za ostale isporuke oslobodjene placanja PDV-a","Osnovica za obracun PDV-a za isporuku izvrsenu registrovanom obvezniku PDV-a","Iznos izlaznog PDV-a za isporuku izvrsenu registrovanom obvezniku PDV-a","Osnovica za obracun PDV-a za isporuku izvrsenu licu koje nije registrovani obveznik PDV-a","Iznos izlaznog PDV-a za isporuku izvrsenu licu koje nije registrovani obveznik PDV-a","Iznos izlaznog PDV-a koji se unosi u polje 32 PDV prijave","Iznos izlaznog PDV-a koji se unosi u polje 33 PDV prijave","Iznos izlaznog PDV-a koji se unosi u polje 34 PDV prijave"));
       foreach (var x in sel)
       {
        // SupplyAmounts must return at least eleven values for the eleven amount columns.
        var ids=UioEvidenceExportService.PartnerIds(x,x.TipFak=="I");
        var a = UioEvidenceExportService.SupplyAmounts(x);
        t.Add(Row(S(period),S(x.Rbr.ToString(CultureInfo.InvariantCulture)),S(UioEvidenceExportService.UioDocumentType(x,false)),S(x.BrFak),S(x.DatFak.ToString("dd.MM.yyyy")),S(PartnerWithAddress(x)),S(ids.Item1),S(ids.Item2),N(a[0]),N(a[1]),N(a[2]),N(a[3]),N(a[4]),N(a[5]),N(a[6]),N(a[7]),N(a[8]),N(a[9]),N(a[10])));        }
                var av = sel.Select(UioEvidenceExportService.SupplyAmounts).ToList();
        t.Add(Row(null,null,null,null,null,null,null,S("UKUPNO:"),N(av.Sum(a=>a[0])),N(av.Sum(a=>a[1])),N(av.Sum(a=>a[2])),N(av.Sum(a=>a[3])),N(av.Sum(a=>a[4])),N(av.Sum(a=>a[5])),N(av.Sum(a=>a[6])),N(av.Sum(a=>a[7])),N(av.Sum(a=>a[8])),N(av.Sum(a=>a[9])),N(av.Sum(a=>a[10]))));
        }
        // The value goes to column D, the same place Meta puts its values, and counts only
        // document rows, not the totals row.
        t.Add(Row(S("Ukupan broj redova"), null,null,S(sel.Count.ToString(CultureInfo.InvariantCulture))));
        // The sheet is named after this CSV-style name, which has the same shape as
        // SuggestedFileName but with a .csv extension.
        var csvName = $"{pdv}_{period}_{(purchases ? 1 : 2)}_{fileNo:00}.csv";
        WriteXlsx(path, t, csvName);
    }
    private static string PartnerWithAddress(VatBookRow x)
    {
        var n = (x.KomitentNaziv ?? "").Trim();
        var a = (x.KomitentAdresa ?? "").Trim();
        // A blank address still leaves the separator, so "Name" with no address gives "Name, ".
        return string.IsNullOrWhiteSpace(a) ? n + ", " : n + ", " + a;
    }

    private static Cell S(string s) => new(s ?? "");
    /// <summary>
    /// The text is null here; WriteXlsx checks Number first, so it never reads this text.
    /// </summary>
    private static Cell N(decimal d) => new(null!, d);
    private static CellRow Row(params Cell[] x) => new(x);
    private static CellRow RowStrings(params string[] x) => new(x.Select(S));
    /// <summary>
    /// The label goes to column A and the value to column D, with B and C left empty.
    /// </summary>
    private static CellRow Meta(string label, string value) => Row(S(label), null, null, S(value));
    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities, so the text can go
    /// into XML element content and attribute values.
    /// </summary>
    private static string X(string s) => SecurityElement.Escape(s ?? "") ?? "";

    private sealed class CellRow : List<Cell>
    {
        public CellRow()
        {
        }

        public CellRow(IEnumerable<Cell> x) : base(x)
        {
        }
    }

    /// <summary>
    /// A non-null Number makes the cell numeric; otherwise Text is written as an inline string.
    /// </summary>
    private sealed record Cell(string Text, decimal? Number = null);

    private static void WriteXlsx(string path, List<CellRow> rows, string sheet)
    {
        // The using declarations dispose the archive before the file stream, and the archive
        // finishes the zip only when it is disposed.
        using var fs = File.Create(path);
        using var z = new ZipArchive(fs, ZipArchiveMode.Create);
        Add(z, "[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Add(z, "_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Add(z, "xl/workbook.xml",
            $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"{X(sheet)}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Add(z, "xl/_rels/workbook.xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        var sb = new StringBuilder(
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (int r = 0; r < rows.Count; r++)
        {
            // Row numbers are 1-based, and an empty CellRow still writes an empty row element so
            // the rows that follow keep their positions.
            sb.Append($"<row r=\"{r + 1}\">");
            for (int c = 0; c < rows[r].Count; c++)
            {
                var cell = rows[r][c];
                // Null cells are left out entirely, which leaves gaps in a row such as B and C in
                // the metadata rows.
                if (cell == null) continue;
                string col = Col(c) + (r + 1);
                if (cell.Number is not null)
                    sb.Append(
                        $"<c r=\"{col}\"><v>{cell.Number.Value.ToString("0.00", CultureInfo.InvariantCulture)}</v></c>");
                else
                    sb.Append($"<c r=\"{col}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{X(cell.Text)}</t></is></c>");
            }

            sb.Append("</row>");
        }

        sb.Append("</sheetData></worksheet>");
        Add(z, "xl/worksheets/sheet1.xml", sb.ToString());
    }

    /// <summary>
    /// Converts a zero-based column index to letters in bijective base 26: 0 gives A, 25 gives Z,
    /// 26 gives AA (remainder 0, then 26/26-1 = 0 gives A) and 27 gives AB.
    /// </summary>
    private static string Col(int n)
    {
        var s = "";
        do
        {
            s = (char)('A' + n % 26) + s;
            n = n / 26 - 1;
        } while (n >= 0);

        return s;
    }

    private static void Add(ZipArchive z, string name, string text)
    {
        // The writer is disposed before the next CreateEntry. In Create mode the archive allows
        // only one open entry stream at a time. UTF8Encoding(false) writes no byte-order mark.
        using var sw = new StreamWriter(z.CreateEntry(name, CompressionLevel.Fastest).Open(), new UTF8Encoding(false));
        sw.Write(text);
    }
}
