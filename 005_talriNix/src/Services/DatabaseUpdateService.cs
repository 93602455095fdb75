/*
 * Brings the selected company's database up to the tables, columns and reference rows the
 * application expects, then reports what it found. EnsureCurrentCompanyAsync runs a fixed
 * sequence: transfer document settings, two DDL and seed batches, the schema routines of several
 * other services, then read-only checks on one shared connection. Every step appends a line to a
 * single DatabaseUpdateResult, where lines starting with "✗" mark failure and "⚠" lines only set
 * NeedsConfiguration. The SQL in this class checks for existence before it creates or inserts, so
 * repeated runs only fill in what is missing.
 */
using System.Data.Common;
using talriNix.Data;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public static class DatabaseUpdateService
{
    /// <summary>
    /// Each ensure step opens and disposes its own connection, and any exception from a step
    /// propagates, so no partial result is returned. The checks at the end only read. They pass for
    /// TipKomitenta because EnsureTipKomitentaDefaultsAsync has already seeded those rows.
    /// </summary>
    public static async Task<DatabaseUpdateResult> EnsureCurrentCompanyAsync()
    {
        // Fails before any database work when no company is selected, which also makes the null
        // guards in the private ensure methods unreachable from here.
        if (AppSession.Firma == null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        var result = new DatabaseUpdateResult { Database = AppSession.Firma.Baza };
        await TransferDocumentSettings.EnsureAsync(AppSession.Config, AppSession.Firma.Baza);
        // Added without checking anything, because reaching this line already means EnsureAsync
        // did not throw.
        result.Messages.Add("Settings: tip 7 ULMAT za MP/VP provjeren/dodan.");
        await using (var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza))
        {
            await cn.OpenAsync();
            // Only creates the table when it is absent and never alters an existing one. Column
            // changes made here therefore would not reach databases that already have it. The
            // five-column key allows one row per object, document and item.
            await using var cmd = new SqlCommand(@"IF OBJECT_ID('dbo.FinansLagerPrijeDokumenta','U') IS NULL
CREATE TABLE dbo.FinansLagerPrijeDokumenta(
 ID bigint IDENTITY(1,1) NOT NULL,
 TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL,SIFROB int NOT NULL,
 POSTOJAO bit NOT NULL,KOLICINA float NOT NULL,FC float NOT NULL,NC float NOT NULL,CIJENA float NOT NULL,
 CONSTRAINT PK_FinansLagerPrijeDokumenta PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SIFROB));", cn);
            await cmd.ExecuteNonQueryAsync();
        }
        result.Messages.Add("Prethodno stanje zalihe: tabela provjerena/kreirana.");
        // Creates ZavisniTroskovi if absent and adds KONTO_TROSKA if missing. It seeds eight TIP=1
        // rows only when no TIP=1 row exists, then tops up codes 100–103. @tar is the lowest
        // SIFTAR in Tarife, or NULL when Tarife is empty, which the nullable column accepts. For
        // example, with only code 1 present the seed block is skipped and 100–103 are added. A
        // code is still skipped if its description already exists under another code, such as
        // "Osiguranje" stored as code 50.
        await using (var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza))
        { await cn.OpenAsync(); await using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.ZavisniTroskovi','U') IS NULL
BEGIN
 CREATE TABLE dbo.ZavisniTroskovi(
 TIP tinyint NOT NULL,TROSAK smallint NOT NULL,OPIS nvarchar(30) NULL,ZIRO nvarchar(30) NULL,
 PROCENAT tinyint NOT NULL DEFAULT(0),VRIJEDNOST float NOT NULL DEFAULT(0),SIFTAR smallint NULL,
 ULAZNA tinyint NOT NULL DEFAULT(0),SIFROB int NOT NULL DEFAULT(0),SYNC tinyint NOT NULL DEFAULT(0),
 CONSTRAINT PK_ZavisniTroskovi PRIMARY KEY(TIP,TROSAK));
END;
IF COL_LENGTH('dbo.ZavisniTroskovi','KONTO_TROSKA') IS NULL
 ALTER TABLE dbo.ZavisniTroskovi ADD KONTO_TROSKA nvarchar(30) NULL;
-- Početni sadržaj samo ako nema troškova TIP=1. Postojeće šifre/opisi/konta se ne prepisuju.
IF NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=1)
BEGIN
 DECLARE @tar smallint=(SELECT TOP(1) SIFTAR FROM dbo.Tarife ORDER BY SIFTAR);
 INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR)
 VALUES(1,1,N'Carina','',0,0,@tar),(1,2,N'Ostali troškovi','',0,0,@tar),
 (1,7,N'Trošak KUF','',0,0,@tar),(1,8,N'Trošak KUF TN','',0,0,@tar),
 (1,100,N'Prevoz van BiH','',0,0,@tar),(1,101,N'Prevoz unutar BiH','',0,0,@tar),
 (1,102,N'Špedicija','',0,0,@tar),(1,103,N'Osiguranje','',0,0,@tar);
