/*
 * Decides whether the program may run under a trial or a paid licence, using a server check when
 * one is reachable and cached local state otherwise. PokusajProvjeru sends a hashed installation
 * id with machine details and firm name. It stores the returned dates and block flag in the JSON
 * settings and resets the offline launch counter kept under the current user's registry key.
 * RegistrujPokretanje must run once per start to advance that counter. Status combines the block
 * flag, the licence end date measured against a date that never moves backwards, and the count of
 * launches without any server contact. PorukaStatusa and Poruka turn that result into user text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace talriNix.Shared.Licensing
{
    /// <summary>
    /// Provjera licence za talriNix.
    /// Pri provjeri se aplikacija javlja serveru, koji vraća datum (serverDatum) i status.
    /// Odgovor se čuva lokalno (postavke + registry), tako da aplikacija
    /// radi i bez interneta do ograničenog broja pokretanja.
    /// </summary>
    public static partial class LicencaService
    {
        /// <summary>Identifikator aplikacije koji se šalje serveru licence.</summary>
        public const string ProductAppName = "talriNix";

        // 30 dana probnog rada; ispod 7 preostalih dana upozorenje;
        // 10 dana mekog ograničenja nakon isteka.
        private const int DanaProbniRad = 30;
        /// <summary>
        /// With these thresholds, 7 or more days left is Ok, 0 to 6 days left is a warning, 1 to 10
        /// days past the end is the soft state, and 11 or more days past is hard expiry.
        /// </summary>
        private const int DanaUpozorenje = 7;
        private const int DanaMekoOgranicenje = 10;
        /// <summary>
        /// Both counts apply only until the server has answered once: launches 26 to 30 give a
        /// warning, and from the 31st the status is soft-expired.
        /// </summary>
        private const int MaxPokretanjaBezKontakta = 30;
        private const int UpozorenjePokretanjaBezKontakta = 25;

        /// <summary>Adresa servera licenciranja; ne čita se iz postavki.</summary>
        private const string LicencaUrl = "https://licenca.example/licenca";

        /// <summary>Javni klijentski API ključ za provjeru licence; nikada administratorski ključ.</summary>
        private const string LicencaKljuc = "YOUR_API_KEY";

        // Server je SAMO ovdje — nikad u postavkama.
        public static string ServerUrl => LicencaUrl.TrimEnd('/');
        // API ključ (hardkodiran).
        public static string ApiKljuc => LicencaKljuc;

        // Registry putanja za podatke o pokretanjima i datumima
        private const string RegPutanja = @"Software\OBROTIA\talriNix\Runtime";
        // Datum instalacije = početak probnog rada. Čuva se samo u registryju,
        // ne u datoteci postavki.
        private const string RegDatumInstalacije = "a3";
        // Najkasniji datum koji je program ikad vidio; štiti od vraćanja
        // sistemskog sata unazad.
        private const string RegNajkasnijiDatum = "b7";
        // Brojač pokretanja bez kontakta sa serverom.
        private const string RegBrojPokretanja = "c2";
        // Oznaka da je server bar jednom odgovorio.
        private const string RegIkadKontaktirano = "d1";

        // Identifikacija je MachineGuid, a ako njega nema, disk i CPU.
        private static string IzracunajId()
        {
            // MachineGuid is tried first, and disk and CPU are used only when it is blank, so the
            // id stays the same on a machine for as long as its MachineGuid does.
            string izvor = HardverId();
            if (string.IsNullOrWhiteSpace(izvor))
                izvor = $"{DiskId()}|{CpuId()}";
            if (string.IsNullOrWhiteSpace(izvor))
                return "";

            using var sha = SHA256.Create();
            // The id is the first 16 uppercase hex characters of the SHA-256 digest of "talriNix|"
            // plus the source, so it never matches the 12-character old-format test below.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("talriNix|" + izvor))).Replace("-", "")[..16];
        }

        public static void OsvjeziInstalacijaId()
        {
            try
            {
                // Any exception in this block is swallowed, so a failed refresh leaves the stored
                // id unchanged.
                string nova = IzracunajId();
                if (string.IsNullOrWhiteSpace(nova)) return;
                string postojeca = LicencaSettings.Get("instalacija_id", "");
                if (postojeca == nova) return;

                // Identifikacija starog formata se pamti da bi je server mogao prenijeti,
                // ali nikad ne ostaje kao identifikacija aplikacije.
                if (postojeca.Length == 12 &&
                    System.Text.RegularExpressions.Regex.IsMatch(postojeca, "^[0-9A-F]{12}$") &&
                    string.IsNullOrWhiteSpace(LicencaSettings.Get("instalacija_id_stari", "")))
                    LicencaSettings.Set("instalacija_id_stari", postojeca);

                // The old slot is filled only when it is empty, so the first old-format id seen is
                // kept until a server answer with preneseno clears it.
                LicencaSettings.Set("instalacija_id", nova);
            }
            catch { }
        }

        // ─── REGISTRY — nema zavisnosti od baze ───
        private static string RegGet(string ime)
        {
            // A missing key, a missing value or any registry error reads as "", which every caller
            // treats as not set.
            try { using var k = Registry.CurrentUser.OpenSubKey(RegPutanja); return k?.GetValue(ime)?.ToString() ?? ""; }
            catch { return ""; }
        }
        private static void RegSet(string ime, string vrijednost)
        {
            // CreateSubKey opens the key or creates it, so the first write also creates the path.
            // Failures are ignored.
            try { using var k = Registry.CurrentUser.CreateSubKey(RegPutanja); k?.SetValue(ime, vrijednost); }
            catch { }
        }

        /// <summary>Svaki start aplikacije mora pozvati ovo — neovisno od igrica sa datumom.</summary>
        public static void RegistrujPokretanje()
        {
            // A missing or unreadable count restarts at 1. PokusajProvjeru resets the count to 0
            // after each successful server answer.
            if (int.TryParse(RegGet(RegBrojPokretanja), out int n)) RegSet(RegBrojPokretanja, (n + 1).ToString());
            else RegSet(RegBrojPokretanja, "1");
        }

        private static bool PredugoBezKontakta()
        {
            // Once the server has answered, the launch counter no longer limits the program, even
            // if later checks fail.
            if (RegGet(RegIkadKontaktirano) == "1") return false;
            return int.TryParse(RegGet(RegBrojPokretanja), out int n) &&
                   n > MaxPokretanjaBezKontakta;
        }

        private static bool UskoroBezKontakta()
        {
            if (RegGet(RegIkadKontaktirano) == "1") return false;
            return int.TryParse(RegGet(RegBrojPokretanja), out int n) &&
                   n > UpozorenjePokretanjaBezKontakta &&
                   n <= MaxPokretanjaBezKontakta;
        }

        private static int PreostaloPokretanjaBezKontakta()
        {
            // If the count cannot be parsed, n stays 0 and 30 launches are reported. The result
            // never drops below 0.
            int.TryParse(RegGet(RegBrojPokretanja), out int n);
            return Math.Max(0, MaxPokretanjaBezKontakta - n);
        }

        /// <summary>"Trenutni" datum za računanja. Nikada ne ide unazad: uzima se
        /// kasniji od današnjeg i najkasnijeg zapamćenog datuma.</summary>
        private static DateTime Danas()
        {
            DateTime danas = DateTime.Today;
            // An unparsable stored date falls back to today.
            DateTime zadnji = DateTime.TryParse(RegGet(RegNajkasnijiDatum), out var z) ? z.Date : danas;
            DateTime dan = danas > zadnji ? danas : zadnji;
            // The stored date is written only when today is later. Setting the clock back three
            // days therefore still returns the stored later date and leaves it unchanged.
            if (dan != zadnji)
                RegSet(RegNajkasnijiDatum, dan.ToString("yyyy-MM-dd"));
            return dan;
        }

        // ─── HARDVER ID ───
        // Registry MachineGuid.
        private static string HardverId()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return k?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch { return ""; }
        }

        // ─────────────────────────────────────────────────────────────────
        // KLJUČNO: PokusajProvjeru()
        // Šalje identifikaciju instalacije, hardverId, diskId i cpuId serveru
        // i pamti datum i status licence iz odgovora.
        // ─────────────────────────────────────────────────────────────────
        /// <summary>Pokušaj tihe provjere licence, bez internet nije fatalno.</summary>
        public static void PokusajProvjeru()
        {
            try
            {
                // The id is refreshed before it is read, so the request carries the current hash
                // and, when one was kept, the old-format id.
                OsvjeziInstalacijaId();
                string id = LicencaSettings.Get("instalacija_id", "");
                string stariId = LicencaSettings.Get("instalacija_id_stari", "");
                // Without an id nothing is sent, and the cached state stays as it was.
                if (string.IsNullOrWhiteSpace(ServerUrl) ||
                    string.IsNullOrWhiteSpace(ApiKljuc) ||
                    string.IsNullOrWhiteSpace(id))
                    return;

                string url = $"{ServerUrl}/licenca.php" +
                    $"?id={Uri.EscapeDataString(id)}" +
                    $"&app={Uri.EscapeDataString(ProductAppName)}" +
                    $"&apiKey={Uri.EscapeDataString(ApiKljuc)}" +
                    $"&firma={Uri.EscapeDataString(LicencaSettings.Get("firma_naziv", ""))}" +
                    $"&mjesto={Uri.EscapeDataString(LicencaSettings.Get("firma_mjesto", ""))}" +
                    $"&hw={Uri.EscapeDataString(HardverId())}" +
                    $"&cpu={Uri.EscapeDataString(CpuId())}" +
                    $"&disk={Uri.EscapeDataString(DiskId())}" +
                    (string.IsNullOrWhiteSpace(stariId) ? "" : $"&stariId={Uri.EscapeDataString(stariId)}");

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // The call blocks the calling thread until it completes or the shared client's
                // 15-second timeout fires. A timeout or network error lands in the outer catch and
                // leaves the cache as it was.
                using var resp = Http.SendAsync(req).GetAwaiter().GetResult();
                string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Obrađuje se samo uspješan odgovor.
                if (!resp.IsSuccessStatusCode) return;

                using var doc = JsonDocument.Parse(body);
                // If the answer has no parsable serverDatum, the local date is used instead.
                DateTime serverDatum = DateTime.Now.Date;
                if (doc.RootElement.TryGetProperty("serverDatum", out var s) && s.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(s.GetString(), out DateTime parsedS))
                    serverDatum = parsedS.Date;
                LicencaSettings.Set("licenca_zadnja_provjera", serverDatum.ToString("yyyy-MM-dd"));
                // From here on, PredugoBezKontakta and UskoroBezKontakta always return false, and
                // the counter starts again from 0.
                RegSet(RegIkadKontaktirano, "1");
                RegSet(RegBrojPokretanja, "0");

                // The latest-seen date only moves forward: a server date earlier than the stored
                // one leaves it unchanged.
                DateTime najkasnije = DateTime.TryParse(RegGet(RegNajkasnijiDatum), out var naj) ? naj.Date : serverDatum;
                if (serverDatum > najkasnije)
                    najkasnije = serverDatum;
                RegSet(RegNajkasnijiDatum, najkasnije.ToString("yyyy-MM-dd"));

                // With no stored install date, instalacija equals serverDatum and nothing is
                // written. A stored date later than the server's date is pulled back to it.
                DateTime instalacija = DateTime.TryParse(RegGet(RegDatumInstalacije), out var dI) ? dI.Date : serverDatum;
                if (instalacija > serverDatum)
                    RegSet(RegDatumInstalacije, serverDatum.ToString("yyyy-MM-dd"));

                // Dates are written only when they are present and parsable, so an answer without
                // aktivnaDo or probniDo keeps the earlier cached values.
                if (doc.RootElement.TryGetProperty("aktivnaDo", out var ad) && ad.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(ad.GetString(), out DateTime pomAd))
                    LicencaSettings.Set("licenca_aktivna_do", pomAd.ToString("yyyy-MM-dd"));
                if (doc.RootElement.TryGetProperty("probniDo", out var pd) && pd.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(pd.GetString(), out DateTime pomPd))
                    LicencaSettings.Set("licenca_probni_do", pomPd.ToString("yyyy-MM-dd"));
                // A true preneseno clears the old id, so later requests stop sending stariId.
                if (doc.RootElement.TryGetProperty("preneseno", out var pr) && pr.ValueKind == JsonValueKind.True)
                    LicencaSettings.Set("instalacija_id_stari", "");

                // Every successful answer overwrites the flag, so an answer without blokirano set
                // to true lifts a block.
                bool blokirano = doc.RootElement.TryGetProperty("blokirano", out var b) && b.ValueKind == JsonValueKind.True;
                // Blokada vrijedi dok je server ne skine.
                LicencaSettings.Set("licenca_blokirano", blokirano ? "1" : "0");
            }
            catch { /* offline — računamo iz cache-a */ }
        }

        /// <summary>Da li postoji plaćena (aktivirana) licenca.</summary>
        public static bool JeAktivirano => DateTime.TryParse(LicencaSettings.Get("licenca_aktivna_do"), out _);
        public static bool JeRucnoBlokirano => LicencaSettings.Get("licenca_blokirano") == "1";

        private static DateTime DatumInstalacije()
        {
            // The first call with no stored date records today, which starts the trial. If that
            // registry write fails, later calls again return their own today.
            if (DateTime.TryParse(RegGet(RegDatumInstalacije), out var d)) return d.Date;
            var danas = DateTime.Today;   // prvo pokretanje — početak probnog rada
            RegSet(RegDatumInstalacije, danas.ToString("yyyy-MM-dd"));
            return danas;
        }

        /// <summary>Datum do kojeg je licenca važeća (probni ili aktivno).</summary>
        public static DateTime AktivnaDo()
        {
            // The order of precedence is the paid end date, then the server's trial end, then the
            // install date plus 30 days. Status drops any time part with .Date.
            if (DateTime.TryParse(LicencaSettings.Get("licenca_aktivna_do"), out var d)) return d;
            if (DateTime.TryParse(LicencaSettings.Get("licenca_probni_do"), out var p)) return p;
            return DatumInstalacije().AddDays(DanaProbniRad);
        }

        /// <summary>Trenutno stanje licence.</summary>
        public static StatusLicence Status()
        {
            if (JeRucnoBlokirano) return StatusLicence.IsteklaTvrdo;
            // Days are counted against Danas(). An end date 3 days ahead gives 3 and UskoroIstice,
            // 5 days past gives IsteklaMeko, and 12 days past gives -12 and IsteklaTvrdo.
            int preostalo = (AktivnaDo().Date - Danas()).Days;
            // Tvrdi istek po datumima vrijedi i kad brojač pokretanja bez kontakta već upozorava.
            if (-preostalo > DanaMekoOgranicenje) return StatusLicence.IsteklaTvrdo;
            // The offline-launch checks come after the hard date check but before the date
            // thresholds, so too many offline launches can make a still-valid trial soft-expired.
            if (PredugoBezKontakta()) return StatusLicence.IsteklaMeko;
            if (UskoroBezKontakta()) return StatusLicence.UskoroIstice;
            if (preostalo >= DanaUpozorenje) return StatusLicence.Ok;
            if (preostalo >= 0) return StatusLicence.UskoroIstice;
            if (-preostalo <= DanaMekoOgranicenje) return StatusLicence.IsteklaMeko;
            return StatusLicence.IsteklaTvrdo;
        }

        public static string Poruka()
        {
            string vlasnik = LicencaSettings.Get("licenca_vlasnik");
            // The firm name is used when no owner name is stored.
            if (string.IsNullOrWhiteSpace(vlasnik))
                vlasnik = LicencaSettings.Get("firma_naziv");
            return LicencaPoruka.Format(PorukaStatusa(), LicencaSettings.Get("instalacija_id"), vlasnik);
        }

        private static string PorukaStatusa()
        {
            if (JeRucnoBlokirano) return "⛔ Pristup je privremeno onemogućen. Kontaktirajte OBROTIA.";
            var status = Status();
            // Offline-launch messages take precedence over date messages except in hard expiry,
            // following the same order as Status.
            if (PredugoBezKontakta() && status != StatusLicence.IsteklaTvrdo) return "⚠ Program se predugo nije javio na internet radi provjere pretplate.";
            if (UskoroBezKontakta() && status != StatusLicence.IsteklaTvrdo)
                return $"ℹ Poveži internet radi provjere pretplate. Preostalo pokretanja: {PreostaloPokretanjaBezKontakta()}.";
            var aktivnaDo = AktivnaDo();
            int preostalo = (aktivnaDo.Date - Danas()).Days;
            bool jePlacena = JeAktivirano;
            // A paid licence in the Ok state matches no arm and yields an empty string. A trial
            // close to expiry shows the days left, while a paid licence shows only the date.
            return status switch
            {
                StatusLicence.Ok when !jePlacena => $"ℹ Probni rad — preostalo {preostalo} dana (do {aktivnaDo:dd.MM.yyyy.}).",
                StatusLicence.UskoroIstice when !jePlacena => $"⚠ Probni rad ističe za {preostalo} dana ({aktivnaDo:dd.MM.yyyy.}).",
                StatusLicence.UskoroIstice => $"⚠ Pretplata ističe {aktivnaDo:dd.MM.yyyy.}.",
                StatusLicence.IsteklaMeko when !jePlacena => $"⚠ Probni rad je istekao {aktivnaDo:dd.MM.yyyy.}.",
                StatusLicence.IsteklaMeko => $"⚠ Pretplata je istekla {aktivnaDo:dd.MM.yyyy.}.",
                StatusLicence.IsteklaTvrdo when !jePlacena => $"⛔ Probni rad je istekao {aktivnaDo:dd.MM.yyyy.}.",
                StatusLicence.IsteklaTvrdo => $"⛔ Pretplata je istekla {aktivnaDo:dd.MM.yyyy.}.",
                _ => "",
            };
        }

        /// <summary>
        /// One static client is shared by every check, and its 15-second timeout bounds how long
        /// PokusajProvjeru can block.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Lokalne postavke licence, spremljene u JSON datoteku u korisničkom folderu.
    /// </summary>
    public static class LicencaSettings
    {
        /// <summary>
        /// Guards each read and each read-modify-write of the file within this process, so
        /// concurrent Set calls do not drop each other's keys.
        /// </summary>
        private static readonly object Sync = new();

        private static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBROTIA", "talriNix");
        private static string Putanja => Path.Combine(Folder, "settings_talriNix.json");

        private static Dictionary<string, string> Ucitaj()
        {
            try
            {
                if (!File.Exists(Putanja)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A missing, unreadable or invalid file reads as empty, and the next Set then
                // writes a file holding only the key it sets.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Putanja)) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch { return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
        }

        public static string Get(string kljuc, string podrazumijevano = "")
        {
            // Every Get re-reads the whole file, so values written by Set are seen immediately,
            // with no cache.
            lock (Sync) return Ucitaj().TryGetValue(kljuc, out var v) ? v : podrazumijevano;
        }

        public static void Set(string kljuc, string vrijednost)
        {
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    var d = Ucitaj();
                    // A null value is stored as "". Write failures are swallowed, so a Set can be
                    // lost silently.
                    d[kljuc] = vrijednost ?? "";
                    File.WriteAllText(Putanja, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch { }
            }
        }
    }
}
