/*
 * Sends one to five document pages (images or PDFs) to ai.php on the server at
 * LicencaService.ServerUrl as a multipart POST, then turns the JSON reply into typed results for
 * supplier invoices, expense bills or bank statements. Each public Procitaj* overload goes through
 * PosaljiSlike. PosaljiSlike checks page count, per-file and total size, the API key and the
 * installation id before uploading. Validation and transport failures come back as an error
 * string, not an exception. The matching Parsiraj* method then reads the reply through lenient
 * helpers that use empty strings, zeros or null for missing or mistyped fields. SpojiRezultate
 * merges invoice results read page by page into one draft.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using NorneRia.Helpers;

namespace NorneRia.AI
{
    /// <summary>
    /// Klijent za server/ai.php — AI čitanje dokumenata (faktura/račun dobavljača).
    /// Potroši KVOTU firme, ne krediti.
    /// </summary>
    public static class AiClient
    {
        /// <summary>
        /// One HttpClient is shared by all calls. Redirects are turned off so that a 3xx reply
        /// reaches PosaljiSlike, which reports it instead of quietly losing the multipart body.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            // Ne pratimo preusmjeravanja — ona šalju slici HTTP GET na novu adresu,
            // multipart nestane, a server vrati ‘Prazan zahtjev’. Bolje je znati da se preusmjerava.
            AllowAutoRedirect = false
        })
        {
            // Eight minutes leaves room for slow reading of up to five large pages. When it runs
            // out, the request surfaces as a TaskCanceledException, which PosaljiSlike catches.
            Timeout = TimeSpan.FromMinutes(8)
        };

        /// <summary>
        /// The server address and API key are read from LicencaService on every access and are not
        /// cached in this class.
        /// </summary>
        private static string ServerUrl { get { return LicencaService.ServerUrl; } }
        private static string ApiKljuc { get { return LicencaService.ApiKljuc; } }

        // Slanje milion MB-a besmisleno i za veliki skener FHD/2K slike su 2-5 MB.
        public const long MaxVelicina = 12L * 1024 * 1024;
        // Dokument može imati više strana, ali ne beskonačno.
        public const int MaxStrana = 5;
        /// <summary>
        /// The combined limit is lower than five pages at the per-page maximum would allow (5 × 12
        /// MB = 60 MB), so both checks are needed.
        /// </summary>
        public const long MaxUkupno = 30L * 1024 * 1024;
        /// <summary>
        /// MimeTip names a type for .png, .webp and .pdf. The .jpg and .jpeg entries fall to its
        /// image/jpeg default.
        /// </summary>
        public static readonly string[] PodrzaniFormati =
            { ".jpg", ".jpeg", ".png", ".webp", ".pdf" };

        /// <summary>
        /// Single-page overload: it wraps the path in a one-element array so the same validation
        /// and upload path runs.
        /// </summary>
        public static Task<AiRezultat> ProcitajFakturu(string putanjaSlike)
        {
            return ProcitajFakturu(new[] { putanjaSlike });
        }

        /// <summary>Faktura na više strana — više slika u jednom zahtjevu.</summary>
        public static async Task<AiRezultat> ProcitajFakturu(IList<string> putanje)
        {
            // A non-null greska means nothing usable came back (a validation, redirect or
            // transport failure), so parsing is skipped.
            var odgovor = await PosaljiSlike(putanje, "FAKTURA");
            if (odgovor.greska != null)
                return new AiRezultat { Uspjeh = false, Poruka = odgovor.greska };

            // The HTTP status only shapes messages. A body that is valid JSON is parsed even on a
            // non-2xx status, so the server's own poruka is shown.
            return ParsirajFakturu(odgovor.json, odgovor.httpOk, odgovor.httpKod);
        }

        public static Task<AiTroskovRezultat> ProcitajTrosak(string putanjaSlike)
        {
            return ProcitajTrosak(new[] { putanjaSlike });
        }

        /// <summary>Račun za struju/internet/kiriju/tržni centar — više slika u jednom zahtjevu.</summary>
        public static async Task<AiTroskovRezultat> ProcitajTrosak(IList<string> putanje)
        {
            // Same flow as the invoice path. Vrsta TROSAK tells the server which kind of document
            // to extract.
            var odgovor = await PosaljiSlike(putanje, "TROSAK");
            if (odgovor.greska != null)
                return new AiTroskovRezultat { Uspjeh = false, Poruka = odgovor.greska };

            return ParsirajTrosak(odgovor.json, odgovor.httpOk, odgovor.httpKod);
        }

        public static Task<AiIzvodRezultat> ProcitajIzvod(string putanjaSlike)
        {
            return ProcitajIzvod(new[] { putanjaSlike });
        }

        /// <summary>Bankovni izvod (PDF/JPG) — transakcije.</summary>
        public static async Task<AiIzvodRezultat> ProcitajIzvod(IList<string> putanje)
        {
            // IZVOD selects bank-statement extraction, and ParsirajIzvod reads the reply into
            // transactions.
            var odgovor = await PosaljiSlike(putanje, "IZVOD");
            if (odgovor.greska != null)
                return new AiIzvodRezultat { Uspjeh = false, Poruka = odgovor.greska };

            return ParsirajIzvod(odgovor.json, odgovor.httpOk, odgovor.httpKod);
        }

        /// <summary>
        /// Returns a tuple in which exactly one of json or greska is set. httpOk and httpKod carry
        /// the response status only when json is present; every error return has false and 0.
        /// </summary>
        private static async Task<(string json, string greska, bool httpOk, int httpKod)> PosaljiSlike(
            IList<string> putanje, string vrsta)
        {
            if (putanje == null || putanje.Count == 0)
                return (null, "Nijedna slika nije odabrana.", false, 0);

            // Checked before the disk is touched, so six paths are rejected without reading any
            // file.
            if (putanje.Count > MaxStrana)
                return (null, $"Najviše {MaxStrana} strana po dokumentu, a odabrano je {putanje.Count}.", false, 0);

            long ukupno = 0;
            foreach (var p in putanje)
            {
                // Files are checked in list order, and the first missing or oversized one stops
                // validation. Only files that pass are added to the running total.
                if (!File.Exists(p))
                    return (null, "Fajl ne postoji: " + p, false, 0);
                var fi = new FileInfo(p);
                // The MB figure in the message is whole mebibytes rounded down by integer
                // division; for example, 13,631,488 bytes shows as 13.
                if (fi.Length > MaxVelicina)
                    return (null, $"„{fi.Name}“ je {fi.Length / 1024 / 1024} MB, a dozvoljeno je do 12 MB po strani — " +
                                  "smanji rezoluciju na telefonu ili slikaj ponovo.", false, 0);
                ukupno += fi.Length;
            }
            // The total is checked only after every file has passed on its own. For example, three
            // 11 MB pages pass each per-page check, but their 33 MB total fails here.
            if (ukupno > MaxUkupno)
                return (null, $"Sve strane zajedno su {ukupno / 1024 / 1024} MB, a dozvoljeno je do 30 MB.", false, 0);
            // The key and installation id are checked after the files, so file problems are
            // reported first.
            if (string.IsNullOrWhiteSpace(ApiKljuc))
                return (null, "Tajni ključ nije upisan u LicencaService.cs — AI bez njega ne može raditi.", false, 0);

            // Called before instalacija_id is read from LicencaSettings. An empty id afterwards
            // stops the upload.
            LicencaService.PokusajProvjeru();
            string instalacijaId = LicencaSettings.Get("instalacija_id", "");
            if (string.IsNullOrWhiteSpace(instalacijaId))
                return (null, "talriNix installation_id nije pronađen. Pokrenite glavni talriNix i prijavite se, pa ponovo otvorite Glavnu knjigu.", false, 0);

            try
            {
                // Disposing the multipart content at the end of the using block also disposes
                // every part added to it.
                using (var sadrzaj = new MultipartFormDataContent())
                {
                    // These text fields identify the installation, key, app and document kind.
                    // Vrsta is FAKTURA, TROSAK or IZVOD, as passed by the callers above.
                    sadrzaj.Add(new StringContent(instalacijaId), "id");
                    sadrzaj.Add(new StringContent(ApiKljuc), "apiKey");
                    sadrzaj.Add(new StringContent("talriNix"), "app");
                    sadrzaj.Add(new StringContent(vrsta), "vrsta");

                    // PHP razumije i ime[] i ime kao niz — šaljemo [] da je namjera očita.
                    string imePolja = putanje.Count > 1 ? "slika[]" : "slika";

                    // Every page uses the same field name (slika[] when there are several), so the
                    // server receives the pages as one array in list order.
                    foreach (var p in putanje)
                    {
                        // Reading the file runs on the thread pool, so the awaiting caller's
                        // thread is not blocked while up to 30 MB is read.
                        var bajtovi = await Task.Run(() => File.ReadAllBytes(p));
                        var slika = new ByteArrayContent(bajtovi);
                        // The content type comes from the extension through MimeTip. Extensions it
                        // does not list are sent as image/jpeg.
                        slika.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MimeTip(p));
                        // The local file name, without its folder, is sent as the part's file
                        // name.
                        sadrzaj.Add(slika, imePolja, Path.GetFileName(p));
                    }

                    // Host MORA sadržavati www — bez www server preusmjerava (301),
                    // pa se slika gubi i vraća se ‘nije dostavljena’.
                    using (var odgovor = await Http.PostAsync(ServerUrl + "/ai.php", sadrzaj))
                    {
                        // Any 3xx reply is treated as a configuration error. With
                        // AllowAutoRedirect off, the response is the redirect itself, and its
                        // Location header is shown so the URL can be corrected.
                        if ((int)odgovor.StatusCode >= 300 && (int)odgovor.StatusCode < 400)
                        {
                            var gdje = odgovor.Headers.Location?.ToString() ?? "(nepoznata)";
                            return (null, "Server preusmjerava zahtjev na drugu adresu (" + gdje + ").\n\n" +
                                          "Ispravi ServerUrl u LicencaService.cs (mora sadržavati 'www') — kod preusmjeravanja se slika gubi.",
                                    false, 0);
                        }

                        // The body is read for every non-redirect status, including 4xx and 5xx,
                        // because the parser may still find a JSON explanation in it.
                        var tekst = await odgovor.Content.ReadAsStringAsync();
                        return (tekst, null, odgovor.IsSuccessStatusCode, (int)odgovor.StatusCode);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // The shared client's timeout lands here, as does any other cancelled task.
                return (null, "Server nije odgovorio na vrijeme. Velike slike traju duže — pokušaj ponovo ili slikaj u manjoj rezoluciji.", false, 0);
            }
            catch (HttpRequestException ex)
            {
                // Network-level failures end here, and the exception text is passed on to the
                // user.
                return (null, "Nema veze sa serverom: " + ex.Message, false, 0);
            }
            catch (Exception ex)
            {
                // Anything else, such as an I/O error while a file is read, becomes a message
                // instead of escaping to the caller.
                return (null, "Greška: " + ex.Message, false, 0);
            }
        }

        // ======================================================================
        // PARSIRANJE
        // ======================================================================

        private static AiRezultat ParsirajFakturu(string tekst, bool httpOk, int httpKod)
        {
            try
            {
                // Every value is read into plain fields of the result before the JsonDocument is
                // disposed at the end of this block.
                using (var doc = JsonDocument.Parse(tekst))
                {
                    var k = doc.RootElement;
                    // Only a literal JSON true counts as success; a missing field, false or the
                    // string "true" all mean failure. Quota fields are read before the failure
                    // check, so a refusal can still report usage and limits.
                    var rez = new AiRezultat
                    {
                        Uspjeh      = k.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True,
                        Kod         = Tekst(k, "kod"),
                        Poruka      = Tekst(k, "poruka"),
                        Napomene    = Tekst(k, "napomene"),
                        Model       = Tekst(k, "model"),
                        TrajanjeMs  = Cijeli(k, "trajanjeMs"),
                        BrojStrana  = Cijeli(k, "brojStrana"),
                        Potroseno   = Cijeli(k, "potroseno"),
                        Limit       = Cijeli(k, "limit"),
                        PrekoKvote  = k.TryGetProperty("prekoKvote", out var pk) && pk.ValueKind == JsonValueKind.True,
                        Paket       = Tekst(k, "paket")
                    };
                    // Preostalo is assigned only when a number is present; otherwise it keeps the
                    // value AiRezultat gives it.
                    if (k.TryGetProperty("preostalo", out var pr) && pr.ValueKind == JsonValueKind.Number)
                        rez.Preostalo = pr.GetInt32();

                    // On failure, supplier, header and items are not read. If the server sent no
                    // message, one is chosen from whether the HTTP status was a success code.
                    if (!rez.Uspjeh)
                    {
                        if (string.IsNullOrWhiteSpace(rez.Poruka))
                            rez.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                        return rez;
                    }

                    // Supplier and header objects are optional. When either is absent or not an
                    // object, the matching property is left as the result type set it.
                    if (k.TryGetProperty("dobavljac", out var d) && d.ValueKind == JsonValueKind.Object)
                        rez.Dobavljac = new AiDobavljac { Naziv = Tekst(d, "naziv"), Adresa = Tekst(d, "adresa"),
                                                          Idb = Tekst(d, "idb"), Pdv = Tekst(d, "pdv") };

                    if (k.TryGetProperty("faktura", out var f) && f.ValueKind == JsonValueKind.Object)
                        rez.Faktura = new AiZaglavljeFakture
                        {
                            Broj = Tekst(f, "broj"),
                            Datum = Datum(f, "datum"), DatumValute = Datum(f, "datumValute"),
                            UkupnoBezPdv = Broj(f, "ukupnoBezPdv"), UkupnoPdv = Broj(f, "ukupnoPdv"),
                            UkupnoSaPdv = Broj(f, "ukupnoSaPdv")
                        };

                    if (k.TryGetProperty("stavke", out var st) && st.ValueKind == JsonValueKind.Array)
                    {
                        // Red counts array positions from 1 and is used to fill in missing line
                        // numbers.
                        int red = 1;
                        foreach (var el in st.EnumerateArray())
                        {
                            var stavka = new AiStavka
                            {
                                RedniBroj        = Cijeli(el, "redniBroj"),
                                Naziv            = Tekst(el, "naziv"),
                                Barkod           = Tekst(el, "barkod"),
                                SifraDobavljaca  = Tekst(el, "sifraDobavljaca"),
                                Jm               = Tekst(el, "jm"),
                                Kolicina         = Broj(el, "kolicina"),
                                CijenaBezPdv     = Broj(el, "cijenaBezPdv"),
                                RabatProcenat    = Broj(el, "rabatProcenat"),
                                CijenaNakonRabata= Broj(el, "cijenaNakonRabata"),
                                PdvStopa         = Broj(el, "pdvStopa"),
                                IznosBezPdv      = Broj(el, "iznosBezPdv")
                            };
                            // Defaults for fields left out: a zero or missing line number takes
                            // the position (the third item gets 3), and an empty unit becomes kom.
                            // A quantity of 0 becomes 1. A zero VAT rate becomes 17 only when the
                            // price is positive, so a line priced 0 keeps rate 0.
                            if (stavka.RedniBroj == 0) stavka.RedniBroj = red;
                            if (string.IsNullOrWhiteSpace(stavka.Jm)) stavka.Jm = "kom";
                            if (stavka.Kolicina == 0) stavka.Kolicina = 1;
                            if (stavka.PdvStopa == 0 && stavka.CijenaBezPdv > 0) stavka.PdvStopa = 17;
                            rez.Stavke.Add(stavka);
                            red++;
                        }
                    }

                    return rez;
                }
            }
            catch (JsonException)
            {
                // Text that is not valid JSON is reported through PorukaZaNeispravanJson, which
                // includes a trimmed copy of what arrived and the HTTP code.
                return new AiRezultat { Uspjeh = false, Poruka = PorukaZaNeispravanJson(tekst, httpKod) };
            }
        }

        /// <summary>
        /// Expense-bill counterpart of ParsirajFakturu. It reads no quota fields, its header has no
        /// due date, and items carry only description, category, gross amount and VAT rate.
        /// </summary>
        private static AiTroskovRezultat ParsirajTrosak(string tekst, bool httpOk, int httpKod)
        {
            try
            {
                using (var doc = JsonDocument.Parse(tekst))
                {
                    var k = doc.RootElement;
                    var rez = new AiTroskovRezultat
                    {
                        Uspjeh     = k.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True,
                        Poruka     = Tekst(k, "poruka"),
                        Napomene   = Tekst(k, "napomene"),
                        Model      = Tekst(k, "model"),
                        TrajanjeMs = Cijeli(k, "trajanjeMs")
                    };

                    if (!rez.Uspjeh)
                    {
                        if (string.IsNullOrWhiteSpace(rez.Poruka))
                            rez.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                        return rez;
                    }

                    if (k.TryGetProperty("dobavljac", out var d) && d.ValueKind == JsonValueKind.Object)
                        rez.Dobavljac = new AiDobavljac { Naziv = Tekst(d, "naziv"), Adresa = Tekst(d, "adresa"),
                                                          Idb = Tekst(d, "idb"), Pdv = Tekst(d, "pdv") };

                    if (k.TryGetProperty("faktura", out var f) && f.ValueKind == JsonValueKind.Object)
                        rez.Faktura = new AiZaglavljeFakture
                        {
                            Broj = Tekst(f, "broj"), Datum = Datum(f, "datum"),
                            UkupnoBezPdv = Broj(f, "ukupnoBezPdv"), UkupnoPdv = Broj(f, "ukupnoPdv"),
                            UkupnoSaPdv = Broj(f, "ukupnoSaPdv")
                        };

                    if (k.TryGetProperty("stavke", out var st) && st.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in st.EnumerateArray())
                        {
                            var stavka = new AiStavkaTroska
                            {
                                Opis        = Tekst(el, "opis"),
                                Kategorija  = Tekst(el, "kategorija"),
                                IznosSaPdv  = Broj(el, "iznosSaPdv"),
                                PdvStopa    = Broj(el, "pdvStopa")
                            };
                            // Uncategorised items fall into OSTALO. A zero rate on a positive
                            // gross amount becomes 17, while zero or negative amounts keep rate 0.
                            if (string.IsNullOrWhiteSpace(stavka.Kategorija)) stavka.Kategorija = "OSTALO";
                            if (stavka.PdvStopa == 0 && stavka.IznosSaPdv > 0) stavka.PdvStopa = 17;
                            rez.Stavke.Add(stavka);
                        }
                    }

                    return rez;
                }
            }
            catch (JsonException)
            {
                return new AiTroskovRezultat { Uspjeh = false, Poruka = PorukaZaNeispravanJson(tekst, httpKod) };
            }
        }

        /// <summary>
        /// Statement parsing: bank and company account are read from the root before the success
        /// check. Statement number, date and opening and closing balances come from the optional
        /// izvod_info object.
        /// </summary>
        private static AiIzvodRezultat ParsirajIzvod(string tekst, bool httpOk, int httpKod)
        {
            try
            {
                using (var doc = JsonDocument.Parse(tekst))
                {
                    var k = doc.RootElement;
                    var rez = new AiIzvodRezultat
                    {
                        Uspjeh      = k.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True,
                        Poruka      = Tekst(k, "poruka"),
                        Napomene    = Tekst(k, "napomene"),
                        Model       = Tekst(k, "model"),
                        TrajanjeMs  = Cijeli(k, "trajanjeMs"),
                        Banka       = Tekst(k, "banka"),
                        RacunFirme  = Tekst(k, "racun_firme"),
                    };

                    if (!rez.Uspjeh)
                    {
                        if (string.IsNullOrWhiteSpace(rez.Poruka))
                            rez.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                        return rez;
                    }

                    if (k.TryGetProperty("izvod_info", out var info) && info.ValueKind == JsonValueKind.Object)
                    {
                        rez.BrojIzvoda    = Tekst(info, "broj_izvoda");
                        rez.DatumIzvoda   = Datum(info, "datum_izvoda");
                        rez.PocetnoStanje = Broj(info, "pocetno_stanje");
                        rez.KrajnjeStanje = Broj(info, "krajnje_stanje");
                    }

                    if (k.TryGetProperty("transakcije", out var tr) && tr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in tr.EnumerateArray())
                        {
                            // Transactions keep the server's order, and the sign of the amount is
                            // kept as received. Only Tip gets a default: UPLATA when it is blank,
                            // otherwise the value upper-cased.
                            rez.Transakcije.Add(new AiTransakcija
                            {
                                Datum     = Datum(el, "datum"),
                                Opis      = Tekst(el, "opis"),
                                Iznos     = Broj(el, "iznos"),       // negativan = odliv
                                Tip       = string.IsNullOrWhiteSpace(Tekst(el, "tip"))
                                              ? "UPLATA" : Tekst(el, "tip").ToUpperInvariant(),
                                Racun     = Tekst(el, "racun"),
                            });
                        }
                    }

                    return rez;
                }
            }
            catch (JsonException)
            {
                return new AiIzvodRezultat { Uspjeh = false, Poruka = PorukaZaNeispravanJson(tekst, httpKod) };
            }
        }

        // Server ponekad vrati PHP upozorenje umjesto JSON-a.
        private static string PorukaZaNeispravanJson(string tekst, int httpKod)
        {
            // Line breaks become spaces so the raw reply reads as one line. It is then cut to 400
            // characters plus an ellipsis; for example, a 1,000-character error page shows its
            // first 400.
            string sirovo = (tekst ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (sirovo.Length > 400)
                sirovo = sirovo.Substring(0, 400) + "…";
            // Checked after trimming, so a reply made only of whitespace or line breaks is shown
            // as (prazan odgovor).
            if (sirovo.Length == 0)
                sirovo = "(prazan odgovor)";
            return $"Server je vratio odgovor koji nije JSON (HTTP {httpKod}).\n\n" +
                   "Šta je stiglo sa servera:\n" + sirovo;
        }

        // Kad se čita više strana, spajamo ih u JEDAN nacrt ispred korisnika —
        // zaglavlje se uzima sa prve strane koja sadrži i zaglavlje, stavke se nižu u redoslijedu.
        public static AiRezultat SpojiRezultate(List<AiRezultat> rezultati)
        {
            // One failed page fails the whole merge. The message names the first failed page by
            // its 1-based position; if pages 2 and 4 failed, it starts with Strana 2 and adds (i
            // još 1 strana palo).
            var pali = rezultati.Where(r => !r.Uspjeh).ToList();
            if (pali.Count > 0)
            {
                return new AiRezultat
                {
                    Uspjeh = false,
                    Poruka = $"Strana {rezultati.IndexOf(pali[0]) + 1}: {pali[0].Poruka}" +
                             (pali.Count > 1 ? $"  (i još {pali.Count - 1} strana palo)" : "")
                };
            }

            // The supplier comes from the first page whose supplier has a non-blank name, and the
            // header from the first page that has any header. Distinct model names are joined with
            // " + ", durations are summed, and notes are prefixed with their page number.
            var spojen = new AiRezultat
            {
                Uspjeh    = true,
                Dobavljac = rezultati.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Dobavljac?.Naziv))?.Dobavljac,
                Faktura   = rezultati.FirstOrDefault(r => r.Faktura != null)?.Faktura,
                Model     = string.Join(" + ", rezultati.Select(r => r.Model).Distinct()),
                TrajanjeMs= rezultati.Sum(r => r.TrajanjeMs),
                BrojStrana= rezultati.Count,
                Napomene  = string.Join("  ", rezultati.Select((r, i) => new { r, i })
                                                        .Where(x => !string.IsNullOrWhiteSpace(x.r.Napomene))
                                                        .Select(x => $"[strana {x.i + 1}] {x.r.Napomene}")),
                // Stanje kvote uzima se sa ZADNJE strane — ona nosi ažurni broj.
                Potroseno = rezultati.Last().Potroseno,
                Limit     = rezultati.Last().Limit,
                Preostalo = rezultati.Last().Preostalo,
                PrekoKvote= rezultati.Last().PrekoKvote,
                Paket     = rezultati.Last().Paket,
            };

            // Items are renumbered 1..n across all pages in page order, overwriting the per-page
            // numbers. The same item objects are reused, so the items in the input results carry
            // the new numbers too.
            int red = 1;
            foreach (var r in rezultati)
                foreach (var s in r.Stavke)
                {
                    s.RedniBroj = red++;
                    spojen.Stavke.Add(s);
                }

            return spojen;
        }

        // ---- helperi: nikad ne puštamo da jedan nedostajući ključ obori sve ----
        private static string Tekst(JsonElement e, string ime)
        {
            // Only JSON strings count. A number, null or missing key gives an empty string, never
            // null.
            return e.TryGetProperty(ime, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
        }

        private static int Cijeli(JsonElement e, string ime)
        {
            // Only JSON numbers count; a numeric string or any other kind gives 0.
            return e.TryGetProperty(ime, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string. Anything missing or unreadable gives 0.
        /// </summary>
        private static decimal Broj(JsonElement e, string ime)
        {
            if (!e.TryGetProperty(ime, out var v))
                return 0m;

            // Gemini vrati broj kao broj, ali nekad i kao string ("449,84" ili "449.84").
            if (v.ValueKind == JsonValueKind.Number)
                return v.GetDecimal();
            // Booleans, nulls, objects and arrays count as 0.
            if (v.ValueKind != JsonValueKind.String)
                return 0m;

            string text = (v.GetString() ?? "").Trim();
            // Spaces are removed first so grouped thousands such as "1 234,50" can be parsed.
            text = text.Replace(" ", "");
            if (text.Length == 0) return 0m;
            // When both separators appear, dots are dropped and the comma becomes the decimal
            // point, so "1.234,56" becomes 1234.56. A lone comma is the decimal point ("449,84"
            // becomes 449.84), and a lone dot is left as it is.
            if (text.Contains(',') && text.Contains('.')) text = text.Replace(".", "").Replace(',', '.');
            else if (text.Contains(',')) text = text.Replace(',', '.');
            // The invariant culture makes the dot the decimal separator whatever the machine's
            // regional settings are. Text that still fails to parse gives 0.
            return decimal.TryParse(text, System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out decimal d)
                   ? d : 0m;
        }

        private static DateTime? Datum(JsonElement e, string ime)
        {
            // The date text is parsed with the current culture's rules. A missing, blank or
            // unparsable date gives null, not a default date.
            return DateTime.TryParse(Tekst(e, ime), out var d) ? d : null;
        }

        // Nepoznati format se šalje kao JPEG.
        private static string MimeTip(string putanja)
        {
            // Matching is case-insensitive, so .PNG maps to image/png. An empty extension also
            // falls to the default.
            switch (Path.GetExtension(putanja).ToLowerInvariant())
            {
                case ".png":  return "image/png";
                case ".webp": return "image/webp";
                case ".pdf":  return "application/pdf";   // PDF izvodi i skenirane fakture
                default:      return "image/jpeg";
            }
        }
    }
}
