using System.Data;
using System.Data.Common;
using talriNix.Shared.Invoices;

namespace talriNix.Shared.Fiscal;

/// <summary>Dnevnik fiskalne ispravke jednog originala: potvrđen refund na kasi → storno dokument (ReverseKey) → radna kopija (CopyKey).
/// Red u dbo.talriNix_FiscalCorrection pamti korake (Stage: OPEN, REFUNDED, REVERSED, DONE), pa prekinuta ispravka nastavlja
/// istom potvrdom kase. Dok je dnevnik otvoren, original je zaključan (sp_getapplock na vlastitoj konekciji).
/// Original i storno se mijenjaju, fiskalizuju i rasknjižavaju samo kroz ispravku; storno se knjiži jednom, u fazi REFUNDED.</summary>
public sealed class FiscalCorrection:IAsyncDisposable{
 /// <summary>
 /// One row per original, keyed by OriginalKey. The script creates the table only when it is
 /// missing, so it can run on every open.
 /// </summary>
 private const string Schema="IF OBJECT_ID('dbo.talriNix_FiscalCorrection','U') IS NULL\nCREATE TABLE dbo.talriNix_FiscalCorrection(OriginalKey nvarchar(120) NOT NULL PRIMARY KEY,OriginalNumber nvarchar(60) NOT NULL,WasPosted bit NOT NULL,Stage varchar(20) NOT NULL,RefundNumber nvarchar(60) NOT NULL DEFAULT '',ReverseKey nvarchar(120) NOT NULL DEFAULT '',CopyKey nvarchar(120) NOT NULL DEFAULT '',LastError nvarchar(1000) NOT NULL DEFAULT '',ChangedAt datetime2 NOT NULL DEFAULT SYSDATETIME());";
 private readonly DbConnection _cn;
 public string OriginalKey{get;}
 public string OriginalNumber{get;private set;}="";
 public string RefundNumber{get;private set;}="";
 public string ReverseKey{get;private set;}="";
 public string CopyKey{get;private set;}="";
 public string Stage{get;private set;}="";
 public bool WasPosted{get;private set;}
 private FiscalCorrection(DbConnection cn,string key){_cn=cn;OriginalKey=key;}

 /// <summary>Potvrđen fiskalni broj; prazno i "0" znače da ga nema.</summary>
 public static bool ValidNumber(string? number)=>!string.IsNullOrWhiteSpace(number)&&number.Trim().Trim('0')!="";
 /// <summary>"izvor/tipObj/sifObj/tipDok/broj", izvor FIN (blagajna/finansije) ili ROB (robno).</summary>
 public static string DocumentKey(string source,string objectType,int objectId,int type,int number)=>$"{source}/{objectType.Trim()}/{objectId}/{type}/{number}";
 /// <summary>
 /// Reads the fifth segment of a DocumentKey, e.g. "FIN/K/3/10/57" gives 57. An empty key gives 0;
 /// a key with fewer than five segments or a non-numeric fifth segment throws.
 /// </summary>
 public static int Number(string key)=>string.IsNullOrWhiteSpace(key)?0:int.Parse(key.Split('/')[4]);

