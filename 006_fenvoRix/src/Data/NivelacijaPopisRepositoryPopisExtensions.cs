/*
 * Turns a saved, unprocessed inventory count (popis) into posted stock documents: a type 4
 * document for surpluses and a type 52 document for shortages, each made only when such items
 * exist. ObradiPopisAsync does all its work in one transaction. It locks the count header, checks
 * that each item's stored quantity still matches the count, numbers and writes the documents,
 * overwrites stored quantities with the counted ones and marks the count processed.
 * DajObraduPopisaAsync later finds those documents again through the count label written into
 * BRFAK. Both methods first check the period lock.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;
namespace FinansWpf.Data
{
 public static class NivelacijaPopisRepositoryPopisExtensions
 {
  /// <summary>
  /// Looks up posted type 4 and 52 documents for the same object whose BRFAK equals the count
  /// label. If none match, the result numbers stay unset. If several rows of one type match, the
  /// last row read wins.
  /// </summary>
  public static async Task<PopisObradaRezultat> DajObraduPopisaAsync(this NivelacijaPopisRepository repo,string connectionString,NivelacijaPopisDokument d)
  {
   await new PeriodLockRepository(connectionString).ProvjeriDozvoluAsync(d.Datum,"obrada popisa");
   await new FinansRepository(connectionString).EnsureInventorySnapshotsAsync();
   var rez=new PopisObradaRezultat();
   using var cn=new SqlConnection(connectionString);await cn.OpenAsync();
   using var cmd=new SqlCommand(@"SELECT TIPDOK,BRDOK FROM RobaDokument
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK IN (4,52) AND ISNULL(BRFAK,'')=@ref AND ISNULL(KNJIZENO,0)=1",cn);
   cmd.Parameters.AddWithValue("@to",d.TipObj);cmd.Parameters.AddWithValue("@so",d.SifObj);cmd.Parameters.AddWithValue("@ref",d.Oznaka);
   using var r=await cmd.ExecuteReaderAsync();
   while(await r.ReadAsync()){var tipDok=Convert.ToInt32(r.GetValue(0));var brDok=Convert.ToInt32(r.GetValue(1));if(tipDok==4)rez.BrojViska=brDok;if(tipDok==52)rez.BrojManjka=brDok;}
   return rez;
  }

  /// <summary>
  /// Preconditions are that the document is a count, has items, is dated outside the locked period,
  /// and has a saved header with KNJIZENO still 0.
  /// </summary>
  public static async Task<PopisObradaRezultat> ObradiPopisAsync(this NivelacijaPopisRepository repo,string connectionString,NivelacijaPopisDokument d)
  {
   if(!d.JePopis)throw new InvalidOperationException("Obrada viška/manjka je dozvoljena samo za popis.");
   if(d.Stavke.Count==0)throw new InvalidOperationException("Popis nema stavki.");
   await new PeriodLockRepository(connectionString).ProvjeriDozvoluAsync(d.Datum,"obrada popisa");
   var rez=new PopisObradaRezultat();
   using var cn=new SqlConnection(connectionString);await cn.OpenAsync();
   using var tr=(SqlTransaction)await cn.BeginTransactionAsync();
   try
   {
    // UPDLOCK plus HOLDLOCK keep the header row locked until commit, so two runs on the same count
    // wait on each other and the second one sees KNJIZENO=1 and fails. A null result means the
    // header row does not exist.
    using(var ck=new SqlCommand(@"SELECT ISNULL(KNJIZENO,0) FROM RobaNivelacijaDokument WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr)){AddPopisKey(ck,d);var k=await ck.ExecuteScalarAsync();if(k==null||k is DBNull)throw new InvalidOperationException("Popis prvo mora biti snimljen.");if(Convert.ToInt32(k)!=0)throw new InvalidOperationException("Ovaj popis je već obrađen.");}
    foreach(var s in d.Stavke)
    {
     // The current quantity is read and locked per item, and a missing row counts as 0. With a
     // tolerance of 0.0005, a count of 10.000 against a stored 10.0004 passes, while 10.001 aborts
     // the whole run.
     using var ck=new SqlCommand(@"SELECT ISNULL(KOLICINA,0) FROM RobaKolicina WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr",cn,tr);
     ck.Parameters.AddWithValue("@to",d.TipObj);ck.Parameters.AddWithValue("@so",d.SifObj);ck.Parameters.AddWithValue("@sr",s.SifRob);
     var o=await ck.ExecuteScalarAsync();var sada=o==null||o is DBNull?0:Convert.ToDouble(o);
     if(Math.Abs(sada-s.Kolicina)>0.0005)throw new InvalidOperationException($"Stanje artikla {s.SifRob} - {s.NazivRobe} se promijenilo od kreiranja popisa. Popis: {s.Kolicina:N3}, trenutno: {sada:N3}. Osvježite ili napravite novi popis prije obrade.");
    }
    // Items whose difference lies within ±0.0005 go into neither list, so a difference of 0.0003
    // posts nothing and leaves the stored quantity unchanged.
    var visak=d.Stavke.Where(x=>x.RazlikaKolicine>0.0005).ToList();
    var manjak=d.Stavke.Where(x=>x.RazlikaKolicine<-0.0005).ToList();
    // With no differences, the count is still marked processed and the returned result has no
    // document numbers.
    if(visak.Count==0&&manjak.Count==0){await PostaviPopisObradjen(cn,tr,d);await tr.CommitAsync();return rez;}
    // Surplus value is the sum of difference times Nc; for example, a difference of 2 at Nc 5 adds
    // 10.
    if(visak.Count>0){rez.BrojViska=await NoviBroj(cn,tr,d,4);await KreirajRobniDokument(cn,tr,d,4,rez.BrojViska!,"VIŠAK UTVRĐEN PO POPISU "+d.Oznaka,visak,true);rez.StavkiViska=visak.Count;rez.KolicinaViska=visak.Sum(x=>x.RazlikaKolicine);rez.VrijednostViska=visak.Sum(x=>x.RazlikaKolicine*x.Nc);}
    // Shortage amounts are summed as positive values; the sign is carried only by MULT on the card
    // lines.
    if(manjak.Count>0){rez.BrojManjka=await NoviBroj(cn,tr,d,52);await KreirajRobniDokument(cn,tr,d,52,rez.BrojManjka!,"MANJAK UTVRĐEN PO POPISU "+d.Oznaka,manjak,false);rez.StavkiManjka=manjak.Count;rez.KolicinaManjka=manjak.Sum(x=>Math.Abs(x.RazlikaKolicine));rez.VrijednostManjka=manjak.Sum(x=>Math.Abs(x.RazlikaKolicine)*x.Nc);}
    // Only items with a real difference get their stored quantity set to the counted
    // StvarnaKolicina, rounded to 3 decimals.
    foreach(var s in d.Stavke.Where(x=>Math.Abs(x.RazlikaKolicine)>0.0005))
    {
     using var ck=new SqlCommand("UPDATE RobaKolicina SET KOLICINA=@kol\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr",cn,tr);
     ck.Parameters.AddWithValue("@kol",Math.Round(s.StvarnaKolicina,3));ck.Parameters.AddWithValue("@to",d.TipObj);ck.Parameters.AddWithValue("@so",d.SifObj);ck.Parameters.AddWithValue("@sr",s.SifRob);
     await ck.ExecuteNonQueryAsync();
    }
    // Knjizeno is set in memory only after the commit succeeds.
    await PostaviPopisObradjen(cn,tr,d);await tr.CommitAsync();d.Knjizeno=true;
    return rez;
   }
   catch{await tr.RollbackAsync();throw;}
  }

  /// <summary>
  /// The next number is the highest BRDOK for this object and type plus 1, or 1 when none exists;
  /// for example, a maximum of 17 gives 18. The range lock held until commit makes concurrent
  /// numbering wait.
  /// </summary>
  static async Task<int> NoviBroj(SqlConnection cn,SqlTransaction tr,NivelacijaPopisDokument d,int tipDok)
  {
   using var c=new SqlCommand(@"SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaDokument WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td",cn,tr);
   c.Parameters.AddWithValue("@to",d.TipObj);c.Parameters.AddWithValue("@so",d.SifObj);c.Parameters.AddWithValue("@td",tipDok);
   var o=await c.ExecuteScalarAsync();return Convert.ToInt32(o);
  }

  static async Task KreirajRobniDokument(SqlConnection cn,SqlTransaction tr,NivelacijaPopisDokument d,int tipDok,int brDok,string opis,System.Collections.Generic.List<NivelacijaPopisStavka> stavke,bool jeVisak)
  {
   // The header is inserted already posted (KNJIZENO=1), with BRFAK set to the count label so that
   // DajObraduPopisaAsync can find it.
   using(var h=new SqlCommand(@"INSERT INTO RobaDokument
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,PDV,FISKRACUN,SIFRABAT,LASTEDIT,SYNC)
VALUES(@to,@so,@td,@bd,@dat,'-',0,0,0,@ref,@dat,@dat,-1,1,@op,0,0,@nap,1,0,0,0,0)",cn,tr))
   {h.Parameters.AddWithValue("@to",d.TipObj);h.Parameters.AddWithValue("@so",d.SifObj);h.Parameters.AddWithValue("@td",tipDok);h.Parameters.AddWithValue("@bd",brDok);h.Parameters.AddWithValue("@dat",d.Datum);h.Parameters.AddWithValue("@ref",d.Oznaka);h.Parameters.AddWithValue("@op",opis);h.Parameters.AddWithValue("@nap","Automatski kreirano obradom popisa "+d.Oznaka);await h.ExecuteNonQueryAsync();}
   // Card line numbers (RBR) start at 1 within each document.
   int rb=0;
   foreach(var s in stavke)
   {
    // A snapshot is written for each article before its card line is inserted, inside the same
    // transaction.
    await FinansRepository.SaveInventorySnapshotAsync(cn,tr,new RobniDokument{TipObj=d.TipObj,SifObj=d.SifObj,TipDok=tipDok,BrDok=brDok},s.SifRob);
    // KOLICINA is always positive; MULT of 1 or -1 gives the direction.
    var kol=jeVisak?s.RazlikaKolicine:Math.Abs(s.RazlikaKolicine);
    using var h=new SqlCommand(@"INSERT INTO RobaKartica
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT)
VALUES(@to,@so,@td,@bd,@rb,@sr,@kol,@nc,@nc,@cij,@cij,@mult,0)",cn,tr);
    h.Parameters.AddWithValue("@to",d.TipObj);h.Parameters.AddWithValue("@so",d.SifObj);h.Parameters.AddWithValue("@td",tipDok);h.Parameters.AddWithValue("@bd",brDok);h.Parameters.AddWithValue("@rb",++rb);h.Parameters.AddWithValue("@sr",s.SifRob);h.Parameters.AddWithValue("@kol",Math.Round(kol,3));h.Parameters.AddWithValue("@nc",s.Nc);h.Parameters.AddWithValue("@cij",s.StaraCijena);h.Parameters.AddWithValue("@mult",jeVisak?1:-1);await h.ExecuteNonQueryAsync();
   }
   // The audit entry shares the transaction, so a rollback removes it along with the document.
   await DokumentAuditRepository.UpisiUTransakcijiAsync(cn,tr,new RobniDokument{TipObj=d.TipObj,SifObj=d.SifObj,TipDok=tipDok,BrDok=brDok},Guid.NewGuid(),"KNJIŽI ROBNO","USPJEH","Dokument po popisu "+d.Oznaka,null);
  }
  static async Task PostaviPopisObradjen(SqlConnection cn,SqlTransaction tr,NivelacijaPopisDokument d)
  {using var c=new SqlCommand(@"UPDATE RobaNivelacijaDokument SET KNJIZENO=1,SYNC=0
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr);AddPopisKey(c,d);await c.ExecuteNonQueryAsync();}

  static void AddPopisKey(SqlCommand c,NivelacijaPopisDokument d)
  {c.Parameters.AddWithValue("@to",d.TipObj);c.Parameters.AddWithValue("@so",d.SifObj);c.Parameters.AddWithValue("@td",d.TipDok);c.Parameters.AddWithValue("@bd",d.BrDok);}
 }
}
