/*
 * Serves supplier, customer and object lists, supplier turnover per customer, and two permanent
 * numbered ledgers (TKV for V objects, TKM for M objects), all as direct ADO.NET queries on SQL
 * Server. Each Osiguraj method creates a ledger's counter table, evidence table, unique indexes
 * and trigger if they are missing, and these must exist before the read, book and reverse calls on
 * that ledger. The Daj methods merge booked evidence rows with not-yet-booked candidates read from
 * the TKV view or the dajTK procedure. The Knjizi methods assign the next yearly number under an
 * application lock inside a serializable transaction. The Storniraj methods only mark rows as
 * reversed.
 */
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FinansWpf.Data
{
    /// <summary>
    /// Stateless apart from the connection string; every method opens and disposes its own
    /// connection, so one instance can be shared across calls.
    /// </summary>
    public sealed class RobniSpecijalniIzvjestajiRepository
    {
        /// <summary>
        /// Connection string used for every query and also passed on to the UserAccess calls.
        /// </summary>
        private readonly string _cs;
        public RobniSpecijalniIzvjestajiRepository(string connectionString) { _cs = connectionString; }

        /// <summary>
        /// Returns every Komitenti row of type K, sorted by name and then code. Unlike the V and M
        /// lists, it does not pass through UserAccess.FilterAsync.
        /// </summary>
        public async Task<List<Komitent>> DajDobavljaceAsync()
        {
            var list = new List<Komitent>();
            await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
            // ISNULL turns a missing name into an empty string, and the C# side trims it, so Naziv
            // is never null.
            await using var cmd = new SqlCommand("SELECT SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP='K' ORDER BY NAZ1,SIFRA", cn);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new Komitent { Tip = "K", Sifra = Convert.ToInt32(r.GetValue(0)), Naziv = Convert.ToString(r.GetValue(1))?.Trim() ?? "" });
            return list;
        }

        /// <summary>
        /// Builds the full list of type V objects and then narrows it with UserAccess.FilterAsync,
        /// keyed on Sifra.
        /// </summary>
        public async Task<List<Objekat>> DajVpObjekteAsync()
        {
            var list = new List<Objekat>();
            await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP='V' ORDER BY SIFRA", cn);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new Objekat { Tip = "V", Sifra = Convert.ToInt32(r.GetValue(0)), Naziv = Convert.ToString(r.GetValue(1))?.Trim() ?? "" });
            // The filter runs after the reader is fully consumed, so the unfiltered list is built
            // first and then reduced.
            return await UserAccess.FilterAsync(_cs, "V", list, x => x.Sifra);
        }

        /// <summary>
        /// For one partner (sifKom, tipKom), finds every item that appears on that partner's type 1
        /// documents with MULT=1. It then sums type 101 sales of those items per buyer within the
        /// date range, and the most turnover comes first.
        /// </summary>
        public async Task<List<PrometDobavljacaKupacRed>> DajPrometDobavljacaPoKupcimaAsync(int sifKom, string tipKom, DateTime datumOd, DateTime datumDo)
        {
            var list = new List<PrometDobavljacaKupacRed>();
            // The CTE and the main query both filter on @tipKom, so the supplier's documents and
            // the buyers' documents must share the same partner type. An item counts once, no
            // matter how many supplier documents it appears on, because of DISTINCT.
            const string sql = @"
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
ORDER BY UkupanPromet DESC;";

            await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@sifKom", sifKom);
            cmd.Parameters.AddWithValue("@tipKom", tipKom);
            // Only the date part is sent. The query then uses DATUM < @do + 1 day, so rows with a
            // time of day on the last date are still included: a range ending on day 10 takes
            // everything before midnight of day 11.
            cmd.Parameters.AddWithValue("@od", datumOd.Date);
            cmd.Parameters.AddWithValue("@do", datumDo.Date);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The LEFT JOIN can yield a NULL buyer name, but ISNULL replaces it with
                // 'Nepoznat'. A NULL KOMITID becomes 0, and NULL first or last dates become
                // DateTime.MinValue.
                list.Add(new PrometDobavljacaKupacRed
                {
                    KupacId = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
                    KupacNaziv = Convert.ToString(r.GetValue(1))?.Trim() ?? "",
                    BrojRacuna = Convert.ToInt32(r.GetValue(2)),
                    UkupnaKolicina = Convert.ToDouble(r.GetValue(3)),
                    UkupanPromet = Convert.ToDouble(r.GetValue(4)),
                    PrviRacun = r.IsDBNull(5) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(5)),
                    ZadnjiRacun = r.IsDBNull(6) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(6))
                });
            }
            return list;
        }

        /// <summary>
        /// Creates the TKV counter and evidence tables only when they are absent, so it can run on
        /// every start. Without it, DajTkvAsync, KnjiziTkvAsync and StornirajTkvAsync fail on
        /// missing objects.
        /// </summary>
        public async Task OsigurajTkvEvidencijuAsync()
        {
            // The unique indexes are checked again after the CREATE TABLE block, so a table that
            // exists without them still gets them. The trigger is created through EXEC because
            // CREATE TRIGGER must be the first statement in its batch. The trigger rejects any
            // delete. On update it rejects a change to every column except STATUS and the STORNO_
            // columns, so a reversal is the only allowed change.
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
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // All the DDL runs as one batch with a 30 second timeout. An error midway leaves
            // whichever objects were already created.
            await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 };
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the ledger for one V object. Booked rows come first, ordered by TK number, and
        /// unbooked candidates follow with EvidencijaId 0 and a null TkvBroj. Saldo is a running
        /// total of Ulaz minus Izlaz in that same order.
        /// </summary>
        public async Task<List<TkvRed>> DajTkvAsync(int sifObj,DateTime datumOd,DateTime datumDo,int? tipDok,bool samoNeknjizeni=false)
        {
            // The access check runs before any SQL, so a rejected caller never reaches the query.
            await UserAccess.DemandAsync(_cs, "V", sifObj);
            var list = new List<TkvRed>();
            // Booked rows come from the evidence table with their stored amounts. Candidate rows
            // come from the TKV view and are excluded once a row with the same object, year, type
            // and number exists in evidence. A document therefore appears once, in whichever form
            // applies.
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
      AND (@td IS NULL OR e.TIPDOK=@td OR (@td=-1 AND e.TIPDOK NOT IN (11,12,13)))
      AND @samo=0

    UNION ALL

    -- Još neknjiženi kandidati dolaze iz postojećeg TKV view-a.
    SELECT CONVERT(bigint,0),NULL,t.DATUM,t.TIPOBJ,t.SIFOBJ,t.TIPDOK,t.BRDOK,
           CONVERT(decimal(19,4),ISNULL(t.ULAZ,0)),CONVERT(decimal(19,4),ISNULL(t.IZLAZ,0)),'NIJE_KNJIZENO',
           NULL,'',''
    FROM dbo.TKV t
    WHERE t.TIPOBJ='V' AND t.SIFOBJ=@so
      AND t.DATUM>=@od AND t.DATUM<DATEADD(day,1,@do)
      AND (@td IS NULL OR t.TIPDOK=@td OR (@td=-1 AND t.TIPDOK NOT IN (11,12,13)))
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
            await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
            await using var cmd=new SqlCommand(sql,cn);
            cmd.Parameters.AddWithValue("@so",sifObj);
            cmd.Parameters.AddWithValue("@od",datumOd.Date);
            cmd.Parameters.AddWithValue("@do",datumDo.Date);
            // @td NULL keeps every type and a positive value keeps only that type. The value -1
            // keeps every type except 11, 12 and 13, which works because no document type can be
            // -1.
            cmd.Parameters.AddWithValue("@td",(object?)tipDok ?? DBNull.Value);
            // When samoNeknjizeni is true, @samo=1 makes the evidence half of the UNION return
            // nothing, so only unbooked candidates remain, including none that are reversed.
            cmd.Parameters.AddWithValue("@samo",samoNeknjizeni?1:0);
            await using var r=await cmd.ExecuteReaderAsync();
            // The running balance follows reader order, which is the ORDER BY above. For rows with
            // Ulaz 100 and then Izlaz 30, the second row shows Saldo 70.
            double saldo=0;
            while(await r.ReadAsync())
            {
                // Ulaz and Izlaz come back as decimal(19,4) in both UNION halves and are converted
                // to double here.
                double u=Convert.ToDouble(r.GetValue(7)),i=Convert.ToDouble(r.GetValue(8));
                saldo+=u-i;
                list.Add(new TkvRed
                {
                    EvidencijaId = Convert.ToInt64(r.GetValue(0)),
                    TkvBroj = r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1)),
                    Datum=Convert.ToDateTime(r.GetValue(2)),
                    TipObj=Convert.ToString(r.GetValue(3))?.Trim()??"V",
                    SifObj=Convert.ToInt32(r.GetValue(4)),
                    TipDok=Convert.ToInt32(r.GetValue(5)),
                    BrDok=Convert.ToInt32(r.GetValue(6)),
                    Ulaz=u,
                    Izlaz=i,
                    Saldo=saldo,
                    Status = Convert.ToString(r.GetValue(9))?.Trim() ?? "NIJE_KNJIZENO",
                    DatumKnjizenja = r.IsDBNull(10) ? null : Convert.ToDateTime(r.GetValue(10)),
                    Korisnik = Convert.ToString(r.GetValue(11))?.Trim() ?? "",
                    StornoRazlog = Convert.ToString(r.GetValue(12))?.Trim() ?? ""
                });
            }
            return list;
        }


        /// <summary>
        /// Books one V document and returns its TK number. If the document is already booked, it
        /// returns the existing number without writing anything. The counter, the duplicate check,
        /// the source read and the insert all run in one serializable transaction.
        /// </summary>
        public async Task<int> KnjiziTkvAsync(int sifObj,int tipDok,int brDok,int godina,string korisnik)
        {
            // Edit rights are checked before the connection opens, so nothing is locked for a
            // rejected caller.
            await UserAccess.DemandAsync(_cs, "V", sifObj, RightAction.Edit);
            // Reads the yearly counter with UPDLOCK and HOLDLOCK. On first use for an object and
            // year, it seeds the counter from the highest number already in evidence. Example: no
            // counter row and a highest TK_BROJ of 41 inserts 42 and returns 42; the next call
            // updates the counter to 43 and returns 43.
            const string sql = @"
DECLARE @zadnji int;

SELECT @zadnji=ZADNJIBROJ
FROM dbo.FinansTKVBrojac WITH(UPDLOCK,HOLDLOCK)
WHERE TIPOBJ='V' AND SIFOBJ=@so AND GODINA=@g;

IF @zadnji IS NULL
BEGIN
    SELECT @zadnji=ISNULL(MAX(TK_BROJ),0)
    FROM dbo.FinansTKVEvidencija WITH(UPDLOCK,HOLDLOCK)
    WHERE TIPOBJ='V' AND SIFOBJ=@so AND GODINA=@g;

    INSERT INTO dbo.FinansTKVBrojac(TIPOBJ,SIFOBJ,GODINA,ZADNJIBROJ)
    VALUES('V',@so,@g,@zadnji+1);

    SELECT @zadnji+1;
END
ELSE
BEGIN
    UPDATE dbo.FinansTKVBrojac
    SET ZADNJIBROJ=ZADNJIBROJ+1
    WHERE TIPOBJ='V' AND SIFOBJ=@so AND GODINA=@g;

    SELECT @zadnji+1;
END";

            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            // A serializable transaction keeps the rows read here locked until commit, so the
            // duplicate check and the insert see the same data.
            await using var tran=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

            try
            {
                // sp_getapplock with a transaction owner is released automatically at commit or
                // rollback. A negative return (timeout after 15 s, deadlock or cancellation) is
                // turned into error 51000, which the catch below rolls back.
                await using(var lockCmd=new SqlCommand(@"
DECLARE @r int;
EXEC @r=sys.sp_getapplock @Resource=@res,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;
IF @r<0 THROW 51000,'Ne mogu zaključati TK brojač. Pokušaj ponovo.',1;",cn,(SqlTransaction)tran))
                {
                    // The resource name includes the object code and year, so bookings for
                    // different objects or years do not wait on each other.
                    lockCmd.Parameters.AddWithValue("@res",$"FinansTKV|V|{sifObj}|{godina}");
                    await lockCmd.ExecuteNonQueryAsync();
                }

                // Looks up the document by object, year, type and number, which is the same key as
                // UX_FinansTKVEvidencija_Dokument.
                await using(var cmd=new SqlCommand(@"
SELECT TK_BROJ FROM dbo.FinansTKVEvidencija WITH(UPDLOCK,HOLDLOCK)
WHERE TIPOBJ='V' AND SIFOBJ=@so AND GODINA=@g AND TIPDOK=@td AND BRDOK=@bd;",cn,(SqlTransaction)tran))
                {
                    cmd.Parameters.AddWithValue("@so",sifObj);
                    cmd.Parameters.AddWithValue("@g",godina);
                    cmd.Parameters.AddWithValue("@td",tipDok);cmd.Parameters.AddWithValue("@bd",brDok);
                    var ex=await cmd.ExecuteScalarAsync();
                    if(ex!=null && ex!=DBNull.Value)
                    {
                        // The rollback only releases the lock and the read locks, because nothing
                        // has been written yet. The existing number is returned, so calling again
                        // for the same document changes nothing.
                        await tran.RollbackAsync();
                        return Convert.ToInt32(ex);
                    }
                }

                decimal u,di;
                DateTime d;
                // Amounts and date are copied from the TKV view at booking time, and from then on
                // the ledger reads them only from evidence. The year filter uses the godina
                // argument, so a document dated in another year counts as not found.
                await using(var cmd=new SqlCommand(@"
SELECT TOP(1) DATUM,CONVERT(decimal(19,4),ISNULL(ULAZ,0)),CONVERT(decimal(19,4),ISNULL(IZLAZ,0))
FROM dbo.TKV WITH(HOLDLOCK)
WHERE TIPOBJ='V' AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd AND YEAR(DATUM)=@g;",cn,(SqlTransaction)tran))
                {
                    cmd.Parameters.AddWithValue("@so",sifObj);
                    cmd.Parameters.AddWithValue("@td",tipDok);
                    cmd.Parameters.AddWithValue("@bd",brDok);
                    cmd.Parameters.AddWithValue("@g",godina);
                    await using var r=await cmd.ExecuteReaderAsync();
                    // The exception is raised inside the try, so the catch rolls back and releases
                    // the lock before rethrowing.
                    if(!await r.ReadAsync()) throw new InvalidOperationException("Izvorni robni dokument više ne postoji u TKV view-u.");
                    d=Convert.ToDateTime(r.GetValue(0));
                    u=Convert.ToDecimal(r.GetValue(1));
                    di=Convert.ToDecimal(r.GetValue(2));
                }

                int tk;
                // The counter is advanced only after the source row is confirmed, so a missing
                // document does not consume a number.
                await using(var cmd=new SqlCommand(sql,cn,(SqlTransaction)tran))
                {
                    cmd.Parameters.AddWithValue("@so",sifObj);
                    cmd.Parameters.AddWithValue("@g",godina);
                    tk=Convert.ToInt32(await cmd.ExecuteScalarAsync());
                }

                // If the insert breaks either unique index, the exception reaches the catch, and
                // the rollback also undoes the counter increment.
                await using(var cmd=new SqlCommand(@"
INSERT INTO dbo.FinansTKVEvidencija(TIPOBJ,SIFOBJ,GODINA,TK_BROJ,TIPDOK,BRDOK,DATUM,ULAZ,IZLAZ,STATUS,DATUM_KNJIZENJA,KORISNIK)
VALUES('V',@so,@g,@tk,@td,@bd,@dat,@ul,@iz,'KNJIZENO',SYSDATETIME(),@kor);",cn,(SqlTransaction)tran))
                {
                    cmd.Parameters.AddWithValue("@so",sifObj);
                    cmd.Parameters.AddWithValue("@g",godina);
                    cmd.Parameters.AddWithValue("@tk",tk);
                    cmd.Parameters.AddWithValue("@td",tipDok);
                    cmd.Parameters.AddWithValue("@bd",brDok);
                    // Only the date part is stored, which matches the DATUM date column.
                    cmd.Parameters.AddWithValue("@dat",d.Date);
                    cmd.Parameters.AddWithValue("@ul",u);
                    cmd.Parameters.AddWithValue("@iz",di);
                    cmd.Parameters.AddWithValue("@kor",(korisnik??"").Trim());
                    await cmd.ExecuteNonQueryAsync();
                }
                // Commit makes the number permanent and releases the applock and the serializable
                // locks together.
                await tran.CommitAsync();
                return tk;
            }
            catch
            {
                // The rollback is wrapped in its own try/catch, so an error during rollback cannot
                // hide the original exception that is rethrown.
                try{await tran.RollbackAsync();}catch{}
                throw;
            }
        }

        /// <summary>
        /// Marks one TKV evidence row as reversed, keeping its number and amounts. Evidence ID 0,
        /// as used for candidates, is refused up front, and so is a blank reason.
        /// </summary>
        public async Task StornirajTkvAsync(long evidencijaId,string razlog,string korisnik)
        {
            // DajTkvAsync returns EvidencijaId 0 for unbooked rows, so this catches an attempt to
            // reverse a row that has no number yet.
            if(evidencijaId<=0) throw new InvalidOperationException("Dokument još nema TK broj.");
            if(string.IsNullOrWhiteSpace(razlog)) throw new InvalidOperationException("Za storno je obavezan razlog.");
            const string sql=@"
UPDATE dbo.FinansTKVEvidencija
SET STATUS='STORNO',STORNO_DATUM=SYSDATETIME(),STORNO_KORISNIK=@kor,STORNO_RAZLOG=@raz
WHERE ID=@id AND STATUS<>'STORNO';
IF @@ROWCOUNT=0 THROW 51001,'TK zapis ne postoji ili je već storniran.',1;";
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            // The object code is read from the row itself so that edit rights can be checked
            // against the object the row belongs to, not one supplied by the caller.
            await using(var objCmd=new SqlCommand("SELECT SIFOBJ FROM dbo.FinansTKVEvidencija WHERE ID=@id",cn))
            {
                objCmd.Parameters.AddWithValue("@id",evidencijaId);
                var so=await objCmd.ExecuteScalarAsync();
                if(so==null || so==DBNull.Value) throw new InvalidOperationException("TK zapis ne postoji ili je već storniran.");
                await UserAccess.DemandAsync(_cs, "V", Convert.ToInt32(so), RightAction.Edit);
            }
            // STATUS<>'STORNO' in the WHERE means a second reversal updates no row. @@ROWCOUNT 0
            // then raises error 51001, so the first reason and timestamp stay in place. The
            // trigger allows the update because only STATUS and STORNO_ columns change.
            await using var cmd=new SqlCommand(sql,cn);
            cmd.Parameters.AddWithValue("@id",evidencijaId);
            cmd.Parameters.AddWithValue("@kor",(korisnik??"").Trim());
            cmd.Parameters.AddWithValue("@raz",razlog.Trim());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Same pattern as DajVpObjekteAsync, but for type M objects and filtered under the M
        /// access type.
        /// </summary>
        public async Task<List<Objekat>> DajMpObjekteAsync()
        {
            var list = new List<Objekat>();
            await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP='M' ORDER BY SIFRA", cn);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new Objekat { Tip = "M", Sifra = Convert.ToInt32(r.GetValue(0)), Naziv = Convert.ToString(r.GetValue(1))?.Trim() ?? "" });
            return await UserAccess.FilterAsync(_cs, "M", list, x => x.Sifra);
        }


        /// <summary>
        /// Creates the TKM counter and evidence tables and brings an existing table into the
        /// current shape. TKM_BROJ is made nullable, and an unfiltered number index is replaced by
        /// one filtered on non-null numbers, so any number of rows can wait without a number.
        /// SOURCE_KEY stays unique per object and year.
        /// </summary>
        public async Task OsigurajTkmEvidencijuAsync()
        {
            // In the trigger, i.TKM_BROJ<>d.TKM_BROJ is not true when the old value is NULL. This
            // lets KnjiziTkmAsync fill in a missing number once, while any other change to a
            // number or to source data is rolled back.
            const string sql=@"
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
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            await using var cmd=new SqlCommand(sql,cn){CommandTimeout=30};await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Builds the TKM ledger for one M object. Candidates come from dajTK, with each day's
        /// 101/103 rows that have number 0 merged into one daily pazar row. Booked rows are read
        /// from evidence and compared with their current source, and unbooked candidates are
        /// appended. Booked rows come first by number.
        /// </summary>
        public async Task<List<TkmRed>> DajTkmAsync(int sifObj,DateTime datumOd,DateTime datumDo,bool samoNeknjizeni=false)
        {
            await UserAccess.DemandAsync(_cs, "M", sifObj);
            var sirovi=new List<TkmRed>();
            await using(var cn=new SqlConnection(_cs))
            {
                await cn.OpenAsync();
                // dajTK takes no date range, so every row for the object is read and the period is
                // filtered on the client.
                await using var cmd=new SqlCommand("dajTK",cn){CommandType=System.Data.CommandType.StoredProcedure,CommandTimeout=60};
                cmd.Parameters.AddWithValue("@tipObj","M");cmd.Parameters.AddWithValue("@sifObj",sifObj);
                await using var r=await cmd.ExecuteReaderAsync();
                while(await r.ReadAsync())
                {
                    var d=Convert.ToDateTime(r["DATUM"]);
                    // The comparison is on dates only, so both boundary days are included in full.
                    if(d.Date<datumOd.Date || d.Date>datumDo.Date)continue;
                    int tip=Convert.ToInt32(r["TIPDOK"]);
                    int broj=Convert.ToInt32(r["BRDOK"]);
                    // SourceKey identifies a row across reads. A type 101 or 103 row with number 0
                    // gets "P:" plus the day as yyyyMMdd, so all such rows of one day share a key.
                    // Any other row gets "D:type:number", for example "D:30:7".
                    sirovi.Add(new TkmRed
                    {
                        Datum=d,SifObj=sifObj,TipDok=tip,BrDok=broj,
                        Izlaz=Convert.ToDouble(r["IZLAZ"]),Ulaz=Convert.ToDouble(r["ULAZ"]),
                        Opis=Convert.ToString(r["OpisD"])??"",Komitent=Convert.ToString(r["NAZ1"])??"",
                        RabatKm=Convert.ToDouble(r["rabatkm"]),
                        SourceKey=(broj==0 && (tip==101||tip==103)) ? $"P:{d:yyyyMMdd}" : $"D:{tip}:{broj}"
                    });
                }
            }
            // Rows flagged JePazar are grouped per day and summed into one row with type 101 and
            // number 0. Its key matches the P: key given to each of its parts.
            var pazari=sirovi.Where(x=>x.JePazar).GroupBy(x=>x.Datum.Date).Select(g=>new TkmRed
            {
                Datum=g.Key,SifObj=sifObj,TipDok=101,BrDok=0,
                Ulaz=g.Sum(x=>x.Ulaz),Izlaz=g.Sum(x=>x.Izlaz),RabatKm=g.Sum(x=>x.RabatKm),
                Opis=$"M{sifObj}/101-PAZAR {g.Key:dd.MM.yyyy}",Komitent="Fizička lica - dnevni pazar",
                SourceKey=$"P:{g.Key:yyyyMMdd}"
            });
            // Within a day, ordinary rows rank 1, types 30 and 31 rank 2 and the pazar rank 3.
            // Ties break on the full timestamp and then on the document number.
            var kandidati=sirovi.Where(x=>!x.JePazar).Concat(pazari).OrderBy(x=>x.Datum.Date)
                .ThenBy(x=>x.JePazar?3:(x.TipDok==30||x.TipDok==31)?2:1).ThenBy(x=>x.Datum).ThenBy(x=>x.BrDok).ToList();

            // TKM se trajno čita iz evidencije prema SourceKey/TKM_BROJ, ne ponovo iz MP/VP view-a.
            var trajni=new List<TkmRed>();
            // A second connection is used because the first has already been disposed. Evidence
            // rows in the date range are loaded whatever their status or number.
            await using(var cn=new SqlConnection(_cs))
            {
                await cn.OpenAsync();
                const string sql=@"SELECT ID,TKM_BROJ,DATUM,SIFOBJ,TIPDOK,BRDOK,ULAZ,IZLAZ,RABATKM,OPIS,KOMITENT,STATUS,DATUM_KNJIZENJA,KORISNIK,ISNULL(STORNO_RAZLOG,''),SOURCE_KEY
FROM dbo.FinansTKMEvidencija
WHERE TIPOBJ='M' AND SIFOBJ=@so AND DATUM>=@od AND DATUM<DATEADD(day,1,@do)
ORDER BY TKM_BROJ";
                await using var cmd=new SqlCommand(sql,cn);
                cmd.Parameters.AddWithValue("@so",sifObj);cmd.Parameters.AddWithValue("@od",datumOd.Date);cmd.Parameters.AddWithValue("@do",datumDo.Date);
                await using var r=await cmd.ExecuteReaderAsync();
                while(await r.ReadAsync())
                {
                    trajni.Add(new TkmRed
                    {
                        EvidencijaId=Convert.ToInt64(r[0]),TkmBroj=r.IsDBNull(1)?null:Convert.ToInt32(r[1]),
                        Datum=Convert.ToDateTime(r[2]),SifObj=Convert.ToInt32(r[3]),TipDok=Convert.ToInt32(r[4]),BrDok=Convert.ToInt32(r[5]),
                        Ulaz=Convert.ToDouble(r[6]),Izlaz=Convert.ToDouble(r[7]),RabatKm=Convert.ToDouble(r[8]),
                        Opis=Convert.ToString(r[9])??"",Komitent=Convert.ToString(r[10])??"",Status=Convert.ToString(r[11])??"",
                        DatumKnjizenja=Convert.ToDateTime(r[12]),Korisnik=Convert.ToString(r[13])??"",StornoRazlog=Convert.ToString(r[14])??"",
                        SourceKey=Convert.ToString(r[15])??""
                    });
                }
            }
            // The key combines the row's year with SourceKey, because the counter and the unique
            // source index are both per year.
            static string Kljuc(TkmRed x)=>$"{x.Datum.Year}|{x.SourceKey}";
            // ToDictionary throws if two candidates share the same year and source key. Candidate
            // keys from dajTK must therefore be unique within a year.
            var byKey=kandidati.ToDictionary(Kljuc,StringComparer.OrdinalIgnoreCase);
            foreach(var t in trajni)
            {
                if(!byKey.TryGetValue(Kljuc(t),out var izvor)) t.KontrolaIzvora="IZVOR NESTAO";
                else
                {
                    // An evidence row is marked changed when Ulaz, Izlaz or RabatKm differs from
                    // the current source by more than 0.005. For example, 100.00 against 100.004
                    // stays OK, while 100.00 against 100.01 is flagged.
                    bool izmijenjen=Math.Abs(t.Ulaz-izvor.Ulaz)>0.005 || Math.Abs(t.Izlaz-izvor.Izlaz)>0.005 || Math.Abs(t.RabatKm-izvor.RabatKm)>0.005;
                    t.KontrolaIzvora=izmijenjen?"IZVOR PROMIJENJEN":"OK";
                }
            }
            // Candidates whose key already has an evidence row are dropped, so each source appears
            // only once in the result.
            var used=trajni.Select(Kljuc).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // With samoNeknjizeni, the result keeps evidence rows that have no number and are not
            // reversed, plus candidates that have no evidence row at all.
            var svi=(samoNeknjizeni ? trajni.Where(x=>!x.ImaTkmBroj && !x.JeStorno).Concat(kandidati.Where(x=>!used.Contains(Kljuc(x))))
                : trajni.Concat(kandidati.Where(x=>!used.Contains(Kljuc(x))))).ToList();
            // The balance is accumulated by day, then by number (unnumbered last), then by type
            // rank and timestamp. The final list is returned in a different order, so Saldo
            // follows this calculation order rather than the displayed row order.
            double saldo=0;
            foreach(var x in svi.OrderBy(x=>x.Datum.Date).ThenBy(x=>x.TkmBroj??int.MaxValue).ThenBy(x=>x.JePazar?3:(x.TipDok==30||x.TipDok==31)?2:1).ThenBy(x=>x.Datum))
            { saldo += x.Ulaz-x.Izlaz; x.Saldo=saldo; }
            // Returned order puts numbered rows first, in number order, then unnumbered rows by
            // date, type rank and time.
            return svi.OrderBy(x=>x.TkmBroj.HasValue?0:1).ThenBy(x=>x.TkmBroj).ThenBy(x=>x.Datum.Date).ThenBy(x=>x.JePazar?3:(x.TipDok==30||x.TipDok==31)?2:1).ThenBy(x=>x.Datum).ToList();
        }

        /// <summary>
        /// Assigns a TKM number to one ledger row. There are three paths: an evidence row that
        /// already has a number returns it; an evidence row without a number gets one through an
        /// UPDATE; and a new source is re-read from dajTK and inserted with a new number. Each path
        /// runs inside one serializable transaction under a per-object, per-year applock.
        /// </summary>
        public async Task<int> KnjiziTkmAsync(TkmRed red,string korisnik)
        {
            if(red.JeStorno) throw new InvalidOperationException("Storniranom TKM redu se ne dodjeljuje broj.");
            // This is a quick return based only on the in-memory row. The database is not
            // consulted on this path.
            if(red.ImaTkmBroj) return red.TkmBroj!.Value;
            if(red.SifObj<=0 || string.IsNullOrWhiteSpace(red.SourceKey)) throw new InvalidOperationException("Neispravan izvor TKM reda.");
            await UserAccess.DemandAsync(_cs, "M", red.SifObj, RightAction.Edit);
            // Same counter logic as in KnjiziTkvAsync, run against the TKM tables and fixed to
            // object type M.
            const string brojacSql=@"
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
END";
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            // Every branch below either commits and returns, or throws into the catch at the end,
            // which rolls back.
            await using var tran=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            try
            {
                // The lock resource uses red.Datum.Year, so two bookings for the same object and
                // year queue up behind each other for up to 15 seconds.
                await using(var cmd=new SqlCommand("DECLARE @x int; EXEC @x=sp_getapplock @Resource=@r,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; IF @x<0 THROW 51000,'Ne mogu zaključati TKM brojač.',1;",cn,(SqlTransaction)tran))
                {cmd.Parameters.AddWithValue("@r",$"FinansTKM|M|{red.SifObj}|{red.Datum.Year}");await cmd.ExecuteNonQueryAsync();}

                // ExecuteScalar returns null when no evidence row exists for the key, DBNull when
                // a row exists without a number, or the number itself.
                await using(var cmd=new SqlCommand("SELECT TKM_BROJ FROM dbo.FinansTKMEvidencija WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g AND SOURCE_KEY=@sk",cn,(SqlTransaction)tran))
                {cmd.Parameters.AddWithValue("@so",red.SifObj);cmd.Parameters.AddWithValue("@g",red.Datum.Year);cmd.Parameters.AddWithValue("@sk",red.SourceKey);
                 // When a number already exists, the commit only ends the transaction and releases
                 // the locks; nothing was written on this path.
                 var exB=await cmd.ExecuteScalarAsync(); if(exB!=null && exB!=DBNull.Value){await tran.CommitAsync();return Convert.ToInt32(exB);}
                 // An evidence row exists without a number, so it is numbered in place rather than
                 // inserted again, which would break UX_FinansTKME_Source.
                 if(exB==DBNull.Value)
                 {
                     await using(var stCmd=new SqlCommand("SELECT STATUS FROM dbo.FinansTKMEvidencija WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g AND SOURCE_KEY=@sk",cn,(SqlTransaction)tran))
                     {stCmd.Parameters.AddWithValue("@so",red.SifObj);stCmd.Parameters.AddWithValue("@g",red.Datum.Year);stCmd.Parameters.AddWithValue("@sk",red.SourceKey);
                      // A reversed row never gets a number. Throwing here sends control to the
                      // catch, which rolls back before any counter change.
                      if(string.Equals(Convert.ToString(await stCmd.ExecuteScalarAsync()),"STORNO",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Red je storniran.");}

                     int rezervisan;
                     // The counter year here is red.Datum.Year, because the existing row's GODINA
                     // is matched on that same year.
                     await using(var brCmd=new SqlCommand(brojacSql,cn,(SqlTransaction)tran))
                     {brCmd.Parameters.AddWithValue("@so",red.SifObj);brCmd.Parameters.AddWithValue("@g",red.Datum.Year);rezervisan=Convert.ToInt32(await brCmd.ExecuteScalarAsync());}

                     // TKM_BROJ IS NULL and STATUS<>'STORNO' make the update apply only if the row
                     // is still unnumbered and active. The trigger permits changing a NULL number.
                     await using(var upCmd=new SqlCommand("UPDATE dbo.FinansTKMEvidencija SET TKM_BROJ=@b,STATUS='KNJIZENO' WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g AND SOURCE_KEY=@sk AND TKM_BROJ IS NULL AND STATUS<>'STORNO'",cn,(SqlTransaction)tran))
                     {
                         upCmd.Parameters.AddWithValue("@b",rezervisan);upCmd.Parameters.AddWithValue("@so",red.SifObj);upCmd.Parameters.AddWithValue("@g",red.Datum.Year);upCmd.Parameters.AddWithValue("@sk",red.SourceKey);
                         // Any row count other than 1 throws, and the rollback also undoes the
                         // counter increment made just above.
                         if(await upCmd.ExecuteNonQueryAsync()!=1) throw new InvalidOperationException("TKM red je promijenjen. Osvježi pregled.");
                         await tran.CommitAsync(); return rezervisan;
                     }
                 }}

                // Snimak se pronađe TAČNIM izvorom. Ne pretpostavlja se koja tabela VP/MP je izvor.
                decimal ul=0,iz=0,rab=0; string opis="",kom=""; int stvarniTip=red.TipDok,stvarniBroj=red.BrDok; DateTime datum=red.Datum.Date; bool postoji=false;
                // The source is re-read inside the transaction, so the stored amounts reflect the
                // data at booking time rather than the possibly stale row passed in.
                await using(var cmd=new SqlCommand("dajTK",cn,(SqlTransaction)tran){CommandType=System.Data.CommandType.StoredProcedure,CommandTimeout=60})
                {cmd.Parameters.AddWithValue("@tipObj","M");cmd.Parameters.AddWithValue("@sifObj",red.SifObj);await using var r=await cmd.ExecuteReaderAsync();
                 while(await r.ReadAsync())
                 {
                     var d=Convert.ToDateTime(r["DATUM"]); int td=Convert.ToInt32(r["TIPDOK"]),bd=Convert.ToInt32(r["BRDOK"]);
                     // For a pazar row, every 101/103 row with number 0 on that day is added
                     // together, matching the grouping in DajTkmAsync.
                     if(red.JePazar)
                     {
                         // Description, customer text, type 101 and number 0 are fixed values, so
                         // they are the same for every matching part.
                         if(d.Date==red.Datum.Date && bd==0 && (td==101||td==103))
                         {
                             postoji=true;ul+=Convert.ToDecimal(r["ULAZ"]);iz+=Convert.ToDecimal(r["IZLAZ"]);rab+=Convert.ToDecimal(r["rabatkm"]);
                             stvarniTip=101;stvarniBroj=0;datum=red.Datum.Date;opis=$"M{red.SifObj}/101-PAZAR {datum:dd.MM.yyyy}";kom="Fizička lica - dnevni pazar";
                         }
                     }
                     else if(td==red.TipDok && bd==red.BrDok && d.Year==red.Datum.Year)
                     {
                         // An ordinary document matches on type, number and year, and the first
                         // match ends the loop. Its date from the source replaces the date passed
                         // in.
                         postoji=true;ul=Convert.ToDecimal(r["ULAZ"]);iz=Convert.ToDecimal(r["IZLAZ"]);rab=Convert.ToDecimal(r["rabatkm"]);
                         opis=Convert.ToString(r["OpisD"])??"";kom=Convert.ToString(r["NAZ1"])??"";datum=d.Date;break;
                     }
                 }}
                // Throwing before the counter is touched means a vanished source does not use up a
                // number.
                if(!postoji) throw new InvalidOperationException("Izvorni TKM red više ne postoji. Osvježi pregled prije knjiženja.");

                int broj;
                // The counter year comes from the source date, which for an ordinary document is
                // the date just read from dajTK.
                await using(var cmd=new SqlCommand(brojacSql,cn,(SqlTransaction)tran))
                {cmd.Parameters.AddWithValue("@so",red.SifObj);cmd.Parameters.AddWithValue("@g",datum.Year);broj=Convert.ToInt32(await cmd.ExecuteScalarAsync());}

                // The insert also stores the source key, description and customer text, so later
                // reads of this row no longer depend on dajTK.
                await using(var cmd=new SqlCommand(@"
INSERT dbo.FinansTKMEvidencija(TIPOBJ,SIFOBJ,GODINA,TKM_BROJ,SOURCE_KEY,TIPDOK,BRDOK,DATUM,ULAZ,IZLAZ,RABATKM,OPIS,KOMITENT,STATUS,KORISNIK)
VALUES('M',@so,@g,@b,@sk,@td,@bd,@d,@u,@i,@r,@o,@k,'KNJIZENO',@kor)",cn,(SqlTransaction)tran))
                {
                    cmd.Parameters.AddWithValue("@so",red.SifObj);cmd.Parameters.AddWithValue("@g",datum.Year);cmd.Parameters.AddWithValue("@b",broj);cmd.Parameters.AddWithValue("@sk",red.SourceKey);
                    cmd.Parameters.AddWithValue("@td",stvarniTip);cmd.Parameters.AddWithValue("@bd",stvarniBroj);cmd.Parameters.AddWithValue("@d",datum);
                    cmd.Parameters.AddWithValue("@u",ul);cmd.Parameters.AddWithValue("@i",iz);cmd.Parameters.AddWithValue("@r",rab);
                    cmd.Parameters.AddWithValue("@o",opis);cmd.Parameters.AddWithValue("@k",kom);cmd.Parameters.AddWithValue("@kor",korisnik??"");
                    await cmd.ExecuteNonQueryAsync();
                }
                await tran.CommitAsync(); return broj;
            }
            catch{try{await tran.RollbackAsync();}catch{}throw;}
        }

        /// <summary>
        /// Books every unnumbered, non-reversed row in the full ledger for the period and returns
        /// how many were booked.
        /// </summary>
        [Obsolete("Koristi KnjiziTkmAsync; svaki red dobija trajni TKM broj.")]
        public async Task<int> KnjiziSveTkmBezBrojaAsync(int sifObj,DateTime datumOd,DateTime datumDo,string korisnik)
        {
            await UserAccess.DemandAsync(_cs, "M", sifObj, talriNix.Shared.Security.RightAction.Edit);
            var svi=await DajTkmAsync(sifObj,datumOd,datumDo,false);int count=0;
            // Each row is booked by its own KnjiziTkmAsync call, so each commits separately. An
            // exception stops the loop with the earlier rows already booked. Rows with an evidence
            // row that are reversed are skipped by the JeStorno filter.
            foreach(var r in svi.Where(x=>!x.ImaTkmBroj && !x.JeStorno).OrderBy(x=>x.Datum).ThenBy(x=>x.SourceKey)){await KnjiziTkmAsync(r,korisnik);count++;}
            return count;
        }

        /// <summary>
        /// Reverses one TKM evidence row after checking edit rights on the object the row belongs
        /// to. A null reason or user is stored as an empty string.
        /// </summary>
        public async Task StornirajTkmAsync(long id,string razlog,string korisnik)
        {
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            await using(var objCmd=new SqlCommand("SELECT SIFOBJ FROM dbo.FinansTKMEvidencija WHERE ID=@id",cn))
            {
                objCmd.Parameters.AddWithValue("@id",id);
                var so=await objCmd.ExecuteScalarAsync();
                if(so==null || so==DBNull.Value) throw new InvalidOperationException("TKM red nije pronađen ili je već storniran.");
                await UserAccess.DemandAsync(_cs, "M", Convert.ToInt32(so), RightAction.Edit);
            }
            // The STATUS<>'STORNO' condition makes a repeated call update no row. That zero count
            // is turned into an exception, so the first reversal's data stays unchanged.
            await using var cmd=new SqlCommand("UPDATE dbo.FinansTKMEvidencija SET STATUS='STORNO',STORNO_DATUM=SYSDATETIME(),STORNO_KORISNIK=@k,STORNO_RAZLOG=@r WHERE ID=@id AND STATUS<>'STORNO'",cn);
            cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@k",korisnik??"");cmd.Parameters.AddWithValue("@r",razlog??"");
            if(await cmd.ExecuteNonQueryAsync()==0) throw new InvalidOperationException("TKM red nije pronađen ili je već storniran.");
        }

    }
}
