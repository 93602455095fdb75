/*
 * Serializes access to the fiscal device, stores fiscal settings under the current user's registry
 * key, enforces per-site stock shortage rules inside SQL transactions, and sends cash-register
 * commands to a TRING server (XML over HTTP) or to OFS (REST). ExecuteAsync first checks that the
 * configured system supports the operation and that the inputs are valid. It then takes the single
 * FiscalDeviceGate lease before any network call, so only one command at a time is in flight
 * across the process. For TRING it logs in through inicijalizacija and then posts the request
 * built by BuildTringRequest. A failure after the real command is wrapped so that it is never
 * resent automatically.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using talriNix.Shared.Inventory;

namespace talriNix.Services;

/// <summary>Serializes every hardware command; a fiscal printer must not receive overlapping jobs.</summary>
public static class FiscalDeviceGate
{
    /// <summary>
    /// One permit with a maximum of one, so a second Release for the same lease would throw; Lease
    /// guards against that.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private sealed class Lease : IDisposable
    {
        private int _released;
        /// <summary>
        /// Exchange returns the previous flag, so only the first Dispose releases the gate and any
        /// repeated Dispose does nothing.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _released, 1) == 0) Gate.Release(); }
    }

    /// <summary>Does not wait: fails at once when the fiscal device is already busy, so the caller can ask the user to retry.</summary>
    public static async Task<IDisposable> EnterAsync()
    {
        // A zero timeout returns false at once when the permit is taken, instead of queueing the
        // caller.
        if (!await Gate.WaitAsync(0))
            throw new InvalidOperationException("Fiskalna kasa trenutno obrađuje drugi zahtjev. Sačekajte završetak te operacije.");
        // The caller owns the lease and must dispose it to free the device; ExecuteAsync does this
        // with a using declaration.
        return new Lease();
    }
}
public sealed class FiscalRegistrySettings
{
    public const string RegistryPath = @"Software\Ixlevik\Finans\Stampa";

    /// <summary>
    /// "NEMA" matches no supported system, so UnsupportedReason returns the "choose a system"
    /// message for it.
    /// </summary>
    public string System { get; set; } = "NEMA";
    public string TringUrl { get; set; } = "http://localhost:8085";
    public string TringOperator { get; set; } = "0";
    public string TringPassword { get; set; } = "0";
    public string ComPort { get; set; } = "";
    public string Folder { get; set; } = @"C:\temp";
    public bool ConfigTxtOutput { get; set; }
    public string ApiUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string Mark { get; set; } = "";
    public string OfsHost { get; set; } = "127.0.0.1";
    public string OfsPort { get; set; } = "4566";
    public string OfsApiKey { get; set; } = "";
    public string OfsFullLabel { get; set; } = "";
    public string OfsExemptLabel { get; set; } = "";
    public string OfsNonVatLabel { get; set; } = "";
    public bool IsVatPayer { get; set; } = true;
    public decimal DefaultVatRate { get; set; } = 17m;

    public static FiscalRegistrySettings Load()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        var s = new FiscalRegistrySettings();
        if (key == null) return s;
        // GetValue returns null for an absent value, so a missing entry falls back to def.
        string V(string name, string def = "") => key.GetValue(name)?.ToString() ?? def;
        // Trimmed and upper-cased so the exact comparisons with "TRING" and "ESET_RS" in
        // ExecuteAsync match.
        s.System = V("FiskalniSistem", "NEMA").Trim().ToUpperInvariant();
        s.TringUrl = V("TringUrl", s.TringUrl); s.TringOperator = V("TringOperator", "0");
        s.TringPassword = V("TringLozinka", "0"); s.ComPort = V("ComPort");
        // An absent DWORD counts as 0, so text output stays off unless it was set.
        s.Folder = V("FiskalniFolder", @"C:\temp"); s.ConfigTxtOutput = Convert.ToInt32(key.GetValue("ConfigTxtIzlaz") ?? 0) != 0;
        s.ApiUrl = V("ApiUrl"); s.ApiKey = V("ApiKljuc"); s.Mark = V("Oznaka");
        s.OfsHost = V("OfsHost", s.OfsHost); s.OfsPort = V("OfsPort", s.OfsPort); s.OfsApiKey = V("OfsApiKljuc");
        s.OfsFullLabel = V("OfsLabelaPuna"); s.OfsExemptLabel = V("OfsLabelaOslobodjeno"); s.OfsNonVatLabel = V("OfsLabelaNijeObveznik");
        // An absent value counts as 1, so a company is treated as a VAT payer by default.
        s.IsVatPayer = Convert.ToInt32(key.GetValue("JePdvObveznik") ?? 1) != 0;
        // Parsed with the invariant culture, so "8.5" gives 8.5; if parsing fails, the rate stays
        // at 17.
        if (decimal.TryParse(V("PdvStopa", "17"), NumberStyles.Any, CultureInfo.InvariantCulture, out var vat)) s.DefaultVatRate = vat;
        return s;
    }

    public void Save()
    {
        // CreateSubKey opens the key or creates it, so Save also works on a first run.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        key.SetValue("FiskalniSistem", System ?? "NEMA");
        key.SetValue("TringUrl", TringUrl ?? ""); key.SetValue("TringOperator", TringOperator ?? "0");
        key.SetValue("TringLozinka", TringPassword ?? "0"); key.SetValue("ComPort", ComPort ?? "");
        // A blank folder is stored as C:\temp, the same default that Load uses.
        key.SetValue("FiskalniFolder", string.IsNullOrWhiteSpace(Folder) ? @"C:\temp" : Folder);
        key.SetValue("ConfigTxtIzlaz", ConfigTxtOutput ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("ApiUrl", ApiUrl ?? ""); key.SetValue("ApiKljuc", ApiKey ?? ""); key.SetValue("Oznaka", Mark ?? "");
        key.SetValue("OfsHost", OfsHost ?? ""); key.SetValue("OfsPort", OfsPort ?? ""); key.SetValue("OfsApiKljuc", OfsApiKey ?? "");
        key.SetValue("OfsLabelaPuna", OfsFullLabel ?? ""); key.SetValue("OfsLabelaOslobodjeno", OfsExemptLabel ?? ""); key.SetValue("OfsLabelaNijeObveznik", OfsNonVatLabel ?? ""); key.SetValue("JePdvObveznik", IsVatPayer ? 1 : 0, RegistryValueKind.DWord);
        // "0.##" writes 17 as "17" and 8.5 as "8.5", which Load reads back with the invariant
        // culture; digits past two decimals are rounded off.
        key.SetValue("PdvStopa", DefaultVatRate.ToString("0.##", CultureInfo.InvariantCulture));
    }
}

/// <summary>Per-company organizational stock control. None=old behaviour; WarnAndApprove asks once per source; Block refuses negatives.</summary>
public sealed class InventoryIssuePolicy(Func<string, bool>? confirm = null)
{
    /// <summary>
    /// Holds "tip/site" keys the user already approved, for the lifetime of this instance only.
    /// </summary>
    private readonly HashSet<string> _approved = [];

    /// <summary>
    /// Mode 0 allows negatives silently, 2 always refuses, 1 asks through confirm; any other value
    /// is rejected. A null confirm in mode 1 counts as a refusal.
    /// </summary>
    public static void Validate(int mode, string shortage, Func<string, bool>? confirm)
    {
        if (mode == 0) return;
        if (mode == 2) throw new InvalidOperationException(shortage + "\nZa izvorno skladište je uključena zabrana minusa.");
        if (mode != 1) throw new InvalidOperationException("Nepoznata postavka kontrole zaliha.");
        if (confirm == null || !confirm(shortage + "\n\nDozvoliti izdavanje u minus za ovaj dokument i izvorno skladište?"))
            throw new InvalidOperationException("Izdavanje u minus nije potvrđeno. Dokument nije knjižen.");
    }

    public async Task CheckAsync(SqlConnection cn, SqlTransaction tx, string tip, int site, string item, decimal stock, decimal qty)
    {
        // A shortfall of up to 0.0001 is tolerated: stock 5 and quantity 5.00005 leave -0.00005,
        // so no check runs. The stock mode is read only when there is a real shortage.
        if (stock - qty >= -0.0001m) return;
        var mode = await CompanyInventorySettings.ReadStockModeAsync(cn, tx, tip, site);
        var key = tip + "/" + site;
        // The callback skips the prompt for an already approved key. Otherwise it records the key
        // only after a yes, and HashSet.Add returns true for a new key, so the whole expression is
        // true. In mode 2 the callback is never invoked.
        Validate(mode, $"Nedovoljna zaliha u {key}: {item}. Stanje {stock:N3}, izlaz {qty:N3}.",
            message => _approved.Contains(key) || ((confirm?.Invoke(message) ?? false) && _approved.Add(key)));
    }

    /// <summary>
    /// Makes sure a zero-quantity stock row exists for the source site before stock is issued from
    /// it. UPDLOCK with HOLDLOCK keeps the checked range locked until the caller's transaction
    /// ends, so two transactions cannot both insert the row. A positive nc sets the price;
    /// otherwise the catalog price is used. If the item is missing from the catalog table, the
    /// SELECT yields no row and nothing is inserted.
    /// </summary>
    public static async Task EnsureSourceAsync(SqlConnection cn, SqlTransaction tx, bool material, string tip, int site, int item, decimal nc, string materialType = "M")
    {
        var sql = material ? @"
IF NOT EXISTS(SELECT 1 FROM dbo.MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@t AND MAGID=@s AND TIPMAT=@mt AND MATID=@r)
INSERT dbo.MaterijalKolicina(TIPMAG,MAGID,TIPMAT,MATID,KOLICINA,CIJENA)
SELECT @t,@s,@mt,@r,0,CASE WHEN @nc>0 THEN @nc ELSE ISNULL(CIJENA,0) END FROM dbo.Materijal WHERE TIP=@mt AND SIFRA=@r;"
 : @"
IF NOT EXISTS(SELECT 1 FROM dbo.RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r)
INSERT dbo.RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,NC,FC,CIJENA)
SELECT @t,@s,@r,0,CASE WHEN @nc>0 THEN @nc ELSE ISNULL(NC,0) END,CASE WHEN @nc>0 THEN @nc ELSE ISNULL(NC,0) END,0 FROM dbo.Robe WHERE SIFROB=@r;";
        // Runs on the caller's connection and transaction, so the insert commits or rolls back
        // with the document.
        await using var c = new SqlCommand(sql, cn, tx);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@s", site); c.Parameters.AddWithValue("@r", item);
        // @mt is bound in both branches even though only the material SQL refers to it.
        c.Parameters.AddWithValue("@nc", nc); c.Parameters.AddWithValue("@mt", materialType); await c.ExecuteNonQueryAsync();
    }
}

/// <summary>Direct communication with fiscal devices: TRING XML protocol and OFS REST (ESET RS).</summary>
public sealed class FiscalCashService
{
    /// <summary>
    /// A separate type lets PostTringAsync rethrow device rejections unchanged instead of rewording
    /// them as an unconfirmed execution.
    /// </summary>
    private sealed class FiscalCommandRejectedException : InvalidOperationException
    {
        public FiscalCommandRejectedException(string message) : base(message) { }
    }
    /// <summary>
    /// Shared by every instance created without an HttpClient; each request times out after 30
    /// seconds.
    /// </summary>
    private static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly HttpClient _http;

    public FiscalCashService(HttpClient? http = null) => _http = http ?? DefaultHttp;

    /// <summary>
    /// A null result means the operation is supported: TRING accepts every operation, while ESET_RS
    /// accepts only Test and Duplicate. Any other value gets a user-facing reason.
    /// </summary>
    public static string? UnsupportedReason(string system, FiscalCashOperation operation)
    {
        system = system.Trim().ToUpperInvariant();
        if (system is "TRING") return null;
        if (system == "ESET_RS") return operation is FiscalCashOperation.Test or FiscalCashOperation.Duplicate ? null
            : "OFS: izvještaji, ulaz/izlaz novca i zatvaranje smjene rade se u OFS aplikaciji, u odjeljku Izvještaji. Dostavljeni API nema komande za ove radnje.";
        if (system == "CONFIG") return "CONFIG/FPrint: za povezivanje su potrebne postavke drajvera i format odgovora za konkretni model kase. Izvještaje i depozit do tada pokrenite u FPrint aplikaciji.";
        if (system == "ESET_FBIH") return "Ovaj ESET FBiH servis još nije povezan. Potrebna je dokumentacija vašeg fiskalnog servisa.";
        return "Odaberite podržan fiskalni sistem u Fiskalnim postavkama.";
    }

    public async Task<string> ExecuteAsync(FiscalRegistrySettings settings, FiscalCashOperation operation,
        DateTime? from = null, DateTime? to = null, decimal amount = 0, string fiscalNumber = "")
    {
        var reason = UnsupportedReason(settings.System, operation);
        if (reason != null) throw new NotSupportedException(reason);
        // From and To on the same day are accepted; only the date parts are compared.
        if (operation == FiscalCashOperation.PeriodicReport && (!from.HasValue || !to.HasValue || to.Value.Date < from.Value.Date))
            throw new ArgumentException("Odaberite ispravan period: datum Do ne može biti prije datuma Od.");
        // 10.50 passes, while 10.005 fails because rounding to two places changes it.
        if (operation is FiscalCashOperation.Deposit or FiscalCashOperation.Withdrawal &&
            (amount <= 0 || decimal.Round(amount, 2) != amount))
            throw new ArgumentException("Unesite pozitivan iznos sa najviše dvije decimale.");
        if (operation == FiscalCashOperation.Duplicate && string.IsNullOrWhiteSpace(fiscalNumber))
            throw new ArgumentException("Unesite broj fiskalnog računa.");
        // NumberStyles.None accepts digits only, so a sign, spaces or separators fail the parse.
        if (settings.System == "TRING" && operation == FiscalCashOperation.Duplicate &&
            (!int.TryParse(fiscalNumber, NumberStyles.None, Inv, out var tringReceiptNumber) || tringReceiptNumber <= 0))
            throw new ArgumentException("TRING broj fiskalnog računa mora biti pozitivan cijeli broj.");

        // The lease is held until the method returns, covering both the login and the command. A
        // busy device makes EnterAsync throw at once.
        using var _ = await FiscalDeviceGate.EnterAsync();
        if (settings.System == "ESET_RS") return await OfsAsync(settings, operation, fiscalNumber.Trim());
        // The TRING URL is checked only after the gate is taken and only on this path; OFS
        // validates its own address.
        var url = ValidateUrl(settings.TringUrl);
        if (operation == FiscalCashOperation.Test)
        {
            // The health test only calls /test; /inicijalizacija is sent only before real commands.
            using var healthResponse = await _http.GetAsync(url + "/test");
            healthResponse.EnsureSuccessStatusCode();
            var health = await healthResponse.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(health)) throw new InvalidOperationException("TRING /test je vratio prazan odgovor.");
            // The test body is cut to at most 1200 characters for the message.
            return "TRING server je dostupan. Odgovor testa: " + health[..Math.Min(health.Length, 1200)];
        }
        var login = new XElement("Operator", new XElement("BrojOperatora", settings.TringOperator), new XElement("Lozinka", settings.TringPassword));
        // mayHaveExecuted is false here, so a login failure keeps its original exception, since no
        // cash operation has run yet.
        await PostTringAsync(url, "inicijalizacija", login, false);
        var (command, request) = BuildTringRequest(operation, from, to, amount, fiscalNumber.Trim());
        // Cash movements and receipts may physically execute even when print confirmation
        // becomes unavailable. Never silently resend or blindly translate an ambiguous failure.
        await PostTringAsync(url, command, request, true);
        return "TRING je potvrdio izvršenje operacije (OK).";
    }

    public static (string Command, XElement Request) BuildTringRequest(FiscalCashOperation operation,
        DateTime? from = null, DateTime? to = null, decimal amount = 0, string fiscalNumber = "")
    {
        // Pairs each operation with its TRING endpoint and the code sent as VrstaZahtjeva. Test
        // has no entry because ExecuteAsync handles it before this call.
        var (command, code) = operation switch
        {
            FiscalCashOperation.XReport => ("stampatipresjekstanja", 3),
            FiscalCashOperation.ZReport => ("stampatidnevniizvjestaj", 4),
            FiscalCashOperation.PeriodicReport => ("stampatiperiodicniizvjestaj", 5),
            FiscalCashOperation.Deposit => ("unosnovca", 7),
            FiscalCashOperation.Withdrawal => ("povratnovca", 7),
            FiscalCashOperation.Duplicate => ("stampatiduplikatfiskalnogracuna", 3),
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };
        var cashMovement = operation is FiscalCashOperation.Deposit or FiscalCashOperation.Withdrawal;
        // Cash movements use a NoviObjekat body inside RacunZahtjev; every other operation uses
        // Parametri inside Zahtjev.
        var parameters = new XElement(cashMovement ? "NoviObjekat" : "Parametri");
        if (cashMovement)
            parameters.Add(new XElement("Oznaka", "Gotovina"), new XElement("Iznos", amount.ToString("0.00", Inv)));
        if (operation == FiscalCashOperation.PeriodicReport)
            parameters.Add(Parameter("odDatuma", from!.Value.Date.ToString("d.M.yyyy HH:mm:ss", Inv)),
                Parameter("doDatuma", to!.Value.Date.AddDays(1).AddSeconds(-1).ToString("d.M.yyyy HH:mm:ss", Inv)));
        if (operation == FiscalCashOperation.Duplicate) parameters.Add(Parameter("BrojRacuna", fiscalNumber));
        return (command, new XElement(cashMovement ? "RacunZahtjev" : "Zahtjev",
            new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
            new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
            new XElement("BrojZahtjeva", Random.Shared.Next(1, int.MaxValue)), new XElement("VrstaZahtjeva", code), parameters));
    }
    private static XElement Parameter(string name, string value) => new("Parametar", new XElement("Naziv", name), new XElement("Vrijednost", value));

    public static void CheckTringResponse(string text)
    {
        // Text that is not XML makes Parse throw; inside PostTringAsync this falls into the
        // general catch.
        var root = XDocument.Parse(text).Root;
        if (root?.Name.LocalName != "KasaOdgovor") throw new InvalidOperationException("TRING je vratio neprepoznatljiv odgovor.");
        // Success needs a direct VrstaOdgovora child whose trimmed text is exactly "OK".
        if (root.Elements().FirstOrDefault(e => e.Name.LocalName == "VrstaOdgovora")?.Value.Trim() == "OK") return;
        // For each Odgovor element, its non-blank child values are joined with ": ", and the
        // results are joined with "; " to form the error detail.
        var messages = root.Descendants().Where(e => e.Name.LocalName == "Odgovor")
            .Select(e => string.Join(": ", e.Elements().Select(x => x.Value).Where(x => !string.IsNullOrWhiteSpace(x))));
        var detail = string.Join("; ", messages);
        throw new FiscalCommandRejectedException("TRING nije potvrdio izvršenje. " + (detail.Length == 0 ? "Odgovor nema status OK." : detail));
    }

    private async Task PostTringAsync(string url, string command, XElement request, bool mayHaveExecuted)
    {
        try
        {
            // XElement.ToString leaves out the XML declaration, so it is added here in front of
            // the unformatted body.
            using var content = new StringContent("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + request.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
            using var response = await _http.PostAsync(url + "/" + command, content);
            response.EnsureSuccessStatusCode();
            CheckTringResponse(await response.Content.ReadAsStringAsync());
        }
        catch (FiscalCommandRejectedException)
        {
            throw;
        }
        catch (Exception ex) when (mayHaveExecuted)
        {
            throw new InvalidOperationException("Nema pouzdane potvrde izvršenja. Komanda se NE ponavlja automatski. Prije ponovnog slanja provjerite ispis/stanje kase. " + ex.Message, ex);
        }
    }

    private async Task<string> OfsAsync(FiscalRegistrySettings settings, FiscalCashOperation operation, string number)
    {
        // Host and port are combined into a plain http address and then checked like the TRING
        // URL.
        var url = ValidateUrl($"http://{settings.OfsHost}:{settings.OfsPort}");
        if (string.IsNullOrWhiteSpace(settings.OfsApiKey)) throw new InvalidOperationException("Unesite OFS API ključ u Fiskalnim postavkama.");
        // Test calls /api/attention. Duplicate fetches the stored receipt by its escaped number as
        // a PNG slip with header and footer.
        using var get = new HttpRequestMessage(HttpMethod.Get, url + (operation == FiscalCashOperation.Test ? "/api/attention" : "/api/invoices/" + Uri.EscapeDataString(number) + "?receiptLayout=Slip&imageFormat=Png&includeHeaderAndFooter=true"));
        get.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.OfsApiKey.Trim());
        using var response = await _http.SendAsync(get);
        response.EnsureSuccessStatusCode();
        // For Test, a success status alone shows that the service is reachable and the bearer key
        // was accepted.
        if (operation == FiscalCashOperation.Test) return "OFS je dostupan i API ključ je prihvaćen.";
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = json.RootElement;
        // If the image is missing or blank, nothing is sent to the printer.
        if (!root.TryGetProperty("invoiceImagePngBase64", out var imageText) || string.IsNullOrWhiteSpace(imageText.GetString()))
            throw new InvalidOperationException("OFS nije vratio PNG izgled postojećeg računa. Ponovni ispis nije poslan.");
        using var print = new HttpRequestMessage(HttpMethod.Post, url + "/api/device/print");
        print.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.OfsApiKey.Trim());
        // The base64 PNG from the invoice response is forwarded as is in the print request body.
        print.Content = new StringContent(JsonSerializer.Serialize(new { imageDataBase64 = imageText.GetString() }), Encoding.UTF8, "application/json");
        using var sent = await _http.SendAsync(print);
        sent.EnsureSuccessStatusCode();
        return "OFS je prihvatio ponovni ispis postojećeg računa.";
    }

    private static string ValidateUrl(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("Unesite ispravnu HTTP/HTTPS adresu fiskalnog servera.");
        // AbsoluteUri adds a trailing slash to a bare host, so it is trimmed to avoid "//" when
        // paths such as "/test" are appended.
        return uri.AbsoluteUri.TrimEnd('/');
    }
}
