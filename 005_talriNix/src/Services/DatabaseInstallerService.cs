/*
 * Creates and fills SQL Server databases: one settings database that lists companies and users,
 * and one database per company and business year. CreateSettingsAsync creates the settings
 * database through a "master" connection. It runs seed scripts only when this call created the
 * database, adds any missing tables, and inserts the admin user. CreateCompanyAsync creates a year
 * database, runs its scripts and guarded DDL and seed batches, copies users into it from the
 * settings database, and registers it in dbo.Firme. CreateNextYearAsync fixes a stable FirmaIDf
 * for the company and builds the next year's database through CreateCompanyAsync. It then copies
 * master tables with constraints switched off and writes opening-balance documents inside
 * transactions. Shared static helpers check tables and columns and bulk-copy the columns two
 * databases have in common.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Data;

namespace talriNix.Services
{
    public sealed class DatabaseInstallerService
    {
        /// <summary>
        /// Resolved again on every access under the application base directory; each script is
        /// looked up there by file name, and optional scripts that are missing are skipped.
        /// </summary>
        static string Scripts => System.IO.Path.Combine(AppContext.BaseDirectory, "Database", "Scripts");
        /// <summary>
        /// The order matters: the existence probe runs before the guarded CREATE, seed scripts run
        /// only for a fresh database, and the guarded ensure batch runs every time. Calling this
        /// again on an existing settings database therefore adds only missing objects and a missing
        /// admin user.
        /// </summary>
        public async Task CreateSettingsAsync(DatabaseConfig cfg, string adminUser, string adminPassword, string ime, string prezime)
        {
            bool novaBaza;
            await using (var master = DbConnectionFactory.Create(cfg, "master"))
            {
                await master.OpenAsync();
                // Probed before the CREATE below; after it, DB_ID would never be NULL and novaBaza
                // would always be false.
                await using (var exists = new SqlCommand("SELECT CASE WHEN DB_ID(@n) IS NULL THEN 1 ELSE 0 END", master))
                {
                    exists.Parameters.AddWithValue("@n", cfg.SettingsDatabase);
                    novaBaza = Convert.ToInt32(await exists.ExecuteScalarAsync()) == 1;
                }
                // CREATE DATABASE cannot take its name as a parameter, so the name is
                // bracket-quoted with ']' doubled, e.g. a]b becomes [a]]b]. The @n parameter only
                // feeds the DB_ID guard.
                var safe = cfg.SettingsDatabase.Replace("]", "]]", StringComparison.Ordinal);
                await using var cmd = new SqlCommand("IF DB_ID(@n) IS NULL CREATE DATABASE [" + safe + "] COLLATE Croatian_CI_AS", master);
                cmd.Parameters.AddWithValue("@n", cfg.SettingsDatabase);
                await cmd.ExecuteNonQueryAsync();
            }
            await using (var cn = DbConnectionFactory.Create(cfg, cfg.SettingsDatabase))
            {
                await cn.OpenAsync();
                // Both scripts are optional and run only on a database this call created, settings
                // script first, then its content script.
                if (novaBaza)
                {
                    var path = System.IO.Path.Combine(Scripts, "SettingsScript.sql");
                    var settingsContent = System.IO.Path.Combine(Scripts, "SettingsSadrzaj.sql");
                    if (File.Exists(path))
                        await SqlScriptRunner.ExecuteFileAsync(cn, path, true);
                    if (File.Exists(settingsContent))
                        await SqlScriptRunner.ExecuteFileAsync(cn, settingsContent, true);
                }
                // Every statement is guarded by OBJECT_ID or COL_LENGTH, so reruns create only
                // what is absent. The two trailing ALTERs add FirmaIDf and PasswordV2 to tables
                // that already existed without them.
                var ensure = @"
IF OBJECT_ID('dbo.Firme') IS NULL CREATE TABLE dbo.Firme(
 BazaPrefix nvarchar(40) NOT NULL, BazaGodina int NOT NULL, Opis nvarchar(100) NULL,
 Firma1 nvarchar(100) NULL, Baza nvarchar(128) NOT NULL, Firma8 nvarchar(30) NULL, FirmaIDf int NULL,
 CONSTRAINT UQ_Firme UNIQUE(BazaPrefix,BazaGodina), CONSTRAINT UQ_Firme_Baza UNIQUE(Baza));
IF OBJECT_ID('dbo.Korisnici') IS NULL CREATE TABLE dbo.Korisnici(
 KorisnikID int NOT NULL PRIMARY KEY, UserName nvarchar(50) NOT NULL UNIQUE, Password nvarchar(255) NOT NULL, PasswordV2 nvarchar(255) NULL,
 Ime nvarchar(80) NULL, Prezime nvarchar(80) NULL, Admin tinyint NOT NULL DEFAULT 0,
 Hide tinyint NOT NULL DEFAULT 0, Changed tinyint NOT NULL DEFAULT 1);
IF OBJECT_ID('dbo.Verzija') IS NULL CREATE TABLE dbo.Verzija(Verzija nvarchar(30) NOT NULL);
IF OBJECT_ID('dbo.Napomene') IS NULL CREATE TABLE dbo.Napomene(
 TIPOBJ char(1) NOT NULL, TIPDOK int NOT NULL, SKRNAZ nvarchar(30) NOT NULL, NAPOMENA nvarchar(max) NOT NULL,
 CONSTRAINT PK_talriNix_Napomene PRIMARY KEY(TIPOBJ,TIPDOK,SKRNAZ));
IF COL_LENGTH('dbo.Firme','FirmaIDf') IS NULL ALTER TABLE dbo.Firme ADD FirmaIDf int NULL;
IF COL_LENGTH('dbo.Korisnici','PasswordV2') IS NULL ALTER TABLE dbo.Korisnici ADD PasswordV2 nvarchar(255) NULL;";
                await using (var cmd = new SqlCommand(ensure, cn))
                    await cmd.ExecuteNonQueryAsync();
                await TransferDocumentSettings.EnsureAsync(cfg);
                // Runs only when the user name is absent, so an existing admin keeps its password.
                // KorisnikID is computed as MAX+1 inside the same statement, which gives 1 on an
                // empty table (ISNULL to 0, plus 1). The hash goes to PasswordV2 while Password
                // receives an empty string. The user is created with Admin=1 and Changed=1.
                await using (var cmd = new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM dbo.Korisnici WHERE UserName=@u)
INSERT dbo.Korisnici(KorisnikID,UserName,Password,PasswordV2,Ime,Prezime,Admin,Hide,Changed)
VALUES((SELECT ISNULL(MAX(KorisnikID),0)+1 FROM dbo.Korisnici),@u,@old,@p,@i,@pr,1,0,1);", cn))
                {
                    cmd.Parameters.AddWithValue("@u", adminUser);
                    cmd.Parameters.AddWithValue("@old", "");
                    cmd.Parameters.AddWithValue("@p", PasswordHasher.Hash(adminPassword));
                    cmd.Parameters.AddWithValue("@i", ime);
                    cmd.Parameters.AddWithValue("@pr", prezime);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        /// <summary>
        /// Requires AppSession.User.Admin. The database name is the filtered prefix followed by the
        /// year, e.g. "Shop-1" and 2024 give "Shop12024". The database is created and filled first
        /// and is only inserted into dbo.Firme at the end, so a failure in between leaves a
        /// database that is not listed there. A firmaIDf of 0 or less asks for a newly allocated
        /// ID.
        /// </summary>
        public async Task<Firma> CreateCompanyAsync(DatabaseConfig cfg, string prefix,int godina,string opis,int firmaIDf=0)
        {
            if (!AppSession.User.Admin) throw new UnauthorizedAccessException("Samo administrator može kreirati novu firmu.");
            // Keeps only letters, digits and underscores, e.g. "ab c-2" becomes "abc2".
            // char.IsLetterOrDigit also accepts non-ASCII letters.
            prefix = new string(prefix.Where(c => char.IsLetterOrDigit(c) || c=='_').ToArray());
            if (string.IsNullOrWhiteSpace(prefix)) throw new InvalidOperationException("Prefix firme nije ispravan.");
            var dbName=$"{prefix}{godina}";
            await TransferDocumentSettings.EnsureAsync(cfg);
            await using(var master=DbConnectionFactory.Create(cfg,"master"))
            {
                await master.OpenAsync();
                var safe=dbName.Replace("]", "]]", StringComparison.Ordinal);
                await using(var cmd=new SqlCommand("IF DB_ID(@n) IS NULL CREATE DATABASE [" + safe + "] COLLATE Croatian_CI_AS",master))
                { cmd.Parameters.AddWithValue("@n",dbName); await cmd.ExecuteNonQueryAsync(); }
            }
            // Filled from the BazaScript run, with null turned into "". It is later stored in
            // Podesenja.VERZIJA and Firme.Firma8 and returned as Firma.Verzija.
            string version=""; 
            await using(var master=DbConnectionFactory.Create(cfg,dbName))
            {
                await master.OpenAsync();
                // BazaScript.sql is mandatory and its absence throws before anything runs on the
                // new database. The enumerator, chart-of-accounts and defaults scripts follow in
                // this order and are each skipped when their file is missing.
                var p1=Path.Combine(Scripts,"BazaScript.sql"); if(!File.Exists(p1)) throw new FileNotFoundException("Nedostaje BazaScript.sql",p1);
                version=await SqlScriptRunner.ExecuteFileAsync(master,p1,true,skipDocumentSettings:true) ?? "";
                var p2=Path.Combine(Scripts,"BazaEnumerators.sql"); if(File.Exists(p2)) await SqlScriptRunner.ExecuteFileAsync(master,p2,true);
                var p3=Path.Combine(Scripts,"KontniPlan_Analiticki_2021.sql");
                if(File.Exists(p3)) await SqlScriptRunner.ExecuteFileAsync(master,p3,true,skipDocumentSettings:true);
                var p4=Path.Combine(Scripts,"BazaDefaults_talriNix.sql");
                if(File.Exists(p4)) await SqlScriptRunner.ExecuteFileAsync(master,p4,true,skipDocumentSettings:true);

                // Creates ZavisniTroskovi if absent and adds KONTO_TROSKA. It seeds eight TIP=1
                // rows only when no TIP=1 row exists, then adds codes 100–103 only where neither
                // the code nor the same OPIS is already present. SIFTAR takes the lowest
                // Tarife.SIFTAR, or NULL when Tarife is empty. Example: if 100 exists and
                // 'Špedicija' is nowhere, only 102 is inserted.
                await using(var cmd=new SqlCommand(@"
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
AND NOT EXISTS(SELECT 1 FROM dbo.ZavisniTroskovi z WHERE z.TIP=1 AND z.OPIS=d.Opis);",master))
                    await cmd.ExecuteNonQueryAsync();

                // Runs after the ZavisniTroskovi batch, so its fixed-code inserts only fill codes
                // 1, 2, 7 and 8 if they are still missing.
                await EnsureOperationalDefaultsAsync(master);
                await ProductionPostingJournal.EnsureAsync(master);

                // Created only when absent. The key gives one row per object, document and item.
                await using(var cmd=new SqlCommand(@"IF OBJECT_ID('dbo.FinansLagerPrijeDokumenta','U') IS NULL
CREATE TABLE dbo.FinansLagerPrijeDokumenta(
 ID bigint IDENTITY(1,1) NOT NULL,
 TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL,SIFROB int NOT NULL,
 POSTOJAO bit NOT NULL,KOLICINA float NOT NULL,FC float NOT NULL,NC float NOT NULL,CIJENA float NOT NULL,
 CONSTRAINT PK_FinansLagerPrijeDokumenta PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SIFROB));",master))
                    await cmd.ExecuteNonQueryAsync();
                // Runs after the scripts so that the version they returned can be written into
                // Podesenja.
                await EnsurePodesenjaAsync(master,godina,opis,version);
                // Opens its own connection to the settings database, so this company connection
                // stays free for the inserts.
                await CopyUsersToCompanyAsync(cfg,master);
            }
            await using(var master=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase))
            {
                await master.OpenAsync();
                // Guarded again because this settings database may lack the column if it was not
                // prepared by CreateSettingsAsync.
                await using(var ensure=new SqlCommand("IF COL_LENGTH('dbo.Firme','FirmaIDf') IS NULL ALTER TABLE dbo.Firme ADD FirmaIDf int NULL",master))
                    await ensure.ExecuteNonQueryAsync();
                // Jedna izvršna firma ostaje pod istim ID-jem kroz sve poslovne godine.
                if (firmaIDf <= 0)
                {
                    // Allocates one past the largest existing ID, e.g. IDs 1, 2 and 5 give 6, and
                    // an empty table gives 1.
                    await using var ensure = new SqlCommand("SELECT ISNULL(MAX(FirmaIDf),0)+1 FROM dbo.Firme", master);
                    firmaIDf = Convert.ToInt32(await ensure.ExecuteScalarAsync());
                }
                // Opis and Firma1 both receive opis, and Firma8 receives the script version. Where
                // dbo.Firme carries the UQ_Firme constraints from CreateSettingsAsync, a duplicate
                // prefix and year, or a duplicate database name, makes this insert throw after the
                // database is already built.
                await using(var cmd=new SqlCommand(@"INSERT INTO dbo.Firme(BazaPrefix,BazaGodina,Opis,Firma1,Baza,Firma8,FirmaIDf)
VALUES(@p,@g,@o,@o,@b,@v,@fid)",master))
                {
                    cmd.Parameters.AddWithValue("@p",prefix); cmd.Parameters.AddWithValue("@g",godina);
                    cmd.Parameters.AddWithValue("@o",opis); cmd.Parameters.AddWithValue("@b",dbName);
                    cmd.Parameters.AddWithValue("@v",version); cmd.Parameters.AddWithValue("@fid",firmaIDf);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            // Mirrors the values just inserted into dbo.Firme, including any FirmaIDf allocated
            // above.
            return new Firma{FirmaIDf=firmaIDf,Baza=dbName,BazaPrefix=prefix,BazaGodina=godina,Opis=opis,Firma1=opis,Verzija=version};
        }
        private static async Task EnsureOperationalDefaultsAsync(SqlConnection cn)
        {
            var sql=@"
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
    WHERE k.TIP IN('K','M','V','S','G','B','P','R','T')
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
END;";
            await using var c=new SqlCommand(sql,cn);
            await c.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Does nothing when Podesenja is absent and inserts one row when the table is empty.
        /// Otherwise the UPDATE has no WHERE and rewrites every row, which is why
        /// CreateNextYearAsync trims the table to one year first.
        /// </summary>
        private static async Task EnsurePodesenjaAsync(SqlConnection cn,int godina,string opis,string version)
        {
            var sql="IF OBJECT_ID('dbo.Podesenja') IS NOT NULL BEGIN\r\nIF NOT EXISTS(SELECT 1 FROM dbo.Podesenja)\r\nINSERT dbo.Podesenja(Godina,Opis,FIRMA1,VERZIJA) VALUES(@g,@o,@o,@v)\r\nELSE UPDATE dbo.Podesenja SET Godina=@g,Opis=@o,FIRMA1=@o,VERZIJA=@v; END";
            await using var cmd=new SqlCommand(sql,cn);
            cmd.Parameters.AddWithValue("@g",godina); cmd.Parameters.AddWithValue("@o",opis); cmd.Parameters.AddWithValue("@v",version);
            await cmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Reads every settings user and inserts into the company only those whose KorisnikID is
        /// missing, so existing company rights are never overwritten. An admin gets every module
        /// flag and Aktivan set to 1, while other users get 0 everywhere. FiskalnaKasa is always 0
        /// and Hide is copied. The reader holds the settings connection while the inserts run on
        /// the company connection.
        /// </summary>
        private static async Task CopyUsersToCompanyAsync(DatabaseConfig cfg,SqlConnection company)
        {
            await using var settings=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase);
            await settings.OpenAsync();
            await using var get=new SqlCommand("SELECT KorisnikID,UserName,Admin,Hide FROM dbo.Korisnici",settings);
            await using var rd=await get.ExecuteReaderAsync();
            while(await rd.ReadAsync())
            {
                // Admin is a tinyint in the settings table; any non-zero value counts as admin.
                bool d=Convert.ToInt32(rd["Admin"])!=0;
                await using var ins=new SqlCommand(@"IF NOT EXISTS(SELECT 1 FROM dbo.Korisnici WHERE KorisnikID=@id)
INSERT dbo.Korisnici(KorisnikID,Materijalno,Veleprodaja,Maloprodaja,Inventar,Blagajna,GlavnaKnjiga,Ostalo1,Ostalo2,Ostalo3,Aktivan,Hide,FiskalnaKasa,KifKuf,UserName)
VALUES(@id,@r,@r,@r,@r,@r,@r,@r,@r,@r,@a,@h,0,@r,@u)",company);
                ins.Parameters.AddWithValue("@id",rd["KorisnikID"]); ins.Parameters.AddWithValue("@u",rd["UserName"]);
                ins.Parameters.AddWithValue("@h",rd["Hide"]); ins.Parameters.AddWithValue("@r",d?1:0); ins.Parameters.AddWithValue("@a",d?1:0);
                await ins.ExecuteNonQueryAsync();
            }
        }
        /// <summary>Ostava za postojeće pozive.</summary>
        public Task<Firma> CreateNextYearAsync(DatabaseConfig cfg,Firma source,bool copyMasters=true) => CreateNextYearAsync(cfg,source,new NewBusinessYearOptions{CopyMasters=copyMasters},null);

        /// <summary>
        /// Works on year source.BazaGodina+1, e.g. 2024 gives 2025 and database Shop2025. The
        /// stable FirmaIDf is fixed first, which also writes it back into source, so
        /// CreateCompanyAsync reuses it instead of allocating a new one. An already listed target
        /// year throws before any database is created. CreateCompanyAsync's admin check applies
        /// here as well. Each optional block below copies or derives data into the new database.
        /// </summary>
        public async Task<Firma> CreateNextYearAsync(DatabaseConfig cfg,Firma source,NewBusinessYearOptions options,IProgress<string>? progress=null)
        {
            int nextYear=source.BazaGodina+1;
            await EnsureSourceStableFirmaIdAsync(cfg,source);
            await EnsureTargetYearDoesNotExistAsync(cfg,source.BazaPrefix,nextYear);
            progress?.Report($"Kreiram bazu {source.BazaPrefix}{nextYear}...");
            var created=await CreateCompanyAsync(cfg,source.BazaPrefix,nextYear,source.Opis,source.FirmaIDf);
            // Both connections stay open together, because the copy helpers stream a reader on
            // 'from' straight into a bulk copy on 'to'.
            await using(var from=DbConnectionFactory.Create(cfg,source.Baza))
            await using(var to=DbConnectionFactory.Create(cfg,created.Baza))
            {
                await from.OpenAsync(); await to.OpenAsync();
                if(options.CopyMasters)
                {
                    progress?.Report("Prenosim šifarnike i postavke...");
                    // Each table is copied in this order, and CopyTableIfExistsAsync first deletes
                    // the target rows. Defaults seeded by CreateCompanyAsync in Korisnici,
                    // Komitenti, ZavisniTroskovi and Podesenja are therefore replaced by the
                    // source year's contents. Tables missing on either side are skipped.
                    var tables=new[]{"Korisnici","TipLokacija","Opstine","Komitenti","KomitentiVozila","KorisnikObjekti","Tarife","Lokacije","EsencijalnaTarifa","Asortimani","ZavisniTroskovi","Robe","MatAsortimani","Materijal","Podesenja","NacinUplate","Kase","KPOpis","KPSadrzaj","ObjektiLokacije","KomitentiMapa","RobeMapa"};
                    // nova baza mora prihvatiti sve izvorne šifre/FK redoslijed
                    await SetAllConstraintsAsync(to,false);
                    // The finally block re-enables constraints WITH CHECK even if a copy throws,
                    // so the target does not stay with constraints off.
                    try
                    {
                        foreach(var t in tables)
                        {
                            progress?.Report("Prenos: "+t);
                            await CopyTableIfExistsAsync(from,to,t);
                        }
                        // FK za PODESENJAAUTOMATSKOGKNJIZENJA ide prema novim šiframa konta.
                        if(options.ChangeChartOfAccounts)
                            await CopyChartOfAccountsWithNextYearMapAsync(from,to,progress);
                        else
                        {
                            // Without a chart change, accounts and their auto-posting settings are
                            // copied unchanged.
                            await CopyTableIfExistsAsync(from,to,"Konta");
                            await CopyTableIfExistsAsync(from,to,"PODESENJAAUTOMATSKOGKNJIZENJA");
                        }
                    }
                    finally { await SetAllConstraintsAsync(to,true); }
                    // Leaves only the source year's Podesenja rows, which EnsurePodesenjaAsync
                    // then rewrites. Example: rows for 2023 and 2024 with source 2024 drop the
                    // 2023 row, and the 2024 row becomes 2025 with the new version.
                    if(await TableExistsAsync(to,"Podesenja") && await ColumnExistsAsync(to,"Podesenja","Godina"))
                    {
                        await using var trim=new SqlCommand("DELETE FROM dbo.Podesenja WHERE Godina<>@g",to);
                        trim.Parameters.AddWithValue("@g",source.BazaGodina);
                        await trim.ExecuteNonQueryAsync();
                    }
                    await EnsurePodesenjaAsync(to,nextYear,source.Opis,created.Verzija);
                }
                if(options.OpeningStock)
                {
                    progress?.Report("Prenosim robno stanje i formiram početno stanje...");
                    // The closing quantities are copied first because InitializeStockOpeningAsync
                    // reads RobaKolicina from the target database.
                    await CopyTableIfExistsAsync(from,to,"RobaKolicina");
                    await InitializeStockOpeningAsync(to,nextYear);
                }
                if(options.OpeningMaterial)
                {
                    progress?.Report("Prenosim materijalno stanje i formiram početno stanje...");
                    await CopyTableIfExistsAsync(from,to,"MaterijalKolicina");
                    await InitializeMaterialOpeningAsync(to,nextYear);
                }
                if(options.OpeningFinance)
                {
                    progress?.Report("Formiram finansijsko početno stanje...");
                    // Reads balances from the source ledger and writes them into the target,
                    // mapping accounts when a chart change was requested.
                    await InitializeFinancialOpeningAsync(from,to,nextYear,options.ChangeChartOfAccounts);
                }
                progress?.Report("Usklađujem korisnike i prava...");
                // Runs again after Korisnici was copied from the source company, adding only
                // settings users that the source company lacked.
                await CopyUsersToCompanyAsync(cfg,to);
                progress?.Report("Nova poslovna godina je formirana.");
                return created;
            }
        }
        /// <summary>
        /// If source has no ID, it takes the positive ID of the latest year with the same prefix,
        /// or MAX+1 when none exists. It then back-fills every row of that prefix that has NULL or
        /// 0. Example: rows 2022 with NULL and 2023 with 4 give source ID 4, and the 2022 row is
        /// updated to 4.
        /// </summary>
        private static async Task EnsureSourceStableFirmaIdAsync(DatabaseConfig cfg,Firma source)
        {
            await using var master=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase); await master.OpenAsync();
            await using(var ensure=new SqlCommand("IF COL_LENGTH('dbo.Firme','FirmaIDf') IS NULL ALTER TABLE dbo.Firme ADD FirmaIDf int NULL",master)) await ensure.ExecuteNonQueryAsync();
            if(source.FirmaIDf<=0)
            {
                await using(var get=new SqlCommand("SELECT TOP 1 FirmaIDf FROM dbo.Firme WHERE BazaPrefix=@p AND FirmaIDf IS NOT NULL AND FirmaIDf>0 ORDER BY BazaGodina DESC",master))
                {
                    get.Parameters.AddWithValue("@p",source.BazaPrefix);
                    var g=await get.ExecuteScalarAsync();
                    if(g!=null && g!=DBNull.Value) source.FirmaIDf=Convert.ToInt32(g);
                    else await using(var ensure=new SqlCommand("SELECT ISNULL(MAX(FirmaIDf),0)+1 FROM dbo.Firme",master))
                        source.FirmaIDf=Convert.ToInt32(await ensure.ExecuteScalarAsync());
                }
            }
            await using var cmd=new SqlCommand("UPDATE dbo.Firme SET FirmaIDf=@id WHERE BazaPrefix=@p AND (FirmaIDf IS NULL OR FirmaIDf=0)",master);
            cmd.Parameters.AddWithValue("@id",source.FirmaIDf); cmd.Parameters.AddWithValue("@p",source.BazaPrefix);
            await cmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Only dbo.Firme is checked, not whether a database with the target name already exists on
        /// the server.
        /// </summary>
        private static async Task EnsureTargetYearDoesNotExistAsync(DatabaseConfig cfg,string prefix,int year)
        {
            await using var cn=DbConnectionFactory.Create(cfg,cfg.SettingsDatabase); await cn.OpenAsync();
            await using var cmd=new SqlCommand("SELECT COUNT(*) FROM dbo.Firme WHERE BazaPrefix=@p AND BazaGodina=@g",cn);
            cmd.Parameters.AddWithValue("@p",prefix); cmd.Parameters.AddWithValue("@g",year);
            if(Convert.ToInt32(await cmd.ExecuteScalarAsync())>0) throw new InvalidOperationException($"Poslovna godina {year} za ovaj prefix već postoji u listi firmi.");
        }
        /// <summary>
        /// Without a kontoZaNarGod column on the source, both tables are copied unchanged.
        /// Otherwise Konta is copied and each konto is replaced by its non-blank kontoZaNarGod.
        /// Auto-posting rows are then re-pointed by joining their old konto to the source Konta,
        /// e.g. 2110 mapped to 2120 turns both the account and the settings rows referring to 2110
        /// into 2120.
        /// </summary>
        private static async Task CopyChartOfAccountsWithNextYearMapAsync(SqlConnection from,SqlConnection to,IProgress<string>? progress)
        {
            // When either database lacks Konta, this returns before copying
            // PODESENJAAUTOMATSKOGKNJIZENJA as well.
            if(!await TableExistsAsync(from,"Konta") || !await TableExistsAsync(to,"Konta")) return;
            if(!await ColumnExistsAsync(from,"Konta","kontoZaNarGod"))
            {
                progress?.Report("Konta nema polje kontoZaNarGod — kopiram kontni plan bez promjene.");
                await CopyTableIfExistsAsync(from,to,"Konta");
                await CopyTableIfExistsAsync(from,to,"PODESENJAAUTOMATSKOGKNJIZENJA");
                return;
            }
            await CopyTableIfExistsAsync(from,to,"Konta");
            // Rows whose kontoZaNarGod is NULL or blank keep their original code.
            await using(var cmd=new SqlCommand(@"UPDATE dbo.Konta SET konto = NULLIF(LTRIM(RTRIM(kontoZaNarGod)),'')
WHERE NULLIF(LTRIM(RTRIM(kontoZaNarGod)),'') IS NOT NULL",to)) await cmd.ExecuteNonQueryAsync();
            await CopyTableIfExistsAsync(from,to,"PODESENJAAUTOMATSKOGKNJIZENJA");
            if(await TableExistsAsync(to,"PODESENJAAUTOMATSKOGKNJIZENJA"))
            {
                var fromDb=from.Database;
                // The target connection reaches the source Konta by a three-part name, so both
                // databases have to be on the same SQL Server instance.
                var sql=@"UPDATE p SET p.konto = k.kontoZaNarGod
FROM dbo.PODESENJAAUTOMATSKOGKNJIZENJA p
JOIN "+ QuoteDb(fromDb) +@".dbo.Konta k ON k.konto = p.konto
WHERE NULLIF(LTRIM(RTRIM(k.kontoZaNarGod)),'') IS NOT NULL";
                await using var cmd=new SqlCommand(sql,to); await cmd.ExecuteNonQueryAsync();
            }
        }
        /// <summary>
        /// Needs all three tables in the target. Inside one transaction it removes any earlier
        /// opening document (TIPDOK 0, BRDOK 1) so that a rerun replaces it. It then writes one
        /// header per TIPOBJ/SIFOBJ, dated 1 January at 08:00, and card lines numbered by SIFROB.
        /// Example: items 5, 9 and 12 in one object get RBR 1, 2 and 3.
        /// </summary>
        private static async Task InitializeStockOpeningAsync(SqlConnection to,int year)
        {
            if(!await TableExistsAsync(to,"RobaKolicina") || !await TableExistsAsync(to,"RobaDokument") || !await TableExistsAsync(to,"RobaKartica")) return;
            var d=new DateTime(year,1,1,8,0,0);
            await using var tx=(SqlTransaction)await to.BeginTransactionAsync();
            try
            {
                await ExecAsync(to,tx,"DELETE FROM dbo.RobaKartica WHERE TIPDOK=0 AND BRDOK=1");
                await ExecAsync(to,tx,"DELETE FROM dbo.RobaDokument WHERE TIPDOK=0 AND BRDOK=1 AND (OPIS='POČETNO STANJE' OR OPIS='POCETNO STANJE')");
                var objs=new System.Collections.Generic.List<(string t,int s)>();
                // The objects are buffered into a list because the same connection cannot run the
                // insert commands while this reader is still open.
                await using(var cmd=new SqlCommand("SELECT DISTINCT TIPOBJ,SIFOBJ FROM dbo.RobaKolicina ORDER BY TIPOBJ,SIFOBJ",to,tx))
                await using(var rd=await cmd.ExecuteReaderAsync()) while(await rd.ReadAsync()) objs.Add((rd["TIPOBJ"].ToString()??" ",Convert.ToInt32(rd["SIFOBJ"])));
                foreach(var o in objs)
                {
                    await using(var hd=new SqlCommand(@"INSERT dbo.RobaDokument
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL)
VALUES(@t,@i,0,1,@d,' ',0,N'POČETNO STANJE',N'POČETNO STANJE',@d,@d,-1,0,N'POČETNO STANJE',0,0)",to,tx))
                    { hd.Parameters.AddWithValue("@t",o.t); hd.Parameters.AddWithValue("@i",o.s); hd.Parameters.AddWithValue("@d",d); await hd.ExecuteNonQueryAsync(); }
                    await using(var k=new SqlCommand(@"INSERT dbo.RobaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT)
SELECT TIPOBJ,SIFOBJ,0,1,ROW_NUMBER() OVER(ORDER BY SIFROB),SIFROB,KOLICINA,FC,NC,CIJENA,0,1
FROM dbo.RobaKolicina WHERE TIPOBJ=@t AND SIFOBJ=@i",to,tx))
                    { k.Parameters.AddWithValue("@t",o.t); k.Parameters.AddWithValue("@i",o.s); await k.ExecuteNonQueryAsync(); }
                }
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }
        /// <summary>
        /// Mirrors the stock opening for each TIPMAG/MAGID store. VRIJEDNOST is computed as
        /// ROUND(KOLICINA*CIJENA,2), e.g. 3 × 1.333 gives 4.00. Lines are numbered by TIPMAT, then
        /// MATID.
        /// </summary>
        private static async Task InitializeMaterialOpeningAsync(SqlConnection to,int year)
        {
            if(!await TableExistsAsync(to,"MaterijalKolicina") || !await TableExistsAsync(to,"DokumentMaterijal") || !await TableExistsAsync(to,"KarticaMaterijala")) return;
            var d=new DateTime(year,1,1,8,0,0);
            await using var tx=(SqlTransaction)await to.BeginTransactionAsync();
            try
            {
                await ExecAsync(to,tx,"DELETE FROM dbo.KarticaMaterijala WHERE TIPDOK=0 AND BRDOK=1");
                await ExecAsync(to,tx,"DELETE FROM dbo.DokumentMaterijal WHERE TIPDOK=0 AND BRDOK=1 AND (OPIS='POČETNO STANJE' OR OPIS='POCETNO STANJE')");
                var stores=new System.Collections.Generic.List<(string t,int id)>();
                // Buffered for the same reason as the object list in the stock opening: inserts
                // cannot run on this connection while the reader is open.
                await using(var cmd=new SqlCommand("SELECT DISTINCT TIPMAG,MAGID FROM dbo.MaterijalKolicina ORDER BY TIPMAG,MAGID",to,tx))
                await using(var rd=await cmd.ExecuteReaderAsync()) while(await rd.ReadAsync()) stores.Add((rd["TIPMAG"].ToString()??" ",Convert.ToInt32(rd["MAGID"])));
                foreach(var s in stores)
                {
                    await using(var hd=new SqlCommand(@"INSERT dbo.DokumentMaterijal
(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO)
VALUES(@t,@i,0,1,' ',0,@d,N'POČETNO STANJE',N'POČETNO STANJE',@d,0)",to,tx))
                    { hd.Parameters.AddWithValue("@t",s.t); hd.Parameters.AddWithValue("@i",s.id); hd.Parameters.AddWithValue("@d",d); await hd.ExecuteNonQueryAsync(); }
                    await using(var k=new SqlCommand(@"INSERT dbo.KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT)
SELECT TIPMAG,MAGID,0,1,ROW_NUMBER() OVER(ORDER BY TIPMAT,MATID),TIPMAT,MATID,KOLICINA,CIJENA,ROUND(KOLICINA*CIJENA,2),1
FROM dbo.MaterijalKolicina WHERE TIPMAG=@t AND MAGID=@i",to,tx))
                    { k.Parameters.AddWithValue("@t",s.t); k.Parameters.AddWithValue("@i",s.id); await k.ExecuteNonQueryAsync(); }
                }
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }
        /// <summary>
        /// Rebuilds journal 0 in one transaction: it deletes the old lines and header, then inserts
        /// a header dated 1 January at 00:00:01. Source balances are summed per account and
        /// analytic and rounded to 2 places, and zero balances are dropped. Example: debits of 1500
        /// and credits of 400 give saldo 1100, which becomes duguje 1100.
        /// </summary>
        private static async Task InitializeFinancialOpeningAsync(SqlConnection from,SqlConnection to,int year,bool changeChart)
        {
            if(!await TableExistsAsync(from,"GlavnaKnjiga") || !await TableExistsAsync(to,"GlavnaKnjiga") || !await TableExistsAsync(to,"OpisNaloga")) return;
            var d=new DateTime(year,1,1,0,0,1);
            await using var tx=(SqlTransaction)await to.BeginTransactionAsync();
            try
            {
                await ExecAsync(to,tx,"DELETE FROM dbo.GlavnaKnjiga WHERE brnal=0");
                await ExecAsync(to,tx,"DELETE FROM dbo.OpisNaloga WHERE BRNAL=0");
                await using(var op=new SqlCommand("INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL) VALUES(0,@d,N'POCETNO STANJE','POCET')",to,tx))
                { op.Parameters.AddWithValue("@d",d); await op.ExecuteNonQueryAsync(); }
                string mapExpr="g.konto"; string join="";
                // Mapping applies only when a chart change was asked for and the source Konta has
                // the column. Because grouping uses the mapped code, old accounts 2110 (100) and
                // 2111 (50) that both map to 2120 become one balance of 150. The LEFT JOIN keeps
                // ledger lines whose account is missing from Konta under their own code.
                if(changeChart && await ColumnExistsAsync(from,"Konta","kontoZaNarGod"))
                { mapExpr="COALESCE(NULLIF(LTRIM(RTRIM(k.kontoZaNarGod)),''),g.konto)"; join=" LEFT JOIN dbo.Konta k ON k.konto=g.konto "; }
                string sql=$@"SELECT {mapExpr} konto,g.TipAnalitike,g.analitika,ROUND(SUM(g.DUGUJE-g.POTRAZUJE),2) saldo
FROM dbo.GlavnaKnjiga g {join}
GROUP BY {mapExpr},g.TipAnalitike,g.analitika
HAVING ROUND(SUM(g.DUGUJE-g.POTRAZUJE),2)<>0
ORDER BY {mapExpr},g.TipAnalitike,g.analitika";
                var rows=new System.Collections.Generic.List<(string konto,string tip,int analitika,decimal saldo)>();
                // The aggregate runs on the source connection outside the target transaction and
                // is buffered before any insert begins.
                await using(var get=new SqlCommand(sql,from){CommandTimeout=180})
                await using(var rd=await get.ExecuteReaderAsync()) while(await rd.ReadAsync())
                    rows.Add((rd["konto"].ToString()??"",rd["TipAnalitike"].ToString()??" ",Convert.ToInt32(rd["analitika"]),Convert.ToDecimal(rd["saldo"])));
                int rbr=1;
                foreach(var r0 in rows)
                {
                    // A positive saldo becomes a debit and a negative one a credit, e.g. -250
                    // becomes potrazuje 250. The other side is 0.
                    var debit= r0.saldo>0 ? r0.saldo : 0m; var credit= r0.saldo<0 ? -r0.saldo : 0m;
                    await using(var ins=new SqlCommand(@"INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs)
VALUES(0,@r,@d,@k,@t,@a,@du,@po,N'POCETNO STANJE',N'POCETNO STANJE',@d,'0')",to,tx))
                    { ins.Parameters.AddWithValue("@r",rbr++); ins.Parameters.AddWithValue("@d",d); ins.Parameters.AddWithValue("@k",r0.konto); ins.Parameters.AddWithValue("@t",r0.tip); ins.Parameters.AddWithValue("@a",r0.analitika); ins.Parameters.AddWithValue("@du",debit); ins.Parameters.AddWithValue("@po",credit); await ins.ExecuteNonQueryAsync(); }
                }
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }
        /// <summary>
        /// The command is enlisted in the caller's transaction, which a SqlCommand must be while
        /// that connection has a local transaction pending.
        /// </summary>
        private static async Task ExecAsync(SqlConnection cn,System.Data.Common.DbTransaction tx,string sql)
        { await using var cmd=new SqlCommand(sql,cn,(SqlTransaction)tx); await cmd.ExecuteNonQueryAsync(); }
        /// <summary>
        /// Bracket-quotes a database name, e.g. x]y becomes [x]]y].
        /// </summary>
        static string QuoteDb(string name)=>"["+name.Replace("]","]]")+"]";
        /// <summary>
        /// COL_LENGTH returns NULL for a missing table as well as a missing column, so both cases
        /// give false. The table name is always qualified with dbo.
        /// </summary>
        static async Task<bool> ColumnExistsAsync(SqlConnection cn,string table,string column)
        { await using var cmd=new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END",cn); cmd.Parameters.AddWithValue("@t","dbo."+table); cmd.Parameters.AddWithValue("@c",column); return Convert.ToInt32(await cmd.ExecuteScalarAsync())==1; }
        /// <summary>
        /// sp_MSforeachtable runs the ALTER for each user table. WITH CHECK CHECK validates rows
        /// that already exist, so copied rows that break a foreign key make re-enabling raise an
        /// error. Any exception is caught and discarded, so callers carry on either way.
        /// </summary>
        static async Task SetAllConstraintsAsync(SqlConnection cn,bool enable)
        {
            var sql=enable
                ? "EXEC sp_MSforeachtable 'ALTER TABLE ? WITH CHECK CHECK CONSTRAINT ALL'"
                : "EXEC sp_MSforeachtable 'ALTER TABLE ? NOCHECK CONSTRAINT ALL'";
            try { await using var cmd=new SqlCommand(sql,cn){CommandTimeout=120}; await cmd.ExecuteNonQueryAsync(); } catch{}
        }
        /// <summary>
        /// Copies only when both tables exist, using the source columns that the target also has
        /// (compared case-insensitively). Example: source A, B, C and target B, C, D copy B and C,
        /// and D takes its default or NULL. Target rows are deleted before copying, outside any
        /// transaction. If that delete throws, the method returns without copying.
        /// </summary>
        static async Task CopyTableIfExistsAsync(SqlConnection from,SqlConnection to,string table)
        {
            if(!await TableExistsAsync(from,table) || !await TableExistsAsync(to,table)) return;
            var sourceColumns=await GetCopyColumnsAsync(from,table);
            var targetColumns=await GetCopyColumnsAsync(to,table);
            var columns=sourceColumns.Where(c=>targetColumns.Contains(c,StringComparer.OrdinalIgnoreCase)).ToList();
            if(columns.Count==0) return;

            var safeTable=table.Replace("]", "]]", StringComparison.Ordinal);
            try { await using var del=new SqlCommand("DELETE FROM dbo.["+safeTable+"]",to){CommandTimeout=120}; await del.ExecuteNonQueryAsync(); } catch{return;}

            var sourceList=string.Join(",",columns.Select(c=>"["+c.Replace("]", "]]", StringComparison.Ordinal)+"]"));
            await using var select = new SqlCommand($"SELECT {sourceList} FROM dbo.[{safeTable}]", from) { CommandTimeout = 180 };
            await using var rd = await select.ExecuteReaderAsync();
            // KeepIdentity preserves source identity values. Columns are mapped by name, so the
            // column order of the two tables does not matter.
            using var bulk = new SqlBulkCopy(to, SqlBulkCopyOptions.KeepIdentity, null) { DestinationTableName = "dbo.[" + safeTable + "]", BulkCopyTimeout = 180, BatchSize = 1000 };
            foreach (var c in columns) bulk.ColumnMappings.Add(c, c);
            await bulk.WriteToServerAsync(rd);
        }
        /// <summary>
        /// The 'U' type limits the check to user tables, so a view with the same name counts as
        /// missing.
        /// </summary>
        static async Task<bool> TableExistsAsync(SqlConnection cn,string table)
        { await using var cmd=new SqlCommand("SELECT CASE WHEN OBJECT_ID(@n,'U') IS NULL THEN 0 ELSE 1 END",cn); cmd.Parameters.AddWithValue("@n","dbo."+table); return Convert.ToInt32(await cmd.ExecuteScalarAsync())==1; }

        /// <summary>
        /// Returns columns in column_id order and leaves out computed and rowversion columns, since
        /// those cannot be inserted. A missing table makes OBJECT_ID NULL and yields an empty list.
        /// </summary>
        static async Task<System.Collections.Generic.List<string>> GetCopyColumnsAsync(SqlConnection cn,string table)
        {
            var list=new System.Collections.Generic.List<string>();
            await using var cmd=new SqlCommand(@"SELECT c.name
FROM sys.columns c
JOIN sys.types t ON c.user_type_id=t.user_type_id
WHERE c.object_id=OBJECT_ID(@n) AND c.is_computed=0 AND t.name NOT IN ('timestamp','rowversion')
ORDER BY c.column_id",cn);
            cmd.Parameters.AddWithValue("@n","dbo."+table);
            await using var rd=await cmd.ExecuteReaderAsync();
            while(await rd.ReadAsync()) list.Add(rd.GetString(0));
            return list;
        }
    }
}
