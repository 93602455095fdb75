/*
 * Runs a small HTTP server that lets a phone on the local network upload bank-statement pages as
 * base64 JSON and have them read by AiClient. A POST of pages is written to temp files, read by
 * AiClient, handed to MobilniAiIzvodInbox and answered with a JSON summary.
 * PokreniSaAutomatskimPodesavanjem checks with netsh for a URL reservation and a firewall rule,
 * creates both through one elevated cmd run when either is missing, and then starts the listener.
 * Every start draws a fresh random key, and requests are only routed when their path begins with
 * that key. DajAdresuZaTelefon builds the address to give the phone, so it must be read again
 * after each start.
 */
using NorneRia.AI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorneRia.Services
{
    public sealed class MobilniAiIzvodServer : IDisposable
    {
        /// <summary>
        /// Non-null only while a start succeeded; Pokrenut and the accept loop both test it.
        /// </summary>
        private HttpListener? _listener;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Becomes 32 lowercase hex characters (16 random bytes) at each start, and must be the
        /// first path segment of every routed request.
        /// </summary>
        private string _kljuc = "";
        /// <summary>
        /// Only PokreniSaAutomatskimPodesavanjem sets this; calling Pokreni directly with another
        /// port leaves it at its old value, which DajAdresuZaTelefon and the status reply then
        /// report.
        /// </summary>
        public int Port { get; private set; } = 8080;
        public bool Pokrenut => _listener != null && _listener.IsListening;
        public string ZadnjaGreska { get; private set; } = "";

        /// <summary>
        /// Returns false with ZadnjaGreska set instead of throwing; since Pokreni records its own
        /// errors, the final result is read from Pokrenut.
        /// </summary>
        public bool PokreniSaAutomatskimPodesavanjem(int port=8080)
        { Port=port; ZadnjaGreska=""; try { if(!ImaUrlAcl(port)||!ImaFirewallPravilo(port)) { if(!PodesiWindowsPristupKaoAdministrator(port)) { ZadnjaGreska="Mobilni API nema potrebna Windows prava ili je UAC potvrda otkazana."; return false; } } Pokreni(port); return Pokrenut; } catch(Exception ex) { ZadnjaGreska=ex.Message; return false; } }

        public void Pokreni(int port)
        {
            // A second start while listening is ignored, so the key and the phone address stay the
            // same.
            if (Pokrenut) return;
            try
            {
                var bajti = new byte[16];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bajti);
                // Lowercased to match the lowercased request path in ObradiAsync; for example
                // bytes 0A-FF give "0aff".
                _kljuc = BitConverter.ToString(bajti).Replace("-", "").ToLowerInvariant();
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://+:{port}/");
                _listener.Start();
                _cts = new CancellationTokenSource();
                // The accept loop runs in the background and is not awaited, so this method
                // returns as soon as the listener is up.
                Task.Run(SlusajAsync);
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
            // Cancelling first makes the loop condition fail; stopping the listener then makes a
            // pending GetContextAsync throw, which ends the loop.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            try { _listener?.Close(); } catch { }
            _listener = null;
        }

        private async Task SlusajAsync()
        {
            while (_cts is { IsCancellationRequested: false } && _listener is { IsListening: true })
            {
                HttpListenerContext? ctx = null;
                try
                {
                    ctx = await _listener!.GetContextAsync();
                    // Each request gets its own task and is not awaited, so the loop can accept
                    // the next request at once.
                    _ = Task.Run(() => ObradiAsync(ctx));
                }
                catch
                {
                    // A failure while the listener still runs is skipped and the loop keeps
                    // accepting; only a stopped or cleared listener ends it.
                    if (_listener == null || !_listener.IsListening) break;
                }
            }
        }

        private async Task ObradiAsync(HttpListenerContext ctx)
        {
            try
            {
                DodajCors(ctx.Response);
                // TrimEnd and lowercasing make "/KEY/Api/Status/" and "/key/api/status" compare
                // the same.
                var put = (ctx.Request.Url?.AbsolutePath ?? "").TrimEnd('/').ToLowerInvariant();
                // Strips the key but keeps the slash after it: "/<key>/api/status" becomes
                // "/api/status". A path with no key, or only "/<key>", becomes "" and ends up as
                // 404.
                put = put.StartsWith("/" + _kljuc + "/", StringComparison.Ordinal) ? put.Substring(_kljuc.Length + 1) : "";
                // Preflight requests get 200 with the CORS headers before any key or path check.
                if (string.Equals(ctx.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                { ctx.Response.StatusCode = 200; ctx.Response.Close(); return; }

                if (ctx.Request.HttpMethod == "GET" && put == "/api/status")
                {
                    await VratiJsonAsync(ctx, 200, new
                    {
                        ok = true,
                        poruka = "GlavnaKnjiga mobilni AI izvod server aktivan",
                        aplikacija = "talriNix",
                        modul = "GlavnaKnjiga",
                        funkcija = "IZVOD",
                        port = Port
                    });
                    return;
                }

                if (ctx.Request.HttpMethod == "POST" && (put == "/api/dokument" || put == "/api/izvod")) { await DokumentAsync(ctx); return; }

                await VratiJsonAsync(ctx, 404, new { ok = false, poruka = "Endpoint nije pronađen." });
            }
            catch (Exception ex)
            {
                // If writing the 500 reply fails too, the response is only closed so the
                // connection is not left open.
                try { await VratiJsonAsync(ctx, 500, new { ok = false, poruka = ex.Message }); }
                catch { try { ctx.Response.Close(); } catch { } }
            }
        }

        private async Task DokumentAsync(HttpListenerContext ctx)
        {
            string body;
            // Uses the request's declared encoding, with UTF-8 when none is given.
            using (var sr = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                body = await sr.ReadToEndAsync();

            if (string.IsNullOrWhiteSpace(body)) { await VratiJsonAsync(ctx, 400, new { ok = false, poruka = "Prazan zahtjev." }); return; }

            var fajlovi = new List<Tuple<byte[], string, string>>();
            using (var doc = JsonDocument.Parse(body))
            {
                var root = doc.RootElement;
                // Two body shapes are accepted: a "fajlovi" array of pages, or single file fields
                // at the root. Bad JSON or bad base64 throws and ObradiAsync answers 500.
                if (root.TryGetProperty("fajlovi", out var strane) && strane.ValueKind == JsonValueKind.Array)
                {
                    foreach (var strana in strane.EnumerateArray())
                    {
                        // Each page accepts short, camel-case or Pascal-case field names; pages
                        // with no base64 text are skipped, not rejected.
                        var encoded = Tekst(strana, "base64", "fajlBase64", "FajlBase64");
                        if (!string.IsNullOrWhiteSpace(encoded))
                            fajlovi.Add(Tuple.Create(Convert.FromBase64String(encoded!), Tekst(strana, "mime", "fajlMimeType", "FajlMimeType")??"image/jpeg", Tekst(strana,"naziv","fajlNaziv","FajlNaziv")??"izvod"));
                    }
                }
                else
                {
                    var jedan = Tekst(root, "fajlBase64", "FajlBase64");
                    if (!string.IsNullOrWhiteSpace(jedan)) fajlovi.Add(Tuple.Create(Convert.FromBase64String(jedan!), Tekst(root, "fajlMimeType", "FajlMimeType") ?? "image/jpeg", Tekst(root, "fajlNaziv", "FajlNaziv") ?? "izvod"));
                }
            }
            if (fajlovi.Count == 0) { await VratiJsonAsync(ctx, 400, new { ok = false, poruka = "fajlBase64 je obavezan." }); return; }
            // The page count is checked before anything is written to disk.
            if (fajlovi.Count>AiClient.MaxStrana) { await VratiJsonAsync(ctx, 400, new { ok = false, poruka = $"Najviše {AiClient.MaxStrana} strana po izvodu." }); return; }

            var staza = new List<string>();
            try
            {
                foreach (var f in fajlovi)
                {
                    // Throwing here still runs the finally, which deletes pages already written,
                    // and ObradiAsync turns the message into a 500 reply.
                    if (f.Item1.Length > AiClient.MaxVelicina) throw new InvalidOperationException("Jedna strana prelazi maksimalnu dozvoljenu veličinu.");
                    // A GUID in each name keeps concurrent requests from clashing in the shared
                    // temp folder.
                    var p = Path.Combine(Path.GetTempPath(), "talrinix_gk_izvod_" + Guid.NewGuid().ToString("N") + Ekstenzija(f.Item2));
                    await Task.Run(() => File.WriteAllBytes(p, f.Item1));
                    staza.Add(p);
                }
                var r = await AiClient.ProcitajIzvod(SlikaOptimizacija.OptimizirajListu(staza));
                // A failed AI call is answered 502, and a call that succeeds with no transactions
                // is answered 422, so the phone can tell the two apart.
                if (!r.Uspjeh)
                {
                    await VratiJsonAsync(ctx, 502, new
                    {
                        ok = false,
                        poruka = "AI greška: " + r.Poruka
                    });
                    return;
                }
                if (r.Transakcije == null || r.Transakcije.Count == 0)
                {
                    await VratiJsonAsync(ctx, 422, new
                    {
                        ok = false,
                        poruka = "AI nije pročitao nijednu transakciju."
                    });
                    return;
                }

                // Only a result with at least one transaction reaches the inbox.
                MobilniAiIzvodInbox.Postavi(r);

                await VratiJsonAsync(ctx, 200, new
                {
                    ok = true,
                    poruka = "Izvod primljen i obrađen. Poslan je u Glavnu knjigu na pregled.",
                    brojTransakcija = r.Transakcije.Count,
                    banka = r.Banka ?? "",
                    brojIzvoda = r.BrojIzvoda ?? ""
                });
            }
            finally
            {
                // Cleanup runs on every path out of the try, including the early returns and
                // exceptions; a file that cannot be deleted is left behind silently.
                foreach (var p in staza) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
            }
        }

        /// <summary>
        /// Returns the first listed property whose value is a JSON string; a property with a number
        /// or null value is passed over, and null comes back when none match.
        /// </summary>
        private static string? Tekst(JsonElement e, params string[] imena)
        { foreach(var ime in imena) if(e.TryGetProperty(ime, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString(); return null; }
        /// <summary>
        /// Case-insensitive: "IMAGE/PNG" gives ".png"; any unknown or null type gives ".jpg".
        /// </summary>
        private static string Ekstenzija(string mime)
        { mime=(mime??"").ToLowerInvariant(); return mime=="application/pdf"?".pdf":mime=="image/png"?".png":mime=="image/webp"?".webp":".jpg"; }
        /// <summary>
        /// Sets ContentLength64 from the UTF-8 byte count before writing, and closes the response,
        /// so no caller may write to it afterwards.
        /// </summary>
        private static async Task VratiJsonAsync(HttpListenerContext ctx, int status, object obj)
        { var json=JsonSerializer.Serialize(obj); var buf=Encoding.UTF8.GetBytes(json); DodajCors(ctx.Response); ctx.Response.StatusCode=status; ctx.Response.ContentType="application/json; charset=utf-8"; ctx.Response.ContentLength64=buf.Length; await ctx.Response.OutputStream.WriteAsync(buf,0,buf.Length); ctx.Response.Close(); }

        private static void DodajCors(HttpListenerResponse r)
        {
            // The header indexer overwrites, so calling this twice per request (in ObradiAsync and
            // VratiJsonAsync) does not duplicate headers.
            r.Headers["Access-Control-Allow-Origin"] = "*";
            r.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization";
            r.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        }

        public string DajAdresuZaTelefon()
        {
            string ip = DajLokalniIpv4();
            // The key is part of the address, so the phone needs the whole string and not only IP
            // and port.
            if (!string.IsNullOrWhiteSpace(ip)) return $"http://{ip}:{Port}/{_kljuc}";
            // With no usable local address the literal host "PC-IP" is returned, so the port and
            // key are still shown.
            return $"http://PC-IP:{Port}/{_kljuc}";
        }

        private static string DajLokalniIpv4()
        {
            try
            {
                var interfejsi = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
                foreach (var ni in interfejsi)
                {
                    var naziv = (ni.Name + " " + ni.Description).ToLowerInvariant();
                    // Matching is on lowercased name plus description, so "Hyper-V Virtual
                    // Ethernet" is skipped by either word.
                    if (naziv.Contains("virtual") || naziv.Contains("hyper-v") || naziv.Contains("vmware") || naziv.Contains("docker") || naziv.Contains("tailscale") || naziv.Contains("vpn")) continue;
                    var ipProps = ni.GetIPProperties();
                    // Glavni Wi-Fi/LAN interfejs mora imati gateway. Ovo izbjegava AnyDesk/virtual
                    // adaptere koji također dobijaju 169.254.x.x APIPA adresu.
                    if (!ipProps.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.None)))
                        continue;
                    foreach (var addr in ipProps.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(addr.Address)) continue;
                        var ip = addr.Address.ToString();
                        // The first private IPv4 address on the first qualifying interface wins; a
                        // 169.254.x.x address fails JePrivatni and is passed over.
                        if (JePrivatni(ip)) return ip;
                    }
                }
            }
            catch { }
            return "";
        }

        private static bool JePrivatni(string ip)
        {
            if (ip.StartsWith("10.")) return true;
            if (ip.StartsWith("192.168.")) return true;
            if (ip.StartsWith("172."))
            {
                var d = ip.Split('.');
                return d.Length>1 && int.TryParse(d[1], out int x) && x>=16 && x<=31;
            }
            return false;
        }

        private static string UrlPrefix(int port) => $"http://+:{port}/";
        private static string FirewallRuleName(int port) => "talriNix GlavnaKnjiga Mobile AI " + port;

        private static bool ImaUrlAcl(int port)
        {
            try
            {
                var r = Netsh("http show urlacl url=" + UrlPrefix(port));
                // Success needs both exit code 0 and the prefix echoed back in netsh output.
                return r.Item1 == 0 && r.Item2.IndexOf(UrlPrefix(port), StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private static bool ImaFirewallPravilo(int port)
        {
            try
            {
                var ime = FirewallRuleName(port);
                var r = Netsh("advfirewall firewall show rule name=\"" + ime + "\"");
                // netsh can exit 0 without finding the rule, so the "No rules match" text is
                // checked as well.
                return r.Item1 == 0 && r.Item2.IndexOf("No rules match", StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Item1 is the exit code (-1 when no process started) and Item2 is stdout followed by
        /// stderr; callers treat any exception from here as false.
        /// </summary>
        private static Tuple<int,string> Netsh(string args)
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName="netsh.exe",
                Arguments=args,
                UseShellExecute=false,
                CreateNoWindow=true,
                RedirectStandardOutput=true,
                RedirectStandardError=true
            });
            if (p == null) return Tuple.Create(-1, "");
            var txt = p.StandardOutput.ReadToEnd() + Environment.NewLine + p.StandardError.ReadToEnd();
            p.WaitForExit(10000);
            return Tuple.Create(p.ExitCode, txt);
        }

        private static bool PodesiWindowsPristupKaoAdministrator(int port)
        {
            try
            {
                var korisnik = WindowsIdentity.GetCurrent().Name;
                var prefix = UrlPrefix(port);
                var rule = FirewallRuleName(port);
                // Old entries are deleted before they are added, so a second run does not fail on
                // duplicates; the & joins let each command run even when the one before it fails,
                // and the delete output is discarded.
                var naredba =
                    "/c netsh http delete urlacl url=" + prefix + " >nul 2>&1 & " +
                    "netsh http add urlacl url=" + prefix + " user=\"" + korisnik + "\" & " +
                    "netsh advfirewall firewall delete rule name=\"" + rule + "\" >nul 2>&1 & " +
                    "netsh advfirewall firewall add rule name=\"" + rule + "\" dir=in action=allow protocol=TCP localport=" + port + " profile=private,domain";

                // Verb "runas" needs UseShellExecute true and raises the UAC prompt; output
                // therefore cannot be redirected, and only the exit code is checked.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = naredba,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var p = Process.Start(psi);
                if (p == null) return false;
                // Waits with no timeout, so the caller blocks until the elevated commands finish.
                p.WaitForExit();
                return p.ExitCode == 0;
            }
            catch (Win32Exception ex)
            {
                // 1223 = korisnik je otkazao UAC potvrdu.
                return ex.NativeErrorCode == 1223 ? false : false;
            }
            catch { return false; }
        }

        public void Dispose() => Zaustavi();
    }
}
