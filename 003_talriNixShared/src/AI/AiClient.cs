/*
 * Sends one to five page files (images or PDF) of a single document to the server's /ai.php in one
 * multipart POST, with the field vrsta set to FAKTURA, TROSAK or IZVOD, and turns the JSON reply
 * into a result object. Each public Procitaj* overload goes through PosaljiSlike, which checks
 * page count, file sizes, the API key and the installation id before sending, and returns either
 * an error text or the response body with its HTTP status. The matching Parsiraj* method then
 * reads the body through the helpers Tekst, Cijeli, Broj and Datum, which never throw on missing
 * fields and fill in defaults. SpojiRezultate joins invoice results that were read separately into
 * one result. All requests go through one static HttpClient, and the server address and key come
 * from LicencaService.
 */
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using talriNix.Shared.Licensing;

namespace talriNix.Shared.AI;

/// <summary>
/// Čitanje dokumenata na OBROTIA serveru. Jedna ruta (POST /ai.php) za sve vrste – razlikuje ih
/// samo polje <c>vrsta</c>.
///
/// HTTP klijent je zajednički za cijeli proces.
/// </summary>
public static class AiClient
{
    /// <summary>
    /// One instance serves every request in the process, so its handler settings and timeout apply
    /// to all three document kinds.
    /// </summary>
    private static readonly HttpClient Http;
    static AiClient()
    {
        // Automatsko praćenje 30x je namjerno isključeno: .NET na 301/302/303 zamjenjuje POST
        // sa GET-om i baca tijelo. Preusmjerenje se zato javlja kao greška.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            // When the eight minutes pass, PostAsync throws TaskCanceledException, which
            // PosaljiSlike turns into the "did not respond in time" message.
            Timeout = TimeSpan.FromMinutes(8),
        };
    }

    /// <summary>Najveća veličina jedne strane, broj strana i ukupna veličina jednog dokumenta.</summary>
    public const long MaxVelicina = 12L * 1024 * 1024;   // 12 MB po strani
    /// <summary>
    /// Checked before any file is touched, so six paths are rejected at once without reading a
    /// single file.
    /// </summary>
    public const int MaxStrana = 5;
    /// <summary>
    /// A separate limit from MaxVelicina: five pages of 7 MB each pass the per-page check (7 ≤ 12)
    /// but add up to 35 MB, which is more than 30 MB and is rejected.
    /// </summary>
    public const long MaxUkupno = 30L * 1024 * 1024;     // 30 MB ukupno

    /// <summary>
    /// These are the extensions MimeTip maps; .jpg and .jpeg reach its default image/jpeg branch.
    /// </summary>
    public static readonly string[] PodrzaniFormati = { ".jpg", ".jpeg", ".png", ".webp", ".pdf" };

    private static string ServerUrl => LicencaService.ServerUrl;
    private static string ApiKljuc => LicencaService.ApiKljuc;

    // Adresa i ključ se čitaju svaki put ispočetka iz licence.

    public static Task<AiRezultat> ProcitajFakturu(string putanjaSlike)
        => ProcitajFakturu(new[] { putanjaSlike });

    /// <summary>
    /// Sve strane dolaze u JEDNOM zahtjevu i čine JEDAN dokument.
    /// </summary>
    public static async Task<AiRezultat> ProcitajFakturu(IList<string> putanje)
    {
        (string? tekst, string? greska, bool httpOk, int httpKod) = await PosaljiSlike(putanje, "FAKTURA");
        // When greska is set no response body exists, so parsing is skipped and the message goes
        // straight into Poruka.
        if (greska != null)
            return new AiRezultat { Uspjeh = false, Poruka = greska };

        // tekst is non-null here because PosaljiSlike returns the body whenever greska is null;
        // the status lets the parser pick a fallback message.
        return ParsirajFakturu(tekst!, httpOk, httpKod);
    }

    /// <summary>
    /// Same flow as the invoice overloads, but with vrsta TROSAK and the expense parser.
    /// </summary>
    public static Task<AiTroskovRezultat> ProcitajTrosak(string putanjaSlike)
        => ProcitajTrosak(new[] { putanjaSlike });

    public static async Task<AiTroskovRezultat> ProcitajTrosak(IList<string> putanje)
    {
        (string? tekst, string? greska, bool httpOk, int httpKod) = await PosaljiSlike(putanje, "TROSAK");
        // Same early return as for invoices: a send failure never reaches JSON parsing.
        if (greska != null)
            return new AiTroskovRezultat { Uspjeh = false, Poruka = greska };

        return ParsirajTrosak(tekst!, httpOk, httpKod);
    }

    public static Task<AiIzvodRezultat> ProcitajIzvod(string putanjaSlike)
        => ProcitajIzvod(new[] { putanjaSlike });

    /// <summary>
    /// Same flow with vrsta IZVOD and the bank statement parser.
    /// </summary>
    public static async Task<AiIzvodRezultat> ProcitajIzvod(IList<string> putanje)
    {
        (string? tekst, string? greska, bool httpOk, int httpKod) = await PosaljiSlike(putanje, "IZVOD");
        if (greska != null)
            return new AiIzvodRezultat { Uspjeh = false, Poruka = greska };

        return ParsirajIzvod(tekst!, httpOk, httpKod);
    }

    // ---------------- HTTP ----------------

    /// <summary>
    /// Šalje jedan ili više fajlova u istom dokumentu.
    /// </summary>
    /// <returns>
    /// <c>Greska</c> različita od null ⇒ zahtjev nije poslan ili nije dobio odgovor (nema fajla,
    /// prevelik fajl, nema ključa ili instalacije, preusmjerenje, greška veze).
    /// Inače <c>Tekst</c> je tijelo odgovora, <c>HttpOk</c> i <c>HttpKod</c> su njegov HTTP status.
    /// </returns>
    private static async Task<(string? Tekst, string? Greska, bool HttpOk, int HttpKod)> PosaljiSlike(IList<string> putanje, string vrsta)
    {
        // A null or empty list is reported before any disk or network access.
        if (putanje == null || putanje.Count == 0)
            return (null, "Nijedna slika nije odabrana.", false, 0);
        if (putanje.Count > MaxStrana)
            return (null, $"Najviše {MaxStrana} strana po dokumentu.", false, 0);

        // Sve se provjerava prije slanja.
        long ukupno = 0;
        // The first file that fails stops the loop and is named in the message; its size counts
        // toward the total only after it passes the per-page check.
        foreach (string p in putanje)
        {
            if (!File.Exists(p))
                return (null, "Fajl ne postoji: " + p, false, 0);

            var fi = new FileInfo(p);
            // The message divides by 1024 twice, so 12 MB is shown as "12".
            if (fi.Length > MaxVelicina)
                return (null, $"„{fi.Name}“ je veći od {MaxVelicina / 1024 / 1024} MB.", false, 0);

            ukupno += fi.Length;
        }
        if (ukupno > MaxUkupno)
            return (null, $"Sve strane zajedno prelaze {MaxUkupno / 1024 / 1024} MB.", false, 0);

        // The key is checked after the files, so a missing file is reported before a missing key.
        if (string.IsNullOrWhiteSpace(ApiKljuc))
            return (null, $"API ključ OBROTIA servera nije podešen.", false, 0);

        // Both licence calls run before instalacija_id is read from settings, so that read sees
        // whatever they leave there; if the id is empty, nothing is sent.
        LicencaService.OsvjeziInstalacijaId();
        LicencaService.PokusajProvjeru();
        string instId = LicencaSettings.Get("instalacija_id", "");
        if (string.IsNullOrWhiteSpace(instId))
            return (null, "Instalacija nije registrovana.", false, 0);

        try
        {
            // The using disposes the form and every part added to it once the method leaves the
            // try block.
            using var zahtjev = new MultipartFormDataContent();
            zahtjev.Add(new StringContent(instId), "id");
            zahtjev.Add(new StringContent(ApiKljuc), "apiKey");
            zahtjev.Add(new StringContent("talriNix"), "app");
            zahtjev.Add(new StringContent(vrsta), "vrsta");

            // Jedna strana ide kao „slika", više strana kao „slika[]".
            string imePolja = putanje.Count > 1 ? "slika[]" : "slika";
            // Each file is read whole into memory; the limits checked above bound the total at 30
            // MB.
            foreach (string p in putanje)
            {
                var sadrzaj = new ByteArrayContent(await File.ReadAllBytesAsync(p));
                // The content type comes from the extension only, not from the file's bytes.
                sadrzaj.Headers.ContentType = new MediaTypeHeaderValue(MimeTip(p));
                // Only the file name, without its folder, is sent as the part's file name.
                zahtjev.Add(sadrzaj, imePolja, Path.GetFileName(p));
            }

            using HttpResponseMessage odgovor = await Http.PostAsync(ServerUrl + "/ai.php", zahtjev);
            // Because redirects are not followed, any 3xx, such as 301 or 308, ends up here with
            // HttpKod 0 and no body.
            if ((int)odgovor.StatusCode is >= 300 and < 400)
            {
                string lokacija = odgovor.Headers.Location?.ToString() ?? "(nepoznata)";
                return (null, "Server preusmjerava zahtjev na " + lokacija + ". "
                    + "Provjeri ServerUrl.", false, 0);
            }
            // A non-2xx reply still returns its body, with HttpOk false; the parser reads the JSON
            // "success" field and uses the status only for a fallback message.
            return (await odgovor.Content.ReadAsStringAsync(), null, odgovor.IsSuccessStatusCode, (int)odgovor.StatusCode);
        }
        catch (TaskCanceledException)
        {
            // A timeout from the eight-minute limit lands here.
            return (null, "Server nije odgovorio na vrijeme.", false, 0);
        }
        catch (HttpRequestException ex)
        {
            // Connection failures such as a name that can't be resolved or a refused connection
            // land here.
            return (null, "Nema veze sa serverom: " + ex.Message, false, 0);
        }
        catch (Exception ex)
        {
            // Any other exception thrown inside the try block, such as an IOException while
            // reading a file, becomes a generic message instead of reaching the caller.
            return (null, "Greška: " + ex.Message, false, 0);
        }
    }

    private static string MimeTip(string putanja)
    {
        // The lower-casing makes matching case-insensitive: "SCAN.PNG" gives image/png, and .jpg,
        // .jpeg or any unknown extension gives image/jpeg.
        switch (Path.GetExtension(putanja).ToLowerInvariant())
        {
            case ".png":
                return "image/png";
            case ".webp":
                return "image/webp";
            case ".pdf":
                return "application/pdf";
            default:
                return "image/jpeg";
        }
    }

    // ---------------- parsiranje ----------------

    private static AiRezultat ParsirajFakturu(string tekst, bool httpOk, int httpKod)
    {
        try
        {
            // Invalid JSON throws JsonException, which is caught at the end; every value is copied
            // into the result before the document is disposed.
            using var doc = JsonDocument.Parse(tekst);
            var korijen = doc.RootElement;

            // Only a JSON true literal counts as success, so "true" as a string or 1 is a failure;
            // quota and usage fields are read even on failure, so the caller sees them for a
            // rejected request too.
            var r = new AiRezultat
            {
                Uspjeh = korijen.TryGetProperty("success", out var suc) && suc.ValueKind == JsonValueKind.True,
                Kod = Tekst(korijen, "kod"),
                Poruka = Tekst(korijen, "poruka"),
                Napomene = Tekst(korijen, "napomene"),
                Model = Tekst(korijen, "model"),
                Paket = Tekst(korijen, "paket"),
                TrajanjeMs = Cijeli(korijen, "trajanjeMs"),
                BrojStrana = Cijeli(korijen, "brojStrana"),
                Potroseno = Cijeli(korijen, "potroseno"),
                Limit = Cijeli(korijen, "limit"),
                PrekoKvote = korijen.TryGetProperty("prekoKvote", out var og) && og.ValueKind == JsonValueKind.True,
            };

            // Preostalo stays null when the field is missing or not a number, which keeps
            // "unknown" apart from 0.
            if (korijen.TryGetProperty("preostalo", out var pre) && pre.ValueKind == JsonValueKind.Number)
                r.Preostalo = pre.GetInt32();

            // On failure the document fields are skipped; an empty poruka is filled from the
            // status, so 200 with success false gives "odbio" and 500 gives "vratio grešku".
            if (!r.Uspjeh)
            {
                if (string.IsNullOrWhiteSpace(r.Poruka))
                    r.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                return r;
            }

            // Dobavljac and Faktura stay null when the field is missing or is not an object.
            if (korijen.TryGetProperty("dobavljac", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                r.Dobavljac = new AiDobavljac
                {
                    Naziv = Tekst(d, "naziv"),
                    Adresa = Tekst(d, "adresa"),
                    Idb = Tekst(d, "idb"),
                    Pdv = Tekst(d, "pdv"),
                };
            }

            if (korijen.TryGetProperty("faktura", out var f) && f.ValueKind == JsonValueKind.Object)
            {
                r.Faktura = new AiZaglavljeFakture
                {
                    Broj = Tekst(f, "broj"),
                    Datum = Datum(f, "datum"),
                    DatumValute = Datum(f, "datumValute"),
                    UkupnoBezPdv = Broj(f, "ukupnoBezPdv"),
                    UkupnoPdv = Broj(f, "ukupnoPdv"),
                    UkupnoSaPdv = Broj(f, "ukupnoSaPdv"),
                };
            }

            if (korijen.TryGetProperty("stavke", out var stavke) && stavke.ValueKind == JsonValueKind.Array)
            {
                // Counts array positions from 1; it is used only when an item has no redniBroj of
                // its own.
                int broj = 1;
                foreach (var s in stavke.EnumerateArray())
                {
                    var st = new AiStavka
                    {
                        RedniBroj = Cijeli(s, "redniBroj"),
                        Naziv = Tekst(s, "naziv"),
                        Barkod = Tekst(s, "barkod"),
                        SifraDobavljaca = Tekst(s, "sifraDobavljaca"),
                        Jm = Tekst(s, "jm"),
                        Kolicina = Broj(s, "kolicina"),
                        CijenaBezPdv = Broj(s, "cijenaBezPdv"),
                        RabatProcenat = Broj(s, "rabatProcenat"),
                        CijenaNakonRabata = Broj(s, "cijenaNakonRabata"),
                        PdvStopa = Broj(s, "pdvStopa"),
                        IznosBezPdv = Broj(s, "iznosBezPdv"),
                    };
                    // Broj returns 0 for missing fields and overwrites the class defaults, so they
                    // are put back here: a third item with no redniBroj, jm, kolicina or pdvStopa
                    // and a cijenaBezPdv of 10 becomes RedniBroj 3, "kom", 1, 17. An item with a
                    // price of 0 keeps PdvStopa 0.
                    if (st.RedniBroj == 0) st.RedniBroj = broj;
                    if (string.IsNullOrWhiteSpace(st.Jm)) st.Jm = "kom";
                    if (st.Kolicina == 0) st.Kolicina = 1;
                    if (st.PdvStopa == 0 && st.CijenaBezPdv > 0) st.PdvStopa = 17;
                    r.Stavke.Add(st);
                    broj++;
                }
            }

            return r;
        }
        catch (JsonException)
        {
            // This covers replies such as an HTML error page; the message carries the HTTP code
            // and the start of the body.
            return new AiRezultat { Uspjeh = false, Poruka = PorukaZaNeispravanJson(tekst, httpKod) };
        }
    }

    private static AiTroskovRezultat ParsirajTrosak(string tekst, bool httpOk, int httpKod)
    {
        try
        {
            using var doc = JsonDocument.Parse(tekst);
            var korijen = doc.RootElement;

            // Unlike the invoice parser, no quota or package fields are read for expenses.
            var r = new AiTroskovRezultat
            {
                Uspjeh = korijen.TryGetProperty("success", out var suc) && suc.ValueKind == JsonValueKind.True,
                Poruka = Tekst(korijen, "poruka"),
                Napomene = Tekst(korijen, "napomene"),
                Model = Tekst(korijen, "model"),
                TrajanjeMs = Cijeli(korijen, "trajanjeMs"),
            };

            if (!r.Uspjeh)
            {
                if (string.IsNullOrWhiteSpace(r.Poruka))
                    r.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                return r;
            }

            if (korijen.TryGetProperty("dobavljac", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                r.Dobavljac = new AiDobavljac
                {
                    Naziv = Tekst(d, "naziv"),
                    Adresa = Tekst(d, "adresa"),
                    Idb = Tekst(d, "idb"),
                    Pdv = Tekst(d, "pdv"),
                };
            }

            if (korijen.TryGetProperty("faktura", out var f) && f.ValueKind == JsonValueKind.Object)
            {
                // DatumValute is not read for expenses and stays null.
                r.Faktura = new AiZaglavljeFakture
                {
                    Broj = Tekst(f, "broj"),
                    Datum = Datum(f, "datum"),
                    UkupnoBezPdv = Broj(f, "ukupnoBezPdv"),
                    UkupnoPdv = Broj(f, "ukupnoPdv"),
                    UkupnoSaPdv = Broj(f, "ukupnoSaPdv"),
                };
            }

            if (korijen.TryGetProperty("stavke", out var stavke) && stavke.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in stavke.EnumerateArray())
                {
                    var st = new AiStavkaTroska
                    {
                        Opis = Tekst(s, "opis"),
                        Kategorija = Tekst(s, "kategorija"),
                        IznosSaPdv = Broj(s, "iznosSaPdv"),
                        PdvStopa = Broj(s, "pdvStopa"),
                    };
                    // A missing category becomes OSTALO, and a 0 rate becomes 17 only when the
                    // amount is positive, the same rule as for invoice items.
                    if (string.IsNullOrWhiteSpace(st.Kategorija)) st.Kategorija = "OSTALO";
                    if (st.PdvStopa == 0 && st.IznosSaPdv > 0) st.PdvStopa = 17;
                    r.Stavke.Add(st);
                }
            }

            return r;
        }
        catch (JsonException)
        {
            return new AiTroskovRezultat { Uspjeh = false, Poruka = PorukaZaNeispravanJson(tekst, httpKod) };
        }
    }

    private static AiIzvodRezultat ParsirajIzvod(string tekst, bool httpOk, int httpKod)
    {
        try
        {
            using var doc = JsonDocument.Parse(tekst);
            var korijen = doc.RootElement;

            // Banka and RacunFirme are read before the success check, so they are filled in on
            // failure too.
            var r = new AiIzvodRezultat
            {
                Uspjeh = korijen.TryGetProperty("success", out var suc) && suc.ValueKind == JsonValueKind.True,
                Poruka = Tekst(korijen, "poruka"),
                Napomene = Tekst(korijen, "napomene"),
                Model = Tekst(korijen, "model"),
                TrajanjeMs = Cijeli(korijen, "trajanjeMs"),
                Banka = Tekst(korijen, "banka"),
                RacunFirme = Tekst(korijen, "racun_firme"),
            };

            if (!r.Uspjeh)
            {
                if (string.IsNullOrWhiteSpace(r.Poruka))
                    r.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                return r;
            }

            // When izvod_info is missing, the statement number, date and balances keep their
            // defaults (empty, null, 0).
            if (korijen.TryGetProperty("izvod_info", out var info) && info.ValueKind == JsonValueKind.Object)
            {
                r.BrojIzvoda = Tekst(info, "broj_izvoda");
                r.DatumIzvoda = Datum(info, "datum_izvoda");
                r.PocetnoStanje = Broj(info, "pocetno_stanje");
                r.KrajnjeStanje = Broj(info, "krajnje_stanje");
            }

            if (korijen.TryGetProperty("transakcije", out var trs) && trs.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in trs.EnumerateArray())
                {
                    // Iznos is kept as the server sent it; Tip defaults to UPLATA when missing and
                    // is upper-cased otherwise, so "isplata" becomes "ISPLATA".
                    r.Transakcije.Add(new AiTransakcija
                    {
                        Datum = Datum(t, "datum"),
                        Opis = Tekst(t, "opis"),
                        Iznos = Broj(t, "iznos"),
                        Tip = string.IsNullOrWhiteSpace(Tekst(t, "tip")) ? "UPLATA" : Tekst(t, "tip").ToUpperInvariant(),
                        Racun = Tekst(t, "racun"),
                    });
                }
            }

            return r;
        }
        catch (JsonException)
        {
            return new AiIzvodRezultat { Uspjeh = false, Poruka = PorukaZaNeispravanJson(tekst, httpKod) };
        }
    }

    private static string PorukaZaNeispravanJson(string tekst, int httpKod)
    {
        // Line breaks become spaces, and the text is cut to 400 characters plus "…" (a
        // 1000-character HTML page shows its first 400); an empty body shows a placeholder.
        string uJednomRedu = (tekst ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (uJednomRedu.Length > 400) uJednomRedu = uJednomRedu[..400] + "…";
        if (uJednomRedu.Length == 0) uJednomRedu = "(prazan odgovor)";
        return $"Server je vratio odgovor koji nije JSON (HTTP {httpKod}).\n\n{uJednomRedu}";
    }

    /// <summary>
    /// Spaja rezultate više strana u jedan. Stavke dobijaju nove redne brojeve, a vrijeme
    /// čitanja se sabira.
    /// </summary>
    public static AiRezultat SpojiRezultate(List<AiRezultat> rezultati)
    {
        // One failed page fails the whole merge, and the message names the first one by its
        // 1-based position: if the third entry failed, it reads "Strana 3: …".
        var neuspjeli = rezultati.Where(r => !r.Uspjeh).ToList();
        if (neuspjeli.Count > 0)
            return new AiRezultat { Uspjeh = false, Poruka = "Strana " + (rezultati.IndexOf(neuspjeli[0]) + 1) + ": " + neuspjeli[0].Poruka };

        // Supplier comes from the first page with a non-empty supplier name and the header from
        // the first page that has one; models are de-duplicated into "A + B"; notes are tagged
        // like "[strana 2] …". An empty list gives success with no items.
        var izlaz = new AiRezultat
        {
            Uspjeh = true,
            Dobavljac = rezultati.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Dobavljac?.Naziv))?.Dobavljac,
            Faktura = rezultati.FirstOrDefault(r => r.Faktura != null)?.Faktura,
            Model = string.Join(" + ", rezultati.Select(r => r.Model).Distinct()),
            TrajanjeMs = rezultati.Sum(r => r.TrajanjeMs),
            BrojStrana = rezultati.Count,
            Napomene = string.Join("  ", rezultati.Select((r, i) => new { r, i })
                .Where(x => !string.IsNullOrWhiteSpace(x.r.Napomene))
                .Select(x => $"[strana {x.i + 1}] {x.r.Napomene}")),
        };

        // Potrošnju i status uzima zadnja strana.
        var zadnji = rezultati.LastOrDefault();
        // zadnji is null only for an empty list, in which case the quota fields keep their
        // defaults.
        if (zadnji != null)
        {
            izlaz.Potroseno = zadnji.Potroseno;
            izlaz.Limit = zadnji.Limit;
            izlaz.Preostalo = zadnji.Preostalo;
            izlaz.PrekoKvote = zadnji.PrekoKvote;
            izlaz.Paket = zadnji.Paket;
        }

        // The same AiStavka objects are renumbered and moved over, so the input results see the
        // new numbers too: pages with 3 and 2 items give 1 to 5.
        int redniBroj = 1;
        foreach (var r in rezultati)
            foreach (var t in r.Stavke)
            {
                t.RedniBroj = redniBroj++;
                izlaz.Stavke.Add(t);
            }

        return izlaz;
    }

    // ---------------- JSON polje ----------------

    private static string Tekst(JsonElement e, string ime)
        => e.TryGetProperty(ime, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

    /// <summary>
    /// Only a JSON number counts; a quoted "5" or a missing field gives 0.
    /// </summary>
    private static int Cijeli(JsonElement e, string ime)
        => e.TryGetProperty(ime, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Broj dolazi kao JSON number ili kao tekst; u tekstu se zarez čita kao decimala, a kad ima
    /// i zareza i tačke, tačka je grupisanje.
    /// </summary>
    private static decimal Broj(JsonElement e, string ime)
    {
        // Worked cases: "1.234,56" becomes 1234.56, "12,5" becomes 12.5, "1 000" becomes 1000,
        // "1.234" (no comma) is read as 1.234, and text that can't be parsed gives 0.
        if (!e.TryGetProperty(ime, out var v)) return 0m;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDecimal();
        if (v.ValueKind != JsonValueKind.String) return 0m;

        string s = (v.GetString() ?? "").Trim().Replace(" ", "");
        if (s.Length == 0) return 0m;

        if (s.Contains(',') && s.Contains('.'))
            s = s.Replace(".", "").Replace(',', '.');
        else if (s.Contains(','))
            s = s.Replace(',', '.');

        return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
    }

    /// <summary>
    /// Takes the string field and parses it with the current culture; a missing, non-string or
    /// unparseable value gives null.
    /// </summary>
    private static DateTime? Datum(JsonElement e, string ime)
        => DateTime.TryParse(Tekst(e, ime), out DateTime d) ? d : null;
}

// -------------------------------------------------------------------------
// Rezultat
// -------------------------------------------------------------------------

public class AiDobavljac
{
    public string Naziv { get; set; } = "";
    public string Adresa { get; set; } = "";
    public string Idb { get; set; } = "";
    public string Pdv { get; set; } = "";
}

/// <summary>
/// Shared by invoices and expenses; the expense parser never sets DatumValute.
/// </summary>
public class AiZaglavljeFakture
{
    public string Broj { get; set; } = "";
    public DateTime? Datum { get; set; }
    public DateTime? DatumValute { get; set; }
    public decimal UkupnoBezPdv { get; set; }
    public decimal UkupnoPdv { get; set; }
    public decimal UkupnoSaPdv { get; set; }
}

/// <summary>
/// The "kom" and 17 defaults apply only to items built directly, since the parser overwrites them;
/// CijenaZaKalkulaciju gives 8 for a discounted price of 8 and a base price of 10, and gives 10
/// when the discounted price is 0.
/// </summary>
public class AiStavka
{
    public int RedniBroj { get; set; }
    public string Naziv { get; set; } = "";
    public string Barkod { get; set; } = "";
    public string SifraDobavljaca { get; set; } = "";
    public string Jm { get; set; } = "kom";
    public decimal Kolicina { get; set; }
    public decimal CijenaBezPdv { get; set; }
    public decimal RabatProcenat { get; set; }
    public decimal CijenaNakonRabata { get; set; }
    public decimal PdvStopa { get; set; } = 17;
    public decimal IznosBezPdv { get; set; }

    /// <summary>
    /// Uzima se cijena nakon rabata kad postoji, inače osnovna.
    /// </summary>
    public decimal CijenaZaKalkulaciju => CijenaNakonRabata > 0 ? CijenaNakonRabata : CijenaBezPdv;
}

/// <summary>
/// In merged results BrojStrana is the number of pages merged and the quota fields come from the
/// last page.
/// </summary>
public class AiRezultat
{
    public bool Uspjeh { get; set; }
    public string Kod { get; set; } = "";
    public string Poruka { get; set; } = "";
    public AiDobavljac? Dobavljac { get; set; }
    public AiZaglavljeFakture? Faktura { get; set; }
    public List<AiStavka> Stavke { get; set; } = new();
    public string Napomene { get; set; } = "";
    public string Model { get; set; } = "";
    public string Paket { get; set; } = "";
    public int TrajanjeMs { get; set; }
    public int Potroseno { get; set; }
    public int BrojStrana { get; set; }
    public int Limit { get; set; }
    /// <summary>
    /// null means the server sent no number for it.
    /// </summary>
    public int? Preostalo { get; set; }
    public bool PrekoKvote { get; set; }
}

/// <summary>
/// The OSTALO and 17 defaults apply only to items built directly; the parser sets them again when
/// they are missing.
/// </summary>
public class AiStavkaTroska
{
    public string Opis { get; set; } = "";
    public string Kategorija { get; set; } = "OSTALO";
    public decimal IznosSaPdv { get; set; }
    public decimal PdvStopa { get; set; } = 17;
}

public class AiTroskovRezultat
{
    public bool Uspjeh { get; set; }
    public string Poruka { get; set; } = "";
    public AiDobavljac? Dobavljac { get; set; }
    public AiZaglavljeFakture? Faktura { get; set; }
    public List<AiStavkaTroska> Stavke { get; set; } = new();
    public string Napomene { get; set; } = "";
    public string Model { get; set; } = "";
    public int TrajanjeMs { get; set; }
}

/// <summary>
/// Tip is upper-case when it comes from the parser, with UPLATA as the default.
/// </summary>
public class AiTransakcija
{
    public DateTime? Datum { get; set; }
    public string Opis { get; set; } = "";
    public decimal Iznos { get; set; }
    public string Tip { get; set; } = "UPLATA";
    public string Racun { get; set; } = "";
}

/// <summary>
/// Banka and RacunFirme may be filled in even when Uspjeh is false.
/// </summary>
public class AiIzvodRezultat
{
    public bool Uspjeh { get; set; }
    public string Poruka { get; set; } = "";
    public string Banka { get; set; } = "";
    public string RacunFirme { get; set; } = "";
    public string BrojIzvoda { get; set; } = "";
    public DateTime? DatumIzvoda { get; set; }
    public decimal PocetnoStanje { get; set; }
    public decimal KrajnjeStanje { get; set; }
    public List<AiTransakcija> Transakcije { get; set; } = new();
    public string Napomene { get; set; } = "";
    public string Model { get; set; } = "";
    public int TrajanjeMs { get; set; }
}
