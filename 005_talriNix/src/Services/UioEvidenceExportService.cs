/*
 * Builds a semicolon-separated UIO CSV from one month of a VAT book, for either purchases or
 * supplies, and writes it to disk. ExportAsync first reads the company's 12-digit VAT number from
 * the firm database. It checks the chosen file name against a pattern built from that number, the
 * period and the direction, then filters and validates the rows. It writes a head record "1", one
 * record "2" per row and a totals record "3". PurchaseAmounts and SupplyAmounts give the amount
 * columns for both the row records and the totals. Validate can also be called on its own to list
 * problems before exporting.
 */
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace talriNix.Services;

/// <summary>UIO CSV prema interno dostavljenoj CSV VAT specifikaciji.</summary>
public static class UioEvidenceExportService
{
    /// <summary>
    /// Reads FIRMA5 from Podesenja first. If that gives fewer than 12 digits, it falls back to NAZ3
    /// or PDVBROJ of the Komitenti row with TIP 'F' and SIFRA 0. Returns "" when no firm is
    /// selected or any database call throws, and ExportAsync then rejects that value.
    /// </summary>
    public static async Task<string> GetCompanyPdvNumberAsync()
    {
        if (AppSession.Firma == null) return "";
        try
        {
            await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
            await cn.OpenAsync();
            var raw = "";
            await using (var c = new SqlCommand("SELECT TOP 1 ISNULL(FIRMA5,'') FROM dbo.Podesenja", cn)) raw = (await c.ExecuteScalarAsync())?.ToString() ?? "";
            // Only digits are kept, so separators disappear: "4401-234567890" becomes a 13-digit
            // string.
            string pdv = Digits(raw);
            if (pdv.Length < 12)
            {
                await using var c2 = new SqlCommand("SELECT TOP 1 ISNULL(NULLIF(NAZ3,''),NULLIF(PDVBROJ,''),'') FROM dbo.Komitenti WHERE TIP='F' AND SIFRA=0", cn);
                pdv = Digits((await c2.ExecuteScalarAsync())?.ToString());
            }
            // A longer number is cut to its first 12 digits and a shorter one is returned as is,
            // so callers must check the length themselves.
            return pdv.Length >= 12 ? pdv[..12] : pdv;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Example: "123456789012", 2024, month 3, purchases, file 1 gives
    /// "123456789012_2403_1_01.csv". Purchases use direction 1 and supplies use 2.
    /// </summary>
    public static string SuggestedFileName(string pdv12, int year, int month, bool purchases, int fileNo = 1)
        => $"{pdv12}_{year % 100:00}{month:00}_{(purchases ? 1 : 2)}_{fileNo:00}.csv";

    /// <summary>
    /// tip "U" selects purchases and any other value exports supplies. year and month set the
    /// period and also the month used to filter rows.
    /// </summary>
    public static async Task ExportAsync(string path, string tip, IReadOnlyList<VatBookRow> rows, int year, int month)
    {
        bool purchases = tip == "U";
        string pdv = await GetCompanyPdvNumberAsync();
        if (!Regex.IsMatch(pdv, @"^[0-9]{12}$"))
            throw new InvalidOperationException("UIO export nije moguć: u Firma / memorandum → Podaci firme unesite PDV broj sa tačno 12 cifara.");

        string period = $"{year % 100:00}{month:00}";
        string fileName = Path.GetFileName(path);
        // Filename is the document number authority: EIN_YYMM_D_CC.csv. CC is operator-assigned 01..99.
        var match = Regex.Match(fileName, $"^{Regex.Escape(pdv)}_{period}_{(purchases ? 1 : 2)}_(\\d{{2}})\\.csv$", RegexOptions.IgnoreCase);
        if (!match.Success)
            throw new InvalidOperationException("Naziv datoteke mora biti oblika " + SuggestedFileName(pdv, year, month, purchases) + " (zadnje dvije cifre su redni broj datoteke 01-99).");
        // The file number taken from the name goes into the head record, so the name and the
        // header always agree.
        string fileNo = match.Groups[1].Value;
        // The pattern accepts any two digits, so 00 has to be rejected here.
        if (fileNo == "00") throw new InvalidOperationException("Redni broj UIO datoteke mora biti 01-99.");

        // A row belongs to the period when its Dio or the month of its invoice date equals month.
        // Only month numbers are compared.
        var data = rows.Where(x => x.Dio == month || x.DatFak.Month == month).OrderBy(x => x.Rbr).ToList();
        if (data.Count == 0) throw new InvalidOperationException("Nema stavki za izabrani poreski period.");
        var errors = Validate(data, purchases);
        // At most 20 messages are shown, followed by a count of the rest.
        if (errors.Count > 0) throw new InvalidOperationException("UIO CSV nije kreiran jer postoje greske:\n\n" + string.Join("\n", errors.Take(20)) + (errors.Count > 20 ? $"\n... jos {errors.Count - 20} gresaka." : ""));

        // The head record stamps the local creation date and time.
        DateTime now = DateTime.Now;
        var lines = new List<string>
        {
            // A3.1 documentHead.
            string.Join(";", "1", pdv, period, purchases ? "1" : "2", fileNo, now.ToString("yyyy-MM-dd"), now.ToString("HH:mm:ss"))
        };
        if (purchases)
        {
            foreach (var x in data) lines.Add(PurchaseLine(x, period));
            var sums = data.Select(PurchaseAmounts).ToList();
            // Totals record: "3", then the nine purchase columns summed before Money formats them,
            // then the row count.
            lines.Add(string.Join(";", new[] { "3" }.Concat(Enumerable.Range(0, 9).Select(i => Money(sums.Sum(a => a[i])))).Concat(new[] { data.Count.ToString(CultureInfo.InvariantCulture) })));
        }
        else
        {
            foreach (var x in data) lines.Add(SupplyLine(x, period));
            var sums = data.Select(SupplyAmounts).ToList();
            // Same layout as the purchase totals, but with eleven supply columns.
            lines.Add(string.Join(";", new[] { "3" }.Concat(Enumerable.Range(0, 11).Select(i => Money(sums.Sum(a => a[i])))).Concat(new[] { data.Count.ToString(CultureInfo.InvariantCulture) })));
        }
        // UIO e-Uprava validation expects Windows text format with CRLF endings.
        await File.WriteAllTextAsync(path, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
        var fi = new FileInfo(path);
        // Size is checked after writing. A file over 5 MB is deleted, ignoring any delete error,
        // and the export fails so the rows can be split into files 01, 02 and so on.
        if (fi.Length > 5 * 1024 * 1024) { try { fi.Delete(); } catch { } throw new InvalidOperationException("UIO datoteka prelazi maksimalno dozvoljenih 5 MB. Podijelite period u vise datoteka (01, 02, ...)."); }
    }

    private static string PurchaseLine(VatBookRow x, string period)
    {
        // Purchase import rows (TipFak exactly "U") get zero-filled partner IDs.
        var ids = PartnerIds(x, x.TipFak == "U");
        var a = PurchaseAmounts(x);
        // Field order: record type, period, row number, document type, invoice number, invoice
        // date, receipt date, partner name, address, VAT number, JIB, then nine amounts.
        return string.Join(";", "2", period, x.Rbr.ToString(CultureInfo.InvariantCulture), UioDocumentType(x, true), Text(x.BrFak,100), x.DatFak.ToString("yyyy-MM-dd"), x.Datum.ToString("yyyy-MM-dd"), Text(x.KomitentNaziv,100), Text(x.KomitentAdresa,100), ids.pdv, ids.jib, Money(a[0]), Money(a[1]), Money(a[2]), Money(a[3]), Money(a[4]), Money(a[5]), Money(a[6]), Money(a[7]), Money(a[8]));
    }
    /// <summary>
    /// The last three slots split non-deductible VAT by object location 0, 1 or 2. Example:
    /// PdvNeOdbiti 17 with ObjekatLokacija 1 ends with 17, 0, 17, 0. Any other location leaves all
    /// three at zero, and Validate reports that case.
    /// </summary>
    internal static decimal[] PurchaseAmounts(VatBookRow x)
    {
        decimal a=0,b=0,c=0;
        if (x.PdvNeOdbiti != 0)
        {
            if (x.ObjekatLokacija==0) a=x.PdvNeOdbiti; else if(x.ObjekatLokacija==1) b=x.PdvNeOdbiti; else if(x.ObjekatLokacija==2) c=x.PdvNeOdbiti;
        }
        return new[]{ x.KufBezPdv,x.KufSaPdv,x.KufPausalnaNaknada,x.KufUlazniPdv,x.PdvZaOdbiti,x.PdvNeOdbiti,a,b,c };
    }

    /// <summary>
    /// Same as PurchaseLine, but supplies have no receipt date and carry eleven amounts. Export
    /// rows are TipFak "I".
    /// </summary>
    private static string SupplyLine(VatBookRow x, string period)
    {
        var ids = PartnerIds(x, x.TipFak == "I");
        var a = SupplyAmounts(x);
        return string.Join(";", "2", period, x.Rbr.ToString(CultureInfo.InvariantCulture), UioDocumentType(x, false), Text(x.BrFak,100), x.DatFak.ToString("yyyy-MM-dd"), Text(x.KomitentNaziv,100), Text(x.KomitentAdresa,100), ids.pdv, ids.jib, Money(a[0]), Money(a[1]), Money(a[2]), Money(a[3]), Money(a[4]), Money(a[5]), Money(a[6]), Money(a[7]), Money(a[8]), Money(a[9]), Money(a[10]));
    }
    /// <summary>
    /// VAT charged to non-registered customers goes into one of three slots by consumption location
    /// 0, 1 or 2. Location 3, which Validate treats as abroad, leaves all three at zero.
    /// </summary>
    internal static decimal[] SupplyAmounts(VatBookRow x)
    {
        decimal regBase = x.KifRegistrovanaOsnovica, regV = x.KifRegistrovaniPdv, nrBase = x.KifNeregistrovanaOsnovica, nrV = x.KifNeregistrovaniPdv;
        decimal f=0,r=0,g=0;
        if (nrV!=0)
        {
            int loc = VatLocationResolver.SupplyConsumptionLocation(x);
            if (loc==0) f=nrV; else if(loc==1) r=nrV; else if(loc==2) g=nrV;
        }
        return new[]{ x.KifIznosFakture,x.KifInternaVanposlovna,x.KifIzvoz,x.KifOslobodjeno,regBase,regV,nrBase,nrV,f,r,g };
    }

    /// <summary>
    /// Checks each row on its own and prefixes each message with Rbr and the invoice number. An
    /// empty list means the rows can be exported.
    /// </summary>
    public static List<string> Validate(IReadOnlyList<VatBookRow> rows, bool purchases)
    {
        var errs = new List<string>();
        foreach (var x in rows)
        {
            string p = $"Rbr {x.Rbr}, faktura '{x.BrFak}': ";
            if (string.IsNullOrWhiteSpace(x.BrFak)) errs.Add(p+"nedostaje broj dokumenta.");
            if ((x.BrFak ?? "").Length>100) errs.Add(p+"broj dokumenta je duzi od 100 znakova.");
            // A year below 2000 also catches unset dates, since a default DateTime is year 1.
            if (x.DatFak.Year<2000) errs.Add(p+"neispravan datum dokumenta.");
            if (purchases && x.Datum.Year<2000) errs.Add(p+"neispravan datum prijema/evidentiranja.");
            if (string.IsNullOrWhiteSpace(x.KomitentNaziv)) errs.Add(p+"nedostaje naziv partnera.");
            // Fields are joined with ';' and never quoted, so a semicolon would shift every
            // following column.
            if (ContainsSemicolon(x.BrFak,x.KomitentNaziv,x.KomitentAdresa)) errs.Add(p+"tekstualno polje sadrzi znak ';' koji UIO ne dozvoljava.");
            // Import and export rows skip partner ID checks because PartnerIds writes zeros for
            // them.
            bool importExport = purchases ? x.TipFak=="U" : x.TipFak=="I";
            if (!importExport && x.KomitentRegistrovanPdv && !Regex.IsMatch(Digits(x.KomitentPdv),"^[0-9]{12}$")) errs.Add(p+"registrovani PDV obveznik nema ispravan 12-cifreni PDV broj.");
            string jib = Digits(x.KomitentJib);
            if (!importExport && jib.Length>0 && jib.Length!=13) errs.Add(p+"JIB mora imati 13 cifara ili ostati prazan.");
            if (purchases && x.PdvNeOdbiti!=0 && (x.ObjekatLokacija<0 || x.ObjekatLokacija>2)) errs.Add(p+"postoji neodbitni PDV, ali nije moguce odrediti FBiH/RS/Brcko lokaciju objekta za polja 32-34.");
            // For a supply with VAT to a non-registered customer, the consumption location must be
            // 0 to 3.
            if (!purchases && x.Pdv!=0 && !x.KomitentRegistrovanPdv)
            {
                int loc = VatLocationResolver.SupplyConsumptionLocation(x);
                if (loc<0 || loc>3) errs.Add(p+"prodaja ne-PDV kupcu nema ispravnu lokaciju (FBiH/RS/Brcko/Inostranstvo).");
            }
            string uio = UioDocumentType(x, purchases);
            if (purchases)
            {
                if (string.Equals((x.TipFak ?? "").Trim(), "U", StringComparison.OrdinalIgnoreCase))
                {
                    if (!VatLocationResolver.IsForeign(x.KomitentLokacija))
                        errs.Add(p + "uvozna faktura/JCI je označena kao uvoz, ali sjedište dobavljača nije Inostranstvo (LOKACIJA=3).");
                }
            }
            else
            {
                if (string.Equals((x.TipFak ?? "").Trim(), "I", StringComparison.OrdinalIgnoreCase))
                {
                    if (!VatLocationResolver.IsForeign(x.KomitentLokacija))
                        errs.Add(p + "izvozna faktura/JCI je označena kao izvoz, ali sjedište kupca nije Inostranstvo (LOKACIJA=3).");
                }
            }
            // Applies to both directions: a foreign partner must not fall back to the domestic
            // type 01.
            if (VatLocationResolver.IsForeign(x.KomitentLokacija) && uio == "01")
                errs.Add(p + "partner je Inostranstvo (LOKACIJA=3), ali dokument je mapiran kao domaća faktura 01. Odredite JCI 04 ili odgovarajući tip 05.");
        }
        return errs;
    }

    // A3.2.2/A3.3.2 TipFaktureID.
    internal static string UioDocumentType(VatBookRow x, bool purchases)
    {
        // The code is trimmed and uppercased, and unknown or empty codes become "01". "U" maps to
        // 04 (import) for purchases but to 05 for supplies.
        string tip = (x.TipFak ?? "").Trim().ToUpperInvariant();
        if (purchases)
        {
            if (tip=="A") return "03";
            if (tip=="U") return "04";
            if (tip=="E" || tip=="K" || tip=="M") return "05";
            return "01";
        }
        if (tip=="V") return "02";
        if (tip=="A") return "03";
        if (tip=="I") return "04";
        if (tip=="E" || tip=="P" || tip=="U" || tip=="M" || tip=="D") return "05";
        return "01";
    }

    internal static (string pdv, string jib) PartnerIds(VatBookRow x, bool importExport)
    {
        // Zero strings of 12 and 13 characters, matching the lengths of the VAT number and the
        // JIB.
        if (importExport) return ("000000000000", "0000000000000");
        string p = Digits(x.KomitentPdv), j = Digits(x.KomitentJib);
        // A VAT number is written only for registered partners. The JIB is always written as its
        // digits.
        if (!x.KomitentRegistrovanPdv) p = "";
        return (p, j);
    }
    /// <summary>
    /// Invariant culture with two decimals, so 1234.5 becomes "1234.50" whatever the system locale
    /// is.
    /// </summary>
    private static string Money(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
    private static string Text(string s, int max)
    {
        // Line breaks become spaces so each record stays on one line, then the text is cut to max
        // characters.
        s=(s??"").Replace("\r"," ").Replace("\n"," ").Trim();
        return s.Length<=max ? s : s[..max];
    }
    private static bool ContainsSemicolon(params string[] a) => a.Any(s => (s??"").Contains(';'));
    /// <summary>
    /// Null gives "". Otherwise only characters that char.IsDigit accepts are kept.
    /// </summary>
    private static string Digits(string s) => new string((s??"").Where(char.IsDigit).ToArray());
}
