/*
 * Reads workers to import from a MIP-1023 XML return, an .xlsx workbook or a delimited text file,
 * turns each into an ImportWorkerRow and checks it. Read picks the reader by extension. The XML
 * reader maps elements directly, while the Excel and CSV readers produce raw string rows that
 * FromTable maps through a normalized header row. Validate then sets each row's status from its
 * name and JMBG, and MarkExisting marks "Novi" rows whose JMBG is already known or repeated in the
 * file. ToModels builds a worker and a contract from a row plus caller defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using talriNix.Models;

namespace talriNix.Services;

/// <summary>Import radnika iz obrasca MIP-1023 (XML) — i opcionalno CSV/XLSX.</summary>
public static class PayrollWorkerImportService
{
    /// <summary>
    /// Invalid rows are still returned, with Status and Poruka set; exceptions come from the
    /// readers themselves, for example for an unsupported extension, a table with no data row or an
    /// XML file without workers.
    /// </summary>
    public static List<ImportWorkerRow> Read(string path)
    {
        // The extension is lowercased, so ".XLSX" and ".xlsx" take the same branch.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var rows = ext switch
        {
            ".xml" => ReadMipXml(path),
            ".xlsx" => FromTable(ReadXlsx(path)),
            ".csv" or ".txt" => FromTable(ReadCsv(path)),
            _ => throw new InvalidOperationException("Podržani formati: .xml (MIP-1023), .xlsx (Excel) i .csv.")
        };
        // This step must run before MarkExisting, because MarkExisting only looks at rows whose
        // Status is "Novi", and Validate is what sets that status.
        foreach (var r in rows) Validate(r);
        return rows;
    }

    // ---------- MIP-1023 XML ----------
    private static List<ImportWorkerRow> ReadMipXml(string path)
    {
        // The element names below carry no namespace, so they match only elements that are in no
        // XML namespace.
        var doc = XDocument.Load(path);
        var list = new List<ImportWorkerRow>();
        // The tax period is read once, from the first month and year elements, and copied to every
        // worker; it stays null unless the month is 1–12 and the year is after 1990.
        DateTime? period = null;
        var m = doc.Descendants("PorezniPeriodMjesec").FirstOrDefault()?.Value.Trim();
        var yTxt = doc.Descendants("PorezniPeriodGodina").FirstOrDefault()?.Value.Trim();
        if (int.TryParse(m, out var mo) && int.TryParse(yTxt, out var yr) && mo >= 1 && mo <= 12 && yr > 1990)
            period = new DateTime(yr, mo, 1);

        foreach (var z in doc.Descendants("Zaposlenik"))
        {
            // Returns the trimmed text of the named child of this Zaposlenik, or an empty string
            // when that child is missing.
            string V(string n) => (z.Element(n)?.Value ?? "").Trim();
            var (prez, ime) = SplitName(V("ImePrezime"));
            // Math.Round on a decimal rounds halves to even, so 173.5 hours becomes 174 and 174.5
            // also becomes 174; a zero, negative or unparsable value falls back to 174 below.
            var sati = (int)Math.Round(Dec(V("BrojRadnihSati")));
            list.Add(new ImportWorkerRow
            {
                JMBG = V("JMBG"),
                Prezime = prez,
                Ime = ime,
                Opcina = V("OpcinaPrebivalista"),
                BrutoPlata = Dec(V("BrutaPlaca")),
                BrojSati = sati > 0 ? sati : 174,
                LicniOdbitak = Dec(V("IznosLicnogOdbitka")),
                PeriodOd = period
            });
        }
        // An empty result is reported as the wrong kind of file rather than returned as an empty
        // import.
        if (list.Count == 0) throw new InvalidOperationException("U XML fajlu nema elemenata <Zaposlenik>. Provjerite da je to MIP-1023.");
        return list;
    }

    // ---------- CSV ----------
    private static List<string[]> ReadCsv(string path)
    {
        // CSV može biti sačuvan kao ANSI (Windows-1250) — probaj UTF-8, pa padni na 1250.
        var bytes = File.ReadAllBytes(path);
        string text;
        // The strict decoder throws on byte sequences that are not valid UTF-8, and that exception
        // is what sends the text to the Windows-1250 fallback.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch
        {
            // On .NET Core, code page 1250 can only be obtained after the code-pages provider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = Encoding.GetEncoding(1250).GetString(bytes);
        }
        // GetString keeps a leading byte order mark as U+FEFF, so it is stripped here to keep it
        // out of the first header cell.
        text = text.TrimStart('\uFEFF');
        // Empty lines are dropped, so blank lines between rows never become records.
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return new();
        // detekcija razdjelnika
        char sep = new[] { ';', '\t', ',' }.OrderByDescending(c => lines[0].Count(x => x == c)).First();
        // The separator picked above is whichever of ';', tab and ',' occurs most often in the
        // first line; OrderByDescending is stable, so ties go to the earlier character and a
        // header with none of them gives ';'. Every line is then split with that one separator.
        return lines.Select(l => SplitCsvLine(l, sep)).ToList();
    }

    /// <summary>
    /// Splits a line on sep outside double quotes. Quote characters toggle quoting and are not
    /// kept, a doubled quote inside quotes yields one literal quote, and every field is trimmed.
    /// With ';', the input "a;b";"x""y" gives a;b and x"y.
    /// </summary>
    private static string[] SplitCsvLine(string line, char sep)
    {
        var res = new List<string>();
        var cur = new StringBuilder();
        bool inQ = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQ && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else inQ = !inQ;
            }
            else if (c == sep && !inQ) { res.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last field is added after the loop, so a line ending in a separator yields a
        // trailing empty field.
        res.Add(cur.ToString().Trim());
        return res.ToArray();
    }

    // ---------- XLSX (OOXML, bez Excel COM-a) ----------
    private static List<string[]> ReadXlsx(string path)
    {
        // The workbook is read as a zip of XML parts.
        using var zip = ZipFile.OpenRead(path);
        var shared = new List<string>();
        // The shared-strings part is optional; without it, every "s" cell below reads as empty.
        var ssEntry = zip.GetEntry("xl/sharedStrings.xml");
        if (ssEntry != null)
        {
            using var s = ssEntry.Open();
            var xd = XDocument.Load(s);
            var ns = xd.Root!.Name.Namespace;
            // Each si entry is one shared string; joining all of its t descendants also covers
            // text split into formatted runs.
            foreach (var si in xd.Root.Elements(ns + "si"))
                shared.Add(string.Concat(si.Descendants(ns + "t").Select(t => t.Value)));
        }
        // prvi radni list
        var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")
                    ?? zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("xl/worksheets/sheet") && e.FullName.EndsWith(".xml"))
                    ?? throw new InvalidOperationException("Excel fajl nema radni list.");
        // The sheet opened here is sheet1.xml if it exists, otherwise the first worksheet part in
        // archive order.
        using var ws = sheet.Open();
        var doc = XDocument.Load(ws);
        var ns2 = doc.Root!.Name.Namespace;
        var result = new List<string[]>();
        // Each row is made dense: cells are placed by their column letters, gaps are filled with
        // "", and a row with no placeable cell is skipped, so positions line up with the header
        // row.
        foreach (var row in doc.Descendants(ns2 + "row"))
        {
            var dict = new Dictionary<int, string>();
            int maxCol = -1;
            foreach (var c in row.Elements(ns2 + "c"))
            {
                // A cell without an r reference gets column -1 from ColIndex and is never copied
                // into the array.
                var r = (string?)c.Attribute("r") ?? "";
                int col = ColIndex(r);
                var t = (string?)c.Attribute("t") ?? "";
                // Inline strings are joined from their t elements; any other cell type yields the
                // raw v text as stored, not as Excel would display it.
                string val;
                // Type "s" means the value is an index into the shared strings; an unparsable or
                // out-of-range index gives "".
                if (t == "s")
                {
                    int idx = int.TryParse(c.Element(ns2 + "v")?.Value, out var i) ? i : -1;
                    val = idx >= 0 && idx < shared.Count ? shared[idx] : "";
                }
                else if (t == "inlineStr")
                    val = string.Concat(c.Descendants(ns2 + "t").Select(x => x.Value));
                else
                    val = c.Element(ns2 + "v")?.Value ?? "";
                dict[col] = val.Trim();
                if (col > maxCol) maxCol = col;
            }
            if (maxCol >= 0)
            {
                var arr = new string[maxCol + 1];
                for (int i = 0; i <= maxCol; i++) arr[i] = dict.TryGetValue(i, out var v) ? v : "";
                result.Add(arr);
            }
        }
        return result;
    }

    /// <summary>
    /// Converts the letter prefix of a cell reference to a zero-based column, reading it as base 26
    /// with A=1: for "AB12", A gives 1, then B gives 1×26+2=28, and 27 is returned. A reference
    /// with no leading letters returns -1.
    /// </summary>
    private static int ColIndex(string cellRef)
    {
        int idx = 0;
        for (int i = 0; i < cellRef.Length; i++)
        {
            char ch = cellRef[i];
            if (!char.IsLetter(ch)) break;
            idx = idx * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return idx - 1;
    }

    // ---------- zajedničko: redovi (prvi red = zaglavlje) → radnici ----------
    private static string Norm(string s) => new((s ?? "").ToLowerInvariant()
        .Replace('č', 'c').Replace('ć', 'c').Replace('š', 's').Replace('ž', 'z').Replace('đ', 'd')
        .Where(char.IsLetterOrDigit).ToArray());

    private static List<ImportWorkerRow> FromTable(List<string[]> table)
    {
        // Row 0 is always treated as the header, so a file needs at least one data row after it.
        if (table.Count < 2) throw new InvalidOperationException("Fajl nema zaglavlje i podatke.");
        // Absent columns have index -1, so G turns them, and cells past the end of a short row,
        // into empty strings.
        string G(string[] r, int i) => i >= 0 && i < r.Length ? r[i] : "";
        // Norm lowercases, folds č/ć/š/ž/đ to ASCII and drops everything but letters and digits,
        // so "Šifra općine" becomes sifraopcine and "Prezime i ime" becomes prezimeiime; the
        // aliases below are written in that form.
        var head = table[0].Select(Norm).ToList();
        int Col(params string[] names)
        {
            // Aliases are tried in order and the first header match wins; if a header repeats,
            // IndexOf returns its first position.
            foreach (var n in names) { int i = head.IndexOf(n); if (i >= 0) return i; }
            return -1;
        }
        int cJ = Col("jmbg", "jmb", "jmbgjmb"), cPre = Col("prezime"), cIme = Col("ime"),
            cImePre = Col("imeiprezime", "imeprezime", "prezimeiime", "prezimeime", "radnik"),
            cOpc = Col("opcina", "opcinaprebivalista"), cSif = Col("sifraopcine", "sifraopcine"),
            cBru = Col("bruto", "brutoplata", "brutaplaca", "plata"), cSat = Col("sati", "brojsati", "brojradnihsati");
        // Only JMBG and some name column are required; every other field is empty or zero when its
        // column is absent.
        if (cJ < 0) throw new InvalidOperationException("Nije pronađena kolona JMBG. Zaglavlje treba imati: JMBG, Prezime, Ime (ili 'Prezime i ime'), Općina, Šifra općine, Bruto, Sati.");
        if (cPre < 0 && cIme < 0 && cImePre < 0) throw new InvalidOperationException("Nije pronađena kolona sa imenom i prezimenom.");

        var list = new List<ImportWorkerRow>();
        foreach (var r in table.Skip(1))
        {
            // Rows whose cells are all blank, such as trailing rows, are skipped.
            if (r.All(string.IsNullOrWhiteSpace)) continue;
            string prez = G(r, cPre), ime = G(r, cIme);
            // Separate Prezime and Ime columns take priority. The combined column only fills
            // whichever of them is missing, and without a combined column SplitName gets "" and
            // returns two empty strings.
            if (cPre < 0 || cIme < 0)
            {
                var (p, i) = SplitName(G(r, cImePre));
                if (cPre < 0) prez = p;
                if (cIme < 0) ime = i;
            }
            // As in the XML path, hours round half to even and fall back to 174 when not positive;
            // this path sets neither LicniOdbitak nor PeriodOd.
            var sati = (int)Math.Round(Dec(G(r, cSat)));
            list.Add(new ImportWorkerRow
            {
                JMBG = G(r, cJ), Prezime = prez, Ime = ime, Opcina = G(r, cOpc), SifraOpcine = G(r, cSif),
                BrutoPlata = Dec(G(r, cBru)), BrojSati = sati > 0 ? sati : 174
            });
        }
        return list;
    }

    /// <summary>Dijeli puno ime: jedna riječ = prezime, više riječi = prva riječ prezime, ostatak ime.</summary>
    public static (string Prezime, string Ime) SplitName(string full)
    {
        // The text is split on single spaces with empty parts removed, so "  X  Y Z" gives ("X",
        // "Y Z") and null or blank input gives two empty strings.
        var parts = (full ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return ("", "");
        if (parts.Length == 1) return (parts[0], "");
        return (parts[0], string.Join(" ", parts.Skip(1)));
    }

    /// <summary>
    /// Spaces are removed before parsing, and text that still fails to parse gives 0.
    /// </summary>
    private static decimal Dec(string? s)
    {
        s = (s ?? "").Trim().Replace(" ", "");
        if (s.Length == 0) return 0;
        // ako su prisutni i zarez i točka, zadnji od njih je decimalni separator; sam zarez je decimalni
        if (s.Contains(',') && s.Contains('.'))
        {
            // When both marks appear, the later one is the decimal point: "1.234,56" loses its
            // dots and becomes 1234.56, while "1,234.56" loses its commas and also becomes
            // 1234.56. A lone comma, as in "12,5", is read as 12.5.
            if (s.LastIndexOf(',') > s.LastIndexOf('.')) s = s.Replace(".", "").Replace(',', '.');
            else s = s.Replace(",", "");
        }
        else if (s.Contains(',')) s = s.Replace(',', '.');
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    // ---------- JMBG validacija (13 cifara, kontrolna cifra, datum, spol) ----------
    public static bool ValidJmbg(string? j, out DateTime? rodjen, out string spol, out string greska)
    {
        // The outputs are reset first, so every failing return leaves rodjen null and spol empty.
        rodjen = null; spol = ""; greska = "";
        j = (j ?? "").Trim();
        if (j.Length != 13 || !j.All(char.IsDigit)) { greska = "JMBG mora imati 13 cifara."; return false; }
        // Digits 1–2 are the day, 3–4 the month and 5–7 the last three digits of the year.
        int d = int.Parse(j[..2]), mo = int.Parse(j.Substring(2, 2)), gg = int.Parse(j.Substring(4, 3));
        // Three-digit years below 800 are placed in the 2000s and the rest in the 1000s, so 995
        // gives 1995 and 005 gives 2005.
        int year = gg < 800 ? 2000 + gg : 1000 + gg;
        // The DateTime constructor throws for an impossible date, such as day 31 of month 4, and
        // that is reported as an invalid birth date.
        try { rodjen = new DateTime(year, mo, d); } catch { greska = "Datum rođenja u JMBG-u nije ispravan."; return false; }
        int[] w = { 7, 6, 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
        int sum = 0;
        // The first twelve digits are weighted 7 down to 2, twice over, and summed.
        for (int i = 0; i < 12; i++) sum += w[i] * (j[i] - '0');
        // For example, a sum of 200 gives 200 mod 11 = 2, so k = 9. A remainder of 0 makes k 0,
        // and a remainder of 1 makes k 10, which the next check rejects.
        int k = 11 - sum % 11; if (k == 11) k = 0;
        if (k > 9 || k != j[12] - '0') { greska = "Kontrolna cifra JMBG-a nije ispravna."; rodjen = null; return false; }
        // Digits 10–12 below 500 give "M", otherwise "Ž".
        spol = int.Parse(j.Substring(9, 3)) < 500 ? "M" : "Ž";
        return true;
    }

    /// <summary>
    /// A missing name is reported before a bad JMBG, and only a row that passes both checks gets
    /// its birth date, sex, status "Novi" and Uvezi set.
    /// </summary>
    private static void Validate(ImportWorkerRow r)
    {
        // Trimming here means MarkExisting compares the same trimmed form that it builds from
        // existing workers.
        r.JMBG = (r.JMBG ?? "").Trim();
        if (string.IsNullOrWhiteSpace(r.Prezime) && string.IsNullOrWhiteSpace(r.Ime))
        { r.Status = "Greška"; r.Poruka = "Nedostaje ime i prezime."; return; }
        if (!ValidJmbg(r.JMBG, out var dok, out var spol, out var err))
        { r.Status = "Greška"; r.Poruka = err; return; }
        r.DatumRodjenja = dok;
        r.Spol = spol;
        r.Status = "Novi";
        r.Uvezi = true;
    }

    /// <summary>Označi radnike koji već postoje u programu (po JMBG-u).</summary>
    public static void MarkExisting(List<ImportWorkerRow> rows, IEnumerable<PayrollWorker> existing)
    {
        var set = new HashSet<string>(existing.Select(w => (w.JMBG ?? "").Trim()));
        var nove = new HashSet<string>();
        // Only rows that passed Validate are checked. A row already in the program is not added to
        // nove; within the file, the first occurrence of a JMBG stays "Novi" and later ones become
        // errors.
        foreach (var r in rows.Where(x => x.Status == "Novi"))
        {
            if (set.Contains(r.JMBG))
            {
                r.Status = "Već postoji";
                r.Poruka = "Radnik sa ovim JMBG-om je već u programu (preskače se).";
                r.Uvezi = false;
            }
            else if (!nove.Add(r.JMBG))
            {
                r.Status = "Greška";
                r.Poruka = "JMBG se u fajlu ponavlja.";
                r.Uvezi = false;
            }
        }
    }

    /// <summary>Pretvara uvezeni red u zaposlenika i ugovor sa zadanim vrijednostima.</summary>
    public static (PayrollWorker Worker, PayrollContract Contract) ToModels(ImportWorkerRow r, ImportDefaults d)
    {
        // Grad is filled from the same municipality text as Opcina, and the service start date
        // equals the employment date from the defaults.
        var w = new PayrollWorker
        {
            Ime = r.Ime, Prezime = r.Prezime, JMBG = r.JMBG,
            Opcina = r.Opcina, Grad = r.Opcina, SifraOpcine = r.SifraOpcine,
            DatumRodjenja = r.DatumRodjenja, Spol = r.Spol,
            NormaRadniSati = r.BrojSati, OsnovnaPlata = r.BrutoPlata,
            Aktivan = true,
            // zadane vrijednosti:
            Entitet = d.Entitet,
            DatumZaposlenja = d.DatumZaposlenja,
            DatumPocetkaMinulogRada = d.DatumZaposlenja,
            DnevnoRadnoSati = d.DnevnoSati,
        };
        // lični odbitak: iz XML-a ako postoji (>0), inače 300
        w.LicniOdbitak = r.LicniOdbitak > 0m ? r.LicniOdbitak : 300m;

        // The worker's personal deduction above comes from the row when positive, else 300; the
        // same test is passed to d.Opis for the contract note. Contract type, calculation type and
        // gross entry are fixed strings.
        var c = new PayrollContract
        {
            TipUgovora = "Neodređeno",
            TipObracuna = "Mjesecni",
            NacinUnosaPlate = "Bruto",
            PlataBruto = r.BrutoPlata,
            BrojSati = r.BrojSati,
            DatumOd = d.DatumZaposlenja,
            RadnoMjesto = d.RadnoMjesto,
            Napomena = "UVEZENO iz fajla. Zadane vrijednosti: " + d.Opis(r.LicniOdbitak > 0) + " Provjeriti i dopuniti.",
        };
        // Neither model is saved here; both are handed back to the caller.
        return (w, c);
    }

    /// <summary>The rows of an .xlsx or .csv file, read as for the worker import; TabularImportReader (data import) reads through it.</summary>
    public static List<string[]> ReadTable(string path) =>
        Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? ReadXlsx(path) : ReadCsv(path);
}
