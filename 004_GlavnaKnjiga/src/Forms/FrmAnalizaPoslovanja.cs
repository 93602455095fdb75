/*
 * Loads year-by-year general ledger totals and shows them side by side on four tabs: an income
 * grid with a bar chart, a balance grid with a bar chart, a KPI grid, and a monthly revenue line
 * chart. The constructor builds the controls, then DetektujGodine fills _godBaze, which maps each
 * year to the database that holds it. It tries Settings.dbo.Firme first, then sys.databases, then
 * the distinct years in the current database's GlavnaKnjiga, and stops at the first source that
 * yields years. Analiziraj runs two aggregate queries for each checked year against that year's
 * database and stores the results in _podaci. It then fills the grids and invalidates the chart
 * panels, whose Paint handlers read the same _podaci.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
    /// <summary>
    /// Analiza poslovanja — usporedba izvršenja po godinama.
    /// Automatski detektuje god. baze iz Settings i prikazuje:
    /// Bilans uspjeha, Bilans stanja, KPI i mjesečni grafikon.
    /// </summary>
    public class FrmAnalizaPoslovanja : Form
    {
        // ── Checklist godina ──────────────────────────────────────
        private CheckedListBox    clbGodine;
        private Panel             pnlGodine;

        // ── TabControl ────────────────────────────────────────────
        private TabControl tabMain;
        private TabPage    tabBU, tabBS, tabKPI, tabMjesec;

        // ── Tabele ────────────────────────────────────────────────
        private DataGridView gridBU, gridBS, gridKPI;

        // ── Grafikoni ─────────────────────────────────────────────
        private Panel pnlChartBU;
        private Panel pnlChartBS;
        private Panel pnlChartMjesec;

        // ── Status ────────────────────────────────────────────────
        private Label lblStatus;

        // ── Podaci ────────────────────────────────────────────────
        private List<int>   _dostupneGodine = new List<int>();
        /// <summary>
        /// Checked years in ascending order. Analiziraj rebuilds this list on every run, so it also
        /// sets the left-to-right order of the year columns.
        /// </summary>
        private List<int>   _odabraneGodine = new List<int>();
        /// <summary>
        /// Holds one entry per analysed year. A year with no mapped database, or whose queries
        /// threw, still gets an entry: a fresh GodisniPodaci with only Godina set. That way it
        /// still shows up as a column and in the charts.
        /// </summary>
        private Dictionary<int, GodisniPodaci> _podaci = new Dictionary<int, GodisniPodaci>();
        // Godina → naziv baze (koji sadrži podatke)
        private Dictionary<int, string> _godBaze = new Dictionary<int, string>();

        /// <summary>
        /// Izgradi must run before DetektujGodine because detection writes to lblStatus and
        /// clbGodine. When years are found, DetektujGodine calls Analiziraj, so data is already
        /// loaded during construction. A failure to set the icon is swallowed so it cannot stop the
        /// form from opening.
        /// </summary>
        public FrmAnalizaPoslovanja()
        {
            Text          = "Analiza poslovanja — usporedba po godinama";
            Size          = new Size(1400, 900);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState   = FormWindowState.Maximized;
            Font          = new Font("Segoe UI", 9f);
            BackColor     = Color.FromArgb(238, 242, 250);
            try { NorneRia.Helpers.AppHelper.PostaviIkonu(this); } catch { }
            Izgradi();
            DetektujGodine();
        }

        /// <summary>
        /// If auto-selection left nothing checked, this checks the first list item so that the
        /// Analiziraj call that follows does not stop at its "select at least one year" warning.
        /// For example, with working year 2025 the threshold is 2022, so a list holding only
        /// 2018–2020 starts unchecked. Every detection path adds years newest first, so item 0 is
        /// the newest year found.
        /// </summary>
        private void OsigurajOdabranuGodinu()
        {
            if (clbGodine.Items.Count == 0)
                return;

            bool imaOdabrane = false;
            for (int i = 0; i < clbGodine.Items.Count; i++)
            {
                if (clbGodine.GetItemChecked(i))
                {
                    imaOdabrane = true;
                    break;
                }
            }

            if (!imaOdabrane)
            {
                clbGodine.SetItemChecked(0, true);
            }
        }

        /// <summary>
        /// Clears previous results, then tries up to three sources in turn and returns as soon as
        /// one yields at least one year. Each failure or empty result adds a line to greske, and
        /// those lines are shown only when every source comes up empty.
        /// </summary>
        private void DetektujGodine()
        {
            lblStatus.Text = "Tražim dostupne godine...";
            // Lets the status label repaint before the blocking queries below run on the UI
            // thread.
            Application.DoEvents();
            _dostupneGodine.Clear();
            _godBaze.Clear();
            clbGodine.Items.Clear();
            // Auto-selection logic: years from the working year minus 3 onwards are checked
            int radnaGodina = DatabaseManager.Instance.DohvatiRadnuGodinu();
            // Detect current database name for filtering
            string trenutnaBaza = "";
            try
            {
                // If the connection cannot be opened, trenutnaBaza stays empty. The sys.databases
                // step is then skipped, and the Firme filter below runs with an empty prefix,
                // which makes @pfxLike equal to '%'.
                using var con = DatabaseManager.Instance.GetConnection();
                trenutnaBaza = con.Database;
            }
            catch { }

            var greske = new System.Text.StringBuilder();

            // ── Metoda 1: BazaGodina + baza iz Settings.dbo.Firme ─────
            // Mora se koristiti BazaPrefix kao filter
            string bazaPrefix = trenutnaBaza;
            // Ukloni zadnja 4 znaka ako su broj (npr. "c-112026"→"c-11")
            if (trenutnaBaza.Length >= 4 && int.TryParse(trenutnaBaza.Substring(trenutnaBaza.Length - 4), out _))
                bazaPrefix = trenutnaBaza.Substring(0, trenutnaBaza.Length - 4);
            // A database name that does not end in four digits is used whole as the prefix. For
            // example, "abc2024" gives prefix "abc" and pattern "abc%", while "abc" also gives
            // "abc".
            try
            {
                // Returns the year, database name and prefix of each Settings row for this
                // company, newest year first. A row matches when its stored BazaPrefix equals the
                // stripped prefix or its database name starts with it.
                var r = DatabaseManager.Instance.IzvrsiUpit(
                    "SELECT BazaGodina, baza, ISNULL(BazaPrefix,'') AS BazaPrefix " +
                    "FROM Settings.dbo.Firme " +
                    "WHERE BazaGodina IS NOT NULL AND baza IS NOT NULL AND baza <> ''" +
                    "   AND (BazaPrefix = @pfx OR baza LIKE @pfxLike) ORDER BY BazaGodina DESC",
                    new System.Data.SqlClient.SqlParameter("@pfx", bazaPrefix),
                    new System.Data.SqlClient.SqlParameter("@pfxLike", bazaPrefix + "%")
                );
                foreach (DataRow row in r.Rows)
                {
                    // Rows with an unparsable year, a year before 2000, or an empty database name
                    // are skipped. Only the first row seen for a year is kept, so a later row for
                    // the same year never replaces it.
                    if (!int.TryParse(row["BazaGodina"]?.ToString(), out int god)) continue;
                    if (god < 2000) continue;
                    string bazaNaziv = row["baza"]?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(bazaNaziv) || _godBaze.ContainsKey(god)) continue;
                    _dostupneGodine.Add(god);
                    _godBaze[god] = bazaNaziv;
                    clbGodine.Items.Add(god, god >= radnaGodina - 3);
                }
                if (_dostupneGodine.Count > 0)
                {
                    // Lists the found years newest first, for example "Firma [abc] — 3 godina:
                    // 2025, 2024, 2023".
                    lblStatus.Text = $"Firma [{bazaPrefix}] — {_dostupneGodine.Count} godina: " +
                        string.Join(", ", _dostupneGodine.OrderByDescending(x=>x).Select(g=>g.ToString()));
                    // Returning here means later sources are not consulted once Settings has
                    // produced years.
                    OsigurajOdabranuGodinu(); Analiziraj(); return;
                }
                // Reached only when the query succeeded but no row passed the checks above.
                greske.AppendLine($"Settings.dbo.Firme: nema godina za firmu '{bazaPrefix}'.");
            }
            catch (Exception ex) { greske.AppendLine("Settings.dbo.Firme greška: " + ex.Message); }

            // ── Metoda 1b: sys.databases ako Firme ne daje nista ─────
            if (_dostupneGodine.Count == 0 && !string.IsNullOrEmpty(trenutnaBaza))
            {
                try
                {
                    // Traži baze oblika prefiks + 4-cifrena godina.
                    string prefix = bazaPrefix; // vec izracunato izvan try bloka
                    // Matches online databases (state 0) whose name is exactly the prefix plus
                    // four characters that SQL Server accepts as numeric. For example, prefix
                    // "abc" matches "abc2023" but not "abc20231". int.TryParse then drops any
                    // four-character suffix that is not a plain integer.
                    var r = DatabaseManager.Instance.IzvrsiUpit(
                        "\nSELECT name FROM sys.databases\n" +
                        "WHERE name LIKE @prefix + '%'\n" +
                        "  AND LEN(name) = LEN(@prefix) + 4\n" +
                        "  AND ISNUMERIC(RIGHT(name, 4)) = 1\n" +
                        "  AND state = 0\n" +
                        "ORDER BY name DESC",
                        new System.Data.SqlClient.SqlParameter("@prefix", prefix)
                    );
                    foreach (DataRow row in r.Rows)
                    {
                        string naziv = row["name"].ToString();
                        if (!int.TryParse(naziv.Substring(naziv.Length - 4), out int god)) continue;
                        if (_godBaze.ContainsKey(god)) continue;
                        _dostupneGodine.Add(god);
                        _godBaze[god] = naziv;
                        clbGodine.Items.Add(god, god >= radnaGodina - 3);
                    }
                    if (_dostupneGodine.Count > 0)
                    {
                        // Here the status shows the database names, oldest first, instead of the
                        // years.
                        lblStatus.Text = $"Pronađeno iz sys.databases (prefix '{prefix}') — {_dostupneGodine.Count} baza: " +
                            string.Join(", ", _dostupneGodine.OrderBy(x=>x).Select(g => _godBaze[g]));
                        OsigurajOdabranuGodinu(); Analiziraj(); return;
                    }
                    greske.AppendLine($"sys.databases: nije pronađena nijedna baza s prefiksom '{prefix}YYYY'.");
                }
                catch (Exception ex) { greske.AppendLine("sys.databases greška: " + ex.Message); }
            }

            // ── Metoda 2: GlavnaKnjiga DISTINCT YEAR iz trenutne baze ──
            try
            {
                // Fallback that reads years only from the current database. Every year maps to
                // trenutnaBaza, so several years share one database, and Analiziraj detects this
                // and adds a per-year filter. Rows with brnal 0 or no date, and years outside
                // 2000–2099, are left out.
                var r2 = DatabaseManager.Instance.IzvrsiUpit(
                    @"
SELECT DISTINCT YEAR(datnal) AS Godina
FROM dbo.GlavnaKnjiga
WHERE brnal <> 0 AND datnal IS NOT NULL
  AND YEAR(datnal) BETWEEN 2000 AND 2099
ORDER BY YEAR(datnal) DESC");
                foreach (DataRow row in r2.Rows)
                {
                    int god = Convert.ToInt32(row["Godina"]);
                    if (!_godBaze.ContainsKey(god)) { _dostupneGodine.Add(god); _godBaze[god] = trenutnaBaza; clbGodine.Items.Add(god, god >= radnaGodina - 3); }
                }
                if (_dostupneGodine.Count > 0)
                {
                    // Earlier sources' messages are appended as info so the user can see why this
                    // fallback was used.
                    lblStatus.Text = $"Godine iz GlavnaKnjiga ({trenutnaBaza}): " +
                        string.Join(", ", _dostupneGodine.OrderBy(x => x)) +
                        (greske.Length > 0 ? $" | Info: {greske}" : "");
                    OsigurajOdabranuGodinu(); Analiziraj(); return;
                }
            }
            catch (Exception ex) { greske.AppendLine("GlavnaKnjiga greška: " + ex.Message); }

            // Reached when every source failed or found nothing. greske then holds one line per
            // source that reported.
            string poruka = "Nisu pronađene godine.\r\n" + greske.ToString();
            lblStatus.Text = poruka;
            MessageBox.Show(poruka, "Info — Analiza poslovanja", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Turns the checked years into per-year totals and refreshes every tab. Each year is
        /// loaded in its own try block, so one failing database does not stop the others. All
        /// collected errors are reported once at the end. Both Analiziraj buttons and
        /// DetektujGodine call this method.
        /// </summary>
        private void Analiziraj()
        {
            // The cast to int works because the detection methods added the items as boxed ints.
            _odabraneGodine = clbGodine.CheckedItems.Cast<object>().Select(x => (int)x).OrderBy(x => x).ToList();
            if (_odabraneGodine.Count == 0) { MessageBox.Show("Odaberite barem jednu godinu.", "Upozorenje", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            lblStatus.Text = "Učitavam podatke..."; Application.DoEvents();

            // Cleared so that years unchecked since the last run disappear from the grids and
            // charts.
            _podaci.Clear();
            var greske = new System.Text.StringBuilder();

            foreach (int god in _odabraneGodine)
            {
                try
                {
                    var podatak = new GodisniPodaci { Godina = god };
                    string bazaGod = _godBaze.ContainsKey(god) ? _godBaze[god] : "";
                    // A year without a mapped database gets an empty record and no query is sent.
                    if (string.IsNullOrEmpty(bazaGod))
                    {
                        _podaci[god] = podatak; continue;
                    }

                    // ── Glavni zbirni kveriji ─────────────────────────
                    string filterGod = _godBaze.Values.Count(b => b == bazaGod) > 1 ? $"\nWHERE YEAR(datnal) = {god}" : "";
                    // Returns a single aggregate row. Prihodi is credit minus debit on accounts
                    // starting with '6', and Rashodi is debit minus credit on accounts starting
                    // with '5'. Both leave out brnal 0 and documents marked TIPNAL 'ZAK' in
                    // OpisNaloga. The balance sums use every row, including brnal 0: 20 as
                    // Gotovina, 21 as PotrazKupci, 43 as ObavDob and KratkObav, classes 0–4 as
                    // Aktiva, and classes 1–2 as KratkImovina.
                    var r = DatabaseManager.Instance.IzvrsiUpitNaBazi(bazaGod, @"
SELECT
    -- Prihodi: POTRAZNA strana konta 7xx
    SUM(CASE WHEN LEFT(RTRIM(konto),1)='6' AND brnal<>0 AND brnal NOT IN (SELECT BRNAL FROM dbo.OpisNaloga WHERE TIPNAL='ZAK') THEN potrazuje-duguje ELSE 0 END) AS Prihodi,
    -- Rashodi: DUGOVNA strana konta 6xx
    SUM(CASE WHEN LEFT(RTRIM(konto),1)='5' AND brnal<>0 AND brnal NOT IN (SELECT BRNAL FROM dbo.OpisNaloga WHERE TIPNAL='ZAK') THEN duguje-potrazuje ELSE 0 END) AS Rashodi,
    SUM(CASE WHEN RTRIM(konto) LIKE '20%' THEN duguje-potrazuje ELSE 0 END) AS Gotovina,
    -- Kupci 21x, Dobavljaci 43x
    SUM(CASE WHEN RTRIM(konto) LIKE '21%' THEN duguje-potrazuje ELSE 0 END) AS PotrazKupci,
    SUM(CASE WHEN RTRIM(konto) LIKE '43%' THEN potrazuje-duguje ELSE 0 END) AS ObavDob,
    SUM(CASE WHEN LEFT(RTRIM(konto),1) IN ('0','1','2','3','4') THEN duguje-potrazuje ELSE 0 END) AS Aktiva,
    SUM(CASE WHEN LEFT(RTRIM(konto),1) IN ('1','2') THEN duguje-potrazuje ELSE 0 END) AS KratkImovina,
    SUM(CASE WHEN RTRIM(konto) LIKE '43%' THEN potrazuje-duguje ELSE 0 END) AS KratkObav
FROM dbo.GlavnaKnjiga" + filterGod);
                    if (r.Rows.Count > 0)
                    {
                        // SUM over no matching rows returns NULL. Converting DBNull throws, and
                        // ToD turns that into 0.
                        podatak.Prihodi      = ToD(r.Rows[0]["Prihodi"]);
                        podatak.Rashodi      = ToD(r.Rows[0]["Rashodi"]);
                        podatak.Gotovina     = ToD(r.Rows[0]["Gotovina"]);
                        podatak.PotrazKupci  = ToD(r.Rows[0]["PotrazKupci"]);
                        podatak.ObavDob      = ToD(r.Rows[0]["ObavDob"]);
                        podatak.Aktiva       = ToD(r.Rows[0]["Aktiva"]);
                        podatak.KratkImovina = ToD(r.Rows[0]["KratkImovina"]);
                        // The floor of 1 keeps the later KratkImovina / KratkObav divisions away
                        // from zero. A sum of 0 or −500 is stored as 1, so the current ratio then
                        // equals KratkImovina and the "Kratk. obaveze" row shows 1.
                        podatak.KratkObav    = Math.Max(ToD(r.Rows[0]["KratkObav"]), 1);
                    }

                    // ── Mjesečni podatci ─────────────────────────────
                    var rm = DatabaseManager.Instance.IzvrsiUpitNaBazi(bazaGod, @"
SELECT MONTH(datnal) AS Mj,
    -- Prihodi: potrazna strana 7xx
    SUM(CASE WHEN LEFT(RTRIM(konto),1)='6' AND brnal<>0 THEN potrazuje-duguje ELSE 0 END) AS P,
    -- Rashodi: dugovna strana 6xx
    SUM(CASE WHEN LEFT(RTRIM(konto),1)='5' AND brnal<>0 THEN duguje-potrazuje ELSE 0 END) AS R
FROM dbo.GlavnaKnjiga
WHERE brnal<>0 AND brnal NOT IN (SELECT BRNAL FROM dbo.OpisNaloga WHERE TIPNAL='ZAK')" + filterGod.Replace("WHERE", "AND") + @"
GROUP BY MONTH(datnal)
ORDER BY MONTH(datnal)");
                    foreach (DataRow row in rm.Rows)
                    {
                        // MONTH returns 1–12, which is shifted to array index 0–11. The range
                        // check guards the writes into the 12-slot arrays.
                        int mj = Convert.ToInt32(row["Mj"]) - 1; // 0-based
                        if (mj >= 0 && mj < 12)
                        {
                            podatak.PrihodiMjesec[mj]  = ToD(row["P"]);
                            podatak.RashodiMjesec[mj]  = ToD(row["R"]);
                        }
                    }

                    // Stored only after both queries succeed. If either throws, the catch stores
                    // an empty record for the year instead.
                    _podaci[god] = podatak;
                }
                catch (Exception ex) { greske.AppendLine($"Godina {god} ({(_godBaze.ContainsKey(god) ? _godBaze[god] : "?")}): {ex.Message}"); _podaci[god] = new GodisniPodaci { Godina = god }; }
            }

            // Errors while filling the grids join the load errors, so a display failure is
            // reported rather than lost.
            try { PopuniBU(); PopuniBS(); PopuniKPI(); InvalidateGrafikoni(); }
            catch (Exception ex) { greske.AppendLine("Prikaz analize: " + ex.Message); }

            if (greske.Length > 0)
            {
                lblStatus.Text = $"Greške pri učitavanju: {greske}";
                MessageBox.Show("Greške pri analizi:\r\n" + greske.ToString(), "Info",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // On success the status pairs each year with its database, for example
                // "2024(abc2024)".
                lblStatus.Text = $"Analiza završena — {_podaci.Count} godina: " +
                    string.Join(", ", _podaci.Keys.OrderBy(x=>x).Select(g => $"{g}({(_godBaze.ContainsKey(g) ? _godBaze[g] : "?")})"));
            }
        }

        // ── Bilans uspjeha ────────────────────────────────────────
        private void PopuniBU()
        {
            // The columns are Stavka, one decimal column per year in ascending order named by the
            // year's digits, and Trend. FormatAnalitickiGrid looks the year columns up by those
            // names. Each row applies its selector to every year's GodisniPodaci.
            var dt = new DataTable();
            dt.Columns.Add("Stavka", typeof(string));
            foreach (int god in _podaci.Keys.OrderBy(x=>x)) dt.Columns.Add(god.ToString(), typeof(decimal));
            dt.Columns.Add("Trend", typeof(string));

            var stavke = new (string naziv, Func<GodisniPodaci, decimal> val)[] {
                ("Prihodi",        p => p.Prihodi),
                ("Rashodi",        p => p.Rashodi),
                ("Neto rezultat",  p => p.Prihodi - p.Rashodi),
                ("Gotovina",       p => p.Gotovina),
                ("Potr. kupci (21x)",   p => p.PotrazKupci),
                ("Obav. dob. (43x)",    p => p.ObavDob),
            };

            foreach (var (naziv, fn) in stavke)
            {
                var row = dt.NewRow(); row["Stavka"] = naziv;
                var vals = new List<decimal>();
                foreach (int god in _podaci.Keys.OrderBy(x => x))
                {
                    decimal v = fn(_podaci[god]);
                    row[god.ToString()] = v;
                    vals.Add(v);
                }
                // Trend: zadnja vs pretposljednja
                if (vals.Count >= 2)
                {
                    // Trend compares the two newest analysed years. Dividing by |prev| makes the
                    // arrow follow the direction of change even when prev is negative. For
                    // example, prev −200 and last −100 give (+100)/200·100 = +50.0%, shown as "▲
                    // +50.0%". A prev of 0 gives 0, which shows as "▲ +0.0%".
                    decimal prev = vals[vals.Count - 2], last = vals[vals.Count - 1];
                    decimal pct = prev != 0 ? (last - prev) / Math.Abs(prev) * 100 : 0;
                    row["Trend"] = pct >= 0 ? $"▲ +{pct:0.0}%" : $"▼ {pct:0.0}%";
                }
                else row["Trend"] = "—";
                dt.Rows.Add(row);
            }

            gridBU.DataSource = dt;
            // Formatting errors are swallowed here, so the grid still shows the data unformatted.
            try { FormatAnalitickiGrid(gridBU, "Neto rezultat"); } catch { }
        }

        // ── Bilans stanja ─────────────────────────────────────────
        private void PopuniBS()
        {
            // Uses the same layout and trend rule as the income grid, but with balance items. The
            // current ratio row is rounded to two decimals; for example, 15000 / 6000 gives 2.5.
            // The > 0 guard matters for empty records, whose KratkObav did not go through the
            // floor of 1.
            var dt = new DataTable();
            dt.Columns.Add("Stavka", typeof(string));
            foreach (int god in _podaci.Keys.OrderBy(x=>x)) dt.Columns.Add(god.ToString(), typeof(decimal));
            dt.Columns.Add("Trend", typeof(string));

            var stavke = new (string naziv, Func<GodisniPodaci, decimal> val)[] {
                ("Aktiva",          p => p.Aktiva),
                ("Pasiva",          p => p.Pasiva),
                ("Kratk. imovina",  p => p.KratkImovina),
                ("Kratk. obaveze",  p => p.KratkObav),
                ("Current ratio",   p => p.KratkObav > 0 ? Math.Round(p.KratkImovina / p.KratkObav, 2) : 0),
                ("Gotovina",        p => p.Gotovina),
            };

            foreach (var (naziv, fn) in stavke)
            {
                var row = dt.NewRow(); row["Stavka"] = naziv;
                var vals = new List<decimal>();
                foreach (int god in _podaci.Keys.OrderBy(x => x)) { decimal v = fn(_podaci[god]); row[god.ToString()] = v; vals.Add(v); }
                if (vals.Count >= 2) { decimal prev = vals[vals.Count - 2], last = vals[vals.Count - 1]; decimal pct = prev != 0 ? (last - prev) / Math.Abs(prev) * 100 : 0; row["Trend"] = pct >= 0 ? $"▲ +{pct:0.0}%" : $"▼ {pct:0.0}%"; }
                else row["Trend"] = "—";
                dt.Rows.Add(row);
            }

            // FormatAnalitickiGrid catches its own exceptions, so no try block is needed here.
            gridBS.DataSource = dt;
            FormatAnalitickiGrid(gridBS, "Current ratio");
        }

        // ── KPI ───────────────────────────────────────────────────
        private void PopuniKPI()
        {
            // KPI values are stored as preformatted strings, with "—" where a ratio has no valid
            // divisor. For example, Prihodi 200000 and Rashodi 150000 give Marža "25.00 %". The
            // best-value highlight below has to parse these strings back into numbers.
            var dt = new DataTable();
            dt.Columns.Add("KPI",   typeof(string));
            dt.Columns.Add("Opis",  typeof(string));
            foreach (int god in _podaci.Keys.OrderBy(x=>x)) dt.Columns.Add(god.ToString(), typeof(string));

            var kpi = new(string naziv, string opis, Func<GodisniPodaci, string> val)[]
            {
                ("Prihodi",      "Ukupni prihodi (KM)",
                    p => p.Prihodi.ToString("#,##0")),
                ("Rashodi",      "Ukupni rashodi (KM)",
                    p => p.Rashodi.ToString("#,##0")),
                ("Neto rezultat","Prihodi − Rashodi (KM)",
                    p => (p.Prihodi - p.Rashodi).ToString("#,##0")),
                ("Marža (%)",    "Neto rezultat / Prihodi × 100",
                    p => p.Prihodi > 0 ? ((p.Prihodi - p.Rashodi) / p.Prihodi * 100).ToString("0.00") + " %" : "—"),
                ("Current ratio","Kratk. imovina / Kratk. obaveze",
                    p => p.KratkObav > 0 ? (p.KratkImovina / p.KratkObav).ToString("0.00") : "—"),
                ("Gotovina",     "Stanje gotovine (KM)",
                    p => p.Gotovina.ToString("#,##0")),
                ("Potr. kupci",  "Otvorena potraž. od kupaca (KM)",
                    p => p.PotrazKupci.ToString("#,##0")),
                ("Obav. dobavljači", "Otvorene obaveze prema dobav. (KM)",
                    p => p.ObavDob.ToString("#,##0")),
                ("Aktiva",       "Ukupna aktiva (KM)",
                    p => p.Aktiva.ToString("#,##0")),
                ("ROA (%)",      "(Prihodi−Rashodi) / Aktiva × 100",
                    p => p.Aktiva > 0 ? ((p.Prihodi - p.Rashodi) / p.Aktiva * 100).ToString("0.00") + " %" : "—"),
            };

            foreach (var (naziv, opis, fn) in kpi)
            {
                var row = dt.NewRow(); row["KPI"] = naziv; row["Opis"] = opis;
                foreach (int god in _podaci.Keys.OrderBy(x => x)) row[god.ToString()] = fn(_podaci[god]);
                dt.Rows.Add(row);
            }

            gridKPI.DataSource = dt;
            // Boji najbolju vrijednost svakog KPI-a zelenom
            try
            {
                // The code sets fixed widths for the KPI, Opis and year columns.
                gridKPI.Columns["KPI"].Width = 140;
                gridKPI.Columns["Opis"].Width = 250;
                foreach (int god in _podaci.Keys)
                    gridKPI.Columns[god.ToString()].Width = 110;
                // KPIs named here treat the highest value as best. All others, such as Rashodi,
                // Potr. kupci and Obav. dobavljači, treat the lowest value as best.
                string[] kpiHigherIsBetter = { "Prihodi", "Neto rezultat", "Marža (%)", "Gotovina", "Current ratio", "Aktiva", "ROA (%)" };
                foreach (DataGridViewRow r in gridKPI.Rows)
                {
                    string kpiName = r.Cells["KPI"].Value?.ToString() ?? "";
                    bool higherBetter = kpiHigherIsBetter.Contains(kpiName);
                    decimal best = higherBetter ? decimal.MinValue : decimal.MaxValue;
                    int bestCol = -1;
                    // Cells from index 2 onward are the year columns, because index 0 is KPI and
                    // index 1 is Opis.
                    for (int c = 2; c < r.Cells.Count; c++)
                    {
                        // Removes '%' and ',' before an invariant-culture parse. Cells that still
                        // fail to parse, such as "—", are ignored. Because the comparisons are
                        // strict, a tie keeps the leftmost, oldest year.
                        string sv = (r.Cells[c].Value?.ToString() ?? "").Replace("%","").Replace(",","").Trim();
                        if (decimal.TryParse(sv, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out decimal v))
                        { if ((higherBetter && v > best) || (!higherBetter && v < best)) { best = v; bestCol = c; } }
                    }
                    // Only one cell per row is tinted light green. A row whose cells all fail to
                    // parse gets no tint.
                    if (bestCol >= 0) r.Cells[bestCol].Style.BackColor = Color.FromArgb(220, 255, 220);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only requests repaints; the Paint handlers read _podaci when they run.
        /// </summary>
        private void InvalidateGrafikoni()
        {
            pnlChartBU.Invalidate();
            pnlChartBS.Invalidate();
            pnlChartMjesec.Invalidate();
        }

        // ── Grafikoni ─────────────────────────────────────────────
        private static readonly Color[] _bojeGodina = {
            Color.FromArgb(24,95,165), Color.FromArgb(15,109,56),
            Color.FromArgb(163,45,45), Color.FromArgb(200,130,0),
            Color.FromArgb(100,60,160), Color.FromArgb(0,130,160)
        };

        /// <summary>
        /// Each year supplies three values to the grouped bar chart: revenue, expenses and their
        /// difference. Before the first analysis _podaci is empty, so nothing is drawn.
        /// </summary>
        private void PnlChartBU_Paint(object sender, PaintEventArgs e)
        {
            if (_podaci.Count == 0) return;
            var panel = sender as Panel;
            if (panel == null) return;
            var area = panel.ClientRectangle;
            var podaciPoGodini = new Dictionary<int, decimal[]>();
            foreach (var kv in _podaci)
                podaciPoGodini[kv.Key] = new decimal[] { kv.Value.Prihodi, kv.Value.Rashodi, kv.Value.Prihodi - kv.Value.Rashodi };
            CrtajGrupisaneStupce(e.Graphics, area, podaciPoGodini,
                new string[] { "Prihodi", "Rashodi", "Rezultat" }, "Prihodi / Rashodi / Rezultat po godinama (KM)");
        }

        /// <summary>
        /// Each year supplies four balance values. The KratkObav shown here is the value already
        /// floored at 1.
        /// </summary>
        private void PnlChartBS_Paint(object sender, PaintEventArgs e)
        {
            if (_podaci.Count == 0) return;
            var panel = sender as Panel;
            if (panel == null) return;
            var area = panel.ClientRectangle;
            var podaciPoGodini = new Dictionary<int, decimal[]>();
            foreach (var kv in _podaci)
                podaciPoGodini[kv.Key] = new decimal[] { kv.Value.Aktiva, kv.Value.KratkImovina, kv.Value.KratkObav, kv.Value.Gotovina };
            CrtajGrupisaneStupce(e.Graphics, area, podaciPoGodini,
                new string[] { "Aktiva", "Kratk.imov.", "Kratk.obav.", "Gotovina" }, "Bilans stanja — trend po godinama (KM)");
        }

        /// <summary>
        /// Draws one revenue line per year across twelve month slots. The layout margins and grid
        /// lines match the bar charts, but there is a taller bottom band for the month labels and
        /// legend.
        /// </summary>
        private void PnlChartMjesec_Paint(object sender, PaintEventArgs e)
        {
            if (_podaci.Count == 0) return;
            var g    = e.Graphics;

            var panel = sender as Panel;
            if (panel == null) return;
            var area = panel.ClientRectangle;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int padL = 60, padT = 50, padB = 50;
            // The drawable area leaves 60 px on the left for axis labels, 20 px on the right, 50
            // px at the top for the title and 50 px at the bottom. A panel too small for that
            // draws nothing.
            int chartW = area.Width - padL - 20, chartH = area.Height - padT - padB;
            if (chartW <= 0 || chartH <= 0) return;

            // Normaliziraj - sve godine na isti maksimum
            decimal maxV = _podaci.Values.SelectMany(p => p.PrihodiMjesec).Select(v => Math.Abs(v)).DefaultIfEmpty(0).Max();
            if (maxV <= 0) { using (var nf = new Font("Segoe UI", 10f)) g.DrawString("Nema podataka za prikaz. Provjerite period i kontni plan.", nf, Brushes.Gray, area.Left + padL + 10, area.Top + 60); return; }

            int zeroY = area.Top + padT + chartH;

            g.FillRectangle(new SolidBrush(Color.FromArgb(248, 250, 255)), area.Left + padL, area.Top + padT, chartW, chartH);
            using var pen = new Pen(Color.FromArgb(220, 225, 240));
            // Draws five grid lines at 0, 25, 50, 75 and 100 percent of maxV, labelled in
            // thousands. For example, maxV 80000 gives the labels 0K, 20K, 40K, 60K and 80K.
            for (int i = 0; i <= 4; i++) { int ly = zeroY - (int)(i/4f*chartH); g.DrawLine(pen, area.Left+padL, ly, area.Left+padL+chartW, ly); string lbl=(maxV*i/4/1000).ToString("#,##0")+"K"; using var lf=new Font("Segoe UI",7f); g.DrawString(lbl,lf,Brushes.Gray,area.Left+2,ly-7); }

            // Each month gets one twelfth of the width, and its point sits at the slot's centre.
            float xStep = chartW / 12f;
            string[] mjeseci = {"I","II","III","IV","V","VI","VII","VIII","IX","X","XI","XII"};
            int gi=0;
            foreach (var kv in _podaci.OrderBy(k=>k.Key))
            {
                // Colours cycle through six entries, so a seventh year reuses the first colour.
                // The ascending order and counter are the same as the legend's, so legend swatches
                // match the lines.
                var boja = _bojeGodina[gi++ % _bojeGodina.Length];
                using var bp=new Pen(boja,2.5f){StartCap=LineCap.Round,EndCap=LineCap.Round};
                // Linija prihoda
                var pts=new List<PointF>();
                for(int mj=0;mj<12;mj++){
                    float x=area.Left+padL+mj*xStep+xStep/2;
                    // The absolute value makes a negative month plot above the baseline just like
                    // a positive one. For example, with maxV 80000, chartH 400 and a month of
                    // 20000, h is 100 and the point sits 100 px above zeroY.
                    float h=(float)(Math.Abs(kv.Value.PrihodiMjesec[mj])/maxV*chartH);
                    pts.Add(new PointF(x,zeroY-h));
                }
                for(int i=0;i<pts.Count-1;i++) g.DrawLine(bp,pts[i],pts[i+1]);
                // Marker
                for(int mj=0;mj<12;mj++) if(kv.Value.PrihodiMjesec[mj]!=0)
                    g.FillEllipse(new SolidBrush(boja),pts[mj].X-3,pts[mj].Y-3,6,6);
            }
            // X labelici (mjeseci)
            for(int mj=0;mj<12;mj++){
                // Roman month labels are centred under each slot, just below the baseline.
                float cx=area.Left+padL+mj*xStep+xStep/2;
                using var fmj=new Font("Segoe UI",7.5f,FontStyle.Bold);
                var sz=g.MeasureString(mjeseci[mj],fmj);
                g.DrawString(mjeseci[mj],fmj,Brushes.DimGray,cx-sz.Width/2,zeroY+4);
            }
            // Legenda + naslov
            using(var tf=new Font("Segoe UI",9.5f,FontStyle.Bold)){
                g.DrawString("Prihodi po mjesecima — usporedba godina",tf,new SolidBrush(Color.FromArgb(40,55,80)),area.Left+padL+4,area.Top+8);
                // The legend runs left to right in 55 px steps, placed under the month labels.
                float lx=area.Left+padL+4; int li=0;
                foreach(var kv in _podaci.OrderBy(k=>k.Key)){
                    var boja=_bojeGodina[li++%_bojeGodina.Length];
                    g.FillRectangle(new SolidBrush(boja),lx,zeroY+22,14,10);
                    using var lf=new Font("Segoe UI",8f,FontStyle.Bold);
                    g.DrawString(kv.Key.ToString(),lf,new SolidBrush(boja),lx+17,zeroY+20);
                    lx+=55;
                }
            }
        }

        /// <summary>Grupisani stupčasti grafikon — poravnan s nulom na dnu</summary>
        private void CrtajGrupisaneStupce(Graphics g, Rectangle area,
            Dictionary<int, decimal[]> podaciPoGodini, string[] oznakeX, string naslov)
        {
            // Bar height is |value| scaled to the largest |value| across all years and series.
            // Positive bars rise from zeroY, the bottom of the chart area, while negative bars
            // start at zeroY and extend downward by the same scaled height. Each label in oznakeX
            // is one group, and each year gets one bar inside every group.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int padL=60, padT=50, padB=40;
            int chartW = area.Width-padL-20, chartH = area.Height-padT-padB;
            if(chartW<=0||chartH<=0) return;

            // Normaliziraj na Math.Abs — visina stupca je apsolutna vrijednost.
            decimal maxV = podaciPoGodini.Values.SelectMany(v=>v)
                .Select(v=>Math.Abs(v)).DefaultIfEmpty(1).Max();
            // maxV is 0 when every value is zero, and it is reset to 1 to keep the scaling
            // division valid. An empty dictionary already got 1 from DefaultIfEmpty.
            if(maxV <= 0) maxV = 1; // izbjegni div/0 pri crtanju

            int nCols = oznakeX?.Length ?? 0;
            int nGod = podaciPoGodini?.Count ?? 0;
            // Nothing is drawn without labels or years.
            if(nCols <= 0 || nGod <= 0) return;
            float groupW = (float)chartW / nCols;
            // Each group uses 70% of its width for bars, leaving 15% on each side. For example,
            // chartW 900 with three labels gives groupW 300, and two years give barW 105. Year
            // index 1 in group 2 then starts at left + 60 + 600 + 105 + 45.
            float barW   = groupW*0.7f / nGod;
            int zeroY    = area.Top+padT+chartH; // nulta linija = dno

            g.FillRectangle(new SolidBrush(Color.FromArgb(248,250,255)),
                area.Left+padL, area.Top+padT, chartW, chartH);

            using var gridPen = new Pen(Color.FromArgb(220,225,240));
            for(int i=0;i<=4;i++){
                int lineY = zeroY - (int)(i/4f*chartH);
                g.DrawLine(gridPen,area.Left+padL,lineY,area.Left+padL+chartW,lineY);
                using var lf=new Font("Segoe UI",7f);
                string lbl = (maxV*i/4/1000).ToString("#,##0")+"K";
                g.DrawString(lbl,lf,Brushes.Gray,area.Left+2,lineY-7);
            }

            int gi=0;
            foreach(var kv in podaciPoGodini.OrderBy(k=>k.Key)){
                var boja=_bojeGodina[gi%_bojeGodina.Length];
                // Min stops at whichever is shorter, the value array or the label list, so neither
                // is indexed past its end.
                for(int gr=0;gr<Math.Min(nCols,kv.Value.Length);gr++){
                    decimal v=kv.Value[gr];
                    // Values under 0.01 in magnitude get no bar, which also avoids a gradient
                    // whose two points coincide.
                    if(Math.Abs(v) < 0.01m) continue;
                    float x=area.Left+padL+gr*groupW+gi*barW+groupW*0.15f;
                    float h=(float)(Math.Abs(v)/maxV*chartH);
                    float barY = v>=0 ? zeroY-h : zeroY;
                    // The gradient runs from a lighter tint at barY to the full year colour at
                    // barY + h. The bar is one pixel narrower than barW to leave a gap between
                    // neighbouring bars.
                    using var br=new LinearGradientBrush(new PointF(x,barY),
                        new PointF(x,barY+h),ControlPaint.Light(boja,0.3f),boja);
                    g.FillRectangle(br,x,barY,barW-1,h);
                }
                gi++;
            }

            for(int gr=0;gr<nCols;gr++){
                float cx=area.Left+padL+gr*groupW+groupW/2;
                using(var f2=new Font("Segoe UI",7.5f,FontStyle.Bold)){
                    var sz=g.MeasureString(oznakeX[gr],f2);
                    g.DrawString(oznakeX[gr],f2,Brushes.DimGray,cx-sz.Width/2,zeroY+4);
                }
            }

            using(var tf=new Font("Segoe UI",9.5f,FontStyle.Bold)){
                g.DrawString(naslov,tf,new SolidBrush(Color.FromArgb(40,55,80)),
                    area.Left+padL+4,area.Top+8);
                // The legend sits 18 px below the chart area, with 50 px per year.
                float lx=area.Left+padL+4, ly=area.Top+padT+chartH+18;
                int li=0;
                foreach(var kv in podaciPoGodini.OrderBy(k=>k.Key)){
                    var boja=_bojeGodina[li++%_bojeGodina.Length];
                    g.FillRectangle(new SolidBrush(boja),lx,ly,12,10);
                    using var lf=new Font("Segoe UI",7.5f);
                    g.DrawString(kv.Key.ToString(),lf,Brushes.DimGray,lx+15,ly-1); lx+=50;
                }
            }
        }

        // ── Helpers ───────────────────────────────────────────────
        private void FormatAnalitickiGrid(DataGridView grid, string boldRow)
        {
            // Expects a Stavka column, a Trend column and one column per year key, named by the
            // year's digits. The whole body sits inside one try, so a missing Stavka or Trend
            // column silently ends all formatting. The row whose Stavka equals boldRow is made
            // bold. Trend text is green for "▲", red for "▼" and grey otherwise.
            try
            {
                grid.Columns["Stavka"].Width = 140;
            grid.Columns["Trend"].Width = 90;
                // Format kolona godina (decimal)
                foreach (int god in _podaci.Keys)
                {
                    var col = grid.Columns[god.ToString()];
                    if (col != null) { col.Width=120; col.DefaultCellStyle.Format="#,##0.00"; col.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight; }
                }
                // Bold za agregat red + boja za Trend
                foreach (DataGridViewRow r in grid.Rows)
                {
                    var naziv = r.Cells["Stavka"].Value?.ToString()??"";
                    if (naziv==boldRow) r.DefaultCellStyle.Font=new Font("Segoe UI",9f,FontStyle.Bold);
                    // Boja trenda
                    var tv = r.Cells["Trend"].Value?.ToString()??"";
                    r.Cells["Trend"].Style.ForeColor = tv.StartsWith("▲")? Color.FromArgb(15,109,56) : tv.StartsWith("▼")? Color.FromArgb(163,45,45) : Color.Gray;
                    // Negativni brojevi crveno (za sve kolone godina)
                    foreach(int god in _podaci.Keys) 
                    { 
                        try { 
                            var cell = r.Cells[god.ToString()]; 
                            // The cell value is unboxed as decimal. A null or DBNull value is
                            // skipped or caught for that cell only, so the rest of the row is
                            // still coloured.
                            if(cell.Value!=null && (decimal)cell.Value<0) cell.Style.ForeColor=Color.FromArgb(163,45,45); 
                        } catch {} 
                    }
                }
                // Year header colours use the same ascending order and palette as the charts, so
                // each column matches its bars and lines.
                int i2=0; foreach (int god in _podaci.Keys.OrderBy(x=>x)) { var bk=_bojeGodina[i2++%_bojeGodina.Length]; grid.Columns[god.ToString()].HeaderCell.Style.BackColor=bk; grid.Columns[god.ToString()].HeaderCell.Style.ForeColor=Color.White; }
            }
            catch { }
        }

        /// <summary>
        /// tabMain, which uses Fill docking, is added first. The toolbar, status bar and year panel
        /// added after it therefore claim the top, bottom and left edges before it fills the
        /// remaining space.
        /// </summary>
        private void Izgradi()
        {
            // Toolbar
            var ts = new ToolStrip { BackColor=Color.White, GripStyle=ToolStripGripStyle.Hidden, Padding=new Padding(5), RenderMode=ToolStripRenderMode.System };
            // The toolbar and side-panel Analiziraj buttons both re-read the checked years, so
            // changing the checks has no effect until one of them is clicked.
            TsBtn(ts,"⟳  Analiziraj",Color.FromArgb(24,95,165)).Click+=(s,e)=>Analiziraj();
            TsBtn(ts,"🔍  Test konekcija",Color.FromArgb(100,60,160)).Click+=(s,e)=>TestKonekcija();
            TsBtn(ts,"📊  Export Excel",Color.FromArgb(0,128,0)).Click+=(s,e)=>ExportExcel();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts,"⊠  Zatvori", Color.FromArgb(60,60,60)).Click+=(s,e)=>Close();

            // Status
            var pnlBot=new Panel{Dock=DockStyle.Bottom,Height=24,BackColor=Color.FromArgb(24,95,165),Padding=new Padding(8,3,8,0)};
            lblStatus=new Label{Dock=DockStyle.Fill,ForeColor=Color.White,Font=new Font("Segoe UI",8.5f),TextAlign=ContentAlignment.MiddleLeft,Text="  Inicijalizacija..."};
            pnlBot.Controls.Add(lblStatus);

            // Lijeva ploča — godine
            pnlGodine=new Panel{Dock=DockStyle.Left,Width=150,BackColor=Color.FromArgb(30,40,60),Padding=new Padding(8,10,8,8)};
            var lblG=new Label{ Text="GODINE",Dock=DockStyle.Top,Height=24,ForeColor=Color.FromArgb(120,140,170),Font=new Font("Segoe UI",7.5f,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};
            pnlGodine.Controls.Add(lblG);
            clbGodine=new CheckedListBox{Dock=DockStyle.Fill,BackColor=Color.FromArgb(40,55,80),ForeColor=Color.FromArgb(200,215,235),
                Font=new Font("Segoe UI",9.5f,FontStyle.Bold),BorderStyle=BorderStyle.None,CheckOnClick=true};
            pnlGodine.Controls.Add(clbGodine);
            var btnAn=new Button{Text="⟳  Analiziraj",Dock=DockStyle.Bottom,Height=34,BackColor=Color.FromArgb(24,95,165),
                ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",9f,FontStyle.Bold)};
            btnAn.FlatAppearance.BorderSize=0; btnAn.Click+=(s,e)=>Analiziraj();
            pnlGodine.Controls.Add(btnAn);

            // TabControl
            tabMain=new TabControl{Dock=DockStyle.Fill,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),Padding=new Point(14,5)};

            tabBU=new TabPage("📈  Prihodi / Rashodi / Rezultat");
            // A horizontal split puts the grid on top and the chart below.
            var splBU=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,SplitterWidth=5,BackColor=Color.FromArgb(200,210,225),SplitterDistance=200};
            gridBU=IzgradiGrid(); splBU.Panel1.Controls.Add(gridBU);
            pnlChartBU=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};
            pnlChartBU.Paint+=PnlChartBU_Paint; splBU.Panel2.Controls.Add(pnlChartBU);
            tabBU.Controls.Add(splBU);

            tabBS=new TabPage("📋  Bilans stanja — trend");
            var splBS=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,SplitterWidth=5,BackColor=Color.FromArgb(200,210,225),SplitterDistance=200};
            gridBS=IzgradiGrid(); splBS.Panel1.Controls.Add(gridBS);
            pnlChartBS=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};
            pnlChartBS.Paint+=PnlChartBS_Paint; splBS.Panel2.Controls.Add(pnlChartBS);
            tabBS.Controls.Add(splBS);

            tabKPI=new TabPage("🎯  KPI tablica");
            gridKPI=IzgradiGrid(); gridKPI.Dock=DockStyle.Fill;
            tabKPI.Controls.Add(gridKPI);

            tabMjesec=new TabPage("📅  Prihodi po mjesecima");
            pnlChartMjesec=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};
            pnlChartMjesec.Paint+=PnlChartMjesec_Paint;
            tabMjesec.Controls.Add(pnlChartMjesec);

            tabMain.TabPages.AddRange(new TabPage[]{tabBU,tabBS,tabKPI,tabMjesec});

            this.Controls.Add(tabMain);
            this.Controls.Add(pnlGodine);
            this.Controls.Add(pnlBot);
            this.Controls.Add(ts);
        }

        /// <summary>
        /// For each mapped database, reports the total GlavnaKnjiga row count and the number of
        /// rows with an account starting with '5' or '6' and brnal not 0. A failing database adds a
        /// line marked with ✗ and does not stop the loop.
        /// </summary>
        private void TestKonekcija()
        {
            if (_godBaze.Count == 0) { MessageBox.Show("Nema baza u listi. Pokrenite Detektuj.", "Info"); return; }
            var log = new System.Text.StringBuilder();
            log.AppendLine($"Server: provjera konekcija za {_godBaze.Count} baza\r\n");
            foreach (var kv in _godBaze.OrderBy(x => x.Key))
            {
                try
                {
                    var r = DatabaseManager.Instance.IzvrsiUpitNaBazi(kv.Value, "SELECT COUNT(*) AS Br, SUM(CASE WHEN LEFT(RTRIM(konto),1) IN ('5','6') AND brnal<>0 THEN 1 ELSE 0 END) AS BrPrihod FROM dbo.GlavnaKnjiga");
                    int br = r.Rows.Count>0 ? Convert.ToInt32(r.Rows[0]["Br"]) : 0;
                    int brPrihod = r.Rows.Count>0 ? Convert.ToInt32(r.Rows[0]["BrPrihod"]) : 0;
                    log.AppendLine($"✔ {kv.Key} → [{kv.Value}]  GK redova: {br:#,##0}  Prihod stavki: {brPrihod:#,##0}");
                }
                catch (Exception ex) { log.AppendLine($"✗ {kv.Key} → [{kv.Value}]  GREŠKA: {ex.Message}"); }
            }
            MessageBox.Show(log.ToString(), "Test konekcija", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ExportExcel()
        {
            // Only the income table from the first tab is exported. Before any analysis DataSource
            // is null and nothing happens.
            if (gridBU.DataSource != null)
                ExportHelper.ExportujExcel((DataTable)gridBU.DataSource, "Analiza poslovanja — Prihodi/Rashodi", new string[] { "Usporedba po godinama" });
        }

        /// <summary>
        /// Creates a read-only grid with full-row selection, no new-row line and fill-mode columns.
        /// Data and per-column formatting are applied later by the Popuni methods.
        /// </summary>
        private DataGridView IzgradiGrid() => new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            Font = new Font("Segoe UI", 8.5f),
            RowTemplate = { Height = 26 },
            AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 249, 252) },
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(40, 55, 80),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Padding = new Padding(4)
            },
            EnableHeadersVisualStyles = false
        };

        private ToolStripButton TsBtn(ToolStrip ts, string tekst, Color boja)
        {
            // Returns the button so the caller can attach its Click handler in the same
            // expression.
            var b = new ToolStripButton(tekst)
            {
                BackColor = boja,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Margin = new Padding(3, 2, 3, 2),
                Padding = new Padding(10, 4, 10, 4)
            };
            ts.Items.Add(b);
            return b;
        }

        /// <summary>
        /// Any value Convert.ToDecimal rejects, such as the DBNull that SUM returns over no rows,
        /// becomes 0 instead of throwing.
        /// </summary>
        private decimal ToD(object o) { try { return Convert.ToDecimal(o); } catch { return 0; } }
    }
}
