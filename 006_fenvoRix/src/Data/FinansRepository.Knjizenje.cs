/*
 * Posts a goods document to stock in one SQL transaction. KnjiziDokumentAsync checks rights, rules
 * and that the document is still unposted. For each line it then locks the RobaKolicina row and
 * updates or inserts it, and where prices change it adds automatic adjustment documents of type 30
 * or 31. The helpers below use the caller's connection and transaction, so their writes commit or
 * roll back together with the posting. Earlier automatic adjustments carrying the same reference
 * are deleted before new ones are created, so posting again replaces them instead of adding to
 * them.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FinansWpf.Models;
using System.Data;
using System.Data.Common;
namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Returns the adjustment number stored in BROJNIV, or 0 when no adjustment was made or the
    /// type takes the pre-invoice card path. potvrdiMinus is passed to the stock check for output
    /// documents. originalStorna, when given, has its adjustments cloned and is linked to this
    /// document.
    /// </summary>
    public async Task<int> KnjiziDokumentAsync(
        RobniDokument d,
        Func<string,bool>? potvrdiMinus=null,
        RobniDokument? originalStorna=null)
    {
        // Knjiženje u bilo koji skladišni dokument je svjesna operacija.
        await Services.UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj,
            talriNix.Shared.Security.RightAction.Post);
        Services.RobniDocumentRules.ValidateTransferDestination(
            d.TipObj, d.SifObj, d.TipDok, d.TipKom, d.KomitId);
        await ProvjeriMinimalneMarzeAsync(d);
        await EnsureInventorySnapshotsAsync();
        if (talriNix.Shared.Fiscal.RetailCustomerRules.IsSalesDocument(d.TipDok) &&
            talriNix.Shared.Fiscal.RetailCustomerRules.IsAnonymous(d.TipKom, d.KomitId))
        {
            // An anonymous buyer on a sales document is set to the generic K/0 customer in memory,
            // and these changes to d stay even if posting later fails. The physical-person record
            // is ensured on its own connection, outside the posting transaction.
            d.TipKom = "K";
            d.KomitId = 0;
            d.VoziloId = 0;
            await using var buyer = new SqlConnection(_cs);
            await buyer.OpenAsync();
            await talriNix.Shared.Fiscal.RetailCustomerRules.EnsurePhysicalPersonAsync(buyer);
        }
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await EnsureNotProductionLinkedAsync(cn,null,d);
        if(d.TipDok==7)
            throw new InvalidOperationException("Tip 7 knjiži se automatski prenosom iz materijalnog skladišta.");
        if(d.TipDok==55)
        {
            // Schema work for type 55 runs before the transaction begins.
            await talriNix.Shared.Inventory.InventoryItemLinks.EnsureSchemaAsync(cn);
        }
        await using SqlTransaction tr=(SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            // UPDLOCK with HOLDLOCK holds the header row until commit, so two postings of the same
            // document run one after the other and the second finds KNJIZENO already set.
            await using var ck=new SqlCommand("SELECT ISNULL(KNJIZENO,0) FROM RobaDokument WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr);
            AddKey(ck,d);
            var kn=await ck.ExecuteScalarAsync();
            // No row means the document was never saved, and a nonzero flag means it is already
            // posted.
            if(kn==null||kn is DBNull) throw new InvalidOperationException("Dokument prvo mora biti snimljen.");
            if(Convert.ToInt32(kn)!=0) throw new InvalidOperationException("Dokument je već knjižen.");
            await talriNix.Shared.Fiscal.FiscalCorrection.AssertCanPostAsync(cn,tr,
                talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("ROB",d.TipObj,d.SifObj,d.TipDok,d.BrDok));
            // Stores the anonymous-buyer change in the header; it runs whenever KomitId is 0 on a
            // sales document.
            if(talriNix.Shared.Fiscal.RetailCustomerRules.IsSalesDocument(d.TipDok)&&d.KomitId==0)
            {
                await using var kupac=new SqlCommand("UPDATE dbo.RobaDokument SET TIPKOM='K',KOMITID=0,VOZILOID=0 WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr);
                AddKey(kupac,d);
                await kupac.ExecuteNonQueryAsync();
            }
            // Types that use the pre-invoice card are only audited and flagged as posted, then
            // committed with a return of 0. No stock rows, adjustments or transfers are touched.
            if(KoristiPredracunskuKarticu(d.TipDok))
            {
                await DokumentAuditRepository.UpisiUTransakcijiAsync(cn,tr,d,
                    Guid.NewGuid(),"KNJIŽI ROBNO","USPJEH",$"Stavke: {d.Stavke.Count}; prethodna zaliha/cijene sačuvane.");
                await PostaviKnjizeno(cn,tr,d,true);
                await tr.CommitAsync();
                d.Knjizeno=true;
                return 0;
            }
            await PolovnaVozilaRepository.ValidatePostingAsync(cn,tr,d);
            // A document counts as a reversal only by this description prefix. Reversals skip the
            // stock check, cost locking, receipt price updates and the automatic adjustments built
            // in the loop.
            bool jeStorno=d.Opis?.StartsWith("STORNO DOKUMENTA ",
                StringComparison.OrdinalIgnoreCase)==true;
            // Only output types above 50 get the stock check, and potvrdiMinus is handed on to it.
            if(!jeStorno && d.TipDok>50)
                await ProvjeriZalihuZaIzlazAsync(cn,tr,d,potvrdiMinus);
            if(!jeStorno && Services.RobniDocumentRules.
                LockSourceCostAtPosting(d.TipDok))
                await PripremiPrenosIzvorneVrijednostiAsync(cn,tr,d);
            await PrenesiRadneStavkeUKarticuAsync(cn,tr,d);
            // Shared reference for the automatic adjustments: TipObj V, SifObj 1, TipDok 101,
            // BrDok 15 gives V1/101-15. ObrisiAutomatskuNivelacijuAsync uses it to find earlier
            // ones.
            string poziv=$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
            await ObrisiAutomatskuNivelacijuAsync(cn,tr,d,poziv);
            // Header numbers stay 0 until the first qualifying line creates that header, and the
            // rbr counters number its lines from 1.
            int brojNiv30=0,brojNiv31=0,rbrNiv30=0,rbrNiv31=0;
            await ClearInventorySnapshotsAsync(cn,tr,d);
            foreach(var s in d.Stavke)
            {
                await SaveInventorySnapshotAsync(cn,tr,d,s.SifRob);
                double staraKol=0,staraCij=0,staraNc=0;bool imaStanje=false;
                // Locks the article's stock row so quantity and costs cannot change between this
                // read and the write below.
                await using var r0=new SqlCommand("SELECT TOP 1 ISNULL(KOLICINA,0),ISNULL(CIJENA,0),ISNULL(NC,0)\r\nFROM RobaKolicina WITH (UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn,tr);
                AddKeyObj(r0,d);r0.Parameters.AddWithValue("@sif",s.SifRob);
                await using(var r=await r0.ExecuteReaderAsync())
                    if(await r.ReadAsync())
                    {
                        imaStanje=true;
                        staraKol=Convert.ToDouble(r.GetValue(0));
                        staraCij=Convert.ToDouble(r.GetValue(1));
                        staraNc=Convert.ToDouble(r.GetValue(2));
                    }
                // Types above 50 subtract and every other type adds, rounded to three decimals.
                // With old stock 10 and a line of 3, type 101 gives 7 and type 20 gives 13.
                int mult=d.TipDok>50?-1:1;
                double novaKol=Math.Round(staraKol+s.Kolicina*mult,3);
                if(imaStanje)
                {
                    // Non-reversal receipts (types below 50 other than 0) overwrite FC, NC and
                    // selling price. NC becomes a weighted average of old stock and the receipt
                    // only for average-cost types; otherwise the line's NC replaces it.
                    if(!jeStorno && d.TipDok<50 && d.TipDok!=0){
                        await using var upd=new SqlCommand("UPDATE RobaKolicina SET KOLICINA=@kol,FC=@fc,NC=@nc,CIJENA=@cij\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn,tr);
                        AddKeyObj(upd,d);upd.Parameters.AddWithValue("@sif",s.SifRob);
                        upd.Parameters.AddWithValue("@kol",novaKol);
                        upd.Parameters.AddWithValue("@fc",s.Fc);
                        upd.Parameters.AddWithValue("@nc",Services.RobniDocumentRules.IsAverageCostReceipt(d.TipDok)
                            ? Services.InventoryCost.WeightedAverage(staraKol,staraNc,s.Kolicina,s.Nc)
                            : s.Nc);
                        upd.Parameters.AddWithValue("@cij",s.Cijena);
                        await upd.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        // Outputs, type 0, type 50 and reversals change only quantity and NC. NC
                        // keeps the stock value except on a reversal, where the signed returned
                        // quantity is averaged in.
                        await using var upd=new SqlCommand("UPDATE RobaKolicina SET KOLICINA=@kol,NC=@nc\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sif",cn,tr);
                        AddKeyObj(upd,d);upd.Parameters.AddWithValue("@sif",s.SifRob);
                        upd.Parameters.AddWithValue("@kol",novaKol);
                        double nova=staraNc;
                        if(jeStorno)
                        {
                            try
                            {
                                nova=Services.InventoryCost.WeightedAverage(
                                    staraKol,staraNc,s.Kolicina*mult,s.Nc);
                            }
                            catch(InvalidOperationException ex)
                            {
                                // The averaging failure is rethrown with the article's stock,
                                // costs and quantities, keeping the original as inner exception.
                                throw new InvalidOperationException(
                                    $"Artikal {s.SifRob}: storno nije knjižen. Stanje {staraKol}, "
                                    +$"NC lagera {staraNc}, povrat {s.Kolicina*mult}, NC originala {s.Nc}. {ex.Message}",ex);
                            }
                        }
                        upd.Parameters.AddWithValue("@nc",nova);
                        await upd.ExecuteNonQueryAsync();
                    }
                }
                else
                {
                    // With no stock row, the line's FC, NC and price seed a new row, and the
                    // signed quantity means an output starts negative.
                    await using var ins=new SqlCommand("INSERT INTO RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA)\r\nVALUES(@to,@so,@sif,@kol,@fc,@nc,@cij)",cn,tr);
                    AddKeyObj(ins,d);ins.Parameters.AddWithValue("@sif",s.SifRob);
                    ins.Parameters.AddWithValue("@kol",novaKol);
                    ins.Parameters.AddWithValue("@fc",s.Fc);
                    ins.Parameters.AddWithValue("@nc",s.Nc);ins.Parameters.AddWithValue("@cij",s.Cijena);
                    await ins.ExecuteNonQueryAsync();
                }
                // A type 101 invoice on object type V can give two adjustments over the sold
                // quantity at old NC. Type 30 records list price to invoiced price, and type 31
                // records invoiced price to price after discount.
                if(d.PolovnoVozilo==null&&!jeStorno&&d.TipObj=="V"&&d.TipDok==101)
                {
                    if(Math.Abs(s.DuzCijena-s.Cijena)>8e-08)
                    {
                        if(brojNiv30==0)brojNiv30=await KreirajNivelacijaZaglavljeAsync(cn,tr,d,30,poziv,"KOREKCIJA CIJENE NA VP RAČUNU — PRODATA KOLIČINA");
                        await DodajNivelacijaStavkuAsync(cn,tr,d,30,brojNiv30,++rbrNiv30,s,s.Kolicina,staraNc,s.DuzCijena,s.Cijena);
                    }
                    if(Math.Abs(s.Rabat)>8e-08)
                    {
                        if(brojNiv31==0)brojNiv31=await KreirajNivelacijaZaglavljeAsync(cn,tr,d,31,poziv,"ODOBRENI RABAT NA VP RAČUNU");
                        await DodajNivelacijaStavkuAsync(cn,tr,d,31,brojNiv31,++rbrNiv31,s,s.Kolicina,staraNc,s.Cijena,s.CijenaNakonRabata);
                    }
                }
                else if(d.PolovnoVozilo==null&&!jeStorno&&d.TipDok==101&&Math.Abs(s.DuzCijena-s.Cijena)>8e-05)
                {
                    // For type 101 on other objects, a price gap above 8e-05 becomes a single type
                    // 31 line from list to invoiced price.
                    if(brojNiv31==0)brojNiv31=await KreirajNivelacijaZaglavljeAsync(cn,tr,d,31,poziv,"AUTOM.KREIRAN ODDOBRENJE O RABATU ili PROMJENA CIJ.");
                    await DodajNivelacijaStavkuAsync(cn,tr,d,31,brojNiv31,++rbrNiv31,s,s.Kolicina,staraNc,s.DuzCijena,s.Cijena);
                }
                else if(d.PolovnoVozilo==null&&!jeStorno&&d.TipDok<50&&d.TipDok!=0 && staraKol>0.0008 && Math.Abs(staraCij-s.Cijena)>8e-05)
                {
                    // A receipt into existing stock above 0.0008 units with a new selling price
                    // revalues the whole old quantity at the line's NC. For example, 10 units
                    // priced 5.00 and now 5.50 give a type 30 line of 10, 5.00 to 5.50.
                    if(brojNiv30==0)brojNiv30=await KreirajNivelacijaZaglavljeAsync(cn,tr,d,30,poziv,"AUTOMATSKI KREIRANA NIVELACIJA CIJENA NA ULAZU ROBE");
                    await DodajNivelacijaStavkuAsync(cn,tr,d,30,brojNiv30,++rbrNiv30,s,staraKol,s.Nc,staraCij,s.Cijena);
                }
            }
            if(originalStorna!=null)
            {
                // Adjustments of the reversed document are cloned, and a positive result replaces
                // the type 30 number.
                int storno30=await CloneStornoLevelsAsync(cn,tr,originalStorna,d,poziv);
                if(storno30>0)brojNiv30=storno30;
            }
            // The type 31 number wins when both exist, so only one number reaches BROJNIV and the
            // caller.
            int brojNiv=brojNiv31>0?brojNiv31:brojNiv30;
            if(brojNiv>0)
            {
                await using var bn=new SqlCommand("UPDATE RobaDokument SET BROJNIV=@bn WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr);
                AddKey(bn,d);bn.Parameters.AddWithValue("@bn",brojNiv);await bn.ExecuteNonQueryAsync();
            }
            int prijemniBroj=0;
            // For a paired transfer the matching receipt is created and posted in this same
            // transaction. Its number reaches d only after commit.
            if(JeParniPrenos(d))
            {
                prijemniBroj=await KreirajIProknjiziPrijemPrenosaAsync(cn,tr,d);
            }
            await DokumentAuditRepository.UpisiUTransakcijiAsync(cn,tr,d,
                Guid.NewGuid(),"KNJIŽI ROBNO","USPJEH",$"Stavke: {d.Stavke.Count}; prethodna zaliha/cijene sačuvane.");
            if(originalStorna!=null)
                await LinkStornoInTransactionAsync(cn,tr,originalStorna,d);
            // d.Knjizeno and the receipt number are set only after a successful commit. The catch
            // rolls back and rethrows.
            await PostaviKnjizeno(cn,tr,d,true);
            await tr.CommitAsync();
            d.Knjizeno=true;
            d.AutomatskiPrijemBrDok=prijemniBroj;
            return brojNiv;
        }catch{await tr.RollbackAsync();throw;}
    }
    /// <summary>
    /// For each line, fixes FC, NC and the source selling price from the stock row at posting time,
    /// falling back to the article's NC. With no stock row, the line's own positive values are
    /// used, and a missing NC stops the posting. Values go onto the line object and its card row.
    /// </summary>
    private static async Task PripremiPrenosIzvorneVrijednostiAsync(
        SqlConnection cn,SqlTransaction tr,RobniDokument d)
    {
        foreach(var s in d.Stavke)
        {
            // COALESCE takes the stock value first, then the article's NC, then 0. The fourth
            // column tells whether a stock row exists. No row in Robe means the article is
            // unknown.
            await using var q=new SqlCommand("SELECT COALESCE(K.FC,R.NC,0),COALESCE(K.NC,R.NC,0),ISNULL(K.CIJENA,0),CASE WHEN K.SIFROB IS NULL THEN 0 ELSE 1 END\r\nFROM Robe R LEFT JOIN RobaKolicina K WITH (UPDLOCK,HOLDLOCK) ON K.SIFROB=R.SIFROB AND K.TIPOBJ=@to AND K.SIFOBJ=@so\r\nWHERE R.SIFROB=@sr",cn,tr);
            AddKeyObj(q,d);q.Parameters.AddWithValue("@sr",s.SifRob);
            await using var r=await q.ExecuteReaderAsync();
            if(!await r.ReadAsync())throw new InvalidOperationException($"Artikal {s.SifRob} ne postoji u šifarniku.");
            bool imaStanje=Convert.ToInt32(r[3])!=0;
            double fc=Convert.ToDouble(r[0]);
            double nc=Convert.ToDouble(r[1]);
            double izvornaCijena=Convert.ToDouble(r[2]);
            if(!imaStanje)
            {
                // Without stock, an article NC of 3.00 with line NC 4.20 gives 4.20, and line NC 0
                // keeps 3.00. If both are 0 the transfer is refused.
                if(s.Nc>0)nc=s.Nc;
                if(s.Fc>0)fc=s.Fc;
                if(s.DuzCijena>0)izvornaCijena=s.DuzCijena;
                if(nc<=0)
                    throw new InvalidOperationException($"Artikal {s.SifRob}: nema poznate nabavne cijene. Unesi NC prije prenosa u minus.");
            }
            // ZavisniTrosak is zeroed on the line object only; the updates below write just FC, NC
            // and DUZCIJENA.
            s.Fc=fc;s.Nc=nc;s.ZavisniTrosak=0;s.DuzCijena=izvornaCijena;
            await using var u=new SqlCommand("UPDATE RobaKarticaPredracuna\r\nSET FC=@fc,NC=@nc,DUZCIJENA=@izv\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd AND SIFROB=@sr AND RBR=@rbr",cn,tr);
            AddKey(u,d);u.Parameters.AddWithValue("@sr",s.SifRob);u.Parameters.AddWithValue("@rbr",s.Rbr);
            u.Parameters.AddWithValue("@fc",fc);u.Parameters.AddWithValue("@nc",nc);u.Parameters.AddWithValue("@izv",izvornaCijena);
            // The pre-invoice card row is tried first, and the regular card is updated only when
            // that matched no row.
            if(await u.ExecuteNonQueryAsync()==0)
            {
                await using var ul=new SqlCommand("UPDATE RobaKartica\r\nSET FC=@fc,NC=@nc,DUZCIJENA=@izv\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd AND SIFROB=@sr AND RBR=@rbr",cn,tr);
                AddKey(ul,d);ul.Parameters.AddWithValue("@sr",s.SifRob);ul.Parameters.AddWithValue("@rbr",s.Rbr);
                ul.Parameters.AddWithValue("@fc",fc);ul.Parameters.AddWithValue("@nc",nc);ul.Parameters.AddWithValue("@izv",izvornaCijena);
                await ul.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Numbers per object and adjustment type as MAX+1 under an update and hold lock, so concurrent
    /// postings on the same object wait instead of reading the same maximum. Existing 4 and 7 give
    /// 8, and none gives 1. The header is inserted already posted, dated with the document date and
    /// carrying the source reference.
    /// </summary>
    private static async Task<int> KreirajNivelacijaZaglavljeAsync(SqlConnection cn,SqlTransaction tr,
        RobniDokument d,int tipNiv,string poziv,string opis)
    {
        await using var cb=new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaNivelacijaDokument WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@tn",cn,tr);
        AddKeyObj(cb,d);cb.Parameters.AddWithValue("@tn",tipNiv);
        int broj=Convert.ToInt32(await cb.ExecuteScalarAsync());
        await using var ck=new SqlCommand("INSERT INTO RobaNivelacijaDokument\r\n(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,OPIS,POZIV,DATUMPOZIVA,KNJIZENO,SYNC)\r\nVALUES(@to,@so,@tn,@bn,@dat,@op,@poz,@dat,1,0)",cn,tr);
        AddKeyObj(ck,d);ck.Parameters.AddWithValue("@tn",tipNiv);ck.Parameters.AddWithValue("@bn",broj);
        ck.Parameters.AddWithValue("@dat",d.Datum);ck.Parameters.AddWithValue("@op",opis);ck.Parameters.AddWithValue("@poz",poziv);
        await ck.ExecuteNonQueryAsync();
        return broj;
    }
    /// <summary>
    /// Writes one adjustment line with quantity, cost and the old and new price. The caller
    /// supplies the line number and chooses which prices are compared.
    /// </summary>
    private static async Task DodajNivelacijaStavkuAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,
        int tipNiv,int brojNiv,int rbr,RobnaStavka s,double kolicina,double nc,double staraCijena,double novaCijena)
    {
        await using var cs=new SqlCommand("INSERT INTO RobaNivelacijaKartica\r\n(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,NC,SCIJENA,NCIJENA)\r\nVALUES(@to,@so,@tn,@bn,@rbr,@sif,@kol,@nc,@stara,@nova)",cn,tr);
        AddKeyObj(cs,d);cs.Parameters.AddWithValue("@tn",tipNiv);cs.Parameters.AddWithValue("@bn",brojNiv);
        cs.Parameters.AddWithValue("@rbr",rbr);cs.Parameters.AddWithValue("@sif",s.SifRob);cs.Parameters.AddWithValue("@kol",kolicina);
        cs.Parameters.AddWithValue("@nc",nc);cs.Parameters.AddWithValue("@stara",staraCijena);cs.Parameters.AddWithValue("@nova",novaCijena);
        await cs.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Removes automatic type 30 and 31 adjustments with this reference, lines before headers. Keys
    /// are read into a list first so the reader is closed before the deletes run on the same
    /// connection.
    /// </summary>
    private static async Task ObrisiAutomatskuNivelacijuAsync(SqlConnection cn,SqlTransaction tr,
        RobniDokument d,string poziv)
    {
        var brojevi=new List<(int tip,int broj)>();
        await using(var c=new SqlCommand("SELECT TIPDOK,BRDOK FROM RobaNivelacijaDokument\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND POZIV=@poz AND TIPDOK IN (30,31)",cn,tr))
        {
            AddKeyObj(c,d);c.Parameters.AddWithValue("@poz",poziv);
            await using var r=await c.ExecuteReaderAsync();
            while(await r.ReadAsync())brojevi.Add((Convert.ToInt32(r.GetValue(0)),Convert.ToInt32(r.GetValue(1))));
        }
        foreach(var (tip,broj) in brojevi)
        {
            await using(var c=new SqlCommand("DELETE FROM RobaNivelacijaKartica WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@tn AND BRDOK=@bn",cn,tr))
            {
                AddKeyObj(c,d);c.Parameters.AddWithValue("@tn",tip);c.Parameters.AddWithValue("@bn",broj);
                await c.ExecuteNonQueryAsync();
            }
            await using(var c=new SqlCommand("DELETE FROM RobaNivelacijaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@tn AND BRDOK=@bn",cn,tr))
            {
                AddKeyObj(c,d);c.Parameters.AddWithValue("@tn",tip);c.Parameters.AddWithValue("@bn",broj);
                await c.ExecuteNonQueryAsync();
            }
        }
    }
}
