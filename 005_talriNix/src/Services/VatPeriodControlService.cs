/*
 * The period check loads the output and input VAT books (KIF and KUF) for one object and month,
 * compares their VAT against the general ledger, and builds the VAT return. Row severities, UIO
 * validation, location assignment, duplicate invoices and the return fields are then checked in
 * turn. Each check appends a message. Only the severity, UIO, ledger and return checks raise
 * Errors, and a status line summarising Errors and Warnings is put in front of all messages. The
 * resolver decides which location field applies to a row.
 */
using talriNix.Models;

namespace talriNix.Services;

// VAT_LOCATION_BOUNDARY
// KIF je retail samo ako je TipObj == "M".
// Za tu nabavku ObjekatLokacija je lokacija potrošnje.
// Za sve druge nabavke KomitentLokacija osigurava stabilnu granicu.
public static class VatLocationResolver
{
    public static bool IsRetailSource(VatBookRow x)
        => string.Equals((x.TipObj ?? "").Trim(), "M", StringComparison.OrdinalIgnoreCase);

    public static int SupplyConsumptionLocation(VatBookRow x)
        => IsRetailSource(x) ? x.ObjekatLokacija : x.KomitentLokacija;

    /// <summary>
    /// Locations 0 to 2 count as domestic and 3 as foreign. Any other value is neither.
    /// </summary>
    public static bool IsDomestic(int location) => location is >= 0 and <= 2;

    public static bool IsForeign(int location) => location == 3;
}

