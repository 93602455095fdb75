/*
 * Reads and posts goods documents against per-object stock kept in RobaKolicina.
 * DajPredracuneKomitentaAsync lists a partner's type-102 documents with their totals.
 * DajPregledKnjizenjaAsync and DajKontroluCijenaAsync each open their own connection and compute,
 * per item, the old and new quantity and any price level of type 30 or 31, without writing
 * anything. KnjiziDokumentAsync applies the same stock and level rules for real inside one
 * transaction. That transaction locks the document and each stock row first, so concurrent posting
 * of the same document is serialized. The document must already be saved before it can be posted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Shared.Security;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Returns at most 100 type-102 documents for one object and partner, newest first. Each total
    /// is the sum of KOLICINA*CIJENA over its RobaKarticaPredracuna lines. The LEFT JOIN keeps
    /// documents with no lines, and ISNULL turns their total into 0.
    /// </summary>
    public async Task<List<PredracunInfo>> DajPredracuneKomitentaAsync(string tipObj,int sifObj,string tipKom,int komitId)
    {
        var result=new List<PredracunInfo>();
        await using var cn=new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var c=new SqlCommand(
@"SELECT TOP 100 D.TIPOBJ,D.SIFOBJ,D.BRDOK,D.DATUM,ISNULL(D.OPIS,''),ISNULL(D.NAPOMENA,''),
ISNULL(SUM(K.KOLICINA * K.CIJENA),0) AS IZNOS
FROM RobaDokument D
LEFT JOIN RobaKarticaPredracuna K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=102 AND D.TIPKOM=@tk AND D.KOMITID=@kom
GROUP BY D.TIPOBJ,D.SIFOBJ,D.BRDOK,D.DATUM,D.OPIS,D.NAPOMENA
ORDER BY D.DATUM DESC,D.BRDOK DESC",cn);
        c.Parameters.AddWithValue("@to",tipObj);
        c.Parameters.AddWithValue("@so",sifObj);
        c.Parameters.AddWithValue("@tk",tipKom);
        c.Parameters.AddWithValue("@kom",komitId);
        await using var r=await c.ExecuteReaderAsync();
        while(await r.ReadAsync())
        {
            // OPIS and NAPOMENA are wrapped in ISNULL in the query, so GetString cannot hit DBNull
            // here. A missing DATUM falls back to today's date.
            result.Add(new PredracunInfo{
                TipObj=r.GetString(0).Trim(),
                SifObj=Convert.ToInt32(r.GetValue(1)),
                BrDok=Convert.ToInt32(r.GetValue(2)),
                Datum=r.IsDBNull(3)?DateTime.Today:r.GetDateTime(3),
                Opis=r.GetString(4).Trim(),
                Napomena=r.GetString(5).Trim(),
                Iznos=Convert.ToDouble(r.GetValue(6))});
        }
        return result;
    }

    /// <summary>
    /// Previews posting without writing anything. Document types that use the pro-forma card get an
    /// empty list, because posting them moves no stock.
    /// </summary>
    public async Task<List<KnjizenjePregledRed>> DajPregledKnjizenjaAsync(RobniDokument d)
    {
        if(KoristiPredracunskuKarticu(d.TipDok))
            return new List<KnjizenjePregledRed>();
        var rezultat=new List<KnjizenjePregledRed>();
        await using var cn=new SqlConnection(_cs);
        await cn.OpenAsync();
        foreach(var s in d.Stavke)
        {
            double staraKol=0,staraCij=0,staraNc=0;
            await using(var c=new SqlCommand(
@"SELECT TOP 1 ISNULL(KOLICINA,0),ISNULL(CIJENA,0),ISNULL(NC,0)
FROM RobaKolicina WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn))
            {
                AddKeyObj(c,d);
                c.Parameters.AddWithValue("@sif",s.SifRob);
                await using var r=await c.ExecuteReaderAsync();
                if(await r.ReadAsync()){staraKol=Convert.ToDouble(r.GetValue(0));staraCij=Convert.ToDouble(r.GetValue(1));staraNc=Convert.ToDouble(r.GetValue(2));}
            }
            // Any type above 50 removes stock, and everything else, including 50 itself, adds it.
            // For example, old stock 10 and a document quantity of 4 on type 60 gives 10 + 4*(-1)
            // = 6, rounded to 3 decimals.
            int mult=d.TipDok>50?-1:1;
            double novaKol=Math.Round(staraKol+s.Kolicina*mult,3);
            int tipNiv=0;double kolNiv=0;
            double staraCijZaPregled=staraCij;
            // Only input types (below 50, not 0) bring a new NC. Every other type keeps the
            // stock's current NC.
            double novaNcZaPregled=d.TipDok<50 && d.TipDok!=0 ? s.Nc : staraNc;
            // Type 101 compares the item's own DuzCijena with its new price instead of the stock
            // price. A difference above 0.00008 yields a type-31 level over the item's quantity.
            if(d.TipDok==101)
            {
                staraCijZaPregled=s.DuzCijena;
                if(Math.Abs(s.DuzCijena-s.Cijena)>0.00008){tipNiv=31;kolNiv=s.Kolicina;}
            }
            else if(d.TipDok<50 && d.TipDok!=0 && staraKol>0.0008 && Math.Abs(staraCij-s.Cijena)>0.00008){tipNiv=30;kolNiv=staraKol;}
            rezultat.Add(new KnjizenjePregledRed{Rbr=s.Rbr,SifRob=s.SifRob,NazivRobe=s.NazivRobe,KolicinaDokumenta=s.Kolicina,Mult=mult,
                StaraKolicina=staraKol,NovaKolicina=novaKol,StaraCijena=staraCijZaPregled,NovaCijena=s.Cijena,StaraNc=staraNc,NovaNc=novaNcZaPregled,
                TipNivelacije=tipNiv,KolicinaNivelacije=kolNiv});
        }
        return rezultat;
    }

    /// <summary>
    /// Same computation as the preview, but pro-forma types are not skipped. They get mult 0, so
    /// the new quantity equals the old one and no type-30 level is reported. NovaNc is always the
    /// item's NC here.
    /// </summary>
    public async Task<List<KnjizenjePregledRed>> DajKontroluCijenaAsync(RobniDokument d)
    {
        var rezultat=new List<KnjizenjePregledRed>();
        await using var cn=new SqlConnection(_cs);
        await cn.OpenAsync();
        foreach(var s in d.Stavke)
        {
            double staraKol=0,staraCij=0,staraNc=0;
            await using(var c=new SqlCommand(
@"SELECT TOP 1 ISNULL(KOLICINA,0),ISNULL(CIJENA,0),ISNULL(NC,0)
FROM RobaKolicina WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn))
            {
                AddKeyObj(c,d);
                c.Parameters.AddWithValue("@sif",s.SifRob);
                await using var r=await c.ExecuteReaderAsync();
                if(await r.ReadAsync()){staraKol=Convert.ToDouble(r.GetValue(0));staraCij=Convert.ToDouble(r.GetValue(1));staraNc=Convert.ToDouble(r.GetValue(2));}
            }
            bool predracunskaKartica=KoristiPredracunskuKarticu(d.TipDok);
            int mult=predracunskaKartica?0:(d.TipDok>50?-1:1);
            double novaKol=Math.Round(staraKol+s.Kolicina*mult,3);
            int tipNiv=0;double kolNiv=0;
            double staraCijZaPregled=staraCij;
            if(d.TipDok==101)
            {
                staraCijZaPregled=s.DuzCijena;
                if(Math.Abs(s.DuzCijena-s.Cijena)>0.00008){tipNiv=31;kolNiv=s.Kolicina;}
            }
            else if(!predracunskaKartica && d.TipDok<50 && d.TipDok!=0 && staraKol>0.0008 && Math.Abs(staraCij-s.Cijena)>0.00008){tipNiv=30;kolNiv=staraKol;}
            rezultat.Add(new KnjizenjePregledRed{Rbr=s.Rbr,SifRob=s.SifRob,NazivRobe=s.NazivRobe,KolicinaDokumenta=s.Kolicina,Mult=mult,
                StaraKolicina=staraKol,NovaKolicina=novaKol,StaraCijena=staraCijZaPregled,NovaCijena=s.Cijena,StaraNc=staraNc,NovaNc=s.Nc,
                TipNivelacije=tipNiv,KolicinaNivelacije=kolNiv});
        }
        return rezultat;
    }

    /// <summary>
    /// Posts a saved document in one transaction and returns the level document number, or 0 if
    /// none was created. Types 7 and 56 are refused before any connection is opened.
    /// </summary>
    public async Task<int> KnjiziDokumentAsync(RobniDokument d)
    {
        await UserAccess.DemandAsync(_cs,d.TipObj,d.SifObj,RightAction.Edit);
        if(d.TipDok==7 || d.TipDok==56)
            throw new InvalidOperationException("Ovaj povezani prenos otvorite kroz eSRobno modul iz glavnog menija; stari ugrađeni unos ga ne knjiži zasebno.");
        await using var cn=new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var tr=await cn.BeginTransactionAsync();
        var sqlTr=(SqlTransaction)tr;
        try{
            // UPDLOCK with HOLDLOCK keeps the document row locked until commit, so two callers
            // cannot both see KNJIZENO as 0. A missing row means the document was never saved, and
            // a nonzero flag means it is already posted.
            await using(var ck=new SqlCommand(
"SELECT ISNULL(KNJIZENO,0) FROM RobaDokument WITH (UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,sqlTr))
            {
                AddKey(ck,d);
                var flag=await ck.ExecuteScalarAsync();
                if(flag==null || flag is DBNull)throw new InvalidOperationException("Dokument prvo mora biti snimljen.");
                if(Convert.ToInt32(flag)!=0)throw new InvalidOperationException("Dokument je već knjižen.");
            }
            // Pro-forma types are only flagged as posted. No stock or levels are touched, and the
            // method returns 0.
            if(KoristiPredracunskuKarticu(d.TipDok))
            {
                await PostaviKnjizeno(cn,sqlTr,d,true);
                await tr.CommitAsync();
                d.Knjizeno=true;
                return 0;
            }
            // A storno is recognised only by its description prefix, compared case-insensitively.
            // Stornos skip source revaluation, price changes on stock and automatic levels.
            bool jeStorno=(d.Opis??"").StartsWith("STORNO DOKUMENTA ",StringComparison.OrdinalIgnoreCase);
            if(!jeStorno && (d.TipDok==51 || d.TipDok==54 || d.TipDok==55))
                await PripremiPrenosIzvorneVrijednostiAsync(cn,sqlTr,d);
            await PrenesiRadneStavkeUKarticuAsync(cn,sqlTr,d);
            // Reference string built from the document key. For example, object "M", code 1, type
            // 10, number 25 gives "M1/10-25". The same string is passed when the previous
            // automatic level is removed and when new level headers are created.
            string poziv=$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
            await ObrisiAutomatskuNivelacijuAsync(cn,sqlTr,d,poziv);
            int brojNiv30=0,brojNiv31=0,rbrNiv30=0,rbrNiv31=0;

            foreach(var s in d.Stavke)
            {
                // The stock row is locked until commit, and imaSstanje records whether the row
                // exists. Without a row, the item is inserted with its own FC, NC and price.
                double staraKol=0,staraCij=0,staraNc=0;bool imaStanje=false;
                await using(var ck=new SqlCommand(
@"SELECT TOP 1 ISNULL(KOLICINA,0),ISNULL(CIJENA,0),ISNULL(NC,0)
FROM RobaKolicina WITH (UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn,sqlTr))
                {
                    AddKeyObj(ck,d);
                    ck.Parameters.AddWithValue("@sif",s.SifRob);
                    await using var r=await ck.ExecuteReaderAsync();
                    if(await r.ReadAsync()){imaStanje=true;staraKol=Convert.ToDouble(r.GetValue(0));staraCij=Convert.ToDouble(r.GetValue(1));staraNc=Convert.ToDouble(r.GetValue(2));}
                }
                int mult=d.TipDok>50?-1:1;
                double novaKol=Math.Round(staraKol+s.Kolicina*mult,3);
                if(imaStanje)
                {
                    // Only non-storno input documents overwrite FC, NC and price on existing
                    // stock. All other documents change just the quantity.
                    if(!jeStorno && d.TipDok<50 && d.TipDok!=0)
                    {
                        await using var ck=new SqlCommand(
@"UPDATE RobaKolicina SET KOLICINA=@kol,FC=@fc,NC=@nc,CIJENA=@cij
WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn,sqlTr);
                        AddKeyObj(ck,d);
                        ck.Parameters.AddWithValue("@sif",s.SifRob);
                        ck.Parameters.AddWithValue("@kol",novaKol);
                        ck.Parameters.AddWithValue("@fc",s.Fc);
                        ck.Parameters.AddWithValue("@nc",s.Nc);
                        ck.Parameters.AddWithValue("@cij",s.Cijena);
                        await ck.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        await using var ck=new SqlCommand(
@"UPDATE RobaKolicina SET KOLICINA=@kol
WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn,sqlTr);
                        AddKeyObj(ck,d);
                        ck.Parameters.AddWithValue("@sif",s.SifRob);
                        ck.Parameters.AddWithValue("@kol",novaKol);
                        await ck.ExecuteNonQueryAsync();
                    }
                }
                else
                {
                    await using var ck=new SqlCommand(
@"INSERT INTO RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA)
VALUES(@to,@so,@sif,@kol,@fc,@nc,@cij)",cn,sqlTr);
                    AddKeyObj(ck,d);
                    ck.Parameters.AddWithValue("@sif",s.SifRob);
                    ck.Parameters.AddWithValue("@kol",novaKol);
                    ck.Parameters.AddWithValue("@fc",s.Fc);
                    ck.Parameters.AddWithValue("@nc",s.Nc);
                    ck.Parameters.AddWithValue("@cij",s.Cijena);
                    await ck.ExecuteNonQueryAsync();
                }
                // The level header is created on the first qualifying item only, and later items
                // reuse its number with rising line numbers. Type 31 is booked at the item's
                // quantity from DuzCijena to the new price. Type 30 is booked at the old stock
                // quantity from the old stock price to the new one.
                if(!jeStorno && d.TipDok==101 && Math.Abs(s.DuzCijena-s.Cijena)>0.00008)
                {
                    if(brojNiv31==0)brojNiv31=await KreirajNivelacijaZaglavljeAsync(cn,sqlTr,d,31,poziv,"AUTOM.KREIRAN ODDOBRENJE O RABATU ili PROMJENA CIJ.");
                    await DodajNivelacijaStavkuAsync(cn,sqlTr,d,31,brojNiv31,++rbrNiv31,s,s.Kolicina,staraNc,s.DuzCijena,s.Cijena);
                }
                else if(!jeStorno && d.TipDok<50 && d.TipDok!=0 && staraKol>0.0008 && Math.Abs(staraCij-s.Cijena)>0.00008)
                {
                    if(brojNiv30==0)brojNiv30=await KreirajNivelacijaZaglavljeAsync(cn,sqlTr,d,30,poziv,"AUTOMATSKI KREIRANA NIVELACIJA CIJENA NA ULAZU ROBE");
                    await DodajNivelacijaStavkuAsync(cn,sqlTr,d,30,brojNiv30,++rbrNiv30,s,staraKol,s.Nc,staraCij,s.Cijena);
                }
            }

            // Type 101 is not below 50, so one document can produce only one of the two level
            // kinds. The document stores whichever number was created.
            int brojNiv=brojNiv31>0?brojNiv31:brojNiv30;
            if(brojNiv>0)
            {
                await using var cb=new SqlCommand(
"UPDATE RobaDokument SET BROJNIV=@bn WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,sqlTr);
                AddKey(cb,d);cb.Parameters.AddWithValue("@bn",brojNiv);await cb.ExecuteNonQueryAsync();
            }
            int prijemniBroj=0;
            if(JeParniPrenos(d))
                prijemniBroj=await KreirajIProknjiziPrijemPrenosaAsync(cn,sqlTr,d);
            await PostaviKnjizeno(cn,sqlTr,d,true);
            // The in-memory document is marked posted only after commit. Any failure rolls back
            // and rethrows, leaving the object unchanged.
            await tr.CommitAsync();
            d.Knjizeno=true;d.AutomatskiPrijemBrDok=prijemniBroj;
            return brojNiv;
        }catch{await tr.RollbackAsync();throw;}
    }

    /// <summary>
    /// Prepares outgoing transfers by taking cost and price from the source object's stock. It
    /// writes them back to the item in memory and to its card line, so the later insert in
    /// KnjiziDokumentAsync uses these FC and NC values.
    /// </summary>
    private static async Task PripremiPrenosIzvorneVrijednostiAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d)
    {
        foreach(var s in d.Stavke)
        {
            await using var q=new SqlCommand(
@"SELECT TOP 1 ISNULL(FC,0),ISNULL(NC,0),ISNULL(CIJENA,0),ISNULL(KOLICINA,0)
FROM RobaKolicina WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr",cn,tr);
            AddKeyObj(q,d);q.Parameters.AddWithValue("@sr",s.SifRob);
            await using var r=await q.ExecuteReaderAsync();
            // A missing stock row or too little quantity throws. KnjiziDokumentAsync then rolls
            // back the whole posting.
            if(!await r.ReadAsync())
                throw new InvalidOperationException($"Artikal {s.SifRob} nema stanje u izvornom objektu {d.TipObj}{d.SifObj}. Prenos nije moguće knjižiti.");

            double fc=Convert.ToDouble(r.GetValue(0)),nc=Convert.ToDouble(r.GetValue(1)),izvornaCijena=Convert.ToDouble(r.GetValue(2)),raspoloziva=Convert.ToDouble(r.GetValue(3));
            // The reader is closed before the UPDATE, because the same connection runs the next
            // command.
            await r.CloseAsync();
            // A tolerance of 0.0005 absorbs rounding. For example, 9.9996 available against 10
            // requested passes, since 9.9996 + 0.0005 = 10.0001 is not below 10.
            if(raspoloziva+0.0005<s.Kolicina)
                throw new InvalidOperationException($"Artikal {s.SifRob}: raspoloživo {raspoloziva:N3}, a za prenos je uneseno {s.Kolicina:N3}.");
            s.Fc=fc;s.Nc=nc;s.ZavisniTrosak=0;s.DuzCijena=izvornaCijena;
            await using var u=new SqlCommand(
@"UPDATE RobaKarticaPredracuna
SET FC=@fc,NC=@nc,DUZCIJENA=@izv
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd AND SIFROB=@sr AND RBR=@rbr",cn,tr);
            AddKey(u,d);u.Parameters.AddWithValue("@sr",s.SifRob);u.Parameters.AddWithValue("@rbr",s.Rbr);
            u.Parameters.AddWithValue("@fc",fc);u.Parameters.AddWithValue("@nc",nc);u.Parameters.AddWithValue("@izv",izvornaCijena);
            // The line is looked up on the pro-forma card first. If no row there matched, the
            // regular card is updated instead.
            if(await u.ExecuteNonQueryAsync()==0)
            {
                await using var ul=new SqlCommand(
@"UPDATE RobaKartica
SET FC=@fc,NC=@nc,DUZCIJENA=@izv
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd AND SIFROB=@sr AND RBR=@rbr",cn,tr);
                AddKey(ul,d);ul.Parameters.AddWithValue("@sr",s.SifRob);ul.Parameters.AddWithValue("@rbr",s.Rbr);
                ul.Parameters.AddWithValue("@fc",fc);ul.Parameters.AddWithValue("@nc",nc);ul.Parameters.AddWithValue("@izv",izvornaCijena);
                await ul.ExecuteNonQueryAsync();
            }
        }
    }
}
