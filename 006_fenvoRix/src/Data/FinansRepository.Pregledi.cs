/*
 * Builds read-only views of goods documents from SQL Server. Two methods list documents of type 21
 * or 102 with their summed value. The other two preview, per document item, how posting would
 * change stock quantity, price and cost. The list methods each run one grouped query. The preview
 * methods read the current stock row for each item and work out the new quantity, leveling type
 * and cost in memory. Each method opens and disposes its own connection, so calls share only the
 * connection string.
 */
using System;
using FinansWpf.Services;
using System.Collections.Generic;
using System.Threading.Tasks;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
namespace FinansWpf.Data
{
    public sealed partial class FinansRepository
    {
        /// <summary>
        /// Returns at most 100 type-21 documents, newest first. Each amount is the sum of quantity
        /// times price over the linked card rows, and LEFT JOIN with ISNULL gives 0 when a document
        /// has none. A null komitId turns the partner filter off, so tipKom is then ignored.
        /// </summary>
        public async Task<List<PredracunInfo>> DajPripremeKalkulacijeAsync(string tipObj,int sifObj,string tipKom=null,int? komitId=null)
        {
            var rez=new List<PredracunInfo>();
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            await using var c=new SqlCommand("SELECT TOP 100 D.TIPOBJ,D.SIFOBJ,D.BRDOK,D.DATUM,ISNULL(D.OPIS,''),ISNULL(D.NAPOMENA,''),ISNULL(SUM(K.KOLICINA*K.CIJENA),0) IZNOS\r\nFROM RobaDokument D LEFT JOIN RobaKarticaPredracuna K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK\r\nWHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=21 AND (@kom IS NULL OR (D.TIPKOM=@tk AND D.KOMITID=@kom))\r\nGROUP BY D.TIPOBJ,D.SIFOBJ,D.BRDOK,D.DATUM,D.OPIS,D.NAPOMENA ORDER BY D.DATUM DESC,D.BRDOK DESC",cn);
            // Nulls are sent as DBNull so the query's @kom IS NULL test can match.
            c.Parameters.AddWithValue("@to",tipObj);c.Parameters.AddWithValue("@so",sifObj);c.Parameters.AddWithValue("@tk",(object)tipKom??DBNull.Value);c.Parameters.AddWithValue("@kom",(object)komitId??DBNull.Value);
            // A null document date becomes today's date instead of making GetDateTime throw.
            await using var rd=await c.ExecuteReaderAsync();while(await rd.ReadAsync())rez.Add(new PredracunInfo{TipObj=rd.GetString(0).Trim(),SifObj=Convert.ToInt32(rd.GetValue(1)),BrDok=Convert.ToInt32(rd.GetValue(2)),Datum=rd.IsDBNull(3)?DateTime.Today:rd.GetDateTime(3),Opis=rd.GetString(4).Trim(),Napomena=rd.GetString(5).Trim(),Iznos=Convert.ToDouble(rd.GetValue(6))});
            return rez;
        }
        /// <summary>
        /// Same query and mapping as the type-21 list, but for type 102, with the partner filter
        /// always applied.
        /// </summary>
        public async Task<List<PredracunInfo>> DajPredracuneKomitentaAsync(string tipObj,int sifObj,string tipKom,int komitId)
        {
            var rez=new List<PredracunInfo>();await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            await using var c=new SqlCommand("SELECT TOP 100 D.TIPOBJ,D.SIFOBJ,D.BRDOK,D.DATUM,ISNULL(D.OPIS,''),ISNULL(D.NAPOMENA,''),\r\nISNULL(SUM(K.KOLICINA * K.CIJENA),0) AS IZNOS\r\nFROM RobaDokument D\r\nLEFT JOIN RobaKarticaPredracuna K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK\r\nWHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=102 AND D.TIPKOM=@tk AND D.KOMITID=@kom\r\nGROUP BY D.TIPOBJ,D.SIFOBJ,D.BRDOK,D.DATUM,D.OPIS,D.NAPOMENA\r\nORDER BY D.DATUM DESC,D.BRDOK DESC",cn);
            c.Parameters.AddWithValue("@to",tipObj);
            c.Parameters.AddWithValue("@so",sifObj);
            c.Parameters.AddWithValue("@tk",tipKom);
            c.Parameters.AddWithValue("@kom",komitId);
            await using var r=await c.ExecuteReaderAsync();
            while(await r.ReadAsync())rez.Add(new PredracunInfo{TipObj=r.GetString(0).Trim(),SifObj=Convert.ToInt32(r.GetValue(1)),BrDok=Convert.ToInt32(r.GetValue(2)),Datum=r.IsDBNull(3)?DateTime.Today:r.GetDateTime(3),Opis=r.GetString(4).Trim(),Napomena=r.GetString(5).Trim(),Iznos=Convert.ToDouble(r.GetValue(6))});
            return rez;
        }
        public async Task<List<KnjizenjePregledRed>> DajPregledKnjizenjaAsync(RobniDokument d)
        {
            // Documents that use the separate card get no stock preview at all; the result is an
            // empty list.
            var rezultat=new List<KnjizenjePregledRed>(); if(KoristiPredracunskuKarticu(d.TipDok))return rezultat;
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            // Items with no RobaKolicina row start from zero quantity, price and cost.
            foreach(var s in d.Stavke){double staraKol=0,staraCij=0,staraNc=0;
                // AddKeyObj is relied on to bind @to and @so. The using block disposes the reader
                // before the next item's command runs on the same connection, which SqlClient
                // requires unless multiple active result sets are enabled.
                await using(var c=new SqlCommand("SELECT TOP 1 ISNULL(KOLICINA,0),ISNULL(CIJENA,0),ISNULL(NC,0)\r\nFROM RobaKolicina WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn)){AddKeyObj(c,d);c.Parameters.AddWithValue("@sif",s.SifRob);await using var r=await c.ExecuteReaderAsync();if(await r.ReadAsync()){staraKol=Convert.ToDouble(r.GetValue(0));staraCij=Convert.ToDouble(r.GetValue(1));staraNc=Convert.ToDouble(r.GetValue(2));}}
                // Types above 50 reduce stock and all others, including 50, add to it. For
                // example, stock 10, item quantity 4 and type 60 give 6, rounded to three
                // decimals.
                int mult=d.TipDok>50?-1:1;double novaKol=Math.Round(staraKol+s.Kolicina*mult,3);int nt=0;double nc=staraCij,q=0;
                // For type 101, leveling 31 is flagged on the document quantity when the item's
                // two prices differ by more than 0.00008. Other inbound types flag leveling 30 on
                // the whole existing stock when that stock is positive and its stored price
                // differs from the new one.
                if(d.TipDok==101){nc=s.DuzCijena;if(Math.Abs(s.DuzCijena-s.Cijena)>0.00008){nt=31;q=s.Kolicina;}}
                else if(d.TipDok<50&&d.TipDok!=0&&staraKol>0.0008&&Math.Abs(staraCij-s.Cijena)>0.00008){nt=30;q=staraKol;}
                // StaraCijena shows nc, which for type 101 is DuzCijena rather than the stored
                // price. Inbound types take the item's cost as the new cost; the others keep the
                // stored cost.
                rezultat.Add(new KnjizenjePregledRed{Rbr=s.Rbr,SifRob=s.SifRob,NazivRobe=s.NazivRobe,KolicinaDokumenta=s.Kolicina,Mult=mult,StaraKolicina=staraKol,NovaKolicina=novaKol,StaraCijena=nc,NovaCijena=s.Cijena,StaraNc=staraNc,NovaNc=d.TipDok<50&&d.TipDok!=0?s.Nc:staraNc,TipNivelacije=nt,KolicinaNivelacije=q});
            }
            return rezultat;
        }
        public async Task<List<KnjizenjePregledRed>> DajKontroluCijenaAsync(RobniDokument d)
        {
            var rezultat=new List<KnjizenjePregledRed>();
            await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
            foreach(var s in d.Stavke){double staraKol=0,staraCij=0,staraNc=0;
                await using(var c=new SqlCommand("SELECT TOP 1 ISNULL(KOLICINA,0),ISNULL(CIJENA,0),ISNULL(NC,0)\r\nFROM RobaKolicina WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn)){AddKeyObj(c,d);c.Parameters.AddWithValue("@sif",s.SifRob);await using var r=await c.ExecuteReaderAsync();if(await r.ReadAsync()){staraKol=Convert.ToDouble(r.GetValue(0));staraCij=Convert.ToDouble(r.GetValue(1));staraNc=Convert.ToDouble(r.GetValue(2));}}
                bool privremenaPredracunska=KoristiPredracunskuKarticu(d.TipDok);
                // Unlike the posting preview, card-based documents are kept here, but with
                // multiplier 0, so the new quantity equals the stored one.
                int mult=privremenaPredracunska?0:d.TipDok>50?-1:1;double novaKol=Math.Round(staraKol+s.Kolicina*mult,3);int nt=0;double nc=staraCij,q=0;
                // Leveling 30 is also skipped when the document carries a PolovnoVozilo or uses
                // the card.
                if(d.TipDok==101){nc=s.DuzCijena;if(Math.Abs(s.DuzCijena-s.Cijena)>0.00008){nt=31;q=s.Kolicina;}}
                else if(d.PolovnoVozilo==null&&!privremenaPredracunska&&d.TipDok<50&&d.TipDok!=0&&staraKol>0.0008&&Math.Abs(staraCij-s.Cijena)>0.00008){nt=30;q=staraKol;}
                // For average-cost receipts, the new cost is InventoryCost.WeightedAverage of the
                // stored and incoming quantity and cost. Otherwise the stored cost carries over
                // unchanged.
                rezultat.Add(new KnjizenjePregledRed{Rbr=s.Rbr,SifRob=s.SifRob,NazivRobe=s.NazivRobe,KolicinaDokumenta=s.Kolicina,Mult=mult,StaraKolicina=staraKol,NovaKolicina=novaKol,StaraCijena=nc,NovaCijena=s.Cijena,StaraNc=staraNc,NovaNc=!privremenaPredracunska&&FinansWpf.Services.RobniDocumentRules.IsAverageCostReceipt(d.TipDok)?FinansWpf.Services.InventoryCost.WeightedAverage(staraKol,staraNc,s.Kolicina,s.Nc):staraNc,TipNivelacije=nt,KolicinaNivelacije=q});
            }
            return rezultat;
        }
    }
}
