/*
 * Posts fixed-asset events as general-ledger orders. Each Knjizi method first checks the required
 * accounts. Then, inside one _db.IzvrsiUTransakciji call, it writes a header row to OpisNaloga and
 * numbered debit/credit rows to GlavnaKnjiga, and marks the source record with the order number.
 * Order numbers come from MAX(BRNAL)+1; the in-transaction variant locks that read, so concurrent
 * postings wait for each other. StornoNaloga reads an existing order, writes a mirror order with
 * the sides swapped, and undoes the marks the posting methods set on source tables. The query
 * methods feed list and detail views of the same two tables, and the private helpers hold the
 * shared insert logic and field-length limits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OsnovnaSredstva.Database
{
    public class GlavnaKnjigaDAL
    {
        /// <summary>
        /// Every query and every transaction in this class go through this shared DatabaseManager
        /// instance. The posting methods get their connection and transaction from it through
        /// IzvrsiUTransakciji.
        /// </summary>
        private readonly DatabaseManager _db = DatabaseManager.Instance;

        // =================================================================
        // SLEDEĆI BROJ NALOGA
        // =================================================================
        public int SledeciBrojNaloga()
        {
            // Takes the highest BRNAL and adds one, and ISNULL makes an empty OpisNaloga start at
            // 1. Unlike the private overload, this read takes no lock and runs outside any
            // transaction.
            object rez = _db.IzvrsiUpit(
                "SELECT ISNULL(MAX(BRNAL), 0) + 1 FROM OpisNaloga", null).Rows[0][0];
            return Convert.ToInt32(rez);
        }

        // =================================================================
        // PROVJERA KONTA
        // =================================================================
        public bool KontoPostoji(string konto)
        {
            // Null, empty or blank codes return false without querying.
            if (string.IsNullOrWhiteSpace(konto)) return false;
            // Trims the input and compares it against RTRIM of the stored code. A stored value
            // padded with spaces, such as '540' followed by six spaces, therefore still matches
            // '540'.
            object cnt = _db.IzvrsiUpit(
                "SELECT COUNT(*) FROM Konta WHERE RTRIM(konto) = @k",
                new SqlParameter("@k", konto.Trim())
            ).Rows[0][0];
            return Convert.ToInt32(cnt) > 0;
        }

        // =================================================================
        // VRATI SVA KONTA ZA KONTIRANJE
        // =================================================================
        public DataTable SvaKonta()
        {
            // Returns only accounts flagged ZaKontiranje=1. Trailing spaces are stripped so the
            // codes match the trimmed codes the posting methods use.
            return _db.IzvrsiUpit(
                "SELECT RTRIM(konto) AS konto, opis FROM Konta WHERE ZaKontiranje=1 ORDER BY konto", null);
        }

        // =================================================================
        // PREGLED NALOGA — zaglavlje (jedan red po BRNAL)
        // =================================================================
        public DataTable PregledNalogaOS(
            DateTime? od = null, DateTime? do_ = null, string tipNal = null)
        {
            // The LEFT JOIN keeps headers that have no GlavnaKnjiga rows; COUNT(g.rbr) is then 0
            // and ISNULL turns the empty sums into 0. Only the five order types this class writes
            // are listed, and style 104 formats DATUM as dd.mm.yyyy.
            string sql = @"
                SELECT
                    o.BRNAL,
                    CONVERT(NVARCHAR,o.DATUM,104)  AS Datum,
                    o.OPIS,
                    o.TIPNAL,
                    o.ODDOK                        AS BrojDok,
                    COUNT(g.rbr)                   AS BrojStavki,
                    ISNULL(SUM(g.duguje),0)        AS UkupnoDuguje,
                    ISNULL(SUM(g.potrazuje),0)     AS UkupnoPotrazuje
                FROM OpisNaloga o
                LEFT JOIN GlavnaKnjiga g ON g.brnal = o.BRNAL
                WHERE o.TIPNAL IN ('AMO','REV','NAB','RAS','STO')";

            var p = new List<SqlParameter>();
            // The lower bound is inclusive and uses od with its time part.
            if (od.HasValue)   { sql += " AND o.DATUM >= @od";  p.Add(new SqlParameter("@od",  od.Value)); }
            // The upper bound is exclusive at the midnight after do_, so the whole end day is
            // included. A do_ of day D at 15:00 becomes @do = D+1 00:00, and rows up to D 23:59:59
            // qualify.
            if (do_.HasValue)  { sql += " AND o.DATUM < @do";   p.Add(new SqlParameter("@do",  do_.Value.Date.AddDays(1))); }
            if (!string.IsNullOrEmpty(tipNal))
                             { sql += " AND o.TIPNAL=@tip";     p.Add(new SqlParameter("@tip", tipNal)); }
            // Grouping by every selected header column gives one row per order, with the newest
            // number first.
            sql += " GROUP BY o.BRNAL, o.DATUM, o.OPIS, o.TIPNAL, o.ODDOK ORDER BY o.BRNAL DESC";

            return _db.IzvrsiUpit(sql, p.ToArray());
        }

        // =================================================================
        // STAVKE JEDNOG NALOGA (za detalj i storno)
        // =================================================================
        public DataTable StavkeNaloga(int brnal)
        {
            // The LEFT JOIN keeps rows whose konto is missing from Konta, with '?' as the
            // description. Both sides are RTRIM'd because UmetniStavku stores codes padded to nine
            // characters.
            return _db.IzvrsiUpit(@"
                SELECT
                    g.rbr,
                    RTRIM(g.konto)                     AS Konto,
                    ISNULL(k.opis,'?')                 AS KontoOpis,
                    g.duguje, g.potrazuje,
                    g.opis                             AS Opis,
                    g.brojdok                          AS BrojDok
                FROM GlavnaKnjiga g
                LEFT JOIN Konta k ON RTRIM(k.konto) = RTRIM(g.konto)
                WHERE g.brnal = @b ORDER BY g.rbr",
                new SqlParameter("@b", brnal));
        }

        // =================================================================
        // PROVJERA BILANSA ZA JEDAN NALOG
        // =================================================================
        public (decimal Duguje, decimal Potrazuje, bool Balancirano)
            ProvjeriBilans(int brnal)
        {
            // Sums both sides of one order. An order with no rows returns 0 and 0, so it counts as
            // balanced.
            DataTable dt = _db.IzvrsiUpit(@"
                SELECT ISNULL(SUM(duguje),0) AS D, ISNULL(SUM(potrazuje),0) AS P
                FROM GlavnaKnjiga WHERE brnal=@b",
                new SqlParameter("@b", brnal));
            decimal d = Convert.ToDecimal(dt.Rows[0]["D"]);
            decimal p = Convert.ToDecimal(dt.Rows[0]["P"]);
            // Balanced means the sides differ by less than one hundredth: 100.004 against 100.00
            // passes, but 100.01 against 100.00 does not.
            return (d, p, Math.Abs(d - p) < 0.01m);
        }

        // =================================================================
        // AMORTIZACIONI NALOGI → GK
        // =================================================================
        public int KnjiziAmortizacijuUGK(
            DataTable stavke, DateTime datum, int godina, int mjesec)
        {
            // Throws before anything is written when there are no rows. Each stavke row must
            // supply ID, IznosAmortizacije, InvBroj, NazivSredstva, KontoAmortizacije and
            // KontoIspravke.
            if (stavke == null || stavke.Rows.Count == 0)
                throw new Exception("Nema stavki za knjiženje u Glavnu Knjigu!");

            // Provjeri konta prije upisa
            foreach (DataRow r in stavke.Rows)
            {
                // The accounts of every row are checked before the transaction starts, so one
                // missing konto stops the whole posting with nothing written.
                string kAmo = r["KontoAmortizacije"].ToString().Trim();
                string kIsp = r["KontoIspravke"].ToString().Trim();
                if (!KontoPostoji(kAmo))
                    throw new Exception(
                        $"Konto amortizacije '{kAmo}' ne postoji za {r["InvBroj"]}!\n" +
                        "Provjerite kontni plan.");
                if (!KontoPostoji(kIsp))
                    throw new Exception(
                        $"Konto ispravke '{kIsp}' ne postoji za {r["InvBroj"]}!\n" +
                        "Provjerite kontni plan.");
            }

            int brnal  = SledeciBrojNaloga();
            // The month is padded to two digits and the year to four, so mjesec 3 gives '03'. per
            // goes into the header text, and brojDok becomes the document number on every row.
            string per = $"{mjesec:00}/{godina:0000}";
            string brojDok = $"AMO-{godina:0000}-{mjesec:00}";

            // Every insert and update inside this lambda uses the conn and tr passed in, so the
            // header, the rows and the marks share one transaction.
            _db.IzvrsiUTransakciji((conn, tr) =>
            {
                // OpisNaloga
                brnal = SledeciBrojNaloga(conn, tr);
                // Just before this insert, the lambda overwrites the captured brnal with the
                // number read under lock inside the transaction, and that is the value the method
                // returns.
                UmetniOpisNaloga(conn, tr, brnal, datum,
                    $"Amortizacija OS {per}", "AMO", brojDok,
                    $"Amortizacija osnovnih sredstava za period {per}");

                // rbr numbers the rows within the order. Each asset takes two numbers, so the
                // first asset uses 1 and 2 and the second uses 3 and 4.
                int rbr = 1;
                foreach (DataRow r in stavke.Rows)
                {
                    // ID links the posting back to StavkeAmortizacije, where the item is flagged
                    // KnjizenoUGK=1 with this order number. Any error from that update is
                    // swallowed and the loop goes on.
                    int    stavkaId  = Convert.ToInt32(r["ID"]);
                    // Each asset gets an equal debit on the cost account and credit on the
                    // accumulated-depreciation account, so the order stays balanced. An amount of
                    // 250 gives one 250/0 row and one 0/250 row.
                    decimal iznos    = Convert.ToDecimal(r["IznosAmortizacije"]);
                    string inv       = r["InvBroj"].ToString();
                    string naz       = r["NazivSredstva"].ToString();
                    string kAmo      = r["KontoAmortizacije"].ToString().Trim();
                    string kIsp      = r["KontoIspravke"].ToString().Trim();
                    // The row description is cut to 40 characters, the same limit UmetniStavku
                    // applies.
                    string opisSt    = Trunc($"Amo {inv} {naz}", 40);

                    // Duguje: Trošak amortizacije
                    UmetniStavku(conn, tr, brnal, rbr++, datum, kAmo,
                        iznos, 0, opisSt, brojDok, datum);
                    // Potrazuje: Ispravka vrijednosti
                    UmetniStavku(conn, tr, brnal, rbr++, datum, kIsp,
                        0, iznos, opisSt, brojDok, datum);

                    // Označi stavku
                    try { Exec(conn,tr,
                        "UPDATE StavkeAmortizacije SET KnjizenoUGK=1, GK_BrNal=@brnal WHERE ID=@id",
                        Param("@brnal",brnal), Param("@id",stavkaId)); }
                    catch { /* kolona možda ne postoji */ }
                }
            });

            return brnal;
        }

        // =================================================================
        // REVALORIZACIONI NALOG → GK
        // =================================================================
        public int KnjiziRevalorizacijuUGK(
            int stavkaRevID, DateTime datum,
            string kontoNabavkeOS, string kontoIspravke, string kontoRevRezerve,
            decimal razlikaNabavne, decimal razlikaIspravke,
            string invBroj, string nazivSredstva)
        {
            // Validacija konta
            ValidirajKonto(kontoNabavkeOS,   "Konto OS nabavke");
            // Each of the three accounts must be non-blank and exist in Konta, or ValidirajKonto
            // throws before the transaction starts.
            ValidirajKonto(kontoIspravke,    "Konto ispravke vrijednosti");
            ValidirajKonto(kontoRevRezerve,  "Konto revalorizacijske rezerve");

            int brnalRev = SledeciBrojNaloga();
            string opisNal = Trunc($"Revalorizacija OS {invBroj}", 80);
            // The document number is built from the date as REV-yyyyMMdd, so revaluations on the
            // same day share it while their order numbers differ.
            string brojDok = $"REV-{datum:yyyyMMdd}";
            string opisStv = Trunc($"Rev {invBroj} {nazivSredstva}", 40);

            _db.IzvrsiUTransakciji((conn, tr) =>
            {
                // Replaces the number with one read under lock inside the transaction; the method
                // returns this value.
                brnalRev = SledeciBrojNaloga(conn, tr);
                UmetniOpisNaloga(conn, tr, brnalRev, datum,
                    opisNal, "REV", brojDok,
                    $"Revalorizacija: {nazivSredstva}");
                // The first pair is always written: a debit on the asset cost account and a credit
                // on the reserve, both razlikaNabavne. The second pair is added only when
                // razlikaIspravke is positive. With 1000 and 300 the order has four rows: 1000/0,
                // 0/1000, 300/0 and 0/300.
                int rbr = 1;

                // razlikaNabavne: Duguje kontoOS / Potrazuje kontoRevRezerve
                UmetniStavku(conn, tr, brnalRev, rbr++, datum,
                    kontoNabavkeOS, razlikaNabavne, 0, opisStv + " nab", brojDok, datum);
                UmetniStavku(conn, tr, brnalRev, rbr++, datum,
                    kontoRevRezerve, 0, razlikaNabavne, opisStv + " rez", brojDok, datum);

                // razlikaIspravke u promjenu rezerve (Duguje revRez / Potrazuje ispravka)
                if (razlikaIspravke > 0)
                {
                    UmetniStavku(conn, tr, brnalRev, rbr++, datum,
                        kontoRevRezerve, razlikaIspravke, 0, opisStv + " isp-rez", brojDok, datum);
                    UmetniStavku(conn, tr, brnalRev, rbr++, datum,
                        kontoIspravke, 0, razlikaIspravke, opisStv + " ispravka", brojDok, datum);
                }

                // Flags the revaluation item with this order number; a failure of this update is
                // ignored.
                try { Exec(conn,tr,
                    "UPDATE StavkeRevalorizacije SET KnjizenoUGK=1, GK_BrNal=@brnal WHERE ID=@id",
                    Param("@brnal",brnalRev), Param("@id",stavkaRevID)); }
                catch { }
            });

            return brnalRev;
        }

        // =================================================================
        // NABAVNI NALOG → GK  (ulaz novog sredstva)
        // =================================================================
        public int KnjiziNabavkuUGK(int osID, DateTime datum,
            string kontoNabavkeOS,
            string kontoDobavljaca,
            decimal iznos, string invBroj, string naziv,
            string brojRacuna, string dobavljacSifra = null)
        {
            // Only the cost and supplier accounts are checked, and both are required.
            ValidirajKonto(kontoNabavkeOS,  "Konto nabavke OS");
            ValidirajKonto(kontoDobavljaca, "Konto dobavljača");

            int brnal = SledeciBrojNaloga();
            string opisStv = Trunc($"Nab {invBroj} {naziv}", 40);
            // The invoice number, cut to 30 characters, becomes the document number. Without one,
            // it falls back to NAB-yyyyMMdd from datum.
            string brojDok = !string.IsNullOrWhiteSpace(brojRacuna)
                ? Trunc(brojRacuna, 30) : $"NAB-{datum:yyyyMMdd}";

            // Stavka dobavljača: ako je dobavljačka šifra poznata → analitički konto
            bool imaAnalitiku = !string.IsNullOrWhiteSpace(dobavljacSifra);
            // A supplier code switches the credit row to analytics type 'K' with the trimmed code.
            // Without one, '-' and '0' are used, the same values UmetniStavku defaults to.
            string tipAnal  = imaAnalitiku ? "K" : "-";
            string analitika = imaAnalitiku ? dobavljacSifra.Trim() : "0";

            _db.IzvrsiUTransakciji((conn, tr) =>
            {
                // The number is read under lock inside the transaction, and the method returns it.
                brnal = SledeciBrojNaloga(conn, tr);
                UmetniOpisNaloga(conn, tr, brnal, datum,
                    Trunc($"Nabavka OS {invBroj}", 80), "NAB", brojDok,
                    $"Nabavka OS: {naziv}");
                // Writes two rows with the same amount: a debit on the asset cost account and a
                // credit on the supplier account. Only the credit row carries analytics.
                int rbr = 1;

                // Duguje: Nabavna vrijednost OS
                UmetniStavku(conn, tr, brnal, rbr++, datum,
                    kontoNabavkeOS, iznos, 0, opisStv, brojDok, datum);

                // Potrazuje: Dobavljač (analitički ako je šifra poznata)
                UmetniStavku(conn, tr, brnal, rbr++, datum,
                    kontoDobavljaca, 0, iznos, opisStv, brojDok, datum, tipAnal, analitika);
            });

            return brnal;
        }

        // =================================================================
        // RASHODNI NALOG → GK  (otpis / prodaja sredstva)
        // =================================================================
        public int KnjiziRashodUGK(
            int    rashodID,       // ID reda iz RashodSredstava
            DateTime datum,
            string kontoNabavkeOS, string kontoIspravke,
            string kontoRashoda,   string kontoPrihoda,
            string kontoKupca,
            decimal nabavnaVr, decimal ispravkaVr,
            decimal prodajnaCijena,
            string  invBroj, string naziv,
            string  kupackaSifra = null)  // šifra kupca ako je poznata → analitički konto
        {
            // kontoPrihoda and kontoKupca are not checked here. They are tested later and only
            // decide whether the sale rows are written.
            ValidirajKonto(kontoNabavkeOS, "Konto nabavke OS");
            ValidirajKonto(kontoIspravke,  "Konto ispravke vrijednosti");
            ValidirajKonto(kontoRashoda,   "Konto rashoda OS");

            // Net book value: nabavnaVr 1000 with ispravkaVr 600 gives 400. The order then has
            // debit 600 on ispravka, debit 400 on rashod and credit 1000 on nabavka, which
            // balances.
            decimal sadVrijednost = nabavnaVr - ispravkaVr;
            int brnal = SledeciBrojNaloga();
            string opisStv = Trunc($"Ras {invBroj} {naziv}", 40);
            // The document number combines the inventory number and the date. UmetniStavku cuts it
            // to 30 characters and UmetniOpisNaloga to 20.
            string brojDok = $"RAS-{invBroj}-{datum:yyyyMMdd}";

            // Kupac: ako je šifra kupca poznata → analitički konto u GK
            bool imaKupca  = !string.IsNullOrWhiteSpace(kupackaSifra);
            // Same analytics rule as in KnjiziNabavkuUGK, applied only to the buyer row.
            string tipAnalKupca = imaKupca ? "K" : "-";
            string anaKupca     = imaKupca ? kupackaSifra.Trim() : "0";

            _db.IzvrsiUTransakciji((conn, tr) =>
            {
                // The number is read under lock inside the transaction; this is what the method
                // returns.
                brnal = SledeciBrojNaloga(conn, tr);
                UmetniOpisNaloga(conn, tr, brnal, datum,
                    Trunc($"Rashod OS {invBroj}", 80), "RAS", brojDok,
                    $"Rashod/prodaja OS: {naziv}");
                // Zero amounts are skipped. A fully depreciated asset, with ispravkaVr equal to
                // nabavnaVr at 1000, gets no rashod row: only debit 1000 on ispravka against
                // credit 1000 on nabavka.
                int rbr = 1;

                // 1. Ispravka vrijednosti (skidanje)
                if (ispravkaVr > 0)
                    UmetniStavku(conn, tr, brnal, rbr++, datum,
                        kontoIspravke, ispravkaVr, 0, opisStv + " isp.st.", brojDok, datum);

                // 2. Rashod sadašnje vrijednosti
                if (sadVrijednost > 0)
                    UmetniStavku(conn, tr, brnal, rbr++, datum,
                        kontoRashoda, sadVrijednost, 0, opisStv + " rashod", brojDok, datum);

                // 3. Zatvaranje konta nabavke OS (skidanje nabavne vrijednosti)
                UmetniStavku(conn, tr, brnal, rbr++, datum,
                    kontoNabavkeOS, 0, nabavnaVr, opisStv + " zatv.", brojDok, datum);

                // 4. Prihod od prodaje — Duguje: Kupac / Potrazuje: Prihod
                if (prodajnaCijena > 0
                    && !string.IsNullOrWhiteSpace(kontoPrihoda)
                    && !string.IsNullOrWhiteSpace(kontoKupca)
                    && KontoPostoji(kontoPrihoda)
                    && KontoPostoji(kontoKupca))
                {
                    // Sale rows are written only when the price is positive and both accounts are
                    // given and exist in Konta; otherwise they are left out without an error. The
                    // buyer row carries the analytics chosen above.
                    UmetniStavku(conn, tr, brnal, rbr++, datum,
                        kontoKupca, prodajnaCijena, 0, opisStv + " kupac", brojDok, datum,
                        tipAnalitike: tipAnalKupca, analitika: anaKupca);
                    UmetniStavku(conn, tr, brnal, rbr++, datum,
                        kontoPrihoda, 0, prodajnaCijena, opisStv + " prihod", brojDok, datum);
                }

                // Označi GK_BrNal u RashodSredstava
                try
                {
                    // Checks the SQL Server catalog for the KnjizenoUGK column, so the mark is
                    // tried only when the column exists. The IF EXISTS guard turns an unknown
                    // rashodID into a no-op, and errors here are swallowed.
                    bool kolonaPostoji = _db.IzvrsiUpit(
                        "SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('RashodSredstava') AND name='KnjizenoUGK'", null)
                        .Rows.Count > 0;
                    if (kolonaPostoji && rashodID > 0)
                        Exec(conn, tr,
                            "IF EXISTS(SELECT 1 FROM RashodSredstava WHERE ID=@id) UPDATE RashodSredstava SET KnjizenoUGK=1, GK_BrNal=@brnal WHERE ID=@id",
                            Param("@brnal", brnal), Param("@id", rashodID));
                }
                catch { /* kolona još nije dodana — nastavi bez greške */ }

                // Status=3 (Otpisano) + datum rashoda u OS
                Exec(conn, tr, @"
                    UPDATE OsnovnaSredstva
                    SET Status=3, DatumRashoda=@datum
                    WHERE ID=(SELECT OsnovnoSredstvoID FROM RashodSredstava WHERE ID=@id)",
                    Param("@datum",datum), Param("@id",rashodID));
            });

            return brnal;
        }

        // =================================================================
        // STORNO NALOGA — kreira suprotan nalog pod novim brojem naloga
        // =================================================================
        public int StornoNaloga(int originalBrnal, DateTime datumStorna)
        {
            // Dohvati originalne stavke
            DataTable stavke = _db.IzvrsiUpit(
                "SELECT * FROM GlavnaKnjiga WHERE brnal=@b ORDER BY rbr",
                new SqlParameter("@b", originalBrnal));

            DataTable zagDt = _db.IzvrsiUpit(
                "SELECT * FROM OpisNaloga WHERE BRNAL=@b",
                new SqlParameter("@b", originalBrnal));

            // An order counts as missing only when it has no GlavnaKnjiga rows; a missing header
            // just leaves origOpis empty.
            if (stavke.Rows.Count == 0)
                throw new Exception($"Nalog broj {originalBrnal} nije pronađen u GK!");

            int stornoBrnal = SledeciBrojNaloga();
            string origOpis = zagDt.Rows.Count > 0
                ? zagDt.Rows[0]["OPIS"].ToString() : "";

            // After the reversing rows, assets whose rashod was posted under the original number
            // get Status=1 again, and those RashodSredstava rows are deleted. Amortization and
            // revaluation items marked with that number are reset to unposted. Each step has its
            // own try, so one failing table does not stop the others.
            _db.IzvrsiUTransakciji((conn, tr) =>
            {
                // The storno number is taken under lock inside the transaction and returned.
                stornoBrnal = SledeciBrojNaloga(conn, tr);
                // The header gets type STO, so the reversal appears in PregledNalogaOS, and its
                // ODDOK points to the original order number.
                UmetniOpisNaloga(conn, tr, stornoBrnal, datumStorna,
                    Trunc($"STORNO: {origOpis}", 80), "STO",
                    $"STO-{originalBrnal}",
                    $"Storno naloga {originalBrnal} od {datumStorna:dd.MM.yyyy}");

                int rbr = 1;
                // Copies each original row in the same order. konto, document number and analytics
                // are kept, both dates become datumStorna, and the sides are swapped: a 400/0 row
                // becomes 0/400, so the two orders cancel per account.
                foreach (DataRow r in stavke.Rows)
                {
                    // Zamijeni Duguje/Potrazuje
                    UmetniStavku(conn, tr, stornoBrnal, rbr++,
                        datumStorna,
                        r["konto"].ToString().Trim(),
                        Convert.ToDecimal(r["potrazuje"]),    // Obrnuto!
                        Convert.ToDecimal(r["duguje"]),       // Obrnuto!
                        Trunc($"STORNO {r["opis"]}", 40),
                        r["brojdok"].ToString(),
                        datumStorna,
                        tipAnalitike: r["TipAnalitike"].ToString(),
                        analitika: r["analitika"].ToString());
                }

                // Storniran rashod/prodaja: sredstvo ponovo aktivno, rashod se briše iz registra
                try { Exec(conn, tr, @"
                    UPDATE OsnovnaSredstva SET Status=1, DatumRashoda=NULL
                    WHERE ID IN (SELECT OsnovnoSredstvoID FROM RashodSredstava WHERE GK_BrNal=@brnal)
                    DELETE FROM RashodSredstava WHERE GK_BrNal=@brnal",
                    Param("@brnal", originalBrnal)); }
                catch { /* kolona možda ne postoji */ }

                // Oslobodi stavke storniranog naloga za ponovno knjiženje
                foreach (string tabela in new[] { "StavkeAmortizacije", "StavkeRevalorizacije" })
                    try { Exec(conn, tr,
                        $"UPDATE {tabela} SET KnjizenoUGK=0, GK_BrNal=NULL WHERE GK_BrNal=@brnal",
                        Param("@brnal", originalBrnal)); }
                    catch { /* kolona možda ne postoji */ }
            });

            return stornoBrnal;
        }

        // =================================================================
        // PRIVATNE POMOĆNE METODE
        // =================================================================

        /// <summary>Insert zaglavlja u OpisNaloga</summary>
        private void UmetniOpisNaloga(
            SqlConnection conn, SqlTransaction tr,
            int brnal, DateTime datum,
            string opis, string tipNal, string oddok, string napomena)
        {
            // SYNC is always written as 0. The text fields are cut to 80, 5, 20 and 500
            // characters, and null becomes an empty string.
            var cmd = new SqlCommand(@"
                INSERT INTO OpisNaloga (BRNAL,DATUM,OPIS,TIPNAL,ODDOK,NAPOMENA,SYNC)
                VALUES (@brnal,@datum,@opis,@tipnal,@oddok,@nap,0)", conn, tr);
            cmd.Parameters.AddWithValue("@brnal",  brnal);
            cmd.Parameters.AddWithValue("@datum",  datum);
            cmd.Parameters.AddWithValue("@opis",   Trunc(opis ?? "", 80));
            cmd.Parameters.AddWithValue("@tipnal", Trunc(tipNal ?? "", 5));
            cmd.Parameters.AddWithValue("@oddok",  Trunc(oddok ?? "", 20));
            cmd.Parameters.AddWithValue("@nap",    Trunc(napomena ?? "", 500));
            cmd.ExecuteNonQuery();
        }

        /// <summary>Insert stavke u GlavnaKnjiga — poštuje stvarnu strukturu tabele</summary>
        private void UmetniStavku(
            SqlConnection conn, SqlTransaction tr,
            int brnal, int rbr, DateTime datnal,
            string konto, decimal duguje, decimal potrazuje,
            string opis, string brojdok, DateTime valuta,
            string tipAnalitike = "-", string analitika = "0")
        {
            // TipAnalitike: -=nema, K=kupac/dobavljač
            // Analitika: šifra komitenta
            var cmd = new SqlCommand(@"
                INSERT INTO GlavnaKnjiga
                    (brnal,rbr,datnal,konto,TipAnalitike,analitika,
                     duguje,potrazuje,brojdok,opis,valuta,kurs,
                     PLaceno,Placeno_Dio,Placeno_NE,Uplaceno)
                VALUES
                    (@brnal,@rbr,@datnal,@konto,@tipAnal,@analitika,
                     @duguje,@potrazuje,@brojdok,@opis,@valuta,'KM',
                     0,0,0,0)", conn, tr);
            // kurs is fixed to 'KM' and the four payment columns start at 0 on every row. brojdok
            // is cut to 30 characters and opis to 40.
            cmd.Parameters.AddWithValue("@brnal",    brnal);
            cmd.Parameters.AddWithValue("@rbr",      rbr);
            cmd.Parameters.AddWithValue("@datnal",   datnal);
            // The code is trimmed and right-padded to nine characters, so '540' is stored with six
            // trailing spaces, and the lookup queries RTRIM it back. Codes longer than nine
            // characters are not cut.
            cmd.Parameters.AddWithValue("@konto",    konto.Trim().PadRight(9));
            // Null analytics fall back to '-' and '0', the same as the parameter defaults.
            cmd.Parameters.AddWithValue("@tipAnal",  tipAnalitike ?? "-");
            cmd.Parameters.AddWithValue("@analitika",analitika ?? "0");
            cmd.Parameters.AddWithValue("@duguje",   duguje);
            cmd.Parameters.AddWithValue("@potrazuje",potrazuje);
            cmd.Parameters.AddWithValue("@brojdok",  Trunc(brojdok ?? "", 30));
            cmd.Parameters.AddWithValue("@opis",     Trunc(opis ?? "", 40));
            cmd.Parameters.AddWithValue("@valuta",   valuta);
            cmd.ExecuteNonQuery();
        }

        private int SledeciBrojNaloga(SqlConnection c, SqlTransaction t)
        {
            // UPDLOCK with HOLDLOCK keeps the lock on the range read until the transaction ends.
            // Another transaction running this query therefore waits instead of reading the same
            // MAX. ISNULL gives 1 on an empty table.
            var cmd = new SqlCommand(
                "SELECT ISNULL(MAX(BRNAL), 0) + 1 FROM OpisNaloga WITH (UPDLOCK, HOLDLOCK)", c, t);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        private void ValidirajKonto(string konto, string naziv)
        {
            // Blank and unknown accounts get different messages that include naziv, so the user
            // sees which account is wrong.
            if (string.IsNullOrWhiteSpace(konto))
                throw new Exception($"{naziv}: konto nije unesen!\n" +
                    "Provjerite grupe OS → kontni plan.");
            if (!KontoPostoji(konto))
                throw new Exception(
                    $"{naziv} '{konto}' NE POSTOJI u kontnom planu!\n" +
                    "Provjerite šifarnik Konta.");
        }

        private void Exec(SqlConnection c, SqlTransaction t,
            string sql, params SqlParameter[] p)
        {
            var cmd = new SqlCommand(sql, c, t);
            // A null array adds no parameters.
            if (p != null) cmd.Parameters.AddRange(p);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Null values are sent as DBNull.Value, so they reach SQL Server as NULL.
        /// </summary>
        private SqlParameter Param(string name, object val)
            => new SqlParameter(name, val ?? DBNull.Value);

        /// <summary>
        /// Null or empty input gives ''; otherwise it keeps the first n characters, so
        /// Trunc('abcdef', 4) is 'abcd'.
        /// </summary>
        private string Trunc(string s, int n)
            => string.IsNullOrEmpty(s) ? "" : s.Length <= n ? s : s.Substring(0, n);
    }
}
