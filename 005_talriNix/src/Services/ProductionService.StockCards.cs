/*
 * Writes stock-card ledger rows and keeps on-hand quantities and weighted-average prices current,
 * for goods (RobaKartica/RobaKolicina) and materials (KarticaMaterijala/MaterijalKolicina). All of
 * these writes run on the caller's open connection and transaction, so they commit or roll back
 * together with the rest of a posting. The file also builds a document archive for one site from
 * two document tables, re-fiscalizes an already saved invoice, and collects the stock keys a flow
 * will touch before handing them to ProductionPostingJournal.
 */
namespace talriNix.Services
{
    using talriNix.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Data.SqlClient;

    public sealed partial class ProductionService
    {
        /// <summary>
        /// Appends one material card line with TIPMAT fixed to 'M'. The price goes into both CIJENA
        /// and FC, and VRIJEDNOST is q*price rounded to 2 decimals with the default to-even
        /// midpoint rule, so q=3, price=1.335 gives 4.005, stored as 4.00.
        /// </summary>
        private static async Task InsertMaterialCard(SqlConnection cn,SqlTransaction tx,string t,int s,int td,int b,int rr,int mat,decimal q,decimal price,int mult)
        {
            using var c=new SqlCommand("INSERT KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC) VALUES(@t,@s,@td,@b,@rr,'M',@r,@q,@c,@v,@m,@c)",cn,tx);
            c.Parameters.AddWithValue("@t",t); c.Parameters.AddWithValue("@s",s); c.Parameters.AddWithValue("@td",td); c.Parameters.AddWithValue("@b",b); c.Parameters.AddWithValue("@rr",rr); c.Parameters.AddWithValue("@r",mat); c.Parameters.AddWithValue("@q",q); c.Parameters.AddWithValue("@c",price); c.Parameters.AddWithValue("@v",Math.Round(q*price,2)); c.Parameters.AddWithValue("@m",mult);
            await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Appends one goods card line. TIPDOK defaults to 55 unless the caller passes another
        /// type, DUZCIJENA and RABAT are always written as 0, and MULT is stored exactly as passed.
        /// </summary>
        private static async Task InsertRobaCard(SqlConnection cn,SqlTransaction tx,string t,int s,int b,int rr,int rob,decimal q,decimal fc,decimal nc,decimal pc,int mult,int tipDok=55)
        {
            using var c=new SqlCommand("INSERT RobaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT) VALUES(@t,@s,@td,@b,@rr,@r,@q,@fc,@nc,@pc,0,@m,0)",cn,tx);
            c.Parameters.AddWithValue("@td",tipDok); c.Parameters.AddWithValue("@t",t); c.Parameters.AddWithValue("@s",s); c.Parameters.AddWithValue("@b",b); c.Parameters.AddWithValue("@rr",rr); c.Parameters.AddWithValue("@r",rob); c.Parameters.AddWithValue("@q",q); c.Parameters.AddWithValue("@fc",fc); c.Parameters.AddWithValue("@nc",nc); c.Parameters.AddWithValue("@pc",pc); c.Parameters.AddWithValue("@m",mult);
            await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Subtracts q from the stored quantity without reading it first, so the result can go
        /// below zero. If no matching RobaKolicina row exists, the update affects nothing and no
        /// row is created.
        /// </summary>
        private static async Task UpdateRobaStockOut(SqlConnection cn,SqlTransaction tx,string t,int s,int r,decimal q)
        {
            using var c=new SqlCommand("UPDATE RobaKolicina SET KOLICINA=KOLICINA-@q WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r",cn,tx);
            c.Parameters.AddWithValue("@q",q); c.Parameters.AddWithValue("@t",t); c.Parameters.AddWithValue("@s",s); c.Parameters.AddWithValue("@r",r);
            await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Adds q to goods stock and recomputes the purchase price as a weighted average. The
        /// UPDLOCK,HOLDLOCK read keeps the row, or the gap where it would be, locked until the
        /// transaction ends, so concurrent postings of the same item wait instead of averaging
        /// stale values. Example: stored 10 at 2, incoming 5 at 3 gives (20+15)/15 = 2.3333. When
        /// the new quantity is 0, the incoming nc is used to avoid dividing by zero. An existing
        /// row gets NC and FC set to the average, and CIJENA is replaced only when pc&gt;0. A new
        /// row is inserted with pc as given.
        /// </summary>
        private static async Task UpdateRobaStockInWeighted(SqlConnection cn,SqlTransaction tx,string t,int s,int r,decimal q,decimal nc,decimal pc)
        {
            decimal oq=0,on=0; bool ex=false; using(var c=new SqlCommand("SELECT KOLICINA,ISNULL(NC,0) FROM RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r",cn,tx)){c.Parameters.AddWithValue("@t",t);c.Parameters.AddWithValue("@s",s);c.Parameters.AddWithValue("@r",r);using var z=await c.ExecuteReaderAsync();if(await z.ReadAsync()){ex=true;oq=Convert.ToDecimal(z[0]);on=Convert.ToDecimal(z[1]);}}
            decimal nq=oq+q; decimal avg=nq==0?nc:Math.Round((oq*on + q*nc)/nq,4);
            using var cmd=ex ? new SqlCommand("UPDATE RobaKolicina SET KOLICINA=@q,NC=@nc,FC=@nc,CIJENA=CASE WHEN @pc>0 THEN @pc ELSE CIJENA END WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r",cn,tx) : new SqlCommand("INSERT RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA) VALUES(@t,@s,@r,@q,@nc,@nc,@pc)",cn,tx);
            cmd.Parameters.AddWithValue("@q",nq); cmd.Parameters.AddWithValue("@nc",avg); cmd.Parameters.AddWithValue("@pc",pc); cmd.Parameters.AddWithValue("@t",t); cmd.Parameters.AddWithValue("@s",s); cmd.Parameters.AddWithValue("@r",r);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Material counterpart of the weighted goods update, using the same lock, formula and
        /// zero-quantity rule, but the average lands in CIJENA. Example: stored 4 at 10, incoming 6
        /// at 5 gives 70/10 = 7.0000. A missing row is inserted with TIPMAT 'M'.
        /// </summary>
        private static async Task UpsertMaterialStockWeighted(SqlConnection cn,SqlTransaction tx,string t,int s,int r,decimal q,decimal price)
        {
            decimal oq=0,op=0; bool ex=false; using(var c=new SqlCommand("SELECT KOLICINA,ISNULL(CIJENA,0) FROM MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@s AND TIPMAT='M' AND MATID=@r",cn,tx)){c.Parameters.AddWithValue("@t",t);c.Parameters.AddWithValue("@s",s);c.Parameters.AddWithValue("@r",r);using var z=await c.ExecuteReaderAsync();if(await z.ReadAsync()) { ex=true;oq=Convert.ToDecimal(z[0]);op=Convert.ToDecimal(z[1]);}}
            decimal nq=oq+q; decimal avg=nq==0?price:Math.Round((oq*op + q*price)/nq,4);
            using var cmd=ex ? new SqlCommand("UPDATE MaterijalKolicina SET KOLICINA=@q,CIJENA=@c WHERE TIPMAG=@t AND MAGID=@s AND TIPMAT='M' AND MATID=@r",cn,tx) : new SqlCommand("INSERT MaterijalKolicina(TIPMAG,MAGID,TIPMAT,MATID,KOLICINA,CIJENA) VALUES(@t,@s,'M',@r,@q,@c)",cn,tx);
            cmd.Parameters.AddWithValue("@q",nq); cmd.Parameters.AddWithValue("@c",avg); cmd.Parameters.AddWithValue("@t",t); cmd.Parameters.AddWithValue("@s",s); cmd.Parameters.AddWithValue("@r",r);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns one archive row per document in the date range, with both ends inclusive because
        /// the upper bound is the day after to. Rows come from KPDokument first, then from
        /// RobaDokument.
        /// </summary>
        public async Task<List<GpDocumentArchiveRow>>GetGpDocumentArchiveAsync(string tip,int sifObj,DateTime from,DateTime to){
            var rows=new List<GpDocumentArchiveRow>();
            using var cn=CreateConnection();
            await cn.OpenAsync();
            // Partner types K and F are reported as type 101, and their PDV is computed from each
            // item's tariff rate. Any other header takes the lowest matching RobaDokument TIPDOK,
            // falling back to 55, and shows its partner in DEST instead of PARTNER. The last
            // column is the lowest MULT on the linked goods cards, or NULL when there are none.
            const string gp=@"SELECT D.BRDOK,CASE WHEN D.TIPKOM IN('K','F') THEN 101 ELSE ISNULL((SELECT TOP 1 RD.TIPDOK FROM RobaDokument RD WHERE RD.TIPOBJ=D.TIPMAG AND RD.SIFOBJ=D.MAGID AND RD.BRDOK=D.BRDOK AND (RD.BRNALDOK=D.BRNALDOK OR (RD.BRNALDOK IS NULL AND D.BRNALDOK IS NULL)) ORDER BY RD.TIPDOK),55) END TIPDOK,D.DATUM,ISNULL(D.KOMITID,0),CASE WHEN D.TIPKOM IN('K','F') THEN ISNULL(K.NAZ1,'') ELSE '' END PARTNER,
CASE WHEN D.TIPKOM NOT IN('K','F') THEN ISNULL(D.TIPKOM,'')+'/'+CAST(ISNULL(D.KOMITID,0) AS varchar(20))+' - '+ISNULL(K.NAZ1,'') ELSE '' END DEST,
ISNULL(SUM(KC.KOLICINA*KC.CIJENA),0) OSN,
CASE WHEN D.TIPKOM IN('K','F') AND ISNULL(D.PDV,0)<>0 THEN ISNULL(SUM(KC.KOLICINA*KC.CIJENA*T.PPP/100.0),0) ELSE 0 END PDV,
CASE WHEN D.TIPKOM IN('K','F') AND ISNULL(D.PDV,0)<>0 THEN ISNULL(SUM(KC.KOLICINA*KC.CIJENA*(100.0+T.PPP)/100.0),0) ELSE ISNULL(SUM(KC.KOLICINA*KC.CIJENA),0) END UK,
ISNULL(SUM(KC.KOLICINA*KC.NC),0) NV,ISNULL(D.KNJIZENO,0),D.BRNALDOK,CASE WHEN D.TIPKOM IN('K','F') AND EXISTS(SELECT 1 FROM KufKifKartica X WHERE X.TIP='I' AND X.BRFAK=D.TIPMAG+CAST(D.MAGID AS varchar(20))+'/101-'+CAST(D.BRDOK AS varchar(20))) THEN 1 ELSE 0 END,
CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CAST(D.FISKRACUN AS varchar(40)) ELSE '' END,ISNULL(D.NAPOMENA,''),
(SELECT MIN(CONVERT(int,RK.MULT)) FROM RobaKartica RK JOIN RobaDokument RD ON RD.TIPOBJ=RK.TIPOBJ AND RD.SIFOBJ=RK.SIFOBJ AND RD.TIPDOK=RK.TIPDOK AND RD.BRDOK=RK.BRDOK WHERE RD.TIPOBJ=D.TIPMAG AND RD.SIFOBJ=D.MAGID AND RD.BRDOK=D.BRDOK AND (RD.BRNALDOK=D.BRNALDOK OR (RD.BRNALDOK IS NULL AND D.BRNALDOK IS NULL)))
FROM KPDokument D LEFT JOIN KPDokumentKartica KC ON KC.TIPMAG=D.TIPMAG AND KC.MAGID=D.MAGID AND KC.BRDOK=D.BRDOK LEFT JOIN KPOpis P ON P.SIFROB=KC.SIFROB LEFT JOIN Tarife T ON T.SIFTAR=P.SIFTAR LEFT JOIN Komitenti K ON K.TIP=D.TIPKOM AND K.SIFRA=D.KOMITID
WHERE D.TIPMAG=@t AND D.MAGID=@s AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)
GROUP BY D.BRDOK,D.TIPKOM,D.DATUM,D.KOMITID,K.NAZ1,D.PDV,D.KNJIZENO,D.BRNALDOK,D.FISKRACUN,D.NAPOMENA,D.TIPMAG,D.MAGID ORDER BY D.DATUM DESC,D.BRDOK DESC";
            // Ulaz becomes true when that minimum MULT is positive, false when it is zero or
            // negative, and null when no goods cards are linked. BrNalGk stays null when BRNALDOK
            // is NULL.
            using(var c=new SqlCommand(gp,cn)){c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@od",from.Date);c.Parameters.AddWithValue("@do",to.Date);using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync())rows.Add(new GpDocumentArchiveRow{BrDok=Convert.ToInt32(r[0]),TipDok=Convert.ToInt32(r[1]),Datum=Convert.ToDateTime(r[2]),PartnerId=Convert.ToInt32(r[3]),Partner=r[4]?.ToString()??"",Destination=r[5]?.ToString()??"",Osnovica=Convert.ToDecimal(r[6]),Pdv=Convert.ToDecimal(r[7]),Ukupno=Convert.ToDecimal(r[8]),NabavnaVrijednost=Convert.ToDecimal(r[9]),Knjizeno=Convert.ToInt32(r[10])!=0,BrNalGk=r[11]==DBNull.Value?null:Convert.ToInt32(r[11]),U_Kif=Convert.ToInt32(r[12])!=0,FiskalniBroj=r[13]?.ToString()??"",Napomena=r[14]?.ToString()??"",Ulaz=r[15]==DBNull.Value?null:Convert.ToInt32(r[15])>0});}
            // Covers only RobaDokument types 101, 55, 5, 7 and 2 whose number has no KPDokument
            // header for the same site, so no document appears in both result sets. For type 101
            // the net base is CIJENA scaled by 100/117 when D.PDV is nonzero, and by 100/100
            // otherwise. The other types are valued at NC.
            const string mp=@"SELECT D.BRDOK,D.TIPDOK,D.DATUM,ISNULL(D.KOMITID,0),ISNULL(K.NAZ1,''),ISNULL(D.TIPKOM,'')+'/'+CAST(ISNULL(D.KOMITID,0) AS varchar(20)),
ISNULL(SUM(R.KOLICINA*CASE WHEN D.TIPDOK=101 THEN ISNULL(R.CIJENA,0)*100.0/(CASE WHEN ISNULL(D.PDV,0)<>0 THEN 117.0 ELSE 100.0 END) ELSE ISNULL(R.NC,0) END),0),
CASE WHEN D.TIPDOK=101 AND ISNULL(D.PDV,0)<>0 THEN ISNULL(SUM(R.KOLICINA*ISNULL(R.CIJENA,0)),0)-ISNULL(SUM(R.KOLICINA*ISNULL(R.CIJENA,0)*100.0/117.0),0) ELSE 0 END,
ISNULL(SUM(R.KOLICINA*CASE WHEN D.TIPDOK=101 THEN ISNULL(R.CIJENA,0) ELSE ISNULL(R.NC,0) END),0),ISNULL(SUM(R.KOLICINA*ISNULL(R.NC,0)),0),ISNULL(D.KNJIZENO,0),D.BRNALDOK,
CASE WHEN D.TIPDOK=101 AND EXISTS(SELECT 1 FROM KufKifKartica X WHERE X.TIP='I' AND X.BRFAK=D.TIPOBJ+CAST(D.SIFOBJ AS varchar(20))+'/101-'+CAST(D.BRDOK AS varchar(20))) THEN 1 ELSE 0 END,
CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CAST(D.FISKRACUN AS varchar(40)) ELSE '' END,ISNULL(D.NAPOMENA,''),MIN(CONVERT(int,R.MULT))
FROM RobaDokument D LEFT JOIN RobaKartica R ON R.TIPOBJ=D.TIPOBJ AND R.SIFOBJ=D.SIFOBJ AND R.TIPDOK=D.TIPDOK AND R.BRDOK=D.BRDOK LEFT JOIN Komitenti K ON K.TIP='K' AND K.SIFRA=D.KOMITID
WHERE D.TIPOBJ=@t AND D.SIFOBJ=@s AND D.TIPDOK IN(101,55,5,7,2) AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) AND NOT EXISTS(SELECT 1 FROM KPDokument X WHERE X.TIPMAG=D.TIPOBJ AND X.MAGID=D.SIFOBJ AND X.BRDOK=D.BRDOK)
GROUP BY D.BRDOK,D.TIPDOK,D.DATUM,D.KOMITID,K.NAZ1,D.TIPKOM,D.KNJIZENO,D.BRNALDOK,D.FISKRACUN,D.NAPOMENA,D.TIPOBJ,D.SIFOBJ,D.PDV";
            // Uses the same column-to-property mapping as the first query, so both SELECT lists
            // must keep the same order of 16 columns.
            using(var c=new SqlCommand(mp,cn)){c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",sifObj);c.Parameters.AddWithValue("@od",from.Date);c.Parameters.AddWithValue("@do",to.Date);using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync())rows.Add(new GpDocumentArchiveRow{BrDok=Convert.ToInt32(r[0]),TipDok=Convert.ToInt32(r[1]),Datum=Convert.ToDateTime(r[2]),PartnerId=Convert.ToInt32(r[3]),Partner=r[4]?.ToString()??"",Destination=r[5]?.ToString()??"",Osnovica=Convert.ToDecimal(r[6]),Pdv=Convert.ToDecimal(r[7]),Ukupno=Convert.ToDecimal(r[8]),NabavnaVrijednost=Convert.ToDecimal(r[9]),Knjizeno=Convert.ToInt32(r[10])!=0,BrNalGk=r[11]==DBNull.Value?null:Convert.ToInt32(r[11]),U_Kif=Convert.ToInt32(r[12])!=0,FiskalniBroj=r[13]?.ToString()??"",Napomena=r[14]?.ToString()??"",Ulaz=r[15]==DBNull.Value?null:Convert.ToInt32(r[15])>0});}
            // Re-sorts the merged list because each query ordered only its own rows, and this
            // second query has no ORDER BY at all.
            return rows.OrderByDescending(x=>x.Datum).ThenByDescending(x=>x.BrDok).ToList();
        }

        /// <summary>
        /// Refuses to run when the saved invoice already has a fiscal number. Otherwise it rebuilds
        /// a request header from the stored invoice with an empty Lines list, marks Pdv when the
        /// invoice's Pdv is above 0, and passes both brDok and the loaded invoice on to the shared
        /// fiscalization path.
        /// </summary>
        public async Task<string> FiscalizeExistingGpInvoiceAsync(string tip,int sifObj,int brDok,string paymentName){
            var inv=await GetGpInvoiceAsync(tip,sifObj,brDok);
            if(!string.IsNullOrWhiteSpace(inv.FiskalniBroj))throw new InvalidOperationException("Faktura je već fiskalizovana. BF: "+inv.FiskalniBroj);
            var req=new ProductionFlowRequest{SourceKind="GP",SourceType=tip,SourceId=sifObj,PartnerId=inv.KupacSifra,PartnerName=inv.KupacNaziv,Datum=inv.Datum,RokPlacanja=inv.RokPlacanja,NacinPlacanja=paymentName,Pdv=inv.Pdv>0,Lines=new List<ProductionFlowLine>()};
            return await FiscalizeProductionInvoiceAsync(req,brDok,inv);
        }

        /// <summary>
        /// Builds the list of stock keys a posting will touch, with one source key per line plus
        /// one destination key per line on a transfer, then passes it to BeginItemsAsync. For MAT
        /// sources the item is the line Id; any other source kind requires SifRob and throws when
        /// it is null. Duplicate keys are not removed here.
        /// </summary>
        private static async Task<ProductionPostingJournal.Operation> SnapshotFlowAsync(SqlConnection cn,SqlTransaction tx,ProductionFlowRequest req,List<ProductionFlowLine> lines,bool transfer){
            var keys=new List<ProductionPostingJournal.Stock>();
            foreach(var ln in lines){
                var artId=req.SourceKind=="MAT"?ln.Id:(ln.SifRob??throw new InvalidOperationException("GP nema vezu na Robe."));
                keys.Add(new ProductionPostingJournal.Stock{Kind=req.SourceKind,Tip=req.SourceType,Site=req.SourceId,Item=artId});
                if(transfer){
                    // A destination type of "S" means a material target: its item is the line Id
                    // for a MAT source, or is resolved from the goods id through
                    // DestinationMaterialAsync. Any other destination type needs SifRob and is
                    // keyed as GP.
                    int destId=req.DestinationType=="S"?(req.SourceKind=="MAT"?ln.Id:await DestinationMaterialAsync(cn,tx,artId)):(ln.SifRob??throw new InvalidOperationException("Materijal nema vezu na Robe za prenos."));
                    keys.Add(new ProductionPostingJournal.Stock{Kind=req.DestinationType=="S"?"MAT":"GP",Tip=req.DestinationType,Site=req.DestinationId,Item=destId});
                }
            }
            return await ProductionPostingJournal.BeginItemsAsync(cn,tx,keys);
        }
    }
}
