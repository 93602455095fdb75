/*
 * Turns an AI-read bank statement into proposed ledger lines, and later into rows for a GRID
 * posting order, without posting anything. Pripremi builds one proposal row per transaction and
 * fills konto and analytics from learned account links loaded by UcitajVeze. ZapamtiVeze writes
 * the user's final choices back as links through Upisi. NapraviPrenos adds the bank-side counter
 * lines. Every link lookup and write passes the account number through Kljuc, so stored and
 * searched numbers share one normalized form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using NorneRia.Helpers;

namespace NorneRia.AI
{
    /// <summary>
    /// Priprema AI pročitanog izvoda za GRID nalog. Prijedlozi konta i analitike dolaze iz
    /// naučenih veza žiro računa (dbo.AiRacunVeze): 'K' = komitent (tip + šifra), 'O' = obično konto.
    /// Ništa se ne knjiži — GRID nalog knjiži tek korisnik.
    /// </summary>
    public static class AiIzvodService
    {
        public static Task<AiIzvodPriprema> PripremiAsync(AiIzvodRezultat ai)
        {
            // Runs the synchronous preparation, including its database read, on a thread-pool
            // thread.
            return Task.Run(() => Pripremi(ai));
        }

        private static AiIzvodPriprema Pripremi(AiIzvodRezultat ai)
        {
            // A null or unsuccessful AI result yields a failed preparation that carries the AI's
            // own message.
            if (ai == null || !ai.Uspjeh)
                return new AiIzvodPriprema { Uspjesno = false, Poruka = ai == null ? "AI nije vratio rezultat." : ai.Poruka };

            var p = new AiIzvodPriprema
            {
                Uspjesno = true,
                Banka = ai.Banka ?? "",
                RacunFirme = (ai.RacunFirme ?? "").Trim(),
                BrojIzvoda = ai.BrojIzvoda ?? "",
                DatumIzvoda = (ai.DatumIzvoda ?? DateTime.Today).Date,
                Napomene = ai.Napomene ?? ""
            };
            Dictionary<string, DataRow> veze = UcitajVeze();
            DataRow vezaFirme;
            // If the firm's own account has a link, that link proposes the bank konto; otherwise
            // the proposal is not set here.
            if (veze.TryGetValue(Kljuc(p.RacunFirme), out vezaFirme))
                p.PrijedlogKontaBanke = Convert.ToString(vezaFirme["Konto"]).Trim();

            foreach (AiTransakcija t in ai.Transakcije)
            {
                // negativan iznos = odliv: dobavljač/trošak duguje, banka potražuje; priliv obrnuto
                bool odliv = t.Iznos < 0 || string.Equals(t.Tip, "ISPLATA", StringComparison.OrdinalIgnoreCase);
                decimal iznos = Math.Abs(t.Iznos);
                var red = new AiIzvodPredlogRed
                {
                    Datum = (t.Datum ?? p.DatumIzvoda).Date,
                    Opis = t.Opis ?? "",
                    Iznos = t.Iznos,
                    TipTransakcije = t.Tip ?? "",
                    Racun = (t.Racun ?? "").Trim(),
                    Konto = "",
                    TipAnalitike = "-",
                    NazivAnalitike = "",
                    Duguje = odliv ? iznos : 0m,
                    Potrazuje = odliv ? 0m : iznos
                };
                DataRow v;
                if (veze.TryGetValue(Kljuc(red.Racun), out v))
                {
                    red.Konto = Convert.ToString(v["Konto"]).Trim();
                    red.NazivAnalitike = Convert.ToString(v["Naziv"]).Trim();
                    // Only a 'K' link carries partner analytics. An 'O' link fills konto and name
                    // but leaves TipAnalitike at "-" and does not set Analitika.
                    if (Convert.ToString(v["VrstaVeze"]).Trim() == "K")
                    {
                        red.TipAnalitike = Convert.ToString(v["TipAnalitike"]).Trim();
                        red.Analitika = v["Analitika"] == DBNull.Value ? 0 : Convert.ToInt32(v["Analitika"]);
                    }
                }
                p.Stavke.Add(red);
            }
            // A statement with no transactions still returns the filled header, but marked as
            // failed.
            if (p.Stavke.Count == 0) { p.Uspjesno = false; p.Poruka = "AI nije pronašao transakcije na izvodu."; }
            return p;
        }

        public static bool KontoPostoji(string konto)
        {
            if (string.IsNullOrWhiteSpace(konto)) return false;
            // Both sides are trimmed, so padded stored values still match; blank input returns
            // false without running a query.
            return DatabaseManager.Instance.IzvrsiUpit("SELECT 1 FROM dbo.Konta WHERE LTRIM(RTRIM(konto))=@k",
                new SqlParameter("@k", konto.Trim())).Rows.Count > 0;
        }

        /// <summary>Pamti vezu žiro računa: prvi izbor, a ručno promijenjeni redovi prepisuju postojeću vezu.</summary>
        public static void ZapamtiVeze(AiIzvodPriprema p, string kontoBanke, HashSet<int> rucnoPromijenjeniRedovi)
        {
            // Existing links are read before the transaction starts. A racun that is not yet
            // linked and appears twice on one statement is therefore written twice, and the later
            // row wins.
            var postojece = UcitajVeze();
            using (var conn = DatabaseManager.Instance.GetConnection())
            using (var tx = conn.BeginTransaction())
            {
                try
                {
                    // Whenever both values are present, the firm account is rewritten as an 'O'
                    // link.
                    if (!string.IsNullOrWhiteSpace(p.RacunFirme) && !string.IsNullOrWhiteSpace(kontoBanke))
                        Upisi(conn, tx, p.RacunFirme, "O", "-", 0, kontoBanke, "Račun firme", p.Banka);
                    for (int i = 0; i < p.Stavke.Count; i++)
                    {
                        var s = p.Stavke[i];
                        if (string.IsNullOrWhiteSpace(s.Racun) || string.IsNullOrWhiteSpace(s.Konto)) continue;
                        // A row is skipped when its racun already has an active link, unless its
                        // index is in the manually-changed set. When that set is null, existing
                        // links are never overwritten.
                        if (postojece.ContainsKey(Kljuc(s.Racun)) && (rucnoPromijenjeniRedovi == null || !rucnoPromijenjeniRedovi.Contains(i))) continue;
                        // A row counts as a partner link only with a real type (not blank or "-")
                        // and a positive analytics code; anything else is stored as a plain konto
                        // link.
                        bool komitent = !string.IsNullOrWhiteSpace(s.TipAnalitike) && s.TipAnalitike != "-" && s.Analitika > 0;
                        Upisi(conn, tx, s.Racun, komitent ? "K" : "O", komitent ? s.TipAnalitike : "-", komitent ? s.Analitika : 0, s.Konto, s.NazivAnalitike, p.Banka);
                    }
                    tx.Commit();
                }
                catch { try { tx.Rollback(); } catch { } throw; }
            }
        }

        /// <summary>Redovi za GRID: transakcije kako su pripremljene plus protustavka na kontu banke po smjeru.</summary>
        public static AiIzvodPrenos NapraviPrenos(AiIzvodPriprema p, string kontoBanke)
        {
            var prenos = new AiIzvodPrenos
            {
                DatumIzvoda = p.DatumIzvoda, BrojIzvoda = p.BrojIzvoda, Banka = p.Banka,
                RacunFirme = p.RacunFirme, KontoBanke = kontoBanke, Napomene = p.Napomene
            };
            // A statement without a number uses "IZV" as the document number on every row.
            string brDok = string.IsNullOrWhiteSpace(p.BrojIzvoda) ? "IZV" : p.BrojIzvoda;
            // Inflows sit on Potrazuje and outflows on Duguje, and the sums drive the bank counter
            // lines. For example, transactions of +100, +50 and -30 give bank rows of Duguje 150
            // and Potrazuje 30, which balances the order.
            decimal uplate = 0m, isplate = 0m;
            foreach (var s in p.Stavke)
            {
                prenos.Redovi.Add(new AiGridRed
                {
                    Konto = s.Konto, Tip = string.IsNullOrWhiteSpace(s.TipAnalitike) ? "-" : s.TipAnalitike, Analitika = s.Analitika,
                    NazivAnalitike = s.NazivAnalitike, Duguje = s.Duguje, Potrazuje = s.Potrazuje,
                    DatumDok = s.Datum, BrojDok = brDok, Opis = s.Opis, Valuta = s.Datum
                });
                uplate += s.Potrazuje; isplate += s.Duguje;
            }
            if (uplate != 0m) prenos.Redovi.Add(Banka(kontoBanke, uplate, 0m, p, brDok, "Zbir uplata po bankovnom izvodu"));
            if (isplate != 0m) prenos.Redovi.Add(Banka(kontoBanke, 0m, isplate, p, brDok, "Zbir isplata po bankovnom izvodu"));
            return prenos;
        }

        private static AiGridRed Banka(string konto, decimal duguje, decimal potrazuje, AiIzvodPriprema p, string brDok, string opis)
        {
            // Bank counter lines carry no analytics and use the statement date as both document
            // date and value date.
            return new AiGridRed { Konto = konto, Tip = "-", Analitika = 0, NazivAnalitike = "", Duguje = duguje, Potrazuje = potrazuje,
                                   DatumDok = p.DatumIzvoda, BrojDok = brDok, Opis = opis, Valuta = p.DatumIzvoda };
        }

        private static Dictionary<string, DataRow> UcitajVeze()
        {
            var veze = new Dictionary<string, DataRow>();
            // Only active links are loaded, and the ISNULL defaults keep Convert in Pripremi away
            // from DBNull. Keys are normalized again here, so a stored racun with separators still
            // matches. If two rows share a key, the later one replaces the earlier.
            foreach (DataRow r in DatabaseManager.Instance.IzvrsiUpit(
                "SELECT Racun,VrstaVeze,ISNULL(TipAnalitike,'-') TipAnalitike,ISNULL(Analitika,0) Analitika,ISNULL(Konto,'') Konto,ISNULL(Naziv,'') Naziv FROM dbo.AiRacunVeze WHERE Aktivan=1").Rows)
                veze[Kljuc(Convert.ToString(r["Racun"]))] = r;
            return veze;
        }

        private static void Upisi(SqlConnection conn, SqlTransaction tx, string racun, string vrsta, string tip, int analitika, string konto, string naziv, string banka)
        {
            // This is an upsert by normalized racun. An existing link, even an inactive one, is
            // overwritten and reactivated; otherwise a new row is inserted.
            using (var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM dbo.AiRacunVeze WHERE Racun=@r)
    UPDATE dbo.AiRacunVeze SET VrstaVeze=@v,TipAnalitike=@t,Analitika=@a,Konto=@k,Naziv=@n,Banka=@b,Aktivan=1,DatumIzmjene=GETDATE() WHERE Racun=@r
ELSE
    INSERT INTO dbo.AiRacunVeze(Racun,VrstaVeze,TipAnalitike,Analitika,Konto,Naziv,Banka) VALUES(@r,@v,@t,@a,@k,@n,@b)", conn, tx))
            {
                cmd.Parameters.AddWithValue("@r", Kljuc(racun));
                cmd.Parameters.AddWithValue("@v", vrsta);
                cmd.Parameters.AddWithValue("@t", tip);
                cmd.Parameters.AddWithValue("@a", analitika);
                cmd.Parameters.AddWithValue("@k", konto.Trim());
                cmd.Parameters.AddWithValue("@n", naziv ?? "");
                cmd.Parameters.AddWithValue("@b", banka ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        // žiro račun bez razmaka i crtica, da isti račun s izvoda uvijek nađe istu vezu
        private static string Kljuc(string racun)
        {
            // Keeps only letters and digits, upper-cased, so "ba39 1234-5678" becomes
            // "BA3912345678"; null gives an empty key.
            return new string((racun ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }
    }
}