 /// <summary>Otvara (ili nastavlja) ispravku originala na još neotvorenoj konekciji, koju dnevnik drži do DisposeAsync.</summary>
 public static async Task<FiscalCorrection> OpenAsync(DbConnection connection,string originalKey,bool wasPosted,string originalNumber){
  // This check runs before the connection is opened or locked, so no journal row is ever created
  // for an original without a confirmed number.
  if(!ValidNumber(originalNumber))throw new InvalidOperationException("Original nema potvrđen fiskalni broj.");
  var journal=new FiscalCorrection(connection,originalKey);
  // Any failure below disposes the journal, which releases the lock if it is held and disposes the
  // connection passed in.
  try{
   if(connection.State!=ConnectionState.Open)await connection.OpenAsync();
   await using(var c=InvoiceDb.Cmd(connection,null,Schema))await c.ExecuteNonQueryAsync();
   // The session-owned lock outlives individual transactions and lasts until it is released or the
   // connection closes. LockTimeout=0 makes a second open of the same original fail at once with
   // error 51000 instead of waiting.
   await using(var c=InvoiceDb.Cmd(connection,null,"DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@res,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0;\nIF @r<0 THROW 51000,'Ispravka ovog dokumenta je već u toku.',1;",("@res","talriNix_FiscalCorrection:"+originalKey)))
    await c.ExecuteNonQueryAsync();
   // The row is inserted only when missing, so a resumed correction keeps its stored stage, refund
   // number and linked keys. The number and wasPosted passed on a resume are ignored, and
   // ReloadAsync loads the stored values.
   await using(var c=InvoiceDb.Cmd(connection,null,"IF NOT EXISTS(SELECT 1 FROM dbo.talriNix_FiscalCorrection WHERE OriginalKey=@k)\nINSERT dbo.talriNix_FiscalCorrection(OriginalKey,OriginalNumber,WasPosted,Stage) VALUES(@k,@n,@p,'OPEN');",("@k",originalKey),("@n",originalNumber.Trim()),("@p",wasPosted)))
    await c.ExecuteNonQueryAsync();
   await journal.ReloadAsync();
   return journal;
  }catch{await journal.DisposeAsync();throw;}
 }

 public async Task ReloadAsync(){
  await using var c=InvoiceDb.Cmd(_cn,null,"SELECT OriginalNumber,WasPosted,Stage,RefundNumber,ReverseKey,CopyKey FROM dbo.talriNix_FiscalCorrection WHERE OriginalKey=@k",("@k",OriginalKey));
  await using var r=await c.ExecuteReaderAsync();
  if(!await r.ReadAsync())throw new InvalidOperationException("Dnevnik ispravke nije pronađen.");
  OriginalNumber=r.GetString(0);WasPosted=Convert.ToBoolean(r.GetValue(1));Stage=r.GetString(2);RefundNumber=r.GetString(3);ReverseKey=r.GetString(4);CopyKey=r.GetString(5);}

 /// <summary>Upisuje fazu, po potrebi potvrđen broj refunda, i grešku (prazno kad je korak uspio).</summary>
 public async Task SetAsync(string stage,string? refundNumber=null,string? error=null){
  // Truncated to fit LastError nvarchar(1000).
  error??="";if(error.Length>1000)error=error.Substring(0,1000);
  // ISNULL keeps the stored refund number when none is passed, so a later stage change never
  // clears it.
  await using var c=InvoiceDb.Cmd(_cn,null,"UPDATE dbo.talriNix_FiscalCorrection SET Stage=@s,RefundNumber=ISNULL(@r,RefundNumber),LastError=@e,ChangedAt=SYSDATETIME() WHERE OriginalKey=@k",("@k",OriginalKey),("@s",stage),("@r",refundNumber?.Trim()),("@e",error));
  await c.ExecuteNonQueryAsync();
  Stage=stage;if(refundNumber!=null)RefundNumber=refundNumber.Trim();}

 /// <summary>Šalje refund samo ako još nije potvrđen; potvrđen broj kase se pamti i svaki sljedeći pokušaj ga koristi.</summary>
 public async Task ConfirmRefundAsync(Func<Task<string>> refund){
  // Once a valid refund number is stored, the register is not called again, so a resumed
  // correction cannot issue a second refund.
  if(ValidNumber(RefundNumber))return;
  var number=await refund();
  if(!ValidNumber(number))throw new InvalidOperationException("Kasa nije potvrdila broj fiskalnog storna.");
  // The stage and the refund number are written in one UPDATE.
  await SetAsync("REFUNDED",number);}

