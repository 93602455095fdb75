/*
 * Reads dashboard data for one object, given by tipObj and sifObj: a one-row summary of stock
 * value, today's turnover, margin figures and problem counts, plus two lists of up to 100 items
 * and documents that need attention. Each public method first demands View rights through
 * UserAccess, then calls OsigurajShemuAsync on the min-max and fiscalization repositories whose
 * tables its query reads. After that it opens its own connection and maps reader columns by
 * position. The methods share only the connection string, so they can be called in any order.
 */
using Microsoft.Data.SqlClient;
using talriNix.Shared.Security;

namespace FinansWpf.Data;

using FinansWpf.Models;
using FinansWpf.Services;

public sealed class RobnoDashboardRepository
{
    private readonly string _cs;
    public RobnoDashboardRepository(string connectionString){_cs=connectionString;}
    public async Task<RobnoDashboardSaZetak> DajSazetakAsync(string tipObj,int sifObj)
    {
        await UserAccess.DemandAsync(_cs,tipObj,sifObj,RightAction.View);
        // Runs before the query, because the batch reads FinansRobaMinMax and the fiscal setting
        // and status tables.
        await new MinMaxNarudzbaRepository(_cs).OsigurajShemuAsync(); await new FiskalizacijaRepository(_cs).OsigurajShemuAsync();
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        // @danas is today's date on the server and @mjesec is the first day of that month. Margin
        // is the price net of PPP percent tax, minus NC, times quantity; for example CIJENA 117,
        // PPP 17, NC 80 and KOLICINA 2 give (100 - 80) * 2 = 40. Items with no tariff row are
        // taxed at 0. The minimum stock comes from FinansRobaMinMax per object and falls back to
        // Robe.MINKOL. Every subquery is wrapped in ISNULL, so an empty set gives 0 rather than
        // NULL.
        await using var cmd=new SqlCommand(@"
DECLARE @danas date=CONVERT(date,GETDATE());
DECLARE @mjesec date=DATEFROMPARTS(YEAR(@danas),MONTH(@danas),1);

SELECT
  ISNULL((SELECT SUM(ISNULL(K.KOLICINA,0)*ISNULL(K.NC,0)) FROM RobaKolicina K WHERE K.TIPOBJ=@to AND K.SIFOBJ=@so),0) VrijednostZaliha,
  ISNULL((SELECT SUM(ROUND(RK.KOLICINA*RK.CIJENA,2)) FROM RobaDokument D JOIN RobaKartica RK ON RK.TIPOBJ=D.TIPOBJ AND RK.SIFOBJ=D.SIFOBJ AND RK.TIPDOK=D.TIPDOK AND RK.BRDOK=D.BRDOK WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=101 AND D.DATUM>=@danas AND D.DATUM<DATEADD(day,1,@danas)),0) PrometDanas,
  ISNULL((SELECT SUM(ROUND(RK.KOLICINA*(RK.CIJENA/(1+ISNULL(T.PPP,0)/100.0)-RK.NC),2)) FROM RobaDokument D JOIN RobaKartica RK ON RK.TIPOBJ=D.TIPOBJ AND RK.SIFOBJ=D.SIFOBJ AND RK.TIPDOK=D.TIPDOK AND RK.BRDOK=D.BRDOK LEFT JOIN vwRobeTarife T ON T.SIFROB=RK.SIFROB WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=101 AND D.DATUM>=@danas AND D.DATUM<DATEADD(day,1,@danas)),0) RucDanas,
  ISNULL((SELECT SUM(ROUND(RK.KOLICINA*(RK.CIJENA/(1+ISNULL(T.PPP,0)/100.0)-RK.NC),2)) FROM RobaDokument D JOIN RobaKartica RK ON RK.TIPOBJ=D.TIPOBJ AND RK.SIFOBJ=D.SIFOBJ AND RK.TIPDOK=D.TIPDOK AND RK.BRDOK=D.BRDOK LEFT JOIN vwRobeTarife T ON T.SIFROB=RK.SIFROB WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=101 AND D.DATUM>=@mjesec AND D.DATUM<DATEADD(day,1,@danas)),0) RucMjesec,
  ISNULL((SELECT COUNT(*) FROM RobaKolicina K WHERE K.TIPOBJ=@to AND K.SIFOBJ=@so AND ISNULL(K.KOLICINA,0)<0),0) ArtikliMinus,
  ISNULL((SELECT COUNT(*) FROM Robe R LEFT JOIN RobaKolicina K ON K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.SIFROB=R.SIFROB LEFT JOIN FinansRobaMinMax M ON M.TIPOBJ=@to AND M.SIFOBJ=@so AND M.SIFROB=R.SIFROB WHERE COALESCE(M.MINKOL,R.MINKOL,0)>0 AND ISNULL(K.KOLICINA,0)<COALESCE(M.MINKOL,R.MINKOL,0)),0) ArtikliIspodMin,
  ISNULL((SELECT COUNT(*) FROM RobaDokument D WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK NOT IN (21,102,122,132) AND ISNULL(D.KNJIZENO,0)=0),0) Neknjizeni,
  ISNULL((SELECT COUNT(*) FROM RobaDokument D JOIN FinansFiskalnaPostavka P ON P.TIPOBJ=D.TIPOBJ AND P.SIFOBJ=D.SIFOBJ AND ISNULL(P.SISTEM,'NEMA')<>'NEMA' LEFT JOIN FinansFiskalniStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=101 AND ISNULL(D.KNJIZENO,0)=1 AND ISNULL(F.STATUS,'NIJE_FISKALIZIRAN')<>'FISKALIZIRAN'),0) Nefiskalizirani;",cn)
        {CommandTimeout = 60}; cmd.Parameters.AddWithValue("@to",tipObj); cmd.Parameters.AddWithValue("@so",sifObj);
        // Without a row the caller gets a default summary instead of an exception.
        await using var r=await cmd.ExecuteReaderAsync(); if(!await r.ReadAsync())return new RobnoDashboardSaZetak();
        // Positions 0 to 7 follow the SELECT order, so reordering the SQL columns means changing
        // these indexes.
        return new RobnoDashboardSaZetak { VrijednostZaliha=Convert.ToDouble(r.GetValue(0)), PrometDanas=Convert.ToDouble(r.GetValue(1)), RucDanas=Convert.ToDouble(r.GetValue(2)), RucMjesec=Convert.ToDouble(r.GetValue(3)), ArtikliMinus=Convert.ToInt32(r.GetValue(4)), ArtikliIspodMin=Convert.ToInt32(r.GetValue(5)), NeknjizeniDokumenti=Convert.ToInt32(r.GetValue(6)), NefiskaliziraniRacuni=Convert.ToInt32(r.GetValue(7)) };
    }
    /// <summary>
    /// Lists items with negative stock, or stock below a positive minimum. Negative stock is listed
    /// even with no minimum set, while the summary's ArtikliIspodMin requires a minimum. Items
    /// without a RobaKolicina row count as stock 0. Minus items come first, then the largest
    /// shortfall: stock 2 with minimum 10 (gap -8) comes before stock 5 with minimum 6 (gap -1).
    /// Ties are sorted by name.
    /// </summary>
    public async Task<List<RobnoDashboardArtikal>> DajArtikleZaPaznjuAsync(string tipObj,int sifObj)
    {
        await UserAccess.DemandAsync(_cs,tipObj,sifObj,RightAction.View);
        await new MinMaxNarudzbaRepository(_cs).OsigurajShemuAsync();
        var l=new List<RobnoDashboardArtikal>(); await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        await using var c=new SqlCommand(@"SELECT TOP 100 R.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),ISNULL(K.KOLICINA,0),COALESCE(M.MINKOL,R.MINKOL,0),ISNULL(K.NC,0),ISNULL(K.CIJENA,0),
CASE WHEN ISNULL(K.KOLICINA,0)<0 THEN N'MINUS' ELSE N'ISPOD MIN' END
FROM Robe R LEFT JOIN RobaKolicina K ON K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.SIFROB=R.SIFROB LEFT JOIN FinansRobaMinMax M ON M.TIPOBJ=@to AND M.SIFOBJ=@so AND M.SIFROB=R.SIFROB
WHERE ISNULL(K.KOLICINA,0)<0 OR (COALESCE(M.MINKOL,R.MINKOL,0)>0 AND ISNULL(K.KOLICINA,0)<COALESCE(M.MINKOL,R.MINKOL,0))
ORDER BY CASE WHEN ISNULL(K.KOLICINA,0)<0 THEN 0 ELSE 1 END, ISNULL(K.KOLICINA,0)-COALESCE(M.MINKOL,R.MINKOL,0),R.NAZIV",cn);
        c.Parameters.AddWithValue("@to",tipObj);c.Parameters.AddWithValue("@so",sifObj);
        // Text columns are trimmed, and Razlog is 'MINUS' or 'ISPOD MIN' as set by the CASE in the
        // query.
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())l.Add(new RobnoDashboardArtikal{SifRob=Convert.ToInt32(r.GetValue(0)),BarKod=Convert.ToString(r.GetValue(1))?.Trim()??"",Naziv=Convert.ToString(r.GetValue(2))?.Trim()??"",Jmj=Convert.ToString(r.GetValue(3))?.Trim()??"",Stanje=Convert.ToDouble(r.GetValue(4)),MinKol=Convert.ToDouble(r.GetValue(5)),Nc=Convert.ToDouble(r.GetValue(6)),Cijena=Convert.ToDouble(r.GetValue(7)),Razlog=Convert.ToString(r.GetValue(8))??""});
        return l;
    }
    /// <summary>
    /// Combines the two summary conditions with OR: unposted documents of any type other than 21,
    /// 102, 122 and 132, and posted type 101 documents that are not fiscalized where the object's
    /// SISTEM is not 'NEMA'. Newest documents come first, and at most 100 are returned. A missing
    /// fiscal setting counts as 'NEMA', and a missing status counts as not fiscalized. Iznos is the
    /// sum of the document's line amounts, each rounded to 2 decimals.
    /// </summary>
    public async Task<List<RobnoDashboardDokument>> DajDokumenteZaPaznjuAsync(string tipObj,int sifObj)
    {
        await UserAccess.DemandAsync(_cs,tipObj,sifObj,RightAction.View);
        await new FiskalizacijaRepository(_cs).OsigurajShemuAsync();
        var l=new List<RobnoDashboardDokument>(); await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        await using var c=new SqlCommand(@"SELECT TOP 100 D.TIPOBJ,D.SIFOBJ,D.TIPDOK,D.BRDOK,D.DATUM,CONVERT(varchar(20),D.BRDOK),ISNULL(K.NAZ1,''),
ISNULL((SELECT SUM(ROUND(RK.KOLICINA*RK.CIJENA,2)) FROM RobaKartica RK WHERE RK.TIPOBJ=D.TIPOBJ AND RK.SIFOBJ=D.SIFOBJ AND RK.TIPDOK=D.TIPDOK AND RK.BRDOK=D.BRDOK),0),
CASE WHEN ISNULL(D.KNJIZENO,0)=0 THEN N'NIJE KNJIŽEN' ELSE N'NIJE FISKALIZIRAN' END
FROM RobaDokument D LEFT JOIN Komitenti K ON K.TIP=D.TIPKOM AND K.SIFRA=D.KOMITID
LEFT JOIN FinansFiskalnaPostavka P ON P.TIPOBJ=D.TIPOBJ AND P.SIFOBJ=D.SIFOBJ
LEFT JOIN FinansFiskalniStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND ((D.TIPDOK NOT IN (21,102,122,132) AND ISNULL(D.KNJIZENO,0)=0) OR (D.TIPDOK=101 AND ISNULL(D.KNJIZENO,0)=1 AND ISNULL(P.SISTEM,'NEMA')<>'NEMA' AND ISNULL(F.STATUS,'NIJE_FISKALIZIRAN')<>'FISKALIZIRAN'))
ORDER BY D.DATUM DESC,D.BRDOK DESC",cn);
        c.Parameters.AddWithValue("@to",tipObj);c.Parameters.AddWithValue("@so",sifObj);
        // Datum is read with GetDateTime, so column 4 must hold a non-null date. Komitent is empty
        // when no Komitenti row matches.
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())l.Add(new RobnoDashboardDokument{TipObj=Convert.ToString(r.GetValue(0))?.Trim()??"",SifObj=Convert.ToInt32(r.GetValue(1)),TipDok=Convert.ToInt32(r.GetValue(2)),BrDok=Convert.ToInt32(r.GetValue(3)),Datum=r.GetDateTime(4),Broj=Convert.ToString(r.GetValue(5))?.Trim()??"",Komitent=Convert.ToString(r.GetValue(6))?.Trim()??"",Iznos=Convert.ToDouble(r.GetValue(7)),Problem=Convert.ToString(r.GetValue(8))??""});
        return l;
    }
}
