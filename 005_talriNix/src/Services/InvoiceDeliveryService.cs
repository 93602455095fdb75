/*
 * Builds a printable document for a saved financial document and queues it for e-mail delivery.
 * PrepareAsync loads the header and lines, then reads the partner, company name, payment name and,
 * for outgoing documents, the customer balance on its own connection. Build turns that data into
 * an A4 FlowDocument. QueueAsync checks the mail setup, document type and fiscal status, then
 * hands InvoiceMail a callback that prepares and renders the PDF only when it is called.
 * TryAutomaticAsync queues automatically and starts background processing for pending results.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Invoices;
using System.Windows.Documents;
namespace talriNix.Services;

public static class InvoiceDeliveryService
{
 /// <summary>
 /// Throws when no business company or database is selected in the session.
 /// </summary>
 public static string CurrentConnection()=>DbConnectionFactory.Build(AppSession.Config,AppSession.Firma?.Baza??throw new InvalidOperationException("Odaberite poslovnu bazu."));
 /// <summary>
 /// Each call of the returned delegate creates a new, unopened connection, so each caller opens and
 /// disposes its own.
 /// </summary>
 public static Func<DbConnection> Factory(string cs)=>()=>new SqlConnection(cs);
 public static async Task<FlowDocument> CreateDocumentAsync(string cs,string objectType,int objectId,int typeId,int number)
 {var data=await PrepareAsync(cs,objectType,objectId,typeId,number);return Build(data,cs);}
 /// <summary>
 /// BalanceError is empty unless reading the balance failed; Build checks it against the empty
 /// string.
 /// </summary>
 sealed record PrintData(FinancialDocumentHeader Header,List<FinancialDocumentLine> Lines,FinancialPartnerDetails? Partner,string Company,string Payment,CustomerBalance? Balance,string BalanceError);
 static async Task<PrintData> PrepareAsync(string cs,string objectType,int objectId,int typeId,int number)
 {var service=new FinancialDocumentService(null,cs);var (h0,l)=await service.LoadAsync(objectType,objectId,typeId,number);var h=h0??throw new InvalidOperationException("Prvo sačuvajte račun.");
  DbConnection cn=new SqlConnection(cs);
  try
  {await cn.OpenAsync();
   // Partner stays null when no matching row exists, and Build then prints an empty partner name.
   FinancialPartnerDetails? partner=null;using(var c=new SqlCommand("SELECT TIP,SIFRA,NAZ1,NAZ2,NAZ4,POSTA,NAZ5,PDVBROJ,NAZ3 FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@id",(SqlConnection)cn)){c.Parameters.AddWithValue("@t",h.PartnerType);c.Parameters.AddWithValue("@id",h.PartnerId);using var r=await c.ExecuteReaderAsync();if(await r.ReadAsync())partner=FinancialPartnerService.Read(r);}
   string company;using(var c=new SqlCommand("SELECT TOP 1 FIRMA1 FROM dbo.Podesenja",(SqlConnection)cn))company=Convert.ToString(await c.ExecuteScalarAsync())??"Firma";
   var payments=await service.LoadPaymentsAsync();
   // The payment name is empty when no payment matches the header's PaymentId.
   var payment=payments.FirstOrDefault(x=>x.Id==h.PaymentId)?.Name??"";CustomerBalance? balance=null;string error="";
   // A failed balance read does not stop printing: Balance stays null and the error note is
   // printed instead, so the debt is not shown as zero.
   if(FinancialPartnerService.IsOutgoing(h))
    try{balance=await CustomerBalances.ReadConfiguredAsync(cn,h.PartnerType,h.PartnerId,DateTime.Today);}
    catch(Exception){error="Stanje GK trenutno nije dostupno. Dug nije pretpostavljen kao nula.";}
   return new PrintData(h,l,partner,company,payment,balance,error);
  }finally{await cn.DisposeAsync();}
 }
 /// <summary>
 /// The type name falls back to "Račun" for an unknown TypeId, and the balance error is appended as
 /// an 8-point paragraph.
 /// </summary>
 static FlowDocument Build(PrintData data,string cs)
 {var type=FinancialDocumentType.FinancialDocuments.FirstOrDefault(x=>x.TypeId==data.Header.TypeId)?.Name??"Račun";var doc=ErpDocumentA4Service.Build(type,data.Header,data.Lines,data.Partner?.Name??"","",data.Payment,data.Balance,data.Partner,cs);if(data.BalanceError!="")doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(data.BalanceError)){FontSize=8});return doc;}
 public static async Task<DeliveryResult> QueueAsync(string cs,string objectType,int objectId,int typeId,int number,bool automatic,bool resend=false)
 {var configured=await InvoiceMail.CheckConfiguredAsync(Factory(cs),automatic);if(configured!=null)return configured;var service=new FinancialDocumentService(null,cs);var (h0,_)=await service.LoadAsync(objectType,objectId,typeId,number);var h=h0??throw new InvalidOperationException("Prvo sačuvajte račun.");
  // The header is loaded before this type check, so an unsaved document throws even for a type
  // that would be skipped.
  if(typeId!=3 && typeId!=71 && typeId!=72 && typeId!=104)return new("SKIPPED","E-mail dugme je predviđeno za izlazni račun i fiskalni storno.");
  if(h.FiscalStatus=="SLANJE" || h.FiscalStatus=="NEIZVJESTAN")return new("SKIPPED","Prvo razriješite fiskalni status računa.");
  string company;
  DbConnection cn=new SqlConnection(cs);try
  {await cn.OpenAsync();using var c=new SqlCommand("SELECT TOP 1 FIRMA1 FROM dbo.Podesenja",(SqlConnection)cn);company=Convert.ToString(await c.ExecuteScalarAsync())??"Firma";}finally{await cn.DisposeAsync();}
  // For example, ObjectType "M", ObjectId 5, TypeId 3 and Number 12 give "M5/3-12".
  var number_=$"{h.ObjectType}{h.ObjectId}/{h.TypeId}-{h.Number}";
  var identity=new InvoiceIdentity($"FIN/{h.ObjectType}/{h.ObjectId}/{h.TypeId}/{h.Number}/{h.FiscalNumber}",number_,company,h.PartnerType,h.PartnerId,h.FiscalNumber);
  // The data is loaded again inside the callback, so the PDF reflects the database at render time,
  // and the FlowDocument is built through the STA helper because WPF document objects need an STA
  // thread.
  return await InvoiceMail.QueueAsync(Factory(cs),identity,automatic,async()=>{var data=await PrepareAsync(cs,objectType,objectId,typeId,number);return await InvoicePdf.CreateOnStaAsync(()=>Build(data,cs));},resend);
 }
 /// <summary>
 /// Exceptions from queueing are swallowed, and the ProcessOneAsync task is not awaited.
 /// </summary>
 public static async Task TryAutomaticAsync(string cs,string objectType,int objectId,int typeId,int number)
 {try{if((await QueueAsync(cs,objectType,objectId,typeId,number,true)).State=="PENDING")_=Task.Run(()=>InvoiceMail.ProcessOneAsync(Factory(cs),null));}catch{}}
}
