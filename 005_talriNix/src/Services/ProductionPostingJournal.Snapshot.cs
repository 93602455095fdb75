/*
 * Records production postings in SQL Server together with a before-and-after record of stock. A
 * caller snapshots stock inside its transaction with BeginAsync or BeginItemsAsync, which lock the
 * rows and fingerprint their posted card history, then posts its documents, then calls
 * CompleteAsync with the same transaction. CompleteAsync requires a balanced general-ledger
 * journal and re-reads each snapshot. It keeps only the changed items as legs, taking their
 * quantity and value from the captured card tables, and stores the operation as JSON with document
 * links and an audit entry. EnsureAsync creates the journal tables, and CheckPeriodAsync rejects
 * dates in a closed period.
 */
namespace talriNix.Services;

using Microsoft.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Metapodatkovni nalog sigurnosnog knjiženja proizvodnje.</summary>
public static partial class ProductionPostingJournal
{
    /// <summary>
    /// The batch takes an exclusive, transaction-owned application lock, waiting up to 15 seconds,
    /// so concurrent callers cannot both see a table as missing and both try to create it. The
    /// unique index on BrNalGK permits one posting row per general-ledger journal, so a second
    /// insert for the same journal fails. The link table's key covers every column, so a duplicate
    /// link row is rejected. Any error rolls back the transaction and is rethrown to the caller.
    /// </summary>
    public const string SchemaSql = """
BEGIN TRY
 BEGIN TRANSACTION;
 DECLARE @productionSchemaLock int;
 EXEC @productionSchemaLock = sys.sp_getapplock
     @Resource = N'talriNix.ProductionPostingJournal.Schema',
     @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000;
 IF @productionSchemaLock < 0
     THROW 51000, N'Nije moguće zaključati pripremu šeme proizvodnje.', 1;

IF OBJECT_ID('dbo.talriNix_ProizvodnjaKnjizenje','U') IS NULL
BEGIN
 CREATE TABLE dbo.talriNix_ProizvodnjaKnjizenje(
 ID int IDENTITY PRIMARY KEY,Vrsta nvarchar(12) NOT NULL,NalogID int NULL,
 Datum date NOT NULL,BrNalGK int NOT NULL,Status nvarchar(20) NOT NULL,
 Podaci nvarchar(max) NOT NULL,Korisnik nvarchar(100) NOT NULL,
 Vrijeme datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
 CREATE UNIQUE INDEX UX_talriNix_ProizvodnjaKnjizenje_GK ON dbo.talriNix_ProizvodnjaKnjizenje(BrNalGK);
END;
IF OBJECT_ID('dbo.talriNix_ProizvodnjaHistorija','U') IS NULL
 CREATE TABLE dbo.talriNix_ProizvodnjaHistorija(
 ID bigint IDENTITY PRIMARY KEY,KnjizenjeID int NOT NULL,Akcija nvarchar(30) NOT NULL,
 Korisnik nvarchar(100) NOT NULL,Vrijeme datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
 Napomena nvarchar(500) NOT NULL);
IF OBJECT_ID('dbo.talriNix_ProizvodnjaVeza','U') IS NULL
 CREATE TABLE dbo.talriNix_ProizvodnjaVeza(
 KnjizenjeID int NOT NULL,Tabela nvarchar(40) NOT NULL,Tip char(1) NOT NULL,
 Objekat int NOT NULL,TipDok int NOT NULL,Broj int NOT NULL,
 CONSTRAINT PK_talriNix_ProizvodnjaVeza PRIMARY KEY(KnjizenjeID,Tabela,Tip,Objekat,TipDok,Broj));

 COMMIT TRANSACTION;
END TRY
BEGIN CATCH
 IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;
 THROW;
END CATCH;
""";

