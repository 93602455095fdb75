/*
 * Reverses the stock posting of a goods document inside one serializable transaction and returns
 * it to working status. RasknjiziDokumentAsync first checks rights and preconditions, then locks
 * and rechecks the document header. When KoristiPredracunskuKarticu is true for the type, it only
 * clears the posted flag. Otherwise it archives and deletes the document's card lines, rebuilds
 * stock and last prices for each affected product, and removes any linked parent document; for
 * type 55 with an "S" partner it also removes the linked material receipt. The optional
 * povratFinansija callback runs on the same connection and transaction, so its changes commit or
 * roll back together with the stock reversal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;
using FinansWpf.Services;
using FinansWpf.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;

namespace FinansWpf.Data
{
    public sealed partial class FinansRepository
    {
        public async Task<string> RasknjiziDokumentAsync(RobniDokument d,Func<SqlConnection,SqlTransaction,Task>? povratFinansija=null)
        {
            // The Unpost right is demanded for the document's object before any other work is
            // done.
            await UserAccess.DemandAsync(_cs,d.TipObj,d.SifObj,RightAction.Unpost);
            await EnsureInventorySnapshotsAsync();
            if(d==null)throw new ArgumentNullException(nameof(d));
            await ValidirajRasknjizavanjeAsync(d);
            // The production-link check uses its own short-lived connection with a null
            // transaction, so it runs and finishes before the main transaction starts.
            await using(var check=new SqlConnection(_cs))
            {
                await check.OpenAsync();await EnsureNotProductionLinkedAsync(check,null,d);
            }

            await using var c=new SqlConnection(_cs);
            await c.OpenAsync();
            // Serializable isolation keeps the UPDLOCK/HOLDLOCK range locks taken below until
            // commit, so the rows that are read cannot change under this method. Every later step
            // uses c and tx.
            await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                await using(SqlCommand cmd=new("SELECT ISNULL(KNJIZENO,0) FROM RobaDokument WITH(UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",c,tx))
                {
                    // A missing row, a NULL value or 0 all fail. A concurrent second unpost of the
                    // same document waits on this lock, then sees 0 after the first one commits
                    // and throws.
                    AddKey(cmd,d);object lockValue=await cmd.ExecuteScalarAsync();if(lockValue==null||lockValue is DBNull||Convert.ToInt32(lockValue)==0)throw new InvalidOperationException("Dokument više nije knjižen.");
                }

                // This path has no stock effect: callback, audit, flag reset and commit, with none
                // of the card or quantity steps below.
                if(KoristiPredracunskuKarticu(d.TipDok))
                {
                    if(povratFinansija!=null)await povratFinansija(c,tx);
                    await DokumentAuditRepository.UpisiUTransakcijiAsync(c,tx,d,Guid.NewGuid(),"RASKNJIŽI ROBNO","USPJEH","Dokument bez robnog efekta vraćen u radni status.",null);
                    await PostaviKnjizeno(c,tx,d,false);
                    // The in-memory flag changes only after a successful commit, so it never
                    // disagrees with the database after a rollback.
                    await tx.CommitAsync();d.Knjizeno=false;
                    return"Dokument je otključan i vraćen u RADNI status. Nema robni efekat.";
                }
                await PolovnaVozilaRepository.ValidateRestoreAsync(c,tx,d);

                RobniDokument? parentForClosureGuard=null;
                // For types 51, 54 and 56, the parent is searched in the partner's object
                // (TipKom/KomitId), not in the document's own object. It is type 6 for 54 and type
                // 2 otherwise. Its BRDOP must equal the marker, and it must be posted; the highest
                // BRDOK wins.
                if(d.TipDok is 51 or 54 or 56)
                {
                    // Example: TipObj "M", SifObj 3, TipDok 51, BrDok 120 gives "M3/51-120".
                    string marker=$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
                    int parentTipDok=d.TipDok==54?6:2;
                    await using SqlCommand cmd=new("SELECT TOP 1 BRDOK,DATUM FROM RobaDokument WITH(UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOP=@v AND ISNULL(KNJIZENO,0)=1 ORDER BY BRDOK DESC",c,tx);
                    cmd.Parameters.AddWithValue("@to",d.TipKom);cmd.Parameters.AddWithValue("@so",d.KomitId);cmd.Parameters.AddWithValue("@td",parentTipDok);cmd.Parameters.AddWithValue("@v",marker);
                    await using var child=await cmd.ExecuteReaderAsync();
                    // The constructed parent carries only its key, date and posted flag, which is
                    // all the later steps read from it.
                    if(await child.ReadAsync())parentForClosureGuard=new RobniDokument{TipObj=d.TipKom,SifObj=d.KomitId,TipDok=parentTipDok,BrDok=Convert.ToInt32(child.GetValue(0)),Datum=Convert.ToDateTime(child.GetValue(1)),Knjizeno=true};
                }
                // Both the document and its parent must pass the newer-snapshot check before
                // anything is deleted.
                await EnsureNoNewerInventorySnapshotsAsync(c,tx,d);
                if(parentForClosureGuard!=null)await EnsureNoNewerInventorySnapshotsAsync(c,tx,parentForClosureGuard);

                if(povratFinansija!=null)await povratFinansija(c,tx);

                // Clearing the document key first keeps a single copy of its card lines in
                // RobaKarticaPredracuna when it is unposted more than once.
                await using(SqlCommand nmt=new("DELETE FROM RobaKarticaPredracuna WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",c,tx))
                {
                    AddKey(nmt,d);await nmt.ExecuteNonQueryAsync();
                }
                await using(SqlCommand pre=new("INSERT INTO RobaKarticaPredracuna(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT)\r\nSELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT FROM RobaKartica\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",c,tx))
                {
                    AddKey(pre,d);await pre.ExecuteNonQueryAsync();
                }
                // The document itself is processed first and the parent second. The parent is
                // later deleted entirely, while d keeps its header.
                var docsToClear=new List<RobniDokument>{d};if(parentForClosureGuard!=null)docsToClear.Add(parentForClosureGuard);
                foreach(RobniDokument item in docsToClear)
                {
                    string itemMarker=$"{item.TipObj}{item.SifObj}/{item.TipDok}-{item.BrDok}";
                    Dictionary<int,double> nivelacCost=new();
                    // Collects the SCIJENA of each product from type-30 documents whose POZIV
                    // equals this item's marker. A later row for the same SIFROB overwrites an
                    // earlier one.
                    await using(SqlCommand nivq=new("SELECT K.SIFROB,K.SCIJENA FROM RobaNivelacijaDokument N JOIN RobaNivelacijaKartica K\r\n ON K.TIPOBJ=N.TIPOBJ AND K.SIFOBJ=N.SIFOBJ AND K.TIPDOK=N.TIPDOK AND K.BRDOK=N.BRDOK\r\nWHERE N.TIPOBJ=@to AND N.SIFOBJ=@so AND N.POZIV=@poz AND N.TIPDOK=30",c,tx))
                    {
                        nivq.Parameters.AddWithValue("@to",item.TipObj);nivq.Parameters.AddWithValue("@so",item.SifObj);nivq.Parameters.AddWithValue("@poz",itemMarker);
                        await using var nivr=await nivq.ExecuteReaderAsync();while(await nivr.ReadAsync())nivelacCost[Convert.ToInt32(nivr.GetValue(0))]=Convert.ToDouble(nivr.GetValue(1));
                    }
                    List<int> affectedProducts=new();
                    // The affected products must be read before the card lines are deleted;
                    // afterwards there would be nothing left to find them by.
                    await using(SqlCommand act=new("SELECT DISTINCT SIFROB FROM RobaKartica WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",c,tx))
                    {
                        AddKey(act,item);await using var ar=await act.ExecuteReaderAsync();
                        while(await ar.ReadAsync())affectedProducts.Add(Convert.ToInt32(ar.GetValue(0)));
                    }
                    // The automatic level document tied to the marker is removed before the card
                    // lines.
                    await ObrisiAutomatskuNivelacijuAsync(c,tx,item,itemMarker);
                    await using(SqlCommand rem=new("DELETE FROM RobaKartica WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",c,tx))
                    {
                        AddKey(rem,item);await rem.ExecuteNonQueryAsync();
                    }
                    foreach(int sifrob in affectedProducts)
                    {
                        double stock=0;
                        await using(SqlCommand rebuild=new("SELECT ISNULL(SUM(K.KOLICINA*K.MULT),0),COUNT(*) FROM RobaKartica K\r\nJOIN RobaDokument D ON D.TIPOBJ=K.TIPOBJ AND D.SIFOBJ=K.SIFOBJ AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK\r\nWHERE K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.SIFROB=@sr AND ISNULL(D.KNJIZENO,0)=1",c,tx))
                        {
                            rebuild.Parameters.AddWithValue("@to",item.TipObj);rebuild.Parameters.AddWithValue("@so",item.SifObj);rebuild.Parameters.AddWithValue("@sr",sifrob);
                            await using var rr=await rebuild.ExecuteReaderAsync();
                            if(await rr.ReadAsync()) {stock=Convert.ToDouble(rr.GetValue(0));}
                        }
                        // Only types below 50, except 0, refresh prices. All other types update
                        // the quantity alone through the fallback below.
                        if(item.TipDok<50 && item.TipDok!=0)
                        {
                            double? fc=null;
                            double? nc=null;
                            double? prodajnaCijena=null;
                            // Takes the newest remaining posted line of a type below 50, ordered
                            // by date, then type, number and row number, all descending.
                            await using(SqlCommand lastq=new("SELECT TOP 1 K.FC,K.NC,K.CIJENA FROM RobaKartica K JOIN RobaDokument D\r\n ON D.TIPOBJ=K.TIPOBJ AND D.SIFOBJ=K.SIFOBJ AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK\r\nWHERE K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.SIFROB=@sr AND D.TIPDOK<50 AND ISNULL(D.KNJIZENO,0)=1\r\nORDER BY D.DATUM DESC,D.TIPDOK DESC,D.BRDOK DESC,K.RBR DESC",c,tx))
                            {
                                lastq.Parameters.AddWithValue("@to",item.TipObj);lastq.Parameters.AddWithValue("@so",item.SifObj);lastq.Parameters.AddWithValue("@sr",sifrob);await using var lr=await lastq.ExecuteReaderAsync();
                                if(await lr.ReadAsync()){fc=Convert.ToDouble(lr.GetValue(0));nc=Convert.ToDouble(lr.GetValue(1));prodajnaCijena=Convert.ToDouble(lr.GetValue(2));}
                            }
                            // The price from an automatic level document linked to this item
                            // overrides the CIJENA of the last line.
                            if(nivelacCost.TryGetValue(sifrob,out double autoNivCost))
                                prodajnaCijena=autoNivCost;
                            // When no posted line remains, fc stays null, so the code falls
                            // through to the quantity-only update and the stored prices are kept.
                            if(fc!=null)
                            {
                                await using SqlCommand ks=new("UPDATE RobaKolicina SET KOLICINA=@k,FC=@fc,NC=@nc,CIJENA=@c WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr",c,tx);
                                ks.Parameters.AddWithValue("@k",stock);ks.Parameters.AddWithValue("@fc",fc.Value);ks.Parameters.AddWithValue("@nc",nc!.Value);ks.Parameters.AddWithValue("@c",prodajnaCijena??0d);ks.Parameters.AddWithValue("@to",item.TipObj);ks.Parameters.AddWithValue("@so",item.SifObj);ks.Parameters.AddWithValue("@sr",sifrob);
                                await ks.ExecuteNonQueryAsync();
                                // continue skips the quantity-only update, because KOLICINA was
                                // already written here.
                                continue;
                            }
                        }
                        await using(SqlCommand ks=new("UPDATE RobaKolicina SET KOLICINA=@k WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr",c,tx))
                        {
                            ks.Parameters.AddWithValue("@k",stock);ks.Parameters.AddWithValue("@to",item.TipObj);ks.Parameters.AddWithValue("@so",item.SifObj);ks.Parameters.AddWithValue("@sr",sifrob);
                            await ks.ExecuteNonQueryAsync();
                        }
                    }
                    await RestoreInventorySnapshotsAsync(c,tx,item);
                    await DokumentAuditRepository.UpisiUTransakcijiAsync(c,tx,item,Guid.NewGuid(),"RASKNJIŽI ROBNO","USPJEH","Povrat zalihe i cijena; uklonjeni povezani prometi dokumenta.",null);
                    if(ReferenceEquals(item,d)==false)
                    {
                        // For type 56 with the parent in object "G", the KP rows with the parent's
                        // BrDok in that warehouse are removed, lines before header.
                        if(d.TipDok==56 && item.TipObj=="G")
                        {
                            await using SqlCommand dns=new("DELETE FROM KPDokumentKartica WHERE TIPMAG='G' AND MAGID=@s AND BRDOK=@b",c,tx);dns.Parameters.AddWithValue("@s",item.SifObj);dns.Parameters.AddWithValue("@b",item.BrDok);await dns.ExecuteNonQueryAsync();
                            await using SqlCommand dnh=new("DELETE FROM KPDokument WHERE TIPMAG='G' AND MAGID=@s AND BRDOK=@b",c,tx);dnh.Parameters.AddWithValue("@s",item.SifObj);dnh.Parameters.AddWithValue("@b",item.BrDok);await dnh.ExecuteNonQueryAsync();
                        }
                        await using(SqlCommand rm=new("DELETE FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",c,tx))
                        {
                            AddKey(rm,item);await rm.ExecuteNonQueryAsync();
                        }
                    }
                }
                // The partner type is compared case-insensitively. The marker links the document
                // to a type-1 material receipt in warehouse "S"/KomitId through POZNABR. primkaNo
                // stays 0 when no receipt is found, which skips the whole block.
                if(d.TipDok==55 && string.Equals(d.TipKom,"S",StringComparison.OrdinalIgnoreCase))
                {
                    string marker=$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";int primkaNo=0;
                    await using(SqlCommand find=new("SELECT TOP 1 BRDOK FROM DokumentMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG='S' AND MAGID=@m AND TIPDOK=1 AND POZNABR=@v",c,tx))
                    {
                        find.Parameters.AddWithValue("@m",d.KomitId);find.Parameters.AddWithValue("@v",marker);object found=await find.ExecuteScalarAsync();if(found!=null&&found is not DBNull)primkaNo=Convert.ToInt32(found);
                    }
                    if(primkaNo>0)
                    {
                        var affected=new List<int>();
                        // Material IDs are collected before the receipt's lines are deleted, so
                        // their balances can be rebuilt afterwards.
                        await using(SqlCommand act=new("SELECT DISTINCT MATID FROM KarticaMaterijala WHERE TIPMAG='S' AND MAGID=@m AND TIPDOK=1 AND BRDOK=@b",c,tx))
                        {
                            act.Parameters.AddWithValue("@m",d.KomitId);act.Parameters.AddWithValue("@b",primkaNo);await using var ar=await act.ExecuteReaderAsync();while(await ar.ReadAsync())affected.Add(Convert.ToInt32(ar.GetValue(0)));
                        }
                        await using(SqlCommand m=new("DELETE FROM KarticaMaterijala WHERE TIPMAG='S' AND MAGID=@m AND TIPDOK=1 AND BRDOK=@b",c,tx))
                        {
                            m.Parameters.AddWithValue("@m",d.KomitId);m.Parameters.AddWithValue("@b",primkaNo);await m.ExecuteNonQueryAsync();
                        }
                        await using(SqlCommand h=new("DELETE FROM DokumentMaterijal WHERE TIPMAG='S' AND MAGID=@m AND TIPDOK=1 AND BRDOK=@b",c,tx))
                        {
                            h.Parameters.AddWithValue("@m",d.KomitId);h.Parameters.AddWithValue("@b",primkaNo);await h.ExecuteNonQueryAsync();
                        }
                        foreach(int matId in affected)
                        {
                            double quantity=0,value=0;
                            // Each line is rounded before summing: quantity to 3 decimals and
                            // value to 2.
                            await using(SqlCommand q=new("SELECT ISNULL(SUM(ROUND(KOLICINA*MULT,3)),0),ISNULL(SUM(ROUND(VRIJEDNOST*MULT,2)),0) FROM KarticaMaterijala WHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat",c,tx))
                            {
                                q.Parameters.AddWithValue("@m",d.KomitId);q.Parameters.AddWithValue("@mat",matId);await using var r=await q.ExecuteReaderAsync();if(await r.ReadAsync()){quantity=Convert.ToDouble(r.GetValue(0));value=Convert.ToDouble(r.GetValue(1));}
                            }
                            // Average cost is value divided by quantity, for example value 10 and
                            // quantity 4 give 2.5. Below 0.001 the cost is set to 0, and the CASE
                            // in the update then keeps the old CIJENA instead of writing that 0.
                            double cost=Math.Abs(quantity)<1e-3?0:(value/quantity);
                            await using SqlCommand upd=new("UPDATE MaterijalKolicina SET KOLICINA=@k,CIJENA=CASE WHEN ABS(@k)>=0.001 THEN @c ELSE CIJENA END WHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat",c,tx);
                            upd.Parameters.AddWithValue("@k",quantity);upd.Parameters.AddWithValue("@c",cost);upd.Parameters.AddWithValue("@m",d.KomitId);upd.Parameters.AddWithValue("@mat",matId);await upd.ExecuteNonQueryAsync();
                        }
                    }
                }
                // Clears the posted flag and sets BROJNIV to -1. BRDOP is nulled only for type 55;
                // other types keep it.
                await using(SqlCommand ohdr=new("UPDATE RobaDokument SET KNJIZENO=0,BROJNIV=-1,BRDOP=CASE WHEN TIPDOK=55 THEN NULL ELSE BRDOP END WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",c,tx))
                {
                    AddKey(ohdr,d);await ohdr.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
                // The in-memory state is reset only once the commit has succeeded.
                d.Knjizeno=false;d.AutomatskiPrijemBrDok=0;
                return"Robno knjiženje je vraćeno. Dokument je ponovo RADNI; stanje i automatski povezani prijem su vraćeni.";
            }
            catch
            {
                // Any failure, including one inside the callback, rolls back every change and
                // rethrows the original exception.
                await tx.RollbackAsync();
                throw;
            }
        }
    }
}