END;
-- Dodaj nedostajuće osnovne vrste bez promjene postojećih šifri ili opisa.
INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR)
SELECT 1,d.Sifra,d.Opis,'',0,0,(SELECT TOP(1) SIFTAR FROM dbo.Tarife ORDER BY SIFTAR)
FROM (VALUES(100,N'Prevoz van BiH'),(101,N'Prevoz unutar BiH'),(102,N'Špedicija'),(103,N'Osiguranje')) d(Sifra,Opis)
WHERE NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi z WHERE z.TIP=1 AND z.TROSAK=d.Sifra)
AND NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi z WHERE z.TIP=1 AND z.OPIS=d.Opis);", cn); await cmd.ExecuteNonQueryAsync(); }
        result.Messages.Add("Šifrarnik zavisnih troškova i predložena konta: provjereno.");
        // These calls run in sequence and each is awaited before the next starts, so a failure
        // stops everything after it, including the checks below.
        await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();
        await EnsureTipKomitentaDefaultsAsync();
        await EnsureOperationalDefaultsAsync(result);
        await new AutoPostingSettingsService().EnsureDefaultsAsync();
        await new FinancialDocumentService(null, null).EnsureFiscalSchemaAsync();
        await new MaterialAccountingService().EnsureSchemaAsync();
        await new ProductionService().EnsureSchemaAsync();
        await new CompanyMemorandumService(null).EnsureAsync();
        await new EInvoiceService().EnsureSchemaAsync();

        // Single connection reused by every check, which only reads and never repairs.
        await using var cn2 = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn2.OpenAsync();
        await CheckColumnAsync(cn2, result, "BlagajnaDokument", "DATDOK", "Datum dokumenta na ulaznom računu");
        await CheckColumnAsync(cn2, result, "BlagajnaDokument", "DATPRIJEMA", "Datum prijema ulaznog računa");
        await CheckColumnAsync(cn2, result, "BlagajnaDokument", "ROKPL", "Rok plaćanja ulaznog računa");
        await CheckColumnAsync(cn2, result, "DokumentMaterijal", "DATDOK", "Datum dokumenta u Materijalnom");
        await CheckColumnAsync(cn2, result, "DokumentMaterijal", "DATPRIJEMA", "Datum prijema u Materijalnom");
        await CheckColumnAsync(cn2, result, "DokumentMaterijal", "ROKPL", "Rok plaćanja u Materijalnom");
        await CheckColumnAsync(cn2, result, "GlavnaKnjiga", "DATDOK", "Datum dokumenta u Glavnoj knjizi");
        await CheckTableAsync(cn2, result, "talriNix_ERacunDokument", "eRačun UBL 2.1 evidencija");
        // Every auto-posting setting is checked with allowMissing, so an absent row yields a
        // warning rather than a failure. Settings 43 and 44 additionally tolerate an empty
        // account.
        await CheckAutoSettingAsync(cn2, result, 4, "Domaći dobavljači", allowMissing: true);
        await CheckAutoSettingAsync(cn2, result, 15, "Domaći kupci", allowMissing: true);
        await CheckAutoSettingAsync(cn2, result, 40, "Uvozni pretporez / PDV po JCI", allowMissing: true);
        await CheckAutoSettingAsync(cn2, result, 41, "Carina i carinske dažbine", allowMissing: true);
        await CheckAutoSettingAsync(cn2, result, 42, "PDV pri uvozu", allowMissing: true);
        await CheckAutoSettingAsync(cn2, result, 43, "INO kupci", allowBlankAccount: true, allowMissing: true);
        await CheckAutoSettingAsync(cn2, result, 44, "INO dobavljači", allowBlankAccount: true, allowMissing: true);
        await CheckTipKomitentaAsync(cn2, result, "K", "Kupci/Dobavljači");
        await CheckTipKomitentaAsync(cn2, result, "S", "Skladište materijala");
        await CheckTipKomitentaAsync(cn2, result, "M", "Maloprodajni objekat");
        await CheckTipKomitentaAsync(cn2, result, "V", "Veleprodajni objekat");
        await CheckTipKomitentaAsync(cn2, result, "U", "Uposlenik");
        // Success depends only on the "✗" prefix. Warnings with "⚠" still count as success but
        // leave NeedsConfiguration set.
        result.Success = !result.Messages.Any(x => x.StartsWith("✗"));
        return result;
    }

    /// <summary>
    /// Seeds placeholder rows that other tables reference, then reports counts. Each SQL section is
    /// skipped silently when its target table does not exist.
    /// </summary>
    private static async Task EnsureOperationalDefaultsAsync(DatabaseUpdateResult result)
    {
        if (AppSession.Firma == null) return;
        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        // Adds the -/0 analytic used by GL lines without a partner, producer rows D/0 and D/1, and
        // code 1 for nine partner types. It also adds vehicle 0 for every partner of ten types, D
        // included, and ZavisniTroskovi codes 1, 2, 7 and 8 with literal SIFTAR values. Those last
        // codes only take effect where the earlier seed was skipped because other TIP=1 rows
        // already existed.
        await using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.Komitenti','U') IS NOT NULL
BEGIN
    -- Tehnička analitika za GK stavke koje nemaju stvarnog komitenta.
    -- GlavnaKnjiga ima FK (TipAnalitike,Analitika) -> Komitenti(TIP,SIFRA).
    IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='-' AND SIFRA=0)
        INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,KONTO,SIFOPST,PDVBROJ,SYNC)
        VALUES('-',0,N'Bez analitike','0',0,'0',0);

    -- Legacy default proizvođači koje očekuje Robe FK: D/0 vlastita proizvodnja, D/1 nepoznat.
    IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='D' AND SIFRA=0)
        INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ3,KONTO,SIFOPST,PDVBROJ,SYNC)
        VALUES('D',0,N'Vlastita proizvodnja',N'Iz vlastitih proizv jedinica','0',0,'0',0);
    IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='D' AND SIFRA=1)
        INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ3,KONTO,SIFOPST,PDVBROJ,SYNC)
        VALUES('D',1,N'Nepoznat',N'Vanjski nepoznat proizvodjac','0',0,'0',0);

    DECLARE @d table(TIP char(1), NAZIV nvarchar(60));
    INSERT @d(TIP,NAZIV) VALUES
    ('K',N'Komitent 1'),('M',N'MP 1'),('V',N'VP 1'),('S',N'Skladište materijala 1'),
    ('G',N'Skladište GP 1'),('B',N'Blagajna 1'),('P',N'Proizvodnja 1'),
    ('R',N'Radna jedinica 1'),('T',N'Skladište inventara 1');

    INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,KONTO,SIFOPST,PDVBROJ,SYNC)
    SELECT d.TIP,1,d.NAZIV,'0',0,'0',0
    FROM @d d
    WHERE NOT EXISTS(SELECT 1 FROM dbo.Komitenti k WHERE k.TIP=d.TIP AND k.SIFRA=1);
