/*
 * Supports migrating legacy Access goods and material data into the SQL Server schema by resolving
 * tax tariffs, keeping a map from legacy codes to new codes, finding existing goods or material by
 * barcode or name, seeding required defaults and building insert parameters. Every query runs on
 * the connection and transaction passed in, so all of its work commits or rolls back with the
 * caller's import. EnsureArticleMigrationSchemaAsync must run before the map lookup and save
 * methods, because they query the table it creates. The barcode index in _canonicalBarcodeIndex is
 * shared instance state, loaded lazily on the first barcode lookup and reused afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
namespace talriNix.Services;
public sealed partial class AccessMigrationService
{
    // ===================== MIGRACIJA TARIFA =====================
    // Access Robe čuva šifru tarife u TARIFA/PPP, a novi talriNix je traži iz Tarife.
    // Čitamo je jednom po importu i koristimo PDV tarifu ili nulti PDV.
    private static async Task<MigrationTariffs> LoadMigrationTariffsAsync(SqlConnection cn, SqlTransaction tx)
    {
        // Zero means not found yet, and the checks below treat any code of zero or less as
        // missing.
        int t1 = 0, tn = 0;
        await using var c = new SqlCommand("SELECT SIFTAR,RTRIM(ISNULL(TAR,'')),ISNULL(PPP,0) FROM dbo.Tarife", cn, tx);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var code = System.Convert.ToInt32(r[0]);
            var label = System.Convert.ToString(r[1])?.Trim() ?? "";
            var rate = System.Convert.ToDecimal(r[2]);
            // A row labelled T1 always overwrites earlier picks, while a positive rate only fills
            // an empty slot. For rows (5,"",17) then (9,"T1",17), t1 becomes 5 and then 9. Without
            // a label, the first positive-rate row in reader order wins.
            if (label.Equals("T1", StringComparison.OrdinalIgnoreCase) || (t1 == 0 && rate > 0)) t1 = code;
            // Same rule for the zero-rate tariff: the TN label overrides, otherwise the first
            // zero-rate row is used.
            if (label.Equals("TN", StringComparison.OrdinalIgnoreCase) || (tn == 0 && rate == 0)) tn = code;
        }
        // Throwing stops the import, because every migrated item needs both tariff codes.
        if (t1 <= 0) throw new InvalidOperationException("U dbo.Tarife nije pronađena tarifa T1 / PDV tarifa.");
        if (tn <= 0) throw new InvalidOperationException("U dbo.Tarife nije pronađena tarifa TN / nulti PDV.");
        return new MigrationTariffs(t1, tn);
    }

    /// <summary>
    /// Candidate source column names for a tariff code and a tax rate, for schemas that name these
    /// columns differently.
    /// </summary>
    private static readonly string[] TaxCodeAliases = ["SIFTAR", "TARIFA", "TARID", "TAR", "POREZTAR", "TARPOREZ"];
    private static readonly string[] TaxRateAliases = ["PPP", "PDV", "PDVPROC", "POREZ", "STOPA", "POREZPROC", "POR_PROC"];

    // Univerzalna Access šema je ponekad čuvala šifru poreske tarife (0),
    // ponekad stopu (0.00). Obje pretvaramo u talriNix šifru tarife.
    private static int ResolveMigrationTariff(DataRow r, string? rateCol, string codeCol, MigrationTariffs t)
    {
        // A rate column that parses takes priority over the code. A rate of 17 maps to T1, and 0
        // or a negative rate maps to TN.
        if (rateCol != null && TryDecimal(r[rateCol], out var rate)) return rate > 0 ? t.T1 : t.TN;
        var code = Cell(r, codeCol).Trim();
        // Only a trimmed "TN" or "0" maps to TN. Anything else maps to T1, including an empty cell
        // or "0.00" read as text.
        return code.Equals("TN", StringComparison.OrdinalIgnoreCase) || code == "0" ? t.TN : t.T1;
    }

    // ===================== MAP ŠEMA: LEGACY ŠIFRA → NOVA ŠIFRA =====================
    // Ključ identiteta je izvorna datoteka + ciljni objekat + stara šifra + vrsta.
    // Šifre iz različitih Access baza ne spajamo niti pregazimo; svaka izvorišna baza dobija mapu.
    private static async Task EnsureArticleMigrationSchemaAsync(SqlConnection cn, SqlTransaction tx)
    {
        // Creates the table only when it is missing, so repeated imports reuse existing mappings.
        // The primary key has the same four columns that the lookup and the MERGE match on.
        const string sql = """
IF OBJECT_ID('dbo.talriNix_LegacyArticleMap','U') IS NULL
CREATE TABLE dbo.talriNix_LegacyArticleMap(
 SourceFile nvarchar(260) NOT NULL, TargetObject nvarchar(20) NOT NULL, LegacyCode nvarchar(80) NOT NULL,
 LegacyName nvarchar(200) NULL, TargetKind nvarchar(20) NOT NULL, NewCode int NOT NULL,
 Datum datetime2 NOT NULL CONSTRAINT DF_talriNix_LegacyArticleMap_Datum DEFAULT SYSUTCDATETIME(),
 CONSTRAINT PK_talriNix_LegacyArticleMap PRIMARY KEY(SourceFile,TargetObject,LegacyCode,TargetKind));
""";
        await using var c = new SqlCommand(sql, cn, tx);
        await c.ExecuteNonQueryAsync();
    }

    private static async Task<int?> FindLegacyItemMapAsync(SqlConnection cn, SqlTransaction tx, string file, string obj, string legacyCode, string kind)
    {
        // A blank code returns null without a query. Save stores blank codes under a "#NAME:" key,
        // which this method never builds.
        if (string.IsNullOrWhiteSpace(legacyCode)) return null;
        // Uses the same normalization as the save path, so "12", "12.0" and "0012" all look up the
        // key "12".
        legacyCode = NormalizeLegacyCode(legacyCode);
        await using var c = new SqlCommand("SELECT NewCode FROM dbo.talriNix_LegacyArticleMap WHERE SourceFile=@f AND TargetObject=@o AND LegacyCode=@l AND TargetKind=@k", cn, tx);
        // Only the file name is stored, so the same file name imported from another folder shares
        // its mappings.
        c.Parameters.AddWithValue("@f", Path.GetFileName(file)); c.Parameters.AddWithValue("@o", obj);
        c.Parameters.AddWithValue("@l", Cut(legacyCode, 80)); c.Parameters.AddWithValue("@k", kind);
        // Returns null when no mapping row exists.
        var v = await c.ExecuteScalarAsync(); return v == null || v is DBNull ? null : System.Convert.ToInt32(v);
    }

    private static async Task SaveLegacyItemMapAsync(SqlConnection cn, SqlTransaction tx, string file, string obj, string legacyCode, string legacyName, string kind, int newCode)
    {
        // A row without a legacy code is keyed by its normalized name, with a prefix so it cannot
        // collide with a real code.
        if (string.IsNullOrWhiteSpace(legacyCode)) legacyCode = "#NAME:" + NormalizeName(legacyName);
        else legacyCode = NormalizeLegacyCode(legacyCode);
        // MERGE makes a repeated save an update of the new code and timestamp, not a primary-key
        // violation.
        await using var c = new SqlCommand("""
MERGE dbo.talriNix_LegacyArticleMap AS T
USING(SELECT @f SourceFile,@o TargetObject,@l LegacyCode,@k TargetKind) S
ON T.SourceFile=S.SourceFile AND T.TargetObject=S.TargetObject AND T.LegacyCode=S.LegacyCode AND T.TargetKind=S.TargetKind
WHEN MATCHED THEN UPDATE SET LegacyName=@n,NewCode=@c,Datum=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(SourceFile,TargetObject,LegacyCode,LegacyName,TargetKind,NewCode) VALUES(@f,@o,@l,@n,@k,@c);
""", cn, tx);
        c.Parameters.AddWithValue("@f", Path.GetFileName(file)); c.Parameters.AddWithValue("@o", obj);
        c.Parameters.AddWithValue("@l", Cut(legacyCode, 80)); c.Parameters.AddWithValue("@n", Cut(legacyName, 200));
        c.Parameters.AddWithValue("@k", kind); c.Parameters.AddWithValue("@c", newCode);
        await c.ExecuteNonQueryAsync();
    }

    private async Task LoadCanonicalBarcodeIndexAsync(SqlConnection cn, SqlTransaction tx)
    {
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // UPDLOCK with HOLDLOCK keeps the rows read locked until the transaction ends, so barcodes
        // cannot change under the index while the import runs.
        await using var c = new SqlCommand("SELECT SIFROB,ISNULL(BARKOD,'') FROM dbo.Robe WITH(UPDLOCK,HOLDLOCK)", cn, tx);
        await using var rd = await c.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            var sifra = System.Convert.ToInt32(rd[0]);
            var barcode = NormalizeBarcode(System.Convert.ToString(rd[1]));
            // Empty barcodes are skipped. Owner handling for duplicate barcodes is left to
            // AddBarcodeOwner.
            if (barcode.Length > 0) LegacyInventoryPriceRules.AddBarcodeOwner(index, barcode, sifra);
        }
        // The field is assigned only after a complete read, so a failed load leaves it null and
        // the next lookup tries again.
        _canonicalBarcodeIndex = index;
    }

    private async Task<int?> FindRobaByBarcodeAsync(SqlConnection cn, SqlTransaction tx, string barcode)
    {
        var normalized = NormalizeBarcode(barcode);
        if (normalized.Length == 0) return null;
        // The index loads once per service instance and then serves every later lookup.
        if (_canonicalBarcodeIndex is null) await LoadCanonicalBarcodeIndexAsync(cn, tx);
        return _canonicalBarcodeIndex.TryGetValue(normalized, out var code) ? code : null;
    }

    private static async Task<int?> FindRobaByNameAsync(SqlConnection cn, SqlTransaction tx, string name)
    {
        // Matches trimmed names without regard to case. When several goods share a name, the
        // lowest SIFROB is returned.
        await using var c = new SqlCommand("SELECT TOP 1 SIFROB FROM dbo.Robe WHERE UPPER(LTRIM(RTRIM(ISNULL(NAZIV,''))))=UPPER(LTRIM(RTRIM(@n))) ORDER BY SIFROB", cn, tx);
        c.Parameters.AddWithValue("@n", Cut(name, 50));
        var v = await c.ExecuteScalarAsync(); return v == null || v is DBNull ? null : System.Convert.ToInt32(v);
    }

    private static async Task<int?> FindMaterialByNameAsync(SqlConnection cn, SqlTransaction tx, string name)
    {
        // Only rows with TIP='M' count as material.
        await using var c = new SqlCommand("SELECT TOP 1 SIFRA FROM dbo.Materijal WHERE TIP='M' AND UPPER(LTRIM(RTRIM(ISNULL(NAZIV,''))))=UPPER(LTRIM(RTRIM(@n))) ORDER BY SIFRA", cn, tx);
        c.Parameters.AddWithValue("@n", Cut(name, 50));
        var v = await c.ExecuteScalarAsync(); return v == null || v is DBNull ? null : System.Convert.ToInt32(v);
    }

    private static async Task<bool> RobaCodeExistsAsync(SqlConnection cn, SqlTransaction tx, int code) =>
        await ScalarIntAsync(cn, tx, "SELECT COUNT(*) FROM dbo.Robe WHERE SIFROB=@s", ("@s", code)) > 0;

    private static async Task<bool> MaterialCodeExistsAsync(SqlConnection cn, SqlTransaction tx, int code) =>
        await ScalarIntAsync(cn, tx, "SELECT COUNT(*) FROM dbo.Materijal WHERE TIP='M' AND SIFRA=@s", ("@s", code)) > 0;


    private static string NormalizeLegacyCode(string? value)
    {
        // Null or blank input comes back as an empty string.
        var t = (value ?? "").Trim();
        if (t.Length == 0) return t;
        // Jedna legacy šifra može biti tekst u jednom CSV/MDB ekstraktu i broj u
        // drugom, često s različitim zarezom po regionalnom podešavanju. Ključ
        // mape mora biti jedan: cijeli broj bez decimalnog razdvajača.
        if (decimal.TryParse(t, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d) && d == decimal.Truncate(d))
            return decimal.Truncate(d).ToString(CultureInfo.InvariantCulture);
        // The second parse uses the current culture, so "12,0" on a comma-decimal system also
        // becomes "12".
        if (decimal.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out d) && d == decimal.Truncate(d))
            return decimal.Truncate(d).ToString(CultureInfo.InvariantCulture);
        return t;
    }

    // Univerzalna šema još koristi priručni komitent SIFRA=0 za unos proizvodnje.
    // Access import ga mora osigurati u svakoj svježoj/ponovljenoj migraciji.
    private static async Task EnsureRobaImportDefaultsAsync(SqlConnection cn, SqlTransaction tx)
    {
        // Every insert is guarded by an existence check, so running this on a fresh or repeated
        // migration adds only what is missing. The cost row is seeded only when ZavisniTroskovi
        // exists and is empty.
        const string sql = """

IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='D' AND SIFRA=0)
    INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ3,KONTO,SIFOPST,PDVBROJ,SYNC)
    VALUES('D',0,N'Vlastita proizvodnja',N'Iz vlastitih proizv jedinica','0',0,'0',0);
IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='D' AND SIFRA=1)
    INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ3,KONTO,SIFOPST,PDVBROJ,SYNC)
    VALUES('D',1,N'Nepoznat',N'Vanjski nepoznat proizvodjac','0',0,'0',0);

IF OBJECT_ID('dbo.ZavisniTroskovi','U') IS NOT NULL
AND NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi)
BEGIN
    INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR)
    VALUES(1,1,N'CARINA','',0,0,1);
END;
""";
        await using var c = new SqlCommand(sql, cn, tx);
        await c.ExecuteNonQueryAsync();
    }

    private static async Task<(byte Tip, short Troska)> LoadDefaultCostAsync(SqlConnection cn, SqlTransaction tx)
    {
        // Picks the lowest TIP and TROSAK pair. Running EnsureRobaImportDefaultsAsync first seeds
        // a row when the table exists and is empty.
        await using var c = new SqlCommand("SELECT TOP 1 TIP,TROSAK FROM dbo.ZavisniTroskovi ORDER BY TIP,TROSAK", cn, tx);
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("Šifrarnik ZavisniTroskovi je prazan; nije moguće dodati novu robu.");
        return (System.Convert.ToByte(r[0]), System.Convert.ToInt16(r[1]));
    }

    private static void AddRobaMigrationParams(SqlCommand c, int code, string barcode, string name, string jmj, decimal nc, decimal min, int asort, int tariff)
    {
        // A barcode longer than 15 characters after normalization is rejected instead of cut, so
        // distinct codes cannot collapse into one.
        if (NormalizeBarcode(barcode).Length > 15) throw new InvalidOperationException("Barkod " + barcode + " ima više od 15 znakova; nije skraćen niti uvezen.");
        c.Parameters.AddWithValue("@s", code);
        c.Parameters.AddWithValue("@b", NormalizeBarcode(barcode));
        c.Parameters.AddWithValue("@n", Cut(name, 50));
        c.Parameters.AddWithValue("@j", Cut(jmj, 5));
        // Decimal prices are passed as double parameters.
        c.Parameters.AddWithValue("@nc", System.Convert.ToDouble(nc));
        c.Parameters.AddWithValue("@min", System.Convert.ToDouble(min));
        // The assortment is clamped to 0..32767, so -5 becomes 0 and 40000 becomes 32767.
        c.Parameters.AddWithValue("@as", Math.Max(0, Math.Min(32767, asort)));
        c.Parameters.AddWithValue("@tar", tariff);
    }

    private static void AddMaterialMigrationParams(SqlCommand c, int code, string name, string jmj, decimal price, decimal min, int asort, int tariff)
    {
        c.Parameters.AddWithValue("@s", code);
        c.Parameters.AddWithValue("@n", Cut(name, 50));
        c.Parameters.AddWithValue("@j", Cut(jmj, 5));
        c.Parameters.AddWithValue("@c", System.Convert.ToDouble(price));
        c.Parameters.AddWithValue("@min", System.Convert.ToDouble(min));
        c.Parameters.AddWithValue("@as", Math.Max(0, Math.Min(32767, asort)));
        c.Parameters.AddWithValue("@tar", tariff);
    }

    /// <summary>
    /// A missing column or an unparseable cell yields 0.
    /// </summary>
    private static decimal DecimalCell(DataRow r, string? col) => col != null && TryDecimal(r[col], out var v) ? v : 0m;

    // Univerzalne Access tabele ponekad imaju ASORT kao broj, ali aplikacija ga
    // kod nekih maski serijalizovala kao stringove. Parsiramo CSV i MDB tolerantno.
    private static int IntCell(DataRow r, string? col)
    {
        if (col == null) return 0;
        var s = System.Convert.ToString(r[col])?.Trim() ?? "";
        // Thousands separators are excluded here, so "1,000" is not read as 1000 by this parse.
        if (int.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var i)) return i;
        // The fallback accepts decimals in the current culture and truncates them, so "12,7"
        // becomes 12 on a comma-decimal system.
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out var d))
        {
            // Values outside the int range, such as "3000000000", return 0 instead of overflowing.
            if (d < int.MinValue || d > int.MaxValue) return 0;
            return decimal.ToInt32(decimal.Truncate(d));
        }
        // Text that neither parse accepts returns 0.
        return 0;
    }

    private static string NormalizeBarcode(string? value) => LegacyInventoryPriceRules.NormalizeBarcode(value);

    /// <summary>
    /// Mutable holder for partner fields as read from the source. Every string defaults to empty,
    /// so missing columns never produce null.
    /// </summary>
    private sealed class RawPartner
    {
        public string Source { get; set; } = "";
        public string Role { get; set; } = "";
        public string Account { get; set; } = "";
        public string Name { get; set; } = "";
        public string Jib { get; set; } = "";
        public string Pdv { get; set; } = "";
        public string Address { get; set; } = "";
        public string City { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Contact { get; set; } = "";
        public string Giro { get; set; } = "";
    }

    /// <summary>
    /// Code, name and JIB of a partner already in the target database.
    /// </summary>
    private sealed record ExistingPartner(int Code, string Name, string Jib);

    private sealed partial record PartnerDbValues(
        string Naz1,
        string Naz2,
        string Pdv,
        string Address,
        string City,
        string Phone,
        string Contact,
        string Email,
        string Jib,
        string BuyerAccount,
        string SupplierAccount);
}
