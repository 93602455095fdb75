/*
 * Builds printable invoice FlowDocuments and queues them for email delivery. PrepareAsync reloads
 * the document and collects company lines, customer, payment name, fiscal status, print settings,
 * the configured customer balance and the correction chain. Build renders them through
 * ModerniRacunObrazac. QueueAsync is used by both manual and automatic delivery. It accepts only
 * saved TIP 101 documents whose fiscal status is settled, and hands InvoiceMail a callback that
 * prepares and renders the PDF. TryAutomaticAsync queues a document automatically and starts
 * sending it in the background.
 */
using System.Data.Common;
using System.Windows.Documents;
using talriNix.Shared.Fiscal;
using talriNix.Shared.Invoices;
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
namespace FinansWpf.Services;
public static class InvoiceDeliveryService
{
    /// <summary>
    /// Each call of the returned function creates a new, unopened connection.
    /// </summary>
    public static Func<DbConnection> Factory(string cs)=>()=>new SqlConnection(cs);
    public static async Task<FlowDocument> CreateDocumentAsync(string cs,RobniDokument key)=>Build(await PrepareAsync(cs,key));
    private static async Task<PrintData> PrepareAsync(string cs,RobniDokument key)
    {
        var repo=new FinansRepository(cs);
        var d=new RobniDokument{TipObj=key.TipObj,SifObj=key.SifObj,TipDok=key.TipDok,BrDok=key.BrDok};
        if(!await repo.UcitajDokumentAsync(d))throw new InvalidOperationException("Prvo sačuvajte račun.");
        var firm=await repo.DajFirmaLinijeAsync();
        var customer=await repo.DajKomitentaDetaljnoAsync(d.TipKom,d.KomitId);
        var payment=(await repo.DajNacineUplateZaDokumentAsync()).FirstOrDefault(x=>x.Id==d.UplataId)?.Naziv??"";
        var status=await new FiskalizacijaService(cs).DajStatusAsync(d);
        var print=await new SharedCompanyPrintService(cs).LoadAsync();
        CustomerBalance? balance=null;string error="";
        await using var cn=new SqlConnection(cs);await cn.OpenAsync();
        // An unavailable balance does not block printing: the balance stays null and Build appends
        // the explanatory note instead.
        try{balance=await CustomerBalances.ReadConfiguredAsync(cn,d.TipKom,d.KomitId,DateTime.Today);}
        catch(Exception){error="Stanje GK trenutno nije dostupno. Dug nije pretpostavljen kao nula.";}
        return new(d,firm,customer,payment,status.FiskalniBroj,status.Status,balance,error,print,await CorrectionChains.ReadAsync(cn,FiscalCorrection.DocumentKey("ROB",d.TipObj,d.SifObj,d.TipDok,d.BrDok)));
    }
    private static FlowDocument Build(PrintData data)
    {var doc=ModerniRacunObrazac.Napravi(data.Header,$"{data.Header.TipObj}{data.Header.SifObj}",data.Company,data.Customer,null,data.Payment,data.FiscalNumber,data.FiscalStatus,data.Balance,data.Settings,data.Correction);
    if(data.BalanceError!="")doc.Blocks.Add(new Paragraph(new Run(data.BalanceError)){FontSize=8});return doc;}
    public static async Task<DeliveryResult> QueueAsync(string cs,RobniDokument key,bool automatic,bool resend=false)
    {var configured=await InvoiceMail.CheckConfiguredAsync(Factory(cs),automatic);if(configured!=null)return configured;
    var d=new RobniDokument{TipObj=key.TipObj,SifObj=key.SifObj,TipDok=key.TipDok,BrDok=key.BrDok};var repo=new FinansRepository(cs);
    if(!await repo.UcitajDokumentAsync(d))throw new InvalidOperationException("Prvo sačuvajte račun.");
    if(d.TipDok!=101)return new DeliveryResult("SKIPPED","Slanje je predviđeno za račun TIP 101 i njegov storno.");
    var fiscal=await new FiskalizacijaService(cs).DajStatusAsync(d);
    if(fiscal.Status is "U_TOKU" or "NEIZVJESTAN")return new DeliveryResult("SKIPPED","Prvo razriješite fiskalni status računa.");
    var firm=(await repo.DajFirmaLinijeAsync()).FirstOrDefault()??"Firma";var doc=$"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
    // The identity key ends with the fiscal number, so the same document number with another
    // fiscal number gets a separate queue identity.
    var identity=new InvoiceIdentity($"ROB/{d.TipObj}/{d.SifObj}/{d.TipDok}/{d.BrDok}/{fiscal.FiskalniBroj}",doc,firm,d.TipKom,d.KomitId,fiscal.FiskalniBroj);
    // The document data is gathered and the PDF rendered only when InvoiceMail invokes this
    // callback.
    return await InvoiceMail.QueueAsync(Factory(cs),identity,automatic,async()=>{var data=await PrepareAsync(cs,d);return await InvoicePdf.CreateOnStaAsync(()=>Build(data));},resend);
    }
    /// <summary>
    /// Exceptions from queueing are swallowed; only a PENDING result starts ProcessOneAsync, which
    /// is not awaited.
    /// </summary>
    public static async Task TryAutomaticAsync(string cs,RobniDokument key){try{var r=await QueueAsync(cs,key,true);if(r.State=="PENDING")_=Task.Run(()=>InvoiceMail.ProcessOneAsync(Factory(cs)));}catch{}}
    private sealed record PrintData(RobniDokument Header,List<string> Company,Komitent Customer,string Payment,string FiscalNumber,string FiscalStatus,CustomerBalance? Balance,string BalanceError,SharedCompanyPrintSettings Settings,CorrectionChain Correction);
}
