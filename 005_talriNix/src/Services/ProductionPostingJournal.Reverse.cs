/*
 * Undoes a posted production journal inside one serializable transaction, either by restoring the
 * recorded prior state or by posting a storno. ReverseAsync loads the state saved at posting as an
 * Operation and re-reads the live rows into a second Operation through CaptureTablesAsync. It
 * refuses when the two differ, when an item has later movement, when payment is recorded, or when
 * a fiscalized invoice has no refund number. After the chosen path runs, it sets the journal
 * record's status and writes an audit row through AuditAsync before committing, and any exception
 * rolls everything back.
 */
#pragma warning disable
using System;using System.Collections.Generic;using System.Linq;using System.Text.Json;using System.Threading.Tasks;using Microsoft.Data.SqlClient;
namespace talriNix.Services{public static partial class ProductionPostingJournal{
 /// <summary>
 /// The order matters: header tables are read first because the card, meta and KIF queries below
 /// iterate rows already stored in op.Tables.
 /// </summary>
 static async Task CaptureTablesAsync(SqlConnection cn,SqlTransaction tx,Operation op){
  // OpisNaloga and GlavnaKnjiga are matched on BRNAL; the three document tables are matched on
  // BRNALDOK.
  foreach(var name in new[]{"RobaDokument","DokumentMaterijal","KPDokument","OpisNaloga","GlavnaKnjiga"})op.Tables.Add(await ReadTableAsync(cn,tx,name,name=="OpisNaloga"||name=="GlavnaKnjiga"?"BRNAL=@g":"BRNALDOK=@g",("@g",(object)op.Journal)));
  foreach(var(header,card)in new[]{("RobaDokument","RobaKartica"),("DokumentMaterijal","KarticaMaterijala"),("KPDokument","KPDokumentKartica")}){var cards=new SavedTable{Name=card};
   // DokumentMaterijal and KPDokument rows are keyed by TIPMAG/MAGID, RobaDokument rows by
   // TIPOBJ/SIFOBJ; KPDokument cards are matched without TIPDOK.
   foreach(var row in op.Tables.Single(x=>x.Name==header).Rows){var internalDoc=header!="RobaDokument";string where=(internalDoc?"TIPMAG":"TIPOBJ")+"=@t AND "+(internalDoc?"MAGID":"SIFOBJ")+"=@s AND BRDOK=@b"+(header=="KPDokument"?"":" AND TIPDOK=@d");
    var args=new[]{("@t",(object)S(row,internalDoc?"TIPMAG":"TIPOBJ")),("@s",(object)(int)N(row,internalDoc?"MAGID":"SIFOBJ")),("@b",(object)(int)N(row,"BRDOK")),("@d",(object)(int)N(row,"TIPDOK"))};
    cards.Rows.AddRange((await ReadTableAsync(cn,tx,card,where,args)).Rows);
    // The meta tables are created on first need, so they exist in op.Tables only when a type 101
    // material document was found; later lookups use Where or FirstOrDefault for that reason.
    if(header=="DokumentMaterijal"&&N(row,"TIPDOK")==101)foreach(var meta in new[]{"talriNix_MaterijalFakturaStavke","talriNix_MaterijalDokMeta"}){var table=op.Tables.FirstOrDefault(x=>x.Name==meta);if(table==null){table=new SavedTable{Name=meta};op.Tables.Add(table);}table.Rows.AddRange((await ReadTableAsync(cn,tx,meta,where,args)).Rows);}
}
   op.Tables.Add(cards);
  }
  // Leveling documents are found by their reference text; for journal 812 the value is
  // "PROD-GK-812".
  var j=await ReadTableAsync(cn,tx,"RobaNivelacijaDokument","POZIV=@p",("@p",(object)("PROD-GK-"+op.Journal)));op.Tables.Add(j);
  var nivCards=new SavedTable{Name="RobaNivelacijaKartica"};foreach(var u in j.Rows)nivCards.Rows.AddRange((await ReadTableAsync(cn,tx,"RobaNivelacijaKartica","TIPOBJ=@t AND SIFOBJ=@s AND TIPDOK=@d AND BRDOK=@b",("@t",(object)S(u,"TIPOBJ")),("@s",(object)(int)N(u,"SIFOBJ")),("@d",(object)(int)N(u,"TIPDOK")),("@b",(object)(int)N(u,"BRDOK")))).Rows);op.Tables.Add(nivCards);
  var kif=new SavedTable{Name="KufKifKartica"};
  foreach(var doc in op.Tables.Where(x=>x.Name=="RobaDokument"||x.Name=="DokumentMaterijal"))foreach(var row in doc.Rows.Where(x=>N(x,"TIPDOK")==101)){
   // Builds the invoice number the KIF rows carry: TIPOBJ "M", SIFOBJ 3, BRDOK 45 gives
   // "M3/101-45"; format "0" drops decimals.
   bool internalDoc=doc.Name=="DokumentMaterijal";string invoice=S(row,internalDoc?"TIPMAG":"TIPOBJ")+N(row,internalDoc?"MAGID":"SIFOBJ").ToString("0")+"/101-"+N(row,"BRDOK").ToString("0");
   kif.Rows.AddRange((await ReadTableAsync(cn,tx,"KufKifKartica","TIP='I' AND BRFAK=@r AND TIPOBJ=@t AND SIFOBJ=@s",("@r",(object)invoice),("@t",(object)S(row,internalDoc?"TIPMAG":"TIPOBJ")),("@s",(object)(int)N(row,internalDoc?"MAGID":"SIFOBJ")))).Rows);
}
  op.Tables.Add(kif);
 }
 /// <summary>
 /// Falls back to the operating system account when the session user name is blank.
 /// </summary>
 static string User()=>string.IsNullOrWhiteSpace(AppSession.User.UserName)?Environment.UserName:AppSession.User.UserName;
 static async Task AuditAsync(SqlConnection cn,SqlTransaction tx,int id,string action,string note)
 {
  // The note is cut to its first 500 characters.
  await using var c=new SqlCommand("INSERT dbo.talriNix_ProizvodnjaHistorija(KnjizenjeID,Akcija,Korisnik,Napomena) VALUES(@i,@a,@u,@n)",cn,tx);c.Parameters.AddWithValue("@i",id);c.Parameters.AddWithValue("@a",action);c.Parameters.AddWithValue("@u",User());c.Parameters.AddWithValue("@n",note.Length>500?note.Substring(0,500):note);await c.ExecuteNonQueryAsync();
 }
 public static async Task<string> StatusAsync(SqlConnection cn,int journal)
 {
  // A missing row or NULL status returns "STARI DOKUMENT" instead of throwing.
  await using var c=new SqlCommand("SELECT Status FROM dbo.talriNix_ProizvodnjaKnjizenje WHERE BrNalGK=@g",cn);c.Parameters.AddWithValue("@g",journal);var v=await c.ExecuteScalarAsync();return v==null||v==DBNull.Value?"STARI DOKUMENT":Convert.ToString(v);
 }
 public static async Task<string> ReverseAsync(SqlConnection cn,int journal,bool storno,DateTime date,string reason,string fiscalRefund="")
 {
  // Input is checked before any transaction is opened.
  if(string.IsNullOrWhiteSpace(reason))throw new InvalidOperationException("Upiši razlog poništenja.");if(reason.Length>200||fiscalRefund.Length>80)throw new InvalidOperationException("Razlog može imati do 200 znakova, a broj fiskalne reklamacije do 80.");
  await using var b=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);var tx=(SqlTransaction)b;
  try{
   // UPDLOCK and HOLDLOCK keep the journal's key range locked until commit, so two reversals of
   // the same journal run one after the other.
   await using(var exists=new SqlCommand("SELECT COUNT(*) FROM dbo.talriNix_ProizvodnjaKnjizenje WITH(UPDLOCK,HOLDLOCK) WHERE BrNalGK=@g",cn,tx)){exists.Parameters.AddWithValue("@g",journal);
    // Without a saved record only storno is allowed; RegisterLegacyAsync runs first so the
    // following select can find a row.
    if(Convert.ToInt32(await exists.ExecuteScalarAsync())==0){if(!storno)throw new InvalidOperationException("Za ovaj ranije knjižen dokument nije zapamćeno prethodno stanje. Koristi STORNO; prethodna NC se neće nagađati.");await RegisterLegacyAsync(cn,tx,journal);}
   }
   int id;Operation op;string status;
   await using(var exists=new SqlCommand("SELECT ID,Podaci,Status FROM dbo.talriNix_ProizvodnjaKnjizenje WITH(UPDLOCK,HOLDLOCK) WHERE BrNalGK=@g",cn,tx)){exists.Parameters.AddWithValue("@g",journal);await using var r=await exists.ExecuteReaderAsync();
    if(!await r.ReadAsync())throw new InvalidOperationException("Ovaj dokument je knjižen prije uvođenja evidencije prethodnog stanja. Automatsko rasknjižavanje nije sigurno; koristi kontrolisanu ispravku starog dokumenta.");id=Convert.ToInt32(r[0]);op=JsonSerializer.Deserialize<Operation>(r.GetString(1))??throw new InvalidOperationException("Neispravna evidencija.");status=r.GetString(2);
   }
   // Requiring KNJIZEN makes a second reversal fail; the storno date is compared by calendar day
   // only.
   if(status!="KNJIZEN")throw new InvalidOperationException("Dokument je već "+status+". Osvježi listu.");if(op.Legacy&&!storno)throw new InvalidOperationException("Stari dokument nema zapamćeno prethodno stanje: koristi storno.");if(storno&&date.Date<op.Date.Date)throw new InvalidOperationException("Datum storna ne može biti prije datuma izvornog dokumenta.");op.Id=id;foreach(var t in op.Tables)t.Rows=t.Rows.Select(Copy).ToList();
   // Storno posts on the chosen date, while un-posting works in the original document's period.
   await CheckPeriodAsync(cn,tx,storno?date:op.Date);
   // Each KIF row is checked against the storno date or, when un-posting, its own invoice date.
   foreach(var row in op.Tables.Single(x=>x.Name=="KufKifKartica").Rows)CheckVatPeriod(storno?date:DateTime.Parse(S(row,"DATFAK")),S(row,"TIPOBJ"),(int)N(row,"SIFOBJ"));
   // Every leg is compared even after a mismatch; a mismatch blocks only un-posting, not storno.
   bool later=false;foreach(var leg in op.Legs){var current=await CurrentAsync(cn,tx,leg.After);if(!Equal(leg.After,current))later=true;}if(!storno&&later)throw new InvalidOperationException("Artikal ima kasniji ili izmijenjen promet/cijenu. Rasknjižavanje nije dozvoljeno; koristi STORNO.");
   Operation actual=new(){Journal=op.Journal};await CaptureTablesAsync(cn,tx,actual);
   // Each linked document must still be posted to this journal and carry no payment fields.
   foreach(var t in actual.Tables.Where(x=>x.Name=="RobaDokument"||x.Name=="DokumentMaterijal"||x.Name=="KPDokument"))foreach(var r in t.Rows){if(N(r,"KNJIZENO")==0||N(r,"BRNALDOK")!=op.Journal)throw new InvalidOperationException("Povezani dokument više nije knjižen na izvorni GK nalog.");if(N(r,"KNJIZENOPLACANJE")!=0||N(r,"BRNALPLACANJA")!=0||N(r,"PLACENO")!=0)throw new InvalidOperationException("Dokument ima evidentirano plaćanje. Prvo poništi povezano plaćanje.");}
   // Any added, removed or changed row in these six tables stops the reversal; Canonical makes row
   // and column order irrelevant.
   foreach(var name in new[]{"GlavnaKnjiga","KufKifKartica","RobaKartica","KarticaMaterijala","KPDokumentKartica","RobaNivelacijaKartica"})if(Canonical(op.Tables.First(x=>x.Name==name).Rows)!=Canonical(actual.Tables.First(x=>x.Name==name).Rows))throw new InvalidOperationException("Izmijenjene su povezane stavke "+name+". Poništenje je zaustavljeno radi provjere.");
   // Fiscal state comes from the document flags or a fiscal number in the material meta rows.
   bool fiscal=actual.Tables.Where(x=>x.Name=="RobaDokument"||x.Name=="DokumentMaterijal"||x.Name=="KPDokument").SelectMany(x=>x.Rows).Any(y=>N(y,"FISKAL")!=0||N(y,"FISKRACUN")!=0||!string.IsNullOrWhiteSpace(S(y,"FISKALNI_BROJ")))|actual.Tables.Where(x=>x.Name=="talriNix_MaterijalDokMeta").SelectMany(x=>x.Rows).Any(y=>!string.IsNullOrWhiteSpace(S(y,"FiskalniBroj")));
   if(fiscal&&(!storno||string.IsNullOrWhiteSpace(fiscalRefund)))throw new InvalidOperationException("Faktura je fiskalizovana: prvo uradi fiskalnu reklamaciju, zatim STORNO i upiši njen broj. Rasknjižavanje fiskalizovane fakture nije dozvoljeno.");
   string msg;
   if(storno) msg=await StornoAsync(cn,tx,op,date,reason,fiscalRefund);
   else{foreach(var leg in op.Legs)await RestoreAsync(cn,tx,leg.Before);
    foreach(var doc in op.Tables.Where(x=>x.Name=="RobaDokument"||x.Name=="DokumentMaterijal"||x.Name=="KPDokument"||x.Name=="RobaNivelacijaDokument"))await MarkAsync(cn,tx,doc,false);
    foreach(var card in op.Tables.Where(x=>Kartice.Contains(x.Name)))await DeleteRowsAsync(cn,tx,card);
    if(op.OrderId!=null)await OrderStateAsync(cn,tx,op.OrderId.Value,"OTVOREN",false);
    foreach(var table in FinancialDeleteOrder(op))await DeleteRowsAsync(cn,tx,table);msg="Rasknjiženo: vraćene su zapamćene količine, NC, FC i cijene. Poništeni su povezani prijemi, izdatnica, nivelacija, GK i KIF.";}
   // The new status keeps later calls from passing the KNJIZEN check.
   await using(var a=new SqlCommand("UPDATE dbo.talriNix_ProizvodnjaKnjizenje SET Status=@s WHERE ID=@i",cn,tx)){a.Parameters.AddWithValue("@s",storno?"STORNIRAN":"RASKNJIZEN");a.Parameters.AddWithValue("@i",id);await a.ExecuteNonQueryAsync();}
   // The audit note joins reason, result message and refund number; AuditAsync trims it to 500
   // characters.
   await AuditAsync(cn,tx,id,storno?"STORNO":"RASKNJIZAVANJE",reason+"; "+msg+(fiscalRefund.Length>0?"; fiskalna reklamacija "+fiscalRefund:""));await b.CommitAsync();
   return msg;
  }
  catch{await b.RollbackAsync();throw;}
 }
 /// <summary>
 /// Sorts each row's keys case-insensitively, serializes it to JSON, then sorts the rows ordinally,
 /// so equal data yields equal text whatever order it was read in.
 /// </summary>
 static string Canonical(List<Dictionary<string,JsonElement>> rows)=>string.Join("\n",rows.Select(x=>JsonSerializer.Serialize(x.OrderBy(v=>v.Key,StringComparer.OrdinalIgnoreCase).ToDictionary(v=>v.Key,v=>v.Value))).OrderBy(x=>x,StringComparer.Ordinal));
 public static void CheckVatPeriod(DateTime date,string? tip,int site)
 {
  // The period is locked if either the entry for this type and site or the entry loaded with a
  // blank type and site zero is locked.
  if(VatPeriodStateService.Load(date.Year,date.Month,tip,site).Locked||VatPeriodStateService.Load(date.Year,date.Month,"",0).Locked)throw new InvalidOperationException("PDV period je zaključan. Odaberi otvoren datum storna.");
 }
}}