END;

IF OBJECT_ID('dbo.KomitentiVozila','U') IS NOT NULL AND OBJECT_ID('dbo.TipVozila','U') IS NOT NULL
BEGIN
    IF NOT EXISTS(SELECT 1 FROM dbo.TipVozila WHERE TIP='-')
        INSERT dbo.TipVozila(TIP,OPIS) VALUES('-',N'Nepoznat');

    INSERT dbo.KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS,SYNC)
    SELECT k.TIP,k.SIFRA,0,'-',N'NEPOZNATO',NULL,N'Osnovni zapis',0
    FROM dbo.Komitenti k
    WHERE k.TIP IN('K','M','V','S','G','B','P','R','T','D')
      AND NOT EXISTS(SELECT 1 FROM dbo.KomitentiVozila v WHERE v.TIPKOM=k.TIP AND v.SIFKOM=k.SIFRA AND v.SIFRA=0);
END;

IF OBJECT_ID('dbo.ZavisniTroskovi','U') IS NOT NULL
BEGIN
    IF NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=1 AND TROSAK=1)
        INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR) VALUES(1,1,N'CARINA','',0,0,1);
    IF NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=1 AND TROSAK=2)
        INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR) VALUES(1,2,N'Ostali troškovi','',0,0,1);
    IF NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=1 AND TROSAK=7)
        INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR) VALUES(1,7,N'Trošak KUF','',0,0,1);
    IF NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=1 AND TROSAK=8)
        INSERT dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR) VALUES(1,8,N'Trošak KUF TN','',0,0,3);
