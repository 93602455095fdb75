using System;
using System.Collections.Generic;
using System.IO;

namespace NorneRia.Helpers
{
    /// <summary>
    /// Account masks per dashboard card, persisted as key=value lines in a per-user ini file.
    /// </summary>
    public class DashboardPostavke
    {
        // Koji konto se računa u koji karton? Maske odvojene ';' ili razmakom.
        // Podržano: "20;21" (prefiks), "20;19*" (* eksplicitno), "!209" (isključi 209),
        // "=2000" (samo konto 2000 tačno).
        public string Prihodi { get; set; } = "6";
        public string Rashodi { get; set; } = "5";
        public string Gotovina { get; set; } = "20";          // safe-default prefiks
        public string PotrazivanjaKupaca { get; set; } = "21";// safe-default prefiks
        public string ObavezeDobavljacima { get; set; } = "43";// safe-default prefiks
        // Za "Finansijski položaj" kartone se crta aktiva/pasiva stanje.
        public string Aktiva { get; set; } = "0;1;2;3";
        public string Pasiva { get; set; } = "4";

        public static string Putanja
        {
            get
            {
                // The folder is created on every read, so Snimi can write without checking for it.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBROTIA", "GlavnaKnjiga");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "dashboard.ini");
            }
        }

        public static DashboardPostavke Ucitaj()
        {
            var p = new DashboardPostavke();
            try
            {
                // No file means all defaults. Unknown keys are ignored, and a repeated key keeps
                // its last value.
                if (!File.Exists(Putanja)) return p;

                foreach (var line in File.ReadAllLines(Putanja))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (line.TrimStart().StartsWith("#")) continue;

                    int eq = line.IndexOf('=');
                    // Lines with nothing before '=' are skipped.
                    if (eq <= 0) continue;

                    string kljuc = line.Substring(0, eq).Trim();
                    // The line is split on the first '=' only, so "Aktiva==2000" yields the strict
                    // mask "=2000".
                    string vrijednost = line.Substring(eq + 1).Trim();

                    // Keys compare case-insensitively, which is how the capitalised names written
                    // by Snimi read back.
                    switch (kljuc.ToLowerInvariant())
                    {
                        case "prihodi": p.Prihodi = vrijednost; break;
                        case "rashodi": p.Rashodi = vrijednost; break;
                        case "gotovina": p.Gotovina = vrijednost; break;
                        case "potrazivanja": p.PotrazivanjaKupaca = vrijednost; break;
                        case "obaveze": p.ObavezeDobavljacima = vrijednost; break;
                        case "aktiva": p.Aktiva = vrijednost; break;
                        case "pasiva": p.Pasiva = vrijednost; break;
                    }
                }
            }
            catch { }
            // A read failure returns defaults instead of throwing.
            return p;
        }

        /// <summary>
        /// Rewrites the whole file, so user comments and unknown keys are dropped.
        /// </summary>
        public void Snimi()
        {
            File.WriteAllLines(Putanja, new[]
            {
                "# GlavnaKnjiga Dashboard - maske konta",
                "# Primjer: 20;21  |  !209 iskljucuje 209*  |  =2000 znaci samo konto 2000",
                "Prihodi=" + Prihodi,
                "Rashodi=" + Rashodi,
                "Gotovina=" + Gotovina,
                "Potrazivanja=" + PotrazivanjaKupaca,
                "Obaveze=" + ObavezeDobavljacima,
                "Aktiva=" + Aktiva,
                "Pasiva=" + Pasiva
            });
        }

        /// <summary>
        /// Da li konto odgovara maski. Maska može sadržati više tokena odvojenih ';' ili zarezom.
        /// Token bez '*' znači prefiks (tzv. safe-default); '*' znači eksplicitno traženje.
        /// Token sa '!' na početku znači isključenje podskupa (npr. "!209" isključuje 209*).
        /// Token sa '=' na početku znači striktno podudaranje (npr. "=2000" uzima samo konto tačno 2000).
        /// </summary>
        public static bool KontoOdgovara(string konto, string maska)
        {
            konto = (konto ?? "").Trim();
            // An empty konto or a blank mask never matches.
            if (konto.Length == 0 || string.IsNullOrWhiteSpace(maska)) return false;

            var tokeni = new List<string>();
            var iskljucenja = new List<string>();

            // Space is a separator too, so "= 2000" splits into "=" and "2000" rather than one
            // strict token.
            foreach (var raw in maska.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = raw.Trim();
                if (t.Length == 0) continue;

                if (t[0] == '!') // isključenje
                {
                    // A lone "!" adds an empty exclusion, which Pogodak treats as no match.
                    iskljucenja.Add(t.Substring(1));
                }
                else
                {
                    tokeni.Add(t);
                }
            }

            // Prvo provjeri da nije isključeno
            foreach (var iskljucenje in iskljucenja)
            {
                // Exclusions are checked before inclusions, so they win regardless of order:
                // "2;!209" rejects 2091 but accepts 2000.
                if (Pogodak(konto, iskljucenje)) return false;
            }

            // Zatim provjeri da li je u tokenima
            foreach (var t in tokeni)
            {
                if (Pogodak(konto, t)) return true;
            }

            return false;
        }

        private static bool Pogodak(string konto, string token)
        {
            token = (token ?? "").Trim();
            if (token.Length == 0) return false;

            // Striktno podudaranje: =2000 uzima samo konto 2000
            if (token[0] == '=')
            {
                return string.Equals(konto, token.Substring(1).Trim(), StringComparison.OrdinalIgnoreCase);
            }

            // Eksplicitna zvjezdica - ukloni je i traži prefiks
            if (token.EndsWith("*"))
            {
                // A lone "*" becomes an empty prefix and matches every konto.
                token = token.Substring(0, token.Length - 1);
            }

            // A token without '*' is still a prefix, so "20" matches both 2000 and 209.
            return konto.StartsWith(token, StringComparison.OrdinalIgnoreCase);
        }
    }
}