public sealed class VatPeriodControlService
{
    private readonly VatBookService _books = new();
    public async Task<(VatPeriodControlReport Report, List<VatBookRow> Kif, List<VatBookRow> Kuf, PdvReturnData Return)> RunAsync(int year,int month,VatBookObject obj)
    {
        // The period runs from the first to the last day of the month. For example, month 2 of a
        // leap year ends on the 29th.
        var od=new DateTime(year,month,1); var doDatuma=od.AddMonths(1).AddDays(-1);
        var kif=await _books.LoadAsync("I",obj.TipObj,obj.SifObj,month);
        var kuf=await _books.LoadAsync("U",obj.TipObj,obj.SifObj,month);
        var ledger=await _books.ControlAgainstLedgerAsync(od,doDatuma,kif,kuf);
        var ret=await new PdvReturnService().BuildAsync(year,month,obj.TipObj,obj.SifObj);
        var c=new VatPeriodControlReport{KifCount=kif.Count,KufCount=kuf.Count,KifPdv=ledger.KifPdv,GkOutPdv=ledger.GkIzlazniPdv,KufDeductiblePdv=ledger.KufOdbitniPdv,GkInPdv=ledger.GkUlazniPdv,Pdv51=ret.P51,Pdv61=ret.P61,Pdv71=ret.P71};
        // Severity 2 counts as an error and 1 as a warning. Other values are counted in neither.
        int kifErr=kif.Count(x=>x.Severity==2), kufErr=kuf.Count(x=>x.Severity==2), kifWarn=kif.Count(x=>x.Severity==1), kufWarn=kuf.Count(x=>x.Severity==1);
        c.Errors+=kifErr+kufErr; c.Warnings+=kifWarn+kufWarn;
        if(kifErr+kufErr>0)c.Messages.Add($"GREŠKA: KIF/KUF ima {kifErr+kufErr} neispravnih stavki.");
        if(kifWarn+kufWarn>0)c.Messages.Add($"UPOZORENJE: KIF/KUF ima {kifWarn+kufWarn} stavki za provjeru.");
        var kifUio=UioEvidenceExportService.Validate(kif,false);
        var kufUio=UioEvidenceExportService.Validate(kuf,true);
        c.UioKifErrors=kifUio.Count; c.UioKufErrors=kufUio.Count;
        c.Errors+=kifUio.Count+kufUio.Count;
        if(kifUio.Count>0)c.Messages.Add($"GREŠKA: e-Isporuke imaju {kifUio.Count} UIO validacionih grešaka.");
        if(kufUio.Count>0)c.Messages.Add($"GREŠKA: e-Nabavke imaju {kufUio.Count} UIO validacionih grešaka.");
        // For KUF, this counts rows with non-deductible VAT whose object location lies outside 0
        // to 2. For KIF, it counts rows with VAT to a partner not registered for VAT whose
        // consumption location lies outside 0 to 3. This count, and the duplicate count below, add
        // a message but leave Errors unchanged.
        c.UnresolvedLocations=kuf.Count(x=>x.PdvNeOdbiti!=0 && (x.ObjekatLokacija<0||x.ObjekatLokacija>2))
                             +kif.Count(x=>x.Pdv!=0 && !x.KomitentRegistrovanPdv && (VatLocationResolver.SupplyConsumptionLocation(x)<0 || VatLocationResolver.SupplyConsumptionLocation(x)>3));
        if(c.UnresolvedLocations>0)c.Messages.Add($"GREŠKA: {c.UnresolvedLocations} stavki nema raspoređenu lokaciju za polja 32/33/34.");
        c.DuplicateInvoices=CountDuplicates(kif)+CountDuplicates(kuf);
        if(c.DuplicateInvoices>0)c.Messages.Add($"GREŠKA: pronađeno je {c.DuplicateInvoices} grupa duplih faktura istog komitenta.");
        // The ledger and return checks each allow 0.02 KM of rounding slack. Each failure adds
        // exactly one to Errors.
        if(Math.Abs(ledger.DiffOut)>0.02m){c.Errors++;c.Messages.Add($"GREŠKA: izlazni PDV KIF/GK razlika {ledger.DiffOut:N2} KM.");}
        else c.Messages.Add("OK: izlazni PDV KIF = GK.");
        if(Math.Abs(ledger.DiffIn)>0.02m){c.Errors++;c.Messages.Add($"GREŠKA: odbitni ulazni PDV KUF/GK razlika {ledger.DiffIn:N2} KM.");}
        else c.Messages.Add("OK: odbitni ulazni PDV KUF = GK.");
        if(Math.Abs(ret.P51-kif.Sum(x=>x.Pdv))>0.02m){c.Errors++;c.Messages.Add("GREŠKA: polje 51 PDV prijave ne odgovara zbiru KIF PDV-a.");}
        else c.Messages.Add("OK: PDV prijava polje 51 = KIF.");
        // KUF rows with TipFak "P" are left out of the sum compared against fields 41 and 42.
        if(Math.Abs(ret.P41+ret.P42-kuf.Where(x=>x.TipFak!="P").Sum(x=>x.PdvZaOdbiti))>0.02m){c.Errors++;c.Messages.Add("GREŠKA: polja 41+42 ne odgovaraju odbitnom PDV-u KUF-a (bez paušalne naknade). ");}
        else c.Messages.Add("OK: PDV prijava 41+42 = odbitni PDV KUF-a.");
        if(kuf.Any(x=>x.PdvNeOdbiti>0&&x.PdvZaOdbiti>0))c.Messages.Add("INFO: period sadrži srazmjerni/djelimični odbitak; UIO izvoz razdvaja ukupni, odbitni i neodbitni PDV.");
        // The status is decided after every check and inserted at index 0 so that it heads the
        // list. It depends on Errors alone, not on Warnings.
        if(c.Errors==0)c.Messages.Insert(0,"STATUS: SPREMNO ZA PODNOŠENJE.");
        else c.Messages.Insert(0,$"STATUS: NIJE SPREMNO — {c.Errors} grešaka, {c.Warnings} upozorenja.");
        return (c,kif,kuf,ret);
    }
    /// <summary>
    /// This counts groups, not rows. The key is partner type, partner code and the trimmed,
    /// upper-cased invoice number. Three rows for one partner with "ab-1", "AB-1 " and "AB-1" form
    /// one group and add 1. Rows with a blank invoice number are ignored.
    /// </summary>
    static int CountDuplicates(IEnumerable<VatBookRow> rows)
        => rows.Where(x=>!string.IsNullOrWhiteSpace(x.BrFak)).GroupBy(x=>$"{x.TipKom}|{x.SifKom}|{x.BrFak.Trim().ToUpperInvariant()}").Count(g=>g.Count()>1);
}
