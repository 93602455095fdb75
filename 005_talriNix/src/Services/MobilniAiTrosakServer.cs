/*
 * Hosts a key-protected HTTP endpoint on the LAN to which a phone posts photos or PDFs of expense
 * receipts; AiClient.ProcitajTrosak reads them, and a successful result goes to
 * MobilniAiTrosakInbox. Before starting, netsh checks whether the URL reservation and the inbound
 * firewall rule for the port exist, and UAC elevation to recreate both is requested only if one is
 * missing. Requests are accepted in a background loop and each is handled on its own task. Each
 * one is routed by the path after the per-run key and answered with JSON and CORS headers. Pages
 * are decoded and size-checked in memory, then written to temp files for the AI call and deleted
 * whatever the outcome.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using talriNix.Shared.AI;

namespace talriNix.Services;

/// <summary>Lokalni HTTP API za telefon: prima slike/PDF računa troška, AI ih čita, a rezultat ide u MobilniAiTrosakInbox (isti obrazac kao GK izvod). Odgovara samo pod adresom koju DajAdresuZaTelefon daje telefonu: ona nosi ključ, slučajan za svako pokretanje.</summary>
public sealed class MobilniAiTrosakServer : IDisposable
{
    private HttpListener? _listener;
    /// <summary>
    /// SlusajAsync checks this before each accept; Zaustavi cancels it alongside stopping the
    /// listener.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _kljuc = "";
    public int Port { get; private set; } = 8080;
    public bool Pokrenut => _listener is { IsListening: true };
    public string ZadnjaGreska { get; private set; } = "";

    public bool PokreniSaAutomatskimPodesavanjem(int port = 8080)
    {
        Port = port; ZadnjaGreska = "";
        try
        {
            // Elevation is requested only when either check fails. A declined prompt or a non-zero
            // exit sets the error below, and no start is attempted.
            if ((!ImaUrlAcl(port) || !ImaFirewallPravilo(port)) && !PodesiWindowsPristupKaoAdministrator(port))
            {
                ZadnjaGreska = "Mobilni API nema potrebna Windows prava ili je UAC potvrda otkazana.";
                return false;
            }
            // Pokreni reports failure only through ZadnjaGreska, so success is read back from
            // Pokrenut.
            Pokreni(port);
            return Pokrenut;
        }
        catch (Exception ex) { ZadnjaGreska = ex.Message; return false; }
    }

    public void Pokreni(int port)
    {
        // A server that is already running keeps its port and key; calling again does not draw a
        // new key.
        if (Pokrenut) return;
        try
        {
            // 16 random bytes become 32 lowercase hex characters. ObradiAsync lowercases the
            // request path, so it relies on the key being lowercase.
            _kljuc = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            _listener = new HttpListener();
            _listener.Prefixes.Add(UrlPrefix(port));
            _listener.Start();
            // A fresh token source on each start, since one that has been cancelled cannot be
            // reused.
            _cts = new CancellationTokenSource();
            _ = Task.Run(SlusajAsync);
        }
        catch (Exception ex)
        {
            ZadnjaGreska = ex.Message;
            try { _listener?.Close(); } catch { }
            _listener = null;
        }
    }

    public void Zaustavi()
    {
        // Once the listener is stopped, the pending GetContextAsync throws; the catch in
        // SlusajAsync then sees no listening listener and breaks.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); _listener?.Close(); } catch { }
        _listener = null;
    }

    private async Task SlusajAsync()
    {
        // Both conditions are read again on every pass, so either step of Zaustavi ends the loop.
        while (_cts is { IsCancellationRequested: false } && _listener is { IsListening: true } listener)
        {
            // A task per request keeps a slow AI read from blocking the accept loop.
            try { var ctx = await listener.GetContextAsync(); _ = Task.Run(() => ObradiAsync(ctx)); }
            catch { if (_listener is not { IsListening: true }) break; }
        }
    }

    private async Task ObradiAsync(HttpListenerContext ctx)
    {
        try
        {
            var put = (ctx.Request.Url?.AbsolutePath ?? "").TrimEnd('/').ToLowerInvariant();
            // For "/" + key + "/API/Dokument/", put becomes "/api/dokument". A path that does not
            // start with the key becomes "" and gets the 404.
            put = put.StartsWith("/" + _kljuc, StringComparison.Ordinal) ? put[(_kljuc.Length + 1)..] : "";
            // Preflight requests get CORS headers and an empty 200 before any routing, whatever
            // their path, so a browser can go on to send the JSON POST.
            if (ctx.Request.HttpMethod == "OPTIONS") { DodajCors(ctx.Response); ctx.Response.StatusCode = 200; ctx.Response.Close(); return; }
            if (ctx.Request.HttpMethod == "GET" && put == "/api/status")
                await VratiJsonAsync(ctx, 200, new { ok = true, poruka = "talriNix mobilni AI trošak server aktivan", aplikacija = "talriNix", funkcija = "TROSAK", port = Port });
            else if (ctx.Request.HttpMethod == "POST" && put is "/api/dokument" or "/api/trosak")
                await DokumentAsync(ctx);
            else
                await VratiJsonAsync(ctx, 404, new { ok = false, poruka = "Endpoint nije pronađen." });
        }
        catch (Exception ex)
        {
            // If the JSON error reply itself fails, the response is still closed so the connection
            // is released.
            try { await VratiJsonAsync(ctx, 500, new { ok = false, poruka = ex.Message }); } catch { try { ctx.Response.Close(); } catch { } }
        }
    }

    private async Task DokumentAsync(HttpListenerContext ctx)
    {
        string body;
        // The whole body is read into a string using the request's declared encoding, or UTF-8
        // when none is given.
        using (var sr = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8)) body = await sr.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(body)) { await VratiJsonAsync(ctx, 400, new { ok = false, poruka = "Prazan zahtjev." }); return; }
        var fajlovi = new List<(byte[] Sadrzaj, string Mime)>();
        using (var doc = JsonDocument.Parse(body))
        {
            var root = doc.RootElement;
            // Two shapes are accepted: a "fajlovi" array with one element per page, or a single
            // page on the root. The first string value among the listed names wins, and a missing
            // MIME type means image/jpeg. Elements without data are skipped. Invalid base64 throws
            // FormatException, which ObradiAsync answers with a 500.
            if (root.TryGetProperty("fajlovi", out var strane) && strane.ValueKind == JsonValueKind.Array)
            {
                foreach (var strana in strane.EnumerateArray())
                    if (Tekst(strana, "base64", "fajlBase64", "FajlBase64") is { Length: > 0 } s)
                        fajlovi.Add((Convert.FromBase64String(s), Tekst(strana, "mime", "fajlMimeType", "FajlMimeType") ?? "image/jpeg"));
            }
            else if (Tekst(root, "fajlBase64", "FajlBase64") is { Length: > 0 } jedan)
                fajlovi.Add((Convert.FromBase64String(jedan), Tekst(root, "fajlMimeType", "FajlMimeType") ?? "image/jpeg"));
        }
        // The page count is checked before anything touches the disk: zero pages, or more than 5,
        // are answered with 400.
        if (fajlovi.Count == 0) { await VratiJsonAsync(ctx, 400, new { ok = false, poruka = "fajlBase64 je obavezan." }); return; }
        if (fajlovi.Count > 5) { await VratiJsonAsync(ctx, 400, new { ok = false, poruka = $"Najviše {5} strana jednog računa." }); return; }
        var staze = new List<string>();
        try
        {
            foreach (var f in fajlovi)
            {
                // The limit is 12 582 912 bytes (12 × 1024 × 1024) per decoded page. Exceeding it
                // throws, ObradiAsync answers 500 with this message, and the finally block removes
                // pages already written.
                if (f.Sadrzaj.Length > 12582912) throw new InvalidOperationException("Jedna strana prelazi maksimalnu dozvoljenu veličinu.");
                var p = Path.Combine(Path.GetTempPath(), "talrinix_trosak_" + Guid.NewGuid().ToString("N") + Ekstenzija(f.Mime));
                await File.WriteAllBytesAsync(p, f.Sadrzaj);
                staze.Add(p);
            }
            var r = await AiClient.ProcitajTrosak(staze);
            // A failed AI read answers 502 and leaves the inbox unchanged.
            if (!r.Uspjeh) { await VratiJsonAsync(ctx, 502, new { ok = false, poruka = "AI greška: " + r.Poruka }); return; }
            MobilniAiTrosakInbox.Postavi(r);
            await VratiJsonAsync(ctx, 200, new { ok = true, poruka = "Račun troška primljen i obrađen. Poslan je u talriNix na pregled.", brojStavki = r.Stavke.Count, dobavljac = r.Dobavljac?.Naziv ?? "" });
        }
        finally
        {
            // Runs after success, AI failure and exceptions alike; a file that cannot be deleted
            // is left behind.
            foreach (var p in staze) { try { File.Delete(p); } catch { } }
        }
    }

    private static string? Tekst(JsonElement e, params string[] imena)
    {
        // Returns the first listed property whose value is a JSON string, passing over other value
        // kinds, and null when none fits. TryGetProperty throws InvalidOperationException when e
        // is not an object, for example a number inside "fajlovi".
        foreach (var ime in imena) if (e.TryGetProperty(ime, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
        return null;
    }

    /// <summary>
    /// Case-insensitive: "IMAGE/PNG" gives .png, and an unknown or null type gives .jpg.
    /// </summary>
    private static string Ekstenzija(string mime) => (mime ?? "").ToLowerInvariant() switch
    { "application/pdf" => ".pdf", "image/png" => ".png", "image/webp" => ".webp", _ => ".jpg" };

    private static async Task VratiJsonAsync(HttpListenerContext ctx, int status, object obj)
    {
        var buf = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj));
        DodajCors(ctx.Response);
        // The length is set before writing, so HttpListener sends the body with a fixed
        // Content-Length instead of chunked.
        ctx.Response.StatusCode = status; ctx.Response.ContentType = "application/json; charset=utf-8"; ctx.Response.ContentLength64 = buf.Length;
        await ctx.Response.OutputStream.WriteAsync(buf);
        ctx.Response.Close();
    }

    private static void DodajCors(HttpListenerResponse r)
    {
        r.Headers["Access-Control-Allow-Origin"] = "*";
        r.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization";
        r.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
    }

    public string DajAdresuZaTelefon()
    {
        var ip = DajLokalniIpv4();
        // An empty result from DajLokalniIpv4 puts the text PC-IP in the host part.
        return $"http://{(ip.Length > 0 ? ip : "PC-IP")}:{Port}/{_kljuc}";
    }

    /// <summary>Privatna IPv4 adresa glavnog Wi-Fi/LAN interfejsa (sa gatewayom; bez virtualnih i VPN adaptera).</summary>
    private static string DajLokalniIpv4()
    {
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up &&
                         n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)))
            {
                var naziv = (ni.Name + " " + ni.Description).ToLowerInvariant();
                // Skips any interface whose lowercased name or description contains one of these
                // words.
                if (new[] { "virtual", "hyper-v", "vmware", "docker", "tailscale", "vpn" }.Any(naziv.Contains)) continue;
                var ipProps = ni.GetIPProperties();
                // Requires an IPv4 gateway other than the any address and the broadcast address.
                if (!ipProps.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.None))) continue;
                // Returns the first IPv4 unicast address in a private range from the first
                // interface that passes the checks.
                foreach (var addr in ipProps.UnicastAddresses)
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address) && JePrivatni(addr.Address.ToString()))
                        return addr.Address.ToString();
            }
        }
        catch { }
        // An error during enumeration ends in "", the same as finding nothing.
        return "";
    }

    private static bool JePrivatni(string ip)
    {
        if (ip.StartsWith("10.") || ip.StartsWith("192.168.")) return true;
        var d = ip.Split('.');
        return d[0] == "172" && int.TryParse(d[1], out var x) && x is >= 16 and <= 31;
    }

    private static string UrlPrefix(int port) => $"http://+:{port}/";
    private static string FirewallRuleName(int port) => "talriNix Mobile AI trosak " + port;

    private static bool ImaUrlAcl(int port)
    {
        // The reservation counts as present only when netsh exits with 0 and its output contains
        // the exact prefix.
        try { var r = Netsh("http show urlacl url=" + UrlPrefix(port)); return r.Code == 0 && r.Text.Contains(UrlPrefix(port), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static bool ImaFirewallPravilo(int port)
    {
        // The rule is found by name; it counts as present when netsh exits with 0 and the output
        // lacks "No rules match".
        try { var r = Netsh("advfirewall firewall show rule name=\"" + FirewallRuleName(port) + "\""); return r.Code == 0 && !r.Text.Contains("No rules match", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static (int Code, string Text) Netsh(string args)
    {
        // Runs without a shell and without a window, with both streams redirected so their text
        // can be inspected.
        using var p = Process.Start(new ProcessStartInfo { FileName = "netsh.exe", Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
        if (p == null) return (-1, "");
        var txt = p.StandardOutput.ReadToEnd() + Environment.NewLine + p.StandardError.ReadToEnd();
        // Waits up to 10 seconds. If netsh is still running, reading ExitCode throws, and the
        // callers' catch turns that into false.
        p.WaitForExit(10000);
        return (p.ExitCode, txt);
    }

    /// <summary>URL ACL i firewall pravilo za port, uz UAC potvrdu korisnika.</summary>
    private static bool PodesiWindowsPristupKaoAdministrator(int port)
    {
        try
        {
            var korisnik = WindowsIdentity.GetCurrent().Name;
            var prefix = UrlPrefix(port); var rule = FirewallRuleName(port);
            // Each entry is deleted first, with its output discarded, so repeated runs replace the
            // reservation and the rule instead of adding more. Because of &, every command runs
            // whatever the result of the one before.
            var naredba = "/c netsh http delete urlacl url=" + prefix + " >nul 2>&1 & " +
                          "netsh http add urlacl url=" + prefix + " user=\"" + korisnik + "\" & " +
                          "netsh advfirewall firewall delete rule name=\"" + rule + "\" >nul 2>&1 & " +
                          "netsh advfirewall firewall add rule name=\"" + rule + "\" dir=in action=allow protocol=TCP localport=" + port + " profile=private,domain";
            using var p = Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = naredba, UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            if (p == null) return false;
            p.WaitForExit();
            // ExitCode carries only the result of the last command, the firewall add.
            return p.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }
        catch { return false; }
    }

    /// <summary>
    /// Disposing stops the listener and cancels the token in the same way as Zaustavi.
    /// </summary>
    public void Dispose() => Zaustavi();
}
