/*
 * Reads supplier, object and turnover lists from a SQL Server database and keeps two ledgers, TKV
 * for 'V' objects and TKM for 'M' objects, whose triggers block deletes and block changes to the
 * stored source columns. Each ledger has a counter table keyed by object and year. Every public
 * method opens its own SqlConnection from the stored connection string, so calls share nothing but
 * that string. The Osiguraj methods create or upgrade the tables, indexes and triggers, and they
 * must have run before the Daj, Knjizi and Storniraj methods use them. Daj methods merge stored
 * ledger rows with not-yet-booked source rows, Knjizi methods assign numbers under an application
 * lock inside a serializable transaction, and Storniraj methods mark a row STORNO instead of
 * removing it.
 */
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Runtime.ExceptionServices;

namespace FinansWpf.Data;

/// <summary>
/// Holds only the connection string, so one instance can serve any number of calls; each method
/// opens and disposes its own connection and, in the Knjizi methods, its own transaction.
/// </summary>
public sealed class RobniSpecijalniIzvjestajiRepository
{
    /// <summary>
    /// Connection string used to open a fresh SqlConnection in every method; the constructor stores
    /// it without checking it.
    /// </summary>
    private readonly string _cs;
    public RobniSpecijalniIzvjestajiRepository(string connectionString) => _cs = connectionString;

