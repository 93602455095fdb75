/*
 * Reverses a fiscalised goods document and replaces it with a fresh copy. The original must carry
 * a confirmed fiscal number, and a confirmed refund is obtained either through the injected
 * transport or through the fiscal service. Then a reversing document with negated quantities is
 * saved, posted where the original was, and linked with a new copy of the original. A journal
 * opened per document key keeps the stage, the refund and original fiscal numbers and the numbers
 * of the saved reverse and copy. A repeated call therefore reuses the same refund and documents
 * instead of creating new ones. New documents are dated after any locked finance period.
 */
using System.Data.Common;
using talriNix.Shared.Fiscal;
using talriNix.Shared.Security;
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
namespace FinansWpf.Services;
/// <summary>
/// When refundTransport is supplied it replaces the fiscal service refund, lifts the fiscal-system
/// check and suppresses automatic invoice delivery at the end.
/// </summary>
public sealed class FiskalnaIspravkaService(string cs,FinansRepository repo,Func<RobniDokument,Task<string>>? refundTransport=null)
{
    public async Task<RobniDokument> IspraviAsync(RobniDokument selected)
    {
        await UserAccess.DemandAsync(cs,selected.TipObj,selected.SifObj,RightAction.Storno);
        var source=new RobniDokument{TipObj=selected.TipObj,SifObj=selected.SifObj,TipDok=selected.TipDok,BrDok=selected.BrDok};
        if(!await repo.UcitajDokumentAsync(source))throw new InvalidOperationException("Original nije pronađen.");
        var fiscal=new FiskalizacijaService(cs);
        var original=await fiscal.DajStatusAsync(source);
        if(!FiscalCorrection.ValidNumber(original.FiskalniBroj))throw new InvalidOperationException("Original nema potvrđen fiskalni broj.");
        var posting=await fiscal.DajPostavkuAsync(source.TipObj,source.SifObj);
        // Without a transport, only the TRING and ESET_RS systems can issue the confirmed refund
        // this flow depends on.
        if(refundTransport==null&&posting.Sistem is not "TRING" and not "ESET_RS")
            throw new InvalidOperationException("Fiskalni sistem nije podešen za potvrđeni storno.");
        await new AutomatikaRepository(cs).EnsureSchemaAsync();
        var finance=await new PeriodLockRepository(cs).DajAsync();
        var date=DateTime.Today;
        // Example: if the period is locked up to the 10th and today is the 8th, the new documents
        // are dated the 11th; if the lock ended yesterday, today is kept.
        if(finance.ZakljucanoDo.HasValue&&date<=finance.ZakljucanoDo.Value.Date)date=finance.ZakljucanoDo.Value.Date.AddDays(1);
        await using var journal=await FiscalCorrection.OpenAsync(new SqlConnection(cs),Key(source),source.Knjizeno,original.FiskalniBroj);
        // The original is read again once the journal is open, so the later steps work from its
        // state at that point rather than from the first read.
        if(!await repo.UcitajDokumentAsync(source))throw new InvalidOperationException("Original nije pronađen nakon zaključavanja ispravke.");
        var currentRefund=await fiscal.DajRefundStatusAsync(source);
        // A refund the fiscal service already reports with a valid number is copied into an empty
        // journal before ConfirmRefundAsync, so the journal holds the issued refund number.
        if(currentRefund.Status=="REFUNDIRAN"&&FiscalCorrection.ValidNumber(currentRefund.RefundFiskalniBroj)
            &&!FiscalCorrection.ValidNumber(journal.RefundNumber))
            await journal.SetAsync("REFUNDED",currentRefund.RefundFiskalniBroj);
        // The delegate returns the refund fiscal number, from the transport if given, otherwise
        // from RefundirajAsync.
        await journal.ConfirmRefundAsync(async()=>refundTransport!=null
            ?await refundTransport(source)
            :(await fiscal.RefundirajAsync(source,true)).RefundFiskalniBroj);
        try
        {
            RobniDokument reverse;
            // A zero ReverseKey means no reverse was saved yet; the save receives the journal and
            // key name, and the reload picks up the stored number for later steps.
            if(FiscalCorrection.Number(journal.ReverseKey)==0)
            {
                reverse=Clone(source,date,true);
                reverse.Napomena+="; fiskalni storno "+journal.RefundNumber;
                await repo.SnimiDokumentAsync(reverse,-1,true,journal,nameof(FiscalCorrection.ReverseKey));
                await journal.ReloadAsync();
            }else reverse=await LoadAsync(source,FiscalCorrection.Number(journal.ReverseKey));
            await repo.EvidentirajBrojFiskalnogStornaAsync(reverse,original.Sistem,journal.RefundNumber,journal.OriginalNumber);
            // Goods posting of the reverse happens only if the original was posted, and is skipped
            // when a retry finds it already posted.
            if(journal.WasPosted&&!reverse.Knjizeno)await repo.KnjiziDokumentAsync(reverse,null,source);
            if(journal.WasPosted)
            {
                var originalFinance=await new AutomatikaRepository(cs).DajStatusAsync(source);
                // Financial reversal runs only where the original reached the general ledger or
                // KUF/KIF, and never for TipObj "M".
                if((originalFinance.GkKnjizeno||originalFinance.KufKifKnjizeno)&&source.TipObj!="M")
                {
                    var reverseResult=await new AutomatskoKnjizenjeService(cs).KnjiziAsync(reverse,originalFinance);
                    if(!reverseResult.Uspjesno)throw new InvalidOperationException($"Fiskalni i robni storno su sačuvani, finansijski storno nije završen: {reverseResult.Poruka}");
                }
            }
            await journal.SetAsync("REVERSED");
            RobniDokument copy;
            // Same resume pattern as the reverse; linking of original, reverse and copy is done on
            // both paths.
            if(FiscalCorrection.Number(journal.CopyKey)==0)
            {
                copy=Clone(source,date,false);
                copy.Napomena+=$"; storno {reverse.BrDok}, BF storna {journal.RefundNumber}";
                await repo.SnimiDokumentAsync(copy,-1,true,journal,nameof(FiscalCorrection.CopyKey));
                await repo.PoveziFiskalnuIspravkuAsync(source,reverse,copy);
            }else{copy=await LoadAsync(source,FiscalCorrection.Number(journal.CopyKey));
            await repo.PoveziFiskalnuIspravkuAsync(source,reverse,copy);}
            await journal.SetAsync("DONE");
            if(refundTransport==null)InvoiceDeliveryService.TryAutomaticAsync(cs,reverse);
            return copy;
        }
        catch(Exception ex)
        {
            var message=$"Fiskalni storno je već potvrđen: {journal.RefundNumber}, original {journal.OriginalNumber}. "+
                $"ERP obrada nije završena: {ex.Message} Ponovni pokušaj koristi istu potvrdu; ne šaljite novu reklamaciju.";
            // The failure text is stored under the current stage; an error while storing it is
            // ignored so the original exception still reaches the caller.
            try{await journal.SetAsync(journal.Stage,null,message);}catch{}
            throw new InvalidOperationException(message,ex);
        }
    }
    /// <summary>
    /// Loads a reverse or copy already saved by an earlier attempt, identified by the number kept
    /// in the journal.
    /// </summary>
    private async Task<RobniDokument> LoadAsync(RobniDokument source,int number)
    {var d=new RobniDokument{TipObj=source.TipObj,SifObj=source.SifObj,TipDok=source.TipDok,BrDok=number};if(!await repo.UcitajDokumentAsync(d))throw new InvalidOperationException("Povezani dokument nije pronađen.");return d;}
    private static string Key(RobniDokument d)=>FiscalCorrection.DocumentKey("ROB",d.TipObj,d.SifObj,d.TipDok,d.BrDok);
    /// <summary>
    /// The reverse gets a BrDop reference and a STORNO description, while the copy keeps the
    /// original Opis. Both clear BrFak and take the new date. A KomitId of 0 or less becomes
    /// customer type "K" with id 0.
    /// </summary>
    private static RobniDokument Clone(RobniDokument s,DateTime date,bool reverse)
    {var d=new RobniDokument{TipObj=s.TipObj,SifObj=s.SifObj,TipDok=s.TipDok,Datum=date,TipKom=s.KomitId>0?s.TipKom:"K",KomitId=Math.Max(0,s.KomitId),VoziloId=s.VoziloId,BrDop=reverse?$"{s.TipObj}{s.SifObj}/{s.TipDok}-{s.BrDok}":"",BrFak="",FakDat=date,DopDat=date,Opis=reverse?$"STORNO DOKUMENTA {s.TipObj}{s.SifObj}/{s.TipDok}-{s.BrDok}":s.Opis,Napomena=$"{(reverse?"STORNO":"ISPRAVKA")} originala {s.TipObj}{s.SifObj}/{s.TipDok}-{s.BrDok}. {s.Napomena}",UplataId=s.UplataId,Pdv=s.Pdv,SifRabat=s.SifRabat,RokPl=s.RokPl,PolovnoVozilo=s.PolovnoVozilo};
    // Reverse lines negate quantity, e.g. 3 becomes -3, while prices and discounts are copied
    // unchanged.
    foreach(var x in s.Stavke)d.Stavke.Add(new RobnaStavka{Rbr=x.Rbr,SifRob=x.SifRob,BarKod=x.BarKod,NazivRobe=x.NazivRobe,Jmj=x.Jmj,Kolicina=(reverse?-1:1)*x.Kolicina,Fc=x.Fc,ZavisniTrosak=x.ZavisniTrosak,Nc=x.Nc,Ruc=x.Ruc,Cijena=x.Cijena,DuzCijena=x.DuzCijena,Rabat=x.Rabat,PdvProc=x.PdvProc});
    return d;}
}
