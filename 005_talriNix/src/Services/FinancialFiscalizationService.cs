/*
 * Fiscalizes a financial document by sending its lines to the fiscal system chosen in the
 * settings: a Tring XML service, an OFS ESIR JSON API, or a TXT file for the CONFIG option.
 * FiscalizeAsync validates the document, takes the shared device gate, and marks the attempt
 * through FinancialDocumentService before dispatching by system name. It then records the returned
 * number, or a failure status, on the document. Tring and OFS call a callback just before the
 * request goes out, so a failure can be classed as uncertain (already sent) or rejected.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using talriNix.Models;
using talriNix.Shared.Fiscal;

namespace talriNix.Services;

public sealed class FinancialFiscalizationService
{
    /// <summary>
    /// One client is shared by every call, so the 25-second timeout applies to both the Tring and
    /// the OFS requests.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Used for every amount so that prices are written with a dot decimal separator, e.g. 12.50,
    /// whatever the machine culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly FinancialDocumentService _documents = new(null, null);
    /// <summary>
    /// When null, the settings are loaded fresh on each FiscalizeAsync call.
    /// </summary>
    private readonly FiscalRegistrySettings? _settings;

    /// <summary>Bez postavki čita Fiskalne postavke iz Registryja (HKCU\Software\Ixlevik\Finans\Stampa).</summary>
    public FinancialFiscalizationService(FiscalRegistrySettings? settings = null) => _settings = settings;

    /// <summary>
    /// Type 72 is both storno and advance, and 104 is neither.
    /// </summary>
    public static bool IsFiscalDocument(int typeId) => typeId is 3 or 71 or 72 or 104;
    public static bool IsStorno(int typeId) => typeId is 3 or 72;
    public static bool IsAdvance(int typeId) => typeId is 71 or 72;

    /// <summary>
    /// With updateFinancialDocument false, the document record is neither checked, marked nor
    /// updated, and the payment name comes from the caller. With it true, the stored payment is
    /// used.
    /// </summary>
    public async Task<string> FiscalizeAsync(FinancialDocumentHeader h, IReadOnlyList<FinancialDocumentLine> lines,
        string paymentName, bool updateFinancialDocument = true, bool correctionAuthorized = false)
    {
        // Runs before the device gate is taken, so a rejected correction document never waits for
        // the device.
        if (updateFinancialDocument && !correctionAuthorized) await _documents.AssertNotCorrectionDocumentAsync(h);
        // Captured before the gate and only when the document is updated. A null here later skips
        // automatic invoice delivery.
        var mailConnection = updateFinancialDocument ? InvoiceDeliveryService.CurrentConnection() : null;
        // Serializes access to the fiscal device for the whole attempt; the gate is released when
        // the method returns or throws.
        using var gate = await FiscalDeviceGate.EnterAsync();
        if (!IsFiscalDocument(h.TypeId)) throw new InvalidOperationException("Ova vrsta dokumenta nije predviđena za fiskalizaciju.");
        if (!string.IsNullOrWhiteSpace(h.FiscalNumber)) throw new InvalidOperationException("Dokument je već fiskaliziran. BF: " + h.FiscalNumber);
        // Lines with no description or an amount within 0.00001 of zero are dropped. Negative
        // amounts are kept, because Amount later uses their absolute value.
        var clean = lines.Where(x => !string.IsNullOrWhiteSpace(x.Opis) && Math.Abs(x.Iznos) > .00001).ToList();
        if (clean.Count == 0) throw new InvalidOperationException("Dokument nema stavki za fiskalizaciju.");
        if (IsStorno(h.TypeId) && string.IsNullOrWhiteSpace(h.OriginalFiscalNumber)) throw new InvalidOperationException("Za storno dokument unesite BF originalnog fiskalnog računa.");
        paymentName = updateFinancialDocument
            ? await _documents.ResolveFiscalPaymentAsync(h.PaymentId)
            : FiscalPaymentMapping.ResolveName(paymentName).ToString();
        var cfg = _settings ?? FiscalRegistrySettings.Load();
        if (cfg.System == "NEMA" || string.IsNullOrWhiteSpace(cfg.System)) throw new InvalidOperationException("Fiskalni sistem nije podešen. Otvorite Fiskalne postavke. Registry: HKCU\\Software\\Ixlevik\\Finans\\Stampa");
        // Marks the attempt before anything is sent, so a crash mid-send leaves a trace on the
        // document.
        if (updateFinancialDocument) await _documents.BeginFiscalAttemptAsync(h);
        // Set by the beforeSend callback. The CONFIG path receives no callback, so its failures
        // always count as rejected.
        var commandSent = false;
        try
        {
            string broj = cfg.System switch
            {
                "TRING" => await TringAsync(cfg, h, clean, paymentName, () => commandSent = true),
                "ESET_RS" => await OfsRsAsync(cfg, h, clean, paymentName, () => commandSent = true),
                "CONFIG" when cfg.ConfigTxtOutput => await ConfigTxtAsync(cfg, h, clean, paymentName),
                "CONFIG" => throw new NotSupportedException("CONFIG je odabran, ali TXT izlaz nije uključen u Fiskalnim postavkama."),
                "FISKALNI_PRINTER" => throw new NotSupportedException("FISKALNI_PRINTER COM transport nije aktiviran. Za fajl odaberite CONFIG + TXT izlaz."),
                "ESET_FBIH" => throw new NotSupportedException("ESET FBiH je i u dostavljenom KasaPOS kodu označen kao priprema bez tehničke specifikacije."),
                _ => throw new InvalidOperationException("Nepoznat fiskalni sistem: " + cfg.System)
            };
            if (string.IsNullOrWhiteSpace(broj)) throw new InvalidOperationException("Fiskalni uređaj nije vratio broj/oznaku zahtjeva.");
            // For TXT output the returned value is the file path, so the document gets the status
            // "TXT POSLAN" with an empty fiscal number instead of a receipt number.
            if (cfg.System == "CONFIG" && cfg.ConfigTxtOutput)
            {
                if (updateFinancialDocument)
                    await _documents.UpdateFiscalAsync(h.ObjectType, h.ObjectId, h.TypeId, h.Number, "TXT POSLAN", "", h.OriginalFiscalNumber, DateTime.Now);
                return broj;
            }
            if (updateFinancialDocument)
                await _documents.UpdateFiscalAsync(h.ObjectType, h.ObjectId, h.TypeId, h.Number, IsStorno(h.TypeId) ? "STORNO" : "FISKALIZIRAN", broj, h.OriginalFiscalNumber, DateTime.Now);
            // Automatic delivery runs only for non-storno documents and only when a connection was
            // captured before the attempt.
            if (updateFinancialDocument && !IsStorno(h.TypeId) && mailConnection is not null)
                InvoiceDeliveryService.TryAutomaticAsync(mailConnection, h.ObjectType, h.ObjectId, h.TypeId, h.Number);
            return broj;
        }
        catch (Exception ex)
        {
            // A request that was sent but failed for any reason other than an explicit Tring
            // rejection is treated as possibly fiscalized. It is recorded as "NEIZVJESTAN", and
            // the rethrown message warns against resending.
            var uncertain = commandSent && ex is not TringRejectedException;
            if (updateFinancialDocument)
                await _documents.RecordFiscalFailureAsync(h, uncertain ? "NEIZVJESTAN" : "ODBIJEN");
            if (uncertain)
                throw new InvalidOperationException("Zahtjev je poslan kasi, ali potvrda nije pouzdano sačuvana. Provjerite broj u logu kase prije ponavljanja; novo slanje je blokirano. " + ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Always non-negative, e.g. a line of -50 becomes 50.
    /// </summary>
    private static decimal Amount(FinancialDocumentLine l) => Math.Abs(Convert.ToDecimal(l.Iznos));
    /// <summary>
    /// Selects the mapping by the cash label alone: "Cash" gives the OFS mapping, and any other
    /// value gives the Tring mapping. The card and wire labels do not affect the result.
    /// </summary>
    private static string Payment(string p, string cash, string card, string wire) => cash == "Cash" ? FiscalPaymentMapping.Ofs(p) : FiscalPaymentMapping.Tring(p);
    private static async Task<string> TringAsync(FiscalRegistrySettings cfg, FinancialDocumentHeader h, List<FinancialDocumentLine> lines, string paymentName, Action beforeSend)
    {
        if (string.IsNullOrWhiteSpace(cfg.TringUrl)) throw new InvalidOperationException("TringUrl nije podešen u Registryju.");
        // Advance types are refused before login, so no request reaches Tring for them.
        if (IsAdvance(h.TypeId)) throw new NotSupportedException("Dostavljeni Tring kod nema posebnu potvrđenu komandu za avansni račun. Avans ne šaljem kao običan fiskalni račun da ne napravim pogrešan fiskalni dokument.");
        FinancialPartnerService.ValidateSelection(h);
        var buyer = await FinancialPartnerService.LoadAsync(h.PartnerType, h.PartnerId)
            ?? throw new InvalidOperationException("Odabrani kupac nije pronađen. Ponovo odaberite kupca prije fiskalizacije.");
        // The result is discarded here; TringRequest builds the buyer element again for the
        // request body.
        FinancialPartnerService.TringBuyer(buyer);
        // A blank operator number is sent as "0", as is a null password.
        var login = new XElement("Operator", new XElement("BrojOperatora", string.IsNullOrWhiteSpace(cfg.TringOperator) ? "0" : cfg.TringOperator), new XElement("Lozinka", cfg.TringPassword ?? "0"));
        // Each Tring command is preceded by a login, and CheckTring throws if the response reports
        // an error.
        CheckTring(await PostTring("inicijalizacija", login), "Prijava na Tring");
        if (IsStorno(h.TypeId))
        {
            // A storno always uses "Gotovina" and request type 2, which drops the payment block.
            // BrojRacuna carries the original fiscal number instead of the document number.
            var xml = TringRequest(cfg, h, lines, "Gotovina", 2, h.OriginalFiscalNumber, buyer); beforeSend();
            var r = await PostTring("stampatireklamiraniracun", xml); CheckTring(r, "Tring storno");
            return FiscalNumberFromTring(r);
        }
        else
        {
            var xml = TringRequest(cfg, h, lines, Payment(paymentName, "Gotovina", "Kartica", "Virman"), 0, h.Number.ToString(), buyer);
            beforeSend();
            var r = await PostTring("stampatifiskalniracun", xml); CheckTring(r, "Tring fiskalizacija");
            return FiscalNumberFromTring(r);
        }

        // Local helpers that keep the configured URL bound for both the login and the receipt
        // command.
        Task<XElement> PostTring(string command, XElement body) => TringHttp.PostAsync(cfg.TringUrl, command, body);
        static void CheckTring(XElement root, string opis) => TringHttp.EnsureOk(root, opis);
    }
    private static XElement TringRequest(FiscalRegistrySettings cfg, FinancialDocumentHeader h, List<FinancialDocumentLine> lines, string payment, int requestType, string brojRacuna, FinancialPartnerDetails? buyer = null)
    {
        // "E" only when the issuer is a VAT payer, the document has PDV, and its VAT invoice type
        // is neither "I" nor "O"; otherwise "K".
        var stopa = cfg.IsVatPayer && h.Pdv && h.VatInvoiceType is not ("I" or "O") ? "E" : "K";
        var stavke = new XElement("StavkeRacuna"); int n = 1;
        foreach (var l in lines)
        {
            // Names are cut to 28 characters.
            var naziv = l.Opis.Length <= 28 ? l.Opis : l.Opis[..28];
            // Item codes combine the type and a three-digit sequence, e.g. type 104, first line
            // gives "F104001". Each line is sent as quantity 1 at its absolute amount.
            stavke.Add(new XElement("RacunStavka", new XElement("artikal", new XElement("Sifra", $"F{h.TypeId}{n++:000}"), new XElement("Naziv", naziv),
                new XElement("JM", "KOM"), new XElement("Cijena", Amount(l).ToString("0.00", Inv)), new XElement("Stopa", stopa), new XElement("Grupa", 0), new XElement("PLU", 0)),
                new XElement("Kolicina", "1"), new XElement("Rabat", "0")));
        }
        // A null child is skipped by LINQ to XML, so a missing buyer or a type-2 request simply
        // omits that element. The note is cut to 60 characters.
        return new XElement("RacunZahtjev", new XElement("BrojZahtjeva", h.Number), new XElement("VrstaZahtjeva", requestType),
            new XElement("NoviObjekat", buyer is null ? null : FinancialPartnerService.TringBuyer(buyer), stavke, new XElement("VrstePlacanja", requestType == 2 ? null : new XElement("VrstaPlacanja", new XElement("Oznaka", payment), new XElement("Iznos", "0"))), new XElement("Napomena", h.Description.Length <= 60 ? h.Description : h.Description[..60]), new XElement("BrojRacuna", brojRacuna)));
    }
    /// <summary>
    /// Returns an empty string when the number is missing, which FiscalizeAsync then rejects as a
    /// missing fiscal number.
    /// </summary>
    private static string FiscalNumberFromTring(XElement root) => root.Element("Odgovori")?.Elements("Odgovor").FirstOrDefault(o=>o.Element("Naziv")?.Value=="BrojFiskalnogRacuna")?.Element("Vrijednost")?.Value ?? "";

    private static async Task<string> ConfigTxtAsync(FiscalRegistrySettings cfg, FinancialDocumentHeader h, List<FinancialDocumentLine> lines, string paymentName)
    {
        // Falls back to C:\temp when no folder is configured and creates the folder if needed.
        var dir = string.IsNullOrWhiteSpace(cfg.Folder) ? "C:\\temp" : cfg.Folder.Trim();
        Directory.CreateDirectory(dir);
        var prefix = IsStorno(h.TypeId) ? "refund" : "racun";
        // The timestamp to the second keeps repeated sends of the same document from overwriting
        // each other.
        var path = Path.Combine(dir, $"{prefix}_{h.Number}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        var sb = new StringBuilder();
        sb.AppendLine($"TIP={(IsStorno(h.TypeId) ? "REFUND" : "SALE")}");
        sb.AppendLine($"DOKUMENT={h.TypeId}/{h.Number}");
        if (IsStorno(h.TypeId)) sb.AppendLine($"ORIGINAL={h.OriginalFiscalNumber}");
        sb.AppendLine($"DATUM={h.Date:dd.MM.yyyy}");
        sb.AppendLine($"PLACANJE={paymentName}");
        sb.AppendLine($"PDV={(h.Pdv ? "17" : "0")}");
        sb.AppendLine($"TARIFA={(cfg.IsVatPayer && h.Pdv && h.VatInvoiceType is not ("I" or "O") ? "E" : "K")}");
        // Fields are separated by semicolons, so semicolons in descriptions become commas.
        int r=1; foreach (var l in lines) sb.AppendLine($"STAVKA{r++}={l.Opis.Replace(";",",")};1;{Amount(l).ToString("0.00", Inv)}");
        // The total sums absolute amounts, e.g. lines of 10 and -5 give 15.00.
        sb.AppendLine($"UKUPNO={lines.Sum(Amount).ToString("0.00", Inv)}");
        await System.IO.File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
        return path;
    }
    private static async Task<string> OfsRsAsync(FiscalRegistrySettings cfg, FinancialDocumentHeader h, List<FinancialDocumentLine> lines, string paymentName, Action beforeSend)
    {
        if (string.IsNullOrWhiteSpace(cfg.OfsApiKey)) throw new InvalidOperationException("OFS API ključ nije podešen u Registryju.");
        // VAT payers get the full label only with a positive default rate, PDV on, and a VAT type
        // other than "I" or "O"; otherwise the exempt label. Non-payers use the non-VAT label and
        // fall back to the exempt label when it is blank.
        var label = cfg.IsVatPayer ? (cfg.DefaultVatRate > 0 && h.Pdv && h.VatInvoiceType is not ("I" or "O") ? cfg.OfsFullLabel : cfg.OfsExemptLabel) : (string.IsNullOrWhiteSpace(cfg.OfsNonVatLabel) ? cfg.OfsExemptLabel : cfg.OfsNonVatLabel);
        if (string.IsNullOrWhiteSpace(label)) throw new InvalidOperationException("OFS poreska labela nije podešena u Fiskalnim postavkama.");
        var baseUrl = "http://" + (string.IsNullOrWhiteSpace(cfg.OfsHost) ? "127.0.0.1" : cfg.OfsHost) + ":" + (string.IsNullOrWhiteSpace(cfg.OfsPort) ? "4566" : cfg.OfsPort);
        string? originalDateTime = null;
        // A refund must reference the original receipt's date and time, so the original is fetched
        // first. A failure here happens before beforeSend and therefore counts as rejected.
        if (IsStorno(h.TypeId))
        {
            using var get = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/invoices/" + Uri.EscapeDataString(h.OriginalFiscalNumber));
            get.Headers.Add("Authorization", "Bearer " + cfg.OfsApiKey);
            using var gr = await Http.SendAsync(get); var gs = await gr.Content.ReadAsStringAsync();
            if (!gr.IsSuccessStatusCode) throw new InvalidOperationException($"Nije moguće pročitati originalni BF {h.OriginalFiscalNumber}: {(int)gr.StatusCode} {gs}");
            using var doc = JsonDocument.Parse(gs);
            if (!doc.RootElement.TryGetProperty("sdcDateTime", out var dt)) throw new InvalidOperationException("Originalni račun nema sdcDateTime.");
            originalDateTime = dt.GetString();
        }
        // The GTIN is padded to at least eight digits, e.g. type 3, first line gives "0000301",
        // padded to "00000301". Type 104 gives nine digits, left as is. Every line carries the
        // same tax label.
        var items=lines.Select((l,i)=>new{label=l.Opis,gtin=$"0000{h.TypeId}{i+1:00}".PadLeft(8,'0'),labels=new[]{label},totalAmount=Amount(l),quantity=1m,unitPrice=Amount(l)}).ToArray();
        var payload=new Dictionary<string,object?>
        {
            ["invoiceType"]=IsAdvance(h.TypeId)?"Advance":"Normal",
            ["transactionType"]=IsStorno(h.TypeId)?"Refund":"Sale",
            ["payment"]=new[]{new{amount=lines.Sum(Amount),paymentType=Payment(paymentName,"Cash","Card","WireTransfer")}},
            ["items"]=items,["cashier"]=AppSession.User.UserName
        };
        if (IsStorno(h.TypeId)) { payload["referentDocumentNumber"]=h.OriginalFiscalNumber; payload["referentDocumentDT"]=originalDateTime; }
        var request=new{invoiceRequest=payload};

        using var post=new HttpRequestMessage(HttpMethod.Post,baseUrl+"/api/invoices");
        post.Headers.Add("Authorization","Bearer "+cfg.OfsApiKey);
        post.Content=new StringContent(JsonSerializer.Serialize(request),Encoding.UTF8,"application/json");
        // Called only after the request is fully built, so serialization errors are still treated
        // as rejections.
        beforeSend();
        using var resp=await Http.SendAsync(post); var body=await resp.Content.ReadAsStringAsync();
        if(!resp.IsSuccessStatusCode) throw new InvalidOperationException($"OFS ESIR odgovorio {(int)resp.StatusCode}: {body}");
        using var result=JsonDocument.Parse(body);
        // A present but null invoiceNumber yields an empty string, which FiscalizeAsync rejects.
        if(result.RootElement.TryGetProperty("invoiceNumber",out var inv)) return inv.GetString()??"";
        throw new InvalidOperationException("OFS odgovor ne sadrži invoiceNumber. "+body);
    }
}
