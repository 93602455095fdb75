/*
 * Posts one retail object's sales documents (object type 'M', document type 101) for a date range
 * into the general ledger (GK), the KIF output-VAT register and, for daily cash takings, the TKM
 * register. PregledAsync returns a read-only preview. KnjiziAsync rebuilds that preview under
 * locks and posts each row through the helper methods. Rows are either a per-day PAZAR group of
 * sales without a customer or a per-document FAKTURA to a customer. Every helper receives the same
 * open connection and transaction, so the whole period commits or rolls back as one unit.
 * EnsureSchemaAsync runs before either entry point queries anything.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Services;

/// <summary>
/// Holds only the connection string; each public call opens its own connection and passes it, with
/// its transaction, down to the static helpers.
/// </summary>
public sealed class MpPeriodicnoKnjizenjeService
{
    private readonly string _cs;
    public MpPeriodicnoKnjizenjeService(string connectionString) => _cs = connectionString;

    /// <summary>
    /// Each call first ensures the schemas of four repositories, then creates the batch header and
    /// item tables and the TKM_BROJ column when they are missing. The OBJECT_ID and COL_LENGTH
    /// guards make repeated calls harmless, which matters because both PregledAsync and KnjiziAsync
    /// call this every time. FinansMpKnjizenjeStavka references the batch table, so the batch table
    /// is created first.
    /// </summary>
    public async Task EnsureSchemaAsync()
    {
        await new FinansWpf.Data.AutomatikaRepository(_cs).EnsureSchemaAsync();
        await new FinansWpf.Data.PolovnaVozilaRepository(_cs).EnsureAsync();
        await new FinansWpf.Data.RobniSpecijalniIzvjestajiRepository(_cs).OsigurajTkmEvidencijuAsync();
        await new FinansWpf.Data.DokumentAuditRepository(_cs).OsigurajShemuAsync();
        await using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        await using var c=new SqlCommand(@"
IF OBJECT_ID('dbo.FinansMpKnjizenjeBatch','U') IS NULL
BEGIN
 CREATE TABLE dbo.FinansMpKnjizenjeBatch(
   ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
   SIFOBJ int NOT NULL, DATUMOD date NOT NULL, DATUMDO date NOT NULL,
   ODBROJA int NOT NULL, DOBROJA int NOT NULL,
   BROJRACUNA int NOT NULL, BROJPAZARA int NOT NULL, BROJFAKTURA int NOT NULL,
   UKUPNO decimal(19,2) NOT NULL,
   KORISNIK nvarchar(128) NULL,
   DATUMKNJIZENJA datetime2 NOT NULL CONSTRAINT DF_FMPB_Datum DEFAULT(SYSDATETIME())
 );
END;
IF OBJECT_ID('dbo.FinansMpKnjizenjeStavka','U') IS NULL
BEGIN
 CREATE TABLE dbo.FinansMpKnjizenjeStavka(
   ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
   BATCHID bigint NOT NULL,
   VRSTA varchar(10) NOT NULL,
   DATUM date NOT NULL,
   BRDOKOD int NOT NULL,
   BRDOKDO int NOT NULL,
   BROJRACUNA int NOT NULL,
   BRNAL int NOT NULL,
   KUFKIF_ID int NULL,
   IZNOS decimal(19,2) NOT NULL,
   CONSTRAINT FK_FMPStavka_Batch FOREIGN KEY(BATCHID) REFERENCES dbo.FinansMpKnjizenjeBatch(ID)
 );
END;
IF COL_LENGTH('dbo.FinansMpKnjizenjeStavka','TKM_BROJ') IS NULL
 ALTER TABLE dbo.FinansMpKnjizenjeStavka ADD TKM_BROJ int NULL;",cn){CommandTimeout=60}; await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs without a transaction and with lockRows false, so the figures can change before a later
    /// KnjiziAsync call; both dates are cut to their date part.
    /// </summary>
    public async Task<MpPeriodicnoPregled> PregledAsync(int sifObj, DateTime od, DateTime doDat)
    {
        await EnsureSchemaAsync();
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        return await DajPregledAsync(cn,null,sifObj,od.Date,doDat.Date,false);
    }

    /// <summary>
    /// Returns a summary message on success; every failure after the transaction starts rolls back
    /// everything written, including the batch header.
    /// </summary>
    public async Task<string> KnjiziAsync(int sifObj, DateTime od, DateTime doDat)
    {
        // The edit right on the 'M' object is demanded before any schema or data work, so a
        // refused user changes nothing.
        await UserAccess.DemandAsync(_cs, "M", sifObj, talriNix.Shared.Security.RightAction.Edit);
        await EnsureSchemaAsync();
        await using var cn=new SqlConnection(_cs); await cn.OpenAsync();
        // Serializable isolation, together with the UPDLOCK/HOLDLOCK hints in the helpers, keeps
        // the documents being posted and the MAX+1 counters stable until commit.
        await using var transaction = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // The application lock is keyed per object and owned by the transaction, so it is
            // released at commit or rollback. A second posting of the same object waits up to 15
            // seconds; a negative return code means no lock, and the method throws.
            await using (var lockCommand = new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@res,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; SELECT @r;",cn,transaction))
            { lockCommand.Parameters.AddWithValue("@res", $"FinansMPPeriod:{sifObj}"); if(Convert.ToInt32(await lockCommand.ExecuteScalarAsync())<0) throw new InvalidOperationException("Ne mogu zaključati MP knjiženje. Drugi korisnik trenutno knjiži isti objekat."); }
            // The preview is rebuilt inside the transaction with row locks, so the rows posted
            // below are exactly the rows counted here.
            var pregled = await DajPregledAsync(cn,transaction,sifObj,od.Date,doDat.Date,true);
            if(pregled.Redovi.Count==0) throw new InvalidOperationException("Nema neknjiženih MP računa u izabranom periodu.");
            long batchId;
            // The header is inserted first because every item row needs its identity value; the
            // header totals come straight from the locked preview.
            await using (var cmd=new SqlCommand(@"INSERT dbo.FinansMpKnjizenjeBatch(SIFOBJ,DATUMOD,DATUMDO,ODBROJA,DOBROJA,BROJRACUNA,BROJPAZARA,BROJFAKTURA,UKUPNO,KORISNIK)
VALUES(@s,@od,@do,@ob,@db,@br,@bp,@bf,@uk,@k); SELECT CAST(SCOPE_IDENTITY() AS bigint);",cn,transaction))
            { cmd.Parameters.AddWithValue("@s",sifObj); cmd.Parameters.AddWithValue("@od",od.Date); cmd.Parameters.AddWithValue("@do",doDat.Date); cmd.Parameters.AddWithValue("@ob",pregled.OdBroja); cmd.Parameters.AddWithValue("@db",pregled.DoBroja); cmd.Parameters.AddWithValue("@br",pregled.UkupnoRacuna); cmd.Parameters.AddWithValue("@bp",pregled.BrojPazara); cmd.Parameters.AddWithValue("@bf",pregled.BrojFaktura); cmd.Parameters.AddWithValue("@uk",R2(pregled.Ukupno)); cmd.Parameters.AddWithValue("@k",Environment.UserName); batchId=Convert.ToInt64(await cmd.ExecuteScalarAsync()); }
            int prviNal=0,zadnjiNal=0;
            // Rows are ordered by date, with PAZAR before FAKTURA on the same date, then by first
            // document number. Voucher numbers are taken as MAX+1, so they rise in this order.
            foreach(var red in pregled.Redovi.OrderBy(x=>x.Datum).ThenBy(x=>x.Vrsta=="PAZAR"?0:1).ThenBy(x=>x.OdBroja))
            {
                int nal; Sum s; int kif; int tkm;
                // The sums, GK voucher, KIF and TKM steps all filter on GK_KNJIZENO=0, so they
                // must run before OznaciPazarKnjizenAsync sets that flag. After marking, the same
                // day's documents no longer qualify.
                if(red.Vrsta=="PAZAR")
                {
                    s=await DajPazarSumAsync(cn,transaction,sifObj,red.Datum);
                    nal=await UpisiGkMpAsync(cn,transaction,sifObj,red.Datum,red.OdBroja,red.DoBroja,s,true);
                    kif=await UpisiKifPazarAsync(cn,transaction,sifObj,red.Datum,red.OdBroja,red.DoBroja,s);
                    tkm=await UpisiTkmPazarAsync(cn,transaction,sifObj,red.Datum,Environment.UserName);
                    await OznaciPazarKnjizenAsync(cn,transaction,sifObj,red.Datum,nal,kif);
                    await UpisiAuditPazarAsync(cn,transaction,sifObj,red.Datum,nal,kif,tkm);
                    await UpisiBatchStavkuAsync(cn,transaction,batchId,red,nal,kif,tkm);
                }
                else
                {
                    // A FAKTURA row covers exactly one document (OdBroja equals DoBroja), and its
                    // number is held in tkm. Its sums are re-read under lock, and the document
                    // date from those sums is used for the voucher.
                    tkm=red.OdBroja; s=await DajRacunSumAsync(cn,transaction,sifObj,tkm);
                    nal=await UpisiGkMpAsync(cn,transaction,sifObj,s.Datum,tkm,tkm,s,false);
                    // The KIF section comes back as a nullable value. The marking, audit and
                    // batch-item calls write NULL for it when it has no value, and the batch item
                    // gets no TKM number on this path.
                    int? maybeKif=await UpisiKifAsync(cn,transaction,sifObj,tkm,s);
                    await OznaciRacunKnjizenAsync(cn,transaction,sifObj,tkm,nal,maybeKif);
                    await UpisiAuditRacunAsync(cn,transaction,sifObj,tkm,nal,maybeKif);
                    await UpisiBatchStavkuAsync(cn,transaction,batchId,red,nal,maybeKif,null);
                }
                // Only the first and last voucher numbers are kept, for the final message; numbers
                // between them may belong to other postings.
                if(prviNal==0)prviNal=nal;
                zadnjiNal=nal;
            }
            // Commit happens only after every row succeeded; the catch below rolls back and
            // rethrows, so no partial period is left behind.
            await transaction.CommitAsync();
            return $"MP zaključak završen. Računi {pregled.OdBroja}–{pregled.DoBroja}; ukupno {pregled.UkupnoRacuna}. "+
                   $"Pazara po danima: {pregled.BrojPazara}; faktura kupcima: {pregled.BrojFaktura}; GK nalozi {prviNal}–{zadnjiNal}. GK i KIF su knjiženi u istoj transakciji.";
        }
        catch { await transaction.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Aggregates kartica lines per document: gross, VAT (forced to 0 when the document's PDV flag
    /// is 0), goods and service parts split on Asortimani.BEZKOL, and goods purchase value rounded
    /// per line. Only unposted 'M'/101 documents qualify: KNJIZENO=1, no GK_KNJIZENO, and not
    /// linked in FinansVoziloDokument. It then groups them into PAZAR rows and FAKTURA rows.
    /// </summary>
    private static async Task<MpPeriodicnoPregled> DajPregledAsync(SqlConnection cn,SqlTransaction tr,int sifObj,DateTime od,DateTime doDat,bool lockRows)
    {
        // The lock hint applies only to RobaDokument, which is enough to stop other transactions
        // from changing or posting these documents before commit.
        string lockHint = lockRows ? " WITH (UPDLOCK,HOLDLOCK)" : "";
        // The upper bound is the day after doDat, exclusive, so documents with a time on the last
        // day are included; a range from the 1st to the 31st takes DATUM values before the next
        // 1st.
        string sqlRacuni=$@"
SELECT D.BRDOK,D.DATUM,CASE WHEN ISNULL(D.KOMITID,0)<=0 THEN 'K' ELSE D.TIPKOM END,ISNULL(D.KOMITID,0),ISNULL(KO.NAZ1,''),ISNULL(D.UPLATA,1),ISNULL(U.Naziv,'Gotovina'),
 ISNULL(SUM({RacunSqlObracun.Gross("K")}),0) GROSS,
 CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(SUM({RacunSqlObracun.Vat("K", "ISNULL(T.PPP,0)")}),0) END TAX,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN {RacunSqlObracun.Gross("K")} ELSE 0 END),0) GOODSGROSS,
 CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN {RacunSqlObracun.Vat("K", "ISNULL(T.PPP,0)")} ELSE 0 END),0) END GOODSTAX,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.NC,2) ELSE 0 END),0) GOODSNC,
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 THEN {RacunSqlObracun.Gross("K")} ELSE 0 END),0) SERVICEGROSS
FROM dbo.RobaDokument D{lockHint}
JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID
LEFT JOIN dbo.Asortimani A ON A.SIFASORT=R.ASORTIMAN
LEFT JOIN dbo.Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
LEFT JOIN dbo.NacinUplate U ON U.UID=D.UPLATA
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND ISNULL(D.KNJIZENO,0)=1
  AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) AND ISNULL(D.KNJIZENO,0)=1 AND ISNULL(F.GK_KNJIZENO,0)=0
  AND ((ISNULL(D.KOMITID,0)<=0) OR D.KOMITID>0)
GROUP BY D.BRDOK,D.DATUM,D.TIPKOM,D.KOMITID,KO.NAZ1,D.PDV,D.UPLATA,U.Naziv
ORDER BY D.DATUM,D.BRDOK;";
        var docs=new List<(int Brdok,DateTime Datum,string TipKom,int Komit,string Naziv,int UplataId,string Uplata,decimal Gross,decimal Tax,decimal Goods,decimal GTax,decimal Nc,decimal Services)>();
        // NULL numeric columns become 0 through D. Text columns are trimmed so the comparisons
        // with "K" below match padded values.
        await using(var c=new SqlCommand(sqlRacuni,cn,tr)){c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@od",od);c.Parameters.AddWithValue("@do",doDat);await using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync())docs.Add((r.GetInt32(0),r.GetDateTime(1),r.GetString(2).Trim(),r.GetInt32(3),r.GetString(4).Trim(),Convert.ToInt32(r.GetValue(5)),r.GetString(6).Trim(),D(r,7),D(r,8),D(r,9),D(r,10),D(r,11),D(r,12)));}
        var p=new MpPeriodicnoPregled();
        // With no documents the preview keeps its defaults and an empty Redovi list, which
        // KnjiziAsync rejects as nothing to post.
        if(docs.Count==0)return p;
        // Totals cover every document fetched. Each one lands in exactly one row below: the SQL
        // turns every document without a positive customer id into type 'K'.
        p.UkupnoRacuna=docs.Count;p.OdBroja=docs.Min(x=>x.Brdok);p.DoBroja=docs.Max(x=>x.Brdok);p.Ukupno=R2(docs.Sum(x=>x.Gross));
        // Sales without a customer are grouped per calendar day. Receipts 10, 11 and 14 on one day
        // give one PAZAR row with OdBroja 10, DoBroja 14 and BrojRacuna 3; the range need not be
        // contiguous.
        foreach(var g in docs.Where(x=>x.TipKom=="K" && x.Komit<=0).GroupBy(x=>x.Datum.Date).OrderBy(x=>x.Key))
        {
            decimal gross=g.Sum(x=>x.Gross),tax=g.Sum(x=>x.Tax),goods=g.Sum(x=>x.Goods),gtax=g.Sum(x=>x.GTax),nc=g.Sum(x=>x.Nc),services=g.Sum(x=>x.Services);
            // Builds a text of gross per payment method, ordered by method name, as "name: amount"
            // pieces joined with " | ".
            string rac=string.Join(" | ",g.GroupBy(x=>new{x.UplataId,x.Uplata}).OrderBy(x=>x.Key.Uplata).Select(x=>$"{x.Key.Uplata}: {R2(x.Sum(y=>y.Gross)):N2}"));
            // Ruc is goods gross less goods VAT less purchase value: goods 117, VAT 17 and
            // purchase 70 give 30.
            p.Redovi.Add(new MpPeriodicnoRed{Vrsta="PAZAR",Datum=g.Key,OdBroja=g.Min(x=>x.Brdok),DoBroja=g.Max(x=>x.Brdok),BrojRacuna=g.Count(),
                Kupac = "Zbirni pazar fizičkih lica", Placanja=rac, Iznos=R2(gross), Pdv=R2(tax), Nabavna=R2(nc), Ruc=R2(goods-gtax-nc), Usluge=R2(services)});
        }
        // Only documents with a positive customer id become FAKTURA rows, one per document, in
        // date and number order.
        foreach(var d in docs.Where(x=>!(x.TipKom=="K" && x.Komit==0)).OrderBy(x=>x.Datum).ThenBy(x=>x.Brdok))
            if(d.Komit>0) p.Redovi.Add(new MpPeriodicnoRed{Vrsta="FAKTURA",Datum=d.Datum.Date,OdBroja=d.Brdok,DoBroja=d.Brdok,BrojRacuna=1,Kupac=$"{d.TipKom}{d.Komit} - {d.Naziv}",
                Placanja=d.Uplata,TipKom=d.TipKom,KomitId=d.Komit,Iznos=R2(d.Gross),Pdv=R2(d.Tax),Nabavna=R2(d.Nc),Ruc=R2(d.Goods-d.GTax-d.Nc),Usluge=R2(d.Services)});
        return p;
    }

    /// <summary>
    /// Recomputes one day's PAZAR totals inside the transaction under row locks instead of trusting
    /// preview figures. It adds service VAT and Duzi, the sum of quantity times DUZCIJENA, which
    /// the preview lacks. The filters match the preview's PAZAR set for that day.
    /// </summary>
    private static async Task<Sum> DajPazarSumAsync(SqlConnection cn,SqlTransaction tr,int sifObj,DateTime datum)
    {
        string sql=$@"SELECT
 ISNULL(SUM({RacunSqlObracun.Gross("K")}),0),
 ISNULL(SUM(CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE {RacunSqlObracun.Vat("K", "ISNULL(T.PPP,0)")} END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN {RacunSqlObracun.Gross("K")} ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 AND ISNULL(D.PDV,0)<>0 THEN {RacunSqlObracun.Vat("K", "ISNULL(T.PPP,0)")} ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.NC,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 THEN {RacunSqlObracun.Gross("K")} ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 AND ISNULL(D.PDV,0)<>0 THEN {RacunSqlObracun.Vat("K", "ISNULL(T.PPP,0)")} ELSE 0 END),0),
 ISNULL(SUM(ROUND(K.KOLICINA*K.DUZCIJENA,2)),0)
FROM dbo.RobaDokument D WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID LEFT JOIN dbo.Asortimani A ON A.SIFASORT=R.ASORTIMAN
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND ISNULL(D.KOMITID,0)<=0 AND ISNULL(D.KNJIZENO,0)=1
 AND D.DATUM>=@d AND D.DATUM<DATEADD(day,1,@d) AND ISNULL(D.KNJIZENO,0)=1 AND ISNULL(F.GK_KNJIZENO,0)=0;";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@d",datum.Date);await using var r=await c.ExecuteReaderAsync();
        if(!await r.ReadAsync()) throw new InvalidOperationException("Ne mogu izračunati dnevni pazar.");
        // The reader is disposed before the next command, because a SqlClient connection without
        // MARS cannot run a second command while a reader is open.
        var sum=new Sum{Gross=D(r,0),Tax=D(r,1),GoodsGross=D(r,2),GoodsTax=D(r,3),GoodsNc=D(r,4),ServiceGross=D(r,5),ServiceTax=D(r,6),Duzi=D(r,7),Datum=datum.Date};await r.DisposeAsync();
        // The object's location is later used to choose the KIF document type.
        sum.Lokacija=await DajLokacijuMpObjektaAsync(cn,tr,sifObj);
        return sum;
    }

    /// <summary>
    /// Returns the LOKACIJA of the municipality of the object's 'M' record in Komitenti. It returns
    /// -1 when there is no such record or no location.
    /// </summary>
    private static async Task<int> DajLokacijuMpObjektaAsync(SqlConnection cn, SqlTransaction tr, int sifObj)
    {
        const string sql=@"SELECT ISNULL(CONVERT(int,O.LOKACIJA),-1)
FROM dbo.Komitenti M
LEFT JOIN dbo.Opstine O ON O.SIFRA=M.SIFOPST
WHERE M.TIP='M' AND M.SIFRA=@s";
        await using var c=new SqlCommand(sql,cn,tr);
        c.Parameters.AddWithValue("@s",sifObj);
        var x=await c.ExecuteScalarAsync();
        return x==null || x==DBNull.Value ? -1 : Convert.ToInt32(x);
    }

    /// <summary>
    /// Re-reads one customer document under lock and throws if it is no longer unposted or no
    /// longer has a positive customer. It reads the customer's account, VAT flag and municipality
    /// location, and uses DATUM when FAKDAT is NULL. A missing customer account comes back as '0',
    /// which IsZero treats as unset.
    /// </summary>
    private static async Task<Sum> DajRacunSumAsync(SqlConnection cn,SqlTransaction tr,int sifObj,int brDok)
    {
        string sql=$@"SELECT D.DATUM,D.FAKDAT,ISNULL(D.BRFAK,''),D.TIPKOM,D.KOMITID,ISNULL(KO.NAZ1,''),ISNULL(KO.KONTO,'0'),ISNULL(KO.PDV,0),ISNULL(CONVERT(int,O.LOKACIJA),-1),ISNULL(D.UPLATA,1),ISNULL(U.Naziv,'Gotovina'),
 ISNULL(SUM({RacunSqlObracun.Gross("K")}),0),
 ISNULL(SUM(CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE {RacunSqlObracun.Vat("K", "ISNULL(T.PPP,0)")} END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN {RacunSqlObracun.Gross("K")} ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 AND ISNULL(D.PDV,0)<>0 THEN {RacunSqlObracun.Vat("K", "ISNULL(T.PPP,0)")} ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=0 THEN ROUND(K.KOLICINA*K.NC,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 THEN {RacunSqlObracun.Gross("K")} ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN ISNULL(A.BEZKOL,0)=1 AND ISNULL(D.PDV,0)<>0 THEN {RacunSqlObracun.Vat("K", "ISNULL(T.PPP,0)")} ELSE 0 END),0),
 ISNULL(SUM(ROUND(K.KOLICINA*K.DUZCIJENA,2)),0)
FROM dbo.RobaDokument D WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
JOIN dbo.Robe R ON R.SIFROB=K.SIFROB LEFT JOIN dbo.Tarife T ON T.SIFTAR=R.TARID LEFT JOIN dbo.Asortimani A ON A.SIFASORT=R.ASORTIMAN
LEFT JOIN dbo.Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID LEFT JOIN dbo.Opstine O ON O.SIFRA=KO.SIFOPST
LEFT JOIN dbo.NacinUplate U ON U.UID=D.UPLATA
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND D.BRDOK=@b AND D.KOMITID>0 AND ISNULL(D.KNJIZENO,0)=1 AND ISNULL(F.GK_KNJIZENO,0)=0
GROUP BY D.DATUM,D.FAKDAT,D.BRFAK,D.TIPKOM,D.KOMITID,KO.NAZ1,KO.KONTO,KO.PDV,O.LOKACIJA,D.UPLATA,U.Naziv;";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@b",brDok);await using var r=await c.ExecuteReaderAsync();
        if(!await r.ReadAsync()) throw new InvalidOperationException($"MP račun {brDok} više nije raspoloživ za knjiženje.");
        return new Sum{Datum=r.GetDateTime(0),FakDat=r.IsDBNull(1)?r.GetDateTime(0):r.GetDateTime(1),BrFak=r.GetString(2).Trim(),TipKom=r.GetString(3).Trim(),KomitId=r.GetInt32(4),Kupac=r.GetString(5).Trim(),KontoKup=r.GetString(6).Trim(),KomitentPdv=Convert.ToInt32(r.GetValue(7))!=0,Lokacija=Convert.ToInt32(r.GetValue(8)),UplataId=Convert.ToInt32(r.GetValue(9)),NacinUplate=r.GetString(10).Trim(),Gross=D(r,11),Tax=D(r,12),GoodsGross=D(r,13),GoodsTax=D(r,14),GoodsNc=D(r,15),ServiceGross=D(r,16),ServiceTax=D(r,17),Duzi=D(r,18)};
    }

    /// <summary>
    /// Builds the voucher lines and hands them to UpisiNalogAsync. Debits hold the payment (or
    /// customer) amount plus the calculated VAT, margin and purchase value. Credits hold net goods
    /// revenue, net service revenue, VAT payable and the goods gross taken out of stock. Example:
    /// gross 117, goods VAT 17, purchase 70 and no services give debits 117+17+30+70 and credits
    /// 100+17+117, both 234.
    /// </summary>
    private static async Task<int> UpisiGkMpAsync(SqlConnection cn,SqlTransaction tr,int sifObj,DateTime datum,int odBr,int doBr,Sum s,bool pazar)
    {
        // The stock account is the object's own KONTO from Komitenti; when that is unset,
        // automation setting 1 is used.
        string kontoObj=await AnalitickiKonto(cn,tr,"M",sifObj,"KONTO");if(IsZero(kontoObj))kontoObj=await AutoKonto(cn,tr,1);
        decimal goodsNet=R2(s.GoodsGross-s.GoodsTax), serviceNet=R2(s.ServiceGross-s.ServiceTax), ruc=R2(goodsNet-s.GoodsNc);
        var rows=new List<GkRed>();
        // For a daily pazar the debit side is one line per payment method, using the method totals
        // from DajPazarPlacanjaAsync rather than s.Gross.
        if(pazar)
        {
            foreach(var pl in await DajPazarPlacanjaAsync(cn,tr,sifObj,datum))
            {
                string kp=await DajKontoPlacanjaAsync(cn,tr,pl.UplataId,pl.Naziv,pl.Gotovinsko,true);
                Add(rows,kp,"M",sifObj,pl.Iznos,0,$"{pl.Naziv} - dnevni pazar");
            }
        }
        else if(JeVirman(s.NacinUplate))
        {
            // A transfer-like payment debits the customer's own account, falling back to
            // automation setting 15, with the customer as the analytic.
            string kupKonto=s.KontoKup; if(IsZero(kupKonto))kupKonto=await AutoKonto(cn,tr,15);
            Add(rows,kupKonto,s.TipKom,s.KomitId,s.Gross,0,s.Kupac);
        }
        else
        {
            // Other payment methods debit the payment account, with the store object as the
            // analytic.
            string kp=await DajKontoPlacanjaAsync(cn,tr,s.UplataId,s.NacinUplate,false,false);
            Add(rows,kp,"M",sifObj,s.Gross,0,$"{s.Kupac} - {s.NacinUplate}");
        }
        // Abs returns true only for amounts above half a cent, so zero revenue, VAT or margin
        // lines are not written at all.
        if(Abs(goodsNet))Add(rows,await AutoKonto(cn,tr,9),"M",sifObj,0,goodsNet,"Prihod maloprodaje");
        if(Abs(serviceNet))Add(rows,await AutoKonto(cn,tr,33),"M",sifObj,0,serviceNet,"Prihod usluga");
        if(Abs(s.Tax))Add(rows,await AutoKonto(cn,tr,11),"M",sifObj,0,s.Tax,"Obaveza za PDV MP");
        // The goods credit at gross, and the VAT, margin and purchase debits that follow it, are
        // written only when goods were sold.
        if(Abs(s.GoodsGross)){Add(rows,kontoObj,"M",sifObj,0,s.GoodsGross,"Roba u prodavnici");
            if(Abs(s.GoodsTax))Add(rows,await AutoKonto(cn,tr,6),"M",sifObj,s.GoodsTax,0,"Ukalkulisani PDV");
            if(Abs(ruc))Add(rows,await AutoKonto(cn,tr,5),"M",sifObj,ruc,0,"Ukalkulisani RUC");
            if(Abs(s.GoodsNc))Add(rows,await AutoKonto(cn,tr,13),"M",sifObj,s.GoodsNc,0,"Nabavna vrijednost prodate robe");}
        // This text becomes the voucher note and the brojdok of every GK line, after truncation to
        // the column widths.
        string doc=pazar?$"PAZAR {datum:dd.MM.yyyy} (računi {odBr}-{doBr})":$"M{sifObj}/101-{odBr}";
        return await UpisiNalogAsync(cn,tr,datum,doc,odBr,doBr,rows,pazar?"Dnevni pazar maloprodaje":"MP faktura kupcu");
    }


    /// <summary>
    /// Returns one row per payment method for the day's customerless documents, each with its gross
    /// total. The inner derived table sums gross per document first. A missing GOTOVINSKO flag
    /// counts as cash only for method 1. An empty result throws, because a pazar voucher needs at
    /// least one debit line.
    /// </summary>
    private static async Task<List<PlacanjeRed>> DajPazarPlacanjaAsync(SqlConnection cn,SqlTransaction tr,int sifObj,DateTime datum)
    {
        string sql=@"SELECT ISNULL(D.UPLATA,1),ISNULL(U.Naziv,'Gotovina'),ISNULL(U.GOTOVINSKO,CASE WHEN ISNULL(D.UPLATA,1)=1 THEN 1 ELSE 0 END),
 ISNULL(SUM(X.IZNOS),0)
FROM dbo.RobaDokument D WITH(UPDLOCK,HOLDLOCK)
JOIN (SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SUM(" + RacunSqlObracun.Gross("K") + @") IZNOS FROM dbo.RobaKartica K GROUP BY TIPOBJ,SIFOBJ,TIPDOK,BRDOK) X
  ON X.TIPOBJ=D.TIPOBJ AND X.SIFOBJ=D.SIFOBJ AND X.TIPDOK=D.TIPDOK AND X.BRDOK=D.BRDOK
LEFT JOIN dbo.NacinUplate U ON U.UID=D.UPLATA
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND ISNULL(D.KOMITID,0)<=0 AND ISNULL(D.KNJIZENO,0)=1
  AND D.DATUM>=@d AND D.DATUM<DATEADD(day,1,@d) AND ISNULL(D.KNJIZENO,0)=1 AND ISNULL(F.GK_KNJIZENO,0)=0
GROUP BY D.UPLATA,U.Naziv,U.GOTOVINSKO
ORDER BY U.Naziv;";
        var ret=new List<PlacanjeRed>();
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@d",datum.Date);await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())ret.Add(new PlacanjeRed(Convert.ToInt32(r.GetValue(0)),r.GetString(1).Trim(),Convert.ToInt32(r.GetValue(2))!=0,D(r,3)));
        if(ret.Count==0)throw new InvalidOperationException("Nema prometa po načinu plaćanja za dnevni pazar.");
        return ret;
    }
    /// <summary>
    /// Maps a payment method to an automation account in this order: method 6 gives setting 40;
    /// method 7 gives 41 for pazar and 15 otherwise; a cash flag or method 1 gives 8; a
    /// transfer-like name gives 41 or 15; anything else gives 42.
    /// </summary>
    private static async Task<string> DajKontoPlacanjaAsync(SqlConnection cn,SqlTransaction tr,int uplataId,string naziv,bool gotovinsko,bool pazar)
    {
        if(uplataId==6)return await AutoKonto(cn,tr,40);
        if(uplataId==7)return await AutoKonto(cn,tr,pazar?41:15);
        if(gotovinsko||uplataId==1)return await AutoKonto(cn,tr,8);
        if(JeVirman((naziv??"").Trim().ToLowerInvariant()))return await AutoKonto(cn,tr,pazar?41:15);
        return await AutoKonto(cn,tr,42);
    }
    /// <summary>
    /// Matches the lowercased name against substrings, so "Žiro račun" and "Virman" both count as
    /// transfer-like.
    /// </summary>
    private static bool JeVirman(string naziv)
    {
        string n=(naziv??"").Trim().ToLowerInvariant();
        return n.Contains("virman")||n.Contains("transakc")||n.Contains("banka")||n.Contains("račun")||n.Contains("racun")||n.Contains("žir")||n.Contains("zir");
    }
    /// <summary>
    /// Gives a day's pazar a TKM number that is sequential per object and year. It reuses an
    /// existing numbered entry with the same source key, so reposting a day does not consume a new
    /// number. The daily totals come from the rows that the dajTK procedure returns.
    /// </summary>
    private static async Task<int> UpisiTkmPazarAsync(SqlConnection cn,SqlTransaction tr,int sifObj,DateTime datum,string korisnik)
    {
        // One source key per day, formatted as P:yyyyMMdd, identifies the pazar entry within the
        // object and year.
        string sourceKey=$"P:{datum:yyyyMMdd}";
        // This lock is keyed on object and year, separate from the period lock in KnjiziAsync. A
        // timeout raises error 51000 from SQL.
        await using(var lk=new SqlCommand("DECLARE @x int; EXEC @x=sp_getapplock @Resource=@r,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; IF @x<0 THROW 51000,'Ne mogu zaključati TKM brojač.',1;",cn,tr)){lk.Parameters.AddWithValue("@r",$"FinansTKM|M|{sifObj}|{datum.Year}");await lk.ExecuteNonQueryAsync();}
        long? postojeciId=null;int? postojeciBroj=null;
        await using(var lk=new SqlCommand("SELECT TOP 1 ID,TKM_BROJ FROM dbo.FinansTKMEvidencija WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g AND SOURCE_KEY=@sk",cn,tr)){lk.Parameters.AddWithValue("@so",sifObj);lk.Parameters.AddWithValue("@g",datum.Year);lk.Parameters.AddWithValue("@sk",sourceKey);await using var rr=await lk.ExecuteReaderAsync();if(await rr.ReadAsync()){postojeciId=rr.GetInt64(0);if(!rr.IsDBNull(1))postojeciBroj=rr.GetInt32(1);}}
        // A found entry whose TKM_BROJ is NULL falls through. That entry is later filled in rather
        // than duplicated.
        if(postojeciBroj.HasValue)return postojeciBroj.Value;

        decimal ulaz=0,izlaz=0,rabat=0;bool nadjen=false;
        await using(var lk=new SqlCommand("dajTK",cn,tr){CommandType=CommandType.StoredProcedure,CommandTimeout=60}){
            lk.Parameters.AddWithValue("@tipObj","M");lk.Parameters.AddWithValue("@sifObj",sifObj);
            await using var rr=await lk.ExecuteReaderAsync();
            // dajTK is read in full, and filtering happens here: only rows dated that day with
            // BRDOK 0 and TIPDOK 101 or 103 contribute their ULAZ, IZLAZ and rabatkm.
            while(await rr.ReadAsync()){var dt=Convert.ToDateTime(rr["DATUM"]);var tip=Convert.ToInt32(rr["TIPDOK"]);var br=Convert.ToInt32(rr["BRDOK"]);if(dt.Date==datum.Date&&br==0&&(tip==101||tip==103)){nadjen=true;ulaz+=Convert.ToDecimal(rr["ULAZ"]);izlaz+=Convert.ToDecimal(rr["IZLAZ"]);rabat+=Convert.ToDecimal(rr["rabatkm"]);}}
        }
        if(!nadjen)throw new InvalidOperationException($"Za {datum:dd.MM.yyyy} nema zbirnog pazara u dajTK, pa TKM nije moguće zaključiti.");

        int broj;
        // When the counter row is missing, it is seeded from the highest TKM_BROJ already recorded
        // for that year: a maximum of 41 inserts a counter of 42 and returns 42. Otherwise the
        // counter is incremented and the old value plus one is returned.
        await using(var lk=new SqlCommand(@"DECLARE @z int;
SELECT @z=ZADNJIBROJ FROM dbo.FinansTKMBrojac WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g;
IF @z IS NULL BEGIN SELECT @z=ISNULL(MAX(TKM_BROJ),0) FROM dbo.FinansTKMEvidencija WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g; INSERT dbo.FinansTKMBrojac(TIPOBJ,SIFOBJ,GODINA,ZADNJIBROJ) VALUES('M',@so,@g,@z+1); SELECT @z+1; END
ELSE BEGIN UPDATE dbo.FinansTKMBrojac SET ZADNJIBROJ=ZADNJIBROJ+1 WHERE TIPOBJ='M' AND SIFOBJ=@so AND GODINA=@g; SELECT @z+1; END",cn,tr)){lk.Parameters.AddWithValue("@so",sifObj);lk.Parameters.AddWithValue("@g",datum.Year);broj=Convert.ToInt32(await lk.ExecuteScalarAsync());}
        string opis=$"M{sifObj}/101-PAZAR {datum:dd.MM.yyyy}";
        // The update only touches the entry while its TKM_BROJ is still NULL.
        if(postojeciId!=null) await using(var lk=new SqlCommand("UPDATE dbo.FinansTKMEvidencija SET TKM_BROJ=@b,STATUS='KNJIZENO',KORISNIK=@kor WHERE ID=@id AND TKM_BROJ IS NULL",cn,tr)){lk.Parameters.AddWithValue("@b",broj);lk.Parameters.AddWithValue("@kor",korisnik??"");lk.Parameters.AddWithValue("@id",postojeciId.Value);await lk.ExecuteNonQueryAsync();}
        else await using(var lk=new SqlCommand(@"INSERT dbo.FinansTKMEvidencija(TIPOBJ,SIFOBJ,GODINA,TKM_BROJ,SOURCE_KEY,TIPDOK,BRDOK,DATUM,ULAZ,IZLAZ,RABATKM,OPIS,KOMITENT,STATUS,KORISNIK)
VALUES('M',@so,@g,@b,@sk,101,0,@d,@u,@i,@r,@o,@k,'KNJIZENO',@kor)",cn,tr)){lk.Parameters.AddWithValue("@so",sifObj);lk.Parameters.AddWithValue("@g",datum.Year);lk.Parameters.AddWithValue("@b",broj);lk.Parameters.AddWithValue("@sk",sourceKey);lk.Parameters.AddWithValue("@d",datum.Date);lk.Parameters.AddWithValue("@u",ulaz);lk.Parameters.AddWithValue("@i",izlaz);lk.Parameters.AddWithValue("@r",rabat);lk.Parameters.AddWithValue("@o",opis);lk.Parameters.AddWithValue("@k","Fizička lica - dnevni pazar");lk.Parameters.AddWithValue("@kor",korisnik??"");await lk.ExecuteNonQueryAsync();}
        return broj;
    }

    /// <summary>
    /// Writes one output-register ('I') row for the whole day: customer 'K' 0, base equal to gross
    /// less VAT. It returns the KIF section number, not a row id, and callers store that value in
    /// KUFKIF_ID.
    /// </summary>
    private static async Task<int> UpisiKifPazarAsync(SqlConnection cn,SqlTransaction tr,int sifObj,DateTime datum,int odBr,int doBr,Sum s)
    {
        int dio=await DajIliKreirajKifDioAsync(cn,tr,sifObj,datum.Year); int rbr=await SljedeciKifRbrAsync(cn,tr,sifObj,dio);
        // Type "G" is used whenever it exists; otherwise the type is chosen as for a customer
        // without VAT registration.
        string tipFak=await TipFakturePostoji(cn,tr,"G")?"G":await DajTipFaktureAsync(cn,tr,false,s.Lokacija);
        string brf=$"PAZAR M{sifObj} {datum:dd.MM.yyyy} {odBr}-{doBr}"; brf=await SkratiZaKolonuAsync(cn,tr,"dbo.KufKifKartica","BRFAK",brf);
        await using var c=new SqlCommand(@"INSERT dbo.KufKifKartica
(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM)
VALUES('I','M',@s,@dio,@r,@tf,@df,@bf,'K',0,@os,@pdv,@sa,0,0,@dat)",cn,tr);
        c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@dio",dio);c.Parameters.AddWithValue("@r",rbr);c.Parameters.AddWithValue("@tf",tipFak);
        c.Parameters.AddWithValue("@df",datum.Date);c.Parameters.AddWithValue("@bf",brf);
        c.Parameters.AddWithValue("@os",R2(s.Gross-s.Tax));c.Parameters.AddWithValue("@pdv",R2(s.Tax));c.Parameters.AddWithValue("@sa",R2(s.Gross));c.Parameters.AddWithValue("@dat",datum.Date);
        await c.ExecuteNonQueryAsync();return dio;
    }

    /// <summary>
    /// Writes one KIF row for a customer document with the customer's type and id.
    /// talriNix_RobniDokument is set to the same M{object}/101-{number} key as BRFAK. The
    /// unlinked-KIF check runs before the insert, and the method returns the section number.
    /// </summary>
    private static async Task<int?> UpisiKifAsync(SqlConnection cn,SqlTransaction tr,int sifObj,int brDok,Sum s)
    {
        int dio=await DajIliKreirajKifDioAsync(cn,tr,sifObj,s.Datum.Year); int rbr=await SljedeciKifRbrAsync(cn,tr,sifObj,dio);
        string tipFak=await DajTipFaktureAsync(cn,tr,s.KomitentPdv,s.Lokacija);string brf=$"M{sifObj}/101-{brDok}";decimal rabat=R2(s.Duzi-s.Gross);
        brf=await SkratiZaKolonuAsync(cn,tr,"dbo.KufKifKartica","BRFAK",brf);
        await AutomatskoKnjizenjeService.ProvjeriDaNemaNepovezanogKifAsync(cn,tr,"M",sifObj,brf);
        await using var c=new SqlCommand(@"INSERT dbo.KufKifKartica(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM,talriNix_RobniDokument)
VALUES('I','M',@s,@dio,@r,@tf,@df,@bf,@tk,@sk,@os,@pdv,@sa,0,0,@dat,@owner)",cn,tr);
        c.Parameters.AddWithValue("@owner",$"M{sifObj}/101-{brDok}");
        c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@dio",dio);c.Parameters.AddWithValue("@r",rbr);c.Parameters.AddWithValue("@tf",tipFak);
        c.Parameters.AddWithValue("@df",s.Datum);c.Parameters.AddWithValue("@bf",brf);
        c.Parameters.AddWithValue("@tk",s.TipKom);c.Parameters.AddWithValue("@sk",s.KomitId);c.Parameters.AddWithValue("@os",R2(s.Gross-s.Tax));
        c.Parameters.AddWithValue("@pdv",R2(s.Tax));c.Parameters.AddWithValue("@sa",R2(s.Gross));c.Parameters.AddWithValue("@rab",rabat);c.Parameters.AddWithValue("@dat",s.Datum);
        await c.ExecuteNonQueryAsync();return dio;
    }



    /// <summary>
    /// Candidate types are tried in order. Location 3 tries I, R, N, O; a VAT-registered customer
    /// tries R, N, G, O; others try N, R, G, O. Next comes the configured type for retail document
    /// 101, then the alphabetically first 'I' type. It throws only when no 'I' type exists at all.
    /// </summary>
    private static async Task<string> DajTipFaktureAsync(SqlConnection cn,SqlTransaction tr,bool pdv,int lokacija)
    {
        string[] kandidati=lokacija==3?new[]{"I","R","N","O"}:pdv?new[]{"R","N","G","O"}:new[]{"N","R","G","O"};
        foreach(var t in kandidati)if(await TipFakturePostoji(cn,tr,t))return t;
        const string sql="SELECT TOP 1 RTRIM(TIPKUFKIF) FROM dbo.KufKifTipUlaznogDokumenta WHERE TIP='I' AND TIPOBJ='M' AND TIPULAZ=101 ORDER BY TIPKUFKIF";
        await using(var c=new SqlCommand(sql,cn,tr)){var v=await c.ExecuteScalarAsync();if(v!=null&&v!=DBNull.Value){string t=v.ToString().Trim();if(await TipFakturePostoji(cn,tr,t))return t;}}
        await using var c2=new SqlCommand("SELECT TOP 1 RTRIM(TIPFAK) FROM dbo.KufKifTipFakture WHERE TIP='I' ORDER BY TIPFAK",cn,tr);
        var x=await c2.ExecuteScalarAsync();if(x==null||x==DBNull.Value)throw new InvalidOperationException("Nema tipa fakture za KIF.");return x.ToString().Trim();
    }
    private static async Task<bool> TipFakturePostoji(SqlConnection cn,SqlTransaction tr,string tf)
    {
        const string sql="SELECT COUNT(*) FROM dbo.KufKifTipFakture WHERE TIP='I' AND TIPFAK=@f";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@f",tf);object? o=await c.ExecuteScalarAsync();return Convert.ToInt32(o)>0;
    }

    /// <summary>
    /// Returns the highest existing KIF section of the object regardless of year. Only when none
    /// exists does it create section 1, with the year used solely in its description.
    /// </summary>
    private static async Task<int> DajIliKreirajKifDioAsync(SqlConnection cn,SqlTransaction tr,int sifObj,int godina)
    {
        await using(var c=new SqlCommand("SELECT MAX(DIO) FROM dbo.KufKifDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIP='I' AND TIPOBJ='M' AND SIFOBJ=@s",cn,tr)){c.Parameters.AddWithValue("@s",sifObj);object? o=await c.ExecuteScalarAsync();if(o!=null && o!=DBNull.Value)return Convert.ToInt32(o);}        await using var c2=new SqlCommand("INSERT dbo.KufKifDokument(TIP,TIPOBJ,SIFOBJ,DIO,OPIS) VALUES('I','M',@s,1,@p)",cn,tr);c2.Parameters.AddWithValue("@s",sifObj);c2.Parameters.AddWithValue("@p",$"Automatski KIF MP {godina}");await c2.ExecuteNonQueryAsync();return 1;
    }
    /// <summary>
    /// The next row number in the section is MAX+1 held under lock until commit: an existing
    /// maximum of 57 gives 58, an empty section gives 1.
    /// </summary>
    private static async Task<int> SljedeciKifRbrAsync(SqlConnection cn,SqlTransaction tr,int sifObj,int dio)
    {
        const string sql="SELECT ISNULL(MAX(RBR),0)+1 FROM dbo.KufKifKartica WITH(UPDLOCK,HOLDLOCK) WHERE TIP='I' AND TIPOBJ='M' AND SIFOBJ=@s AND DIO=@d";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@d",dio);object? o=await c.ExecuteScalarAsync();return Convert.ToInt32(o);
    }

    /// <summary>
    /// Both statements select the same unposted customerless documents of the day. The first sets
    /// BRNALDOK, which does not change the filter, so the MERGE still sees the same set. The MERGE
    /// then updates or inserts their status with GK_KNJIZENO=1, which removes them from later
    /// queries.
    /// </summary>
    private static async Task OznaciPazarKnjizenAsync(SqlConnection cn,SqlTransaction tr,int sifObj,DateTime datum,int brNal,int kifDio)
    {
        const string sql=@"UPDATE D SET BRNALDOK=@n
FROM dbo.RobaDokument D
LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND ISNULL(D.KOMITID,0)<=0
  AND D.DATUM>=@d AND D.DATUM<DATEADD(day,1,@d) AND ISNULL(D.KNJIZENO,0)=1 AND ISNULL(F.GK_KNJIZENO,0)=0;
MERGE dbo.DokumentFinansijskiStatus AS T USING(
 SELECT D.TIPOBJ,D.SIFOBJ,D.TIPDOK,D.BRDOK FROM dbo.RobaDokument D
 LEFT JOIN dbo.DokumentFinansijskiStatus F ON F.TIPOBJ=D.TIPOBJ AND F.SIFOBJ=D.SIFOBJ AND F.TIPDOK=D.TIPDOK AND F.BRDOK=D.BRDOK
 WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND ISNULL(D.KOMITID,0)<=0
   AND D.DATUM>=@d AND D.DATUM<DATEADD(day,1,@d) AND ISNULL(D.KNJIZENO,0)=1 AND ISNULL(F.GK_KNJIZENO,0)=0
) S ON T.TIPOBJ=S.TIPOBJ AND T.SIFOBJ=S.SIFOBJ AND T.TIPDOK=S.TIPDOK AND T.BRDOK=S.BRDOK
WHEN MATCHED THEN UPDATE SET GK_KNJIZENO=1,BRNAL=@n,KUFKIF_KNJIZENO=1,KUFKIF_TIP='KIF',KUFKIF_ID=@kid,LASTERROR=NULL,UPDATED=SYSDATETIME()
WHEN NOT MATCHED THEN INSERT(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,KUFKIF_KNJIZENO,KUFKIF_TIP,KUFKIF_ID,GK_KNJIZENO,BRNAL) VALUES(S.TIPOBJ,S.SIFOBJ,S.TIPDOK,S.BRDOK,1,'KIF',@kid,1,@n);";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@d",datum.Date);c.Parameters.AddWithValue("@n",brNal);c.Parameters.AddWithValue("@kid",kifDio);await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates the status row if missing, then marks it posted. With no KIF section,
    /// KUFKIF_KNJIZENO becomes 0 and KUFKIF_TIP NULL.
    /// </summary>
    private static async Task OznaciRacunKnjizenAsync(SqlConnection cn,SqlTransaction tr,int sifObj,int brDok,int brNal,int? kifDio)
    {
        const string sql=@"IF NOT EXISTS(SELECT 1 FROM dbo.DokumentFinansijskiStatus WHERE TIPOBJ='M' AND SIFOBJ=@s AND TIPDOK=101 AND BRDOK=@b) INSERT dbo.DokumentFinansijskiStatus(TIPOBJ,SIFOBJ,TIPDOK,BRDOK) VALUES('M',@s,101,@b);
UPDATE dbo.DokumentFinansijskiStatus SET GK_KNJIZENO=1,BRNAL=@n,KUFKIF_KNJIZENO=@kk,KUFKIF_TIP=CASE WHEN @kk=1 THEN 'KIF' ELSE NULL END,KUFKIF_ID=@id,LASTERROR=NULL,UPDATED=SYSDATETIME() WHERE TIPOBJ='M' AND SIFOBJ=@s AND TIPDOK=101 AND BRDOK=@b;
UPDATE dbo.RobaDokument SET BRNALDOK=@n WHERE TIPOBJ='M' AND SIFOBJ=@s AND TIPDOK=101 AND BRDOK=@b;";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@b",brDok);c.Parameters.AddWithValue("@n",brNal);c.Parameters.AddWithValue("@kk",kifDio!=null);c.Parameters.AddWithValue("@id",kifDio==null?DBNull.Value:kifDio.Value);await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Writes one audit row for every customerless, non-vehicle document of that day. This filter
    /// has no KNJIZENO or GK_KNJIZENO condition, so it still matches after the documents have been
    /// marked. Style 104 formats the date as dd.mm.yyyy.
    /// </summary>
    private static async Task UpisiAuditPazarAsync(SqlConnection cn,SqlTransaction tr,int sifObj,DateTime datum,int brNal,int kifDio,int tkmBroj)
    {
        const string sql=@"INSERT dbo.FinansDokumentAudit(OPERACIJAID,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DOGADJAJ,STATUS,KORISNIKID,KORISNIK,DETALJ)
SELECT NEWID(),'M',D.SIFOBJ,D.TIPDOK,D.BRDOK,N'MP_DNEVNI_ZAKLJUCAK',N'USPJEH',NULL,@kor,
       CONCAT(N'Dnevni pazar ',CONVERT(nvarchar(10),@d,104),N'; GK nalog ',@n,N'; KIF dio ',@k,N'; TKM broj ',@t)
FROM dbo.RobaDokument D
WHERE NOT EXISTS(SELECT 1 FROM dbo.FinansVoziloDokument VV WHERE VV.TIPOBJ=D.TIPOBJ AND VV.SIFOBJ=D.SIFOBJ AND VV.TIPDOK=D.TIPDOK AND VV.BRDOK=D.BRDOK) AND D.TIPOBJ='M' AND D.SIFOBJ=@s AND D.TIPDOK=101 AND ISNULL(D.KOMITID,0)<=0
  AND D.DATUM>=@d AND D.DATUM<DATEADD(day,1,@d);";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@d",datum.Date);
        c.Parameters.AddWithValue("@n",brNal);c.Parameters.AddWithValue("@k",kifDio);c.Parameters.AddWithValue("@t",tkmBroj);
        c.Parameters.AddWithValue("@kor",Environment.UserName);await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A missing KIF section appears as "-" in the detail text.
    /// </summary>
    private static async Task UpisiAuditRacunAsync(SqlConnection cn,SqlTransaction tr,int sifObj,int brDok,int brNal,int? kifDio)
    {
        const string sql=@"INSERT dbo.FinansDokumentAudit(OPERACIJAID,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DOGADJAJ,STATUS,KORISNIKID,KORISNIK,DETALJ)
VALUES(NEWID(),'M',@s,101,@b,N'MP_DNEVNI_ZAKLJUCAK',N'USPJEH',NULL,@kor,CONCAT(N'GK nalog ',@n,N'; KIF dio ',COALESCE(CONVERT(nvarchar(20),@k),N'-')));";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@b",brDok);c.Parameters.AddWithValue("@n",brNal);c.Parameters.AddWithValue("@k",kifDio==null?DBNull.Value:kifDio.Value);c.Parameters.AddWithValue("@kor",Environment.UserName);await c.ExecuteNonQueryAsync();
    }

    private static async Task UpisiBatchStavkuAsync(SqlConnection cn,SqlTransaction tr,long batchId,MpPeriodicnoRed red,int brNal,int? kif,int? tkmBroj)
    {
        const string sql=@"INSERT dbo.FinansMpKnjizenjeStavka(BATCHID,VRSTA,DATUM,BRDOKOD,BRDOKDO,BROJRACUNA,BRNAL,KUFKIF_ID,TKM_BROJ,IZNOS) VALUES(@id,@v,@d,@o,@do,@br,@n,@k,@t,@i)";
        await using var c=new SqlCommand(sql,cn,tr);c.Parameters.AddWithValue("@id",batchId);c.Parameters.AddWithValue("@v",red.Vrsta);c.Parameters.AddWithValue("@d",red.Datum);
        c.Parameters.AddWithValue("@o",red.OdBroja);c.Parameters.AddWithValue("@do",red.DoBroja);c.Parameters.AddWithValue("@br",red.BrojRacuna);
        c.Parameters.AddWithValue("@n",brNal);c.Parameters.AddWithValue("@k",kif==null?DBNull.Value:kif.Value);c.Parameters.AddWithValue("@t",tkmBroj==null?DBNull.Value:tkmBroj.Value);c.Parameters.AddWithValue("@i",R2(red.Iznos));await c.ExecuteNonQueryAsync();
    }


    /// <summary>
    /// Drops zero lines and requires rounded debits to equal rounded credits exactly. It then takes
    /// the next voucher number across all of OpisNaloga, writes the header of type 'ROB' with the
    /// date as both period bounds, and writes lines numbered from 1. It returns the voucher number.
    /// </summary>
    private static async Task<int> UpisiNalogAsync(SqlConnection cn,SqlTransaction tr,DateTime datum,string doc,int odBr,int doBr,List<GkRed> rows,string naziv)
    {
        rows=rows.Where(x=>Abs(x.Duguje)||Abs(x.Potrazuje)).ToList(); if(rows.Count==0)throw new InvalidOperationException("Nema GK stavki za MP knjiženje.");
        decimal sumaDug=rows.Sum(x=>R2(x.Duguje));decimal sumaPot=rows.Sum(x=>R2(x.Potrazuje));decimal razlika=Math.Abs(sumaDug-sumaPot);
        if(razlika!=0)throw new InvalidOperationException($"MP GK nalog nije u ravnoteži: duguje {sumaDug:N2}, potražuje {sumaPot:N2}, razlika {razlika:N2} KM.");
        // MAX+1 is read under UPDLOCK/HOLDLOCK, so a concurrent poster waits for this transaction
        // instead of taking the same number.
        await using var q=new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga WITH(UPDLOCK,HOLDLOCK)",cn,tr);int br=Convert.ToInt32(await q.ExecuteScalarAsync());
        string nalogOpis=await SkratiZaKolonuAsync(cn,tr,"dbo.OpisNaloga","OPIS",naziv);
        string nalogNapomena=await SkratiZaKolonuAsync(cn,tr,"dbo.OpisNaloga","NAPOMENA",doc);
        await using var h=new SqlCommand("INSERT dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,ODDAT,DODAT,NAPOMENA) VALUES(@b,@dt,@op,'ROB',@od,@do,@dt,@dt,@nap)",cn,tr);
        h.Parameters.AddWithValue("@b",br);h.Parameters.AddWithValue("@dt",datum);h.Parameters.AddWithValue("@op",nalogOpis);
        h.Parameters.AddWithValue("@od",odBr.ToString());h.Parameters.AddWithValue("@do",doBr.ToString());h.Parameters.AddWithValue("@nap",nalogNapomena);await h.ExecuteNonQueryAsync();
        string gkDok = await SkratiZaKolonuAsync(cn,tr,"dbo.GlavnaKnjiga","brojdok",doc);
        int rbr=0;foreach(var x in rows){rbr++; string gkOpis = await SkratiZaKolonuAsync(cn,tr,"dbo.GlavnaKnjiga","opis",x.Opis);
            await using var g=new SqlCommand(@"INSERT dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES(@bn,@r,@dt,@k,@ta,@a,@dug,@pot,@doc,@op,@val,'')",cn,tr);
            g.Parameters.AddWithValue("@bn",br);g.Parameters.AddWithValue("@r",rbr);g.Parameters.AddWithValue("@dt",datum);g.Parameters.AddWithValue("@k",x.Konto);g.Parameters.AddWithValue("@ta",string.IsNullOrWhiteSpace(x.TipAn)?"-":x.TipAn);g.Parameters.AddWithValue("@a",x.Analitika);g.Parameters.AddWithValue("@dug",R2(x.Duguje));g.Parameters.AddWithValue("@pot",R2(x.Potrazuje));g.Parameters.AddWithValue("@doc",gkDok);g.Parameters.AddWithValue("@op",gkOpis);g.Parameters.AddWithValue("@val",datum);await g.ExecuteNonQueryAsync();}
        return br;
    }

    /// <summary>
    /// Throws when the account is unset, and moves a negative amount to the other side: a debit of
    /// -5 becomes a credit of 5.
    /// </summary>
    private static void Add(List<GkRed> l,string konto,string tip,int anal,decimal dug,decimal pot,string opis)
    {
        if(IsZero(konto))throw new InvalidOperationException("Nije podešeno konto za: "+opis+".");
        dug=R2(dug);pot=R2(pot);if(dug<0){pot+=-dug;dug=0;}if(pot<0){dug+=-pot;pot=0;}
        l.Add(new GkRed(konto.Trim(),string.IsNullOrWhiteSpace(tip)?"-":tip.Trim(),anal,R2(dug),R2(pot),opis));
    }
    /// <summary>
    /// Reads an automation account by setting id and throws when it is unset or not in the chart of
    /// accounts. AnalitickiKonto reads a Komitenti account column (PROTUKONTO or KONTO) and returns
    /// "0" when there is none, checking only set values.
    /// </summary>
    private static async Task<string> AutoKonto(SqlConnection cn,SqlTransaction tr,int id)
    {await using var c=new SqlCommand("SELECT RTRIM(konto) FROM dbo.PodesenjaAutomatskogKnjizenja WHERE sifra=@i",cn,tr);c.Parameters.AddWithValue("@i",id);string k=(await c.ExecuteScalarAsync())?.ToString()?.Trim()??"";if(IsZero(k))throw new InvalidOperationException($"Nije podešeno konto automatike ID {id}.");await ProvjeriKonto(cn,tr,k);return k;}    private static async Task<string> AnalitickiKonto(SqlConnection cn,SqlTransaction tr,string tip,int sif,string polje)
    {string kol=polje=="PROTUKONTO"?"PROTUKONTO":"KONTO";await using var c=new SqlCommand("SELECT RTRIM(ISNULL("+kol+",'0')) FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",cn,tr);c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",sif);string k=(await c.ExecuteScalarAsync())?.ToString()?.Trim()??"0";if(!IsZero(k))await ProvjeriKonto(cn,tr,k);return k;}

    private static async Task ProvjeriKonto(SqlConnection cn,SqlTransaction tr,string k){await using var c=new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE RTRIM(konto)=@k",cn,tr);c.Parameters.AddWithValue("@k",k);if(Convert.ToInt32(await c.ExecuteScalarAsync())==0)throw new InvalidOperationException("Konto "+k+" ne postoji u kontnom planu.");}
    /// <summary>
    /// Truncates text to the column's character length from sys.columns. nvarchar and nchar lengths
    /// are halved from bytes, so nvarchar(50) allows 50 characters. A max-length column (-1) or an
    /// unknown column leaves the text unchanged.
    /// </summary>
    private static async Task<string> SkratiZaKolonuAsync(SqlConnection cn,SqlTransaction tr,string tabela,string kolona,string vrijednost)
    {
        string tekst=vrijednost??"";
        await using var c=new SqlCommand(@"SELECT CASE WHEN max_length < 0 THEN -1 WHEN TYPE_NAME(user_type_id) IN ('nvarchar','nchar') THEN max_length/2 ELSE max_length END FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name=@k",cn,tr);
        c.Parameters.AddWithValue("@t",tabela);c.Parameters.AddWithValue("@k",kolona);
        object? o=await c.ExecuteScalarAsync();
        if(o==null || o==DBNull.Value) return tekst;
        int max=Convert.ToInt32(o);
        return max>0 && tekst.Length>max ? tekst.Substring(0,max) : tekst;
    }
    private static decimal D(SqlDataReader r,int i)=>r.IsDBNull(i)?0:Convert.ToDecimal(r.GetValue(i));
    /// <summary>
    /// Rounds half away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    private static decimal R2(decimal x)=>Math.Round(x,2,MidpointRounding.AwayFromZero);
    /// <summary>
    /// True when the magnitude exceeds 0.004, so any amount that is nonzero after cent rounding
    /// passes.
    /// </summary>
    private static bool Abs(decimal x)=>Math.Abs(x)>0.004m;
    /// <summary>
    /// An account is unset when it is null, blank or "0" after trimming.
    /// </summary>
    private static bool IsZero(string? s)=>string.IsNullOrWhiteSpace(s)||s.Trim()=="0";
    /// <summary>
    /// Carries the totals for one day or one document between the sum, GK and KIF steps; the
    /// customer fields are filled only on the document path.
    /// </summary>
    private sealed class Sum{public decimal Gross,Tax,GoodsGross,GoodsTax,GoodsNc,ServiceGross,ServiceTax,Duzi;public int KomitId;public bool KomitentPdv; public int Lokacija; public DateTime Datum,FakDat;public int UplataId;public string TipKom="",Kupac="",KontoKup="",BrFak="",NacinUplate="";}
    private sealed record GkRed(string Konto,string TipAn,int Analitika,decimal Duguje,decimal Potrazuje,string Opis);
    private sealed record PlacanjeRed(int UplataId,string Naziv,bool Gotovinsko,decimal Iznos);
}