    /// <summary>
    /// Loads every Komitenti row with TIP 'K', sorted by name and then by code. ISNULL turns a NULL
    /// NAZ1 into an empty string, and the name is trimmed. Unlike the object lists below, the
    /// result is returned without passing through UserAccess.FilterAsync.
    /// </summary>
    public async Task<List<Komitent>> DajDobavljaceAsync()
    {
        var lista = new List<Komitent>();
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP='K' ORDER BY NAZ1,SIFRA", cn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) lista.Add(new Komitent
        {
            Tip="K",
            Sifra = Convert.ToInt32(r.GetValue(0)),
            Naziv = Convert.ToString(r.GetValue(1))?.Trim() ?? ""
        });
        return lista;
    }

    /// <summary>
    /// Loads Komitenti rows with TIP 'V' ordered by code, then hands the list to
    /// UserAccess.FilterAsync under type 'V' with Sifra as the key, and returns whatever that call
    /// gives back.
    /// </summary>
    public async Task<List<Objekat>> DajVpObjekteAsync()
    {
        var lista = new List<Objekat>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        await using var cmd = new SqlCommand("SELECT SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP='V' ORDER BY SIFRA", cn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            lista.Add(new Objekat
            {
                Tip="V",
                Sifra = Convert.ToInt32(r.GetValue(0)),
                Naziv = Convert.ToString(r.GetValue(1))?.Trim() ?? ""
            });

        return await FinansWpf.Services.UserAccess.FilterAsync(_cs, "V", lista, x => x.Sifra);
    }

    /// <summary>
    /// Builds a per-buyer turnover report for one supplier. The CTE collects each SIFROB that
    /// appears with MULT 1 on a TIPDOK 1 document of komitent sifKom/tipKom. The main query then
    /// sums the TIPDOK 101 lines for those articles inside the date range, grouped by the
    /// document's KOMITID. The same tipKom filters both the supplier documents and the buyer
    /// documents.
    /// </summary>
    public async Task<List<PrometDobavljacaKupacRed>> DajPrometDobavljacaPoKupcimaAsync(
        int sifKom,
        string tipKom,
        DateTime datumOd,
        DateTime datumDo)
    {
        var lista = new List<PrometDobavljacaKupacRed>();

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        // The upper bound is DATEADD(day,1,@do) with a strict less-than, so with @do at midnight
        // every document timestamped during that last day is included. The LEFT JOIN keeps buyers
        // missing from Komitenti and names them 'Nepoznat', and the largest UkupanPromet comes
        // first.
        await using var cmd = new SqlCommand(@"
;WITH ArtikliDobavljaca AS
(
    SELECT DISTINCT rk.SIFROB
    FROM RobaKartica rk
    INNER JOIN RobaDokument rd ON rk.TIPOBJ=rd.TIPOBJ AND rk.SIFOBJ=rd.SIFOBJ AND rk.TIPDOK=rd.TIPDOK AND rk.BRDOK=rd.BRDOK
    WHERE rd.TIPDOK=1 AND rk.MULT=1 AND rd.KOMITID=@sifKom AND rd.TIPKOM=@tipKom
)
SELECT rd.KOMITID AS KupacID,
       ISNULL(k.NAZ1,'Nepoznat') AS KupacNaziv,
       COUNT(DISTINCT rd.BRDOK) AS BrojRacuna,
       ISNULL(SUM(rk.KOLICINA),0) AS UkupnaKolicina,
       ISNULL(SUM(rk.KOLICINA*rk.CIJENA),0) AS UkupanPromet,
       MIN(rd.DATUM) AS PrviRacun,
       MAX(rd.DATUM) AS ZadnjiRacun
FROM RobaKartica rk
INNER JOIN RobaDokument rd ON rk.TIPOBJ=rd.TIPOBJ AND rk.SIFOBJ=rd.SIFOBJ AND rk.TIPDOK=rd.TIPDOK AND rk.BRDOK=rd.BRDOK
LEFT JOIN Komitenti k ON k.SIFRA=rd.KOMITID AND k.TIP=rd.TIPKOM
WHERE rd.TIPDOK=101
  AND rd.TIPKOM=@tipKom
  AND rk.SIFROB IN (SELECT SIFROB FROM ArtikliDobavljaca)
  AND rd.DATUM>=@od AND rd.DATUM<DATEADD(day,1,@do)
GROUP BY rd.KOMITID,k.NAZ1
ORDER BY UkupanPromet DESC;", cn);
        cmd.Parameters.AddWithValue("@sifKom", sifKom);
        cmd.Parameters.AddWithValue("@tipKom", tipKom);
        // Only the date part is sent, so a datumDo carrying a time of day still covers that whole
        // day through the DATEADD bound.
        cmd.Parameters.AddWithValue("@od", datumOd.Date);
        cmd.Parameters.AddWithValue("@do", datumDo.Date);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            lista.Add(new PrometDobavljacaKupacRed
            {
                KupacId = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
                KupacNaziv = Convert.ToString(r.GetValue(1))?.Trim() ?? "",
                BrojRacuna = Convert.ToInt32(r.GetValue(2)),
                UkupnaKolicina = Convert.ToDouble(r.GetValue(3)),
                UkupanPromet = Convert.ToDouble(r.GetValue(4)),
                PrviRacun = r.IsDBNull(5) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(5)),
                ZadnjiRacun = r.IsDBNull(6) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(6))
            });

        return lista;
    }
    // =====================================================
    //  TKV / TKM - TRAJNI REDNI BROJ TKG
    //
    //  Ovdje se trajno čuva samo broj koji je dodijeljen prilikom knjiženja.
    // =====================================================

    public async Task OsigurajTkvEvidencijuAsync()
    {
        // Each CREATE is guarded by an existence check, so the batch can run at every start
        // without failing on existing objects. The two unique indexes are checked a second time,
        // outside the table block, so a table that already existed without them gets them too.
        // UX_FinansTKVEvidencija_Dokument allows one ledger row per document, object and year
        // whatever its STATUS, and UX_FinansTKVEvidencija_Broj allows one row per TK number.
        const string sql = @"
IF OBJECT_ID('dbo.FinansTKVBrojac','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansTKVBrojac
    (
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        GODINA int NOT NULL,
        ZADNJIBROJ int NOT NULL CONSTRAINT DF_FinansTKVBrojac_Zadnji DEFAULT(0),
        CONSTRAINT PK_FinansTKVBrojac PRIMARY KEY(TIPOBJ,SIFOBJ,GODINA)
    );
END;
IF OBJECT_ID('dbo.FinansTKVEvidencija','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansTKVEvidencija
    (
        ID bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_FinansTKVEvidencija PRIMARY KEY,
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        GODINA int NOT NULL,
        TK_BROJ int NOT NULL,
        TIPDOK int NOT NULL,
        BRDOK int NOT NULL,
        DATUM date NOT NULL,
        ULAZ decimal(19,4) NOT NULL CONSTRAINT DF_FinansTKVEvidencija_Ulaz DEFAULT(0),
        IZLAZ decimal(19,4) NOT NULL CONSTRAINT DF_FinansTKVEvidencija_Izlaz DEFAULT(0),
        STATUS varchar(20) NOT NULL CONSTRAINT DF_FinansTKVEvidencija_Status DEFAULT('KNJIZENO'),
        DATUM_KNJIZENJA datetime2(0) NOT NULL CONSTRAINT DF_FinansTKVEvidencija_DatumKnj DEFAULT(SYSDATETIME()),
        KORISNIK nvarchar(80) NOT NULL CONSTRAINT DF_FinansTKVEvidencija_Korisnik DEFAULT(''),
        STORNO_DATUM datetime2(0) NULL,
        STORNO_KORISNIK nvarchar(80) NULL,
        STORNO_RAZLOG nvarchar(250) NULL
    );
    CREATE UNIQUE INDEX UX_FinansTKVEvidencija_Broj ON dbo.FinansTKVEvidencija(TIPOBJ,SIFOBJ,GODINA,TK_BROJ);
    CREATE UNIQUE INDEX UX_FinansTKVEvidencija_Dokument ON dbo.FinansTKVEvidencija(TIPOBJ,SIFOBJ,GODINA,TIPDOK,BRDOK);
END;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.FinansTKVEvidencija') AND name='UX_FinansTKVEvidencija_Broj')
    CREATE UNIQUE INDEX UX_FinansTKVEvidencija_Broj ON dbo.FinansTKVEvidencija(TIPOBJ,SIFOBJ,GODINA,TK_BROJ);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.FinansTKVEvidencija') AND name='UX_FinansTKVEvidencija_Dokument')
    CREATE UNIQUE INDEX UX_FinansTKVEvidencija_Dokument ON dbo.FinansTKVEvidencija(TIPOBJ,SIFOBJ,GODINA,TIPDOK,BRDOK);
IF OBJECT_ID('dbo.TR_FinansTKVEvidencija_NepromjenjivBroj','TR') IS NULL
EXEC(N'CREATE TRIGGER dbo.TR_FinansTKVEvidencija_NepromjenjivBroj ON dbo.FinansTKVEvidencija AFTER UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS(SELECT 1 FROM deleted d LEFT JOIN inserted i ON i.ID=d.ID WHERE i.ID IS NULL)
    BEGIN
        RAISERROR(''TKV evidencija se ne smije brisati. Koristi STORNO.'',16,1); ROLLBACK TRANSACTION; RETURN;
    END;
    IF EXISTS(SELECT 1 FROM inserted i JOIN deleted d ON i.ID=d.ID
              WHERE i.TIPOBJ<>d.TIPOBJ OR i.SIFOBJ<>d.SIFOBJ OR i.GODINA<>d.GODINA OR i.TK_BROJ<>d.TK_BROJ OR i.TIPDOK<>d.TIPDOK OR i.BRDOK<>d.BRDOK OR i.DATUM<>d.DATUM OR i.ULAZ<>d.ULAZ OR i.IZLAZ<>d.IZLAZ OR i.DATUM_KNJIZENJA<>d.DATUM_KNJIZENJA OR i.KORISNIK<>d.KORISNIK)
    BEGIN
        RAISERROR(''Dodijeljeni TK broj i izvorni dokument su trajni i ne mogu se mijenjati.'',16,1); ROLLBACK TRANSACTION; RETURN;
    END;
END');";
        // The trigger is created through EXEC because CREATE TRIGGER must be the first statement
        // in its batch. It rejects any delete and any update that changes a document, amount,
        // booking-date or user column. STATUS and the STORNO_* columns are not in its comparison
        // list, which is what lets StornirajTkvAsync update a row.
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 };
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<TkvRed>> DajTkvAsync(int sifObj, DateTime datumOd, DateTime datumDo, int? tipDok, bool samoNeknjizeni = false)
    {
        // An exception from UserAccess.DemandAsync stops the method before any connection is
        // opened.
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, "V", sifObj);
        var lista = new List<TkvRed>();
        const string sql = @"
;WITH Podaci AS
(
    -- Trajno knjiženi redovi se čitaju IZ EVIDENCIJE, ne ponovo iz robnog view-a.
    -- Tako naknadna promjena ili nestanak izvornog dokumenta ne može promijeniti istoriju TK.
    SELECT e.ID,e.TK_BROJ,e.DATUM,e.TIPOBJ,e.SIFOBJ,e.TIPDOK,e.BRDOK,e.ULAZ,e.IZLAZ,e.STATUS,
           e.DATUM_KNJIZENJA,e.KORISNIK,ISNULL(e.STORNO_RAZLOG,'') AS STORNO_RAZLOG
    FROM dbo.FinansTKVEvidencija e
    WHERE e.TIPOBJ='V' AND e.SIFOBJ=@so
      AND e.DATUM>=@od AND e.DATUM<DATEADD(day,1,@do)
      AND (@td IS NULL OR e.TIPDOK=@td)
      AND @samo=0

    UNION ALL

    -- Još neknjiženi kandidati dolaze iz postojećeg TKV view-a.
    SELECT CONVERT(bigint,0),NULL,t.DATUM,t.TIPOBJ,t.SIFOBJ,t.TIPDOK,t.BRDOK,
           CONVERT(decimal(19,4),ISNULL(t.ULAZ,0)),CONVERT(decimal(19,4),ISNULL(t.IZLAZ,0)),'NIJE_KNJIZENO',
           NULL,'',''
    FROM dbo.TKV t
    WHERE t.TIPOBJ='V' AND t.SIFOBJ=@so
      AND t.DATUM>=@od AND t.DATUM<DATEADD(day,1,@do)
      AND (@td IS NULL OR t.TIPDOK=@td)
      AND NOT EXISTS
      (
          SELECT 1 FROM dbo.FinansTKVEvidencija e
          WHERE e.TIPOBJ=t.TIPOBJ AND e.SIFOBJ=t.SIFOBJ AND e.GODINA=YEAR(t.DATUM)
            AND e.TIPDOK=t.TIPDOK AND e.BRDOK=t.BRDOK
      )
)
SELECT ID,TK_BROJ,DATUM,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,ULAZ,IZLAZ,STATUS,DATUM_KNJIZENJA,KORISNIK,STORNO_RAZLOG
FROM Podaci
ORDER BY CASE WHEN TK_BROJ IS NULL THEN 1 ELSE 0 END,TK_BROJ,DATUM,TIPDOK,BRDOK;";

        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@so", sifObj);
        cmd.Parameters.AddWithValue("@od", datumOd.Date);
        cmd.Parameters.AddWithValue("@do", datumDo.Date);
        // A null tipDok is sent as DBNull, which makes every (@td IS NULL OR ...) test pass for
        // all document types.
        cmd.Parameters.AddWithValue("@td", (object?)tipDok ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@samo", samoNeknjizeni ? 1 : 0);
        await using var r = await cmd.ExecuteReaderAsync();
        // The running balance follows the query's ORDER BY, so it runs over stored rows in TK
        // order and then over unbooked ones. For example, ULAZ 100 / IZLAZ 30 followed by ULAZ 0 /
        // IZLAZ 50 gives Saldo 70 and then 20.
        double saldo = 0;
        while (await r.ReadAsync())
        {
            var ul = Convert.ToDouble(r.GetValue(7)); var iz = Convert.ToDouble(r.GetValue(8)); saldo += ul - iz;
            // Unbooked rows carry ID 0 and a NULL TK_BROJ from the query, so their EvidencijaId is
            // 0 and TkvBroj is null, and StornirajTkvAsync refuses that ID.
            lista.Add(new TkvRed
            {
                EvidencijaId = Convert.ToInt64(r.GetValue(0)),
                TkvBroj = r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1)),
                Datum = Convert.ToDateTime(r.GetValue(2)),
                TipObj = Convert.ToString(r.GetValue(3))?.Trim() ?? "V",
                SifObj = Convert.ToInt32(r.GetValue(4)),
                TipDok = Convert.ToInt32(r.GetValue(5)),
                BrDok = Convert.ToInt32(r.GetValue(6)),
                Ulaz = ul,
                Izlaz = iz,
                Saldo = saldo,
                Status = Convert.ToString(r.GetValue(9))?.Trim() ?? "NIJE_KNJIZENO",
                DatumKnjizenja = r.IsDBNull(10) ? null : Convert.ToDateTime(r.GetValue(10)),
                Korisnik = Convert.ToString(r.GetValue(11))?.Trim() ?? "",
                StornoRazlog = Convert.ToString(r.GetValue(12))?.Trim() ?? ""
            });
        }
        return lista;
    }

    /// <summary>
    /// Returns the TK number of one document and assigns a new one only if the ledger has no row
    /// for it yet. The steps are an application lock, a lookup of an existing row, a read of the
    /// amounts from the TKV view, a counter bump and the ledger insert. The year comes from godina
    /// as passed, and the view row must have YEAR(DATUM) equal to it.
    /// </summary>
    public async Task<int> KnjiziTkvAsync(int sifObj, int tipDok, int brDok, int godina, string? korisnik)
    {
        // Zaključavanje na nivou TKV brojača osigurava da dva korisnika ne dobiju isti
        // redni broj. Broj i evidencija se upisuju u istoj transakciji.
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, "V", sifObj, talriNix.Shared.Security.RightAction.Knjizenje);
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        // Serializable isolation, together with the HOLDLOCK hints below, keeps every row read in
        // this method locked until commit or rollback.
        await using var tran = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // With LockOwner 'Transaction' the application lock lasts until the transaction ends.
            // A negative return, meaning a timeout after 15000 ms, a deadlock or an error, makes
            // THROW raise error 51000, which reaches the catch below.
            await using (var lockCmd = new SqlCommand(@"
DECLARE @r int;
EXEC @r=sys.sp_getapplock @Resource=@res,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;
IF @r<0 THROW 51000,'Ne mogu zaključati TK brojač. Pokušaj ponovo.',1;", cn, tran))
            {
                // The resource name contains the object code and the year, so calls for different
                // objects or years don't wait for each other; object 12 in year Y locks
                // 'FinansTKV|V|12|Y'.
                lockCmd.Parameters.AddWithValue("@res", $"FinansTKV|V|{sifObj}|{godina}");
                await lockCmd.ExecuteNonQueryAsync();
            }

            // The lookup ignores STATUS, so a document whose row was reversed still returns its
            // old number here instead of receiving a second one.
            await using (var existsCmd = new SqlCommand(@"
SELECT TK_BROJ FROM dbo.FinansTKVEvidencija WITH(UPDLOCK,HOLDLOCK)
WHERE TIPOBJ='V' AND SIFOBJ=@so AND GODINA=@g AND TIPDOK=@td AND BRDOK=@bd;", cn, tran))
            {
                existsCmd.Parameters.AddWithValue("@so", sifObj); existsCmd.Parameters.AddWithValue("@g", godina);
                existsCmd.Parameters.AddWithValue("@td", tipDok); existsCmd.Parameters.AddWithValue("@bd", brDok);
                var postojeci = await existsCmd.ExecuteScalarAsync();
                if (postojeci != null && postojeci != DBNull.Value)
                {
                    // Nothing has been written at this point, so the rollback only ends the
                    // transaction and releases the lock before the stored number is returned.
                    await tran.RollbackAsync();
                    return Convert.ToInt32(postojeci); // aktivan red je već knjižen, bez duplog broja
                }
            }

            decimal ul, iz; DateTime dat;
            // Amount and date are copied from the TKV view into the ledger at this moment, so
            // later changes to the source document don't reach the stored row. TOP(1) takes a
            // single row if the view lists the document more than once.
            await using (var src = new SqlCommand(@"
SELECT TOP(1) DATUM,CONVERT(decimal(19,4),ISNULL(ULAZ,0)),CONVERT(decimal(19,4),ISNULL(IZLAZ,0))
FROM dbo.TKV WITH(HOLDLOCK)
WHERE TIPOBJ='V' AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd AND YEAR(DATUM)=@g;", cn, tran))
            {
                src.Parameters.AddWithValue("@so", sifObj); src.Parameters.AddWithValue("@td", tipDok);
                src.Parameters.AddWithValue("@bd", brDok); src.Parameters.AddWithValue("@g", godina);
                await using var sr = await src.ExecuteReaderAsync();
                // A document missing from the view throws here, and the catch below rolls back
                // before the exception leaves the method.
                if (!await sr.ReadAsync()) throw new InvalidOperationException("Izvorni robni dokument više ne postoji u TKV view-u.");
                dat = Convert.ToDateTime(sr.GetValue(0)); ul = Convert.ToDecimal(sr.GetValue(1)); iz = Convert.ToDecimal(sr.GetValue(2));
            }

            int next;
            // The counter row is created on first use. If no row exists for the object and year,
            // numbering continues from the highest TK_BROJ already in the ledger: a ledger maximum
            // of 7 inserts ZADNJIBROJ 8 and returns 8, and the next call finds 8, updates it to 9
            // and returns 9. For an empty ledger ISNULL gives 0, so the first number is 1.
            await using (var nextCmd=new SqlCommand(@"
DECLARE @zadnji int;
SELECT @zadnji=ZADNJIBROJ FROM dbo.FinansTKVBrojac WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='V' AND SIFOBJ=@so AND GODINA=@g;
IF @zadnji IS NULL
BEGIN
    SELECT @zadnji=ISNULL(MAX(TK_BROJ),0) FROM dbo.FinansTKVEvidencija WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='V' AND SIFOBJ=@so AND GODINA=@g;
    INSERT INTO dbo.FinansTKVBrojac(TIPOBJ,SIFOBJ,GODINA,ZADNJIBROJ) VALUES('V',@so,@g,@zadnji+1);
    SELECT @zadnji+1;
END
ELSE
BEGIN
    UPDATE dbo.FinansTKVBrojac SET ZADNJIBROJ=ZADNJIBROJ+1 WHERE TIPOBJ='V' AND SIFOBJ=@so AND GODINA=@g;
    SELECT @zadnji+1;
END", cn, tran))
            {
                nextCmd.Parameters.AddWithValue("@so", sifObj); nextCmd.Parameters.AddWithValue("@g", godina);
                next = Convert.ToInt32(await nextCmd.ExecuteScalarAsync());
            }

            // DATUM is stored as a date without time, and a null user becomes a trimmed empty
            // string to satisfy the NOT NULL column.
            await using (var ins=new SqlCommand(@"
INSERT INTO dbo.FinansTKVEvidencija(TIPOBJ,SIFOBJ,GODINA,TK_BROJ,TIPDOK,BRDOK,DATUM,ULAZ,IZLAZ,STATUS,DATUM_KNJIZENJA,KORISNIK)
VALUES('V',@so,@g,@tk,@td,@bd,@dat,@ul,@iz,'KNJIZENO',SYSDATETIME(),@kor);", cn, tran))
            {
                ins.Parameters.AddWithValue("@so", sifObj); ins.Parameters.AddWithValue("@g", godina);
                ins.Parameters.AddWithValue("@tk", next); ins.Parameters.AddWithValue("@td", tipDok);
                ins.Parameters.AddWithValue("@bd", brDok); ins.Parameters.AddWithValue("@dat", dat.Date);
                ins.Parameters.AddWithValue("@ul", ul); ins.Parameters.AddWithValue("@iz", iz);
                ins.Parameters.AddWithValue("@kor", (korisnik ?? "").Trim());
                await ins.ExecuteNonQueryAsync();
            }

            await tran.CommitAsync();
            return next;
        }
        catch
        {
            // Rollback errors are swallowed so that throw; rethrows the original exception with
            // its stack trace rather than the rollback failure.
            try { await tran.RollbackAsync(); } catch { /* greška se vraća ispod */ }
            throw;
        }
    }

    /// <summary>
    /// Marks one ledger row STORNO with the time, the user and the trimmed reason, leaving its
    /// number and amounts in place. An ID of 0 or less, as carried by unbooked rows from
    /// DajTkvAsync, and a blank reason are rejected before any connection opens. THROW 51001 fires
    /// when no row has the ID or the row is already STORNO, so a second reversal fails instead of
    /// overwriting the first.
    /// </summary>
    public async Task StornirajTkvAsync(long evidencijaId, string? razlog, string? korisnik)
    {
        if (evidencijaId <= 0) throw new InvalidOperationException("Dokument još nema TK broj.");
        if (string.IsNullOrWhiteSpace(razlog)) throw new InvalidOperationException("Za storno je obavezan razlog.");
        const string sql = @"
UPDATE dbo.FinansTKVEvidencija
SET STATUS='STORNO',STORNO_DATUM=SYSDATETIME(),STORNO_KORISNIK=@kor,STORNO_RAZLOG=@raz
WHERE ID=@id AND STATUS<>'STORNO';
IF @@ROWCOUNT=0 THROW 51001,'TK zapis ne postoji ili je već storniran.',1;";
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        await using (var obj=new SqlCommand("SELECT SIFOBJ FROM dbo.FinansTKVEvidencija WHERE ID=@id",cn))
        {
            obj.Parameters.AddWithValue("@id",evidencijaId);
            var so=await obj.ExecuteScalarAsync();
            // The rights check needs the row's object code, so SIFOBJ is read first; an unknown ID
            // skips the check and is reported by the UPDATE's THROW.
            if(so!=null && so!=DBNull.Value) await FinansWpf.Services.UserAccess.DemandAsync(_cs, "V", Convert.ToInt32(so), talriNix.Shared.Security.RightAction.Knjizenje);
        }
        await using var cmd=new SqlCommand(sql,cn); cmd.Parameters.AddWithValue("@id",evidencijaId);
        cmd.Parameters.AddWithValue("@kor",(korisnik ?? "").Trim());
        cmd.Parameters.AddWithValue("@raz",razlog.Trim()); await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Works like DajVpObjekteAsync but for Komitenti rows with TIP 'M', filtered through
    /// UserAccess.FilterAsync under type 'M'.
    /// </summary>
    public async Task<List<Objekat>> DajMpObjekteAsync()
    {
        var lista = new List<Objekat>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        await using var cmd = new SqlCommand("SELECT SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP='M' ORDER BY SIFRA", cn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            lista.Add(new Objekat
            {
                Tip="M",
                Sifra = Convert.ToInt32(r.GetValue(0)),
                Naziv = Convert.ToString(r.GetValue(1))?.Trim() ?? ""
            });

        return await FinansWpf.Services.UserAccess.FilterAsync(_cs, "M", lista, x => x.Sifra);
    }
    // =====================================================
    //  TKM - trajni TKG broj mješovitog pazara
    //  Ostala roba i usluge ostaju pojedinačne. Red TIPDOK=101 je sažetak jednog
    //  dana mješovitog objekta.
    // =====================================================
    public async Task OsigurajTkmEvidencijuAsync()
    {
        // Sets up the TKM ledger with the same guarded checks. SOURCE_KEY is the per-year identity
        // of a source row, and TKM_BROJ is nullable so rows can be booked without a number. An
        // existing table is upgraded in place: a NOT NULL TKM_BROJ is altered to NULL, and an
        // unfiltered UX_FinansTKME_Broj is dropped and rebuilt with WHERE TKM_BROJ IS NOT NULL.
        // Without that filter, SQL Server's unique index would treat NULL as a value and allow
        // only one numberless row per object and year.
        const string sql = @"
IF OBJECT_ID('dbo.FinansTKMBrojac','U') IS NULL
BEGIN
 CREATE TABLE dbo.FinansTKMBrojac(TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,GODINA int NOT NULL,ZADNJIBROJ int NOT NULL CONSTRAINT DF_FinansTKMBrojac_Z DEFAULT(0),CONSTRAINT PK_FinansTKMBrojac PRIMARY KEY(TIPOBJ,SIFOBJ,GODINA));
END;
IF OBJECT_ID('dbo.FinansTKMEvidencija','U') IS NULL
BEGIN
 CREATE TABLE dbo.FinansTKMEvidencija(
  ID bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_FinansTKMEvidencija PRIMARY KEY,
  TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,GODINA int NOT NULL,TKM_BROJ int NULL,
  SOURCE_KEY varchar(40) NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL,DATUM date NOT NULL,
  ULAZ decimal(19,4) NOT NULL CONSTRAINT DF_FinansTKME_U DEFAULT(0),IZLAZ decimal(19,4) NOT NULL CONSTRAINT DF_FinansTKME_I DEFAULT(0),RABATKM decimal(19,4) NOT NULL CONSTRAINT DF_FinansTKME_R DEFAULT(0),
  OPIS nvarchar(250) NOT NULL CONSTRAINT DF_FinansTKME_O DEFAULT(''),KOMITENT nvarchar(200) NOT NULL CONSTRAINT DF_FinansTKME_K DEFAULT(''),
  STATUS varchar(20) NOT NULL CONSTRAINT DF_FinansTKME_S DEFAULT('KNJIZENO'),DATUM_KNJIZENJA datetime2(0) NOT NULL CONSTRAINT DF_FinansTKME_D DEFAULT(SYSDATETIME()),KORISNIK nvarchar(80) NOT NULL CONSTRAINT DF_FinansTKME_KOR DEFAULT(''),
  STORNO_DATUM datetime2(0) NULL,STORNO_KORISNIK nvarchar(80) NULL,STORNO_RAZLOG nvarchar(250) NULL);
 CREATE UNIQUE INDEX UX_FinansTKME_Broj ON dbo.FinansTKMEvidencija(TIPOBJ,SIFOBJ,GODINA,TKM_BROJ) WHERE TKM_BROJ IS NOT NULL;
 CREATE UNIQUE INDEX UX_FinansTKME_Source ON dbo.FinansTKMEvidencija(TIPOBJ,SIFOBJ,GODINA,SOURCE_KEY);
END;
IF EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.FinansTKMEvidencija') AND name='TKM_BROJ' AND is_nullable=0)
 ALTER TABLE dbo.FinansTKMEvidencija ALTER COLUMN TKM_BROJ int NULL;
IF EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.FinansTKMEvidencija') AND name='UX_FinansTKME_Broj' AND filter_definition IS NULL)
 DROP INDEX UX_FinansTKME_Broj ON dbo.FinansTKMEvidencija;
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.FinansTKMEvidencija') AND name='UX_FinansTKME_Broj') CREATE UNIQUE INDEX UX_FinansTKME_Broj ON dbo.FinansTKMEvidencija(TIPOBJ,SIFOBJ,GODINA,TKM_BROJ) WHERE TKM_BROJ IS NOT NULL;
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.FinansTKMEvidencija') AND name='UX_FinansTKME_Source') CREATE UNIQUE INDEX UX_FinansTKME_Source ON dbo.FinansTKMEvidencija(TIPOBJ,SIFOBJ,GODINA,SOURCE_KEY);
IF OBJECT_ID('dbo.TR_FinansTKMEvidencija_NepromjenjivBroj','TR') IS NULL
EXEC(N'CREATE TRIGGER dbo.TR_FinansTKMEvidencija_NepromjenjivBroj ON dbo.FinansTKMEvidencija AFTER UPDATE,DELETE AS
BEGIN
 SET NOCOUNT ON;
 IF EXISTS(SELECT 1 FROM deleted d LEFT JOIN inserted i ON i.ID=d.ID WHERE i.ID IS NULL) BEGIN RAISERROR(''TKM evidencija se ne smije brisati. Koristi STORNO.'',16,1); ROLLBACK TRANSACTION; RETURN; END;
 IF EXISTS(SELECT 1 FROM inserted i JOIN deleted d ON i.ID=d.ID WHERE i.TIPOBJ<>d.TIPOBJ OR i.SIFOBJ<>d.SIFOBJ OR i.GODINA<>d.GODINA OR i.TKM_BROJ<>d.TKM_BROJ OR i.SOURCE_KEY<>d.SOURCE_KEY OR i.TIPDOK<>d.TIPDOK OR i.BRDOK<>d.BRDOK OR i.DATUM<>d.DATUM OR i.ULAZ<>d.ULAZ OR i.IZLAZ<>d.IZLAZ OR i.RABATKM<>d.RABATKM OR i.OPIS<>d.OPIS OR i.KOMITENT<>d.KOMITENT OR i.DATUM_KNJIZENJA<>d.DATUM_KNJIZENJA OR i.KORISNIK<>d.KORISNIK)
 BEGIN RAISERROR(''Dodijeljeni TKM broj i izvorni podaci su trajni i ne mogu se mijenjati.'',16,1); ROLLBACK TRANSACTION; RETURN; END;
END');";
        // As in the TKV setup, the trigger leaves STATUS and the STORNO_* columns out of its
        // comparison, so StornirajTkmAsync can update them while the source columns stay fixed.
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 };
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Combines three sources for one 'M' object: raw rows from the dajTK procedure, day summaries
    /// built from the rows whose JePazar is true, and stored ledger rows. Each stored row is
    /// compared with the current source and labelled in KontrolaIzvora. Source rows already in the
    /// ledger are dropped, so each year|SourceKey appears once, as its stored row. Balances are
    /// computed in date order, while the returned list is in TKM number order with numberless rows
    /// last.
    /// </summary>
    public async Task<List<TkmRed>> DajTkmAsync(int sifObj, DateTime datumOd, DateTime datumDo, bool samoNeknjizeni = false)
    {
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, "M", sifObj);
        var sirovi = new List<TkmRed>();
        await using (var cn = new SqlConnection(_cs))
        {
            await cn.OpenAsync();
            // dajTK receives only the object type and code, so it returns rows for every date; the
            // range test below discards the rest.
            await using var cmd = new SqlCommand("dajTK", cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@tipObj", "M"); cmd.Parameters.AddWithValue("@sifObj", sifObj);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var datum = Convert.ToDateTime(r["DATUM"]);
                // Comparing .Date values makes both ends of the range inclusive, whatever time of
                // day the bounds carry.
                if (datum.Date < datumOd.Date || datum.Date > datumDo.Date) continue;
                var td = Convert.ToInt32(r["TIPDOK"]); var bd = Convert.ToInt32(r["BRDOK"]);
                // SourceKey identifies a row across refreshes. A TIPDOK 101 or 103 row with BRDOK
                // 0 gets 'P:' plus its date as yyyyMMdd, and every other row gets 'D:type:number',
                // so TIPDOK 20 with BRDOK 57 gives 'D:20:57'. All TIPDOK 101/103 rows of one day
                // therefore share a key, the same key the day summary below receives.
                sirovi.Add(new TkmRed
                {
                    Datum = datum,
                    SifObj = sifObj,
                    TipDok = td,
                    BrDok = bd,
                    Izlaz = Convert.ToDouble(r["IZLAZ"]),
                    Ulaz = Convert.ToDouble(r["ULAZ"]),
                    Opis = Convert.ToString(r["OpisD"]) ?? "",
                    Komitent = Convert.ToString(r["NAZ1"]) ?? "",
                    RabatKm = Convert.ToDouble(r["rabatkm"]),
                    SourceKey = (td==101 || td==103) && bd==0 ? $"P:{datum:yyyyMMdd}" : $"D:{td}:{bd}"
                });
            }
        }

        var pazarSiroviRed = sirovi.Where(x => x.JePazar);
        // Rows whose JePazar is true collapse into one row per calendar day, with ULAZ, IZLAZ and
        // RabatKm summed, TIPDOK 101 and BRDOK 0. Only the in-range rows are summed, and the
        // individual rows are not kept.
        var pazari = pazarSiroviRed.GroupBy(x => x.Datum.Date).Select(g => new TkmRed
        {
            Datum = g.Key, SifObj=sifObj, TipDok=101, BrDok=0, Ulaz=g.Sum(x=>x.Ulaz), Izlaz=g.Sum(x=>x.Izlaz),
            RabatKm = g.Sum(x=>x.RabatKm),
            Opis = $"M{sifObj}/101-PAZAR {g.Key:dd.MM.yyyy}", Komitent="Fizička lica - dnevni pazar", SourceKey=$"P:{g.Key:yyyyMMdd}"
        });
        // Within each day the rank is 1 for plain documents, 2 for TIPDOK 30 or 31 and 3 for day
        // summaries, followed by the full timestamp and the document number. The same rank is used
        // again in the balance loop and the final sort.
        var kandidati = sirovi.Where(x => !x.JePazar).Concat(pazari)
            .OrderBy(x => x.Datum.Date)
            .ThenBy(x => x.JePazar ? 3 : (x.TipDok == 30 || x.TipDok == 31) ? 2 : 1)
            .ThenBy(x => x.Datum)
            .ThenBy(x => x.BrDok)
            .ToList();

        var trajni = new List<TkmRed>();
        await using (var cn = new SqlConnection(_cs))
        {
            await cn.OpenAsync();
            // Stored rows are selected by DATUM within the range whatever their STATUS, so STORNO
            // and numberless rows are read too.
            await using var cmd = new SqlCommand(@"SELECT ID,TKM_BROJ,DATUM,SIFOBJ,TIPDOK,BRDOK,ULAZ,IZLAZ,RABATKM,OPIS,KOMITENT,STATUS,DATUM_KNJIZENJA,KORISNIK,ISNULL(STORNO_RAZLOG,''),SOURCE_KEY
FROM dbo.FinansTKMEvidencija
WHERE TIPOBJ='M' AND SIFOBJ=@so AND DATUM>=@od AND DATUM<DATEADD(day,1,@do)
ORDER BY TKM_BROJ", cn);
            cmd.Parameters.AddWithValue("@so", sifObj); cmd.Parameters.AddWithValue("@od", datumOd.Date); cmd.Parameters.AddWithValue("@do", datumDo.Date);
            await using var r = await cmd.ExecuteReaderAsync();
            // DatumKnjizenja is read without a NULL test because the column is NOT NULL with a
            // default.
            while (await r.ReadAsync()) trajni.Add(new TkmRed {
                EvidencijaId=Convert.ToInt64(r[0]), TkmBroj=r.IsDBNull(1)?(int?)null:Convert.ToInt32(r[1]), Datum=Convert.ToDateTime(r[2]), SifObj=Convert.ToInt32(r[3]), TipDok=Convert.ToInt32(r[4]), BrDok=Convert.ToInt32(r[5]),
                Ulaz=Convert.ToDouble(r[6]), Izlaz=Convert.ToDouble(r[7]), RabatKm=Convert.ToDouble(r[8]), Opis=Convert.ToString(r[9])??"", Komitent=Convert.ToString(r[10])??"", Status=Convert.ToString(r[11])??"",
                DatumKnjizenja=Convert.ToDateTime(r[12]), Korisnik=Convert.ToString(r[13])??"", StornoRazlog=Convert.ToString(r[14])??"", SourceKey=Convert.ToString(r[15])??""
            });
        }
        // The key is year|SourceKey, compared without regard to case. ToDictionary throws
        // ArgumentException if two candidates share a key, so a source key must not repeat within
        // one year.
        var kandidatiPoIzvoru = kandidati.ToDictionary(x => $"{x.Datum.Year}|{x.SourceKey}", StringComparer.OrdinalIgnoreCase);
        foreach (var t in trajni)
        {
            // A stored row with no matching candidate gets 'IZVOR NESTAO'. Candidates cover only
            // the requested range, so a stored row is matched only against source rows dated
            // inside it.
            if (!kandidatiPoIzvoru.TryGetValue($"{t.Datum.Year}|{t.SourceKey}", out var novo))
                t.KontrolaIzvora = "IZVOR NESTAO";
            else
            {
                // Amounts count as unchanged within 0.005: a stored 10.00 against a source 10.004
                // stays OK, but against 10.01 it becomes 'IZVOR PROMIJENJEN'. Only the three
                // amounts are compared, not the date, description or partner.
                bool promijenjen = Math.Abs(t.Ulaz-novo.Ulaz)>0.005 || Math.Abs(t.Izlaz-novo.Izlaz)>0.005 || Math.Abs(t.RabatKm-novo.RabatKm)>0.005;
                t.KontrolaIzvora = promijenjen ? "IZVOR PROMIJENJEN" : "OK";
            }
        }

        // Any stored row, whether numbered, numberless or reversed, removes its candidate, so a
        // reversed source row does not come back as unbooked.
        var used = trajni.Select(x=>$"{x.Datum.Year}|{x.SourceKey}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With samoNeknjizeni, only candidates not yet in the ledger are returned; otherwise
        // stored rows come first, followed by those candidates.
        var rows = samoNeknjizeni ? kandidati.Where(x=>!used.Contains($"{x.Datum.Year}|{x.SourceKey}")).ToList() : trajni.Concat(kandidati.Where(x=>!used.Contains($"{x.Datum.Year}|{x.SourceKey}"))).ToList();

        double saldo = 0;
        // Saldo accumulates day by day in TKM number order, with numberless rows (int.MaxValue)
        // after the numbered ones, then by rank and time; STORNO rows count too. Saldo is set on
        // the row objects themselves, so the differently ordered list returned below keeps these
        // values.
        foreach (var red in rows.OrderBy(x => x.Datum.Date).ThenBy(x => x.TkmBroj ?? int.MaxValue).ThenBy(x => x.JePazar ? 3 : (x.TipDok == 30 || x.TipDok == 31) ? 2 : 1).ThenBy(x => x.Datum))
        {
            saldo += red.Ulaz - red.Izlaz; red.Saldo = saldo;
        }
        // The returned order is numbered rows by TKM_BROJ first, then numberless rows (stored
        // KNJIZENO_BEZ_BROJA and unbooked) by date, rank and time.
        return rows.OrderBy(x=>x.TkmBroj==null?1:0).ThenBy(x=>x.TkmBroj).ThenBy(x=>x.Datum.Date).ThenBy(x=>x.JePazar?3:(x.TipDok==30||x.TipDok==31)?2:1).ThenBy(x=>x.Datum).ToList();
    }

    /// <summary>
    /// Assigns the next TKM number to one row from DajTkmAsync inside a serializable transaction,
    /// guarded by an application lock per object and year of red.Datum. A row whose JeKnjizen is
    /// true returns its number without touching the database. Amounts are read again from dajTK
    /// inside the transaction, so the stored values are the source as it is now, not the ones shown
    /// on screen.
    /// </summary>
    public async Task<int> KnjiziTkmAsync(TkmRed red, string? korisnik)
    {
        if (red.JeKnjizen) return red.TkmBroj!.Value;
        if (red.SifObj<=0 || string.IsNullOrWhiteSpace(red.SourceKey)) throw new InvalidOperationException("Neispravan izvor TKM reda.");
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, "M", red.SifObj, talriNix.Shared.Security.RightAction.Knjizenje);
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync(); await using var tran=(SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            // The resource 'FinansTKM|M|object|year' serialises numbering per object and year;
            // failing to get it within 15000 ms raises error 51000.
            await using(var l=new SqlCommand(@"DECLARE @x int; EXEC @x=sp_getapplock @Resource=@r,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; IF @x<0 THROW 51000,'Ne mogu zaključati TKM brojač.',1;",cn,tran)) {l.Parameters.AddWithValue("@r",$"FinansTKM|M|{red.SifObj}|{red.Datum.Year}"); await l.ExecuteNonQueryAsync();}
            // ExecuteScalar yields null when no row exists, DBNull when a row exists with a NULL
            // TKM_BROJ, and a number otherwise. A number is returned after commit, DBNull throws,
            // and only null goes on to numbering.
            await using(var ex=new SqlCommand("SELECT TKM_BROJ FROM dbo.FinansTKMEvidencija WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g AND SOURCE_KEY=@sk",cn,tran))
            {ex.Parameters.AddWithValue("@so",red.SifObj);ex.Parameters.AddWithValue("@g",red.Datum.Year);ex.Parameters.AddWithValue("@sk",red.SourceKey);var old=await ex.ExecuteScalarAsync();if(old!=null && old!=DBNull.Value){await tran.CommitAsync();return Convert.ToInt32(old);}if(old==DBNull.Value) throw new InvalidOperationException("Red je već knjižen u TKM bez broja.");}
            // The defaults come from red, but every value used by the insert is overwritten once a
            // matching source row is found.
            decimal ul=0,iz=0,ra=0; string opis="",komp=""; int tipZaBroj=red.TipDok; int brZaBroj=red.BrDok; DateTime dat=red.Datum.Date;
            bool nadjen=false;
            await using(var cmd=new SqlCommand("dajTK",cn,tran){CommandType=CommandType.StoredProcedure,CommandTimeout=60})
            {
            cmd.Parameters.AddWithValue("@tipObj","M");cmd.Parameters.AddWithValue("@sifObj",red.SifObj);
            // The reader is disposed when the loop ends, before the next command runs, because
            // SqlClient without MARS won't execute another command on a connection with an open
            // reader.
            await using(var r=await cmd.ExecuteReaderAsync()) while(await r.ReadAsync())
            {
                var rDat=Convert.ToDateTime(r["DATUM"]); int td=Convert.ToInt32(r["TIPDOK"]); int bd=Convert.ToInt32(r["BRDOK"]);
                if(red.JePazar)
                {
                    // For a day summary, every TIPDOK 101/103 row with BRDOK 0 on that date is
                    // added in, the same rows DajTkmAsync sums, so the loop reads to the end; the
                    // stored row gets TIPDOK 101 and BRDOK 0.
                    if(rDat.Date==red.Datum.Date && bd==0 && (td==101 || td==103))
                    {
                        nadjen=true;ul+=Convert.ToDecimal(r["ULAZ"]);iz+=Convert.ToDecimal(r["IZLAZ"]);ra+=Convert.ToDecimal(r["rabatkm"]);tipZaBroj=101;brZaBroj=0;dat=red.Datum.Date;opis=$"M{red.SifObj}/101-PAZAR {dat:dd.MM.yyyy}";komp="Fizička lica - dnevni pazar";
                    }
                }
                else if(td==red.TipDok && bd==red.BrDok && rDat.Year==red.Datum.Year)
                {
                    // A single document stops at its first match on type, number and year, and
                    // takes the source date rather than red.Datum.
                    nadjen=true;ul=Convert.ToDecimal(r["ULAZ"]);iz=Convert.ToDecimal(r["IZLAZ"]);ra=Convert.ToDecimal(r["rabatkm"]);opis=Convert.ToString(r["OpisD"])??"";komp=Convert.ToString(r["NAZ1"])??"";dat=rDat.Date;
                    break;
                }
            }
            }
            // This is thrown inside the try, so the catch rolls the transaction back before the
            // exception leaves.
            if(!nadjen) throw new InvalidOperationException("Izvorni TKM red više ne postoji. Osvježi pregled prije knjiženja.");
            int next;
            // Uses the same on-first-use counter as the TKV path, in FinansTKMBrojac. With no
            // counter row, numbering continues from the highest stored TKM_BROJ, and MAX ignores
            // numberless rows, so after 4 the next number is 5.
            await using(var n=new SqlCommand(@"
DECLARE @z int;
SELECT @z=ZADNJIBROJ FROM dbo.FinansTKMBrojac WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g;
IF @z IS NULL
BEGIN
    SELECT @z=ISNULL(MAX(TKM_BROJ),0) FROM dbo.FinansTKMEvidencija WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g;
    INSERT dbo.FinansTKMBrojac(TIPOBJ,SIFOBJ,GODINA,ZADNJIBROJ) VALUES('M',@so,@g,@z+1);
    SELECT @z+1;
END
ELSE
BEGIN
    UPDATE dbo.FinansTKMBrojac SET ZADNJIBROJ=ZADNJIBROJ+1 WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g;
    SELECT @z+1;
END",cn,tran))
            {n.Parameters.AddWithValue("@so",red.SifObj);n.Parameters.AddWithValue("@g",dat.Year);next=Convert.ToInt32(await n.ExecuteScalarAsync());}
            // DATUM_KNJIZENJA is left to its column default, and a null user is stored as an empty
            // string without trimming or shortening.
            await using(var ins=new SqlCommand(@"
INSERT dbo.FinansTKMEvidencija(TIPOBJ,SIFOBJ,GODINA,TKM_BROJ,SOURCE_KEY,TIPDOK,BRDOK,DATUM,ULAZ,IZLAZ,RABATKM,OPIS,KOMITENT,STATUS,KORISNIK)
VALUES('M',@so,@g,@b,@sk,@td,@bd,@d,@u,@i,@r,@o,@k,'KNJIZENO',@kor)",cn,tran))
            {ins.Parameters.AddWithValue("@so",red.SifObj);ins.Parameters.AddWithValue("@g",dat.Year);ins.Parameters.AddWithValue("@b",next);ins.Parameters.AddWithValue("@sk",red.SourceKey);ins.Parameters.AddWithValue("@td",tipZaBroj);ins.Parameters.AddWithValue("@bd",brZaBroj);ins.Parameters.AddWithValue("@d",dat);ins.Parameters.AddWithValue("@u",ul);ins.Parameters.AddWithValue("@i",iz);ins.Parameters.AddWithValue("@r",ra);ins.Parameters.AddWithValue("@o",opis);ins.Parameters.AddWithValue("@k",komp);ins.Parameters.AddWithValue("@kor",korisnik??"");await ins.ExecuteNonQueryAsync();}
            await tran.CommitAsync(); return next;
        }
        catch { try{await tran.RollbackAsync();}catch{} throw; }
    }
    /// <summary>
    /// Masovno knjiži SVE neknjižene TKM redove u datom periodu kao KNJIZENO_BEZ_BROJA
    /// (bez dodjele TKM broja).
    /// Posebno zaključavanje sprečava istovremeni rad dva korisnika nad istim objektom.
    /// Vraća broj novoknjiženih redova.
    /// </summary>
    public async Task<int> KnjiziSveTkmBezBrojaAsync(int sifObj, DateTime datumOd, DateTime datumDo, string? korisnik)
    {
        // The list of unbooked rows is read before the transaction starts, so by the time the lock
        // is held some of them may already have been stored by another call. The per-row COUNT
        // check skips those, and they are not counted in the result.
        await FinansWpf.Services.UserAccess.DemandAsync(_cs, "M", sifObj, talriNix.Shared.Security.RightAction.Knjizenje);
        var neknjizeni = await DajTkmAsync(sifObj, datumOd.Date, datumDo.Date, true);
        // Returns 0 without opening a connection when nothing in the range is unbooked.
        if (neknjizeni.Count == 0) return 0;

        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var tran = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            // The resource ends in BEZBROJA instead of a year, so it covers the object across all
            // years and is a different resource from the one KnjiziTkmAsync locks.
            await using(var l=new SqlCommand(@"DECLARE @x int; EXEC @x=sp_getapplock @Resource=@r,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; IF @x<0 THROW 51000,'Ne mogu zaključati TKM evidenciju.',1;",cn,tran))
            {l.Parameters.AddWithValue("@r",$"FinansTKM|M|{sifObj}|BEZBROJA"); await l.ExecuteNonQueryAsync();}

            int brojKnjizenih=0;
            // Rows are written in date and then SourceKey order; GODINA is the year of each row's
            // own date, so a range crossing a year boundary writes into both years.
            foreach(var r in neknjizeni.OrderBy(x=>x.Datum).ThenBy(x=>x.SourceKey))
            {
                await using(var ex=new SqlCommand("SELECT COUNT(*) FROM dbo.FinansTKMEvidencija WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g AND SOURCE_KEY=@sk",cn,tran))
                {
                    ex.Parameters.AddWithValue("@so",sifObj); ex.Parameters.AddWithValue("@g",r.Datum.Year); ex.Parameters.AddWithValue("@sk",r.SourceKey);
                    // A row already stored under this key, with or without a number, is skipped
                    // and not counted.
                    if(Convert.ToInt32(await ex.ExecuteScalarAsync())>0) continue;
                }
                // TKM_BROJ is NULL and STATUS is KNJIZENO_BEZ_BROJA. The filtered unique index
                // allows many such rows, while UX_FinansTKME_Source still allows only one per key.
                await using(var ins=new SqlCommand(@"
INSERT dbo.FinansTKMEvidencija(TIPOBJ,SIFOBJ,GODINA,TKM_BROJ,SOURCE_KEY,TIPDOK,BRDOK,DATUM,ULAZ,IZLAZ,RABATKM,OPIS,KOMITENT,STATUS,KORISNIK)
VALUES('M',@so,@g,NULL,@sk,@td,@bd,@d,@u,@i,@r,@o,@k,'KNJIZENO_BEZ_BROJA',@kor)",cn,tran))
                {
                    ins.Parameters.AddWithValue("@so",sifObj); ins.Parameters.AddWithValue("@g",r.Datum.Year);
                    ins.Parameters.AddWithValue("@sk",r.SourceKey); ins.Parameters.AddWithValue("@td",r.TipDok);
                    ins.Parameters.AddWithValue("@bd",r.BrDok); ins.Parameters.AddWithValue("@d",r.Datum.Date);
                    ins.Parameters.AddWithValue("@u",Convert.ToDecimal(r.Ulaz)); ins.Parameters.AddWithValue("@i",Convert.ToDecimal(r.Izlaz)); ins.Parameters.AddWithValue("@r",Convert.ToDecimal(r.RabatKm));
                    // Text is cut to the column widths of 250, 200 and 80, so an over-long value
                    // is shortened instead of rejected; a 300-character Opis stores its first 250
                    // characters.
                    ins.Parameters.AddWithValue("@o",(r.Opis??"").Length<=250?r.Opis??"":r.Opis.Substring(0,250));
                    ins.Parameters.AddWithValue("@k",(r.Komitent??"").Length<=200?r.Komitent??"":r.Komitent.Substring(0,200));
                    ins.Parameters.AddWithValue("@kor",(korisnik??"").Length<=80?korisnik??"":korisnik.Substring(0,80));
                    await ins.ExecuteNonQueryAsync();
                }
                brojKnjizenih++;
            }
            // One commit covers the whole batch: any exception rolls back every insert of this
            // call, and the count is returned only after the commit succeeds.
            await tran.CommitAsync();
            return brojKnjizenih;
        }
        catch { try{await tran.RollbackAsync();}catch{} throw; }
    }

    /// <summary>
    /// Reverses a TKM row the way StornirajTkvAsync does, but the ID and reason are not checked in
    /// C#. A null reason or user is stored as an empty string, and a missing or already reversed
    /// row shows up as zero affected rows, reported as InvalidOperationException.
    /// </summary>
    public async Task StornirajTkmAsync(long id, string? razlog, string? korisnik)
    {
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        // SIFOBJ is looked up first for the rights check; an unknown ID skips the check and then
        // fails at the UPDATE below.
        await using (var obj=new SqlCommand("SELECT SIFOBJ FROM dbo.FinansTKMEvidencija WHERE ID=@id",cn))
        {
            obj.Parameters.AddWithValue("@id",id);
            var so=await obj.ExecuteScalarAsync();
            if(so!=null && so!=DBNull.Value) await FinansWpf.Services.UserAccess.DemandAsync(_cs, "M", Convert.ToInt32(so), talriNix.Shared.Security.RightAction.Knjizenje);
        }
        await using var cmd=new SqlCommand("UPDATE dbo.FinansTKMEvidencija SET STATUS='STORNO',STORNO_DATUM=SYSDATETIME(),STORNO_KORISNIK=@k,STORNO_RAZLOG=@r WHERE ID=@id AND STATUS<>'STORNO'",cn);
        cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@k",korisnik??"");cmd.Parameters.AddWithValue("@r",razlog??"");
        if(await cmd.ExecuteNonQueryAsync()==0) throw new InvalidOperationException("TKM red nije pronađen ili je već storniran.");
    }
}
