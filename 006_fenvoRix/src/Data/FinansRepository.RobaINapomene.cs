/*
 * Saves article rows in Robe and note templates, and reads a partner ledger from SQL Server; each
 * public method opens its own connection from _cs. SnimiRobuAsync is the main write path. For a
 * new article it first makes sure the neutral dependent-cost row 0/0 and producer partners D/0 and
 * D/1 exist. It then reads column lengths so AddRobaParams can pass text through Izreži, runs
 * INSERT or UPDATE, and ends with SnimiMarzeAsync on the same connection. The note methods first
 * run OsigurajNapomeneShemuAsync, which creates or extends dbo.FinansNapomena, so they also work
 * on databases that lack the table or its columns.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;

namespace FinansWpf.Data;

/// <summary>
/// Svi SQL pozivi prema serveru.
/// </summary>
public sealed partial class FinansRepository
{
    // ==================== ROBA ====================


    public async Task SnimiRobuAsync(Models.Roba r, int tarId, double minKol, double pak, int proizvod, string katId, bool nova)
    {
        // Awaited with the nova flag before any connection is opened, so if it throws, nothing is
        // read or written.
        await Services.UserAccess.DemandMasterAsync(_cs, nova);

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        // The margin block runs only when both values are set; if either is null,
        // OsigurajMarzeAsync is skipped here and only SnimiMarzeAsync runs at the end.
        if (r.MinMarzaArtikla.HasValue && r.PredlozenaMarza.HasValue)
        {
            Services.MarzaArtikla.Odredi(r.MinMarzaArtikla.Value, 0, r.PredlozenaMarza.Value);
            await OsigurajMarzeAsync(cn);
        }

        // The length map is read once per save and used by both the INSERT and UPDATE branches
        // through AddRobaParams.
        var maxDuzine = await DajMaxDuzineRobeAsync(cn);
        if (nova)
        {
            // The 0/0 cost row and producers D/0 and D/1 are prepared only for new articles,
            // because only the INSERT writes TIPTROSKA, TROSAKID and SIFPROIZV; the UPDATE leaves
            // those columns as they are.
            var (tipTroska, trosakId) = await DajDefaultZavisniTrosakAsync(cn);
            await OsigurajDefaultProizvodjaceAsync(cn);
            // SIFPROIZV is the inverse of proizvod: proizvod 0 gives 1, and any other value (1, 5,
            // -1) gives 0.
            int sifPro = proizvod == 0 ? 1 : 0;
            // @s fills both SIFROB and NOVSIF, so a new article starts with NOVSIF equal to its
            // own code; ZAVTR, ESENC, IDESENC, FIXNAESENC and SYNC are fixed at 0 and TIPPROIZV at
            // 'D'.
            var sql = @"INSERT INTO Robe
(SIFROB,BARKOD,NAZIV,ASORTIMAN,NC,JMJ,MINKOL,NOVSIF,PAK,PROIZVOD,TARID,
 ZAVTR,TIPTROSKA,TROSAKID,ZAUSTAVI,ESENC,IDESENC,KATID,TIPPROIZV,
 SIFPROIZV,FIXNAESENC,SYNC)
VALUES
(@s,@b,@n,@asort,@nc,@jmj,@min,@s,@pak,@pro,@tar,
 0,@tiptroska,@trosakid,@zaustavi,0,0,@kat,'D',@sifproizv,0,0)";
            await using var cmd = new SqlCommand(sql, cn);
            // Shared parameters come first; the three parameters that only the INSERT uses are
            // added after them with explicit SQL types.
            AddRobaParams(cmd, r, tarId, minKol, pak, proizvod, katId, maxDuzine);
            cmd.Parameters.Add("@tiptroska", SqlDbType.TinyInt).Value = tipTroska;
            cmd.Parameters.Add("@trosakid", SqlDbType.SmallInt).Value = trosakId;
            cmd.Parameters.Add("@sifproizv", SqlDbType.Int).Value = sifPro;
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            // Every update resets SYNC to 0, like the insert does.
            var sql = @"UPDATE Robe SET BARKOD=@b,NAZIV=@n,ASORTIMAN=@asort,NC=@nc,JMJ=@jmj,MINKOL=@min,PAK=@pak,PROIZVOD=@pro,TARID=@tar,ZAUSTAVI=@zaustavi,KATID=@kat,SYNC=0 WHERE SIFROB=@s";
            await using var cmd = new SqlCommand(sql, cn);
            AddRobaParams(cmd, r, tarId, minKol, pak, proizvod, katId, maxDuzine);
            await cmd.ExecuteNonQueryAsync();
        }

        // Runs after the INSERT or UPDATE, on the same open connection.
        await SnimiMarzeAsync(cn, r);
    }


    /// <summary>
    /// Makes sure a row with TIP=0 and TROSAK=0 exists, then returns the constants (0, 0). SQL
    /// errors, including the THROWs for a missing table or a failed insert, are wrapped in
    /// InvalidOperationException with the database name.
    /// </summary>
    private static async Task<(byte TipTroska, short TrosakId)> DajDefaultZavisniTrosakAsync(SqlConnection cn)
    {
        // The batch inserts the neutral row only when it is absent and checks again after the
        // insert, so running it on every save adds no duplicates.
        try { await using var ensure = new SqlCommand(@"
IF OBJECT_ID(N'dbo.ZavisniTroskovi',N'U') IS NULL
    THROW 51001, 'Tabela dbo.ZavisniTroskovi ne postoji u aktivnoj poslovnoj bazi.', 1;

IF NOT EXISTS (SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=0 AND TROSAK=0)
BEGIN
    INSERT INTO dbo.ZavisniTroskovi
        (TIP,TROSAK,OPIS,ZIRO,PROCENAT,VRIJEDNOST,SIFTAR,ULAZNA,SIFROB,SYNC)
    VALUES
        (0,0,N'Bez zavisnog troška',N'',0,0,NULL,0,0,0);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.ZavisniTroskovi WHERE TIP=0 AND TROSAK=0)
    THROW 51002, 'Nije moguće kreirati neutralni zapis ZavisniTroskovi 0/0.', 1;", cn);
            await ensure.ExecuteNonQueryAsync(); }
        catch (SqlException ex) { throw new InvalidOperationException($"Ne mogu pripremiti neutralni zavisni trošak 0/0 u bazi '{cn.Database}'. Artikal nije snimljen. SQL: {ex.Message}", ex); }
        // The count must be exactly 1, so two matching 0/0 rows also stop the save.
        await using var check = new SqlCommand("SELECT COUNT(*) FROM dbo.ZavisniTroskovi WHERE TIP=0 AND TROSAK=0", cn);
        if (Convert.ToInt32(await check.ExecuteScalarAsync()) != 1) throw new InvalidOperationException("Neutralni zapis ZavisniTroskovi 0/0 nije pronađen u aktivnoj bazi '" + cn.Database + "'.");
        return (0, 0);
    }

    /// <summary>
    /// Makes sure partners with TIP 'D' and codes 0 and 1 exist in Komitenti, creating any that are
    /// missing through the UpdateKomitent procedure.
    /// </summary>
    private static async Task OsigurajDefaultProizvodjaceAsync(SqlConnection cn)
    {
        bool ima0, ima1;
        // A single row returns two 0/1 flags, so both codes are checked in one round trip.
        await using (var check = new SqlCommand(@"
SELECT
  CASE WHEN EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='D' AND SIFRA=0) THEN 1 ELSE 0 END AS Ima0,
  CASE WHEN EXISTS(SELECT 1 FROM dbo.Komitenti WHERE TIP='D' AND SIFRA=1) THEN 1 ELSE 0 END AS Ima1;", cn))
        await using (var rd = await check.ExecuteReaderAsync())
        {
            if (!await rd.ReadAsync()) throw new InvalidOperationException("Ne mogu provjeriti proizvođače D/0 i D/1 u bazi '" + cn.Database + "'.");
            ima0 = rd.GetInt32(0)!=0; ima1 = rd.GetInt32(1)!=0;
        }
        // If both already exist, the method returns here and UpdateKomitent is never needed.
        if (ima0 && ima1) return;

        // The procedure is checked only when something is missing; without it the save fails with
        // an explanation rather than with a SQL error.
        if (!await PostojiProceduraAsync(cn, "UpdateKomitent"))
            throw new InvalidOperationException("U bazi '" + cn.Database + "' nedostaju proizvođači D/0 ili D/1, a ne postoji legacy procedura UpdateKomitent za njihovo sigurno kreiranje.");

        // Only the missing code is created; for example, if D/0 exists and D/1 does not, only
        // 'Nepoznat proizvođač' is added.
        if (!ima0) await KreirajDefaultKomitentaAsync(cn, 0, "Vlastita proizvodnja");
        if (!ima1) await KreirajDefaultKomitentaAsync(cn, 1, "Nepoznat proizvođač");

        // The final check expects exactly 2 rows for codes 0 and 1 together.
        await using (var finalCheck = new SqlCommand("SELECT COUNT(*) FROM dbo.Komitenti WHERE TIP='D' AND SIFRA IN (0,1)", cn))
            if (Convert.ToInt32(await finalCheck.ExecuteScalarAsync()) != 2) throw new InvalidOperationException("Nije moguće pripremiti obavezne proizvođače D/0 i D/1 u bazi '" + cn.Database + "'.");
    }

    /// <summary>
    /// Counts procedures with the given name in schema dbo; any count above 0 means it exists.
    /// </summary>
    private static async Task<bool> PostojiProceduraAsync(SqlConnection cn, string naziv)
    {
        await using var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.procedures WHERE name=@n AND schema_id=SCHEMA_ID('dbo')", cn);
        cmd.Parameters.AddWithValue("@n", naziv);
        var v = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(v) > 0;
    }

    private static async Task KreirajDefaultKomitentaAsync(SqlConnection cn, int sifra, string naziv)
    {
        try {
        await using var cmd = new SqlCommand("UpdateKomitent", cn){CommandType=CommandType.StoredProcedure};
        cmd.Parameters.AddWithValue("@tipK","D"); cmd.Parameters.AddWithValue("@sifK",sifra);
        cmd.Parameters.AddWithValue("@n1",naziv); cmd.Parameters.AddWithValue("@n2",""); cmd.Parameters.AddWithValue("@n3",""); cmd.Parameters.AddWithValue("@n4",""); cmd.Parameters.AddWithValue("@n5",""); cmd.Parameters.AddWithValue("@n6",""); cmd.Parameters.AddWithValue("@n7","");
        // The VAT number is sent as the string "0" and the accounts as DBNull; a SqlException is
        // rethrown with the code and name in its message.
        cmd.Parameters.AddWithValue("@posta",""); cmd.Parameters.AddWithValue("@pdvBroj","0"); cmd.Parameters.AddWithValue("@konto",DBNull.Value); cmd.Parameters.AddWithValue("@kontoPot",DBNull.Value); cmd.Parameters.AddWithValue("@opst",0); cmd.Parameters.AddWithValue("@novi",1); cmd.Parameters.AddWithValue("@pdv",0);
        await cmd.ExecuteNonQueryAsync(); }
        catch (SqlException ex) { throw new InvalidOperationException($"Ne mogu kreirati obaveznog proizvođača D/{sifra} ('{naziv}') u bazi '{cn.Database}'. SQL: {ex.Message}", ex); }
    }

    private static void AddRobaParams(SqlCommand cmd, Roba r, int tarId, double minKol, double pak, int proizvod, string? katId, Dictionary<string,int> maxDuzine)
    {
        // The trimmed values are written back into r, including r.KatId, so after a save the
        // caller's Roba object holds what was sent.
        r.BarKod=Izreži("BARKOD",r.BarKod,maxDuzine); r.Naziv=Izreži("NAZIV",r.Naziv,maxDuzine); r.Jmj=Izreži("JMJ",r.Jmj,maxDuzine); katId=Izreži("KATID",katId,maxDuzine); r.KatId=katId;
        cmd.Parameters.AddWithValue("@s", r.SifRob);
        cmd.Parameters.AddWithValue("@b", r.BarKod);
        cmd.Parameters.AddWithValue("@n", r.Naziv);
        cmd.Parameters.AddWithValue("@nc", r.Nc);
        cmd.Parameters.AddWithValue("@jmj", r.Jmj);
        cmd.Parameters.AddWithValue("@min", minKol);
        cmd.Parameters.AddWithValue("@pak", pak);
        cmd.Parameters.AddWithValue("@pro", proizvod);
        cmd.Parameters.AddWithValue("@tar", tarId);
        // A null, empty or whitespace-only katId is stored as NULL rather than as an empty string.
        cmd.Parameters.AddWithValue("@kat", (object?)(string.IsNullOrWhiteSpace(katId)?DBNull.Value:katId) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@asort", r.Asortiman);
        cmd.Parameters.AddWithValue("@zaustavi", r.Zaustavi?1:0);
    }

    /// <summary>
    /// Maps the names BARKOD, NAZIV, JMJ and KATID to their declared lengths; keys match regardless
    /// of case.
    /// </summary>
    private static async Task<Dictionary<string,int>> DajMaxDuzineRobeAsync(SqlConnection cn)
    {
        var rez = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = new SqlCommand(@"
SELECT COLUMN_NAME, CHARACTER_MAXIMUM_LENGTH
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA='dbo'
  AND TABLE_NAME='Robe'
  AND COLUMN_NAME IN ('BARKOD','NAZIV','JMJ','KATID');", cn);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            string col = Convert.ToString(rd["COLUMN_NAME"]) ?? "";
            // Columns that have no character length are skipped.
            if (rd["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value)
            {
                int len = Convert.ToInt32(rd["CHARACTER_MAXIMUM_LENGTH"]);
                // Only positive lengths are kept; an nvarchar(max) column reports -1, so it gets
                // no entry in the map.
                if (len > 0) rez[col]=len;
            }
        }
        return rez;
    }

    /// <summary>Jednostavna kartica komitenta iz RobaDokument/RobaKartica.</summary>
    public async Task<List<KomitentPrometRed>> DajKarticuKomitentaAsync(string tipKom, int komitId, DateTime od, DateTime doDatuma, bool samoKnjizeni)
    {
        var list=new List<KomitentPrometRed>();
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        // Each document is summed over its RobaKartica lines. The line value is |KOLICINA ×
        // price|, where the price is DUZCIJENA if it is positive and CIJENA otherwise. Lines with
        // positive MULT count as ULAZ and lines with negative MULT as IZLAZ. Thanks to the LEFT
        // JOIN, a document with no lines still appears, with 0/0. SALDO is the running sum of
        // IZLAZ−ULAZ in output order: an IZLAZ of 100 followed by an ULAZ of 30 gives 100, then
        // 70.
        const string sql=@"
WITH DOK AS (
    SELECT D.TIPOBJ,D.SIFOBJ,D.TIPDOK,D.BRDOK,D.DATUM,ISNULL(D.OPIS,'') OPIS,ISNULL(D.BRFAK,'') BRFAK,ISNULL(D.KNJIZENO,0) KNJIZENO,
           ISNULL(SUM(CASE WHEN ISNULL(K.MULT,0)>0 THEN ABS(K.KOLICINA * CASE WHEN ISNULL(K.DUZCIJENA,0)>0 THEN K.DUZCIJENA ELSE K.CIJENA END) ELSE 0 END),0) ULAZ,
           ISNULL(SUM(CASE WHEN ISNULL(K.MULT,0)<0 THEN ABS(K.KOLICINA * CASE WHEN ISNULL(K.DUZCIJENA,0)>0 THEN K.DUZCIJENA ELSE K.CIJENA END) ELSE 0 END),0) IZLAZ
    FROM RobaDokument D
    LEFT JOIN RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
    WHERE D.TIPKOM=@tk AND D.KOMITID=@kid
      AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)
      AND (@sk=0 OR ISNULL(D.KNJIZENO,0)=1)
    GROUP BY D.TIPOBJ,D.SIFOBJ,D.TIPDOK,D.BRDOK,D.DATUM,D.OPIS,D.BRFAK,D.KNJIZENO
)
SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,OPIS,BRFAK,KNJIZENO,ULAZ,IZLAZ,
       SUM(IZLAZ-ULAZ) OVER (ORDER BY DATUM,TIPOBJ,SIFOBJ,TIPDOK,BRDOK ROWS UNBOUNDED PRECEDING) SALDO
FROM DOK
ORDER BY DATUM,TIPOBJ,SIFOBJ,TIPDOK,BRDOK;";
        await using var c=new SqlCommand(sql,cn);
        // Only the date part of both bounds is used, and the query's "< @do + 1 day" keeps the
        // whole last day; @sk=0 returns both posted and unposted documents.
        c.Parameters.AddWithValue("@tk",tipKom); c.Parameters.AddWithValue("@kid",komitId); c.Parameters.AddWithValue("@od",od.Date); c.Parameters.AddWithValue("@do",doDatuma.Date); c.Parameters.AddWithValue("@sk",samoKnjizeni?1:0);
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync()){
            int tip=Convert.ToInt32(r.GetValue(2));
            // Columns are read by position, so the order here must match the SELECT list; string
            // fields are trimmed and null becomes "".
            list.Add(new KomitentPrometRed{TipObj=Convert.ToString(r.GetValue(0))?.Trim()??"",SifObj=Convert.ToInt32(r.GetValue(1)),TipDok=tip,BrDok=Convert.ToInt32(r.GetValue(3)),Datum=Convert.ToDateTime(r.GetValue(4)),Opis=Convert.ToString(r.GetValue(5))?.Trim()??"",BrFak=Convert.ToString(r.GetValue(6))?.Trim()??"",Knjizeno=Convert.ToInt32(r.GetValue(7))!=0,Ulaz=Convert.ToDouble(r.GetValue(8)),Izlaz=Convert.ToDouble(r.GetValue(9)),Saldo=Convert.ToDouble(r.GetValue(10)),NazivDokumenta=NazivTipa(tip)});
        }
        return list;
    }

    /// <summary>
    /// The table is created if it is missing, then the NAZIV and TEKST columns are added if absent.
    /// This must run before the backfill UPDATE, which reads both columns.
    /// </summary>
    private static async Task OsigurajNapomeneShemuAsync(SqlConnection cn)
    {
        await using (var c=new SqlCommand("IF OBJECT_ID('dbo.FinansNapomena','U') IS NULL\r\nCREATE TABLE dbo.FinansNapomena(\r\n ID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_FinansNapomena PRIMARY KEY,\r\n NAZIV nvarchar(80) NULL,\r\n TEKST nvarchar(500) NOT NULL);",cn)) await c.ExecuteNonQueryAsync();
        await using (var c=new SqlCommand("IF COL_LENGTH('dbo.FinansNapomena','NAZIV') IS NULL\r\nALTER TABLE dbo.FinansNapomena ADD NAZIV nvarchar(80) NULL;",cn)) await c.ExecuteNonQueryAsync();
        await using (var c=new SqlCommand("IF COL_LENGTH('dbo.FinansNapomena','TEKST') IS NULL\r\nALTER TABLE dbo.FinansNapomena ADD TEKST nvarchar(500) NULL;",cn)) await c.ExecuteNonQueryAsync();
        // A blank NAZIV is filled from the trimmed TEKST, or with 'Napomena' if TEKST is also
        // blank, then cut to 80 characters.
        await using (var c=new SqlCommand("UPDATE dbo.FinansNapomena\r\nSET NAZIV = LEFT(COALESCE(NULLIF(LTRIM(RTRIM(NAZIV)),''), NULLIF(LTRIM(RTRIM(TEKST)),''), N'Napomena'),80)\r\nWHERE NAZIV IS NULL OR LTRIM(RTRIM(NAZIV))='';", cn)) await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns at most 150 notes with non-blank text, sorted by name and then ID; a null or blank
    /// search returns all of them.
    /// </summary>
    public async Task<List<NapomenaPredlozak>> DajNapomeneAsync(string? traz=null)
    {
        var result = new List<NapomenaPredlozak>();
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await OsigurajNapomeneShemuAsync(cn);
        // The shown name falls back to the first 80 characters of the trimmed text when NAZIV is
        // blank.
        const string sql=@"SELECT TOP 150 ID,
ISNULL(NULLIF(LTRIM(RTRIM(NAZIV)),''),LEFT(LTRIM(RTRIM(ISNULL(TEKST,''))),80)),
LTRIM(RTRIM(ISNULL(TEKST,'')))
FROM dbo.FinansNapomena
WHERE NULLIF(LTRIM(RTRIM(ISNULL(TEKST,''))),'') IS NOT NULL
AND (@q='' OR ISNULL(NAZIV,'') LIKE @like OR ISNULL(TEKST,'') LIKE @like)
ORDER BY ISNULL(NAZIV,''), ID";
        // The search is trimmed once; @q='' turns off filtering, and otherwise it matches any part
        // of NAZIV or TEKST.
        await using var c=new SqlCommand(sql,cn); var q=(traz??"").Trim(); c.Parameters.AddWithValue("@q",q); c.Parameters.AddWithValue("@like","%"+q+"%");
        await using var rd=await c.ExecuteReaderAsync(); while(await rd.ReadAsync()) result.Add(new NapomenaPredlozak{Id=rd.GetInt32(0),Naziv=Convert.ToString(rd.GetValue(1))?.Trim()??"",Tekst=Convert.ToString(rd.GetValue(2))?.Trim()??""});
        return result;
    }

    /// <summary>Snima napomenu i kod manje baze koja nema kolonu NAZIV.</summary>
    public async Task DodajNapomenuAsync(string naziv,string tekst)
    {
        // The access call is awaited before any input is checked or any connection is opened.
        await Services.UserAccess.DemandMasterAsync(_cs,true);
        // If the name or the text is empty after trimming, the method returns without writing
        // anything and without an error.
        naziv=(naziv??"").Trim(); tekst=(tekst??"").Trim(); if(naziv.Length==0 || tekst.Length==0) return;
        // The name is limited to 80 characters and the text to 250, for example a 300-character
        // text keeps its first 250.
        if(naziv.Length>80) naziv=naziv.Substring(0,80);
        if(tekst.Length>250) tekst=tekst.Substring(0,250);
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        await OsigurajNapomeneShemuAsync(cn);
        // A row with the same name gets the new text. Otherwise a row with the same text gets the
        // name. Only when neither matches is a new row inserted. The updates change every matching
        // row, not just one.
        const string sql=@"IF EXISTS(SELECT 1 FROM dbo.FinansNapomena WHERE ISNULL(NAZIV,'')=@n)
 UPDATE dbo.FinansNapomena SET TEKST=@t WHERE ISNULL(NAZIV,'')=@n;
ELSE IF EXISTS(SELECT 1 FROM dbo.FinansNapomena WHERE ISNULL(TEKST,'')=@t)
 UPDATE dbo.FinansNapomena SET NAZIV=@n WHERE ISNULL(TEKST,'')=@t;
ELSE
 INSERT dbo.FinansNapomena(NAZIV,TEKST) VALUES(@n,@t);";
        await using var c=new SqlCommand(sql,cn); c.Parameters.AddWithValue("@n",naziv); c.Parameters.AddWithValue("@t",tekst); await c.ExecuteNonQueryAsync();
    }
}
