/*
 * Posts one material document to a warehouse inside a single serializable transaction. It checks
 * module rights, validates the draft and, for an import receipt, spreads allocatable import costs
 * over the lines to raise their unit cost. It then writes a header, one card row per line, and
 * updates or inserts the stock row for each material. Correction documents (TIPDOK=4) only reprice
 * stock and record the total value difference, while import receipts also store the cost summary,
 * each cost and the per-line allocation. Any exception rolls the whole transaction back and is
 * rethrown.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Shared.Security;
namespace talriNix.Services
{
 public sealed partial class MaterialService
 {
  /// <summary>
  /// Returns the new document number; confirmShortage is handed to InventoryIssuePolicy, which
  /// checks stock on outgoing lines.
  /// </summary>
  public async Task<int> CreateDocumentAsync(MaterialDocumentDraft d, Func<string,bool> confirmShortage=null)
  {
   // The rights check runs before schema setup and all validation.
   await ModuleAccess.DemandAsync("Materijalno", RightAction.Create, d.TipMag, d.MagId);
   InventoryIssuePolicy issuePolicy=new(confirmShortage);
   await new MaterialAccountingService().EnsureSchemaAsync();
   if(d.TipDok==81 || d.TipDok==101) throw new InvalidOperationException("Autogenerirani izlaz i faktura kreiraju se kroz radni nalog / Fakturiši materijal.");
   if(d.Lines.Count==0) throw new InvalidOperationException("Dokument mora imati barem jednu stavku.");
   if(d.IsImport && d.TipDok!=1) throw new InvalidOperationException("Troškovi uvoza mogu se vezati samo za ulaz materijala TIPDOK=1.");
   if(d.IsImport && string.IsNullOrWhiteSpace(d.PozivNaBroj)) throw new InvalidOperationException("Uvozna primka mora imati Poziv na broj / broj fakture dobavljača. Taj broj je veza sa računima troška.");
   // The lines are copied so that import allocation can change Cijena on the copies while the
   // draft lines keep the supplier price.
   var lines=d.Lines.Select(x=>new MaterialDocumentLine{Rbr=x.Rbr,TipMat=x.TipMat,MatId=x.MatId,Naziv=x.Naziv,Jmj=x.Jmj,Kolicina=x.Kolicina,Cijena=x.Cijena,Mult=x.Mult}).ToList();
   // Each line's purchase value is rounded to cents before summing, so invoiceValue is the sum of
   // the rounded line values.
   var purchaseValues=d.Lines.Select(x=>Math.Round(x.Kolicina*x.Cijena,2)).ToList();
   decimal invoiceValue=purchaseValues.Sum();
   var importTransfers=new decimal[d.Lines.Count];
   if(d.IsImport)
   {
    // Only costs flagged UlaziUNabavnu are allocated; other costs are still stored later but do
    // not change unit prices.
    decimal importableCosts=Math.Round(d.ImportCosts.Where(x=>x.UlaziUNabavnu).Sum(x=>x.Osnovica),2);
    if(importableCosts!=0m)
    {
     if(invoiceValue<=0m) throw new InvalidOperationException("Fakturna vrijednost uvozne primke mora biti veća od nule.");
     decimal countedTotal=0m;
     for(int i=0;i<d.Lines.Count;i++)
     {
      // Lines get a share proportional to their purchase value, and the last line takes the
      // remainder so the shares add up exactly to the total; with costs 10.00 over three lines of
      // 1.00 each, the shares are 3.33, 3.33 and 3.34.
      importTransfers[i]=i==d.Lines.Count-1?importableCosts-countedTotal:Math.Round(importableCosts*purchaseValues[i]/invoiceValue,2);
      countedTotal+=importTransfers[i];
      decimal qty=d.Lines[i].Kolicina;
      // The quantity check comes before the division below, and a zero or negative quantity aborts
      // the whole document.
      if(qty<=0m) throw new InvalidOperationException("Količina uvozne stavke mora biti veća od nule.");
      // The new unit cost is the line value plus its share, divided by quantity, at 4 decimals;
      // for example 100.00 plus 3.33 over 4 units gives 25.8325.
      lines[i].Cijena=Math.Round((purchaseValues[i]+importTransfers[i])/qty,4);
     }
    }
   }

   await using var conn=CreateConnection();
   await conn.OpenAsync();
   // This runs with a null transaction, before the transaction is opened.
   await EnsureDocumentDateSchemaAsync(conn,null);
   // Serializable isolation, together with the UPDLOCK,HOLDLOCK reads below, keeps concurrent
   // documents from reading the same stock row or document number before this one commits.
   await using var tx=(SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
   try
   {
    int doc=await NextDocAsync(conn,tx,d.TipMag,d.MagId,d.TipDok);
    // With no partner type, or "-", the warehouse itself is recorded as the partner; otherwise
    // only the first character of TipKom is kept.
    string komitType=string.IsNullOrWhiteSpace(d.TipKom)||d.TipKom=="-"?d.TipMag:d.TipKom.Substring(0,1);
    int komitId=string.IsNullOrWhiteSpace(d.TipKom)||d.TipKom=="-"?d.MagId:d.KomitId;
    const string hdrSql="INSERT DokumentMaterijal(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,DATDOK,DATPRIJEMA,ROKPL,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA,TIPPROM,PROMETID,TIPODG,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PLACENO,PDV,FISKRACUN)\r\n"
                       +"VALUES(@tm,@mi,@td,@bd,@tk,@ki,@dt,@dd,@dr,@rok,@op,@pz,@pd,0,@nap,NULL,NULL,NULL,0,NULL,NULL,NULL,0,@vat,0)";
    await using(var h=new SqlCommand(hdrSql,conn,tx))
    {
     // A negative payment term is stored as 0, dates are cut to the day, and null texts become
     // empty strings.
     h.Parameters.AddWithValue("@tm",d.TipMag); h.Parameters.AddWithValue("@mi",d.MagId); h.Parameters.AddWithValue("@td",d.TipDok); h.Parameters.AddWithValue("@bd",doc); h.Parameters.AddWithValue("@tk",komitType); h.Parameters.AddWithValue("@ki",komitId); h.Parameters.AddWithValue("@dt",d.Datum.Date); h.Parameters.AddWithValue("@dd",d.DatumDokumenta.Date); h.Parameters.AddWithValue("@dr",d.DatumPrijema.Date); h.Parameters.AddWithValue("@rok",Math.Max(0,d.RokPlacanja)); h.Parameters.AddWithValue("@op",d.Opis??""); h.Parameters.AddWithValue("@pz",d.PozivNaBroj??""); h.Parameters.AddWithValue("@pd",d.PozivDatum.Date); h.Parameters.AddWithValue("@nap",d.Napomena??""); h.Parameters.AddWithValue("@vat",d.Pdv?1:0);
     await h.ExecuteNonQueryAsync();
    }

    // The sign of this document-type multiplier decides whether lines add to or remove from stock.
    var multiplier=MaterialDocumentTypes.Mult(d.TipDok);
    int rb=0;
    decimal correctionDifference=0m;
    foreach(var line in lines)
    {
     // When no stock row exists, the line's own price stands in as the current cost.
     decimal oldQty=0,oldCost=line.Cijena;bool exists=false;
     await using(var ex=new SqlCommand("SELECT KOLICINA,CIJENA FROM MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m",conn,tx))
     {
      ex.Parameters.AddWithValue("@tm",d.TipMag);ex.Parameters.AddWithValue("@mi",d.MagId);ex.Parameters.AddWithValue("@t",line.TipMat);ex.Parameters.AddWithValue("@m",line.MatId);
      await using var r=await ex.ExecuteReaderAsync();
      if(await r.ReadAsync()){exists=true;oldQty=Convert.ToDecimal(r[0]);oldCost=Convert.ToDecimal(r[1]);}
     }
     // Correction documents (TIPDOK=4) increase/decrease only price/value; they may not create or change KOLICINA.
     if(multiplier<0) await issuePolicy.CheckAsync(conn,tx,d.TipMag,d.MagId,line.MatId+" - "+line.Naziv,oldQty,line.Kolicina);
     // Outgoing lines are valued at the stock's current average cost; incoming lines and
     // corrections use the line price.
     decimal oldAccountingCost=d.TipDok==4?line.Cijena:multiplier<0?oldCost:line.Cijena;
     decimal vr=Math.Round(line.Kolicina*oldAccountingCost,2);
     // FC is written with the same @c value as CIJENA.
     await using(var i=new SqlCommand("INSERT KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC) VALUES(@tm,@mi,@td,@bd,@r,@t,@m,@q,@c,@v,@x,@c)",conn,tx))
     {
      i.Parameters.AddWithValue("@tm",d.TipMag);i.Parameters.AddWithValue("@mi",d.MagId);i.Parameters.AddWithValue("@td",d.TipDok);i.Parameters.AddWithValue("@bd",doc);i.Parameters.AddWithValue("@r",++rb);i.Parameters.AddWithValue("@t",line.TipMat);i.Parameters.AddWithValue("@m",line.MatId);i.Parameters.AddWithValue("@q",line.Kolicina);i.Parameters.AddWithValue("@c",oldAccountingCost);i.Parameters.AddWithValue("@v",vr);i.Parameters.AddWithValue("@x",multiplier);
      await i.ExecuteNonQueryAsync();
     }
     if(d.TipDok==4)
     {
      if(!exists) throw new InvalidOperationException($"Materijal {line.MatId} nema lager slog za ispravku vrijednosti.");
      // The correction difference is the held quantity times the price change; for example, 10
      // units repriced from 2.00 to 2.50 add 5.00.
      correctionDifference+=Math.Round(oldQty*(line.Cijena-oldCost),2);
      await using var u=new SqlCommand("UPDATE MaterijalKolicina SET CIJENA=@c WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m",conn,tx);
      u.Parameters.AddWithValue("@c",line.Cijena);u.Parameters.AddWithValue("@tm",d.TipMag);u.Parameters.AddWithValue("@mi",d.MagId);u.Parameters.AddWithValue("@t",line.TipMat);u.Parameters.AddWithValue("@m",line.MatId);
      await u.ExecuteNonQueryAsync();
      // Skipping the rest of the loop leaves KOLICINA unchanged for corrections.
      continue;
     }
     decimal newQty=oldQty+multiplier*line.Kolicina;
     decimal newCost=oldCost;
     // Receipts recompute a weighted average cost, for example 10 units at 2.00 plus 5 at 3.20
     // gives 36.00 / 15 = 2.4000. When the new quantity is zero, the line price is used to avoid
     // dividing by zero. Issues keep the old cost.
     if(multiplier>0) newCost=newQty==0?line.Cijena:Math.Round((oldQty*oldCost+line.Kolicina*line.Cijena)/newQty,4);
     // An existing stock row is updated; otherwise a new row is inserted with the computed
     // quantity and cost.
     if(exists)
     {
      await using var u=new SqlCommand("UPDATE MaterijalKolicina SET KOLICINA=@q,CIJENA=@c WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m",conn,tx);
      u.Parameters.AddWithValue("@q",newQty);u.Parameters.AddWithValue("@c",newCost);u.Parameters.AddWithValue("@tm",d.TipMag);u.Parameters.AddWithValue("@mi",d.MagId);u.Parameters.AddWithValue("@t",line.TipMat);u.Parameters.AddWithValue("@m",line.MatId);
      await u.ExecuteNonQueryAsync();
     }
     else
     {
      await using var ins=new SqlCommand("INSERT MaterijalKolicina(TIPMAG,MAGID,TIPMAT,MATID,KOLICINA,CIJENA) VALUES(@tm,@mi,@t,@m,@q,@c)",conn,tx);
      ins.Parameters.AddWithValue("@tm",d.TipMag);ins.Parameters.AddWithValue("@mi",d.MagId);ins.Parameters.AddWithValue("@t",line.TipMat);ins.Parameters.AddWithValue("@m",line.MatId);ins.Parameters.AddWithValue("@q",newQty);ins.Parameters.AddWithValue("@c",newCost);
      await ins.ExecuteNonQueryAsync();
     }
    }
    // The summed correction difference is saved once, after all lines are processed.
    if(d.TipDok==4) await new MaterialAccountingService().SaveCorrectionMetaAsync(conn,tx,d.TipMag,d.MagId,d.TipDok,doc,correctionDifference);
    if(d.IsImport)
    {
     // This is recomputed with the same filter and rounding as the allocation step, so it matches
     // the total spread over the lines.
     decimal importableCosts=Math.Round(d.ImportCosts.Where(x=>x.UlaziUNabavnu).Sum(x=>x.Osnovica),2);
     await using(var imp=new SqlCommand("INSERT dbo.talriNix_MaterijalUvoz(TIPMAG,MAGID,TIPDOK,BRDOK,FakturnaVrijednost,ZavisniTroskovi,Raspodjela,VezaPoziv) VALUES(@tm,@mi,@td,@bd,@fv,@zt,@ra,@vp)",conn,tx))
     {
      // The allocation method defaults to "VRIJEDNOST" when the draft gives none.
      imp.Parameters.AddWithValue("@tm",d.TipMag);imp.Parameters.AddWithValue("@mi",d.MagId);imp.Parameters.AddWithValue("@td",d.TipDok);imp.Parameters.AddWithValue("@bd",doc);imp.Parameters.AddWithValue("@fv",invoiceValue);imp.Parameters.AddWithValue("@zt",importableCosts);imp.Parameters.AddWithValue("@ra",d.ImportAllocation??"VRIJEDNOST");imp.Parameters.AddWithValue("@vp",d.PozivNaBroj??"");await imp.ExecuteNonQueryAsync();
     }
     // The line counter is reset so that cost rows are numbered from 1.
     rb=0;
     foreach(var c in d.ImportCosts)
     {
      await using var ins=new SqlCommand("INSERT dbo.talriNix_MaterijalUvozTrosak(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,Vrsta,BrojDok,Datum,TIPKOM,SIFKOM,Osnovica,PDV,UlaziUNabavnu,VezaPoziv,FinTipObj,FinTipDok,FinBrDok,FinKonto) VALUES(@tm,@mi,@td,@bd,@r,@v,@broj,@dat,@tk,@sk,@o,@p,@u,@vp,@fo,@ft,@fb,@fk)",conn,tx);
      // The partner type defaults to "K"; financial link fields are stored as NULL when they are
      // blank or not positive.
      ins.Parameters.AddWithValue("@tm",d.TipMag);ins.Parameters.AddWithValue("@mi",d.MagId);ins.Parameters.AddWithValue("@td",d.TipDok);ins.Parameters.AddWithValue("@bd",doc);ins.Parameters.AddWithValue("@r",++rb);ins.Parameters.AddWithValue("@v",c.Vrsta??"");ins.Parameters.AddWithValue("@broj",c.BrojDok??"");ins.Parameters.AddWithValue("@dat",c.Datum.Date);ins.Parameters.AddWithValue("@tk",string.IsNullOrWhiteSpace(c.TipKom)?"K":c.TipKom.Substring(0,1));ins.Parameters.AddWithValue("@sk",c.KomitId);ins.Parameters.AddWithValue("@o",c.Osnovica);ins.Parameters.AddWithValue("@p",c.Pdv);ins.Parameters.AddWithValue("@u",c.UlaziUNabavnu?1:0);ins.Parameters.AddWithValue("@vp",d.PozivNaBroj??"");ins.Parameters.AddWithValue("@fo",string.IsNullOrWhiteSpace(c.FinObjectType)?DBNull.Value:c.FinObjectType.Substring(0,1));ins.Parameters.AddWithValue("@ft",c.FinTypeId>0?c.FinTypeId:DBNull.Value);ins.Parameters.AddWithValue("@fb",c.FinNumber>0?c.FinNumber:DBNull.Value);ins.Parameters.AddWithValue("@fk",string.IsNullOrWhiteSpace(c.FinAccount)?DBNull.Value:c.FinAccount);
      await ins.ExecuteNonQueryAsync();
     }
     // One allocation row per line records the original value, the allocated share, and the final
     // value and unit cost; with no allocatable costs, the shares are zero and the prices are
     // unchanged.
     for(int i=0;i<d.Lines.Count;i++)
     {
      // The final value is rebuilt from the 4-decimal cost, so it can differ from purchase value
      // plus share by a cent.
      var line=lines[i];decimal finalValue=Math.Round(line.Kolicina*line.Cijena,2);
      await using var ins=new SqlCommand("INSERT dbo.talriNix_MaterijalUvozRaspodjela(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,MATID,FakturnaVrijednost,DodijeljenTrosak,KonacnaVrijednost,KonacnaNC) VALUES(@tm,@mi,@td,@bd,@r,@m,@fv,@tr,@kv,@nc)",conn,tx);
      ins.Parameters.AddWithValue("@tm",d.TipMag);ins.Parameters.AddWithValue("@mi",d.MagId);ins.Parameters.AddWithValue("@td",d.TipDok);ins.Parameters.AddWithValue("@bd",doc);ins.Parameters.AddWithValue("@r",i+1);ins.Parameters.AddWithValue("@m",line.MatId);ins.Parameters.AddWithValue("@fv",purchaseValues[i]);ins.Parameters.AddWithValue("@tr",importTransfers[i]);ins.Parameters.AddWithValue("@kv",finalValue);ins.Parameters.AddWithValue("@nc",line.Cijena);
      await ins.ExecuteNonQueryAsync();
     }
    }
    // The number is returned only after commit, and it is the same number used on every row
    // written above.
    await tx.CommitAsync();return doc;
   }
   catch{await tx.RollbackAsync();throw;}
  }
 }
}
