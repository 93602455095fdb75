/*
 * Sends support tickets, replies and read receipts to one server endpoint, and reads ticket lists,
 * message threads, notifications and unread counts back from it. Writes are multipart POSTs and
 * reads are GETs, and both carry the API key, installation id and app name; for GETs, Adresa puts
 * these in the query string. Responses are parsed with JsonDocument through Tekst, Cijeli and
 * Datum, which return an empty string, 0 or DateTime.MinValue when a field is missing or has
 * another JSON kind. Write methods turn any failure into an ok=false message, while read methods
 * swallow exceptions and return empty or partial results. One HttpClient, built in the static
 * constructor, serves every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using talriNix.Shared.Licensing;

namespace talriNix.Shared.Support
{
    /// <summary>Jedan tiket u popisu (kartica u lijevom stupcu).</summary>
    public class Tiket
    {
        /// <summary>
        /// Filled by Cijeli, so a missing or non-numeric "id" in the list response leaves 0.
        /// </summary>
        public long Id { get; set; }
        public string Naslov { get; set; } = "";
        /// <summary>
        /// Raw server value; StatusPrikaz maps the four known values to display text and shows any
        /// other value unchanged.
        /// </summary>
        public string Status { get; set; } = ""; // novo | odgovoreno | ceka_korisnika | zatvoreno
        public string Prioritet { get; set; } = "";
        public string Prijavio { get; set; } = "";
        /// <summary>
        /// True only when the JSON value is the literal true. It affects StatusPrikaz only for
        /// "odgovoreno", where it selects the new-reply marker.
        /// </summary>
        public bool Neprocitano { get; set; }
        /// <summary>
        /// Both dates come from Datum, so an unparseable or missing value shows as
        /// DateTime.MinValue rather than failing the whole list.
        /// </summary>
        public DateTime Kreiran { get; set; }
        public DateTime Izmjena { get; set; }

        /// Status kako ga kupac čita — bez interne riječi.
        public string StatusPrikaz => Status switch
        {
            "novo" => "Poslano — čeka odgovor",
            "odgovoreno" => Neprocitano ? "● NOVI ODGOVOR" : "Odgovoreno",
            "ceka_korisnika" => "Čeka tvoj odgovor",
            "zatvoreno" => "Zatvoreno",
            _ => Status,
        };
    }

    /// <summary>Jedna poruka u razgovoru (kupca ili podrške).</summary>
    public class TiketPoruka
    {
        /// <summary>
        /// Only "podrska" counts as support in OdPodrske; "sistem" and "korisnik" messages both go
        /// through the Autor branch of AutorPrikaz.
        /// </summary>
        public string Od { get; set; } = ""; // korisnik | podrska | sistem
        public string Autor { get; set; } = "";
        public string Tekst { get; set; } = "";
        public string Akcija { get; set; } = "";
        public DateTime Datum { get; set; }

        public bool OdPodrske => Od == "podrska";
        /// <summary>
        /// Support messages always get the fixed label whatever Autor says; other messages show
        /// Autor, or "Ti" when it is null, empty or whitespace.
        /// </summary>
        public string AutorPrikaz => OdPodrske ? "OBROTIA podrška"
            : (string.IsNullOrWhiteSpace(Autor) ? "Ti" : Autor);
    }

    /// <summary>Automatska obavijest — ne traži odgovor (vidi se zvoncem).</summary>
    public class Obavijest
    {
        /// <summary>
        /// This is the id OznaciProcitano posts back as "obavijestId".
        /// </summary>
        public long Id { get; set; }
        public string Naslov { get; set; } = "";
        public string Tekst { get; set; } = "";
        public string Akcija { get; set; } = "";
        public DateTime Datum { get; set; }
    }

    /// <summary>
    /// WPF klijent za podrska.php.
    /// </summary>
    public static class PodrskaService
    {
        /// <summary>
        /// A single client shared by all calls, so requests reuse its connections instead of
        /// creating one client each time.
        /// </summary>
        private static readonly HttpClient Http;

        // Koji program je poslao. Dolazi iz SharedRuntime.AppName, pa se ne
        // mora staviti na svakom ekranu.
        private static string NazivAplikacije => SharedRuntime.AppName;

        /// <summary>
        /// Rebuilt from LicencaService.ServerUrl on every access, so a changed server address
        /// applies to the next request.
        /// </summary>
        private static string Url => LicencaService.ServerUrl + "/podrska.php";
        private static string Kljuc => LicencaService.ApiKljuc;
        /// <summary>
        /// Read from settings on every access; when the key is absent an empty id is still sent.
        /// </summary>
        private static string InstalacijaId => LicencaSettings.Get("instalacija_id", "");

        public static string Verzija
        {
            get
            {
                // Prefers the entry assembly's version; if there is no entry assembly or it has no
                // version, falls back to the executing assembly, then to "".
                var v = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
                return v ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            }
        }

        // --- Kupac ---

        public static async Task<(bool ok, string poruka, long tiketId)> NoviTiket(
            string naslov, string tekst, string prioritet, string prijavio, string ekran, byte[] slikaPng)
        {
            // Any exception, such as DNS failure or the 45-second timeout, ends in the outer catch
            // as (false, "Nema veze sa serverom: …", 0).
            try
            {
                // Null arguments become empty strings, except prioritet, which defaults to
                // "normalan".
                using var f = new MultipartFormDataContent
                {
                    { new StringContent(Kljuc), "apiKey" },
                    { new StringContent(InstalacijaId), "id" },
                    { new StringContent(NazivAplikacije), "app" },
                    { new StringContent("novi"), "akcija" },
                    { new StringContent(naslov ?? ""), "naslov" },
                    { new StringContent(tekst ?? ""), "tekst" },
                    { new StringContent(prioritet ?? "normalan"), "prioritet" },
                    { new StringContent(prijavio ?? ""), "prijavio" },

                    // Firma se traži pri aktivaciji i sprema u postavke, pa je uvijek
                    // poznata — podršci odmah treba znati ČIJA je ovo baza
                    { new StringContent(LicencaSettings.Get("firma_naziv", "")), "firma" },
                    { new StringContent(LicencaSettings.Get("firma_mjesto", "")), "mjesto" },
                    { new StringContent(Verzija), "verzija" },
                    { new StringContent(ekran ?? ""), "ekran" },

                    // Prikvačeni log — što je program upravo sve radio prije nego je
                    // pukao.
                    { new StringContent(ZadnjeLinijeLoga(25)), "log" },
                };
                // The screenshot is attached only when it has bytes, as file part "slika" named
                // ekran.png with an image/png content type.
                if (slikaPng != null && slikaPng.Length > 0)
                {
                    var slika = new ByteArrayContent(slikaPng);
                    slika.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                    f.Add(slika, "slika", "ekran.png");
                }

                // The HTTP status is not checked here. An error or redirect body goes straight to
                // parsing, and a non-JSON body lands in the JsonException branch.
                using var odgovor = await Http.PostAsync(Url, f);
                var sirovo = await odgovor.Content.ReadAsStringAsync();
                JsonDocument doc;
                try { doc = JsonDocument.Parse(sirovo); }
                catch (JsonException)
                {
                    // Example: a 1,000-character HTML error page is cut to its first 300
                    // characters plus "…".
                    var sazetak = sirovo.Length > 300 ? sirovo[..300] + "…" : sirovo;
                    return (false, $"Server nije vratio ispravan odgovor (HTTP {(int)odgovor.StatusCode}). " +
                                   $"Stiglo je: {sazetak}", 0);
                }
                // The document is disposed once the values are copied out; the returned tuple
                // holds only strings and a long.
                using (doc)
                {
                    var korijen = doc.RootElement;
                    // Success requires JSON true; a string "true" or the number 1 reads as
                    // failure.
                    var uspjeh = korijen.TryGetProperty("uspjeh", out var u) && u.ValueKind == JsonValueKind.True;
                    var poruka = Tekst(korijen, "poruka");
                    // 0 when tiketId is missing or not a number, so callers get 0 on every failure
                    // path.
                    var tiketId = korijen.TryGetProperty("tiketId", out var ti) && ti.ValueKind == JsonValueKind.Number
                        ? ti.GetInt64() : 0;
                    return (uspjeh, poruka, tiketId);
                }
            }
            catch (Exception ex)
            {
                return (false, "Nema veze sa serverom: " + ex.Message, 0);
            }
        }

        /// <summary>
        /// Adds a reply to an existing ticket. It handles errors like NoviTiket but sends no
        /// company data, log or screenshot.
        /// </summary>
        public static async Task<(bool ok, string poruka)> Dopisi(long tiketId, string tekst, string prijavio)
        {
            try
            {
                using var f = new MultipartFormDataContent
                {
                    { new StringContent(Kljuc), "apiKey" },
                    { new StringContent(InstalacijaId), "id" },
                    { new StringContent(NazivAplikacije), "app" },
                    { new StringContent("odgovor"), "akcija" },
                    { new StringContent(tiketId.ToString()), "tiketId" },
                    { new StringContent(tekst ?? ""), "tekst" },
                    { new StringContent(prijavio ?? ""), "prijavio" },
                };
                using var odgovor = await Http.PostAsync(Url, f);
                var sirovo = await odgovor.Content.ReadAsStringAsync();
                JsonDocument doc;
                try { doc = JsonDocument.Parse(sirovo); }
                catch (JsonException)
                {
                    var sazetak = sirovo.Length > 300 ? sirovo[..300] + "…" : sirovo;
                    return (false, $"Server nije vratio ispravan odgovor (HTTP {(int)odgovor.StatusCode}). Stiglo je: {sazetak}");
                }
                using (doc)
                {
                    var k = doc.RootElement;
                    return (k.TryGetProperty("uspjeh", out var u) && u.ValueKind == JsonValueKind.True, Tekst(k, "poruka"));
                }
            }
            catch (Exception ex) { return (false, "Nema veze sa serverom: " + ex.Message); }
        }

        /// <summary>
        /// If the GET or the parsing fails partway, the catch returns whatever tickets were added
        /// before the failure, possibly none.
        /// </summary>
        public static async Task<List<Tiket>> Lista()
        {
            var lista = new List<Tiket>();
            try
            {
                var tijelo = await Http.GetStringAsync(Adresa("lista"));
                using var doc = JsonDocument.Parse(tijelo);
                // A response without "tiketi" gives an empty list. If "tiketi" is not an array,
                // EnumerateArray throws and the catch returns the list empty.
                if (!doc.RootElement.TryGetProperty("tiketi", out var niz)) return lista;
                foreach (var k in niz.EnumerateArray())
                {
                    lista.Add(new Tiket
                    {
                        Id = Cijeli(k, "id"),
                        Naslov = Tekst(k, "naslov"),
                        Status = Tekst(k, "status"),
                        Prioritet = Tekst(k, "prioritet"),
                        Prijavio = Tekst(k, "prijavio"),
                        Neprocitano = k.TryGetProperty("neprocitano", out var n) && n.ValueKind == JsonValueKind.True,
                        Kreiran = Datum(k, "kreiran"),
                        Izmjena = Datum(k, "izmjena"),
                    });
                }
            }
            catch { /* bez veze — vrati prazan popis */ }
            return lista;
        }

        /// <summary>
        /// On failure the title and status come back empty, with any messages parsed before the
        /// exception.
        /// </summary>
        public static async Task<(string naslov, string status, List<TiketPoruka> poruke)> Poruke(long tiketId)
        {
            var poruke = new List<TiketPoruka>();
            try
            {
                // The ticket id is appended as a plain number after the query built by Adresa.
                var tijelo = await Http.GetStringAsync(Adresa("poruke") + "&tiketId=" + tiketId);
                using var doc = JsonDocument.Parse(tijelo);
                var k = doc.RootElement;
                if (k.TryGetProperty("poruke", out var niz))
                    foreach (var e in niz.EnumerateArray())
                        poruke.Add(new TiketPoruka
                        {
                            Od = Tekst(e, "od"),
                            Autor = Tekst(e, "autor"),
                            Tekst = Tekst(e, "tekst"),
                            Akcija = Tekst(e, "akcija"),
                            Datum = Datum(e, "datum"),
                        });
                return (Tekst(k, "naslov"), Tekst(k, "status"), poruke);
            }
            catch { return ("", "", poruke); }
        }

        /// <summary>
        /// Follows the same pattern as Lista; any exception yields the notifications collected so
        /// far.
        /// </summary>
        public static async Task<List<Obavijest>> Obavijesti()
        {
            var lista = new List<Obavijest>();
            try
            {
                var tijelo = await Http.GetStringAsync(Adresa("obavijesti"));
                using var doc = JsonDocument.Parse(tijelo);
                if (!doc.RootElement.TryGetProperty("obavijesti", out var niz)) return lista;
                foreach (var k in niz.EnumerateArray())
                    lista.Add(new Obavijest
                    {
                        Id = Cijeli(k, "id"),
                        Naslov = Tekst(k, "naslov"),
                        Tekst = Tekst(k, "tekst"),
                        Akcija = Tekst(k, "akcija"),
                        Datum = Datum(k, "datum"),
                    });
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// The response is never read and every error is ignored, so callers cannot tell whether
        /// the mark was stored. No app field is sent with this request.
        /// </summary>
        public static async Task OznaciProcitano(long obavijestId)
        {
            try
            {
                using var f = new MultipartFormDataContent
                {
                    { new StringContent(Kljuc), "apiKey" },
                    { new StringContent(InstalacijaId), "id" },
                    { new StringContent("procitano"), "akcija" },
                    { new StringContent(obavijestId.ToString()), "obavijestId" },
                };
                // Only disposed, so the connection is released.
                using var _ = await Http.PostAsync(Url, f);
            }
            catch { }
        }

        /// <summary>
        /// Returns unread reply and notification counts. Any failure returns (0, 0), the same as
        /// having nothing unread.
        /// </summary>
        public static async Task<(int odgovori, int obavijesti)> Stanje()
        {
            try
            {
                var tijelo = await Http.GetStringAsync(Adresa("stanje"));
                using var doc = JsonDocument.Parse(tijelo);
                var k = doc.RootElement;
                return ((int)Cijeli(k, "neprocitanihOdgovora"),
                        (int)Cijeli(k, "neprocitanihObavijesti"));
            }
            catch { return (0, 0); }
        }

        /// <summary>
        /// The identifiers are escaped with Uri.EscapeDataString (a space becomes %20). akcija goes
        /// in as given, and only fixed words are passed to it.
        /// </summary>
        private static string Adresa(string akcija) =>
            $"{Url}?akcija={akcija}&id={Uri.EscapeDataString(InstalacijaId)}&app={Uri.EscapeDataString(NazivAplikacije)}&apiKey={Uri.EscapeDataString(Kljuc)}";

        /// <summary>
        /// Zadnjih N linija loga grešaka. Ako on ne postoji, traži stariji
        /// talriNix_greske.log.
        /// </summary>
        private static string ZadnjeLinijeLoga(int koliko = 25)
        {
            try
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                // The log is looked up in the application's base directory under the current app
                // name.
                var putanja = Path.Combine(dir, NazivAplikacije + "_greske.log");

                // Falls back to the older shared log name. When neither file exists, a fixed note
                // is sent instead of log text.
                if (!File.Exists(putanja))
                {
                    var stara = Path.Combine(dir, "talriNix_greske.log");
                    if (File.Exists(stara)) putanja = stara;
                    else return "(log je prazan — nema zabilježenih grešaka)";
                }

                var linije = File.ReadAllLines(putanja);
                // Example: a 100-line log with koliko 25 skips 75 lines; a 10-line log skips 0 and
                // sends all 10.
                var preskoci = Math.Max(0, linije.Length - koliko);
                // Example: if the joined lines reach 9,000 characters, the last 7,500 are kept
                // with "…" in front, giving 7,501 characters.
                var sadrzaj = string.Join(Environment.NewLine, linije.Skip(preskoci));

                // Šalje se najviše zadnjih 7500 znakova.
                if (sadrzaj.Length > 7500) sadrzaj = "…" + sadrzaj[^7500..];
                return sadrzaj;
            }
            catch (Exception ex) { return "(log se nije mogao pročitati: " + ex.Message + ")"; }
        }

        /// <summary>
        /// Returns "" both when the property is missing and when it is not a JSON string, for
        /// example a number.
        /// </summary>
        private static string Tekst(JsonElement e, string ime) =>
            e.TryGetProperty(ime, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        /// <summary>
        /// GetInt64 throws for fractional or out-of-range numbers, and the exception reaches the
        /// calling method's catch.
        /// </summary>
        private static long Cijeli(JsonElement e, string ime) =>
            e.TryGetProperty(ime, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : 0;
        /// <summary>
        /// Parses the string with the current culture's rules; anything unparseable becomes
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime Datum(JsonElement e, string ime) =>
            DateTime.TryParse(Tekst(e, ime), out var d) ? d : DateTime.MinValue;

        /// <summary>
        /// Runs once, before the first use of any member, so Http is set before every request.
        /// </summary>
        static PodrskaService()
        {
            // Redirects are not followed. GetStringAsync throws on a non-success status, so a 3xx
            // leaves a read method empty, while PostAsync returns the 3xx response to be parsed.
            Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                // When a request passes 45 seconds it is cancelled with an exception, which each
                // method's catch handles.
                Timeout = TimeSpan.FromSeconds(45),
            };
        }
    }
}