    /// <summary>
    /// The batch is idempotent because each table is created only when OBJECT_ID finds it missing,
    /// so it can run on every start.
    /// </summary>
    public static async Task EnsureAsync(SqlConnection cn)
    {
        await using var c = new SqlCommand(SchemaSql, cn);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Doubles each closing bracket, so "a]b" becomes "[a]]b]" and the name cannot close the quoted
    /// identifier early.
    /// </summary>
    private static string Q(string x) => "[" + x.Replace("]", "]]") + "]";
    private static JsonElement J(object x) => JsonSerializer.SerializeToElement(x);
    /// <summary>
    /// Missing keys and JSON nulls both give an empty string; other values give their trimmed text,
    /// so numbers come back as their literal digits.
    /// </summary>
    private static string S(Dictionary<string, JsonElement> r, string name)
        => !r.TryGetValue(name, out var v) || v.ValueKind == JsonValueKind.Null ? "" : v.ToString().Trim();
    /// <summary>
    /// JSON true counts as 1. Text is parsed in the invariant culture, so "2.5" becomes 2.5, while
    /// false, empty or unparsable values give 0.
    /// </summary>
    private static decimal N(Dictionary<string, JsonElement> r, string name)
        => r.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.True ? 1M
          : decimal.TryParse(S(r, name), System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0M;
    /// <summary>
    /// The copy ignores case in keys, so S and N find a column even when the JSON property casing
    /// differs.
    /// </summary>
    private static Dictionary<string, JsonElement> Copy(Dictionary<string, JsonElement> r)
        => new(r, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When the lock table is absent, or has no row with ID 1, nothing is returned and every date
    /// passes. HOLDLOCK keeps that row from changing until the transaction ends.
    /// </summary>
    public static async Task CheckPeriodAsync(SqlConnection cn, SqlTransaction tx, DateTime date)
    {
        await using var c = new SqlCommand(
            "IF OBJECT_ID('dbo.FinansZakljucavanjePerioda','U') IS NOT NULL SELECT ZAKLJUCANODO FROM dbo.FinansZakljucavanjePerioda WITH(HOLDLOCK) WHERE ID=1 ELSE SELECT CAST(NULL AS date)",
            cn, tx);
        var v = await c.ExecuteScalarAsync();
        // The locked day itself is closed. With a lock up to 31.12, a date of 31.12 throws and a
        // date of 1.1 of the next year passes.
        if (v != null && v != DBNull.Value && date.Date <= Convert.ToDateTime(v).Date)
            throw new InvalidOperationException($"Period do {Convert.ToDateTime(v):dd.MM.yyyy} je zaključan. Koristi storno na datum otvorenog perioda.");
    }

    public static async Task<Operation> BeginAsync(SqlConnection cn, SqlTransaction tx,
                                                   params (string Kind, string Tip, int Site)[] sites)
    {
        var op = new Operation();
        // Removing duplicates and sorting by kind, type and site makes every caller lock
        // warehouses in the same order.
        foreach (var s in sites.Distinct().OrderBy(x => x.Kind).ThenBy(x => x.Tip).ThenBy(x => x.Site))
            op.Before.AddRange(await WarehouseAsync(cn, tx, s.Kind, s.Tip, s.Site));
        return op;
    }

    public static async Task<Operation> BeginItemsAsync(
        SqlConnection cn, SqlTransaction tx, IEnumerable<Stock> items)
    {
        var op = new Operation();
        // Only the first item for each Key is kept. Sorting on all five fields gives a fixed order
        // for the row locks taken by CurrentAsync.
        foreach (var i in items.GroupBy(x => x.Key)
                               .Select(x => x.First())
                               .OrderBy(x => x.Kind).ThenBy(x => x.Tip)
                               .ThenBy(x => x.Site).ThenBy(x => x.ItemType).ThenBy(x => x.Item))
            op.Before.Add(await CurrentAsync(cn, tx, i));
        return op;
    }

    private static async Task<List<Stock>> WarehouseAsync(SqlConnection cn, SqlTransaction tx, string kind, string tip, int site)
    {
        bool mat = kind == "MAT";
        // For materials, CIJENA is selected twice, so Nc, Fc and Price all hold the material
        // price. For goods, the literal 'M' fills the item-type column and the price comes from
        // the sixth column.
        string sql = mat
            ? "SELECT TIPMAT,MATID,KOLICINA,CIJENA,CIJENA FROM MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@s ORDER BY TIPMAT,MATID"
            : "SELECT 'M',SIFROB,KOLICINA,NC,FC,CIJENA FROM RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s ORDER BY SIFROB";
        var list = new List<Stock>();
        await using (var c = new SqlCommand(sql, cn, tx))
        {
            c.Parameters.AddWithValue("@t", tip);
            c.Parameters.AddWithValue("@s", site);
            await using var r = await c.ExecuteReaderAsync();
            decimal dv(int i) => r.IsDBNull(i) ? 0M : Convert.ToDecimal(r[i]);
            while (await r.ReadAsync())
                list.Add(new Stock
                {
                    Kind = kind,
                    Tip = tip,
                    Site = site,
                    ItemType = r[0]?.ToString()?.Trim() ?? "M",
                    Item = Convert.ToInt32(r[1]),
                    Exists = true,
                    Qty = dv(2),
                    Nc = dv(3),
                    Fc = dv(4),
                    Price = mat ? dv(3) : dv(5)
                });
        }
        // Fingerprints are computed only after the reader block is disposed, because these queries
        // run further commands on the same connection.
        foreach (var i in list)
            i.Fingerprint = await CardHashAsync(cn, tx, i);
        return list;
    }

    private static async Task<Stock> CurrentAsync(SqlConnection cn, SqlTransaction tx, Stock key)
    {
        // Only the key fields are copied. If no row is found, Exists stays false and all amounts
        // stay 0, yet a fingerprint is still computed.
        var s = new Stock { Kind = key.Kind, Tip = key.Tip, Site = key.Site, ItemType = key.ItemType, Item = key.Item };
        string sql = s.Kind == "MAT"
            ? "SELECT KOLICINA,CIJENA,CIJENA,CIJENA FROM MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@s AND TIPMAT=@mt AND MATID=@i"
            : "SELECT KOLICINA,NC,FC,CIJENA FROM RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@i";
        await using (var c = new SqlCommand(sql, cn, tx))
        {
            c.Parameters.AddWithValue("@t", s.Tip);
            c.Parameters.AddWithValue("@s", s.Site);
            // @mt is added in both cases, but only the material query refers to it.
            c.Parameters.AddWithValue("@mt", s.ItemType);
            c.Parameters.AddWithValue("@i", s.Item);
            await using var r = await c.ExecuteReaderAsync();
            decimal dv(int i) => r.IsDBNull(i) ? 0M : Convert.ToDecimal(r[i]);
            if (await r.ReadAsync())
            {
                s.Exists = true;
                s.Qty = dv(0);
                s.Nc = dv(1);
                s.Fc = dv(2);
                s.Price = dv(3);
            }
        }
        s.Fingerprint = await CardHashAsync(cn, tx, s);
        return s;
    }

    private static async Task<string> CardHashAsync(SqlConnection cn, SqlTransaction tx, Stock s)
    {
        bool mat = s.Kind == "MAT";
        // Only card rows whose document has KNJIZENO set are read, each with its document date.
        // The order is fixed by document type, number and line, so the same history always
        // produces the same text.
        string sql = mat
            ? @"SELECT C.*,D.DATUM AS POSTING_DATE FROM KarticaMaterijala C WITH(HOLDLOCK) JOIN DokumentMaterijal D WITH(HOLDLOCK) ON D.TIPMAG=C.TIPMAG AND D.MAGID=C.MAGID AND D.TIPDOK=C.TIPDOK AND D.BRDOK=C.BRDOK WHERE C.TIPMAG=@t AND C.MAGID=@s AND C.TIPMAT=@mt AND C.MATID=@i AND D.KNJIZENO<>0 ORDER BY C.TIPDOK,C.BRDOK,C.RBR FOR JSON PATH,INCLUDE_NULL_VALUES"
            : @"SELECT C.*,D.DATUM AS POSTING_DATE FROM RobaKartica C WITH(HOLDLOCK) JOIN RobaDokument D WITH(HOLDLOCK) ON D.TIPOBJ=C.TIPOBJ AND D.SIFOBJ=C.SIFOBJ AND D.TIPDOK=C.TIPDOK AND D.BRDOK=C.BRDOK WHERE C.TIPOBJ=@t AND C.SIFOBJ=@s AND C.SIFROB=@i AND D.KNJIZENO<>0 ORDER BY C.TIPDOK,C.BRDOK,C.RBR FOR JSON PATH,INCLUDE_NULL_VALUES";
        string text = await JsonAsync(cn, tx, sql,
            ("@t", s.Tip), ("@s", s.Site), ("@mt", s.ItemType), ("@i", s.Item));
        // For goods, the leveling cards and the KP document cards linked through KPOpis.SIFPROIZV
        // are appended, so changes there also change the fingerprint.
        if (!mat)
            text += await JsonAsync(cn, tx,
                @"SELECT C.*,D.DATUM AS POSTING_DATE FROM RobaNivelacijaKartica C WITH(HOLDLOCK) JOIN RobaNivelacijaDokument D WITH(HOLDLOCK) ON D.TIPOBJ=C.TIPOBJ AND D.SIFOBJ=C.SIFOBJ AND D.TIPDOK=C.TIPDOK AND D.BRDOK=C.BRDOK WHERE C.TIPOBJ=@t AND C.SIFOBJ=@s AND C.SIFROB=@i AND D.KNJIZENO<>0 ORDER BY C.TIPDOK,C.BRDOK,C.RBR FOR JSON PATH,INCLUDE_NULL_VALUES",
                ("@t", s.Tip), ("@s", s.Site), ("@i", s.Item));
        if (!mat)
            text += await JsonAsync(cn, tx,
                @"SELECT C.*,D.DATUM AS POSTING_DATE FROM KPDokumentKartica C WITH(HOLDLOCK) JOIN KPDokument D WITH(HOLDLOCK) ON D.TIPMAG=C.TIPMAG AND D.MAGID=C.MAGID AND D.BRDOK=C.BRDOK JOIN KPOpis P ON P.SIFROB=C.SIFROB WHERE C.TIPMAG=@t AND C.MAGID=@s AND P.SIFPROIZV=@i AND D.KNJIZENO<>0 ORDER BY C.BRDOK,C.RBR",
                ("@t", s.Tip), ("@s", s.Site), ("@i", s.Item));
        // The hash is SHA-256 of the UTF-8 text, written as uppercase hex. Any change in the
        // posted history gives a different value.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Two missing rows are always equal. When both rows exist, each of the four amounts may differ
    /// by less than 0.0000001, and the card fingerprints must match exactly.
    /// </summary>
    private static bool Equal(Stock a, Stock b) => a.Exists == b.Exists &&
        (!a.Exists || (Math.Abs(a.Qty - b.Qty) < .0000001M &&
         Math.Abs(a.Nc - b.Nc) < .0000001M && Math.Abs(a.Fc - b.Fc) < .0000001M &&
         Math.Abs(a.Price - b.Price) < .0000001M && a.Fingerprint == b.Fingerprint));

    private static async Task<SavedTable> ReadTableAsync(SqlConnection cn, SqlTransaction tx,
                                                         string table, string where, params (string, object)[] args)
    {
        // The table name must appear in Allowed before it is bracket-quoted into the SQL. The
        // where text is inserted as written, and its values are passed as parameters through args.
        if (!Allowed.Contains(table)) throw new InvalidOperationException("Nepodržana tabela evidencije.");
        var json = await JsonAsync(cn, tx, $"SELECT * FROM dbo.{Q(table)} WITH(UPDLOCK,HOLDLOCK) WHERE {where} FOR JSON PATH,INCLUDE_NULL_VALUES", args);
        var rows = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json) ?? new();
        // Each row becomes a case-insensitive dictionary, and a null result becomes an empty
        // table.
        return new SavedTable { Name = table, Rows = rows.Select(Copy).ToList() };
    }

    public static async Task CompleteAsync(SqlConnection cn, SqlTransaction tx, Operation op,
                                           string kind, int? orderId, DateTime date, int journal)
    {
        // The balance check runs before any state is set or read, so an empty or unbalanced
        // journal stops the posting with nothing written.
        await ProvjeriRavnotezuAsync(cn, tx, journal);
        op.Kind = kind;
        op.OrderId = orderId;
        op.Date = date;
        op.Journal = journal;
        await CaptureTablesAsync(cn, tx, op);
        foreach (var s in op.Before)
        {
            var a = await CurrentAsync(cn, tx, s);
            // Only items whose stock values or card fingerprints changed become legs. Unchanged
            // items leave no trace in the stored JSON.
            if (!Equal(s, a))
            {
                var (q, v) = Movement(op, a);
                op.Legs.Add(new Leg { Before = s, After = a, Quantity = q, Value = v,
                                      VatRate = await VatRateAsync(cn, tx, a) });
            }
        }
        // Clearing the snapshots keeps them out of the serialized JSON, so only the legs and the
        // captured tables are stored.
        op.Before.Clear();
        await using var c = new SqlCommand(
            "INSERT dbo.talriNix_ProizvodnjaKnjizenje(Vrsta,NalogID,Datum,BrNalGK,Status,Podaci,Korisnik) OUTPUT inserted.ID VALUES(@k,@n,@d,@g,'KNJIZEN',@j,@u)",
            cn, tx);
        c.Parameters.AddWithValue("@k", kind);
        c.Parameters.AddWithValue("@n", (object?)orderId ?? DBNull.Value);
        c.Parameters.AddWithValue("@d", date.Date);
        c.Parameters.AddWithValue("@g", journal);
        // The JSON is serialized before the generated ID is assigned to op.Id on the next lines.
        c.Parameters.AddWithValue("@j", JsonSerializer.Serialize(op));
        c.Parameters.AddWithValue("@u", User());
        op.Id = Convert.ToInt32(await c.ExecuteScalarAsync());
        // One link row is written for each captured document header. For DokumentMaterijal and
        // KPDokument, mat is true, so the warehouse columns TIPMAG and MAGID supply the type and
        // site.
        foreach (var t in op.Tables.Where(x => x.Name is "RobaDokument" or "DokumentMaterijal" or "KPDokument"))
            foreach (var r in t.Rows)
            {
                bool mat = t.Name != "RobaDokument";
                await using var l = new SqlCommand("INSERT dbo.talriNix_ProizvodnjaVeza VALUES(@i,@tb,@t,@s,@d,@b)", cn, tx);
                l.Parameters.AddWithValue("@i", op.Id);
                l.Parameters.AddWithValue("@tb", t.Name);
                l.Parameters.AddWithValue("@t", S(r, mat ? "TIPMAG" : "TIPOBJ"));
                l.Parameters.AddWithValue("@s", (int)N(r, mat ? "MAGID" : "SIFOBJ"));
                l.Parameters.AddWithValue("@d", (int)N(r, "TIPDOK"));
                l.Parameters.AddWithValue("@b", (int)N(r, "BRDOK"));
                await l.ExecuteNonQueryAsync();
            }
        await AuditAsync(cn, tx, op.Id, "KNJIZENJE", "");
    }

    private static async Task ProvjeriRavnotezuAsync(SqlConnection cn, SqlTransaction tx, int journal)
    {
        // Each debit and credit is converted to two decimals before summing, so the comparison
        // uses the amounts rounded to cents.
        const string sql = """
SELECT COUNT_BIG(*),
       COALESCE(SUM(CONVERT(decimal(28, 2), duguje)), 0),
       COALESCE(SUM(CONVERT(decimal(28, 2), potrazuje)), 0)
FROM dbo.GlavnaKnjiga WHERE brnal = @journal;
""";
        await using var command = new SqlCommand(sql, cn, tx);
        command.Parameters.Add("@journal", System.Data.SqlDbType.Int).Value = journal;
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync() || reader.GetInt64(0) == 0)
            throw new InvalidOperationException($"GK nalog {journal} nema stavki.");
        var debit = reader.GetDecimal(1);
        var credit = reader.GetDecimal(2);
        // Any non-zero difference rejects the journal. For example, a debit of 100.00 against a
        // credit of 99.99 leaves 0.01, which throws.
        var difference = Math.Abs(debit - credit);
        if (difference != 0M)
            throw new InvalidOperationException(
                $"GK nalog {journal} nije u ravnoteži. Duguje {debit:N2} KM, potražuje {credit:N2} KM, razlika {difference:N2} KM.");
    }

    private static (decimal, decimal) Movement(Operation op, Stock key)
    {
        bool mat = key.Kind == "MAT";
        // When the card table was not captured, the row list is empty and the movement is (0, 0).
        var t = op.Tables.FirstOrDefault(x => x.Name == (mat ? "KarticaMaterijala" : "RobaKartica"))?.Rows ?? new();
        decimal q = 0, v = 0;
        foreach (var r in t)
        {
            if (S(r, mat ? "TIPMAG" : "TIPOBJ") != key.Tip) continue;
            if (N(r, mat ? "MAGID" : "SIFOBJ") != key.Site) continue;
            if (N(r, mat ? "MATID" : "SIFROB") != key.Item) continue;
            if (mat && S(r, "TIPMAT") != key.ItemType) continue;
            // MULT carries the direction. A row with KOLICINA 5, MULT -1 and a price of 2.40 adds
            // -5 to the quantity and -12 to the value, using CIJENA for materials and NC for
            // goods.
            decimal kol = N(r, "KOLICINA") * N(r, "MULT");
            q += kol;
            v += kol * N(r, mat ? "CIJENA" : "NC");
        }
        return (q, v);
    }
}
