/*
 * Keeps minimum and maximum stock levels per article for a TIPOBJ/SIFOBJ pair, proposes reorder
 * quantities from them, and turns the chosen quantities into numbered orders grouped by
 * DOBAVLJACID. Every method opens its own SqlConnection from the one stored connection string, so
 * no connection or transaction outlives a call. Most methods first call OsigurajShemuAsync, which
 * creates the three Finans tables on demand, and the three writing methods call
 * UserAccess.DemandAsync before that. DajRedoveAsync builds the proposal rows, the caller edits
 * them and passes them to SnimiMinMaxAsync or SnimiNarudzbeAsync, and DajNarudzbeAsync with
 * DajStavkeNarudzbeAsync read the stored orders back.
 */
using Microsoft.Data.SqlClient;
using talriNix.Shared.Security;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Data;

public sealed class MinMaxNarudzbaRepository
{
    /// <summary>
    /// Connection string only; no connection is cached, so the instance holds no other state
    /// between calls.
    /// </summary>
    private readonly string _cs;
    public MinMaxNarudzbaRepository(string connectionString) { _cs = connectionString; }

    /// <summary>
    /// Can run any number of times, because each CREATE TABLE runs only when OBJECT_ID finds no
    /// such table; an existing table is never altered, so a new column added here never reaches a
    /// database where the table already exists.
    /// </summary>
    public async Task OsigurajShemuAsync()
    {
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        // Item rows depend on the header through a foreign key with ON DELETE CASCADE, so deleting
        // a header also removes its items; the header is unique per TIPOBJ, SIFOBJ and BROJ, which
        // backs the numbering in SnimiNarudzbeAsync.
        await using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.FinansRobaMinMax','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansRobaMinMax(
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        SIFROB int NOT NULL,
        MINKOL decimal(19,3) NOT NULL CONSTRAINT DF_FinansRobaMinMax_MIN DEFAULT(0),
        MAXKOL decimal(19,3) NOT NULL CONSTRAINT DF_FinansRobaMinMax_MAX DEFAULT(0),
        DOBAVLJACID int NULL,
        LASTEDIT datetime2 NOT NULL CONSTRAINT DF_FinansRobaMinMax_EDIT DEFAULT(sysdatetime()),
        CONSTRAINT PK_FinansRobaMinMax PRIMARY KEY(TIPOBJ,SIFOBJ,SIFROB)
    );
END;
IF OBJECT_ID('dbo.FinansNarudzbaDobavljacu','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansNarudzbaDobavljacu(
        ID bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_FinansNarudzbaDobavljacu PRIMARY KEY,
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        BROJ int NOT NULL,
        DATUM datetime2 NOT NULL,
        DOBAVLJACID int NOT NULL,
        DANAPROMETA int NOT NULL CONSTRAINT DF_FinansNarudzbaDobavljacu_DANA DEFAULT(15),
        NAPOMENA nvarchar(500) NOT NULL CONSTRAINT DF_FinansNarudzbaDobavljacu_NAP DEFAULT(''),
        STATUS varchar(20) NOT NULL CONSTRAINT DF_FinansNarudzbaDobavljacu_STATUS DEFAULT('OTVORENA'),
        KREIRANO datetime2 NOT NULL CONSTRAINT DF_FinansNarudzbaDobavljacu_KREIRANO DEFAULT(sysdatetime()),
        CONSTRAINT UQ_FinansNarudzbaDobavljacu UNIQUE(TIPOBJ,SIFOBJ,BROJ)
    );
END;
IF OBJECT_ID('dbo.FinansNarudzbaDobavljacuStavka','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansNarudzbaDobavljacuStavka(
        NARUDZBAID bigint NOT NULL,
        RBR int NOT NULL,
        SIFROB int NOT NULL,
        KOLICINA decimal(19,3) NOT NULL,
        CIJENA decimal(19,4) NOT NULL,
        STANJE decimal(19,3) NOT NULL,
        MINKOL decimal(19,3) NOT NULL,
        MAXKOL decimal(19,3) NOT NULL,
        PRODATOPERIOD decimal(19,3) NOT NULL,
        CONSTRAINT PK_FinansNarudzbaDobavljacuStavka PRIMARY KEY(NARUDZBAID,RBR),
        CONSTRAINT FK_FinansNarudzbaDobavljacuStavka FOREIGN KEY(NARUDZBAID) REFERENCES dbo.FinansNarudzbaDobavljacu(ID) ON DELETE CASCADE
    );
END;", cn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads every Komitenti row with TIP 'K', sorted by name and then code; a NULL name comes back
    /// as an empty string and Tip is set to "K" on each result.
    /// </summary>
    public async Task<List<Komitent>> DajDobavljaceAsync()
    {
        var r = new List<Komitent>();
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP='K' ORDER BY NAZ1,SIFRA", cn);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync()) r.Add(new Komitent { Tip = "K", Sifra = Convert.ToInt32(rd.GetValue(0)), Naziv = Convert.ToString(rd.GetValue(1))?.Trim() ?? "" });
        return r;
    }

    /// <summary>
    /// Returns one row per Robe article matching the filter, with stock, effective min/max, pack
    /// size, price, effective DOBAVLJACID and the quantity sold in the last danaPrometa days, plus
    /// a proposed quantity.
    /// </summary>
    public async Task<List<MinMaxNarudzbaRed>> DajRedoveAsync(string tipObj, int sifObj, bool samoIspodMinimuma, int? dobavljacId, string filter, int danaPrometa = 15)
    {
        await OsigurajShemuAsync();
        // A null filter becomes "", which the SQL treats as matching every article.
        var list=new List<MinMaxNarudzbaRed>(); filter=(filter??"").Trim();
        // Clamps the period to 1..3650 days, e.g. 0 becomes 1 and 5000 becomes 3650.
        danaPrometa=Math.Max(1,Math.Min(3650,danaPrometa));
        await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        // Fallbacks: MINKOL comes from the FinansRobaMinMax row, else Robe.MINKOL, else 0; MAXKOL
        // only from FinansRobaMinMax, else 0; a PAK of 0 or below becomes 1. DOBAVLJACID is the
        // stored override or, failing that, the KOMITID of the newest TIPDOK 1 document for the
        // article (by DATUM, then BRDOK). PRODATO sums quantities of card rows with negative MULT
        // on TIPDOK 101 documents dated from midnight @dana days ago. The WHERE clause repeats the
        // same fallback expressions, so the filters match the values returned.
        await using var cmd=new SqlCommand(@"
SELECT R.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),
       ISNULL(K.KOLICINA,0) STANJE,
       ISNULL(M.MINKOL,ISNULL(R.MINKOL,0)) MINKOL,
       ISNULL(M.MAXKOL,0) MAXKOL,
       CASE WHEN ISNULL(R.PAK,0)<=0 THEN 1 ELSE R.PAK END PAK,
       ISNULL(K.NC,ISNULL(R.NC,0)) NC,
       COALESCE(M.DOBAVLJACID,LASTD.KOMITID) DOBAVLJACID,
       COALESCE(PREF.NAZ1,LASTD.NAZ1,'') DOBAVLJAC,
       ISNULL(PROM.PRODATO,0) PRODATO
FROM Robe R
LEFT JOIN RobaKolicina K ON K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.SIFROB=R.SIFROB
LEFT JOIN FinansRobaMinMax M ON M.TIPOBJ=@to AND M.SIFOBJ=@so AND M.SIFROB=R.SIFROB
LEFT JOIN Komitenti PREF ON PREF.TIP='K' AND PREF.SIFRA=M.DOBAVLJACID
OUTER APPLY(
    SELECT TOP 1 D.KOMITID,ISNULL(KO.NAZ1,'') NAZ1
    FROM RobaKartica RK
    INNER JOIN RobaDokument D ON D.TIPOBJ=RK.TIPOBJ AND D.SIFOBJ=RK.SIFOBJ AND D.TIPDOK=RK.TIPDOK AND D.BRDOK=RK.BRDOK
    LEFT JOIN Komitenti KO ON KO.TIP='K' AND KO.SIFRA=D.KOMITID
    WHERE RK.SIFROB=R.SIFROB AND D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=1 AND D.TIPKOM='K' AND ISNULL(D.KOMITID,0)>0
    ORDER BY D.DATUM DESC,D.BRDOK DESC
) LASTD
OUTER APPLY(
    SELECT SUM(CASE WHEN ISNULL(RK.MULT,0)<0 THEN ISNULL(RK.KOLICINA,0) ELSE 0 END) PRODATO
    FROM RobaKartica RK
    INNER JOIN RobaDokument D ON D.TIPOBJ=RK.TIPOBJ AND D.SIFOBJ=RK.SIFOBJ AND D.TIPDOK=RK.TIPDOK AND D.BRDOK=RK.BRDOK
    WHERE RK.SIFROB=R.SIFROB AND D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=101
      AND D.DATUM>=DATEADD(day,-@dana,CONVERT(date,GETDATE()))
) PROM
WHERE (@q='' OR CONVERT(varchar(20),R.SIFROB) LIKE @qs OR ISNULL(R.BARKOD,'') LIKE @qa OR ISNULL(R.NAZIV,'') LIKE @qa)
  AND (@samo=0 OR ISNULL(K.KOLICINA,0) < ISNULL(M.MINKOL,ISNULL(R.MINKOL,0)))
  AND (@dob IS NULL OR COALESCE(M.DOBAVLJACID,LASTD.KOMITID)=@dob)
ORDER BY COALESCE(PREF.NAZ1,LASTD.NAZ1,''),R.NAZIV,R.SIFROB;",cn);
        // @qs matches the code as a prefix and @qa matches barcode or name anywhere; a % or _
        // typed into the filter acts as a LIKE wildcard. A null dobavljacId is sent as DBNull so
        // @dob IS NULL turns that filter off.
        cmd.Parameters.AddWithValue("@to",tipObj);cmd.Parameters.AddWithValue("@so",sifObj);cmd.Parameters.AddWithValue("@q",filter);cmd.Parameters.AddWithValue("@qs",filter+"%");cmd.Parameters.AddWithValue("@qa","%"+filter+"%");cmd.Parameters.AddWithValue("@samo",samoIspodMinimuma?1:0);cmd.Parameters.AddWithValue("@dob",(object?)dobavljacId??DBNull.Value);cmd.Parameters.AddWithValue("@dana",danaPrometa);
        await using var rd=await cmd.ExecuteReaderAsync();
        while(await rd.ReadAsync()){
            // Orders up to the larger of min and max, so a max of 0 means fill to the minimum;
            // pack size is floored at 0.001 so the division below never divides by zero.
            double mn=Convert.ToDouble(rd.GetValue(5)),mx=Convert.ToDouble(rd.GetValue(6)),st=Convert.ToDouble(rd.GetValue(4)),pak=Math.Max(.001,Convert.ToDouble(rd.GetValue(7))),need=Math.Max(mn,mx)-st;
            // Rounds the need up to whole packs, e.g. min 10, max 25, stock 7, pack 6 gives need
            // 18 and 3 packs = 18; need 19 gives 4 packs = 24. The tiny subtraction keeps a need
            // that is an exact multiple plus floating error from taking one extra pack.
            double predlog=need<=0?0:Math.Ceiling((need-.0000001)/pak)*pak;predlog=Math.Round(predlog,3);
            // The ordered quantity starts equal to the proposal, so an unedited row is ordered as
            // proposed.
            list.Add(new MinMaxNarudzbaRed{SifRob=Convert.ToInt32(rd.GetValue(0)),BarKod=Convert.ToString(rd.GetValue(1))?.Trim()??"",Naziv=Convert.ToString(rd.GetValue(2))?.Trim()??"",Jmj=Convert.ToString(rd.GetValue(3))?.Trim()??"",Stanje=st,MinKol=mn,MaxKol=mx,Pak=pak,PredlozenaKolicina=predlog,NarucenaKolicina=predlog,Nc=Convert.ToDouble(rd.GetValue(8)),DobavljacId=rd.IsDBNull(9)?null:Convert.ToInt32(rd.GetValue(9)),DobavljacNaziv=Convert.ToString(rd.GetValue(10))?.Trim()??"",ProdatoPeriod=Convert.ToDouble(rd.GetValue(11))});
        }return list;
    }

    /// <summary>
    /// Writes min and max for each row in one transaction; any invalid row throws, and the catch
    /// rolls back rows already written.
    /// </summary>
    public async Task SnimiMinMaxAsync(string tipObj,int sifObj,IEnumerable<MinMaxNarudzbaRed> redovi)
    {
        // The access check runs before the schema step and before any connection is opened.
        await UserAccess.DemandAsync(_cs, tipObj, sifObj, RightAction.Edit);
        await OsigurajShemuAsync();await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        await using var tr=(SqlTransaction)await cn.BeginTransactionAsync();try{
            foreach(var x in redovi){
                if(x.MinKol<0||x.MaxKol<0)throw new InvalidOperationException($"Min/Max ne može biti negativan: {x.SifRob} {x.Naziv}");
                // A max of 0 is allowed below the minimum, matching the fill-to-minimum case in
                // DajRedoveAsync.
                if(x.MaxKol>0&&x.MaxKol<x.MinKol)throw new InvalidOperationException($"Maksimum mora biti >= minimuma: {x.SifRob} {x.Naziv}");
                // MERGE updates only MINKOL, MAXKOL and LASTEDIT, so an existing DOBAVLJACID
                // override survives; a new row gets DOBAVLJACID NULL.
                await using var cmd=new SqlCommand(@"
MERGE FinansRobaMinMax AS T
USING (SELECT @to TIPOBJ,@so SIFOBJ,@sr SIFROB) AS S
ON T.TIPOBJ=S.TIPOBJ AND T.SIFOBJ=S.SIFOBJ AND T.SIFROB=S.SIFROB
WHEN MATCHED THEN UPDATE SET MINKOL=@min,MAXKOL=@max,LASTEDIT=sysdatetime()
WHEN NOT MATCHED THEN INSERT(TIPOBJ,SIFOBJ,SIFROB,MINKOL,MAXKOL) VALUES(@to,@so,@sr,@min,@max);",cn,tr);
                cmd.Parameters.AddWithValue("@to",tipObj);cmd.Parameters.AddWithValue("@so",sifObj);cmd.Parameters.AddWithValue("@sr",x.SifRob);cmd.Parameters.AddWithValue("@min",x.MinKol);cmd.Parameters.AddWithValue("@max",x.MaxKol);await cmd.ExecuteNonQueryAsync();
            }await tr.CommitAsync();
        }catch{await tr.RollbackAsync();throw;}
    }

    /// <summary>
    /// Stores or clears the per-article DOBAVLJACID override; passing null sets the column to NULL,
    /// so DajRedoveAsync falls back to the newest document again.
    /// </summary>
    public async Task PostaviDobavljacaAsync(string tipObj, int sifObj, int sifRob, int? dobavljacId)
    {
        await UserAccess.DemandAsync(_cs, tipObj, sifObj, RightAction.Edit);
        await OsigurajShemuAsync();await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        // A new row copies MINKOL from Robe (0 if missing) and sets MAXKOL to 0, so adding only
        // the override leaves the effective minimum and maximum that DajRedoveAsync computes
        // unchanged.
        await using var cmd=new SqlCommand(@"
MERGE FinansRobaMinMax AS T
USING (SELECT @to TIPOBJ,@so SIFOBJ,@sr SIFROB) AS S
ON T.TIPOBJ=S.TIPOBJ AND T.SIFOBJ=S.SIFOBJ AND T.SIFROB=S.SIFROB
WHEN MATCHED THEN UPDATE SET DOBAVLJACID=@dob,LASTEDIT=sysdatetime()
WHEN NOT MATCHED THEN INSERT(TIPOBJ,SIFOBJ,SIFROB,MINKOL,MAXKOL,DOBAVLJACID)
VALUES(@to,@so,@sr,ISNULL((SELECT MINKOL FROM Robe WHERE SIFROB=@sr),0),0,@dob);",cn);
        cmd.Parameters.AddWithValue("@to",tipObj);cmd.Parameters.AddWithValue("@so",sifObj);cmd.Parameters.AddWithValue("@sr",sifRob);cmd.Parameters.AddWithValue("@dob",(object?)dobavljacId??DBNull.Value);await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates one order per DOBAVLJACID group of rows with a positive ordered quantity, all in one
    /// transaction, and returns a summary per created order.
    /// </summary>
    public async Task<List<NarudzbaDobavljacuInfo>> SnimiNarudzbeAsync(string tipObj,int sifObj,int danaPrometa,IEnumerable<MinMaxNarudzbaRed> redovi,string napomena)
    {
        await UserAccess.DemandAsync(_cs, tipObj, sifObj, RightAction.Create);
        await OsigurajShemuAsync();
        // Rows without DOBAVLJACID or with a quantity of 0 or below are skipped; groups are keyed
        // by id together with name.
        var grupe=redovi.Where(x=>x.NarucenaKolicina>0&&x.DobavljacId.HasValue).GroupBy(x=>new{Id=x.DobavljacId!.Value,x.DobavljacNaziv}).ToList();
        // Throws before any connection is opened when nothing qualifies.
        if(grupe.Count==0)throw new InvalidOperationException("Nema stavki sa količinom za naručiti i određenim dobavljačem.");
        var rezultat=new List<NarudzbaDobavljacuInfo>();
        await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var tr=(SqlTransaction)await cn.BeginTransactionAsync();
        try{
            foreach(var g in grupe){
                // UPDLOCK and HOLDLOCK keep the range locked until commit, so concurrent calls for
                // the same pair wait instead of taking the same number; with numbers 1..7 stored,
                // the first group gets 8 and the next group in this call gets 9, because the
                // transaction sees its own insert.
                await using var nCmd=new SqlCommand("SELECT ISNULL(MAX(BROJ),0)+1 FROM FinansNarudzbaDobavljacu WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so",cn,tr);
                nCmd.Parameters.AddWithValue("@to",tipObj);nCmd.Parameters.AddWithValue("@so",sifObj);
                int broj=Convert.ToInt32(await nCmd.ExecuteScalarAsync());
                await using var cmd=new SqlCommand("INSERT INTO FinansNarudzbaDobavljacu(TIPOBJ,SIFOBJ,BROJ,DATUM,DOBAVLJACID,DANAPROMETA,NAPOMENA,STATUS)\r\nVALUES(@to,@so,@br,sysdatetime(),@dob,@dana,@nap,'OTVORENA'); SELECT CAST(SCOPE_IDENTITY() AS bigint);",cn,tr);
                cmd.Parameters.AddWithValue("@to",tipObj);cmd.Parameters.AddWithValue("@so",sifObj);cmd.Parameters.AddWithValue("@br",broj);cmd.Parameters.AddWithValue("@dob",g.Key.Id);cmd.Parameters.AddWithValue("@dana",danaPrometa);cmd.Parameters.AddWithValue("@nap",napomena??"");
                // SCOPE_IDENTITY returns the new header ID; RBR counts from 1 within each order.
                long id=Convert.ToInt64(await cmd.ExecuteScalarAsync());int rbr=0;
                foreach(var x in g){
                    rbr++;
                    await using var sCmd=new SqlCommand("INSERT INTO FinansNarudzbaDobavljacuStavka(NARUDZBAID,RBR,SIFROB,KOLICINA,CIJENA,STANJE,MINKOL,MAXKOL,PRODATOPERIOD)\r\nVALUES(@id,@rbr,@sr,@kol,@cij,@st,@min,@max,@prod)",cn,tr);
                    sCmd.Parameters.AddWithValue("@id",id);sCmd.Parameters.AddWithValue("@rbr",rbr);sCmd.Parameters.AddWithValue("@sr",x.SifRob);sCmd.Parameters.AddWithValue("@kol",x.NarucenaKolicina);sCmd.Parameters.AddWithValue("@cij",x.Nc);sCmd.Parameters.AddWithValue("@st",x.Stanje);sCmd.Parameters.AddWithValue("@min",x.MinKol);sCmd.Parameters.AddWithValue("@max",x.MaxKol);sCmd.Parameters.AddWithValue("@prod",x.ProdatoPeriod);await sCmd.ExecuteNonQueryAsync();
                }
                // Datum is the local client clock, while the stored DATUM comes from the server's
                // sysdatetime(), so they can differ slightly.
                rezultat.Add(new NarudzbaDobavljacuInfo{Id=id,TipObj=tipObj,SifObj=sifObj,Broj=broj,Datum=DateTime.Now,DobavljacId=g.Key.Id,DobavljacNaziv=g.Key.DobavljacNaziv,DanaPrometa=danaPrometa,Napomena=napomena??"",Status="OTVORENA",Stavki=rbr,Vrijednost=g.Sum(x=>x.ProcijenjenaVrijednost)});
            }
            await tr.CommitAsync();return rezultat;
        }catch{await tr.RollbackAsync();throw;}
    }

    /// <summary>
    /// Lists all orders for the pair, highest BROJ first, with item count and the sum of
    /// KOLICINA*CIJENA; the LEFT JOIN plus ISNULL gives 0 and 0 for an order with no items.
    /// </summary>
    public async Task<List<NarudzbaDobavljacuInfo>> DajNarudzbeAsync(string tipObj,int sifObj)
    {
        await OsigurajShemuAsync();var r=new List<NarudzbaDobavljacuInfo>();await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        await using var c=new SqlCommand(@"SELECT N.ID,N.TIPOBJ,N.SIFOBJ,N.BROJ,N.DATUM,N.DOBAVLJACID,ISNULL(K.NAZ1,''),N.DANAPROMETA,ISNULL(N.NAPOMENA,''),N.STATUS,
COUNT(S.RBR),ISNULL(SUM(S.KOLICINA*S.CIJENA),0)
FROM FinansNarudzbaDobavljacu N LEFT JOIN Komitenti K ON K.TIP='K' AND K.SIFRA=N.DOBAVLJACID
LEFT JOIN FinansNarudzbaDobavljacuStavka S ON S.NARUDZBAID=N.ID
WHERE N.TIPOBJ=@to AND N.SIFOBJ=@so
GROUP BY N.ID,N.TIPOBJ,N.SIFOBJ,N.BROJ,N.DATUM,N.DOBAVLJACID,K.NAZ1,N.DANAPROMETA,N.NAPOMENA,N.STATUS
ORDER BY N.BROJ DESC",cn);c.Parameters.AddWithValue("@to",tipObj);c.Parameters.AddWithValue("@so",sifObj);
        await using var rd=await c.ExecuteReaderAsync();while(await rd.ReadAsync())r.Add(new NarudzbaDobavljacuInfo{Id=Convert.ToInt64(rd.GetValue(0)),TipObj=Convert.ToString(rd.GetValue(1))?.Trim()??"",SifObj=Convert.ToInt32(rd.GetValue(2)),Broj=Convert.ToInt32(rd.GetValue(3)),Datum=Convert.ToDateTime(rd.GetValue(4)),DobavljacId=Convert.ToInt32(rd.GetValue(5)),DobavljacNaziv=Convert.ToString(rd.GetValue(6))?.Trim()??"",DanaPrometa=Convert.ToInt32(rd.GetValue(7)),Napomena=Convert.ToString(rd.GetValue(8))?.Trim()??"",Status=Convert.ToString(rd.GetValue(9))?.Trim()??"",Stavki=Convert.ToInt32(rd.GetValue(10)),Vrijednost=Convert.ToDouble(rd.GetValue(11))});return r;
    }

    /// <summary>
    /// Returns the items of one order in RBR order, i.e. the order they were inserted; the LEFT
    /// JOIN keeps an item whose Robe row is gone, with empty barcode, name and unit.
    /// </summary>
    public async Task<List<NarudzbaDobavljacuStavka>> DajStavkeNarudzbeAsync(long id)
    {
        var r=new List<NarudzbaDobavljacuStavka>();await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        await using var c=new SqlCommand(@"SELECT S.RBR,S.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),S.STANJE,S.MINKOL,S.MAXKOL,S.PRODATOPERIOD,S.KOLICINA,S.CIJENA
FROM FinansNarudzbaDobavljacuStavka S LEFT JOIN Robe R ON R.SIFROB=S.SIFROB WHERE S.NARUDZBAID=@id ORDER BY S.RBR",cn);c.Parameters.AddWithValue("@id",id);
        await using var rd=await c.ExecuteReaderAsync();while(await rd.ReadAsync())r.Add(new NarudzbaDobavljacuStavka{Rbr=Convert.ToInt32(rd.GetValue(0)),SifRob=Convert.ToInt32(rd.GetValue(1)),BarKod=Convert.ToString(rd.GetValue(2))?.Trim()??"",Naziv=Convert.ToString(rd.GetValue(3))?.Trim()??"",Jmj=Convert.ToString(rd.GetValue(4))?.Trim()??"",Stanje=Convert.ToDouble(rd.GetValue(5)),MinKol=Convert.ToDouble(rd.GetValue(6)),MaxKol=Convert.ToDouble(rd.GetValue(7)),ProdatoPeriod=Convert.ToDouble(rd.GetValue(8)),Kolicina=Convert.ToDouble(rd.GetValue(9)),Cijena=Convert.ToDouble(rd.GetValue(10))});return r;
    }

    /// <summary>
    /// Returns null when no Robe row has that code; tariff comes through TARID, and stock, price
    /// and NC come from RobaKolicina for the pair, with NC falling back to Robe.NC and stock and
    /// price to 0.
    /// </summary>
    public async Task<Roba?> DajRobuAsync(string tipObj,int sifObj,int sifRob)
    {
        await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
        await using var c=new SqlCommand(@"SELECT R.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),ISNULL(T.TAR,''),ISNULL(T.PPP,0),ISNULL(K.NC,ISNULL(R.NC,0)),ISNULL(K.CIJENA,0),ISNULL(K.KOLICINA,0)
FROM Robe R LEFT JOIN Tarife T ON T.SIFTAR=R.TARID LEFT JOIN RobaKolicina K ON K.SIFROB=R.SIFROB AND K.TIPOBJ=@to AND K.SIFOBJ=@so WHERE R.SIFROB=@sr",cn);
        c.Parameters.AddWithValue("@to",tipObj);c.Parameters.AddWithValue("@so",sifObj);c.Parameters.AddWithValue("@sr",sifRob);
        await using var r=await c.ExecuteReaderAsync();if(!await r.ReadAsync())return null;
        return new Roba{SifRob=Convert.ToInt32(r.GetValue(0)),BarKod=Convert.ToString(r.GetValue(1))?.Trim()??"",Naziv=Convert.ToString(r.GetValue(2))?.Trim()??"",Jmj=Convert.ToString(r.GetValue(3))?.Trim()??"",Tarifa=Convert.ToString(r.GetValue(4))?.Trim()??"",PdvProc=Convert.ToDouble(r.GetValue(5)),Nc=Convert.ToDouble(r.GetValue(6)),Cijena=Convert.ToDouble(r.GetValue(7)),Kolicina=Convert.ToDouble(r.GetValue(8))};
    }
}
