/*
 * Records fiscal numbers for a reversal document, and links an original, its reversal and a copy
 * to one another. Each method runs in its own serializable transaction. The recording path checks
 * both numbers, ensures the fiscal schema exists, then writes the status row, the document's
 * FISKAL fields and the refund row in that order. A SQL THROW or a row count other than one skips
 * the commit, so disposal rolls back all three writes.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Fiscal;
using FinansWpf.Models;
namespace FinansWpf.Data;
public sealed partial class FinansRepository{
 public async Task EvidentirajBrojFiskalnogStornaAsync(RobniDokument reverse,string system,string number,string originalNumber){
  // Both numbers must pass FiscalCorrection.ValidNumber before any connection opens, so an invalid
  // pair changes nothing.
  if(!FiscalCorrection.ValidNumber(number)||!FiscalCorrection.ValidNumber(originalNumber))throw new InvalidOperationException("Nedostaje potvrđen fiskalni broj storna ili originala.");
  await new FiskalizacijaRepository(_cs).OsigurajShemuAsync();
  await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
  // The status row is updated only while FISKALNIBROJ is empty, '0' or already @bf, so repeating
  // the same call is harmless. A row holding another number stays untouched and raises error
  // 50001. A row is inserted only when none exists.
  await using(var c=new SqlCommand("UPDATE dbo.FinansFiskalniStatus SET SISTEM=@sys,STATUS='STORNO',FISKALNIBROJ=@bf,DATUMUSPJEHA=SYSDATETIME() WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b AND (ISNULL(FISKALNIBROJ,'') IN ('','0') OR FISKALNIBROJ=@bf);\r\nIF EXISTS(SELECT 1 FROM dbo.FinansFiskalniStatus WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b AND ISNULL(FISKALNIBROJ,'') NOT IN ('','0',@bf)) THROW 50001,'Storno već ima drugi fiskalni broj. Provjerite evidenciju.',1;\r\nIF NOT EXISTS(SELECT 1 FROM dbo.FinansFiskalniStatus WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b)\r\nINSERT dbo.FinansFiskalniStatus(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SISTEM,STATUS,FISKALNIBROJ,DATUMUSPJEHA) VALUES(@o,@s,@t,@b,@sys,'STORNO',@bf,SYSDATETIME());",cn,tx)){
   c.Parameters.AddWithValue("@o",reverse.TipObj);c.Parameters.AddWithValue("@s",reverse.SifObj);c.Parameters.AddWithValue("@t",reverse.TipDok);c.Parameters.AddWithValue("@b",reverse.BrDok);c.Parameters.AddWithValue("@sys",system);c.Parameters.AddWithValue("@bf",number);await c.ExecuteNonQueryAsync();
  }
  // FISKRACUN takes the number as an int only when it converts to a positive value: "123" stores
  // 123, while "0" or a non-numeric value keeps the existing FISKRACUN, or 0 if it was NULL.
  await using(var update=new SqlCommand("UPDATE dbo.RobaDokument SET FISKAL=1,FISKRACUN=CASE WHEN TRY_CONVERT(int,@bf)>0 THEN TRY_CONVERT(int,@bf) ELSE ISNULL(FISKRACUN,0) END WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b",cn,tx)){
   update.Parameters.AddWithValue("@o",reverse.TipObj);update.Parameters.AddWithValue("@s",reverse.SifObj);update.Parameters.AddWithValue("@t",reverse.TipDok);update.Parameters.AddWithValue("@b",reverse.BrDok);update.Parameters.AddWithValue("@bf",number);
   // Exactly one document row must match the key; zero or several matches abort before commit.
   if(await update.ExecuteNonQueryAsync()!=1)throw new InvalidOperationException("Storno dokument nije pronađen za upis fiskalnog broja.");
  }
  // Either stored number may be empty, '0' or the same value; any other value raises 50002.
  // DATUMUSPJEHA keeps its first success time across repeats.
  await using(var reference=new SqlCommand("IF EXISTS(SELECT 1 FROM dbo.FinansFiskalniRefund WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b AND (ISNULL(REFUNDFISKALNIBROJ,'') NOT IN ('','0',@bf) OR ISNULL(ORIGINALNIFISKALNIBROJ,'') NOT IN ('','0',@orig))) THROW 50002,'Konflikt fiskalnog broja storna ili originala.',1;\r\nUPDATE dbo.FinansFiskalniRefund SET SISTEM=@sys,STATUS='REFUNDIRAN',ORIGINALNIFISKALNIBROJ=@orig,REFUNDFISKALNIBROJ=@bf,GRESKA='',DATUMUSPJEHA=ISNULL(DATUMUSPJEHA,SYSDATETIME()) WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b;\r\nIF @@ROWCOUNT=0 INSERT dbo.FinansFiskalniRefund(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SISTEM,STATUS,ORIGINALNIFISKALNIBROJ,REFUNDFISKALNIBROJ,DATUMUSPJEHA) VALUES(@o,@s,@t,@b,@sys,'REFUNDIRAN',@orig,@bf,SYSDATETIME());",cn,tx)){
   // The commit comes after the last write, so it runs only when all three statements succeed.
   reference.Parameters.AddWithValue("@o",reverse.TipObj);reference.Parameters.AddWithValue("@s",reverse.SifObj);reference.Parameters.AddWithValue("@t",reverse.TipDok);reference.Parameters.AddWithValue("@b",reverse.BrDok);reference.Parameters.AddWithValue("@sys",system);reference.Parameters.AddWithValue("@orig",originalNumber);reference.Parameters.AddWithValue("@bf",number);await reference.ExecuteNonQueryAsync();await tx.CommitAsync();
  }
 }
 public async Task PoveziFiskalnuIspravkuAsync(RobniDokument original,RobniDokument reverse,RobniDokument copy){
  await new AutomatikaRepository(_cs).EnsureSchemaAsync();await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
  // Writes three links: original to reversal, original to copy, and reversal to copy. UPDLOCK and
  // HOLDLOCK keep the range checked by NOT EXISTS locked until commit, so concurrent callers
  // cannot both insert the same link, and reruns add no duplicates.
  foreach(var (from,to,rel) in new[]{(original,reverse,"STORNO"),(original,copy,"ISPRAVKA"),(reverse,copy,"NAKON_STORNA")}){await using var c=new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.VezeDokumenata WITH(UPDLOCK,HOLDLOCK) WHERE IZVOR_TIPOBJ=@o AND IZVOR_SIFOBJ=@s AND IZVOR_TIPDOK=@t AND IZVOR_BRDOK=@b AND CILJ_TIPOBJ=@co AND CILJ_SIFOBJ=@cs AND CILJ_TIPDOK=@ct AND CILJ_BRDOK=@cb AND VRSTAVEZE=@v)\r\nINSERT dbo.VezeDokumenata(IZVOR_TIPOBJ,IZVOR_SIFOBJ,IZVOR_TIPDOK,IZVOR_BRDOK,CILJ_TIPOBJ,CILJ_SIFOBJ,CILJ_TIPDOK,CILJ_BRDOK,VRSTAVEZE) VALUES(@o,@s,@t,@b,@co,@cs,@ct,@cb,@v)",cn,tx);c.Parameters.AddWithValue("@o",from.TipObj);c.Parameters.AddWithValue("@s",from.SifObj);c.Parameters.AddWithValue("@t",from.TipDok);c.Parameters.AddWithValue("@b",from.BrDok);c.Parameters.AddWithValue("@co",to.TipObj);c.Parameters.AddWithValue("@cs",to.SifObj);c.Parameters.AddWithValue("@ct",to.TipDok);c.Parameters.AddWithValue("@cb",to.BrDok);c.Parameters.AddWithValue("@v",rel);await c.ExecuteNonQueryAsync();}
  await tx.CommitAsync();
 }
}
