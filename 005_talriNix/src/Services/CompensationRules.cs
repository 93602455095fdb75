/*
 * Stores compensation (offset) data as "Key: value" lines in a document's note and checks type-112
 * documents before saving and posting. Compose writes the five key lines and then appends the free
 * text that Body returns. Read pulls a value back for Form, Title and Validate.
 */
using talriNix.Models;
namespace talriNix.Services;

public static class CompensationRules
{
    public static readonly string[] Keys = {"Oblik","Potraživanja","Obaveze","Dokaz","Provjera"};
    /// <summary>
    /// Takes the first line that starts with the key and ": ", case-sensitive. For example, "Dokaz:
    /// 12/3 " yields "12/3", and a missing key yields an empty string.
    /// </summary>
    public static string Read(string? note,string key)=>(note??"").Split('\n').FirstOrDefault(x=>x.StartsWith(key+": ",StringComparison.Ordinal))?[(key.Length+2)..].Trim()??"";
    public static string Body(string? note)=>string.Join("\n",(note??"").Split('\n').Where(x=>!Keys.Any(k=>x.StartsWith(k+": ",StringComparison.Ordinal)))).Trim();
    public static string Compose(string? note,string form,string receivables,string payables,string evidence,bool verified)
    {
        // Line breaks inside a value become spaces so that each value stays on its own key line,
        // where Read can find it.
        string Clean(string s)=>s.Replace('\r',' ').Replace('\n',' ').Trim();
        return string.Join("\n",new[]{"Oblik: "+Clean(form),"Potraživanja: "+Clean(receivables),"Obaveze: "+Clean(payables),"Dokaz: "+Clean(evidence),"Provjera: "+(verified?"DA":"NE"),Body(note)}.Where(x=>x.Length>0));
    }
    /// <summary>
    /// Any value other than Izjava or Sporazum, including a missing one, counts as Prijedlog.
    /// </summary>
    public static string Form(FinancialDocumentHeader h)=>Read(h.Note,"Oblik") is "Izjava" or "Sporazum"?Read(h.Note,"Oblik"):"Prijedlog";
    public static string Title(FinancialDocumentHeader h)=>Form(h) switch{"Izjava"=>"Izjava o prebijanju (kompenzacija)","Sporazum"=>"Sporazum o kompenzaciji",_=>"Prijedlog kompenzacije"};
    /// <summary>
    /// Each line is rounded to cents before summing. For example, 10.004 and 5.006 add up as
    /// 10.00+5.01=15.01.
    /// </summary>
    public static decimal Total(IEnumerable<FinancialDocumentLine> lines)=>lines.Sum(x=>Math.Round((decimal)x.Iznos,2));
    public static void Validate(FinancialDocumentHeader h,IReadOnlyList<FinancialDocumentLine> lines,bool posting=false)
    {
        if(h.TypeId!=112)return;
        if(h.PartnerId<=0)throw new InvalidOperationException("Kompenzacija: odaberite komitenta.");
        if(h.Pdv||lines.Any(x=>x.Neop!=0||x.Odbit!=0))throw new InvalidOperationException("Kompenzacija ne obračunava PDV niti mijenja osnovice računa.");
        // Each amount must be finite, positive and already at two decimals. For example, 12.345
        // fails because rounding changes it.
        if(lines.Count==0||lines.Any(x=>!double.IsFinite(x.Iznos)||x.Iznos<=0||Math.Round(x.Iznos,2)!=x.Iznos||string.IsNullOrWhiteSpace(x.Opis)))throw new InvalidOperationException("Kompenzacija: svaka stavka mora imati opis računa/parova ili priloga i pozitivan iznos namirenja.");
        if(string.IsNullOrWhiteSpace(Read(h.Note,"Potraživanja"))||string.IsNullOrWhiteSpace(Read(h.Note,"Obaveze")))throw new InvalidOperationException("Navedite naše i njihove račune: broj, datum, dospijeće, otvoreni iznos i iznos namirenja, ili preciznu oznaku priložene specifikacije.");
        // A default ReferenceDate means no date was entered, so the order check is skipped.
        if(h.ReferenceDate!=default&&h.ReferenceDate.Date>h.Date.Date)throw new InvalidOperationException("Datum izjave/sporazuma ne može biti poslije datuma knjiženja.");
        if(h.Note.Length>500)throw new InvalidOperationException("Podaci i napomena kompenzacije mogu imati najviše 500 znakova; za više računa navedite oznaku priložene specifikacije.");
        // The checks below apply only when posting, so a Prijedlog passes otherwise.
        if(!posting)return;
        if(Form(h)=="Prijedlog")throw new InvalidOperationException("Prijedlog kompenzacije nije osnov za knjiženje. Odaberite izjavu ili sporazum i evidentirajte dokaz.");
        if(Read(h.Note,"Provjera")!="DA")throw new InvalidOperationException("Potvrdite provjeru uslova prebijanja i da nema zakonske zabrane obračunskog plaćanja.");
        if(string.IsNullOrWhiteSpace(Read(h.Note,"Dokaz")))throw new InvalidOperationException("Unesite broj i datum dokaza dostave izjave drugoj strani ili obostrano potpisanog sporazuma.");
    }
    /// <summary>
    /// The amount must be positive and may not exceed either open balance. For example, 100 against
    /// a receivable of 150 and a payable of 80 fails.
    /// </summary>
    public static void ValidateBalances(decimal amount,decimal receivable,decimal payable){if(amount<=0||amount>receivable||amount>payable)throw new InvalidOperationException($"Kompenzacija {amount:N2} KM prelazi otvoreni saldo iste analitike: potraživanje {receivable:N2}, obaveza {payable:N2}. Provjerite konta i šifre kupca/dobavljača; različite analitike se ne zatvaraju ovim dokumentom.");}
}
