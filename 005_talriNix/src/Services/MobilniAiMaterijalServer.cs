/*
 * Runs a small HTTP endpoint on the local network that accepts supplier invoice pages from a
 * phone, has AiClient.ProcitajFakturu read them, and leaves a successful result in
 * MobilniAiMaterijalInbox for the desktop to collect. Every start draws a new random key, and a
 * request only matches a route when its path begins with that key, so the phone has to use the
 * address from DajAdresuZaTelefon. Each accepted request runs on its own task. Page data is
 * written to temporary files only for the AI call and is deleted afterwards. The inbox holds one
 * result at a time behind a lock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using talriNix.Shared.AI;

namespace talriNix.Services;

/// <summary>Rezultat AI čitanja fakture materijala poslane s mobilnog uređaja, na čekanju za AiMaterialWindow.</summary>
public static class MobilniAiMaterijalInbox
{
    /// <summary>
    /// Guards _zadnji, because Postavi runs on request-handling tasks while ImaNaCekanju and
    /// Preuzmi may be called from any thread.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Keeps only the latest result: a second Postavi before Preuzmi replaces the first one, which
    /// is then gone.
    /// </summary>
    private static AiRezultat? _zadnji;
    public static event EventHandler? Primljeno;
    public static bool ImaNaCekanju { get { lock (Sync) return _zadnji != null; } }
    /// <summary>
    /// Primljeno is raised after the lock is released, with a null sender, on the thread of the
    /// request task that called Postavi, not on a UI thread.
    /// </summary>
    public static void Postavi(AiRezultat ai) { lock (Sync) _zadnji = ai; Primljeno?.Invoke(null, EventArgs.Empty); }
    /// <summary>Uzima (i briše) rezultat sa čekanja — nikada dvaput isti.</summary>
    public static AiRezultat? Preuzmi() { lock (Sync) { var r = _zadnji; _zadnji = null; return r; } }
}

/// <summary>Lokalni HTTP API za telefon (GET /{ključ}/api/status, POST /{ključ}/api/dokument sa stranama fakture u base64): AI čita fakturu dobavljača materijala i rezultat ide u MobilniAiMaterijalInbox (obrazac mobilnog GK izvoda). Ključ je slučajan za svako pokretanje i dio je adrese koju DajAdresuZaTelefon daje telefonu.</summary>
public sealed class MobilniAiMaterijalServer : IDisposable
{
    private HttpListener? _listener;
    private string _kljuc = "";
    public int Port { get; private set; } = 8080;
    public bool Pokrenut => _listener is { IsListening: true };
    public string ZadnjaGreska { get; private set; } = "";

    /// <summary>Pokreće server; kad Windows odbije port bez URL ACL/firewall pravila, podesi ih uz UAC potvrdu i pokuša ponovo.</summary>
    public bool PokreniSaAutomatskimPodesavanjem(int port = 8080)
    {
        Port = port; ZadnjaGreska = "";
        // The netsh fallback below runs only when the first start fails on Windows; on any other
        // OS, or on success, the result of that first attempt is returned.
        if (Pokreni() || !OperatingSystem.IsWindows()) return Pokrenut;
        var prefix = $"http://+:{port}/"; var rule = "talriNix Mobile AI materijal " + port;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("cmd.exe", $"/c netsh http add urlacl url={prefix} user=\"{Environment.UserDomainName}\\{Environment.UserName}\" & netsh advfirewall firewall add rule name=\"{rule}\" dir=in action=allow protocol=TCP localport={port} profile=private,domain") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            // Waits for the elevated process so the retry sees the new reservation; its exit code
            // is ignored and the retry alone decides success.
            p?.WaitForExit();
        }
        catch (Exception ex) { ZadnjaGreska = "Mobilni API nema potrebna Windows prava: " + ex.Message; return false; }
        // Retries only once; if this attempt also fails, Pokreni leaves its exception message in
        // ZadnjaGreska. A declined UAC prompt shows up as the exception caught above.
        return Pokreni();
    }

    private bool Pokreni()
    {
        try
        {
            // 16 random bytes give a 32-character lowercase hex key, new on every start, so an
            // address handed out in an earlier run stops matching.
            _kljuc = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            _listener = new HttpListener();
            // The + wildcard listens on every host name for the port, which is why Windows needs
            // the URL reservation made above.
            _listener.Prefixes.Add($"http://+:{Port}/");
            _listener.Start();
            // The accept loop runs in the background, and Pokreni returns as soon as the listener
            // has started.
            _ = Task.Run(SlusajAsync);
            return true;
        }
        catch (Exception ex) { ZadnjaGreska = ex.Message; try { _listener?.Close(); } catch { } _listener = null; return false; }
    }

    private async Task SlusajAsync()
    {
        // GetContextAsync throws once the listener stops. The catch leaves the loop only when the
        // server is no longer running, and otherwise keeps accepting.
        while (_listener is { IsListening: true } l)
        {
            // Each request gets its own task, so a slow AI read does not hold up the next request.
            try { var ctx = await l.GetContextAsync(); _ = Task.Run(() => ObradiAsync(ctx)); }
            catch { if (!Pokrenut) break; }
        }
    }

    /// <summary>
    /// Any exception becomes a 500 whose body carries the exception message, including bad JSON or
    /// base64 from DokumentAsync. If even that reply fails, the error is swallowed.
    /// </summary>
    private async Task ObradiAsync(HttpListenerContext ctx)
    {
        try
        {
            var put = (ctx.Request.Url?.AbsolutePath ?? "").TrimEnd('/').ToLowerInvariant();
            // The path is lowercased and loses its trailing slash before the key is stripped;
            // since the key is lowercase hex, it still matches. For "/" + key + "/API/Status/",
            // put becomes "/api/status". A path without the key becomes "" and reaches the
            // not-found branch.
            put = put.StartsWith("/" + _kljuc, StringComparison.Ordinal) ? put[(_kljuc.Length + 1)..] : "";
            if (ctx.Request.HttpMethod == "GET" && put == "/api/status")
                await JsonAsync(ctx, 200, new { ok = true, poruka = "talriNix mobilni AI ulaz materijala aktivan", aplikacija = "talriNix", funkcija = "MATERIJAL", port = Port });
            else if (ctx.Request.HttpMethod == "POST" && put is "/api/dokument" or "/api/materijal")
                await DokumentAsync(ctx);
            else
                await JsonAsync(ctx, ctx.Request.HttpMethod == "OPTIONS" ? 200 : 404, new { ok = false, poruka = "Endpoint nije pronađen." });
        }
        catch (Exception ex) { try { await JsonAsync(ctx, 500, new { ok = false, poruka = ex.Message }); } catch { } }
    }

    private static async Task DokumentAsync(HttpListenerContext ctx)
    {
        // The body is parsed straight from the request stream. A "fajlovi" array gives one element
        // per page; otherwise the root object itself is taken as the single page.
        using var doc = await JsonDocument.ParseAsync(ctx.Request.InputStream);
        var root = doc.RootElement;
        var strane = root.TryGetProperty("fajlovi", out var niz) && niz.ValueKind == JsonValueKind.Array ? niz.EnumerateArray().ToList() : [root];
        var staze = new List<string>();
        try
        {
            foreach (var s in strane)
            {
                // Pages with neither fajlBase64 nor base64 are skipped without an error and do not
                // count toward the page limit.
                if (!s.TryGetProperty("fajlBase64", out var b64) && !s.TryGetProperty("base64", out b64)) continue;
                var mime = s.TryGetProperty("fajlMimeType", out var m) || s.TryGetProperty("mime", out m) ? m.GetString() ?? "" : "";
                // The extension follows the declared MIME type, compared exactly as sent; any
                // other or missing type becomes .jpg. The GUID in the name keeps concurrent
                // requests apart in the temp folder.
                var p = Path.Combine(Path.GetTempPath(), "talrinix_materijal_" + Guid.NewGuid().ToString("N") + (mime switch { "application/pdf" => ".pdf", "image/png" => ".png", "image/webp" => ".webp", _ => ".jpg" }));
                await File.WriteAllBytesAsync(p, Convert.FromBase64String(b64.GetString() ?? ""));
                staze.Add(p);
            }
            // The 1–5 page rule is checked after the pages have been written; the finally block
            // deletes them whatever the outcome.
            if (staze.Count is 0 or > 5) { await JsonAsync(ctx, 400, new { ok = false, poruka = "Pošaljite od 1 do 5 strana fakture (fajlBase64)." }); return; }
            var r = await AiClient.ProcitajFakturu(staze);
            // A failed AI read answers 502 and leaves the inbox unchanged.
            if (!r.Uspjeh) { await JsonAsync(ctx, 502, new { ok = false, poruka = "AI greška: " + r.Poruka }); return; }
            MobilniAiMaterijalInbox.Postavi(r);
            await JsonAsync(ctx, 200, new { ok = true, poruka = "Faktura materijala primljena i poslana u talriNix na pregled.", brojStavki = r.Stavke.Count, dobavljac = r.Dobavljac?.Naziv ?? "" });
        }
        finally { foreach (var p in staze) try { File.Delete(p); } catch { } }
    }

    private static async Task JsonAsync(HttpListenerContext ctx, int status, object obj)
    {
        var buf = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj));
        // Allows any origin, so a page loaded on the phone from elsewhere can call this API.
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        ctx.Response.StatusCode = status; ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(buf);
        // Closing the response here means each request can be answered through JsonAsync only
        // once.
        ctx.Response.Close();
    }

    /// <summary>Adresa za telefon: privatna IPv4 adresa aktivnog LAN/Wi-Fi interfejsa sa gatewayom i ključ ovog pokretanja.</summary>
    public string DajAdresuZaTelefon()
    {
        // Takes the first IPv4, non-loopback unicast address of any up interface that is not
        // loopback or tunnel and has an IPv4 gateway. Interfaces are tried in the order the OS
        // reports them, and the address is not filtered by private range.
        var ip = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                        && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();
        // With no such address, the text PC-IP goes where the host belongs.
        return $"http://{ip ?? "PC-IP"}:{Port}/{_kljuc}";
    }

    /// <summary>
    /// Stopping the listener also ends SlusajAsync's loop; errors during shutdown are ignored.
    /// </summary>
    public void Dispose() { try { _listener?.Stop(); _listener?.Close(); } catch { } _listener = null; }
}
