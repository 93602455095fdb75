/*
 * Creates, migrates and reads the SQL Server tables for automatic posting: account codes per
 * setting code, posting rules per document kind, document links and per-document financial status.
 * Every public method first calls EnsureSchemaAsync, whose guarded DDL, one-time defaults, seeding
 * and marker-guarded migration can run on each call without changing settled data. Each public
 * method opens its own connection from the stored string. The save methods only UPDATE existing
 * keys inside one transaction and roll back on any exception, so rows must already have been
 * seeded.
 */
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
namespace FinansWpf.Data;
public sealed class AutomatikaRepository
{
    /// <summary>
    /// Only the connection string is kept; no connection lives between calls.
    /// </summary>
    private readonly string _cs;
    public AutomatikaRepository(string connectionString) { _cs = connectionString; }
    /// <summary>
    /// Runs on every repository call, so each statement is guarded by OBJECT_ID, COL_LENGTH or NOT
    /// EXISTS. The order matters: the AutomatikaDokumenta ALTERs need the table, and seeding needs
    /// every column its INSERT names.
    /// </summary>
    public async Task EnsureSchemaAsync()
    {
        // V3.1.0.32: veza robni_dokument -> KUF/KIF dodaje se odmah na postojeću tabelu; sve druge tabele su idempotentne.
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        // Adds the column only when KufKifKartica exists and lacks it. The CATCH swallows a single
        // case: error 2705 where the column exists afterwards. Any other failure is re-raised at
        // severity 16 with the original message text.
        await using (var alter = new SqlCommand("""
IF OBJECT_ID('dbo.KufKifKartica','U') IS NOT NULL
   AND COL_LENGTH('dbo.KufKifKartica','talriNix_RobniDokument') IS NULL
BEGIN
    BEGIN TRY
        ALTER TABLE dbo.KufKifKartica ADD talriNix_RobniDokument varchar(64) NULL;
    END TRY
    BEGIN CATCH
        IF ERROR_NUMBER() <> 2705 OR COL_LENGTH('dbo.KufKifKartica','talriNix_RobniDokument') IS NULL
        BEGIN
            DECLARE @greska nvarchar(2048);
            SET @greska = ERROR_MESSAGE();
            RAISERROR('%s',16,1,@greska);
        END
    END CATCH
END;
""", cn)) { await alter.ExecuteNonQueryAsync(); }
        // On a fresh database AutomatikaDokumenta is created with KNJIZI_TKM and NACIN_KNJIZENJA
        // already present, so the later ALTER blocks find both columns and leave the flags false.
        await using var cmd = new SqlCommand("""
IF OBJECT_ID('dbo.PodesenjaAutomatskogKnjizenja','U') IS NULL
BEGIN
    CREATE TABLE dbo.PodesenjaAutomatskogKnjizenja(
        sifra int NOT NULL PRIMARY KEY,
        konto char(9) NOT NULL CONSTRAINT DF_PAK_Konto DEFAULT('0'),
        opis nvarchar(120) NOT NULL CONSTRAINT DF_PAK_Opis DEFAULT('')
    );
END;

IF OBJECT_ID('dbo.AutomatikaDokumenta','U') IS NULL
BEGIN
    CREATE TABLE dbo.AutomatikaDokumenta(
        TIPOBJ char(1) NOT NULL,
        TIPDOK int NOT NULL,
        OPIS nvarchar(120) NOT NULL CONSTRAINT DF_AD_Opis DEFAULT(''),
        KNJIZI_GK bit NOT NULL CONSTRAINT DF_AD_GK DEFAULT(0),
        KNJIZI_KUF bit NOT NULL CONSTRAINT DF_AD_KUF DEFAULT(0),
        KNJIZI_KIF bit NOT NULL CONSTRAINT DF_AD_KIF DEFAULT(0),
        KNJIZI_TKM bit NOT NULL CONSTRAINT DF_AD_TKM DEFAULT(0),
        NACIN_KNJIZENJA varchar(20) NOT NULL CONSTRAINT DF_AD_Nacin DEFAULT('ODMAH'),
        VRSTA_KNJIZENJA varchar(40) NOT NULL CONSTRAINT DF_AD_Vrsta DEFAULT(''),
        AKTIVAN bit NOT NULL CONSTRAINT DF_AD_Akt DEFAULT(1),
        CONSTRAINT PK_AutomatikaDokumenta PRIMARY KEY(TIPOBJ,TIPDOK)
    );
END;
""", cn);
        cmd.CommandTimeout=60;await cmd.ExecuteNonQueryAsync();
        // Each flag is true only when this call added the column, because the guarded SELECT 1
        // then yields a value and otherwise ExecuteScalarAsync returns null. The default UPDATEs
        // below therefore run once, right after the column appears with default 0 or 'ODMAH', and
        // later user edits are never overwritten.
        bool tkmNova = false, nacinNova = false;
        // V3.1.0.40: TKM evidencija za robne dokumente koji ulaze u trgovačku knjigu.
        await using (var tkmAlter = new SqlCommand("""
IF COL_LENGTH('dbo.AutomatikaDokumenta','KNJIZI_TKM') IS NULL
BEGIN
    ALTER TABLE dbo.AutomatikaDokumenta
        ADD KNJIZI_TKM bit NOT NULL CONSTRAINT DF_AD_TKM2 DEFAULT(0);
    SELECT 1;
END;
""", cn)) { tkmNova = await tkmAlter.ExecuteScalarAsync() != null; }
        // The TIPDOK list matches the CASE used by the seed INSERT, so pre-existing rows get the
        // same TKM values that newly seeded rows get.
        await using (var tkmDefaults = new SqlCommand("""
UPDATE dbo.AutomatikaDokumenta SET KNJIZI_TKM=1
WHERE TIPOBJ='M' AND TIPDOK IN (1,2,3,5,6,30,31,51,53,54,55,56,101,110,111)
  AND KNJIZI_TKM=0;
""", cn)) { if (tkmNova) await tkmDefaults.ExecuteNonQueryAsync(); }

        await using (var nacin = new SqlCommand("""
IF COL_LENGTH('dbo.AutomatikaDokumenta','NACIN_KNJIZENJA') IS NULL
BEGIN
    ALTER TABLE dbo.AutomatikaDokumenta
        ADD NACIN_KNJIZENJA varchar(20) NOT NULL CONSTRAINT DF_AD_Nacin2 DEFAULT('ODMAH');
    SELECT 1;
END;
""", cn)) { nacinNova = await nacin.ExecuteScalarAsync() != null; }
        // Mirrors the seed CASE: M/101 becomes PERIODICNO and codes 102, 122 and 132 for any
        // TIPOBJ become NE_KNJIZI. The unguarded UPDATE that follows runs on every call, but it
        // matches only M/101 rows still marked POS_SINHRONIZACIJA, so once rewritten it changes
        // nothing.
        await using (var nacinDefaults = new SqlCommand("""
UPDATE dbo.AutomatikaDokumenta
SET NACIN_KNJIZENJA='PERIODICNO'
WHERE TIPOBJ='M' AND TIPDOK=101 AND NACIN_KNJIZENJA='ODMAH';

UPDATE dbo.AutomatikaDokumenta
SET NACIN_KNJIZENJA='NE_KNJIZI'
WHERE TIPDOK IN (102,122,132) AND NACIN_KNJIZENJA='ODMAH';
""", cn)) { if (nacinNova) await nacinDefaults.ExecuteNonQueryAsync(); }

        // V3.1.0.12: MP račun od POS-a ne ide više u fiskalni režim. Finansijski se mapira kroz zaključak MP dana.
        await using (var mpIzlaz = new SqlCommand("""
UPDATE dbo.AutomatikaDokumenta
SET KNJIZI_GK=1, KNJIZI_KIF=1, KNJIZI_KUF=0, KNJIZI_TKM=1,
    NACIN_KNJIZENJA='PERIODICNO', VRSTA_KNJIZENJA='MP_DNEVNI_ZAKLJUCAK',
    OPIS=N'Izlazni račun maloprodaje — finansije kroz zaključak MP dana'
WHERE TIPOBJ='M' AND TIPDOK=101 AND VRSTA_KNJIZENJA='POS_SINHRONIZACIJA';
""", cn)) { await mpIzlaz.ExecuteNonQueryAsync(); }

        // The UNIQUE constraint spans source, target and VRSTAVEZE, so the same link of the same
        // kind cannot be stored twice. DokumentFinansijskiStatus holds at most one row per
        // document key, and DajStatusAsync reads it.
        await using var link = new SqlCommand("""
IF OBJECT_ID('dbo.VezeDokumenata','U') IS NULL
BEGIN
    CREATE TABLE dbo.VezeDokumenata(
        ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
        IZVOR_TIPOBJ char(1) NOT NULL,
        IZVOR_SIFOBJ int NOT NULL,
        IZVOR_TIPDOK int NOT NULL,
        IZVOR_BRDOK int NOT NULL,
        CILJ_TIPOBJ char(1) NOT NULL,
        CILJ_SIFOBJ int NOT NULL,
        CILJ_TIPDOK int NOT NULL,
        CILJ_BRDOK int NOT NULL,
        VRSTAVEZE varchar(40) NOT NULL,
        DATUMKREIRANJA datetime2 NOT NULL CONSTRAINT DF_VD_Datum DEFAULT(SYSDATETIME()),
        CONSTRAINT UQ_VezeDokumenata UNIQUE(IZVOR_TIPOBJ,IZVOR_SIFOBJ,IZVOR_TIPDOK,IZVOR_BRDOK,CILJ_TIPOBJ,CILJ_SIFOBJ,CILJ_TIPDOK,CILJ_BRDOK,VRSTAVEZE)
    );
END;

IF OBJECT_ID('dbo.DokumentFinansijskiStatus','U') IS NULL
BEGIN
    CREATE TABLE dbo.DokumentFinansijskiStatus(
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        TIPDOK int NOT NULL,
        BRDOK int NOT NULL,
        KUFKIF_KNJIZENO bit NOT NULL CONSTRAINT DF_DFS_Kuf DEFAULT(0),
        KUFKIF_TIP char(3) NULL,
        KUFKIF_ID bigint NULL,
        GK_KNJIZENO bit NOT NULL CONSTRAINT DF_DFS_GK DEFAULT(0),
        BRNAL int NULL,
        LASTERROR nvarchar(1000) NULL,
        UPDATED datetime2 NOT NULL CONSTRAINT DF_DFS_Upd DEFAULT(SYSDATETIME()),
        CONSTRAINT PK_DokumentFinansijskiStatus PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK)
    );
END;
""", cn);
        link.CommandTimeout=60;await link.ExecuteNonQueryAsync();
        // Seeding comes after all columns exist and before the migration, so the migration sees
        // seeded TIPDOK 1 rows.
        await SeedDokumentaAsync(cn);
        await PrimijeniV301Tip1KufMigracijuAsync(cn);
    }
    /// <summary>
    /// The UPDATE and the marker INSERT run only while the V301_TIP1_KUF marker is absent. Later
    /// startups therefore leave manual changes to the M and V TIPDOK 1 rules untouched.
    /// </summary>
    private static async Task PrimijeniV301Tip1KufMigracijuAsync(SqlConnection cn)
    {
        // V3.1.0.51 – jednokratna produkcijska migracija: robni TIP 1 mapira se kroz KUF,
        // a ne kroz GK/KIF, ali bez prepisivanja eventualnih ručnih/test postavki pri svakom StartUp-u.
        await using var cmd=new SqlCommand("""
IF OBJECT_ID('dbo.eSRobnoMigracije','U') IS NULL
BEGIN
    CREATE TABLE dbo.eSRobnoMigracije(
        OZNAKA nvarchar(80) NOT NULL CONSTRAINT PK_eSRobnoMigracije PRIMARY KEY,
        DATUM datetime2 NOT NULL CONSTRAINT DF_eSRobnoMigracije_DATUM DEFAULT(SYSDATETIME())
    );
END;

IF NOT EXISTS(SELECT 1 FROM dbo.eSRobnoMigracije WHERE OZNAKA=N'V301_TIP1_KUF')
BEGIN
    UPDATE dbo.AutomatikaDokumenta
       SET KNJIZI_GK=1, KNJIZI_KUF=1, KNJIZI_KIF=0, NACIN_KNJIZENJA='ODMAH', AKTIVAN=1
     WHERE TIPOBJ IN ('M','V') AND TIPDOK=1;

    INSERT dbo.eSRobnoMigracije(OZNAKA) VALUES(N'V301_TIP1_KUF');
END;
""",cn);await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Inserts only keys that are missing, so existing settings and rules keep their values.
    /// </summary>
    private static async Task SeedDokumentaAsync(SqlConnection cn)
    {
        // Seeded accounts are '0', the value SnimiKontaAsync stores without a Konta lookup.
        await using(var pa=new SqlCommand("""
IF NOT EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=38)
 INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(38,'0',N'Prihod od viška robe');
IF NOT EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=39)
 INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(39,'0',N'Trošak otpisa / manjka robe');
IF NOT EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=40)
 INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(40,'0',N'MP kartice / POS - potraživanje');
IF NOT EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=41)
 INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(41,'0',N'MP virman / banka - zbirni pazar');
IF NOT EXISTS(SELECT 1 FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=42)
 INSERT dbo.PodesenjaAutomatskogKnjizenja(sifra,konto,opis) VALUES(42,'0',N'MP ostali načini plaćanja');
""",cn)){await pa.ExecuteNonQueryAsync();}
        // The 40 tuples cover 20 document codes, each once for M and once for V. The two 101 rows
        // differ in description and Vrsta. The TKM flag and NACIN are not carried here; the INSERT
        // derives them.
        var rows = new (
            string TipObj,
            int TipDok,
            string Naziv,
            bool GK,
            bool KUF,
            bool KIF,
            string Vrsta)[]
        {
            ("M",1,"Kalkulacija / ulaz robe",true,true,false,"ULAZ_ROBE"),("V",1,"Kalkulacija / ulaz robe",true,true,false,"ULAZ_ROBE"),
            ("M",2,"Ulaz iz drugog vlastitog objekta",true,false,false,"PRENOS_PRIJEM"),("V",2,"Ulaz iz drugog vlastitog objekta",true,false,false,"PRENOS_PRIJEM"),
            ("M",3,"Povrat robe od kupca",true,false,true,"POVRAT_KUPCA"),("V",3,"Povrat robe od kupca",true,false,true,"POVRAT_KUPCA"),
            ("M",4,"Višak robe",true,false,false,"VISAK_ROBE"),("V",4,"Višak robe",true,false,false,"VISAK_ROBE"),
            ("M",5,"Ulaz iz vlastite proizvodnje",true,false,false,"PROIZVODNJA_ULAZ"),("V",5,"Ulaz iz vlastite proizvodnje",true,false,false,"PROIZVODNJA_ULAZ"),
            ("M",6,"Ulaz iz vlastitog objekta",true,false,false,"PRENOS_PRIJEM"),("V",6,"Ulaz iz vlastitog objekta",true,false,false,"PRENOS_PRIJEM"),
            ("M",30,"Nivelacija",true,false,false,"NIVELACIJA"),("V",30,"Nivelacija",true,false,false,"NIVELACIJA"),
            ("M",31,"Odobreni rabat / promjena cijene",true,false,false,"NIVELACIJA_RABAT"),("V",31,"Odobreni rabat / promjena cijene",true,false,false,"NIVELACIJA_RABAT"),
            ("M",51,"Prenos u drugi tip objekta",true,false,false,"PRENOS_IZLAZ"),("V",51,"Prenos u drugi tip objekta",true,false,false,"PRENOS_IZLAZ"),
            ("M",52,"Otpis / manjak robe",true,false,false,"OTPIS_MANJAK"),("V",52,"Otpis / manjak robe",true,false,false,"OTPIS_MANJAK"),
            ("M",53,"Povrat dobavljaču",true,true,false,"POVRAT_DOBAVLJACU"),("V",53,"Povrat dobavljaču",true,true,false,"POVRAT_DOBAVLJACU"),
            ("M",54,"Prenos u isti tip objekta",true,false,false,"PRENOS_IZLAZ"),("V",54,"Prenos u isti tip objekta",true,false,false,"PRENOS_IZLAZ"),
            ("M",55,"Prenos / relokacija",true,false,false,"PRENOS_RELOKACIJA"),("V",55,"Prenos / relokacija",true,false,false,"PRENOS_RELOKACIJA"),
            ("M",56,"Povrat robe u proizvodnju",true,false,false,"PROIZVODNJA_POVRAT"),("V",56,"Povrat robe u proizvodnju",true,false,false,"PROIZVODNJA_POVRAT"),
            ("V",101,"Izlazni račun veleprodaje",true,false,true,"IZLAZ_RACUN"),("M",101,"Izlazni račun maloprodaje — finansije kroz zaključak MP dana",true,false,true,"MP_DNEVNI_ZAKLJUCAK"),
            ("M",102,"Predračun",false,false,false,"PREDRACUN"),("V",102,"Predračun",false,false,false,"PREDRACUN"),
            ("M",110,"Interni račun poslovne svrhe",true,false,false,"INTERNI_POSLOVNI"),("V",110,"Interni račun poslovne svrhe",true,false,false,"INTERNI_POSLOVNI"),
            ("M",111,"Interna faktura / neposlovna svrha",true,false,true,"INTERNA_FAKTURA"),("V",111,"Interna faktura / neposlovna svrha",true,false,true,"INTERNA_FAKTURA"),
            ("M",122,"Ponuda",false,false,false,"PONUDA"),("V",122,"Ponuda",false,false,false,"PONUDA"),
            ("M",132,"Narudžba",false,false,false,"NARUDZBA"),("V",132,"Narudžba",false,false,false,"NARUDZBA")
        };
        foreach(var r in rows)
        {
            // For example, ("M",101) gets TKM 1 and PERIODICNO, ("V",101) gets TKM 0 and ODMAH,
            // ("M",4) gets TKM 0 and ODMAH, and ("V",122) gets TKM 0 and NE_KNJIZI. AKTIVAN is
            // always 1 for seeded rows.
            await using var c=new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.AutomatikaDokumenta WHERE TIPOBJ=@o AND TIPDOK=@d)\nINSERT dbo.AutomatikaDokumenta(TIPOBJ,TIPDOK,OPIS,KNJIZI_GK,KNJIZI_KUF,KNJIZI_KIF,KNJIZI_TKM,NACIN_KNJIZENJA,VRSTA_KNJIZENJA,AKTIVAN)\nVALUES(@o,@d,@p,@g,@u,@i,\n CASE WHEN @o='M' AND @d IN (1,2,3,5,6,30,31,51,53,54,55,56,101,110,111) THEN 1 ELSE 0 END,\n CASE WHEN @o='M' AND @d=101 THEN 'PERIODICNO' WHEN @d IN (102,122,132) THEN 'NE_KNJIZI' ELSE 'ODMAH' END,\n @v,1)",cn);
            c.Parameters.AddWithValue("@o",r.TipObj);c.Parameters.AddWithValue("@d",r.TipDok);c.Parameters.AddWithValue("@p",r.Naziv);c.Parameters.AddWithValue("@g",r.GK);c.Parameters.AddWithValue("@u",r.KUF);c.Parameters.AddWithValue("@i",r.KIF);c.Parameters.AddWithValue("@v",r.Vrsta);
            await c.ExecuteNonQueryAsync();
        }
    }
    /// <summary>
    /// The LEFT JOIN keeps setting rows whose konto has no Konta match, such as '0'. ISNULL then
    /// gives them an empty NazivKonta. RTRIM on both sides strips the char(9) padding before
    /// comparing.
    /// </summary>
    public async Task<List<AutomatskoKonto>> DajKontaAsync()
    {
        await EnsureSchemaAsync(); var ret=new List<AutomatskoKonto>();
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        await using var c=new SqlCommand("SELECT P.sifra,RTRIM(P.konto),P.opis,ISNULL(K.opis,'') FROM dbo.PodesenjaAutomatskogKnjizenja P LEFT JOIN dbo.Konta K ON RTRIM(K.konto)=RTRIM(P.konto) ORDER BY P.sifra",cn);
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())ret.Add(new AutomatskoKonto{Sifra=Convert.ToInt32(r.GetValue(0)),Konto=r.GetString(1).Trim(),Opis=r.GetString(2).Trim(),NazivKonta=r.GetString(3).Trim()});
        return ret;
    }
    /// <summary>
    /// The first unknown konto throws, and the rollback undoes the updates already made for earlier
    /// rows in the same batch.
    /// </summary>
    public async Task SnimiKontaAsync(IEnumerable<AutomatskoKonto> rows)
    {
        await EnsureSchemaAsync();
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        // Every command below is given tr, because SqlClient refuses to run a command on a
        // connection that has a pending local transaction unless the command is enlisted in it.
        await using var tr=(SqlTransaction)await cn.BeginTransactionAsync();
        try{
            foreach(var x in rows){
                // For example, " 2110 " is trimmed to "2110" and then checked against Konta, while
                // null or blank becomes "0" and skips the check.
                var k=(x.Konto??"").Trim(); if(string.IsNullOrWhiteSpace(k))k="0";
                if(k!="0"){
                    await using var ck=new SqlCommand("SELECT COUNT(*) FROM Konta WHERE RTRIM(konto)=@k",cn,tr);
                    ck.Parameters.AddWithValue("@k",k);
                    var ok=Convert.ToInt32(await ck.ExecuteScalarAsync());
                    if(ok==0)throw new InvalidOperationException($"Konto {k} ({x.Opis}) ne postoji u Kontnom planu.");
                }
                // A Sifra that matches no row updates nothing, and no error is raised.
                await using var c=new SqlCommand("UPDATE dbo.PodesenjaAutomatskogKnjizenja SET konto=@k WHERE sifra=@s",cn,tr);
                c.Parameters.AddWithValue("@k",k);c.Parameters.AddWithValue("@s",x.Sifra);
                await c.ExecuteNonQueryAsync();
            }
            await tr.CommitAsync();
        }catch{await tr.RollbackAsync();throw;}
    }
    /// <summary>
    /// TipObj and NacinKnjizenja are trimmed on read, while Opis and VrstaKnjizenja are returned as
    /// stored.
    /// </summary>
    public async Task<List<AutomatikaDokumenta>> DajDokumentaAsync()
    {
        await EnsureSchemaAsync(); var ret=new List<AutomatikaDokumenta>();
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        await using var c=new SqlCommand("SELECT TIPOBJ,TIPDOK,OPIS,KNJIZI_GK,KNJIZI_KUF,KNJIZI_KIF,KNJIZI_TKM,NACIN_KNJIZENJA,VRSTA_KNJIZENJA,AKTIVAN FROM dbo.AutomatikaDokumenta ORDER BY TIPOBJ,TIPDOK",cn);
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())ret.Add(new AutomatikaDokumenta{TipObj=r.GetString(0).Trim(),TipDok=Convert.ToInt32(r.GetValue(1)),Opis=r.GetString(2),KnjiziGk=r.GetBoolean(3),KnjiziKuf=r.GetBoolean(4),KnjiziKif=r.GetBoolean(5),KnjiziTkm=r.GetBoolean(6),NacinKnjizenja=r.GetString(7).Trim(),VrstaKnjizenja=r.GetString(8),Aktivan=r.GetBoolean(9)});
        return ret;
    }
    /// <summary>
    /// Opis is never written, so descriptions stay as seeded. A TipObj/TipDok pair that matches no
    /// row is skipped silently. NACIN is normalized and a null Vrsta is stored as "". Any exception
    /// rolls back the whole batch.
    /// </summary>
    public async Task SnimiDokumentaAsync(IEnumerable<AutomatikaDokumenta> rows)
    {
        await EnsureSchemaAsync(); await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var tr=(SqlTransaction)await cn.BeginTransactionAsync();
        try{foreach(var f in rows){await using var c=new SqlCommand("UPDATE dbo.AutomatikaDokumenta SET KNJIZI_GK=@g,KNJIZI_KUF=@u,KNJIZI_KIF=@i,KNJIZI_TKM=@m,NACIN_KNJIZENJA=@n,VRSTA_KNJIZENJA=@v,AKTIVAN=@a WHERE TIPOBJ=@o AND TIPDOK=@d",cn,tr);c.Parameters.AddWithValue("@g",f.KnjiziGk);c.Parameters.AddWithValue("@u",f.KnjiziKuf);c.Parameters.AddWithValue("@i",f.KnjiziKif);c.Parameters.AddWithValue("@m",f.KnjiziTkm);c.Parameters.AddWithValue("@n",NormalizujNacin(f.NacinKnjizenja));c.Parameters.AddWithValue("@v",f.VrstaKnjizenja??"");c.Parameters.AddWithValue("@a",f.Aktivan);c.Parameters.AddWithValue("@o",f.TipObj);c.Parameters.AddWithValue("@d",f.TipDok);await c.ExecuteNonQueryAsync();}await tr.CommitAsync();}catch{await tr.RollbackAsync();throw;}
    }
    /// <summary>
    /// Each call runs EnsureSchemaAsync and loads the whole rule table, then filters in memory.
    /// TipObj matches ignoring case, so ("m",101) finds the M/101 rule. It returns null when no
    /// rule matches.
    /// </summary>
    public async Task<AutomatikaDokumenta?> DajPraviloAsync(string tipObj,int tipDok)=>(await DajDokumentaAsync()).FirstOrDefault(x=>string.Equals(x.TipObj,tipObj,StringComparison.OrdinalIgnoreCase)&&x.TipDok==tipDok);
    /// <summary>
    /// For example, " periodicno " becomes "PERIODICNO", while null or any unrecognized value
    /// becomes "ODMAH". The result is therefore always one of the three values the seed and
    /// migration code use.
    /// </summary>
    private static string NormalizujNacin(string? nacin)
    {
        var n=(nacin??"").Trim().ToUpperInvariant();
        return n is "ODMAH" or "PERIODICNO" or "NE_KNJIZI" ? n : "ODMAH";
    }
    /// <summary>
    /// A document with no status row gets a new FinansijskiStatusDokumenta with its default values.
    /// In a found row, a NULL KUFKIF_ID or BRNAL becomes null, and a NULL KUFKIF_TIP or LASTERROR
    /// becomes "" through ISNULL.
    /// </summary>
    public async Task<FinansijskiStatusDokumenta> DajStatusAsync(RobniDokument d)
    {
        await EnsureSchemaAsync();await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var c=new SqlCommand("SELECT KUFKIF_KNJIZENO,ISNULL(KUFKIF_TIP,''),KUFKIF_ID,GK_KNJIZENO,BRNAL,ISNULL(LASTERROR,'') FROM dbo.DokumentFinansijskiStatus WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@d AND BRDOK=@b",cn);c.Parameters.AddWithValue("@o",d.TipObj);c.Parameters.AddWithValue("@s",d.SifObj);c.Parameters.AddWithValue("@d",d.TipDok);c.Parameters.AddWithValue("@b",d.BrDok);await using var r=await c.ExecuteReaderAsync();if(!await r.ReadAsync())return new FinansijskiStatusDokumenta();return new FinansijskiStatusDokumenta{KufKifKnjizeno=r.GetBoolean(0),KufKifTip=r.GetString(1).Trim(),KufKifId=r.IsDBNull(2)?null:r.GetInt64(2),GkKnjizeno=r.GetBoolean(3),BrNalog=r.IsDBNull(4)?null:r.GetInt32(4),LastError=r.GetString(5)};
    }
}