END;", cn))
            await cmd.ExecuteNonQueryAsync();

        // Local helper that runs a scalar count on the already open connection and converts the
        // COUNT(*) result to int.
        async Task<int> qco(string q)
        {
            await using var c = new SqlCommand(q, cn);
            object? o = await c.ExecuteScalarAsync();
            return Convert.ToInt32(o);
        }

        // Counts are re-read after the batch, so they show the final state rather than what was
        // inserted.
        int gk0 = await qco("SELECT COUNT(*) FROM dbo.Komitenti WHERE TIP='-' AND SIFRA=0");
        int d1  = await qco("SELECT COUNT(*) FROM dbo.Komitenti WHERE SIFRA=1 AND TIP IN('K','M','V','S','G','B','P','R','T','D')");
        int dv  = await qco("SELECT COUNT(*) FROM dbo.KomitentiVozila WHERE SIFRA=0 AND TIPKOM IN('K','M','V','S','G','B','P','R','T','D')");
        int b   = await qco("SELECT COUNT(*) FROM dbo.ZavisniTroskovi");

        result.Messages.Add(gk0 > 0 ? "✓ GK tehnička analitika: -/0" : "✗ Nedostaje GK tehnička analitika -/0");
        // The denominator 10 matches the nine types in @d plus D. This line and the vehicle line
        // are always "✓", so they never fail the result.
        result.Messages.Add($"✓ Operativni defaulti: {d1}/10 analitika sa šifrom 1 (uključujući D/1)");
        result.Messages.Add($"✓ KomitentiVozila: {dv} osnovnih zapisa (vozilo 0)");
        // An empty ZavisniTroskovi is reported as a failure even though both batches try to fill
        // it.
        result.Messages.Add(b > 0 ? $"✓ Zavisni troškovi: {b} zapisa" : "✗ Šifrarnik ZavisniTroskovi je prazan");
    }

    /// <summary>
    /// Creates TipKomitenta when absent. Each of the twenty default types is inserted only if its
    /// TIP is missing, so the descriptions and flags of existing rows are never overwritten.
    /// </summary>
    private static async Task EnsureTipKomitentaDefaultsAsync()
    {
        if (AppSession.Firma == null) return;
        await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        await cn.OpenAsync();
        await using (var cmd = new SqlCommand(@"IF OBJECT_ID('dbo.TipKomitenta','U') IS NULL
CREATE TABLE dbo.TipKomitenta(TIP nvarchar(1) NOT NULL PRIMARY KEY,OPIS nvarchar(80) NULL,KOMITENTZAKUF nvarchar(1) NOT NULL CONSTRAINT DF_talriNix_TK_K DEFAULT('N'),OBJEKATZAKUF nvarchar(1) NOT NULL CONSTRAINT DF_talriNix_TK_O DEFAULT('N'),OBJASNJENJE nvarchar(200) NULL)", cn)) await cmd.ExecuteNonQueryAsync();
        // Each tuple is (TIP, OPIS, KOMITENTZAKUF, OBJEKATZAKUF), and the flags are "Y" or "N" to
        // match the column defaults of 'N'.
        var defs = new[] { ("-","Nepoznat/Gotovinska prodaja","N","N"), ("A","Analitika ostala (za finansije)","N","N"), ("B","Blagajna","N","N"), ("C","Centrala","N","Y"), ("D","Proizvođači","N","N"), ("E","Analitika automatskog knjiženja","N","N"), ("F","Analitika za interne Fakture","Y","N"), ("G","Skladište gotovih proizvoda","N","Y"), ("H","Privatna lica (akcija, rabat)","N","N"), ("J","Tehnički pregled","N","N"), ("K","Kupci/Dobavljači","Y","N"), ("M","Maloprodajni objekat","N","Y"), ("N","Blagajnički komitent","N","N"), ("O","Osnovno sredstvo","N","N"), ("P","Proizvodnja","N","N"), ("R","Radna jedinica","N","N"), ("S","Skladište materijala","N","Y"), ("T","Skladište inventara","N","Y"), ("U","Uposlenik","Y","N"), ("V","Veleprodajni objekat","N","Y") };
        foreach (var d in defs)
        {
            // One parameterised command per type, giving twenty round trips on the same
            // connection.
            await using var cmd = new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM dbo.TipKomitenta WHERE TIP=@t) INSERT dbo.TipKomitenta(TIP,OPIS,KOMITENTZAKUF,OBJEKATZAKUF) VALUES(@t,@o,@k,@b)", cn);
            cmd.Parameters.AddWithValue("@t", d.Item1); cmd.Parameters.AddWithValue("@o", d.Item2); cmd.Parameters.AddWithValue("@k", d.Item3); cmd.Parameters.AddWithValue("@b", d.Item4); await cmd.ExecuteNonQueryAsync();
        }
    }

    private static async Task CheckTipKomitentaAsync(SqlConnection cn, DatabaseUpdateResult result, string tip, string label)
    {
        await using var cmd = new SqlCommand(@"SELECT COUNT(*) FROM dbo.TipKomitenta WHERE TIP=@t", cn);
        cmd.Parameters.AddWithValue("@t", tip);
        // Any count above zero passes, and the label is only used in the message.
        bool ok = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
        result.Messages.Add(ok ? "✓ Tip komitenta "+tip+" - "+label : "✗ Nedostaje tip komitenta "+tip+" - "+label);
    }

    private static async Task CheckTableAsync(SqlConnection cn, DatabaseUpdateResult result, string table, string label)
    {
        // OBJECT_ID with 'U' matches only user tables, and the name is qualified with the dbo
        // schema.
        await using var cmd = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@t", "dbo."+table);
        bool ok = Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
        result.Messages.Add(ok ? $"✓ {label} ({table})" : $"✗ Nedostaje tabela {table}");
    }

    private static async Task CheckColumnAsync(SqlConnection cn, DatabaseUpdateResult result, string table, string column, string label)
    {
        // COL_LENGTH returns NULL when either the table or the column is absent, so both cases
        // produce the same "✗" message.
        await using var cmd = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@t", "dbo." + table); cmd.Parameters.AddWithValue("@c", column);
        bool ok = Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
        result.Messages.Add(ok ? $"✓ {label} ({table}.{column})" : $"✗ Nedostaje {table}.{column}");
    }

    /// <summary>
    /// Produces one of four outcomes. A missing row gives a warning or a failure depending on
    /// allowMissing. A blank account gives a warning or a failure depending on allowBlankAccount.
    /// Otherwise the check passes and shows the account.
    /// </summary>
    private static async Task CheckAutoSettingAsync(
        SqlConnection cn,
        DatabaseUpdateResult result,
        int id,
        string label,
        bool allowBlankAccount = false,
        bool allowMissing = false)
    {
        // ISNULL turns a NULL konto into an empty string, so the scalar is null only when no row
        // matches sifra. TOP 1 has no ORDER BY, so duplicates resolve to an arbitrary row.
        await using var cmd = new SqlCommand(@"SELECT TOP 1 RTRIM(ISNULL(konto,'')) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@s", cn);
        cmd.Parameters.AddWithValue("@s", id);

        object? raw = await cmd.ExecuteScalarAsync();

        if (raw == null)
        {
            if (allowMissing)
            {
                result.NeedsConfiguration = true;
                result.Messages.Add($"⚠ Postavka {id} - {label}: izaberite konto u Podešenjima automatskog knjiženja");
            }
            else
            {
                result.Messages.Add($"✗ Nedostaje postavka {id} - {label}");
            }

            return;
        }

        // Trim also removes leading spaces that RTRIM in the query kept.
        string account = raw.ToString()?.Trim() ?? "";

        // Checked before the general blank test below, so allowBlankAccount downgrades an empty
        // account from failure to warning.
        if (string.IsNullOrWhiteSpace(account) && allowBlankAccount)
        {
            result.NeedsConfiguration = true;
            result.Messages.Add($"⚠ Postavka {id} - {label}: konto još nije odabrano");
            return;
        }

        if (string.IsNullOrWhiteSpace(account))
        {
            result.Messages.Add($"✗ Postavka {id} - {label}: konto nije podešeno");
            return;
        }

        result.Messages.Add($"✓ Postavka {id} - {label}: {account}");
    }
}
