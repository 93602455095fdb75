/*
 * Creates, extends and seeds the module's own tables in the selected company database, at most
 * once per server and database pair in each process. EnsureForCurrentCompanyAsync checks an
 * in-memory set, then waits on a single-slot semaphore and checks again. It then runs a fixed
 * sequence of scripts inside one transaction. Each script guards itself with OBJECT_ID, COL_LENGTH
 * or NOT EXISTS, so rerunning on a prepared database changes nothing. The key is marked ready only
 * after commit; after a rollback it stays absent, and the next call tries again.
 */
using System.Collections.Concurrent;
using talriNix.Data;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

/// <summary>
/// Osigurava šemu talriNix modula u odabranoj bazi, jedan put po bazi i serveru.
/// </summary>
public static class TalriNixExtensionSchemaService
{
    /// <summary>
    /// Keys have the form "server|database" and are compared case-insensitively; only the presence
    /// of a key matters.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Ready = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single slot means only one schema run proceeds at a time in this process, even for
    /// different databases.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task EnsureForCurrentCompanyAsync()
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        var database = AppSession.Firma.Baza;
        var cacheKey = AppSession.Config.Server + "|" + database;
        // Fast path: a key already marked ready skips the semaphore entirely.
        if (Ready.ContainsKey(cacheKey)) return;
        await Gate.WaitAsync();
        try
        {
            // Callers that waited while another caller prepared the same key return here without
            // rerunning the scripts.
            if (Ready.ContainsKey(cacheKey)) return;
            await using var cn = DbConnectionFactory.Create(AppSession.Config, database);
            await cn.OpenAsync();
            // Every script below runs in this transaction, so a failure in any of them undoes the
            // changes made by the earlier ones.
            await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // Created only when absent; the composite primary key allows one row per object
                // type, object, document type, document number and item.
                await ExecuteAsync(cn, tx, """
IF OBJECT_ID('dbo.FinansLagerPrijeDokumenta','U') IS NULL
CREATE TABLE dbo.FinansLagerPrijeDokumenta(
 ID bigint IDENTITY(1,1) NOT NULL,
 TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL,SIFROB int NOT NULL,
 POSTOJAO bit NOT NULL,KOLICINA float NOT NULL,FC float NOT NULL,NC float NOT NULL,CIJENA float NOT NULL,
 CONSTRAINT PK_FinansLagerPrijeDokumenta PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SIFROB));
""");
                // AKTIVAN defaults to 1. The unique index on SIFRA is what makes duplicate codes
                // from SaveExpenseAsync fail.
                await ExecuteAsync(cn, tx, """
IF OBJECT_ID('dbo.talriNix_Troskovi','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_Troskovi
    (
        ID      int IDENTITY(1,1) NOT NULL CONSTRAINT PK_talriNix_Troskovi PRIMARY KEY,
        SIFRA   nvarchar(20) NOT NULL,
        NAZIV   nvarchar(100) NOT NULL,
        KONTO   char(9) NULL,
        AKTIVAN bit NOT NULL CONSTRAINT DF_talriNix_Troskovi_AKTIVAN DEFAULT(1)
    );
    CREATE UNIQUE INDEX UX_talriNix_Troskovi_SIFRA ON dbo.talriNix_Troskovi(SIFRA);
END;
""");
                // Seeds eleven default expense codes, each only when its SIFRA is absent. A
                // renamed seed row keeps its new name. A deleted seed row is inserted again the
                // next time these scripts run for that database in a new process.
                await ExecuteAsync(cn, tx, """
IF OBJECT_ID('dbo.talriNix_Troskovi','U') IS NOT NULL
BEGIN
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'STRUJA') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'STRUJA',N'Električna energija',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'VODA') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'VODA',N'Voda i kanalizacija',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'TELEFON_INTERNET') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'TELEFON_INTERNET',N'Telefon i internet',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'GORIVO') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'GORIVO',N'Gorivo',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'ZAKUPNINA') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'ZAKUPNINA',N'Zakupnina',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'KOMUNALIJE') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'KOMUNALIJE',N'Komunalne usluge',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'KNJIGOVODSTVO') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'KNJIGOVODSTVO',N'Knjigovodstvene usluge',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'OSIGURANJE') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'OSIGURANJE',N'Osiguranje',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'ODRZAVANJE') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'ODRZAVANJE',N'Održavanje',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'USLUGE') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'USLUGE',N'Ostale usluge',NULL,1);
 IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_Troskovi WHERE SIFRA=N'OSTALO') INSERT dbo.talriNix_Troskovi(SIFRA,NAZIV,KONTO,AKTIVAN) VALUES(N'OSTALO',N'Ostali troškovi',NULL,1);
END;
""");
                // Only the table's existence is checked, so an existing table with different
                // columns is left as it is.
                await ExecuteAsync(cn, tx, """
IF OBJECT_ID('dbo.talriNix_MjesecneFakture','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_MjesecneFakture
    (
        ID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_talriNix_MjesecneFakture PRIMARY KEY,
        TIPKOM char(1) NOT NULL CONSTRAINT DF_talriNix_MF_TIPKOM DEFAULT('K'),
        SIFKOM int NOT NULL,
        OPIS nvarchar(200) NOT NULL,
        KONTO varchar(20) NULL,
        IZNOSSAPDV decimal(19,2) NOT NULL,
        PDV tinyint NOT NULL CONSTRAINT DF_talriNix_MF_PDV DEFAULT(1),
        AKTIVNA tinyint NOT NULL CONSTRAINT DF_talriNix_MF_AKT DEFAULT(1),
        DANFAKTURISANJA tinyint NOT NULL CONSTRAINT DF_talriNix_MF_DAN DEFAULT(1),
        ROKPLACANJA smallint NOT NULL CONSTRAINT DF_talriNix_MF_ROK DEFAULT(8),
        PLACANJE int NOT NULL CONSTRAINT DF_talriNix_MF_PL DEFAULT(0),
        DATUMOD date NULL,
        DATUMDO date NULL,
        NAPOMENA nvarchar(500) NULL
    );
END;
""");
                // The two tables are guarded separately, so either one can be created without the
                // other.
                await ExecuteAsync(cn, tx, """
IF OBJECT_ID('dbo.talriNix_MaterijalProdajnaCijena','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_MaterijalProdajnaCijena
    (
        TIP char(1) NOT NULL,
        MATID int NOT NULL,
        CijenaSaPDV decimal(19,4) NOT NULL CONSTRAINT DF_talriNix_MatProdCij DEFAULT(0),
        DatumIzmjene datetime NOT NULL CONSTRAINT DF_talriNix_MatProdDat DEFAULT(GETDATE()),
        CONSTRAINT PK_talriNix_MaterijalProdajnaCijena PRIMARY KEY(TIP,MATID)
    );
END;

IF OBJECT_ID('dbo.talriNix_MaterijalDokMeta','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_MaterijalDokMeta
    (
        TIPMAG char(1) NOT NULL, MAGID int NOT NULL, TIPDOK tinyint NOT NULL, BRDOK int NOT NULL,
        IznosKorekcije decimal(19,2) NULL,
        CONSTRAINT PK_talriNix_MaterijalDokMeta PRIMARY KEY(TIPMAG,MAGID,TIPDOK,BRDOK)
    );
END;
""");
                // A separate step after the CREATE, so tables created before this column existed
                // also receive it. It must stay after the script that creates the table, because
                // COL_LENGTH returns NULL on a missing table and the ALTER would then fail.
                await ExecuteAsync(cn, tx, """

IF COL_LENGTH('dbo.talriNix_MjesecneFakture','VRSTAPRIHODA') IS NULL
    ALTER TABLE dbo.talriNix_MjesecneFakture ADD VRSTAPRIHODA char(1) NULL;
""");
                // The primary key allows one row per TIPBLAG, BLAGID, TIPDOK and BRDOK.
                await ExecuteAsync(cn, tx, """
IF OBJECT_ID('dbo.talriNix_FinDokMeta','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_FinDokMeta
    (
        TIPBLAG char(1) NOT NULL,
        BLAGID int NOT NULL,
        TIPDOK int NOT NULL,
        BRDOK int NOT NULL,
        TIPFAK char(1) NULL,
        CONSTRAINT PK_talriNix_FinDokMeta PRIMARY KEY(TIPBLAG,BLAGID,TIPDOK,BRDOK)
    );
END;
""");
                // The key (MJESECNAID, GODINA, MJESEC) allows at most one row per monthly
                // definition per month; a second row for the same month violates the key.
                await ExecuteAsync(cn, tx, """
IF OBJECT_ID('dbo.talriNix_MjesecneFaktureGenerisano','U') IS NULL
BEGIN
    CREATE TABLE dbo.talriNix_MjesecneFaktureGenerisano
    (
        MJESECNAID int NOT NULL,
        GODINA smallint NOT NULL,
        MJESEC tinyint NOT NULL,
        BRDOK int NOT NULL,
        BRNAL int NULL,
        GENERISANO datetime NOT NULL CONSTRAINT DF_talriNix_MFG_DAT DEFAULT(GETDATE()),
        KORISNIK nvarchar(60) NULL,
        CONSTRAINT PK_talriNix_MjesecneFaktureGenerisano PRIMARY KEY(MJESECNAID,GODINA,MJESEC)
    );
END;
""");
                // Runs only when the table already exists, since this service never creates it.
                // Each of the four rows is inserted when its TIP, TIPOBJ and TIPULAZ combination
                // is missing.
                await ExecuteAsync(cn, tx, """
IF OBJECT_ID('dbo.KufKifTipUlaznogDokumenta','U') IS NOT NULL
BEGIN
    IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='S' AND TIPULAZ=101)
        INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('I','S','G',101,'Gotovinska prodaja materijala');
    IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='S' AND TIPULAZ=10101)
        INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('I','S','R',10101,'Prodaja materijala pravnim/fizičkim licima');

    -- GP skladišta: ista izlazna KIF logika, ali pod stvarnim TIPOBJ='G' / SIFOBJ skladišta.
    IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='G' AND TIPULAZ=101)
        INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('I','G','G',101,'Gotovinska prodaja gotovih proizvoda');
    IF NOT EXISTS(SELECT 1 FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='G' AND TIPULAZ=10101)
        INSERT dbo.KufKifTipUlaznogDokumenta(TIP,TIPOBJ,TIPKUFKIF,TIPULAZ,OPIS) VALUES('I','G','R',10101,'Prodaja gotovih proizvoda pravnim/fizičkim licima');
END;
""");
                // The key is added only after a successful commit, so a failed commit leaves the
                // database eligible for another attempt.
                await tx.CommitAsync();
                Ready.TryAdd(cacheKey, 1);
            }
            catch
            {
                // Rolls back and rethrows; the key is not added, so the next call runs the full
                // sequence again.
                await tx.RollbackAsync();
                throw;
            }
        }
        finally
        {
            // Released in every path, including the early return after the second check, so later
            // callers are not blocked.
            Gate.Release();
        }
    }

    /// <summary>
    /// Each script gets a 60-second timeout and runs on the caller's connection and transaction.
    /// </summary>
    private static async Task ExecuteAsync(SqlConnection cn, SqlTransaction tx, string sql)
    {
        await using var cmd = new SqlCommand(sql, cn, tx) { CommandTimeout = 60 };
        await cmd.ExecuteNonQueryAsync();
    }
}