 /// <summary>Veže storno ("ReverseKey") ili radnu kopiju ("CopyKey") u transakciji koja snima taj dokument.</summary>
 public async Task LinkAsync(DbTransaction tx,string role,string docKey){
  // The role is whitelisted because it is spliced into the SQL as a column name.
  if(role is not ("ReverseKey" or "CopyKey"))throw new ArgumentException("Nepoznata uloga dokumenta u ispravci.",nameof(role));
  // Matches only when the slot is empty or already holds the same key. Relinking the same document
  // therefore succeeds, while a different document affects 0 rows. Running in the caller's
  // transaction rolls the link back together with the document.
  await using var c=InvoiceDb.Cmd(tx.Connection!,tx,$"UPDATE dbo.talriNix_FiscalCorrection SET {role}=@d,ChangedAt=SYSDATETIME() WHERE OriginalKey=@k AND {role} IN ('',@d)",("@k",OriginalKey),("@d",docKey));
  if(await c.ExecuteNonQueryAsync()!=1)throw new InvalidOperationException("Ispravka već ima drugi povezani dokument.");}

 /// <summary>Original i storno iz ispravke ne mijenjaju se, ne fiskalizuju i ne rasknjižavaju mimo nje.</summary>
 public static async Task AssertNotManagedAsync(DbConnection cn,DbTransaction? tx,string key){
  var row=await FindAsync(cn,tx,key);
  // The working copy is not checked here; only the original and the reverse are blocked.
  if(row!=null&&(row.Chain.Original==key||row.Chain.Reverse==key))
   throw new InvalidOperationException($"Dokument {key} je dio fiskalne ispravke (faza {row.Stage}) i mijenja se samo kroz nju.");}

 /// <summary>Storno iz ispravke knjiži se jednom, u fazi REFUNDED; original ispravke se više ne knjiži niti rasknjižava.</summary>
 public static async Task AssertCanPostAsync(DbConnection cn,DbTransaction tx,string key){
  var row=await FindAsync(cn,tx,key);
  // Posting is allowed for documents outside any correction and for the working copy. The reverse
  // may be posted only while Stage is REFUNDED, and the original is refused in every stage.
  if(row==null||row.Copy==key||(row.Chain.Reverse==key&&row.Stage=="REFUNDED"))return;
  throw new InvalidOperationException($"Dokument {key} je dio fiskalne ispravke (faza {row.Stage}); knjiženje ide samo kroz ispravku, jednom.");}

 internal sealed record Row(CorrectionChain Chain,string Stage,string Copy);
 internal static async Task<Row?> FindAsync(DbConnection cn,DbTransaction? tx,string key){
  // An empty key, or a database without the journal table, yields null, so both checks let the
  // document through.
  if(string.IsNullOrWhiteSpace(key)||!await InvoiceDb.ExistsAsync(cn,"talriNix_FiscalCorrection",tx))return null;
  // The key is looked up in all three columns, and only the first matching row is read.
  await using var c=InvoiceDb.Cmd(cn,tx,"SELECT OriginalKey,ReverseKey,RefundNumber,OriginalNumber,Stage,CopyKey FROM dbo.talriNix_FiscalCorrection WHERE OriginalKey=@k OR ReverseKey=@k OR CopyKey=@k",("@k",key));
  await using var r=await c.ExecuteReaderAsync();
  return await r.ReadAsync()?new(new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3)),r.GetString(4),r.GetString(5)):null;}

 public async ValueTask DisposeAsync(){
  // Release runs only on an open connection, and database errors are swallowed so the connection
  // is still disposed. Closing the connection also ends the session lock.
  try{if(_cn.State==ConnectionState.Open){await using var c=InvoiceDb.Cmd(_cn,null,"EXEC sys.sp_releaseapplock @Resource=@res,@LockOwner='Session';",("@res","talriNix_FiscalCorrection:"+OriginalKey));await c.ExecuteNonQueryAsync();}}
  catch(DbException){}
  await _cn.DisposeAsync();}
}

/// <summary>Ispravka kojoj dokument pripada, za štampu "storno od …": Reverse je DocumentKey storna ili "".</summary>
public sealed record CorrectionChain(string Original,string Reverse,string RefundNumber,string OriginalNumber);

public static class CorrectionChains{
 /// <summary>Ispravka u kojoj je dokument original, storno ili radna kopija; null ako je nema.</summary>
 public static async Task<CorrectionChain?> ReadAsync(DbConnection cn,string key)=>(await FiscalCorrection.FindAsync(cn,null,key))?.Chain;
}
